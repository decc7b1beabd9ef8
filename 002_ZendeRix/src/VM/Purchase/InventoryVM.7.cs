/*
 * Builds the SQL text that saves an inventory bill, and queues and prints barcode labels.
 * GenerateInventorySql turns each line in Data into one or more `inventory` value tuples,
 * splitting money across batch slices. GenerateVariantSql does the same for `itemvariant`
 * quantities, and the more-details generators store the bill-level `invMore` object as JSON. Each
 * generator first deletes the rows for its key and then inserts, so saving again replaces the
 * earlier rows. These methods also change the InventoryData lines and `invMore` as they run, and a
 * bill conversion updates the source order's rows in the database right away. Labels build up in
 * the shared `BarcodeModel._barcodeList` through AddBarcodeValuesInModel, and PrintBarcode2Tse
 * expands them into copies and then clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.IRN;
using ZendeRix.Constants;
using Timer = System.Timers.Timer;
using MySqlConnector;

namespace ZendeRix.VM.Purchase;

public partial class InventoryVM : ObservableObject
{
    /// <summary>
    /// Single itemvariant statement covering every row in <see cref="Data"/>,
    /// all mode 'inventory'. The leading DELETE is scoped by the invId
    /// embedded in moredetails, so only this bill's rows are cleared before
    /// the new rows are inserted.
    /// </summary>
    private string GenerateVariantSql(string inventoryID)
    {
        // Rows whose JSON has no invId become 'UNKNOWN', so they never match. A null inventoryID
        // turns into an empty string, so with no id only rows that store an empty invId are
        // deleted.
        string sql =
            "DELETE FROM `itemvariant` WHERE `mode` = 'inventory' " +
            "AND COALESCE(`moredetails`->>'$.invId', 'UNKNOWN') = '" + PelbeVanDb.MEs(inventoryID ?? "") + "' ; ";
        List<string> rows = [ ];
        foreach (InventoryData _data in Data)
        {
            // Defaults are filled in only for lines that have at least one variant with a positive
            // quantity. The changes are made on the live model, so they are still there after
            // saving.
            if (_data.itemVariant.Variants.Where(x => x.Qty > 0).Any())
            {
                // All() is used only to run the lambda on every match. The lambda always returns
                // true, so no element is skipped. Single-code variants with an empty code take the
                // item's uidx.
                _data.itemVariant.Variants.Where(x => x.SingleCode && x.Code == "")
                    .All(z => { z.Code = _data.Item.uidx; return true; });

                _data.itemVariant.Variants.Where(x => x.Price == 0)
                    .All(y =>
                    {
                        // A variant priced 0 gets the line's per-unit sale price. When that price
                        // includes tax, ReverseCalc takes out tax plus cess first.
                        if (_data.SalesTaxInclPerUnit)
                            y.Price = _data.SaleAmtPerUnit.ReverseCalc(_data.SalesTaxCessInc);
                        else
                            y.Price = _data.SaleAmtPerUnit;
                        return true;
                    });
            }

            // Batch-sliced row: one itemvariant row per batch slice, each
            // variant's qty taken from that slice's own variant quantities.
            // Each slice carries its own SliceId.
            if (_data.itemVariant.VariantsQty > 0
                && _data.InvDataMore.HasBatchSplits)
            {
                // Each slice becomes its own `itemvariant` row, with its own batch number and
                // slice id.
                foreach (InventoryData.BatchSlice slice in _data.GetBatchSlices())
                {
                    ItemVariant iv = _data.itemVariant.ShallowCopy().DetachEvents();
                    foreach (PurchaseVariants v in iv.Variants)
                    {
                        v.DetachEvents();
                        // Quantities are matched by variant idx. A variant that is missing from
                        // the slice's VariantQty gets 0. For example, a slice holding only Idx 2 =
                        // 3 leaves the variant with idx 5 at 0.
                        v.Qty = slice.Batch.VariantQty
                            .FirstOrDefault(e => e.Idx == v.idx)?.Qty ?? 0;
                    }

                    // Slices where every variant ends up at 0 add no row.
                    if (iv.Variants.Any(x => x.Qty > 0))
                    {
                        iv.invId       = inventoryID;
                        iv.BatchNo     = slice.Batch.BatchNo;
                        iv.SliceId     = slice.Batch.BatchId ?? "";
                        string varSql  = PelbeVanDb.MEs(JsonConvert.SerializeObject(iv, ZendeRixHelper.JsonSettings));
                        // refno holds the item uid, and invId inside moredetails is what the
                        // leading DELETE matches on when the bill is saved again.
                        rows.Add($"( 'inventory',  '{PelbeVanDb.MEs(_data.Item.uidx ?? "")}', '{varSql}')");
                    }
                }

                // Skips the unsplit path below, so a split line is never written twice.
                continue;
            }

            if (_data.itemVariant.VariantsQty > 0)
            {
                if (_data.itemVariant.Variants.Any(x => x.Qty > 0))
                {
                    // An empty SliceId marks a whole-line row. The batch number comes from the
                    // line's single batch.
                    _data.itemVariant.SliceId = "";
                    _data.itemVariant.invId = inventoryID;
                    _data.itemVariant.BatchNo = _data.InvDataMore.Batch.BatchNo;
                    string varSql = PelbeVanDb.MEs(JsonConvert.SerializeObject(_data.itemVariant, ZendeRixHelper.JsonSettings));
                    rows.Add($"( 'inventory',  '{PelbeVanDb.MEs(_data.Item.uidx ?? "")}', '{varSql}')");
                }
            }
        }

        // With no rows, only the DELETE is returned, so saving clears all of this bill's variant
        // rows.
        if (rows.Count > 0)
        {
            sql += "INSERT INTO `itemvariant` ( `mode`, `refno`, `moredetails`) VALUES  ";
            sql += string.Join(", ", rows) + "; ";
        }

        return sql;
    }

    public async Task<string> GenerateInventorySql(int invId, string invNo, PurchaseMode _inventoryMode)
    {
        // The caller gets an empty string and no SQL when there are no lines.
        if (Data.Count == 0)
        {
            MessageBox2.GetService().ShowN("No Data to save", "", 2);
            return "";
        }

        // Every row for this InvNo is deleted before the new tuples are inserted, so a saved bill
        // is rewritten in full.
        string sql = $"DELETE FROM `inventory` WHERE `InvNo` = '{PelbeVanDb.MEs(invNo ?? "")}'; " +
                     $"INSERT INTO `inventory` ( `uid`, `Date`, `Itemname`, `ItemBuyingPrice`,`ItemSellingPrice`, `Supplier`, " +
                     $"`SupplierId`, `Qty`, `TotalPrice`, `BillNo`, `InvNo`, `InvId`, `DDate`, `SDate`,`Cess`, " +
                     $"`Additional`, `Discount`, `ItemBuyingPricectn`, `ItemSellingPricectn`, `intersate`, `Tax`, `account`," +
                     $"`mfg`, `exp`, `mrp`, `itemDiscount`, `Ref`, `Notes`, `free`, `moredetails`, `Mode`) VALUES ";

        List<string> sqlItemUpdate = [ ];
        List<string> QueryValues = [ ];
        // Makes sure the source-order update below runs once per call, on the first line that has
        // a uid, even though it sits inside the line loop.
        bool orderRowsUpdated = false;
        foreach (InventoryData invTemp in Data)
        {
            // Items without a UID are skipped rather than saved as orphan rows.
            if (string.IsNullOrEmpty(invTemp.Item?.uidx))
            {
                MessageBox2.GetService().ShowN(
                    "Skipping item '" + (invTemp.Item?.Name ?? "unknown") + "' — UID is missing.", "", 2);
                continue;
            }
            InventoryDB inventoryDB = new InventoryDB();
            inventoryDB.uid = PelbeVanDb.MEs(invTemp.Item.uidx);
            inventoryDB.Date = invMore.PDate;

            inventoryDB.Itemname = invTemp.Item.Name.MEs();
            inventoryDB.ItemBuyingPrice = invTemp.PurchaseWithoutTaxPerUnit;
            inventoryDB.ItemSellingPrice = invTemp.SalesWithoutTaxPerUnit;
            if (_inventoryMode == PurchaseMode.Return)
            {
                // Returns store a negative quantity. Supplier fields are set only when a supplier
                // is selected.
                inventoryDB.Qty = invTemp.PurchaseQty * -1;
                inventoryDB.Ref = "return";
                inventoryDB.Mode = PurchaseMode.Return;

                if (SupplierX != null)
                {
                    inventoryDB.Supplier = SupplierX.Supplier.MEs();
                    inventoryDB.SupplierId = PelbeVanDb.MEs(SupplierX.SupplierId ?? "");
                }
                // Notes fall back from the line's own notes to the bill's More text, then to an
                // empty string.
                inventoryDB.Notes = !string.IsNullOrWhiteSpace(invTemp.Notes) ? invTemp.Notes.MEs() :
                    (!string.IsNullOrWhiteSpace(invMore.More) ? invMore.More.MEs() : "");
            }
            else if (_inventoryMode == PurchaseMode.StockAdjustment)
            {
                inventoryDB.Qty = invTemp.PurchaseQty;
                inventoryDB.Ref = "Stock Adjustment";
                inventoryDB.Mode = PurchaseMode.StockAdjustment;
                inventoryDB.Supplier = "Stock Adjustment";
                inventoryDB.SupplierId = "";
                inventoryDB.Notes = !string.IsNullOrWhiteSpace(invTemp.Notes) ? invTemp.Notes.MEs() :
                    (!string.IsNullOrWhiteSpace(invMore.More) ? invMore.More.MEs() : "Stock Adjustment");
                inventoryDB.Date = invMore.SDate;
            }
            else if (_inventoryMode == PurchaseMode.InterBranchPurchase)
            {
                inventoryDB.Qty = invTemp.PurchaseQty;
                inventoryDB.Ref = "InterBranchPurchase";
                inventoryDB.Mode = PurchaseMode.InterBranchPurchase;
                inventoryDB.Supplier = SupplierX.Supplier.MEs();
                inventoryDB.SupplierId = PelbeVanDb.MEs(SupplierX.SupplierId ?? "");
                // Notes are escaped only when not empty, so a null or empty value is passed on
                // unchanged.
                inventoryDB.Notes = string.IsNullOrEmpty(invTemp.Notes) ? invTemp.Notes : PelbeVanDb.MEs(invTemp.Notes);
            }
            else
            {
                inventoryDB.Qty = invTemp.PurchaseQty;
                inventoryDB.Ref = "v2";
                inventoryDB.Mode = PurchaseMode.Purchase;
                inventoryDB.Supplier = SupplierX.Supplier.MEs();
                inventoryDB.SupplierId = PelbeVanDb.MEs(SupplierX.SupplierId ?? "");
                inventoryDB.Notes = string.IsNullOrEmpty(invTemp.Notes) ? invTemp.Notes : PelbeVanDb.MEs(invTemp.Notes);
            }

            // When the bill is converted from an earlier document, each row of that document is
            // matched and its progress recorded. The table name comes from PrevMode (default
            // "lpo"), with backticks doubled so it stays one quoted identifier.
            if (invMore.IsConvertBill && !string.IsNullOrEmpty(invMore.PrevInv) && !orderRowsUpdated)
            {
                orderRowsUpdated = true;
                string table = (!string.IsNullOrEmpty(invMore.PrevMode) ? invMore.PrevMode : "lpo").Replace("`", "``");
                string orderSql =
                    $"SELECT uid, Qty, moredetails FROM `{table}` WHERE InvNo = '{PelbeVanDb.MEs(invMore.PrevInv)}'";
                await foreach (var (orderUid, orderQty, details) in
                    PelbeVanDb.MySQLStreamAsync(
                        orderSql,
                        r =>
                        {
                            string uid = r.GetString("uid");
                            // A null Qty reads as 0, and missing or unparseable moredetails
                            // becomes a new details object.
                            double qty = r.IsDBNull(r.GetOrdinal("Qty")) ? 0 : r.GetDouble("Qty");
                            more_details d = r.IsDBNull(r.GetOrdinal("moredetails"))
                                ? new more_details()
                                : (r.GetString("moredetails").TryDeserialize<more_details>() ?? new more_details());
                            return (uid, qty, d);
                        }))
                {
                    double prevUpdated = details.UpdatedQty;
                    double orderTotal = orderQty;
                    double thisBillQty = 0;
                    // Only the first bill line whose UIDSearch or item uid equals the order row's
                    // uid counts. Order rows with no match add 0.
                    foreach (InventoryData row in Data)
                    {
                        if (row.UIDSearch != orderUid && row.Item?.uidx != orderUid) continue;
                        thisBillQty = row.PurchaseQty;
                        break;
                    }
                    details.ActualQty = orderTotal;
                    // Converted quantity adds up across bills. For example, ordered 10 with 4 done
                    // before: this bill 6 gives 10, which is "Converted", while this bill 3 gives
                    // 7, which is "PartiallyConverted".
                    details.UpdatedQty = prevUpdated + thisBillQty;
                    details.Status =
                        details.UpdatedQty >= orderTotal ? "Converted" : "PartiallyConverted";
                    string json = JsonConvert.SerializeObject(details, ZendeRixHelper.JsonSettings);
                    // This UPDATE is sent right away instead of being added to the returned SQL.
                    await PelbeVanDb.MySQLWorkAsync(
                        $" UPDATE `{table}` SET moredetails = '{PelbeVanDb.MEs(json)}' WHERE InvNo = '{PelbeVanDb.MEs(invMore.PrevInv)}' AND uid = '{PelbeVanDb.MEs(orderUid)}'");
                }
            }

            // Gross values for the whole line. The slice loop below overwrites TotalPrice,
            // itemDiscount, Qty, free, mfg and exp for each row.
            inventoryDB.TotalPrice = invTemp.PriceAfterDisc;
            inventoryDB.BillNo = invMore.BillNo.MEs();
            inventoryDB.InvNo = PelbeVanDb.MEs(invNo ?? "");
            inventoryDB.InvId = invId;
            inventoryDB.DDate = invMore.DDate;
            inventoryDB.SDate = invMore.SDate;
            // This assignment decides the stored date for every mode, whatever the branches above
            // set.
            inventoryDB.Date = _inventoryMode == PurchaseMode.StockAdjustment ? invMore.SDate : invMore.PDate;
            inventoryDB.Cess = invTemp.cess;
            inventoryDB.Additional = 0;
            inventoryDB.Discount = invTemp.DiscountPercent;
            inventoryDB.ItemBuyingPricectn = invTemp.PurchaseWithoutTaxPerBundle;
            inventoryDB.ItemSellingPricectn = invTemp.SalesWithoutTaxPerBundle;
            inventoryDB.intersate = invMore.ShipmentX.Interstate ? "1" : "0";
            inventoryDB.Tax = invTemp.PurchaseTax;
            inventoryDB.account = "";
            // A missing manufacture date is stored as DateTime.MinValue and a missing expiry as
            // DateTime.MaxValue.
            inventoryDB.mfg = invTemp.InvDataMore.Batch.Mfg ?? DateTime.MinValue;
            inventoryDB.exp = invTemp.InvDataMore.Batch.Exp ?? DateTime.MaxValue;
            inventoryDB.mrp = invTemp.MRP;
            inventoryDB.itemDiscount = invTemp.DiscountAmt;
            inventoryDB.free = invTemp.FreeQty;

            bool hasVariantQty = invTemp.itemVariant.VariantsQty > 0
                                 && invTemp.itemVariant.Variants.Any(x => x.Qty > 0);
            // Stock by GRN applies only to plain purchases with no variant quantities. It is on
            // when the line has a GrnRef or the bill sets StockOnGrn. Every other case clears both
            // values.
            if (_inventoryMode == PurchaseMode.Purchase && !hasVariantQty)
            {
                invTemp.InvDataMore.StockByGrn =
                    !string.IsNullOrEmpty(invTemp.InvDataMore.GrnRef) || invMore.StockOnGrn;
            }
            else
            {
                invTemp.InvDataMore.StockByGrn = false;
                invTemp.InvDataMore.GrnRef = "";
            }

            // Takes a snapshot of the sales tax and the tax-inclusive prices, rounded to 6
            // decimals, into the line details that get serialized below.
            invTemp.InvDataMore.SalesTax = invTemp.SalesTax;
            invTemp.InvDataMore.SalesTaxSaved = true;
            invTemp.InvDataMore.SaleIncTax = invTemp.SalesTaxInclPerUnit;
            invTemp.InvDataMore.SaleIncPrice = Math.Round(invTemp.SalesWithTaxPerUnit, 6);
            invTemp.InvDataMore.WholesaleIncTax = invTemp.OWTaxInclPerUnit;
            invTemp.InvDataMore.WholesaleIncPrice = invTemp.OWTaxInclPerUnit
                ? Math.Round(invTemp.WholeSaleAmtPerUnit, 6)
                : 0;

            // Slice quantities are negated only for returns. This replaces the quantity set in the
            // mode branches above.
            double signX = _inventoryMode == PurchaseMode.Return ? -1 : 1;
            double grossTotal = inventoryDB.TotalPrice;
            double grossDisc = inventoryDB.itemDiscount;
            double allocShare = invTemp.InvDataMore.BillDiscountAlloc;

            // Batch-sliced line: one row per slice, money fields split
            // proportionally and each row gets its own copy of the line
            // details. Single-batch lines keep the shared details.
            List<InventoryData.BatchSlice> slices = invTemp.GetBatchSlices();
            // Split output starts at two or more slices. A split line keeps its existing
            // BatchGroup, or gets a new 32-hex-digit GUID, so its rows can be grouped together.
            // Single-slice lines clear it.
            bool splitEmit = slices.Count > 1;
            invTemp.InvDataMore.BatchGroup = !splitEmit
                ? ""
                : (string.IsNullOrEmpty(invTemp.InvDataMore.BatchGroup)
                    ? Guid.NewGuid().ToString("N")
                    : invTemp.InvDataMore.BatchGroup);

            double sliceNetSum = 0, sliceDiscSum = 0, sliceAllocSum = 0, sliceFxSum = 0;
            double totalFx = invTemp.InvDataMore.FxTotal;

            for (int si = 0; si < slices.Count; si++)
            {
                InventoryData.BatchSlice slice = slices[si];
                bool isLast = si == slices.Count - 1;

                // Every slice except the last gets its share rounded to 6 decimals, and the last
                // takes the remainder, so the parts add up exactly to the gross. For example, 100
                // split in thirds gives 33.333333, 33.333333 and 33.333334.
                inventoryDB.TotalPrice = isLast
                    ? grossTotal - sliceNetSum
                    : Math.Round(grossTotal * slice.Share, 6);
                inventoryDB.itemDiscount = isLast
                    ? grossDisc - sliceDiscSum
                    : Math.Round(grossDisc * slice.Share, 6);
                sliceNetSum += inventoryDB.TotalPrice;
                sliceDiscSum += inventoryDB.itemDiscount;

                inventoryDB.Qty = (slice.Qty * signX);
                inventoryDB.free = slice.Free;
                inventoryDB.mfg = slice.Batch.Mfg ?? DateTime.MinValue;
                inventoryDB.exp = slice.Batch.Exp ?? DateTime.MaxValue;

                // Per-row moredetails for split lines.
                inventoryMoreModel moreObj;
                if (splitEmit)
                {
                    // Each split row serializes its own details: the slice's batch with variant
                    // quantities and qty cleared, the slice's location, and no batch splits.
                    moreObj = invTemp.InvDataMore.ShallowCopy().DetachEvents();
                    moreObj.Batch = slice.Batch.ShallowCopy();
                    moreObj.LocationId = invTemp.SliceLocationId(slice);
                    moreObj.Location = invTemp.SliceLocationName(slice);
                    moreObj.Batch.VariantQty.Clear();
                    moreObj.Batch.Qty = 0;
                    moreObj.BatchSplits = [];

                    // The bill discount allocation is split with the same remainder-to-last rule
                    // as the money fields.
                    moreObj.BillDiscountAlloc = isLast
                        ? allocShare - sliceAllocSum
                        : Math.Round(allocShare * slice.Share, 6);
                    sliceAllocSum += moreObj.BillDiscountAlloc;

                    if (totalFx != 0)
                    {
                        // Foreign-currency totals are split at 2 decimals. For example, 10 in
                        // thirds gives 3.33, 3.33 and 3.34. This is skipped when the total is 0.
                        moreObj.FxTotal = isLast
                            ? Math.Round(totalFx - sliceFxSum, 2)
                            : Math.Round(totalFx * slice.Share, 2);
                        sliceFxSum += moreObj.FxTotal;
                    }
                }
                else
                {
                    // A single-slice line serializes the shared line details object itself.
                    moreObj = invTemp.InvDataMore;
                }

                string moreSql = PelbeVanDb.MEs(JsonConvert.SerializeObject(moreObj, ZendeRixHelper.JsonSettings));
                inventoryDB.moredetails = moreSql;

                // Every value is written as a quoted literal. Date carries a time, while the other
                // dates are written as date only.
                string line =
                    $" ('{inventoryDB.uid}', '{inventoryDB.Date:yyyy-MM-dd HH:mm:ss}', '{inventoryDB.Itemname}', '{inventoryDB.ItemBuyingPrice}', '{inventoryDB.ItemSellingPrice}'," +
                    $"'{inventoryDB.Supplier}', '{inventoryDB.SupplierId}', '{inventoryDB.Qty}', '{inventoryDB.TotalPrice}', '{inventoryDB.BillNo}', '{inventoryDB.InvNo}', '{inventoryDB.InvId}'," +
                    $"'{inventoryDB.DDate:yyyy-MM-dd}', '{inventoryDB.SDate:yyyy-MM-dd}', '{inventoryDB.Cess}','{inventoryDB.Additional}', '{inventoryDB.Discount}'," +
                    $"'{inventoryDB.ItemBuyingPricectn}', '{inventoryDB.ItemSellingPricectn}', '{inventoryDB.intersate}', '{inventoryDB.Tax}', '{inventoryDB.account}', " +
                    $"'{inventoryDB.mfg:yyyy-MM-dd}', '{inventoryDB.exp:yyyy-MM-dd}', '{inventoryDB.mrp}', '{inventoryDB.itemDiscount}', '{inventoryDB.Ref}', " +
                    $"'{inventoryDB.Notes}', '{inventoryDB.free}', '{inventoryDB.moredetails}', '{inventoryDB.Mode}') ";
                QueryValues.Add(line);
            }
        }

        sql += string.Join(", ", QueryValues) + "; ";

        if (QueryValues.Any())
            sql += string.Join(" ", sqlItemUpdate);
        
        return sql;
    }

    /// <summary>
    /// Adds one label record for a line to the shared barcode queue, with the given quantity, id,
    /// code, price and variant. Each call gets a new UniqId, and the carton price is set to the
    /// same sp.
    /// </summary>
    public void AddBarcodeValuesInModel(InventoryData i,double Qty, string ID, string code, double sp, string vname, string vtype)
    {
        BarcodeModel.BarcodeSingle barcodeSingle = new();
        barcodeSingle.UniqId = Guid.NewGuid().ToString("N");
        barcodeSingle.id = ID;
        barcodeSingle.UID = i.Item.uidx;
        barcodeSingle.name = i.Item.Name;
        barcodeSingle.NameAli = i.Item.NameAli;
        barcodeSingle.MRP = i.MRP;
        barcodeSingle.code = code;
        barcodeSingle.SP = sp;
        barcodeSingle.Tax = i.SalesTax;
        barcodeSingle.OP = i.OnlineAmtPerUnit;
        barcodeSingle.WP = i.WholeSaleAmtPerUnit;
        barcodeSingle.SPCtn = sp;
        barcodeSingle.size = i.Item.size;
        barcodeSingle.Desc = i.Item.Description;
        barcodeSingle.Nick = i.Item.moredetails.StockDetails.nick;
        barcodeSingle.Color = i.Item.moredetails.StockDetails.Colour;
        barcodeSingle.ArticleNo = i.Item.moredetails.StockDetails.ArticleNo;
        barcodeSingle.BatchNo = i.InvDataMore.Batch.BatchNo ?? "";
        // A nullable date with no value turns into an empty string.
        barcodeSingle.BatchExp = i.InvDataMore.Batch.Exp.ToString() ?? "";
        barcodeSingle.BatchMfg = i.InvDataMore.Batch.Mfg.ToString() ?? "";
        barcodeSingle.Brnd = i.Item.Brand;
        barcodeSingle.ExpireDate = i.Item.moredetails.Mfg.expdate1;
        barcodeSingle.ManExpDate = i.Item.moredetails.Mfg.expdate1_Copy;
        barcodeSingle.qtyin = i.Item.Quantityin;
        barcodeSingle.Qty = Qty;
        barcodeSingle.VariantName = vname;
        barcodeSingle.VariantType = vtype;
        barcodeSingle.BuyingPrice = i.Item.BuyingPrice;
        // The record is skipped when the shared list's Data is null.
        BarcodeModel._barcodeList.Data?.Add(barcodeSingle.ShallowCopy());

    }

    public void PrintBarcode2Tse(string barcodeJsonFile)
    {
        try
        {
            BarcodeModel.BarcodeList _barcodeListx = new();
            // Each queued record is expanded into one copy per label. Because the loop runs from 1
            // while index <= Qty, a Qty of 2.5 prints 2 copies and a negative Qty prints none.
            foreach (var _data in BarcodeModel._barcodeList.Data)
            {
                if (_data.Qty != 0)
                {
                    for (int index = 1; index <= _data.Qty; index++)
                    {
                        _barcodeListx.Data.Add(_data.ShallowCopy());
                    }
                }
            }
            // Returns with the queue unchanged when there is nothing to print.
            if (_barcodeListx.Data.Count == 0)
                return;

            // Chooses between a template file read from the print folder and PRN printing under
            // the file's format profile. The template path prints only when PrintMethod is
            // "document".
            if (!SettingsModel._PelbevanSet.UsePrnForBarcode(barcodeJsonFile))
            {
                string tmplFolder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
                if (!Directory.Exists(tmplFolder))
                {
                    Directory.CreateDirectory(tmplFolder);
                }
                string BarcodeJrxFile = File.ReadAllText(Path.Combine(tmplFolder, SettingsModel._PelbevanSet.ResolveBarcodePrintTemplateFileName(barcodeJsonFile)));
                if (SettingsModel._PelbevanSet.PrintMethod == "document")
                {
                    PrintBulid.PrintBarcodeDocAll(BarcodeJrxFile, SettingsModel._PelbevanSet.BarcodePrinter, _barcodeListx.Data.ToDataTablex1(), false);
                }
            }
            else
            {
                PrnTemplateHelper.RunWithFormatProfile(barcodeJsonFile, () =>
                    PrintBulid2.GetService()!.PrnPrint(_barcodeListx));
            }

            // The queue is cleared only after the print path finishes. An exception is shown as a
            // debug message and leaves the queued labels in place.
            BarcodeModel._barcodeList.Data.Clear();
            _barcodeListx.Dispose();
        }
        catch (Exception e)
        {
            MessageBox2.GetService().Debug(e.Message, "barcode");
        }
    }
    public string GenerateMoreDetailsSql(string inventoryID, bool _return = false)
    {
        // Before serializing, the payment ccc is copied onto the bill, and the order's files are
        // moved under this inventory id. The file move happens now, even if the returned SQL is
        // never run.
        invMore.ccc = invMore.PayX.ccc;
        invMore.Orderx.MoveFiles(inventoryID);
        string mode = "";
        if (_return)
        {
            mode = "PurchaseReturn";
            // A return is classed B2C when the supplier has no GST number or no supplier is
            // selected, and B2B otherwise.
            invMore.ShipmentX.SupTyp = string.IsNullOrEmpty(SupplierX?.GST) ? "B2C" : "B2B"; 
        }
        else
        {
            mode = "purchase";
        }
        string json = PelbeVanDb.MEs( JsonConvert.SerializeObject(invMore, ZendeRixHelper.JsonSettings));
        string refNo = PelbeVanDb.MEs(inventoryID ?? "");
        // The delete is scoped by RefNo, table and mode, so purchase and return details for the
        // same id do not overwrite each other.
        string sql =
            $"DELETE FROM `moredetails` WHERE `RefNo` = '{refNo}' AND `Table` ='inventory' AND `mode`='{mode}'; " +
            $"INSERT INTO `moredetails` ( `MoreDetails`, `RefNo`, `Table`, `mode`) VALUES ( '{json}', '{refNo}','inventory', '{mode}'); ";

        return sql;
    }

    /// <summary>
    /// Stock-adjustment companion to <see cref="GenerateMoreDetailsSql(string,bool)"/>:
    /// stores the bill details under mode 'StockAdjustment'.
    /// </summary>
    public string GenerateStockAdjustmentMoreDetailsSql(string inventoryID)
    {
        // Has the same side effects as the purchase version: ccc is copied and the order files are
        // moved before serialization.
        invMore.ccc = invMore.PayX.ccc;
        invMore.Orderx.MoveFiles(inventoryID);
        string json = PelbeVanDb.MEs(JsonConvert.SerializeObject(invMore, ZendeRixHelper.JsonSettings));
        string refNo = PelbeVanDb.MEs(inventoryID ?? "");
        string sql =
            $"DELETE FROM `moredetails` WHERE `RefNo` = '{refNo}' AND `Table` ='inventory' AND `mode`='StockAdjustment'; " +
            $"INSERT INTO `moredetails` ( `MoreDetails`, `RefNo`, `Table`, `mode`) VALUES ( '{json}', '{refNo}','inventory', 'StockAdjustment'); ";

        return sql;
    }

    private void AddSupplierWalletPaymentLeg(List<InvPayLoop> accPayments, double amount, string particular, string pelbevanRef)
    {
        // Only a zero amount is skipped, so negative amounts still add a leg. No leg is added
        // without a payee.
        if (amount == 0 || string.IsNullOrWhiteSpace(invMore.PayX.Payee))
            return;

        // The payee is both the credit and the debit account, and "Wallet" is the ccc.
        accPayments.Add(new InvPayLoop
        {
            AccountCr = invMore.PayX.Payee,
            AccountDr = invMore.PayX.Payee,
            Amount = amount,
            ccc = "Wallet",
            Particular = particular,
            PelbevanRef = pelbevanRef
        });
    }
}
