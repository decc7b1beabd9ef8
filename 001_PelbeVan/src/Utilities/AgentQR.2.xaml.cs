using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Appearance;
using PelbeVan.cs;
using Newtonsoft.Json;
using System.Net;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Helper;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using System.Windows.Media.Animation;
using System.Media;
using System.Windows.Resources;
using ZendeRix.VM;
using ZendeRix.VM.Restaurant;
using MySqlX.XDevAPI.Relational;
using System.Numerics;
using ClosedXML.Excel;
using System.Net.NetworkInformation;
using QRCoder;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for AgentQR.xaml
    /// </summary>
    public partial class AgentQR : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Created only when MobileOrder is set, so it stays null otherwise.
        /// </summary>
        private DispatcherTimer dispatcherTimer; 
        private AgentQrModel agentQr=new AgentQrModel();
        /// <summary>
        /// Set while code assigns the host and alert controls. Their handlers then neither start or
        /// stop hosts, rewrite autostart entries, nor save settings.
        /// </summary>
        private bool _suppressAutoStartEvent;
        /// <summary>
        /// False until Window_Loaded has placed the saved alert values; the alert handlers do
        /// nothing before then.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// Set once InitializeComponent has returned; it guards handlers that XAML fires while
        /// loading.
        /// </summary>
        private bool _controlsCreated;

        #region Adaptive layout

        // The hosting window; its size decides between the one- and two-column layout.
        private Window _host;

        #endregion


        public AgentQR()
        {
            InitializeComponent();

            // Set only after InitializeComponent, so selection handlers fired from XAML during it
            // are ignored.
            _controlsCreated = true;
            // The Server and Port bindings read and write agentQr, the object serialized into the
            // server-settings QR.
            DataContext=agentQr;

            Unloaded += AgentQR_Unloaded;
        }

        private void AgentQR_Unloaded(object sender, RoutedEventArgs e)
        {
            // An enabled DispatcherTimer is kept alive by the dispatcher, so it must be stopped or
            // it would keep ticking after unload.
            dispatcherTimer?.Stop();
            dispatcherTimer = null;

            if (_host != null)
            {
                // Unsubscribing stops a later resize from laying out this unloaded control.
                _host.SizeChanged -= Host_SizeChanged;
                _host = null;
            }
        }
        public void PelbevanMobAppStatus()
        {

            // Any existing timer is stopped and unhooked first, so repeated calls never leave two
            // timers ticking.
            if (SettingsModel._PelbevanSet.MobileOrder)
            {
                if (dispatcherTimer != null)
                {
                    dispatcherTimer.Stop();
                    dispatcherTimer.Tick -= Tick2;
                    dispatcherTimer = null;
                }

                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += Tick2;
                // In server-settings mode the QR is redrawn every second.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                dispatcherTimer.Start();
            }
        }
 
        private void Tick2(object sender, EventArgs e)
        {
            // In PWA mode the QR holds the agent's badge token, which the timer doesn't
            // change, so it isn't regenerated every tick.
            if (IsPwaMode)
            {
                return;
            }

            GenerateQR();
        }

        public void SetIPAddress()
        {
            // Cleared first so repeated calls do not duplicate entries.
            cmbServerList.Items.Clear();

            // Check if there's any network connection available
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                IPHostEntry curentIpadress = Dns.GetHostEntry(Dns.GetHostName());

                // A dbhost that is one of these hosted database servers is offered first, ahead of
                // this PC's addresses.
                if (agentQr.dbhost == "db.server.example" || agentQr.dbhost == "db1.server.example" || agentQr.dbhost == "db2.server.example" || agentQr.dbhost == "db3.server.example" || agentQr.dbhost == "db4.server.example" || agentQr.dbhost== "203.0.113.10" || agentQr.dbhost == "203.0.113.11" || agentQr.dbhost == "203.0.113.12" || agentQr.dbhost == "203.0.113.13")
                {
                    cmbServerList.Items.Add(agentQr.dbhost);
                }

                //When a hosted database server is listed it comes first, but in PWA mode the
                //QR should default to the first LAN address.
                int firstNetworkItem = cmbServerList.Items.Count;

                foreach (IPAddress item in curentIpadress.AddressList)
                {
                    if (item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        // Each IPv4 address overwrites dbserver, so it holds the last one until
                        // the SelectedItem binding writes back the selected entry.
                        agentQr.dbserver = item.ToString();  
                        cmbServerList.Items.Add(item.ToString()); 
                    }
                }

                // With one hosted entry, firstNetworkItem is 1, so PWA mode selects index 1 (the
                // first LAN address) and other modes select index 0. With no IPv4 address, the
                // count equals firstNetworkItem and index 0 is used.
                cmbServerList.SelectedIndex = IsPwaMode && cmbServerList.Items.Count > firstNetworkItem
                    ? firstNetworkItem
                    : 0;
            }
            else
            {
                MessageBox1.ShowE("No network adapters with an IPv4 address in the system!","",2);
            }
        }

        private void txtServer_TextChanged(object sender, TextChangedEventArgs e)
        {
            GenerateQR();
        }

        private void txtPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            GenerateQR();
        }

        private void cmbAgent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GenerateQR();
        }

        public void GenerateQR()
        {
            // Selection handlers wired in XAML can fire during InitializeComponent, before
            // all named controls are connected; nothing is generated until then.
            if (!_controlsCreated)
            {
                return;
            }

            if (IsPwaMode)
            {
                GeneratePwaBadgeQR();
                return;
            }

            // Until database name, port and a server are all present, the previous image stays as
            // it is.
            if (!String.IsNullOrEmpty(agentQr.dbname) && !String.IsNullOrEmpty(agentQr.port) && cmbServerList.SelectedValue!=null)
            {
                // Every serialized property of agentQr goes into the payload.
                string json = JsonConvert.SerializeObject(agentQr);

                // Whatever reads this QR needs the same key to decrypt the settings.
                string enctypted = ZendeRixHelper.Encrypt(json, "<qr-encrypt-key>");

                var encrptedGenarator = new QRCodeGenerator();
                // Level Q lets a scan recover about a quarter of damaged modules.
                var encryptedCodeDate = encrptedGenarator.CreateQrCode(enctypted, QRCodeGenerator.ECCLevel.Q);
                var encryptedQrCode = new QRCoder.QRCode(encryptedCodeDate);

                // This is 20 pixels per module; the Image scales the bitmap into 300x300.
                System.Drawing.Bitmap bitmap = encryptedQrCode.GetGraphic(20);


                imghoder.Source = PelbeVan.cs.PelbeVanHelper1.BitmapToImageSource(bitmap);
            }



        }

        /// <summary>
        /// Builds the PWA login QR for the selected agent from a staff badge token.
        /// </summary>
        private void GeneratePwaBadgeQR()
        {
            // Both the image and the text are cleared, so no token for a previously selected agent
            // stays visible.
            if (cmbAgent.SelectedValue == null)
            {
                imghoder.Source = null;

                txtBadgeToken.Text = "";

                return;
            }

            string token = ZendeRixHelper.GenerateStaffBadgeToken(cmbAgent.SelectedValue.ToString());

            // When the selected PWA host is running, the QR points at this PC's /login?qr=
            // address on that host's port; otherwise it holds the bare token.
            string qrValue = token;

            PwaHostServer selectedHost = SelectedPwaHost;

            if (selectedHost != null && selectedHost.IsRunning)
            {
                qrValue = $"http://{PwaHostAddress()}:{selectedHost.Port}/login?qr={token}";
            }

            txtBadgeToken.Text = qrValue;

            System.Drawing.Bitmap bitmap = new QRCoder.QRCode(new QRCodeGenerator().CreateQrCode(qrValue, QRCodeGenerator.ECCLevel.Q)).GetGraphic(20);

            imghoder.Source = PelbeVan.cs.PelbeVanHelper1.BitmapToImageSource(bitmap);
        }

        /// <summary>
        /// The IPv4 address to put into the QR / shown to users: the selected server-list
        /// entry when it is one of this PC's addresses, else the first IPv4 address of this
        /// PC, else "localhost".
        /// </summary>
        private string PwaHostAddress()
        {
            // This is empty when nothing is selected, so the empty value never matches an address
            // below.
            string selected = cmbServerList?.SelectedValue?.ToString() ?? "";

            try
            {
                string firstLan = "";

                foreach (var addr in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    string ip = addr.ToString();

                    // The selection is used only when it is one of this PC's own IPv4 addresses,
                    // so a hosted database entry at the top of the list never becomes the PWA host
                    // address.
                    if (ip == selected)
                    {
                        return selected;
                    }

                    if (firstLan.Length == 0)
                    {
                        firstLan = ip;
                    }
                }

                return firstLan.Length > 0 ? firstLan : "localhost";
            }
            catch
            {
                // If host lookup fails, the selection is returned unchecked.
                return !string.IsNullOrEmpty(selected) ? selected : "localhost";
            }
        }

        /// <summary>
        /// With no item or no Tag this is "", which is not PWA mode.
        /// </summary>
        private string QrMethodTag =>
            (cmbQrMethod?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "";

        /// <summary>
        /// "pwa", "pwa-restaurant" and "pwa-jobcards" all count as PWA mode.
        /// </summary>
        private bool IsPwaMode => QrMethodTag.StartsWith("pwa", StringComparison.Ordinal);

        /// <summary>"pwa-restaurant"/"pwa-jobcards" → that host; "pwa" → null.</summary>
        private PwaHostServer SelectedPwaHost
        {
            get
            {
                string tag = QrMethodTag;
                int i = tag.IndexOf('-');
                // The key after the first '-' is the same text as the host checkboxes' Tag values
                // ("restaurant", "jobcards").
                return i < 0 ? null : PwaHostServer.ByKey(tag.Substring(i + 1));
            }
        }

        /// <summary>Host row controls for this host.</summary>
        private (System.Windows.Controls.CheckBox host, System.Windows.Controls.TextBox port, System.Windows.Controls.CheckBox auto, System.Windows.Controls.TextBlock status)? RowFor(PwaHostServer host)
        {
            if (host == PwaHostServer.Restaurant)
            {
                return (chkHostRestaurant, txtRestaurantPort, chkRestaurantAutoStart, txtRestaurantStatus);
            }

            if (host == PwaHostServer.Jobcards)
            {
                return (chkHostJobcards, txtJobcardsPort, chkJobcardsAutoStart, txtJobcardsStatus);
            }

            // Callers skip a host that has no row on this screen.
            return null;
        }

        private void cmbQrMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyQrMethod();
        }

        private void ApplyQrMethod()
        {
            // Fires during InitializeComponent, before the named controls are connected.
            if (!_controlsCreated)
            {
                return;
            }

            bool pwa = IsPwaMode;

            txtBadgeToken.Visibility = pwa ? Visibility.Visible : Visibility.Collapsed;
            pnlPwaHost.Visibility = pwa ? Visibility.Visible : Visibility.Collapsed;

            if (pwa)
            {
                _suppressAutoStartEvent = true;

                foreach (var host in PwaHostServer.All)
                {
                    var row = RowFor(host);

                    if (row == null)
                    {
                        continue;
                    }

                    // This runs under suppression, so reflecting the live state neither starts nor
                    // stops the host.
                    row.Value.host.IsChecked = host.IsRunning;
                    row.Value.auto.IsChecked = host.IsAutoStartEnabled();

                    // Leave a running host's port alone (the live process holds it); otherwise
                    // show this host's port as configured.
                    if (!host.IsRunning && host.IsAutoStartEnabled())
                    {
                        row.Value.port.Text = host.AutoStartPort().ToString();
                    }
                }

                // Sales-order alert settings (persisted in the general settings).
                chkPwaAlerts.IsChecked = SettingsModel._PelbevanSet.PwaAlertsEnabled;
                // A stored value below 1 is shown as 5 but is not saved until the user edits it.
                txtPwaAlertSeconds.Text = (SettingsModel._PelbevanSet.PwaAlertSeconds < 1
                    ? 5
                    : SettingsModel._PelbevanSet.PwaAlertSeconds).ToString();

                _suppressAutoStartEvent = false;

                RefreshPwaHostStatus();
            }

            // This runs in both modes, so switching back to server settings redraws that QR.
            GenerateQR();
        }

        /// <summary>The selected host's configured port, falling back to its default.</summary>
        private int ParsePwaPort(PwaHostServer host)
        {
            var row = RowFor(host);

            // For example, " 8080 " gives 8080, while "abc" or "70000" give the host's default
            // port.
            return row != null
                && int.TryParse(row.Value.port.Text?.Trim(), out int p) && p >= 1 && p <= 65535
                    ? p
                    : host.DefaultPort;
        }

        private static PwaHostServer HostOf(object sender) =>
            PwaHostServer.ByKey((sender as FrameworkElement)?.Tag as string);

        // User toggles of a host's autostart option; programmatic changes are suppressed
        // via _suppressAutoStartEvent.
        private void chkPwaAutoStart_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressAutoStartEvent)
            {
                return;
            }

            var host = HostOf(sender);

            if (host == null)
            {
                return;
            }

            // A running host owns its port — capture THAT port so the saved autostart command
            // reproduces the live one instead of the (possibly different) control value.
            host.SetAutoStart(sender is CheckBox cb && cb.IsChecked == true, host.IsRunning ? host.Port : ParsePwaPort(host));
        }

        // Sales-order alert preferences: apply and persist immediately.
        private void chkPwaAlerts_Changed(object sender, RoutedEventArgs e)
        {
            if (!_uiReady || _suppressAutoStartEvent)
            {
                return;
            }

            bool enabled = chkPwaAlerts.IsChecked == true;

            SettingsModel._PelbevanSet.PwaAlertsEnabled = enabled;
            // This changes both the saved setting and the live flag for this session.
            PwaApiServer.PwaNotifyEnabled = enabled;

            if (enabled)
            {
                PwaEventNotifierVM.Start();
            }
            else
            {
                PwaEventNotifierVM.Stop();
            }

            SaveSettings();
        }

        // Notifier poll cadence; only values within 1..120 are saved.
        private void txtPwaAlertSeconds_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_uiReady || _suppressAutoStartEvent)
            {
                return;
            }

            // Each keystroke that parses is saved on its own, so typing "30" saves 3 and then 30.
            // Text outside 1..120, such as "0" or "121", is ignored and the last valid value stays
            // in effect.
            if (!int.TryParse(txtPwaAlertSeconds.Text?.Trim(), out int seconds) || seconds < 1 || seconds > 120)
            {
                return;
            }

            SettingsModel._PelbevanSet.PwaAlertSeconds = seconds;

            SaveSettings();
        }

        private async void SaveSettings()
        {
            try
            {
                await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
            }
            catch
            {
                // Best effort — the value is already live for this session.
            }
        }

        private void chkHostPwa_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressAutoStartEvent)
            {
                return;
            }

            var host = HostOf(sender);

            if (host == null)
            {
                return;
            }

            var row = RowFor(host);

            if (row == null)
            {
                return;
            }

            if (row.Value.host.IsChecked == true)
            {
                string? absoluteRoot = host.FindDistFolder();

                if (absoluteRoot == null)
                {
                    row.Value.status.Text = host.DisplayName + " build not found — deploy it beside the application (run deploy-to-pelbevan.ps1 in Micro_Services\\" +
                        (host == PwaHostServer.Jobcards ? "PelbeVan_Jobcards_PWA" : "PelbeVan_Restaurant_PWA") + ").";

                    // Unchecking under suppression keeps the Unchecked event from calling Stop on
                    // a host that never started.
                    UncheckHostRow(row.Value.host);

                    return;
                }

                int port = ParsePwaPort(host);

                // The box is rewritten with the port actually used, replacing invalid text.
                row.Value.port.Text = port.ToString();

                if (!host.Start(port, absoluteRoot))
                {
                    row.Value.status.Text = "Could not start hosting " + host.DisplayName + ": " + host.LastError;

                    UncheckHostRow(row.Value.host);

                    return;
                }
            }
            else
            {
                host.Stop();
            }

            // Keep its autostart entry in step with the host's port.
            if (host.IsAutoStartEnabled())
            {
                // Only an existing autostart entry is updated; this path never creates one.
                host.SetAutoStart(true, host.IsRunning ? host.Port : ParsePwaPort(host));
            }

            RefreshPwaHostStatus();

            // Start/stop flips IsRunning, which changes the token-mode QR from the bare token
            // to a live-host /login?qr= URL (and back).
            GenerateQR();
        }

        private void UncheckHostRow(System.Windows.Controls.CheckBox box)
        {
            _suppressAutoStartEvent = true;
            box.IsChecked = false;
            _suppressAutoStartEvent = false;

            RefreshHostRowEnabled();
        }

        /// <summary>
        /// Each running host's own URL and port, plus the Windows Firewall hint when any
        /// host is serving.
        /// </summary>
        private void RefreshPwaHostStatus()
        {
            string ip = PwaHostAddress();

            bool anyHosted = false;

            foreach (var host in PwaHostServer.All)
            {
                var row = RowFor(host);

                if (row == null)
                {
                    continue;
                }

                if (host.IsRunning)
                {
                    anyHosted = true;

                    // A running host's real port overwrites anything typed in the box.
                    row.Value.port.Text = host.Port.ToString();

                    row.Value.status.Text = $"Serving at http://{ip}:{host.Port}/ — open this address on any phone or tablet on the network.";
                }
                else
                {
                    row.Value.status.Text = "Not hosted. Tick to serve the " + host.DisplayName + " from this PC.";
                }
            }

            txtPwaFirewallHint.Visibility = anyHosted ? Visibility.Visible : Visibility.Collapsed;

            RefreshHostRowEnabled();
        }

        /// <summary>A running host's port value is locked — the running process holds that port.</summary>
        private void RefreshHostRowEnabled()
        {
            foreach (var host in PwaHostServer.All)
            {
                var row = RowFor(host);

                if (row != null)
                {
                    row.Value.port.IsEnabled = !host.IsRunning;
                }
            }
        }

        public async void LoadAgentCombobox()
        {
            // Unlike SaveSettings, a failure here is not caught inside this async void method.
            await PelbevanPref._hrmModel.LoadEmployeeList();

            cmbAgent.ItemsSource = PelbevanPref._hrmModel.staffAgents;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if ((SettingsModel._PelbevanSet.MobileOrder))
                {
                    dispatcherTimer.Stop();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            CloseTheWindow();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This is not awaited, so the rest of Loaded runs before the agent list arrives.
            // Picking an agent later fires cmbAgent_SelectionChanged, which redraws the QR.
            LoadAgentCombobox();

            PelbevanMobAppStatus();
            // The server list must be filled before ApplyQrMethod, so that PWA status URLs and the
            // login QR are built from a selected address.
            SetIPAddress();

            // Set the sales-order alert checkbox / cadence from the settings with their
            // change handlers suppressed, since those persist immediately.
            _suppressAutoStartEvent = true;
            chkPwaAlerts.IsChecked = SettingsModel._PelbevanSet.PwaAlertsEnabled;
            txtPwaAlertSeconds.Text = (SettingsModel._PelbevanSet.PwaAlertSeconds < 1
                ? 5
                : SettingsModel._PelbevanSet.PwaAlertSeconds).ToString();
            _suppressAutoStartEvent = false;

            // From here on, alert edits are applied and saved.
            _uiReady = true;

            ApplyQrMethod();

            // Re-flow the layout whenever the window resizes.
            _host = Window.GetWindow(this);

            if (_host != null)
            {
                _host.SizeChanged += Host_SizeChanged;
            }

            // SizeChanged fires only on later resizes, so the layout is applied once here for the
            // initial size.
            ApplyResponsiveLayout();
        }

        private void Host_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Two columns (code left, options right) when the available width (host width less
        /// 90) is at least 780, otherwise a single column with the options below the code;
        /// root width and height are capped to the space available.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            // Without a host window the work area is used. A 1000-wide window gives 910, so two
            // columns are used and root width is 860. A 700-wide window gives 610, so one column
            // is used and root width is 470.
            double availWidth = (_host?.ActualWidth ?? SystemParameters.WorkArea.Width) - 90;
            double availHeight = (_host?.ActualHeight ?? SystemParameters.WorkArea.Height) - 130;

            if (availWidth >= 780)
            {
                colRight.Width = new GridLength(1, GridUnitType.Star);
                Grid.SetColumn(pnlRight, 1);
                Grid.SetRow(pnlRight, 0);
                root.Width = Math.Min(860, availWidth);
            }
            else
            {
                // The right column collapses to zero width and the options move below the code, in
                // row 1.
                colRight.Width = new GridLength(0);
                Grid.SetColumn(pnlRight, 0);
                Grid.SetRow(pnlRight, 1);
                root.Width = Math.Max(330, Math.Min(470, availWidth));
            }

            // For example, a 600-high window gives 470. The floor of 360 holds on short windows.
            root.MaxHeight = Math.Max(360, availHeight);
        }

        private void CloseTheWindow()
        {
            Window parentWindow = System.Windows.Window.GetWindow(this);

            // Close the parent window if it exists and is a Window
            parentWindow?.Close();
        }

        private void cmbServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In PWA mode the host status lines show URLs built from the selected address.
            if (_controlsCreated && IsPwaMode)
            {
                // The status URLs follow the newly selected address.
                RefreshPwaHostStatus();
            }

            GenerateQR();
        }
    }
}
