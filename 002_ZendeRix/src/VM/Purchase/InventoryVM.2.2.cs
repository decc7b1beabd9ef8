/*
 * Builds the purchase entry grid's editing and import side: it opens a row for editing in a
 * separate working copy, keeps the grand total and serial numbers current after list changes, and
 * exposes the UI commands. `EditData` snapshots the row into `_editSnapshot`, turns off
 * recalculation on both the row and the copy, restores prices, unit and tax flag from the
 * snapshot, then turns recalculation back on. The item-changes dialog lets the user either create
 * a new item or update the old one, and applies the central-sync choice. The Excel helpers map
 * fixed column headers to row fields in both directions using invariant-culture numbers. Imported
 * location names are created when they are not already known.
 */
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.PurchaseModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.CustomsModel;
using ZendeRix.Models.InvetoryModel;

namespace ZendeRix.VM.Purchase;

public partial class InventoryVM : ObservableObject
{

    public async Task EditData(InventoryData data)
    {
        // The snapshot is taken before any flag or copy changes, so the values restored below are
        // the row's state as it was when editing began.
        _editSnapshot = (
            data.Item?.uidx ?? "",
            data.Item?.code ?? "",
            data.Item?.Name ?? "",
            data.PurchaseAmtUnit,
            data.PurchaseAmt,
            data.PurchaseTaxIncl,
            data.SaleAmtPerUnit,
            data.PurchaseTax,
            data.PurchaseQty,
            data.InventoryMore?.suppId ?? "",
            data.InvDataMore?.Supplier ?? "");

        // Prediction, calculation and search are switched off on the source row while its search
        // boxes are filled from the item, so these assignments do not start a lookup or a
        // recomputation.
        data.IsPurchaseEdit = true;
        data.AllowPredictPurchaseAmount = false;
        data.AllowCalcs = false;
        data.AllowSearch = false;
        data.UIDSearch = data.Item.code;
        data.NameSearch = data.Item.Name;
        
        // Create separate tempData for UI editing (popup) with explicit property assignments
        tempData = data.ShallowCopy();

        // The copy gets the same flags, because its price and unit setters run below and must not
        // recalculate until `AllowCalcs` is turned on again.
        tempData.IsPurchaseEdit = true;
        tempData.AllowCalcs = false;
        tempData.AllowPredictPurchaseAmount = false;
        tempData.AllowSearch = false;

        // Supplier fields are set again explicitly on the copy; `SupId` falls back to `suppId` and
        // then to empty when the row has none.
        tempData.InventoryMore.suppId = data.InventoryMore.suppId;
        tempData.InvDataMore.SupId = data.InvDataMore?.SupId ?? data.InventoryMore.suppId ?? string.Empty;
        tempData.InvDataMore.Supplier = data.InvDataMore?.Supplier ?? string.Empty;
        tempData.PurchaseQty = data.PurchaseQty;
        // An item with an empty or temporary UID is treated as a new item rather than an update to
        // an existing one.
        if (tempData.Item.uidx == "" || tempData.Item.IsTempUID) { tempData.IsUpdateItem = false; tempData.IsNewItem = true; }
        // The unit list is loaded only when it is empty, so `RefreshAvailableUoMList` has units to
        // offer.
        if (!PelbevanPref._qtyInList.UnitsInDB.Any())
        {
            await PelbevanPref._qtyInList.LoadUnitsInDB();
        }
        tempData.Item.RefreshAvailableUoMList();

        // Values are read from the snapshot rather than from `data`.
        double _defPurchaseAmt = _editSnapshot.Value.PurchaseAmt;
        double _defPuchasePrice = _editSnapshot.Value.PurchaseAmtUnit;
        bool _defTaxIncl = _editSnapshot.Value.PurchaseTaxIncl;
        double _savedUnitRate = data.OldPurchasePrice;
        // The entry unit uses the first non-null of the main unit's target code, its source code,
        // the stored UoM string, the item's unit and `MainUoMString`, and ends at "NOS".
        string _entryUnitUQC = data.UnitOfMain?.ToUQC ?? data.UnitOfMain?.FromUQC ?? data.InventoryMore?.UomString ?? data.Item?.Quantityin ?? data.MainUoMString ?? "NOS";
        _entryUnitUQC = _entryUnitUQC.Trim();
        if (string.IsNullOrWhiteSpace(_entryUnitUQC))
            _entryUnitUQC = "NOS";
        // A stored unit hint replaces the resolved unit when it is non-blank, not "NOS" and
        // different. For example, a resolved "KGS" with a hint of "BOX" becomes "BOX", while a
        // hint of "NOS" keeps "KGS".
        var _storedUnitHint = (data.MainUoMString ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(_storedUnitHint) &&
            !_storedUnitHint.Equals("NOS", StringComparison.OrdinalIgnoreCase) &&
            !_storedUnitHint.Equals(_entryUnitUQC, StringComparison.OrdinalIgnoreCase))
        {
            _entryUnitUQC = _storedUnitHint;
        }

        tempData.FreeUoMString = data.UnitOfFree == null ? "NOS" : data.UnitOfFree.ToUQC;
        tempData.IsItemSelected = true;
        // The unit combo is refreshed before the prices are restored, and then the tax flag and
        // amount are written back from the snapshot.
        tempData.RefreshPurchaseUnitComboSelection(_entryUnitUQC);
        tempData.PurchaseTaxIncl = _defTaxIncl;
        tempData.PurchaseAmt = _defPurchaseAmt;
        // The unit price is reassigned only when it differs by more than 0.0001, so values that
        // already agree are left as the combo refresh set them.
        if (Math.Abs(tempData.PurchaseAmtUnit - _defPuchasePrice) > 0.0001)
            tempData.PurchaseAmtUnit = _defPuchasePrice;
        // A saved rate above zero is kept. Otherwise the unit price is divided by the conversion
        // factor, with a floor of 1. For example, a price of 120 with `UoMConvert` 12 gives 10,
        // and with `UoMConvert` 0 it gives 120.
        tempData.OldPurchasePrice = _savedUnitRate > 0 ? _savedUnitRate : _defPuchasePrice / Math.Max(tempData.UoMConvert, 1);
        // Recalculation is turned on only after every field is restored, and `OnPurchaseChanged`
        // then recomputes once from a consistent state.
        tempData.AllowCalcs = true;
        tempData.OnPurchaseChanged();
    }

