/*
 * A flat row for one synced variant, holding its type, name, unit, code, price, two code flags and
 * a list of codes. Each [DefaultValue] attribute matches the property's initial value.
 */
using System.ComponentModel;

namespace ZendeRix.Models;

public class CentralSyncVariantRow
{
    [DefaultValue(0)] public int idx { get; set; }

    [DefaultValue("")] public string CentralSyncId { get; set; } = "";
    [DefaultValue("")] public string Type { get; set; } = "";
    [DefaultValue("")] public string Name { get; set; } = "";
    [DefaultValue("")] public string Unit { get; set; } = "";
    [DefaultValue("")] public string Code { get; set; } = "";

    [DefaultValue(0d)] public double Price { get; set; }

    [DefaultValue(false)] public bool SingleCode { get; set; }
    [DefaultValue(false)] public bool MultiCode { get; set; }

    /// <summary>
    /// Codes starts as an empty list rather than null, so callers can add to it without checking
    /// for null first.
    /// </summary>
    public List<string> Codes { get; set; } = new();
}
