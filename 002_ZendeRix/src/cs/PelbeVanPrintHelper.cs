/*
 * Loads print template JSON by key and turns template fields into formatted text for printing.
 * Templates come from the current PrintAssetSource if one is set, otherwise from a web fetch in
 * the browser or a local folder on desktop, and results are kept in the shared _printData cache.
 * dtdata is the central field lookup: its dt selector and the isBarcode/isSales flags of the
 * shared _PrintDataTablelList state pick a value source, and Douc then formats the raw value using
 * the PrintModel flags. getRowCount applies the same selectors and filters, so callers can loop
 * rowx from 0 up to that count. The remaining helpers map barcode names, fill cost-centre paths
 * into a DataTable, and resolve staff, floor and amount-in-words text.
 */
using System.IO;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using static ZendeRix.Models.PrintDataModel;
using static ZendeRix.Models.PrintDesignModel;
using System.Collections.Concurrent;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ZendeRix.cs
{
    public static class PelbeVanPrintHelper
    {
        /// <summary>
        /// Template cache keyed by the normalized file key, with spaces turned into underscores and
        /// a .json suffix added. Entries are written by GetPrintData and SaveTemplateLocally and
        /// removed only through InvalidatePrintCache.
        /// </summary>
        public static Dictionary<string, string> _printData = new();

        private static void AddPrintData(string key, string value)
        {
            // The indexer overwrites an existing entry, so saving the same key twice replaces it
            // instead of throwing as Dictionary.Add would.
            _printData[key] = value;
        }

        public static void InvalidatePrintCache(string? key = null)
        {
            // Passing null empties the whole cache. A non-null key must already be in its stored
            // form, because Remove does no normalization: "Sales Invoice" removes nothing when the
            // entry is "Sales_Invoice.json".
            if (key is null)
                _printData.Clear();
            else
                _printData.Remove(key);
        }
        public static async Task<string> GetPrintData(string key)
        {

            // baseKey keeps the caller's spaces and is used for the file path, while key becomes
            // the cache and web-fetch key. For "Sales Invoice", key ends as "Sales_Invoice.json"
            // and baseKey as "Sales Invoice.json".
            var baseKey = key;
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            // A configured asset source takes precedence over both the cache and the file system,
            // and its result is never cached here. A null result becomes an empty string.
            var printAssetSource = PrintAssetSource.Current;
            if (printAssetSource != null)
            {
                // The asset source is asked without the extension, so "Invoice.json" and "Invoice"
                // both request "Invoice". The check ignores case.
                var templateKey = key.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? key[..^5]
                    : key;

                return await printAssetSource.Template(templateKey) ?? string.Empty;
            }

            if (key.Contains(" "))
            {
                key = key.Replace(" ", "_");
            }
            // The suffix check ignores case, so "Report.JSON" keeps its own extension and gets no
            // second ".json".
            if (!key.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                key += ".json";
                baseKey += ".json";

            }

            // In the browser there is no local folder, so the first request for a key fetches it
            // from the "print" area and later requests reuse the cached text until
            // InvalidatePrintCache removes it.
            if (OperatingSystem.IsBrowser()) // For WebAssembly
            {
                if (_printData.ContainsKey(key))
                {
                    return _printData[key];
                }
                else
                {
                    var json = await PelbeVanWebHelper.GetJson(key, "print");
                    // The fetched text is cached whatever it contains, including an empty result.
                    AddPrintData(key, json);
                    return json;
                }
            }

            // On desktop an existing file always wins over the cache and refreshes the cache
            // entry. The cache is consulted only when the file is missing, so a template loaded
            // earlier still prints after its file is deleted.
            string folder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            string filePath = Path.Combine(folder, baseKey);
            if (File.Exists(filePath))
            {
                var json = await ZendeRixHelper.FromFileAsync(filePath);
                AddPrintData(key, json);
                return json;
            }
            else
            {
                if (_printData.ContainsKey(key))
                {
                    return _printData[key];
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Applies the same normalization as GetPrintData and returns both forms. The cache uses
        /// fileKey and the file path uses baseKey, e.g. "Cash Bill" gives ("Cash_Bill.json", "Cash
        /// Bill.json").
        /// </summary>
        private static (string fileKey, string baseKey) ResolveTemplateKeys(string key)
        {
            var baseKey = key;
            if (key.Contains(" "))
            {
                key = key.Replace(" ", "_");
            }
            if (!key.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                key += ".json";
                baseKey += ".json";
            }
            return (key, baseKey);
        }

        public static bool TemplateExistsLocally(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            // The browser case reports true without checking anything, because templates there are
            // fetched on demand.
            if (OperatingSystem.IsBrowser())
                return true;

            var (fileKey, baseKey) = ResolveTemplateKeys(key);
            // A cached entry counts as present even when no file exists, e.g. one fetched or saved
            // earlier in this session.
            if (_printData.ContainsKey(fileKey))
                return true;

            string folder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            return File.Exists(Path.Combine(folder, baseKey));
        }

        public static async Task SaveTemplateLocally(string key, string templateJson)
        {
            // An empty key or blank JSON is ignored silently, so a blank template can never
            // overwrite a stored one.
            if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(templateJson))
                return;

            // In the browser nothing is written or cached.
            if (OperatingSystem.IsBrowser())
                return;

            var (fileKey, baseKey) = ResolveTemplateKeys(key);
            string folder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            // Creates the print folder on first save, so WriteAllTextAsync does not fail on a
            // missing directory.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            await File.WriteAllTextAsync(Path.Combine(folder, baseKey), templateJson);
            // The cache is updated only after the write completes. If the write throws, the cache
            // keeps its previous text.
            AddPrintData(fileKey, templateJson);
        }




        /// <summary>
        /// Replaces each ASCII digit 0-9 with the matching Arabic-Indic digit and leaves every
        /// other character alone, so "12.5" becomes "١٢.٥". A null input throws, because Replace is
        /// called on it.
        /// </summary>
        public static string ToArabicDigits(this string input)
        {
            return input
                .Replace('0', '٠')
                .Replace('1', '١')
                .Replace('2', '٢')
                .Replace('3', '٣')
                .Replace('4', '٤')
                .Replace('5', '٥')
                .Replace('6', '٦')
                .Replace('7', '٧')
                .Replace('8', '٨')
                .Replace('9', '٩');
        }

        public static string dtCustomText(string data, PrintModel print)
        {
            // The lazy (.*?) stops at the first "#}", so "{#a#} and {#b#}" yields two tokens
            // instead of one spanning both.
            string pattern = @"\{\#(.*?)\#\}";

            var match = Regex.Matches(data, pattern);

            foreach (var item in match)
            {
                string s = item.ToString().Replace("{#", "").Replace("#}", "");
                // Each token's inner name is looked up with the model's separator, then formatted
                // by Douc. string.Replace swaps every occurrence of the token at once, so a
                // repeated token is filled on its first match and later matches find nothing left
                // to replace.
                data = data.Replace(item.ToString(), Douc(_PrintDataTablelList._TemplateTValue(s, print.seperator), print));

            }

            return data;
        }

        /// <summary>
        /// True when the button has hideIfZero on and the resolved value is zero.
        /// </summary>
        public static async Task<bool> ShouldHideIfZero(PrintModel print, int rowx = 0)
        {
            if (print == null || !print.hideIfZero)
                return false;

            // hideZeroField lets the zero test read a different field from the one that is
            // displayed. Without it, the displayed field itself is tested.
            string field = !string.IsNullOrWhiteSpace(print.hideZeroField)
                ? print.hideZeroField
                : print.data;

            if (string.IsNullOrWhiteSpace(field))
                return false;

            string dt = print.dt ?? "";
            // An empty or "text" selector is read as "2". That is the footer object in sales mode
            // and the dt2 table otherwise.
            if (string.IsNullOrEmpty(dt) || dt.Equals("text", StringComparison.OrdinalIgnoreCase))
                dt = "2";

            // The value passes through dtdata and so through Douc, meaning the print's own
            // formatting is applied before the zero test.
            string raw = await dtdata(field, dt, rowx, print);
            // The 0.005 tolerance treats anything that shows as 0.00 at two decimals as zero, so
            // both 0.004 and -0.003 hide the field.
            return Math.Abs(ZendeRixHelper.ToDouble(raw)) < 0.005;
        }

        public static string Douc(string datax, PrintModel print)
        {
            // A null model skips all formatting and returns the value as given.
            if (print == null)
                return datax;

            // Date formatting is tried first and returns early, so a value that parses as a date
            // never reaches the number options below.
            if (!string.IsNullOrEmpty(print?.dateformat) &&
                TryParsePrintDate(datax, out var date))
            {
                // The invariant culture keeps month and AM/PM names in English whatever the
                // current culture is.
                return date.ToString(print.dateformat, CultureInfo.InvariantCulture);
            }

            // "y" and "2" both give two decimals. The N format also adds group separators of the
            // current culture, so 2.5 with "3" prints as "2.500".
            if (print.double1 == "y")
            {
                datax = string.Format("{0:N2}", ZendeRixHelper.ToDouble(datax));
            }
            else if (print.double1 == "1")
            {
                datax = string.Format("{0:N1}", ZendeRixHelper.ToDouble(datax));
            }
            else if (print.double1 == "2")
            {
                datax = string.Format("{0:N2}", ZendeRixHelper.ToDouble(datax));
            }
            else if (print.double1 == "3")
            {
                datax = string.Format("{0:N3}", ZendeRixHelper.ToDouble(datax));
            }
            else if (print.double1 == "4")
            {
                datax = string.Format("{0:N4}", ZendeRixHelper.ToDouble(datax));
            }


            // This rounding runs after the decimal styles above, so combining double1 with dou "y"
            // leaves a whole number. Math.Round rounds halves to even by default: 2.5 gives 2 and
            // 3.5 gives 4.
            if (print.dou == "y")
            {
                datax = Math.Round(ZendeRixHelper.ToDouble(datax)).ToString();
            }
            // The else-if chain makes the Arabic-digit option and the douv options exclusive. With
            // positive "ar", no douv formatting is applied.
            if (print.positive == "ar")
            {
                datax = ToArabicDigits(datax);
            }
            else if (print.douv == "y")
            {
                // Rounds to the configured currency decimal count and prints with the default
                // ToString, so no group separators are added.
                datax = Math.Round(ZendeRixHelper.ToDouble(datax), PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString();
            }
            else if (print.douv == "cur")
            {
                datax = FormatCurrency(datax);
            }
            else if (print.douv == "code")
            {
                // "code" replaces the number with the item helper's price code text.
                datax = PelbeVanItemHelper.GetPriceCode(ZendeRixHelper.ToDouble(datax));
            }


            // Runs last, so the absolute value is taken of text already formatted above.
            // ApplyPositive leaves non-numeric text unchanged.
            if (print.positive == "y")
            {
                datax = ApplyPositive(datax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
            return datax;
        }

        private static bool TryParsePrintDate(string? value, out DateTime date)
        {
            date = default;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            value = value.Trim();
            // The fixed invariant formats are tried first, in array order, and only then a general
            // parse in the current culture. Surrounding spaces are trimmed, and blank input
            // returns false with date left as default.
            return DateTime.TryParseExact(
                       value,
                       s_printDateFormats,
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.None,
                       out date)
                   || DateTime.TryParse(
                       value,
                       CultureInfo.CurrentCulture,
                       DateTimeStyles.None,
                       out date);
        }

        private static string ApplyPositive(string datax, int decimals)
        {
            if (string.IsNullOrWhiteSpace(datax) || !LooksLikeNumber(datax))
                return datax;

            return Math.Round(Math.Abs(ZendeRixHelper.ToDouble(datax)), decimals).ToString();
        }

        /// <summary>
        /// Accepts an optional sign, then digits that are plain or grouped in threes with "." or
        /// ",", then an optional fraction after "." or ",". "1,234.56", "-12" and "1.234,5" match;
        /// "12a", "1 234" and "1,234.5.6" do not.
        /// </summary>
        private static bool LooksLikeNumber(string datax) =>
            Regex.IsMatch(datax.Trim(), @"^[+-]?(\d{1,3}([.,]\d{3})+|\d+)([.,]\d+)?$");

        /// <summary>
        /// Fills CostCentre (full path) on accTrans sales-stock rows from costCentreId or moredetails.
        /// </summary>
        public static async Task EnrichAcctransactionCostCentreAsync(DataTable? dt)
        {
            // A null or row-less table is left unchanged.
            if (dt == null || dt.Rows.Count == 0)
                return;

            // The cost-centre list must be loaded before the GetPath lookups below, or every path
            // would come back empty and rows would show only the id.
            await CostCentreComboHelper.Instance.EnsureLoadedAsync();

            // Both columns are added when missing so the row assignments below cannot fail. The
            // new cells start as DBNull, which ToString turns into "".
            if (!dt.Columns.Contains("CostCentre"))
                dt.Columns.Add("CostCentre", typeof(string));
            if (!dt.Columns.Contains("CostCentreId"))
                dt.Columns.Add("CostCentreId", typeof(string));

            foreach (DataRow row in dt.Rows)
            {
                string id = dt.Columns.Contains("CostCentreId")
                    ? (row["CostCentreId"]?.ToString()?.Trim() ?? "")
                    : "";

                // The id from moredetails is used only when the row has no CostCentreId of its
                // own; then the "centres" value is read from the JSON text.
                if (string.IsNullOrEmpty(id) && dt.Columns.Contains("moredetails"))
                {
                    string json = row["moredetails"]?.ToString() ?? "";
                    if (ZendeRixHelper.IsValidJson(json))
                    {
                        try
                        {
                            id = Newtonsoft.Json.JsonConvert
                                     .DeserializeObject<AccTransMoreDetails>(json)?
                                     .centres?.Trim()
                                 ?? "";
                        }
                        catch
                        {
                            /* ignore malformed details */
                        }
                    }
                }

                // Rows with no id from either source keep whatever CostCentre value they already
                // had.
                if (string.IsNullOrEmpty(id))
                    continue;

                row["CostCentreId"] = id;
                string path = PelbevanPref._CostCentreList?.GetPath(id, " -> ") ?? "";
                // Uses the full path joined with " -> " when the list resolves it, and otherwise
                // stores the raw id so the column is never blank for a row that has an id.
                row["CostCentre"] = !string.IsNullOrEmpty(path) ? path : id;
            }
        }

        /// <summary>
        /// Non-numeric or blank text is returned unchanged. Otherwise the value is formatted with
        /// the configured currency decimals, or 2 when any part of that settings chain is null, so
        /// "1234.5" prints as "1,234.50" in a culture that uses comma grouping.
        /// </summary>
        public static string FormatCurrency(string datax)
        {
            if (string.IsNullOrWhiteSpace(datax) || !LooksLikeNumber(datax))
                return datax;

            int decimals = PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2;
            return string.Format("{0:N" + decimals + "}", ZendeRixHelper.ToDouble(datax));
        }

        /// <summary>
        /// The type string matches at most one branch, and an unknown type returns the input
        /// unchanged. Here "douv" rounds to a fixed 2 decimals, while "currency" uses the
        /// configured currency decimals.
        /// </summary>
        public static string DoubleStyle(string datax, string type)
        {
            if (type == "currency")
            {
                datax = FormatCurrency(datax);
            }
            if (type == "double1")
            {
                datax = string.Format("{0:N2}", ZendeRixHelper.ToDouble(datax));
            }
            if (type == "3")
            {
                datax = string.Format("{0:N3}", ZendeRixHelper.ToDouble(datax));
            }

            if (type == "4")
            {
                datax = string.Format("{0:N4}", ZendeRixHelper.ToDouble(datax));
            }

            if (type == "dou")
            {
                datax = Math.Round(ZendeRixHelper.ToDouble(datax)).ToString();
            }
            if (type == "douv")
            {
                datax = Math.Round(ZendeRixHelper.ToDouble(datax), 2).ToString();
            }
            if (type == "positive")
            {
                datax = ApplyPositive(datax, 2);
            }
            return datax;
        }


        /// <summary>
        /// Maps a display name to the barcode library's type enum by exact, case-sensitive
        /// comparison. Any unlisted name, including null, falls back to Code128.
        /// </summary>
        public static BarcodeStandard.Type getBarcodeType(string BarcodeType)
        {
            BarcodeStandard.Type _BarcodeType;
            switch (BarcodeType)
            {
                case "UPC-A":
                    _BarcodeType = BarcodeStandard.Type.UpcA;
                    break;

                case "UPC-E":
                    _BarcodeType = BarcodeStandard.Type.UpcE;
                    break;

                case "UPC 2 Digit Ext.":
                    _BarcodeType = BarcodeStandard.Type.UpcSupplemental2Digit;
                    break;

                case "UPC 5 Digit Ext.":
                    _BarcodeType = BarcodeStandard.Type.UpcSupplemental5Digit;
                    break;

                case "EAN-13":
                    _BarcodeType = BarcodeStandard.Type.Ean13;
                    break;

                case "JAN-13":
                    _BarcodeType = BarcodeStandard.Type.Jan13;
                    break;

                case "EAN-8":
                    _BarcodeType = BarcodeStandard.Type.Ean8;
                    break;

                case "ITF-14":
                    _BarcodeType = BarcodeStandard.Type.Itf14;
                    break;

                case "Codabar":
                    _BarcodeType = BarcodeStandard.Type.Codabar;
                    break;

                case "PostNet":
                    _BarcodeType = BarcodeStandard.Type.PostNet;
                    break;

                case "Bookland/ISBN":
                    _BarcodeType = BarcodeStandard.Type.Bookland;
                    break;

                case "Code 11":
                    _BarcodeType = BarcodeStandard.Type.Code11;
                    break;

                case "Code 39":
                    _BarcodeType = BarcodeStandard.Type.Code39;
                    break;

                case "Code 39 Extended":
                    _BarcodeType = BarcodeStandard.Type.Code39Extended;
                    break;

                case "Code 39 Mod 43":
                    _BarcodeType = BarcodeStandard.Type.Code39Mod43;
                    break;

                case "Code 93":
                    _BarcodeType = BarcodeStandard.Type.Code93;
                    break;

                case "LOGMARS":
                    _BarcodeType = BarcodeStandard.Type.Logmars;
                    break;

                case "MSI":
                    // "MSI" and "MSI Mod 10" give the same type, so both names print identically.
                    _BarcodeType = BarcodeStandard.Type.MsiMod10;
                    break;

                case "MSI Mod 10":
                    _BarcodeType = BarcodeStandard.Type.MsiMod10;
                    break;

                case "MSI Mod 11":
                    _BarcodeType = BarcodeStandard.Type.MsiMod11;
                    break;

                case "MSI 2 Mod 10":
                    _BarcodeType = BarcodeStandard.Type.Msi2Mod10;
                    break;

                case "MSI Mod 11 Mod 10":
                    _BarcodeType = BarcodeStandard.Type.MsiMod11Mod10;
                    break;

                case "Interleaved 2 of 5":
                    _BarcodeType = BarcodeStandard.Type.Interleaved2Of5;
                    break;

                case "Interleaved 2 of 5 Mod 10":
                    _BarcodeType = BarcodeStandard.Type.Interleaved2Of5Mod10;
                    break;

                case "Standard 2 of 5":
                    _BarcodeType = BarcodeStandard.Type.Standard2Of5;
                    break;

                case "Standard 2 of 5 Mod 10":
                    _BarcodeType = BarcodeStandard.Type.Standard2Of5Mod10;
                    break;

                case "Code 128":
                    _BarcodeType = BarcodeStandard.Type.Code128;
                    break;

                case "Code 128-A":
                    _BarcodeType = BarcodeStandard.Type.Code128A;
                    break;

                case "Code 128-B":
                    _BarcodeType = BarcodeStandard.Type.Code128B;
                    break;

                case "Code 128-C":
                    _BarcodeType = BarcodeStandard.Type.Code128C;
                    break;

                case "Telepen":
                    _BarcodeType = BarcodeStandard.Type.Telepen;
                    break;

                case "FIM":
                    _BarcodeType = BarcodeStandard.Type.Fim;
                    break;

                case "Pharmacode":
                    _BarcodeType = BarcodeStandard.Type.Pharmacode;
                    break;

                default:
                    _BarcodeType = BarcodeStandard.Type.Code128;
                    break;
            }
            return _BarcodeType;
        }

        public static async Task<string> staffIdSearch(string data, string dt, int rowx = 0, PrintModel? print = null)
        {
            // The id goes through dtdata and therefore through Douc, so print formatting can
            // change it before matching. With double1 "2", for example, "5" becomes "5.00" and no
            // staff entry matches.
            var _data = await dtdata(data, dt, rowx, print);


            // Returns empty when the HRM model, its list or a matching employee is missing.
            return PelbevanPref._hrmModel?.EmployeeList?.FirstOrDefault(x => x.id_staff_reg.ToString() == _data)?.FullName ?? string.Empty;
        }

        public static async Task<string> AmountWords(string data, string dt, PrintModel print, int rowx = 0)
        {
            // The value is formatted by dtdata first and then parsed, so print flags such as dou
            // "y" affect which amount is spelled out.
            double _data = ZendeRixHelper.ToDouble(await dtdata(data, dt, rowx, print));
            // The words are English (the only word tables NumberToWords has), whatever print.lang is.
            return NumberToWords.ConvertAmount(_data);
        }

        public static string getFloorName(string _flrNo)
        {
            string v = "";

            // Compares each floor's Id as text with the given number and returns "" when none
            // matches. If two floors share an Id, SingleOrDefault throws.
            if (PelbevanPref._FloorList.Data.Where(x => x.Id.ToString() == _flrNo).Count() > 0)
            {
                v = PelbevanPref._FloorList.Data.Where(x => x.Id.ToString() == _flrNo).SingleOrDefault().FloorName;
            }

            return v;
        }

        /// <summary>Value for {ItemID} on sticker rows (UID preferred; Code fallback).</summary>
        public static string StickerScanValue(int rowx)
        {
            // rowx must be a valid index into stickerDt, otherwise Rows throws
            // IndexOutOfRangeException.
            DataRow row = _PrintDataTablelList.stickerDt.Rows[rowx];
            string uid = row.Table.Columns.Contains("UID")
                ? (row["UID"]?.ToString() ?? "")
                : "";
            string id = row.Table.Columns.Contains("id")
                ? (row["id"]?.ToString() ?? "")
                : "";
            string code = row.Table.Columns.Contains("code")
                ? (row["code"]?.ToString() ?? "")
                : "";

            // When id is missing or merely repeats the UID, the item code is preferred and the UID
            // used only if the code is empty. With UID "A1", id "A1" and code "C9" the result is
            // "C9"; with id "77" it is "77".
            if (string.IsNullOrEmpty(id) || string.Equals(id, uid, StringComparison.Ordinal))
                return string.IsNullOrEmpty(code) ? uid : code;

            return id;
        }

        /// <summary>
        /// True only in barcode mode and only for the UID or ItemID field, compared without regard
        /// to case.
        /// </summary>
        public static bool IsStickerScanField(string data) =>
            _PrintDataTablelList.isBarcode &&
            (data.Equals("UID", StringComparison.OrdinalIgnoreCase) ||
             data.Equals("ItemID", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// dt selects the value source. Named sections are checked first, so "order" or "pay" win
        /// even when barcode or sales mode is on. Barcode mode comes next, then sales mode, and
        /// last the numbered DataTables. Every path except settings, unknown non-sales selectors
        /// and empty sales values ends in Douc.
        /// </summary>
        public static async Task<string> dtdata(string? data, string dt, int rowx = 0, PrintModel? print = null)
        {
            if (string.IsNullOrWhiteSpace(data))
                return string.Empty;
            // A default model lets the branches below read print fields and gives Douc a non-null
            // model.
            print ??= new PrintModel();

            if (dt.Equals("settings", StringComparison.OrdinalIgnoreCase))
            {
                // Settings fields are read by public property name through reflection and returned
                // without Douc formatting. An unknown name or missing settings object gives "".
                var prop = typeof(SettingsModel.MSet).GetProperty(data);
                if (prop == null || SettingsModel._PelbevanSet == null)
                    return string.Empty;
                return prop.GetValue(SettingsModel._PelbevanSet)?.ToString() ?? string.Empty;
            }

            if (dt.ToLower() == "shipment")
            {
                return Douc(_PrintDataTablelList._ShipmentValue(data), print);
            }
            else if (dt.ToLower() == "addr")
            {
                return Douc(_PrintDataTablelList._AddrValue(data), print);
            }
            else if (dt.ToLower() == "dispatchdetails")
            {
                return Douc(_PrintDataTablelList._DispatchDetailsValue(data), print);
            }
            else if (dt.ToLower() == "exportdetails")
            {
                return Douc(_PrintDataTablelList._ExportDetailsValue(data), print);
            }
            else if (dt.ToLower() == "shippingdetails")
            {
                return Douc(_PrintDataTablelList._ShippingDtlsValue(data), print);
            }
            else if (dt.ToLower() == "template")
            {
                return Douc(_PrintDataTablelList._TemplateTValue(data, print.seperator), print);
            }
            else if (dt.ToLower() == "order")
            {
                // This forces dou "y" on the caller's model, so the floor value becomes
                // whole-number text before getFloorName compares it with floor Ids. The change
                // stays on that model for later calls.
                if (!print.showData && data.ToLower() == "flr")
                {
                    print.dou = "y";
                    return getFloorName(Douc(_PrintDataTablelList._OrderTValue(data), print));
                }
                return Douc(_PrintDataTablelList._OrderTValue(data), print);
            }
            else if (dt.ToLower() == "pay")
            {
                return Douc(_PrintDataTablelList._PayTValue(data), print);
            }
            else if (dt.ToLower() == "jobcard")
            {
                return Douc(_PrintDataTablelList._JobCardTValue(data, print.seperator), print);
            }
            else if (dt.ToLower() == "jobcardmain")
            {
                return Douc(_PrintDataTablelList._JobCardTMainValue(data), print);
            }
            else if (_PrintDataTablelList.isBarcode)
            {
                DataRow row = _PrintDataTablelList.stickerDt.Rows[rowx];
                // ItemID goes through the UID/code/id preference of StickerScanValue instead of a
                // plain column read. Any other missing column gives "".
                if (data.Equals("ItemID", StringComparison.OrdinalIgnoreCase))
                {
                    return Douc(StickerScanValue(rowx), print);
                }
                if (!row.Table.Columns.Contains(data))
                    return string.Empty;
                return Douc(row[data].ToString(), print);
            }
            else if (_PrintDataTablelList.isSales)
            {
                var _data = "";
                // In sales mode, dt "1" or "" with a filter prefix reads rowx from the filtered
                // list, not the full dt1. rowx must therefore stay below the count getRowCount
                // gives for the same filter.
                if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("good"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.goods).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("!good"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.goods).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("outsideservice"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.OutsideService).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("!outsideservice"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.OutsideService).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("service"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.service).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("!service"))
                {
                    // "!service" drops every type IsServiceType reports, whereas "service" keeps
                    // only ItemsType.service, so the two filters need not split dt1 into
                    // complementary lists.
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x =>
                            !ItemsTypeHelper.IsServiceType(x.PorcItem))
                        .ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("package"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.package).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("!package"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.package).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("product"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.production).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("!product"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.production).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("rental"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.Rental).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("!rental"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.Rental).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("subscri"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.Subscription).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("!subscri"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.Subscription).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("packing"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.Packing).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("!packing"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.Packing).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("ondemand"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.OnDemandProduct).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any() && print.filter.ToLower().StartsWith("!ondemand"))
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.OnDemandProduct).ToList()[rowx], data, false);
                }
                else if ((dt == "1" || dt == "") && rowx >= 0 && _PrintDataTablelList.sales.dt1.Any())
                {
                    // With no matching filter prefix, rowx indexes the full line list.
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt1[rowx], data, false);
                }
                else if (dt == "2") // Footer
                {
                    // The footer is a single object, so rowx is ignored.
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt2, data, false);
                }
                else if (dt == "3" && rowx >= 0 && _PrintDataTablelList.sales.dt3.Any()) //Payment
                {
                    _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt3[rowx], data, false);
                }
                else if (dt == "4") //Party
                {
                    // The account balance is loaded from the cache helper once per party object.
                    // AccBalLoaded stops repeated lookups, and a missing balance is stored as 0.
                    if (data.ToLower() == "accbal" && !string.IsNullOrEmpty(_PrintDataTablelList.sales.dt4.id))
                    {
                        var accountBalance = _PrintDataTablelList.sales.dt4;
                        if (!accountBalance.AccBalLoaded)
                        {
                            var cached = await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(accountBalance.id, "", "");
                            accountBalance.AccBal = cached ?? 0;
                            accountBalance.AccBalLoaded = true;
                        }
                        _data = accountBalance.AccBal.ToString();
                    }
                    else if ((data.ToLower() == "point" || data.ToLower() == "totalpoint") && !string.IsNullOrEmpty(_PrintDataTablelList.sales.dt4.id) && !string.IsNullOrEmpty(_PrintDataTablelList.sales.dt4.pointSQL))
                    {
                        // Points are queried by SQL only while Point is 0, so a party whose real
                        // balance is 0 triggers the query on every call. TotalPoint is read as it
                        // is.
                        _PrintDataTablelList.sales.dt4.Point = _PrintDataTablelList.sales.dt4.Point != 0
                            ? _PrintDataTablelList.sales.dt4.Point
                            : ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(_PrintDataTablelList.sales.dt4.pointSQL));
                        _data = (data.ToLower() == "point"
                            ? _PrintDataTablelList.sales.dt4.Point
                            : _PrintDataTablelList.sales.dt4.TotalPoint).ToString();
                    }
                    else
                    {
                        _data = PelbeVanHelper1.GetPropertyValue(_PrintDataTablelList.sales.dt4, data, false);
                    }
                }

                // Turns enum text such as "goods" into its print display name. The parse ignores
                // case and leaves non-enum text as it is.
                if (data == "PorcItem"
                    && !string.IsNullOrEmpty(_data)
                    && Enum.TryParse<ItemsType>(_data, true, out var porcItemVal))
                {
                    _data = ItemsTypeHelper.GetPrintDisplayName(porcItemVal);
                }

                // An empty item-type value takes a label from data1, or a default label when data1
                // is empty. A "!" in data1 becomes "Not ", so "!Service" prints "Not Service".
                if (data == "PorcItem" && _data == "" && print.data1 == "")
                {
                    _data = "Parts / Materials";
                }
                else if (data == "PorcItem" && _data == "" && !string.IsNullOrEmpty(print.data1) && print.data1.Contains("!"))
                {
                    _data = print.data1.Replace("!", "Not ");
                }
                else if (data == "PorcItem" && _data == "" && !string.IsNullOrEmpty(print.data1))
                {
                    _data = print.data1;
                }

                // Empty values skip Douc, so they stay empty instead of going through date or
                // number formatting.
                if (!string.IsNullOrEmpty(_data))
                {
                    _data = Douc(_data, print);
                }
                return _data;

            }
            else
            {
                DataTable? dtTable = null;
                if (dt == "1")
                {
                    dtTable = _PrintDataTablelList.dt1;
                }
                else if (dt == "2")
                {
                    dtTable = _PrintDataTablelList.dt2;
                }
                else if (dt == "3")
                {
                    dtTable = _PrintDataTablelList.dt3;
                }
                else if (dt == "4")
                {
                    dtTable = _PrintDataTablelList.dt4;
                }
                else
                {
                    // Selectors above 4 index dtList at dt minus 4, so "5" reads dtList[1] and "6"
                    // reads dtList[2]. Non-numeric selectors parse to 0 and select no table.
                    int _dtl = int.TryParse(dt, out var v) ? v : 0;
                    if (_dtl > 4)
                    {
                        _dtl -= 4;

                        if (_PrintDataTablelList.dtList.Count > _dtl && _dtl >= 0 && _PrintDataTablelList.dtList.Count > 0)
                        {
                            dtTable = _PrintDataTablelList.dtList[_dtl];
                        }
                    }
                }

                if (dtTable != null)
                {
                    if (dtTable.Rows.Count > 0)
                    {
                        try
                        {
                            // Column aliases and trimmed or case-different names are resolved
                            // first, and an unresolved column gives "". A rowx outside the table
                            // is caught below.
                            string? colName = ResolveDataTableColumn(dtTable, data);
                            if (colName is null)
                                return string.Empty;
                            return Douc(dtTable.Rows[rowx][colName].ToString(), print);
                        }
                        catch (Exception ex)
                        {
                            // A lookup error is shown to the user with the field name in the
                            // title, the table is disposed and "" is returned.
                            MessageBox2.GetService().ShowE(ex.Message, $"{data} Column Error");
                            dtTable.Dispose();
                            return "";
                        }
                    }
                    else
                    {
                        // An empty table is disposed and "" is returned.
                        dtTable.Dispose();
                        return "";
                    }
                }
                else
                {
                    dtTable?.Dispose();
                    // With no table selected, the field name itself is returned unformatted, so in
                    // non-sales mode dt "text" with data "Total:" prints "Total:". In sales mode
                    // the same input gives "".
                    return data;
                }
            }
        }

        /// <summary>
        /// Templates may use a trimmed column name (e.g. Itemname instead of ItemName),
        /// porc for PorcItem, VoucherNumber for VoucherNO, etc.
        /// </summary>
        private static string? ResolveDataTableColumn(DataTable table, string? data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return null;

            // The lookup tries, in order: the name as given, the trimmed name, fixed aliases (item
            // to Itemname, PorcItem to porc, VoucherNO to VoucherNumber, Name to the first of
            // ReceiptFrom, PayeeName or PaymentTo), and finally a case-insensitive scan. It
            // returns the table's real column name, or null.
            if (table.Columns.Contains(data))
                return data;

            string trimmed = data.Trim();
            if (table.Columns.Contains(trimmed))
                return trimmed;

            if (string.Equals(trimmed, "item", StringComparison.OrdinalIgnoreCase) &&
                table.Columns.Contains("Itemname"))
            {
                return "Itemname";
            }
            if (string.Equals(trimmed, "PorcItem", StringComparison.OrdinalIgnoreCase) &&
                table.Columns.Contains("porc"))
            {
                return "porc";
            }
            if (string.Equals(trimmed, "VoucherNO", StringComparison.OrdinalIgnoreCase) &&
                table.Columns.Contains("VoucherNumber"))
            {
                return "VoucherNumber";
            }
            if (string.Equals(trimmed, "Name", StringComparison.OrdinalIgnoreCase))
            {
                if (table.Columns.Contains("ReceiptFrom")) return "ReceiptFrom";
                if (table.Columns.Contains("PayeeName")) return "PayeeName";
                if (table.Columns.Contains("PaymentTo")) return "PaymentTo";
            }

            // This last scan also trims the table's own column names, so a column named " Qty " is
            // found by "qty".
            foreach (DataColumn col in table.Columns)
            {
                if (string.Equals(col.ColumnName, trimmed, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(col.ColumnName.Trim(), trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return col.ColumnName;
                }
            }

            return null;
        }

        /// <summary>
        /// Counts the rows that dtdata can read for the same selector, so callers iterate rowx from
        /// 0 to this count minus 1. Unknown selectors give 0.
        /// </summary>
        public static int getRowCount(PrintModel print)
        {
            int dtRow = 0;
            if (_PrintDataTablelList.isSales)
            {
                // The filter branches mirror dtdata's sales filters but apply only when dt is
                // exactly "1". A dt of "", which dtdata treats like "1", counts 0 here.
                if (print.dt == "1" && print.filter.ToLower().StartsWith("outsideservice"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.OutsideService).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("!outsideservice"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.OutsideService).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("service"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.service).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("!service"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x =>
                        !ItemsTypeHelper.IsServiceType(x.PorcItem)).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("good"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.goods).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("!good"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.goods).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("package"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.package).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("!package"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.package).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("product"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.production).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("!product"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.production).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("subscri"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.Subscription).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("!subscri"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.Subscription).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("packing"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.Packing).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("!packing"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.Packing).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("ondemand"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.OnDemandProduct).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("!ondemand"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.OnDemandProduct).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("rental"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem == ItemsType.Rental).Count();
                }
                else if (print.dt == "1" && print.filter.ToLower().StartsWith("!rental"))
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Where(x => x.PorcItem != ItemsType.Rental).Count();
                }
                else if (print.dt == "2" || print.dt == "4")
                {
                    // The sales footer and party are single objects, so they always count as one
                    // row.
                    dtRow = 1;
                }
                else if (print.dt == "1")
                {
                    dtRow = _PrintDataTablelList.sales.dt1.Count;
                }
                else if (print.dt == "3")
                {
                    dtRow = _PrintDataTablelList.sales.dt3.Count;
                }
            }
            else
            {
                if (print.dt == "1")
                {
                    dtRow = _PrintDataTablelList.dt1.Rows.Count;
                }
                else if (print.dt == "2")
                {
                    dtRow = _PrintDataTablelList.dt2.Rows.Count;
                }
                else if (print.dt == "3")
                {
                    dtRow = _PrintDataTablelList.dt3.Rows.Count;
                }
                else if (print.dt == "4")
                {
                    dtRow = _PrintDataTablelList.dt4.Rows.Count;
                }
                else
                {
                    // Uses the same dt minus 4 mapping into dtList as dtdata, e.g. "5" counts the
                    // rows of dtList[1].
                    int _dtl = int.TryParse(print.dt, out var v) ? v : 0;
                    if (_dtl > 4)
                    {
                        _dtl -= 4;

                        if (_PrintDataTablelList.dtList.Count > _dtl && _dtl >= 0 && _PrintDataTablelList.dtList.Count > 0)
                        {
                            dtRow = _PrintDataTablelList.dtList[_dtl].Rows.Count;
                        }
                    }
                }
            }
            return dtRow;
        }


        /// <summary>
        /// Tried in this order by TryParseExact with the invariant culture, so "MMM" and "tt"
        /// expect English names. Time-only entries like "14:30" parse onto today's date, which lets
        /// a time-only dateformat reformat them.
        /// </summary>
        private static readonly string[] s_printDateFormats =
        {
            "yyyy-MM-dd",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "dd-MMM-yyyy HH:mm",
            "dd-MMM-yyyy",
            "dd-MM-yyyy",
            "dd/MM/yyyy",
            "dd-MM-yyyy HH:mm:ss",
            "dd/MM/yyyy HH:mm:ss",
            "HH:mm",
            "HH:mm:ss",
            "h:mm tt",
            "hh:mm tt"
        };
    }

}
