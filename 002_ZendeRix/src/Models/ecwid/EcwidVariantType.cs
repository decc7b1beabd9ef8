namespace ZendeRix.Models.ecwid
{
    /// <summary>One variant value of an item (Type "Size", Name "M"), grouped by Type into an Ecwid option.</summary>
    public class EcwidVariantType
    {
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
