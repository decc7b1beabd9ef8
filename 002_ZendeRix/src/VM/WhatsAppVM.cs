using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM;

/// <summary>
/// State of the WhatsApp link (local server, QR login, connection) shown in the app, kept in
/// <c>WhatsappHelper._waVM</c> and written by the helper while it starts the server and polls the login.
/// </summary>
public class WhatsAppVM : ObservableObject
{
    private bool _breakWALoop = false;
    /// <summary>Asks a running QR polling loop to stop.</summary>
    public bool BreakWALoop { get => _breakWALoop; set => SetProperty(ref _breakWALoop, value); }

    private bool _isWALoading = false;
    /// <summary>Set while the WhatsApp server is being started; a second start returns at once.</summary>
    public bool IsWALoading { get => _isWALoading; set => SetProperty(ref _isWALoading, value); }

    private bool _isWALoopRunning = false;
    /// <summary>The QR/login polling loop is running.</summary>
    public bool IsWALoopRunning { get => _isWALoopRunning; set => SetProperty(ref _isWALoopRunning, value); }

    private bool _isWARunning = false;
    /// <summary>The local WhatsApp server process is up.</summary>
    public bool IsWARunning { get => _isWARunning; set => SetProperty(ref _isWARunning, value); }

    private bool _stopCheckingWA = false;
    /// <summary>Latched after too many failed starts; further starts do nothing.</summary>
    public bool StopCheckingWA { get => _stopCheckingWA; set => SetProperty(ref _stopCheckingWA, value); }

    private int _wARetry = 0;
    /// <summary>Failed server starts so far.</summary>
    public int WARetry { get => _wARetry; set => SetProperty(ref _wARetry, value); }

    private int _retryNo = 0;
    /// <summary>Login polls since the last QR code.</summary>
    public int retryNo { get => _retryNo; set => SetProperty(ref _retryNo, value); }

    private int _loadingMax = 0;
    /// <summary>Seconds until the next poll (progress bar maximum).</summary>
    public int loadingMax { get => _loadingMax; set => SetProperty(ref _loadingMax, value); }

    private int _loadingValue = 0;
    /// <summary>Seconds waited towards the next poll.</summary>
    public int loadingValue { get => _loadingValue; set => SetProperty(ref _loadingValue, value); }

    private WAResponseX _status = null;
    /// <summary>Last answer of the WhatsApp server.</summary>
    public WAResponseX Status { get => _status; set => SetProperty(ref _status, value); }

    private string _iconColor = "DarkGray";
    /// <summary>Colour of the WhatsApp status icon.</summary>
    public string iconColor { get => _iconColor; set => SetProperty(ref _iconColor, value); }

    private string _qrCodeData = "";
    /// <summary>QR code to scan with the phone.</summary>
    public string qrCodeData { get => _qrCodeData; set => SetProperty(ref _qrCodeData, value); }

    private string _serverStatus = "";
    /// <summary>Status line shown under the QR code.</summary>
    public string serverStatus { get => _serverStatus; set => SetProperty(ref _serverStatus, value); }

    private bool _isWhatsAppConnected = false;
    /// <summary>A WhatsApp session is logged in.</summary>
    public bool isWhatsAppConnected { get => _isWhatsAppConnected; set => SetProperty(ref _isWhatsAppConnected, value); }

    private bool _showPgrss = false;
    /// <summary>Shows the progress bar.</summary>
    public bool showPgrss { get => _showPgrss; set => SetProperty(ref _showPgrss, value); }

    private bool _showReload = false;
    /// <summary>Shows the reload button.</summary>
    public bool showReload { get => _showReload; set => SetProperty(ref _showReload, value); }

    private bool _showWAIcon = false;
    /// <summary>Shows the WhatsApp icon.</summary>
    public bool showWAIcon { get => _showWAIcon; set => SetProperty(ref _showWAIcon, value); }

    /// <summary>Tells the bound views to re-read every value after a login state change.</summary>
    public void LoginDataUpdated() => OnPropertyChanged(string.Empty);
}
