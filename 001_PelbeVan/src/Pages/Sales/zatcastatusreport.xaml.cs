/*
 * When the list selection changes, scrolls the list to the view-model's selected Fatoora item. It
 * does nothing if the DataContext is not a ZatcaStatusVM or nothing is selected.
 */
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Controls;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using SharpVectors.Converters;

namespace PelbeVan.Pages.Sales
{
    public partial class ZatcaStatusReport : Page
    {
        public ZatcaStatusReport()
        {
            InitializeComponent();
        }
        private void listReport_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = DataContext as ZendeRix.VM.ZatcaStatusVM;

            if (vm == null)
                return;
            if (vm.SelectedFatoora == null)
                return;

            // Relies on the view-model's SelectedFatoora already matching the list's new selection
            // when this handler runs.
            listReport.ScrollIntoView(vm.SelectedFatoora);
        }
    }
}
