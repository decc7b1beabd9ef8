/*
 * Code-behind that only builds the page from its markup; any logic lives elsewhere.
 */
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Sales
{
    public partial class vmWarrantyGuaranteeReport : Page
    {
        public vmWarrantyGuaranteeReport()
        {
            InitializeComponent();
        }
    }
}
