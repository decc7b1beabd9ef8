/*
 * Turns a delivery order into a printed document. HeaderValues flattens the order and the company
 * into named string fields, and BuildTables lays them out as a one-row header table plus a lines
 * table in which every row repeats those header fields. ResolveTemplateAsync picks a stored JSON
 * design or falls back to BuiltInTemplate. RenderPdfAsync and RenderPagesAsync render each copy
 * label through PrintBulid with a customer row read from the database. When there are several
 * copies, each copy is captured as bitmaps and ComposePdf stitches them at the paper size that
 * PaperOf reads from the template.
 */
using System.IO;
using System.Data;
using System.Globalization;
using MySqlConnector;
using Newtonsoft.Json;
using static ZendeRix.Models.PrintDesignModel;
using static ZendeRix.Models.Sales;

namespace ZendeRix.cs;

/// <summary>Printed delivery order. The preview, the PDF and the printer share one render.</summary>
public static class PelbeVanDeliveryOrderPrint
{
    /// <summary>
    /// Default design name used when the request names none and prices are off.
    /// </summary>
    public const string TemplateName = "DeliveryOrder";
    /// <summary>
    /// Default design name used when the request names none and prices are shown.
    /// </summary>
    public const string PricedTemplateName = "DeliveryOrder_Prices";
    /// <summary>
    /// Written into the built-in JSON as its "Template" value.
    /// </summary>
    public const string DocumentType = "Delivery_Order";

    /// <summary>
    /// Palette of the built-in template: the accent fills the title, the rule and the quantity
    /// header, and the others shade text.
    /// </summary>
    const string Accent = "#C42644";
    const string Ink = "#1D2433";
    const string Muted = "#6B7280";
    const string Soft = "#4A5368";

    /// <summary>
    /// Invariant culture keeps decimal and thousands separators and month names the same whatever
    /// the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Q prints up to three decimals and drops trailing zeros (3 gives "3", 2.5 gives "2.5",
    /// 1.23456 gives "1.235"); M prints money with grouping and two decimals (1234.5 gives
    /// "1,234.50").
    /// </summary>
    static string Q(double v) => v.ToString("0.###", Inv);
    static string M(double v) => v.ToString("#,##0.00", Inv);

    /// <summary>
    /// Sets the column order of both tables. Every name here must also be a key in the HeaderValues
    /// dictionary, or the hv[c] lookups in BuildTables throw KeyNotFoundException.
    /// </summary>
    static readonly string[] HeaderColumns =
    [
        // identity
        "DoNo", "DoDate", "Date", "datef", "Time", "Series",
        // source document
        "InvoiceNo", "InvoiceDate", "InvoiceRef", "SourceLabel",
        // who it goes to
        "CosName", "Cosid", "CusPhone", "ShipTo", "DeliverTo",
        // transport / logistics
        "VehicleNo", "DriverName", "DriverPhone", "Driver",
        "Transporter", "LrNo", "EwayBillNo", "Transport",
        // who receives
        "ReceiverName", "ReceiverPhone", "Receiver",
        // notes
        "Notes", "NotesLine",
        // status
        "Status", "DeliveryType", "DocTitle", "CancelReason",
        // totals
        "TotalItemCount", "ItemsLabel", "TotalOrdered", "TotalPrevDelivered",
        "TQty", "TotalBalance", "GTotalSum",
        "CreatedBy", "Terms", "CopyLabel",
        "DispatchedAt", "DeliveredAt",
        "FooterLine",
        // company (from PelbevanSet)
        "ShopName", "ShopDetails"
    ];

    /// <summary>
    /// BuildTables appends HeaderColumns after these names in the lines table. The two lists must
    /// share no name, or DataTable.Columns.Add throws a duplicate-name exception.
    /// </summary>
    static readonly string[] LineColumns =
    [
        "slno", "ItemID", "Item", "Unit", "Qtyin",
        "Ordered", "PrevDelivered", "Qty", "Balance",
        "Rate", "Amount", "Price", "Total", "GTotal"
    ];

