/*
 * Loads product rows from the MySQL offlineitems table, mostly left-joined to variants on verify,
 * for the item lists, searches and stock lookups of the online catalogue. Eight of the public
 * methods build one complete SELECT with LIKE or equality parameters and pass it, with a SqlParams
 * and a row mapper, to GetOnlineItemsWithFilterAndVariantsAsync. That helper runs the statement,
 * wraps each row in ItemsMain, may drop rows with a blank Wooid, and hands the list to a
 * RunStuffJustLikeBefore method that returns the item and variant lists. Called without a
 * statement, the helper runs its own 1000-row default with Map2. The deleted list, stock string,
 * variant types and variant DataTable read their rows directly.
 */
using MySqlConnector;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.UIModel;
using ZendeRix.Models.ecwid.productadd;
using ZendeRix.Models.ecwid.getproduct;
using ZendeRix.Models.ecwid.networksenderstructure;
using ZendeRix.Models.ecwid.imageupload;
using ZendeRix.Models.ecwid.updateproduct;
using ZendeRix.Models.ecwid.deleteproduct;
using RestSharp;
using System.Data;
using System.Net.Http;

namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
        /// <summary>
        /// One RestClient held in a static readonly field, so it is built once when the type
        /// initialises and shared by every instance and request.
        /// </summary>
        private static readonly RestClient _filesClient = new RestClient("https://files.wa-api.com:11000");

        // ── Query 1 (defaults): no search, last 1000 rows, join on verify ─────────
        public async Task<(List<PelbevanItems> mainmodel, List<PelbeVanOnlineItemHelper> variando)>
            GetDefaultOnlineItemsAsync()
        {
            // This text is not executed here: the helper below runs its own default statement, and
            // this string is only copied onto each returned item.
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "Colour, size, wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "ORDER BY UID DESC LIMIT 1000;";

            // No statement is passed, so the helper takes its default branch: DefaultSql mapped
            // with Map2, then the All pipeline.
            var (mainmodel, rows) = await GetOnlineItemsWithFilterAndVariantsAsync(WooEligibilityFilter.All);
            
            // An empty result skips the loop, and the variant list is returned untouched.
            foreach (var m in mainmodel)
            {
                // Every item carries the default SQL text in uisqldefualt. Rows from this method
                // can then be told apart from searched rows.
                m.uisqldefualt = Sql;
            }
            
            return (mainmodel, rows);
        }

        // ── Query 2 (search): by code/name/size/color ────────────────────────────
        // Parameters: p0 = code, p1 = name, p2 = size, p3 = color
        public async Task<(List<PelbevanItems> mainmodel, List<PelbeVanOnlineItemHelper> variando)>
            GetSearchedOnlineItemsAsync(string code, string name, string size, string color)
        {
            // Uses named parameters @c, @n, @s and @co, which the Add calls below bind by name, so
            // their order does not matter. There is no LIMIT, so every matching row is returned.
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "Colour, size, wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "WHERE code LIKE @c AND Name LIKE @n AND size LIKE @s AND Colour LIKE @co " +
                "ORDER BY UID DESC";

            // Each term is wrapped in % so it matches anywhere in the column: code "AB" becomes
            // "%AB%" and matches "XAB1". An empty term gives "%%", which matches any non-null
            // value. A row whose column is NULL fails LIKE and is dropped even then. The using
            // declaration disposes p only when the method returns, after the awaited query has
            // finished with it.
            using var p = new SqlParams()
                .Add("c",  $"%{code}%")
                .Add("n",  $"%{name}%")
                .Add("s",  $"%{size}%")
                .Add("co", $"%{color}%");

            // No map is given, so the helper uses Map, which reads Colour and size; this statement
            // selects both.
            return await GetOnlineItemsWithFilterAndVariantsAsync(
                WooEligibilityFilter.All, whereExtra: Sql, p: p);
        }

        // ── Query 3 (deleted tab): wooid is empty or '0' ─────────────────────────
        // verify is NOT selected here because it is null for deleted items.
        public async Task<List<PelbevanItems>> GetDeletedOnlineItemsAsync()
        {
            // Counts a row as deleted when wooid is NULL or exactly '0'. The statement has no
            // join, no ORDER BY and no LIMIT, so every such row is read.
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, v, category_id, SubCat, " +
                "Subsubcat, Colour, size, wooid, variantId, Stock " +
                "FROM offlineitems " +
                "WHERE wooid IS NULL OR wooid = '0'";

            // Rows go into EcwidDeleteRow rather than OnlineItemRow, so this list uses its own
            // ItemsMain constructor and its own pipeline instead of the shared helper. RunToList
            // gets no parameters because the statement has none.
            var rows = new Models.Sealed.SqlList().RunToList(Sql, reader => new EcwidDeleteRow
            {
                UID        = PelbeVanDb.SafeStr(reader, "UID"),
                Name       = PelbeVanDb.SafeStr(reader, "Name"),
                code       = PelbeVanDb.SafeStr(reader, "code"),
                v          = PelbeVanDb.SafeStr(reader, "v"),
                category_id= PelbeVanDb.SafeStr(reader, "category_id"),
                SubCat     = PelbeVanDb.SafeStr(reader, "SubCat"),
                Subsubcat  = PelbeVanDb.SafeStr(reader, "Subsubcat"),
                Colour     = PelbeVanDb.SafeStr(reader, "Colour"),
                size       = PelbeVanDb.SafeStr(reader, "size"),
                wooid      = PelbeVanDb.SafeStr(reader, "wooid"),
                variantId  = PelbeVanDb.SafeStr(reader, "variantId"),
                Stock      = PelbeVanDb.SafeStr(reader, "Stock"),
            });

            var main = new List<ItemsMain>();
            foreach (var r in rows)
                main.Add(new ItemsMain(r));

            // The deleted pipeline returns only the item list; unlike the other loaders, this
            // method has no variant list to return.
            return await RunStuffJustLikeBeforeDeletedAsync(main);
        }

        // ── Query 4 (advance): used by ecwiditemsadvancesss ─────────────────────
        // p0 = SubCat, p1 = Subsubcat
        public async Task<(List<PelbevanItems> mainmodel, List<PelbeVanOnlineItemHelper> variando)>
            ecwiditemsadvancesss(string SubCat = "", string Subsubcat = "")
        {
            // The select list has no Colour or size, which is why MapNoColour is passed below.
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "WHERE SubCat LIKE @p0 AND Subsubcat LIKE @p1 " +
                "ORDER BY UID DESC LIMIT 1000";

            // The Add calls take no name, so their order has to follow @p0 then @p1. Both
            // arguments default to "", which gives "%%" and matches any non-null SubCat and
            // Subsubcat.
            using var p = new SqlParams().Add($"%{SubCat}%").Add($"%{Subsubcat}%");
            return await GetOnlineItemsWithFilterAndVariantsAsync(
                WooEligibilityFilter.All, whereExtra: Sql, p: p, map: MapNoColour);
        }

        // ── Query 5 (name advance): used by ecwiditemsnameadvan ─────────────────
        // p0 = Name
        public async Task<(List<PelbevanItems> mainmodel, List<PelbeVanOnlineItemHelper> variando)>
            ecwiditemsnameadvan(string Name = "")
        {
            // Capped at 100 rows, where the other list queries allow 1000.
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "WHERE `Name` LIKE @p0 " +
                "ORDER BY UID DESC LIMIT 100";

            // A name of "shirt" becomes "%shirt%" and matches "Blue shirt XL". The empty default
            // matches every non-null name.
            using var p = new SqlParams().Add($"%{Name}%");
            return await GetOnlineItemsWithFilterAndVariantsAsync(
                WooEligibilityFilter.All, whereExtra: Sql, p: p, map: MapNoColour);
        }

        // ── Query 6 (quantity): used by updatethestockonly ──────────────────────
        // p0 = wooid
        public async Task<string> GetStockSvListAsync(string wooid)
        {
            // UNION joins the item's own Stock with the Stock of variants linked through uniquekey
            // = variantId, and removes duplicate values. @p0 appears twice but is bound once.
            const string Sql =
                "SELECT Stock FROM offlineitems WHERE wooid = @p0 " +
                "UNION " +
                "SELECT c.Stock FROM variants c " +
                "JOIN offlineitems i ON c.uniquekey = i.variantId " +
                "WHERE i.wooid = @p0";

            using var p = new SqlParams().Add(wooid);
            // The query runs synchronously through RunToList; nothing in this method is awaited.
            var rows = new Models.Sealed.SqlList().RunToList(Sql, reader => new Models.Sealed.QuantityRow
            {
                Stock = PelbeVanDb.SafeStr(reader, "Stock"),
            }, p);

            // When no row matches, "0" is returned rather than an empty string.
            if (rows.Count == 0) return "0";
            // Joins the stock values with commas. If the item has Stock 5 and its variants have 3
            // and 5, UNION keeps 5 and 3, giving "5,3". Without ORDER BY the order of those values
            // is not fixed.
            return string.Join(",", rows.Select(r => r.Stock));
        }

        // ── Query 7 (variants): used by GetVariantsType ─────────────────────────
        public async Task<List<VariantType>> GetVariantsTypeAsync()
        {
            // Rows are sorted by Type. created_at is selected but the mapper below does not read
            // it.
            const string Sql =
                "SELECT `Type`, `Name`, `Price`, `Qty`, created_at FROM `variantstype` ORDER BY `Type` ASC";

            // Cast<VariantType> needs each VariantTypeRow to be a VariantType. Any row that is not
            // throws InvalidCastException when ToList enumerates.
            return new Models.Sealed.SqlList().RunToList(Sql, reader => new VariantTypeRow
            {
                Type      = PelbeVanDb.SafeStr(reader, "Type"),
                Name      = PelbeVanDb.SafeStr(reader, "Name"),
                Price     = PelbeVanDb.SafeStr(reader, "Price"),
                Qty       = PelbeVanDb.SafeStr(reader, "Qty"),
            }).Cast<VariantType>().ToList();
        }

        // ── Query 8 (verified): GetOnlineItemsVerified ──────────────────────────
        public async Task<(List<PelbevanItems> mainmodel, List<PelbeVanOnlineItemHelper> variando)>
            GetOnlineItemsVerifiedAsync()
        {
            // Takes items with no remote id (NULL or '0') whose verify is 'verified': the 1000
            // newest by UID.
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "WHERE (wooid IS NULL OR wooid = '0') AND `verify` = 'verified' " +
                "ORDER BY UID DESC LIMIT 1000;";

            // The statement runs as given. Its select list has no Colour or size, so MapNoColour
            // is passed.
            return await GetOnlineItemsWithFilterAndVariantsAsync(
                WooEligibilityFilter.All, whereExtra: Sql, map: MapNoColour);
        }

        // ── Query 9 (unverified): GetOnlineItemsUnverified ──────────────────────
        public async Task<(List<PelbevanItems> mainmodel, List<PelbeVanOnlineItemHelper> variando)>
            GetOnlineItemsUnverifiedAsync()
        {
            // verify IS NULL also means the join condition verify = item_verify can never be true
            // for these rows. Their variant columns therefore come back NULL.
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "WHERE (wooid IS NULL OR wooid = '0') AND `verify` IS NULL " +
                "ORDER BY UID DESC LIMIT 1000;";

            // Runs its own statement with MapNoColour, as the verified list does.
            return await GetOnlineItemsWithFilterAndVariantsAsync(
                WooEligibilityFilter.All, whereExtra: Sql, map: MapNoColour);
        }

        // ── Query 10 (delete variants): GetOnlineItemsToBeDeletedVariants ────────
        // p0 = wooid, p1 = variantId
        public async Task<(List<PelbevanItems> mainmodel, List<PelbeVanOnlineItemHelper> variando)>
            GetOnlineItemsToBeDeletedVariantsAsync()
        {
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "WHERE wooid = @p0 AND `variantId` = @p1 " +
                "ORDER BY UID DESC LIMIT 1000;";

            // The default load with the Wooid filter; the statement above is not run.
            return await GetOnlineItemsWithFilterAndVariantsAsync(
                WooEligibilityFilter.RequireWooId);
        }

        // ── Query 11 (code advance): codeadvanceAsync ───────────────────────────
        public async Task<(List<PelbevanItems> mainmodel, List<PelbeVanOnlineItemHelper> variando)>
            codeadvanceAsync(string wooid, string code)
        {
            // Both wooid and code must match exactly; no LIKE wildcards are used.
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "Colour, size, wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "WHERE wooid = @p0 AND code = @p1 " +
                "ORDER BY UID DESC LIMIT 1000;";

            // Unnamed parameters again, so wooid has to go first and code second to match @p0 and
            // @p1.
            using var p = new SqlParams().Add(wooid).Add(code);
            // RequireWooId makes the helper drop any wrapped item whose Wooid is null, empty or
            // whitespace before the pipeline. This happens after the SQL filter has run.
            return await GetOnlineItemsWithFilterAndVariantsAsync(
                WooEligibilityFilter.RequireWooId, whereExtra: Sql, p: p);
        }

        // ── Query 14 (code only): codeonlyadvanceAsync ──────────────────────────
        public async Task<List<PelbevanItems>> codeonlyadvanceAsync(string code)
        {
            // Exact match on code, unlike the LIKE search, so "AB" does not find "XAB1".
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "Colour, size, wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "WHERE code = @p0 " +
                "ORDER BY UID DESC LIMIT 1000;";

            using var p = new SqlParams().Add(code);
            // Only the item list is kept; the variant list from the pipeline is discarded.
            var (main, _) = await GetOnlineItemsWithFilterAndVariantsAsync(
                WooEligibilityFilter.All, whereExtra: Sql, p: p);
            return main;
        }

        // ── Query 15 (UID advance): GetOnlineItemsWithUIDAdvance ────────────────
        public async Task<List<PelbevanItems>> GetOnlineItemsWithUIDAdvanceAsync(string UID)
        {
            // Matches UID as a substring, not as an equal value.
            const string Sql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "Colour, size, wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "WHERE UID LIKE @p0 " +
                "ORDER BY UID DESC LIMIT 1000;";

            // UID "12" becomes "%12%" and matches 12, 112 and 1203. An empty UID matches every
            // row, up to the 1000 newest.
            using var p = new SqlParams().Add($"%{UID}%");
            var (main, _) = await GetOnlineItemsWithFilterAndVariantsAsync(
                WooEligibilityFilter.All, whereExtra: Sql, p: p);
            return main;
        }

        // ── Query 16 (codeadv): GetOnlineItemsWithcodeadv ───────────────────────
        // p0 = wooid, p1 = variantId
        public async Task<DataTable> GetOnlineItemsWithcodeadvAsync(string wooid, string variantid)
        {
            // The WHERE tests columns of the joined offlineitems rows. A variant with no matching
            // item has NULL there and is dropped, so only variants tied to that wooid and
            // variantId remain.
            const string Sql =
                "SELECT variants.Name, price, Qty FROM variants " +
                "LEFT JOIN (SELECT offlineitems.* FROM offlineitems) eww " +
                "ON variants.uniquekey = eww.variantId WHERE eww.wooid = @p0 AND eww.variantId = @p1";

            using var p = new SqlParams().Add(wooid).Add(variantid);
            // A DBNull column becomes "". Any other value is turned into text with ToString, so
            // the table holds only strings.
            var rows = new Models.Sealed.SqlList().RunToList(Sql, r => new CodeadvRow
            {
                Name  = r["Name"]  is DBNull ? "" : r["Name"]!.ToString(),
                Price = r["price"] is DBNull ? "" : r["price"]!.ToString(),
                Qty   = r["Qty"]   is DBNull ? "" : r["Qty"]!.ToString(),
            }, p);

            // Columns.Add with only a name creates string columns, which fits the string values
            // added below.
            var table = new DataTable();
            table.Columns.Add("Name");
            // The column is named "price" in lower case, as in the select list, so callers must
            // read it by that name.
            table.Columns.Add("price");
            table.Columns.Add("Qty");
            // Rows are added in the order the reader returned them; the statement sets no ORDER
            // BY.
            foreach (var row in rows)
                table.Rows.Add(row.Name, row.Price, row.Qty);

            // An empty table with its three columns is returned when nothing matches.
            return table;
        }

        // ── Shared helper: runs the given or the default SQL, then the full load pipeline ─────
        private enum WooEligibilityFilter { None, All, RequireWooId }

        /// <summary>
        /// whereExtra holds a full SELECT statement, not a WHERE fragment. p holds its parameters
        /// and map is its row mapper. When whereExtra is null, only filter is used and p and map
        /// are ignored.
        /// </summary>
        private async Task<(List<PelbevanItems> mainmodel, List<PelbeVanOnlineItemHelper> variando)>
            GetOnlineItemsWithFilterAndVariantsAsync(
                WooEligibilityFilter filter,
                string whereExtra = null,
                SqlParams p = null,
                Func<MySqlDataReader, OnlineItemRow> map = null)
        {
            // When called from a pre-built full SQL (search queries), execute directly
            if (whereExtra != null)
            {
                // Map reads Colour and size. Statements that select neither must pass MapNoColour.
                Func<MySqlDataReader, OnlineItemRow> mapper = map ?? Map;
                // p may be null, as for the verified and unverified lists; their statements carry
                // no parameters.
                var rows = new Models.Sealed.SqlList().RunToList(whereExtra, mapper, p);
                var main = new List<ItemsMain>();
                // Each mapped row becomes one ItemsMain, in the order the statement returned them.
                foreach (var r in rows) main.Add(new ItemsMain(r));

                // RequireWooId keeps items whose Wooid is not null or whitespace, so "0" passes
                // and " " is dropped. All passes every item to the same pipeline. None, or any
                // other value, goes to RunStuffJustLikeBeforeAsync with no eligibility handling.
                return filter switch
                {
                    WooEligibilityFilter.RequireWooId =>
                        await RunStuffJustLikeBeforeEligibilityFilteredAsync(
                            main.Where(x => !string.IsNullOrWhiteSpace(x.Wooid)).ToList()),
                    WooEligibilityFilter.All =>
                        await RunStuffJustLikeBeforeEligibilityFilteredAsync(main),
                    _ =>
                        await RunStuffJustLikeBeforeAsync(main)
                };
            }

            // Full default SQL
            const string DefaultSql =
                "SELECT `UID`, `Name`, `Description`, `SellingPrice`, `BuyingPrice`, " +
                "`Quantityin`, `Disc`, `VAT`, code, `verify`, v, category_id, SubCat, Subsubcat, " +
                "Colour, size, wooid, variantId, Stock " +
                "FROM offlineitems LEFT JOIN variants ON `offlineitems`.`verify` = `variants`.item_verify " +
                "ORDER BY UID DESC LIMIT 1000;";

            // Map2 fills the fields MapNoColour reads, plus MRP. It looks for a column named MRP,
            // ignoring case, among the reader's columns and reads it only when present. DefaultSql
            // selects no MRP column, so for this statement MRP is set to "".
            var rows2 = new Models.Sealed.SqlList().RunToList(DefaultSql, Map2);
            var main2 = new List<ItemsMain>();
            foreach (var r in rows2) main2.Add(new ItemsMain(r));

            // The same three-way choice as the statement branch above, applied to the default
            // rows.
            return filter switch
            {
                WooEligibilityFilter.RequireWooId =>
                    await RunStuffJustLikeBeforeEligibilityFilteredAsync(
                        main2.Where(x => !string.IsNullOrWhiteSpace(x.Wooid)).ToList()),
                WooEligibilityFilter.All =>
                    await RunStuffJustLikeBeforeEligibilityFilteredAsync(main2),
                _ =>
                    await RunStuffJustLikeBeforeAsync(main2)
            };
        }

        // Row mappers
        private OnlineItemRow Map(MySqlDataReader reader) => new OnlineItemRow
        {
            UID         = PelbeVanDb.SafeStr(reader, "UID"),
            Name        = PelbeVanDb.SafeStr(reader, "Name"),
            Description = PelbeVanDb.SafeStr(reader, "Description"),
            SellingPrice= PelbeVanDb.SafeStr(reader, "SellingPrice"),
            BuyingPrice = PelbeVanDb.SafeStr(reader, "BuyingPrice"),
            Quantityin  = PelbeVanDb.SafeStr(reader, "Quantityin"),
            Disc        = PelbeVanDb.SafeStr(reader, "Disc"),
            VAT         = PelbeVanDb.SafeStr(reader, "VAT"),
            code        = PelbeVanDb.SafeStr(reader, "code"),
            verify      = PelbeVanDb.SafeStr(reader, "verify"),
            v           = PelbeVanDb.SafeStr(reader, "v"),
            category_id = PelbeVanDb.SafeStr(reader, "category_id"),
            SubCat      = PelbeVanDb.SafeStr(reader, "SubCat"),
            Subsubcat   = PelbeVanDb.SafeStr(reader, "Subsubcat"),
            Colour      = PelbeVanDb.SafeStr(reader, "Colour"),
            size        = PelbeVanDb.SafeStr(reader, "size"),
            wooid       = PelbeVanDb.SafeStr(reader, "wooid"),
            variantId   = PelbeVanDb.SafeStr(reader, "variantId"),
            Stock       = PelbeVanDb.SafeStr(reader, "Stock"),
        };

        // Map used for queries that do not select Colour (e.g. advance/name queries)
        private OnlineItemRow MapNoColour(MySqlDataReader reader) => new OnlineItemRow
        {
            UID         = PelbeVanDb.SafeStr(reader, "UID"),
            Name        = PelbeVanDb.SafeStr(reader, "Name"),
            Description = PelbeVanDb.SafeStr(reader, "Description"),
            SellingPrice= PelbeVanDb.SafeStr(reader, "SellingPrice"),
            BuyingPrice = PelbeVanDb.SafeStr(reader, "BuyingPrice"),
            Quantityin  = PelbeVanDb.SafeStr(reader, "Quantityin"),
            Disc        = PelbeVanDb.SafeStr(reader, "Disc"),
            VAT         = PelbeVanDb.SafeStr(reader, "VAT"),
            code        = PelbeVanDb.SafeStr(reader, "code"),
            verify      = PelbeVanDb.SafeStr(reader, "verify"),
            v           = PelbeVanDb.SafeStr(reader, "v"),
            category_id = PelbeVanDb.SafeStr(reader, "category_id"),
            SubCat      = PelbeVanDb.SafeStr(reader, "SubCat"),
            Subsubcat   = PelbeVanDb.SafeStr(reader, "Subsubcat"),
            wooid       = PelbeVanDb.SafeStr(reader, "wooid"),
            variantId   = PelbeVanDb.SafeStr(reader, "variantId"),
            Stock       = PelbeVanDb.SafeStr(reader, "Stock"),
        };

        // Map used for the default load, reading MRP when present
        private OnlineItemRow Map2(MySqlDataReader reader) => new OnlineItemRow
        {
            UID         = PelbeVanDb.SafeStr(reader, "UID"),
            Name        = PelbeVanDb.SafeStr(reader, "Name"),
            Description = PelbeVanDb.SafeStr(reader, "Description"),
            SellingPrice= PelbeVanDb.SafeStr(reader, "SellingPrice"),
            BuyingPrice = PelbeVanDb.SafeStr(reader, "BuyingPrice"),
            MRP         = Enumerable.Range(0, reader.FieldCount).Any(i => string.Equals(reader.GetName(i), "MRP", StringComparison.OrdinalIgnoreCase)) ? PelbeVanDb.SafeStr(reader, "MRP") : "",
            Quantityin  = PelbeVanDb.SafeStr(reader, "Quantityin"),
            Disc        = PelbeVanDb.SafeStr(reader, "Disc"),
            VAT         = PelbeVanDb.SafeStr(reader, "VAT"),
            code        = PelbeVanDb.SafeStr(reader, "code"),
            verify      = PelbeVanDb.SafeStr(reader, "verify"),
            v           = PelbeVanDb.SafeStr(reader, "v"),
            category_id = PelbeVanDb.SafeStr(reader, "category_id"),
            SubCat      = PelbeVanDb.SafeStr(reader, "SubCat"),
            Subsubcat   = PelbeVanDb.SafeStr(reader, "Subsubcat"),
            wooid       = PelbeVanDb.SafeStr(reader, "wooid"),
            variantId   = PelbeVanDb.SafeStr(reader, "variantId"),
            Stock       = PelbeVanDb.SafeStr(reader, "Stock"),
        };
    }
}
