using ICSharpCode.SharpZipLib.Zip;
using ZendeRix.Constants;
using ZendeRix.VM.Finance;
using System.Collections.Concurrent;
using static ZendeRix.Models.LargeQueryModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using ZendeRix.Models.Sealed;
using CommunityToolkit.Mvvm.Input;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Data;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice;
using static ZendeRix.Models.LargeQueryModel.TBSalesList;
using static ZendeRix.Models.LargeQueryModel.TBStockTransferList.TBStockTransfer;
using System.Data.Common;
using ZendeRix;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Http.Json;
using RestSharp;
using NewtonJsonConvert = Newtonsoft.Json.JsonConvert;
using static ZendeRix.cs.ZendeRixHelper;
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
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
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
            return id.IndexOfAny("0123456789".ToCharArray()) >= 2;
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
    
        
        /// <summary>
        /// Each level set to null or "All" stops the drill-down there: main heads, then main
        /// groups, then sub groups, then single accounts. The main-group branch matches sub-group
        /// entries by gid; the deeper branches match by id.
        /// </summary>
        private void ArrangeGroupStatement(string mainGroupType, string mainGroupId, string subGroupId)
        {
            if (mainGroupType is null or "All")
            {
                GroupStatement = WholeTrialBal.GroupBy(x => x.MainHead).Select(x => new GroupStatement { MainHead = x.Key, Openingbal = x.Sum(y => y.opening), Debit = x.Sum(y => y.Debit), Credit = x.Sum(y => y.Credit) }).ToList();
            }
            else if (mainGroupId is null or "All")
            {

                GroupStatement = WholeTrialBal.Where(x => x.MainHead == mainGroupType).GroupBy(x => x.MainGroupID).Select(x => new GroupStatement
                {

                    MainHead = x.FirstOrDefault()?.MainHead ?? "",
                    MainGroup = AccountsModel._allAccList._accSubGroups?.FirstOrDefault(y => y.gid == x.Key)?.Group ?? "",
                    Openingbal = x.Sum(y => y.opening),
                    Debit = x.Sum(y => y.Debit),
                    Credit = x.Sum(y => y.Credit)
                }).ToList();
            }
            else if (subGroupId is null or "All")
            {
                GroupStatement = WholeTrialBal.Where(x => x.MainGroupID == mainGroupId).GroupBy(x => x.SubGroupID).Select(x => new GroupStatement
                {
                    MainHead = x.FirstOrDefault()?.MainHead ?? "",
                    MainGroup = AccountsModel._allAccList._accSubGroups?.FirstOrDefault(y => y.id == x.Key)?.Group ?? "",
                    MainSubGroup = AccountsModel._allAccList._accSubGroups?.FirstOrDefault(y => y.id == x.Key)?.subGroup ?? "",
                    Openingbal = x.Sum(y => y.opening),
                    Debit = x.Sum(y => y.Debit),
                    Credit = x.Sum(y => y.Credit)
                }).ToList();
            }
            else
            {
                GroupStatement = WholeTrialBal.Where(x => x.MainHead == mainGroupType && x.MainGroupID == mainGroupId && x.SubGroupID == subGroupId).GroupBy(x => x.AccID).Select(x => new GroupStatement
                {
                    MainHead = x.FirstOrDefault()?.MainHead ?? "",
                    MainGroup = AccountsModel._allAccList._accSubGroups?.FirstOrDefault(y => y.id == subGroupId)?.Group ?? "",
                    MainSubGroup = AccountsModel._allAccList._accSubGroups?.FirstOrDefault(y => y.id == subGroupId)?.subGroup ?? "",
                    AccName = x.FirstOrDefault()?.Name ?? "",
                    Openingbal = x.Sum(y => y.opening),
                    Debit = x.Sum(y => y.Debit),
                    Credit = x.Sum(y => y.Credit),
                }).ToList();
            }
        }


        private void IncomeExpenditure_Expenditure()
        {
            IE_Expenditure = new(); // a new list each load, so a grid bound to it shows the new rows
            // Expenditure is gid 14 to 17. Any row with activity is kept, and opening is forced to
            // 0 so only the period's movement shows.
            IE_Expenditure.AddRange(
                   WholeTrialBal.Where(x => x.gid >= 14 && x.gid <= 17 && (x.Debit != 0 || x.Credit != 0)).ToList()
                    .Select(x => new TBSingle
                    {
                        AccID = x.AccID,
                        MainGroupID = x.MainGroupID,
                        Name = x.Name,
                        _date = x._date,
                        SubGroupID = x.SubGroupID,
                        opening = 0,
                        Debit = x.Debit,
                        Credit = x.Credit
                    }).ToList()
            );
        }

        private void IncomeExpenditure_Income()
        {
            IE_Income = new(); // a new list each load, so a grid bound to it shows the new rows
            // Income is gid 11 to 13, with opening forced to 0 as for expenditure.
            IE_Income.AddRange(
                   WholeTrialBal.Where(x => x.gid >= 11 && x.gid <= 13 && (x.Debit != 0 || x.Credit != 0)).ToList()
                    .Select(x => new TBSingle
                    {
                        AccID = x.AccID,
                        MainGroupID = x.MainGroupID,
                        Name = x.Name,
                        _date = x._date,
                        SubGroupID = x.SubGroupID,
                        opening = 0,
                        Debit = x.Debit,
                        Credit = x.Credit
                    }).ToList()
            );
        }


        private void BalanceSheetAsset()
        {

            BSAssets = new(); // a new list each load, so a grid bound to it shows the new rows

            var closingStockTotal = TrialBalStockClosing.Sum(x => x.BuyingTotal);
            // The closing stock row is always added, even when it is zero. A positive buying total
            // goes to Debit; a negative one goes to Credit as a positive amount.
            BSAssets.Add(new TBSingle
            {
                AccID = "CloseStock_999",
                Name = "Closing Stock",
                opening = 0,
                Credit = closingStockTotal < 0 ? closingStockTotal * -1 : 0,
                Debit = closingStockTotal > 0 ? closingStockTotal : 0,
            });
            // Asset rows are gid 5 and below, excluding sid 7, and only those whose balance rounds
            // to non-zero at the currency's decimals.
            BSAssets.AddRange(
                    WholeTrialBal.Where(x => x.gid <= 5 && x.sid != 7 && Math.Round(x.balance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) != 0).ToList()
                     .Select(x => new TBSingle
                     {
                         AccID = x.AccID,
                         MainGroupID = x.MainGroupID,
                         Name = x.Name,
                         _date = x._date,
                         SubGroupID = x.SubGroupID,
                         opening = x.opening,
                         Debit = x.Debit,
                         Credit = x.Credit
                     }).ToList()
            );
        }


        private void BalanceSheetLiability(double plCredit = double.NaN, double plDebit = double.NaN, string plLabel = null)
        {
            BSLiability = new(); // a new list each load, so a grid bound to it shows the new rows
            // NaN marks "not supplied". Only plCredit is tested, so when it is given, plDebit and
            // plLabel are used exactly as passed.
            if (double.IsNaN(plCredit))
            {
                // All four P&L builders run before their footer values and NettProfitOrLoss are
                // read below.
                ProfitLossDirectExpense(ProfitLossType.DebitCreditOnly, true);
                ProfitLossDirectIncome(ProfitLossType.DebitCreditOnly, true);
                ProfitLossIndirectExpense(ProfitLossType.DebitCreditOnly);
                ProfitLossIndirectIncome(ProfitLossType.DebitCreditOnly);

                // The indirect expense footer feeds the credit side and the indirect income footer
                // the debit side, each negated (a profit -P, a loss -L; a zero stays 0, not -0): the
                // same flipped sign as the liability rows below, so a profit stands as a positive
                // liability balance.
                plCredit = PLIndirectExpenseFooterValue == 0 ? 0 : (PLIndirectExpenseFooterValue * -1);
                plDebit = PLIndirectIncomeFooterValue == 0 ? 0 : (PLIndirectIncomeFooterValue * -1);
                plLabel = NettProfitOrLoss;
            }
            BSLiability.Add(new TBSingle
            {
                AccID = "ProfitLoss_999",
                Name = plLabel,
                opening = 0,
                Credit = plCredit,
                Debit = plDebit
            });
            // Liability rows are gid 6 to 10, kept only when the rounded balance is non-zero.
            BSLiability.AddRange(
                    WholeTrialBal.Where(x => x.gid >= 6 && x.gid <= 10 && Math.Round(x.balance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) != 0).ToList()
                     .Select(x => new TBSingle
                     {
                         AccID = x.AccID,
                         MainGroupID = x.MainGroupID,
                         Name = x.Name,
                         _date = x._date,
                         SubGroupID = x.SubGroupID,
                         opening = x.opening,
                         Debit = x.Debit == 0 ? 0 : x.Debit * -1,
                         Credit = x.Credit == 0 ? 0 : x.Credit * -1
                     }).ToList()
            );
        }


        public double BSDifference { get; private set; }


        private void AddBalanceSheetDifference()
        {
            int _d = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            // A positive result means liabilities exceed assets. Rounding to the currency's
            // decimals keeps floating-point noise from reporting a false mismatch.
            double diff = Math.Round(BSLiabilitySum - BSAssetsSum, _d);
            BSDifference = diff;
            BSDifferenceText = string.Empty;
            // Listeners are still notified on a zero difference, so any earlier hint text is
            // cleared.
            if (diff == 0) { NotifyBSDifference(); return; }

            //Break the reason down: find a difference in opening balances
            //and mention it in the hint text. Best-effort only.
            double openingDelta = AccountsModel._allAccList.SnapshotUsersList().Sum(CompanyOpening);
            //Include manual Opening Balance Contra entries (skip the BS_DIFF pair,
            //which IS the difference).
            foreach (var t in tbTranx.TranxData)
            {
                // Only Opening Balance Contra entries count. An entry carrying both ToAcc and
                // FromAcc adds and subtracts its amount, so it nets to zero.
                if (!string.Equals(t.PelbevanRef, "OBContra", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(t.RefNo, "BS_DIFF", StringComparison.Ordinal)) continue;
                if (!string.IsNullOrEmpty(t.ToAcc)) openingDelta += t.Amt;
                if (!string.IsNullOrEmpty(t.FromAcc)) openingDelta -= t.Amt;
            }
            openingDelta = Math.Round(openingDelta, _d);

            string cause;
            // The whole difference is blamed on opening balances when both sizes agree within
            // 0.01, ignoring sign. For example, a diff of 150.00 and an openingDelta of -150.00
            // give "a difference in opening balances".
            if (openingDelta != 0 && Math.Abs(Math.Abs(openingDelta) - Math.Abs(diff)) < 0.01)
                cause = "a difference in opening balances";
            else if (openingDelta != 0)
                cause = $"a difference in opening balances ({Math.Abs(openingDelta):N2}) and unbalanced entries";
            else
                cause = "unbalanced entries";

            string head = diff > 0 ? "Liabilities exceed Assets" : "Assets exceed Liabilities";
            BSDifferenceText = $"Balance Sheet does not tally: {head} by {Math.Abs(diff):N2} ({cause}). " +
                              "Fix posts this amount to 'Opening Balance Equity'.";
            NotifyBSDifference();
        }


        private void NotifyBSDifference()
        {
            OnPropertyChanged(nameof(BSDifference));
            OnPropertyChanged(nameof(BSDifferenceText));
        }


        /// <summary>
        /// A row is removed only when both Debit and Credit round to zero, whatever its opening
        /// balance.
        /// </summary>
        public void RemoveZeroBalance()
        {
            WholeTrialBal.RemoveAll(x => Math.Round(x.Credit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) == 0 && Math.Round(x.Debit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) == 0);
        }


        
        public async Task LoadCreditReport(DateTime _toDate)
        {
            if (_toDate != DateTime.MaxValue)
            {
                // Move the end date to the last tick of its day so entries later that day are
                // included, e.g. 14:30 becomes 23:59:59.9999999 of the same day. MaxValue is
                // skipped because AddDays(1) on it would throw.
                _toDate = _toDate.Date.AddDays(1).AddTicks(-1);
            }

            if (!await LoadTrialBalanceData(DateTime.MinValue, _toDate, false, true, false))
            {
                cs.MessageBox2.GetService().Alert("Error loading Trial Balance data!", "", Constants.MessageType.Notification);
            }
        }


        public async Task LoadAccountStatement(DateTime _fromDate, DateTime _toDate, string AccId, bool ShowOpening,
           string Costcentre = "", bool skipLoadMaster = false)
        {
            // Built-in accounts take their own path. They skip the busy flag, the master reload
            // and the cost centre expansion.
            if (IsBuiltInAccount(AccId))
            {
                if (_fromDate > _toDate)
                {
                    ZendeRix.cs.MessageBox2.GetService()
                        .Alert("Invalid date selection!", "", MessageType.Notification);
                    return;
                }
                Opening = ShowOpening;
                await LoadBuiltInStatementAsync(_fromDate, _toDate, AccId);
                ReloadAccStatementView();
                return;
            }
            // A second call while a load is running returns at once. Each early return below must
            // clear the flag, or later loads stay blocked.
            if (isLoadingAccStatement)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowN("Loading in progress...!", "", 2);
                return;
            }
            isLoadingAccStatement = true;
            try
            {
            if (_fromDate > _toDate)
            {
                ZendeRix.cs.MessageBox2.GetService()
                    .Alert("Invalid date selection!", "", MessageType.Notification);
                isLoadingAccStatement = false;
                return;
            }

            if (_toDate != DateTime.MaxValue)
            {
                // Same end-of-day widening as in LoadCreditReport; MaxValue is left as is so
                // AddDays(1) cannot overflow.
                _toDate = _toDate.Date.AddDays(1).AddTicks(-1);
            }

            fromDate = _fromDate;
            toDate = _toDate;
            Opening = ShowOpening;

            if (!skipLoadMaster)
            {
                await AccountsModel._allAccList.LoadAccSubGroup();
                await AccountsModel._allAccList.LoadAllAccounts();
            }

            // The cost centre becomes a quoted, comma-separated list. "all" expands to every id,
            // or to an empty string if there are none. A single centre "A" with children B and C
            // becomes "'A', 'B', 'C'".
            if (string.Equals(Costcentre, "all", StringComparison.OrdinalIgnoreCase))
            {
                var allIds = PelbevanPref._CostCentreList.GetAllIds();
                Costcentre = allIds.Any() ? string.Join(", ", allIds.Select(x => $"'{x}'")) : string.Empty;
            }
            else if (!string.IsNullOrEmpty(Costcentre))
            {
                Costcentre = $"'{Costcentre}'";
                var allIds = PelbevanPref._CostCentreList.GetChildIds(Costcentre, true);
                if (allIds.Any())
                {
                    Costcentre += $", {string.Join(", ", allIds.Select(x => $"'{x}'"))}";
                }
            }

            bool isVirtualAccount = AccountsModel._allAccList?.UsersListContainsVirtualAccount(AccId) ?? false;

            await LoadOpeningOutletsAsync();

            if (!skipLoadMaster)
            {
                WholeTrialBal.Clear();
                AllAccountsToTrialBalance(_fromDate, _toDate);
            }

            // Only toDate is passed to these loaders.
            await tbSales.LoadDetailedData(toDate, AccId, "", Costcentre, isVirtualAccount, OutletScope.Books);
            await tbPurchases.LoadDetailedData(toDate, AccId, "", Costcentre, isVirtualAccount, OutletScope.Books);
            await tbExpense.LoadDetailedData(toDate, AccId, Costcentre);
            await tbTranx.LoadDetailedData(toDate, AccId, Costcentre);
            await tbJournal.LoadDetailedData(toDate, AccId, Costcentre);
            await tbStockTransfer.LoadData(toDate, AccId, null, null, OutletScope.Books);

            ArrangeAccountStatement(AccId, isVirtualAccount);
            ReloadAccStatementView();
            }
            finally
            {
            isLoadingAccStatement = false;
            }
        }


        public async Task<double> AccountBalance(string accId, string Costcentre = "", DateTime? fromDate = null, DateTime? toDate = null)
        {
            fromDate ??= DateTime.MinValue;
            toDate ??= DateTime.MaxValue;
            // When a load is already in progress, LoadAccountStatement returns at once and the
            // sums come from whatever AccStatement already holds. The result is debit minus
            // credit, so a positive value is a net debit.
            await LoadAccountStatement(fromDate.Value, toDate.Value, accId, false, Costcentre);
            double dr = AccStatement.Sum(x => x.Debit);
            double cr = AccStatement.Sum(x => x.Credit);
            return dr - cr;
        }


        public async Task<(double, double)> AccountDebitCredit(string accId, string Costcentre = "", DateTime? fromDate = null, DateTime? toDate = null, bool skipLoadMaster = false)
        {
            fromDate ??= DateTime.MinValue;
            toDate ??= DateTime.MaxValue;
            await LoadAccountStatement(fromDate.Value, toDate.Value, accId, false, Costcentre, skipLoadMaster);
            double dr = AccStatement.Sum(x => x.Debit);
            double cr = AccStatement.Sum(x => x.Credit);
            return (dr, cr);
        }


        public void ReloadAccStatementView()
        {
            OnPropertyChanged(nameof(_tempAccStatementIGrouped));
            OnPropertyChanged(nameof(groupedAccStatement));
        }


                public async Task LoadDetailedStock(DateTime? _fromDate = null, DateTime? _toDate = null, string AccId = "", string uid = "", bool reloadItems = true)
        {

            // Overlapping requests are dropped, not queued.
            if (isLoadingDetailedStock) return;
            isLoadingDetailedStock = true;
            try
            {

            // A missing date means an open range at that end.
            fromDate = _fromDate.HasValue ? (DateTime)_fromDate : DateTime.MinValue;
            toDate = _toDate.HasValue ? (DateTime)_toDate : DateTime.MaxValue;

            if (reloadItems)
            {
                await PelbeVanItemHelper.LoadItems();
            }

            await tbSales.LoadDetailedData(toDate, AccId, uid, "", false, OutletScope.StockLocations);
            await tbPurchases.LoadDetailedData(toDate, AccId, uid, "", false, OutletScope.StockLocations);
            await tbProduction.LoadData(toDate, uid, null, OutletScope.StockLocations);
            await tbStockTransfer.LoadData(toDate, AccId, uid, null, OutletScope.StockLocations);
            // Direct-GRN line items aren't covered by the builders above,
            // include them so their qty/cost land in this ledger.
            await LoadGrnStockLines(toDate, AccId, uid);

            ArrangeStock(fromDate, toDate, uid);
            OnPropertyChanged(nameof(StockReport));
            }
            finally
            {
            isLoadingDetailedStock = false;
            }
        }

        void ArrangeStock(DateTime _fromDate,DateTime _toDate,string _uid)
        {
            
            // Clearing first stops repeated calls from piling rows onto earlier results.
            _stockList.Clear();
            if(string.IsNullOrEmpty(_uid))
            {
                //show all
                var parentItems=ItemsModel._itemList.ItemList.Where(x=>x.moredetails.isChild==false && x.moredetails.isVariant==false).ToList();
                // These placeholder rows carry only a UID. They make sure each top-level item gets
                // a history group even when it has no movements.
                _stockList.AddRange(parentItems.Select(x=>new StockSingle{UID=x.uidx}));
            }
            else
            {
                //show selected uid
                _stockList.Add(new StockSingle{UID=_uid});
            }
            
            
            // All is used as a loop here and below. Every branch returns true so enumeration never
            // stops early, and returning true acts as continue.
            tbSales.SalesData.SelectMany(x=>x.Data).All(x=>
            {

                
                
                // Rows after _toDate are skipped. The time part counts, so if _toDate is midnight,
                // later rows that day are left out. Rows before _fromDate go only to StockOpening,
                // and the rest go to StockIn or StockOut.
                if(x._date>_toDate)return true;
                

                StockSingle stockSingle= new StockSingle
                {
                    UID = x.UID,_date=x._date,
                    descri=x.IsReturn?"Sales Return":"Sales",
                    StockOpening=x._date<_fromDate?x.Qty*x.Bundle*-1:0,
                    StockOut= x._date>=_fromDate ? x.Qty*x.Bundle :0
                };
                _stockList.Add(stockSingle);

                // Without extra details, no production or ingredient rows are added.
                if(x.salesitems_more==null)return true;
                if(x.salesitems_more.InStock.Any())
                {
                    //production on returned item for sale
                    
                      _stockList.Add(new StockSingle
                         {
                                UID = x.UID,_date=x._date,
                                descri=x.IsReturn?"Production on Sales Return":"Production on Sales",
                                StockOpening=x._date<_fromDate? x.Qty*x.Bundle   :0 ,
                                StockIn= x._date>=_fromDate ? (x.IsReturn ? x.Qty*x.Bundle :0) :0,
                                StockOut=x._date>=_fromDate ? (x.IsReturn ?0: x.Qty*x.Bundle*-1 ):0
                    });
                    // Ingredient use is sale Qty × ingredient_qty, without Bundle. For example, 3
                    // × 0.5 = 1.5.
                    _stockList.AddRange(x.salesitems_more.InStock.Select(y => new StockSingle
                    {
                                UID = y.ingredient_id,_date=x._date,
                                descri=x.IsReturn?"Ingredients/materials used in Sales Return production":"Ingredients/materials used in Sales production",
                                StockOpening= x._date<_fromDate?x.Qty*y.ingredient_qty*-1:0,
                                StockIn= 0,
                                StockOut=x._date>=_fromDate? x.Qty*y.ingredient_qty :0
                    })); 
                }
                
                return true;
            });
 


            tbPurchases.PurchaseData.SelectMany(x=>x.Data).All(x=>
            {
                if(x._date>_toDate)return true;
                   _stockList.Add(new StockSingle
                    {
                        UID = x.UID,_date=x._date,
                        descri=$"{x.Mode}",
                        StockOpening=x._date<_fromDate? x.Qty:0 ,
                        StockIn=x._date>=_fromDate ? (x.Mode== Constants.PurchaseMode.Purchase || x.Mode== Constants.PurchaseMode.InterBranchPurchase || (x.Mode==Constants.PurchaseMode.OpeningStock ) ? x.Qty :(x.Mode==Constants.PurchaseMode.StockAdjustment && x.Qty>0)? x.Qty :0   ):0,
                        StockOut=x._date>=_fromDate ? (x.Mode==Constants.PurchaseMode.Return || x.Mode== Constants.PurchaseMode.Damage ||(x.Mode==Constants.PurchaseMode.StockAdjustment && x.Qty<0)? x.Qty*-1 :0   ):0,
                        Loc_id=x.Loc_id,Loc=x.Loc
                    });

                return true;      
            });

            


            tbProduction.ProductionData.All(x=>
            {
                
                
                
                if(x._date>_toDate)return true;
                
                StockSingle stockSingle= new StockSingle
                {
                    UID = x.UID,_date=x._date,
                    descri="Production",AverageBuyingCost=x.BuyingTotal==0 ? 0 : x.BuyingTotal,
                    StockOpening=x._date<_fromDate ? x.Qty :0,
                    StockIn=x._date>=_fromDate ? x.Qty :0,
                    StockOut=0
                };
                _stockList.Add(stockSingle);
                
                 _stockList.AddRange(x.Data.Select(y=> new StockSingle
                    {
                        UID = y.uid,_date=x._date,
                        descri="Ingredients/materials used in Production",
                        StockOpening=x._date<_fromDate ? x.Qty  * y.qty * -1 :0,
                        StockIn=0,
                        StockOut=x._date>=_fromDate ?  x.Qty  * y.qty :0
                    }));
                return true;
                
            });
             
            
            tbStockTransfer.StockTransferData.Where(x=>x.IsLocalTransfer==true).SelectMany(x=>x.Data).All(x=>
            {
                if(x._date>_toDate)return true;
                                    _stockList.Add(new StockSingle
                                    {
                                        UID = x.UID,
                                        _date=x._date,
                                        descri= x.IsStockIn ? "Received from " + x.location : "Transfered to " + x.location,
                                        AverageBuyingCost= x.IsStockIn ? (x.bp * x.Qty==0?0: x.bp * x.Qty):0,
                                        Loc_id=x.loc_id, Loc=x.location,
                                        StockOpening=x._date<_fromDate ? x.IsStockIn ? x.Qty :  x.Qty * -1 :0,
                                        StockIn=x._date>=_fromDate ? x.IsStockIn ? x.Qty  :0 :0,
                                        StockOut=x._date>=_fromDate ? !x.IsStockIn ? x.Qty :0 :0
                                    });
                                      
                return true;
                
            });


            tbStockTransfer.StockTransferData.Where(x=>x.IsLocalTransfer==false).SelectMany(x=>x.Data).All(x=>
            {
                if(x._date>_toDate)return true;
                                    _stockList.Add(new StockSingle
                                    {
                                        UID = x.UID,
                                        _date=x._date,
                                        descri= x.IsStockIn ? "Received from " + x.location : "Transfered to " + x.location,
                                        AverageBuyingCost= x.IsStockIn ? (x.bp * x.Qty==0?0: x.bp * x.Qty):0,
                                        Loc_id="Main Stock", Loc="",
                                        StockOpening=x._date < _fromDate ? x.IsStockIn ? x.Qty :  x.Qty * -1 :0,
                                        StockIn=x._date >= _fromDate ? x.IsStockIn ? x.Qty  :0 :0,
                                        StockOut=x._date >= _fromDate ? !x.IsStockIn ? x.Qty :0 :0
                                    });
                                      
                return true;
                
            });



            //now add this to items
            _stockList.Where(a=>!string.IsNullOrEmpty(a.UID)).GroupBy(group=>group.UID).OrderBy(x=>x.Key).All(x=>
            {
                
                var it=ItemsModel._itemList.ItemList?.FirstOrDefault(y=>y.uidx==x.Key);
                // UIDs that match no item, or a null ItemList, are skipped.
                if(it!=null)
                {
                    it.TempStockView.UID=x.Key;
                    // History is replaced, not appended. Rows stay in insertion order (sales,
                    // purchases, production, transfers), not date order.
                    it.TempStockView.history=x.ToList();
                }

                return true;
            }); 
            
        }

        private async Task LoadGrnStockLines(DateTime toDate, string AccId, string uid)
        {
            // Cleared first so that repeated loads don't accumulate duplicate lines.
            _grnStockLines.Clear();
            // Extends toDate to the last tick of its day so receipts at any time that day are
            // included. DateTime.MaxValue is kept as is, because adding a day to it would throw.
            DateTime cutoff = toDate == DateTime.MaxValue ? toDate : toDate.Date.AddDays(1).AddTicks(-1);
            string uidF = string.IsNullOrEmpty(uid) ? "" : $" AND `uid` = '{PelbeVanDb.MEs(uid)}'";
            string accF = string.IsNullOrEmpty(AccId) ? "" : $" AND `SupplierId` = '{PelbeVanDb.MEs(AccId)}'";

            // Only receipts whose JSON flags GrnStockIn as 'true' and that are not 'Disabled'
            // count. Rows with invalid JSON are skipped, and a missing LocationId yields an empty
            // Loc.
            string sql = $"SELECT `uid`, `Date`, `InvNo`, `Qty`, COALESCE(`moredetails`->>'$.LocationId','') AS `Loc` " +
                         "FROM `goodsreceipt` " +
                         "WHERE JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.GrnStockIn','') = 'true' " +
                         "AND COALESCE(`moredetails`->>'$.Status','') != 'Disabled' " +
                         $"AND `Date` <= '{cutoff:yyyy-MM-dd HH:mm:ss}'{uidF}{accF}" +
                         PelbeVanBranchScope.ReportStockLocAnd(LocKeySql("`moredetails`->>'$.LocationId'"));

            await foreach (GrnStockLine g in PelbeVanDb.MySQLStreamAsync(sql, r => new GrnStockLine(
                PelbeVanDb.SafeStr(r, "uid"), r.GetDateTime("Date"), PelbeVanDb.SafeStr(r, "InvNo"),
                PelbeVanDb.SafeDouble(r, "Qty"), PelbeVanDb.SafeStr(r, "Loc"))))
            {
                _grnStockLines.Add(g);
            }
        }


        /// <summary>
        /// Rebuilds the `stock_available` table from the stock query in a single statement.
        /// </summary>
        public async Task<bool> ReloadStockAvailable(System.Boolean reloadTable)
        {
            // Returns false immediately, without waiting, while another rebuild or
            // LoadCurrentStock holds the flag.
            if (isLoadingStockAvailable) return false;
            isLoadingStockAvailable = true;
            string q = GenerateStockAvailableQuery();
            bool ok = true;
            // With reloadTable false nothing is written and the method returns true.
            if (reloadTable)
            {
                // The INSERT column list must match the column order produced by
                // GenerateStockAvailableQuery, since it is filled positionally.
                ok = await PelbeVanDb.MySQLWorkAsync("TRUNCATE TABLE `stock_available`; " +
                     $"INSERT INTO `stock_available` (uid, loc_id, batch_id, variant_id, stock_in, stock_out, " +
                     $"stock_in_hold, stock_out_hold, last_updated) ({q})", "", "");
            }
            isLoadingStockAvailable = false;
            return ok;
        }


        /// <summary>Loads per-item per-location stock from MySQL into each item's temporary stock list.</summary>
        public async Task LoadCurrentStock(DateTime? _fromDate = null, DateTime? _toDate = null, ItemsModel.LocationModel? SelectedLocation = null)
        {
            // Wait until any other concurrent call finishes before entering
            while (isLoadingStockAvailable)
            {
                // Polls every 25 ms instead of failing, unlike ReloadStockAvailable.
                await Task.Delay(25);
            }
            isLoadingStockAvailable = true;
            try
            {
                // Aliased column must be referenced from an outer query — WHERE/GROUP BY in the
                // source can't see SELECT aliases. Wrapping lets us filter on `x.LocId` safely.
                string query = $" SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `StockIn`, `StockOut`, `StockInHold`, `StockOutHold` " +
                               $"FROM ({GenerateStockAvailableQuery(_fromDate, _toDate)})x " +
                               $"WHERE 1=1 {PelbeVanBranchScope.ReportStockLocAnd("REPLACE(x.`LocId`,'LC_LC_','LC_')")} ";

                // All is used only to visit every item, and the lambda returns true so no item is
                // skipped. Caches are reset before refilling.
                ItemsModel._itemList.ItemList.All(x =>
                {
                    x.TempStockAvailable?.Clear();
                    x.InvalidateTempStockCache();
                    return true;
                });

                await foreach (StockAvailable line in PelbeVanDb.MySQLStreamAsync(query, r => new StockAvailable
                {
                    Uid = PelbeVanDb.SafeStr(r, "UID"),
                    LocId = PelbeVanDb.SafeStr(r, "LocId"),
                    BatchId = PelbeVanDb.SafeStr(r, "BatchNo"),
                    VariantId = PelbeVanDb.SafeStr(r, "VariantId"),
                    StockIn = PelbeVanDb.SafeDouble(r, "StockIn"),
                    StockOut = PelbeVanDb.SafeDouble(r, "StockOut"),
                    StockInHold = PelbeVanDb.SafeDouble(r, "StockInHold"),
                    StockOutHold = PelbeVanDb.SafeDouble(r, "StockOutHold"),
                }))
                {
                    ItemsMain? item = ItemsModel._itemList.GetItemByUid(line.Uid);
                    // Rows for items absent from the in-memory list are dropped.
                    if (item is null) continue;
                    // Strip a doubled 'LC_' prefix (e.g. 'LC_LC_xxx') from the location id.
                    string cleanLoc = line.LocId ?? "";
                    while (cleanLoc.StartsWith("LC_LC_")) cleanLoc = cleanLoc.Substring(3);
                    // Null quantities are stored as 0.
                    item.AddTempStockAvailable(new StockAvailableModel
                    {
                        UID = line.Uid,
                        Loc_id = cleanLoc,
                        Batch_id = line.BatchId,
                        Variant_id = line.VariantId,
                        Stock_in = line.StockIn.GetValueOrDefault(),
                        Stock_out = line.StockOut.GetValueOrDefault(),
                        Stock_in_hold = line.StockInHold.GetValueOrDefault(),
                        Stock_out_hold = line.StockOutHold.GetValueOrDefault(),
                    });
                }

                // Merge orphan-keyed purchase return stock into the item's single variant bucket.
                ItemsModel._itemList.ItemList.All(x =>
                {
                    // Runs only after every row is added, so the merge sees each item's complete
                    // stock.
                    x.MergeOrphanPurchaseReturnStockIntoSingleVariant();
                    return true;
                });
            }
            finally
            {
                // Releases the flag even when the query or stream throws.
                isLoadingStockAvailable = false;
            }
        }


        /// <summary>Returns per-line stock flow rows (StockIn / StockOut) together with their source type.</summary>
        public async Task<List<StockFlowRow>> LoadStockFlowBySource(DateTime? _fromDate = null, DateTime? _toDate = null)
        {
            // The third argument true makes the inner query yield the `Src` column selected here.
            // The REPLACE collapses one doubled 'LC_' prefix so the branch filter compares plain
            // location ids.
            string query = $" SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `Src`, `StockIn`, `StockOut` " +
                           $"FROM ({GenerateStockAvailableQuery(_fromDate, _toDate, true)})x " +
                           $"WHERE 1=1 {PelbeVanBranchScope.ReportStockLocAnd("REPLACE(x.`LocId`,'LC_LC_','LC_')")} ";

            List<StockFlowRow> rows = new();
            await foreach (StockFlowRow r in PelbeVanDb.MySQLStreamAsync(query, rd => new StockFlowRow
            {
                Uid = PelbeVanDb.SafeStr(rd, "UID"),
                LocId = PelbeVanDb.SafeStr(rd, "LocId"),
                BatchNo = PelbeVanDb.SafeStr(rd, "BatchNo"),
                VariantId = PelbeVanDb.SafeStr(rd, "VariantId"),
                Src = PelbeVanDb.SafeStr(rd, "Src"),
                StockIn = PelbeVanDb.SafeDouble(rd, "StockIn"),
                StockOut = PelbeVanDb.SafeDouble(rd, "StockOut"),
            }))
            {
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>
        /// Virtual accounts skip sales and purchases. Journals, expenses, vouchers and stock
        /// transfers are still added to whatever the virtual builder returns.
        /// </summary>
        private void ArrangeAccountStatement(string AccId, bool IsVirtualAccount)
        {
            List<TBSingle> statement = new List<TBSingle>();
            if (IsVirtualAccount == true)
            {
                statement = ArrangeAccountStatementForVirtual(AccId);
            }
            else
            {
                #region Sales Invoice                
                // Every row carries a GroupingKey of date, kind and reference, so all rows from
                // one invoice share a key. Amounts dated before fromDate go only to opening, with
                // debit counted positive. Amounts from fromDate to toDate, both inclusive, go to
                // Debit or Credit. Later amounts count nowhere. This main row is not filtered on
                // Taxable; zero rows are dropped at the end. PaymentLabel is "Due" for a ccc of
                // Due or Credit, ignoring case.
                statement.AddRange(tbSales.SalesData.Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt, 
                    refNo = x.InvoiceNo, 
                    mode = x.InvoiceType + " : " + x.InvoiceNo, 
                    Name = "Sales", 
                    Additional = x.Additional, 
                    Costcentre = x.Costcentre, 
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Invoice:" + x.InvoiceNo, 
                    opening = x._date < fromDate ? x.Taxable * (x.IsReturn ? -1 : 1) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.Taxable : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.Taxable : 0,
                    LinkTo = new TBLinkTo { Ref = x.InvoiceNo, Mode = x.InvoiceType, Table = "sales_items" },
                    PaymentLabel = string.Equals(x.ccc, "Due", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(x.ccc, "Credit", StringComparison.OrdinalIgnoreCase)
                                    ? "Due" : ""
                }));


                // A return's tax is named Input and credited. A sale's tax is named Output and
                // debited.
                statement.AddRange(tbSales.SalesData.Where(x => x.TaxAmt != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = x.InvoiceType,
                    Additional = x.Additional,
                    Costcentre = x.Costcentre,
                    table = "sales_items",
                    Name = x.IsReturn ? "Input " + PelbevanPref._govRules.TaxType : "Output " + PelbevanPref._govRules.TaxType,
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Invoice:" + x.InvoiceNo,
                    opening = x._date < fromDate ? x.TaxAmt * (x.IsReturn ? -1 : 1) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.TaxAmt : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.TaxAmt : 0,
                }));

                // The debit or credit side here follows the sign of CessAmt, not IsReturn. The
                // opening still uses IsReturn to decide the sign.
                statement.AddRange(tbSales.SalesData.Where(x => x.CessAmt != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = x.InvoiceType,
                    Additional = x.Additional,
                    Costcentre = x.Costcentre,
                    table = "sales_items",
                    Name = x.IsReturn ? "Input CESS" : "Output CESS",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Invoice:" + x.InvoiceNo,
                    opening = x._date < fromDate ? x.CessAmt * (x.IsReturn ? -1 : 1) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.CessAmt > 0 ? x.CessAmt : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.CessAmt < 0 ? x.CessAmt * -1 : 0
                }));

                statement.AddRange(tbSales.SalesData.Where(x => x.Shipping != 0).Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = x.InvoiceType, 
                    Additional = x.Additional,
                    Costcentre = x.Costcentre, 
                    table = "sales_items", 
                    Name = "Sales Shipping cost",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Invoice:" + x.InvoiceNo, 
                    opening = x._date < fromDate ? x.Shipping * (x.IsReturn ? -1 : 1) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.Shipping : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.Shipping : 0
                }));

                statement.AddRange(tbSales.SalesData.Where(x => x.CardFee != 0).Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo, 
                    mode = x.InvoiceType,
                    Additional = x.Additional, 
                    Costcentre = x.Costcentre, 
                    table = "sales_items", 
                    Name = "Credit/Debit Card Fee",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Invoice:" + x.InvoiceNo,
                    opening = x._date < fromDate ? x.CardFee * (x.IsReturn ? -1 : 1) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.CardFee : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.CardFee : 0
                }));
                #endregion

                #region Purchase Invoice
                // Unlike sales, the opening negates Taxable for both purchases and returns, with
                // no IsReturn factor. A return's debit is the negated Taxable.
                statement.AddRange(tbPurchases.PurchaseData.Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt, 
                    refNo = x.InvId, 
                    mode = (x.IsReturn ? "Purchase Return" : "Purchase") + " : " + x.InvId,
                    Name = x.IsReturn ? "Purchase Return" : "Purchase", 
                    Costcentre = x.Costcentre,
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId, 
                    opening = x._date < fromDate ? x.Taxable * -1 : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.Taxable * -1 : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.Taxable : 0,
                    LinkTo = new TBLinkTo { Ref = x.InvId, Mode = x.InvType.ToString(), Table = "inventory" },
                    LpoNo = x.LpoNo
                }));


                statement.AddRange(tbPurchases.PurchaseData.Where(x => x.TaxAmt != 0).Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt, 
                    refNo = x.InvId,
                    mode = x.InvType.ToString(), 
                    table = "inventory",
                    Name = x.IsReturn ? "Output " + PelbevanPref._govRules.TaxType : "Input " + PelbevanPref._govRules.TaxType,
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? x.TaxAmt * -1 : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.TaxAmt * -1 : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.TaxAmt : 0
                }));

                statement.AddRange(tbPurchases.PurchaseData.Where(x => x.TotalCess != 0).Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt, 
                    refNo = x.InvId,
                    mode = x.InvType.ToString(), 
                    table = "inventory", 
                    Name = x.IsReturn ? "Output Cess" : "Input Cess",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId, 
                    opening = x._date < fromDate ? x.TotalCess * -1 : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.TotalCess * -1 : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.TotalCess : 0
                }));

                statement.AddRange(tbPurchases.PurchaseData.Where(x => x.DiscAmt != 0).Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId, 
                    mode = x.InvType.ToString(), 
                    table = "inventory", 
                    Name = "Purchase Discount",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? x.DiscAmt : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.DiscAmt : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.DiscAmt : 0
                }));

                statement.AddRange(tbPurchases.PurchaseData.Where(x => x.Shipping != 0).Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt, 
                    refNo = x.InvId,
                    mode = x.InvType.ToString(), 
                    Name = "Purchase Shipping Cost",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? x.Shipping * -1 : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.Shipping : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.Shipping : 0
                }));

                statement.AddRange(tbPurchases.PurchaseData.Where(x => x.Additional != 0).Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt, 
                    refNo = x.InvId,
                    mode = x.InvType.ToString(), 
                    Name = "Purchase Additional Cost",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? x.Additional * -1 : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.Additional : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.Additional : 0
                }));

                statement.AddRange(tbPurchases.PurchaseData.Where(x => x.TCSAmt != 0).Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt, 
                    refNo = x.InvId,
                    mode = x.InvType.ToString(), 
                    Name = "Purchase TCS",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? x.TCSAmt * -1 : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.TCSAmt : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.TCSAmt : 0
                }));

                // TDS is taken the other way round from TCS. The opening is not negated, and a
                // purchase is debited, not credited.
                statement.AddRange(tbPurchases.PurchaseData.Where(x => x.TDSAmt != 0).Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt, 
                    refNo = x.InvId,
                    mode = x.InvType.ToString(), 
                    Name = "Purchase TDS",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? x.TDSAmt : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.TDSAmt : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.TDSAmt : 0
                }));

                // The side follows the sign of RoundOff and flips for returns. A purchase with 0.4
                // credits 0.4, one with -0.3 debits 0.3, and a return with 0.4 debits 0.4. The
                // opening is -RoundOff for purchases and +RoundOff for returns.
                statement.AddRange(tbPurchases.PurchaseData.Where(x => x.RoundOff != 0).Select(x => new TBSingle
                {
                    _date = x._date, 
                    CreatedAt = x.CreatedAt, 
                    refNo = x.InvId,
                    mode = x.InvType.ToString(), 
                    Name = x.IsReturn ? "Purchase return roundoff" : "Purchase Roundoff",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? x.RoundOff * (x.IsReturn ? 1 : -1) : 0,
                    Debit = !x.IsReturn ? x._date >= fromDate && x._date <= toDate && x.RoundOff < 0 ? x.RoundOff * -1 : 0 :
                                x._date >= fromDate && x._date <= toDate && x.RoundOff > 0 ? x.RoundOff : 0,
                    Credit = !x.IsReturn ? x._date >= fromDate && x._date <= toDate && x.RoundOff > 0 ? x.RoundOff : 0 :
                                x._date >= fromDate && x._date <= toDate && x.RoundOff < 0 ? x.RoundOff * -1 : 0,
                }));
                #endregion
            }

            #region Journals
            // The opening takes Amt as it stands, while period rows take the entry's own Debit and
            // Credit fields.
            statement.AddRange(tbJournal.JournalData.Select(x => new TBSingle
            {
                _date = x._date, 
                CreatedAt = x.CreatedAt, 
                refNo = x.JournalId, 
                Name = "Journal", 
                mode = "Journal : " + x.JournalId,
                Additional = x.Narration,
                Costcentre = x.Costcentre, 
                GroupingKey = x._date.ToString("yyyyMMdd") + ":Journal:" + x.JournalId, 
                opening = x._date < fromDate ? x.Amt : 0,
                Debit = x._date >= fromDate && x._date <= toDate ? x.Debit : 0,
                Credit = x._date >= fromDate && x._date <= toDate ? x.Credit : 0,
                LinkTo = new TBLinkTo { Ref = x.JournalId, Table = "journal" }
            }));
            #endregion

            #region Expenses
            // For a plain expense, FromAcc is debited and counts positive in the opening, while
            // ToAcc is credited. Credit notes and schema credit notes reverse this. An expense of
            // 500 from this account debits 500, and a credit note of 500 from it credits 500. If
            // the account is neither side, every amount is zero and the row is later dropped.
            statement.AddRange(tbExpense.ExpenseData.Select(x =>
            {
                // A schema credit note is also a credit note for sign purposes. Name falls back to
                // the entry type only when Details is an empty string.
                string entryType = x.IsSchemaCreditNote ? "Schema Credit Note" : (x.IsCreditNote ? "Credit Note" : "Expense");
                bool isCredit = x.IsCreditNote || x.IsSchemaCreditNote;
                return new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt, 
                    refNo = x.ExpId,
                    Name = x.Details == "" ? entryType : x.Details,
                    mode = entryType + " : " + x.ExpId,
                    Additional = x.Narration,
                    Costcentre = x.Costcentre, 
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Expense:" + x.ExpId, 
                    opening = isCredit ? (x._date < fromDate ? (AccId == x.FromAcc ? x.Amt * -1 : (AccId == x.ToAcc ? x.Amt : 0)) : 0) :
                                    (x._date < fromDate ? (AccId == x.FromAcc ? x.Amt : (AccId == x.ToAcc ? x.Amt * -1 : 0)) : 0),
                    Debit = isCredit ? (x._date >= fromDate && x._date <= toDate && AccId == x.ToAcc ? x.Amt : 0) :
                                    (x._date >= fromDate && x._date <= toDate && AccId == x.FromAcc ? x.Amt : 0),
                    Credit = isCredit ? (x._date >= fromDate && x._date <= toDate && AccId == x.FromAcc ? x.Amt : 0) :
                                    (x._date >= fromDate && x._date <= toDate && AccId == x.ToAcc ? x.Amt : 0),
                    LinkTo = new TBLinkTo { Ref = x.ExpId, Table = "expence" }
                };
            }));
            #endregion

            #region All Vouchers
            // Wallet vouchers are left out, matched case-insensitively. In the rest, ToAcc is the
            // debited side and FromAcc the credited side.
            statement.AddRange(tbTranx.TranxData.Where(x => !string.Equals(x.ccc, "Wallet", StringComparison.OrdinalIgnoreCase)).Select(x =>
            {
                // A missing moredetails or status becomes an empty string before the forecast
                // check.
                string chequeStatus = x.moredetails?.CheqStatus ?? "";
                bool isForecast = ChequeStatusRules.IsForecast(chequeStatus);

                // Forecast cheques and vouchers whose ToAcc equals FromAcc add nothing to the
                // opening. In the period, forecast cheques still appear, flagged by
                // IsForecastCheque. A voucher from and to this same account shows its amount as
                // both debit and credit.
                double openingAmount = (x._date < fromDate && x.ToAcc != x.FromAcc && !isForecast)
                    ? (AccId == x.ToAcc ? x.Amt : AccId == x.FromAcc ? -x.Amt : 0)
                    : 0;
                // Round-off vouchers raised from a sales invoice or return invoice are listed
                // under "Sales" with the invoice kind as their details. This keeps them beside the
                // invoice rows.
                bool isRoundOff = string.Equals(x.Details, "Roundoff", StringComparison.OrdinalIgnoreCase)
                                 && (string.Equals(x.PelbevanRef, "Invoice", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(x.PelbevanRef, "ReturnInvoice", StringComparison.OrdinalIgnoreCase));
                // The name shown is the other side of the voucher, falling back to Details and
                // then to an empty string.
                string account = (AccId == x.ToAcc
                    ? (x.FromAccName != null ? x.FromAccName.Name : x.Details)
                    : (x.ToAccName != null ? x.ToAccName.Name : x.Details)) ?? "";
                string pName = isRoundOff ? "Sales" : account;
                var details = isRoundOff ? (string.Equals(x.PelbevanRef, "ReturnInvoice", StringComparison.OrdinalIgnoreCase) ? "ReturnInvoice"
                : "Invoice") : x.Details;
                // The GroupingKey maps round-off vouchers to their PelbevanRef and "ReturnInvoice"
                // to "Invoice". It then matches the sales key only when Prefix is empty and
                // entryno is "0" or empty. When ConvertRate is set and not 1, Name gains the converted
                // amount: Amt 100, rate 3.67, ConvertRound 2 gives " (… 367.00 x 3.67)", formatted
                // in the current culture. LinkTo: with no Prefix, invoice refs open sales_items
                // (Mode "Return" for return invoices), Inventory refs open inventory, and anything
                // else gets no link. With a Prefix, the link opens acctransaction by id, with
                // spaces removed from Prefix. LpoNo comes from PrevInv when PrevMode is "lpo".
                // Otherwise, for inventory vouchers, it is the first purchase whose InvId equals
                // RefNo.
                return new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.RefNo,
                    Additional = x.Particular,
                    Costcentre = x.moredetails?.centres ?? "",
                    mode = $"{details} {(string.IsNullOrEmpty(x.Prefix) ? "" : x.Prefix + x.entryno)}{(string.IsNullOrEmpty(x.RefNo) ? "" : $" ({x.RefNo})")}",
                    Name = $"{pName}{(x.moredetails.ConvertRate is 1 or 0 ? "" : $" ({x.moredetails.ConvertTo} {String.Format($"{{0:N{x.moredetails.ConvertRound}}}", (x.Amt * x.moredetails.ConvertRate))} x {x.moredetails.ConvertRate})")}",
                    GroupingKey = $"{x._date.ToString("yyyyMMdd")}:{((x.Details.ToUpper() == "ROUNDOFF") ? x.PelbevanRef : (x.Details == "ReturnInvoice" ? "Invoice" : x.Details))}:{x.RefNo}{x.Prefix}{(x.entryno == "0" ? "" : x.entryno)}",
                    opening = openingAmount,
                    Debit = x._date >= fromDate && x._date <= toDate && AccId == x.ToAcc ? x.Amt : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && AccId == x.FromAcc ? x.Amt : 0,
                    ChequeStatus = chequeStatus,
                    IsForecastCheque = isForecast,
                    LinkTo =
            (String.IsNullOrEmpty(x.Prefix) ? (x.PelbevanRef == "Invoice" ||
                    x.PelbevanRef == "ReturnInvoice") ? new TBLinkTo
                    { Ref = x.RefNo, Mode = string.Equals(x.Details, "ReturnInvoice", StringComparison.OrdinalIgnoreCase)?"Return":null, Table = "sales_items" } :
            (x.PelbevanRef == "Inventory") ? new TBLinkTo { Ref = x.RefNo, Mode = x.Details, Table = "inventory" } : null :
            (new TBLinkTo
            { Ref = x.id, Mode = x.Prefix.Replace(" ", ""), Table = "acctransaction" })),
                    LpoNo = x.moredetails?.PrevMode?.ToLower() == "lpo"
            ? x.moredetails?.PrevInv ?? ""
            : (x.PelbevanRef == "Inventory" ? (tbPurchases.PurchaseData
                .FirstOrDefault(p => p.InvId == x.RefNo)?.LpoNo ?? "") : ""),
                };
            }));
            #endregion

            #region Stock Transfer
            // The opening sums each line with that line's own IsStockIn, while the period side
            // uses the transfer's IsStockIn. Lines of 200 out and 50 in give an opening of 150.
            // Stock in is credited and stock out is debited.
            statement.AddRange(tbStockTransfer.StockTransferData.Select(x => new TBSingle
            {
                _date = x._date, 
                CreatedAt = x.CreatedAt, 
                refNo = x.transferid, 
                Name = "Stock Transfer", 
                GroupingKey = x._date.ToString("yyyyMMdd") + ":StockTransfer:" + x.transferid, 
                opening = x._date < fromDate ? x.Data.Sum(b => b.BPriceTotal * (b.IsStockIn ? -1 : 1)) : 0,
                Debit = x._date >= fromDate && x._date <= toDate && !x.IsStockIn ? x.Data.Sum(c => c.BPriceTotal) : 0,
                Credit = x._date >= fromDate && x._date <= toDate && x.IsStockIn ? x.Data.Sum(d => d.BPriceTotal) : 0,
                LinkTo = new TBLinkTo { Ref = x.transferid, Table = "stocktransfer" }
            }));
            #endregion

            // ✅ Finalize: Set Opening and Filter
            AccStatement.Clear();

            // The lookup tries the users list, then the local list, and falls back to a new
            // AllAccounts.
            AllAccounts account = AccountsModel._allAccList.GetUsersListAccountById(AccId) ?? AccountsModel._allAccList.FindSingleAccountLocally(AccId) ?? new AllAccounts();
            // The opening row sums every pre-period amount, plus the account's own opening amount
            // when it is dated before fromDate. Pre-period items of 1,200 and an opening amount of
            // 300 give 1,500.
            AccStatement.Add(new TBSingle
            {
                _date = fromDate,
                Name = "Opening balance as of " + fromDate.ToShortDateString(),
                GroupingKey = fromDate.ToString("yyyyMMdd") + ":Opening:0",
                opening = statement.Sum(x => x.opening) + (account.OpeningDate < fromDate ? account.OpeningAmt : 0)
            });

            // An account opening amount dated inside the period is shown as its own row instead. A
            // positive amount is a debit, and a negative one is a credit of its magnitude. One
            // dated after toDate appears nowhere.
            if (account.OpeningDate >= fromDate && account.OpeningDate <= toDate && account.OpeningAmt != 0 )
            {
                AccStatement.Add(new TBSingle
                {
                    _date = account.OpeningDate,
                    Name = "Opening amount added on " + account.OpeningDate.ToShortDateString(),
                    GroupingKey = account.OpeningDate.ToString("yyyyMMdd") + ":Opening:1",
                    Debit = account.OpeningAmt > 0 ? account.OpeningAmt : 0,
                    Credit = account.OpeningAmt < 0 ? account.OpeningAmt * -1 : 0
                });
            }

            // Only rows with a period debit or credit are kept. Their opening is set to 0 because
            // it is already counted in the opening row above.
            AccStatement.AddRange(statement
                .Where(x => x.Debit != 0 || x.Credit != 0)
                .Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt, 
                    refNo = x.refNo,
                    mode = x.mode,
                    Name = x.Name,
                    Additional = x.Additional,
                    GroupingKey = x.GroupingKey,
                    opening = 0,
                    Debit = x.Debit,
                    Credit = x.Credit,
                    Costcentre = x.Costcentre, 
                    ChequeStatus = x.ChequeStatus,
                    IsForecastCheque = x.IsForecastCheque,
                    LinkTo = x.LinkTo == null ? null : x.LinkTo.ShallowCopy(),
                    LpoNo = x.LpoNo
                }));
        }

        /// <summary>
        /// Returns SQL text with one row per UID, LocId, BatchNo and VariantId, or one row per
        /// source as well when withSource is set.
        /// </summary>
        public string GenerateStockAvailableQuery(
DateTime? fromDate = null,
DateTime? toDate = null,
bool withSource = false)
        {
            // Key columns and join comparisons all pass through Cu; a new branch should do the
            // same so its keys group with the others.
            string Cu(string expr) => PelbeVanDb.CollateUnicode(expr);
            // True when any inventory-mode itemvariant row of the same item lists the code under
            // Variants[*].CodeList[*].Code.
            string PurchasedImeiExists(string codeExpr) =>
                "EXISTS (SELECT 1 FROM `itemvariant` pimei WHERE " + Cu("pimei.`refno`") + " = " +
                Cu("i.`uid`") + " AND pimei.`mode` = 'inventory' " +
                "AND JSON_VALID(pimei.`moredetails`) AND JSON_SEARCH(pimei.`moredetails`, 'one', " +
                codeExpr + ", NULL, '$.Variants[*].CodeList[*].Code') IS NOT NULL)";

            // withSource: inject a Src column right after the first StockOutHold column of a branch SELECT.
            string T(string branch, string srcExpr)
            {
                int at = branch.IndexOf("StockOutHold", StringComparison.Ordinal);
                if (at < 0) return branch;
                // The +1 skips the closing quote or backtick of the alias, so Src lands after
                // `'StockOutHold'`. The first "StockOutHold" in a branch must be that last-column
                // alias. A branch without it comes back unchanged and then has one column fewer
                // than the other UNION ALL branches.
                at += "StockOutHold".Length + 1;
                return branch.Insert(at, ", " + Cu(srcExpr) + " AS `Src`");
            }

            // Example: 'LC_12', 'LC12' and '12' all give 'LC_12'; NULL or '' gives ''.
            string NormalizedLocId(string expr) =>
                string.Format("IF(COALESCE({0},'') = '', '', CONCAT('LC_', CASE WHEN {0} REGEXP '^LC_[0-9]+$' THEN SUBSTRING({0}, 4) WHEN {0} REGEXP '^LC[0-9]+$' THEN SUBSTRING({0}, 3) ELSE {0} END))", expr);
            // StockVariantId wins when non-empty; otherwise VIdx, unless it is NULL, '' or '0'.
            // Example: ('', '3') gives '3'; (NULL, '0') gives ''.
            string StockVariantIdOrVIdx(string stockVariantIdExpr, string vidxExpr) =>
                string.Format("IF(COALESCE(NULLIF({0},''), IF(COALESCE({1},'0') IN ('','0'), '', {1})) = '', '', COALESCE(NULLIF({0},''), {1}))", stockVariantIdExpr, vidxExpr);

            string a = "";
            string b = "";
            string c = "";
            string d = "";
            // a, b, c and d are the same window on differently named or formatted date columns: a
            // for sales and orders, b for inventory, goods receipt and lpo with time, c for
            // transfers, d for preproduction. From alone keeps movements strictly before fromDate.
            // To alone keeps them up to and including toDate. With neither, nothing is filtered.
            if (fromDate != null && toDate != null)
            {
                a = $" AND (`Date` BETWEEN '{fromDate?.ToString("yyyy-MM-dd")}' AND '{toDate?.ToString("yyyy-MM-dd")}') ";
                b = $" AND (`Date` BETWEEN '{fromDate?.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{toDate?.ToString("yyyy-MM-dd HH:mm:ss")}') ";
                d = $" AND (`date` BETWEEN '{fromDate?.ToString("yyyy-MM-dd")}' AND '{toDate?.ToString("yyyy-MM-dd")}') ";
                c = $" AND (`transferdate` BETWEEN '{fromDate?.ToString("yyyy-MM-dd")}' AND '{toDate?.ToString("yyyy-MM-dd")}') ";
            }
            else if (fromDate != null && toDate == null)
            {
                a = $" AND (`Date` < '{fromDate?.ToString("yyyy-MM-dd")}') ";
                b = $" AND (`Date` < '{fromDate?.ToString("yyyy-MM-dd HH:mm:ss")}') ";
                d = $" AND (`date` < '{fromDate?.ToString("yyyy-MM-dd")}') ";
                c = $" AND (`transferdate` < '{fromDate?.ToString("yyyy-MM-dd")}') ";
            }
            else if (fromDate == null && toDate != null)
            {
                a = $" AND (`Date` <= '{toDate?.ToString("yyyy-MM-dd")}') ";
                b = $" AND (`Date` <= '{toDate?.ToString("yyyy-MM-dd HH:mm:ss")}') ";
                d = $" AND (`date` <= '{toDate?.ToString("yyyy-MM-dd")}') ";
                c = $" AND (`transferdate` <= '{toDate?.ToString("yyyy-MM-dd")}') ";
            }

            const string locidMain = "CASE WHEN NOT JSON_VALID(i.`moredetails`) OR COALESCE(i.`moredetails`->>'$.LocationId','') = '' THEN '' WHEN i.`moredetails`->>'$.LocationId' LIKE 'LC_%' THEN i.`moredetails`->>'$.LocationId' ELSE CONCAT('LC_', i.`moredetails`->>'$.LocationId') END";
            const string batchNoMain = "CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.Batch.BatchNo','') ELSE '' END";

            const string vidxMain = "CASE WHEN JSON_VALID(i.`moredetails`) AND COALESCE(i.`moredetails`->>'$.VIdx','0') NOT IN ('','0') THEN i.`moredetails`->>'$.VIdx' ELSE '' END";

            // VIdx / VCode / MultiCode of an inventory row, accepting either key casing.
            const string vidxMainRaw = "COALESCE(NULLIF(i.`moredetails`->>'$.VIdx',''), NULLIF(i.`moredetails`->>'$.vIdx',''), '0')";
            const string vcodeMainRaw = "COALESCE(NULLIF(i.`moredetails`->>'$.VCode',''), NULLIF(i.`moredetails`->>'$.vCode',''), '')";
            const string multiCodeMainRaw = "COALESCE(i.`moredetails`->>'$.MultiCode', i.`moredetails`->>'$.multiCode', '')";

            // The key is VIdx, or "VIdx✰VCode" when a code is present and the row is multi-code or
            // the code is in a purchased code list. This is the same shape variantIdFlat produces,
            // so purchases and returns of one unit group under one key. Example: VIdx 2, VCode
            // 'A1', MultiCode 'true' gives '2✰A1'.
            string variantIdMainExpr =
                "CASE WHEN NOT JSON_VALID(i.`moredetails`) OR " + vidxMainRaw + " IN ('','0') THEN '' WHEN " + vcodeMainRaw + " != '' AND (" + multiCodeMainRaw + " IN ('true','1') OR " + PurchasedImeiExists(vcodeMainRaw) + ") THEN CONCAT(" + vidxMainRaw + ", '✰', " + vcodeMainRaw + ") ELSE " + vidxMainRaw + " END";

            const string vidxMainNum = "CAST(CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VIdx', i.`moredetails`->>'$.vIdx', '0') ELSE '0' END AS UNSIGNED)";
            const string vcodeMain = "CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VCode', i.`moredetails`->>'$.vCode', '') ELSE '' END";

            // Base units including free goods; Convert defaults to '1'. Example: Qty 2 × 12 plus
            // free 1 × 1 gives 25. ABS lets the value be compared with a variant quantity.
            const string bundleExpr = "ABS((i.`Qty` * CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfMain.Convert','1') ELSE '1' END) + (i.`free` * CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfFree.Convert','1') ELSE '1' END))";
            const string vbundleExpr = "ABS(CASE WHEN vvar.`ListCode` IS NOT NULL THEN 1 ELSE COALESCE(vvar.`Qty`, 0) END)";
            const string negVbundleExpr = "-ABS(CASE WHEN vvar.`ListCode` IS NOT NULL THEN 1 ELSE COALESCE(vvar.`Qty`, 0) END)";

            // With a VIdx the return joins only the variant with the same idx and code. Otherwise
            // it joins variants whose quantity equals the return's absolute base quantity, where a
            // listed code counts as 1. Example: a 3-unit return without VIdx joins variant rows
            // with Qty 3.
            string variantJoinBundle = $"IF({vidxMainNum} != 0, ({vidxMainNum} = vvar.`idx` AND {Cu(vcodeMain)} = {Cu("COALESCE(vvar.`VariantCode`, COALESCE(vvar.`ListCode`, ''))")}), {bundleExpr} = {vbundleExpr})";

            // An inventory return row that has already been booked back as a PurchaseReturn (matched by invoice) does not count.
            string purchaseReturnAlreadyReturned = "NOT EXISTS (SELECT 1 FROM `itemvariant` vpr WHERE " +
                Cu("vpr.`refno`") + " = " + Cu("i.`uid`") + " AND " + Cu("vpr.`mode`") + " = 'PurchaseReturn' AND (" +
                Cu("CASE WHEN JSON_VALID(vpr.`moredetails`) THEN COALESCE(vpr.`moredetails`->>'$.invId','') ELSE '' END") + " = " + Cu("i.`InvNo`") +
                " OR " + Cu("CASE WHEN JSON_VALID(vpr.`moredetails`) THEN COALESCE(vpr.`moredetails`->>'$.invId','') ELSE '' END") + " = " + Cu("CAST(i.`InvId` AS CHAR)") + "))";

            const string locidFlat = "CASE WHEN NOT JSON_VALID(`moredetails`) OR COALESCE(`moredetails`->>'$.LocationId','') = '' THEN '' WHEN `moredetails`->>'$.LocationId' LIKE 'LC_%' THEN `moredetails`->>'$.LocationId' ELSE CONCAT('LC_', `moredetails`->>'$.LocationId') END";
            const string batchNoFlat = "CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.Batch.BatchNo','') ELSE '' END";

            const string vidxFlat0 = "CASE WHEN JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.VIdx','0') NOT IN ('','0') THEN `moredetails`->>'$.VIdx' ELSE '' END";

            const string variantIdItemvariant = "COALESCE(CASE WHEN vvar.`ListCode` IS NOT NULL THEN CONCAT(vvar.`idx`, '✰', vvar.`ListCode`) ELSE CAST(vvar.`idx` AS CHAR) END, '')";

            string variantIdFlat = "COALESCE(CASE WHEN vvar.`ListCode` IS NOT NULL THEN CONCAT(vvar.`idx`, '✰', vvar.`ListCode`) WHEN COALESCE(vvar.`VariantCode`, '') != '' AND (COALESCE(vvar.`MultiCode`, FALSE) OR " + PurchasedImeiExists("vvar.`VariantCode`") + ") THEN CONCAT(vvar.`idx`, '✰', vvar.`VariantCode`) ELSE CAST(vvar.`idx` AS CHAR) END, '')";

            // Only MultiCode 'true' adds a code here. A listed code wins over the line's own
            // VCode.
            const string variantIdSales = "CASE WHEN NOT JSON_VALID(si.`moredetails`) OR COALESCE(si.`moredetails`->>'$.VIdx','0') IN ('','0') THEN '' WHEN COALESCE(si.`moredetails`->>'$.MultiCode','') = 'true' AND vc.`VCode` IS NOT NULL THEN CONCAT(si.`moredetails`->>'$.VIdx', '✰', vc.`VCode`) WHEN COALESCE(si.`moredetails`->>'$.MultiCode','') = 'true' THEN CONCAT(si.`moredetails`->>'$.VIdx', '✰', COALESCE(si.`moredetails`->>'$.VCode','')) ELSE si.`moredetails`->>'$.VIdx' END";
            const string variantIdSalesFlat = "CASE WHEN NOT JSON_VALID(oi.`moredetails`) OR COALESCE(oi.`moredetails`->>'$.VIdx','0') IN ('','0') THEN '' WHEN COALESCE(oi.`moredetails`->>'$.MultiCode','') = 'true' AND vc.`VCode` IS NOT NULL THEN CONCAT(oi.`moredetails`->>'$.VIdx', '✰', vc.`VCode`) WHEN COALESCE(oi.`moredetails`->>'$.MultiCode','') = 'true' THEN CONCAT(oi.`moredetails`->>'$.VIdx', '✰', COALESCE(oi.`moredetails`->>'$.VCode','')) ELSE oi.`moredetails`->>'$.VIdx' END";

            const string locIdSales = "CASE WHEN JSON_VALID(si.`moredetails`) AND COALESCE(si.`moredetails`->>'$.LocationId','') != '' THEN CONCAT('LC_', si.`moredetails`->>'$.LocationId') ELSE '' END";
            const string locrefLocIdOrderFlat = "CASE WHEN JSON_VALID(oi.`moredetails`) AND COALESCE(oi.`moredetails`->>'$.LocationId','') != '' THEN CONCAT('LC_', oi.`moredetails`->>'$.LocationId') ELSE '' END";
            const string batchNoSales = "CASE WHEN JSON_VALID(si.`moredetails`) THEN COALESCE(si.`moredetails`->>'$.Batch.BatchNo','') ELSE '' END";
            const string batchNoOrder = "CASE WHEN JSON_VALID(oi.`moredetails`) THEN COALESCE(oi.`moredetails`->>'$.Batch.BatchNo','') ELSE '' END";
            const string vidxFlat = "CASE WHEN JSON_VALID(si.`moredetails`) AND COALESCE(si.`moredetails`->>'$.VIdx','0') NOT IN ('','0') THEN si.`moredetails`->>'$.VIdx' ELSE '' END";
            const string locIdSalesFlat = "CASE WHEN JSON_VALID(si.`moredetails`) AND COALESCE(si.`moredetails`->>'$.LocationId','') != '' THEN CONCAT('LC_', si.`moredetails`->>'$.LocationId') ELSE '' END";

            // StockVariantId is preferred over VIdx; a VIdx of '0' counts as none.
            const string instockVariantIdExpr =
                $"CASE WHEN COALESCE(instock.`StockVariantId`,'') != '' THEN instock.`StockVariantId` WHEN COALESCE(instock.`VIdx`,'0') NOT IN ('','0') THEN instock.`VIdx` ELSE '' END";
            // The entry's own LocationId is used when set; otherwise the sale line's location.
            string instockLocIdExpr = $"CASE WHEN COALESCE(instock.`LocationId`,'') != '' THEN {NormalizedLocId("instock.`LocationId`")} " + $"ELSE {locIdSalesFlat} END";
            const string instockPresent = "JSON_VALID(si.`moredetails`) AND JSON_LENGTH(si.`moredetails`->'$.InStock') > 0";
            const string invBagColumns = "ingredient_id VARCHAR(100) PATH '$.ingredient_id', ingredient_qty DECIMAL(18,4) PATH '$.ingredient_qty', " +
                "LocationId VARCHAR(100) PATH '$.LocationId', VIdx VARCHAR(20) PATH '$.VIdx', VCode VARCHAR(100) PATH '$.VCode', " +
                "VName VARCHAR(200) PATH '$.VName', StockVariantId VARCHAR(100) PATH '$.StockVariantId'";
            const string instockTable = "JOIN JSON_TABLE( CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails` ELSE '[]' END, '$.InStock[*]' COLUMNS (" + invBagColumns + ")) AS instock";

            // The empty key goes through Cu like every other key column, so UNION branches and
            // GROUP BY treat '' alike.
            string emptyCol = Cu("''");

            const string invIdExpr = "CASE WHEN JSON_VALID(v.`moredetails`) THEN COALESCE(v.`moredetails`->>'$.invId','') ELSE '' END";
            // An itemvariant row belongs to an inventory row when its invId equals either InvNo or
            // InvId as text.
            string invIdMatch = $"({Cu(invIdExpr)} = {Cu("i.`InvNo`")} OR {Cu(invIdExpr)} = {Cu("CAST(i.`InvId` AS CHAR)")})";
            const string sliceIdExpr = "CASE WHEN JSON_VALID(v.`moredetails`) THEN v.`moredetails`->>'$.SliceId' ELSE NULL END";
            // Variant rows without a SliceId match any batch. With one, it must equal the
            // inventory row's Batch.BatchId.
            string sliceMatch = $"(({sliceIdExpr}) IS NULL OR {Cu(sliceIdExpr)} = {Cu("CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.Batch.BatchId','') ELSE '' END")})";
            const string qtyMainExpr = "((i.`Qty` * CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfMain.Convert','1') ELSE '1' END) + (i.`free` * CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.UnitOfFree.Convert','1') ELSE '1' END))";
            const string negativeAdjustment = "i.`Mode` = 'StockAdjustment' AND i.`Qty` < 0";
            const string negativeVariantAdjustment = "i.`Mode` = 'StockAdjustment' AND (i.`Qty` < 0 OR vvar.`Qty` < 0)";
            // NESTED PATH yields one vvar row per CodeList entry, each worth one unit. A variant
            // without codes yields one row with ListCode NULL, and its Qty applies.
            const string variantQtyExpr = "(CASE WHEN vvar.`ListCode` IS NOT NULL THEN 1 ELSE vvar.`Qty` END)";
            const string stockByGrnExclude = " AND NOT (JSON_VALID(i.`moredetails`) AND COALESCE(i.`moredetails`->>'$.StockByGrn','') = 'true') ";
            const string variantsTable = "JSON_TABLE( CASE WHEN JSON_VALID(v.`moredetails`) THEN v.`moredetails` ELSE '[]' END, '$.Variants[*]' COLUMNS ( Qty DECIMAL(18,4) PATH '$.Qty', idx INT PATH '$.idx', VariantCode VARCHAR(200) PATH '$.Code', MultiCode BOOLEAN PATH '$.MultiCode', NESTED PATH '$.CodeList[*]' COLUMNS ( ListCode VARCHAR(200) PATH '$.Code' ) ) ) AS vvar";

            const string refNotDeletedSi = " AND COALESCE(si.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(si.`Ref`,'') NOT IN ('delete','delete1') ";
            const string salesBundleFactor = "(CASE WHEN JSON_VALID(si.`moredetails`) THEN COALESCE(si.`moredetails`->>'$.Bundle','1') ELSE '1' END)";
            const string salesMultiPick = "JSON_VALID(si.`moredetails`) AND COALESCE(si.`moredetails`->>'$.MultiCode','') = 'true' AND vc.`VCode` IS NOT NULL";
            const string salesVCodeJoin = "LEFT JOIN JSON_TABLE(CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails` ELSE '[]' END, '$.VCodeList[*]' COLUMNS(`VCode` VARCHAR(200) PATH '$')) AS vc ON TRUE";
            const string porcExpr = "(CASE WHEN JSON_VALID(si.`moredetails`) THEN COALESCE(si.`moredetails`->>'$.porc','') ELSE '' END)";
            // An open order is one that is not deleted, not converted by type or status, with
            // refinvoice empty or 'Edit'.
            const string orderOpenOi = " AND COALESCE(oi.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(oi.`invoicetype`,'') NOT IN ('Converted','ConvertedSales') AND (COALESCE(oi.`refinvoice`,'') = '' OR oi.`refinvoice` = 'Edit') AND (CASE WHEN JSON_VALID(oi.`moredetails`) THEN COALESCE(oi.`moredetails`->>'$.Status','') ELSE '' END) != 'Converted' ";

            // Takes only inventory rows with no matching itemvariant row (v.`id` IS NULL). Rows
            // that have one are counted per variant by sectionMainInQtyVariant, so nothing is
            // counted twice. A negative StockAdjustment becomes a positive StockOut.
            string sectionMainInQty = $"SELECT {Cu("i.`uid`")} AS 'UID', {Cu(locidMain)} AS 'LocId', {Cu(batchNoMain)} AS 'BatchNo', {Cu(vidxMain)} AS 'VariantId', CASE WHEN {negativeAdjustment} THEN 0 ELSE {qtyMainExpr} END AS 'StockIn', CASE WHEN {negativeAdjustment} THEN -{qtyMainExpr} ELSE 0 END AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `inventory` i LEFT OUTER JOIN `itemvariant` v ON {Cu("i.`uid`")} = {Cu("v.`refno`")} AND {Cu("v.`mode`")} = 'inventory' AND {invIdMatch} WHERE i.`Ref` != 'Disable' AND i.`Mode` != 'Damage' AND COALESCE(i.`Mode`,'') != 'Return' AND v.`id` IS NULL {stockByGrnExclude} {b} ";

            // Return rows add their converted quantity, as stored, to StockIn.
            string sectionMainOutQty = $"SELECT {Cu("i.`uid`")} AS 'UID', {Cu(locidMain)} AS 'LocId', {Cu(batchNoMain)} AS 'BatchNo', {Cu(variantIdMainExpr)} AS 'VariantId', {qtyMainExpr} AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `inventory` i WHERE i.`Ref` != 'Disable' AND i.`Mode` = 'Return' AND {purchaseReturnAlreadyReturned} {b} ";

            // Each variant unit of a booked PurchaseReturn lowers StockIn by its quantity, or by 1
            // per listed code.
            string sectionMainOutQtyVariant = $"SELECT {Cu("i.`uid`")} AS `UID`, {Cu(locidMain)} AS `LocId`, {Cu(batchNoMain)} AS `BatchNo`, {Cu(variantIdFlat)} AS `VariantId`, {negVbundleExpr} AS `StockIn`, 0 AS `StockOut`, 0 AS `StockInHold`, 0 AS `StockOutHold` FROM `itemvariant` v JOIN {variantsTable} " +
                $"INNER JOIN `inventory` i ON {Cu("v.`mode`")} = 'PurchaseReturn' AND {Cu("i.`uid`")} = {Cu("v.`refno`")} AND {invIdMatch} AND " +
                $"i.`Ref` != 'Disable' AND i.`Mode` = 'Return' AND {variantJoinBundle} " +
                $"WHERE v.`id` IS NOT NULL {b}";

            // Only receipts flagged GrnStockIn 'true' and not Disabled count; the batch comes from
            // GrnBatchNo, and there is no variant.
            string sectionGoodsReceiptStockIn = $"SELECT {Cu("`uid`")} AS 'UID', {Cu(locidFlat)} AS 'LocId', {Cu("CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.GrnBatchNo','') ELSE '' END")} AS 'BatchNo', {emptyCol} AS 'VariantId', `Qty` AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `goodsreceipt` WHERE JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.GrnStockIn','') = 'true' AND COALESCE(`moredetails`->>'$.Status','') != 'Disabled' {b} ";

            string sectionDamageOut = $"SELECT {Cu("`uid`")} AS 'UID', {Cu(locidFlat)} AS 'LocId', {Cu(batchNoFlat)} AS 'BatchNo', {Cu(vidxFlat0)} AS 'VariantId', 0 AS 'StockIn', (((`Qty` * CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.UnitOfMain.Convert','1') ELSE '1' END) + (`free` * CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.UnitOfFree.Convert','1') ELSE '1' END)) * -1) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `inventory` i WHERE `Ref` != 'Disable' AND `Mode` = 'Damage' {b} ";

            // When the inventory row has a VIdx, only the variant with that idx and code joins;
            // otherwise every variant of the row does. An adjustment counts as StockOut if either
            // the inventory Qty or the variant Qty is negative.
            string sectionMainInQtyVariant = $"SELECT {Cu("i.`uid`")} AS `UID`, {Cu(locidMain)} AS `LocId`, {Cu(batchNoMain)} AS `BatchNo`, {Cu(variantIdItemvariant)} AS `VariantId`, CASE WHEN {negativeVariantAdjustment} THEN 0 ELSE {variantQtyExpr} END AS `StockIn`, CASE WHEN {negativeVariantAdjustment} THEN -{variantQtyExpr} ELSE 0 END AS `StockOut`, 0 AS `StockInHold`, 0 AS `StockOutHold` FROM `itemvariant` v JOIN {variantsTable} " +
                $"INNER JOIN `inventory` i ON {Cu("v.`mode`")} = 'inventory' AND {Cu("i.`uid`")} = {Cu("v.`refno`")} AND {invIdMatch} AND {sliceMatch} AND " +
                $"IF(CAST(CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VIdx','0') ELSE '0' END AS UNSIGNED) != 0, (" +
                $"CAST(CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VIdx','0') ELSE '0' END AS UNSIGNED) = vvar.`idx` AND {Cu("CASE WHEN JSON_VALID(i.`moredetails`) THEN COALESCE(i.`moredetails`->>'$.VCode','') ELSE '' END")} = {Cu("COALESCE(vvar.`VariantCode`,'')")}), 1 = 1 ) " +
                $"WHERE i.`Ref` != 'Disable' AND i.`Mode` != 'Damage' AND COALESCE(i.`Mode`,'') != 'Return' AND v.`id` IS NOT NULL {stockByGrnExclude} {b}";

            // Variant rows whose inventory row is gone still produce an (empty) key.
            string sectionVariantWithoutInventory = $"SELECT {Cu("v.`refno`")} AS `UID`, {emptyCol} AS `LocId`, {emptyCol} AS `BatchNo`, {Cu(variantIdItemvariant)} AS `VariantId`, 0 AS `StockIn`, 0 AS `StockOut`, 0 AS `StockInHold`, 0 AS `StockOutHold` FROM `itemvariant` v JOIN {variantsTable} WHERE v.`mode` = 'inventory' AND v.`id` IS NOT NULL AND NOT EXISTS (SELECT 1 FROM `inventory` i WHERE {Cu("i.`uid`")} = {Cu("v.`refno`")} AND {invIdMatch} AND i.`Ref` != 'Disable' AND i.`Mode` != 'Damage')";

            // Purchase orders that are not Disabled or Converted count only as incoming hold, with
            // no location, batch or variant.
            string sectionLpoInHold = $"SELECT {Cu("`uid`")} AS 'UID', {emptyCol} AS 'LocId', {emptyCol} AS 'BatchNo', {emptyCol} AS 'VariantId', 0 AS 'StockIn', 0 AS 'StockOut', `Qty` AS 'StockInHold', 0 AS 'StockOutHold' FROM `lpo` WHERE (CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.Status', '') ELSE '' END) NOT IN ('Disabled', 'Converted') {b}";

            // With MultiCode and a VCodeList there is one row per listed code, each worth Bundle ×
            // factor with Qty ignored. Without codes, the LEFT JOIN ... ON TRUE keeps a single row
            // with vc.`VCode` NULL, and Qty × Bundle × factor applies. Example: Qty 3 with 3
            // codes, Bundle 1, factor 1 gives three rows of 1.
            string sectionSale = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSales)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(variantIdSales)} AS `VariantId`, 0 AS 'StockIn', CASE WHEN {salesMultiPick} THEN (si.`Bundle` * {salesBundleFactor}) ELSE (si.`Qty` * si.`Bundle` * {salesBundleFactor}) END AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si {salesVCodeJoin} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` != 'Return' AND {porcExpr} != 'Rental' {refNotDeletedSi} {a} ";

            string sectionSalesReturn = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSales)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(variantIdSales)} AS `VariantId`, CASE WHEN {salesMultiPick} THEN (si.`Bundle` * {salesBundleFactor}) ELSE (si.`Qty` * si.`Bundle` * {salesBundleFactor} * -1) END AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si {salesVCodeJoin} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` = 'Return' AND {porcExpr} != 'Rental' {refNotDeletedSi} {a} ";

            // A rental holds stock out until its RentalReturned flag is 'true'.
            string sectionRentalOutHold = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSales)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(variantIdSales)} AS `VariantId`, 0 AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', CASE WHEN {salesMultiPick} THEN (si.`Bundle` * {salesBundleFactor}) ELSE (si.`Qty` * si.`Bundle` * {salesBundleFactor}) END AS 'StockOutHold' FROM `sales_items` si {salesVCodeJoin} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` != 'Return' AND {porcExpr} = 'Rental' AND (CASE WHEN JSON_VALID(si.`moredetails`) THEN COALESCE(si.`moredetails`->>'$.RentalReturned','false') ELSE 'false' END) != 'true' {refNotDeletedSi} {a} ";

            string sectionRentalReturnInHold = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSales)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(variantIdSales)} AS `VariantId`, 0 AS 'StockIn', 0 AS 'StockOut', CASE WHEN {salesMultiPick} THEN (si.`Bundle` * {salesBundleFactor}) ELSE (si.`Qty` * si.`Bundle` * {salesBundleFactor} * -1) END AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si {salesVCodeJoin} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` = 'Return' AND {porcExpr} = 'Rental' {refNotDeletedSi} {a} ";

            // Each InStock entry consumes ingredient_qty of its ingredient per sold unit. Example:
            // Qty 2, Bundle 1, factor 1, ingredient_qty 0.5 gives StockOut 1.
            string sectionSalesInvBagOut = $"SELECT {Cu("instock.`ingredient_id`")} AS 'UID', {Cu(instockLocIdExpr)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(instockVariantIdExpr)} AS 'VariantId', 0 AS 'StockIn', (si.`Qty` * si.`Bundle` * {salesBundleFactor} * instock.`ingredient_qty`) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si {instockTable} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` != 'Return' AND {instockPresent} {refNotDeletedSi} {a}";

            string sectionSalesReturnInvBagIn = $"SELECT {Cu("instock.`ingredient_id`")} AS 'UID', {Cu(instockLocIdExpr)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(instockVariantIdExpr)} AS 'VariantId', (si.`Qty` * si.`Bundle` * {salesBundleFactor} * instock.`ingredient_qty` * -1) AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si {instockTable} WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` = 'Return' AND {instockPresent} {refNotDeletedSi} {a}";

            // Sale lines carrying InStock add the sold item back as StockIn. This balances its
            // StockOut from sectionSale, so only the ingredients drop. Example: Qty 2, Bundle 1,
            // factor 1 gives +2 here and 2 out in sectionSale, a net 0 for the item.
            string sectionSalesProducedIn = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSalesFlat)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(vidxFlat)} AS 'VariantId', (si.`Qty` * si.`Bundle` * {salesBundleFactor}) AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` != 'Return' AND {instockPresent} {refNotDeletedSi} {a}";

            string sectionSalesReturnProducedOut = $"SELECT {Cu("si.`ItemID`")} AS 'UID', {Cu(locIdSalesFlat)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(vidxFlat)} AS 'VariantId', 0 AS 'StockIn', (si.`Qty` * si.`Bundle` * {salesBundleFactor} * -1) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `sales_items` si WHERE si.`BillStatus` != 'Disable' AND si.`invoicetype` = 'Return' AND {instockPresent} {refNotDeletedSi} {a}";

            // Open orders only reserve stock through StockOutHold and never touch StockIn or
            // StockOut.
            string sectionOrderOutHoldQty = $"SELECT {Cu("oi.`ItemID`")} AS 'UID', {Cu(locrefLocIdOrderFlat)} AS 'LocId', {Cu(batchNoOrder)} AS 'BatchNo', {Cu(variantIdSalesFlat)} AS `VariantId`, 0 AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', " +
                "CASE WHEN JSON_VALID(oi.`moredetails`) AND COALESCE(oi.`moredetails`->>'$.MultiCode','') = 'true' AND vc.`VCode` IS NOT NULL THEN (oi.`Bundle` * (CASE WHEN JSON_VALID(oi.`moredetails`) THEN COALESCE(oi.`moredetails`->>'$.Bundle','1') ELSE '1' END)) ELSE (oi.`Qty` * oi.`Bundle` * (CASE WHEN JSON_VALID(oi.`moredetails`) THEN COALESCE(oi.`moredetails`->>'$.Bundle','1') ELSE '1' END)) END AS 'StockOutHold' " +
                $"FROM `orders` oi LEFT JOIN JSON_TABLE(CASE WHEN JSON_VALID(oi.`moredetails`) THEN oi.`moredetails` ELSE '[]' END, '$.VCodeList[*]' COLUMNS(`VCode` VARCHAR(200) PATH '$')) AS vc ON TRUE WHERE oi.`BillStatus` != 'Disable' {orderOpenOi} {a}";

            string sectionOrderInvBagOut = $"SELECT {Cu("instock.`ingredient_id`")} AS 'UID', {Cu(instockLocIdExpr)} AS 'LocId', {Cu(batchNoSales)} AS 'BatchNo', {Cu(instockVariantIdExpr)} AS 'VariantId', 0 AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', (si.`Qty` * si.`Bundle` * {salesBundleFactor} * instock.`ingredient_qty`) AS 'StockOutHold' FROM `orders` si {instockTable} WHERE si.`BillStatus` != 'Disable' AND {instockPresent} AND COALESCE(si.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(si.`invoicetype`,'') NOT IN ('Converted','ConvertedSales') AND (COALESCE(si.`refinvoice`,'') = '' OR si.`refinvoice` = 'Edit') AND (CASE WHEN JSON_VALID(si.`moredetails`) THEN COALESCE(si.`moredetails`->>'$.Status','') ELSE '' END) != 'Converted' {a}";

            // An empty or missing UoM.Conv counts as 1.
            const string transferQtyExpr = "(`quantity` * CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(NULLIF(`moredetails`->>'$.UoM.Conv',''), 1) ELSE 1 END)";
            const string transferVIdx = "COALESCE(st.`moredetails`->>'$.VIdx','')";
            const string transferVCode = "COALESCE(st.`moredetails`->>'$.VCode','')";
            const string transferMultiCode = "COALESCE(st.`moredetails`->>'$.VMultiCode','')";
            const string transferBatchNo = "CASE WHEN JSON_VALID(st.`moredetails`) THEN COALESCE(st.`moredetails`->>'$.Batch.BatchNo','') ELSE '' END";
            string transferImeiExists = $"EXISTS (SELECT 1 FROM `itemvariant` pimei WHERE {Cu("pimei.`refno`")} = {Cu("st.`uid`")} AND pimei.`mode` = 'inventory' " +
                $"AND JSON_VALID(pimei.`moredetails`) AND JSON_SEARCH(pimei.`moredetails`, 'one', {transferVCode}, NULL, '$.Variants[*].CodeList[*].Code') IS NOT NULL)";
            string transferVariantId = "CASE WHEN NOT JSON_VALID(st.`moredetails`) OR " + transferVIdx + " IN ('','0') THEN '' WHEN " + transferVCode + " != '' AND (" + transferMultiCode + " IN ('true','1') OR " + transferImeiExists + ") THEN CONCAT(" + transferVIdx + ", '✰', " + transferVCode + ") ELSE " + transferVIdx + " END";

            // Paired with sectionStockTransferMeta, which applies the opposite direction at the
            // moredetails LocId. This branch covers only rows with empty locref, at loc_id, where
            // 'main' or empty means the '' location. Example: an 'In' of 5 from main to LocId 3
            // gives +5 StockIn at 'LC_3' and 5 StockOut at ''.
            string sectionStockTransferIn = $"SELECT {Cu("st.`uid`")} AS 'UID', {Cu("IF(COALESCE(st.`loc_id`,'') IN ('','main'), '', CONCAT('LC_',st.`loc_id`))")} AS 'LocId', {Cu(transferBatchNo)} AS 'BatchNo', {Cu(transferVariantId)} AS 'VariantId', IF(st.`inout` = 'Out', {transferQtyExpr}, 0 ) AS 'StockIn', IF(st.`inout` = 'In', {transferQtyExpr}, 0 ) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `stocktransfer` st WHERE st.`status` != 'Disabled' AND st.`locref` = '' {c}";

            string sectionStockTransferMeta = $"SELECT {Cu("st.`uid`")} AS 'UID', {Cu("CASE WHEN JSON_VALID(st.`moredetails`) AND COALESCE(st.`moredetails`->>'$.LocId','') != '' THEN CONCAT('LC_',st.`moredetails`->>'$.LocId') ELSE '' END")} AS 'LocId', {Cu(transferBatchNo)} AS 'BatchNo', {Cu(transferVariantId)} AS 'VariantId', IF(st.`inout` = 'In', {transferQtyExpr}, 0 ) AS 'StockIn', IF(st.`inout` = 'Out', {transferQtyExpr}, 0 ) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `stocktransfer` st WHERE st.`status` != 'Disabled' {c}";

            string preLocIdExpr = NormalizedLocId("CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails`->>'$.LocationId' ELSE NULL END");
            string preVariantIdExpr = StockVariantIdOrVIdx("CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails`->>'$.StockVariantId' ELSE NULL END", "CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails`->>'$.VIdx' ELSE NULL END");
            string pendingPost = PelbeVanItemHelper.PendingPostProductionExcludeSql("si.`moredetails`");
            // A positive TinyPackCount replaces QuantityPre; "+ 0" makes the JSON text numeric.
            const string preStockInExpr = "CASE WHEN JSON_VALID(si.`moredetails`) AND COALESCE(si.`moredetails`->>'$.TinyPackCount', 0) + 0 > 0 THEN (si.`moredetails`->>'$.TinyPackCount') + 0 ELSE si.`QuantityPre` END";

            string sectionPreInQty = $"SELECT {Cu("`ItemIDPre`")} AS 'UID', {Cu(preLocIdExpr)} AS 'LocId', {Cu("CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(`moredetails`->>'$.BatchNo','') ELSE '' END")} AS 'BatchNo', {Cu(preVariantIdExpr)} AS 'VariantId', {preStockInExpr} AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `preproduction` si " +
 $" WHERE si.`status`!='Disable' {pendingPost} {d}";

            string prePrdLocIdExpr = NormalizedLocId("prePrd.`LocationId`");
            string prePrdVariantIdExpr = StockVariantIdOrVIdx("prePrd.`StockVariantId`", "prePrd.`VIdx`");

            // Ingredient use is QuantityPre times the per-unit qty of each prePrd entry, with no
            // batch.
            string sectionPreOutIngredient = $"SELECT {Cu("prePrd.`uid`")} AS 'UID', {Cu(prePrdLocIdExpr)} AS 'LocId', {emptyCol} AS 'BatchNo', {Cu(prePrdVariantIdExpr)} AS 'VariantId', 0 AS 'StockIn', (si.`QuantityPre` * prePrd.`qty`) AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `preproduction` si " +
