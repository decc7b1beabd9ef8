using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models.Sealed;
using ZendeRix.cs;

namespace ZendeRix.Models.SalesModel;

/// <summary>A further payment on a bill: its amount, channel (ccc) and the account it goes to.</summary>
public partial class AdditionalPayment
{
    public string id { get; set; } = "";
    public double amt { get; set; }
    public string ccc { get; set; } = "";
    public string OtherID { get; set; } = "";
    public string paymentMethod { get; set; } = "";
    public string trxNo { get; set; } = "";
    public string bankRemarks { get; set; } = "";
    public string chequeNumber { get; set; } = "";
    public DateTime? chequeDate { get; set; }
    public string chequeStatus { get; set; } = "";
    public DateTime? trxDate { get; set; }
    /// <summary>The bank account a bank payment went to.</summary>
    public string bankId { get; set; } = "";
    /// <summary>A bank payment (bank transfer or cheque), posted as a bank voucher.</summary>
    [JsonIgnore] public bool IsBankCategory => string.Equals(ccc, "Bank", StringComparison.OrdinalIgnoreCase);
    public AdditionalPayment ShallowCopy() => (AdditionalPayment)MemberwiseClone();

    /// <summary>The name of the bank account (bankId) a bank line of a part payment went to.</summary>
    public string bankName { get; set; } = "";

    /// <summary>Empties the entry for the next further payment (no account, no amount).</summary>
    public void Dispose()
    {
        id = ""; amt = 0; ccc = ""; OtherID = ""; paymentMethod = ""; trxNo = ""; bankRemarks = "";
        chequeNumber = ""; chequeDate = null; chequeStatus = ""; trxDate = null; bankId = "";
    }
}

/// <summary>
/// How a bill is paid. One method is chosen (XCash, XCard, XBank, XUPI, XWallet, XDue, or XPart
/// for a split the user enters). CalcTotalBalance puts what is left of the bill after the
/// advance and the further payments (addPay) on the chosen method; with a wallet only what the
/// wallet can spend goes on it and the rest stays open. TBalActual is what is still owed (below
/// zero: change to give back); TBal is that rounded to the currency.
/// </summary>
public partial class InvPaymentModel : INotifyPropertyChanged, IDisposable
{
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private static int MoneyDecimals => PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2;

    #region Who pays and the bill
    /// <summary>The account paying (the customer); empty for a walk-in sale.</summary>
    public string Payee { get; set; } = "";
    /// <summary>The payment of a purchase (the supplier is paid), not of a sale.</summary>
    public bool IsPurchase { get; set; }
    /// <summary>The wallet is the supplier's (a purchase with a supplier chosen).</summary>
    public bool UseSupplierWalletSemantics { get; set; }
    public string CusName { get; set; } = "";
    [JsonIgnore] public bool HasPayee => !string.IsNullOrEmpty(Payee);
    /// <summary>The bill total to be paid.</summary>
    public double invTotal { get; set; }
    /// <summary>Cash handed over by the customer (the change is what exceeds the cash part).</summary>
    public double cash { get; set; }
    /// <summary>Put the change or the overpayment into the customer's wallet.</summary>
    public bool toWallet { get; set; }
    #endregion

    #region Chosen method
    public bool XCash { get; set; } = true;
    public bool XCard { get; set; }
    public bool XBank { get; set; }
    public bool XUPI { get; set; }
    public bool XWallet { get; set; }
    public bool XDue { get; set; }
    public bool XPart { get; set; }
    /// <summary>In a split payment, leave what is not paid as due.</summary>
    public bool UsePartDue { get; set; }
    /// <summary>The method as text (Cash, Card, Bank, UPI, Wallet, Due, Part or E-Transfer ...).</summary>
    public string PaymentMethod { get; set; } = "Cash";
    /// <summary>The payment channel the accounts book it to.</summary>
    public string ccc { get; set; } = "Cash";
    public bool CanChangePayMethod { get; set; } = true;
    public bool ShowTradeOnlyPay { get; set; }
    #endregion

