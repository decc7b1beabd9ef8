/*
 * Panel for biometric attendance devices that binds to the shared HRM model and hands each button
 * to a BiometricHelper call: reload staff presence, open the door, sync device time, disconnect
 * all devices, or test them.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models;
using PelbeVan.cs;

namespace PelbeVan.ViewModel.HRM
{
    /// <summary>
    /// Interaction logic for UCStaffPresents.xaml
    /// </summary>
    public partial class UCStaffPresents : UserControl
    {
        public UCStaffPresents()
        {
            InitializeComponent();
            this.DataContext = PelbevanPref._hrmModel;
        }

        private void btnReloadStaff_Click(object sender, RoutedEventArgs e)
        {
            BiometricHelper.ReloadStaffPresents();
        }

        private void btnOpenDoor_Click(object sender, RoutedEventArgs e)
        {
            BiometricHelper.OpenOfficeDoor();
        }

        private void btnSyncTime_Click(object sender, RoutedEventArgs e)
        {
            BiometricHelper.SetDeviceTime();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            BiometricHelper.DisconnectAllDevices();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.CheckSettings();
        }
        /// <summary>
        /// The dialogBlock overlay is shown while the device setting is off and hidden while it is
        /// on. It is checked on load and again after the settings dialog closes.
        /// </summary>
        public void CheckSettings()
        {
            if (!SettingsModel._PelbevanSet.essl_enable)
            {
                this.dialogBlock.Visibility = Visibility.Visible;
            }
            else
            {
                this.dialogBlock.Visibility = Visibility.Collapsed;
            }
        }
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the Settings window closes, so the CheckSettings call after
            // it sees any change made there.
            new Settings()
            {
                Owner = PelbeVanMainHelper._main
            }.ShowDialog();
            this.CheckSettings();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            BiometricHelper.TESTDEVICES();
        }
    }
}
