/*
 * Profile menu bound to PelbevanPref._runtime with lock and logout actions. Both hide the profile
 * panel first. Logout asks for confirmation, sets mainVM.LogoutBool, and then closes every other
 * window before the main window.
 */
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UC_ProfileButton.xaml
    /// </summary>
    public partial class UC_ProfileButton : UserControl
    {
        public UC_ProfileButton()
        {
            InitializeComponent();
            DataContext = PelbevanPref._runtime;
        }

        private void BtnLockScreen_Click(object sender, RoutedEventArgs e)
        {
            // Errors from hiding the profile panel are swallowed so the lock screen still appears.
            try { PelbevanPref._runtime.ProfileVisible = false; } catch { }
            PelbeVan.Utilities.LockScreen.ShowLock();
        }

        private async void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            try { PelbevanPref._runtime.ProfileVisible = false; } catch { }
            var confirm = await cs.MessageBox1.ShowMD(ZendeRixHelper.SwitchLanguage("Are you sure you want to logout?"),
                                        ZendeRixHelper.SwitchLanguage("Logout"),
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Question);
            // Any answer other than Yes cancels the logout.
            if (confirm != MessageBoxResult.Yes)
                return;
            
            // Set before any window is closed, so the flag is already true while the windows shut
            // down.
            PelbeVan.cs.MainStatic.mainVM.LogoutBool = true;

            var current = Application.Current.MainWindow;
            if (current == null)
                current = Window.GetWindow(this);

            // Targets are gathered into a list before closing starts. The main window, or this
            // control's own window when none is set, is left out and closed last.
            var windowsToClose = new System.Collections.Generic.List<Window>();
            foreach (Window w in Application.Current.Windows)
            {
                if (!ReferenceEquals(w, current))
                    windowsToClose.Add(w);
            }

            foreach (var w in windowsToClose)
            {
                // Each close is guarded on its own so one failing window does not stop the rest
                // from closing.
                try { w.Close(); } catch { }
            }

            try { current?.Close(); } catch { }
        }
    }
}
