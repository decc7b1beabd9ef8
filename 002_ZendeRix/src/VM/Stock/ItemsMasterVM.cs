/*
 * Backs the item master editor. The view model holds a working copy of one item (ItemTemp) and
 * mirrors its name, HSN text, type, tax, MRP, cess and unit into bindable properties. Each mirror
 * pushes edits back into the item and into the child-code, add-on and group-price drafts. Commands
 * edit child codes, units, add-ons, production lines, sale locations, rental slabs, images and
 * barcode printing. A bulk grid can host instances and route quantity-in, supplier, category and
 * VAT edits through the host's cascade. LoadData or InitializeItemMasterAgainstConfig runs after
 * construction, and SaveItems checks the item, stores it through SaveSync, then updates the list
 * and online feeds.
 */
using ZendeRix.Constants;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.PProduction;
using static ZendeRix.Models.SupplierModel;
using Microsoft.Win32;
using System.Text.Encodings.Web;
using Google.Protobuf.WellKnownTypes;
using Newtonsoft.Json.Converters;
using MySqlConnector;
using PdfSharp.Pdf;
using ZendeRix.VM.Settings;
using System.Data;
using System.Reflection.Metadata;
using ZendeRix.Models.ClearTax;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using Microsoft.VisualBasic;
using static ZendeRix.Models.SettingsModel;
using Newtonsoft.Json.Linq;
using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using LiveChartsCore.Geo;
using LiveChartsCore.Kernel.Sketches;
using MySqlX.XDevAPI.Common;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities;
using RestSharp;
using ZendeRix.Models.SalesModel;
using System.Text.Json;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Globalization;
using System.IO;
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



