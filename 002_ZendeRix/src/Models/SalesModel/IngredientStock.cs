namespace ZendeRix.Models.SalesModel;

/// <summary>
/// One ingredient a sold line uses up (moredetails.InStock of a sales line): the ingredient item,
/// how much of it one sold unit takes, and the stock it is taken from (its own location and
/// variant when set, else the line's). The same keys the stock queries read with JSON_TABLE.
/// </summary>
public class IngredientStock
{
    public string ingredient_id { get; set; } = "";
    public double ingredient_qty { get; set; }
    /// <summary>The ingredient's cost per unit when the line was sold.</summary>
    public double Cost { get; set; }
    public string LocationId { get; set; } = "";
    public int VIdx { get; set; }
    public string VCode { get; set; } = "";
    public string VName { get; set; } = "";
    /// <summary>The stock variant id written with the entry; wins over VIdx when set.</summary>
    public string StockVariantId { get; set; } = "";
}
