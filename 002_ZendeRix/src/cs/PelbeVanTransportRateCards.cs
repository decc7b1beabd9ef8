namespace ZendeRix.cs;

/// <summary>
/// The contract rate: what a customer is charged for a trip on a given route, in the freight basis (per trip, per tonne,
/// per cubic metre, per trip-hour) — and it can carry its own set of charges that replace the defaults when it applies.
/// </summary>
public sealed class TransportRateCard
{
    public long Id { get; set; }
    /// <summary>The customer whose rate this is.</summary>
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Site { get; set; } = "";
    public string FromPlace { get; set; } = "";
    public string ToPlace { get; set; } = "";
    public string VehicleType { get; set; } = "";
    public string Material { get; set; } = "";
    /// <summary>Freight basis the rate is quoted on — <c>Trip</c>, <c>PerQty</c>, <c>PerVolume</c> or <c>PerHour</c>.</summary>
    public string Basis { get; set; } = "Trip";
    /// <summary>The basis's own unit where it has one (<c>PerQty</c>).</summary>
    public string Unit { get; set; } = "";
    public double Rate { get; set; }
    /// <summary>A floor below which the trip is still billed on its minimum quantity/hours (per the basis).</summary>
    public double MinQty { get; set; }
    public double MinAmount { get; set; }
    /// <summary>
    /// A new card starts valid from today with no end date.
    /// </summary>
    public DateTime ValidFrom { get; set; } = DateTime.Today;
    public DateTime? ValidTo { get; set; }
    public string Notes { get; set; } = "";
    public bool Active { get; set; } = true;
    /// <summary>The charges this contract bills, overriding the defaults (one per charge type whose <see cref="TransportChargeTypeDef.Key"/> matches).</summary>
    public List<TransportChargeOverride> Charges { get; set; } = new();

    /// <summary>Summary of the contract's own charges ("Own charges: ..." with the charge types' names), or "" when there are none.</summary>
    public string ChargesText(TransportSettings s) => Charges.Count == 0 ? "" :
        "Own charges: " + string.Join(" · ", Charges.Select(o =>
        {
            // Charge types are matched by key, ignoring case. An unknown key shows the raw key as
            // its label and is formatted as a plain amount.
            var def = s.ChargeTypes.FirstOrDefault(c => string.Equals(c.Key, o.Key, StringComparison.OrdinalIgnoreCase));
            var label = def?.Name ?? o.Key;
            var where = def?.Kind == "Actual" ? "at actuals"
                : def?.Kind == "PercentOfFreight" ? $"{o.Rate:0.##}%"
                : $"{o.Rate:#,0.##}";
            // Free hours are shown only for PerHour charges, and the owner share only when it is
            // above 0.
            return label + " " + where + (def?.Kind == "PerHour" && o.FreeHours > 0 ? $" after {o.FreeHours:0.##} h" : "")
                + (o.OwnerSharePct > 0 ? $", owner {o.OwnerSharePct:0.##}%" : "");
        }));

    public string RateLine { get; set; } = "";
    public string ChargesLine { get; set; } = "";
    /// <summary>How many of <see cref="Site"/>..<see cref="Material"/> are set.</summary>
    public int Specificity => new[] { Site, FromPlace, ToPlace, VehicleType, Material }.Count(x => !string.IsNullOrWhiteSpace(x));
    /// <summary>
    /// A missing route end shows as "any", so FromPlace "A" with no ToPlace gives "A → any". With
    /// nothing set, the text is "Any trip".
    /// </summary>
    public string ScopeText => new[]
    {
        Site.Length > 0 ? "site " + Site : "",
        FromPlace.Length > 0 || ToPlace.Length > 0 ? (FromPlace.Length > 0 ? FromPlace : "any") + " → " + (ToPlace.Length > 0 ? ToPlace : "any") : "",
        VehicleType, Material,
    }.Where(x => x.Length > 0).DefaultIfEmpty("Any trip").Aggregate((a, b) => a + " · " + b);
    public string ValidityText => $"from {ValidFrom:dd-MM-yyyy}" + (ValidTo is { } t ? $" to {t:dd-MM-yyyy}" : "");
    /// <summary>
    /// An empty string is returned unchanged, since it has no first character to lower.
    /// </summary>
    private static string LowerFirst(string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];
    /// <summary>
    /// The minimum quantity and minimum fare are added only when above 0.
    /// </summary>
    public string RateText(TransportSettings s) => $"{Rate:#,0.##} {LowerFirst(s.BasisLabel(Basis, Unit))}"
        + (MinQty > 0 ? $" · min {MinQty:0.##} {s.BasisUnit(Basis, Unit)}" : "")
        + (MinAmount > 0 ? $" · min fare {MinAmount:#,0.##}" : "");
}

/// <summary>One charge on a contract overriding the default for the same charge type.</summary>
public sealed class TransportChargeOverride
{
    public string Key { get; set; } = "";
    public double Rate { get; set; }
    public double FreeHours { get; set; }
    public double OwnerSharePct { get; set; }
}
