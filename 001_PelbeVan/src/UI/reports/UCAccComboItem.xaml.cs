/*
 * Account combo item view; its constructor builds the XAML-defined layout, and its Loaded handler
 * takes no action.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCAccComboItem.xaml
    /// </summary>
    public partial class UCAccComboItem : UserControl
    {
        public UCAccComboItem()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
