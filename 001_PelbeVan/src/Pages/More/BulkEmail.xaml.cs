/*
 * Code-behind for a bulk email page that hands its logic to BulkEmailVM and does only the
 * view-side work. The constructor gives the view model delegates so it can move focus to the
 * manual email box and enable or disable the send button without holding references to controls.
 * The browse handler lets the user pick any file and stores its path as the view model's
 * attachment.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.VM;
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Controls;
using WooCommerceNET.WooCommerce.v2;
using WooCommerceNET;
using CommunityToolkit.Mvvm.Messaging;
using PelbeVan.Controls;
using System.Text.Json;
using LiveCharts.Wpf;
using Newtonsoft.Json;
using ZendeRix.Models;
using Task = System.Threading.Tasks.Task;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using MySqlConnector;

namespace PelbeVan.Pages.More
{
    public partial class BulkEmail : Page
    {
        public BulkEmail()
        {
            // The view model is set before InitializeComponent, so bindings declared in XAML
            // resolve against it as soon as the controls are created.
            DataContext = new BulkEmailVM();
            InitializeComponent();

            if (DataContext is BulkEmailVM vm)
            {
                vm.manualEmailFocus = new Action(() =>
                {
                    txtManualEmail.Focus();
                });
                // The view model calls these around a send, which keeps the user from starting a
                // second send while one is running.
                vm.sendBtnDisable = new Action(() =>
                {
                    btnSend.IsEnabled = false;
                });

                vm.sendBtnEnable = new Action(() =>
                {
                    btnSend.IsEnabled = true;
                });

            }

        }

        private void btnBrowseAttachment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = "Select attachment",
                    Filter = "All Files|*.*"
                };

                // ShowDialog returns null or false when the user cancels, and in that case
                // AttachmentPath keeps its previous value.
                if (openFileDialog.ShowDialog() == true)
                {
                    if (DataContext is BulkEmailVM vm)
                    {
                        vm.AttachmentPath = openFileDialog.FileName;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the dialog failing to open, is shown to the user with the
                // full exception text rather than crashing the page.
                MessageBox1.ShowE(ex.ToString(), "BulkEmail: Browse");
            }
        }
    }
}
