/*
 * Rebuilds and reads the stock summary tables in MySQL and maps raw reader rows into plain row
 * objects. InitOnlineStock zeroes every stock total, empties the variant and batch stock tables,
 * loads the items changed since the stored item time page by page, refills both tables and moves
 * the stored time forward. UpdateAllStockAsync goes through PuposeStockRecal, which can prune and
 * refill the batch and variant tables and then reset one batch row per batch-tracked item, with
 * _resettingStock set while it runs. The Read* methods share one convention: NULL text becomes an
 * empty string, NULL numbers become null, and moredetails JSON falls back to an empty object.
 */
using CommunityToolkit.Mvvm.Messaging;

using MySqlConnector;

using ZendeRix.Models;
using ZendeRix.Models.BarcodeModel;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.Sealed;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        #region PUBLIC METHODS

        /// <summary>
        /// Reads the available and future-free totals for one item uid and attaches the caller's
        /// reorder quantity. If the query returns no row, the model comes back as newly constructed
        /// and ReOrder is not set. If it returns several rows, the last row read wins.
        /// </summary>
        public static async Task<StockAvailableModel> GetItemsAvailable(string UID, double reOrderQty)
        {
            // The uid goes through ToSQ before it is placed into the statement text, because the
            // value is spliced straight into the SQL rather than bound as a parameter.
            string sql = $"SELECT `stock_available`, `future_free` FROM `{DbTables.STOCK}` WHERE `uid` = {UID.ToSQ()};";

            StockAvailableModel s = new StockAvailableModel();

            // The row callback writes into the captured model, so the values are in place once
            // this await finishes. The empty error callback means a failed query still returns the
            // default model.
            await PelbeVanDb.MySQLStreamAsync(sql, r =>
            {
                // The unboxing casts need both columns to arrive as doubles. A NULL or a different
                // numeric type fails the cast.
                s.Available = (double)r["stock_available"];
                s.FutreFree = (double)r["future_free"];
                s.ReOrder = reOrderQty;
                return 0;
            }, "", (ee) => {} );

            return s;
        }

        /// <summary>
        /// Starts a full stock rebuild from zero and returns the highest last_updated value seen
        /// among the loaded items. Every stock total is cleared first, and the variant and batch
        /// tables are refilled only after the item load completes. The statements run in that
        /// order, so the refill starts from empty tables.
        /// </summary>
        public static async Task<int> InitOnlineStock()
        {
            //Log
            Logger.Log(LogType.ItemStockUpdate, "Recounting stock will be done");

            // Resets the three totals on every stock row at once, with no WHERE clause, so no item
            // keeps a stale figure while the rebuild runs.
            await PelbeVanDb.Dbcon.ExecuteNonQueryAsync($"UPDATE `{DbTables.STOCK}` SET `stock_actual` = 0, `stock_available` = 0, `future_free` = 0;");

            // TRUNCATE empties both detail tables completely, so the fill calls further down
            // rebuild them from scratch.
            await PelbeVanDb.Dbcon.ExecuteNonQueryAsync($"TRUNCATE TABLE `{DbTables.STOCK_VARIANT}`;");
            await PelbeVanDb.Dbcon.ExecuteNonQueryAsync($"TRUNCATE TABLE `{DbTables.STOCK_BATCH}`;");

            // The count covers all items, while the page query below filters on last_updated. The
            // number of pages therefore follows the full item count, and later pages can come back
            // short or empty.
            int itemsCount = await PelbeVanDb.Dbcon.ExecuteScalarAsync<int>($"SELECT COUNT(`UID`) FROM `{DbTables.ITEM}`;");

            // Page size for the LIMIT offset. For example, with 2500 items and a page size of
            // 1000, the offsets are 0, 1000 and 2000, and progress reports 1000/2500, 2000/2500
            // and then 3000/2500.
            int batchCount = PelbevanPref.QtySummarySettings.RebuildBatchSize;

            // Snapshot of the stored item time. It is the starting point for the running maximum,
            // so the returned value is never lower than this.
            int _tempCurrentLastItemTime = _currentLastItemTime;
            List<string> stockToBeUpdated = new List<string>();
            List<ItemsMain> _loaded = new List<ItemsMain>();

            PelbevanPref._runtime.AddProgressData("Loading all items", "0/" + itemsCount + "...");

            // The database reads and the row conversion run on a thread-pool task. The two lists
            // declared above are filled inside it and are complete once the await returns.
            var (updated, hasBatch, hasVariant) = await Task.Run(async () =>
            {
                // Running maximum of LastUpdated. For example, with a start of 1700 and loaded
                // items at 1650 and 1720, the result is 1720. If no items load, the result is
                // 1700.
                int lastUpdated = _tempCurrentLastItemTime;
                bool anyBatch = false;
                bool anyVariant = false;
                int batchStart = 0;

                var _rawRows = new List<Items>(itemsCount);

                //Load data fast from MySQL to memory
                while (batchStart < itemsCount)
                {
                    // The LIMIT offset and count paginate the result, and the filter keeps only
                    // rows changed after the stored item time.
                    string sql = $"SELECT `UID`, `Name`, `Quantityin`, `Category`, `BuyingPrice`, `SellingPrice`, `VAT`, `Disc`, `Supplier`, `ReorderLevel`, `Location`, `Description`, `code`, `MRP`, `i`, `size`, `company`, `Brand`, " +
                                  $"`bundle`, `NameAli`, `BuyingPriceCtn`, `CodeAdv`, `Commission`, `cost`, `expdate`, `main`, `maxstock`, `mfgdate`, `plocation`, `point`, `porc`, `SellingPrice1`, `SellingPrice2`, `SellingPriceCtn`, `sub`, `plu`, `v`, " +
                                  $"`verify`, `last_updated`, `w`, `MaxDisc`, `parentid`, `veriation`, `printer`, `printer_id`, `moredetails`, `isSale`  FROM `items` WHERE `last_updated` > '{_currentLastItemTime}' LIMIT {batchStart}, {batchCount};";

                    // Text columns map NULL to an empty string and numeric columns map NULL to
                    // null. MaxDisc, the id-like ints and isSale go through Convert on their raw
                    // value instead, and moredetails falls back to "{}" and then to a new object
                    // if deserialising yields null.
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync<Items>(sql, r => new Items
                    {
                        Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                        CodeAdv = r.IsDBNull("CodeAdv") ? string.Empty : r.GetString("CodeAdv"),
                        Brand = r.IsDBNull("Brand") ? string.Empty : r.GetString("Brand"),
                        Bundle = r.IsDBNull("Bundle") ? string.Empty : r.GetString("Bundle"),
                        BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                        BuyingPriceCtn = r.IsDBNull("BuyingPriceCtn") ? null : r.GetDouble("BuyingPriceCtn"),
                        Category = r.IsDBNull("Category") ? string.Empty : r.GetString("Category"),
                        Commission = r.IsDBNull("Commission") ? null : r.GetDouble("Commission"),
                        Cost = r.IsDBNull("cost") ? null : r.GetDouble("cost"),
                        Description = r.IsDBNull("Description") ? string.Empty : r.GetString("Description"),
                        Disc = r.IsDBNull("Disc") ? null : r.GetDouble("Disc"),
                        Expdate = r.IsDBNull("expdate") ? string.Empty : r.GetString("expdate"),
                        I = r.IsDBNull("i") ? string.Empty : r.GetString("i"),
                        Location = r.IsDBNull("Location") ? string.Empty : r.GetString("Location"),
                        Main = r.IsDBNull("main") ? string.Empty : r.GetString("main"),
                        Maxstock = r.IsDBNull("maxstock") ? null : r.GetDouble("maxstock"),
                        Mfgdate = r.IsDBNull("mfgdate") ? string.Empty : r.GetString("mfgdate"),
                        MRP = r.IsDBNull("MRP") ? null : r.GetDouble("MRP"),
                        Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                        NameAli = r.IsDBNull("NameAli") ? string.Empty : r.GetString("NameAli"),
                        Plocation = r.IsDBNull("plocation") ? string.Empty : r.GetString("plocation"),
                        Plu = r.IsDBNull("plu") ? string.Empty : r.GetString("plu"),
                        Point = r.IsDBNull("point") ? null : r.GetDouble("point"),
                        Porc = r.IsDBNull("porc") ? null : r.GetDouble("porc"),
                        Quantityin = r.IsDBNull("Quantityin") ? string.Empty : r.GetString("Quantityin"),
                        ReorderLevel = r.IsDBNull("ReorderLevel") ? null : r.GetDouble("ReorderLevel"),
                        SellingPrice = r.IsDBNull("SellingPrice") ? null : r.GetDouble("SellingPrice"),
                        SellingPrice1 = r.IsDBNull("SellingPrice1") ? null : r.GetDouble("SellingPrice1"),
                        SellingPrice2 = r.IsDBNull("SellingPrice2") ? null : r.GetDouble("SellingPrice2"),
                        SellingPriceCtn = r.IsDBNull("SellingPriceCtn") ? null : r.GetDouble("SellingPriceCtn"),
                        Size = r.IsDBNull("size") ? string.Empty : r.GetString("size"),
                        Sub = r.IsDBNull("sub") ? string.Empty : r.GetString("sub"),
                        Supplier = r.IsDBNull("Supplier") ? string.Empty : r.GetString("Supplier"),
                        UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                        V = r.IsDBNull("v") ? string.Empty : r.GetString("v"),
                        VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT"),
                        Verify = r.IsDBNull("verify") ? string.Empty : r.GetString("verify"),
                        W = r.IsDBNull("w") ? string.Empty : r.GetString("w"),
                        MaxDisc = Convert.ToDouble(r["MaxDisc"]?.ToString()),
                        Parentid = Convert.ToInt32(r["parentid"]?.ToString()),
                        Variation = Convert.ToInt32(r["veriation"]?.ToString()),
                        LastUpdated = Convert.ToInt32(r["last_updated"]?.ToString()),
                        Printer = Convert.ToInt32(r["printer"]?.ToString()),
                        Printer_id = Convert.ToInt32(r["printer_id"]?.ToString()),
                        Moredetails = ZendeRixHelper.TryDeserialize<more_details>(r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")) ?? new more_details(),
                        isSale = Convert.ToInt32(r["isSale"])
                    }, "", null))
                    {
                        _rawRows.Add(row);
                    }

                    // The offset always advances by a full page, so the loop ends after
                    // ceil(itemsCount / batchCount) pages, whatever number of rows each page
                    // returns.
                    batchStart += batchCount; PelbevanPref._runtime.AddProgressData("Loading items", $"{batchStart}/{itemsCount}...");
                }

                // The conversion to ItemsMain happens only after every page is in memory, so the
                // database reads are not interleaved with FromDB work.
                foreach (var rawRow in _rawRows)
                {
                    ItemsMain item = new ItemsMain();
                    // FromDB fills the item from the raw row. The max time and the batch and
                    // variant flags below are read from the converted item, not from the raw row.
                    item.FromDB(rawRow, false);

                    if (item.LastUpdated > lastUpdated) { lastUpdated = item.LastUpdated; }
                    if (item.moredetails.HasBatch) { anyBatch = true; }
                    if (item.moredetails.Variant.HasVariant) { anyVariant = true; }

                    // Collects the uid of each loaded item together with the item itself.
                    stockToBeUpdated.Add(item.uidx);
                    _loaded.Add(item);
                }

                return (lastUpdated, anyBatch, anyVariant);
            });


            // The variant and batch tables are refilled only after the load finishes. The variant
            // fill runs first, then the batch fill, and neither can be cancelled.
            await PelbeVanDbInsert.ItemVariantFillAsync(false, CancellationToken.None);
            await PelbeVanDbInsert.ItemBatchFillAsync(false, CancellationToken.None);

            // Moves the stored item time to the highest value found, so the next load's
            // last_updated filter starts from there.
            PelbevanPref._stockAvailable.UpdateCurrentItemTimeBy(updated);

            //Log
            Logger.Log(LogType.ItemStockUpdate, "Recounted available stock...");

            return updated;
        }

        /// <summary>
        /// Full stock recalculation. It only forwards to PuposeStockRecal.
        /// </summary>
        public static Task UpdateAllStockAsync() => PuposeStockRecal();

        /// <summary>
        /// Only posts a progress entry of "0/N", where N is the number of entries in the class's
        /// _items collection whose uidx is not the empty-Guid string. It returns an already
        /// completed task.
        /// </summary>
        public static Task UpdateAllStockOnlyAsync()
        {
            #region Update Stock

            int Oupdate = 0;

            void SetProgress(int pendingUpdate)
            {
                // .Result blocks the calling thread until the count on the pool thread finishes,
                // so this method runs synchronously.
                Oupdate = Task.Run(() => _items.Count(x => x.uidx != Guid.Empty.ToString())).Result;

                int tempSkipedPreview = pendingUpdate;
                PelbevanPref._runtime.AddProgressData("Updating all stock", $"{tempSkipedPreview}/{Oupdate}...");
            }

            // The single progress call, with zero pending updates.
            SetProgress(0);

            #endregion Update Stock

            return Task.CompletedTask;
        }

        #endregion PUBLIC METHODS

        #region PRIVATE METHODS

        /// <summary>
        /// Sets _resettingStock for the duration of the recount. The optional batch and variant
        /// prunes run first, and then each batch-tracked item gets its batch row reset. The local
        /// _items hides the class field of the same name inside this method.
        /// </summary>
        private static async Task PuposeStockRecal()
        {
            _resettingStock = true;

            if (PelbevanPref.QtySummarySettings.UseBatch == true)
            {
                await RecountFromItemBatchList();
            }

            if (PelbevanPref.QtySummarySettings.UseVariation == true)
            {
                await RecountFromItemVariantList();
            }

            // Loads the items fresh after the recount, so the batch checks below see current
            // moredetails.
            var _items = await GetAllItemAsync();

            if (PelbevanPref.QtySummarySettings.UseBatch)
            {
                foreach (ItemsMain _ItemMain in _items.Where(x => x.moredetails.HasBatch))
                {
                    // Passing only the uid takes the delete-and-reinsert path of
                    // RecalculateBatchStockAsync, so each batch item ends with exactly one row
                    // holding just its uid. Items are handled one at a time in sequence.
                    await RecalculateBatchStockAsync(_ItemMain.uidx);
                }
            }

            _resettingStock = false;
        }

        /// <summary>
        /// Deletes variant stock rows whose total is NULL or zero, then lets the insert helper
        /// repopulate the table.
        /// </summary>
        private static async Task RecountFromItemVariantList()
        {
            //Make sure the caret is zero and then insert again
            string str = $"DELETE FROM `{DbTables.STOCK_VARIANT}` WHERE IFNULL(`total`, 0) = 0;";

            // This continuation has no options, so it runs even if the delete fails, and awaiting
            // it does not rethrow that failure. The fill then runs regardless.
            await PelbeVanDb.Dbcon.ExecuteScalarAsync(str).ContinueWith(t => 1);
            //Populate item variants

            await PelbeVanDbInsert.ItemVariantFillAsync(false);
        }

        /// <summary>
        /// The batch-table counterpart of RecountFromItemVariantList.
        /// </summary>
        private static async Task RecountFromItemBatchList()
        {
            //Make sure the caret is zero and then insert again
            string str = $"DELETE FROM `{DbTables.STOCK_BATCH}` WHERE IFNULL(`total`, 0) = 0;";

            // OnlyOnRanToCompletion cancels the continuation if the delete faults or is cancelled.
            // Awaiting it then throws TaskCanceledException, and the fill below is skipped.
            await PelbeVanDb.Dbcon.ExecuteScalarAsync(str).ContinueWith(t => 1, TaskContinuationOptions.OnlyOnRanToCompletion);
            //Populated items batch

            await PelbeVanDbInsert.ItemBatchFillAsync(false);
        }

        /// <summary>
        /// Makes sure a batch stock row exists for a uid. With no batch_id and no variant_id (-1),
        /// it replaces all of that uid's rows with one bare row. Otherwise it inserts a bare row
        /// only when no row matches the given filters. It returns 1 on every path that finishes.
        /// </summary>
        public static async Task<int> RecalculateBatchStockAsync(string uid, string batch_id = "", int variant_id = -1)
        {
            bool _delete = false;

            // The default arguments together select the reset mode.
            if (string.IsNullOrEmpty(batch_id) && variant_id == -1)
            {
                _delete = true;
            }

            // An empty batch_id adds no filter. Otherwise the filter matches the mat key inside
            // the moredetails JSON.
            string count_batch = await Task.Run(() => string.IsNullOrEmpty(batch_id) ? "" : $"AND (moredetails->>'$.mat') = {batch_id.ToSQ()}");

            // The variant filter compares the moduleId key in moredetails. The default of -1
            // leaves it out.
            string count_variant = await Task.Run(() => variant_id == -1 ? "" : $"AND (moredetails->>'$.moduleId') = {variant_id.ToSQ()}");

            // LIKE treats any % or _ in the uid as a wildcard, so this count and the delete below
            // can match more than one uid. In reset mode the count is computed but not used.
            int count = await PelbeVanDb.Dbcon.ExecuteScalarAsync<int>($"SELECT COUNT(`UID`) FROM `{DbTables.STOCK_BATCH}` WHERE `uid` LIKE {uid.ToSQ()} {count_batch} {count_variant};");

            if (_delete)
            {
                // The DELETE and INSERT are sent as one batch of two statements, so the uid is
                // left with a single row that holds only the uid column.
                await PelbeVanDb.Dbcon.ExecuteNonQueryAsync(
                    $"DELETE FROM `{DbTables.STOCK_BATCH}` WHERE `UID` LIKE {uid.ToSQ()};" +
                    $"INSERT INTO `{DbTables.STOCK_BATCH}` (`uid`) " +
                    $"VALUES ({uid.ToSQ()});");
            }
            else if (count == 0)
            {
                // The new row carries only the uid, even when a batch or variant filter was given.
                // For example, uid A1 with batch B7 and no matching row inserts a row with uid A1
                // only.
                await PelbeVanDb.Dbcon.ExecuteNonQueryAsync($"INSERT INTO `{DbTables.STOCK_BATCH}` (`uid`) " +
                    $"VALUES ({uid.ToSQ()});");
            }

            // The value is fixed, so callers can't tell from it whether anything was inserted.
            return 1;
        }

        /// <summary>
        /// For STK_RESET rows, recasts a positive StockIn as StockOut. For example, StockIn 5
        /// becomes StockIn 0 and StockOut 5, overwriting any earlier StockOut. Rows with StockIn of
        /// zero or less are left alone.
        /// </summary>
        private static void StatementRowUpdate(StatementRow row)
        {
            if (row.StatementName == BillType.STK_RESET)
            {
                if (row.StockIn > 0)
                {
                    row.StockOut = row.StockIn;
                    row.StockIn = 0;
                }
            }
        }

        #endregion PRIVATE METHODS

        #region Row Readers

        /// <summary>
        /// Maps a variant row. A NULL id stays null, and the moredetails JSON becomes an
        /// ItemVariant, or a new one when deserialising yields null.
        /// </summary>
        private static Itemvariant ReadItemVariant(MySqlDataReader r)
        {
            string moredetails = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");

            return new Itemvariant
            {
                Id = r.IsDBNull("id") ? null : r.GetInt32("id"),
                Refno = r.IsDBNull("refno") ? string.Empty : r.GetString("refno"),
                Moredetails = ZendeRixHelper.TryDeserialize<ItemVariant>(moredetails) ?? new ItemVariant()
            };
        }

        /// <summary>
        /// Maps a batch stock row. Numbers are parsed from their string form, and NULL prices and
        /// taxes become 0. Dates are kept as the text the reader's ToString produces, not as
        /// DateTime values.
        /// </summary>
        private static BatchStockRow ReadBatchStockRow(MySqlDataReader r)
        {
            return new BatchStockRow
            {
                Uid = r.IsDBNull("uid") ? string.Empty : r.GetString("uid"),
                VariantId = r.IsDBNull("variant_id") ? string.Empty : r.GetString("variant_id"),
                BatchId = r.IsDBNull("batch_id") ? string.Empty : r.GetString("batch_id"),
                StockActual = ZendeRixHelper.ToDouble(r["stock_actual"]?.ToString() ?? "0"),
                Mfg = r.IsDBNull("mfg") ? string.Empty : r["mfg"]?.ToString() ?? string.Empty,
                Exp = r.IsDBNull("exp") ? string.Empty : r["exp"]?.ToString() ?? string.Empty,
                ReminderDate = r.IsDBNull("reminder_date") ? string.Empty : r["reminder_date"]?.ToString() ?? string.Empty,
                BatchUid = r.IsDBNull("batch_uid") ? string.Empty : r.GetString("batch_uid"),
                RefNo = r.IsDBNull("ref_no") ? string.Empty : r.GetString("ref_no"),
                SellingPrice = r.IsDBNull("sellingprice") ? 0d : ZendeRixHelper.ToDouble(r["sellingprice"]?.ToString() ?? "0"),
                SellingTax = r.IsDBNull("sellingTax") ? 0d : ZendeRixHelper.ToDouble(r["sellingTax"]?.ToString() ?? "0"),
                BuyingPrice = r.IsDBNull("buyingprice") ? 0d : ZendeRixHelper.ToDouble(r["buyingprice"]?.ToString() ?? "0"),
                BuyingTax = r.IsDBNull("buyingTax") ? 0d : ZendeRixHelper.ToDouble(r["buyingTax"]?.ToString() ?? "0")
            };
        }

        /// <summary>
        /// Maps a customer point row. Amount and TotalPoint are parsed from text, a NULL date stays
        /// null, and a NULL id becomes 0.
        /// </summary>
        private static CustomerPointRow ReadCustomerPointRow(MySqlDataReader r)
        {
            return new CustomerPointRow
            {
                Amount = ZendeRixHelper.ToDouble(r["amount"]?.ToString() ?? "0"),
                Biller = r.IsDBNull("biller") ? string.Empty : r.GetString("biller"),
                Cusid = r.IsDBNull("cusid") ? string.Empty : r.GetString("cusid"),
                Narration = r.IsDBNull("narration") ? string.Empty : r.GetString("narration"),
                Date = r.IsDBNull("date") ? null : r.GetDateTime("date"),
                Giftcardno = r.IsDBNull("giftcardno") ? string.Empty : r.GetString("giftcardno"),
                Id = r.IsDBNull("id") ? 0 : r.GetInt32("id"),
                TotalPoint = ZendeRixHelper.ToDouble(r["TotalPoint"]?.ToString() ?? "0")
            };
        }

        /// <summary>
        /// Maps a reduced item row, so the query behind it must select every column named here.
        /// Fields not read here keep their Items defaults.
        /// </summary>
        private static Items ReadItemSummary(MySqlDataReader r)
        {
            string moredetails = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");

            return new Items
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
                Moredetails = ZendeRixHelper.TryDeserialize<more_details>(moredetails) ?? new more_details()
            };
        }

        /// <summary>
        /// Maps one production ingredient line. A NULL id or quantity stays null.
        /// </summary>
        private static Production ReadProduction(MySqlDataReader r)
        {
            return new Production
            {
                Id = r.IsDBNull("id") ? null : r.GetInt32("id"),
                PrdId = r.IsDBNull("prd_id") ? string.Empty : r.GetString("prd_id"),
                IngredientId = r.IsDBNull("ingredient_id") ? string.Empty : r.GetString("ingredient_id"),
                IngredientQty = r.IsDBNull("ingredient_qty") ? null : r.GetDouble("ingredient_qty")
            };
        }

        /// <summary>
        /// Fills only cost, buying price and VAT. Every other Items member keeps its default.
        /// </summary>
        private static Items ReadItemCost(MySqlDataReader r)
        {
            return new Items
            {
                Cost = r.IsDBNull("cost") ? null : r.GetDouble("cost"),
                BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT")
            };
        }

        /// <summary>
        /// Maps a stock statement row, including the display location and from/to locations worked
        /// out from the reader.
        /// </summary>
        private static StatementRow ReadStatementRow(MySqlDataReader r)
        {
            // Table is read first because the location resolver needs it, and the same value is
            // then stored on the row.
            string table = r.IsDBNull("Table") ? string.Empty : r.GetString("Table");
            (string locFrom, string locTo) = ResolveStatementLocFromAndTo(r, table);

            return new StatementRow
            {
                RefId = r.IsDBNull("RefID") ? string.Empty : r.GetString("RefID"),
                StatementName = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                Balance = ZendeRixHelper.ToDouble(r["Balance"]?.ToString() ?? "0"),
                StatementDate = r.IsDBNull("Date") ? null : r.GetDateTime("Date"),
                StatementType = r.IsDBNull("Type") ? string.Empty : r.GetString("Type"),
                VName = r.IsDBNull("VName") ? string.Empty : r.GetString("VName"),
                Table = table,
                Location = ResolveItemStatementDisplayLocation(r),
                LocFrom = locFrom,
                LocTo = locTo,
                StockIn = ZendeRixHelper.ToDouble(r["Stock-in"]?.ToString() ?? "0"),
                StockOut = ZendeRixHelper.ToDouble(r["Stock-out"]?.ToString() ?? "0")
            };
        }

        #endregion Row Readers

        #region Serializable Class

        /// <summary>
        /// Data holder for one statement line. RefId through Balance default to empty or zero,
        /// while the three location members and Table start as null until a reader sets them.
        /// </summary>
        [Serializable]
        public class StatementRow
        {
            public string RefId { get; set; } = string.Empty;
            public string StatementName { get; set; } = string.Empty;

            /// <summary>
            /// Null when the Date column is NULL.
            /// </summary>
            public DateTime? StatementDate { get; set; } = null;
            public string StatementType { get; set; } = string.Empty;
            public string VName { get; set; } = string.Empty;

            public double StockIn { get; set; } = 0;
            public double StockOut { get; set; } = 0;

            public double Balance { get; set; } = 0;

            /// <summary>
            /// Logic order:
            /// <para/> - If <see cref="StockIn"/> is from a purchase invoice, this is where the stock was recived.
            /// <para/> - If <see cref="StockIn"/> is from an adjustment, this doesnt have any significence but <see cref="StockOut"/>.
            /// <para/> - If <see cref="StockOut"/> is from a sales invoice, this is where the printer stock comes from.
            /// <para/> - If <see cref="StockOut"/> is from a adjustment, this is where the stock was adjusted.
            /// </summary>
            public string Location { get; set; }

            /// <summary>
            /// Logic order:
            /// <para/> - Statement is a sales invoice, so <see cref="LocFrom"/> is billers location.
            /// <para/> - Statement is a purchase invoice, so <see cref="LocFrom"/> is client/supplier account ID.
            /// </summary>
            public string LocFrom { get; set; }

            /// <summary>
            /// Logic order:
            /// <para/> - Statement is a sales invoice, so <see cref="LocTo"/> is client account ID.
            /// <para/> - Statement is a purchase invoice, so <see cref="LocTo"/> is billers location.
            /// </summary>
            public string LocTo { get; set; }

            /// <summary>
            /// The source table name read from the row's Table column. ReadStatementRow passes it
            /// to ResolveStatementLocFromAndTo.
            /// </summary>
            public string Table { get; set; }
        }

        /// <summary>
        /// Data holder for a customer point entry. Its string members have no initialiser and stay
        /// null unless a reader sets them.
        /// </summary>
        [Serializable]
        public class CustomerPointRow
        {
            public int Id { get; set; }
            public double Amount { get; set; }
            public DateTime? Date { get; set; }
            public string Narration { get; set; }
            public string Giftcardno { get; set; }
            public string Cusid { get; set; }
            public string Biller { get; set; }
            public double TotalPoint { get; set; }
        }

        /// <summary>
        /// Data holder for one batch stock entry. Its string members start empty and its numbers
        /// start at zero.
        /// </summary>
        [Serializable]
        public class BatchStockRow
        {
            public string Uid { get; set; } = string.Empty;
            public string VariantId { get; set; } = string.Empty;
            public string BatchId { get; set; } = string.Empty;
            public double StockActual { get; set; }
            public string Mfg { get; set; } = string.Empty;
            public string Exp { get; set; } = string.Empty;
            public string ReminderDate { get; set; } = string.Empty;
            public string BatchUid { get; set; } = string.Empty;
            public string RefNo { get; set; } = string.Empty;
            public double SellingPrice { get; set; }
            public double SellingTax { get; set; }
            public double BuyingPrice { get; set; }
            public double BuyingTax { get; set; }
        }

        #endregion Serializable Class
    }
}
