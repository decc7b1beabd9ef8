namespace ZendeRix.Models
{
    /// <summary>A named paper size in millimetres (print preview paper choices).</summary>
    public class PelbeVanPaperSize
    {
        public string PaperName { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }

        public override string ToString() => PaperName;
    }
}
