/*
 * Holds one line of a sales-by-item report as a mutable row: every property has a public setter,
 * so query code can fill it field by field, and string fields start empty rather than null.
 */
using ZendeRix.Models.SalesModel;
using System;

namespace ZendeRix.Models.Sealed;

/// <summary>
/// Flat row for "Sales Report (By Item)" queries.
/// </summary>
public sealed class SalesByItemRow
{
    public string ItemID { get; set; } = "";
    public string Item { get; set; } = "";
    public string PartNo { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public DateTime Date { get; set; }
    public DateTime Datef { get; set; }
    public double Qty { get; set; }
    public double Qtyf { get; set; }
    /// <summary>
    /// Kept as text, unlike the numeric Qty and Qtyf beside it.
    /// </summary>
    public string Qtyin { get; set; } = "";
    public double Bundle { get; set; }
    public double Price { get; set; }
    public double Wholesale { get; set; }
    public double Vat { get; set; }
    public double GTotal { get; set; }
    public double Total { get; set; }
    public string Cosid { get; set; } = "";
    public string AgentId { get; set; } = "";
    public string Biller { get; set; } = "";
    public double Disc { get; set; }
    public string Code { get; set; } = "";
    public double TotalBuyingPrice { get; set; }
    public double TotalSellingPrice { get; set; }
    /// <summary>
    /// The only member allowed to stay null, so check it before reading nested sales details.
    /// </summary>
    public SalesMoreDetails? SalesMoredetails { get; set; }
}
