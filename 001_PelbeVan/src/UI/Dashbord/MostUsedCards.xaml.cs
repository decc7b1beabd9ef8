/*
 * Creates its own view model and starts its async initialization only once, on the first load,
 * after the dispatcher goes idle.
 */
using PelbeVan.UI.Dashbord;
using ZendeRix.VM.Dashboard;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord
{
    public partial class MostUsedCards : UserControl
    {
        private bool _didLoad;
        public MostUsedCards()
        {
            InitializeComponent();
            this.DataContext = new MostUsedCardsVM();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is put back into the visual tree, so this
            // flag keeps initialization to one run per instance.
            if (_didLoad) return;
            _didLoad = true;

            await this.Dispatcher.InvokeAsync(async () =>
            {
                if (DataContext is MostUsedCardsVM vm)
                    await vm.InitializeAsync();
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }
}
