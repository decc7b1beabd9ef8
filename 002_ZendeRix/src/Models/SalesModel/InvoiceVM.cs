namespace ZendeRix.Models.SalesModel;

/// <summary>
/// Working state a bill's screen keeps beside the bill: the copy of the bill a split or
/// pay-later flow works on (tempMainData), and the notice that the dispatch locations changed.
/// </summary>
public class InvoiceVM
{
    /// <summary>A copy of the bill the split / pay-later flows fill and save separately.</summary>
    public InvoiceMainDatas tempMainData { get; set; } = new();

    /// <summary>Raised after the dispatch locations were edited, so the bill's view reloads them.</summary>
    public event Action? DispatchLocationsChanged;

    public void OnDispatchLocationsChanged() => DispatchLocationsChanged?.Invoke();
}
