/*
 * Page code-behind for the damage report: New opens the damage entry through the service, then
 * reloads the report data from the view model. Enter in the search box runs the view model's
 * search command.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Stock {
    public partial class DamageReport : Page {
        public DamageReport() {
            InitializeComponent();
        }

        // New: the damage entry window, then the report read again with the entry.
        private async void AddNew_Click(object sender, System.Windows.RoutedEventArgs e) {
            ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenDamageadd(null);
            if (DataContext is ZendeRix.VM.DamageVM.DamageReportVM vm)
                await vm.LoadDamageData();
        }

        // ✨ Enter 키로 검색 실행
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                if (DataContext is ZendeRix.VM.DamageVM.DamageReportVM vm) {
                    vm.SearchBtn.Execute(null);
                }
                // Enter is marked handled even when DataContext is not the report view model.
                e.Handled = true;
            }
        }
    }
}
