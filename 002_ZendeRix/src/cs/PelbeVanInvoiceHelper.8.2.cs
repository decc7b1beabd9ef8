using Newtonsoft.Json;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.Constants;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// Returns the SQL batch for the caller to run, plus atzw, the sum credited to the payee,
        /// and atzx, the sum debited to it.
        /// </summary>
        public async Task<(string sql, double atzw, double atzx)> BuildReceiptAndCommission()
        {
            // ---- Account and helpers ----
            var accMore = new AccTransMoreDetails
            {
                centres = _InvoiceDtx.Orderx.cost_center
            };
            double atzw = 0.0, atzx = 0.0;
            string collgeId = _InvoiceDtx.invPay?.Payee ?? "";

            // Tally
            bool TallyCust = !string.IsNullOrEmpty(collgeId) && collgeId != "0";
            string csql = "";

            // pelbevanRef defaults
            string pelbevanRef = "Invoice";
            string particular = "Invoice";
            bool createAcct = true;

            bool needAdvancePayment = false;

            // Build pelbevanRef/particulars and validation by bill mode/table
            if (_InvoiceDtx.BillMode == BillMode.Return)
            {
                pelbevanRef = particular = "ReturnInvoice";
            }
            else if (_InvoiceDtx.BillMode == BillMode.SalesOrder ||
                     _InvoiceDtx.BillMode == BillMode.PosOrder ||
                     (_InvoiceDtx.BillMode == BillMode.JobCard && (_InvoiceDtx.Table == "orders" || _InvoiceDtx.Table == "estimate")) ||
                     _InvoiceDtx.BillMode == BillMode.BookOrder)
            {
                // Only order-type modes carry "Advance amount" in Particular. Other modes post an
                // empty Particular.
                csql = "Advance amount";
                pelbevanRef = _InvoiceDtx.BillMode.ToString();
                particular = "Order";
                // An order posts ledger rows only when part payment is chosen with a positive
                // advance.
                if (!_InvoiceDtx.invPay.XPart)
                {
                    createAcct = false;
                }
                else if (_InvoiceDtx.invPay.TAdv <= 0)
                {
                    createAcct = false;
                }
                else
                {
                    needAdvancePayment = true;
                }
            }
            else if (_InvoiceDtx.Table == "orders")
            {
                particular = "Order";
                pelbevanRef = _InvoiceDtx.BillMode.ToString();
                if (!_InvoiceDtx.invPay.XPart)
                {
                    createAcct = false;
                }
                else if (_InvoiceDtx.invPay.TAdv <= 0)
                {
                    createAcct = false;
                }
                else
                {
                    needAdvancePayment = true;
                }
            }

            // Referenced pelbevanRef list for delete/fetch
            var refPelbevanList = _InvoiceDtx.BillMode == BillMode.Return
                ? "'ReturnInvoice','Invoice','wallet'"
                : $"'{pelbevanRef}','wallet'";

            // Delete statement for editing
            string sql = _InvoiceDtx.editing
                ? $"DELETE FROM `acctransaction` WHERE `Reference` =  '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}' and `PelbevanRef` IN ({refPelbevanList}) AND `Type` IN ('{particular}' , 'Roundoff'); "
                : "";

            // Load accMore
            accMore.centres = _InvoiceDtx.Orderx.cost_center;
            // On edit, the DELETE above is only queued in the returned SQL, so this SELECT still
            // reads the stored row and keeps its moredetails, including any cheque status history.
            if (_InvoiceDtx.editing)
            {
                string mojson = await PelbeVanDb.MySQLStringAsync($"SELECT `moredetails` FROM `acctransaction` WHERE `Reference`= '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' and `PelbevanRef` IN ({refPelbevanList}) AND `Type` = '{particular}' LIMIT 1; ", "");
                if (ZendeRixHelper.IsValidJson(mojson))
                {
                    // This replaces accMore wholesale. The cost centre set above and the user now
                    // come from the stored JSON instead of being set here.
                    accMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(mojson)!;
                }
                else
                {
                    accMore.user = PelbevanPref._runtime.LoginData.userId;
                }
            }
            else
            {
                accMore.user = PelbevanPref._runtime.LoginData.userId;
            }

            // Conversion info
            if (_InvoiceDtx.invPay.ConvRate != 1)
            {
                accMore.ConvertRate = _InvoiceDtx.invPay.ConvRate;
                accMore.ConvertTo = _InvoiceDtx.invPay.ConvCurrency;
                accMore.ConvertFrom = _InvoiceDtx.invPay.BaseCurrency;
                // Decimal places for the conversion are the digit count of NumberToBasic minus
                // one, so 100 gives 2 and 1000 gives 3. With no currency data, the fallback 3
                // gives 2.
                accMore.ConvertRound = ((_InvoiceDtx.invPay.Conv?.Currency?.NumberToBasic.ToString().Length) ?? 3) - 1;
            }

            // Bank info
            if (_InvoiceDtx.invPay.XBank)
            {
                accMore.ChequeNumb = _InvoiceDtx.invPay.ChequeNumber ?? string.Empty;
                accMore.TrxNumber = _InvoiceDtx.invPay.TrxNo ?? string.Empty;
                accMore.Mode = _InvoiceDtx.invPay.PaymentMethod ?? string.Empty;
                if (string.Equals(_InvoiceDtx.invPay.PaymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                {
                    accMore.chqremark = _InvoiceDtx.invPay.ChequeRemark ?? string.Empty;
                    accMore.CheqStatus = !string.IsNullOrWhiteSpace(_InvoiceDtx.invPay.SelectedChequeStatus)
                        ? _InvoiceDtx.invPay.SelectedChequeStatus
                        : ChequeStatus.Issued.ToString();
                    accMore.user = PelbevanPref._runtime.LoginData.userId;
                    // On edit the list comes from the stored JSON, so each save appends one more
                    // history entry.
                    accMore.CheqStatusList ??= new List<statusHistory>();
                    accMore.CheqStatusList.Add(new statusHistory
                    {
                        CheqStatus = accMore.CheqStatus,
                        user = accMore.user,
                        Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == accMore.user)?.StaffName ?? accMore.user,
                        remark = accMore.chqremark,
                        changedate = _InvoiceDtx.invPay.StatusEditDate ?? DateTime.Today
                    });
                }
                else
                {
                    accMore.CheqStatus = string.Empty;
                    accMore.chqremark = string.Empty;
                }
            }

            string moredetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings));

            // This includes the card fee, so cash, card, UPI and wallet rows post more than
            // totalSumRound when a fee applies.
            double totalAmount = _InvoiceDtx.totalSumRound + _InvoiceDtx.Shipmentx.cardFeeAmt;

            // --------- Sales/agent commission blocks ---------

            // 1) Sales point
            if (PelbevanPref._SalesPoint.isActive
                && _InvoiceDtx.BillMode != BillMode.Return
                && !string.IsNullOrEmpty(_InvoiceDtx.Customerx.cosid)
                && _InvoiceDtx.totalSumRound >= PelbevanPref._SalesPoint.MinSales
                && _InvoiceDtx.Orderx.Points != 0
                && _InvoiceDtx.Table != "estimate"
                && _InvoiceDtx.Table != "orders"
                && _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                // Delete then insert, so resaving an invoice replaces its points rather than
                // adding more.
                sql += $" DELETE FROM `customerpoint` WHERE `narration` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}'; " +
                       $"INSERT INTO `customerpoint` (`biller`, `amount`, `cusid`, `date`,  `narration`, `giftcardno`) VALUES ('{PelbeVanDb.MEs(PelbevanPref._runtime.LoginData.userId ?? "")}','{_InvoiceDtx.Orderx.Points}','{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}', '{PelbeVanDb.MEs(_InvoiceDtx.Customerx.loyalityid ?? "")}'); ";
            }

            // 2) Biller (staff) commission
            if (PelbevanPref._orgRules.StaffCommision.IsActive
                && _InvoiceDtx.BillMode != BillMode.Return
                && _InvoiceDtx.InvoiceTotalSum >= PelbevanPref._orgRules.StaffCommision.MinSale
                && _InvoiceDtx.Orderx.BillerPoints != 0
                && _InvoiceDtx.Table != "estimate"
                && _InvoiceDtx.Table != "orders"
                && _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                using var point = new SalesModel.SalesPointMoredetails();
                string billerid = PelbevanPref._runtime.LoginData.userId;
                if (_InvoiceDtx.editing) { billerid = _InvoiceDtx.BillerId; }

                // This reads login.staff_id, which is stored in the Agent column.
                string staffName = await PelbeVanDb.MySQLStringAsync($"SELECT staff_id FROM login WHERE `id` = '{PelbeVanDb.MEs(billerid)}'", "");
                point.CusId = _InvoiceDtx.Customerx.cosid;
                point.Mode = "Biller";
                point.BillerId = billerid;

                string pointJson = PelbeVanDb.MEs(JsonConvert.SerializeObject(point, ZendeRixHelper.JsonSettings));
                // Example: InvoiceTotalSum 1000 at PointCash 0.02 gives 20, rounded to the
                // currency's decimals.
                double pntCash = Math.Round(
                    _InvoiceDtx.InvoiceTotalSum * PelbevanPref._orgRules.StaffCommision.PointCash,
                    PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

                // This DELETE removes every agentac row of the invoice, agent rows included. The
                // agent block below only inserts, so it must stay after this block in the batch.
                sql += $" DELETE FROM agentac WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}'; " +
                      $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) \r\n" +
                      $"VALUES('{PelbeVanDb.MEs(staffName ?? "")}', '{_InvoiceDtx.Orderx.BillerPoints}', '{pntCash}','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{pointJson}'); ";
            }

            // 3) Agent commission (per-row AgentId when set)
            if (PelbevanPref._orgRules.AgentCommision.IsActive
                && _InvoiceDtx.BillMode != BillMode.Return
                && !string.IsNullOrEmpty(_InvoiceDtx.Orderx.BookingAgent)
                && _InvoiceDtx.InvoiceTotalSum >= PelbevanPref._orgRules.AgentCommision.MinSale
                && _InvoiceDtx.Orderx.BillerPoints != 0
                && _InvoiceDtx.Table != "estimate"
                && _InvoiceDtx.Table != "orders"
                && _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                using var point = new SalesModel.SalesPointMoredetails();
                string billerid = PelbevanPref._runtime.LoginData.userId;
                if (_InvoiceDtx.editing) { billerid = _InvoiceDtx.BillerId; }

                point.CusId = _InvoiceDtx.Customerx.cosid;
                point.Mode = "Agent";
                point.BillerId = billerid;

                string pointJson = PelbeVanDb.MEs(JsonConvert.SerializeObject(point, ZendeRixHelper.JsonSettings));

                double agentCommiccAmt = Math.Round(
                    _InvoiceDtx.InvoiceTotalSum * PelbevanPref._orgRules.AgentCommision.PointCash,
                    PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

                // "All", in any case, counts as no agent.
                static bool IsExplicitAgent(string? v) =>
                    !string.IsNullOrEmpty(v) && !string.Equals(v, "All", StringComparison.OrdinalIgnoreCase);

                // Each row naming an agent gets its own agentac row, based on TotalWithDiscount
                // under RCM and on total otherwise. BookingAgent is used only when no row names an
                // agent.
                if (_InvoiceDtx.Data.Any(x => IsExplicitAgent(x.moreDetails.AgentId)))
                {
                    foreach (var inv in _InvoiceDtx.Data.Where(x => IsExplicitAgent(x.moreDetails.AgentId)))
                    {
                        double rowBasis = _InvoiceDtx.Shipmentx.RCM
                            ? Math.Round(inv.TotalWithDiscount * PelbevanPref._orgRules.AgentCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)
                            : Math.Round(inv.total * PelbevanPref._orgRules.AgentCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

                        sql += $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) " +
                               $"VALUES('{PelbeVanDb.MEs(inv.moreDetails.AgentId ?? "")}', '{_InvoiceDtx.Orderx.BillerPoints}', '{rowBasis}','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{pointJson}'); ";
                    }
                }
                else
                {
                    sql += $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) " +
                           $"VALUES('{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent ?? "")}', '{_InvoiceDtx.Orderx.BillerPoints}', '{agentCommiccAmt}','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{pointJson}'); ";
                }
            }

            // Roundoff line
            if (_InvoiceDtx.Shipmentx.roundoff != 0 &&
                _InvoiceDtx.BillMode != BillMode.PosOrder &&
                _InvoiceDtx.BillMode != BillMode.SalesOrder &&
                _InvoiceDtx.BillMode != BillMode.BookOrder &&
                _InvoiceDtx.Table != "orders")
            {
                // Amounts are always stored positive, and the sign picks the side. Roundoff 0.30
                // credits the customer and debits -4, while -0.30 posts 0.30 the other way.
                if (_InvoiceDtx.Shipmentx.roundoff > 0)
                {
                    sql += $"INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}','-4', '{_InvoiceDtx.Shipmentx.roundoff}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}','{pelbevanRef}','Roundoff','{moredetails}','{csql}'); ";
                }
                else
                {
                    sql += $"INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('-4','{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}', '{_InvoiceDtx.Shipmentx.roundoff * -1}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}','{pelbevanRef}','Roundoff','{moredetails}','{csql}'); ";
                }
            }

            // Without an account entry the caller still gets the edit DELETE, points, commission
            // and roundoff SQL, with zero totals.
            if (!createAcct)
            {
                return (sql, 0.0, 0.0);
            }
            var InvPayrows = new List<InvPayLoop>();

            // ---- Payment ledger rows ----
            if (_InvoiceDtx.BillMode == BillMode.Return)
            {
                // Refund capped at the remaining paid amount
                needAdvancePayment = true;

                // A return sent to wallet, or one with a zero total, posts no refund row.
                if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.totalSum != 0d)
                {
                    // Refund example: total -500, paid 300, already refunded 100. That leaves 200
                    // remaining, so 200 is refunded. With nothing paid the full 500 is refunded,
                    // and the result is never negative.
                    var gross = Math.Abs(totalAmount);
                    // remaining = paid - refunded so far (guard to 0)
                    var remaining = Math.Max(0d, _InvoiceDtx.txtTotalPaid - _InvoiceDtx.txtAlreadyRefundedAmt);
                    // if nothing was paid, fall back to gross
                    var refundAmt = _InvoiceDtx.txtTotalPaid <= 0d ? gross : Math.Min(gross, remaining);
                    refundAmt = Math.Round(Math.Max(0d, refundAmt), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

                    if (refundAmt != 0d)
                    {
                        // Any RtnAcc other than empty or "0" is treated as a bank account.
                        var ccc = string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc) || _InvoiceDtx.Orderx.RtnAcc == "0" ? "Cash" : "Bank";
                        var rtnAcc = string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc) ? "0" : _InvoiceDtx.Orderx.RtnAcc;
                        var custPayTo = TallyCust ? collgeId : "0";

                        sql += $"INSERT INTO `acctransaction` (`AccountDr`,`AccountCr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('{PelbeVanDb.MEs(rtnAcc)}','{PelbeVanDb.MEs(custPayTo)}', '{refundAmt}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '{ccc}','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}','{pelbevanRef}','{particular}','{moredetails}','{csql}'); ";

                        // Return posts its row directly rather than through InvPayrows, so atzw is
                        // counted here and the tally loop below adds nothing for it.
                        if (TallyCust) atzw += refundAmt;
                    }
                }
            }
            else if (_InvoiceDtx.invPay.XCash)
            {
                needAdvancePayment = true;
                if (_InvoiceDtx.invPay.UsePartDue && _InvoiceDtx.invPay.calcDue != 0)
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.cash, ccc = "Cash", Particular = csql });
                }
                else if (_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.HasPayee)
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.TCash, ccc = "Cash", Particular = csql });
                }
                else
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = totalAmount, ccc = "Cash", Particular = csql });
                    if (_InvoiceDtx.invPay.toWallet && !string.IsNullOrEmpty(_InvoiceDtx.invPay.Payee))
                    {
                        // Tendered excess goes to the payee's wallet. For example, TCash 1000 on a
                        // total of 850 credits 150.
                        InvPayrows.Add(new InvPayLoop { AccountDr = "0", AccountCr = _InvoiceDtx.invPay.Payee, Amount = _InvoiceDtx.invPay.TCash - totalAmount, ccc = "Cash", Particular = "Balance to wallet" });
                    }
                }
                // A negative total with a payee clears the flag, so the change or wallet top-up
                // rows below can be added.
                if (_InvoiceDtx.totalSumRound < 0 && _InvoiceDtx.invPay.HasPayee)
                {
                    needAdvancePayment = false;
                }
            }
            else if (_InvoiceDtx.invPay.XDue)
            {
                // Due posts no payment rows, and both totals are still zero at this point.
                return (sql, atzw, atzx);
            }
            else if (_InvoiceDtx.invPay.XCard)
            {
                needAdvancePayment = true;
                // Card and UPI both credit account -2.
                InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "-2", Amount = totalAmount, ccc = "Card", Particular = csql });
            }
            else if (_InvoiceDtx.invPay.XUPI)
            {
                needAdvancePayment = true;
                InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "-2", Amount = totalAmount, ccc = "UPI", Particular = csql });
            }
            else if (_InvoiceDtx.invPay.XBank)
            {
                needAdvancePayment = true;
                string chkCcc = string.Equals(_InvoiceDtx.invPay.PaymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase)
                    ? "Cheque" : "E-Transfer";
                string cheqDate = _InvoiceDtx.invPay.ChequeDate?.ToString("yyyy-MM-dd") ?? "";
                string trxDate = _InvoiceDtx.invPay.TrxDate?.ToString("yyyy-MM-dd") ?? "";
                // Bank posts BankPay rather than totalAmount, so the amount can differ from the
                // invoice total.
                InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = _InvoiceDtx.invPay.BankId, Amount = _InvoiceDtx.invPay.BankPay, ccc = chkCcc, Particular = csql, ChequeDate = cheqDate, TrxDate = trxDate });
            }
            else if (_InvoiceDtx.invPay.XWallet)
            {
                needAdvancePayment = true;
                // With no positive balance no wallet row is added, so pairs stays empty and only
                // the earlier SQL is returned.
                if (_InvoiceDtx.Customerx.Balance > 0)
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = totalAmount, ccc = "Wallet", Particular = csql });
                    // This repeats the row above with a different Particular.
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = totalAmount, ccc = "Wallet", Particular = "Wallet drawdown" });
                }
            }
            else if (_InvoiceDtx.invPay.XPart)
            {
                if (_InvoiceDtx.invPay.cash != 0)
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.cash, ccc = "Cash", Particular = csql });
                }
                // "SW" entries are skipped, because the wallet share is posted from TWallet below.
                foreach (SalesModel.AdditionalPayment add in _InvoiceDtx.invPay.addPay)
                {
                    if (add.id != "SW")
                    {
                        if (add.ccc == "Bank")
                        {
                            string additionalBankccc = string.Equals(add.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase)
                                ? "Cheque" : "E-Transfer";
                            string chequeDateStr = add.chequeDate?.ToString("yyyy-MM-dd") ?? "";
                            // The JSON round trip gives a separate copy, so one extra bank
                            // payment's cheque details never reach accMore or the shared
                            // moredetails.
                            var bankAccMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(
                                JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings)) ?? new AccTransMoreDetails();
                            bankAccMore.Mode = add.paymentMethod ?? string.Empty;
                            bankAccMore.ChequeNumb = add.chequeNumber ?? string.Empty;
                            bankAccMore.TrxNumber = add.trxNo ?? string.Empty;

                            if (string.Equals(add.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                            {
                                bankAccMore.chqremark = add.bankRemarks ?? string.Empty;
                                bankAccMore.CheqStatus = !string.IsNullOrWhiteSpace(add.chequeStatus)
                                    ? add.chequeStatus
                                    : ChequeStatus.Issued.ToString();
                                bankAccMore.user = PelbevanPref._runtime.LoginData.userId;
                                bankAccMore.CheqStatusList ??= new List<statusHistory>();
                                bankAccMore.CheqStatusList.Add(new statusHistory
                                {
                                    CheqStatus = bankAccMore.CheqStatus,
                                    user = bankAccMore.user,
                                    Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == bankAccMore.user)?.StaffName ?? bankAccMore.user,
                                    changedate = add.chequeDate ?? DateTime.Today
                                });
                            }

                            string bankMd = PelbeVanDb.MEs(JsonConvert.SerializeObject(bankAccMore, ZendeRixHelper.JsonSettings));
                            string bankTrxDate = add.trxDate?.ToString("yyyy-MM-dd") ?? "";

                            InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = add.id, Amount = add.amt, ccc = additionalBankccc, Particular = csql, ChequeDate = chequeDateStr, MoreDetails = bankMd, TrxDate = bankTrxDate });
                        }
                        else
                        {
                            InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = add.id, Amount = add.amt, ccc = add.ccc, Particular = csql });
                        }
                    }
                }
                if (_InvoiceDtx.Customerx.Balance > 0 && _InvoiceDtx.invPay.TWallet > 0)
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.TWallet, ccc = "Wallet", Particular = csql });
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.TWallet, ccc = "Wallet", Particular = "Wallet drawdown" });
                }
                // A negative TBalActual without wallet is change. It is copied into TBal so the
                // change row below uses it.
                if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.TBalActual < 0)
                {
                    needAdvancePayment = false; // treat as change
                    _InvoiceDtx.invPay.TBal = _InvoiceDtx.invPay.TBalActual;
                }
                else { needAdvancePayment = true; }
            }
            else
            {
                return (sql, atzw, atzx); // no pay method
            }

            // Edge: job card order with advance and no items
            if (_InvoiceDtx.BillMode == BillMode.JobCard && _InvoiceDtx.Table == "orders"
                && _InvoiceDtx.Orderx.AdvanceAmount != 0
                && !_InvoiceDtx.Data.Any())
            {
                // This writes toWallet back into invPay, where the caller sees it. With
                // needAdvancePayment true, neither the change row nor the wallet top-up row below
                // is added.
                _InvoiceDtx.invPay.toWallet = true;
                needAdvancePayment = true;
            }

            // Due to customer (positive change)
            if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.TBal < 0 && !needAdvancePayment)
            {
                // TBal is negative here, so TBal -50 credits 50 to the payee.
                InvPayrows.Add(new InvPayLoop
                {
                    AccountDr = "0",
                    AccountCr = _InvoiceDtx.invPay.Payee,
                    Amount = _InvoiceDtx.invPay.TBal * -1,
                    ccc = "Cash",
                    Particular = "Balance to customer"
                });
            }

            // Wallet top-up
            if (_InvoiceDtx.invPay.toWallet && !needAdvancePayment)
            {
                // For a negative total with a negative TBalActual, its magnitude is posted instead
                // of TBal.
                var tBal = (_InvoiceDtx.totalSumRound < 0) && (_InvoiceDtx.invPay.TBalActual < 0)
                    ? -_InvoiceDtx.invPay.TBalActual
                    : _InvoiceDtx.invPay.TBal;
                if (tBal != 0)
                {
                    InvPayrows.Add(new InvPayLoop
                    {
                        AccountCr = "",
                        AccountDr = _InvoiceDtx.invPay.Payee,
                        Amount = tBal,
                        ccc = "Wallet",
                        Particular = "Balance to wallet"
                    });
                }
            }

            // --------- Build accounts strings ---------

            var pairs = new List<string>();

            foreach (var row in InvPayrows)
            {
                // Rows with their own moredetails, the extra bank payments, already hold escaped
                // JSON. Every other row shares the invoice-level moredetails.
                var md = string.IsNullOrEmpty(row.MoreDetails) ? moredetails : row.MoreDetails;
                var trxDateStr = !string.IsNullOrEmpty(row.TrxDate) ? row.TrxDate : _InvoiceDtx.invDate.ToString("yyyy-MM-dd");
                // Tuple order must match the column list of the INSERT below. row.Particular goes
                // to `Particular`, while the method's particular goes to `Type`. particular and
                // pelbevanRef are built only from fixed literals or BillMode names and go in
                // unescaped.
                pairs.Add(
                      "( '" + PelbeVanDb.MEs(trxDateStr ?? "") + "', "
                    + "'" + PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "") + "', "
                    + "'" + PelbeVanDb.MEs(row.AccountCr ?? "") + "', "
                    + "'" + PelbeVanDb.MEs(row.AccountDr ?? "") + "', "
                    + "'" + PelbeVanDb.MEs(row.Particular ?? "") + "', "
                    + "'" + particular + "', "
                    + "'" + row.Amount.ToString() + "',  "
                    + "'" + PelbeVanDb.MEs(row.ccc ?? "") + "', "
                    + "'" + pelbevanRef + "', "
                    + "'" + PelbeVanDb.MEs(row.ChequeDate ?? "") + "', "
                    + "'" + md + "')");
            }

            // tally to wallet/cash customer lines if ledger collge
            foreach (var row in InvPayrows)
            {
                // Only rows naming the payee count. Rows on "0" or on a bank account are ignored.
                if (TallyCust && row.AccountCr == collgeId) atzw += row.Amount;
                if (TallyCust && row.AccountDr == collgeId) atzx += row.Amount;
            }

            // This avoids an INSERT with an empty VALUES list.
            if (pairs.Count == 0)
            {
                return (sql, atzw, atzx);
            }

            sql +=
                   " INSERT INTO `acctransaction` ( "
                 + "`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`,  `ccc`,  `PelbevanRef`, `chqdate`, `moredetails` "
                 + ") VALUES ";
            sql += string.Join(", ", pairs) + "; ";

            return (sql, atzw, atzx);
        }
    }
}
