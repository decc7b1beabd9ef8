/*
 * Code-behind for a damage report screen, built around one DamageReportVM instance that serves as
 * data context and export source. On Loaded, statuses are loaded, the first status is selected,
 * and the view model is bound. The buttons reload data through the same instance, so the grid and
 * the PDF or Excel reports share one state.
 */
using static ZendeRix.VM.PelbeVanReportModel;
using System.Windows;
using System.Windows.Controls;
using static ZendeRix.VM.DamageVM;

namespace PelbeVan.ViewModel.INVENTORY
{
    public partial class DamageReport : UserControl
    {
        /// <summary>
        /// Every handler and both exports use this one instance, so they act on the same loaded
        /// data.
        /// </summary>
        DamageReportVM DM = new DamageReportVM();
        public DamageReport()
        {
            InitializeComponent();
        }
        private async void Button_Click_167(object sender, RoutedEventArgs e)
        {
            await DM.LoadDamageData();
        }

        private async void Button_Click_165(object sender, RoutedEventArgs e)
        {
            // Opens the add-damage dialog with no existing entry, then reloads the data and status
            // list afterward so the grid picks up changes.
            ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenDamageadd(null);
            await DM.LoadDamageData();
            DM.loadDamagestatus();

        }

        private void btn_damage_ClickexcelR(object sender, RoutedEventArgs e)
        {
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ZendeRix.Constants.ReportOutputExtension.excel, ZendeRix.Constants.PelbeVanReports.DamageReport, DM, gridDamageFooter);
        }

        private void damagereportprint(object sender, RoutedEventArgs e)
        {
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ZendeRix.Constants.ReportOutputExtension.pdf, ZendeRix.Constants.PelbeVanReports.DamageReport, DM, gridDamageFooter);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DM.loadDamagestatus();
            // Picks the first status so the filter starts with a value before the view model is
            // bound.
            statussearch.SelectedIndex = 0;
            this.DataContext = DM;
        }
    }
}
