/*
 * Loads a saved day-closing record for the chosen date into this view model, then sends its lists
 * to a printer or to a PDF. The search reads the `moredetails` column of a 'day' mode row in
 * daily_closing, limited by the branch scope, and parses it as JSON. If the JSON is valid, it is
 * written onto this object's properties and bindings are told to refresh. The print and PDF
 * commands read the lists that the search filled in, so they show whatever day was last loaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanCounterCloseHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;


namespace ZendeRix.VM.Sales
{
    public class DaySummaryVM : DailyCloseVM
    {
        /// <summary>
        /// Starts at the current date and time, but only the yyyy-MM-dd part reaches the query.
        /// </summary>
        private DateTime _ChooseDate = DateTime.Now;
        public DateTime ChooseDate
        {
            get => _ChooseDate;
            set
            {
                // Raises no change notification when the same date is set again.
                if (_ChooseDate == value) return;
                _ChooseDate = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// JsonIgnore stops JSON population from touching the command properties; each read of
        /// these getters builds a new command instance.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SearchBtn {
            get
            {
                return new RelayCommandAsync(SearchClick);
            }
        }
        [JsonIgnore]
        public IAsyncCommand PrintBtn {
            get
            {
                return new RelayCommandAsync(PrintClick);
            }
        }
        [JsonIgnore]
        public IAsyncCommand PdfBtn {
            get
            {
                return new RelayCommandAsync(PdfClick);
            }
        }

        private async Task PdfClick(object obj)
        {
            List<DataTable> dts = new List<DataTable>();
            DataTable dt1 = _CashCounterList.ClosingSummary.ToList().ToDataTablex();
            DataTable dt2 = _Purchaselist.PData.ToList().ToDataTablex();
            DataTable dt3 = _DeptList.DeptData.ToList().ToDataTablex();
            DataTable dt4 = _ItemList.IteMData.ToList().ToDataTablex();
            DataTable dt5 = _Receiptlist.ResData.ToList().ToDataTablex();
            DataTable dt6 = _Paymentlist.PmtData.ToList().ToDataTablex();
            DataTable dt7 = _Expencelist.ExpData.ToList().ToDataTablex();
            // The receipt, payment and expense tables go in this order as one grouped argument,
            // while the other four tables are passed separately.
            dts.Add(dt5);
            dts.Add(dt6);
            dts.Add(dt7);
            // Passing "Save as PDF" where PrintClick passes the bill printer name sends the same
            // report to a different output.
            await ZendeRix.cs.PrintBulid.PrintDayClose("Dayclosesummary", "Save as PDF", dt1, dt2, dt3, dt4, dts, true);
        }
        private async Task PrintClick(object obj)
        {
            List<DataTable> dts = new List<DataTable>();
            DataTable dt1 = _CashCounterList.ClosingSummary.ToList().ToDataTablex();
            DataTable dt2 = _Purchaselist.PData.ToList().ToDataTablex();
            DataTable dt3 = _DeptList.DeptData.ToList().ToDataTablex();
            DataTable dt4 = _ItemList.IteMData.ToList().ToDataTablex();
            DataTable dt5 = _Receiptlist.ResData.ToList().ToDataTablex();
            DataTable dt6 = _Paymentlist.PmtData.ToList().ToDataTablex();
            DataTable dt7 = _Expencelist.ExpData.ToList().ToDataTablex();
            dts.Add(dt5);
            dts.Add(dt6);
            dts.Add(dt7);
            await ZendeRix.cs.PrintBulid.PrintDayClose("Dayclosesummary", SettingsModel._PelbevanSet.BillPrinter1, dt1, dt2, dt3, dt4, dts, true);
        }
        private async Task SearchClick(object obj)
        {
            try
            {
                // The subquery formats closing_date as a date string, so a row from any time on
                // ChooseDate's day matches.
                string r = await cs.PelbeVanDb.MySQLStringAsync(
                        $"SELECT moredetails FROM (SELECT DATE_FORMAT(closing_date, '%Y-%m-%d') AS 'Date', moredetails, `mode` FROM `daily_closing` WHERE {cs.PelbeVanBranchScope.Cond("`outlet_id`")})x WHERE `Date` = '{ChooseDate.ToString("yyyy-MM-dd")}' AND `mode` = 'day' ");

                // When no row is found or the text is not valid JSON, the current lists stay as
                // they are.
                if (cs.ZendeRixHelper.IsValidJson(r))
                {
                    // ObjectCreationHandling.Replace builds new collections instead of adding to
                    // the existing ones, so loading a second date does not mix its rows with the
                    // first.
                    Newtonsoft.Json.JsonConvert.PopulateObject(r, this, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                    // Every list is replaced, so bindings are told that all properties changed.
                    OnPropertyChanged(string.Empty);

                }
            }
            catch (Exception ex)
            {

                // Failures are shown through the debug message service and are not rethrown to the
                // command.
                ZendeRix.cs.MessageBox2.GetService().Debug(ex.Message, "");
            }
        }
    }
}
