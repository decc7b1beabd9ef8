using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace PelbeVan.cs
{
    /// <summary>
    /// The desktop's short names for the library's list-to-table, file and browser helpers
    /// (ZendeRixHelper, ZendeRix.cs.PelbeVanHelper1) and for the registered IPelbeVanHelper1.
    /// </summary>
    public static class PelbeVanHelper
    {
        /// <summary>A DataTable with one typed column per public property of T (see ZendeRixHelper.ToDataTablex).</summary>
        public static DataTable ToDataTablex<T>(IEnumerable<T> items) => ZendeRixHelper.ToDataTablex(items);

        /// <summary>The same columns all as text, the form report prints and labels read (see ZendeRixHelper.ToDataTablex1).</summary>
        public static DataTable ToDataTablex1<T>(this IEnumerable<T> items) => ZendeRixHelper.ToDataTablex1(items);

        /// <summary>True when the text holds a character that is not part of a number (a PreviewTextInput test).</summary>
        public static bool IsTextNumeric(string text) => ZendeRixHelper.IsTextNumeric(text);

        public static void OpenInBrowser(string url) => ZendeRix.cs.PelbeVanHelper1.OpenInBrowser(url);

        /// <summary>Writes the text to the file (folders made as needed); false when it could not be written.</summary>
        public static Task<bool> ToFile(string fileName, string data) => PelbeVanHelper2.GetService().ToFileAsync(fileName, data);

        /// <summary>The whole text of the file, or "" when it is missing or unreadable.</summary>
        public static Task<string> FromFile(string fileName) => ZendeRixHelper.FromFileAsync(fileName);

        public static IPelbeVanHelper1 GetService() => PelbeVanHelper2.GetService();
    }
}
