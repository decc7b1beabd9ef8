/*
 * Runs a strict safe-search image query through the DuckDuckGo scraper and copies each result's
 * size, URL and title into a list.
 */
using GScraper;
using GScraper.DuckDuckGo;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    public class GoogleImageScraper
    {
        public static async Task<List<GoogleImageSingle>> GetGoogleImage(string _query, string _imageQuality = "Medium")
        {
            var _imagesList = new List<GoogleImageSingle>();
            // The scraper is disposed when the method returns.
            using var scraper = new DuckDuckGoScraper();
            try
            {

                DuckDuckGoImageSize _Image_Tag = default;
                // Parsing is case-sensitive, so a name such as "medium" fails and leaves the size
                // at its default.
                Enum.TryParse(_imageQuality, out _Image_Tag);

                IEnumerable<IImageResult> _ImageResult = await scraper.GetImagesAsync(_query, SafeSearchLevel.Strict, default, _Image_Tag, default, default, default, default, "us-en");
                foreach (var _ImageResultSingle in _ImageResult)
                    _imagesList.Add(new GoogleImageSingle
                    {
                        height = _ImageResultSingle.Height,
                        width = _ImageResultSingle.Width,
                        url = _ImageResultSingle.Url,
                        title = _ImageResultSingle.Title,
                    });
            }
            catch (Exception e) when (e is HttpRequestException || e is GScraperException)
            {
                // Network and scraper errors go to the console, and the images gathered so far
                // (possibly none) are returned; other exceptions propagate.
                Console.WriteLine(e);
            }
            return _imagesList;
        }
    }
}
