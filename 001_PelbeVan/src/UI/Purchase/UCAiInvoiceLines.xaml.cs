/*
 * WPF user control code-behind whose constructor only loads the XAML-declared content via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.Purchase
{
    public partial class UCAiInvoiceLines : UserControl
    {
        public UCAiInvoiceLines()
        {
            InitializeComponent();
        }
    }
}
