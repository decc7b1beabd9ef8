using System;
using ZendeRix.Models;

namespace ZendeRix.Helper;

/// <summary>The retail price of an item row as the order screens (PWA menu) show it.</summary>
public static class PosOrderPricingHelper
{
    /// <summary>
    /// BasePrice: the selling price less the item's discount percent, in the same form as stored
    /// (tax included or not). OriginalBasePrice: the selling price before discount. DisplayPrice: the
    /// discounted price with tax, rounded to 2 places.
    /// </summary>
    public sealed record RetailRowPrice(double BasePrice, double OriginalBasePrice, double DisplayPrice, double DiscountPercent);

    /// <summary>
    /// The price of item <paramref name="uid"/> from its selling price, VAT percent, whether the price
    /// includes the VAT and its discount percent (clamped to 0..100).
    /// </summary>
    public static RetailRowPrice ResolveRetailRowPrice(string uid, double sellingPrice, double vat, bool vatInclusive, double discountPercent)
    {
        double disc = Math.Clamp(discountPercent, 0, 100);
        double original = Math.Max(0, sellingPrice);
        double basePrice = Math.Round(original * (1 - disc / 100.0), 4);
        double display = vatInclusive || vat <= 0 ? basePrice : basePrice * (1 + vat / 100.0);
        return new RetailRowPrice(basePrice, original, Math.Round(display, 2), disc);
    }
}

/// <summary>Which dine-in order types a table can be given.</summary>
public static class TableOrderTypeSelection
{
    /// <summary>
    /// A dine-in order type is offered on a table ("floor:table") while the POS rules have it enabled
    /// and its table scope takes that table.
    /// </summary>
    public static bool IsSelectableForDineIn(string tableKey, string orderTypeKey)
    {
        var pos = PelbevanPref._orgRules?.POS;
        if (pos == null) return true;
        if (!pos.IsOrderTypeEnabled(orderTypeKey)) return false;
        var parts = (tableKey ?? "").Split(':', 2);
        return parts.Length < 2 || pos.OrderTypeAllowsTable(orderTypeKey, parts[0], parts[1]);
    }
}