    #region Amounts per method
    public double TCash { get; set; }
    public double TCard { get; set; }
    public double TBank { get; set; }
    public double TUPI { get; set; }
    public double TWallet { get; set; }
    public double TDue { get; set; }
    /// <summary>Advance already paid on the order.</summary>
    public double TAdv { get; set; }
    /// <summary>Bank amount of the bill, and the bank account it goes to.</summary>
    public double BankPay { get; set; }
    public string BankId { get; set; } = "";
    public string BankName { get; set; } = "";
    public string BankRemarks { get; set; } = "";
    public ObservableCollection<AdditionalPayment> addPay { get; set; } = new();
    #endregion

    #region Card, transfer and cheque
    public string CardName { get; set; } = "";
    public string CardNo { get; set; } = "";
    public string TrxNo { get; set; } = "";
    public DateTime? TrxDate { get; set; }
    public string Ptrn { get; set; } = "";
    public string ChequeNumber { get; set; } = "";
    public DateTime? ChequeDate { get; set; }
    public string ChequeRemark { get; set; } = "";
    public string SelectedChequeStatus { get; set; } = "";
    public DateTime? StatusEditDate { get; set; }
    #endregion

    #region Wallet and account
    /// <summary>The customer's account balance (negative: the customer is owed), its wallet, and what the wallet may spend.</summary>
    public double AccBalance { get; set; }
    public double walletBalance { get; set; }
    public double spendableWallet { get; set; }
    /// <summary>The wallet amount the bill used when it was loaded for editing.</summary>
    public double LoadedWalletOnInvoice { get; set; }
    public bool CanResetWallet { get; set; }
    /// <summary>The part-payment panel is shown (reset once the bill is settled in full).</summary>
    public bool ShowPartPayment { get; set; }
    /// <summary>The part of the sale taken in cash, as stored with the bill.</summary>
    public double CashSalesAmount { get; set; }
    #endregion

    #region Foreign currency
    public string BaseCurrency { get; set; } = "";
    public string ConvCurrency { get; set; } = "";
    /// <summary>Units of the home currency per unit of ConvCurrency; 1 when paid at home.</summary>
    public double ConvRate { get; set; } = 1;
    public double ConvMarket { get; set; }
    [JsonIgnore] public double ConvTotal => ConvRate == 0 ? invTotal : Math.Round(invTotal / ConvRate, MoneyDecimals, MidpointRounding.AwayFromZero);
    /// <summary>The bill is paid in another currency than the home one.</summary>
    [JsonIgnore] public bool HasCurrencyConvert => !string.IsNullOrWhiteSpace(ConvCurrency) && ConvRate > 0 && ConvRate != 1;

    /// <summary>The document is in <paramref name="currency"/> at <paramref name="rate"/> home units per unit.</summary>
    public void ApplyDocumentCurrency(string currency, double rate)
    {
        ConvCurrency = currency ?? "";
        ConvRate = rate > 0 ? rate : 1;
        RaiseAmounts();
    }

    /// <summary>The document is in the home currency again.</summary>
    public void ClearDocumentCurrency()
    {
        ConvCurrency = "";
        ConvRate = 1;
        RaiseAmounts();
    }
    /// <summary>The foreign currency the bill is paid in (its catalogue entry and rate); null when paid at home.</summary>
    [JsonIgnore]
    public CurrencyConversion? Conv => HasCurrencyConvert
        ? new CurrencyConversion { Iso = ConvCurrency, Rate = ConvRate, Currency = PelbeVanForex.PreferredEntry(PelbeVanForex.CurrencyCatalog(), ConvCurrency) }
        : null;
    #endregion

    #region Card terminal
    public string PosPayStatus { get; set; } = "";
    [JsonIgnore] public bool PosPayPolling { get; set; }
    #endregion

    /// <summary>What has been paid: every method, the advance and the further payments.</summary>
    [JsonIgnore] public double TPaid => TCash + TCard + TBank + TUPI + TWallet + TAdv + addPay.Sum(x => x.amt);

