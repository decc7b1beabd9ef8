namespace ZendeRix.Models.SalesModel;

/// <summary>
/// One choice of the multi-item picker: an item, child, batch or variant the scanned code stands
/// for, with what the bill line takes from it (unit quantity, price, variant code and index).
/// </summary>
public class MultiItemModel
{
    public string UID { get; set; } = "";
    /// <summary>"true" when the choice is a child item.</summary>
    public string IsChild { get; set; } = "";
    public string ChildID { get; set; } = "";
    public string Batchno { get; set; } = "";
    public string VName { get; set; } = "";
    public string VCode { get; set; } = "";
    public int VIdx { get; set; }
    public string InvId { get; set; } = "";
    public double qty { get; set; }
    public double Price { get; set; }
    public bool MultiCode { get; set; }
    public bool SingleCode { get; set; }

    public MultiItemModel ShallowCopy() => (MultiItemModel)MemberwiseClone();
}
