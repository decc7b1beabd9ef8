/*
 * Builds the SQL script text that saves an inventory document, using the rows in Data and the
 * header in invMore, for inventory rows, batches, item variants and moredetails records. Each
 * generator deletes earlier rows with the same document key and mode, then inserts fresh ones, so
 * saving the same document again replaces its rows. Several generators also change the rows before
 * serializing them: they assign batch ids, fill variant codes and prices, and store sales-tax
 * fields, so the stored JSON includes these edits. The barcode helpers collect label records in
 * _barcodeList and print one copy per unit of quantity.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.BarcodeModel;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SettingsModel;
using ZendeRix.Models.SupplierModel;
using ZendeRix.Srevices;
using ZendeRix.Srevices.Purchase;
using System.Diagnostics;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        /// <summary>
        /// Groups the variant-bearing Data rows by item uidx and emits one itemvariant row per
        /// item, whose moredetails JSON carries every variant line for that item plus invid. The
        /// leading DELETE matches on mode and the invId inside the JSON. Rows lacking invId compare
        /// as 'UNKNOWN', so they are kept. Example: two rows for item A and one for item B give two
        /// value tuples, and A's tuple holds two variant lines.
        /// </summary>
        public string VariantStockAdjSql(string invid, string mode)
        {
            var product = new Dictionary<string, List<PurchaseVariants>>();

            var sql = $"DELETE FROM `itemvariant` WHERE `mode` = '{mode}' AND COALESCE(`moredetails`->>'$.invId', 'UNKNOWN') = '{invid}' ; ";

            var listStr = new List<string>();

            foreach (var _data in Data)
            {
                if (_data.itemVariant.Variants.Any())
                {
                    if (!product.ContainsKey(_data.Item.uidx))
                    {
                        product[_data.Item.uidx] = new List<PurchaseVariants>();
                    }

                    // Each row adds one variant line built from its InvDataMore fields. When the
                    // sale price includes tax, Price is passed through ReverseCalc with the
                    // tax-plus-cess rate. In PurchaseReturn mode the quantity is negated, so a
                    // purchase qty of 3 is stored as -3.
                    product[_data.Item.uidx].Add(new PurchaseVariants()
                    {
                        Code = _data.InvDataMore.VCode,
                        idx = _data.InvDataMore.VIdx,
                        MultiCode = _data.InvDataMore.MultiCode,
                        Name = _data.InvDataMore.VName,
                        Price = _data.SalesTaxInclPerUnit ? ZendeRixHelper.ReverseCalc(_data.SaleAmtPerUnit, _data.SalesTaxCessInc) : _data.SaleAmtPerUnit,
                        Qty = mode == "PurchaseReturn" ? _data.PurchaseQty * -1 : _data.PurchaseQty,
                        SingleCode = _data.InvDataMore.SingleCode,
                        Type = _data.InvDataMore.VType
                    });
                }
            }

            foreach (var _data in product)
            {
                var Uid = _data.Key;
                var _var = _data.Value;
                // Uses a fresh ItemVariant per item so lines from different items never mix.
                // Because Add is null-conditional, a null Variants list leaves only invId to be
                // serialized.
                var iteVariant = new ItemVariant();
                foreach (var z in _var)
                {
                    iteVariant.Variants?.Add(z.ShallowCopy());
                }
                iteVariant.invId = invid;


                var moreVariant = PelbeVanDb.MEs(JsonConvert.SerializeObject(iteVariant ?? new ItemVariant(), ZendeRixHelper.JsonSettings));

                listStr.Add($"('{mode}', '{Uid}', '{moreVariant}')");
            }

            // With no variant rows the script is just the DELETE, which still clears variant rows
            // saved earlier for this document and mode.
            if (listStr.Count > 0)
            {
                sql += $"INSERT INTO `itemvariant` ( `mode`, `refno`, `moredetails`) VALUES ";
                sql += string.Join(", ", listStr) + "; ";
            }

            return sql;
        }
        /// <summary>
        /// Emits one batches row per Data row that has a batch number, a manufacturing date or an
        /// expiry date. Rows with none of the three are skipped. stockin takes LeastQty and
        /// stockout is written as '0'. A missing date is written as an empty string, not NULL.
        /// </summary>
        public string GenerateBatchSql(string inventoryID, string mode)
        {
            var sql = $"DELETE FROM `batches` WHERE `mode` = '{mode}' AND `table_name` = 'inventory' AND `ref_no` = '{inventoryID}'; ";
            // Create a list to hold the SQL insert query strings
            var queryvaluesx = new List<string>();

            foreach (var _data in Data)
            {
                if (string.IsNullOrEmpty(_data.InvDataMore.Batch.BatchNo) && _data.InvDataMore.Batch.Mfg == null && _data.InvDataMore.Batch.Exp == null)
                {
                    continue;
                }

                // Gives a row a new GUID only when it has no batch id, and writes the id back into
                // the row. A later save therefore reuses the same id. The assignment must happen
                // before the serialization below, so the moredetails JSON carries the id too.
                _data.InvDataMore.Batch.BatchId = string.IsNullOrEmpty(_data.InvDataMore.Batch.BatchId) ? Guid.NewGuid().ToString() : _data.InvDataMore.Batch.BatchId;


                var morex = PelbeVanDb.MEs(JsonConvert.SerializeObject(_data.InvDataMore ?? new InvDataMore(), ZendeRixHelper.JsonSettings));

                queryvaluesx.Add($"('{PelbeVanDb.MEs(_data.InvDataMore.Batch.BatchId ?? "")}'," +
                    $"'{_data.Item.uidx}', '{inventoryID}', 'inventory', '{mode}', '{PelbeVanDb.MEs(_data.InvDataMore.Batch.BatchNo ?? "")}', " +
                    $"'{(_data.InvDataMore.Batch.Exp == null ? "" : _data.InvDataMore.Batch.Exp.Value.ToString("yyyy-MM-dd"))}', " +
                    $"'{(_data.InvDataMore.Batch.Mfg == null ? "" : _data.InvDataMore.Batch.Mfg.Value.ToString("yyyy-MM-dd"))}', " +
                    $"'{_data.LeastQty}','0', " +
                    $"'{_data.PurchaseWithoutTaxPerUnit}', '{_data.SalesWithoutTaxPerUnit}', " +
                    $"'{_data.PurchaseTax}', '{_data.SalesTax}', '{morex}' ) ");

            }

            if (queryvaluesx.Count > 0)
            {
                sql += "INSERT INTO `batches` (`batch_id`, `uid`, `ref_no`, `table_name`, `mode`, `batchno`, `exp`, `mfg`, `stockin`, `stockout`, `buyingprice`, `sellingprice`, `buyingTax`, `sellingTax`, `moredetails`) VALUES  ";
                sql += string.Join(", ", queryvaluesx) + "; ";
            }

            return sql;
        }
        /// <summary>
        /// Writes variant rows for inventory mode from each row's own itemVariant list, not from
        /// InvDataMore as VariantStockAdjSql does. The DELETE uses the same invId-in-JSON match,
        /// with the mode fixed to 'inventory'.
        /// </summary>
        private string GenerateVariantSql(string inventoryID)
        {
            var sql = "DELETE FROM `itemvariant` WHERE `mode` = 'inventory' AND COALESCE(`moredetails`->>'$.invId', 'UNKNOWN') = '" + inventoryID + "' ; ";

            var listStr = new List<string>();

            foreach (var _data in Data)
            {
               
                // Runs only for rows with at least one positive variant quantity. It changes the
                // variant objects themselves, so the rows keep these defaults after saving.
                if (_data.itemVariant.Variants.Where(x =>x.Qty > 0).Any())
                {
                    // All is used only to visit each match: the lambda always returns true, so All
                    // never stops early. Single-code variants with a blank code receive the item
                    // uidx as their code.
                    _data.itemVariant.Variants.Where(x => x.SingleCode && x.Code == "").All(z =>
                    {
                        z.Code = _data.Item.uidx;
                        return true;
                    });

                    // A zero price is filled with the row's tax-exclusive sale price. ReverseCalc
                    // removes the tax-plus-cess part when the sale amount includes tax.
                    _data.itemVariant.Variants.Where(x => x.Price == 0).All(y =>
                    {
                        if (_data.SalesTaxInclPerUnit)
                        {
                            y.Price = ZendeRixHelper.ReverseCalc(_data.SaleAmtPerUnit, _data.SalesTaxCessInc);
                        }
                        else
                        {
                            y.Price = _data.SaleAmtPerUnit;
                        }

                        return true;
                    });
                }

                // A row is written only when its variant total is positive and at least one line
                // is positive. invId and BatchNo are stamped before serializing, so the DELETE
                // above finds this row on the next save.
                if (_data.itemVariant.VariantsQty > 0)
                {
                    if (_data.itemVariant.Variants.Any(x => x.Qty > 0))
                    {
                        _data.itemVariant.invId = inventoryID;
                        _data.itemVariant.BatchNo = _data.InvDataMore.Batch.BatchNo;

                        var moreVariant = PelbeVanDb.MEs(JsonConvert.SerializeObject(_data.itemVariant ?? new ItemVariant(), ZendeRixHelper.JsonSettings));

                        listStr.Add("( 'inventory',  '" + _data.Item.uidx + "', '" + moreVariant + "')");
                    }
                }
            }

            if (listStr.Count > 0)
            {
                sql += "INSERT INTO `itemvariant` ( `mode`, `refno`, `moredetails`) VALUES  ";
                sql += string.Join(", ", listStr) + "; ";
            }

            return sql;
        }
        // Generate SQL from the observable collection
        public async Task<string> GenerateInventorySql(int invId, string invNo, Constants.PurchaseMode _inventoryMode)
        {
            if (Data.Count == 0)
            {
                MessageBox2.GetService().ShowN("No Data to save");
                return "";
            }

            var sql = $"DELETE FROM `inventory` WHERE `InvNo` = '{invNo}'; " +
                        $"INSERT INTO `inventory` ( `uid`, `Date`, `Itemname`, `ItemBuyingPrice`,`ItemSellingPrice`, `Supplier`, `SupplierId`, `Qty`, `TotalPrice`, `BillNo`, `InvNo`, `InvId`, `DDate`, `SDate`,`Cess`, " +
                        $"`Additional`, `Discount`, `ItemBuyingPricectn`, `ItemSellingPricectn`, `intersate`, `Tax`, `account`,`mfg`, `exp`, `mrp`, `itemDiscount`, `Ref`, `Notes`, `free`, `moredetails`, `Mode`) VALUES ";

            var sqlItemUpdate = new List<string>();
            var QueryValues = new List<string>();
            bool sourceBillUpdated = false;

            foreach (var invTemp in Data)
            {
                // Safety: skip rows missing a valid uid — never insert an empty uid into inventory
                if (string.IsNullOrEmpty(invTemp.Item?.uidx))
                {
                    // The row is left out of the INSERT, but the loop continues with the remaining
                    // rows.
                    MessageBox2.GetService().ShowN($"Skipping item '{invTemp.Item?.Name ?? "unknown"}' — UID is missing.");
                    continue;
                }

                var data = new InventoryDB();

                data.uid = invTemp.Item.uidx;
                data.Date = invMore.PDate;
                data.Itemname = PelbeVanDb.MEs(invTemp.Item.Name);
                data.ItemBuyingPrice = invTemp.PurchaseWithoutTaxPerUnit;
                data.ItemSellingPrice = invTemp.SalesWithoutTaxPerUnit;
                //non Base Data
                if (_inventoryMode == Constants.PurchaseMode.Return)
                {
                    data.Qty = invTemp.PurchaseQty * -1;
                    data.Ref = "return";
                    data.Mode = Constants.PurchaseMode.Return;
                    // In Return mode the supplier fields are set only when SupplierX is present;
                    // otherwise they keep the InventoryDB defaults.
                    if (SupplierX != null)
                    {
                        data.Supplier = PelbeVanDb.MEs(SupplierX.Supplier);
                        data.SupplierId = SupplierX.SupplierId;
                    }
                    data.Notes = PelbeVanDb.MEs(invTemp.Notes ?? "");
                }
                else if (_inventoryMode == Constants.PurchaseMode.StockAdjustment)
                {
                    data.Qty = invTemp.PurchaseQty;
                    data.Ref = "Stock Adjustment";
                    data.Mode = Constants.PurchaseMode.StockAdjustment;
                    data.Supplier = "Stock Adjustment";
                    data.SupplierId = "";
                    // Notes fall back from the row's notes to the header's More text, then to the
                    // literal "Stock Adjustment". Whitespace-only text counts as missing.
                    data.Notes = !string.IsNullOrWhiteSpace(invTemp.Notes) ? PelbeVanDb.MEs(invTemp.Notes)
                    : !string.IsNullOrWhiteSpace(invMore.More) ? PelbeVanDb.MEs(invMore.More)
                        : "Stock Adjustment";
                }
                else if (_inventoryMode == Constants.PurchaseMode.InterBranchPurchase)
                {
                    data.Qty = invTemp.PurchaseQty;
                    data.Ref = "InterBranchPurchase";
                    data.Mode = Constants.PurchaseMode.InterBranchPurchase;
                    data.Supplier = PelbeVanDb.MEs(SupplierX.Supplier);
                    data.SupplierId = SupplierX.SupplierId;
                    data.Notes = PelbeVanDb.MEs(invTemp.Notes ?? "");
                }
                else  // Purchase mode
                {
                    data.Qty = invTemp.PurchaseQty;
                    data.Ref = "v2";
                    data.Mode = Constants.PurchaseMode.Purchase;
                    data.Supplier = PelbeVanDb.MEs(SupplierX.Supplier);
                    data.SupplierId = SupplierX.SupplierId;
                    data.Notes = PelbeVanDb.MEs(invTemp.Notes ?? "");
                }
                // Converted source bill: record the received quantity and status on each source row
                if (invMore.IsConvertBill && !string.IsNullOrEmpty(invMore.PrevInv) && !sourceBillUpdated)
                {
                    sourceBillUpdated = true;
                    string hookTable = !string.IsNullOrEmpty(invMore.PrevMode) ? invMore.PrevMode : "lpo";
                    string hookSql = $"SELECT uid, Qty, moredetails FROM `{hookTable}` WHERE InvNo = '{PelbeVanDb.MEs(invMore.PrevInv)}'";
                    await foreach (var (sourceUid, sourceOrderedQty, sourceMore) in
                        PelbeVanDb.MySQLStreamAsync(hookSql, r =>
                        {
                            var uid = r.GetString("uid");
                            // A null Qty reads as 0. Any non-negative running total then meets the
                            // ordered quantity, so that row is marked Converted.
                            var orderedQty = r.IsDBNull(r.GetOrdinal("Qty")) ? 0.0 : r.GetDouble("Qty");
                            // Missing or unparseable JSON falls back to a new more_details, so the
                            // running total starts from that object's default UpdatedQty.
                            var md = r.IsDBNull(r.GetOrdinal("moredetails"))
                                ? new more_details()
                                : ZendeRixHelper.TryDeserialize<more_details>(r.GetString("moredetails")) ?? new more_details();
                            return (uid, orderedQty, md);
                        }))
                    {
                        double previouslyConvertedQty = sourceMore.UpdatedQty;
                        double sourceOrderedQtyAbsolute = sourceOrderedQty;

                        // Takes PurchaseQty from the first Data row whose UIDSearch or uidx equals
                        // the source uid. Source rows with no match add 0.
                        double currentPurchaseQty = 0.0;
                        foreach (var invData in Data)
                        {
                            if (invData.UIDSearch == sourceUid || invData.Item?.uidx == sourceUid)
                            {
                                currentPurchaseQty = invData.PurchaseQty;
                                break;
                            }
                        }

                        sourceMore.ActualQty = sourceOrderedQtyAbsolute;
                        // Accumulates across conversions. Example: 10 ordered, 4 converted earlier
                        // and 5 now gives 9, so PartiallyConverted; 6 now gives 10 >= 10, so
                        // Converted.
                        sourceMore.UpdatedQty = previouslyConvertedQty + currentPurchaseQty;
                        sourceMore.Status = sourceMore.UpdatedQty >= sourceOrderedQtyAbsolute ? "Converted" : "PartiallyConverted";
                        var updatedMoreStr = Newtonsoft.Json.JsonConvert.SerializeObject(sourceMore, ZendeRixHelper.JsonSettings);
                        await PelbeVanDb.MySQLWorkAsync(
                            $" UPDATE `{hookTable}` SET moredetails = '{PelbeVanDb.MEs(updatedMoreStr)}' WHERE InvNo = '{PelbeVanDb.MEs(invMore.PrevInv)}' AND uid = '{PelbeVanDb.MEs(sourceUid ?? "")}'"
                        );
                    }
                }
                // Base data (common to all branches)
                data.TotalPrice = invTemp.PriceAfterDisc;
                data.BillNo = PelbeVanDb.MEs(invMore.BillNo);
                data.InvNo = invNo;
                data.InvId = invId;
                data.DDate = invMore.DDate;
                data.SDate = invMore.SDate;
                data.Date = invMore.PDate;
                data.Cess = invTemp.cess;
                data.Additional = 0;
                data.Discount = invTemp.DiscountPercent;
                data.ItemBuyingPricectn = invTemp.PurchaseWithoutTaxPerBundle;
                data.ItemSellingPricectn = invTemp.SalesWithoutTaxPerBundle;
                data.intersate = invMore.ShipmentX.Interstate ? "1" : "0";
                data.Tax = invTemp.PurchaseTax;
                data.account = "";
                // A null Mfg is stored as DateTime.MinValue and a null Exp as DateTime.MaxValue.
                // Formatted below, these become 0001-01-01 and 9999-12-31.
                data.mfg = invTemp.InvDataMore.Batch.Mfg ?? DateTime.MinValue;
                data.exp = invTemp.InvDataMore.Batch.Exp ?? DateTime.MaxValue;
                data.mrp = invTemp.MRP;
                data.itemDiscount = invTemp.DiscountAmt;
                data.free = invTemp.FreeQty;

                // Copies the sale tax, the tax-inclusive flag and the tax-inclusive unit price,
                // rounded to 6 decimals, into the row's InvDataMore. This must happen before
                // serializing so moredetails records them, and it also changes the row itself.
                invTemp.InvDataMore.SalesTax = invTemp.SalesTax;
                invTemp.InvDataMore.SalesTaxSaved = true;
                invTemp.InvDataMore.SaleIncTax = invTemp.SalesTaxInclPerUnit;
                invTemp.InvDataMore.SaleIncPrice = Math.Round(invTemp.SalesWithTaxPerUnit, 6);
                data.moredetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(invTemp.InvDataMore ?? new InvDataMore(), ZendeRixHelper.JsonSettings));

                // Date is written with its time of day, while DDate, SDate, mfg and exp are
                // written as date only. Mode is written by its enum name.
                var qv = $" ('{data.uid}', '{data.Date.ToString("yyyy-MM-dd HH:mm:ss")}', '{data.Itemname}', '{data.ItemBuyingPrice}', '{data.ItemSellingPrice}'," +
                    $"'{data.Supplier}', '{data.SupplierId}', '{data.Qty}', '{data.TotalPrice}', '{data.BillNo}', '{data.InvNo}', '{data.InvId}'," +
                    $"'{data.DDate.ToString("yyyy-MM-dd")}', '{data.SDate.ToString("yyyy-MM-dd")}', '{data.Cess}','{data.Additional}', '{data.Discount}'," +
                    $"'{data.ItemBuyingPricectn}', '{data.ItemSellingPricectn}', '{data.intersate}', '{data.Tax}', '{data.account}', " +
                    $"'{data.mfg.ToString("yyyy-MM-dd")}', '{data.exp.ToString("yyyy-MM-dd")}', '{data.mrp}', '{data.itemDiscount}', '{data.Ref}', " +
                    $"'{data.Notes}', '{data.free}', '{data.moredetails}', '{data.Mode.ToString()}') ";

                QueryValues.Add(qv);
            }

            // Joins the value tuples with commas after the VALUES keyword, so the whole save
            // inserts all rows in one statement.
            sql = sql + string.Join(", ", QueryValues) + "; ";
            if (QueryValues.Any())
            {
                sql += string.Join(" ", sqlItemUpdate);
            }
            return sql;
        }
        /// <summary>
        /// Builds one label record from the row's item, price, batch and stock details plus the
        /// caller's code, selling price, quantity and variant text. UniqId uses the "N" GUID
        /// format, which is 32 hex digits with no hyphens. SPCtn gets the same sp as SP. A null
        /// batch date becomes an empty string through the nullable ToString.
        /// </summary>
        public void AddBarcodeValuesInModel(InventoryData i, double Qty, string ID, string code, double sp, string vname, string vtype)
        {
            var custValueX = new BarcodeSingle();

            custValueX.UniqId = Guid.NewGuid().ToString("N");
            custValueX.id = ID;
            custValueX.UID = i.Item.uidx;
            custValueX.name = i.Item.Name;
            custValueX.NameAli = i.Item.NameAli;
            custValueX.MRP = i.MRP;
            custValueX.code = code;
            custValueX.SP = sp;
            custValueX.Tax = i.SalesTax;
            custValueX.OP = i.OnlineAmtPerUnit;
            custValueX.WP = i.WholeSaleAmtPerUnit;
            custValueX.SPCtn = sp;
            custValueX.size = i.Item.size;
            custValueX.Desc = i.Item.Description;
            custValueX.Nick = i.Item.moredetails.StockDetails.nick;
            custValueX.Color = i.Item.moredetails.StockDetails.Colour;
            custValueX.ArticleNo = i.Item.moredetails.StockDetails.ArticleNo;
            custValueX.BatchNo = i.InvDataMore.Batch.BatchNo ?? "";
            custValueX.BatchExp = i.InvDataMore.Batch.Exp.ToString() ?? "";
            custValueX.BatchMfg = i.InvDataMore.Batch.Mfg.ToString() ?? "";
            custValueX.Brnd = i.Item.Brand;
            custValueX.ExpireDate = i.Item.moredetails.Mfg.expdate1;
            custValueX.ManExpDate = i.Item.moredetails.Mfg.expdate1_Copy;
            custValueX.qtyin = i.Item.Quantityin;
            custValueX.Qty = Qty;
            custValueX.VariantName = vname;
            custValueX.VariantType = vtype;
            custValueX.BuyingPrice = i.Item.BuyingPrice;
            _barcodeList.Data?.Add(custValueX.ShallowCopy());
        }

        /// <summary>
        /// Expands each queued label into one copy per unit of Qty. Because the loop runs j from 1
        /// while j &lt;= Qty, 2.5 gives 2 copies and a negative quantity gives none. It then prints
        /// either through the PRN path or through a template file read from the print base folder,
        /// and finally clears the queue.
        /// </summary>
        public void PrintBarcode2Tse(string barcodeJsonFile)
        {
            try
            {
                var _barcodeListx = new BarcodeList();
                foreach (var i in _barcodeList.Data)
                {
                    if (i.Qty != 0)
                    {
                        for (var j = 1; j <= i.Qty; j++)
                        {
                            _barcodeListx.Data.Add(i.ShallowCopy());
                        }
                    }
                }
                if (_barcodeListx.Data.Count == 0)
                {
                    // Returning here leaves _barcodeList untouched, so the queued labels stay for
                    // a later call.
                    return;
                }
                if (_PelbevanSet.UsePrnForBarcode(barcodeJsonFile))
                {
                    PrnTemplateHelper.RunWithFormatProfile(barcodeJsonFile, () =>
                    {
                        PrintBulid2.GetService().PrnPrint(_barcodeListx);
                    });
                }
                else
                {
                    var PrintModelBase = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
                    // Ensure the base folder exists
                    if (!Directory.Exists(PrintModelBase))
                    {
                        Directory.CreateDirectory(PrintModelBase);
                    }

                    // The template name is resolved from barcodeJsonFile and read from the base
                    // folder. Printing through the document path happens only when PrintMethod is
                    // "document".
                    var barcodePrintTemplateFileName = _PelbevanSet.ResolveBarcodePrintTemplateFileName(barcodeJsonFile, 1);
                    var data2 = File.ReadAllText(Path.Combine(PrintModelBase, barcodePrintTemplateFileName));

                    if (_PelbevanSet.PrintMethod == "document")
                    {
                        PrintBulid.PrintBarcodeDocAll(data2, _PelbevanSet.BarcodePrinter, _barcodeListx.Data.ToDataTablex1(), false);
                    }
                }
                // The queue is cleared only after a print attempt. If an exception is thrown, the
                // catch block skips this line and the labels stay queued.
                _barcodeList.Data.Clear();

                _barcodeListx.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "barcode");
            }
        }
        /// <summary>
        /// Copies PayX.ccc into the header and calls Orderx.MoveFiles with the inventory id before
        /// serializing, so the stored JSON reflects both steps. The mode text is "PurchaseReturn"
        /// or "purchase", and the DELETE and INSERT both use it. For returns, SupTyp becomes B2C
        /// when the supplier is absent or has no GST, and B2B otherwise.
        /// </summary>
        public string GenerateMoreDetailsSql(string inventoryID, bool _return = false)
        {
            invMore.ccc = invMore.PayX.ccc;
            invMore.Orderx.MoveFiles(inventoryID);

            string pelbevanMode = "";

            if (_return)
            {
                pelbevanMode = "PurchaseReturn";
                invMore.ShipmentX.SupTyp = string.IsNullOrEmpty(SupplierX?.GST) ? "B2C" : "B2B";
            }
            else
            {
                pelbevanMode = "purchase";
            }

            var morex = PelbeVanDb.MEs(JsonConvert.SerializeObject(invMore ?? new InvetoryMore(), ZendeRixHelper.JsonSettings));


            return "DELETE FROM `moredetails` WHERE `RefNo` = '" + inventoryID + "' AND `Table` ='inventory' AND `mode`='" + pelbevanMode + "'; " +
                        "INSERT INTO `moredetails` ( `MoreDetails`, `RefNo`, `Table`, `mode`) VALUES ( '" + morex + "', '" + inventoryID + "','inventory', '" + pelbevanMode + "'); ";
        }
        /// <summary>
        /// Follows the same steps as GenerateMoreDetailsSql but stores the header under the fixed
        /// mode 'StockAdjustment' and does not set SupTyp.
        /// </summary>
        public string GenerateStockAdjustmentMoreDetailsSql(string inventoryID)
        {
            invMore.ccc = invMore.PayX.ccc;
            invMore.Orderx.MoveFiles(inventoryID);

            var morex = PelbeVanDb.MEs(JsonConvert.SerializeObject(invMore ?? new InvetoryMore(), ZendeRixHelper.JsonSettings));

            return "DELETE FROM `moredetails` WHERE `RefNo` = '" + inventoryID + "' AND `Table` ='inventory' AND `mode`='StockAdjustment'; " +
                        "INSERT INTO `moredetails` ( `MoreDetails`, `RefNo`, `Table`, `mode`) VALUES ( '" + morex + "', '" + inventoryID + "','inventory', 'StockAdjustment'); ";
        }

        /// <summary>
        /// Adds a wallet payment leg that uses the payee as both the debit and the credit account.
        /// The leg is skipped when the amount is exactly zero or there is no payee. Negative
        /// amounts are still added.
        /// </summary>
        private void AddSupplierWalletPaymentLeg(List<InvPayLoop> accPayments, double amount, string particular, string pelbevanRef)
        {
            if (amount == 0 || string.IsNullOrWhiteSpace(invMore.PayX.Payee))
            {
                return;
            }

            accPayments.Add(new InvPayLoop()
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
}