    /// <summary>What is still owed after payments and due (below zero: change to give back).</summary>
    [JsonIgnore] public double TBalActual => invTotal - TPaid - TDue;

    /// <summary>
    /// The balance as last worked out (TBalActual rounded to the currency, halves away from
    /// zero); stored with the bill and read back with it.
    /// </summary>
    public double TBal { get; set; }

    /// <summary>Cash to hand back: the cash given beyond the cash part of the bill.</summary>
    [JsonIgnore] public double ChangeToReturn => cash > TCash ? Math.Round(cash - TCash, MoneyDecimals, MidpointRounding.AwayFromZero) : 0;

    /// <summary>Chooses one method and clears the others, then works the amounts out.</summary>
    public void MakeSureOnlyOneSelected(PaymentType type)
    {
        XCash = type == PaymentType.Cash;
        XCard = type == PaymentType.Card;
        XBank = type == PaymentType.Bank;
        XUPI = type == PaymentType.UPI;
        XWallet = type == PaymentType.Wallet;
        XDue = type == PaymentType.Due;
        XPart = type == PaymentType.Part;
        PaymentMethod = type.ToString();
        ccc = type == PaymentType.Part ? "Multi" : type.ToString();
        CalcTotalBalance();
    }

    /// <summary>Cash unless the bill was already set to another method.</summary>
    public void SetDefaultPaymentTMethod() => MakeSureOnlyOneSelected(PaymentType.Cash);

    /// <summary>The payment method may be chosen again (a bill that had none chosen, or a stale channel).</summary>
    public void ResetPaymentMethodGuard()
    {
        CanChangePayMethod = true;
        OnPropertyChanged(nameof(CanChangePayMethod));
    }

    /// <summary>
    /// The amounts taken per method, as printed on a bill ("Cash: 100.00 | Card: 50.00 | ..."),
    /// the further payments after them; "" when nothing was paid.
    /// </summary>
    public string FormatPaymentMethodTotals()
    {
        string fmt = "N" + MoneyDecimals;
        var parts = new List<string>();
        void Add(string name, double amount)
        {
            if (Math.Abs(amount) > 0) parts.Add($"{name}: {amount.ToString(fmt)}");
        }
        Add("Cash", TCash);
        Add("Card", TCard);
        Add("Bank", TBank);
        Add("UPI", TUPI);
        Add("Wallet", TWallet);
        Add("Advance", TAdv);
        Add("Due", TDue);
        foreach (var p in addPay.Where(x => x != null && Math.Abs(x.amt) > 0))
            parts.Add($"{(string.IsNullOrWhiteSpace(p.paymentMethod) ? (string.IsNullOrWhiteSpace(p.ccc) ? "Other" : p.ccc) : p.paymentMethod)}: {p.amt.ToString(fmt)}");
        return string.Join(" | ", parts);
    }

    /// <summary>Chooses the method a loaded bill was paid with (its channel text).</summary>
    public void RestoreLoadedPaymentMethod(string channel)
    {
        string c = (channel ?? "").Trim().ToLowerInvariant();
        PaymentType t = c switch
        {
            "card" => PaymentType.Card,
            "bank" or "e-transfer" => PaymentType.Bank,
            "upi" => PaymentType.UPI,
            "wallet" => PaymentType.Wallet,
            "due" or "credit" => PaymentType.Due,
            "multi" or "part" => PaymentType.Part,
            _ => PaymentType.Cash,
        };
        MakeSureOnlyOneSelected(t);
        if (t == PaymentType.Bank && !string.IsNullOrEmpty(channel)) PaymentMethod = channel;
    }

    /// <summary>
    /// Puts what is left of the bill (after the advance and further payments) on the chosen
    /// method. A split (XPart) keeps the amounts entered and leaves the rest due when UsePartDue.
    /// </summary>
    public void CalcTotalBalance()
    {
        double left = invTotal - TAdv - addPay.Sum(x => x.amt);
        if (!XPart)
        {
            TCash = TCard = TBank = TUPI = TWallet = TDue = 0;
            if (XCash) TCash = left;
            else if (XCard) TCard = left;
            else if (XBank) TBank = left;
            else if (XUPI) TUPI = left;
            else if (XDue) TDue = left;
            else if (XWallet)
            {
                TWallet = Math.Max(0, Math.Min(left, spendableWallet));
                TDue = 0;
            }
            BankPay = TBank;
        }
        else
        {
            RecalcDue();
        }
        RaiseAmounts();
    }

