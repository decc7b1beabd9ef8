/*
 * Code-behind that only loads its XAML and has no logic of its own.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UIBookingInvoiceDetails.xaml
    /// </summary>
    public partial class UIBookingInvoiceDetails : System.Windows.Controls.UserControl
    {
        public UIBookingInvoiceDetails()
        {
            InitializeComponent();
        }
    }
}
