/*
 * Holds the fixed string vocabularies and small data models for trips, vehicles, charges, expenses
 * and crew. Normalize methods turn free text into one of the canonical constants and fall back to
 * a default, and Label methods build display text from that result. Charge definitions and expense
 * categories come with factory lists of defaults. Crew members move to and from JSON: Json writes
 * a bare array, while Of expects an object that holds that array under a Crew property.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.cs
{
    public static class TransportBasis
    {
        /// <summary>
        /// Each value built with nameof equals its own identifier text, so Distance is the string
        /// "Distance" and matches stored data word for word.
        /// </summary>
        public const string Trip = nameof(Trip), Distance = nameof(Distance), Load = nameof(Load), Hour = nameof(Hour), Quantity = nameof(Quantity);
        public static readonly string[] All = [Trip, Distance, Load, Hour, Quantity];
        /// <summary>
        /// Trims the input and maps KM or Mile to Distance and Ton to Quantity, then matches All
        /// without regard to case. Null, blank and unknown text all fall back to Trip; for example
        /// " load " gives Load and "Litre" gives Trip.
        /// </summary>
        public static string Normalize(string? b)
        {
            var s = (b ?? "").Trim();
            if (s.Equals("KM", StringComparison.OrdinalIgnoreCase) || s.Equals("Mile", StringComparison.OrdinalIgnoreCase))
                return Distance;
            if (s.Equals("Ton", StringComparison.OrdinalIgnoreCase))
                return Quantity;
            return All.FirstOrDefault(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase)) ?? Trip;
        }
        /// <summary>
        /// Only Distance and Quantity take the caller's unit, with "KM" or "Qty" used when it is
        /// blank. Load returns the word Load, and every other basis returns Trip. For example,
        /// UnitOf("Ton", "MT", null) normalizes to Quantity and returns "MT".
        /// </summary>
        public static string UnitOf(string? basis, string? qtyUnit, string? distanceUnit) => Normalize(basis) switch
        {
            Distance => string.IsNullOrWhiteSpace(distanceUnit) ? "KM" : distanceUnit,
            Load     => Load,
            Hour     => "Hr",
            Quantity => string.IsNullOrWhiteSpace(qtyUnit) ? "Qty" : qtyUnit,
            _        => Trip,
        };
        /// <summary>
        /// Only Distance and Quantity reach the default arm, so their label is built from the unit:
        /// Label("km", null, null) normalizes to Distance, UnitOf supplies "KM", and the result is
        /// "Per KM".
        /// </summary>
        public static string Label(string? basis, string? qtyUnit, string? distanceUnit) => Normalize(basis) switch
        {
            Trip => "Per trip",
            Load => "Per load",
            Hour => "Per hour",
            _    => "Per " + UnitOf(basis, qtyUnit, distanceUnit),
        };
    }
    public static class TransportUnitKind
    {
        public const string Weight = nameof(Weight), Volume = nameof(Volume), Count = nameof(Count);
        public static readonly string[] All = [Weight, Volume, Count];
    }
    public sealed class TransportUnit
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = TransportUnitKind.Count;
        public double Factor { get; set; } = 1;
        /// <summary>
        /// The shallow copy is independent of the source because the fields are strings and a
        /// double.
        /// </summary>
        public TransportUnit Copy() => (TransportUnit)MemberwiseClone();
    }
    public static class TripStatus
    {
        public const string Open = nameof(Open), Completed = nameof(Completed), Cancelled = nameof(Cancelled);
        public static readonly string[] All = [Open, Completed, Cancelled];
    }
    public static class VehicleOwnership
    {
        public const string Own = nameof(Own), Hired = nameof(Hired);
        public static readonly string[] All = [Own, Hired];
    }
    public static class TripLineType
    {
        public const string Sell = nameof(Sell), Carry = nameof(Carry);
        public static readonly string[] All = [Sell, Carry];
    }
    public static class FreightMode
    {
        public const string Separate = nameof(Separate), Included = nameof(Included);
        public static readonly string[] All = [Separate, Included];
    }
    public static class GtaMode
    {

        public const string ServiceRate = "Service";
        public const string Rcm5 = "RCM5", Fcm5 = "FCM5", Fcm18 = "FCM18";
        public static readonly string[] All = [ServiceRate, Rcm5, Fcm5, Fcm18];
        /// <summary>
        /// The match trims the input and ignores case, and it also tolerates null despite the
        /// parameter type. Unknown text falls back to ServiceRate, whose value is "Service".
        /// </summary>
        public static string Normalize(string m)
            => All.FirstOrDefault(x => x.Equals((m ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
               ?? ServiceRate;
        public static string Label(string m) => Normalize(m) switch
        {
            Rcm5  => "GTA · reverse charge 5%",
            Fcm5  => "GTA · forward 5% (no ITC)",
            Fcm18 => "GTA · forward 18% (with ITC)",
            _     => "Service's own GST rate",
        };
    }
    public sealed class GtaModePeriod
    {
        /// <summary>
        /// The default is the date at the moment the object is constructed, not at the moment it is
        /// used.
        /// </summary>
        public DateTime From { get; set; } = DateTime.Today;
        public string Mode { get; set; } = GtaMode.ServiceRate;
    }
    public static class SiteRule
    {
        public const string Optional = nameof(Optional), ToComplete = nameof(ToComplete), ToSave = nameof(ToSave);
        public static readonly string[] All = [Optional, ToComplete, ToSave];
        /// <summary>
        /// The match is exact and case-sensitive. Null and unknown rules get the plain word
        /// "Optional" rather than a sentence.
        /// </summary>
        public static string Label(string? r) => r switch
        {
            ToComplete => "Required to complete a trip",
            ToSave     => "Required on every trip",
            _          => Optional,
        };
    }
    public static class ChargeKind
    {
        public const string Flat = nameof(Flat), PerHour = nameof(PerHour), PerDay = nameof(PerDay), PerStop = nameof(PerStop), Actual = nameof(Actual), PercentOfFreight = nameof(PercentOfFreight);
        public static readonly string[] All = [Flat, PerHour, PerDay, PerStop, Actual, PercentOfFreight];
        /// <summary>
        /// The match is exact and case-sensitive, so Flat, null and any unknown kind all display as
        /// "Flat".
        /// </summary>
        public static string Label(string? k) => k switch
        {
            PerHour          => "Per hour",
            PerDay           => "Per day",
            PerStop          => "Per stop",
            Actual           => "At actuals",
            PercentOfFreight => "% of freight",
            _                => Flat,
        };
        /// <summary>
        /// Flat, Actual, PercentOfFreight and unknown kinds have no unit and return an empty
        /// string.
        /// </summary>
        public static string Unit(string? k) => k switch
        {
            PerHour => "Hr",
            PerDay  => "Day",
            PerStop => "Stop",
            _       => "",
        };
    }

    public sealed class TransportChargeTypeDef
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = ChargeKind.Flat;
        public double Rate { get; set; }
        public double FreeHours { get; set; }
        public double OwnerSharePct { get; set; }
        public bool Hidden { get; set; }
        public bool PureAgent { get; set; }

        public override string ToString() => Name;

        /// <summary>
        /// A new list is built on every call, so a caller can edit the entries without touching
        /// anyone else's copy.
        /// </summary>
        public static List<TransportChargeTypeDef> Defaults() =>
        [
            new() { Key = "Detention", Name = "Detention", Kind = ChargeKind.PerHour, Rate = 300, FreeHours = 2, OwnerSharePct = 50 },
            new() { Key = "Loading",   Name = "Loading",   Kind = ChargeKind.Flat },
            new() { Key = "Unloading", Name = "Unloading", Kind = ChargeKind.Flat },
            new() { Key = "Toll",      Name = "Toll (at actuals)", Kind = ChargeKind.Actual, PureAgent = true },
            new() { Key = "Halting",   Name = "Halting / night halt", Kind = ChargeKind.PerDay, Rate = 1000, OwnerSharePct = 100 },
            new() { Key = "ExtraStop", Name = "Extra stop", Kind = ChargeKind.PerStop, Rate = 500 },
        ];
    }
    public static class TransportExpenseCategory
    {
        public const string Fuel = nameof(Fuel);
        public const string LegacyDiesel = "Diesel";
        public const string Maintenance = nameof(Maintenance), Repairs = nameof(Repairs), Toll = nameof(Toll), Parking = nameof(Parking), DriverBata = nameof(DriverBata), Other = nameof(Other);
        public static readonly string[] BuiltIn = { Fuel, Maintenance, Repairs, Toll, Parking, DriverBata, Other };
        /// <summary>
        /// The key is trimmed and the legacy "Diesel" (any case) becomes Fuel. Every other key is
        /// returned trimmed with its case kept, and null gives "".
        /// </summary>
        public static string Normalize(string? key) => string.Equals((key ?? "").Trim(), LegacyDiesel, StringComparison.OrdinalIgnoreCase) ? Fuel : (key ?? "").Trim();
        /// <summary>
        /// The switch runs on the normalized key with case-sensitive constant patterns, so "Diesel"
        /// gets Fuel's tuple while "fuel" falls to the default arm. The default arm names the
        /// ledger from the trimmed name, or from the raw key when the name is blank.
        /// </summary>
        public static (string Name, int DrawerId, int ExpenseLedgerId) DefaultLedger(string key, string name) => Normalize(key) switch
        {
            Fuel        => (Fuel, 16, 170),
            Maintenance => ("Vehicle Maintenance", 14, 151),
            Repairs     => ("Vehicle Repairs", 14, 151),
            Toll        => (Toll, 16, 170),
            Parking     => (Parking, 16, 170),
            DriverBata  => ("Driver Bata", 16, 170),
            Other       => ("Other Vehicle Expenses", 14, 123),
            _           => (string.IsNullOrWhiteSpace(name) ? key : name.Trim(), 16, 170),
        };
        /// <summary>
        /// Fuel is the only default category that tracks litres. Each call returns a fresh list.
        /// </summary>
        public static List<TransportExpenseCategoryDef> Defaults() =>
        [
            new() { Key = Fuel,        Name = Fuel,          TracksLitres = true, BuiltIn = true },
            new() { Key = Maintenance, Name = Maintenance,   BuiltIn = true },
            new() { Key = Repairs,     Name = Repairs,       BuiltIn = true },
            new() { Key = Toll,        Name = Toll,          BuiltIn = true },
            new() { Key = Parking,     Name = Parking,       BuiltIn = true },
            new() { Key = DriverBata,  Name = "Driver bata", BuiltIn = true },
            new() { Key = Other,       Name = Other,         BuiltIn = true },
        ];
    }
    public sealed class TransportExpenseCategoryDef
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string LedgerId { get; set; } = "";
        public bool TracksLitres { get; set; }
        public bool Hidden { get; set; }
        public bool BuiltIn { get; set; }

        public override string ToString() => Name;
    }
    public sealed class TransportCrewMember
    {
        public string StaffId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Role { get; set; } = "";
        public static readonly string[] Roles = ["Helper", "Cleaner", "Loader", "Co-driver", "Operator", "Conductor", "Supervisor"];
        public TransportCrewMember Copy() => (TransportCrewMember)MemberwiseClone();
        [Newtonsoft.Json.JsonIgnore]
        public bool IsStaff => StaffId.Length > 0 && !StaffId.StartsWith("AG:", StringComparison.Ordinal);
        public override string ToString() => Role.Length > 0 ? $"{Name} ({Role})" : Name;
        /// <summary>
        /// Members without a name are skipped, and the rest are joined through ToString, for
        /// example "A (Helper), B".
        /// </summary>
        public static string Text(IEnumerable<TransportCrewMember>? crew) =>
            string.Join(", ", (crew ?? []).Where(m => m.Name.Length > 0));
        /// <summary>
        /// A substring check skips parsing when "Crew" does not appear at all. Malformed JSON, or a
        /// missing or null Crew property, yields an empty list, so callers never see an exception.
        /// </summary>
        public static List<TransportCrewMember> Of(string? moredetails)
        {
            if (string.IsNullOrWhiteSpace(moredetails) || !moredetails.Contains("Crew", StringComparison.Ordinal))
                return [];
            try { return Newtonsoft.Json.Linq.JObject.Parse(moredetails)["Crew"]?.ToObject<List<TransportCrewMember>>() ?? []; }
            catch { return []; }
        }
        /// <summary>
        /// Fields are trimmed, and members without a name are dropped, as is the one whose StaffId
        /// equals driverId. Duplicates are merged by StaffId, or by upper-cased name when there is
        /// no id, and the first one is kept, so "ram" and "RAM" without ids collapse to one. Names
        /// are cut to 100 characters and roles to 40. If driverId is null, no member is dropped for
        /// being the driver.
        /// </summary>
        public static string Json(IEnumerable<TransportCrewMember>? crew, string? driverId = "") =>
            Newtonsoft.Json.JsonConvert.SerializeObject((crew ?? Enumerable.Empty<TransportCrewMember>())
                .Select(m => new TransportCrewMember { StaffId = (m.StaffId ?? "").Trim(), Name = (m.Name ?? "").Trim(), Role = (m.Role ?? "").Trim() })
                .Where(m => m.Name.Length > 0 && (m.StaffId.Length == 0 || m.StaffId != driverId))
                .GroupBy(m => m.StaffId.Length > 0 ? "id:" + m.StaffId : "n:" + m.Name.ToUpperInvariant()).Select(g => g.First())
                .Select(m => { m.Name = m.Name.Length > 100 ? m.Name.Substring(0, 100) : m.Name;
                               m.Role = m.Role.Length > 40 ? m.Role.Substring(0, 40) : m.Role; return m; }).ToList());
    }
    public sealed class TripCharge
    {
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = ChargeKind.Flat;
        /// <summary>
        /// Qty starts at 1, so a Flat charge needs only its Rate or Amount.
        /// </summary>
        public double Qty { get; set; } = 1;
        public double Rate { get; set; }
        public double Amount { get; set; }
        public double FreeHours { get; set; }
        public double OwnerSharePct { get; set; }
        public bool PureAgent { get; set; }
        public bool QtyTyped { get; set; }
        public string Notes { get; set; } = "";
        /// <summary>
        /// The share is rounded to two places with Math.Round's default to-even midpoint rule; for
        /// example, 1250 at 50% gives 625 and 100 at 33.333% gives 33.33.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public double OwnerShare => Math.Round(Amount * OwnerSharePct / 100.0, 2);
        [Newtonsoft.Json.JsonIgnore]
        public string Text => Kind switch
        {
            ChargeKind.Actual => $"{Name} · at actuals",
            ChargeKind.PercentOfFreight => $"{Name} · {Rate:0.##}% of freight",
            ChargeKind.Flat => Name,
            _ => $"{Name} · {Qty:0.##} {ChargeKind.Unit(Kind)} × {Rate:#,0.##}"
                 + (Kind == ChargeKind.PerHour && FreeHours > 0 ? $" (after {FreeHours:0.##} free)" : ""),
        };
    }
    public sealed class OwnerTdsProfile
    {
        /// <summary>
        /// Huf's stored value is upper-case "HUF", while the other kinds match their identifiers.
        /// </summary>
        public const string Individual = nameof(Individual), Huf = "HUF", Firm = nameof(Firm), Company = nameof(Company), Other = nameof(Other);
        public static readonly string[] Kinds = [Individual, Huf, Firm, Company, Other];
        public string Pan { get; set; } = "";
        public string Kind { get; set; } = Individual;
        public List<string> SmallTransporterYears { get; set; } = new();
        /// <summary>
        /// Pan is trimmed and upper-cased, then it must be five letters, four digits and one
        /// letter, so " abcde1234f " passes. A null or blank Pan gives false.
        /// </summary>
        public bool HasPan => System.Text.RegularExpressions.Regex.IsMatch((Pan ?? "").Trim().ToUpperInvariant(), "^[A-Z]{5}[0-9]{4}[A-Z]$");
    }
    /// <summary>
    /// As a positional record, two instances are equal when all their values are equal, and the
    /// exempt fields default to empty strings.
    /// </summary>
    public sealed record FreightGst(double TaxPct, bool ReverseCharge, string Label, string Declaration, string VatCategory = "", string ExemptCode = "", string ExemptReason = "")
    {
        /// <summary>
        /// The check is true only when VatCategory is exactly "O", so a lower-case "o" does not
        /// count.
        /// </summary>
        public bool OutOfScope => VatCategory == "O";
    }
}
