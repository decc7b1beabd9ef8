using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.cs
{
    /// <summary>
    /// The picture files and listing hand-offs the library needs while it pushes an item to an
    /// online store (IPelbeVanOnlineItemHelper, registered through PelbeVanOnlineItemHelper2.SetService).
    /// The item's pictures are the files of the pictures folder named after it: pics\&lt;uid&gt;.ext
    /// (the main picture) and pics\&lt;uid&gt;_N.ext (the others).
    /// </summary>
    public class PelbeVanOnlineItemDesktop : IPelbeVanOnlineItemHelper
    {
        private const string PicsFolder = "pics";
        private const string NoFile = "nofilefound";
        private static readonly string[] PictureExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" };

        /// <summary>The item's main picture as Base64, "" when the item has none.</summary>
        public string GetBase64ForUID(string uid)
        {
            var main = Pictures(uid).FirstOrDefault();
            if (main == null) return "";
            try { return Convert.ToBase64String(File.ReadAllBytes(main)); }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        /// <summary>Full paths of the item's pictures, main first (ten at most with tendimg); "nofilefound" alone when it has none.</summary>
        public ObservableCollection<string> picturesounlinesave(string uid, bool tendimg = false)
        {
            var list = Pictures(uid).Select(Path.GetFullPath).ToList();
            if (tendimg) list = list.Take(10).ToList();
            return new ObservableCollection<string>(list.Count == 0 ? new List<string> { NoFile } : list);
        }

        /// <summary>The listing template's picture list (at most ten pictures) written to &lt;uid&gt;.txt; a non-template clears it.</summary>
        public void PersistListTemplate(string uid, bool isTemplate)
        {
            if (!isTemplate)
            {
                File.Delete(ListFile(uid));
                return;
            }
            WriteList(uid, picturesounlinesave(uid, true).Where(p => p != NoFile));
        }

        /// <summary>
        /// The picture list the store sync uploads, written to &lt;uid&gt;.txt in the program folder:
        /// the extra pictures (the main one goes as the product picture), all of them when online.
        /// </summary>
        public void PersistList(string uid, bool online)
        {
            var pictures = Pictures(uid).Select(Path.GetFullPath).ToList();
            WriteList(uid, online ? pictures : pictures.Skip(1));
        }

        /// <summary>Stores the image details text ("json;uid") on the item (moredetails.imgjson).</summary>
        public void SaveImgDetails(string imagedetails, string uid)
        {
            Task.Run(() => PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `moredetails` = JSON_SET(COALESCE(`moredetails`, JSON_OBJECT()), '$.imgjson', @img) WHERE `UID` = @uid;",
                new Dictionary<string, object?> { ["@img"] = imagedetails ?? "", ["@uid"] = uid ?? "" })).GetAwaiter().GetResult();
        }

        /// <summary>The full picture list of an item already online, and its image details.</summary>
        public void PersistListOnline(string imagedetails, string uid)
        {
            PersistList(uid, true);
            SaveImgDetails(imagedetails, uid);
        }

        /// <summary>Empty when the item was never sent to the Valtero store, otherwise its stored Valtero id (the Woo sync reads the Woo id).</summary>
        public string ArticleUpdateCheck(string uid)
        {
            var id = Task.Run(() => PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`moredetails`->>'$.ecom.Valtero.id', '') FROM `items` WHERE `UID` = @uid LIMIT 1;",
                new Dictionary<string, object?> { ["@uid"] = uid ?? "" })).GetAwaiter().GetResult();
            return id == "null" ? "" : (id ?? "");
        }

        /// <summary>
        /// Sends the item to the Valtero store (its name, prices, stock, description and main
        /// picture): "New" creates the product, "Update" changes the one of the stored id. The
        /// store's product id, or -1 on failure.
        /// </summary>
        public async Task<int> PostValtero(string uid, string updatestatus)
        {
            var valtero = SettingsModel._PelbevanSet.ecom.valtero;
            var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.UID == uid);
            if (item == null || string.IsNullOrEmpty(valtero.valteroServer)) return -1;
            bool isNew = !string.Equals(updatestatus, "Update", StringComparison.OrdinalIgnoreCase);
            var payload = new
            {
                Key = valtero.valteroKey,
                pass = valtero.jheelsecret,
                id = isNew ? "" : ArticleUpdateCheck(uid),
                uid = item.UID,
                name = item.Name,
                namealias = item.NameAli,
                code = item.code,
                price = item.SellingPrice,
                mrp = item.MRP,
                tax = item.VAT,
                stock = item.Qty,
                category = item.Category,
                brand = item.Brand,
                description = item.Description,
                image = GetBase64ForUID(uid)
            };
            Responsex reply = await ZendeRixHelper.RestPost(isNew ? "pelbevan_products_add" : "pelbevan_products_update", payload, valtero.valteroServer);
            if (reply == null || !reply.success) return -1;
            if (int.TryParse((reply.data ?? "").Trim().Trim('"'), out var id)) return id;
            try { return JsonConvert.DeserializeAnonymousType(reply.data ?? "", new { id = 0 })?.id ?? -1; }
            catch (JsonException) { return -1; }
        }

        /// <summary>The item's picture as the store sync left it, saved at the item's file path (folder + name) when both are known.</summary>
        public void oNlinepictures(object picture, string fileName, string filePath)
        {
            if (picture == null || string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(filePath)) return;
            try
            {
                Directory.CreateDirectory(filePath);
                var target = Path.Combine(filePath, Path.GetFileName(fileName));
                switch (picture)
                {
                    case byte[] bytes:
                        File.WriteAllBytes(target, bytes);
                        break;
                    case System.Drawing.Image image:
                        image.Save(target);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("oNlinepictures: " + ex.Message);
            }
        }

        private static IEnumerable<string> Pictures(string uid)
        {
            if (string.IsNullOrWhiteSpace(uid) || !Directory.Exists(PicsFolder)) return Enumerable.Empty<string>();
            bool IsPicture(string f) => PictureExtensions.Contains(Path.GetExtension(f).ToLowerInvariant());
            var main = Directory.EnumerateFiles(PicsFolder, uid + ".*").Where(IsPicture);
            var more = Directory.EnumerateFiles(PicsFolder, uid + "_*.*").Where(IsPicture).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
            return main.Concat(more).ToList();
        }

        private static string ListFile(string uid) => AppDomain.CurrentDomain.BaseDirectory + uid + ".txt";

        private static void WriteList(string uid, IEnumerable<string> paths) => File.WriteAllLines(ListFile(uid), paths);
    }
}
