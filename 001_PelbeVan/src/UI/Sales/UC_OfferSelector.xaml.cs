/*
 * Only loads the offer selector's XAML layout.
 */
#nullable disable
namespace PelbeVan.UI.Sales
{
    public partial class UC_OfferSelector : System.Windows.Controls.UserControl
    {
        public UC_OfferSelector()
        {
            InitializeComponent();
        }
    }
}
