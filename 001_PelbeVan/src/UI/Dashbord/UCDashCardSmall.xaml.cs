/*
 * Shows one small dashboard card whose kind comes from the control's Tag, loaded through its view
 * model. The card loads on each Loaded event and reloads when the shared dashboard reload event
 * fires. The reload handler is attached while the card is in the visual tree and detached when it
 * unloads.
 */
using PelbeVan.UI.Dashbord;
using ZendeRix.VM.Dashboard;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord
{
    public partial class UCDashCardSmall : UserControl
    {
        private bool _didLoad;
        public UCDashCardSmallVM _vm = new UCDashCardSmallVM();
        public UCDashCardSmall()
        {
            InitializeComponent();
            this.DataContext = _vm;
            // The card subscribes right away, so reload requests that arrive before the first
            // Loaded event are not missed.
            DashboardStatic.OnReloadRequested += ReloadDataAsync;
            this.Loaded += (_, __) =>
            {
                // Removing the handler before adding it stops duplicates, since both the
                // constructor and each Loaded event subscribe.
                DashboardStatic.OnReloadRequested -= ReloadDataAsync;
                DashboardStatic.OnReloadRequested += ReloadDataAsync;
            };
            this.Unloaded += (_, __) => DashboardStatic.OnReloadRequested -= ReloadDataAsync;
        }

        private async Task ReloadDataAsync()
        {
            // Tag is matched in lower case, so "Sales" becomes "sales", and a missing or
            // non-string Tag becomes "".
            var type = (this.Tag as string)?.ToLowerInvariant() ?? "";
            await this.Dispatcher.InvokeAsync(async () =>
            {
                // A reload always passes isInitialLoad true, which forces a full load.
                await _vm.SetCard(type, isInitialLoad: true);   // force=true
            });
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var type = (this.Tag as string)?.ToLowerInvariant() ?? "";
            // Only the first Loaded event counts as an initial load, and later ones pass false.
            bool _firstLoad = !_didLoad;
            _didLoad = true;
            await this.Dispatcher.InvokeAsync(async () =>
            {
                await _vm.SetCard(type, isInitialLoad: _firstLoad);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
