using MySqlConnector;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.BarcodeModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.Sealed;
using static ZendeRix.DataAccess.PelbeVanDb;
using static ZendeRix.ZendeRixHelper;


namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// Fills one label record for a main item or a variant code. Any other item type leaves
        /// data untouched, as does a main id with no matching row.
        /// </summary>
        public static async Task GetItemDataFast(BarcodeSingle data, ItemType _itemType, string ID, int strickerQty)
        {
            if (_itemType == ItemType.Main)
            {
                // Rows whose v column is 'dis' are never matched.
                var q = $"SELECT * FROM items WHERE uid = '{MEs(ID)}' AND `v` != 'dis'";
                Items? item = null;

                await foreach (var s in MySQLStreamAsync(q, r => new Items
                {
                    UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                    Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                    NameAli = r.IsDBNull("NameAli") ? string.Empty : r.GetString("NameAli"),
                    Quantityin = r.IsDBNull("Quantityin") ? string.Empty : r.GetString("Quantityin"),
                    Category = r.IsDBNull("Category") ? string.Empty : r.GetString("Category"),
                    BuyingPrice = r.IsDBNull("BuyingPrice") ? (double?)null : r.GetDouble("BuyingPrice"),
                    SellingPrice = r.IsDBNull("SellingPrice") ? (double?)null : r.GetDouble("SellingPrice"),
                    VAT = r.IsDBNull("VAT") ? (double?)null : r.GetDouble("VAT"),
                    Disc = r.IsDBNull("Disc") ? (double?)null : r.GetDouble("Disc"),
                    Supplier = r.IsDBNull("Supplier") ? string.Empty : r.GetString("Supplier"),
                    Location = r.IsDBNull("Location") ? string.Empty : r.GetString("Location"),
                    Description = r.IsDBNull("Description") ? string.Empty : r.GetString("Description"),
                    Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                    MRP = r.IsDBNull("MRP") ? (double?)null : r.GetDouble("MRP"),
                    Size = r.IsDBNull("size") ? string.Empty : r.GetString("size"),
                    Brand = r.IsDBNull("Brand") ? string.Empty : r.GetString("Brand"),
                    SellingPrice1 = r.IsDBNull("SellingPrice1") ? (double?)null : r.GetDouble("SellingPrice1"),
                    SellingPrice2 = r.IsDBNull("SellingPrice2") ? (double?)null : r.GetDouble("SellingPrice2"),
                    SellingPriceCtn = r.IsDBNull("SellingPriceCtn") ? (double?)null : r.GetDouble("SellingPriceCtn"),
                    Mfgdate = r.IsDBNull("mfgdate") ? string.Empty : r.GetString("mfgdate"),
                    Expdate = r.IsDBNull("expdate") ? string.Empty : r.GetString("expdate"),
                    V = r.IsDBNull("v") ? string.Empty : r.GetString("v"),
                    Moredetails = TryDeserialize<more_details>(r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")) ?? new more_details()
                }))
                {
                    // Only the first row is used, and break stops reading the rest of the stream.
                    item = s;
                    break;
                }


                if (item is not null)
                {
                    data.CentralSyncId = item.Moredetails?.CentralSyncId ?? string.Empty;

                    var nick = item.Moredetails?.StockDetails?.nick ?? string.Empty;
                    var mfgDate = NormalizeDate(item.Mfgdate ?? string.Empty);
                    var expDate = NormalizeDate(item.Expdate ?? string.Empty);


                    // Each call gets a new 32-hex-digit id without dashes.
                    data.UniqId = Guid.NewGuid().ToString("N");
                    data.code = item.Code ?? string.Empty;
                    // A central sync id takes precedence, so the label id becomes the prefix plus
                    // that id. For example, prefix P and sync id 42 give P42. Without a sync id,
                    // the item code is used, and the plain ID only when the code is empty.
                    data.id = string.IsNullOrEmpty(data.CentralSyncId)
                        ? (!string.IsNullOrEmpty(data.code) ? data.code : ID)
                        : PelbevanPref._orgRules.CentralBarcodePrefix + data.CentralSyncId;

                    data.UID = ID;
                    data.name = item.Name ?? string.Empty;
                    data.NameAli = item.NameAli ?? string.Empty;
                    data.MRP = item.MRP ?? default;
                    data.SP = item.SellingPrice ?? default;

                    data.Tax = item.VAT ?? default;

                    data.OP = item.SellingPrice1 ?? default;
                    data.WP = item.SellingPrice2 ?? default;
                    data.SPCtn = item.SellingPriceCtn ?? default;

                    data.size = item.Size ?? string.Empty;
                    // The label count comes from the caller, not from stock.
                    data.Qty = strickerQty;
                    data.Supplier = item.Supplier ?? string.Empty;
                    data.Location = item.Location ?? string.Empty;
                    data.Desc = item.Description ?? string.Empty;
                    data.qtyin = item.Quantityin ?? string.Empty;
                    data.BuyingPrice = item.BuyingPrice ?? default;
                    data.Brnd = item.Brand ?? string.Empty;
                    data.Deprt = item.Category ?? string.Empty;
                    // ManDate and ExpireDate are dd-MM-yyyy text, and a null from NormalizeDate
                    // gives an empty string. ManufactureDate keeps the stored text as it is.
                    data.ManDate = (mfgDate?.ToString("dd-MM-yyyy") ?? string.Empty);
                    data.ManufactureDate = item.Mfgdate ?? string.Empty;
                    data.ExpireDate = (expDate?.ToString("dd-MM-yyyy") ?? string.Empty);
                    // Rows with an empty moredetails are skipped here.
                    data.Color = await MySQLStringAsync($"SELECT coalesce(moredetails->>'$.StockDetails.Colour','') FROM items WHERE moredetails!='' AND uid='{MEs(ID)}'", "");
                    data.ArticleNo = await MySQLStringAsync($"SELECT coalesce(moredetails->>'$.StockDetails.ArticleNo','') FROM items WHERE moredetails!='' AND uid='{MEs(ID)}'", "");
                    data.Pattern = await MySQLStringAsync($"SELECT coalesce(moredetails->>'$.StockDetails.Pattern','') FROM items WHERE moredetails!='' AND uid='{MEs(ID)}'", "");

                    await data.items.FromDB(data.UID);
                    // The nick from the row read above wins. The record loaded by FromDB is only
                    // the fallback, so FromDB must run first.
                    data.Nick = string.IsNullOrEmpty(nick) ? data.items.moredetails.StockDetails.nick : nick;
                }
            }

            else if (_itemType == ItemType.Child)
            {
                var UidCode = MEs(ID);
                // Both UID and id hold the MEs form of ID, not the raw ID as in the main branch.
                data.UID = data.id = UidCode;
                data.name = await MySQLStringAsync($"select `Name` FROM `codeadv` WHERE Code='{UidCode}'", "");
                data.NameAli = await MySQLStringAsync($"select `Alias` FROM `codeadv` WHERE Code='{UidCode}'", "");
                data.MRP = ToDouble(await MySQLStringAsync($"select `mrp` FROM `codeadv` WHERE Code='{UidCode}'", ""));
                data.code = await MySQLStringAsync($"select `Code` FROM `codeadv` WHERE Code='{UidCode}'", "");
                // A variant has one price, so the carton price copies the selling price.
                data.SPCtn = data.SP = ToDouble(await MySQLStringAsync($"select `price` FROM `codeadv` WHERE Code='{UidCode}'", ""));
                // VAT, brand, category, colour, pattern and dates come from the parent item
                // through maincode. Because of the LEFT join, a variant with no parent row still
                // returns a row, with these columns null.
                data.Tax = ToDouble(await MySQLStringAsync($"select `VAT` FROM `codeadv` c LEFT OUTER JOIN (select `VAT`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", ""));
                data.OP = ToDouble(await MySQLStringAsync($"select `price1` FROM `codeadv` WHERE `Code`='{UidCode}'", ""));
                data.WP = ToDouble(await MySQLStringAsync($"select `price2` FROM `codeadv` WHERE `Code`='{UidCode}'", ""));
                data.size = await MySQLStringAsync($"select `size` FROM `codeadv` WHERE `Code`='{UidCode}'", "");
                // Variants never carry a description.
                data.Desc = "";
                data.qtyin = await MySQLStringAsync($"select `qtyin` FROM `codeadv` WHERE `Code`='{UidCode}'", "");
                data.UniqId = Guid.NewGuid().ToString("N");
                data.Qty = strickerQty;
                data.Brnd = await MySQLStringAsync($"select `Brand` FROM `codeadv` c LEFT OUTER JOIN (select `Brand`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");
                data.Deprt = await MySQLStringAsync($"select `Category` FROM `codeadv` c LEFT OUTER JOIN (select `Category`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");
                // Parent rows whose moredetails is '' or '{}' drop out of the join. The doubled
                // braces are the literal {} inside the interpolated string.
                data.Color = await MySQLStringAsync($@"select `Colour` FROM `codeadv` c LEFT OUTER JOIN (select `UID`,coalesce(moredetails->>'$.StockDetails.Colour','') AS 'Colour' FROM items WHERE moredetails NOT IN ('','{{}}')  )
                        i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");
                data.Pattern = await MySQLStringAsync($@"select `Pattern` FROM `codeadv` c LEFT OUTER JOIN (select `UID`,coalesce(moredetails->>'$.StockDetails.Pattern','') AS 'Pattern' FROM items WHERE moredetails NOT IN ('','{{}}') 
                        ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");

                data.ManufactureDate = await MySQLStringAsync($"select `mfgdate` FROM `codeadv` c LEFT OUTER JOIN (select `mfgdate`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");

                data.ExpireDate = await MySQLStringAsync($"select `expdate` FROM `codeadv` c LEFT OUTER JOIN (select `expdate`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='{UidCode}'", "");

                await data.items.FromDB(data.id, true);
            }
        }
    }
}
