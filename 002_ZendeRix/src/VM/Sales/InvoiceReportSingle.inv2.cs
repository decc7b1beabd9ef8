namespace ZendeRix.VM.Sales;

public partial class InvoiceReportSingle
{
    private InvoiceDeliveryStatus? _delivery;

    /// <summary>The invoice's delivery position, loaded when its card is opened (LoadAsync).</summary>
    [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public InvoiceDeliveryStatus Delivery => _delivery ??= new InvoiceDeliveryStatus(this);
}
