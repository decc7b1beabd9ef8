/*
 * Builds a financier sales report: it filters sales invoices by date range and financier name,
 * streams the matching rows from MySQL into FinancierList, and keeps two column sums in step with
 * it. The constructor starts filling the financier combo with "All" plus the names kept in
 * preferences. SearchClick builds one query from Financier, FromDate and ToDate, reads each reader
 * row into a FinanciarRow through the null-tolerant TryGet helpers, then turns it into a
 * FinancierSingleModel that AddToList appends. The row commands each take one FinancierSingleModel
 * and print it, send it to PDF, open a preview, disable the invoice, or load its item lines into
 * ListItems.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Data.Common;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    public partial class financierVM : financierModel
    {
        /// <summary>
        /// loadCombo returns a Task that is not awaited here, so the constructor returns before the
        /// names arrive from the database, and Financier becomes "All" only once that load
        /// finishes.
        /// </summary>
        public financierVM()
        {
            loadCombo();
        }

        private ObservableCollection<financierModel> _financeList;
        public ObservableCollection<financierModel> FinanceListComBo
        {
            // The collection is created on first read, so bindings and callers never get null. The
            // setter swaps the collection in without raising a change notice.
            get { return _financeList ??= new ObservableCollection<financierModel>(); }
            set { _financeList = value; }
        }

        public void AddFinanceList(financierModel financier)
        {
            FinanceListComBo.Add(financier.ShallowCopy());
            // The collection raises its own item notices already. This extra notice is for
            // bindings that watch the property itself.
            OnPropertyChanged(nameof(FinanceListComBo));
        }

        private bool _wpMoreVis;

        /// <summary>
        /// ShowMoreClick sets this to false before it loads item lines. Like the other setters
        /// here, it raises no notice when the value is unchanged.
        /// </summary>
        public bool WpMoreVis
        {
            get { return _wpMoreVis; }
            set
            {
                if (_wpMoreVis == value)
                    return;

                _wpMoreVis = value;
                OnPropertyChanged(nameof(WpMoreVis));
            }
        }

        private int _cmbIndex;

        public int cmbIndex
        {
            get { return _cmbIndex; }
            set
            {
                if (_cmbIndex == value)
                    return;

                _cmbIndex = value;
                OnPropertyChanged(nameof(cmbIndex));
            }
        }

        /// <summary>
        /// The start date comes from the helper applied to today, and ToDate starts at today.
        /// SearchClick writes both as yyyy-MM-dd, so any time part is dropped before they reach the
        /// query.
        /// </summary>
        private DateTime _FromDate = ZendeRixHelper.GetReportStartDate(DateTime.Today);

        public DateTime FromDate
        {
            get { return _FromDate; }
            set
            {
                if (_FromDate == value)
                    return;

                _FromDate = value;
                OnPropertyChanged(nameof(FromDate));
            }
        }

        private DateTime _ToDate = DateTime.Today;

        public DateTime ToDate
        {
            get { return _ToDate; }
            set
            {
                if (_ToDate == value)
                    return;

                _ToDate = value;
                OnPropertyChanged(nameof(ToDate));
            }
        }

        private string _Financier = string.Empty;
        
        /// <summary>
        /// The value "All" turns the name filter off. Any other value is escaped and matched
        /// against each payment entry's name inside the financier subquery. loadCombo resets it to
        /// "All".
        /// </summary>
        public string Financier
        {
            get { return _Financier; }
            set
            {
                if (_Financier == value)
                    return;

                _Financier = value;
                OnPropertyChanged(nameof(Financier));
            }
        }

        /// <summary>
        /// This holds the rows of the latest search. Both sums read the backing field directly, so
        /// a list that was never created counts as zero instead of being created.
        /// </summary>
        private ObservableCollection<FinancierSingleModel> _FinancierList;
        public ObservableCollection<FinancierSingleModel> FinancierList
        {
            get { return _FinancierList ??= new ObservableCollection<FinancierSingleModel>(); }
            set { _FinancierList = value; }
        }
        
        private ObservableCollection<ItemsData> _listItems;

        public ObservableCollection<ItemsData> ListItems { get => _listItems ??= new ObservableCollection<ItemsData>(); set => _listItems = value; }
        
        public void AddtoItemList(ItemsData Item)
        {
            ListItems.Add(Item.ShallowCopy());
            OnPropertyChanged(nameof(ListItems));
        }

        public double SumTotal
        {
            get
            {
                if (_FinancierList == null || _FinancierList.Count == 0)
                {
                    return 0;
                }
                // Each row's Total is summed as a double, then rounded to the currency's decimal
                // places from the runtime settings. With totals 10.456 and 5.1 and two decimals,
                // the sum 15.556 becomes 15.56. The value is worked out on every read and never
                // stored, so it changes on screen only when a notice for SumTotal is raised.
                return Math.Round(_FinancierList.Sum(r => Convert.ToDouble(r.Total)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        
        public double SumFinanceamount {
            get
            {
                if (_FinancierList == null || _FinancierList.Count == 0)
                {
                    return 0;
                }
                // This works the same way as SumTotal but over each row's Financeamount, and
                // rounds to the same currency decimals. AddToList and SearchClick raise its
                // notice.
                return Math.Round(_FinancierList.Sum(r => Convert.ToDouble(r.Financeamount)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        #region Buttons
        /// <summary>
        /// JsonIgnore keeps the commands out of Newtonsoft serialization of this model. Each getter
        /// returns a new command object on every read.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public IAsyncCommand SearchBtn
        {
            get { return new RelayCommandAsync(SearchClick); }
        }

        [Newtonsoft.Json.JsonIgnore]
        public IAsyncCommand AddBtn
        {
            get { return new RelayCommandAsync(AddClick); }
        }

        [Newtonsoft.Json.JsonIgnore]
        public ICommand DisableBtn
        {
            get
            {
                // The bound row arrives as the command parameter, which is why every row action
                // below takes a FinancierSingleModel that may be null.
                return new RelayCommand<FinancierSingleModel>(
                    execute: obj => DisableClick(obj));
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public ICommand DoubleBtn
        {
            get
            {
                return new RelayCommand<FinancierSingleModel>(
                    execute: obj => DoubleClick(obj));
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public ICommand ShowMoreBtn
        {
            get
            {
                return new RelayCommand<FinancierSingleModel>(
                    execute: obj => ShowMoreClick(obj));
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public ICommand PDFBillBtn
        {
            get
            {
                return new RelayCommand<FinancierSingleModel>(
                    execute: obj => PDFBillClick(obj));
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public ICommand PrintBtn
        {
            get { return new RelayCommand<FinancierSingleModel>(execute: PrintClick); }
        }
        #endregion

        /// <summary>
        /// Prints the bill through the form and the first bill printer from settings. The row's
        /// table and invoice number tell PrintCoreBill which bill to print.
        /// </summary>
        private async void PrintClick(FinancierSingleModel? obj)
        {
            if (obj == null)
            {
                return;
            }

            string No = obj.InvoiceNo;
            await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, obj.Table, No);
        }

        private async void PDFBillClick(FinancierSingleModel? obj)
        {
            if (obj == null)
            {
                return;
            }

            string No = obj.InvoiceNo;
            // This is the same call as printing, but it passes "Save as PDF" as the printer name
            // instead of BillPrinter1, so the bill goes to that printer.
            await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, "Save as PDF", obj.Table, No);
        }

        private void ShowMoreClick(FinancierSingleModel? obj)
        {
            // WpMoreVis is set to false before the null check, so it changes even when no row was
            // passed.
            WpMoreVis = false;

            if (obj == null)
            {
                return;
            }
            
            // The task is discarded, so the click returns at once and the items fill in as they
            // stream.
            _ = LoadInvoiceItems(obj.Mode, obj.InvoiceNo, obj.Table);
        }
        
        public async Task LoadInvoiceItems(string _mode, string _refno, string _table)
        {
            // The list is cleared first so lines from the previously shown invoice don't stay
            // mixed with the new ones.
            ListItems.Clear();
            OnPropertyChanged(nameof(ListItems));

            const string qryTemplate =
                "SELECT `Qty`,`Item` FROM `{0}` WHERE `invoicetype`='{1}' AND `InvoiceNo`='{2}';";

            // Mode and invoice number go through MySqlHelper.EscapeString, and a null becomes an
            // empty string. The table name fills the backticked {0}.
            string qry = string.Format(qryTemplate, _table, MySqlHelper.EscapeString(_mode ?? ""), MySqlHelper.EscapeString(_refno ?? ""));

            await foreach (var (item, qty) in PelbeVanDb.MySQLStreamAsync(
                               qry,
                               r => (
                                   Item: r["Item"] is DBNull ? "" : r["Item"].ToString(),
                                   Qty: r["Qty"] is DBNull ? "" : r["Qty"].ToString()
                               )))
            {
                var c = new ItemsData
                {
                    Item = item,
                    Qty = ZendeRixHelper.ToDouble(qty)
                };

                // AddtoItemList copies the item again, so the list holds an instance separate from
                // c.
                AddtoItemList(c.ShallowCopy());
            }
        }


        private void DoubleClick(FinancierSingleModel? obj)
        {
            // The invoice number, mode and table pick the bill to preview. Any exception raised
            // while opening it is caught and dropped, so nothing is shown to the user.
            try
            {
                if (obj == null)
                {
                    return;
                }

                string invNo = obj.InvoiceNo;
                string mode = obj.Mode;
                string tab = obj.Table;

                PelbeVanHelper2.GetService().OpenInvPreview(invNo, mode, tab);
            }
            catch (Exception)
            {
            }
        }

        private async void DisableClick(FinancierSingleModel? obj)
        {
            // Nothing changes unless the user answers Yes to the confirmation dialog.
            if (await MessageBox2.GetService().ShowMD("Are you sure want Disable this?", "Confirm Disable", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
            {
                try
                {
                    string invNo = obj.InvoiceNo;

                    // An empty invoice number shows a notice and stops before any invoice is
                    // disabled.
                    if (invNo == "")
                    {
                        MessageBox2.GetService().ShowN("No invoice selected");
                        return;
                    }

                    // The row's Mode text is parsed into BillMode. Text that matches no member
                    // falls back to BillMode.Unknown instead of throwing.
                    PelbeVanInvoiceHelper.DisableInvoice(invNo, obj.Table, Enum.TryParse(obj.Mode, out BillMode mode) ? mode : BillMode.Unknown);
                }
                catch (Exception ex)
                {
                    // The error text is shown without waiting for the dialog to close.
                    _ = MessageBox2.GetService().ShowMD(ex.Message, "");
                }

            }
        }

        private async Task AddClick(object? obj)
        {
            // A fresh model is handed to the add window, then loadCombo rereads the names from the
            // database so a new financier appears. That reload also resets Financier to "All".
            var fin = new financierModel();
            PelbeVanFinanceHelper2.GetService().Openfinancieradd(fin);
            await loadCombo();
            OnPropertyChanged(nameof(FinanceListComBo));
        }

        /// <summary>
        /// A copy is added, and both sum notices are raised for every row, so the totals refresh
        /// while a search is still streaming.
        /// </summary>
        private void AddToList(FinancierSingleModel Sm)
        {
            FinancierList.Add(Sm.ShallowCopy());
            OnPropertyChanged(nameof(FinancierList));
            
            OnPropertyChanged(nameof(SumFinanceamount));
            OnPropertyChanged(nameof(SumTotal));
        }

        #region SafeGetters

        /// <summary>
        /// Every failure, including a column name the reader lacks, comes back as null instead of
        /// throwing. A missing column therefore shows up as a blank or zero in the row. Numbers
        /// convert under the invariant culture, so the comma-free text "12345.60" from the Total
        /// column becomes 12345.6.
        /// </summary>
        private static double? TryGetNullableDouble(MySqlDataReader r, string column)
        {
            try
            {
                int ordinal = r.GetOrdinal(column);
                if (r.IsDBNull(ordinal)) return null;

                var val = r.GetValue(ordinal);
                if (val is null or DBNull) return null;

                return Convert.ToDouble(val, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This follows the same null-on-failure rule. Any non-null value is returned through
        /// ToString.
        /// </summary>
        private static string? TryGetNullableString(MySqlDataReader r, string column)
        {
            try
            {
                int ordinal = r.GetOrdinal(column);
                if (r.IsDBNull(ordinal)) return null;

                var val = r.GetValue(ordinal);
                if (val is null or DBNull) return null;

                return val.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A value the reader already returns as DateTime is used as is. Text, such as OrderDate
        /// pulled out of JSON with -&gt;&gt;, is parsed under the invariant culture first and then
        /// under the current culture. Text that neither culture can parse gives null.
        /// </summary>
        private static DateTime? TryGetNullableDateTime(MySqlDataReader r, string column)
        {
            try
            {
                int ordinal = r.GetOrdinal(column);
                if (r.IsDBNull(ordinal)) return null;

                var val = r.GetValue(ordinal);

                if (val is null or DBNull) return null;

                if (val is DateTime dtObj)
                    return dtObj;

                // Try common formats / culture fallbacks
                string s = val.ToString();
                if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt1))
                    return dt1;
                if (DateTime.TryParse(s, out var dt2))
                    return dt2;

                return null;
            }
            catch
            {
                return null;
            }
        }

        #endregion
        
        private async Task SearchClick(object? obj)
        {
            string SubM = "";
            // The financier condition is added to the j subquery, not to the outer WHERE, so it
            // narrows which payment entries count. Invoices with no entry for the chosen name then
            // have no j row.
            if (Financier != "All")
            {
                SubM = $" and f.`financename` = '{MySqlHelper.EscapeString(Financier ?? "")}'";
            }

            // Slno is a running counter kept in the session variable @a, which the one-row derived
            // table joined at the end resets to 0. The j subquery expands PayX.addPay into one row
            // per entry (amt, ccc) and keeps only entries that are not Cash, UPI, Card or Due (and
            // of the chosen financier), so what remains is a financier payment. It sums them per
            // moredetails row and joins only the invoice's own row (same number, mode and table),
            // so each sales line is counted once. The WHERE test j.financename != '' is NULL for
            // invoices with no such entry, so those invoices are dropped. Disabled bills are left
            // out, so a disabled invoice disappears on the next search. Total goes through FORMAT,
            // which adds thousands separators, and REPLACE strips the commas so the text still
            // converts to a number: 12345.6 becomes "12,345.60", then "12345.60". Discount treats
            // Disc as a percentage: price 250, qty 2 and Disc 10 give 50. Method joins the payment
            // type and an amount with a newline. For Credit or Due that amount is GTotal minus
            // cardpayment minus payment, so 1000 - 200 - 300 gives "Credit" and 500. Both dates go
            // in as yyyy-MM-dd, and BETWEEN includes both ends.
            string query =
                $"SELECT  @a:=@a+1 AS 'Slno', x.* FROM ( SELECT * FROM(SELECT   s.`InvoiceNo`,  " +
                $"(case when json_valid(m.`MoreDetails`) then   m.`MoreDetails`->>'$.Orderx.OrderDate' else null end) as 'OrderDate', `Date` as 'InvoiceDate',  " +
                $"CosName as 'Customer', TRUNCATE(ROUND(sum(Total),2),2) as SubTotal, ROUND(SUM(((s.`Price` * s.`Qty`)/100) * s.Disc),2)  as Discount, TRUNCATE(ROUND(sum(TaxAmd),2),2) as Taxamd, " +
                $"COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0) as RoundOff,  REPLACE(FORMAT(sum(GTotal)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0),2), ',', '') as Total,  COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0) as 'FreightCharge'  " +
                $",ROUND(sum(GTotal)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0),2) as 'TotalWithFreight'  " +
                $",COALESCE(m.`MoreDetails`->>'$.Shipmentx.AgentCom',0) as 'AgentCommission', Time, concat(`ccc`,'\n',ROUND(IF(`ccc`='Card',ROUND(`cardpayment`,2),  IF(`ccc`='UPI',ROUND(`cardpayment`,2),IF(`ccc`='Cash',SUM(`GTotal`)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0)  " +
                $",IF(`ccc`='Credit',ROUND((SUM(`GTotal`)-`cardpayment`-`payment`),2),IF(`ccc`='Due',ROUND((SUM(`GTotal`)-`cardpayment`-`payment`),2),0))))),2) )   as 'Method', " +
                $"ccc, COALESCE(m.`MoreDetails`->>'$.Orderx.AdvanceAmount',0) as 'AdvanceAmount',payment as 'TenderCash',COALESCE(m.`MoreDetails`->>'$.PayX.TUPI',0)  as 'UPI',COALESCE(m.`MoreDetails`->>'$.PayX.TCard',0) as 'Card', COALESCE(m.`MoreDetails`->>'$.PayX.TDue',0) as 'Due', COALESCE(m.`MoreDetails`->>'$.PayX.TWallet',0)  as 'Wallet',COALESCE(m.`MoreDetails`->>'$.PayX.TBal',0) as 'Bal'" +
                $",j.Financeamount,j.financename,`invoicetype` as 'Mode',  'sales_items' as 'Table'  , " +
                $"`Ref` AS 'ClosingTime',  '' as 'Extra' FROM  " +
                $"`sales_items` s LEFT OUTER JOIN moredetails  m on s.`InvoiceNo`=m.`RefNo` " +
                $"AND m.`mode` = s.`invoicetype`  " +
                $"AND m.`Table`='sales_items' LEFT OUTER JOIN `items` i on i.UID=s.ItemID  " +
                $"left outer join customer c on c.id = s.`Cosid` " +
                $"left outer join  " +
                $"(select `RefNo`, `mode`, `Table`, SUM(f.`Financeamount`) as Financeamount, GROUP_CONCAT(f.`financename` SEPARATOR ', ') as financename from moredetails,json_table(case when json_valid(`moredetails`) then `moredetails`->>'$.PayX.addPay' " +
                $"else null end, '$[*]'   columns(`Financeamount` varchar(20) path '$.amt', `financename` varchar(20) path '$.ccc'))f " +
                $"where f.`financename` != 'Cash' and f.`financename`   != 'UPI' and f.`financename` !='Card' and f.`financename` !='Due'{SubM} GROUP BY `RefNo`, `mode`, `Table`)j  " +
                $"on s.`InvoiceNo`=j.`RefNo` AND j.`mode` = s.`invoicetype` AND j.`Table`='sales_items' " +
                $"where (  `Date`  between '{FromDate.ToString("yyyy-MM-dd")}'  and '{ToDate.ToString("yyyy-MM-dd")}') " +
                $"and j.financename!='' and `BillStatus` != 'Disable' " +
                $"GROUP BY s.`InvoiceNo`   order by `Date`, s.`InvoiceNo1` )y " +
                $"order by CAST(`InvoiceNo` AS UNSIGNED ) ) x, (SELECT @a:= 0) AS a";


            // Cleared before streaming so rows from an earlier search don't mix in. The sum
            // notices are raised here after clearing and from AddToList as each row arrives.
            FinancierList.Clear();
            // Raising the sum notices right after clearing makes both totals show 0 at once, even
            // if the search returns no rows.
            OnPropertyChanged(nameof(FinancierList));
            OnPropertyChanged(nameof(SumFinanceamount));
            OnPropertyChanged(nameof(SumTotal));
           
            // The lambda runs once per reader row and turns nullable columns into a FinanciarRow.
            // The loop body then maps each FinanciarRow into the bound model.
            await foreach (FinanciarRow row in PelbeVanDb.MySQLStreamAsync(
                               query,
                               r => new FinanciarRow
                               {
                                   Slno             = TryGetNullableDouble(r, "Slno"),
                                   InvoiceNo        = TryGetNullableString(r, "InvoiceNo"),
                                   OrderDate        = TryGetNullableDateTime(r, "OrderDate"),
                                   InvoiceDate      = TryGetNullableDateTime(r, "InvoiceDate"),
                                   Customer         = TryGetNullableString(r, "Customer"),
                                   SubTotal         = TryGetNullableDouble(r, "SubTotal"),
                                   Discount         = TryGetNullableDouble(r, "Discount"),
                                   TaxAmd           = TryGetNullableDouble(r, "TaxAmd"),
                                   RoundOff         = TryGetNullableDouble(r, "RoundOff"),
                                   Total            = TryGetNullableDouble(r, "Total"),
                                   FreightCharge    = TryGetNullableDouble(r, "FreightCharge"),
                                   TotalWithFreight = TryGetNullableDouble(r, "TotalWithFreight"),
                                   AgentCommission  = TryGetNullableDouble(r, "AgentCommission"),
                                   Method           = TryGetNullableString(r, "Method"),
                                   Ccc              = TryGetNullableString(r, "Ccc"),
                                   AdvanceAmount    = TryGetNullableDouble(r, "AdvanceAmount"),
                                   TenderCash       = TryGetNullableDouble(r, "TenderCash"),
                                   UPI              = TryGetNullableDouble(r, "UPI"),
                                   Card             = TryGetNullableDouble(r, "Card"),
                                   Due              = TryGetNullableDouble(r, "Due"),
                                   Wallet           = TryGetNullableDouble(r, "Wallet"),
                                   Bal              = TryGetNullableDouble(r, "Bal"),
                                   FinanceAmount    = TryGetNullableDouble(r, "FinanceAmount"),
                                   FinanceName      = TryGetNullableString(r, "FinanceName"),
                                   Mode             = TryGetNullableString(r, "Mode"),
                                   Table            = TryGetNullableString(r, "Table"),
                                   ClosingTime      = TryGetNullableString(r, "ClosingTime"),
                                   Extra            = TryGetNullableString(r, "Extra"),
                               }))
            {
                // Missing text becomes "", missing numbers become 0, and the two dates are
                // formatted as yyyy-MM-dd. Slno is read as a double, so a counter value of 3 shows
                // as "3".
                var c = new FinancierSingleModel
                {
                    SlNo             = row.Slno?.ToString() ?? "",
                    InvoiceNo        = row.InvoiceNo ?? "",
                    OrderDate        = row.OrderDate?.ToString("yyyy-MM-dd") ?? "",
                    InvoiceDate      = row.InvoiceDate?.ToString("yyyy-MM-dd") ?? "",
                    Customer         = row.Customer ?? "",
                    SubTotal         = row.SubTotal ?? 0,
                    Discount         = row.Discount ?? 0,
                    Taxamd           = row.TaxAmd ?? 0,
                    RoundOff         = row.RoundOff ?? 0,
                    Total            = row.Total ?? 0,
                    FreightCharge    = row.FreightCharge ?? 0,
                    TotalWithFreight = row.TotalWithFreight ?? 0,
                    AgentCommission  = row.AgentCommission ?? 0,
                    Method           = row.Method ?? "",
                    Ccc              = row.Ccc ?? "",
                    AdvanceAmount    = row.AdvanceAmount ?? 0,
                    TenderCash       = row.TenderCash ?? 0,
                    UPI              = row.UPI ?? 0,
                    Due              = row.Due ?? 0,
                    Card             = row.Card ?? 0,
                    Wallet           = row.Wallet ?? 0,
                    Bal              = row.Bal ?? 0,
                    Financeamount    = row.FinanceAmount ?? 0,
                    Financename      = row.FinanceName ?? "",
                    Mode             = row.Mode ?? "",
                    Table            = row.Table ?? "",
                    ClosingTime      = row.ClosingTime ?? "",
                };

                // The row goes in as a copy, and AddToList copies it again and raises the list and
                // sum notices.
                AddToList(c.ShallowCopy());
            }
        }

        /// <summary>
        /// Rebuilds the combo with "All" first, then adds the names stored as a JSON array in the
        /// FinancierName row of pelbevan_pref. An empty result or invalid JSON leaves only "All".
        /// It ends by setting Financier to "All", so every reload also resets the filter.
        /// </summary>
        private async Task loadCombo()
        {
            FinanceListComBo.Clear();

            // "All" is added before the database read, so it stays at index 0 even when the read
            // returns nothing.
            FinanceListComBo.Add(new financierModel { FinancierName = "All" });

            string result = await PelbeVanDb.MySQLStringAsync("select `moredetails` from `pelbevan_pref` where `mode`='FinancierName'");

            if (!string.IsNullOrWhiteSpace(result) && ZendeRixHelper.IsValidJson(result))
            {
                
                // The stored text is read as a JSON array of financierModel, and each entry goes
                // through AddFinanceList, which adds a copy and raises one notice per name.
                ObservableCollection<financierModel>? dt = Newtonsoft.Json.JsonConvert.DeserializeObject<ObservableCollection<financierModel>>(result);
                if (dt != null)
                {
                    foreach (var r in dt)
                    {
                        AddFinanceList(r);
                    }
                }
            }

            Financier = "All";
        }

        public partial class ItemsData : ObservableObject
        {
            /// <summary>
            /// The toolkit's source generator turns each [ObservableProperty] field into a public
            /// property that raises change notices. For example, _qty becomes Qty.
            /// </summary>
            [ObservableProperty]
            private double _qty;
            [ObservableProperty]
            private string _item = string.Empty;
            
            /// <summary>
            /// MemberwiseClone makes a new object with the same field values. Both fields here are
            /// a double and a string, so assigning a new value on the copy leaves the original
            /// unchanged.
            /// </summary>
            public ItemsData ShallowCopy()
            {
                return (ItemsData)MemberwiseClone();
            }
            
        }
        
        public partial class FinancierSingleModel : ObservableObject
        {
            /// <summary>
            /// Every field in this class becomes a generated property named from the field without
            /// its underscore and with its first letter raised, so _slNo becomes SlNo.
            /// </summary>
            [ObservableProperty]
            private string _slNo = string.Empty;
            [ObservableProperty]
            private string _invoiceNo = string.Empty;
            [ObservableProperty]
            private string _orderDate = string.Empty;
            [ObservableProperty]
            private string _invoiceDate = string.Empty;
            [ObservableProperty]
            private string _customer = string.Empty;
            [ObservableProperty]
            private double _subTotal;
            [ObservableProperty]
            private double _discount;
            [ObservableProperty]
            private double _taxamd;
            [ObservableProperty]
            private double _roundOff;
            [ObservableProperty]
            private double _total;
            [ObservableProperty]
            private double _freightCharge;
            [ObservableProperty]
            private double _totalWithFreight;
            [ObservableProperty]
            private double _agentCommission;

            [ObservableProperty]
            private string _time = string.Empty;
            [ObservableProperty]
            private string _method = string.Empty;
            [ObservableProperty]
            private string _ccc = string.Empty;


            [ObservableProperty]
            private double _advanceAmount;
            [ObservableProperty]
            private double _tenderCash;
            /// <summary>
            /// By that naming rule, _uPI becomes the property UPI, the name SearchClick assigns to.
            /// </summary>
            [ObservableProperty]
            private double _uPI;
            [ObservableProperty]
            private double _card;
            [ObservableProperty]
            private double _due;
            [ObservableProperty]
            private double _wallet;
            [ObservableProperty]
            private double _bal;

            /// <summary>
            /// The generated Financeamount holds the sum of this invoice's financier entries, and
            /// it is the value SumFinanceamount adds up.
            /// </summary>
            [ObservableProperty]
            private double _financeamount;
            [ObservableProperty]
            private string _financename = string.Empty;
            /// <summary>
            /// Mode holds the invoice type. DisableClick parses it into BillMode, and
            /// LoadInvoiceItems matches it against invoicetype.
            /// </summary>
            [ObservableProperty]
            private string _mode = string.Empty;
            /// <summary>
            /// Table names the table the bill lives in. Printing, PDF output, preview, disabling
            /// and the item lookup all pass it on.
            /// </summary>
            [ObservableProperty]
            private string _table = string.Empty;
            [ObservableProperty]
            private string _closingTime = string.Empty;
            

            /// <summary>
            /// Every field is a double or a string, so the memberwise copy's fields can be
            /// reassigned without touching the row it came from.
            /// </summary>
            public FinancierSingleModel ShallowCopy()
            {
                return (FinancierSingleModel)MemberwiseClone();
            }
        }
    }
}
