/*
 * Row shape for stock_available, holding quantities for a location, variant and batch, each set
 * once through an init-only property.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>stock_available</c> table.</summary>
[Table("stock_available")]
public sealed class StockAvailable
{
    [Column("uid")]
    public string Uid { get; init; }

    [Column("loc_id")]
    public string LocId { get; init; }

    [Column("variant_id")]
    public string VariantId { get; init; }

    [Column("batch_id")]
    public string BatchId { get; init; }

    /// <summary>
    /// All stock figures are nullable doubles stored independently. Nothing in this class derives
    /// StockActual or StockForecast from the in, out and hold values.
    /// </summary>
    [Column("stock_in")]
    public double? StockIn { get; init; }

    [Column("stock_out")]
    public double? StockOut { get; init; }

    [Column("stock_actual")]
    public double? StockActual { get; init; }

    [Column("stock_in_hold")]
    public double? StockInHold { get; init; }

    [Column("stock_out_hold")]
    public double? StockOutHold { get; init; }

    [Column("stock_forecast")]
    public double? StockForecast { get; init; }

    /// <summary>
    /// LastUpdated is a string, kept separate from the DateTime UpdatedAt.
    /// </summary>
    [Column("last_updated")]
    public string LastUpdated { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
