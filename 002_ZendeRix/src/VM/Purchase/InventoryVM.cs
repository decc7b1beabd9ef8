/*
 * Drives a purchase entry screen. An entry row (tempData) is filled by item search, barcode scan
 * or list edit, then copied into the cart collection Data, and most cart edits end in
 * OnDataChanged, which recomputes the invoice total, renumbers the rows and rewrites the JSON
 * draft file. Excel import, and a downloadable template with hidden lookup sheets, feed rows into
 * the same cart through AddData. The chosen supplier sets the payment payee, the wallet balance
 * and a default foreign currency, and the FX members reprice the lines when the currency or rate
 * changes. SaveInventory validates the payment, writes item-master changes first and then runs one
 * concatenated SQL batch for variants, batches, inventory lines, invoice details and account
 * transactions, after which it books stock and balance deltas. Drafts are stored per file name and
 * offered again by GetInventoryVMWithDraftSelectionAsync.
 */
using System.IO;
using ZendeRix.VM.Stock;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.SupplierModel;
using System.Data;
using System.Windows.Threading;
using PaymentType = ZendeRix.Constants.PaymentType;
using Path = System.IO.Path;
using global::ClosedXML.Excel;
using static ZendeRix.Models.ItemsModel;
using static System.Net.Mime.MediaTypeNames;
using static ZendeRix.Models.InvetoryModel.inventoryMoreModel;
using System.ComponentModel;
using System.Collections.ObjectModel;
using static ZendeRix.Models.SettingsModel;
using System.ComponentModel.Design;
using WooCommerceNET.WooCommerce.v3;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.SupplierModel;
using static ZendeRix.cs.MessageBox2;
using static ZendeRix.cs.PelbeVanItemHelper;
using Constants = ZendeRix.Constants;
using static global::ZendeRix.Models.InvetoryModel;
using static ZendeRix.Helper.PelbeVanReportsHelper;
using static ZendeRix.Models.BarcodeModel;
using static ZendeRix.Models.SettingsModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using System.Xml.Serialization;
using Timer = System.Timers.Timer;
using MySqlConnector;
using System.Data.Common;
using BarcodeStandard;
using Newtonsoft.Json.Linq;
using ZendeRix;
using ZendeRix.Constants;
using RestSharp;
using System.Text.Json;
using System.IO.Compression;
using MySql.Data.MySqlClient;
using System.Net.Sockets;
using Microsoft.VisualBasic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using ZendeRix.VM.Hrm;
using static ZendeRix.cs.PelbeVanDb;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using ItemsModel = ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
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
        /// Loads a cart row into the entry panel for editing. The row's key values go into
        /// _editSnapshot first, so AddInventory can refill any field that the reload leaves at zero
        /// or empty. tempData becomes a shallow copy of the row. The flags switched off on both the
        /// row and the copy stop item search, amount prediction and recalculation while fields are
        /// written. The method turns AllowCalcs back on and calls OnPurchaseChanged only at the
        /// very end.
        /// </summary>
        public async Task EditData(InventoryData data)
        {
            _editSnapshot = new(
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
            // The search texts are written while AllowSearch is off, so the boxes show the item's
            // code and name without starting a lookup.
            data.UIDSearch = data.Item.code;
            data.NameSearch = data.Item.Name;
            // The copy is edited, not the cart row. The cart row is replaced only later, when
            // AddInventory removes it and appends a copy of tempData.
            tempData = data.ShallowCopy();
            tempData.IsPurchaseEdit = true;
            tempData.AllowCalcs = false;
            tempData.AllowPredictPurchaseAmount = false;
            tempData.AllowSearch = false;
            // Supplier ids are copied across explicitly. SupId falls back from InvDataMore.SupId
            // to InventoryMore.suppId and then to an empty string, and the supplier name falls
            // back to an empty string.
            tempData.InventoryMore.suppId = data.InventoryMore.suppId;
            tempData.InvDataMore.SupId = data.InvDataMore?.SupId ?? data.InventoryMore.suppId ?? string.Empty;
            tempData.InvDataMore.Supplier = data.InvDataMore?.Supplier ?? string.Empty;
            tempData.PurchaseQty = data.PurchaseQty;
            
            // An empty uidx or a temporary UID means the item is not yet in the master, so the
            // edit is treated as a new item rather than as an update of an existing one.
            if((tempData.Item.uidx == "" || tempData.Item.IsTempUID))
            {
                tempData.IsUpdateItem = false;
                tempData.IsNewItem = true;
            }
            // Units are loaded on demand, only when UnitsInDB is still empty, because
            // RefreshAvailableUoMList below builds the unit choices from that list.
            if (!ItemsModel._qtyInList.UnitsInDB.Any())
            {
                await ItemsModel._qtyInList.LoadUnitsInDB();
            }

            tempData.Item.RefreshAvailableUoMList();
            // Item5, Item4 and Item6 of the snapshot hold the row's PurchaseAmt, PurchaseAmtUnit
            // and PurchaseTaxIncl as they were before any of the reload steps ran.
            double taxablenet = _editSnapshot!.Value.Item5;
            double netamtInclSale = _editSnapshot!.Value.Item4;
            bool purchasetaxIncl = _editSnapshot!.Value.Item6;
            double saleAmount = data.OldPurchasePrice;
            // The unit text falls through ToUQC, FromUQC, InventoryMore.UomString, Item.Quantityin
            // and MainUoMString, and ends at NOS. The result is trimmed, and a blank result is
            // also forced to NOS just below.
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
            // MainUoMString wins when it is set, is not NOS and differs from the chain result.
            // Example: the chain gives PCS and MainUoMString is BOX, so BOX is selected. With
            // MainUoMString set to NOS the unit stays PCS.
            if (!string.IsNullOrWhiteSpace(mainUom)
                && !mainUom.Equals("NOS", StringComparison.OrdinalIgnoreCase)
                && !mainUom.Equals(uom, StringComparison.OrdinalIgnoreCase))
            {
                uom = mainUom;
            }
            // A row without a unit for its free quantity gets NOS as its free unit.
            tempData.FreeUoMString = data.UnitOfFree == null ? "NOS" : data.UnitOfFree.ToUQC;
            tempData.IsItemSelected = true;
            // The unit is selected before the amounts are written back. PurchaseAmtUnit is checked
            // again right after, so the row ends with the snapshot values even if the unit change
            // moved them.
            tempData.RefreshPurchaseUnitComboSelection(uom);
            tempData.PurchaseTaxIncl = purchasetaxIncl;
            tempData.PurchaseAmt = taxablenet;
            // If PurchaseAmtUnit drifted from the snapshot by more than 0.0001 during the steps
            // above, it is reset to the snapshot value.
            if (Math.Abs(tempData.PurchaseAmtUnit - netamtInclSale) > 0.0001)
            {
                tempData.PurchaseAmtUnit = netamtInclSale;
            }
            // OldPurchasePrice keeps the row's value when that value is positive. Otherwise it is
            // the unit amount divided by UoMConvert, with 1 as the lowest divisor. Example:
            // PurchaseAmtUnit 120 and UoMConvert 12 give 10, while UoMConvert 0 divides by 1 and
            // gives 120.
            tempData.OldPurchasePrice = saleAmount > 0
                ? saleAmount
                : netamtInclSale / Math.Max(tempData.UoMConvert, 1);
            // Calculations are switched back on only now, so OnPurchaseChanged recomputes the
            // entry row once, from the restored values.
            tempData.AllowCalcs = true;
            tempData.OnPurchaseChanged();
        }
        /// <summary>
        /// Empties the cart and runs OnDataChanged. The total drops to zero and, when drafting is
        /// on, the now empty cart deletes the draft file.
        /// </summary>
        public void ClearData()
        {
            Data.Clear();
            OnDataChanged();
        }
        /// <summary>
        /// Central refresh after a cart change. It is also wired as each row's DataChangedCallback,
        /// so edits inside a row come here too. It recomputes invMore.InvTotal from the three
        /// totals, writes the draft, renumbers SlNo and raises a change for every property.
        /// </summary>
        public void OnDataChanged()
        {
            // The total is rounded away from zero to the currency's decimal count. Example: with 2
            // decimals, a sum of 10.125 becomes 10.13.
            invMore.InvTotal = Math.Round(TotalTaxable + TotalTax + TotalCess, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
            // SaveToDraft runs on every call. Each cart change therefore rewrites the draft file,
            // or deletes it when the cart is empty, as long as drafting is on and no saved invoice
            // is being edited.
            SaveToDraft();
            if (Data != null)
            {
                // SlNo is 1-based and follows the current order of the collection, so moves and
                // removals renumber all rows.
                for (int i = 0; i < Data.Count; i++)
                {
                    Data[i].SlNo = i + 1;
                }
            }
            // An empty property name tells the bindings that every property changed. This
            // refreshes the computed totals, which have no change notification of their own.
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

        /// <summary>
        /// Each read of these command properties builds a new command object. This one opens the
        /// item master editor for the row passed as the parameter, or for tempData when the
        /// parameter is not an InventoryData.
        /// </summary>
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
        /// <summary>
        /// The keyboard shortcut and the add button both run AddToList.
        /// </summary>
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
        /// <summary>
        /// Runs the name search on the entry row and moves focus to the quantity box only when the
        /// search ended with an item selected.
        /// </summary>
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

        /// <summary>
        /// Cancel throws away the recorded item changes and resets the entry row, including its
        /// UID, and then returns focus to the search box.
        /// </summary>
        public ICommand CancelItemCommand
        {
            get => new RelayCommand((obj) =>
            {
                tempData.ChangesInItems.Clear();
                tempData.DisposeWithClearUID();
                FocusEntrySearch?.Invoke();
            });
        }
        /// <summary>
        /// EditData is started without being awaited, so the command returns while the unit list
        /// may still be loading.
        /// </summary>
        public ICommand ListItemEditCommand
        {
            get => new RelayCommand<InventoryData>(
                (obj) =>
                {
                    EditData(obj);
                });
        }
        /// <summary>
        /// Deletes from the list and from the grid both go through RemoveData, which refreshes
        /// totals, numbering and the draft.
        /// </summary>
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
        /// <summary>
        /// Key-up toggles flip the tax-inclusive flags of the entry row. The purchase flag, the
        /// sale-per-unit flag and the sale-per-bundle flag are independent of each other.
        /// </summary>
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
        /// <summary>
        /// Opens the variant type window and then reloads the variant definitions from preferences,
        /// so types defined in the window are offered afterwards.
        /// </summary>
        public ICommand ManageVariantTypeCommand => new RelayCommand(async e =>
        {
            PelbeVanMainHelper2.GetService().OpenVariantTypeWindow();
            await PelbevanPref._itemsVariants.LoadFromPref();
            return;
        });
        public ICommand MultiCodeKeyDownCommand => new RelayCommand<PurchaseVariants>(MultiCodeKeyDown);
        /// <summary>
        /// Closing the variant drop-down marks the entry row's variant as an item variant.
        /// </summary>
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

        /// <summary>
        /// Shows the recorded item changes for a cart row and lets the user save the row as a new
        /// item or as an update of the existing one.
        /// </summary>
        private async void OnShowUpdationsInItemClicked(InventoryData? row)
        {
            // A new row that may not be changed later is left as it is, and no dialog opens.
            if (row!.IsNewItem && !row.CanChangeItemInFuture)
            {
                return;
            }

            var changesDialog = BuildChangesDialog(row);
            var dialogResult = await MessageBox2.GetService().ShowMD(
                changesDialog,
                ZendeRixHelper.SwitchLanguage("ChangesInItem"),
                MessageBoxButton.OK,
                MessageBoxImage.None,
                false,
                ZendeRixHelper.SwitchLanguage("CreatenewItem"),
                ZendeRixHelper.SwitchLanguage("UpdateOldItem"),
                ZendeRixHelper.SwitchLanguage("Close"));

            // Primary means create a new item. The row stops being an update, loses its central
            // sync id and its e-commerce link, and takes the branch choice from the dialog.
            if (dialogResult == MessageBoxResult.Primary)
            {
                row.IsNewItem = true;
                row.IsUpdateItem = false;
                row.CanChangeItemInFuture = true;
                row.Item.moredetails.CentralSyncId = "";
                ClearEcomFromItemMoreDetails(row);
                ApplyUpdateAllBranchesFromDialog(row, changesDialog);
            }
            else if (dialogResult == MessageBoxResult.Secondary)
            {
                // Secondary keeps the existing item and marks it for update. Closing the dialog
                // changes nothing.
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

        /// <summary>
        /// Builds the two-column comparison shown before a row becomes a new or an updated item.
        /// Each ChangesInItems entry becomes a line with its old and new value.
        /// </summary>
        private static MessageBoxValueList BuildChangesDialog(InventoryData? row)
        {
            var components = new List<MessageBoxValueComponent>();
            if (row != null)
            {
                // For a non-null row, ChangesInItems is read directly. A null row yields only the
                // header line.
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

            // The Description/Previous/New header is inserted at position 0 after the loop, so it
            // sits above the change lines.
            components.Insert(0, new MessageBoxValueComponent
            {
                Title = "Description",
                Value1 = "Previous",
                Value2 = "New"
            });

            var dialog = new MessageBoxValueList("", "", components);
            // With central sync enabled, the update-all-branches option is shown and starts
            // ticked.
            if (PelbevanPref._orgRules?.ShowCentralSync == true)
            {
                dialog.ShowUpdateAllBranchesOption = true;
                dialog.UpdateAllBranchesChecked = true;
            }

            return dialog;
        }

        /// <summary>
        /// Copies the dialog's branch choice into AddToCentralSync. Without central sync, or
        /// without item details, nothing is written. When the option was not shown, central sync is
        /// turned on.
        /// </summary>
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
                row.Item.moredetails.AddToCentralSync = true;
            }
        }

        /// <summary>
        /// Tab 0 is the card list, 1 the grid and 2 the AI upload. Only a list tab is remembered as
        /// the return tab, so opening AI while already on AI keeps the earlier value, and
        /// RestorePurchaseListView goes back there.
        /// </summary>
        private void OnOpenPelbeVanPurchaseAiClicked(object? obj)
        {
            if (SelectedPurchaseTab <= 1)
                _returnPurchaseTab = SelectedPurchaseTab;
            SelectedPurchaseTab = 2;
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in exported cells, whatever the
        /// machine's locale. Example: 12.5 is written as "12.5".
        /// </summary>
        private static string FormatDouble(double value)
            => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// NumberStyles.Any with the invariant culture accepts thousands separators, signs and
        /// currency symbols. Example: "1,250.5" parses to 1250.5.
        /// </summary>
        private static bool TryParseDouble(string? value, out double result)
        {
            return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Accepts true/false in any letter case, plus 1, yes and y for true and 0, no and n for
        /// false. Example: "Y" gives true and "0" gives false. "maybe" returns false and leaves
        /// result false, so callers leave their field unchanged.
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
            // Numeric columns write an empty string for zero or negative values, so a blank cell
            // stands for "no value". An unknown header gives an empty string.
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
        /// Turns a cell into plain text for import. Booleans become TRUE or FALSE, numbers use
        /// invariant formatting, dates use the invariant short date pattern and text is trimmed. If
        /// reading the value throws, the formatted string and then the raw string are tried.
        /// </summary>
        private static string ReadExcelCellText(IXLCell cell)
        {
            // Null or empty cells give an empty string, which the importers treat as no value.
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

            // This point is reached when the value is of another kind or when reading it failed.
            var formatted = cell.GetFormattedString(null)?.Trim();
            if (!string.IsNullOrWhiteSpace(formatted))
            {
                return formatted!;
            }

            var fallback = cell.GetString();
            return fallback?.Trim() ?? string.Empty;
        }

        /// <summary>Applies mapped Excel cells. Empty cells do not clear existing AI values.</summary>
        private void ApplyPurchaseExcelCellValue(InventoryData d, string header, string value, bool overwriteEmptyOnly = false)
        {
            // Values that fail to parse are ignored just like blanks. Example: "abc" under Qty
            // keeps the earlier quantity. overwriteEmptyOnly is consulted only for the Unit
            // column.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            switch (header)
            {
                case "Item Name":
                    d.NameSearch = value;
                    break;
                // The typed UID always goes into the search box, but it goes into the item's UID
                // only for a new item. An existing item's identity is never replaced from the
                // sheet.
                case "UID":
                    d.UIDSearch = value.Trim();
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
                // Is sale is mirrored to the item as the text "1" or "0".
                case "Is sale":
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
                // The sales tax is written to three places, and SalesTaxSaved marks the row's own
                // sales tax as set.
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
            // Names are trimmed and de-duplicated ignoring case. Example: "Shelf A" and "shelf a "
            // lead to one location.
            var names = locationNames
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (names.Count == 0)
            {
                return;
            }

            // Both the screen list and the master list are loaded first, because the existence
            // check below consults both of them.
            if (locations == null || locations.Count == 0)
            {
                await LocationList();
            }
            if (!ItemsModel._locationList.locations.Any())
            {
                ItemsModel._locationList.LastUpdatedTime = null;
                await ItemsModel._locationList.LocationList();
            }

            bool createdAny = false;
            foreach (var name in names)
            {
                // Main Stock is the built-in entry that LocationList adds with an empty Id, so it
                // is never created here.
                if (string.Equals(name, "Main Stock", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A name counts as existing when it is in the screen list, or in the master list
                // for the current branch.
                bool exists = locations?.Any(l => string.Equals(l.Location, name, StringComparison.OrdinalIgnoreCase)) == true
                    || ItemsModel._locationList.locations?.Any(l =>
                        ItemsModel.LocationListModel.IsInCurrentBranch(l)
                        && string.Equals(l.Location, name, StringComparison.OrdinalIgnoreCase)) == true;
                if (exists)
                {
                    continue;
                }
                // New locations are saved as local and as allowing sales. A save that reports
                // false is skipped without stopping the loop.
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

            // After any creation, the cached time is cleared and the screen list is rebuilt, so
            // ApplyImportLocationToRow can resolve the ids of the new locations.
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
            // Without creations, a reload still happens when some imported name exists, not
            // deleted and in this branch, in the master list but not in the screen list.
            if (librarySawNames)
            {
                ItemsModel._locationList.LastUpdatedTime = null;
                await LocationList();
            }
        }
    
        /// <summary>
        /// Resolves a location name against the screen's location list and then the
        /// current branch's master Location list. Sets both the location display name and its LocId on the row.
        /// Unknown names keep the typed value.
        /// </summary>
        private void ApplyImportLocationToRow(InventoryData d, string locationName)
        {
            if (string.IsNullOrWhiteSpace(locationName))
                return;

            locationName = locationName.Trim();
            d.InvDataMore.Location = locationName;

            var loc = locations?.FirstOrDefault(l =>
                          string.Equals(l.Location, locationName, StringComparison.OrdinalIgnoreCase));

            // The master list lookup skips deleted entries and locations of other branches. The
            // screen list is tried first.
            loc ??= ZendeRix.Models.ItemsModel._locationList.locations?.FirstOrDefault(l =>
                          !l.IsDelete &&
                          ZendeRix.Models.ItemsModel.LocationListModel.IsInCurrentBranch(l) &&
                          string.Equals(l.Location, locationName, StringComparison.OrdinalIgnoreCase));

            // On a match, the stored spelling replaces the typed one and the LocId is set.
            // Example: "shelf a" becomes the library's "Shelf A".
            if (loc != null)
            {
                d.InvDataMore.Location = loc.Location;
                d.InvDataMore.LocationId = loc.LocId;
            }
        }


        /// <summary>
        /// Maps blank, "no", "nos" and "n" in any letter case to NOS. Anything else is kept,
        /// trimmed. Example: " kg " becomes "kg".
        /// </summary>
        private static string NormalizeImportUnit(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "NOS";
            var u = value.Trim();
            if (string.Equals(u, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(u, "nos", StringComparison.OrdinalIgnoreCase)
                || string.Equals(u, "n", StringComparison.OrdinalIgnoreCase))
                return "NOS";
            return u;
        }


        /// <summary>
        /// Returns the sheet column of the first alias of canonicalHeader found in headerMap, or -1
        /// if none is found. Aliases are tried in array order, and a header without aliases is
        /// looked up by its own name. Example: a sheet headed "Quantity" in column 3 gives 3 for
        /// "Qty". Callers test for a value above 0.
        /// </summary>
        private static int FindHeaderColumn(Dictionary<string, int> headerMap, string canonicalHeader)
        {
            if (!PurchaseExcelHeaderAliases.TryGetValue(canonicalHeader, out var aliases))
                aliases = new[] { canonicalHeader };

            foreach (var alias in aliases)
            {
                if (headerMap.TryGetValue(alias, out var col))
                    return col;
            }
            return -1;
        }

        /// <summary>
        /// Exports the purchase import template. Only an explicit ExportPower of false blocks the
        /// export; a missing setting lets it through. Data is loaded on the calling thread, the
        /// workbook is built and saved on a worker thread, and the message tells whether the file
        /// landed at the chosen path or under another name.
        /// </summary>
        private async Task OnDownloadPurchaseTemplateClicked(object obj)
        {
            if (PelbevanPref._accessLimit.Miscelle?.ExportPower == false)
            {
                MessageBox2.GetService().Alert(
                    "Access Limited.",
                    "",
                    Constants.MessageType.Notification);
                return;
            }

            try
            {
                var path = await PelbeVanHelper2.GetService().OpenSaveFileDialog(
                    "Excel 2007 and later|*.xlsx",
                    "Purchase_Import_Template.xlsx");

                if (string.IsNullOrWhiteSpace(path))
                    return;

                // Make sure the item list is loaded for the hidden lookup sheet.
                if (ZendeRix.Models.ItemsModel._itemList?.ItemList == null ||
                    !ZendeRix.Models.ItemsModel._itemList.ItemList.Any())
                {
                    // Items are loaded only when the cached list is empty. Categories are reloaded
                    // on every export, so the department and category lists reflect current data.
                    await ZendeRix.cs.PelbeVanItemHelper.LoadItems();
                }

                // Load categories so Dept/Category dropdowns are populated from live data.
                await ZendeRix.Models.ItemsModel._itemCategory.LoadCategories();
                // The select lists are built here on the calling thread. The master item list is
                // read inside the worker task.
                var selectLists = GetPurchaseTemplateSelectLists();

                var savedPath = await Task.Run(() =>
                {
                    var masters = GetPurchaseTemplateMasterItems();
                    using var wb = BuildBlankPurchaseTemplateWithHiddenItemLookup(masters, selectLists);
                    return SavePurchaseWorkbookToPath(wb, path);
                });

                // Equal full paths, compared ignoring case, also count as saved, in case the
                // helper returned the same file spelled differently.
                var saved = savedPath == path ||
                            System.IO.Path.GetFullPath(savedPath).Equals(
                                System.IO.Path.GetFullPath(path),
                                StringComparison.OrdinalIgnoreCase);

                MessageBox2.GetService().ShowS(
                    saved
                        ? "Excel template downloaded successfully.\n" +
                          "1) Click Item Name and press Alt+↓ (or the dropdown arrow).\n" +
                          "2) Type to jump (e.g. tod), select the item — price/tax/unit/Dept/Category/Brand/etc. autofill.\n" +
                          "3) Or pick Dept first, then Category (filtered), then Sub category (filtered), then Brand.\n" +
                          "4) Enter Qty, then Import."
                        : $"File is open in another program.\nSaved as:\n{savedPath}",
                    "Download template",
                    2);
            }
            catch (IOException)
            {
                // An IOException here means the target could not be written even under the
                // alternative name.
                MessageBox2.GetService().ShowE(
                    "Cannot save the template because the file is open in Excel or another program.\n" +
                    "Close the file and try again.",
                    "",
                    2);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(
                    ex.Message,
                    "",
                    2);
            }
        }



        /// <summary>Dept, Category (all within dept), Sub category per dept→category, Brand (with known items).</summary>
        private static PurchaseTemplateSelectLists GetPurchaseTemplateSelectLists()
        {
            // Departments come from DepartmentList, trimmed, de-duplicated ignoring case and
            // sorted. Each department gets an empty category list up front, so departments without
            // categories still appear.
            var lists = new PurchaseTemplateSelectLists();

            var deptsFromCats = ZendeRix.Models.ItemsModel._itemCategory?.DepartmentList
                ?.Select(d => d.Category)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            lists.Depts.AddRange(deptsFromCats);

            foreach (var dept in deptsFromCats)
                lists.CategoriesByDept[dept] = new List<string>();

            // Categories with a blank department or a blank name are skipped. A department seen
            // only here is added to Depts and gets its own list.
            if (ZendeRix.Models.ItemsModel._itemCategory?.CategoryList != null)
            {
                foreach (var cat in ZendeRix.Models.ItemsModel._itemCategory.CategoryList)
                {
                    var dept = cat.Category?.Trim() ?? string.Empty;
                    var main = cat.Main?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(dept) || string.IsNullOrWhiteSpace(main))
                        continue;

                    if (!lists.CategoriesByDept.TryGetValue(dept, out var catList))
                    {
                        catList = new List<string>();
                        lists.CategoriesByDept[dept] = catList;
                        if (!lists.Depts.Contains(dept, StringComparer.OrdinalIgnoreCase))
                            lists.Depts.Add(dept);
                    }

                    // Each category appears once per department, compared ignoring case.
                    if (!catList.Contains(main, StringComparer.OrdinalIgnoreCase))
                        catList.Add(main);
                }
            }

            foreach (var kv in lists.CategoriesByDept)
                kv.Value.Sort(StringComparer.OrdinalIgnoreCase);

            // Sub categories are grouped under the SubKey of department and category. This is the
            // same "dept|category" text the sheet builds from its department and category cells.
            if (ZendeRix.Models.ItemsModel._itemCategory?.SubCategoryList != null)
            {
                foreach (var sub in ZendeRix.Models.ItemsModel._itemCategory.SubCategoryList)
                {
                    var dept = sub.Category?.Trim() ?? string.Empty;
                    var cat = sub.Main?.Trim() ?? string.Empty;
                    var subName = sub.Sub?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(dept) || string.IsNullOrWhiteSpace(cat) || string.IsNullOrWhiteSpace(subName))
                        continue;

                    var key = PurchaseTemplateSelectLists.SubKey(dept, cat);
                    if (!lists.SubsByDeptCategory.TryGetValue(key, out var subs))
                    {
                        subs = new List<string>();
                        lists.SubsByDeptCategory[key] = subs;
                    }

                    if (!subs.Contains(subName, StringComparer.OrdinalIgnoreCase))
                        subs.Add(subName);
                }
            }

            foreach (var kv in lists.SubsByDeptCategory)
                kv.Value.Sort(StringComparer.OrdinalIgnoreCase);

            // Depts is sorted again because departments found only in CategoryList were appended
            // at the end.
            lists.Depts.Sort(StringComparer.OrdinalIgnoreCase);

            // Brands come from the item list, so only brands used by some item are offered.
            var brandsFromItems = ZendeRix.Models.ItemsModel._itemList?.ItemList
                ?.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Brand))
                .Select(x => x.Brand.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            lists.Brands.AddRange(brandsFromItems);
            return lists;
        }


        /// <summary>
        /// Items to hide in <c>_ItemLookup</c> — parent/standalone lines only (matches app list behaviour).
        /// </summary>
        private static List<ZendeRix.Models.ItemsModel.ItemsMain> GetPurchaseTemplateMasterItems()
        {
            // Keeps items that are not null, not disabled and named, that have porc equal to 0
            // and, when details exist, are not child, variant or service items. The result is
            // ordered by name ignoring case. A missing list gives an empty list.
            return ZendeRix.Models.ItemsModel._itemList?.ItemList
                       ?.Where(x =>
                           x != null &&
                           !x.IsDisable &&
                           !string.IsNullOrWhiteSpace(x.Name) &&
                           x.porc == 0 &&
                           (x.moredetails == null ||
                            (!x.moredetails.isChild && !x.moredetails.isVariant && !x.moredetails.isService)))
                       .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                       .ToList()
                   ?? new List<ZendeRix.Models.ItemsModel.ItemsMain>();
        }


        /// <summary>
        /// Builds the purchase import template with a hidden item lookup sheet (one row per master item)
        /// and dependent dropdown lists.
        /// </summary>
        private XLWorkbook BuildBlankPurchaseTemplateWithHiddenItemLookup(
            List<ZendeRix.Models.ItemsModel.ItemsMain> masters = null,
            PurchaseTemplateSelectLists selectLists = null)
        {
            // Three sheets are made: the visible Purchase sheet, _ItemLookup with one row per
            // item, and _Lists for the dropdown sources. The last two are hidden at the end.
            var wb = new XLWorkbook();
            var wsPurchase = wb.Worksheets.Add("Purchase");
            var wsLookup = wb.Worksheets.Add("_ItemLookup");
            var wsLists = wb.Worksheets.Add("_Lists");

            // 1) Build the hidden item lookup sheet.
            var lookupHeaders = new[]
            {
                "Item Name", "UID", "HSN", "Dept", "Category", "Sub category", "Brand", "Part no",
                "Purchase price", "Purchase tax %", "Unit", "Is sale",
                "Selling price", "Sales tax %", "Online price", "MRP", "Location"
            };

            for (int i = 0; i < lookupHeaders.Length; i++)
            {
                var cell = wsLookup.Cell(1, i + 1);
                cell.SetValue(lookupHeaders[i]);
                cell.Style.Font.Bold = true;
            }

            // Null arguments fall back to the current master items and to empty select lists. With
            // empty lists, no department or brand dropdowns are added.
            masters ??= GetPurchaseTemplateMasterItems();
            selectLists ??= new PurchaseTemplateSelectLists();

            // 2) Fill one row per item for the lookup formulas.
            int moneyDp = Math.Max(
                0,
                PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2);
            // The global tax-inclusive settings are read once before the loop. The decimal count
            // above defaults to 2 when the currency list is not loaded, and never goes below 0.
            var inclPurchase = InvSet.PurchaseIncl;
            var inclSale = InvSet.SaleIncl;

            int lookupRow = 2;
            foreach (var m in masters)
            {
                // A price is written tax-inclusive when either the global setting or the item's
                // own flag says so. Example: SaleIncl off and SPInclTax on writes SellingPriceWtax
                // for that item.
                var purchaseInclForRow = inclPurchase || m.BPInclTax;
                var saleInclForRow = inclSale || m.SPInclTax;

                var buyEx = purchaseInclForRow
                    ? Math.Round(m.BuyingPriceWtax, moneyDp)
                    : Math.Round(m.BuyingPrice, moneyDp);

                // The purchase tax is the item's separate purchase tax only when PurchaseTaxDiff
                // is set; otherwise it is the VAT.
                var purchaseTax = m.moredetails?.PurchaseTaxDiff == true
                    ? m.moredetails.PurchaseTax
                    : m.VAT;

                var sellEx = saleInclForRow
                    ? Math.Round(m.SellingPriceWtax, moneyDp)
                    : Math.Round(m.SellingPrice, moneyDp);

                var online = Math.Round(m.SellingPrice1, moneyDp);

                var unitText = string.IsNullOrWhiteSpace(m.Quantityin)
                    ? "NOS"
                    : m.Quantityin.Trim();

                // Columns match lookup header order: A Item Name … Q Location
                wsLookup.Cell(lookupRow, 1).SetValue(m.Name ?? string.Empty);
                wsLookup.Cell(lookupRow, 2).SetValue(m.uidx ?? string.Empty);
                wsLookup.Cell(lookupRow, 3).SetValue(m.NameAli ?? string.Empty);
                wsLookup.Cell(lookupRow, 4).SetValue(m.Category ?? string.Empty);
                wsLookup.Cell(lookupRow, 5).SetValue(m.main ?? string.Empty);
                wsLookup.Cell(lookupRow, 6).SetValue(m.sub ?? string.Empty);
                wsLookup.Cell(lookupRow, 7).SetValue(m.Brand ?? string.Empty);
                wsLookup.Cell(lookupRow, 8).SetValue(m.moredetails?.StockDetails?.Part ?? string.Empty);
                // Zero or negative amounts leave the lookup cell empty.
                if (buyEx > 0)
                    wsLookup.Cell(lookupRow, 9).SetValue(buyEx);
                if (purchaseTax > 0)
                    wsLookup.Cell(lookupRow, 10).SetValue(purchaseTax);
                wsLookup.Cell(lookupRow, 11).SetValue(unitText);
                wsLookup.Cell(lookupRow, 12).SetValue(m.AllowSales);
                if (sellEx > 0)
                    wsLookup.Cell(lookupRow, 13).SetValue(sellEx);
                if (m.VAT > 0)
                    wsLookup.Cell(lookupRow, 14).SetValue(m.VAT);
                if (online > 0)
                    wsLookup.Cell(lookupRow, 15).SetValue(online);
                if (m.MRP > 0)
                    wsLookup.Cell(lookupRow, 16).SetValue(Math.Round(m.MRP, moneyDp));
                // Every lookup row gives Main Stock as its location.
                wsLookup.Cell(lookupRow, 17).SetValue("Main Stock");

                lookupRow++;
            }

            // With no items the ranges still end at row 2, so the named ranges and formulas point
            // at a valid one-row range.
            int lastLookupRow = Math.Max(2, lookupRow - 1);
            int lastLookupCol = lookupHeaders.Length;

            // Dept → Category → Sub category dropdowns depend on each other via INDIRECT over named ranges on _Lists.
            AddPurchaseCascadeListsAndValidations(wb, wsPurchase, wsLists, selectLists, 500);

            // Named ranges are tried first. If adding them throws, the formulas and validation
            // fall back to absolute references. Example: 40 items give '_ItemLookup'!$A$2:$Q$41.
            bool lookupNamedRanges = false;
            try
            {
                wb.DefinedNames.Add("ItemNames", wsLookup.Range(2, 1, lastLookupRow, 1));
                wb.DefinedNames.Add("ItemLookup", wsLookup.Range(2, 1, lastLookupRow, lastLookupCol));
                lookupNamedRanges = true;
            }
            catch
            {
                // Fall back to plain range refs in formulas below.
            }

            string lookupRangeRef = lookupNamedRanges
                ? "ItemLookup"
                : "'_ItemLookup'" + $"!$A$2:${GetExcelColumnLetter(lastLookupCol)}${lastLookupRow}";

            // 3) Build visible import header.
            for (int i = 0; i < PurchaseExcelBaseHeaders.Length; i++)
            {
                var cell = wsPurchase.Cell(1, i + 1);
                cell.SetValue(PurchaseExcelBaseHeaders[i]);
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.LightGray;
            }
            // Column A, where the item name is picked, is highlighted yellow; the other headers
            // are grey.
            wsPurchase.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.LightYellow;

            // Autofill formulas for every data row (A is user-entered; mapped columns come from lookup).
            const int FormulaRows = 500;
            // Formulas cover 500 data rows, which are sheet rows 2 to 501.
            const int LastDataRow = FormulaRows + 1;
            // Entry c-1 gives the _ItemLookup column that VLOOKUP returns for Purchase column c. A
            // 0 leaves the cell for the user to type, and columns past the end of the array count
            // as 0.
            var lookupColForPurchaseColumn = new[]
            {
                0, // A Item Name (user)
                2, // B UID
                3, // C HSN
                4, // D Dept
                5, // E Category
                6, // F Sub category
                7, // G Brand
                8, // H Part no
                0, // I Quantity (user)
                9, // J Purchase price
                10, // K Purchase tax %
                11, // L Unit
                0, // M Sale price (user)
                12, // N Is sale
                13, // O Selling price
                14, // P Sales tax %
                15, // Q Online price
                16, // R MRP
                17  // S Location
            };

            for (int r = 2; r <= LastDataRow; r++)
            {
                for (int c = 1; c <= PurchaseExcelBaseHeaders.Length; c++)
                {
                    var lookupCol = c - 1 < lookupColForPurchaseColumn.Length
                        ? lookupColForPurchaseColumn[c - 1]
                        : 0;
                    if (lookupCol <= 0)
                        continue;

                    var purchaseCell = wsPurchase.Cell(r, c);
                    // Example for row 7 and lookup column 9:
                    // =IF($A7="","",IFERROR(VLOOKUP($A7,ItemLookup,9,FALSE),"")). The cell stays
                    // blank until a name is chosen. FALSE demands an exact name match, and IFERROR
                    // blanks names that are not found.
                    purchaseCell.FormulaA1 =
                        $"=IF($A{r}=\"\",\"\"," +
                        $"IFERROR(VLOOKUP($A{r},{lookupRangeRef},{lookupCol},FALSE),\"\"))";
                }
            }

            // Item Name dropdown from the lookup sheet.
            if (masters.Count > 0)
            {
                // The item name dropdown is added only when there are items, and errors are
                // ignored so the template still saves. With ShowErrorMessage off, names outside
                // the list can still be typed.
                try
                {
                    var dvCell = wsPurchase.Range($"A2:A{LastDataRow}").CreateDataValidation();
                    dvCell.IgnoreBlanks = true;
                    dvCell.InCellDropdown = true;
                    dvCell.ShowErrorMessage = false;
                    if (lookupNamedRanges)
                        dvCell.List("=ItemNames", inCellDropdown: true);
                    else
                        dvCell.List(wsLookup.Range(2, 1, lastLookupRow, 1), inCellDropdown: true);
                }
                catch
                {
                }
            }

            wsLookup.Columns().AdjustToContents();
            wsLists.Columns().AdjustToContents();
            wsPurchase.Columns().AdjustToContents();
            // Column A is widened to at least 28 so that item names are readable.
            wsPurchase.Column(1).Width = Math.Max(wsPurchase.Column(1).Width, 28);

            wsLookup.Visibility = XLWorksheetVisibility.Hidden;
            wsLists.Visibility = XLWorksheetVisibility.Hidden;
            // Position 1 makes Purchase the first sheet, which is the one the import reads as
            // worksheet 1.
            wsPurchase.Position = 1;
            return wb;
        }


        /// <summary>
        /// Writes Dept, Brand and per-department category / sub category lists to <c>_Lists</c> (lists from column J on),
        /// names them and adds dependent dropdowns to the purchase sheet. Returns whether the named ranges were created.
        /// </summary>
        private static bool AddPurchaseCascadeListsAndValidations(
            XLWorkbook wb,
            IXLWorksheet purchaseWs,
            IXLWorksheet listsWs,
            PurchaseTemplateSelectLists selectLists,
            int formulaRows)
        {
            // Dept master list (_Lists A)
            listsWs.Cell(1, 1).SetValue("Dept");
            // Layout of _Lists: A holds departments, B brands, C a single blank cell for
            // _EmptyList, D and E the department-to-range map, G and H the sub-key-to-range map,
            // and one list per column from J on.
            listsWs.Cell(1, 1).Style.Font.Bold = true;
            for (int i = 0; i < selectLists.Depts.Count; i++)
                listsWs.Cell(i + 2, 1).SetValue(selectLists.Depts[i]);

            // Brand master list (_Lists B, if any)
            listsWs.Cell(1, 2).SetValue("Brand");
            listsWs.Cell(1, 2).Style.Font.Bold = true;
            for (int i = 0; i < selectLists.Brands.Count; i++)
                listsWs.Cell(i + 2, 2).SetValue(selectLists.Brands[i]);

            // _EmptyList gives INDIRECT a valid target when a department or key has no list, so
            // the dropdown shows a blank entry.
            listsWs.Cell(1, 3).SetValue("_EmptyList");
            listsWs.Cell(2, 3).SetValue(string.Empty);

            // Example with departments Food and Toys: Food's categories go to column J under the
            // name Cat_1 and Toys' to K as Cat_2. Sub category lists continue from L as Sub_1,
            // Sub_2 and so on.
            int nameCol = 10;                 // first list column (J)
            int nameRow = 0;
            var catRangeNameByDept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var dept in selectLists.Depts)
            {
                selectLists.CategoriesByDept.TryGetValue(dept, out var cats);
                cats ??= new List<string>();
                nameRow++;
                var rangeName = $"Cat_{nameRow}";

                listsWs.Cell(1, nameCol).SetValue(rangeName);
                listsWs.Cell(1, nameCol).Style.Font.Bold = true;
                // A department without categories still gets a one-cell range holding a blank, so
                // its name exists for INDIRECT.
                var needRows = Math.Max(1, cats.Count);
                if (cats.Count == 0)
                    listsWs.Cell(2, nameCol).SetValue(string.Empty);
                else
                    for (int i = 0; i < cats.Count; i++)
                        listsWs.Cell(i + 2, nameCol).SetValue(cats[i]);

                // A name that cannot be added is skipped without stopping the loop.
                try
                {
                    wb.DefinedNames.Add(rangeName, listsWs.Range(2, nameCol, needRows+ 1, nameCol));
                }
                catch { }

                // The dictionary ignores case, so the department lookups below match whatever case
                // selectLists.Depts used.
                catRangeNameByDept[dept] = rangeName;
                nameCol++; // next dept in next column (J, K, L…)
            }

            // Sub-dependent staging:
            //  D/E = dept ↔ range, G/H = dept|cat key ↔ range name
            listsWs.Cell(1, 4).SetValue("DeptMap");
            listsWs.Cell(1, 5).SetValue("CatRange");
            listsWs.Cell(1, 4).Style.Font.Bold = true;
            listsWs.Cell(1, 5).Style.Font.Bold = true;
            for (int i = 0; i < selectLists.Depts.Count; i++)
            {
                var dept = selectLists.Depts[i];
                listsWs.Cell(i + 2, 4).SetValue(dept);
                // Each department row maps to its Cat_ name. A department without one maps to
                // _EmptyList.
                listsWs.Cell(i + 2, 5).SetValue(catRangeNameByDept.TryGetValue(dept, out var rn) ? rn : "_EmptyList");
            }

            int subIndex = 0;
            var subRanges = new List<(string key, string rangeName)>();
            // Keys are ordered ignoring case and empty lists are skipped, so the Sub_ numbers
            // follow the sorted key order.
            var arrSubKeys = selectLists.SubsByDeptCategory.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var kv in arrSubKeys)
            {
                if (kv.Value == null || kv.Value.Count == 0)
                    continue;

                subIndex++;
                var rangeName = $"Sub_{subIndex}";
                listsWs.Cell(1, nameCol).SetValue(rangeName);
                listsWs.Cell(1, nameCol).Style.Font.Bold = true;
                for (int i = 0; i < kv.Value.Count; i++)
                    listsWs.Cell(i + 2, nameCol).SetValue(kv.Value[i]);

                try
                {
                    wb.DefinedNames.Add(rangeName, listsWs.Range(2, nameCol, kv.Value.Count + 1, nameCol));
                }
                catch { }

                subRanges.Add((kv.Key, rangeName));
                nameCol++; // each sub-category list in its own column
            }

            listsWs.Cell(1, 7).SetValue("SubMapKey");
            listsWs.Cell(1, 8).SetValue("SubRange");
            listsWs.Cell(1, 7).Style.Font.Bold = true;
            listsWs.Cell(1, 8).Style.Font.Bold = true;
            for (int i = 0; i < subRanges.Count; i++)
            {
                listsWs.Cell(i + 2, 7).SetValue(subRanges[i].key);
                listsWs.Cell(i + 2, 8).SetValue(subRanges[i].rangeName);
            }

            // cascadeByFormula becomes true only if every workbook-level name here was added. A
            // failure turns off the INDIRECT dropdowns below and makes the department and brand
            // lists use direct ranges.
            bool cascadeByFormula = false;
            try
            {
                wb.DefinedNames.Add("_EmptyList", listsWs.Range(2, 3, 2, 3));
                if (selectLists.Depts.Count > 0)
                {
                    wb.DefinedNames.Add("DeptList",  listsWs.Range(2, 1, selectLists.Depts.Count + 1, 1));
                    wb.DefinedNames.Add("DeptCatMap", listsWs.Range(2, 4, selectLists.Depts.Count + 1, 5));
                }
                if (subRanges.Count > 0)
                    wb.DefinedNames.Add("SubKeyMap", listsWs.Range(2, 7, subRanges.Count + 1, 8));
                if (selectLists.Brands.Count > 0)
                    wb.DefinedNames.Add("BrandList", listsWs.Range(2, 2, selectLists.Brands.Count + 1, 2));
                cascadeByFormula = true;
            }
            catch
            {
                cascadeByFormula = false;
            }

            if (selectLists.Depts.Count > 0)
            {
                try
                {
                    // Validations cover rows 2 to formulaRows+1, the same span as the lookup
                    // formulas when 500 is passed.
                    var dvDept = purchaseWs.Range($"D2:D{formulaRows + 1}").CreateDataValidation();
                    dvDept.IgnoreBlanks = true;
                    dvDept.InCellDropdown = true;
                    dvDept.ShowErrorMessage = false;
                    if (cascadeByFormula)
                        dvDept.List("=DeptList", inCellDropdown: true);
                    else
                        dvDept.List(listsWs.Range(2, 1, selectLists.Depts.Count + 1, 1), inCellDropdown: true);
                }
                catch { }
            }

            if (selectLists.Depts.Count > 0 && cascadeByFormula)
            {
                try
                {
                    var dvCat = purchaseWs.Range($"E2:E{formulaRows + 1}").CreateDataValidation();
                    dvCat.IgnoreBlanks = true;
                    dvCat.InCellDropdown = true;
                    dvCat.ShowErrorMessage = false;
                    // The formula is written for row 2 with a relative row, so each row's category
                    // list follows its own department. Example: D9 holds Toys, VLOOKUP finds
                    // Cat_2, and INDIRECT turns that name into Toys' column on _Lists.
                    dvCat.List("=INDIRECT(IFERROR(VLOOKUP($D2,DeptCatMap,2,FALSE),\"_EmptyList\"))", inCellDropdown: true);
                }
                catch { }
            }

            if (subRanges.Count > 0 && cascadeByFormula)
            {
                try
                {
                    var dvSub = purchaseWs.Range($"F2:F{formulaRows + 1}").CreateDataValidation();
                    dvSub.IgnoreBlanks = true;
                    dvSub.InCellDropdown = true;
                    dvSub.ShowErrorMessage = false;
                    // Department and category are joined with "|" exactly as SubKey joins them.
                    // Example: "Food" and "Snacks" look up the key Food|Snacks.
                    dvSub.List("=INDIRECT(IFERROR(VLOOKUP($D2&\"|\"&$E2,SubKeyMap,2,FALSE),\"_EmptyList\"))", inCellDropdown: true);
                }
                catch { }
            }

            if (selectLists.Brands.Count > 0)
            {
                try
                {
                    var dvBrand = purchaseWs.Range($"G2:G{formulaRows + 1}").CreateDataValidation();
                    dvBrand.IgnoreBlanks = true;
                    dvBrand.InCellDropdown = true;
                    dvBrand.ShowErrorMessage = false;
                    if (cascadeByFormula)
                        dvBrand.List("=BrandList", inCellDropdown: true);
                    else
                        dvBrand.List(listsWs.Range(2, 2, selectLists.Brands.Count + 1, 2), inCellDropdown: true);
                }
                catch { }
            }

            // Reports whether the formula-based names were all created. The template builder does
            // not read this result.
            return cascadeByFormula;
        }


        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. Example: 28 becomes
        /// 27, giving B; 27/26 is 1, which becomes 0 and gives A, so the result is AB. Zero or a
        /// negative number gives A.
        /// </summary>
        private static string GetExcelColumnLetter(int columnNumber)
        {
            if (columnNumber <= 0) return "A";
            var result = string.Empty;
            while (columnNumber > 0)
            {
                columnNumber--;
                var letter = (char)('A' + columnNumber % 26);
                result = letter + result;
                columnNumber /= 26;
            }
            return result;
        }

        /// <summary>
        /// Saves through a temporary file that is then copied to the target, and returns the path
        /// actually written. When that copy fails with an IOException, for example because the
        /// target is open, the file is copied beside it with a timestamp suffix.
        /// </summary>
        private static string SavePurchaseWorkbookToPath(ClosedXML.Excel.XLWorkbook wb, string path)
        {
            var dir = Path.GetDirectoryName(path);
            // A bare file name has no directory, so the file goes to My Documents. The directory
            // is created when missing.
            if (string.IsNullOrWhiteSpace(dir))
                dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            Directory.CreateDirectory(dir);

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
                    // Example: Purchase_Import_Template.xlsx in use becomes
                    // Purchase_Import_Template_ followed by the local time as yyyyMMdd_HHmmss and
                    // .xlsx. Because overwrite is false, a second clash within the same second
                    // throws.
                    var alt = Path.Combine(dir, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
                    File.Copy(tempPath, alt, overwrite: false);
                    return alt;
                }
            }
            finally
            {
                // The temporary file is removed whatever happened, and a failed delete is ignored
                // so that it cannot hide the result.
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


        /// <summary>
        /// Imports rows from an xlsx or xlsm file into the cart. Parsed rows go through
        /// AddData(InventoryData), which adds copies and follows CartOrderLastToTop. One
        /// OnDataChanged at the end redrafts and renumbers the cart.
        /// </summary>
        private async Task OnImportPurchaseClicked(object obj)
        {
            try
            {
                var file = (await
                    PelbeVanHelper2.GetService()
                        .OpenOpenFileDialog(
                            "Excel 2007 and later|*.xlsx|Excel Macro-Enabled|*.xlsm")).Item1;
                // A cancelled dialog gives an empty name, which ends the import quietly.
                if (string.IsNullOrWhiteSpace(file))
                    return;

                var importedRows = await ParsePurchaseImportRowsAsync(file);
                if (importedRows.Count == 0)
                {
                    MessageBox2.GetService().ShowN("No valid rows found in the Excel file.");
                    return;
                }

                foreach (var imported in importedRows)
                    await AddData(imported);

                OnDataChanged();
                MessageBox2.GetService().ShowS($"Added {importedRows.Count} item(s) to purchase cart.", "Import Excel");
            }
            catch (IOException)
            {
                // An IOException is reported as a locked file; other errors show their own
                // message.
                MessageBox2.GetService().ShowE("Cannot read the Excel file because it is open in Excel or another program.\nClose the file and try again.");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }


        /// <summary>
        /// Opens the file with read, write and delete sharing, so a workbook still open in another
        /// program can be read. It copies the file into memory and builds the workbook from that
        /// copy; the file handle is released when the method returns.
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


        /// <summary>
        /// Reads the first worksheet on a worker thread into (item name, header-to-text) pairs.
        /// Then each pair becomes a cart row: the item is resolved from the master, the sheet
        /// values are applied, defaults are filled in, new items get reserved UIDs, and
        /// calculations run once.
        /// </summary>
        private async Task<List<InventoryData>> ParsePurchaseImportRowsAsync(string path)
        {
            var parsed = await Task.Run(() =>
                {
                    var rows = new List<(string itemName, Dictionary<string, string> values)>();
                    using var wb = OpenPurchaseExcelForImport(path);
                    var ws = wb.Worksheet(1);
                    var headerRow = ws.FirstRowUsed();
                    if (headerRow == null)
                        return rows;

                    // Header texts must be unique ignoring case. ToDictionary throws on a repeat,
                    // and OnImportPurchaseClicked shows that as an error. Each header maps to its
                    // 1-based column number.
                    var headers = ((ClosedXML.Excel.IXLRangeBase)headerRow).CellsUsed()
                        .ToDictionary(c => c.GetString().Trim(), c => c.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);

                    var itemColumn = FindHeaderColumn(headers, "Item Name");
                    var typeColumn = headers.TryGetValue("Type to search", out var typeCol) ? typeCol : -1;
                    // A sheet with neither an item-name column nor a "Type to search" column
                    // yields no rows.
                    if (itemColumn < 0 && typeColumn < 0)
                        return rows;

                    var lastRow = ws.LastRowUsed()?.RowNumber() ?? headerRow.RowNumber();
                    // Rows are read from just below the header row down to the last used row, and
                    // empty rows are skipped.
                    for (var r = headerRow.RowNumber() + 1; r <= lastRow; r++)
                    {
                        var row = ws.Row(r);
                        if (((ClosedXML.Excel.IXLRangeBase)row).IsEmpty())
                            continue;

                        var itemName = itemColumn > 0 ? ReadExcelCellText(row.Cell(itemColumn)) : string.Empty;
                        // Text starting with "=" is treated as an unresolved formula and is not
                        // used as a name. The "Type to search" column is then tried.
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
                            // When no name is found but a UID is, the UID stands in as the item
                            // name, so the row can still be matched by code.
                            itemName = uid;
                        }

                        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var header in PurchaseExcelBaseHeaders)
                        {
                            var col = FindHeaderColumn(headers, header);
                            // Missing columns give empty strings, which
                            // ApplyPurchaseExcelCellValue ignores.
                            values[header] = col > 0 ? ReadExcelCellText(row.Cell(col)) : string.Empty;
                        }

                        values["Item Name"] = itemName;
                        if (!string.IsNullOrWhiteSpace(uid) && !uid.StartsWith('='))
                            values["UID"] = uid;

                        // The selling price is read again only when the first read came back
                        // blank.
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

            // The master item list is loaded before rows are matched against it.
            if (ZendeRix.Models.ItemsModel._itemList?.ItemList == null ||
                !ZendeRix.Models.ItemsModel._itemList.ItemList.Any())
            {
                await PelbeVanItemHelper.LoadItems();
            }

            // Locations named in the sheet are created first, so ApplyImportLocationToRow below
            // can resolve their ids.
            await EnsureLocationsFromImportAsync(parsed.Select(p => p.values.GetValueOrDefault("Location", string.Empty)));

            var result = new List<InventoryData>();
            // UIDs handed out during this import are collected so that each new item gets a
            // different one.
            var reservedImportUids = new List<string>();
            foreach (var (itemName, values) in parsed)
            {
                // Each row starts from the inventory settings for the sale flag and the
                // tax-inclusive prices. Search is off, so writing the name does not open a lookup.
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
                // The row is filled from the item master before the sheet values are applied, so
                // sheet values override master values.
                await AutofillImportRowFromDatabaseAsync(invRow, itemName, rowUid);

                foreach (var header in PurchaseExcelBaseHeaders)
                {
                    // Is sale, Selling price, Sales tax % and Location are skipped here. Location
                    // is applied right after this loop, and the other three follow it in a fixed
                    // order.
                    if (header == "Is sale" || header == "Selling price" || header == "Sales tax %" || header == "Location")
                        continue;

                    ApplyPurchaseExcelCellValue(invRow, header, values.GetValueOrDefault(header, string.Empty));
                }

                ApplyImportLocationToRow(invRow, values.GetValueOrDefault("Location", string.Empty));

                ApplyPurchaseExcelCellValue(invRow, "Is sale", values.GetValueOrDefault("Is sale", string.Empty));
                ApplyPurchaseExcelCellValue(invRow, "Sales tax %", values.GetValueOrDefault("Sales tax %", string.Empty));
                ApplyPurchaseExcelCellValue(invRow, "Selling price", values.GetValueOrDefault("Selling price", string.Empty));

                // A zero or negative quantity becomes 1, and a blank unit becomes NOS.
                if (invRow.PurchaseQty <= 0)
                    invRow.PurchaseQty = 1;

                if (string.IsNullOrWhiteSpace(invRow.MainUoMString))
                    invRow.MainUoMString = "NOS";

                // New items get a temporary UID from GetNextItemUidAsync, and the reserved list
                // keeps rows in the same import apart. The UID is also written to the search box.
                if (invRow.IsNewItem && invRow.Item != null)
                {
                    var importUid = await ZendeRixHelper.GetNextItemUidAsync(reservedImportUids);
                    invRow.Item.UID = importUid;
                    invRow.Item.IsTempUID = true;
                    invRow.UIDSearch = importUid;
                    reservedImportUids.Add(importUid);
                }

                // Sales tax, selling price and the sale flag are written again from the parsed
                // text just before calculations switch on.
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
                    if (invRow.Item != null)
                        invRow.Item.isSale = importIsSale ? "1" : "0";
                }

                // Calculations run once, with all inputs of the row in place.
                invRow.AllowCalcs = true;
                invRow.OnPurchaseChanged();
                
                // Selling price and sales tax are written once more after OnPurchaseChanged. The
                // sheet's values are therefore the final ones, whatever the recalculation set.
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


        /// <summary>
        /// Removes an attachment from the invoice's order files.
        /// </summary>
        private void DeleteAttachmentClick(AttachmentFiles obj)
        {
            invMore.Orderx.RemoveFiles(obj);
        }


        /// <summary>
        /// Adds an empty extra-discount line to the row. A null row is ignored.
        /// </summary>
        private void AddExtraDiscCLick(InventoryData data)
        {
            var an = new ZendeRix.Models.InvetoryModel.inventoryMoreModel.AdditionalDiscountSingle();
            data?.InvDataMore.AddExtraDisc(an);
        }


        /// <summary>
        /// Clears the supplier and then the search text. OnSupplierCleared blanks the text itself,
        /// but it returns early when no supplier id is set, and the second assignment covers that
        /// case.
        /// </summary>
        private void SupClearClick(object obj)
        {
            OnSupplierCleared();
            SearchSupplier = "";
        }


        /// <summary>
        /// Opens the supplier editor for the selected supplier when that supplier may be edited.
        /// </summary>
        private void SupEditClick(object obj)
        {
            if (SupplierX == null) return;
            if (!SupplierX.CanEdit) return;
            var oldSupp = ZendeRix.Models.InvetoryModel._supplierModel;
            PelbeVanMainHelper2.GetService().addsuppiler(SupplierX.SupplierId);
            // A different _supplierModel reference after the editor returns is taken as a saved
            // edit, and a copy becomes SupplierX. The same reference leaves SupplierX alone.
            if (oldSupp != ZendeRix.Models.InvetoryModel._supplierModel)
            {
                SupplierX = ZendeRix.Models.InvetoryModel._supplierModel.ShallowCopy();
                OnPropertyChanged(nameof(SupplierX));
            }
        }

        /// <summary>
        /// Opens the new-supplier editor, refreshes the supplier list and selects a copy of
        /// _supplierModel. Assigning SupplierX runs OnSupplierChanged.
        /// </summary>
        private async Task AddSupClick(object obj)
        {
            PelbeVanMainHelper2.GetService().addsuppiler();
            await ZendeRix.Models.SupplierModel._SupplierList.LastUpdated();
            await ZendeRix.Models.SupplierModel._SupplierList.LoadSupplier();
            SupplierX = ZendeRix.Models.InvetoryModel._supplierModel.ShallowCopy();
            OnPropertyChanged(nameof(SupplierX));
        }

        /// <summary>
        /// Works only in grid view, and removes the bottom row whatever it holds.
        /// </summary>
        private void OnDeleteLastRowClicked(object obj)
        {
            if (!_gridView) return;
            if (Data == null || !Data.Any()) return;

            var lastItem = Data.Last();
            Data.Remove(lastItem);

            OnDataChanged();
        }

        /// <summary>
        /// Swaps the row with the one above it, in grid view only. The first row, or a row that is
        /// not in the cart, is left alone. Example: moving index 2 up removes it and reinserts it
        /// at index 1.
        /// </summary>
        private void OnGridMoveUp(object? obj)
        {
            if (!_gridView || Data == null || obj is not InventoryData item) return;
            var index = Data.IndexOf(item);
            if (index <= 0) return;

            Data.RemoveAt(index);
            Data.Insert(index - 1, item);
            OnDataChanged();
        }


        /// <summary>
        /// Moves the row one place down in grid view. The last row stays put.
        /// </summary>
        private void OnGridMoveDown(object? obj)
        {
            if (!_gridView || Data == null || obj is not InventoryData item) return;
            var index = Data.IndexOf(item);
            if (index < 0 || index >= Data.Count - 1) return;

            Data.RemoveAt(index);
            Data.Insert(index + 1, item);
            OnDataChanged();
        }


        /// <summary>
        /// Appends a blank row in grid view with the settings' sale and tax-inclusive defaults,
        /// selects it and asks the view to focus its barcode cell. The row's callback is
        /// OnDataChanged, so edits inside the row redraft the cart.
        /// </summary>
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


        /// <summary>
        /// Returns from the AI tab to the tab saved by OnOpenPelbeVanPurchaseAiClicked. Grid mode
        /// is on only when that tab is 1. Going back to the card list drops blank rows left over
        /// from the grid.
        /// </summary>
        public void RestorePurchaseListView()
        {
            _gridView = _returnPurchaseTab == 1;
            if (!_gridView)
                RemoveBlankEntries();
            SelectedPurchaseTab = _returnPurchaseTab;
        }


        /// <summary>
        /// Toggles between the card list (tab 0) and the grid (tab 1); from any other tab it goes
        /// to the card list. _gridView is set before the tab, so OnSelectedPurchaseTabChanged shows
        /// the matching button text.
        /// </summary>
        private void OnShowGridViewClicked(object obj)
        {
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


        /// <summary>
        /// Removes rows that are not selected and have neither a uidx nor a name, such as unused
        /// grid rows. The matches are copied to a list first, so the collection is not changed
        /// while it is being enumerated.
        /// </summary>
        private void RemoveBlankEntries()
        {
            if (Data == null || Data.Count == 0) return;
            var itemsToRemove = Data.Where(x => !x.IsItemSelected && string.IsNullOrEmpty(x.Item?.uidx) && string.IsNullOrEmpty(x.Item?.Name)).ToList();
            foreach (var item in itemsToRemove)
            {
                Data.Remove(item);
            }
        }


        /// <summary>
        /// Adds the typed code to the variant's code list. A false result from AddCodeList is
        /// reported as missing input.
        /// </summary>
        public void MultiCodeKeyDown(PurchaseVariants SelectedVariant)
        {
            if (SelectedVariant == null) return;
            if (!SelectedVariant.AddCodeList())
                MessageBox2.GetService().ShowN("Please enter multi code");
        }


        /// <summary>
        /// Sets BtnQty on every row to the opposite of the first row's value, so mixed rows all end
        /// up the same. Example: a first row with true makes all rows false. All is used only to
        /// visit each row; the lambda always returns true.
        /// </summary>
        private void ChangeAllQty(object sender)
        {
            if (!Data.Any()) return;
            var _status = Data.First().BtnQty;
            Data.All(x =>
            {
                x.BtnQty = !_status;
                return true;
            });
        }


        /// <summary>
        /// Adds 1 to a positive quantity; zero or a negative quantity becomes 1. Prediction and
        /// calculation are enabled only for this change and switched off again afterwards.
        /// </summary>
        private void btnQtyPlus_Click(InventoryData sender)
        {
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


        /// <summary>
        /// Recomputes the row's predicted purchase amount after a typed quantity, using the same
        /// enable-then-disable pattern as the buttons.
        /// </summary>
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
        /// Subtracts 1 but never leaves the quantity below 1. Example: 1 becomes 0 and then 1, and
        /// 0.5 becomes -0.5 and then 1.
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


        /// <summary>
        /// Key handling leads to the same selection as a double click, for ItemsSearchLibrary
        /// parameters only.
        /// </summary>
        public void KeyDownPurchase(object parameter)
        {
            if (parameter is ItemsSearchLibrary Purchase)
                MouseDoubleClickPurchase(Purchase);
        }

        /// <summary>
        /// Copies the picked item into the entry row. AllowSearch is off while the name and code
        /// are written, so they do not restart a search, and it is turned back on afterwards. Focus
        /// then goes to the quantity box.
        /// </summary>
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


        /// <summary>
        /// Opens the location manager with a template that allows sales, then clears the list's
        /// LastUpdatedTime and rebuilds the screen list so the locations added in the window
        /// appear.
        /// </summary>
        public async void OpenLocationWindow(object obj)
        {
            var allowSalesLocation = new LocationModel();
            allowSalesLocation.locationMore.AllowSales = true;
            PelbeVanMainHelper2.GetService().StockTransferLocation(allowSalesLocation, LocationWindowType.Location);

            Models.ItemsModel._locationList.LastUpdatedTime = null;
            await LocationList();
        }


        /// <summary>
        /// Adds the entry row to the cart, or saves it in place. CommitEntryPurchaseQty runs first
        /// so a quantity still being typed reaches tempData before the checks. A row in edit mode
        /// replaces its cart line; otherwise AddData(true) may first ask about item changes.
        /// </summary>
        public async Task AddToList(object obj)
        {
            CommitEntryPurchaseQty?.Invoke();
            // Either a picked item name or typed search text is enough to continue.
            if (string.IsNullOrEmpty(tempData.Item.Name) && string.IsNullOrEmpty(tempData.NameSearch))
            {
                MessageBox2.GetService().Alert("Please select an item", "Item not selected");
                FocusEntrySearch?.Invoke();
                return;
            }

            if (tempData.IsPurchaseEdit)
            {
                await SaveEditedData();
                tempData.Dispose();
            }
            else
            {
                await AddData(true);
            }

            FocusEntrySearch?.Invoke();
        }


        /// <summary>
        /// Handles a scanned or typed code. A row passed in from the grid becomes tempData. A code
        /// of the form code*qty sets the quantity: "8901*3" searches for 8901 with quantity 3.
        /// Split keeps at most two parts, so for "A*2*5" the quantity text is "2*5", which fails to
        /// parse and leaves the quantity unchanged.
        /// </summary>
        public async Task OnCheckUIDNameSearch(object? obj)
        {
            if (obj is InventoryData data)
                tempData = data;

            if (!string.IsNullOrEmpty(tempData.UIDSearch) && tempData.UIDSearch.Contains("*"))
            {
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

            // A found item moves on according to the mode: grid view goes to the next row,
            // SingleScan adds the line at once, and otherwise the quantity box gets focus. An
            // unknown code opens the item editor, and an empty code focuses the name search.
            if (!string.IsNullOrEmpty(tempData.UIDSearch))
            {
                tempData.SearchUID();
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


        /// <summary>
        /// Maps the organisation's default payment text to a PaymentType. Missing rules or an
        /// unlisted value give Cash.
        /// </summary>
        private static PaymentType InventoryDefaultPaymentType()
        {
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


        /// <summary>
        /// Prepares and opens the payment card. Blank rows are dropped and a default method is
        /// chosen when none is set. The supplier name is shown without running a search, totals are
        /// recomputed, and the wallet, supplier balance and FX reference are refreshed before the
        /// card opens.
        /// </summary>
        private async Task OpenPaymentCard(object obj)
        {
            RemoveBlankEntries();
            // The default method is applied when the method text is empty, or when none of the
            // cash, due, bank, card, wallet or part flags is on.
            if (string.IsNullOrEmpty(invMore.PayX.ccc) || (!invMore.PayX.XCash && !invMore.PayX.XDue && !invMore.PayX.XBank && !invMore.PayX.XCard && !invMore.PayX.XWallet && !invMore.PayX.XPart))
            {
                invMore.PayX.ResetPaymentMethodGuard();
                invMore.PayX.MakeSureOnlyOneSelected(InventoryDefaultPaymentType());
            }
            if (SupplierX != null && !string.IsNullOrEmpty(SupplierX.Supplier) && string.IsNullOrEmpty(SearchSupplier))
            {
                AllowSearchSupplier = false;
                SearchSupplier = SupplierX.Supplier;
                AllowSearchSupplier = true;
            }
            invMore.OnTotalChanged();
            if (invMore.PayX.XCash)
            {
                // With cash selected, the cash amount is set to the whole total before the balance
                // is recomputed.
                invMore.PayX.cash = invMore.Total;
                invMore.PayX.CalcTotalBalance();
            }
            EnsureLoadedWalletCapturedForEdit();
            await RefreshSupplierBalance();
            ApplyFxToPayment();
            PelbeVanMainHelper2.GetService().OpenPaymentCard(this);
        }


        /// <summary>
        /// Opens the item master editor for data or, when data is null, for the entry row. The base
        /// unit is resolved first. An empty UID, "0", or an unedited temporary UID opens the
        /// new-item editor, which receives every UID in the cart. Other items are edited only with
        /// the EditItem permission.
        /// </summary>
        public async Task OpenEditItem(InventoryData data = null)
        {
            InventoryData item = data ?? tempData;
            item.Item.Quantityin = PelbeVanInventoryHelper.ResolveItemBaseUnit(item);
            var alluid = Data?.Select(x => x.Item?.UID ?? x.UIDSearch).Where(u => !string.IsNullOrEmpty(u));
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


        /// <summary>
        /// Opens the extra discount dialog. Taxable is set to the row's amount before tax. A row
        /// with a plain discount but no extra lines gets one line at DiscountPercent, so the dialog
        /// starts from that discount.
        /// </summary>
        private void btnAdditionalDisc_Click(InventoryData data)
        {
            if (data == null)
                return;
            data.InvDataMore.Taxable = data.PurchaseWithoutTax;
            if (!data.InvDataMore.ExtraDisc.Any() && data.DiscountAmt != 0)
            {
                data.InvDataMore.AddExtraDisc(new() { Per = data.DiscountPercent });
            }
            data.InvDataMore.RefreshExtraDisc();
            PelbeVanInventoryHelper2.GetService().OpenAdditionalDiscount(this, data);
        }


        public ICommand OpenVariant => new RelayCommand<InventoryData>(OnOpenVariantClick);


        /// <summary>
        /// Loads the row's variants from the invoice when it has none, opens the variant window and
        /// recomputes the variant quantity afterwards. Rows split across batches then re-match
        /// their splits to the variants and apply them again.
        /// </summary>
        private async void OnOpenVariantClick(InventoryData obj)
        {
            if (obj == null) return;
            if (!obj.itemVariant.Variants.Any()) await PelbeVanInventoryHelper.LoadVariantAsync(obj, invMore?.InvNo, invMore?.InvId);
            PelbeVanInventoryHelper2.GetService().OpenVariantWindow(this, obj);
            obj.CalcVariantQty();
            if (obj.InvDataMore.HasBatchSplits)
            {
                obj.ReconcileSplitVariants();
                obj.ApplyBatchSplits();
            }
        }


        [JsonIgnore]
        public ICommand OpenBatches => new RelayCommand<InventoryData>(OnOpenBatchesClick);


        /// <summary>
        /// Opens the batch split window for a row that has an item. Rows with serial-numbered
        /// variant codes are refused. PrepareBatchSplits runs before the window, and
        /// ApplyBatchSplits is passed to the window as its callback.
        /// </summary>
        private void OnOpenBatchesClick(InventoryData obj)
        {
            if (obj == null) return;
            if (obj.Item == null || string.IsNullOrWhiteSpace(obj.Item.Name))
            {
                MessageBox2.GetService().Alert("Select an item first.", "Batches");
                return;
            }
            if (obj.HasVariantCodes)
            {
                MessageBox2.GetService().Alert("This line has serial-numbered variants. Their codes can't be split between batches - add each batch as its own line instead.", "Batches");
                return;
            }
            obj.PrepareBatchSplits();
            PelbeVanInventoryHelper2.GetService().OpenBatchWindow(this, obj, () => obj.ApplyBatchSplits());
        }


        public ICommand OpenHistory => new RelayCommand<InventoryData>(OnOpenHistoryClick);


        /// <summary>
        /// Opens purchase history for rows whose item has a uidx; other rows are ignored.
        /// </summary>
        private void OnOpenHistoryClick(InventoryData obj)
        {
            if (obj == null || obj.Item == null || string.IsNullOrEmpty(obj.Item.uidx)) return;
            PelbeVanInventoryHelper2.GetService().OpenPurchaseHistoryWindow(obj.Item.uidx, obj.Item.Name);
        }


        /// <summary>
        /// Builds a simpler template with only the Purchase and _ItemLookup sheets: ten lookup
        /// columns and no department, category or brand dropdowns. Otherwise it follows the
        /// three-sheet overload: one lookup row per master item, named ranges with a direct-range
        /// fallback, VLOOKUP formulas for rows 2 to 501, and an item name dropdown.
        /// </summary>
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

            var decimalDigits = Math.Max(0, PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2);
            var purchaseIncl = InvSet.PurchaseIncl;
            var saleIncl = InvSet.SaleIncl;
            var lookupRow = 2;
            foreach (var x in masters)
            {
                // The tax-inclusive rule is the same as in the other overload: either the global
                // setting or the item's own flag.
                var inclPurchase = purchaseIncl || x.BPInclTax;
                var inclSale = saleIncl || x.SPInclTax;
                var purchasePrice = inclPurchase
                    ? Math.Round(x.BuyingPriceWtax, decimalDigits)
                    : Math.Round(x.BuyingPrice, decimalDigits);
                var purchaseTax = x.moredetails?.PurchaseTaxDiff == true ? x.moredetails.PurchaseTax : x.VAT;
                var sellingPrice = inclSale
                    ? Math.Round(x.SellingPriceWtax, decimalDigits)
                    : Math.Round(x.SellingPrice, decimalDigits);
                var onlinePrice = Math.Round(x.SellingPrice1, decimalDigits);
                var unit = string.IsNullOrWhiteSpace(x.Quantityin) ? "NOS" : x.Quantityin.Trim();

                lookup.Cell(lookupRow, 1).SetValue(x.Name ?? string.Empty);
                if (purchasePrice > 0) lookup.Cell(lookupRow, 2).SetValue(purchasePrice);
                if (purchaseTax > 0) lookup.Cell(lookupRow, 3).SetValue(purchaseTax);
                lookup.Cell(lookupRow, 4).SetValue(unit);
                lookup.Cell(lookupRow, 5).SetValue(x.AllowSales);
                if (sellingPrice > 0) lookup.Cell(lookupRow, 6).SetValue(sellingPrice);
                if (x.VAT > 0) lookup.Cell(lookupRow, 7).SetValue(x.VAT);
                if (onlinePrice > 0) lookup.Cell(lookupRow, 8).SetValue(onlinePrice);
                if (x.MRP > 0) lookup.Cell(lookupRow, 9).SetValue(Math.Round(x.MRP, decimalDigits));
                lookup.Cell(lookupRow, 10).SetValue("Main Stock");
                lookupRow++;
            }

            var lastLookupRow = Math.Max(2, lookupRow - 1);
            var usedNamed = false;
            try
            {
                // ItemLookup spans columns A to J, matching the ten lookup headers.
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
                var h = ws.Cell(1, i + 1);
                h.SetValue(PurchaseExcelBaseHeaders[i]);
                h.Style.Font.Bold = true;
                h.Style.Fill.BackgroundColor = XLColor.LightGray;
            }

            ws.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.LightYellow;

            // Lookup offsets relative to _ItemLookup: A=Name, B=Purchase, C=Tax, D=Unit, E=IsSale, F=SP, G=SaleTax, H=Online, I=MRP, J=Location
            var offsets = new[] { 0, 0, 2, 3, 4, 0, 5, 6, 7, 8, 9, 10 };

            // The offsets array has one entry per PurchaseExcelBaseHeaders column. Item Name, Qty
            // and Disc % get 0 and stay for the user to type; the others name a lookup column.
            // Example: Is sale, the seventh header, reads lookup column 5.
            for (var row = 2; row <= 501; row++)
            {
                for (var col = 1; col <= PurchaseExcelBaseHeaders.Length; col++)
                {
                    var offset = offsets[col - 1];
                    if (offset == 0) continue; // plain input

                    // Example for row 4 and Unit:
                    // =IF($A4="","",IFERROR(VLOOKUP($A4,ItemLookup,4,FALSE),"")).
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
            ws.Column(1).Width = Math.Max(ws.Column(1).Width, 28);
            lookup.Visibility = XLWorksheetVisibility.Hidden;
            ws.Position = 1;
            return wb;
        }


        /// <summary>
        /// Set by the view and invoked to move focus to the barcode cell of the selected grid row.
        /// </summary>
        [JsonIgnore]
        public Action FocusBarcodeFocus { get; set; }


        /// <summary>
        /// Set when a grid row is added; this class only writes it.
        /// </summary>
        [JsonIgnore]
        public bool RequestFocusBarcodeForNewRow { get; set; }


        /// <summary>
        /// The grid row that has focus. FocusNextGridRowBarcode uses it to find the next row, and
        /// OnAddNewRowClicked sets it to the new row.
        /// </summary>
        [JsonIgnore]
        public InventoryData SelectedPurchaseRow
        {
            get => _selectedPurchaseRow;
            set
            {
                if (_selectedPurchaseRow == value)
                    return;
                _selectedPurchaseRow = value;
                OnPropertyChanged(nameof(SelectedPurchaseRow));
            }
        }


        /// <summary>
        /// Invoked after adding or cancelling to return focus to the entry search box.
        /// </summary>
        [JsonIgnore]
        public Action FocusEntrySearch { get; set; }


        /// <summary>
        /// The entry row forwards its own quantity-focus requests here, as set up in the
        /// constructors.
        /// </summary>
        [JsonIgnore]
        public Action PurchaseQtyFocus { get; set; }


        /// <summary>
        /// Invoked after a row is added so the view can scroll to it.
        /// </summary>
        [JsonIgnore]
        public Action FocusListBoxToLastItem { get; set; }


        /// <summary>
        /// Invoked first in AddToList, so the view can push a quantity still being edited into
        /// tempData.
        /// </summary>
        [JsonIgnore]
        public Action CommitEntryPurchaseQty { get; set; }


        /// <summary>
        /// Invoked when the code box is empty, to move focus to the name search.
        /// </summary>
        [JsonIgnore]
        public Action ItemNameSearchFocus { get; set; }


        [JsonIgnore]
        public Action UqcCmbFocus { get; set; }


        [JsonIgnore]
        public Action UqcCmb1Focus { get; set; }


        /// <summary>
        /// Invoked by FocusAiLineItemChangeCommand to focus the AI line item search.
        /// </summary>
        [JsonIgnore]
        public Action FocusAiLineItemSearch { get; set; }


        /// <summary>
        /// Invoked by OnViewLoaded after initialization has started.
        /// </summary>
        [JsonIgnore]
        public Action RequestInitialFocus { get; set; }


        /// <summary>
        /// Moves grid focus to the barcode cell of the next row, and adds a new row after the last
        /// one. The current row is first checked against the item master, so a row that differs is
        /// marked for update before focus leaves it.
        /// </summary>
        private async Task FocusNextGridRowBarcode(object obj)
        {
            if (SelectedPurchaseTab != 1) // Grid view
                return;

            // OnDataChanged runs first, so the totals and the draft include the row just finished.
            OnDataChanged();
            if (SelectedPurchaseRow != null)
            {
                await CheckRowForUpdation(SelectedPurchaseRow);
            }

            int currentIndex = SelectedPurchaseRow != null ? Data.IndexOf(SelectedPurchaseRow) : -1;
            InventoryData nextRow = null;

            if (currentIndex >= 0 && currentIndex < (Data.Count - 1))
            {
                nextRow = Data[currentIndex + 1];
            }

            if (nextRow == null)
            {
                AddNewRow.Execute(null);
            }
            else
            {
                SelectedPurchaseRow = Data[currentIndex + 1];
                FocusBarcodeFocus?.Invoke();
            }
        }


        public void InventorySettings(object obj)
        {
            var y = cs.PelbeVanInventoryHelper2.GetService();
            y.ShowInventorySettings(this);
        }


        public void ShowSideMenu(object obj)
        {
            var service = cs.PelbeVanInventoryHelper2.GetService();
            service.ShowRightSideMenu(this);
        }


        [JsonIgnore]
        public ICommand BtnShowSideMenu => new RelayCommand(ShowSideMenu);


        [JsonIgnore]
        public ICommand BtnInventorySettings => new RelayCommand(InventorySettings);


        /// <summary>
        /// 0 is the card list, 1 the grid and 2 the AI upload, as used by the tab handlers.
        /// </summary>
        public int SelectedPurchaseTab
        {
            get => _selectedPurchaseTab;

            set
            {
                if (_selectedPurchaseTab == value) return;
                _selectedPurchaseTab = value;
                OnSelectedPurchaseTabChanged();
            }
        }


        /// <summary>
        /// The button text names the other mode: in grid mode it shows "Card View".
        /// </summary>
        private void OnSelectedPurchaseTabChanged()
        {
            OnPropertyChanged(nameof(SelectedPurchaseTab));
            CardGridButtonContent = _gridView ? "Card View" : "Grid View";
        }


        /// <summary>
        /// Profit as a percentage of sales before tax. Example: 20 profit over 100 in sales gives
        /// 20. An empty cart gives 0/0, which is NaN for doubles.
        /// </summary>
        public double GrossProfitPerc => Data.Sum(x => x.unitProfitAmt) / Data.Sum(x => x.SalesWithoutTaxPerUnit) * 100;

        /// <summary>
        /// Uses the purchase price after discount times UoMConvert as the base.
        /// </summary>
        public double NetProfitPerc => Data.Sum(x => x.unitProfitAmt) / Data.Sum(x => x.PriceAfterDiscPerUnit * x.UoMConvert) * 100;


        /// <summary>
        /// Compares the entry row with its catalog item, records each difference in ChangesInItems
        /// and returns true when there is any. New rows and rows already marked for update are
        /// skipped. A list that already holds changes returns true without comparing again. Only a
        /// non-child catalog item with the same UID is used; no match means no changes.
        /// </summary>
        private async Task<bool> CheckAnyUpdation()
        {
            if (tempData.IsNewItem)
                return false;
            if (tempData.IsUpdateItem)
                return false;

            if (tempData.ChangesInItems.Count > 0)
                return true;
            ItemsMain? z = null;

            if (!ItemsModel._itemList.ItemList.Any())
            {
                await PelbeVanItemHelper.LoadItems();
            }
            z = ItemsModel._itemList.ItemList.FirstOrDefault(x => !x.moredetails.isChild && x.UID == tempData.Item.UID);


            if (z == null)
            {
                return false;
            }

            // Prices and percentages are compared after rounding to the currency's decimals.
            // Example: with 2 decimals, 10.004 and 10.001 both round to 10.00 and count as equal.
            var DecimalPrice = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

            if (z.Name != tempData.NameSearch)
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Item Name", oldValue = z.Name, newValue = tempData.NameSearch });
            }

            if (Math.Round(z.BuyingPrice, DecimalPrice) != Math.Round(tempData.PurchaseWithoutTaxPerUnit, DecimalPrice))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Purchase Price", oldValue = Math.Round(z.BuyingPrice, DecimalPrice), newValue = Math.Round(tempData.PurchaseWithoutTaxPerUnit, DecimalPrice) });
            }

            if (Math.Round(z.SellingPrice, DecimalPrice) != Math.Round(tempData.SalesWithoutTaxPerUnit, DecimalPrice))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Selling Price", oldValue = Math.Round(z.SellingPrice, DecimalPrice), newValue = Math.Round(tempData.SalesWithoutTaxPerUnit, DecimalPrice) });
            }


            if (Math.Round(z.SellingPrice1, DecimalPrice) != Math.Round(tempData.OPWithoutPerUnit, DecimalPrice))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Online Price", oldValue = Math.Round(z.SellingPrice1, DecimalPrice), newValue = Math.Round(tempData.OPWithoutPerUnit, DecimalPrice) });
            }
            if (Math.Round(z.SellingPrice2, DecimalPrice) != Math.Round(tempData.WPWithoutPerUnit, DecimalPrice))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Wholesale Price", oldValue = Math.Round(z.SellingPrice2, DecimalPrice), newValue = Math.Round(tempData.WPWithoutPerUnit, DecimalPrice) });
            }
            // The old purchase tax is the item's separate purchase tax when PurchaseTaxDiff is
            // set, and its VAT otherwise.
            var oldPurTax = z.moredetails.PurchaseTaxDiff ? z.moredetails.PurchaseTax : z.VAT;
            if (Math.Round(oldPurTax, DecimalPrice) != Math.Round(tempData.PurchaseTax, DecimalPrice))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Purchase Tax %", oldValue = oldPurTax.ToString() + "%", newValue = tempData.PurchaseTax.ToString() + "%" });

            }


            if (Math.Round(z.VAT, DecimalPrice) != Math.Round(tempData.SalesTax, DecimalPrice))
            {

                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Sales Tax %", oldValue = z.VAT.ToString() + "%", newValue = tempData.SalesTax.ToString() + "%" });
            }


            if (Math.Round(z.moredetails.moreDetials.Cess, DecimalPrice) != Math.Round(tempData.cess, DecimalPrice))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Cess %", oldValue = z.moredetails.moreDetials.Cess.ToString() + "%", newValue = tempData.cess.ToString() + "%" });
            }
            if (Math.Round(z.MRP, DecimalPrice) != Math.Round(tempData.MRP, DecimalPrice))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "MRP", oldValue = Math.Round(z.MRP, DecimalPrice), newValue = Math.Round(tempData.MRP, DecimalPrice) });


            }

            if (z.AllowSales != tempData.InvDataMore.IsSale)
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Allow Sales", oldValue = z.AllowSales ? "✓" : "✕", newValue = tempData.InvDataMore.IsSale ? "✓" : "✕" });

            }

            if (z.code != tempData.Item.code)
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Barcode", oldValue = z.code, newValue = tempData.Item.code });

            }
            // Text fields are compared with null replaced by "", so null and empty count as equal.
            if ((z.Category ?? "") != (tempData.Item.Category ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Category", oldValue = z.Category, newValue = tempData.Item.Category });

            }
            if ((z.main ?? "") != (tempData.Item.main ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Subcategory", oldValue = z.main, newValue = tempData.Item.main });

            }
            if ((z.Quantityin ?? "") != (tempData.MainUoMString ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Unit", oldValue = z.Quantityin, newValue = tempData.MainUoMString });

            }
            if ((z.Description ?? "") != (tempData.Item.Description ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Description", oldValue = z.Description, newValue = tempData.Item.Description });

            }
            if ((z.Supplier ?? "") != (tempData.InvDataMore.Supplier ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Supplier", oldValue = z.Supplier, newValue = tempData.InvDataMore.Supplier });

            }
            if ((z.NameAli ?? "") != (tempData.Item.NameAli ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "HSN", oldValue = z.NameAli, newValue = tempData.Item.NameAli });

            }
            if ((z.Brand ?? "") != (tempData.Item.Brand ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Brand", oldValue = z.Brand, newValue = tempData.Item.Brand });

            }
            if ((z.moredetails.StockDetails.Part ?? "") != (tempData.Item.moredetails.StockDetails.Part ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Part no", oldValue = z.moredetails.StockDetails.Part, newValue = tempData.Item.moredetails.StockDetails.Part });

            }
            if ((z.size ?? "") != (tempData.Item.size ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Size", oldValue = z.size, newValue = tempData.Item.size });

            }
            if ((z.company ?? "") != (tempData.Item.company ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Company", oldValue = z.company, newValue = tempData.Item.company });

            }
            if ((z.moredetails.StockDetails.nick ?? "") != (tempData.Item.moredetails.StockDetails.nick ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Nickname", oldValue = z.moredetails.StockDetails.nick, newValue = tempData.Item.moredetails.StockDetails.nick });

            }
            if (z.moredetails.PurchaseTaxDiff != tempData.Item.moredetails.PurchaseTaxDiff)
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Purchase Tax Different", oldValue = z.moredetails.PurchaseTaxDiff ? "✓" : "✕", newValue = tempData.Item.moredetails.PurchaseTaxDiff ? "✓" : "✕" });

            }

            // UoM conversions are compared by count only.
            if (z.moredetails.UoM.Count != tempData.Item.moredetails.UoM.Count)
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "UoM Conversions", oldValue = z.moredetails.UoM.Count.ToString() + " conversion(s)", newValue = tempData.Item.moredetails.UoM.Count.ToString() + " conversion(s)" });

            }

            if ((z.moredetails.img?.Fname ?? "") != (tempData.Item.moredetails.img?.Fname ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Image", oldValue = z.moredetails.img?.Fname ?? "", newValue = tempData.Item.moredetails.img?.Fname ?? "" });

            }
            if ((z.moredetails.StockDetails.DimenUnit ?? "") != (tempData.Item.moredetails.StockDetails.DimenUnit ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Dimension Unit", oldValue = z.moredetails.StockDetails.DimenUnit, newValue = tempData.Item.moredetails.StockDetails.DimenUnit });

            }

            if (Math.Round(z.moredetails.StockDetails.Length, DecimalPrice) != Math.Round(tempData.Item.moredetails.StockDetails.Length, DecimalPrice))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Length", oldValue = z.moredetails.StockDetails.Length, newValue = tempData.Item.moredetails.StockDetails.Length });

            }
            if (Math.Round(z.moredetails.StockDetails.Width, DecimalPrice) != Math.Round(tempData.Item.moredetails.StockDetails.Width, DecimalPrice))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Width", oldValue = z.moredetails.StockDetails.Width, newValue = tempData.Item.moredetails.StockDetails.Width });

            }
            if (Math.Round(z.moredetails.StockDetails.Height, DecimalPrice) != Math.Round(tempData.Item.moredetails.StockDetails.Height, DecimalPrice))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Height", oldValue = z.moredetails.StockDetails.Height, newValue = tempData.Item.moredetails.StockDetails.Height });

            }

            return tempData.ChangesInItems.Count > 0;
        }



        /// <summary>
        /// Runs CheckAnyUpdation on a cart row by lending the row to tempData, because
        /// CheckAnyUpdation reads only tempData. The finally block restores the original entry row
        /// even when the check throws. New rows, rows already marked for update and rows still
        /// loading are skipped.
        /// </summary>
        public async Task CheckRowForUpdation(InventoryData row)
        {
            if (row == null || row.IsNewItem || row.IsUpdateItem || row.IsItemLoading)
                return;
            var originalTempData = tempData;
            try
            {
                tempData = row;
                if (await CheckAnyUpdation())
                {
                    row.IsUpdateItem = true;
                }
            }
            finally
            {
                tempData = originalTempData;
            }
        }

        
        /// <summary>
        /// Cart totals are recomputed on every read. The empty-name notification in OnDataChanged
        /// makes bindings read them again.
        /// </summary>
        public double TotalPurchasePrice => Data.Sum(x => x.PurchaseAmt);

        public double TotalSellingPrice => Data.Sum(x => x.SaleAmtPerUnit);


        public double TotalTax => Data.Sum(x => x.PurchaseTaxAmt);

        public double TotalCess => Data.Sum(x => x.cessAmt);



        public double TotalTaxable => Data.Sum(x => x.PriceAfterDiscWitoutTax);

        public double TotalTaxableWTax => Data.Sum(x => x.PriceAfterDisc);


        public double TotalPurchaseQty => Data.Sum(x => x.PurchaseQty);

        /// <summary>
        /// TotalDiscount adds the bill-level Discound to the line discounts.
        /// </summary>
        public double TotalDiscount => Data.Sum(x => x.DiscountAmt) + invMore.Discound;

        public double TotalMRP => Data.Sum(x => x.MRP);


        /// <summary>
        /// UISaveCard and uISaveCard share _uISaveCard but notify different property names. Only
        /// this one skips unchanged values.
        /// </summary>
        public bool UISaveCard
        {
            get => _uISaveCard;
            set
            {
                if (_uISaveCard == value) return;
                _uISaveCard = value;
                OnPropertyChanged(nameof(UISaveCard));

            }
        }


        
        /// <summary>
        /// Reads the shared static settings, so every view model sees the same InventorySettings
        /// object.
        /// </summary>
        public InventorySettings InvSet => InvetoryModel._inventorySetting;


        /// <summary>
        /// When the branch forces an item location, gives rows without a location id the branch's
        /// location id, and the location's name when it is found. Rows that still have an id after
        /// NormalizeStockLocationId keep it.
        /// </summary>
        public static void ApplyBranchStockLocation(IEnumerable<InventoryData> lines)
        {
            if (!PelbeVanBranchScope.ForcesItemLocation)
                return;

            string locId = PelbeVanBranchScope.ItemLocationId;
            string locName = ItemsModel._locationList.locations
                .FirstOrDefault(x => x.Id == locId)?.Location ?? "";

            foreach (var d in lines)
            {
                if (string.IsNullOrEmpty(PelbeVanItemHelper.NormalizeStockLocationId(d.InvDataMore.LocationId)))
                {
                    d.InvDataMore.LocationId = locId;
                    if (locName.Length > 0)
                        d.InvDataMore.Location = locName;
                }
            }
        }


        /// <summary>
        /// Rebuilds the screen's location list from the master. Main Stock, with an empty Id, comes
        /// first when the master shows it. Then come active locations that are shown locally and
        /// not centrally synced, as copies, so edits here do not touch the master list.
        /// </summary>
        public async Task LocationList()
        {
            locations?.Clear();
            await ItemsModel._locationList.LocationList();

            if (ItemsModel.LocationListModel.ShowsMainStock)
            {
                locations?.Add(new LocationModel { Id = "", Location = "Main Stock" });
            }

            foreach (var item in ItemsModel._locationList.ActiveLocations
                .Where(x => !x.locationMore.CentralSync && x.ShowInLocal)
                .ToList())
            {
                locations?.Add(item.ShallowCopy());
            }

            OnPropertyChanged(nameof(locations));
        }


        /// <summary>
        /// Created on first read.
        /// </summary>
        public ObservableCollection<PrintTemplate> PrintTemp
        {
            get => _PrintTemp ?? (_PrintTemp = new ObservableCollection<PrintTemplate>());
            set => _PrintTemp = value;
        }

        /// <summary>
        /// Appends the barcode templates found on disk. When the invoice has no template yet, it
        /// picks the settings' barcode template, or else the first one found.
        /// </summary>
        public void LoadPrintTemplates()
        {
            var x = new PrintBarcodeList();
            x.LoadBarcodeFiles();
            if (x.Barcode.Count > 0)
            {
                foreach (var item in x.Barcode)
                {
                    PrintTemp?.Add(item);
                }
            }
            OnPropertyChanged(nameof(PrintTemp));
            if (PrintTemp.Any() && invMore.BarcodeJson == "")
            {
                if (!string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.barcode))
                {
                    invMore.BarcodeJson = SettingsModel._PelbevanSet.barcode;
                }
                else
                {
                    invMore.BarcodeJson = PrintTemp.First().fileName;
                }
            }
        }


        /// <summary>
        /// Loads InvSettings.json into the shared settings, creating the folder when it is missing.
        /// A missing file, or text that is not valid JSON, keeps the current settings. A JSON null
        /// becomes a fresh InventorySettings.
        /// </summary>
        public void LoadSettings()
        {
            var basePath = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }
            if (!File.Exists(Path.Combine(basePath, "InvSettings.json")))
            {
                return;
            }

            var jsonBill = File.ReadAllText(Path.Combine(basePath, "InvSettings.json"));
            if (cs.ZendeRixHelper.IsValidJson(jsonBill))
            {
                InvetoryModel._inventorySetting = JsonConvert.DeserializeObject<InventorySettings>(jsonBill) ?? new InventorySettings();
            }
            OnPropertyChanged(nameof(InvSet));
        }


        /// <summary>
        /// Writes the shared settings as indented JSON, replacing the file.
        /// </summary>
        private static void WriteSettingsFile()
        {
            var basePath = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!Directory.Exists(basePath))
                Directory.CreateDirectory(basePath);

            var json = JsonConvert.SerializeObject(InvetoryModel._inventorySetting, Formatting.Indented);
            File.WriteAllText(Path.Combine(basePath, "InvSettings.json"), json);
        }


        /// <summary>
        /// Toggles the collapsed sales section and saves at once. A failed write is ignored, so the
        /// toggle still applies for this session.
        /// </summary>
        [JsonIgnore]
        public ICommand ToggleSalesSectionCommand => new RelayCommand(_ =>
        {
            InvSet.SalesEntryCollapsed = !InvSet.SalesEntryCollapsed;
            try { WriteSettingsFile(); } catch { }
        });


        /// <summary>
        /// Saves the settings and copies the three tax-inclusive defaults onto the entry row, so
        /// the next line uses them. CloseSettings closes the dialog when it is set.
        /// </summary>
        public void SaveSettings()
        {
            WriteSettingsFile();
            OnPropertyChanged(nameof(InvSet));
            tempData.PurchaseTaxIncl = InvSet.PurchaseIncl;
            tempData.OWTaxInclPerUnit = InvSet.Wholesalepricewtax;
            tempData.SalesTaxInclPerUnit = InvSet.SaleIncl;
            OnPropertyChanged(nameof(tempData));

            if (CloseSettings != null)
            {
                CloseSettings();
            }
        }


        public void CloseSupplierPopup()
        {
            SupplierPopup = false;
        }

        /// <summary>
        /// The popup stays closed when the text already names the selected supplier, so picking a
        /// supplier does not reopen it.
        /// </summary>
        public void OpenSupplierPopup()
        {
            if (IsSearchTextCommittedSupplier())
            {
                return;
            }
            SupplierPopup = true;
        }

        /// <summary>
        /// Committed means a supplier with an id is selected and the trimmed search text equals its
        /// name or its shop name, ignoring case. Example: for a supplier named "Supplier A", the
        /// text " supplier a " is committed but "supp" is not.
        /// </summary>
        public bool IsSearchTextCommittedSupplier()
        {
            if (SupplierX == null || string.IsNullOrWhiteSpace(SupplierX.SupplierId))
                return false;

            var searchText = (SearchSupplier ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(searchText))
                return false;

            return string.Equals(searchText, SupplierX.Supplier?.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(searchText, SupplierX.ShopName?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Setting a different supplier runs OnSupplierChanged without awaiting it, so the balance
        /// load finishes in the background.
        /// </summary>
        public ZendeRix.Models.SupplierModel.Supplier_model? SupplierX
        {
            get => _SupplierX;
            set
            {
                if (_SupplierX == value)
                    return;
                _SupplierX = value;
                OnSupplierChanged();
            }
        }


        public bool AllowSearchSupplier
        {
            get => _AllowSearchSupplier;
            set
            {
                if (_AllowSearchSupplier == value)
                    return;
                _AllowSearchSupplier = value;
                OnPropertyChanged(nameof(AllowSearchSupplier));
            }
        }

        /// <summary>
        /// Every change of the text runs SearchList. Code that sets the text itself turns
        /// AllowSearchSupplier off first, so no filtering runs.
        /// </summary>
        public string? SearchSupplier
        {
            get => _SearchSupplier;
            set
            {
                if (_SearchSupplier == value)
                    return;
                _SearchSupplier = value;

                OnPropertyChanged(nameof(SearchSupplier));
                SearchList();
            }
        }


        public bool IsSupplierExpanded
        {
            get => _IsSupplierExpanded;
            set
            {
                if (_IsSupplierExpanded == value)
                    return;
                _IsSupplierExpanded = value;

                OnPropertyChanged(nameof(IsSupplierExpanded));
            }
        }

        public bool SupplierPopup
        {
            get => _supplierPopup;
            set
            {
                if (_supplierPopup == value)
                    return;
                _supplierPopup = value;

                OnPropertyChanged(nameof(SupplierPopup));
            }
        }


        public IEnumerable<ZendeRix.Models.SupplierModel.Supplier_model>? SupplierList { get; set; }

        /// <summary>
        /// Builds the supplier popup list from the search text. Customers allowed on invoices are
        /// turned into supplier records with Type "Customer", so either kind can be picked. Nothing
        /// is filtered while AllowSearchSupplier is off, and committed text closes the popup.
        /// </summary>
        public async void SearchList()
        {
            await CrmStatic._customerList.LoadCustomer();
            if (!string.IsNullOrEmpty(SearchSupplier))
            {
                if (IsSearchTextCommittedSupplier())
                {
                    SupplierPopup = false;
                    OnPropertyChanged(nameof(SupplierPopup));
                    return;
                }

                // Disabled customers and customers without allowInvd are left out.
                var cust = CrmStatic._customerList.customer.Where(x => x.status != "Disabled" && x.moredetails.cusmores.allowInvd).Select(x => new Supplier_model
                {
                    SupplierId = x.id,
                    Supplier = x.Name,
                    ShopName = x.Name,
                    ShopAddress = x.address,
                    SupplierMob = x.MobNo,
                    GST = x.GSTIN,
                    Type = "Customer"
                }).ToList();
                if (AllowSearchSupplier)
                {
                    // Three lists are merged in this order: suppliers whose name matches,
                    // customers whose name matches, then suppliers whose name, mobile or address
                    // matches. Matching is a case-insensitive contains.
                    var supname = SupplierModel._SupplierList.Supplier.Where(x => x.IsActive && x.Supplier.ToLower().Contains(SearchSupplier.ToLower())).OrderBy(x => x.Supplier).ToList();
                    var custname = cust.Where(x => !string.IsNullOrEmpty(x.Supplier) && x.Supplier.ToLower().Contains(SearchSupplier.ToLower())).OrderBy(x => x.Supplier).ToList();
                    // This list keeps entries where the name, mobile or address contains the
                    // search text.
                    var nameOnly = SupplierModel._SupplierList.Supplier.Where(x => x.IsActive && ((x.Supplier?.ToLower().Contains(SearchSupplier.ToLower()) ?? false) || (x.SupplierMob?.ToLower().Contains(SearchSupplier.ToLower()) ?? false) || (x.ShopAddress?.ToLower().Contains(SearchSupplier.ToLower()) ?? false))).ToList();

                    var merged = supname.Concat(custname).Concat(nameOnly);

                    // Duplicates are removed by id and name, ignoring case, keeping the first one.
                    // A supplier found by name therefore keeps its place ahead of the same
                    // supplier found by mobile number.
                    SupplierList = merged.GroupBy(
                                            x => x.SupplierId + "|" + x.Supplier,
                                            StringComparer.OrdinalIgnoreCase
                                        )
                                         .Select(g => g.First())
                                         .ToList();

                    // The popup opens only when there is something to show.
                    SupplierPopup = SupplierList != null && SupplierList.Any();

                    OnPropertyChanged(nameof(SupplierList));
                    OnPropertyChanged(nameof(SupplierPopup));
                }
            }
        }

        /// <summary>
        /// Created on first read, with its hooks attached. Assigning a different instance re-hooks
        /// the totals callback and the FX listener, and refreshes the FX and goods-receipt
        /// bindings.
        /// </summary>
        public InvetoryMore invMore
        {
            get
            {
                if (_invMore == null) { _invMore = new InvetoryMore(); EnsureInvMoreHooks(); }
                return _invMore;
            }
            set
            {
                if (ReferenceEquals(_invMore, value)) return;
                _invMore = value;
                EnsureInvMoreHooks();
                OnPropertyChanged(nameof(invMore));
                NotifyFx();
                OnPropertyChanged(nameof(ShowStockOnGrn));
                OnPropertyChanged(nameof(IsFromGrn));
            }
        }


        /// <summary>
        /// A document whose PrevMode is goodsreceipt, in any letter case, came from a goods
        /// receipt.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsFromGrn => string.Equals(invMore?.PrevMode, "goodsreceipt", StringComparison.OrdinalIgnoreCase);


        /// <summary>True on a plain purchase that does not come from a goods receipt.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool ShowStockOnGrn => IsPlainPurchase && !IsFromGrn;


        /// <summary>Offer the "Load from Goods Receipt" picker on a plain purchase.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool ShowLoadFromGrn => IsPlainPurchase && !IsEdit;


        /// <summary>
        /// A plain purchase is Purchase mode on this class itself, not on the PurchaseOrderVM
        /// subclass.
        /// </summary>
        private bool IsPlainPurchase => _purchaseMode == Constants.PurchaseMode.Purchase && !(this is PurchaseOrderVM);


        /// <summary>Loads the picked goods receipt into this purchase.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public IAsyncCommand LoadFromGrnCommand => new RelayCommandAsync(async p =>
        {
            await LoadFromGrnAsync(p as GrnPickItem);
        });


        /// <summary>
        /// Loads a goods receipt into the cart. With items already in the cart the user must
        /// confirm: NotReplacing stays true unless Yes was pressed. An empty cart goes straight to
        /// loading.
        /// </summary>
        private async Task LoadFromGrnAsync(GrnPickItem pick)
        {
            if (pick == null) return;

            bool NotReplacing = Data.Count > 0;
            if (NotReplacing)
            {
                // Loading a GRN REPLACES the cart -- confirm before losing entries.
                NotReplacing = await MessageBox2.GetService().ShowMD("Replace the items in this purchase with Goods Receipt " + pick.InvNo + "?", "Load Goods Receipt", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None, false, "", "", "") != Constants.MessageBoxResult.Yes;
            }
            if (NotReplacing) return;

            await PelbeVanInventoryHelper.LoadGrnIntoPurchaseAsync(this, pick.InvNo);
        }


        /// <summary>
        /// Payment methods allowed for purchases, read from the organisation rules on each access.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public BillPaymentMethods InvPayMethods => PelbevanPref._orgRules.InvPay;


        /// <summary>
        /// For callers that changed invMore's contents in place. It re-hooks and refreshes the
        /// goods-receipt bindings like the setter, but skips the FX refresh.
        /// </summary>
        public void OninvMoreChanged()
        {
            EnsureInvMoreHooks();
            OnPropertyChanged(nameof(invMore));
            OnPropertyChanged(nameof(ShowStockOnGrn));
            OnPropertyChanged(nameof(IsFromGrn));
        }

        /// <summary>
        /// Attaches the totals callback that spreads bill charges over line costs, and the FX
        /// listener. A null invMore is skipped.
        /// </summary>
        private void EnsureInvMoreHooks()
        {
            if (_invMore == null) return;
            _invMore.TotalsChangedCallback = ApplyPaymentExtrasToCartCosts;
            HookFxInvMore(_invMore);
        }

        /// <summary>
        /// Splits <paramref name="amount"/> across lines proportional to each line's (non-negative) value;
        /// the rounding remainder goes to the last line.
        /// <paramref name="dest"/> must hold at least <paramref name="values"/>.Count entries.
        /// </summary>
        private static void AllocateByLineValue(IList<double> values, double amount, double[] dest)
        {
            int n = values.Count;
            if (n == 0 || dest == null || dest.Length < n) return;
            Array.Clear(dest, 0, n);
            if (Math.Abs(amount) < 1e-12) return;

            double sum = 0;
            for (int i = 0; i < n; i++) { if (values[i] < 0) values[i] = 0; sum += values[i]; }
            if (sum <= 1e-12) return;

            bool allowCapNonNeg = amount > 0;
            double remaining = amount;
            for (int i = 0; i < n; i++)
            {
                // Parts are rounded to 6 decimals, and the remainder on the last line absorbs that
                // rounding.
                double part = (i == n - 1) ? remaining : Math.Round(amount * (values[i] / sum), 6);
                if (allowCapNonNeg && part > values[i]) part = values[i]; // keep e.g. discounts <= line value
                if (part < 0) part = 0;
                dest[i] = part;
                remaining -= part;
            }
        }


        /// <summary>
        /// Splits <paramref name="amount"/> proportional by line value, else by total qty, else equally;
        /// the rounding remainder goes to the last line.
        /// </summary>
        private static void AllocateExtrasByLineValue(IList<double> values, IList<double> qtys, double amount, double[] dest)
        {
            // dest must have at least values.Count entries, because it is cleared before the empty
            // check. Example: values all 0 with quantities 2 and 6 and amount 80: weights fall
            // back to quantity, 0.25 gives 20, and the last line takes 60. Negative amounts are
            // split as well, and nothing is capped.
            int n = values.Count;
            Array.Clear(dest, 0, n);
            if (n == 0 || Math.Abs(amount) < 1e-12) return;

            double sumVal = values.Sum(v => Math.Max(0, v));
            double sumQty = qtys.Sum(q => Math.Max(0, q));
            double remaining = amount;
            for (int i = 0; i < n; i++)
            {
                double w = sumVal > 1e-12 ? Math.Max(0, values[i]) / sumVal
                         : sumQty > 1e-12 ? Math.Max(0, qtys[i]) / sumQty
                         : 1.0 / n;
                double part = (i == n - 1) ? remaining : Math.Round(amount * w, 6);
                dest[i] = part;
                remaining -= part;
            }
        }

        /// <summary>
        /// Runs as invMore's totals callback. It sets each row's CostAdjust per unit: the row's
        /// share of additional, shipment, round-off and TCS charges minus TDS, less its share of
        /// the bill discount, divided by its quantity.
        /// </summary>
        private void ApplyPaymentExtrasToCartCosts()
        {
            // The flag makes a call that arrives while this one is still running return at once.
            // finally clears it even after an exception.
            if (_applyingPaymentExtras || Data == null || Data.Count == 0) return;
            _applyingPaymentExtras = true;
            try
            {
                int n = Data.Count;
                var values = new double[n];
                var qtys = new double[n];
                for (int i = 0; i < n; i++)
                {
                    var d = Data[i];
                    values[i] = Math.Max(0, d.PriceAfterDiscPerUnit * d.TotalQtyWithFree);
                    // A row with no quantity falls back to LeastQty, which serves as both its
                    // weight and its divisor.
                    qtys[i] = d.TotalQtyWithFree > 1e-9 ? d.TotalQtyWithFree : d.LeastQty;
                }

                var alloc = new double[n];
                AllocateByLineValue(values, invMore.Discound, alloc);

                double netAmount = invMore.Additional + invMore.Shipment + invMore.Roundoff
                                 + (invMore.TCS ? invMore.TCSAmt : 0) - (invMore.TDS ? invMore.TDSAmt : 0);
                var allocatedAmount = new double[n];
                AllocateExtrasByLineValue(values, qtys, netAmount, allocatedAmount);

                for (int i = 0; i < n; i++)
                {
                    var item = Data[i];
                    double qty = qtys[i];
                    // Example: values 100 and 300, Discound 40, Additional 20, quantities 2 and 6.
                    // The discount shares are 10 and 30 and the extra shares 5 and 15, so
                    // CostAdjust is (5-10)/2 = -2.5 and (15-30)/6 = -2.5. A zero quantity gives 0.
                    double cost = qty > 1e-9 ? (allocatedAmount[i] - alloc[i]) / qty : 0;
                    item.CostAdjust = cost;
                }
            }
            finally { _applyingPaymentExtras = false; }
        }

        /// <summary>
        /// Reacts to a new SupplierX. It refreshes the supplier bindings and the draft. With no
        /// supplier it clears the payee; otherwise it copies the supplier into the entry row and
        /// the payment, sets B2B or B2C, proposes a currency, closes the popup and loads the cached
        /// balance.
        /// </summary>
        public virtual async Task OnSupplierChanged()
        {
            OnPropertyChanged(nameof(SupplierX));
            OnPropertyChanged(nameof(SupplierSelected));
            OnPropertyChanged(nameof(CanEditSupplier));
            SaveToDraft();

            if (SupplierX == null)
            {
                invMore.PayX.Payee = "";
                return;
            }
            else
            {
                AllowSearchSupplier = false;
                try
                {
                    // The name is written with AllowSearchSupplier off, so it does not start a
                    // search. finally turns search back on even if a setter throws.
                    tempData.InvDataMore.Supplier = SearchSupplier = SupplierX.Supplier;
                }
                finally { AllowSearchSupplier = true; }
                tempData.InvDataMore.SupId = tempData.InventoryMore.suppId = SupplierX.SupplierId;
                invMore.PayX.Payee = SupplierX.SupplierId;
                invMore.PayX.UseSupplierWalletSemantics = true;
                // A supplier with a GST number is B2B; one without is B2C.
                invMore.ShipmentX.SupTyp = string.IsNullOrEmpty(SupplierX.GST) ? "B2C" : "B2B";
                // Runs without being awaited. DefaultFxFromSupplierAsync checks that the supplier
                // is still the same before it applies a currency.
                DefaultFxFromSupplierAsync();
            }

            // Popup may be user-closed; either way selection is done.
            SupplierPopup = false;

            SupplierX.AccBalLoading = true;

            try
            {
                // Uses the cached net balance, or 0 when nothing is cached. OpenPaymentCard
                // fetches a fresh balance through RefreshSupplierBalance.
                double net = await PelbeVanAccountBalanceHelper.TryGetCachedStoredNetAsync(SupplierX.SupplierId, "", "") ?? 0;

                if (SupplierX != null)
                {
                    SupplierX.AccBal = net;
                    SupplierX.AccBalLoading = false;
                }

                ApplySupplierWalletPayState(net);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears a selected supplier and everything tied to it: search text, interstate flag,
        /// payee, wallet behaviour and payment, leaving cash selected. Nothing happens when no
        /// supplier id is set. Search is suspended during the resets.
        /// </summary>
        public virtual void OnSupplierCleared()
        {
            if (SupplierX == null || string.IsNullOrEmpty(SupplierX.SupplierId)) return;
            AllowSearchSupplier = false;
            // Clear everything assigned to that supplier
            SupplierX = null;
            SearchSupplier = "";
            invMore.ShipmentX.Interstate = false;
            invMore.PayX.Payee = "";
            invMore.PayX.UseSupplierWalletSemantics = false;
            invMore.PayX.DisposeX();
            invMore.PayX.XCash = true;
            AllowSearchSupplier = true;
        }


        /// <summary>Editing: records the wallet amount already on the invoice in LoadedWalletOnInvoice.</summary>
        public void EnsureLoadedWalletCapturedForEdit()
        {
            // Only for edits. The stored value only grows: it becomes the largest of itself,
            // TWallet and the sum of wallet lines in addPay. Example: stored 0, TWallet 50 and
            // wallet lines of 30 give 50.
            if (!IsEdit || invMore?.PayX == null) return;
            var pay = invMore.PayX;
            double walletOnInvoice = pay.addPay.Where(x => string.Equals(x.ccc, "wallet", StringComparison.OrdinalIgnoreCase)).Sum(x => x.amt);
            pay.LoadedWalletOnInvoice = Math.Max(pay.LoadedWalletOnInvoice, Math.Max(pay.TWallet, walletOnInvoice));
        }

        /// <summary>Refreshes the supplier's ledger balance and recomputes the spendable wallet.</summary>
        public async Task RefreshSupplierBalance()
        {
            // The ledger balance is fetched fresh. AccBal shows no less than 0, while the payment
            // state gets the raw figure. Example: a raw -200 shows 0 on the supplier and -200 as
            // AccBalance.
            if (SupplierX == null || string.IsNullOrEmpty(SupplierX.SupplierId)) return;
            SupplierX.AccBalLoading = true;
            try
            {
                double rawLedger = await PelbeVanAccountBalanceHelper.RefreshAndGetCachedBalanceAsync(
                    SupplierX.SupplierId,
                    "",
                    "",
                    false);
                if (SupplierX != null)
                {
                    SupplierX.AccBal = Math.Max(0, rawLedger);
                    SupplierX.AccBalLoading = false;
                }
                ApplySupplierWalletPayState(rawLedger);
            }
            catch (Exception) { SupplierX.AccBalLoading = false; }
        }

        /// <summary>
        /// The spendable amount from ComputeSpendableSupplierWallet is set as both the spendable
        /// and the wallet balance, and the raw ledger figure as AccBalance.
        /// </summary>
        private void ApplySupplierWalletPayState(double rawLedgerBalance)
        {
            if (invMore?.PayX == null) return;
            var pay = invMore.PayX;
            double spendable = PelbeVanInvoiceHelper.ComputeSpendableSupplierWallet(rawLedgerBalance);
            pay.spendableWallet = spendable;
            pay.walletBalance = spendable;
            pay.AccBalance = rawLedgerBalance;
        }


        /// <summary>
        /// A supplier counts as selected only with a non-blank id. CanEditSupplier also requires
        /// CanEdit.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool SupplierSelected => SupplierX != null && !string.IsNullOrWhiteSpace(SupplierX.SupplierId);

        [Newtonsoft.Json.JsonIgnore]
        public bool CanEditSupplier => SupplierSelected && (SupplierX?.CanEdit ?? false);

        /// <summary>
        /// On edit, GenerateItemsSql and ApplyPurchaseWacAndLastPurchaseAsync subtract these Prev
        /// values from the current charges and spread only the difference. Dispose resets all of
        /// them.
        /// </summary>
        public double PrevAdditional { get; set; }

        public double PrevShipment { get; set; }

        public double PrevRoundoff { get; set; }

        public double PrevDiscound { get; set; }

        public bool PrevTCS { get; set; }

        public double PrevTCSAmt { get; set; }

        public bool PrevTDS { get; set; }

        public double PrevTDSAmt { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Action CloseSettings { get; set; }


        /// <summary>
        /// Writes the whole view model, except JsonIgnore members, to a draft JSON file in the
        /// settings folder. Skipped when drafting is off or a saved invoice is being edited. An
        /// empty cart deletes the draft instead.
        /// </summary>
        public void SaveToDraft()
        {
            if (!AllowDrafting||IsEdit) return;

            if ((Data != null) && (Data.Count > 0))
            {
                // Freeze row calcs before the draft is written.
                foreach (var draftRow in Data)
                {
                    // The calculation and prediction flags are stored as off, and each row keeps a
                    // copy of its item as TempSelectedItem, which LoadDraftedInventory uses to
                    // rebuild the row.
                    draftRow.AllowCalcs = false;
                    draftRow.AllowPredictPurchaseAmount = false;
                    draftRow.SelectFromList = false;
                    if (draftRow.TempSelectedItem == null && draftRow.Item != null)
                        draftRow.AssignTempSelectedItemSilent(draftRow.Item.ShallowCopy(true));
                }

                var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);
                var folder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
                if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);

                // The file name is chosen once, from the current time as yyyyMMdd_HHmmss, and kept
                // in CurrentDraftFileName. That property is serialized as well, so later saves
                // rewrite the same file.
                var fileName = CurrentDraftFileName;
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = $"InventoryDraft_{System.DateTime.Now:yyyyMMdd_HHmmss}.json";
                    CurrentDraftFileName = fileName;
                }
                PelbeVanHelper2.GetService().ToFile(System.IO.Path.Combine(folder, fileName), jsonString);
            }
            else
            {
                DeleteDraft();
            }
        }


        /// <summary>Removes the persisted draft JSON file.</summary>
        public void ClearPersistedDraft()
        {
            // Unlike DeleteDraft, this ignores the drafting flags. It forgets the file name, so
            // the next save starts a new file.
            var fileName = CurrentDraftFileName;
            if (string.IsNullOrEmpty(fileName)) return;
            var folder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!System.IO.Directory.Exists(folder))
                return;
            var path = System.IO.Path.Combine(folder, fileName);
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
            CurrentDraftFileName = null;
        }


        /// <summary>
        /// Does nothing when drafting is off or while a saved invoice is being edited.
        /// </summary>
        public void DeleteDraft()
        {
            if (!AllowDrafting||IsEdit) return;
            ClearPersistedDraft();
        }


        /// <summary>
        /// Derives <see cref="InventoryData.IsNewItem"/> of a restored row from its persisted item.
        /// </summary>
        private static void RestoreNewUpdateBadgeFlags(InventoryData row)
        {
            // An update flag wins over new. A temporary UID on the item or on its saved copy makes
            // the row new, and an edited item with a uidx is not new. Other rows keep their stored
            // flag.
            if (row == null) return;
            if (row.IsUpdateItem)
            {
                row.IsNewItem = false;
                return;
            }

            if ((row.Item?.IsTempUID ?? false) || (row.TempSelectedItem?.IsTempUID ?? false))
            {
                row.IsNewItem = true;
                return;
            }

            if ((row.Item?.IsEdit ?? false) && !string.IsNullOrWhiteSpace(row.Item.uidx))
                row.IsNewItem = false;
        }


        /// <summary>
        /// Gives new cart lines whose item UID is empty or duplicated a fresh UID above the highest one in the cart.
        /// </summary>
        private static void DeduplicateTempUidsInCart(IList<InventoryData> data)
        {
            // Works in two passes. The first finds the highest numeric UID in the cart after
            // removing the configured prefix and suffix. The second reserves the UIDs of saved
            // items and renumbers new or temporary rows whose UID is empty or already taken.
            // Example: saved 101, temporary 102 and temporary 102 become 101, 102 and 103. Rows
            // are taken in cart order.
            if (data == null || data.Count == 0) return;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int maxNum = 0;
            foreach (var o in data)
            {
                string uid = o.Item?.uidx ?? o.TempSelectedItem?.uidx ?? "";
                if (!string.IsNullOrWhiteSpace(uid) &&
                    int.TryParse(ZendeRixHelper.RemoveInvoiceNoPrefixSuffix(Constants.VoucherRefMode.itemuid, uid), out var n))
                {
                    if (n > maxNum) maxNum = n;
                }
            }

            foreach (var o in data)
            {
                if (o.Item == null) continue;
                if (!o.Item.IsTempUID && !o.IsNewItem)
                {
                    if (!string.IsNullOrWhiteSpace(o.Item.uidx))
                        seen.Add(o.Item.uidx);
                    continue;
                }

                string u = o.Item.uidx ?? "";
                if (string.IsNullOrWhiteSpace(u) || !seen.Add(u))
                {
                    maxNum++;
                    string nu = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.itemuid, maxNum.ToString());
                    // The loop keeps counting past numbers that are already taken.
                    while (!seen.Add(nu))
                    {
                        maxNum++;
                        nu = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(Constants.VoucherRefMode.itemuid, maxNum.ToString());
                    }

                    o.Item.UID = nu;
                    o.Item.IsTempUID = true;
                    o.IsNewItem = true;
                    if (o.TempSelectedItem != null)
                    {
                        o.TempSelectedItem.UID = nu;
                        o.TempSelectedItem.IsTempUID = true;
                    }
                }
            }
        }


        /// <summary>
        /// Restores the draft named by CurrentDraftFileName, or InventoryDraft.json when no name is
        /// set. Rows come back with calculations off, their item and saved copy are reconciled,
        /// badges and temporary UIDs are fixed, and each row's callback is pointed at this view
        /// model.
        /// </summary>
        public void LoadDraftedInventory()
        {
            if (!AllowDrafting||IsEdit) return;

            string fileName = CurrentDraftFileName ?? "InventoryDraft.json"; // Fallback to legacy file name
            var folder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);

            var filePath = System.IO.Path.Combine(PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), fileName);
            if (!System.IO.File.Exists(filePath))
            {
                return;
            }
            string jsonString = System.IO.File.ReadAllText(filePath);
            var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<InventoryVM>(jsonString);

            // ShallowCopy is run on the deserialized object so its rows are fresh copies with
            // their callbacks set. A null result gives an empty view model.
            var copy = obj?.ShallowCopy() ?? new InventoryVM();

            if (copy?.Data != null)
            {
                foreach (var row in copy.Data)
                {
                    row.SelectFromList = false;
                    row.AllowPredictPurchaseAmount = false;
                    row.AllowCalcs = false;
                    // A row with a named item gets its saved copy from that item, and a row with
                    // only a saved copy gets its item back from the copy.
                    if (row.TempSelectedItem == null && !string.IsNullOrWhiteSpace(row.Item?.Name))
                        row.AssignTempSelectedItemSilent(row.Item.ShallowCopy(true));
                    else if (row.Item == null && row.TempSelectedItem != null)
                        row.Item = row.TempSelectedItem.ShallowCopy(true);
                    RestoreNewUpdateBadgeFlags(row);
                }
                DeduplicateTempUidsInCart(copy.Data);
            }


            Data = copy.Data;
            if (Data != null)
            {
                foreach (var row in Data)
                    row.DataChangedCallback = OnDataChanged;
            }


            // Supplier, settings and invoice details come from the draft, and toWallet starts off
            // again.
            SupplierX = copy.SupplierX;
            InvetoryModel._inventorySetting = copy.InvSet;
            invMore = copy.invMore;
            invMore.PayX.toWallet = false;
            OnPropertyChanged(nameof(invMore));
            OnPropertyChanged(nameof(InvSet));

            // OnDataChanged rewrites the draft straight away with the restored data, and the entry
            // row is then cleared.
            OnDataChanged();
            tempData.Dispose();
        }

        /// <summary>
        /// Saves the purchase and returns whether the database accepted it. _IsSaving blocks a
        /// second save while one is running, and every early return clears it. Validation comes
        /// first, then the item-master writes, then one SQL batch for the invoice, then stock and
        /// balance bookkeeping.
        /// </summary>
        public async Task<bool> SaveInventory(bool print = false)
        {
            if (_IsSaving)
                return false;
            _IsSaving = true;
            bool success = false;
            string sql = "";
            EnsureLoadedWalletCapturedForEdit();
            if (Data.Count == 0)
            {
                MessageBox2.GetService().Alert("Purchase list is empty!", "Empty list", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            // Rows without an item name block the save, and the message gives their count.
            if (Data.Any(x => string.IsNullOrEmpty(x.Item.Name)))
            {
                int x = Data.Where(x => string.IsNullOrEmpty(x.Item.Name)).Count();
                var msgBox = MessageBox2.GetService();
                msgBox.Alert($"{x} item{(x > 1 ? "s" : "")} in your inventory list {(x > 1 ? "have" : "has")} no item name or {(x > 1 ? "are" : "is")} not properly selected.", "Invalid Items.", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            if (SupplierSelected == false)
            {
                MessageBox2.GetService().Alert("Please select supplier!", "Supplier not selected.", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            if (!invMore.PayX.XCash && !invMore.PayX.XCard && !invMore.PayX.XDue && !invMore.PayX.XBank && !invMore.PayX.XUPI && !invMore.PayX.XPart && !invMore.PayX.XWallet && !invMore.PayX.XPart)
            {
                MessageBox2.GetService().Alert("Select any payment method!", "Payment method", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            // A shortfall blocks the save unless only Due is selected, which lets an underpaid
            // total through.
            if (invMore.PayX.TPaid + invMore.PayX.TDue < invMore.Total)
            {
                if (invMore.PayX.XCash || invMore.PayX.XCard || invMore.PayX.XBank || invMore.PayX.XUPI || invMore.PayX.XPart || invMore.PayX.XWallet)
                {
                    MessageBox2.GetService().Alert("Paid amount is less than invoice total", "Paid amount is insufficient", Constants.MessageType.Notification);
                    _IsSaving = false;
                    return false;
                }
            }
            // A bank payment needs a method, and once a method is chosen it also needs a bank
            // name.
            if (invMore.PayX.XBank == true && invMore.PayX.PaymentMethod == "")
            {
                MessageBox2.GetService().Alert("Please select any payment method", "Payment method was null", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            if (invMore.PayX.XBank == true && invMore.PayX.BankName == "" && invMore.PayX.PaymentMethod != "")
            {
                MessageBox2.GetService().Alert("Please select any Bank", "Bank was null", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            // On edit, only wallet money beyond what the invoice already used is checked. While
            // the balance is still loading, the check is skipped.
            var incrementalWallet = PelbeVanInvoiceHelper.IncrementalWalletForValidation(
                invMore.PayX.TWallet,
                invMore.PayX.LoadedWalletOnInvoice,
                IsEdit);
            if (incrementalWallet > 0d && !SupplierX.AccBalLoading)
            {
                if (invMore.PayX.spendableWallet <= 0d)
                {
                    MessageBox2.GetService().Alert("Wallet balance is negative. You cannot pay using wallet.", "Insufficient Balance", Constants.MessageType.Notification);
                    _IsSaving = false;
                    return false;
                }
                if (PelbeVanInvoiceHelper.IsRoundedGreater(incrementalWallet, invMore.PayX.spendableWallet))
                {
                    MessageBox2.GetService().Alert("Insufficient balance in wallet.", "Paid amount is insufficient", Constants.MessageType.Notification);
                    _IsSaving = false;
                    return false;
                }
            }
            #region Generating Items master
            // Item masters are written before the invoice SQL, so new items have their UIDs when
            // GenerateInventorySql, which skips rows without a uidx, builds the lines.
            bool itemsMasterSaved = await GenerateItemsSql();
            if (!itemsMasterSaved)
            {
                MessageBox2.GetService().ShowN("Failed to update items master", "Error", 2);
                _IsSaving = false;
                return false;
            }
            #endregion

            #region Generating Purchase Invoice
            string? invNo = "";
            int invId = 0;
            // A new invoice gets its id and number from SetPurchaseNo; an existing invoice keeps
            // its own.
            if (string.IsNullOrEmpty(invMore.InvId) || invMore.InvId == "")
                (invId, invNo) = await PelbeVanInventoryHelper.SetPurchaseNo(_purchaseMode);
            else
            {
                invId = ZendeRixHelper.ConvertToInt(invMore.InvId);
                invNo = invMore.InvNo;
            }

            // Order in the batch: variants, batches, inventory lines, invoice details, account
            // transactions. Each part deletes its old rows first, so saving again replaces them.
            sql += GenerateVariantSql($"{invId}");
            sql += GenerateBatchSql(invNo, "purchase");

            sql += await GenerateInventorySql(invId, invNo, _purchaseMode);
            sql += "\n" + GenerateMoreDetailsSql(invNo, false);
            // With wallet money in the payment, the supplier balance is refreshed just before the
            // transactions are built.
            if (invMore.PayX.TWallet>0)
            {
                if(!string.IsNullOrWhiteSpace(SupplierX?.SupplierId))
                {
                    await RefreshSupplierBalance() ;
                }
            }
            sql += "\n" + await GenerateAcctransactionSql(invNo, false);
            #endregion
            #region Inventory In Barcode

            // Barcode labels are prepared only when some row asks for stickers.
            if (Data.Any(x => x.InvDataMore.Sticker > 0))
                await PelbeVanInventoryHelper.AddBarcodeItem(this, invMore.BarcodeJson);
            #endregion
            // On edit, the old total and old transaction lines are read before the batch runs,
            // because the batch replaces them.
            double oldPurchaseTotal = IsEdit ? await PelbeVanAccountBalanceHelper.FetchInventoryPurchaseTotalAsync(invNo) : 0;
            var oldPurchaseTrx = IsEdit
                ? await PelbeVanAccountBalanceHelper.FetchPurchaseAcctransactionLinesAsync(invNo, false)
                : new List<PelbeVanAccountBalanceHelper.AccTranLineMeta>();
            // The whole batch runs in one MySQLWorkAsync call. A false result shows a message and
            // returns false.
            if (await PelbeVanDb.MySQLWorkAsync(sql))
            {
                success = true;
                //Alert Notification
                MessageBox2.GetService().ShowS("Purchase Saved!", "", 2);
                await ReloadStockAvailable();
                var newPurchaseTrx = await PelbeVanAccountBalanceHelper.FetchPurchaseAcctransactionLinesAsync(invNo, false);
                // Old transaction lines are reversed with -1 and the new ones applied with +1, so
                // an edit books only the difference.
                if (oldPurchaseTrx.Count > 0)
                    await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(oldPurchaseTrx, -1);
                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(newPurchaseTrx, 1);
                if (!string.IsNullOrWhiteSpace(SupplierX?.SupplierId))
                {
                    // The supplier balance changes by the difference in total, less the part paid
                    // from the wallet. Example: new total 1000, no earlier total, wallet 300 with
                    // wallet payment selected gives 1000 - 300 = 700.
                    double accountDeltaPurchase = invMore.Total - oldPurchaseTotal;
                    if (accountDeltaPurchase > 0 && invMore.PayX.TWallet > 0 &&
                        (invMore.PayX.XWallet || (invMore.PayX.XPart &&
                            (invMore.PayX.XWallet || !PelbeVanInvoiceHelper.IsRoundedGreater(accountDeltaPurchase, invMore.PayX.TPaid)))))
                    {
                        accountDeltaPurchase -= Math.Min(invMore.PayX.TWallet, accountDeltaPurchase);
                    }

                    if (accountDeltaPurchase != 0)
                        await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(SupplierX.SupplierId, 0d, accountDeltaPurchase, 0, 0);

                    // The new cached balance is written to the selected supplier, the payment
                    // state and the matching entry in the shared supplier list.
                    var rawNet = await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(SupplierX.SupplierId);
                    var netForPayModel = rawNet ?? 0;
                    SupplierX.AccBal = netForPayModel;
                    ApplySupplierWalletPayState(netForPayModel);
                    var matched = Models.SupplierModel._SupplierList
                        .Supplier
                        .FirstOrDefault(x => x.SupplierId == SupplierX.SupplierId);
                    if (matched != null)
                        matched.AccBal = netForPayModel;
                }
                if (print)
                {
                    await PrintBulid.PrintInventoryBill("Inventory", SettingsModel._PelbevanSet.BillPrinter1, "inventory",
                        invNo, false, false);
                }
                InsertUserLogs(invNo, invMore.Total, _purchaseMode.ToString(), "inventory", _purchaseMode.ToString(), IsEdit);
             
                // Dispose clears the screen and turns drafting off, so drafting is turned back on
                // before DeleteDraft, which would otherwise return early.
                this.Dispose();
                // A new temporary number is fetched for the next, empty purchase.
                invMore.InvNo = (await PelbeVanInventoryHelper.GetTempPurchaseNo(_purchaseMode)).Item2;
                AllowDrafting = true;
                DeleteDraft();
                LoadItems();
            }
            else
            {
                success = false;
                MessageBox2.GetService().ShowN("Inventory Not Saved", "", 2);
            }
            _IsSaving = false;
            return success;
        }

        /// <summary>
        /// Builds stock movement rows for the saved cart. Each row carries the item uidx, the
        /// location with an "LC_" prefix, the batch and the variant id. The rows are compared with
        /// PreviousStockAvailable and then passed to UpdateStockAvailable.
        /// </summary>
        public async Task ReloadStockAvailable()
        {
            if(Data.Count==0) return;
            #region ReloadingStockAvailable
            List<StockAvailableModel> stavl = new List<StockAvailableModel>();
            foreach (var d in Data)
            {
                if (d.itemVariant.Variants.Any())
                {
                    foreach (var v in d.itemVariant.Variants)
                    {
                        // A multi-code variant gives one row of quantity 1 per code, with a
                        // variant id made of idx, a star character and the code. Other variants
                        // give one row with their quantity. An idx of 0 writes an empty variant
                        // id.
                        if (v.MultiCode && v.CodeList.Any())
                        {
                            foreach (var item in v.CodeList)
                            {
                                stavl.Add(new StockAvailableModel()
                                {
                                    Variant_id = v.idx == 0 ? "" : $"{v.idx}✰{item.Code}",
                                    Stock_in = 1,
                                    Stock_out = 0,
                                    UID = d.Item.uidx,
                                    Batch_id = d.InvDataMore.Batch.BatchNo,
                                    Loc_id = string.IsNullOrEmpty(d.InvDataMore.LocationId) ? "" : "LC_" + d.InvDataMore.LocationId
                                });
                            }
                        }
                        else
                            stavl.Add(new StockAvailableModel()
                            {
                                Variant_id = v.idx == 0 ? "" : $"{v.idx}",
                                Stock_in = v.Qty,
                                Stock_out = 0,
                                UID = d.Item.uidx,
                                Batch_id = d.InvDataMore.Batch.BatchNo,
                                Loc_id = string.IsNullOrEmpty(d.InvDataMore.LocationId) ? "" : "LC_" + d.InvDataMore.LocationId
                            });

                    }
                }
                else
                {
                    // One row per batch slice (the line's own batch when it is not split), a split
                    // one at its slice's location, as GenerateBatchSql books them. Purchase and
                    // inter-branch purchase add stock. Credit note and damage remove it. Stock
                    // adjustment goes by the sign of the quantity, as the stock ledger reads it.
                    // Example: -5 gives Stock_in 0 and Stock_out 5.
                    foreach (var slice in d.GetBatchSlices())
                    {
                        double qty = d.BatchSliceLeastQty(slice);
                        string loc = d.InvDataMore.HasBatchSplits ? d.SliceLocationId(slice) : d.InvDataMore.LocationId;
                        double inStock = (_purchaseMode == Constants.PurchaseMode.Purchase || _purchaseMode == Constants.PurchaseMode.InterBranchPurchase || (_purchaseMode == Constants.PurchaseMode.StockAdjustment && qty > 0)) ? qty : 0;
                        double outStock = (_purchaseMode == Constants.PurchaseMode.Return || _purchaseMode == Constants.PurchaseMode.Damage) ? qty : (_purchaseMode == Constants.PurchaseMode.StockAdjustment && qty < 0) ? -qty : 0;
                        stavl.Add(new StockAvailableModel()
                        {
                            UID = d.Item.uidx,
                            Loc_id = string.IsNullOrEmpty(loc) ? "" : "LC_" + loc,

                            Stock_in = inStock,
                            Stock_out = outStock,
                            Variant_id = d.InvDataMore.VIdx == 0 ? "" : d.InvDataMore.VIdx + "",
                            Batch_id = slice.Batch.BatchNo

                        });
                    }
                }
            }

            stavl = ComparePrevStockAvailable(PreviousStockAvailable, stavl);
            await UpdateStockAvailable(stavl);

            #endregion
        }


        /// <summary>
        /// Builds SQL that replaces the itemvariant rows for one invoice id and mode. Lines with
        /// variants are gathered per item uidx, so several lines of one item become one JSON row.
        /// PurchaseReturn lines carry negative quantities.
        /// </summary>
        public string VariantStockAdjSql(string invid, string mode)
        {
            // Per-item-uid rollups, so bill lines that share an item produce
            // ONE itemvariant row.
            var perVariantLineAdds = new Dictionary<string, List<PurchaseVariants>>();

            // The invoice id is read from the moredetails JSON, and rows without one compare as
            // UNKNOWN.
            string sql = $"DELETE FROM `itemvariant` WHERE `mode` = '{mode}' AND COALESCE(`moredetails`->>'$.invId', 'UNKNOWN') = '{PelbeVanDb.MEs(invid)}' ; ";
            List<string> values = new List<string>();
            foreach (var data in Data)
            {
                if (data.itemVariant.Variants.Any())
                {
                    // PurchaseReturn: when a line carries a VIdx that resolves
                    // to a catalog variant but lacks the multi/single code
                    // flags, copy them from the catalog.
                    if (mode == "PurchaseReturn"
                        && data.InvDataMore.VIdx > 0
                        && !data.InvDataMore.MultiCode
                        && !data.InvDataMore.SingleCode)
                    {
                        var catalogVariant = PelbeVanItemHelper.FindCatalogVariant(
                            data.Item.uidx, data.InvDataMore.VIdx, data.InvDataMore.VCode);
                        if (catalogVariant != null)
                        {
                            data.InvDataMore.MultiCode = catalogVariant.MultiCode;
                            data.InvDataMore.SingleCode = catalogVariant.SingleCode;
                            // Mirror the catalog flags onto the matching
                            // itemVariant entries.
                            foreach (var v in data.itemVariant.Variants.Where(
                                v => v.idx == data.InvDataMore.VIdx))
                            {
                                v.MultiCode = catalogVariant.MultiCode;
                                v.SingleCode = catalogVariant.SingleCode;
                                // Add the bill line's barcode to an empty
                                // code list, keeping the variant's quantity.
                                if (v.MultiCode && !v.CodeList.Any()
                                    && !string.IsNullOrWhiteSpace(data.InvDataMore.VCode))
                                {
                                    double _preservedQty = v.Qty;
                                    v.AddCodeList(new PurchaseVariants.VariantCode()
                                    {
                                        Code = data.InvDataMore.VCode,
                                    });
                                    v.Qty = _preservedQty;
                                }
                            }
                        }
                    }

                    // Collect this bill line under its item uid.
                    if (!perVariantLineAdds.ContainsKey(data.Item.uidx))
                        perVariantLineAdds[data.Item.uidx] = new List<PurchaseVariants>();

                    // Each line becomes one variant entry. Its price is the per-unit sale amount
                    // with tax and cess taken out by ReverseCalc.
                    var bill = new PurchaseVariants()
                    {
                        Code = data.InvDataMore.VCode,
                        idx = data.InvDataMore.VIdx,
                        MultiCode = data.InvDataMore.MultiCode,
                        Name = data.InvDataMore.VName,
                        Price = ZendeRixHelper.ReverseCalc(data.SaleAmtPerUnit, data.SalesTaxCessInc),
                        Qty = mode == "PurchaseReturn" ? data.PurchaseQty * -1 : data.PurchaseQty,
                        SingleCode = data.InvDataMore.SingleCode,
                        Type = data.InvDataMore.VType
                    };

                    // Multi-code variants carry the line's barcode in CodeList.
                    if (data.InvDataMore.MultiCode && !string.IsNullOrWhiteSpace(data.InvDataMore.VCode))
                    {
                        bill.AddCodeList(new PurchaseVariants.VariantCode() { Code = data.InvDataMore.VCode });
                    }
                    if (mode == "PurchaseReturn") bill.Qty = data.PurchaseQty * -1;
                    perVariantLineAdds[data.Item.uidx].Add(bill);
                }
            }

            // One itemvariant row per item-uid, packed into JSON.
            foreach (var kvp in perVariantLineAdds)
            {
                string uid = kvp.Key;
                List<PurchaseVariants> effectiveLines = kvp.Value;
                ItemVariant aggregator = new ItemVariant();
                // Ship copies, not the live objects.
                foreach (PurchaseVariants variants in effectiveLines)
                {
                    aggregator.Variants?.Add(variants.ShallowCopy());
                }
                aggregator.invId = invid;
                var strInvVarient = PelbeVanDb.MEs(JsonConvert.SerializeObject(aggregator, ZendeRixHelper.JsonSettings));
                values.Add($"('{mode}', '{PelbeVanDb.MEs(uid)}', '{strInvVarient}')");
            }
            if (values.Count > 0)
            {
                sql += "INSERT INTO `itemvariant` ( `mode`, `refno`, `moredetails`) VALUES ";
                sql += string.Join(", ", values) + "; ";
            }
            return sql;

        }


        /// <summary>
        /// Builds SQL that replaces the batches rows for one inventory reference and mode. Each
        /// line gives one row per batch slice; slices with no batch number, manufacture date or
        /// expiry date are skipped.
        /// </summary>
        public string GenerateBatchSql(string inventoryID, string mode)
        {
            string rtnVal = $"DELETE FROM `batches` WHERE `mode` = '{mode}' AND `table_name` = 'inventory' AND `ref_no` = '{PelbeVanDb.MEs(inventoryID)}'; ";
            List<string> values = new List<string>();
            foreach (var data in Data)
            {
                bool _allowAdj = data.InvDataMore.HasBatchSplits;
                // One `batches` row per slice: just the main batch for an
                // ordinary line, or every batch split piece too.
                foreach (var _slice in data.GetBatchSlices())
                {
                    var batchDetails = _slice.Batch;
                    string strInvMore;

                    if (string.IsNullOrEmpty(batchDetails.BatchNo) && batchDetails.Mfg is null && batchDetails.Exp is null)
                        continue;

                    // A missing BatchId gets a new GUID, written back to the slice's batch, so a
                    // later save of the same data reuses it.
                    batchDetails.BatchId = !string.IsNullOrEmpty(batchDetails.BatchId) ? batchDetails.BatchId : Guid.NewGuid().ToString();
                    //convert to string
                    var inventoryMore = data.InvDataMore;
                    // Split lines store a copy of the line details per slice. The copy points at
                    // the slice's location and has its quantities and splits cleared, so each
                    // batch row describes only itself.
                    if (_allowAdj)
                    {
                        inventoryMore = CloneEventHelper.DetachEvents(data.InvDataMore.ShallowCopy());
                        inventoryMore.Batch = batchDetails.ShallowCopy();
                        // Point this batch row at its own slice's location.
                        inventoryMore.LocationId = data.SliceLocationId(_slice);
                        inventoryMore.Location = data.SliceLocationName(_slice);
                        inventoryMore.Batch.VariantQty.Clear();
                        inventoryMore.Batch.Qty = 0;
                        inventoryMore.BatchSplits = new ObservableCollection<BatchDetails>();
                    }
                    strInvMore = PelbeVanDb.MEs(JsonConvert.SerializeObject(inventoryMore, ZendeRixHelper.JsonSettings));
                    // stockin is the slice quantity in base units. Example: 2 boxes with
                    // UoMConvert 12 write 24.
                    values.Add($"('{PelbeVanDb.MEs(batchDetails.BatchId)}'," +
                                $"'{PelbeVanDb.MEs(data.Item.uidx)}', '{PelbeVanDb.MEs(inventoryID)}', 'inventory', '{mode}', '{PelbeVanDb.MEs(batchDetails.BatchNo)}', " +
                                $"'{batchDetails.Exp?.ToString("yyyy-MM-dd") ?? ""}', " +
                                $"'{batchDetails.Mfg?.ToString("yyyy-MM-dd") ?? ""}', " +
                                $"'{_slice.Qty * data.UoMConvert}','0', " +
                                $"'{data.PurchaseWithoutTaxPerUnit}', '{data.SalesWithoutTaxPerUnit}', " +
                                $"'{data.PurchaseTax}', '{data.SalesTax}', '{strInvMore}' ) ");
                }
            }
            if (values.Count > 0)
            {
                rtnVal += "INSERT INTO `batches` (`batch_id`, `uid`, `ref_no`, `table_name`, `mode`, `batchno`, `exp`, `mfg`, `stockin`, `stockout`, `buyingprice`, `sellingprice`, `buyingTax`, `sellingTax`, `moredetails`) VALUES  ";
                rtnVal += string.Join(", ", values) + "; ";
            }
            return rtnVal;
        }

        /// <summary>
        /// Builds SQL that replaces the inventory-mode itemvariant rows for this invoice id. Lines
        /// with a positive variant quantity first get default codes and prices, and then one JSON
        /// row per line is inserted.
        /// </summary>
        private string GenerateVariantSql(string inventoryID)
        {
            var sql = "DELETE FROM `itemvariant` WHERE `mode` = 'inventory' AND COALESCE(`moredetails`->>'$.invId', 'UNKNOWN') = '" + inventoryID + "' ; ";

            var listStr = new List<string>();

            foreach (var _data in Data)
            {
               
                if (_data.itemVariant.Variants.Where(x =>x.Qty > 0).Any())
                {
                    // Single-code variants with an empty code take the item's uidx as their code.
                    _data.itemVariant.Variants.Where(x => x.SingleCode && x.Code == "").All(z =>
                    {
                        z.Code = _data.Item.uidx;
                        return true;
                    });

                    // Zero-priced variants take the line's sale price. With tax-inclusive sale
                    // pricing, tax and cess are removed first.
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

                if (_data.itemVariant.VariantsQty > 0)
                {
                    if (_data.itemVariant.Variants.Any(x => x.Qty > 0))
                    {
                        // The invoice id and the batch number are stamped onto the line's variant
                        // object before it is serialized.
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
            // Builds SQL that deletes this invoice's lines for the given mode and inserts one row
            // per cart line. Quantity sign, Ref text, supplier and notes depend on the mode. For a
            // converted bill, the source document's rows are updated straight away, not through
            // the returned SQL.
            if (Data.Count == 0)
            {
                MessageBox2.GetService().ShowN("No Data to save");
                return "";
            }

            var sql = $"DELETE FROM `inventory` WHERE `InvNo` = '{invNo}' AND `Mode` = '{_inventoryMode}'; " +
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
                    // Returns store a negative quantity.
                    data.Qty = invTemp.PurchaseQty * -1;
                    data.Ref = "return";
                    data.Mode = Constants.PurchaseMode.Return;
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
                    // Stock adjustment notes fall back from the line's notes to the invoice text
                    // in More, and then to "Stock Adjustment".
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
                    // The flag makes the source update run once per save, while the first line is
                    // processed.
                    sourceBillUpdated = true;
                    // The source table is PrevMode, or lpo when PrevMode is empty.
                    string hookTable = !string.IsNullOrEmpty(invMore.PrevMode) ? invMore.PrevMode : "lpo";
                    string hookSql = $"SELECT uid, Qty, moredetails FROM `{hookTable}` WHERE InvNo = '{PelbeVanDb.MEs(invMore.PrevInv)}'";
                    await foreach (var (sourceUid, sourceOrderedQty, sourceMore) in
                        PelbeVanDb.MySQLStreamAsync(hookSql, r =>
                        {
                            var uid = r.GetString("uid");
                            var orderedQty = r.IsDBNull(r.GetOrdinal("Qty")) ? 0.0 : r.GetDouble("Qty");
                            var md = r.IsDBNull(r.GetOrdinal("moredetails"))
                                ? new more_details()
                                : ZendeRixHelper.TryDeserialize<more_details>(r.GetString("moredetails")) ?? new more_details();
                            return (uid, orderedQty, md);
                        }))
                    {
                        double previouslyConvertedQty = sourceMore.UpdatedQty;
                        double sourceOrderedQtyAbsolute = sourceOrderedQty;

                        double currentPurchaseQty = 0.0;
                        // The first cart line whose search text or uidx equals the source uid
                        // gives the quantity received now.
                        foreach (var invData in Data)
                        {
                            if (invData.UIDSearch == sourceUid || invData.Item?.uidx == sourceUid)
                            {
                                currentPurchaseQty = invData.PurchaseQty;
                                break;
                            }
                        }

                        sourceMore.ActualQty = sourceOrderedQtyAbsolute;
                        sourceMore.UpdatedQty = previouslyConvertedQty + currentPurchaseQty;
                        // Example: ordered 10, 4 converted before and 6 now gives 10, which is
                        // Converted; 3 now gives 7, which is PartiallyConverted.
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
                // A missing manufacture date is written as DateTime.MinValue and a missing expiry
                // date as DateTime.MaxValue.
                data.mfg = invTemp.InvDataMore.Batch.Mfg ?? DateTime.MinValue;
                data.exp = invTemp.InvDataMore.Batch.Exp ?? DateTime.MaxValue;
                data.mrp = invTemp.MRP;
                data.itemDiscount = invTemp.DiscountAmt;
                data.free = invTemp.FreeQty;

                // The sales tax, its saved flag, the inclusive flag and the tax-inclusive price
                // rounded to 6 decimals are put into the line details before they are serialized.
                invTemp.InvDataMore.SalesTax = invTemp.SalesTax;
                invTemp.InvDataMore.SalesTaxSaved = true;
                invTemp.InvDataMore.SaleIncTax = invTemp.SalesTaxInclPerUnit;
                invTemp.InvDataMore.SaleIncPrice = Math.Round(invTemp.SalesWithTaxPerUnit, 6);
                data.moredetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(invTemp.InvDataMore ?? new inventoryMoreModel(), ZendeRixHelper.JsonSettings));

                var qv = $" ('{data.uid}', '{data.Date.ToString("yyyy-MM-dd HH:mm:ss")}', '{data.Itemname}', '{data.ItemBuyingPrice}', '{data.ItemSellingPrice}'," +
                    $"'{data.Supplier}', '{data.SupplierId}', '{data.Qty}', '{data.TotalPrice}', '{data.BillNo}', '{data.InvNo}', '{data.InvId}'," +
                    $"'{data.DDate.ToString("yyyy-MM-dd")}', '{data.SDate.ToString("yyyy-MM-dd")}', '{data.Cess}','{data.Additional}', '{data.Discount}'," +
                    $"'{data.ItemBuyingPricectn}', '{data.ItemSellingPricectn}', '{data.intersate}', '{data.Tax}', '{data.account}', " +
                    $"'{data.mfg.ToString("yyyy-MM-dd")}', '{data.exp.ToString("yyyy-MM-dd")}', '{data.mrp}', '{data.itemDiscount}', '{data.Ref}', " +
                    $"'{data.Notes}', '{data.free}', '{data.moredetails}', '{data.Mode.ToString()}') ";

                QueryValues.Add(qv);
            }

            sql = sql + string.Join(", ", QueryValues) + "; ";
            if (QueryValues.Any())
            {
                sql += string.Join(" ", sqlItemUpdate);
            }
            return sql;
        }

        /// <summary>
        /// Adds one label record for a line to _barcodeList, with the given quantity, code and
        /// selling price plus the item's names, prices, batch and stock details. A copy is stored.
        /// </summary>
        public void AddBarcodeValuesInModel(InventoryData i, double Qty, string ID, string code, double sp, string vname = "", string vtype = "")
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
        /// Prints the collected labels. Each record is repeated Qty times, and a fractional
        /// quantity prints only its whole part: 2.5 gives 2 labels. Zero or a negative quantity
        /// gives none.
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
                    return;
                }
                // A PRN template prints directly through PrnPrint. Otherwise the template file is
                // read from the print folder and printed only when PrintMethod is "document".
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

                    var barcodePrintTemplateFileName = _PelbevanSet.ResolveBarcodePrintTemplateFileName(barcodeJsonFile, 1);
                    var data2 = File.ReadAllText(Path.Combine(PrintModelBase, barcodePrintTemplateFileName));

                    if (_PelbevanSet.PrintMethod == "document")
                    {
                        PrintBulid.PrintBarcodeDocAll(data2, _PelbevanSet.BarcodePrinter, ZendeRixHelper.ToDataTablex1(_barcodeListx.Data), false);
                    }
                }
                // The label list is emptied after printing. When an exception occurs, it is shown
                // as a debug message and the list is kept.
                _barcodeList.Data.Clear();

                _barcodeListx.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "barcode");
            }
        }

        /// <summary>
        /// Builds SQL that replaces the invoice's moredetails JSON. The payment's ccc is copied
        /// onto the invoice, and attachments are moved under the invoice id before serialization.
        /// Returns use mode PurchaseReturn and recompute B2B or B2C; other documents use purchase.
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
        /// Works like GenerateMoreDetailsSql, but with mode StockAdjustment.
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
        /// Adds a wallet leg with the payee on both the credit and the debit side. A zero amount or
        /// a missing payee adds nothing.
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


        [ObservableProperty] private string _cardGridButtonContent;


        public bool IsEdit { get; set; } = false;

        public bool AllowDrafting { get; set; } = false;


        public InventoryData tempData { get; set; } = new InventoryData();

        public ObservableCollection<InventoryData> Data { get; set; } = new ObservableCollection<InventoryData>();


        /// <summary>
        /// Canonical column order of the import sheet. The template writes these headers and the
        /// import reads these keys.
        /// </summary>
        private static readonly string[] PurchaseExcelBaseHeaders =
        {
            "Item Name", "Qty", "Purchase price", "Purchase tax %", "Unit", "Disc %", "Is sale",
            "Selling price", "Sales tax %", "Online price", "MRP", "Location"
        };


        /// <summary>
        /// Alternative header spellings accepted on import, tried in order. Both this dictionary
        /// and the sheet header map ignore case. Example: "buying price" maps to Purchase price.
        /// </summary>
        private static readonly Dictionary<string, string[]> PurchaseExcelHeaderAliases =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["Item Name"] = new[] { "Item Name", "ItemName", "Name" },
                ["Qty"] = new[] { "Qty", "Quantity", "Purchase Qty" },
                ["Purchase price"] = new[] { "Purchase price", "Unit purchase price", "Purchase Price", "Buying Price" },
                ["Purchase tax %"] = new[] { "Purchase tax %", "Purchase Tax %", "Purchase Tax", "Tax %" },
                ["Unit"] = new[] { "Unit", "Unit of purchase", "UOM", "UoM" },
                ["Disc %"] = new[] { "Disc %", "Disc. %", "Discount %", "Discount Percent" },
                ["Is sale"] = new[] { "Is sale", "Is Sale", "Sale" },
                ["Selling price"] = new[] { "Selling price", "Selling Price", "Sale price", "Sale Price", "S.Price" },
                ["Sales tax %"] = new[] { "Sales tax %", "Sales Tax", "Sales Tax %", "Selling Tax", "Selling tax %" },
                ["Online price"] = new[] { "Online price", "Online Price" },
                ["MRP"] = new[] { "MRP" },
                ["Location"] = new[] { "Location" }
            };


        /// <summary>
        /// Builds the account transaction SQL for a purchase or a return. Existing purchase
        /// moredetails are reused so fields set earlier survive, payment identifiers are refreshed,
        /// and one leg is built per payment part. Due payments and unknown methods return only the
        /// delete statement.
        /// </summary>
        public async Task<string> GenerateAcctransactionSql(string inventoryID, bool ret = false)
        {
            string safeInventoryID = PelbeVanDb.MEs(inventoryID ?? string.Empty);
            string sql = "";
            // Deleting first makes a re-save replace the earlier rows instead of adding to them.
            // Returns use a different PelbevanRef, so the two sets are removed independently.
            if (!ret)
                sql = "DELETE FROM `acctransaction` WHERE `Reference` = '" + safeInventoryID +
                      "' AND `Type` ='Purchase' AND `PelbevanRef`='Inventory'; ";
            else
                sql = "DELETE FROM `acctransaction` WHERE `Reference` = '" + safeInventoryID +
                      "' AND `Type` ='Purchase' AND `PelbevanRef`='PurchaseReturn'; ";

            AccTransMoreDetails accMore = new AccTransMoreDetails
            {
                centres = invMore.cost_center,
                PrevInv = invMore.PrevInv,
                PrevMode = invMore.PrevMode
            };
            // The stored JSON is read from the purchase rows. When none is found, the current user
            // is recorded instead.
            string queryResult = await PelbeVanDb.MySQLStringAsync(
                "SELECT `moredetails` FROM `acctransaction` WHERE `Type`='Purchase' " +
                "AND `PelbevanRef`='Inventory' AND  `Reference`= '" + safeInventoryID + "'", "", false);
            if (ZendeRixHelper.IsValidJson(queryResult))
            {
                accMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(queryResult)!;
                accMore.PrevInv = invMore.PrevInv;
                accMore.PrevMode = invMore.PrevMode;
            }
            else
            {
                accMore.user = PelbevanPref._runtime.LoginData.userId;
            }

            accMore.TrxNumber = invMore.PayX.TrxNo;
            accMore.ChequeNumb = invMore.PayX.ChequeNumber;
            if (invMore.PayX.XBank)
            {
                accMore.Mode = invMore.PayX.PaymentMethod ?? string.Empty;
                if (string.Equals(invMore.PayX.PaymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                {
                    accMore.chqremark = invMore.PayX.ChequeRemark ?? string.Empty;
                    accMore.CheqStatus = string.IsNullOrWhiteSpace(invMore.PayX.SelectedChequeStatus)
                        ? ChequeStatus.Issued.ToString()
                        : invMore.PayX.SelectedChequeStatus;
                }
                else
                {
                    accMore.CheqStatus = string.Empty;
                    accMore.chqremark = string.Empty;
                }
            }

            string sMoreDetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings));
            string particular = invMore.BillNo;

            var legs = new List<InvPayLoop>();

            if (ret)
            {
                if (!invMore.XRefund)
                    return sql;

                // Refunds happen only with XRefund, and MaxRefundAmount caps the absolute total.
                // Example: total -500 with a cap of 300 gives 300.
                double refundAmt = invMore.Total;
                if (invMore.MaxRefundAmount > 0)
                    refundAmt = Math.Min(Math.Abs(invMore.Total), invMore.MaxRefundAmount);

                if (refundAmt > 0)
                {
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.BankId,
                        AccountDr = invMore.PayX.Payee,
                        Amount = refundAmt,
                        ccc = "",
                        Particular = particular,
                        PelbevanRef = "PurchaseReturn"
                    });
                }
            }
            else if (invMore.PayX.XCash)
            {
                // With part-due, the leg carries only the cash paid; otherwise it carries the full
                // total.
                if (invMore.PayX.UsePartDue && invMore.PayX.calcDue != 0)
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.PayX.Payee,
                        AccountDr = "0",
                        Amount = invMore.PayX.cash,
                        ccc = "Cash",
                        Particular = particular,
                        PelbevanRef = "Inventory"
                    });
                else
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.PayX.Payee,
                        AccountDr = "0",
                        Amount = invMore.Total,
                        ccc = "Cash",
                        Particular = particular,
                        PelbevanRef = "Inventory"
                    });

                // Cash paid above the total goes to the supplier's wallet. Example: cash 1200 for
                // a total of 1000 adds a leg of 200.
                if (invMore.PayX.toWallet && !string.IsNullOrEmpty(invMore.PayX.Payee))
                {
                    legs.Add(new InvPayLoop
                    {
                        AccountDr = "0",
                        AccountCr = invMore.PayX.Payee,
                        Amount = invMore.PayX.TCash - invMore.Total,
                        ccc = "Cash",
                        Particular = "Balance to wallet",
                        PelbevanRef = "Inventory"
                    });
                }
            }
            else if (invMore.PayX.XDue)
            {
                return sql;
            }
            else if (invMore.PayX.XBank)
            {
                if (invMore.PayX.PaymentMethod == "E-Transfer")
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.PayX.Payee,
                        AccountDr = invMore.PayX.BankId,
                        Amount = invMore.PayX.BankPay,
                        ccc = "E-Transfer",
                        PelbevanRef = "Inventory"
                    });
                else
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.PayX.Payee,
                        AccountDr = invMore.PayX.BankId,
                        Amount = invMore.PayX.BankPay,
                        ccc = "Cheque",
                        PelbevanRef = "Inventory",
                        ChequeDate = invMore.PayX.ChequeDate?.ToString("yyy-MM-dd") ?? ""
                    });
            }
            else if (invMore.PayX.XWallet)
            {
                AddSupplierWalletPaymentLeg(legs, invMore.Total, particular, "Inventory");
            }
            else if (invMore.PayX.XPart)
            {
                if (invMore.PayX.cash != 0)
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.PayX.Payee,
                        AccountDr = "0",
                        Amount = invMore.PayX.cash,
                        ccc = "Cash",
                        Particular = invMore.BillNo,
                        PelbevanRef = "Inventory"
                    });

                foreach (var pay in invMore.PayX.addPay)
                {
                    // addPay entries with id "SW" are not turned into legs; wallet money is booked
                    // from TWallet further down.
                    if (pay.id == "SW")
                        continue;

                    if (pay.ccc == "Bank")
                    {
                        string bankChqDate = pay.chequeDate?.ToString("yyyy-MM-dd") ?? "";
                        string bankChequeAcctMode = string.Equals(pay.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase)
                            ? "Cheque"
                            : "E-Transfer";

                        // A serialize-and-deserialize round trip gives each bank leg its own copy
                        // of the details, so one cheque's status does not carry over to another
                        // leg.
                        var bankAccMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(
                            JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings))
                                ?? new AccTransMoreDetails();
                        bankAccMore.Mode = pay.paymentMethod ?? string.Empty;
                        bankAccMore.ChequeNumb = pay.chequeNumber ?? string.Empty;
                        bankAccMore.TrxNumber = pay.trxNo ?? string.Empty;
                        if (string.Equals(pay.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                        {
                            bankAccMore.chqremark = pay.bankRemarks ?? string.Empty;
                            bankAccMore.CheqStatus = string.IsNullOrWhiteSpace(pay.chequeStatus)
                                ? ChequeStatus.Issued.ToString()
                                : pay.chequeStatus;
                            // Cheque legs record a status history entry with the current user, the
                            // staff name when it is found, and the cheque date or today.
                            bankAccMore.user = PelbevanPref._runtime.LoginData.userId;
                            (bankAccMore.CheqStatusList ??= new List<statusHistory>()).Add(new statusHistory
                            {
                                CheqStatus = bankAccMore.CheqStatus,
                                user = bankAccMore.user,
                                Username = HrmStatic._staffLoginList.staffLogins
                                               .FirstOrDefault(x => x.Id == bankAccMore.user)?.StaffName
                                           ?? bankAccMore.user,
                                changedate = pay.chequeDate ?? DateTime.Today
                            });
                        }
                        var bankLeg = new InvPayLoop
                        {
                            AccountCr = invMore.PayX.Payee,
                            AccountDr = pay.id,
                            Amount = pay.amt,
                            ccc = bankChequeAcctMode,
                            Particular = invMore.BillNo,
                            PelbevanRef = "Inventory",
                            ChequeDate = bankChqDate,
                            MoreDetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(
                                bankAccMore,
                                ZendeRixHelper.JsonSettings))
                        };
                        legs.Add(bankLeg);
                    }
                    else
                        legs.Add(new InvPayLoop
                        {
                            AccountCr = invMore.PayX.Payee,
                            AccountDr = pay.id,
                            Amount = pay.amt,
                            ccc = pay.ccc,
                            Particular = invMore.BillNo,
                            PelbevanRef = "Inventory"
                        });
                }

                if (invMore.PayX.TWallet > 0)
                    AddSupplierWalletPaymentLeg(legs, invMore.PayX.TWallet, particular, "Inventory");
            }
            else
            {
                return sql;
            }

            List<string> sqlBody = new List<string>();
            foreach (InvPayLoop pay in legs)
            {
                // Legs with their own details use them; the rest share the invoice-level details.
                string sMoreDetailsM = string.IsNullOrEmpty(pay.MoreDetails) ? sMoreDetails : pay.MoreDetails;
                sqlBody.Add("( '" + invMore.PDate.ToString("yyyy-MM-dd") + "', '" + safeInventoryID + "', '" +
                            PelbeVanDb.MEs(pay.AccountCr ?? string.Empty) + "', '" + PelbeVanDb.MEs(pay.AccountDr ?? string.Empty) + "', '" +
                            PelbeVanDb.MEs(pay.Particular ?? string.Empty) + "', 'Purchase', '" +
                            pay.Amount + "',  '" + PelbeVanDb.MEs(pay.ccc ?? string.Empty) + "', '" +
                            PelbeVanDb.MEs(pay.PelbevanRef ?? string.Empty) + "', '" + PelbeVanDb.MEs(pay.ChequeDate ?? string.Empty) + "', '" +
                            sMoreDetailsM + "')");
            }

            if (sqlBody.Count == 0)
                return sql;

            sql += " INSERT INTO `acctransaction` ( `date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`,  `ccc`,  `PelbevanRef`, `chqdate`, `moredetails` )  VALUES";
            sql += string.Join(", ", sqlBody) + "; ";
            return sql;
        }


        /// <summary>
        /// Builds the item-master record from a cart line: a copy of the line's item with name,
        /// unit, categories, taxes, prices, supplier, cost, location and sale flag taken from the
        /// purchase. Returns null when the line has no item.
        /// </summary>
        protected ItemsMain? InventoryDataToItems(InventoryData inv)
        {
            if (inv.Item == null)
                return null;

            var item = inv.Item.ShallowCopy(true);



            item.Name = inv.Item.Name;
            string unitOfMain = inv.UnitOfMain?.FromUQC;
            // The unit is the main unit's FromUQC, or NOS.
            item.Quantityin = string.IsNullOrWhiteSpace(unitOfMain) ? "NOS" : unitOfMain;
            item.Category = inv.Item.Category;
            item.main = inv.Item.main;
            item.sub = inv.Item.sub;
            item.VAT = inv.SalesTax;
            item.moredetails.PurchaseTax = inv.PurchaseTax;
            // Only the price form the item stores is written. Tax-inclusive items get the
            // inclusive buying price and others the exclusive one; selling prices follow SPInclTax
            // in the same way.
            if (item.BPInclTax)
                item.BuyingPriceWtax = Math.Round(inv.PurchaseWithTaxPerUnit, 6);
            else
                item.BuyingPrice = inv.PurchaseWithoutTaxPerUnit;

            if (item.SPInclTax)
            {
                item.SellingPriceWtax = Math.Round(inv.SalesWithTaxPerUnit, 6);
                item.SellingPriceWtax1 = Math.Round(ZendeRixHelper.TaxCalc(inv.OPWithoutPerUnit, inv.SalesTax, true), 6);
                item.SellingPriceWtax2 = Math.Round(ZendeRixHelper.TaxCalc(inv.WPWithoutPerUnit, inv.SalesTax, true), 6);
            }
            else
            {
                item.SellingPrice = inv.SalesWithoutTaxPerUnit;
                item.SellingPrice1 = inv.OPWithoutPerUnit;
                item.SellingPrice2 = inv.WPWithoutPerUnit;
            }


            item.Supplier = SupplierX?.Supplier ?? string.Empty;
            item.MRP = inv.MRP;
            item.BuyingPriceCtn = inv.PurchaseWithoutTaxPerUnit;
            item.SellingPriceCtn = inv.SalesWithoutTaxPerUnit;
            item.isSale = inv.InvDataMore.IsSale ? "1" : "0";
            item.cost = inv.Cost;
            item.Location = inv.InvDataMore.Location;
            // The line's location id is added to the item's locations when it is not already
            // listed.
            if (!item.moredetails.LocationIdList.Contains(inv.InvDataMore.LocationId))
                item.moredetails.AddItemLocation(inv.InvDataMore.LocationId);

            // New items take the typed code as their barcode, keep a temporary UID and start
            // without e-commerce links.
            if (inv.IsNewItem)
            {
                item.code = inv.UIDSearch;
                item.IsTempUID = true;
                item.moredetails.ClearEcomDetails();
            }

            return item;
        }


        /// <summary>
        /// Writes item-master changes before the invoice is saved. Rows are flagged for update when
        /// they gain variants or a batch, or their supplier differs. New items are saved, moving
        /// average costs are computed and changed items flagged, and flagged items are updated.
        /// Returns false at the first failed save or update.
        /// </summary>
        private async Task<bool> GenerateItemsSql()
        {
            // All walks every row for its side effects, and each lambda call returns true.
            Data.All(x =>
            {
                SyncItemMasterReminderDaysFromBatch(x);

                if (x.itemVariant.VariantsQty > 0 && !x.Item.moredetails.Variant.HasVariant)
                {
                    if (!x.IsNewItem && !x.IsUpdateItem)
                        x.IsUpdateItem = true;
                    x.Item.moredetails.Variant.HasVariant = true;
                }

                if (!string.IsNullOrEmpty(x.InvDataMore.Batch.BatchNo) && !x.Item.moredetails.HasBatch)
                {
                    if (!x.IsNewItem && !x.IsUpdateItem)
                        x.IsUpdateItem = true;
                    x.Item.moredetails.HasBatch = true;
                }

                if (SupplierX.Supplier != x.Item.Supplier && !x.IsNewItem && !x.IsUpdateItem)
                    x.IsUpdateItem = true;

                return true;
            });

            bool success = true;


            // New items are saved with their temporary UID. An empty or "Failed" result stops the
            // loop.
            foreach (InventoryData? newItem in Data.Where(x => x.IsNewItem).ToList())
            {
                if (newItem.IsNewItem && newItem.Item != null)
                {
                    var item = InventoryDataToItems(newItem);
                    if (item == null)
                    {
                        success = false;
                        break;
                    }

                    await PelbeVanItemHelper.SyncItemToCentralAsync(item);
                    item.IsTempUID = true;
                    newItem.Item = item;
                    string sdb = await item.SaveToDB(false, false);

                    if (string.IsNullOrWhiteSpace(sdb) || string.Equals(sdb, "Failed", StringComparison.OrdinalIgnoreCase))
                    {
                        success = false;
                        break;
                    }
                }
            }

            if (!success) return false;

            // Bill charges: additional, shipment, round-off and TCS add cost, while discount and
            // TDS subtract it. On edit only the change since the Prev values is spread.
            double oldAdditional = invMore.Additional + invMore.Shipment + invMore.Roundoff
                                   - invMore.Discound + (invMore.TCS ? invMore.TCSAmt : 0d)
                                   - (invMore.TDS ? invMore.TDSAmt : 0d);
            double prevAdditional = PrevAdditional + PrevShipment + PrevRoundoff - PrevDiscound
                                    + (PrevTCS ? PrevTCSAmt : 0d) - (PrevTDS ? PrevTDSAmt : 0d);
            double deltaAdditional = IsEdit ? (oldAdditional - prevAdditional) : oldAdditional;


            var stockCheckItems = new List<ItemStockCheckMd>();
            var currentStockLookup = new Dictionary<string, double>();

            var targetItems = Data;
            {

                foreach (var row in targetItems)
                {
                    // Current stock is looked up per row by UniqueID, so two lines of the same
                    // item each get their own entry.
                    var stockParam = new ItemStockCheckMd(row.Item.uidx, true) { uniqueId = row.UniqueID };
                    stockCheckItems.Add(stockParam);
                }

                if (stockCheckItems.Any())
                {
                    stockCheckItems = await PelbeVanItemHelper.GetCurrentStock(stockCheckItems);


                    currentStockLookup = stockCheckItems.ToDictionary(k => k.uniqueId, v => v.Stock);
                }


                double totalItemGross = 0;
                double totalQtyAfterPurchase = 0;
                double totalCurrentStock = 0;
                int totalItemsCount = 0;

                var itemFracMap = new Dictionary<string, (double gross, double qty, double currentStock)>();

                foreach (var item in targetItems)
                {
                    double currentStock = currentStockLookup.TryGetValue(item.UniqueID, out double val) ? val : 0;

                    double itemGross = item.PriceAfterDiscPerUnit * item.TotalQtyWithFree;
                    double prevGross = IsEdit ? (item.PrevPurchaseCost * item.PrevPurchaseQty) : 0d;
                    double itemDeltaGross = IsEdit ? itemGross - prevGross : itemGross;

                    double itemQty = IsEdit ? (item.TotalQtyWithFree - item.PrevPurchaseQty) : item.TotalQtyWithFree;

                    // A negative gross value, quantity or stock counts as 0 in the weights.
                    if (itemDeltaGross < 0) itemDeltaGross = 0;
                    if (itemQty < 0) itemQty = 0;
                    if (currentStock < 0) currentStock = 0;

                    totalItemGross += itemDeltaGross;
                    totalQtyAfterPurchase += itemQty;
                    totalCurrentStock += currentStock;
                    totalItemsCount++;

                    itemFracMap[item.UniqueID] = (itemDeltaGross, itemQty, currentStock);
                }

                foreach (var item in targetItems)
                {
                    double currentCost = item.Item.cost;
                    double currentStock = currentStockLookup.TryGetValue(item.UniqueID, out double val) ? val : 0;

                    double itemQty = IsEdit
                        ? (item.TotalQtyWithFree - item.PrevPurchaseQty)
                        : item.TotalQtyWithFree;

                    double itemOldGross = IsEdit
                        ? (item.PriceAfterDiscPerUnit * item.TotalQtyWithFree) - (item.PrevPurchaseCost * item.PrevPurchaseQty)
                        : (item.PriceAfterDiscPerUnit * item.TotalQtyWithFree);

                    if (!itemFracMap.TryGetValue(item.UniqueID, out var fracData))
                        fracData = (0, 0, 0);

                    double additionalApplied = 0;
                    // Charges are spread by line value, else by added quantity, else by current
                    // stock, else equally.
                    if (Math.Abs(deltaAdditional) > 1e-9)
                    {
                        if (totalItemGross > 0)
                            additionalApplied = deltaAdditional * (fracData.gross / totalItemGross);
                        else if (totalQtyAfterPurchase > 0)
                            additionalApplied = deltaAdditional * (fracData.qty / totalQtyAfterPurchase);
                        else if (totalCurrentStock > 0)
                            additionalApplied = deltaAdditional * (fracData.currentStock / totalCurrentStock);
                        else if (totalItemsCount > 0)
                            additionalApplied = deltaAdditional / totalItemsCount;
                    }

                    double itemNewGross = itemOldGross + additionalApplied;
                    double currentValue = currentCost * currentStock;
                    double newTotalStock = currentStock + itemQty;

                    bool needsCostUpdate = false;
                    double calculatedCost = currentCost;

                    if (Math.Abs(newTotalStock) > 1e-9)
                    {
                        if (newTotalStock > 0)
                        {
                            // Moving average: (current cost × stock + line value with charges) /
                            // new stock. Example: cost 10 and stock 20 give 200; buying 10 units
                            // for 130 gives 330 / 30 = 11.
                            calculatedCost = (currentValue + itemNewGross) / newTotalStock;
                            needsCostUpdate = Math.Abs(calculatedCost - currentCost) > 0.000001;
                        }
                        else
                        {
                            // A negative stock after the purchase sets the cost to 0; a stock of
                            // exactly zero keeps the old cost.
                            calculatedCost = 0;
                            needsCostUpdate = Math.Abs(calculatedCost - currentCost) > 0.000001;
                        }
                    }
                    else
                    {
                        calculatedCost = currentCost;
                        needsCostUpdate = false;
                    }

                    item.Cost = calculatedCost;


                    // A changed cost marks an existing item for update.
                    if (needsCostUpdate && !item.IsNewItem)
                    {
                        item.IsUpdateItem = true;
                    }
                }
            }



            foreach (InventoryData? newItem in Data.Where(x => x.IsUpdateItem).ToList())
            {
                var item = InventoryDataToItems(newItem);
                if (item == null)
                {
                    success = false;
                    break;
                }

                await PelbeVanItemHelper.SyncItemToCentralAsync(item);
                newItem.Item = item;
                bool sdb = await item.UpdateToDB(false, true);
                if (!sdb)
                {
                    success = false;
                    break;
                }
            }




            return success;
        }


        /// <summary>
        /// Sets the item's ReminderDays from the batch's expiry and reminder dates, in the item's
        /// reminder unit. Example: 45 days in MM gives Math.Round(1.5) = 2; WW divides by 7 and yy
        /// by 365. A change marks an existing item for update. Missing dates leave everything as it
        /// is.
        /// </summary>
        private static void SyncItemMasterReminderDaysFromBatch(InventoryData data)
        {
            if (data?.Item?.moredetails?.StockDetails == null || data.InvDataMore?.Batch == null)
                return;

            var exp = data.InvDataMore.Batch.Exp;
            var rem = data.InvDataMore.Batch.ReminderDate;
            if (!exp.HasValue || !rem.HasValue)
                return;

            // A reminder date after the expiry gives negative days, which are clamped to 0.
            int calendarDays = (int)Math.Round((exp.Value.Date - rem.Value.Date).TotalDays);
            if (calendarDays < 0)
                calendarDays = 0;

            string unit = data.Item.moredetails.StockDetails.ReminderUnit;
            int storedValue = unit switch
            {
                "WW" => (int)Math.Round(calendarDays / 7.0),
                "MM" => (int)Math.Round(calendarDays / 30.0),
                "yy" => (int)Math.Round(calendarDays / 365.0),
                _ => calendarDays
            };

            bool changed = false;
            if (data.Item.moredetails.StockDetails.ReminderDays != storedValue)
            {
                data.Item.moredetails.StockDetails.ReminderDays = storedValue;
                changed = true;
            }

            if (changed && !data.IsNewItem && !data.IsUpdateItem)
                data.IsUpdateItem = true;
        }


        /// <summary>
        /// Copies the view model with its own entry row, supplier, invoice details, rows, previous
        /// stock rows and AI view model. Row callbacks point at the copy's OnDataChanged, so edits
        /// in the copy do not redraft the original. SupplierX and invMore are assigned through
        /// their setters, so their change logic runs on the copy.
        /// </summary>
        public InventoryVM ShallowCopy()
        {
            var shallowCopy = (InventoryVM)MemberwiseClone();
            shallowCopy.tempData = tempData.ShallowCopy();
            if (shallowCopy.tempData != null)
            {
                shallowCopy.tempData.DataChangedCallback = shallowCopy.OnDataChanged;
            }
            if (SupplierX != null)
                shallowCopy.SupplierX = SupplierX.ShallowCopy();

            shallowCopy.invMore = invMore.ShallowCopy();

            shallowCopy.Data = new ObservableCollection<InventoryData>();
            foreach (InventoryData item in Data)
            {
                // Use the proper ShallowCopy method for InventoryData
                var itemCopy = item.ShallowCopy();
                // Set the callback for the copied item
                itemCopy.DataChangedCallback = shallowCopy.OnDataChanged;
                shallowCopy.Data.Add(itemCopy);
            }

            shallowCopy.PreviousStockAvailable = new List<StockAvailableModel>();
            foreach (StockAvailableModel item in PreviousStockAvailable)
            {
                shallowCopy.PreviousStockAvailable.Add(item.ShallowCopy());
            }

            shallowCopy.AiVM = new AiInvoiceUploadVM(shallowCopy);
            return shallowCopy;
        }


        /// <summary>
        /// Resets the screen for a new purchase: mode back to Purchase, editing and drafting off,
        /// entry row and previous stock cleared, supplier and search cleared, cart emptied, invoice
        /// details disposed and the Prev charges zeroed. Drafting is off before ClearData, so
        /// emptying the cart here does not delete the draft.
        /// </summary>
        public void Dispose()
        {
            _purchaseMode = PurchaseMode.Purchase;
            IsEdit = false;
            AllowDrafting = false;
            tempData.DisposeWithClearUID();
            PreviousStockAvailable.Clear();
            SearchSupplier = "";
            ClearData();
            SupplierPopup = false;
            AllowSearchSupplier = true;
            SupplierX = null;
            invMore.Dispose();

            PrevAdditional = 0;
            PrevShipment = 0;
            PrevRoundoff = 0;
            PrevDiscound = 0;
            PrevTCS = false;
            PrevTCSAmt = 0;
            PrevTDS = false;
            PrevTDSAmt = 0;
        }


     /// <summary>
     /// Computes each line's weighted average cost and its last-purchase and landed unit costs.
     /// Current stock is fetched per line, the bill discount and other charges are spread over the
     /// lines, and items whose average changed are marked for update.
     /// </summary>
     private async Task ApplyPurchaseWacAndLastPurchaseAsync()
    {
        if (Data == null || Data.Count == 0)
            return;

        int currencyDecimal = ZendeRix.Models.Sealed.PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

        // On edit, only the change in the bill discount goes into the average. The full discount
        // is still used for the per-unit purchase cost below.
        double billDiscountDelta = IsEdit ? invMore.Discound - PrevDiscound : invMore.Discound;
        double currentOtherAdditional =
            invMore.Additional +
            invMore.Shipment +
            invMore.Roundoff +
            (invMore.TCS ? invMore.TCSAmt : 0) -
            (invMore.TDS ? invMore.TDSAmt : 0);

        double previousOtherAdditional =
            PrevAdditional +
            PrevShipment +
            PrevRoundoff +
            (PrevTCS ? PrevTCSAmt : 0) -
            (PrevTDS ? PrevTDSAmt : 0);

        double deltaOther = IsEdit
            ? currentOtherAdditional - previousOtherAdditional
            : currentOtherAdditional;

        var stockChecks = new List<ItemStockCheckMd>();
        var targetItems = Data;

        foreach (var inv in targetItems)
        {
            var stockCheck = new ItemStockCheckMd(inv.Item.uidx, true);
            stockCheck.uniqueId = inv.UniqueID;
            stockChecks.Add(stockCheck);
        }

        Dictionary<string, double> stockByUniqueId = new();

        if (stockChecks.Any())
        {
            stockChecks = await PelbeVanItemHelper.GetCurrentStock(stockChecks);

            stockByUniqueId = stockChecks.ToDictionary(
                k => k.uniqueId,
                v => v.Stock);
        }

        double totalSigned = 0;
        double totalAdd = 0;
        double totalSub = 0;
        int validCount = 0;

        var signedMap = new Dictionary<string, (double signed, double addQty, double subQty)>();

        // These arrays follow the order of targetItems, and lineIdx in the second loop must walk the
        // same order. Filtering or reordering either loop breaks the pairing.
        double[] lineValues = new double[targetItems.Count];
        int lvIdx = 0;

        foreach (var purchase in targetItems)
        {
            double lineValue = purchase.PriceAfterDiscPerUnit * purchase.TotalQtyWithFree;
            double oldLineValue = IsEdit ? purchase.PrevPurchaseCost * purchase.PrevPurchaseQty : 0;

            double signedLineValue = IsEdit
                ? lineValue - oldLineValue
                : lineValue;

            double addQty = IsEdit
                ? purchase.TotalQtyWithFree - purchase.PrevPurchaseQty
                : purchase.TotalQtyWithFree;

            double previousStock = stockByUniqueId.TryGetValue(purchase.UniqueID, out var ps) ? ps : 0;

            // Prevent invalid minus drift if item is partially sold after purchase.
            if (signedLineValue < 0) signedLineValue = 0;
            if (addQty < 0) addQty = 0;
            if (previousStock < 0) previousStock = 0;

            totalSigned += signedLineValue;
            totalAdd += addQty;
            totalSub += previousStock;
            validCount++;

            signedMap[purchase.UniqueID] = (signedLineValue, addQty, previousStock);
            lineValues[lvIdx++] = Math.Max(0, lineValue);
        }

        double[] billDiscSharePerUnit = new double[targetItems.Count];
        double[] billDiscSharePack = new double[targetItems.Count];
        // Two discount splits are made: the change since the last save, for the average, and the
        // whole discount, for the last purchase cost.
        AllocateByLineValue(lineValues, billDiscountDelta, billDiscSharePerUnit);
        AllocateByLineValue(lineValues, invMore.Discound, billDiscSharePack);

        double[] landedDeltaPerUnit = new double[targetItems.Count];
        // Landed costs spread the full current charges, by value, then by quantity, then equally.
        AllocateExtrasByLineValue(
            lineValues,
            targetItems.Select(x => x.TotalQtyWithFree).ToList(),
            currentOtherAdditional,
            landedDeltaPerUnit);

        int lineIdx = 0;
        foreach (var purchase in targetItems)
        {
            double itemCost = purchase.Item?.cost ?? 0;

            double previousStock = stockByUniqueId.TryGetValue(purchase.UniqueID, out var ps2) ? ps2 : 0;

            double purchaseQty = IsEdit
                ? purchase.TotalQtyWithFree - purchase.PrevPurchaseQty
                : purchase.TotalQtyWithFree;

            double signedLineAmt = IsEdit
                ? purchase.PriceAfterDiscPerUnit * purchase.TotalQtyWithFree - purchase.PrevPurchaseCost * purchase.PrevPurchaseQty
                : purchase.PriceAfterDiscPerUnit * purchase.TotalQtyWithFree;

            // The discount share enters the average with a negative sign.
            double billDiscLine = -billDiscSharePerUnit[lineIdx];
            double billDiscPack = billDiscSharePack[lineIdx];

            double weightedOtherAdd =
                signedMap.TryGetValue(purchase.UniqueID, out var mapped)
                    ? mapped.signed
                    : 0;

            double otherAddAllocated = 0;

            if (Math.Abs(deltaOther) > 0.000000001)
            {
                // First distribute by discounted purchase value weight.
                if (totalSigned > 0)
                {
                    otherAddAllocated = deltaOther * (weightedOtherAdd / totalSigned);
                }
                // Otherwise use added qty weight.
                else if (totalAdd > 0)
                {
                    otherAddAllocated = deltaOther * (mapped.addQty / totalAdd);
                }
                // Otherwise use previous stock weight.
                else if (totalSub > 0)
                {
                    otherAddAllocated = deltaOther * (mapped.subQty / totalSub);
                }
                // Otherwise equal weight.
                else if (validCount > 0)
                {
                    otherAddAllocated = deltaOther / validCount;
                }
            }

            double billDiscAlloc = billDiscLine + otherAddAllocated;
            double costValue = itemCost * previousStock;
            double purchaseEffectiveValue = signedLineAmt + billDiscAlloc;

            double combinedValue = costValue + purchaseEffectiveValue;
            double combinedQty = previousStock + purchaseQty;

            double newWac = itemCost;

            // If previous stock was minus and now positive purchasse, use only incoming value.
            if (previousStock < -0.000000001 && purchaseQty > 0.000000001)
            {
                // Example: stock -3 and 10 incoming units worth 150 give 15, without using the old
                // value.
                newWac = purchaseEffectiveValue / purchaseQty;
            }
            else if (combinedQty > 0.000000001)
            {
                // Otherwise the usual average applies. When the combined stock is not positive,
                // the item keeps its old cost.
                newWac = combinedValue / combinedQty;
            }

            if (newWac < 0)
                newWac = 0;

            bool costChanged = Math.Abs(newWac - itemCost) > 0.000001;

            purchase.Cost = newWac;

            // The divisor is LeastQty when it is positive, and the total quantity with free units
            // otherwise.
            double invQty = purchase.LeastQty > 0.000000001 ? purchase.LeastQty : purchase.TotalQtyWithFree;

            double cost = purchase.PriceAfterDiscPerUnit;
            // Example: price after discount 50, 10 units and a bill discount of 20 give 48; a
            // landed share of 30 adds 3, giving 51. Both figures are rounded to the currency
            // decimals and kept at 0 or above.
            if (invQty > 0.000000001)
                cost = purchase.PriceAfterDiscPerUnit - (billDiscPack / invQty);

            cost = Math.Round(cost, currencyDecimal);
            if (cost < 0) cost = 0;
            double landed = cost;
            if (invQty > 0.000000001)
                landed = cost + landedDeltaPerUnit[lineIdx] / invQty;
            landed = Math.Round(Math.Max(0, landed), currencyDecimal);

            purchase.InvDataMore.BillDiscountAlloc = billDiscPack;
            purchase.InvDataMore.LastPurchaseUnitCost = cost;
            purchase.InvDataMore.LandedUnitCost = landed;

            if (purchase.Item != null)
            {
                purchase.Item.LastPurchaseCost = landed;
                purchase.Item.moredetails.LastPurchaseCost = landed;
            }

            if (costChanged && !purchase.IsNewItem)
                purchase.IsUpdateItem = true;

            lineIdx++;
        }
    }


    /// <summary>
    /// Writes LastPurchaseCost straight into the moredetails JSON of items that are neither new nor
    /// updated, because only those are not rewritten by the item save. The cost is the landed cost,
    /// else the last purchase cost, else the price after discount.
    /// </summary>
    private async Task PersistLastPurchaseForUnchangedItemsAsync()
    {
        var unchangedItems = Data.Where(x => !x.IsNewItem && !x.IsUpdateItem).ToList();

        foreach (var item in unchangedItems)
        {
            if (item.Item == null) continue;
            if (string.IsNullOrWhiteSpace(item.Item.uidx)) continue;

            double lastCost = item.InvDataMore?.LandedUnitCost ?? 0;
            if (lastCost == 0) lastCost = item.InvDataMore?.LastPurchaseUnitCost ?? 0;
            if (lastCost == 0) lastCost = item.PriceAfterDiscPerUnit;

            item.Item.LastPurchaseCost = lastCost;
            item.Item.moredetails.LastPurchaseCost = lastCost;

            string uid = PelbeVanDb.MEs(item.Item.uidx);
            // Invariant formatting keeps a dot as the decimal point in the SQL number.
            string costSql = lastCost.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Direct targeted update — no JSON literal re-serialisation that could strip internal quotes
            string sql =
                $"UPDATE `items` SET `moredetails` = JSON_SET(IF(JSON_VALID(`moredetails`), `moredetails`, '{{}}'), '$.LastPurchaseCost', {costSql}) " +
                $"WHERE `UID` = '{uid}';";

            // JSON_SET starts from an empty object when the column does not hold valid JSON.
            await PelbeVanDb.MySQLWorkAsync(sql, PrimaryDatabase: "");
        }
    }


    // ───────────────────────── Foreign currency (purchase invoice) ─────────────────────────
    // The whole document is typed in a foreign currency in one go; we post in home currency
    // using an exchange rate. Money lives in FX internally; the DB stamp + supplier balance are
    // derived at save time.

    // Spells the per-line unit cost / total under "FX MODE" for the item grid.
    private Func<(string Cur, double Rate)> FxHeaderFn =>
        _fxHeaderFn ??= () => (_invMore?.FxCurrency ?? "", _invMore?.FxRate ?? 0d);


    /// <summary>Home currency for this company (loaded in LoadFxCurrenciesAsync).</summary>
    [JsonIgnore]
    public string FxHomeCurrency
    {
        get => _fxHome;
        private set { if (_fxHome != value) { _fxHome = value; OnPropertyChanged(nameof(FxHomeCurrency)); } }
    }


    /// <summary>The currency dropdown only appears when it has more than one make-up
    /// (i.e. there is actually a foreign currency in play) AND this is a purchase.
    /// With only the company's home currency there's nothing to choose, so the control is
    /// hidden. Purchase-return reuses this VM with a completely different layout, so FX is
    /// explicitly off there to keep the currency strip out of that window.</summary>
    [JsonIgnore]
    public bool FxAvailable =>
        _purchaseMode == PurchaseMode.Purchase &&
        (FxCurrencies.Count > 1 || !string.IsNullOrEmpty(invMore?.FxCurrency));


    /// <summary>
    /// FX is active only with a currency and a positive rate. A picked currency with rate 0 is
    /// picked but not active.
    /// </summary>
    [JsonIgnore]
    public bool FxActive => !string.IsNullOrEmpty(invMore?.FxCurrency) && invMore.FxRate > 0;


    /// <summary>A foreign currency has been selected (whether or not its rate is resolved yet).</summary>
    [JsonIgnore]
    public bool FxPicked => !string.IsNullOrEmpty(invMore?.FxCurrency);


    /// <summary>Currency the invoice is typed in (ISO). Home currency when none is picked.</summary>
    [JsonIgnore]
    public string PurchaseCurrency
    {
        // Setting starts SetPurchaseCurrencyAsync without awaiting it; blank values are ignored.
        get => !string.IsNullOrEmpty(invMore?.FxCurrency) ? invMore.FxCurrency : FxHomeCurrency;
        set { if (!string.IsNullOrWhiteSpace(value)) _ = SetPurchaseCurrencyAsync(value); }
    }


    /// <summary>Home-currency value of one foreign unit.</summary>
    [JsonIgnore]
    public double PurchaseFxRate
    {
        // Setting goes through SetPurchaseFxRate, which rejects invalid values.
        get => invMore?.FxRate ?? 0;
        set => SetPurchaseFxRate(value);
    }


    /// <summary>
    /// Example: with USD picked and INR as home currency it reads "1 USD = ? INR".
    /// </summary>
    [JsonIgnore]
    public string FxRateLabel => $"1 {invMore?.FxCurrency} = ? {FxHomeCurrency}";


    /// <summary>Purchase total converted to the foreign currency, for display next to the home total.</summary>
    [JsonIgnore]
    public double FxTotal => FxActive ? Math.Round(invMore.Total / invMore.FxRate, 2) : 0;


    /// <summary>True while a rate is being looked up for the selected currency (or the date
    /// it depends on has changed). Drives the unit-price overlay so the user can't type a
    /// number that the lookup is about to stamp over: a save mid-lookup would capture the
    /// stale rate and convert at it.</summary>
    [JsonIgnore]
    public bool FxRateLoading
    {
        get => _fxRateLoading;
        private set
        {
            if (_fxRateLoading == value) return;
            _fxRateLoading = value;
            OnPropertyChanged(nameof(FxRateLoading));
        }
    }


    /// <summary>The FX-mode unit-price column header.</summary>
    [JsonIgnore]
    public string FxUnitHeader => $"Unit price ({invMore?.FxCurrency})";


    [JsonIgnore]
    public string FxTotalHeader => $"Total ({invMore?.FxCurrency})";


    /// <summary>Refresh the currency-strip bindings.</summary>
    private void NotifyFx()
    {
        // Make sure the picked currency exists in the dropdown list before the view's
        // SelectedItem binding resolves it (the binding retargets when the list fills in).
        if (FxPicked) EnsureFxCurrencyListed(invMore.FxCurrency);
        OnPropertyChanged(nameof(FxUnitHeader));
        OnPropertyChanged(nameof(FxTotalHeader));
        OnPropertyChanged(nameof(FxAvailable));
        OnPropertyChanged(nameof(FxActive));
        OnPropertyChanged(nameof(FxPicked));
        OnPropertyChanged(nameof(PurchaseCurrency));
        OnPropertyChanged(nameof(PurchaseFxRate));
        OnPropertyChanged(nameof(FxRateLabel));
        OnPropertyChanged(nameof(FxTotal));
    }


    private void AttachFx(InventoryData line)
    {
        if (line != null) line.FxHeader = FxHeaderFn;  // the grid's FX-mode columns read it
    }


    /// <summary>Track grid rows as they're added/cleared so each line carries the header delegate.</summary>
    private void HookFxLines(ObservableCollection<InventoryData> lines)
    {
        // The earlier collection is unsubscribed first, so only one collection is tracked.
        if (_fxHookedLines != null) _fxHookedLines.CollectionChanged -= OnFxLinesChanged;
        _fxHookedLines = lines;
        if (lines == null) return;
        foreach (var l in lines) AttachFx(l);
        lines.CollectionChanged += OnFxLinesChanged;
    }


    private void OnFxLinesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only added rows are handled, since removed rows need nothing.
        if (e.NewItems != null)
            foreach (var o in e.NewItems.OfType<InventoryData>()) AttachFx(o);
    }


    private void HookFxInvMore(InvetoryMore more)
    {
        // The same instance is subscribed only once, so each change is handled once; the earlier
        // instance is unsubscribed.
        if (ReferenceEquals(_fxHookedMore, more)) return;
        if (_fxHookedMore != null) _fxHookedMore.PropertyChanged -= OnFxInvMoreChanged;
        _fxHookedMore = more;
        more.PropertyChanged += OnFxInvMoreChanged;
    }


    private void OnFxInvMoreChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // FxTotal is the total divided by the rate, rounded to 2 decimals: 8300 at 83 gives
            // 100. A total change refreshes only FxTotal, while a currency or rate change
            // refreshes the whole strip.
            case nameof(InvetoryMore.Total):    OnPropertyChanged(nameof(FxTotal)); break;
            case nameof(InvetoryMore.FxCurrency):
            case nameof(InvetoryMore.FxRate):   NotifyFx(); break;
        }
    }


    /// <summary>Build the currency picker: the home currency plus whatever was transacted
    /// before, in one merged list (see UsedCurrenciesAsync). No per-supplier or stock
    /// filtering by design. Also fills FxHomeCurrency. Purchase-only:
    /// the purchase-return reuses this VM but has no currency layout, so it never loads FX.</summary>
    public async Task LoadFxCurrenciesAsync()
    {
        try
        {
            string home = await PelbeVanForex.HomeCurrencyAsync();
            // The home currency comes first, then the used currencies. Modes other than Purchase
            // list only the home currency, and errors leave the list as built so far.
            var used = _purchaseMode == PurchaseMode.Purchase
                ? await PelbeVanForex.UsedCurrenciesAsync()
                : new List<string>();
            FxHomeCurrency = home;
            FxCurrencies.Clear();
            FxCurrencies.Add(home);
            foreach (var iso in used) FxCurrencies.Add(iso);
            // Keep an active non-home currency selectable even if it wasn't in the merged list.
            if (!string.IsNullOrEmpty(invMore.FxCurrency) &&
                !FxCurrencies.Contains(invMore.FxCurrency, StringComparer.OrdinalIgnoreCase))
                FxCurrencies.Add(invMore.FxCurrency);
        }
        catch (Exception) { }
        NotifyFx();        // also lifts the currency strip into the layout if it's foreign
    }


    private void EnsureFxCurrencyListed(string iso)
    {
        if (!string.IsNullOrEmpty(iso) &&
            !FxCurrencies.Contains(iso, StringComparer.OrdinalIgnoreCase))
            FxCurrencies.Add(iso);
    }


    /// <summary>Pick the currency the invoice is typed in. USD etc. = foreign: resolve the
    /// exchange rate for the invoice date (stored rate, saving the day's live rate if none)
    /// and re-spell the lines in terms of it. Picking the home currency back (or empty)
    /// clears everything.</summary>
    public async Task SetPurchaseCurrencyAsync(string iso)
    {
        // Example: " usd" becomes "USD", and the home currency or a blank becomes "", meaning
        // none. Picking the current currency again does nothing.
        iso = (iso ?? "").Trim().ToUpperInvariant();
        if (iso.Equals(FxHomeCurrency, StringComparison.OrdinalIgnoreCase)) iso = "";
        if (iso == (invMore.FxCurrency ?? "")) return;

        invMore.FxCurrency = iso;
        // The rate is zeroed before the lookup, so FxActive stays false until a rate arrives.
        invMore.FxRate = 0;

        if (iso == "")                       // back to home: reprice lines, nothing else shows
        {
            ApplyFxToLines(keepForeign: false);
            invMore.PayX?.ClearDocumentCurrency();
            NotifyFx();
            OnDataChanged();
            return;
        }

        NotifyFx();                          // show the currency + rate block immediately
        FxRateLoading = true;                // grid shows a loading state until the rate lands
        double rate;
        try
        {
            rate = await LookupFxRateAsync(iso, invMore.PDate);
        }
        finally
        {
            FxRateLoading = false;
        }
        if (!string.Equals(invMore.FxCurrency, iso, StringComparison.OrdinalIgnoreCase)) return;   // changed during the lookup

        invMore.FxRate = rate;
        ApplyFxToLines(keepForeign: false);
        NotifyFx();
        OnDataChanged();
    }


    /// <summary>User edited the rate: keep foreign, re-derive home costs.</summary>
    public void SetPurchaseFxRate(double rate)
    {
        // NaN, infinity and negative rates are ignored, and the rest is rounded to 6 decimals.
        // Without a picked currency, or with an unchanged rate, nothing happens.
        if (!double.IsFinite(rate) || rate < 0) return;
        rate = Math.Round(rate, 6);
        if (string.IsNullOrEmpty(invMore.FxCurrency) || rate == invMore.FxRate) return;
        invMore.FxRate = rate;
        ApplyFxToLines(keepForeign: true);
        NotifyFx();
        OnDataChanged();
    }


    private static async Task<double> LookupFxRateAsync(string iso, DateTime date)
    {
        try
        {
            var book = await PelbeVanForex.RateBook.LoadAsync();
            // A rate stored for the exact invoice day is used first.
            if (book.LatestOn(iso, date) is ({ } on, var r) && on.Date == date.Date && r > 0) return r;   // already stored

            // No rate stored for the day — try to fetch the day's live rate and save it.
            // If that fails (offline / service down) fall back to the nearest recorded
            // rate, else blank for manual entry.
            try
            {
                var live = await PelbeVanForex.SaveLiveRatesAsync(new[] { iso }, date.Date);
                if (live.TryGetValue(iso, out var lr) && lr > 0) return Math.Round(lr, 6);
            }
            catch (Exception) { }
            if (book.LatestOn(iso, date) is ({ } ond, var rr) && rr > 0) return rr;     // nearest recorded
            if (book.On(iso, date) is { } stored && stored > 0) return stored;          // safety net
        }
        catch (Exception) { }
        // Returns 0 when nothing is found or every source fails, which leaves the rate for manual
        // entry.
        return 0d;
    }


    /// <summary>Re-spell the lines through InvetoryMore (one formula, no drift). keepForeign
    /// re-derives home costs from the held per-unit foreign cost; false re-converts them.</summary>
    private void ApplyFxToLines(bool keepForeign)
    {
        invMore.ReapplyFxCharges(keepForeign);
        AttachFx(tempData);                              // new entry rows start in FX mode too
        tempData?.ReapplyFx(keepForeign);
        foreach (var d in Data) { AttachFx(d); d.ReapplyFx(keepForeign); }
    }


    /// <summary>On supplier pick / new entry, default the currency to the supplier's last
    /// invoice currency + rate (PartyQuoteAsync) unless the user already chose one.</summary>
    private async Task DefaultFxFromSupplierAsync()
    {
        var sup = SupplierX?.SupplierId;
        // Skipped for edits, when a currency is already picked, outside Purchase mode, or without
        // a supplier.
        if (string.IsNullOrEmpty(sup) || IsEdit || FxPicked || _purchaseMode != PurchaseMode.Purchase) return;
        PelbeVanForex.PartyQuote q;
        try { q = await PelbeVanForex.PartyQuoteAsync(sup, invMore.PDate); }
        catch (Exception) { return; }
        if (q == null || SupplierX?.SupplierId != sup || FxPicked) return;   // changed meanwhile / picked meanwhile

        EnsureFxCurrencyListed(q.Currency);
        if (q.Rate > 0)
        {
            // Invoice's own rate: apply directly rather than looking up a live one.
            invMore.FxCurrency = q.Currency;
            invMore.FxRate = Math.Round(q.Rate, 6);
            ApplyFxToLines(keepForeign: false);
            NotifyFx();
            OnDataChanged();
        }
        else
        {
            // A quote without a rate goes through the normal lookup.
            await SetPurchaseCurrencyAsync(q.Currency);
        }
    }


    /// <summary>Keep the payment reference amount in the document currency.</summary>
    private void ApplyFxToPayment()
    {
        var pay = invMore?.PayX;
        if (pay == null) return;
        if (FxActive && _purchaseMode == PurchaseMode.Purchase)
            pay.ApplyDocumentCurrency(invMore.FxCurrency, invMore.FxRate);
        else
            pay.ClearDocumentCurrency();
    }


    /// <summary>Guard shared by save/hold/order flows. A picked currency with no rate would
    /// post a zero-total invoice.</summary>
    private bool FxReadyToSave()
    {
        // Passes unless a currency is picked in Purchase mode without a rate.
        if (_purchaseMode != PurchaseMode.Purchase || !FxPicked || FxActive) return true;
        MessageBox2.GetService().Alert(
            $"Enter the {invMore.FxCurrency} rate (1 {invMore.FxCurrency} = ? {FxHomeCurrency}) before saving, or set the purchase currency back to {FxHomeCurrency}.",
            "Exchange rate missing", Constants.MessageType.Notification);
        return false;
    }


    /// <summary>Stamp the FX identity onto the document and its lines (costs are already home).</summary>
    private void StampFx()
    {
        // Blank the document-wide FX fields off FX mode too, so a home-currency purchase doesn't
        // accidentally inherit a currency/total off a reused InvetoryMore.
        bool fx = FxActive && _purchaseMode == PurchaseMode.Purchase;
        if (!fx)
        {
            invMore.FxCurrency = "";
            invMore.FxRate = 0;
            invMore.FxTotal = 0;
            // Drop leftover foreign display fields off the charges.
            invMore.ReapplyFxCharges(keepForeign: false);
        }
        else invMore.FxTotal = FxTotal;
        // Lines get the currency and rate, or blanks when FX is off.
        foreach (var d in Data) d.StampFx(fx ? invMore.FxCurrency : "", fx ? invMore.FxRate : 0);
    }


    /// <summary>Record the document's exchange rate for the supplier. Runs after the
    /// purchase saved and posted fine — a failure here is swallowed and must never undo that.</summary>
    private async Task KeepFxDocRateAsync(string invNo)
    {
        try
        {
            var sup = SupplierX?.SupplierId ?? "";
            // Nothing is stored without a supplier, an invoice number or Purchase mode, or when
            // the supplier has no quote.
            if (string.IsNullOrEmpty(sup) || string.IsNullOrEmpty(invNo) || _purchaseMode != PurchaseMode.Purchase) return;

            var already = await PelbeVanForex.PartyQuoteAsync(sup, invMore.PDate);
            if (already == null) return;

            // The rate is stored only when the supplier's quote is in the same currency; on edit a
            // mismatch clears it to 0.
            if (FxActive && string.Equals(invMore.FxCurrency, already.Currency, StringComparison.OrdinalIgnoreCase))
            {
                await PelbeVanForex.SetDocRateAsync(sup, invNo, invMore.FxRate);
                return;
            }

            // An edited document that no longer carries a matching rate clears its stored doc-rate.
            if (IsEdit)
                await PelbeVanForex.SetDocRateAsync(sup, invNo, 0);
        }
        catch (Exception) { }
    }


        /// <summary>
        /// Resolves itemName to an item for a row. It tries an exact trimmed, case-insensitive name
        /// in memory, then a database search matched by name, UID or code, then the first search
        /// hit or a master name that contains the text. A hit makes the row an update of that item;
        /// otherwise, or after an error, the row gets a new item shell. A blank name only sets the
        /// search text.
        /// </summary>
        public async Task CreateNewItem(string itemName, InventoryData invRow)
        {
            invRow.NameSearch = itemName;

            if (!string.IsNullOrWhiteSpace(itemName))
            {
                try
                {
                    // 1. Local memory load lookup first (fast)
                    ItemsMain item = ItemsModel._itemList?.ItemList
                        ?.FirstOrDefault(x => x.Name?.Trim().ToLower() == itemName.Trim().ToLower());

                    // 2. If not found in local memory, search database (db logic)
                    if (item == null)
                    {
                        var searchResult = await PelbeVanItemHelper.SearchItemsMain(itemName, ItemsType.goods,
                            hideChild: false, hideVariant: false, hideBatch: false, hideService: false,
                            forPurchaseContext: true);

                        var match = searchResult?.FirstOrDefault(x =>
                            string.Equals(x.Name, itemName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(x.Item?.Name, itemName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(x.UID, itemName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(x.Item?.uidx, itemName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(x.Item?.code, itemName, StringComparison.OrdinalIgnoreCase));

                        if (match?.Item == null)
                        {
                            item = searchResult?.FirstOrDefault(x => x.Item != null)?.Item
                                ?? ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                                    x != null
                                    && !x.IsDisable
                                    && x.Name != null
                                    && x.Name.Contains(itemName, StringComparison.OrdinalIgnoreCase));
                        }
                        else
                        {
                            item = match.Item;
                        }
                    }

                    if (item != null)
                    {
                        invRow.Item = item.ShallowCopy(true);
                        invRow.IsNewItem = false;
                        invRow.IsUpdateItem = true;
                        invRow.IsItemSelected = true;
                        invRow.UIDSearch = item.uidx ?? string.Empty;
                        invRow.NameSearch = item.Name ?? itemName;
                        await invRow.OnItemSelected(InvSet.ShowVariant, true);
                        return;
                    }
                }
                catch
                {
                }
                invRow.Item = new ItemsMain { Name = itemName };
                invRow.IsNewItem = true;
                invRow.IsUpdateItem = false;
                invRow.IsItemSelected = true;
            }
        }

        /// <summary>
        /// Applies to one row the same update flagging used at the start of GenerateItemsSql and
        /// PerfomPurchase, and always returns true.
        /// </summary>
        private bool MarkItemForUpdate(InventoryData x)
        {
            SyncItemMasterReminderDaysFromBatch(x);
            if (x.itemVariant.VariantsQty > 0 && x.Item.moredetails.Variant.HasVariant == false)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }
                x.Item.moredetails.Variant.HasVariant = true;
            }
            if (!string.IsNullOrEmpty(x.InvDataMore.Batch.BatchNo) && x.Item.moredetails.HasBatch == false)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }
                x.Item.moredetails.HasBatch = true;
            }
            if (SupplierX.Supplier != x.Item.Supplier)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }
            }
            return true;
        }


        /// <summary>Select lists for the purchase template: departments, categories, sub categories and brands.</summary>
        private sealed class PurchaseTemplateSelectLists
        {
            public List<string> Depts { get; init; } = new List<string>();
            public Dictionary<string, List<string>> CategoriesByDept { get; init; } =
                new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, List<string>> SubsByDeptCategory { get; init; } =
                new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            public List<string> Brands { get; init; } = new List<string>();

            /// <summary>
            /// Example: SubKey(" Food ", "Snacks") gives "Food|Snacks", the key the sheet rebuilds
            /// from its department and category cells.
            /// </summary>
            public static string SubKey(string? dept, string? category) =>
                (dept?.Trim() ?? string.Empty) + "|" + (category?.Trim() ?? string.Empty);
        }


        /// <summary>
        /// Resolves a row's item from a UID and/or a name. Order: a master item whose uidx or code
        /// equals the UID, then one whose name, uidx or code equals the name, then the search
        /// library, then a master name containing the text. A hit selects the item as an update. A
        /// miss leaves a new item shell, with the UID as its temporary UID when one was given.
        /// </summary>
        private async Task ApplyItemUidTextLookupFromInventoryDataAsync(string? uid, string? itemName, InventoryData invRow)
        {
            uid = uid?.Trim();
            // A blank UID becomes null, so the checks below treat it as absent.
            if (string.IsNullOrWhiteSpace(uid))
                uid = null;
            invRow.NameSearch = itemName;
            if (!string.IsNullOrWhiteSpace(uid))
                invRow.UIDSearch = uid;

            if (string.IsNullOrWhiteSpace(itemName) && string.IsNullOrWhiteSpace(uid))
                return;

            try
            {
                ItemsMain? match = null;
                if (!string.IsNullOrWhiteSpace(uid))
                {
                    match = ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                        x != null && !x.IsDisable &&
                        (string.Equals(x.uidx, uid, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(x.code, uid, StringComparison.OrdinalIgnoreCase)));
                }

                if (match == null)
                {
                    match = ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                        x != null && !x.IsDisable && !string.IsNullOrWhiteSpace(itemName) &&
                        (string.Equals(x.Name, itemName, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(x.uidx, itemName, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(x.code, itemName, StringComparison.OrdinalIgnoreCase)));
                }

                if (match == null)
                {
                    var lib = await PelbeVanItemHelper.SearchItemsMain(
                        !string.IsNullOrWhiteSpace(itemName) ? itemName : (uid ?? string.Empty),
                        ItemsType.goods,
                        true, true, true, true, true, true, false, false);
                    var libHit = lib?.FirstOrDefault(x =>
                        (!string.IsNullOrWhiteSpace(uid) &&
                         (string.Equals(x.UID, uid, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(x.Item?.uidx, uid, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(x.Item?.code, uid, StringComparison.OrdinalIgnoreCase))) ||
                        string.Equals(x.Name, itemName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.Item?.Name, itemName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.UID, itemName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.Item?.uidx, itemName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.Item?.code, itemName, StringComparison.OrdinalIgnoreCase));
                    match = libHit?.Item;

                    if (match == null)
                    {
                        match = ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                            x != null && !x.IsDisable && !string.IsNullOrWhiteSpace(itemName) && x.Name != null &&
                            x.Name.Contains(itemName, StringComparison.OrdinalIgnoreCase));
                    }
                }

                if (match != null)
                {
                    invRow.Item = match.ShallowCopy(true);
                    invRow.IsNewItem = false;
                    invRow.IsUpdateItem = true;
                    invRow.IsItemSelected = true;
                    invRow.UIDSearch = match.uidx ?? string.Empty;
                    invRow.NameSearch = match.Name ?? itemName;
                    await invRow.OnItemSelected(InvSet.ShowVariant, true);
                    return;
                }
            }
            catch
            {
                // Keep a temporary item shell below; do not break Excel parse.
            }

            // Keep temp item only after full master + search-library attempts above.
            invRow.Item = new ItemsMain
            {
                Name = itemName
            };
            if (!string.IsNullOrWhiteSpace(uid))
            {
                invRow.Item.UID = uid;
                invRow.Item.IsTempUID = true;
                invRow.UIDSearch = uid;
            }
            // New items are not flagged for update, which is the same rule that MarkItemForUpdate follows.
            invRow.IsNewItem = true;
            invRow.IsUpdateItem = false;
            invRow.IsItemSelected = true;
        }

 

  /// <summary>
  /// Writes item-master changes for the cart and reports success. Rows are flagged as in
  /// GenerateItemsSql and costs come from ApplyPurchaseWacAndLastPurchaseAsync. New items are saved
  /// and flagged items updated, each sent to central sync with its variant payload, and then
  /// unchanged items get their last purchase cost. Stops at the first failure.
  /// </summary>
  public async Task<bool> PerfomPurchase()
    {
        foreach (InventoryData x in Data)
        {
            SyncItemMasterReminderDaysFromBatch(x);

            if (x.itemVariant.VariantsQty > 0 && !x.Item.moredetails.Variant.HasVariant)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }

                x.Item.moredetails.Variant.HasVariant = true;
            }

            if (!string.IsNullOrEmpty(x.InvDataMore.Batch.BatchNo) && !x.Item.moredetails.HasBatch)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }

                x.Item.moredetails.HasBatch = true;
            }

            if (SupplierX.Supplier != x.Item.Supplier)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }
            }
        }

        bool ok = true;

        // Costs are computed before any item is saved, so both saves and updates carry the new
        // average and the landed cost.
        await ApplyPurchaseWacAndLastPurchaseAsync();

    ObservableCollection<InventoryData> newItems = Data;
        foreach (InventoryData x in newItems.Where(x => x.IsNewItem).ToList())
        {
            if (x.IsNewItem && x.Item != null)
            {
                ItemsMain crtitm = InventoryDataToItems(x);

                if (crtitm == null)
                {
                    ok = false;
                    break;
                }

                var purVariants = x.itemVariant?.Variants;
                if (purVariants != null && purVariants.Any())
                {
                    PelbeVanCentralSyncHelper.EnsureVariantIds(purVariants);
                    crtitm.moredetails.CentralVariants = PelbeVanCentralSyncHelper.BuildVariantPayload(purVariants);
                }

                try
                {
                await PelbeVanItemHelper.SyncItemToCentralAsync(crtitm);
                }
                finally
                {
                    // The variant payload is cleared in finally, so it goes to central sync but is
                    // not part of the item saved next.
                    crtitm.moredetails.CentralVariants = null;
                }

                crtitm.IsTempUID = true;
                x.Item = crtitm;

                string done = await crtitm.SaveToDB();
                if (string.IsNullOrWhiteSpace(done) || string.Equals(done, "Failed", StringComparison.OrdinalIgnoreCase))
                {
                    ok = false;
                    break;
                }
            }
        }

        if (!ok)
        {
            return false;
        }

        newItems = Data;
        foreach (InventoryData x in newItems.Where(x => x.IsUpdateItem).ToList())
        {
            ItemsMain crtitm = InventoryDataToItems(x);

            if (crtitm == null)
            {
                ok = false;
                break;
            }

            var purVariants = x.itemVariant?.Variants;
            if (purVariants != null && purVariants.Any())
            {
                PelbeVanCentralSyncHelper.EnsureVariantIds(purVariants);
                crtitm.moredetails.CentralVariants = PelbeVanCentralSyncHelper.BuildVariantPayload(purVariants);
            }

            try
            {
            await PelbeVanItemHelper.SyncItemToCentralAsync(crtitm);
            }
            finally
            {
                crtitm.moredetails.CentralVariants = null;
            }

            x.Item = crtitm;

            if (!await crtitm.UpdateToDB(false, true))
            {
                ok = false;
                break;
            }
        }

        if (!ok)
        {
            return false;
        }

        await PersistLastPurchaseForUnchangedItemsAsync();

        // With central sync and shared variants both on, unchanged synced items that have variants
        // without a central id are sent again with their variant payload.
        if (PelbevanPref._orgRules?.ShowCentralSync == true && PelbevanPref._orgRules?.CentralSyncShareVariants == true)
        {
            newItems = Data;
            foreach (InventoryData x in newItems.Where(x => !x.IsNewItem && !x.IsUpdateItem).ToList())
            {
                if (x.Item?.moredetails?.AddToCentralSync != true || string.IsNullOrEmpty(x.Item.moredetails.CentralSyncId))
                {
                    continue;
                }

                var purVariants = x.itemVariant?.Variants;
                if (purVariants == null || !purVariants.Any(v => v != null && string.IsNullOrEmpty(v.CentralSyncId)))
                {
                    continue;
                }

                ItemsMain crtitm = InventoryDataToItems(x);
                if (crtitm == null)
                {
                    continue;
                }

                PelbeVanCentralSyncHelper.EnsureVariantIds(purVariants);
                crtitm.moredetails.CentralVariants = PelbeVanCentralSyncHelper.BuildVariantPayload(purVariants);

                try
                {
                await PelbeVanItemHelper.SyncItemToCentralAsync(crtitm);
                }
                finally
                {
                    crtitm.moredetails.CentralVariants = null;
                }
            }
        }

        return ok;
    }


    /// <summary>
    /// Builds the same account transaction SQL as GenerateAcctransactionSql, and also stamps the
    /// payment's currency conversion details into the shared details.
    /// </summary>
    public async Task<string> PurchaseCrTr(bool ret, string inventoryID)
    {
        string refId = PelbeVanDb.MEs(inventoryID ?? string.Empty);
        string q = "";
        if (ret)
        {
            q = $"DELETE FROM `acctransaction` WHERE `Reference` = '{refId}' AND `Type` ='Purchase' AND `PelbevanRef`='PurchaseReturn'; ";
        }
        else
        {
            q = $"DELETE FROM `acctransaction` WHERE `Reference` = '{refId}' AND `Type` ='Purchase' AND `PelbevanRef`='Inventory'; ";
        }


        AccTransMoreDetails accTrxn = new AccTransMoreDetails { centres = invMore.cost_center, PrevInv = invMore.PrevInv, PrevMode = invMore.PrevMode };

        string MSq = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `acctransaction` WHERE `Type`='Purchase' AND `PelbevanRef`='Inventory' AND " +
    $" `Reference`= '{refId}'");

        if (ZendeRixHelper.IsValidJson(MSq))
        {
            accTrxn = JsonConvert.DeserializeObject<AccTransMoreDetails>(MSq);

            // Preserve values set by the purchase form for save-time snapshots.
            accTrxn.PrevInv = invMore.PrevInv;
            accTrxn.PrevMode = invMore.PrevMode;
        }
        else
        {
            accTrxn.user = PelbevanPref._runtime.LoginData.userId;
        }

        // Keep instrument / remarks / bank channel in sync with the purchase form at save time.
        accTrxn.TrxNumber = invMore.PayX.TrxNo;
        accTrxn.ChequeNumb = invMore.PayX.ChequeNumber;
        if (invMore.PayX.XBank)
        {
            accTrxn.Mode = invMore.PayX.PaymentMethod ?? string.Empty;
            if (string.Equals(invMore.PayX.PaymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
            {
                accTrxn.chqremark = invMore.PayX.ChequeRemark ?? string.Empty;
                accTrxn.CheqStatus = string.IsNullOrWhiteSpace(invMore.PayX.SelectedChequeStatus)
                    ? ChequeStatus.Issued.ToString()
                    : invMore.PayX.SelectedChequeStatus;
            }
            else
            {
                accTrxn.CheqStatus = string.Empty;
                accTrxn.chqremark = string.Empty;
            }
        }

        InvPaymentModel? payX = invMore.PayX;
        // A conversion is recorded only when the payment converts at a positive rate other than 1.
        // Otherwise the rate is 1 and the currencies are blank.
        if (payX?.HasCurrencyConvert == true && payX.ConvRate > 0 && Math.Abs(payX.ConvRate - 1) > 1e-12)
        {
            accTrxn.ConvertRate = payX.ConvRate;
            accTrxn.ConvertTo = payX.ConvCurrency;
            accTrxn.ConvertFrom = payX.BaseCurrency;
            // The rounding digits are the length of NumberToBasic as text, minus 1. Example: 100
            // gives 2, and a missing value gives 3 - 1 = 2.
            accTrxn.ConvertRound = (payX.Conv?.Currency?.NumberToBasic.ToString().Length ?? 3) - 1;
            accTrxn.ConvertMarket = payX.ConvMarket;
        }
        else
        {
            accTrxn.ConvertRate = 1;
            accTrxn.ConvertTo = string.Empty;
            accTrxn.ConvertFrom = string.Empty;
            accTrxn.ConvertMarket = 0;
        }

        string accTrxnStr = JsonConvert.SerializeObject(accTrxn, ZendeRixHelper.JsonSettings);
        accTrxnStr = PelbeVanDb.MEs(accTrxnStr);

        string note = invMore.BillNo;

        var ledger = new List<InvPayLoop>();

        if (ret)
        {
            if (!invMore.XRefund)
            {
                return q;
            }

            double refundAmt = invMore.Total;
            if (invMore.MaxRefundAmount > 0)
            {
                refundAmt = Math.Min(Math.Abs(invMore.Total), invMore.MaxRefundAmount);
            }

            if (refundAmt > 0)
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.BankId, AccountDr = invMore.PayX.Payee, Amount = refundAmt,
                    ccc = "", Particular = note, PelbevanRef = "PurchaseReturn"
                });
            }
        }
        else if (invMore.PayX.XCash)
        {
            if (invMore.PayX.UsePartDue && invMore.PayX.calcDue != 0)
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.PayX.Payee, AccountDr = "0", Amount = invMore.PayX.cash,
                    ccc = "Cash", Particular = note, PelbevanRef = "Inventory"
                });
            }
            else
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.PayX.Payee, AccountDr = "0", Amount = invMore.Total,
                    ccc = "Cash", Particular = note, PelbevanRef = "Inventory"
                });
            }

            if (invMore.PayX.toWallet && !string.IsNullOrEmpty(invMore.PayX.Payee))
            {
                ledger.Add(new InvPayLoop
                {
                    AccountDr = "0", AccountCr = invMore.PayX.Payee,
                    Amount = invMore.PayX.TCash - invMore.Total,
                    ccc = "Cash", Particular = "Balance to wallet", PelbevanRef = "Inventory"
                });
            }
        }
        else if (invMore.PayX.XDue)
        {
            return q;
        }
        else if (invMore.PayX.XBank)
        {
            if (invMore.PayX.PaymentMethod == "E-Transfer")
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.PayX.Payee, AccountDr = invMore.PayX.BankId, Amount = invMore.PayX.BankPay,
                    ccc = "E-Transfer", PelbevanRef = "Inventory"
                });
            }
            else
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.PayX.Payee, AccountDr = invMore.PayX.BankId, Amount = invMore.PayX.BankPay,
                    ccc = "Cheque", PelbevanRef = "Inventory", ChequeDate = invMore.PayX.ChequeDate?.ToString("yyy-MM-dd") ?? ""
                });
            }
        }
        else if (invMore.PayX.XWallet)
        {
            AddSupplierWalletPaymentLeg(ledger, invMore.Total, note, "Inventory");
        }
        else if (invMore.PayX.XPart)
        {
            if (invMore.PayX.cash != 0)
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.PayX.Payee, AccountDr = "0", Amount = invMore.PayX.cash, ccc = "Cash",
                    Particular = invMore.BillNo, PelbevanRef = "Inventory"
                });
            }

            foreach (AdditionalPayment add in invMore.PayX.addPay)
            {
                if (add.id != "SW")
                {
                    if (add.ccc == "Bank")
                    {
                        string bankCcc = string.Equals(add.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase)
                            ? "Cheque"
                            : "E-Transfer";

                        string chqdate = add.chequeDate?.ToString("yyyy-MM-dd") ?? "";

                        AccTransMoreDetails bankAccMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(
                            JsonConvert.SerializeObject(accTrxn, ZendeRixHelper.JsonSettings)) ?? new AccTransMoreDetails();
                        bankAccMore.Mode = add.paymentMethod ?? string.Empty;
                        bankAccMore.ChequeNumb = add.chequeNumber ?? string.Empty;
                        bankAccMore.TrxNumber = add.trxNo ?? string.Empty;
                        if (string.Equals(add.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                        {
                            bankAccMore.chqremark = add.bankRemarks ?? string.Empty;
                            bankAccMore.CheqStatus = string.IsNullOrWhiteSpace(add.chequeStatus)
                                ? ChequeStatus.Issued.ToString()
                                : add.chequeStatus;
                            bankAccMore.user = PelbevanPref._runtime.LoginData.userId;
                            bankAccMore.CheqStatusList ??= new();
                            bankAccMore.CheqStatusList.Add(new statusHistory
                            {
                                CheqStatus = bankAccMore.CheqStatus,
                                user = bankAccMore.user,
                                Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == bankAccMore.user)?.StaffName ?? bankAccMore.user,
                                changedate = add.chequeDate ?? DateTime.Today
                            });
                        }

                        string bankMoreStr = PelbeVanDb.MEs(JsonConvert.SerializeObject(bankAccMore, ZendeRixHelper.JsonSettings));
                        ledger.Add(new InvPayLoop
                        {
                            AccountCr = invMore.PayX.Payee, AccountDr = add.id, Amount = add.amt, ccc = bankCcc,
                            Particular = invMore.BillNo, PelbevanRef = "Inventory", ChequeDate = chqdate, MoreDetails = bankMoreStr
                        });
                    }
                    else
                    {
                        ledger.Add(new InvPayLoop
                        {
                            AccountCr = invMore.PayX.Payee, AccountDr = add.id, Amount = add.amt, ccc = add.ccc,
                            Particular = invMore.BillNo, PelbevanRef = "Inventory"
                        });
                    }
                }
            }

            if (invMore.PayX.TWallet > 0)
            {
                AddSupplierWalletPaymentLeg(ledger, invMore.PayX.TWallet, note, "Inventory");
            }
        }
        else
        {
            return q;
        }

        var values = new List<string>();
        foreach (InvPayLoop loop in ledger)
        {
            string more = string.IsNullOrEmpty(loop.MoreDetails) ? accTrxnStr : loop.MoreDetails;
            string particular = PelbeVanDb.MEs(loop.Particular ?? string.Empty);
            values.Add($"( '{invMore.PDate:yyyy-MM-dd}', '{refId}', '{loop.AccountCr}', '{loop.AccountDr}', '{particular}', 'Purchase', '{loop.Amount}',  '{loop.ccc}', '{loop.PelbevanRef}', '{loop.ChequeDate}', '{more}')");
        }

        if (values.Count == 0)
        {
            return q;
        }

        q += " INSERT INTO `acctransaction` ( `date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`,  `ccc`,  `PelbevanRef`, `chqdate`, `moredetails` )  VALUES";
        q += string.Join(", ", values) + "; ";

        return q;
    }

        private bool _isEdit;


        /// <summary>
        /// Reads the runtime currency list's multi-currency settings on each access.
        /// </summary>
        [JsonIgnore]
        public MultipleCurrencyMd _MultiCurrency => PelbevanPref._runtime._CurrencyList.MultiCurrency;


        // Closes this ViewModel's associated window
        [JsonIgnore]
        public Action ActiveWindowClose { get; set; }

        /// <summary>
        /// Serialized with the draft, so a restored draft keeps writing to its own file.
        /// </summary>
        public string CurrentDraftFileName { get; set; }


        public bool ReprintBool { get; set; } = true;

        /// <summary>
        /// Serialized as well. LoadDraftPreviews reads it so that only drafts of the requested mode
        /// are offered.
        /// </summary>
        public PurchaseMode _purchaseMode { get; set; } = PurchaseMode.Purchase;

        /// <summary>
        /// Compared with the new rows in ReloadStockAvailable. ShallowCopy copies it and Dispose
        /// clears it.
        /// </summary>
        public List<StockAvailableModel> PreviousStockAvailable { get; set; } = [];


                private bool _ProgressBar;

        public bool ProgressBar
        {
            get => _ProgressBar;
            set
            {
                if (_ProgressBar == value)
                    return;
                _ProgressBar = value;
                OnPropertyChanged(nameof(ProgressBar));
            }
        }


        private int _progressPer;

        public int ProgressPerc
        {
            get => _progressPer;
            set
            {
                if (_progressPer == value)
                    return;
                _progressPer = value;
                OnPropertyChanged(nameof(ProgressPerc));
            }
        }

        private int _progressStep;

        public int ProgressStep
        {
            get => _progressStep;
            set
            {
                if (_progressStep == value)
                    return;
                _progressStep = value;
                OnPropertyChanged(nameof(ProgressStep));
            }
        }

        
        private InventoryData _tempData;


        /// <summary>
        /// EditData's record of the row: Item1 uidx, Item2 code, Item3 name, Item4 PurchaseAmtUnit,
        /// Item5 PurchaseAmt, Item6 PurchaseTaxIncl, Item7 SaleAmtPerUnit, and in Rest the
        /// PurchaseTax, PurchaseQty, supplier id and supplier name. AddInventory reads it and sets
        /// it to null.
        /// </summary>
        [JsonIgnore]
        private ValueTuple<string, string, string, double, double, bool, double, (double, double, string, string)>? _editSnapshot;


        private ObservableCollection<InventoryData> _Data;

        private AiInvoiceUploadVM? _aiInvoiceUpload;

        /// <summary>
        /// Created on first read. It is a separate instance from AiVM, which the constructors and
        /// ShallowCopy create.
        /// </summary>
        [JsonIgnore]
        public AiInvoiceUploadVM AiInvoiceUpload => _aiInvoiceUpload ??= new AiInvoiceUploadVM(this);


        // Shared Ai Vm object
        public AiInvoiceUploadVM AiVM { get; private set; }


        /// <summary>
        /// Screen copy of the location list, rebuilt by LocationList; Main Stock may be its first
        /// entry.
        /// </summary>
        public ObservableCollection<LocationModel> locations { get; set; } = new ObservableCollection<LocationModel>();

        private bool _scrollToListItem;


        /// <summary>
        /// True while the grid is the working view. The grid row commands do nothing when it is
        /// false.
        /// </summary>
        private bool _gridView;


        /// <summary>
        /// Tab to return to after the AI tab.
        /// </summary>
        private int _returnPurchaseTab;


        private InventoryData _selectedPurchaseRow;


        private int _selectedPurchaseTab;

        private bool _uISaveCard;


        private ObservableCollection<PrintTemplate> _PrintTemp;

        private SupplierModel.Supplier_model _SupplierX;

        private bool _IsSupplierExpanded;

        private bool _supplierPopup;


        /// <summary>
        /// While true, SearchList filters; it is set false around text changes made by code.
        /// </summary>
        private bool _AllowSearchSupplier = true;


        private string _SearchSupplier = "";


        private InvetoryMore _invMore;


        /// <summary>
        /// Save guard. The IsSaving property sets it with notification, while SaveInventory sets
        /// the field directly.
        /// </summary>
        private bool _IsSaving;


        /// <summary>
        /// Starts loading suppliers without awaiting, creates the AI view model, and forwards the
        /// entry row's quantity-focus request to this view model's action, which the view sets
        /// later.
        /// </summary>
        public InventoryVM()
        {
            SupplierModel._SupplierList.LoadSupplier();
            AiVM = new AiInvoiceUploadVM(this);
            tempData.PurchaseQtyFocus = () =>
            {
                PurchaseQtyFocus?.Invoke();
            };
        }


        /// <summary>
        /// With isLocalPurchase, the supplier is preset to a fixed, non-editable Local Purchase
        /// record with id "-5", and the supplier section starts expanded.
        /// </summary>
        public InventoryVM(bool isLocalPurchase)
        {
            SupplierModel._SupplierList.LoadSupplier();
            AiVM = new AiInvoiceUploadVM(this);
            tempData.PurchaseQtyFocus = () =>
            {
                PurchaseQtyFocus?.Invoke();
            };
            if (isLocalPurchase)
            {
                SupplierX = new()
                {
                    SupplierId = "-5",
                    Supplier = "Local Purchase",
                    CanEdit = false
                };
                IsSupplierExpanded = true;
            }
        }


        /// <summary>
        /// Loads variants, settings, print templates and locations, clears the entry row, and
        /// fetches a temporary invoice number when the invoice has no id. Drafting is turned on
        /// here.
        /// </summary>
        public virtual async Task InitializeVM()
        {
            await PelbevanPref._itemsVariants.LoadFromPref();
            FocusBarcodeFocus?.Invoke();
            AllowDrafting = true;
            LoadSettings();
            LoadPrintTemplates();
            await LocationList();
            tempData.Dispose();
            if (string.IsNullOrEmpty(invMore.InvId))
            {
                invMore.InvNo = (await PelbeVanInventoryHelper.GetTempPurchaseNo(_purchaseMode)).Item2;
            }
        }

        /// <summary>
        /// Will run when VM is loaded
        /// </summary>
        public void OnViewLoaded()
        {
            // InitializeVM is started without awaiting, so focus is requested before loading
            // finishes.
            InitializeVM();
            RequestInitialFocus?.Invoke();
        }


        /// <summary>
        /// Runs the draft selection and discards the result; errors go to the debug message.
        /// </summary>
        private static async Task CheckForDrafts()
        {
            try
            {
                var vm = await GetInventoryVMWithDraftSelectionAsync();
                if (vm == null) return;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "Inventory Temp file");
            }
        }


        /// <summary>
        /// Creates a view model for targetMode and, when drafts for that mode exist, lets the user
        /// pick one. Returns null when not logged in, without permission, or when the dialog is
        /// cancelled. Choosing "New", or having no drafts, gives a fresh view model. Excluded names
        /// are matched ignoring case.
        /// </summary>
        public static async Task<InventoryVM?> GetInventoryVMWithDraftSelectionAsync(IEnumerable<string>? excludeDraftFileNames = null,
            PurchaseMode targetMode = PurchaseMode.Purchase)
        {
            if (PelbevanPref._runtime.IsLoggedIn == false) return null;

            if (!PelbevanPref._runtime.Menu.ShowNewInventory)
            {
                MessageBox2.GetService().Alert("You have no permission to access Inventory", "Access denied!", MessageType.Notification);
                return null;
            }

            var _vm = new InventoryVM();
            _vm.AllowDrafting = true;
            _vm._purchaseMode = targetMode;

            var settingsDir = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!Directory.Exists(settingsDir)) Directory.CreateDirectory(settingsDir);

            var excludeSet = (excludeDraftFileNames?.Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n.Trim())
                ?? Enumerable.Empty<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Files named InventoryDraft*.json, including the plain InventoryDraft.json, are
            // sorted by name.
            var draftFiles = Directory.GetFiles(settingsDir, "InventoryDraft*.json")
                .Where(f => Path.GetFileName(f).StartsWith("InventoryDraft", StringComparison.OrdinalIgnoreCase)
                         && Path.GetFileName(f).EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName)
                .Cast<string>()
                .Where(name => name is not null)
                .Where(name => !excludeSet.Contains(name))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (draftFiles.Count > 0)
            {
                var previews = LoadDraftPreviews(settingsDir, draftFiles)
                    .Where(p => p.Mode == targetMode)
                    .ToList();

                // Only show dialog if there are drafts for the target mode
                if (previews.Count > 0)
                {
                    string selected = await PelbeVanInventoryHelper2.GetService().ShowDraftSelectionAsync(previews);

                    if (string.IsNullOrEmpty(selected)) return null;

                    if (!string.Equals(selected, "New", StringComparison.OrdinalIgnoreCase))
                    {
                        _vm.CurrentDraftFileName = selected;
                        _vm.LoadDraftedInventory();
                    }
                }
            }

            return _vm;
        }


        /// <summary>
        /// Loads lightweight preview metadata from draft JSON files
        /// </summary>
        private static List<InventoryDraftPreview> LoadDraftPreviews(string settingsDirectory, List<string> fileNames)
        {
            // Reads the supplier name, item count and mode from each draft without building a view
            // model. A file that fails to parse still gets a preview with its name and time.
            var previews = new List<InventoryDraftPreview>();

            foreach (var fileName in fileNames)
            {
                var filePath = Path.Combine(settingsDirectory, fileName);
                try
                {
                    if (!File.Exists(filePath)) continue;

                    var json = File.ReadAllText(filePath);
                    var root = JObject.Parse(json);

                    var supplierToken = root["SupplierX"]?["Supplier"];
                    var dataArray = root["Data"] as JArray;
                    var modeToken = root["_purchaseMode"];
                    var modeValue = PurchaseMode.Purchase;
                    // The mode may be stored as a number or as an enum name; without a mode token
                    // the preview says Purchase.
                    if (modeToken != null)
                    {
                        if (modeToken.Type == JTokenType.Integer)
                        {
                            modeValue = (PurchaseMode)((JToken)modeToken).Value<int>();
                        }
                        else
                        {
                            if (System.Enum.TryParse<PurchaseMode>(modeToken.ToString(), true, out var parsed))
                            {
                                modeValue = parsed;
                            }
                        }
                    }

                    previews.Add(new InventoryDraftPreview
                    {
                        FileName = fileName,
                        SupplierName = supplierToken?.ToString() ?? "",
                        ItemCount = dataArray?.Count ?? 0,
                        LastModified = ResolveDraftLastModified(filePath, fileName),
                        Mode = modeValue
                    });
                }
                catch
                {
                    // Fallback preview if JSON parse fails
                    previews.Add(new InventoryDraftPreview
                    {
                        FileName = fileName,
                        LastModified = File.Exists(filePath) ? File.GetLastWriteTime(filePath) : DateTime.MinValue
                    });
                }
            }

            return previews;
        }


        /// <summary>
        /// Prefers the file's write time, then the timestamp in its name, then DateTime.MinValue.
        /// </summary>
        private static DateTime ResolveDraftLastModified(string path, string fileName)
        {
            if (File.Exists(path))
            {
                var fileSystem = File.GetLastWriteTime(path);
                if (fileSystem != DateTime.MinValue) return fileSystem;
            }

            if (TryParseDraftTimestampFromFileName(fileName, out var parsed))
            {
                return parsed;
            }

            return DateTime.MinValue;
        }


        /// <summary>
        /// Reads the timestamp from names of the form InventoryDraft_ followed by yyyyMMdd_HHmmss
        /// and .json. The plain InventoryDraft.json returns false.
        /// </summary>
        private static bool TryParseDraftTimestampFromFileName(string fileName, out DateTime localTime)
        {
            localTime = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(fileName)) return false;

            if (!fileName.StartsWith("InventoryDraft_", StringComparison.OrdinalIgnoreCase)
                || !fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var core = fileName.Substring(
                "InventoryDraft_".Length,
                fileName.Length - "InventoryDraft_".Length - ".json".Length);

            return DateTime.TryParseExact(
                core,
                "yyyyMMdd_HHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out localTime);
        }

        /// <summary>
        /// These setters notify even when the value is unchanged.
        /// </summary>
        public bool GridView
        {
            get
            {
                return _gridView;
            }
            set
            {
                _gridView = value;
                OnPropertyChanged(nameof(GridView));
            }
        }


        public int ReturnPurchaseTab
        {
            get
            {
                return _returnPurchaseTab;
            }
            set
            {
                _returnPurchaseTab = value;
                OnPropertyChanged(nameof(ReturnPurchaseTab));
            }
        }

        public bool uISaveCard
        {
            get
            {
                return _uISaveCard;
            }
            set
            {
                _uISaveCard = value;
                OnPropertyChanged(nameof(uISaveCard));
            }
        }

        public bool IsSaving
        {
            get
            {
                return _IsSaving;
            }
            set
            {
                _IsSaving = value;
                OnPropertyChanged(nameof(IsSaving));
            }
        }



        /// <summary>
        /// Stores a copy of the stock row.
        /// </summary>
        public void AddPreviousStockAvailable(StockAvailableModel data)
        {
            PreviousStockAvailable.Add(data.ShallowCopy());
            OnPropertyChanged(nameof(data));
        }



        /// <summary>
        /// Moves the entry row into the cart. With CheckForUpdate, item differences open
        /// ConfirmItemUpdate, which calls back with false. An edited row, or a row equal to an
        /// existing line in uidx, name, prices, taxes, batch, variant sums and free quantity, goes
        /// through AddInventory; other rows become new lines.
        /// </summary>
        public async Task AddData(bool CheckForUpdate = true)
        {
            if (string.IsNullOrWhiteSpace(tempData?.Item.Name))
            {
                MessageBox2.GetService().Alert("Item name cannot be empty!", "Blank name", MessageType.Notification);
                return;
            }

            // Returns straight after ConfirmItemUpdate, because the nested AddData(false) clears
            // the entry row itself.
            if (CheckForUpdate && await CheckAnyUpdation())
            {
                await ConfirmItemUpdate(tempData);
                return;
            }
            else if (tempData.IsPurchaseEdit)
                await AddInventory(this);
            else if (Data.Any(x => x.Item.uidx == tempData.Item.uidx && x.Item.Name == tempData.Item.Name && x.PurchaseAmtUnit == tempData.PurchaseAmtUnit && x.PurchaseTax == tempData.PurchaseTax && x.SaleAmtPerUnit == tempData.SaleAmtPerUnit && x.InvDataMore.Batch.BatchNo == tempData.InvDataMore.Batch.BatchNo &&
                                          x.itemVariant.Variants.Sum(i => i.Qty) == tempData.itemVariant.Variants.Sum(i => i.Qty) && x.itemVariant.Variants.Sum(i => i.Price) == tempData.itemVariant.Variants.Sum(i => i.Price) &&
                                          x.FreeQty == tempData.FreeQty
                                          ))
                await AddInventory(this);
            else
                await AddData(tempData);

            tempData?.Dispose();
            OnDataChanged();
        }


        /// <summary>
        /// Asks whether the changed item details make a new item or update the old one. New: the
        /// row loses its UID and its central and e-commerce links, and a barcode equal to the UID
        /// is cleared so the new item does not reuse it. Update: the row is flagged. Either way
        /// AddData(false) adds it without asking again.
        /// </summary>
        private async Task ConfirmItemUpdate(InventoryData row)
        {
            var changesDialog = BuildChangesDialog(row);
            MessageBoxResult response = await MessageBox2.GetService().ShowMD(
            changesDialog, ZendeRixHelper.SwitchLanguage("ChangesInItem"), MessageBoxButton.OK, MessageBoxImage.None, false, ZendeRixHelper.SwitchLanguage("CreatenewItem"), ZendeRixHelper.SwitchLanguage("UpdateOldItem"), ZendeRixHelper.SwitchLanguage("Close"));

            if (response == MessageBoxResult.Primary)
            {
                tempData.IsNewItem = true;
                tempData.IsUpdateItem = false;
                if (tempData.Item.code == tempData.Item.uidx)
                {
                    tempData.UIDSearch = "";
                    tempData.Item.code = "";
                }
                tempData.Item.UID = null;
                tempData.Item.moredetails.CentralSyncId = "";
                ClearEcomFromItemMoreDetails(tempData);
                ApplyUpdateAllBranchesFromDialog(tempData, changesDialog);
                await AddData(false);
            }
            else if (response == MessageBoxResult.Secondary)
            {
                tempData.IsUpdateItem = true;
                ApplyUpdateAllBranchesFromDialog(tempData, changesDialog);
                await AddData(false);
            }
        }


        public async Task AddInventory(InventoryVM inventoryVM)
        {
            if (tempData.IsPurchaseEdit)
            {
                var item = inventoryVM.Data.FirstOrDefault(x => x.UniqueID == inventoryVM.tempData.UniqueID);
                if (item != null)
                {
                    if (!tempData.IsNewItem)
                    {
                        if (string.IsNullOrEmpty(tempData.Item?.UID) && !string.IsNullOrEmpty(item.Item?.UID))
                        {
                            tempData.Item.UID = item.Item.UID;
                        }
                        else if (string.IsNullOrEmpty(tempData.Item?.UID) && _editSnapshot != null && !string.IsNullOrEmpty(_editSnapshot.Value.Item1))
                        {
                            tempData.Item.UID = _editSnapshot.Value.Item1;
                        }

                        if (string.IsNullOrEmpty(tempData.Item?.code) && !string.IsNullOrEmpty(item.Item?.code))
                        {
                            tempData.Item.code = item.Item.code;
                        }
                        else if (string.IsNullOrEmpty(tempData.Item?.code) && _editSnapshot != null && !string.IsNullOrEmpty(_editSnapshot.Value.Item2))
                        {
                            tempData.Item.code = _editSnapshot.Value.Item2;
                        }
                    }
                    if (tempData.PurchaseAmtUnit == 0 && item.PurchaseAmtUnit != 0)
                    {
                        tempData.PurchaseAmtUnit = item.PurchaseAmtUnit;
                    }
                    else if (tempData.PurchaseAmtUnit == 0 && _editSnapshot != null && _editSnapshot.Value.Item4 != 0)
                    {
                        tempData.PurchaseAmtUnit = _editSnapshot.Value.Item4;
                    }

                    if (tempData.PurchaseAmt == 0 && item.PurchaseAmt != 0)
                    {
                        tempData.PurchaseAmt = item.PurchaseAmt;
                    }
                    else if (tempData.PurchaseAmt == 0 && _editSnapshot != null && _editSnapshot.Value.Item5 != 0)
                    {
                        tempData.PurchaseAmt = _editSnapshot.Value.Item5;
                    }

                    if (_editSnapshot != null)
                    {
                        tempData.PurchaseTaxIncl = _editSnapshot.Value.Item6;
                    }

                    if (tempData.PurchaseQty <= 0 && _editSnapshot != null && _editSnapshot.Value.Rest.Item2 > 0)
                    {
                        tempData.PurchaseQty = _editSnapshot.Value.Rest.Item2;
                    }

                    if (_editSnapshot != null && string.IsNullOrEmpty(tempData.InventoryMore.suppId) && !string.IsNullOrEmpty(_editSnapshot.Value.Rest.Item3))
                    {
                        tempData.InventoryMore.suppId = _editSnapshot.Value.Rest.Item3;
                        tempData.InvDataMore.SupId = _editSnapshot.Value.Rest.Item3;
                        tempData.InvDataMore.Supplier = _editSnapshot.Value.Rest.Item4;
                    }

                    if (tempData.SaleAmtPerUnit == 0 && item.SaleAmtPerUnit != 0)
                    {
                        tempData.SaleAmtPerUnit = item.SaleAmtPerUnit;
                    }
                    else if (tempData.SaleAmtPerUnit == 0 && _editSnapshot != null && _editSnapshot.Value.Item7 != 0)
                    {
                        tempData.SaleAmtPerUnit = _editSnapshot.Value.Item7;
                    }
                    _editSnapshot = null;

                    Data.Remove(item);
                    tempData.AllowPredictPurchaseAmount = true;
                    tempData.AllowCalcs = true;
                    tempData.AllowPredictPurchaseAmount = false;
                    tempData.AllowCalcs = false;
                    Data.Add(tempData.ShallowCopy());
                }

                inventoryVM.OnDataChanged();
            }
            else
            {
                var InventoryChecking = inventoryVM.Data.FirstOrDefault(x =>
                x.Item.uidx == inventoryVM.tempData.Item.uidx
                    && x.Item.Name == inventoryVM.tempData.Item.Name
                    && x.PurchaseAmtUnit == inventoryVM.tempData.PurchaseAmtUnit
                    && x.PurchaseTax == inventoryVM.tempData.PurchaseTax
                    && x.SaleAmtPerUnit == inventoryVM.tempData.SaleAmtPerUnit &&
                    x.itemVariant.Variants.Sum(i => i.Qty) == inventoryVM.tempData.itemVariant.Variants.Sum(i => i.Qty) && x.itemVariant.Variants.Sum(i => i.Price) == inventoryVM.tempData.itemVariant.Variants.Sum(i => i.Price)
                    && x.FreeQty == inventoryVM.tempData.FreeQty);

                if (await MessageBox2.GetService().ShowMD("This item is already added.\nDo you want to proceed and change the quantity?", "Change Quantity", MessageBoxButton.YesNo, MessageBoxImage.None, false, "", "", "") == MessageBoxResult.Yes)
                {
                    if (InventoryChecking != null)
                    {
                        InventoryChecking.AllowPredictPurchaseAmount = true;
                        InventoryChecking.AllowCalcs = true;
                        InventoryChecking.PurchaseQty += tempData.PurchaseQty;
                        InventoryChecking.AllowPredictPurchaseAmount = false;
                        InventoryChecking.AllowCalcs = false;
                    }
                    inventoryVM.OnDataChanged();
                }
                else
                {
                    await AddData(inventoryVM.tempData);
                }
            }
        }


        public async Task AddData(InventoryData data)
        {
            if (InvSet.CartOrderLastToTop)
            {
                Data?.Insert(0, data.ShallowCopy());
            }
            else
                Data?.Add(data.ShallowCopy());

            tempData.AllowCalcs = false;
            tempData.AllowPredictPurchaseAmount = false;
            OnDataChanged();
            FocusListBoxToLastItem?.Invoke();
        }


        public async Task SaveEditedData()
        {
            if (!tempData.ItemSelected || tempData.Item == null || string.IsNullOrEmpty(tempData.Item.uidx))
            {
                if (string.IsNullOrEmpty(tempData.NameSearch))
                {
                    MessageBox2.GetService().Alert("Please select an item to add.", "Item not selected", MessageType.Notification);
                    return;
                }
            }

            await AddData(true);
            tempData.IsPurchaseEdit = false;
            tempData.AllowCalcs = false;
            tempData.AllowPredictPurchaseAmount = false;
        }

        public void RemoveData(InventoryData data)
        {
            Data.Remove(data);
            OnDataChanged();
        }

        public void MoveDataItemToIndex(InventoryData draggedItem, int dropIndex)
        {
            if (Data == null)
                return;

            int oldIndex = Data.IndexOf(draggedItem);
            if (oldIndex < 0)
                return;

            int boundedIndex = Math.Clamp(dropIndex, 0, Data.Count - 1);
            if (oldIndex == boundedIndex)
                return;

            Data.Move(oldIndex, boundedIndex);
            OnDataChanged();
        }

        public void MoveDataItem(InventoryData draggedItem, InventoryData targetItem)
        {
            if (Data == null)
                return;

            int oldIndex = Data.IndexOf(draggedItem);
            if (oldIndex < 0)
                return;

            int newIndex = targetItem != null ? Data.IndexOf(targetItem) : Data.Count - 1;
            if (newIndex < 0) newIndex = Data.Count - 1;

            if (oldIndex == newIndex)
                return;

            Data.Move(oldIndex, newIndex);
            OnDataChanged();
        }
}
}
