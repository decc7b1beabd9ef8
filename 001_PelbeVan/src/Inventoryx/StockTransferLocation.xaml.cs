/*
 * Code-behind for a stock location window. It builds a StockTransferLocationVM from the given
 * location and window type, binds to it, and lets it close the window through CloseFn. The key and
 * text handlers pass their work to shared helpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ZendeRix.VM.Stock;
using PelbeVan.UI.Items;
using PelbeVan.cs;
using static ZendeRix.cs.PelbeVanHelper1;


namespace PelbeVan.Inventoryx
{
    public partial class StockTransferLocation : Wpf.Ui.Controls.FluentWindow
    {
        StockTransferLocationVM VM;
        public StockTransferLocation(ZendeRix.Models.ItemsModel.LocationModel locationX , ZendeRix.Constants.LocationWindowType windowType)
        {
            // DataContext is set before InitializeComponent, so the bindings find the model as
            // soon as the XAML loads.
            VM = new StockTransferLocationVM(locationX,windowType);
            DataContext = VM;

            InitializeComponent();

            VM.CloseFn = () =>
            {
                this.Close();
            };
        }



        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(this, e);
        }

        private void btnSubLocations_Click(object sender, RoutedEventArgs e)
        {
            PelbeVan.UI.Items.UC_LocationTreePicker.Manage();
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }
    }
}
