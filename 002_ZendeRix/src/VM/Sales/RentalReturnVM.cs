/*
 * Runs the rental return for one invoice. LoadAsync reads the invoice's active rental rows that
 * are not yet marked returned. It then sums the invoice total, the recorded payments and any
 * stored advance to get Outstanding, and builds one RentalReturnLine per row from the rate and
 * penalty settings in the item's JSON. Changes on a line raise TotalPenalty and TotalDue, and
 * TotalDue is pushed into the shared invPay block. DoneAsync collects payment inserts, return
 * marks or row splits and an optional PayX update into one SQL batch, runs it, and then releases
 * held stock. LoadAsync must run first, because DoneAsync works only on the loaded Lines and
 * CustomerId.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// Per invoice rental return VM.  Loads the invoice's rental lines that are not yet
    /// returned, exposes an ObservableCollection of per-line rows, and computes the
    /// outstanding amount (invoice total minus payments and advance) on load.
    /// </summary>
    public class RentalReturnVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Fixed at construction and never null; every query in LoadAsync and DoneAsync is keyed on
        /// this invoice number.
        /// </summary>
        private readonly string _invoiceNo;
        private double _invoiceTotal;
        private double _alreadyPaid;
        /// <summary>
        /// Clamped at zero in LoadAsync, so an overpaid invoice shows 0 and never lowers TotalDue
        /// below the penalty.
        /// </summary>
        private double _outstanding;
        private bool _isBusy;

        /// <summary>
        /// Set from the first streamed row in LoadAsync, and only while it is still empty. A second
        /// LoadAsync call on the same instance therefore keeps the customer it found first.
        /// </summary>
        public string CustomerId { get; private set; } = "";
        public string CustomerName { get; private set; } = "";

        public RentalReturnVM(string invoiceNo)
        {
            // A null invoice number becomes "", and LoadAsync then returns right after clearing
            // the totals.
            _invoiceNo = invoiceNo ?? "";
            // Lines and invPay are created once and have no setters, so bindings and the line
            // handlers always point at these same instances.
            Lines = new ObservableCollection<RentalReturnLine>();
            invPay = new InvPaymentModel();
        }

        public string InvoiceNo { get => _invoiceNo; }
        public DateTime InvoiceDate { get; private set; }

        /// <summary>Current invoice total, summed from its active lines.</summary>
        public double InvoiceTotal
        {
            get => _invoiceTotal;
            private set { _invoiceTotal = value; OnPropertyChanged(nameof(InvoiceTotal)); }
        }

        public double AlreadyPaid
        {
            get => _alreadyPaid;
            private set { _alreadyPaid = value; OnPropertyChanged(nameof(AlreadyPaid)); }
        }

        public double Outstanding
        {
            get => _outstanding;
            // Raises TotalDue as well, because TotalDue is computed from Outstanding and has no
            // setter of its own.
            private set
            {
                _outstanding = value; OnPropertyChanged(nameof(Outstanding));
                OnPropertyChanged(nameof(TotalDue));
            }
        }

        public ObservableCollection<RentalReturnLine> Lines { get; }

        /// <summary>
        /// Recomputed on every read with no backing field, so the view sees a change only through
        /// the explicit notifications in LoadAsync and OnLineChanged. For example, penalties 10.5
        /// and 4.25 give 14.75.
        /// </summary>
        public double TotalPenalty => Math.Round(Lines.Sum(l => l.Penalty), 2);

        /// <summary>What the customer should pay NOW = Outstanding + TotalPenalty.</summary>
        public double TotalDue => Math.Round(Outstanding + TotalPenalty, 2);

        /// <summary>Payment selection block; pre-filled with the due amount as XCash.</summary>
        public InvPaymentModel invPay { get; }

        /// <summary>Which tender buttons are visible — the active profile's pay methods.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public BillPaymentMethods PayMethods => PelbevanPref._orgRules.Pay;

        /// <summary>Set while a save/load is in flight; the page disables actions.</summary>
        public bool IsBusy
        {
            get => _isBusy;
            // Returns early on an unchanged value, so setting the same state twice raises no
            // event.
            set { if (_isBusy == value) return; _isBusy = value; OnPropertyChanged(nameof(IsBusy)); }
        }

        /// <summary>True only after the done logic actually persisted.</summary>
        [System.Text.Json.Serialization.JsonIgnore] public bool Committed { get; private set; }

        /// <summary>Fires after a successful done commit.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public Action OnCommitted { get; set; }

        /// <summary>PayMethodChange command — a no-op kept for binding compatibility.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand PaymentMethodChange => new RelayCommand<string>(_ => { });

        /// <summary>DoneCommand — starts the return and payment commit.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand DoneCommand => new RelayCommand(a => _ = DoneAsync());

        /// <summary>
        /// Resets all state, then runs four reads in order: rental rows, invoice total, payments
        /// and advance. The payments read needs CustomerId from the first read. Lines are added
        /// only after Outstanding is set.
        /// </summary>
        public async Task LoadAsync()
        {
            // Set before any await and cleared in finally, so the flag also resets after the early
            // returns and after errors.
            IsBusy = true;
            try
            {
                // Cleared before the empty-number guard, so an invalid invoice still leaves the
                // page showing zero totals and no lines.
                Lines.Clear();
                Outstanding = 0;
                InvoiceTotal = 0;
                AlreadyPaid = 0;
                if (string.IsNullOrEmpty(_invoiceNo)) return;

                // inv is the invoice number passed through PelbeVanDb.MEs and is spliced into the
                // text of each query below.
                string inv = PelbeVanDb.MEs(_invoiceNo);
                // Keeps only active rows whose moredetails porc is 'Rental' and whose
                // RentalReturned is not 'true'. The ->> operator yields unquoted text, so a stored
                // JSON true compares equal to 'true'. After a partial return in DoneAsync, only
                // the remainder row passes this filter.
                string q = $@"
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
                // Rows are buffered here and turned into lines only after the totals are computed,
                // because each BuildLineAsync call issues its own item query.
                var raw = new List<(int Id, string ItemId, string ItemName, double Qty, string RentPer, int RentUnits, DateTime? RentStart, DateTime? RentEnd, double LineTotal)>();
                // The callback runs once per row, its return value is discarded, and the empty
                // loop body only drains the stream.
                await foreach (var _ in PelbeVanDb.MySQLStreamAsync(q, reader =>
                {
                    // Header fields come from the lowest-id row. If that row has no customer id,
                    // the next row tries again, because the check repeats while CustomerId is
                    // empty.
                    if (string.IsNullOrEmpty(CustomerId))
                    {
                        CustomerId = reader.IsDBNull(reader.GetOrdinal("CustomerId")) ? "" : reader.GetString("CustomerId");
                        CustomerName = reader.IsDBNull(reader.GetOrdinal("CustomerName")) ? "" : reader.GetString("CustomerName");
                        if(!reader.IsDBNull(reader.GetOrdinal("Date")))
                            InvoiceDate = reader.GetDateTime("Date");
                    }

                    // Numeric columns go through GetValue and Convert, so any numeric column type
                    // is accepted; a null column falls back to 0 or "".
                    int id         = reader.IsDBNull(reader.GetOrdinal("Id"))        ? 0 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("Id")));
                    string itemId  = reader.IsDBNull(reader.GetOrdinal("ItemId"))    ? "" : reader.GetString("ItemId");
                    string itemNm  = reader.IsDBNull(reader.GetOrdinal("ItemName"))  ? "" : reader.GetString("ItemName");
                    double qty     = reader.IsDBNull(reader.GetOrdinal("Qty"))       ? 0 : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("Qty")));
                    double total   = reader.IsDBNull(reader.GetOrdinal("LineTotal")) ? 0 : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("LineTotal")));
                    string per     = reader.IsDBNull(reader.GetOrdinal("RentPer"))   ? "" : reader.GetString("RentPer");
                    // RentUnits arrives as JSON text. A non-numeric value leaves units at 0, which
                    // BuildLineAsync raises to 1 for its rate lookup.
                    int.TryParse(reader.IsDBNull(reader.GetOrdinal("RentUnits")) ? "0" : reader.GetString("RentUnits"), out int units);
                    DateTime? rentStart = null, rentEnd = null;
                    string rs = reader.IsDBNull(reader.GetOrdinal("RentStart")) ? "" : reader.GetString("RentStart");
                    string re = reader.IsDBNull(reader.GetOrdinal("RentEnd"))   ? "" : reader.GetString("RentEnd");
                    // Empty or unparsable dates stay null. A null RentEnd leaves nothing for a
                    // later overdue calculation, so ComputeExceededUnits returns 0.
                    if (DateTime.TryParse(rs, out var rsV)) rentStart = rsV;
                    if (DateTime.TryParse(re, out var reV)) rentEnd = reV;
                    raw.Add((id, itemId, itemNm, qty, per, units, rentStart, rentEnd, total));
                    return 0;
                })) { }

                // With no open rental rows, the totals stay 0, Lines stays empty and invPay is
                // left untouched.
                if (raw.Count == 0) return;

                // InvoiceTotal = the invoice's current grand total, summed live from
                // sales_items. Outstanding = total − paid where paid =
                // acctransaction net + moredetails advance.
                string iqQ = $@"
                    SELECT ROUND(COALESCE(SUM(`GTotal`), 0), 2) AS `InvoiceTotal`
                    FROM `sales_items`
                    WHERE `InvoiceNo` = '{inv}' AND `BillStatus` != 'Disable';";
                // Sums every active line of the invoice, rental or not, so Outstanding covers the
                // whole bill.
                double invTotal = 0;
                await foreach (var _ in PelbeVanDb.MySQLStreamAsync(iqQ, reader =>
                {
                    invTotal = reader.IsDBNull(reader.GetOrdinal("InvoiceTotal")) ? 0 : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("InvoiceTotal")));
                    return 0;
                })) { }

                // Paid = CR side on cash/wallet/card-UPI accounts (0, '-4' or '-2') or rows with the
                // customer on the DR side (bank and other tenders); the mirror side counts negative.
                string payQ = $@"
                    SELECT ROUND(COALESCE(SUM(IF(`AccountCr` = 0 OR `AccountCr` = '-4' OR `AccountCr` = '-2' OR `AccountDr` = @cus, `Amount`,
                                           IF(`AccountDr` = 0 OR `AccountDr` = '-4' OR `AccountDr` = '-2' OR `AccountCr` = @cus, -`Amount`, 0))), 0), 2) AS `Paid`
                    FROM `acctransaction`
                    WHERE `Type` = 'Invoice' AND `PelbevanRef` != 'Disable' AND `Reference` = '{inv}';";
                // Worked case: a row with AccountCr '0' and Amount 100 adds 100, and a row with
                // AccountDr '0' and Amount 30 subtracts 30, so Paid is 70. A row matching neither
                // side adds 0.
                double invPaid = 0;
                // The extra arguments bind @cus as a parameter. It must run after the first
                // stream, which is where CustomerId is filled.
                await foreach (var _ in PelbeVanDb.MySQLStreamAsync(payQ, reader =>
                {
                    invPaid = reader.IsDBNull(reader.GetOrdinal("Paid")) ? 0 : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("Paid")));
                    return 0;
                }, "", new Dictionary<string, object?> { ["@cus"] = CustomerId ?? "" })) { }

                // moredetails on the invoice row may carry an advance already collected.
                string advQ = $@"
                    SELECT ROUND(COALESCE(MAX(CAST(COALESCE(m.`MoreDetails`->>'$.Orderx.AdvanceAmount', 0) AS DECIMAL(18,4))), 0), 2) AS `Advance`
                    FROM `moredetails` m
                    WHERE m.`RefNo` = '{inv}' AND m.`Table` = 'sales_items' AND m.`mode` != 'Return';";
                // MAX keeps the largest advance over all non-Return rows rather than their sum; a
                // missing key becomes 0.
                double invAdvance = 0;
                await foreach (var _ in PelbeVanDb.MySQLStreamAsync(advQ, reader =>
                {
                    invAdvance = reader.IsDBNull(reader.GetOrdinal("Advance")) ? 0 : Convert.ToDouble(reader.GetValue(reader.GetOrdinal("Advance")));
                    return 0;
                })) { }
                // Negative advances are dropped. Example: total 1000, payments 600 and advance 100
                // give paid 700 and outstanding 300. Payments of 1200 give outstanding 0.
                invPaid = Math.Round(invPaid + Math.Max(0, invAdvance), 2);
                InvoiceTotal = invTotal;
                AlreadyPaid = invPaid;
                Outstanding = Math.Round(Math.Max(0, invTotal - invPaid), 2);

                // Lines are built one after another, each with its own item query, and each is
                // hooked to OnLineChanged before it enters the collection.
                foreach (var row in raw)
                {
                    var line = await BuildLineAsync(row);
                    line.PropertyChanged += OnLineChanged;
                    Lines.Add(line);
                }

                // Adding to Lines does not raise these derived totals, so they are raised once
                // here after the last line.
                OnPropertyChanged(nameof(TotalPenalty));
                OnPropertyChanged(nameof(TotalDue));

                // Default payment mode: cash to TotalDue (penalty included). Operator
                // can switch to CARD/UPI/BANK/PART via the payment panel if needed.
                invPay.Payee   = CustomerId;
                // invTotal gets TotalDue, penalty included. Cash is preselected only when
                // something is due, so a zero due leaves no mode chosen.
                invPay.CusName = CustomerName;
                invPay.invTotal = TotalDue;
                if (TotalDue > 0) invPay.XCash = true;
                invPay.CalcTotalBalance();
            }
            catch (Exception ex)
            {
                // Errors are shown rather than rethrown. Lines may be partly filled at this point,
                // and totals may be set or still zero, depending on where it failed.
                MessageBox2.GetService().ShowE(ex.Message, "Rental Return");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds one line from a buffered row. Rate, penalty mode and tax come from the Rent block
        /// of the item's own moredetails, looked up by ItemId. The return date is today, and
        /// ReturnQty starts at the full quantity.
        /// </summary>
        private async Task<RentalReturnLine> BuildLineAsync((int Id, string ItemId, string ItemName, double Qty, string RentPer, int RentUnits, DateTime? RentStart, DateTime? RentEnd, double LineTotal) row)
        {
            // DateTime.Today has no time part, so every line starts with a return date at midnight
            // of the current day.
            DateTime returnDate = DateTime.Today;
            // Pull Rent block from items.moredetails
            RentalModel rent = new RentalModel();
            string json = "";
            try
            {
                // A failed item query is swallowed and leaves json empty, so the line falls back
                // to a default RentalModel.
                json = await PelbeVanDb.MySQLStringAsync($"SELECT `moredetails` FROM `items` WHERE `UID` = '{PelbeVanDb.MEs(row.ItemId)}' LIMIT 1;", "");
            }
            catch { }
            try
            {
                // Invalid JSON, a missing Rent block or a deserialisation error all leave the
                // default RentalModel, so a line is still built.
                if (ZendeRixHelper.IsValidJson(json))
                {
                    var md = Newtonsoft.Json.JsonConvert.DeserializeObject<more_details>(json);
                    if (md?.Rent != null) rent = md.Rent;
                }
            }
            catch { rent = new RentalModel(); }

            // RentUnits of 0 or less becomes 1 for the rate, penalty and tax lookups, while the
            // line itself keeps the stored RentUnits.
            int units = Math.Max(1, row.RentUnits);
            double perUnit = rent.ResolveRate(units, row.RentPer);
            var (penMode, penConfigured) = rent.ResolvePenalty(units, row.RentPer);

            // ReturnQty starts equal to Qty, so pressing done without edits returns every line in
            // full.
            return new RentalReturnLine
            {
                SalesItemId              = row.Id,
                InvoiceNo                = _invoiceNo,
                ItemId                   = row.ItemId,
                ItemName                 = row.ItemName,
                Qty                      = row.Qty,
                RentPer                  = row.RentPer,
                RentUnits                = row.RentUnits,
                RentStart                = row.RentStart,
                ReturnDate               = returnDate,
                RatePerUnit              = perUnit,
                PenaltyMode              = penMode,
                PenaltyAmountConfigured  = penConfigured,
                TaxPercent               = rent.ResolveTaxPercent(units, row.RentPer),
                LineTotal                = row.LineTotal,
                RentEnd                  = row.RentEnd,
                ReturnQty                = row.Qty,
            };
        }

        /// <summary>Returns the number of rental periods beyond rent_end at the supplied
        /// return date, by rent_per (H, D, W, M, Y; days by default). Returns 0 if still
        /// within the booking window or no rent_end was captured.
        /// Hour/Day/Week round the whole-day difference up; Month/Year count calendar
        /// month/year steps.</summary>
        private static int ComputeExceededUnits(string rentPer, DateTime? rentEnd, DateTime returnDate)
        {
            // No recorded rent_end means nothing can be overdue.
            if (!rentEnd.HasValue) return 0;
            // A return on any day up to rent_end's date counts as on time.
            if (returnDate <= rentEnd.Value.Date) return 0;
            // Both sides are taken as dates, so diff is always a whole number of days.
            TimeSpan diff = returnDate.Date - rentEnd.Value.Date;
            string per = string.IsNullOrEmpty(rentPer) ? "D" : rentPer.ToUpperInvariant();
            switch (per)
            {
                // Hours are counted from whole days: two days late gives 48.
                case "H": return (int)Math.Ceiling(diff.TotalHours);
                case "D": return (int)Math.Ceiling(diff.TotalDays);
                // Partial weeks round up: eight days late gives 8 / 7 ≈ 1.14, which becomes 2.
                case "W": return (int)Math.Ceiling(diff.TotalDays / 7.0);
                case "M":
                    // Counts calendar month boundaries, ignoring the day. Jan 31 to Feb 1 gives 1,
                    // while Jan 1 to Jan 30 gives 0.
                    int months = (returnDate.Year - rentEnd.Value.Year) * 12
                               + (returnDate.Month - rentEnd.Value.Month);
                    return Math.Max(0, months);
                case "Y":
                    // Counts calendar years only: Dec 31 to Jan 1 gives 1.
                    int years = returnDate.Year - rentEnd.Value.Year;
                    return Math.Max(0, years);
                // Unrecognised codes are treated as days.
                default: return (int)Math.Ceiling(diff.TotalDays);
            }
        }

        /// <summary>The "done" button — writes the payment rows for the chosen payment mode,
        /// marks fully returned rows, splits the row of each partially returned line,
        /// records any penalty in the invoice's stored payment block and releases held stock.</summary>
        private async Task DoneAsync()
        {
            // Blocks a second run while a load or save is in flight.
            if (IsBusy) return;
            if (Lines.Count == 0)
            {
                MessageBox2.GetService().ShowN("Nothing to mark returned.", "Rental Return");
                return;
            }
            // Only lines with a return quantity are processed; a return quantity below
            // the line quantity splits the row into a returned part and a remainder.
            var returning = Lines.Where(l => l.ReturnQty > 0).ToList();
            if (returning.Count == 0)
            {
                MessageBox2.GetService().ShowN("Set Return Qty on at least one line.", "Rental Return");
                return;
            }

            // Short payment: ask the operator to confirm; anything but Yes aborts.
            if (TotalDue > 0.001)
            {
                // TDue is counted as collected, so an amount put on credit also satisfies the
                // short-payment check.
                double collected = invPay.TCash + invPay.TCard + invPay.TUPI
                                + invPay.TBank + invPay.TWallet + invPay.TDue;
                // Compares amounts rounded to cents with a small tolerance. Collected 99.999
                // rounds to 100.00 against a due of 100, so there is no prompt; 99.99 prompts.
                if (Math.Round(collected, 2) + 0.001 < Math.Round(TotalDue, 2))
                {
                    var resp = await MessageBox2.GetService().ShowMD(
                        $"Collected {collected:0.##} is less than due {TotalDue:0.##}. Continue anyway?",
                        "Short Payment", Constants.MessageBoxButton.YesNo,
                        Constants.MessageBoxImage.Question);
                    if (resp != Constants.MessageBoxResult.Yes) return;
                }
            }

            // Set only after the confirmation dialog, so the dialog itself runs while IsBusy is
            // still false.
            IsBusy = true;
            try
            {
                // Each payment row is stamped with the logged-in user id, or "" if there is none,
                // and with the current local time in MySQL DATETIME text.
                string pelbevanRef = PelbevanPref._runtime?.LoginData?.userId ?? "";
                DateTime now = DateTime.Now;
                string invDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                string reference = PelbeVanDb.MEs(_invoiceNo);
                string payee = PelbeVanDb.MEs(CustomerId ?? "");
                string particular = PelbeVanDb.MEs("Rental return " + _invoiceNo);
                // Serialises a small JSON object naming the invoice and stores it in each payment
                // row's moredetails.
                string moreAcc = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(
                    new { RentalReturn = _invoiceNo },
                    ZendeRixHelper.JsonSettings));

                // Every write is appended here and sent in one MySQLWorkAsync call. Until then
                // only reads run, so an exception before that call writes nothing.
                var sql = new StringBuilder();

                // One acctransaction row per payment mode the cashier chose:
                //   • XCash   → cash row for the cash entered
                //   • XCard   → card row for TotalDue
                //   • XUPI    → upi row for TotalDue
                //   • XBank   → bank row keyed by invPay.BankId
                //   • XWallet → wallet row for TotalDue
                //   • XPart   → cash row (if any) + one row per additional payment
                var accRow = new List<(string AC, string Amt, string Mode)>();
                // Only the first matching branch runs: cash, card, UPI, bank, wallet, then part.
                // Cash requires cash > 0, so a cash mode with nothing entered falls through to
                // later flags. Card, UPI and wallet record TotalDue, while cash, bank and part
                // record the amounts entered.
                if (TotalDue > 0.001)
                {
                    if (invPay.XCash && invPay.cash > 0)
                    {
                        accRow.Add(("0", invPay.cash.ToString("0.##"), "Cash"));
                    }
                    else if (invPay.XCard)
                    {
                        accRow.Add(("-2", TotalDue.ToString("0.##"), "Card"));
                    }
                    else if (invPay.XUPI)
                    {
                        accRow.Add(("-2", TotalDue.ToString("0.##"), "UPI"));
                    }
                    else if (invPay.XBank && !string.IsNullOrEmpty(invPay.BankId))
                    {
                        accRow.Add((PelbeVanDb.MEs(invPay.BankId), invPay.BankPay.ToString("0.##"), "Bank"));
                    }
                    else if (invPay.XWallet)
                    {
                        accRow.Add(("-4", TotalDue.ToString("0.##"), "Wallet"));
                    }
                    else if (invPay.XPart)
                    {
                        if (invPay.cash > 0)
                        {
                            accRow.Add(("0", invPay.cash.ToString("0.##"), "Cash"));
                        }
                        foreach (var ap in invPay.addPay)
                        {
                            // Extra payments whose id is "SW" are left out of the rows written
                            // here.
                            if (ap.id == "SW") continue;
                            accRow.Add((PelbeVanDb.MEs(ap.id), ap.amt.ToString("0.##"), PelbeVanDb.MEs(ap.ccc)));
                        }
                    }
                    // XDue (credit) or no cash → no row.
                }
                // The account code goes into AccountCr and the payee into AccountDr, so every row
                // written here counts as paid in LoadAsync's Paid query.
                if (accRow.Count > 0)
                {
                    // Each tuple becomes one VALUES group, and all groups go into a single INSERT.
                    // Amounts are "0.##" text: 164.756 becomes "164.76".
                    var accRows = accRow.Select(r =>
                        $"('{invDate}', '{reference}', '{r.AC}', '{payee}', '{particular}', " +
                        $"'Invoice', '{r.Amt}', '{r.Mode}', '{pelbevanRef}', '{moreAcc}')");
                    sql.Append(" INSERT INTO `acctransaction` " +
                        $"( `date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `ccc`, `PelbevanRef`, `moredetails` ) VALUES " +
                        string.Join(", ", accRows) + "; ");
                }

                // Uses the ISO 'T' form, the same for every line in this run, for the
                // RentalReturnDate field in JSON.
                string returnIso = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

                foreach (var line in returning)
                {
                    // Each line's own penalty is written to its row as ExceedPenalty, whether it
                    // is returned in full or in part.
                    double total = line.Penalty;
                    string penStr = total.ToString("0.##");

                    // A tolerance of 1e-5 treats near-full returns as full: Qty 2 with ReturnQty
                    // 1.999995 marks the whole row as returned.
                    if (line.ReturnQty >= line.Qty - 1e-5)
                    {
                        sql.Append($@"UPDATE `sales_items` SET `moredetails` = JSON_SET(
                            COALESCE(`moredetails`, '{{}}'),
                            '$.RentalReturned', CAST('true' AS JSON),
                            '$.RentalReturnDate', '{returnIso}',
                            '$.ExceedPenalty', CAST('{penStr}' AS DECIMAL(18,2))
                        ) WHERE `id` = '{line.SalesItemId}'; ");
                    }
                    else
                    {
                        // Example: Qty 5 with ReturnQty 2 gives ratio 0.4, remainRatio 0.6 and
                        // remainder 3. A GTotal of 500 then becomes 200 on the new returned row
                        // and 300 on the original row.
                        double retQty = line.ReturnQty;
                        double remainder = Math.Round(line.Qty - retQty, 4);
                        double ratio = retQty / line.Qty;
                        double remainRatio = 1.0 - ratio;

                        // id is not in the list, so the copy is a separate row. Amount and tax
                        // columns are scaled by ratio, while price, discount, MRP and text columns
                        // are copied unchanged.
                        string cols = "`slno`, `ItemID`, `Item`, `Qty`, `Price`, `Disc`, `GTotal`, " +
                            "`Date`, `InvoiceNo`, `CosName`, `Cosid`, `Wholesale`, `Total`, `invoicetype`, " +
                            "`RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, `Vat`, `Bundle`, " +
                            "`Qtyin`, `Tx`, `AgentId`, `InvoiceNo1`, `payment`, `TaxAmd`, `cashback`, `ccc`, " +
                            "`code`, `cusProfit`, `card`, `cardpayment`, `cusother`, `mrp`, `CGST`, `cusstate`, " +
                            "`IGST`, `SGST`, `cusgst`, `Alias`, `agent`, `refinvoice`, `advpayment`, `Oldcredit`, " +
                            "`cess`, `moredetails`, `Ref`";
                        string retQtyStr = retQty.ToString("0.####");
                        // This insert reads the original row's unscaled values, so it must come
                        // before the update below. In the other order, the copy would be scaled
                        // from already-reduced amounts.
                        sql.Append($@"INSERT INTO `sales_items` ({cols}) SELECT
                            `slno`, `ItemID`, `Item`, {retQtyStr}, `Price`, `Disc`, ROUND(`GTotal` * {ratio}, 4), `Date`, `InvoiceNo`, `CosName`, `Cosid`, `Wholesale`,
                            ROUND(`Total` * {ratio}, 4), `invoicetype`, ROUND(COALESCE(`RetunAmt`,0) * {ratio}, 4), `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, `Vat`, `Bundle`, `Qtyin`,
                            `Tx`, `AgentId`, `InvoiceNo1`, ROUND(COALESCE(`payment`,0) * {ratio}, 4), ROUND(COALESCE(`TaxAmd`,0) * {ratio}, 4), ROUND(COALESCE(`cashback`,0) * {ratio}, 4), `ccc`, `code`, ROUND(COALESCE(`cusProfit`,0) * {ratio}, 4), `card`, ROUND(COALESCE(`cardpayment`,0) * {ratio}, 4),
                            `cusother`, `mrp`, ROUND(COALESCE(`CGST`,0) * {ratio}, 4), `cusstate`, ROUND(COALESCE(`IGST`,0) * {ratio}, 4), ROUND(COALESCE(`SGST`,0) * {ratio}, 4), `cusgst`, `Alias`, `agent`, `refinvoice`, ROUND(COALESCE(`advpayment`,0) * {ratio}, 4),
                            ROUND(COALESCE(`Oldcredit`,0) * {ratio}, 4), ROUND(COALESCE(`cess`,0) * {ratio}, 4),
                            JSON_SET(COALESCE(`moredetails`, '{{}}'),
                                '$.RentalReturned', CAST('true' AS JSON),
                                '$.RentalReturnDate', '{returnIso}',
                                '$.ExceedPenalty', CAST('{penStr}' AS DECIMAL(18,2))),
                            `Ref`
                        FROM `sales_items` WHERE `id` = '{line.SalesItemId}'; ");

                        string remainStr = remainder.ToString("0.####");
                        // The original row keeps its id and its un-returned state, now with the
                        // remaining quantity and amounts. A later load therefore shows it again as
                        // an open rental.
                        sql.Append($@"UPDATE `sales_items` SET
                            `Qty` = {remainStr},
                            `GTotal` = ROUND(`GTotal` * {remainRatio}, 4),
                            `Total` = ROUND(`Total` * {remainRatio}, 4),
                            `RetunAmt` = ROUND(COALESCE(`RetunAmt`,0) * {remainRatio}, 4),
                            `payment` = ROUND(COALESCE(`payment`,0) * {remainRatio}, 4),
                            `TaxAmd` = ROUND(COALESCE(`TaxAmd`,0) * {remainRatio}, 4),
                            `cashback` = ROUND(COALESCE(`cashback`,0) * {remainRatio}, 4),
                            `cusProfit` = ROUND(COALESCE(`cusProfit`,0) * {remainRatio}, 4),
                            `cardpayment` = ROUND(COALESCE(`cardpayment`,0) * {remainRatio}, 4),
                            `CGST` = ROUND(COALESCE(`CGST`,0) * {remainRatio}, 4),
                            `IGST` = ROUND(COALESCE(`IGST`,0) * {remainRatio}, 4),
                            `SGST` = ROUND(COALESCE(`SGST`,0) * {remainRatio}, 4),
                            `advpayment` = ROUND(COALESCE(`advpayment`,0) * {remainRatio}, 4),
                            `Oldcredit` = ROUND(COALESCE(`Oldcredit`,0) * {remainRatio}, 4),
                            `cess` = ROUND(COALESCE(`cess`,0) * {remainRatio}, 4)
                            WHERE `id` = '{line.SalesItemId}'; ");
                    }
                }

                // When a penalty is collected, record it in the invoice's stored PayX as a
                // part payment with one entry per payment mode used. Skipped for credit (XDue).
                if (TotalPenalty > 0.001 && TotalDue > 0.001 && !invPay.XDue)
                {
                    // A failed read is swallowed; the empty result then fails the JSON check and
                    // the penalty is not recorded in PayX.
                    string curPayJson = "";
                    try
                    {
                        curPayJson = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT COALESCE(m.`MoreDetails`->>'$.PayX','') FROM `moredetails` m " +
                            $"WHERE m.`Table` = 'sales_items' AND m.`RefNo` = '{reference}' LIMIT 1;", "");
                    }
                    catch { }
                    // When no PayX object is stored for the invoice, the whole penalty block is
                    // skipped.
                    if (ZendeRixHelper.IsValidJson(curPayJson))
                    {
                        try
                        {
                            var jo = Newtonsoft.Json.Linq.JObject.Parse(curPayJson);
                            var penModes = new List<(string Mode, double Amt)>();
                            double pen = Math.Round(TotalPenalty, 2);
                            if (invPay.XCash) penModes.Add(("Cash",   pen));
                            else if (invPay.XCard) penModes.Add(("Card",  pen));
                            else if (invPay.XUPI)  penModes.Add(("UPI",   pen));
                            else if (invPay.XBank) penModes.Add(("Bank",  pen));
                            else if (invPay.XWallet) penModes.Add(("Wallet", pen));
                            else if (invPay.XPart)
                            {
                                // The penalty is split in proportion to the amounts entered. Cash
                                // 60 and extras totalling 40 with a penalty of 10 give 6 and 4.
                                // Each share is rounded on its own, and entries with no ccc are
                                // dropped.
                                double partSum = invPay.cash + invPay.addPay.Sum(x => x.amt);
                                if (partSum > 0.001)
                                {
                                    if (invPay.cash > 0)
                                    {
                                        double a = Math.Round(invPay.cash / partSum * pen, 2);
                                        if (a > 0.001) penModes.Add(("Cash", a));
                                    }
                                    foreach (var ap in invPay.addPay)
                                    {
                                        double a = Math.Round(ap.amt / partSum * pen, 2);
                                        if (a > 0.001 && !string.IsNullOrEmpty(ap.ccc)) penModes.Add((ap.ccc, a));
                                    }
                                }
                            }
                            if (penModes.Count > 0)
                            {
                                // The stored invoice total grows by the penalty: 1000 plus 10
                                // gives 1010.
                                jo["invTotal"] = Math.Round(((double?)jo["invTotal"] ?? 0) + pen, 2);
                                var arr = jo["addPay"] as Newtonsoft.Json.Linq.JArray;
                                if (arr == null)
                                {
                                    arr = new Newtonsoft.Json.Linq.JArray();
                                    jo["addPay"] = arr;
                                }
                                foreach (var p in penModes)
                                    arr.Add(new Newtonsoft.Json.Linq.JObject { ["ccc"] = p.Mode, ["amt"] = p.Amt });
                                // PayX is switched to part payment, and every single-mode flag is
                                // cleared, so it reads as the sum of its addPay entries.
                                jo["XPart"] = true;
                                jo["XCash"] = jo["XCard"] = jo["XUPI"] = jo["XBank"] = jo["XWallet"] = jo["XDue"] = false;
                                double totalPaid = 0;
                                foreach (var p in penModes)
                                {
                                    // A mode outside these five still adds to TPaid but to no
                                    // per-mode total.
                                    switch (p.Mode.ToLowerInvariant())
                                    {
                                        case "cash":   AddToPayTotal("TCash",   p.Amt, ref jo); break;
                                        case "card":   AddToPayTotal("TCard",   p.Amt, ref jo); break;
                                        case "upi":    AddToPayTotal("TUPI",    p.Amt, ref jo); break;
                                        case "bank":   AddToPayTotal("TBank",   p.Amt, ref jo); break;
                                        case "wallet": AddToPayTotal("TWallet", p.Amt, ref jo); break;
                                    }
                                    totalPaid += p.Amt;
                                }
                                AddToPayTotal("TPaid", totalPaid, ref jo);
                                jo["ccc"] = "Part";
                                // The whole edited object replaces $.PayX and is cast to JSON so
                                // it is stored as an object, not a string.
                                string newPayX = PelbeVanDb.MEs(jo.ToString(Newtonsoft.Json.Formatting.None));
                                sql.Append($"UPDATE `moredetails` SET `MoreDetails` = " +
                                           $"JSON_SET(COALESCE(`MoreDetails`, '{{}}'), '$.PayX', CAST('{newPayX}' AS JSON)) " +
                                           $"WHERE `Table` = 'sales_items' AND `RefNo` = '{reference}'; ");
                                // Marks every active line of the invoice as a part payment,
                                // matching the PayX change.
                                sql.Append($"UPDATE `sales_items` SET `ccc` = 'Part' " +
                                           $"WHERE `InvoiceNo` = '{reference}' AND `BillStatus` != 'Disable'; ");
                            }
                        }
                        catch { }
                    }
                }

                // Build a hold-release list from each returned line's location, variant
                // and batch as stored on the row.
                var holdRelease = new List<StockAvailableModel>();
                foreach (var line in returning)
                {
                    // Fetches seven tab-separated fields per returned line. It runs before the
                    // batch, so a failure here aborts the save with nothing written.
                    string tab = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT CONCAT_WS(CHAR(9 USING utf8mb4)," +
                        $"COALESCE(`moredetails`->>'$.LocationId',''), " +
                        $"COALESCE(`moredetails`->>'$.VIdx','0'), " +
                        $"COALESCE(`moredetails`->>'$.VCode',''), " +
                        $"COALESCE(`moredetails`->>'$.MultiCode','false'), " +
                        $"COALESCE(`moredetails`->>'$.SingleCode','false'), " +
                        $"COALESCE(`moredetails`->>'$.Batch.BatchNo',''), " +
                        $"COALESCE(`Bundle`,1)) " +
                        $"FROM `sales_items` WHERE `id` = '{line.SalesItemId}' LIMIT 1;");
                    if (string.IsNullOrEmpty(tab)) continue;
                    var parts = tab.Split('\t');
                    // A row that has vanished or returns fewer than seven fields releases no
                    // stock.
                    if (parts.Length < 7) continue;
                    string loc = parts[0];
                    // Location ids get the LC_ prefix when it is missing: "12" becomes "LC_12",
                    // and an empty location stays empty.
                    if (loc != "" && !loc.StartsWith("LC_")) loc = "LC_" + loc;
                    // A VIdx of "0" means no variant, so the variant id is left empty.
                    string vIdx = parts[1] == "0" ? "" : parts[1];
                    string vIdStr = vIdx;
                    // When MultiCode is 'true' and there is a variant, the variant id becomes
                    // VIdx, then ✰, then VCode.
                    if (parts[3] == "true" && vIdx != "")
                        vIdStr = vIdx + "✰" + parts[2];
                    // A Bundle of zero or less counts as 1. Returning 2 with bundle 6 sets
                    // Stock_out_hold to -12, reducing the held quantity.
                    double bundle = ZendeRixHelper.ToDouble(parts[6]);
                    if (bundle <= 0) bundle = 1;
                    holdRelease.Add(new StockAvailableModel
                    {
                        UID = line.ItemId,
                        Loc_id = loc,
                        Variant_id = vIdStr,
                        Batch_id = parts[5],
                        Stock_out_hold = -(line.ReturnQty * bundle),
                    });
                }

                // If this batch throws, Committed stays false, OnCommitted does not fire and no
                // stock is released.
                await PelbeVanDb.MySQLWorkAsync(sql.ToString());

                if (holdRelease.Count > 0)
                {
                    // Held stock is released only after the batch has succeeded.
                    await PelbeVanItemHelper.UpdateStockAvailable(holdRelease);
                }

                // Committed and the callback are set only on this path, after both the batch and
                // the stock release finish.
                Committed = true;
                OnCommitted?.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Rental Return");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Recomputes the derived totals when one line's return quantity, end date or penalty
        /// changes, and refreshes invPay.
        /// </summary>
        private void OnLineChanged(object sender, PropertyChangedEventArgs e)
        {
            // ReturnQty / RentEnd / Penalty / FullLinePenalty feed TotalPenalty
            // and TotalDue.
            if (e.PropertyName != nameof(RentalReturnLine.ReturnQty)
                && e.PropertyName != nameof(RentalReturnLine.RentEnd)
                && e.PropertyName != nameof(RentalReturnLine.Penalty)
                && e.PropertyName != nameof(RentalReturnLine.FullLinePenalty)) return;
            OnPropertyChanged(nameof(TotalPenalty));
            OnPropertyChanged(nameof(TotalDue));
            // Keep the payment block's total in step with TotalDue.
            invPay.invTotal = TotalDue;
            invPay.CalcTotalBalance();
        }

        public void Dispose()
        {
            // Unhooks every line, so a discarded view model no longer receives line events.
            foreach (var l in Lines) l.PropertyChanged -= OnLineChanged;
            invPay?.Dispose();
        }

        /// <summary>Adds <paramref name="delta"/> to the per-mode total on the PayX block
        /// (T&lt;Mode&gt; keys: TCash, TCard, TUPI, TBank, TWallet, TPaid).</summary>
        private static void AddToPayTotal(string key, double delta, ref Newtonsoft.Json.Linq.JObject jo)
        {
            // A missing key counts as 0, and the sum is rounded to cents: TCash 50 plus 10 gives
            // 60.
            double old = (double?)jo[key] ?? 0;
            jo[key] = Math.Round(old + delta, 2);
        }
    



        /// <summary>
        /// Reads the key through ToObject&lt;double?&gt;. A missing key or a null value counts as
        /// 0, then the delta is added and the result is rounded to cents.
        /// </summary>
        private static void iipAdd(string key, double delta, ref JObject jo)
        {
            var v = jo[key]?.ToObject<double?>() ?? 0;
            v = Math.Round(v + delta, 2);
            jo[key] = v;
        }
}
}
