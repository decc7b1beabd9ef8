using ZendeRix.VM.Purchase;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using static ZendeRix.Models.ItemsModel;

using Timer = System.Timers.Timer;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCInventoryItems.xaml
    /// </summary>
    public partial class UCInventoryItems : UserControl
    {
        public UCInventoryItems()
        {
            // The purchase entry takes its InventoryVM from the host (Inventory2) as DataContext.
            InitializeComponent();
            DataContextChanged += (_, e) =>
            {
                // A quantity still being typed reaches the line before it is added (AddToList).
                if (e.NewValue is InventoryVM vm)
                    vm.CommitEntryPurchaseQty = () => txtPurchaseQty.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            };
        }

        /// <summary>A double-clicked search result becomes the line being entered.</summary>
        private void listNameSearch_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is InventoryVM vm && listNameSearch.SelectedItem is ItemsSearchLibrary picked)
                vm.ListItemMouseLeftButtonUpCommand.Execute(picked);
        }
    }
}
