/*
 * Code-behind for a user control that keeps one UserPrivilegeVM and forwards its UI events to it.
 * On load, it waits for Initialize to finish before making the view model the DataContext. The
 * save button waits for SaveStaffPower, and the view button and dialog closing switch
 * ShowUserPrivilage.
 */
using MaterialDesignThemes.Wpf;
using Notification.Wpf;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.HRM
{
    /// <summary>
    /// Interaction logic for vmUserPrivillage.xaml
    /// </summary>
    public partial class vmUserPrivillage : UserControl
    {
        UserPrivilegeVM VM = new UserPrivilegeVM();
        public vmUserPrivillage()
        {
            InitializeComponent();
        }
        async void btnSaveStaffPower_Click(object sender, RoutedEventArgs e)
        {
            await VM.SaveStaffPower();
        }

        async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            await VM.Initialize();
            DataContext = VM;
        }

        /// <summary>
        /// Clearing the flag on every close, by any route, means the next view-button click changes
        /// it from false to true again.
        /// </summary>
        private void DialogHost_DialogClosing(object sender, DialogClosingEventArgs eventArgs)
        {
            VM.ShowUserPrivilage = false;
        }

        private void btn_ViewStaffPower_Click(object sender, RoutedEventArgs e)
        {
            VM.ShowUserPrivilage = true;
        }
    }
}
