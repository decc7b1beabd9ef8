/*
 * Code-behind for the purchase requisition report page; it only loads the XAML-defined UI.
 */
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.VM.Purchase;

namespace PelbeVan.Pages.Purchase;

public partial class PurchaseReqReport : Page
{
    public PurchaseReqReport()
    {
        InitializeComponent();
    }

}
