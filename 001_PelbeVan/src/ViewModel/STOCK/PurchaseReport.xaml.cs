/*
 * Drives a purchase report screen: on load it fills the account, supplier and cost-centre lists,
 * and a button later runs the report for the chosen dates and suppliers and shows the result in
 * the list. Suppliers appear as check boxes in a combo box, led by an "All" box whose Tag is an
 * empty string. The check-box handlers keep the view model's SelectSupplierList and the "All" box
 * in step. When the report is built, that box state becomes either an all-suppliers flag or a list
 * of supplier tags. Export to Excel and printing both hand the same view model to the report
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelbeVan.cs;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeVan.ViewModel.MORE;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.ViewModel.STOCK
{
    /// <summary>
    /// Interaction logic for PurchaseReport.xaml
    /// </summary>
    public partial class PurchaseReport : UserControl
    {
        vmBarcode1 br = new vmBarcode1();
        ZendeRix.VM.Purchase.PurchaseReportVM mainModel = new ZendeRix.VM.Purchase.PurchaseReportVM();


        public PurchaseReport()
        {
            InitializeComponent();
            // XAML bindings resolve against mainModel, so the handlers below and the bound
            // controls share one view model.
            DataContext = mainModel;
        }
         
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            PaymentMethoddt.SelectedIndex = 0;
            await mainModel.PurchaseSear.LoadAllAccounts();
            // Awaited so the supplier boxes are built after the account load has finished.
            await loadsupplier();
            mainModel.PurchaseSear.LoadCostCentres();
        }
        private async void Button_Click_66(object sender, RoutedEventArgs e)
        {
            await loadpreport();

        }
        public async Task loadpreport()
        {
            // The period of the date pickers (today where one is left empty).
            mainModel.PurchaseSear.DateFrom = dainv1.SelectedDate ?? DateTime.Today;
            mainModel.PurchaseSear.DateTo = dainv2.SelectedDate ?? DateTime.Today;
            // The "All" box is added first in loadsupplier, so when it is checked the loop stops
            // at once and no single supplier is added. Otherwise each checked supplier box clears
            // the flag and adds its tag.
            foreach (var x in cmbsup.Items)
            {
                if (x.GetType() == typeof(CheckBox))
                {
                    if (string.IsNullOrEmpty((x as CheckBox).Tag.ToString()))
                    {
                        if ((x as CheckBox).IsChecked == true)
                        {
                            mainModel.PurchaseSear.AllSupplierSelect = true;
                            break;
                        }
                    }
                     
                    
                    
                     if ((x as CheckBox).IsChecked == true)
                    {
                        mainModel.PurchaseSear.AllSupplierSelect = false;
                        mainModel.PurchaseSear.AddSupplierList((x as CheckBox).Tag.ToString()??"");
                    }
                }
            }
            await ZendeRix.cs.PelbeVanInventoryHelper.LoadPurchaseReport(mainModel);
            // The list is pointed at InventoryReport again and refreshed so rows from the new load
            // are shown.
            listReport.ItemsSource = mainModel.InventoryReport;
            listReport.Items.Refresh();
        }
        public async Task loadsupplier()
        {
            cmbsup.Items.Clear();
            await mainModel.PurchaseSear.SupplierListLoad(false);
            // An empty selection means no supplier was singled out, so "All" and every supplier
            // box start checked.
            bool IsSelectAllSupplier= mainModel.PurchaseSear.SelectSupplierList.Count==0; 
            var AllSupplier = new CheckBox
            {
                Content = "All",
                Tag = "",
                IsChecked = IsSelectAllSupplier,
                Foreground = System.Windows.Media.Brushes.Green
            };
            AllSupplier.Click += AllSupplierSelect_Click;
        cmbsup.Items.Add(AllSupplier);
            if (mainModel.PurchaseSear.SupplierList.Count > 0)
            {
                foreach (SupplierModel.Supplier_model x in mainModel.PurchaseSear.SupplierList)
                {
                    var cmbItem = new CheckBox
                    {
                        Content = x.Supplier,
                        Tag = x.SupplierId,
                        IsChecked = mainModel.PurchaseSear.SelectSupplierList.Count == 0 ? true :  mainModel.PurchaseSear.SelectSupplierList.Contains(x.Supplier), 
                    };
                    // Checked and Unchecked fire on code changes as well as clicks. When the "All"
                    // handler sets IsChecked, these run for each supplier box.
                    cmbItem.Unchecked += SupplierSelect_Unchecked;
                    cmbItem.Checked += CheckBox_Checked;
                    cmbsup.Items.Add(cmbItem);
                }
            }
            cmbsup.SelectedIndex = 0;
        }
        /// <summary>
        /// Click fires only on user clicks, so setting this box from UpdateCheckedState does not
        /// re-enter this handler.
        /// </summary>
        private void AllSupplierSelect_Click(object sender, RoutedEventArgs e)
        {
              if(mainModel.PurchaseSear.SelectSupplierList.Count == 0)
            {
                // With an empty selection every box, "All" included, takes the new state.
                // Unchecking "All" then raises Unchecked on each supplier box, and those handlers
                // set "All" to unchecked again.
                mainModel.PurchaseSear.IsCheckBoxSelect = (sender as CheckBox).IsChecked ?? false;

                foreach (var item in cmbsup.Items)
                {
                    if (item is CheckBox checkBox)
                    {
                        checkBox.IsChecked = mainModel.PurchaseSear.IsCheckBoxSelect;
                    }
                }
            }
              else
            {
                mainModel.PurchaseSear.IsCheckBoxSelect = (sender as CheckBox).IsChecked ?? false;

                foreach (var item in cmbsup.Items)
                {
                    if (item is CheckBox checkBox)
                    {
                        // Check if the Tag is not "" 
                        if (checkBox.Tag is string tag && !string.IsNullOrEmpty(tag))
                        {
                            checkBox.IsChecked = mainModel.PurchaseSear.IsCheckBoxSelect;

                            // Update the SelectSupplierList collection based on checkbox state
                            if (mainModel.PurchaseSear.IsCheckBoxSelect)
                            {
                                if (!mainModel.PurchaseSear.SelectSupplierList.Contains(tag))
                                {
                                    mainModel.PurchaseSear.SelectSupplierList.Add(tag);
                                }
                            }
                            else
                            {
                                mainModel.PurchaseSear.SelectSupplierList.Remove(tag);
                            }
                        }
                    }
                }
            }
        }
        private void SupplierSelect_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox && checkBox.Tag is string tag)
            {
                mainModel.PurchaseSear.SelectSupplierList.Remove(tag);
                UpdateCheckedState();
            }
        }
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox && checkBox.Tag is string tag)
            {
                if (!mainModel.PurchaseSear.SelectSupplierList.Contains(tag))
                {
                    mainModel.PurchaseSear.SelectSupplierList.Add(tag);
                }
                UpdateCheckedState();
            }
        }
        private void UpdateCheckedState()
        {
            // The "All" box is found by its empty Tag.
            var allCheckBox = cmbsup.Items.OfType<CheckBox>().FirstOrDefault(cb => (string)cb.Tag == "");
            if (allCheckBox != null)
            {
                // If there are no supplier boxes, All() over an empty sequence is true, so "All"
                // ends up checked.
                bool allChecked = cmbsup.Items.OfType<CheckBox>().Where(cb => !string.IsNullOrEmpty(cb.Tag as string)).All(cb => cb.IsChecked == true);
                allCheckBox.IsChecked = allChecked;
            }
        }
        private void Btn_excel_purchase_ClickR(object sender, RoutedEventArgs e)
        {
            // Excel output passes no footer element, while printing passes gridpurchaseFooter.
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.PurchaseReport, mainModel, null);
        }
        private void btnprnt_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.print, PelbeVanReports.PurchaseReport, mainModel, gridpurchaseFooter);
        }
    }
}
