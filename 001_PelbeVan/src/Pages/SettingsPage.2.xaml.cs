/*
 * Settings page code-behind that locks the page to its shared VM and, each time the page loads,
 * clears the entered password and calls OnSettingsWindowOpen on the inner VM.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using PelbeVan.UI.Dialog;
using PelbeVan.UI.Notifications;
using PelbeVan.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages
{
    public partial class SettingsPage : Page
    {
        public SettingsPage()
        {
            object vm = PelbeVanMainHelper.GetOrCreatePageVM(typeof(SettingsPage));
            DataContext = vm;
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                if (DataContext != vm) DataContext = vm;
            };

            Loaded += OnLoaded;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // If DataContext is not a SettingsPageViewModel, or its VM is null, loading does
            // nothing.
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
