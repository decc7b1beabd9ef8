/*
 * Shows the shared sync view model and starts a manual sync once the user confirms it. The manual
 * sync runs only after the user answers Yes and then passes any sync password check that is
 * required.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.VM;
using System;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;
using System.Data.SqlTypes;
using System.ComponentModel.DataAnnotations;
using ZendeRix.Models;

namespace PelbeVan.UI.Dashbord {
    /// <summary>
    /// Interaction logic for SyncCard.xaml
    /// </summary>
    public partial class SyncCard : UserControl {
        public SyncCard() {
            // The DataContext is set before InitializeComponent, so the XAML bindings already see
            // the shared view model when they are first resolved.
            this.DataContext = SyncDB._syncVM;
            InitializeComponent();
        }

        private async void btnDashSynch_Click(object sender, RoutedEventArgs e) {
            string confirmMessage =
                "All data in the cloud will be replaced with the data in your local database.\n\n" +
                "Do you want to start Manual Sync?";

            var result = await PelbeVan.cs.MessageBox1.ShowMD(confirmMessage, "Sync manually.", ZendeRix.Constants.MessageBoxButton.YesNo);
            if (result == ZendeRix.Constants.MessageBoxResult.Yes) {
                // A false result means the password check failed or was cancelled, and the sync is
                // skipped without any further prompt.
                if (!await SyncDB.ConfirmSyncPasswordIfRequiredAsync())
                    return;

                await SyncDB.ManualSyncFile(true);
            }
        }
    }
}
