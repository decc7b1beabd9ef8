namespace ZendeRix.Models
{
    /// <summary>One image found by the image search: its address, title and size in pixels.</summary>
    public class GoogleImageSingle
    {
        public string url { get; set; } = "";
        public string title { get; set; } = "";
        public int width { get; set; }
        public int height { get; set; }
    }
}
