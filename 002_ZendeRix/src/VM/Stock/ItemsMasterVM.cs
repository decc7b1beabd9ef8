#nullable disable
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.SettingsModel;



namespace ZendeRix.VM.Stock;
public partial class ItemsMasterVM : INotifyPropertyChanged
{
    #region All Action and Commands

    /// <summary>
    /// These command properties build a new command on every read. [JsonIgnore] keeps them out of
    /// the view model's JSON.
    /// </summary>
    [JsonIgnore]
    public ICommand ManageAddOnBtn => new RelayCommand(ManageAddOnClick);
    [JsonIgnore]
    public ICommand DeleteImageBtn => new RelayCommand(DeleteImageClick);
    [JsonIgnore]
    public ICommand StatementBtn => new RelayCommand(StatementClick);
    [JsonIgnore]
    public IAsyncCommand StockAdjustBtn => new RelayCommandAsync(StockAdjustClick);

    [JsonIgnore]
    public ICommand ChildAddBtn => new RelayCommand(ChildAddClick);

    [JsonIgnore]
    public ICommand LocationAddBtn => new RelayCommand(LocationAddClick);
    [JsonIgnore]
    public ICommand CentralSyncSettingsBtn => new RelayCommand(_ =>
    {
        PelbeVanMainHelper2.GetService().CentralSyncShareSettings();
    });

    [JsonIgnore]
    public ICommand SaleLocationAddBtn => new RelayCommand(SaleLocationAddClick);

    [JsonIgnore]
    public ICommand SaleLocationRemoveBtn => new RelayCommand<string>(SaleLocationRemoveClick);

    [JsonIgnore]
    public ICommand AddUoMBtn => new RelayCommand(AddUoMClick);

    [JsonIgnore]
    public ICommand UoMSaveBtn => new RelayCommand<UoMValue>(UoMSaveClick);

    [JsonIgnore]
    public ICommand UoMDeleteBtn => new RelayCommand<UoMValue>(UoMDeleteClick);

    [JsonIgnore]
    public ICommand UoMEditBtn => new RelayCommand<UoMValue>(UoMEditClick);


    /// <summary>
    /// Both the customer group and price group buttons run the same handler.
    /// </summary>
    [JsonIgnore]
    public IAsyncCommand AddCustGroupBtn => new RelayCommandAsync(AddPriceGroupClick);
    [JsonIgnore]
    public IAsyncCommand AddPriceGroupBtn => new RelayCommandAsync(AddPriceGroupClick);
    [JsonIgnore]
    public ICommand ItemVariantEditBtn => new RelayCommand<ZendeRix.Models.InvetoryModel.ItemVariant>(ItemVariantEditClick);

    [JsonIgnore]
    public IAsyncCommand SearchBarcodeBtn => new RelayCommandAsync(SearchBarcodeClick);

    [JsonIgnore]
    public ICommand EditChildBtn => new RelayCommand<CodeAdv>(EditChildClick);

    [JsonIgnore]
    public ICommand DeleteChildBtn => new RelayCommand<CodeAdv>(DeleteChildClick);

    [JsonIgnore]
    public ICommand DeleteAddonBtn => new RelayCommand<ServiceCategory>(DeleteAddonClick);

    [JsonIgnore]
    public ICommand EditPreprdItemBtn => new RelayCommand<PreProductionModel>(EditPreprdItemClick);

    [JsonIgnore]
    public ICommand DeltPreproItemBtn => new RelayCommand<PreProductionModel>(DeltPreproItemClick);
    [JsonIgnore]
    public ICommand DeltByproItemBtn => new RelayCommand<PreProductionModel>(DeltByproItemClick);
    [JsonIgnore]
    public ICommand EditByprdItemBtn => new RelayCommand<PreProductionModel>(EditByprdItemClick);
    [JsonIgnore]
    public ICommand PrintBarcodeBtn => new RelayCommand(PrintBarcodeClick);
    [JsonIgnore]
    public IAsyncCommand ViewBarcodeBtn => new RelayCommandAsync(OneViewBarcodeBtnClick);
    [JsonIgnore]
    public ICommand CodeBarcodeBtn => new RelayCommand(CodeBarcodeClick);
    [JsonIgnore]
    public ICommand SPricefromParentBtn => new RelayCommand(SPricefromParentClick);

