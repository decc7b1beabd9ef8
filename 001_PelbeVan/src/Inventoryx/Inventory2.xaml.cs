using System.Linq;
using System.Windows;
using PelbeVan.UI.Items;
using ZendeRix.VM.Purchase;

namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// The purchase entry (MenuUri.NewInventory) in a window of its own over the given view model,
    /// e.g. a purchase order converted to a purchase: the lines (UCInventoryItems) and the payment
    /// with the save (UCInventoryPayment).
    /// </summary>
    public partial class Inventory2 : Wpf.Ui.Controls.FluentWindow
    {
        public InventoryVM VM { get; }

        public Inventory2(InventoryVM vm)
        {
            InitializeComponent();
            VM = vm ?? new InventoryVM();
            DataContext = VM;
            payHost.Content = new UCInventoryPayment(VM);
        }

        /// <summary>The open purchase window of this view model brought forward, or a new one.</summary>
        public static void Open(InventoryVM vm)
        {
            var open = Application.Current?.Windows.OfType<Inventory2>().FirstOrDefault(w => vm != null && ReferenceEquals(w.VM, vm));
            if (open != null) { open.Activate(); return; }
            PelbeVan.cs.PelbeVanMainHelper.ShowWindow(new Inventory2(vm));
        }
    }
}
