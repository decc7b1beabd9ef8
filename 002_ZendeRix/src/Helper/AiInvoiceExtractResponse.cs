using Newtonsoft.Json.Linq;

namespace ZendeRix.Helper;

/// <summary>
/// The answer of the invoice/extract web service (PelbeVanWebHelper.InvoiceExtractAsync): whether it
/// worked, its message, error details, and the invoice it read from the document as the service sends it.
/// </summary>
public class AiInvoiceExtractResponse
{
    public bool success { get; set; }
    public string message { get; set; } = "";
    public string details { get; set; } = "";
    public JToken data { get; set; }
}
