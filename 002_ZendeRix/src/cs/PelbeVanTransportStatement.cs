/*
 * Builds the trip annexure for an invoice and sends it. TripsOnInvoiceAsync collects the distinct
 * trip numbers stored in the invoice's sales_items JSON and loads each trip. BuildTables turns
 * those trips into a one-row Header table and a Lines table with one row per trip.
 * RenderAnnexurePdfAsync renders those tables with the saved print template, or with
 * BuiltInTemplate's JSON when no usable one is stored. SendPackAsync runs that whole chain, finds
 * the customer's mobile, and sends the annexure over WhatsApp, then each proof-of-delivery file it
 * can find. It reports how many files went out and which trip numbers were skipped.
 */
using System.IO;
using System.Data;
using System.Globalization;

using MySqlConnector;

using Newtonsoft.Json;

using static ZendeRix.cs.PelbeVanDb;
using static ZendeRix.cs.PelbeVanTransport;

namespace ZendeRix.cs;

// ════════════════════════════════════════════════════════════════════════
//  The trip annexure: what we bill for a job.
//
//  One printable document listing the trips behind an invoice, with the
//  amount of each. It rides the existing print pipeline:
//      Header  — one row, the header band;
//      Lines   — one row per trip (the line table).
//  PrintBulid.RenderTablesPdfAsync renders the pair into a page, and
//  WhatsappHelper.SendPDFAsync sends the trip annexure and every proof
//  of delivery to the customer, in one pack.
// ════════════════════════════════════════════════════════════════════════

public static class PelbeVanTransportStatement
{
    /// <summary>
    /// Print-template name looked up in RenderAnnexurePdfAsync; DocumentType is written into the
    /// built-in template's Template key.
    /// </summary>
    public const string TemplateName = "TransportTripAnnexure";
    public const string DocumentType = "Transport_Annexure";

    /// <summary>
    /// Colours for BuiltInTemplate: Accent for the title and the rule under the header, Ink for
    /// main text and the table header band, Muted and Soft for labels and company details.
    /// </summary>
    const string Accent = "#1F6FB2";
    const string Ink = "#1D2433";
    const string Muted = "#6B7280";
    const string Soft = "#4A5368";

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Formats amounts with thousands separators and two decimals regardless of machine culture,
    /// e.g. 1234.5 becomes "1,234.50".
    /// </summary>
    static string M(double v) => v.ToString("#,##0.00", Inv);

    /// <summary>The trip numbers carried on an invoice's lines.</summary>
    public static async Task<List<TransportTrip>> TripsOnInvoiceAsync(string invoiceNo, string cs = "")
    {
        // DISTINCT gives each trip number once even when several invoice lines carry it. The
        // COALESCE filter drops lines whose JSON has no trip_no or an empty one, and a null query
        // result becomes an empty list.
        List<string> numbers = await MySQLSelectTAsync(
            "SELECT DISTINCT `moredetails`->>'$.trip_no' AS t FROM `sales_items` " +
            "WHERE `InvoiceNo` = @i AND COALESCE(`moredetails`->>'$.trip_no','') <> '';",
            r => PelbeVanDb.SafeStr(r, "t"), cs, new Dictionary<string, object> { ["@i"] = invoiceNo ?? "" })
            ?? new List<string>();

        var trips = new List<TransportTrip>();
        foreach (string n in numbers)
        {
            // Trips for which GetTripAsync returns null are left out, so the result can be shorter
            // than the number list.
            TransportTrip t = await PelbeVanTransport.GetTripAsync(n, cs);
            if (t != null)
                trips.Add(t);
        }

        // Sorted by trip date, then by trip number within a date; this order fixes the serial
        // numbers BuildTables gives the rows.
        return trips.OrderBy(t => t.TripDate).ThenBy(t => t.TripNo).ToList();
    }

