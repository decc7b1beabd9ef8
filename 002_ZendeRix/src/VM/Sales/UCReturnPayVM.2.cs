/*
 * Drives the return-payment dialog for a sales return. It works out how much of the original bill
 * was paid, returned and refunded, decides whether a refund to an account is allowed or the amount
 * must go to the customer's wallet, and saves the return. The constructor stores the absolute
 * rounded total in txtReturnBal and starts loading the previous invoice's payment figures; those
 * loaders feed UpdatePaybackEligibility, which sets CanSelectPayback and the wallet flags on
 * invPay. ReturnSale reads those flags, fills the bill fields for a return and hands the bill to
 * PelbeVanInvoiceHelper.SaveInvoice, then closes through SaveCompletedFn or CloseFn. All state is
 * kept on the shared InvoiceDtx object.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.ch;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.MasterModels;
using ZendeRix.Models.SalesModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ZendeRix.VM.Sales;

public partial class UCReturnPayVM : ObservableObject
{
    // Invoice Data //
    private StringContentBoolValueModel _stringContentBoolValue;
    /// <summary>
    /// Bill shared with the calling screen; every figure and flag this model computes is written
    /// into it.
    /// </summary>
    private InvoiceMainDatas _InvoiceDtx;
    /// <summary>
    /// Starts true, so a new return may refund to an account until the loaded figures say
    /// otherwise.
    /// </summary>
    private bool _CanSelectPayback = true;
    public UCReturnPayVM(InvoiceMainDatas _InvoiceDtx, StringContentBoolValueModel stringContentBoolValue)
    {
        InvoiceDtx = _InvoiceDtx;
        _stringContentBoolValue = stringContentBoolValue;
        // A new return starts on the wallet; an edited return keeps its saved choice, but its
        // wallet flag cannot be reset.
        if (!InvoiceDtx.editing) {
            InvoiceDtx.invPay.toWallet = true;
        }

        if (InvoiceDtx.editing)
        {
            InvoiceDtx.invPay.CanResetWallet = false;
        }

        // Return amount is the magnitude of the rounded total at 4 places, e.g. -249.99999 becomes
        // 250.
        InvoiceDtx.txtReturnBal = Math.Round(Math.Abs(InvoiceDtx.totalSumRound), 4);
        UpdatePaybackEligibility();
        // Not awaited: the constructor goes on at the loader's first pending await, and the loaded
        // figures reach the view later through UpdatePaybackEligibility and the InvoiceDtx
        // notification.
        InitializeReturnPaymentDetailsAsync();
        LoadBankAccounts(InvoiceDtx.Orderx.RtnAcc);
    }
    public InvoiceMainDatas InvoiceDtx
    {
        // Lazily creates an empty bill so bindings never read null.
        get { return _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas()); }
        set
        {
            if (_InvoiceDtx == value) return;
            _InvoiceDtx = value;
            OnPropertyChanged(nameof(InvoiceDtx));
        }
    }

    public bool CanSelectPayback
    {
        get => _CanSelectPayback;
        // Private: only UpdatePaybackEligibility sets it, and ForceWalletOnly is raised too
        // because it is derived from this value.
        private set
        {
            if (_CanSelectPayback == value) return;
            _CanSelectPayback = value;
            OnPropertyChanged(nameof(CanSelectPayback));
            OnPropertyChanged(nameof(ForceWalletOnly));
        }
    }

    public bool ForceWalletOnly => !CanSelectPayback;

    private System.Collections.ObjectModel.ObservableCollection<AllAccounts> _acclist;
    public System.Collections.ObjectModel.ObservableCollection<AllAccounts> acclist
    {
        get { return _acclist ?? (_acclist = new System.Collections.ObjectModel.ObservableCollection<AllAccounts>()); }
        set
        {
            // Raises no change notification; LoadBankAccounts raises it itself after replacing the
            // list.
            if (_acclist != value)
                _acclist = value;
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public ZendeRix.Models.IAsyncCommand txtReturnPrevInvNoBtn
    {
        get
        {
            // A new command object is built on every read.
            return new RelayCommandAsync(txtReturnPrevInvNoClick);
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public ZendeRix.Models.IAsyncCommand RtnSaveBtn
    {
        get
        {
            return new RelayCommandAsync(RtnSaveClick);
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public ZendeRix.Models.IAsyncCommand RtnSavePrintBtn
    {
        get
        {
            return new RelayCommandAsync(RtnSavePrintClick);
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public Action CloseFn { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public Action SaveCompletedFn { get; set; }

    private async Task RtnSavePrintClick(object obj)
    {
        InvoiceDtx.BillMode = ZendeRix.Constants.BillMode.Return;
        await ReturnSale(true);
    }
    private async Task RtnSaveClick(object obj)
    {
        InvoiceDtx.BillMode = ZendeRix.Constants.BillMode.Return;
        await ReturnSale(false);
    }
    private async Task ReturnSale(bool print)
    {
        // When eligibility forbids a payback, the wallet is forced again here in case the view
        // changed it after loading.
        if (!CanSelectPayback)
        {
            InvoiceDtx.invPay.toWallet = true;
            InvoiceDtx.invPay.CanResetWallet = false;
        }

        // Remembered because the branches below call invPay.Dispose; the choice is written back
        // after them.
        bool _toWallet = InvoiceDtx.invPay.toWallet;
        InvoiceDtx.Shipmentx.roundoff = InvoiceDtx.roundoff;
        InvoiceDtx.invPay.Payee = InvoiceDtx.Customerx.cosid;
        // Checks in order: no items, an account refund with no RtnAcc, a wallet refund with an
        // empty customer id. Each failure alerts and returns before anything is saved.
        if (InvoiceDtx.Data.Count == 0)
        {
            MessageBox2.GetService().Alert("No data", "", Constants.MessageType.Notification);
            return;
        }
        else if (!InvoiceDtx.invPay.toWallet)
        {
            if (InvoiceDtx.Orderx.RtnAcc == null)
            {
                MessageBox2.GetService().Alert("Select refund account!", "", Constants.MessageType.Notification);
                return;
            }
            InvoiceDtx.invPay.Dispose();
            InvoiceDtx.balancetxt = 0;
            InvoiceDtx.BillStatus = "paid";
        }
        else if (InvoiceDtx.invPay.toWallet)
        {
            if (InvoiceDtx.Customerx.cosid == "")
            {
                MessageBox2.GetService().Alert("Please Select a Customer", "", Constants.MessageType.Notification);
                return;
            }
            InvoiceDtx.balancetxt = InvoiceDtx.totalSum;
            InvoiceDtx.invPay.Dispose();
            InvoiceDtx.CCC = InvoiceDtx.invPay.ccc;
            InvoiceDtx.BillStatus = "unpaid";
        }
        // Restores the user's choice and payee after Dispose; CCC is cleared whatever the branch
        // set.
        InvoiceDtx.invPay.toWallet = _toWallet;
        InvoiceDtx.invPay.Payee = InvoiceDtx.Customerx.cosid;
        InvoiceDtx.CCC = "";
        // A return stores the roundoff with its sign flipped, e.g. 0.4 becomes -0.4; zero is left
        // alone.
        if (InvoiceDtx.Shipmentx.roundoff != 0)
        {
            InvoiceDtx.Shipmentx.roundoff = InvoiceDtx.Shipmentx.roundoff * -1;
        }
        // All is used as a loop: the lambda always returns true, so every line is visited and
        // marked as a return.
        InvoiceDtx.Data.All(c =>
        {
            c.Return = true;
            return true;
        });
        InvoiceDtx.invPay.toWallet = _toWallet;
        InvoiceDtx.cardamt = InvoiceDtx.CashpaidTxt = 0;
        // The full total goes into tblreturn, and the cash and card paid fields are zeroed.
        InvoiceDtx.tblreturn = InvoiceDtx.totalSum;
        // A wallet refund is settled at once, with a balance of 0 and a status of "paid". An
        // account refund keeps the whole total as its balance and is paid out now, so it is
        // "paid" too.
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
        InvoiceDtx.BillMode = ZendeRix.Constants.BillMode.Return;

        // Prefetch wallet balance before print so the badge is ready immediately.
        if (print && !string.IsNullOrEmpty(InvoiceDtx.Customerx.cosid))
        {
            // A non-null cached balance is used; otherwise the customer's stored Balance. The
            // value passes through WalletBadgeOppositeLedger before going onto invPay.
            var freshBal = await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(
                InvoiceDtx.Customerx.cosid);
            double liveBal = freshBal ?? InvoiceDtx.Customerx.Balance;
            InvoiceDtx.invPay.walletBalance = PelbeVanInvoiceHelper.WalletBadgeOppositeLedger(liveBal);
        }

        if (!InvoiceDtx.Data.Any())
        {
            var ans = await MessageBox2.GetService().ShowMD(
                "Are you sure want continue?", "Items list is empty!",
                Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question);
            if (ans == Constants.MessageBoxResult.No)
            {
                InvoiceDtx.IsSaving = false;
                return;
            }
        }
        // A new return dated other than today asks whether to move the date to today; Yes also
        // sets dateChange. A bill converted from an order is asked again below if the first answer
        // was No, and is asked even while editing.
        if (!InvoiceDtx.editing && InvoiceDtx.invDate != DateTime.Today)
        {
            var ans = await MessageBox2.GetService().ShowMD(
                "The " + InvoiceDtx.BillMode.ToString() + " date is not today's date.\n Do you want to change the invoice date to today's date?",
                "Date Mismatch", Constants.MessageBoxButton.YesNo);
            if (ans == Constants.MessageBoxResult.Yes)
            {
                InvoiceDtx.invDate = DateTime.Today;
                InvoiceDtx.dateChange = true;
            }
        }
        if (InvoiceDtx.convertedFromOrder && InvoiceDtx.invDate != DateTime.Today)
        {
            var ans = await MessageBox2.GetService().ShowMD(
                "The " + InvoiceDtx.BillMode.ToString() + " date is not today's date.\n Do you want to change the invoice date to today's date?",
                "Date Mismatch", Constants.MessageBoxButton.YesNo);
            if (ans == Constants.MessageBoxResult.Yes)
            {
                InvoiceDtx.invDate = DateTime.Today;
                InvoiceDtx.dateChange = true;
            }
        }
        // The guard makes the hide, save-completed and close sequence run at most once, even
        // though it can be passed to SaveInvoice and also called after it.
        bool completionSignaled = false;
        Action signalCompletion = () =>
        {
            if (completionSignaled) return;
            completionSignaled = true;
            InvoiceDtx.HideBalanceWindowAction?.Invoke();
            if (SaveCompletedFn != null)
                SaveCompletedFn();
            else
            {
                // With no SaveCompletedFn, the caller is told through
                // _stringContentBoolValue.Value = true and the dialog is closed.
                _stringContentBoolValue.Value = true;
                CloseFn?.Invoke();
            }
        };
        // Only a plain save lets SaveInvoice signal completion itself; when printing, completion
        // is signalled only after SaveInvoice returns.
        Action closeNow = print ? null : signalCompletion;
        await PelbeVanInvoiceHelper.SaveInvoice(InvoiceDtx, print, true, false, closeNow);
        // On a failed save, completion is not signalled here.
        if (!InvoiceDtx.InvoiceSaveSuccess) return;
        if (!print && InvoiceDtx.ShowBalanceWindow)
        {
            InvoiceDtx.ShowBalanceWindow = false;
        }
        signalCompletion();
    }

    /// <summary>
    /// Recomputes the return balance, then either loads the previous invoice's figures or, when
    /// there is no previous invoice number, zeroes the already-returned and already-refunded
    /// amounts so that eligibility rests on txtTotalPaid and txtReturnBal alone.
    /// </summary>
    private async Task InitializeReturnPaymentDetailsAsync()
    {
        InvoiceDtx.txtReturnBal = Math.Round(Math.Abs(InvoiceDtx.totalSumRound), 4);
        if (!string.IsNullOrWhiteSpace(InvoiceDtx.Orderx?.PrevInvno))
        {
            await LoadPreviousInvoicePaymentAsync();
        }
        else
        {
            InvoiceDtx.txtAlreadyReturnAmt = 0;
            InvoiceDtx.txtAlreadyRefundedAmt = 0;
            UpdatePaybackEligibility();
        }
        OnPropertyChanged(nameof(InvoiceDtx));
    }

    /// <summary>
    /// Command for the previous-invoice field: a blank number does nothing; otherwise the figures
    /// are reloaded, the return balance recomputed and eligibility checked again.
    /// </summary>
    private async Task txtReturnPrevInvNoClick(object obj)
    {
        if (string.IsNullOrWhiteSpace(InvoiceDtx.Orderx.PrevInvno))
        {
            return;
        }

        await LoadPreviousInvoicePaymentAsync();
        InvoiceDtx.txtReturnBal = Math.Round(Math.Abs(InvoiceDtx.totalSumRound), 4);
        UpdatePaybackEligibility();
        OnPropertyChanged(nameof(InvoiceDtx));
    }


    /// <summary>
    /// Sums absolute GTotal over Return sales lines not marked Disable whose moredetails record
    /// names this previous invoice in Orderx.PrevInvno. The argument must already be escaped with
    /// MEs, because it is placed straight into the SQL text.
    /// </summary>
    private async Task<double> LoadAlreadyReturnedAmountAsync(string safePrevInvNo)
    {
        string excludeClause = string.Empty;
        string selfInvNo = !string.IsNullOrWhiteSpace(InvoiceDtx.InvoiceNo) ? InvoiceDtx.InvoiceNo : InvoiceDtx.returnInvNo;
        // When editing, the bill's own number (InvoiceNo, else returnInvNo) is excluded so the
        // return being edited is not counted against itself.
        if (InvoiceDtx.editing && !string.IsNullOrWhiteSpace(selfInvNo))
        {
            excludeClause = " AND s.`InvoiceNo` != '" + PelbeVanDb.MEs(selfInvNo) + "'";
        }

        double returned = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(ABS(s.`GTotal`)),0) " +
            "FROM `sales_items` s " +
            "INNER JOIN `moredetails` m ON s.`InvoiceNo` = m.`RefNo` AND m.`Table` = 'sales_items' AND m.`mode` = 'Return' " +
            "WHERE s.`invoicetype` = 'Return' AND s.`BillStatus` != 'Disable' " +
            "AND COALESCE(m.`MoreDetails`->>'$.Orderx.PrevInvno','') = '" + safePrevInvNo + "'" +
            excludeClause, "", false));
        // Rounded to the currency's decimals, e.g. 149.999 becomes 150 at 2 places.
        return Math.Round(returned, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
    }

    /// <summary>
    /// Sums ReturnInvoice journal amounts for returns of the same previous invoice, skipping those
    /// whose PayX.toWallet is 'true', so only refunds paid out are counted. The bill's own entries
    /// are excluded when editing, as in LoadAlreadyReturnedAmountAsync.
    /// </summary>
    private async Task<double> LoadAlreadyRefundedAmountAsync(string safePrevInvNo)
    {
        string excludeClause = string.Empty;
        string selfInvNo = !string.IsNullOrWhiteSpace(InvoiceDtx.InvoiceNo) ? InvoiceDtx.InvoiceNo : InvoiceDtx.returnInvNo;
        if (InvoiceDtx.editing && !string.IsNullOrWhiteSpace(selfInvNo))
        {
            excludeClause = " AND a.`Reference` != '" + PelbeVanDb.MEs(selfInvNo) + "'";
        }

        double refunded = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(ABS(a.`Amount`)),0) " +
            "FROM `acctransaction` a " +
            "INNER JOIN `moredetails` m ON a.`Reference` = m.`RefNo` AND m.`Table` = 'sales_items' AND m.`mode` = 'Return' " +
            "WHERE a.`Type` = 'ReturnInvoice' AND a.`PelbevanRef` != 'Disable' " +
            "AND COALESCE(m.`MoreDetails`->>'$.Orderx.PrevInvno','') = '" + safePrevInvNo + "' " +
            "AND COALESCE(m.`MoreDetails`->>'$.PayX.toWallet','false') != 'true'" +
            excludeClause, "", false));
        return Math.Round(refunded, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
    }

    /// <summary>
    /// Each journal sum is signed: a credit to the account adds, a debit subtracts, and entries
    /// marked Disable are ignored. Accounts '0', '-4' and '-2', and Group '3' accounts other than
    /// '0', feed _cash, _roundoff, _upi and _bank. Only the roundoff sum also takes 'Roundoff'
    /// entries.
    /// </summary>
    private async Task LoadPreviousInvoicePaymentAsync()
    {
        string prevInvNo = InvoiceDtx.Orderx.PrevInvno;
        string safePrevInvNo = PelbeVanDb.MEs(prevInvNo);

        double _cash = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(IF(`AccountCr`='0',`Amount`,IF(`AccountDr`='0',`Amount`*-1,0))),0) " +
            "FROM acctransaction WHERE `Type`='Invoice' AND `Reference`='" + safePrevInvNo + "' AND (`AccountCr`='0' OR `AccountDr`='0') AND `PelbevanRef` != 'Disable';", "", false));
        double _roundoff = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(IF(`AccountCr`='-4',`Amount`,IF(`AccountDr`='-4',`Amount`*-1,0))),0) " +
            "FROM acctransaction WHERE `Type` IN ('Invoice','Roundoff') AND `Reference`='" + safePrevInvNo + "' AND (`AccountCr`='-4' OR `AccountDr`='-4') AND `PelbevanRef` != 'Disable';", "", false));
        double _upi = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(IF(`AccountCr`='-2',`Amount`,IF(`AccountDr`='-2',`Amount`*-1,0))),0) " +
            "FROM acctransaction WHERE `Type`='Invoice' AND `Reference`='" + safePrevInvNo + "' AND (`AccountCr`='-2' OR `AccountDr`='-2') AND `PelbevanRef` != 'Disable';", "", false));
        double _bank = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(IF(a.`AccountCr`=acc.`id`,a.`Amount`,a.`Amount`*-1)),0) FROM acctransaction a INNER JOIN accounts acc ON (a.`AccountCr`=acc.`id` OR a.`AccountDr`=acc.`id`) WHERE acc.`Group`='3' AND acc.`id` != '0' AND a.`Type`='Invoice' AND a.`Reference`='" + safePrevInvNo + "' AND a.`PelbevanRef` != 'Disable';", "", false));
        double _due = 0;

        // Fall back to the stored PayX details when the journal has no entries for this bill.
        string payXJsonRaw = await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(`MoreDetails`->>'$.PayX','') FROM `moredetails` " +
            "WHERE `RefNo`='" + safePrevInvNo + "' AND `Table`='sales_items' LIMIT 1;", "", false);
        InvPaymentModel payX = null;
        if (ZendeRixHelper.IsValidJson(payXJsonRaw))
        {
            payX = JsonConvert.DeserializeObject<InvPaymentModel>(payXJsonRaw);
        }

        // PayX replaces the journal only when cash and card/UPI both sum to zero; TCash is
        // preferred over cash when positive, and bank is replaced only when its own sum is zero.
        if (_cash + _upi == 0 && payX != null)
        {
            _cash = payX.TCash > 0 ? payX.TCash : payX.cash;
            _upi = payX.TCard + payX.TUPI;
            if (_bank == 0) _bank = payX.TBank;
        }

        // Due is TDue when positive; otherwise, with XDue and a positive invTotal, it is the total
        // minus all tenders, floored at 0: invTotal 1000, TCash 400, TCard 100 and the rest 0 give
        // 500.
        if (payX != null)
        {
            if (payX.TDue > 0)
            {
                _due = payX.TDue;
            }
            else if (payX.XDue && payX.invTotal > 0)
            {
                _due = Math.Max(0, payX.invTotal - (payX.TCash + payX.TCard + payX.TUPI + payX.TBank + payX.TWallet));
            }
        }

        // No journal and no PayX: read sales_items MAX(payment) as last-resort cash.
        if (_cash + _upi + _bank == 0)
        {
            // Reached only when no tender was found at all: MAX(payment) plus MAX(cardpayment)
            // over the invoice's lines, used only when positive.
            double salesItemsCash = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(MAX(`payment`),0) + COALESCE(MAX(`cardpayment`),0) " +
                "FROM sales_items WHERE `InvoiceNo`='" + safePrevInvNo + "' AND `BillStatus` != 'Disable';", "", false));
            if (salesItemsCash > 0) _cash = salesItemsCash;
        }

        if (_due == 0)
        {
            // Still no due: grand total minus paid on lines whose ccc is due or credit; zero or
            // negative results are ignored.
            double dueFromSalesItems = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(`GTotal`),0) - COALESCE(MAX(`payment`),0) - COALESCE(MAX(`cardpayment`),0) " +
                "FROM sales_items WHERE `InvoiceNo`='" + safePrevInvNo + "' AND `BillStatus` != 'Disable' AND LOWER(`ccc`) IN ('due','credit');", "", false));
            if (dueFromSalesItems > 0) _due = dueFromSalesItems;
        }

        // Zero figures are dropped, e.g. cash 300, bank 200, roundoff 0.5 give "CASH : 300", "BANK
        // : 200" and "Roundoff : 0.5" on separate lines.
        var breakdown = new[]
        {
            _cash == 0 ? null : "CASH : " + _cash.ToString(),
            _upi == 0 ? null : "CARD/UPI : " + _upi.ToString(),
            _bank == 0 ? null : "BANK : " + _bank.ToString(),
            _due == 0 ? null : "DUE : " + _due.ToString(),
            _roundoff == 0 ? null : "Roundoff : " + _roundoff.ToString()
        };
        InvoiceDtx.PrevReturnAmount = string.Join("\n", breakdown.Where(s => s != null));

        // Paid total leaves out due and roundoff; UpdatePaybackEligibility compares against this
        // figure.
        InvoiceDtx.txtTotalPaid = _cash + _upi + _bank;
        InvoiceDtx.txtPrevInvValue = await LoadPreviousInvoiceValueAsync(safePrevInvNo, payX, _cash + _upi + _bank + _due);
        InvoiceDtx.txtAlreadyReturnAmt = await LoadAlreadyReturnedAmountAsync(safePrevInvNo);
        InvoiceDtx.txtAlreadyRefundedAmt = await LoadAlreadyRefundedAmountAsync(safePrevInvNo);
        UpdatePaybackEligibility();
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
        if (v > 0) return v;

        return paidPlusDueFallback > 0 ? Math.Round(paidPlusDueFallback, dp) : 0;
    }

    private void UpdatePaybackEligibility()
    {
        // Payback is allowed when nothing was paid, or when paid minus already refunded (floored
        // at 0) covers the return: paid 500, refunded 200 leaves 300, so a 250 return may refund
        // but a 350 return is forced to the wallet.
        double refundedEffective = Math.Max(0, InvoiceDtx.txtTotalPaid - InvoiceDtx.txtAlreadyRefundedAmt);
        bool noPreviousReturnBalance = InvoiceDtx.txtTotalPaid <= 0 || refundedEffective >= InvoiceDtx.txtReturnBal;

        // Read before CanSelectPayback changes, so it holds the previous state: a new return that
        // was forced to the wallet and is now eligible is moved off it, as is one with no selected
        // customer.
        bool forceWallet = ForceWalletOnly;
        bool hasCustomer = InvoiceDtx.Customerx?.IsCustomerSelected ?? false;
        CanSelectPayback = noPreviousReturnBalance;

        // Not eligible: wallet forced and locked. An eligible edited return keeps its flags.
        if (!CanSelectPayback)
        {
            InvoiceDtx.invPay.toWallet = true;
            InvoiceDtx.invPay.CanResetWallet = false;
        }
        else if (!InvoiceDtx.editing)
        {
            InvoiceDtx.invPay.CanResetWallet = true;
            if (forceWallet || !hasCustomer)
            {
                InvoiceDtx.invPay.toWallet = false;
            }
        }

        OnPropertyChanged(nameof(InvoiceDtx));
    }

    public async Task LoadBankAccounts(string rtnAcc)
    {
        // The account list is rebuilt from _UsersListGroup2 on each call.
        acclist = new System.Collections.ObjectModel.ObservableCollection<Models.AllAccounts>(ZendeRix.Models.AccountsModel._allAccList._UsersListGroup2);

        // A new return starts with RtnAcc "0"; an edited one gets back the account passed in from
        // the bill.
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

}
