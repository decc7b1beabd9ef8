using PelbeVan.Pages.Accounts;
using PelbeVan.Pages.Accounts.Receipt;
using PelbeVan.Pages.Purchase;
using PelbeVan.Pages.Purchase.PurchaseRequest;
using PelbeVan.Pages.Sale;
using PelbeVan.Pages.Sale.Estimate;
using PelbeVan.Pages.Sale.SalesOrder;
using PelbeVan.Pages.Sale.SalesReturn;
using ZendeRix;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UC_QuickAccess.xaml
    /// </summary>
    public partial class UC_QuickAccess : UserControl
    {
        public UC_QuickAccess()
        {
            InitializeComponent();
            // Binds to the shared runtime preferences; none of these buttons has a code-behind
            // handler.
            this.DataContext = PelbevanPref._runtime;
        }
    }
}
