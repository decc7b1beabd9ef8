/*
 * Keeps an item editor's department, main and sub category selections in line with the item being
 * edited, and builds the lookup lists for its fields from the loaded items. It also saves the item
 * and pushes it online, and edits the item's group prices and child codes. The category helpers
 * read ItemTemp's stored names against the lists in _itemCategory and write the selected records
 * both to the private fields and to TempCategories, so the two stay in step. SaveItems needs
 * ItemTemp, moredetails and TempCategories filled first; it copies detail sections from
 * moredetails into ItemTemp before storing and syncing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SettingsModel;
using ZendeRix.Models.SupplierModel;
using ZendeRix.VM.Accounting;
using ZendeRix.VM.Accounts;
namespace ZendeRix.VM.Stock;
public partial class ItemsMasterVM : INotifyPropertyChanged
{
    /// <summary>
    /// Keeps ItemTemp.sub only when the department, main and sub triple exists in SubCategoryList,
    /// matched ignoring case. Otherwise it blanks the sub name and both stored selections, so a sub
    /// left over from another main is not saved. For example, with main changed from A to B while
    /// sub stays S, and no (dept, B, S) record, the sub is cleared.
    /// </summary>
    private void ClearMismatchedSubForCurrentMain()
    {
        if (ItemTemp == null)
        {
            return;
        }

        string dept = ItemTemp.Category ?? string.Empty;
        string main = ItemTemp.main ?? string.Empty;
        string sub = ItemTemp.sub ?? string.Empty;
        // An empty name or a null SubCategoryList makes the record unknown, so the sub is cleared.
        bool recordKnown = !string.IsNullOrEmpty(dept)
            && !string.IsNullOrEmpty(main)
            && !string.IsNullOrEmpty(sub)
            && _itemCategory.SubCategoryList?.Any(
                x => string.Equals(x.Category, dept, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Main, main, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Sub, sub, StringComparison.OrdinalIgnoreCase)) == true;

        if (recordKnown)
        {
            return;
        }

        ItemTemp.sub = string.Empty;
        _selectedSub = null;
        TempCategories.SelectedSub = null;
        OnPropertyChanged(nameof(SelectedSub));
        OnPropertyChanged(nameof(SelectedSubName));
    }

    /// <summary>
    /// Applies a new category name only when it is a real change, and returns whether apply ran. A
    /// blank value is refused while current is non-empty and still exists. Instead the three name
    /// properties are re-raised so bound controls show the kept name again.
    /// </summary>
    private bool TrySetCategoryName(string value, string current, bool currentStillExists, Action<string> apply)
    {
        value ??= string.Empty;

        if (string.IsNullOrWhiteSpace(value) && !string.IsNullOrEmpty(current) && currentStillExists)
        {
            OnPropertyChanged(nameof(SelectedDeptName));
            OnPropertyChanged(nameof(SelectedMainName));
            OnPropertyChanged(nameof(SelectedSubName));
            return false;
        }

        // Names that differ only in case count as unchanged, so "Food" to "FOOD" returns false and
        // apply is not called.
        if (string.Equals(current, value, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        apply(value);
        return true;
    }

    /// <summary>
    /// Looks up the department record named by ItemTemp.Category, ignoring case, and returns true
    /// when one is found. Selection and notifications change only when the found record is a
    /// different instance, which avoids redundant change events.
    /// </summary>
    private bool TryKeepExistingDept()
    {
        if (string.IsNullOrEmpty(ItemTemp?.Category))
        {
            return false;
        }

        DepartmentModelSingle? dept = _itemCategory.DepartmentList
            ?.FirstOrDefault(x => string.Equals(x.Category, ItemTemp.Category, StringComparison.OrdinalIgnoreCase));
        if (dept == null)
        {
            return false;
        }

        if (_selectedDept != dept)
        {
            _selectedDept = dept;
            TempCategories.SelectedDept = dept;
            OnPropertyChanged(nameof(SelectedDept));
            OnPropertyChanged(nameof(SelectedDeptName));
        }
        return true;
    }

    /// <summary>
    /// Finds the main category by both department and main name, so the same main name under
    /// another department does not match. It returns false when ItemTemp.main is empty or no record
    /// matches, and leaves the current selection untouched.
    /// </summary>
    private bool TryKeepExistingMain()
    {
        if (string.IsNullOrEmpty(ItemTemp?.main))
        {
            return false;
        }

        CategorySingleModel? main = _itemCategory.CategoryList
            ?.FirstOrDefault(x => string.Equals(x.Category, ItemTemp.Category, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Main, ItemTemp.main, StringComparison.OrdinalIgnoreCase));
        if (main == null)
        {
            return false;
        }

        if (_selectedMain != main)
        {
            _selectedMain = main;
            TempCategories.SelectedMain = main;
            OnPropertyChanged(nameof(SelectedMain));
            OnPropertyChanged(nameof(SelectedMainName));
        }
        return true;
    }

    /// <summary>
    /// Requires all three names to match a sub record, ignoring case, before it selects it. Callers
    /// get false and the selection is unchanged when the sub is empty or not listed for the current
    /// department and main.
    /// </summary>
    private bool TryKeepExistingSub()
    {
        if (string.IsNullOrEmpty(ItemTemp?.sub))
        {
            return false;
        }

        SubCategorySingleModel? sub = _itemCategory.SubCategoryList
            ?.FirstOrDefault(x => string.Equals(x.Category, ItemTemp.Category, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Main, ItemTemp.main, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Sub, ItemTemp.sub, StringComparison.OrdinalIgnoreCase));
        if (sub == null)
        {
            return false;
        }

        if (_selectedSub != sub)
        {
            _selectedSub = sub;
            TempCategories.SelectedSub = sub;
            OnPropertyChanged(nameof(SelectedSub));
            OnPropertyChanged(nameof(SelectedSubName));
        }
        return true;
    }
    public IEnumerable<Supplier_model> SuppliersList
    {
        get
        {
            // Only suppliers flagged IsActive are offered.
            return _SupplierList.Supplier.Where(x => x.IsActive);
        }
    }
    public List<string> CompanyList
    {
        get
        {
            // Distinct uses default string equality, so company names that differ only in case
            // stay as separate entries.
            return _itemList.ItemList.Where(x => !(string.IsNullOrEmpty(x.company))).Select(x => x.company).Distinct().ToList();
        }
    }

    public List<string> BrandList
    {
        get
        {
            var templist = _itemList.ItemList.Where(x => !(string.IsNullOrEmpty(x.Brand))).Select(x => x.Brand).Distinct().ToList();
            // The empty string at index 0 gives the brand picker a blank choice ahead of the
            // distinct existing brands.
            templist.Insert(0, "");
            return templist;
        }
    }

    public List<string> PatternList
    {
        get
        {
            // Pattern, colour, part and article lists read through moredetails.StockDetails of
            // every loaded item and keep each non-empty value once.
            var templist = _itemList.ItemList.Where(x => !(string.IsNullOrEmpty(x.moredetails.StockDetails.Pattern))).Select(x => x.moredetails.StockDetails.Pattern).Distinct().ToList();
            return templist;
        }
    }

    public List<string> ColorList
    {
        get
        {
            var templist = _itemList.ItemList.Where(x => !(string.IsNullOrEmpty(x.moredetails.StockDetails.Colour))).Select(x => x.moredetails.StockDetails.Colour).Distinct().ToList();
            return templist;
        }
    }

    public List<string> SizeList
    {
        get
        {
            var templist = _itemList.ItemList.Where(x => !(string.IsNullOrEmpty(x.size))).Select(x => x.size).Distinct().ToList();
            return templist;
        }
    }

    public List<string> PartNoList
    {
        get
        {
            var templist = _itemList.ItemList.Where(x => !(string.IsNullOrEmpty(x.moredetails.StockDetails.Part))).Select(x => x.moredetails.StockDetails.Part).Distinct().ToList();
            return templist;
        }
    }

    public List<string> ArticleNoList
    {
        get
        {
            var templist = _itemList.ItemList.Where(x => !(string.IsNullOrEmpty(x.moredetails.StockDetails.ArticleNo))).Select(x => x.moredetails.StockDetails.ArticleNo).Distinct().ToList();
            return templist;
        }
    }

    /// <summary>
    /// Fills the child's price as quantity times the parent's selling price. For example, qty 3
    /// with SellingPrice 50 gives 150. Nothing changes when qty is 0, so a price typed in by hand
    /// is kept.
    /// </summary>
    public void PredictChildSelling()
    {
        if (ItemTemp == null)
            return;
        if (codeAdvSingle == null)
            return;
        if (codeAdvSingle.qty == 0)
            return;
        this.codeAdvSingle.price = this.codeAdvSingle.qty * this.ItemTemp.SellingPrice;

    }

    /// <summary>
    /// Same rule as the selling price, using MRP. For example, qty 2 with MRP 120 sets mrp to 240.
    /// </summary>
    public void PredictChildMRP()
    {
        if (ItemTemp == null)
            return;
        if (codeAdvSingle == null)
            return;
        if (codeAdvSingle.qty == 0)
            return;
        this.codeAdvSingle.mrp = this.codeAdvSingle.qty * this.ItemTemp.MRP;

    }
    /// <summary>
    /// Validates, checks prices and tax, copies detail sections into ItemTemp, stores it, then
    /// syncs units, pack conversions, prices and the item online. It returns true only after the
    /// success message, and false on any refusal.
    /// </summary>
    public async Task<bool> SaveItems()
    {
        string validateError = ValidationHelper.ValidateObject(this.ItemTemp);
        if (validateError != "")
        {
            var secondResalt = MessageBox2.GetService().Confirm2(validateError, ZendeRixHelper.SwitchLanguage("Error") + " ");
            // Validation errors are only a warning: just the Cancel button stops the save, and any
            // other choice continues.
            if (secondResalt.Button == MessageBoxResult2.Cancel)
            {
                return false;
            }
        }
        // Category edits are committed before the null check on ItemTemp, so they persist even
        // when the save later stops.
        TempCategories.SaveCategoryChanges();
        bool bol = false;
        int hsn = 0;

        if (ItemTemp != null)
        {
            // MRP is compared against the selling price only when the item does not sell at MRP.
            // For example, MRP 100 with SellingPrice 110 is refused.
            if (!ItemTemp.SellInMRP)
            {
                if (ItemTemp.MRP < ItemTemp.SellingPrice)
                {
                    MessageBox2.GetService().ShowI("Selling Price Is More than MRP.", "Product Saving Error.", 2);
                    return false;
                }
            }
            // A non-numeric HSN leaves hsn at 0 and bol false. That HSN still searches the tax
            // ranges with 0 but never triggers the "not found" stop.
            bol = int.TryParse(ItemTemp.HSN, out hsn);
            // The first GST slab whose inclusive HsnMin..HsnMax range holds the HSN is used. For
            // example, HSN 8471 in the range 8400–8499 at rate 18 fills TaxRate with 18 when
            // TaxRate is still 0.
            var findGstTaxRate = _itemCategory.GstTax.Where(x => x.HsnMin <= hsn && x.HsnMax >= hsn).FirstOrDefault();
            if (findGstTaxRate == null && bol)
            {
                MessageBox2.GetService().Alert("AutoFill Tax rate Didn't Found Given HSN. So please input Sales/Purchase Tax rate", "", MessageType.Notification);
                return false;
            }
            if (findGstTaxRate != null && ItemTemp.TaxRate == 0)
                ItemTemp.TaxRate = (double)findGstTaxRate.Rate;
            if (moredetails.WholeSellingPrice == 0)
                moredetails.WholeSellingPrice = 0;
            if (moredetails.SalesRate == 0)
                moredetails.SalesRate = 0;
            if (moredetails.BarCodeDetails.PrintPrice == 0)
                moredetails.BarCodeDetails.PrintPrice = 0;
            if (ItemTemp.PurchasePrice == 0)
                ItemTemp.PurchasePrice = 0;

            // The barcode, product and stock sections edited through the view model's moredetails
            // are put onto ItemTemp before it is stored.
            ItemTemp.moredetails.BarCodeDetails = this.moredetails.BarCodeDetails;
            ItemTemp.moredetails.ProductDetails = this.moredetails.ProductDetails;
            ItemTemp.moredetails.StockDetails = this.moredetails.StockDetails;

            // MetaRobots is cleared unless it contains "index"; "noindex" passes as well, since it
            // contains that text.
            if (!ItemTemp.moredetails.WebDetails.MetaRobots.Contains("noindex") && !ItemTemp.moredetails.WebDetails.MetaRobots.Contains("index"))
            {
                ItemTemp.moredetails.WebDetails.MetaRobots = "";
            }
            ItemTemp.moredetails.WebDetails.MetaDescription = ItemTemp.moredetails.WebDetails.MetaDescription.Trim();
            CalculateReminderDateFromDays();
            // The copy-count check runs after the fields above were already changed on ItemTemp,
            // so a refused save keeps those changes in the editor.
            if (ItemTemp.moredetails.ListOfPrintingTemplates.Any(x => x.NumberOfPrint <= 0))
            {
                MessageBox2.GetService().ShowI("Number Of Copies Can't Be Empty", "int", 2);
                return false;
            }
            // The stored entry is ItemTemp.ShallowCopy() rather than ItemTemp itself; the syncs
            // below then send the packing unit and each composite line's unit.
            _itemList.AddEditItems(ItemTemp.ShallowCopy());
            await FireBase_API.SendUnit(ItemTemp.packingSale);
            await PackConversionVM.SendPackConversion(ItemTemp.packingSale);

            if (moredetails != null)
                if (moredetails.composte != null)
                    foreach (var item in moredetails.composte)
                    {
                        await PackConversionVM.SendPackConversion(item.Unit);
                    }
            SendPricesOnline();
            // The full item is pushed to Firebase only when the SyncOnlineItemChanges setting is
            // on. Composite items are sent whenever the list has any entries.
            if (_setting.SyncOnlineItemChanges)
                await FireBase_API.ItemsToFirebaseAsync(ItemTemp);
            if (moredetails != null)
                if (moredetails.composte != null)
                    if (moredetails.composte.Count > 0)
                        await FireBase_API.AddComposteItemAsync(ItemTemp, moredetails.composte.ToList());
            MessageBox2.GetService().ShowI("Item Added/Edited Successfully", "Item Edit", 2);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reads ReminderDays and ReminderUnit from the item's stock details and returns early when the
    /// details are missing or days is zero or less.
    /// </summary>
    private void CalculateReminderDateFromDays()
    {
        if (ItemTemp?.moredetails?.StockDetails == null) return;

        var days = ItemTemp.moredetails.StockDetails.ReminderDays;
        var unit = ItemTemp.moredetails.StockDetails.ReminderUnit;

        if (days <= 0) return;

        var baseDate = DateTime.Now;

        // Unit codes are matched case-sensitively: "dd" days, "WW" weeks (days × 7), "MM" months
        // and "yy" years. Any other code is handled like days.
        switch (unit)
        {
            case "dd":
                baseDate.AddDays(days);
                break;
            case "WW":
                baseDate.AddDays(days * 7);
                break;
            case "MM":
                baseDate.AddMonths(days);
                break;
            case "yy":
                baseDate.AddYears(days);
                break;
            default:
                baseDate.AddDays(days);
                break;
        }



        if (ItemTemp.moredetails.StockDetails != null)
        {
            ItemTemp.moredetails.StockDetails.ReminderDays = days;
            ItemTemp.moredetails.StockDetails.ReminderUnit = unit;
        }
    }




    [JsonIgnore]
    public IEnumerable<PriceGroupMain> CustomerGroupList
    {
        get
        {
            return _priceGroupList.CustomerGroupList;
        }
    }

    [JsonIgnore]
    public IEnumerable<PriceGroupMain> GroupPriceList
    {
        get
        {
            return _priceGroupList.GroupPriceList;
        }
    }

    /// <summary>
    /// Both group lists are pass-through getters with no notifications of their own. Callers raise
    /// them through this method after the price groups change.
    /// </summary>
    public void GroupPriceChanged()
    {
        OnPropertyChanged(nameof(GroupPriceList));
        OnPropertyChanged(nameof(CustomerGroupList));
    }
    [JsonIgnore]
    public MultiPrice? TempMultiPrice
    {
        get
        {
            return _tempMultiPrice;
        }
        set
        {
            if (_tempMultiPrice == value)
                return;
            _tempMultiPrice = value;
            OnPropertyChanged(nameof(TempMultiPrice));
        }
    }
    /// <summary>
    /// Loads the stored GPrice for the chosen pair of group price and price group into
    /// TempMultiPrice, or 0 when none is stored. It does nothing when both are empty. For example,
    /// a stored entry (GroupPrice "A", PriceGroup empty, GPrice 90) gives 90 when only "A" is
    /// chosen.
    /// </summary>
    public void SelectionChangedPriceGroup()
    {
        if (String.IsNullOrEmpty(TempMultiPrice.PriceGroup) && String.IsNullOrEmpty(TempMultiPrice.GroupPrice))
        {
            return;
        }
        else if (!String.IsNullOrEmpty(TempMultiPrice.GroupPrice) && String.IsNullOrEmpty(TempMultiPrice.PriceGroup))
        {
            if (ItemTemp.moredetails != null && ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == "").Any())
                TempMultiPrice.GPrice = ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && String.IsNullOrEmpty(x.PriceGroup)).First().GPrice;
            else
                TempMultiPrice.GPrice = 0;
        }
        else if (String.IsNullOrEmpty(TempMultiPrice.GroupPrice) && !String.IsNullOrEmpty(TempMultiPrice.PriceGroup))
        {
            if (ItemTemp.moredetails != null && ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == "" && x.PriceGroup == TempMultiPrice.PriceGroup).Any())
                TempMultiPrice.GPrice = ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == "" && x.PriceGroup == TempMultiPrice.PriceGroup).First().GPrice;
            else
                TempMultiPrice.GPrice = 0;
        }
        else if (!String.IsNullOrEmpty(TempMultiPrice.GroupPrice) && !String.IsNullOrEmpty(TempMultiPrice.PriceGroup))
        {
            if (ItemTemp.moredetails != null && ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup).Any())
                TempMultiPrice.GPrice = ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup).First().GPrice;
            else
                TempMultiPrice.GPrice = 0;
        }

    }

    /// <summary>
    /// Adds or replaces the multi-price entry for the chosen pair. The mode is "pricegroup" when a
    /// group price is set, otherwise "customergroup". A copy is added, then TempMultiPrice is
    /// disposed and "multiPrice" raised.
    /// </summary>
    public void AddMultiPrice()
    {
        if (String.IsNullOrEmpty(TempMultiPrice.GroupPrice) && String.IsNullOrEmpty(TempMultiPrice.PriceGroup))
        {
            MessageBox2.GetService().Alert("Select any group to add", "", MessageType.Notification);
            return;
        }
        if (ItemTemp.moredetails == null)
            ItemTemp.moredetails = new more_details();
        // Collects the GroupPrice values of existing group-mode entries. The add is refused only
        // when both chosen values appear in that list.
        var PriceGroupList = ItemTemp.moredetails.multiPrice.Where(x => x.mode == "pricegroup" || x.mode == "customergroup").Select(x => x.GroupPrice).ToList();
        if (!(PriceGroupList.Contains(TempMultiPrice.GroupPrice) && PriceGroupList.Contains(TempMultiPrice.PriceGroup)))
        {
            // An entry with the exact same pair is removed first, so each pair appears once after
            // the add.
            if (ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup).Any())
            {
                ItemTemp.moredetails.multiPrice.Remove(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup);
            }

            if (!string.IsNullOrEmpty(TempMultiPrice.GroupPrice))
            {
                TempMultiPrice.mode = "pricegroup";
            }
            else
            {
                TempMultiPrice.mode = "customergroup";
            }
            ItemTemp.moredetails.multiPrice.Add(TempMultiPrice.ShallowCopy());
            TempMultiPrice.Dispose();
            OnPropertyChanged("multiPrice");
        }
        else
            MessageBox2.GetService().ShowI("This same are added", "", 2);
    }
    [JsonIgnore]
    public CodeAdv? codeAdvSingle
    {
        get
        {
            return _codeAdvSingle;
        }
        set
        {
            if (_codeAdvSingle == value)
                return;
            _codeAdvSingle = value;
            OnPropertyChanged(nameof(codeAdvSingle));
        }
    }

    /// <summary>
    /// Checks the child in order: name, qtyin, qty, then price. It stops at the first gap with a
    /// localized alert. A valid child is marked new and not deleted, and a copy is appended to the
    /// item's CodeAdvList.
    /// </summary>
    public void AddCodeAdvList()
    {
        if (String.IsNullOrEmpty(codeAdvSingle.Name))
        {
            MessageBox2.GetService().Alert(ZendeRixHelper.SwitchLanguage("Name field was empty. Please fill child name"), "", MessageType.Notification);
            return;
        }
        else if (String.IsNullOrEmpty(codeAdvSingle.qtyin))
        {
            MessageBox2.GetService().Alert(ZendeRixHelper.SwitchLanguage("Please any select Qtyin. Qtyin was null"), "", MessageType.Notification);
            return;
        }
        else if (codeAdvSingle.qty == 0)
        {
            MessageBox2.GetService().Alert(ZendeRixHelper.SwitchLanguage("Quantity was 0. So please enter child quantity"), "", MessageType.Notification);
            return;
        }
        else if (codeAdvSingle.price == 0)
        {
            MessageBox2.GetService().Alert(ZendeRixHelper.SwitchLanguage("Price was 0. So please enter child price"), "", MessageType.Notification);
            return;
        }

        codeAdvSingle.delete = false;
        codeAdvSingle.isNew = true;
        if (ItemTemp.moredetails == null)
            ItemTemp.moredetails = new more_details();
        ItemTemp.moredetails.AddCodeAdvList(codeAdvSingle.ShallowCopy());
        // After Dispose, CreateCode gets the list count that already includes the child just
        // added.
        codeAdvSingle.Dispose();
        codeAdvSingle.CreateCode(ItemTemp.moredetails.CodeAdvList.Count());
    }

    [JsonIgnore]
    public ServiceCategory? SCatTemp
    {
        get
        {
            return _SCatTemp;
        }
        set
        {
            if (_SCatTemp == value)
                return;
            _SCatTemp = value;
            OnPropertyChanged(nameof(SCatTemp));
        }
    }
    [JsonIgnore]
    public IEnumerable<PrintTemplate>? BarcodeModels { get; set; }
    public PrintTemplate Selectedbarcode
    {
        get
        {
            return _selectedbarcode;
        }
        set
        {
            if (_selectedbarcode == value)
                return;
            _selectedbarcode = value;
            OnPropertyChanged(nameof(Selectedbarcode));
        }
    }

    public string BarcodeQty
    {
        get { return _barcodeQty; }
        set
        {
            if (_barcodeQty != value)
            {
                _barcodeQty = value;
                OnPropertyChanged(nameof(BarcodeQty));
            }
        }
    }

    public bool PrintbarVis
    {
        get { return _printbarVis; }
        set
        {
            if (_printbarVis != value)
            {
                _printbarVis = value;
                OnPropertyChanged(nameof(PrintbarVis));
            }
        }
    }

    public string RawjsonTxt1
    {
        get { return _RawjsonTxt1; }
        set
        {
            if (_RawjsonTxt1 == value)
                return;
            _RawjsonTxt1 = value;
            OnPropertyChanged(nameof(RawjsonTxt1));

        }
    }
    public bool RawjsonTxt1Vis
    {
        get { return _RawjsonTxt1Vis; }
        set
        {
            if (RawjsonTxt1Vis == value)
                return;
            _RawjsonTxt1Vis = value;
            OnPropertyChanged(nameof(RawjsonTxt1Vis));
        }
    }
    public string RawjsonTxt
    {
        get { return _RawjsonTxt; }
        set
        {
            if (_RawjsonTxt == value)
                return;
            _RawjsonTxt = value;
            OnPropertyChanged(nameof(RawjsonTxt));

        }
    }

    public bool RawjsonTxtVis
    {
        get { return _RawjsonTxtVis; }
        set
        {
            if (RawjsonTxtVis == value)
                return;
            _RawjsonTxtVis = value;
            OnPropertyChanged(nameof(RawjsonTxtVis));
        }
    }

    public string DesignName
    {
        get { return _DesignName; }
        set
        {
            if (_DesignName != value)
            {
                _DesignName = value;

                OnPropertyChanged(nameof(DesignName));
            }
        }
    }

    /// <summary>
    /// BarcodeModels is an auto-property with no notification, so the change is raised here after
    /// the template files are loaded into a fresh list.
    /// </summary>
    public void LoadBarcodeLoad()
    {
        PrintBarcodeList _barcodes = new();
        _barcodes.LoadBarcodeFiles();
        BarcodeModels = _barcodes.Barcode.ToList();
        OnPropertyChanged(nameof(BarcodeModels));
    }

    [JsonIgnore]
    public bool OpenAddVariants
    {
        get
        {
            return _openAddVariants;
        }
        set
        {
            if (_openAddVariants == value)
                return;
            _openAddVariants = value;
            OnPropertyChanged(nameof(OpenAddVariants));
        }
    }

    [JsonIgnore]
    public bool ItemSearchpopup
    {
        get
        {
            return _itemSearchpopup;
        }
        set
        {
            if (_itemSearchpopup == value)
                return;
            _itemSearchpopup = value;
            OnPropertyChanged(nameof(ItemSearchpopup));
        }
    }

    [JsonIgnore]
    public PProduction.ProductionModel prd
    {
        get
        {
            return _prd;
        }
        set
        {
            if (_prd == value)
                return;
            _prd = value;
            OnPropertyChanged(nameof(prd));
        }
    }

    /// <summary>
    /// Returns false when prd serializes, with the shared JSON settings, to an empty object "{}".
    /// </summary>
    public bool ShouldSerializeprd()
    {
        return JsonConvert.SerializeObject(prd, ZendeRixHelper.JsonSettings) != "{}";
    }
}
