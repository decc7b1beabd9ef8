using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.Models.BarcodeModel;
using ZendeRix.Models.Gantt;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.Kits;
using ZendeRix.Models.Ledgers;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.User;
using System;
using System.Data;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        public static async Task Get(BarcodeSingle data, string? ID, Constants.ItemType _itemType, string strickerQty)
        {
            #region Items >>>
            if (_itemType == Constants.ItemType.Items)
            {
                var safeId = PelbeVanDb.MEs(ID ?? string.Empty);
                string query = "SELECT * FROM items WHERE uid = '" + safeId + "' AND `v` != 'dis'";
                Items? i = null;
                await foreach (var item in PelbeVanDb.MySQLStreamAsync<Items>(query, r => new Items
                {
                    UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                    Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                    NameAli = r.IsDBNull("NameAli") ? string.Empty : r.GetString("NameAli"),
                    Quantityin = r.IsDBNull("Quantityin") ? string.Empty : r.GetString("Quantityin"),
                    Category = r.IsDBNull("Category") ? string.Empty : r.GetString("Category"),
                    BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                    SellingPrice = r.IsDBNull("SellingPrice") ? null : r.GetDouble("SellingPrice"),
                    VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT"),
                    Disc = r.IsDBNull("Disc") ? null : r.GetDouble("Disc"),
                    Supplier = r.IsDBNull("Supplier") ? string.Empty : r.GetString("Supplier"),
                    Location = r.IsDBNull("Location") ? string.Empty : r.GetString("Location"),
                    Description = r.IsDBNull("Description") ? string.Empty : r.GetString("Description"),
                    Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                    MRP = r.IsDBNull("MRP") ? null : r.GetDouble("MRP"),
                    Size = r.IsDBNull("size") ? string.Empty : r.GetString("size"),
                    Brand = r.IsDBNull("Brand") ? string.Empty : r.GetString("Brand"),
                    SellingPrice1 = r.IsDBNull("SellingPrice1") ? null : r.GetDouble("SellingPrice1"),
                    SellingPrice2 = r.IsDBNull("SellingPrice2") ? null : r.GetDouble("SellingPrice2"),
                    SellingPriceCtn = r.IsDBNull("SellingPriceCtn") ? null : r.GetDouble("SellingPriceCtn"),
                    Mfgdate = r.IsDBNull("mfgdate") ? string.Empty : r.GetString("mfgdate"),
                    Expdate = r.IsDBNull("expdate") ? string.Empty : r.GetString("expdate"),
                    V = r.IsDBNull("v") ? string.Empty : r.GetString("v"),
                    Moredetails = (r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails"))
                        .TryDeserialize<more_details>() ?? new more_details()
                }))
                {
                    i = item;
                    break; // only first row required
                };

                if (i != null)
                {
                    var code = i.Moredetails?.CentralSyncId ?? string.Empty;
                    var nick = i.Moredetails?.StockDetails?.nick ?? string.Empty;

                    var mfg = (i.Mfgdate ?? string.Empty).NormalizeDate();
                    var exp = (i.Expdate ?? string.Empty).NormalizeDate();

                    data.UniqId = Guid.NewGuid().ToString("N");
                    data.code = i.Code ?? string.Empty;
                    data.id = string.IsNullOrEmpty(code)
                        ? !string.IsNullOrEmpty(data.code) ? data.code : ID!
                        : $"{PelbevanPref._orgRules.CentralBarcodePrefix}{code}";
                    data.UID = ID!;
                    data.name = i.Name ?? string.Empty;
                    data.NameAli = i.NameAli ?? string.Empty;
                    data.MRP = i.MRP ?? 0;
                    data.SP = i.SellingPrice ?? 0;
                    data.Tax = i.VAT ?? 0;
                    data.OP = i.SellingPrice1 ?? 0;
                    data.WP = i.SellingPrice2 ?? 0;
                    data.SPCtn = i.SellingPriceCtn ?? 0;
                    data.size = i.Size ?? string.Empty;
                    data.Qty = strickerQty;
                    data.Supplier = i.Supplier ?? string.Empty;
                    data.Location = i.Location ?? string.Empty;
                    data.Desc = i.Description ?? string.Empty;
                    data.qtyin = i.Quantityin ?? string.Empty;
                    data.BuyingPrice = i.BuyingPrice ?? 0;
                    data.Brnd = i.Brand ?? string.Empty;
                    data.Deprt = i.Category ?? string.Empty;
                    data.ManDate = mfg?.ToString("dd-MM-yyyy") ?? string.Empty;
                    data.ManufactureDate = i.Mfgdate ?? string.Empty;
                    data.ExpireDate = exp?.ToString("dd-MM-yyyy") ?? string.Empty;
                    data.Color = await PelbeVanDb.MySQLStringAsync("SELECT coalesce(moredetails->>'$.StockDetails.Colour','') FROM items WHERE moredetails!='' AND uid='" + safeId + "'");
                    data.ArticleNo = await PelbeVanDb.MySQLStringAsync("SELECT coalesce(moredetails->>'$.StockDetails.ArticleNo','') FROM items WHERE moredetails!='' AND uid='" + safeId + "'");
                    data.Pattern = await PelbeVanDb.MySQLStringAsync("SELECT coalesce(moredetails->>'$.StockDetails.Pattern','') FROM items WHERE moredetails!='' AND uid='" + safeId + "'");
                    await data.items.FromDB(data.UID, false);
                    data.Nick = string.IsNullOrEmpty(nick) ? data.items.moredetails.StockDetails.nick : nick;
                }
            }
            #endregion
            #region Codes >>>
            else if (_itemType == Constants.ItemType.Child)
            {
                var UID = PelbeVanDb.MEs(ID);
                data.UID = data.id = UID;
                data.name = await PelbeVanDb.MySQLStringAsync("select `Name` FROM `codeadv` WHERE Code='" + UID + "'");
                data.NameAli = await PelbeVanDb.MySQLStringAsync("select `Alias` FROM `codeadv` WHERE Code='" + UID + "'");
                data.MRP = (await PelbeVanDb.MySQLStringAsync("select `mrp` FROM `codeadv` WHERE Code='" + UID + "'")).ToDouble();
                data.code = await PelbeVanDb.MySQLStringAsync("select `Code` FROM `codeadv` WHERE Code='" + UID + "'");
                data.SP = data.SPCtn = (await PelbeVanDb.MySQLStringAsync("select `price` FROM `codeadv` WHERE Code='" + UID + "'")).ToDouble();
                data.Tax = (await PelbeVanDb.MySQLStringAsync("select `VAT` FROM `codeadv` c LEFT OUTER JOIN (select `VAT`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'")).ToDouble();
                data.OP = (await PelbeVanDb.MySQLStringAsync("select `price1` FROM `codeadv` WHERE `Code`='" + UID + "'")).ToDouble();
                data.WP = (await PelbeVanDb.MySQLStringAsync("select `price2` FROM `codeadv` WHERE `Code`='" + UID + "'")).ToDouble();
                data.size = await PelbeVanDb.MySQLStringAsync("select `size` FROM `codeadv` WHERE `Code`='" + UID + "'");
                data.Desc = string.Empty;
                data.qtyin = await PelbeVanDb.MySQLStringAsync("select `qtyin` FROM `codeadv` WHERE `Code`='" + UID + "'");
                data.UniqId = Guid.NewGuid().ToString("N");
                data.Qty = strickerQty;
                data.Brnd = await PelbeVanDb.MySQLStringAsync("select `Brand` FROM `codeadv` c LEFT OUTER JOIN (select `Brand`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");
                data.Deprt = await PelbeVanDb.MySQLStringAsync("select `Category` FROM `codeadv` c LEFT OUTER JOIN (select `Category`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");
                data.Color = await PelbeVanDb.MySQLStringAsync(@"select `Colour` FROM `codeadv` c LEFT OUTER JOIN (select `UID`,coalesce(moredetails->>'$.StockDetails.Colour','') AS 'Colour' FROM items WHERE moredetails NOT IN ('','{}')  )
                        i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");
                data.Pattern = await PelbeVanDb.MySQLStringAsync(@"select `Pattern` FROM `codeadv` c LEFT OUTER JOIN (select `UID`,coalesce(moredetails->>'$.StockDetails.Pattern','') AS 'Pattern' FROM items WHERE moredetails NOT IN ('','{}') 
                        ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");
                data.ManufactureDate = await PelbeVanDb.MySQLStringAsync("select `mfgdate` FROM `codeadv` c LEFT OUTER JOIN (select `mfgdate`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");
                data.ExpireDate = await PelbeVanDb.MySQLStringAsync("select `expdate` FROM `codeadv` c LEFT OUTER JOIN (select `expdate`,`UID` FROM `items` ) i ON i.`UID`=c.`maincode` WHERE `Code`='" + UID + "'");

                await data.items.FromDB(data.id, true);
            }
            #endregion
        }
    }
}
