using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.APIs;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// Builds one SQL batch for the invoice and returns it unexecuted. The only statements run
        /// here are the SELECTs for existing moredetails and the biller's staff_id. BillCash sums
        /// payment rows credited to the payee and BillBank sums rows debited to the payee. Both
        /// stay 0 when there is no payee.
        /// </summary>
        public static async Task<(string sql, double BillCash, double BillBank)> CreateAccountTransaction(SalesViewModelx _InvoiceDtx)
        {
            string sql = "";
            double totalBillCash = 0;
            double totalBillBank = 0;
            var accMore = new AccTransMoreDetails();
            string payee = _InvoiceDtx.invPay?.Payee ?? ""; // The debtor (customer)
            // A payee of "0" counts as no payee.
            bool HasPayee = !string.IsNullOrEmpty(payee) && payee != "0";
            // Particular of the voucher
            string part = (_InvoiceDtx.Orderx?.BookingDetailstxt ?? "").Trim();
            // Additional(Appended) text to particular
            string particularText = "Invoice"; // Booking Advance Deposit, Job advance deposit, Sales Advance Deposit, Customer Advance
            // Stored in PelbevanRef and used to find this invoice's rows when it is edited.
            string invMode = "Invoice";  // Used in deleting login table

            // It denotes whether to save the account transaction or not
            // For Booking, Job, Sales advance, customer advance, this will be false
            // other times should be true;
            bool IsSaveAcctrans = true;

            // Decide Transaction types
            if (_InvoiceDtx.BillMode == BillMode.Return)    // Return Invoice
            {
                particularText = "ReturnInvoice";
                invMode = "ReturnInvoice"; // Used in deleting earlier invoice login table
            }
            else if (_InvoiceDtx.BillMode == BillMode.SalesOrder || _InvoiceDtx.BillMode == BillMode.PosOrder ||
                   (_InvoiceDtx.BillMode == BillMode.JobCard && (_InvoiceDtx.Table == "orders" || _InvoiceDtx.Table == "estimate")) ||
                   _InvoiceDtx.BillMode == BillMode.BookOrder)
            {
                part = $"Advance amount";
                invMode = _InvoiceDtx.BillMode.ToString();
                particularText = "Order"; //Booking Advance Deposit, Job advance deposit, Sales Advance Deposit
                // Not to save "acctransaction" if there is no advance receipts
                if (!_InvoiceDtx.invPay.XPart) IsSaveAcctrans = false;
                else if (_InvoiceDtx.invPay.TAdv <= 0) IsSaveAcctrans = false;
                else HasPayee = true;
            }
            else if (_InvoiceDtx.Table == "orders") // Receipt against Job/Advance(Order), 
            {
                particularText = "Order"; //Job advance deposit, Sales Advance Deposit
                invMode = _InvoiceDtx.BillMode.ToString();
                // Not to save "acctransaction" if there is no advance receipts
                if (!_InvoiceDtx.invPay.XPart) IsSaveAcctrans = false;
                else if (_InvoiceDtx.invPay.TAdv <= 0) IsSaveAcctrans = false;
                else HasPayee = true;
            }

            //Where to delete other details in accounttransaction
            string findin = _InvoiceDtx.BillMode == BillMode.Return ?
                    "'ReturnInvoice','Invoice','wallet'" : $"'{invMode}','wallet'";

            // Escaped once here and reused inside quoted SQL values below.
            string invoiceNo = PelbeVanDb.MEs($"{_InvoiceDtx.InvoiceNo}");

            // The DELETE comes first in the batch so an edited invoice's rows are removed before
            // the new ones are inserted. Only rows of Type particularText or Roundoff are removed;
            // other types with the same Reference stay.
            string delete = _InvoiceDtx.editing == false ? "" :
                    $"DELETE FROM `acctransaction` WHERE `Reference` =  '{invoiceNo}' and `PelbevanRef` IN ({findin}) AND `Type` IN ('{particularText}' , 'Roundoff'); ";

            sql = delete;

            accMore.centres = _InvoiceDtx.Orderx.cost_center;

            if (_InvoiceDtx.editing)
            {
                // This SELECT runs now, but the DELETE above runs only when the batch runs, so the
                // saved user and cheque history are read before their row is replaced. The fields
                // set below then overwrite the loaded ones.
                var acctrans = await PelbeVanDb.MySQLStringAsync($"SELECT `moredetails` FROM `acctransaction` WHERE `Reference`= '{invoiceNo}' and `PelbevanRef` IN ({findin}) AND `Type` = '{particularText}' LIMIT 1; ");
                if (ZendeRixHelper.IsValidJson(acctrans))
                {
                    accMore = Newtonsoft.Json.JsonConvert.DeserializeObject<AccTransMoreDetails>(acctrans);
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

            if (_InvoiceDtx.invPay.ConvRate != 1)

            {
                accMore.ConvertRate = _InvoiceDtx.invPay.ConvRate;
                accMore.ConvertMarket = _InvoiceDtx.invPay.ConvMarket;
                accMore.ConvertTo = _InvoiceDtx.invPay.ConvCurrency;
                accMore.ConvertFrom = _InvoiceDtx.invPay.BaseCurrency;
                // Decimals come from the digit count of NumberToBasic minus one. For example, 100
                // has 3 digits, so 2 decimals. With no currency data the result is 3 - 1 = 2.
                accMore.ConvertRound = (_InvoiceDtx.invPay.Conv?.Currency?.NumberToBasic.ToString().Length ?? 3) - 1;
            }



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
                    // Editing a cheque adds another history entry to the list loaded from the
                    // stored row; entries are never replaced.
                    accMore.CheqStatusList ??= new System.Collections.Generic.List<statusHistory>();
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


            // Serialized once here. Later changes to accMore do not reach this string, and split
            // bank payments serialize their own copy.
            string moredetails = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings));

            // Card fee is part of the amount collected. For example, totalSumRound 100 plus
            // cardFeeAmt 2 gives 102.
            double totalCash = _InvoiceDtx.totalSumRound + _InvoiceDtx.Shipmentx.cardFeeAmt;

            // Points for Customer Loyalty Card booking or not loyalty mode
            if (PelbevanPref._SalesPoint.isActive &&
                _InvoiceDtx.BillMode != BillMode.Return &&
                !string.IsNullOrEmpty(_InvoiceDtx.Customerx.cosid) &&
                _InvoiceDtx.totalSumRound >= PelbevanPref._SalesPoint.MinSales &&
                _InvoiceDtx.Table != "estimate" && _InvoiceDtx.Table != "orders" &&
                _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                if (!PelbevanPref._orgRules.LoyaltyCardOnly || _InvoiceDtx.Customerx.HasLoyaltyCard)
                {
                    // The earlier points row is deleted before inserting, so a re-save leaves one
                    // row per invoice narration.
                    if (_InvoiceDtx.Orderx.Points != 0)
                        sql += $" DELETE FROM `customerpoint` WHERE `narration` = '{invoiceNo}'; " +
                            $"INSERT INTO `customerpoint` (`biller`, `amount`, `cusid`, `date`,  `narration`, `giftcardno`) VALUES ('{PelbeVanDb.MEs(PelbevanPref._runtime.LoginData.userId ?? "")}','{_InvoiceDtx.Orderx.Points}','{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '{invoiceNo}', '{PelbeVanDb.MEs(_InvoiceDtx.Customerx.loyalityid ?? "")}'); ";
                }
                else if (_InvoiceDtx.editing)
                {
                    // The customer no longer qualifies for loyalty points, so an edit removes
                    // points saved earlier.
                    sql += $" DELETE FROM `customerpoint` WHERE `narration` = '{invoiceNo}'; ";
                }
            }

            // Points for Staff/biller commission 
            if (PelbevanPref._orgRules.StaffCommision.IsActive &&
                _InvoiceDtx.BillMode != BillMode.Return &&
                _InvoiceDtx.InvoiceTotalSum >= PelbevanPref._orgRules.StaffCommision.MinSale &&
                _InvoiceDtx.Orderx.BillerPoints != 0 &&
                _InvoiceDtx.Table != "estimate" && _InvoiceDtx.Table != "orders" &&
                _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                var commission = new SalesPointMoredetails();
                // Booking or Pos
                string billerId = PelbevanPref._runtime.LoginData.userId;

                // An edit keeps the original biller instead of the current login.
                if (_InvoiceDtx.editing) billerId = _InvoiceDtx.BillerId;

                // agentac.Agent holds the staff_id of that login, not the login id itself.
                string staff_id = $"SELECT staff_id FROM login WHERE `id` = '{PelbeVanDb.MEs(billerId ?? "")}'";
                staff_id = await PelbeVanDb.MySQLStringAsync(staff_id);

                commission.CusId = _InvoiceDtx.Customerx.cosid;
                commission.Mode = "Biller";
                commission.BillerId = billerId;
                string moredetails1 = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(commission, ZendeRixHelper.JsonSettings));
                //  biller id changed from login id to staffid
                double thecoms = Math.Round(_InvoiceDtx.InvoiceTotalSum * PelbevanPref._orgRules.StaffCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                sql += $" DELETE FROM agentac WHERE `InvoiceNo` = '{invoiceNo}'; ";

                sql += $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) \r\n"
                          + $"VALUES('{PelbeVanDb.MEs(staff_id ?? "")}', '{_InvoiceDtx.Orderx.BillerPoints}', '{thecoms}','{invoiceNo}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{moredetails1}'); ";

                commission.Dispose();
            }


            // booking Advanc to booking Agent or to all or to each item specific

            if (PelbevanPref._orgRules.AgentCommision.IsActive &&
                _InvoiceDtx.BillMode != BillMode.Return &&
                !string.IsNullOrEmpty(_InvoiceDtx.Orderx.BookingAgent) &&
                _InvoiceDtx.InvoiceTotalSum >= PelbevanPref._orgRules.AgentCommision.MinSale &&
                _InvoiceDtx.Orderx.BillerPoints != 0 &&
                _InvoiceDtx.Table != "estimate" && _InvoiceDtx.Table != "orders" &&
                _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                var commission = new SalesPointMoredetails();
                // Booking or Pos
                string billerId = PelbevanPref._runtime.LoginData.userId;

                if (_InvoiceDtx.editing) billerId = _InvoiceDtx.BillerId;


                commission.CusId = _InvoiceDtx.Customerx.cosid;
                commission.Mode = "Agent";
                commission.BillerId = billerId;
                string moredetails1 = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(commission, ZendeRixHelper.JsonSettings));
                double theComs = Math.Round(_InvoiceDtx.InvoiceTotalSum * PelbevanPref._orgRules.AgentCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                // booking agent item wise assigned

                // if items with specific booking agents assigned
                if (_InvoiceDtx.Data.Any(x => !string.IsNullOrEmpty(x.moreDetails.AgentId) && !string.Equals(x.moreDetails.AgentId, "All", StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (var item in _InvoiceDtx.Data.Where(x => !string.IsNullOrEmpty(x.moreDetails.AgentId) && !string.Equals(x.moreDetails.AgentId, "All", StringComparison.OrdinalIgnoreCase)))
                    {
                        // RCM uses the discounted item total; otherwise the item total.
                        double thecoms = _InvoiceDtx.Shipmentx.RCM ?
                             Math.Round(item.TotalWithDiscount * PelbevanPref._orgRules.AgentCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) :
                             Math.Round(item.total * PelbevanPref._orgRules.AgentCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                        sql += $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) VALUES('{PelbeVanDb.MEs(item.moreDetails.AgentId ?? "")}', '{_InvoiceDtx.Orderx.BillerPoints}', '{thecoms}','{invoiceNo}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{moredetails1}'); ";

                    }
                }
                else
                {
                    // booking agent default common
                    sql += $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) VALUES('{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent ?? "")}', '{_InvoiceDtx.Orderx.BillerPoints}', '{theComs}','{invoiceNo}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{moredetails1}'); ";
                }

                commission.Dispose();
            }


            // Order modes and the orders table carry no round-off row.
            if (_InvoiceDtx.Shipmentx.roundoff != 0 && (_InvoiceDtx.BillMode != BillMode.PosOrder &&
                _InvoiceDtx.BillMode != BillMode.SalesOrder && _InvoiceDtx.BillMode != BillMode.BookOrder &&
                 _InvoiceDtx.Table != "orders"))
            {
                double roundofval = Math.Round(_InvoiceDtx.Shipmentx.roundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                // Amount is always stored positive. A positive round-off credits the customer, and
                // a negative one swaps the accounts and negates. For example, -0.3 is stored as
                // 0.3.
                if (_InvoiceDtx.Shipmentx.roundoff > 0)
                    sql += $"INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}','-4', '{roundofval}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '','{invoiceNo}','{invMode}','Roundoff','{moredetails}','{PelbeVanDb.MEs(part)}'); ";
                else
                    sql += $"INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('-4','{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}', '{roundofval * -1}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '','{invoiceNo}','{invMode}','Roundoff','{moredetails}','{PelbeVanDb.MEs(part)}'); ";
            }



            // Deletes, points, commissions and round-off built above are still returned when no
            // payment voucher is written.
            if (!IsSaveAcctrans)
                return (sql, totalBillCash, totalBillBank);


            var listInvPay = new List<InvPayLoop>();

            // To calculate invoice Total payment(Not refund). As it will be debited before all account operation, 
            bool HasInvoiceSum = false;
            // Return Invoice
            if (_InvoiceDtx.BillMode == BillMode.Return)
            {
                // HasInvoiceSum true means the full bill is already covered by the rows added.
                // Later blocks add balance-to-customer or wallet rows only when it is false.
                HasInvoiceSum = true;

                // Have to debit in yearly balance, even it is transferred to wallet

                if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.totalSum != 0)
                {
                    // Return totals can be negative, so the absolute amount is passed on for the
                    // refund.
                    double invoiceTotalDebit = Math.Abs(totalCash);
                    double invoiceRefund = PelbeVanReturnSettlement.ResolveRefundAmount(_InvoiceDtx, invoiceTotalDebit);

                    if (invoiceRefund != 0)
                    {
                        // With no return account, or with "0", the refund is tagged Cash. An empty
                        // account is stored as "0".
                        string acc_cr_id = string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc) || _InvoiceDtx.Orderx.RtnAcc == "0"
                            ? "Cash"
                            : "Bank";
                        string acc_dr_id = string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc)
                            ? "0"
                            : _InvoiceDtx.Orderx.RtnAcc;

                        var customerForAcc = HasPayee ? payee : ""; //payer
                        sql += $"INSERT INTO `acctransaction` (`AccountDr`,`AccountCr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('{PelbeVanDb.MEs(acc_dr_id ?? "")}','{PelbeVanDb.MEs(customerForAcc ?? "")}', '{invoiceRefund}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '{acc_cr_id}','{invoiceNo}','{invMode}','{particularText}','{moredetails}','{PelbeVanDb.MEs(part)}'); ";
                        // The refund adds to BillCash only when there is a payee.
                        if (HasPayee) totalBillCash += invoiceRefund;
                    }
                }
            }
            else if (_InvoiceDtx.invPay.XCash)
            {
                HasInvoiceSum = true;     // cash

                // With a part due, only the cash actually paid is debited.
                if (_InvoiceDtx.invPay.UsePartDue && _InvoiceDtx.invPay.calcDue != 0)
                {
                    // PB vch
                    // Debit part due
                    listInvPay.Add(new InvPayLoop
                    {
                        AccountDr = _InvoiceDtx.invPay.Payee,
                        AccountCr = "0",
                        Amount = _InvoiceDtx.invPay.cash,
                        ccc = "Cash",
                        Particular = part
                    });

                }
                else
                {

                    // PB vch
                    // Debit Dr Inv amount
                    if (_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.HasPayee)
                    {
                        listInvPay.Add(new InvPayLoop
                        {
                            AccountDr = _InvoiceDtx.invPay.Payee,
                            AccountCr = "0",
                            Amount = _InvoiceDtx.invPay.TCash,
                            ccc = "Cash",
                            Particular = part
                        });
                    }
                    else
                    {
                        listInvPay.Add(new InvPayLoop
                        {
                            AccountDr = _InvoiceDtx.invPay.Payee,
                            AccountCr = "0",
                            Amount = totalCash,
                            ccc = "Cash",
                            Particular = part
                        });
                        // Cash over the bill goes to the wallet. For example, TCash 500 against
                        // totalCash 420 credits 80.
                        if (_InvoiceDtx.invPay.toWallet && !string.IsNullOrEmpty(_InvoiceDtx.invPay.Payee))
                        {
                            // Debit wallet amount
                            listInvPay.Add(new InvPayLoop
                            {
                                AccountDr = "0",
                                AccountCr = _InvoiceDtx.invPay.Payee,
                                Amount = _InvoiceDtx.invPay.TCash - totalCash,
                                ccc = "Cash",
                                Particular = "Balance to wallet"
                            });
                        }
                    }
                }

                // if invoice amount is negative then should not debit bill amount. Debit plugged balance amount.(In case of customer combining)
                if (_InvoiceDtx.totalSumRound < 0 && _InvoiceDtx.invPay.HasPayee)
                {
                    // A negative bill with a payee (combined customer) is settled through the
                    // balance entries below instead of a bill debit.
                    HasInvoiceSum = false;
                }
            }
            else if (_InvoiceDtx.invPay.XDue)
            {
                // A due sale writes no payment voucher.
                return (sql, totalBillCash, totalBillBank);
            }
            else if (_InvoiceDtx.invPay.XCard)
            {
                HasInvoiceSum = true;     // cash
                // PB vch
                listInvPay.Add(new InvPayLoop
                {
                    AccountDr = _InvoiceDtx.invPay.Payee,
                    AccountCr = "-2",
                    Amount = totalCash,
                    ccc = "Card",
                    Particular = part
                });
            }
            else if (_InvoiceDtx.invPay.XUPI)
            {
                HasInvoiceSum = true;     // cash
                // PB vch
                listInvPay.Add(new InvPayLoop
                {
                    AccountDr = _InvoiceDtx.invPay.Payee,
                    AccountCr = "-2",
                    Amount = totalCash,
                    ccc = "UPI",
                    Particular = part
                });
            }
            else if (_InvoiceDtx.invPay.XBank)
            {
                HasInvoiceSum = true;     // cash
                // PB vch
                string chqdate = _InvoiceDtx.invPay.ChequeDate?.Date.ToString("yyyy-MM-dd") ?? "";
                string trdate = _InvoiceDtx.invPay.TrxDate?.Date.ToString("yyyy-MM-dd") ?? "";
                listInvPay.Add(new InvPayLoop
                {
                    AccountDr = _InvoiceDtx.invPay.Payee,
                    AccountCr = _InvoiceDtx.invPay.BankId,
                    Amount = _InvoiceDtx.invPay.BankPay,
                    ccc = "Bank",
                    Particular = part,
                    ChequeDate = chqdate,
                    TrxDate = trdate,
                });
            }
            else if (_InvoiceDtx.invPay.XWallet)
            {
                HasInvoiceSum = true;     // cash

                // Wallet payment posts only when the customer has a positive balance. The two
                // equal rows differ only by Particular, and "Wallet drawdown" marks the one kept
                // out of the customer's running account.
                if (_InvoiceDtx.Customerx.Balance > 0)
                {
                    // Debit the wallet for adjustability
                    // as only one account debited this should be passed, because it will be debited in yearly balance
                    listInvPay.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = totalCash, ccc = "Wallet", Particular = part });

                    // Debit the account as it should not effect on customer cumulative account. 
                    // This will not be passed while debit the yearly balance 
                    listInvPay.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = totalCash, ccc = "Wallet", Particular = "Wallet drawdown" } );
                }
            }
            else if (_InvoiceDtx.invPay.XPart)
            {
                // Cash portion of a split payment is posted only when it is non-zero.
                if (_InvoiceDtx.invPay.cash != 0)
                {
                    // PB vch
                    listInvPay.Add(new InvPayLoop
                    {
                        AccountDr = _InvoiceDtx.invPay.Payee,
                        AccountCr = "0",
                        Amount = _InvoiceDtx.invPay.cash,
                        ccc = "Cash",
                        Particular = part
                    });

                }

                // Cash and card and others
                foreach (var ap in _InvoiceDtx.invPay.addPay)
                {
                    // "SW" marks stock wastage, not a payment, so it posts nothing here.
                    if (ap.id == "SW") continue;  // used as sale, stock wastage identify (CR:SI, SW)
                    if (ap.IsBankCategory)
                    {

                        // PB vch
                        string chqdate = ap.chequeDate?.ToString("yyyy-MM-dd") ?? "";
                        // The JSON round trip gives a separate copy, so each bank payment's mode,
                        // cheque and status history stay off accMore and the other rows.
                        var bankAccMore = Newtonsoft.Json.JsonConvert.DeserializeObject<AccTransMoreDetails>(
                            Newtonsoft.Json.JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings)) ?? new AccTransMoreDetails();
                        bankAccMore.Mode = ap.paymentMethod ?? string.Empty;
                        bankAccMore.ChequeNumb = ap.chequeNumber ?? string.Empty;
                        bankAccMore.TrxNumber = ap.trxNo ?? string.Empty;
                        if (string.Equals(ap.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                        {
                            bankAccMore.chqremark = ap.bankRemarks ?? string.Empty;
                            bankAccMore.CheqStatus = !string.IsNullOrWhiteSpace(ap.chequeStatus)
                                ? ap.chequeStatus
                                : ChequeStatus.Issued.ToString();
                            bankAccMore.user = PelbevanPref._runtime.LoginData.userId;
                            bankAccMore.CheqStatusList ??= new System.Collections.Generic.List<statusHistory>();
                            bankAccMore.CheqStatusList.Add(new statusHistory
                            {
                                CheqStatus = bankAccMore.CheqStatus,
                                user = bankAccMore.user,
                                Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == bankAccMore.user)?.StaffName ?? bankAccMore.user,
                                changedate = ap.chequeDate ?? DateTime.Today
                            });
                        }
                        string moreDetailsBank = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(bankAccMore, ZendeRixHelper.JsonSettings));
                        string trdate = ap.trxDate?.ToString("yyyy-MM-dd") ?? "";
                        listInvPay.Add(new InvPayLoop
                        {
                            AccountDr = _InvoiceDtx.invPay.Payee,
                            AccountCr = ap.id,
                            Amount = ap.amt,
                            ccc = "Bank",
                            Particular = part,
                            ChequeDate = chqdate,
                            MoreDetails = moreDetailsBank,
                            TrxDate = trdate,
                        });
                    }
                    else
                    {
                        // PB vch
                        listInvPay.Add(new InvPayLoop
                        {
                            AccountDr = _InvoiceDtx.invPay.Payee,
                            AccountCr = ap.id,
                            Amount = ap.amt,
                            ccc = ap.ccc,
                            Particular = part
                        });
                    }
                }
                // Wallet share of a split payment uses the same pair of rows as a full wallet
                // payment.
                if (_InvoiceDtx.Customerx.Balance > 0 && _InvoiceDtx.invPay.TWallet > 0)
                {
                    // Debit the wallet for adjustability
                    listInvPay.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.TWallet, ccc = "Wallet", Particular = part });

                    // Debit the account as it should not effect on customer cumulative account. 
                    // This will not be passed while debit the yearly balance 
                    listInvPay.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.TWallet, ccc = "Wallet", Particular = "Wallet drawdown" });
                }
                //  to debit, if plugged balance is negative then receipts should not debit in full amount
                //  should debit the full bill amount, to reflect in customer balance list
                if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.TBalActual < 0)
                {
                    // TBal is put back to TBalActual so the negative-balance row below can use it.
                    HasInvoiceSum = false;       // Not to pass, as it is passed below
                    _InvoiceDtx.invPay.TBal = _InvoiceDtx.invPay.TBalActual;    // Resolved to original value after setting to 0, which is used to calculate the receipts
                }
                else
                {
                    HasInvoiceSum = true;     // cash
                }
            }
            else
            {
                return (sql, totalBillCash, totalBillBank);
            }


            // For "Invoice" Booking/Job Advance Deposit  ... Add/pass this voucher, if the advance amount is remaining (not used for deduction)

            if (_InvoiceDtx.BillMode == BillMode.JobCard && _InvoiceDtx.Table == "orders" && _InvoiceDtx.Orderx.AdvanceAmount != 0 && !_InvoiceDtx.Data.Any())
            {
                // A job card order with no items keeps its advance as a wallet credit.
                _InvoiceDtx.invPay.toWallet = true; // xWallet means also true
                HasInvoiceSum = true;
            }

            bool isOrderAdvanceLedger = PelbeVanInvoiceHelper.IsOrderAdvanceLedger(_InvoiceDtx);
            double advanceAmount = _InvoiceDtx.Orderx?.AdvanceAmount ?? 0;
            double invoiceAmount = _InvoiceDtx.InvoiceSum;
            if (isOrderAdvanceLedger && advanceAmount > 0 && _InvoiceDtx.invPay != null)
            {
                // 1. SYNC: Ensure the payment object knows the actual invoice amount 
                // This prevents the +16.0501 or -15.5 glitches
                if (Math.Abs(_InvoiceDtx.invPay.invTotal - invoiceAmount) > 0.0001)
                {
                    _InvoiceDtx.invPay.invTotal = invoiceAmount;
                    _InvoiceDtx.invPay.CalcTotalBalance(); // Recalculate TCash/TWallet/TBal
                }

                // 2. CASH REFUND: Advance > Total
                if (!_InvoiceDtx.invPay.toWallet && HasPayee && advanceAmount > invoiceAmount && invoiceAmount > 0)
                {
                    // Hit Customer Balance (Credit)
                    listInvPay.Add(new InvPayLoop
                    {
                        AccountDr = "0",
                        AccountCr = _InvoiceDtx.invPay.Payee,
                        Amount = invoiceAmount,
                        ccc = "Cash",
                        Particular = "Balance to customer"
                    });
                }

                // 3. WALLET SURPLUS: Invoice > Advance
                double walletCredit = _InvoiceDtx.Orderx?.WalletCredit ?? 0;
                // The wallet row is added only when the invoice is not greater than the advance
                // after rounding. "0" or an empty advance account means cash.
                if (walletCredit > 0 && HasPayee && !IsRoundedGreater(invoiceAmount, advanceAmount))
                {
                    string advAcc = _InvoiceDtx.Orderx.AdvAcc;
                    bool isCash = string.IsNullOrEmpty(advAcc) || advAcc == "0";

                    // Hit Customer Wallet (Debit)
                    listInvPay.Add(new InvPayLoop
                    {
                        AccountDr = _InvoiceDtx.invPay.Payee,
                        AccountCr = isCash ? "0" : advAcc,
                        Amount = walletCredit,
                        ccc = isCash ? "Cash" : "Other",
                        Particular = "Balance to wallet"
                    });
                }
            }
            else
            {

                // A negative balance is credited back to the customer as a positive amount. For
                // example, TBal -30 gives 30.
                if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.TBal < 0 && !HasInvoiceSum)
                {
                    listInvPay.Add(new InvPayLoop { AccountDr = "0", AccountCr = _InvoiceDtx.invPay.Payee, Amount = _InvoiceDtx.invPay.TBal * -1, ccc = "Cash", Particular = "Balance to customer" });
                }
            }

            if (_InvoiceDtx.invPay.toWallet && !HasInvoiceSum)
            {

                // A negative bill with a negative actual balance moves the negated TBalActual to
                // the wallet; otherwise TBal is used.
                double wallet = _InvoiceDtx.totalSumRound < 0 && _InvoiceDtx.invPay.TBalActual < 0? -_InvoiceDtx.invPay.TBalActual: _InvoiceDtx.invPay.TBal;
                if (wallet != 0)
                {
                    listInvPay.Add(new InvPayLoop { AccountCr = "", AccountDr = _InvoiceDtx.invPay.Payee, Amount = wallet, ccc = "Wallet", Particular = "Balance to wallet" });
                }

            }

            var sqlVals = new List<string>();

            foreach (var invDt in listInvPay)
            {
                string moredetailsVal = string.IsNullOrEmpty(invDt.MoreDetails) ? moredetails : invDt.MoreDetails;
                // A transaction date overrides the invoice date for that row.
                var invDate = string.IsNullOrEmpty(invDt.TrxDate) ? _InvoiceDtx.invDate.ToString("yyyy-MM-dd") : invDt.TrxDate;
                sqlVals.Add($"( '{PelbeVanDb.MEs(invDate ?? "")}', '{invoiceNo}', '{PelbeVanDb.MEs($"{invDt.AccountCr}")}', '{PelbeVanDb.MEs($"{invDt.AccountDr}")}', '{PelbeVanDb.MEs(invDt.Particular ?? "")}', '{particularText}', '{invDt.Amount}',  '{PelbeVanDb.MEs($"{invDt.ccc}")}', '{invMode}', '{PelbeVanDb.MEs($"{invDt.ChequeDate}")}', '{moredetailsVal}')");
            }

            // Only rows naming the payee count. A row with the payee on both sides adds to both
            // totals.
            foreach (var invDt in listInvPay)
            {
                // calculate debit credit amount
                if (HasPayee && invDt.AccountCr == payee)
                {
                    totalBillCash += invDt.Amount;
                }
                if (HasPayee && invDt.AccountDr == payee)
                {
                    totalBillBank += invDt.Amount;
                }
            }

            // No payment entry
            if (sqlVals.Count == 0)
            {
                return (sql, totalBillCash, totalBillBank);
            }


            // Column order must match the value tuple built above.
            sql += $" INSERT INTO `acctransaction` ( `date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`,  `ccc`,  `PelbevanRef`, `chqdate`, `moredetails` ) VALUES ";
            sql += string.Join(", ", sqlVals) + "; ";

            return (sql, totalBillCash, totalBillBank);
        }
    }
}
