using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

/// <summary>
/// Represents a product in stock.
/// Maps to the <c>stock</c> table.
/// </summary>
[Table("stock")]
public sealed class Stock
{
    /// <summary>Gets the unique product identifier.</summary>
    [Column("uid")]
    public string Uid { get; init; }

    /// <summary>Gets the product name.</summary>
    [Column("Name")]
    public string Name { get; init; }

    /// <summary>Gets the product brand.</summary>
    [Column("Brand")]
    public string? Brand { get; init; }

    /// <summary>Gets the company.</summary>
    [Column("company")]
    public string? Company { get; init; }

    /// <summary>Gets the product category.</summary>
    [Column("Category")]
    public string? Category { get; init; }

    /// <summary>Gets the purchase price per unit.</summary>
    [Column("BuyingPrice")]
    public string? BuyingPrice { get; init; }

    /// <summary>Gets the selling price per unit.</summary>
    [Column("SellingPrice")]
    public string? SellingPrice { get; init; }

    /// <summary>Gets the carton buying price.</summary>
    [Column("BuyingPriceCtn")]
    public string? BuyingPriceCtn { get; init; }

    /// <summary>Gets the carton selling price.</summary>
    [Column("SellingPriceCtn")]
    public string? SellingPriceCtn { get; init; }

    /// <summary>Gets the maximum retail price.</summary>
    [Column("MRP")]
    public string? MRP { get; init; }

    /// <summary>Gets the VAT of this product.</summary>
    [Column("VAT")]
    public string? VAT { get; init; }

    /// <summary>Gets the supplier.</summary>
    [Column("Supplier")]
    public string? Supplier { get; init; }

    /// <summary>Gets the initial quantity.</summary>
    [Column("iQty")]
    public double? IQty { get; init; }

    /// <summary>Gets the sold quantity.</summary>
    [Column("sQty")]
    public double? SQty { get; init; }

    /// <summary>Gets the remaining stock quantity.</summary>
    [Column("Stock")]
    public double? StockVal { get; init; }
}
