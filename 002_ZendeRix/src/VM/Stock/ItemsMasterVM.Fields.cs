#nullable disable
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.ClearTax;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.SupplierModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// The backing fields and view hooks of the item master's properties.
    /// </summary>
    public partial class ItemsMasterVM
    {
        private ItemsMain _itemMain = new ItemsMain();
        private string _itemName = "";
        private string _itemChildName = "";
        private string _itemTranslateLang = "";
        private string _quantityin = "";
        private string _barcodeQty = "1";
        private string _hsnSearch = "";
        private string _DesignName = "";
        private string _RawjsonTxt = "";
        private string _RawjsonTxt1 = "";
        private string _selectedSaleLocationId = "";
        private bool _RawjsonTxtVis;
        private bool _RawjsonTxt1Vis;
        private bool _allowSales;
        private bool _autoTranslate;
        private bool _hsnSearchPopupOpen;
        private bool _isBulkChangeItem;
        private bool _isBulkEdit;
        private bool _isNewBulkEntryRow;
        private bool _isNewlyAddedItem;
        private bool _isRowDetailsExpanded;
        private bool _itemSearchpopup;
        private bool _openAddVariants;
        private bool _printbarVis;
        private double _Stock;
        private double _Instock;
        private double _Outstock;
        private double _mrp;
        private double _cessPercent;
        private double _purchaseTax;
        private double _salesTax;
        private ServiceCategory _SCatTemp;
        private CodeAdv _codeAdvSingle;
        private HsnModel.Hit _selectedHsn;
        private ZendeRix.Constants.ItemsType _selectedItemType;
        private DepartmentModelSingle _selectedDept;
        private CategorySingleModel _selectedMain;
        private SubCategorySingleModel _selectedSub;
        private PrintTemplate _selectedbarcode;
        private PProduction.ProductionModel _prd;
        private MultiPrice _tempMultiPrice;
        private List<StockAvailableModel> _tempStockAvailable;
        private Supplier_model _bulkSupplierX;

        /// <summary>A child (alteration) to open for editing once the item has loaded.</summary>
        private CodeAdv _childToEditOnLoad;

        // Guards: a barcode load or a save already running, a cascade being applied, category
        // selections being restored without writing back to the item.
        private bool _isBarcodeLoading;
        private bool _isSaving;
        private bool _suppressBulkCascade;
        private bool _suppressCategorySelectionSync;
        private bool _translateFailureNotified;
        private bool _variantsLoadedFromDb;
        private bool suppressChangeTracking;

        // Name translation, HSN lookup and purchase-tax follow-up start only once the item is loaded.
        private bool canTranslate;
        public bool canHsnSearch;
        private bool canChangePurchaseTax;

        /// <summary>Which sections of the form the item type shows.</summary>
        public bool UI_Stock { get; set; } = true;
        public bool UI_Child { get; set; } = true;
        public bool UI_Material { get; set; } = true;
        public bool UI_BPrice { get; set; } = true;
        public bool UI_Dimension { get; set; } = true;

        /// <summary>The item's more details (the view model edits the loaded item's own).</summary>
        public more_details moredetails => ItemTemp?.moredetails;

        // Set by the view: close it, move the focus, reset the child quantity box.
        public Action CloseFn { get; set; }
        public Action CustomerGroupFocus { get; set; }
        public Action GPriceFocus { get; set; }
        public Action PreprodItemTxtFocus { get; set; }
        public Action txtAddonTitleFocus { get; set; }
        public Action childQtySelectedIndex { get; set; }

        /// <summary>Re-reads the location list and raises the active-location change.</summary>
        public async Task LoadActiveLocation()
        {
            await ItemsModel._locationList.LocationList();
            ReloadLocationList();
        }

        /// <summary>The item's live stock per location, with its totals in, out and in hand.</summary>
        private async Task LoadStock(string uid)
        {
            TempStockAvailable = await PelbeVanItemHelper.GetLiveStockAvailableForItem(uid) ?? new List<StockAvailableModel>();
            Instock = TempStockAvailable.Sum(x => x.Stock_in);
            Outstock = TempStockAvailable.Sum(x => x.Stock_out);
            Stock = TempStockAvailable.Sum(x => x.StockActual);
        }

        /// <summary>Opens a child of the item for editing, as the edit button does.</summary>
        private void BeginEditChild(CodeAdv child) => EditChildClick(child);

        /// <summary>The known supplier of that name, or null.</summary>
        private static Supplier_model ResolveBulkSupplier(string supplier)
            => SupplierModel._SupplierList.Supplier.FirstOrDefault(x => string.Equals(x.Supplier, supplier, StringComparison.OrdinalIgnoreCase));
    }
}
