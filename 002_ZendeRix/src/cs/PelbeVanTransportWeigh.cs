/*
 * Takes a trip's weighment from the scale to the printed slip. ReadScaleAsync reads a settled
 * weight off a serial indicator on a worker thread, and SnapshotAsync saves a camera image over
 * HTTP; both report failures as a reason text. SaveAsync writes one row per trip through an
 * insert-or-update, taking vehicle and operator from the saved trip, and can copy the tare onto
 * the vehicle row that StoredTareAsync reads back. RenderSlipAsync turns the weighment and trip
 * into two DataTables via BuildSlipTables and renders them with a saved template or the
 * BuiltInSlip layout. Field names in SlipHeaderColumns and SlipLineColumns must match the names
 * those layouts bind to.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// The weighbridge of the transport module: reading the indicator on its serial port, the
    /// camera shot that goes with a reading, the one weighment slip per trip
    /// (`transport_weighment`), the vehicle's stored tare (`transport_vehicle`) and the printed slip.
    /// </summary>
    public static class PelbeVanTransportWeigh
    {
        /// <summary>
        /// Concatenated straight into the SQL text, so it must stay a fixed, trusted table name
        /// rather than anything taken from input.
        /// </summary>
        public const string WeighTable = "transport_weighment";
        /// <summary>
        /// Name passed to the print store in RenderSlipAsync to look up a designed slip layout.
        /// </summary>
        public const string SlipTemplateName = "TransportWeighSlip";
        /// <summary>
        /// Written as the "Template" value of the built-in layout JSON.
        /// </summary>
        public const string SlipDocumentType = "Transport_WeighSlip";
        /// <summary>
        /// Used for parsing indicator numbers, converting database dates and formatting slip
        /// numbers, so '.' is the decimal point whatever the machine's culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ------------------------------------------------------------------ scale

        /// <summary>
        /// Reads one weight off the indicator: lines are read until StableReadings of them in a row
        /// give the same number (the Pattern's group "w"), converted from Unit to kg. Gives the
        /// weight, the last line the indicator sent and a reason: with no weight the reason says
        /// why; with a weight that never settled within <paramref name="timeoutMs"/> the last
        /// reading is given with a warning.
        /// </summary>
        public static Task<(double kg, string raw, string reason)> ReadScaleAsync(WeighbridgeSettings s, int timeoutMs)
            => Task.Run(() => ReadScale(s ?? new WeighbridgeSettings(), Math.Max(500, timeoutMs)));

        /// <summary>
        /// Blocks on serial reads and sleeps, which is why the public wrapper runs it through
        /// Task.Run; the wrapper also swaps null settings for defaults and raises any timeout below
        /// 500 ms to 500.
        /// </summary>
        private static (double kg, string raw, string reason) ReadScale(WeighbridgeSettings s, int timeoutMs)
        {
            // Returns before any port is opened, with kg 0 and no raw line.
            if (string.IsNullOrWhiteSpace(s.Port))
                return (0, "", "No weighbridge port is set in the transport settings.");
            Regex pattern;
            // A blank Pattern falls back to the default settings' pattern. The regex needs a named
            // group "w": without it Groups["w"].Value is "", TryParse fails and every line is
            // skipped until the deadline.
            try { pattern = new Regex(string.IsNullOrWhiteSpace(s.Pattern) ? new WeighbridgeSettings().Pattern : s.Pattern, RegexOptions.CultureInvariant); }
            catch (ArgumentException ex) { return (0, "", "The weighbridge pattern is not valid: " + ex.Message); }
            // Example: unit "t" and an indicator reading of 12.5 give 12.5 × 1000 = 12500 kg; an
            // unknown unit leaves the number as kg.
            double factor = KgPerUnit(s.Unit);
            // A setting of 0 or below becomes 1, so the first matching line is taken as settled;
            // anything above 20 is capped at 20.
            int stable = Math.Clamp(s.StableReadings, 1, 20);

            var buffer = new StringBuilder();
            string raw = "";
            // last is the previous parsed number and run is how many matching lines in a row have
            // carried it; raw keeps the last line that matched.
            double? last = null;
            int run = 0;
            try
            {
                // Falls back to 9600 baud, 8 data bits, no parity and one stop bit when a setting
                // is missing or unreadable. StopBits.None is refused because SerialPort does not
                // accept it.
                using var port = new SerialPort(s.Port.Trim(), s.Baud > 0 ? s.Baud : 9600,
                    Enum.TryParse(s.Parity, true, out Parity parity) ? parity : Parity.None,
                    s.DataBits > 0 ? s.DataBits : 8,
                    Enum.TryParse(s.StopBits, true, out StopBits stopBits) && stopBits != StopBits.None ? stopBits : StopBits.One)
                {
                    ReadTimeout = 200,
                    Encoding = Encoding.ASCII
                };
                // An open failure (busy or missing port) is caught below and reported with the
                // port name.
                port.Open();
                // The deadline covers only the reading loop, not the time spent opening the port.
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < deadline)
                {
                    string chunk;
                    // ReadExisting returns whatever is buffered, which may be part of a line or
                    // several lines. A timeout counts as no data.
                    try { chunk = port.ReadExisting(); }
                    catch (TimeoutException) { chunk = ""; }
                    // The short sleep keeps the loop from spinning while the indicator is silent.
                    if (chunk.Length == 0) { Thread.Sleep(50); continue; }
                    buffer.Append(chunk);
                    // Indicators end a reading with CR, LF or both; the unfinished tail stays in the buffer.
                    var text = buffer.ToString();
                    // Until a CR or LF arrives, nothing is parsed and the text keeps growing in
                    // the buffer.
                    int end = text.LastIndexOfAny(new[] { '\r', '\n' });
                    if (end < 0) continue;
                    // Example: "ST,+1200\r\nST,+12" leaves "ST,+12" in the buffer and parses only
                    // "ST,+1200".
                    buffer.Clear().Append(text.Substring(end + 1));
                    // RemoveEmptyEntries drops the empty piece between CR and LF, so CRLF-ended
                    // lines are not counted twice.
                    foreach (var line in text.Substring(0, end).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var m = pattern.Match(line);
                        // Lines that do not match are skipped without resetting the run, so status
                        // or noise lines between readings do not break stability.
                        if (!m.Success || !double.TryParse(m.Groups["w"].Value, NumberStyles.Float, Inv, out double value)) continue;
                        raw = line.Trim();
                        // Needs exact equality. Example with StableReadings 3: readings 1200,
                        // 1200, 1205, 1205, 1205 give runs 1, 2, 1, 2, 3, so 1205 is returned on
                        // the fifth line.
                        run = last.HasValue && last.Value == value ? run + 1 : 1;
                        last = value;
                        // The converted weight is rounded to three decimals, which is gram
                        // precision in kg.
                        if (run >= stable) return (Math.Round(value * factor, 3), raw, "");
                    }
                }
            }
            catch (Exception ex)
            {
                // raw still holds the last matched line, if there was one, so the caller can show
                // what arrived before the failure.
                return (0, raw, "The weighbridge on " + s.Port + " could not be read: " + ex.Message);
            }
            // Timing out after at least one match returns a weight together with a non-empty
            // reason. A reason alone therefore does not mean there was no weight; callers must
            // also check kg.
            if (last.HasValue)
                return (Math.Round(last.Value * factor, 3), raw,
                    $"The weight did not settle within {timeoutMs / 1000.0:0.#} s; the last reading is used.");
            // Reached when nothing matched the pattern before the deadline; raw is then "".
            return (0, raw, $"No weight came from the indicator on {s.Port} within {timeoutMs / 1000.0:0.#} s.");
        }

        /// <summary>Kilograms in one unit of the indicator (kg when the unit is not known).</summary>
        private static double KgPerUnit(string unit) => (unit ?? "").Trim().ToLowerInvariant() switch
        {
            "g" or "gram" or "grams" => 0.001,
            "t" or "ton" or "tons" or "tonne" or "tonnes" or "mt" => 1000,
            "q" or "qtl" or "quintal" => 100,
            "lb" or "lbs" => 0.45359237,
            _ => 1
        };

        // ----------------------------------------------------------------- camera

        /// <summary>
        /// Saves one image from the weighbridge camera (an HTTP snapshot address) at
        /// <paramref name="path"/>. "" when the shot was saved, otherwise why not.
        /// </summary>
        public static async Task<string> SnapshotAsync(string cameraUrl, string path)
        {
            // Checked first so no HTTP call is made when the camera is not configured.
            if (string.IsNullOrWhiteSpace(cameraUrl)) return "No camera is set for the weighbridge.";
            try
            {
                // A fresh client per shot with an 8 s limit. Running past the limit throws, and
                // that is caught below like any other error.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                using var response = await http.GetAsync(cameraUrl.Trim());
                // A non-success answer is reported by its numeric status code, and no file is
                // written.
                if (!response.IsSuccessStatusCode) return $"The camera answered {(int)response.StatusCode}.";
                var bytes = await response.Content.ReadAsByteArrayAsync();
                // An empty body is refused, so an existing file at path is not replaced with an
                // empty one.
                if (bytes.Length == 0) return "The camera sent no image.";
                var dir = Path.GetDirectoryName(path);
                // Missing folders are created. A bare file name has no directory part and is
                // written relative to the working directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Overwrites any file already at path.
                await File.WriteAllBytesAsync(path, bytes);
                return "";
            }
            catch (Exception ex)
            {
                return "The camera could not be read: " + ex.Message;
            }
        }

        // ------------------------------------------------------------- weighments

        /// <summary>The weighment of a trip; null when it has none.</summary>
        public static async Task<TransportWeighment?> GetAsync(string tripNo, string cs)
        {
            // A blank trip number returns null without a query.
            if (string.IsNullOrWhiteSpace(tripNo)) return null;
            // The trip number is trimmed to match how SaveAsync stores it. net_kg is written by
            // SaveAsync but not selected here.
            var list = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `trip_no`, `vehicle_id`, `vehicle_no`, `gross_kg`, `tare_kg`, `gross_at`, `tare_at`, `gross_source`, `tare_source`, " +
                "`manual_reason`, `gross_photo`, `tare_photo`, `slip_no`, `operator` FROM `" + WeighTable + "` WHERE `trip_no` = @t LIMIT 1;",
                r => new TransportWeighment
                {
                    Id = (long)PelbeVanTransport.D(r["id"]),
                    TripNo = PelbeVanTransport.S(r, "trip_no"),
                    VehicleId = PelbeVanTransport.S(r, "vehicle_id"),
                    VehicleNo = PelbeVanTransport.S(r, "vehicle_no"),
                    GrossKg = PelbeVanTransport.D(r["gross_kg"]),
                    TareKg = PelbeVanTransport.D(r["tare_kg"]),
                    GrossAt = r["gross_at"] is DBNull ? null : Convert.ToDateTime(r["gross_at"], Inv),
                    TareAt = r["tare_at"] is DBNull ? null : Convert.ToDateTime(r["tare_at"], Inv),
                    GrossSource = PelbeVanTransport.S(r, "gross_source"),
                    TareSource = PelbeVanTransport.S(r, "tare_source"),
                    ManualReason = PelbeVanTransport.S(r, "manual_reason"),
                    GrossPhoto = PelbeVanTransport.S(r, "gross_photo"),
                    TarePhoto = PelbeVanTransport.S(r, "tare_photo"),
                    SlipNo = PelbeVanTransport.S(r, "slip_no"),
                    Operator = PelbeVanTransport.S(r, "operator")
                }, cs, new Dictionary<string, object?> { ["@t"] = tripNo.Trim() });
            // Covers both a null result and an empty list.
            return list?.FirstOrDefault();
        }

        /// <summary>
        /// Saves the trip's weighment (one per trip; saving again replaces it), with the trip's
        /// vehicle and <paramref name="user"/> as the operator. A typed weight needs a reason when
        /// the weighbridge settings ask for one. With <paramref name="storeTare"/> a tare above 0
        /// also becomes the vehicle's stored tare. "" when saved; a text starting "The weighment is
        /// saved" when saved with a note; otherwise why it was not saved.
        /// </summary>
        public static async Task<string> SaveAsync(TransportWeighment w, bool storeTare, string user, string cs)
        {
            // The trip number is the row key, so a weighment with no trip cannot be stored.
            if (w == null || string.IsNullOrWhiteSpace(w.TripNo)) return "Save the trip first.";
            // Negative weights are refused, but 0 is allowed, so a half-done weighment with only
            // gross or only tare can be saved.
            if (w.GrossKg < 0 || w.TareKg < 0) return "A weight cannot be below zero.";
            var settings = await PelbeVanTransport.LoadSettingsAsync(cs);
            // With no settings, or no weighbridge section in them, a reason is required, because
            // the missing setting is treated as true.
            if ((settings?.Weighbridge?.ReasonForManual ?? true) && w.AnyManual && string.IsNullOrWhiteSpace(w.ManualReason))
                return "Say why the weight was typed in instead of read off the scale.";

            // Vehicle id and number always come from the saved trip and overwrite whatever the
            // caller put in w.
            var trip = await PelbeVanTransport.GetTripAsync(w.TripNo, cs);
            if (trip == null) return "Trip " + w.TripNo + " was not found.";
            w.VehicleId = trip.VehicleId ?? "";
            w.VehicleNo = trip.VehicleNo ?? "";
            w.Operator = (user ?? "").Trim();
            // The operator name is capped at 80 characters and written back into w.
            if (w.Operator.Length > 80) w.Operator = w.Operator.Substring(0, 80);

            // Text values are trimmed and cut to fixed lengths by Cut. A blank slip number becomes
            // the trimmed trip number.
            var p = new Dictionary<string, object?>
            {
                ["@t"] = w.TripNo.Trim(), ["@vid"] = w.VehicleId, ["@vno"] = w.VehicleNo,
                ["@g"] = w.GrossKg, ["@ta"] = w.TareKg, ["@n"] = w.NetKg,
                ["@gat"] = (object?)w.GrossAt ?? DBNull.Value, ["@tat"] = (object?)w.TareAt ?? DBNull.Value,
                ["@gs"] = Cut(w.GrossSource, 12), ["@ts"] = Cut(w.TareSource, 12), ["@r"] = Cut(w.ManualReason, 200),
                ["@gp"] = Cut(w.GrossPhoto, 300), ["@tp"] = Cut(w.TarePhoto, 300),
                ["@slip"] = Cut(string.IsNullOrWhiteSpace(w.SlipNo) ? w.TripNo.Trim() : w.SlipNo, 45), ["@op"] = w.Operator
            };
            // The row is replaced only when the insert hits a unique key, so "one per trip"
            // depends on trip_no being unique in the table. trip_no itself is never changed by the
            // update.
            bool ok = await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `" + WeighTable + "` (`trip_no`,`vehicle_id`,`vehicle_no`,`gross_kg`,`tare_kg`,`net_kg`,`gross_at`,`tare_at`,`gross_source`,`tare_source`,`manual_reason`,`gross_photo`,`tare_photo`,`slip_no`,`operator`) " +
                "VALUES (@t,@vid,@vno,@g,@ta,@n,@gat,@tat,@gs,@ts,@r,@gp,@tp,@slip,@op) " +
                "ON DUPLICATE KEY UPDATE `vehicle_id`=@vid,`vehicle_no`=@vno,`gross_kg`=@g,`tare_kg`=@ta,`net_kg`=@n,`gross_at`=@gat,`tare_at`=@tat," +
                "`gross_source`=@gs,`tare_source`=@ts,`manual_reason`=@r,`gross_photo`=@gp,`tare_photo`=@tp,`slip_no`=@slip,`operator`=@op;",
                p, "", cs);
            if (!ok) return "The weighment could not be saved.";
            // Gives the caller the slip number as stored, so a blank one now reads as the trip
            // number.
            w.SlipNo = (string)p["@slip"]!;

            // The weighment is already committed at this point. A tare problem below never undoes
            // it, which is why those results start with "The weighment is saved".
            if (!storeTare) return "";
            // Example: with tare 0 and no vehicle on the trip, the message names the missing
            // vehicle, because that check comes first.
            if (w.TareKg <= 0 || w.VehicleId.Length == 0)
                return "The weighment is saved; no tare was kept for the vehicle, as " + (w.VehicleId.Length == 0 ? "the trip has no vehicle." : "the tare is 0.");
            bool kept = await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `" + PelbeVanTransport.VehicleTable + "` SET `stored_tare_kg` = @tare, `tare_date` = @d WHERE `id` = @vid;",
                new Dictionary<string, object?> { ["@tare"] = w.TareKg, ["@d"] = (w.TareAt ?? DateTime.Now).Date, ["@vid"] = w.VehicleId }, "", cs);
            // The tare is formatted with thousands separators and up to three decimals, e.g.
            // 8450.5 becomes "8,450.5".
            return kept
                ? $"The weighment is saved, and {w.TareKg.ToString("#,0.###", Inv)} kg is kept as the stored tare of {w.VehicleNo}."
                : "The weighment is saved, but the stored tare of the vehicle could not be updated.";
        }

        /// <summary>The vehicle's stored (unladen) tare and the day it was weighed; 0 when none is kept.</summary>
        public static async Task<(double tare, DateTime? at)> StoredTareAsync(string vehicleId, string cs)
        {
            // A blank id gives "no stored tare" without a query.
            if (string.IsNullOrWhiteSpace(vehicleId)) return (0, null);
            // A null tare_date becomes a null date, and the tare is read through
            // PelbeVanTransport.D.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `stored_tare_kg`, `tare_date` FROM `" + PelbeVanTransport.VehicleTable + "` WHERE `id` = @vid LIMIT 1;",
                r => (PelbeVanTransport.D(r["stored_tare_kg"]), r["tare_date"] is DBNull ? (DateTime?)null : Convert.ToDateTime(r["tare_date"], Inv)),
                cs, new Dictionary<string, object?> { ["@vid"] = vehicleId.Trim() });
            // A null or empty result gives the same (0, null) as a vehicle with no stored tare.
            return rows?.Count > 0 ? rows[0] : (0, null);
        }

        // ------------------------------------------------------------------- slip

        /// <summary>
        /// The weighment slip as a PDF: the saved template "TransportWeighSlip" when there is a
        /// usable one, else the built-in A5 layout. The header table (dt "2") carries the shop,
        /// trip and totals, the lines table (dt "1") one row each for gross, tare and net.
        /// </summary>
        public static async Task<byte[]?> RenderSlipAsync(TransportWeighment w, TransportTrip trip, string cs)
        {
            // Returns null instead of a PDF when either input is missing.
            if (w == null || trip == null) return null;
            var json = "";
            // Any failure fetching the saved template leaves json empty, which then falls through
            // to the built-in layout.
            try { json = await PelbeVanPrintHelper.GetPrintData(SlipTemplateName); } catch { }
            // The saved template is used only if it parses as JSON and contains a "Data" key as
            // text; otherwise the built-in A5 layout is rendered.
            if (!ZendeRixHelper.IsValidJson(json) || !json.Contains("\"Data\"", StringComparison.Ordinal))
                json = BuiltInSlip();
            // Shop name, address and phone come from the current application settings, not from
            // the trip.
            var (lines, header) = BuildSlipTables(w, trip, DeliveryPrintCompany.FromSettings(SettingsModel._PelbevanSet));
            // The renderer is given an empty "Customer" table, because the customer name is
            // carried in the header instead.
            return await PrintBulid.RenderTablesPdfAsync(json, lines, header, new DataTable("Customer"));
        }

        /// <summary>
        /// Every name here must also be a key of the dictionary in BuildSlipTables, or the row fill
        /// throws KeyNotFoundException.
        /// </summary>
        private static readonly string[] SlipHeaderColumns = { "DocTitle", "ShopName", "ShopDetails", "SlipNo", "TripNo", "TripDate",
            "VehicleNo", "DriverName", "CosName", "Route", "GrossKg", "TareKg", "NetKg", "Operator", "ManualReason", "FooterLine" };
        /// <summary>
        /// These names match the column Value entries of the built-in table, and the rows added in
        /// BuildSlipTables follow this order.
        /// </summary>
        private static readonly string[] SlipLineColumns = { "Weighing", "Kg", "At", "Source" };

        public static (DataTable Lines, DataTable Header) BuildSlipTables(TransportWeighment w, TransportTrip trip, DeliveryPrintCompany company)
        {
            // Copies the address lines, so adding the phone line does not change the company's own
            // list.
            var ship = new List<string>(company.AddressLines);
            if (company.Phone.Length > 0) ship.Add("Ph: " + company.Phone);
            string Kg(double x) => x.ToString("#,0.###", Inv);
            // A missing time prints as an empty cell instead of a date.
            string At(DateTime? d) => d?.ToString("dd-MM-yyyy HH:mm", Inv) ?? "";
            // Blank ends are left out. Example: with only "Depot" as the loading point, the route
            // is just "Depot" with no arrow.
            var route = string.Join(" → ", new[] { trip.LoadingLocation, trip.UnloadingLocation }.Where(x => !string.IsNullOrWhiteSpace(x)));
            var h = new Dictionary<string, string>
            {
                ["DocTitle"] = "WEIGHMENT SLIP", ["ShopName"] = company.Name, ["ShopDetails"] = string.Join("\n", ship),
                ["SlipNo"] = string.IsNullOrWhiteSpace(w.SlipNo) ? w.TripNo : w.SlipNo, ["TripNo"] = trip.TripNo,
                ["TripDate"] = trip.TripDate.ToString("dd-MM-yyyy", Inv), ["VehicleNo"] = trip.VehicleNo, ["DriverName"] = trip.DriverName,
                ["CosName"] = trip.CustomerName, ["Route"] = route,
                ["GrossKg"] = Kg(w.GrossKg), ["TareKg"] = Kg(w.TareKg), ["NetKg"] = Kg(w.NetKg), ["Operator"] = w.Operator,
                ["ManualReason"] = w.AnyManual && !string.IsNullOrWhiteSpace(w.ManualReason) ? "Typed weight: " + w.ManualReason : "",
                ["FooterLine"] = "Weights in kg as read off the weighbridge unless marked as typed."
            };
            var header = new DataTable("Header");
            foreach (var col in SlipHeaderColumns) header.Columns.Add(col, typeof(string));
            var hr = header.NewRow();
            // Fills the single header row in the column order given above.
            foreach (var col in SlipHeaderColumns) hr[col] = h[col];
            header.Rows.Add(hr);

            var lines = new DataTable("Lines");
            foreach (var col in SlipLineColumns) lines.Columns.Add(col, typeof(string));
            // Values are given positionally in SlipLineColumns order: name, weight, time, source.
            lines.Rows.Add("Gross", Kg(w.GrossKg), At(w.GrossAt), w.GrossSource);
            lines.Rows.Add("Tare", Kg(w.TareKg), At(w.TareAt), w.TareSource);
            // The net row has no time or source, because it is derived rather than weighed.
            lines.Rows.Add("Net", Kg(w.NetKg), "", "");
            return (lines, header);
        }

        /// <summary>The built-in slip layout (A5 portrait), in the template format of the print designer.</summary>
        public static string BuiltInSlip()
        {
            const string Ink = "#1D2433", Muted = "#6B7280", Accent = "#1F6FB2";
            var data = new List<Dictionary<string, object?>>();
            // Each element gets a label numbered by its position: the first Stat call gives
            // "static1", and the rule line, as the fifth element, gives "rectangle5".
            void Field(string type, int x, int y, int w, int h, Action<Dictionary<string, object?>> more)
            {
                var e = new Dictionary<string, object?> { ["datatype"] = type, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h,
                    ["font"] = "Arial", ["label"] = type + (data.Count + 1) };
                more(e);
                data.Add(e);
            }
            // Places fixed text that is printed as written.
            void Fix(string text, int x, int y, int w, int h, int size, string style = "Normal", string align = "left", string color = Muted)
                => Field("fixed", x, y, w, h, e => { e["data"] = text; e["fontsize"] = size; e["fontstyle"] = style; e["a"] = align; e["color"] = color; });
            // Places a field bound to the header table (dt "2") by column name, so field must be
            // one of SlipHeaderColumns.
            void Stat(string field, int x, int y, int w, int h, int size, string style = "Normal", string align = "left", string color = Ink)
                => Field("static", x, y, w, h, e => { e["dt"] = "2"; e["data"] = field; e["fontsize"] = size; e["fontstyle"] = style; e["a"] = align; e["color"] = color; });

            Stat("ShopName", 0, 0, 300, 22, 15, "Bold");
            Stat("ShopDetails", 0, 24, 300, 44, 8, "Normal", "left", Muted);
            Stat("DocTitle", 300, 0, 238, 22, 14, "Bold", "right", Accent);
            Stat("SlipNo", 300, 26, 238, 14, 10, "Bold", "right");
            // A thin filled bar under the header block, spanning the 538-wide content area.
            Field("rectangle", 0, 72, 538, 2, e => { e["fillColor"] = Accent; e["color"] = Accent; e["pensize"] = 0; });

            // The six trip rows start at 82 and are 18 apart, so y is 190 when the loop ends.
            int y = 82;
            foreach (var (label, field) in new[] { ("TRIP", "TripNo"), ("DATE", "TripDate"), ("VEHICLE", "VehicleNo"), ("DRIVER", "DriverName"), ("CUSTOMER", "CosName"), ("ROUTE", "Route") })
            {
                Fix(label, 0, y, 100, 14, 8, "Bold");
                Stat(field, 100, y, 438, 14, 10);
                y += 18;
            }

            // The widths add up to 100. Each Value must name a column of the Lines table.
            var cols = new List<(string Header, string Value, string Align, double W)>
                { ("Weighing", "Weighing", "left", 25), ("Kg", "Kg", "right", 25), ("At", "At", "left", 30), ("Source", "Source", "left", 20) };
            // The table starts at y + 8 = 198 and is 90 high, drawn from the lines table (dt "1").
            Field("table", 0, y + 8, 538, 90, e =>
            {
                e["dt"] = "1"; e["fontsize"] = 10; e["border"] = 1; e["color"] = "#3A4252";
                e["tableColumns"] = cols.Select(c => new Dictionary<string, object?> { ["Header"] = c.Header, ["Value"] = c.Value,
                    ["Align"] = c.Align, ["Width"] = c.W, ["PaddingLeft"] = 3, ["PaddingRight"] = 3 }).ToList();
            });
            // Moves below the table: 190 + 108 = 298 for the net row. The reason, operator and
            // footer then sit at 322, 358 and 382.
            y += 108;
            Fix("NET WEIGHT (kg)", 0, y, 200, 16, 10, "Bold");
            Stat("NetKg", 200, y, 338, 18, 14, "Bold", "right", Accent);
            Stat("ManualReason", 0, y + 24, 538, 14, 8, "Normal", "left", Muted);
            Fix("Operator", 0, y + 60, 100, 12, 8);
            Stat("Operator", 100, y + 60, 200, 12, 9);
            Stat("FooterLine", 0, y + 84, 538, 12, 7, "Normal", "center", "#9AA1B0");

            // The page is A5 portrait, 148 × 210 mm, with 10 margins, and the element list goes
            // under "Data", the key RenderSlipAsync checks saved templates for.
            return JsonConvert.SerializeObject(new Dictionary<string, object?>
            {
                ["Template"] = SlipDocumentType, ["PageType"] = "fixedsize", ["PageSize"] = "A5", ["PageOrientation"] = "Portrait",
                ["Rows"] = 1, ["fontsize"] = 10, ["PageWidthMM"] = 148, ["PageHeightMM"] = 210,
                ["PageWidth"] = 559, ["PageHeight"] = 794, ["marginLeft"] = 10, ["marginRight"] = 10, ["marginTop"] = 10, ["marginBottom"] = 10, ["Data"] = data
            }, Formatting.Indented);
        }

        /// <summary>
        /// Null-safe trim, then truncation. Example: "  abcdef " with max 4 gives "abcd", and null
        /// gives "".
        /// </summary>
        private static string Cut(string? s, int max)
        {
            s = (s ?? "").Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }
    }
}
