using Newtonsoft.Json.Linq;
using PelbeVan.Properties;
using PelbeVan.UI.Pages;
using ZendeRix.Control;
using ZendeRix.Model;
using ZendeRix.Server;
using ZendeRix.VM.Purchase;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for PurchaseOrderItemSearch.xaml
    /// </summary>
    public partial class PurchaseOrderItemSearch : UserControl
    {
        public PurchaseOrderItemSearch()
        {
            // NOprice stays null until InitializeComponent assigns it, so it cannot be used before
            // this call.
            InitializeComponent();
        }
    }
}
