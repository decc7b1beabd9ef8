using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ecwid.productadd;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;

namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
        /// <summary>
        /// Pushes local items to the store named in searchdetails.onlinestore, which is VALTERO,
        /// ECWID or WOO. It then writes the returned remote ids back into each item's moredetails
        /// JSON. When update is false it picks items with no stored id for that store. When update
        /// is true it picks items flagged verify='Update' that already have an id. A non-empty ID
        /// narrows the work to that item, or in ECWID Article mode to every item sharing its
        /// article prefix. sincaitems.UID is used only for the Article-mode total stock lookup.
        /// </summary>
        public async Task PelbeVanOnlineItembtn(ItemsModel mainmodel, ZendeRix.Models.Sealed.OnlineItemRow sincaitems, bool update, string ID)
        {
            try
            {
                // With no store chosen nothing is queried and the user is asked to select one.
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {
                    // This one instance is reused for every item below. When an item's moredetails
                    // is not valid JSON, the object left from the previous item (or this empty
                    // default on the first) is modified and saved in its place.
                    var more_det = new ItemsModel.more_details();
                    var storename = mainmodel.searchdetails.onlinestore;
                    List<ZendeRix.Models.Sealed.OnlineItemRow> Onlineitems = null;
                    List<ZendeRix.Models.Sealed.VariantTypeRow> Onlineitems_varaint = null;
                    Models.telvara.items.itemlist jhelItems = new Models.telvara.items.itemlist();

                    string baseQuery = "SELECT items.UID,items.Name,Description,items.SellingPrice,items.BuyingPrice,items.Quantityin,items.Disc,items.VAT,\r\nitems.code,items.verify,v,COALESCE(moredetails->> '$.moreDetials.categoryid', '') as 'category_id',\r\nCOALESCE(moredetails->> '$.moreDetials.SubCat', '') as 'SubCat',COALESCE(moredetails->> '$.moreDetials.Subsubcat', '') as 'Subsubcat',\r\n'' as 'wooid',stock.Stock FROM items left join stock on items.UID = stock.uid";

                    // Prepare the appropriate SQL query based on the online store
                    string webId = "";
                    // Store names are compared exactly and case-sensitively.
                    if (storename == "VALTERO")
                    {
                        webId = "COALESCE(moredetails->> '$.ecom.Valtero.id', '')";
                        // The store-specific query replaces the generic one only when this probe
                        // returns non-null. Otherwise baseQuery keeps '' as wooid and has no MRP,
                        // variantId, Colour or size column.
                        if (await PelbeVanDb.MySQLStringAsync($"SELECT {webId} FROM items") != null)
                        {
                            // SellingPrice comes back VAT-inclusive and unrounded here, e.g. 100
                            // at VAT 5 gives 105. This query has no SubCat or Subsubcat column.
                            baseQuery = "SELECT items.UID,items.Name,items.Description,\r\n(items.SellingPrice + items.SellingPrice * items.VAT/100) AS 'SellingPrice',items.BuyingPrice,items.Quantityin,items.Disc,items.VAT,items.code,\r\nitems.verify,v,COALESCE(moredetails->> '$.moreDetials.categoryid', '') as 'category_id',COALESCE(moredetails->> '$.ecom.Valtero.id', '') as 'wooid',\r\nstock.Stock FROM items left join stock on items.UID = stock.uid";
                        }
                    }
                    else if (storename == "ECWID")
                    {
                        string holed = "";
                        string varaint = "";
                        // webId is a SQL fragment spliced into the WHERE clauses below. Comparing
                        // it with '' picks items not yet pushed to this store. The JSON_VALID
                        // guard makes rows with invalid moredetails yield '' instead of failing,
                        // so such rows count as not yet pushed.
                        webId = "(coalesce((CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.ecom.Ecwid.id' ELSE '' END), ''))";
                        holed = "(CASE WHEN JSON_VALID(items.moredetails)\r\nTHEN items.moredetails->> '$.ecom.Ecwid.variantId' ELSE '' END) as 'variantId'";
                        // This join can return one row per matching itemvariant row for the same
                        // item UID. The build loop further down merges those rows by sku.
                        varaint = "left outer join itemvariant v on v.refno=items.UID";
                        if (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->> '$.ecom.Ecwid.id', '') FROM items") != null)
                        {
                            // SellingPrice stays without VAT here because VAT is applied later
                            // through TaxCalc, while BuyingPrice is rounded. The variantId column
                            // lets an update PUT to an existing combination instead of posting a
                            // new one.
                            baseQuery = $"SELECT items.UID,items.size,items.Name,(CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.img.loc' ELSE '' END)  as 'Eimg',(CASE WHEN JSON_VALID(items.moredetails)\r\nTHEN items.moredetails->> '$.StockDetails.Colour' ELSE '' END) as 'Colour',Description,items.Brand,items.SellingPrice,\r\nround(items.BuyingPrice) as 'BuyingPrice',items.Quantityin,items.Disc,items.VAT,items.code,items.verify,items.v,(CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.moreDetials.categoryid' ELSE '' END) as 'category_id',(CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.moreDetials.SubCat' ELSE '' END)  as 'SubCat',(CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.moreDetials.Subsubcat' ELSE '' END)  as 'Subsubcat',(CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.ecom.Ecwid.id' ELSE '' END) as 'wooid',{holed},stock.Stock FROM items left join stock on items.UID = stock.uid {varaint}";
                        }
                    }
                    else if (storename == "WOO")
                    {
                        webId = "COALESCE(moredetails->> '$.ecom.Woo.id', '')";
                        if (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->> '$.ecom.Woo.id', '') FROM items") != null)
                        {
                            // SellingPrice is VAT-inclusive and rounded, e.g. 99.5 at VAT 5 is
                            // round(104.475) = 104, and Stock is rounded too. This is the only
                            // query that selects MRP.
                            baseQuery = "SELECT items.UID,items.Name,items.MRP,items.Description,\r\nround(items.SellingPrice + items.SellingPrice * items.VAT/100) AS 'SellingPrice',items.BuyingPrice,items.Quantityin,items.Disc,items.VAT,\r\nitems.code,items.verify,v,COALESCE(moredetails->> '$.moreDetials.categoryid', '') as 'category_id',\r\nCOALESCE(moredetails->> '$.moreDetials.SubCat', '') as 'SubCat',COALESCE(moredetails->> '$.moreDetials.Subsubcat', '') as 'Subsubcat',\r\nCOALESCE(moredetails->> '$.ecom.Woo.id', '') as 'wooid',round(stock.Stock) as 'Stock' FROM items left join stock on items.UID = stock.uid";
                        }
                    }

                    var mmd = sincaitems.Stock;

                    #region Fetching Items

                    // Update Existing Products Items

                    if (update)
                    {
                        if (!string.IsNullOrEmpty(ID))
                        {
                            if (storename == "ECWID" && SettingsModel._PelbevanSet.ecom.ecwid.Article)
                            {
                                var article = await PelbeVanDb.MySQLStringAsync($"SELECT (CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) as 'Description' FROM items WHERE UID = '{SqlEscape(ID)}' ORDER BY size ASC");
                                // Cuts the article number down to the part before its first
                                // hyphen, but only when that hyphen sits between two word
                                // characters. Example: "AB12-RED-M" becomes "AB12-" after the
                                // first Substring and "AB12" after the second. An article with no
                                // such hyphen is used whole.
                                if (Regex.IsMatch(article, @"\b-\b"))
                                {
                                    article = article.Substring(0, article.IndexOf("-") + 1);
                                    article = article.Substring(0, article.IndexOf("-"));
                                }
                                Onlineitems = [];
                                // AND binds tighter than OR in MySQL, so this reads as (status
                                // filter AND ArticleNo LIKE 'prefix-%') OR ArticleNo LIKE
                                // 'prefix'. A row whose ArticleNo equals the bare prefix is
                                // returned whatever its verify flag or stored Ecwid id. Escaping
                                // covers quotes only, so a % or _ inside the article still acts as
                                // a LIKE wildcard. This is the only reader that maps Colour and
                                // size.
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"{baseQuery} WHERE (verify='Update' or verify='' or ({webId}='')) AND\r\n(CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlEscape(article)}-%' or (CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlEscape(article)}' ORDER BY size ASC",
                                r => new ZendeRix.Models.Sealed.OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    Colour = PelbeVanDb.SafeStr(r, "Colour"),
                                    size = PelbeVanDb.SafeStr(r, "size"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                                {
                                    Onlineitems.Add(complaint);
                                }
                            }
                            else
                            {
                                Onlineitems_varaint = [];
                                // Each element of the item's $.Variants JSON array becomes one
                                // row, with Qty rounded to a whole number. Only this ID's
                                // itemvariant rows are read.
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"SELECT  t.Type  ,t.Name,t.Price,round(t.Qty) as 'Qty' FROM itemvariant,JSON_TABLE(moredetails->'$.Variants', '$[*]' COLUMNS ( Type VARCHAR(100) PATH '$.Type', Name VARCHAR(100) PATH '$.Name',Qty VARCHAR(100) PATH '$.Qty',Price VARCHAR(100) PATH '$.Price')) AS t WHERE (`refno` = '{SqlEscape(ID)}')",
                                r => new ZendeRix.Models.Sealed.VariantTypeRow
                                {
                                    Type = PelbeVanDb.SafeStr(r, "Type"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Price = PelbeVanDb.SafeStr(r, "Price"),
                                    Qty = PelbeVanDb.SafeStr(r, "Qty"),
                                }))
                                {
                                    Onlineitems_varaint.Add(complaint);
                                }

                                Onlineitems = [];
                                // An update of a single item needs both verify='Update' and an
                                // existing remote id. If either is missing the list is empty and
                                // the user sees "Already Updated".
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"{baseQuery} WHERE verify='Update' AND items.UID = '{SqlEscape(ID)}' AND {webId}!='' ORDER BY size ASC",
                                r => new ZendeRix.Models.Sealed.OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                                {
                                    Onlineitems.Add(complaint);
                                }
                            }
                        }
                        else
                        {
                            Onlineitems = [];
                            await foreach (var complaint in PelbeVanDb.MySQLStreamAsync(baseQuery + $" WHERE verify='Update' AND {webId}!='' ORDER BY size ASC",
                                r => new ZendeRix.Models.Sealed.OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                            {
                                Onlineitems.Add(complaint);
                            }
                        }

                    }
                    else // Create new
                    {
                        if (!string.IsNullOrEmpty(ID))
                        {
                            if (storename == "ECWID" && SettingsModel._PelbevanSet.ecom.ecwid.Article)
                            {
                                var article = await PelbeVanDb.MySQLStringAsync($"SELECT (CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) as 'Description' FROM items WHERE UID = '{SqlEscape(ID)}'");
                                if (Regex.IsMatch(article, @"\b-\b"))
                                {
                                    article = article.Substring(0, article.IndexOf("-") + 1);
                                    article = article.Substring(0, article.IndexOf("-"));
                                }
                                Onlineitems = [];
                                // No verify or stored-id filter applies when creating in Article
                                // mode. Every row matching the prefix comes back, including ones
                                // already pushed.
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"{baseQuery} WHERE (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlEscape(article)}-%' or (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlEscape(article)}' ORDER BY size ASC",
                                r => new ZendeRix.Models.Sealed.OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                                {
                                    Onlineitems.Add(complaint);
                                }
                            }
                            else
                            {
                                Onlineitems_varaint = [];
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"SELECT  t.Type  ,t.Name,t.Price,round(t.Qty) as 'Qty' FROM itemvariant,JSON_TABLE(moredetails->'$.Variants', '$[*]' COLUMNS ( Type VARCHAR(100) PATH '$.Type', Name VARCHAR(100) PATH '$.Name',Qty VARCHAR(100) PATH '$.Qty',Price VARCHAR(100) PATH '$.Price')) AS t WHERE (`refno` = '{SqlEscape(ID)}')",
                                r => new ZendeRix.Models.Sealed.VariantTypeRow
                                {
                                    Type = PelbeVanDb.SafeStr(r, "Type"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Price = PelbeVanDb.SafeStr(r, "Price"),
                                    Qty = PelbeVanDb.SafeStr(r, "Qty"),
                                }))
                                {
                                    Onlineitems_varaint.Add(complaint);
                                }
                                Onlineitems = [];
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"{baseQuery} WHERE ({webId}='') AND items.UID = '{SqlEscape(ID)}' ORDER BY size ASC ",
                                r => new ZendeRix.Models.Sealed.OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                                {
                                    Onlineitems.Add(complaint);
                                }
                            }
                        }
                        else
                        {
                            Onlineitems = [];
                            await foreach (var complaint in PelbeVanDb.MySQLStreamAsync(baseQuery + $" WHERE {webId}='' ORDER BY size ASC;",
                                r => new ZendeRix.Models.Sealed.OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    MRP = Enumerable.Range(0, r.FieldCount).Any(i => r.GetName(i) == "MRP") ? PelbeVanDb.SafeStr(r, "MRP") : "",
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                            {
                                Onlineitems.Add(complaint);
                            }
                        }
                    }


                    #endregion

                    //Result...

                    // Check if Products are to add
                    if (Onlineitems != null)
                    {
                        // An empty result means nothing is pending for this store, which is
                        // reported as "Already Updated". Every branch above assigns a list, so
                        // Onlineitems is never null after them.
                        if (Onlineitems.Count > 0)
                        {
                            // If the user answers anything but Yes, nothing is sent and no message
                            // follows.
                            if ((await MessageBox2.GetService().ShowMD("Are you sure want Add Pelbevan Products to " + storename + "?", "Confirm", MessageBoxButton.YesNo)) == MessageBoxResult.Yes)
                            {

                                if (storename == "VALTERO")
                                {
                                    foreach (ZendeRix.Models.Sealed.OnlineItemRow item in Onlineitems)
                                    {
                                        ZendeRix.Models.telvara.items.Singleitem SingleItems = new ZendeRix.Models.telvara.items.Singleitem();

                                        // The image is looked up by the ID argument, not by
                                        // item.UID, so every item in one call uses the same lookup
                                        // key.
                                        string base64 = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(ID);
                                        SingleItems.add(item.v, item.verify, ZendeRixHelper.ConvertToInt(item.wooid), ZendeRixHelper.ConvertToInt(item.UID), item.Name, ZendeRixHelper.ConvertToInt(item.category_id), base64, "", "", item.Description, ZendeRixHelper.ToDouble(item.SellingPrice), ZendeRixHelper.ToDouble(item.BuyingPrice), item.Quantityin, ZendeRixHelper.ToDouble(item.Disc), ZendeRixHelper.ToDouble(item.VAT), item.code, ZendeRixHelper.ToDouble(item.Stock));
                                        jhelItems.Data.Add(SingleItems);
                                    }
                                    // The item list is serialised to a string and then placed
                                    // inside the JSON body, so the data field travels as JSON text
                                    // nested in JSON.
                                    var cs = new
                                    {
                                        key = SettingsModel._PelbevanSet.ecom.valtero.valteroKey,
                                        secret = SettingsModel._PelbevanSet.ecom.valtero.jheelsecret,
                                        data = JsonConvert.SerializeObject(jhelItems)
                                    };
                                    // The whole batch goes out in one request, and the reply is
                                    // expected to pair each pelbevan_uid with its last_id.
                                    var xbody = await ZendeRixHelper.RestPost("pelbevan_products_add", cs, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                                    var responsex = JsonConvert.DeserializeObject<List<ZendeRix.Models.telvara.items.uiditem>>(xbody.data.ToString());
                                    if (xbody != null)
                                    {
                                        if (xbody.success)
                                        {
                                            // Each returned pair is mapped back to its local item
                                            // through pelbevan_uid. Storing last_id as Valtero.id makes
                                            // webId non-empty, so that item drops out of the
                                            // create queries.
                                            foreach (var item in responsex)
                                            {
                                                var more = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlEscape(Convert.ToString(item.pelbevan_uid)) + "') ");
                                                if (ZendeRixHelper.IsValidJson(more))
                                                {
                                                    more_det = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.more_details>(more);
                                                }
                                                more_det.ecom.Valtero.id = item.last_id;
                                                string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);
                                                // On update the verify flag is also cleared, so the
                                                // item stops matching verify='Update' until it is
                                                // flagged again.
                                                if (!update)
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                        {
                                        "UPDATE `items` SET moredetails = '",
                                        SqlEscape(output),
                                        "' WHERE (`UID` = '",
                                        SqlEscape(item.pelbevan_uid.ToString()),
                                        "');"
                                                        }), "", "");
                                                }
                                                else
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                        {
                                        "UPDATE `items` SET `verify` = '',moredetails = '",
                                        SqlEscape(output),
                                        "' WHERE (`UID` = '",
                                        SqlEscape(item.pelbevan_uid.ToString()),
                                        "');"
                                                        }), "", "");
                                                }
                                            }
                                            await LoadWooItemSearch(mainmodel); //Load Existing UID List
                                            // The list is refreshed with only the error flag set,
                                            // unlike the ECWID (add) and WOO (update) paths.
                                            await WooItemListCheck(mainmodel, decide_add: false, decide_update: false, decide_error: true);

                                            MessageBox2.GetService().ShowI(xbody.message);
                                        }
                                        else
                                        { // the requeteFailed
                                            MessageBox2.GetService().ShowE(xbody.message);

                                        }
                                    }
                                    xbody = null;
                                }
                                else if (storename == "ECWID")
                                {
                                    string ecwid_result = "";

                                    // TotalStock starts at 1, so the "Stock less than 0" message
                                    // below can appear only when Article mode fetched a negative
                                    // total.
                                    double TotalStock = 1;
                                    int centralStock = 0;
                                    // In Article mode the total stock for sincaitems.UID is
                                    // fetched once. It only chooses the failure message below.
                                    if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                    {
                                        var xclient = new RestClient("http://stock-api.example:8080/");
                                        var xrequest = new RestRequest("stockbyArticleNo", Method.Post);
                                        ZendeRix.Models.ItemsModel.centralstock centralapi = new ZendeRix.Models.ItemsModel.centralstock();
                                        centralapi.uid = sincaitems.UID;
                                        centralapi.db = "centralsync_galvetec";

                                        xrequest.AddJsonBody(centralapi);
                                        xrequest.AddHeader("Content-Type", "application/json");
                                        var xreponse = await xclient.ExecutePostAsync(xrequest);
                                        if (xreponse.Content.ToString() != null)
                                        {
                                            var xresponse = xreponse.Content.ToString();
                                            if (ZendeRixHelper.IsValidJson(xresponse))
                                            {
                                                // When the reply is not valid JSON, mainmodel.list
                                                // keeps its earlier value and totalStock is read
                                                // from that.
                                                mainmodel.list = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.centralstock_Result>(xresponse);
                                            }
                                            TotalStock = ZendeRixHelper.ToDouble(mainmodel.list.totalStock);
                                        }
                                    }
                                    string ecwid_body = "";
                                    List<ecwiditems> ecwid_list = new List<ecwiditems>();
                                    foreach (ZendeRix.Models.Sealed.OnlineItemRow item in Onlineitems)
                                    {
                                        ZendeRix.Models.ItemsModel.centralstock centralapi = new ZendeRix.Models.ItemsModel.centralstock();
                                        if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                        {
                                            var stockclient = new RestClient("http://stock-api.example:8080/");
                                            var stockrequest = new RestRequest("getstockfromcentral", Method.Post);
                                            centralapi.uid = item.UID;
                                            centralapi.db = "centralsync_galvetec";

                                            stockrequest.AddJsonBody(centralapi);
                                            stockrequest.AddHeader("Content-Type", "application/json");
                                            var stockresponse = await stockclient.ExecutePostAsync(stockrequest);
                                            if (stockresponse.Content.ToString() != null)
                                            {
                                                var xresponse = stockresponse.Content.ToString();
                                                if (ZendeRixHelper.IsValidJson(xresponse))
                                                {
                                                    mainmodel.list = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.centralstock_Result>(xresponse);
                                                }
                                                centralStock = ZendeRixHelper.ConvertToInt(mainmodel.list.totalStock);
                                            }
                                        }

                                        // Rows that share a UID become one Ecwid product entry,
                                        // keyed by sku. The itemvariant join in the ECWID query
                                        // can return several rows per item. The first row builds
                                        // the entry and later rows only add Color/Size choices to
                                        // it.
                                        if (ecwid_list.Where(x => x.sku == item.UID).Count() == 0)
                                        {
                                            ecwiditems ecwiditem = new ecwiditems();
                                            ecwiditem.sku = item.UID;
                                            // On create, quantity comes from local stock, not from
                                            // the central service.
                                            ecwiditem.quantity = ZendeRixHelper.ConvertToInt(item.Stock);
                                            ecwiditem.name = item.Name;
                                            ecwiditem.price = (int)Math.Round(ZendeRixHelper.TaxCalc(ZendeRixHelper.ToDouble(item.SellingPrice), ZendeRixHelper.ToDouble(item.VAT)));

                                            ecwiditem.description = item.Description;

                                            // The main category is added first and is also the
                                            // default, then SubCat and Subsubcat when present.
                                            // Empty ids are skipped rather than sent as zero.
                                            if (!string.IsNullOrEmpty(item.category_id))
                                            {
                                                ecwiditem.categoryIds.Add(ZendeRixHelper.ConvertToInt(item.category_id));
                                                ecwiditem.defaultCategoryId = ZendeRixHelper.ConvertToInt(item.category_id);
                                            }
                                            if (!string.IsNullOrEmpty(item.SubCat))
                                            {
                                                ecwiditem.categoryIds.Add(ZendeRixHelper.ConvertToInt(item.SubCat));
                                            }
                                            if (!string.IsNullOrEmpty(item.Subsubcat))
                                            {
                                                ecwiditem.categoryIds.Add(ZendeRixHelper.ConvertToInt(item.Subsubcat));
                                            }
                                            if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                            {
                                                // Each choice carries an absolute price modifier of
                                                // 1e-18, so a chosen option leaves the product price
                                                // unchanged to any shown precision.
                                                Choice _choiceColor = new Choice { text = item.Colour.Trim(), priceModifier = 0.000000000000000001D, priceModifierType = "ABSOLUTE" };
                                                List<Choice> _selectionColorChoices = new List<Choice>();
                                                _selectionColorChoices.Add(_choiceColor);

                                                Choice _choiceSize = new Choice { text = item.size.Trim(), priceModifier = 0.000000000000000001D, priceModifierType = "ABSOLUTE" };
                                                List<Choice> _selectionSizeChoices = new List<Choice>();
                                                _selectionSizeChoices.Add(_choiceSize);

                                                // Each option starts with a single choice.
                                                // defaultChoice 0 is the index of that first choice,
                                                // and required forces the buyer to pick one.
                                                Option optionColor = new Option()
                                                {
                                                    name = "Color",
                                                    type = "SELECT",
                                                    choices = _selectionColorChoices,
                                                    defaultChoice = 0,
                                                    required = true
                                                };
                                                ecwiditem.options.Add(optionColor);

                                                Option optionSize = new Option()
                                                {
                                                    name = "Size",
                                                    type = "SELECT",
                                                    choices = _selectionSizeChoices,
                                                    defaultChoice = 0,
                                                    required = true
                                                };
                                                ecwiditem.options.Add(optionSize);

                                                ecwiditem.options.OrderBy(x => x.choices.OrderBy(y => y.text));
                                            }
                                            else
                                            {
                                                // Builds one option per variant Type, with its Names
                                                // as choices in row order. Example: rows (Size,S),
                                                // (Size,M), (Colour,Red) give option Size [S, M] and
                                                // option Colour [Red]. GroupBy keeps the order in
                                                // which each Type first appears.
                                                var AddTypeModel = new EcwidVariantTypeList();
                                                // Without variant rows the entry gets no options at
                                                // all. That is always the case when Article mode
                                                // filled Onlineitems, because the variant list stays
                                                // null there.
                                                if (Onlineitems_varaint != null && Onlineitems_varaint.Count > 0)
                                                {
                                                    foreach (var variant in Onlineitems_varaint)
                                                    {
                                                        // Null Type or Name becomes "", so neither the
                                                        // grouping key nor a choice text is ever null.
                                                        string type = variant.Type ?? string.Empty;
                                                        string name = variant.Name ?? string.Empty;

                                                        // Create an EcwidVariantType for each combination of Type and Name
                                                        var ecwidVariantType = new EcwidVariantType
                                                        {
                                                            Type = type,
                                                            Name = name
                                                        };

                                                        // Add the created EcwidVariantType to the AddTypeModel ecwidVariantType list
                                                        AddTypeModel.ecwidVariantType.Add(ecwidVariantType);
                                                    }
                                                }

                                                var grouped = AddTypeModel.ecwidVariantType.GroupBy(x => x.Type).ToList(); ;

                                                // Loop through each group
                                                foreach (var group in grouped)
                                                {
                                                    // Create a new Option object for the group
                                                    var option = new Option();

                                                    // Create a new list of Choice objects for the group
                                                    var choiceList = new List<Choice>();

                                                    // Loop through each variant in the group
                                                    foreach (var variant in group)
                                                    {
                                                        // Create a new Choice object for the variant
                                                        var choice = new Choice
                                                        {
                                                            text = variant.Name,
                                                            priceModifier = 0.000000000000000001D,
                                                            priceModifierType = "ABSOLUTE",

                                                        };

                                                        // Add the Choice object to the Choice list
                                                        choiceList.Add(choice);
                                                    }

                                                    // Set the name of the option to the variant type
                                                    var firstVariant = group.FirstOrDefault();
                                                    // GroupBy never yields an empty group, so this
                                                    // branch always runs.
                                                    if (firstVariant != null)
                                                    {
                                                        option.name = firstVariant.Type;
                                                    }

                                                    // Update the values of the Options object
                                                    option.type = "SIZE";
                                                    // Every grouped option is sent with type "SIZE"
                                                    // whatever its name, while the Article path uses
                                                    // "SELECT".
                                                    option.choices = choiceList;
                                                    option.defaultChoice = 0;
                                                    option.required = true;

                                                    // Add the Options object to the Options list
                                                    ecwiditem.options.Add(option);

                                                    ecwiditem.options.OrderBy(x => x.choices.OrderBy(y => y.text));
                                                }

                                            }
                                            ecwid_list.Add(ecwiditem);


                                        }
                                        else
                                        {
                                            // This merge expects the entry to already carry
                                            // options named "Color" and "Size". Only the Article
                                            // branch above adds those options.
                                            var existingJson = ecwid_list.FirstOrDefault(x => x.sku == item.UID);
                                            Choice _choiceColor = new Choice { text = item.Colour.Trim(), priceModifier = 0.000000000000000001D, priceModifierType = "ABSOLUTE" };
                                            Choice _choiceSize = new Choice { text = item.size.Trim(), priceModifier = 0.000000000000000001D, priceModifierType = "ABSOLUTE" };

                                            // A choice is added only when no existing choice has
                                            // exactly the same trimmed text. The comparison is
                                            // case-sensitive, so "Red" and "red" both survive.
                                            if (existingJson.options.Where(x => x.name == "Color").FirstOrDefault().choices.Where(y => y.text == _choiceColor.text).Count() == 0)
                                            {
                                                existingJson.options.Where(x => x.name == "Color").FirstOrDefault().choices.Add(_choiceColor);
                                            }

                                            if (existingJson.options.Where(x => x.name == "Size").FirstOrDefault().choices.Where(y => y.text == _choiceSize.text).Count() == 0)
                                            {
                                                existingJson.options.Where(x => x.name == "Size").FirstOrDefault().choices.Add(_choiceSize);
                                            }

                                            existingJson.options.OrderBy(x => x.choices.OrderBy(y => y.text));
                                        }




                                    }
                                    // Only the first entry of ecwid_list is serialised and sent.
                                    // Because Onlineitems is non-empty here, ecwid_list always has
                                    // at least one entry.
                                    ecwid_body = JsonConvert.SerializeObject(ecwid_list[0], ZendeRixHelper.JsonSettings);

                                    //SINGLE ADD UPDATE
                                    var client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                    var request = new RestRequest();
                                    string code = "";
                                    // The create path posts the product once. code holds the
                                    // HttpStatusCode name, e.g. "OK" or "Conflict", which is
                                    // compared as a string below.
                                    if (!update)
                                    {
                                        request = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products", Method.Post);
                                        request.AddHeader("accept", "application/json");
                                        request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                        request.AddHeader("content-type", "application/json");
                                        request.AddParameter("application/json", ecwid_body, ParameterType.RequestBody);
                                        var response = await client.ExecutePostAsync(request);
                                        var status = response.StatusCode;
                                        code = status.ToString();
                                        // This body holds the new product id that is parsed after
                                        // the status check.
                                        ecwid_result = response.Content.ToString();
                                    }
                                    else
                                    {
                                        string ecwidproduct_id = "";
                                        string variant_body = "";
                                        // On update, every combination below is attached to the
                                        // Ecwid product id stored on the ID row.
                                        var items_ecwids = await PelbeVanDb.MySQLStringAsync($"SELECT (CASE WHEN JSON_VALID(items.moredetails) THEN items.moredetails->> '$.ecom.Ecwid.id' ELSE '' END) as 'ecwidid' FROM items WHERE (`UID` = '{SqlEscape(ID)}')");
                                        ecwidproduct_id = items_ecwids;
                                        if (Onlineitems.Count > 0)
                                        {
                                            foreach (ZendeRix.Models.Sealed.OnlineItemRow item in Onlineitems)
                                            {
                                                ZendeRix.Models.ecwid.variant.Variant ecommerceBody = new ZendeRix.Models.ecwid.variant.Variant();
                                                Random random = new Random();
                                                // Next(10000, 99999) returns 10000 to 99998. Values
                                                // can repeat across items and across runs.
                                                int randomNumber = random.Next(10000, 99999);
                                                centralStock = 0;
                                                if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                                {
                                                    var stockclient = new RestClient("http://stock-api.example:8080/");
                                                    var stockrequest = new RestRequest("getstockfromcentral", Method.Post);
                                                    ZendeRix.Models.ItemsModel.centralstock centralapi = new ZendeRix.Models.ItemsModel.centralstock();
                                                    centralapi.uid = item.UID;
                                                    centralapi.db = "centralsync_galvetec";

                                                    stockrequest.AddJsonBody(centralapi);
                                                    stockrequest.AddHeader("Content-Type", "application/json");
                                                    var reponse2 = await stockclient.ExecutePostAsync(stockrequest);
                                                    if (reponse2.Content.ToString() != null)
                                                    {
                                                        var xresponse = reponse2.Content.ToString();
                                                        if (ZendeRixHelper.IsValidJson(xresponse))
                                                        {
                                                            mainmodel.list = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.centralstock_Result>(xresponse);
                                                        }
                                                        centralStock = ZendeRixHelper.ConvertToInt(mainmodel.list.totalStock);
                                                    }
                                                    // In Article mode a central total of 0 is sent as a
                                                    // combination quantity of -1. A reply that is
                                                    // missing or unreadable leaves the 0 from the reset
                                                    // above, which also becomes -1.
                                                    if (centralStock == 0)
                                                    {
                                                        centralStock = -1;
                                                    }
                                                }
                                                if (!SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                                {
                                                    // Each variant row of ID is posted as a combination
                                                    // for every row in Onlineitems.
                                                    foreach (var sub_item in Onlineitems_varaint)
                                                    {
                                                        int variantNumber = random.Next(10000, 99999);
                                                        ecommerceBody.sku = variantNumber.ToString();
                                                        // A combination's price is its own variant Price
                                                        // taxed with the item's VAT and rounded to a whole
                                                        // number.
                                                        ecommerceBody.price = (int)Math.Round(ZendeRixHelper.TaxCalc(ZendeRixHelper.ToDouble(sub_item.Price), ZendeRixHelper.ToDouble(item.VAT)), 0);
                                                        ecommerceBody.weight = 1;
                                                        ecommerceBody.unlimited = false;
                                                        ecommerceBody.isShippingRequired = true;
                                                        ecommerceBody.costPrice = ZendeRixHelper.ConvertToInt(item.BuyingPrice);
                                                        ecommerceBody.inStock = false;
                                                        ecommerceBody.quantity = ZendeRixHelper.ConvertToInt(sub_item.Qty);
                                                        ZendeRix.Models.ecwid.variant.Option _variant = new ZendeRix.Models.ecwid.variant.Option { name = sub_item.Type, value = sub_item.Name.Trim() };

                                                        ecommerceBody.options.Add(_variant.ShallowCopy());

                                                        variant_body = JsonConvert.SerializeObject(ecommerceBody, ZendeRixHelper.JsonSettings);
                                                        // An empty variantId means no combination exists
                                                        // yet. The code POSTs one and saves the returned id,
                                                        // so the next update PUTs to it instead.
                                                        if (item.variantId == "")
                                                        {
                                                            var request2 = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/" + ecwidproduct_id + "/combinations", Method.Post);
                                                            request2.AddHeader("accept", "application/json");
                                                            request2.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                            request2.AddHeader("content-type", "application/json");
                                                            request2.AddParameter("application/json", variant_body, ParameterType.RequestBody);
                                                            var response = await client.ExecutePostAsync(request2);
                                                            var status = response.StatusCode;
                                                            var code2 = status.ToString();
                                                            var ecwid_variant = response.Content.ToString();
                                                            ZendeRix.Models.ecwid.productadd.ecwid_variantid items = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.Models.ecwid.productadd.ecwid_variantid>(ecwid_variant);

                                                            var more = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlEscape(item.UID) + "')");
                                                            if (ZendeRixHelper.IsValidJson(more))
                                                            {
                                                                more_det = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.more_details>(more);
                                                            }
                                                            // The combination id is written onto item.UID's
                                                            // moredetails. A failed POST whose reply has no id
                                                            // ends in the catch below.
                                                            more_det.ecom.Ecwid.variantId = items.id.ToString();
                                                            string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);
                                                            await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                                        {
                                        "UPDATE `items` SET moredetails = '",
                                        SqlEscape(output),
                                        "' WHERE (`UID` = '",
                                         SqlEscape(item.UID),
                                        "');"
                                                                        }), "", "");
                                                        }
                                                        else
                                                        {
                                                            var request2 = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/" + ecwidproduct_id + "/combinations/" + item.variantId, Method.Put);
                                                            request2.AddHeader("accept", "application/json");
                                                            request2.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                            request2.AddHeader("content-type", "application/json");
                                                            request2.AddParameter("application/json", variant_body, ParameterType.RequestBody);
                                                            var response = await client.ExecutePutAsync(request2);
                                                            var status = response.StatusCode;
                                                            var code2 = status.ToString();
                                                            var ecwid_variant = response.Content.ToString();
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // In Article mode each row becomes one combination
                                                    // with Color and Size values. These must match the
                                                    // option choices built into ecwid_body for the
                                                    // combination to line up with the product's options.
                                                    ecommerceBody.sku = randomNumber.ToString();
                                                    ecommerceBody.price = (int)Math.Round(ZendeRixHelper.TaxCalc(ZendeRixHelper.ToDouble(item.SellingPrice), ZendeRixHelper.ToDouble(item.VAT)), 0);
                                                    ecommerceBody.weight = 1;
                                                    ecommerceBody.unlimited = false;
                                                    ecommerceBody.isShippingRequired = true;
                                                    ecommerceBody.costPrice = ZendeRixHelper.ConvertToInt(item.BuyingPrice);

                                                    ZendeRix.Models.ecwid.variant.Option colorOption = new ZendeRix.Models.ecwid.variant.Option { name = "Color", value = item.Colour.Trim() };
                                                    ZendeRix.Models.ecwid.variant.Option sizeOption = new ZendeRix.Models.ecwid.variant.Option { name = "Size", value = item.size.Trim() };

                                                    ecommerceBody.options.Add(colorOption.ShallowCopy());
                                                    ecommerceBody.options.Add(sizeOption.ShallowCopy());

                                                    ecommerceBody.inStock = false;
                                                    // The quantity is the central stock, with 0 already
                                                    // turned into -1 above.
                                                    ecommerceBody.quantity = centralStock;

                                                    variant_body = JsonConvert.SerializeObject(ecommerceBody, ZendeRixHelper.JsonSettings);
                                                    if (item.variantId == "")
                                                    {
                                                        var request2 = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/" + ecwidproduct_id + "/combinations", Method.Post);
                                                        request2.AddHeader("accept", "application/json");
                                                        request2.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                        request2.AddHeader("content-type", "application/json");
                                                        request2.AddParameter("application/json", variant_body, ParameterType.RequestBody);
                                                        var response = await client.ExecutePostAsync(request2);
                                                        var status = response.StatusCode;
                                                        var code2 = status.ToString();
                                                        var ecwid_variant = response.Content.ToString();
                                                        ZendeRix.Models.ecwid.productadd.ecwid_variantid items = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.Models.ecwid.productadd.ecwid_variantid>(ecwid_variant);

                                                        var more = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlEscape(item.UID) + "')");
                                                        if (ZendeRixHelper.IsValidJson(more))
                                                        {
                                                            more_det = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.more_details>(more);
                                                        }
                                                        more_det.ecom.Ecwid.variantId = items.id.ToString();
                                                        string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);
                                                        await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                                    {
                                        "UPDATE `items` SET moredetails = '",
                                        SqlEscape(output),
                                        "' WHERE (`UID` = '",
                                         SqlEscape(item.UID),
                                        "');"
                                                                    }), "", "");
                                                    }
                                                    else
                                                    {
                                                        var request2 = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/" + ecwidproduct_id + "/combinations/" + item.variantId, Method.Put);
                                                        request2.AddHeader("accept", "application/json");
                                                        request2.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                        request2.AddHeader("content-type", "application/json");
                                                        request2.AddParameter("application/json", variant_body, ParameterType.RequestBody);
                                                        var response = await client.ExecutePutAsync(request2);
                                                        var status = response.StatusCode;
                                                        var code2 = status.ToString();
                                                        var ecwid_variant = response.Content.ToString();
                                                    }
                                                }
                                            }
                                        }
                                        //UPDATE
                                        request = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/" + ecwidproduct_id, Method.Put);
                                        // The product itself is PUT after its combinations. The
                                        // status and body of this PUT alone decide success below.
                                        request.AddHeader("accept", "application/json");
                                        request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                        request.AddHeader("content-type", "application/json");
                                        request.AddParameter("application/json", ecwid_body, ParameterType.RequestBody);
                                        var response_add = await client.ExecutePutAsync(request);
                                        code = response_add.StatusCode.ToString();
                                        ecwid_result = response_add.Content.ToString();
                                    }

                                    // Only the exact status name "OK" counts as success. Any other
                                    // status clears ecwid_result and leads to a failure message.
                                    if (code == "OK")
                                    {
                                        foreach (ZendeRix.Models.Sealed.OnlineItemRow item in Onlineitems)
                                        {
                                            centralStock = 0;
                                            if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                            {
                                                var stockclient = new RestClient("http://stock-api.example:8080/");
                                                var stockrequest = new RestRequest("getstockfromcentral", Method.Post);
                                                ZendeRix.Models.ItemsModel.centralstock centralapi = new ZendeRix.Models.ItemsModel.centralstock();
                                                centralapi.uid = item.UID;
                                                centralapi.db = "centralsync_galvetec";

                                                stockrequest.AddJsonBody(centralapi);
                                                stockrequest.AddHeader("Content-Type", "application/json");
                                                var reponse2 = await stockclient.ExecutePostAsync(stockrequest);
                                                if (reponse2.Content.ToString() != null)
                                                {
                                                    var xresponse = reponse2.Content.ToString();
                                                    if (ZendeRixHelper.IsValidJson(xresponse))
                                                    {
                                                        mainmodel.list = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.centralstock_Result>(xresponse);
                                                    }
                                                    centralStock = ZendeRixHelper.ConvertToInt(mainmodel.list.totalStock);
                                                }
                                            }
                                            // Every row is given the same product id from one
                                            // response. All rows sharing an article prefix
                                            // therefore point at one Ecwid product.
                                            ZendeRix.Models.ecwid.productadd.ecwid_insert_id productid = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.Models.ecwid.productadd.ecwid_insert_id>(ecwid_result);
                                            var more = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlEscape(item.UID) + "')");
                                            if (ZendeRixHelper.IsValidJson(more))
                                            {
                                                more_det = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.more_details>(more);
                                            }
                                            if (!update)
                                            {
                                                more_det.ecom.Ecwid.id = productid.id.ToString();
                                                string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);
                                                await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                    {
                                        "UPDATE `items` SET moredetails = '",
                                        SqlEscape(output),
                                        "' WHERE (`UID` = '",
                                        SqlEscape(item.UID),
                                        "');"
                                                    }), "", "");
                                            }
                                            else
                                            {
                                                // On update, the id stored on the ID row is copied
                                                // onto each item row and verify is cleared.
                                                string ecwidproduct_id = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->> '$.ecom.Ecwid.id', '') as 'ecwid_id' FROM items WHERE `UID` = '" + SqlEscape(ID) + "'");
                                                more_det.ecom.Ecwid.id = ecwidproduct_id;

                                                string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);

                                                await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                        {
                                        "UPDATE `items` SET `verify` = '',moredetails = '",
                                         SqlEscape(output),
                                         "' WHERE (`UID` = '",
                                         SqlEscape(item.UID),
                                         "');"
                                                        }), "", "");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ecwid_result = "";
                                    }
                                    if (!string.IsNullOrEmpty(ecwid_result))
                                    {
                                        MessageBox2.GetService().ShowMD("Sync Completed to ECWID");
                                        await LoadWooItemSearch(mainmodel); //Load Existing UID List
                                        await WooItemListCheck(mainmodel, decide_add: true, decide_update: false, decide_error: false);
                                    }
                                    else
                                    {
                                        // The failure messages are checked in this order: negative
                                        // central total, then a 409 Conflict, then a generic
                                        // failure.
                                        if (TotalStock < 0)
                                        {
                                            MessageBox2.GetService().ShowE("Stock less than 0! Sync Failed");
                                        }
                                        else if (code == "Conflict")
                                        {
                                            MessageBox2.GetService().ShowE("Product Already Exist!");

                                        }
                                        else
                                        {
                                            MessageBox2.GetService().ShowE("Sync Failed!");
                                        }

                                    }
                                    code = null;
                                    ecwid_list = null;
                                    ecwid_body = null;
                                    client = null;
                                }
                                else if (storename == "WOO")
                                {
                                    // One client serves all items, but each item gets its own add
                                    // or update request and its own result message.
                                    RestAPI rest = new RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret);
                                    if (rest != null)
                                    {
                                        WCObject wc = new WCObject(rest);
                                        foreach (ZendeRix.Models.Sealed.OnlineItemRow item in Onlineitems)
                                        {
                                            string cateid = "";
                                            string subcatid = "";
                                            if (!String.IsNullOrEmpty(item.category_id))
                                            {
                                                cateid = item.category_id;
                                            }
                                            if (!String.IsNullOrEmpty(item.SubCat))
                                            {
                                                subcatid = item.SubCat;
                                            }
                                            // Both category lines are always sent, even when the
                                            // category or subcategory id is empty.
                                            List<ProductCategoryLine> pd = new List<ProductCategoryLine>
                                            {
                                                new ProductCategoryLine {id = (ulong)ZendeRixHelper.ConvertToInt(cateid)},
                                                new ProductCategoryLine {id = (ulong)ZendeRixHelper.ConvertToInt(subcatid)}
                                            };
                                            List<ProductImage> images = new List<ProductImage>();
                                            string id1 = PelbeVanDb.MEs(item.UID ?? "");
                                            string base64 = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(id1);
                                            var filerequest = new RestRequest("save_single_file", Method.Post);
                                            // The image is uploaded as a JPEG data URI, and the
                                            // upload reply body is used directly as the product
                                            // image src. api_key and api_secret both carry
                                            // SystemIDv2.
                                            var fileuploadAPI = new ZendeRix.Models.ItemsModel.fileUploadApi()
                                            {
                                                api_key = SettingsModel._PelbevanSet.SystemIDv2,
                                                api_secret = SettingsModel._PelbevanSet.SystemIDv2,
                                                item_id = item.UID,
                                                image = PelbeVanDb.MEs("data:image/jpeg;base64," + base64),
                                                type = "image"
                                            };
                                            filerequest.AddJsonBody(fileuploadAPI);
                                            filerequest.AddHeader("Content-Type", "application/json");
                                            var response = await _filesClient.ExecutePostAsync(filerequest);
                                            var loop = response.Content;
                                            // When the upload returns no body, a fixed fallback
                                            // image address is used so the product still gets an
                                            // image.
                                            if (loop == null)
                                            {
                                                loop = "https://files.images.example/files/FILE_TOKEN/image/2522/1.jpeg";
                                            }
                                            images.Add(new ProductImage { src = loop });
                                            string type = "simple";

                                            // sale_price is the rounded VAT-inclusive SellingPrice
                                            // and regular_price comes from MRP. The product is
                                            // published with stock managed from the rounded Stock.
                                            Product tagData = new Product
                                            {
                                                name = item.Name,
                                                type = type,
                                                description = item.Description,
                                                short_description = "",
                                                sale_price = ZendeRixHelper.ConvertToInt(item.SellingPrice),
                                                regular_price = ZendeRixHelper.ConvertToInt(item.MRP),
                                                status = "publish",
                                                manage_stock = true,
                                                stock_status = "instock",
                                                stock_quantity = ZendeRixHelper.ConvertToInt(item.Stock),
                                                categories = pd,
                                                images = images
                                            };
                                            Product tag = new Product();

                                            if (!update)
                                            {
                                                tag = await wc.Product.Add(tagData);
                                            }
                                            else
                                            {
                                                var product_variation = new Variation();
                                                List<ProductAttributeLine> productAttributeLines = new List<ProductAttributeLine>();
                                                List<string> variants = new List<string>();
                                                List<CodeadvRow> sal_list = new List<CodeadvRow>();
                                                // On update, codeadv rows whose maincode is this UID
                                                // define the variants. If any exist, the product is
                                                // switched to "variable" with one attribute named
                                                // "Variant".
                                                await foreach (var cc in PelbeVanDb.MySQLStreamAsync($"SELECT * FROM `codeadv` WHERE maincode='{SqlEscape(item.UID)}'",
                                                        r => new CodeadvRow
                                                        {
                                                            Name = r["Name"] is DBNull ? "" : r["Name"].ToString(),
                                                            Price = r["price"] is DBNull ? "" : r["price"].ToString(),
                                                            Qty = r["Qty"] is DBNull ? "" : r["Qty"].ToString(),
                                                        }))
                                                {
                                                    sal_list.Add(cc);
                                                }

                                                if (sal_list.Count > 0)
                                                {

                                                    await wc.Product.Variations.Delete((ulong)ZendeRixHelper.ConvertToInt(item.wooid), (ulong)ZendeRixHelper.ConvertToInt(item.wooid));
                                                    type = "variable";

                                                    foreach (var sub_item in sal_list)
                                                    {
                                                        // Each option name gets a trailing "|", e.g. "Red"
                                                        // becomes "Red|".
                                                        variants.Add(sub_item.Name + "|");
                                                        product_variation = new Variation
                                                        {
                                                            regular_price = ZendeRixHelper.ConvertToInt(sub_item.Price),
                                                            manage_stock = true,
                                                            stock_status = "instock",
                                                            stock_quantity = ZendeRixHelper.ConvertToInt(sub_item.Qty),
                                                            attributes = new List<VariationAttribute>
                                                    {
                                                        new VariationAttribute
                                                        {
                                                            name = sub_item.Name,
                                                            option = sub_item.Name
                                                        }
                                                    },
                                                            meta_data = new List<WooCommerceNET.WooCommerce.v2.VariationMeta>
                                                    {
                                                        new WooCommerceNET.WooCommerce.v2.VariationMeta
                                                        {
                                                            key = "attribute_variant",
                                                            value = sub_item.Name
                                                        }
                                                    }

                                                        };
                                                        _ = wc.Product.Variations.Add(product_variation, (ulong)ZendeRixHelper.ConvertToInt(item.wooid));

                                                    }
                                                    ProductAttributeLine productAttributePL = new ProductAttributeLine
                                                    {
                                                        name = "Variant",
                                                        visible = true,
                                                        variation = true,
                                                        options = variants
                                                    };
                                                    productAttributeLines.Add(productAttributePL);
                                                    tagData.attributes = productAttributeLines;
                                                    tagData.type = type;
                                                }
                                                // The update goes to the Woo id stored on the row.
                                                // If that id is missing or unreadable the request
                                                // targets whatever ConvertToInt returns.
                                                tag = await wc.Product.Update((ulong)ZendeRixHelper.ConvertToInt(item.wooid), tagData);
                                            }
                                            // The moredetails template is read from the ID row but
                                            // written to item.UID below.
                                            string abc = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlEscape(ID) + "')");
                                            if (ZendeRixHelper.IsValidJson(abc))
                                            {
                                                more_det = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.more_details>(abc);
                                            }
                                            // Nullable.ToString gives "" when no id came back. In
                                            // that case the write below is skipped anyway.
                                            more_det.ecom.Woo.id = tag.id.ToString();
                                            string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);
                                            // The id is stored only when Woo returned one.
                                            // Otherwise the item stays unpushed and is picked up
                                            // again next run.
                                            if (tag.id != null)
                                            {
                                                if (!update)
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                        {
                                    "UPDATE `items` SET moredetails = '",
                                    SqlEscape(output),
                                    "' WHERE (`UID` = '",
                                    SqlEscape(item.UID),
                                    "');"
                                                        }), "", "");
                                                }
                                                else
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                        {
                                    "UPDATE `items` SET `verify` = '',moredetails = '",
                                    SqlEscape(output),
                                    "' WHERE (`UID` = '",
                                    SqlEscape(item.UID),
                                    "');"
                                                        }), "", "");
                                                }
                                                // The message and the list refresh run once per
                                                // item, not once per batch.
                                                MessageBox2.GetService().Show("Sync Completed to Woo");
                                                await LoadWooItemSearch(mainmodel); //Load Existing UID List
                                                await WooItemListCheck(mainmodel, decide_add: false, decide_update: true, decide_error: false);
                                            }
                                            else
                                            {
                                                MessageBox2.GetService().Show("Sync Failed");
                                            }

                                            cateid = null;
                                            subcatid = null;
                                            pd = null;
                                            base64 = null;
                                            response = null;
                                            loop = null;
                                            type = null;
                                            tagData = null;
                                            tag = null;
                                        }
                                        rest = null;
                                        wc = null;
                                    }
                                }
                            }
                            else
                            {
                                MessageBox2.GetService().ShowE("Sync Failed");
                            }
                        }
                        else
                        {
                            MessageBox2.GetService().ShowI("Already Updated");
                        }
                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("Parent Query Issue");
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a Store");
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole sync with only its message shown. Ids and flags
                // already written for earlier items stay in place.
                MessageBox2.GetService().Debug(ex.Message);
            }

            // Null becomes "" before escaping, so every value can be placed inside a single-quoted
            // SQL literal.
            static string SqlEscape(string value) => MySqlConnector.MySqlHelper.EscapeString(value ?? "");
        }
    }
}
