using PelbeVan.UI.Custom.Windows.Settings;
using PelbeVan.cs;
using ZendeRix;
using System.Windows.Controls;

namespace PelbeVan.Pages
{

    public partial class SettingsPage : Page
    {

        public SettingsPage()
        {
            var vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(SettingsPage));
            DataContext = vm;
            InitializeComponent();

            DataContextChanged += (s, _) =>
            {
                if (DataContext != vm)
                    DataContext = vm;
            };

            Loaded += (s, e) =>
            {
                // Every load starts with an empty EnteredPassword before OnSettingsWindowOpen
                // runs. Nothing happens while VM is null.
                if (DataContext is PelbeVan.ViewModel.SettingsPageViewModel pageVm && pageVm.VM != null)
                {
                    pageVm.VM.EnteredPassword = "";
                    pageVm.VM.OnSettingsWindowOpen();
                }
            };
        }
    }
}