    /// <summary>In a split payment, what the entered amounts leave unpaid (when UsePartDue; else 0).</summary>
    [JsonIgnore]
    public double calcDue
    {
        get
        {
            double paid = TCash + TCard + TBank + TUPI + TWallet + TAdv + addPay.Sum(x => x.amt);
            return UsePartDue ? Math.Max(0, invTotal - paid) : 0;
        }
    }

    /// <summary>What the entered amounts leave unpaid becomes due.</summary>
    private void RecalcDue()
    {
        TDue = calcDue;
        RaiseAmounts();
    }

    public void AddaddPay(AdditionalPayment payment)
    {
        if (payment == null) return;
        addPay.Add(payment);
        CalcTotalBalance();
    }

    public void ClearaddPay()
    {
        addPay.Clear();
        CalcTotalBalance();
    }

    private void RaiseAmounts()
    {
        TBal = Math.Round(TBalActual, MoneyDecimals, MidpointRounding.AwayFromZero);
        OnPropertyChanged(nameof(TCash)); OnPropertyChanged(nameof(TCard)); OnPropertyChanged(nameof(TBank));
        OnPropertyChanged(nameof(TUPI)); OnPropertyChanged(nameof(TWallet)); OnPropertyChanged(nameof(TDue));
        OnPropertyChanged(nameof(TPaid)); OnPropertyChanged(nameof(TBalActual)); OnPropertyChanged(nameof(TBal));
        OnPropertyChanged(nameof(ChangeToReturn));
    }

    public InvPaymentModel ShallowCopy()
    {
        var copy = (InvPaymentModel)MemberwiseClone();
        copy.PropertyChanged = null;
        copy.addPay = new ObservableCollection<AdditionalPayment>(addPay.Select(x => x.ShallowCopy()));
        return copy;
    }

    /// <summary>Clears the amounts of the last payment but keeps who pays and the wallet figures.</summary>
    public void DisposeX()
    {
        cash = 0; TCash = TCard = TBank = TUPI = TWallet = TDue = TAdv = 0; BankPay = 0;
        addPay.Clear(); CardNo = ""; TrxNo = ""; TrxDate = null; ChequeNumber = ""; ChequeDate = null; ChequeRemark = "";
        PosPayStatus = ""; PosPayPolling = false;
        RaiseAmounts();
    }

    /// <summary>Starts the next bill: cash, nothing paid, nobody paying.</summary>
    public void Dispose()
    {
        DisposeX();
        Payee = ""; CusName = ""; invTotal = 0; toWallet = false; UsePartDue = false;
        BankId = ""; BankName = ""; BankRemarks = ""; CardName = ""; Ptrn = ""; SelectedChequeStatus = ""; StatusEditDate = null;
        AccBalance = 0; walletBalance = 0; spendableWallet = 0; LoadedWalletOnInvoice = 0; CanResetWallet = false;
        BaseCurrency = ""; ConvCurrency = ""; ConvRate = 1; ConvMarket = 0;
        CanChangePayMethod = true; ShowTradeOnlyPay = false;
        MakeSureOnlyOneSelected(PaymentType.Cash);
    }

    /// <summary>
    /// Readies the further payments (addPay) restored with a saved bill or order for the payment
    /// panel: a bank payment gets the name of the bank account it went to, then the balance is
    /// worked out again. A new bill has none, and only its balance is refreshed.
    /// </summary>
    public Task LoadAdditionalPaymentsAsync()
    {
        foreach (var payment in addPay)
        {
            if (string.IsNullOrEmpty(payment.bankId) || !string.IsNullOrEmpty(payment.bankName)) continue;
            var account = AccountsModel._allAccList.GetUsersListAccountById(payment.bankId);
            if (account != null) payment.bankName = account.Name;
        }
        CalcTotalBalance();
        OnPropertyChanged(nameof(addPay));
        return Task.CompletedTask;
    }

