using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Constants;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
namespace ZendeRix.VM.Sales
{
    public class UCReturnPayVM : ObservableObject
    {
        private StringContentBoolValueModel _stringContentBoolValue;
        private InvoiceMainDatas _InvoiceDtx;
        public UCReturnPayVM(InvoiceMainDatas _InvoiceDtx, StringContentBoolValueModel stringContentBoolValue)
        {
            InvoiceDtx = _InvoiceDtx;
            _stringContentBoolValue = stringContentBoolValue;
            // New returns start from the org rule. Edits keep the saved toWallet and have
            // CanResetWallet turned off.
            if (!InvoiceDtx.editing)
            {
                InvoiceDtx.invPay.toWallet = PreferWalletByRule();
            }
            if (InvoiceDtx.editing)
            {
                InvoiceDtx.invPay.CanResetWallet = false;
            }
            // Return totals can be negative, so the magnitude is kept at 4 decimals: -123.45
            // becomes 123.45. This must be set before UpdatePaybackEligibility, which reads it.
            InvoiceDtx.txtReturnBal = Math.Round(Math.Abs(InvoiceDtx.totalSumRound), 4);
            InvoiceDtx.invPay.PropertyChanged += InvPayPropertyChanged;
            if (InvoiceDtx.Customerx != null)
            {
                InvoiceDtx.Customerx.PropertyChanged += CustomerPropertyChanged;
            }
            // Runs after the listeners are attached and the return balance is set, so the first
            // state already uses both.
            UpdatePaybackEligibility();
            // Not awaited: the constructor returns before the lookups finish, and eligibility is
            // recomputed when they complete. Until then, the settlement shown comes from the call
            // above. SaveAsync waits for them.
            _paymentDetailsRead = InitializeReturnPaymentDetailsAsync();
            LoadBankAccounts(InvoiceDtx.Orderx.RtnAcc);
        }
        public InvoiceMainDatas InvoiceDtx
        {
            get { return _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas()); }
            set
            {
                if (_InvoiceDtx == value) return;
                _InvoiceDtx = value;
                OnPropertyChanged();
            }
        }

        // ---------------------------------------------------------------
        // Return settlement: the two outcomes a return can have
        // ---------------------------------------------------------------
        private bool _settlementPickedByUser;
        private double _MaxRefundAmount;

