/*
 * Code-behind for a WPF user control whose constructor builds its XAML-defined layout and which
 * declares the RFID, disable and edit button click handlers.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UILpoGrdView.xaml
    /// </summary>
    public partial class UILpoGrdView : UserControl
    {
        public UILpoGrdView()
        {
            // This must run first so the named elements from the markup exist.
            InitializeComponent();
        }

        private void btnRfid_Click(object sender, RoutedEventArgs e)
        {


        }

        private void btnDisable_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            
        }

      
    }
}