    /// <summary>Field names a custom template can use.</summary>
    public static IReadOnlyList<string> LineFields => LineColumns.Concat(HeaderColumns).ToList();
    /// <summary>
    /// Exposes the array itself, typed as a read-only list.
    /// </summary>
    public static IReadOnlyList<string> HeaderFields => HeaderColumns;

    /// <summary>The copies a general-purpose order carries.</summary>
    public static readonly string[] ThreeCopies =
        ["Original for consignee", "Duplicate for transporter", "Triplicate for consignor"];

    /// <summary>
    /// Produces one string per HeaderColumns entry. Several entries are composites: Transport,
    /// Driver, Receiver and DeliverTo join only their non-empty parts. Totals are summed from the
    /// lines, except TQty, which comes from the order's TotalQty.
    /// </summary>
    public static Dictionary<string, string> HeaderValues(DeliveryOrder o,
        DeliveryPrintCompany company, bool withPrices, string copyLabel, string terms, string taxLabel)
    {
        // Null dates and the default DateTime (year 1) print as an empty string, so unset
        // timestamps leave their field blank.
        string Dt(DateTime? ld, string m) => ld is { Year: > 1 } l ? l.ToString(m, Inv) : "";

        // Parts are added in a fixed order. For example, a vehicle number plus a driver phone only
        // gives "Vehicle: …\nDriver: …". When nothing is set, the single line "Hand delivery" is
        // used.
        var transport = new List<string>();
        if (o.VehicleNo.Length > 0) transport.Add("Vehicle: " + o.VehicleNo);
        // Name and phone are joined with " · ". An empty part is dropped, so a phone alone prints
        // with no separator.
        var driver = string.Join(" · ",
            new[] { o.DriverName, o.DriverPhone }.Where(x => x.Length > 0));
        if (driver.Length > 0) transport.Add("Driver: " + driver);
        if (o.Transporter.Length > 0) transport.Add("Transporter: " + o.Transporter);
        if (o.LrNo.Length > 0) transport.Add("LR / Docket: " + o.LrNo);
        if (o.EwayBillNo.Length > 0) transport.Add("E-way bill: " + o.EwayBillNo);
        if (transport.Count == 0) transport.Add("Hand delivery");

        // Address first, then phone. Both may be empty, which leaves DeliverTo blank.
        var deliverTo = new List<string>();
        if (o.ShipTo.Length > 0) deliverTo.Add(o.ShipTo);
        if (o.CusPhone.Length > 0) deliverTo.Add("Ph: " + o.CusPhone);

        // Company details start from the address lines, then add a phone/email line if either
        // exists, then a tax line. A blank taxLabel falls back to "Tax No".
        var shop = new List<string>(company.AddressLines);
        var contact = string.Join(" · ",
            new[] { company.Phone.Length > 0 ? "Ph: " + company.Phone : "", company.Email }
                .Where(x => x.Length > 0));
        if (contact.Length > 0) shop.Add(contact);
        if (company.TaxId.Length > 0)
            shop.Add((string.IsNullOrWhiteSpace(taxLabel) ? "Tax No" : taxLabel) + ": " + company.TaxId);

        // Exact, case-sensitive match. Any other status prints as a normal order.
        var cancelled = o.Status == "Cancelled";

        // The line count drives the item total and its wording: 1 gives "Total · 1 item", 3 gives
        // "Total · 3 items".
        int n = o.Lines.Count;
        // Date and datef carry the same value. CosName falls back to "Walk-in customer". GTotalSum
        // is blank without prices. FooterLine says "sales order" or "invoice" depending on
        // IsFromSalesOrder.
        return new Dictionary<string, string>
        {
            ["DoNo"] = o.DoNo,
            ["DoDate"] = Dt(o.DoDate, "dd MMM yyyy, hh:mm tt"),
            ["Date"] = Dt(o.DoDate, "dd-MM-yyyy"),
            ["datef"] = Dt(o.DoDate, "dd-MM-yyyy"),
            ["Time"] = Dt(o.DoDate, "hh:mm tt"),
            ["Series"] = o.Series,

            ["InvoiceNo"] = o.InvoiceNo,
            ["InvoiceDate"] = Dt(o.InvoiceDate, "dd-MM-yyyy"),
            ["InvoiceRef"] = o.InvoiceNo + (o.InvoiceDate is { Year: > 1 } id
                ? " · " + id.ToString("dd MMM yyyy", Inv) : ""),
            ["SourceLabel"] = o.SourceLabel,

            ["CosName"] = o.CusName.Length > 0 ? o.CusName : "Walk-in customer",
            ["Cosid"] = o.CusId,
            ["CusPhone"] = o.CusPhone,
            ["ShipTo"] = o.ShipTo,
            ["DeliverTo"] = string.Join("\n", deliverTo),

            ["VehicleNo"] = o.VehicleNo,
            ["DriverName"] = o.DriverName,
            ["DriverPhone"] = o.DriverPhone,
            ["Driver"] = driver,
            ["Transporter"] = o.Transporter,
            ["LrNo"] = o.LrNo,
            ["EwayBillNo"] = o.EwayBillNo,
            ["Transport"] = string.Join("\n", transport),

            ["ReceiverName"] = o.ReceiverName,
            ["ReceiverPhone"] = o.ReceiverPhone,
            ["Receiver"] = string.Join(" · ",
                new[] { o.ReceiverName, o.ReceiverPhone }.Where(x => x.Length > 0)),

            ["Notes"] = o.Notes,
            ["NotesLine"] = o.Notes.Length > 0 ? "Notes: " + o.Notes : "",

            ["Status"] = o.Status,
            ["DeliveryType"] = (o.IsFinal ? "Full / final" : "Partial") + (cancelled ? " · CANCELLED" : ""),
            ["DocTitle"] = cancelled ? "DELIVERY ORDER (CANCELLED)" : "DELIVERY ORDER",
            ["CancelReason"] = o.CancelReason,

            ["TotalItemCount"] = n.ToString(Inv),
            ["ItemsLabel"] = $"Total · {n} {(n == 1 ? "item" : "items")}",
            ["TotalOrdered"] = Q(o.Lines.Sum(x => x.InvoicedQty)),
            ["TotalPrevDelivered"] = Q(o.Lines.Sum(x => x.PreviouslyDelivered)),
            ["TQty"] = Q(o.TotalQty),
            ["TotalBalance"] = Q(o.Lines.Sum(x => x.BalanceAfter)),
            ["GTotalSum"] = withPrices ? M(o.TotalAmount) : "",

            ["CreatedBy"] = o.CreatedBy,
            ["Terms"] = (terms ?? "").Trim(),
            ["CopyLabel"] = (copyLabel ?? "").Trim(),
            ["DispatchedAt"] = Dt(o.DispatchedAt, "dd-MM-yyyy hh:mm tt"),
            ["DeliveredAt"] = Dt(o.DeliveredAt, "dd-MM-yyyy hh:mm tt"),

            ["FooterLine"] = o.IsFromSalesOrder
                ? $"Delivery Order {o.DoNo} against sales order {o.InvoiceNo} · Goods once delivered are subject to the terms of the order."
                : $"Delivery Order {o.DoNo} against invoice {o.InvoiceNo} · Goods once delivered are subject to the terms of the invoice.",

            ["ShopName"] = company.Name,
            ["ShopDetails"] = string.Join("\n", shop)
        };
    }