    /// <summary>
    /// The header row and one row per trip — the two tables the print
    /// pipeline takes. Pure.
    /// </summary>
    public static (DataTable Lines, DataTable Header) BuildTables(
        IReadOnlyList<TransportTrip> trips, TransportSettings s,
        DeliveryPrintCompany company, string invoiceNo, string taxLabel)
    {
        // Company details become one multi-line block: the address lines, then phone and tax id
        // only when present. For example, tax id "123" with label "GSTIN" adds "GSTIN: 123".
        var addr = new List<string>(company.AddressLines);
        if (company.Phone.Length > 0) addr.Add("Ph: " + company.Phone);
        if (company.TaxId.Length > 0) addr.Add(taxLabel + ": " + company.TaxId);

        // Totals are summed from the same trips the rows show, and GrandTotal is freight plus
        // charges: 1,000.00 and 250.00 give 1,250.00. With no trips, both totals are 0.00.
        double freight = trips.Sum(t => t.Amount);
        double charges = trips.Sum(t => t.ChargesAmount);

        // Every name in HeaderColumns must be a key here, because the copy loops below index this
        // dictionary by those names and a missing key throws; TotalQty is deliberately blank.
        var head = new Dictionary<string, string>
        {
            ["ShopName"] = company.Name,
            ["ShopDetails"] = string.Join("\n", addr),
            ["DocTitle"] = "TRIP ANNEXURE",
            // One customer per annexure — the trips come off one invoice,
            // and an invoice is one customer.
            ["CosName"] = trips.FirstOrDefault()?.CustomerName ?? "",
            ["InvoiceNo"] = invoiceNo.Length > 0 ? "Invoice " + invoiceNo : "",
            ["Period"] = trips.Count > 0
                ? $"{trips.Min(t => t.TripDate):dd-MM-yyyy} to {trips.Max(t => t.TripDate):dd-MM-yyyy}"
                : "",
            ["TripCount"] = $"{trips.Count} trip(s)",
            ["TotalQty"] = "",
            ["TotalFreight"] = M(freight),
            ["TotalCharges"] = M(charges),
            ["GrandTotal"] = M(freight + charges),
            ["FooterLine"] = "Amounts before tax. Proof of delivery copies are attached separately."
        };

        // The Header table holds exactly one row of string values.
        var header = new DataTable("Header");
        foreach (string c in HeaderColumns) header.Columns.Add(c, typeof(string));
        DataRow h = header.NewRow();
        foreach (string c in HeaderColumns) h[c] = head[c];
        header.Rows.Add(h);

        // Every head value on every line row as well — the renderer draws
        // footer totals from the first row it meets, and this way a generic
        // template that puts its totals in the line footer still has them.
        var line = new DataTable("Lines");
        // Line columns come first, then a copy of every header column; the two name lists share no
        // name, so adding both to one table does not clash.
        foreach (string c in LineColumns) line.Columns.Add(c, typeof(string));
        foreach (string c in HeaderColumns) line.Columns.Add(c, typeof(string));

        // Serial numbers start at 1 and follow the sorted order of the trips.
        int row = 1;
        foreach (TransportTrip t in trips)
        {
            DataRow r = line.NewRow();
            r["slno"] = row++.ToString(Inv);
            r["TripNo"] = t.TripNo;
            r["Date"] = t.DateText;
            r["Vehicle"] = t.VehicleNo;
            // Only non-empty parts are joined, so a trip with a site and no route shows just the
            // site.
            r["SiteRoute"] = string.Join(" · ", new[] { t.ProjectSite, t.Route }.Where(x => x.Length > 0));
            // Trips whose FreightMode is "Included" show no quantity. Others show BillQty with up
            // to three decimals, then the unit BasisUnit returns for the trip's basis.
            r["Qty"] = t.FreightMode == "Included"
                ? "" : $"{t.BillQty:0.###} {s.BasisUnit(t.BillingBasis, t.BillingUnit)}";
            r["Freight"] = M(t.Amount);
            // A zero charge prints as blank rather than 0.00, while Total still adds it in.
            r["Charges"] = t.ChargesAmount > 0 ? M(t.ChargesAmount) : "";
            r["Total"] = M(t.Amount + t.ChargesAmount);
            // POD column: the receiver's name when recorded, "Received" when received with no
            // name, otherwise "Pending".
            r["Pod"] = t.PodReceived ? (t.PodBy.Length > 0 ? t.PodBy : "Received") : "Pending";
            foreach (string c in HeaderColumns) r[c] = head[c];
            line.Rows.Add(r);
        }

        // Returned with the line table first and the header second, matching the order
        // RenderTablesPdfAsync takes them.
        return (line, header);
    }

    /// <summary>
    /// Names carried by the header row and by every line row; each must also be a key of the head
    /// dictionary in BuildTables.
    /// </summary>
    static readonly string[] HeaderColumns =
    {
        "DocTitle", "ShopName", "ShopDetails", "CosName", "InvoiceNo", "Period",
        "TripCount", "TotalQty", "TotalFreight", "TotalCharges", "GrandTotal", "FooterLine"
    };

