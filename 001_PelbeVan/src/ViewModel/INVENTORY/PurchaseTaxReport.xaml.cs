/*
 * Builds a purchase tax report from the inventory, supplier, items and moredetails tables, shows
 * it in taxgrid, and prints or exports that same grid to Excel. Loading sets the date pickers and
 * fills the supplier and tax-rate lists. After that, the report button and each change in the
 * search box call purchasetax. purchasetax reads the radio buttons, combo boxes and check boxes,
 * builds one MySQL statement as text and binds the returned table to the grid. That statement is a
 * detail query joined by UNION ALL to a totals query, so both halves must keep the same number of
 * columns.
 */
using PelbeVan.cs;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.INVENTORY
{
    public partial class PurchaseTaxReport : UserControl
    {
        public PurchaseTaxReport()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Both ends default to today, so the first report covers a single day. The print,
            // Excel and query code read SelectedDate.Value, which throws InvalidOperationException
            // if a picker is later cleared.
            taxdate1.SelectedDate = DateTime.Now;
            taxdate2.SelectedDate = DateTime.Now;
        }

        private void taxbtn_Click(object sender, RoutedEventArgs e)
        {
            purchasetax();
        }

        private void taxsrch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reruns the whole database query on every keystroke in the search box.
            purchasetax();
        }
        private void purchase_Click(object sender, RoutedEventArgs e)
        {
            // The header shows dates as dd/MM/yyyy, while purchasetax sends yyyy-MM-dd to the
            // database.
            string Rheader = "Purchase Tax Report" + " from " + taxdate1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + taxdate2.SelectedDate.Value.ToString("dd/MM/yyyy");
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Purchase Tax REPORT ", Rheader, taxgrid, null, null, null, null, null, null, null, 1, "Report");
        }

        private void btn_purchaseexcel_clickR(object sender, RoutedEventArgs e)
        {
            // Passes the grid itself rather than running a new query, so the export holds whatever
            // the last report put in it.
            PelbeVanExcelHelper.toExcel("Purchase Tax Report" + " from " + taxdate1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + taxdate2.SelectedDate.Value.ToString("dd/MM/yyyy"), taxgrid);
        }

        private static string EscapeSql(string value)
        {
            // Doubles backslashes and single quotes so user text stays inside the quoted SQL
            // literals it is concatenated into; for example it's becomes it''s. Null gives an
            // empty string, which the LIKE filters turn into '%%', matching every row.
            return value == null ? "" : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Assembles the report SQL from pieces. tax holds the per-rate column expressions, tax1
        /// the outer column names, and Total the matching totals expressions; supply and
        /// stk0Display add WHERE conditions. One of three layouts (by date, by item, or by bill)
        /// then fills query, query2 and the totals row sno. Any exception from building or running
        /// the query goes to MessageBox1.ShowE and does not leave the handler.
        /// </summary>
        public void purchasetax()
        {
            try
            {
                string value = "";
                string con = "";
                string tax = "";
                string Total = "";
                string tax1 = "";
                string supply = "";
                // VAT mode: TaxAmt is the net line value (buying price times Qty minus free, less
                // itemDiscount) times the rate. Taxable backs the tax out of the tax-inclusive
                // TotalPrice, so a TotalPrice of 118 at 18% gives 118*100/118 = 100.
                if (radioVAT.IsChecked == true)
                {
                    con = "`Vat%`";
                    tax = " i.GST as 'VatNo', s.Tax AS 'VAT%', round(SUM(((ItemBuyingPrice*(s.Qty-free))-(itemDiscount))*s.Tax/100),2) AS 'TaxAmt', ROUND(SUM(TotalPrice*100/(100+s.Tax)),2) as 'Taxable', ";
                    Total = " '','Total',ROUND(SUM(TaxAmt),2), ROUND(SUM(Taxable),2), ";
                    tax1 = " VatNo," + con + ",TaxAmt,Taxable ";
                }
                else
                if (radioGST.IsChecked == true)
                {
                    // GST mode splits the same tax amount by s.intersate. When it is 0, half goes
                    // to SGST and half to CGST; otherwise all of it goes to IGST. A net 1000 at
                    // 18% gives 90 and 90, or IGST 180, and TotalGST keeps the unsplit amount. If
                    // neither radio is checked, tax, tax1 and Total stay empty.
                    con = "`Tax%`";
                    tax = "  i.GST as 'TaxNo', s.Tax AS 'Tax%', ROUND(SUM(TotalPrice*100/(100+s.Tax)),2) as 'Taxable', if(s.intersate = 0,round(SUM(((ItemBuyingPrice*(s.Qty-free))-(itemDiscount))*s.Tax/100)/2,2),0) as 'SGST', if(s.intersate = 0,round(SUM(((ItemBuyingPrice*(s.Qty-free))-(itemDiscount))*s.Tax/100)/2,2),0) as 'CGST', if(s.intersate != 0,round(SUM(((ItemBuyingPrice*(s.Qty-free))-(itemDiscount))*s.Tax/100),2),0) as 'IGST', round(SUM(((ItemBuyingPrice*(s.Qty-free))-(itemDiscount))*s.Tax/100),2) as 'TotalGST', ";
                    Total = "  '','Total', ROUND(SUM(Taxable),2), ROUND(SUM(SGST),2), ROUND(SUM(CGST),2), ROUND(SUM(IGST),2), ROUND(SUM(TotalGST),2), ";
                    tax1 = " TaxNo," + con + ",Taxable,SGST,CGST,IGST,TotalGST ";
                }
                string supbillsrch = "";
                // The search text matches as a substring of either InvId or Supplier.
                if (!string.IsNullOrEmpty(taxsrch.Text))
                {
                    supbillsrch = EscapeSql(taxsrch.Text);
                }


                string stk0Display = "";
                // Without a supplier type selection the method returns before querying, leaving
                // the grid with its previous data.
                if (cmbSupplierType.SelectedValue == null)
                    return;

                // b2b keeps suppliers with a non-empty GST number and b2c those with an empty one;
                // any other value adds no condition.
                if (cmbSupplierType.SelectedValue.ToString() == "b2b")
                {
                    stk0Display = " AND i.GST != '' ";
                }
                else if (cmbSupplierType.SelectedValue.ToString() == "b2c")
                {
                    stk0Display = " AND i.GST = '' ";
                }

                // "All" is the first item LoadSupplier1 inserts, so that choice adds no supplier
                // filter; any other name must equal s.Supplier exactly.
                if (cmbSupplier.Text != "All")
                {
                    supply = " and s.Supplier = '" + EscapeSql(cmbSupplier.Text) + "' ";
                }
                // Same early return as for supplier type when no tax group is chosen.
                if (TaxGrpBy.SelectedValue == null)
                    return;
                // These fragments are the defaults for the bill layout, and the date and item
                // branches overwrite some of them. date1, stockid and time supply the blank
                // leading cells of the totals row.
                string date = " DATE_FORMAT(Date,'%d/%m/%Y') as 'Date', ";
                string date1 = " '', ";
                string time = " '' ";
                string InvId = " s.BillNo As 'BillNo',";
                string stockid = " '', ";
                string supplier = " s.Supplier As 'Supplier', ";
                string sno = " ";

                string BarCode = " items.NameAli as 'HSNCODE', ";
                // This is an assignment, not an append, so a specific tax rate replaces the b2b or
                // b2c condition set above.
                if (TaxGrpBy.Text != "All")
                {
                    stk0Display = "AND s.Tax='" + EscapeSql(TaxGrpBy.Text) + "' ";
                }
                if (TaxGrpBy.SelectedValue.ToString() == "All")
                {
                    date = " DATE_FORMAT(Date,'%d/%m/%Y') as 'Date',";
                    date1 = " '', ";
                }

                string query = "";
                string query2 = "";
                // Date layout: drops the supplier, HSN code and bill columns and groups only by
                // rate and date, so each row is one rate on one day. In VAT mode the percentage
                // column is aliased Vax% here, and con must match that alias because tax1 refers
                // to it.
                if (GroupDate.IsChecked == true)
                {
                    supplier = "";
                    BarCode = " ";
                    InvId = " ";

                    date = " DATE_FORMAT(Date,'%d/%m/%Y') as 'Date', ";
                    tax = " ";
                    date1 = " '', ";
                    sno = " ";
                    if (radioVAT.IsChecked == true)
                    {
                        con = "`Vax%`";
                        tax = "  s.Tax AS 'Vax%', ROUND(SUM(TotalPrice*100/(100+s.Tax)),2) as 'Taxable' ,  round((((ItemBuyingPrice*SUM(s.Qty-free))-SUM(itemDiscount))*s.Tax/100),2) as 'TotalTaxAmount',  ";
                        Total = " 'Total' , ROUND(SUM(Taxable),2),  ROUND(SUM(TotalTaxAmount),2), ";
                        tax1 = " " + con + ",Taxable,TotalTaxAmount ";
                    }
                    else
                    if (radioGST.IsChecked == true)
                    {
                        con = "`Tax%`";
                        tax = " s.Tax AS 'Tax%', ROUND(SUM(TotalPrice*100/(100+s.Tax)),2) as 'Taxable' , if(s.intersate = 0,round((((ItemBuyingPrice*SUM(s.Qty-free))-SUM(itemDiscount))*s.Tax/100)/2,2),0) as 'SGST', if(s.intersate = 0,\r\n                                    round((((ItemBuyingPrice*SUM(s.Qty-free))-SUM(itemDiscount))*s.Tax/100)/2,2),0) as 'CGST', if(s.intersate != 0,round((((ItemBuyingPrice*SUM(s.Qty-free))-SUM(itemDiscount))*s.Tax/100),2),0) as 'IGST',\r\n                                    round((((ItemBuyingPrice*SUM(s.Qty-free))-SUM(itemDiscount))*s.Tax/100),2) as 'TotalTaxAmount',  ";
                        Total = " 'Total' , ROUND(SUM(Taxable),2), ROUND(SUM(SGST),2), ROUND(SUM(CGST),2), ROUND(SUM(IGST),2), ROUND(SUM(TotalTaxAmount),2), ";
                        tax1 = " " + con + ",Taxable,SGST,CGST,IGST,TotalTaxAmount ";
                    }
                    // The outer SELECT has eight columns in VAT mode (Date, Quantity, DISCOUNT,
                    // three tax columns, SubTotal, FreightCharge) and eleven in GST mode.
                    // FreightCharge is the Shipment key of the bill's moredetails JSON. Rows whose
                    // Ref is Return, Stock Adjustment, Damage or Disable are left out, and BETWEEN
                    // includes both end dates.
                    query = "SELECT Date,Quantity,DISCOUNT, " + tax1 + " ,SubTotal,FreightCharge FROM ( SELECT " + date + supplier + BarCode + InvId + " Quantityin as 'Unit of Measurement',s.InvId, SUM(s.Qty) as 'Quantity', ROUND(SUM(Discount),2) AS 'DISCOUNT',   " + tax + " ROUND(SUM(TotalPrice),2) AS 'SubTotal', m.moredetails->>'$.Shipment' As 'FreightCharge'  FROM  `inventory` s LEFT OUTER JOIN supplier i ON i.SupplierId = s.SupplierId LEFT OUTER JOIN items ON s.uid = items.UID left outer join moredetails m on m.RefNo = s.InvId AND m.`Table` = 'inventory' AND m.`mode` = 'purchase'  where (s.Date between '" + taxdate1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxdate2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') AND `Ref` NOT IN  ('Return', 'Stock Adjustment', 'Damage','Disable') and (s.InvId like '%" + supbillsrch + "%' or s.Supplier like '%" + supbillsrch + "%') " + supply + stk0Display + "  GROUP BY s.tax , s.Date  ORDER BY `Date` ) x  ";
                    // The totals row starts with three blank cells from date1, stockid and time.
                    // Total follows, with the 'Total' label in the tax percentage column, then two
                    // more sums. The count must equal the outer SELECT of query, or UNION ALL
                    // fails.
                    sno = "  " + date1 + stockid + time + supplier + BarCode + InvId + ", " + Total + " ROUND(SUM(TotalTaxAmount),2), ROUND(SUM(FreightCharge),2)";
                    // Groups the same way as query and also computes TotalWithFreight: the net
                    // line value plus its tax, minus the Discound key, plus the Shipment,
                    // Additional and Roundoff keys of the JSON. COALESCE takes each missing key as
                    // 0.
                    query2 = "SELECT * FROM(SELECT " + date + supplier + BarCode + InvId + " Quantityin as 'Unit of Measurement',s.InvId, SUM(s.Qty) as 'Quantity', ROUND(SUM(Discount), 2) AS 'DISCOUNT',   " + tax + " ROUND(SUM(TotalPrice),2) AS 'SubTotal', m.moredetails->>'$.Shipment' As 'FreightCharge', round(sum((ItemBuyingPrice*((s.Qty)-free)-itemDiscount)+((ItemBuyingPrice*((s.Qty)-free))-itemDiscount)*Tax/100),2)- COALESCE(m.`MoreDetails`->>'$.Discound',0) + COALESCE(m.`MoreDetails`->>'$.Shipment',0) + COALESCE(m.`MoreDetails`->>'$.Additional',0) + COALESCE(m.`MoreDetails`->>'$.Roundoff',0) as 'TotalWithFreight'  FROM  `inventory` s LEFT OUTER JOIN supplier i ON i.SupplierId = s.SupplierId LEFT OUTER JOIN items ON s.uid = items.UID left outer join moredetails m on m.RefNo = s.InvId AND m.`Table` = 'inventory' AND m.`mode` = 'purchase'  where (s.Date between '" + taxdate1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxdate2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `Ref` NOT IN  ('Return', 'Stock Adjustment', 'Damage','Disable') and (s.InvId like '%" + supbillsrch + "%' or s.Supplier like '%" + supbillsrch + "%') " + supply + stk0Display + "  GROUP BY s.tax , s.Date  ) x ";
                }
                else if (grpitems.IsChecked == true)
                {
                    // Item layout: one row per item per bill per day, with an extra Item Name
                    // column, which is why date1 carries two blank cells here.
                    date = " DATE_FORMAT(Date,'%d/%m/%Y') as 'Date', ";
                    date1 = " '','', ";
                    sno = " ";
                    value = " s.Itemname as 'Item Name', ";
                    // Spreads a bill's freight across its items by value: buying price times qty,
                    // divided by the bill's TotalWithFreight from the join added in aswepost,
                    // times the bill's Shipment. An item worth 200 on a 1000 bill with 50 freight
                    // gets 10.
                    query = "SELECT Date,`Item Name`, `HSNCODE`,Supplier, BillNo, InvId,`Unit of Measurement`,Quantity,DISCOUNT," + tax1 + " ,SubTotal,round(((ItemBuyingPrice*qty) / TotalWithFreight) *FreightCharge,2) as 'FreightCharge',(SubTotal+round(((ItemBuyingPrice*qty) / TotalWithFreight) *FreightCharge,2)) as 'TotalWithFreight' FROM ( SELECT " + date + value + supplier + BarCode + InvId + " InvId, ItemBuyingPrice,s.Qty-free as 'qty',Quantityin as 'Unit of Measurement', SUM(s.Qty) as 'Quantity', ROUND(SUM(Discount),2) AS 'DISCOUNT',   " + tax + " ROUND(SUM(TotalPrice),2) AS 'SubTotal', m.moredetails->>'$.Shipment' As 'FreightCharge'   FROM  `inventory` s LEFT OUTER JOIN supplier i ON i.SupplierId = s.SupplierId LEFT OUTER JOIN items ON s.uid = items.UID left outer join moredetails m on m.RefNo = s.InvId  AND m.`Table` = 'inventory' AND m.`mode` = 'purchase'  where (s.Date between '" + taxdate1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxdate2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') AND `Ref` NOT IN  ('Return', 'Stock Adjustment', 'Damage','Disable') and (s.InvId like '%" + supbillsrch + "%' or s.Supplier like '%" + supbillsrch + "%') " + supply + stk0Display + "  GROUP BY s.InvId,s.Itemname,s.Date  ORDER BY `Date`) x ";
                    // Nine leading blanks (two from date1, one each from stockid and time, and
                    // five literal) sit under Date through DISCOUNT. The tax totals and the
                    // SubTotal, FreightCharge and TotalWithFreight sums follow.
                    sno = "  " + date1 + stockid + time + ",'','','','','', " + Total + " ROUND(SUM(SubTotal),2), ROUND(SUM(FreightCharge),2), ROUND(SUM(TotalWithFreight),2) ";
                    // Joins its own per-bill TotalPrice sum on InvId, because the freight share is
                    // computed inside this inner select.
                    query2 = "SELECT * FROM ( SELECT " + date + value + supplier + BarCode + InvId + " InvId, Quantityin as 'Unit of Measurement', SUM(s.Qty) as 'Quantity', ROUND(SUM(Discount),2) AS 'DISCOUNT',   " + tax + " ROUND(SUM(TotalPrice),2) AS 'SubTotal', round(((ItemBuyingPrice*s.qty) / TotalWithFreight) * m.`MoreDetails`->>'$.Shipment',2) As 'FreightCharge', ROUND(SUM(TotalPrice),2)+round(((ItemBuyingPrice*s.Qty-free) / TotalWithFreight) * ((ItemBuyingPrice*s.qty) / TotalWithFreight) * m.`MoreDetails`->>'$.Shipment',2)  as 'TotalWithFreight'  FROM  `inventory` s LEFT OUTER JOIN supplier i ON i.SupplierId = s.SupplierId LEFT OUTER JOIN items ON s.uid = items.UID left outer join moredetails m on m.RefNo = s.InvId  AND m.`Table` = 'inventory' AND m.`mode` = 'purchase' left outer join (select round(sum(TotalPrice),2) as 'TotalWithFreight', `InvId` as 'iddd' from inventory group by InvId) x on s.InvId = x.iddd  where (s.Date between '" + taxdate1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxdate2.SelectedDate.Value.ToString("yyyy-MM-dd") + "')  AND `Ref` NOT IN  ('Return', 'Stock Adjustment', 'Damage','Disable') and (s.InvId like '%" + supbillsrch + "%' or s.Supplier like '%" + supbillsrch + "%') " + supply + stk0Display + "  GROUP BY s.InvId,s.Itemname,s.Date ) x";
                }
                else
                {
                    // Bill layout (neither check box): groups by rate, date and InvId, so a bill
                    // with two tax rates gives two rows.
                    query = "SELECT Date,Supplier ,HSNCODE, BillNo, InvId,`Unit of Measurement`,Quantity,DISCOUNT," + tax1 + " ,SubTotal,FreightCharge,TotalWithFreight FROM ( SELECT " + date + supplier + BarCode + InvId + " InvId, Quantityin as 'Unit of Measurement', SUM(s.Qty) as 'Quantity', ROUND(SUM(Discount),2) AS 'DISCOUNT',   " + tax + " ROUND(SUM(TotalPrice),2) AS 'SubTotal', m.moredetails->>'$.Shipment' As 'FreightCharge'   FROM  `inventory` s LEFT OUTER JOIN supplier i ON i.SupplierId = s.SupplierId LEFT OUTER JOIN items ON s.uid = items.UID left outer join moredetails m on m.RefNo = s.InvId  AND m.`Table` = 'inventory' AND m.`mode` = 'purchase'  where (s.Date between '" + taxdate1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxdate2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `Ref` NOT IN  ('Return', 'Stock Adjustment', 'Damage','Disable') and (s.InvId like '%" + supbillsrch + "%' or s.Supplier like '%" + supbillsrch + "%') " + supply + stk0Display + "  GROUP BY s.tax , s.Date , s.InvId  ORDER BY `Date`) x ";
                    // Eight blank cells line up with Date, Supplier, HSNCODE, BillNo, InvId, Unit
                    // of Measurement, Quantity and DISCOUNT.
                    sno = "  " + date1 + stockid + time + ",'','','','','', " + Total + " ROUND(SUM(SubTotal),2), ROUND(SUM(FreightCharge),2), ROUND(SUM(TotalWithFreight),2) ";
                    // The totals row sums this query's JSON-adjusted TotalWithFreight, while the
                    // TotalWithFreight shown on detail rows comes from the join appended to query.
                    query2 = "SELECT * FROM ( SELECT " + date + supplier + BarCode + InvId + " InvId, Quantityin as 'Unit of Measurement', SUM(s.Qty) as 'Quantity', ROUND(SUM(Discount),2) AS 'DISCOUNT',   " + tax + " ROUND(SUM(TotalPrice),2) AS 'SubTotal', m.moredetails->>'$.Shipment' As 'FreightCharge', round(sum((ItemBuyingPrice*((s.Qty)-free)-itemDiscount)+((ItemBuyingPrice*((s.Qty)-free))-itemDiscount)*Tax/100),2)- COALESCE(m.`MoreDetails`->>'$.Discound',0) + COALESCE(m.`MoreDetails`->>'$.Shipment',0) + COALESCE(m.`MoreDetails`->>'$.Additional',0) + COALESCE(m.`MoreDetails`->>'$.Roundoff',0) as 'TotalWithFreight'   FROM  `inventory` s LEFT OUTER JOIN supplier i ON i.SupplierId = s.SupplierId LEFT OUTER JOIN items ON s.uid = items.UID left outer join moredetails m on m.RefNo = s.InvId  AND m.`Table` = 'inventory' AND m.`mode` = 'purchase'  where (s.Date between '" + taxdate1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxdate2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `Ref` NOT IN  ('Return', 'Stock Adjustment', 'Damage','Disable') and (s.InvId like '%" + supbillsrch + "%' or s.Supplier like '%" + supbillsrch + "%') " + supply + stk0Display + "  GROUP BY s.tax , s.Date , s.InvId ) x";
                }

                string aswepost = "";
                if (GroupDate.IsChecked == true)
                {
                    // The date layout selects no TotalWithFreight, so it needs no per-bill join.
                    aswepost = query + " UNION ALL SELECT " + sno + " FROM ( " + query2 + " )e ";
                }
                else
                {
                    // The join after derived table x supplies TotalWithFreight, the sum of
                    // TotalPrice over every inventory row of the bill regardless of the date
                    // range. The outer SELECT of the item and bill layouts reads it.
                    aswepost = query + "left outer join (select round(sum(TotalPrice),2) as 'TotalWithFreight', `InvId` as 'iddd' from inventory group by InvId) s on x.InvId = s.iddd " + " UNION ALL SELECT " + sno + " FROM ( " + query2 + " )e ";

                }

                // The grid is rebound only when the query succeeds; on an exception it keeps its
                // previous content.
                taxgrid.DataContext = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(aswepost);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Shrinks by 1 only while the size is above 2, so from 3 it goes to 2 and stops.
            if (taxgrid.FontSize > 2)
            {
                taxgrid.FontSize = taxgrid.FontSize - 1;
            }
        }
        /// <summary>
        /// Fills TaxGrpBy with "All" followed by each distinct VAT value from items, in ascending
        /// order. "All" is added only when a table comes back, but index 0 is selected either way,
        /// and purchasetax reads that selection.
        /// </summary>
        public void loadTaxGroups()
        {
            TaxGrpBy.Items.Clear();
            DataTable dataTable = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT distinct(VAT) AS 'Tax' FROM items ORDER BY VAT;");

            ComboBoxItem comboBoxItemall = new ComboBoxItem();
            comboBoxItemall.Content = "All";

            if (dataTable != null)
            {
                TaxGrpBy.Items.Add(comboBoxItemall);
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    ComboBoxItem comboBoxItem2 = new ComboBoxItem();
                    comboBoxItem2.Content = dataRow["Tax"];
                    TaxGrpBy.Items.Add(comboBoxItem2);
                }
            }
            TaxGrpBy.SelectedIndex = 0;

        }

        /// <summary>
        /// Because it is async void, Grid_Loaded cannot await it, and failures surface only through
        /// the catch here. The list is cleared after the query returns, so the old entries remain
        /// until then.
        /// </summary>
        public async void LoadSupplier1()
        {
            try
            {
                DataTable dataTable = await ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT * FROM `supplier` order by `Supplier` asc; ", true);


                cmbSupplier.Items.Clear();
                ComboBoxItem comboBoxItemall = new ComboBoxItem();
                comboBoxItemall.Content = "All";

                if (dataTable != null)
                {
                    cmbSupplier.Items.Add(comboBoxItemall);
                    foreach (DataRow dataRow in dataTable.Rows)
                    {

                        ComboBoxItem newBox = new ComboBoxItem();
                        newBox.Content = dataRow["Supplier"].ToString();
                        cmbSupplier.Items.Add(newBox);
                    }
                    // Selecting index 0 makes "All" the default, which purchasetax treats as no
                    // supplier filter.
                    cmbSupplier.SelectedIndex = 0;

                }
            }
            catch
            {
                MessageBox1.ShowMD("Error in Supplier Load");
            }
        }
        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            // Has no upper limit, unlike the minus button.
            taxgrid.FontSize = taxgrid.FontSize + 1;
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadSupplier1 returns at its first await, so loadTaxGroups can finish before the
            // supplier list is filled.
            LoadSupplier1();
            loadTaxGroups();
        }
    }
}
