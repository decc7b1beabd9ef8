/*
 * Holds one production row of a search result: its ids, batch, dates, quantity, expense, cost,
 * VName/VCode/VIdx fields and ingredient items. ProductNameDisplay builds the name shown for the
 * row.
 */
using ZendeRix.Models;

namespace ZendeRix.VM.Stock; 

public class ProductionSearchMain
{
    public string ProductionId { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public string ProductionName { get; set; } = string.Empty;
    public string BatchNo { get; set; } = string.Empty;
    public DateTime ProductionDate { get; set; } = DateTime.MinValue;
    public double Quantity { get; set; }
    public double Expense { get; set; }
    public double Cost { get; set; }
    public string idx { get; set; }
    public DateTime? MfgDate { get; set; }
    public DateTime? ExpDate { get; set; }
    public string VName { get; set; } = string.Empty;
    public string VCode { get; set; } = string.Empty;
    public int VIdx { get; set; }
    public List<PreProductionModel> IngredientItems { get; set; } = [];
    public string ProductNameDisplay {
        get {
            // VName and VCode are appended only when VIdx is nonzero and VName is not blank, e.g.
            // "Soap Red : R1". Otherwise only ProductionName is shown.
            return VIdx != 0 && !string.IsNullOrWhiteSpace(VName) ? $"{ProductionName} {VName} : {VCode}" : ProductionName;
        }
    }
}
