using System;
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>Converting trips into an ordinary invoice, and the small rules it runs on.</summary>
    public static class PelbeVanTransportInvoice
    {
        /// <summary>What GST one trip's transport carries, looking up the customer's registration only when it matters.</summary>
        public static async Task<FreightGst> FreightGstAsync(TransportTrip t, TransportSettings s, string cs = "")
        {
            bool registered = NeedsRegistration(t, s);
            // Only queried when the answer can change the rate. Otherwise false is passed, which
            // FreightGstFor reads only in the RCM5 case.
            if (registered) registered = await CustomerRegisteredAsync(t.CustomerId, cs);
            return FreightGstFor(t, s, registered);
        }

        /// <summary>
        /// Does the GST on this trip depend on the customer being GST-registered? Only under reverse
        /// charge, and not when the freight follows the material's rate on a trip that sells material.
        /// Always false outside the India scheme.
        /// </summary>
        public static bool NeedsRegistration(TransportTrip t, TransportSettings s)
        {
            // The mode is the one in force on the trip date, not today's.
            if (!(PelbevanPref._govRules?.TaxCountryIndia ?? false) || s.GstModeOn(t.TripDate) != "RCM5") return false;
            // With this setting on and material sold, FreightGstFor returns the material's rate
            // before it reads the mode, so the registration would not be used.
            return s.FreightOnMaterialAtMaterialRate
                ? !t.Items.Any(i => i.IsSell && i.Qty > 0)
                : true;
        }

        /// <summary>True when the customer has a GSTIN on record.</summary>
        public static async Task<bool> CustomerRegisteredAsync(string customerId, string cs = "") =>
            !string.IsNullOrWhiteSpace(await PelbeVanDb.MySQLStringAsync(
                "SELECT TRIM(COALESCE(`GSTIN`, '')) FROM `customer` WHERE `id` = @id LIMIT 1;",
                new() { ["@id"] = customerId ?? "" }, cs));

        /// <summary>What GST one trip's transport carries. On India the fare gets a GST rate and the
        /// wording for the invoice; outside India the VAT rules decide.</summary>
        public static FreightGst FreightGstFor(TransportTrip t, TransportSettings s, bool registered)
        {
            if (PelbevanPref._govRules?.TaxCountryIndia != true) return FreightVat(t);

            var matSell = t.Items.Where(i => i.IsSell && i.Qty > 0).OrderByDescending(i => i.Value).FirstOrDefault();
            // This is checked before the GST mode, so a trip that sells material never gets
            // forward-charge or reverse-charge treatment when this setting is on. When several
            // items are sold, the one with the highest Value sets the rate, and on a tie the first
            // in the list wins.
            if (matSell != null && s.FreightOnMaterialAtMaterialRate)
                return new FreightGst(matSell.TaxPct, false,
                    $"Delivered with the material: GST {matSell.TaxPct:0.##}% like the material", "", "", "", "");
            var fy = FinancialYear(t.TripDate);
            switch (s.GstModeOn(t.TripDate))
            {
                case "FCM5":
                    return new FreightGst(5, false, "GTA forward charge 5%", ForwardDeclaration(fy), "", "", "");
                case "FCM18":
                    return new FreightGst(18, false, "GTA forward charge 18%", ForwardDeclaration(fy), "", "", "");
                // The guarded case must sit above the plain "RCM5". The plain one would also match
                // unregistered customers, and C# rejects a later case that an earlier one already
                // covers.
                case "RCM5" when !registered:
                    return new FreightGst(0, false, "GTA service to an unregistered customer: exempt",
                        "Transport of goods by a GTA for an unregistered recipient: exempt from GST.", "", "", "");
                case "RCM5":
                    return new FreightGst(5, true, "GTA reverse charge: the customer pays 5%",
                        "GST on this transport of goods is payable by the recipient under reverse charge.", "", "", "");
                default:
                    return new FreightGst(t.TaxPct, false, $"Service GST {t.TaxPct:0.##}%", "", "", "", "");
            }
        }

        /// <summary>The VAT stance on the freight: the trip's own rate when VAT is off or the trip is
        /// domestic; otherwise zero-rated, with the Saudi ZATCA category and exemption reason, and
        /// out of scope when the trip starts outside the Kingdom.</summary>
        public static FreightGst FreightVat(TransportTrip t)
        {
            var grv = PelbevanPref._govRules;
            if (grv == null || !grv.TaxTypeVAT) return new FreightGst(t.TaxPct, false, "", "", "", "", "");
            var own = (grv.TaxCountry ?? "").Trim();
            // A blank country counts as domestic. A null TaxCountry becomes "", so then only blank
            // countries count as domestic.
            bool inner(string c) => string.IsNullOrWhiteSpace(c) || c.Trim().Equals(own, StringComparison.OrdinalIgnoreCase);
            bool from = inner(t.OriginCountry), to = inner(t.DestCountry);
            if (from && to)
                return new FreightGst(t.TaxPct, false, t.TaxPct > 0 ? $"Domestic transport: VAT {t.TaxPct:0.##}%" : "", "", "", "", "");
            // Only the start decides out of scope. A Saudi trip that leaves the Kingdom is
            // zero-rated "Z" with VATEX-SA-34-1, and other VAT countries get "Z" with no code or
            // reason.
            if (grv.TaxTypeVATSaudi && !from)
                return new FreightGst(0, false, "Starts outside the Kingdom: outside the scope of KSA VAT", "",
                    "O", "VATEX-SA-OOS", "Transport of goods that starts outside the Kingdom | نقل بضائع يبدأ خارج المملكة");
            return new FreightGst(0, false, "International transport of goods: zero-rated", "",
                "Z", grv.TaxTypeVATSaudi ? "VATEX-SA-34-1" : "",
                grv.TaxTypeVATSaudi ? "The international transport of Goods | النقل الدولي للسلع" : "");
        }

        public static async Task<Dictionary<string, FreightGst>> FreightGstByTripAsync(IEnumerable<TransportTrip> trips,
            TransportSettings s, string cs = "")
        {
            var gst = new Dictionary<string, FreightGst>();
            var registered = new Dictionary<string, bool>();
            // Only separate-freight trips with a positive amount get an entry. Other trips add no
            // freight line in FillAsync and are ignored by the reverse-charge and scope checks in
            // Mix.
            foreach (var t in trips.Where(t => t.FreightMode == "Separate" && t.Amount > 0))
            {
                bool reg = false;
                if (NeedsRegistration(t, s))
                    reg = registered.TryGetValue(t.CustomerId ?? "", out var known) ? known
                        : registered[t.CustomerId ?? ""] = await CustomerRegisteredAsync(t.CustomerId, cs);
                // Keyed by TripNo, so a repeated trip number keeps the last trip's result.
                gst[t.TripNo] = FreightGstFor(t, s, reg);
            }
            return gst;
        }

        /// <summary>What the selection can't become on one invoice, or "" when it can. Reverse-charge
        /// trips can't share with others, nor with material we sell; out-of-scope trips can't share
        /// with anything in scope or with material either.</summary>
        public static async Task<string> CheckMixAsync(IReadOnlyList<TransportTrip> trips, TransportSettings s, string cs = "")
        {
            var gst = await FreightGstByTripAsync(trips, s, cs);
            return Mix(trips, gst);
        }

        private static string Mix(IReadOnlyList<TransportTrip> trips, Dictionary<string, FreightGst> gst)
        {
            bool anyRcm = gst.Values.Any(g => g.ReverseCharge);
            if (anyRcm && gst.Values.Any(g => !g.ReverseCharge))
                return "Some of these trips are billed under reverse charge (the customer pays the GST) and some are not. Reverse-charge trips go on their own invoice: tick only those, then bill the others separately.";
            // The sold-material check covers every selected trip, even ones without a freight
            // entry.
            if (anyRcm && trips.Any(t => t.Items.Any(i => i.IsSell && i.Qty > 0)))
                return "Freight under reverse charge can't share an invoice with material we sell: bill the material trips separately.";
            if (gst.Values.Any(g => g.OutOfScope) && (gst.Values.Any(g => !g.OutOfScope)
                    || trips.Any(t => t.Items.Any(i => i.IsSell && i.Qty > 0))))
                return "Some of these trips start outside the Kingdom (outside the scope of VAT). They go on their own invoice: tick only those, then bill the others separately.";
            return "";
        }

        private static string ForwardDeclaration(string fy) =>
            "I/We have taken registration under the CGST Act, 2017 and have exercised the option to pay tax on services of GTA in relation to transport of goods supplied by us during the Financial Year " + fy + " under forward charge.";

        /// <summary>The Indian financial year containing this date (April to March): "2026-27".</summary>
        public static string FinancialYear(DateTime d)
        {
            // April starts the year: 15 Mar 2026 gives 2025 and "2025-26", 1 Apr 2026 gives
            // "2026-27". The "% 100" with "00" keeps the second part two digits, so 2099 gives
            // "2099-00".
            int y = d.Month >= 4 ? d.Year : d.Year - 1;
            return $"{y}-{(y + 1) % 100:00}";
        }

        /// <summary>
        /// Fill an open invoice with these trips as lines: freight, charges and material sold.
        /// Empty string = done; otherwise why it stopped.
        /// </summary>
        public static async Task<string> FillAsync(InvoiceMainDatas invoice, IReadOnlyList<TransportTrip> trips,
            TransportSettings s, string cs = "")
        {
            var items = ItemsModel._itemList.ItemList;
            var gst = await FreightGstByTripAsync(trips, s, cs);
            // Reverse charge can't share an invoice with ordinary lines or with lines we sell.
            var mix = Mix(trips, gst);
            // The mix is refused before any line is written, so the invoice is left as it was.
            if (mix.Length > 0) return mix;
            var anyRcm = gst.Values.Any(g => g.ReverseCharge);
            foreach (var t in trips)
            {
                if (gst.TryGetValue(t.TripNo, out var tg))
                {
                    var freight = items.FirstOrDefault(x => x.uidx == t.ServiceUid);
                    // Returns from inside the loop leave lines already added by earlier trips on
                    // the invoice.
                    if (freight == null) return $"The service of trip {t.TripNo} is disabled or missing from the item list.";
                    // Loads the item into invoice._InvoiceData. The fields set below must be
                    // written before InvoiceDataToList appends it.
                    await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(invoice, false, freight.ShallowCopy(true));
                    var iv = invoice._InvoiceData;
                    var fn = PelbeVanTransport.FreightLine(t, s);
                    iv.qty = fn.qty;
                    // The fare as entered when the GST rate is the trip's own rate; otherwise taken
                    // net of the trip's tax and charged at the freight rate.
                    if (Math.Abs(tg.TaxPct - t.TaxPct) < 0.0001)
                    {
                        // An inclusive fare goes into PriceincTax, never price.
                        if (t.TaxInclusive) iv.PriceincTax = fn.rate;
                        else iv.price = fn.rate;
                    }
                    else
                    {
                        var net = t.TaxInclusive ? ZendeRixHelper.ReverseCalc(fn.rate, t.TaxPct) : fn.rate;
                        iv.Tax = tg.TaxPct;
                        iv.price = net;
                    }
                    iv.moreDetails.trip_no = t.TripNo;
                    iv.moreDetails.trip_kind = "freight";
                    iv.moreDetails.descri = fn.desc;
                    // India results always carry an empty category, so these fields are set only
                    // for VAT zero-rated or out-of-scope freight.
                    if (tg.VatCategory.Length > 0)
                    {
                        iv.moreDetails.VatCategory = tg.VatCategory;
                        iv.moreDetails.VatExemptCode = tg.ExemptCode;
                        iv.moreDetails.VatExemptReason = tg.ExemptReason;
                    }
                    await PelbeVanInvoiceHelper.InvoiceDataToList(invoice);
                }

                foreach (var ch in t.Charges.Where(c => c.Amount > 0))
                {
                    // Charges use the trip's own freight service item. They are added even when
                    // the trip has no freight entry.
                    var chargeSvc = items.FirstOrDefault(x => x.uidx == t.ServiceUid);
                    if (chargeSvc == null) return $"The service of trip {t.TripNo} is disabled or missing from the item list.";
                    await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(invoice, false, chargeSvc.ShallowCopy(true));
                    var iv = invoice._InvoiceData;
                    // Hourly, daily and per-stop charges show their unit count at the rate; others are one unit at the amount.
                    bool battype = ch.Kind == "PerHour" || ch.Kind == "PerDay" || ch.Kind == "PerStop";
                    // A per-hour, per-day or per-stop charge with Qty 0 falls back to one unit at
                    // Amount.
                    bool timeunits = battype && ch.Qty > 0;
                    iv.qty = timeunits ? ch.Qty : 1;
                    // Reimbursement at cost carries no tax; the description marks it.
                    iv.Tax = ch.PureAgent ? 0 : (gst.TryGetValue(t.TripNo, out var cgst) ? cgst.TaxPct : t.TaxPct);
                    iv.price = timeunits ? ch.Rate : ch.Amount;
                    iv.moreDetails.trip_no = t.TripNo;
                    iv.moreDetails.trip_kind = "charge";
                    // The description is cut to 200 characters.
                    iv.moreDetails.descri = PelbeVanTransport.Cut(
                        $"{t.TripNo} · {t.VehicleNo} · {ch.Text}" + (ch.PureAgent ? " · reimbursement at cost" : ""), 200);
                    await PelbeVanInvoiceHelper.InvoiceDataToList(invoice);
                }

                foreach (var m in t.Items.Where(i => i.IsSell && i.Qty > 0))
                {
                    // The catalogue item; a disabled or missing one stops the fill.
                    var it = items.FirstOrDefault(x => x.uidx == m.ItemUid);
                    if (it == null) return $"\"{m.ItemName}\" on trip {t.TripNo} is disabled or missing from the item list.";
                    await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(invoice, false, it.ShallowCopy(true));
                    var iv = invoice._InvoiceData;
                    iv.qty = m.Qty;
                    // Tax stays as loaded from the catalogue item; only the price form is chosen
                    // here.
                    if (m.RateInclusive) iv.PriceincTax = m.Rate;
                    else iv.price = m.Rate;
                    iv.moreDetails.trip_no = t.TripNo;
                    iv.moreDetails.trip_kind = "material";
                    iv.moreDetails.descri = PelbeVanTransport.Cut($"{t.TripNo} · {t.VehicleNo} · {t.DateText}", 200);
                    // Deduct at the recorded location when the trip moved stock
                    if (t.StockMoved && t.DeliveredLocationId.Length > 0)
                    {
                        iv.moreDetails.LocationId = t.DeliveredLocationId;
                        iv.moreDetails.Location = await PelbeVanVanStock.LocationNameAsync(t.DeliveredLocationId, cs);
                    }
                    await PelbeVanInvoiceHelper.InvoiceDataToList(invoice);
                }
            }

            // The invoice is flagged reverse charge when any freight line is; the declarations go into the order note.
            invoice.Shipmentx.RCM = anyRcm;
            // Distinct keeps one copy of each declaration. Trips in different financial years
            // still give one forward declaration per year.
            var notices = gst.Values.Select(g => g.Declaration).Where(x => x.Length > 0).Distinct().ToList();
            if (notices.Count > 0)
            {
                var ord = invoice.Orderx.ordernote ?? "";
                // The existing note stays first. Blank parts are dropped, so an empty note adds no
                // leading newline.
                invoice.Orderx.ordernote = string.Join("\n",
                    new[] { ord }.Concat(notices).Where(x => x.Trim().Length > 0));
            }
            return "";
        }
    }

    /// <summary>A driver link onto a vehicle.</summary>
    public sealed class TransportJobLink
    {
        public string Key { get; set; } = "";

        public string VehicleId { get; set; } = "";

        public string VehicleNo { get; set; } = "";

        public string Pin { get; set; } = "";

        public bool Active { get; set; } = true;

        public int Fails { get; set; }

        /// <summary>
        /// Unix seconds. The link counts as locked only while this is later than now, so 0 means
        /// not locked.
        /// </summary>
        public long Locked { get; set; }

        public int Lockouts { get; set; }

        public string Text => VehicleNo + ": " + (Active ? "link on" : "link stopped")
            + (Pin.Length > 0 ? " · PIN " + Pin : " · no PIN")
            + (Locked > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? " · locked after wrong PINs" : "");
    }

    /// <summary>One row of the office's vehicle list.</summary>
    public sealed class TransportJobVehicle
    {
        public string VehicleId { get; set; } = "";

        public string VehicleNo { get; set; } = "";

        public string VehicleType { get; set; } = "";

        public string DriverName { get; set; } = "";

        public bool Assigned { get; set; }

        public int LoadsTotal { get; set; }

        public int LoadsToday { get; set; }

        public DateTime? LastLoad { get; set; }

        public bool HasLink { get; set; }

        public string Pin { get; set; } = "";

        public string Title => VehicleType.Length > 0 ? $"{VehicleNo} · {VehicleType}" : VehicleNo;

        /// <summary>
        /// The last load shows day and month only, with no year.
        /// </summary>
        public string LoadsText => $"{LoadsTotal} load(s) · today {LoadsToday}"
            + (LastLoad.HasValue ? $" · last {LastLoad:dd-MM}" : "");

        /// <summary>
        /// Empty parts are dropped, so an assigned vehicle with no driver name shows only its link
        /// state.
        /// </summary>
        public string DetailText => string.Join(" · ", new[] { DriverName,
            HasLink ? "driver link on" + (Pin.Length > 0 ? ", PIN " + Pin : "") : "no driver link",
            Assigned ? "" : "not assigned" }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>One vehicle's driver screen.</summary>
    public sealed class DriverJobView
    {
        public string Kind { get; set; } = "job";
        public string Shop { get; set; } = "";
        public string OrderNo { get; set; } = "";
        public string Customer { get; set; } = "";
        public string Site { get; set; } = "";
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public string Material { get; set; } = "";
        public string Unit { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public string DriverName { get; set; } = "";
        public double LoadQty { get; set; }
        public int PlannedLoads { get; set; }
        public int LoadsDone { get; set; }
        public int MyLoadsToday { get; set; }
        /// <summary>The run currently out, or null when nothing's out.</summary>
        public DriverJobLoad? Current { get; set; }
        /// <summary>The loads of today.</summary>
        public List<DriverJobLoad> Today { get; set; } = new();
        public List<DriverJobRoute> Routes { get; set; } = new();
        public bool CanStart { get; set; }
        public bool LocationRequired { get; set; }
        public string Progress { get; set; } = "";
        public string Status { get; set; } = "";
        public string ReadingLabel { get; set; } = "";
    }

    /// <summary>
    /// Route defaults to "" when not given.
    /// </summary>
    public sealed record DriverJobLoad(string TripNo, string Started, string Ended, string Status, string Token, string Route = "");
}
