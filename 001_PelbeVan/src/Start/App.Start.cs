using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using PelbeVan.ViewModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Restaurant;
using ZendeRix.VM.Sales;

namespace PelbeVan
{
    /// <summary>
    /// The start: remote-agent hand-off, the services and hooks the shared core calls back into,
    /// settings and theme, database settings (setup window when missing or unreachable), login,
    /// shell, background services. Logout returns to the login; closing the shell ends the program.
    /// </summary>
    public partial class App : Application
    {
        private static readonly Stopwatch _startClock = Stopwatch.StartNew();
        private static readonly StringBuilder _warmup = new();

        private static void Mark(string step) => _warmup.AppendLine($"{_startClock.ElapsedMilliseconds,6} ms  {step}");

        async partial void Start(StartupEventArgs e)
        {
            // Relative paths (settings/..., print/...) are the program folder's.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            RegisterServices();
            RegisterHooks();
            Mark("services and hooks");

            if (e.Args.Contains(cs.RemoteAgentHandoff.Switch))
            {
                cs.RemoteAgentHandoff.RunAgent(this);
                return;
            }
            await cs.RemoteAgentHandoff.WaitForBackgroundAgentToYieldAsync();

            var settings = PelbeVanSettingsHelper2.GetService();
            settings.AllowMultiplePelbeVanInstances();
            settings.ReadGeneralSettingsFile();
            settings.SetTheme();
            settings.ApplyAppFontSize();
            ChangeLanguage(PelbeVan.Properties.Settings.Default.selectedlanguage);
            Mark("settings and theme");

            if (!await DatabaseReadyAsync())
            {
                var setup = new Start.SetupWindow();
                if (setup.ShowDialog() != true)
                {
                    ExitProgram();
                    return;
                }
            }
            Mark("database settings");
            ShowLogin();
        }

        /// <summary>
        /// Shows the screens in the language with this culture code (the language picker's choice, kept in the
        /// user settings): the shared texts (lang, ZendeRixHelper.SwitchLanguage) are looked up in it.
        /// </summary>
        public void ChangeLanguage(string code)
        {
            CultureInfo culture;
            try { culture = string.IsNullOrWhiteSpace(code) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(code); }
            catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }
            ZendeRix.Properties.language.lang.Culture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>The implementations the shared core reaches through its GetService() holders.</summary>
        private static void RegisterServices()
        {
            MessageBox2.SetService(new cs.MessageBoxModel());
            PelbeVanSettingsHelper2.SetService(new cs.PelbeVanSettingsHelper());
            PelbeVanHelper2.SetService(new cs.PelbeVanDesktopHelper());
            PelbeVanMainHelper2.SetService(new cs.PelbeVanMainHelper());
            PelbeVanInvoiceHelper2.SetService(new cs.PelbeVanInvoiceHelper());
            PelbeVanInventoryHelper2.SetService(new cs.PelbeVanInventoryHelper());
            PelbeVanFinanceHelper2.SetService(new cs.PelbeVanFinanceHelper());
            PelbevanCRMHelper2.SetService(new cs.PelbevanCRMHelper());
            PelbevanHRMHelper2.SetService(new cs.PelbevanHRMHelper());
            PelbeVanItemHelper2.SetService(new cs.PelbeVanItemDesktop());
            PelbeVanOnlineItemHelper2.SetService(new cs.PelbeVanOnlineItemDesktop());
            PrintBulid2.SetService(new cs.PrintBulidDesktop());
            TicketCloseDetails.SetService(new cs.TicketCloseDetailsService());
            PelbeVanReportsHelper2.SetService(new cs.PelbeVanReportsDesktop());
            ZendeRix.Helper.AesGcmCrypto.SetService(new cs.AesGcmService());
        }

        /// <summary>The static hooks through which the core reaches the UI thread and the open windows.</summary>
        private void RegisterHooks()
        {
            Action<Action> onUi = action =>
            {
                if (Dispatcher.CheckAccess()) action();
                else Dispatcher.BeginInvoke(action);
            };
            MenuList.UiThreadInvoke = onUi;
            UiThreadBridge.InvokeOnUiThread = onUi;
            PwaApiServer.ConnectionStringProvider = () => PelbeVanDb.strProvider;
            UpiSmsNotifierVM.OpenBillsProvider = () => Dispatcher.Invoke(cs.PelbeVanMainHelper.OpenBills);
            CallerIdNotifierVM.TakeOrderHandler = customerId =>
                Dispatcher.InvokeAsync(() => cs.PelbeVanMainHelper.TakeOrderForCustomer(customerId)).Task.Unwrap();
            PelbeVanMainHelper2.WarmupReport = () => _warmup.ToString();
        }

        /// <summary>The database settings file read and its database reachable.</summary>
        private static async Task<bool> DatabaseReadyAsync()
        {
            var main = await PelbeVanSettingsHelper2.GetService().ReadDBSettingsFile();
            SettingsModel._mySql = main;
            var db = main.MysqlTemp;
            if (db == null || string.IsNullOrWhiteSpace(db.Host) || string.IsNullOrWhiteSpace(db.DataBase))
                return false;
            return await SetupWizardHelper.TestDatabaseConnectionAsync(db.Host, db.Port, db.Username, db.Password, db.DataBase) == null;
        }

        private static void ShowLogin()
        {
            var login = new Start.LoginWindow();
            Current.MainWindow = login;
            login.Show();
        }

        /// <summary>After the login: the shell with the login's menu, then the background services.</summary>
        public static void OpenShell(Window loginWindow)
        {
            PelbevanPref._runtime.IsLoggedIn = true;
            var vm = new MainVM();
            cs.MainStatic.mainVM = vm;
            var shell = new Start.ShellWindow(vm);
            cs.PelbeVanMainHelper._main = shell;
            Current.MainWindow = shell;
            shell.Show();
            loginWindow?.Close();
            Mark("shell");
            StartBackgroundServices();
        }

        /// <summary>The background work the code has, each switched on by its own settings.</summary>
        private static void StartBackgroundServices()
        {
            cs.TaskNotificationPoller.Start();
            UpiSmsNotifierVM.Start();
            GalnorioSyncService.Start();
            GalnorioCreditPushService.Start();
            PelbeVanMainHelper2.OrderAutoPrintMob();
            PelbeVanMainHelper2.printNewCustomerPrint();
        }

        /// <summary>Logout: the session is reset and the login shows again.</summary>
        public static void ReturnToLogin()
        {
            cs.TaskNotificationPoller.Stop();
            SessionResetHelper.ResetForUserSwitch();
            cs.PelbeVanMainHelper.ResetPageVMs();
            cs.PelbeVanMainHelper._main = null;
            cs.MainStatic.mainVM = null;
            PelbevanPref._runtime.IsLoggedIn = false;
            Current.Dispatcher.BeginInvoke(ShowLogin);
        }

        /// <summary>Ends the program (and hands a remote session over to the background agent).</summary>
        public static void ExitProgram()
        {
            cs.RemoteAgentHandoff.LaunchAfterExit();
            Current.Shutdown();
        }
    }
}
