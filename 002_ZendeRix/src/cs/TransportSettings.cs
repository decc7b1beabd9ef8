using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ZendeRix.cs;
/// <summary>
/// Transport pack settings — one document per tenant (pref key "pelbevan_transport_settings").
/// Every dimension is LIST-DRIVEN so a new operation needs no code: human-readable unit
/// names with configurable conversion factors into the canonical base unit.
/// </summary>
public sealed class TransportSettings
{
    public static readonly string[] DefaultVehicleTypes =
        { "Truck", "Tipper", "Trailer", "Tanker", "Mini truck", "Pickup", "Excavator", "Crane" };

    public static readonly string[] DefaultPermitTypes =
        { "Transit pass", "Bulk permit", "e-Permit", "Dealer permit" };

    // ── Units ──
    public string DistanceUnit { get; set; } = "KM";          // KM / Mile
    public string WeightUnit { get; set; } = "MT";            // chosen display unit (name)
    public string VolumeUnit { get; set; } = "m3";

    /// <summary>Conversion-factor unit list — every unit's Factor is relative to its kind's base
    /// (kg for weights, m3 for volumes). Human-readable names; add any you use, with its factor.</summary>
    public List<TransportUnit> Units { get; set; } = new();

    /// <summary>Expense categories driven by this list — kinds, capitalisation, required fields.</summary>
    public List<TransportExpenseCategoryDef> ExpenseCategories { get; set; } = new();

    // ── De-hardcoded list-driven dimensions (v1.10) — free text never allowed ──
    public List<string> VehicleTypes { get; set; } = new();
    /// <summary>
    /// Records that the vehicle-type defaults were offered once, so an emptied list is not
    /// refilled.
    /// </summary>
    public bool VehicleTypesSeeded { get; set; } = false;
    public List<string> PermitTypes { get; set; } = new();
    public bool PermitTypesSeeded { get; set; } = false;
    public List<string> Quarries { get; set; } = new();

    // ── CPO separation (v1.10): none of these map to books/taxes/GST/e-way/ITC ──
    public string FleetCostCentreId { get; set; } = ""; // cost-booking accumulation (point of control)
    public string HireChargesLedgerId { get; set; } = ""; // hire lines accrue here (the accrual)
    /// <summary>Category key → actual ledger picked on the transaction screen (live ledger list).
    /// The ledger is the TRUTH; this only remembers what the user picked (prefills next time).</summary>
    public Dictionary<string, string> CategoryLedgers { get; set; } = new();
    /// <summary>Destination text → actual ledger picked (Transport: "Delivered at").</summary>
    public Dictionary<string, string> DeliveredLocations { get; set; } = new();

    // ── Hire post-back basis ──
    public string DefaultBasis { get; set; } = "Trip"; // TransportBasis
    public bool AllowFreeTextDriver { get; set; } = true;
    public bool WarnOverCapacity { get; set; } = true;
    public string TripSiteRule { get; set; } = "Optional"; // Optional / Warn / Block
    public bool OrderSiteRequired { get; set; } = false;
    public bool FreightOnMaterialAtMaterialRate { get; set; } = false;
    public bool BlockOverPermit { get; set; } = false;
    /// <summary>GTA (Hire with GST) mode history by tax period. Bills stamp their own mode;
    /// _activeGstMode is only the drafting default.</summary>
    public List<GtaModePeriod> GstModes { get; set; } = new();

    /// <summary>Current mode on <paramref name="date"/>: latest period that has started.</summary>
    public string GstModeOn(System.DateTime date) =>
        (GstModes ?? new List<GtaModePeriod>())
        .Where(m => m.From.Date <= date.Date)
        .OrderByDescending(m => m.From)
        .FirstOrDefault()?.Mode ?? "Service";

