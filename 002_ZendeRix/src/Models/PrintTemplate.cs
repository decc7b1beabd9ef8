namespace ZendeRix.Models
{
    /// <summary>A print template file offered for choice: its path, the name shown, and when it was last changed.</summary>
    public partial class PrintTemplate
    {
        public string path { get; set; } = "";
        public string fileName { get; set; } = "";
        public string modified { get; set; } = "";

        public override string ToString() => fileName ?? "";
    }
}