$"JOIN JSON_TABLE( CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails` ELSE '[]' END, '$.prePrd[*]' COLUMNS (uid VARCHAR(100) PATH '$.uid', qty DECIMAL(18,4) PATH '$.qty', LocationId VARCHAR(100) PATH '$.LocationId', VIdx VARCHAR(20) PATH '$.VIdx', StockVariantId VARCHAR(100) PATH '$.StockVariantId' ) ) AS prePrd " +
$" WHERE si.`status`!='Disable' {pendingPost} {d}";

            string sectionPreByProductIn = $"SELECT {Cu("ByPrd.`uid`")} AS 'UID', {emptyCol} AS 'LocId', {emptyCol} AS 'BatchNo', {emptyCol} AS 'VariantId', (si.`QuantityPre` * ByPrd.`qty`) AS 'StockIn', 0 AS 'StockOut', 0 AS 'StockInHold', 0 AS 'StockOutHold' FROM `preproduction` si " +
$"JOIN JSON_TABLE( CASE WHEN JSON_VALID(si.`moredetails`) THEN si.`moredetails` ELSE '[]' END, '$.ByPrd[*]' COLUMNS (uid VARCHAR(100) PATH '$.uid', qty DECIMAL(18,4) PATH '$.qty' ) ) AS ByPrd " +
$" WHERE si.`status`!='Disable' {pendingPost} {d}";

            if (withSource)
            {
                // Only StockIn and StockOut are summed in this form, so the hold-only branches and
                // sectionVariantWithoutInventory are left out.
                string src = $"{T(sectionMainInQty, "CASE WHEN i.`Mode` = 'StockAdjustment' THEN 'StockAdjustment' WHEN i.`Mode` = 'OpeningStock' OR COALESCE(i.`SupplierId`,'') = 'OP_1' THEN 'OpeningStock' ELSE 'Purchase' END")} UNION ALL " +
                          $"{T(sectionMainInQtyVariant, "CASE WHEN i.`Mode` = 'StockAdjustment' THEN 'StockAdjustment' WHEN i.`Mode` = 'OpeningStock' OR COALESCE(i.`SupplierId`,'') = 'OP_1' THEN 'OpeningStock' ELSE 'Purchase' END")} UNION ALL " +
                          T(sectionMainOutQty, "'PurchaseReturn'") + " UNION ALL " +
                          T(sectionMainOutQtyVariant, "'PurchaseReturn'") + " UNION ALL " +
                          T(sectionGoodsReceiptStockIn, "'GoodsReceipt'") + " UNION ALL " +
                          T(sectionDamageOut, "'Damage'") + " UNION ALL " +
                          T(sectionSale, "'Sale'") + " UNION ALL " +
                          T(sectionSalesReturn, "'SalesReturn'") + " UNION ALL " +
                          T(sectionSalesInvBagOut, "'Sale'") + " UNION ALL " +
                          T(sectionSalesReturnInvBagIn, "'SalesReturn'") + " UNION ALL " +
                          T(sectionSalesProducedIn, "'Production'") + " UNION ALL " +
                          T(sectionSalesReturnProducedOut, "'Production'") + " UNION ALL " +
                          T(sectionStockTransferIn, "'StockTransfer'") + " UNION ALL " +
                          T(sectionStockTransferMeta, "'StockTransfer'") + " UNION ALL " +
                          T(sectionPreInQty, "'Production'") + " UNION ALL " +
                          T(sectionPreOutIngredient, "'Production'") + " UNION ALL " +
                          T(sectionPreByProductIn, "'Production'") + " ";

                // Src is in the GROUP BY, so each key yields one row per source.
                return
                    $"SELECT COALESCE(`UID`,'') AS `UID`, COALESCE(`LocId`,'') AS `LocId`, " +
                    $"COALESCE(`BatchNo`,'') AS `BatchNo`, COALESCE(`VariantId`,'') AS `VariantId`, `Src`, " +
                    $"COALESCE(SUM(`StockIn`),0) AS `StockIn`, COALESCE(SUM(`StockOut`),0) AS `StockOut` FROM ({src}) x " +
                    $"GROUP BY COALESCE(x.`UID`,''), COALESCE(x.`LocId`,''), COALESCE(x.`BatchNo`,''), COALESCE(x.`VariantId`,''), x.`Src`";
            }

            // UNION ALL keeps identical rows from different branches or lines. UNION would drop
            // them, for example two equal sale lines, and undercount.
            string allSections = $"{sectionMainInQty} UNION ALL {sectionMainOutQty} UNION ALL {sectionMainOutQtyVariant} UNION ALL {sectionGoodsReceiptStockIn} UNION ALL {sectionDamageOut} UNION ALL {sectionMainInQtyVariant} UNION ALL {sectionVariantWithoutInventory} UNION ALL {sectionLpoInHold} UNION ALL {sectionSale} UNION ALL {sectionSalesReturn} UNION ALL {sectionRentalOutHold} UNION ALL {sectionRentalReturnInHold} UNION ALL {sectionSalesInvBagOut} UNION ALL {sectionSalesReturnInvBagIn} UNION ALL {sectionSalesProducedIn} UNION ALL {sectionSalesReturnProducedOut} UNION ALL {sectionOrderOutHoldQty} UNION ALL {sectionOrderInvBagOut} UNION ALL {sectionStockTransferIn} UNION ALL {sectionStockTransferMeta} UNION ALL {sectionPreInQty} UNION ALL {sectionPreOutIngredient}  UNION ALL {sectionPreByProductIn} ";

            // last_updated is fixed when the text is built, from the local clock, and is the same
            // for every row. Grouping on COALESCE merges NULL and '' keys.
            string query = $"SELECT COALESCE(`UID`,'') AS `UID`, COALESCE(`LocId`,'') AS `LocId`, COALESCE(`BatchNo`,'') AS `BatchNo`, COALESCE(`VariantId`,'') AS `VariantId`,  COALESCE(SUM(`StockIn`),0) AS 'StockIn', COALESCE(SUM(`StockOut`),0) AS 'StockOut', COALESCE(SUM(`StockInHold`),0) AS 'StockInHold', COALESCE(SUM(`StockOutHold`),0) AS 'StockOutHold', '{PelbeVanHelper1.TimeToEpoch(DateTime.Now).ToString()}' AS 'last_updated' " +
 $"FROM ({allSections}) x " +
 $"GROUP BY COALESCE(x.`UID`,''), COALESCE(x.`LocId`,''), COALESCE(x.`BatchNo`,''), COALESCE(x.`VariantId`,'')";
            return query;
        }

        /// <summary>
        /// Builds the ledger rows for a virtual tax account from sales and purchase invoices whose
        /// per-item rate equals IsVirtualValue.
        /// </summary>
        List<TBSingle> ArrangeAccountStatementForVirtual(string AccId)
        {
            var AdditionalDate = new List<TBSingle>();

            // A null result yields an empty list.
            AllAccounts _virtualAcc = AccountsModel._allAccList.GetUsersListVirtualAccountById(AccId);
            // Returns before either list is filtered, so an unknown id leaves tbSales and
            // tbPurchases untouched.
            if (_virtualAcc is null)
                return AdditionalDate;

            var TaxType = string.Empty;
            var divisible = 1.00;
            if (!_virtualAcc.IsVirtualInput)
            {
                // Filters tbSales and tbPurchases in place, so anything reading these lists after
                // this call sees only the kept rows. A non-input account keeps ordinary sales and
                // purchase returns. An input account keeps sales returns and ordinary purchases.
                tbSales.SalesData.RemoveAll(x => x.IsReturn);
                tbPurchases.PurchaseData.RemoveAll(x => !x.IsReturn);
            }
            else
            {
                tbSales.SalesData.RemoveAll(x => !x.IsReturn);
                tbPurchases.PurchaseData.RemoveAll(x => x.IsReturn);
            }

            // Only the first matching flag applies. If no flag is set, TaxType stays empty, no
            // rows are added, and the return filtering above has still happened.
            if (_virtualAcc.IsVirtualCGST)
            {
                // TaxAmt is halved for CGST and for SGST, so each posts half. A TaxAmt of 180
                // gives 90 to each. IGST and VAT post the full amount.
                divisible = 2.00;
                TaxType = "CGST";
                foreach (var item in tbSales.SalesData)
                {
                    item.Data.RemoveAll(d => d.CGST != _virtualAcc.IsVirtualValue);
                }
                foreach (var item in tbPurchases.PurchaseData)
                {
                    item.Data.RemoveAll(d => d.CGST != _virtualAcc.IsVirtualValue);
                }
            }
            else if (_virtualAcc.IsVirtualSGST)
            {
                divisible = 2.00;
                TaxType = "SGST";
                foreach (var item in tbSales.SalesData)
                {
                    item.Data.RemoveAll(d => d.SGST != _virtualAcc.IsVirtualValue);
                }
                foreach (var item in tbPurchases.PurchaseData)
                {
                    item.Data.RemoveAll(d => d.SGST != _virtualAcc.IsVirtualValue);
                }
            }
            else if (_virtualAcc.IsVirtualIGST)
            {
                TaxType = "IGST";
                foreach (var item in tbSales.SalesData)
                {
                    item.Data.RemoveAll(d => d.IGST != _virtualAcc.IsVirtualValue);
                }
                foreach (var item in tbPurchases.PurchaseData)
                {
                    item.Data.RemoveAll(d => d.IGST != _virtualAcc.IsVirtualValue);
                }
            }
            else if (_virtualAcc.IsVirtualCess)
            {
                TaxType = "CESS";
                foreach (var item in tbSales.SalesData)
                {
                    item.Data.RemoveAll(d => d.Cess != _virtualAcc.IsVirtualValue);
                }
                foreach (var item in tbPurchases.PurchaseData)
                {
                    item.Data.RemoveAll(d => d.Cess != _virtualAcc.IsVirtualValue);
                }
            }
            else if (_virtualAcc.IsVirtualVAT)
            {
                TaxType = "VAT";
                foreach (var item in tbSales.SalesData)
                {
                    item.Data.RemoveAll(d => d.TaxPer != _virtualAcc.IsVirtualValue);
                }
                foreach (var item in tbPurchases.PurchaseData)
                {
                    item.Data.RemoveAll(d => d.TaxPer != _virtualAcc.IsVirtualValue);
                }
            }

            if (_virtualAcc.IsVirtualCGST || _virtualAcc.IsVirtualSGST || _virtualAcc.IsVirtualIGST || _virtualAcc.IsVirtualVAT)
            {
                // Invoices with zero TaxAmt add no row. Dates before fromDate go to opening and
                // dates inside the range go to Debit or Credit. Dates after toDate add zero
                // everywhere.
                AdditionalDate.AddRange(tbSales.SalesData.Where(x => x.TaxAmt != 0).Select(x => new TBSingle()
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = x.InvoiceType,
                    Additional = x.Additional,
                    table = "sales_items",
                    Name =  x.IsReturn ? $"Input " + TaxType : $"Output " + TaxType,
                    GroupingKey = $"{x._date:yyyyMMdd}:Invoice:{x.InvoiceNo}",
                    opening = x._date < fromDate ? x.TaxAmt * (x.IsReturn ? 1 : -1) / divisible : 0.0,
                    Debit = ((x._date >= fromDate && x._date <= toDate) && x.IsReturn) ? x.TaxAmt / divisible : 0.0,
                    Credit = ((x._date >= fromDate && x._date <= toDate) && !x.IsReturn) ? x.TaxAmt / divisible : 0.0
                }));
            }
            else if (_virtualAcc.IsVirtualCess)
            {
                // Cess amounts are never divided.
                AdditionalDate.AddRange(tbSales.SalesData.Where(x => x.CessAmt != 0).Select(x => new TBSingle()
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = x.InvoiceType,
                    Additional = x.Additional,
                    table = "sales_items",
                    Name = x.IsReturn ? $"Input CESS" : $"Output CESS",
                    GroupingKey = $"{x._date:yyyyMMdd}:Invoice:{x.InvoiceNo}",
                    opening = x._date < fromDate ? x.CessAmt * (x.IsReturn ? 1 : -1) : 0.0,
                    Debit = ((x._date >= fromDate && x._date <= toDate) && x.IsReturn) ? x.CessAmt : 0.0,
                    Credit = ((x._date >= fromDate && x._date <= toDate) && !x.IsReturn) ? x.CessAmt : 0.0
                }));
            }

            if (_virtualAcc.IsVirtualCGST || _virtualAcc.IsVirtualSGST || _virtualAcc.IsVirtualIGST || _virtualAcc.IsVirtualVAT)
            {
                AdditionalDate.AddRange(tbPurchases.PurchaseData.Where(x => x.TaxAmt != 0).Select(x => new TBSingle()
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = x.InvType.ToString(),
                    table = "inventory",
                    Name = x.IsReturn ? $"Output " + TaxType : $"Input " + TaxType,
                    GroupingKey = $"{x._date:yyyyMMdd}:Purchase:{x.InvId}",
                    opening = x._date < fromDate ? x.TaxAmt / divisible : 0.0,
                    Debit = ((x._date >= fromDate && x._date <= toDate) && !x.IsReturn) ? x.TaxAmt / divisible : 0.0,
                    Credit = ((x._date >= fromDate && x._date <= toDate) && x.IsReturn) ? x.TaxAmt * -1 / divisible : 0.0
                }));
            }
            else if (_virtualAcc.IsVirtualCess)
            {
                AdditionalDate.AddRange(tbPurchases.PurchaseData.Where(x => x.TotalCess != 0).Select(x => new TBSingle()
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = x.InvType.ToString(),
                    table = "inventory",
                    Name = x.IsReturn ? $"Output Cess" : $"Input Cess",
                    GroupingKey = $"{x._date:yyyyMMdd}:Purchase:{x.InvId}",
                    opening = x._date < fromDate ? x.TotalCess : 0.0,
                    Debit = ((x._date >= fromDate && x._date <= toDate) && !x.IsReturn) ? x.TotalCess : 0.0,
                    Credit = ((x._date >= fromDate && x._date <= toDate) && x.IsReturn) ? x.TotalCess * -1 : 0.0
                }));
            }

            return AdditionalDate;
        }


        /// <summary>
        /// Adds one trial balance row per account from its opening amount, then an Opening Stock
        /// row, and rebuilds the id index.
        /// </summary>
        void AllAccountsToTrialBalance(DateTime _fromDate, DateTime _toDate)
        {
            var listCopy = AccountsModel._allAccList.SnapshotUsersList();
            // With no accounts, WholeTrialBal gets no rows, not even the Opening Stock row, and
            // _tbIndex keeps its previous contents.
            if (listCopy.Count == 0)
                return;

            foreach (var acc in listCopy)
            {
                WholeTrialBal.Add(new TBSingle()
                {
                    AccID = acc.id,
                    Name = acc.Name ?? "",
                    Address = acc.Address,
                    Mob = acc.MobNo,
                    opening = acc.OpeningDate < _fromDate && _openingPartyFilter(acc.id) ? acc.OpeningAmt : 0.00,
                    Debit = ((acc.OpeningDate >= _fromDate && acc.OpeningDate <= _toDate) && acc.OpeningAmt > 0.00) ? acc.OpeningAmt : 0.00,
                    Credit = ((acc.OpeningDate >= _fromDate && acc.OpeningDate <= _toDate) && acc.OpeningAmt < 0.00) ? acc.OpeningAmt * -1 : 0.00,
                    _date = acc.OpeningDate,
                    MainGroupID = acc.GroupID,
                    SubGroupID = acc.SubGroupID,
                    MainHead = acc.MainHead
                });
            }

            // The Opening Stock row is added after the accounts, so it is indexed under "OP_1".
            WholeTrialBal.Add(new TBSingle()
            {
                AccID = "OP_1",
                Name = "Opening Stock",
                MainGroupID = "17",
                SubGroupID = "176",
                opening = 0.00
            });


            // Later rows with the same AccID overwrite earlier ones. Rows with a null or empty
            // AccID are left out of the index.
            _tbIndex = new Dictionary<string, TBSingle>(WholeTrialBal.Count, StringComparer.Ordinal);
            foreach (var r in WholeTrialBal)
                if (!string.IsNullOrEmpty(r.AccID)) _tbIndex[r.AccID] = r;
        }


        /// <summary>
        /// Direct expenses cover groups 17 and 16, with 17 listed first. WithTaxCard picks rows
        /// with a non-zero opening and copies only opening. DebitCreditOnly picks rows with
        /// movement and copies only Debit and Credit. Any other type leaves at most the stock row.
        /// </summary>
        void ProfitLossDirectExpense(ProfitLossType profitLossType, bool OpeningStock)
        {
            PLDirectExpense.Clear();
            if (OpeningStock)
            {
                // A positive stock total goes to Debit, and a negative total goes to Credit as its
                // magnitude.
                double total = TrialBalStockOpening.Sum(x => x.BuyingTotal);
                PLDirectExpense.Add(new TBSingle
                {
                    AccID = "OpenStock_999",
                    Name = "Opening Stock",
                    opening = 0,
                    Credit = (total < 0) ? (total * -1) : 0,
                    Debit = (total > 0) ? total : 0
                });
            }

            if (profitLossType == ProfitLossType.WithTaxCard)
            {
                PLDirectExpense.AddRange(WholeTrialBal.Where(x => (x.gid == 17 || x.gid == 16) && x.opening != 0).OrderByDescending(x => x.gid).Select(x => new TBSingle()
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    opening = x.opening
                }).ToList());
            }
            else if (profitLossType == ProfitLossType.DebitCreditOnly)
            {
                PLDirectExpense.AddRange(WholeTrialBal.Where(x => (x.gid == 17 || x.gid == 16) && (x.Debit != 0 || x.Credit != 0)).OrderByDescending(x => x.gid).Select(x => new TBSingle
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    Debit = x.Debit,
                    Credit = x.Credit
                }).ToList());
            }
        }


        /// <summary>
        /// Direct income covers groups 13 and 11, ordered by sid. The stock row is always appended
        /// last.
        /// </summary>
        void ProfitLossDirectIncome(ProfitLossType profitLossType, bool ClosingStock)
        {
            PLDirectIncome.Clear();
            if (profitLossType == ProfitLossType.WithTaxCard)
            {
                // Assigns a new list instead of adding to the cleared one, so anything still
                // holding the previous PLDirectIncome reference does not see these rows.
                PLDirectIncome = WholeTrialBal.Where(x => (x.gid == 13 || x.gid == 11) && x.opening != 0).OrderBy(x => x.sid).Select(x => new TBSingle()
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    opening = x.opening
                }).ToList();
            }
            else if (profitLossType == ProfitLossType.DebitCreditOnly)
            {
                PLDirectIncome = WholeTrialBal.Where(x => (x.gid == 13 || x.gid == 11) && (x.Debit != 0 || x.Credit != 0)).OrderBy(x => x.sid).Select(x => new TBSingle
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    Debit = x.Debit,
                    Credit = x.Credit
                }).ToList();
            }

            if (ClosingStock)
            {
                double total = TrialBalStockClosing.Sum(x => x.BuyingTotal);
                PLDirectIncome.Add(new TBSingle
                {
                    AccID = "CloseStock_999",
                    Name = "Closing Stock",
                    opening = 0,
                    Credit = (total < 0) ? (total * -1) : 0,
                    Debit = (total > 0) ? total : 0
                });
            }
            else
            {
                double total = TrialBalStockOpening.Sum(x => x.BuyingTotal);
                PLDirectIncome.Add(new TBSingle
                {
                    AccID = "CloseStock_999",
                    Name = "Closing Stock",
                    opening = 0,
                    Credit = (total < 0) ? (total * -1) : 0,
                    Debit = (total > 0) ? total : 0
                });
            }
        }


        /// <summary>
        /// Reads GrossLoss and GrossProfitOrLossValue, so both must be set before this runs.
        /// </summary>
        void ProfitLossIndirectExpense(ProfitLossType profitLossType)
        {
            PLIndirectExpense.Clear();
            // The gross row has an empty AccID. A positive value is a Debit and a negative value
            // is a Credit of its magnitude.
            if (GrossLoss != 0)
            {
                PLIndirectExpense.Add(new TBSingle
                {
                    AccID = "",
                    Name = GrossProfitOrLossTitle,
                    opening = 0,
                    Debit = (GrossProfitOrLossValue > 0) ? GrossProfitOrLossValue : 0,
                    Credit = (GrossProfitOrLossValue < 0) ? (GrossProfitOrLossValue * -1) : 0
                });
            }

            if (profitLossType == ProfitLossType.WithTaxCard)
            {
                // Indirect expenses are groups 14 and 15, kept in trial balance order.
                PLIndirectExpense.AddRange(WholeTrialBal.Where(x => (x.gid == 14 || x.gid == 15) && x.opening != 0).Select(x => new TBSingle()
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    opening = x.opening
                }).ToList());
            }
            else if (profitLossType == ProfitLossType.DebitCreditOnly)
            {
                PLIndirectExpense.AddRange(WholeTrialBal.Where(x => (x.gid == 14 || x.gid == 15) && (x.Debit != 0 || x.Credit != 0)).Select(x => new TBSingle
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    Debit = x.Debit,
                    Credit = x.Credit
                }).ToList());
            }
        }


        /// <summary>
        /// Reads GrossProfit and GrossProfitOrLossValue, so both must be set before this runs.
        /// Indirect income is group 12 only.
        /// </summary>
        void ProfitLossIndirectIncome(ProfitLossType profitLossType)
        {
            PLIndirectIncome.Clear();
            // Uses the same sign split as the gross row on the expense side.
            if (GrossProfit != 0)
            {
                PLIndirectIncome.Add(new TBSingle
                {
                    AccID = "",
                    Name = GrossProfitOrLossTitle,
                    opening = 0,
                    Debit = (GrossProfitOrLossValue > 0) ? GrossProfitOrLossValue : 0,
                    Credit = (GrossProfitOrLossValue < 0) ? (GrossProfitOrLossValue * -1) : 0
                });
            }

            if (profitLossType == ProfitLossType.WithTaxCard)
            {
                PLIndirectIncome.AddRange(WholeTrialBal.Where(x => x.gid == 12 && x.opening != 0).Select(x => new TBSingle()
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    opening = x.opening
                }).ToList());
            }
            else if (profitLossType == ProfitLossType.DebitCreditOnly)
            {
                PLIndirectIncome.AddRange(WholeTrialBal.Where(x => x.gid == 12 && (x.Debit != 0 || x.Credit != 0)).Select(x => new TBSingle
                {
                    AccID = x.AccID,
                    MainGroupID = x.MainGroupID,
                    Name = x.Name,
                    _date = x._date,
                    SubGroupID = x.SubGroupID,
                    Debit = x.Debit,
                    Credit = x.Credit
                }).ToList());
            }
        }


  

        
        private static string SalesInvoiceDetailsLabel(bool isReturn, string invoiceNo)
        {
            return isReturn ? "Return (" + invoiceNo + ")" : "Invoice (" + invoiceNo + ")";
        }


        /// <summary>Normalized invoice row tag for UI: Due, Wallet, Cash, … or "" when unknown (e.g. Order/Estimate on order ledger).</summary>
        private static string SalesPaymentLabel(string ccc)
        {
            // "Credit" is reported as "Due". Known methods come back with the caller's casing, and
            // "Deposite" is accepted alongside "Deposit". Anything else gives "".
            if (string.IsNullOrWhiteSpace(ccc)) return "";
            if (string.Equals(ccc, "Due", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "Credit", StringComparison.OrdinalIgnoreCase))
                return "Due";
            if (string.Equals(ccc, "Wallet", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "Cash", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ccc, "Card", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "UPI", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ccc, "Cheque", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "E-Transfer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ccc, "Deposit", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "Deposite", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ccc, "Bank", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "Part", StringComparison.OrdinalIgnoreCase))
                return ccc;
            return "";
        }


        /// <summary>True when the CCC tag is a known payment method.</summary>
        private static bool IsInvoicePaymentMethodCcc(string ccc)
        {
            // "Due" and "Credit" also count as known here.
            return !string.IsNullOrEmpty(SalesPaymentLabel(ccc));
        }


        private static bool IsOrderAdvanceTransaction(string transactionType)
        {
            return string.Equals(transactionType, "Order", StringComparison.OrdinalIgnoreCase)
                || string.Equals(transactionType, "orders", StringComparison.OrdinalIgnoreCase);
        }


        private static TBLinkTo BuildOrderAdvanceLinkTo(TBTranxList.TBTranxEntry x)
        {
            // Returns null unless there is a RefNo and Details is "Order" or "orders", in any
            // case.
            if (string.IsNullOrWhiteSpace(x.RefNo) || !IsOrderAdvanceTransaction(x.Details)) return null;

            var mode = (x.PelbevanRef ?? "").Trim();
            // A blank PelbevanRef, or "orders", defaults to "SalesOrder".
            if (string.IsNullOrEmpty(mode) || string.Equals(mode, "orders", StringComparison.OrdinalIgnoreCase))
                mode = "SalesOrder";

            // "Estimate" and "BookEst" link to the estimate table; every other mode links to
            // orders.
            bool isEstimate = string.Equals(mode, "Estimate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "BookEst", StringComparison.OrdinalIgnoreCase);

            return new TBLinkTo { Ref = x.RefNo, Mode = mode, Table = isEstimate ? "estimate" : "orders" };
        }


        /// <summary>
        /// Expand invoice ledger CCC tags using <see cref="AccTransMoreDetails.Mode"/> where the posting is a
        /// generic "Bank" row (e.g. UPI / Card / Cheque).
        /// </summary>
        private static string FormatInvoicePaymentDisplayName(string ccc, AccTransMoreDetails more)
        {
            // A null ccc becomes "". A whitespace-only ccc is returned unchanged.
            if (string.IsNullOrWhiteSpace(ccc)) return ccc ?? "";

            var mode = more?.Mode?.Trim() ?? "";
            if (string.Equals(mode, "Deposite", StringComparison.OrdinalIgnoreCase))
                mode = "Deposit";

            // Only a generic "Bank" tag is expanded, and only when the mode is set and differs
            // from "Bank". For example, "Bank" with mode "UPI" gives "Bank · UPI".
            if (string.Equals(ccc, "Bank", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(mode) &&
                !string.Equals(mode, "Bank", StringComparison.OrdinalIgnoreCase))
                return "Bank · " + mode;

            return ccc;
        }

        /// <summary>
        /// Posts customer sales. As in the other postings here, a positive opening is on the debit
        /// side. When an account id is given, nothing is posted.
        /// </summary>
        void SalesToTrailBal(DateTime _fromDate,DateTime _toDate,string AccId="")
        {
            if (string.IsNullOrEmpty(AccId))
            {
                var grps = tbSales.SalesData.Where(x => !string.IsNullOrEmpty(x.CosId)).GroupBy(x => x.CosId);
                foreach (var g in grps)
                {
                    TBSingle _acc = null;
                    // Customers with no entry in _tbIndex are skipped.
                    if (_tbIndex.TryGetValue(g.Key, out _acc))
                        foreach (var sales in g)
                        {
                            if (sales._date < _fromDate)
                            {
                                //+1 -1 for return
                                _acc.opening += (sales.GTotal * (sales.IsReturn ? -1 : 1));
                                continue;
                            }
                            // Entries after the end date are ignored.
                            if (sales._date <= _toDate)
                            {

                                if (!sales.IsReturn)
                                    _acc.Debit += sales.GTotal;
                                else
                                    _acc.Credit += sales.GTotal;

                            }
                        }
                }
            }
        }


        /// <summary>
        /// When an account id is given, nothing is posted. Only purchase, inter-branch, opening
        /// stock and return invoices that have a supplier count, grouped by supplier and mode.
        /// </summary>
        void PurchaseToTrialBal(DateTime _fromDate, DateTime _toDate, string AccId = "")
        {
            if (string.IsNullOrEmpty(AccId))//purchases
            {
                var grps = tbPurchases.PurchaseData.Where(x => (!string.IsNullOrEmpty(x.SupplierId) &&
                (x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase || x.InvType == PurchaseMode.OpeningStock || x.InvType == PurchaseMode.Return))).GroupBy(x => new
                {
                    x.SupplierId,
                    x.InvType
                });

                foreach (var g in grps)
                {
                    TBSingle _acc = null;

                    if (_tbIndex.TryGetValue(g.Key.SupplierId, out _acc))
                        foreach (var pur in g)
                        {
                            // Opening-stock invoices post their taxable value on the debit side.
                            // Every other mode posts its grand total on the credit side.
                            if (pur.InvType == PurchaseMode.OpeningStock && pur._date < _fromDate)
                            {
                                _acc.opening += pur.Taxable;
                                continue;
                            }

                            if (pur._date < _fromDate)
                            {
                                _acc.opening -= pur.GTotal;
                                continue;
                            }
                            if (pur._date <= _toDate)
                            {
                                _acc.Debit += pur.InvType == PurchaseMode.OpeningStock ? pur.Taxable : 0;
                                _acc.Credit += pur.InvType != PurchaseMode.OpeningStock ? pur.GTotal : 0;
                            }
                        }
                }
            }
        }


        void ExpenseToTrialBal(DateTime _fromDate, DateTime _toDate, string accId = "")
        {
            foreach (var bonus in tbExpense.ExpenseData)
            {
                TBSingle _acc;
                // A null account id is looked up as an empty key. Either side may be missing and
                // the other side still posts.
                _tbIndex.TryGetValue(bonus.FromAcc ?? "", out _acc);

                TBSingle t;
                _tbIndex.TryGetValue(bonus.ToAcc ?? "", out t);

                // The source account is debited and the destination credited.
                if (bonus._date < _fromDate)
                {
                    if (_acc != null)
                        _acc.opening += bonus.Amt;
                    if (t != null)
                        t.opening -= bonus.Amt;

                    continue;
                }
                if (bonus._date <= _toDate)
                {
                    if (_acc != null)
                        _acc.Debit += bonus.Amt;
                    if (t != null)
                        t.Credit += bonus.Amt;
                }
            }
        }


        void TransactionToTrialBal(DateTime _fromDate, DateTime _toDate, string accId = "")
        {
            foreach (var tranx in tbTranx.TranxData)
            {
                // Forecast cheques are left out unless IncludeForecast is set.
                if (!IncludeForecast)
                {
                    var _chqStatus = tranx.moredetails?.CheqStatus;
                    if (ChequeStatusRules.IsForecast(_chqStatus))
                        continue;

                }

                //Wallet
                if (!string.Equals(tranx.ccc, "Wallet", StringComparison.OrdinalIgnoreCase))
                {

                    // Reached only for non-wallet transactions, with "Wallet" matched ignoring
                    // case.
                    TBSingle _acc;
                    _tbIndex.TryGetValue(tranx.FromAcc ?? "", out _acc);

                    TBSingle t;
                    _tbIndex.TryGetValue(tranx.ToAcc ?? "", out t);

                    // This is the reverse of expenses: the source account is credited and the
                    // destination debited.
                    if (tranx._date < _fromDate)
                    {
                        if (_acc != null)
                            _acc.opening -= tranx.Amt;
                        if (t != null)
                            t.opening += tranx.Amt;
                        continue;
                    }

                    if (tranx._date <= _toDate)
                    {
                        if (_acc != null)
                            _acc.Credit += tranx.Amt;
                        if (t != null)
                            t.Debit += tranx.Amt;
                    }
                }
            }
        }


        void JournalToTrialBal(DateTime _fromDate, DateTime _toDate, string accId = "")
        {
            foreach (var jj in tbJournal.JournalData)
            {
                TBSingle _acc;
                if (_tbIndex.TryGetValue(jj.Acc ?? "", out _acc))
                {
                    // Journal amounts are signed. Before the start date they add as they stand. In
                    // the period a negative amount is credited as its magnitude, e.g. -250 credits
                    // 250.
                    if (jj._date < _fromDate)
                    {
                        _acc.opening += jj.Amt;
                        continue;
                    }

                    if (jj._date <= _toDate)
                    {
                        if (jj.Amt < 0)
                        {
                            _acc.Credit += (jj.Amt * -1);
                        }
                        else
                        {
                            _acc.Debit += jj.Amt;
                        }
                    }
                }            
            }
            
        }


        void StockTransferToTrialBal(DateTime _fromDate, DateTime _toDate)
        {
      
                // Every transfer is posted here, done or not, grouped by location.
                foreach (var st in tbStockTransfer.StockTransferData.Where(x => (!string.IsNullOrEmpty(x.Loc_id))).GroupBy(x => x.Loc_id))
            {
                TBSingle tran = null;
                if (_tbIndex.TryGetValue(st.Key, out tran))
                    foreach (var data in st)
                    {
                        // The value of a transfer is the sum of its lines' buying totals.
                        double total = data.Data.Sum(x => x.BPriceTotal);

                        if (data._date < _fromDate)
                        {
                            // Stock in lowers the location's opening and is credited in the
                            // period. Stock out raises it and is debited.
                            tran.opening -= total * (data.IsStockIn ? 1 : -1);
                            continue;
                        }

                        if (data._date <= _toDate)
                        {
                            if (!data.IsStockIn)
                            {
                                tran.Debit += total;
                            }
                            else
                            {
                                tran.Credit += total;
                            }
                        }
                    }
            }
            
        }



        /// <summary>
        /// Builds opening, in-period and closing stock per item at moving average cost, from
        /// purchases, sales, production and transfers.
        /// </summary>
        void LoadStockVirtualAccounts(DateTime _fromDate, DateTime _toDate)
        {
            List<StockSingle> _stock = new List<StockSingle>();

            foreach (var purchase in tbPurchases.PurchaseData.SelectMany(x => x.PurchaseItems))
            {
                double _qty = 0;
                double _outQty = 0;
                bool _isReturn = false;

                if (purchase.Mode == PurchaseMode.Purchase ||
                    purchase.Mode == PurchaseMode.InterBranchPurchase ||
                    purchase.Mode == PurchaseMode.OpeningStock ||
                    (purchase.Mode == PurchaseMode.StockAdjustment && purchase.Qty > 0))
                {
                    // Quantities are in base units, e.g. 2 packs of 12 plus 1 free single give 25.
                    _qty = (purchase.Qty * purchase.UOMConvertMain) + (purchase.Free * purchase.UOMConvertFree);
                }

                if (purchase.Mode == PurchaseMode.Return || purchase.Mode == PurchaseMode.Damage ||
                    (purchase.Mode == PurchaseMode.StockAdjustment && purchase.Qty < 0))
                {
                    // Negation turns a stored negative adjustment quantity into a positive
                    // outflow. Every outflow here is flagged as a return, so it is costed at the
                    // average and kept out of the period figures.
                    _outQty = ((purchase.Qty * purchase.UOMConvertMain) + (purchase.Free * purchase.UOMConvertFree))*-1 ;
                    _isReturn = true;
                }

                // Only returns and purchase-type modes carry value. Adjustments and damage move
                // quantity at zero value.
                _stock.Add(new StockSingle
                {
                    _date = purchase._date,
                    UID = purchase.UID,
                    BuyingTotal = purchase.Mode == PurchaseMode.Return ? (purchase.Taxable * -1) :
                    purchase.Mode == PurchaseMode.InterBranchPurchase ||
                    purchase.Mode == PurchaseMode.Purchase ||
                    purchase.Mode == PurchaseMode.OpeningStock  ? purchase.Taxable : 0,
                    StockIn = _qty,
                    StockOut = _outQty,
                    IsReturn=_isReturn
                });
            }

            foreach (var sales in tbSales.SalesData.SelectMany(x => x.SalesItems))
            {
                // Service, rental, subscription and package lines have no stock of their own; only
                // their ingredients move.
                var noOwnStock = ItemsTypeHelper.IsServiceType(sales.salesitems_more.porc) || sales.salesitems_more.porc == ItemsType.Rental || sales.salesitems_more.porc == ItemsType.Subscription || sales.salesitems_more.porc == ItemsType.package;

                if (sales.salesitems_more.InStock.Any())
                {
                    foreach (var inStock in sales.salesitems_more.InStock)
                    {
                        _stock.Add(new StockSingle
                        {
                            _date = sales._date,
                            UID = inStock.ingredient_id ?? "",
                            SellingTotal = sales.IsReturn ? 0 : inStock.Cost * inStock.ingredient_qty,
                            StockIn = sales.IsReturn ? ((sales.Qty * sales.Bundle) * inStock.ingredient_qty) * -1 : 0,
                            StockOut = !sales.IsReturn ? (sales.Qty * sales.Bundle) * inStock.ingredient_qty : 0,
                        });
                    }
                    if (noOwnStock)
                        continue;

                    // This row and the one added below move the same quantity in opposite
                    // directions. The item's own quantity nets to zero and only its ingredients
                    // change. On a sale this inflow is flagged as a return, so it comes in at the
                    // current average and the sale takes out the same value.
                    _stock.Add(new StockSingle
                    {
                        _date = sales._date,
                        UID = sales.UID,
                        SellingTotal = sales.Taxable,
                        StockIn = !sales.IsReturn ? sales.Qty * sales.Bundle : 0,
                        StockOut = sales.IsReturn ? sales.Qty * sales.Bundle * -1 : 0,
                        IsReturn = !sales.IsReturn
                    });
                }

                if (!noOwnStock)
                    _stock.Add(new StockSingle
                    {
                        _date = sales._date,
                        UID = sales.UID,
                        SellingTotal = sales.Taxable,
                        StockIn = sales.IsReturn ? sales.Qty * sales.Bundle * -1 : 0,
                        StockOut = !sales.IsReturn ? sales.Qty * sales.Bundle : 0,
                        IsReturn = sales.IsReturn
                    });
            }
            foreach (var production in tbProduction.ProductionData)
            {
                _stock.Add(new StockSingle
                {
                    _date = production._date,
                    UID = production.UID,
                    BuyingTotal = production.BuyingTotal,
                    StockIn = production.Qty
                });

                foreach (var prepro in production.Data)
                {
                    // Inputs are consumed per unit produced, e.g. 0.5 per unit for 10 units gives
                    // 5.
                    _stock.Add(new StockSingle
                    {
                        _date = production._date,
                        UID = prepro.uid,
                        SellingTotal = prepro.bp * prepro.qty * production.Qty,
                        StockOut = prepro.qty * production.Qty
                    });
                }
            }
            // Only completed transfers move stock quantities.
            foreach (var stockT in tbStockTransfer.StockTransferData.Where(x => x.Done).SelectMany(x => x.Data))
            {
                _stock.Add(new StockSingle
                {
                    _date = stockT._date,
                    UID = stockT.UID,
                    BuyingTotal = stockT.BPriceTotal,
                    StockIn = stockT.IsStockIn ? stockT.Qty : 0,
                    StockOut = !stockT.IsStockIn ? stockT.Qty : 0
                });
            }

            // Cleared first so a rebuild does not append to earlier results.
            TrialBalStockOpening.Clear();
            TrialBalStockInBetween.Clear();
            TrialBalStockClosing.Clear();

            Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)> openingStock = new Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)>();
            Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)> inBetweenStock = new Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)>();
            Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)> closingStock = new Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)>();

            // (1) produce opening stock
            var sOrdered = _stock.Where(x => x._date <= _toDate).OrderBy(x => x._date).ToList();
            foreach (var s in sOrdered)
            {

                (double StockQty, double BuyingTotal, double AverageBuyingCost) t;

                // closingStock holds the running state per item, and each movement updates it in
                // date order.
                if (!closingStock.TryGetValue(s.UID, out t))
                    t = (0, 0, 0);

                bool _isBemoreMonthEnd = s._date < _fromDate;
                bool _isInsideMonthEnd = s._date >= _fromDate && s._date <= _toDate;

                if (s.StockIn != 0)
                {
                    double _curOldStock = t.StockQty;
                    t.StockQty += s.StockIn;

                    if (!s.IsReturn)
                    {
                        // When stock was below zero, the whole resulting quantity is revalued at
                        // the incoming unit cost. E.g. with -5 on hand and 10 bought for 100, 5
                        // remain at 10 each for a total of 50. A result of zero or less carries no
                        // value.
                        if (_curOldStock < 0)
                        {
                            // A negative inflow has no unit cost of its own, so the current
                            // average is kept.
                            double _avCost = s.StockIn > 0 ? s.BuyingTotal / s.StockIn : t.AverageBuyingCost;
                            t.BuyingTotal = t.StockQty > 0 ? (t.StockQty * _avCost) : 0;
                            t.AverageBuyingCost = t.StockQty != 0 ? t.BuyingTotal / t.StockQty : _avCost;
                        }
                        else
                        {
                            t.BuyingTotal += s.BuyingTotal;
                            t.AverageBuyingCost = t.StockQty != 0 ? t.BuyingTotal / t.StockQty : 0;
                        }

                        if (_isInsideMonthEnd)
                        {

                            if (!inBetweenStock.ContainsKey(s.UID))
                            {
                                inBetweenStock[s.UID] = (0, 0, 0);
                            }
                            var _tmp = inBetweenStock[s.UID];
                            inBetweenStock[s.UID] = (_tmp.StockQty + s.StockIn, _tmp.BuyingTotal + s.BuyingTotal, _tmp.AverageBuyingCost);
                        }
                    }
                    else
                    {
                        // Return-flagged inflows are valued at the current average rather than
                        // their own buying total, and never count as period purchases.
                        t.BuyingTotal += (s.StockIn * t.AverageBuyingCost);

                        if (t.StockQty != 0)
                            t.AverageBuyingCost = t.BuyingTotal / t.StockQty;
                    }
                }

                if (s.StockOut != 0)
                {
                    // The outflow is costed at the average before the quantity drops.
                    double _bp = s.StockOut * t.AverageBuyingCost;

                    t.StockQty -= s.StockOut;

                    if (!s.IsReturn)
                    {
                        // Once stock reaches zero or below, the value resets to zero and the last
                        // average stays for later outflows.
                        if (t.StockQty > 0)
                        {
                            t.BuyingTotal -= _bp;
                            t.AverageBuyingCost = t.StockQty != 0 ? t.BuyingTotal / t.StockQty : 0;
                        }
                        else
                            t.BuyingTotal = 0;

                        if (_isInsideMonthEnd)
                        {
                            if (!inBetweenStock.ContainsKey(s.UID))
                            {
                                inBetweenStock[s.UID] = (0, 0, 0);
                            }
                            var _tmp = inBetweenStock[s.UID];
                            // Item3 here accumulates the quantity sold or consumed in the period,
                            // not a cost. Only non-return outflows are counted.
                            inBetweenStock[s.UID] = (_tmp.StockQty, _tmp.BuyingTotal, _tmp.AverageBuyingCost + s.StockOut);
                        }
                    }
                    else
                    {
                        // Return-flagged outflows reduce value even past zero and are left out of
                        // the period figures.
                        t.BuyingTotal -= _bp;
                        if (t.StockQty != 0)
                            t.AverageBuyingCost = t.BuyingTotal / t.StockQty;
                    }
                }

                // This is overwritten on each earlier movement, so it ends with the state after
                // the last movement before the start date.
                if (_isBemoreMonthEnd)
                {
                    openingStock[s.UID] = (t.StockQty, t.BuyingTotal, t.AverageBuyingCost);
                }

                // Every movement leaves an entry, even one with no quantity, so items with only
                // zero rows still appear in the closing list.
                closingStock[s.UID] = (t.StockQty, t.BuyingTotal, t.AverageBuyingCost);
            }

            foreach (var bs in openingStock)
            {
                TrialBalStockOpening.Add(new StockSingle
                {
                    UID = bs.Key,
                    StockOpening = bs.Value.Item1,
                    BuyingTotal = bs.Value.Item2,
                    AverageBuyingCost = bs.Value.Item3,
                    _date = _fromDate,
                    descri="Opening stock based on moving average"
                });
            }

            foreach (var ib in inBetweenStock)
            {
                // Item1 is the period's quantity in and Item3 its quantity out. A negative total
                // on either side moves to the other, so both reported figures are zero or more.
                double _qtyIn = ib.Value.Item1 >= 0 ? ib.Value.Item1 : 0;
                double _qtyOut = ib.Value.Item3 >= 0 ? ib.Value.Item3 : 0;
                if (ib.Value.Item1 < 0) _qtyOut += ib.Value.Item1 * -1;
                if (ib.Value.Item3 < 0) _qtyIn += ib.Value.Item3 * -1;

                // This is the unit cost of period inflows, e.g. 10 units costing 120 give 12. It
                // is zero when nothing came in.
                double _totalValue = _qtyIn != 0 ? ib.Value.Item2 / _qtyIn : 0;


                TrialBalStockInBetween.Add(new StockSingle
                {
                    UID = ib.Key,
                    StockIn = _qtyIn,
                    StockOut = _qtyOut,
                    BuyingTotal = ib.Value.Item2,
                    AverageBuyingCost = _totalValue,
                    _date = _toDate,
                    descri="In-between movement"
                });
            }

            foreach (var cs in closingStock)
            {
                // A positive closing quantity is reported as StockIn and a negative one as
                // StockOut, as a magnitude.
                double _qtyIn = cs.Value.Item1 > 0 ? cs.Value.Item1 : 0;
                double _qtyOut = cs.Value.Item1 < 0 ? cs.Value.Item1 * -1 : 0;

                TrialBalStockClosing.Add(new StockSingle
                {
                    UID = cs.Key,
                    StockOpening = 0,
                    StockIn = _qtyIn,
                    StockOut = _qtyOut,
                    BuyingTotal = cs.Value.Item2,
                    AverageBuyingCost = cs.Value.Item3,
                    _date = _toDate,
                    descri="Closing stock based on moving average"
                });
            }
        }


        
      
     
        /// <summary>
    /// Appends one trial balance row per tax rate for sales, purchases and inter-branch stock
    /// transfers, then single rows for opening stock, charges, discounts, TCS, TDS and round-off.
    /// Then, by TaxType, it adds tax and cess amounts into OP and IP rows that must already exist.
    /// A dated entry counts toward opening before _fromDate and toward Debit or Credit from
    /// _fromDate through _toDate inclusive.
    /// </summary>
    private void CreateVirtualAcc(DateTime _fromDate, DateTime _toDate) {
        //Sales
        WholeTrialBal.AddRange(tbSales.SalesData
            .SelectMany(x => x.Data)
            .Where(x => (ItemsTypeHelper.IsServiceType(x.salesitems_more.porc) || x.salesitems_more.porc == ItemsType.Rental || x.salesitems_more.porc == ItemsType.Subscription || x.salesitems_more.porc == ItemsType.package))
            .GroupBy(x => x.TaxPer)
            .Select(g => new TBSingle {
                AccID = "TaxService_" + g.Key.ToString(),
                Name = $"Tax Service sale of {g.Key}%",
                MainGroupID = "11",
                SubGroupID = "104",
                opening = g.Where(x => x._date < _fromDate) 
                    .Sum(x => x.Taxable * (x.IsReturn ? -1 : 1)), 
                    
                Debit = g
                    .Where(x => x._date >= _fromDate && x._date <= _toDate)
                    .Where(x => x.IsReturn)
                    .Sum(x => x.Taxable),
                Credit = g
                    .Where(x => x._date >= _fromDate && x._date <= _toDate)
                    .Where(x => !x.IsReturn)
                    .Sum(x => x.Taxable)
            })
            .ToList());
        // The predicate is the negation of the service filter above, so each sale line lands in
        // exactly one of the TaxService_ or TaxSale_ groups. The opening nets returns against
        // sales: sales of 1000 and a return of 200 before the period give 800. In the period,
        // returns go to Debit and sales to Credit.
        WholeTrialBal.AddRange(tbSales.SalesData
            .SelectMany(x => x.Data)
            .Where(x => !(ItemsTypeHelper.IsServiceType(x.salesitems_more.porc) || x.salesitems_more.porc == ItemsType.Rental || x.salesitems_more.porc == ItemsType.Subscription || x.salesitems_more.porc == ItemsType.package))

            .GroupBy(x => x.TaxPer)
            .Select(g => new TBSingle {
                AccID = "TaxSale_" + g.Key.ToString(),
                Name = $"Tax Sale of {g.Key}%",
                MainGroupID = "11",
                SubGroupID = "103",
                opening = g.Where(x => x._date < _fromDate) 
                    .Sum(x => x.Taxable * (x.IsReturn ? -1 : 1)), 
                    
                Debit = g
                    .Where(x => x._date >= _fromDate && x._date <= _toDate)
                    .Where(x => x.IsReturn)
                    .Sum(x => x.Taxable),
                Credit = g
                    .Where(x => x._date >= _fromDate && x._date <= _toDate)
                    .Where(x => !x.IsReturn)
                    .Sum(x => x.Taxable)
            })
            .ToList());

            //purchase

            WholeTrialBal.AddRange(
            tbPurchases.PurchaseData
                .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase || x.InvType == PurchaseMode.Return)
                .SelectMany(x => x.Data)
                .GroupBy(x => x.TaxPer)
                .Select(g => new TBSingle {
                    AccID = "TaxPurchase_" + g.Key.ToString(),
                    Name = $"Tax Purchase of {g.Key}%",
                    MainGroupID = "17",
                    SubGroupID = "176",
                    opening = g.Where(x => x._date < _fromDate) 
                        .Sum(x => x.Taxable), 
                    
                    Debit = g
                        .Where(x => x._date >= _fromDate && x._date <= _toDate)
                        .Where(x => x.Mode == PurchaseMode.Purchase || x.Mode == PurchaseMode.InterBranchPurchase)
                        .Sum(x => x.Taxable),
                    Credit = g
                        .Where(x => x._date >= _fromDate && x._date <= _toDate)
                        .Where(x => x.Mode == PurchaseMode.Return)
                        .Sum(x => x.Taxable * -1)
                })
                .ToList());
             //stock transfer
            WholeTrialBal.AddRange(
                tbStockTransfer.StockTransferData
                    .Where(x =>  x.IsStockIn &&
                    x.IsLocalTransfer == false)
                    .SelectMany(x => x.Data)
                    .GroupBy(x => x.tax)
                    .Select(g => new TBSingle {
                        AccID = "TaxStockTransferIn_" + g.Key.ToString(),
                        Name = $"Stock Transfer (in) of {PelbevanPref._govRules.TaxType}{g.Key}%",
                        MainGroupID = "17",
                        SubGroupID = "176",
                        opening = g.Where(x => x._date < _fromDate) 
                            .Sum(x => x.bp * x.Qty), 
                        //dc stock in => lc purchase rate
                        Debit = g
                            .Where(x => x._date >= _fromDate && x._date <= _toDate)
                            .Sum(x => x.bp * x.Qty),
                    }).ToList()
            );
            // Only transfers with IsLocalTransfer false are counted, valued at bp times Qty.
            // Outgoing transfers are credited under the same group ids as goods sales, while
            // incoming ones are debited under the purchase group. The opening adds every earlier
            // transfer without a sign.
            WholeTrialBal.AddRange(
                tbStockTransfer.StockTransferData
                    .Where(x =>  !x.IsStockIn &&
                    x.IsLocalTransfer == false)
                    .SelectMany(x => x.Data)
                    .GroupBy(x => x.tax)
                    .Select(g => new TBSingle {
                        AccID = "TaxStockTransferOut_" + g.Key.ToString(),
                        Name = $"Stock Transfer (out) of {PelbevanPref._govRules.TaxType}{g.Key}%",
                        MainGroupID = "11",
                        SubGroupID = "103",
                        opening = g.Where(x => x._date < _fromDate) 
                            .Sum(x => x.bp * x.Qty), 
                        Credit = g
                            .Where(x => x._date >= _fromDate && x._date <= _toDate)
                            .Sum(x => x.bp * x.Qty),
                    }).ToList()
            );

            //OpenStock
            WholeTrialBal.Add(new TBSingle() {
                AccID = "OpenStock_999",
                Name = "Opening Stock",
                MainGroupID = "2",
                SubGroupID = "7",
                opening = TrialBalStockOpening.Sum(x => x.BuyingTotal),
                
            });

                // The charge rows below sum whole invoices, not item lines, and apply no return
                // sign. Shipping, packing and card fees on sales all land as Credit under group 13
                // and subgroup 119.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "ShippingChargesSales_999", 
                    Name = "Shipping/Freight/Delivery charges on sales", 
                    MainGroupID = "13",
                    SubGroupID = "119",

                    opening = tbSales.SalesData.Where(x => x._date < _fromDate).Sum(x => x.Shipping),
                    Credit = tbSales.SalesData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.Shipping),
                });
                

                WholeTrialBal.Add(new TBSingle() {
                    AccID = "PackingChargesSales_999", 
                    Name = "Packing charges on sales", 
                    MainGroupID = "13",
                    SubGroupID = "119",

                    opening = tbSales.SalesData.Where(x => x._date < _fromDate).Sum(x => x.PackingCharge),
                    Credit = tbSales.SalesData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.PackingCharge),
                });
                
                // Discount allowed is the one sales-level row posted to Debit.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "DiscountAllowedSales_999", 
                    Name = "Discount allowed on sales", 
                    MainGroupID = "14",
                    SubGroupID = "143",

                    opening = tbSales.SalesData.Where(x => x._date < _fromDate).Sum(x => x.TotalDiscount),
                    Debit = tbSales.SalesData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.TotalDiscount),
                });
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "CardFee_999", 
                    Name = "Credit/Debit fee on sales", 
                    MainGroupID = "13",
                    SubGroupID = "119",

                    opening = tbSales.SalesData.Where(x => x._date < _fromDate).Sum(x => x.CardFee),
                    Credit = tbSales.SalesData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.CardFee),
                });


                // Purchase-side charges are posted to Debit. Shipping and additional charges sit
                // in different groups.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "ShippingChargesPurchase_999", 
                    Name = "Shipping/Freight/Delivery charges on purchase", 
                    MainGroupID = "16",
                    SubGroupID = "170",
                    
                    opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.Shipping),
                    Debit = tbPurchases.PurchaseData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.Shipping),
                    
                });

                WholeTrialBal.Add(new TBSingle() {
                    AccID = "AdditionalChargesPurchase_999", 
                    Name = "Additional charges on purchase", 
                    MainGroupID = "15",
                    SubGroupID = "168",

                    opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.Additional),
                    Debit = tbPurchases.PurchaseData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.Additional),
                });

                // TCS is posted to Debit and TDS to Credit, and both share group 2 and subgroup
                // 12.
                WholeTrialBal.Add(new TBSingle() {
                AccID = "PurchaseTCS_999", 
                Name = "TCS on purchase", 
                MainGroupID = "2",
                SubGroupID = "12",
                opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.TCSAmt),
                Debit = tbPurchases.PurchaseData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.TCSAmt),
            });
            // TDS is posted to Credit in the period, the opposite side from TCS above.
            WholeTrialBal.Add(new TBSingle() {
                AccID = "PurchaseTDS_999", 
                Name = "TDS on purchase", 
                MainGroupID = "2",
                SubGroupID = "12",
                opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.TDSAmt),
                Credit = tbPurchases.PurchaseData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.TDSAmt),
            });
                // Discount received on purchases is posted to Credit, mirroring the sales discount
                // row posted to Debit.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "DiscountPurchase_999", 
                    Name = "Discount on purchase", 
                    MainGroupID = "12",
                    SubGroupID = "110",

                    opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.DiscAmt),
                    Credit = tbPurchases.PurchaseData.Where(x => x._date >= _fromDate && x._date <= _toDate).Sum(x => x.DiscAmt),
                });

                // The net period round-off is computed once, so the sign test and both sides below
                // use the same figure. Return invoices count negatively: 0.40 on a purchase and
                // 0.10 on a return net to 0.30.
                double thisPurchaseRoundoff = tbPurchases.PurchaseData
                        .Where(x => x._date >= _fromDate && x._date <= _toDate)
                        .Sum(x => x.RoundOff * (x.IsReturn ? -1 : 1));
                        
                // Only one side is ever non-zero. A net of 0.30 gives Debit 0.30 and Credit 0, a
                // net of -0.25 gives Debit 0 and Credit 0.25, and a net of 0 leaves both at 0. The
                // opening keeps its sign.
                WholeTrialBal.Add(new TBSingle() {
                    AccID = "PurchaseRoundoff_999", 
                    Name = "Purchase Roundoff", 
                    MainGroupID = "15",
                    SubGroupID = "165",

                    
                    opening = tbPurchases.PurchaseData.Where(x => x._date < _fromDate).Sum(x => x.RoundOff * (x.IsReturn ? -1 : 1)),
                    //+ve => Debit
                    //-ve => Credit
                    Debit = thisPurchaseRoundoff > 0 ? thisPurchaseRoundoff : 0,
                    Credit = thisPurchaseRoundoff < 0 ? thisPurchaseRoundoff * -1 : 0,
                });
        // The comparison is exact and case-sensitive. Any other TaxType skips both the GST and the
        // VAT blocks, while the cess passes after this block still run.
        if(PelbevanPref._govRules.TaxType=="GST"){

            //igst sale opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.IGST != 0 && x.IsReturn == false)
                .GroupBy(x => x.IGST)
                .All(group => {
                    // OP rows collect sales here and purchase returns in the next pass, one row
                    // per rate. Sales lower the opening, so IGST of 18 on a sale before _fromDate
                    // moves the opening by -18.
                    string accId = "OPIGST" + group.Key.ToString();
                    TBSingle tb;
                    // Rows are only looked up here, never created. If no row with this id is
                    // found, the whole group is skipped and its tax is posted to no row of the
                    // trial balance.
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening -= x.IGSTAmt;
                            } else if(x._date <= _toDate) {
                                tb.Credit += x.IGSTAmt;
                            }
                        }
                    }
                    // All is used here only to walk every rate group. The lambda must keep
                    // returning true, because a false return stops All and the remaining rates are
                    // never posted.
                    return true;
                });
            //igst purchase return opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Return)
            .SelectMany(x => x.Data)
            .Where(x => x.IGST != 0)
            .GroupBy(x => x.IGST)
            .All(group => {
                string accId = "OPIGST" + group.Key.ToString();
                // This pass scans WholeTrialBal for the first row with this id instead of using
                // _tbIndex. A missing row again means the group is skipped.
                TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                if (tb != null) {
                    foreach (var x in group) {
                        if (x._date < _fromDate) {
                            // Purchase returns before the period raise the same opening that sales
                            // lower. For example, sale IGST of 18 and return IGST of 5 at one rate
                            // leave an opening of -13.
                            tb.opening += x.IGSTAmt;
                        } else if (x._date <= _toDate && x.Mode == PurchaseMode.Return) {
                            // Purchase returns in the period lower the Credit of the row that
                            // sales raise. With sale IGST of 18 and return IGST of 5, Credit ends
                            // at 13.
                            tb.Credit += x.IGSTAmt * -1;
                        }
                    }
                }
                return true;
            });


            //cgst sale opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.CGST != 0 && x.IsReturn == false)
                .GroupBy(x => x.CGST)
                .All(group => {
                    string accId = "OPCGST" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                // The filter keeps only non-returns, so the factor is 1 and the
                                // opening falls by the CGST amount.
                                tb.opening -= x.CGSTAmt * (x.IsReturn ? -1 : 1);
                            } else if(x._date <= _toDate) {
                                tb.Credit += x.CGSTAmt;
                            }
                        }
                    }
                    return true;
            });
            //cgst purchase opening return
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Return)
            .SelectMany(x => x.Data)
            .Where(x => x.CGST != 0)
            .GroupBy(x => x.CGST)
            .All(group => {
                string accId = "OPCGST" + group.Key.ToString();
                TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                if (tb != null) {
                    foreach (var x in group) {
                        if (x._date < _fromDate) {
                            tb.opening += x.CGSTAmt;
                        } else if (x._date <= _toDate && x.Mode == PurchaseMode.Return) {
                            tb.Credit += x.CGSTAmt * -1;
                        }
                    }
                }
                return true;
            });


            //sgst sale opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.SGST != 0 && x.IsReturn == false)
                .GroupBy(x => x.SGST)
                .All(group => {
                    string accId = "OPSGST" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                // The filter keeps only non-returns, so the factor is 1 and the
                                // opening falls by the SGST amount.
                                tb.opening -= x.SGSTAmt * (x.IsReturn ? -1 : 1);
                            } else if(x._date <= _toDate) {
                                tb.Credit += x.SGSTAmt;
                            }
                        }
                    }
                    return true;
                });
            //sgst purchase opening return
            tbPurchases.PurchaseData
                .Where(x => x.InvType == PurchaseMode.Return)
                .SelectMany(x => x.Data)
                .Where(x => x.SGST != 0)
                .GroupBy(x => x.SGST)
                .All(group => {
                    string accId = "OPSGST" + group.Key.ToString();
                    TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                    if (tb != null) {
                        foreach (var x in group) {
                            if (x._date < _fromDate) {
                                tb.opening += x.SGSTAmt;
                            } else if (x._date <= _toDate && x.Mode == PurchaseMode.Return) {
                                tb.Credit += x.SGSTAmt * -1;
                            }
                        }
                    }
                    return true;
                });