    /// <summary>Header + lines in the shape PrintBulid renders.</summary>
    public static (DataTable lines, DataTable header) BuildTables(DeliveryOrder o,
        DeliveryPrintCompany company, bool withPrices, string copyLabel = "",
        string terms = "", string taxLabel = "Tax No")
    {
        // Header values are computed once and shared by the header row and every line row.
        var hv = HeaderValues(o, company, withPrices, copyLabel, terms, taxLabel);
        var header = new DataTable("Header");
        // All columns are strings because every value is already formatted.
        foreach (var c in HeaderColumns) header.Columns.Add(c, typeof(string));
        var hr = header.NewRow();
        foreach (var c in HeaderColumns) hr[c] = hv[c];
        header.Rows.Add(hr);

        // The lines table also carries every header column, so a template bound to the lines can
        // print header fields on each row.
        var lines = new DataTable("Lines");
        foreach (var c in LineColumns) lines.Columns.Add(c, typeof(string));
        foreach (var c in HeaderColumns) lines.Columns.Add(c, typeof(string));

        // Serial numbers run from 1 in the order's line order.
        int no = 1;
        foreach (var l in o.Lines)
        {
            var dr = lines.NewRow();
            dr["slno"] = (no++).ToString(Inv);
            dr["ItemID"] = l.ItemId;
            dr["Item"] = l.ItemName;
            dr["Unit"] = l.Unit;
            // Qtyin mirrors Unit so that templates using either name get the unit.
            dr["Qtyin"] = l.Unit;
            dr["Ordered"] = Q(l.InvoicedQty);
            dr["PrevDelivered"] = Q(l.PreviouslyDelivered);
            dr["Qty"] = Q(l.Qty);
            dr["Balance"] = Q(l.BalanceAfter);
            // Without prices, rate and amount are empty strings rather than zeros, so those cells
            // print blank. Price, Total and GTotal repeat the same values under other names.
            var rate = withPrices ? M(l.Rate) : "";
            var amt = withPrices ? M(l.Amount) : "";
            dr["Rate"] = rate;
            dr["Price"] = rate;
            dr["Amount"] = amt;
            dr["Total"] = amt;
            dr["GTotal"] = amt;
            // Copies every header value into this line row.
            foreach (var c in HeaderColumns) dr[c] = hv[c];
            lines.Rows.Add(dr);
        }
        return (lines, header);
    }

