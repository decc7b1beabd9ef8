/*
 * Pushes local item rows from MySQL to the store named in searchdetails.onlinestore, then writes
 * the IDs the store returns into each item's moredetails JSON. SqlValue escapes the values pasted
 * into the SQL text. HasColumn lets one row mapper read a column that only some SELECTs return.
 * SelectVariantMysqlToAdd first picks a store-specific SELECT and remote-ID expression, then
 * filters rows by ID and the update flag, asks the user to confirm, and only then calls the store.
 * The shared more_details object and mainmodel.list are overwritten step by step, so each
 * write-back and stock check must follow the call that fills it.
 */
using GScraper.Helpers;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ecwid.productadd;
using ZendeRix.Models.ecwid.variant;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.telvara.items;
using ZendeRix.Models.Sealed;
using ZendeRix.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using static ZendeRix.cs.ZendeRixHelper;

namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
        /// <summary>
        /// Prepares a value to sit between single quotes in the SQL built below. A null value
        /// becomes the empty string, and MySqlHelper.EscapeString then escapes quote and backslash
        /// characters. Every quoted WHERE and SET value in this method goes through it, so a UID
        /// such as O'Neil-1 is sent as O\'Neil-1 and does not end the literal early.
        /// </summary>
        private static string SqlValue(string value)
        {
            return MySqlHelper.EscapeString(value ?? "");
        }

        /// <summary>
        /// Reports whether the reader's current result set has a column called name. It checks the
        /// FieldCount column names in order, ignoring case, and returns false for a result with no
        /// columns. It lets the MRP mapping work whether or not the chosen SELECT includes that
        /// column, since only the WOO query selects items.MRP.
        /// </summary>
        private static bool HasColumn(DbDataReader reader, string name)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pushes items to the store named in searchdetails.onlinestore (VALTERO, ECWID or WOO) and
        /// writes the returned remote IDs back into items.moredetails. With ID set, only that item
        /// or its article group is read; with ID empty, every eligible row is read. update picks
        /// rows flagged verify='Update' that already carry a remote ID; otherwise it picks rows
        /// without one. Every failure ends in the catch at the bottom.
        /// </summary>
        public async Task SelectVariantMysqlToAdd(string ID, bool update, MainModel mainmodel, string modelname)
        {
            try
            {

                // A null or empty onlinestore skips all work and goes to the store prompt in the
                // final else. Any other value is checked against the three store names below.
                if (!String.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {
                    // This object is shared by every write-back below. When an item's moredetails
                    // is not valid JSON, a new object is written for it.
                    more_details _progressmPelbevan = new more_details();
                    // The store name is compared with exact, case-sensitive equality. Only
                    // VALTERO, ECWID and WOO select a store query and remote-ID expression. Any
                    // other spelling keeps the fallback SELECT and leaves _forecomidqeury empty.
                    var _SearchType = mainmodel.searchdetails.onlinestore;

                    // Collects the VALTERO batch. No other store branch adds to it.
                    var _itemlist = new itemlist();

                    // Both lists stay null until a read path fills them. varianttype is filled
                    // only when an ID is given and ECWID article mode is off. The ECWID variant
                    // code further down reads it.
                    List<OnlineItemRow> _sincaitems = null;
                    List<VariantTypeRow> varianttype = null;

                    var query = "";
                    // _forecomidqeury holds a SQL expression, not a value: the read of the chosen
                    // store's remote product ID from moredetails. It is pasted into WHERE clauses
                    // as ='' to find items not yet pushed and as !='' to find items already
                    // pushed.
                    var _forecomidqeury = "";
                    // This is the fallback SELECT, used when no store branch replaces it. It
                    // returns an empty wooid for every row. It reads the category, sub-category
                    // and sub-sub-category from moredetails.moreDetials, and COALESCE turns a
                    // missing path into ''. The left join keeps items that have no stock row,
                    // leaving their Stock NULL.
                    query = "SELECT items.UID,items.Name,Description,items.SellingPrice,items.BuyingPrice,items.Quantityin,items.Disc,items.VAT,\r\n" +
                        "items.code,items.verify,v,COALESCE(moredetails->> '$.moreDetials.categoryid', '') as 'category_id',\r\n" +
                        "COALESCE(moredetails->> '$.moreDetials.SubCat', '') as 'SubCat',COALESCE(moredetails->> '$.moreDetials.Subsubcat', '') as 'Subsubcat',\r\n" +
                        "'' as 'wooid',stock.Stock FROM items left join stock on items.UID = stock.uid";

                    // Each store branch sets its remote-ID expression and then runs a probe SELECT
                    // of that ID path over items. The store-specific SELECT replaces the fallback
                    // only when the probe result is not null.
                    if (_SearchType == "VALTERO")
                    {
                        // VALTERO keeps its remote ID under ecom.Valtero.id in moredetails.
                        _forecomidqeury = "COALESCE(moredetails->> '$.ecom.Valtero.id', '')";
                        var _ifexist = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->> '$.ecom.Valtero.id', '') FROM items");
                        if (_ifexist != null)
                        {
                            // VALTERO receives SellingPrice with VAT added and not rounded. For
                            // example, 100 at VAT 5 becomes 105, and 99 at VAT 12.5 becomes
                            // 111.375.
                            query = "SELECT items.UID,items.Name,items.Description,\r\n" +
                                "(items.SellingPrice + items.SellingPrice * items.VAT/100) AS 'SellingPrice',items.BuyingPrice,items.Quantityin,items.Disc,items.VAT,items.code,\r\n" +
                                "items.verify,v,COALESCE(moredetails->> '$.moreDetials.categoryid', '') as 'category_id',COALESCE(moredetails->> '$.ecom.Valtero.id', '') as 'wooid',\r\n" +
                                "stock.Stock FROM items left join stock on items.UID = stock.uid";

                        }
                    }
                    else if (_SearchType == "ECWID")
                    {
                        var _isnull = "";
                        var _variantID = "";
                        // ECWID wraps each JSON read in JSON_VALID. A row whose moredetails is not
                        // valid JSON then yields '' instead of a MySQL JSON error. In the ID
                        // expression, COALESCE also turns a missing path into '', so such rows
                        // count as not yet pushed.
                        _forecomidqeury = "(coalesce((CASE WHEN JSON_VALID(items.moredetails) \r\n" +
                                "THEN items.moredetails->> '$.ecom.Ecwid.id' ELSE '' END), ''))";
                        // _isnull and _variantID are column fragments spliced into the ECWID
                        // SELECT. One is the item's colour from StockDetails.Colour and the other
                        // is the combination ID from ecom.Ecwid.variantId. Each ends in an alias
                        // that the row mappers read by name.
                        _isnull = "(CASE WHEN JSON_VALID(items.moredetails)\r\n" +
                                "THEN items.moredetails->> '$.StockDetails.Colour' ELSE '' END) as 'Colour',";
                        _variantID = "(CASE WHEN JSON_VALID(items.moredetails)\r\n" +
                                "THEN items.moredetails->> '$.ecom.Ecwid.variantId' ELSE '' END) as 'variantId'";
                        var _ifexist = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->> '$.ecom.Ecwid.id', '') FROM items");
                        if (_ifexist != null)
                        {
                            // This SELECT alone returns size, Colour, Brand, the image location as
                            // Eimg, and variantId. SellingPrice is left without VAT because tax is
                            // added in C# before sending, while BuyingPrice is rounded here. The
                            // left outer join to itemvariant on refno can return one row per
                            // variant record for the same UID. The push loop merges rows that
                            // share a UID into one product.
                            query = "SELECT items.UID,items.size,items.Name,(CASE WHEN JSON_VALID(items.moredetails) \r\n" +
                                "THEN items.moredetails->> '$.img.loc' ELSE '' END)  as 'Eimg'," + _isnull + "Description,items.Brand,items.SellingPrice,\r\n" +
                                "round(items.BuyingPrice) as 'BuyingPrice',items.Quantityin,items.Disc,items.VAT,items.code,items.verify,items.v,(CASE WHEN JSON_VALID(items.moredetails) \r\n" +
                                "THEN items.moredetails->> '$.moreDetials.categoryid' ELSE '' END) as 'category_id',(CASE WHEN JSON_VALID(items.moredetails) \r\n" +
                                "THEN items.moredetails->> '$.moreDetials.SubCat' ELSE '' END)  as 'SubCat',(CASE WHEN JSON_VALID(items.moredetails) \r\n" +
                                "THEN items.moredetails->> '$.moreDetials.Subsubcat' ELSE '' END)  as 'Subsubcat',(CASE WHEN JSON_VALID(items.moredetails) \r\n" +
                                "THEN items.moredetails->> '$.ecom.Ecwid.id' ELSE '' END) as 'wooid'," + _variantID + ",stock.Stock FROM items left join stock on items.UID = stock.uid " +
                                "left outer join itemvariant v on v.refno=items.UID";
                        }

                    }
                    else if (_SearchType == "WOO")
                    {
                        // WOO keeps its remote ID under ecom.Woo.id in moredetails.
                        _forecomidqeury = "COALESCE(moredetails->> '$.ecom.Woo.id', '')";
                        var _ifexist = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->> '$.ecom.Woo.id', '') FROM items");
                        if (_ifexist != null)
                        {
                            // WOO gets SellingPrice with VAT added and rounded in SQL. For
                            // example, 99 at VAT 12.5 gives 111.375, which rounds to 111. Stock is
                            // rounded too. This is the only query that selects items.MRP, which
                            // later becomes the WooCommerce regular price.
                            query = "SELECT items.UID,items.Name,items.MRP,items.Description,\r\n" +
                                "round(items.SellingPrice + items.SellingPrice * items.VAT/100) AS 'SellingPrice',items.BuyingPrice,items.Quantityin,items.Disc,items.VAT,\r\n" +
                            "items.code,items.verify,v,COALESCE(moredetails->> '$.moreDetials.categoryid', '') as 'category_id',\r\n" +
                            "COALESCE(moredetails->> '$.moreDetials.SubCat', '') as 'SubCat',COALESCE(moredetails->> '$.moreDetials.Subsubcat', '') as 'Subsubcat',\r\n" +
                            "COALESCE(moredetails->> '$.ecom.Woo.id', '') as 'wooid',round(stock.Stock) as 'Stock' FROM items left join stock on items.UID = stock.uid";
                        }
                    }
                    var Articleno = sincaitems.Stock;


                    // Four read paths follow, chosen by update and by whether ID is empty. Each
                    // builds a fresh _sincaitems list by streaming rows through a mapper that
                    // copies columns by name with SafeStr.
                    if (update)
                    {
                        // With an ID, update mode reads either the item's whole article group
                        // (ECWID with article mode on) or that single item.
                        if (!String.IsNullOrEmpty(ID))
                        {

                            // Article mode groups items by the ArticleNo in
                            // moredetails.StockDetails instead of by UID. Several item rows can
                            // then form one Ecwid product with Color and Size choices.
                            if (_SearchType == "ECWID" && SettingsModel._PelbevanSet.ecom.ecwid.Article)
                            {
                                // Reads the chosen item's article number. If this comes back null,
                                // Regex.IsMatch below throws ArgumentNullException and control
                                // goes to the catch at the bottom.
                                var _checkArticle = await PelbeVanDb.MySQLStringAsync(@"SELECT (CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) as 'Description' FROM items WHERE UID = '" + SqlValue(ID) + "' ORDER BY size ASC");
                                string _aline = _checkArticle;
                                // The pattern needs a hyphen with a word character on each side.
                                // For ArticleNo AB12-M, the first Substring keeps AB12- and the
                                // second drops the hyphen, leaving the base AB12. Only the text
                                // before the first hyphen survives, so AB-12-M gives AB. A value
                                // with no such hyphen, such as AB12, is used whole.
                                if (System.Text.RegularExpressions.Regex.IsMatch(_aline, @"\b-\b"))
                                {
                                    _aline = _aline.Substring(0, _aline.IndexOf("-") + 1);
                                    _aline = _aline.Substring(0, _aline.IndexOf("-"));
                                }
                                _sincaitems = new List<OnlineItemRow>();
                                // The group query matches the base followed by a hyphen (LIKE
                                // 'AB12-%') or the base exactly. SQL evaluates AND before OR, so
                                // the verify and remote-ID filter applies only to the LIKE
                                // 'AB12-%' part. A row whose ArticleNo equals the base exactly is
                                // read whatever its verify flag or remote ID. This mapper is the
                                // one that copies Colour and size, which the article-mode options
                                // and combinations use.
                                await foreach (var item in PelbeVanDb.MySQLStreamAsync<OnlineItemRow>(
                                    query +
                                    " WHERE (verify='Update' or verify='' or (" + _forecomidqeury + "='')) AND\r\n" +
                                    "(CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '" + SqlValue(_aline) + "-%' or " +
                                    "(CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '" + SqlValue(_aline) + "' ORDER BY size ASC", reader => new OnlineItemRow
                                    {
                                        UID = PelbeVanDb.SafeStr(reader, "UID"),
                                        Name = PelbeVanDb.SafeStr(reader, "Name"),
                                        Description = PelbeVanDb.SafeStr(reader, "Description"),
                                        SellingPrice = PelbeVanDb.SafeStr(reader, "SellingPrice"),
                                        BuyingPrice = PelbeVanDb.SafeStr(reader, "BuyingPrice"),
                                        Quantityin = PelbeVanDb.SafeStr(reader, "Quantityin"),
                                        Disc = PelbeVanDb.SafeStr(reader, "Disc"),
                                        VAT = PelbeVanDb.SafeStr(reader, "VAT"),
                                        code = PelbeVanDb.SafeStr(reader, "code"),
                                        verify = PelbeVanDb.SafeStr(reader, "verify"),
                                        v = PelbeVanDb.SafeStr(reader, "v"),
                                        category_id = PelbeVanDb.SafeStr(reader, "category_id"),
                                        SubCat = PelbeVanDb.SafeStr(reader, "SubCat"),
                                        Subsubcat = PelbeVanDb.SafeStr(reader, "Subsubcat"),
                                        Colour = PelbeVanDb.SafeStr(reader, "Colour"),
                                        size = PelbeVanDb.SafeStr(reader, "size"),
                                        wooid = PelbeVanDb.SafeStr(reader, "wooid"),
                                        variantId = PelbeVanDb.SafeStr(reader, "variantId"),
                                        Stock = PelbeVanDb.SafeStr(reader, "Stock")

                                    }))
                                {
                                    _sincaitems.Add(item);
                                }


                            }
                            else
                            {
                                // JSON_TABLE expands the moredetails.Variants array of each
                                // itemvariant row whose refno is ID into one row per element.
                                // Type, Name, Qty and Price come back as text, with Qty rounded.
                                // For example, an array holding two Size entries and one Colour
                                // entry yields three VariantTypeRow items. If no itemvariant row
                                // matches, the list stays empty.
                                varianttype = new List<VariantTypeRow>();
                                await foreach (var item in PelbeVanDb.MySQLStreamAsync<VariantTypeRow>(
                                    "SELECT  t.Type  ,t.Name,t.Price,round(t.Qty) as 'Qty' FROM itemvariant,JSON_TABLE(moredetails->'$.Variants', '$[*]' COLUMNS ( Type VARCHAR(100) PATH '$.Type', Name VARCHAR(100) PATH '$.Name',Qty VARCHAR(100) PATH '$.Qty',Price VARCHAR(100) PATH '$.Price')) AS t WHERE (`refno` = '" + SqlValue(ID) + "')"
                                    , reader => new VariantTypeRow
                                    {
                                        Type = PelbeVanDb.SafeStr(reader, "Type"),
                                        Name = PelbeVanDb.SafeStr(reader, "Name"),
                                        Price = PelbeVanDb.SafeStr(reader, "Price"),
                                        Qty = PelbeVanDb.SafeStr(reader, "Qty")

                                    }))
                                {
                                    varianttype.Add(item);
                                }

                                _sincaitems = new List<OnlineItemRow>();
                                // Reads the single item only if it is flagged verify='Update' and
                                // already has a remote ID in the chosen store. Otherwise the list
                                // is empty and the method ends with the 'Already Updated' message.
                                await foreach (var item in PelbeVanDb.MySQLStreamAsync<OnlineItemRow>(
                                    query +
                                    " WHERE verify='Update' AND items.UID = '" + SqlValue(ID) + "' AND " + _forecomidqeury + "!='' ORDER BY size ASC", reader => new OnlineItemRow
                                    {
                                        UID = PelbeVanDb.SafeStr(reader, "UID"),
                                        Name = PelbeVanDb.SafeStr(reader, "Name"),
                                        Description = PelbeVanDb.SafeStr(reader, "Description"),
                                        SellingPrice = PelbeVanDb.SafeStr(reader, "SellingPrice"),
                                        BuyingPrice = PelbeVanDb.SafeStr(reader, "BuyingPrice"),
                                        Quantityin = PelbeVanDb.SafeStr(reader, "Quantityin"),
                                        Disc = PelbeVanDb.SafeStr(reader, "Disc"),
                                        VAT = PelbeVanDb.SafeStr(reader, "VAT"),
                                        code = PelbeVanDb.SafeStr(reader, "code"),
                                        verify = PelbeVanDb.SafeStr(reader, "verify"),
                                        v = PelbeVanDb.SafeStr(reader, "v"),
                                        category_id = PelbeVanDb.SafeStr(reader, "category_id"),
                                        SubCat = PelbeVanDb.SafeStr(reader, "SubCat"),
                                        Subsubcat = PelbeVanDb.SafeStr(reader, "Subsubcat"),
                                        wooid = PelbeVanDb.SafeStr(reader, "wooid"),
                                        variantId = PelbeVanDb.SafeStr(reader, "variantId"),
                                        Stock = PelbeVanDb.SafeStr(reader, "Stock")

                                    }))
                                {
                                    _sincaitems.Add(item);
                                }
                            }

                        }
                        else
                        {
                            // Without an ID, update mode reads every flagged item that already has
                            // a remote ID. One call can therefore resync all of them.
                            _sincaitems = new List<OnlineItemRow>();
                            await foreach (var item in PelbeVanDb.MySQLStreamAsync<OnlineItemRow>(
                                query + " WHERE verify='Update' AND " + _forecomidqeury + "!='' ORDER BY size ASC"
                                , reader => new OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(reader, "UID"),
                                    Name = PelbeVanDb.SafeStr(reader, "Name"),
                                    Description = PelbeVanDb.SafeStr(reader, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(reader, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(reader, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(reader, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(reader, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(reader, "VAT"),
                                    code = PelbeVanDb.SafeStr(reader, "code"),
                                    verify = PelbeVanDb.SafeStr(reader, "verify"),
                                    v = PelbeVanDb.SafeStr(reader, "v"),
                                    category_id = PelbeVanDb.SafeStr(reader, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(reader, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(reader, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(reader, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(reader, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(reader, "Stock")

                                }))
                            {
                                _sincaitems.Add(item);
                            }

                        }
                    }
                    else //add to store
                    {
                        // Add mode reads items that do not yet have a remote ID in the chosen
                        // store.
                        if (!String.IsNullOrEmpty(ID))
                        {

                            // Uses the same article grouping as update mode, with two differences:
                            // the lookup has no ORDER BY, and the group query has no verify or
                            // remote-ID filter. Items of the group that are already in the store
                            // are read again.
                            if (_SearchType == "ECWID" && SettingsModel._PelbevanSet.ecom.ecwid.Article)
                            {
                                var _checkArticle = await PelbeVanDb.MySQLStringAsync(@"SELECT (CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) as 'Description' FROM items WHERE UID = '" + SqlValue(ID) + "'");
                                string _aline = _checkArticle;
                                if (System.Text.RegularExpressions.Regex.IsMatch(_aline, @"\b-\b"))
                                {
                                    _aline = _aline.Substring(0, _aline.IndexOf("-") + 1);
                                    _aline = _aline.Substring(0, _aline.IndexOf("-"));
                                }
                                _sincaitems = new List<OnlineItemRow>();
                                // Matches every item whose ArticleNo is the base, or starts with
                                // the base and a hyphen, ordered by size.
                                await foreach (var item in PelbeVanDb.MySQLStreamAsync<OnlineItemRow>(query + " WHERE (CASE WHEN JSON_VALID(moredetails)\r\n" +
                                              "THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '" + SqlValue(_aline) + "-%' or (CASE WHEN JSON_VALID(moredetails)\r\n" +
                                              "THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '" + SqlValue(_aline) + "' ORDER BY size ASC"
                                    , reader => new OnlineItemRow
                                    {
                                        UID = PelbeVanDb.SafeStr(reader, "UID"),
                                        Name = PelbeVanDb.SafeStr(reader, "Name"),
                                        Description = PelbeVanDb.SafeStr(reader, "Description"),
                                        SellingPrice = PelbeVanDb.SafeStr(reader, "SellingPrice"),
                                        BuyingPrice = PelbeVanDb.SafeStr(reader, "BuyingPrice"),
                                        Quantityin = PelbeVanDb.SafeStr(reader, "Quantityin"),
                                        Disc = PelbeVanDb.SafeStr(reader, "Disc"),
                                        VAT = PelbeVanDb.SafeStr(reader, "VAT"),
                                        code = PelbeVanDb.SafeStr(reader, "code"),
                                        verify = PelbeVanDb.SafeStr(reader, "verify"),
                                        v = PelbeVanDb.SafeStr(reader, "v"),
                                        category_id = PelbeVanDb.SafeStr(reader, "category_id"),
                                        SubCat = PelbeVanDb.SafeStr(reader, "SubCat"),
                                        Subsubcat = PelbeVanDb.SafeStr(reader, "Subsubcat"),
                                        wooid = PelbeVanDb.SafeStr(reader, "wooid"),
                                        variantId = PelbeVanDb.SafeStr(reader, "variantId"),
                                        Stock = PelbeVanDb.SafeStr(reader, "Stock")

                                    }))
                                {
                                    _sincaitems.Add(item);
                                }
                            }
                            else
                            {
                                // As in update mode, the variant array for ID is read first. The
                                // ECWID non-article code then turns each entry into an option
                                // choice and a combination.
                                varianttype = new List<VariantTypeRow>();
                                await foreach (var item in PelbeVanDb.MySQLStreamAsync<VariantTypeRow>(
                                    "SELECT  t.Type  ,t.Name,t.Price,round(t.Qty) as 'Qty' FROM itemvariant,JSON_TABLE(moredetails->'$.Variants', '$[*]' COLUMNS ( Type VARCHAR(100) PATH '$.Type', Name VARCHAR(100) PATH '$.Name',Qty VARCHAR(100) PATH '$.Qty',Price VARCHAR(100) PATH '$.Price')) AS t WHERE (`refno` = '" + SqlValue(ID) + "')"
                                    , reader => new VariantTypeRow
                                    {
                                        Type = PelbeVanDb.SafeStr(reader, "Type"),
                                        Name = PelbeVanDb.SafeStr(reader, "Name"),
                                        Price = PelbeVanDb.SafeStr(reader, "Price"),
                                        Qty = PelbeVanDb.SafeStr(reader, "Qty")

                                    }))
                                {
                                    varianttype.Add(item);
                                }
                                // Reads the item only while it has no remote ID. A second add of
                                // the same UID gets an empty list and ends with 'Already Updated'.
                                _sincaitems = new List<OnlineItemRow>();
                                await foreach (var item in PelbeVanDb.MySQLStreamAsync<OnlineItemRow>(
                                    query + " WHERE (" + _forecomidqeury + "='') AND items.UID = '" + SqlValue(ID) + "' ORDER BY size ASC ", reader => new OnlineItemRow
                                    {
                                        UID = PelbeVanDb.SafeStr(reader, "UID"),
                                        Name = PelbeVanDb.SafeStr(reader, "Name"),
                                        Description = PelbeVanDb.SafeStr(reader, "Description"),
                                        SellingPrice = PelbeVanDb.SafeStr(reader, "SellingPrice"),
                                        BuyingPrice = PelbeVanDb.SafeStr(reader, "BuyingPrice"),
                                        Quantityin = PelbeVanDb.SafeStr(reader, "Quantityin"),
                                        Disc = PelbeVanDb.SafeStr(reader, "Disc"),
                                        VAT = PelbeVanDb.SafeStr(reader, "VAT"),
                                        code = PelbeVanDb.SafeStr(reader, "code"),
                                        verify = PelbeVanDb.SafeStr(reader, "verify"),
                                        v = PelbeVanDb.SafeStr(reader, "v"),
                                        category_id = PelbeVanDb.SafeStr(reader, "category_id"),
                                        SubCat = PelbeVanDb.SafeStr(reader, "SubCat"),
                                        Subsubcat = PelbeVanDb.SafeStr(reader, "Subsubcat"),
                                        wooid = PelbeVanDb.SafeStr(reader, "wooid"),
                                        variantId = PelbeVanDb.SafeStr(reader, "variantId"),
                                        Stock = PelbeVanDb.SafeStr(reader, "Stock")

                                    }))
                                {
                                    _sincaitems.Add(item);
                                }
                            }
                        }
                        else
                        {
                            // Without an ID, add mode reads every item that still has no remote
                            // ID. Of all the mappers, only this one copies MRP. HasColumn guards
                            // it because only the WOO SELECT returns that column.
                            _sincaitems = new List<OnlineItemRow>();
                            await foreach (var item in PelbeVanDb.MySQLStreamAsync<OnlineItemRow>(
                                query + " WHERE " + _forecomidqeury + "='' ORDER BY size ASC;"
                                , reader => new OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(reader, "UID"),
                                    Name = PelbeVanDb.SafeStr(reader, "Name"),
                                    Description = PelbeVanDb.SafeStr(reader, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(reader, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(reader, "BuyingPrice"),
                                    MRP = HasColumn(reader, "MRP") ? PelbeVanDb.SafeStr(reader, "MRP") : "",
                                    Quantityin = PelbeVanDb.SafeStr(reader, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(reader, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(reader, "VAT"),
                                    code = PelbeVanDb.SafeStr(reader, "code"),
                                    verify = PelbeVanDb.SafeStr(reader, "verify"),
                                    v = PelbeVanDb.SafeStr(reader, "v"),
                                    category_id = PelbeVanDb.SafeStr(reader, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(reader, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(reader, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(reader, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(reader, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(reader, "Stock")

                                }))
                            {
                                _sincaitems.Add(item);
                            }

                        }

                    }

                    // Each read path above assigns a new list. An empty list means no row passed
                    // that path's filters.
                    if (_sincaitems != null)
                    {
                        // When the list is empty, nothing is sent and the user sees 'Already
                        // Updated'.
                        if (_sincaitems.Count > 0)
                        {
                            // The store is contacted only after the user answers Yes. Any other
                            // answer shows 'Sync Failed' and writes nothing.
                            var result = await MessageBox2.GetService().ShowMD("Are you sure want Add Pelbevan Products to " + _SearchType + "?", "Confirm", MessageBoxButton.YesNo);
                            if (result == MessageBoxResult.Yes)
                            {
                                if (_SearchType == "VALTERO")
                                {


                                    // All rows go to VALTERO in one request. _uidbase comes from the
                                    // method's ID rather than the row's UID, so every row in the
                                    // batch carries the same value.
                                    foreach (var item in _sincaitems)
                                    {
                                        var _id = new Singleitem();
                                        var _uidbase = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(ID);
                                        _id.add(item.v, item.verify, ConvertToInt(item.wooid),
                                            ConvertToInt(item.UID), item.Name, ConvertToInt(item.category_id),
                                            _uidbase, "", "",
                                            item.Description, ToDouble(item.SellingPrice),
                                            ToDouble(item.BuyingPrice), item.Quantityin,
                                            ToDouble(item.Disc), ToDouble(item.VAT),
                                            item.code, ToDouble(item.Stock));
                                        _itemlist.Data.Add(_id);
                                    }
                                    // The request holds the VALTERO key and secret from settings
                                    // together with the whole item list serialized as JSON.
                                    // RestPost sends it to the pelbevan_products_add endpoint on
                                    // the configured VALTERO server.
                                    bh<string, string, string> Request = new bh<string, string, string>(SettingsModel._PelbevanSet.ecom.valtero.valteroKey, SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, JsonConvert.SerializeObject(_itemlist));
                                    var _resp = await ZendeRixHelper.RestPost("pelbevan_products_add", Request, SettingsModel._PelbevanSet.ecom.valtero.valteroServer, 0, false);
                                    var savejson = _resp;


                                    // The reply's data is a list pairing each local pelbevan_uid
                                    // with its remote last_id.
                                    var _datas = JsonConvert.DeserializeObject<List<uiditem>>(savejson.data.ToString());
                                    // The reply's success flag decides whether IDs are written
                                    // back. On success the server's message is shown as
                                    // information. On failure the same message is shown as an
                                    // error and no item is changed.
                                    if (savejson != null)
                                    {
                                        if (savejson.success)
                                        {
                                            // Only UIDs listed in the reply are written. Rows the
                                            // server leaves out keep an empty ecom.Valtero.id, so
                                            // the next add picks them up again.
                                            foreach (var item in _datas)
                                            {
                                                // moredetails is re-read for each returned UID and
                                                // rewritten whole from the deserialized object, with
                                                // ecom.Valtero.id set to last_id.
                                                var _getquery = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlValue(Convert.ToString(item.pelbevan_uid)) + "') ");
                                                if (ZendeRixHelper.IsValidJson(_getquery))
                                                {
                                                    _progressmPelbevan = JsonConvert.DeserializeObject<more_details>(_getquery);
                                                }
                                                else
                                                {
                                                    _progressmPelbevan = new more_details();
                                                }
                                                _progressmPelbevan.ecom.Valtero.id = item.last_id;
                                                var _addquery0 = JsonConvert.SerializeObject(_progressmPelbevan);
                                                // Update mode also clears verify, which removes the
                                                // item from the verify='Update' filter of the next
                                                // update run. Add mode leaves verify as it was.
                                                if (!update)
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET moredetails = '" + SqlValue(_addquery0) + "' WHERE (`UID` = '" + SqlValue(Convert.ToString(item.pelbevan_uid)) + "');");
                                                }
                                                else
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `verify` = '',moredetails = '" + SqlValue(_addquery0) + "' WHERE (`UID` = '" + SqlValue(Convert.ToString(item.pelbevan_uid)) + "');");
                                                }
                                            }

                                            // After a successful batch, the store item list is
                                            // reloaded and checked once. Here WooItemListCheck
                                            // gets its last flag set; the ECWID path sets its
                                            // first flag and the WOO path its second.
                                            await PelbeVanOnlineItemHelper.LoadWooItemSearch(mainmodel);
                                            await PelbeVanOnlineItemHelper.WooItemListCheck(mainmodel, false, false, true);
                                            MessageBox2.GetService().ShowI(savejson.message);
                                        }
                                        else
                                        {
                                            MessageBox2.GetService().ShowE(savejson.message);
                                        }
                                    }
                                }
                                else if (_SearchType == "ECWID")
                                {
                                    // _responsecontent ends up holding the body of the last
                                    // product request. It is cleared when the status is not OK,
                                    // and the final message depends on whether it is empty.
                                    var _responsecontent = "";
                                    // _instock starts at 1, so 'Stock less than 0' can appear only
                                    // after article mode has read a negative central total.
                                    var _instock = (double)1;
                                    // _setid is reused for central stock totals in several loops.
                                    // Each loop that needs a fresh value resets it to 0.
                                    var _setid = 0;
                                    // In article mode, the central stock service is asked for the
                                    // article's total stock before any product is built. Its
                                    // address and database name are fixed in code, not read from
                                    // settings.
                                    if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                    {
                                        var _locstcok = new RestClient("http://stock-api.example:8080/");
                                        var _locstocRequest = new RestRequest("stockbyArticleNo", Method.Post);
                                        var _locstockParam = new centralstock();
                                        _locstockParam.uid = sincaitems.UID;
                                        _locstockParam.db = "centralsync_galvetec";
                                        _locstocRequest.AddJsonBody(_locstockParam);
                                        _locstocRequest.AddHeader("Content-Type", "application/json");
                                        RestResponse _locstockResponse = await _locstcok.ExecutePostAsync(_locstocRequest);
                                        if (_locstockResponse.Content != null)
                                        {
                                            var _contentstring = _locstockResponse.Content.ToString();
                                            if (ZendeRixHelper.IsValidJson(_contentstring))
                                            {
                                                // The parsed reply replaces mainmodel.list, which
                                                // other code sharing mainmodel can also read. If the
                                                // reply is not valid JSON, the previous
                                                // mainmodel.list stays, and the next line reads its
                                                // totalStock.
                                                mainmodel.list = JsonConvert.DeserializeObject<centralstock_Result>(_contentstring);
                                            }
                                            _instock = ZendeRixHelper.ToDouble(mainmodel.list.totalStock);
                                        }
                                    }

                                    var _ecwid_ids = "";
                                    List<ecwiditems> _productsToPush = new List<ecwiditems>();
                                    // Rows become Ecwid products keyed by sku = UID. The first row
                                    // for a UID creates the product. Later rows with the same UID
                                    // only add missing Color and Size choices to it.
                                    foreach (var item in _sincaitems)
                                    {
                                        // siteval only wraps the row as Rows, and every field
                                        // below is read through it.
                                        var siteval = new
                                        {
                                            Rows = item
                                        };

                                        centralstock _locstockParam = new centralstock();
                                        // In article mode, each row's UID is also sent to
                                        // getstockfromcentral, and the reply refreshes
                                        // mainmodel.list and _setid.
                                        if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                        {
                                            var _locstcok = new RestClient("http://stock-api.example:8080/");
                                            var _locstocRequest = new RestRequest("getstockfromcentral", Method.Post);
                                            _locstockParam.uid = siteval.Rows.UID;
                                            _locstockParam.db = "centralsync_galvetec";
                                            _locstocRequest.AddJsonBody(_locstockParam);
                                            _locstocRequest.AddHeader("Content-Type", "application/json");
                                            RestResponse _locstockResponse = await _locstcok.ExecutePostAsync(_locstocRequest);
                                            if (_locstockResponse.Content != null)
                                            {
                                                var _contentstring = _locstockResponse.Content.ToString();
                                                if (ZendeRixHelper.IsValidJson(_contentstring))
                                                {
                                                    mainmodel.list = JsonConvert.DeserializeObject<centralstock_Result>(_contentstring);
                                                }

                                                _setid = ZendeRixHelper.ConvertToInt(mainmodel.list.totalStock);
                                            }
                                        }


                                        // A Count of zero means no product with this UID has been
                                        // collected yet.
                                        if (_productsToPush.Count(e => e.sku == siteval.Rows.UID) == 0)
                                        {
                                            var _add = new ecwiditems();
                                            _add.sku = siteval.Rows.UID;
                                            // quantity comes from the local Stock column converted
                                            // with ConvertToInt, not from the central total.
                                            _add.quantity = ZendeRixHelper.ConvertToInt(siteval.Rows.Stock);
                                            _add.name = siteval.Rows.Name;

                                            // Ecwid gets a whole price that includes VAT. TaxCalc,
                                            // with its third argument true, works from the untaxed
                                            // SellingPrice and VAT. Math.Round then rounds half to
                                            // even and the cast keeps the integer. A TaxCalc
                                            // result of 110.5 becomes 110, and 111.5 becomes 112.
                                            var _sellingPriceWithVat = Math.Round(ZendeRixHelper.TaxCalc(
                                           ZendeRixHelper.ToDouble(siteval.Rows.SellingPrice),
                                           ZendeRixHelper.ToDouble(siteval.Rows.VAT), true));

                                            _add.price = (int)_sellingPriceWithVat;
                                            _add.description = siteval.Rows.Description;
                                            // The main category is both the first entry in
                                            // categoryIds and the default category. SubCat and
                                            // Subsubcat follow in that order when present.
                                            // categoryIds can therefore hold zero to three IDs,
                                            // and the default is set only from the main category.
                                            if (!string.IsNullOrEmpty(siteval.Rows.category_id))
                                            {
                                                _add.categoryIds.Add(
                                                    ZendeRixHelper.ConvertToInt(siteval.Rows.category_id));
                                                _add.defaultCategoryId =
                                                    ZendeRixHelper.ConvertToInt(siteval.Rows.category_id);
                                            }
                                            if (!string.IsNullOrEmpty(siteval.Rows.SubCat))
                                            {
                                                _add.categoryIds.Add(ZendeRixHelper.ConvertToInt(siteval.Rows.SubCat));
                                            }
                                            if (!string.IsNullOrEmpty(siteval.Rows.Subsubcat))
                                            {
                                                _add.categoryIds.Add(
                                                    ZendeRixHelper.ConvertToInt(siteval.Rows.Subsubcat));
                                            }

                                            // Article mode builds two required SELECT options
                                            // named Color and Size. Each starts with the row's
                                            // trimmed colour or size as its only choice, at index
                                            // 0. Later rows with the same UID search for these two
                                            // option names when they add choices.
                                            if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                            {

                                                var _color = new Choice
                                                {
                                                    text = siteval.Rows.Colour.Trim(),
                                                    priceModifier = 0.000000000000000001,
                                                    priceModifierType = "ABSOLUTE"

                                                };
                                                var _myColorChoicesList = new List<Choice>();
                                                _myColorChoicesList.Add(_color);

                                                var _size = new Choice
                                                {
                                                    text = siteval.Rows.size.Trim(),
                                                    priceModifier = 0.000000000000000001,
                                                    priceModifierType = "ABSOLUTE"
                                                };

                                                var _mySizeChoicesList = new List<Choice>();
                                                _mySizeChoicesList.Add(_size);

                                                // defaultChoice 0 points at the single choice added
                                                // above, and required makes the buyer pick a value.
                                                var _addColor = new ZendeRix.Models.ecwid.productadd.Option()
                                                {
                                                    name = "Color",
                                                    type = "SELECT",
                                                    choices = _myColorChoicesList,
                                                    defaultChoice = 0,
                                                    required = true

                                                };

                                                _add.options.Add(_addColor);


                                                var _addSize = new ZendeRix.Models.ecwid.productadd.Option()
                                                {
                                                    name = "Size",
                                                    type = "SELECT",
                                                    choices = _mySizeChoicesList,
                                                    defaultChoice = 0,
                                                    required = true
                                                };

                                                _add.options.Add(_addSize);

                                                _add.options.OrderBy(x => x.choices.OrderBy(y => y.text));


                                            }
                                            else
                                            {



                                                // Without article mode, options come from the
                                                // variant array read for ID. Each Type becomes one
                                                // option of type SIZE whose choices are that Type's
                                                // Names in array order. For example, entries
                                                // (Size,S), (Size,M), (Colour,Red) give an option
                                                // Size with choices S and M and an option Colour
                                                // with choice Red.
                                                var _varientsetting = new EcwidVariantTypeList();
                                                // varianttype is null when no variant read ran, and
                                                // an empty list means no entries were found. In both
                                                // cases no options are added.
                                                if (varianttype != null && varianttype.Count > 0)
                                                {
                                                    foreach (var currentVarable in varianttype)
                                                    {
                                                        var varType = currentVarable.Type ?? string.Empty;
                                                        var varName = currentVarable.Name ?? string.Empty;

                                                        var ecwidVariantType = new EcwidVariantType
                                                        {
                                                            Type = varType,
                                                            Name = varName
                                                        };

                                                        _varientsetting.ecwidVariantType.Add(ecwidVariantType);
                                                    }
                                                }


                                                // GroupBy keeps groups in order of each Type's first
                                                // appearance in the array, so options are added in
                                                // that order.
                                                foreach (var typegroup in _varientsetting.ecwidVariantType.GroupBy(x => x.Type).ToList())
                                                {
                                                    var thisoption = new ZendeRix.Models.ecwid.productadd.Option();
                                                    var thisChoicesList = new List<Choice>();

                                                    foreach (var item1 in typegroup)
                                                    {
                                                        var _type = new Choice
                                                        {
                                                            text = item1.Name,
                                                            priceModifier = 0.000000000000000001,
                                                            priceModifierType = "ABSOLUTE"
                                                        };
                                                        thisChoicesList.Add(_type);
                                                    }
                                                    // The option is named after the group's Type.
                                                    // GroupBy never yields an empty group, so firstItem
                                                    // is always set here.
                                                    var firstItem = typegroup.FirstOrDefault();
                                                    if (firstItem != null)
                                                    {
                                                        thisoption.name = firstItem.Type;
                                                    }
                                                    thisoption.type = "SIZE";
                                                    thisoption.choices = thisChoicesList;
                                                    thisoption.defaultChoice = 0;
                                                    thisoption.required = true;

                                                    _add.options.Add(thisoption);

                                                    _add.options.OrderBy(x => x.choices.OrderBy(y => y.text));
                                                }

                                            }

                                            // Only the first row for a UID reaches this point, so
                                            // each collected product holds the category, price and
                                            // stock of that row.
                                            _productsToPush.Add(_add);
                                        }
                                        else
                                        {
                                            // A repeated UID reuses the product already in the
                                            // list. Its colour and size are added only if no
                                            // choice with that exact trimmed text exists. Rows
                                            // (Red,M) then (Blue,M) leave Color with Red and Blue
                                            // and Size with M. The lookups expect options named
                                            // Color and Size, which only the article branch
                                            // creates.
                                            var _getthecolor = _productsToPush.Where(x => x.sku == siteval.Rows.UID).FirstOrDefault();

                                            var _choiceColor = new ZendeRix.Models.ecwid.productadd.Choice()
                                            {
                                                text = siteval.Rows.Colour.Trim(),
                                                priceModifier = 0.000000000000000001,
                                                priceModifierType = "ABSOLUTE"

                                            };

                                            var _choiceSize = new ZendeRix.Models.ecwid.productadd.Choice()
                                            {
                                                text = siteval.Rows.size.Trim(),
                                                priceModifier = 0.000000000000000001,
                                                priceModifierType = "ABSOLUTE"

                                            };

                                            if (_getthecolor.options.Where(x => x.name == "Color").FirstOrDefault().choices.Where(x => x.text == _choiceColor.text).Count() == 0)
                                            {
                                                _getthecolor.options.Where(x => x.name == "Color")
                                                    .FirstOrDefault().choices.Add(_choiceColor);
                                            }
                                            if (_getthecolor.options.Where(x => x.name == "Size").FirstOrDefault().choices.Where(x => x.text == _choiceSize.text).Count() == 0)
                                            {
                                                _getthecolor.options.Where(x => x.name == "Size")
                                                    .FirstOrDefault().choices.Add(_choiceSize);
                                            }
                                            _getthecolor.options.OrderBy(x => x.choices.OrderBy(y => y.text));


                                        }
                                    }


                                    // Only the first collected product is serialized as the
                                    // request body. It always exists here, because the row list is
                                    // not empty and the first row always creates a product.
                                    _ecwid_ids = JsonConvert.SerializeObject(_productsToPush[0], ZendeRixHelper.JsonSettings);


                                    RestClient _client;
                                    var _request = new RestRequest();

                                    // All Ecwid calls below share this client for the configured
                                    // server. Each authenticates with the shop secret as a Bearer
                                    // token, and each path is built under api/v3/ plus the shop
                                    // ID.
                                    _client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                    var _response = "";
                                    // Add mode creates a new product with one POST. Update mode
                                    // first creates or updates each row's combination, then sends
                                    // the product itself with a PUT.
                                    if (!update)
                                    {
                                        _request = new RestRequest(
                                            "api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products", Method.Post);
                                        _request.AddHeader("accept", "application/json");
                                        _request.AddHeader("Authorization",
                                            "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                        _request.AddHeader("content-type", "application/json");
                                        _request.AddParameter("application/json", _ecwid_ids, ParameterType.RequestBody,
                                            true);

                                        RestResponse _returnResponse =
                                            await _client.ExecutePostAsync(
                                                _request);
                                        var _httpStatus = _returnResponse.StatusCode;

                                        // The status is kept as its enum name, so a 200 reply
                                        // gives 'OK' and a 409 gives 'Conflict'. Both names are
                                        // compared as strings further down.
                                        _response = _httpStatus.ToString();
                                        _responsecontent = _returnResponse.Content.ToString();
                                    }
                                    else
                                    {
                                        string _ID = "";
                                        var _variantidlist = new List<Variant>();
                                        // _ID is the Ecwid product ID stored for the item named by
                                        // ID. Every combination request and the final PUT in this
                                        // call go to that one product.
                                        var _checkarticlenos = await PelbeVanDb.MySQLStringAsync(
                                            "SELECT (CASE WHEN JSON_VALID(items.moredetails) " +
                                            "THEN items.moredetails->> '$.ecom.Ecwid.id' ELSE '' END) as 'ecwidid' FROM items WHERE (`UID` = '" + SqlValue(ID) + "')");
                                        _ID = _checkarticlenos;
                                        // This check always passes, because reaching this point
                                        // needed a non-empty list.
                                        if (_sincaitems.Count > 0)
                                        {
                                            foreach (var item in _sincaitems)
                                            {
                                                var _vardata = new Variant();
                                                // A new Random is made for each row. Next has an
                                                // exclusive upper bound, so the combination sku is a
                                                // random number from 10000 to 99998.
                                                var rand = new Random();
                                                var randomvalue = rand.Next(10000, 99999);
                                                _setid = 0;
                                                if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                                {
                                                    var _locstcok = new RestClient("http://stock-api.example:8080/");
                                                    var _locstocRequest = new RestRequest("getstockfromcentral", Method.Post);
                                                    var _locstockParam = new centralstock();
                                                    _locstockParam.uid = item.UID;
                                                    _locstockParam.db = "centralsync_galvetec";
                                                    _locstocRequest.AddJsonBody(_locstockParam);
                                                    _locstocRequest.AddHeader("Content-Type", "application/json");
                                                    RestResponse _locstockResponse = await _locstcok.ExecutePostAsync(_locstocRequest);
                                                    if (_locstockResponse.Content != null)
                                                    {
                                                        var _contentstring = _locstockResponse.Content.ToString();
                                                        if (ZendeRixHelper.IsValidJson(_contentstring))
                                                        {
                                                            mainmodel.list = JsonConvert.DeserializeObject<centralstock_Result>(_contentstring);
                                                        }
                                                        // If the stock reply has no content, _setid keeps
                                                        // its reset value of 0. If the reply is not valid
                                                        // JSON, the total comes from the previous
                                                        // mainmodel.list.
                                                        _setid = ZendeRixHelper.ConvertToInt(mainmodel.list.totalStock);
                                                    }
                                                    // A total of zero is sent to Ecwid as quantity -1.
                                                    if (_setid == 0)
                                                    {
                                                        _setid = -1;
                                                    }
                                                    // The combination carries the same rounded
                                                    // VAT-inclusive price as the product, with the
                                                    // buying price converted by ConvertToInt as cost
                                                    // price. It also sends weight 1, shipping required
                                                    // and unlimited false, plus Color and Size options
                                                    // from the row's trimmed colour and size.
                                                    _vardata.sku = randomvalue.ToString();
                                                    var _sellingPriceWithVat = Math.Round(ZendeRixHelper.TaxCalc(
                                                   ZendeRixHelper.ToDouble(item.SellingPrice),
                                                   ZendeRixHelper.ToDouble(item.VAT), true));

                                                    _vardata.price = (int)_sellingPriceWithVat;
                                                    _vardata.weight = 1;
                                                    _vardata.unlimited = false;
                                                    _vardata.isShippingRequired = true;
                                                    _vardata.costPrice = ZendeRixHelper.ConvertToInt(item.BuyingPrice);
                                                    var _options = new ZendeRix.Models.ecwid.variant.Option
                                                    {
                                                        name = "Color",
                                                        value = item.Colour.Trim()
                                                    };
                                                    var _options2 = new ZendeRix.Models.ecwid.variant.Option
                                                    {
                                                        name = "Size",
                                                        value = item.size.Trim()
                                                    };
                                                    _vardata.options.Add(_options.ShallowCopy());
                                                    _vardata.options.Add(_options2.ShallowCopy());
                                                    // inStock is sent as false together with the central
                                                    // quantity, or -1 when that quantity was zero.
                                                    _vardata.inStock = false;
                                                    _vardata.quantity = _setid;

                                                    var _reqestjson = JsonConvert.SerializeObject(_vardata, ZendeRixHelper.JsonSettings);
                                                    // An empty variantId means the row has no
                                                    // combination yet, so it is created with POST and
                                                    // the returned id is saved. A stored variantId is
                                                    // updated in place with a PUT to that combination,
                                                    // and nothing from that reply is written back.
                                                    if (item.variantId == "")
                                                    {
                                                        var _addvariation = new RestRequest(
                                                          "api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + _ID + "/combinations",
                                                        Method.Post);
                                                        _addvariation.AddHeader("accept", "application/json");
                                                        _addvariation.AddHeader("Authorization",
                                                            "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                        _addvariation.AddHeader("content-type", "application/json");
                                                        _addvariation.AddParameter("application/json", _reqestjson, ParameterType.RequestBody, true);

                                                        RestResponse _returnResponse2 =
                                                            await _client.ExecutePostAsync(_addvariation);
                                                        var _httpStatus2 = _returnResponse2.StatusCode;

                                                        var _response2 = _httpStatus2.ToString();
                                                        var _responsevariant = _returnResponse2.Content.ToString();

                                                        // The POST reply is parsed for the new combination
                                                        // id. That id is saved as ecom.Ecwid.variantId in
                                                        // the row's own moredetails, so the next update
                                                        // sends a PUT to it instead of creating another
                                                        // combination.
                                                        var _varientIds2 = JsonConvert.DeserializeObject<ecwid_variantid>(_responsevariant);

                                                        var _getthejsoncontent = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlValue(item.UID) + "')");
                                                        if (ZendeRixHelper.IsValidJson(_getthejsoncontent))
                                                        {
                                                            _progressmPelbevan = JsonConvert.DeserializeObject<more_details>(_getthejsoncontent);
                                                        }
                                                        else
                                                        {
                                                            _progressmPelbevan = new more_details();
                                                        }

                                                        _progressmPelbevan.ecom.Ecwid.variantId = _varientIds2.id.ToString();

                                                        var _addquery2 = JsonConvert.SerializeObject(_progressmPelbevan);

                                                        await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET moredetails = '" + SqlValue(_addquery2) + "' WHERE (`UID` = '" + SqlValue(item.UID) + "');");

                                                        _varientIds2 = null;

                                                    }
                                                    else
                                                    {
                                                        var updatevariation = new RestRequest(
                                                           "api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + _ID + "/combinations/" + (item.variantId),
                                                            Method.Put);

                                                        updatevariation.AddHeader("accept", "application/json");
                                                        updatevariation.AddHeader("Authorization",
                                                            "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                        updatevariation.AddHeader("content-type", "application/json");
                                                        updatevariation.AddParameter("application/json", _reqestjson, ParameterType.RequestBody, true);


                                                        RestResponse _returnResponse2 =
                                                            await _client.ExecutePutAsync(updatevariation);
                                                        var _httpStatus2 = _returnResponse2.StatusCode;
                                                        var _response2 = _httpStatus2.ToString();

                                                        var _varientIds2 = _returnResponse2.Content.ToString();

                                                    }
                                                }
                                                else
                                                {
                                                    // Without article mode, each variant array entry
                                                    // becomes one combination of this row. Its Price and
                                                    // the row's VAT go through TaxCalc and Math.Round.
                                                    // Its rounded Qty becomes the quantity, and its Type
                                                    // and trimmed Name form the option.
                                                    foreach (var item2 in varianttype)
                                                    {
                                                        // rand is the row's Random, so each entry draws its
                                                        // own sku from the same 10000 to 99998 range.
                                                        var randomvalue2 = rand.Next(10000, 99999);
                                                        _vardata.sku = randomvalue2.ToString();
                                                        var _sellingPriceWithVat = Math.Round(ZendeRixHelper.TaxCalc(
                                                       ZendeRixHelper.ToDouble(item2.Price),
                                                       ZendeRixHelper.ToDouble(item.VAT), true));

                                                        _vardata.price = (int)_sellingPriceWithVat;
                                                        _vardata.weight = 1;
                                                        _vardata.unlimited = false;
                                                        _vardata.isShippingRequired = true;
                                                        _vardata.costPrice = ZendeRixHelper.ConvertToInt(item.BuyingPrice);

                                                        _vardata.inStock = false;
                                                        _vardata.quantity = ZendeRixHelper.ConvertToInt(item2.Qty);


                                                        var _options = new ZendeRix.Models.ecwid.variant.Option
                                                        {
                                                            name = item2.Type,
                                                            value = item2.Name.Trim()

                                                        };

                                                        _vardata.options.Add(_options.ShallowCopy());

                                                        var _reqestjson = JsonConvert.SerializeObject(_vardata, ZendeRixHelper.JsonSettings);
                                                        // This test reads the row's in-memory variantId, and
                                                        // the POST branch does not change that value. The
                                                        // copy in the database is overwritten by each new
                                                        // combination id that is returned.
                                                        if (item.variantId == "")
                                                        {
                                                            var _addvariation = new RestRequest(
                                                              "api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + _ID + "/combinations",
                                                            Method.Post);
                                                            _addvariation.AddHeader("accept", "application/json");
                                                            _addvariation.AddHeader("Authorization",
                                                                "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                            _addvariation.AddHeader("content-type", "application/json");
                                                            _addvariation.AddParameter("application/json", _reqestjson, ParameterType.RequestBody, true);

                                                            RestResponse _returnResponse2 =
                                                                await _client.ExecutePostAsync(_addvariation);
                                                            var _httpStatus2 = _returnResponse2.StatusCode;

                                                            var _response2 = _httpStatus2.ToString();
                                                            var _responsevariant = _returnResponse2.Content.ToString();

                                                            var _varientIds2 = JsonConvert.DeserializeObject<ecwid_variantid>(_responsevariant);

                                                            var _getthejsoncontent = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlValue(item.UID) + "')");
                                                            if (ZendeRixHelper.IsValidJson(_getthejsoncontent))
                                                            {
                                                                _progressmPelbevan = JsonConvert.DeserializeObject<more_details>(_getthejsoncontent);
                                                            }
                                                            else
                                                            {
                                                                _progressmPelbevan = new more_details();
                                                            }

                                                            _progressmPelbevan.ecom.Ecwid.variantId = _varientIds2.id.ToString();

                                                            var _addquery2 = JsonConvert.SerializeObject(_progressmPelbevan);

                                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET moredetails = '" + SqlValue(_addquery2) + "' WHERE (`UID` = '" + SqlValue(item.UID) + "');");

                                                            _varientIds2 = null;
                                                        }
                                                        else
                                                        {
                                                            var updatevariation = new RestRequest(
                                                               "api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + _ID + "/combinations/" + (item.variantId),
                                                                Method.Put);

                                                            updatevariation.AddHeader("accept", "application/json");
                                                            updatevariation.AddHeader("Authorization",
                                                                "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                            updatevariation.AddHeader("content-type", "application/json");
                                                            updatevariation.AddParameter("application/json", _reqestjson, ParameterType.RequestBody, true);


                                                            RestResponse _returnResponse2 =
                                                                await _client.ExecutePutAsync(updatevariation);
                                                            var _httpStatus2 = _returnResponse2.StatusCode;
                                                            var _response2 = _httpStatus2.ToString();

                                                            var _varientIds2 = _returnResponse2.Content.ToString();

                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // After the combinations, the product built from the first
                                        // row is sent with a PUT to Ecwid product _ID. Its status
                                        // and body then decide the outcome, as the POST does in
                                        // add mode.
                                        _request = new RestRequest(
                                            "api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + _ID, Method.Put);
                                        _request.AddHeader("accept", "application/json");
                                        _request.AddHeader("Authorization",
                                            "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                        _request.AddHeader("content-type", "application/json");
                                        _request.AddParameter("application/json", _ecwid_ids, ParameterType.RequestBody,
                                            true);

                                        RestResponse _putResponse = await _client.ExecutePutAsync(_request);
                                        _response = _putResponse.StatusCode.ToString();
                                        _responsecontent = _putResponse.Content.ToString();

                                        _variantidlist = null;
                                        _ID = null;
                                    }


                                    // IDs are written back only when the status is 'OK'. Any other
                                    // status clears _responsecontent, which leads to the failure
                                    // messages.
                                    if (_response == "OK")
                                    {
                                        foreach (var item in _sincaitems)
                                        {
                                            _setid = 0;
                                            // In article mode, the central stock total is fetched
                                            // again for each row before its write-back.
                                            if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                            {
                                                var _locstcok = new RestClient("http://stock-api.example:8080/");
                                                var _locstocRequest = new RestRequest("getstockfromcentral", Method.Post);
                                                var _locstockParam = new centralstock();
                                                _locstockParam.uid = item.UID;
                                                _locstockParam.db = "centralsync_galvetec";
                                                _locstocRequest.AddJsonBody(_locstockParam);
                                                _locstocRequest.AddHeader("Content-Type", "application/json");
                                                RestResponse _locstockResponse = await _locstcok.ExecutePostAsync(_locstocRequest);
                                                if (_locstockResponse.Content != null)
                                                {
                                                    var _contentstring = _locstockResponse.Content.ToString();
                                                    if (ZendeRixHelper.IsValidJson(_contentstring))
                                                    {
                                                        mainmodel.list = JsonConvert.DeserializeObject<centralstock_Result>(_contentstring);
                                                    }
                                                    _setid = ZendeRixHelper.ConvertToInt(mainmodel.list.totalStock);
                                                }
                                            }

                                            // The reply body is parsed for the product id once per
                                            // row. In add mode that one id is written to every
                                            // row, so items 5 and 6 from one article group both
                                            // get the same ecom.Ecwid.id.
                                            var _isvalue = JsonConvert.DeserializeObject<ecwid_insert_id>(_responsecontent);
                                            var _getthejsoncontent = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlValue(item.UID) + "')");
                                            if (ZendeRixHelper.IsValidJson(_getthejsoncontent))
                                            {
                                                _progressmPelbevan = JsonConvert.DeserializeObject<more_details>(_getthejsoncontent);
                                            }
                                            else
                                            {
                                                _progressmPelbevan = new more_details();
                                            }

                                            // Update mode sets each row's ecom.Ecwid.id to the ID
                                            // stored for the item named by ID. It also clears
                                            // verify so the rows leave the update filter.
                                            if (update)
                                            {
                                                var _ecwidid = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->> '$.ecom.Ecwid.id', '') as 'ecwid_id' FROM items WHERE `UID` = '" + SqlValue(ID) + "'");
                                                _progressmPelbevan.ecom.Ecwid.id = _ecwidid;
                                                var _addquery2 = JsonConvert.SerializeObject(_progressmPelbevan);

                                                await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `verify` = '',moredetails = '" + SqlValue(_addquery2) + "' WHERE (`UID` = '" + SqlValue(item.UID) + "');");
                                            }
                                            else
                                            {
                                                _progressmPelbevan.ecom.Ecwid.id = _isvalue.id.ToString();

                                                var _addquery = JsonConvert.SerializeObject(_progressmPelbevan);
                                                await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET moredetails = '" + SqlValue(_addquery) + "' WHERE (`UID` = '" + SqlValue(item.UID) + "');");
                                            }


                                        }
                                    }
                                    else
                                    {
                                        _responsecontent = "";
                                    }

                                    // A non-empty body after an 'OK' status counts as success. The
                                    // list is then reloaded and checked with WooItemListCheck's
                                    // first flag set.
                                    if (!string.IsNullOrEmpty(_responsecontent))
                                    {
                                        MessageBox2.GetService().ShowMD("Sync Completed to ECWID", "", MessageBoxButton.OK);

                                        await PelbeVanOnlineItemHelper.LoadWooItemSearch(mainmodel);
                                        await PelbeVanOnlineItemHelper.WooItemListCheck(mainmodel, true, false, false);
                                    }
                                    else
                                    {
                                        // Failure messages are checked in order: first a negative
                                        // central stock total, then a Conflict status, then a
                                        // general failure.
                                        if (_instock < 0)
                                        {
                                            MessageBox2.GetService().ShowE("Stock less than 0! Sync Failed");
                                        }
                                        else if (_response == "Conflict")
                                        {
                                            MessageBox2.GetService().ShowE("Product Already Exist!");
                                        }
                                        else
                                        {
                                            MessageBox2.GetService().ShowE("Sync Failed!");
                                        }
                                    }
                                }
                                else if (_SearchType == "WOO")
                                {

                                    // Each row is sent to WooCommerce on its own and gets its own
                                    // message and list refresh, unlike VALTERO's single batch.
                                    RestAPI rest_client;
                                    WCObject client;


                                    // RestAPI is built from the WooCommerce server, key and secret
                                    // in settings. WCObject wraps it and provides the Product API
                                    // used below. Each row is sent and written back before the
                                    // next one starts.
                                    rest_client = new RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret, true);

                                    if (rest_client != null)
                                    {
                                        client = new WooCommerceNET.WooCommerce.v3.WCObject(rest_client);
                                        foreach (var item in _sincaitems)
                                        {
                                            // A missing category or sub-category stays '' and
                                            // still goes through ConvertToInt into the two
                                            // category lines below.
                                            var _catId0 = "";
                                            var _subcatId0 = "";
                                            if (!string.IsNullOrEmpty(item.category_id))
                                            {
                                                _catId0 = item.category_id;
                                            }
                                            if (!string.IsNullOrEmpty(item.SubCat))
                                            {
                                                _subcatId0 = item.SubCat;
                                            }
                                            List<ProductCategoryLine> _categoryList0 = new List<ProductCategoryLine>();
                                            List<ProductImage> _imageList = new List<ProductImage>();
                                            // The image sent to the file service is the base64
                                            // text that GetBase64ForUID returns for the row's UID.
                                            // It gets a JPEG data URI prefix and is passed through
                                            // MEs.
                                            string _uid = PelbeVanDb.MEs(item.UID ?? "");
                                            var _uidbase = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(_uid);

                                            var _clientct = new RestClient("https://files.stock-api.example:11000");
                                            var _locstockParam =
                                                new RestRequest("save_single_file", Method.Post);
                                            fileUploadApi postdata = new fileUploadApi();
                                            postdata.api_key = SettingsModel._PelbevanSet.SystemIDv2;
                                            postdata.api_secret = SettingsModel._PelbevanSet.SystemIDv2;
                                            postdata.item_id = item.UID;
                                            postdata.image = PelbeVanDb.MEs("data:image/jpeg;base64,"+_uidbase);
                                            postdata.type = "image";
                                            _locstockParam.AddJsonBody(postdata);
                                            _locstockParam.AddHeader("Content-Type", "application/json");

                                            var _returnresult = await _clientct.ExecutePostAsync(_locstockParam);

                                            // The body of the save_single_file reply is used
                                            // unchanged as the product image src. When the body is
                                            // null, a fixed default image address is used instead.
                                            var _woolastimgid = _returnresult.Content;
                                            if (_woolastimgid == null)
                                            {
                                                _woolastimgid = "https://files.stock-api.example/files/default/image/1.jpeg";
                                            }

                                            _imageList.Add(new ProductImage { src = _woolastimgid });
                                            // Two category lines are always added, the main
                                            // category first and the sub-category second.
                                            // Subsubcat is not sent to WooCommerce.
                                            var firstCategoryLine = new ProductCategoryLine
                                            {
                                                id = (ulong)ZendeRixHelper.ConvertToInt(_catId0)
                                            };
                                            _categoryList0.Add(firstCategoryLine);

                                            var secondCategoryLine = new ProductCategoryLine
                                            {
                                                id = (ulong)ZendeRixHelper.ConvertToInt(_subcatId0)
                                            };
                                            _categoryList0.Add(secondCategoryLine);



                                            var _producttype = "simple";
                                            // The product starts as a simple, published item with
                                            // managed stock. sale_price is the rounded
                                            // VAT-inclusive SellingPrice from the WOO SELECT, for
                                            // example 111 from 99 at VAT 12.5. regular_price is
                                            // MRP, which only the add-mode read without an ID
                                            // copies.
                                            var firstproduct = new Product
                                            {
                                                name = item.Name,
                                                type = _producttype,
                                                description = item.Description,
                                                short_description = "",
                                                sale_price = ZendeRixHelper.ConvertToInt(item.SellingPrice),
                                                regular_price = ZendeRixHelper.ConvertToInt(item.MRP),
                                                status = "publish",
                                                manage_stock = true,
                                                stock_status = "instock",
                                                stock_quantity = ZendeRixHelper.ConvertToInt(item.Stock),
                                                categories = _categoryList0,
                                                images = _imageList

                                            };

                                            Product firstproductResult;

                                            // Add mode creates the product and gets the stored
                                            // product back. Update mode changes the product whose
                                            // ID is held in wooid.
                                            if (!update)
                                            {

                                                firstproductResult = await client.Product.Add(firstproduct);

                                            }
                                            else
                                            {
                                                List<ProductAttributeLine> _attributes = new List<ProductAttributeLine>();

                                                List<string> _attribute_name_list = new List<string>();
                                                // codeadv rows whose maincode is the item's UID
                                                // define the variations. Name, price and Qty are
                                                // read as text, and NULL is read as ''.
                                                List<CodeadvRow> codeadv = new List<CodeadvRow>();
                                                await foreach (var row in PelbeVanDb.MySQLStreamAsync<CodeadvRow>($@"SELECT * FROM `codeadv` WHERE maincode='{SqlValue(item.UID)}'",
    r => new CodeadvRow
    {
        Name = r["Name"] is DBNull ? "" : r["Name"].ToString(),
        Price = r["price"] is DBNull ? "" : r["price"].ToString(),
        Qty = r["Qty"] is DBNull ? "" : r["Qty"].ToString()
    }))
                                                {
                                                    codeadv.Add(row);
                                                }
                                                // With at least one codeadv row, the product becomes
                                                // variable. Each row gives one variation with its
                                                // price as regular price and its Qty as managed
                                                // stock. The row's Name serves as both the attribute
                                                // name and option, and as the attribute_variant meta
                                                // value. With no codeadv rows, the product is
                                                // updated as a simple product without attributes.
                                                if (codeadv.Count > 0)
                                                {
                                                   await client.Product.Variations.Delete((ulong)ZendeRixHelper.ConvertToInt(item.wooid), (ulong)ZendeRixHelper.ConvertToInt(item.wooid));
                                                    _producttype = "variable";
                                                    foreach (CodeadvRow ppn in codeadv)
                                                    {
                                                        // Each name gets a trailing '|', so codeadv names
                                                        // Small and Large give the Variant attribute the
                                                        // options Small| and Large|.
                                                        _attribute_name_list.Add(ppn.Name + "|");

                                                        Variation variation = new Variation
                                                        {
                                                            regular_price = ZendeRixHelper.ConvertToInt(ppn.Price),
                                                            manage_stock = true,
                                                            stock_status = "instock",
                                                            stock_quantity = ZendeRixHelper.ConvertToInt(ppn.Qty)
                                                        };

                                                        variation.attributes = new List<VariationAttribute>()
                                                                {
                                                                        new VariationAttribute()
                                                                        {
                                                                               name = ppn.Name ,
                                                                               option = ppn.Name
                                                                        }

                                                                };

                                                        variation.meta_data = new List<WooCommerceNET.WooCommerce.v2.VariationMeta>()
                                                                {
                                                                        new WooCommerceNET.WooCommerce.v2.VariationMeta()
                                                                        {
                                                                               key = "attribute_variant",
                                                                               value = ppn.Name
                                                                        }

                                                                };

                                                        _ = client.Product.Variations.Add(variation, (ulong)ZendeRixHelper.ConvertToInt(item.wooid));

                                                    }

                                                    // One visible attribute named Variant, used for
                                                    // variations, carries all collected names. It is the
                                                    // only attribute set on the product.
                                                    var _tempatt = new ProductAttributeLine()
                                                    {
                                                        name = "Variant",
                                                        visible = true,
                                                        variation = true,
                                                        options = _attribute_name_list
                                                    };


                                                    _attributes.Add(_tempatt);
                                                    firstproduct.attributes = _attributes;
                                                    firstproduct.type = _producttype;

                                                }
                                                // The whole rebuilt product is sent on every update:
                                                // name, prices, stock, categories and image, plus
                                                // attributes and type when codeadv rows exist.
                                                firstproductResult = await client.Product.Update((ulong)ZendeRixHelper.ConvertToInt(item.wooid), firstproduct);

                                            }



                                            var _getthejsoncontent = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlValue(ID) + "')");
                                            if (ZendeRixHelper.IsValidJson(_getthejsoncontent))
                                            {
                                                _progressmPelbevan = JsonConvert.DeserializeObject<more_details>(_getthejsoncontent);
                                            }
                                            else
                                            {
                                                _progressmPelbevan = new more_details();
                                            }

                                            _progressmPelbevan.ecom.Woo.id = firstproductResult.id.ToString();


                                            var _addquery = JsonConvert.SerializeObject(_progressmPelbevan);

                                            // A returned id counts as success, and update mode
                                            // also clears verify so the item leaves the update
                                            // filter. WooItemListCheck gets its second flag set
                                            // here.
                                            if (firstproductResult.id != null)
                                            {
                                                if (!update)
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET moredetails = '" + SqlValue(_addquery) + "' WHERE (`UID` = '" + SqlValue(item.UID) + "');");
                                                }
                                                else
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `verify` = '',moredetails = '" + SqlValue(_addquery) + "' WHERE (`UID` = '" + SqlValue(item.UID) + "');");
                                                }
                                                MessageBox2.GetService().Show("Sync Completed to Woo", "");
                                                await PelbeVanOnlineItemHelper.LoadWooItemSearch(mainmodel);
                                                await PelbeVanOnlineItemHelper.WooItemListCheck(mainmodel, false, true, false);
                                            }
                                            else
                                            {
                                                // A product result with no id writes nothing for
                                                // this row, and the loop goes on to the next row.
                                                MessageBox2.GetService().Show("Sync Failed", "");
                                            }
                                        }
                                    }

                                }

                            }
                            else
                            {
                                // Reached when the user declines the confirmation, and nothing has
                                // been sent.
                                MessageBox2.GetService().ShowE("Sync Failed");


                            }

                        }
                        else
                        {

                            // No row passed the chosen read path's filters, for example when
                            // adding an item that already has a remote ID.
                            MessageBox2.GetService().ShowI("Already Updated");
                        }

                    }
                    else
                    {

                        // This else pairs with the null check on _sincaitems above.
                        MessageBox2.GetService().ShowE("Parent Query Issue");


                    }






                }
                else
                {
                    // Shown when onlinestore is null or empty, and no query runs.
                    MessageBox2.GetService().ShowE("Please SELECT a Store");
                }





            }
            catch (Exception ex)
            {
                // Every exception in the try ends here, and only its message is shown through
                // Debug. Writes made before the failure remain, so a batch can stop partway with
                // some items holding remote IDs and others not.
                MessageBox2.GetService().Debug(ex.Message);
            }
        }
    }
}
