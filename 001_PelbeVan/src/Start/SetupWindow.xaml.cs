/*
 * Runs a first-run database setup. Test reaches the server with the typed host, port, user and
 * password and fills the database list. Create makes a new database and reports table progress.
 * Save checks the chosen database, loads the schema when it is empty, and stores the connection as
 * the first saved entry before closing with success. Each step reads the boxes afresh through the
 * trimmed properties, so none depends on an earlier step having run.
 */
using System;
using System.Linq;
using System.Windows;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.Start
{
    /// <summary>
    /// First-run database setup over SetupWizardHelper: test the server, pick or create the
    /// database (with the base schema), and write the database settings file.
    /// </summary>
    public partial class SetupWindow : Window
    {
        public SetupWindow()
        {
            InitializeComponent();
            // The form is prefilled from MysqlTemp only when that entry has a host; otherwise the
            // boxes keep their XAML defaults.
            var current = SettingsModel._mySql?.MysqlTemp;
            if (current != null && !string.IsNullOrEmpty(current.Host))
            {
                txtHost.Text = current.Host;
                txtPort.Text = current.Port;
                txtUser.Text = current.Username;
                txtPassword.Password = current.Password;
                cmbDatabase.Text = current.DataBase;
            }
        }

        private string Host => txtHost.Text.Trim();
        /// <summary>
        /// An empty port falls back to 3306, the usual MySQL port.
        /// </summary>
        private string Port => string.IsNullOrWhiteSpace(txtPort.Text) ? "3306" : txtPort.Text.Trim();
        private string User => txtUser.Text.Trim();
        private string Database => cmbDatabase.Text.Trim();

        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            txtStatus.Text = "Connecting...";
            // A null return means the server was reached; any other string is the error shown.
            string error = await SetupWizardHelper.TestServerConnectionAsync(Host, Port, User, txtPassword.Password);
            if (error != null)
            {
                txtStatus.Text = "Server not reached: " + error;
                return;
            }
            var names = await SetupWizardHelper.ListUserDatabasesAsync(Host, Port, User, txtPassword.Password);
            cmbDatabase.ItemsSource = names;
            txtStatus.Text = $"Connected. {names.Count} database(s) found.";
        }

        private async void Create_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Database))
            {
                txtStatus.Text = "Type the name of the new database.";
                return;
            }
            txtStatus.Text = "Creating " + Database + "...";
            // Progress goes through Dispatcher.BeginInvoke so the status can be set from whichever
            // thread reports it; for example, (3, 40, "items") shows "3/40 items".
            var (ok, message) = await SetupWizardHelper.CreateAndCloneDbAsync(Host, Port, User, txtPassword.Password, Database,
                (done, total, table) => Dispatcher.BeginInvoke(() => txtStatus.Text = $"{done}/{total} {table}"));
            txtStatus.Text = ok ? "Database created." : "Not created: " + message;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Database))
            {
                txtStatus.Text = "Pick a database.";
                return;
            }
            string error = await SetupWizardHelper.TestDatabaseConnectionAsync(Host, Port, User, txtPassword.Password, Database);
            if (error != null)
            {
                txtStatus.Text = "Database not reached: " + error;
                return;
            }
            var (ok, message) = await SetupWizardHelper.EnsureSchemaIfEmptyAsync(Host, Port, User, txtPassword.Password, Database);
            // A failure that carries no message does not stop the save; only a failure with a
            // message does.
            if (!ok && !string.IsNullOrEmpty(message))
            {
                txtStatus.Text = "Schema not loaded: " + message;
                return;
            }

            var settings = new MySqlSettings
            {
                Host = Host,
                Port = Port,
                Username = User,
                Password = txtPassword.Password,
                DataBase = Database,
                charset = "utf8mb4",
                AllowUserVariables = true,
            };
            var main = SettingsModel._mySql ?? new MySqlSettingsMain();
            // Any saved entry with the same host, port and database is removed first, and the new
            // one is inserted at position 0. The list keeps no duplicate of it, and it becomes the
            // first entry; MysqlTemp gets a shallow copy.
            main.Mysql.RemoveAll(m => m.Host == settings.Host && m.Port == settings.Port && m.DataBase == settings.DataBase);
            main.Mysql.Insert(0, settings);
            main.MysqlTemp = settings.ShallowCopy();
            SettingsModel._mySql = main;
            await PelbeVanSettingsHelper2.GetService().CreateDbConnectionFile();
            DialogResult = true;
        }
    }
}
