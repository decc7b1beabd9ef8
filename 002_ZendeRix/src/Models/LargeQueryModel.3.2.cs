using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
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
                    Credit = x._date >= fromDate && x._date <= toDate && x.CessAmt < 0 ? x.CessAmt : 0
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
                // entryno is "0" or empty. When ConvertRate is not 1, Name gains the converted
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
                    Name = $"{pName}{(x.moredetails.ConvertRate == 1 ? "" : $" ({x.moredetails.ConvertTo} {String.Format($"{{0:N{x.moredetails.ConvertRound}}}", (x.Amt * x.moredetails.ConvertRate))} x {x.moredetails.ConvertRate})")}",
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
                    LinkTo = x.LinkTo == null ? null : (TBLinkTo)x.LinkTo.ShallowCopy(),
                    LpoNo = x.LpoNo
                }));
        }
    }
}
