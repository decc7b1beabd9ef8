/*
 * A modal lock window blocks the app until the signed-in user's PIN or password validates, or
 * until that user's own staff badge is read. ShowLock opens at most one instance and waits on it
 * as a dialog. Window_Closing cancels every close until a PIN check or the badge callback sets
 * _unlocked. TryUnlock disables the inputs, checks the entry through ValidateAsync, and after each
 * wrong entry waits a little longer before allowing another try.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.VisualBasic;
using Wpf.Ui.Controls;
using ZendeRix.Models;
using ZendeRix.cs;

namespace PelbeVan.Utilities
{
    public partial class LockScreen : Window
    {
        /// <summary>
        /// Static, so a second ShowLock call returns at once while a lock window is already up; the
        /// finally block clears it even if the dialog throws.
        /// </summary>
        static bool _isOpen;
        bool _unlocked;
        /// <summary>
        /// Never reset while the window lives, so the wait after each wrong PIN keeps growing up to
        /// its cap.
        /// </summary>
        int _failedAttempts;

        LockScreen()
        {
            InitializeComponent();
        }

        /// <summary>Blocks the whole app with the login-profile PIN until the correct PIN is typed.</summary>
        public static void ShowLock()
        {
            if (_isOpen) return;
            _isOpen = true;
            try
            {
                var w = new LockScreen();
                var owner = Application.Current.MainWindow;
                // Owner is set only when the main window is loaded, since WPF does not allow a
                // window that has never been shown as an owner.
                if (owner != null && owner.IsLoaded && owner != w) w.Owner = owner;
                // Blocks until the window closes, which Window_Closing allows only after an
                // unlock.
                w.ShowDialog();
            }
            finally { _isOpen = false; }
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var staff = PelbevanPref._runtime?.LoginData?.staff_name ?? "";
            txtUser.Text = string.IsNullOrWhiteSpace(staff) ? "Enter your PIN to continue" : $"Signed in as {staff}";
            Activate();
            pinBox.Focus();

            // The signed-in staff member's own badge unlocks it too.
            var badge = PelbeVan.cs.Cards.CardReaderHub.Capture(async read =>
            {
                // The badge must resolve to an unblocked staff record whose LoginId is non-empty
                // and equal to the current userId. The length check stops a match when both ids
                // are empty.
                var match = await PelbeVanCards.ResolveAsync(read.Raw, "");
                var me = PelbevanPref._runtime?.LoginData?.userId ?? "";
                if (match != null && !match.Blocked && match.Kind == "staff" && match.LoginId.Length > 0 && match.LoginId == me)
                {
                    _unlocked = true;
                    Close();
                }
                else
                    txtError.Text = "That card is not your badge.";
                return true;
            }, anyBurst: true);
            // Ends the badge capture when the window closes so the callback no longer touches a
            // closed window.
            Closed += (_, __) => badge.Dispose();
        }

        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The lock screen's whole job is to stay up until the PIN is right.
            if (!_unlocked) e.Cancel = true;
        }

        void PinBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) TryUnlock();
        }

        void BtnUnlock_Click(object sender, RoutedEventArgs e) => TryUnlock();

        async void TryUnlock()
        {
            // Blank input returns early, so it neither counts as a failure nor triggers a wait.
            var input = pinBox.Password?.Trim() ?? "";
            if (input.Length == 0)
                return;

            // Disabling both controls prevents a second attempt during validation and the back-off
            // wait.
            btnUnlock.IsEnabled = false;
            pinBox.IsEnabled = false;
            txtError.Text = "";
            try
            {
                if (await ValidateAsync(input))
                {
                    _unlocked = true;
                    Close();
                    return;
                }
                _failedAttempts++;
                // The first failure waits 1 s, the second 2 s, and the fifth and later ones 5 s
                // each.
                await System.Threading.Tasks.Task.Delay(Math.Min(_failedAttempts, 5) * 1000); // back off so the PIN can't be guessed by machine-gunning the button
                txtError.Text = "Wrong PIN — try again.";
            }
            catch (Exception ex)
            {
                // A thrown check skips both the failure count and the wait.
                txtError.Text = "Could not verify: " + ex.Message;
            }
            finally
            {
                // After a success the controls stay disabled while the window closes.
                if (!_unlocked)
                {
                    pinBox.IsEnabled = true;
                    btnUnlock.IsEnabled = true;
                    pinBox.Password = "";
                    pinBox.Focus();
                }
            }
        }

        /// <summary>
        /// Checks the entry against the current login's userId, which is empty when no login data
        /// exists.
        /// </summary>
        static System.Threading.Tasks.Task<bool> ValidateAsync(string input)
        {
            var id = PelbevanPref._runtime?.LoginData?.userId ?? "";
            return ZendeRix.cs.ZendeRixHelper.ValidateUserPinOrPassword(id, input);
        }
    }
}
