/*
 * Pins the page to its view model and, on every load, clears the entered password and calls
 * OnSettingsWindowOpen on the inner VM.
 */
using Newtonsoft.Json;
using PelbeVan.ViewModel;
using System.Windows;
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
                // Skipped when the page view model or its VM is null; otherwise the reset runs on
                // every load, not just the first.
                if (DataContext is PelbeVan.ViewModel.SettingsPageViewModel pageVm && pageVm.VM != null)
                {
                    pageVm.VM.EnteredPassword = "";
                    pageVm.VM.OnSettingsWindowOpen();
                }
            };
        }
    

        /// <summary>
        /// Runs the same reset as the Loaded lambda: clears EnteredPassword, then calls
        /// OnSettingsWindowOpen.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            var settingVm = this.DataContext as SettingsPageViewModel;
            if (settingVm != null)
            {
                if (settingVm.VM != null)
                {
                    settingVm.VM.EnteredPassword = "";
                    settingVm.VM.OnSettingsWindowOpen();
                }
            }
        }
}
}
