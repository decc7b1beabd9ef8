/*
 * Builds a sales tax report by assembling MySQL query text from the state of the filter check
 * boxes and combo boxes, and binds the result to the grid taxreportg. The same load also runs two
 * more queries of the same shape, limited to zero-rate and non-zero-rate lines, and stores their
 * totals in Taxtotals. purchasetax does the same kind of zero-rate and taxed split over the
 * inventory table for purchases. btnVat_Click reads the sales totals left by the last load,
 * refreshes the purchase totals, and passes both to an Excel export, so a report search must run
 * first for the sales figures to match the chosen range. UserControl_Loaded sets the defaults that
 * the other handlers rely on, including both date pickers.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.cs;
using static ZendeRix.VM.PelbeVanReportModel;
using ZendeRix.Models;
using PelbeVan.Accounts;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for salestaxreport.xaml
    /// </summary>
    public partial class SalesTaxReport : UserControl
    {
        private ZendeRix.VM.SalesTaxReportVM VM = new ();
        /// <summary>
        /// Shared totals object. LoadSalesTaxReport writes the sales fields, purchasetax writes the
        /// purchase fields, and btnVat_Click reads both, so the order of those calls decides which
        /// period and filters the exported values reflect.
        /// </summary>
        ZendeRix.Models.SalesModel.salesVatTotal Taxtotals= new ();
        public SalesTaxReport()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The search button and GroupBySalesTax_Click both rebuild the whole report from the
        /// current control state; no earlier query text is reused.
        /// </summary>
        private void SalesTaxReportSearch_Click_153(object sender, RoutedEventArgs e)
        {
            LoadSalesTaxReport();
        }
        /// <summary>
        /// Each fragment starts with its invoice-wise default and is then overridden by the checked
        /// options in a fixed order. A later block replaces what an earlier one set, and GrpByDate
        /// is applied last of the grouping options. The fragments are then joined into three
        /// queries: one for the grid, one for zero-rate lines and one for taxed lines. Only the
        /// final row of the last two is read into Taxtotals.
        /// </summary>
        private void LoadSalesTaxReport()
        {
            try
            {
                // Called on the shared totals object at the start of every load, before any query
                // runs and before the new totals are assigned further down.
                this.Taxtotals.Dispose();
                // The defaults give one row per VAT rate per invoice, with HSN code, unit, date
                // and customer columns. _sql2 holds the leading blank cells of the grand-total row
                // that is appended with UNION ALL. Its number of blanks has to match the leading
                // text columns of the row query, so that 'Total' and each SUM land under the right
                // columns and the union has equal column counts.
                string _groupby = " GROUP BY s.vat,s.InvoiceNo ";
                string _HSNcode = " s.Alias as 'HSN CODE', ";
                string _sql1 = "";
                string _sql2 = " '','', ";
                string _Bill = "";
                string _itemwise = "";
                string _unitRate = "";
                string _pqr = "s.Qtyin as 'Unit of Measurement',";
                string _Inv = " s.InvoiceNo, ";
                string _Date = " DATE_FORMAT(date,'%d/%m/%Y') AS Date, ";
                string _custname = " CosName As 'Customer', ";
                // Any selection other than "All" limits rows to that VAT rate. The value is
                // escaped with MySqlHelper.EscapeString before it is placed inside the quoted
                // literal.
                if (taxReporttaxtxt.Text != "All")
                {

                    _Bill = "AND  s.`vat`='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(taxReporttaxtxt.Text) + "' ";

                }
                // HSN-wise: drops the invoice and customer columns and groups by the item alias
                // and IGST, so each HSN code and IGST pair gets one row across all invoices in the
                // range.
                if (chk_HSNwise.IsChecked == true)
                {
                    _Inv = "";
                    _custname = "";
                    _groupby = " GROUP BY Alias, IGST";
                }
                // Item-wise: adds the item column, drops date, invoice and customer, and groups by
                // item and IGST. Because this block runs after the HSN block, checking both gives
                // item-wise grouping with the HSN column still present.
                if (gpitem.IsChecked == true)
                {
                    _itemwise = " s.Item as 'Item', ";
                    _groupby = " GROUP BY Item, IGST ";
                    _Date = "";
                    _Inv = "";
                    _custname = "";
                }
                // This block runs after the HSN and item blocks, so checking it together with them
                // puts back every column and the grouping they cleared. It does not touch
                // _unitRate.
                if (chk_InvoiceNo.IsChecked == true)
                {
                    _groupby = " GROUP BY s.vat,s.InvoiceNo ";
                    _HSNcode = " s.Alias as 'HSN CODE', ";
                    _sql1 = "";
                    _sql2 = " '','', ";
                    _Date = " DATE_FORMAT(date,'%d/%m/%Y') AS Date, ";
                    _pqr = "s.Qtyin as 'Unit of Measurement',";
                    _custname = " CosName As 'Customer', ";
                    _Inv =" s.InvoiceNo, ";
                    _itemwise = "";
                }
                // All-details mode adds the item name and a unit rate rounded to CurrencyDecimal,
                // and groups by invoice, item and date. _sql2 gets four blanks here because the
                // row has more leading text columns. The block comes after chk_InvoiceNo, so its
                // grouping wins when both are checked.
                if (AllDetails.IsChecked == true)
                {
                    _itemwise = " s.Item as 'Item', ";
                    _HSNcode = " Alias as 'HSN CODE', ";
                    _unitRate = $" ROUND(Price, {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'Unit Rate', ";
                    _groupby = " GROUP BY s.InvoiceNo, Item, s.date ";
                    _sql2 = " '','','', '', ";
                }
                // Single-tax layout. TaxableValue is SUM(GTotal - TaxAmd), TotalGST is SUM(TaxAmd)
                // and SubTotal is SUM(GTotal). For example, one line with GTotal 118 and TaxAmd 18
                // gives taxable 100, tax 18 and subtotal 118. _sql1 starts with _custname, so the
                // customer column appears only when no earlier option cleared it. The tax number
                // is the customer GSTIN, falling back to the supplier GST when Cosid matches a
                // supplier.
                if (sigleTaxChkBox.IsChecked == true)
                {
                    _sql1 = _custname + $" COALESCE(GSTIN, sp.GST) as 'TaxNo', s.Vat AS 'VAT%', ROUND(SUM(GTotal - TaxAmd), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'TaxableValue', ROUND(SUM(TaxAmd), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'TotalGST', ROUND(SUM(GTotal),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'SubTotal', Coalesce(s.moredetails->>'$.Shipmentx.ShipmentCharge',0) as 'FreightCharge' ";
                    // The totals row sums the inner result by its aliases (TaxableValue, TotalGST,
                    // SubTotal, FreightCharge, GrandTotal). This is why the source query formw
                    // must expose those names, including GrandTotal.
                    _sql2 = _sql2 + $" '','','','','','','','Total',ROUND(SUM(TaxableValue), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(TotalGST), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(SubTotal), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(FreightCharge), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(GrandTotal), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) ";
                }
                else if (chk_gstreport.IsChecked == true)
                {
                    // IGST is taxable × IGST/100. CGST and SGST are each half of TaxAmd, but only
                    // when the group's summed IGST is 0; otherwise both are 0. Example: taxable
                    // 100, TaxAmd 18, IGST 0 gives CGST 9, SGST 9, IGST 0. With IGST 18 the row
                    // shows IGST 18, CGST 0, SGST 0.
                    if (gpitem.IsChecked == true)
                    {
                        _sql1 = _custname+ $" COALESCE(GSTIN, sp.GST) AS 'GST No', s.Vat AS 'GST%', ROUND(SUM(GTotal - TaxAmd), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'TaxableValue', ROUND(SUM((GTotal - TaxAmd)*(IGST/100)), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'IGST', IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), 0) AS 'CGST', IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), 0) AS 'SGST', ROUND(SUM(TaxAmd), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'TotalGST', ROUND(SUM(GTotal), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'SubTotal', Coalesce(s.moredetails->>'$.Shipmentx.ShipmentCharge',0) as 'FreightCharge' ";
                        // Fewer blanks than the invoice-wise padding, because item-wise mode has
                        // already removed the date, invoice and customer columns from the row
                        // query.
                        _sql2 = _sql2+ $" '','','','','','Total',ROUND(SUM(TaxableValue), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(IGST), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(CGST), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(SGST), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(TotalGST), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(SubTotal), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(FreightCharge), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(GrandTotal), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) ";
                    }
                    else if (chk_HSNwise.IsChecked == true)
                    {
                        _sql1 = _custname + $" COALESCE(GSTIN, sp.GST) AS 'GST No', s.Vat AS 'GST%', ROUND(SUM(GTotal - TaxAmd), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'TaxableValue', ROUND(SUM((GTotal - TaxAmd)*(IGST/100)), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'IGST', IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), 0) AS 'CGST', IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), 0) AS 'SGST', ROUND(SUM(TaxAmd), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'TotalGST', ROUND(SUM(GTotal), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'SubTotal', Coalesce(s.moredetails->>'$.Shipmentx.ShipmentCharge',0) as 'FreightCharge' ";
                        _sql2 = _sql2 + $" '','','','','', 'Total', ROUND(SUM(TaxableValue),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(IGST),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(SGST),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(SGST),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(TotalGST),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(SubTotal),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(FreightCharge),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(GrandTotal),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})";
                    }
                    else
                    {
                        // Invoice-wise and all-details GST layout. The base padding in _sql2
                        // already differs between those two modes, and this append adds the same
                        // run of blanks for both.
                        _sql1 = _custname + $" COALESCE(GSTIN, sp.GST) AS 'GST No', s.Vat AS 'GST%', ROUND(SUM(GTotal - TaxAmd), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'TaxableValue', ROUND(SUM((GTotal - TaxAmd)*(IGST/100)), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'IGST', IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), 0) AS 'CGST', IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), 0) AS 'SGST', ROUND(SUM(TaxAmd), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'TotalGST', ROUND(SUM(GTotal), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'SubTotal', Coalesce(s.moredetails->>'$.Shipmentx.ShipmentCharge',0) as 'FreightCharge' ";
                        _sql2 = _sql2 + " '','','','','','','','Total',ROUND(SUM(TaxableValue),2), ROUND(SUM(IGST),2), ROUND(SUM(CGST),2), ROUND(SUM(SGST),2), ROUND(SUM(TotalGST),2), ROUND(SUM(SubTotal),2),ROUND(SUM(FreightCharge),2), ROUND(SUM(GrandTotal),2) ";
                    }
                }

                // B2B keeps only rows whose joined customer has a non-empty GSTIN. A sale with no
                // matching customer row has a NULL GSTIN, and NULL != '' is not true in SQL, so
                // such sales are left out.
                if (Cmb_CustTypeSalesTax.Text == "B2B")
                {

                    _Bill += " AND  customer.`GSTIN`!='' ";
                }
                // A bill mode other than "All" or "Bill1" restricts invoicetype to that mode.
                // "Bill1" together with invoice type "All" takes both 'Bill1' and 'Return' rows.
                // "Bill1" with invoice type "Invoice" or "Return" adds no mode filter here, and
                // the invoice-type conditions below decide instead.
                string _modetypefilter = "";
                if (BillModeCmb.Text != "All" && BillModeCmb.Text != "Bill1")
                {

                    _modetypefilter = " and invoicetype = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(BillModeCmb.Text) + "' ";
                }
                else if (Cmb_InvoiceType.Text == "All" && BillModeCmb.Text == "Bill1")
                {
                    _modetypefilter += "and (s.invoicetype = 'Bill1' or s.invoicetype = 'Return')";
                }
                // B2C keeps rows whose customer GSTIN is empty or whose sale has an empty customer
                // name. A sale with no customer record has a NULL GSTIN, so it passes only through
                // the empty-name test.
                if (Cmb_CustTypeSalesTax.Text == "B2C")
                {

                    _Bill += " AND (customer.`GSTIN`='' or s.`CosName`='' ) ";
                }
                // These two conditions exclude each other, so "Invoice" drops returns and "Return"
                // keeps only returns. Any other value adds neither.
                if (Cmb_InvoiceType.Text == "Invoice")
                {
                    _Bill += "and s.invoicetype != 'Return' ";
                }
                if (Cmb_InvoiceType.Text == "Return")
                {
                    _Bill += "and s.invoicetype = 'Return' ";
                }
                // Date-wise grouping replaces the column set built above: no invoice, HSN, unit,
                // customer or tax-number columns, and one row per VAT rate, date and IGST. _sql2
                // is rebuilt from scratch with four blanks. Its totals stop at FreightCharge
                // because the date-wise row query has no GrandTotal column.
                if (GrpByDate.IsChecked == true)
                {
                    _Inv = "";
                    _HSNcode = "";
                    _pqr = "";
                    _sql1 = $" s.Vat AS 'Tax%', ROUND(SUM(GTotal - TaxAmd), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'TaxableValue',\r\nROUND(SUM((GTotal - TaxAmd)*(IGST/100)), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'IGST', IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, \r\n{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), 0) AS 'CGST', IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), 0) AS 'SGST', ROUND(SUM(TaxAmd), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'TotalGST', ROUND(SUM(GTotal), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'SubTotal', Coalesce(s.moredetails->>'$.Shipmentx.ShipmentCharge',0) as 'FreightCharge' ";
                    _groupby = " GROUP BY s.vat,s.date, IGST ";
                    _sql2 = $" '','','','','Total',ROUND(SUM(TaxableValue), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(IGST), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(SGST), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(SGST), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(TotalGST), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(SubTotal), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(FreightCharge), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})";
                }
                // The grid query takes three shapes. Date-wise has no GrandTotal. HSN-wise and
                // item-wise compute GrandTotal inline as SUM(GTotal) plus the roundoff stored in
                // the sale's JSON details. The default shape selects `GrandTotal` from a
                // per-invoice join that is appended later.
                string sql = "";
                if (GrpByDate.IsChecked == true)
                {
                    // The range comes from the two date pickers as yyyy-MM-dd, and BETWEEN
                    // includes both ends. Disabled bills and 'Bill4' invoices are always excluded.
                    // If a picker has no date, SelectedDate.Value throws
                    // InvalidOperationException, which the catch below reports.
                    sql = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + " FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + _Bill + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";
                }
                else
                {
                    if (chk_HSNwise.IsChecked == true)
                    {
                        sql = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $"ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply'," + _sql1 + $", ROUND(SUM(GTotal) + Coalesce(s.moredetails->>'$.Shipmentx.roundoff',0), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})  AS 'GrandTotal' FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + _Bill + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";
                    }
                    else if(gpitem.IsChecked == true)
                    {
                        sql = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + $", ROUND(SUM(GTotal) + Coalesce(s.moredetails->>'$.Shipmentx.roundoff',0), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})  AS 'GrandTotal' FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + _Bill + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";
                    }
                    else
                    {
                        // The outer `GrandTotal` here is not produced by the inner query. It
                        // resolves only once the per-invoice join is appended when sys is built.
                        sql = "SELECT x.*, `GrandTotal` FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + " FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + _Bill + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x";
                    }

                }

                // Same row query, but it always carries an inline GrandTotal column. It serves as
                // the source of the totals row in every mode, so SUM(GrandTotal) in _sql2 can
                // resolve even when the grid query has no such column.
                string formw = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity'," + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply'," + _sql1 + $",ROUND(SUM(GTotal) + Coalesce(s.moredetails->>'$.Shipmentx.roundoff',0), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})  AS 'GrandTotal' FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + _Bill + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo)x ";

                // The final grid text is the row query followed by UNION ALL and a single totals
                // row computed over formw. In a UNION the column names come from the first SELECT,
                // so the totals row appears under the row query's headers.
                string sys = "";
                if (gpitem.IsChecked == true)
                {
                    sys = sql + " UNION ALL SELECT " + _sql2 + " FROM (" + formw + ")xx ";
                }
                else if (GrpByDate.IsChecked == true)
                {
                    sys = sql + " UNION ALL SELECT " + _sql2 + " FROM (" + formw + ")xx ";
                }
                else if (chk_HSNwise.IsChecked == true)
                {
                    sys = sql + " UNION ALL SELECT " + _sql2 + " FROM (" + formw + ")xx ";
                }
                else
                {
                    // Default mode joins a per-invoice grand total: SUM(GTotal) over every
                    // sales_items line of that invoice, plus the roundoff from the moredetails row
                    // whose RefNo equals the invoice number. The join matches on invoice number
                    // only. An invoice with lines at 5% and 12% therefore shows the same
                    // full-invoice GrandTotal on both of its rows.
                    sys = sql + $" left outer join (SELECT ROUND(SUM(GTotal) + Coalesce(m.moredetails->>'$.Shipmentx.roundoff',0), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})  AS 'GrandTotal',`InvoiceNo` FROM `sales_items` left join(select * from moredetails)m on m.RefNo = InvoiceNo GROUP BY `InvoiceNo`) s ON x.`InvoiceNo` = s.`InvoiceNo`  UNION ALL SELECT " + _sql2 + " FROM ( " + formw + ")xx ";
                }
                // Passes the finished SQL to the message service's Debug call before the query
                // runs.
                ZendeRix.cs.MessageBox2.GetService().Debug(sys, "");
                taxreportg.DataContext = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(sys, "");
                // The zero-rate totals query reuses every fragment but swaps _Bill for a fixed
                // vat='0' condition. The tax-rate, B2B/B2C and invoice-type conditions therefore
                // do not apply to it, while the date range and bill-mode filter still do.
                string newsql = "";
                var newsql2 = "AND  s.`vat`='0' ";
                if (GrpByDate.IsChecked == true)
                {
                    newsql = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply'," + _sql1 + " FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + newsql2 + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";

                }
                else
                {
                    if (chk_HSNwise.IsChecked == true)
                    {
                        newsql = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + $", ROUND(SUM(GTotal) + Coalesce(s.moredetails->>'$.Shipmentx.roundoff',0), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})  AS 'GrandTotal' FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId  where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + newsql2 + " " + _groupby+ " ORDER BY s.date ,s.InvoiceNo ) x ";

                    }
                    else if (gpitem.IsChecked == true)
                    {
                        newsql = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + $",ROUND(SUM(GTotal) + Coalesce(s.moredetails->>'$.Shipmentx.roundoff',0), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})  AS 'GrandTotal' FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + newsql2 + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";

                    }
                    else
                    {
                        newsql = "SELECT x.*,`GrandTotal` FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + " FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + newsql2 + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";

                    }
                }
                // The source for the zero-rate totals row, with the inline GrandTotal so that the
                // sums in _sql2 resolve.
                string newform = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + $" , ROUND(SUM(GTotal) + Coalesce(s.moredetails->>'$.Shipmentx.roundoff',0), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})  AS 'GrandTotal' FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId  where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + newsql2 + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";

                string tablename = "";
                if (gpitem.IsChecked == true)
                {
                    tablename = newsql + " UNION ALL SELECT " + _sql2 + " FROM ( " + newform + ")xx ";
                }
                else if (GrpByDate.IsChecked == true)
                {
                    tablename = newsql + " UNION ALL SELECT " + _sql2 + " FROM ( " + newform + ")xx ";
                }
                else if (chk_HSNwise.IsChecked == true)
                {
                    tablename = newsql + " UNION ALL SELECT " + _sql2 + " FROM ( " + newform + ")xx ";
                }
                else
                {
                    // In default mode this per-invoice GrandTotal rounds to two places and adds no
                    // roundoff. It is not shown in the grid, since only the totals row is read
                    // from this result.
                    tablename = newsql + " left outer join ( SELECT ROUND(SUM(GTotal), 2)  AS 'GrandTotal',`InvoiceNo` FROM `sales_items` GROUP BY `InvoiceNo`) s ON x.`InvoiceNo` = s.`InvoiceNo`\r\n                            UNION ALL SELECT " + _sql2 + " FROM ( " + newform + ")xx ";
                }
                // Runs the zero-rate query only to collect its total. The result is not bound to
                // any control.
                var tdata = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(tablename, "");
                // A null result ends the load here. The taxed-line totals are then not recomputed.
                if (tdata == null) { return; }
                // Each iteration overwrites the field, so the value left is from the last row,
                // which is the UNION ALL totals row. Its TaxableValue position holds the rounded
                // sum. For example, zero-rate rows with taxable 40 and 60 leave Sum_Subtotal_sales
                // = 100.
                foreach (DataRow row in tdata.Rows)
                {
                    this.Taxtotals.Sum_Subtotal_sales = Math.Round(ZendeRix.cs.ZendeRixHelper.ToDouble(row["TaxableValue"].ToString()), 2);

                }
                string newsql3 = "";
                // Taxed-line totals query: the same fragments with _Bill swapped for vat > '0',
                // and the same exclusions as the zero-rate query.
                var newsql4 = "AND  s.`vat`>'0' ";
                if (GrpByDate.IsChecked == true)
                {
                    newsql3 = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity'," + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + " FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + newsql4 + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";

                }
                else
                {
                    if (chk_HSNwise.IsChecked == true)
                    {
                        newsql3 = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + $", ROUND(SUM(GTotal) + Coalesce(s.moredetails->>'$.Shipmentx.roundoff',0), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})  AS 'GrandTotal' FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId  where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + newsql4 + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";

                    }
                    else if (gpitem.IsChecked == true)
                    {
                        newsql3= "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + $", ROUND(SUM(GTotal) + Coalesce(s.moredetails->>'$.Shipmentx.roundoff',0), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})  AS 'GrandTotal' FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId  where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + newsql4 + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";

                    }
                    else
                    {
                        newsql3 = "SELECT x.*, `GrandTotal` FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity', " + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', COALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply', " + _sql1 + " FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "')  and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + newsql4 + " " + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";

                    }
                }
                // The source for the taxed totals row. The embedded \r\n sequences are only line
                // breaks inside the SQL text.
                string newform2 = "SELECT x.* FROM ( SELECT " + _Date + _HSNcode + _Inv + _itemwise + " SUM(s.Qty) as 'Quantity'," + _unitRate + _pqr + $" ROUND(SUM((s.price * s.Disc) / 100), {ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Discount', \r\nCOALESCE(customer.moredetails->>'$.cusmores.State', '') AS 'PlaceofSupply'," + _sql1 + $",ROUND(SUM(GTotal) + Coalesce(s.moredetails->>'$.Shipmentx.roundoff',0),\r\n{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal})  AS 'GrandTotal' FROM `sales_items` s LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = \r\ncustomer.id left outer join supplier sp ON  s.Cosid = sp.SupplierId where (`date` between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and  `BillStatus`  != 'Disable' and invoicetype!='Bill4' " + _modetypefilter + " " + newsql4 + " \r\n" + _groupby + " ORDER BY s.date ,s.InvoiceNo ) x ";

                string tablename3 = "";
                if (gpitem.IsChecked == true)
                {
                    tablename3 = newsql3 + " UNION ALL SELECT " + _sql2 + " FROM ( " + newform2 + ")xx ";

                }
                else if (GrpByDate.IsChecked == true)
                {
                    tablename3 = newsql3 + " UNION ALL SELECT " + _sql2 + " FROM ( " + newform2 + ")xx ";
                }
                else if (chk_HSNwise.IsChecked == true)
                {
                    tablename3 = newsql3 + " UNION ALL SELECT " + _sql2 + " FROM ( " + newform2 + ")xx ";
                }
                else
                {
                    tablename3 = newsql3 + " left outer join ( SELECT ROUND(SUM(GTotal), 2)  AS 'GrandTotal',`InvoiceNo` FROM `sales_items` GROUP BY `InvoiceNo`) s ON x.`InvoiceNo` = s.`InvoiceNo` \r\n                            UNION ALL SELECT " + _sql2 + " FROM ( " + newform2 + ")xx ";
                }
                // As with the zero-rate query, this result is used only for its last row and is
                // not displayed.
                var tdata2 = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(tablename3, "");
                if (tdata2 == null) { return; }
                // Keeps the last row, which is the totals row. Sum_Gtotal_sales gets the taxable
                // value of taxed lines and Sum_Gst_sales their total tax, both rounded to two
                // places. Example: taxed rows with taxable 100 and 200 and tax 12 and 24 leave 300
                // and 36.
                foreach (DataRow row1 in tdata2.Rows)
                {
                    this.Taxtotals.Sum_Gtotal_sales = Math.Round(ZendeRix.cs.ZendeRixHelper.ToDouble(row1["TaxableValue"].ToString()), 2);
                    this.Taxtotals.Sum_Gst_sales = Math.Round(ZendeRix.cs.ZendeRixHelper.ToDouble(row1["TotalGST"].ToString()), 2);
                }
            }
            catch (Exception showerr)
            {
                // Any exception, including a missing picker date or a failed query, is shown as a
                // message. Totals assigned before the failure keep their new values.
                PelbeVan.cs.MessageBox1.ShowMD(showerr.Message, "");
            }
        }
        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Shrinks only while the size is above 2, so the smallest size reachable from this
            // button is 2.
            if (taxreportg.FontSize > 2) taxreportg.FontSize = taxreportg.FontSize - 1;
        }
        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            taxreportg.FontSize = taxreportg.FontSize + 1;
        }
        /// <summary>
        /// Refills the tax filter with "All" followed by each distinct VAT rate from items, in
        /// ascending order. "All" is added only when the query returns a table. SelectedIndex 0
        /// then selects "All", which is the text LoadSalesTaxReport treats as "no rate filter".
        /// </summary>
        public void loadTaxGroups(ComboBox comboBox)
        {
            comboBox.Items.Clear();
            var stu = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT distinct(VAT) AS 'Tax' FROM items ORDER BY VAT;", "");

            ComboBoxItem cbi = new ComboBoxItem();
            cbi.Content = "All";

            if (stu != null)
            {
                comboBox.Items.Add(cbi);
                foreach (DataRow row in stu.Rows)
                {
                    ComboBoxItem cbi1 = new ComboBoxItem();
                    cbi1.Content = row["Tax"];
                    comboBox.Items.Add(cbi1);
                }

            }
            comboBox.SelectedIndex = 0;

        }
        private void Btn_ExportSalestax_Click(object sender, RoutedEventArgs e)
        {
            // Exports the grid as currently bound, so it holds whatever the last search produced.
            // The title shows the range as dd/MM/yyyy.
            PelbeVanExcelHelper.toExcel("Sales Tax Report From " + taxda1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + taxda2.SelectedDate.Value.ToString("dd/MM/yyyy"), taxreportg);
        }
        private void Button_Click_212(object sender, RoutedEventArgs e)
        {
            // Sends the current grid to print with the PdfPrint type, titled with the picker
            // range.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("SALES TAX REPORT", "From " + taxda1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + taxda2.SelectedDate.Value.ToString("dd/MM/yyyy"), taxreportg, type: "PdfPrint");
        }

        private void btnGST_Click(object sender, RoutedEventArgs e)
        {
            // Hands the raw nullable picker dates to the GST file window.
            global::PelbeVan.Finance.GstFileGenerator gsfile = new global::PelbeVan.Finance.GstFileGenerator(taxda1.SelectedDate, taxda2.SelectedDate);
            gsfile.Show();
        }

        /// <summary>The GSTIN e-invoice window (IRN of a bill of this report).</summary>
        private void btnEInvoice_Click(object sender, RoutedEventArgs e)
        {
            new global::PelbeVan.Finance.GstinEInvoice().Show();
        }

        /// <summary>
        /// Computes the purchase totals for the VAT export by running two inventory queries, one
        /// for zero-tax lines and one for taxed lines, and keeping each one's totals row.
        /// _searchText is empty, so both LIKE '%%' tests match any non-null InvId or Supplier.
        /// Stock adjustments, damage entries and returns are excluded.
        /// </summary>
        public void purchasetax()
        {
            string _searchText = "";
            string _sql3 = "";
            string _sql1 = "";
            string _free = "";
            string _HSN = "";
            string _taxgroup = "`Vat%`";
            string _Date = " DATE_FORMAT(Date,'%d/%m/%Y') as 'Date', ";
            string _sql2 = " '', ";
            string _button = " '' ";
            string _HSNCode = " s.BillNo As 'BillNo',";
            string _HSNcode = " '', ";
            string _Supp = " s.Supplier As 'Supplier', ";
            string _sssql3 = " ";
            string formw = "";
            string _newform = "";
            string _pqr = " items.NameAli as 'HSNCODE', ";
            _free = "AND s.Tax='0' ";
            _taxgroup = "`Vat%`";
            // Taxable backs tax out of the inclusive TotalPrice: TotalPrice × 100 / (100 + Tax),
            // so 112 at 12% gives 100. TaxAmt applies the rate to net cost: (ItemBuyingPrice ×
            // (Qty − free) − itemDiscount) × Tax / 100. Price 10, Qty 11, free 1 and no discount
            // gives 100 × 0.12 = 12.
            _sql1 = " i.GST as 'VatNo', s.Tax AS 'VAT%', round(SUM(((ItemBuyingPrice*(s.Qty-free))-(itemDiscount))*s.Tax/100),2) AS 'TaxAmt', ROUND(SUM(TotalPrice*100/(100+s.Tax)),2) as 'Taxable', ";
            // Start of the totals row: a blank, then 'Total', then the TaxAmt and Taxable sums.
            // The preceding padding puts 'Total' under the `Vat%` column, with the sums under
            // TaxAmt and Taxable.
            _sql3 = " '','Total',ROUND(SUM(TaxAmt),2), ROUND(SUM(Taxable),2), ";
            _HSN = " VatNo," + _taxgroup + ",TaxAmt,Taxable ";
            // The outer SELECT lists its columns by name. TotalWithFreight is not in the inner
            // query and comes from the per-invoice join appended when the query runs.
            string sql = "SELECT Date,Supplier ,HSNCODE, BillNo, InvId,`Unit of Measurement`,Quantity,DISCOUNT," + _HSN + ",SubTotal,FreightCharge,TotalWithFreight FROM ( SELECT " + _Date + _Supp + _pqr + _HSNCode + $" InvId, Quantityin as 'Unit of Measurement', SUM(s.Qty) as 'Quantity', ROUND(SUM(Discount),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'DISCOUNT', " + _sql1 + $" ROUND(SUM(TotalPrice),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'SubTotal', m.moredetails->>'$.Shipment' As 'FreightCharge' FROM  `inventory` s LEFT OUTER JOIN supplier i ON i.SupplierId = s.SupplierId LEFT OUTER JOIN items ON s.uid = items.UID left outer join moredetails m on m.RefNo = s.InvId  AND m.`Table` = 'inventory' AND m.`mode` = 'purchase'  where (s.Date between '" + taxda1.SelectedDate.Value.ToString("dd/MM/yyyy") + "' and '" + taxda2.SelectedDate.Value.ToString("dd/MM/yyyy") + "') and `BillNo` != 'Stock Adjustment' AND `Ref` != 'Return' and `BillNo` != 'Damage' and (s.InvId like '%" + _searchText + "%' or s.Supplier like '%" + _searchText + "%') " + _free + "  GROUP BY s.tax , s.Date , s.InvId  ORDER BY `Date`) x ";
            formw = sql;
            // Eight blanks, then '' and 'Total', then five sums: fifteen columns in all, matching
            // the fifteen named columns of the row query, which UNION ALL requires.
            _sssql3 = "  " + _sql2 + _HSNcode + _button + ",'','','','','', " + _sql3 + $" ROUND(SUM(SubTotal),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(FreightCharge),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(TotalWithFreight),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) ";
            // The totals source adds TotalWithFreight: net line value plus tax, minus the Discound
            // amount, plus Shipment, Additional and Roundoff from the purchase's JSON details,
            // each defaulting to 0. Example: net 100 at 12% gives 112, and with Shipment 5 it
            // gives 117.
            string sql2 = "SELECT * FROM ( SELECT " + _Date + _Supp + _pqr + _HSNCode + $" InvId, Quantityin as 'Unit of Measurement', SUM(s.Qty) as 'Quantity', ROUND(SUM(Discount),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'DISCOUNT', " + _sql1 + $" ROUND(SUM(TotalPrice),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'SubTotal', m.moredetails->>'$.Shipment' As 'FreightCharge', round(sum((ItemBuyingPrice*((s.Qty)-free)-itemDiscount)+((ItemBuyingPrice*((s.Qty)-free))-itemDiscount)*Tax/100),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) - COALESCE(m.`MoreDetails`->>'$.Discound',0) + COALESCE(m.`MoreDetails`->>'$.Shipment',0) + COALESCE(m.`MoreDetails`->>'$.Additional',0) + COALESCE(m.`MoreDetails`->>'$.Roundoff',0) as 'TotalWithFreight' FROM  `inventory` s LEFT OUTER JOIN supplier i ON i.SupplierId = s.SupplierId LEFT OUTER JOIN items ON s.uid = items.UID left outer join moredetails m on m.RefNo = s.InvId  AND m.`Table` = 'inventory' AND m.`mode` = 'purchase'  where (s.Date between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and `BillNo` != 'Stock Adjustment' AND `Ref` != 'Return' and `BillNo` != 'Damage' and (s.InvId like '%" + _searchText + "%' or s.Supplier like '%" + _searchText + "%') " + _free + "  GROUP BY s.tax , s.Date , s.InvId ) x";
            _newform = sql2;
            // Joins a per-invoice TotalWithFreight summed over all inventory lines of that InvId,
            // then appends the totals row computed from sql2.
            DataTable tdata = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(formw + $"left outer join (select round(sum(TotalPrice),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'TotalWithFreight', `InvId` as 'iddd' from inventory group by InvId) s on x.InvId = s.iddd  UNION ALL SELECT " + _sssql3 + " FROM ( " + _newform + " )e ", "");
            if (tdata == null) { return; }
            foreach (DataRow row in tdata.Rows)
            {
                // The loop leaves the last row's value, which is the totals row, so this holds the
                // taxable total of zero-tax purchases.
                this.Taxtotals.Sum_Subtotal_purchase = Math.Round(ZendeRix.cs.ZendeRixHelper.ToDouble(row["Taxable"].ToString()), 2);

            }

            // The same queries again, now restricted to taxed purchase lines.
            _free = "AND s.Tax>'0' ";
            string sqlf = "SELECT Date,Supplier ,HSNCODE, BillNo, InvId,`Unit of Measurement`,Quantity,DISCOUNT," + _HSN + ",SubTotal,FreightCharge,TotalWithFreight FROM ( SELECT " + _Date + _Supp + _pqr + _HSNCode + $" InvId, Quantityin as 'Unit of Measurement', SUM(s.Qty) as 'Quantity', ROUND(SUM(Discount),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'DISCOUNT', " + _sql1 + $" ROUND(SUM(TotalPrice),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'SubTotal', m.moredetails->>'$.Shipment' As 'FreightCharge' FROM  `inventory` s LEFT OUTER JOIN supplier i ON i.SupplierId = s.SupplierId LEFT OUTER JOIN items ON s.uid = items.UID left outer join moredetails m on m.RefNo = s.InvId  AND m.`Table` = 'inventory' AND m.`mode` = 'purchase'  where (s.Date between '" + taxda1.SelectedDate.Value.ToString("dd/MM/yyyy") + "' and '" + taxda2.SelectedDate.Value.ToString("dd/MM/yyyy") + "') and `BillNo` != 'Stock Adjustment' AND `Ref` != 'Return' and `BillNo` != 'Damage' and (s.InvId like '%" + _searchText + "%' or s.Supplier like '%" + _searchText + "%') " + _free + "  GROUP BY s.tax , s.Date , s.InvId  ORDER BY `Date`) x ";
            formw = sqlf;
            _sssql3 = "  " + _sql2 + _HSNcode + _button + ",'','','','','', " + _sql3 + $" ROUND(SUM(SubTotal),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(FreightCharge),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}), ROUND(SUM(TotalWithFreight),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) ";
            string sql2f = "SELECT * FROM ( SELECT " + _Date + _Supp + _pqr + _HSNCode + $" InvId, Quantityin as 'Unit of Measurement', SUM(s.Qty) as 'Quantity', ROUND(SUM(Discount),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'DISCOUNT', " + _sql1 + $" ROUND(SUM(TotalPrice),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'SubTotal', m.moredetails->>'$.Shipment' As 'FreightCharge', round(sum((ItemBuyingPrice*((s.Qty)-free)-itemDiscount)+((ItemBuyingPrice*((s.Qty)-free))-itemDiscount)*Tax/100),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) - COALESCE(m.`MoreDetails`->>'$.Discound',0) + COALESCE(m.`MoreDetails`->>'$.Shipment',0) + COALESCE(m.`MoreDetails`->>'$.Additional',0) + COALESCE(m.`MoreDetails`->>'$.Roundoff',0) as 'TotalWithFreight' FROM  `inventory` s LEFT OUTER JOIN supplier i ON i.SupplierId = s.SupplierId LEFT OUTER JOIN items ON s.uid = items.UID left outer join moredetails m on m.RefNo = s.InvId  AND m.`Table` = 'inventory' AND m.`mode` = 'purchase'  where (s.Date between '" + taxda1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + taxda2.SelectedDate.Value.ToString("yyyy-MM-dd") + "') and `BillNo` != 'Stock Adjustment' AND `Ref` != 'Return' and `BillNo` != 'Damage' and (s.InvId like '%" + _searchText + "%' or s.Supplier like '%" + _searchText + "%') " + _free + "  GROUP BY s.tax , s.Date , s.InvId ) x";
            _newform = sql2f;
            DataTable tdata2 = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(formw + $"left outer join (select round(sum(TotalPrice),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'TotalWithFreight', `InvId` as 'iddd' from inventory group by InvId) s on x.InvId = s.iddd  UNION ALL SELECT " + _sssql3 + " FROM ( " + _newform + " )e ", "");
            // The last row gives the taxable and tax totals of taxed purchases. Unlike the
            // zero-tax query, this result is used without a null check.
            foreach (DataRow row in tdata2.Rows)
            {
                Taxtotals.Sum_Gtotal_purchase = Math.Round(ZendeRix.cs.ZendeRixHelper.ToDouble(row["Taxable"].ToString()), 2);
                Taxtotals.Sum_Gst_purchase = Math.Round(ZendeRix.cs.ZendeRixHelper.ToDouble(row["TaxAmt"].ToString()), 2);

            }


        }

        /// <summary>
        /// The sales figures are taken as they stand from the last LoadSalesTaxReport and are not
        /// recomputed for the current pickers, while purchasetax refreshes the purchase figures.
        /// The arguments go out in this order: range, taxed sales taxable, sales tax, taxed
        /// purchase taxable, purchase tax, zero-rate sales taxable, zero-rate purchase taxable.
        /// </summary>
        private void btnVat_Click(object sender, RoutedEventArgs e)
        {
            var sales_total = Taxtotals.Sum_Gtotal_sales.ToString(); ;
            var sales_tax = Taxtotals.Sum_Gst_sales.ToString();
            var sales_Subtotal = Taxtotals.Sum_Subtotal_sales.ToString();

            
            purchasetax();
            var sales_total2 = Taxtotals.Sum_Gtotal_purchase.ToString(); 
            var sales_tax2 = Taxtotals.Sum_Gst_purchase.ToString();
            var sales_Subtotal2 = Taxtotals.Sum_Subtotal_purchase.ToString();

            PelbeVanExcelHelper.toExelVat("From " + taxda1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + taxda2.SelectedDate.Value.ToString("dd/MM/yyyy"), sales_total, sales_tax, sales_total2, sales_tax2, sales_Subtotal, sales_Subtotal2);
        }
        private void GroupBySalesTax_Click(object sender, RoutedEventArgs e)
        {
            LoadSalesTaxReport();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            loadTaxGroups(taxReporttaxtxt);
            // The default range runs from the first day of the current month to today, so the
            // SelectedDate.Value reads elsewhere have a value unless the user clears a picker.
            taxda1.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            taxda2.SelectedDate = DateTime.Today;
            // Sets invoice-wise grouping as the starting mode. No report is loaded here, so the
            // grid stays empty until a search runs.
            chk_InvoiceNo.IsChecked = true;
            // The configured tax type picks the report layout and hides the export button that
            // does not apply. Any other type hides both buttons and checks neither layout box, so
            // _sql1 stays empty in LoadSalesTaxReport unless the user checks one.
            if (PelbevanPref._govRules.TaxType == "VAT")
            {
                sigleTaxChkBox.IsChecked = true;
                btnGST.Visibility = Visibility.Collapsed;
            }
            else if (PelbevanPref._govRules.TaxType == "GST")
            {
                chk_gstreport.IsChecked = true;
                btnVat.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnGST.Visibility = Visibility.Collapsed;
                btnVat.Visibility = Visibility.Collapsed;
            }
        }


    }


}
