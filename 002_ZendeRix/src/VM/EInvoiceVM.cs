using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM;

/// <summary>
/// E-invoice state of this PC: which government e-invoice system the licence provisions (India
/// GST IRN / e-way bill, or Saudi ZATCA), the gateway credentials, and the last gateway response
/// shown in the e-invoice window.
/// </summary>
public partial class EInvoiceVM : ObservableObject
{
    /// <summary>India e-invoice (IRN) is provisioned by the licence.</summary>
    [ObservableProperty] private bool _isIND;

    /// <summary>Saudi ZATCA e-invoice is provisioned by the licence.</summary>
    [ObservableProperty] private bool _isKSA;

    /// <summary>Licence public key of the e-invoice gateway.</summary>
    [ObservableProperty] private string _publicKey = string.Empty;

    public string client_id { get; set; } = string.Empty;
    public string client_secret { get; set; } = string.Empty;
    public string ewb_client_id { get; set; } = string.Empty;
    public string ewb_client_secret { get; set; } = string.Empty;

    /// <summary>Last gateway response (or loaded invoice JSON) shown in the e-invoice window.</summary>
    [ObservableProperty] private string _respose = string.Empty;

    /// <summary>E-way bills are an Indian GST feature, so they ride on the India provisioning.</summary>
    public bool IsEwbProvisioned => IsIND;

    /// <summary>
    /// The key typed in Gov Rules wins; without one the licence's e-invoice public key is used.
    /// Empty when neither is set.
    /// </summary>
    public string EwbPublicKey
    {
        get
        {
            var ruleKey = PelbevanPref._govRules?.gstinInfo?.ewbPublicKey;
            return !string.IsNullOrWhiteSpace(ruleKey) ? ruleKey.Trim() : PublicKey ?? string.Empty;
        }
    }

    /// <summary>
    /// Re-reads the provisioning from the loaded licence file. Called after the licence check.
    /// </summary>
    public void ReloadView()
    {
        var licence = PelbevanPref._runtime?._pelbevanVersionFileData;
        IsIND = licence?.einvoiceIND ?? false;
        IsKSA = licence?.einvoiceKSA ?? false;
        PublicKey = licence?.einvoice_publickey ?? string.Empty;
        OnPropertyChanged(nameof(IsEwbProvisioned));
        OnPropertyChanged(nameof(EwbPublicKey));
    }
}
