/*
 * Builds the data for a GST return over a chosen date range and exports it. On load, and on each
 * Search, the window reads the two date pickers and runs one MySQL query per return section (b2b,
 * b2cl, b2cs, cdnr, cdnur, docs, hsn) through PelbeVanDb.MySQLSelectAda. Each result is loaded
 * into the single shared GstModel, which is also the window's DataContext, and the matching grid
 * is then refreshed. The Excel and JSON buttons export whatever the last search left in that
 * model. Window_Loaded must set gstin and the DataContext before the first search runs.
 */
using Newtonsoft.Json;
using Microsoft.Win32;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.GstModelMain;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;

namespace PelbeVan.Accounts
{
    /// <summary>
    /// Interaction logic for GstFileGenerator.xaml
    /// </summary>
    public partial class GstFileGenerator : Window
    {
        /// <summary>
        /// Optional range passed in by the caller. It is used only when both ends are given;
        /// otherwise Window_Loaded falls back to a default month range.
        /// </summary>
        private DateTime? _fromDate;
        private DateTime? _toDate;
        /// <summary>
        /// Holds every section's rows, the gstin and the period string fp. The search methods fill
        /// it, the grids bind to it, and both exports read it, so it is created once and reused for
        /// the window's lifetime.
        /// </summary>
        private GstModel _gstModel = new GstModel();
        public GstFileGenerator(DateTime? fromDate = null, DateTime? toDate = null)
        {
            InitializeComponent();
            this._fromDate = fromDate;
            this._toDate = toDate;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_fromDate.HasValue && _toDate.HasValue)
            {
                // Both dates are required together; a single supplied date is ignored and the
                // default range below is used instead.
                dateGstFrom.SelectedDate = _fromDate; dateGstTo.SelectedDate = _toDate;
            }
            else
            {
                // The default range runs from the first day of the current month through today.
                dateGstFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                dateGstTo.SelectedDate = DateTime.Today;
            }

            // The null-forgiving operator only silences the compiler's nullable warning. It does
            // not stop a null TIN from being assigned.
            _gstModel.gstin = SettingsModel._PelbevanSet.TIN !;
            // The DataContext is set before the first search, so the bindings already point at the
            // model that SearchGST fills.
            this.DataContext = _gstModel;
            SearchGST();
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchGST();
        }

