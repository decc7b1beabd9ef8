/*
 * Backs the About page with build and database identity, an update-check status line, links to
 * legal pages and a referral card. Update state lives in the shared AppUpdateVM.Instance: the
 * constructor subscribes to its changes, and Refresh turns that state plus the local _checked and
 * _error flags into the Status text. The referral card stays empty until LoadReferralAsync stores
 * a ReferralInfo in _referral, which the computed referral properties read and RaiseReferral
 * announces. The claim and dashboard actions block repeat clicks with a busy flag, raising their
 * Can* property before and after the awaited call.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Properties.language;
using ZendeRix.VM;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static ZendeRix.cs.ReferralHelper;

namespace PelbeVan.ViewModel;

/// <summary>
/// The About page: app/database/build identity, the update check and its status,
/// and the legal links.
/// </summary>
public sealed class AboutPageVM : INotifyPropertyChanged
{
    public const string TermsUrl   = "https://www.vendor.example/policy/terms.html";
    public const string PrivacyUrl = "https://www.vendor.example/policy/privacy.html";
    public const string ReturnUrl  = "https://www.vendor.example/policy/return.html";

    /// <summary>
    /// _checked turns true only after a check finishes without throwing; _error keeps the last
    /// message from a failed check or restart, and Refresh reads both.
    /// </summary>
    private bool _checking, _checked;
    private string? _error;

    public AboutPageVM()
    {
        // the update status may change without anything on this page asking for it —
        // re-read on the UI thread.
        AppUpdateVM.Instance.PropertyChanged += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke((System.Action)Refresh);
        // Initial call so Status already has text before any update event arrives; the handler
        // above does nothing when there is no current Application.
        Refresh();
    }

    // ---- identity ---------------------------------------------------------

    public AppUpdateVM Update => AppUpdateVM.Instance;

    /// <summary>
    /// These read the shared runtime settings when first bound, give "" while _runtime is null, and
    /// no change notification is ever raised for them.
    /// </summary>
    public string AppVersion => ZendeRix.Models.Sealed.PelbevanPref._runtime?.version ?? "";
    public string Build => 1118.ToString();
    public string DbName => ZendeRix.Models.Sealed.PelbevanPref._runtime?.selectedDB ?? "";
    public string DbVersion => ZendeRix.Models.Sealed.PelbevanPref._runtime?.dbVersion ?? "";

    // ---- update status ----------------------------------------------------

    public bool IsChecking
    {
        get => _checking;
        // CanCheck is derived from IsChecking, so it must be raised here too or the check button
        // would keep its old state.
        private set { _checking = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanCheck)); }
    }

    /// <summary>
    /// IsDownloading changes outside this class, so CanCheck is raised again from Refresh on every
    /// update event.
    /// </summary>
    public bool CanCheck => !IsChecking && !Update.IsDownloading;

    private string _status = "";
    public string Status
    {
        get => _status;
        private set { _status = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Has no setter of its own; Refresh raises it after every status change.
    /// </summary>
    public bool CanRestart => Update.IsReady;

    // ---- commands ---------------------------------------------------------

    public ICommand CheckCommand   => new RelayCommand(async _ => await CheckAsync());
    public ICommand RestartCommand => new RelayCommand(_ => Restart());

    /// <summary>
    /// Each read of a command property builds a new RelayCommand; these three open fixed policy
    /// pages in the browser.
    /// </summary>
    public ICommand TermsCommand   => new RelayCommand(_ => PelbeVan.cs.PelbeVanHelper.OpenInBrowser(TermsUrl));
    public ICommand PrivacyCommand => new RelayCommand(_ => PelbeVan.cs.PelbeVanHelper.OpenInBrowser(PrivacyUrl));
    public ICommand ReturnCommand  => new RelayCommand(_ => PelbeVan.cs.PelbeVanHelper.OpenInBrowser(ReturnUrl));

    // ---- behaviour --------------------------------------------------------

    private async Task CheckAsync()
    {
        // The guard repeats CanCheck so a command fired during a check or download does nothing;
        // clearing _error before Refresh makes the status switch to the checking text.
        if (!CanCheck) return;
        IsChecking = true;
        _error = null;
        Refresh();
        // A thrown exception is not rethrown: its message becomes the status suffix, and _checked
        // stays as it was.
        try { await Update.CheckAndStageAsync(); _checked = true; }
        catch (Exception ex) { _error = ex.Message; }
        finally
        {
            IsChecking = false;
            Refresh();
        }
    }

    private void Restart()
    {
        // A null return means the restart went ahead; only a returned message is stored and shown.
        var error = Update.RestartToUpdate();
        if (error != null)
        {
            _error = error;
            Refresh();
        }
    }

    // ==== Referral Program =================================================

    private bool _referralLoading;
    /// <summary>
    /// Null until the first load; every derived property then falls back to "" or 0.
    /// </summary>
    private ReferralInfo? _referral;
    private string _claimCode = "";
    private bool _claiming;
    private bool _openingDashboard;
    private string _referralMessage = "";
    private bool _referralMessageIsError;
    /// <summary>
    /// Makes the load run once unless forced.
    /// </summary>
    private bool _referralRequested;

    public bool ReferralLoading
    {
        get => _referralLoading;
        private set
        {
            _referralLoading = value;
            OnPropertyChanged();
            RaiseReferral();
        }
    }

    /// <summary>
    /// False while a load is running, even if older data came back Ok.
    /// </summary>
    public bool ReferralReady => !ReferralLoading && _referral?.Status == CallStatus.Ok;

    public string ReferralLink  => _referral?.link ?? "";

    /// <summary>
    /// Missing points count as 0; Points formats with the current culture, e.g. 1234.567 becomes
    /// "1,234.57" where comma grouping is used.
    /// </summary>
    public string PointsAvailable  => Points(_referral?.points?.available ?? 0d);
    public string PointsEarned     => Points(_referral?.points?.earned ?? 0d);
    public string PointsPending    => Points(_referral?.points?.pending ?? 0d);
    public string PointsRedeemed   => Points(_referral?.points?.redeemed ?? 0d);

    public string ReferralNextReward
    {
        get
        {
            var reward = _referral?.next_reward;
            if (reward is null || string.IsNullOrWhiteSpace(reward.title)) return "";
            return string.Format(lang.ReferralNextRewardFormat, Points(reward.remaining), reward.title);
        }
    }

    /// <summary>Progress toward the next unlock as a 0–100 percentage (for a progress bar).</summary>
    public double NextRewardProgress
    {
        get
        {
            var reward = _referral?.next_reward;
            if (reward is null || reward.points <= 0) return 0d;
            // Example: 250 available toward a 1000-point reward gives 25; 1500 available gives
            // 150, clamped to 100. A reward of zero or fewer points returns 0 before the division.
            return Math.Clamp(((_referral!.points?.available ?? 0d) / reward.points) * 100d, 0d, 100d);
        }
    }

    public string ReferralReferred
    {
        get
        {
            if (_referral is null) return "";
            // The referrer label is appended after a separator only when it has text.
            var text = string.Format(lang.ReferralReferredCount, _referral.referred_count, _referral.active_count);
            if (!string.IsNullOrWhiteSpace(_referral.referred_by?.label))
                text += "  ·  " + string.Format(lang.ReferralReferredBy, _referral.referred_by!.label);
            return text;
        }
    }

    /// <summary>
    /// ReferralReady can only be true when _referral is set, so the null-forgiving operator holds
    /// here.
    /// </summary>
    public bool CanClaim => ReferralReady && _referral!.can_claim;

    public string ClaimCode
    {
        get => _claimCode;
        set
        {
            _claimCode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSubmitClaim));
        }
    }

    /// <summary>
    /// Does not depend on ReferralReady, so a code can be submitted before the card has loaded.
    /// </summary>
    public bool CanSubmitClaim => !_claiming && !string.IsNullOrWhiteSpace(ClaimCode);
    public bool CanOpenDashboard => ReferralReady && !_openingDashboard;

    public string ReferralMessage
    {
        get => _referralMessage;
        private set { _referralMessage = value; OnPropertyChanged(); }
    }

    public bool ReferralMessageIsError
    {
        get => _referralMessageIsError;
        private set { _referralMessageIsError = value; OnPropertyChanged(); }
    }

    public ICommand CopyReferralCommand         => new RelayCommand(_ => CopyReferralLink());
    public ICommand OpenReferralDashboardCommand => new RelayCommand(async _ => await OpenReferralDashboardAsync());
    public ICommand ClaimReferralCommand         => new RelayCommand(async _ => await ClaimReferralAsync());

    /// <summary>Loads the referral card once; <paramref name="force"/> loads it again
    /// (e.g. after claiming a code, so the new referrer shows right away).</summary>
    public async Task LoadReferralAsync(bool force = false)
    {
        // A forced reload asked for while another load is running is dropped, not queued.
        if (ReferralLoading || (_referralRequested && !force)) return;
        _referralRequested = true;
        ReferralLoading = true;
        try
        {
            // Any pending claim is settled first, so the info fetched right after can already list
            // the new referrer. Exceptions are not caught here and reach the caller after the
            // finally block.
            var pending = await ReferralHelper.TryClaimPendingAsync();
            _referral = await ReferralHelper.GetInfoAsync();

            // A failed info call wins over a pending claim result; a claim result other than
            // "attached" shows as an error.
            if (_referral.Status != CallStatus.Ok)
                ShowReferralMessage(DescribeFailure(_referral.Status), isError: true);
            else if (pending is not null)
                ShowReferralMessage(DescribeClaim(pending), isError: pending.result != "attached");
            // Otherwise leave whatever message was there — never blank out a fresh result.
        }
        finally
        {
            ReferralLoading = false;
            RaiseReferral();
        }
    }

    private void CopyReferralLink()
    {
        // Nothing is copied or shown until a link exists.
        if (string.IsNullOrEmpty(ReferralLink)) return;
        PelbeVan.cs.PelbeVanHelper.GetService().CopyToClipboard(ReferralLink);
        ShowReferralMessage(lang.ReferralLinkCopied, isError: false);
    }

    private async Task OpenReferralDashboardAsync()
    {
        if (!CanOpenDashboard) return;
        // Set and announced before the await so the dashboard button is disabled while the login
        // URL is fetched.
        _openingDashboard = true;
        OnPropertyChanged(nameof(CanOpenDashboard));
        try
        {
            var result = await ReferralHelper.GetLoginUrlAsync();
            if (result.Status == CallStatus.Ok && !string.IsNullOrWhiteSpace(result.url))
            {
                PelbeVan.cs.PelbeVanHelper.OpenInBrowser(result.url!);
                // A successful open clears any earlier message.
                ShowReferralMessage("", isError: false);
            }
            else ShowReferralMessage(DescribeFailure(result.Status), isError: true);
        }
        finally
        {
            _openingDashboard = false;
            OnPropertyChanged(nameof(CanOpenDashboard));
        }
    }

    private async Task ClaimReferralAsync()
    {
        if (!CanSubmitClaim) return;
        _claiming = true;
        OnPropertyChanged(nameof(CanSubmitClaim));
        try
        {
            var claim = await ReferralHelper.ClaimAsync(ClaimCode);
            if (claim.Status != CallStatus.Ok)
            {
                ShowReferralMessage(DescribeFailure(claim.Status), isError: true);
                return;
            }

            // "attached", "already_referred" and "too_late" settle this code, so the box is
            // cleared and the card reloaded; other results keep the code so it can be edited.
            var attached = claim.result == "attached";
            if (attached || claim.result is "already_referred" or "too_late")
            {
                ClaimCode = "";
                await LoadReferralAsync(force: true);
            }
            // Runs after the forced reload, so the claim's message replaces any message that load
            // set.
            ShowReferralMessage(DescribeClaim(claim), isError: !attached);
        }
        finally
        {
            _claiming = false;
            OnPropertyChanged(nameof(CanSubmitClaim));
        }
    }

    /// <summary>
    /// "attached" with a referrer label yields both sentences; any result not listed falls to the
    /// generic failure text.
    /// </summary>
    private static string DescribeClaim(ClaimResult claim) => claim.result switch
    {
        "attached" when !string.IsNullOrWhiteSpace(claim.referrer_label) =>
            lang.ReferralClaimAttached + " " + string.Format(lang.ReferralReferredBy, claim.referrer_label),
        "attached"          => lang.ReferralClaimAttached,
        "invalid"           => lang.ReferralClaimInvalid,
        "self"              => lang.ReferralClaimSelf,
        "already_referred"  => lang.ReferralClaimAlreadyReferred,
        "too_late"          => lang.ReferralClaimTooLate,
        _                   => lang.ReferralFailed
    };

    /// <summary>
    /// NotSignedIn and NotRegistered share one text; any status not listed, Ok included, falls to
    /// the generic failure text.
    /// </summary>
    private static string DescribeFailure(CallStatus status) => status switch
    {
        CallStatus.NotSignedIn    => lang.ReferralNotRegistered,
        CallStatus.NotRegistered  => lang.ReferralNotRegistered,
        CallStatus.NotConfigured  => lang.ReferralUnavailable,
        CallStatus.Unreachable    => lang.ReferralOffline,
        _                         => lang.ReferralFailed
    };

    /// <summary>Points render with thousands separators and up to two decimals.</summary>
    private static string Points(double value) => value.ToString("#,0.##");

    private void ShowReferralMessage(string message, bool isError)
    {
        // The flag is set before the text, so a binding that reacts to the message already sees
        // the matching error state.
        ReferralMessageIsError = isError;
        ReferralMessage = message;
    }

    private void RaiseReferral()
    {
        // Lists every property derived from _referral or the loading flag; a new derived property
        // has to be added here or the view will not update.
        OnPropertyChanged(nameof(ReferralReady));
        OnPropertyChanged(nameof(ReferralLink));
        OnPropertyChanged(nameof(PointsAvailable));
        OnPropertyChanged(nameof(PointsEarned));
        OnPropertyChanged(nameof(PointsPending));
        OnPropertyChanged(nameof(PointsRedeemed));
        OnPropertyChanged(nameof(ReferralNextReward));
        OnPropertyChanged(nameof(NextRewardProgress));
        OnPropertyChanged(nameof(ReferralReferred));
        OnPropertyChanged(nameof(CanClaim));
        OnPropertyChanged(nameof(CanOpenDashboard));
    }

    private void Refresh()
    {
        var vm = Update;
        // Checked in priority order: checking, ready, downloading, error, up to date, idle. A past
        // error only shows once nothing is staged or downloading. Example: Progress 0.456 gives
        // Math.Round(45.6) = 46, shown as "46%".
        Status = IsChecking ? "Checking for updates…"
               : vm.IsReady ? "Version " + vm.VersionLabel + " is ready. Restart PelbeVan to install it."
               : vm.IsDownloading ? $"Downloading version {vm.VersionLabel}… {Math.Round(vm.Progress * 100)}%"
               : _error != null ? "Couldn't check for updates: " + _error
               : _checked ? "PelbeVan is up to date."
               : "PelbeVan checks for updates by itself while it runs.";

        // These two have no setters, so they are raised here after each status rebuild.
        OnPropertyChanged(nameof(CanRestart));
        OnPropertyChanged(nameof(CanCheck));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
