/*
 * Builds and prints a trip's consignment note, works out how long its e-way bill stays valid,
 * sends the trip's vehicle as the bill's Part B, and records proof of delivery and any shortage.
 * For printing, RenderPdfAsync loads the settings, picks the stored template or BuiltInTemplate,
 * and works out the tax label, GST payer line and vehicle type. For each copy label it calls
 * BuildTables, which takes every trip value from HeaderValues and fills a one-row header table and
 * a line table with one row per cargo line. The template's "dt" values "2" and "1" bind its
 * elements to those two tables by column name. SetPodAsync stores the unloaded quantity, which
 * ShortageOf later compares with LoadedQty in the unit given by ShortageUnit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Transport paper work: the consignment note of a trip, printed from the stored
    /// template or the built-in one, plus the e-way bill validity, Part B vehicle update
    /// and proof of delivery / shortage.
    /// </summary>
    public static class PelbeVanTransportPapers
    {
        /// <summary>
        /// Key used to fetch a stored print template; when no usable one comes back, the built-in
        /// layout is printed instead.
        /// </summary>
        public const string TemplateName = "TransportConsignmentNote";
        /// <summary>
        /// Written as the "Template" value of the built-in layout's JSON.
        /// </summary>
        public const string DocumentType = "Transport_Consignment";

        /// <summary>
        /// Colours shared by the built-in layout's text and boxes.
        /// </summary>
        private const string Accent = "#1F6FB2";
        private const string Ink = "#1D2433";
        private const string Muted = "#6B7280";
        private const string Soft = "#4A5368";

        /// <summary>
        /// Fixed-format dates and numbers in the tables use this culture, so separators do not
        /// change with the machine's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The three copies of a printed consignment note.
        public static readonly string[] ThreeCopies = { "Original for consignor", "Duplicate for transporter", "Triplicate for consignee" };

        /// <summary>
        /// Kilometres for an e-way bill's validity. A distance recorded in miles is restated in kilometres.
        /// </summary>
        public static double TripKm(TransportTrip t, TransportSettings s) =>
            s.DistanceUnit.Equals("Mile", StringComparison.OrdinalIgnoreCase) ? t.Distance * 1.609344 : t.Distance;

        /// <summary>
        /// One day per 200 km (at least one), counted from the day the bill was made, to the end of the last day.
        /// </summary>
        public static DateTime? EwbValidUntil(TransportTrip t, TransportSettings s, double? km = null)
        {
            // With no date recorded there is nothing to count from, so no validity can be given.
            if (t.EwbDate is not DateTime made) return null;
            double k = km ?? TripKm(t, s);
            // Negative distances count as zero, and zero still gets one day. Example: 450 km gives
            // ceil(2.25) = 3 days; 0 km gives ceil(0) = 0, raised to 1.
            int days = Math.Max(1, (int)Math.Ceiling(Math.Max(0.0, k) / 200.0));
            // Counts from midnight of the day the bill was made, then moves to one second before
            // the following midnight. Example: a bill made on day D at any hour with 3 days is
            // valid until 23:59:59 on day D+3.
            return made.Date.AddDays(days).AddDays(1).Date.AddSeconds(-1);
        }

        /// <summary>
        /// Builds the validity line printed on the note. It is empty when there is no bill number
        /// and a prompt when the bill date is missing.
        /// </summary>
        public static string EwbValidityText(TransportTrip t, TransportSettings s)
        {
            if (string.IsNullOrWhiteSpace(t.EwbNo)) return "";
            if (t.EwbDate is not DateTime made) return "Enter when the e-way bill was made to see how long it is valid.";
            double km = TripKm(t, s);
            // The date check above has already returned when there is no date, so EwbValidUntil
            // always returns a value here.
            DateTime until = EwbValidUntil(t, s, km)!.Value;
            // Gives the same count as EwbValidUntil: a negative distance also ends at one day here
            // because of the Math.Max(1, …).
            int days = Math.Max(1, (int)Math.Ceiling(km / 200.0));
            // Compared with the local clock at the moment the text is built, so a note printed
            // later can show EXPIRED for the same trip.
            string exp = until < DateTime.Now ? " · EXPIRED" : "";
            return $"Valid until {until:dd-MM-yyyy HH:mm} ({days} day{(days == 1 ? "" : "s")} for {km:0} km){exp}" +
                   (km <= 0 ? " · readings not entered: 1 day assumed" : "") +
                   (t.EwbVehicle.Length > 0 ? " · Part B: " + t.EwbVehicle : "");
        }

        /// <summary>
        /// Sends Part B (the trip's vehicle) of the e-way bill to the national system, with the
        /// from-state and the consignment note as the transport document, and records it on the trip.
        /// </summary>
        public static async Task<string> PushVehicleAsync(TransportTrip t, string cs = "")
        {
            // Every failure returns a message and success returns an empty string, so callers
            // treat "" as done.
            if (PelbevanPref._govRules?.TaxCountryIndia != true) return "E-way bills are for India.";
            // Keeps only the digits, so "1234 5678 9012" and "123456789012" are both sent as the
            // same 12-digit number.
            string ewb = new string((t.EwbNo ?? "").Where(char.IsDigit).ToArray());
            if (ewb.Length != 12) return "Enter the 12-digit e-way bill number first.";
            if (string.IsNullOrWhiteSpace(t.VehicleNo)) return "The trip has no vehicle.";

            // The shop's state, from its GSTIN — the national system wants it numeric.
            string gstin = await PelbeVanGstReturns.OwnGstinAsync(cs);
            // The state is taken from the first two characters of the GSTIN. Example: "27…" gives
            // 27. A GSTIN shorter than two characters, a non-numeric prefix or "00" all give 0,
            // which stops the push.
            int from = gstin.Length >= 2 && int.TryParse(gstin.Substring(0, 2), out int sc) ? sc : 0;
            if (from == 0) return "Set the shop's GSTIN in Government Rules: Part B needs the state it starts from.";

            // The first vehicle goes with reason 4; a changed vehicle with reason 3 and its remark.
            bool first = string.IsNullOrEmpty(t.EwbVehicle);
            bool ok = await EinvoiceAuth.EWayBillHelper.UpdateVehicleNo(new UpdateVehicleRequest
            {
                ewbNo = ewb,
                vehicleNo = t.VehicleNo,
                fromPlace = PelbeVanTransport.Cut(string.IsNullOrWhiteSpace(t.LoadingLocation) ? "Dispatch" : t.LoadingLocation, 50),
                fromState = from,
                reasonCode = first ? "4" : "3",
                reasonRem = first ? "" : "Vehicle changed",
                transDocNo = PelbeVanTransport.Cut(t.TripNo, 15),
                transDocDate = t.TripDate.ToString("dd/MM/yyyy", Inv),
            });
            // Nothing is stored when the bill system refuses, so the trip keeps its earlier Part B
            // vehicle and the next try is judged the same way.
            if (!ok) return "The e-way bill system did not accept the vehicle (see the message shown).";

            // The vehicle is stored only after the bill system has accepted it.
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_trip` SET `ewb_vehicle` = @v WHERE `trip_no` = @t;",
                new Dictionary<string, object> { ["@v"] = PelbeVanTransport.Cut(t.VehicleNo, 30), ["@t"] = t.TripNo }, "", cs);
            // Updating the object too means a second push on the same trip object is sent as a
            // changed vehicle, with reason 3.
            t.EwbVehicle = t.VehicleNo;
            return "";
        }

        // =====================================================================
        // PROOF OF DELIVERY / UNLOADED QUANTITY / SHORTAGE — per quantity unit
        // =====================================================================

        /// <summary>
        /// The unit the shortage is judged in: the booked unit of a quantity-basis trip,
        /// otherwise the weight unit.
        /// </summary>
        public static string ShortageUnit(TransportTrip t, TransportSettings s) =>
            t.BillingBasis == "Quantity" && !string.IsNullOrWhiteSpace(t.BillingUnit)
                ? t.BillingUnit : s.WeightUnit;

        /// <summary>The loaded amount in <see cref="ShortageUnit"/>, rounded to 4 places.</summary>
        public static double LoadedQty(TransportTrip t, TransportSettings s) =>
            Math.Round(t.BillingBasis == "Quantity" && !string.IsNullOrWhiteSpace(t.BillingUnit)
                ? t.Items.Sum(i => i.BillQty) : s.WeightOut(t.TotalWeightKg), 4);

        /// <summary>
        /// Shortage = loaded − unloaded, judged in the booked unit. The tolerance comes off
        /// first; what is left is short, and for a hired truck it is charged at the shortage rate.
        /// </summary>
        public static ShortageInfo ShortageOf(TransportTrip t, TransportSettings s)
        {
            // Example: loaded 10, unloaded 9.7, tolerance 2 %, rate 500 on a hired truck gives
            // short 0.3, allowed 0.2, chargeable 0.1 and amount 50.00.
            double loaded = LoadedQty(t, s);
            // An unloaded quantity of zero is treated as not yet entered, so no shortage is
            // reported until one is saved.
            if (t.UnloadedQty <= 0 || loaded <= 0) return ShortageInfo.None;
            // Unloading more than was loaded clamps to zero rather than giving a negative
            // shortage.
            double raw = Math.Max(0, Math.Round(loaded - t.UnloadedQty, 4));
            // The tolerance is a percentage of the loaded amount. A negative setting counts as
            // zero.
            double allowed = Math.Round(loaded * Math.Max(0, s.ShortageTolerancePct) / 100.0, 4);
            double chargeable = Math.Max(0, Math.Round(raw - allowed, 4));
            // Only hired trucks with a positive shortage rate are charged. Other trucks still show
            // the shortage but with an amount of 0.
            double amount = t.IsHired && s.ShortageRate > 0 ? Math.Round(chargeable * s.ShortageRate, 2) : 0;
            return new ShortageInfo(loaded, t.UnloadedQty, raw, allowed, chargeable, amount, ShortageUnit(t, s));
        }

        /// <summary>
        /// Quantities are kept to 4 places and the amount to 2, as rounded in ShortageOf.
        /// </summary>
        public sealed record ShortageInfo(double Loaded, double Unloaded, double Short, double Allowed, double Chargeable, double Amount, string Unit)
        {
            /// <summary>
            /// Returned when there is nothing to compare. Its Short is 0, so its Text is empty.
            /// </summary>
            public static readonly ShortageInfo None = new(0, 0, 0, 0, 0, 0, "");
            /// <summary>
            /// Example: "Short 0.3 t of 10 (allowed 0.2) · charged 50.00". The allowed and charged
            /// parts appear only when they are above zero.
            /// </summary>
            public string Text => Short > 0
                ? $"Short {Short:0.###} {Unit} of {Loaded:0.###}" + (Allowed > 0 ? $" (allowed {Allowed:0.###})" : "") + (Amount > 0 ? $" · charged {Amount:#,0.00}" : "")
                : "";
        }

        /// <summary>
        /// Writes the delivery on the trip: whether the POD is back, who received the goods,
        /// and the quantity actually unloaded.
        /// </summary>
        public static async Task<string> SetPodAsync(string tripNo, bool received, DateTime? date,
            string by, string file, double unloadedQty, string cs = "")
        {
            // The checks run in order, and the first one that fails returns its message without
            // writing anything.
            TransportTrip t = await PelbeVanTransport.GetTripAsync(tripNo, cs);
            if (t == null) return "Trip " + tripNo + " was not found.";
            if (t.Status == "Cancelled") return "Trip " + tripNo + " is cancelled.";
            if (unloadedQty < 0) return "The unloaded quantity can't be negative.";
            // The settings are loaded only when the goods are marked received and no receiver name
            // is given.
            if (received && string.IsNullOrWhiteSpace(by)
                && (await PelbeVanTransport.LoadSettingsAsync(cs)).PodReceivedByRequired)
                return "Enter who received the goods.";
            // A settled trip can still change its POD flag, date, receiver and file. Only a change
            // of more than 0.0001 in the unloaded quantity is refused, because it would change a
            // shortage already settled.
            if (t.IsSettled && Math.Abs(t.UnloadedQty - unloadedQty) > 0.0001)
                return $"Trip {tripNo} is in owner settlement {t.SettlementNo}: its shortage was settled. Cancel the settlement to change the unloaded quantity.";

            bool ok = await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_trip` SET `pod_received` = @r, `pod_date` = @d, `pod_by` = @b, `pod_file` = @f, `unloaded_qty` = @u WHERE `trip_no` = @t;",
                new Dictionary<string, object>
                {
                    ["@r"] = received ? 1 : 0,
                    ["@d"] = received ? (object)(date ?? DateTime.Now) : DBNull.Value,
                    ["@b"] = PelbeVanTransport.Cut((by ?? "").Trim(), 100),
                    ["@f"] = PelbeVanTransport.Cut(file ?? "", 300),
                    ["@u"] = Math.Round(unloadedQty, 4),
                    ["@t"] = tripNo,
                }, "", cs);
            // The log entry is written only after the update succeeds, and it carries the unloaded
            // quantity.
            if (ok)
                await PelbeVanItemHelper.InsertUserLogs(tripNo, unloadedQty, "Trip POD", "transport_trip",
                    received ? "POD received" : "POD pending", true);
            return ok ? "" : "The proof of delivery could not be saved.";
        }

        // =====================================================================
        // TABLES — one row per cargo line, the trip repeated on every row
        // =====================================================================

        // Every trip field is in both tables: the header table and each row of the line table.
        static readonly string[] LineColumns = { "slno", "Item", "Kind", "Unit", "Qty", "Weight" };
        /// <summary>
        /// Each name here must also be a key in HeaderValues. BuildTables reads every one from that
        /// dictionary, and a missing key would throw there.
        /// </summary>
        static readonly string[] HeaderColumns = {
            "CnNo","Date","DocTitle","CopyLabel","ShopName","ShopDetails","Consignor","ConsigneeName","Consignee","Cosid",
            "From","To","Route","Site","VehicleNo","VehicleType","Driver","EwayBillNo","EwbValidity","BayanNo","PermitNo",
            "References","GstPayer","FreightBasis","Freight","TotalWeight","TotalQty","Notes","FooterLine" };

        /// <summary>
        /// The line table's columns: the line fields first, then every header field.
        /// </summary>
        public static IReadOnlyList<string> LineFields => LineColumns.Concat(HeaderColumns).ToList();
        public static IReadOnlyList<string> HeaderFields => HeaderColumns;

        /// <summary>
        /// Builds every header value as text, so the template needs no formatting of its own. Empty
        /// parts are left out of the joined multi-line values.
        /// </summary>
        public static Dictionary<string, string> HeaderValues(TransportTrip t, TransportSettings s,
            DeliveryPrintCompany company, string copyLabel, string gstPayer, string vehicleType, string taxLabel)
        {
            // The whole company detail: name, every address line, phone, tax number.
            var shopLines = new List<string>(company.AddressLines);
            if (company.Phone.Length > 0) shopLines.Add("Ph: " + company.Phone);
            if (company.TaxId.Length > 0) shopLines.Add(taxLabel + ": " + company.TaxId);

            // Lists only the references that are filled in. With none, References prints "—".
            var refs = new List<string>();
            if (t.EwbNo.Length > 0) refs.Add("E-way bill: " + t.EwbNo);
            if (t.BayanNo.Length > 0) refs.Add("Bayan waybill: " + t.BayanNo);
            if (t.PermitNo.Length > 0) refs.Add("Transit pass / permit: " + t.PermitNo);
            string route = t.Route.Length > 0 ? t.Route : "";

            return new Dictionary<string, string>
            {
                ["CnNo"] = t.TripNo,
                ["Date"] = t.TripDate.ToString("dd-MM-yyyy", Inv),
                ["DocTitle"] = "CONSIGNMENT NOTE",
                ["CopyLabel"] = copyLabel ?? "",
                ["ShopName"] = company.Name,
                ["ShopDetails"] = string.Join("\n", shopLines),
                ["Consignor"] = company.Name + (t.LoadingLocation.Length > 0 ? "\n" + t.LoadingLocation : ""),
                ["ConsigneeName"] = t.CustomerName.Length > 0 ? t.CustomerName : "—",
                ["Consignee"] = string.Join("\n", new[] { t.ProjectSite, t.UnloadingLocation }.Where(x => x.Length > 0)),
                ["Cosid"] = t.CustomerId,
                ["From"] = t.LoadingLocation + (t.OriginCountry.Length > 0 ? ", " + t.OriginCountry : ""),
                ["To"] = t.UnloadingLocation + (t.DestCountry.Length > 0 ? ", " + t.DestCountry : ""),
                ["Route"] = route,
                ["Site"] = t.ProjectSite,
                ["VehicleNo"] = t.VehicleNo,
                ["VehicleType"] = vehicleType,
                ["Driver"] = t.DriverName,
                ["EwayBillNo"] = t.EwbNo,
                ["EwbValidity"] = EwbValidityText(t, s),
                ["BayanNo"] = t.BayanNo,
                ["PermitNo"] = t.PermitNo,
                ["References"] = refs.Count == 0 ? "—" : string.Join("\n", refs),
                ["GstPayer"] = gstPayer,
                ["FreightBasis"] = t.FreightMode == "Included"
                    ? "Freight included in the material price"
                    : $"{s.BasisLabel(t.BillingBasis, t.BillingUnit)} · {t.BillQty:0.###} {s.BasisUnit(t.BillingBasis, t.BillingUnit)}",
                ["Freight"] = t.FreightMode == "Included" ? "" : t.Amount.ToString("#,##0.00", Inv),
                ["TotalWeight"] = t.TotalWeightKg > 0 ? $"{s.WeightOut(t.TotalWeightKg):0.###} {s.WeightUnit}" : "",
                ["TotalQty"] = t.Items.Sum(i => i.Qty).ToString("0.###", Inv),
                ["Notes"] = t.Notes,
                ["FooterLine"] = "Consignment note " + t.TripNo + " · goods received in apparent good order for carriage as above.",
            };
        }

        /// <summary>One row per cargo line; a trip with no lines prints one blank-item row.</summary>
        public static (DataTable Lines, DataTable Header) BuildTables(TransportTrip t, TransportSettings s,
            DeliveryPrintCompany company, string copyLabel, string gstPayer, string vehicleType = "", string taxLabel = "Tax No")
        {
            // Computed once and copied into both tables, so every row of a copy carries the same
            // trip values and copy label.
            var h = HeaderValues(t, s, company, copyLabel, gstPayer, vehicleType, taxLabel);

            // The header table: one row, every header field.
            var header = new DataTable("Header");
            foreach (var col in HeaderColumns) header.Columns.Add(col, typeof(string));
            DataRow hr = header.NewRow();
            foreach (var col in HeaderColumns) hr[col] = h[col];
            header.Rows.Add(hr);

            // The line table: one row per cargo line, the trip repeated on every row.
            var dt = new DataTable("Lines");
            foreach (var col in LineColumns.Concat(HeaderColumns)) dt.Columns.Add(col, typeof(string));
            int n = 0;
            foreach (TransportTripItem it in (t.Items.Count > 0 ? t.Items : new List<TransportTripItem> { new() { ItemName = "As per invoice / challan", LineType = "Carry" } }))
            {
                DataRow r = dt.NewRow();
                // Serial numbers count from 1 in line order.
                r["slno"] = (++n).ToString(Inv);
                r["Item"] = it.ItemName;
                r["Kind"] = it.IsSell ? "Sold" : "Carried";
                r["Unit"] = it.Unit;
                // Zero quantities and weights print as blanks instead of "0".
                r["Qty"] = it.Qty > 0 ? it.Qty.ToString("0.###", Inv) : "";
                r["Weight"] = it.WeightKg > 0 ? $"{s.WeightOut(it.WeightKg):0.###} {s.WeightUnit}" : "";
                // Copying the header fields onto each line lets template elements bound to the
                // line table print trip fields as well.
                foreach (var col in HeaderColumns) r[col] = h[col];
                dt.Rows.Add(r);
            }
            return (dt, header);
        }

        public static async Task<byte[]?> RenderPdfAsync(TransportTrip t, bool threeCopies, string cs = "")
        {
            TransportSettings s = await PelbeVanTransport.LoadSettingsAsync(cs);
            string json = "";
            // Any error while fetching the stored template leaves json empty, which fails the
            // check below and falls back to the built-in layout.
            try { json = await PelbeVanPrintHelper.GetPrintData(TemplateName); } catch { }
            // A stored template is used only when it is valid JSON with a data list; otherwise the built-in layout.
            if (!ZendeRixHelper.IsValidJson(json) || !json.Contains("\"Data\"", StringComparison.Ordinal))
                json = BuiltInTemplate();

            var company = DeliveryPrintCompany.FromSettings(SettingsModel._PelbevanSet);
            // The tax number's label follows the tax type: GSTIN for GST, TRN for any other, "Tax No" when none is set.
            string rtax = PelbevanPref._govRules?.TaxType ?? "";
            // Example: a tax type of "CGST+SGST" gives "GSTIN", "VAT" gives "TRN", and an empty
            // one gives "Tax No".
            string taxLabel = rtax.Contains("GST", StringComparison.OrdinalIgnoreCase) ? "GSTIN"
                              : string.IsNullOrEmpty(rtax) ? "Tax No" : "TRN";
            FreightGst g = await PelbeVanTransportInvoice.FreightGstAsync(t, s, cs);
            // In India the line names who pays the GST: reverse charge gives the consignee, and a
            // positive rate gives the transporter. Elsewhere it shows the VAT label, or nothing
            // when the label is empty.
            string payer = (PelbevanPref._govRules?.TaxCountryIndia == true)
                ? (g.ReverseCharge ? "GST payable by: consignee (reverse charge)"
                   : g.TaxPct > 0 ? "GST payable by: transporter (forward charge)" : "GST: " + (g.Label.Length > 0 ? g.Label : "none"))
                : (g.Label.Length > 0 ? "VAT: " + g.Label : "");

            TransportVehicle? v = await PelbeVanTransport.GetVehicleAsync(t.VehicleId, cs);
            string vtype = v?.VehicleType ?? "";
            // A single copy has an empty copy label, so no copy line is printed.
            var copies = threeCopies ? ThreeCopies.ToList() : new List<string> { "" };
            // A single copy is rendered straight to a PDF and returned as it is.
            if (copies.Count == 1)
            {
                (DataTable lines, DataTable header) = BuildTables(t, s, company, copies[0], payer, vtype, taxLabel);
                return await PrintBulid.RenderTablesPdfAsync(json, lines, header, new DataTable("Customer"), null, null);
            }
            var pages = new List<byte[]>();
            foreach (string cl in copies)
            {
                (DataTable lines, DataTable header) = BuildTables(t, s, company, cl, payer, vtype, taxLabel);
                // For three copies, each copy is rendered into page images at 200, and all pages
                // are then joined into one A4 (210 × 297) PDF in the order of ThreeCopies.
                var raster = new PrintDocumentBuilder.RasterCapture(200f);
                await PrintBulid.RenderTablesPdfAsync(json, lines, header, new DataTable("Customer"), raster, null);
                pages.AddRange(raster.Pages);
            }
            // Null is returned when rendering produced no pages.
            return pages.Count == 0 ? null : PelbeVanDeliveryOrderPrint.ComposePdf(pages, 210, 297);
        }

        // =====================================================================
        // BUILT-IN TEMPLATE
        //
        // A full A4 consignment note: the shop header, consignor / consignee and
        // route / reference boxes, the cargo table, the freight and GST footer and
        // the consignor / driver / consignee signature marks.
        // =====================================================================
        public static string BuiltInTemplate()
        {
            // The template's element list, in the order the elements are added.
            var data = new List<Dictionary<string, object>>();
            // Adds one element with its position and size. Each element gets a label made from its
            // type and its place in the list, so the third element added as "fixed" is labelled
            // "fixed3".
            Dictionary<string, object> e(string type, int x, int y, int w, int h,
                Action<Dictionary<string, object>>? more = null)
            {
                var o = new Dictionary<string, object>
                {
                    ["datatype"] = type, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h,
                    ["font"] = "Arial", ["label"] = $"{type}{data.Count + 1}"
                };
                more?.Invoke(o);
                data.Add(o);
                return o;
            }
            // A "fixed" element prints its own literal text.
            void label(string text, int x, int y, int w, int h, int size,
                string style = "Normal", string align = "left", string color = Ink)
                => e("fixed", x, y, w, h, o =>
                {
                    o["data"] = text; o["fontsize"] = size; o["fontstyle"] = style; o["a"] = align; o["color"] = color;
                });
            // A "static" element with dt "2" prints the named column of the header table, so the
            // name must be one of HeaderColumns.
            void field(string field, int x, int y, int w, int h, int size,
                string style = "Normal", string align = "left", string color = Ink)
                => e("static", x, y, w, h, o =>
                {
                    o["dt"] = "2"; o["data"] = field; o["fontsize"] = size; o["fontstyle"] = style;
                    o["a"] = align; o["color"] = color;
                });
            // A rectangle whose outline takes the fill colour when no stroke is given. A thin box
            // of height 1 or 3 serves as a rule.
            void box(int x, int y, int w, int h, string fill, string stroke = "", int pen = 0)
                => e("rectangle", x, y, w, h, o =>
                {
                    o["fillColor"] = fill; o["color"] = stroke.Length > 0 ? stroke : fill; o["pensize"] = pen;
                });

            // --- the consignment note header (dt "2": the header table) ---
            field("ShopName", 0, 0, 420, 24, 17, "Bold");
            field("ShopDetails", 0, 26, 420, 70, 8, "Normal", "left", Soft);
            // Starts at x 300 and is right-aligned, so the title sits at the right edge above the
            // shop block, which is only 420 wide.
            field("DocTitle", 300, 0, 418, 26, 19, "Bold", "right", Accent);
            field("CopyLabel", 418, 27, 300, 14, 8, "Bold", "right", Muted);
            label("CN No", 448, 46, 100, 14, 9, "Normal", "left", Muted);
            field("CnNo", 518, 46, 200, 14, 10, "Bold", "right");
            label("Date", 448, 60, 100, 14, 9, "Normal", "left", Muted);
            field("Date", 518, 60, 200, 14, 9, "Normal", "right");
            label("Vehicle", 448, 74, 100, 14, 9, "Normal", "left", Muted);
            field("VehicleNo", 518, 74, 200, 14, 9, "Bold", "right");

            // Accent rule under the header, spanning the full 718 width used by the rest of the
            // layout.
            box(0, 99, 718, 3, Accent);

            box(0, 108, 352, 92, "#FAFBFC", "#E3E6EC", 1);
            label("CONSIGNOR", 11, 115, 330, 12, 8, "Bold", "left", Muted);
            field("Consignor", 11, 129, 330, 66, 10);
            box(366, 108, 352, 92, "#FAFBFC", "#E3E6EC", 1);
            label("CONSIGNEE", 377, 115, 330, 12, 8, "Bold", "left", Muted);
            field("ConsigneeName", 377, 129, 330, 16, 11, "Bold");
            field("Consignee", 377, 147, 330, 50, 9, "Normal", "left", Soft);

            box(0, 210, 352, 92, "#FAFBFC", "#E3E6EC", 1);
            label("FROM → TO", 11, 217, 330, 12, 8, "Bold", "left", Muted);
            field("From", 11, 231, 330, 16, 10);
            field("To", 11, 249, 330, 16, 10);
            field("Driver", 11, 270, 330, 16, 9, "Normal", "left", Soft);
            box(366, 210, 352, 92, "#FAFBFC", "#E3E6EC", 1);
            label("REFERENCES", 377, 217, 330, 12, 8, "Bold", "left", Muted);
            field("References", 377, 231, 330, 44, 9);
            field("EwbValidity", 377, 277, 330, 22, 8, "Normal", "left", Soft);

            // --- the cargo table (dt "1": the line table) ---
            var cols = new List<(string Head, string Field, string Align, double W)>
            {
                ("#", "slno", "center", 6), ("Goods", "Item", "left", 48),
                ("Sold / carried", "Kind", "left", 14), ("Unit", "Unit", "left", 10),
                ("Quantity", "Qty", "right", 11), ("Weight", "Weight", "right", 11),
            };
            // The table element uses dt "1" and repeats over the line table's rows. The widths in
            // cols are percentages that add up to 100.
            e("table", 0, 328, 718, 460, o =>
            {
                o["dt"] = "1"; o["fontsize"] = 10; o["border"] = 1; o["color"] = "#3A4252";
                // Column headers are left empty here. The header row is drawn separately below as
                // white labels on a dark bar.
                o["tableColumns"] = cols.Select(c => new Dictionary<string, object>
                {
                    ["Header"] = "", ["Value"] = c.Field, ["Align"] = c.Align, ["Width"] = c.W,
                    ["PaddingLeft"] = 5, ["PaddingRight"] = 5
                }).ToList();
            });
            box(0, 314, 718, 24, Ink);
            double cursor = 0;
            foreach ((string head, _, string align, double w) in cols)
            {
                // Converts the running percentage into positions on the 718-wide table. Example:
                // the second column starts at round(718 × 6 / 100) = 43 and is round(718 × 48 /
                // 100) = 345 wide, so its label sits at 48 and is 335 wide.
                int x = (int)Math.Round(718 * cursor / 100.0);
                int cw = (int)Math.Round(718 * w / 100.0);
                label(head, x + 5, 320, cw - 10, 14, 9, "Bold", align, "#FFFFFF");
                cursor += w;
            }

            // --- the footer: totals + GST line + notes + the consignor/driver/consignee marks ---
            const int fy = 796;
            // The footer starts at 796, below the table, which runs from 328 to 788.
            label("Freight", 0, fy, 120, 14, 9, "Normal", "left", Muted);
            field("FreightBasis", 120, fy, 400, 14, 9);
            field("Freight", 520, fy, 198, 14, 10, "Bold", "right");
            label("Total weight", 0, fy + 16, 120, 14, 9, "Normal", "left", Muted);
            field("TotalWeight", 120, fy + 16, 400, 14, 9);
            field("GstPayer", 0, fy + 34, 718, 16, 10, "Bold", "left", Accent);
            field("Notes", 0, fy + 54, 718, 30, 9, "Normal", "left", Soft);

            // Three 220-wide marks with 29-wide gaps start at 0, 249 and 498, so the last one ends
            // exactly at 718.
            const int sy = 968, sw = 220, gap = 29;
            var marks = new[]
            {
                ("Consignor", "Signature & seal"),
                ("Driver / carrier", "Received the goods for carriage"),
                ("Consignee", "Received in good order · name & date"),
            };
            for (int i = 0; i < marks.Length; i++)
            {
                int x = i * (sw + gap);
                box(x, sy + 20, sw, 1, "#9AA1B0");
                label(marks[i].Item1, x, sy + 25, sw, 14, 9, "Bold");
                label(marks[i].Item2, x, sy + 39, sw, 12, 8, "Normal", "left", Muted);
            }
            field("FooterLine", 0, 1032, 718, 12, 7, "Normal", "center", "#9AA1B0");

            // Page size 794 × 1123 is A4 at 96 units per inch, matching the 210 × 297 mm also
            // given. Rows is 1 and "Data" holds the element list, which satisfies the check
            // RenderPdfAsync applies to stored templates.
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["Template"] = DocumentType, ["PageType"] = "fixedsize", ["PageSize"] = "A4",
                ["PageOrientation"] = "Portrait", ["Rows"] = 1, ["fontsize"] = 10,
                ["PageWidthMM"] = 210, ["PageHeightMM"] = 297, ["PageWidth"] = 794, ["PageHeight"] = 1123,
                ["marginLeft"] = 10, ["marginRight"] = 10, ["marginTop"] = 10, ["marginBottom"] = 10,
                ["Data"] = data
            }, Formatting.Indented);
        }
    }
}
