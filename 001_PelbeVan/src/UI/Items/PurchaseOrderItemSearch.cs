/*
 * Backs a WPF user control; the constructor only loads its XAML layout through
 * InitializeComponent, adding no state or event handlers here.
 */
using Newtonsoft.Json.Linq;
using ZendeRix.VM.Purchase;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for PurchaseOrderItemSearch.xaml
    /// </summary>
    public partial class PurchaseOrderItemSearch : UserControl
    {
        public PurchaseOrderItemSearch()
        {
            InitializeComponent();
        }
    }
}