    [JsonIgnore]
    public ICommand MRPfromParentBtn => new RelayCommand(o => { PredictChildMRP(); });

    /// <summary>
    /// The count passed to CreateCode includes entries flagged for deletion.
    /// </summary>
    [JsonIgnore]
    public ICommand CodeCreateBtn => new RelayCommand(o => { codeAdvSingle.CreateCode(ItemTemp.moredetails.CodeAdvList.Count()); });

    [JsonIgnore]
    public IAsyncCommand BrowseEvdavexImage => new RelayCommandAsync(OnBrowseEvdavexImageClicked);
    [JsonIgnore]
    public IAsyncCommand BrowseGalnorioImage => new RelayCommandAsync(OnBrowseGalnorioImageClicked);
    [JsonIgnore]
    public IAsyncCommand BrowsePelneNexImage => new RelayCommandAsync(OnBrowsePelneNexImageClicked);

    private async Task OnBrowsePelneNexImageClicked(object obj)
    {
        var (filePath, _) = await PelbeVanHelper2.GetService().OpenOpenFileDialog("Images|*.jpg;*.jpeg;*.png;*.webp");

        if (string.IsNullOrWhiteSpace(filePath))
            return;

        // Jalrarix Galleria takes the file path directly. The other two uploads send a base64
        // string.
        var result = await PelneNexHelper.UploadImageAsync(filePath, default);

        // An empty URL counts as a failure even when IsSuccess is true. The stored ImageUrl is
        // only changed on a usable result.
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.Data))
        {
            ZendeRix.cs.MessageBox2.GetService().ShowE(string.IsNullOrEmpty(result.Message) ? "Jalrarix Galleria did not return an image URL." : result.Message, "Jalrarix Galleria", ZendeRix.Constants.MessageType.Notification);
            return;
        }

        ItemTemp.moredetails.ecom.PelneNex.ImageUrl = result.Data;
    }


    private async Task OnBrowseEvdavexImageClicked(object obj)
    {
        var (filePath, _) = await PelbeVanHelper2.GetService().OpenOpenFileDialog("JPG Image|*.jpg|JPEG Image|*.jpeg|PNG Image|*.png|GIF Image|*.gif");
        if (string.IsNullOrWhiteSpace(filePath)) return;

        var base64 = ZendeRixHelper.OpenImageToBase64(filePath);
        if (string.IsNullOrWhiteSpace(base64)) return;

        var result = await EvdavexHelper.UploadImageAsync(base64, "product");
        // On failure this returns without a message and keeps the previous ImageUrl.
        if (result?.IsSuccess != true || result.Data is null || string.IsNullOrWhiteSpace(result.Data.FullUrl))
            return;

        ItemTemp.moredetails.ecom.Evdavex.ImageUrl = result.Data.FullUrl;
    }

    private async Task OnBrowseGalnorioImageClicked(object obj)
    {
        var (filePath, _) = await PelbeVanHelper2.GetService().OpenOpenFileDialog("JPG Image|*.jpg|JPEG Image|*.jpeg|PNG Image|*.png|GIF Image|*.gif");
        if (string.IsNullOrWhiteSpace(filePath)) return;

        var base64 = ZendeRixHelper.OpenImageToBase64(filePath);
        if (string.IsNullOrWhiteSpace(base64)) return;

        var up = await GalnorioHelper.UploadImageAsync(base64, "product");
        if (up == null || !up.Ok || up.Data == null || string.IsNullOrWhiteSpace(up.Data.Url))
        {

            ZendeRix.cs.MessageBox2.GetService().ShowE(up?.Error ?? "Upload failed", "Galnorio", Constants.MessageType.Notification);
            // The whole response is also logged. When up is null, this logs the JSON null.
            ZendeRix.cs.MessageBox2.GetService().Debug(JsonConvert.SerializeObject(up), "Galnorio");


            return;
        }

        ItemTemp.moredetails.ecom.Galnorio.ImageUrl = up.Data.Url;
    }
    private void SPricefromParentClick(object obj)
    {
        PredictChildSelling();

    }
    private void CodeBarcodeClick(object obj)
    {
        AddCodeAdvList();
        // The child name box is cleared after the code is added, ready for the next child.
        ItemChildName = "";
    }


    private async Task OneViewBarcodeBtnClick(object obj)
    {
        if (Selectedbarcode != null)
        {
            PrintbarVis = true;
            int quantity = ZendeRixHelper.ConvertToInt(BarcodeQty);
            // Order matters. The barcode item for the chosen quantity is added before printing,
            // and the design JSON is loaded afterwards.
            await PelbeVanItemHelper.AddBarcodeItem(ItemTemp, ItemTemp.uidx, quantity, "");
            PrintBarcode2Tse();
            await LoadJson(RawjsonTxt1);
        }
        else
        {
            ZendeRix.cs.MessageBox2.GetService().ShowN("please select barcode name", "" , Constants.MessageType.Notification);
        }
    }
    public async Task LoadJson(string _filename)
    {

        string selectedpath1 = await ZendeRixHelper.FromFileAsync(_filename);
        DesignName = System.IO.Path.GetFileNameWithoutExtension(_filename);
        // The current print list is disposed before the freshly deserialized list replaces it.
        PrintDesignModel._PrintList.Dispose();
        PrintDesignModel._PrintList = Newtonsoft.Json.JsonConvert.DeserializeObject<PrintDesignModel.PrintModelList>(selectedpath1);
        ReloadView();
    }
    private void ReloadView()
    {

        // The text box shows the model re-serialized with the shared settings, not the raw file
        // text.
        PrintDesignModel._Rawjson = JsonConvert.SerializeObject(PrintDesignModel._PrintList, Newtonsoft.Json.Formatting.Indented, ZendeRixHelper.JsonSettings);
        RawjsonTxt = PrintDesignModel._Rawjson;
    }
    public void PrintBarcode2Tse()
    {
        try
        {
            BarcodeModel.BarcodeList _barcodeListx = new BarcodeModel.BarcodeList();
            // Each entry is expanded into Qty separate copies, one per label. For example, two
            // barcodes with Qty 3 and 2 give 5 labels. An entry with Qty 0 or less adds nothing.
            foreach (var bcode in BarcodeModel._barcodeList.Data)
                for (int i = 1; i <= bcode.Qty; i++)
                    _barcodeListx.Data.Add(bcode.ShallowCopy());

            if (_barcodeListx.Data.Count == 0)
                return;

            // This branch only prints when PrintMethod is "document". Any other method reads the
            // template and prints nothing.
            if (_PelbevanSet.UsePrnForBarcode(Selectedbarcode?.fileName))
            {
                PrintBulid2.GetService().PrnPrint(_barcodeListx);
            }
            else
            {
                // Selectedbarcode must be non-null here. The null-conditional above does not
                // protect this line. The template is read from a "print/" path relative to the
                // working directory.
                string labelTemplate = System.IO.File.ReadAllText("print/" + Selectedbarcode.fileName);
                if (_PelbevanSet.PrintMethod == "document")
                {
                    // This passes true as the last argument. PrintBarcode2Tse1 passes false and
                    // also wraps the PRN path in RunWithFormatProfile. Keep the two copies in step
                    // when editing either.
                    PrintBulid.PrintBarcodeDocAll(labelTemplate, _PelbevanSet.BarcodePrinter, ZendeRixHelper.ToDataTablex1<ZendeRix.Models.BarcodeModel.BarcodeSingle>(_barcodeListx.Data), true);
                }
            }
            _barcodeListx.Dispose();

        }
        catch (Exception ex)
        {
            // Every exception is shown in a dialog and not rethrown, including a missing template
            // file.
            ZendeRix.cs.MessageBox2.GetService().ShowMD(ex.Message, "barcode", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
        }
    }
    private void PrintBarcodeClick(object obj)
    {
        if (Selectedbarcode != null)
        {
            if (!string.IsNullOrEmpty(BarcodeQty))
                PrintBarcode2Tse1();
        }
    }
    /// <summary>
    /// This prints whatever is already in BarcodeModel._barcodeList. Unlike OneViewBarcodeBtnClick,
    /// it does not add the current item first.
    /// </summary>
    public void PrintBarcode2Tse1()
    {
        try
        {
            BarcodeModel.BarcodeList _barcodeListx = new BarcodeModel.BarcodeList();
            foreach (var bcode in BarcodeModel._barcodeList.Data)
                for (int i = 1; i <= bcode.Qty; i++)
                    _barcodeListx.Data.Add(bcode.ShallowCopy());

            if (_barcodeListx.Data.Count == 0)
                return;

            if (_PelbevanSet.UsePrnForBarcode(Selectedbarcode?.fileName))
            {
                // PRN printing runs inside the format profile of the selected template file.
                PrnTemplateHelper.RunWithFormatProfile(Selectedbarcode?.fileName, () =>
                {
                    PrintBulid2.GetService().PrnPrint(_barcodeListx);
                });
            }
            else
            {
                string labelTemplate = System.IO.File.ReadAllText("print/" + Selectedbarcode.fileName);
                if (_PelbevanSet.PrintMethod == "document")
                {
                    PrintBulid.PrintBarcodeDocAll(labelTemplate, _PelbevanSet.BarcodePrinter, ZendeRixHelper.ToDataTablex1<ZendeRix.Models.BarcodeModel.BarcodeSingle>(_barcodeListx.Data), false);
                }
            }
            _barcodeListx.Dispose();
        }
        catch (Exception ex)
        {
            ZendeRix.cs.MessageBox2.GetService().ShowMD(ex.Message, "barcode", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
        }
    }
    private void EditByprdItemClick(PreProductionModel obj)
    {
        if (obj != null)
        {
            ItemTemp.moredetails.production.EditByPrd(obj);
        }
    }
    private void DeltByproItemClick(PreProductionModel obj)
    {
        if (obj != null)
        {
            ItemTemp.moredetails.production.DeleteByPrd(obj);
        }
    }
    private void DeltPreproItemClick(PreProductionModel obj)
    {
        if (obj != null)
        {
            ItemTemp.moredetails.production.removeprep(obj);
        }
    }
    private void EditPreprdItemClick(PreProductionModel obj)
    {
        if (obj != null)
        {
            ItemTemp.moredetails.production.editprep(obj);
        }
    }

    private void DeleteAddonClick(ServiceCategory obj)
    {
        if (obj != null)
        {
            ItemTemp.moredetails.RemoveSCat(obj);
        }
    }
    private async void DeleteChildClick(CodeAdv obj)
    {
        if (obj == null)
            return;

        var response = await ZendeRix.cs.MessageBox2.GetService().ShowMD("Are you sure want to delete " + obj.Name + "?", "Confirm Delete", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None, false, "", "", "");
        if (response == Constants.MessageBoxResult.Yes)
        {
            // Deletion only sets the flag. The entry stays in CodeAdvList, so list counts still
            // include it.
            obj.delete = true;
        }
    }
    private void EditChildClick(CodeAdv obj)
    {
        if (obj == null)
            return;

        // The original entry is taken out of CodeAdvList while a copy is edited in codeAdvSingle.
        // Until that copy is added back, the list lacks this entry.
        var _code = obj.ShallowCopy();
        ItemTemp.moredetails.CodeAdvList.Remove(obj);
        _code.IsEdit = true;
        ItemChildName = _code.Name;
        codeAdvSingle = _code;
    }
    private async Task SearchBarcodeClick(object obj)
    {
        await SearchBarcode();
    }
    private void ItemVariantEditClick(ZendeRix.Models.InvetoryModel.ItemVariant obj)
    {
        // VType is captured first and written back last. This way, replacing itemVariant and
        // syncing its tax leave the variant type unchanged.
        string _type = ItemTemp.moredetails.Variant.VType;
        // The panel toggles even when obj is null. In that case the current itemVariant is kept.
        OpenAddVariants = !OpenAddVariants;
        if (obj != null) ItemTemp.moredetails.itemVariant = obj.ShallowCopy();
        ItemTemp.SyncItemVariantTax();
        ItemTemp.moredetails.Variant.VType = _type;
    }
    private async Task AddPriceGroupClick(object obj)
    {
        // The new group is added, then both lists are updated and reloaded. GroupPriceChanged runs
        // last, so it sees the new group.
        PelbeVanMainHelper2.GetService().GroupnameAdd(Constants.GroupPriceType.CustomerGroup);
        await ItemsModel._priceGroupList.CustomerGroupUpdated();
        await ItemsModel._priceGroupList.ReloadGroupList();
        GroupPriceChanged();
    }
    private void UoMEditClick(UoMValue obj) => obj.IsEdit = true;
    private void UoMDeleteClick(UoMValue obj) => ItemTemp.moredetails.UoM.Remove(obj);
    private void UoMSaveClick(UoMValue obj) => ItemTemp.moredetails.SaveUoM(obj);
    private void AddUoMClick(object obj)
    {
        // A new unit row starts from the item's base unit, VAT and cess percent.
        ItemTemp.moredetails.AddTempUoM(ItemTemp.Quantityin, "", ItemTemp.VAT, CessPercent);
    }
    private void LocationAddClick(object obj)
    {
        var l = new LocationModel();
        // New locations default to allowing sales. The active list is reloaded after the dialog.
        l.locationMore.AllowSales = true;
        PelbeVanMainHelper2.GetService().StockTransferLocation(l, Constants.LocationWindowType.Location);
        // Reload active location list after adding new location
        LoadActiveLocation();
    }
    private void ChildAddClick(object obj)
    {
        AddCodeAdvList();
        childQtySelectedIndex?.Invoke();
    }

    private async Task StockAdjustClick(object obj)
    {
        // Requires a non-empty EditUID before opening stock adjustment.
        if (ItemTemp.EditUID == "")
            return;
        var stockVM = new StockAdjustmentVM();
        // The view model is fully initialized before the adjustment window opens.
        await stockVM.Initialize(ItemTemp);
        PelbeVanMainHelper2.GetService().StockAdjustment(stockVM);
    }
    private void StatementClick(object obj)
    {
        if (ItemTemp.EditUID == "")
            return;
        PelbeVanItemHelper2.GetService().itemStatement(ItemTemp.EditUID);
    }
    private void DeleteImageClick(object obj)
    {
        // The file is only found if uidx and Name still match the values used when the image was
        // saved.
        string fileName = ItemTemp.uidx + "-" + ItemTemp.Name;
        if (System.IO.File.Exists("pics\\" + fileName + ".png"))
            System.IO.File.Delete("pics\\" + fileName + ".png");

        // Fname is cleared even when no file existed.
        ItemTemp.moredetails.img.Fname = "";
    }
    private void ManageAddOnClick(object obj)
    {
        if (SCatTemp.Desc == "")
        {
            ZendeRix.cs.MessageBox2.GetService().Alert("Addon title cannot be empty!", "Empty Title", ZendeRix.Constants.MessageType.Notification);
            txtAddonTitleFocus?.Invoke();
            return;
        }
        // A copy is stored so that disposing SCatTemp clears the entry form without touching the
        // saved add-on.
        ItemTemp.moredetails.AddSCat(SCatTemp.ShallowCopy());
        SCatTemp.Dispose();
    }
    private void AddbyprdClick(object obj)
    {
        ItemTemp.moredetails.production.ItemByPrdAdd();
    }
    private void DltMultiPriceClick(object obj)
    {
        if (ItemTemp.moredetails.SelectedMultiPrice != null)
        {
            ItemTemp.moredetails.multiPrice.Remove(ItemTemp.moredetails.SelectedMultiPrice);
        }
    }
    private void GoogleUploadBtnClick(object obj)
    {
        PelbeVanItemHelper2.GetService().ImageUploadOnGoogle(ItemTemp);
    }
    private async Task TranslateClick(object obj)
    {
        // The target language defaults to "en" when none is chosen. An empty item name skips the
        // request.
        string _lang = "en";
        if (ItemTranslateLang != null) _lang = ItemTranslateLang;
        if (string.IsNullOrWhiteSpace(ItemName)) return;

        var cultureInfo = new System.Globalization.CultureInfo("en-US", false);
        var textInfo = cultureInfo.TextInfo;

        // convert it to Proper Case
        string translatedStr = await PelbeVanHelper1.TranslateText(textInfo.ToTitleCase(ItemName), "auto", _lang, "TranslateClick");
        if (string.IsNullOrEmpty(translatedStr))
        {
            // _translateFailureNotified is cleared first, so NotifyTranslateFailed sees it unset
            // on every failed attempt.
            _translateFailureNotified = false;
            NotifyTranslateFailed();
            return;
        }
        _translateFailureNotified = false;
        ItemTemp.moredetails.StockDetails.nick = translatedStr;
    }

    private void preprodAddClick(object obj)
    {
        ItemTemp.moredetails.production.ItemprePrdAdd();
        // Item cost is replaced by the sum of all pre-production lines. For example, lines of 12.5
        // and 7.5 set cost to 20.
        double totalCost = ItemTemp.moredetails.production.prePrd.Sum(x => x.TotalBp);
        ItemTemp.cost = totalCost;
        // The picker is reset so the next pre-production line starts empty.
        ItemTemp.moredetails.production.PreProdTemp.SelectItemPreProd = new ItemsMain();
        PreprodItemTxtFocus?.Invoke();
    }

    private void UploadClick(object obj)
    {
        PelbeVanItemHelper2.GetService().ImageUploadOnFolder(ItemTemp);
    }

    private void GroupPriceAddClick(object obj)
    {
        // At least one of GroupPrice or PriceGroup must be set. A zero GPrice is rejected next.
        if (TempMultiPrice.GroupPrice == null && TempMultiPrice.PriceGroup == null)
        {
            ZendeRix.cs.MessageBox2.GetService().ShowN("Please select atleast one", "" , Constants.MessageType.Notification);
            CustomerGroupFocus?.Invoke();
            return;
        }
        if (TempMultiPrice.GPrice.ToString() == "" || TempMultiPrice.GPrice == 0)
        {
            ZendeRix.cs.MessageBox2.GetService().ShowN("Selling price should not be zero", "" , Constants.MessageType.Notification);
            GPriceFocus?.Invoke();
            return;
        }
        AddMultiPrice();
    }

    private async Task SubCatClick(object obj)
        {
            // Preserve the user's saved selection before any category reload
            string savedDept = ItemTemp.Category ?? string.Empty;

            // Bail early if no category is set — dialog cannot render into null fields
            if (string.IsNullOrEmpty(savedDept) )
            {
                return;
            }

            // Printer configs are loaded before the new main category is seeded with the saved
            // department.
            await ItemsModel._itemCategory.LoadPrinterConfigList();
            ItemsModel._itemCategory.BeginNewMainCategory(savedDept);
            var _DepartmentVM = new DepartmentVM();
            PelbeVanItemHelper2.GetService().AddNewMainCategory(_DepartmentVM);

            // Suppress the reverse sync (list → ItemTemp) that fires from
            // RestoreCategorySelections and OnChangeCategoryListTemp, so that
            // ItemTemp.Category is never overwritten with "" by the dialog cycle.
            _suppressCategorySelectionSync = true;
            try
            {
                // Restore ItemTemp directly first so data is always correct
                // regardless of what happened in the dialog
                if (!string.IsNullOrEmpty(savedDept))
                {
                    ItemTemp.Category = savedDept;
                }

                RestoreCategorySelections();
                ItemsModel._itemCategory.OnChangeCategoryListTemp();

            }
            finally
            {
                _suppressCategorySelectionSync = false;
            }
        }

        private void CloseClick(object obj) => CloseFn?.Invoke();
        private void SupPlusClick(object obj)
        {
            PelbeVanMainHelper2.GetService().addsuppiler();
        }
        private async Task DeptPlusClick(object obj)
        {
            var _DepartmentVM = new DepartmentVM();
            PelbeVanItemHelper2.GetService().AddNewDepartment(_DepartmentVM);
        }
        private void QtyinPlusClick(object obj)
        {
            // The current unit is captured before the add-unit dialog, falling back to the item's
            // unit. It is re-selected after the unit list is refreshed.
            string currentQtyin = string.IsNullOrWhiteSpace(Quantityin) ? ItemTemp.Quantityin : Quantityin;
            PelbeVanMainHelper2.GetService().AddQuantityIn();
            ItemTemp.AvailableUoMListChange();
            NudgeQuantityinSelection(currentQtyin);
        }
        private async Task SaveClick(object obj)
        {
            // The window only closes when the save reports success.
            if (await SaveItems())
            {
                CloseFn?.Invoke();
            }
        }
        /// <summary>
        /// Each read builds a new list. RefreshAvailableUoMList raises the change so bindings
        /// re-read it.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<UnitOfMeasure> AvailableUoMList =>
            ItemsModel._qtyInList.UnitsInDB.ToList();

        public void RefreshAvailableUoMList()
        {
            OnPropertyChanged(nameof(AvailableUoMList));
        }

        #region Always Allow Sales toggle (backed by PelbevanSet)

        /// <summary>
        /// Mirrors the item's sale flag and persists it to SettingsModel._PelbevanSet.AlwaysIsSale.
        /// </summary>
        [JsonIgnore]
        public bool AllowSales
        {
            get => _allowSales;
            set
            {
                // Unchanged values return early, so settings are only written on a real toggle.
                if (_allowSales == value) return;
                _allowSales = value;
                OnAllowSalesChanged();
            }
        }

        private void OnAllowSalesChanged()
        {
            OnPropertyChanged(nameof(AllowSales));
            
            // Always sell enabled — mark the item as sellable (isSale = "1")
            ItemTemp.isSale = _allowSales ? "1" : "0";
            
            // Persist to settings
            _PelbevanSet.AlwaysIsSale = AllowSales;
            // Each toggle is saved to the general settings at once. The value lives in
            // _PelbevanSet, not in the item.
            ZendeRix.cs.PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(_PelbevanSet);
        }



        #endregion


        /// <summary>
        /// This reads the live active-location list. ReloadLocationList only raises the change
        /// notification.
        /// </summary>
        [JsonIgnore]
        public IList<LocationModel> _ActiveLocationList => ItemsModel._locationList.AllActiveLocations;
        public void ReloadLocationList()
        {
            OnPropertyChanged(nameof(_ActiveLocationList));
        }

        public string SelectedSaleLocationId
        {
            get => _selectedSaleLocationId;
            set
            {
                if (_selectedSaleLocationId == value) return;
                _selectedSaleLocationId = value;
                OnPropertyChanged(nameof(SelectedSaleLocationId));
            }
        }

        #endregion All Action and Commands
}
