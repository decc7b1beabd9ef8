/*
 * Collects the user name and password, hands them to the shared login view model and, once it
 * accepts, makes the user pick an outlet when more than one is offered before App opens the shell.
 * Enter in the password box runs the same path as the Login button.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;

namespace PelbeVan.Start
{
    /// <summary>
    /// The login: LoginVM checks the credentials, runs the schema update and the licence check and
    /// refuses what they refuse; then the outlet is chosen and the shell opens.
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly LoginVM _vm;

        public LoginWindow()
        {
            InitializeComponent();
            // The view model is the LoginStatic instance rather than one made here.
            _vm = LoginStatic._vmLogin;
            DataContext = _vm;
            Loaded += (_, _) => txtUser.Focus();
        }

        private void Password_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) Login_Click(sender, e);
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // The password box is not bound, so its text is copied into the view model and the box
            // is cleared before the login runs; a refused login leaves it empty for retyping.
            _vm.Password = txtPassword.Password;
            txtPassword.Clear();
            if (!await _vm.LoginAsync())
                return;

            var login = PelbeVanNonRefHelper._loginData;
            if (_vm.Outlets.Count > 1)
            {
                var chosen = await Dialogs.OutletPickerDialog.ShowAsync(_vm.Outlets, login.branchId);
                // A dismissed picker (null) or a refused branch change stops here with a status,
                // so the shell does not open without an outlet.
                if (chosen == null || !await LoginVM.ChooseBranchAsync(login.userId, chosen))
                {
                    _vm.StatusTxt = "Choose an outlet to go on";
                    return;
                }
            }
            App.OpenShell(this);
        }

        private void Setup_Click(object sender, RoutedEventArgs e)
        {
            var setup = new SetupWindow { Owner = this };
            setup.ShowDialog();
        }
    }
}
