using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Newtonsoft.Json;

namespace ZendeRix.cs
{
    /// <summary>
    /// The tool catalogue: a JSON list of PelbevanTool entries kept as tools\catalogue.json under
    /// the program's folder. A refresh first copies it again from CatalogueUrl when that is set
    /// (an http(s) address or a file path). Installing downloads a tool's zip and unzips it into
    /// its folder under the program's folder.
    /// </summary>
    public static class ToolCatalogService
    {
        static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>Where the published catalogue is read from on a refresh; empty reads only the local copy.</summary>
        public static string CatalogueUrl { get; set; } = "";

        static string CataloguePath(string home) => Path.Combine(home, "tools", "catalogue.json");

        /// <summary>
        /// The catalogue's tools with their target folders and installed state; null when the
        /// catalogue could not be reached or read (an empty list is a readable, empty catalogue).
        /// </summary>
        public static async Task<List<PelbevanTool>?> GetToolsAsync(string home, bool refresh = false)
        {
            try
            {
                string path = CataloguePath(home);
                if (refresh && !string.IsNullOrWhiteSpace(CatalogueUrl))
                {
                    string json = await ReadTextAsync(CatalogueUrl.Trim());
                    // Parsed before it replaces the local copy, so a bad download keeps the last good one.
                    JsonConvert.DeserializeObject<List<PelbevanTool>>(json);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    await File.WriteAllTextAsync(path, json);
                }
                if (!File.Exists(path)) return null;
                var tools = JsonConvert.DeserializeObject<List<PelbevanTool>>(await File.ReadAllTextAsync(path)) ?? new List<PelbevanTool>();
                tools.RemoveAll(t => t == null || string.IsNullOrWhiteSpace(t.Name));
                // An entry whose folder would leave the program's folder is not offered.
                tools.RemoveAll(t => { try { TargetFolder(t, home); return false; } catch (InvalidDataException) { return true; } });
                foreach (var tool in tools)
                {
                    tool.ResolvedTargetPath = TargetFolder(tool, home);
                    tool.Installed = Directory.Exists(tool.ResolvedTargetPath)
                                     && Directory.EnumerateFileSystemEntries(tool.ResolvedTargetPath).Any();
                }
                return tools;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the tool's zip and unzips it over its folder. Progress goes 0 to 0.95 while
        /// downloading and reaches 1 once unzipped. Ok is false with the reason in Message when it fails.
        /// </summary>
        public static async Task<(bool Ok, string Message)> InstallAsync(PelbevanTool tool, string home, IProgress<double>? progress = null)
        {
            if (tool == null) return (false, "No tool chosen.");
            if (string.IsNullOrWhiteSpace(tool.DownloadUrl)) return (false, "The catalogue gives no download for " + tool.Name + ".");
            string target;
            try { target = TargetFolder(tool, home); }
            catch (InvalidDataException ex) { return (false, ex.Message); }

            string zip = Path.Combine(Path.GetTempPath(), "pelbevan_tool_" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                progress?.Report(0);
                string url = tool.DownloadUrl.Trim();
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                    if (!response.IsSuccessStatusCode)
                        return (false, "The download failed (" + (int)response.StatusCode + " " + response.ReasonPhrase + ").");
                    double total = response.Content.Headers.ContentLength ?? tool.FileSize;
                    await using var input = await response.Content.ReadAsStreamAsync();
                    await using var output = File.Create(zip);
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        done += read;
                        if (total > 0) progress?.Report(Math.Min(0.95, done / total * 0.95));
                    }
                }
                else
                {
                    if (!File.Exists(url)) return (false, "The download " + url + " was not found.");
                    File.Copy(url, zip, true);
                }
                progress?.Report(0.95);

                Directory.CreateDirectory(target);
                // ExtractToDirectory refuses entries that would land outside the target folder.
                ZipFile.ExtractToDirectory(zip, target, overwriteFiles: true);
                progress?.Report(1);
                tool.ResolvedTargetPath = target;
                tool.Installed = true;
                return (true, tool.Name + " installed in " + target);
            }
            catch (InvalidDataException)
            {
                return (false, "The download of " + tool.Name + " is not a valid zip.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
            finally
            {
                try { if (File.Exists(zip)) File.Delete(zip); } catch { }
            }
        }

        /// <summary>The tool's absolute folder; a target that would leave the program's folder is refused.</summary>
        static string TargetFolder(PelbevanTool tool, string home)
        {
            string root = Path.GetFullPath(home);
            string relative = string.IsNullOrWhiteSpace(tool.TargetPath) ? Path.Combine("tools", tool.Name.Trim()) : tool.TargetPath.Trim();
            string full = Path.GetFullPath(Path.Combine(root, relative));
            string rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The catalogue's folder for " + tool.Name + " is outside the program's folder.");
            return full;
        }

        static async Task<string> ReadTextAsync(string source)
        {
            if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return await _http.GetStringAsync(uri);
            return await File.ReadAllTextAsync(source);
        }
    }
}
