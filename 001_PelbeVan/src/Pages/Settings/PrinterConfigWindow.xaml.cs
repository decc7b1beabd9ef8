/*
 * Printer configuration window that leaves the work to its view model. It wires the view model's
 * close request to closing the window. When a printer is picked in a combo box, it marks the
 * matching printer setting as remote. Each bill printer combo names its slot through its Tag,
 * while the estimate combo has a single flag.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM;

namespace PelbeVan.Pages.Settings
{
    public partial class PrinterConfigWindow : Wpf.Ui.Controls.FluentWindow
    {
        public PrinterConfigWindow()
        {
            InitializeComponent();
            var vm = new PrinterConfigVM();
            // Lets the view model close this window without holding a reference to it.
            vm.CloseAction = () => Close();
            DataContext = vm;

        }


        private void BillingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not PrinterConfigVM vm)
                return;

            // A cleared selection (SelectedItem null) leaves the remote flag unchanged.
            if (sender is not ComboBox combo || combo.SelectedItem is null)
                return;


            // A Tag of "1" to "4" picks which of the four bill printer flags to set. A missing or
            // different tag sets nothing. Here a flag is only ever set to true, never reset.
            switch (combo.Tag as string)
            {
                case "1":
                    vm.GeneralSettings.BillPrinterIsRemote1 = true;
                    break;
                case "2":
                    vm.GeneralSettings.BillPrinterIsRemote2 = true;
                    break;
                case "3":
                    vm.GeneralSettings.BillPrinterIsRemote3 = true;
                    break;
                case "4":
                    vm.GeneralSettings.BillPrinterIsRemote4 = true;
                    break;
            }
        }

        private void EstimateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is not PrinterConfigVM vm)
                return;
            if (sender is not ComboBox combo || combo.SelectedItem is null)
                return;

            vm.GeneralSettings.EstimatePrinterIsRemote = true;
        }
    }

}
