using System.Windows.Controls;

namespace PelbeVan.Pages.Purchase;

/// <summary>
/// Interaction logic for PurchaseReqReport.xaml
/// </summary>
public partial class PurchaseReqReport
{
    public PurchaseReqReport()
    {
        this.InitializeComponent();
    }
}
