using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZendeRix.cs;
using Wpf.Ui.Controls;

namespace PelbeVan.Dialogs
{
    /// <summary>
    /// Modal de aprobación del pairing: muestra el OTP y los datos del equipo que
    /// solicita el emparejamiento para que el technician lo apruebe o lo rechace.
    /// </summary>
    public partial class NodePairingApprovalDialog : System.Windows.Window
    {
        /// <summary>
        /// Approve stays disabled for this long after the window loads. The XAML starts it
        /// disabled, so it can't be clicked before the timer ticks.
        /// </summary>
        private static readonly TimeSpan ArmDelay = TimeSpan.FromSeconds(2);
        private readonly DispatcherTimer _armTimer;

        public NodePairingApprovalDialog(NodePairingHelper.PairRequest request, string otp)
        {
            InitializeComponent();

            // Blank values get placeholders. A null request shows "(unknown)" for every detail.
            OtpText.Text = string.IsNullOrWhiteSpace(otp) ? "------" : otp;
            MachineText.Text = string.IsNullOrWhiteSpace(request?.MachineName) ? "(unknown)" : request.MachineName;
            IpText.Text = string.IsNullOrWhiteSpace(request?.Ip) ? "(unknown)" : request.Ip;
            VersionText.Text = string.IsNullOrWhiteSpace(request?.AgentVersion) ? "(unknown)" : request.AgentVersion;

            // Protección contra click accidental mientras el OTP se está leyendo.
            _armTimer = new DispatcherTimer { Interval = ArmDelay };
            _armTimer.Tick += (_, _) =>
            {
                _armTimer.Stop();
                BtnApprove.IsEnabled = true;
            };
            // The timer starts on Loaded rather than in the constructor, so the delay counts from
            // when the dialog appears. Focus goes to Decline, so an early Enter or Space declines.
            Loaded += (_, _) =>
            {
                _armTimer.Start();
                BtnDecline.Focus();
            };
            // Stops a pending timer so Tick never runs after the window has closed.
            Closed += (_, _) => _armTimer.Stop();
        }

        private void Approve_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // WPF only allows setting DialogResult on a window opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void Decline_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cerrar el dialog sin elegir una opción es equivalente a decline.
            if (!DialogResult.HasValue) DialogResult = false;
            base.OnClosing(e);
        }
    }
}
