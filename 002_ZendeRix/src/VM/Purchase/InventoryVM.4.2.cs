/*
 * Purchase-entry screen logic for the inventory view model: stepping quantities, picking items
 * from search, parsing "barcode*qty" input, adding or saving the current entry row, opening the
 * edit-item, discount, variant, history, payment, location and settings windows, and moving focus
 * between grid rows. Most paths read or replace tempData, the entry row being typed.
 * CheckRowForUpdation swaps tempData for a while so that CheckAnyUpdation can compare any row
 * against the stored item list. The view focuses controls through the Action hooks it subscribes
 * to. Settings are kept as indented JSON in InvSettings.json under the settings base folder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.InvetoryModel.inventoryMoreModel;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.SettingsModel;
using ZendeRix.Constants;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        /// <summary>
        /// Lowers the row quantity by one but keeps it at 1 or more: 2.5 becomes 1.5, while 1
        /// becomes 0 and 0.5 becomes -0.5, and both are then set back to 1.
        /// AllowPredictPurchaseAmount and AllowCalcs are raised only while the quantity changes and
        /// are lowered before OnDataChanged runs.
        /// </summary>
        private void btnQtyMinus_Click(InventoryData sender)
        {
            sender.AllowPredictPurchaseAmount = true;
            sender.AllowCalcs = true;
            if (sender.PurchaseQty > 0)
            {
                sender.PurchaseQty -= 1d;
            }
            if (sender.PurchaseQty <= 0)
            {
                sender.PurchaseQty = 1d;
            }
            sender.AllowPredictPurchaseAmount = false;
            sender.AllowCalcs = false;
            OnDataChanged();
        }

        /// <summary>
        /// Only a search result of type ItemsSearchLibrary starts a selection; any other key
        /// parameter is ignored.
        /// </summary>
        public void KeyDownPurchase(object parameter)
        {
            if (parameter is ItemsSearchLibrary searchResult)
            {
                MouseDoubleClickPurchase(searchResult);
            }
        }

        /// <summary>
        /// Copies the chosen search result into tempData. It then writes the item's name and code
        /// into the two search fields, clearing AllowSearch before each write. Last, it moves focus
        /// to the purchase quantity box. A null result does nothing.
        /// </summary>
        public void MouseDoubleClickPurchase(ItemsSearchLibrary Purchase)
        {
            if (Purchase == null) return;

            tempData.TempSelectedItem = Purchase.Item;

            tempData.AllowSearch = false;
            tempData.NameSearch = tempData.TempSelectedItem.Name;
            tempData.AllowSearch = false;
            tempData.UIDSearch = tempData.TempSelectedItem.code;


            PurchaseQtyFocus?.Invoke();
        }

        /// <summary>
        /// Opens the location window for a new location that allows sales, then rebuilds the local
        /// location list. LastUpdatedTime is cleared before the reload is awaited. Being async
        /// void, the caller cannot await it or observe its exceptions.
        /// </summary>
        public async void OpenLocationWindow(object obj)
        {
            LocationModel location = new();
            location.locationMore.AllowSales = true;
            PelbeVanMainHelper2.GetService().StockTransferLocation(location, LocationWindowType.Location);

            _locationList.LastUpdatedTime = null;
            await LocationList();
        }



        public async Task AddToList(object obj)
        {
            // Commit the Entry PurchaseQty binding before saving, so the last typed digit syncs
            CommitEntryPurchaseQty?.Invoke();
            // The entry is rejected only when both the item name and the typed name search are
            // empty. A typed name alone is enough to go on, so AddData or SaveEditedData get a row
            // with no loaded item.
            if (string.IsNullOrEmpty(tempData.Item.Name) && string.IsNullOrEmpty(tempData.NameSearch))
            {
                MessageBox2.GetService().Alert("Please select an item", "Item not selected",
            MessageType.Notification);
                FocusEntrySearch?.Invoke();
                return;
            }
            // In edit mode the changed row is saved and tempData is disposed afterwards. Otherwise
            // AddData(true) adds a new line. Either way focus goes back to the search box.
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

        public async Task OnCheckUIDNameSearch(object obj)
        {
            // A row passed in from the grid becomes tempData, so the lookup below works on that
            // row instead of the top entry row.
            if (obj is InventoryData inventoryData)
            {
                tempData = inventoryData;
            }

            // Handle qty* syntax: type "barcode*qty" + Enter in one action.
            // Splits on first '*', sets PurchaseQty from suffix, then searches on prefix only.
            if (!string.IsNullOrEmpty(tempData.UIDSearch) && tempData.UIDSearch.Contains("*"))
            {
                // Splitting with a limit of 2 keeps everything after the first '*' as the
                // quantity. "8901*3" gives quantity 3 and search "8901", and "8901*1.5" gives 1.5
                // (invariant culture, dot decimal). "8901*2*3" has quantity text "2*3", which
                // fails to parse, so only the barcode part is kept. Zero, negative or non-numeric
                // suffixes leave PurchaseQty as it was.
                var parts = tempData.UIDSearch.Split(new[] { '*' }, 2);
                var barcodePart = parts[0].Trim();
                var qtyPart = parts.Length > 1 ? parts[1].Trim() : null;

                if (!string.IsNullOrEmpty(qtyPart) &&
                    double.TryParse(qtyPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedQty) &&
                    parsedQty > 0)
                {
                    tempData.PurchaseQty = parsedQty;
                }

                // The star suffix is always dropped from the search text, even when the quantity
                // was not accepted. "*5" sets quantity 5 but leaves an empty search, which then
                // sends focus to the name search.
                tempData.UIDSearch = barcodePart;
            }

            if (!string.IsNullOrEmpty(tempData.UIDSearch))
            {
                // After a barcode match, grid view moves to the next row. Single-scan mode adds
                // the line at once and does not await it, so this method returns before the add
                // finishes. Otherwise focus goes to the quantity box. With no match, OpenEditItem
                // opens the create or edit item window.
                tempData.SearchUID();
                if (tempData.IsItemSelected)
                {

                    if(_gridView)
                    {
                        FocusNextRowCommand.Execute(null);
                    }
                    else if (InvSet.SingleScan)
                    {
                        _ = AddToList(null);
                    }
                    else
                    {
                        PurchaseQtyFocus?.Invoke();
                    }
                }
                else
                {
                    await OpenEditItem();
                }
            }
            else
            {
                ItemNameSearchFocus?.Invoke();
            }
        }
        
        /// <summary>
        /// Blank lines are removed before the card opens. A new invoice whose PayX.ccc is empty
        /// defaults to cash. The supplier search text is restored with AllowSearchSupplier off, so
        /// setting it does not start a search. Totals, the edit-mode wallet amounts and the
        /// supplier balance are all refreshed before the card is opened.
        /// </summary>
        private async Task OpenPaymentCard(object obj)
        {
            RemoveBlankEntries();
            if (!IsEdit && string.IsNullOrEmpty(invMore.PayX.ccc))
            {
                invMore.PayX.XCash = true;
            }
            // Restore stripped search text so the card renders correct supplier number
            if (SupplierX != null && !string.IsNullOrEmpty(SupplierX.Supplier) && string.IsNullOrEmpty(SearchSupplier))
            {
                AllowSearchSupplier = false;
                SearchSupplier = SupplierX.Supplier;
                AllowSearchSupplier = true;
            }
            invMore.OnTotalChanged();
            // Pre-fill payment amounts from invoice total when opening card for an existing bill
            EnsureLoadedWalletCapturedForEdit();
            await RefreshSupplierBalance();
            PelbeVanMainHelper2.GetService().OpenPaymentCard(this);
        }

        /// <summary>
        /// Works on the row passed in, or on tempData when none is given. The item's Quantityin is
        /// set to the resolved base unit before the create or update choice, so whichever window
        /// opens carries that unit.
        /// </summary>
        public async Task OpenEditItem(InventoryData data=null)
        {
            // Preserve base UOM even for quantity metadata rows used by barcode-only flows
            // Keep the currently expected unit in sync so chained Add New Item can carry it forward.
            InventoryData activeSearchData = data ?? tempData;
            activeSearchData.Item.Quantityin = PelbeVanInventoryHelper.ResolveItemBaseUnit(activeSearchData);

            // Recompute each time so Add New Item naming stays aligned with the Grid view rows.
            IEnumerable<string?> visibleRowUids = Data?
                .Select(x => x.Item?.UID ?? x.UIDSearch)
                .Where(u => !string.IsNullOrEmpty(u));

            // An item counts as new when its UID is empty or "0", or when it has a temporary UID
            // and is not in edit mode. For example, UID "0" always goes to AddNewItem.
            // visibleRowUids is a deferred LINQ query, so the grid rows are read only when
            // AddNewItem enumerates it, and it is null when Data is null. An existing item needs
            // the stock EditItem permission; without it, only an alert is shown.
            if (string.IsNullOrEmpty(activeSearchData.Item.UID) || activeSearchData.Item.UID == "0" ||  (!activeSearchData.Item.IsEdit && activeSearchData.Item.IsTempUID))
            {
                await PelbeVanInventoryHelper.AddNewItem(activeSearchData, visibleRowUids);
            }
            else 
            {
                if(PelbevanPref._accessLimit.stock.EditItem)
                {
                    await PelbeVanInventoryHelper.UpdateItemMain(activeSearchData);
                }
                else
                {
                    MessageBox2.GetService().Alert("You don't have permission to edit item.", "Access Denied", MessageType.Notification);
                }
            }
        }

        [JsonIgnore]
        public ICommand BtnAdditionalDisc_Click=>new RelayCommand<InventoryData>(btnAdditionalDisc_Click);

        /// <summary>
        /// The row's PurchaseWithoutTax is copied into the discount model's taxable amount. If the
        /// row has a discount amount but no extra discounts yet, its percent is seeded as the first
        /// extra discount. That way the window opens showing the discount already applied.
        /// RefreshExtraDisc runs before the window opens.
        /// </summary>
        private void btnAdditionalDisc_Click(InventoryData? data)
        {
            if (data == null) return;
            data.InvDataMore.Taxable = data.PurchaseWithoutTax;
            if (!data.InvDataMore.ExtraDisc.Any() && data.DiscountAmt != 0)
            {
                data.InvDataMore.AddExtraDisc(new AdditionalDiscountSingle()
                {
                    Per = data.DiscountPercent
                });
            }
            data.InvDataMore.RefreshExtraDisc();
            PelbeVanInventoryHelper2.GetService().OpenAdditionalDiscount(this, data);
            
        }

        public ICommand OpenVariant => new RelayCommand<InventoryData>(OnOpenVariantClick);

        /// <summary>
        /// Variants are loaded only when the row has none yet, so reopening reuses the loaded list.
        /// CalcVariantQty runs after OpenVariantWindow returns.
        /// </summary>
        private async void OnOpenVariantClick(InventoryData? obj)
        {
            if (obj == null) return;
            if(!obj.itemVariant.Variants.Any())
            {
                await PelbeVanInventoryHelper.LoadVariant(obj);
            }
            PelbeVanInventoryHelper2.GetService().OpenVariantWindow(this, obj);
            obj.CalcVariantQty();
        }

        public ICommand OpenHistory => new RelayCommand<InventoryData>(OnOpenHistoryClick);

        /// <summary>
        /// History needs an item with a non-empty uidx; without one the command does nothing.
        /// </summary>
        private void OnOpenHistoryClick(InventoryData? obj)
        {
             if (obj == null || obj.Item == null || string.IsNullOrEmpty(obj.Item.uidx)) return;

             PelbeVanInventoryHelper2.GetService().OpenPurchaseHistoryWindow(obj.Item.uidx, obj.Item.Name);
        }

        /// <summary>
        /// Each read of these expression-bodied properties builds a new RelayCommand instance.
        /// </summary>
        [JsonIgnore]
        public ICommand BtnShowSideMenu => new RelayCommand(ShowSideMenu);
        [JsonIgnore]
        public ICommand BtnInventorySettings => new RelayCommand(InventorySettings);

        /// <summary>
        /// Consumed by PurchaseView's TabChange / ItemsSourceChanged handlers. When true, a fresh
        /// blank row was just added and focus should land on its barcode cell. When false (navigation
        /// back to a pre-existing tab/grid, or an ItemsSource reload), restore the previously
        /// selected row instead so the user lands on what they were editing.
        /// </summary>
        [JsonIgnore]
        public bool RequestFocusBarcodeForNewRow { get; set; }

        /// <summary>
        /// Cross-VM focus hook: the invoice view (PurchaseView) binds this to FocusBarcode.
        /// Used by MaterialDesignDataGridCell's focus-change detection (for mouse-driven cell focus)
        /// and by FocusNextGridRowBarcode (after a grid-row commit). Mirror of POSBarcodeFocus semantics.
        /// </summary>
        [JsonIgnore]
        public Action FocusBarcodeFocus { get; set; }

        /// <summary>
        /// Tracks the row currently focused by the user. Drives FocusNextGridRowBarcode's index-then-step:
        /// when Enter was pressed on a grid cell whose DataContext is this row, we jump to the next row
        /// and fire FocusBarcodeFocus so the user can keep entering without manually clicking.
        /// Mirror of POSVM.SelectedSalesRow.
        /// </summary>
        [JsonIgnore]
        public InventoryData SelectedPurchaseRow
        {
            get => _selectedPurchaseRow;
            set
            {
                // The property-changed notification is raised only when the selected row really
                // changes.
                if (_selectedPurchaseRow == value) return;
                _selectedPurchaseRow = value;
                OnPropertyChanged(nameof(SelectedPurchaseRow));
            }
        }
        [JsonIgnore]
        public Action FocusEntrySearch { get; set; }
        [JsonIgnore]
        public Action PurchaseQtyFocus { get; set; }
        [JsonIgnore]
        public Action FocusListBoxToLastItem { get; set; }
        // Caret tracking: flushes any pending text the keyboard Entry added after the last binding
        // commit, so moving the caret left keeps the entire string intact. Subscribed by PurchaseView code-behind.
        [JsonIgnore]
        public Action CommitEntryPurchaseQty { get; set; }
        [JsonIgnore]
        public Action ItemNameSearchFocus { get; set; }
        [JsonIgnore]
        public Action UqcCmbFocus { get; set; }
        [JsonIgnore]
        public Action UqcCmb1Focus { get; set; }
        [JsonIgnore]
        public Action FocusAiLineItemSearch { get; set; }
        [JsonIgnore]
        public Action RequestInitialFocus { get; set; }

        /// <summary>
        /// Focuses the barcode cell of the next grid row below the currently focused one.
        /// If already at the last row, creates a new row via AddNewRow and then focuses its barcode.
        /// Only active on the Table tab (SelectedPurchaseTab == 1) — on any other tab, this is a no-op.
        /// Mirror of POSVM.FocusNextGridRowBarcode.
        /// </summary>
        private async Task FocusNextGridRowBarcode(object obj)
        {
            // Validates the current row for item changes before moving. With 3 rows and row 1
            // selected, row 2 is selected and its barcode focused. With row 2 selected, or no row
            // selected (index -1), there is no next row, so AddNewRow creates one.
            if (this.SelectedPurchaseTab != 1) return;

            OnDataChanged();
            if (SelectedPurchaseRow != null)
            {
                await CheckRowForUpdation(SelectedPurchaseRow);
            }

            int currentIndex = SelectedPurchaseRow != null ? Data.IndexOf(SelectedPurchaseRow) : -1;
            InventoryData nextMaterial = null;

            if (currentIndex >= 0 && currentIndex < Data.Count - 1)
            {
                nextMaterial = Data[currentIndex + 1];
            }

            if (nextMaterial == null)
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
            PelbeVanInventoryHelper2.GetService().ShowInventorySettings(this);
        }

        public void ShowSideMenu(object obj)
        {
            PelbeVanInventoryHelper2.GetService().ShowRightSideMenu(this);
        }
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
        private void OnSelectedPurchaseTabChanged()
        {
            OnPropertyChanged(nameof(SelectedPurchaseTab));
            // The button caption is taken from _gridView, not from the new tab value.
            CardGridButtonContent = _gridView ? "Card View" : "Grid View";
        }

        /// <summary>
        /// Total unit profit divided by total pre-tax selling price per unit, times 100. Profits 20
        /// and 30 over sales 100 and 150 give 50 / 250 * 100 = 20. Division is on doubles, so an
        /// empty Data gives 0/0 = NaN and not an exception.
        /// </summary>
        public double GrossProfitPerc => Data.Sum(x => x.unitProfitAmt) / Data.Sum(x => x.SalesWithoutTaxPerUnit) * 100;

        /// <summary>
        /// Same profit total, but over the discounted purchase price per unit scaled by UoMConvert.
        /// A price of 40 at conversion 2 adds 80 to the denominator.
        /// </summary>
        public double NetProfitPerc => Data.Sum(x => x.unitProfitAmt) / Data.Sum(x => x.PriceAfterDiscPerUnit * x.UoMConvert) * 100;

        /// <summary>
        /// Detects what has been edited between the original item (current DB record) and the current data.
        /// Updates tempData.ChangesInItems and returns true if there are 1 or more changes.
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CheckAnyUpdation()
        {
            // Rows that are new, or already flagged for update, report no changes. A
            // ChangesInItems list that is already filled is returned as true without comparing
            // again, so edits made after the first detection are not re-checked here.
            if(tempData.IsNewItem)
            {
                return false;
            }
            if(tempData.IsUpdateItem)
            {
                return false;
            }
            if(tempData.ChangesInItems.Count > 0)
            {
                return true;
            }

            ItemsMain? originalItem = null;

            // The item list is loaded on demand when empty. Only a non-child item with the same
            // UID counts as the original, and with no match nothing is recorded.
            if (!_itemList.ItemList.Any())
            {
                await PelbeVanItemHelper.LoadItems();
            }

            originalItem = _itemList.ItemList.FirstOrDefault(x => !x.moredetails.isChild && x.UID == tempData.Item.UID);

            if (originalItem == null)
            {
                return false;
            }

            // Numeric fields are compared after rounding to the currency's decimal places. With 2
            // places, 10.004 and 10.001 both round to 10.00 and count as equal, while 10.01
            // against 10.00 is recorded.
            var c = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

            if(originalItem.Name != tempData.NameSearch)
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Item Name", oldValue = originalItem.Name, newValue = tempData.NameSearch });
            }
            if(Math.Round(originalItem.BuyingPrice, c) != Math.Round(tempData.PurchaseWithoutTaxPerUnit, c))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Purchase Price", oldValue = Math.Round(originalItem.BuyingPrice, c), newValue = Math.Round(tempData.PurchaseWithoutTaxPerUnit, c) });
            }
            if(Math.Round(originalItem.SellingPrice, c) != Math.Round(tempData.SalesWithoutTaxPerUnit, c))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Selling Price", oldValue = Math.Round(originalItem.SellingPrice, c), newValue = Math.Round(tempData.SalesWithoutTaxPerUnit, c) });
            }
            if(Math.Round(originalItem.SellingPrice1, c) != Math.Round(tempData.OPWithoutPerUnit, c)) 
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Online Price", oldValue = Math.Round(originalItem.SellingPrice1, c), newValue = Math.Round(tempData.OPWithoutPerUnit, c) });
            }
            if(Math.Round(originalItem.SellingPrice2, c) != Math.Round(tempData.WPWithoutPerUnit, c)) 
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Wholesale Price", oldValue = Math.Round(originalItem.SellingPrice2, c), newValue = Math.Round(tempData.WPWithoutPerUnit, c) });
            }
            // The stored purchase tax is the item's own PurchaseTax when PurchaseTaxDiff is set,
            // otherwise its VAT. With VAT 5 and no separate purchase tax, a row tax of 12 is
            // recorded as "5%" to "12%".
            double oldTax = originalItem.moredetails.PurchaseTaxDiff ? originalItem.moredetails.PurchaseTax : originalItem.VAT;
            if (Math.Round(oldTax, c) != Math.Round(tempData.PurchaseTax, c))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Purchase Tax %", oldValue = oldTax.ToString() + "%", newValue = tempData.PurchaseTax.ToString() + "%" });
            }
            if(Math.Round(originalItem.VAT, c) != Math.Round(tempData.SalesTax, c)) 
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Sales Tax %", oldValue = originalItem.VAT.ToString() + "%", newValue = tempData.SalesTax.ToString() + "%" });
            }
            if(Math.Round(originalItem.moredetails.moreDetials.Cess, c) != Math.Round(tempData.cess, c)) 
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Cess %", oldValue = originalItem.moredetails.moreDetials.Cess.ToString() + "%", newValue = tempData.cess.ToString() + "%" });
            }
            if(Math.Round(originalItem.MRP, c) != Math.Round(tempData.MRP, c))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "MRP", oldValue = Math.Round(originalItem.MRP, c), newValue = Math.Round(tempData.MRP, c) });
            }
            if(originalItem.AllowSales != tempData.InvDataMore.IsSale)
            {
                // Boolean changes are recorded as check and cross marks, not true and false.
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Allow Sales", oldValue = originalItem.AllowSales ? "✓" : "✕", newValue = tempData.InvDataMore.IsSale ? "✓" : "✕" });
            }
            if(originalItem.code != tempData.Item.code)
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Barcode", oldValue = originalItem.code, newValue = tempData.Item.code });
            }
            // Text fields treat null and "" as equal through ?? "". Item Name and Barcode above
            // are compared without this, so null against "" is recorded there.
            if((originalItem.Category ?? "") != (tempData.Item.Category ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Category", oldValue = originalItem.Category, newValue = tempData.Item.Category });
            }
            if((originalItem.main ?? "") != (tempData.Item.main ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Subcategory", oldValue = originalItem.main, newValue = tempData.Item.main });
            }
            if((originalItem.Quantityin ?? "") != (tempData.MainUoMString ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Unit", oldValue = originalItem.Quantityin, newValue = tempData.MainUoMString });
            }
            if((originalItem.Description ?? "") != (tempData.Item.Description ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Description", oldValue = originalItem.Description, newValue = tempData.Item.Description });
            }
            if((originalItem.Supplier ?? "") != (tempData.InvDataMore.Supplier ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Supplier", oldValue = originalItem.Supplier, newValue = tempData.InvDataMore.Supplier });
            }
            if((originalItem.NameAli ?? "") != (tempData.Item.NameAli ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "HSN", oldValue = originalItem.NameAli, newValue = tempData.Item.NameAli });
            }
            if((originalItem.Brand ?? "") != (tempData.Item.Brand ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Brand", oldValue = originalItem.Brand, newValue = tempData.Item.Brand });
            }
            if((originalItem.size ?? "") != (tempData.Item.size ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Size", oldValue = originalItem.size, newValue = tempData.Item.size });
            }
            if((originalItem.company ?? "") != (tempData.Item.company ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Company", oldValue = originalItem.company, newValue = tempData.Item.company });
            }
            if((originalItem.moredetails.StockDetails.nick ?? "") != (tempData.Item.moredetails.StockDetails.nick ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Nickname", oldValue = originalItem.moredetails.StockDetails.nick, newValue = tempData.Item.moredetails.StockDetails.nick });
            }
            if(originalItem.moredetails.PurchaseTaxDiff != tempData.Item.moredetails.PurchaseTaxDiff)
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Purchase Tax Different", oldValue = originalItem.moredetails.PurchaseTaxDiff ? "✓" : "✕", newValue = tempData.Item.moredetails.PurchaseTaxDiff ? "✓" : "✕" });
            }
            // Only the number of unit conversions is compared, so a changed conversion factor with
            // the same count is not recorded.
            if(originalItem.moredetails.UoM.Count != tempData.Item.moredetails.UoM.Count)
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "UoM Conversions", oldValue = originalItem.moredetails.UoM.Count.ToString() + " conversion(s)", newValue = tempData.Item.moredetails.UoM.Count.ToString() + " conversion(s)" });
            }
            if((originalItem.moredetails.img?.Fname ?? "") != (tempData.Item.moredetails.img?.Fname ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Image", oldValue = originalItem.moredetails.img?.Fname ?? "", newValue = tempData.Item.moredetails.img?.Fname ?? "" });
            }
            if((originalItem.moredetails.StockDetails.DimenUnit ?? "") != (tempData.Item.moredetails.StockDetails.DimenUnit ?? ""))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Dimension Unit", oldValue = originalItem.moredetails.StockDetails.DimenUnit, newValue = tempData.Item.moredetails.StockDetails.DimenUnit });
            }
            // Dimensions are rounded with the currency's decimal places for the comparison, but
            // the recorded old and new values are unrounded.
            if(Math.Round(originalItem.moredetails.StockDetails.Length, c) != Math.Round(tempData.Item.moredetails.StockDetails.Length, c))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Length", oldValue = originalItem.moredetails.StockDetails.Length, newValue = tempData.Item.moredetails.StockDetails.Length });
            }
            if(Math.Round(originalItem.moredetails.StockDetails.Width, c) != Math.Round(tempData.Item.moredetails.StockDetails.Width, c))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Width", oldValue = originalItem.moredetails.StockDetails.Width, newValue = tempData.Item.moredetails.StockDetails.Width });
            }
            if(Math.Round(originalItem.moredetails.StockDetails.Height, c) != Math.Round(tempData.Item.moredetails.StockDetails.Height, c))
            {
                tempData.ChangesInItems.Add(new ChangesInModel { propertyName = "Height", oldValue = originalItem.moredetails.StockDetails.Height, newValue = tempData.Item.moredetails.StockDetails.Height });
            }
            return tempData.ChangesInItems.Count > 0;
        }

        /// <summary>
        /// Checks if any changes have been made on the item compared to its original item stored in database
        /// If changes are detected on the item, sets <c>IsUpdateItem</c> property to true.
        /// </summary>
        /// <param name="row">The data whose changes needs to be detected.</param>
        public async Task CheckRowForUpdation(InventoryData row)
        {
            // Skips null rows, new items, rows already flagged and rows still loading.
            // CheckAnyUpdation reads only tempData, so the row is swapped in for the check. The
            // finally block puts the entry row back even if the check throws. The row's
            // ChangesInItems is filled as a side effect.
            if (row is null || row.IsNewItem || row.IsUpdateItem || row.IsItemLoading)
                return;

            InventoryData originalTempData = tempData;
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
        /// Totals are summed over Data each time they are read. TotalDiscount also adds the
        /// invoice-level discount from invMore on top of the line discounts.
        /// </summary>
        public double TotalPurchasePrice => Data.Sum(x => x.PurchaseAmt);
        public double TotalSellingPrice => Data.Sum(x => x.SaleAmtPerUnit);
        public double TotalTax => Data.Sum(x => x.PurchaseTaxAmt);
        public double TotalCess => Data.Sum(x => x.cessAmt);
        public double TotalTaxable => Data.Sum(x => x.PriceAfterDiscWitoutTax);
        public double TotalTaxableWTax => Data.Sum(x => x.PriceAfterDisc);
        public double TotalPurchaseQty => Data.Sum(x => x.PurchaseQty);
        public double TotalDiscount => Data.Sum(x => x.DiscountAmt) + invMore.Discound;
        public double TotalMRP => Data.Sum(x => x.MRP);

        //2020-0825:Added for hiding save card part when sales card is opening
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
        /// Returns the settings field that LoadSettings can replace, which is why LoadSettings
        /// raises a change for InvSet.
        /// </summary>
        public InventorySettings InvSet => _inventorySetting;

        public async Task LocationList()
        {
            // "Main Stock" with an empty Id is always placed first. It is followed by copies of
            // the active locations that are not centrally synced and are shown locally. When
            // locations is null, nothing is added, but the location source is still refreshed.
            locations?.Clear();
            locations?.Add(new LocationModel() { Id = "", Location = "Main Stock" });
            await _locationList.LocationList();
            foreach (var location in _locationList.ActiveLocations.Where(x=>!x.locationMore.CentralSync && x.ShowInLocal).ToList())
            {
                locations?.Add(location.ShallowCopy());
            }
            OnPropertyChanged(nameof(locations));
        }

        public ObservableCollection<PrintTemplate> PrintTemp
        {
            // The collection is created on first read, so callers never get null from the getter.
            get => _PrintTemp ?? (_PrintTemp = new ObservableCollection<PrintTemplate>());
            set => _PrintTemp = value;
        }

        /// <summary>
        /// Templates are appended to PrintTemp without clearing it first. A default is chosen only
        /// when BarcodeJson is exactly "", so null keeps its value. The global barcode setting wins
        /// when non-blank; otherwise the first template's file name is used.
        /// </summary>
        public void LoadPrintTemplates()
        {
            PrintBarcodeList l = new PrintBarcodeList();
            l.LoadBarcodeFiles();
            if (l.Barcode.Count > 0)
            {
                foreach (var x in l.Barcode)
                {
                    this.PrintTemp?.Add(x);
                }
            }
            OnPropertyChanged(nameof(PrintTemp));
            if (this.PrintTemp.Any() && invMore.BarcodeJson == "")
            {
                if (!string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.barcode))
                {
                    invMore.BarcodeJson = SettingsModel._PelbevanSet.barcode;
                    return;
                }
                invMore.BarcodeJson = this.PrintTemp.First().fileName;
            }
        }

        public void LoadSettings()
        {
            // The settings folder is created if absent. A missing InvSettings.json keeps the
            // current settings and returns before any change notice. Invalid JSON also keeps them,
            // but InvSet is still announced. JSON that deserializes to null gives fresh defaults.
            string sAppDataFolder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!Directory.Exists(sAppDataFolder))
            {
                Directory.CreateDirectory(sAppDataFolder);
            }
            if (!File.Exists(Path.Combine(sAppDataFolder, "InvSettings.json")))
            {
                return;
            }
            string s = File.ReadAllText(Path.Combine(sAppDataFolder, "InvSettings.json"));
            if (ZendeRixHelper.IsValidJson(s))
            {
                _inventorySetting = JsonConvert.DeserializeObject<InventorySettings>(s) ?? new InventorySettings();
            }
            OnPropertyChanged(nameof(InvSet));
        }
        public void SaveSettings()
        {
            string sAppDataFolder = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!Directory.Exists(sAppDataFolder))
            {
                Directory.CreateDirectory(sAppDataFolder);
            }
            // Writes the whole settings object as indented JSON, replacing the file. The purchase,
            // wholesale and sale tax-inclusive flags are then copied onto tempData, so the entry
            // row follows the new settings before the settings view is closed.
            string s = JsonConvert.SerializeObject(_inventorySetting, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(Path.Combine(sAppDataFolder, "InvSettings.json"), s);
            OnPropertyChanged(nameof(InvSet));

            tempData.PurchaseTaxIncl = InvSet.PurchaseIncl;
            tempData.OWTaxInclPerUnit = InvSet.Wholesalepricewtax;
            tempData.SalesTaxInclPerUnit = InvSet.SaleIncl;

            OnPropertyChanged(nameof(tempData));
            CloseSettings?.Invoke();
        }

        public void CloseSupplierPopup()
        {
            SupplierPopup = false;
        }
        
        public void OpenSupplierPopup()
        {
            // The popup stays closed while the supplier search text counts as committed.
            if (IsSearchTextCommittedSupplier())
                return;
            SupplierPopup = true;
        }
    }
}