    public void ClearData()
    {
        // Goes through `OnDataChanged` so that the total, the draft and the bindings reflect the
        // empty list.
        Data.Clear();
        OnDataChanged();
    }

    public void OnDataChanged()
    {
        // The invoice total is taxable plus tax plus cess, rounded to the currency's decimals with
        // halves rounded away from zero. For example, 100.125 with 2 decimals becomes 100.13.
        invMore.InvTotal = Math.Round(TotalTaxable + TotalTax + TotalCess, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
        SaveToDraft();
        if (Data != null)
        {
            // Serial numbers are rewritten from 1 in list order, so deletions and moves leave no
            // gaps.
            for (int i = 0; i < Data.Count; i++)
                Data[i].SlNo = i + 1;
        }
        // An empty property name tells the binding system that every property has changed.
        OnPropertyChanged(string.Empty);
    }

    public bool ScrollToListItem
    {
        get => _scrollToListItem;
        set
        {
            // The change event is raised only when the value actually changes.
            if (_scrollToListItem == value)
                return;

            _scrollToListItem = value;
            OnPropertyChanged(nameof(ScrollToListItem));
        }
    }

    [Newtonsoft.Json.JsonIgnore]

    public IAsyncCommand ItemAdd_Btn => new RelayCommandAsync(async (Object param) =>
    {
        await OpenEditItem(param as InventoryData);
    });

    public IAsyncCommand KeyEventAddToList => new RelayCommandAsync(async (Object param) =>
    {
        await AddToList(param);
    });
    public IAsyncCommand AddPurchaseItemCommand => new RelayCommandAsync(async (Object param) =>
    {
        await AddToList(param);
    });

    public IAsyncCommand OpenPaymentCardCommand => new RelayCommandAsync(async (Object param) =>
    {
        await OpenPaymentCard(param);
    });

    public IAsyncCommand ItemWiseCheckNameCommand => new RelayCommandAsync(async (Object obj) =>
    {
        // Runs the name search on the working copy. When it selects an item, focus moves to the
        // quantity field through the `PurchaseQtyFocus` callback.
        await tempData.CheckNameSearch(this);

        if (tempData.IsItemSelected)
        {
            PurchaseQtyFocus?.Invoke();
        }
    });
    public IAsyncCommand UidWiseCheckNameCommand => new RelayCommandAsync(OnCheckUIDNameSearch);

    public ICommand CancelItemCommand => new RelayCommand((Object obj) =>
    {
        // Discards the recorded item changes and clears the working copy and its UID, then returns
        // focus to the entry search.
        tempData.ChangesInItems.Clear();
        tempData.DisposeWithClearUID();
        FocusEntrySearch?.Invoke();
    });


    public ICommand ListItemEditCommand => new RelayCommand<InventoryData>((InventoryData obj) => EditData(obj));
    public ICommand ListItemDeleteCommand => new RelayCommand<InventoryData>((InventoryData obj) => RemoveData(obj));

    public ICommand GridDeleteRowCommand => new RelayCommand<InventoryData>((InventoryData obj) => RemoveData(obj));
    public ICommand GridMoveUpCommand => new RelayCommand<InventoryData>(OnGridMoveUp);
    public ICommand GridMoveDownCommand => new RelayCommand<InventoryData>(OnGridMoveDown);
    public IAsyncCommand FocusNextRowCommand => new RelayCommandAsync(FocusNextGridRowBarcode);
    /// <summary>
    /// These three key-up handlers toggle, in turn, the tax-inclusive flags for the purchase price,
    /// the per-unit sale price and the per-bundle sale price on the working copy.
    /// </summary>
    public ICommand PurchasePreviewKeyUpCommand => new RelayCommand((obj) => tempData.PurchaseTaxIncl = !tempData.PurchaseTaxIncl);
    public ICommand SalesUnitPreviewKeyUpCommand => new RelayCommand((obj) => tempData.SalesTaxInclPerUnit = !tempData.SalesTaxInclPerUnit);
    public ICommand SalesBundlePreviewKeyUpCommand => new RelayCommand((obj) => tempData.SalesTaxInclPerBundle = !tempData.SalesTaxInclPerBundle);

    public ICommand OpenLocationWindowCommand => new RelayCommand(OpenLocationWindow);
    public ICommand ListItemKeyUpCommand => new RelayCommand<object>(KeyDownPurchase);
    public ICommand ListItemMouseLeftButtonUpCommand => new RelayCommand<ItemsSearchLibrary>(MouseDoubleClickPurchase);
    
    public ICommand QuantityMinusCommand => new RelayCommand<InventoryData>(btnQtyMinus_Click);
    public ICommand QuantityPlusCommand => new RelayCommand<InventoryData>(btnQtyPlus_Click);
    public ICommand txtQtyPreviewKeyUpCommand => new RelayCommand<InventoryData>(txtQty_PreviewKeyUp);
    public ICommand ChangeAllQtyCommand => new RelayCommand(ChangeAllQty);
    public ICommand ManageVariantTypeCommand => new RelayCommand(async e =>
    {
        // The variant list is reloaded from preferences after the window call returns, so types
        // added there become available.
        PelbeVanMainHelper2.GetService().OpenVariantTypeWindow();
        await PelbevanPref._itemsVariants.LoadFromPref();
    });
    public ICommand MultiCodeKeyDownCommand => new RelayCommand<PurchaseVariants>(MultiCodeKeyDown);
    public ICommand DropDownClosedCommand => new RelayCommand(e =>
    {
        // Closing the variant drop-down marks the working item as a variant item.
        tempData.itemVariant.IsItemVariant = true;
    });

    public ICommand ShowGridView => new RelayCommand(OnShowGridViewClicked);
    public ICommand AddNewRow => new RelayCommand(OnAddNewRowClicked);
    public ICommand DeleteLastRow => new RelayCommand(OnDeleteLastRowClicked);

    [Newtonsoft.Json.JsonIgnore]
    public IAsyncCommand AddSupBtn => new RelayCommandAsync(AddSupClick);

    [Newtonsoft.Json.JsonIgnore]
    public ICommand SupEditBtn => new RelayCommand(SupEditClick);

    [Newtonsoft.Json.JsonIgnore]
    public ICommand SupClearBtn => new RelayCommand(SupClearClick);

    [Newtonsoft.Json.JsonIgnore]
    public ICommand AddExtraDisc => new RelayCommand<InventoryData>(obj => AddExtraDiscCLick(obj));

    [Newtonsoft.Json.JsonIgnore]
    public ICommand SaveSettingsBtn => new RelayCommand(o => SaveSettings());

    [Newtonsoft.Json.JsonIgnore]
    public ICommand DeleteAttachmentBtn => new RelayCommand<AttachmentFiles>(obj => DeleteAttachmentClick(obj));

    [Newtonsoft.Json.JsonIgnore]
    public ICommand OpenPelbeVanPurchaseAi => new RelayCommand(OnOpenPelbeVanPurchaseAiClicked);

    [Newtonsoft.Json.JsonIgnore]
    public IAsyncCommand ImportPurchaseCommand => new RelayCommandAsync(OnImportPurchaseClicked);

    [Newtonsoft.Json.JsonIgnore]
    public IAsyncCommand DownloadPurchaseTemplateCommand => new RelayCommandAsync(OnDownloadPurchaseTemplateClicked);
    
    [Newtonsoft.Json.JsonIgnore]
    public ICommand ShowUpdationsInItem => new RelayCommand<InventoryData>(OnShowUpdationsInItemClicked);

    [Newtonsoft.Json.JsonIgnore]
    public ICommand FocusAiLineItemChangeCommand => new RelayCommand(_ => FocusAiLineItemSearch?.Invoke());

    async void OnShowUpdationsInItemClicked(InventoryData row)
    {
        // A new item that is not allowed to change in future does not open the dialog.
        if (row.IsNewItem && !row.CanChangeItemInFuture)
            return;


        var dialog = BuildChangesDialog(row);
        const string secondaryButton = "UpdateOldItem";
        // Primary means create a new item and Secondary means update the existing one. Any other
        // result, such as Close, leaves the row unchanged.
        var result = await MessageBox2.GetService().ShowMD(
            dialog,
            ZendeRixHelper.SwitchLanguage("ChangesInItem"),
            MessageBoxButton.OK,
            MessageBoxImage.None,
            false,
            ZendeRixHelper.SwitchLanguage("CreatenewItem"),
            ZendeRixHelper.SwitchLanguage(secondaryButton),
            ZendeRixHelper.SwitchLanguage("Close")
        );

        if (result == MessageBoxResult.Primary)
        {
            // As a new item, the row loses its central sync ID and its copied e-commerce IDs, so
            // it is not linked to the item it was copied from.
            row.IsNewItem = true;
            row.IsUpdateItem = false;
            row.CanChangeItemInFuture = true;
            row.Item.moredetails.CentralSyncId = "";
            ClearEcomFromItemMoreDetails(row);
            ApplyUpdateAllBranchesFromDialog(row, dialog);
        }
        else if (result == MessageBoxResult.Secondary)
        {
            // Updating the old item keeps its IDs and only switches the row from new to update.
            row.IsNewItem = false;
            row.IsUpdateItem = true;
            row.CanChangeItemInFuture = true;
            ApplyUpdateAllBranchesFromDialog(row, dialog);
        }
    }

    /// <summary>New item from purchase "new product" — drop copied marketplace IDs so eCom can assign fresh ones.</summary>
    static void ClearEcomFromItemMoreDetails(InventoryData? row)
    {
        row?.Item?.moredetails?.ClearEcomDetails();
    }

    private static MessageBoxValueList BuildChangesDialog(InventoryData row)
    {
        var list = new List<MessageBoxValueComponent>();
        if (row != null)
        {
            foreach (var change in row.ChangesInItems)
            {
                list.Add(new MessageBoxValueComponent
                {
                    Title = change.propertyName,
                    Value1 = change.oldValue,
                    Value2 = change.newValue
                });
            }
        }

        // The header row is inserted at index 0 after the loop so it always shows first. A null
        // row yields a dialog with only this header.
        list.Insert(0, new MessageBoxValueComponent
        {
            Title = "Description",
            Value1 = "Previous",
            Value2 = "New"
        });

        var dialog = new MessageBoxValueList("", "", list);
        // When central sync is enabled, the update-all-branches option is shown and checked by
        // default.
        if (PelbevanPref._orgRules?.ShowCentralSync == true)
        {
            dialog.ShowUpdateAllBranchesOption = true;
            dialog.UpdateAllBranchesChecked = true;
        }

        return dialog;
    }

    private static void ApplyUpdateAllBranchesFromDialog(InventoryData? row, MessageBoxValueList? dialog)
    {
        // Nothing is changed unless the item has more-details and central sync is enabled.
        if (row?.Item?.moredetails == null || PelbevanPref._orgRules?.ShowCentralSync != true)
            return;

        // The user's checkbox decides when the option was shown. Otherwise the item is added to
        // central sync by default.
        if (dialog?.ShowUpdateAllBranchesOption == true)
            row.Item.moredetails.AddToCentralSync = dialog.UpdateAllBranchesChecked;
        else
            row.Item.moredetails.AddToCentralSync = true;
    }

    void OnOpenPelbeVanPurchaseAiClicked(object obj)
    {
        // Only tabs 0 and 1 are remembered as the return tab, so reopening from tab 2 or later
        // keeps the tab remembered earlier.
        if (SelectedPurchaseTab <= 1)
            _returnPurchaseTab = SelectedPurchaseTab;
        SelectedPurchaseTab = 2;
    }

    /// <summary>
    /// Invariant culture keeps a dot decimal separator in exported text regardless of the machine's
    /// locale.
    /// </summary>
    private static string FormatDouble(double value) =>
        value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// `NumberStyles.Any` with invariant culture accepts thousands separators and signs, so
    /// "1,234.5" parses as 1234.5.
    /// </summary>
    private static bool TryParseDouble(string value, out double result) =>
        double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result);

