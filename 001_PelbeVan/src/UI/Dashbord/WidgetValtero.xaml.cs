/*
 * Valtero order tile bound to the shared settings. While Valtero is enabled, loading starts a loop
 * that checks orders and then waits the configured number of seconds. Unloading cancels that loop,
 * and the button navigates to the online orders menu entry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.cs;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for WidgetValtero.xaml
    /// </summary>
    public partial class WidgetValtero : UserControl
    {
        /// <summary>
        /// Non-null while a poll loop runs; it stops a second load from starting another loop.
        /// </summary>
        private CancellationTokenSource? _pollCts;

        public WidgetValtero()
        {
            InitializeComponent();
            DataContext = SettingsModel._PelbevanSet;
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // IsTextNumeric is true when the text has any character besides digits and dots, so
            // "a" is marked handled and blocked, while "7" or "." goes through.
            e.Handled = IsTextNumeric(e.Text);
        }

        private static bool IsTextNumeric(string str)
        {
            var reg = new Regex("[^0-9.]");
            return reg.IsMatch(str);
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (SettingsModel._PelbevanSet.ecom.valtero.valtero == false || _pollCts != null)
                return;

            _pollCts = new CancellationTokenSource();
            var token = _pollCts.Token;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    PelbeVanMainHelper.valteroCheckOrders();
                    // The interval is in seconds: 30 gives 30000 ms. Cancelling the token ends the
                    // wait with OperationCanceledException.
                    await Task.Delay(SettingsModel._PelbevanSet.ecom.valtero.jheelintervel * 1000, token);
                }
            }
            catch (OperationCanceledException)
            {
                // expected when widget is unloaded or re-loaded
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = null;
        }

        private void moveorderpage(object sender, RoutedEventArgs e)
        {
            var svc = PelbeVanMainHelper2.GetService();
            svc.Navigate(PelbevanPref._runtime.Menu.Data.FirstOrDefault(x => x.Uri == ZendeRix.Constants.MenuUri.OnlineOrders)!);
        }
    }
}
