using System;
using System.Collections.Generic;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.POS;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using static ZendeRix.Models.SettingsModel;
using ZendeRix.Models.RDLC;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using WooCommerceNET.WooCommerce.v3;
using static ZendeRix.Models.InvetoryModel;
using System.Windows.Input;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        /// <summary>
        /// Delegates marked JsonIgnore are set by the view and are left out when this view model is
        /// serialized.
        /// </summary>
        [JsonIgnore]
        public Action FocusBarcodeFocus { get; set; }

        [JsonIgnore]
        public bool RequestFocusBarcodeForNewRow { get; set; }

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

        [JsonIgnore]
        public Action FocusEntrySearch { get; set; }

        [JsonIgnore]
        public Action PurchaseQtyFocus { get; set; }

        [JsonIgnore]
        public Action FocusListBoxToLastItem { get; set; }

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
        /// Moving on from a grid row first flags that row if it differs from its stored item. Then
        /// the next row is selected, or a new row is added when the current row is the last one or
        /// none is selected.
        /// </summary>
        private async Task FocusNextGridRowBarcode(object obj)
        {
            if (SelectedPurchaseTab != 1) // Grid view
                return;

            OnDataChanged();
            if (SelectedPurchaseRow != null)
            {
                await CheckRowForUpdation(SelectedPurchaseRow);
            }

            // With no selection the index is -1, so nextRow stays null and a new row is added.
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
            CardGridButtonContent = _gridView ? "Card View" : "Grid View";
        }

        /// <summary>
        /// This is a ratio of sums, not an average of per-line percentages. Total profit 20 over
        /// total sales 100 gives 20. An empty Data gives 0/0, which is NaN.
        /// </summary>
        public double GrossProfitPerc => Data.Sum(x => x.unitProfitAmt) / Data.Sum(x => x.SalesWithoutTaxPerUnit) * 100;
        /// <summary>
        /// The base is the discounted purchase price times the UoM conversion. Profit 15 on 10
        /// units of 10 each gives 15 / 100 * 100 = 15.
        /// </summary>
        public double NetProfitPerc => Data.Sum(x => x.unitProfitAmt) / Data.Sum(x => x.PriceAfterDiscPerUnit * x.UoMConvert) * 100;

        /// <summary>
        /// Compares the line in tempData against the stored item and records each differing field
        /// in ChangesInItems. It returns false for new lines, for lines already flagged for update,
        /// and when no stored item matches.
        /// </summary>
        private async Task<bool> CheckAnyUpdation()
        {
            if (tempData.IsNewItem)
                return false;
            if (tempData.IsUpdateItem)
                return false;

            // Existing entries are returned as-is and nothing is re-compared, so repeated checks
            // never add the same change twice.
            if (tempData.ChangesInItems.Count > 0)
                return true;
            ItemsMain? z = null;

            // The item cache may not be loaded yet, so it is filled before the lookup rather than
            // treating every line as unknown.
            if (!ItemsModel._itemList.ItemList.Any())
            {
                await PelbeVanItemHelper.LoadItems();
            }
            // Only non-child items are matched by UID. A line with no stored match reports no
            // changes.
            z = ItemsModel._itemList.ItemList.FirstOrDefault(x => !x.moredetails.isChild && x.UID == tempData.Item.UID);


            if (z == null)
            {
                return false;
            }

            // Prices, tax percentages and dimensions are all compared after rounding to the
            // currency's decimal places. With 2 decimals, 10.004 and 10.001 both become 10.00 and
            // count as unchanged.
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
            // The stored purchase tax is the separate purchase rate only when PurchaseTaxDiff is
            // set. Otherwise it is the item's VAT.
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
            // For these text fields, null and empty count as equal, so a null stored value against
            // an empty entry is not a change.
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

            // Only the number of UoM conversions is compared. Edited factors with the same count
            // do not show up here.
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

            // The dimensions are compared rounded but recorded unrounded in the change list.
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
        /// CheckAnyUpdation works only on tempData, so the row is swapped in for the check. The
        /// finally block restores the line being edited even if the check throws.
        /// </summary>
        public async Task CheckRowForUpdation(InventoryData row)
        {
            // Rows still loading are skipped, because comparing half-filled values would flag
            // false changes.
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
        #region Summary

        public double TotalPurchasePrice => Data.Sum(x => x.PurchaseAmt);
        public double TotalSellingPrice => Data.Sum(x => x.SaleAmtPerUnit);

        public double TotalTax => Data.Sum(x => x.PurchaseTaxAmt);
        public double TotalCess => Data.Sum(x => x.cessAmt);


        public double TotalTaxable => Data.Sum(x => x.PriceAfterDiscWitoutTax);
        public double TotalTaxableWTax => Data.Sum(x => x.PriceAfterDisc);

        public double TotalPurchaseQty => Data.Sum(x => x.PurchaseQty);
        /// <summary>
        /// The invoice-level discount is added on top of the sum of the line discounts.
        /// </summary>
        public double TotalDiscount => Data.Sum(x => x.DiscountAmt) + invMore.Discound;
        public double TotalMRP => Data.Sum(x => x.MRP);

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

        #endregion

        public InventorySettings InvSet => InvetoryModel._inventorySetting;

        /// <summary>
        /// This only runs when the branch forces an item location. Lines that already carry a
        /// location id are left alone.
        /// </summary>
        public static void ApplyBranchStockLocation(IEnumerable<InventoryData> lines)
        {
            if (!PelbeVanBranchScope.ForcesItemLocation)
                return;

            string locId = PelbeVanBranchScope.ItemLocationId;
            // When the forced id is not in the location list, the name is empty and each line
            // keeps its current location name.
            string locName = ItemsModel._locationList.locations
                .FirstOrDefault(x => x.Id == locId)?.Location ?? "";

            foreach (var d in lines)
            {
                // The id is normalized first, so lines whose location id normalizes to empty also
                // get the forced location.
                if (string.IsNullOrEmpty(PelbeVanItemHelper.NormalizeStockLocationId(d.InvDataMore.LocationId)))
                {
                    d.InvDataMore.LocationId = locId;
                    if (locName.Length > 0)
                        d.InvDataMore.Location = locName;
                }
            }
        }

        public async Task LocationList()
        {
            // The list is cleared and rebuilt on every call, so the order is always the optional
            // Main Stock entry first, then the local locations.
            locations?.Clear();
            await ItemsModel._locationList.LocationList();

            if (ItemsModel.LocationListModel.ShowsMainStock)
            {
                // Main Stock uses an empty Id, which is the same empty id that
                // ApplyBranchStockLocation treats as unassigned.
                locations?.Add(new LocationModel { Id = "", Location = "Main Stock" });
            }

            // Centrally synced locations and those hidden locally are left out of this list.
            foreach (var item in ItemsModel._locationList.ActiveLocations
                .Where(x => !x.locationMore.CentralSync && x.ShowInLocal)
                .ToList())
            {
                locations?.Add(item.ShallowCopy());
            }

            OnPropertyChanged(nameof(locations));
        }

        public ObservableCollection<PrintTemplate> PrintTemp
        {
            // The collection is created on first read, so callers never get null from the getter.
            get => _PrintTemp ?? (_PrintTemp = new ObservableCollection<PrintTemplate>());
            set => _PrintTemp = value;
        }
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
            // A template is chosen only when none is set yet. The global barcode setting wins, and
            // the first loaded template is the fallback.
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

        public void LoadSettings()
        {
            var basePath = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }
            // A missing settings file leaves the current settings in place. The folder is still
            // created so a later save can write into it.
            if (!File.Exists(Path.Combine(basePath, "InvSettings.json")))
            {
                return;
            }

            var jsonBill = File.ReadAllText(Path.Combine(basePath, "InvSettings.json"));
            // Invalid JSON is ignored and the current settings are kept. A JSON null is replaced
            // with default settings.
            if (cs.ZendeRixHelper.IsValidJson(jsonBill))
            {
                InvetoryModel._inventorySetting = JsonConvert.DeserializeObject<InventorySettings>(jsonBill) ?? new InventorySettings();
            }
            OnPropertyChanged(nameof(InvSet));
        }

        private static void WriteSettingsFile()
        {
            var basePath = PelbeVanSettingsHelper2.GetService().SettingsBaseFolder();
            if (!Directory.Exists(basePath))
                Directory.CreateDirectory(basePath);

            var json = JsonConvert.SerializeObject(InvetoryModel._inventorySetting, Formatting.Indented);
            // The whole file is overwritten on every save.
            File.WriteAllText(Path.Combine(basePath, "InvSettings.json"), json);
        }

        [JsonIgnore]
        public ICommand ToggleSalesSectionCommand => new RelayCommand(_ =>
        {
            InvSet.SalesEntryCollapsed = !InvSet.SalesEntryCollapsed;
            // Write errors are swallowed so the collapse toggle still takes effect in memory.
            try { WriteSettingsFile(); } catch { }
        });

        /// <summary>
        /// The file is written first. If that throws, the inclusive-tax flags are not copied to the
        /// current line and the settings view stays open.
        /// </summary>
        public void SaveSettings()
        {
            WriteSettingsFile();
            OnPropertyChanged(nameof(InvSet));
            // The current entry line takes the new tax-inclusive defaults immediately, not just
            // lines added later.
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
        public void OpenSupplierPopup()
        {
            // The popup is not reopened while the search text still names the supplier that is
            // already chosen, for example right after a selection.
            if (IsSearchTextCommittedSupplier())
            {
                return;
            }
            SupplierPopup = true;
        }
        /// <summary>
        /// This is true only when a supplier with an id is selected and the trimmed search text
        /// matches its name or shop name, ignoring case. " abc traders " matches "ABC Traders".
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
        public string? SearchSupplier
        {
            get => _SearchSupplier;
            set
            {
                if (_SearchSupplier == value)
                    return;
                _SearchSupplier = value;

                OnPropertyChanged(nameof(SearchSupplier));
                // The supplier search runs again on every change to the text.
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
    }

}
