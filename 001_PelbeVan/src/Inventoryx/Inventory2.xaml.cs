using System.Windows;
using ZendeRix.Constants;
using ZendeRix.VM.Purchase;

namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// The purchase entry (the page the shell opens for MenuUri.NewInventory) in a window of its
    /// own, over the given view model, e.g. a purchase order converted to a purchase.
    /// </summary>
    public partial class Inventory2 : Wpf.Ui.Controls.FluentWindow
    {
        public InventoryVM VM { get; }

        public Inventory2(InventoryVM vm)
        {
            InitializeComponent();
            VM = vm ?? new InventoryVM();
            DataContext = VM;
            if (PelbeVan.cs.PelbeVanMainHelper.PageMap.TryGetValue(MenuUri.NewInventory, out var pageType)
                && System.Activator.CreateInstance(pageType) is FrameworkElement page)
            {
                page.DataContext = VM;
                frmPurchase.Navigate(page);
            }
        }
    }
}
