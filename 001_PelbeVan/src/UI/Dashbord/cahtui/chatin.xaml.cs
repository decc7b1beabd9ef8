/*
 * Chat bubble that expects a ResponseHelpMsg as its DataContext. On load it shows either the rply
 * or the nrply element, depending on isreplay.
 */
using ZendeRix.Models;
using System.Printing;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord.cahtui
{
    /// <summary>
    /// Interaction logic for chatin.xaml
    /// </summary>
    public partial class chatin : UserControl
    {
        public chatin()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The DataContext must already be a ResponseHelpMsg when the control loads; any other
            // value makes the as cast return null.
            if ((DataContext as ResponseHelpMsg).isreplay)
            {
                rply.Visibility = Visibility.Visible;
            }
            else
            {
                nrply.Visibility = Visibility.Visible;
            }
        }
    }
}
