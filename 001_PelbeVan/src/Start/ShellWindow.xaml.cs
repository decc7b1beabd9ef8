/*
 * Hosts the main view model and turns its CurrentPage changes into the content of a single frame.
 * The side menu, tab list and per-tab buttons forward to the main helper services that open menus
 * and add, close or duplicate tabs. Notifications load alongside the first load once the window is
 * up. Logout sets a flag before closing, and the Closing handler reads that flag to choose between
 * returning to the login and ending the program.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.cs;
using ZendeRix.VM.Common;
using MainHelper = PelbeVan.cs.PelbeVanMainHelper;

namespace PelbeVan.Start
{
    /// <summary>
    /// The shell: side bar of main menus, tabs, the navigation trail and the page of the active
    /// tab. Closing it ends the program, or returns to the login after a logout.
    /// </summary>
    public partial class ShellWindow : Window
    {
        private readonly MainVM _vm;

        /// <summary>The unread-notifications pop-up of the shell's bar.</summary>
        private readonly NotificationVM _notifications = new();

        public ShellWindow(MainVM vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            vm.PropertyChanged += Vm_PropertyChanged;
            notificationHost.DataContext = _notifications;
            _notifications.ViewAllRequested += (_, _) => PelbeVan.Pages.More.NotificationsPage.Open();
            // FirstLoad runs on Loaded, after the window's controls exist; the notification load
            // is started without awaiting so it does not hold up the shell.
            Loaded += (_, _) =>
            {
                vm.FirstLoad();
                _ = _notifications.LoadNotifications();
            };
            Closing += ShellWindow_Closing;
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainVM.CurrentPage))
            {
                // A Frame hosts both pages and user controls; the back stack is the trail, not the frame's.
                frmPage.Content = _vm.CurrentPage;
                while (frmPage.CanGoBack) frmPage.RemoveBackEntry();
            }
        }

        private void MainMenus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstMainMenus.SelectedItem is SideMenuData side)
                MainHelper.MenuLoad(new MenuDatas { Submenu = side.Title, kind = side.Icon, color = side.Color }, side.GoTo, true);
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting the tab that is already the view model's SelectedTab does nothing, so a
            // selection that only mirrors the current tab does not switch again.
            if (lstTabs.SelectedItem is TabbedMenuClass tab && !ReferenceEquals(tab, _vm.SelectedTab))
                _vm.SwitchToTab(tab);
        }

        private void Home_Click(object sender, RoutedEventArgs e) => MainHelper.ShowHome();

        private void NewInvoice_Click(object sender, RoutedEventArgs e) => MainHelper.ShowSalesWindow();

        private void NewTab_Click(object sender, RoutedEventArgs e)
            => PelbeVanMainHelper2.GetService().AddNewTab();

        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            // The tab comes from the clicked element's DataContext, so the same handler serves the
            // button inside every tab item; any other sender is ignored.
            if ((sender as FrameworkElement)?.DataContext is TabbedMenuClass tab)
                PelbeVanMainHelper2.GetService().CloseMenuTab(tab);
        }

        private void CloseOtherTabs_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is TabbedMenuClass tab)
                PelbeVanMainHelper2.GetService().CloseOtherTabs(tab);
        }

        private void DuplicateTab_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is TabbedMenuClass tab)
                PelbeVanMainHelper2.GetService().DuplicateTab(tab);
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            // The flag must be set before Close, because the Closing handler reads it to decide
            // where to go.
            _vm.LogoutBool = true;
            Close();
        }

        private void ShellWindow_Closing(object sender, CancelEventArgs e)
        {
            // Unhooks the page listener so the closed shell's frame stops following the view
            // model.
            _vm.PropertyChanged -= Vm_PropertyChanged;
            if (_vm.LogoutBool)
                App.ReturnToLogin();
            else
                App.ExitProgram();
        }
    }
}
