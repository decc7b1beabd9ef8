using Newtonsoft.Json;

namespace ZendeRix.Models.ecwid
{
    /// <summary>
    /// Body of an Ecwid product image upload by URL (cs/PelbeVanOnlineItemHelper.OnlineimageUpload):
    /// the picture's address, its size in pixels and its alt text.
    /// </summary>
    public class imageUploadPara
    {
        public string url { get; set; } = "";
        public int width { get; set; }
        public int height { get; set; }
        public AltText alt { get; set; } = new AltText();

        public class AltText
        {
            public string main { get; set; } = "";
        }
    }
}
