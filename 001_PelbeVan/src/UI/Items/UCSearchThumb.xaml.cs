/*
 * A user control whose button opens a new image viewer window that shares the control's data
 * context, used as an ItemsMain.
 */
using PelbeVan.Utilities;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using System.Windows;
using System.Windows.Controls;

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
            // The explicit cast throws unless the DataContext is an ItemsMain or null.
            imageViewer.DataContext = (ItemsMain)this.DataContext;
            imageViewer.Show();
        }
    }
}
