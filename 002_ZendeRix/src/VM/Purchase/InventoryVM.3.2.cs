/*
 * Builds and reads the Excel workbooks for bulk purchase entry, and handles the purchase grid's
 * row, supplier and quantity commands. The template download builds a visible "Purchase" sheet and
 * a hidden "_ItemLookup" sheet off the UI thread. Purchase columns fill themselves by VLOOKUP on
 * the typed item name. It then saves through a temp file, with a timestamped fallback. Import
 * reads the first worksheet from a shared-access memory copy and matches headers through aliases.
 * Each row is autofilled from the item database, overlaid with the Excel values, recalculated, and
 * finally passed in order to AddData. Grid commands act on Data only while _gridView is set, and
 * each mutation ends with OnDataChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using global::ClosedXML.Excel;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.BranchModel;
using ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.SupplierModel;
using static System.Net.Mime.MediaTypeNames;
using static ZendeRix.Models.BillDataModel.BillInfo;
using static ZendeRix.Models.InvetoryModel.inventoryMoreModel;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        private void ApplyImportLocationToRow(InventoryData d, string locationName)
        {
            // A blank cell leaves the row's existing location untouched, so autofilled locations
            // survive an empty Location column.
            if (string.IsNullOrWhiteSpace(locationName))
                return;

            locationName = locationName.Trim();
            // The trimmed text is stored first, so a name that matches no known location is still
            // kept, just without a LocationId.
            d.InvDataMore.Location = locationName;

            var existing = locations?.FirstOrDefault(l => string.Equals(l.Location, locationName, StringComparison.OrdinalIgnoreCase));
            // The shared list is searched only when this view model's own locations have no match,
            // and deleted entries there are ignored. For example, "main stock " is trimmed and
            // matches "Main Stock", so the stored casing and its LocId replace the typed text.
            existing ??= ItemsModel._locationList.locations?.FirstOrDefault(l => !l.IsDelete && string.Equals(l.Location, locationName, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                d.InvDataMore.Location = existing.Location;
                d.InvDataMore.LocationId = existing.LocId;
            }
        }

        private static string NormalizeImportUnit(string value)
        {
            // Blank, "no", "nos" and "n" (any casing) all map to "NOS". Any other value is
            // returned trimmed but otherwise unchanged, so "kg " becomes "kg".
            if (string.IsNullOrWhiteSpace(value))
                return "NOS";

            string v = value.Trim();
            if (string.Equals(v, "no", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "nos", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(v, "n", StringComparison.OrdinalIgnoreCase))
                return "NOS";

            return v;
        }

        private static int FindHeaderColumn(Dictionary<string, int> headerMap, string canonicalHeader)
        {
            // A canonical header without an alias entry is matched only by its own name.
            if (!PurchaseExcelHeaderAliases.TryGetValue(canonicalHeader, out var aliases))
                aliases = new[] { canonicalHeader };

            // Aliases are tried in order and the first one present in the header row wins. The
            // headerMap built during import ignores case.
            foreach (var alias in aliases)
            {
                if (headerMap.TryGetValue(alias, out var colIndex))
                    return colIndex;
            }
            // -1 means the column is absent. Real Excel column numbers start at 1, so callers test
            // for a value greater than 0.
            return -1;
        }

        private async Task OnDownloadPurchaseTemplateClicked(object obj)
        {
            // A null Miscelle compares as not equal to false, so export is allowed when no limits
            // are loaded.
            if (PelbevanPref._accessLimit.Miscelle?.ExportPower == false)
            {
                MessageBox2.GetService().Alert("Access Limited.", "", Constants.MessageType.Notification);
                return;
            }

            try
            {
                var path = await PelbeVanHelper2.GetService().OpenSaveFileDialog(
                    "Excel 2007 and later|*.xlsx",
                    "Purchase_Import_Template.xlsx");

                if (String.IsNullOrWhiteSpace(path))
                    return;

                // The template is built from the static item list, so it is loaded first if it is
                // null or empty.
                if (ItemsModel._itemList?.ItemList == null || !ItemsModel._itemList.ItemList.Any())
                {
                    await PelbeVanItemHelper.LoadItems();
                }

                // Workbook building and saving run on a worker thread, and the workbook is
                // disposed before the result returns to the UI.
                var savedPath = await Task.Run(() =>
                {
                    var masters = GetPurchaseTemplateMasterItems();
                    using var wb = BuildBlankPurchaseTemplateWithHiddenItemLookup(masters);
                    return SavePurchaseWorkbookToPath(wb, path);
                });
                // A different path means the save fell back to a timestamped copy because the
                // chosen file was locked.
                var savedToChosen = savedPath == path
                                       || Path.GetFullPath(savedPath).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
                var message = savedToChosen
                    ? "Excel template downloaded successfully.\n" +
                      "1) Click Item Name and press Alt+↓ (or the dropdown arrow).\n" +
                      "2) Type to jump (e.g. tod), select the item — price/tax/unit/etc. autofill.\n" +
                      "3) Enter Qty, then Import."
                    : "File is open in another program.\nSaved as:\n" + savedPath;
                MessageBox2.GetService().ShowS(message, "Download template");
            }
            catch (IOException)
            {
                // Also reached when the timestamped fallback name already exists, because that
                // copy refuses to overwrite.
                MessageBox2.GetService().ShowE("Cannot save the template because the file is open in Excel or another program.\nClose the file and try again.");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        private static List<ItemsMain> GetPurchaseTemplateMasterItems()
        {
            // Only enabled, named base items with porc 0 are kept, and child, variant and service
            // items are dropped. The result is sorted by name ignoring case. A null list gives an
            // empty list rather than null.
            return ItemsModel._itemList?.ItemList?
                       .Where(x => x != null
                                && !x.IsDisable
                                && !string.IsNullOrWhiteSpace(x.Name)
                                // Skip variants/sub-items — keep only real base items
                                && x.porc == 0
                                && (x.moredetails == null
                                    || (!x.moredetails.isChild && !x.moredetails.isVariant && !x.moredetails.isService)))
                       .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                       .ToList()
                   ?? new List<ItemsMain>();
        }

        private XLWorkbook BuildBlankPurchaseTemplateWithHiddenItemLookup(List<ItemsMain> masters = null)
        {
            var wb = new XLWorkbook();

            var ws = wb.Worksheets.Add("Purchase");
            var lookup = wb.Worksheets.Add("_ItemLookup");

            // --- Hidden lookup sheet: one row per item (metadata only) ---
            var lookupHeaders = new[]
            {
                "Item Name", "Purchase price", "Purchase tax %", "Unit",
                "Is sale", "Selling price", "Sales tax %", "Online price", "MRP", "Location"
            };

            for (var c = 0; c < lookupHeaders.Length; c++)
            {
                var hc = lookup.Cell(1, c + 1);
                hc.SetValue(lookupHeaders[c]);
                hc.Style.Font.Bold = true;
            }

            masters ??= GetPurchaseTemplateMasterItems();

            // Falls back to 2 decimals when no currency is set, and clamps negative settings to 0
            // because Math.Round rejects negative digit counts.
            var decimalDigits = Math.Max(0, PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2);
            var purchaseIncl = InvSet.PurchaseIncl;
            var saleIncl = InvSet.SaleIncl;
            var lookupRow = 2;
            foreach (var x in masters)
            {
                // Either the global "prices include tax" setting or the item's own flag selects
                // the with-tax price. For example, a BuyingPrice of 100 with a BuyingPriceWtax of
                // 105 writes 105 when either flag is true.
                var inclPurchase = purchaseIncl || x.BPInclTax;
                var inclSale = saleIncl || x.SPInclTax;
                var purchasePrice = inclPurchase
                    ? Math.Round(x.BuyingPriceWtax, decimalDigits)
                    : Math.Round(x.BuyingPrice, decimalDigits);
                // The item's separate purchase tax is used only when PurchaseTaxDiff is true.
                // Otherwise the sales VAT doubles as purchase tax.
                var purchaseTax = x.moredetails?.PurchaseTaxDiff == true ? x.moredetails.PurchaseTax : x.VAT;
                var sellingPrice = inclSale
                    ? Math.Round(x.SellingPriceWtax, decimalDigits)
                    : Math.Round(x.SellingPrice, decimalDigits);
                var onlinePrice = Math.Round(x.SellingPrice1, decimalDigits);
                var unit = string.IsNullOrWhiteSpace(x.Quantityin) ? "NOS" : x.Quantityin.Trim();

                lookup.Cell(lookupRow, 1).SetValue(x.Name ?? string.Empty);
                // Prices and taxes that are zero or negative are not written, which leaves those
                // lookup cells empty.
                if (purchasePrice > 0) lookup.Cell(lookupRow, 2).SetValue(purchasePrice);
                if (purchaseTax > 0) lookup.Cell(lookupRow, 3).SetValue(purchaseTax);
                lookup.Cell(lookupRow, 4).SetValue(unit);
                lookup.Cell(lookupRow, 5).SetValue(x.AllowSales);
                if (sellingPrice > 0) lookup.Cell(lookupRow, 6).SetValue(sellingPrice);
                if (x.VAT > 0) lookup.Cell(lookupRow, 7).SetValue(x.VAT);
                if (onlinePrice > 0) lookup.Cell(lookupRow, 8).SetValue(onlinePrice);
                if (x.MRP > 0) lookup.Cell(lookupRow, 9).SetValue(Math.Round(x.MRP, decimalDigits));
                // Every lookup row offers "Main Stock" as its location, whatever the item's stock
                // location is.
                lookup.Cell(lookupRow, 10).SetValue("Main Stock");
                lookupRow++;
            }

            // With no items, lookupRow stays 2, so the ranges still cover A2 and remain valid.
            // With 3 items in rows 2 to 4, lookupRow ends at 5 and the last row is 4.
            var lastLookupRow = Math.Max(2, lookupRow - 1);
            var usedNamed = false;
            try
            {
                // When adding the names fails, usedNamed stays false and the formulas and dropdown
                // fall back to the direct sheet range.
                wb.DefinedNames.Add("ItemNames", lookup.Range(2, 1, lastLookupRow, 1));
                wb.DefinedNames.Add("ItemLookup", lookup.Range(2, 1, lastLookupRow, 10));
                usedNamed = true;
            }
            catch
            {
                // Ignore defined-name edge cases; direct range is the fallback.
            }

            // Formulas: Item Name (col 1) is empty for the user.
            // Other columns look up metadata from _ItemLookup using exact Item Name.
            // IFERROR keeps non-matching cells blank.
            var lookupSource = usedNamed
                ? "ItemLookup"
                : $"'{lookup.Name}'!$A$2:$J${lastLookupRow}";

            // --- Purchase sheet headers ---
            for (var i = 0; i < PurchaseExcelBaseHeaders.Length; i++)
            {
                // Headers come from PurchaseExcelBaseHeaders, and import later matches columns by
                // this same list, so the template and the importer stay aligned.
                var h = ws.Cell(1, i + 1);
                h.SetValue(PurchaseExcelBaseHeaders[i]);
                h.Style.Font.Bold = true;
                h.Style.Fill.BackgroundColor = XLColor.LightGray;
            }

            // Column A, the only required input, is highlighted in yellow.
            ws.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.LightYellow;

            // Lookup offsets relative to _ItemLookup: A=Name, B=Purchase, C=Tax, D=Unit, E=IsSale, F=SP, G=SaleTax, H=Online, I=MRP, J=Location
            var offsets = new[] { 0, 0, 2, 3, 4, 0, 5, 6, 7, 8, 9, 10 };

            // 500 input rows (2 to 501) get formulas, the same range that the dropdown validation
            // covers.
            for (var row = 2; row <= 501; row++)
            {
                for (var col = 1; col <= PurchaseExcelBaseHeaders.Length; col++)
                {
                    // Each offset is the 1-based VLOOKUP column index into the lookup table, and 0
                    // marks a column left for typing. For column 3 in row 5 this writes
                    // =IF($A5="","",IFERROR(VLOOKUP($A5,ItemLookup,2,FALSE),"")), which pulls the
                    // purchase price.
                    var offset = offsets[col - 1];
                    if (offset == 0) continue; // plain input

                    ws.Cell(row, col).FormulaA1 =
                        $"=IF($A{row}=\"\",\"\"," +
                        $"IFERROR(VLOOKUP($A{row},{lookupSource},{offset},FALSE),\"\"))";
                }
            }

            // VLOOKUP uses Item Name (column 1) on the Purchase sheet.
            if (masters.Count > 0)
            {
                try
                {
                    // The dropdown is added only when items exist, and error alerts are off so
                    // names not in the list can still be typed.
                    var dv = ws.Range("A2:A501").CreateDataValidation();
                    dv.IgnoreBlanks = true;
                    dv.InCellDropdown = true;
                    dv.ShowErrorMessage = false;

                    if (usedNamed) dv.List("=ItemNames", true);
                    else dv.List(lookup.Range(2, 1, lastLookupRow, 1), true);
                }
                catch
                {
                    // ignore validation edge cases
                }
            }

            lookup.Columns().AdjustToContents();
            ws.Columns().AdjustToContents();
            // Keeps the item name column at least 28 wide even if the auto-fit result is narrower.
            ws.Column(1).Width = Math.Max(ws.Column(1).Width, 28);
            lookup.Visibility = XLWorksheetVisibility.Hidden;
            // Putting the Purchase sheet first makes it the sheet that opens, and import reads
            // worksheet 1.
            ws.Position = 1;
            return wb;
        }

        /// <summary>Saves to <paramref name="path"/>; on lock, falls back to a timestamped file in the same folder.</summary>
        private static string SavePurchaseWorkbookToPath(XLWorkbook wb, string path)
        {
            // The folder only matters for directory creation and the fallback file. A path without
            // a directory falls back to My Documents.
            var folder = Path.GetDirectoryName(path);
            if (String.IsNullOrWhiteSpace(folder))
                folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            Directory.CreateDirectory(folder);
            // The workbook is written to a unique temp file first, so a locked target never
            // receives a partial save.
            var temp = Path.Combine(Path.GetTempPath(), $"Purchase_Import_Template_{Guid.NewGuid():N}.xlsx");

            try
            {
                wb.SaveAs(temp);
                try
                {
                    // Overwriting the chosen file fails with IOException when another program has
                    // it open.
                    File.Copy(temp, path, overwrite: true);
                    return path;
                }
                catch (IOException)
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    var ext = Path.GetExtension(path);
                    if (String.IsNullOrWhiteSpace(ext)) ext = ".xlsx";
                    // The fallback follows the pattern name_yyyyMMdd_HHmmss plus the original
                    // extension, or .xlsx when the path has none.
                    var fallback = Path.Combine(folder, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
                    File.Copy(temp, fallback, overwrite: false);
                    return fallback;
                }
            }
            finally
            {
                // The temp file is removed whether the copy succeeded or threw. Cleanup errors are
                // swallowed so they cannot mask the real result.
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch
                {
                    // ignore cleanup errors
                }
            }
        }

        private async Task OnImportPurchaseClicked(object obj)
        {
            try
            {
                var diag = await PelbeVanHelper2.GetService()
                    .OpenOpenFileDialog("Excel 2007 and later|*.xlsx|Excel Macro-Enabled|*.xlsm");

                // Item1 carries the chosen path, and a blank value means the dialog was cancelled.
                var path = diag.Item1;
                if (String.IsNullOrWhiteSpace(path))
                    return;

                var importedRows = await ParsePurchaseImportRowsAsync(path);
                if (importedRows.Count == 0)
                {
                    MessageBox2.GetService().ShowN("No valid rows found in the Excel file.");
                    return;
                }

                foreach (var row in importedRows)
                {
                    // Rows are added one at a time in sheet order, each awaited before the next.
                    // The grid totals are refreshed once afterwards rather than per row.
                    await AddData(row);
                }
                OnDataChanged();

                MessageBox2.GetService().ShowS($"Added {importedRows.Count} item(s) to purchase cart.", "Import Excel");
            }
            catch (IOException)
            {
                MessageBox2.GetService().ShowE("Cannot read the Excel file because it is open in Excel or another program.\nClose the file and try again.");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        /// <summary>Excel locks open files; read via stream with shared access (off UI thread).</summary>
        private static XLWorkbook OpenPurchaseExcelForImport(string path)
        {
            // Sharing ReadWrite and Delete lets the file open even while Excel holds it. The bytes
            // are copied to memory, so the file handle closes as soon as this method returns.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var ms = new MemoryStream();
            fs.CopyTo(ms);
            ms.Position = 0;
            return new XLWorkbook(ms);
        }

        private async Task<List<InventoryData>> ParsePurchaseImportRowsAsync(string path)
        {
            var parsed = await Task.Run(() =>
            {
                var output = new List<(string ItemName, Dictionary<string, string> Values)>();
                using var wb = OpenPurchaseExcelForImport(path);
                // Only the first worksheet is read, which is the "Purchase" sheet in a generated
                // template.
                var ws = wb.Worksheet(1);

                var firstRowUsed = ws.FirstRowUsed();
                if (firstRowUsed == null)
                    return output;

                // The header row is the first used row. Two headers with the same trimmed text,
                // ignoring case, make ToDictionary throw, and the caller shows that error message.
                var headerMap = firstRowUsed.CellsUsed().ToDictionary(
                    c => c.GetString().Trim(),
                    c => c.Address.ColumnNumber,
                    StringComparer.OrdinalIgnoreCase);

                var itemHeaderCol = FindHeaderColumn(headerMap, "Item Name");
                int itemLookupCol = headerMap.TryGetValue("Type to search", out var cIdx) ? cIdx : -1;
                // A sheet with neither an item name column nor a "Type to search" column yields no
                // rows.
                if (itemHeaderCol < 0 && itemLookupCol < 0)
                    return output;

                var lastRow = ws.LastRowUsed()?.RowNumber() ?? firstRowUsed.RowNumber();
                for (var excelRow = firstRowUsed.RowNumber() + 1; excelRow <= lastRow; excelRow++)
                {
                    var row = ws.Row(excelRow);
                    if (row.IsEmpty())
                        continue;

                    var itemName = itemHeaderCol > 0 ? ReadExcelCellText(row.Cell(itemHeaderCol)) : string.Empty;
                    // An item name that is blank or starts with '=' is replaced by the "Type to
                    // search" value, when that value is usable.
                    if (String.IsNullOrWhiteSpace(itemName) || itemName.StartsWith('='))
                    {
                        var lookupVal = itemLookupCol > 0 ? ReadExcelCellText(row.Cell(itemLookupCol)) : string.Empty;
                        if (!String.IsNullOrWhiteSpace(lookupVal) && !lookupVal.StartsWith('='))
                            itemName = lookupVal;
                    }

                    // Rows with no usable item name are skipped silently.
                    if (String.IsNullOrWhiteSpace(itemName) || itemName.StartsWith('='))
                        continue;

                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var header in PurchaseExcelBaseHeaders)
                    {
                        var col = FindHeaderColumn(headerMap, header);
                        // Every base header gets an entry, and an empty string stands in for a
                        // missing column, so later lookups never need a presence check.
                        values[header] = col > 0 ? ReadExcelCellText(row.Cell(col)) : string.Empty;
                    }
                    // Item name is read from the dedicated lookup column even when "Item Name" holds a formula.
                    values["Item Name"] = itemName;

                    if (String.IsNullOrWhiteSpace(values.GetValueOrDefault("Selling price", string.Empty)))
                    {
                        var spCol = FindHeaderColumn(headerMap, "Selling price");
                        if (spCol > 0)
                            values["Selling price"] = ReadExcelCellText(row.Cell(spCol));
                    }

                    output.Add((itemName, values));
                }
                return output;
            });

            // Autofill needs the item list, so it is loaded here if empty, after the worker thread
            // finishes.
            if (ItemsModel._itemList?.ItemList == null || !ItemsModel._itemList.ItemList.Any())
            {
                await PelbeVanItemHelper.LoadItems();
            }

            // Every row's Location text is passed in before any row is built, ahead of any per-row
            // location matching.
            await EnsureLocationsFromImportAsync(parsed.Select(p => p.Values.GetValueOrDefault("Location", string.Empty)));

            var importedRows = new List<InventoryData>();
            foreach (var (itemName, values) in parsed)
            {
                var invRow = new InventoryData
                {
                    DataChangedCallback = OnDataChanged,
                };

                // Default flags come from the inventory settings, before the database autofill and
                // the Excel values can override them.
                invRow.AllowSearch = false;
                invRow.InvDataMore.IsSale = InvSet.IsSale;
                invRow.SalesTaxInclPerUnit = InvSet.SaleIncl;
                invRow.OWTaxInclPerUnit = InvSet.Wholesalepricewtax;
                invRow.PurchaseTaxIncl = InvSet.PurchaseIncl;
                await AutofillImportRowFromDatabaseAsync(invRow, itemName);

                // Apply Excel cell values first (token lookup can mis-resolve similar names).
                foreach (var header in PurchaseExcelBaseHeaders)
                {
                    // These four headers are held back so that they run after the other cells, in
                    // a fixed order.
                    if (header == "Is sale" || header == "Selling price" || header == "Sales tax %" || header == "Location")
                        continue; // applied separately below
                    ApplyPurchaseExcelCellValue(invRow, header, values.GetValueOrDefault(header, string.Empty), gridCallback: false);
                }

                // Location is always applied from Excel.
                ApplyImportLocationToRow(invRow, values.GetValueOrDefault("Location", string.Empty));

                ApplyPurchaseExcelCellValue(invRow, "Is sale", values.GetValueOrDefault("Is sale", string.Empty), gridCallback: false);
                ApplyPurchaseExcelCellValue(invRow, "Sales tax %", values.GetValueOrDefault("Sales tax %", string.Empty), gridCallback: false);
                ApplyPurchaseExcelCellValue(invRow, "Selling price", values.GetValueOrDefault("Selling price", string.Empty), gridCallback: false);

                // Quantity falls back to 1 and the unit to "NOS" when neither Excel nor the
                // database supplied them.
                if (invRow.PurchaseQty <= 0)
                    invRow.PurchaseQty = 1;
                if (String.IsNullOrWhiteSpace(invRow.MainUoMString))
                    invRow.MainUoMString = "NOS";

                // Tax, selling price and Is sale are assigned directly only when their cells
                // parse.
                if (TryParseDouble(values.GetValueOrDefault("Sales tax %", string.Empty), out var salesTax))
                {
                    invRow.InvDataMore.SalesTax = salesTax;
                    invRow.InvDataMore.SalesTaxSaved = true;
                    invRow.SalesTax = salesTax;
                }
                if (TryParseDouble(values.GetValueOrDefault("Selling price", string.Empty), out var sellingPrice))
                {
                    invRow.SaleAmtPerUnit = sellingPrice;
                }

                if (TryParseBool(values.GetValueOrDefault("Is sale", string.Empty), out var isSale))
                {
                    invRow.InvDataMore.IsSale = isSale;
                    // Item.isSale stores the flag as the text "1" or "0".
                    if (invRow.Item != null)
                        invRow.Item.isSale = isSale ? "1" : "0";
                }

                // Calculations are enabled only now, so the Excel values assigned above are not
                // recalculated piecemeal.
                invRow.AllowCalcs = true;
                invRow.OnPurchaseChanged();

                // Re-apply after recalc so the Excel selling price / tax win.
                if (TryParseDouble(values.GetValueOrDefault("Selling price", string.Empty), out sellingPrice))
                    invRow.SaleAmtPerUnit = sellingPrice;
                if (TryParseDouble(values.GetValueOrDefault("Sales tax %", string.Empty), out salesTax))
                {
                    invRow.InvDataMore.SalesTax = salesTax;
                    invRow.InvDataMore.SalesTaxSaved = true;
                    invRow.SalesTax = salesTax;
                }

                // Marking rows selected keeps RemoveBlankEntries from dropping imported rows.
                invRow.IsItemSelected = true;
                importedRows.Add(invRow);
            }

            return importedRows;
        }

        private void DeleteAttachmentClick(AttachmentFiles obj)
        {
            invMore.Orderx.RemoveFiles(obj);
        }

        private void AddExtraDiscCLick(InventoryData data)
        {
            // A null row does nothing.
            data?.InvDataMore.AddExtraDisc(new AdditionalDiscountSingle());
        }

        private void SupClearClick(object obj)
        {
            OnSupplierCleared();
            SearchSupplier = "";
        }

        private void SupEditClick(object obj)
        {
            if (SupplierX == null) return;
            if (!SupplierX.CanEdit) return;
            // Runs synchronously, so the supplier copy below is taken after the call returns.
            PelbeVanMainHelper2.GetService().addsuppiler(SupplierX.SupplierId);

            SupplierX = _supplierModel.ShallowCopy();
            OnPropertyChanged(nameof(SupplierX));
        }

        private async Task AddSupClick(object obj)
        {
            PelbeVanMainHelper2.GetService().addsuppiler();
            // The supplier list is updated and reloaded before the copy is taken.
            await SupplierModel._SupplierList.LastUpdated();
            await SupplierModel._SupplierList.LoadSupplier();

            SupplierX = _supplierModel.ShallowCopy();
            OnPropertyChanged(nameof(SupplierX));
        }

        private void OnDeleteLastRowClicked(object obj)
        {
            // Row deletion, reordering and adding work only in grid view.
            if (!_gridView) return;

            if (!Data.Any()) return;
            Data.Remove(Data.Last());
            OnDataChanged();
        }

        private void OnGridMoveUp(object obj)
        {
            if (!_gridView || Data == null)
                return;
            if (obj is not InventoryData row)
                return;

            int idx = Data.IndexOf(row);
            // An index of 0 (the first row) or -1 (a row not in Data) leaves the order unchanged.
            if (idx <= 0)
                return;

            Data.RemoveAt(idx);
            Data.Insert(idx - 1, row);
            OnDataChanged();
        }

        private void OnGridMoveDown(object obj)
        {
            if (!_gridView || Data == null)
                return;
            if (obj is not InventoryData row)
                return;

            int idx = Data.IndexOf(row);
            // Nothing happens when the row is missing or already last. With 3 rows, the row at
            // index 1 is removed and reinserted at index 2.
            if (idx < 0 || idx >= Data.Count - 1)
                return;

            Data.RemoveAt(idx);
            Data.Insert(idx + 1, row);
            OnDataChanged();
        }

        private void OnAddNewRowClicked(object obj)
        {
            if (!_gridView) return;
            // A new row takes its sale, sales-tax and wholesale-tax defaults from the inventory
            // settings, as imported rows do.
            var newRow = new InventoryData();
            newRow.DataChangedCallback = OnDataChanged;
            newRow.InvDataMore.IsSale = InvSet.IsSale;
            newRow.SalesTaxInclPerUnit = InvSet.SaleIncl;
            newRow.OWTaxInclPerUnit = InvSet.Wholesalepricewtax;

            Data.Add(newRow);
            SelectedPurchaseRow = newRow;
            // The flag and callback together ask the view to focus the barcode box for the new
            // row.
            RequestFocusBarcodeForNewRow = true;
            FocusBarcodeFocus?.Invoke();
            OnDataChanged();
        }

        /// <summary>
        /// Re-apply the saved purchase layout after navigating back to Purchase.
        /// </summary>
        public void RestorePurchaseListView()
        {
            // Tab 1 is the grid. Any other saved tab restores list mode and prunes empty rows.
            _gridView = _returnPurchaseTab == 1;
            if (!_gridView)
                RemoveBlankEntries();
            SelectedPurchaseTab = _returnPurchaseTab;
        }

        /// <summary>
        /// First click switches to the grid view; second click returns to the list view.
        /// </summary>
        private void OnShowGridViewClicked(object obj)
        {
            // From any tab beyond the grid, the click always returns to the list tab instead of
            // toggling.
            if (SelectedPurchaseTab > 1)
            {
                _gridView = false;
                RemoveBlankEntries();
                SelectedPurchaseTab = 0;
                return;
            }

            if (_gridView)
            {
                _gridView = false;
                RemoveBlankEntries();
                SelectedPurchaseTab = 0;
            }
            else
            {
                _gridView = true;
                SelectedPurchaseTab = 1;
            }
        }

        private void RemoveBlankEntries()
        {
            if (Data == null || Data.Count == 0)
                return;

            // The matches are copied with ToList so Data can be modified while iterating. Only
            // unselected rows with no item uid and no item name are removed.
            foreach (var row in Data.Where(x => !x.IsItemSelected && string.IsNullOrEmpty(x.Item?.uidx) && string.IsNullOrEmpty(x.Item?.Name)).ToList())
                Data.Remove(row);
        }

        public void MultiCodeKeyDown(PurchaseVariants SelectedVariant)
        {
            if (SelectedVariant == null) return;

            // AddCodeList returning false means no code was entered, so the user is prompted.
            if (!SelectedVariant.AddCodeList())
            {
                MessageBox2.GetService().ShowN("Please enter multi code");
                return;
            }
        }

        private void ChangeAllQty(object sender)
        {
            if (!Data.Any()) return;
            // All rows flip to the opposite of the first row's state, so mixed states end up the
            // same. For example, if the first row is true, every row becomes false.
            var _status = Data.First().BtnQty;
            // All is used as a loop, and returning true makes it visit every row.
            Data.All(x =>
            {
                x.BtnQty = !_status;
                return true;
            });
        }

        private void btnQtyPlus_Click(InventoryData sender)
        {
            // Prediction and calculations are switched on only around this edit, then switched off
            // again.
            sender.AllowPredictPurchaseAmount = true;
            sender.AllowCalcs = true;

            // A positive quantity goes up by 1, for example 2.5 becomes 3.5. Zero or negative
            // becomes 1.
            if (sender.PurchaseQty > 0)
                sender.PurchaseQty += 1;

            if (sender.PurchaseQty <= 0)
                sender.PurchaseQty = 1;

            sender.AllowPredictPurchaseAmount = false;
            sender.AllowCalcs = false;

            OnDataChanged();
        }

        private void txtQty_PreviewKeyUp(InventoryData sender)
        {
            sender.AllowPredictPurchaseAmount = true;
            sender.AllowCalcs = true;

            // Recomputes the purchase amount from the typed quantity, using the same on-off flag
            // bracket as the plus button.
            sender?.PredictPurchaseAmount();

            sender.AllowPredictPurchaseAmount = false;
            sender.AllowCalcs = false;

            OnDataChanged();
        }
    }
}
