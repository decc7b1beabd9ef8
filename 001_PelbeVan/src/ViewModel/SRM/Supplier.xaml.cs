/*
 * Code-behind for a supplier list view whose DataContext is the shared
 * SupplierModel._SupplierList. The list is reloaded with SearchSupplier when the control loads,
 * when refresh is clicked and after each add, edit or disable. Row buttons carry a supplier id in
 * their Tag, and it is passed to helpers for the ledger and edit windows or used to build a
 * disable update. Export copies vmSupplierList into a flat Excel model, while print hands over the
 * dtSupplier grid itself. A double-click writes header fields and the selected id onto the shared
 * SettingsModel._PelbevanSet._CusReport object.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.ViewModel.SRM
{
    /// <summary>
    /// Interaction logic for Supplier.xaml
    /// </summary>
    public partial class Supplier : UserControl
    {
        public Supplier()
        {
            InitializeComponent();
            // The view binds to the shared static list instance rather than to a list of its own.
            DataContext = SupplierModel._SupplierList;

        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            // Loaded fires each time the control enters the visual tree, so the list is searched
            // again on every load, not just the first one.
            await SupplierModel._SupplierList.SearchSupplier();
        }

        private void Button_Click_43(object sender, RoutedEventArgs e)
        {
            addsuppiler();
        }

        public async void addsuppiler()
        {
            // This passes an empty id, where btnEdit passes a row's id. The list is searched again
            // after the helper returns.
            PelbeVanMainHelper.addsuppiler("");
            await SupplierModel._SupplierList.SearchSupplier();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            try
            {
                // The Tag holds the row's supplier id. A button without a Tag throws a
                // NullReferenceException here, which the catch shows as a message.
                PelbeVanMainHelper.LedgerLoadSup((sender as Button).Tag.ToString());
            }
            catch (Exception exception)
            {
                MessageBox1.ShowMD(exception.Message);
            }
        }

        private void Button_Click_95(object sender, RoutedEventArgs e)
        {
            try
            {
                PelbeVanMainHelper.OpenCreditReport("loadSupplierCredit");
            }
            catch (Exception exception)
            {
                MessageBox1.ShowMD(exception.Message);
            }
        }



        private void Btn_ExportSupplierReport_Click(object sender, RoutedEventArgs e)
        {
            // Each supplier is flattened into a Supplier_ExelModel with Opening turned into a
            // string. The rows become one DataTable headed "Supplier List", so the export follows
            // vmSupplierList and not the grid's rows.
            List<ExcelModel> eList = new List<ExcelModel>();
            ObservableCollection<SupplierModel.Supplier_ExelModel> _tmplist = new ObservableCollection<SupplierModel.Supplier_ExelModel>();

            foreach (var val in SupplierModel._SupplierList.vmSupplierList)
            {
                _tmplist.Add(new SupplierModel.Supplier_ExelModel()
                {
                    Id = val.SupplierId,
                    Supplier = val.Supplier,
                    ShopName = val.ShopName,
                    ShopAddress = val.ShopAddress,
                    SupplierMob = val.SupplierMob,
                    SupplierEmail = val.SupplierEmail,
                    GST = val.GST,
                    Opening = val.Opening.ToString(),
                    detail = val.Detail,
                    AccStatus = val.status
                });
            }
            eList.Add(new ExcelModel() { Head = "Supplier List", table = _tmplist.ToDataTablex1() });

            // The report name ends with the text selected in supsearch. For example, a selection
            // of "Active" gives " Supplier Report Active".
            String ReportName = " Supplier Report " + (supsearch.SelectedText.ToString());
            PelbeVanExcelHelper.ToExcelNew(eList, ReportName);
        }

        private void SupplierListPrintClick(object sender, RoutedEventArgs e)
        {
            string ReportName = " Supplier Report " + (supsearch.SelectedText.ToString());
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("SUPPLIER REPORT", ReportName, dtSupplier);
        }

        private void Supplier_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ShowAccTransaction(dtSupplier, "supplier");
        }

        /// <summary>
        /// SelectedItem must be a DataRowView, so the grid has to be bound to a DataTable or
        /// DataView, or the cast throws. The column named by id, "id" by default, supplies the
        /// account id. accType is compared in lower case, so "Supplier" and "SUPPLIER" both match,
        /// and any other value leaves MoreT and HeadT as they were.
        /// </summary>
        public void ShowAccTransaction(DataGrid _datagrid, string accType, string id = "id")
        {
            if (_datagrid.SelectedItem != null)

            {
                string customerId = ((DataRowView)_datagrid.SelectedItem).Row[id].ToString();

                SettingsModel._PelbevanSet._CusReport.HeadT1 = " Statement";
              
                if (accType.ToLower() == "customer")
                {
                    SettingsModel._PelbevanSet._CusReport.MoreT = "Invoice";
                    SettingsModel._PelbevanSet._CusReport.HeadT = "Customer";
                    SettingsModel._PelbevanSet._CusReport.Gv = false;
                }
                else if (accType.ToLower() == "supplier")
                {
                    SettingsModel._PelbevanSet._CusReport.MoreT = "Inventory";
                    SettingsModel._PelbevanSet._CusReport.HeadT = "Supplier";
                    SettingsModel._PelbevanSet._CusReport.Gv = false;
                }
                loadonecustemer(customerId);
                tabhide(0, "CustomerTab");
            }
            else
            {
                MessageBox1.ShowI(" No Row Selected");
            }
        }
        public void loadonecustemer(string id)
        {
            CustomerTabx("Account", " Statement", "Invoice/Inventory", id);
        }

        /// <summary>
        /// Writes four fields onto the shared report settings. uid carries the account id picked in
        /// ShowAccTransaction.
        /// </summary>
        public void CustomerTabx(string head, string head1, string more, string id)
        {
            SettingsModel._PelbevanSet._CusReport.HeadT = head;
            SettingsModel._PelbevanSet._CusReport.HeadT1 = head1;
            SettingsModel._PelbevanSet._CusReport.MoreT = more;
            SettingsModel._PelbevanSet._CusReport.uid = id;
            tabhide(0, "CustomerTab");
        }

        /// <summary>
        /// When fun is given, the public instance method with that name is called on this control
        /// through reflection, with param as its only argument.
        /// </summary>
        public void tabhide(int tb, string Tabname = "", string fun = "", string param = "")
        {
            try
            {
                Style hideTabStyle = new Style();
                hideTabStyle.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));

            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }

            if (!string.IsNullOrEmpty(fun))
            {
                try
                {
                    // GetMethod finds public methods only. An unknown name gives null, so the
                    // Invoke below throws, and an overloaded name throws AmbiguousMatchException.
                    // Both are caught and shown with the function and tab names.
                    var methodToExecute = GetType().GetMethod(fun);
                    object[] param2 = null;
                    // All spaces are removed, so " 12 3" becomes "123". If nothing is left, param2
                    // stays null and the method is invoked with no arguments.
                    param = param.Replace(" ", "");
                    if (!string.IsNullOrEmpty(param))
                    {
                        param2 = new object[] { param };
                    }

                    // A method whose parameter count doesn't match the arguments throws
                    // TargetParameterCountException, which is caught below.
                    methodToExecute.Invoke(this, param2);

                }
                catch (Exception ex)
                {
                    MessageBox1.ShowE("Load Function: " + ex.Message, fun + " " + Tabname);

                }
            }
        }



        private async void Button_Click_128(object sender, RoutedEventArgs e)
        {

            await SupplierModel._SupplierList.SearchSupplier();
        }

        private async void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PelbeVanMainHelper.addsuppiler((sender as Button).Tag.ToString());
                await SupplierModel._SupplierList.SearchSupplier();
            }
            catch (Exception exception)
            {
                MessageBox1.ShowMD(exception.Message);
            }
        }

        private async void btnDisable_Click(object sender, RoutedEventArgs e)
        {
            // Nothing runs unless the awaited confirmation returns Yes.
            if (await MessageBox1.ShowMD("Are you sure want disable this?", "Confirm Disable", MessageBoxButton.YesNo)==MessageBoxResult.Yes)
            {
                try
                {
                    string supId = (sender as Button).Tag.ToString();
                    // EscapeString escapes quote and backslash characters so the id can sit inside
                    // the single-quoted literal below.
                    string safeSupId = MySql.Data.MySqlClient.MySqlHelper.EscapeString(supId);

                    // The supplier row is kept and only its status column is changed.
                    string disableSql = $"update `supplier` set `status`='Disabled'where `SupplierId`='{safeSupId}';";
                    ZendeRix.cs.PelbeVanDb.MySQLWork(disableSql, "Disabled");
                    await SupplierModel._SupplierList.SearchSupplier();
                }
                catch (Exception exception)
                {
                    MessageBox1.ShowMD(exception.Message);
                }
            }
        }

        
    }
}