    /// <summary>
    /// Per-trip columns; the built-in template's table columns bind to these same names.
    /// </summary>
    static readonly string[] LineColumns =
    {
        "slno", "TripNo", "Date", "Vehicle", "SiteRoute", "Qty", "Freight", "Charges", "Total", "Pod"
    };

    /// <summary>
    /// Render the annexure to a PDF. The layout comes from the saved
    /// print template, else from the built-in one.
    /// </summary>
    public static async Task<byte[]> RenderAnnexurePdfAsync(
        IReadOnlyList<TransportTrip> trips, string invoiceNo, string cs = "")
    {
        // Settings supply the billing-basis units used in the quantity column.
        TransportSettings s = await PelbeVanTransport.LoadSettingsAsync(cs);

        string json = "";
        // Falls back to the built-in layout when reading the saved template fails, the JSON is
        // invalid, or it has no "Data" key.
        try { json = await PelbeVanPrintHelper.GetPrintData(TemplateName); } catch { json = ""; }
        if (!ZendeRixHelper.IsValidJson(json) || !json.Contains("\"Data\"", StringComparison.Ordinal))
            json = BuiltInTemplate();

        DeliveryPrintCompany co = DeliveryPrintCompany.FromSettings(ZendeRix.Models.SettingsModel._PelbevanSet);
        // The tax-id label follows the configured tax type: anything containing GST gives "GSTIN",
        // none gives "Tax No", and any other, e.g. VAT, gives "TRN".
        string tax = ZendeRix.Models.Sealed.PelbevanPref._govRules?.TaxType ?? "";
        string taxLabel = tax.Contains("GST", StringComparison.OrdinalIgnoreCase)
            ? "GSTIN" : string.IsNullOrEmpty(tax) ? "Tax No" : "TRN";

        (DataTable lines, DataTable header) = BuildTables(trips, s, co, invoiceNo ?? "", taxLabel);

        // An empty Customer table is passed, because the customer name already travels in the
        // header and line rows.
        return await PrintBulid.RenderTablesPdfAsync(
            json, lines, header, new DataTable("Customer"), null, null);
    }

    /// <summary>The outcome of a pack send, for the status line.</summary>
    public sealed record PackResult(string Error, int FilesSent, List<string> Skipped);

    /// <summary>
    /// Send the trip annexure and every attached proof of delivery to the
    /// customer's mobile — one pack.
    /// </summary>
    public static async Task<PackResult> SendPackAsync(string invoiceNo, string mobile = "", string cs = "")
    {
        // Each early return carries a message and zero files; nothing is sent until trips, a
        // mobile number and a non-empty PDF are all in hand.
        List<TransportTrip> trips = await TripsOnInvoiceAsync(invoiceNo, cs);
        if (trips.Count == 0)
            return new PackResult("Invoice " + invoiceNo + " has no trips.", 0, new List<string>());

        // The customer is taken from the first trip, as one invoice belongs to one customer.
        string customerId = trips[0].CustomerId;

        // A mobile number passed in wins; otherwise the customer record's MobNo is read, with null
        // becoming an empty string.
        if (string.IsNullOrWhiteSpace(mobile))
        {
            mobile = (await MySQLStringAsync(
                "SELECT `MobNo` FROM `customer` WHERE `id` = @c LIMIT 1;",
                new Dictionary<string, object> { ["@c"] = customerId }, cs) ?? "").Trim();
        }

        // Fewer than eight characters after trimming counts as no number.
        if (mobile.Length < 8)
            return new PackResult("The customer has no mobile number for WhatsApp.", 0, new List<string>());

        byte[] pdf = await RenderAnnexurePdfAsync(trips, invoiceNo, cs);
        if (pdf == null || pdf.Length == 0)
            return new PackResult("The trip annexure drew nothing.", 0, new List<string>());

        string shop = ZendeRix.Models.SettingsModel._PelbevanSet?.ShopName ?? "";
        // The annexure is sent first, as base64, and named after the invoice: invoice 1045 gives
        // "Trips-1045.pdf".
        WAResponseX sent = await WhatsappHelper.SendPDFAsync(
            mobile, $"{shop}\nTrip annexure · invoice {invoiceNo} · {trips.Count} trip(s)",
            Convert.ToBase64String(pdf), "Trips-" + invoiceNo + ".pdf",
            "TRIPS", trips[0].CustomerName, "", null);

        // If the annexure fails, no proof of delivery is sent and the result reports zero files.
        if (sent == null || !sent.IsSuccess)
            return new PackResult("WhatsApp did not send the annexure: " + (sent?.Message ?? "no answer"), 0, new List<string>());

        // The annexure counts as the first file sent.
        int files = 1;
        var skipped = new List<string>();

        // Then each proof of delivery the driver left, under its trip, so
        // the billing desk gets a complete pack with no second chase.
        foreach (TransportTrip t in trips.Where(t => t.PodReceived && t.PodFile.Length > 0))
        {
            // Only trips with a POD received and a file recorded reach here. A file that resolves
            // to no local path, or to a path that does not exist, is listed as skipped and the
            // loop moves on.
            string path = await PelbeVanTransportDriver.LocalPathAsync(t.PodFile, cs);
            if (path.Length == 0 || !File.Exists(path)) { skipped.Add(t.TripNo); continue; }

            string b64 = Convert.ToBase64String(await File.ReadAllBytesAsync(path));
            string name = Path.GetFileName(path);
            // The .pdf extension alone, in any letter case, decides between SendPDFAsync and
            // SendFileAsync.
            WAResponseX r = name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                ? await WhatsappHelper.SendPDFAsync(mobile, "Proof of delivery · " + t.TripNo, b64, name, "POD", t.CustomerName, "", null)
                : await WhatsappHelper.SendFileAsync(mobile, "Proof of delivery · " + t.TripNo, b64, name, "POD", t.CustomerName, "", null);

            // A failed or unanswered send also lists the trip as skipped, so files equals one plus
            // the trips tried minus those skipped.
            if (r != null && r.IsSuccess) files++; else skipped.Add(t.TripNo);
        }

        // An empty Error marks success, though Skipped may still hold trip numbers.
        return new PackResult("", files, skipped);
    }