    /// <summary>
    /// Returns a "Customer" table holding at most one row of string values for the given id. A
    /// blank id returns an empty table with no columns, and any exception from the query is
    /// swallowed, leaving whatever was collected so far.
    /// </summary>
    static async Task<DataTable> CustomerTableAsync(string cusId, string cs)
    {
        var dt = new DataTable("Customer");
        if (string.IsNullOrWhiteSpace(cusId)) return dt;
        try
        {
            string[]? cols = null;
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                               "SELECT * FROM `customer` WHERE `id` = @c LIMIT 1;",
                               r =>
                               {
                                   // Column names are captured from the reader only for the first
                                   // row, through ??=. Nulls become "" and other values are
                                   // converted to invariant-culture strings.
                                   cols ??= Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
                                   var a = new object[r.FieldCount];
                                   for (int i = 0; i < r.FieldCount; i++)
                                       a[i] = r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), Inv)!;
                                   return a;
                               }, cs, new Dictionary<string, object> { ["@c"] = cusId }))
            {
                // Columns are created only once, before the first row is added, and a name that is
                // already present is skipped.
                if (dt.Columns.Count == 0 && cols != null)
                    foreach (var c in cols) if (!dt.Columns.Contains(c)) dt.Columns.Add(c, typeof(string));
                dt.Rows.Add(row);
            }
        }
        catch (Exception) { }
        return dt;
    }

    /// <summary>Stored design else built-in. Returns the JSON plus the template name.</summary>
    public static async Task<(string json, string name, bool builtIn)> ResolveTemplateAsync(
        string? name, bool withPrices)
    {
        // Normalises the name: " DeliveryOrder.JSON " becomes "DeliveryOrder". An empty name then
        // becomes the priced or plain default.
        name = (name ?? "").Trim();
        if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) name = name[..^5];
        if (name.Length == 0) name = withPrices ? PricedTemplateName : TemplateName;

        string json = "";
        // A failed lookup leaves json empty, which leads to the built-in design below.
        try { json = await PelbeVanPrintHelper.GetPrintData(name); }
        catch { /* no stored template */ }

        // A stored design is accepted only if it is valid JSON and contains the literal "Data" key
        // text. Otherwise the built-in design is returned with builtIn true, but under the
        // requested name.
        if (!ZendeRixHelper.IsValidJson(json) || !json.Contains("\"Data\"", StringComparison.Ordinal))
            return (BuiltInTemplate(withPrices), name, true);

        return (json, name, false);
    }

    /// <summary>
    /// One render for every consumer. The copies are rendered separately and
    /// stitched into a single multi-page PDF.
    /// </summary>
    public static async Task<DeliveryPrintResult> RenderPdfAsync(DeliveryOrder o,
        DeliveryPrintRequest req, string cs = "")
    {
        // The template and company are resolved once and then reused for every copy.
        var (json, name, builtIn) = await ResolveTemplateAsync(req.Template, req.WithPrices);
        var company = DeliveryPrintCompany.FromSettings(ZendeRix.Models.SettingsModel._PelbevanSet);
        // No labels means one copy with an empty CopyLabel.
        var copies = (req.CopyLabels ?? []).ToList();
        if (copies.Count == 0) copies.Add("");

        // A single copy needs no stitching — skip the capture round trip.
        if (copies.Count == 1)
        {
            // The single-copy path asks PrintBulid for the PDF directly.
            var (lns, hdr) = BuildTables(o, company, req.WithPrices, copies[0], req.Terms, req.TaxLabel);
            var cus = await CustomerTableAsync(o.CusId, cs);
            var pdf = await PrintBulid.RenderTablesPdfAsync(json, lns, hdr, cus);
            return new DeliveryPrintResult(pdf, name, builtIn, json);
        }

        // Paper size is read once from the chosen template and used to size every stitched page.
        var (wMm, hMm) = PaperOf(json);
        var pages = new List<byte[]>();
        foreach (var label in copies)
        {
            var (lns, hdr) = BuildTables(o, company, req.WithPrices, label, req.Terms, req.TaxLabel);
            var cus = await CustomerTableAsync(o.CusId, cs);
            // Each copy is rasterised at 200 dpi. The PDF returned by the render call is discarded
            // and only the captured pages are kept.
            var raster = new PrintDocumentBuilder.RasterCapture(200f);
            await PrintBulid.RenderTablesPdfAsync(json, lns, hdr, cus, raster);
            pages.AddRange(raster.Pages);
        }
        // When no page was captured, the result carries a null PDF.
        return new DeliveryPrintResult(pages.Count == 0 ? null : ComposePdf(pages, wMm, hMm), name, builtIn, json);
    }

    /// <summary>
    /// The order as bitmap pages plus the template they rendered against, for the
    /// on-screen preview. Every copy is in the set, so the preview cycles through
    /// exactly what will be printed.
    /// </summary>
    public static async Task<(List<byte[]> pages, string json, string name, bool builtIn)> RenderPagesAsync(
        DeliveryOrder o, DeliveryPrintRequest req, float dpi, string cs = "")
    {
        // Mirrors the multi-copy branch of RenderPdfAsync with the caller's dpi. It always
        // rasterises, even for a single copy, so the preview shows each copy's pages in order.
        var (json, name, builtIn) = await ResolveTemplateAsync(req.Template, req.WithPrices);
        var company = DeliveryPrintCompany.FromSettings(ZendeRix.Models.SettingsModel._PelbevanSet);
        var copies = (req.CopyLabels ?? []).ToList();
        if (copies.Count == 0) copies.Add("");

        var pages = new List<byte[]>();
        foreach (var label in copies)
        {
            var (lns, hdr) = BuildTables(o, company, req.WithPrices, label, req.Terms, req.TaxLabel);
            // Customer data is fetched again for each copy.
            var cus = await CustomerTableAsync(o.CusId, cs);
            var raster = new PrintDocumentBuilder.RasterCapture(dpi);
            await PrintBulid.RenderTablesPdfAsync(json, lns, hdr, cus, raster);
            pages.AddRange(raster.Pages);
        }
        return (pages, json, name, builtIn);
    }

    /// <summary>
    /// Any missing, non-positive or unparseable size falls back to A4, 210 × 297 mm. When the model
    /// is null, the lifted comparison is false, so the default is used.
    /// </summary>
    static (double wMm, double hMm) PaperOf(string json)
    {
        try
        {
            var m = JsonConvert.DeserializeObject<PrintModelList>(json);
            return (m?.PageWidthMM > 0 ? m.PageWidthMM : 210,
                    m?.PageHeightMM > 0 ? m.PageHeightMM : 297);
        }
        catch { return (210, 297); }
    }

    /// <summary>PNG bitmaps → one PDF at the given paper size; without a height
    /// each page follows its bitmap's aspect ratio.</summary>
    internal static byte[] ComposePdf(IEnumerable<byte[]> pngPages, double widthMm, double heightMm)
    {
        // Each bitmap becomes one PDF page sized in points (mm × 72 / 25.4): 210 mm gives about
        // 595.3 pt and 297 mm about 841.9 pt. The image is stretched to fill the whole page.
        using var ms = new MemoryStream();
        using (var doc = SkiaSharp.SKDocument.CreatePdf(ms))
        {
            foreach (var png in pngPages)
            {
                using var bmp = SkiaSharp.SKBitmap.Decode(png);
                // Bytes that do not decode as an image are skipped, so the PDF can have fewer
                // pages than inputs.
                if (bmp == null) continue;
                float pw = (float)(widthMm * 72.0 / 25.4);
                // A height of zero or less keeps the bitmap's aspect ratio. For example, a 1654 ×
                // 2339 bitmap on a 595.3 pt width gives about 841.8 pt. Math.Max avoids dividing
                // by a zero width.
                float ph = heightMm > 0
                    ? (float)(heightMm * 72.0 / 25.4)
                    : pw * bmp.Height / Math.Max(1, bmp.Width);
                var canvas = doc.BeginPage(pw, ph);
                using var img = SkiaSharp.SKImage.FromBitmap(bmp);
                canvas.DrawImage(img, new SkiaSharp.SKRect(0, 0, pw, ph),
                    new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear));
                doc.EndPage();
            }
            // The document is closed and disposed before the stream is read, so the PDF bytes are
            // complete.
            doc.Close();
        }
        return ms.ToArray();
    }

    /// <summary>Built-in A4 order in the app's print-designer format,
    /// with PageWidthMM/HeightMM for the printer.</summary>
    public static string BuiltInTemplate(bool withPrices)
    {
        // Element list of the design, filled in drawing order by the helpers below.
        var data = new List<Dictionary<string, object?>>();

        // B is the base element builder. Its label is the type plus its 1-based position at
        // creation time, for example "fixed3" for a text element added third.
        void B(string type, int x, int y, int w, int h, Action<Dictionary<string, object?>>? more = null)
        {
            var e = new Dictionary<string, object?>
            {
                ["datatype"] = type, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h,
                ["font"] = "Arial", ["label"] = $"{type}{data.Count + 1}"
            };
            more?.Invoke(e);
            data.Add(e);
        }

        // L places fixed text. S binds a field, where "2" pairs with header field names and "1"
        // with the table over line fields. R draws a filled box. The last flag marks an element as
        // "lastPage".
        void L(string text, int x, int y, int w, int h, int size,
               string style = "Normal", string align = "left", string color = Ink, bool last = false)
            => B("fixed", x, y, w, h, e =>
            {
                e["data"] = text; e["fontsize"] = size; e["fontstyle"] = style;
                e["a"] = align; e["color"] = color;
                if (last) e["lastPage"] = true;
            });

        void S(string dt, string field, int x, int y, int w, int h, int size,
               string style = "Normal", string align = "left", string color = Ink, bool last = false)
            => B("static", x, y, w, h, e =>
            {
                e["dt"] = dt; e["data"] = field; e["fontsize"] = size; e["fontstyle"] = style;
                e["a"] = align; e["color"] = color;
                if (last) e["lastPage"] = true;
            });

        // A rectangle's outline defaults to its fill colour, and pen 0 draws no border width.
        void R(int x, int y, int w, int h, string fill, string stroke = "", int pen = 0, bool last = false)
            => B("rectangle", x, y, w, h, e =>
            {
                e["fillColor"] = fill; e["color"] = stroke.Length > 0 ? stroke : fill; e["pensize"] = pen;
                if (last) e["lastPage"] = true;
            });

        // ---- masthead -----------------------------------------------------
        S("2", "ShopName", 0, 0, 420, 24, 17, "Bold", color: Ink);
        // Company details are multi-line text joined with "\n" in HeaderValues, so the 72-unit
        // height allows several lines.
        S("2", "ShopDetails", 0, 26, 420, 72, 9, "Normal", color: Soft);

        // The title and copy label sit right-aligned at the top right, above the meta rows.
        S("2", "DocTitle", 300, 0, 418, 26, 19, "Bold", "right", Accent);
        S("2", "CopyLabel", 418, 27, 300, 14, 8, "Bold", "right", Muted);

        // Meta rows step by 14 from y 44, so they fall at 44, 58, 72 and 86, all above the accent
        // rule at 104.
        int my = 44;
        foreach (var (label, field, bold) in new[]
        {
            ("DO No", "DoNo", true), ("Date", "DoDate", false),
            ("Invoice", "InvoiceRef", false), ("Type", "DeliveryType", false)
        })
        {
            // The source label column for the invoice reference is "SourceLabel".
            if (field == "InvoiceRef")
                S("2", "SourceLabel", 448, my, 100, 14, 9, color: Muted);
            else
                L(label, 448, my, 100, 14, 9, color: Muted);
            // Values are right-aligned in the column that ends at x 718, the content width used
            // throughout.
            S("2", field, 518, my, 200, 14, 9, bold ? "Bold" : "Normal", "right", Ink);
            my += 14;
        }

        // Full-width accent rule that separates the masthead from the panels.
        R(0, 104, 718, 3, Accent);

        // ---- two address / transport panels ------------------------------
        R(0, 116, 352, 86, "#FAFBFC", "#E3E6EC", 1);
        // Two 352-wide panels at x 0 and x 366 leave a 14-unit gap and together span the 718
        // width.
        L("DELIVER TO", 11, 123, 330, 12, 8, "Bold", color: Muted);
        S("2", "CosName", 11, 137, 330, 16, 11, "Bold", color: Ink);
        S("2", "DeliverTo", 11, 156, 330, 44, 9, color: Soft);

        R(366, 116, 352, 86, "#FAFBFC", "#E3E6EC", 1);
        L("TRANSPORT", 377, 123, 330, 12, 8, "Bold", color: Muted);
        S("2", "Transport", 377, 137, 330, 62, 9, color: Ink);

        // ---- items table --------------------------------------------------
        var cols = new List<(string head, string field, string align, double pct)>
        {
            ("#", "#", "center", withPrices ? 4 : 5),
            ("Item", "Item", "left", withPrices ? 27 : 37),
            ("Unit", "Unit", "left", withPrices ? 7 : 8),
            ("Ordered", "Ordered", "right", withPrices ? 9 : 12),
            (withPrices ? "Earlier" : "Prev. delivered", "PrevDelivered", "right", withPrices ? 10 : 13),
            ("This delivery", "Qty", "right", withPrices ? 10 : 13),
            ("Balance", "Balance", "right", withPrices ? 9 : 12),
        };
        // Widths are percentages of 718 and always sum to 100: priced 4+27+7+9+10+10+9+11+13,
        // plain 5+37+8+12+13+13+12.
        if (withPrices) { cols.Add(("Rate", "Rate", "right", 11)); cols.Add(("Amount", "Amount", "right", 13)); }

        // The table's own headers are empty because the header band is drawn separately at y 214.
        // Only the quantity column's values are bold.
        B("table", 0, 228, 718, 620, e =>
        {
            e["dt"] = "1"; e["fontsize"] = 10; e["border"] = 1; e["color"] = "#3A4252";
            e["tableColumns"] = cols.Select(c => new Dictionary<string, object?>
            {
                ["Header"] = "", ["Value"] = c.field, ["Align"] = c.align, ["Width"] = c.pct,
                ["PaddingLeft"] = 5, ["PaddingRight"] = 5,
                ["ValueFontStyle"] = c.field == "Qty" ? "bold" : ""
            }).ToList();
        });
        // Header cells are placed from cumulative percentages. In the priced layout, Qty starts at
        // 57%, so x is round(409.26) = 409 and width is round(71.8) = 72.
        R(0, 214, 718, 24, Ink);
        double hx = 0;
        foreach (var c in cols)
        {
            int cx = (int)Math.Round(718 * hx / 100.0);
            int cw = (int)Math.Round(718 * c.pct / 100.0);
            if (c.field == "Qty") R(cx, 214, cw, 24, Accent); // the working quantity gets the accent fill
            L(c.head, cx + 5, 220, cw - 10, 14, 9, "Bold", c.align, "#FFFFFF");
            hx += c.pct;
        }

        // ---- table total row ----------------------------------------------
        int ty = 854;
        // The totals row sits at y 854, just under the table's bottom at 228 + 620 = 848, and uses
        // the same cumulative positioning.
        double tx = 0;
        // Maps a column's field to its header total. Columns with no entry (#, Unit, Rate) get no
        // total.
        var tm = new Dictionary<string, string>
        {
            ["Item"] = "ItemsLabel", ["Ordered"] = "TotalOrdered",
            ["PrevDelivered"] = "TotalPrevDelivered", ["Qty"] = "TQty",
            ["Balance"] = "TotalBalance", ["Amount"] = "GTotalSum"
        };
        foreach (var c in cols)
        {
            int cx = (int)Math.Round(718 * tx / 100.0);
            int cw = (int)Math.Round(718 * c.pct / 100.0);
            // The item total label gets twice its column width so it can run into the Unit column.
            if (tm.TryGetValue(c.field, out var df))
                S("2", df, cx + 5, ty, (c.field == "Item" ? cw * 2 : cw) - 10, 16,
                    10, "Bold", c.field == "Item" ? "left" : "right", Ink, last: true);
            tx += c.pct;
        }

        // Rule at 874, notes at 882 and terms at 914. All are drawn only on the last page.
        R(0, ty + 20, 718, 1, "#D6D9E0", last: true);
        S("2", "NotesLine", 0, ty + 28, 718, 30, 9, color: Ink, last: true);
        S("2", "Terms", 0, ty + 60, 718, 30, 9, color: Soft, last: true);

        // ---- signatures ---------------------------------------------------
        int sig = 968, third = 165, gap = 19;
        // Four blocks 165 wide with a 19 gap start at x 0, 184, 368 and 552. The last one ends at
        // 717, inside the 718 width.
        var sigs = new[]
        {
            ("CreatedBy", "Prepared by", "Signature"),
            ("DriverName", "Driver / Carrier", "Signature"),
            ("Receiver", "Received by", "Name, signature & date"),
            ("", "Authorised signatory", "For the company")
        };
        for (int i = 0; i < sigs.Length; i++)
        {
            int sx = i * (third + gap);
            var (top, lab, sub) = sigs[i];
            // The block with no top field prints the shop name, so the authorised signatory line
            // reads "For" the company.
            if (top.Length > 0) S("2", top, sx, sig, third, 16, 9, "Bold", color: Ink, last: true);
            else S("2", "ShopName", sx, sig, third, 16, 9, "Bold", color: Ink, last: true);
            R(sx, sig + 20, third, 1, "#9AA1B0", last: true);
            L(lab, sx, sig + 25, third, 14, 9, "Bold", color: Ink, last: true);
            L(sub, sx, sig + 39, third, 12, 8, color: Muted, last: true);
        }

        // Small centred footer at y 1032, printed only on the last page.
        S("2", "FooterLine", 0, 1032, 718, 12, 7, "Normal", "center", "#9AA1B0", last: true);

        // The pixel size 794 × 1123 is A4 at 96 dpi (210 / 25.4 × 96 ≈ 793.7 and 297 / 25.4 × 96 ≈
        // 1122.5). PageWidthMM and PageHeightMM are the values PaperOf reads back.
        var obj = new Dictionary<string, object?>
        {
            ["Template"] = DocumentType, ["PageType"] = "fixedsize",
            ["PageSize"] = "A4", ["PageOrientation"] = "Portrait",
            ["Rows"] = 1, ["fontsize"] = 10,
            ["PageWidthMM"] = 210, ["PageHeightMM"] = 297,
            ["PageWidth"] = 794, ["PageHeight"] = 1123,
            ["marginLeft"] = 10, ["marginRight"] = 10, ["marginTop"] = 10, ["marginBottom"] = 10,
            ["Data"] = data
        };
        // Serialised with indentation. The "Data" key written here is what ResolveTemplateAsync
        // checks for in stored designs.
        return JsonConvert.SerializeObject(obj, Formatting.Indented);
    }
}
