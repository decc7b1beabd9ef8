namespace ZendeRix.cs
{
    /// <summary>
    /// A child code of an item (`codeadv`) as the online store push reads it: its name, price and
    /// quantity, each as text (NULL reads as "").
    /// </summary>
    public sealed class CodeadvRow
    {
        public string Name { get; set; } = "";
        public string Price { get; set; } = "";
        public string Qty { get; set; } = "";
    }
}
