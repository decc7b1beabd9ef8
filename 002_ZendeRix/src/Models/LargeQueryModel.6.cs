/*
 * Builds the account statement for one account id: it turns the shared sales, purchase, journal,
 * expense, transaction and stock-transfer collections into ledger rows, then rewrites AccStatement
 * from them. Each row's date is checked against fromDate and toDate: rows dated before fromDate
 * add to the opening balance, rows inside the inclusive window get Debit or Credit, and later rows
 * carry all zeros. Sales and purchase rows are built only for ordinary accounts, while a virtual
 * account starts from ArrangeAccountStatementForVirtual. AccStatement ends with one
 * opening-balance row, an optional company-opening row, and every dated row with a non-zero debit
 * or credit.
 */
using ZendeRix.cs;
using HarfBuzzSharp;
using ZendeRix.Models.Reports;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO.Ports;
using LiveChartsCore.Defaults;
using System.Transactions;
using System.Xml.Serialization;
using SkiaSharp;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fills AccStatement for AccId and returns nothing; any earlier contents of AccStatement
        /// are dropped.
        /// </summary>
        private void ArrangeAccountStatement(string AccId, bool IsVirtualAccount)
        {
            // Working list of signed rows; opening holds a pre-period amount, positive on the
            // debit side, and Debit or Credit holds an amount inside the window.
            List<TBSingle> accounts = new List<TBSingle>();
            if (IsVirtualAccount)
            {
                // For a virtual account this list replaces the empty one, and the sales and
                // purchase blocks below are skipped; journal, expense, transaction and
                // stock-transfer rows are still appended afterwards.
                accounts = ArrangeAccountStatementForVirtual(AccId);
            }
            else
            {
                // One taxable-value row per sales entry, with no zero filter. The opening is
                // signed by IsReturn, so a sale of 100 before fromDate adds 100 and a return adds
                // -100; inside the window a sale goes to Debit and a return to Credit. These rows
                // share the date:Invoice:InvoiceNo key with the tax, cess, shipping and card-fee
                // rows that follow.
                accounts.AddRange(tbSales.SalesData.Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = SalesInvoiceDetailsLabel(x.IsReturn, x.InvoiceNo),
                    Name = "Sales",
                    Additional = x.Additional,
                    Costcentre = x.Costcentre,
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Invoice:" + x.InvoiceNo,
                    opening = x._date < fromDate ? (x.Taxable * (x.IsReturn ? -1 : 1)) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.Taxable : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.Taxable : 0,
                    LinkTo = new TBLinkTo { Ref = x.InvoiceNo, Mode = x.InvoiceType, Table = "sales_items" },
                    PaymentLabel = SalesPaymentLabel(x.ccc)
                }));
                // Output tax row, made only when TaxAmt is non-zero. Its label joins "Output " to
                // the configured tax type, and its signs follow the taxable row above.
                accounts.AddRange(tbSales.SalesData.Where(x => x.TaxAmt != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = SalesInvoiceDetailsLabel(x.IsReturn, x.InvoiceNo),
                    Additional = x.Additional,
                    Costcentre = x.Costcentre,
                    table = "sales_items",
                    Name = "Output " + PelbevanPref._govRules.TaxType,
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Invoice:" + x.InvoiceNo,
                    opening = x._date < fromDate ? (x.TaxAmt * (x.IsReturn ? -1 : 1)) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.TaxAmt : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.TaxAmt : 0
                }));
                // Unlike the other sales rows, the in-range side follows the sign of CessAmt, not
                // IsReturn, and Credit takes the size of a negative CessAmt. Opening still follows IsReturn.
                accounts.AddRange(tbSales.SalesData.Where(x => x.CessAmt != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = SalesInvoiceDetailsLabel(x.IsReturn, x.InvoiceNo),
                    Additional = x.Additional,
                    Costcentre = x.Costcentre,
                    table = "sales_items",
                    Name = "Output CESS",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Invoice:" + x.InvoiceNo,
                    opening = x._date < fromDate ? (x.CessAmt * (x.IsReturn ? -1 : 1)) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.CessAmt > 0 ? x.CessAmt : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.CessAmt < 0 ? x.CessAmt * -1 : 0
                }));
                // Shipping charged on a sale, skipped when zero, signed by IsReturn like the
                // taxable row.
                accounts.AddRange(tbSales.SalesData.Where(x => x.Shipping != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = SalesInvoiceDetailsLabel(x.IsReturn, x.InvoiceNo),
                    Additional = x.Additional,
                    Costcentre = x.Costcentre,
                    table = "sales_items",
                    Name = "Sales Shipping cost",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Invoice:" + x.InvoiceNo,
                    opening = x._date < fromDate ? (x.Shipping * (x.IsReturn ? -1 : 1)) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.Shipping : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.Shipping : 0
                }));
                // Card fee on a sale, skipped when zero, with the same IsReturn signing as the
                // other sales rows.
                accounts.AddRange(tbSales.SalesData.Where(x => x.CardFee != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvoiceNo,
                    mode = SalesInvoiceDetailsLabel(x.IsReturn, x.InvoiceNo),
                    Additional = x.Additional,
                    Costcentre = x.Costcentre,
                    table = "sales_items",
                    Name = "Credit/Debit Card Fee",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Invoice:" + x.InvoiceNo,
                    opening = x._date < fromDate ? (x.CardFee * (x.IsReturn ? -1 : 1)) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.CardFee : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.CardFee : 0
                }));

                // One row per purchase entry. The opening is -Taxable whether or not the entry is
                // a return. Inside the window a plain purchase puts Taxable in Credit, while a
                // return puts Taxable * -1 in Debit. LpoNo and a link to the inventory record are
                // carried on this row only.
                accounts.AddRange(tbPurchases.PurchaseData.Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = (x.IsReturn ? "Purchase Return" : "Purchase") + " : " + x.InvId,
                    table = "inventory",
                    Name = x.IsReturn ? "Purchase Return" : "Purchase",
                    Costcentre = x.Costcentre,
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? (x.Taxable * -1) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? (x.Taxable * -1) : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.Taxable : 0,
                    Additional = x.Narration,
                    LinkTo = new TBLinkTo { Ref = x.InvId, Mode = x.InvType.ToString(), Table = "inventory" },
                    LpoNo = x.LpoNo
                }));
                // Input tax on purchases, skipped when zero, using the same signs as the purchase
                // taxable row.
                accounts.AddRange(tbPurchases.PurchaseData.Where(x => x.TaxAmt != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = x.InvType.ToString(),
                    table = "inventory",
                    Name = "Input " + PelbevanPref._govRules.TaxType,
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? (x.TaxAmt * -1) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? (x.TaxAmt * -1) : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.TaxAmt : 0
                }));
                // Input cess on purchases, skipped when TotalCess is zero, signed like the
                // purchase taxable row.
                accounts.AddRange(tbPurchases.PurchaseData.Where(x => x.TotalCess != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = x.InvType.ToString(),
                    table = "inventory",
                    Name = "Input Cess",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? (x.TotalCess * -1) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? (x.TotalCess * -1) : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.TotalCess : 0
                }));
                // Purchase discount runs the other way to the purchase value: its opening is
                // +DiscAmt, a plain purchase puts it in Debit and a return puts it in Credit.
                accounts.AddRange(tbPurchases.PurchaseData.Where(x => x.DiscAmt != 0).Select(x => new TBSingle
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
                // Purchase shipping is the one purchase row whose opening is signed by IsReturn (+
                // for a return, - otherwise). Inside the window a return goes to Debit and a plain
                // purchase to Credit.
                accounts.AddRange(tbPurchases.PurchaseData.Where(x => x.Shipping != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = x.InvType.ToString(),
                    Name = "Purchase Shipping Cost",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? (x.Shipping * (x.IsReturn ? 1 : -1)) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.Shipping : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.Shipping : 0
                }));
                // Additional cost on purchases: the opening is always negative, a plain purchase
                // goes to Credit and a return goes to Debit.
                accounts.AddRange(tbPurchases.PurchaseData.Where(x => x.Additional != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = x.InvType.ToString(),
                    Name = "Purchase Additional Cost",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? (x.Additional * -1) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.Additional : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.Additional : 0
                }));
                // TCS on purchases, skipped when zero, with the same opening and side rules as the
                // additional-cost row.
                accounts.AddRange(tbPurchases.PurchaseData.Where(x => x.TCSAmt != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = x.InvType.ToString(),
                    Name = "Purchase TCS",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? (x.TCSAmt * -1) : 0,
                    Debit = x._date >= fromDate && x._date <= toDate && x.IsReturn ? x.TCSAmt : 0,
                    Credit = x._date >= fromDate && x._date <= toDate && !x.IsReturn ? x.TCSAmt : 0
                }));
                // TDS on purchases runs opposite to TCS: its opening is +TDSAmt, a plain purchase
                // goes to Debit and a return goes to Credit.
                accounts.AddRange(tbPurchases.PurchaseData.Where(x => x.TDSAmt != 0).Select(x => new TBSingle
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
                // Round-off picks its side from its own sign, flipped for returns. For example,
                // RoundOff -0.25 on a plain purchase in range gives Debit 0.25, and +0.25 gives
                // Credit 0.25; on a return, +0.25 goes to Debit. Outside the window both sides are
                // 0.
                accounts.AddRange(tbPurchases.PurchaseData.Where(x => x.RoundOff != 0).Select(x => new TBSingle
                {
                    _date = x._date,
                    CreatedAt = x.CreatedAt,
                    refNo = x.InvId,
                    mode = x.InvType.ToString(),
                    Name = x.IsReturn ? "Purchase return roundoff" : "Purchase Roundoff",
                    GroupingKey = x._date.ToString("yyyyMMdd") + ":Purchase:" + x.InvId,
                    opening = x._date < fromDate ? (x.RoundOff * (x.IsReturn ? 1 : -1)) : 0,
                    Debit = !x.IsReturn ? x._date >= fromDate && x._date <= toDate && x.RoundOff < 0 ? (x.RoundOff * -1) : 0 : x._date >= fromDate && x._date <= toDate && x.RoundOff > 0 ? x.RoundOff : 0,
                    Credit = !x.IsReturn ? x._date >= fromDate && x._date <= toDate && x.RoundOff > 0 ? x.RoundOff : 0 : x._date >= fromDate && x._date <= toDate && x.RoundOff < 0 ? (x.RoundOff * -1) : 0
                }));
            }
            // Journal rows take Debit and Credit straight from the journal entry inside the
            // window, and the entry's signed Amt as the opening before it.
            accounts.AddRange(tbJournal.JournalData.Select(x => new TBSingle
            {
                _date = x._date,
                CreatedAt = x.CreatedAt,
                refNo = x.JournalId,
                Name = "Journal",
                mode = "Journal : " + x.JournalId,
                Additional = x.Narration,
                Memo = x.Memo,
                Costcentre = x.Costcentre,
                GroupingKey = x._date.ToString("yyyyMMdd") + ":Journal:" + x.JournalId,
                opening = x._date < fromDate ? x.Amt : 0,
                Debit = x._date >= fromDate && x._date <= toDate ? x.Debit : 0,
                Credit = x._date >= fromDate && x._date <= toDate ? x.Credit : 0,
                LinkTo = new TBLinkTo { Ref = x.JournalId, Table = "journal" }
            }));
            // Expense rows flip with IsCreditNote or IsSchemaCreditNote. For a plain expense, the
            // FromAcc side gets TaxableAmt as Debit and the ToAcc side gets Amt as Credit. A
            // credit note swaps which account is debited and which is credited. The debit side
            // always uses TaxableAmt and the credit side uses the full Amt, and an account
            // matching neither side gets zeros.
            accounts.AddRange(tbExpense.ExpenseData.Select(x => new TBSingle
            {
                _date = x._date,
                CreatedAt = x.CreatedAt,
                refNo = x.ExpId,
                Name = x.Details == "" ? (x.IsSchemaCreditNote ? "Schema Credit Note" : x.IsCreditNote ? "Credit Note" : "Expense") : x.Details,
                mode = (x.IsSchemaCreditNote ? "Schema Credit Note" : x.IsCreditNote ? "Credit Note" : "Expense") + " : " + x.ExpId,
                Additional = x.Narration,
                Costcentre = x.Costcentre,
                GroupingKey = x._date.ToString("yyyyMMdd") + ":Expense:" + x.ExpId,
                opening = x.IsCreditNote || x.IsSchemaCreditNote ? x._date < fromDate ? (AccId == x.FromAcc ? x.Amt * -1 : AccId == x.ToAcc ? x.TaxableAmt : 0) : 0 : x._date < fromDate ? (AccId == x.FromAcc ? x.TaxableAmt : AccId == x.ToAcc ? x.Amt * -1 : 0) : 0,
                Debit = x.IsCreditNote || x.IsSchemaCreditNote ? x._date >= fromDate && x._date <= toDate && AccId == x.ToAcc ? x.TaxableAmt : 0 : x._date >= fromDate && x._date <= toDate && AccId == x.FromAcc ? x.TaxableAmt : 0,
                Credit = x.IsCreditNote || x.IsSchemaCreditNote ? x._date >= fromDate && x._date <= toDate && AccId == x.FromAcc ? x.Amt : 0 : x._date >= fromDate && x._date <= toDate && AccId == x.ToAcc ? x.Amt : 0,
                LinkTo = new TBLinkTo { Ref = x.ExpId, Table = "expence" }
            }));
            // Transaction rows, leaving out any whose ccc is "Wallet" in any letter case.
            accounts.AddRange(tbTranx.TranxData
                .Where(x => !string.Equals(x.ccc, "Wallet", StringComparison.OrdinalIgnoreCase))
                .Select(x =>
                {
                    // Cheque status label, treated as empty when moredetails or its status is
                    // absent.
                    var wLabel = x.moredetails?.CheqStatus ?? "";
                    var wIsForecast = ChequeStatusRules.IsForecast(wLabel);
                    // Opening leaves out self-transfers (ToAcc equal to FromAcc) and forecast
                    // cheques. The in-range Debit and Credit below do not test the forecast flag;
                    // those rows are only marked through IsForecastCheque.
                    double wOpening = (x._date < fromDate && x.ToAcc != x.FromAcc && !wIsForecast) ? (AccId == x.ToAcc ? x.Amt : AccId == x.FromAcc ? -x.Amt : 0) : 0;
                    // An invoice round-off is a row whose Details is "Roundoff" and whose
                    // PelbevanRef is Invoice or ReturnInvoice; it is labelled "Sales" so it reads
                    // alongside the invoice rows.
                    bool wIsInvoiceRoundoff = string.Equals(x.Details, "Roundoff", StringComparison.OrdinalIgnoreCase)
                        && (string.Equals(x.PelbevanRef, "Invoice", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(x.PelbevanRef, "ReturnInvoice", StringComparison.OrdinalIgnoreCase));
                    // The counter account is whichever side is not AccId; when AccId is on neither
                    // side, ToAcc is used.
                    string wCounterAccId = AccId == x.ToAcc ? x.FromAcc : x.ToAcc;
                    // The display name comes from the counter account's record, falling back to
                    // Details when that record is null.
                    string wNameRaw = AccId == x.ToAcc
                        ? (x.FromAccName != null ? x.FromAccName.Name : x.Details)
                        : (x.ToAccName != null ? x.ToAccName.Name : x.Details);
                    // A row with no counter account but a payment code in ccc is named from that
                    // payment code instead.
                    if (string.IsNullOrEmpty(wCounterAccId) && !string.IsNullOrEmpty(x.ccc))
                    {
                        wNameRaw = FormatInvoicePaymentDisplayName(x.ccc, x.moredetails);
                    }
                    // Guards against a null name before the foreign-amount note is appended
                    // further down.
                    wNameRaw = wNameRaw ?? "";
                    bool wIsInvoiceRow = string.Equals(x.PelbevanRef, "Invoice", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.PelbevanRef, "ReturnInvoice", StringComparison.OrdinalIgnoreCase);
                    // Invoice rows paid through a recognised payment-method code show the
                    // formatted payment name rather than the counter account's name.
                    string wName = wIsInvoiceRoundoff
                        ? "Sales"
                        : (wIsInvoiceRow && IsInvoicePaymentMethodCcc(x.ccc))
                            ? FormatInvoicePaymentDisplayName(x.ccc, x.moredetails)
                            : wNameRaw;
                    // For invoice round-offs, the mode text shows "Invoice" or "ReturnInvoice"
                    // taken from PelbevanRef instead of "Roundoff".
                    string wDetails = wIsInvoiceRoundoff
                        ? (string.Equals(x.PelbevanRef, "ReturnInvoice", StringComparison.OrdinalIgnoreCase) ? "ReturnInvoice" : "Invoice")
                        : x.Details;
                    // For round-offs, the mode part of the key comes from PelbevanRef.
                    // ReturnInvoice folds into "Invoice", so returns share the invoice mode label.
                    string wModeDetails = string.Equals(x.Details, "Roundoff", StringComparison.OrdinalIgnoreCase)
                        ? x.PelbevanRef
                        : x.Details;
                    if (string.Equals(wModeDetails, "ReturnInvoice", StringComparison.OrdinalIgnoreCase))
                        wModeDetails = "Invoice";
                    string wChequeStatus = wLabel;
                    // Particular falls back below to the matching sales invoice's Additional text,
                    // found by a case-insensitive InvoiceNo match, so invoice receipts show the
                    // same description as the sale.
                    string wParticular = x.Particular ?? "";
                    if (string.IsNullOrWhiteSpace(wParticular)
                        && (wIsInvoiceRow || wIsInvoiceRoundoff)
                        && !string.IsNullOrEmpty(x.RefNo))
                    {
                        wParticular = tbSales.SalesData.FirstOrDefault(s =>
                            string.Equals(s.InvoiceNo, x.RefNo, StringComparison.OrdinalIgnoreCase))?.Additional ?? "";
                    }
                    // Invoice rows and their round-offs use the key date:Invoice:RefNo, the same
                    // key as the sales rows when InvoiceNo and RefNo match exactly. Other rows
                    // append RefNo, Prefix and entryno, dropping an entryno of "0". For example,
                    // Details "Payment", RefNo "R1", Prefix "PV" and entryno "12" give
                    // "date:Payment:R1PV12".
                    string wGroupKey = (wIsInvoiceRow || wIsInvoiceRoundoff) && !string.IsNullOrEmpty(x.RefNo)
                        ? $"{x._date:yyyyMMdd}:Invoice:{x.RefNo}"
                        : $"{x._date:yyyyMMdd}:{wModeDetails}:{x.RefNo}{x.Prefix}{(x.entryno == "0" ? "" : x.entryno)}";

                    // Inside the window, AccId on ToAcc gives Debit and AccId on FromAcc gives
                    // Credit, so a self-transfer of AccId shows Amt on both sides. The mode text
                    // for the same example reads "Payment PV12 (R1)"; unlike the key, it keeps an
                    // entryno of "0".
                    return new TBSingle
                    {
                        _date = x._date,
                        CreatedAt = x.CreatedAt,
                        refNo = x.RefNo,
                        Additional = wParticular,
                        Costcentre = x.moredetails?.centres ?? "",
                        mode = wDetails + " " + (string.IsNullOrEmpty(x.Prefix) ? "" : x.Prefix + x.entryno) + (string.IsNullOrEmpty(x.RefNo) ? "" : " (" + x.RefNo + ")"),
                        Name = wName + ForeignAmountNote(x.Amt, x.moredetails),
                        GroupingKey = wGroupKey,
                        opening = wOpening,
                        Debit = x._date >= fromDate && x._date <= toDate && AccId == x.ToAcc ? x.Amt : 0,
                        Credit = x._date >= fromDate && x._date <= toDate && AccId == x.FromAcc ? x.Amt : 0,
                        ChequeStatus = wChequeStatus,
                        IsForecastCheque = wIsForecast,
                        LinkTo = string.IsNullOrEmpty(x.Prefix)
                            ? (x.PelbevanRef == "Invoice" || x.PelbevanRef == "ReturnInvoice"
                                ? new TBLinkTo
                                {
                                    Ref = x.RefNo,
                                    Mode = (string.Equals(x.Details, "ReturnInvoice", StringComparison.OrdinalIgnoreCase)
                                            || (wIsInvoiceRoundoff && string.Equals(x.PelbevanRef, "ReturnInvoice", StringComparison.OrdinalIgnoreCase)))
                                        ? "Return"
                                        : null,
                                    Table = "sales_items"
                                }
                                : x.PelbevanRef == "Inventory"
                                    ? new TBLinkTo { Ref = x.RefNo, Mode = x.Details, Table = "inventory" }
                                    : BuildOrderAdvanceLinkTo(x))
                            : new TBLinkTo { Ref = x.id, Mode = x.Prefix.Replace(" ", ""), Table = "acctransaction" },
                        LpoNo = x.moredetails?.PrevMode?.ToLower() == "lpo" ? x.moredetails?.PrevInv ?? ""
                            : x.PelbevanRef == "Inventory" ? (tbPurchases.PurchaseData.FirstOrDefault(p => p.InvId == x.RefNo)?.LpoNo ?? "")
                            : ""
                    };
                }));
            // Stock-transfer opening signs each line by that line's IsStockIn (stock in counts
            // negative). The in-range side is picked by the transfer-level IsStockIn, and it sums
            // every line's BPriceTotal.
            accounts.AddRange(tbStockTransfer.StockTransferData.Select(x => new TBSingle
            {
                _date = x._date,
                CreatedAt = x.CreatedAt,
                refNo = x.transferid,
                Name = "Stock Transfer",
                GroupingKey = x._date.ToString("yyyyMMdd") + ":StockTransfer:" + x.transferid,
                opening = x._date < fromDate ? (x.Data.Sum(b => b.BPriceTotal * (b.IsStockIn ? -1 : 1))) : 0,
                Debit = x._date >= fromDate && x._date <= toDate && !x.IsStockIn ? x.Data.Sum(c => c.BPriceTotal) : 0,
                Credit = x._date >= fromDate && x._date <= toDate && x.IsStockIn ? x.Data.Sum(d => d.BPriceTotal) : 0,
                LinkTo = new TBLinkTo { Ref = x.transferid, Table = "stocktransfer" }
            }));
            // AccStatement is emptied only after all source rows are built, so it is rebuilt from
            // scratch on every call.
            AccStatement.Clear();
            // The account record is found first in the users' list, then locally; otherwise a
            // blank AllAccounts is used, so the OpeningDate checks below never see null.
            var SelectedAcc = AccountsModel._allAccList.GetUsersListAccountById(AccId)
                           ?? AccountsModel._allAccList.FindSingleAccountLocally(AccId)
                           ?? new AllAccounts();
            // Computed once and reused both for the opening balance and for the in-period opening
            // row.
            double CompanyOpeningAmt = CompanyOpening(SelectedAcc);
            // The single opening row adds up every pre-period amount, plus the company opening
            // when OpeningDate is before fromDate. For example, openings of 500 and -200 with a
            // company opening of 1000 give 1300. Its key uses ":Opening:0".
            AccStatement.Add(new TBSingle
            {
                _date = fromDate,
                Name = "Opening balance as of " + fromDate.ToShortDateString(),
                GroupingKey = fromDate.ToString("yyyyMMdd") + ":Opening:0",
                opening = accounts.Sum(x => x.opening) + ((SelectedAcc.OpeningDate < fromDate) ? CompanyOpeningAmt : 0)
            });
            // A company opening dated inside the window becomes its own row instead. An amount of
            // -750 shows as Credit 750, and an amount of 0 adds no row. When OpeningDate is after
            // toDate, the company opening appears in neither place.
            if (SelectedAcc.OpeningDate >= fromDate && SelectedAcc.OpeningDate <= toDate && CompanyOpeningAmt != 0)
            {
                AccStatement.Add(new TBSingle
                {
                    _date = SelectedAcc.OpeningDate,
                    Name = "Opening amount added on " + SelectedAcc.OpeningDate.ToShortDateString(),
                    GroupingKey = SelectedAcc.OpeningDate.ToString("yyyyMMdd") + ":Opening:1",
                    Debit = CompanyOpeningAmt > 0 ? CompanyOpeningAmt : 0,
                    Credit = CompanyOpeningAmt < 0 ? CompanyOpeningAmt * -1 : 0
                });
            }
            // Only rows with movement in the window are copied. Opening is reset to 0 because it
            // was already summed into the first row, and the link is copied through ShallowCopy.
            // The source rows' table value is not carried into AccStatement.
            AccStatement.AddRange(accounts.Where(x => x.Debit != 0 || x.Credit != 0).Select(x => new TBSingle
            {
                _date = x._date,
                CreatedAt = x.CreatedAt,
                refNo = x.refNo,
                mode = x.mode,
                Name = x.Name,
                Additional = x.Additional,
                Memo = x.Memo,
                GroupingKey = x.GroupingKey,
                opening = 0,
                Debit = x.Debit,
                Credit = x.Credit,
                Costcentre = x.Costcentre,
                ChequeStatus = x.ChequeStatus,
                IsForecastCheque = x.IsForecastCheque,
                LinkTo = x.LinkTo?.ShallowCopy(),
                LpoNo = x.LpoNo,
                PaymentLabel = x.PaymentLabel
            }));
        }
    }
}