    // The party's own currency put on the payment (001 Controls/PartyCurrencyBadge).
    private string _partyCurrency = "";
    private double _partyRate;

    /// <summary>
    /// The conversion on the payment came from the document (ApplyDocumentCurrency), not from the
    /// party's currency: such a payment is recomputed from the bill and is left alone.
    /// </summary>
    [JsonIgnore]
    public bool ConvFromDocument => HasCurrencyConvert && !(ConvCurrency == _partyCurrency && ConvRate == _partyRate);

    /// <summary>
    /// The payment is in the party's currency at <paramref name="rate"/> home units per unit.
    /// <paramref name="rateSet"/> (the rate was stamped on the document itself) changes nothing here:
    /// either way the rate is the one the payment is made at.
    /// </summary>
    public void ApplyPartyCurrency(string currency, double rate, bool rateSet)
    {
        ConvCurrency = currency ?? "";
        ConvRate = rate > 0 ? rate : 1;
        _partyCurrency = ConvCurrency;
        _partyRate = ConvRate;
        RaiseAmounts();
    }

    /// <summary>The party trades in the home currency: a party conversion put on earlier is taken off.</summary>
    public void ClearPartyCurrency()
    {
        if (ConvFromDocument) return;
        _partyCurrency = "";
        _partyRate = 0;
        ConvCurrency = "";
        ConvRate = 1;
        RaiseAmounts();
    }

    // The further payment being entered on the payment panel, the estimate-only payment view and the booking OTP.
    /// <summary>The further payment being typed in before it is added to <see cref="addPay"/>.</summary>
    [JsonIgnore] public AdditionalPayment _tempAdditional { get; set; } = new();

    /// <summary>Takes a further payment off the bill and works the balance out again.</summary>
    public void RemoveaddPay(AdditionalPayment payment)
    {
        if (payment == null) return;
        addPay.Remove(payment);
        CalcTotalBalance();
    }

    /// <summary>The trading screen shows the payment of an estimate only.</summary>
    public bool ShowTradeOnlyEstimate { get; set; }

    /// <summary>The cash box is offered: the bill is paid in cash or split over several methods.</summary>
    [JsonIgnore] public bool ShowXCashOptions => XCash || XPart;

    #region Booking OTP
    private bool _otpButtonView = true;
    private bool _passwordTextView;
    private bool _otpResendButton;
    private string _otp = "";

    /// <summary>The "Send OTP" button is shown (until a code has been sent).</summary>
    [JsonIgnore] public bool OTPButtonView { get => _otpButtonView; set { _otpButtonView = value; OnPropertyChanged(); } }
    /// <summary>The boxes the code is typed into are shown.</summary>
    [JsonIgnore] public bool PasswordTextView { get => _passwordTextView; set { _passwordTextView = value; OnPropertyChanged(); } }
    /// <summary>The "Resend OTP" button is shown.</summary>
    [JsonIgnore] public bool OtpResendButton { get => _otpResendButton; set { _otpResendButton = value; OnPropertyChanged(); } }
    /// <summary>The code the customer reads out.</summary>
    [JsonIgnore] public string OTP { get => _otp; set { _otp = value ?? ""; OnPropertyChanged(); } }
    /// <summary>The code that was sent to the customer.</summary>
    [JsonIgnore] public string GetOTP { get; set; } = "";
    /// <summary>The customer's mobile number the code goes to.</summary>
    public string Cusmob { get; set; } = "";

    /// <summary>Clears the typed code so it can be entered again.</summary>
    public void DisposeOTP() => OTP = "";
    #endregion
}

/// <summary>The foreign currency a bill is paid in: its code, the rate (home units per unit) and its catalogue entry.</summary>
public class CurrencyConversion
{
    public string Iso { get; set; } = "";
    public double Rate { get; set; } = 1;
    public Currency? Currency { get; set; }
}
