using Newtonsoft.Json;

namespace ZendeRix.cs
{
    /// <summary>
    /// One entry of the tool catalogue: a zip that unzips into a folder under the program's
    /// folder. ToolCatalogService fills ResolvedTargetPath and Installed when it reads the catalogue.
    /// </summary>
    public class PelbevanTool
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("version")] public string? Version { get; set; }
        [JsonProperty("description")] public string? Description { get; set; }
        /// <summary>Where the zip is downloaded from (http(s) address or a file path).</summary>
        [JsonProperty("url")] public string? DownloadUrl { get; set; }
        /// <summary>Size of the zip in bytes; 0 when the catalogue does not say.</summary>
        [JsonProperty("size")] public double FileSize { get; set; }
        /// <summary>Folder, relative to the program's folder, the zip unzips into; empty means tools\&lt;Name&gt;.</summary>
        [JsonProperty("target")] public string? TargetPath { get; set; }

        /// <summary>Absolute folder the tool unzips into.</summary>
        [JsonIgnore] public string ResolvedTargetPath { get; set; } = "";
        /// <summary>The target folder exists and holds files.</summary>
        [JsonIgnore] public bool Installed { get; set; }
    }
}
