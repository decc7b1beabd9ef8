/*
 * Holds one stored bill line as plain strings, one property per column, with no parsing or checks
 * of its own; each property starts as an empty string, so a column that is never set reads as ""
 * rather than null.
 */
namespace ZendeRix.Models.SalesModel;

/// <summary>
/// One stored line of a bill (sales_items, orders, estimate ...) read as text, column by column
/// of the same name, for the loads and conversions that rebuild a bill from its rows.
/// </summary>
public class InvoiceItemRow
{
    public string Agent { get; set; } = "";
    public string AgentId { get; set; } = "";
    public string Alias { get; set; } = "";
    public string BillStatus { get; set; } = "";
    /// <summary>
    /// Bundle and the other numeric columns, such as Cess, Disc, Price, Qty and Mrp, stay text
    /// here; whoever builds a line from the row must parse them, and "" does not parse as a number.
    /// </summary>
    public string Bundle { get; set; } = "";
    public string Card { get; set; } = "";
    public string Cardpayment { get; set; } = "";
    public string Cashier { get; set; } = "";
    public string Ccc { get; set; } = "";
    public string Cess { get; set; } = "";
    public string Code { get; set; } = "";
    public string CosName { get; set; } = "";
    public string Cosid { get; set; } = "";
    public string CusProfit { get; set; } = "";
    public string Cusgst { get; set; } = "";
    public string Cusother { get; set; } = "";
    public string Cusstate { get; set; } = "";
    /// <summary>
    /// Date and Dated are separate columns, both kept as stored; the row applies no date format.
    /// </summary>
    public string Date { get; set; } = "";
    public string Dated { get; set; } = "";
    public string Disc { get; set; } = "";
    public string GTotal { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string InvoiceNo1 { get; set; } = "";
    public string Invoicetype { get; set; } = "";
    public string Invvid { get; set; } = "";
    public string Item { get; set; } = "";
    public string ItemID { get; set; } = "";
    public string Itemname { get; set; } = "";
    /// <summary>
    /// Holds the moredetails column as unparsed text; nothing in the row reads it.
    /// </summary>
    public string Moredetails { get; set; } = "";
    public string Mrp { get; set; } = "";
    public string Oldcredit { get; set; } = "";
    public string Payment { get; set; } = "";
    public string Price { get; set; } = "";
    public string Qty { get; set; } = "";
    public string Qtyin { get; set; } = "";
    public string Ref { get; set; } = "";
    public string Refinvoice { get; set; } = "";
    public string RetunAmt { get; set; } = "";
    public string Time { get; set; } = "";
    public string Tx { get; set; } = "";
    public string Vat { get; set; } = "";
    public string Wholesale { get; set; } = "";
}
