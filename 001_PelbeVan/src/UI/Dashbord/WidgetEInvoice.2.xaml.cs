/*
 * Dashboard widget whose bindings read from the shared EInvoiceVMStatic._EInvoiceVM instance.
 */
namespace PelbeVan.UI.Dashbord;

using ZendeRix.VM;
using System.Windows.Controls;

public partial class WidgetEInvoice : UserControl
{
    public WidgetEInvoice()
    {
        InitializeComponent();
        DataContext = EInvoiceVMStatic._EInvoiceVM;
    }
}