        /// <summary>
        /// Keeps the settlement bindings in step when toWallet changes on the
        /// payment object itself.
        /// </summary>
        private void InvPayPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "toWallet")
                NotifySettlementChanged();
        }

        private void CustomerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change of selection or id can change which options are allowed; a name change only
            // alters the banner text.
            if (e.PropertyName == "IsCustomerSelected" || e.PropertyName == "cosid")
            {
                UpdatePaybackEligibility();
                return;
            }

            if (e.PropertyName == "cosname")
                OnPropertyChanged(nameof(WalletBannerMessage));
        }

        /// <summary>
        /// Call when the window closes — the listeners otherwise keep the view
        /// model (and the sale behind it) alive for as long as the app runs.
        /// </summary>
        public void Detach()
        {
            if (_InvoiceDtx?.invPay != null)
                _InvoiceDtx.invPay.PropertyChanged -= InvPayPropertyChanged;

            if (_InvoiceDtx?.Customerx != null)
                _InvoiceDtx.Customerx.PropertyChanged -= CustomerPropertyChanged;
        }

        /// <summary>
        /// New returns default from org rule; edits keep what was saved.
        /// </summary>
        private bool PreferWalletByRule()
        {
            if (InvoiceDtx.Customerx?.IsCustomerSelected != true)
                return false;

            // A missing rule, or any value other than "Payback", means Wallet. Without a selected
            // customer the result is always Payback.
            string rule = PelbevanPref._orgRules?.ReturnSettlementDefault;
            return rule != "Payback";
        }

        /// <summary>
        /// Payback is offered while there is something left to pay out, or
        /// when no customer is present to hold a credit.
        /// </summary>
        private bool _CanSelectPayback = true;
        public bool CanSelectPayback
        {
            get { return _CanSelectPayback; }
            private set
            {
                if (_CanSelectPayback == value) return;
                _CanSelectPayback = value;
                OnPropertyChanged();
                // ForceWalletOnly derives from this value, so it is raised here too.
                OnPropertyChanged(nameof(ForceWalletOnly));
            }
        }

        /// <summary>
        /// True when only Wallet is available — the Payback button is
        /// disabled and cannot be selected.
        /// </summary>
        public bool ForceWalletOnly => !CanSelectPayback;

        /// <summary>
        /// The Wallet button needs a customer to credit.
        /// </summary>
        public bool CanSelectWallet => InvoiceDtx.Customerx?.IsCustomerSelected ?? false;

        public bool IsPaybackSelected
        {
            get { return !InvoiceDtx.invPay.toWallet; }
            set
            {
                // A radio-style binding sends false to the button being unchecked. Ignoring false
                // keeps that from undoing the choice just made on the other button. Disabled
                // options are refused here as well.
                if (!value || !CanSelectPayback) return;
                SetSettlement(false);
            }
        }

        public bool IsWalletSelected
        {
            get { return InvoiceDtx.invPay.toWallet; }
            set
            {
                if (!value || !CanSelectWallet) return;
                SetSettlement(true);
            }
        }

        private void SetSettlement(bool toWallet)
        {
            // Marked even when the value does not change. A later eligibility update then cannot
            // overwrite a choice the cashier confirmed by clicking the option that was already
            // selected.
            _settlementPickedByUser = true;
            if (InvoiceDtx.invPay.toWallet == toWallet) return;

            InvoiceDtx.invPay.toWallet = toWallet;
            InvoiceDtx.invPay.CanResetWallet = false;
            NotifySettlementChanged();
        }

        /// <summary>
        /// Covers every property that reads toWallet or MaxRefundAmount. A new property of that
        /// kind must be added here, or its binding goes stale.
        /// </summary>
        private void NotifySettlementChanged()
        {
            OnPropertyChanged(nameof(IsPaybackSelected));
            OnPropertyChanged(nameof(IsWalletSelected));
            OnPropertyChanged(nameof(RefundNowAmount));
            OnPropertyChanged(nameof(WalletCreditAmount));
            OnPropertyChanged(nameof(IsSplitSettlement));
            OnPropertyChanged(nameof(ShowWalletBanner));
            OnPropertyChanged(nameof(WalletBannerTitle));
            OnPropertyChanged(nameof(WalletBannerMessage));
            OnPropertyChanged(nameof(SettlementCaption));
        }

        /// <summary>
        /// The full value of the goods being returned.
        /// </summary>
        public double ReturnAmount => Math.Abs(InvoiceDtx.txtReturnBal);

        /// <summary>
        /// The most that can be paid back for this return.
        /// </summary>
        public double MaxRefundAmount
        {
            get { return _MaxRefundAmount; }
            private set
            {
                if (_MaxRefundAmount == value) return;
                _MaxRefundAmount = value;
                OnPropertyChanged();
                // The refund amounts and captions all read this value.
                NotifySettlementChanged();
            }
        }

        /// <summary>
        /// What goes back out of the till now. Zero when the whole return is
        /// held as wallet credit.
        /// </summary>
        public double RefundNowAmount
        {
            get
            {
                if (InvoiceDtx.invPay.toWallet) return 0;

                // Payback pays out only what the referenced invoice can still refund, not the full
                // return value; the rest becomes wallet credit.
                return MaxRefundAmount;
            }
        }

        /// <summary>
        /// The portion held as wallet credit against the customer.
        /// </summary>
        public double WalletCreditAmount
        {
            // Example: a return of 100 with 60 refundable. Payback gives 60 now and 40 as credit;
            // Wallet gives 0 now and 100 as credit. The floor at zero means a refund above the
            // return value never yields negative credit.
            get { return Math.Round(Math.Max(0, ReturnAmount - RefundNowAmount), 4); }
        }

        public bool IsSplitSettlement
        {
            get
            {
                // Only the Payback side can split. Amounts of 0.005 or less count as zero, to
                // absorb floating-point residue on rounded amounts.
                return !InvoiceDtx.invPay.toWallet
                       && RefundNowAmount > 0.005
                       && WalletCreditAmount > 0.005;
            }
        }

        /// <summary>
        /// The wallet view tells the cashier where the money went and what
        /// they can do with it next.
        /// </summary>
        public bool ShowWalletBanner
        {
            get { return InvoiceDtx.invPay.toWallet && WalletCreditAmount > 0.005; }
        }

        public string WalletBannerTitle => "Added to customer wallet";

        public string WalletBannerMessage
        {
            get
            {
                string name = string.IsNullOrWhiteSpace(InvoiceDtx.Customerx?.cosname)
                    ? "the customer"
                    : InvoiceDtx.Customerx.cosname;

                return $"{FormatAmount(WalletCreditAmount)} is credited to {name}'s account instead of being paid out. " +
                       "It can be used against a future bill or refunded later.";
            }
        }

        /// <summary>
        /// A one-line summary for review before the cashier commits.
        /// </summary>
        public string SettlementCaption
        {
            get
            {
                if (InvoiceDtx.invPay.toWallet)
                    return $"{FormatAmount(ReturnAmount)} to wallet";

                if (IsSplitSettlement)
                    return $"{FormatAmount(RefundNowAmount)} paid back · {FormatAmount(WalletCreditAmount)} to wallet";

                if (RefundNowAmount > 0.005)
                    return $"{FormatAmount(RefundNowAmount)} paid back";

                return "Nothing to pay out — the return only cancels the sale";
            }
        }

        /// <summary>
        /// Why the Payback button is disabled — set only when the referenced
        /// invoice has nothing left to pay out.
        /// </summary>
        private string _PaybackBlockedReason = string.Empty;
        public string PaybackBlockedReason
        {
            get { return _PaybackBlockedReason; }
            private set
            {
                if (_PaybackBlockedReason == value) return;
                _PaybackBlockedReason = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowPaybackBlockedReason));
            }
        }

        public bool ShowPaybackBlockedReason => !string.IsNullOrEmpty(PaybackBlockedReason);

        private static string FormatAmount(double value)
        {
            CurrencyList currency = PelbevanPref._runtime._CurrencyList;
            // Invariant culture keeps comma grouping and a dot decimal whatever the machine's
            // locale. With 2 decimals, 1234.5 shows as 1,234.50 after the symbol.
            string numStr = "#,##0." + new string('0', currency.CurrencyDecimal);
            return currency.Symbol + " " + Math.Round(value, currency.CurrencyDecimal)
                .ToString(numStr, System.Globalization.CultureInfo.InvariantCulture);
        }

        private ObservableCollection<AllAccounts> _acclist;
        public ObservableCollection<AllAccounts> acclist
        {
            get { return _acclist ?? (_acclist = new ObservableCollection<AllAccounts>()); }
            set
            {
                if (_acclist != value)
                {
                    _acclist = value;
                }
            }
        }
        [JsonIgnore]
        public IAsyncCommand txtReturnPrevInvNoBtn { get { return new RelayCommandAsync(txtReturnPrevInvNoClick); } }
        [JsonIgnore]
        public IAsyncCommand RtnSaveBtn { get { return new RelayCommandAsync(RtnSaveClick); } }
        [JsonIgnore]
        public IAsyncCommand RtnSavePrintBtn { get { return new RelayCommandAsync(RtnSavePrintClick); } }
        [JsonIgnore]
        public Action CloseFn { get; set; }
        [JsonIgnore]
        public Action SaveCompletedFn { get; set; }
        private readonly Task _paymentDetailsRead;

        /// <summary>
        /// The return page's Save / Save &amp; Print: once the referenced bill's payments are read,
        /// the return is settled and saved as the dialog's Save does, with the settlement it offers.
        /// </summary>
        public async Task SaveAsync(bool print)
        {
            await _paymentDetailsRead;
            await ReturnSale(print);
        }
        private Task RtnSavePrintClick(object obj)
        {
            InvoiceDtx.BillMode = BillMode.Return;
            return ReturnSale(true);
        }
        private Task RtnSaveClick(object obj)
        {
            InvoiceDtx.BillMode = BillMode.Return;
            return ReturnSale(false);
        }
        private async Task ReturnSale(bool print)
        {
            // Enforced again at save time so the saved settlement always matches what the buttons
            // allow, whatever was left selected.
            if (!CanSelectPayback)
            {
                // Payback is impossible, so the credit has to stay on the
                // account whatever was last left selected.
                InvoiceDtx.invPay.toWallet = true;
                InvoiceDtx.invPay.CanResetWallet = false;
            }
            else if (!CanSelectWallet)
            {
                // Wallet needs a customer and none is selected.
                InvoiceDtx.invPay.toWallet = false;
                InvoiceDtx.invPay.CanResetWallet = false;
            }

            // Without a customer, the part that cannot be paid back has
            // nowhere to be kept, so ask before saving.
            if (!InvoiceDtx.invPay.toWallet && !CanSelectWallet)
            {
                double remainder = PelbeVanReturnSettlement.ResolveWalletRemainder(InvoiceDtx, ReturnAmount);

                if (remainder > 0.005)
                {
                    string reason =
                        $"Only {FormatAmount(MaxRefundAmount)} of {FormatAmount(ReturnAmount)} was paid on " +
                        $"invoice {InvoiceDtx.Orderx.PrevInvno}, so {FormatAmount(remainder)} cannot be paid back. " +
                        "Select a customer to keep it as wallet credit.\n\nSave anyway?";

                    MessageBoxResult partial = await MessageBox2.GetService().ShowMD(
                        reason,
                        "Partial refund",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    // Declining clears IsSaving and leaves the return unsaved.
                    if (partial == MessageBoxResult.No)
                    {
                        InvoiceDtx.IsSaving = false;
                        return;
                    }
                }
            }

            // Captured before either Dispose call so that, whatever Dispose does to the payment
            // object, the chosen settlement is written back onto it before the save.
            bool toWallet = InvoiceDtx.invPay.toWallet;
            InvoiceDtx.Shipmentx.roundoff = InvoiceDtx.roundoff;
            InvoiceDtx.invPay.Payee = InvoiceDtx.Customerx.cosid;
            if (InvoiceDtx.Data.Count == 0)
            {
                MessageBox2.GetService().Alert("No data", "", MessageType.Notification);
                return;
            }
            // Payback needs a refund account and Wallet needs a customer id. Either check stops
            // the save with a message.
            if (!InvoiceDtx.invPay.toWallet)
            {
                if (InvoiceDtx.Orderx.RtnAcc == null)
                {
                    MessageBox2.GetService().Alert("Select refund account!", "", MessageType.Notification); return;
                }
                InvoiceDtx.invPay.Dispose();
                InvoiceDtx.balancetxt = 0;
                InvoiceDtx.BillStatus = "paid";
            }
            else if (InvoiceDtx.invPay.toWallet)
            {
                if (InvoiceDtx.Customerx.cosid == "")
                {
                    MessageBox2.GetService().Alert("Please Select a Customer", "", MessageType.Notification); return;
                }
                InvoiceDtx.balancetxt = InvoiceDtx.totalSum;
                InvoiceDtx.invPay.Dispose();
                InvoiceDtx.CCC = InvoiceDtx.invPay.ccc;
                InvoiceDtx.BillStatus = "unpaid";
            }
            InvoiceDtx.invPay.toWallet = toWallet;
            InvoiceDtx.invPay.Payee = InvoiceDtx.Customerx.cosid;
            InvoiceDtx.CCC = "";
            // Negated so the return reverses the original roundoff: 0.30 becomes -0.30. Zero is
            // left as it is, which avoids producing negative zero.
            if (InvoiceDtx.Shipmentx.roundoff != 0)
            {
                InvoiceDtx.Shipmentx.roundoff = InvoiceDtx.Shipmentx.roundoff * -1;
            }
            // All stops at the first false. The lambda always returns true, so every line gets
            // marked as a return.
            InvoiceDtx.Data.All(c => { c.Return = true; return true; });

            InvoiceDtx.invPay.toWallet = toWallet;
            InvoiceDtx.cardamt = 0;
            InvoiceDtx.CashpaidTxt = 0;
            InvoiceDtx.tblreturn = InvoiceDtx.totalSum;
            // These are the values that get saved; they replace the balance and status set in the
            // checks above. For Wallet, the credit is held on the customer's account, so the bill
            // counts as paid with no balance. For Payback, the balance is the full total and the
            // money is paid out now, so the return is settled too.
            if (InvoiceDtx.invPay.toWallet)
            {
                InvoiceDtx.balancetxt = 0;
                InvoiceDtx.BillStatus = "paid";
            }
            else
            {
                InvoiceDtx.balancetxt = InvoiceDtx.totalSum;
                InvoiceDtx.BillStatus = "paid";
            }
            InvoiceDtx.BillMode = BillMode.Return;
            if (print && !string.IsNullOrEmpty(InvoiceDtx.Customerx.cosid))
            {
                // Prefers the cached ledger balance and falls back to the balance on the customer
                // object when none is cached. It is needed only for the printed copy.
                double walletAmt = (double?)(await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(InvoiceDtx.Customerx.cosid)) ?? InvoiceDtx.Customerx.Balance;
                InvoiceDtx.invPay.walletBalance = PelbeVanInvoiceHelper.WalletBadgeOppositeLedger(walletAmt);
            }
            if (!InvoiceDtx.Data.Any())
            {
                MessageBoxResult IsConfirm = await MessageBox2.GetService().ShowMD("Are you sure want continue?", "Items list is empty!", MessageBoxButton.YesNo, MessageBoxImage.Question); ;
                if (IsConfirm == MessageBoxResult.No)
                {
                    InvoiceDtx.IsSaving = false;
                    return;
                }
            }
            // Only new returns prompt here. Invoices converted from an order prompt below, even
            // when edited.
            if (!InvoiceDtx.editing && InvoiceDtx.invDate != DateTime.Today)
            {
                MessageBoxResult IsChangeDate = await MessageBox2.GetService().ShowMD($"The {InvoiceDtx.BillMode.ToString()} date is not today's date.\n Do you want to change the invoice date to today's date?", "Date Mismatch", MessageBoxButton.YesNo);
                if (IsChangeDate == MessageBoxResult.Yes)
                {
                    InvoiceDtx.invDate = DateTime.Today;
                    InvoiceDtx.dateChange = true;
                }
            }
            if (InvoiceDtx.convertedFromOrder && InvoiceDtx.invDate != DateTime.Today)
            {
                MessageBoxResult IsChangeDate = await MessageBox2.GetService().ShowMD($"The {InvoiceDtx.BillMode.ToString()} date is not today's date.\n Do you want to change the invoice date to today's date?", "Date Mismatch", MessageBoxButton.YesNo);
                if (IsChangeDate == MessageBoxResult.Yes)
                {
                    InvoiceDtx.invDate = DateTime.Today;
                    InvoiceDtx.dateChange = true;
                }
            }
            bool completionSignaled = false;
            // This can run twice: once through onSaveSuccess from inside SaveInvoice, and again at
            // the end of this method. The flag makes the second call do nothing, so the balance
            // window is hidden and the window closed only once. When printing, onSaveSuccess is
            // null and only the final call runs. SaveCompletedFn, when set, replaces the default
            // of setting the shared flag and closing.
            Action signalCompletion = delegate
            {
                if (completionSignaled) return;
                completionSignaled = true;
                InvoiceDtx.HideBalanceWindowAction?.Invoke();
                if (SaveCompletedFn != null)
                {
                    SaveCompletedFn();
                }
                else
                {
                    _stringContentBoolValue.Value = true;
                    CloseFn?.Invoke();
                }
            };
            Action onSaveSuccess = print ? null : signalCompletion;
            // Return/refund save goes through the shared invoice save path.
            await PelbeVanInvoiceHelper.SaveInvoice(InvoiceDtx, print, true, false, onSaveSuccess);
            // A failed save returns without signalling completion, which leaves the window open
            // for another try.
            if (!InvoiceDtx.InvoiceSaveSuccess)
                return;

            // Guards: window may have closed during save.
            if (!print && InvoiceDtx.ShowBalanceWindow)
                InvoiceDtx.ShowBalanceWindow = false;

            signalCompletion();
        }
        private async Task InitializeReturnPaymentDetailsAsync()
        {
            InvoiceDtx.txtReturnBal = Math.Round(Math.Abs(InvoiceDtx.totalSumRound), 4);
            if (!string.IsNullOrWhiteSpace(InvoiceDtx.Orderx?.PrevInvno))
            {
                await LoadPreviousInvoicePaymentAsync();
            }
            else
            {
                // With no referenced invoice there is nothing earlier to subtract, and the
                // previous-payment lookup is marked unresolved.
                InvoiceDtx.txtAlreadyReturnAmt = 0;
                InvoiceDtx.txtAlreadyRefundedAmt = 0;
                InvoiceDtx.ReturnExchangeCredit = 0;
                InvoiceDtx.ReturnPrevPaidResolved = false;
                UpdatePaybackEligibility();
            }
            OnPropertyChanged(nameof(InvoiceDtx));
        }
        private async Task txtReturnPrevInvNoClick(object obj)
        {
            // Clearing the invoice number resets every figure taken from the previous invoice, so
            // no limit from an earlier lookup lingers.
            if (string.IsNullOrWhiteSpace(InvoiceDtx.Orderx.PrevInvno))
            {
                InvoiceDtx.txtTotalPaid = 0;
                InvoiceDtx.txtPrevInvValue = 0;
                InvoiceDtx.txtAlreadyReturnAmt = 0;
                InvoiceDtx.txtAlreadyRefundedAmt = 0;
                InvoiceDtx.ReturnExchangeCredit = 0;
                InvoiceDtx.PrevReturnAmount = string.Empty;
                InvoiceDtx.ReturnPrevPaidResolved = false;
                UpdatePaybackEligibility();
                OnPropertyChanged(nameof(InvoiceDtx));
                return;
            }
            await LoadPreviousInvoicePaymentAsync();
            // Recomputed after the lookup, and eligibility run again, so the limit uses the
            // current return total.
            InvoiceDtx.txtReturnBal = Math.Round(Math.Abs(InvoiceDtx.totalSumRound), 4);
            UpdatePaybackEligibility();
            OnPropertyChanged(nameof(InvoiceDtx));
        }

        /// <summary>
        /// Totals earlier returns against the referenced invoice as a positive amount, rounded to
        /// the currency's decimals. Expects safePrevInvNo to be escaped for SQL already, since it
        /// is inserted as is.
        /// </summary>
        private async Task<double> LoadAlreadyReturnedAmountAsync(string safePrevInvNo)
        {
            string excludeClause = string.Empty;
            string currentInvNo = !string.IsNullOrWhiteSpace(InvoiceDtx.InvoiceNo)
                ? InvoiceDtx.InvoiceNo
                : InvoiceDtx.returnInvNo;
            if (InvoiceDtx.editing && !string.IsNullOrWhiteSpace(currentInvNo))
            {
                // When editing, this return's own saved rows are excluded so they are not counted
                // as an earlier return against the same invoice.
                excludeClause = $" AND s.`InvoiceNo` != '{PelbeVanDb.MEs(currentInvNo)}'";
            }

            // Only Return-mode rows; the original sale lives in the same table.
            string sql =
                $"SELECT COALESCE(SUM(ABS(s.`GTotal`)),0) " +
                $"FROM `sales_items` s " +
                $"INNER JOIN `moredetails` m ON s.`InvoiceNo` = m.`RefNo` AND m.`Table` = 'sales_items' AND m.`mode` = 'Return' " +
                $"WHERE s.`invoicetype` = 'Return' AND s.`BillStatus` != 'Disable' " +
                $"AND COALESCE(m.`MoreDetails`->>'$.Orderx.PrevInvno','') = '{safePrevInvNo}'{excludeClause}";
            string totalReturned = await PelbeVanDb.MySQLStringAsync(sql);
            return Math.Round(ZendeRixHelper.ToDouble(totalReturned), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        }

        /// <summary>
        /// Refund transactions already paid out against the same invoice by
        /// earlier non-wallet returns, so the same cash is not offered twice.
        /// </summary>
        private async Task<double> LoadAlreadyRefundedAmountAsync(string safePrevInvNo)
        {
            string excludeClause = string.Empty;
            string currentInvNo = !string.IsNullOrWhiteSpace(InvoiceDtx.InvoiceNo)
                ? InvoiceDtx.InvoiceNo
                : InvoiceDtx.returnInvNo;
            if (InvoiceDtx.editing && !string.IsNullOrWhiteSpace(currentInvNo))
                excludeClause = $" AND a.`Reference` != '{PelbeVanDb.MEs(currentInvNo)}'";

            // A return with no toWallet key counts as paid back; only returns saved as wallet
            // credit are left out. When editing, this return's own transactions are excluded.
            string sql =
                $"SELECT COALESCE(SUM(ABS(a.`Amount`)),0) " +
                $"FROM `acctransaction` a " +
                $"INNER JOIN `moredetails` m ON a.`Reference` = m.`RefNo` AND m.`Table` = 'sales_items' AND m.`mode` = 'Return' " +
                $"WHERE a.`Type` = 'ReturnInvoice' AND a.`PelbevanRef` != 'Disable' " +
                $"AND COALESCE(m.`MoreDetails`->>'$.Orderx.PrevInvno','') = '{safePrevInvNo}' " +
                $"AND COALESCE(m.`MoreDetails`->>'$.PayX.toWallet','false') != 'true'" +
                excludeClause;
            string refunded = await PelbeVanDb.MySQLStringAsync(sql);
            return Math.Round(ZendeRixHelper.ToDouble(refunded), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        }

        private async Task LoadPreviousInvoicePaymentAsync()
        {
            string prevInvNo = InvoiceDtx.Orderx.PrevInvno;
            string safePrevInvNo = PelbeVanDb.MEs(prevInvNo);

            // acctransaction amounts are ledger movements: receive adds, refund
            // subtracts. Take the net so a return does not count as a cash take.
            double _cash = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(IF(`AccountCr`='0',`Amount`,IF(`AccountDr`='0',`Amount`*-1,0))),0) " +
                $"FROM acctransaction WHERE `Type`='Invoice' AND `Reference`='{safePrevInvNo}' AND (`AccountCr`='0' OR `AccountDr`='0') AND `PelbevanRef` != 'Disable';"));
            // Same net as the cash query, for account '-4' and also over Roundoff rows (not those of
            // a return of the bill's number). Credits of 0.40 and a debit of 0.10 give 0.30.
            double _roundoff = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(IF(`AccountCr`='-4',`Amount`,IF(`AccountDr`='-4',`Amount`*-1,0))),0) " +
                $"FROM acctransaction WHERE `Type` IN ('Invoice','Roundoff') AND `Reference`='{safePrevInvNo}' AND (`AccountCr`='-4' OR `AccountDr`='-4') AND `PelbevanRef` NOT IN ('Disable', 'ReturnInvoice');"));
            double _upi = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(IF(`AccountCr`='-2',`Amount`,IF(`AccountDr`='-2',`Amount`*-1,0))),0) " +
                $"FROM acctransaction WHERE `Type`='Invoice' AND `Reference`='{safePrevInvNo}' AND (`AccountCr`='-2' OR `AccountDr`='-2') AND `PelbevanRef` != 'Disable';"));
            // Covers accounts in group '3' other than id '0'. A credited row counts positive and
            // any other matching row negative, so a credit of 200 and a debit of 50 give 150.
            double _bank = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(IF(a.`AccountCr`=acc.`id`,a.`Amount`,a.`Amount`*-1)),0) " +
                "FROM acctransaction a INNER JOIN accounts acc ON (a.`AccountCr`=acc.`id` OR a.`AccountDr`=acc.`id`) " +
                $"WHERE acc.`Group`='3' AND acc.`id` != '0' AND a.`Type`='Invoice' AND a.`Reference`='{safePrevInvNo}' AND a.`PelbevanRef` != 'Disable';"));
            double _due = 0;
            // PayX lives in JSON: keep legacy cash keys and add split outstanding.
            string payXJson = await PelbeVanDb.MySQLStringAsync(
                $"SELECT COALESCE(`MoreDetails`->>'$.PayX','') FROM `moredetails` WHERE `RefNo`='{safePrevInvNo}' AND `Table`='sales_items' AND `mode` != 'Return' LIMIT 1;");
            ZendeRix.Models.SalesModel.InvPaymentModel payXModel = null;
            if (ZendeRixHelper.IsValidJson(payXJson))
            {
                payXModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.Models.SalesModel.InvPaymentModel>(payXJson);
            }
            // The JSON fills in only when the ledger shows no cash or card/UPI at all, so ledger
            // figures win whenever present. TCash is preferred over cash, and TBank is used only
            // if the ledger found no bank amount either.
            if (_cash + _upi == 0 && payXModel != null)
            {
                _cash = payXModel.TCash > 0 ? payXModel.TCash : payXModel.cash;
                _upi = payXModel.TCard + payXModel.TUPI;
                if (_bank == 0)
                {
                    _bank = payXModel.TBank;
                }
            }
            if (payXModel != null)
            {
                // Example of the derived due: invTotal 500 with 300 cash and 100 card gives a due
                // of 100. The result is never negative.
                if (payXModel.TDue > 0)
                {
                    _due = payXModel.TDue;
                }
                else if (payXModel.XDue && payXModel.invTotal > 0)
                {
                    // Due absent in JSON: invoice total minus paid columns.
                    _due = Math.Max(0, payXModel.invTotal - (payXModel.TCash + payXModel.TCard + payXModel.TUPI + payXModel.TBank + payXModel.TWallet));
                }
            }
            // MAX rather than SUM reads one value per invoice, even though several rows share the
            // InvoiceNo. This is used only when every payment source found so far is zero, and the
            // whole sum counts as cash.
            if (_cash + _upi + _bank == 0)
            {
                // Fallback: header payment/cardpayment when PayX empty and ledger missed.
                double paidColumns = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(MAX(`payment`),0) + COALESCE(MAX(`cardpayment`),0) " +
                    $"FROM sales_items WHERE `InvoiceNo`='{safePrevInvNo}' AND `BillStatus` != 'Disable' AND `invoicetype` != 'Return';"));
                if (paidColumns > 0)
                {
                    _cash = paidColumns;
                }
            }

            // Due is taken from the lines only for invoices marked due or credit (in any case),
            // and only if no due came from the JSON. A negative result is ignored.
            if (_due == 0)
            {
                double dueFromInvoice = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(SUM(`GTotal`),0) - COALESCE(MAX(`payment`),0) - COALESCE(MAX(`cardpayment`),0) " +
                    $"FROM sales_items WHERE `InvoiceNo`='{safePrevInvNo}' AND `BillStatus` != 'Disable' AND LOWER(`ccc`) IN ('due','credit');"));
                if (dueFromInvoice > 0)
                {
                    _due = dueFromInvoice;
                }
            }

            // Split the original invoice into paid goods vs exchange credit.
            // A negative GTotal row is a credit for goods already given back
            // in an earlier return/exchange; that part cannot need a refund
            // and must not raise the "Value" shown against this invoice.
            double exchangeCredit = 0;
            double grossValue = 0;
            {
                System.ValueTuple<double, double> legs = await LoadInvoiceLegsAsync(safePrevInvNo);
                exchangeCredit = legs.Item1;
                grossValue = legs.Item2;
            }
            InvoiceDtx.ReturnExchangeCredit = exchangeCredit;

            InvoiceDtx.PrevReturnAmount = string.Join(
                "\n",
                new[]
                {
                    _cash == 0 ? null : "CASH : " + _cash,
                    _upi == 0 ? null : "CARD/UPI : " + _upi,
                    _bank == 0 ? null : "BANK : " + _bank,
                    exchangeCredit == 0 ? null : "EXCHANGED GOODS : " + exchangeCredit,
                    _due == 0 ? null : "DUE : " + _due,
                    _roundoff == 0 ? null : "Roundoff : " + _roundoff
                }.Where(s => s != null)
            );

            InvoiceDtx.txtPrevInvValue = await LoadPreviousInvoiceValueAsync(safePrevInvNo, payXModel, _cash + _upi + _bank + _due, exchangeCredit, grossValue);

            // Refundable cash = payments plus the exchange credit, capped at
            // the invoice's value.
            double cashTotal = _cash + _upi + _bank + exchangeCredit;
            // Example: 300 cash plus 50 exchange credit on an invoice valued 320 gives 320
            // refundable. When the value is 0 there is no cap, and the result is floored at zero.
            if (InvoiceDtx.txtPrevInvValue > 0)
            {
                cashTotal = Math.Min(cashTotal, InvoiceDtx.txtPrevInvValue);
            }
            InvoiceDtx.txtTotalPaid = Math.Round(Math.Max(0, cashTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

            InvoiceDtx.txtAlreadyReturnAmt = await LoadAlreadyReturnedAmountAsync(safePrevInvNo);
            InvoiceDtx.txtAlreadyRefundedAmt = await LoadAlreadyRefundedAmountAsync(safePrevInvNo);
            // Marks the lookup as done; both paths without a referenced invoice set it to false.
            InvoiceDtx.ReturnPrevPaidResolved = true;

            UpdatePaybackEligibility();
        }

        /// <summary>
        /// Negative rows are exchange credits (goods previously returned);
        /// positive rows are what the customer was actually charged for.
        /// </summary>
        private static async Task<(double exchangeCredit, double goodsValue)> LoadInvoiceLegsAsync(string safePrevInvNo)
        {
            // Example: lines of 200, 150 and -80 give (80, 350). The negative sum comes back as a
            // positive credit.
            double negative = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(IF(`GTotal`<0,`GTotal`,0)),0) " +
                $"FROM `sales_items` WHERE `InvoiceNo`='{safePrevInvNo}' AND `BillStatus` != 'Disable' AND `invoicetype` != 'Return';"));
            double positive = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(IF(`GTotal`>0,`GTotal`,0)),0) " +
                $"FROM `sales_items` WHERE `InvoiceNo`='{safePrevInvNo}' AND `BillStatus` != 'Disable' AND `invoicetype` != 'Return';"));
            int dp = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            return (Math.Round(Math.Abs(negative), dp), Math.Round(positive, dp));
        }

        private static async Task<double> LoadPreviousInvoiceValueAsync(
            string safePrevInvNo,
            ZendeRix.Models.SalesModel.InvPaymentModel payXModel,
            double paidPlusDueFallback,
            double exchangeCredit,
            double grossValue)
        {
            // The shipment charge, roundoff and card fee come from the invoice's JSON. They are
            // added to line-based values but not to invTotal.
            double extras = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0) + COALESCE(`MoreDetails`->>'$.Shipmentx.roundoff',0) + COALESCE(`MoreDetails`->>'$.Shipmentx.cardFeeAmt',0) " +
                $"FROM moredetails WHERE `RefNo`='{safePrevInvNo}' AND `Table`='sales_items' AND `mode` != 'Return' LIMIT 1;"));

            // Exchange invoice: the bill's lines are already net, so show what
            // the customer was charged for the goods on the positive lines.
            if (exchangeCredit > 0 && grossValue > 0)
            {
                return Math.Round(grossValue + extras, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }

            // After the exchange case, the order of precedence is invTotal from PayX, then lines
            // plus extras, then paid plus due, and otherwise 0.
            if (payXModel != null && payXModel.invTotal > 0)
            {
                return Math.Round(payXModel.invTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }

            double sumLines = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(`GTotal`),0) " +
                $"FROM sales_items WHERE `InvoiceNo`='{safePrevInvNo}' AND `BillStatus` != 'Disable' AND `invoicetype` != 'Return';"));
            double valueFromLines = Math.Round(sumLines + extras, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            if (valueFromLines > 0) return valueFromLines;
            return paidPlusDueFallback > 0 ? Math.Round(paidPlusDueFallback, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) : 0;
        }

        /// <summary>
        /// Decides which settlement options are honest for this return.
        ///
        /// Payback pays cash out, so it is offered when there is something
        /// left to pay out, or when no customer is present to hold a credit.
        ///
        /// Wallet credit never moves cash, so it stays available while a
        /// customer is present to receive it.
        /// </summary>
        private void UpdatePaybackEligibility()
        {
            double returnAmount = Math.Abs(InvoiceDtx.txtReturnBal);
            bool hasReference = PelbeVanReturnSettlement.HasReferenceInvoice(InvoiceDtx);

            bool customerSelected = InvoiceDtx.Customerx?.IsCustomerSelected ?? false;
            double refund = PelbeVanReturnSettlement.ResolveRefundAmount(InvoiceDtx, returnAmount);

            MaxRefundAmount = refund;
            // Payback is blocked only when a customer is there to hold the credit and nothing is
            // left to refund. Example: a return of 100 with a refund resolved to 0 and a customer
            // selected disables Payback and forces toWallet to true. Without a customer, the same
            // return keeps Payback open, since the credit would have nowhere to go.
            bool canPayback = refund > 0.005 || !customerSelected;
            string reason = canPayback || !hasReference
                ? string.Empty
                : $"The payment on invoice {InvoiceDtx.Orderx.PrevInvno} has already been refunded in full on earlier returns, " +
                    "so there is nothing left to pay out. The credit stays on the customer's account.";

            PaybackBlockedReason = reason;

            // Payback is the refund path, which becomes impossible when the
            // original invoice can no longer be refunded by cash.
            CanSelectPayback = canPayback;
            // Order matters. A blocked Payback wins over everything, and a missing customer comes
            // next. Only then does the org rule apply, and only to new returns the cashier has not
            // touched. Edits and manual choices keep their current setting.
            if (!canPayback)
            {
                InvoiceDtx.invPay.toWallet = true;
                InvoiceDtx.invPay.CanResetWallet = false;
            }
            else if (!customerSelected)
            {
                // Wallet credit needs a customer to credit.
                InvoiceDtx.invPay.toWallet = false;
                InvoiceDtx.invPay.CanResetWallet = false;
            }
            else if (!InvoiceDtx.editing && !_settlementPickedByUser)
            {
                InvoiceDtx.invPay.toWallet = PreferWalletByRule();
                InvoiceDtx.invPay.CanResetWallet = false;
            }

            OnPropertyChanged(nameof(InvoiceDtx));
            OnPropertyChanged(nameof(ReturnAmount));
            OnPropertyChanged(nameof(CanSelectWallet));
            NotifySettlementChanged();
        }
        public async Task LoadBankAccounts(string rtnAcc)
        {
            acclist = new ObservableCollection<AllAccounts>(AccountsModel._allAccList._UsersListGroup2);
            // New returns reset the refund account to "0". Edits restore the account passed in,
            // which the constructor takes from the saved order.
            if (!InvoiceDtx.editing)
            {
                InvoiceDtx.Orderx.RtnAcc = "0";
            }
            else
            {
                InvoiceDtx.Orderx.RtnAcc = rtnAcc;
            }
            OnPropertyChanged(nameof(acclist));
        }
    

    // Previous-invoice grand total.
    // Path 1: PayX.invTotal.
    // Path 2: SUM(sales_items.GTotal) + shipment charge + roundoff + card fee.
    // Path 3: paid + due.
    private static async Task<double> LoadPreviousInvoiceValueAsync(
        string safePrevInvNo, InvPaymentModel payX, double paidPlusDueFallback)
    {
        int dp = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

        if (payX != null && payX.invTotal > 0)
        {
            return Math.Round(payX.invTotal, dp);
        }

        double lineTotal = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(`GTotal`),0) FROM sales_items WHERE `InvoiceNo`='" + safePrevInvNo + "' AND `BillStatus` != 'Disable';", "", false));
        double shipOnly = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0) + COALESCE(`MoreDetails`->>'$.Shipmentx.roundoff',0) + COALESCE(`MoreDetails`->>'$.Shipmentx.cardFeeAmt',0) " +
            "FROM moredetails WHERE `RefNo`='" + safePrevInvNo + "' AND `Table`='sales_items' LIMIT 1;", "", false));

        double v = Math.Round(lineTotal + shipOnly, dp);
        // A non-positive result falls through to paid plus due.
        if (v > 0) return v;

        return paidPlusDueFallback > 0 ? Math.Round(paidPlusDueFallback, dp) : 0;
    }
}
}
