using System.Linq;
using System.Windows;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.ViewModel.HRM
{
    /// <summary>
    /// The biometric (ESSL / ZK) attendance device settings opened from the staff presents screen:
    /// whether the device integration is on (an enabled MSet.essl entry, read as essl_enable), the
    /// device address(es) BiometricHelper talks to (MSet.hrm_zk_device) and the log clearing.
    /// Save writes the general settings.
    /// </summary>
    public partial class Settings : Window
    {
        public Settings()
        {
            InitializeComponent();
            DataContext = SettingsModel._PelbevanSet;
            chkEnable.IsChecked = SettingsModel._PelbevanSet.essl_enable;
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            BiometricHelper.TESTDEVICES();
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var m = SettingsModel._PelbevanSet;
            m.hrm_zk_device = (txtDevice.Text ?? "").Trim();
            if (chkEnable.IsChecked == true)
            {
                // Turning on: the first device entry is enabled, one is added when there is none.
                if (!m.essl.Any())
                    m.essl.Add(new SettingsModel.EsslModel());
                m.essl.First().enable = true;
            }
            else
            {
                foreach (var device in m.essl)
                    device.enable = false;
            }
            await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(m);
            Close();
        }
    }
}
