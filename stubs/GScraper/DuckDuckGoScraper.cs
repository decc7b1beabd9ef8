// Stand-in for the GScraper package (not served here): image search on DuckDuckGo over HTTP. It asks
// the search page for its query token, then reads the JSON image results for that token.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GScraper
{
    /// <summary>One image found by a search.</summary>
    public interface IImageResult
    {
        string Url { get; }

        string Title { get; }

        int Width { get; }

        int Height { get; }
    }

    public enum SafeSearchLevel
    {
        Off,
        Moderate,
        Strict
    }

    /// <summary>The search service answered with something that is not a result page.</summary>
    public class GScraperException : Exception
    {
        public GScraperException(string message) : base(message)
        {
        }
    }
}

namespace GScraper.DuckDuckGo
{
    public enum DuckDuckGoImageTime { All, Day, Week, Month, Year }

    public enum DuckDuckGoImageSize { All, Small, Medium, Large, Wallpaper }

    public enum DuckDuckGoImageColor { All, Color, Monochrome, Red, Orange, Yellow, Green, Blue, Purple, Pink, Brown, Black, Gray, Teal, White }

    public enum DuckDuckGoImageType { All, Photo, Clipart, Gif, Transparent, Line }

    public enum DuckDuckGoImageLayout { All, Square, Tall, Wide }

    public enum DuckDuckGoImageLicense { All, Any, Public, Share, ShareCommercially, Modify, ModifyCommercially }

    internal sealed class DuckDuckGoImageResult : IImageResult
    {
        public string Url { get; init; }

        public string Title { get; init; }

        public int Width { get; init; }

        public int Height { get; init; }
    }

    /// <summary>Searches DuckDuckGo images.</summary>
    public sealed class DuckDuckGoScraper : IDisposable
    {
        private static readonly Uri DefaultAddress = new("https://duckduckgo.com/");
        private readonly HttpClient _http;
        private readonly bool _ownsClient;

        public DuckDuckGoScraper() : this(new HttpClient(), true)
        {
        }

        /// <summary>Uses the given client; its BaseAddress, when set, replaces the DuckDuckGo address.</summary>
        public DuckDuckGoScraper(HttpClient client) : this(client, false)
        {
        }

        private DuckDuckGoScraper(HttpClient client, bool owns)
        {
            _http = client ?? throw new ArgumentNullException(nameof(client));
            _ownsClient = owns;
            _http.BaseAddress ??= DefaultAddress;
            if (!_http.DefaultRequestHeaders.UserAgent.TryParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)"))
                _http.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
        }

        /// <summary>Finds images for <paramref name="query"/> with the given filters in the given region (e.g. "us-en").</summary>
        public async Task<IEnumerable<IImageResult>> GetImagesAsync(string query, SafeSearchLevel safeSearch = SafeSearchLevel.Moderate,
            DuckDuckGoImageTime time = DuckDuckGoImageTime.All, DuckDuckGoImageSize size = DuckDuckGoImageSize.All,
            DuckDuckGoImageColor color = DuckDuckGoImageColor.All, DuckDuckGoImageLayout layout = DuckDuckGoImageLayout.All,
            DuckDuckGoImageType type = DuckDuckGoImageType.All, DuckDuckGoImageLicense license = DuckDuckGoImageLicense.All,
            string region = "wt-wt")
        {
            if (string.IsNullOrWhiteSpace(query)) throw new ArgumentException("The query is empty.", nameof(query));
            string q = Uri.EscapeDataString(query);

            string page = await _http.GetStringAsync($"?q={q}&iax=images&ia=images").ConfigureAwait(false);
            Match token = Regex.Match(page, @"vqd=[""']?([\d-]+)[""']?");
            if (!token.Success) throw new GScraperException("The search page gave no query token.");

            string filters = string.Join(",",
                Filter("time", time), Filter("size", size), Filter("color", color),
                Filter("type", type), Filter("layout", layout), Filter("license", license));
            int safe = safeSearch switch { SafeSearchLevel.Strict => 1, SafeSearchLevel.Off => -2, _ => -1 };
            string url = $"i.js?l={Uri.EscapeDataString(region ?? "wt-wt")}&o=json&q={q}&vqd={token.Groups[1].Value}&f={Uri.EscapeDataString(filters)}&p={safe}";

            string json = await _http.GetStringAsync(url).ConfigureAwait(false);
            var results = new List<IImageResult>();
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("results", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
                    throw new GScraperException("The image answer has no results.");
                foreach (JsonElement r in list.EnumerateArray())
                {
                    results.Add(new DuckDuckGoImageResult
                    {
                        Url = Text(r, "image"),
                        Title = Text(r, "title"),
                        Width = Number(r, "width"),
                        Height = Number(r, "height")
                    });
                }
            }
            catch (JsonException ex)
            {
                throw new GScraperException("The image answer is not JSON: " + ex.Message);
            }
            return results;
        }

        private static string Filter<T>(string name, T value) where T : struct, Enum
        {
            string text = value.ToString();
            return text is "All" ? string.Empty : $"{name}:{text}";
        }

        private static string Text(JsonElement e, string name) =>
            e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static int Number(JsonElement e, string name) =>
            e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0;

        public void Dispose()
        {
            if (_ownsClient) _http.Dispose();
        }
    }
}