    /// <summary>
    /// The built-in annexure layout, serialised in the shape
    /// PrintBulid.AddFix reads. A4, with the tripwise amounts in a table
    /// and the grand total in the footer band.
    /// </summary>
    public static string BuiltInTemplate()
    {
        // Elements appear in the template's Data array in the order they are added here.
        var data = new List<Dictionary<string, object>>();
        // Adds one element with its position, size and the Arial font, then lets the caller set
        // extra keys. The label is the type plus the element's position in the list, so a static
        // element added third is "static3".
        void Field(string type, int x, int y, int w, int h,
                   Action<Dictionary<string, object>> more = null)
        {
            var b = new Dictionary<string, object>
            {
                ["datatype"] = type, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h,
                ["font"] = "Arial", ["label"] = type + (data.Count + 1)
            };
            more?.Invoke(b);
            data.Add(b);
        }

        // Text draws literal text as a fixed element; the lastPage key is written only when asked
        // for.
        void Text(string text, int x, int y, int w, int h, int size,
                  string style = "Normal", string align = "left", string color = "#1D2433", bool last = false)
            => Field("fixed", x, y, w, h, e =>
            {
                e["data"] = text; e["fontsize"] = size; e["fontstyle"] = style;
                e["a"] = align; e["color"] = color; if (last) e["lastPage"] = true;
            });

        // Value binds a column name rather than literal text: a static element with dt "2" whose
        // data is a field name such as "ShopName".
        void Value(string field, int x, int y, int w, int h, int size,
                   string style = "Normal", string align = "left", string color = "#1D2433", bool last = false)
            => Field("static", x, y, w, h, e =>
            {
                e["dt"] = "2"; e["data"] = field; e["fontsize"] = size; e["fontstyle"] = style;
                e["a"] = align; e["color"] = color; if (last) e["lastPage"] = true;
            });

        // A rectangle's outline takes the fill colour unless a stroke colour is given.
        void Rect(int x, int y, int w, int h, string fill, string stroke = "", int pen = 0, bool last = false)
            => Field("rectangle", x, y, w, h, e =>
            {
                e["fillColor"] = fill;
                e["color"] = stroke.Length > 0 ? stroke : fill;
                e["pensize"] = pen; if (last) e["lastPage"] = true;
            });

        // Company name and details sit on the left. Title, invoice, period and trip count sit on
        // the right, right-aligned to the 718-wide content edge.
        Value("ShopName", 0, 0, 420, 24, 17, "Bold", "left", Ink);
        Value("ShopDetails", 0, 26, 420, 70, 8, "Normal", "left", Soft);

        Value("DocTitle", 300, 0, 418, 26, 19, "Bold", "right", Accent);
        Value("InvoiceNo", 418, 30, 300, 14, 10, "Bold", "right", Ink);
        Value("Period", 418, 46, 300, 14, 9, "Normal", "right", Muted);
        Value("TripCount", 418, 62, 300, 14, 9, "Normal", "right", Muted);

        // A rule 3 high in the accent colour, under the header block.
        Rect(0, 99, 718, 3, Accent);

        Text("CUSTOMER", 0, 110, 200, 12, 8, "Bold", "left", Muted);
        Value("CosName", 0, 124, 500, 18, 12, "Bold", "left", Ink);

        (string Head, string Field, string Align, double Pct)[] cols =
        {
            ("#", "slno", "center", 4), ("Trip", "TripNo", "left", 11), ("Date", "Date", "left", 10),
            ("Vehicle", "Vehicle", "left", 13), ("Site · route", "SiteRoute", "left", 20),
            ("Qty", "Qty", "right", 9), ("Freight", "Freight", "right", 10),
            ("Charges", "Charges", "right", 8), ("Total", "Total", "right", 9),
            ("POD", "Pod", "left", 6)
        };

        // Column widths are percentages that sum to 100 (4+11+10+13+20+9+10+8+9+6). Each column
        // binds to a LineColumns name and has an empty header, because the heads are drawn as
        // separate text elements below.
        Field("table", 0, 167, 718, 760, e =>
        {
            e["dt"] = "1";
            e["fontsize"] = 9;
            e["border"] = 1;
            e["color"] = "#3A4252";
            e["tableColumns"] = cols.Select(c => new Dictionary<string, object>
            {
                ["Header"] = "",
                ["Value"] = c.Field,
                ["Align"] = c.Align,
                ["Width"] = c.Pct,
                ["PaddingLeft"] = 4,
                ["PaddingRight"] = 4
            }).ToList();
        });

        // Table header band, in the ink colour, then the column heads on it.
        Rect(0, 152, 718, 24, Ink);
        // cx holds the percentage already used, so each head starts where the previous column
        // ended. For the second column, x0 = round(718*4/100) = 29 and width = round(718*11/100) =
        // 79; the text is inset 4 on each side, matching the table padding.
        double cx = 0;
        foreach (var c in cols)
        {
            int cw = (int)Math.Round(718 * c.Pct / 100.0);
            int x0 = (int)Math.Round(718 * cx / 100.0);
            Text(c.Head, x0 + 4, 158, cw - 8, 14, 8, "Bold", c.Align, "#FFFFFF");
            cx += c.Pct;
        }

        // Totals in the footer band.
        const int footY = 935;

        Text("Freight", 470, footY, 120, 14, 9, "Normal", "left", Muted, last: true);
        Value("TotalFreight", 590, footY, 128, 14, 9, "Normal", "right", Ink, last: true);
        Text("Extra charges", 470, footY + 16, 120, 14, 9, "Normal", "left", Muted, last: true);
        Value("TotalCharges", 590, footY + 16, 128, 14, 9, "Normal", "right", Ink, last: true);
        Rect(470, footY + 34, 248, 1, "#D6D9E0", "", 0, last: true);
        Text("Total (before tax)", 470, footY + 40, 120, 16, 10, "Bold", "left", Ink, last: true);
        Value("GrandTotal", 590, footY + 40, 128, 16, 11, "Bold", "right", Ink, last: true);

        // The footer note sits 97 below the first totals line and spans the full width.
        Value("FooterLine", 0, footY + 97, 718, 12, 7, "Normal", "center", "#9AA1B0", last: true);

        // Page settings are A4 portrait, 210 by 297 mm, with 10 on each margin; Data holds every
        // element built above.
        var template = new Dictionary<string, object>
        {
            ["Template"] = DocumentType,
            ["PageType"] = "fixedsize",
            ["PageSize"] = "A4",
            ["PageOrientation"] = "Portrait",
            ["Rows"] = 1,
            ["fontsize"] = 10,
            ["PageWidthMM"] = 210,
            ["PageHeightMM"] = 297,
            ["PageWidth"] = 794,
            ["PageHeight"] = 1123,
            ["marginLeft"] = 10,
            ["marginRight"] = 10,
            ["marginTop"] = 10,
            ["marginBottom"] = 10,
            ["Data"] = data
        };

        // RenderAnnexurePdfAsync uses this indented JSON directly whenever the saved template is
        // unusable.
        return JsonConvert.SerializeObject(template, Formatting.Indented);
    }
}
