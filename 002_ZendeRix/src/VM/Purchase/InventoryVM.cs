using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ItemsModel = ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Service;
using ZendeRix.UX;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        /// <summary>
        /// Loads a purchase line into tempData for editing. The line itself is flagged as being
        /// edited, with prediction, calculation and search turned off.
        /// </summary>
        public async Task EditData(InventoryData data)
        {
            // This is a snapshot of the line as it was before editing, read later for amounts and
            // tax inclusion.
            _editSnapshot = (
                data.Item?.uidx ?? "",
                data.Item?.code ?? "",
                data.Item?.Name ?? "",
                data.PurchaseAmtUnit,
                data.PurchaseAmt,
                data.PurchaseTaxIncl,
                data.SaleAmtPerUnit,
                (data.PurchaseTax, data.PurchaseQty, data.InventoryMore?.suppId ?? "", data.InvDataMore?.Supplier ?? ""));

            data.IsPurchaseEdit = true;
            data.AllowPredictPurchaseAmount = false;
            data.AllowCalcs = false;
            data.AllowSearch = false;
            data.UIDSearch = data.Item.code;
            data.NameSearch = data.Item.Name;
            tempData = data.ShallowCopy();
            tempData.IsPurchaseEdit = true;
            tempData.AllowCalcs = false;
            tempData.AllowPredictPurchaseAmount = false;
            tempData.AllowSearch = false;
            tempData.InventoryMore.suppId = data.InventoryMore.suppId;
            tempData.InvDataMore.SupId = data.InvDataMore?.SupId ?? data.InventoryMore.suppId ?? string.Empty;
            tempData.InvDataMore.Supplier = data.InvDataMore?.Supplier ?? string.Empty;
            tempData.PurchaseQty = data.PurchaseQty;
            
            // A line with an empty uid or a temporary uid is edited as a new catalog item, not as
            // an update.
            if((tempData.Item.uidx == "" || tempData.Item.IsTempUID))
            {
                tempData.IsUpdateItem = false;
                tempData.IsNewItem = true;
            }
            // Units load only when none are cached, since the unit list refresh below reads them.
            if (!ItemsModel._qtyInList.UnitsInDB.Any())
            {
                await ItemsModel._qtyInList.LoadUnitsInDB();
            }

            tempData.Item.RefreshAvailableUoMList();
            // These values come from the snapshot taken on entry, before any flag or copy changes
            // the line.
            double taxablenet = _editSnapshot!.Value.purchaseAmt;
            double netamtInclSale = _editSnapshot!.Value.purchaseAmtUnit;
            bool purchasetaxIncl = _editSnapshot!.Value.purchaseTaxIncl;
            double saleAmount = data.OldPurchasePrice;
            // The first non-null source wins. A blank string still stops the chain, so the
            // whitespace check below turns it back into NOS.
            string uom = (data.UnitOfMain?.ToUQC
                ?? data.UnitOfMain?.FromUQC
                ?? data.InventoryMore?.UomString
                ?? data.Item?.Quantityin
                ?? data.MainUoMString
                ?? "NOS").Trim();
            if (string.IsNullOrWhiteSpace(uom))
            {
                uom = "NOS";
            }
            var mainUom = (data.MainUoMString ?? "").Trim();
            // A main unit other than NOS wins over the unit found above, so ToUQC "BOX" with main
            // unit "PCS" selects PCS. NOS never overrides and only serves as the last fallback.
            if (!string.IsNullOrWhiteSpace(mainUom)
                && !mainUom.Equals("NOS", StringComparison.OrdinalIgnoreCase)
                && !mainUom.Equals(uom, StringComparison.OrdinalIgnoreCase))
            {
                uom = mainUom;
            }
            // A line with no free unit gets NOS as its free unit.
            tempData.FreeUoMString = data.UnitOfFree == null ? "NOS" : data.UnitOfFree.ToUQC;
            tempData.IsItemSelected = true;
            tempData.RefreshPurchaseUnitComboSelection(uom);
            tempData.PurchaseTaxIncl = purchasetaxIncl;
            tempData.PurchaseAmt = taxablenet;
            // The unit amount is written only when it differs by more than 0.0001, so a value
            // equal up to rounding noise is left as it is.
            if (Math.Abs(tempData.PurchaseAmtUnit - netamtInclSale) > 0.0001)
            {
                tempData.PurchaseAmtUnit = netamtInclSale;
            }
            // With no earlier price on the line, the old price is the purchase unit amount divided
            // by the unit conversion. The divisor is floored at 1, so 120 with UoMConvert 12 gives
            // 10, and 120 with UoMConvert 0 stays 120.
            tempData.OldPurchasePrice = saleAmount > 0
                ? saleAmount
                : netamtInclSale / Math.Max(tempData.UoMConvert, 1);
            // AllowCalcs stays false until every restored value is set. Turning it on and then
            // calling OnPurchaseChanged runs one recalculation over the final values.
            tempData.AllowCalcs = true;
            tempData.OnPurchaseChanged();
        }
        public void ClearData()
        {
            Data.Clear();
            OnDataChanged();
        }
        public void OnDataChanged()
        {
            // The total is rounded to the currency's decimals with halves going away from zero, so
            // 10.125 at 2 decimals gives 10.13 rather than 10.12. It is set before SaveToDraft so
            // the draft holds the new total.
            invMore.InvTotal = Math.Round(TotalTaxable + TotalTax + TotalCess, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
            SaveToDraft();
            if (Data != null)
            {
                for (int i = 0; i < Data.Count; i++)
                {
                    // Serial numbers are renumbered from 1 on every change, so removals and moves
                    // leave no gaps.
                    Data[i].SlNo = i + 1;
                }
            }
            // An empty property name tells bindings that every property may have changed.
            OnPropertyChanged(string.Empty);
        }

        public bool ScrollToListItem
        {
            get => _scrollToListItem;
            set
            {
                if (_scrollToListItem == value) return; _scrollToListItem = value;
                OnPropertyChanged(nameof(ScrollToListItem));
            }
        }

        [JsonIgnore]
        public IAsyncCommand ItemAdd_Btn
        {
            get
            {
                return new RelayCommandAsync(async (param) =>
                {
                    await OpenEditItem(param as InventoryData);
                });
            }
        }
        public IAsyncCommand KeyEventAddToList
        {
            get
            {
                return new RelayCommandAsync(AddToList);
            }
        }
        public IAsyncCommand AddPurchaseItemCommand
        {
            get
            {
                return new RelayCommandAsync(AddToList);
            }
        }
        public IAsyncCommand OpenPaymentCardCommand
        {
            get
            {
                return new RelayCommandAsync(OpenPaymentCard);
            }
        }
        public IAsyncCommand ItemWiseCheckNameCommand
        {
            get
            {
                return new RelayCommandAsync(async (obj) =>
                {
                    await tempData.CheckNameSearch(this);
                    if (tempData.IsItemSelected)
                    {
                        PurchaseQtyFocus?.Invoke();
                    }
                });
            }
        }
        public IAsyncCommand UidWiseCheckNameCommand
        {
            get
            {
                return new RelayCommandAsync(OnCheckUIDNameSearch);
            }
        }

        public ICommand CancelItemCommand
        {
            get => new RelayCommand((obj) =>
            {
                tempData.ChangesInItems.Clear();
                tempData.DisposeWithClearUID();
                FocusEntrySearch?.Invoke();
            });
        }
        public ICommand ListItemEditCommand
        {
            get => new RelayCommand<InventoryData>(
                (obj) =>
                {
                    EditData(obj);
                });
        }
        public ICommand ListItemDeleteCommand
        {
            get => new RelayCommand<InventoryData>(
                (obj) =>
                {
                    RemoveData(obj);
                });
        }
        public ICommand GridDeleteRowCommand
        {
            get => new RelayCommand<InventoryData>(
                (obj) =>
                {
                    RemoveData(obj);
                });
        }
        public ICommand GridMoveUpCommand
        {
            get => new RelayCommand<InventoryData>(OnGridMoveUp);
        }
        public ICommand GridMoveDownCommand
        {
            get => new RelayCommand<InventoryData>(OnGridMoveDown);
        }
        public IAsyncCommand FocusNextRowCommand
        {
            get => new RelayCommandAsync(FocusNextGridRowBarcode);
        }
        public ICommand PurchasePreviewKeyUpCommand
        {
            get => new RelayCommand((obj) =>
            {
                tempData.PurchaseTaxIncl = !tempData.PurchaseTaxIncl;
            });
        }
        public ICommand SalesUnitPreviewKeyUpCommand
        {
            get => new RelayCommand((obj) =>
            {
                tempData.SalesTaxInclPerUnit = !tempData.SalesTaxInclPerUnit;
            });
        }
        public ICommand SalesBundlePreviewKeyUpCommand
        {
            get => new RelayCommand((obj) =>
            {
                tempData.SalesTaxInclPerBundle = !tempData.SalesTaxInclPerBundle;
            });
        }
        public ICommand OpenLocationWindowCommand => new RelayCommand(OpenLocationWindow);
        public ICommand ListItemKeyUpCommand
        {
            get => new RelayCommand<object>(KeyDownPurchase);
        }
        public ICommand ListItemMouseLeftButtonUpCommand
        {
            get => new RelayCommand<ItemsSearchLibrary>(MouseDoubleClickPurchase);
        }
        public ICommand QuantityMinusCommand => new RelayCommand<InventoryData>(btnQtyMinus_Click);
        public ICommand QuantityPlusCommand => new RelayCommand<InventoryData>(btnQtyPlus_Click);
        public ICommand txtQtyPreviewKeyUpCommand => new RelayCommand<InventoryData>(txtQty_PreviewKeyUp);
        public ICommand ChangeAllQtyCommand => new RelayCommand(ChangeAllQty);
        public ICommand ManageVariantTypeCommand => new RelayCommand(async e =>
        {
            PelbeVanMainHelper2.GetService().OpenVariantTypeWindow();
            await PelbevanPref._itemsVariants.LoadFromPref();
            return;
        });
        public ICommand MultiCodeKeyDownCommand => new RelayCommand<PurchaseVariants>(MultiCodeKeyDown);
        public ICommand DropDownClosedCommand => new RelayCommand(e =>
        {
            tempData.itemVariant.IsItemVariant = true;
        });
        public ICommand ShowGridView => new RelayCommand(OnShowGridViewClicked);
        public ICommand AddNewRow => new RelayCommand(OnAddNewRowClicked);
        public ICommand DeleteLastRow => new RelayCommand(OnDeleteLastRowClicked);
        [JsonIgnore]
        public IAsyncCommand AddSupBtn => new RelayCommandAsync(AddSupClick);
        [JsonIgnore]
        public ICommand SupEditBtn => new RelayCommand(SupEditClick);
        [JsonIgnore]
        public ICommand SupClearBtn => new RelayCommand(SupClearClick);
        [JsonIgnore]
        public ICommand AddExtraDisc => new RelayCommand<InventoryData>(AddExtraDiscCLick);
        [JsonIgnore]
        public ICommand SaveSettingsBtn => new RelayCommand(e => SaveSettings());
        [JsonIgnore]
        public ICommand DeleteAttachmentBtn => new RelayCommand<AttachmentFiles>(DeleteAttachmentClick);
        [JsonIgnore]
        public ICommand OpenPelbeVanPurchaseAi => new RelayCommand(OnOpenPelbeVanPurchaseAiClicked);
        [JsonIgnore]
        public IAsyncCommand ImportPurchaseCommand => new RelayCommandAsync(OnImportPurchaseClicked);
        [JsonIgnore]
        public IAsyncCommand DownloadPurchaseTemplateCommand => new RelayCommandAsync(OnDownloadPurchaseTemplateClicked);
        [JsonIgnore]
        public ICommand ShowUpdationsInItem => new RelayCommand<InventoryData>(OnShowUpdationsInItemClicked);
        [JsonIgnore]
        public ICommand FocusAiLineItemChangeCommand => new RelayCommand(_ => FocusAiLineItemSearch?.Invoke());

        private async void OnShowUpdationsInItemClicked(InventoryData? row)
        {
            // A new item that may not be changed later has nothing to choose, so the dialog is not
            // shown.
            if (row!.IsNewItem && !row.CanChangeItemInFuture)
            {
                return;
            }

            var changesDialog = BuildChangesDialog(row);
            var dialogResult = await MessageBox2.GetService().ShowMD(
                changesDialog,
                "ChangesInItem".SwitchLanguage(),
                MessageBoxButton.OK,
                MessageBoxImage.None,
                false,
                "CreatenewItem".SwitchLanguage(),
                "UpdateOldItem".SwitchLanguage(),
                "Close".SwitchLanguage());

            // Primary creates a new item from the changes, Secondary updates the old one, and
            // Close leaves every flag as it was.
            if (dialogResult == MessageBoxResult.Primary)
            {
                row.IsNewItem = true;
                row.IsUpdateItem = false;
                row.CanChangeItemInFuture = true;
                // The new item starts without the old item's central sync id or online store
                // details.
                row.Item.moredetails.CentralSyncId = "";
                ClearEcomFromItemMoreDetails(row);
                ApplyUpdateAllBranchesFromDialog(row, changesDialog);
            }
            else if (dialogResult == MessageBoxResult.Secondary)
            {
                row.IsNewItem = false;
                row.IsUpdateItem = true;
                row.CanChangeItemInFuture = true;
                ApplyUpdateAllBranchesFromDialog(row, changesDialog);
            }
        }

        /// <summary>New catalog row — start Ecom/WooCommerce link from scratch.</summary>
        private static void ClearEcomFromItemMoreDetails(InventoryData? row)
        {
            row?.Item?.moredetails?.ClearEcomDetails();
        }

        private static MessageBoxValueList BuildChangesDialog(InventoryData? row)
        {
            var components = new List<MessageBoxValueComponent>();
            if (row != null)
            {
                foreach (var change in row.ChangesInItems!)
                {
                    components.Add(new MessageBoxValueComponent
                    {
                        Title = change.propertyName,
                        Value1 = change.oldValue,
                        Value2 = change.newValue
                    });
                }
            }

            // The header row is inserted at index 0 after the loop, so it always heads the list,
            // even when there are no changes.
            components.Insert(0, new MessageBoxValueComponent
            {
                Title = "Description",
                Value1 = "Previous",
                Value2 = "New"
            });

            var dialog = new MessageBoxValueList("", "", components);
            // The update-all-branches choice is offered, and ticked by default, only when central
            // sync is shown.
            if (PelbevanPref._orgRules?.ShowCentralSync == true)
            {
                dialog.ShowUpdateAllBranchesOption = true;
                dialog.UpdateAllBranchesChecked = true;
            }

            return dialog;
        }

        private static void ApplyUpdateAllBranchesFromDialog(InventoryData? row, MessageBoxValueList changesDialog)
        {
            if (row?.Item?.moredetails == null || PelbevanPref._orgRules?.ShowCentralSync != true)
            {
                return;
            }

            if (changesDialog.ShowUpdateAllBranchesOption)
            {
                row.Item.moredetails.AddToCentralSync = changesDialog.UpdateAllBranchesChecked;
            }
            else
            {
                // With central sync on but no option shown, the change always goes to all
                // branches.
                row.Item.moredetails.AddToCentralSync = true;
            }
        }

        private void OnOpenPelbeVanPurchaseAiClicked(object? obj)
        {
            // Only tabs 0 and 1 are remembered as the tab to return to. Opening from tab 2 or
            // higher keeps the earlier one.
            if (SelectedPurchaseTab <= 1)
                _returnPurchaseTab = SelectedPurchaseTab;
            SelectedPurchaseTab = 2;
        }

        private static string FormatDouble(double value)
            => value.ToString(CultureInfo.InvariantCulture);

        private static bool TryParseDouble(string? value, out double result)
        {
            // NumberStyles.Any with the invariant culture reads a comma as a group separator, so
            // "1,234.5" gives 1234.5 and "1,5" gives 15.
            return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// This accepts true or false in any case, plus 1, yes or y and 0, no or n. Anything else
        /// fails and leaves result false.
        /// </summary>
        private static bool TryParseBool(string? value, out bool result)
        {
            if (bool.TryParse(value, out result))
            {
                return true;
            }
            if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "y", StringComparison.OrdinalIgnoreCase))
            {
                result = true;
                return true;
            }
            if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "n", StringComparison.OrdinalIgnoreCase))
            {
                result = false;
                return true;
            }
            result = false;
            return false;
        }

        /// <summary>Maps a grid row to one Excel column under Purchase entry header.</summary>
        private string GetPurchaseExcelCellValue(InventoryData d, string header)
        {
            // Values of zero or below are written as empty cells. Column names and item fields
            // don't match by name: Dept is Category, Category is main, HSN is NameAli. Is sale
            // writes True or False, which TryParseBool reads back.
            return header switch
            {
                "Item Name" => d.NameSearch ?? d.Item?.Name ?? string.Empty,
                "UID" => d.Item?.uidx ?? d.UIDSearch ?? string.Empty,
                "HSN" => d.Item?.NameAli ?? string.Empty,
                "Dept" => d.Item?.Category ?? string.Empty,
                "Category" => d.Item?.main ?? string.Empty,
                "Sub category" => d.Item?.sub ?? string.Empty,
                "Brand" => d.Item?.Brand ?? string.Empty,
                "Part no" => d.Item?.moredetails?.StockDetails?.Part ?? string.Empty,
                "Qty" => d.PurchaseQty > 0 ? FormatDouble(d.PurchaseQty) : string.Empty,
                "Purchase price" => d.PurchaseAmtUnit > 0 ? FormatDouble(d.PurchaseAmtUnit) : string.Empty,
                "Purchase tax %" => d.PurchaseTax > 0 ? FormatDouble(d.PurchaseTax) : string.Empty,
                "Unit" => d.MainUoMString ?? string.Empty,
                "Disc %" => d.DiscountPercent > 0 ? FormatDouble(d.DiscountPercent) : string.Empty,
                "Is sale" => d.InvDataMore.IsSale.ToString(),
                "Selling price" => d.SaleAmtPerUnit > 0 ? FormatDouble(d.SaleAmtPerUnit) : string.Empty,
                "Sales tax %" => d.SalesTax > 0 ? FormatDouble(d.SalesTax) : string.Empty,
                "Online price" => d.OnlineAmtPerUnit > 0 ? FormatDouble(d.OnlineAmtPerUnit) : string.Empty,
                "MRP" => d.MRP > 0 ? FormatDouble(d.MRP) : string.Empty,
                "Location" => d.InvDataMore.Location ?? string.Empty,
                _ => string.Empty
            };
        }

        /// <summary>
        /// Boolean cells give TRUE or FALSE and numbers use the invariant format, so the parsers
        /// here read them back unchanged.
        /// </summary>
        private static string ReadExcelCellText(IXLCell cell)
        {
            if (cell == null || cell.IsEmpty())
            {
                return string.Empty;
            }

            try
            {
                var value = cell.Value;
                if (value.IsBlank)
                {
                    return string.Empty;
                }
                if (value.IsBoolean)
                {
                    return value.GetBoolean() ? "TRUE" : "FALSE";
                }
                if (value.IsNumber)
                {
                    return value.GetNumber().ToString(CultureInfo.InvariantCulture);
                }
                if (value.IsDateTime)
                {
                    // Dates come out as the invariant short date, MM/dd/yyyy.
                    return value.GetDateTime().ToString("d", CultureInfo.InvariantCulture);
                }
                if (value.IsText)
                {
                    return value.GetText().Trim();
                }
            }
            catch
            {
                // Fall through to string fallbacks.
            }

            // This is reached when the typed read throws or the value is none of the kinds above.
            var formatted = cell.GetFormattedString(null)?.Trim();
            if (!string.IsNullOrWhiteSpace(formatted))
            {
                return formatted!;
            }

            var fallback = cell.GetString();
            return fallback?.Trim() ?? string.Empty;
        }

        /// <summary>Applies mapped Excel cells. Empty cells do not clear existing AI values.</summary>
        private void ApplyPurchaseExcelCellValue(InventoryData d, string header, string value, bool overwriteEmptyOnly)
        {
            // A blank cell never clears a field. A number that fails to parse also leaves its
            // field unchanged.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            switch (header)
            {
                case "Item Name":
                    d.NameSearch = value;
                    break;
                case "UID":
                    d.UIDSearch = value.Trim();
                    // The item's UID changes only for a new item. For an existing item only the
                    // search text is set.
                    if (d.Item != null && d.IsNewItem)
                    {
                        d.Item.UID = value.Trim();
                    }
                    break;
                case "HSN":
                    if (d.Item != null)
                    {
                        d.Item.NameAli = value.Trim();
                    }
                    break;
                case "Dept":
                    if (d.Item != null)
                    {
                        d.Item.Category = value.Trim();
                    }
                    break;
                case "Category":
                    if (d.Item != null)
                    {
                        d.Item.main = value.Trim();
                    }
                    break;
                case "Sub category":
                    if (d.Item != null)
                    {
                        d.Item.sub = value.Trim();
                    }
                    break;
                case "Brand":
                    if (d.Item != null)
                    {
                        d.Item.Brand = value.Trim();
                    }
                    break;
                case "Part no":
                    if (d.Item != null)
                    {
                        d.Item.moredetails.StockDetails.Part = value.Trim();
                    }
                    break;
                case "Qty":
                    if (TryParseDouble(value, out var qty))
                    {
                        d.PurchaseQty = qty;
                    }
                    break;
                case "Purchase price":
                    if (TryParseDouble(value, out var purchasePrice))
                    {
                        d.PurchaseAmtUnit = purchasePrice;
                    }
                    break;
                case "Purchase tax %":
                    if (TryParseDouble(value, out var pTax))
                    {
                        d.PurchaseTax = pTax;
                    }
                    break;
                case "Unit":
                    // overwriteEmptyOnly is checked only here, where it keeps a unit that is
                    // already set.
                    if (overwriteEmptyOnly && !string.IsNullOrWhiteSpace(d.MainUoMString))
                    {
                        break;
                    }
                    d.MainUoMString = NormalizeImportUnit(value);
                    break;
                case "Disc %":
                    if (TryParseDouble(value, out var disc))
                    {
                        d.DiscountPercent = disc;
                    }
                    break;
                case "Is sale":
                    // This sets both the line flag and the item's flag, the item's as "1" or "0".
                    if (TryParseBool(value, out var isSale))
                    {
                        d.InvDataMore.IsSale = isSale;
                        if (d.Item != null)
                        {
                            d.Item.isSale = isSale ? "1" : "0";
                        }
                    }
                    break;
                case "Selling price":
                    if (TryParseDouble(value, out var sellingPrice))
                    {
                        d.SaleAmtPerUnit = sellingPrice;
                    }
                    break;
                case "Sales tax %":
                    if (TryParseDouble(value, out var salesTax))
                    {
                        d.InvDataMore.SalesTax = salesTax;
                        d.InvDataMore.SalesTaxSaved = true;
                        d.SalesTax = salesTax;
                    }
                    break;
                case "Online price":
                    if (TryParseDouble(value, out var onlinePrice))
                    {
                        d.OnlineAmtPerUnit = onlinePrice;
                    }
                    break;
                case "MRP":
                    if (TryParseDouble(value, out var mrp))
                    {
                        d.MRP = mrp;
                    }
                    break;
                case "Location":
                    d.InvDataMore.Location = value.Trim();
                    break;
            }
        }

        /// <summary>Auto-add locations from an import when the name is not in the library.</summary>
        private async Task EnsureLocationsFromImportAsync(IEnumerable<string> locationNames)
        {
            // Names are trimmed and de-duplicated ignoring case, so "Store A" and " store a" make
            // one location.
            var names = locationNames
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (names.Count == 0)
            {
                return;
            }

            if (locations == null || locations.Count == 0)
            {
                await LocationList();
            }
            // The library is reloaded only when it is empty.
            if (!ItemsModel._locationList.locations.Any())
            {
                ItemsModel._locationList.LastUpdatedTime = null;
                await ItemsModel._locationList.LocationList();
            }

            bool createdAny = false;
            foreach (var name in names)
            {
                // Main Stock is never created from an import.
                if (string.Equals(name, "Main Stock", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A name counts as present if it is in this screen's list or in the library for
                // the current branch. Deleted library entries also count here, so a deleted name
                // is not created again.
                bool exists = locations?.Any(l => string.Equals(l.Location, name, StringComparison.OrdinalIgnoreCase)) == true
                    || ItemsModel._locationList.locations?.Any(l =>
                        ItemsModel.LocationListModel.IsInCurrentBranch(l)
                        && string.Equals(l.Location, name, StringComparison.OrdinalIgnoreCase)) == true;
                if (exists)
                {
                    continue;
                }
                // New locations are local and allow sales. A failed save leaves createdAny
                // unchanged, and the loop moves on to the next name.
                var created = await new ItemsModel.LocationModel
                {
                    Location = name,
                    IsNew = true,
                    ShowInLocal = true,
                    locationMore = { AllowSales = true }
                }.SaveLocation();
                if (created)
                {
                    createdAny = true;
                }
            }

            // After any creation the list is reloaded once, not once per name.
            if (createdAny)
            {
                ItemsModel._locationList.LastUpdatedTime = null;
                await LocationList();
                return;
            }

            // Library already has these names (maybe loaded before) — refresh combo bindings.
            bool librarySawNames = names.Any(name =>
                !string.Equals(name, "Main Stock", StringComparison.OrdinalIgnoreCase)
                && ((locations == null || !locations.Any(l => string.Equals(l.Location, name, StringComparison.OrdinalIgnoreCase)))
                    && ItemsModel._locationList.locations?.Any(l =>
                        !l.IsDelete
                        && ItemsModel.LocationListModel.IsInCurrentBranch(l)
                        && string.Equals(l.Location, name, StringComparison.OrdinalIgnoreCase)) == true));
            // This reloads only when a name is in the current branch's library, not deleted, yet
            // missing from this screen's list.
            if (librarySawNames)
            {
                ItemsModel._locationList.LastUpdatedTime = null;
                await LocationList();
            }
        }
    }
}
