/*
 * Loads the rental lines of one sales invoice that are not yet returned, works out how much of the
 * invoice is still owed, and on confirmation writes the return back to the database as one batched
 * statement. LoadAsync must run first. It fills Lines, the customer fields and the money figures,
 * and seeds invPay, the payment model the dialog edits. Each line's PropertyChanged goes through
 * OnLineChanged, so TotalPenalty, TotalDue and invPay.invTotal follow the user's edits. DoneAsync,
 * run by DoneCommand, checks return quantities and payment, then builds acctransaction inserts,
 * per-line sales_items updates or splits, and possibly a rewrite of the stored PayX JSON, and
 * sends them in a single MySQLWorkAsync call. Dispose detaches the line handlers and disposes
 * invPay.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// ViewModel backing the Rental Return dialog.
    ///
    /// On load: looks up the original rental invoice, retrieves every line where
    /// moredetails.porc = 'Rental', and prefetches the item's RentalModel so each
    /// line can compute its penalty.
    ///
    /// On accept: records the payment, writes per-line keys (RentalReturned, RentalReturnDate, ExceedPenalty)
    /// into the original invoice's sales_items.moredetails and splits partly returned lines.
    /// </summary>
    public class RentalReturnVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Invoice number fixed at construction, so every query in LoadAsync and every write in
        /// DoneAsync targets the same invoice.
        /// </summary>
        private readonly string _invoiceNo;
        private double _invoiceTotal;
        private double _alreadyPaid;
        /// <summary>
        /// Set only by LoadAsync, where it is clamped at zero, so an overpaid invoice shows 0
        /// rather than a negative balance.
        /// </summary>
        private double _outstanding;
        /// <summary>
        /// Doubles as a re-entry guard: DoneAsync returns at once while it is true, and LoadAsync
        /// holds it for its whole run.
        /// </summary>
        private bool _isBusy;

        public RentalReturnVM(string invoiceNo)
        {
            // Null becomes "" so that LoadAsync's IsNullOrEmpty check ends the load with empty
            // Lines instead of querying.
            _invoiceNo = invoiceNo ?? "";
            Lines = new ObservableCollection<RentalReturnLine>();
            // Created up front so bindings have a payment model before LoadAsync runs; Dispose
            // releases it.
            invPay = new InvPaymentModel();
        }

        public string InvoiceNo => _invoiceNo;
        public string CustomerId { get; private set; } = "";
        public string CustomerName { get; private set; } = "";
        /// <summary>
        /// Stays at default(DateTime) when the Date column of the rows read is null.
        /// </summary>
        public DateTime InvoiceDate { get; private set; }

        public double InvoiceTotal { get => _invoiceTotal; private set { _invoiceTotal = value; OnPropertyChanged(); } }
        public double AlreadyPaid  { get => _alreadyPaid;  private set { _alreadyPaid  = value; OnPropertyChanged(); } }
        /// <summary>
        /// The setter also raises TotalDue because TotalDue is derived from Outstanding.
        /// TotalPenalty has no setter, so code that changes penalties raises both names itself, as
        /// LoadAsync and OnLineChanged do.
        /// </summary>
        public double Outstanding  { get => _outstanding;  private set { _outstanding  = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalDue)); } }

        public ObservableCollection<RentalReturnLine> Lines { get; }

        /// <summary>
        /// Recomputed on every read from the current lines. For example, penalties of 10.25 and 4.5
        /// give 14.75, and with Outstanding 500 TotalDue is 514.75.
        /// </summary>
        public double TotalPenalty => Math.Round(Lines.Sum(l => l.Penalty), 2);
        /// <summary>Outstanding + penalty = total due for the return.</summary>
        public double TotalDue => Math.Round(Outstanding + TotalPenalty, 2);

        // ---------------- Payment ----------------
        public InvPaymentModel invPay { get; }

        /// <summary>
        /// Read from the organisation rules on each access rather than stored in this object.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public BillPaymentMethods PayMethods => PelbevanPref._orgRules.Pay;

        /// <summary>
        /// Raises PropertyChanged only on a real change, so repeated sets of the same value do not
        /// refresh bindings.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { if (_isBusy != value) { _isBusy = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Turns true only after the batched write in DoneAsync returns without an exception.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool Committed { get; private set; }

        /// <summary>
        /// Invoked right after Committed is set. It is not invoked when DoneAsync is cancelled,
        /// fails validation or throws.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Action? OnCommitted { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Input.ICommand PaymentMethodChange => new RelayCommand<string>(_ => { });

        /// <summary>
        /// The returned task is discarded; this relies on DoneAsync catching its own exceptions and
        /// showing them in a message box.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Input.ICommand DoneCommand => new RelayCommand(a => _ = DoneAsync());

        /// <summary>
        /// Loads line details for the original invoice. Only loads lines where:
        ///   – rent type is set (porc = Rental)
        ///   – BillStatus is not Disable
        ///   – RentalReturned is not already "true"
        /// </summary>
        public async Task LoadAsync()
        {
            // Held true for the whole load so DoneAsync refuses to commit half-loaded lines; the
            // finally block always clears it.
            IsBusy = true;
            try
            {
                // Lines and the three money figures are reset before the empty-invoice check, so a
                // reload with no invoice number leaves no old values on screen.
                Lines.Clear();
                Outstanding = 0;
                InvoiceTotal = 0;
                AlreadyPaid = 0;

                // Returning here still runs the finally block, so IsBusy is cleared.
                if (string.IsNullOrEmpty(_invoiceNo)) return;

                // All three queries below embed this value, not the raw invoice number.
                var inv = PelbeVanDb.MEs(_invoiceNo);

                // Pull one row per rental line. The RentalReturned filter
                // ensures already-returned lines do not reappear.
                string sql = $@"
                    SELECT s.`id` AS `Id`,
                           s.`InvoiceNo` AS `InvoiceNo`,
                           s.`Date` AS `Date`,
                           s.`Cosid` AS `CustomerId`,
                           s.`CosName` AS `CustomerName`,
                           s.`ItemID` AS `ItemId`,
                           s.`Item` AS `ItemName`,
                           s.`Qty` AS `Qty`,
                           s.`GTotal` AS `LineTotal`,
                           COALESCE(s.`moredetails`->>'$.RentPer','')   AS `RentPer`,
                           COALESCE(s.`moredetails`->>'$.RentUnits','0') AS `RentUnits`,
                           COALESCE(s.`moredetails`->>'$.rent_start','') AS `RentStart`,
                           COALESCE(s.`moredetails`->>'$.rent_end','')   AS `RentEnd`
                    FROM `sales_items` s
                    WHERE s.`InvoiceNo` = '{inv}'
                      AND s.`BillStatus` != 'Disable'
                      AND COALESCE(s.`moredetails`->>'$.porc','') = 'Rental'
                      AND COALESCE(s.`moredetails`->>'$.RentalReturned','false') != 'true'
                    ORDER BY s.`id` ASC;";

                // Rows are buffered first because the stream callback is synchronous, while
                // building each line needs an awaited items query in BuildLineAsync. The tuple
                // shape matches BuildLineAsync's parameter.
                var raw = new List<(int id, string itemId, string itemName, double qty, string rentPer, int units, DateTime? rentStart, DateTime? rentEnd, double lineTotal)>();
                // The loop body is empty: every row is handled inside the callback, and the await
                // foreach only drives the stream to its end.
                await foreach (var _ in PelbeVanDb.MySQLStreamAsync(sql, reader =>
                {
                    // Customer and date come from the first row only, since every row shares the
                    // invoice. If that row's Cosid is null, CustomerId stays "" and the next row
                    // tries again.
                    if (string.IsNullOrEmpty(CustomerId))
                    {
                        CustomerId = reader.IsDBNull(reader.GetOrdinal("CustomerId")) ? "" : reader.GetString("CustomerId");
                        CustomerName = reader.IsDBNull(reader.GetOrdinal("CustomerName")) ? "" : reader.GetString("CustomerName");
                        if (!reader.IsDBNull(reader.GetOrdinal("Date"))) InvoiceDate = reader.GetDateTime("Date");
                    }

                    // GetValue plus Convert accepts whatever numeric type the id column returns; a
                    // null id becomes 0.
                    var id = reader.IsDBNull(reader.GetOrdinal("Id")) ? 0 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("Id")));
                    var itemId = reader.IsDBNull(reader.GetOrdinal("ItemId")) ? "" : reader.GetString("ItemId");
                    var itemName = reader.IsDBNull(reader.GetOrdinal("ItemName")) ? "" : reader.GetString("ItemName");
                    var qty = reader.IsDBNull(reader.GetOrdinal("Qty")) ? 0d : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("Qty")));
                    var lineTotal = reader.IsDBNull(reader.GetOrdinal("LineTotal")) ? 0d : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("LineTotal")));
                    var rentPer = reader.IsDBNull(reader.GetOrdinal("RentPer")) ? "" : reader.GetString("RentPer");
                    // RentUnits arrives as text from the JSON extraction. Text that is not an
                    // integer leaves units at 0, which BuildLineAsync raises to 1 when it resolves
                    // the rate.
                    int.TryParse(reader.IsDBNull(reader.GetOrdinal("RentUnits")) ? "0" : reader.GetString("RentUnits"), out var units);

                    DateTime? rs = null, re = null;
                    // COALESCE turns a missing rent_start or rent_end key into an empty string.
                    // Empty or unparseable text leaves the date null; parsing uses the current
                    // culture.
                    var rsStr = reader.IsDBNull(reader.GetOrdinal("RentStart")) ? "" : reader.GetString("RentStart");
                    var reStr = reader.IsDBNull(reader.GetOrdinal("RentEnd")) ? "" : reader.GetString("RentEnd");
                    if (DateTime.TryParse(rsStr, out var rsDt)) rs = rsDt;
                    if (DateTime.TryParse(reStr, out var reDt)) re = reDt;

                    raw.Add((id, itemId, itemName, qty, rentPer, units, rs, re, lineTotal));
                    return new object();
                }))
                { }

                // With no open rental lines, the load stops before the totals. Outstanding and
                // TotalDue stay 0 and invPay is not seeded.
                if (raw.Count == 0) return;

                // Pull the original invoice total and the amount already paid.
                var totalSql = $@"
                    SELECT ROUND(COALESCE(SUM(`GTotal`), 0), 2) AS `InvoiceTotal`
                    FROM `sales_items`
                    WHERE `InvoiceNo` = '{inv}' AND `BillStatus` != 'Disable';";
                // Sums every non-disabled row of the invoice, rental or not, including rows
                // already marked returned.
                double invTotal = 0;
                await foreach (var _ in PelbeVanDb.MySQLStreamAsync(totalSql, reader =>
                {
                    // The aggregate yields one row; a null sum reads as 0.
                    invTotal = reader.IsDBNull(reader.GetOrdinal("InvoiceTotal")) ? 0d : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("InvoiceTotal")));
                    return new object();
                }))
                { }

                // A row adds Amount when AccountCr is 0, '-4' or '-2' or AccountDr is the customer,
                // and subtracts it on the mirror side; the first test is checked first. The Invoice
                // rows written by DoneAsync use the same Reference, so they count here on the next load.
                var paidSql = $@"
                    SELECT ROUND(COALESCE(SUM(IF(`AccountCr` = 0 OR `AccountCr` = '-4' OR `AccountCr` = '-2' OR `AccountDr` = @cus, `Amount`,
                                           IF(`AccountDr` = 0 OR `AccountDr` = '-4' OR `AccountDr` = '-2' OR `AccountCr` = @cus, -`Amount`, 0))), 0), 2) AS `Paid`
                    FROM `acctransaction`
                    WHERE `Type` = 'Invoice' AND `PelbevanRef` != 'Disable' AND `Reference` = '{inv}';";
                // @cus is bound to the CustomerId read above, so rows debited to this customer
                // count as paid. If no customer was read, the tests compare against "".
                double invPaid = 0;
                await foreach (var _ in PelbeVanDb.MySQLStreamAsync(paidSql, reader =>
                {
                    invPaid = reader.IsDBNull(reader.GetOrdinal("Paid")) ? 0d : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("Paid")));
                    return new object();
                }, "", new Dictionary<string, object?> { ["@cus"] = CustomerId ?? "" }))
                { }

                InvoiceTotal = invTotal;
                AlreadyPaid = invPaid;
                // For example, total 1500 and paid 1000 give Outstanding 500, while paid 1600
                // gives Max(0, -100) = 0.
                Outstanding = Math.Round(Math.Max(0, invTotal - invPaid), 2);

                // Build VM lines, fetching each item's RentalModel as we go.
                foreach (var row in raw)
                {
                    // Lines are built one at a time, each with its own items query, in the id
                    // order of the rental query.
                    var line = await BuildLineAsync(row);
                    // Subscribing here lets edits to ReturnQty or RentEnd update the totals and
                    // invPay; Dispose removes these handlers.
                    line.PropertyChanged += OnLineChanged;
                    Lines.Add(line);
                }

                // Adding lines does not notify the computed TotalPenalty and TotalDue, so both are
                // raised once after the loop.
                OnPropertyChanged(nameof(TotalPenalty));
                OnPropertyChanged(nameof(TotalDue));

                // invPay gets the customer and the full amount due. Cash is preselected only when
                // something is owed, and CalcTotalBalance is called after invTotal changes.
                invPay.Payee = CustomerId;
                invPay.CusName = CustomerName;
                invPay.invTotal = TotalDue;
                if (TotalDue > 0) invPay.XCash = true;
                invPay.CalcTotalBalance();
            }
            catch (Exception ex)
            {
                // Any failure is shown and swallowed, so Lines may hold only the lines built
                // before the error.
                MessageBox2.GetService().ShowE(ex.Message, "Rental Return", Constants.MessageBoxButton.OK);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Turns one buffered row into a RentalReturnLine. It reads the item's rent settings from
        /// items.moredetails and resolves rate, penalty and tax for the period the row was rented
        /// under.
        /// </summary>
        private async Task<RentalReturnLine> BuildLineAsync((int id, string itemId, string itemName, double qty, string rentPer, int units, DateTime? rentStart, DateTime? rentEnd, double lineTotal) row)
        {
            // Every line starts with today's date as its return date.
            var returnDate = DateTime.Today;
            // Load the item's RentalModel.
            RentalModel rentModel = new RentalModel();
            // Lookup errors are swallowed so one item cannot stop the whole load. rentModel keeps
            // its default unless json passes the validity check and carries a Rent section.
            string json = "";
            try
            {
                json = await PelbeVanDb.MySQLStringAsync($"SELECT `moredetails` FROM `items` WHERE `UID` = '{PelbeVanDb.MEs(row.itemId)}' LIMIT 1;");
            }
            catch { /* leave default */ }
            try
            {
                if (ZendeRixHelper.IsValidJson(json))
                {
                    // Only the Rent section of the item's details is used. A missing section keeps
                    // the default, and a parse error resets to a fresh RentalModel.
                    var md = JsonConvert.DeserializeObject<more_details>(json);
                    if (md?.Rent != null) rentModel = md.Rent;
                }
            }
            catch { rentModel = new RentalModel(); }

            // Resolve rate + penalty for the period the customer rented under
            // (number of units originally rented, in their original rate-per unit).
            var units = Math.Max(1, row.units);
            // Resolution uses at least one unit. A row whose RentUnits was missing reads as 0 and
            // is resolved as 1 unit of its RentPer, while the line still stores RentUnits = 0 from
            // the raw row.
            var rate = rentModel.ResolveRate(units, row.rentPer);
            // Returns the penalty mode together with the configured amount, both stored on the
            // line for its own penalty figure.
            var (mode, penaltyAmt) = rentModel.ResolvePenalty(units, row.rentPer);
            var taxPct = rentModel.ResolveTaxPercent(units, row.rentPer);

            // ReturnQty starts at the full Qty, so unless the user lowers it, DoneAsync treats
            // each line as a full return.
            var line = new RentalReturnLine
            {
                SalesItemId = row.id,
                InvoiceNo = _invoiceNo,
                ItemId = row.itemId,
                ItemName = row.itemName,
                Qty = row.qty,
                RentPer = row.rentPer,
                RentUnits = row.units,
                RentStart = row.rentStart,
                ReturnDate = returnDate,
                RatePerUnit = rate,
                PenaltyMode = mode,
                PenaltyAmountConfigured = penaltyAmt,
                TaxPercent = taxPct,
                LineTotal = row.lineTotal,
                RentEnd = row.rentEnd,
                ReturnQty = row.qty,
            };
            return line;
        }

        /// <summary>
        /// How many rent-period units the customer exceeded their `rent_end` date by,
        /// given the return date and the rent-per-unit kind.
        /// </summary>
        private static int ComputeExceededUnits(string rentPer, DateTime? rentEnd, DateTime returnDate)
        {
            if (!rentEnd.HasValue) return 0;
            if (returnDate <= rentEnd.Value.Date) return 0;

            var delta = returnDate.Date - rentEnd.Value.Date;
            var per = string.IsNullOrEmpty(rentPer) ? "D" : rentPer.ToUpperInvariant();
            return per switch
            {
                "H" => (int)Math.Ceiling(delta.TotalHours),
                "D" => (int)Math.Ceiling(delta.TotalDays),
                "W" => (int)Math.Ceiling(delta.TotalDays / 7.0),
                "M" => Math.Max(0, (returnDate.Year - rentEnd.Value.Year) * 12 + (returnDate.Month - rentEnd.Value.Month)),
                "Y" => Math.Max(0, returnDate.Year - rentEnd.Value.Year),
                _ => (int)Math.Ceiling(delta.TotalDays),
            };
        }

        // ---------------- Commit ----------------

        private async Task DoneAsync()
        {
            // Blocks a second commit while one is running, and any commit during LoadAsync.
            if (IsBusy) return;
            if (Lines.Count == 0)
            {
                MessageBox2.GetService().ShowN("Nothing to mark returned.", "Rental Return", Constants.MessageBoxButton.OK);
                return;
            }

            // Filter to lines that are actually returning qty.
            var returning = Lines.Where(l => l.ReturnQty > 0).ToList();
            // Lines left at ReturnQty 0 are skipped entirely and stay open for a later return.
            if (returning.Count == 0)
            {
                MessageBox2.GetService().ShowN("Set Return Qty on at least one line.", "Rental Return", Constants.MessageBoxButton.OK);
                return;
            }

            // Short-payment guard. Only meaningful when the customer actually owes.
            if (TotalDue > 0.001)
            {
                // The six T totals of invPay are summed, TDue included. With TotalDue 500 and 450
                // collected, 450 + 0.001 < 500, so the user is asked before going on.
                double paidNow = invPay.TCash + invPay.TCard + invPay.TUPI + invPay.TBank + invPay.TWallet + invPay.TDue;
                if (Math.Round(paidNow, 2) + 0.001 < Math.Round(TotalDue, 2))
                {
                    // Any answer but Yes cancels before anything is written or IsBusy is set.
                    var ask = await MessageBox2.GetService().ShowMD($"Collected {paidNow:0.##} is less than due {TotalDue:0.##}. Continue anyway?", "Short Payment", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question);
                    if (ask != Constants.MessageBoxResult.Yes) return;
                }
            }

            IsBusy = true;
            try
            {
                // The logged-in user id tags every payment row; it is "" when there is no runtime
                // or login data.
                var pelbevanRef = PelbeVanDb.MEs(PelbevanPref._runtime?.LoginData?.userId ?? "");
                // Every statement is appended here and sent in the single call at the end. An
                // exception while building the text therefore writes nothing.
                var sql = new System.Text.StringBuilder();

                //--- 1) Payment as acctransaction rows, one per payment mode used.
                var payRows = new List<(string ccc, string amt, string particularcc)>();
                var invDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Same value as inv in LoadAsync, so these rows match the Reference filter of the
                // paid query.
                var reference = PelbeVanDb.MEs(_invoiceNo);
                var payee = PelbeVanDb.MEs(CustomerId ?? "");
                var particular = PelbeVanDb.MEs("Rental return " + _invoiceNo);
                // Tags each payment row with the invoice it settles, as JSON in the moredetails
                // column.
                var moreAcc = PelbeVanDb.MEs(JsonConvert.SerializeObject(new { RentalReturn = _invoiceNo }, ZendeRixHelper.JsonSettings));

                // Only the first matching mode is used, tested in the order Cash, Card, UPI, Bank,
                // Wallet, Part. Cash records invPay.cash; Card, UPI and Wallet record TotalDue;
                // Bank records BankPay. Cash with cash 0 falls through to the next mode.
                if (TotalDue > 0.001)
                {
                    if (invPay.XCash && invPay.cash > 0)         payRows.Add(("0", invPay.cash.ToString("0.##"), "Cash"));
                    else if (invPay.XCard)                       payRows.Add(("-2", TotalDue.ToString("0.##"), "Card"));
                    else if (invPay.XUPI)                        payRows.Add(("-2", TotalDue.ToString("0.##"), "UPI"));
                    else if (invPay.XBank && !string.IsNullOrEmpty(invPay.BankId)) payRows.Add((PelbeVanDb.MEs(invPay.BankId), invPay.BankPay.ToString("0.##"), "Bank"));
                    else if (invPay.XWallet)                     payRows.Add(("-4", TotalDue.ToString("0.##"), "Wallet"));
                    else if (invPay.XPart)
                    {
                        // A part payment writes a cash row when cash is above 0, then one row per
                        // addPay entry except id "SW". Each entry's id becomes AccountCr and its
                        // ccc the label.
                        if (invPay.cash > 0) payRows.Add(("0", invPay.cash.ToString("0.##"), "Cash"));
                        foreach (var addPay in invPay.addPay)
                        {
                            if (addPay.id == "SW") continue;
                            payRows.Add((PelbeVanDb.MEs(addPay.id), addPay.amt.ToString("0.##"), PelbeVanDb.MEs(addPay.ccc)));
                        }
                    }
                }

                // No rows means no acctransaction insert, as when nothing is owed or no mode flag
                // matched.
                if (payRows.Count > 0)
                {
                    // Each row has AccountDr = customer and Type 'Invoice', so the paid query in
                    // LoadAsync counts it on the next load. Amounts are written as text formatted
                    // "0.##", so 1234.5 becomes '1234.5'.
                    var valStrs = payRows.Select(r => $@"('{invDate}', '{reference}', '{r.ccc}', '{payee}', '{particular}', 'Invoice', '{r.amt}', '{r.particularcc}', '{pelbevanRef}', '{moreAcc}')");
                    sql.Append(" INSERT INTO `acctransaction` ( `date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `ccc`, `PelbevanRef`, `moredetails` ) VALUES ");
                    sql.Append(string.Join(", ", valStrs));
                    sql.Append("; ");
                }

                //--- Per-line return marker + penalty + physical split.
                // When the customer returns the whole line, RentalReturned is flipped on the
                // original row. When they return only part, the line is split:
                //   • A new row of Qty = ReturnQty is inserted with the returned fraction of the
                //     amounts, moredetails flagged RentalReturned with RentalReturnDate + ExceedPenalty.
                //   • The original keeps Qty - ReturnQty with its amounts scaled down to that fraction.
                // The items.qty column is not touched.
                var nowStr = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                // Full and partial returns both stamp RentalReturned = true, so the returned rows
                // fail LoadAsync's filter from then on.
                foreach (var line in returning)
                {
                    // The penalty is formatted to two decimals and cast to DECIMAL(18,2) inside
                    // the JSON.
                    var pen = line.Penalty.ToString("0.##");
                    // A return within 0.00001 of Qty, or above it, counts as full. Qty 3 with
                    // ReturnQty 3 produces one UPDATE and no split.
                    if (line.ReturnQty >= line.Qty - 0.00001)
                    {
                        // Full return -> just flip the original.
                        sql.Append($@"UPDATE `sales_items` SET `moredetails` = JSON_SET(
                            COALESCE(`moredetails`, '{{}}'),
                            '$.RentalReturned', CAST('true' AS JSON),
                            '$.RentalReturnDate', '{nowStr}',
                            '$.ExceedPenalty', CAST('{pen}' AS DECIMAL(18,2))
                        ) WHERE `id` = '{line.SalesItemId}'; ");
                        // Skips the split below, which only applies to partial returns.
                        continue;
                    }

                    // Partial return -> split.
                    var rq = line.ReturnQty;
                    // Example: Qty 5 and ReturnQty 2 give ret 3, factor 0.4 and remainingFactor
                    // 0.6. A GTotal of 1000 becomes 400 on the new returned row and 600 on the
                    // original.
                    var ret = line.Qty - rq;
                    var ret4 = Math.Round(ret, 4);
                    // Qty is above 0 here: a line with Qty 0 and ReturnQty above 0 takes the
                    // full-return branch, so this division never divides by zero.
                    var factor = rq / line.Qty;        // share that goes to the returned portion
                    var remainingFactor = 1.0 - factor;
                    // Quantities are written with up to four decimals, matching the four-decimal
                    // rounding of the scaled amounts.
                    var rqStr = rq.ToString("0.####");
                    // The column list and the SELECT list must match one for one; id is not
                    // listed, so the copy does not carry the original id. The INSERT ... SELECT is
                    // appended before the UPDATE so it copies the unscaled amounts. Otherwise the
                    // returned portion would be scaled from already reduced values.
                    var cols = "`slno`, `ItemID`, `Item`, `Qty`, `Price`, `Disc`, `GTotal`, `Date`, `InvoiceNo`, `CosName`, `Cosid`, `Wholesale`, `Total`, `invoicetype`, `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, `Vat`, `Bundle`, `Qtyin`, `Tx`, `AgentId`, `InvoiceNo1`, `payment`, `TaxAmd`, `cashback`, `ccc`, `code`, `cusProfit`, `card`, `cardpayment`, `cusother`, `mrp`, `CGST`, `cusstate`, `IGST`, `SGST`, `cusgst`, `Alias`, `agent`, `refinvoice`, `advpayment`, `Oldcredit`, `cess`, `moredetails`, `Ref`";

                    // Insert the returned-portion row.
                    sql.Append($@"INSERT INTO `sales_items` ({cols}) SELECT
                            `slno`, `ItemID`, `Item`, {rqStr}, `Price`, `Disc`, ROUND(`GTotal` * {factor}, 4), `Date`, `InvoiceNo`, `CosName`, `Cosid`, `Wholesale`,
                            ROUND(`Total` * {factor}, 4), `invoicetype`, ROUND(COALESCE(`RetunAmt`,0) * {factor}, 4), `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, `Vat`, `Bundle`, `Qtyin`,
                            `Tx`, `AgentId`, `InvoiceNo1`, ROUND(COALESCE(`payment`,0) * {factor}, 4), ROUND(COALESCE(`TaxAmd`,0) * {factor}, 4), ROUND(COALESCE(`cashback`,0) * {factor}, 4), `ccc`, `code`, ROUND(COALESCE(`cusProfit`,0) * {factor}, 4), `card`, ROUND(COALESCE(`cardpayment`,0) * {factor}, 4),
                            `cusother`, `mrp`, ROUND(COALESCE(`CGST`,0) * {factor}, 4), `cusstate`, ROUND(COALESCE(`IGST`,0) * {factor}, 4), ROUND(COALESCE(`SGST`,0) * {factor}, 4), `cusgst`, `Alias`, `agent`, `refinvoice`, ROUND(COALESCE(`advpayment`,0) * {factor}, 4),
                            ROUND(COALESCE(`Oldcredit`,0) * {factor}, 4), ROUND(COALESCE(`cess`,0) * {factor}, 4),
                            JSON_SET(COALESCE(`moredetails`, '{{}}'),
                                '$.RentalReturned', CAST('true' AS JSON),
                                '$.RentalReturnDate', '{nowStr}',
                                '$.ExceedPenalty', CAST('{pen}' AS DECIMAL(18,2))),
                            `Ref`
                        FROM `sales_items` WHERE `id` = '{line.SalesItemId}'; ");

                    // Scale down the original row to the still-unreturned portion only.
                    sql.Append($@"UPDATE `sales_items` SET
                            `Qty` = {ret4.ToString("0.####")},
                            `GTotal` = ROUND(`GTotal` * {remainingFactor}, 4),
                            `Total` = ROUND(`Total` * {remainingFactor}, 4),
                            `RetunAmt` = ROUND(COALESCE(`RetunAmt`,0) * {remainingFactor}, 4),
                            `payment` = ROUND(COALESCE(`payment`,0) * {remainingFactor}, 4),
                            `TaxAmd` = ROUND(COALESCE(`TaxAmd`,0) * {remainingFactor}, 4),
                            `cashback` = ROUND(COALESCE(`cashback`,0) * {remainingFactor}, 4),
                            `cusProfit` = ROUND(COALESCE(`cusProfit`,0) * {remainingFactor}, 4),
                            `cardpayment` = ROUND(COALESCE(`cardpayment`,0) * {remainingFactor}, 4),
                            `CGST` = ROUND(COALESCE(`CGST`,0) * {remainingFactor}, 4),
                            `IGST` = ROUND(COALESCE(`IGST`,0) * {remainingFactor}, 4),
                            `SGST` = ROUND(COALESCE(`SGST`,0) * {remainingFactor}, 4),
                            `advpayment` = ROUND(COALESCE(`advpayment`,0) * {remainingFactor}, 4),
                            `Oldcredit` = ROUND(COALESCE(`Oldcredit`,0) * {remainingFactor}, 4),
                            `cess` = ROUND(COALESCE(`cess`,0) * {remainingFactor}, 4)
                            WHERE `id` = '{line.SalesItemId}'; ");
                }

                //--- 2) Record the penalty in the invoice's stored payment details (PayX):
                //     the penalty is spread over the chosen payment modes, added to invTotal
                //     and the invoice is switched to Part payment mode. Best-effort only.
                if (TotalPenalty > 0.001 && TotalDue > 0.001 && !invPay.XDue)
                {
                    // The stored payment JSON is read from the moredetails row for this invoice.
                    // If the read fails, curPayJson stays as initialised and the validity check
                    // below decides whether anything follows.
                    string curPayJson = "";
                    try
                    {
                        var raw = await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(m.`MoreDetails`->>'$.PayX','') FROM `moredetails` m WHERE m.`Table` = 'sales_items' AND m.`RefNo` = '{reference}' LIMIT 1;");
                        curPayJson = raw;
                    }
                    catch { }

                    // Without stored PayX JSON that passes the check, the penalty changes only
                    // sales_items.ExceedPenalty and no payment details.
                    if (ZendeRixHelper.IsValidJson(curPayJson))
                    {
                        try
                        {
                            // settled collects (label, amount) pairs for the penalty; every later
                            // step of this block works from it.
                            var jo = JObject.Parse(curPayJson);
                            var settled = new List<(string ccc, double amt)>();
                            // The penalty is rounded once here, and every share below is taken
                            // from this rounded figure.
                            var penalty = Math.Round(TotalPenalty, 2);

                            // A single-mode payment puts the whole penalty on that mode's label,
                            // in the same order of tests as the payment rows.
                            if (invPay.XCash)             { settled.Add(("Cash",   penalty)); }
                            else if (invPay.XCard)        { settled.Add(("Card",   penalty)); }
                            else if (invPay.XUPI)         { settled.Add(("UPI",    penalty)); }
                            else if (invPay.XBank)        { settled.Add(("Bank",   penalty)); }
                            else if (invPay.XWallet)      { settled.Add(("Wallet", penalty)); }
                            else if (invPay.XPart)
                            {
                                // Split the penalty in proportion to each part payment.
                                var partTotal = invPay.cash + invPay.addPay.Sum(x => x.amt);
                                // Shares follow each part's weight. Cash 300 and one addPay of 200
                                // give partTotal 500, so a penalty of 50 splits into Cash 30 and
                                // 20 on that entry's label. Entries with an empty ccc get nothing.
                                if (partTotal > 0.001)
                                {
                                    if (invPay.cash > 0)
                                    {
                                        var cashShare = Math.Round(invPay.cash / partTotal * penalty, 2);
                                        if (cashShare > 0.001) settled.Add(("Cash", cashShare));
                                    }
                                    foreach (var payment in invPay.addPay)
                                    {
                                        var share = Math.Round(payment.amt / partTotal * penalty, 2);
                                        if (share > 0.001 && !string.IsNullOrEmpty(payment.ccc)) settled.Add((payment.ccc, share));
                                    }
                                }
                            }

                            // With no settled pairs, the stored JSON and the invoice mode stay
                            // unchanged.
                            if (settled.Count > 0)
                            {
                                // Bump stored invTotal by the penalty.
                                var stored = jo["invTotal"]?.ToObject<double?>() ?? 0;
                                jo["invTotal"] = Math.Round(stored + penalty, 2);

                                // A missing or non-array addPay is replaced by a new empty array
                                // before the penalty entries are appended.
                                var addPay = jo["addPay"] as JArray;
                                if (addPay == null)
                                {
                                    addPay = new JArray();
                                    jo["addPay"] = addPay;
                                }
                                foreach (var (ccc, amt) in settled)
                                {
                                    var entry = new JObject
                                    {
                                        ["ccc"] = ccc,
                                        ["amt"] = amt,
                                    };
                                    addPay.Add(entry);
                                }

                                // The stored payment is switched to part mode with every
                                // single-mode flag cleared, so the added addPay entries are the
                                // ones that apply.
                                jo["XPart"] = true;
                                jo["XCash"] = false; jo["XCard"] = false; jo["XUPI"] = false;
                                jo["XBank"] = false; jo["XWallet"] = false; jo["XDue"] = false;

                                // Labels are matched case-insensitively to the five per-mode
                                // totals; any other label adds only to TPaid. Every settled amount
                                // adds to TPaid.
                                double tPaid = 0;
                                foreach (var (ccc, amt) in settled)
                                {
                                    switch (ccc.ToLowerInvariant())
                                    {
                                        case "cash":    iipAdd("TCash",   amt, ref jo); break;
                                        case "card":    iipAdd("TCard",   amt, ref jo); break;
                                        case "upi":     iipAdd("TUPI",    amt, ref jo); break;
                                        case "bank":    iipAdd("TBank",   amt, ref jo); break;
                                        case "wallet":  iipAdd("TWallet", amt, ref jo); break;
                                    }
                                    tPaid += amt;
                                }
                                iipAdd("TPaid", tPaid, ref jo);

                                // Marks the stored payment label as Part, matching the XPart flag
                                // set above.
                                jo["ccc"] = "Part";
                                // The whole object is serialised on one line and escaped before it
                                // is embedded in the UPDATE.
                                var newJson = PelbeVanDb.MEs(jo.ToString(Formatting.None));

                                // The sales_items update runs after the split inserts in the same
                                // batch, so the new returned rows are also marked Part.
                                sql.Append($@"UPDATE `moredetails` SET `MoreDetails` = JSON_SET(COALESCE(`MoreDetails`, '{{}}'), '$.PayX', CAST('{newJson}' AS JSON)) WHERE `Table` = 'sales_items' AND `RefNo` = '{reference}'; ");
                                sql.Append($@"UPDATE `sales_items` SET `ccc` = 'Part' WHERE `InvoiceNo` = '{reference}' AND `BillStatus` != 'Disable'; ");
                            }
                        }
                        catch { /* best effort — the invoice payment details stay as they were */ }
                    }
                }

                // The whole batch goes in one call. If it throws, Committed stays false and
                // OnCommitted is not raised.
                await PelbeVanDb.MySQLWorkAsync(sql.ToString(), "", "");
                Committed = true;
                OnCommitted?.Invoke();
            }
            catch (Exception ex)
            {
                // Errors are shown and swallowed, and the dialog stays open with its current
                // edits.
                MessageBox2.GetService().ShowE(ex.Message, "Rental Return", Constants.MessageBoxButton.OK);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Only changes to ReturnQty, RentEnd, Penalty or FullLinePenalty refresh the totals; other
        /// line properties are ignored.
        /// </summary>
        private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(RentalReturnLine.ReturnQty) &&
                e.PropertyName != nameof(RentalReturnLine.RentEnd) &&
                e.PropertyName != nameof(RentalReturnLine.Penalty) &&
                e.PropertyName != nameof(RentalReturnLine.FullLinePenalty)) return;

            OnPropertyChanged(nameof(TotalPenalty));
            OnPropertyChanged(nameof(TotalDue));
            // The new TotalDue is pushed into invPay and CalcTotalBalance is called, so the
            // payment panel follows the penalties.
            invPay.invTotal = TotalDue;
            invPay.CalcTotalBalance();
        }

        /// <summary>
        /// Detaches every handler added in LoadAsync, then disposes invPay.
        /// </summary>
        public void Dispose()
        {
            foreach (var l in Lines) l.PropertyChanged -= OnLineChanged;
            invPay?.Dispose();
        }

        /// <summary>
        /// Adds delta to a numeric key of the PayX JSON; a missing or null key counts as 0. For
        /// example, TCash 120.5 plus 30 is stored as 150.5, rounded to two decimals.
        /// </summary>
        private static void iipAdd(string key, double delta, ref JObject jo)
        {
            var v = jo[key]?.ToObject<double?>() ?? 0;
            v = Math.Round(v + delta, 2);
            jo[key] = v;
        }
    }
}
