using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Stock;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// The stock transfer (MenuUri.StockTransfer) over StockTransferVM: its lines (UCStockTransferItem)
    /// and shipment (UCStockTransferShipment); the window closes when the transfer is saved.
    /// </summary>
    public partial class StockTransfer2 : Wpf.Ui.Controls.FluentWindow
    {
        public StockTransferVM VM { get; }

        public StockTransfer2(StockTransferVM vm)
        {
            InitializeComponent();
            VM = vm ?? new StockTransferVM();
            DataContext = VM;
            VM.CloseWindow = Close;
            VM.FocusBarcodeFocus = () => txtBarcode.Focus();
        }

        /// <summary>The typed name searches the items (ItemNameSearch).</summary>
        private void txtItemName_TextChanged(object sender, TextChangedEventArgs e)
            => VM.ItemNameSearch(txtItemName.Text);

        /// <summary>A double-clicked item becomes the line being entered.</summary>
        private async void listItems_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (listItems.SelectedItem is ItemsMain item)
                await VM.UIDSearch(item.uidx, false);
        }
    }
}