using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace ZendeRix.VM.Stock;
public partial class ItemsMasterVM : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged for the calling member by default. Many handlers below pass nameof of
    /// another property, because one edit often changes what several bindings must show.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The item master over a copy of the given item (a new, empty item for null). The child
    /// code, service category and group price being entered exist before the item is set, since
    /// setting it fills them.
    /// </summary>
    public ItemsMasterVM(ItemsMain item)
    {
        // The three drafts must exist first. Assigning ItemTemp runs OnItemsTempChanged, which
        // sets ItemName, MRP, SalesTax and Quantityin, and those setters write into codeAdvSingle,
        // SCatTemp and TempMultiPrice. With the drafts unset, that first assignment would
        // dereference null.
        codeAdvSingle = new CodeAdv();
        SCatTemp = new ServiceCategory();
        TempMultiPrice = new MultiPrice();
        ItemTemp = item?.ShallowCopy() ?? new ItemsMain();
        // An item with no UID is not stored yet: its save inserts it under a new UID.
        if (string.IsNullOrEmpty(ItemTemp.UID)) ItemTemp.IsTempUID = true;
    }

    #region All Action and Commands

    /// <summary>
    /// Every command property builds a new command object on each read, so a binding gets a fresh
    /// instance whenever it evaluates. The handlers keep no state of their own; they act on
    /// ItemTemp and the draft objects held by the view model.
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
    /// AddCustGroupBtn and AddPriceGroupBtn both run AddPriceGroupClick, which always opens the
    /// group editor for the customer-group type whichever button was pressed.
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
    /// CreateCode receives the current number of child codes, the same count that AddCodeAdvList
    /// and the load methods pass when they reset the draft.
    /// </summary>
    [JsonIgnore]
    public ICommand CodeCreateBtn => new RelayCommand(o => { codeAdvSingle.CreateCode(ItemTemp.moredetails.CodeAdvList.Count()); });

    /// <summary>
    /// The three browse commands each upload a picked image and store the returned address in one
    /// channel's ImageUrl under moredetails.ecom; each returns quietly when the file dialog is
    /// cancelled.
    /// </summary>
    [JsonIgnore]
    public IAsyncCommand BrowseEvdavexImage => new RelayCommandAsync(OnBrowseEvdavexImageClicked);
    [JsonIgnore]
    public IAsyncCommand BrowseGalnorioImage => new RelayCommandAsync(OnBrowseGalnorioImageClicked);
    [JsonIgnore]
    public IAsyncCommand BrowsePelneNexImage => new RelayCommandAsync(OnBrowsePelneNexImageClicked);

    /// <summary>
    /// Uploads by file path and stores the returned address. On failure the service message is
    /// shown, or a default text when the message is empty, and the stored ImageUrl is left
    /// unchanged.
    /// </summary>
    private async Task OnBrowsePelneNexImageClicked(object obj)
    {
        // Only the path from the dialog's returned tuple is used; a blank path means no file was
        // chosen, and nothing is uploaded.
        var (filePath, _) = await PelbeVanHelper2.GetService().OpenOpenFileDialog("Images|*.jpg;*.jpeg;*.png;*.webp");

        if (string.IsNullOrWhiteSpace(filePath))
            return;

        // Jalrarix Galleria takes the file path directly. The other two uploads send a base64
        // string.
        var result = await PelneNexHelper.UploadImageAsync(filePath, default);

        // A failed result and a success that carries no address are both treated as failure, so an
        // empty string never replaces a stored image address.
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.Data))
        {
            ZendeRix.cs.MessageBox2.GetService().ShowE(string.IsNullOrEmpty(result.Message) ? "Jalrarix Galleria did not return an image URL." : result.Message, "Jalrarix Galleria");
            return;
        }

        ItemTemp.moredetails.ecom.PelneNex.ImageUrl = result.Data;
    }


    /// <summary>
    /// Converts the file to base64 before the upload. Unlike the other two uploads, a missing,
    /// unsuccessful or address-less result shows no message; the method just returns and keeps the
    /// old ImageUrl.
    /// </summary>
    private async Task OnBrowseEvdavexImageClicked(object obj)
    {
        var (filePath, _) = await PelbeVanHelper2.GetService().OpenOpenFileDialog("JPG Image|*.jpg|JPEG Image|*.jpeg|PNG Image|*.png|GIF Image|*.gif");
        if (string.IsNullOrWhiteSpace(filePath)) return;

        var base64 = ZendeRixHelper.OpenImageToBase64(filePath);
        if (string.IsNullOrWhiteSpace(base64)) return;

        var result = await EvdavexHelper.UploadImageAsync(base64, "product");
        // The test result?.IsSuccess != true covers both a null result and IsSuccess false in one
        // comparison.
        if (result?.IsSuccess != true || result.Data is null || string.IsNullOrWhiteSpace(result.Data.FullUrl))
            return;

        ItemTemp.moredetails.ecom.Evdavex.ImageUrl = result.Data.FullUrl;
    }

    /// <summary>
    /// Follows the same base64 route as the previous upload. A failure shows the returned error, or
    /// "Upload failed" when there is none, and also passes the whole serialized response to Debug.
    /// </summary>
    private async Task OnBrowseGalnorioImageClicked(object obj)
    {
        var (filePath, _) = await PelbeVanHelper2.GetService().OpenOpenFileDialog("JPG Image|*.jpg|JPEG Image|*.jpeg|PNG Image|*.png|GIF Image|*.gif");
        if (string.IsNullOrWhiteSpace(filePath)) return;

        var base64 = ZendeRixHelper.OpenImageToBase64(filePath);
        if (string.IsNullOrWhiteSpace(base64)) return;

        var up = await GalnorioHelper.UploadImageAsync(base64, "product");
        if (up == null || !up.Ok || up.Data == null || string.IsNullOrWhiteSpace(up.Data.Url))
        {

            ZendeRix.cs.MessageBox2.GetService().ShowE(up?.Error ?? "Upload failed", "Galnorio");
            ZendeRix.cs.MessageBox2.GetService().Debug(JsonConvert.SerializeObject(up), "Galnorio");


            return;
        }

        ItemTemp.moredetails.ecom.Galnorio.ImageUrl = up.Data.Url;
    }
    /// <summary>
    /// PredictChildSelling sets the child draft's price to its qty times the parent SellingPrice;
    /// for example qty 6 and a selling price of 12.5 give a child price of 75.
    /// </summary>
    private void SPricefromParentClick(object obj)
    {
        PredictChildSelling();

    }
    /// <summary>
    /// Clearing ItemChildName also blanks codeAdvSingle.Name through TranslateItemChildName. This
    /// happens whether or not AddCodeAdvList accepted the draft.
    /// </summary>
    private void CodeBarcodeClick(object obj)
    {
        AddCodeAdvList();
        ItemChildName = "";
    }


    /// <summary>
    /// Preview flow: shows the print panel, queues this item in the barcode list with the quantity
    /// parsed from BarcodeQty, prints through PrintBarcode2Tse, then loads the design file named by
    /// RawjsonTxt1 into the raw JSON view. Without a chosen template it only asks for one.
    /// </summary>
    private async Task OneViewBarcodeBtnClick(object obj)
    {
        if (Selectedbarcode != null)
        {
            PrintbarVis = true;
            int quantity = ZendeRixHelper.ConvertToInt(BarcodeQty);
            await PelbeVanItemHelper.AddBarcodeItem(ItemTemp, ItemTemp.uidx, quantity, "");
            PrintBarcode2Tse();
            await LoadJson(RawjsonTxt1);
        }
        else
        {
            ZendeRix.cs.MessageBox2.GetService().ShowN("please select barcode name", "");
        }
    }
    /// <summary>
    /// Reads a print design file and replaces the static PrintDesignModel._PrintList with its
    /// deserialized content, then refreshes the JSON text. DesignName is the file name without
    /// folder or extension, so a path ending in label.json gives label.
    /// </summary>
    public async Task LoadJson(string _filename)
    {

        string selectedpath1 = await ZendeRixHelper.FromFileAsync(_filename);
        DesignName = System.IO.Path.GetFileNameWithoutExtension(_filename);
        PrintDesignModel._PrintList.Dispose();
        PrintDesignModel._PrintList = Newtonsoft.Json.JsonConvert.DeserializeObject<PrintDesignModel.PrintModelList>(selectedpath1);
        ReloadView();
    }
    /// <summary>
    /// Serializes the static print list back to indented JSON with the shared serializer settings.
    /// The result is kept in PrintDesignModel._Rawjson and copied into RawjsonTxt for the view.
    /// </summary>
    private void ReloadView()
    {

        PrintDesignModel._Rawjson = JsonConvert.SerializeObject(PrintDesignModel._PrintList, Newtonsoft.Json.Formatting.Indented, ZendeRixHelper.JsonSettings);
        RawjsonTxt = PrintDesignModel._Rawjson;
    }
    /// <summary>
    /// Expands the static barcode queue so each entry appears Qty times: an entry with Qty 3
    /// becomes three copies, and Qty 0 or less adds none. An empty expansion returns without
    /// printing. Any exception is reported in a message box rather than thrown.
    /// </summary>
    public void PrintBarcode2Tse()
    {
        try
        {
            BarcodeModel.BarcodeList _barcodeListx = new BarcodeModel.BarcodeList();
            foreach (var bcode in BarcodeModel._barcodeList.Data)
                for (int i = 1; i <= bcode.Qty; i++)
                    _barcodeListx.Data.Add(bcode.ShallowCopy());

            if (_barcodeListx.Data.Count == 0)
                return;

            // The chosen template's file name decides the route: PRN printing, or reading the
            // template text from the print folder and printing it as a document with the final
            // flag set to true.
            if (_PelbevanSet.UsePrnForBarcode(Selectedbarcode?.fileName))
            {
                PrintBulid2.GetService().PrnPrint(_barcodeListx);
            }
            else
            {
                string labelTemplate = System.IO.File.ReadAllText("print/" + Selectedbarcode.fileName);
                if (_PelbevanSet.PrintMethod == "document")
                {
                    PrintBulid.PrintBarcodeDocAll(labelTemplate, _PelbevanSet.BarcodePrinter, ZendeRixHelper.ToDataTablex1<ZendeRix.Models.BarcodeModel.BarcodeSingle>(_barcodeListx.Data), true);
                }
            }
            _barcodeListx.Dispose();

        }
        catch (Exception ex)
        {
            ZendeRix.cs.MessageBox2.GetService().ShowMD(ex.Message, "barcode", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
        }
    }
    /// <summary>
    /// Prints only when a template is chosen and a quantity string was typed. The quantity text
    /// itself is not read here; the copies come from each queued entry's Qty.
    /// </summary>
    private void PrintBarcodeClick(object obj)
    {
        if (Selectedbarcode != null)
        {
            if (!string.IsNullOrEmpty(BarcodeQty))
                PrintBarcode2Tse1();
        }
    }
    /// <summary>
    /// Uses the same expansion and routing as PrintBarcode2Tse, with two differences. The PRN print
    /// runs inside the template's format profile through RunWithFormatProfile, and the document
    /// print passes false as its final flag.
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
                // The print call is wrapped so that RunWithFormatProfile can apply the template's
                // profile around it; the expanded list is captured by the lambda.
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
    /// <summary>
    /// The four production handlers ignore a null row and pass the row to the item's production
    /// model, which owns the by-product and preparation lists.
    /// </summary>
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

    /// <summary>
    /// Removal goes through RemoveSCat on moredetails, the counterpart of the AddSCat call made by
    /// ManageAddOnClick.
    /// </summary>
    private void DeleteAddonClick(ServiceCategory obj)
    {
        if (obj != null)
        {
            ItemTemp.moredetails.RemoveSCat(obj);
        }
    }
    /// <summary>
    /// After a Yes, the child is only flagged with delete = true. The row stays in CodeAdvList
    /// carrying the flag, and any other answer leaves it untouched.
    /// </summary>
    private async void DeleteChildClick(CodeAdv obj)
    {
        if (obj == null)
            return;

        var response = await ZendeRix.cs.MessageBox2.GetService().ShowMD("Are you sure want to delete " + obj.Name + "?", "Confirm Delete", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None, false, "", "", "");
        if (response == Constants.MessageBoxResult.Yes)
        {
            obj.delete = true;
        }
    }
    /// <summary>
    /// Takes a child out of the list for editing. A copy becomes the draft with IsEdit set and the
    /// listed row is removed, so the child is back in the list only once AddCodeAdvList adds the
    /// draft again.
    /// </summary>
    private void EditChildClick(CodeAdv obj)
    {
        if (obj == null)
            return;

        var _code = obj.ShallowCopy();
        ItemTemp.moredetails.CodeAdvList.Remove(obj);
        _code.IsEdit = true;
        // ItemChildName is set while the old draft is still current, so its Name write lands on
        // the old draft. The copy already carries the name.
        ItemChildName = _code.Name;
        codeAdvSingle = _code;
    }
    private async Task SearchBarcodeClick(object obj)
    {
        await SearchBarcode();
    }
    /// <summary>
    /// Toggles the variant editor and, given a row, loads a copy of it into itemVariant. VType is
    /// saved first and written back last, so the row load and SyncItemVariantTax leave the variant
    /// type string as it was.
    /// </summary>
    private void ItemVariantEditClick(ZendeRix.Models.InvetoryModel.ItemVariant obj)
    {
        string _type = ItemTemp.moredetails.Variant.VType;
        OpenAddVariants = !OpenAddVariants;
        if (obj != null) ItemTemp.moredetails.itemVariant = obj.ShallowCopy();
        ItemTemp.SyncItemVariantTax();
        ItemTemp.moredetails.Variant.VType = _type;
    }
    /// <summary>
    /// Opens the group editor, then refreshes in order: CustomerGroupUpdated, then ReloadGroupList,
    /// then GroupPriceChanged. The last step makes the bindings re-read CustomerGroupList and
    /// GroupPriceList.
    /// </summary>
    private async Task AddPriceGroupClick(object obj)
    {
        PelbeVanMainHelper2.GetService().GroupnameAdd(Constants.GroupPriceType.CustomerGroup);
        await ItemsModel._priceGroupList.CustomerGroupUpdated();
        await ItemsModel._priceGroupList.ReloadGroupList();
        GroupPriceChanged();
    }
    /// <summary>
    /// Unit rows are edited in place. Edit only flags the row, Save hands it to SaveUoM on
    /// moredetails, and Delete removes it from the UoM list straight away.
    /// </summary>
    private void UoMEditClick(UoMValue obj) => obj.IsEdit = true;
    private void UoMDeleteClick(UoMValue obj) => ItemTemp.moredetails.UoM.Remove(obj);
    private void UoMSaveClick(UoMValue obj) => ItemTemp.moredetails.SaveUoM(obj);
    /// <summary>
    /// A new unit row starts from the item's current unit, its VAT and the view model's cess
    /// percent, with an empty second argument.
    /// </summary>
    private void AddUoMClick(object obj)
    {
        ItemTemp.moredetails.AddTempUoM(ItemTemp.Quantityin, "", ItemTemp.VAT, CessPercent);
    }
    /// <summary>
    /// New locations start with sales allowed. LoadActiveLocation is called here without await, so
    /// the list refresh may complete after this handler returns.
    /// </summary>
    private void LocationAddClick(object obj)
    {
        var l = new LocationModel();
        l.locationMore.AllowSales = true;
        PelbeVanMainHelper2.GetService().StockTransferLocation(l, Constants.LocationWindowType.Location);
        // Reload active location list after adding new location
        LoadActiveLocation();
    }
    /// <summary>
    /// childQtySelectedIndex is a view callback; it is invoked after the add whether or not the
    /// draft passed validation, and skipped when unset.
    /// </summary>
    private void ChildAddClick(object obj)
    {
        AddCodeAdvList();
        childQtySelectedIndex?.Invoke();
    }

    /// <summary>
    /// Does nothing while EditUID is empty. Otherwise the adjustment view model is initialized with
    /// this item and awaited before the adjustment window opens.
    /// </summary>
    private async Task StockAdjustClick(object obj)
    {
        if (ItemTemp.EditUID == "")
            return;
        var stockVM = new StockAdjustmentVM();
        await stockVM.Initialize(ItemTemp);
        PelbeVanMainHelper2.GetService().StockAdjustment(stockVM);
    }
    private void StatementClick(object obj)
    {
        if (ItemTemp.EditUID == "")
            return;
        PelbeVanItemHelper2.GetService().itemStatement(ItemTemp.EditUID);
    }
    /// <summary>
    /// The picture file is named from uidx, a hyphen and the item name, in the pics folder; uidx 42
    /// and name Tea give pics\42-Tea.png. Fname is cleared even when no file existed.
    /// </summary>
    private void DeleteImageClick(object obj)
    {
        string fileName = ItemTemp.uidx + "-" + ItemTemp.Name;
        if (System.IO.File.Exists("pics\\" + fileName + ".png"))
            System.IO.File.Delete("pics\\" + fileName + ".png");

        ItemTemp.moredetails.img.Fname = "";
    }
    /// <summary>
    /// An add-on needs a title. With an empty Desc the user is alerted and focus moves to the title
    /// box. Otherwise a copy goes into the item and the draft is disposed, ready for the next
    /// entry.
    /// </summary>
    private void ManageAddOnClick(object obj)
    {
        if (SCatTemp.Desc == "")
        {
            ZendeRix.cs.MessageBox2.GetService().Alert("Addon title cannot be empty!", "Empty Title", ZendeRix.Constants.MessageType.Notification);
            txtAddonTitleFocus?.Invoke();
            return;
        }
        ItemTemp.moredetails.AddSCat(SCatTemp.ShallowCopy());
        SCatTemp.Dispose();
    }
    private void AddbyprdClick(object obj)
    {
        ItemTemp.moredetails.production.ItemByPrdAdd();
    }
    /// <summary>
    /// Removes the row selected in the item's group price grid; nothing happens while no row is
    /// selected.
    /// </summary>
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
    /// <summary>
    /// Manual translation. The target defaults to "en" when no language is chosen, and the source
    /// language is left to the service ("auto"). A blank name stops here before any request is
    /// sent.
    /// </summary>
    private async Task TranslateClick(object obj)
    {
        string _lang = "en";
        if (ItemTranslateLang != null) _lang = ItemTranslateLang;
        if (string.IsNullOrWhiteSpace(ItemName)) return;

        // en-US title casing turns "green tea" into "Green Tea" before the text is sent;
        // ToTitleCase leaves words that are all capitals as they are.
        var cultureInfo = new System.Globalization.CultureInfo("en-US", false);
        var textInfo = cultureInfo.TextInfo;

        // convert it to Proper Case
        string translatedStr = await PelbeVanHelper1.TranslateText(textInfo.ToTitleCase(ItemName), "auto", _lang, "TranslateClick");
        // The failure flag is cleared before NotifyTranslateFailed, so a manual failure always
        // shows its message, even after an automatic failure was already reported.
        if (string.IsNullOrEmpty(translatedStr))
        {
            _translateFailureNotified = false;
            NotifyTranslateFailed();
            return;
        }
        _translateFailureNotified = false;
        ItemTemp.moredetails.StockDetails.nick = translatedStr;
    }

    /// <summary>
    /// After the ingredient is added, the item cost becomes the sum of TotalBp over all preparation
    /// lines; lines of 12 and 8 give a cost of 20. Unlike OnDemandCostPrice, this sum adds no
    /// AdditionalCost. The picker is then cleared and focus returns to the ingredient box.
    /// </summary>
    private void preprodAddClick(object obj)
    {
        ItemTemp.moredetails.production.ItemprePrdAdd();
        double totalCost = ItemTemp.moredetails.production.prePrd.Sum(x => x.TotalBp);
        ItemTemp.cost = totalCost;
        ItemTemp.moredetails.production.PreProdTemp.SelectItemPreProd = new ItemsMain();
        PreprodItemTxtFocus?.Invoke();
    }

    private void UploadClick(object obj)
    {
        PelbeVanItemHelper2.GetService().ImageUploadOnFolder(ItemTemp);
    }

    /// <summary>
    /// AddMultiPrice runs only when at least one group key is chosen and the price is non-zero.
    /// Each failing check shows a message and moves focus to the field the user must fill.
    /// </summary>
    private void GroupPriceAddClick(object obj)
    {
        if (TempMultiPrice.GroupPrice == null && TempMultiPrice.PriceGroup == null)
        {
            ZendeRix.cs.MessageBox2.GetService().ShowN("Please select atleast one", "");
            CustomerGroupFocus?.Invoke();
            return;
        }
        if (TempMultiPrice.GPrice.ToString() == "" || TempMultiPrice.GPrice == 0)
        {
            ZendeRix.cs.MessageBox2.GetService().ShowN("Selling price should not be zero", "");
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

            // Printer configurations load before the department is opened as a new main category
            // and the dialog is shown, so the dialog has them when it opens.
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

        /// <summary>
        /// CloseFn is supplied by the view; when none is set the command does nothing.
        /// </summary>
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
        /// <summary>
        /// The unit in use is captured first: the bound Quantityin, or the item's own unit when
        /// that is blank. After the unit dialog and the UoM list rebuild, NudgeQuantityinSelection
        /// writes it back into the combo.
        /// </summary>
        private void QtyinPlusClick(object obj)
        {
            string currentQtyin = string.IsNullOrWhiteSpace(Quantityin) ? ItemTemp.Quantityin : Quantityin;
            PelbeVanMainHelper2.GetService().AddQuantityIn();
            ItemTemp.AvailableUoMListChange();
            NudgeQuantityinSelection(currentQtyin);
        }
        /// <summary>
        /// Closes only when SaveItems returns true, the same rule SaveBtn applies.
        /// </summary>
        private async Task SaveClick(object obj)
        {
            if (await SaveItems())
            {
                CloseFn?.Invoke();
            }
        }
        /// <summary>
        /// Each read builds a new list from the units loaded in _qtyInList. RefreshAvailableUoMList
        /// makes bindings read it again after units are loaded or added.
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
                // The equality guard stops a settings save when the same value is bound again.
                // Loading an item whose isSale differs from the current flag still runs
                // OnAllowSalesChanged, and that writes the general settings.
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
        /// Reads the shared active locations live on every access; ReloadLocationList only makes
        /// bindings read it again.
        /// </summary>
        [JsonIgnore]
        public IList<LocationModel> _ActiveLocationList => ItemsModel._locationList.AllActiveLocations;
        public void ReloadLocationList()
        {
            OnPropertyChanged(nameof(_ActiveLocationList));
        }

        /// <summary>
        /// Holds the id chosen in the sale location combo until SaleLocationAddClick adds it and
        /// resets it to an empty string.
        /// </summary>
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

                // Temporary Sale Locations
        [JsonIgnore]
        public IEnumerable<LocationModel> SaleLocationItems
        {
            get
            {
                // Maps each stored id to an active location whose Id equals it or whose LocId is
                // "LC_" plus it; id 5 matches Id 5 or LocId LC_5. Ids with no active match are
                // dropped, and a missing item, moredetails or list gives an empty sequence.
                return ItemTemp?.moredetails?.LocationIdList?
                    .Select(id => ItemsModel._locationList.AllActiveLocations.FirstOrDefault(l => l.Id == id || l.LocId == "LC_" + id))
                    .Where(l => l != null)
                    .Select(l => l!)
                    ?? Enumerable.Empty<LocationModel>();
            }
        }


        public void RefreshSaleLocations()
        {
            OnPropertyChanged(nameof(SaleLocationItems));
        }


        /// <summary>
        /// Adds the chosen id once. Blank ids, a missing moredetails and ids already present are
        /// ignored. SaleLocationItems is computed, so its change is raised by hand, and the picker
        /// is then reset.
        /// </summary>
        private void SaleLocationAddClick(object obj)
        {
            if (string.IsNullOrWhiteSpace(SelectedSaleLocationId) || ItemTemp?.moredetails == null) return;

            if (ItemTemp.moredetails.LocationIdList.Contains(SelectedSaleLocationId)) return;

            ItemTemp.moredetails.LocationIdList.Add(SelectedSaleLocationId);

            OnPropertyChanged(nameof(SaleLocationItems));

            SelectedSaleLocationId = "";
        }


        /// <summary>
        /// The id arrives as the command parameter. Blank ids and a missing moredetails are
        /// ignored, and an id not in the list changes nothing.
        /// </summary>
        private void SaleLocationRemoveClick(string locId)
        {
            if (string.IsNullOrWhiteSpace(locId) || ItemTemp?.moredetails == null) return;

            ItemTemp.moredetails.LocationIdList.Remove(locId);
            OnPropertyChanged(nameof(SaleLocationItems));

        }


        // Core properties
        public ItemsMain ItemTemp
        {
            // Assigning another instance re-seeds every mirror property through
            // OnItemsTempChanged; assigning the same instance again does nothing at all.
            get => _itemMain;
            set
            {

                if (_itemMain == value) return;
                _itemMain = value; OnItemsTempChanged();
            }
        }

        /// <summary>
        /// Stock, Instock and Outstock are plain notifying values for display; nothing here writes
        /// them into the item.
        /// </summary>
        public double Stock
        {
            get => _Stock; set
            {
                if (_Stock == value) return;
                _Stock = value;
                OnPropertyChanged(nameof(Stock));
            }
        }

        public double Instock
        {
            get => _Instock; set
            {
                if (_Instock == value) return;
                _Instock = value;
                OnPropertyChanged(nameof(Instock));
            }
        }

        public double Outstock
        {
            get => _Outstock; set
            {
                if (_Outstock == value) return;
                _Outstock = value;
                OnPropertyChanged(nameof(Outstock));
            }
        }


        /// <summary>
        /// The getter creates an empty list on first read, so bindings never receive null;
        /// assigning a different list raises the change.
        /// </summary>
        [JsonIgnore]
        public List<StockAvailableModel> TempStockAvailable { get => _tempStockAvailable ?? (_tempStockAvailable = new List<StockAvailableModel>()); set { if (_tempStockAvailable == value) return; _tempStockAvailable = value; OnPropertyChanged(nameof(TempStockAvailable)); } }

        
        /// <summary>
        /// The Bulk* properties read and write ItemTemp directly for the bulk grid. Each real
        /// change raises its own name and sets IsBulkEdit, marking the row as edited.
        /// </summary>
        [JsonIgnore] public string BulkName { get => ItemTemp.Name; set { if (ItemTemp.Name != value) { ItemTemp.Name = value; OnPropertyChanged(nameof(BulkName)); IsBulkEdit = true; } } }

        /// <summary>
        /// Compares without case, so changing NOS to nos counts as no change. On an existing row of
        /// a host with cascade enabled the host decides. A refusal re-raises the property so the
        /// grid shows the old value again. In that branch the setter writes nothing to the item
        /// either way.
        /// </summary>
        public string BulkQuantityIn
        {
            get => ItemTemp.Quantityin;
            set
            {
                if (string.Equals(ItemTemp.Quantityin, value, StringComparison.OrdinalIgnoreCase))
                    return;

                // The cascade branch is bypassed while _suppressBulkCascade is set (between
                // BeginBulkCascade and EndBulkCascade), for the new-entry row and for newly added
                // items; those writes go straight to the item.
                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem && BulkEditHost.IsBulkCascadeEnabled
                    && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    string oldVal = ItemTemp.Quantityin;
                    if (!BulkEditHost.TryConfirmAndCascadeQuantityIn(this, oldVal, value))
                    {
                        OnPropertyChanged(nameof(BulkQuantityIn));
                        return;
                    }
                    return;
                }

                ItemTemp.Quantityin = value;
                OnPropertyChanged(nameof(BulkQuantityIn));
                IsBulkEdit = true;
            }
        }

        [JsonIgnore] public string BulkCode { get => ItemTemp.code; set { if (ItemTemp.code != value) { ItemTemp.code = value; OnPropertyChanged(nameof(BulkCode)); IsBulkEdit = true; } } }

        [JsonIgnore] public string BulkNameAli { get => ItemTemp.NameAli; set { if (ItemTemp.NameAli != value) { ItemTemp.NameAli = value; OnPropertyChanged(nameof(BulkNameAli)); IsBulkEdit = true; } } }

        [JsonIgnore] public string BulkSize { get => ItemTemp.size; set { if (ItemTemp.size != value) { ItemTemp.size = value; OnPropertyChanged(nameof(BulkSize)); IsBulkEdit = true; } } }

        [JsonIgnore] public string BulkCompany { get => ItemTemp.company; set { if (ItemTemp.company != value) { ItemTemp.company = value; OnPropertyChanged(nameof(BulkCompany)); IsBulkEdit = true; } } }

        [JsonIgnore] public string BulkBrand { get => ItemTemp.Brand; set { if (ItemTemp.Brand != value) { ItemTemp.Brand = value; OnPropertyChanged(nameof(BulkBrand)); IsBulkEdit = true; } } }

        [JsonIgnore] public string BulkDescription { get => ItemTemp.Description ?? string.Empty; set { if (ItemTemp.Description != value) { ItemTemp.Description = value; OnPropertyChanged(nameof(BulkDescription)); IsBulkEdit = true; } } }


        [JsonIgnore]
        public SupplierModel.Supplier_model? BulkSupplierX
        {
            get
            {
                // The supplier object is resolved lazily from the item's supplier name and then
                // cached. When ResolveBulkSupplier finds none, a bare model carrying only the name
                // stands in; with no supplier name the value stays null.
                if (_bulkSupplierX == null && !string.IsNullOrEmpty(ItemTemp.Supplier))
                {
                    _bulkSupplierX = ResolveBulkSupplier(ItemTemp.Supplier) ?? new SupplierModel.Supplier_model { Supplier = ItemTemp.Supplier };
                }
                return _bulkSupplierX;
            }
            set
            {
                if (_bulkSupplierX == value) return;
                string oldSupplier = ItemTemp.Supplier;
                string newSupplier = value?.Supplier ?? string.Empty;
                // A null value stands for an empty supplier name. The set counts as no change only
                // when the names match ignoring case and the cached object's name also matches the
                // new value's.
                if (string.Equals(oldSupplier, newSupplier, StringComparison.OrdinalIgnoreCase)
                    && _bulkSupplierX?.Supplier == value?.Supplier)
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem && BulkEditHost.IsBulkCascadeEnabled
                    && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    if (!BulkEditHost.TryConfirmAndCascadeSupplier(this, oldSupplier, value))
                    {
                        OnPropertyChanged(nameof(BulkSupplierX));
                        return;
                    }
                    return;
                }

                _bulkSupplierX = value;
                if (!string.Equals(ItemTemp.Supplier, newSupplier, StringComparison.OrdinalIgnoreCase))
                    ItemTemp.Supplier = newSupplier;
                OnPropertyChanged(nameof(BulkSupplierX));
                IsBulkEdit = true;
            }
        }


        /// <summary>Categories for the currently assigned department.</summary>
        [JsonIgnore]
        public IEnumerable<CategorySingleModel> BulkMainCategoryItems =>
            string.IsNullOrEmpty(ItemTemp.Category)
                ? Enumerable.Empty<CategorySingleModel>()
                : ItemsModel._itemCategory.CategoryList?
                    .Where(x => x.Category == ItemTemp.Category)
                    ?? Enumerable.Empty<CategorySingleModel>();


        /// <summary>Sub-categories for the currently assigned dept/main.</summary>
        [JsonIgnore]
        public IEnumerable<SubCategorySingleModel> BulkSubCategoryItems =>
            string.IsNullOrEmpty(ItemTemp.Category) || string.IsNullOrEmpty(ItemTemp.main)
                ? Enumerable.Empty<SubCategorySingleModel>()
                : ItemsModel._itemCategory.SubCategoryList?
                    .Where(x => x.Category == ItemTemp.Category && x.Main == ItemTemp.main)
                    ?? Enumerable.Empty<SubCategorySingleModel>();


        /// <summary>
        /// Category (Department) of the item.
        /// </summary>
        [JsonIgnore]
        public DepartmentModelSingle? BulkCategory
        {
            // Prefers the item's SelectedDept object and otherwise looks the department up by
            // exact name in DepartmentList. An empty department name gives null.
            get
            {
                if (ItemTemp.SelectedDept != null)
                    return ItemTemp.SelectedDept;
                if (string.IsNullOrEmpty(ItemTemp.Category))
                    return null;
                return ItemsModel._itemCategory.DepartmentList?
                    .FirstOrDefault(x => x.Category == ItemTemp.Category);
            }
            // Picking the same name again, even in different case, only swaps the object. A
            // refused cascade re-raises all category bindings, so the three combos return to their
            // previous values.
            set
            {
                string oldCategory = ItemTemp.Category;
                string newCategory = value?.Category ?? string.Empty;
                if (string.Equals(oldCategory, newCategory, StringComparison.OrdinalIgnoreCase)
                    && ReferenceEquals(ItemTemp.SelectedDept, value))
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    if (!BulkEditHost.TryConfirmAndCascadeCategory(this, oldCategory, value))
                    {
                        OnPropertyChanged(nameof(BulkCategory));
                        NotifyBulkCategoryBindingsChanged();
                        return;
                    }
                    return;
                }

                // A department change by name clears main and sub, since those belong to the old
                // department; reselecting the same department keeps both.
                ItemTemp.ApplyBulkCategorySelection(value);
                if (!string.Equals(oldCategory, newCategory, StringComparison.OrdinalIgnoreCase))
                {
                    ItemTemp.ApplyBulkMainSelection(null);
                    ItemTemp.ApplyBulkSubSelection(null);
                }
                NotifyBulkCategoryBindingsChanged();
                IsBulkEdit = true;
            }
        }

        /// <summary>
        /// The getter needs both the department and main names, or the item's SelectedMain object.
        /// Changing main by name clears sub, while reselecting the same main keeps it.
        /// </summary>
        [JsonIgnore]
        public CategorySingleModel? BulkMain
        {
            get
            {
                if (ItemTemp.SelectedMain != null)
                    return ItemTemp.SelectedMain;
                if (string.IsNullOrEmpty(ItemTemp.Category) || string.IsNullOrEmpty(ItemTemp.main))
                    return null;
                return ItemsModel._itemCategory.CategoryList?
                    .FirstOrDefault(x => x.Category == ItemTemp.Category && x.Main == ItemTemp.main);
            }
            set
            {
                string oldMain = ItemTemp.main;
                string newMain = value?.Main ?? string.Empty;
                if (string.Equals(oldMain, newMain, StringComparison.OrdinalIgnoreCase)
                    && ReferenceEquals(ItemTemp.SelectedMain, value))
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    if (!BulkEditHost.TryConfirmAndCascadeMainCategory(this, oldMain, value))
                    {
                        OnPropertyChanged(nameof(BulkMain));
                        NotifyBulkCategoryBindingsChanged();
                        return;
                    }
                    return;
                }

                ItemTemp.ApplyBulkMainSelection(value);
                if (!string.Equals(oldMain, newMain, StringComparison.OrdinalIgnoreCase))
                    ItemTemp.ApplyBulkSubSelection(null);
                NotifyBulkCategoryBindingsChanged();
                IsBulkEdit = true;
            }
        }

        /// <summary>
        /// The getter needs all three names, or the item's SelectedSub object. Setting sub changes
        /// no other level and always re-raises every category binding.
        /// </summary>
        [JsonIgnore]
        public SubCategorySingleModel? BulkSub
        {
            get
            {
                if (ItemTemp.SelectedSub != null)
                    return ItemTemp.SelectedSub;
                if (string.IsNullOrEmpty(ItemTemp.Category) || string.IsNullOrEmpty(ItemTemp.main) || string.IsNullOrEmpty(ItemTemp.sub))
                    return null;
                return ItemsModel._itemCategory.SubCategoryList?
                    .FirstOrDefault(x => x.Category == ItemTemp.Category && x.Main == ItemTemp.main && x.Sub == ItemTemp.sub);
            }
            set
            {
                string oldSub = ItemTemp.sub;
                string newSub = value?.Sub ?? string.Empty;
                if (ReferenceEquals(ItemTemp.SelectedSub, value)
                    && string.Equals(oldSub, newSub, StringComparison.OrdinalIgnoreCase))
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    if (!BulkEditHost.TryConfirmAndCascadeSubCategory(this, oldSub, value))
                    {
                        OnPropertyChanged(nameof(BulkSub));
                        NotifyBulkCategoryBindingsChanged();
                        return;
                    }
                    return;
                }

                ItemTemp.ApplyBulkSubSelection(value);
                NotifyBulkCategoryBindingsChanged();
                IsBulkEdit = true;
            }
        }


        /// <summary>
        /// All five category bindings are raised together, because a change at one level can alter
        /// the lower selections and the filtered lists under it.
        /// </summary>
        private void NotifyBulkCategoryBindingsChanged()
        {
            OnPropertyChanged(nameof(BulkCategory));
            OnPropertyChanged(nameof(BulkMain));
            OnPropertyChanged(nameof(BulkSub));
            OnPropertyChanged(nameof(BulkMainCategoryItems));
            OnPropertyChanged(nameof(BulkSubCategoryItems));
        }

        /// <summary>
        /// Uses exact double equality. Applying a VAT also re-raises the four price properties so
        /// the grid re-reads them, then copies the rate into SalesTax.
        /// </summary>
        [JsonIgnore]
        public double BulkVAT
        {
            get => ItemTemp.VAT;
            set
            {
                if (ItemTemp.VAT == value)
                    return;

                if (!_suppressBulkCascade && BulkEditHost != null && IsBulkChangeItem
                    && BulkEditHost.IsBulkCascadeEnabled && !IsNewBulkEntryRow && !IsNewlyAddedItem)
                {
                    double oldVal = ItemTemp.VAT;
                    if (!BulkEditHost.TryConfirmAndCascadeVat(this, oldVal, value))
                    {
                        OnPropertyChanged(nameof(BulkVAT));
                        return;
                    }
                    return;
                }

                ItemTemp.VAT = value;
                OnPropertyChanged(nameof(BulkVAT));
                NotifyBulkPricePropertiesChanged();
                IsBulkEdit = true;
                // SalesTax is set after the item's VAT. Its handler writes the same rate back to
                // the item, into the three drafts and, while canChangePurchaseTax is on, into
                // PurchaseTax.
                SalesTax = ItemTemp.VAT;
            }
        }


        /// <summary>
        /// Cess has no cascade. Setting it also drives CessPercent, whose handler writes the same
        /// rate into the child, group price and add-on drafts and runs the item's VAT change
        /// handler.
        /// </summary>
        [JsonIgnore]
        public double BulkCess
        {
            get => ItemTemp.moredetails.moreDetials.Cess;
            set
            {
                if (ItemTemp.moredetails.moreDetials.Cess != value)
                {
                    ItemTemp.moredetails.moreDetials.Cess = value;
                    OnPropertyChanged(nameof(BulkCess));
                    IsBulkEdit = true;
                    CessPercent = ItemTemp.moredetails.moreDetials.Cess;
                }
            }
        }

        /// <summary>
        /// Each price setter raises both itself and its paired with-tax or without-tax property, so
        /// the grid re-reads the partner value after the item's setter has run.
        /// </summary>
        [JsonIgnore]
        public double BulkSellingPrice
        {
            get => ItemTemp.SellingPrice;
            set
            {
                if (ItemTemp.SellingPrice != value)
                {
                    ItemTemp.SellingPrice = value;
                    OnPropertyChanged(nameof(BulkSellingPrice));
                    OnPropertyChanged(nameof(BulkSellingPriceWTax));
                    IsBulkEdit = true;
                }
            }
        }

        [JsonIgnore]
        public double BulkSellingPriceWTax
        {
            get => ItemTemp.SellingPriceWtax;
            set
            {
                if (ItemTemp.SellingPriceWtax != value)
                {
                    ItemTemp.SellingPriceWtax = value;
                    OnPropertyChanged(nameof(BulkSellingPriceWTax));
                    OnPropertyChanged(nameof(BulkSellingPrice));
                    IsBulkEdit = true;
                }
            }
        }

        [JsonIgnore]
        public double BulkBuyingPrice
        {
            get => ItemTemp.BuyingPrice;
            set
            {
                if (ItemTemp.BuyingPrice != value)
                {
                    ItemTemp.BuyingPrice = value;
                    OnPropertyChanged(nameof(BulkBuyingPrice));
                    OnPropertyChanged(nameof(BuyingPriceWTax));
                    IsBulkEdit = true;
                }
            }
        }

        [JsonIgnore]
        public double BuyingPriceWTax
        {
            get => ItemTemp.BuyingPriceWtax;
            set
            {
                if (ItemTemp.BuyingPriceWtax != value)
                {
                    ItemTemp.BuyingPriceWtax = value;
                    OnPropertyChanged(nameof(BuyingPriceWTax));
                    OnPropertyChanged(nameof(BulkBuyingPrice));
                    IsBulkEdit = true;
                }
            }
        }

        /// <summary>
        /// Used after a VAT change, when the buying and selling values with and without tax may all
        /// need reading again.
        /// </summary>
        private void NotifyBulkPricePropertiesChanged()
        {
            OnPropertyChanged(nameof(BulkBuyingPrice));
            OnPropertyChanged(nameof(BuyingPriceWTax));
            OnPropertyChanged(nameof(BulkSellingPrice));
            OnPropertyChanged(nameof(BulkSellingPriceWTax));
        }

        /// <summary>
        /// Writes only the item's MRP. The MRP mirror property and the child draft's mrp are not
        /// updated by this setter.
        /// </summary>
        [JsonIgnore]
        public double BulkMRP { get => ItemTemp.MRP; set { if (ItemTemp.MRP != value) { ItemTemp.MRP = value; OnPropertyChanged(nameof(BulkMRP)); IsBulkEdit = true; } } }

        /// <summary>
        /// This property and the next three read and write StockDetails under moredetails, so that
        /// object must exist before the row is shown.
        /// </summary>
        [JsonIgnore]
        public string BulkArticleNo { get => ItemTemp.moredetails.StockDetails.ArticleNo; set { if (ItemTemp.moredetails.StockDetails.ArticleNo != value) { ItemTemp.moredetails.StockDetails.ArticleNo = value; OnPropertyChanged(nameof(BulkArticleNo)); IsBulkEdit = true; } } }

        [JsonIgnore]
        public string BulkPart { get => ItemTemp.moredetails.StockDetails.Part; set { if (ItemTemp.moredetails.StockDetails.Part != value) { ItemTemp.moredetails.StockDetails.Part = value; OnPropertyChanged(nameof(BulkPart)); IsBulkEdit = true; } } }

        [JsonIgnore]
        public string BulkColour { get => ItemTemp.moredetails.StockDetails.Colour; set { if (ItemTemp.moredetails.StockDetails.Colour != value) { ItemTemp.moredetails.StockDetails.Colour = value; OnPropertyChanged(nameof(BulkColour)); IsBulkEdit = true; } } }

        [JsonIgnore]
        public string BulkNick { get => ItemTemp.moredetails.StockDetails.nick; set { if (ItemTemp.moredetails.StockDetails.nick != value) { ItemTemp.moredetails.StockDetails.nick = value; OnPropertyChanged(nameof(BulkNick)); IsBulkEdit = true; } } }

        
        /// <summary>
        /// Copies item fields into the mirror properties, and each assignment runs its own handler.
        /// ItemName may start a translation and HsnSearch a lookup, both only while canTranslate
        /// and canHsnSearch are on. AllowSales may save settings, and SalesTax rewrites the drafts.
        /// </summary>
        private void OnItemsTempChanged()
        {
            OnPropertyChanged(nameof(ItemTemp));
            ItemName = ItemTemp.Name;
            HsnSearch = ItemTemp.NameAli;
            SelectedItemType = ItemTemp.porc;
            AllowSales = ItemTemp.isSale == "1";
            MRP = ItemTemp.MRP;
            SalesTax = ItemTemp.VAT;
            Quantityin = ItemTemp.Quantityin;
            OnDemandCostPrice();
            SelectedSaleLocationId = "";
            RefreshSaleLocations();
            // Ingredient locations are loaded only when the production model has preparation
            // lines; a missing moredetails or production counts as none.
            if (ItemTemp.moredetails?.production?.prePrd?.Any() == true)
            {
                ItemTemp.moredetails.production.LoadIngredientLocations();
            }
        }

        /// <summary>
        /// Copies the variant list from the first search entry with this uidx that is marked as a
        /// variant. With no such entry, or an entry with no list, the item gets a new empty list;
        /// moredetails is created first if missing.
        /// </summary>
        public void LoadVariant()
        {
            ItemsMain item = ItemTemp;
            item.moredetails ??= new more_details();
            item.moredetails.VariantList = ItemsModel._itemList.ItemSearchList.Any(x => x.UID == item.uidx && x.IsVariant) ? ItemsModel._itemList.ItemSearchList.Where(x => x.UID == item.uidx && x.IsVariant).First().Item?.moredetails?.VariantList ?? new List<ItemMoreVariant>() : new List<ItemMoreVariant>();
        }

        /// <summary>
        /// Loads the newest itemvariant row for this refno with mode 'items'; when that yields no
        /// variants it tries the newest 'inventory' row. VType is the distinct variant types joined
        /// by ", ", so Size, Size and Colour give "Size, Colour".
        /// </summary>
        public async Task LoadItemVariantFromDB(string uid)
        {
            // The uid is escaped because both queries are built by string interpolation; a null
            // uid becomes an empty refno.
            string safeUid = MySqlConnector.MySqlHelper.EscapeString(uid ?? "");
            string mqResult = await PelbeVanDb.MySQLStringAsync( $"SELECT `moredetails` FROM itemvariant WHERE `mode`='items' AND `refno` = '{safeUid}' ORDER BY `id` DESC LIMIT 1;");
            if (ZendeRixHelper.IsValidJson(mqResult))
            {
                ItemVariant? loaded = JsonConvert.DeserializeObject<ItemVariant>(mqResult ?? "{}");
                if (loaded != null)
                {
                    ItemTemp.moredetails.itemVariant = loaded;
                    if (loaded.Variants.Any())
                    {
                        var types = loaded.Variants.Select(v => v.Type).Distinct();
                        ItemTemp.moredetails.Variant.VType = string.Join(", ", types);
                    }
                }
            }
            // The inventory query runs only when the first query left no variant object or one
            // with an empty Variants list.
            if (ItemTemp.moredetails.itemVariant == null || !ItemTemp.moredetails.itemVariant.Variants.Any())
            {
                mqResult = await PelbeVanDb.MySQLStringAsync($"SELECT `moredetails` FROM itemvariant WHERE `mode`='inventory' AND `refno` = '{safeUid}' ORDER BY `id` DESC LIMIT 1;");
                if (ZendeRixHelper.IsValidJson(mqResult))
                {
                    ItemVariant? loaded = JsonConvert.DeserializeObject<ItemVariant>(mqResult ?? "{}");
                    if (loaded != null)
                    {
                        ItemTemp.moredetails.itemVariant = loaded;
                        if (loaded.Variants.Any())
                        {
                            var types = loaded.Variants.Select(v => v.Type).Distinct();
                            ItemTemp.moredetails.Variant.VType = string.Join(", ", types);
                        }
                    }
                }
            }
            // The item's barcode becomes the variant default, the variant tax is synced, and the
            // type selection is rebuilt from the loaded rows.
            if (ItemTemp.moredetails.itemVariant != null)
            {
                ItemTemp.moredetails.itemVariant.DefaultBarcode = ItemTemp.code ?? "";
                ItemTemp.SyncItemVariantTax();
                SyncLoadedVariantTypeSelection();
            }
            ItemTemp.moredetails.itemVariant.GalnorioAuthoritative = true;
            // Records that variants came from the database; BuildCentralVariantPayload then treats
            // an empty in-memory list as a valid set to send.
            _variantsLoadedFromDb = true;
        }


        /// <summary>
        /// Only for a non-empty set, and in this order: the type selection is rebuilt from the
        /// variants, the set is flagged as an item variant, then the variants are refreshed from
        /// that type selection.
        /// </summary>
        private void SyncLoadedVariantTypeSelection()
        {
            ItemVariant? itemVariant = ItemTemp.moredetails?.itemVariant;
            if (itemVariant?.Variants == null || !itemVariant.Variants.Any())
                return;

            itemVariant.SyncTypeSelectionFromVariants();
            itemVariant.IsItemVariant = true;
            itemVariant.RefreshVariantsFromType();
        }


        /// <summary>
        /// Null becomes an empty string before escaping, so the result can go straight into SQL
        /// text.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? string.Empty : MySqlConnector.MySqlHelper.EscapeString(value);
        }


        /// <summary>
        /// Delegates to LoadStock with the same uid and awaits it.
        /// </summary>
        public async Task LoadStockDetails(string uid)
        {
            await LoadStock(uid);
        }


        /// <summary>
        /// For on-demand products, each ingredient found in the item list gets its current buying
        /// and selling prices and costs cost times qty, using the buying price when cost is 0.
        /// Other item types keep their cost untouched.
        /// </summary>
        public void OnDemandCostPrice()
        {
            List<double> Costs = new List<double>();
            if (ItemTemp.porc == ItemsType.OnDemandProduct)
            {
                foreach (var ingrediant in ItemTemp.moredetails.production.prePrd)
                {
                    // ✅ Retrieve the ingredient's cost price from the items list
                    var item = ItemsModel._itemList.ItemList.Any(item => item.uidx == ingrediant.uid) ? ItemsModel._itemList.ItemList.Where(item => item.uidx == ingrediant.uid).First() : null;
                    if (item == null) { continue; }
                    ingrediant.bp = item.BuyingPrice;
                    ingrediant.sp = item.SellingPrice;
                    // ✅ Calculate cost : ingredient cost (preparation cost is added once below)
                    double productCost = ItemsModel._itemList.ItemList.Where(item => item.uidx == ingrediant.uid).Sum(item => (item.cost == 0 ? item.BuyingPrice : item.cost) * ingrediant.qty);
                    Costs.Add(productCost);
                }
                // AdditionalCost is added once. Ingredients costing 10 × 2 and (cost 0, buying 5)
                // × 3, with AdditionalCost 4, give 20 + 15 + 4 = 39. With no matched ingredient
                // the cost is 0.
                ItemTemp.cost = Costs.Any() ? Costs.Sum() + ItemTemp.moredetails.production.AdditionalCost : 0;
            }
        }


        /// <summary>
        /// Serialized as the enum name, with goods as the default value. A change writes porc on
        /// the item and reshapes the visible sections through ItemTypeChanged.
        /// </summary>
        [DefaultValue(ItemsType.goods)]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ZendeRix.Constants.ItemsType SelectedItemType 
        { 
            get => _selectedItemType; 
            set 
            { 
                if(_selectedItemType != value)
                {
                    _selectedItemType = value;
                    ItemTypeChanged();
                }
            } 
        }


        /// <summary>
        /// The type is raised before the null check, so the combo updates even without an item;
        /// LoadData calls this directly to apply the sections for the loaded type.
        /// </summary>
        private void ItemTypeChanged()
        {
            OnPropertyChanged(nameof(SelectedItemType));
            if (ItemTemp == null) return;
            ItemTemp.porc = SelectedItemType;
            ShowHideUI(SelectedItemType);
        }


        /// <summary>
        /// Builds the central variant payload for the selected item from the in-memory variant collection.
        /// Returns null unless the org enabled variant sharing and the item is added to central sync.
        /// </summary>
        public CentralSyncVariantPayload BuildCentralVariantPayload()
        {
            // The three guards read org rules, moredetails and the item's central sync flag in
            // that order. IsFullSet is set on every payload this method returns.
            if (PelbevanPref._orgRules?.CentralSyncShareVariants != true) return null;
            if (ItemTemp?.moredetails == null) return null;
            if (!ItemTemp.moredetails.AddToCentralSync) return null;

            var variants = ItemTemp.moredetails.itemVariant?.Variants;
            // Empty in-memory list is only a valid sync payload after we loaded DB variants (user cleared all rows).
            if (!_variantsLoadedFromDb && (variants == null || variants.Count == 0))
                return null;

            var payloadVariant = ZendeRix.cs.PelbeVanCentralSyncHelper.BuildVariantPayload(
                ItemTemp.moredetails.itemVariant?.Variants);
            payloadVariant.IsFullSet = true;
            return payloadVariant;
        }


        /// <summary>
        /// Builds the tax choices: 0, each distinct non-zero VAT and purchase tax found in the item
        /// list, and the default tax percent, sorted with no repeats. VATs 5 and 12, purchase taxes
        /// 12 and 18 and a default of 18 give 0, 5, 12, 18.
        /// </summary>
        private static List<double> LoadAllTaxTypes()
        {
            var _taxlist = new List<double> { 0 };

            var _a = ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.VAT).Select(x => x.VAT);
            foreach (var item in _a)
                if (item != 0)
                    _taxlist.Add(item);

            var _b = ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.moredetails.PurchaseTax).Select(x => x.moredetails.PurchaseTax);
            foreach (var item in _b)
                if (item != 0 && !_taxlist.Contains(item))
                    _taxlist.Add(item);

            if (!_taxlist.Contains(PelbevanPref._govRules.DefaultTaxPercent))
                _taxlist.Add(PelbevanPref._govRules.DefaultTaxPercent);

            _taxlist.Sort();
            return _taxlist;
        }


        /// <summary>
        /// Resets all section flags to their defaults, then turns off the sections a type does not
        /// use; a service or outside service hides stock, child, variant, material, buying price
        /// and dimensions. Types with no case keep the defaults. UI_Refresh raises every flag once
        /// the batch is done.
        /// </summary>
        private void ShowHideUI(Constants.ItemsType enumItemType)
        {
            UI_Dispose();
            switch (enumItemType)
            {
                case Constants.ItemsType.goods:
                    UI_Material = false;
                    break;
                case Constants.ItemsType.service:
                case Constants.ItemsType.OutsideService:
                    UI_Stock = false;
                    UI_Child = false;
                    UI_Variant = false;
                    UI_Material = false;
                    UI_BPrice = false;
                    UI_Dimension = false;
                    break;
                case Constants.ItemsType.Subscription:
                    UI_Subscription = true;
                    UI_Stock = false;
                    UI_Dimension = false;
                    break;
                case Constants.ItemsType.Rental:
                    UI_Rental = true;
                    UI_Material = false;
                    break;
                case Constants.ItemsType.SpareParts:
                    UI_Material = false;
                    break;
                case Constants.ItemsType.OnDemandProduct:
                    UI_Stock = false;
                    break;
                case Constants.ItemsType.package:
                    UI_Material = false;
                    UI_Stock = false;
                    UI_Dimension = false;
                    break;
            }
            UI_Refresh();
        }


        /// <summary>
        /// Defaults: every section shown except subscription and rental, which only their own item
        /// types turn on.
        /// </summary>
        private void UI_Dispose()
        {
            UI_Stock = true;
            UI_Child = true;
            UI_Variant = true;
            UI_Material = true;
            UI_BPrice = true;
            UI_Subscription = false;
            UI_Rental = false;
            UI_Dimension = true;
        }


        /// <summary>
        /// Raises all eight section flags, since the writes in ShowHideUI and UI_Dispose are made
        /// as one batch.
        /// </summary>
        private void UI_Refresh()
        {
            OnPropertyChanged(nameof(UI_Stock));
            OnPropertyChanged(nameof(UI_Child));
            OnPropertyChanged(nameof(UI_Variant));
            OnPropertyChanged(nameof(UI_Material));
            OnPropertyChanged(nameof(UI_BPrice));
            OnPropertyChanged(nameof(UI_Subscription));
            OnPropertyChanged(nameof(UI_Rental));
            OnPropertyChanged(nameof(UI_Dimension));
        }


        /// <summary>
        /// This and the next two flags raise nothing when set; UI_Refresh raises them.
        /// </summary>
        public bool UI_Variant { get; set; }

        public bool UI_Subscription { get; set; }

        public bool UI_Rental { get; set; }


        /// <summary>
        /// Begin and End bracket a host cascade, so Bulk* writes made during it go straight to the
        /// item instead of asking the host again.
        /// </summary>
        internal void BeginBulkCascade() => _suppressBulkCascade = true;

        internal void EndBulkCascade() => _suppressBulkCascade = false;


        /// <summary>
        /// The cascade appliers write the item with no confirmation and no host check; a null unit
        /// becomes an empty string.
        /// </summary>
        internal void ApplyBulkQuantityInCascade(string value)
        {
            ItemTemp.Quantityin = value ?? string.Empty;
            OnPropertyChanged(nameof(BulkQuantityIn));
            IsBulkEdit = true;
        }


        /// <summary>
        /// Replaces the cached supplier object and the item's supplier name together; a null
        /// supplier gives an empty name.
        /// </summary>
        internal void ApplyBulkSupplierCascade(ZendeRix.Models.SupplierModel.Supplier_model supplier)
        {
            _bulkSupplierX = supplier;
            ItemTemp.Supplier = supplier?.Supplier ?? string.Empty;
            OnPropertyChanged(nameof(BulkSupplierX));
            IsBulkEdit = true;
        }


        /// <summary>
        /// Mirrors the direct branch of the BulkCategory setter: a department change by name,
        /// ignoring case, clears main and sub.
        /// </summary>
        internal void ApplyBulkCategoryCascade(ZendeRix.Models.ItemsModel.DepartmentModelSingle dept)
        {
            var previousCategory = ItemTemp.Category;
            ItemTemp.ApplyBulkCategorySelection(dept);
            if (!string.Equals(previousCategory, dept?.Category ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                ItemTemp.ApplyBulkMainSelection(null);
                ItemTemp.ApplyBulkSubSelection(null);
            }

            NotifyBulkCategoryBindingsChanged();
            IsBulkEdit = true;
        }


        /// <summary>
        /// Mirrors the direct branch of the BulkMain setter: a main change by name clears sub only.
        /// </summary>
        internal void ApplyBulkMainCascade(ZendeRix.Models.ItemsModel.CategorySingleModel main)
        {
            var previousMain = ItemTemp.main;
            ItemTemp.ApplyBulkMainSelection(main);
            if (!string.Equals(previousMain, main?.Main ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                ItemTemp.ApplyBulkSubSelection(null);
            NotifyBulkCategoryBindingsChanged();
            IsBulkEdit = true;
        }


        /// <summary>
        /// Applies the sub and re-raises all category bindings; the higher levels are left as they
        /// are.
        /// </summary>
        internal void ApplyBulkSubCascade(ZendeRix.Models.ItemsModel.SubCategorySingleModel sub)
        {
            ItemTemp.ApplyBulkSubSelection(sub);
            NotifyBulkCategoryBindingsChanged();
            IsBulkEdit = true;
        }


        /// <summary>
        /// Mirrors the direct branch of BulkVAT, including the copy into SalesTax and its spread to
        /// the drafts.
        /// </summary>
        internal void ApplyBulkVatCascade(double value)
        {
            ItemTemp.VAT = value;
            OnPropertyChanged(nameof(BulkVAT));
            NotifyBulkPricePropertiesChanged();
            IsBulkEdit = true;
            SalesTax = ItemTemp.VAT;
        }


      

        /// <summary>
        /// Set by every Bulk* change and by the warranty list updates; nothing in these members
        /// sets it back to false.
        /// </summary>
        public bool IsBulkEdit
        {
            get { return _isBulkEdit; }
            set
            {
                if (_isBulkEdit == value) return;
                _isBulkEdit = value;
                OnPropertyChanged(nameof(IsBulkEdit));
            }
        }


        /// <summary>
        /// Must be true for the Bulk* setters to route a change through the host's cascade.
        /// </summary>
        public bool IsBulkChangeItem
        {
            get { return _isBulkChangeItem; }
            set
            {
                if (_isBulkChangeItem == value) return;
                _isBulkChangeItem = value;
                OnPropertyChanged(nameof(IsBulkChangeItem));
            }
        }


        /// <summary>
        /// A row flagged as the new-entry row bypasses the host cascade and writes straight to its
        /// item.
        /// </summary>
        public bool IsNewBulkEntryRow
        {
            get { return _isNewBulkEntryRow; }
            set
            {
                if (_isNewBulkEntryRow == value) return;
                _isNewBulkEntryRow = value;
                OnPropertyChanged(nameof(IsNewBulkEntryRow));
            }
        }


        /// <summary>
        /// A newly added item also bypasses the host cascade.
        /// </summary>
        public bool IsNewlyAddedItem
        {
            get { return _isNewlyAddedItem; }
            set
            {
                if (_isNewlyAddedItem == value) return;
                _isNewlyAddedItem = value;
                OnPropertyChanged(nameof(IsNewlyAddedItem));
            }
        }


        /// <summary>
        /// A notifying flag for the row details panel in the grid.
        /// </summary>
        public bool IsRowDetailsExpanded
        {
            get { return _isRowDetailsExpanded; }
            set
            {
                if (_isRowDetailsExpanded == value) return;
                _isRowDetailsExpanded = value;
                OnPropertyChanged(nameof(IsRowDetailsExpanded));
            }
        }


        /// <summary>
        /// Null outside the bulk grid, which disables every cascade branch in the Bulk* setters.
        /// </summary>
        [JsonIgnore]
        public BulkItemEditVM BulkEditHost { get; set; }


        /// <summary>
        /// The channel flags read settings live on each access and raise no change notification of
        /// their own.
        /// </summary>
        public bool UI_WA
        {
            get
            {
                return SettingsModel._PelbevanSet.WhatsappSale;
            }

        }

        public bool UI_Zomato
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.Zomato;
            }

        }


          public bool UI_Swiggy
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.Swiggy;
            }

        }


         public bool UI_Ecwid
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.ecwid.Ecwid;
            }
        }


        public bool UI_Valtero
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.valtero.valtero;
            }
        }

        public bool UI_Woo
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.woocom.Woo;
            }
        }

         public bool UI_Nordatia
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.nordatia.Nordatia;
            }
        }


        public bool UI_Evdavex
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.EvdavexEnable;
            }
        }


        public bool UI_Shopify
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.shopify.Enable;
            }
        }


        public bool UI_Galnorio
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.galnorio.Enable;
            }
        }

       
        /// <summary>
        /// The last four channel flags also require IntegrationAccess to allow their key, besides
        /// the enable setting.
        /// </summary>
        public bool UI_PelneNex
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.pelneNex.Enable && IntegrationAccess.IsAllowed("pelnenex");
            }
        }


        public bool UI_HungerStation
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.hungerStation.Enable && IntegrationAccess.IsAllowed("hungerstation");
            }
        }


        public bool UI_Talabat
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.talabat.Enable && IntegrationAccess.IsAllowed("talabat");
            }
        }


        public bool UI_UberEats
        {
            get
            {
                return SettingsModel._PelbevanSet.ecom.uberEats.Enable && IntegrationAccess.IsAllowed("ubereats");
            }
        }


        /// <summary>
        /// True when any single channel flag is on. The else-if chain stops at the first true flag,
        /// which is enough because only zero versus non-zero is tested.
        /// </summary>
        public bool UI_Ecom
        {
            get
            {
                int c = 0; //to check if all are false

                if(UI_WA)
                    c++;
                else if (UI_Zomato)
                    c++;
                else if (UI_Swiggy)
                    c++;
                else if(UI_Ecwid)
                    c++;
                else if(UI_Valtero)
                    c++;
                else if(UI_Woo)
                    c++;
                else if (UI_Nordatia)
                    c++;
                else if (UI_Evdavex)
                    c++;
                else if (UI_Shopify)
                    c++;
                else if (UI_Galnorio)
                    c++;
                else if (UI_PelneNex)
                    c++;
                else if (UI_HungerStation)
                    c++;
                else if (UI_Talabat)
                    c++;
                else if (UI_UberEats)
                    c++;

                return (c > 0);
            }
        }


        /// <summary>
        /// Reads the POS mode setting live on each access.
        /// </summary>
        public bool UI_IsPOS
        {
            get
            {
                return SettingsModel._PelbevanSet.PosM;
            }
        }


        /// <summary>
        /// A new slab copies its values from the default slab when GetDefaultSlab returns one, or
        /// else from the rental's own defaults, with penalty mode falling back to "Fixed". It
        /// starts at MinUnits 1 and MaxUnits 0, and becomes the default when no slab is one yet.
        /// </summary>
        public ICommand AddRentalSlabCommand => new ZendeRix.Models.RelayCommand(_ =>
        {
            if (ItemTemp?.moredetails?.Rent == null) return;

            var rent = ItemTemp.moredetails.Rent;
            var templateSlab = rent.GetDefaultSlab();
            var makeDefault = !rent.Slabs.Any(s => s.IsDefault);
            rent.Slabs.Add(new RentalSlab
            {
                IsDefault = makeDefault,
                Period = templateSlab?.Period ?? rent.DefaultPeriod,
                MinUnits = 1,
                MaxUnits = 0,
                TaxPercent = templateSlab?.TaxPercent ?? rent.TaxPercent,
                RatePerUnit = templateSlab?.RatePerUnit ?? rent.DefaultRate,
                SecurityDeposit = templateSlab?.SecurityDeposit ?? rent.SecurityDeposit,
                MinimumAmount = templateSlab?.MinimumAmount ?? rent.MinimumAmount,
                ExceedPenaltyMode = templateSlab?.ExceedPenaltyMode ?? rent.ExceedPenaltyMode ?? "Fixed",
                ExceedPenaltyAmount = templateSlab?.ExceedPenaltyAmount ?? rent.ExceedPenaltyAmount
            });
        });


        /// <summary>
        /// Only a RentalSlab parameter removes anything; a missing rental or slab list does
        /// nothing.
        /// </summary>
        public ICommand RemoveRentalSlabCommand => new ZendeRix.Models.RelayCommand(p =>
        {
            if (ItemTemp?.moredetails?.Rent?.Slabs == null) return;
            if (p is RentalSlab slab)
                ItemTemp.moredetails.Rent.Slabs.Remove(slab);
        });


                /// <summary>
                /// Each change of language or of AutoTranslate is stored in the general settings,
                /// so the choice carries over to the next item opened.
                /// </summary>
                public string ItemTranslateLang
        {
            get { return _itemTranslateLang; }
            set
            {
                if (_itemTranslateLang == value) return;
                _itemTranslateLang = value;
                OnAutoTranslateChanged();
            }
        }


        /// <summary>
        /// Only languages with a GCode are offered, sorted by name; the list is rebuilt on every
        /// read.
        /// </summary>
        public List<TranslatorLanguageMd.TranslatorLanguagesSingle> TranslateLanguages => TranslatorLanguageMd.Languages
            .Where(x => !string.IsNullOrWhiteSpace(x.GCode))
            .OrderBy(x => x.Lang)
            .ToList();


        /// <summary>
        /// Shares OnAutoTranslateChanged with the language, so toggling also saves both settings.
        /// </summary>
        public bool AutoTranslate
        {
            get { return _autoTranslate; }
            set
            {
                if (_autoTranslate == value) return;
                _autoTranslate = value;
                OnAutoTranslateChanged();
            }
        }


        /// <summary>
        /// Shows one error for a run of failures. The flag blocks repeats until a successful
        /// translation clears it or TranslateClick resets it. The text is the helper's last error,
        /// or a standard line when that is empty.
        /// </summary>
        void NotifyTranslateFailed()
        {
            if (_translateFailureNotified) return;
            _translateFailureNotified = true;
            var msg = PelbeVanHelper1.LastTranslateError;
            MessageBox2.GetService().ShowE(
                string.IsNullOrEmpty(msg) ? "Translation service returned nothing." : msg,
                "Auto Translate", 4);
        }


        /// <summary>
        /// Raises both properties and writes both into _PelbevanSet before saving, whichever of the
        /// two changed.
        /// </summary>
        void OnAutoTranslateChanged()
        {
            OnPropertyChanged(nameof(ItemTranslateLang));
            OnPropertyChanged(nameof(AutoTranslate));
            SettingsModel._PelbevanSet.ItemTranslateLang = ItemTranslateLang;
            SettingsModel._PelbevanSet.ItemAutoTranslate = AutoTranslate;
            PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        }



        /// <summary>
        /// The name also goes into the child draft: BaseName always, then UpdateQtyChange when a
        /// ChildMode is set, or Name otherwise. TranslateItemName is started without await, so the
        /// item name updates at once and any translation lands later.
        /// </summary>
        public string ItemName
        {
            get { return _itemName; }
            set
            {
                if (_itemName == value) return;
                _itemName = value;
                codeAdvSingle.BaseName = value;
                if (!string.IsNullOrEmpty(codeAdvSingle.ChildMode))
                    codeAdvSingle.UpdateQtyChange();
                else
                    codeAdvSingle.Name = value;
                TranslateItemName();
            }
        }


        /// <summary>
        /// Translates from en to the chosen language and writes the reply into both nick and the
        /// child draft's Alias. An empty name clears nick. If canTranslate, AutoTranslate or the
        /// language is missing, it stops after the name update.
        /// </summary>
        async Task TranslateItemName()
        {
            ItemTemp.Name = _itemName;
            OnPropertyChanged(nameof(ItemName));
            if (!canTranslate) return;
            if (!AutoTranslate) return;
            if (string.IsNullOrEmpty(ItemTranslateLang)) return;

            if (string.IsNullOrEmpty(ItemName))
            {
                ItemTemp.moredetails.StockDetails.nick = "";
                return;
            }

            string Reply = await PelbeVanHelper1.TranslateText(ItemName, "en", ItemTranslateLang, "TranslateItemName");

            if (string.IsNullOrEmpty(Reply))
            {
                NotifyTranslateFailed();
                return;
            }
            _translateFailureNotified = false;
            codeAdvSingle.Alias = ItemTemp.moredetails.StockDetails.nick = Reply;
        }


        /// <summary>
        /// Clears suppressChangeTracking so that change tracking can run.
        /// </summary>
        public void EnableChangeTracking()
        {
            suppressChangeTracking = false;
        }

        
        /// <summary>
        /// Restores Department / Category / Sub from the item's stored category names (fixes empty dropdowns after reload).
        /// </summary>
        public void RestoreCategorySelections()
        {
            // Names stored on the item but missing from the lists are added first, so the lookups
            // below can find an object even for categories the loaded lists lack.
            if (ItemTemp == null) return;

            string deptName = ItemTemp.Category ?? string.Empty;
            string mainName = ItemTemp.main ?? string.Empty;
            string subName = ItemTemp.sub ?? string.Empty;
            EnsureItemCategoryNamesInLists(deptName, mainName, subName);
            // Matching ignores case, and each level must also match its parents, so a main named
            // Tea under another department is never chosen.
            var dept = !string.IsNullOrEmpty(deptName)
                ? _itemCategory.DepartmentList?.FirstOrDefault(x =>
                    string.Equals(x.Category, deptName, StringComparison.OrdinalIgnoreCase))
                : null;
            var main = !string.IsNullOrEmpty(mainName)
                ? _itemCategory.CategoryList?.FirstOrDefault(x =>
                    string.Equals(x.Category, deptName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Main, mainName, StringComparison.OrdinalIgnoreCase))
                : null;
            var sub = !string.IsNullOrEmpty(subName)
                ? _itemCategory.SubCategoryList?.FirstOrDefault(x =>
                    string.Equals(x.Category, deptName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Main, mainName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Sub, subName, StringComparison.OrdinalIgnoreCase))
                : null;

            // Fields are set directly with the suppress flag on, so the Selected* setters' sync
            // back into the item does not run. Only non-null matches are applied to the item, so
            // an unmatched level keeps its stored name.
            _suppressCategorySelectionSync = true;
            try
            {
                _selectedDept = dept;
                _selectedMain = main;
                _selectedSub = sub;
                TempCategories.SelectedDept = dept;
                TempCategories.SelectedMain = main;
                TempCategories.SelectedSub = sub;
                if (dept != null)
                    ItemTemp.ApplyBulkCategorySelection(dept);
                if (main != null)
                    ItemTemp.ApplyBulkMainSelection(main);
                if (sub != null)
                    ItemTemp.ApplyBulkSubSelection(sub);
            }
            finally
            {
                _suppressCategorySelectionSync = false;
            }

            // The six bindings are raised once, after the guarded block has finished.
            OnPropertyChanged(nameof(SelectedDept));
            OnPropertyChanged(nameof(SelectedMain));
            OnPropertyChanged(nameof(SelectedSub));
            OnPropertyChanged(nameof(SelectedDeptName));
            OnPropertyChanged(nameof(SelectedMainName));
            OnPropertyChanged(nameof(SelectedSubName));
        }


        /// <summary>
        /// Mirrors ItemTemp.MRP and sets the child draft's mrp to MRP divided by its qty; MRP 120
        /// with qty 12 gives 10. PredictChildMRP works the other way and multiplies.
        /// </summary>
        public double MRP
        {
            get
            {
                return _mrp;
            }
            set
            {
                if (_mrp == value) return;
                _mrp = value;
                OnMRPChanged();
            }
        }


        void OnMRPChanged()
        {
            OnPropertyChanged(nameof(MRP));

            this.ItemTemp.MRP = this.MRP;
            this.codeAdvSingle.mrp = this.MRP / this.codeAdvSingle.qty;
        }



        /// <summary>
        /// One rate feeds the item's VAT, the add-on, child and group price drafts, and PurchaseTax
        /// while canChangePurchaseTax is on. RaiseAll then refreshes the item's bindings.
        /// </summary>
        public double SalesTax
        {
            get
            {
                return _salesTax;
            }
            set
            {
                if (_salesTax == value) return;
                _salesTax = value;
                OnSalesTaxChanged();
            }
        }


        void OnSalesTaxChanged()
        {
            OnPropertyChanged(nameof(SalesTax));

            this.ItemTemp.VAT = this.SalesTax;
            this.SCatTemp.Vat = this.SalesTax;
            this.codeAdvSingle.tax = this.SalesTax;
            this.TempMultiPrice.Tax = this.SalesTax;

            if (canChangePurchaseTax)
            {
                this.PurchaseTax = this.SalesTax;
            }

            ItemTemp.RaiseAll();
            OnPropertyChanged(nameof(ItemTemp));
        }


        /// <summary>
        /// Mirrors the purchase tax stored in moredetails; SaveSync copies this value into the item
        /// when it stores it.
        /// </summary>
        public double PurchaseTax
        {
            get
            {
                return _purchaseTax;
            }
            set
            {
                if (_purchaseTax == value) return;
                _purchaseTax = value;
                OnPurchaseTaxChanged();
            }
        }


        /// <summary>
        /// While canChangePurchaseTax is on, any purchase tax change sets PurchaseTaxDiff, even
        /// when the rate came from SalesTax. The rate is then stored and the three buying-price
        /// handlers rerun.
        /// </summary>
        void OnPurchaseTaxChanged()
        {
            OnPropertyChanged(nameof(PurchaseTax));


            if (!this.ItemTemp.moredetails.PurchaseTaxDiff && canChangePurchaseTax)
            {
                this.ItemTemp.moredetails.PurchaseTaxDiff = true;
            }

            this.ItemTemp.moredetails.PurchaseTax = this.PurchaseTax;
            ItemTemp.OnBuyingPriceChanged();
            ItemTemp.OnBuyingPriceWtaxChanged();
            ItemTemp.OnCostWTaxChanged();
        }


        public double CessPercent
        {
            get { return _cessPercent; }
            set
            {
                if (_cessPercent == value) return;
                _cessPercent = value;
                OnCessPercentChanged();
            }
        }

        /// <summary>
        /// Header text for the cess column; a rate of 1.5 gives "CESS 1.5%".
        /// </summary>
        public string CessPercentageHead
        {
            get { return "CESS " + this.CessPercent + "%"; }
        }

        /// <summary>
        /// The chained assignment writes one rate into the child draft, the item, the group price
        /// draft and the add-on draft; the item's VAT change handler then runs.
        /// </summary>
        void OnCessPercentChanged()
        {
            OnPropertyChanged(nameof(CessPercent));
            OnPropertyChanged(nameof(CessPercentageHead));


            this.codeAdvSingle.Cess = this.ItemTemp.moredetails.moreDetials.Cess = this.TempMultiPrice.Cess = this.SCatTemp.Cess = this.CessPercent;
            this.ItemTemp.OnVATChanged();
        }

        /// <summary>
        /// TranslateItemChildName is started without await, so the draft's Name updates at once and
        /// Alias later.
        /// </summary>
        public string ItemChildName
        {
            get { return _itemChildName; }
            set
            {
                if (_itemChildName == value) return;
                _itemChildName = value;

                TranslateItemChildName();
            }
        }


        /// <summary>
        /// Unlike TranslateItemName, an empty child name leaves the draft's Alias as it was.
        /// </summary>
        async Task TranslateItemChildName()
        {

            codeAdvSingle.Name = _itemChildName;
            OnPropertyChanged(nameof(ItemChildName));


            if (!canTranslate) return;
            if (!AutoTranslate) return;
            if (string.IsNullOrEmpty(ItemTranslateLang)) return;

            if (string.IsNullOrEmpty(ItemChildName)) return;

            string Reply = await PelbeVanHelper1.TranslateText(ItemChildName, "en", ItemTranslateLang, "TranslateItemChildName");

            if (string.IsNullOrEmpty(Reply))
            {
                NotifyTranslateFailed();
                return;
            }
            _translateFailureNotified = false;
            codeAdvSingle.Alias = Reply;

        }


        /// <summary>
        /// Writes the unit to the item and to the child draft together through OnQuantityinChanged.
        /// </summary>
        public string Quantityin
        {
            get
            {
                return _quantityin;
            }
            set
            {
                if (_quantityin == value) return;
                _quantityin = value;
                OnQuantityinChanged();
            }
        }


        /// <summary>
        /// The chained assignment sets codeAdvSingle.qtyin first, then the item's Quantityin, to
        /// the same value.
        /// </summary>
        void OnQuantityinChanged()
        {
            OnPropertyChanged(nameof(Quantityin));
            ItemTemp.Quantityin = this.codeAdvSingle.qtyin = Quantityin;
        }


        /// <summary>
        /// Puts the unit back into the combo after its source list changed. The UoM list is
        /// refreshed first, then the field is written without the setter's equality check and
        /// raised. Blank input falls back to the item's unit, then to "NOS"; " kg " becomes "kg".
        /// </summary>
        public void NudgeQuantityinSelection(string qtyIn = null)
        {
            var ui = (qtyIn ?? ItemTemp?.Quantityin ?? "").Trim();
            if (string.IsNullOrEmpty(ui))
                ui = "NOS";

            RefreshAvailableUoMList();
            _quantityin = ui;
            if (ItemTemp != null)
                ItemTemp.Quantityin = ui;
            if (codeAdvSingle != null)
                codeAdvSingle.qtyin = ui;
            OnPropertyChanged(nameof(Quantityin));
        }



        /// <summary>
        /// The HSN text mirrors ItemTemp.NameAli. Each change starts OnHsnSearchSearch without
        /// awaiting it.
        /// </summary>
        public string HsnSearch
        {
            get => _hsnSearch;
            set
            {
                if (_hsnSearch == value) return;
                _hsnSearch = value;
                OnHsnSearchSearch();
            }
        }

        /// <summary>
        /// Writes NameAli first, then searches only when lookups are allowed and the text is
        /// present. The popup opens only when results came back; an empty text leaves the previous
        /// HsnList and popup state as they were.
        /// </summary>
        public async Task OnHsnSearchSearch()
        {
            OnPropertyChanged(nameof(HsnSearch));
            ItemTemp.NameAli = HsnSearch;
            if (!canHsnSearch) return;
            if (string.IsNullOrEmpty(HsnSearch)) return;
            HsnList = await ZendeRixHelper.RestPostClearTaxHsnSearch(HsnSearch);
            OnPropertyChanged(nameof(HsnList));
            if (HsnList != null && HsnList.resultsList != null && HsnList.resultsList.Any())
            {
                HsnSearchPopupOpen = true;
            }
            else HsnSearchPopupOpen = false;
        }

        
        /// <summary>
        /// Holds the last search response; its change is raised by OnHsnSearchSearch.
        /// </summary>
        public HsnModel.HsnModelResponse HsnList { get; set; }


        /// <summary>
        /// Opened after a search with results and closed by OnHsnSelected or an empty search.
        /// </summary>
        public bool HsnSearchPopupOpen
        {
            get => _hsnSearchPopupOpen;
            set
            {
                if (_hsnSearchPopupOpen == value) return;
                _hsnSearchPopupOpen = value;
                OnPropertyChanged(nameof(HsnSearchPopupOpen));
            }
        }


        /// <summary>
        /// Uses reference equality, so choosing an equal but different hit still applies it.
        /// </summary>
        public HsnModel.Hit SelectedHsn
        {
            get => _selectedHsn;
            set
            {
                if (ReferenceEquals(_selectedHsn, value)) return;
                _selectedHsn = value;
                OnHsnSelected();
            }
        }

        
        /// <summary>
        /// Exceptions from applying a hit are only passed to Debug, so a bad rate string never
        /// reaches the user as an error.
        /// </summary>
        public void OnHsnSelected()
        {
            try
            {
                OnPropertyChanged(nameof(SelectedHsn));
                if (SelectedHsn == null) return;
                // The chosen code is written back into the search text with lookups off, so the
                // closed popup is not reopened by a new search.
                canHsnSearch = false;
                HsnSearch = SelectedHsn.product_hsn_code;
                canHsnSearch = true;
                HsnSearchPopupOpen = false;

                // Rates apply only to Indian codes. "NIL" gives 0, "18%" gives 18, and any other
                // text, such as a bare "18", leaves 0. The item's VAT is set first, then SalesTax,
                // whose handler spreads the rate.
                if (!SelectedHsn.IsIndian) return;
                string rate = SelectedHsn.product_rate; // '1%'
                double sRate = 0.0;
                if (rate.ToUpper() == "NIL")
                    sRate = 0.0;
                else if (rate.Contains("%"))
                {
                    rate = rate.Replace("%", "");
                    sRate = ZendeRixHelper.ToDouble(rate);
                }
                SalesTax = ItemTemp.VAT = sRate;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(OnHsnSelected));
            }
        }


        /// <summary>The last barcode-database answer; read back by SearchBarcode to fill the item.</summary>
        private ZendeRix.Models.ScanBotBarcodeResult? _barcodeSearchResult;

        /// <summary>
        /// Fills empty item fields from an online lookup of ItemTemp.code. _isBarcodeLoading makes
        /// an overlapping call return at once, and finally clears it on every path.
        /// </summary>
        public async Task SearchBarcode()
        {
            if (_isBarcodeLoading) return;
            _isBarcodeLoading = true;
            try
            {
                if (string.IsNullOrEmpty(ItemTemp.code))
                {
                    _isBarcodeLoading = false;
                    return;
                }
                
                // BarcodeDispose runs right after the lookup and before the result is checked, so
                // image addresses are cleared even when nothing is found.
                _barcodeSearchResult = await ZendeRixHelper.RestGetScanBotBarcode(ItemTemp.code);
                BarcodeDispose();

                if (_barcodeSearchResult == null)
                {
                    _isBarcodeLoading = false;
                    return;
                }

                if (_barcodeSearchResult.product == null)
                {
                    _isBarcodeLoading = false;
                    return;
                }
                if (string.IsNullOrEmpty(_barcodeSearchResult.product.name))
                {
                    _isBarcodeLoading = false;
                    return;
                }
                
                // Name and brand are filled only when empty. The name goes through the ItemName
                // setter, which updates the child draft and may start a translation.
                ItemName = !string.IsNullOrEmpty(ItemName) ?  ItemName:_barcodeSearchResult.product.name??"";
                ItemTemp.Brand = !string.IsNullOrEmpty(ItemTemp.Brand) ?  ItemTemp.Brand : _barcodeSearchResult.product.brand??"";
                
                // Up to three path entries serve as department, main and sub. Records are created
                // only when the item has no department. A missing department is saved, then main
                // and sub when the item lacks them, and the category lists are reloaded.
                if (_barcodeSearchResult.product.categoryPath.Any())
                {
                    string cat1 = _barcodeSearchResult.product.categoryPath.Count() >= 1 ? _barcodeSearchResult.product.categoryPath[0] : "";
                    string cat2 = _barcodeSearchResult.product.categoryPath.Count() >= 2 ? _barcodeSearchResult.product.categoryPath[1] : "";
                    string cat3 = _barcodeSearchResult.product.categoryPath.Count() >= 3 ? _barcodeSearchResult.product.categoryPath[2] : "";

                    if (!string.IsNullOrEmpty(cat1) && string.IsNullOrEmpty(ItemTemp.Category))
                    {
                        DepartmentModelSingle saveDep =
                            ItemsModel._itemCategory.DepartmentList.FirstOrDefault(x =>
                                x.Category.ToLower() == cat1.ToLower());
                        if (saveDep == null)
                        {
                                await new DepartmentModelSingle { Category = cat1 }.SaveCategory(false);
                        }
                        if (!string.IsNullOrEmpty(cat2) && string.IsNullOrEmpty(ItemTemp.main))
                        {
                            CategorySingleModel saveMain =
                                ItemsModel._itemCategory.CategoryList.FirstOrDefault(x =>
                                    x.Category.ToLower() == cat1.ToLower() && x.Main.ToLower() == cat2.ToLower());
                            if (saveMain == null)
                            {
                                    await new CategorySingleModel()
                                        { Category = cat1, Main = cat2 }.SaveMainCategory(false);
                            }

                            if (!string.IsNullOrEmpty(cat3) && string.IsNullOrEmpty(ItemTemp.sub))
                            {
                            SubCategorySingleModel saveSub =
                                    ItemsModel._itemCategory.SubCategoryList.FirstOrDefault(x =>
                                        x.Category.ToLower() == cat1.ToLower() && x.Main.ToLower() == cat2.ToLower() && x.Sub.ToLower() == cat3.ToLower());
                                if (saveSub == null)
                                {
                                    await new SubCategorySingleModel()
                                        { Category = cat1, Main = cat2, Sub = cat3 }.SaveSubCategory(false);
                                }
                            }
                        }

                        await ItemsModel._itemCategory.LoadCategories();
                    }

                    // This selection runs even when the item already had a category, replacing it
                    // with the barcode's category when a matching entry exists.
                    if (!string.IsNullOrEmpty(cat1))
                    {
                        var foundDept = ItemsModel._itemCategory.DepartmentList.FirstOrDefault(x => string.Equals(x.Category, cat1, StringComparison.OrdinalIgnoreCase));
                        if (foundDept != null) SelectedDept = foundDept;
                    }

                    if (!string.IsNullOrEmpty(cat2))
                    {
                        var foundMain = ItemsModel._itemCategory.CategoryList.FirstOrDefault(x => string.Equals(x.Category, cat1, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Main, cat2, StringComparison.OrdinalIgnoreCase));
                        if (foundMain != null) SelectedMain = foundMain;
                    }

                    if (!string.IsNullOrEmpty(cat3))
                    {
                        var foundSub = ItemsModel._itemCategory.SubCategoryList.FirstOrDefault(x => string.Equals(x.Category, cat1, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Main, cat2, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Sub, cat3, StringComparison.OrdinalIgnoreCase));
                        if (foundSub != null) SelectedSub = foundSub;
                    }
                    
                    
                }

                // Each spec is a list of strings found by its label text. The Set* helpers remove
                // the label entries from that list and parse the first entry left.
                if (_barcodeSearchResult.product.specs !=null && _barcodeSearchResult.product.specs.Any())
                {
                    var cSpecDimemnsions = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("Dimensions"));
                    SetDimentions(cSpecDimemnsions);
                    var sSpecWeigth = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("Gross weight"));
                    SetWeight(sSpecWeigth, "Gross weight");
                    var nSpecWeigth = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("Net weight"));
                    SetWeight(nSpecWeigth, "Net weight");
                    var hSpec = _barcodeSearchResult.product.specs.FirstOrDefault(x => x.Contains("HS code"));
                    SetHSN(hSpec);
                }

                // The image address is added to the list and downloaded, and the thumbnail's
                // returned name becomes Fname.
                var imageUrl = _barcodeSearchResult.product.imageUrl ?? "";
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    ItemTemp.moredetails.img.url.Add(imageUrl);
                    ItemTemp.moredetails.img.Fname = await PelbeVanItemHelper2.GetService().DownloadItemThumbnail(imageUrl);
                }

            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, nameof(SearchBarcode), 2);
            }
            finally
            {
                _isBarcodeLoading = false;
            }
        }

        /// <summary>
        /// Adds placeholder records for stored names missing from the lists. Stored 'drinks' and
        /// 'Tea', with the list holding 'Drinks', add main Tea under 'Drinks'. A null list gets
        /// nothing, and OnChangeCategoryListTemp runs after each main or sub added.
        /// </summary>
        private void EnsureItemCategoryNamesInLists(string deptName, string mainName, string subName)
        {
            if (!string.IsNullOrEmpty(deptName))
            {
                if (_itemCategory.DepartmentList == null || !_itemCategory.DepartmentList.Any(x => string.Equals(x.Category, deptName, StringComparison.OrdinalIgnoreCase)))
                {
                    _itemCategory.DepartmentList?.Add(new DepartmentModelSingle { Category = deptName, oldCategoryName = deptName });
                }
            }

            var deptKey = _itemCategory.DepartmentList?.FirstOrDefault(x => string.Equals(x.Category, deptName, StringComparison.OrdinalIgnoreCase))?.Category ?? deptName;
            if (!string.IsNullOrEmpty(deptKey) && !string.IsNullOrEmpty(mainName))
            {
                if (_itemCategory.CategoryList == null || !_itemCategory.CategoryList.Any(x =>
                        string.Equals(x.Category, deptKey, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Main, mainName, StringComparison.OrdinalIgnoreCase)))
                {
                    _itemCategory.CategoryList?.Add(new CategorySingleModel { Category = deptKey, Main = mainName, OldMainName = mainName });
                    _itemCategory.OnChangeCategoryListTemp();
                }
            }

            var mainKey = _itemCategory.CategoryList?.FirstOrDefault(x =>
                              string.Equals(x.Category, deptKey, StringComparison.OrdinalIgnoreCase) &&
                              string.Equals(x.Main, mainName, StringComparison.OrdinalIgnoreCase))?.Main ?? mainName;

            if (!string.IsNullOrEmpty(deptKey) && !string.IsNullOrEmpty(mainKey) && !string.IsNullOrEmpty(subName))
            {
                if (_itemCategory.SubCategoryList == null || !_itemCategory.SubCategoryList.Any(x =>
                        string.Equals(x.Category, deptKey, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Main, mainKey, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Sub, subName, StringComparison.OrdinalIgnoreCase)))
                {
                    _itemCategory.SubCategoryList?.Add(new SubCategorySingleModel { Category = deptKey, Main = mainKey, Sub = subName });
                    _itemCategory.OnChangeCategoryListTemp();
                }
            }
        }


        /// <summary>
        /// Takes the first non-label entry, drops its spaces and expects exactly three numbers; "10
        /// × 20 × 30 cm" gives 10, 20, 30 and "cm". The unit is what remains after removing the
        /// numbers and separators, lower-cased. Any other count of numbers changes nothing.
        /// </summary>
        private void SetDimentions(List<string> dimen)
        {
            if (dimen == null)
                return;

            dimen.RemoveAll(x => x.Contains("Dimensions"));

            string unit = "mm";
            double l = 0, w = 0, h = 0;

            string dim = dimen.FirstOrDefault();

            if (string.IsNullOrEmpty(dim))
                return;


            dim = dim.Replace(" ", "");
            var nums = Regex.Matches(dim, @"([\d.]+)");

            if (nums.Count == 3)
            {
                l = double.Parse(nums[0].Value);
                w = double.Parse(nums[1].Value);
                h = double.Parse(nums[2].Value);

                unit = dim.Replace(nums[0].Value, "")
                      .Replace(nums[1].Value, "")
                      .Replace(nums[2].Value, "")
                      .Replace("×", "")
                      .Replace("X", "")
                      .Trim();

                ItemTemp.moredetails.StockDetails.DimenUnit = unit.ToLower();
                ItemTemp.moredetails.StockDetails.Length = l;
                ItemTemp.moredetails.StockDetails.Width = w;
                ItemTemp.moredetails.StockDetails.Height = h;
            }
        }


        /// <summary>
        /// Follows the same pattern with exactly one number; "500 g" gives 500 and "g". The label
        /// picks gross or net, but both share WeightUnit, so the net weight, parsed after the
        /// gross, sets the unit last.
        /// </summary>
        private void SetWeight(List<string> weight, string type)
        {
            if (weight == null)
                return;


            weight.RemoveAll(x => x.Contains(type));

            string unit = "g";
            double wght = 0;

            string wa = weight.FirstOrDefault();

            if (string.IsNullOrEmpty(wa))
                return;


            wa = wa.Replace(" ", "");
            var nums = Regex.Matches(wa, @"([\d.]+)");

            if (nums.Count == 1)
            {
                wght = double.Parse(nums[0].Value);

                unit = wa.Replace(nums[0].Value, "")
                        .Trim();

                ItemTemp.moredetails.StockDetails.WeightUnit = unit.ToLower();

                if (type == "Gross weight")
                    ItemTemp.moredetails.StockDetails.GrossWeight = wght;
                else if (type == "Net weight")
                    ItemTemp.moredetails.StockDetails.NetWeight = wght;
            }
        }


        /// <summary>
        /// Used only while the HSN field is empty. The code is written with lookups switched off,
        /// so no search or popup follows.
        /// </summary>
        private void SetHSN(List<string> HSNList)
        {
            if (HSNList == null)
                return;

            if (!string.IsNullOrEmpty(HsnSearch))
                return;

            HSNList.RemoveAll(x => x.Contains("HS code"));

            string hsn = HSNList.FirstOrDefault();

            if (string.IsNullOrEmpty(hsn))
                return;

            canHsnSearch = false;
            HsnSearch = hsn;
            canHsnSearch = true;
        }


        /// <summary>
        /// Turns null name, description and brand into empty strings and clears the image address
        /// list, while keeping an existing Fname.
        /// </summary>
        public void BarcodeDispose()
        {
            ItemName = string.IsNullOrEmpty(ItemName) ? "" : ItemName;
            ItemTemp.Description = string.IsNullOrEmpty(ItemTemp.Description) ? "" : ItemTemp.Description;
            ItemTemp.Brand = string.IsNullOrEmpty(ItemTemp.Brand) ? "" : ItemTemp.Brand;

            ItemTemp.moredetails.img.url.Clear();
            ItemTemp.moredetails.img.Fname = string.IsNullOrEmpty(ItemTemp.moredetails.img.Fname) ? "" : ItemTemp.moredetails.img.Fname;
        }




        /// <summary>
        /// Returns the shared category model itself, so a selection set through it is seen by
        /// anything else reading ItemsModel._itemCategory.
        /// </summary>
        public ItemCategoryList TempCategories
        {
            get
            {
                return ItemsModel._itemCategory;
            }
        }


        //Category
        public DepartmentModelSingle SelectedDept
        {
            get => _selectedDept;
            set
            {
                // Avoid nulling selection during transient UI resets;
                // preserve existing stored department.
                if (value == null && TryKeepExistingDept())
                {
                    return;
                }

                if (_selectedDept == value)
                    return;

                _selectedDept = value;
                OnSelectedDeptChanged();
            }
        }




        /// <summary>
        /// The shared model always gets the selection; under the suppress flag the item is left
        /// alone. Otherwise the item takes the department's object and name, and a main that does
        /// not belong is cleared. RestoreCategorySelections then re-resolves all three levels.
        /// </summary>
        public void OnSelectedDeptChanged()
        {
            OnPropertyChanged(nameof(SelectedDept));
            OnPropertyChanged(nameof(SelectedDeptName));

            TempCategories.SelectedDept = SelectedDept;
            if (_suppressCategorySelectionSync)
                return;

            ItemTemp.SelectedDept = SelectedDept;
            ItemTemp.Category = SelectedDept != null ? SelectedDept.Category : "";

            ClearMismatchedMainAndSubForCurrentDepartment();
            RestoreCategorySelections();

            OnPropertyChanged(nameof(SelectedDeptName));
        }




        //Main
        public CategorySingleModel SelectedMain
        {
            get => _selectedMain;
            set
            {
                // Avoid nulling selection during transient UI resets;
                // preserve existing stored main category.
                if (value == null && TryKeepExistingMain())
                {
                    return;
                }

                if (_selectedMain == value)
                    return;

                _selectedMain = value;
                OnSelectedMainChanged();
            }
        }



        /// <summary>
        /// Mirrors OnSelectedDeptChanged one level down: the item takes the main's object and name,
        /// and a sub that no longer belongs is cleared before the restore.
        /// </summary>
        private void OnSelectedMainChanged()
        {
            OnPropertyChanged(nameof(SelectedMain));
            OnPropertyChanged(nameof(SelectedMainName));

            TempCategories.SelectedMain = SelectedMain;

            if (_suppressCategorySelectionSync)
                return;

            ItemTemp.SelectedMain = SelectedMain;
            ItemTemp.main = SelectedMain != null ? SelectedMain.Main : "";

            ClearMismatchedSubForCurrentMain();
            RestoreCategorySelections();

            OnPropertyChanged(nameof(SelectedMainName));
        }





        //Sub
        public SubCategorySingleModel SelectedSub
        {
            get => _selectedSub;
            set
            {
                // Avoid nulling selection during transient UI resets;
                // preserve existing stored sub category.
                if (value == null && TryKeepExistingSub())
                {
                    return;
                }

                if (_selectedSub == value)
                    return;

                _selectedSub = value;
                OnSelectedSubChanged();
            }
        }



        /// <summary>
        /// The lowest level: the item takes the sub's object and name, and no other level is
        /// touched or restored.
        /// </summary>
        private void OnSelectedSubChanged()
        {
            OnPropertyChanged(nameof(SelectedSub));
            OnPropertyChanged(nameof(SelectedSubName));

            TempCategories.SelectedSub = SelectedSub;
            if (_suppressCategorySelectionSync)
                return;

            ItemTemp.SelectedSub = SelectedSub;
            ItemTemp.sub = SelectedSub != null ? SelectedSub.Sub : "";

            OnPropertyChanged(nameof(SelectedSubName));
        }





        /// <summary>
        /// The text counterpart of SelectedDept, read from the item's name. A blank value while
        /// lists load is ignored and the old name re-raised.
        /// </summary>
        public string SelectedDeptName
        {
            get
            {
                return ItemTemp?.Category ?? string.Empty;
            }
            set
            {
                if (_suppressCategorySelectionSync)
                    return;

                // Do not clear from UI while lists are loading.
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (!string.IsNullOrEmpty(ItemTemp?.Category) && _itemCategory.isListLoading)
                    {
                        OnPropertyChanged(nameof(SelectedDeptName));
                        return;
                    }
                }

                var existing = ItemTemp?.Category ?? string.Empty;
                bool allowClear = _itemCategory.DepartmentList?.Count > 0
                    ? _itemCategory.DepartmentList?.Any(x => string.Equals(x.Category, ItemTemp?.Category, StringComparison.OrdinalIgnoreCase)) == true
                    : true;

                if (!TrySetCategoryName(value, existing, allowClear, v =>
                    {
                        if (ItemTemp != null)
                            ItemTemp.Category = v;
                    }))
                {
                    return;
                }

                // A real change clears main and sub that no longer match, and then all three
                // levels are re-resolved from the names.
                if (!string.Equals(existing, value ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    ClearMismatchedMainAndSubForCurrentDepartment();
                }

                RestoreCategorySelections();
            }
        }



        /// <summary>
        /// An empty CategoryList also counts as the current main still existing, so a blank value
        /// cannot clear it.
        /// </summary>
        public string SelectedMainName
        {
            get
            {
                return ItemTemp?.main ?? string.Empty;
            }
            set
            {
                if (_suppressCategorySelectionSync)
                    return;

                var existing = ItemTemp?.main ?? string.Empty;
                bool allowClear = _itemCategory.CategoryList?.Count > 0
                    ? _itemCategory.CategoryList?.Any(x => string.Equals(x.Category, ItemTemp?.Category, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Main, ItemTemp?.main, StringComparison.OrdinalIgnoreCase)) == true
                    : true;

                if (!TrySetCategoryName(value, existing, allowClear, v =>
                    {
                        if (ItemTemp != null)
                            ItemTemp.main = v;
                    }))
                {
                    return;
                }

                if (!string.Equals(existing, value ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    ClearMismatchedSubForCurrentMain();
                }

                RestoreCategorySelections();
            }
        }



        /// <summary>
        /// Follows the same rules for the sub; a blank value clears it only when the stored triple
        /// is absent from a non-empty SubCategoryList.
        /// </summary>
        public string SelectedSubName
        {
            get
            {
                return ItemTemp?.sub ?? string.Empty;
            }
            set
            {
                if (_suppressCategorySelectionSync)
                    return;

                bool allowClear = _itemCategory.SubCategoryList?.Count > 0
                    ? _itemCategory.SubCategoryList?.Any(x =>
                        string.Equals(x.Category, ItemTemp?.Category, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Main, ItemTemp?.main, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(x.Sub, ItemTemp?.sub, StringComparison.OrdinalIgnoreCase)) == true
                    : true;

                if (!TrySetCategoryName(value, ItemTemp?.sub, allowClear, v =>
                    {
                        if (ItemTemp != null)
                            ItemTemp.sub = v;
                    }))
                {
                    return;
                }

                RestoreCategorySelections();
            }
        }


        /// <summary>
        /// Keeps main only when the department and main pair exists in CategoryList, ignoring case.
        /// Otherwise main and sub are blanked on the item, the fields and the shared model without
        /// running the setters. A valid main moves on to the sub check.
        /// </summary>
        private void ClearMismatchedMainAndSubForCurrentDepartment()
        {
            if (ItemTemp == null)
                return;

            var dept = ItemTemp.Category ?? string.Empty;
            var main = ItemTemp.main ?? string.Empty;

            var validMain =
                !string.IsNullOrEmpty(dept) &&
                !string.IsNullOrEmpty(main) &&
                _itemCategory.CategoryList != null &&
                _itemCategory.CategoryList.Any(x =>
                    string.Equals(x.Category, dept, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Main, main, StringComparison.OrdinalIgnoreCase));

            if (!validMain)
            {
                ItemTemp.main = string.Empty;
                ItemTemp.sub = string.Empty;
                _selectedMain = null;
                _selectedSub = null;
                TempCategories.SelectedMain = null;
                TempCategories.SelectedSub = null;
                OnPropertyChanged(nameof(SelectedMain));
                OnPropertyChanged(nameof(SelectedMainName));
                OnPropertyChanged(nameof(SelectedSub));
                OnPropertyChanged(nameof(SelectedSubName));
                return;
            }

            ClearMismatchedSubForCurrentMain();
        }

            //======================================================================================
    
    public ObservableCollection<SupplierModel.Supplier_model> SuppliersList => SupplierModel._SupplierList.Supplier;


        //======================================================================================
    
    //==================================================================
    
    public List<string> CompanyList => ZendeRix.Models.ItemsModel._itemList.ItemList
                                     .Where(x => !String.IsNullOrEmpty(x.company))
                                     .Select(x => x.company)
                                     .Distinct()
                                     .ToList();

    /// <summary>
    /// This and the next five suggestion lists are rebuilt from every item on each read, as
    /// non-empty distinct values compared with case. LoadData raises them once after loading.
    /// </summary>
    public List<string> BrandList => ZendeRix.Models.ItemsModel._itemList.ItemList
                                     .Where(x => !String.IsNullOrEmpty(x.Brand))
                                     .Select(x => x.Brand)
                                     .Distinct()
                                     .ToList();


    /// <summary>
    /// This list and the part, article and colour lists read StockDetails under moredetails for
    /// every item, so each item needs that object.
    /// </summary>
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


            //======================================================================================
    
    
    public void PredictChildSelling()
    {
        if (ItemTemp == null)
            return;
        if (codeAdvSingle == null)
            return;

        if (codeAdvSingle.qty == 0)
            return;
        // With qty 12 and a selling price of 2.5 the child price is 30. A missing item or draft,
        // or a qty of 0, leaves the price as it was.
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
        // With qty 12 and an MRP of 3 the child mrp is 36; the MRP setter instead divides the item
        // MRP by qty.
        codeAdvSingle.mrp = codeAdvSingle.qty * ItemTemp.MRP;
    }


    
    /// <summary>
    /// The child-code draft being typed. EditChildClick replaces it with a copy of a listed child,
    /// and AddCodeAdvList clears it after adding.
    /// </summary>
    [JsonIgnore]
    public CodeAdv? codeAdvSingle
    {
        get
        {
            return _codeAdvSingle;
        }
        set
        {
            if (_codeAdvSingle == value) return;
            _codeAdvSingle = value;
            OnPropertyChanged(nameof(codeAdvSingle));
        }
    }


    /// <summary>
    /// Checks name, unit, qty and price in that order and stops at the first failure with a
    /// translated alert. A passing draft is marked new and not deleted, and a copy is added. The
    /// draft is then cleared and gets a code for the new count: with 2 children before, CreateCode
    /// receives 3.
    /// </summary>
    public void AddCodeAdvList()
    {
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

        if (ItemTemp.moredetails == null)
            ItemTemp.moredetails = new more_details();
        ItemTemp.moredetails.AddCodeAdvList(codeAdvSingle.ShallowCopy());

        codeAdvSingle.Dispose();
        codeAdvSingle.CreateCode(ItemTemp.moredetails.CodeAdvList.Count());
    }


        
    /// <summary>
    /// The add-on draft; SalesTax and CessPercent write into it so a new add-on starts with the
    /// item's rates.
    /// </summary>
    [JsonIgnore]
    public ServiceCategory? SCatTemp
    {
        get
        {
            return _SCatTemp;
        }
        set
        {
            if (_SCatTemp == value) return;
            _SCatTemp = value;
            OnPropertyChanged(nameof(SCatTemp));
        }
    }


                //======================================================================================
    
    [JsonIgnore]
    public IEnumerable<PrintTemplate> BarcodeModels { get; set; }

    /// <summary>
    /// The chosen label template; printing and preview both need it before they run.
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

    /// <summary>
    /// Kept as text: preview converts it with ConvertToInt, while print only checks that it is
    /// non-empty.
    /// </summary>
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


    /// <summary>
    /// Set to true by the preview so the print panel shows.
    /// </summary>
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

    /// <summary>
    /// The design file name that the preview passes to LoadJson.
    /// </summary>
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

    /// <summary>
    /// The indented JSON of the loaded design, written by ReloadView.
    /// </summary>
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

    /// <summary>
    /// Set by LoadJson to the design file's name without folder or extension.
    /// </summary>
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
    /// Each call builds a new template list from the files on disk and replaces BarcodeModels with
    /// it.
    /// </summary>
    public void LoadBarcodeLoad()
    {
        ZendeRix.Models.SettingsModel.PrintBarcodeList printBarcodeList = new();

        printBarcodeList.LoadBarcodeFiles();
        BarcodeModels = printBarcodeList.Barcode.ToList();
        OnPropertyChanged("BarcodeModels");
    }


    
        /// <summary>
        /// Flipped by ItemVariantEditClick each time the variant editor is opened or closed.
        /// </summary>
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



    /// <summary>
    /// A notifying flag for the item search popup.
    /// </summary>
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
    /// The production model; Json.NET consults ShouldSerializeprd before writing it.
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
    /// Json.NET calls a method named ShouldSerialize plus the property name; prd is written only
    /// when its own serialization with the shared settings is not "{}".
    /// </summary>
    public bool ShouldSerializeprd()
    {
        return JsonConvert.SerializeObject(prd, ZendeRixHelper.JsonSettings) != "{}";
    }


    
        /// <summary>
        /// Live views of the shared group lists; GroupPriceChanged re-raises both.
        /// </summary>
        [JsonIgnore]
    public IEnumerable<PriceGroupMain> CustomerGroupList => ZendeRix.Models.ItemsModel._priceGroupList.CustomerGroupList;


    [JsonIgnore]
    public IEnumerable<PriceGroupMain> GroupPriceList => ZendeRix.Models.ItemsModel._priceGroupList.GroupPriceList;


    /// <summary>
    /// Raises both group list names together after the groups are reloaded.
    /// </summary>
    public void GroupPriceChanged()
    {
        OnPropertyChanged("GroupPriceList");
        OnPropertyChanged("CustomerGroupList");
    }


    /// <summary>
    /// The group price draft. SalesTax and CessPercent write its tax and cess, and AddMultiPrice
    /// copies it into the item.
    /// </summary>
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
    /// Pre-fills GPrice from an existing row for the chosen key: price group alone, customer group
    /// alone, or both. A key with no row gives 0, and with both keys empty nothing happens.
    /// </summary>
    public void SelectionChangedPriceGroup()
    {
        if (string.IsNullOrEmpty(TempMultiPrice.PriceGroup) && string.IsNullOrEmpty(TempMultiPrice.GroupPrice))
            return;

        //=====================================================
        //Get first group price
        if (!string.IsNullOrEmpty(TempMultiPrice.GroupPrice) && string.IsNullOrEmpty(TempMultiPrice.PriceGroup))
        {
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
            if (ItemTemp.moredetails != null && ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup).Any())
                TempMultiPrice.GPrice = ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup).First().GPrice;
            else
                TempMultiPrice.GPrice = 0;
        }
    }

    /// <summary>
    /// Needs at least one group key. The add goes ahead unless both chosen keys appear among the
    /// GroupPrice values of price and customer group rows, and any row with the same pair is
    /// replaced. Mode is "pricegroup" when a price group is set, else "customergroup".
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

        // Example: rows A/'' and ''/Retail give keys {A, ''}, so adding A/'' again is refused with
        // a message. With only the A/'' row present, the same add replaces that row.
        var multiKey = ItemTemp.moredetails.multiPrice.Where(x => x.mode == "pricegroup" || x.mode == "customergroup").Select(x => x.GroupPrice).ToList();
        if (!multiKey.Contains(TempMultiPrice.GroupPrice) || !multiKey.Contains(TempMultiPrice.PriceGroup)) // No duplicate is there
        {
            //Remove older and add last
            if (ItemTemp.moredetails.multiPrice.Where(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup).Any())
                ItemTemp.moredetails.multiPrice.Remove(x => x.GroupPrice == TempMultiPrice.GroupPrice && x.PriceGroup == TempMultiPrice.PriceGroup);

            if (!string.IsNullOrEmpty(TempMultiPrice.GroupPrice))
                TempMultiPrice.mode = "pricegroup";
            else
                TempMultiPrice.mode = "customergroup";

            ItemTemp.moredetails.multiPrice.Add(TempMultiPrice.ShallowCopy());
            TempMultiPrice.Dispose();
            OnPropertyChanged("multiPrice");
        }
        else
        {
            MessageBox2.GetService().ShowI("This same are added");
        }
    }

        /// <summary>
        /// Reads ReminderDays and ReminderUnit ("dd", "WW", "MM", "yy", and anything else as days).
        /// It returns early when StockDetails is missing or days is 0 or less; SaveItems and
        /// SaveSync both call it.
        /// </summary>
        private void CalculateReminderDateFromDays()
    {
        if (ItemTemp?.moredetails?.StockDetails == null)
            return;
        int days = ItemTemp.moredetails.StockDetails.ReminderDays;
        string unit = ItemTemp.moredetails.StockDetails.ReminderUnit;
        if (days <= 0)
            return;

        DateTime date = DateTime.Now;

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
            ItemTemp.moredetails.StockDetails.ReminderDays = days;
            ItemTemp.moredetails.StockDetails.ReminderUnit = unit;
        }
    }

    /// <summary>
    /// Keeps the sub only when department, main and sub are all set and the triple exists in
    /// SubCategoryList, ignoring case. Otherwise the sub is cleared on the item, the field and the
    /// shared model, and both sub bindings are raised; an empty sub also takes this path.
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
    /// Returns false and applies nothing in two cases. A blank value over an existing current name
    /// re-raises all three name bindings so the combos show the kept name. A case-insensitive
    /// match, such as "tea" over "Tea", also counts as no change. Otherwise apply gets the value,
    /// null turned into "".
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

        if (string.Equals(current, value, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        apply(value);
        return true;
    }


    /// <summary>
    /// Lets a null from the combo keep the stored department. When the item's name resolves in
    /// DepartmentList, the field and shared model are reset to that object and true stops the
    /// setter. It returns false when there is no name or no match, and the null is then accepted.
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
    /// The main-level counterpart; the lookup also matches the item's department, ignoring case.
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
    /// The sub-level counterpart; the lookup matches all three stored names, ignoring case.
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

    /// <summary>The online item feed's settings (FireBase_API).</summary>
    private static FireBase_API.FeedSettings _setting => FireBase_API.Settings;

    /// <summary>Sends the item's prices to the online item feed.</summary>
    private void SendPricesOnline() => _ = FireBase_API.SendPrices(ItemTemp);

    /// <summary>
    /// Steps in order: validation, pending category changes, the MRP rule, the HSN rate, copying
    /// detail sections, meta cleanup and the print copy check. SaveSync and the list and online
    /// updates follow.
    /// </summary>
    public async Task<bool> SaveItems()
    {
        string validateError = ValidationHelper.ValidateObject(this.ItemTemp);
        // A validation message does not block the save by itself; only Cancel in the dialog stops
        // it.
        if (validateError != "")
        {
            var secondResalt = await MessageBox2.GetService().ShowMD(validateError, ZendeRixHelper.SwitchLanguage("Error") + " ", MessageBoxButton.OKCancel, MessageBoxImage.Error);
            if (secondResalt == MessageBoxResult.Cancel)
            {
                return false;
            }
        }
        // Category changes are saved before the item checks, so they persist even when a later
        // check stops the save.
        await TempCategories.SaveCategoryChanges();
        bool bol = false;
        int hsn = 0;

        if (ItemTemp != null)
        {
            if (!ItemTemp.SellInMRP)
            {
                // Selling above MRP is refused unless SellInMRP; an MRP of 100 with a selling
                // price of 110 stops here, and an MRP of 0 refuses any positive selling price.
                if (ItemTemp.MRP < ItemTemp.SellingPrice)
                {
                    MessageBox2.GetService().ShowI("Selling Price Is More than MRP.", "Product Saving Error.", 2);
                    return false;
                }
            }
            // A numeric NameAli is taken as an HSN and must fall inside some GstTax range from
            // HsnMin to HsnMax; non-numeric text skips the check. "0902" parses to 902, and a
            // found rate fills VAT only while VAT is 0.
            bol = int.TryParse(ItemTemp.NameAli, out hsn);
            var findGstTaxRate = _itemCategory.GstTax.Where(x => x.HsnMin <= hsn && x.HsnMax >= hsn).FirstOrDefault();
            if (findGstTaxRate == null && bol)
            {
                MessageBox2.GetService().Alert("AutoFill Tax rate Didn't Found Given HSN. So please input Sales/Purchase Tax rate", "", MessageType.Notification);
                return false;
            }
            if (findGstTaxRate != null && ItemTemp.VAT == 0)
                ItemTemp.VAT = (double)findGstTaxRate.Rate;
            if (moredetails.WholeSellingPrice == 0)
                moredetails.WholeSellingPrice = 0;
            if (moredetails.SalesRate == 0)
                moredetails.SalesRate = 0;
            if (moredetails.BarCodeDetails.PrintPrice == 0)
                moredetails.BarCodeDetails.PrintPrice = 0;
            if (ItemTemp.BuyingPrice == 0)
                ItemTemp.BuyingPrice = 0;

            // The barcode, product and stock detail sections are copied from the view model's
            // moredetails into the item's before storing.
            ItemTemp.moredetails.BarCodeDetails = this.moredetails.BarCodeDetails;
            ItemTemp.moredetails.ProductDetails = this.moredetails.ProductDetails;
            ItemTemp.moredetails.StockDetails = this.moredetails.StockDetails;

            // MetaRobots is kept only when it mentions index or noindex; any other text is
            // blanked. The meta description is trimmed.
            if (!ItemTemp.moredetails.WebDetails.MetaRobots.Contains("noindex") && !ItemTemp.moredetails.WebDetails.MetaRobots.Contains("index"))
            {
                ItemTemp.moredetails.WebDetails.MetaRobots = "";
            }
            ItemTemp.moredetails.WebDetails.MetaDescription = ItemTemp.moredetails.WebDetails.MetaDescription.Trim();
            CalculateReminderDateFromDays();
            // Any printing template with 0 copies or fewer stops the save before anything is
            // stored.
            if (ItemTemp.moredetails.ListOfPrintingTemplates.Any(x => x.NumberOfPrint <= 0))
            {
                MessageBox2.GetService().ShowI("Number Of Copies Can't Be Empty", "int", 2);
                return false;
            }
            // The item is stored (SaveSync) before it joins the list and before the online
            // sends, so a refused item is neither listed nor reported saved. If a send throws,
            // the local edit stays and the success message is not shown.
            if (!await SaveSync())
                return false;
            _itemList.AddEditItems(ItemTemp.ShallowCopy());
            // Unit sends run for the sale packing unit and then for each composite line's unit.
            await FireBase_API.SendUnit(ItemTemp.packingSale);
            await PackConversionVM.SendPackConversion(ItemTemp.packingSale);

            if (moredetails != null)
                if (moredetails.composte != null)
                    foreach (var item in moredetails.composte)
                    {
                        await PackConversionVM.SendPackConversion(item.Unit);
                    }
            SendPricesOnline();
            // A full item sync goes to FireBase_API only when the feed settings ask for it;
            // composites are sent only when there is at least one.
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
        /// This and the next two logo properties return constant SVG markup for the channel
        /// sections and are left out of JSON.
        /// </summary>
        [JsonIgnore]
        public string EvdavexLogo { get => @"<svg xmlns=""http://www.w3.org/2000/svg"" id=""Layer_1"" version=""1.1"" viewBox=""0 0 470.89 127.93""><defs><style>.st0 {fill: #0e6baa;}.st1 {fill: #1890d3;}.st2 {fill: #1c9af1;}</style></defs><g><path class=""st1"" d=""M120.34,69.88c-.71.57-1.85,1.1-3.41,1.6-1.56.5-3.27.75-5.11.75-2.2,0-4.12-.32-5.750-.96-1.63-.64-2.73-1.56-3.3-2.77-.85-1.7-1.86-3.94-3.04-6.71-1.17-2.77-2.42-5.84-3.73-9.21-1.32-3.37-2.65-6.96-3.99-10.760-1.35-3.8-2.68-7.6-3.99-11.4-1.31-3.8-2.54-7.49-3.67-11.08-1.14-3.58-2.1-6.91-2.88-9.96.71-.78,1.76-1.490,3.14-2.13,1.38-.64,2.89-.96,4.53-.96,1.99,0,3.53.44,4.63,1.33,1.1.89,2.01,2.4,2.72,4.53,2.48,7.95,4.95,15.69,7.4,23.22,2.45,7.53,5.06,15.23,7.83,23.11h.53c1.28-3.62,2.57-7.49,3.89-11.61,1.31-4.12,2.61-8.36,3.89-12.73s2.54-8.77,3.78-13.21c1.24-4.44,2.4-8.82,3.46-13.15,1.85-.99,4.01-1.49,6.5-1.49,1.99,0,3.64.44,4.95,1.33,1.31.89,1.97,2.36,1.97,4.42,0,1.28-.39,3.41-1.17,6.39-.78,2.98-1.78,6.37-2.98,10.17-1.21,3.8-2.57,7.83-4.1,12.09-1.53,4.26-3.05,8.33-4.58,12.2-1.53,3.87-2.95,7.31-4.26,10.33-1.31,3.02-2.4,5.24-3.25,6.66Z""/><path class=""st1"" d=""M153.95,69.56c-1.31-1.35-1.97-3.16-1.97-5.43V14.07c0-2.27.66-4.06,1.97-5.38,1.31-1.31,3.11-1.97,5.38-1.97h35.26c.35.57.67,1.32.96,2.24.28.92.43,1.95.43,3.09,0,1.85-.43,3.27-1.28,4.26-.85,1-2.02,1.49-3.51,1.49h-25.78v15.13h25.99c.35.57.69,1.3,1.01,2.18.32.89.48,1.9.48,3.04,0,3.83-1.63,5.75-4.9,5.75h-22.58v16.51h29.61c.35.57.69,1.33,1.01,2.29.32.96.48,2.01.48,3.14,0,3.83-1.63,5.75-4.9,5.75h-32.27c-2.27,0-4.07-.67-5.38-2.02Z""/><path class=""st1"" d=""M223.34,71.27c-.64.14-1.54.32-2.72.53-1.17.21-2.43.32-3.78.32-2.7,0-4.6-.5-5.7-1.49-1.1-.99-1.65-2.66-1.65-5.01V12.15c0-1.35.35-2.38,1.07-3.09.71-.71,1.7-1.28,2.98-1.7,2.27-.78,4.95-1.33,8.04-1.65,3.09-.32,6.27-.48,9.53-.48,9.37,0,16.4,1.94,21.09,5.81,4.69,3.87,7.03,9.21,7.03,16.03,0,4.47-1.17,8.36-3.52,11.66s-5.58,5.84-9.69,7.62c3.12,4.05,6.12,7.9,9,11.56,2.88,3.66,5.02,6.52,6.44,8.57-.57,1.85-1.56,3.29-2.98,4.31-1.42,1.03-2.98,1.54-4.69,1.54-2.2,0-3.89-.5-5.06-1.49-1.17-.99-2.33-2.34-3.46-4.05l-12.04-18h-9.91v22.48ZM231.86,37.93c4.05,0,7.3-.89,9.75-2.66,2.45-1.77,3.67-4.47,3.67-8.09,0-7.17-4.79-10.76-14.38-10.76-1.42,0-2.79.07-4.1.21-1.31.14-2.54.28-3.67.43v20.88h8.73Z""/><path class=""st1"" d=""M318.2,9.01c.32.96.48,2.01.48,3.14,0,1.92-.44,3.37-1.33,4.37-.89.99-2.11,1.49-3.67,1.49h-14.7v53.26c-.57.14-1.46.32-2.66.53-1.21.21-2.45.32-3.73.32-2.7,0-4.62-.5-5.75-1.49-1.14-.99-1.7-2.66-1.7-5.01V18.01h-17.89c-.36-.64-.69-1.42-1.01-2.34-.32-.92-.48-1.95-.48-3.09,0-1.99.44-3.46,1.33-4.42.89-.96,2.11-1.44,3.67-1.44h46.44c.35.57.69,1.33,1.01,2.29Z""/><path class=""st1"" d=""M336.68,72.12c-2.7,0-4.62-.5-5.75-1.49-1.14-.99-1.7-2.66-1.7-5.01V6.72c.64-.14,1.56-.32,2.77-.53,1.21-.21,2.41-.32,3.62-.32,2.56,0,4.44.46,5.65,1.38,1.21.92,1.81,2.63,1.81,5.11v58.9c-.64.14-1.54.32-2.72.53-1.17.21-2.4.32-3.67.32Z""/><path class=""st1"" d=""M408.47,15.03c0,1.42-.39,2.65-1.17,3.67-.78,1.03-1.67,1.83-2.66,2.4-1.85-1.21-3.91-2.31-6.18-3.3-2.27-.99-5.08-1.49-8.41-1.49-6.04,0-10.85,1.95-14.43,5.86-3.59,3.91-5.38,9.55-5.38,16.94s1.85,13.17,5.54,16.94c3.69,3.76,8.66,5.65,14.91,5.65,3.27,0,6.09-.44,8.47-1.33,2.38-.89,4.49-1.93,6.34-3.14.99.64,1.81,1.51,2.45,2.61.64,1.1.96,2.36.96,3.78,0,1.21-.32,2.31-.96,3.3-.64.99-1.7,1.88-3.2,2.66-1.42.85-3.43,1.65-6.02,2.4-2.59.75-5.81,1.12-9.64,1.12-4.69,0-9.04-.69-13.05-2.08-4.01-1.38-7.51-3.48-10.49-6.28-2.98-2.8-5.33-6.34-7.03-10.6-1.7-4.26-2.56-9.27-2.56-15.02s.85-10.42,2.56-14.65c1.7-4.22,4.03-7.78,6.98-10.65,2.95-2.88,6.39-5.06,10.33-6.55,3.94-1.49,8.11-2.24,12.52-2.24,3.05,0,5.82.27,8.31.8,2.49.53,4.62,1.26,6.39,2.18,1.77.92,3.12,1.99,4.05,3.2.92,1.21,1.38,2.490,1.38,3.83Z""/><path class=""st1"" d=""M440,61.68c4.12,0,7.14-.8,9.05-2.4,1.92-1.6,2.88-3.6,2.88-6.02,0-2.2-.75-3.96-2.24-5.27-1.49-1.31-3.76-2.43-6.82-3.36l-6.82-2.13c-2.7-.85-5.15-1.81-7.35-2.88-2.2-1.07-4.08-2.32-5.65-3.78-1.56-1.45-2.77-3.16-3.62-5.11-.85-1.95-1.28-4.28-1.28-6.98,0-5.75,2.17-10.31,6.5-13.69,4.33-3.37,10.26-5.06,17.79-5.06,2.98,0,5.73.23,8.25.69,2.52.46,4.7,1.1,6.55,1.92,1.85.82,3.28,1.83,4.31,3.04,1.03,1.21,1.54,2.56,1.54,4.05s-.34,2.65-1.01,3.68c-.68,1.03-1.51,1.86-2.5,2.5-1.7-1.21-3.96-2.25-6.76-3.14-2.81-.89-5.88-1.33-9.21-1.33-3.69,0-6.5.66-8.41,1.97-1.92,1.31-2.88,3.11-2.88,5.38,0,1.85.66,3.27,1.97,4.26,1.31.99,3.39,1.95,6.23,2.88l6.07,1.92c6.18,1.85,10.97,4.37,14.38,7.56,3.41,3.2,5.11,7.53,5.11,12.99,0,2.91-.57,5.58-1.7,7.99-1.14,2.42-2.79,4.49-4.95,6.23-2.17,1.74-4.87,3.09-8.1,4.05-3.23.96-6.91,1.44-11.02,1.44-3.27,0-6.27-.28-9-.85-2.73-.57-5.1-1.33-7.08-2.29-1.99-.96-3.53-2.09-4.63-3.41-1.1-1.31-1.65-2.75-1.65-4.31s.48-3.04,1.44-4.21c.96-1.17,2.08-2.04,3.36-2.61,1.77,1.56,4.12,3,7.03,4.31,2.91,1.32,6.32,1.97,10.23,1.97Z""/></g><path class=""st0"" d=""M25.58,47.5c-1.01,1.01-1.64,2.41-1.64,3.96,0,2.58,1.75,4.75,4.12,5.39h1.21c.57,5.45,2.64,10.46,5.8,14.6h-5.27c-7.12,0-13.37-3.73-16.91-9.34-1.93-3.08-3.05-6.71-3.05-10.61s1.12-7.54,3.05-10.61c.8-1.27,1.74-2.44,2.8-3.5,3.61-3.62,8.6-5.85,14.11-5.85h9.6c-4.43,3.76-7.72,8.83-9.28,14.6h-2.3c-.86.28-1.63.75-2.25,1.37Z""/><path class=""st2"" d=""M65.97,61.13c2.38,2.64,3.86,6.29,3.86,10.33h-34.76c-3.16-4.14-5.23-9.14-5.8-14.6h27.39c3.64,0,6.93,1.63,9.31,4.27Z""/><path class=""st2"" d=""M56.66,46.13h-26.54c1.56-5.77,4.85-10.84,9.28-14.6h30.43c0,4.03-1.48,7.69-3.86,10.33-2.38,2.64-5.67,4.27-9.31,4.27Z""/><path class=""st0"" d=""M45.51,5.78c-8.5,5.94-10.61,12.62-11.13,15.73H9.84c0-4.35,1.76-8.27,4.61-11.12s6.79-4.61,11.13-4.61h19.93Z""/><path class=""st2"" d=""M69.83,5.78c0,4.34-1.76,8.27-4.61,11.12-2.85,2.850-6.78,4.61-11.13,4.61h-19.72c.52-3.11,2.63-9.79,11.13-15.73h24.32Z""/></svg>"; }

        [JsonIgnore]
        public string ShopifyLogo { get => "<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.2\" baseProfile=\"tiny-ps\" viewBox=\"0 0 1373 1557\" width=\"1373\" height=\"1557\">\t\t<style>\t\ttspan { white-space:pre }\t\t.shp0 { fill: #95bf47 } \t\t.shp1 { fill: #5e8e3e } \t\t.shp2 { fill: #ffffff } \t</style>\t<path id=\"Layer\" fill-rule=\"evenodd\" class=\"shp0\" d=\"M1373.4 1453.55L958.13 1556.82L0 1391.05C0 1391.05 114.33 506.66 118.56 475.52C124.26 434.32 125.64 432.98 169.34 419.24C170.68 418.81 231.21 400.07 317.78 373.24C327.02 307.03 359.62 221.51 402.45 153.44C463.33 56.69 538.41 2.23 613.8 0.07C652.87 -1.1 685.47 12.16 710.9 39.37C712.71 41.36 714.44 43.39 716.17 45.46C720.22 45.12 724.24 44.73 728.3 44.73C728.38 44.73 728.43 44.73 728.51 44.73C786.89 44.82 835.21 78.12 868.19 141.09C878.42 160.61 885.59 180.05 890.47 195.86C919.61 186.83 936.93 181.47 937.01 181.43C943.97 179.36 961.84 176.59 970.99 185.75C980.15 194.91 1072.8 284.92 1072.8 284.92C1072.8 284.92 1183.6 286.6 1189.25 287.08C1194.95 287.55 1201.81 291.91 1202.89 299.78C1203.97 307.64 1373.4 1453.55 1373.4 1453.55ZM745.27 96.52C763.06 142.43 767.59 195.56 768.15 233.74C795.35 225.31 820.44 217.54 842.5 210.72C830.63 172.1 802.48 107.36 745.27 96.52ZM693.15 102.43C670.96 111.59 652.22 127.62 638.84 142C602.83 180.65 573.51 239.61 558.06 298.83C613.02 281.81 667.81 264.83 718.02 249.29C718.54 207.61 714.01 145.97 693.15 102.43ZM371.49 356.57C412.59 343.88 457.24 330.01 502.87 315.89C517.51 238.92 554.21 159.14 602.1 107.75C620.57 87.92 640.26 72.72 660.64 62.14C647.9 53.76 633.01 49.87 615.31 50.26C498.95 53.63 397.44 235.42 371.49 356.57Z\"/>\t<path id=\"Layer\" class=\"shp1\" d=\"M1189.29 287.12C1183.64 286.65 1072.85 284.96 1072.85 284.96C1072.85 284.96 980.19 194.95 971.04 185.79C967.63 182.38 963.01 180.61 958.17 179.88L958.21 1556.78L1373.44 1453.55C1373.44 1453.55 1204.02 307.68 1202.94 299.82C1201.86 291.96 1194.95 287.6 1189.29 287.12Z\"/>\t<path id=\"Layer\" class=\"shp2\" d=\"M728 500.7L679.77 681.2C679.77 681.2 625.97 656.71 562.2 660.73C468.68 666.65 467.68 725.64 468.64 740.46C473.73 821.18 686.03 838.81 697.95 1027.9C707.32 1176.65 619.06 1278.41 491.91 1286.44C339.28 1296.07 255.26 1206.02 255.26 1206.02L287.6 1068.41C287.6 1068.41 372.18 1132.25 439.88 1127.97C484.09 1125.16 499.89 1089.19 498.3 1063.75C491.65 958.45 318.77 964.66 307.85 791.64C298.65 646.04 394.24 498.5 605.16 485.2C686.42 479.97 728 500.7 728 500.7Z\"/></svg>"; }

        [JsonIgnore]
        public string GalnorioLogo { get => @"<svg viewBox=""0 0 652 476"" xmlns=""http://www.w3.org/2000/svg"" class=""h-[1em] w-auto"" aria-hidden=""true""><path fill=""#D41B31"" fill-rule=""evenodd"" d=""M627.494 233.479C531.075 243.053 421.894 202.471 373.465 0L643 0C648.523 0 652.419 5.314 651.706 11.844L627.494 233.479ZM609.806 395.387L601.922 467.562C601.412 472.229 597.235 476 592.59 476L59.41 476C54.765 476 50.588 472.229 50.078 467.562L0.294 11.844C-0.419 5.314 3.477 0 9 0L202.289 0C232.135 122.291 330.968 401.875 609.806 395.387Z""></path></svg>"; }


        /// <summary>
        /// The async lambda runs without being awaited by the command; OnToggleShopifyPublish
        /// catches its own exceptions.
        /// </summary>
        [JsonIgnore]
        public ICommand ToggleShopifyPublishCommand => new RelayCommand(async _ => await OnToggleShopifyPublish(), null);


        /// <summary>
        /// Treats Published as already holding the wanted state. Without a numeric, non-zero
        /// Shopify id the flag is flipped back and the user is told to link first. Otherwise
        /// publish or unpublish is called, and any failure, returned or thrown, flips the flag
        /// back.
        /// </summary>
        private async Task OnToggleShopifyPublish()
        {
            var sh = ItemTemp?.moredetails?.ecom?.Shopify;
            if (sh == null) return;
            if (string.IsNullOrWhiteSpace(sh.id) || !long.TryParse(sh.id, out long shopifyId) || shopifyId == 0)
            {
                sh.Published = !sh.Published; // local-only: revert and explain
                MessageBox2.GetService().ShowE("This item is not linked to a Shopify product yet — link it first via Shopify Item Sync.");
                return;
            }
            bool nowPublished = sh.Published;
            try
            {
                var response = nowPublished
                    ? await ShopifySyncHelper.PublishProductAsync(shopifyId)
                    : await ShopifySyncHelper.UnpublishProductAsync(shopifyId);
                if (response == null || !response.IsSuccess)
                {
                    sh.Published = !nowPublished;
                    MessageBox2.GetService().ShowE(response?.Message ?? "Failed to update publish status on Shopify.");
                }
            }
            catch (Exception ex)
            {
                sh.Published = !nowPublished;
                MessageBox2.GetService().ShowE("Could not change publish status: " + ex.Message);
            }
        }


        // ─── Warranty & Guarantee ────────────────────────────────────────────
        [JsonIgnore]
        public bool ShowGuaranteeWarranty => PelbevanPref._accessLimit.stock.ShowGuaranteeWarranty;


        [JsonIgnore]
        public bool SuppressWarrantyCheckboxEvent { get; set; } = false;


        /// <summary>Bridge to the page's editor popup.</summary>
        [JsonIgnore]
        public Action<Action<bool>> ShowWarrantyGuaranteeEditorFn { get; set; }


        /// <summary>
        /// Opens the editor through the view's bridge with a null callback, so no completion action
        /// is passed.
        /// </summary>
        [JsonIgnore]
        public ICommand OpenWarrantyGuaranteeCommand => new RelayCommand(_ => ShowWarrantyGuaranteeEditorFn?.Invoke(null), null);


        /// <summary>The entry list itself changed.</summary>
        public void NotifyWarrantyGuaranteeChanged()
        {
            // Marks the row as edited for the bulk grid before refreshing the summary text.
            IsBulkEdit = true;
            OnPropertyChanged(nameof(WarrantyGuaranteeSummary));
        }


        /// <summary>Drops the entries and refreshes the summary.</summary>
        public void ClearWarrantyGuarantee()
        {
            // Dispose on the entry list is what empties it; a missing item, moredetails or list
            // goes straight to the refresh.
            ItemTemp?.moredetails?.WarrantyGuarantee?.Dispose();
            NotifyWarrantyGuaranteeChanged();
        }


        /// <summary>
        /// Empty when the item has no entry list; otherwise the list's own Summary text.
        /// </summary>
        [JsonIgnore]
        public string WarrantyGuaranteeSummary => ItemTemp?.moredetails?.WarrantyGuarantee?.Summary ?? string.Empty;


        /// <summary>
        /// Prepares a new form: enables translation, HSN search and purchase tax linking, applies
        /// the type's sections, and loads categories, suppliers, units, templates and locations.
        /// Category objects are re-selected by exact name. A child queued in _childToEditOnLoad is
        /// opened for editing last.
        /// </summary>
        async public Task LoadData()
        {
            string fallbackSupplier = ItemTemp.Supplier;
            // Purchase tax falls back to VAT unless PurchaseTaxDiff marks a separate rate; VAT 12
            // without the flag gives 12.
            double fallbackTax = (ItemTemp.moredetails?.PurchaseTaxDiff ?? false) ? ItemTemp.moredetails.PurchaseTax : ItemTemp.VAT;

            // The flags are set before mirror properties are written, so the writes below may
            // translate, search or link purchase tax.
            canTranslate = true;
            canHsnSearch = true;
            canChangePurchaseTax = true;
            ItemTypeChanged();
            await ItemsModel._itemCategory.LoadCategories();
            if (!string.IsNullOrEmpty(ItemTemp.Category))
                SelectedDept = ItemsModel._itemCategory.DepartmentList?.FirstOrDefault(x => x.Category == ItemTemp.Category);

            if (!string.IsNullOrEmpty(ItemTemp.main))
                SelectedMain = ItemsModel._itemCategory.CategoryList?.FirstOrDefault(x => x.Category == ItemTemp.Category && x.Main == ItemTemp.main);

            if (!string.IsNullOrEmpty(ItemTemp.sub))
                SelectedSub = ItemsModel._itemCategory.SubCategoryList?.FirstOrDefault(x => x.Category == ItemTemp.Category && x.Main == ItemTemp.main && x.Sub == ItemTemp.sub);

            await SupplierModel._SupplierList.LoadSupplier();

            codeAdvSingle.CreateCode(ItemTemp.moredetails?.CodeAdvList?.Count() ?? 0);
            codeAdvSingle.tax = ItemTemp.VAT;
            CessPercent = ItemTemp.moredetails?.moreDetials?.Cess ?? 0;
            TempMultiPrice.Tax = ItemTemp.VAT;

            string fallbackUnit = ItemTemp.Quantityin;
            await ItemsModel._qtyInList.LoadUnitsInDB();

            RefreshAvailableUoMList();
            // An empty unit becomes "NOS"; otherwise the unit captured before the units reload is
            // written back.
            if (string.IsNullOrEmpty(fallbackUnit))
                ItemTemp.Quantityin = "NOS";
            else
                ItemTemp.Quantityin = fallbackUnit;

            LoadBarcodeLoad();

            // Notify the Combo Box
            OnPropertyChanged(nameof(BarcodeModels));
            OnPropertyChanged(nameof(CompanyList));
            OnPropertyChanged(nameof(BrandList));
            OnPropertyChanged(nameof(PatternList));
            OnPropertyChanged(nameof(ColorList));
            OnPropertyChanged(nameof(SizeList));
            OnPropertyChanged(nameof(PartNoList));
            OnPropertyChanged(nameof(ArticleNoList));
            await LoadActiveLocation();

            // Restore the supplier, which the barcode load may have reset.
            ItemTemp.Supplier = fallbackSupplier;
            // PurchaseTax is applied again last; with linking on, a change of rate here also sets
            // PurchaseTaxDiff.
            PurchaseTax = fallbackTax;
            NudgeQuantityinSelection(ItemTemp.Quantityin);

            if (_childToEditOnLoad != null)
            {
                var child = _childToEditOnLoad;
                _childToEditOnLoad = null;
                BeginEditChild(child);
            }
        }


        /// <summary>
        /// Follows the same preparation as LoadData, but categories reload with the suppress flag
        /// on. The stored names are then written back and resolved three times: before the yield,
        /// after it, and at the end. Purchase tax is applied first and again last.
        /// </summary>
        public async Task InitializeItemMasterAgainstConfig()
        {
            string supplier = ItemTemp.Supplier;
            var purchaseTax = ItemTemp.moredetails?.PurchaseTaxDiff == true ? ItemTemp.moredetails.PurchaseTax : ItemTemp.VAT;
            PurchaseTax = purchaseTax;
            canTranslate = true;
            canHsnSearch = true;
            canChangePurchaseTax = true;
            ItemTypeChanged();
            var category = ItemTemp.Category ?? string.Empty;
            var main = ItemTemp.main ?? string.Empty;
            var sub = ItemTemp.sub ?? string.Empty;

            // The suppress flag keeps selection changes raised during the reload from writing
            // empty names into the item; finally clears it even if the load throws.
            _suppressCategorySelectionSync = true;
            try
            {
                await _itemCategory.LoadCategories();
            }
            finally
            {
                _suppressCategorySelectionSync = false;
            }

            // Restore category selection
            ItemTemp.Category = category;
            ItemTemp.main = main;
            ItemTemp.sub = sub;
            RestoreCategorySelections();

            await Task.Yield();                 // allow binding updates to settle

            ItemTemp.Category = category;
            ItemTemp.main = main;
            ItemTemp.sub = sub;
            RestoreCategorySelections();

            await SupplierModel._SupplierList.LoadSupplier();
            codeAdvSingle.CreateCode(ItemTemp.moredetails?.CodeAdvList?.Count() ?? 0);
            codeAdvSingle.tax = ItemTemp.VAT;
            CessPercent = ItemTemp.moredetails?.moreDetials?.Cess ?? 0;
            TempMultiPrice.Tax = ItemTemp.VAT;

            string qtyin = ItemTemp.Quantityin;

            await _qtyInList.LoadUnitsInDB();


            RefreshAvailableUoMList();

            if (string.IsNullOrEmpty(qtyin))
            {
                ItemTemp.Quantityin = "NOS";
            }
            else
            {
                ItemTemp.Quantityin = qtyin;
            }

                    LoadBarcodeLoad();
            OnPropertyChanged("BarcodeModels");
            OnPropertyChanged("CompanyList");
            OnPropertyChanged("BrandList");
            OnPropertyChanged("PatternList");
            OnPropertyChanged("ColorList");
            OnPropertyChanged("SizeList");
            OnPropertyChanged("PartNoList");
            OnPropertyChanged("ArticleNoList");

            await LoadActiveLocation();

            ItemTemp.Supplier = supplier;
            PurchaseTax = purchaseTax;
            NudgeQuantityinSelection(ItemTemp.Quantityin);
            RestoreCategorySelections();

            if (_childToEditOnLoad != null)
            {
                var target = _childToEditOnLoad;
                _childToEditOnLoad = null;
                BeginEditChild(target);
            }
        }




        /// <summary>
        /// Stores the item; _isSaving makes a second call during a save return false at once. On
        /// success with a uidx, variants are stored and reloaded, and items are reloaded unless
        /// NewInventory.
        /// </summary>
        public async Task<bool> SaveSync()
        {
            if (_isSaving)
                return false;

            _isSaving = true;
            bool success = false;
            try
            {

            // Basic cleanup executed in ViewModel
            ItemTemp.Name = ItemName?.Trim() ?? "";
            ItemTemp.moredetails.PurchaseTax = PurchaseTax;
            ItemTemp.moredetails.LastPurchaseCost = ItemTemp.LastPurchaseCost;

            // Compares with a tolerance, so 5 and 5.00000001 count as equal while 5 and 12 set the
            // flag. The flag is never cleared here.
            if (Math.Abs(PurchaseTax - ItemTemp.VAT) > 0.0000001)
                ItemTemp.moredetails.PurchaseTaxDiff = true;

            if (ItemTemp.moredetails.itemVariant?.Variants?.Any() == true)
            {
                ItemTemp.moredetails.Variant.HasVariant = true;
                ItemTemp.NotifyVariantsChanged();
            }

            CalculateReminderDateFromDays();

            // SaveNewItem receives this view model as well as the item.
            success = await PelbeVanItemHelper.SaveNewItem(ItemTemp, this);

            if (success && !string.IsNullOrEmpty(ItemTemp.uidx))
            {
                await SaveItemVariantToDB(ItemTemp.uidx);

                // Refresh main list after save
                if (!ItemTemp.NewInventory)
                    await PelbeVanItemHelper.LoadItems();

                await PelbeVanItemHelper.ReloadVariantsAsync();
            }

            }
            finally
            {
                _isSaving = false;
            }
            return success;
        }


    // The item master view's commands over handlers that had none: save (and Ctrl+Enter), close,
    // the new main category, the group price delete and the production lines.
    /// <summary>
    /// The form's Save: the item's rules, the database (SaveSync, inside SaveItems), then the list
    /// and online sends; the view closes once the item is stored.
    /// </summary>
    [JsonIgnore]
    public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ =>
    {
        if (await SaveItems())
            CloseFn?.Invoke();
    });

    [JsonIgnore]
    public ICommand CloseBtn => new RelayCommand(CloseClick);

    [JsonIgnore]
    public IAsyncCommand SubCatBtn => new RelayCommandAsync(SubCatClick);

    [JsonIgnore]
    public ICommand DltMultiPriceBtn => new RelayCommand(DltMultiPriceClick);

    /// <summary>
    /// preprodAddClick also recomputes the item cost from the preparation lines; AddbyprdClick only
    /// adds a by-product line.
    /// </summary>
    [JsonIgnore]
    public ICommand PreprodAddBtn => new RelayCommand(preprodAddClick);

    [JsonIgnore]
    public ICommand AddbyprdBtn => new RelayCommand(AddbyprdClick);

    /// <summary>
    /// The period choices for a duration (warranty/guarantee period): Value is the code the
    /// item stores ("D", "W", "M", "Y"), Content the name shown.
    /// </summary>
    [JsonIgnore]
    public List<StringContentStringValueModel> SubscriptionPeriods { get; } = new()
    {
        new StringContentStringValueModel { Content = "Days", Value = "D" },
        new StringContentStringValueModel { Content = "Weeks", Value = "W" },
        new StringContentStringValueModel { Content = "Months", Value = "M" },
        new StringContentStringValueModel { Content = "Years", Value = "Y" },
    };

    /// <summary>Moves focus to the barcode box of the item master view (the view sets it).</summary>
    public Action BarcodeFocus { get; set; }
}
