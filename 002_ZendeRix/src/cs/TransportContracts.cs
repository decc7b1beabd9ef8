using System;
using System.Collections.Generic;

namespace ZendeRix.cs;

/// <summary>
/// A transport/logistics service as priced on a delivery note, with its tax basis.
/// </summary>
public sealed record TransportService(string Uid, string Name, double SellingPrice, double TaxPct, bool TaxInclusive, string Unit, bool Disabled);

/// <summary>
/// A priceable article (item or service) as seen by the transport invoice generator.
/// Service rows have no dimensions (all zero).
/// </summary>
public sealed class TransportItemFacts {
    public string Uid { get; init; } = "";
    public string Name { get; init; } = "";
    public double KgPerBase { get; init; }
    public double M3PerBase { get; init; }
    public string BaseUnit { get; init; } = "NOS";
    /// <summary>
    /// Keys match regardless of case; a dictionary supplied through init replaces this one and
    /// keeps only its own comparer.
    /// </summary>
    public Dictionary<string, double> UnitToBase { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public double SellingPrice { get; init; }
    public double TaxPct { get; init; }
    public bool PriceInclusive { get; init; }
    public bool NotSellable { get; init; }
    public string Porc { get; init; } = "";
    /// <summary>
    /// Case-sensitive exact match; the empty default and any other value count as non-service.
    /// </summary>
    public bool IsService => Porc is "service" or "OutsideService" or "Rental" or "Subscription" or "package";
    /// <summary>
    /// BaseUnit appears here only if it is also a key.
    /// </summary>
    public IEnumerable<string> Units => UnitToBase.Keys;
}