//from this point it is secondary ledger dysplay opening credit debit field

            //igst sale return opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.IGST != 0 && x.IsReturn)
                .GroupBy(x => x.IGST)
                .All(group => {
                    // IP rows collect sale returns here and purchases in the next pass, the
                    // reverse of the OP rows. The date split is the same in every pass: dates
                    // before _fromDate go to opening, dates from _fromDate through _toDate
                    // inclusive go to the period, and later dates are dropped.
                    string accId = "IPIGST" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                // Subtracting the negated amount raises the opening, so a return
                                // before the period with IGST of 18 adds 18.
                                tb.opening -= x.IGSTAmt * -1;
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.IGSTAmt;
                            }
                        }
                    }
                    return true;
                });
            //igst purchase opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase)
            .SelectMany(x => x.Data)
            .Where(x => x.IGST != 0)
            .GroupBy(x => x.IGST)
            .All(group => {
                string accId = "IPIGST" + group.Key.ToString();
                TBSingle tb ;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if(tb != null) {
                    foreach (var x in group) {
                        if(x._date < _fromDate) {
                            tb.opening += x.IGSTAmt;
                        } else if(x._date <= _toDate) {
                            tb.Debit += x.IGSTAmt;
                        }
                    }
                }
                return true;
            });



            //cgst sale return opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.CGST != 0 && x.IsReturn)
                .GroupBy(x => x.CGST)
                .All(group => {
                    string accId = "IPCGST" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                // The filter keeps only returns, so the factor is -1 and the
                                // opening rises by the CGST amount.
                                tb.opening -= x.CGSTAmt * (x.IsReturn ? -1 : 1);
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.CGSTAmt;
                            }
                        }
                    }
                    return true;
                });
            //cgst purchase opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase)
            .SelectMany(x => x.Data)
            .Where(x => x.CGST != 0)
            .GroupBy(x => x.CGST)
            .All(group => {
                string accId = "IPCGST" + group.Key.ToString();
                TBSingle tb;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if(tb != null) {
                    foreach (var x in group) {
                        if(x._date < _fromDate) {
                            tb.opening += x.CGSTAmt;
                        } else if(x._date <= _toDate) {
                            tb.Debit += x.CGSTAmt;
                        }
                    }
                }
                return true;
            });

            //sgst sale return opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.SGST != 0 && x.IsReturn)
                .GroupBy(x => x.SGST)
                .All(group => {
                    string accId = "IPSGST" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                // The filter keeps only returns, so the factor is -1 and the
                                // opening rises by the SGST amount.
                                tb.opening -= x.SGSTAmt * (x.IsReturn ? -1 : 1);
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.SGSTAmt;
                            }
                        }
                    }
                    return true;
                });
            //sgst purchase opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase)
            .SelectMany(x => x.Data)
            .Where(x => x.SGST != 0)
            .GroupBy(x => x.SGST)
            .All(group => {
                string accId = "IPSGST" + group.Key.ToString();
                TBSingle tb;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if(tb != null) {
                    foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening += x.SGSTAmt;
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.SGSTAmt;
                            }
                        }
                    }
                    return true;
                });

                
        }else if(PelbevanPref._govRules.TaxType=="VAT"){
            //vat sale opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.TaxPer != 0 && x.IsReturn == false)
                .GroupBy(x => x.TaxPer)
                .All(group => {
                    string accId = "OPVAT" + group.Key.ToString();
                    
                    TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                // On the sales side VAT is taken as TaxAmtWithoutCess, and cess is
                                // posted to its own OPCESS and IPCESS rows by the cess passes
                                // below.
                                tb.opening -= x.TaxAmtWithoutCess;
                            } else if(x._date <= _toDate) {
                                tb.Credit += x.TaxAmtWithoutCess;
                            }
                        }
                    }
                    return true;
                });
            //vat purchase opening return
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Return)
            .SelectMany(x => x.Data)
            .Where(x => x.TaxPer != 0)
            .GroupBy(x => x.TaxPer)
            .All(group => {
                string accId = "OPVAT" + group.Key.ToString();
                TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                if (tb != null) {
                    foreach (var x in group) {
                        if (x._date < _fromDate) {
                            // Purchase returns use TaxAmt, and they move the opening up and the
                            // Credit down, as in the GST passes.
                            tb.opening += x.TaxAmt;
                        } else if (x._date <= _toDate) {
                            tb.Credit += x.TaxAmt * -1;
                        }
                    }
                }
                return true;
            });
            //vat sale return opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.TaxPer != 0 && x.IsReturn)
                .GroupBy(x => x.TaxPer)
                .All(group => {
                    string accId = "IPVAT" + group.Key.ToString();
                    TBSingle tb = WholeTrialBal.FirstOrDefault(y => y.AccID == accId);
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening -= x.TaxAmtWithoutCess * (x.IsReturn ? -1 : 1);
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.TaxAmtWithoutCess;
                            }
                        }
                    }
                    return true;
                });
            //vat purchase opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase)
            .SelectMany(x => x.Data)
            .Where(x => x.TaxPer != 0)
            .GroupBy(x => x.TaxPer)
            .All(group => {
                string accId = "IPVAT" + group.Key.ToString();
                TBSingle tb;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if(tb != null) {
                    foreach (var x in group) {
                        if(x._date < _fromDate) {
                            // Purchases use TaxAmt and post to Debit in the period, while the
                            // sale-return pass above uses TaxAmtWithoutCess.
                            tb.opening += x.TaxAmt;
                        } else if(x._date <= _toDate) {
                            tb.Debit += x.TaxAmt;
                        }
                    }
                }
                return true;
            });
        }        
            //cess sale opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.Cess != 0 && x.IsReturn == false)
                .GroupBy(x => x.Cess)
                .All(group => {
                    // The cess passes sit outside the GST/VAT branch, so they run whatever TaxType
                    // holds. Each rate goes to the OPCESS or IPCESS row for that rate.
                    string accId = "OPCESS" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                tb.opening -= x.CessAmt;
                            } else if(x._date <= _toDate) {
                                tb.Credit += x.CessAmt;
                            }
                        }
                    }
                    return true;
                });
            //cess purchase opening return
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Return)
            .SelectMany(x => x.Data)
            .Where(x => x.Cess != 0)
            .GroupBy(x => x.Cess)
            .All(group => {
                string accId = "OPCESS" + group.Key.ToString();
                TBSingle tb;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if (tb != null) {
                    foreach (var x in group) {
                        if (x._date < _fromDate) {
                            tb.opening += x.CessAmt;
                        } else if (x._date <= _toDate) {
                            tb.Credit += x.CessAmt * -1;
                        }
                    }
                }
                return true;
            });

            //cess sale return opening
            tbSales.SalesData.SelectMany(x => x.Data)
                .Where(x => x.Cess != 0 && x.IsReturn)
                .GroupBy(x => x.Cess)
                .All(group => {
                    string accId = "IPCESS" + group.Key.ToString();
                    TBSingle tb;
                    _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                    if(tb != null) {
                        foreach (var x in group) {
                            if(x._date < _fromDate) {
                                // Cess on sale returns before the period raises the opening, the
                                // same direction as purchases on IP rows.
                                tb.opening += x.CessAmt;
                            } else if(x._date <= _toDate) {
                                tb.Debit += x.CessAmt;
                            }
                        }
                    }
                    return true;
                });
            //cess purchase opening
            tbPurchases.PurchaseData
            .Where(x => x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase)
            .SelectMany(x => x.Data)
            .Where(x => x.Cess != 0)
            .GroupBy(x => x.Cess)
            .All(group => {
                string accId = "IPCESS" + group.Key.ToString();
                TBSingle tb;
                _tbIndex.TryGetValue(accId, out tb); // Use index for faster look-ups
                if(tb != null) {
                    foreach (var x in group) {
                        if(x._date < _fromDate) {
                            tb.opening += x.CessAmt;
                        } else if(x._date <= _toDate) {
                            tb.Debit += x.CessAmt;
                        }
                    }
                }
                return true;
            });
    }


		private static bool IsOpeningOn (System.DateTime openingDate, System.DateTime fromDate) {
			// A MinValue fromDate means no start date. No DateTime is earlier than MinValue, so
			// this always returns false, and every opening balance falls to the period columns
			// below. Otherwise the comparison is by date only and inclusive, so an account opened
			// on fromDate counts as opening.
			if (!(fromDate != System.DateTime.MinValue)) {
				return openingDate < fromDate;
			}
			return openingDate.Date <= fromDate.Date;
		}









    public partial class StockGrouped : StockSingle, INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        private List<StockSingle> _history = new();

        /// <summary>
        /// Excluded from JSON; the list is rebuilt on each load.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] private List<StockSingle> _variants = new();

        /// <summary>
        ///     Asynchronously loads the stock summary data, ensuring redundant executions are prevented.
        /// </summary>
        public async Task LoadStockSummary()
        {
            if (DataLoaded) return; // Already loaded, prevent unnecessary re-execution.

            // IsLoading is set before the first await, so a second call made while this one is
            // suspended returns at once.
            if (IsLoading) return; // Loading in progress, prevent concurrent execution.
            IsLoading = true;

            // A fresh model per load keeps these query results apart from any other loaded data.
            var _summary = new LargeQueryModel();

            // Cleared before loading so a repeated load rebuilds the list instead of appending
            // duplicate rows.
            _variants.Clear();
            await _summary.LoadDetailedStock(null, null, "", UID, false);

            var stockInfo = _summary
                .StockReport
                .FirstOrDefault(x => x.UID == UID);
            // If the report has no row for this UID, the previous history is kept.
            if (stockInfo != null) history = stockInfo.history;

            // Sales count outgoing units as Qty times Bundle, e.g. 3 bundles of 12 give StockOut
            // 36. VCode is blanked when both VName and InvNo are empty.
            _variants.AddRange(_summary.tbSales.SalesData
                .SelectMany(x => x.Data)
                .Where(x => x.UID == UID)
                .Select(x => new StockSingle
                {
                    StockOut = x.Qty * x.Bundle,

                    VIdx = x.salesitems_more.VIdx,
                    InvNo = x.salesitems_more.InvNo,
                    VCode = string.IsNullOrEmpty(x.salesitems_more.VName.ToString()) &&
                            string.IsNullOrEmpty(x.salesitems_more.InvNo)
                        ? ""
                        : x.salesitems_more.VCode,
                    VName = x.salesitems_more.VName,
                    Loc = x.salesitems_more.Location,
                    Loc_id = x.salesitems_more.LocationId
                })
                .ToList());

            // All is used only to visit every group; its lambda always returns true, because a
            // false would stop the remaining groups from being processed.
            _summary.tbPurchases.PurchaseData
                .SelectMany(x => x.Data)
                .Where(x => x.UID == UID)
                .GroupBy(x => new
                {
                    x.VariantMore.invId,
                    x.Loc,
                    x.Loc_id,
                    x.Mode
                })
                .All(x =>
                {
                    // Single-code variants add one row each; a negative adjustment is flipped into
                    // a positive StockOut, e.g. Qty -5 gives StockOut 5.
                    _variants.AddRange(x.SelectMany(a => a.VariantMore.Variants)
                        .Where(b => b.SingleCode)
                        .Select(y => new StockSingle
                        {
                            StockIn = x.Key.Mode == PurchaseMode.Purchase ||
                                      x.Key.Mode == PurchaseMode.InterBranchPurchase ||
                                      x.Key.Mode == PurchaseMode.OpeningStock ||
                                      x.Key.Mode == PurchaseMode.Damage ||
                                      (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty > 0)
                                ? y.Qty
                                : 0,

                            StockOut = x.Key.Mode == PurchaseMode.Return ||
                                       x.Key.Mode == PurchaseMode.OpeningStock && y.Qty < 0 ||
                                       (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty < 0)
                                ? y.Qty * -1
                                : 0,

                            VIdx = y.idx,
                            InvNo = x.Key.invId,
                            VCode = y.Code,
                            VName = y.Name,
                            Loc = x.Key.Loc,
                            Loc_id = x.Key.Loc_id,
                        })
                        .ToList());

                    // Multi-code variants add one row per code, each counting a single unit; the
                    // direction comes from the sign of the variant's Qty.
                    _variants.AddRange(x.SelectMany(a => a.VariantMore.Variants)
                        .Where(b => b.MultiCode && b.CodeList != null && b.CodeList.Any())
                        .SelectMany(b => b.CodeList.Select(y =>
                        {
                            return new StockSingle
                            {
                                StockIn = x.Key.Mode == PurchaseMode.Purchase ||
                                          x.Key.Mode == PurchaseMode.InterBranchPurchase ||
                                          (x.Key.Mode == PurchaseMode.OpeningStock && b.Qty > 0) ||
                                          (x.Key.Mode == PurchaseMode.StockAdjustment && b.Qty > 0)
                                    ? 1
                                    : 0,

                                StockOut = x.Key.Mode == PurchaseMode.Return ||
                                           x.Key.Mode == PurchaseMode.Damage ||
                                           x.Key.Mode == PurchaseMode.OpeningStock && b.Qty < 0 ||
                                           (x.Key.Mode == PurchaseMode.StockAdjustment && b.Qty < 0)
                                    ? -1
                                    : 0,

                                VIdx = b.idx,
                                InvNo = x.Key.invId,
                                VCode = y.Code,
                                VName = b.Name,
                                Loc = x.Key.Loc,
                                Loc_id = x.Key.Loc_id,
                            };
                        }))
                        .ToList());

                    // Lines without variants count Qty plus Free, e.g. Qty 10 and Free 2 gives
                    // StockIn 12; VIdx 0 marks these rows.
                    _variants.AddRange(x.Select(y => new
                        {
                            y.VariantMore,
                            y.Qty,
                            y.Free,
                            y.Loc,
                            y.Loc_id
                        })
                        .Where(a => !a.VariantMore.Variants.Any())
                        .Select(y => new StockSingle
                        {
                            StockIn = x.Key.Mode == PurchaseMode.Purchase ||
                                      x.Key.Mode == PurchaseMode.InterBranchPurchase ||
                                      (x.Key.Mode == PurchaseMode.OpeningStock && y.Qty > 0) ||
                                      (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty > 0)
                                ? y.Qty + y.Free
                                : 0,

                            StockOut = x.Key.Mode == PurchaseMode.Return ||
                                       x.Key.Mode == PurchaseMode.Damage ||
                                       x.Key.Mode == PurchaseMode.OpeningStock && y.Qty < 0 ||
                                       (x.Key.Mode == PurchaseMode.StockAdjustment && y.Qty < 0)
                                ? (y.Qty + y.Free) * -1
                                : 0,

                            VIdx = 0,
                            InvNo = x.Key.invId,
                            Loc = x.Key.Loc,
                            Loc_id = x.Key.Loc_id
                        })
                        .ToList());

                    return true;
                });

            // Produced goods always enter Main Stock, with an empty Loc_id.
            _variants.AddRange(_summary.tbProduction.ProductionData
                .Where(x => x.UID == UID)
                .Select(x => new StockSingle
                {
                    StockIn = x.Qty,
                    Loc = "Main Stock",
                    Loc_id = ""
                })
                .ToList());

            // Components used in production leave Main Stock as bundle times qty.
            _variants.AddRange(_summary.tbProduction.ProductionData
                .SelectMany(x => x.Data)
                .Where(x => x.uid == UID)
                .Select(x => new StockSingle
                {
                    StockOut = x.bundle * x.qty,
                    Loc = "Main Stock",
                    Loc_id = ""
                })
                .ToList());

            // For local transfers the named location gets the opposite movement to the Main Stock
            // row added below, so each local transfer yields two rows that offset each other.
            _variants.AddRange(_summary.tbStockTransfer.StockTransferData
                .SelectMany(x => x.Data)
                .Where(x => x.UID == UID && x.isLocal)
                .Select(x => new StockSingle
                {
                    StockIn = !x.IsStockIn ? x.Qty : 0,
                    StockOut = x.IsStockIn ? x.Qty : 0,
                    Loc = x.location,
                    Loc_id = x.loc_id
                })
                .ToList());

            // Every transfer for this product books a Main Stock movement, whether local or not.
            _variants.AddRange(_summary.tbStockTransfer.StockTransferData
                .SelectMany(x => x.Data)
                .Where(x => x.UID == UID)
                .Select(x => new StockSingle
                {
                    StockIn = x.IsStockIn ? x.Qty : 0,
                    StockOut = !x.IsStockIn ? x.Qty : 0,
                    Loc = "Main Stock",
                    Loc_id = ""
                })
                .ToList());

            // Raised only after every source has been appended, so the view sees the complete
            // list.
            OnPropertyChanged("VariantList");
            OnPropertyChanged("HasVariantStock");
            OnPropertyChanged("DeadstockDays");

            DataLoaded = false;
            IsLoading = false;
        }
    

            public StockGrouped() { }
}



        private TBSingle LedgerOrSuspense(string accId)
        {
            if (string.IsNullOrEmpty(accId)) return null;
            if (_tbIndex.TryGetValue(accId, out TBSingle st)) return st;

            // A per-rate GST/VAT account (e.g. "OP18.0") that has no balance for
            // the period — or an input-tax account with no purchases at all — is
            // genuine and should join the trial balance. It must not be funnelled
            // into Suspense.
            if (accId.Length > 2 && (accId.StartsWith("OP", StringComparison.Ordinal) || accId.StartsWith("IP", StringComparison.Ordinal)) &&
                accId.IndexOfAny("0123456789".ToCharArray()) >= 2)
                return GetOrCreateVirtualTaxAccount(accId);

            if (!_tbIndex.TryGetValue("Suspense_999", out TBSingle suspense))
            {
                suspense = new TBSingle
                {
                    AccID = "Suspense_999",
                    Name = "Suspense (postings to unknown accounts)",
                    MainGroupID = "8",  // Current Liabilities - not income/expense, keeps BS totals consistent
                    SubGroupID = "61",
                    MainHead = "Current Liabilities"
                };
                WholeTrialBal.Add(suspense);
                _tbIndex["Suspense_999"] = suspense;
            }
            return suspense;
        }


        /// <summary>
        /// Looks up a synthetic per-rate tax account, creating it on demand
        /// under subgroup 52 of "Current Liabilities".
        /// </summary>
        private TBSingle GetOrCreateVirtualTaxAccount(string accId, string name = null)
        {
            if (!_tbIndex.TryGetValue(accId, out TBSingle tax))
            {
                tax = new TBSingle
                {
                    AccID = accId,
                    Name = !string.IsNullOrEmpty(name) ? name : AccountsModel.VirtualTaxAccountNameFromId(accId),
                    MainGroupID = "8",
                    SubGroupID = "52",
                    MainHead = "Current Liabilities",
                    opening = 0,
                    Debit = 0,
                    Credit = 0
                };
                WholeTrialBal.Add(tax);
                _tbIndex[accId] = tax;
            }
            return tax;
        }


        /// <summary>
        /// Places each exchange gain/loss account (subgroup 167) by its net
        /// balance: a credit balance puts it under "Expenses (Indirect)" (12),
        /// anything else under "Exchange gain/loss" (15).
        /// </summary>
        private void PlaceExchangeGainLoss(bool periodOnly)
        {
            foreach (var acc in WholeTrialBal)
            {
                if (acc.SubGroupID != "167") continue;

                // Only accounts under Exchange gain/loss (15) or Expenses (Indirect) (12) are moved.
                if (acc.MainGroupID != "15" && acc.MainGroupID != "12") continue;

                double net = periodOnly && (acc.Debit != 0 || acc.Credit != 0)
                    ? acc.Debit - acc.Credit
                    : acc.opening + acc.Debit - acc.Credit;
                acc.MainGroupID = net < -0.004 ? "12" : "15";
            }
        }


        /// <summary>
        /// "(TO 400.00 X 4.00)" — the line printed under a foreign-currency account.
        /// Empty for single-currency accounts.
        /// </summary>
        internal static string ForeignAmountNote(double amt, AccTransMoreDetails more)
        {
            if (more == null || more.ConvertRate == 1 || more.ConvertRate <= 0 || string.IsNullOrWhiteSpace(more.ConvertTo)) return "";
            int round = Math.Clamp(more.ConvertRound, 0, 6);
            double foreign = Math.Round(amt * more.ConvertRate, round);
            double applied = foreign != 0 ? amt / foreign : (1 / more.ConvertRate);
            return $" ({more.ConvertTo} {string.Format("{0:N" + round + "}", foreign)} x {applied:0.00##})";
        }

        // ── Outlet stock movement data, queried in parallel ──
        private async Task<bool> LoadOutletStockAsync(DateTime toDate)
        {
            // A consolidated report has no outlet scope, so the outlet data is cleared to null to
            // mark company mode, and the load counts as a success.
            if (PelbeVanBranchScope.ReportIsConsolidated) { _outletStock = null; return true; }   // Any branch: company mode
            var d = new OutletStockData();

            // The union adds an empty key beside every location key, so the scope filter can also
            // admit the empty key and not only real locations.
            var locs = "SELECT z.`k` FROM (SELECT '' AS `k` UNION ALL SELECT CONCAT('LC_', `id`) FROM `location`) z WHERE 1=1 " + PelbeVanBranchScope.ReportStockLocAnd("z.`k`");
            await foreach (var k in PelbeVanDb.MySQLStreamAsync(locs, r => PelbeVanDb.SafeStr(r, "k")).ConfigureAwait(false)) d.Keys.Add(k ?? "");
            // Known gets every location key with no branch filter, while Keys above holds only the
            // keys in the report's scope.
            await foreach (var k in PelbeVanDb.MySQLStreamAsync("SELECT CONCAT('LC_', `id`) AS `k` FROM `location`", r => PelbeVanDb.SafeStr(r, "k")).ConfigureAwait(false)) d.Known.Add(k ?? "");

            // All five loads run at once. If any returns false, the method returns before the
            // assignment, so _outletStock keeps whatever it held before.
            if ((await Task.WhenAll(
                    d.Sales.LoadDetailedData(toDate),
                    d.Purchases.LoadDetailedData(toDate),
                    d.Production.LoadData(toDate),
                    d.OutletProduction.LoadData(toDate, null, null, OutletScope.StockLocations),
                    LoadTransferRowsAsync(d.Transfers, toDate)
                ).ConfigureAwait(false)).Any(x => !x))
                return false;

            _outletStock = d;
            return true;
        }


        // Raw transfer rows for the outlet filter; applied in BuildOutletStock
        private static async Task<bool> LoadTransferRowsAsync(List<TransferRow> rows, DateTime toDate)
        {
            rows.Clear();
            // Quantity is converted to base units by the UoM.Conv factor in moredetails. It falls
            // back to 1 when the JSON is invalid or Conv is blank, so 3 cases with Conv 12 become
            // 36. bp and tx default to 0.
            var query = "SELECT `transferdate`, `uid`, (`quantity` * CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(NULLIF(`moredetails`->>'$.UoM.Conv',''), 1) ELSE 1 END) AS `quantity`, `inout`, `loc_id`, " +
                        "COALESCE(" + TransferThisEndSql + ", '') AS `ThisLoc`, COALESCE(`moredetails`->>'$.bp',0) AS 'bp', COALESCE(`moredetails`->>'$.tx',0) AS 'tx' " +
                        $"FROM `stocktransfer` WHERE `status` != 'Disabled' AND `transferdate` <= '{toDate:yyyy-MM-dd}'";
            var local = LocalTransferLocIds();
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(query, r => new TransferRow
            {
                Date = r.GetDateTime(0),
                Uid = PelbeVanDb.SafeStr(r, "uid"),
                Qty = PelbeVanDb.SafeDbl(r, "quantity"),
                In = string.Equals(PelbeVanDb.SafeStr(r, "inout"), "In", StringComparison.OrdinalIgnoreCase),
                Local = local.Contains(PelbeVanDb.SafeStr(r, "loc_id")),
                Loc = PelbeVanDb.SafeInt(r, "loc_id"),
                ThisKey = LocKeyOf(r.GetString(5)),
                OtherKey = LocKeyOf(PelbeVanDb.SafeStr(r, "loc_id")),
                RowBp = ParseCost(r.GetString(6)),
                RowTax = ParseTax(r.GetString(7))
            }).ConfigureAwait(false)) rows.Add(r);
            // An empty row list is still a success.
            return true;
        }


        // Assemble the outlet's stock figures: opening and closing at this outlet's locations at the company
        // moving average, with kind shares to split the company's movements by kind
        private void BuildOutletStock(OutletStockData d, StockValuationResult valuation, List<StockMove> moves,
            List<string> locs, DateTime _fromDate, DateTime _toDate)
        {
            // Values a quantity at the company average, value × qty ÷ company qty: company 100
            // units worth 500, outlet 20 units gives 100. A zero company quantity gives 0 instead
            // of dividing by zero.
            decimal Share(decimal qty, StockPosition company) =>
                company.Qty == 0m ? 0m : company.Value * qty / company.Qty;

            var openQty = new Dictionary<string, decimal>(StringComparer.Ordinal);    // at the outlet, before the period
            var closeQty = new Dictionary<string, decimal>(StringComparer.Ordinal);    // at the outlet, at the period's end
            var kindQty = new Dictionary<(string, StockMoveKind), decimal>();          // at the outlet, in the period, by kind

            void Count(DateTime date, string uid, StockMoveKind kind, decimal qtyIn, decimal qtyOut)
            {
                // Anything after the period end is left out of every total, including closing.
                if (date > _toDate) return;
                uid ??= "";
                var delta = qtyIn - qtyOut;
                // Before the period, only the net goes to opening. Inside it, the kind total takes
                // the gross in plus out, so an in of 5 and an out of 5 count as 10, not 0.
                if (date < _fromDate)
                    openQty[uid] = openQty.GetValueOrDefault(uid) + delta;
                else
                    kindQty[(uid, kind)] = kindQty.GetValueOrDefault((uid, kind)) + Math.Abs(qtyIn) + Math.Abs(qtyOut);
                // Closing takes every net delta up to the period end, so it is opening plus the
                // period's net.
                closeQty[uid] = closeQty.GetValueOrDefault(uid) + delta;
            }

            // moves and locs are read by the same index, so locs needs at least as many entries as
            // moves.
            for (int i = 0; i < moves.Count; i++)
                if (d.Ours(locs[i]))
                    Count(moves[i].Date, moves[i].Uid, moves[i].Kind, moves[i].QtyIn, moves[i].QtyOut);

            // Production: the finished good coming in, the ingredients going out, quantity times yield
            foreach (var prod in d.OutletProduction.ProductionData)
            {
                // The finished good counts as stock in under ProductionOut. Each ingredient's
                // per-unit qty is multiplied by the batch size: 0.2 per unit × 50 units takes 10
                // out.
                Count(prod._date, prod.UID, StockMoveKind.ProductionOut, StockValuationEngine.ToDec(prod.Qty), 0m);
                foreach (var m in prod.Data)
                    Count(prod._date, m.uid, StockMoveKind.ProductionConsumption, 0m, StockValuationEngine.ToDec(m.qty * prod.Qty));
            }

            // Transfers to or from another outlet: they vanish from the company total, so here they are a
            // movement at this outlet at the source's cost. Both ends here: they cancel inside the outlet.
            InterOutletTransfers.Clear();
            foreach (var t in d.Transfers.Where(x => x.Local))
            {
                bool thisIsOurs = d.Ours(t.ThisKey), otherIsOurs = d.Ours(t.OtherKey);
                // A transfer with both ends at this outlet, or neither, is skipped. Only one that
                // crosses the outlet boundary moves stock here.
                if (thisIsOurs == otherIsOurs || t.Date > _toDate) continue;

                // When only the other end is ours, the row's direction is read from the other
                // side, so it flips.
                bool received = thisIsOurs ? t.In : !t.In;
                var qty = StockValuationEngine.ToDec(t.Qty);
                Count(t.Date, t.Uid, received ? StockMoveKind.TransferIn : StockMoveKind.TransferOut,
                    received ? qty : 0m, received ? 0m : qty);

                // The row's own cost is used when it is positive. Otherwise the company closing
                // average is used, and 0 when the product has none.
                double cost0 = t.Bp > 0 ? t.Bp : (double)(valuation.Closing.TryGetValue(t.Uid ?? "", out var c0) ? c0.AvgCost : 0m);
                InterOutletTransfers.Add((t.Date, t.Qty * cost0, received));
            }

            // Kind shares: what share of each company kind's flow belonged to this outlet
            _outletKindShare = new Dictionary<(string, StockMoveKind), decimal>();
            foreach (var (key, kindFlow) in valuation.PeriodByKind)
            {
                decimal kindTotal = Math.Abs(kindFlow.QtyIn) + Math.Abs(kindFlow.QtyOut);
                decimal ours = kindQty.GetValueOrDefault(key);
                // The share is capped at 1. Kinds with no flow here get no entry, so StockNetOut
                // scales them by 0.
                if (kindTotal != 0 && ours != 0) _outletKindShare[key] = Math.Min(1m, ours / kindTotal);
            }

            TrialBalStockOpening.Clear();
            TrialBalStockInBetween.Clear();
            TrialBalStockClosing.Clear();

            // Opening for sales, closing for the balance sheet; both at the outlet, valued with the company
            // moving average (the same figure a company-wide run would have given for these products)
            foreach (var (UID, qty) in openQty)
            {
                valuation.Opening.TryGetValue(UID, out var p);
                TrialBalStockOpening.Add(new StockSingle

                {
                    UID = UID, StockOpening = (double)qty, BuyingTotal = (double)Share(qty, p), AverageBuyingCost = (double)p.AvgCost,
                    _date = _fromDate, descri = "Opening stock at the outlet's locations, company moving average"
                });
            }
            foreach (var (UID, qty) in closeQty)
            {
                valuation.Closing.TryGetValue(UID, out var p);
                // A negative closing quantity is shown as StockOut instead of a negative StockIn.
                double q = (double)qty;
                TrialBalStockClosing.Add(new StockSingle
                {
                    UID = UID, StockOpening = 0, StockIn = q > 0 ? q : 0, StockOut = q < 0 ? -q : 0,
                    BuyingTotal = (double)Share(qty, p), AverageBuyingCost = (double)p.AvgCost, _date = _toDate,
                    descri = "Closing stock at the outlet's locations, company moving average"
                });
            }
        }


        // Net movement in the period for one kind at the outlet (outlet's share of the company's)
        private double StockNetOut(StockValuationResult v, params StockMoveKind[] kinds)
        {
            // Without kind shares, the company's net figure is used unscaled.
            if (_outletKindShare is null) return (double)v.NetOut(kinds);
            return (double)v.PeriodByKind.Where(x => kinds.Contains(x.Key.Item2))
                .Sum(x => x.Value.NetOut * _outletKindShare.GetValueOrDefault(x.Key));
        }


        // ── Stock memo: the adjustment lines posted to the trial balance straight off the moves ──
        public double StockMemoShortage => StockAdjustmentLines.GetValueOrDefault("Shortage");

        public double StockMemoDamage => StockAdjustmentLines.GetValueOrDefault("Damage");

        public double StockMemoGain => StockAdjustmentLines.GetValueOrDefault("Gain");

        /// <summary>
        /// Half a cent is the noise threshold. Abnormal loss is not part of this test.
        /// </summary>
        public bool HasStockMemo => Math.Abs(StockMemoShortage) + Math.Abs(StockMemoDamage) + Math.Abs(StockMemoGain) > 0.005;


        // The memo figures and their account postings: adjustment lines by account rule, losses into a line of their own
        private void ApplyStockAdjustmentLines()
        {
            // Cleared before the null check, so with no valuation every memo figure reads 0.
            StockAdjustmentLines.Clear();
            var v = StockValuation;
            if (v is null) return;
            var rules = PelbevanPref._orgRules?.InventoryAccounting ?? new InventoryAccountingRules();

            // Each kind's net movement out at cost; a gain is the negative of its net out
            double shortage = StockNetOut(v, StockMoveKind.AdjustmentOut);
            double damage = StockNetOut(v, StockMoveKind.Damage);
            // A gain is usually a negative net out, so negating it makes it positive.
            double gain = -StockNetOut(v, StockMoveKind.AdjustmentIn);
            double abnormal = StockNetOut(v, StockMoveKind.AbnormalLoss);
            StockAdjustmentLines["Abnormal"] = abnormal;
            StockAdjustmentLines["Shortage"] = shortage;
            StockAdjustmentLines["Damage"] = damage;
            StockAdjustmentLines["Gain"] = gain;

            // Each line by its account rule
            double charged = MoveStockToPL(rules.ShortageAcc, shortage, true) + MoveStockToPL(rules.DamageAcc, damage, true);
            double abnormalCharged = MoveStockToPL(rules.AbnormalLossAcc, abnormal, true);
            // Whatever part of the abnormal loss no account took goes to a line of its own. If the
            // account is missing, all 300 of a 300 loss land there.
            PostStockLine("StockAbnormalLoss_999", "Loss of Stock (theft, fire, flood)", "15", "168", abnormal - abnormalCharged);
            // All of the abnormal loss counts as lost stock, whether an account took it or the
            // line above did.
            charged += abnormal;
            // -gain is the signed net out again, so a gain of 80 passes -80, which credits 80 and
            // returns -80.
            double credited = MoveStockToPL(rules.ExcessGainAcc, -gain, false);
            StockAdjustmentLines["LostToPL"] = charged;
            StockAdjustmentLines["FoundToPL"] = -credited;

            // What left the trial balance without selling, straight to profit and loss: the cross-check lines
            PostStockLine("StockLostToPL_999", "Less: Goods lost (transferred to P&L)", "17", "176", -charged);
            PostStockLine("StockFoundToPL_999", "Add: Stock found (transferred to P&L)", "17", "176", -credited);
        }


        // Move an amount of stock into a loss or gain account; only an account of the groups allowed
        // for losses or for gains takes it
        private double MoveStockToPL(string acc, double amount, bool loss)
        {
            // A blank account or a near-zero amount posts nothing and returns 0, so the caller
            // sees nothing moved.
            if (Math.Abs(amount) < 1e-7 || string.IsNullOrWhiteSpace(acc)) return 0;
            // Losses go only to accounts in groups 14 or 15, and gains only to group 12. Any other
            // account returns 0.
            var plAcc = WholeTrialBal.FirstOrDefault(x => x.AccID == acc && (loss
                ? x.gid is 14d or 15d
                : x.gid == 12d));
            if (plAcc is null) return 0;
            // A negative amount is credited with its sign flipped, so Credit stays positive.
            if (amount > 0) plAcc.Debit += amount; else plAcc.Credit -= amount;
            return amount;
        }


        /// <summary>Adds the amount to a virtual trial balance line, creating the line when it is missing</summary>
        private void PostStockLine(string virtualId, string name, string gid, string sid, double amount)
        {
            if (Math.Abs(amount) < 1e-7) return;
            var acc = WholeTrialBal.FirstOrDefault(x => x.AccID == virtualId);
            // The line is created only when there is a non-zero amount to post.
            if (acc is null) WholeTrialBal.Add(acc = new TBSingle { AccID = virtualId, Name = name, MainGroupID = gid, SubGroupID = sid });
            if (amount > 0) acc.Debit += amount; else acc.Credit -= amount;
        }


        /// <summary>True when the list has rows that carry tax but the business has no tax type -
        /// the rows can then not be split into taxable supplies and the tax accounts are missing</summary>
        public bool TaxTypeMissing { get; private set; }


        private void CheckTaxType()
        {
            string taxType = PelbevanPref._govRules?.TaxType ?? "";
            // GST and VAT must match exactly, while TAX FREE matches in any case. Expense rows
            // count only with positive tax, but sales and purchase rows count with any non-zero
            // rate or cess.
            bool missing = taxType != "GST"
                && taxType != "VAT"
                && !string.Equals(taxType, "TAX FREE", StringComparison.OrdinalIgnoreCase)
                && (tbSales.TaxAggregates.Any(x => x.TaxPer != 0 || x.Cess != 0)
                    || tbPurchases.PurchaseData.Any(p => p.Data.Any(l => l.TaxPer != 0 || l.Cess != 0))
                    || tbExpense.ExpenseData.Any(e => e.Tax > 0));

            string message = !missing ? ""
                : "Bills or purchases here carry tax, but without a tax type (GST, VAT or Tax Free) the tax " +
                  "accounts are not made, so this report leaves the tax out and will not balance. Set the tax " +
                  "type under Government Rules, then search again.";

            // Notifications go out only when the flag or the message changes.
            if (missing == TaxTypeMissing && message == TaxTypeMessage) return;   // nothing changed; notify only once
            TaxTypeMissing = missing;
            TaxTypeMessage = message;
            OnPropertyChanged(nameof(TaxTypeMissing));
            OnPropertyChanged(nameof(TaxTypeMessage));
        }


        // A tax-free business
        private static bool IsTaxFree => string.Equals(PelbevanPref._govRules?.TaxType, "TAX FREE", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// This class turns one reader row into a TransferRow, using local to flag rows whose
        /// loc_id is in that set.
        /// </summary>
        private sealed class TransferRowReader
        {
            public System.Collections.Generic.HashSet<string> local;

            public System.Func<MySqlConnector.MySqlDataReader, LargeQueryModel.TransferRow> readRow;

            public TransferRowReader()
            {
            }

            internal LargeQueryModel.TransferRow ReadRow(MySqlConnector.MySqlDataReader r)
            {
                string locId = ZendeRix.cs.PelbeVanDb.SafeStr(r, "loc_id");
                // transferdate is read directly rather than through a Safe helper, so the column
                // must not be NULL or the read throws.
                System.DateTime transferDate = r.GetDateTime("transferdate");
                string uid = ZendeRix.cs.PelbeVanDb.SafeStr(r, "uid");
                double quantity = ZendeRix.cs.PelbeVanDb.SafeDouble(r, "quantity");
                // Only the exact string "In" marks an incoming row; any other value, empty
                // included, is treated as not incoming.
                bool isIn = ZendeRix.cs.PelbeVanDb.SafeStr(r, "inout") == "In";
                // The local check uses the raw loc_id, while the two keys below go through
                // LocKeyOf.
                bool isLocal = this.local.Contains(locId);
                string thisLocKey = LargeQueryModel.LocKeyOf(ZendeRix.cs.PelbeVanDb.SafeStr(r, "ThisLoc"));
                string locKey = LargeQueryModel.LocKeyOf(locId);
                return new LargeQueryModel.TransferRow(transferDate, uid, quantity, isIn, isLocal, thisLocKey, locKey, ZendeRix.cs.ZendeRixHelper.ToDouble(ZendeRix.cs.PelbeVanDb.SafeStr(r, "bp")), ZendeRix.cs.ZendeRixHelper.ToDouble(ZendeRix.cs.PelbeVanDb.SafeStr(r, "tx")));
            }
        }


        private sealed partial class TaxLineBuilder
        {
            /// <summary>
            /// This is per-run state for building tax ledger lines: the taxFree switch and the
            /// period bounds used by every filter below. These must be set before BuildServiceLine, BuildSaleLine, BuildPurchaseLine
            /// or BuildTransferInLine is called.
            /// </summary>
            public bool taxFree;

            public System.DateTime _fromDate;

            public System.DateTime _toDate;

            public LargeQueryModel owner;

            /// <summary>
            /// These delegate caches stay null until the first grouping call, then are reused for
            /// every group this instance handles. They are bound to this instance, so taxFree,
            /// _fromDate and _toDate are read when Sum runs, not when the delegate is created.
            /// </summary>
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> serviceOpeningFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> serviceOpeningSelector;

            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> serviceDebitFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> serviceDebitSelector;

            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> serviceCreditFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> serviceCreditSelector;

            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> saleOpeningFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> saleOpeningSelector;

            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> saleDebitFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> saleDebitSelector;

            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool> saleCreditFilter;
            public System.Func<LargeQueryModel.TBSalesList.TaxAgg, double> saleCreditSelector;

            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> purchaseOpeningFilter;
            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> purchaseOpeningSelector;

            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> purchaseDebitFilter;
            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> purchaseDebitSelector;

            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> purchaseCreditFilter;
            public System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> purchaseCreditSelector;

            public System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> transferOpeningFilter;
            public System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> transferDebitFilter;

            public System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> avzg;
            public System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> avzh;
            public TaxLineBuilder()
            {
            }
            /// <summary>
            /// This is the sales amount for one TaxAgg. Debit and Credit use it unsigned, and the
            /// opening selectors apply a sign to it.
            /// </summary>
            internal double SaleAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                if (!taxFree)
                {
                    return x.Taxable;
                }
                // With taxFree, the tax and cess are folded into the amount; otherwise only the
                // taxable value counts. For example, Taxable 100, TaxAmtWithoutCess 18 and CessAmt
                // 1 give 119 with taxFree and 100 without.
                return x.Taxable + x.TaxAmtWithoutCess + x.CessAmt;
            }

            /// <summary>
            /// This is the purchase amount for one item, shared by the opening, Debit and Credit
            /// selectors.
            /// </summary>
            internal double PurchaseAmount(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                if (!taxFree)
                {
                    return x.Taxable;
                }
                // With taxFree the whole GTotal is used; otherwise only Taxable. Sales build their
                // tax-inclusive amount from their own parts in SaleAmount instead.
                return x.GTotal;
            }

            /// <summary>
            /// Builds the service-sales line for one tax rate; g holds every TaxAgg at that rate,
            /// both before and inside the period.
            /// </summary>
            internal LargeQueryModel.TBSingle BuildServiceLine(System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> g)
            {
                LargeQueryModel.TBSingle obj = new LargeQueryModel.TBSingle();
                // The rate is appended through double's culture-sensitive ToString, so the same
                // rate can give different AccIDs under different cultures; a key of 18 gives
                // "TaxService_18". The key is a double, so rates that differ by any fraction form
                // separate groups and separate lines.
                obj.AccID = "TaxService_" + g.Key;
                System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(21, 1);
                defaultInterpolatedStringHandler.AppendLiteral("Tax Service sale of ");
                defaultInterpolatedStringHandler.AppendFormatted<double>(g.Key);
                defaultInterpolatedStringHandler.AppendLiteral("%");
                obj.Name = defaultInterpolatedStringHandler.ToStringAndClear();
                // The service line uses subgroup 104 and the sale line uses 103, both under main
                // group 11.
                obj.MainGroupID = "11";
                obj.SubGroupID = "104";
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate;
                if ((predicate = serviceOpeningFilter) == null)
                {
                    predicate = (serviceOpeningFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(ServiceIsBeforePeriod));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source, predicate);
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector;
                if ((selector = serviceOpeningSelector) == null)
                {
                    selector = (serviceOpeningSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(ServiceSignedAmount));
                }
                // Opening is the negated sum of signed amounts dated before _fromDate, with sales
                // positive and returns negative. For example, a sale of 100 and a return of 30
                // before the period give -(100 - 30) = -70.
                obj.opening = -System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock, selector);
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source2 = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate2;
                if ((predicate2 = serviceDebitFilter) == null)
                {
                    predicate2 = (serviceDebitFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(ServiceIsInPeriodForDebit));
                }
                // Debit takes only in-period returns, and adds them unsigned through
                // ServiceDebitAmount; sales go to Credit below. For example, an in-period sale of
                // 200 and a return of 50 give Debit 50 and Credit 200.
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock2 = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source2, predicate2), LargeQueryModel.CachedFilters.serviceIsReturn ?? (LargeQueryModel.CachedFilters.serviceIsReturn = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(LargeQueryModel.CachedFilters.Instance.ServiceIsReturn)));
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector2;
                if ((selector2 = serviceDebitSelector) == null)
                {
                    selector2 = (serviceDebitSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(ServiceDebitAmount));
                }
                // Sum over an empty filter is 0, so a rate with only earlier entries still gets a
                // line with Debit and Credit of 0.
                obj.Debit = System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock2, selector2);
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source3 = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate3;
                if ((predicate3 = serviceCreditFilter) == null)
                {
                    predicate3 = (serviceCreditFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(ServiceIsInPeriodForCredit));
                }
                // Credit takes only in-period entries that are not returns.
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock3 = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source3, predicate3), LargeQueryModel.CachedFilters.serviceIsNotReturn ?? (LargeQueryModel.CachedFilters.serviceIsNotReturn = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(LargeQueryModel.CachedFilters.Instance.ServiceIsNotReturn)));
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector3;
                if ((selector3 = serviceCreditSelector) == null)
                {
                    selector3 = (serviceCreditSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(ServiceCreditAmount));
                }
                obj.Credit = System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock3, selector3);
                return obj;
            }

            internal bool ServiceIsBeforePeriod(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return x._date < this._fromDate;
            }

            internal double ServiceSignedAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                // Returns count negative so they offset sales in the opening total.
                return this.SaleAmount(x) * (x.IsReturn ? -1 : 1);
            }

            /// <summary>
            /// Both period ends are inclusive and are compared as full DateTime values. If
            /// _fromDate is after _toDate, nothing matches and the total is 0.
            /// </summary>
            internal bool ServiceIsInPeriodForDebit(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double ServiceDebitAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return this.SaleAmount(x);
            }

            internal bool ServiceIsInPeriodForCredit(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double ServiceCreditAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return this.SaleAmount(x);
            }

            /// <summary>
            /// This mirrors BuildServiceLine for goods sales, with AccID prefix "TaxSale_" and subgroup 103.
            /// </summary>
            internal LargeQueryModel.TBSingle BuildSaleLine(System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> g)
            {
                LargeQueryModel.TBSingle obj = new LargeQueryModel.TBSingle();
                obj.AccID = "TaxSale_" + g.Key;
                System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(13, 1);
                defaultInterpolatedStringHandler.AppendLiteral("Tax Sale of ");
                defaultInterpolatedStringHandler.AppendFormatted<double>(g.Key);
                defaultInterpolatedStringHandler.AppendLiteral("%");
                obj.Name = defaultInterpolatedStringHandler.ToStringAndClear();
                obj.MainGroupID = "11";
                obj.SubGroupID = "103";
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate;
                if ((predicate = saleOpeningFilter) == null)
                {
                    predicate = (saleOpeningFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(SaleIsBeforePeriod));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source, predicate);
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector;
                if ((selector = saleOpeningSelector) == null)
                {
                    selector = (saleOpeningSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(SaleSignedAmount));
                }
                // This uses the same sign rule as the service line. Sales before the period count
                // positive, returns count negative, and the total is negated, so net sales give a
                // negative opening.
                obj.opening = -System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock, selector);
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source2 = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate2;
                if ((predicate2 = saleDebitFilter) == null)
                {
                    predicate2 = (saleDebitFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(SaleIsInPeriodForDebit));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock2 = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source2, predicate2), LargeQueryModel.CachedFilters.saleIsReturn ?? (LargeQueryModel.CachedFilters.saleIsReturn = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(LargeQueryModel.CachedFilters.Instance.SaleIsReturn)));
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector2;
                if ((selector2 = saleDebitSelector) == null)
                {
                    selector2 = (saleDebitSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(SaleDebitAmount));
                }
                obj.Debit = System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock2, selector2);
                System.Linq.IGrouping<double, LargeQueryModel.TBSalesList.TaxAgg> source3 = g;
                Func<LargeQueryModel.TBSalesList.TaxAgg, bool> predicate3;
                if ((predicate3 = saleCreditFilter) == null)
                {
                    predicate3 = (saleCreditFilter = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(SaleIsInPeriodForCredit));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBSalesList.TaxAgg> filteredStock3 = System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(System.Linq.Enumerable.Where<LargeQueryModel.TBSalesList.TaxAgg>(source3, predicate3), LargeQueryModel.CachedFilters.saleIsNotReturn ?? (LargeQueryModel.CachedFilters.saleIsNotReturn = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, bool>(LargeQueryModel.CachedFilters.Instance.SaleIsNotReturn)));
                Func<LargeQueryModel.TBSalesList.TaxAgg, double> selector3;
                if ((selector3 = saleCreditSelector) == null)
                {
                    selector3 = (saleCreditSelector = new System.Func<LargeQueryModel.TBSalesList.TaxAgg, double>(SaleCreditAmount));
                }
                obj.Credit = System.Linq.Enumerable.Sum<LargeQueryModel.TBSalesList.TaxAgg>(filteredStock3, selector3);
                return obj;
            }

            internal bool SaleIsBeforePeriod(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return x._date < this._fromDate;
            }

            internal double SaleSignedAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return this.SaleAmount(x) * (x.IsReturn ? -1 : 1);
            }

            internal bool SaleIsInPeriodForDebit(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double SaleDebitAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return this.SaleAmount(x);
            }

            internal bool SaleIsInPeriodForCredit(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double SaleCreditAmount(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return this.SaleAmount(x);
            }

            /// <summary>
            /// Builds the purchase line for one tax rate from every item at that rate, of any mode.
            /// </summary>
            internal LargeQueryModel.TBSingle BuildPurchaseLine(System.Linq.IGrouping<double, LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> g)
            {
                LargeQueryModel.TBSingle obj = new LargeQueryModel.TBSingle();
                obj.AccID = "TaxPurchase_" + g.Key;
                System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(17, 1);
                defaultInterpolatedStringHandler.AppendLiteral("Tax Purchase of ");
                defaultInterpolatedStringHandler.AppendFormatted<double>(g.Key);
                defaultInterpolatedStringHandler.AppendLiteral("%");
                obj.Name = defaultInterpolatedStringHandler.ToStringAndClear();
                obj.MainGroupID = "17";
                obj.SubGroupID = "176";
                System.Linq.IGrouping<double, LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> source = g;
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> predicate;
                if ((predicate = purchaseOpeningFilter) == null)
                {
                    predicate = (purchaseOpeningFilter = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool>(PurchaseIsBeforePeriod));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> filteredStock = System.Linq.Enumerable.Where<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(source, predicate);
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> selector;
                if ((selector = purchaseOpeningSelector) == null)
                {
                    selector = (purchaseOpeningSelector = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double>(PurchaseOpeningAmount));
                }
                // Unlike the sales lines, the purchase opening is not negated and ignores Mode.
                // Every item dated before _fromDate, returns included, adds its PurchaseAmount as a
                // positive value.
                obj.opening = System.Linq.Enumerable.Sum<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(filteredStock, selector);
                System.Linq.IGrouping<double, LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> source2 = g;
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> predicate2;
                if ((predicate2 = purchaseDebitFilter) == null)
                {
                    predicate2 = (purchaseDebitFilter = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool>(PurchaseIsInPeriodForDebit));
                }
                // Debit covers in-period Purchase and InterBranchPurchase items. In-period items
                // of any mode other than these and Return land in neither Debit nor Credit.
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> filteredStock2 = System.Linq.Enumerable.Where<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(System.Linq.Enumerable.Where<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(source2, predicate2), LargeQueryModel.CachedFilters.isPurchaseOrInterBranch ?? (LargeQueryModel.CachedFilters.isPurchaseOrInterBranch = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool>(LargeQueryModel.CachedFilters.Instance.IsPurchaseOrInterBranch)));
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> selector2;
                if ((selector2 = purchaseDebitSelector) == null)
                {
                    selector2 = (purchaseDebitSelector = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double>(PurchaseDebitAmount));
                }
                obj.Debit = System.Linq.Enumerable.Sum<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(filteredStock2, selector2);
                System.Linq.IGrouping<double, LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> source3 = g;
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool> predicate3;
                if ((predicate3 = purchaseCreditFilter) == null)
                {
                    predicate3 = (purchaseCreditFilter = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool>(PurchaseIsInPeriodForCredit));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> filteredStock3 = System.Linq.Enumerable.Where<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(System.Linq.Enumerable.Where<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(source3, predicate3), LargeQueryModel.CachedFilters.isPurchaseReturn ?? (LargeQueryModel.CachedFilters.isPurchaseReturn = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, bool>(LargeQueryModel.CachedFilters.Instance.IsPurchaseReturn)));
                Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double> selector3;
                if ((selector3 = purchaseCreditSelector) == null)
                {
                    selector3 = (purchaseCreditSelector = new System.Func<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem, double>(PurchaseCreditAmount));
                }
                obj.Credit = System.Linq.Enumerable.Sum<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem>(filteredStock3, selector3);
                return obj;
            }

            internal bool PurchaseIsBeforePeriod(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                return x._date < this._fromDate;
            }

            internal double PurchaseOpeningAmount(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                return this.PurchaseAmount(x);
            }

            internal bool PurchaseIsInPeriodForDebit(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double PurchaseDebitAmount(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                return this.PurchaseAmount(x);
            }

            internal bool PurchaseIsInPeriodForCredit(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }

            internal double PurchaseCreditAmount(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                // Returns are negated here, so Credit comes out negative when the amounts are
                // positive. For example, a return with Taxable 60 and taxFree false gives -60.
                return this.PurchaseAmount(x) * -1.0;
            }

            /// <summary>
            /// Builds the incoming stock-transfer line for one tax rate. It has no in-or-out or
            /// local filter of its own, so g must already hold only the items meant for this line.
            /// </summary>
            internal LargeQueryModel.TBSingle BuildTransferInLine(System.Linq.IGrouping<double, LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> g)
            {
                LargeQueryModel.TBSingle obj = new LargeQueryModel.TBSingle();
                obj.AccID = "TaxStockTransferIn_" + g.Key;
                System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(24, 2);
                defaultInterpolatedStringHandler.AppendLiteral("Stock Transfer (in) of ");
                // TaxType is written directly before the rate with no space between them.
                defaultInterpolatedStringHandler.AppendFormatted(PelbevanPref._govRules.TaxType);
                defaultInterpolatedStringHandler.AppendFormatted<double>(g.Key);
                defaultInterpolatedStringHandler.AppendLiteral("%");
                obj.Name = defaultInterpolatedStringHandler.ToStringAndClear();
                // Incoming transfers share the purchase tax groups 17 and 176.
                obj.MainGroupID = "17";
                obj.SubGroupID = "176";
                System.Linq.IGrouping<double, LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> source = g;
                Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> predicate;
                if ((predicate = transferOpeningFilter) == null)
                {
                    predicate = (transferOpeningFilter = new System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool>(TransferIsBeforePeriod));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> source2 = System.Linq.Enumerable.Where<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem>(source, predicate);
                // Transfers are valued as bp times Qty and ignore taxFree. For example, bp 40 and
                // Qty 3 add 120.
                obj.opening = System.Linq.Enumerable.Sum<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem>(source2, LargeQueryModel.CachedFilters.transferOpeningValue ?? (LargeQueryModel.CachedFilters.transferOpeningValue = new System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, double>(LargeQueryModel.CachedFilters.Instance.TransferOpeningValue)));
                System.Linq.IGrouping<double, LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> source3 = g;
                Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool> predicate2;
                if ((predicate2 = transferDebitFilter) == null)
                {
                    predicate2 = (transferDebitFilter = new System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, bool>(TransferIsInPeriod));
                }
                System.Collections.Generic.IEnumerable<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> source4 = System.Linq.Enumerable.Where<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem>(source3, predicate2);
                // Only opening and Debit are set here; Credit keeps whatever value TBSingle starts
                // with.
                obj.Debit = System.Linq.Enumerable.Sum<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem>(source4, LargeQueryModel.CachedFilters.transferDebitValue ?? (LargeQueryModel.CachedFilters.transferDebitValue = new System.Func<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem, double>(LargeQueryModel.CachedFilters.Instance.TransferDebitValue)));
                return obj;
            }

            internal bool TransferIsBeforePeriod(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                return x._date < this._fromDate;
            }

            internal bool TransferIsInPeriod(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                if (x._date >= this._fromDate)
                {
                    return x._date <= this._toDate;
                }
                return false;
            }
        }


        private sealed partial class CachedFilters
        {
            /// <summary>
            /// This is a single shared instance whose methods use no instance state. That lets the
            /// delegates built from them be cached in static fields and shared by all callers.
            /// </summary>
            public static readonly LargeQueryModel.CachedFilters Instance = new LargeQueryModel.CachedFilters();

            public CachedFilters()
            {
            }

            internal System.Collections.Generic.IEnumerable<LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem> PurchaseItems(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice x)
            {
                return x.Data;
            }

            internal bool IsNotLocalRow(LargeQueryModel.TransferRow x)
            {
                // Keeps only rows whose Local is false.
                return !x.Local;
            }

            internal bool IsNotLocalTransfer(LargeQueryModel.TBStockTransferList.TBStockTransfer x)
            {
                // Keeps only transfers whose IsLocalTransfer is false.
                return !x.IsLocalTransfer;
            }

            internal System.Collections.Generic.IEnumerable<LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem> TransferItems(LargeQueryModel.TBStockTransferList.TBStockTransfer x)
            {
                return x.Data;
            }

            internal bool ServiceIsReturn(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return x.IsReturn;
            }

            internal bool ServiceIsNotReturn(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return !x.IsReturn;
            }

            internal bool SaleIsReturn(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return x.IsReturn;
            }

            internal bool SaleIsNotReturn(LargeQueryModel.TBSalesList.TaxAgg x)
            {
                return !x.IsReturn;
            }

            /// <summary>
            /// This returns true for Purchase and InterBranchPurchase; every other mode, Return
            /// included, gives false.
            /// </summary>
            internal bool IsPurchaseOrInterBranch(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                if (x.Mode != ZendeRix.Constants.PurchaseMode.Purchase)
                {
                    return x.Mode == ZendeRix.Constants.PurchaseMode.InterBranchPurchase;
                }
                return true;
            }

            internal bool IsPurchaseReturn(LargeQueryModel.TBPurchaseList.TBPurchaseInvoice.TBPurchaseItem x)
            {
                // This matches only Return, so IsPurchaseOrInterBranch and IsPurchaseReturn never both accept the same item.
                return x.Mode == ZendeRix.Constants.PurchaseMode.Return;
            }

            /// <summary>
            /// The transfer value is bp times Qty; for example, bp 40 and Qty 3 give 120.
            /// </summary>
            internal double TransferOpeningValue(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                return x.bp * x.Qty;
            }

            internal double TransferDebitValue(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                return x.bp * x.Qty;
            }

            internal double avpe(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                return x.bp * x.Qty;
            }

            internal double avpf(LargeQueryModel.TBStockTransferList.TBStockTransfer.TBStockTransferItem x)
            {
                return x.bp * x.Qty;
            }
        }

        /// <summary>
        /// Members take implicit values 0, 1, 2; reordering them changes those values.
        /// </summary>
        public enum OutletScope
        {
            Books,
            StockLocations,
            Company
        }



        /// <summary>The stock rows <see cref="ReloadStockAvailableForUids"/> read last.</summary>
        public List<StockAvailableModel> StockAvailableList { get; } = new();

        /// <summary>
        /// Reads the live stock of the given items (every location, batch and variant; all
        /// branches) from the stock query into <see cref="StockAvailableList"/>, without writing
        /// the `stock_available` table. Blank uids are skipped; none leaves the list empty.
        /// </summary>
        public async Task ReloadStockAvailableForUids(IEnumerable<string> uids)
        {
            StockAvailableList.Clear();
            var list = (uids ?? Enumerable.Empty<string>())
                .Where(u => !string.IsNullOrEmpty(u))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (list.Count == 0) return;

            var parameters = new Dictionary<string, object?>();
            for (int i = 0; i < list.Count; i++)
                parameters["@uid" + i] = list[i];
            string inList = string.Join(",", parameters.Keys.Select(k => PelbeVanDb.CollateUnicode(k)));

            string query = "SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `StockIn`, `StockOut`, `StockInHold`, `StockOutHold` " +
                           $"FROM ({GenerateStockAvailableQuery()})x " +
                           $"WHERE {PelbeVanDb.CollateUnicode("x.`UID`")} IN ({inList});";

            await foreach (StockAvailableModel row in PelbeVanDb.MySQLStreamAsync(query, r => new StockAvailableModel
            {
                UID = PelbeVanDb.SafeStr(r, "UID"),
                Loc_id = PelbeVanDb.SafeStr(r, "LocId"),
                Batch_id = PelbeVanDb.SafeStr(r, "BatchNo"),
                Variant_id = PelbeVanDb.SafeStr(r, "VariantId"),
                Stock_in = PelbeVanDb.SafeDouble(r, "StockIn"),
                Stock_out = PelbeVanDb.SafeDouble(r, "StockOut"),
                Stock_in_hold = PelbeVanDb.SafeDouble(r, "StockInHold"),
                Stock_out_hold = PelbeVanDb.SafeDouble(r, "StockOutHold"),
            }, "", parameters))
            {
                StockAvailableList.Add(row);
            }
        }
}
}
