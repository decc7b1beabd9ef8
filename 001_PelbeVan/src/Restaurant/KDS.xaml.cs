using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using PelbeVan.Dialogs.Sales;
using ZendeRix.cs;
using ZendeRix.VM.Sales;

namespace PelbeVan.Restaurant
{
    /// <summary>
    /// The kitchen display: the open restaurant orders and their lines as cards (KdsVM), each
    /// with its kitchen status (Status opens UCOrderChange). It reloads when an order is saved
    /// and every 30 seconds, so orders taken on other counters show too.
    /// </summary>
    public partial class KDS : Window
    {
        private readonly KdsVM _vm = new KdsVM();
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };

        public KDS()
        {
            InitializeComponent();
            _vm.UiInvoke = a => Dispatcher.BeginInvoke(a);
            DataContext = _vm;
            _timer.Tick += async (_, _) => await _vm.LoadAsync();
            Loaded += async (_, _) => { await _vm.LoadAsync(); _timer.Start(); };
            Closed += (_, _) => { _timer.Stop(); _vm.Dispose(); };
        }

        /// <summary>Opens the status dialog of the card's order; the board reloads once it closes.</summary>
        private async void Status_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not KdsOrder order) return;
            using var cts = new CancellationTokenSource();
            await MessageBox2.GetService().CustomDialog(new UCOrderChange(order.Order, cts), this);
            await _vm.LoadAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
