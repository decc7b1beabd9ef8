namespace ZendeRix.Models
{
    /// <summary>
    /// The reply of the program's own web service (ZendeRixHelper.RestPost/RestGet/RestPostUrl):
    /// whether the call worked, the messages to show, and the payload as JSON text that the caller
    /// deserialises into its own type.
    /// </summary>
    public class Responsex
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public string message2 { get; set; } = "";
        public string data { get; set; } = "";
    }
}