    /// <summary>TDS-on-owner-payments (CPO compliance). Per-owner override by pelbevan_id; the
    /// deduction is a held credit the CA accounts for — Transport is CPO-only, never GST/e-way.</summary>
    public bool DeductTdsOnOwners { get; set; } = false;
    public Dictionary<string, OwnerTdsProfile> OwnerTds { get; set; } = new();

    // ── POD documents (v1.10.3) ──
    /// <summary>Document TYPES are user-configurable (master), but every new database gets the
    /// correct tax-system defaults — India: GSTIN + e-way bill; otherwise none.</summary>
    public List<TransportDocTypeDef> DocumentTypes { get; set; } = new();
    /// <summary>
    /// Seed-once flag for DocumentTypes, with the same rule as the other lists.
    /// </summary>
    public bool DocumentTypesSeeded { get; set; } = false;

    /// <summary>Block a trip (warn + override) while any referenced vehicle/driver
    /// document has lapsed. OFF by default — some fleets operate through minor lapses.</summary>
    public bool BlockTripsOnLapsedDocs { get; set; } = false;

    // ── Weighbridge-aware loads / slip-attached material charges (v1.10.1 | G3.1) ──
    /// <summary>Material name → density (t/m³). Receiving materials defines and grows this list.</summary>
    public Dictionary<string, double> Densities { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns 0 for a blank name, an unknown material or a non-positive density. Callers must
    /// treat 0 as "no density". After Normalize, the lookup ignores case and surrounding spaces in
    /// the name.
    /// </summary>
    public double DensityOf(string material) =>
        !string.IsNullOrWhiteSpace(material) && Densities.TryGetValue(material.Trim(), out var d) && d > 0 ? d : 0;

    public WeighbridgeSettings Weighbridge { get; set; } = new();

    // ── POD block + shortage rules (v1.10.4) ──
    /// <summary>"No POD, bill not done": when true, the separated billing runs refuse a trip
    /// until a proof of delivery is captured. OFF by default — backward compatible; settings shows it ON.</summary>
    public bool RequirePodForBilling { get; set; } = false;

    /// <summary>"No POD, bill not settled" for TPT/CPO: when true, settling a trip with
    /// POD Receiving selected refuses until the POD document is captured. OFF by default.</summary>
    public bool RequirePodForSettlement { get; set; } = false;

    /// <summary>Send-but-don't-charge tolerance — shortage/spillage within this % of the trip's
    /// quantity is at company cost (pro bono), never deducted from the agreed hire. Transport-only.</summary>
    public double ShortageTolerancePct { get; set; }

    /// <summary>Valuation for an accepted, beyond-tolerance shortage, per canonical kg —
    /// 0 = rate of the consignment's revenue line (weight units only; volume goods: set this).</summary>
    public double ShortageRate { get; set; } = 0;

    // ── Crew & driver payroll: TA/DA entitlements + OT + responsibility (v1.10.5) ──
    /// <summary>Hand off to the Payroll pack (its refuse-to-load — Transport is CPO-only, G3.3,
    /// never payroll/EPF). Default OFF: owner-payments only.</summary>
    public bool PayrollHandOff { get; set; } = false;

    /// <summary>Entitlement rate (₹) per trip / per day away from base / OT per hour — by mode;
    /// crew rates default to the driver's when zero.</summary>
    public double DriverAllowancePerTrip { get; set; } = 0;
    public double DriverAllowancePerDay { get; set; } = 0;
    public double DriverOtRatePerHour { get; set; } = 0;
    public double CrewAllowancePerTrip { get; set; } = 0;
    public double CrewAllowancePerDay { get; set; } = 0;
    /// <summary>One deduction ≤ this % of gross — the carry-forward cascade again.</summary>
    public double PayrollDeductionCapPct { get; set; }

    // ── Cost-sheet charge types (v1.10.7 — user-defined flavours of the cost head) ──
    public List<TransportChargeTypeDef> ChargeTypes { get; set; } = new();
    /// <summary>
    /// Seed-once flag for ChargeTypes.
    /// </summary>
    public bool ChargeTypesSeeded { get; set; } = false;

    /// <summary>Driver responsibility: the driver's eyes are on the goods exactly in the order
    /// of pick‑up/delivery, so the New Trip "received by" section defaults to ON (v2.1.2).</summary>
    [DefaultValue(true), JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    public bool PodReceivedByRequired { get; set; } = true;
    /// <summary>Driver portal connection. Base URL is the PELBEVAN deployment; the app URL overrides
    /// it on phones in the field; links stay valid for TTL hours.</summary>
    public string DriverLinkBase { get; set; } = "";
    public string DriverAppUrl { get; set; } = "";
    public int DriverLinkHours { get; set; } = 72;
    /// <summary>HMAC secret for driver links — per-tenant (one PELBEVAN serves many customers);
    /// generated on first use, rotatable, NEVER exposed to the browser.</summary>
    public string DriverLinkSecret { get; set; } = "";
    public bool DriverPinAlways { get; set; } = false;
    public bool DriverLocationRequired { get; set; } = false;

    // ── Fuel control layer (3.4) ──
    /// <summary>Gross shortfall % before a refill surfaces as a variance (fitment error) —
    /// sub-tolerances average silently; settlement stays at odometer.</summary>
    public double FuelTolerancePct { get; set; } = 15;
    /// <summary>The company's HSD stock item — bowser pours credit it; picked from the item master.</summary>
    public string DieselItemUid { get; set; } = "";
    /// <summary>Bowserman (staff pelbevan_id) → yard/location code they operate — automatic sales location.</summary>
    public Dictionary<string, string> BowserLocations { get; set; } = new();

    // ── E-Toll (3.4) — virtual accounting: provider account books toll
    // against the vehicle; GST (if any) lands as the toll RECEIVER'S input-tax credit,
    // NEVER our output tax.
    /// <summary>Provider (HDFC/ICICI/FASTag) → the client ledger its files are booked under.</summary>
    public Dictionary<string, string> TollAccounts { get; set; } = new();
    /// <summary>Receiver's GST % per provider at SETTLEMENT time — GTA pass-through.</summary>
    public Dictionary<string, double> TollTaxPct { get; set; } = new();

    // ── Vehicle service-due prediction (v1.10.3) ──
    /// <summary>A vehicle is flagged "service due" once within ANY of these of its next planned service.</summary>
    public double ServiceWarnDistance { get; set; } = 500;
    public double ServiceWarnHours { get; set; } = 25;
    public int ServiceWarnDays { get; set; } = 7;

    /// <summary>Anchor/fallback for first-OT math before the driver's shift roster is decided.</summary>
    public double DriverDayHours { get; set; } = 8;

    /// <summary>Starter unit catalogue — extend freely.</summary>
    public static List<TransportUnit> DefaultUnits() => new()
    {
        new() { Name = "kg", Kind = "Weight", Factor = 1 },
        new() { Name = "g", Kind = "Weight", Factor = 0.001 },
        new() { Name = "Quintal", Kind = "Weight", Factor = 100 },
        new() { Name = "MT", Kind = "Weight", Factor = 1000 },
        new() { Name = "Tonne", Kind = "Weight", Factor = 1000 },
        new() { Name = "Ton", Kind = "Weight", Factor = 1000 },
        new() { Name = "lb", Kind = "Weight", Factor = 0.45359237 },
        new() { Name = "m3", Kind = "Volume", Factor = 1 },
        new() { Name = "CFT", Kind = "Volume", Factor = 0.0283168466 },
        new() { Name = "Brass", Kind = "Volume", Factor = 2.83168466 },
        new() { Name = "Litre", Kind = "Volume", Factor = 0.001 },
        new() { Name = "KL", Kind = "Volume", Factor = 1 },
        new() { Name = "Gallon", Kind = "Volume", Factor = 0.003785411784 },
    };

    public TransportExpenseCategoryDef? FindCategory(string? key)
    {
        // The key is compared only after the same normalisation Normalize() applies to stored
        // keys, so both sides match in form.
        var k = TransportExpenseCategory.Normalize(key);
        return ExpenseCategories.FirstOrDefault(c => c.Key.Equals(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An unknown key shows its normalised form instead of a name.
    /// </summary>
    public string CategoryName(string? key) => FindCategory(key)?.Name ?? TransportExpenseCategory.Normalize(key);
    public bool TracksLitres(string? key) => FindCategory(key)?.TracksLitres ?? false;

    /// <summary>Guarded key derivation — never collides with internal keys like Diesel.</summary>
    public string NewCategoryKey(string name)
    {
        // Only letters and digits are kept. A name with none of them becomes "Category".
        var k = new string((name ?? "").Where(char.IsLetterOrDigit).ToArray());
        if (k.Length == 0) k = "Category";
        // The 18-character cut happens before the counter is added, so a suffixed key can be
        // longer than 18.
        if (k.Length > 18) k = k[..18];
        var candidate = k;
        var n = 2;
        // "Diesel" stays reserved even when no category uses it. A clash appends a counter from 2:
        // "Road Tax!" gives "RoadTax", then "RoadTax2", "RoadTax3".
        while (FindCategory(candidate) != null || candidate.Equals("Diesel", StringComparison.OrdinalIgnoreCase))
        {
            candidate = k + n;
            n++;
        }
        return candidate;
    }

    /// <summary>Unit by name (case-insensitive); null for a blank or unknown name.</summary>
    public TransportUnit? FindUnit(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : Units.FirstOrDefault(u => u.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Canonical kg → the chosen display weight unit (kg when it doesn't resolve to a weight).</summary>
    public double WeightOut(double kg)
    {
        var u = FindUnit(WeightUnit);
        // Display is base divided by factor: 2500 kg with WeightUnit "MT" (factor 1000) shows 2.5.
        return u == null || u.Kind != "Weight" ? kg : kg / u.Factor;
    }

    /// <summary>Canonical m3 → the chosen display volume unit (m3 when it doesn't resolve to a volume).</summary>
    public double VolumeOut(double m3)
    {
        var u = FindUnit(VolumeUnit);
        // With VolumeUnit "Brass" (factor 2.83168466), 5.66336932 m3 shows 2.
        return u == null || u.Kind != "Volume" ? m3 : m3 / u.Factor;
    }

    public string BasisLabel(string basis, string unit) => TransportBasis.Label(basis, unit, DistanceUnit);
    public string BasisUnit(string basis, string unit) => TransportBasis.UnitOf(basis, unit, DistanceUnit);

    /// <summary>Fill missing built-ins into EXISTING lists (every time — lists/settings only, never data; G5.2).</summary>
    public void Normalize()
    {
        // JSON can set these to null. The later steps enumerate them without further checks.
        Units ??= new();
        CategoryLedgers ??= new();
        DeliveredLocations ??= new();
        // Unit master: name-unique — the first unit of each name is kept.
        Units = Units.Where(u => !string.IsNullOrWhiteSpace(u.Name))
                     .GroupBy(u => u.Name.Trim(), StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        foreach (var u in Units)
        {
            u.Name = u.Name.Trim();
            // An unrecognised kind becomes "Count", which neither WeightUnit nor VolumeUnit can
            // resolve to.
            u.Kind = TransportUnitKind.All.FirstOrDefault(k => k.Equals(u.Kind, StringComparison.OrdinalIgnoreCase)) ?? "Count";
            // A factor of zero or less becomes 1, so WeightOut and VolumeOut never divide by zero
            // or flip the sign.
            if (u.Factor <= 0) u.Factor = 1;
        }
        // This runs on every load, not once: a unit list left empty after cleaning always returns
        // to the starter catalogue.
        if (Units.Count == 0) Units = DefaultUnits();

        // Expense categories: ensure the built-ins exist, backfill any CPO ledger pinned under
        // CategoryLedgers, and keep the old Diesel stock key identity as Fuel.
        ExpenseCategories ??= new();
        var cats = new List<TransportExpenseCategoryDef>();
        // An entry is kept only when Key has text, or Name has text when Key is null.
        foreach (var c in ExpenseCategories.Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Key ?? c.Name)))
        {
            c.Key = TransportExpenseCategory.Normalize(string.IsNullOrWhiteSpace(c.Key) ? c.Name : c.Key);
            c.Name = string.IsNullOrWhiteSpace(c.Name) ? c.Key : c.Name.Trim();
            // Keeps the old Diesel identity showing as Fuel when the key is already Fuel.
            if (c.Key == "Fuel" && string.Equals(c.Name, "Diesel", StringComparison.OrdinalIgnoreCase)) c.Name = "Fuel";
            c.LedgerId = (c.LedgerId ?? "").Trim();
            c.BuiltIn = TransportExpenseCategory.BuiltIn.Contains(c.Key);
            // The first category seen for a key, ignoring case, is kept and later duplicates are
            // dropped.
            if (!cats.Any(x => x.Key.Equals(c.Key, StringComparison.OrdinalIgnoreCase))) cats.Add(c);
        }
        foreach (var c in TransportExpenseCategory.Defaults())
            if (!cats.Any(x => x.Key == c.Key)) cats.Add(c);
        foreach (var (k, ledgerId) in CategoryLedgers)
        {
            var cat = cats.FirstOrDefault(x => x.Key == TransportExpenseCategory.Normalize(k));
            // The backfill fills only a category that has no ledger yet; a ledger already set on
            // the category wins over the map.
            if (cat != null && cat.LedgerId is "" && !string.IsNullOrWhiteSpace(ledgerId))
                cat.LedgerId = ledgerId;
        }
        // Pinned ledgers now live on each category's LedgerId, so the map is emptied on every
        // Normalize and the backfill runs only once per stored entry.
        CategoryLedgers = new();
        ExpenseCategories = cats;

        // List-driven dimensions: normalize and SEED the defaults once (G5.2 — a later-version
        // example list is seeded and shown, never stored as a tenant decision).
        VehicleTypes = (VehicleTypes ?? new()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The flag makes seeding happen once. A tenant who later empties the list keeps it empty.
        if (!VehicleTypesSeeded && VehicleTypes.Count == 0) VehicleTypes = DefaultVehicleTypes.ToList();
        // The flag is set even when seeding was skipped because the list already had entries.
        VehicleTypesSeeded = true;
        PermitTypes = (PermitTypes ?? new()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Same seed-once rule as vehicle types.
        if (!PermitTypesSeeded && PermitTypes.Count == 0) PermitTypes = DefaultPermitTypes.ToList();
        PermitTypesSeeded = true;
        Quarries = (Quarries ?? new()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // DistanceUnit is only trimmed or defaulted. It is not checked against the unit list.
        DistanceUnit = string.IsNullOrWhiteSpace(DistanceUnit) ? "KM" : DistanceUnit.Trim();
        // Each chosen unit MUST resolve to a unit of its OWN kind — a name alone can mislead
        // (e.g. a leftover material "Brass" must not masquerade as the Volume unit).
        var _w = FindUnit(WeightUnit);
        // When nothing resolves, this falls back to the first Weight unit in list order, or "kg"
        // even if no such unit exists. In that case WeightOut passes kilograms through unchanged.
        if (_w == null || _w.Kind != "Weight")
            WeightUnit = Units.FirstOrDefault(u => u.Kind == "Weight")?.Name ?? "kg";
        var _v = FindUnit(VolumeUnit);
        // Same rule for volume. The fallback is the first Volume unit, or "m3".
        if (_v == null || _v.Kind != "Volume")
            VolumeUnit = Units.FirstOrDefault(u => u.Kind == "Volume")?.Name ?? "m3";
        // TransportBasis decides the valid bases. Whatever it returns becomes the stored default.
        DefaultBasis = TransportBasis.Normalize(DefaultBasis);
        OwnerTds ??= new();
        Weighbridge ??= new();
        // De-hardcoded material densities: normalize, drop junk (G5.2 — settings only; no book
        // postings, GST, e-way or portal files depend on these values).
        Densities = new Dictionary<string, double>(
            (Densities ?? new()).Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && kv.Value > 0)
            .GroupBy(kv => kv.Key.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Value),
            StringComparer.OrdinalIgnoreCase);
        // Same keep rule as expense categories: Key has text, or Name has text when Key is null.
        ChargeTypes = (ChargeTypes ?? new()).Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Key ?? c.Name)).ToList();
        foreach (var c in ChargeTypes)
        {
            // A missing key is derived from the name's letters and digits, so "Night halt" gives
            // "Nighthalt".
            c.Key = string.IsNullOrWhiteSpace(c.Key) ? new string(c.Name.Where(char.IsLetterOrDigit).ToArray()) : c.Key.Trim();
            c.Name = string.IsNullOrWhiteSpace(c.Name) ? c.Key : c.Name.Trim();
            c.Kind = ChargeKind.All.FirstOrDefault(k => k.Equals(c.Kind, StringComparison.OrdinalIgnoreCase)) ?? "Flat";
            c.Rate = Math.Max(0, c.Rate);
            c.FreeHours = Math.Max(0, c.FreeHours);
            // The owner share is held to 0–100 %. Rate and free hours are only floored at zero.
            c.OwnerSharePct = Math.Clamp(c.OwnerSharePct, 0, 100);
        }
        // Duplicates are removed after keys are derived, so a derived key that matches an explicit
        // one loses to whichever comes first.
        ChargeTypes = ChargeTypes.GroupBy(c => c.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        // Same seed-once rule. Defaults come from TransportChargeTypeDef.Defaults().
        if (!ChargeTypesSeeded && ChargeTypes.Count == 0) ChargeTypes = TransportChargeTypeDef.Defaults();
        ChargeTypesSeeded = true;
        DocumentTypes = (DocumentTypes ?? new()).Where(t => t is not null && !string.IsNullOrWhiteSpace(t.Key ?? t.Name)).ToList();
        foreach (var t in DocumentTypes)
        {
            // Same key derivation as for charge types.
            t.Key = string.IsNullOrWhiteSpace(t.Key) ? new string(t.Name.Where(char.IsLetterOrDigit).ToArray()) : t.Key.Trim();
            t.Name = string.IsNullOrWhiteSpace(t.Name) ? t.Key : t.Name.Trim();
            // A reminder lead outside 1–365 days resets to 30.
            if (t.RemindDays <= 0 || t.RemindDays > 365) t.RemindDays = 30;
        }
        DocumentTypes = DocumentTypes.GroupBy(t => t.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        if (!DocumentTypesSeeded && DocumentTypes.Count == 0)
            DocumentTypes = PelbeVanTransportDocs.DefaultTypes(Models.Sealed.PelbevanPref._govRules?.TaxCountry ?? "");
        DocumentTypesSeeded = true;
        // Entries sharing a start date collapse to the last one in stored order, and the result is
        // sorted by start so GstModeOn sees one mode per date. Dates are cut to midnight first, so
        // two entries on the same day at different times also collapse.
        GstModes = (GstModes ?? new()).Where(m => m != null).Select(m => { m.Mode = GtaMode.Normalize(m.Mode); m.From = m.From.Date; return m; })
            .GroupBy(m => m.From).Select(g => g.Last()).OrderBy(m => m.From).ToList();
    }
}
