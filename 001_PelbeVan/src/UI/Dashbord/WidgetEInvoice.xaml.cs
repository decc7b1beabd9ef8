/*
 * E-invoice tile with no logic of its own: the view binds to the shared static e-invoice view
 * model.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for WidgetEInvoice.xaml
    /// </summary>
    public partial class WidgetEInvoice : UserControl
    {
        public WidgetEInvoice()
        {
            InitializeComponent();
            DataContext = ZendeRix.VM.EInvoiceVMStatic._EInvoiceVM;
        }
    }
}
