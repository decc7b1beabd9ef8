using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>POST v1/images/upload: a Base64 (or data URL) image of a product, combo or combo category.</summary>
    public class EvdavexImageUploadRequest
    {
        [JsonProperty("image")] public string Image { get; set; } = "";
        [JsonProperty("type")] public string Type { get; set; } = "product";
    }

    /// <summary>Where Evdavex saved the uploaded image.</summary>
    public class EvdavexImageUploadData
    {
        [JsonProperty("path")] public string Path { get; set; } = "";
        [JsonProperty("full_url")] public string FullUrl { get; set; } = "";
    }
}
