/*
 * Parses scraped product attribute lists into the item being edited, and backs the item editor's
 * bindings for categories, lookup lists, child service codes, barcode templates and multi-price
 * entries. Everything writes into the shared ItemTemp, and most list and category values come from
 * static collections on ItemsModel, so other views see the same data. The parsers take a list
 * whose header entry is removed first and read only the first remaining entry. The child-code and
 * multi-price editors work the same way: the user fills a single temp object, a shallow copy is
 * stored on ItemTemp.moredetails, and the temp object is reset for reuse.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;

#pragma warning disable IDE1006 // Naming Styles

namespace ZendeRix.VM.Stock;

public partial class ItemsMasterVM : INotifyPropertyChanged
{
    #region ExtractHSN

    /// <summary>
    /// Set Dimentions and their unit
    /// </summary>
    /// <param name="dimen"></param>
    private void SetDimentions(List<string>? dimen)
    {
        if (dimen == null)
            return;

        // The header entry is removed so that FirstOrDefault picks up the value line, not the
        // label.
        dimen.RemoveAll(x => x.Contains("Dimensions"));
        // unit only takes effect when exactly three numbers are found, so this default is never
        // written to the item.
        string? unit = "mm";
        double l = 0, w = 0, h = 0;
        string dim = dimen.FirstOrDefault() ?? "";

        if (string.IsNullOrEmpty(dim))
            return;

        // Spaces are stripped before matching, so "10 × 20 × 30 cm" becomes "10×20×30cm". The
        // regex then finds 10, 20 and 30.
        dim = dim.Replace(" ", "");
        var numbers = Regex.Matches(dim, @"([\d.]+)");

        // Any other count of numbers, such as two or four, leaves the stored dimensions unchanged.
        if (numbers.Count == 3)
        {
            l = double.Parse(numbers[0].Value);
            w = double.Parse(numbers[1].Value);
            h = double.Parse(numbers[2].Value);

            // The unit is whatever text remains once the three numbers and the "×"/"X" separators
            // are removed. For "10×20×30cm" that leaves "cm". The result is lowercased before it
            // is stored.
            unit = dim.Replace(numbers[0].Value, "")
                      .Replace(numbers[1].Value, "")
                      .Replace(numbers[2].Value, "")
                      .Replace("×", "").Replace("X", "")
                      .Trim();

            ItemTemp.moredetails.StockDetails.DimenUnit = unit.ToLower();
            ItemTemp.moredetails.StockDetails.Length = l;
            ItemTemp.moredetails.StockDetails.Width = w;
            ItemTemp.moredetails.StockDetails.Height = h;
        }
    }
    /// <summary>
    /// Set Weight and its unit
    /// </summary>
    /// <param name="weight"></param>
    private void SetWeight(List<string>? weight,string type)
    {
        if (weight == null)
            return;

        // Entries containing the type label, "Gross weight" or "Net weight", are dropped so that
        // the first remaining entry is the value.
        weight.RemoveAll(x => x.Contains(type));
        string? unit = "g";
        double v = 0;
        string str = weight.FirstOrDefault() ?? "";

        if (string.IsNullOrEmpty(str))
            return;

        // For "500 g", the spaces are removed to give "500g". The single match is 500, and the
        // leftover "g" becomes the unit.
        str = str.Replace(" ", "");
        var numbers = Regex.Matches(str, @"([\d.]+)");

        // Only a value with exactly one number is accepted. A range such as "1-2 kg" matches twice
        // and is ignored.
        if (numbers.Count == 1)
        {
            v = double.Parse(numbers[0].Value);
            unit = str.Replace(numbers[0].Value, "").Trim();

            // WeightUnit is shared by gross and net weight. It is written for any type, even one
            // matching neither branch below.
            ItemTemp.moredetails.StockDetails.WeightUnit = unit.ToLower();
            if (type == "Gross weight")
                ItemTemp.moredetails.StockDetails.GrossWeight = v;
            else if (type== "Net weight")
                ItemTemp.moredetails.StockDetails.NetWeight = v;
        }
    }

    /// <summary>
    /// Set HSN when none is set yet
    /// </summary>
    /// <param name="HSNList">hsn values</param>
    private void SetHSN(List<string>? HSNList)
    {
        if (HSNList == null)
            return;
        // An HSN value the user has already entered or found is never overwritten by scraped data.
        if (!string.IsNullOrEmpty(HsnSearch))
            return;

        HSNList.RemoveAll(x => x.Contains("HS code"));
        string HSN = HSNList.FirstOrDefault() ?? "";

        if (string.IsNullOrEmpty(HSN))
            return;

        // canHsnSearch is false only while HsnSearch is assigned. It is left true afterwards,
        // whatever its value was before the call.
        canHsnSearch = false;
        HsnSearch = HSN;
        canHsnSearch = true;
    }

    #endregion
    //======================================================================================
    #region Save

    /// <summary>
    /// Empty values are set to empty text and images are cleared
    /// </summary>
    public void BarcodeDispose()
    {
        // Turns null into empty text for these fields. The image url list is emptied, but Fname is
        // kept.
        ItemName = string.IsNullOrEmpty(ItemName) ? "" : ItemName;
        ItemTemp.Description = string.IsNullOrEmpty(ItemTemp.Description) ? "" : ItemTemp.Description;
        ItemTemp.Brand = string.IsNullOrEmpty(ItemTemp.Brand) ? "" : ItemTemp.Brand;
        ItemTemp.moredetails.img.url.Clear();
        ItemTemp.moredetails.img.Fname = string.IsNullOrEmpty(ItemTemp.moredetails.img.Fname) ? "" : ItemTemp.moredetails.img.Fname;
    }

    #endregion

    #region Category

    #region Models

    /// <summary>
    /// Points to the static category list, so selections made here are visible to other users of
    /// ItemsModel._itemCategory.
    /// </summary>
    public ZendeRix.Models.itemCategoryList TempCategories => ZendeRix.Models.ItemsModel._itemCategory;

    #endregion

    #region Selected

    /// <summary>
    /// Unlike most setters here, this one has no equality check, so assigning the same department
    /// still raises the change and re-pushes it.
    /// </summary>
    public DepartmentModelSingle SelectedDept
    {
        get => _selectedDept;
        set
        {
            _selectedDept = value;
            OnSelectedDeptChanged();
        }
    }

    /// <summary>
    /// Mirrors the department into both the shared category list and ItemTemp. A null department
    /// clears ItemTemp.Category to "".
    /// </summary>
    public void OnSelectedDeptChanged()
    {
        OnPropertyChanged("SelectedDept");
        TempCategories.SelectedDept = SelectedDept;
        ItemTemp.SelectedDept = SelectedDept;
        ItemTemp.Category = SelectedDept != null ? SelectedDept.Category : "";
    }

    public CategorySingleModel SelectedMain
    {
        get => _selectedMain;
        set
        {
            _selectedMain = value;
            OnSelectedMainChanged();
        }
    }

    /// <summary>
    /// Same pattern as the department: the shared list and ItemTemp get the selection, and
    /// ItemTemp.main falls back to "" when nothing is selected.
    /// </summary>
    private void OnSelectedMainChanged()
    {
        OnPropertyChanged("SelectedMain");
        TempCategories.SelectedMain = SelectedMain;

        ItemTemp.SelectedMain = SelectedMain;
        ItemTemp.main = SelectedMain != null ? SelectedMain.Main : "";
    }

    public SubCategorySingleModel SelectedSub
    {
        get => _selectedSub;
        set
        {
            _selectedSub = value;
            OnSelectedSubChanged();
        }
    }

    /// <summary>
    /// Copies the sub-category into the shared list and ItemTemp. ItemTemp.sub becomes "" when the
    /// selection is null.
    /// </summary>
    private void OnSelectedSubChanged()
    {
        OnPropertyChanged("SelectedSub");
        TempCategories.SelectedSub = SelectedSub;

        ItemTemp.SelectedSub = SelectedSub;
        ItemTemp.sub = SelectedSub != null ? SelectedSub.Sub : "";
    }
    #endregion
    #endregion
    //======================================================================================
    #region Supplier

    public ObservableCollection<SupplierModel.Supplier_model> SuppliersList => SupplierModel._SupplierList.Supplier;

    #endregion
    //======================================================================================
    #region Stock Details

    //==================================================================
    #region Lists

    public List<string> CompanyList => ZendeRix.Models.ItemsModel._itemList.ItemList
                                     .Where(x => !String.IsNullOrEmpty(x.company))
                                     .Select(x => x.company)
                                     .Distinct()
                                     .ToList();
    /// <summary>
    /// Each of these lookup lists is rebuilt from the static item list on every read. Null or empty
    /// values are skipped and duplicates are removed, giving one entry per distinct value.
    /// </summary>
    public List<string> BrandList => ZendeRix.Models.ItemsModel._itemList.ItemList
                                     .Where(x => !String.IsNullOrEmpty(x.Brand))
                                     .Select(x => x.Brand)
                                     .Distinct()
                                     .ToList();

    public List<string> PatternList => ZendeRix.Models.ItemsModel._itemList.ItemList
                                        .Where(x => !String.IsNullOrEmpty(x.moredetails.StockDetails.Pattern))
                                        .Select(x => x.moredetails.StockDetails.Pattern)
                                        .Distinct()
                                        .ToList();
    public List<string> ColorList => ZendeRix.Models.ItemsModel._itemList.ItemList
                                         .Where(x => !String.IsNullOrEmpty(x.moredetails.StockDetails.Colour))
                                         .Select(x => x.moredetails.StockDetails.Colour)
                                         .Distinct()
                                         .ToList();
    public List<string> SizeList => ZendeRix.Models.ItemsModel._itemList.ItemList
                                     .Where(x => !String.IsNullOrEmpty(x.size))
                                     .Select(x => x.size)
                                     .Distinct()
                                     .ToList();

    public List<string> PartNoList => ZendeRix.Models.ItemsModel._itemList.ItemList
                                        .Where(x => !String.IsNullOrEmpty(x.moredetails.StockDetails.Part))
                                        .Select(x => x.moredetails.StockDetails.Part)
                                        .Distinct()
                                        .ToList();
    public List<string> ArticleNoList => ZendeRix.Models.ItemsModel._itemList.ItemList
                                        .Where(x => !String.IsNullOrEmpty(x.moredetails.StockDetails.ArticleNo))
                                        .Select(x => x.moredetails.StockDetails.ArticleNo)
                                        .Distinct()
                                        .ToList();

    #endregion
    #endregion
    //======================================================================================
    #region Service Codes

    #region CodeAdv

    public void PredictChildSelling()
    {
        // Both guards let the method run before an item or a child code exists.
        if (ItemTemp == null)
            return;
        if (codeAdvSingle == null)
            return;

        // A zero quantity returns early, so a price already typed in is not overwritten with 0.
        if (codeAdvSingle.qty == 0)
            return;
        // For example, qty 6 with SellingPrice 10 sets price to 60.
        codeAdvSingle.price = codeAdvSingle.qty * ItemTemp.SellingPrice;
    }
    public void PredictChildMRP()
    {
        if (ItemTemp == null)
            return;
        if (codeAdvSingle == null)
            return;

        if (codeAdvSingle.qty == 0)
            return;
        // Same rule as the selling price, using MRP. For example, qty 6 with MRP 12 sets mrp to
        // 72.
        codeAdvSingle.mrp = codeAdvSingle.qty * ItemTemp.MRP;
    }

    #region CodeAdv

    [JsonIgnore]
    public CodeAdv? codeAdvSingle
    {
        get
        {
            return _codeAdvSingle;
        }
        set
        {
            // Notifies only when a different instance is assigned. Changes to fields of the same
            // instance raise nothing here.
            if (_codeAdvSingle == value) return;
            _codeAdvSingle = value;
            OnPropertyChanged(nameof(codeAdvSingle));
        }
    }

    public void AddCodeAdvList()
    {
        // The checks run in order: name, qtyin, quantity, price. The first failing check shows its
        // alert and stops, so nothing is added.
        if (string.IsNullOrEmpty(codeAdvSingle.Name))
        {
            MessageBox2.GetService().Alert(ZendeRixHelper.SwitchLanguage("Name field was empty. Please fill child name"), "", MessageType.Notification);
            return;
        }
        if (string.IsNullOrEmpty(codeAdvSingle.qtyin))
        {
            MessageBox2.GetService().Alert(ZendeRixHelper.SwitchLanguage("Please any select Qtyin. Qtyin was null"), "", MessageType.Notification);
            return;
        }
        if (codeAdvSingle.qty == 0)
        {
            MessageBox2.GetService().Alert(ZendeRixHelper.SwitchLanguage("Quantity was 0. So please enter child quantity"), "", MessageType.Notification);
            return;
        }
        if (codeAdvSingle.price == 0)
        {
            MessageBox2.GetService().Alert(ZendeRixHelper.SwitchLanguage("Price was 0. So please enter child price"), "", MessageType.Notification);
            return;
        }

        codeAdvSingle.delete = false;
        codeAdvSingle.isNew = true;

        // moredetails is created on demand so the first child can be added to a new item.
        if (ItemTemp.moredetails == null)
            ItemTemp.moredetails = new more_details();
        // A copy is stored rather than codeAdvSingle itself, so the reset below acts on the
        // editing object and not on the list entry.
        ItemTemp.moredetails.AddCodeAdvList(codeAdvSingle.ShallowCopy());

        codeAdvSingle.Dispose();
        // The count is read after the add. Adding a third child therefore passes 3.
        codeAdvSingle.CreateCode(ItemTemp.moredetails.CodeAdvList.Count());
    }

    #endregion
    #region Service Category

    [JsonIgnore]
    public ServiceCategory? SCatTemp
    {
        get
        {
            return _SCatTemp;
        }
        set
        {
            // Raises a change only when a different instance is assigned.
            if (_SCatTemp == value) return;
            _SCatTemp = value;
            OnPropertyChanged(nameof(SCatTemp));
        }
    }

    #endregion
    #endregion
    #endregion
    //======================================================================================
    #region Barcode

    [JsonIgnore]
    public IEnumerable<PrintTemplate> BarcodeModels { get; set; }
    /// <summary>
    /// The setters below raise a change only when the value actually differs.
    /// </summary>
    public PrintTemplate Selectedbarcode
    {
        get
        {
            return _selectedbarcode;
        }
        set
        {
            if (_selectedbarcode == value) return;
            _selectedbarcode = value;
            OnPropertyChanged(nameof(Selectedbarcode));
        }
    }
    public string BarcodeQty
    {
        get
        {
            return _barcodeQty;
        }
        set
        {
            if (_barcodeQty == value) return;
            _barcodeQty = value;
            OnPropertyChanged(nameof(BarcodeQty));
        }
    }

    public bool PrintbarVis
    {
        get
        {
            return _printbarVis;
        }
        set
        {
            if (_printbarVis == value) return;
            _printbarVis = value;
            OnPropertyChanged(nameof(PrintbarVis));
        }
    }
    public string RawjsonTxt1
    {
        get
        {
            return _RawjsonTxt1;
        }
        set
        {
            if (_RawjsonTxt1 == value) return;
            _RawjsonTxt1 = value;
            OnPropertyChanged(nameof(RawjsonTxt1));
        }
    }
    public bool RawjsonTxt1Vis
    {
        get
        {
            return _RawjsonTxt1Vis;
        }
        set
        {
            if (_RawjsonTxt1Vis == value) return;
            _RawjsonTxt1Vis = value;
            OnPropertyChanged(nameof(RawjsonTxt1Vis));
        }
    }
    public string RawjsonTxt
    {
        get
        {
            return _RawjsonTxt;
        }
        set
        {
            if (_RawjsonTxt == value) return;
            _RawjsonTxt = value;
            OnPropertyChanged(nameof(RawjsonTxt));
        }
    }
    public bool RawjsonTxtVis
    {
        get
        {
            return _RawjsonTxtVis;
        }
        set
        {
            if (_RawjsonTxtVis == value) return;
            _RawjsonTxtVis = value;
            OnPropertyChanged(nameof(RawjsonTxtVis));
        }
    }
    public string DesignName
    {
        get
        {
            return _DesignName;
        }
        set
        {
            if (_DesignName == value) return;
            _DesignName = value;
            OnPropertyChanged(nameof(DesignName));
        }
    }


    /// <summary>
    /// Builds a fresh PrintBarcodeList and loads its files, then materialises the result to a list.
    /// The change is raised by hand because BarcodeModels is an auto-property that raises nothing
    /// itself.
    /// </summary>
    public void LoadBarcodeLoad()
    {
        ZendeRix.Models.SettingsModel.PrintBarcodeList printBarcodeList = new();

        printBarcodeList.LoadBarcodeFiles();
        BarcodeModels = printBarcodeList.Barcode.ToList();
        OnPropertyChanged("BarcodeModels");
    }

    #endregion

    #region Others
    [JsonIgnore]
    public bool OpenAddVariants
    {
        get
        {
            return _openAddVariants;
        }
        set
        {
            if (_openAddVariants == value) return;

            _openAddVariants = value;
            OnPropertyChanged("OpenAddVariants");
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
            if (_itemSearchpopup == value) return;

            _itemSearchpopup = value;
            OnPropertyChanged("ItemSearchpopup");
        }
    }


    /// <summary>
    /// The production model is excluded by JsonIgnore and notifies only when a different instance
    /// is assigned.
    /// </summary>
    [JsonIgnore]
    public ZendeRix.Models.PProduction.ProductionModel prd
    {
        get { return _prd; }
        set
        {
            if (_prd == value) return;
            _prd = value;
            OnPropertyChanged("prd");
        }
    }

    /// <summary>
    /// Serializes prd with the helper settings and returns false when the result is the empty
    /// object "{}".
    /// </summary>
    public bool ShouldSerializeprd()
    {
        return JsonConvert.SerializeObject(prd, ZendeRixHelper.JsonSettings) != "{}";
    }

    #endregion

    #region MultiPrice
    [JsonIgnore]
    public IEnumerable<PriceGroupMain> CustomerGroupList => ZendeRix.Models.ItemsModel._priceGroupList.CustomerGroupList;

    [JsonIgnore]
    public IEnumerable<PriceGroupMain> GroupPriceList => ZendeRix.Models.ItemsModel._priceGroupList.GroupPriceList;

    /// <summary>
    /// Both lists are read straight from the static price-group list and raise nothing on their
    /// own. Callers use this method to refresh the bindings after that list changes.
    /// </summary>
    public void GroupPriceChanged()
    {
        OnPropertyChanged("GroupPriceList");
        OnPropertyChanged("CustomerGroupList");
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
            if (_tempMultiPrice == value) return;

            _tempMultiPrice = value;
            OnPropertyChanged("TempMultiPrice");
        }
    }

    /// <summary>
    /// Fills GPrice from an entry already stored for the chosen selection. The cases are: only a
    /// group price, only a customer group, or both. When nothing matches, GPrice is 0.
    /// TempMultiPrice must be non-null.
    /// </summary>
    public void SelectionChangedPriceGroup()
    {
        // With neither group chosen, GPrice keeps whatever value it had.
        if (string.IsNullOrEmpty(TempMultiPrice.PriceGroup) && string.IsNullOrEmpty(TempMultiPrice.GroupPrice))
            return;

        //=====================================================
        //Get first group price
        if (!string.IsNullOrEmpty(TempMultiPrice.GroupPrice) && string.IsNullOrEmpty(TempMultiPrice.PriceGroup))
        {
            // For example, choosing group price "Wholesale" with no customer group copies the
            // GPrice of the stored "Wholesale" entry whose PriceGroup is empty.
            if (ItemTemp.moredetails != null && ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup=="").Any())
                TempMultiPrice.GPrice = ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && string.IsNullOrEmpty(x.PriceGroup)).First().GPrice;
            else
                TempMultiPrice.GPrice = 0;
            return;
        }
        //=====================================================
        //Get first customer group price
        if (string.IsNullOrEmpty(TempMultiPrice.GroupPrice) && !string.IsNullOrEmpty(TempMultiPrice.PriceGroup))
        {
            // Looks for a stored entry that has this customer group and an empty group price.
            if (ItemTemp.moredetails != null && ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == "" && x.PriceGroup == TempMultiPrice.PriceGroup).Any())
                TempMultiPrice.GPrice = ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == "" && x.PriceGroup == TempMultiPrice.PriceGroup).First().GPrice;
            else
                TempMultiPrice.GPrice = 0;
            return;
        }
        //=====================================================
        //Get first Combo group price
        if (!string.IsNullOrEmpty(TempMultiPrice.GroupPrice) && !string.IsNullOrEmpty(TempMultiPrice.PriceGroup))
        {
            // Needs a stored entry whose group price and customer group both match.
            if (ItemTemp.moredetails != null && ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup).Any())
                TempMultiPrice.GPrice = ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup).First().GPrice;
            else
                TempMultiPrice.GPrice = 0;
        }
    }
    /// <summary>
    /// Adds the current TempMultiPrice as a stored price entry. At least one of GroupPrice or
    /// PriceGroup must be set.
    /// </summary>
    public void AddMultiPrice()
    {
        if (string.IsNullOrEmpty(TempMultiPrice.GroupPrice) && string.IsNullOrEmpty(TempMultiPrice.PriceGroup))
        {
            MessageBox2.GetService().Alert("Select any group to add", "", MessageType.Notification);
            return;
        }
        if (ItemTemp.moredetails == null)
            ItemTemp.moredetails = new more_details();

        // multiKey holds the GroupPrice values of stored entries whose mode is "pricegroup" or
        // "customergroup".
        var multiKey = ItemTemp.moredetails.multiPrice.Where(x => x.mode == "pricegroup" || x.mode == "customergroup").Select(x => x.GroupPrice).ToList();
        // Adding goes ahead unless both TempMultiPrice.GroupPrice and TempMultiPrice.PriceGroup
        // appear in multiKey. Otherwise the informational message is shown.
        if (!multiKey.Contains(TempMultiPrice.GroupPrice) || !multiKey.Contains(TempMultiPrice.PriceGroup)) // No duplicate is there
        {
            //Remove older and add last
            if (ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup).Any())
                ItemTemp.moredetails.multiPrice.Remove(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup);

            // mode is "pricegroup" whenever a group price is set, even if a customer group is also
            // set. It is "customergroup" only when GroupPrice is empty.
            if (!string.IsNullOrEmpty(TempMultiPrice.GroupPrice))
                TempMultiPrice.mode = "pricegroup";
            else
                TempMultiPrice.mode = "customergroup";

            // A copy is stored so that resetting TempMultiPrice does not change the entry just
            // added.
            ItemTemp.moredetails.multiPrice.Add(TempMultiPrice.ShallowCopy());
            TempMultiPrice.Dispose();
            OnPropertyChanged("multiPrice");
        }
        else
        {
            MessageBox2.GetService().ShowI("This same are added");
        }
    }
    #endregion
    private void CalculateReminderDateFromDays()
    {
        // The null-conditional chain makes this return when ItemTemp, moredetails or StockDetails
        // is null.
        if (ItemTemp?.moredetails?.StockDetails == null)
            return;
        int days = ItemTemp.moredetails.StockDetails.ReminderDays;
        string unit = ItemTemp.moredetails.StockDetails.ReminderUnit;
        // Zero or negative day counts return before any date work.
        if (days <= 0)
            return;

        DateTime date = DateTime.Now;

        // The unit codes are compared with exact case: "dd", "WW", "MM" and "yy". Any other value
        // goes to the default branch.
        switch (unit)
        {
            case "dd":
                date.AddDays(days);
                break;
            case "WW":
                date.AddDays(days * 7);
                break;
            case "MM":
                date.AddMonths(days);
                break;
            case "yy":
                date.AddYears(days);
                break;
            default:
                date.AddDays(days);
                break;
        }

        if (ItemTemp.moredetails.StockDetails != null)
        {
            // Writes back the same day count and unit that were read above.
            ItemTemp.moredetails.StockDetails.ReminderDays = days;
            ItemTemp.moredetails.StockDetails.ReminderUnit = unit;
        }
    }
}
#pragma warning restore IDE1006 // Naming Styles
