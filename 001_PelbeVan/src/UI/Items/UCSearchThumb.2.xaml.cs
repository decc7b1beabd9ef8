/*
 * Thumbnail control whose button opens an image viewer window for the item bound to it.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Utilities;
using ZendeRix.Models;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCSearchThumb.xaml
    /// </summary>
    public partial class UCSearchThumb : UserControl
    {
        public UCSearchThumb()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ImageViewer imageViewer = new ImageViewer();
            // Expects DataContext to be an ItemsMain, and any other type makes this cast throw.
            // Show opens the window without blocking.
            imageViewer.DataContext = (ItemsMain) DataContext!;
            imageViewer.Show();
        }
    }
}
