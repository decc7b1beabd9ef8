using Newtonsoft.Json;

namespace ZendeRix.Models.SalesModel;

public partial class AdditionalPayment
{
    /// <summary>Empties the entry for the next further payment (no account, no amount).</summary>
    public void Dispose()
    {
        id = ""; amt = 0; ccc = ""; OtherID = ""; paymentMethod = ""; trxNo = ""; bankRemarks = "";
        chequeNumber = ""; chequeDate = null; chequeStatus = ""; trxDate = null; bankId = "";
    }
}

/// <summary>The further payment being entered on the payment panel, the estimate-only payment view and the booking OTP.</summary>
public partial class InvPaymentModel
{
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
