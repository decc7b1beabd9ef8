/*
 * Builds a WPF report of cancelled items from sales, orders and estimates over a date range. On
 * load the control binds itself to its view model, and the search button calls SearchReport.
 * SearchReport checks the view model's dates and checkboxes, joins one UNION ALL query over the
 * chosen tables to moredetails, and turns each row into an invoice entry in the view model's
 * SearchReport collection. Shared runtime progress fields advance per row while the entries are
 * built.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using Newtonsoft.Json;
using ZendeRix.VM.Sales;
using SalesModel = ZendeRix.Models.SalesModel;

namespace PelbeVan.ViewModel.SALES {
    /// <summary>
    /// Interaction logic for CancelItemReport.xaml
    /// </summary>
    public partial class CancelItemReport : UserControl {

        /// <summary>
        /// Assigned as DataContext on load, so the bindings and SearchReport read and write the
        /// same instance.
        /// </summary>
        CancelItemReportVM vm = new CancelItemReportVM();
        
        public CancelItemReport() {
            InitializeComponent();
        }
   
        
        #region Controls       


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = vm;
        }


        private void btnSearch_Click(object sender, RoutedEventArgs e) {
            SearchReport();
        }      



        #endregion

        /// <summary>
        /// Returns with an error alert when either date is missing or when neither sales nor orders
        /// is ticked. Ticking estimate alone therefore does not get past the checks.
        /// </summary>
        public async void SearchReport() {
            if (vm.FromDate == null) {
                cs.MessageBox1.Alert("From date cannot be empty", "", MessageType.Error);
                return;
            }

            if (vm.ToDate == null) {
                cs.MessageBox1.Alert("To date cannot be empty", "", MessageType.Error);
                return;
            }

            if (!vm.ChkSales && !vm.ChkOrder) {
                cs.MessageBox1.Alert("Select sales/orders to continue!", "", MessageType.Error);
                return;
            }


            // tables holds quoted names for the IN filter and querylist holds one SELECT per
            // chosen source. Both are filled in the same order.
            var tables = new List<string>();
            var querylist = new List<string>();


            if (vm.ChkSales) {
                // Grouping by InvoiceNo and invoicetype gives one row per bill instead of one per
                // item line. The literal Tbl column records the source table for the join below.
                querylist.Add("SELECT `InvoiceNo`, `invoicetype`,`BillStatus`, `Date`, 'sales_items' AS 'Tbl' FROM `sales_items` WHERE (`Date` BETWEEN '" + vm.FromDate.Value.ToString("yyyy-MM-dd") + "' AND '" + vm.ToDate.Value.ToString("yyyy-MM-dd") + "' ) GROUP BY `InvoiceNo`, `invoicetype`");
                tables.Add("'sales_items'");
            }

            if (vm.ChkOrder) {
                querylist.Add(" SELECT `InvoiceNo`, `invoicetype`,`BillStatus`, `Date`, 'orders' AS 'Tbl' FROM `orders`  WHERE (`Date` BETWEEN '" + vm.FromDate.Value.ToString("yyyy-MM-dd") + "' AND '" + vm.ToDate.Value.ToString("yyyy-MM-dd") + "' ) GROUP BY `InvoiceNo`, `invoicetype` ");
                tables.Add("'orders'");
            }

            if (vm.ChkEstimate) {
                querylist.Add(" SELECT `InvoiceNo`, `invoicetype`,`BillStatus`, `Date`, 'estimate' AS 'Tbl' FROM `estimate`  WHERE (`Date` BETWEEN '" + vm.FromDate.Value.ToString("yyyy-MM-dd") + "' AND '" + vm.ToDate.Value.ToString("yyyy-MM-dd") + "' ) GROUP BY `InvoiceNo`, `invoicetype` ");
                tables.Add("'estimate'");
            }


            // With sales and orders ticked, stables is 'sales_items','orders' and the two SELECTs
            // are joined by UNION ALL.
            string stables = String.Join(",", tables);
            string squerylist = String.Join(" UNION ALL ", querylist);


            // Bills are matched to moredetails on table, mode and reference number. The WHERE
            // keeps rows whose m.Table is a chosen table and that have either a non-empty
            // CancelItems array or a BillStatus of Disable.
            string query = "SELECT  s.`Date`, m.`MoreDetails`,m.`Table`,m.`mode`,m.`RefNo`,s.`BillStatus` FROM moredetails m RIGHT JOIN \r\n" +
                "(\r\n" + squerylist + "\r\n) s ON m.`Table` = `Tbl` AND m.`mode` = s.`invoicetype` AND m.`RefNo`=s.`InvoiceNo`\r\n" +
                "WHERE `Table` IN (" + stables + ") AND ( JSON_LENGTH(COALESCE(m.`MoreDetails`->>'$.Orderx.CancelItems'))!=0  OR `BillStatus`='Disable' ); ";


            cs.MessageBox1.Debug(query, "");


            // Cleared before querying, so an empty or null result leaves the report empty rather
            // than still showing the previous search.
            vm.SearchReport.Clear();
            DataTable dt = await PelbeVanDb.MySQLSelectAda(query, true);
            if (dt == null) return;
            if (dt.Rows.Count == 0) return;

            // ProgressValue starts at 1, so with 5 rows the title reads 1/5 on the first row and
            // 5/5 on the last.
            PelbevanPref._runtime.ProgressMax = dt.Rows.Count;
            PelbevanPref._runtime.ProgressValue = 1;


            PelbevanPref._runtime.ProgressValue = 1;
            foreach (DataRow dr in dt.Rows) {
                // If mode does not parse, billMode keeps the BillMode enum's default value.
                Enum.TryParse(dr["mode"].ToString(), out BillMode billMode);
                var model = new SalesModel.InvoiceMainDatas()
                {
                    InvoiceNo = dr["RefNo"].ToString(),
                    Table = dr["Table"].ToString(),
                    BillMode = billMode,
                    Date = dr["Date"].ToString()
                };

                var morerdetails = new SalesModel.InvMoreDetails();
                // Invalid JSON leaves a new InvMoreDetails, so the Orderx accesses below depend on
                // its default contents.
                if (ZendeRixHelper.IsValidJson(dr["MoreDetails"].ToString()))
                {
                    morerdetails = JsonConvert.DeserializeObject<SalesModel.InvMoreDetails>(dr["MoreDetails"].ToString());                   
                }

                // A disabled bill counts as fully cancelled. Each item line of that invoice is
                // read back from its source table and appended as a FullCancel entry. Remark, user
                // and time are taken from TotalCancel when it exists, or are empty otherwise.
                if (dr["BillStatus"].ToString() == "Disable") {
                    // Backticks in the table name are doubled and the invoice number is escaped
                    // before both are placed in the SQL.
                    string itmItemssql = "SELECT `Item`,`ItemID`,`Price`,`Qty`,`Vat` FROM `" + model.Table.Replace("`", "``") + "` WHERE `invoicetype`='" + model.BillMode + "' AND `InvoiceNo` = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(model.InvoiceNo) + "' ";
                    var previousItems = await PelbeVanDb.MySQLSelectAda(itmItemssql, true);
                    if (previousItems != null && previousItems.Rows.Count > 0) {
                        foreach (DataRow row in previousItems.Rows) {
                            morerdetails.Orderx.CancelItems.Add(new SalesModel.CancelOrderItem()
                            {
                                uid = row["ItemID"].ToString(),
                                name = row["Item"].ToString(),
                                remark = morerdetails.Orderx.TotalCancel?.remark ?? "",
                                user = morerdetails.Orderx.TotalCancel?.user ?? "",
                                time=morerdetails.Orderx.TotalCancel?.time ?? "",
                                FullCancel = true,
                                price = ZendeRixHelper.ToDouble(row["Price"].ToString()),
                                qty = ZendeRixHelper.ToDouble(row["Qty"].ToString()),
                                tx = ZendeRixHelper.ToDouble(row["Vat"].ToString())
                            });
                        }
                    }
                }

                // Done after the full-cancel items are appended, so those items appear on the
                // model.
                model.Orderx=morerdetails.Orderx.ShallowCopy();


                    vm.SearchReport.Add(model);

                PelbevanPref._runtime.ProgressTitle = PelbevanPref._runtime.ProgressValue.ToString() + "/" + PelbevanPref._runtime.ProgressMax.ToString();
                PelbevanPref._runtime.ProgressValue++;
                // The await hands control back between rows so the progress title can update while
                // the loop runs.
                await Task.Delay(10);
            }

          
     
        }



    }
}
