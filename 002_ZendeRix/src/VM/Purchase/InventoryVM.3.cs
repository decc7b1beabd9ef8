using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Constants;
using ZendeRix.Models.Customers;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.SupplierModel;
using ZendeRix.Models.SupplierModel.Commands;
using ZendeRix.Models.Wastage;
using System.Data;
using System.IO;
using System.Windows.Input;
using System.Windows.Threading;
using static ZendeRix.Models.GetDataModel.Supplier;
using PaymentType = ZendeRix.Constants.PaymentType;
using Path = System.IO.Path;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        private static string SavePurchaseWorkbookToPath(ClosedXML.Excel.XLWorkbook wb, string path)
        {
            var dir = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(dir))
                dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            Directory.CreateDirectory(dir);

            // The workbook is written to a uniquely named temp file first. A failed save then
            // never leaves a half-written file at the target path.
            var tempPath = Path.Combine(Path.GetTempPath(), $"Purchase_Import_Template_{Guid.NewGuid():N}.xlsx");
            try
            {
                wb.SaveAs(tempPath);
                try
                {
                    File.Copy(tempPath, path, overwrite: true);
                    return path;
                }
                catch (IOException)
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    var ext = Path.GetExtension(path);
                    if (string.IsNullOrWhiteSpace(ext))
                        ext = ".xlsx";
                    var alt = Path.Combine(dir, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
                    File.Copy(tempPath, alt, overwrite: false);
                    return alt;
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    // ignore temp cleanup
                }
            }
        }

        private async Task OnImportPurchaseClicked(object obj)
        {
            try
            {
                var file = (await
                    PelbeVanHelper2.GetService()
                        .OpenOpenFileDialog(
                            "Excel 2007 and later|*.xlsx|Excel Macro-Enabled|*.xlsm|Excel older Version|*.xls|CSV|*.csv")).Item1;
                if (string.IsNullOrWhiteSpace(file))
                    return;

                var importedRows = await ParsePurchaseImportRowsAsync(file);
                if (importedRows.Count == 0)
                {
                    MessageBox2.GetService().ShowN("No valid rows found in the Excel file.");
                    return;
                }

                // Rows are added one at a time, and totals are refreshed once afterwards.
                foreach (var imported in importedRows)
                    await AddData(imported);

                OnDataChanged();
                MessageBox2.GetService().ShowS($"Added {importedRows.Count} item(s) to purchase cart.", "Import Excel");
            }
            catch (IOException)
            {
                // An IOException here is most often the file being locked by another program.
                MessageBox2.GetService().ShowE("Cannot read the Excel file because it is open in Excel or another program.\nClose the file and try again.");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        /// <summary>
        /// FileShare.ReadWrite | Delete lets the file be read while another program holds it open
        /// for writing. The bytes are copied to memory, so the file handle is released before
        /// parsing. The caller owns and disposes the returned workbook.
        /// </summary>
        private static ClosedXML.Excel.XLWorkbook OpenPurchaseExcelForImport(string path)
        {
            using FileStream input = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var memory = new MemoryStream();
            input.CopyTo(memory);
            memory.Position = 0;
            return new ClosedXML.Excel.XLWorkbook(memory);
        }

        private async Task<List<InventoryData>> ParsePurchaseImportRowsAsync(string path)
        {
            // Parsing runs off the UI thread. The InventoryData rows are built after the await,
            // back on the caller's context.
            var parsed = await Task.Run(() =>
                {
                    var rows = new List<(string itemName, Dictionary<string, string> values)>();
                    using var wb = OpenPurchaseExcelForImport(path);
                    var ws = wb.Worksheet(1);
                    var headerRow = ws.FirstRowUsed();
                    if (headerRow == null)
                        return rows;

                    // Headers map trimmed, case-insensitive text to their column number. Two
                    // headers that differ only in case or spacing make ToDictionary throw. That
                    // message reaches the generic catch in OnImportPurchaseClicked.
                    var headers = ((ClosedXML.Excel.IXLRangeBase)headerRow).CellsUsed()
                        .ToDictionary(c => c.GetString().Trim(), c => c.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);

                    var itemColumn = FindHeaderColumn(headers, "Item Name");
                    var typeColumn = headers.TryGetValue("Type to search", out var typeCol) ? typeCol : -1;
                    if (itemColumn < 0 && typeColumn < 0)
                        return rows;

                    // With no used row after the header, lastRow equals the header row and the
                    // loop runs zero times.
                    var lastRow = ws.LastRowUsed()?.RowNumber() ?? headerRow.RowNumber();
                    for (var r = headerRow.RowNumber() + 1; r <= lastRow; r++)
                    {
                        var row = ws.Row(r);
                        if (((ClosedXML.Excel.IXLRangeBase)row).IsEmpty())
                            continue;

                        // Column numbers start at 1, so a value > 0 means the header exists. The
                        // name is taken from Item Name, then Type to search, then UID. Text
                        // starting with '=' counts as a formula and is never used as a name.
                        var itemName = itemColumn > 0 ? ReadExcelCellText(row.Cell(itemColumn)) : string.Empty;
                        if (string.IsNullOrWhiteSpace(itemName) || itemName.StartsWith('='))
                        {
                            var typeName = typeColumn > 0 ? ReadExcelCellText(row.Cell(typeColumn)) : string.Empty;
                            if (!string.IsNullOrWhiteSpace(typeName) && !typeName.StartsWith('='))
                                itemName = typeName;
                        }

                        var uidColumn = FindHeaderColumn(headers, "UID");
                        var uid = uidColumn > 0 ? ReadExcelCellText(row.Cell(uidColumn)) : string.Empty;

                        // Formula-only cells are ignored.
                        // A missing item name with a valid UID is allowed.
                        if (string.IsNullOrWhiteSpace(itemName) || itemName.StartsWith('='))
                        {
                            if (string.IsNullOrWhiteSpace(uid) || uid.StartsWith('='))
                                continue;
                            itemName = uid;
                        }

                        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var header in PurchaseExcelBaseHeaders)
                        {
                            var col = FindHeaderColumn(headers, header);
                            values[header] = col > 0 ? ReadExcelCellText(row.Cell(col)) : string.Empty;
                        }

                        values["Item Name"] = itemName;
                        if (!string.IsNullOrWhiteSpace(uid) && !uid.StartsWith('='))
                            values["UID"] = uid;

                        if (string.IsNullOrWhiteSpace(values.GetValueOrDefault("Selling price", string.Empty)))
                        {
                            var sellingCol = FindHeaderColumn(headers, "Selling price");
                            if (sellingCol > 0)
                                values["Selling price"] = ReadExcelCellText(row.Cell(sellingCol));
                        }

                        rows.Add((itemName, values));
                    }

                    return rows;
                });

            // The item cache is loaded once before any row is autofilled. Name and UID lookups
            // then run against a populated list.
            if (ZendeRix.Models.ItemsModel._itemList?.ItemList == null ||
                !ZendeRix.Models.ItemsModel._itemList.ItemList.Any())
            {
                await PelbeVanItemHelper.LoadItems();
            }

            // All location names from the file are handled in one pass before any row is built.
            await EnsureLocationsFromImportAsync(parsed.Select(p => p.values.GetValueOrDefault("Location", string.Empty)));

            var result = new List<InventoryData>();
            var reservedImportUids = new List<string>();
            foreach (var (itemName, values) in parsed)
            {
                var invRow = new InventoryData
                {
                    DataChangedCallback = OnDataChanged
                };
                invRow.AllowSearch = false;
                invRow.InvDataMore.IsSale = InvSet.IsSale;
                invRow.SalesTaxInclPerUnit = InvSet.SaleIncl;
                invRow.OWTaxInclPerUnit = InvSet.Wholesalepricewtax;
                invRow.PurchaseTaxIncl = InvSet.PurchaseIncl;

                var rowUid = values.GetValueOrDefault("UID", string.Empty);
                await AutofillImportRowFromDatabaseAsync(invRow, itemName, rowUid);

                // Is sale, Selling price, Sales tax % and Location are skipped here and applied
                // after the other headers and the location. Keep that order when adding headers.
                foreach (var header in PurchaseExcelBaseHeaders)
                {
                    if (header == "Is sale" || header == "Selling price" || header == "Sales tax %" || header == "Location")
                        continue;

                    ApplyPurchaseExcelCellValue(invRow, header, values.GetValueOrDefault(header, string.Empty));
                }

                ApplyImportLocationToRow(invRow, values.GetValueOrDefault("Location", string.Empty));

                ApplyPurchaseExcelCellValue(invRow, "Is sale", values.GetValueOrDefault("Is sale", string.Empty));
                ApplyPurchaseExcelCellValue(invRow, "Sales tax %", values.GetValueOrDefault("Sales tax %", string.Empty));
                ApplyPurchaseExcelCellValue(invRow, "Selling price", values.GetValueOrDefault("Selling price", string.Empty));

                // A missing, zero or negative quantity becomes 1.
                if (invRow.PurchaseQty <= 0)
                    invRow.PurchaseQty = 1;

                // Rows with no unit default to NOS.
                if (string.IsNullOrWhiteSpace(invRow.MainUoMString))
                    invRow.MainUoMString = "NOS";

                // New items get a temporary UID. reservedImportUids holds the UIDs already handed
                // out in this import, so two new items in one file never get the same one.
                // IsTempUID makes OpenEditItem create the item rather than update it.
                if (invRow.IsNewItem && invRow.Item != null)
                {
                    var importUid = await ZendeRixHelper.GetNextItemUidAsync(reservedImportUids);
                    invRow.Item.UID = importUid;
                    invRow.Item.IsTempUID = true;
                    invRow.UIDSearch = importUid;
                    reservedImportUids.Add(importUid);
                }

                if (TryParseDouble(values.GetValueOrDefault("Sales tax %", string.Empty), out var salesTaxPer))
                {
                    invRow.InvDataMore.SalesTax = salesTaxPer;
                    invRow.InvDataMore.SalesTaxSaved = true;
                    invRow.SalesTax = salesTaxPer;
                }

                if (TryParseDouble(values.GetValueOrDefault("Selling price", string.Empty), out var sellingPrice))
                    invRow.SaleAmtPerUnit = sellingPrice;

                if (TryParseBool(values.GetValueOrDefault("Is sale", string.Empty), out var importIsSale))
                {
                    invRow.InvDataMore.IsSale = importIsSale;
                    // The item stores the sale flag as the string "1" or "0".
                    if (invRow.Item != null)
                        invRow.Item.isSale = importIsSale ? "1" : "0";
                }

                invRow.AllowCalcs = true;
                invRow.OnPurchaseChanged();
                
                // OnPurchaseChanged recalculates the row, so the sheet's selling price and sales
                // tax are written again after it. This leaves the imported values on the row
                // instead of the computed ones.
                if (TryParseDouble(values.GetValueOrDefault("Selling price", string.Empty), out var syncedSalePerUnit))
                    invRow.SaleAmtPerUnit = syncedSalePerUnit;
                if (TryParseDouble(values.GetValueOrDefault("Sales tax %", string.Empty), out var syncedSalesTax))
                {
                    invRow.InvDataMore.SalesTax = syncedSalesTax;
                    invRow.InvDataMore.SalesTaxSaved = true;
                    invRow.SalesTax = syncedSalesTax;
                }
                invRow.IsItemSelected = true;
                result.Add(invRow);
            }

            return result;
        }

        private void DeleteAttachmentClick(AttachmentFiles obj)
        {
            invMore.Orderx.RemoveFiles(obj);
        }

        private void AddExtraDiscCLick(InventoryData data)
        {
            var an = new ZendeRix.Models.InvetoryModel.inventoryMoreModel.AdditionalDiscountSingle();
            data?.InvDataMore.AddExtraDisc(an);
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
            var oldSupp = ZendeRix.Models.InvetoryModel._supplierModel;
            PelbeVanMainHelper2.GetService().addsuppiler(SupplierX.SupplierId);
            // The reference comparison detects whether the editor replaced the shared supplier
            // model. Only then is a copy taken.
            if (oldSupp != ZendeRix.Models.InvetoryModel._supplierModel)
            {
                SupplierX = ZendeRix.Models.InvetoryModel._supplierModel.ShallowCopy();
                OnPropertyChanged(nameof(SupplierX));
            }
        }
        private async Task AddSupClick(object obj)
        {
            PelbeVanMainHelper2.GetService().addsuppiler();
            // The supplier list is refreshed before the newly added supplier is read.
            await ZendeRix.Models.SupplierModel._SupplierList.LastUpdated();
            await ZendeRix.Models.SupplierModel._SupplierList.LoadSupplier();
            SupplierX = ZendeRix.Models.InvetoryModel._supplierModel.ShallowCopy();
            OnPropertyChanged(nameof(SupplierX));
        }
        private void OnDeleteLastRowClicked(object obj)
        {
            if (!_gridView) return;
            if (Data == null || !Data.Any()) return;

            var lastItem = Data.Last();
            Data.Remove(lastItem);

            OnDataChanged();
        }
        private void OnGridMoveUp(object? obj)
        {
            if (!_gridView || Data == null || obj is not InventoryData item) return;
            var index = Data.IndexOf(item);
            // index <= 0 covers both the first row and an item not in Data (-1).
            if (index <= 0) return;

            Data.RemoveAt(index);
            Data.Insert(index - 1, item);
            OnDataChanged();
        }

        private void OnGridMoveDown(object? obj)
        {
            if (!_gridView || Data == null || obj is not InventoryData item) return;
            var index = Data.IndexOf(item);
            // The last row and an item not in Data are left where they are.
            if (index < 0 || index >= Data.Count - 1) return;

            Data.RemoveAt(index);
            Data.Insert(index + 1, item);
            OnDataChanged();
        }

        private void OnAddNewRowClicked(object obj)
        {
            if (!_gridView) return;
            var newItem = new InventoryData
            {
                DataChangedCallback = OnDataChanged
            };
            newItem.InvDataMore.IsSale = InvSet.IsSale;
            newItem.SalesTaxInclPerUnit = InvSet.SaleIncl;
            newItem.OWTaxInclPerUnit = InvSet.Wholesalepricewtax;
            Data.Add(newItem);
            SelectedPurchaseRow = newItem;
            RequestFocusBarcodeForNewRow = true;
            FocusBarcodeFocus?.Invoke();
            OnDataChanged();
        }

        public void RestorePurchaseListView()
        {
            // Tab 1 is the grid. Leaving the grid drops blank rows added there.
            _gridView = _returnPurchaseTab == 1;
            if (!_gridView)
                RemoveBlankEntries();
            SelectedPurchaseTab = _returnPurchaseTab;
        }

        private void OnShowGridViewClicked(object obj)
        {
            // From any tab past the grid, this always returns to the list tab. Otherwise it
            // toggles between list and grid.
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
            if (Data == null || Data.Count == 0) return;
            // A row is removed only when it is not selected and has neither uidx nor Name. ToList
            // snapshots the matches, because removing from Data while enumerating it would throw.
            var itemsToRemove = Data.Where(x => !x.IsItemSelected && string.IsNullOrEmpty(x.Item?.uidx) && string.IsNullOrEmpty(x.Item?.Name)).ToList();
            foreach (var item in itemsToRemove)
            {
                Data.Remove(item);
            }
        }

        public void MultiCodeKeyDown(PurchaseVariants SelectedVariant)
        {
            if (SelectedVariant == null) return;
            if (!SelectedVariant.AddCodeList())
                MessageBox2.GetService().ShowN("Please enter multi code");
        }

        private void ChangeAllQty(object sender)
        {
            if (!Data.Any()) return;
            // Every row takes the opposite of the first row's state, so mixed rows all end up the
            // same. All is used as a loop and returns true to visit every row.
            var _status = Data.First().BtnQty;
            Data.All(x =>
            {
                x.BtnQty = !_status;
                return true;
            });
        }

        private void btnQtyPlus_Click(InventoryData sender)
        {
            // Prediction and calculations are enabled only for this one change, then turned off
            // again.
            sender.AllowPredictPurchaseAmount = true;
            sender.AllowCalcs = true;
            if (sender.PurchaseQty > 0)
                sender.PurchaseQty += 1d;
            if (sender.PurchaseQty <= 0d)
                sender.PurchaseQty = 1;
            sender.AllowPredictPurchaseAmount = false;
            sender.AllowCalcs = false;
            OnDataChanged();
        }

        private void txtQty_PreviewKeyUp(InventoryData sender)
        {
            sender.AllowPredictPurchaseAmount = true;
            sender.AllowCalcs = true;
            if (sender != null)
                sender.PredictPurchaseAmount();
            sender.AllowPredictPurchaseAmount = false;
            sender.AllowCalcs = false;
            OnDataChanged();
        }

        /// <summary>
        /// The quantity can't drop below 1. Pressing minus on 1 gives 0, which resets to 1, and 0.5
        /// gives -0.5, which also becomes 1.
        /// </summary>
        private void btnQtyMinus_Click(InventoryData sender)
        {
            sender.AllowPredictPurchaseAmount = true;
            sender.AllowCalcs = true;
            if (sender.PurchaseQty > 0)
                sender.PurchaseQty -= 1d;
            if (sender.PurchaseQty <= 0d)
                sender.PurchaseQty = 1;
            sender.AllowPredictPurchaseAmount = false;
            sender.AllowCalcs = false;
            OnDataChanged();
        }

        public void KeyDownPurchase(object parameter)
        {
            if (parameter is ItemsSearchLibrary Purchase)
                MouseDoubleClickPurchase(Purchase);
        }
        public void MouseDoubleClickPurchase(ItemsSearchLibrary Purchase)
        {
            if (Purchase == null) return;
            tempData.SelectFromList = true;
            tempData.ItemSearchPopup = false;
            tempData.AllowSearch = false;
            tempData.TempSelectedItem = Purchase.Item;
            tempData.NameSearch = tempData.TempSelectedItem.Name;
            tempData.UIDSearch = tempData.TempSelectedItem.code;
            tempData.AllowSearch = true;
            PurchaseQtyFocus?.Invoke();
        }

        public async void OpenLocationWindow(object obj)
        {
            var lci = new LocationModel();
            lci.locationMore.AllowSales = true;
            PelbeVanMainHelper2.GetService().StockTransferLocation(lci, LocationWindowType.Location);

            // Clearing LastUpdatedTime makes LocationList reload instead of using the cached list.
            Models.ItemsModel._locationList.LastUpdatedTime = null;
            await LocationList();
        }

        public async Task AddToList(object obj)
        {
            // A quantity still being typed is committed before the entry row is read.
            CommitEntryPurchaseQty?.Invoke();
            if (string.IsNullOrEmpty(tempData.Item.Name) && string.IsNullOrEmpty(tempData.NameSearch))
            {
                MessageBox2.GetService().Alert("Please select an item", "Item not selected");
                FocusEntrySearch?.Invoke();
                return;
            }

            if (tempData.IsPurchaseEdit)
            {
                await SaveEditedData();
                // After an edit is saved, tempData is disposed so the entry row no longer holds
                // the edited line.
                tempData.Dispose();
            }
            else
            {
                await AddData(true);
            }

            FocusEntrySearch?.Invoke();
        }

        public async Task OnCheckUIDNameSearch(object? obj)
        {
            if (obj is InventoryData data)
                tempData = data;

            if (!string.IsNullOrEmpty(tempData.UIDSearch) && tempData.UIDSearch.Contains("*"))
            {
                // Accepts "code*qty". For example, "ABC123*5" searches ABC123 with quantity 5. The
                // quantity is parsed with the invariant culture, so "2.5" means two and a half. A
                // missing, unparsable or non-positive quantity is ignored, but the part before '*'
                // is still searched. Split stops at 2 parts, so "A*2*3" gives "2*3", which doesn't
                // parse.
                var parts = tempData.UIDSearch.Split('*', 2);
                var rawUid = parts[0].Trim();
                var qtyPart = parts.Length > 1 ? parts[1].Trim() : null;
                if (!string.IsNullOrEmpty(qtyPart) &&
                    double.TryParse(qtyPart, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var q) &&
                    q > 0)
                {
                    tempData.PurchaseQty = q;
                }

                tempData.UIDSearch = rawUid;
            }

            if (!string.IsNullOrEmpty(tempData.UIDSearch))
            {
                tempData.SearchUID();
                // After a match, grid mode moves to the next row, single-scan mode adds the line
                // at once, and list mode moves focus to the quantity. With no match, the item
                // editor opens to create the item.
                if (tempData.IsItemSelected)
                {
                    if (_gridView)
                        FocusNextRowCommand.Execute(null);
                    else if (InvSet.SingleScan)
                        AddToList(null);
                    else
                        PurchaseQtyFocus?.Invoke();
                }
                else
                    await OpenEditItem();
            }
            else
                ItemNameSearchFocus?.Invoke();
        }

        private static PaymentType InventoryDefaultPaymentType()
        {
            // Matching is exact and case-sensitive. Any other or missing value falls back to Cash.
            return PelbevanPref._orgRules?.InvPay?.PayDefault switch
            {
                "due" => PaymentType.Due,
                "bank" => PaymentType.Bank,
                "wallet" => PaymentType.Wallet,
                "part" => PaymentType.Part,
                "card" => PaymentType.Card,
                "upi" => PaymentType.UPI,
                _ => PaymentType.Cash
            };
        }

        private async Task OpenPaymentCard(object obj)
        {
            RemoveBlankEntries();
            // If no payment method is chosen, or ccc is empty, the guard is reset and only the
            // configured default method is selected.
            if (string.IsNullOrEmpty(invMore.PayX.ccc) || (!invMore.PayX.XCash && !invMore.PayX.XDue && !invMore.PayX.XBank && !invMore.PayX.XCard && !invMore.PayX.XWallet && !invMore.PayX.XPart))
            {
                invMore.PayX.ResetPaymentMethodGuard();
                invMore.PayX.MakeSureOnlyOneSelected(InventoryDefaultPaymentType());
            }
            if (SupplierX != null && !string.IsNullOrEmpty(SupplierX.Supplier) && string.IsNullOrEmpty(SearchSupplier))
            {
                // AllowSearchSupplier is off while the supplier name fills the search box, so
                // filling it is not taken as a new search.
                AllowSearchSupplier = false;
                SearchSupplier = SupplierX.Supplier;
                AllowSearchSupplier = true;
            }
            // The total is refreshed before cash is set, so cash payment starts at the current
            // total.
            invMore.OnTotalChanged();
            if (invMore.PayX.XCash)
            {
                invMore.PayX.cash = invMore.Total;
                invMore.PayX.CalcTotalBalance();
            }
            EnsureLoadedWalletCapturedForEdit();
            await RefreshSupplierBalance();
            ApplyFxToPayment();
            PelbeVanMainHelper2.GetService().OpenPaymentCard(this);
        }

        public async Task OpenEditItem(InventoryData data = null)
        {
            InventoryData item = data ?? tempData;
            item.Item.Quantityin = PelbeVanInventoryHelper.ResolveItemBaseUnit(item);
            var alluid = Data?.Select(x => x.Item?.UID ?? x.UIDSearch).Where(u => !string.IsNullOrEmpty(u));
            // An empty UID, "0", or a temporary UID on an item not yet being edited means the item
            // is unsaved and gets created. alluid carries the UIDs already on this purchase.
            // Updating an existing item requires the EditItem permission.
            if (string.IsNullOrEmpty(item.Item.UID) || item.Item.UID == "0" || (!item.Item.IsEdit && item.Item.IsTempUID))
            {
                await PelbeVanInventoryHelper.AddNewItem(item, alluid);
            }
            else if (PelbevanPref._accessLimit.stock.EditItem)
            {
                await PelbeVanInventoryHelper.UpdateItemMain(item);
            }
            else
            {
                MessageBox2.GetService().Alert("You don't have permission to edit item.", "Access Denied");
            }
        }

        [JsonIgnore]
        public ICommand BtnAdditionalDisc_Click => new RelayCommand<InventoryData>(btnAdditionalDisc_Click);

        private void btnAdditionalDisc_Click(InventoryData data)
        {
            if (data == null)
                return;
            data.InvDataMore.Taxable = data.PurchaseWithoutTax;
            // An existing single discount with no extra-discount rows becomes the first row, at
            // its percentage. The discount window then shows it.
            if (!data.InvDataMore.ExtraDisc.Any() && data.DiscountAmt != 0)
            {
                data.InvDataMore.AddExtraDisc(new() { Per = data.DiscountPercent });
            }
            data.InvDataMore.RefreshExtraDisc();
            PelbeVanInventoryHelper2.GetService().OpenAdditionalDiscount(this, data);
        }

        public ICommand OpenVariant => new RelayCommand<InventoryData>(OnOpenVariantClick);

        private async void OnOpenVariantClick(InventoryData obj)
        {
            if (obj == null) return;
            // Variants are loaded only the first time the window opens for this line.
            if (!obj.itemVariant.Variants.Any()) await PelbeVanInventoryHelper.LoadVariant(obj, invMore?.InvNo, invMore?.InvId);
            PelbeVanInventoryHelper2.GetService().OpenVariantWindow(this, obj);
            obj.CalcVariantQty();
            // Batch splits are reconciled against the changed variants before they are reapplied.
            if (obj.InvDataMore.HasBatchSplits)
            {
                obj.ReconcileSplitVariants();
                obj.ApplyBatchSplits();
            }
        }

        [JsonIgnore]
        public ICommand OpenBatches => new RelayCommand<InventoryData>(OnOpenBatchesClick);

        private void OnOpenBatchesClick(InventoryData obj)
        {
            if (obj == null) return;
            if (obj.Item == null || string.IsNullOrWhiteSpace(obj.Item.Name))
            {
                MessageBox2.GetService().Alert("Select an item first.", "Batches");
                return;
            }
            // Lines with variant codes can't be split into batches.
            if (obj.HasVariantCodes)
            {
                MessageBox2.GetService().Alert("This line has serial-numbered variants. Their codes can't be split between batches - add each batch as its own line instead.", "Batches");
                return;
            }
            obj.PrepareBatchSplits();
            PelbeVanInventoryHelper2.GetService().OpenBatchWindow(this, obj, () => obj.ApplyBatchSplits());
        }

        public ICommand OpenHistory => new RelayCommand<InventoryData>(OnOpenHistoryClick);

        private void OnOpenHistoryClick(InventoryData obj)
        {
            if (obj == null || obj.Item == null || string.IsNullOrEmpty(obj.Item.uidx)) return;
            PelbeVanInventoryHelper2.GetService().OpenPurchaseHistoryWindow(obj.Item.uidx, obj.Item.Name);
        }



    }
}
