/*
 * Damage report page whose search box runs the VM's search command when Enter is pressed.
 */
using PelbeVan.ViewModel;
using ZendeRix.VM.Stock;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.Stock
{
    public partial class DamageReport : Page
    {
        public DamageReport()
        {
            InitializeComponent();
        }
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (DataContext is DamageReportVM vm)
                {
                    vm.SearchBtn.Execute(null);
                }
                // Enter is marked handled even when DataContext is not a DamageReportVM.
                e.Handled = true;
            }
        }
    }
}
