/*
 * Builds the QR codes that phones scan to connect to this PC, and manages the local hosting that
 * some of those codes point to. The QR method combo box's Tag picks the mode. The mobile-app mode
 * encodes an encrypted JSON copy of the connection model. The web-app modes encode a staff badge
 * sign-in link, or the driver page for the trip app. The other two modes encode the Caller ID
 * pairing page or the HTTPS certificate setup page. Each app has a row of controls whose checkbox,
 * port, folder and status are kept in step with its PwaHostServer object. Window_Loaded fills the
 * controls and calls ApplyQrMethod, which resyncs every row and ends in RefreshPwaHostStatus and
 * GenerateQR; most handlers lead back to GenerateQR. Flags keep handlers quiet while controls are
 * being created or set from code, and a one-second timer redraws only the QRs that need it.
 */
using Newtonsoft.Json;
using QRCoder;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.VM.Restaurant;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for AgentQR.xaml
    /// </summary>
    public partial class AgentQR : UserControl
    {
        /// <summary>
        /// Created only by PelbevanMobAppStatus when mobile ordering is on, so it stays null
        /// otherwise; Unloaded stops it and clears it.
        /// </summary>
        DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Set as the DataContext in the constructor, so the XAML bindings work on this instance.
        /// GenerateQR serializes it whole into the mobile-app QR, so every property it has ends up
        /// in that code. SetIPAddress overwrites dbserver.
        /// </summary>
        AgentQrModel agentQr = new AgentQrModel();

        // Guards the host checkbox / auto-start handlers while the UI is being set up programmatically
        bool _suppressAutoStartEvent;

        // True once Window_Loaded has filled the controls
        bool _uiReady;

        // True once InitializeComponent has run.
        bool _controlsCreated;

        // True while SelectPwaTab changes the tab from code
        bool _selectingTabFromCode;

        // The window hosting this control (found at Loaded) — used for responsive resizing
        Window _host;
        /// <summary>
        /// _controlsCreated is only raised after InitializeComponent, so the selection and text
        /// handlers that XAML fires while it builds the controls return early instead of touching
        /// controls that don't exist yet.
        /// </summary>
        public AgentQR()
        {
            InitializeComponent();
            _controlsCreated = true;
            DataContext = agentQr;
            Unloaded += AgentQR_Unloaded;
        }

        /// <summary>
        /// Stops the timer and drops the SizeChanged subscription, so the hosting window no longer
        /// calls back into this control once it is unloaded.
        /// </summary>
        void AgentQR_Unloaded(object sender, RoutedEventArgs e)
        {
            dispatcherTimer?.Stop();
            dispatcherTimer = null;
            if (_host != null)
            {
                _host.SizeChanged -= Host_SizeChanged;
                _host = null;
            }
        }

        /// <summary>
        /// Does nothing unless mobile ordering is enabled. Otherwise it replaces any existing timer
        /// with a fresh one, so calling it twice still leaves exactly one timer calling Tick2.
        /// </summary>
        public void PelbevanMobAppStatus()
        {
            if (SettingsModel._PelbevanSet.MobileOrder)
            {
                if (dispatcherTimer != null)
                {
                    dispatcherTimer.Stop();
                    // Unhook before replacing: the Tick handler holds this control.
                    dispatcherTimer.Tick -= Tick2;
                    dispatcherTimer = null;
                }
                dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += Tick2;
                // One second, so the mobile-app QR (and the certificate setup QR, which Tick2 does
                // not skip) is rebuilt every second from the current field values.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                dispatcherTimer.Start();
            }
        }

        /// <summary>
        /// Mobile-app and certificate setup modes fall through to GenerateQR on every tick; the two
        /// modes skipped here are redrawn only by explicit events.
        /// </summary>
        private void Tick2(object sender, EventArgs e)
        {
            // The web and Caller ID QRs don't need refreshing; repainting them every second
            // would only overwrite what the cashier picked.
            if (IsPwaMode || IsCallerIdMode)
            {
                return;
            }
            GenerateQR();
        }

        /// <summary>
        /// Rebuilds the server list. The database host comes first, but only when it is one of a
        /// fixed set of names and addresses. After it come all of this machine's IPv4 addresses
        /// from its own DNS host entry. Example: dbhost matches and the PC has two IPv4 addresses,
        /// so the list holds 3 items. Web and Caller ID modes then select index 1, the first LAN
        /// address; the mobile-app mode selects index 0, the database host.
        /// </summary>
        public void SetIPAddress()
        {
            cmbServerList.Items.Clear();
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                IPHostEntry host;
                host = Dns.GetHostEntry(Dns.GetHostName());
                // Any other dbhost value is not offered in the list, so the mobile-app QR then
                // carries one of this PC's addresses as the selected server.
                if (agentQr.dbhost == "db.sync.example" || agentQr.dbhost == "db1.sync.example" || agentQr.dbhost == "db2.sync.example" || agentQr.dbhost == "db3.sync.example" || agentQr.dbhost == "db4.sync.example" || agentQr.dbhost == "203.0.113.10" || agentQr.dbhost == "203.0.113.11" || agentQr.dbhost == "203.0.113.12" || agentQr.dbhost == "203.0.113.13")
                {
                    cmbServerList.Items.Add(agentQr.dbhost);
                }
                // Either 0 or 1 here, and it is also the index the first LAN address will get.
                int count = cmbServerList.Items.Count;
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        // Overwritten on each match, so dbserver ends as the last IPv4 address in
                        // the host entry's order.
                        agentQr.dbserver = ip.ToString();
                        cmbServerList.Items.Add(ip.ToString());
                    }
                }
                // In the web and Caller ID modes phones need this PC's LAN address, not the database host.
                cmbServerList.SelectedIndex = (IsPwaMode || IsCallerIdMode) && count < cmbServerList.Items.Count ? count : 0;
            }
            else
            {
                // The list stays empty with nothing selected, so GenerateQR draws no mobile-app QR
                // until addresses are found.
                MessageBox1.ShowE("No network adapters with an IPv4 address in the system!");
            }
        }
        /// <summary>
        /// Server, port and staff changes redraw the QR at once rather than waiting for the next
        /// timer tick.
        /// </summary>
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
        /// <summary>
        /// Checks the mode in a fixed order: web app, Caller ID, certificate setup, then the mobile
        /// app. The mobile-app QR is drawn only when dbname, port and a selected server are all
        /// present. If any is missing, the previous image is left in place rather than cleared.
        /// </summary>
        public void GenerateQR()
        {
            // Selection events fire while InitializeComponent is still building the controls — do nothing then.
            if (!_controlsCreated)
            {
                return;
            }
            if (IsPwaMode)
            {
                GeneratePwaBadgeQR();
                return;
            }
            if (IsCallerIdMode)
            {
                GenerateCallerIdQR();
                return;
            }
            if (IsCertSetupMode)
            {
                GenerateCertSetupQR();
                return;
            }
            if ((!string.IsNullOrEmpty(agentQr.dbname) && !string.IsNullOrEmpty(agentQr.port) && cmbServerList.SelectedValue != null))
            {
                // The whole model becomes JSON, is encrypted by the helper, and is encoded at
                // error-correction level Q.
                string qrCodeData = ZendeRixHelper.Encrypt(JsonConvert.SerializeObject(agentQr), "YOUR_QR_ENCRYPTION_KEY");
                // GetGraphic(20) draws 20 pixels per module. The using blocks dispose the
                // generator, the data, the QR object and the GDI+ bitmap once the helper has
                // turned it into the WPF image source.
                using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                using (QRCodeData qrCodeData1 = qrGenerator.CreateQrCode(qrCodeData, QRCodeGenerator.ECCLevel.Q))
                using (QRCode qrCode = new QRCode(qrCodeData1))
                using (Bitmap qrCodeImage = qrCode.GetGraphic(20))
                {
                    imghoder.Source = PelbeVan.cs.PelbeVanHelper1.BitmapToImageSource(qrCodeImage);
                }
            }
        }

        /// <summary>
        /// The sign-in QR for the app selected in the QR method: the hosted app's login address with
        /// the picked staff member's badge token, or the bare token when the app isn't hosted here.
        /// </summary>
        void GeneratePwaBadgeQR()
        {
            // The trip build signs drivers in on its own page, never with a staff badge: the QR
            // opens the PC address + /driver.
            if (SelectedPwaHost == PwaHostServer.Trip)
            {
                // The trip branch ignores the staff picker. While the trip app isn't hosted, it
                // clears both the image and the link text instead of leaving an old QR on screen.
                PwaHostServer trip = PwaHostServer.Trip;
                if (!trip.IsHostingPwa)
                {
                    imghoder.Source = null;
                    txtBadgeToken.Text = "";
                    return;
                }
                string tripUrl = TripAppUrl(trip);
                txtBadgeToken.Text = tripUrl;
                using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                using (QRCodeData qrCodeData1 = qrGenerator.CreateQrCode(tripUrl, QRCodeGenerator.ECCLevel.Q))
                using (QRCode qrCode = new QRCode(qrCodeData1))
                using (Bitmap qrCodeImage = qrCode.GetGraphic(20))
                {
                    imghoder.Source = PelbeVan.cs.PelbeVanHelper1.BitmapToImageSource(qrCodeImage);
                }
                return;
            }
            // Every other app needs a staff member. Without one, the QR and the text are cleared.
            if (cmbAgent.SelectedValue == null)
            {
                imghoder.Source = null;
                txtBadgeToken.Text = "";
                return;
            }
            string token = ZendeRixHelper.GenerateStaffBadgeToken(cmbAgent.SelectedValue.ToString());
            string url = token;
            // Null when the method tag has no hyphen, or when ByKey finds no host; both cases keep
            // the bare token.
            PwaHostServer host = SelectedPwaHost;
            if (host != null && host.IsHostingPwa)
            {
                url = PwaScheme + "://" + PwaHostAddress() + ":" + host.Port + "/login?qr=" + token;
            }
            txtBadgeToken.Text = url;
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData1 = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(qrCodeData1))
            using (Bitmap qrCodeImage = qrCode.GetGraphic(20))
            {
                imghoder.Source = PelbeVan.cs.PelbeVanHelper1.BitmapToImageSource(qrCodeImage);
            }
        }

        /// <summary>The address phones reach this PC at: the server list's pick when it is one of this PC's IPv4 addresses, else the first one.</summary>
        string PwaHostAddress()
        {
            // Returns the server list's pick only when it equals one of this PC's IPv4 addresses.
            // This means a selected database host never goes into a phone URL, and the first IPv4
            // address is used instead. With no IPv4 address the result is "localhost"; if the DNS
            // lookup throws, it is the pick, or "localhost" when nothing is picked.
            string selected = cmbServerList?.SelectedValue?.ToString() ?? "";
            try
            {
                string lanAddress = "";
                foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    string text = ip.ToString();
                    if (text == selected)
                    {
                        return selected;
                    }
                    // Only the first IPv4 address is kept as the fallback; a later match with the
                    // pick still returns straight away.
                    if (lanAddress.Length == 0)
                    {
                        lanAddress = text;
                    }
                }
                return lanAddress.Length > 0 ? lanAddress : "localhost";
            }
            catch
            {
                return string.IsNullOrEmpty(selected) ? "localhost" : selected;
            }
        }

        #region Which phones can scan a badge on this PC

        /// <summary>
        /// Empty when the combo box doesn't exist yet, nothing is selected, or the selected item's
        /// Tag isn't a string. The null checks matter because the mode properties are read from
        /// handlers that can run during InitializeComponent.
        /// </summary>
        private string QrMethodTag =>
            (cmbQrMethod?.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        /// <summary>
        /// Any tag starting with "pwa" counts as a web-app mode; SelectedPwaHost reads the app key
        /// from the text after the first hyphen.
        /// </summary>
        bool IsPwaMode => QrMethodTag.StartsWith("pwa", StringComparison.Ordinal);

        /// <summary>
        /// Exact, case-sensitive match; the certificate setup check below works the same way.
        /// </summary>
        bool IsCallerIdMode => QrMethodTag == "callerid";

        bool IsCertSetupMode => QrMethodTag == "certsetup";

        /// <summary>https once a certificate has been set up, plain http before that.</summary>
        static string PwaScheme =>
            PwaHttpsCertificate.IsConfigured ? "https" : "http";

        /// <summary>
        /// Uses the first app actively hosting, in All order. Failing that it uses the first host
        /// whose listener is running, because one of them serves the setup page. Without a host, or
        /// before certificates exist, the box explains the missing step and the image is cleared.
        /// </summary>
        void GenerateCertSetupQR()
        {
            // Hosted sites first, then any running listener.
            PwaHostServer host = PwaHostServer.All.FirstOrDefault(h => h.IsHostingPwa)
                ?? PwaHostServer.All.FirstOrDefault(h => h.IsRunning);
            if (host == null)
            {
                imghoder.Source = null;
                txtBadgeToken.Text = "Tick an app under \"Host on this network\" first — the setup page is served by it.";
                return;
            }
            if (!PwaHttpsCertificate.IsConfigured)
            {
                imghoder.Source = null;
                txtBadgeToken.Text = "Press \"Set up HTTPS\" below first.";
                return;
            }
            // Always plain http, whatever PwaScheme says, so a phone that has not yet installed
            // the certificate can still open the page.
            string url = "http://" + PwaHostAddress() + ":" + host.Port + "/cert";
            txtBadgeToken.Text = url;
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData1 = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(qrCodeData1))
            using (Bitmap qrCodeImage = qrCode.GetGraphic(20))
            {
                imghoder.Source = PelbeVan.cs.PelbeVanHelper1.BitmapToImageSource(qrCodeImage);
            }
        }

        /// <summary>
        /// In the "off" state it disables the phone setup QR button and hides Remove. In the "on"
        /// state it builds the status from optional pieces, each left out when it doesn't apply:
        /// the CA expiry, the server expiry, a warning that this PC doesn't trust the certificate,
        /// and the last error. The setup button reads "Repair HTTPS" and uses the same click
        /// handler.
        /// </summary>
        void RefreshHttpsStatus()
        {
            if (!_controlsCreated)
            {
                return;
            }
            if (!PwaHttpsCertificate.IsConfigured)
            {
                txtHttpsStatus.Text = "Off. Phones open the apps over http, so the camera scanner and Install app are blocked. "
                    + "Set up HTTPS once here, then scan the phone setup QR on each phone.";
                btnHttpsSetup.Content = "Set up HTTPS";
                btnHttpsPhoneQr.IsEnabled = false;
                btnHttpsRemove.Visibility = Visibility.Collapsed;
                return;
            }
            // The address shown uses the first hosted app's port over https; with no app hosted a
            // generic phrase stands in.
            PwaHostServer shop = PwaHostServer.All.FirstOrDefault(h => h.IsHostingPwa);
            DateTime? expires = PwaHttpsCertificate.ServerExpires;
            string where = shop != null ? "https://" + PwaHostAddress() + ":" + shop.Port + "/" : "the same ports, on https";
            txtHttpsStatus.Text = "On. Apps open at " + where
                + " (plain http keeps working for phones not set up yet). "
                + "Scan the phone setup QR once on each phone. "
                + (PwaHttpsCertificate.CaExpires is DateTime ca ? $"Phones and tablets that installed PelbeVan's certificate trust it until {ca:dd MMM yyyy}. " : "")
                + (expires != null ? $"The server certificate renews by itself (current one valid to {expires:dd MMM yyyy}). " : "")
                + (PwaHttpsCertificate.IsTrustedOnThisPc() ? "" : "This PC does not trust it yet — press Repair to add it. ")
                + (PwaHttpsCertificate.LastError.Length > 0 ? "Last error: " + PwaHttpsCertificate.LastError : "");
            btnHttpsSetup.Content = "Repair HTTPS";
            btnHttpsPhoneQr.IsEnabled = true;
            btnHttpsRemove.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The confirmation appears only for first-time setup; Repair skips it and reruns
        /// EnsureCertificates and TrustOnThisPc directly. On success it refreshes every row and
        /// status, then switches the QR method to the phone setup page.
        /// </summary>
        async void btnHttpsSetup_Click(object sender, RoutedEventArgs e)
        {
            if (!PwaHttpsCertificate.IsConfigured)
            {
                if (await MessageBox1.ShowMD(
                    "PelbeVan will create its own security certificate on this PC, so phones can open the PelbeVan apps " +
                    "on a secure (https) address — which the camera scanner and Install app need.\n\n" +
                    "• Windows will ask whether to trust \"PelbeVan Local CA\" — choose Yes.\n" +
                    "• Each phone installs the certificate once, from the phone setup QR.\n" +
                    "• Phones that switch to https sign in once more.\n\nSet up HTTPS now?",
                    "Secure connection", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            if (!PwaHttpsCertificate.EnsureCertificates())
            {
                await MessageBox1.ShowMD("Could not create the certificate: " + PwaHttpsCertificate.LastError,
                    "Secure connection", MessageBoxButton.OK, MessageBoxImage.Error);
                RefreshHttpsStatus();
                return;
            }
            // Its result is not checked here; RefreshHttpsStatus reports whether this PC trusts
            // the certificate.
            PwaHttpsCertificate.TrustOnThisPc();
            RefreshPwaHostStatus();
            // Setting the item fires ApplyQrMethod only when the selection actually changes. The
            // GenerateQR call after it still redraws when certificate setup was already selected.
            cmbQrMethod.SelectedItem = itmCertSetup;
            GenerateQR();
        }

        /// <summary>
        /// Runs only after the cashier says Yes. Refreshing happens whether or not every file was
        /// deleted, so the panel shows the state Remove actually left.
        /// </summary>
        async void btnHttpsRemove_Click(object sender, RoutedEventArgs e)
        {
            if (await MessageBox1.ShowMD(
                "Turn off the secure connection?\n\n" +
                "• The PelbeVan apps go back to plain http on the same ports — phone cameras and Install app stop working again.\n" +
                "• Phones that use the https address must scan the badge QR again (http) and sign in.\n" +
                "• PelbeVan's certificate is deleted from this PC. Windows may ask to confirm removing it from the trusted list.\n" +
                "• Setting HTTPS up again later creates a NEW certificate, so every phone has to install it again. " +
                "Phones keep the old one until it is removed there (Android: Settings → Encryption & credentials → User credentials; iPhone: Settings → General → VPN & Device Management).\n\n" +
                "Remove HTTPS?",
                "Secure connection", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            bool removed = PwaHttpsCertificate.Remove();
            if (!removed)
            {
                await MessageBox1.ShowMD("Some certificate files could not be deleted: " + PwaHttpsCertificate.LastError
                    + "\n\nClose other PelbeVan windows and try again.", "Secure connection", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            RefreshPwaHostStatus();
            GenerateQR();
        }

        /// <summary>
        /// This button is enabled only while certificates are configured (see RefreshHttpsStatus),
        /// so it always leads to a drawable setup QR.
        /// </summary>
        void btnHttpsPhoneQr_Click(object sender, RoutedEventArgs e)
        {
            cmbQrMethod.SelectedItem = itmCertSetup;
            GenerateQR();
        }

        /// <summary>
        /// The pairing page for the Caller ID phone app, on this PC's LAN address and the Caller ID port.
        /// </summary>
        void GenerateCallerIdQR()
        {
            // EnsureListening returns the listening host, or null when the port can't be opened.
            PwaHostServer host = CallerIdHelper.EnsureListening();
            // The port box is rewritten only while the cashier isn't typing in it, so a redraw
            // never replaces a half-typed port.
            if (!txtCallerIdPort.IsKeyboardFocusWithin)
            {
                txtCallerIdPort.Text = (host?.Port ?? PwaHostServer.CallerId.AutoStartPort()).ToString();
            }
            // With no listener, the QR and link are cleared and the status shows the helper's
            // error.
            if (host == null)
            {
                imghoder.Source = null;
                txtBadgeToken.Text = "";
                txtCallerIdStatus.Text = "Couldn't open the Caller ID port: " + CallerIdHelper.ListenError
                    + ". Try another port below.";
                return;
            }
            string address = PwaHostAddress();
            string url = CallerIdHelper.PairingPageUrl(address, host.Port);
            txtBadgeToken.Text = url;
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData1 = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(qrCodeData1))
            using (Bitmap qrCodeImage = qrCode.GetGraphic(20))
            {
                imghoder.Source = PelbeVan.cs.PelbeVanHelper1.BitmapToImageSource(qrCodeImage);
                // The status line also says when a phone was last heard from (HH:mm) or that none
                // has connected. When FindApk returns null it adds a note about copying the app
                // package.
                DateTime? seen = CallerIdHelper.LastSeenAt;
                string device = CallerIdHelper.LastDevice;
                txtCallerIdStatus.Text = $"Phones connect to http://{address}:{host.Port}. The phone must be on the same Wi-Fi as this PC."
                    + (seen != null ? $"\nLast heard from {(device.Length > 0 ? device : "a phone")} at {seen:HH:mm}." : "\nNo phone has connected since PelbeVan started.")
                    + (CallerIdHelper.FindApk() == null ? "\nThe app isn't deployed on this PC, so the page can't offer the download. Copy PelbeVanCallerId.apk into the CallerIdApp folder beside PelbeVan.exe." : "");
            }
        }

        /// <summary>
        /// Only checks that the text is an integer; any range check is left to ChangePort.
        /// GenerateQR rewrites the status text, so a failure from ChangePort is put in front
        /// afterwards to stay visible.
        /// </summary>
        void btnCallerIdPort_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(txtCallerIdPort.Text?.Trim(), out int port))
            {
                txtCallerIdStatus.Text = "Enter a port number, e.g. 8480.";
                return;
            }
            string failure = CallerIdHelper.ChangePort(port);
            GenerateQR();
            if (failure != null)
            {
                txtCallerIdStatus.Text = failure + "\n" + txtCallerIdStatus.Text;
            }
        }

        /// <summary>
        /// Asks first, since every paired phone stops until it rescans; then regenerates the key
        /// and redraws the pairing QR.
        /// </summary>
        async void btnCallerIdNewKey_Click(object sender, RoutedEventArgs e)
        {
            if (await MessageBox1.ShowMD(
                "Every phone paired with this PC will stop sending calls until it scans the new QR.\n\n"
                + "Make a new pairing key?", "Caller ID", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
            {
                return;
            }
            CallerIdHelper.RegenerateKey();
            GenerateQR();
        }

        /// <summary>
        /// Fixed sample values go straight to the notifier; no phone or network is involved.
        /// </summary>
        void btnCallerIdTest_Click(object sender, RoutedEventArgs e)
        {
            // Shows a sample incoming call popup.
            CallerIdNotifierVM.Show(new CallerIdEvent
            {
                Type = "call",
                State = "ringing",
                Number = "+91 90000 12345",
                ContactName = "Test caller",
                Device = "Test",
            });
        }

        #endregion

        #region PWA hosting

        /// <summary>
        /// Uses the text after the first hyphen of the tag as the host key. A tag without a hyphen,
        /// such as "callerid" or "certsetup", gives null.
        /// </summary>
        PwaHostServer SelectedPwaHost
        {
            get
            {
                string tag = QrMethodTag;
                int sep = tag.IndexOf('-');
                return sep >= 0 ? PwaHostServer.ByKey(tag.Substring(sep + 1)) : null;
            }
        }

        (CheckBox host, TextBox port, CheckBox autoStart, TextBlock status, Wpf.Ui.Controls.Button folder, TextBox folderPath)? RowFor(PwaHostServer host) =>
            host == PwaHostServer.Restaurant ? (chkHostRestaurant, txtRestaurantPort, chkRestaurantAutoStart, txtRestaurantStatus, btnRestaurantFolder, txtRestaurantFolderPath) :
            host == PwaHostServer.Jobcards ? (chkHostJobcards, txtJobcardsPort, chkJobcardsAutoStart, txtJobcardsStatus, btnJobcardsFolder, txtJobcardsFolderPath) :
            host == PwaHostServer.StockAudit ? (chkHostStockAudit, txtStockAuditPort, chkStockAuditAutoStart, txtStockAuditStatus, btnStockAuditFolder, txtStockAuditFolderPath) :
            host == PwaHostServer.Kiosk ? (chkHostKiosk, txtKioskPort, chkKioskAutoStart, txtKioskStatus, btnKioskFolder, txtKioskFolderPath) :
            host == PwaHostServer.Trip ? (chkHostTrip, txtTripPort, chkTripAutoStart, txtTripStatus, btnTripFolder, txtTripFolderPath) :
            ((CheckBox, TextBox, CheckBox, TextBlock, Wpf.Ui.Controls.Button, TextBox)?)null;

        (RadioButton tab, System.Windows.Shapes.Ellipse dot, FrameworkElement content)? TabFor(PwaHostServer host) =>
            host == PwaHostServer.Restaurant ? (tabRestaurant, dotRestaurant, pnlRestaurantHost) :
            host == PwaHostServer.Jobcards ? (tabJobcards, dotJobcards, pnlJobcardsHost) :
            host == PwaHostServer.StockAudit ? (tabStockAudit, dotStockAudit, pnlStockAuditHost) :
            host == PwaHostServer.Kiosk ? (tabKiosk, dotKiosk, pnlKioskHost) :
            host == PwaHostServer.Trip ? (tabDrivers, dotDrivers, pnlDriversHost) :
            ((RadioButton, System.Windows.Shapes.Ellipse, FrameworkElement)?)null;

        /// <summary>
        /// The sender's Tag names the app. Only that app's content panel is made visible. Opening
        /// the Drivers tab also starts loading the driver link settings; that task is not awaited,
        /// and its errors are logged inside it.
        /// </summary>
        void tabPwa_Checked(object sender, RoutedEventArgs e)
        {
            PwaHostServer shown = HostOf(sender);
            if (shown == PwaHostServer.Trip)
            {
                _ = LoadDriverLinkSettingsAsync();
            }
            foreach (PwaHostServer host in PwaHostServer.All)
            {
                var tab = TabFor(host);
                if (tab != null)
                {
                    tab.Value.content.Visibility = host == shown ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            // Clicking a tab also switches the QR method to that app when it is hosted.
            // Skipped while SelectPwaTab moves the selection from code.
            if (!_selectingTabFromCode && shown != null)
            {
                // Only switches to the app's entry when it is visible, meaning the app is hosted,
                // and not already selected. Without the flag check above, RefreshPwaTabs choosing
                // a default tab would also change the cashier's QR method.
                ComboBoxItem item = BadgeItemFor(shown);
                if (item != null && item.Visibility == Visibility.Visible && cmbQrMethod.SelectedItem != item)
                {
                    cmbQrMethod.SelectedItem = item;
                }
            }
        }

        /// <summary>Brings an app's tab to the front without switching the QR method.</summary>
        void SelectPwaTab(PwaHostServer host)
        {
            // The flag is reset in finally, so an exception in the Checked handler can't leave tab
            // clicks permanently unable to switch the QR method. A tab that is already checked
            // raises no Checked event.
            var tab = TabFor(host);
            if (tab == null)
            {
                return;
            }
            _selectingTabFromCode = true;
            try
            {
                tab.Value.tab.IsChecked = true;
            }
            finally
            {
                _selectingTabFromCode = false;
            }
        }

        /// <summary>
        /// The page drivers open on their phones, served by this PC.
        /// </summary>
        string TripAppUrl(PwaHostServer host)
        {
            // Always plain http, ending in "/driver/", whatever the HTTPS setting.
            return "http://" + PwaHostAddress() + ":" + host.Port + "/driver/";
        }

        /// <summary>
        /// Shows the selected app's address and the button that opens it in the browser.
        /// </summary>
        void RefreshQrBrowse()
        {
            // The staff picker is hidden for the trip app. The address panel is hidden when no app
            // is selected. The Browse button works only while the app is hosted; otherwise the
            // text says to tick Serve.
            if (!_controlsCreated)
            {
                return;
            }
            PwaHostServer shown = SelectedPwaHost;
            if (cmbAgent != null)
            {
                // The trip app signs drivers in on its own page, so it needs no staff pick.
                cmbAgent.Visibility = shown == PwaHostServer.Trip
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
            if (shown == null)
            {
                pnlQrBrowse.Visibility = Visibility.Collapsed;
                return;
            }
            pnlQrBrowse.Visibility = Visibility.Visible;
            btnQrBrowse.IsEnabled = shown.IsHostingPwa;
            txtQrUrl.Text = shown.IsHostingPwa
                ? shown.DisplayName + " · " + (shown == PwaHostServer.Trip
                    ? TripAppUrl(shown)
                    : $"{PwaScheme}://{PwaHostAddress()}:{shown.Port}/")
                : shown.DisplayName + " is not being served — tick Serve on its tab.";
        }

        /// <summary>
        /// Opens the address in the default browser through the shell. The trip app opens its
        /// driver page. Other apps open their root, with the same badge-token login the QR encodes
        /// when a staff member is picked. Launch errors are shown, not thrown.
        /// </summary>
        void btnPwaBrowse_Click(object sender, RoutedEventArgs e)
        {
            PwaHostServer shown = SelectedPwaHost;
            if (shown == null || !shown.IsHostingPwa)
            {
                return;
            }
            if (shown == PwaHostServer.Trip)
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = TripAppUrl(shown), UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    ZendeRix.cs.MessageBox2.GetService().ShowE(ex.Message);
                }
                return;
            }
            string where = $"{PwaScheme}://{PwaHostAddress()}:{shown.Port}/";
            if (cmbAgent.SelectedValue != null)
            {
                where += "login?qr=" + ZendeRixHelper.GenerateStaffBadgeToken(cmbAgent.SelectedValue.ToString());
            }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = where, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        /// <summary>
        /// Dots turn green for hosted apps and gray otherwise. Tooltips copy the row status text,
        /// so rows must be refreshed before this runs, as RefreshPwaHostStatus does.
        /// </summary>
        void RefreshPwaTabs()
        {
            SolidColorBrush green = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            foreach (PwaHostServer host in PwaHostServer.All)
            {
                var tab = TabFor(host);
                if (tab != null)
                {
                    tab.Value.dot.Fill = host.IsHostingPwa ? green : Brushes.Gray;
                    tab.Value.tab.ToolTip = RowFor(host)?.status.Text;
                }
            }
            // This can hide the Drivers tab, which RefreshQrMethodItems later reads to decide
            // whether the trip entry is offered.
            RefreshDriversTab();
            // When no tab is selected, bring the first hosted app's tab to the front.
            bool anyVisible = PwaHostServer.All.Any(h => TabFor(h) is var t && t != null && t.Value.tab.IsChecked == true);
            if (!anyVisible)
            {
                SelectPwaTab(PwaHostServer.All.FirstOrDefault(h => h.IsHostingPwa && TabFor(h) is var t && t != null && t.Value.tab.Visibility == Visibility.Visible)
                    ?? PwaHostServer.All[0]);
            }
        }

        /// <summary>
        /// Drivers tab: whether drivers may log in, the links' own settings (address and
        /// lifetime) and the link a driver is sent to — hosted by this shop's PC, or an
        /// internet address used as-is.
        /// </summary>
        void RefreshDriversTab()
        {
            // The Drivers tab shows only when the runtime menu has an entry with id 10815 or
            // 10816; a missing runtime, menu or data list counts as not permitted.
            bool permitted = PelbevanPref._runtime?.Menu?.Data?.Any(m => m.id is 10815 or 10816) == true;
            tabDrivers.Visibility = permitted ? Visibility.Visible : Visibility.Collapsed;
            if (!permitted)
            {
                return;
            }
            PwaHostServer trip = PwaHostServer.Trip;
            // Links are served by the trip host if its listener runs, otherwise by the first
            // running listener of any app.
            PwaHostServer host = trip.IsRunning ? trip
                : PwaHostServer.All.FirstOrDefault(h => h.IsRunning);
            string internetBase = (txtDriverLinkBase?.Text ?? "").Trim();
            string appBase = (txtDriverAppUrl?.Text ?? "").Trim().TrimEnd('/');
            bool appFolder = PelbeVanTransportDriver.AppFolder() != null;
            // Three cases. If a driver app address is set, the note says which backend that app
            // talks to: the internet base if given, otherwise this PC, which needs HTTPS. If only
            // the TripPWA folder exists, drivers get that build. With neither, drivers get the
            // built-in page.
            txtDriverAppNote.Text = appBase.Length > 0
                ? "Drivers open the PelbeVan Trip app at " + appBase + "; it talks to "
                    + (internetBase.Length > 0 ? "the internet address above." : ZendeRix.Helper.PwaHttpsCertificate.IsConfigured
                        ? "this PC over HTTPS (each phone must trust PelbeVan's certificate: Phone setup QR below)." : "this PC — which needs HTTPS (Set up HTTPS below); until then leave this blank.")
                : appFolder
                    ? "Drivers get the PelbeVan Trip app from this PC (TripPWA build found)."
                    : "Drivers get PelbeVan's built-in page. Deploy the PelbeVan Trip build (TripPWA beside PelbeVan.exe) for the installable app.";
            // An internet base always wins. Without one and with no running listener, no link can
            // be sent. Otherwise links point at this PC's LAN address, labelled with the app's
            // name or as the pairing listener.
            txtDriversStatus.Text = internetBase.Length > 0
                ? "Links go to " + internetBase.TrimEnd('/') + " — drivers can open them from anywhere."
                : host == null
                    ? "No link can be sent yet: tick Serve above, or enter an internet address below."
                    : $"Links go to this PC: http://{PwaHostAddress()}:{host.Port}/driver ({(host.IsHostingPwa ? host.DisplayName : "pairing listener")}) — phones on the shop Wi-Fi only.";
            tabDrivers.ToolTip = txtDriversStatus.Text;
        }

        /// <summary>
        /// Hours of zero or less are shown as 72. Any failure is only written to the debug log, and
        /// the fields keep what they held before.
        /// </summary>
        async System.Threading.Tasks.Task LoadDriverLinkSettingsAsync()
        {
            try
            {
                TransportSettings settings = await PelbeVanTransport.LoadSettingsAsync("");
                txtDriverLinkBase.Text = settings.DriverLinkBase ?? "";
                txtDriverLinkHours.Text = (settings.DriverLinkHours > 0 ? settings.DriverLinkHours : 72).ToString();
                txtDriverAppUrl.Text = settings.DriverAppUrl ?? "";
                txtDriversSaved.Text = "";
                RefreshDriversTab();
            }
            catch (Exception ex)
            {
                ZendeRix.cs.MessageBox2.GetService().Debug(ex.Message, "AgentQR.DriverLinks");
            }
        }

        async void btnDriversSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PelbevanPref._accessLimit?.transport?.DenyVehicleEdit ?? false)
                {
                    ZendeRix.cs.MessageBox2.GetService().ShowE("You do not have permission to change transport settings.");
                    return;
                }
                string url = (txtDriverLinkBase.Text ?? "").Trim().TrimEnd('/');
                if (url.Length > 0 && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    ZendeRix.cs.MessageBox2.GetService().ShowE("Enter the full address, starting with https:// (for example https://yourshop.example.com/api/driver).");
                    return;
                }
                if (!int.TryParse((txtDriverLinkHours.Text ?? "").Trim(), out int hours) || hours < 1)
                {
                    ZendeRix.cs.MessageBox2.GetService().ShowE("Enter how many hours a link works (1 or more).");
                    return;
                }
                string appUrl = (txtDriverAppUrl.Text ?? "").Trim().TrimEnd('/');
                if (appUrl.Length > 0 && !appUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !appUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    ZendeRix.cs.MessageBox2.GetService().ShowE("Enter the driver app's full address, e.g. https://trip.example.");
                    return;
                }
                // Stored settings are loaded again right before saving, so only these three fields
                // change and every other stored setting is written back as loaded.
                TransportSettings settings = await PelbeVanTransport.LoadSettingsAsync("");
                settings.DriverLinkBase = url;
                settings.DriverLinkHours = hours;
                settings.DriverAppUrl = appUrl;
                // An empty string means saved. Any other text is shown, and the fields keep what
                // the cashier typed.
                string failure = await PelbeVanTransport.SaveSettingsAsync(settings, "");
                if (failure.Length > 0)
                {
                    ZendeRix.cs.MessageBox2.GetService().ShowE(failure);
                    return;
                }
                txtDriverLinkBase.Text = url;
                txtDriverAppUrl.Text = appUrl;
                txtDriversSaved.Text = "Saved";
                RefreshDriversTab();
            }
            catch (Exception ex)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        void cmbQrMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyQrMethod();
        }

        /// <summary>
        /// Everything here is driven by the current method and the host objects. The token text
        /// shows in every mode except the mobile app, and the Caller ID panel only in its own mode.
        /// The selected app's tab is brought forward. It ends with RefreshPwaHostStatus and
        /// GenerateQR.
        /// </summary>
        void ApplyQrMethod()
        {
            if (!_controlsCreated)
            {
                return;
            }
            bool pwa = IsPwaMode;
            bool callerId = IsCallerIdMode;
            txtBadgeToken.Visibility = pwa || callerId || IsCertSetupMode ? Visibility.Visible : Visibility.Collapsed;
            pnlCallerId.Visibility = callerId ? Visibility.Visible : Visibility.Collapsed;
            PwaHostServer selected = SelectedPwaHost;
            if (selected != null)
            {
                SelectPwaTab(selected);
            }
            RefreshQrBrowse();
            // The panel stays visible as the place to configure hosting from.
            pnlPwaHost.Visibility = Visibility.Visible;
            // While set, the host, auto-start and alert handlers ignore the IsChecked and Text
            // changes made below, so resyncing the rows never starts, stops or re-saves anything.
            _suppressAutoStartEvent = true;
            foreach (PwaHostServer host in PwaHostServer.All)
            {
                var row = RowFor(host);
                if (row != null)
                {
                    row.Value.host.IsChecked = host.IsHostingPwa;
                    // If a row is set to auto-start on port 8081 but is not hosting, its port box
                    // shows 8081.
                    row.Value.autoStart.IsChecked = host.IsAutoStartEnabled();
                    // A row set to auto-start but not hosting shows the port it will start on.
                    if (!host.IsHostingPwa && host.IsAutoStartEnabled())
                    {
                        // A row set to start with PelbeVan but not running shows the port it will
                        // start on, instead of the last typed value.
                        row.Value.port.Text = host.AutoStartPort().ToString();
                    }
                }
            }
            chkPwaAlerts.IsChecked = SettingsModel._PelbevanSet.PwaAlertsEnabled;
            // A stored value below 1 is shown as 5.
            txtPwaAlertSeconds.Text = (SettingsModel._PelbevanSet.PwaAlertSeconds < 1 ? 5 : SettingsModel._PelbevanSet.PwaAlertSeconds).ToString();
            _suppressAutoStartEvent = false;
            RefreshPwaHostStatus();
            GenerateQR();
        }

        /// <summary>A row's port field, or the host's default port when the field is blank or invalid.</summary>
        int ParsePwaPort(PwaHostServer host)
        {
            // "8080" gives 8080. Blank, non-numeric, 0 or 70000 give the host's DefaultPort, as
            // does a host with no row.
            var row = RowFor(host);
            return row != null && int.TryParse(row.Value.port.Text?.Trim(), out int port)
                && port >= 1 && port <= 65535 ? port : host.DefaultPort;
        }

        /// <summary>
        /// The Tag of the clicked control holds the host key; callers check the result for null.
        /// </summary>
        static PwaHostServer HostOf(object sender) =>
            PwaHostServer.ByKey((sender as FrameworkElement)?.Tag as string);

        /// <summary>
        /// Only saves the auto-start choice. The port is the live one while hosting, otherwise the
        /// row's parsed field. Hosting is not started or stopped here.
        /// </summary>
        void chkPwaAutoStart_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressAutoStartEvent)
            {
                return;
            }
            PwaHostServer host = HostOf(sender);
            if (host == null)
            {
                return;
            }

            host.SetAutoStart(sender is CheckBox box && box.IsChecked == true,
                host.IsHostingPwa ? host.Port : ParsePwaPort(host));
        }

        /// <summary>
        /// Needs Window_Loaded to have finished (_uiReady) and no programmatic update running. It
        /// updates the settings model and the API server's flag, starts or stops the notifier, then
        /// saves.
        /// </summary>
        void chkPwaAlerts_Changed(object sender, RoutedEventArgs e)
        {
            if (!_uiReady || _suppressAutoStartEvent)
            {
                return;
            }
            bool enabled = chkPwaAlerts.IsChecked == true;
            SettingsModel._PelbevanSet.PwaAlertsEnabled = enabled;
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

        /// <summary>
        /// Only whole numbers from 1 to 120 are stored. Anything else, including a half-typed
        /// value, is ignored silently and the model keeps its last value.
        /// </summary>
        void txtPwaAlertSeconds_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_uiReady || _suppressAutoStartEvent)
            {
                return;
            }
            if (!int.TryParse(txtPwaAlertSeconds.Text?.Trim(), out int seconds) || seconds < 1 || seconds > 120)
            {
                return;
            }
            SettingsModel._PelbevanSet.PwaAlertSeconds = seconds;
            SaveSettings();
        }

        /// <summary>
        /// Runs without being awaited by callers. Any exception is swallowed, so a failed save
        /// leaves only the in-memory change.
        /// </summary>
        async void SaveSettings()
        {
            try
            {
                IPelbeVanSettingsHelper settingsHelper = PelbeVanSettingsHelper2.GetService();
                await settingsHelper.SaveGeneralSettings(SettingsModel._PelbevanSet);
            }
            catch { }
        }


        /// <summary>
        /// Ticking Serve needs a build folder and a successful Start; if either fails, the row
        /// explains why and is unticked again. Unticking stops the host and then calls
        /// TryAutoStartApiOnly. Either way, an enabled auto-start is re-saved with the current
        /// port, and then the statuses refresh.
        /// </summary>
        void chkHostPwa_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressAutoStartEvent)
            {
                return;
            }
            PwaHostServer host = HostOf(sender);
            var row = RowFor(host);
            // A sender without a known host key has no row.
            if (host == null || row == null)
            {
                return;
            }

            if (row.Value.host.IsChecked == true)
            {
                string dist = host.FindDistFolder();
                if (dist == null)
                {
                    // Only used for the deploy hint; any host not named here falls through to the
                    // Restaurant folder name.
                    string service = host == PwaHostServer.Jobcards ? "PelbeVan_Jobcards_PWA" :
                        host == PwaHostServer.StockAudit ? "PelbeVan_StockAudit_PWA" :
                        host == PwaHostServer.Kiosk ? "PelbeVan_Kiosk_PWA" :
                        host == PwaHostServer.Trip ? "PelbeVan_Trip_PWA" : "PelbeVan_Restaurant_PWA";
                    row.Value.status.Text = host.DisplayName + " build not found — deploy it beside the application (run deploy-to-pelbevan.ps1 in Micro_Services\\" + service + ").";
                    UncheckHostRow(row.Value.host);
                    return;
                }
                int port = ParsePwaPort(host);
                // Written back so a blank or invalid entry shows the port that was really used.
                row.Value.port.Text = port.ToString();
                if (!host.Start(port, dist))
                {
                    row.Value.status.Text = "Could not start hosting " + host.DisplayName + ": " + host.LastError;
                    UncheckHostRow(row.Value.host);
                    return;
                }
            }
            else
            {
                host.Stop();
                PwaHostServer.TryAutoStartApiOnly();
            }
            // Keeps the stored auto-start port equal to the port just started.
            if (host.IsAutoStartEnabled())
            {
                host.SetAutoStart(true, host.IsHostingPwa ? host.Port : ParsePwaPort(host));
            }
            RefreshPwaHostStatus();

            // Turning a host on is also an explicit choice: switch the QR method to that app so the
            // cashier doesn't have to. Turning one off leaves the method alone (nothing to serve).
            if (host.IsHostingPwa)
            {
                // RefreshPwaHostStatus has just made this entry visible through
                // RefreshQrMethodItems, so selecting it here sticks. Changing the selection runs
                // ApplyQrMethod.
                ComboBoxItem item = BadgeItemFor(host);
                if (item != null)
                {
                    cmbQrMethod.SelectedItem = item;
                }
            }

            GenerateQR();
        }

        /// <summary>Backs a host row out of the on state without re-entering its Checked handler.</summary>
        void UncheckHostRow(CheckBox box)
        {
            // The flag stops the Unchecked event from running Stop and TryAutoStartApiOnly for a
            // host that never started. The port field is then unlocked again.
            _suppressAutoStartEvent = true;
            box.IsChecked = false;
            _suppressAutoStartEvent = false;
            RefreshHostRowEnabled();
        }

        /// <summary>Shows the port/folder/address/status of every host switch, and the shared firewall hint.</summary>
        void RefreshPwaHostStatus()
        {
            // The LAN address is looked up once for all rows. Each hosted row shows its live port
            // and URL, and any folder note is appended after " · ". The refreshes below follow a
            // fixed order: tabs copy the row statuses, and the method items read the Drivers tab
            // visibility that RefreshPwaTabs sets.
            string address = PwaHostAddress();
            bool anyHosted = false;
            foreach (PwaHostServer host in PwaHostServer.All)
            {
                var row = RowFor(host);
                if (row.HasValue)
                {
                    if (host.IsHostingPwa)
                    {
                        anyHosted = true;
                        row.Value.port.Text = host.Port.ToString();
                        row.Value.status.Text = host == PwaHostServer.Trip
                            ? TripAppUrl(host)
                            : $"{PwaScheme}://{address}:{host.Port}/";
                    }
                    else
                    {
                        row.Value.status.Text = "Not hosted";
                    }
                    string folderNote = ShowPwaFolder(host, row.Value.folder, row.Value.folderPath);
                    if (folderNote.Length > 0)
                    {
                        row.Value.status.Text += " · " + folderNote;
                    }
                    row.Value.status.ToolTip = row.Value.folderPath.ToolTip;
                }
            }
            txtPwaFirewallHint.Visibility = anyHosted ? Visibility.Visible : Visibility.Collapsed;
            RefreshPwaTabs();
            RefreshQrBrowse();
            RefreshHostRowEnabled();
            RefreshQrMethodItems();
            RefreshHttpsStatus();
        }

        /// <summary>
        /// Each host has a folder to copy its build into; the row's button opens it, or creates it first.
        /// </summary>
        static string ShowPwaFolder(PwaHostServer host, Wpf.Ui.Controls.Button button, TextBox pathBox)
        {
            // A build is present when the deployed folder holds index.html. A developer build is
            // in use when the path served, or the one FindDistFolder would serve, is a different
            // folder. The comparison uses full paths, ignoring case and a trailing backslash, so
            // "C:\App\Dist\" and "c:\app\dist" count as the same folder.
            string folder = host.DeployedFolderPath;
            bool exists = Directory.Exists(folder);
            bool hasBuild = File.Exists(Path.Combine(folder, "index.html"));
            string serving = host.IsHostingPwa ? host.RootPath : host.FindDistFolder();
            bool serveDevBuild = serving != null
                && !string.Equals(Path.GetFullPath(serving).TrimEnd('\\'), Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

            pathBox.Text = folder;
            // btnPwaFolder_Click reads the folder back from this Tag.
            button.Tag = folder;
            button.Content = exists ? "Open" : "Create folder";
            button.Icon = new Wpf.Ui.Controls.SymbolIcon(exists ? Wpf.Ui.Controls.SymbolRegular.FolderOpen24 : Wpf.Ui.Controls.SymbolRegular.FolderAdd24, 14);
            button.ToolTip = exists ? "Open this folder in Explorer" : "Create this folder and open it, ready to copy the build in";
            pathBox.ToolTip = serveDevBuild
                ? $"Place the {host.DisplayName} build here:\n{folder}\n\nServing a developer build meanwhile:\n{serving}"
                : "Place the " + host.DisplayName + " build here:\n" + folder;

            // Returns an empty note when a build is in place; otherwise the note says whether a
            // developer build stands in and whether the folder still has to be created.
            if (hasBuild)
            {
                return "";
            }
            if (serveDevBuild)
            {
                return exists ? "folder empty — using the developer build" : "using the developer build";
            }
            return exists ? "folder empty — copy the build here" : "no build yet — create the folder and copy the build in";
        }

        /// <summary>
        /// Creates the folder when missing; access and I/O errors are shown with an administrator
        /// hint and stop here. After creating it, the rows refresh so the button reads "Open". The
        /// path is quoted for Explorer so spaces in it survive.
        /// </summary>
        void btnPwaFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder = (sender as FrameworkElement)?.Tag as string;
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                {
                    ZendeRix.cs.MessageBox2.GetService().ShowE(
                        $"Windows did not allow creating\n{folder}\n\n{ex.Message}\n\n" +
                        "Create the folder yourself (as administrator), or run PelbeVan as administrator once and try again.");
                    return;
                }
                // Pick up the new folder in the row's button and status.
                RefreshPwaHostStatus();
            }
            string createdFolder = folder;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + createdFolder + "\"", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        /// <summary>Shows the url/qr method entries only for apps really hosting PWAs right now.</summary>
        void RefreshQrMethodItems()
        {
            // Badge entries show only for apps hosting right now. The trip entry also needs the
            // Drivers tab to be visible. If the current pick was just hidden, the first visible
            // entry is selected, which runs ApplyQrMethod.
            if (!_controlsCreated)
            {
                return;
            }
            itmBadgeRestaurant.Visibility = PwaHostServer.Restaurant.IsHostingPwa ? Visibility.Visible : Visibility.Collapsed;
            itmBadgeJobcards.Visibility = PwaHostServer.Jobcards.IsHostingPwa ? Visibility.Visible : Visibility.Collapsed;
            itmBadgeStockAudit.Visibility = PwaHostServer.StockAudit.IsHostingPwa ? Visibility.Visible : Visibility.Collapsed;
            itmBadgeKiosk.Visibility = PwaHostServer.Kiosk.IsHostingPwa ? Visibility.Visible : Visibility.Collapsed;
            itmBadgeTrip.Visibility = PwaHostServer.Trip.IsHostingPwa && tabDrivers.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;

            // Keep the current pick while it is still shown; only fall back when it was just hidden.
            if (cmbQrMethod.SelectedItem is ComboBoxItem current && current.Visibility == Visibility.Visible)
            {
                return;
            }
            // The "PelbeVan mobile app" entry is never collapsed, so this fallback always finds an
            // item.
            cmbQrMethod.SelectedItem = cmbQrMethod.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Visibility == Visibility.Visible);
        }

        /// <summary>The badge QR method entry that serves a host's app.</summary>
        ComboBoxItem BadgeItemFor(PwaHostServer host) =>
            host == PwaHostServer.Restaurant ? itmBadgeRestaurant :
            host == PwaHostServer.Jobcards ? itmBadgeJobcards :
            host == PwaHostServer.StockAudit ? itmBadgeStockAudit :
            host == PwaHostServer.Kiosk ? itmBadgeKiosk :
            host == PwaHostServer.Trip ? itmBadgeTrip :
            null;

        /// <summary>
        /// Port fields lock while their app is hosted and free up again once stopped.
        /// </summary>
        void RefreshHostRowEnabled()
        {
            // A hosted app's port can't be edited; stopping it frees the field again.
            foreach (PwaHostServer host in PwaHostServer.All)
            {
                var row = RowFor(host);
                if (row.HasValue)
                {
                    row.Value.port.IsEnabled = !host.IsHostingPwa;
                }
            }
        }
        #endregion

        /// <summary>
        /// Not awaited by Window_Loaded, so the staff list may fill after the first QR is drawn;
        /// until then badge QRs stay blank.
        /// </summary>
        public async void LoadAgentCombobox()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            cmbAgent.ItemsSource = PelbevanPref._hrmModel.pelbevanMobStaff;
        }

        /// <summary>
        /// Stops the timer only when mobile ordering is on; any exception goes to the console and
        /// closing continues.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (SettingsModel._PelbevanSet.MobileOrder)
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
        /// <summary>
        /// SetIPAddress runs before ApplyQrMethod, so PwaHostAddress already has a server selection
        /// when the first URLs are built. The alert controls are filled under the suppression flag,
        /// and _uiReady is raised only afterwards, so their handlers don't save the values they
        /// were just given.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadAgentCombobox();
            PelbevanMobAppStatus();
            SetIPAddress();

            _suppressAutoStartEvent = true;
            chkPwaAlerts.IsChecked = SettingsModel._PelbevanSet.PwaAlertsEnabled;
            txtPwaAlertSeconds.Text = (SettingsModel._PelbevanSet.PwaAlertSeconds < 1 ? 5 : SettingsModel._PelbevanSet.PwaAlertSeconds).ToString();
            _suppressAutoStartEvent = false;
            _uiReady = true;

            ApplyQrMethod();

            // Follow the hosting window's size to switch between one and two columns.
            _host = Window.GetWindow(this);
            if (_host != null)
            {
                _host.SizeChanged += Host_SizeChanged;
            }
            ApplyResponsiveLayout();
        }

        private void Host_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Fits the panel to the hosting window: both columns side by side when there is room,
        /// otherwise one column with the settings below the QR code. The height is capped to the window.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            // The chrome allowance is subtracted first. A 1000×800 window leaves 910×670: that is
            // side by side, width min(860, 910) = 860 and MaxHeight 670. A 700-wide window leaves
            // 610, below the 780 threshold, so it stacks at width max(330, min(470, 610)) = 470. A
            // 300-wide window gives 330. A 400-high window leaves 270, raised to 360.
            const double designWidth = 860;
            const double minWidth = 330;
            const double minHeight = 360;
            // Room taken by the window's own frame and margins.
            const double horizontalChrome = 90;
            const double verticalChrome = 130;
            const double stackThreshold = 780;

            double windowWidth = _host?.ActualWidth ?? SystemParameters.WorkArea.Width;
            double windowHeight = _host?.ActualHeight ?? SystemParameters.WorkArea.Height;
            windowWidth -= horizontalChrome;
            windowHeight -= verticalChrome;

            bool stacked = windowWidth < stackThreshold;
            if (!stacked)
            {
                double w = Math.Min(designWidth, windowWidth);
                colRight.Width = new GridLength(1, GridUnitType.Star);
                Grid.SetColumn(pnlRight, 1);
                Grid.SetRow(pnlRight, 0);
                root.Width = w;
            }
            else
            {
                colRight.Width = new GridLength(0);
                Grid.SetColumn(pnlRight, 0);
                Grid.SetRow(pnlRight, 1);
                root.Width = Math.Max(minWidth, Math.Min(470, windowWidth));
            }

            root.MaxHeight = Math.Max(minHeight, windowHeight);
        }

        /// <summary>
        /// Closes whichever window hosts the control, if any.
        /// </summary>
        private void CloseTheWindow()
        {
            Window currentWindow = Window.GetWindow(this);
            currentWindow?.Close();
        }

        /// <summary>
        /// In web and Caller ID modes the chosen address appears in every row status and URL, so
        /// all of them are refreshed before the QR is redrawn.
        /// </summary>
        private void cmbServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_controlsCreated && (IsPwaMode || IsCallerIdMode))
            {
                RefreshPwaHostStatus();
            }
            GenerateQR();
        }
    }
}