    private static bool TryParseBool(string value, out bool result)
    {
        // Beyond "true"/"false", it accepts "1", "yes" and "y" as true and "0", "no" and "n" as
        // false, ignoring case. Any other text returns false with a false result.
        if (bool.TryParse(value, out result)) return true;
        if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "y", StringComparison.OrdinalIgnoreCase))
        {
            result = true;
            return true;
        }
        if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "no", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "n", StringComparison.OrdinalIgnoreCase))
        {
            result = false;
            return true;
        }
        result = false;
        return false;
    }

    private string GetPurchaseExcelCellValue(InventoryData d, string header)
    {
        // Maps a column header to cell text. Numeric fields at zero or below export as empty
        // cells, and an unknown header gives empty.
        return header switch
        {
            "Item Name" => d.NameSearch ?? d.Item?.Name ?? string.Empty,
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
            _ => string.Empty,
        };
    }

    private static string ReadExcelCellText(IXLCell cell)
    {
        // Converts a cell by its typed value: booleans as TRUE/FALSE, numbers and short dates in
        // invariant culture, and text trimmed.
        if (cell == null || cell.IsEmpty())
            return string.Empty;

        try
        {
            var value = cell.Value;
            if (value.IsBlank)
                return string.Empty;
            if (value.IsBoolean)
                return value.GetBoolean() ? "TRUE" : "FALSE";
            if (value.IsNumber)
                return value.GetNumber().ToString(CultureInfo.InvariantCulture);
            if (value.IsDateTime)
                return value.GetDateTime().ToString("d", CultureInfo.InvariantCulture);
            if (value.IsText)
                return value.GetText().Trim();
        }
        catch
        {
            // Fall back to formatted/string below for numbers formatted in Excel (e.g. thousands separators).
        }

        // If reading the typed value throws, the formatted display text is used, then the raw
        // string, then empty.
        var formatted = cell.GetFormattedString()?.Trim();
        if (!string.IsNullOrWhiteSpace(formatted))
            return formatted;

        return cell.GetString()?.Trim() ?? string.Empty;
    }

    private void ApplyPurchaseExcelCellValue(InventoryData d, string header, string value, bool overwriteEmptyOnly)
    {
        // Blank values are skipped, so an empty cell never clears a value already on the row.
        if (string.IsNullOrWhiteSpace(value))
            return;

        switch (header)
        {
            case "Item Name":
                d.NameSearch = value;
                break;
            // The `when` guards mean unparseable text matches no case and leaves the field
            // unchanged.
            case "Qty" when TryParseDouble(value, out var qty):
                d.PurchaseQty = qty;
                break;
            case "Purchase price" when TryParseDouble(value, out var price):
                d.PurchaseAmtUnit = price;
                break;
            case "Purchase tax %" when TryParseDouble(value, out var tax):
                d.PurchaseTax = tax;
                break;
            case "Unit":
                // `overwriteEmptyOnly` affects only the unit, which keeps an existing unit when
                // the flag is set.
                if (overwriteEmptyOnly && !string.IsNullOrWhiteSpace(d.MainUoMString))
                    break;
                d.MainUoMString = NormalizeImportUnit(value);
                break;
            case "Disc %" when TryParseDouble(value, out var disc):
                d.DiscountPercent = disc;
                break;
            // The sale flag is written both to the row details and to the item, as "1" or "0".
            case "Is sale" when TryParseBool(value, out var isSale):
                d.InvDataMore.IsSale = isSale;
                if (d.Item != null)
                    d.Item.isSale = isSale ? "1" : "0";
                break;
            case "Selling price" when TryParseDouble(value, out var sale):
                d.SaleAmtPerUnit = sale;
                break;
            // The sales tax is recorded in the row details, marked as saved, and set on the row
            // itself.
            case "Sales tax %" when TryParseDouble(value, out var salesTax):
                d.InvDataMore.SalesTax = salesTax;
                d.InvDataMore.SalesTaxSaved = true;
                d.SalesTax = salesTax;
                break;
            case "Online price" when TryParseDouble(value, out var online):
                d.OnlineAmtPerUnit = online;
                break;
            case "MRP" when TryParseDouble(value, out var mrp):
                d.MRP = mrp;
                break;
            case "Location":
                d.InvDataMore.Location = value.Trim();
                break;
        }
    }

    private async Task EnsureLocationsFromImportAsync(IEnumerable<string> locationNames)
    {
        // Names are trimmed and de-duplicated ignoring case, so " Shop A" and "shop a" count as
        // one.
        var names = locationNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (names.Count == 0)
            return;

        // The page list is loaded when it is empty, and the preference list is reloaded with its
        // timestamp cleared when it has no entries.
        if (locations == null || locations.Count == 0)
            await LocationList();

        if (!PelbevanPref._locationList.locations.Any())
        {
            PelbevanPref._locationList.LastUpdatedTime = null;
            await PelbevanPref._locationList.LocationList();
        }

        bool createdAny = false;
        foreach (var name in names)
        {
            // "Main Stock" is never created as a location.
            if (string.Equals(name, "Main Stock", StringComparison.OrdinalIgnoreCase))
                continue;

            // A name is created only when neither the page list nor the preference list already
            // holds it, ignoring case.
            bool existsInPage = locations?.Any(l =>
                string.Equals(l.Location, name, StringComparison.OrdinalIgnoreCase)) == true;
            bool existsInPref = PelbevanPref._locationList.locations?.Any(l =>
                string.Equals(l.Location, name, StringComparison.OrdinalIgnoreCase)) == true;
            if (existsInPage || existsInPref)
                continue;

            var loc = new LocationModel
            {
                Location = name,
                IsNew = true,
                ShowInLocal = true,
                locationMore = { AllowSales = true }
            };
            // `createdAny` is set only when a save succeeds.
            if (await loc.SaveLocation())
                createdAny = true;
        }

        // After any creation, the preference timestamp is cleared and the page list is reloaded so
        // the new locations appear.
        if (createdAny)
        {
            PelbevanPref._locationList.LastUpdatedTime = null;
            await LocationList();
        }
        else if (names.Any(name =>
            !string.Equals(name, "Main Stock", StringComparison.OrdinalIgnoreCase) &&
            locations?.Any(l => string.Equals(l.Location, name, StringComparison.OrdinalIgnoreCase)) != true &&
            PelbevanPref._locationList.locations?.Any(l =>
                !l.IsDelete && string.Equals(l.Location, name, StringComparison.OrdinalIgnoreCase)) is true))
        {
            PelbevanPref._locationList.LastUpdatedTime = null;
            await LocationList();
        }
    }
}
