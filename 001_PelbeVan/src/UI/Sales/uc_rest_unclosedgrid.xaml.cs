/*
 * Code-behind for a grid control that only shows its disable-invoice button when the sales access
 * limit allows it.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace PelbeVan.UI.Sales {
public partial class UC_Rest_UnclosedGrid : System.Windows.Controls.UserControl {
        public UC_Rest_UnclosedGrid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The flag is read on each Loaded event, so a changed preference takes effect the next
        /// time the control loads.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ZendeRix.Models.Sealed.PelbevanPref._accessLimit.sales.invDisable)
            {
                btnDisableInv.Visibility = Visibility.Visible;
            }
            else
            {
                btnDisableInv.Visibility = Visibility.Collapsed;
            }
        }
    
    }
}
