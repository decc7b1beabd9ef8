/*
 * Builds an Ecwid product from one local item and sends it to the store over REST. The public sync
 * method blocks on the async one, which loads the item, fills the product, then either PUTs to the
 * stored product id or POSTs a new product and reads the new id from the reply. Only once a
 * product id is known is the main picture uploaded, after PictureBytes turns it into bytes. The
 * caller gets the id (or -1), success, the stored variant id and the reply text.
 */
using System.IO;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Models;
using ZendeRix.Models.ecwid;

namespace ZendeRix.cs
{
    /// <summary>
    /// Pushes one local item to the Ecwid store (cs/PelbeVanOnlineItemHelper.SyncOnlineItems):
    /// its name, taxed price, stock, description and category, then its main picture.
    /// </summary>
    public class EcwidMethods
    {
        /// <summary>
        /// Sends item <paramref name="uid"/>: with "Update" and a stored Ecwid id the product is
        /// changed, otherwise it is created. Gives the product id (-1 on failure), whether it
        /// worked, the item's combination id and the store's reply.
        /// </summary>
        public (int, bool, string, string) EcwidSync(string uid, string updatestatus, object? picture)
            => Task.Run(() => EcwidSyncAsync(uid, updatestatus, picture)).GetAwaiter().GetResult();

        private static async Task<(int, bool, string, string)> EcwidSyncAsync(string uid, string updatestatus, object? picture)
        {
            var settings = SettingsModel._PelbevanSet.ecom.ecwid;
            var item = new ItemsModel.ItemsMain();
            // With no server address, or when the item can't be loaded, nothing is sent and the
            // failure tuple comes back with empty strings.
            if (string.IsNullOrEmpty(settings.EcwidServer) || !await item.FromDB(uid, false))
                return (-1, false, "", "");

            string storedId = item.moredetails?.ecom?.Ecwid?.id ?? "";
            string variantId = item.moredetails?.ecom?.Ecwid?.variantId ?? "";
            // Stock is floored to a whole count (4.7 becomes 4), and the taxed price goes through
            // Math.Round's default to-even rule (12.5 becomes 12).
            var product = new ecwiditems
            {
                sku = item.UID,
                name = item.Name,
                price = Math.Round(ZendeRixHelper.TaxCalc(item.SellingPrice, item.VAT)),
                quantity = (int)Math.Floor(await PelbeVanItemHelper.GetCurrentStock(item.uidx)),
                description = item.Description,
            };
            int categoryId = ZendeRixHelper.ConvertToInt(item.moredetails?.moreDetials?.categoryid ?? "");
            // Only a positive category id is attached, as both a listed category and the default
            // one.
            if (categoryId > 0)
            {
                product.categoryIds.Add(categoryId);
                product.defaultCategoryId = categoryId;
            }

            var client = new RestClient(settings.EcwidServer);
            // An update needs both the word "Update" (any case) and a stored id above zero; with
            // storedId "" a new product is posted to .../products even when an update was asked
            // for.
            bool update = string.Equals(updatestatus, "Update", StringComparison.OrdinalIgnoreCase) && ZendeRixHelper.ConvertToInt(storedId) > 0;
            var request = new RestRequest($"api/v3/{settings.EcwidShopid}/products" + (update ? "/" + storedId : ""), update ? Method.Put : Method.Post);
            request.AddHeader("accept", "application/json");
            request.AddHeader("Authorization", "Bearer " + settings.Ecwidsecret);
            request.AddParameter("application/json", JsonConvert.SerializeObject(product, ZendeRixHelper.JsonSettings), ParameterType.RequestBody);
            var response = await client.ExecuteAsync(request);
            string content = response.Content ?? "";
            if (!response.IsSuccessful)
                return (-1, false, variantId, content);

            // An update reuses the stored id, since its reply isn't parsed; a create reads the id
            // from the reply, giving -1 when it is absent.
            int id = update ? ZendeRixHelper.ConvertToInt(storedId) : (int)(JsonConvert.DeserializeObject<ecwid_insert_id>(content)?.id ?? -1);
            if (id <= 0)
                return (-1, false, variantId, content);

            byte[]? image = PictureBytes(picture);
            // The upload address contains the product id, so the upload waits until that id is
            // known; the returned tuple does not depend on the upload's reply.
            if (image != null)
            {
                var upload = new RestRequest($"api/v3/{settings.EcwidShopid}/products/{id}/image", Method.Post);
                upload.AddHeader("Authorization", "Bearer " + settings.Ecwidsecret);
                upload.AddParameter("image/jpeg", image, ParameterType.RequestBody);
                await client.ExecuteAsync(upload);
            }
            return (id, true, variantId, content);
        }

        /// <summary>The picture as JPEG bytes: stored bytes as they are, a loaded image encoded; null for none.</summary>
        internal static byte[]? PictureBytes(object? picture)
        {
            switch (picture)
            {
                // An empty byte array falls through to default, so it gives null and no upload is
                // made.
                case byte[] bytes when bytes.Length > 0:
                    return bytes;
                case System.Drawing.Image img:
                    using (var ms = new MemoryStream())
                    {
                        // A loaded image is encoded as JPEG to match the image/jpeg body type of
                        // the upload.
                        img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        return ms.ToArray();
                    }
                default:
                    return null;
            }
        }
    }
}
