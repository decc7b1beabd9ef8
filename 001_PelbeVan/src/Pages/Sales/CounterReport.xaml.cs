/*
 * Gives the page a CounterReportVM if it has no data context yet, then hands that view model two
 * callbacks that act on named controls. One resets the time selection and the other moves focus
 * into the date picker.
 */
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.UI.reports;
using System.Windows.Controls.Primitives;
using PelbeVan.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.Sales
{
    /// <summary>
    /// Interaction logic for CounterReport.xaml
    /// </summary>
    public partial class CounterReport : Page
    {
        public CounterReport()
        {
            if (DataContext == null)
                DataContext = new CounterReportVM();
            InitializeComponent();
            FocusAssign();
        }

        void FocusAssign()
        {
            // The callbacks are only assigned when the data context is a CounterReportVM.
            if (this.DataContext is CounterReportVM VM)
            {
                VM.TimeselectedIndex = () => { cmbCounterTime.SelectedIndex = 0; };
                VM.DateFocus = () => { dtCounterDate.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)); };
            }
        }
    }
}
