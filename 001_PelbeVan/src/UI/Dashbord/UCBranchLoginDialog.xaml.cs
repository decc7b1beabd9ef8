/*
 * Collects branch login credentials inside whatever window hosts it. The host builds the dialog
 * with optional prefilled values, shows the window, and after it closes reads Submitted and the
 * credential properties. Login closes the window only when both fields are non-empty; otherwise an
 * inline error is shown and the window stays open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;

namespace PelbeVan.UI.Dashbord
{
    public partial class UCBranchLoginDialog : UserControl
    {
        /// <summary>
        /// These values are set only when Login is pressed, so after Cancel they keep their empty
        /// defaults.
        /// </summary>
        public string Username { get; private set; } = "";
        public string Password { get; private set; } = "";
        public bool   RememberMe { get; private set; }
        /// <summary>
        /// The host checks this flag after the window closes; true means Login passed validation,
        /// and false means the user cancelled.
        /// </summary>
        public bool   Submitted  { get; private set; }

        public UCBranchLoginDialog(
            string branchTitle,
            string prefillUsername = "",
            string prefillPassword = "",
            bool   prefillRemember = true)
        {
            InitializeComponent();

            // Null arguments become empty strings so that the focus rule and validation below
            // never meet a null.
            BranchNameText.Text = branchTitle ?? "";
            UserBox.Text        = prefillUsername ?? "";
            PassBox.Password    = prefillPassword ?? "";
            RememberBox.IsChecked = prefillRemember;

            // Set focus to username (or password if already filled)
            Loaded += (_, __) =>
            {
                if (string.IsNullOrEmpty(UserBox.Text))
                    UserBox.Focus();
                else
                    PassBox.Focus();
            };

            // Allow Enter on text boxes to submit
            UserBox.KeyDown += (s, e) =>
            {
                // Enter on the username moves focus to the password rather than submitting.
                if (e.Key == System.Windows.Input.Key.Enter) PassBox.Focus();
            };
            PassBox.KeyDown += (s, e) =>
            {
                // Enter on the password runs the same checks as the Login button.
                if (e.Key == System.Windows.Input.Key.Enter) Login_Click(s, new RoutedEventArgs());
            };
        }

        public void ShowError(string message)
        {
            // Passing null or "" clears the error and hides it.
            ErrorText.Text       = message ?? "";
            ErrorText.Visibility = string.IsNullOrEmpty(message)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // Only the username is trimmed, so a username of only spaces fails the check while the
            // password is kept exactly as typed.
            Username   = UserBox.Text?.Trim() ?? "";
            Password   = PassBox.Password ?? "";
            RememberMe = RememberBox.IsChecked == true;

            if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
            {
                ShowError("Username and password are required.");
                return;
            }

            // The flag is set before the window closes so that it is already true when the host
            // reads it after the close.
            Submitted = true;
            // Close the parent card/window — find ancestor and close
            var window = Window.GetWindow(this);
            // If there is no host window, nothing closes, but Submitted remains true.
            window?.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Submitted = false;
            var window = Window.GetWindow(this);
            window?.Close();
        }
    }
}
