/*
 * Backs an item-editing screen with command properties and their handlers, most of which read or
 * change the item held in ItemTemp and its moredetails. The image handlers run a fixed chain: pick
 * a file, read it as base64, upload it, then store the returned URL in the item's e-commerce
 * settings. The barcode handlers expand the shared BarcodeModel._barcodeList into one entry per
 * label. They then print either through a PRN printer or through a document template read from the
 * print folder. The bound properties raise change notifications, and setting AllowSales also saves
 * the general settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM : INotifyPropertyChanged
    {
        #region Commands
        /// <summary>
        /// Each command getter builds a new RelayCommand on every read, so the view gets a fresh
        /// command object each time it binds, always wrapping the same handler.
        /// </summary>
        [JsonIgnore]
        public ICommand LocationAddBtn { get { return new RelayCommand(new Action<object>(LocationAddClick)); } }

        [JsonIgnore]
        public ICommand SaleLocationAddBtn { get { return new RelayCommand(new Action<object>(SaleLocationAddClick)); } }
        [JsonIgnore]
        public ICommand SaleLocationRemoveBtn { get { return new RelayCommand<string>(new Action<string>(SaleLocationRemoveClick)); } }
        [JsonIgnore]
        public ICommand AddUoMBtn { get { return new RelayCommand(new Action<object>(AddUoMClick)); } }
        [JsonIgnore]
        public ICommand UoMSaveBtn { get { return new RelayCommand<UoMValue>(new Action<UoMValue>(UoMSaveClick)); } }
        [JsonIgnore]
        public ICommand UoMDeleteBtn { get { return new RelayCommand<UoMValue>(new Action<UoMValue>(UoMDeleteClick)); } }
        [JsonIgnore]
        public ICommand UoMEditBtn { get { return new RelayCommand<UoMValue>(new Action<UoMValue>(UoMEditClick)); } }
        /// <summary>
        /// AddCustGroupBtn and AddPriceGroupBtn wrap the same AddPriceGroupClick handler, so both
        /// run the customer-group flow.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand AddCustGroupBtn { get { return new RelayCommandAsync(new Func<object, Task>(AddPriceGroupClick)); } }
        [JsonIgnore]
        public IAsyncCommand AddPriceGroupBtn { get { return new RelayCommandAsync(new Func<object, Task>(AddPriceGroupClick)); } }
        [JsonIgnore]
        public ICommand ItemVariantEditBtn { get { return new RelayCommand<ItemVariant>(new Action<ItemVariant>(ItemVariantEditClick)); } }
        [JsonIgnore]
        public IAsyncCommand SearchBarcodeBtn { get { return new RelayCommandAsync(new Func<object, Task>(SearchBarcodeClick)); } }

        [JsonIgnore]
        public ICommand EditChildBtn { get { return new RelayCommand<CodeAdv>(new Action<CodeAdv>(EditChildClick)); } }
        [JsonIgnore]
        public ICommand DeleteChildBtn { get { return new RelayCommand<CodeAdv>(new Action<CodeAdv>(DeleteChildClick)); } }
        [JsonIgnore]
        public ICommand DeleteAddonBtn { get { return new RelayCommand<ItemsModel.ServiceCategory>(new Action<ItemsModel.ServiceCategory>(DeleteAddonClick)); } }
        [JsonIgnore]
        public ICommand EditPreprdItemBtn { get { return new RelayCommand<PreProductionModel>(new Action<PreProductionModel>(EditPreprdItemClick)); } }
        [JsonIgnore]
        public ICommand DeltPreproItemBtn { get { return new RelayCommand<PreProductionModel>(new Action<PreProductionModel>(DeltPreproItemClick)); } }
        [JsonIgnore]
        public ICommand DeltByproItemBtn { get { return new RelayCommand<PreProductionModel>(new Action<PreProductionModel>(DeltByproItemClick)); } }
        [JsonIgnore]
        public ICommand EditByprdItemBtn { get { return new RelayCommand<PreProductionModel>(new Action<PreProductionModel>(EditByprdItemClick)); } }

        [JsonIgnore]
        public ICommand PrintBarcodeBtn { get { return new RelayCommand(new Action<object>(PrintBarcodeClick)); } }
        [JsonIgnore]
        public IAsyncCommand ViewBarcodeBtn { get { return new RelayCommandAsync(new Func<object, Task>(OneViewBarcodeBtnClick)); } }
        [JsonIgnore]
        public ICommand CodeBarcodeBtn { get { return new RelayCommand(new Action<object>(CodeBarcodeClick)); } }
        [JsonIgnore]
        public ICommand SPricefromParentBtn { get { return new RelayCommand(new Action<object>(SPricefromParentClick)); } }
        /// <summary>
        /// The lambda ignores the command parameter and only calls PredictChildMRP.
        /// </summary>
        [JsonIgnore]
        public ICommand MRPfromParentBtn { get { return new RelayCommand(new Action<object>((o) => { PredictChildMRP(); })); } }
        /// <summary>
        /// Passes the current number of entries in CodeAdvList to CreateCode; with three child
        /// codes already listed it passes 3.
        /// </summary>
        [JsonIgnore]
        public ICommand CodeCreateBtn { get { return new RelayCommand(new Action<object>((o) => { codeAdvSingle.CreateCode(ItemTemp.moredetails.CodeAdvList.Count()); })); } }
        [JsonIgnore]
        public IAsyncCommand BrowseEvdavexImage { get { return new RelayCommandAsync(new Func<object, Task>(OnBrowseEvdavexImageClicked)); } }

        [JsonIgnore]
        public IAsyncCommand BrowseGalnorioImage { get { return new RelayCommandAsync(new Func<object, Task>(OnBrowseGalnorioImageClicked)); } }
        #endregion

        /// <summary>
        /// The dialog filter allows only jpg, jpeg, png and gif files, and Item1 of the returned
        /// tuple holds the chosen path.
        /// </summary>
        private async Task OnBrowseEvdavexImageClicked(object obj)
        {
            var result = await PelbeVanHelper2.GetService().OpenOpenFileDialog(
                "JPG Image|*.jpg|JPEG Image|*.jpeg|PNG Image|*.png|GIF Image|*.gif"
            );

            string filePath = result.Item1;
            // A blank path ends the handler before any file is read, so ImageUrl keeps its old
            // value.
            if (string.IsNullOrWhiteSpace(filePath)) return;

            string base64Image = ZendeRixHelper.OpenImageToBase64(filePath);

            // If the image cannot be turned into base64 text, nothing is uploaded.
            if (string.IsNullOrWhiteSpace(base64Image)) return;

            var uploadResult = await EvdavexHelper.UploadImageAsync(
                base64Image,
                "product"
            );

            // Any Evdavex upload failure leaves the image URL unchanged without a message.
            if (uploadResult == null || !uploadResult.IsSuccess || uploadResult.Data == null || string.IsNullOrWhiteSpace(uploadResult.Data.FullUrl)) return;

            // Only a successful upload with a non-blank FullUrl reaches this line.
            ItemTemp.moredetails.ecom.Evdavex.ImageUrl = uploadResult.Data.FullUrl;
        }

        /// <summary>
        /// Follows the same pick, encode and upload chain as the Evdavex handler, but checks Ok and
        /// Data.Url instead of IsSuccess and FullUrl.
        /// </summary>
        private async Task OnBrowseGalnorioImageClicked(object obj)
        {
            var result = await PelbeVanHelper2.GetService().OpenOpenFileDialog(
                "JPG Image|*.jpg|JPEG Image|*.jpeg|PNG Image|*.png|GIF Image|*.gif"
            );

            string filePath = result.Item1;
            if (string.IsNullOrWhiteSpace(filePath)) return;

            string base64Image = ZendeRixHelper.OpenImageToBase64(filePath);

            if (string.IsNullOrWhiteSpace(base64Image)) return;

            var uploadResult = await GalnorioHelper.UploadImageAsync(
                base64Image,
                "product"
            );

            // A failed Galnorio upload shows the service error, or "Upload failed" when there is no
            // result, and logs the whole result for debugging.
            if (uploadResult == null || !uploadResult.Ok || uploadResult.Data == null || string.IsNullOrWhiteSpace(uploadResult.Data.Url))
            {
                MessageBox2.GetService().ShowE(uploadResult?.Error ?? "Upload failed", "Galnorio", 2);
                MessageBox2.GetService().Debug(JsonConvert.SerializeObject(uploadResult), "Galnorio");
                return;
            }

            ItemTemp.moredetails.ecom.Galnorio.ImageUrl = uploadResult.Data.Url;
        }

        #region Private Commands

        private void SPricefromParentClick(object obj)
        {
            PredictChildSelling();
        }

        /// <summary>
        /// The current child code is added to the list first, and the name box is then cleared for
        /// the next entry.
        /// </summary>
        private void CodeBarcodeClick(object obj)
        {
            AddCodeAdvList();
            ItemChildName = "";
        }

        /// <summary>
        /// Needs a selected barcode template, and shows a prompt if there is none. Each step is
        /// awaited, so the barcode item is added before printing and the design is reloaded from
        /// RawjsonTxt1 only after printing.
        /// </summary>
        private async Task OneViewBarcodeBtnClick(object obj)
        {
            if (Selectedbarcode != null)
            {
                PrintbarVis = true;
                // BarcodeQty is text and is converted to an int here before being passed as the
                // label quantity.
                int numQty = ZendeRixHelper.ConvertToInt(BarcodeQty);
                await PelbeVanItemHelper.AddBarcodeItem(ItemTemp, ItemTemp.uidx, numQty, "");
                PrintBarcode2Tse();
                await LoadJson(RawjsonTxt1);
            }
            else
            {
                MessageBox2.GetService().ShowN("please select barcode name", "", 2);
            }
        }

        /// <summary>
        /// DesignName is the bare file name, so "print/label1.json" gives "label1". The old print
        /// list is disposed before the deserialized one replaces it, and ReloadView then refreshes
        /// the raw JSON text from it.
        /// </summary>
        public async Task LoadJson(string _filename)
        {
            string data = await ZendeRixHelper.FromFileAsync(_filename);
            DesignName = Path.GetFileNameWithoutExtension(_filename);
            PrintDesignModel._PrintList.Dispose();
            PrintDesignModel._PrintList = JsonConvert.DeserializeObject<PrintDesignModel.PrintModelList>(data);
            ReloadView();
        }

        private void ReloadView()
        {
            // Serializes the print list again with indentation and the shared settings, so
            // _Rawjson and RawjsonTxt show the same normalized text.
            PrintDesignModel._Rawjson = JsonConvert.SerializeObject(PrintDesignModel._PrintList, Formatting.Indented, ZendeRixHelper.JsonSettings);
            RawjsonTxt = PrintDesignModel._Rawjson;
        }

        /// <summary>
        /// Each entry in the shared barcode list is copied once per unit of Qty. Entries with Qty 2
        /// and 3 give five labels, and an entry with Qty 0 adds none.
        /// </summary>
        public void PrintBarcode2Tse()
        {
            try
            {
                BarcodeModel.BarcodeList _barcodeListx = new();
                foreach (var sin in BarcodeModel._barcodeList.Data)
                    for (int i = 1; i <= sin.Qty; i++)
                        _barcodeListx.Data.Add(sin.ShallowCopy());
                // If every Qty is zero or the list is empty, nothing is printed.
                if (_barcodeListx.Data.Count == 0)
                    return;
                // The PRN path prints the expanded list directly. Otherwise the template file is
                // read, and labels print only when PrintMethod is exactly "document".
                if (SettingsModel._PelbevanSet.UsePrnForBarcode(Selectedbarcode?.fileName))
                    PrintBulid2.GetService().PrnPrint(_barcodeListx);
                else
                {
                    // The template path is relative to the working directory, under the print
                    // folder.
                    string xml = File.ReadAllText("print/" + Selectedbarcode.fileName);
                    if (SettingsModel._PelbevanSet.PrintMethod == "document")
                    {
                        PrintBulid.PrintBarcodeDocAll(xml, SettingsModel._PelbevanSet.BarcodePrinter, _barcodeListx.Data.ToDataTablex1(), true);
                    }
                }

                _barcodeListx.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message, "barcode");
            }
        }

        /// <summary>
        /// Runs only with a selected template and a non-empty BarcodeQty. Unlike the view handler,
        /// it adds no barcode item and reloads no design, so it prints whatever is already in the
        /// shared list.
        /// </summary>
        private void PrintBarcodeClick(object obj)
        {
            if (Selectedbarcode != null && !string.IsNullOrEmpty(BarcodeQty))
            {
                PrintBarcode2Tse1();
            }
        }

        /// <summary>
        /// Matches PrintBarcode2Tse except that the PRN print runs inside RunWithFormatProfile for
        /// the selected template, and the document print passes false as its last argument.
        /// </summary>
        public void PrintBarcode2Tse1()
        {
            try
            {
                BarcodeModel.BarcodeList _barcodeListx = new();
                foreach (var sin in BarcodeModel._barcodeList.Data)
                    for (int i = 1; i <= sin.Qty; i++)
                        _barcodeListx.Data.Add(sin.ShallowCopy());
                if (_barcodeListx.Data.Count == 0)
                    return;
                if (SettingsModel._PelbevanSet.UsePrnForBarcode(Selectedbarcode?.fileName))
                {
                    PrnTemplateHelper.RunWithFormatProfile(Selectedbarcode?.fileName, delegate
                    {
                        PrintBulid2.GetService().PrnPrint(_barcodeListx);
                    });
                }
                else
                {
                    string xml = File.ReadAllText("print/" + Selectedbarcode.fileName);
                    if (SettingsModel._PelbevanSet.PrintMethod == "document")
                    {
                        PrintBulid.PrintBarcodeDocAll(xml, SettingsModel._PelbevanSet.BarcodePrinter, _barcodeListx.Data.ToDataTablex1(), false);
                    }
                }

                _barcodeListx.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message, "barcode");
            }
        }



        /// <summary>
        /// These production handlers ignore a null row and pass the rest to the matching method on
        /// moredetails.production.
        /// </summary>
        private void EditByprdItemClick(PreProductionModel obj)
        {
            if (obj != null)
                ItemTemp.moredetails.production.EditByPrd(obj);
        }

        private void DeltByproItemClick(PreProductionModel obj)
        {
            if (obj != null)
                ItemTemp.moredetails.production.DeleteByPrd(obj);
        }

        private void DeltPreproItemClick(PreProductionModel obj)
        {
            if (obj != null)
                ItemTemp.moredetails.production.removeprep(obj);
        }

        private void EditPreprdItemClick(PreProductionModel obj)
        {
            if (obj != null)
                ItemTemp.moredetails.production.editprep(obj);
        }

        private void DeleteAddonClick(ItemsModel.ServiceCategory obj)
        {
            if (obj != null)
                ItemTemp.moredetails.RemoveSCat(obj);
        }

        /// <summary>
        /// Declared async void so it fits the Action delegate of its command. A confirmed delete
        /// only sets the delete flag, and the child stays in CodeAdvList.
        /// </summary>
        private async void DeleteChildClick(CodeAdv obj)
        {
            if (obj == null)
                return;
            var result = await MessageBox2.GetService().ShowMD("Are you sure want to delete " + obj.Name + "?", "Confirm Delete", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
                obj.delete = true;
        }

        /// <summary>
        /// The original child is taken out of CodeAdvList, and a copy marked IsEdit is loaded into
        /// codeAdvSingle and the name box. Until it is added again, the edited child exists only in
        /// codeAdvSingle.
        /// </summary>
        private void EditChildClick(CodeAdv obj)
        {
            if (obj == null)
                return;
            CodeAdv codeAdvShallowCopy = obj.ShallowCopy();
            ItemTemp.moredetails.CodeAdvList.Remove(obj);

            codeAdvShallowCopy.IsEdit = true;
            ItemChildName = codeAdvShallowCopy.Name;
            codeAdvSingle = codeAdvShallowCopy;
        }

        private async Task SearchBarcodeClick(object obj)
        {
            await SearchBarcode();
        }

        /// <summary>
        /// OpenAddVariants is toggled on every call, even when obj is null.
        /// </summary>
        private void ItemVariantEditClick(ItemVariant obj)
        {
            // VType is captured before the variant copy and the tax sync, and written back
            // afterwards, so Variant.VType keeps its value through both.
            string vType = ItemTemp.moredetails.Variant.VType;
            OpenAddVariants = !OpenAddVariants;
            ItemVariant itemVariant = obj;
            if (itemVariant != null)
                ItemTemp.moredetails.itemVariant = itemVariant.ShallowCopy();
            ItemTemp.SyncItemVariantTax();
            ItemTemp.moredetails.Variant.VType = vType;
        }

        /// <summary>
        /// The order matters: after the group dialog, the customer-group update runs, then the
        /// group list reloads, and only then does GroupPriceChanged read the result.
        /// </summary>
        private async Task AddPriceGroupClick(object obj)
        {
            PelbeVanMainHelper2.GetService().GroupnameAdd(GroupPriceType.CustomerGroup);
            await ItemsModel._priceGroupList.CustomerGroupUpdated();
            await ItemsModel._priceGroupList.ReloadGroupList();
            GroupPriceChanged();
        }

        /// <summary>
        /// The UoM handlers have no null check and act directly on the given row. Editing only sets
        /// its IsEdit flag.
        /// </summary>
        private void UoMEditClick(UoMValue obj)
        {
            obj.IsEdit = true;
        }

        private void UoMDeleteClick(UoMValue obj)
        {
            ItemTemp.moredetails.UoM.Remove(obj);
        }

        private void UoMSaveClick(UoMValue obj)
        {
            ItemTemp.moredetails.SaveUoM(obj);
        }

        private void AddUoMClick(object obj)
        {
            // The new temporary unit starts from the item's current Quantityin, VAT and
            // CessPercent, with an empty string as its second argument.
            ItemTemp.moredetails.AddTempUoM(ItemTemp.Quantityin, "", ItemTemp.VAT, CessPercent);
        }

        private void LocationAddClick(object obj)
        {
            // A new location starts with AllowSales already set, and the active locations are
            // reloaded after the location window returns.
            LocationModel locationModel = new();
            locationModel.locationMore.AllowSales = true;
            PelbeVanMainHelper2.GetService().StockTransferLocation(locationModel, LocationWindowType.Location);
            LoadActiveLocation();
        }

        private void ChildAddClick(object obj)
        {
            AddCodeAdvList();
            // childQtySelectedIndex is optional and is invoked only when something is assigned to
            // it.
            childQtySelectedIndex?.Invoke();
        }

        private async Task StockAdjustClick(object obj)
        {
            // Returns at once when EditUID is empty. Initialize is awaited so the adjustment
            // window opens with a view model already loaded for this item.
            if (ItemTemp.EditUID == "") return;
            StockAdjustmentVM _vm = new();
            await _vm.Initialize(ItemTemp);
            PelbeVanMainHelper2.GetService().StockAdjustment(_vm);
        }

        private void StatementClick(object obj)
        {
            if (ItemTemp.EditUID == "") return;
            PelbeVanItemHelper2.GetService().itemStatement(ItemTemp.EditUID);
        }

        private void DeleteImageClick(object obj)
        {
            // The image file name is uidx, a hyphen and the item name; uidx "12" and name "Tea"
            // give pics\12-Tea.png. Fname is cleared whether or not the file existed.
            string file = ItemTemp.uidx + "-" + ItemTemp.Name;
            if (System.IO.File.Exists("pics\\" + file + ".png"))
            {
                System.IO.File.Delete("pics\\" + file + ".png");
            }
            ItemTemp.moredetails.img.Fname = "";
        }

        private void ManageAddOnClick(object obj)
        {
            // An empty addon title shows an alert, moves focus to the title box, and adds nothing.
            if (SCatTemp.Desc == "")
            {
                MessageBox2.GetService().Alert("Addon title cannot be empty!", "Empty Title", MessageType.Notification);
                txtAddonTitleFocus?.Invoke();
                return;
            }
            // The list gets a shallow copy of SCatTemp, and SCatTemp is then disposed.
            ItemTemp.moredetails.AddSCat(SCatTemp.ShallowCopy());
            SCatTemp.Dispose();
        }


        private void AddbyprdClick(object obj)
        {
            ItemTemp.moredetails.production.ItemByPrdAdd();
        }

        private void DltMultiPriceClick(object obj)
        {
            // With no multi-price row selected, nothing is removed.
            if (ItemTemp.moredetails.SelectedMultiPrice == null) return;
            ItemTemp.moredetails.multiPrice.Remove(ItemTemp.moredetails.SelectedMultiPrice);
        }

        private void GoogleUploadBtnClick(object obj)
        {
            PelbeVanItemHelper2.GetService().ImageUploadOnGoogle(ItemTemp);
        }

        private async Task TranslateClick(object obj)
        {
            // Falls back to "en" when no target language is chosen, and returns if ItemName is
            // blank.
            string lang = "en";
            if (ItemTranslateLang != null)
            {
                lang = ItemTranslateLang;
            }

            if (string.IsNullOrWhiteSpace(ItemName))
                return;

            CultureInfo cultureEnglish = new CultureInfo("en-US", false);
            TextInfo textInfo = cultureEnglish.TextInfo;
            TextInfo targetTextInfo = CultureInfo.CurrentCulture.TextInfo;
            // Title-casing uses en-US rules, so "green tea" becomes "Green Tea", while a fully
            // upper-case word such as "ABC" stays as it is.
            var input = textInfo.ToTitleCase(ItemName);
            StockdetailsMd stock = ItemTemp.moredetails.StockDetails;

            // The source language is left to auto-detection, and the translated text becomes the
            // stock nickname.
            string output = await PelbeVanHelper1.TranslateText(input, "auto", lang);
            stock.nick = output;
        }

        private void preprodAddClick(object obj)
        {
            ItemTemp.moredetails.production.ItemprePrdAdd();

            // After each preparation row is added, the item cost is reset to the sum of TotalBp
            // over all rows; rows of 40 and 25 set the cost to 65.
            var totalCost = ItemTemp.moredetails.production.prePrd.Sum(x => x.TotalBp);
            ItemTemp.cost = totalCost;
            ItemTemp.moredetails.production.PreProdTemp.SelectItemPreProd = new ItemsMain();
            PreprodItemTxtFocus?.Invoke();
        }

        private void UploadClick(object obj)
        {
            PelbeVanItemHelper2.GetService().ImageUploadOnFolder(ItemTemp);
        }

        private void GroupPriceAddClick(object obj)
        {
            // Either a customer group or a price group must be chosen, and a price of 0 is
            // rejected. Each failure moves focus to the field at fault instead of adding the
            // price.
            if (TempMultiPrice.GroupPrice == null && TempMultiPrice.PriceGroup == null)
            {
                MessageBox2.GetService().ShowN("Please select atleast one", "", 2);
                CustomerGroupFocus?.Invoke();
            }
            else if (TempMultiPrice.GPrice.ToString() == "" || TempMultiPrice.GPrice == 0)
            {
                MessageBox2.GetService().ShowN("Selling price should not be zero", "", 2);
                GPriceFocus?.Invoke();
            }
            else
                AddMultiPrice();
        }

        private async Task SubCatClick(object obj)
        {
            // The new DepartmentVM is seeded with the item's current category, and an empty
            // category stops before the category window opens.
            string filter = ItemTemp.Category; //maincategory txt
            DepartmentVM departmentVM = new();
            departmentVM.ItemCat.TempMain.Category = filter; //setting temp main cat txt

            if (string.IsNullOrEmpty(filter))
                return;

            PelbeVanItemHelper2.GetService().AddNewMainCategory(departmentVM);
        }

        private void CloseClick(object obj)
        {
            CloseFn?.Invoke();
        }

        private void SupPlusClick(object obj)
        {
            PelbeVanMainHelper2.GetService().addsuppiler();
        }

        private async Task DeptPlusClick(object obj)
        {
            DepartmentVM departmentVM = new();
            PelbeVanItemHelper2.GetService().AddNewDepartment(departmentVM);
        }

        #endregion

        #region Meta LIst

        /// <summary>
        ///  return AvailableUoMList
        /// </summary>
        [JsonIgnore]
        public IEnumerable<ItemsModel.UnitOfMeasure> AvailableUoMList => _qtyInList.UnitsInDB.ToList();
        /// <summary>
        /// AvailableUoMList is computed from _qtyInList.UnitsInDB on each read, so raising its
        /// change notification makes bindings fetch the list again.
        /// </summary>
        public void RefreshAvailableUoMList()
        {
            OnPropertyChanged("AvailableUoMList");
        }

        private void QtyinPlusClick(object obj)
        {
            // The item's Quantityin is saved before the quantity-unit dialog and restored after
            // it, and the unit list is then refreshed.
            string backUpTax = ItemTemp.Quantityin;
            PelbeVanMainHelper2.GetService().AddQuantityIn();
            ItemTemp.Quantityin = backUpTax;
            ItemTemp.AvailableUoMListChange();
        }

        private async Task SaveClick(object obj)
        {
            // The screen closes only when SaveItems reports success.
            if (await SaveItems())
                CloseFn?.Invoke();
        }




        /// <summary>
        ///  return AllowSales
        /// </summary>
        [JsonIgnore]
        public bool AllowSales
        {
            get => _allowSales;
            // Only a real change runs OnAllowSalesChanged, so setting the same value does not
            // write the settings again.
            set
            {
                if (_allowSales != value)
                {
                    _allowSales = value;
                    OnAllowSalesChanged();
                }
            }
        }

        private void OnAllowSalesChanged()
        {
            OnPropertyChanged(nameof(AllowSales));
            // The item stores the flag as the text "1" or "0". The same value also becomes
            // AlwaysIsSale and is saved to general settings at once.
            ItemTemp.isSale = _allowSales ? "1" : "0";
            SettingsModel._PelbevanSet.AlwaysIsSale = AllowSales;
            PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        }


        /// <summary>
        ///  return _ActiveLocationList
        /// </summary>
        [JsonIgnore]
        public IList<LocationModel> _ActiveLocationList => ItemsModel._locationList.StockTrasferLocations;
        public void ReloadLocationList()
        {
            OnPropertyChanged(nameof(_ActiveLocationList));
        }


        public string SelectedSaleLocationId
        {
            get => _selectedSaleLocationId;
            set
            {
                if (_selectedSaleLocationId != value)
                {
                    _selectedSaleLocationId = value;
                    OnPropertyChanged(nameof(SelectedSaleLocationId));
                }
            }
        }

        /// <summary>
        /// Each id in LocationIdList is matched to the first active location whose Id equals it or
        /// whose LocId is "LC_" plus it, so id "5" matches LocId "LC_5". Ids with no match are
        /// dropped, the order of LocationIdList is kept, and a missing item or list gives an empty
        /// sequence.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<LocationModel> SaleLocationItems =>
            ItemTemp?.moredetails?.LocationIdList
                   ?.Select(id => ItemsModel._locationList.ActiveLocations
                       .FirstOrDefault(l => l.Id == id || l.LocId == "LC_" + id))
                   .Where(l => l != null)
                   .Select(l => l)
            ?? Enumerable.Empty<LocationModel>();

        public void RefreshSaleLocations()
        {
            OnPropertyChanged(nameof(SaleLocationItems));
        }

        private void SaleLocationAddClick(object obj)
        {
            // Does nothing for a blank selection, a missing moredetails or an id already in the
            // list. After an add, the selection is cleared.
            if (string.IsNullOrWhiteSpace(SelectedSaleLocationId) || ItemTemp?.moredetails == null)
                return;
            if (ItemTemp.moredetails.LocationIdList.Contains(SelectedSaleLocationId))
                return;
            ItemTemp.moredetails.LocationIdList.Add(SelectedSaleLocationId);
            OnPropertyChanged(nameof(SaleLocationItems));
            SelectedSaleLocationId = "";
        }

        private void SaleLocationRemoveClick(string locId)
        {
            // Removes the first matching id, and a blank id is ignored. SaleLocationItems is
            // notified so the list is rebuilt from the remaining ids.
            if (string.IsNullOrWhiteSpace(locId) || ItemTemp?.moredetails == null)
                return;
            ItemTemp.moredetails.LocationIdList.Remove(locId);
            OnPropertyChanged(nameof(SaleLocationItems));
        }

        #endregion

        public ItemsMain ItemTemp
        {
            get { return _itemMain; }
            set
            {
                // Compares references, so OnItemsTempChanged runs only when a different item
                // object is assigned.
                if (_itemMain == value) return;
                _itemMain = value;
                OnItemsTempChanged();
            }
        }


        public double Stock
        {
            get => _Stock;
            set
            {
                if (_Stock != value)
                {
                    _Stock = value;
                    OnPropertyChanged(nameof(Stock));
                }
            }
        }
        public double Instock
        {
            get => _Instock;
            set
            {
                if (_Instock != value)
                {
                    _Instock = value;
                    OnPropertyChanged(nameof(Instock));
                }
            }
        }
        public double Outstock
        {
            get => _Outstock;
            set
            {
                if (_Outstock != value)
                {
                    _Outstock = value;
                    OnPropertyChanged(nameof(Outstock));
                }
            }
        }
        [JsonIgnore]
        public List<StockAvailableModel> TempStockAvailable
        {
            // Created on first read, so the getter never returns null, even after null has been
            // assigned.
            get { return _tempStockAvailable ??= new List<StockAvailableModel>(); }
            set
            {
                if (_tempStockAvailable == value)
                    return;
                _tempStockAvailable = value;
                OnPropertyChanged(nameof(TempStockAvailable));
            }
        }

        /// <summary>
        /// Reads and writes ItemTemp.Name directly, so ItemTemp must be set. A changed name also
        /// sets IsBulkEdit.
        /// </summary>
        [JsonIgnore]
        public string BulkName
        {
            get
            {
                return ItemTemp.Name;
            }
            set
            {
                if (ItemTemp.Name != value)
                {
                    ItemTemp.Name = value;
                    OnPropertyChanged(nameof(BulkName));
                    IsBulkEdit = true;
                }
            }
        }
    }
}
