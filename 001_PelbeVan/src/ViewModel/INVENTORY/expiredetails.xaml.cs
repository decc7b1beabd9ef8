/*
 * Code-behind for an expiry report screen that uses one ExpiryReportVM as its data context and as
 * the source for PDF and Excel exports. A search copies the text box into the view model and
 * starts the load without awaiting it. When the grid loads, the day count resets to 0 and both
 * date pickers are set to the current time.
 */
using static ZendeRix.VM.PelbeVanReportModel;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.VM.Stock;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.INVENTORY
{
    public partial class ExpireDetails : UserControl
    {
        ExpiryReportVM expirys = new ExpiryReportVM();
        public ExpireDetails()
        {
            InitializeComponent();
        }

        private void Button_Click_114(object sender, RoutedEventArgs e)
        {
            expirys.SearchText = textBox.Text;
            // Discarding the task lets the click handler return at once while the load finishes on
            // its own.
            _ = expirys.LoadExpireItem();
        }

        private void Grid_Loaded_11(object sender, RoutedEventArgs e)
        {
            expdays.Text = "0";
            // From and to share the same value, so the range starts empty-width at now.
            DateExpFrom.SelectedDate = DateExpTo.SelectedDate = System.DateTime.Now;
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {

        }

        private void expiry_report(object sender, RoutedEventArgs e)
        {
            // Passes null where the damage report passes a footer grid.
            PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.pdf, PelbeVanReports.ExpiryReport, expirys, null);
        }

        private void Btn_itemsexpire_excelR(object sender, RoutedEventArgs e)
        {
            PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.ExpiryReport, expirys, null);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = expirys;
        }
    }
}
