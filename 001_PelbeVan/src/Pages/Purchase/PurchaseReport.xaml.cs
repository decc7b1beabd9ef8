/*
 * Puts a purchase-report export control into the main window's shared right-hand header slot while
 * loaded, and clears it on unload. A button click reloads the report. The reload first rebuilds
 * the supplier filter from the ticked entries in the view model's supplier list, then awaits the
 * inventory helper and redraws the list. Double-clicking a row finds that row's
 * InventoryReportModel and passes it to the view model's DoubleViewBtn command.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
 using System.Windows.Media;
using PelbeVan.UI.reports;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.VM.Purchase;

namespace PelbeVan.Pages.Purchase
{
    public partial class PurchaseReport :  System.Windows.Controls.Page
    {
        private UC_ReportExport _exportControl;
        public PurchaseReport()
        {
            InitializeComponent();
            Unloaded += PurchaseReport_Unloaded;

        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }
        private void PurchaseReport_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }
        private void SetBreadcrumbExport()
        {
            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.PurchaseReport,
                DataContext = DataContext,

            };
            // As in the other report pages, the "." path binds Data to the DataContext object held
            // at load time.
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") { Source = DataContext });
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;

        }

        /// <summary>
        /// async void lets the click handler await the load while the UI thread keeps processing;
        /// exceptions surface on the dispatcher.
        /// </summary>
        private async void Button_Click_66(object sender, RoutedEventArgs e)
        {
            await LoadPurchaseReport();
        }

        private void ListReport_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DependencyObject clickedElement = e.OriginalSource as DependencyObject;

            // Traverse up until we find a ListBoxItem (row container)
            while (clickedElement != null && !(clickedElement is ListBoxItem))
            {
                // Walks up from the clicked element (text, border, etc.) to the row container.
                // Clicks outside any row reach the tree root and end at null, so nothing runs.
                clickedElement = VisualTreeHelper.GetParent(clickedElement);
            }

            if (clickedElement is ListBoxItem item)
            {
                // Get the clicked item
                if (item.DataContext is InventoryReportModel model)
                {
                    // Execute the view command in VM
                    if (DataContext is PurchaseReportVM vm)
                    {
                        vm.DoubleViewBtn.Execute(model);
                    }
                }
            }
        }

        public async Task LoadPurchaseReport()
        {
            if (DataContext is PurchaseReportVM VM)
            {
                // The selected-supplier list is emptied first, so each load starts from the
                // current ticks rather than adding to a previous run.
                VM.PurchaseSear.SelectSupplierList.Clear();
                foreach (var item in VM.PurchaseSear.SupplierList)
                {
                    if (item.IsSelect)
                    {
                        // A ticked entry with no id stands for all suppliers. For example, ticked
                        // entries with ids "S1" and "" set AllSupplierSelect and add only "S1".
                        if (String.IsNullOrEmpty(item.SupplierId))
                        {
                            VM.PurchaseSear.AllSupplierSelect = true;
                        }
                        else
                        {
                            VM.PurchaseSear.AddSupplierList(item.SupplierId);
                        }

                    }
                }
                await PelbeVanInventoryHelper.LoadPurchaseReport(VM);
                // Regenerates the list's item containers so rows show the data the load just
                // produced, even where items changed in place without notifications.
                listReport.Items.Refresh();
            }
        }
    }
}
