/*
 * Code-behind for a virtual-account editor whose data context is the chart-of-accounts view model
 * passed in by the caller.
 */
using ZendeRix.VM.Finance;
using System.Windows.Controls;
using static PelbeVan.ViewModel.FINANCE.AccountManagement;

namespace PelbeVan.UI.Finance
{
    /// <summary>
    /// Interaction logic for UC_VirtualAccountEdit.xaml
    /// </summary>
    public partial class UC_VirtualAccountEdit : UserControl
    {
        ZendeRix.VM.Finance.ChartOfAccVM chartOfAccVM;
        public UC_VirtualAccountEdit(ZendeRix.VM.Finance.ChartOfAccVM _chartOfAccVM)
        {
            chartOfAccVM = _chartOfAccVM;
            // The DataContext is assigned before InitializeComponent, so the bindings see the view
            // model from the start.
            DataContext = chartOfAccVM;

            InitializeComponent();
        }
    }
}
