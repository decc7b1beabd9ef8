/*
 * Loads the stored day-closing summary for one date, shows it, and exports it to PDF or a printer.
 * The search step reads the `moredetails` text of the 'day' row in `daily_closing`, deserializes
 * it into the static `_closingVM` on `PelbeVanCounterCloseHelper` and binds the grids to it. The
 * PDF and print handlers read that same shared record, so a search has to succeed before either
 * produces output. The font buttons resize all seven grids together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PelbeVan.ViewModel.Billing
{
    /// <summary>
    /// Interaction logic for DaySummaryReport.xaml
    /// </summary>
    public partial class DaySummaryReport : UserControl
    {
        /// <summary>
        /// Holds the date last searched, as yyyy-MM-dd; `searchfun` overwrites it on each call.
        /// </summary>
        string date1="";

        public DaySummaryReport()
        {
            InitializeComponent();
        }

        private void Button_Click_224(object sender, RoutedEventArgs e)
        {
            searchfun();


        }

        private void searchfun()
        {
            try
            {
                // With no date picked, today is used, so the query always has a date to compare.
                // The yyyy-MM-dd pattern matches the '%Y-%m-%d' format in the query below.
                if (!closedate.SelectedDate.HasValue)
                {
                    date1 = DateTime.Now.ToString("yyyy-MM-dd");

                }
                else
                {
                    date1 = closedate.SelectedDate.Value.ToString("yyyy-MM-dd");
                }
                // The inner query formats `closing_date` with the same pattern, so the match is on
                // the calendar day whatever the time part is. Only the text column of the 'day'
                // row is returned.
                var str = ZendeRix.cs.PelbeVanDb.MySQLString(@"SELECT moredetails FROM (SELECT DATE_FORMAT(closing_date, '%Y-%m-%d') AS 'Date', moredetails, `mode` FROM `daily_closing`)x WHERE `Date` = '" + date1+"' AND `mode` = 'day' ");

                // The shared record is replaced only when the stored text parses as JSON.
                // Otherwise the record is cleared, so nothing from an earlier date is bound.
                if (ZendeRix.cs.ZendeRixHelper.IsValidJson(str))
                {
                    // The parsed record goes into a static field rather than a local, because the
                    // PDF and print handlers read it from there.
                    ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM = Newtonsoft.Json.JsonConvert
                                   .DeserializeObject<ZendeRix.cs.PelbeVanCounterCloseHelper.DailyCloseVM>(str).ShallowCopy();
                }
                else
                {
                    ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM = null;
                }
                // Binding runs even when the record is null, which empties the grids.
                DataContext = ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM;


            }
            catch (Exception ex)
            {
                // A failed query or parse is only reported through `Debug`; the binding and the
                // shared record stay as they were before this call.
                ZendeRix.cs.MessageBox2.GetService().Debug(ex.Message);
            }

        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            // All seven grids grow by one step together, with no upper limit.
            DalyCosingGrid.FontSize += 1;
            purchaseGrid.FontSize += 1;
            expenceGrid.FontSize += 1;
            receiptGrid.FontSize += 1;
            paymentGrid.FontSize += 1;
            deptGrid.FontSize += 1;
            itemGrid.FontSize += 1;

        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Each grid shrinks only while its size is above 2: at 3 it drops to 2, and at 2 it
            // stays.
            if (DalyCosingGrid.FontSize > 2)
            {
                DalyCosingGrid.FontSize -= 1;
            }
            if (purchaseGrid.FontSize > 2)
            {
                purchaseGrid.FontSize -= 1;
            }
            if (expenceGrid.FontSize > 2)
            {
                expenceGrid.FontSize -= 1;
            }
            if (receiptGrid.FontSize > 2)
            {
                receiptGrid.FontSize -= 1;
            }
            if (paymentGrid.FontSize > 2)
            {
                paymentGrid.FontSize -= 1;
            }
            if (deptGrid.FontSize > 2)
            {
                deptGrid.FontSize -= 1;
            }
            if (itemGrid.FontSize > 2)
            {
                itemGrid.FontSize -= 1;
            }

        }

        private void closedate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!closedate.SelectedDate.HasValue)
            {
                return;
            }
            // Picking a date runs this lookup on DATE(`closing_date`) but does not bind the
            // report; the summary loads only through `searchfun`. A cleared picker returns before
            // any query.
            var sql = "SELECT closing_date FROM daily_closing WHERE mode='day' AND date(closing_date) = '" + closedate.SelectedDate.Value.ToString("yyyy-MM-dd") + "' ";
            ZendeRix.cs.PelbeVanDb.MySQLSelectAda(sql);
        }

        private async void Btn_Click_pdf(object sender, RoutedEventArgs e)
        {
            // No record means no successful search or unparsable text, so there is nothing to
            // export.
            if (ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM == null)
            {
                return;
            }

          var datatables = new List<DataTable>();
            // The summary, purchase, department and item lists each become their own table. The
            // receipt, payment and expense tables are grouped in that order in `datatables`.
            var table1 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.CounterCloseModel>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._CashCounterList.ClosingSummary.ToList());
            var table2 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.PurchaseData>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._Purchaselist.PData.ToList());
            var table3 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.DeptModel>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._DeptList.DeptData.ToList());
            var table4 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.ItmModel>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._ItemList.IteMData.ToList());
            var table5 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.ResData>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._Receiptlist.ResData.ToList());
            var table6 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.PmtData>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._Paymentlist.PmtData.ToList());
            var table7 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.ExpData>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._Expencelist.ExpData.ToList());
            datatables.Add(table5);
            datatables.Add(table6);
            datatables.Add(table7);

            // "Save as PDF" goes where the print handler passes a printer name, so the same
            // routine writes a PDF.
            await ZendeRix.cs.PrintBulid2.GetService().PrintDayClose("Dayclosesummary", "Save as PDF",  table1, table2,table3,table4,datatables, true);

        }

        /// <summary>
        /// Builds the same seven tables as the PDF handler; only the output target differs.
        /// </summary>
        private async void Button_Click_226(object sender, RoutedEventArgs e)
        {
            if (ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM == null)
            {
                return;
            }
            var datatables = new List<DataTable>();
           var table1 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.CounterCloseModel>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._CashCounterList.ClosingSummary.ToList());
            var table2 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.PurchaseData>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._Purchaselist.PData.ToList());
            var table3 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.DeptModel>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._DeptList.DeptData.ToList());
            var table4 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.ItmModel>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._ItemList.IteMData.ToList());
            var table5 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.ResData>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._Receiptlist.ResData.ToList());
            var table6 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.PmtData>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._Paymentlist.PmtData.ToList());
            var table7 = PelbeVan.cs.PelbeVanHelper.ToDataTablex<ZendeRix.Models.ExpData>(ZendeRix.cs.PelbeVanCounterCloseHelper._closingVM._Expencelist.ExpData.ToList());
            datatables.Add(table5);
            datatables.Add(table6);
            datatables.Add(table7);

            // Sends the report to `BillPrinter1` from the loaded settings.
            await ZendeRix.cs.PrintBulid2.GetService().PrintDayClose("Dayclosesummary", ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1, table1, table2, table3, table4, datatables, true);

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Defaults the picker to today, which raises `SelectedDateChanged`; the summary still
            // waits for the search button.
            closedate.SelectedDate = DateTime.Now;

        }
    }
}