        /// <summary>
        /// Escapes a value before it is spliced into SQL text. Backslashes are doubled and single
        /// quotes doubled, so O'Neil becomes O''Neil and a\b becomes a\\b. Null becomes an empty
        /// string.
        /// </summary>
        private static string SqlText(string? value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Validates the two dates, builds the yyyy-MM-dd strings the queries compare against, and
        /// then fills the sections one after another on the calling thread.
        /// </summary>
        public void SearchGST()
        {
            ProgressBar.Visibility = Visibility.Visible;
            string strFrom = "";
            string strTo = "";
            if (!dateGstFrom.SelectedDate.HasValue)
            {
                MessageBox1.Alert("Date From is required","PelbeVan",MessageType.Warning);
                return;
            }
            if (!dateGstTo.SelectedDate.HasValue)
            {
                MessageBox1.Alert("Date To is required", "PelbeVan", MessageType.Warning);
                return;
            }
            strFrom = dateGstFrom.SelectedDate.Value.ToString("yyyy-MM-dd");
            strTo = dateGstTo.SelectedDate.Value.ToString("yyyy-MM-dd");
            // The period string is taken from the From date only, as two-digit month then
            // four-digit year. March gives "03" followed by the year, whatever the To date is.
            _gstModel.fp = dateGstFrom.SelectedDate.Value.ToString("MMyyyy");
            TableB2B(strFrom, strTo);
            TableB2CL(strFrom, strTo);
            TableB2CS(strFrom, strTo);
            TableCDNR(strFrom, strTo);
            TableCDNUR(strFrom, strTo);
            TableDocs(strFrom, strTo);
            TableHSN(strFrom, strTo);
            ProgressBar.Visibility = Visibility.Collapsed;
        }

        public void TableB2B(string fromDate, string toDate)
        {
            // BETWEEN includes both end values. The dates pass through SqlText because they are
            // concatenated into the statement text.
            var fds = " AND (s.`Date` BETWEEN '" + SqlText(fromDate) + "' AND '" + SqlText(toDate) + "' ) ";
           // Returns one row per registered customer GSTIN, invoice, invoice type and VAT rate, so
           // an invoice with two rates yields two rows. A bare s.GTotal in WHERE drops lines whose
           // total is zero or null. TaxableAmt is qty times price less the discount percent: 2 ×
           // 100 with 10% discount gives 200 − 20 = 180. GrandTotal is joined per invoice number
           // from all sales_items rows, without the date filter.
           DataTable b2bStr = PelbeVanDb.MySQLSelectAda(@"SELECT x.*,`GrandTotal` FROM(SELECT c.`GSTIN` as 'ctin',
                            c.`Name` as 'custName', s.`InvoiceNo` AS 'inum', DATE_FORMAT(s.`Date`,'%Y-%m-%d') AS 'idt',
                            ROUND(SUM(s.`GTotal`),2) AS 'val',  c.`statecode` AS 'pos',  'N' AS 'rchrg',
                            '' AS 'AppliTax', 'Regular' AS 'inv_typ', `invoicetype`, `Vat` AS 'Rate',
                            SUM(s.`TaxAmd`) AS 'TaxAmt',
                            ROUND(SUM((`Qty`*`Price`)-(((`Qty`*`Price`)/100)*(`Disc`))),2) AS 'TaxableAmt',
                            `Qty`,`Vat`,`CGST`,`SGST`,`IGST`,
                            `cess`  FROM customer c RIGHT JOIN sales_items s ON s.`Cosid`=c.`id` 
                          WHERE c.`GSTIN`!='' AND s.`GTotal` AND s.`invoicetype` NOT IN ('Return','Disable','Cancelled') " + fds + @" 
                        GROUP BY c.`GSTIN`,s.`InvoiceNo`,s.`invoicetype`,`Vat`  ORDER BY c.`GSTIN`)x left outer join (SELECT ROUND(SUM(`GTotal`),2) AS 'GrandTotal',
                    `InvoiceNo` FROM `sales_items` GROUP BY `InvoiceNo`) s ON x.`inum` = s.`InvoiceNo`");
            // A failed query returns before the model or grid is touched. An empty one clears the
            // B2B rows first.
            if (b2bStr == null) return; if (b2bStr.Rows.Count == 0) { _gstModel.b2b?.Clear(); _gstModel.b2bS.Clear(); dtB2b.Items.Refresh(); return; }
            // B2bToModel fills the model's B2B collections from the table. The grid is refreshed
            // afterwards because it is bound to those collections.
            _gstModel.B2bToModel(b2bStr);
            dtB2b.Items.Refresh();
        }

        /// <summary>
        /// Covers invoices with no customer id or a customer with an empty GSTIN, excluding
        /// returns, disabled and cancelled types. Only invoices whose whole-invoice GrandTotal
        /// exceeds 250000 are kept. Rows are split per invoice, type and rate, as in B2B.
        /// </summary>
        public void TableB2CL(string fromDate, string toDate)
        {
            var fds = " AND (s.`Date` BETWEEN '" + SqlText(fromDate) + "' AND '" + SqlText(toDate) + "' ) ";
            DataTable b2clStr = PelbeVanDb.MySQLSelectAda(@"SELECT *,s.`GrandTotal` FROM ( SELECT   s.`InvoiceNo` AS 'inum',
                            DATE_FORMAT(s.`Date`,'%Y-%m-%d') AS 'idt',
                            ROUND(SUM(s.`GTotal`),2) AS 'val',
                            c.statecode AS 'pos',
                            'N' AS 'rchrg',
                            '' AS 'AppliTax',
                            'Regular' AS 'typ',
                            `invoicetype`,
                            s.`Vat` AS 'Rate',
                            SUM(s.`TaxAmd`) AS 'TaxAmt',
                            ROUND(SUM((`Qty`*`Price`)-(((`Qty`*`Price`)/100)*(`Disc`))),2) AS 'TaxableAmt',
                            `Qty`,`Vat`,`CGST`,`SGST`,`IGST`,
                            `cess` FROM `sales_items` s LEFT JOIN `customer` c ON s.`Cosid` = c.`id` WHERE (s.`Cosid`='' OR c.`GSTIN`='' ) AND
                            s.`invoicetype` NOT IN ('Return','Disable','Cancelled') " + fds + @"  GROUP BY s.`InvoiceNo`,`invoicetype`,`Vat`
                        )x  left outer join (SELECT ROUND(SUM(`GTotal`),2)  AS 'GrandTotal',
                    `InvoiceNo` FROM `sales_items` GROUP BY `InvoiceNo`) s ON x.`inum` = s.`InvoiceNo`  WHERE `GrandTotal`>250000");
            // If nothing matches, both B2CL collections are cleared so that rows from an earlier
            // search do not stay on screen or go into an export.
            if (b2clStr == null) return; if (b2clStr.Rows.Count == 0) { _gstModel.b2cl?.Clear(); _gstModel.b2clS?.Clear(); dtB2cl.Items.Refresh(); return; }
            _gstModel.B2clToModel(b2clStr);
            dtB2cl.Items.Refresh();
        }

        /// <summary>
        /// Uses the same unregistered-customer filter as B2CL but keeps invoices whose
        /// date-filtered total is 250000 or less. An invoice of exactly 250000 therefore lands here
        /// and not in B2CL. Inner t1 sums each invoice per type and rate. The outer query regroups
        /// by invoice and rate. Tax is split in half into camt and samt when CGST or SGST is
        /// non-zero, so TaxAmt 18 gives 9 and 9. It goes wholly to iamt when IGST is non-zero.
        /// csamt is TaxableAmt/100 × cess: 180 at cess 1 gives 1.8.
        /// </summary>
        public void TableB2CS(string fromDate, string toDate)
        {
            var fds = " AND (s.`Date` BETWEEN '" + SqlText(fromDate) + "' AND '" + SqlText(toDate) + "' ) ";
            DataTable b2csStr = PelbeVanDb.MySQLSelectAda(@"
SELECT 
'OE' AS 'typ', ROUND(SUM(`invval`),2) AS 'val', `Vat` AS 'rt', `statecode` AS 'pos', `gstin`, ROUND(SUM(`TaxAmt`),2) AS 'TaxAmt',
    IF(`CGST` !=0 ,  ROUND(SUM(`TaxAmt`)/2,2), 0) AS 'camt', IF(`SGST` !=0 ,  ROUND(SUM(`TaxAmt`)/2,2), 0)  AS 'samt', IF(`IGST` !=0 ,  ROUND(SUM(`TaxAmt`),2), 0)  AS 'iamt',
    ROUND(SUM((`TaxableAmt`/100) * `cess`),2) AS 'csamt',
    ROUND(SUM(`TaxableAmt`),2) AS 'TaxableAmt',
    IF(`IGST` != 0, 'INTER', 'INTRA' ) AS 'sply_ty'
    FROM  ( SELECT InvoiceNo as 'innum', ROUND(SUM(s.`GTotal`),2) AS 'invval',s.`Vat`,SUM(s.`TaxAmd`) AS 'TaxAmt',ROUND(SUM((`Qty`*`Price`)-(((`Qty`*`Price`)/100)*(`Disc`))),2) AS 'TaxableAmt',`cess`,COALESCE(c.`statecode`, '') AS 'statecode', COALESCE(c.`GSTIN`, '') AS 'gstin' ,
    `InvoiceNo`,`IGST`,`CGST`,`SGST` FROM `sales_items` s LEFT OUTER JOIN (SELECT * FROM customer)c ON c.`id` = s.`cosid` GROUP BY  s.`InvoiceNo`,s.`invoicetype`, s.`Vat`) t1
    WHERE `InvoiceNo` IN ( SELECT `InvoiceNo` FROM 
        (SELECT s.`InvoiceNo`, SUM(s.`GTotal`) AS 'invval' FROM `sales_items` s 
            LEFT JOIN `customer` c ON s.`Cosid`=c.`id` WHERE (s.`Cosid`='' OR c.`GSTIN`='' ) AND s.`invoicetype` NOT IN ('Return','Disable','Cancelled') " + fds + @" GROUP BY s.`InvoiceNo`,s.`invoicetype` ) y 
WHERE `invval`<=250000) GROUP BY `innum`,`Vat` ");
            // B2CS has only the one collection here, so the empty case clears just b2cs before
            // refreshing the grid.
            if (b2csStr == null) return; if (b2csStr.Rows.Count == 0) { _gstModel.b2cs?.Clear(); dtB2cs.Items.Refresh(); return; }
            _gstModel.B2csToModel(b2csStr);
            dtB2cs.Items.Refresh();
        }

        /// <summary>
        /// Registered-customer returns, grouped like B2B. Returns are stored with negative amounts,
        /// so each sum is multiplied by −1: a GTotal of −500 is reported as val 500. inv_typ is
        /// fixed to 'R'.
        /// </summary>
        public void TableCDNR(string fromDate, string toDate)
        {
            var fds = " AND (s.`Date` BETWEEN '" + SqlText(fromDate) + "' AND '" + SqlText(toDate) + "' ) ";
            DataTable cdnrStr = PelbeVanDb.MySQLSelectAda(@"SELECT c.`GSTIN` as 'ctin',
                            c.`Name` as 'custName',
                            s.`InvoiceNo` AS 'inum',
                            DATE_FORMAT(s.`Date`,'%Y-%m-%d') AS 'idt',
                            ROUND(SUM(s.`GTotal` * -1),2) AS 'val',
                            c.`statecode` AS 'pos',
                            'N' AS 'rchrg',
                            '' AS 'AppliTax',
                            'R' AS 'inv_typ',
                            `invoicetype`,
                            `Vat` AS 'Rate',
                            SUM(s.`TaxAmd` * -1) AS 'TaxAmt',
                            ROUND(SUM((`Qty`*`Price`)-(((`Qty`*`Price`)/100)*(`Disc`))) * -1,2) AS 'TaxableAmt',
                            `Qty`,`Vat`,`CGST`,`SGST`,`IGST`,
                            `cess`  FROM customer c RIGHT JOIN sales_items s ON s.`Cosid`=c.`id` 
                          WHERE c.`GSTIN`!='' AND s.`GTotal` AND s.`invoicetype` IN ('Return')" + fds + @" 
                        GROUP BY c.`GSTIN`,s.`InvoiceNo`,s.`invoicetype`,`Vat`  ORDER BY c.`GSTIN`;");
            // A null result leaves the previous rows in place. An empty one clears both CDNR
            // collections.
            if (cdnrStr == null) return; if (cdnrStr.Rows.Count == 0) { _gstModel.cdnr?.Clear(); _gstModel.cdnrS?.Clear(); dtCdnr.Items.Refresh(); return; }
            _gstModel.CdnrToModel(cdnrStr);
            dtCdnr.Items.Refresh();
        }
        public void TableCDNUR(string fromDate, string toDate)
        {
            var fds = " AND (s.`Date` BETWEEN '" + SqlText(fromDate) + "' AND '" + SqlText(toDate) + "' ) ";
            // Unregistered credit notes are summed per rate and IGST flag, not per note. pos is
            // left empty for IGST rows. Otherwise it is filled from the configured TIN, which is
            // escaped like the dates because it is spliced into the SQL. Only groups whose stored
            // TaxAmt is below zero are kept.
            DataTable cdnurStr = PelbeVanDb.MySQLSelectAda(@"
SELECT 
    'OE' AS 'typ',
    ROUND(SUM(`invval` * -1),2) AS 'val',
    `Vat` AS 'rt', 
    IF(`IGST` !=0 , '', '" + SqlText(SettingsModel._PelbevanSet.TIN) + @"') AS 'pos',
    ROUND(SUM(`TaxAmt` * -1),2) AS 'TaxAmt',
    IF(`CGST` !=0 ,  ROUND(SUM(`TaxAmt` * -1)/2,2), 0) AS 'camt',
    IF(`SGST` !=0 ,  ROUND(SUM(`TaxAmt` * -1)/2,2), 0)  AS 'samt',
    IF(`IGST` !=0 ,  ROUND(SUM(`TaxAmt` * -1),2), 0)  AS 'iamt',
    ROUND(SUM(((`TaxableAmt`/ 100) * `cess`) * -1),2) AS 'csamt',
    ROUND(SUM(`TaxableAmt` * -1),2) AS 'TaxableAmt',
    IF(`IGST` != 0, 'INTER', 'INTRA' ) AS 'sply_ty'
    FROM  ( SELECT ROUND(SUM(s.`GTotal`),2) AS 'invval',s.`Vat`,SUM(s.`TaxAmd`) AS 'TaxAmt',ROUND(SUM((`Qty`*`Price`)-(((`Qty`*`Price`)/100)*(`Disc`))),2) AS 'TaxableAmt',`cess`, `InvoiceNo`,`IGST`,`CGST`,`SGST` FROM `sales_items` s
GROUP BY  s.`InvoiceNo`,s.`invoicetype`, s.`Vat`) t1
    WHERE `InvoiceNo` IN ( SELECT `InvoiceNo` FROM 
        ( SELECT s.`InvoiceNo`,SUM(s.`GTotal`) AS 'invval' FROM `sales_items` s 
            LEFT JOIN `customer` c ON s.`Cosid`=c.`id` WHERE (s.`Cosid`='' OR c.`GSTIN`='' ) AND s.`invoicetype` IN ('Return')  " + fds + @" GROUP BY s.`InvoiceNo`,s.`invoicetype` ) y )  AND `TaxAmt` < 0 GROUP BY `Vat`,`IGST` ");
            // Same handling as the other sections: a null result changes nothing and an empty one
            // clears both CDNUR collections before the grid refresh.
            if (cdnurStr == null) return; if (cdnurStr.Rows.Count == 0) { _gstModel.cdnur?.Clear(); _gstModel.cdnurS?.Clear(); dtCdnur.Items.Refresh(); return; }
            _gstModel.CdnurToModel(cdnurStr);
            dtCdnur.Items.Refresh();
        }

        /// <summary>
        /// Produces three summary rows through UNION ALL: invoices (non-Return sales), credit notes
        /// (Return sales) and debit notes (inventory rows with Ref 'Return').
        /// </summary>
        public void TableDocs(string fromDate, string toDate)

        {
            // -------------------------doc--------------------------
            var fds = " AND (`Date` BETWEEN '" + SqlText(fromDate) + "' AND '" + SqlText(toDate) + "' ) ";
            // The filter here names Date without a table alias, so the same text applies to both
            // sales_items and inventory. Invoice numbers are cast to unsigned, so min and max
            // compare numerically: "9" is below "10". Cancelled counts distinct numbers with
            // BillStatus 'Disable', or with Ref 'Disable' for inventory. TotalNumber counts the
            // distinct numbers left by the inner GROUP BY.
            DataTable dtbl = PelbeVanDb.MySQLSelectAda(@"SELECT 'Invoices for outward supply' AS 'NatureDocument',`MinInvoice`, `MaxInvoice`, `Cancelled`, COUNT(`TotalNumber`) AS 'TotalNumber' FROM (SELECT 
    (SELECT MIN(CAST(InvoiceNo AS UNSIGNED)) FROM sales_items WHERE `invoicetype` != 'Return' " + fds + @") AS MinInvoice,
    (SELECT MAX(CAST(InvoiceNo AS UNSIGNED)) FROM sales_items WHERE `invoicetype` != 'Return' " + fds + @") AS MaxInvoice,
    (SELECT COUNT(`Cancelled`) FROM (SELECT CAST(InvoiceNo AS UNSIGNED) AS 'Cancelled' FROM sales_items WHERE `invoicetype` != 'Return' " + fds + @" AND 
`BillStatus` = 'Disable' GROUP BY CAST(InvoiceNo AS UNSIGNED))s) AS Cancelled,
    CAST(InvoiceNo AS UNSIGNED) AS 'TotalNumber' FROM sales_items WHERE `invoicetype` != 'Return' " + fds + @" GROUP BY CAST(InvoiceNo AS UNSIGNED)
)x UNION ALL
SELECT 'Credit Note' AS 'NatureDocument',`MinInvoice`, `MaxInvoice`, `Cancelled`, COUNT(`TotalNumber`) AS 'TotalNumber' FROM (SELECT 
    (SELECT MIN(CAST(InvoiceNo AS UNSIGNED)) FROM sales_items WHERE `invoicetype` = 'Return' " + fds + @") AS MinInvoice,
    (SELECT MAX(CAST(InvoiceNo AS UNSIGNED)) FROM sales_items WHERE `invoicetype` = 'Return' " + fds + @") AS MaxInvoice,
     (SELECT COUNT(`Cancelled`) FROM (SELECT CAST(InvoiceNo AS UNSIGNED) AS 'Cancelled' FROM sales_items WHERE `invoicetype` = 'Return' " + fds + @" AND
`BillStatus` = 'Disable' GROUP BY CAST(InvoiceNo AS UNSIGNED))s) AS Cancelled,
    CAST(InvoiceNo AS SIGNED) AS 'TotalNumber' FROM sales_items WHERE `invoicetype` = 'Return' " + fds + @" GROUP BY InvoiceNo
)x UNION ALL
SELECT 'Debit Note' AS 'NatureDocument',`MinInvoice`, `MaxInvoice`, `Cancelled`, COUNT(`TotalNumber`) AS 'TotalNumber' FROM (SELECT 
    (SELECT MIN(InvId) FROM inventory WHERE `Ref` = 'Return'  " + fds + @") AS MinInvoice,
    (SELECT MAX(InvId) FROM inventory WHERE `Ref` = 'Return'  " + fds + @") AS MaxInvoice,
     (SELECT COUNT(`Cancelled`) FROM (SELECT CAST(InvId AS UNSIGNED) AS 'Cancelled' FROM inventory WHERE `Ref` = 'Disable' " + fds + @" GROUP BY CAST(InvId AS UNSIGNED))s) AS Cancelled,
    CAST(InvId AS SIGNED) AS 'TotalNumber' FROM inventory WHERE `Ref` = 'Return'  " + fds + " GROUP BY InvId)x ");

            // DocsToModel receives the table as returned, with no null or empty check of its own
            // here.
            _gstModel.DocsToModel(dtbl);
            dtDocs.Items.Refresh();
        }

       

        /// <summary>
        /// Summarises non-return sales lines per item, rate and IGST flag for the HSN sheet. txval
        /// is GTotal minus TaxAmd, so 118 with tax 18 gives 100. The half splits and the cess
        /// formula follow B2CS, but the IGST, CGST, SGST and cess flags must be greater than zero
        /// here.
        /// </summary>
        private void TableHSN(string fromDate, string toDate)
        {
            var fds = " AND (s.`Date` BETWEEN '" + SqlText(fromDate) + "' AND '" + SqlText(toDate) + "' ) ";
            DataTable dthsn = PelbeVanDb.MySQLSelectAda(@"
    SELECT 
    COALESCE(s.`Alias`,'') AS 'hsn_sc',
    COALESCE(s.`Item`,'') AS 'desc',
    s.`Qtyin` as 'uqc',
    SUM(s.`Qty`) AS 'qty',
    s.`Vat` AS 'rt',
    ROUND(SUM(s.`GTotal`),2) AS 'val',
    ROUND(SUM(s.`GTotal` - s.`TaxAmd`),2) AS 'txval',
    IF(s.`IGST`>0, ROUND(SUM(s.`TaxAmd`),2),0) AS 'iamt',
    IF(s.`CGST`>0, ROUND(SUM(s.`TaxAmd`/2),2),0) AS 'camt',
    IF(s.`SGST`>0, ROUND(SUM(s.`TaxAmd`/2),2),0) AS 'samt',
    IF(s.`cess`>0, ROUND(SUM((((`Qty`*`Price`)-(((`Qty`*`Price`)/100)*(`Disc`)))/100)*cess),2),0) AS 'csamt'
    FROM `sales_items` s  WHERE s.`invoicetype` NOT IN ('Return','Disable','Cancelled') " + fds + @" GROUP BY s.`ItemID`, s.`Vat`, s.`IGST`;");

            // On an empty result the HSN holder is disposed rather than cleared, and the grid is
            // then refreshed.
            if (dthsn == null) return; if (dthsn.Rows.Count == 0) { _gstModel.hsn?.Dispose(); dtHsn.Items.Refresh(); return; }

            _gstModel.HsnToModel(dthsn);
            dtHsn.Items.Refresh();
        }

        /// <summary>
        /// Converts each section's model rows into string-only Excel row types and wraps each list
        /// in a DataTable under its sheet name. The sheets are passed in this order: b2b, b2cl,
        /// b2cs, cdnrs, cdnur, exp, at, atadj, exemp, hsn, docs. Any exception, including reading a
        /// cleared date picker's Value, is caught and shown as a message.
        /// </summary>
        private void btnExcel_Click(object sender, RoutedEventArgs e)
        {

            // generate excel
            try
            {
                List<ExcelModel> excelList = new List<ExcelModel>();
                // The workbook title is built from the current picker values. These may differ
                // from the range of the last search if the dates were changed without searching
                // again.
                var qrName = "GST File Generator From " + dateGstFrom.SelectedDate!.Value.ToString("yyyy-MM-dd") + " To " + dateGstTo.SelectedDate!.Value.ToString("yyyy-MM-dd");
                var b2bx = new ObservableCollection<B2BExcelModel>();
                var b2clx = new ObservableCollection<B2bclExcelModel>();
                var b2csx = new ObservableCollection<B2bcsExcelModel>();
                var cdnrsx = new ObservableCollection<CdnrsExcelModel>();
                var cdnursx = new ObservableCollection<CdnurExcelModel>();
                var expx = new ObservableCollection<ExpExcelModel>();
                var atx = new ObservableCollection<atExcelModel>();
                var exemx = new ObservableCollection<ExmepExcelModel>();
                var hsnx = new ObservableCollection<HsnExcelModel>();
                var docsx = new ObservableCollection<GstModel.DocExcelModel>();
                foreach (var i in _gstModel.b2bS)
                {
                    B2BExcelModel b2bexcelmodel = new B2BExcelModel()
                    {
                        Applicable_Perc_of_Tax_Rate = "",
                        Cess_Amount = i.cess.ToString(),
                        ECommerce_GSTIN = "",
                        GSTIN_UIN_of_Receipient = i.ctin,
                        Reciever_Name = i.custName,
                        Invoice_Date = i.idt,
                        Invoice_Number = i.inum,
                        Invoice_Value = i.val.ToString(),
                        Invoice_Type = i.inv_typ,
                        Place_of_Supply = i.pos,
                        Rate = i.Rate.ToString(),
                        Reverse_Charge = i.rchrg,
                        Taxable_Value = i.TaxableAmt.ToString()
                    };

                    b2bx.Add(b2bexcelmodel.ShallowCopy());
                }

                // ToDataTablex1 turns the row list into the table for the sheet named by Head.
                excelList.Add(new ExcelModel() { Head = "b2b", table = PelbeVanHelper.ToDataTablex1(b2bx) });

                foreach (var i in _gstModel.b2clS)
                {
                    B2bclExcelModel b2bexcelmodel = new B2bclExcelModel()
                    {
                        Applicable_Perc_of_Tax_Rate = "",
                        Cess_Amount = "",
                        ECommerce_GSTIN = "",
                        Invoice_Date = i.idt,
                        Invoice_Number = i.inum,
                        Invoice_Value = i.val.ToString(),
                        Rate = i.Rate.ToString(),
                        Taxable_Value = i.TaxableAmt.ToString()
                    };
                    // B2CL rows carry no cess value, so Cess_Amount is left empty.
                    b2clx.Add(b2bexcelmodel.ShallowCopy());
                }

                excelList.Add(new ExcelModel() { Head = "b2cl", table = PelbeVanHelper.ToDataTablex1(b2clx) });
                foreach (var i in _gstModel.b2cs)
                {
                    B2bcsExcelModel b2bexcelmodel = new B2bcsExcelModel()
                    {
                        Applicable_Perc_of_Tax_Rate = "",
                        Cess_Amount = i.csamt.ToString(),
                        ECommerce_GSTIN = "",
                        Place_of_Supply = i.posS,
                        Rate = i.rt.ToString(),
                        Taxable_Value = i.TaxableAmt.ToString(),
                        Type = i.typ
                    };
                    b2csx.Add(b2bexcelmodel.ShallowCopy());
                }

                excelList.Add(new ExcelModel() { Head = "b2cs", table = PelbeVanHelper.ToDataTablex1(b2csx) });

                foreach (var i in _gstModel.cdnrS)
                {
                    CdnrsExcelModel b2bexcelmodel = new CdnrsExcelModel()
                    {
                        Applicable_Perc_of_Tax_Rate = "",
                        Cess_Amount = i.cess.ToString(),
                        GSTIN_UIN_of_Receipient = i.ctin,
                        Note_Date = i.idt,
                        Note_Number = i.inum,
                        Note_Supply_Type = "",
                        Note_Value = "",
                        Place_of_Supply = i.pos,
                        Rate = i.Rate.ToString(),
                        Reciever_Name = i.custName,
                        Reverse_Charge = i.rchrg,
                        Taxable_Value = i.TaxableAmt.ToString()
                    };
                    cdnrsx.Add(b2bexcelmodel.ShallowCopy());
                }

                excelList.Add(new ExcelModel() { Head = "cdnrs", table = PelbeVanHelper.ToDataTablex1(cdnrsx) });

                foreach (var i in _gstModel.cdnurS)
                {
                    CdnurExcelModel b2bexcelmodel = new CdnurExcelModel()
                    {
                        Applicable_Perc_of_Tax_Rate = "",
                        Cess_Amount = i.cess.ToString(),
                        Note_Date = i.idt,
                        Note_Number = i.inum,
                        UR_Type = i.inv_typ,
                        Note_Value = "",
                        Place_of_Supply = i.pos,
                        Rate = i.Rate.ToString(),
                        Taxable_Value = i.TaxableAmt.ToString(),
                    };
                    cdnursx.Add(b2bexcelmodel.ShallowCopy());
                }

                excelList.Add(new ExcelModel() { Head = "cdnur", table = PelbeVanHelper.ToDataTablex1(cdnursx) });
                // The exp, at, atadj and exemp sheets are built from collections that nothing
                // fills, so they go out with headers only. The at collection is reused for atadj.
                excelList.Add(new ExcelModel() { Head = "exp", table = PelbeVanHelper.ToDataTablex1(expx) });
                excelList.Add(new ExcelModel() { Head = "at", table = PelbeVanHelper.ToDataTablex1(atx) });
                excelList.Add(new ExcelModel() { Head = "atadj", table = PelbeVanHelper.ToDataTablex1(atx) });
                excelList.Add(new ExcelModel() { Head = "exemp", table = PelbeVanHelper.ToDataTablex1(exemx) });

                // HSN rows come from the data list inside the hsn holder rather than from a flat
                // collection.
                foreach (var i in _gstModel.hsn.data)
                {
                    HsnExcelModel hsnexcelmodel = new HsnExcelModel()
                    {
                        Central_Tax_Amount = i.camt.ToString(),
                        Cess_Amount = i.csamt.ToString(),
                        Description = i.desc,
                        HSN = i.hsn_sc,
                        Integrated_Tax_Amount = i.iamt.ToString(),
                        Rate = i.rt.ToString(),
                        State_Tax_Amount = i.samt.ToString(),
                        Taxable_Value = i.txval.ToString(),
                        Total_Quantity = i.qty.ToString(),
                        Total_value = i.val.ToString(),
                        UQC = i.uqc.ToString()
                    };
                    hsnx.Add(hsnexcelmodel.ShallowCopy());
                }

                excelList.Add(new ExcelModel() { Head = "hsn", table = PelbeVanHelper.ToDataTablex1(hsnx) });

                foreach (var i in _gstModel.DocsList)
                {
                    GstModel.DocExcelModel docexcelmodel = new GstModel.DocExcelModel()
                    {
                        Cancelled = i.Cancel,
                        Nature_of_Document = i.NatureDoc,
                        Sr_No_From = i.From,
                        Sr_No_To = i.To,
                        Total_Number = i.Totnum
                    };
                    docsx.Add(docexcelmodel.ShallowCopy());
                }
                excelList.Add(new ExcelModel() { Head = "docs", table = PelbeVanHelper.ToDataTablex1(docsx) });
                // The helper receives every sheet together with the range title and produces the
                // workbook.
                PelbeVanExcelHelper.GstFileToExel1(excelList, qrName);

            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }

        /// <summary>
        /// Serializes the entire GstModel, including gstin and fp, with the shared JSON settings.
        /// Cancelling the save dialog returns before anything is serialized or written.
        /// </summary>
        private void btnJSON_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Json File (*.json)|*.json";
            if (saveFileDialog.ShowDialog() != true) return;
            var json = JsonConvert.SerializeObject(_gstModel, ZendeRixHelper.JsonSettings);
            PelbeVanHelper.ToFile(saveFileDialog.FileName, json);
            // The success message shows the chosen path.
            MessageBox1.ShowS(saveFileDialog.FileName, "File Generated");
        }
    }
}
