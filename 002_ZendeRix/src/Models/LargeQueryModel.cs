using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        private LargeQueryModel _probe;
        private bool isLoading;
        // The outlet a row belongs to, read from its MoreDetails JSON.
        private const string TransferThisEndSql = "(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.LocId' END)";
        private bool isLoadingPL;
        private bool isLoadingBS;
        private bool isLoadingIE;
        private bool isLoadingGroupStatement;
        private bool isLoadingAccStatement;
        private bool isLoadingDetailedStock;
        private bool isLoadingStockAvailable;
        private OutletStockData _outletStock;
        private Dictionary<(string, StockMoveKind), decimal> _outletKindShare;
        private bool _hideZeroRows;
        private double runningBalance;

        /// <summary>
        /// True for built-in accounts: ids that carry an underscore (Income_999,
        /// Stock_999, …) or are tax account ids. Party ledgers (LC_…), the
        /// opening-balance account OP_1 and derived accounts are not built-in.
        /// </summary>
        public static bool IsBuiltInAccount(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;

            // Derived reports are not ordinary ledgers.
            if (IsDerivedAccount(id))
                return false;

            // Party ledgers are LC_<n>, the opening-balance account is OP_1.
            if (id.StartsWith("LC_", StringComparison.Ordinal) || id == "OP_1")
                return false;

            return id.Contains('_') || IsTaxAccountId(id);
        }

        /// <summary>
        /// True when the id is a virtual account derived from other accounts rather
        /// than a ledger that holds its own entries: Profit &amp; Loss, Gross Profit,
        /// Gross Loss and the opening difference.
        /// </summary>
        public static bool IsDerivedAccount(string id)
            => !string.IsNullOrWhiteSpace(id)
                && (id == "ProfitLoss_999"
                    || id == "GrossProfit_999"
                    || id == "GrossLoss_999"
                    || id == "OpeningDiff_999");

        /// <summary>
        /// True when an account id looks like a tax head — OP or IP followed by a
        /// number (OP1, IP1, …), without any underscore.
        /// </summary>
        public static bool IsTaxAccountId(string id)
        {
            // Rejects "OP" or "IP" on their own, and any id with an underscore.
            if (id.Length <= 2 || id.Contains('_')) return false;
            if (!id.StartsWith("OP", StringComparison.Ordinal) && !id.StartsWith("IP", StringComparison.Ordinal)) return false;
            return id.IndexOfAny("0123456789".ToCharArray()) > 2;
        }

        // For a built-in account: the part of its period debit and credit that
        // the statement's own lines do not cover. Zero for an ordinary account.
        public double BuiltInUnplacedDebit { get; private set; }
        public double BuiltInUnplacedCredit { get; private set; }

        // The built-in account's balances, worked out when its statement is loaded.
        public double BuiltInOpening { get; private set; }
        public double BuiltInDebit { get; private set; }
        public double BuiltInCredit { get; private set; }

        /// <summary>
        /// Builds the account statement of a built-in account from the trial
        /// balance of the period: an opening row, one line per document (or per
        /// stock item for the opening and closing stock accounts) and, where the
        /// lines do not add up to the account's totals, a period-total row for
        /// the rest.
        /// </summary>
        public async Task<bool> LoadBuiltInStatementAsync(DateTime from, DateTime to, string accId)
        {
            if (!IsBuiltInAccount(accId))
                return false;
            // A second call while a statement is loading returns false at once instead of waiting.
            // The finally block clears the flag again, even when a load throws.
            if (isLoadingAccStatement) return false;
            isLoadingAccStatement = true;
            try
            {
                from = from.Date;
                // Extends `to` to the last tick of its day, so entries timed later on that day are
                // included. DateTime.MaxValue is left as it is, because adding a day to it would
                // overflow.
                DateTime toEnd = to == DateTime.MaxValue ? to : to.Date.AddDays(1).AddTicks(-1);

                // If loading fails, the previous statement and the fromDate and toDate values are
                // left as they were.
                if (!await LoadTrialBalanceDataCore(from, toEnd, false, false, false))
                    return false;

                fromDate = from;
                toDate = toEnd;

                // The account's own trial-balance rows.
                List<TBSingle> own = WholeTrialBal.Where(x => x.AccID == accId).ToList();
                BuiltInOpening = own.Sum(x => x.opening);
                BuiltInDebit = own.Sum(x => x.Debit);
                BuiltInCredit = own.Sum(x => x.Credit);
                BuiltInName = own.FirstOrDefault()?.Name ?? BuiltInFallbackName(accId);

                var lines = new List<TBSingle>();

                // Opening and closing stock: one line per item, valued at its
                // average buying cost.
                if (accId == "OpenStock_999" || accId == "CloseStock_999")
                {
                    bool closing = accId == "CloseStock_999";
                    var stock = closing ? TrialBalStockClosing : TrialBalStockOpening;
                    // Closing stock lines are dated on the last day of the period, and opening
                    // stock lines on its first day.
                    DateTime at = closing ? toEnd.Date : from;
                    // Skips items whose value would round to 0.00. A negative buying total goes to
                    // the credit side.
                    foreach (StockSingle s in stock.Where(x => Math.Abs(x.BuyingTotal) >= 0.005).OrderBy(x => x.descri))
                    {
                        lines.Add(new TBSingle
                        {
                            _date = at, refNo = s.UID, Name = s.descri,
                            mode = $"{(closing ? s.Stock : s.StockOpening):0.###} × {s.AverageBuyingCost:0.00##}",
                            GroupingKey = $"{at:yyyyMMdd}:Stock:{s.UID}",
                            Debit = Math.Max(s.BuyingTotal, 0), Credit = Math.Max(-s.BuyingTotal, 0)
                        });
                    }
                    if (closing)
                    {
                        // For closing stock, the statement is only the item list. The
                        // trial-balance opening and totals are replaced, so no period-total row
                        // can appear.
                        BuiltInOpening = 0;
                        BuiltInDebit = lines.Sum(x => x.Debit);
                        BuiltInCredit = lines.Sum(x => x.Credit);
                    }
                    else
                    {
                        BuiltInDebit = lines.Sum(x => x.Debit);
                        BuiltInCredit = lines.Sum(x => x.Credit);
                        // Moves the item lines' net out of the opening. The opening plus the lines
                        // then still comes to the account's trial-balance opening. Example:
                        // opening 5000, lines debit 4800 and credit 0, so the shown opening
                        // becomes 200.
                        BuiltInOpening -= BuiltInDebit - BuiltInCredit;
                    }
                }
                else
                {
                    // The per-document lines of the period.
                    await AddDocumentLinesAsync(accId, from, toEnd, lines);
                }

                // Whatever the lines do not cover is shown as one row dated at the
                // period end, so the statement's closing agrees with the account.
                double unplacedDebit = Math.Round(BuiltInDebit - lines.Sum(x => x.Debit), 2);
                double unplacedCredit = Math.Round(BuiltInCredit - lines.Sum(x => x.Credit), 2);
                BuiltInUnplacedDebit = unplacedDebit;
                BuiltInUnplacedCredit = unplacedCredit;
                // A difference can be negative when the lines exceed the totals. Only the net
                // decides which side the row goes on.
                if (Math.Abs(unplacedDebit) >= 0.01 || Math.Abs(unplacedCredit) >= 0.01)
                {
                    double net = unplacedDebit - unplacedCredit;
                    lines.Add(new TBSingle
                    {
                        _date = toEnd.Date, Name = UnplacedLabel(accId), mode = "Period total",
                        GroupingKey = $"{toEnd:yyyyMMdd}:Other:0",
                        Debit = Math.Max(net, 0), Credit = Math.Max(-net, 0)
                    });
                }

                // The list is cleared only after every load has succeeded. An exception from
                // AddDocumentLinesAsync leaves the old statement in place.
                AccStatement.Clear();
                AccStatement.Add(new TBSingle
                {
                    _date = from, Name = "Opening balance as of " + from.ToShortDateString(), GroupingKey = $"{from:yyyyMMdd}:Opening:0",
                    opening = BuiltInOpening
                });
                // The opening row always stays first. Lines whose debit and credit both round to
                // zero at 4 decimals are dropped. Ties on date keep their order by refNo using an
                // ordinal comparison.
                AccStatement.AddRange(lines
                    .Where(x => Math.Round(x.Debit, 4) != 0 || Math.Round(x.Credit, 4) != 0)
                    .OrderBy(x => x._date).ThenBy(x => x.refNo, StringComparer.Ordinal));
                return true;
            }
            finally { isLoadingAccStatement = false; }
        }

        // The label of a built-in account's period-total row: what kind of
        // entries it stands for.
        private static string UnplacedLabel(string accId)
        {
            string note;
            switch (accId)
            {
                case "StockLostToPL_999": case "StockFoundToPL_999":
                case "StockAbnormalLoss_999":
                    note = "Stock adjustments of the period (see Stock Adjustment Report)"; break;
                case "OutletStockIn_999": case "OutletStockOut_999": case "OutletStockAcc_999":
                    note = "Stock moved between outlets in the period"; break;
                default:
                    note = "Other entries of the period (as in the trial balance)"; break;
            }
            return note;
        }

        /// <summary>
        /// Display name for a built-in account id: the tax account name for a tax
        /// id, otherwise the id without "_999" and with underscores as spaces.
        /// </summary>
        public static string BuiltInDisplayName(string id)
            => BuiltInFallbackName(id);

        /// <summary>
        /// The note shown in place of a statement for a derived account — what it
        /// is worked out from, and where to look.
        /// </summary>
        public static string DerivedAccountNote(string id)
            => id switch
            {
                "OpeningDiff_999" =>
                    "This is the gap left by opening balances that do not agree (total liabilities less total assets). " +
                    "Check the opening balances of your ledgers, customers and suppliers.",
                "GrossProfit_999" or "GrossLoss_999" =>
                    "Gross profit or loss is worked out from sales, purchases and stock. " +
                    "Open Profit and Loss to see how it is made up.",
                _ =>
                    "Profit or loss is worked out from all income and expense accounts. " +
                    "Open Profit and Loss to see how it is made up."
            };

        /// <summary>
        /// Example: "ShippingChargesSales_999" becomes "ShippingChargesSales", and "TaxSale_5"
        /// becomes "TaxSale 5".
        /// </summary>
        private static string BuiltInFallbackName(string id)
            => IsTaxAccountId(id) ? AccountsModel.VirtualTaxAccountNameFromId(id)
                : id.Replace("_999", "").Replace('_', ' ');

        // ---------------------------------------------------------------------
        // Per-document statement lines
        // ---------------------------------------------------------------------

        /// <summary>
        /// Adds one line per document of the period that hits the account: sales,
        /// purchases, stock transfers, expenses, transactions and journals, as
        /// far as each kind can post to this account. Each line carries the
        /// debit and credit the document puts on the account.
        /// </summary>
        private async Task AddDocumentLinesAsync(string accId, DateTime from, DateTime toEnd, List<TBSingle> lines)
        {
            bool taxAccount = IsTaxAccountId(accId);
            bool suspense = accId == "Suspense_999";
            bool payLater = accId == "PayLaterWalkIn_999";
            // Which kinds of document can post to this account.
            bool sales = taxAccount || payLater || accId.StartsWith("TaxSale_") || accId.StartsWith("TaxService_")
                || accId is "ShippingChargesSales_999" or "PackingChargesSales_999"
                    or "DiscountAllowedSales_999" or "CardFee_999";
            bool purchases = taxAccount || accId.StartsWith("TaxPurchase_")
                || accId is "ShippingChargesPurchase_999" or "AdditionalChargesPurchase_999"
                    or "PurchaseTCS_999" or "PurchaseTDS_999" or "DiscountPurchase_999" or "PurchaseRoundoff_999";
            bool transfers = accId.StartsWith("TaxStockTransferIn_") || accId.StartsWith("TaxStockTransferOut_");
            bool postings = taxAccount || suspense;
            Dictionary<string, TBSingle> known = null;
            // For the suspense account, every other trial-balance key maps to one shared
            // placeholder row, and Suspense_999 itself is left out. Only expenses, transactions
            // and journals receive this map.
            if (suspense)
            {
                var any = new TBSingle();
                known = new Dictionary<string, TBSingle>(StringComparer.Ordinal);
                foreach (string key in _tbIndex.Keys)
                    if (key != "Suspense_999") known[key] = any;
            }

            if (sales)
            {
                var period = new TBSalesList();
                // A failed sales load throws rather than returning false, so a partial statement
                // is never shown.
                if (!await period.LoadDetailedData(toEnd, "", "", "", false, OutletScope.Books, from, true, ""))
                    throw new InvalidOperationException("Could not load the sales of the period.");
                var docs = period.SalesData.ToList();

                // Walk-in invoices dated before the period whose pay-later bill
                // was settled within it.
                if (payLater)
                {
                    var earlier = new TBSalesList();
                    string cut = from.ToString("yyyy-MM-dd");
                    // Picks up walk-in invoices dated before the period whose settlement date
                    // falls on or after its first day. The dates are compared as yyyy-MM-dd text,
                    // which sorts in date order.
                    await earlier.LoadDetailedData(from.AddTicks(-1), "", "", "", false, OutletScope.Books, null, true,
                        $" AND s.`Cosid` = '' AND s.`Date` < '{cut}' AND JSON_VALID(m.`MoreDetails`) " +
                        $"AND COALESCE(m.`MoreDetails`->>'$.Orderx.PayLaterSettledOn', '') >= '{cut}' ");
                    docs.AddRange(earlier.SalesData);
                }

                foreach (var inv in docs)
                {
                    // The pay-later account builds its lines from the bill and its settlement, not
                    // from the invoice's posted accounts.
                    if (payLater)
                    {
                        AddPayLaterLines(inv, d => d >= from && d <= toEnd, lines);
                        continue;
                    }
                    var read = Probe(accId, null, inv.ToBookAccountsReadOnly);
                    double debit = read.Item1, credit = read.Item2;
                    // Skips documents that put nothing on this account.
                    if (Math.Abs(debit) < 0.0000001 && Math.Abs(credit) < 0.0000001) continue;
                    lines.Add(new TBSingle
                    {
                        _date = inv._date, CreatedAt = inv.CreatedAt, refNo = inv.InvoiceNo,
                        mode = SalesInvoiceDetailsLabel(inv.IsReturn, inv.InvoiceNo),
                        Name = string.IsNullOrEmpty(inv.CosId) ? "Walk-in customer" : NameOfAccount(inv.CosId),
                        Additional = inv.Additional, Costcentre = inv.Costcentre,
                        GroupingKey = $"{inv._date:yyyyMMdd}:Invoice:{inv.InvoiceNo}",
                        Debit = debit, Credit = credit,
                        LinkTo = new TBLinkTo { Ref = inv.InvoiceNo, Mode = inv.InvoiceType, Table = "sales_items" }
                    });
                }
            }
            if (purchases)
            {
                // Only documents dated in the period that post to at least one account are read.
                foreach (var inv in tbPurchases.PurchaseData.Where(x =>
                    x._date >= from && x._date <= toEnd && x.ToBookAccounts().Any()).ToList())
                {
                    var read = Probe(accId, null, inv.ToBookAccountsReadOnly);
                    double debit = read.Item1, credit = read.Item2;
                    if (Math.Abs(debit) < 0.0000001 && Math.Abs(credit) < 0.0000001) continue;
                    lines.Add(new TBSingle
                    {
                        _date = inv._date, CreatedAt = inv.CreatedAt, refNo = inv.InvId,
                        mode = (inv.IsReturn ? "Purchase Return" : inv.InvType.ToString()) + " (" + inv.InvId + ")",
                        Name = NameOfAccount(inv.SupplierId), Additional = inv.Narration,
                        Costcentre = inv.Costcentre,
                        GroupingKey = $"{inv._date:yyyyMMdd}:Purchase:{inv.InvId}",
                        Debit = debit, Credit = credit,
                        LinkTo = new TBLinkTo { Ref = inv.InvId, Mode = inv.InvType.ToString(), Table = "inventory" }
                    });
                }
            }
            if (transfers)
            {
                foreach (var st in tbStockTransfer.StockTransferData.Where(x =>
                    x._date >= from && x._date <= toEnd
                    && x.IsConfiguredToBookAccount && x.ToBookAccounts().Any()).ToList())
                {
                    var read = Probe(accId, null, st.ToBookAccountsReadOnly);
                    double debit = read.Item1, credit = read.Item2;
                    if (Math.Abs(debit) < 0.0000001 && Math.Abs(credit) < 0.0000001) continue;
                    lines.Add(new TBSingle
                    {
                        _date = st._date, CreatedAt = st.CreatedAt, refNo = st.transferid,
                        mode = $"Stock transfer {(st.IsStockIn ? "in" : "out")} ({st.transferid})", Name = st.Location,
                        GroupingKey = $"{st._date:yyyyMMdd}:Transfer:{st.transferid}",
                        Debit = debit, Credit = credit,
                        LinkTo = new TBLinkTo { Ref = st.transferid, Table = "stocktransfer" }
                    });
                }
            }
            if (postings)
            {
                foreach (var e in tbExpense.ExpenseData.Where(x =>
                    x._date >= from && x._date <= toEnd && x.ToBookAccounts().Any()).ToList())
                {
                    var read = Probe(accId, known, e.ToBookAccountsReadOnly);
                    double debit = read.Item1, credit = read.Item2;
                    if (Math.Abs(debit) < 0.0000001 && Math.Abs(credit) < 0.0000001) continue;
                    // A schema credit note is checked first, so it wins over the plain credit-note
                    // flag.
                    string kind = e.IsSchemaCreditNote ? "Schema Credit Note" : e.IsCreditNote ? "Credit Note" : "Expense";
                    lines.Add(new TBSingle
                    {
                        _date = e._date, CreatedAt = e.CreatedAt, refNo = e.ExpId,
                        mode = kind + " : " + e.ExpId,
                        Name = e.Details == "" ? kind : e.Details, Additional = e.Narration,
                        Costcentre = e.Costcentre,
                        GroupingKey = $"{e._date:yyyyMMdd}:Expense:{e.ExpId}",
                        Debit = debit, Credit = credit,
                        LinkTo = new TBLinkTo { Ref = e.ExpId, Table = "expence" }
                    });
                }
                foreach (var t in tbTranx.TranxData.Where(x =>
                    x._date >= from && x._date <= toEnd && x.ToBookAccounts().Any()).ToList())
                {
                    var read = Probe(accId, known, t.ToBookAccountsReadOnly);
                    double debit = read.Item1, credit = read.Item2;
                    if (Math.Abs(debit) < 0.0000001 && Math.Abs(credit) < 0.0000001) continue;
                    // Shows the other side of the transaction: the From account when this account
                    // is the To account, and the To account otherwise.
                    string account = t.ToAcc == accId ? t.FromAccName?.Name ?? NameOfAccount(t.FromAcc) : t.ToAccName?.Name ?? NameOfAccount(t.ToAcc);
                    lines.Add(new TBSingle
                    {
                        _date = t._date, CreatedAt = t.CreatedAt, refNo = t.RefNo,
                        mode = (t.Details + " " + (string.IsNullOrEmpty(t.Prefix) ? "" : t.Prefix + t.entryno)
                            + (string.IsNullOrEmpty(t.RefNo) ? "" : " (" + t.RefNo + ")")).Trim(),
                        Name = string.IsNullOrEmpty(account) ? t.Details : account, Additional = t.Particular,
                        GroupingKey = $"{t._date:yyyyMMdd}:Tranx:{t.id}",
                        Debit = debit, Credit = credit,
                        LinkTo = string.IsNullOrEmpty(t.Prefix) ? null
                            : new TBLinkTo { Ref = t.id, Mode = t.Prefix.Replace(" ", ""), Table = "acctransaction" }
                    });
                }
                foreach (var j in tbJournal.JournalData.Where(x =>
                    x._date >= from && x._date <= toEnd && x.ToBookAccounts().Any()).ToList())
                {
                    var read = Probe(accId, known, j.ToBookAccountsReadOnly);
                    double debit = read.Item1, credit = read.Item2;
                    if (Math.Abs(debit) < 0.0000001 && Math.Abs(credit) < 0.0000001) continue;
                    lines.Add(new TBSingle
                    {
                        _date = j._date, CreatedAt = j.CreatedAt, refNo = j.JournalId,
                        mode = "Journal : " + j.JournalId,
                        Name = string.IsNullOrEmpty(j.Particuler) ? "Journal" : j.Particuler,
                        Additional = j.Narration, Memo = j.Memo, Costcentre = j.Costcentre,
                        GroupingKey = $"{j._date:yyyyMMdd}:Journal:{j.JournalId}",
                        Debit = debit, Credit = credit,
                        LinkTo = new TBLinkTo { Ref = j.JournalId, Table = "journal" }
                    });
                }
            }
        }

        /// <summary>
        /// Adds the lines of a walk-in pay-later invoice: the bill itself (value
        /// plus round off) on its date, and, once a final bill has settled it,
        /// the settlement on the day it was settled.
        /// </summary>
        private void AddPayLaterLines(TBSalesList.TBSalesInvoice inv, Func<DateTime, bool> inPeriod, List<TBSingle> lines)
        {
            // Only walk-in invoices, those with no customer, belong on the pay-later account.
            if (!string.IsNullOrEmpty(inv.CosId)) return;
            // An open pay-later bill counts as it is. Any other invoice counts only when it is not
            // a return and has a settlement date.
            bool openBill = string.Equals(inv.InvoiceType, "PayLater", StringComparison.OrdinalIgnoreCase);
            bool settled = !openBill && !inv.IsReturn && inv.PayLaterSettledOn is DateTime;
            if (!openBill && !settled) return;

            // Example: a total of 999.60 with a round off of 0.40 gives 1000.00 on the debit side.
            // Its settlement later puts 1000.00 on the credit side.
            double amount = inv.GTotal + inv.RoundOff;
            // A bill dated before the period still gets its settlement line when that settlement
            // falls inside the period.
            if (inPeriod(inv._date.Date) || inPeriod(inv._date))
            {
                lines.Add(new TBSingle
                {
                    _date = inv._date, CreatedAt = inv.CreatedAt, refNo = inv.InvoiceNo,
                    mode = SalesInvoiceDetailsLabel(false, inv.InvoiceNo),
                    Name = "Pay later bill", Additional = inv.Additional,
                    GroupingKey = $"{inv._date:yyyyMMdd}:Invoice:{inv.InvoiceNo}",
                    Debit = Math.Max(amount, 0), Credit = Math.Max(-amount, 0),
                    LinkTo = new TBLinkTo { Ref = inv.InvoiceNo, Mode = inv.InvoiceType, Table = "sales_items" }
                });
            }
            // The settlement reverses the bill's sides. A bill raised and settled within the
            // period therefore nets to zero on this account.
            if (settled && inv.PayLaterSettledOn is DateTime settledOn && inPeriod(settledOn))
            {
                lines.Add(new TBSingle
                {
                    _date = settledOn, refNo = inv.InvoiceNo,
                    mode = "Paid · bill " + inv.InvoiceNo,
                    Name = "Pay later bill settled",
                    GroupingKey = $"{settledOn:yyyyMMdd}:Settled:{inv.InvoiceNo}",
                    Debit = Math.Max(-amount, 0), Credit = Math.Max(amount, 0),
                    LinkTo = new TBLinkTo { Ref = inv.InvoiceNo, Mode = inv.InvoiceType, Table = "sales_items" }
                });
            }
        }
    }
}
