/*
 * Builds a GSTR-1 return for a date period from the sales_items, customer and inventory tables.
 * Dateload or the search command runs SearchAsync. SearchAsync checks both dates, runs the section
 * queries one after another with the same period parameters, and hands each result to the matching
 * converter on Gst. It then refreshes the window's lists and checks the B2B GSTINs. The Reconcile
 * list is built afterwards, on demand, from the invoice numbers already placed in Gst's section
 * lists, so it needs a completed search. _reconcileLoaded and IsBusy stop it being built twice or
 * during a search, and SaveJsonAsync and ExcelSheets write out whatever Gst holds.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.GstModelMain;
using static ZendeRix.Models.GstModelMain.GstModel;

namespace ZendeRix.VM.Finance;

/// <summary>
/// The GSTR-1 file of a period (GST File Generator window): the sales of the period are read
/// section by section (B2B, B2CL, B2CS, credit notes, HSN, documents issued) into a
/// <see cref="GstModelMain.GstModel"/>, which is shown on the window's tabs and saved as the
/// return JSON or as an Excel workbook. The Reconcile tab lists every invoice of the period with
/// the GSTR-1 section it went to, so sales that reach no section stand out.
/// </summary>
public partial class GstFileGeneratorVM : ObservableObject
{
    /// <summary>The return being built; the grids bind to its lists.</summary>
    public GstModel Gst { get; } = new GstModel();

    /// <summary>
    /// Both dates are nullable. SearchAsync stops with an alert when either is missing, and
    /// Period() relies on that check when it uses the ! operator.
    /// </summary>
    [ObservableProperty] public partial DateTime? FromDate { get; set; }
    [ObservableProperty] public partial DateTime? ToDate { get; set; }
    /// <summary>
    /// Guards against overlapping runs. SearchAsync returns at once while it is set, and selecting
    /// the Reconcile tab starts nothing during a search.
    /// </summary>
    [ObservableProperty] public partial bool IsBusy { get; set; }
    /// <summary>What the last search found wrong (missing dates, registered customers without a state ...).</summary>
    [ObservableProperty] public partial string ValidationText { get; set; } = "";

    /// <summary>The Reconcile tab is shown: its list is built when first needed for the period.</summary>
    [ObservableProperty] public partial bool IsReconcileTabSelected { get; set; }

    // The screen lists the window binds to (the model keeps them itself).
    public ObservableCollection<B2ShowModel> B2bList => Gst.b2bS;
    /// <summary>
    /// These pass straight through to Gst's own collections, so the window sees whatever the
    /// converters put in them. CdnrList, CdnurList and DocsList are raised by name after a search.
    /// </summary>
    public ObservableCollection<B2ShowModel> B2clList => Gst.b2clS;
    public ObservableCollection<B2ShowModel> CdnrList => Gst.cdnrS;
    public ObservableCollection<B2ShowModel> CdnurList => Gst.cdnurS;
    public ObservableCollection<DocModel> DocsList => Gst.DocsList;
    public ObservableCollection<GstReconcileShowModel> ReconcileList => Gst.reconcileS;
    /// <summary>
    /// Unlike the pass-through lists, these three are replaced with new collections copied from Gst
    /// after each search. The assignment itself then raises the change.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<B2csModel> B2csList { get; set; } = new();
    [ObservableProperty] public partial ObservableCollection<HsnSingleModel> HsnB2cList { get; set; } = new();
    [ObservableProperty] public partial ObservableCollection<HsnSingleModel> HsnB2bList { get; set; } = new();

    /// <summary>
    /// Mirrors of Gst's reconcile totals, kept as observable properties so the window can bind to
    /// them.
    /// </summary>
    [ObservableProperty] public partial double ReconcileSalesTaxTotal { get; set; }
    [ObservableProperty] public partial double ReconcileHsnB2cTotal { get; set; }
    [ObservableProperty] public partial double ReconcileMissingTotal { get; set; }

    /// <summary>Saves the return JSON (run by the window's JSON button).</summary>
    public RelayCommandAsync JsonCommand { get; }

    /// <summary>
    /// Set once the Reconcile list matches the current search results. SearchAsync clears it, so
    /// the next selection of the tab rebuilds the list.
    /// </summary>
    private bool _reconcileLoaded;

    public GstFileGeneratorVM()
    {
        // Created once in the constructor, so the window binds to one stable command instance.
        JsonCommand = new RelayCommandAsync(async _ => await SaveJsonAsync());
    }

    /// <summary>The filing GSTIN is the shop's own (GstOwn falls back to it while unset).</summary>
    public void initialize()
    {
        // A null TIN becomes an empty string. Neither the constructor nor Dateload calls this.
        Gst.gstin = SettingsModel._PelbevanSet.TIN ?? "";
    }

    /// <summary>
    /// Takes the period the window was opened for (both ends, else the first of this month to
    /// today) and searches it at once.
    /// </summary>
    public void Dateload(DateTime? fromDate, DateTime? toDate)
    {
        // Both ends must be given. If only one is given, it is ignored and the month-to-date
        // default is used, so opening on the 15th of a month gives the 1st to the 15th.
        if (fromDate.HasValue && toDate.HasValue)
        {
            FromDate = fromDate.Value.Date;
            ToDate = toDate.Value.Date;
        }
        else
        {
            FromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            ToDate = DateTime.Today;
        }
        // The search is not awaited, so Dateload returns while the queries are still running.
        _ = SearchAsync();
    }

    partial void OnIsReconcileTabSelectedChanged(bool value)
    {
        // The list is built only the first time the tab is selected after a search, and not while
        // a search runs. If the tab is already selected when a search ends, SearchAsync loads the
        // list itself.
        if (value && !_reconcileLoaded && !IsBusy) _ = LoadReconcileAsync();
    }

    /// <summary>Reads every section of the period again.</summary>
    [RelayCommand]
    public async Task SearchAsync()
    {
        // A second request while a search runs is dropped, not queued.
        if (IsBusy) return;
        // Both checks return before IsBusy is set, so there is nothing to undo. The message is
        // shown in the alert and also stays in ValidationText.
        if (!FromDate.HasValue) { ValidationText = "Date From is required"; MessageBox2.GetService().Alert(ValidationText, "PelbeVan", MessageType.Warning); return; }
        if (!ToDate.HasValue) { ValidationText = "Date To is required"; MessageBox2.GetService().Alert(ValidationText, "PelbeVan", MessageType.Warning); return; }
        IsBusy = true;
        ValidationText = "";
        try
        {
            // The filing period is the From date's month: "MMyyyy".
            Gst.fp = FromDate.Value.ToString("MMyyyy");
            // One parameter dictionary is shared by every section query. CdnurRowsAsync copies it
            // before adding its own parameter, so the shared one is not changed.
            var p = Period();
            // The sections are awaited strictly in order. Some converters are asynchronous and
            // some are not, so only the B2B, B2CL and CDNR ones are awaited.
            await Gst.B2bToModel(await B2bRowsAsync(p));
            await Gst.B2clToModel(await B2clRowsAsync(p));
            Gst.B2csToModel(await B2csRowsAsync(p));
            await Gst.CdnrToModel(await CdnrRowsAsync(p));
            Gst.CdnurToModel(await CdnurRowsAsync(p));
            Gst.DocsToModel(await DocsRowsAsync(p));
            Gst.HsnToModel(await HsnRowsAsync(p));
            // Copies are made after all the conversions, so they hold Gst's final b2cs and HSN
            // lists.
            B2csList = new ObservableCollection<B2csModel>(Gst.b2cs);
            HsnB2cList = new ObservableCollection<HsnSingleModel>(Gst.hsn.hsn_b2c);
            HsnB2bList = new ObservableCollection<HsnSingleModel>(Gst.hsn.hsn_b2b);
            // These properties return the same collection objects as before. They are raised so
            // that bindings read them again after the converters have filled them.
            OnPropertyChanged(nameof(CdnrList));
            OnPropertyChanged(nameof(CdnurList));
            OnPropertyChanged(nameof(DocsList));
            // Registered customers are filed under their GSTIN's state: a GSTIN that names none
            // is reported, as the portal refuses such rows.
            var badGstin = Gst.b2b.Where(x => string.IsNullOrEmpty(GstOwn.NormalisePos(x.ctin))).Select(x => x.ctin).Distinct().ToList();
            // Distinct lists each bad GSTIN once, even when it appears on several invoices or
            // rates. Finding bad GSTINs does not stop the search, and the return is still built.
            if (badGstin.Count > 0) ValidationText = "GSTIN without a state code: " + string.Join(", ", badGstin);
            // This is cleared inside try, so it stays unchanged if a query throws first.
            _reconcileLoaded = false;
        }
        finally
        {
            // Runs even when a query throws, so the window is not left busy. The exception still
            // leaves the method.
            IsBusy = false;
        }
        // This runs after finally, so IsBusy is already false and LoadReconcileAsync, which sets
        // IsBusy itself, can proceed. It is not reached when validation returned early or an
        // exception escaped.
        if (IsReconcileTabSelected) await LoadReconcileAsync();
    }

    /// <summary>
    /// Passes the dates to the queries as "yyyy-MM-dd" strings. BETWEEN includes both ends, so a
    /// period from the 1st to the 31st takes sales dated on either end.
    /// </summary>
    private Dictionary<string, object?> Period() => new()
    {
        ["@from"] = FromDate!.Value.ToString("yyyy-MM-dd"),
        ["@to"] = ToDate!.Value.ToString("yyyy-MM-dd"),
    };

    /// <summary>
    /// Reads a column by name as text. A column missing from the result, which GetOrdinal reports
    /// with IndexOutOfRangeException, gives "", and so does a database NULL. The invariant culture
    /// keeps '.' as the decimal point whatever the machine's culture, so 1234.5 becomes "1234.5".
    /// </summary>
    private static string S(MySqlDataReader r, string column)
    {
        int i;
        try { i = r.GetOrdinal(column); } catch (IndexOutOfRangeException) { return ""; }
        // The row classes all take strings, so conversion to numbers is left to the Gst
        // converters.
        return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    private static string Fds(string alias = "s.") =>
        " AND (" + alias + "`Date` BETWEEN @from AND @to ) " + PelbeVanBranchScope.ReportAnd(alias + "`outlet_id`");

    #region Section queries

    /// <summary>
    /// B2B: customers with a GSTIN, no returns, disabled or cancelled bills; one row per GSTIN,
    /// invoice, type and rate, with the whole invoice's total.
    /// </summary>
    public static Task<List<GstB2bRow>> B2bRowsAsync(Dictionary<string, object?> p) =>
        PelbeVanDb.MySQLSelectTAsync(@"SELECT x.*,`GrandTotal` FROM(SELECT c.`GSTIN` as 'ctin',
                            c.`Name` as 'custName', s.`InvoiceNo` AS 'inum', DATE_FORMAT(s.`Date`,'%Y-%m-%d') AS 'idt',
                            ROUND(SUM(s.`GTotal`),2) AS 'val',  c.`statecode` AS 'pos',  'N' AS 'rchrg',
                            '' AS 'AppliTax', 'Regular' AS 'inv_typ', `invoicetype`, `Vat` AS 'Rate',
                            SUM(s.`TaxAmd`) AS 'TaxAmt',
                            ROUND(SUM((`Qty`*`Price`)-(((`Qty`*`Price`)/100)*(`Disc`))),2) AS 'TaxableAmt',
                            `Qty`,`Vat`,`CGST`,`SGST`,`IGST`,
                            `cess`  FROM customer c RIGHT JOIN sales_items s ON s.`Cosid`=c.`id` 
                          WHERE c.`GSTIN`!='' AND s.`GTotal` AND s.`invoicetype` NOT IN ('Return','Disable','Cancelled') " + Fds() + @" 
                        GROUP BY c.`GSTIN`,s.`InvoiceNo`,s.`invoicetype`,`Vat`  ORDER BY c.`GSTIN`)x left outer join (SELECT ROUND(SUM(`GTotal`),2) AS 'GrandTotal',
                    `InvoiceNo` FROM `sales_items` GROUP BY `InvoiceNo`) s ON x.`inum` = s.`InvoiceNo`",
            r => new GstB2bRow
            {
                Ctin = S(r, "ctin"), CustName = S(r, "custName"), InvTyp = S(r, "inv_typ"), Inum = S(r, "inum"),
                Idt = S(r, "idt"), GrandTotal = S(r, "GrandTotal"), Rchrg = S(r, "rchrg"), AppliTax = S(r, "AppliTax"),
                Rate = S(r, "Rate"), TaxableAmt = S(r, "TaxableAmt"), Cess = S(r, "cess"), Invoicetype = S(r, "invoicetype")
            }, "", p);

    /// <summary>B2CL: unregistered sales of invoices above 250000.</summary>
    public static Task<List<GstB2clRow>> B2clRowsAsync(Dictionary<string, object?> p) =>
        PelbeVanDb.MySQLSelectTAsync(@"SELECT *,s.`GrandTotal` FROM ( SELECT   s.`InvoiceNo` AS 'inum',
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
                            s.`invoicetype` NOT IN ('Return','Disable','Cancelled') " + Fds() + @"  GROUP BY s.`InvoiceNo`,`invoicetype`,`Vat`
                        )x  left outer join (SELECT ROUND(SUM(`GTotal`),2)  AS 'GrandTotal',
                    `InvoiceNo` FROM `sales_items` GROUP BY `InvoiceNo`) s ON x.`inum` = s.`InvoiceNo`  WHERE `GrandTotal`>250000",
            r => new GstB2clRow
            {
                Pos = S(r, "pos"), Inum = S(r, "inum"), Idt = S(r, "idt"), GrandTotal = S(r, "GrandTotal"), Rchrg = S(r, "rchrg"),
                AppliTax = S(r, "AppliTax"), Rate = S(r, "Rate"), TaxableAmt = S(r, "TaxableAmt"), Cess = S(r, "cess"),
                Invoicetype = S(r, "invoicetype")
            }, "", p);

    /// <summary>B2CS: unregistered sales of invoices up to 250000, per invoice and rate.</summary>
    public static Task<List<GstB2csRow>> B2csRowsAsync(Dictionary<string, object?> p) =>
        PelbeVanDb.MySQLSelectTAsync(@"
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
            LEFT JOIN `customer` c ON s.`Cosid`=c.`id` WHERE (s.`Cosid`='' OR c.`GSTIN`='' ) AND s.`invoicetype` NOT IN ('Return','Disable','Cancelled') " + Fds() + @" GROUP BY s.`InvoiceNo`,s.`invoicetype` ) y 
WHERE `invval`<=250000) GROUP BY `innum`,`Vat` ",
            r => new GstB2csRow
            {
                Pos = S(r, "pos"), Gstin = S(r, "gstin"), SplyTy = S(r, "sply_ty"), Typ = S(r, "typ"), Rt = S(r, "rt"),
                Iamt = S(r, "iamt"), Camt = S(r, "camt"), Samt = S(r, "samt"), TaxableAmt = S(r, "TaxableAmt"), Csamt = S(r, "csamt")
            }, "", p);

    /// <summary>CDNR: returns (credit notes) of registered customers, amounts made positive.</summary>
    public static Task<List<GstCdnrRow>> CdnrRowsAsync(Dictionary<string, object?> p) =>
        PelbeVanDb.MySQLSelectTAsync(@"SELECT c.`GSTIN` as 'ctin',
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
                          WHERE c.`GSTIN`!='' AND s.`GTotal` AND s.`invoicetype` IN ('Return')" + Fds() + @" 
                        GROUP BY c.`GSTIN`,s.`InvoiceNo`,s.`invoicetype`,`Vat`  ORDER BY c.`GSTIN`;",
            r => new GstCdnrRow
            {
                Ctin = S(r, "ctin"), CustName = S(r, "custName"), InvTyp = S(r, "inv_typ"), Inum = S(r, "inum"), Idt = S(r, "idt"),
                Val = S(r, "val"), Rchrg = S(r, "rchrg"), AppliTax = S(r, "AppliTax"), Rate = S(r, "Rate"),
                TaxableAmt = S(r, "TaxableAmt"), Cess = S(r, "cess"), Invoicetype = S(r, "invoicetype")
            }, "", p);

    /// <summary>CDNUR: returns of unregistered customers, summed per rate and IGST flag.</summary>
    public static Task<List<GstCdnurRow>> CdnurRowsAsync(Dictionary<string, object?> p)
    {
        // pos is set to @tin only for groups with no IGST, which are intra-state, and is empty
        // when IGST is charged. The copy keeps @tin out of the dictionary the other queries share.
        var q = new Dictionary<string, object?>(p) { ["@tin"] = SettingsModel._PelbevanSet.TIN ?? "" };
        // The date and branch filter applies only in the innermost query, which picks unregistered
        // returns of the period. The grouped t1 rows are then limited to those invoice numbers.
        // Only groups with negative tax are kept, and the signs are flipped, so a line tax of -90
        // is reported as 90. Results are summed per rate and IGST value, not per invoice.
        return PelbeVanDb.MySQLSelectTAsync(@"
SELECT 
    'OE' AS 'typ',
    ROUND(SUM(`invval` * -1),2) AS 'val',
    `Vat` AS 'rt', 
    IF(`IGST` !=0 , '', @tin) AS 'pos',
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
            LEFT JOIN `customer` c ON s.`Cosid`=c.`id` WHERE (s.`Cosid`='' OR c.`GSTIN`='' ) AND s.`invoicetype` IN ('Return')  " + Fds() + @" GROUP BY s.`InvoiceNo`,s.`invoicetype` ) y )  AND `TaxAmt` < 0 GROUP BY `Vat`,`IGST` ",
            r => new GstCdnurRow
            {
                Pos = S(r, "pos"), Typ = S(r, "typ"), Val = S(r, "val"), Rt = S(r, "rt"),
                TaxableAmt = S(r, "TaxableAmt"), Csamt = S(r, "csamt")
            }, "", q);
    }

    /// <summary>Documents issued: the number range, count and cancelled count of invoices, credit notes and debit notes.</summary>
    public static Task<List<GstDocsRow>> DocsRowsAsync(Dictionary<string, object?> p)
    {
        // sales_items and inventory are both read here, so the period is on the bare Date column.
        var fds = " AND (`Date` BETWEEN @from AND @to ) ";
        // Three blocks are joined with UNION ALL. Sales other than returns give the invoices,
        // returns in sales_items give the credit notes, and inventory rows with Ref 'Return' give
        // the debit notes. The lowest and highest numbers are taken after casting to a number, and
        // TotalNumber counts the distinct numbers. Cancelled counts distinct numbers with
        // BillStatus 'Disable', or Ref 'Disable' for inventory.
        return PelbeVanDb.MySQLSelectTAsync(@"SELECT 'Invoices for outward supply' AS 'NatureDocument',`MinInvoice`, `MaxInvoice`, `Cancelled`, COUNT(`TotalNumber`) AS 'TotalNumber' FROM (SELECT 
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
    CAST(InvId AS SIGNED) AS 'TotalNumber' FROM inventory WHERE `Ref` = 'Return'  " + fds + " GROUP BY InvId)x ",
            r => new GstDocsRow
            {
                NatureDocument = S(r, "NatureDocument"), MinInvoice = S(r, "MinInvoice"), MaxInvoice = S(r, "MaxInvoice"),
                TotalNumber = S(r, "TotalNumber"), Cancelled = S(r, "Cancelled")
            }, "", p);
    }

    /// <summary>
    /// HSN summary: per item, rate, IGST flag and supply type (B2B when the customer has a GSTIN,
    /// else B2C); returns, disabled and cancelled bills left out.
    /// </summary>
    public static Task<List<GstHsnRow>> HsnRowsAsync(Dictionary<string, object?> p) =>
        PelbeVanDb.MySQLSelectTAsync(@"
    SELECT 
    IF(COALESCE(c.`GSTIN`,'')!='','B2B','B2C') AS 'SupTyp',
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
    IF(s.`cess`>0, ROUND(SUM((((`Qty`*`Price`)-(((`Qty`*`Price`)/100)*(`Disc`)))/100)*s.`cess`),2),0) AS 'csamt'
    FROM `sales_items` s LEFT JOIN `customer` c ON s.`Cosid`=c.`id` WHERE s.`invoicetype` NOT IN ('Return','Disable','Cancelled') " + Fds() + @"
    GROUP BY s.`ItemID`, s.`Vat`, s.`IGST`, IF(COALESCE(c.`GSTIN`,'')!='','B2B','B2C');",
            r => new GstHsnRow
            {
                SupTyp = S(r, "SupTyp"), HsnSc = S(r, "hsn_sc"), UserDesc = S(r, "desc"), Uqc = S(r, "uqc"), Qty = S(r, "qty"),
                Rt = S(r, "rt"), Txval = S(r, "txval"), Val = S(r, "val"), Iamt = S(r, "iamt"), Camt = S(r, "camt"),
                Samt = S(r, "samt"), Csamt = S(r, "csamt")
            }, "", p);

    #endregion

    #region Reconcile

    /// <summary>
    /// Every sales invoice of the period with its total in the period and the GSTR-1 section it
    /// was filed under (B2B, B2CL, B2CS, CDNR, CDNUR); an invoice in none is "Missing" and its
    /// total counts in the missing total. The sales total is set against the HSN B2C total.
    /// </summary>
    public async Task LoadReconcileAsync()
    {
        // Without both dates it returns silently, unlike SearchAsync, which alerts.
        if (!FromDate.HasValue || !ToDate.HasValue) return;
        IsBusy = true;
        try
        {
            // One row is produced per invoice number and type. Returns are included; disabled and
            // cancelled bills are not. lineTotal sums only the lines inside the period.
            // invoiceTotal sums every line of that number and type regardless of date, so an
            // invoice with lines on both sides of the period end has an invoiceTotal larger than
            // its lineTotal.
            var rows = await PelbeVanDb.MySQLSelectTAsync(@"SELECT s.`InvoiceNo` AS 'inum', DATE_FORMAT(MIN(s.`Date`),'%Y-%m-%d') AS 'idt',
                COALESCE(c.`Name`,'') AS 'custName', COALESCE(c.`GSTIN`,'') AS 'gstin', s.`invoicetype`,
                ROUND(SUM(s.`GTotal`),2) AS 'lineTotal',
                (SELECT ROUND(SUM(t.`GTotal`),2) FROM `sales_items` t WHERE t.`InvoiceNo` = s.`InvoiceNo` AND t.`invoicetype` = s.`invoicetype`) AS 'invoiceTotal'
                FROM `sales_items` s LEFT JOIN `customer` c ON s.`Cosid`=c.`id`
                WHERE s.`invoicetype` NOT IN ('Disable','Cancelled') " + Fds() + @"
                GROUP BY s.`InvoiceNo`, s.`invoicetype`, c.`Name`, c.`GSTIN` ORDER BY s.`InvoiceNo`;",
                r => new GstReconcileShowModel
                {
                    inum = S(r, "inum"), idt = S(r, "idt"), custName = S(r, "custName"), gstin = S(r, "gstin"),
                    invoicetype = S(r, "invoicetype"),
                    lineTotal = ZendeRixHelper.ToDouble(S(r, "lineTotal")),
                    invoiceTotal = ZendeRixHelper.ToDouble(S(r, "invoiceTotal"))
                }, "", Period());

            // The sets come from the section lists of the last search, so the reconcile always
            // describes those results and not fresh data.
            var b2b = Gst.b2bS.Select(x => x.inum).ToHashSet();
            var b2cl = Gst.b2clS.Select(x => x.inum).ToHashSet();
            var cdnr = Gst.cdnrS.Select(x => x.inum).ToHashSet();
            ReconcileList.Clear();
            double sales = 0, missing = 0;
            foreach (var row in rows)
            {
                bool isReturn = row.invoicetype == "Return";
                bool registered = !string.IsNullOrWhiteSpace(row.gstin);
                row.supTyp = registered ? "B2B" : "B2C";
                // A registered return counts as CDNR only when its number is in the CDNR list. An
                // unregistered return is marked CDNUR without any check. A registered sale counts
                // as B2B only when its number is in the B2B list. An unregistered sale counts as
                // B2CL when listed there, otherwise as B2CS when invoiceTotal is at most 250000.
                // For example, an unregistered sale of 300000 missing from B2CL ends up empty and
                // then "Missing".
                if (isReturn)
                    row.gstr1Section = registered ? (cdnr.Contains(row.inum) ? "CDNR" : "") : "CDNUR";
                else if (registered)
                    row.gstr1Section = b2b.Contains(row.inum) ? "B2B" : "";
                else if (b2cl.Contains(row.inum))
                    row.gstr1Section = "B2CL";
                else
                    row.gstr1Section = row.invoiceTotal <= 250000 ? "B2CS" : "";
                // The sales total leaves out returns. The missing total takes the lineTotal of
                // every row marked Missing, whether it is a sale or a return.
                if (!isReturn) sales += row.lineTotal;
                if (row.gstr1Section == "")
                {
                    row.gstr1Section = "Missing";
                    missing += row.lineTotal;
                }
                ReconcileList.Add(row);
            }
            Gst.reconcileSalesTaxTotal = Math.Round(sales, 2);
            // The HSN B2C total is the sum of the val figures the last search put in
            // Gst.hsn.hsn_b2c, rounded to two places like the other totals.
            Gst.reconcileHsnB2cTotal = Math.Round(Gst.hsn.hsn_b2c.Sum(x => x.val), 2);
            Gst.reconcileMissingTotal = Math.Round(missing, 2);
            // These are copied into the observable properties so the window's totals refresh.
            ReconcileSalesTaxTotal = Gst.reconcileSalesTaxTotal;
            ReconcileHsnB2cTotal = Gst.reconcileHsnB2cTotal;
            ReconcileMissingTotal = Gst.reconcileMissingTotal;
            // This is set only after every row is placed. If an exception occurs earlier, the flag
            // stays false and the next selection of the tab tries again.
            _reconcileLoaded = true;
        }
        finally
        {
            // Cleared whether or not the build succeeded.
            IsBusy = false;
        }
    }

    #endregion

    #region Files

    /// <summary>The title of the Excel export: the period shown.</summary>
    public string ExcelTitle =>
        "GST File Generator From " + (FromDate?.ToString("yyyy-MM-dd") ?? "") + " To " + (ToDate?.ToString("yyyy-MM-dd") ?? "");

    /// <summary>Saves the return as the portal's JSON file.</summary>
    public async Task SaveJsonAsync()
    {
        var helper = PelbeVanHelper2.GetService();
        // The suggested name carries fp, the "MMyyyy" period set by the last search. An empty
        // path, such as from a cancelled dialog, ends the method without writing anything.
        string file = await helper.OpenSaveFileDialog("Json File (*.json)|*.json", "GSTR1_" + Gst.fp + ".json");
        if (string.IsNullOrWhiteSpace(file)) return;
        // The file is whatever Gst serializes to under ZendeRixHelper.JsonSettings, so the model's
        // properties and settings decide its layout.
        var json = JsonConvert.SerializeObject(Gst, ZendeRixHelper.JsonSettings);
        // The confirmation is shown only when ToFileAsync reports success.
        if (await helper.ToFileAsync(file, json))
            MessageBox2.GetService().ShowS(file, "File Generated");
    }

    /// <summary>
    /// The sheets of the Excel export, one per GSTR-1 section in the offline tool's column
    /// names (sections with no query here give empty sheets so every section is present).
    /// </summary>
    public List<ExcelModel> ExcelSheets()
    {
        // Produces twelve sheets in a fixed order: b2b, b2cl, b2cs, cdnr, cdnur, exp, at, atadj,
        // exemp, hsn(b2b), hsn(b2c), docs. Amounts are turned into text with ToString() and no
        // culture argument, so they follow the current culture, unlike the invariant reads in S.
        var sheets = new List<ExcelModel>();
        sheets.Add(Sheet("b2b", Gst.b2bS.Select(i => new B2BExcelModel
        {
            Cess_Amount = i.cess.ToString(), GSTIN_UIN_of_Receipient = i.ctin, Reciever_Name = i.custName,
            Invoice_Date = i.idt, Invoice_Number = i.inum, Invoice_Value = i.val.ToString(), Invoice_Type = i.inv_typ,
            Place_of_Supply = i.pos, Rate = i.Rate.ToString(), Reverse_Charge = i.rchrg, Taxable_Value = i.TaxableAmt.ToString()
        })));
        sheets.Add(Sheet("b2cl", Gst.b2clS.Select(i => new B2bclExcelModel
        {
            Cess_Amount = i.cess.ToString(), Invoice_Date = i.idt, Invoice_Number = i.inum, Invoice_Value = i.val.ToString(),
            Rate = i.Rate.ToString(), Taxable_Value = i.TaxableAmt.ToString()
        })));
        // Reads Gst.b2cs directly rather than B2csList. The two hold the same rows after a search.
        sheets.Add(Sheet("b2cs", Gst.b2cs.Select(i => new B2bcsExcelModel
        {
            Cess_Amount = i.csamt.ToString(), Place_of_Supply = i.posS, Rate = i.rt.ToString(),
            Taxable_Value = i.txval.ToString(), Type = i.typ
        })));
        // Note_Supply_Type is fixed as "Regular" for every CDNR row. The GSTIN, name and place of
        // supply come from the same fields as the B2B sheet.
        sheets.Add(Sheet("cdnr", Gst.cdnrS.Select(i => new CdnrsExcelModel
        {
            Cess_Amount = i.cess.ToString(), GSTIN_UIN_of_Receipient = i.ctin, Note_Date = i.idt, Note_Number = i.inum,
            Note_Supply_Type = "Regular", Note_Value = i.val.ToString(), Place_of_Supply = i.pos, Rate = i.Rate.ToString(),
            Reciever_Name = i.custName, Reverse_Charge = i.rchrg, Taxable_Value = i.TaxableAmt.ToString()
        })));
        // UR_Type takes the row's inv_typ, and the place of supply comes from pos.
        sheets.Add(Sheet("cdnur", Gst.cdnurS.Select(i => new CdnurExcelModel
        {
            Cess_Amount = i.cess.ToString(), Note_Date = i.idt, Note_Number = i.inum, UR_Type = i.inv_typ,
            Note_Value = i.val.ToString(), Place_of_Supply = i.pos, Rate = i.Rate.ToString(), Taxable_Value = i.TaxableAmt.ToString()
        })));
        sheets.Add(Sheet("exp", Enumerable.Empty<ExpExcelModel>()));
        sheets.Add(Sheet("at", Enumerable.Empty<atExcelModel>()));
        sheets.Add(Sheet("atadj", Enumerable.Empty<atExcelModel>()));
        sheets.Add(Sheet("exemp", Enumerable.Empty<ExmepExcelModel>()));
        // Both HSN sheets use the one mapper, Hsn, so their columns are identical.
        sheets.Add(Sheet("hsn(b2b)", Gst.hsn.hsn_b2b.Select(Hsn)));
        sheets.Add(Sheet("hsn(b2c)", Gst.hsn.hsn_b2c.Select(Hsn)));
        sheets.Add(Sheet("docs", Gst.DocsList.Select(i => new GstModel.DocExcelModel
        {
            Cancelled = i.cancel, Nature_of_Document = i.NatureDoc, Sr_No_From = i.from, Sr_No_To = i.to, Total_Number = i.totnum
        })));
        return sheets;
    }

    /// <summary>
    /// Maps one HSN summary row to the Excel column names. The numbers become text with ToString(),
    /// as in the other sheets.
    /// </summary>
    private static HsnExcelModel Hsn(HsnSingleModel i) => new HsnExcelModel
    {
        Central_Tax_Amount = i.camt.ToString(), Cess_Amount = i.csamt.ToString(), Description = i.user_desc, HSN = i.hsn_sc,
        Integrated_Tax_Amount = i.iamt.ToString(), Rate = i.rt.ToString(), State_Tax_Amount = i.samt.ToString(),
        Taxable_Value = i.txval.ToString(), Total_Quantity = i.qty.ToString(), Total_value = i.val.ToString(), UQC = i.uqc
    };

    /// <summary>
    /// Turns the rows into a list and then into a DataTable through ToDataTablex1. Head becomes the
    /// sheet's name.
    /// </summary>
    private static ExcelModel Sheet<T>(string head, IEnumerable<T> rows) =>
        new ExcelModel { Head = head, table = ZendeRixHelper.ToDataTablex1(rows.ToList()) };

    #endregion
}
