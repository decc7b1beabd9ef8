/*
 * Runs the purchase return entry screen. Choosing a supplier loads that supplier's purchase bills
 * into PurchaseList. The ticked bills (or every listed bill when none is ticked) are read from the
 * database, together with their stored variant documents, into a cached search list that
 * SearchName filters. The picked row fills the entry line tempData, which AddPurchaseReturn moves
 * into Data, either as one line or as one line carrying several variant parts. SavePurchaseReturn
 * checks refund eligibility against amounts already paid and refunded, splits combined variant
 * lines into one line per code, runs all generated SQL in one call, and then adjusts account
 * balances, logs, optionally sends the e-invoice and prints, and resets the screen.
 */
using static ZendeRix.Models.InvetoryModel;
using ZendeRix.VM.Purchase;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.ZatcaModel;
using ZendeRix.Helper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.cs.ZendeRixHelper;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM
{
    public class PurchaseReturnVM : Purchase.InventoryVM
    {
        public string PrinterName
        {
            get => _printerName;
            set
            {
                if (_printerName == value) return;
                _printerName = value;
                OnPropertyChanged(nameof(PrinterName));
            }
        }

        public ObservableCollection<string> AvailablePrinters
        {
            get => _availablePrinters;
            set
            {
                if (_availablePrinters == value) return;
                _availablePrinters = value;
                OnPropertyChanged(nameof(AvailablePrinters));
            }
        }

        /// <summary>
        /// Narration reads and writes the More text of the invMore header. While invMore is null
        /// the getter returns an empty string and the setter discards the value. A change is raised
        /// only when the stored text actually differs.
        /// </summary>
        public string Narration
        {
            get => invMore?.More ?? string.Empty;
            set
            {
                if (invMore != null && invMore.More != value)
                {
                    invMore.More = value;
                    OnPropertyChanged(nameof(Narration));
                }
            }
        }

        /// <summary>
        /// The bill printer from the shared settings is the initial choice; SavePurchaseReturn
        /// prints to whatever PrinterName holds when printing is requested.
        /// </summary>
        private string _printerName = SettingsModel._PelbevanSet.BillPrinter1;
        /// <summary>
        /// The printer list is read once, when the view model is created; it is not refreshed
        /// afterwards.
        /// </summary>
        private ObservableCollection<string> _availablePrinters = cs.PelbeVanHelper2.GetService().GetPrintersList();
        /// <summary>
        /// Refund starts out allowed. It only becomes false after UpdateRefundEligibilityAsync
        /// finds that the linked bills have nothing left to refund.
        /// </summary>
        private bool _CanSelectRefund = true;

        public ObservableCollection<PurchaseDataModel> PurchaseList { get; set; } = new ObservableCollection<PurchaseDataModel>();
        /// <summary>
        /// Supplier id whose bills are currently in PurchaseList. LoadPurchaseList skips the query
        /// when the id is unchanged, so every path that must force a reload resets this to an empty
        /// string first.
        /// </summary>
        private string PurchaseLislLoaded = "";
        private ItemsMain _itemsSearch;
        private ZendeRix.Models.ItemsModel.ItemsSearchLibrary _selectPurchaseReturnItem;
        /// <summary>
        /// Set when the entry line holds variant quantities picked through the variant window, or
        /// when it already carries more than one variant part. AddPurchaseReturn takes the variant
        /// path only while this is true.
        /// </summary>
        private bool _variantsPicked;
        /// <summary>
        /// The tempData instance that currently has OnTempDataChangedForVariants attached. It is
        /// kept so the handler can be detached when tempData is replaced by a different object.
        /// </summary>
        private VM.Purchase.InventoryData _variantHookedTemp;
        private bool _showShipmentDetails = Models.SettingsModel._PelbevanSet.shipment;
        private OrderT _Orderx;
        private string _SearchBill = string.Empty;
        private bool _allItem;
        private string _NameSearchAllItem = "";

        public bool AllowSearch { get; set; } = true;

        /// <summary>
        /// The constructor loads suppliers, accounts and settings, and starts the batch and stock
        /// refresh without waiting for it. It then switches the mode to Return and attaches the
        /// search and variant hooks. The PropertyChanged subscription re-runs the variant hook
        /// whenever tempData is replaced, so the variant button tracks the current entry object.
        /// </summary>
        public PurchaseReturnVM()
        {
            SupplierModel._SupplierList.LoadSupplier();
            invMore.RefAccounts();
            LoadSettings();
            // The constructor cannot await, so the refresh runs in the background and construction
            // continues before batches and stock are loaded.
            _ = RefreshBatchData();
            // The mode must already be Return when InitializeVM calls SetInvNo, because the
            // temporary number is requested for _purchaseMode.
            _purchaseMode = PurchaseMode.Return;
            EnsureTempDataSearchHook();
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(tempData))
                    HookTempDataForVariants();
            };
        }

        /// <summary>Attach return-specific name search (bill-filtered list only; no full-item fallback).</summary>
        private void EnsureTempDataSearchHook()
        {
            // Name search on the entry line is redirected to this class's SearchName, which looks
            // only in the list built from the linked purchase bills.
            if (tempData != null)
                tempData.OverrideNameSearchAsync = SearchName;
            HookTempDataForVariants();
        }

        /// <summary>
        /// The batch list is awaited before the stock refresh starts, so the stock refresh always
        /// runs after the batches have loaded.
        /// </summary>
        private async static Task RefreshBatchData()
        {
            await PelbeVanItemHelper.LoadBatches();
            await PelbeVanItemHelper.RefreshItemStock(false);
        }
        /// <summary>
        /// The base initialisation runs first. Drafting is then turned off for returns, and a
        /// number is assigned only after the base setup has had its chance to fill the header.
        /// </summary>
        public override async Task InitializeVM()
        {
            await base.InitializeVM();
            AllowDrafting = false;
            await SetInvNo();
        }
        /// <summary>
        /// Search entries built from the lines of the selected purchase bills. SearchName filters
        /// this list, and BillVariantCodes reads variant codes from it. prevInventoryList records
        /// which bills it was built for.
        /// </summary>
        private List<ItemsSearchLibrary> _filterListNameSearch = new List<ItemsSearchLibrary>();
        /// <summary>
        /// A number is requested only when the header has none, so a return that already carries an
        /// InvNo keeps it. Item2 of the returned pair is the number text.
        /// </summary>
        private async Task SetInvNo()
        {
            if (string.IsNullOrEmpty(invMore.InvNo))
                invMore.InvNo = (await PelbeVanInventoryHelper.GetTempPurchaseNo(_purchaseMode)).Item2;
        }

        [JsonIgnore]
        public Action ItemListBoxFocus { get; set; }
        [JsonIgnore]
        public Action ItemPriceFocus { get; set; }
        /// <summary>
        /// Each read of the property builds a new command. Pressing down in the name box moves
        /// focus to the result list and selects its first row.
        /// </summary>
        public ICommand ItemNameKeyDown
        {
            get
            {
                return new Models.RelayCommand((object e) =>
                {
                    ItemListBoxFocus?.Invoke();//listbox focus 
                    ItemListSelectedIndex = 0;
                }, null);
            }
        }
        /// <summary>
        /// Counts up-key presses made while the first list row is selected.
        /// </summary>
        private int listBoxKeyUpCount = 0;
        public ICommand ListBoxKeyUpCommand
        {
            get
            {
                return new Models.RelayCommand((object e) =>
                {
                    // The counter is only reset after it fires, not when the selection leaves row
                    // 0. Any two up-presses made on the first row therefore trigger the focus
                    // call, after which counting starts again from zero.
                    if (ItemListSelectedIndex == 0)
                    {
                        listBoxKeyUpCount += 1;
                        if (listBoxKeyUpCount == 2)
                        {
                            ItemListBoxFocus?.Invoke();//listbox focus 
                            listBoxKeyUpCount = 0;
                        }

                    }
                }, null);
            }
        }
        /// <summary>
        /// True when a refund is allowed: no bill is linked, or the linked bills
        /// still have a paid amount left to refund.
        /// </summary>
        [JsonIgnore]
        public bool CanSelectRefund
        {
            get => _CanSelectRefund;
            // ForceWalletOnly is derived from this value, so both notifications are raised
            // together to keep bindings on either property in step.
            private set
            {
                if (_CanSelectRefund == value) return;
                _CanSelectRefund = value;
                OnPropertyChanged(nameof(CanSelectRefund));
                OnPropertyChanged(nameof(ForceWalletOnly));
            }
        }

        [JsonIgnore]
        public bool ForceWalletOnly => !CanSelectRefund;
        /// <summary>
        /// Order matters here. The order is copied into the header and totals are recomputed before
        /// eligibility is checked, so the bill numbers in Orderx.ReturnPurchases are already
        /// included. The save dialog then opens with the refund options in their final state.
        /// </summary>
        public IAsyncCommand PurchaseReturnPaymentCommand
        {
            get
            {
                return new RelayCommandAsync(async (object e) =>
                {
                    invMore.Orderx = Orderx.ShallowCopy();
                    invMore.OnTotalChanged();
                    await UpdateRefundEligibilityAsync();
                    PelbeVanInventoryHelper2.GetService().ShowSavePurchaseReturn(this);
                }, null);
            }
        }

        /// <summary>
        /// Works out how much paid money the linked purchase bills still have available to refund.
        /// It sets MaxRefundAmount and CanSelectRefund from that amount, and forces the wallet
        /// option when nothing is left.
        /// </summary>
        public async Task UpdateRefundEligibilityAsync()
        {
            // Linked bills come from three sources: ticked rows in PurchaseList, the RetInvNo of
            // each return line, and the order's ReturnPurchases. Blanks are dropped and duplicates
            // are merged case-insensitively. Example: ticked P1, a line linked to p1 and an order
            // listing P2 give two bills, P1 and P2.
            var selectedBillNos = PurchaseList
                .Where(x => x.IsSelected)
                .Select(x => x.InvNo)
                .Concat(Data.Select(d => d.InvDataMore?.RetInvNo).Where(s => !string.IsNullOrWhiteSpace(s)))
                .Concat(invMore.Orderx?.ReturnPurchases ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            double paidAmt = 0;
            bool hasLinkedPurchases = selectedBillNos.Count > 0;
            if (hasLinkedPurchases)
                {
                    // Each bill number is escaped with PelbeVanDb.MEs, quoted and comma-joined
                    // into an SQL IN list, for example 'P1','P2'.
                    string invList = string.Join(",", selectedBillNos.Select(x => "'" + PelbeVanDb.MEs(x) + "'"));
                    // Paid is the total of Purchase transactions referencing these bills whose
                    // PelbevanRef is Inventory in either case, excluding rows whose ccc column is
                    // Wallet. COALESCE makes the total zero when no row matches.
                    paidAmt = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($@"SELECT COALESCE(SUM(a.`Amount`), 0) AS Paid
                    FROM `acctransaction` a
                    WHERE a.`Reference` IN ({invList})
                      AND a.`Type` = 'Purchase'
                      AND COALESCE(a.`PelbevanRef`, '') IN ('Inventory', 'inventory')
                      AND COALESCE(a.`ccc`, '') != 'Wallet'"));
                    // Refunded is the total of Purchase transactions tagged PurchaseReturn whose
                    // Reference is a return invoice linked through moredetails RetInvNo to one of
                    // these bills. Return invoices whose Ref is Disable are not counted.
                    double refundedAmt = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($@"SELECT COALESCE(SUM(a.`Amount`), 0) AS Refunded
                    FROM `acctransaction` a
                    WHERE a.`Type` = 'Purchase' AND COALESCE(a.`PelbevanRef`, '') = 'PurchaseReturn'
                      AND a.`Reference` IN (
                        SELECT DISTINCT r.`InvNo` FROM inventory r
                        WHERE (COALESCE(r.`Mode`, '') = 'Return' OR LOWER(COALESCE(r.`Ref`, '')) = 'return')
                          AND r.`Ref` != 'Disable'
                          AND COALESCE(r.`moredetails`->>'$.RetInvNo', '') IN ({invList})
                      )"));
                    // The remainder is clamped at zero. Example: paid 500 and refunded 200 leaves
                    // 300; paid 500 and refunded 600 leaves 0.
                    paidAmt = Math.Max(0, paidAmt - refundedAmt);
                }
            // With no linked bill the maximum is set to 0, even though a refund stays selectable
            // in that case.
            invMore.MaxRefundAmount = hasLinkedPurchases ? paidAmt : 0;

            // Only disallow refund when the linked purchases have no paid amount left to refund.
            bool eligible = !hasLinkedPurchases || paidAmt > 0;
            CanSelectRefund = eligible;
            // When no refund is possible the header is switched to wallet credit and refund is
            // turned off, so a stale refund choice cannot survive into the save.
            if (!eligible)
            {
                invMore.XWallet = true;
                invMore.XRefund = false;
            }
        }
        public ICommand ItemNameKeyEnter
        {
            get
            {
                return new Models.RelayCommand((object e) =>
                {
                    // Enter moves on to the price field only when a name has been typed and an
                    // item has actually been chosen; otherwise it does nothing.
                    if (!string.IsNullOrEmpty(tempData.NameSearch) && tempData.IsItemSelected)
                        ItemPriceFocus?.Invoke();//focus next field
                }, null);
            }
        }
        public ICommand AddPurchaseReturnCommand
        {
            get
            {
                return new Models.RelayCommand((object e) =>
                {
                    AddPurchaseReturn();
                }, null);
            }
        }
        public ICommand PurchaseTaxIncCommand
        {
            get
            {
                return new Models.RelayCommand((object e) =>
                {
                    // The entry line's tax-inclusive toggle is copied into the shared inventory
                    // setting and then saved through SaveSettings.
                    InvetoryModel._inventorySetting.PurchaseIncl = tempData.PurchaseTaxIncl;
                    SaveSettings();
                }, null);
            }
        }
        public ICommand SelectAllPurchaseCommand
        {
            get
            {
                return new Models.RelayCommand((object e) =>
                {
                    SelectAllPurchases();
                }, null);
            }
        }
        public ICommand CancelSelectedItemCommand
        {
            get
            {
                return new Models.RelayCommand((object e) =>
                {
                    CancelAdd();
                }, null);
            }
        }
        public ICommand PurchaseRet_Edit
        {
            get
            {
                // The edit and delete commands receive the line clicked in the grid; a null
                // parameter is ignored by both handlers.
                return new Models.RelayCommand<Purchase.InventoryData>((Purchase.InventoryData obj) => PurchaseRet_EditClick(obj), null);
            }
        }
        public ICommand PurchaseRet_Dlt
        {
            get
            {
                return new Models.RelayCommand<Purchase.InventoryData>((Purchase.InventoryData obj) => PurchaseRet_DltClick(obj), null);
            }
        }
        /// <summary>
        /// Key-up passes an untyped parameter, so selection only happens when it is actually a
        /// search row.
        /// </summary>
        public ICommand ListItemKeyUpCommand =>
            new Models.RelayCommand<object>(o =>
            {
                if (o is ItemsSearchLibrary lib)
                    SelectItemFromNonAllItemsSearch(lib);
            }, null);

        public ICommand ListItemMouseLeftButtonUpCommand =>
            new Models.RelayCommand<ItemsSearchLibrary>(lib => SelectItemFromNonAllItemsSearch(lib), null);

        /// <summary>
        /// Applies a row picked from the bill-linked result list. Search is disabled and
        /// SelectFromList is set while the name text is written, so writing NameSearch does not
        /// start a new search or reset the pick. Both flags are restored before focus moves to the
        /// quantity field.
        /// </summary>
        private void SelectItemFromNonAllItemsSearch(ItemsSearchLibrary lib)
        {
            if (lib == null) return;

            // Set flags to bypass reset/hide search behaviors during explicit selection
            tempData.AllowSearch = false;
            tempData.SelectFromList = true;

            // Setting the row runs OnSelectTempItem, which fills price, tax, quantity and bill
            // link. The name is written only after that.
            SelectPurchaseReturnItem = lib;

            tempData.NameSearch = lib.Name;

            tempData.ItemSearchPopup = false;
            tempData.SelectFromList = false;
            tempData.AllowSearch = true;

            
            PurchaseQtyFocus?.Invoke();
        }

        private void PurchaseRet_DltClick(Purchase.InventoryData obj)
        {
            if (obj == null) return;
            RemoveData(obj);
        }
        /// <summary>
        /// EditData may hand the entry over to another object. The hook compares instances and only
        /// moves its subscription when tempData really changed, so calling it again is harmless.
        /// </summary>
        private async void PurchaseRet_EditClick(Purchase.InventoryData obj)
        {
            if (obj == null) return;
            await EditData(obj);
            HookTempDataForVariants();
        }

        /// <summary>
        /// Every change, including a change to null, goes through OnItemsSearchLibraryChanged,
        /// which notifies the view and, for a non-null item, refills the entry line.
        /// </summary>
        public ItemsMain ItemsSearch
        {
            get => _itemsSearch;
            set
            {
                if (_itemsSearch == value) return;
                _itemsSearch = value;
                OnItemsSearchLibraryChanged();
            }
        }
        public ItemsMain CheckingItem { get; set; }

        /// <summary>
        /// Copies the chosen item into tempData: identity, variant, batch, tax and unit price.
        /// Search is switched off during the copy so the name and code writes do not trigger a
        /// lookup. A null item only raises the change and leaves the entry as it is.
        /// </summary>
        private void OnItemsSearchLibraryChanged()
        {
            OnPropertyChanged(nameof(ItemsSearch));
            if (ItemsSearch == null) return;

            tempData.AllowSearch = false;
            tempData.SelectFromList = true;
            tempData.TempSelectedItem = ItemsSearch?.ShallowCopy(true);
            tempData.IsItemSelected = true;
            tempData.NameSearch = tempData.TempSelectedItem.Name;
            tempData.UIDSearch = tempData.TempSelectedItem.code;
            // Variant fields come from the item's Variant when there is one; otherwise they are
            // blank strings and index 0.
            tempData.InvDataMore.VName = ItemsSearch.moredetails.Variant != null ? ItemsSearch.moredetails.Variant.VName : "";
            tempData.InvDataMore.VCode = ItemsSearch.moredetails.Variant != null ? ItemsSearch.moredetails.Variant.VCode : "";
            tempData.InvDataMore.VType = ItemsSearch.moredetails.Variant != null ? ItemsSearch.moredetails.Variant.VType : "";
            tempData.InvDataMore.VIdx = ItemsSearch.moredetails.Variant != null ? ItemsSearch.moredetails.Variant.VIdx : 0;
            tempData.InvDataMore.Batch = ItemsSearch.moredetails.Batch != null ? ItemsSearch.moredetails.Batch.ShallowCopy() : null;
            if (!string.IsNullOrEmpty(tempData.InvDataMore.Batch?.BatchNo))
            {
                tempData.InvDataMore.BatchList.Clear();
                // && binds tighter than ||, so a row matches when it is a barcode or main row
                // whose lowercased barcode equals uidx, or when its UID equals uidx. Only rows
                // with a batch number are added to BatchList.
                foreach (var item in ItemsModel._itemList.ItemSearchList.Where(x => ((x.HasBarcode || x.IsMain) && x.Barcode.ToLower() == ItemsSearch.uidx || x.UID == ItemsSearch.uidx)))
                    if (item.Batch != null && !string.IsNullOrEmpty(item.Batch.BatchNo)) tempData.InvDataMore.BatchList.Add(item.Batch);
            }
            // An item counts as a variant only when it has a Variant object with a non-zero index.
            tempData.InvDataMore.HasVariant = ItemsSearch.moredetails.Variant != null && ItemsSearch.moredetails.Variant.VIdx != 0;
            tempData.InvDataMore.SingleCode = ItemsSearch.moredetails.Variant != null ? ItemsSearch.moredetails.Variant.SingleCode : false;
            tempData.ItemSearchPopup = false;
            // The item's separate purchase tax applies when PurchaseTaxDiff is set; otherwise its
            // VAT rate is used.
            tempData.PurchaseTax = tempData.Item.moredetails.PurchaseTaxDiff ? tempData.Item.moredetails.PurchaseTax : tempData.Item.VAT;
            // An item priced with tax turns the inclusive toggle on. An item priced without tax
            // leaves the toggle as the user set it.
            if (tempData.Item.BPInclTax)
                tempData.PurchaseTaxIncl = true;
            tempData.InvDataMore.IncTax = tempData.Item.BPInclTax;
            // Inclusive mode uses the buying price with tax, rounded to 6 decimals; otherwise the
            // plain buying price is used.
            tempData.PurchaseAmtUnit = tempData.PurchaseTaxIncl ? Math.Round(tempData.Item.BuyingPriceWtax, 6) : tempData.Item.BuyingPrice;
            // A new entry starts at quantity 1 with no free quantity and no discount. While
            // editing, the existing figures are kept.
            if (!tempData.IsPurchaseEdit)
            {
                tempData.PurchaseQty = 1;
                tempData.FreeQty = 0;
                tempData.DiscountPercent = 0;
            }
            tempData.AllowSearch = true;
            // A newly chosen item starts with no variant picks, so the next add uses the plain
            // path unless the variant window is opened.
            _variantsPicked = false;
            OnPropertyChanged(nameof(ShowAddVariants));
        }
        public async Task CheckingMultiItems()
        {//func to select multiitems
            // A pick list is shown when the item has variants but is not itself a variant row,
            // when it has batches, or when the child popup setting is on and CodeAdvList has
            // entries. ItemsSearch and its moredetails.Variant must both be set before this is
            // called.
            if ((ItemsSearch.moredetails.Variant.HasVariant && !ItemsSearch.moredetails.isVariant) || ItemsSearch.moredetails.HasBatch || (SettingsModel._PelbevanSet.ChildPopup && ItemsSearch.moredetails.CodeAdvList.Any()))
            {
                var x = ItemsModel._itemList.ItemSearchList.Where(x => x.UID == ItemsSearch.uidx);
                // When zero-stock billing is off and the stock-on-bill setting is on, only rows
                // with positive stock are offered.
                if (!SettingsModel._PelbevanSet.ZeroStock && SettingsModel._PelbevanSet.stockonbill)
                    x = x.Where(x => x.Stock > 0);
                // Only the first row returned by the selection dialog is used, converted at
                // quantity 1.
                var b = PelbeVanItemHelper.BarcodeLibToItem((await PelbeVanItemHelper2.GetService().MultiItemsSelect(x)).FirstOrDefault(), 1);
                if (b.Item1 != null)
                {
                    CheckingItem = b.Item1.ShallowCopy(true);
                }
                else
                {
                    // If no row was chosen, the user is told and CheckingItem is cleared, so
                    // callers must handle a null result.
                    MessageBox2.GetService().Alert("Select any item FROM the list.", "",  MessageType.Notification);
                    CheckingItem = null;
                }
            }
            else
            {
                // Items that need no pick list are used directly, as a copy.
                CheckingItem = ItemsSearch.ShallowCopy(true);
            }
        }


        public ItemsSearchLibrary SelectPurchaseReturnItem
        {
            // The getter creates an empty row on first read, so it never returns null. The setter
            // acts only when the reference changes.
            get => _selectPurchaseReturnItem ?? (_selectPurchaseReturnItem = new ItemsSearchLibrary());
            set { if (_selectPurchaseReturnItem == value) return; _selectPurchaseReturnItem = value; OnPropertyChanged(nameof(SelectPurchaseReturnItem)); OnSelectTempItem(); }
        }
        /// <summary>
        /// Fills the entry from a row of the bill-linked search. Setting ItemsSearch first applies
        /// the item defaults; the variant and the bill line's own figures are then written over
        /// them. Reversing these steps would let the defaults overwrite the bill's price and
        /// quantity.
        /// </summary>
        public void OnSelectTempItem()
        {
            if (SelectPurchaseReturnItem == null) return;
            var (item, _) = PelbeVanItemHelper.BarcodeLibToItem(SelectPurchaseReturnItem, 1);
            ItemsSearch = item;
            ApplyPurchaseReturnVariantToTempData(SelectPurchaseReturnItem);
            // Rows with no purchase details carry no bill line, so only the item and variant are
            // applied.
            if (SelectPurchaseReturnItem.purchaseDetails == null) return;
            if (!string.IsNullOrEmpty(SelectPurchaseReturnItem?.Batch?.BatchNo))
            {
                tempData.InvDataMore.BatchList.Clear();
                // Unlike the match used when ItemsSearch changes, batches are collected here from
                // every search row sharing the selected item's uidx.
                foreach (var item1 in ItemsModel._itemList.ItemSearchList.Where(x => x.UID == SelectPurchaseReturnItem.Item.uidx))
                    if (item1.Batch != null && !string.IsNullOrEmpty(item1.Batch.BatchNo)) tempData.InvDataMore.BatchList.Add(item1.Batch);
            }
            tempData.NameSearch = SelectPurchaseReturnItem.Name;
            tempData.InvDataMore.RetInvNo = SelectPurchaseReturnItem.purchaseDetails.InvNo;
            tempData.InvDataMore.RetBillNo = SelectPurchaseReturnItem.purchaseDetails.BillNo;
            tempData.InvDataMore.RetBillDate = SelectPurchaseReturnItem.purchaseDetails.Date;
            tempData.PurchaseTax = SelectPurchaseReturnItem.purchaseDetails.Tax;
            // The unit price is the bill line's buying price. In inclusive mode it is converted
            // with TaxCalc at the bill's tax rate.
            tempData.PurchaseAmtUnit = tempData.PurchaseTaxIncl ? ZendeRixHelper.TaxCalc(SelectPurchaseReturnItem.purchaseDetails.ItemBuyingPrice, tempData.PurchaseTax, true) : SelectPurchaseReturnItem.purchaseDetails.ItemBuyingPrice;
            // The bill line's quantity, free quantity and discount become the defaults. Example: a
            // bill line of 10 with 2 free starts the return at 10 and 2, and the user can lower
            // them.
            tempData.PurchaseQty = SelectPurchaseReturnItem.purchaseDetails.Qty;
            tempData.FreeQty = SelectPurchaseReturnItem.purchaseDetails.free;
            tempData.DiscountPercent = SelectPurchaseReturnItem.purchaseDetails.Discount;
            // Keeps the single variant row, if any, at the quantity just taken from the bill.
            SyncPurchaseReturnVariantQtyFromTempData();
        }

        /// <summary>
        /// Copy variant identity from the selected return line into the entry line.
        /// </summary>
        private void ApplyPurchaseReturnVariantToTempData(ItemsSearchLibrary lib)
        {
            if (lib == null) return;

            // Setting ItemsSearch has already started the item's load; a second load would
            // overwrite the quantity typed after the first one ends.
            tempData.AssignTempSelectedItemSilent(ItemsSearch?.ShallowCopy(true));
            tempData.IsItemSelected = true;
            tempData.UIDSearch = lib.UID;

            var variant = lib.Variant?.ShallowCopy();
            // The variant code falls back from the row's Variant code to its barcode and then to
            // the text after the last colon in SubName. Example: SubName "Red : R01" gives R01. A
            // colon at the very end is ignored.
            var vCode = variant?.VCode ?? lib.Barcode ?? "";
            if (string.IsNullOrWhiteSpace(vCode) && !string.IsNullOrWhiteSpace(lib.SubName))
            {
                var vi = lib.SubName.LastIndexOf(':');
                if (vi >= 0 && vi < lib.SubName.Length - 1)
                    vCode = lib.SubName.Substring(vi + 1).Trim();
            }

            // The catalogue variant matches by code, ignoring case, or by a positive variant index
            // taken from the row.
            var itemFromCache = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == lib.UID);
            var catalogVariant = itemFromCache?.moredetails?.VariantList?
                .FirstOrDefault(x =>
                    string.Equals(x.VCode, vCode, StringComparison.OrdinalIgnoreCase)
                    || (variant != null && variant.VIdx > 0 && x.VIdx == variant.VIdx));

            if (catalogVariant != null)
            {
                // Missing identity fields are filled from the catalogue, while the single-code and
                // multi-code flags are always taken from it.
                if (variant == null) variant = catalogVariant.ShallowCopy();
                if (variant.VIdx == 0) variant.VIdx = catalogVariant.VIdx;
                if (string.IsNullOrEmpty(variant.VCode)) variant.VCode = catalogVariant.VCode;
                if (string.IsNullOrEmpty(variant.VName)) variant.VName = catalogVariant.VName;
                if (string.IsNullOrEmpty(variant.VType)) variant.VType = catalogVariant.VType;
                variant.SingleCode = catalogVariant.SingleCode;
                variant.MultiCode = catalogVariant.MultiCode;
            }

            // Without any variant information the entry keeps the plain item values written while
            // ItemsSearch was set.
            if (variant == null && string.IsNullOrWhiteSpace(vCode)) return;

            tempData.InvDataMore.VName = variant?.VName ?? "";
            tempData.InvDataMore.VCode = variant?.VCode ?? vCode;
            tempData.InvDataMore.VType = variant?.VType ?? "";
            tempData.InvDataMore.VIdx = variant?.VIdx ?? 0;
            // With no variant object at all, the entry defaults to single-code and not multi-code.
            tempData.InvDataMore.SingleCode = variant?.SingleCode ?? true;
            tempData.InvDataMore.MultiCode = variant?.MultiCode ?? false;
            tempData.InvDataMore.HasVariant = tempData.InvDataMore.VIdx > 0 || !string.IsNullOrEmpty(tempData.InvDataMore.VCode);

            // The merged variant is written back onto ItemsSearch, so later reads of the item see
            // the same variant as the entry.
            if (ItemsSearch != null && variant != null)
                ItemsSearch.moredetails.Variant = variant.ShallowCopy();

            // Old variant rows are dropped, and the sync then rebuilds exactly one row from the
            // entry's identity and quantity.
            _variantsPicked = false;
            tempData.itemVariant.Variants.Clear();
            SyncPurchaseReturnVariantQtyFromTempData();
            OnPropertyChanged(nameof(ShowAddVariants));
        }

        /// <summary>
        /// Keeps the entry's variant rows in step with its variant fields. With no rows and a
        /// variant identity it adds one row; with rows present it overwrites every row with the
        /// entry's identity and quantity. The quantity is the entry quantity, or 1 when that is
        /// zero or negative.
        /// </summary>
        private void SyncPurchaseReturnVariantQtyFromTempData()
        {
            if (!tempData.itemVariant.Variants.Any())
            {
                if (tempData.InvDataMore.VIdx > 0 || !string.IsNullOrEmpty(tempData.InvDataMore.VCode))
                {
                    tempData.itemVariant.Variants.Add(new InvetoryModel.PurchaseVariants
                    {
                        Code = tempData.InvDataMore.VCode,
                        idx = tempData.InvDataMore.VIdx,
                        Name = tempData.InvDataMore.VName,
                        Type = tempData.InvDataMore.VType,
                        SingleCode = tempData.InvDataMore.SingleCode,
                        MultiCode = tempData.InvDataMore.MultiCode,
                        Qty = tempData.PurchaseQty > 0 ? tempData.PurchaseQty : 1,
                    });
                }
                return;
            }

            foreach (var v in tempData.itemVariant.Variants)
            {
                v.Code = tempData.InvDataMore.VCode;
                v.idx = tempData.InvDataMore.VIdx;
                v.Name = tempData.InvDataMore.VName;
                v.Type = tempData.InvDataMore.VType;
                v.SingleCode = tempData.InvDataMore.SingleCode;
                v.MultiCode = tempData.InvDataMore.MultiCode;
                v.Qty = tempData.PurchaseQty > 0 ? tempData.PurchaseQty : 1;
            }
        }
        /// <summary>
        /// The Add Variants button shows for a selected or edited item that has a uidx and a
        /// variant on the entry, a catalogue variant flag or list, or any search row of that item
        /// with a positive variant index.
        /// </summary>
        [JsonIgnore]
        public bool ShowAddVariants
        {
            get
            {
                if (tempData == null || (!tempData.IsItemSelected && !tempData.IsPurchaseEdit))
                    return false;
                var uid = tempData.Item?.uidx ?? "";
                if (string.IsNullOrEmpty(uid))
                    return false;
                if (tempData.InvDataMore.HasVariant || tempData.InvDataMore.VIdx > 0)
                    return true;
                var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == uid);
                if (item?.moredetails?.Variant?.HasVariant == true
                    || item?.moredetails?.VariantList?.Any() == true)
                    return true;
                return ItemsModel._itemList.ItemSearchList.Any(x =>
                    x != null && x.UID == uid && x.Variant != null && x.Variant.VIdx > 0);
            }
        }
        /// <summary>
        /// Moves the property-change subscription to the current tempData when the instance
        /// differs, and re-derives _variantsPicked from whether that line already has several
        /// variant parts. The button state is refreshed in every case.
        /// </summary>
        private void HookTempDataForVariants()
        {
            var current = tempData;
            if (!ReferenceEquals(_variantHookedTemp, current))
            {
                if (_variantHookedTemp != null)
                    _variantHookedTemp.PropertyChanged -= OnTempDataChangedForVariants;
                _variantHookedTemp = current;
                if (_variantHookedTemp != null)
                    _variantHookedTemp.PropertyChanged += OnTempDataChangedForVariants;
                _variantsPicked = IsCombinedVariantLine(current);
            }
            OnPropertyChanged(nameof(ShowAddVariants));
        }

        private void OnTempDataChangedForVariants(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new selection recomputes the picked flag; code or item changes only refresh the
            // button visibility.
            if (e.PropertyName == nameof(Purchase.InventoryData.IsItemSelected))
            {
                _variantsPicked = tempData.IsItemSelected && IsCombinedVariantLine(tempData);
                OnPropertyChanged(nameof(ShowAddVariants));
            }
            else if (e.PropertyName == nameof(Purchase.InventoryData.UIDSearch)
                || e.PropertyName == nameof(Purchase.InventoryData.TempSelectedItem))
            {
                OnPropertyChanged(nameof(ShowAddVariants));
            }
        }
        [JsonIgnore]
        public ICommand OpenReturnVariantsCommand
        {
            get
            {
                return new Models.RelayCommand(async (object e) =>
                {
                    await OpenReturnVariants();
                }, null);
            }
        }

        /// <summary>
        /// Opens the variant window for the entry item. On first open it reloads the item's variant
        /// rows and pre-fills the variant already chosen, or seeds multi-code rows from the bill.
        /// If any row ends up with a quantity, the line is added straight away; otherwise the rows
        /// are reset to the single entry variant.
        /// </summary>
        public async Task OpenReturnVariants()
        {
            if (tempData == null || (!tempData.IsItemSelected && !tempData.IsPurchaseEdit)
                || string.IsNullOrEmpty(tempData.Item?.uidx))
                return;
            try
            {
                if (!_variantsPicked)
                {
                    var pickedIdx = tempData.InvDataMore.VIdx;
                    var pickedCode = (tempData.InvDataMore.VCode ?? "").Trim();
                    var typedQty = tempData.PurchaseQty > 0 ? tempData.PurchaseQty : 1;

                    // The base item counts as chosen when there is no variant index and the code
                    // is empty or equals the item's own code or uidx. In that case no row is
                    // pre-filled.
                    var itemPicked = pickedIdx == 0
                                     && (pickedCode.Length == 0
                                         || string.Equals(pickedCode, (tempData.Item.code ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(pickedCode, (tempData.Item.uidx ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                    tempData.itemVariant.Variants.Clear();
                    await PelbeVanInventoryHelper.LoadVariant(tempData);
                    // Guarantees a variant holder exists before it is checked for rows; when
                    // loading yields none, catalogue rows are added.
                    tempData.itemVariant ??= new InvetoryModel.ItemVariant();
                    if (!tempData.itemVariant.Variants.Any())
                        AddCatalogVariantRows();
                    // The target row is found by variant index when one is set, otherwise by code,
                    // ignoring case and surrounding spaces.
                    InvetoryModel.PurchaseVariants target = itemPicked ? null
                        : (pickedIdx > 0 ? tempData.itemVariant.Variants.FirstOrDefault(v => v.idx == pickedIdx)
                           : (pickedCode.Length > 0 ? tempData.itemVariant.Variants.FirstOrDefault(v => string.Equals((v.Code ?? "").Trim(), pickedCode, StringComparison.OrdinalIgnoreCase)) : null));
                    if (target != null)
                    {
                        // A multi-code row receives the picked code in its code list; any other
                        // row takes the typed quantity. Example: typed 3 on a single-code row
                        // gives Qty 3.
                        if (target.MultiCode && pickedCode.Length > 0)
                            target.AddCodeList(new InvetoryModel.PurchaseVariants.VariantCode { Code = pickedCode });
                        else
                            target.Qty = typedQty;
                    }
                    else
                    {
                        // Seed multi-code variants with the codes of the original bill line,
                        // falling back to the item's existing codes.
                        foreach (var v in tempData.itemVariant.Variants.Where(v => v.MultiCode).ToList())
                        {
                            // Codes recorded on the linked bill are preferred, and the item's
                            // existing codes are used only when the bill lists none.
                            var billCodes = BillVariantCodes(tempData.Item.uidx, v.idx, tempData.InvDataMore.RetInvNo);
                            if (billCodes.Count == 0)
                                billCodes = ExistingVariantCodes(tempData.Item.uidx, v.idx);
                            foreach (var code in billCodes)
                                v.AddCodeList(new InvetoryModel.PurchaseVariants.VariantCode { Code = code });
                        }
                    }
                }
                PelbeVanInventoryHelper2.GetService().OpenVariantWindow(this, tempData);
                // Picks count only if at least one row ends with a positive quantity after the
                // window call returns.
                _variantsPicked = tempData.itemVariant.Variants.Any(v => v.Qty > 0);
                if (_variantsPicked)
                {
                    // The entry quantity is recalculated from the rows before adding, so the count
                    // check in AddReturnLineWithVariants compares matching figures.
                    tempData.CalcVariantQty();
                    await AddPurchaseReturn();
                    return;
                }
                // With nothing picked, the rows are rebuilt as the single variant from the entry
                // fields.
                tempData.itemVariant.Variants.Clear();
                SyncPurchaseReturnVariantQtyFromTempData();
            }
            catch (Exception ex)
            {
                // Any failure is only reported through a debug message; the entry is left as it
                // stood at that point.
                MessageBox2.GetService().Debug(ex.Message, nameof(OpenReturnVariants));
            }
        }

        /// <summary>
        /// Variant codes listed for the given item and variant index on the given bill.
        /// </summary>
        private List<string> BillVariantCodes(string uid, int vIdx, string invNo)
        {
            var codes = new List<string>();
            // A positive variant index and a bill number are required; otherwise the list is
            // empty.
            if (string.IsNullOrEmpty(uid) || vIdx <= 0 || string.IsNullOrWhiteSpace(invNo))
                return codes;
            // Scans the bill-linked search cache, so the result reflects the bills loaded by the
            // last ReloadPreviousItemsSearch. Duplicate codes are dropped ignoring case.
            foreach (var it in _filterListNameSearch)
            {
                if (it == null || it.UID != uid || it.Variant == null || it.Variant.VIdx != vIdx) continue;
                if (it.purchaseDetails?.InvNo != invNo) continue;
                var code = (it.Variant.VCode ?? "").Trim();
                if (code.Length > 0 && !codes.Any(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase)))
                    codes.Add(code);
            }
            return codes;
        }

        /// <summary>
        /// Variant codes of the item and variant index: the in-stock rows if any, else all
        /// rows, else the catalogue's multi-code variants when no row exists.
        /// </summary>
        private static List<string> ExistingVariantCodes(string uid, int vIdx)
        {
            var codes = new List<string>();
            if (string.IsNullOrEmpty(uid) || vIdx <= 0) return codes;
            var rows = ItemsModel._itemList.ItemSearchList.Where(x => x != null && x.UID == uid
                    && x.Variant != null && x.Variant.VIdx == vIdx
                    && !string.IsNullOrWhiteSpace(x.Variant.VCode)).ToList();
            var inStock = rows.Where(x => x.Stock > 0).ToList();
            // Example: three rows with codes A, B and C where only B has stock give just B; if
            // none has stock, all three are returned.
            var source = (inStock.Count > 0 ? inStock : rows).Select(x => x.Variant.VCode.Trim());
            // With no search rows at all, the catalogue's multi-code variants of that index supply
            // the codes instead.
            if (!rows.Any())
            {
                var cat = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == uid)
                    ?.moredetails?.VariantList?
                    .Where(v => v.VIdx == vIdx && v.MultiCode && !string.IsNullOrWhiteSpace(v.VCode))
                    .Select(v => v.VCode.Trim());
                source = cat ?? Enumerable.Empty<string>();
            }
            foreach (var code in source)
                if (!codes.Any(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase)))
                    codes.Add(code);
            return codes;
        }

        /// <summary>
        /// Adds one row per catalogue variant with a positive index that is not already present.
        /// Multi-code rows start with an empty code because their codes go into the code list.
        /// </summary>
        private void AddCatalogVariantRows()
        {
            var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == tempData.Item.uidx);
            if (item?.moredetails?.VariantList == null) return;
            foreach (var mv in item.moredetails.VariantList.Where(v => v.VIdx > 0))
            {
                if (tempData.itemVariant.Variants.Any(v => v.idx == mv.VIdx)) continue;
                tempData.itemVariant.Variants.Add(new InvetoryModel.PurchaseVariants
                {
                    idx = mv.VIdx,
                    Code = mv.MultiCode ? "" : (mv.VCode ?? ""),
                    Name = mv.VName ?? "",
                    Type = mv.VType ?? "",
                    SingleCode = mv.SingleCode,
                    MultiCode = mv.MultiCode,
                    Price = mv.VPrice
                });
            }
        }

        /// <summary>
        /// Splits a line into the parts it will be saved as. Each code of a multi-code row with
        /// codes becomes a part with quantity 1, and any other row with positive quantity is one
        /// part. Example: row A with codes X and Y plus row B with quantity 3 give three parts.
        /// </summary>
        private static List<(InvetoryModel.PurchaseVariants v, string code, double qty)> ReturnVariantParts(VM.Purchase.InventoryData line)
        {
            var parts = new List<(InvetoryModel.PurchaseVariants, string, double)>();
            if (line?.itemVariant?.Variants == null) return parts;
            foreach (var v in line.itemVariant.Variants.Where(x => x.Qty > 0))
            {
                if (v.MultiCode && v.CodeList.Any())
                {
                    parts.AddRange(v.CodeList.Select(c => (v, (c.Code ?? "").Trim(), 1d)));
                    continue;
                }
                parts.Add((v, (v.Code ?? "").Trim(), v.Qty));
            }
            return parts;
        }

        /// <summary>
        /// A line counts as combined once it yields more than one part, which is what triggers
        /// splitting at save.
        /// </summary>
        private static bool IsCombinedVariantLine(VM.Purchase.InventoryData line)
            => ReturnVariantParts(line).Count > 1;

        /// <summary>
        /// Writes one part's identity into the line's extra details and marks it as a variant line.
        /// </summary>
        private static void ApplyVariantPart(VM.Purchase.InventoryData line, InvetoryModel.PurchaseVariants v, string code)
        {
            line.InvDataMore.VIdx = v.idx;
            line.InvDataMore.VCode = code;
            line.InvDataMore.VName = v.Name ?? "";
            line.InvDataMore.VType = v.Type ?? "";
            line.InvDataMore.SingleCode = v.SingleCode;
            line.InvDataMore.MultiCode = v.MultiCode;
            line.InvDataMore.HasVariant = true;
        }

        /// <summary>
        /// Adds the entry line with its picked variants, after checking that the
        /// entered quantity matches the variant counts.
        /// </summary>
        private async Task<bool> AddReturnLineWithVariants()
        {
            // A single chosen row that is not a multi-code row with codes simply takes the entry
            // quantity. Otherwise the row quantities must add up to the entry quantity within
            // 0.0001. Example: entry 5 with rows 2 and 2 is refused.
            var chosen = tempData.itemVariant.Variants.Where(v => v.Qty > 0).ToList();
            if (chosen.Count == 1 && (!chosen[0].MultiCode || !chosen[0].CodeList.Any()))
                chosen[0].Qty = tempData.PurchaseQty;
            else if (Math.Abs(chosen.Sum(v => v.Qty) - tempData.PurchaseQty) > 0.0001)
            {
                MessageBox2.GetService().Alert($"Quantity ({tempData.PurchaseQty}) does not match the variant counts ({chosen.Sum(v => v.Qty)}).\nOpen Add Variants to change the counts.", "Variants", MessageType.Notification);
                return false;
            }

            // A line already in Data with the same UniqueID, as happens when editing, is replaced
            // rather than duplicated. Rows left at zero are removed.
            var line = tempData;
            var replace = Data.FirstOrDefault(x => x.UniqueID == line.UniqueID);
            if (replace != null) Data.Remove(replace);
            foreach (var v in line.itemVariant.Variants.Where(v => v.Qty <= 0).ToList())
                line.itemVariant.Variants.Remove(v);

            // The line carries the first part's identity; the remaining parts stay in its variant
            // rows and are split apart only at save time.
            var parts = ReturnVariantParts(line);
            ApplyVariantPart(line, parts[0].v, parts[0].code);
            // The line is added as a new line, not saved as an edit.
            line.IsPurchaseEdit = false;
            await AddData(line);

            _variantsPicked = false;
            tempData.Dispose();
            return true;
        }

        /// <summary>
        /// Collapse return lines that share a VariantGroup + Item back into a single
        /// return line: sum Qty / FreeQty, and per variant idx keep one variant entry
        /// (scanned codes go into one code list; qty variants keep their total per code).
        /// </summary>
        public void CombineVariantGroupLines()
        {
            // Lines that came from one split share a VariantGroup. Grouping by group plus item
            // uidx, and keeping only groups with more than one line, finds the lines to merge
            // back.
            var groups = Data
                .Where(x => !string.IsNullOrEmpty(x.InvDataMore?.VariantGroup))
                .GroupBy(x => x.InvDataMore.VariantGroup + "|" + x.Item?.uidx)
                .Select(g => g.ToList()).Where(g => g.Count > 1).ToList();
            if (groups.Count == 0) return;

            foreach (var group in groups)
            {
                var keep = group[0];
                var newVariants = new List<InvetoryModel.PurchaseVariants>();
                foreach (var part in group.GroupBy(m => m.InvDataMore.VIdx))
                {
                    var members = part.ToList();
                    var proto = members[0];
                    var catalog = PelbeVanItemHelper.FindCatalogVariant(proto.Item?.uidx, proto.InvDataMore.VIdx, proto.InvDataMore.VCode);
                    // A variant index collapses into one multi-code row when all its lines have a
                    // code and the catalogue marks it multi-code, or when the lines themselves are
                    // multi-code and no catalogue variant is found.
                    var allScanned = members.All(m => !string.IsNullOrWhiteSpace(m.InvDataMore.VCode));
                    var collapse = allScanned && (catalog?.MultiCode == true
                        || (proto.InvDataMore.MultiCode && catalog == null));
                    // Lines that are all quantity 1 with distinct codes also collapse, unless the
                    // catalogue marks the variant single-code. Example: three lines with codes A,
                    // B and C, each quantity 1, become one row listing A, B and C.
                    if (!collapse && allScanned && catalog?.SingleCode != true && members.Count > 1
                        && members.All(m => Math.Abs(m.PurchaseQty - 1) < 0.0001)
                        && members.Select(m => m.InvDataMore.VCode.Trim().ToLowerInvariant()).Distinct().Count() == members.Count)
                        collapse = true;
                    if (collapse)
                    {
                        var v = new InvetoryModel.PurchaseVariants
                        {
                            idx = proto.InvDataMore.VIdx,
                            Name = proto.InvDataMore.VName ?? "",
                            Type = proto.InvDataMore.VType ?? "",
                            SingleCode = false,
                            MultiCode = true
                        };
                        foreach (var code in members.Select(m => m.InvDataMore.VCode.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
                            v.AddCodeList(new InvetoryModel.PurchaseVariants.VariantCode { Code = code });
                        newVariants.Add(v);
                    }
                    else
                    {
                        // Otherwise each distinct code, ignoring case, becomes one row with the
                        // summed quantity. Example: codes x and X with quantities 2 and 3 give one
                        // row of 5.
                        foreach (var cm in members.GroupBy(m => (m.InvDataMore.VCode ?? "").Trim(), StringComparer.OrdinalIgnoreCase))
                        {
                            newVariants.Add(new InvetoryModel.PurchaseVariants
                            {
                                idx = proto.InvDataMore.VIdx,
                                Code = cm.Key,
                                Name = proto.InvDataMore.VName ?? "",
                                Type = proto.InvDataMore.VType ?? "",
                                SingleCode = true,
                                MultiCode = false,
                                Qty = cm.Sum(m => m.PurchaseQty)
                            });
                        }
                    }
                }
                keep.itemVariant ??= new InvetoryModel.ItemVariant();
                keep.itemVariant.Variants.Clear();
                foreach (var v in newVariants) keep.itemVariant.Variants.Add(v);

                var totalQty = group.Sum(m => m.PurchaseQty);
                var totalFree = group.Sum(m => m.FreeQty);
                // The two flags are switched on only around the quantity assignments and then
                // restored to their earlier values.
                var allow = keep.AllowCalcs;
                var allowP = keep.AllowPredictPurchaseAmount;
                keep.AllowPredictPurchaseAmount = true;
                keep.AllowCalcs = true;
                keep.PurchaseQty = totalQty;
                keep.FreeQty = totalFree;
                keep.AllowPredictPurchaseAmount = allowP;
                keep.AllowCalcs = allow;
                // The other group members are removed. Assigning the kept line back to its own
                // index raises a replace notification for it in the collection.
                foreach (var extra in group.Skip(1)) Data.Remove(extra);
                var index = Data.IndexOf(keep);
                if (index >= 0) Data[index] = keep;
            }
            OnDataChanged();
        }

        /// <summary>
        /// Before saving, replaces every combined line in Data with one line per part. It returns
        /// the original list so a failed save can put it back, or null when nothing needed
        /// splitting.
        /// </summary>
        private List<VM.Purchase.InventoryData> ExpandCombinedVariantLines()
        {
            if (!Data.Any(IsCombinedVariantLine))
                return null;

            var original = Data.ToList();
            var expanded = new List<VM.Purchase.InventoryData>();

            foreach (var line in original)
            {
                var parts = ReturnVariantParts(line);
                if (parts.Count <= 1)
                {
                    expanded.Add(line);
                    continue;
                }

                // All parts of one source line share a new group id, which is how
                // CombineVariantGroupLines finds them again.
                var groupId = Guid.NewGuid().ToString("N");
                for (var i = 0; i < parts.Count; i++)
                {
                    var (v, code, qty) = parts[i];
                    var part = line.ShallowCopy();
                    // Only the first part keeps the line's UniqueID and free quantity; the others
                    // get new ids and zero free. Example: a line with 2 free split into three
                    // parts gives 2, 0 and 0.
                    if (i > 0)
                    {
                        part.UniqueID = Guid.NewGuid().ToString("N");
                        part.FreeQty = 0;
                    }
                    ApplyVariantPart(part, v, code);
                    part.InvDataMore.VariantGroup = groupId;
                    part.itemVariant.Variants.Clear();
                    part.itemVariant.Variants.Add(new InvetoryModel.PurchaseVariants
                    {
                        Code = code,
                        idx = v.idx,
                        Name = v.Name ?? "",
                        Type = v.Type ?? "",
                        SingleCode = v.SingleCode,
                        MultiCode = v.MultiCode,
                        Qty = qty
                    });
                    // The flags are switched on only for the quantity assignment and are then left
                    // off on the part.
                    part.AllowPredictPurchaseAmount = true;
                    part.AllowCalcs = true;
                    part.PurchaseQty = qty;
                    part.AllowPredictPurchaseAmount = false;
                    part.AllowCalcs = false;
                    expanded.Add(part);
                }
            }

            // Data is refilled with the split lines, while the returned list still holds the
            // unsplit ones.
            Data.Clear();
            foreach (var part in expanded)
                Data.Add(part);
            OnDataChanged();
            return original;
        }

        private void RestoreLines(List<VM.Purchase.InventoryData> original)
        {
            // A null list means nothing was split, so Data is left untouched.
            if (original == null) return;
            Data.Clear();
            foreach (var line in original)
                Data.Add(line);
            OnDataChanged();
        }

        public override async Task OnSupplierChanged()
        {
            // The bill list for the new supplier loads after the base handling. LoadPurchaseList
            // skips the query if this supplier's bills are already loaded.
            await base.OnSupplierChanged();
            await LoadPurchaseList();
            OnPropertyChanged(nameof(ShowItemSearch));
        }
        public override void OnSupplierCleared()
        {//if supplier clears
            base.OnSupplierCleared();
            // Clearing the marker ensures the next supplier's bills are queried even if the same
            // supplier is chosen again.
            PurchaseLislLoaded = "";
            PurchaseList.Clear();
            OnPropertyChanged(nameof(ShowItemSearch));
        }
        public async Task OnNameBillChanged()
        {
            // Clears the loaded marker so LoadPurchaseList queries again with the current bill
            // search text.
            PurchaseLislLoaded = "";
            PurchaseList.Clear();
            await LoadPurchaseList();
        }

        [JsonIgnore]
        public Shipment Shipmentx
        {
            // The shipment lives on the invMore header; changing it recomputes totals.
            get => invMore.ShipmentX;
            set
            {
                if (invMore.ShipmentX == value) return;
                invMore.ShipmentX = value;
                OnPropertyChanged(nameof(Shipmentx));
                invMore.OnTotalChanged();
            }
        }
        public ICommand ShpmntChargeChangeBtn
        {
            get
            {
                return new Models.RelayCommand((object e) =>
                {
                    invMore.OnTotalChanged();
                }, null);
            }
        }
        /// <summary>
        /// The order is created empty on first read, so callers never see null.
        /// </summary>
        public OrderT Orderx { get => _Orderx ?? (_Orderx = new OrderT()); set { if (_Orderx == value) return; _Orderx = value; OnPropertyChanged(nameof(Orderx)); } }
        /// <summary>
        /// Newtonsoft calls ShouldSerializeOrderx by naming convention. The order is written only
        /// when it serializes to something other than an empty JSON object.
        /// </summary>
        public bool ShouldSerializeOrderx() => JsonConvert.SerializeObject(Orderx, ZendeRixHelper.JsonSettings) != "{}";
        /// <summary>
        /// Lists the supplier's purchase bills: one row per InvId, excluding disabled entries and
        /// limited to the current branch scope. The search text, when present, filters by InvNo or
        /// BillNo.
        /// </summary>
        public async Task LoadPurchaseList()
        {
            if (SupplierX == null) return;
            // Skips the query when this supplier's bills are already listed; paths that need a
            // fresh list clear PurchaseLislLoaded first.
            if (PurchaseLislLoaded == SupplierX.SupplierId) return;//already loaded
            var billSearch = "";
            // The search text is escaped and matched as a substring of either InvNo or BillNo.
            if (!string.IsNullOrEmpty(SearchBill))
                billSearch = $@" AND (InvNo LIKE '%{PelbeVanDb.MEs(SearchBill)}%' OR BillNo LIKE '%{PelbeVanDb.MEs(SearchBill)}%') ";
            var query = $@"SELECT `Date`, `InvNo`, `BillNo` FROM inventory WHERE `SupplierId` = '{PelbeVanDb.MEs(SupplierX.SupplierId)}' 
AND `Mode` = 'Purchase' {billSearch} AND `Ref` != 'Disable'{PelbeVanBranchScope.And("`outlet_id`")} GROUP BY `InvId` ORDER BY `InvId`,`Date` DESC ;";
            // The marker is set before the rows stream in, so a second call during loading returns
            // early instead of loading twice.
            PurchaseLislLoaded = SupplierX.SupplierId;
            PurchaseList.Clear();
            await foreach (var (dateStr, invNo, billNo) in PelbeVanDb.MySQLStreamAsync(query,
                r => ((r["Date"] is DBNull) ? "" : r["Date"].ToString(),
                      (r["InvNo"] is DBNull) ? "" : r["InvNo"].ToString(),
                      (r["BillNo"] is DBNull) ? "" : r["BillNo"].ToString())))
            {
                // An empty or unparsable date leaves the bill with the DateTime default value.
                DateTime.TryParse(dateStr.Length > 0 ? dateStr : "0001-01-01", out var dt);
                var inv = invNo;
                var item = new PurchaseDataModel
                {
                    InvNo = inv,
                    BillNo = billNo,
                    Date = dt,
                    IsSelected = invMore.Orderx.ReturnPurchases != null && invMore.Orderx.ReturnPurchases.Contains(inv)
                };
                item.OnSelectionChanged = OnPurchaseSelectionChanged;
                PurchaseList.Add(item);
            }
        }

        private void OnPurchaseSelectionChanged()
        {
            // Changing the bill selection invalidates the search cache. When not in all-items mode
            // and a name is typed, the search runs again against the new bills.
            prevInventoryList = null; // force rebuild on next SearchName
            _filterListNameSearch.Clear();
            if (ShowAllItems) return;
            if (!string.IsNullOrEmpty(tempData?.NameSearch)) SearchName();
        }
        public bool ShowShipmentDetails
        {
            get => _showShipmentDetails;
            set { if (_showShipmentDetails == value) return; _showShipmentDetails = value; OnPropertyChanged(nameof(ShowShipmentDetails)); }
        }
        /// <summary>
        /// Every change to the bill search text reloads the bill list.
        /// </summary>
        public string SearchBill { get => _SearchBill; set { if (_SearchBill == value) return; _SearchBill = value; OnPropertyChanged(nameof(SearchBill)); OnNameBillChanged(); } }

        public bool ShowAllItems
        {
            get => _allItem;
            set
            {
                if (_allItem == value) return;
                _allItem = value;
                OnShowAllItemsChanged();
            }
        }
        public string NameSearchAllItem { get => _NameSearchAllItem; set { if (_NameSearchAllItem == value) return; _NameSearchAllItem = value; OnPropertyChanged(nameof(NameSearchAllItem)); } }

        /// <summary>
        /// The item search shows in all-items mode, or once a supplier is chosen.
        /// </summary>
        public bool ShowItemSearch => ShowAllItems || SupplierX != null;

        public bool CanSelectPurchse => !ShowAllItems;
        public IEnumerable<ItemsSearchLibrary> ListNameSearch { get; set; }
        private void OnShowAllItemsChanged()
        {
            OnPropertyChanged(nameof(ShowAllItems));
            OnPropertyChanged(nameof(CanSelectPurchse));
            OnPropertyChanged(nameof(ShowItemSearch));
            // All is used here to visit every bill; the lambda returns true, so no bill is skipped
            // and every one is unticked.
            PurchaseList.All(x => { x.IsSelected = false; return true; });
        }

        /// <summary>
        /// Builds a copy whose entry line, header, supplier, bill list, lines and stock list are
        /// separate objects or collections. The bill list holds the same PurchaseDataModel items.
        /// Search hooks are then attached to the copy's own entry line.
        /// </summary>
        public PurchaseReturnVM DeepCopy()
        {
            var copy = (PurchaseReturnVM)MemberwiseClone();
            copy.tempData = tempData.ShallowCopy();
            copy.PurchaseList = new ObservableCollection<PurchaseDataModel>(PurchaseList);
            if (SupplierX != null)
                copy.SupplierX = SupplierX.ShallowCopy();
            copy.invMore = invMore.ShallowCopy();
            copy.Data = new ObservableCollection<VM.Purchase.InventoryData>();
            foreach (var line in Data)
                copy.Data.Add(line.ShallowCopy());
            copy.PreviousStockAvailable = new List<StockAvailableModel>();
            foreach (var stock in PreviousStockAvailable)
                copy.PreviousStockAvailable.Add(stock.ShallowCopy());
            copy.EnsureTempDataSearchHook();
            return copy;
        }

        /// <summary>
        /// Toggles the selection: if every bill is ticked, all are unticked; otherwise all are
        /// ticked. Example: 2 of 3 ticked leads to all 3 ticked.
        /// </summary>
        public void SelectAllPurchases()
        {
            if (!PurchaseList.Any()) return;
            if (PurchaseList.Count(x => x.IsSelected) == PurchaseList.Count)
            {
                PurchaseList.All(x => { x.IsSelected = false; return true; });
                return;
            }
            PurchaseList.All(x => { x.IsSelected = true; return true; });
        }

        /// <summary>
        /// The SQL IN list the search cache was last built for; null forces a rebuild.
        /// </summary>
        private string prevInventoryList = null;

        /// <summary>
        /// Rebuilds the bill-linked search cache. It reads every purchase line of the chosen bills
        /// and their variant documents, expands each line into its variant entries, and matches
        /// each entry to a search row or builds one from the item master. It returns early when the
        /// chosen bills are the same as last time.
        /// </summary>
        private async Task ReloadPreviousItemsSearch()
        {
            var purchases = PurchaseList.Where(x => x.IsSelected).ToList();
            // With no bill ticked, every listed bill is searched.
            if (purchases.Count == 0)
                purchases = PurchaseList.ToList();

            if (purchases.Count == 0)
            {
                _filterListNameSearch.Clear();
                return;
            }

            string invIdList = string.Join(",", purchases.Select(x => "'" + PelbeVanDb.MEs(x.InvNo) + "'").ToArray());
            // The cache key is the joined list in PurchaseList order, so the same bills in the
            // same order reuse the cache.
            if (prevInventoryList == invIdList) return;

            // Fetch every line of the selected purchase bills.
            var routine = $@"SELECT i.`InvId`, i.moredetails->>'$.Batch.BatchNo' AS 'BatchNo', i.moredetails->>'$.Batch.BatchId' AS 'BatchId', i.moredetails->>'$.Batch.Exp' AS 'Exp', i.moredetails->>'$.Batch.Mfg' AS 'Mfg', i.uid, i.Itemname, i.`Qty`, i.`ItemBuyingPrice`, i.`free`, i.`Tax`, i.`Discount`, i.`InvNo`, i.`BillNo`, DATE_FORMAT(i.`Date`,'%Y-%m-%d') AS 'Date' FROM inventory i WHERE i.`InvNo` IN ({invIdList}) AND i.`Mode` = 'Purchase';";
            var purchaseLines = new List<BatchKey>();
            // Bill keys (InvNo and InvId) used to match variant documents to their bill line.
            var purchaseKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The row mapper also collects each bill's InvNo and numeric InvId as lookup keys
            // while the lines stream in.
            await foreach (var (key, _) in PelbeVanDb.MySQLStreamAsync(routine, r =>
            {
                var invNo    = (r["InvNo"] is DBNull)? "" : r["InvNo"].ToString() ?? "";
                var billInvId= ZendeRixHelper.ConvertToInt((r["InvId"] is DBNull)? "0" : r["InvId"].ToString());
                // Both forms are kept because a variant document's invId may hold either one;
                // PurchaseInvKeyMatches accepts both.
                if (!string.IsNullOrEmpty(invNo)) purchaseKeys.Add(invNo);
                if (billInvId > 0) purchaseKeys.Add(billInvId.ToString());
                return (new BatchKey
                {
                    UID    = (r["uid"] is DBNull)? "" : r["uid"].ToString() ?? "",
                    BatchNo= (r["BatchNo"] is DBNull)? "" : r["BatchNo"].ToString() ?? "",
                    Exp    = ZendeRixHelper.NormalizeDate((r["Exp"] is DBNull)? "" : r["Exp"].ToString()),
                    Mfg    = ZendeRixHelper.NormalizeDate((r["Mfg"] is DBNull)? "" : r["Mfg"].ToString()),
                    purchaseDetails = new PurchaseDetails
                    {
                        Qty            = ZendeRixHelper.ToDouble((r["Qty"] is DBNull)? "0" : r["Qty"].ToString()),
                        ItemBuyingPrice= ZendeRixHelper.ToDouble((r["ItemBuyingPrice"] is DBNull)? "0" : r["ItemBuyingPrice"].ToString()),
                        free           = ZendeRixHelper.ToDouble((r["free"] is DBNull)? "0" : r["free"].ToString()),
                        Tax            = ZendeRixHelper.ToDouble((r["Tax"] is DBNull)? "0" : r["Tax"].ToString()),
                        Discount       = ZendeRixHelper.ToDouble((r["Discount"] is DBNull)? "0" : r["Discount"].ToString()),
                        InvNo          = invNo,
                        BillNo         = (r["BillNo"] is DBNull)? "" : r["BillNo"].ToString() ?? "",
                        Date           = (r["Date"] is DBNull)? "" : r["Date"].ToString() ?? ""
                    },
                    PurchaseInvId = billInvId > 0 ? billInvId.ToString() : "",
                    BatchId       =(r["BatchId"] is DBNull)? "" : r["BatchId"].ToString() ?? ""
                }, billInvId);
            }))
            {
                purchaseLines.Add(key);
            }

            // Variant documents stored for the bill lines.
            var variantDocs = new List<(string uid, string invNo, string batchNo, string batchId, int id, InvetoryModel.ItemVariant details)>();
            if (purchaseKeys.Count > 0)
            {
                var vstkKeyList = string.Join(",", purchaseKeys.Select(k => "'" + PelbeVanDb.MEs(k) + "'"));
                // Only inventory-mode variant documents whose invId is one of the bill keys are
                // read, newest first.
                var vstkQuery = $"SELECT `id`, `refno`, COALESCE(`moredetails`->>'$.invId','') AS 'InvKey', COALESCE(`moredetails`->>'$.BatchNo','') AS 'BatchNo', COALESCE(`moredetails`->>'$.SliceId','') AS 'SliceId', `moredetails` FROM `itemvariant` WHERE `mode` = 'inventory' AND COALESCE(`moredetails`->>'$.invId','') IN ({vstkKeyList}) ORDER BY `id` DESC;";
                // The SliceId column fills the batchId slot, which
                // ResolveVariantDocForPurchaseLine compares with the line's BatchId.
                await foreach (var (uid, invKey, batchNo, sliceId, vstkId, jsonObj) in PelbeVanDb.MySQLStreamAsync(vstkQuery, r =>
                    ((r["refno"] is DBNull) ? "" : r["refno"].ToString() ?? "",
                     (r["InvKey"] is DBNull) ? "" : r["InvKey"].ToString() ?? "",
                     (r["BatchNo"] is DBNull) ? "" : r["BatchNo"].ToString() ?? "",
                     (r["SliceId"] is DBNull) ? "" : r["SliceId"].ToString() ?? "",
                     ZendeRixHelper.ConvertToInt((r["id"] is DBNull) ? "0" : r["id"].ToString()),
                     (r["moredetails"] is DBNull) ? "" : r["moredetails"].ToString() ?? "")))
                {
                    // Documents that are not valid JSON are skipped.
                    if (ZendeRixHelper.IsValidJson(jsonObj))
                    {
                        var details = JsonConvert.DeserializeObject<InvetoryModel.ItemVariant>(jsonObj) ?? new InvetoryModel.ItemVariant();
                        variantDocs.Add((uid, invKey, batchNo, sliceId, vstkId, details));
                    }
                }
            }

            var expansions = new List<BatchKey>();
            foreach (var line in purchaseLines)
            {
                // Each bill line is merged with its variant documents and expanded into one key
                // per variant code or quantity.
                var iv = ResolveVariantDocForPurchaseLine(line, variantDocs);
                foreach (var ex in ExpandPurchaseLineVariants(line, iv))
                    expansions.Add(ex);
            }
            // When no entries result, the cache is emptied but still recorded as built for these
            // bills.
            if (expansions.Count == 0)
            {
                _filterListNameSearch.Clear();
                prevInventoryList = invIdList;
                return;
            }

            // The set removes duplicate keys as BatchKey equality defines them.
            var purchaseItems = new HashSet<BatchKey>(expansions);
            _filterListNameSearch.Clear();
            var insertedVariantKeys = new HashSet<string>();
            foreach (var item in purchaseItems)
            {
                if (item.VIdx > 0 || !string.IsNullOrEmpty(item.VCode))
                {
                    // Variant line: add the base item entry bound to its bill line, then the variant entry.
                    var originLine = purchaseLines.FirstOrDefault(l => l.UID == item.UID && l.purchaseDetails?.InvNo == item.purchaseDetails?.InvNo);
                    AddPurchaseSearchEntryFromItemMaster(new BatchKey { UID = item.UID, BatchNo = item.BatchNo, Exp = item.Exp, Mfg = item.Mfg, purchaseDetails = originLine?.purchaseDetails ?? item.purchaseDetails });
                    AddPurchaseSearchEntryFromItemMaster(item);
                    continue;
                }

                // Prefer the search row whose batch details match the bill line.
                if (!string.IsNullOrEmpty(item.BatchNo) || item.Exp != null || item.Mfg != null)
                {
                    // The first choice is a single search row whose batch matches by number, or
                    // else by expiry or manufacture date, and whose variant index also matches.
                    var matchingBatchRow = ItemsModel._itemList.ItemSearchList.FirstOrDefault(x =>
                        x.UID == item.UID
                        && (x.IsBatch && !string.IsNullOrEmpty(item.BatchNo) && (x.Batch?.BatchNo == item.BatchNo)
                        || x.IsBatch && string.IsNullOrEmpty(item.BatchNo) && item.Exp != null && x.Batch?.Exp == item.Exp
                        || x.IsBatch && string.IsNullOrEmpty(item.BatchNo) && item.Mfg != null && x.Batch?.Mfg == item.Mfg)
                        && (x.IsVariant && x.Variant?.VIdx == item.VIdx
                        || !x.IsVariant && item.VIdx == 0));
                    if (matchingBatchRow != null)
                    {
                        AddPurchaseSearchEntry(matchingBatchRow, item.purchaseDetails);
                        continue;
                    }

                    // Failing that, every batch row of the item matching the batch is used,
                    // whatever its variant.
                    var matchingBatchRows = ItemsModel._itemList.ItemSearchList.Where(x =>
                        x.UID == item.UID
                        && x.IsBatch
                        && (!string.IsNullOrEmpty(item.BatchNo) && x.Batch?.BatchNo == item.BatchNo
                        || string.IsNullOrEmpty(item.BatchNo) && item.Exp != null && x.Batch?.Exp == item.Exp
                        || string.IsNullOrEmpty(item.BatchNo) && item.Mfg != null && x.Batch?.Mfg == item.Mfg)).ToList();
                    if (matchingBatchRows.Any())
                    {
                        foreach (var batchRow in matchingBatchRows)
                            AddPurchaseSearchEntry(batchRow, item.purchaseDetails);
                        continue;
                    }

                    // Without any matching row the entry is built from the item master.
                    AddPurchaseSearchEntryFromItemMaster(item);
                    continue;
                }

                // For lines without batch details, all batch rows of an item and variant are added
                // only once, for the first bill line that finds them. Lines that fall through to
                // the single item row or the master are not recorded in this set.
                var matchingVariantKey = $"{item.UID}_{item.VIdx}";
                if (!insertedVariantKeys.Contains(matchingVariantKey))
                {
                    var matchingVariantRows = ItemsModel._itemList.ItemSearchList.Where(x =>
                        x.UID == item.UID
                        && x.IsBatch
                        && (x.IsVariant && x.Variant?.VIdx == item.VIdx
                        || !x.IsVariant && item.VIdx == 0)).ToList();
                    if (matchingVariantRows.Any())
                    {
                        insertedVariantKeys.Add(matchingVariantKey);
                        foreach (var matchingVariantRow in matchingVariantRows)
                            AddPurchaseSearchEntry(matchingVariantRow, item.purchaseDetails);
                        continue;
                    }

                    var matchingItemRow = ItemsModel._itemList.ItemSearchList.FirstOrDefault(x =>
                        x.UID == item.UID
                        && !x.IsBatch
                        && (x.IsVariant && x.Variant?.VIdx == item.VIdx
                        || !x.IsVariant && item.VIdx == 0));
                    if (matchingItemRow != null)
                    {
                        AddPurchaseSearchEntry(matchingItemRow, item.purchaseDetails);
                        continue;
                    }

                    AddPurchaseSearchEntryFromItemMaster(item);
                }
            }
            // Stock held on open temporary documents is applied to the finished entries.
            PelbeVanItemHelper.ApplyTempStockToSearchEntries(_filterListNameSearch);
            prevInventoryList = invIdList;
        }
        /// <summary>
        /// Ties a search row to a bill line and adds it unless an entry with the same item, variant
        /// index, code, batch and bill is present. The details are written onto the passed row
        /// object itself.
        /// </summary>
        private void AddPurchaseSearchEntry(ItemsSearchLibrary itemSearch, PurchaseDetails purchaseDetails)
        {
            itemSearch.purchaseDetails = purchaseDetails;
            if (!_filterListNameSearch.Any(x =>
                x.UID == itemSearch.UID
                && x.Variant?.VIdx == itemSearch.Variant?.VIdx
                && string.Equals(x.Variant?.VCode, itemSearch.Variant?.VCode, StringComparison.OrdinalIgnoreCase)
                && x.Batch?.BatchNo == itemSearch.Batch?.BatchNo
                && x.purchaseDetails?.InvNo == purchaseDetails?.InvNo))
                _filterListNameSearch.Add(itemSearch);
        }

        private static bool PurchaseInvKeyMatches(string variantInvKey, BatchKey line)
        {
            // A blank key never matches. Otherwise the bill number matches ignoring case, or else
            // the numeric InvId. Example: key 57 matches a line whose PurchaseInvId is 57.
            if (string.IsNullOrEmpty(variantInvKey)) return false;
            if (string.Equals(variantInvKey, line.purchaseDetails?.InvNo, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(line.PurchaseInvId))
                return string.Equals(variantInvKey, line.PurchaseInvId, StringComparison.OrdinalIgnoreCase);
            return false;
        }

        private static bool BatchKeyMatches(string variantBatchNo, string purchaseBatchNo)
        {
            // A purchase line without a batch accepts any variant document.
            if (string.IsNullOrEmpty(purchaseBatchNo)) return true;
            return string.Equals(variantBatchNo ?? "", purchaseBatchNo, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Merge the variant documents that belong to this purchase line (item, bill key,
        /// batch), newest first, keeping each code or variant index only once. Multi-code
        /// variants are split into one single-code entry per code.
        /// </summary>
        private static InvetoryModel.ItemVariant ResolveVariantDocForPurchaseLine(
            BatchKey line,
            System.Collections.Generic.List<(string uid, string invNo, string batchNo, string batchId, int id, InvetoryModel.ItemVariant details)> variantDocs)
        {
            // A document applies to the line when the item, the bill key and the batch match, and
            // its batch id is either empty or equal to the line's.
            var matches = variantDocs.Where(v =>
                v.uid == line.UID &&
                PurchaseInvKeyMatches(v.invNo, line) &&
                BatchKeyMatches(v.batchNo, line.BatchNo) &&
                (string.IsNullOrEmpty(v.batchId) || string.Equals(v.batchId, line.BatchId, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(v => v.id)
                .ToList();

            if (matches.Count == 0) return null;

            var merged = new InvetoryModel.ItemVariant
            {
                invId = matches[0].details.invId,
                BatchNo = matches[0].details.BatchNo,
                Variants = new System.Collections.ObjectModel.ObservableCollection<InvetoryModel.PurchaseVariants>()
            };
            var seenVariantKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var match in matches)
            {
                if (match.details.Variants == null) continue;
                foreach (var variant in match.details.Variants)
                {
                    // Newest documents come first, so when codes repeat the newest one wins. Each
                    // code becomes its own single-code row with quantity 1.
                    if (variant.CodeList != null && variant.CodeList.Any(c => !string.IsNullOrWhiteSpace(c.Code)))
                    {
                        foreach (var c in variant.CodeList)
                        {
                            var code = c.Code?.Trim() ?? "";
                            if (string.IsNullOrEmpty(code) || !seenVariantKeys.Add(code)) continue;
                            var v = variant.ShallowCopy();
                            v.MultiCode = false;
                            v.SingleCode = true;
                            v.Code = code;
                            v.Qty = 1;
                            v.ClearCodeList();
                            merged.Variants.Add(v);
                        }
                        continue;
                    }

                    var singleCode = variant.Code?.Trim() ?? "";
                    // Rows without a code are deduplicated by variant index, for example idx:3.
                    // Rows with neither a code nor an index are never deduplicated. Rows with no
                    // quantity and no code are dropped.
                    var variantKey = !string.IsNullOrEmpty(singleCode) ? singleCode : variant.idx > 0 ? $"idx:{variant.idx}" : "";
                    if (!string.IsNullOrEmpty(variantKey) && !seenVariantKeys.Add(variantKey)) continue;
                    if (variant.Qty <= 0 && string.IsNullOrEmpty(singleCode)) continue;
                    merged.Variants.Add(variant.ShallowCopy());
                }
            }
            // When merging leaves nothing, the newest matching document is returned unchanged.
            return merged.Variants.Any() ? merged : matches[0].details;
        }

        private static System.Collections.Generic.IEnumerable<BatchKey> ExpandPurchaseLineVariants(BatchKey line, InvetoryModel.ItemVariant itemVariant)
        {
            // A document with no quantities, codes or code lists leaves the line as a single plain
            // entry.
            if (itemVariant?.Variants == null || !itemVariant.Variants.Any(v => v.Qty > 0 || !string.IsNullOrWhiteSpace(v.Code) || (v.MultiCode && v.CodeList != null && v.CodeList.Any(c => !string.IsNullOrWhiteSpace(c.Code)))))
            {
                yield return line;
                yield break;
            }

            foreach (var variant in itemVariant.Variants)
            {
                if (variant.CodeList != null && variant.CodeList.Any(c => !string.IsNullOrWhiteSpace(c.Code)))
                {
                    foreach (var code in variant.CodeList)
                    {
                        if (string.IsNullOrWhiteSpace(code.Code)) continue;
                        // Each non-blank code yields an entry of quantity 1.
                        yield return line.WithVariant(variant.idx, code.Code.Trim(), variant.Name, 1);
                    }
                    continue;
                }

                if (variant.Qty <= 0 && string.IsNullOrWhiteSpace(variant.Code)) continue;
                // A coded row without its own quantity takes the bill line's quantity. Example:
                // code R01 with quantity 0 on a bill line of 4 gives 4.
                var qty = variant.Qty > 0 ? variant.Qty : line.purchaseDetails.Qty;
                yield return line.WithVariant(variant.idx, variant.Code?.Trim() ?? "", variant.Name, qty);
            }
        }

        private void AddPurchaseSearchEntryFromItemMaster(BatchKey item)
        {
            var catalogEntry = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == item.UID);
            // Items missing from the catalogue produce no entry.
            if (catalogEntry == null) return;

            var isVariantLine = item.VIdx > 0 || !string.IsNullOrEmpty(item.VCode);
            var entry = new ItemsSearchLibrary
            {
                Item = catalogEntry.ShallowCopy(true),
                UID = catalogEntry.uidx,
                IsMain = !isVariantLine,
                IsVariant = isVariantLine,
                Name = catalogEntry.Name,
                Barcode = isVariantLine && !string.IsNullOrEmpty(item.VCode) ? item.VCode : catalogEntry.code,
                HSN = catalogEntry.NameAli,
                porc = catalogEntry.porc,
                purchaseDetails = item.purchaseDetails
            };
            if (isVariantLine)
            {
                // The SubName format "Name : Code" is the one ApplyPurchaseReturnVariantToTempData
                // parses, reading the code back after the last colon.
                entry.SubName = string.IsNullOrEmpty(item.VCode) ? item.VName : item.VName + " : " + item.VCode;
                // The catalogue variant must match the index, and also the code when one is given.
                var catalogVariant = catalogEntry.moredetails?.VariantList?.FirstOrDefault(v => v.VIdx == item.VIdx && (string.IsNullOrEmpty(item.VCode) || string.Equals(v.VCode, item.VCode, StringComparison.OrdinalIgnoreCase)));
                if (catalogVariant != null)
                {
                    entry.Variant = catalogVariant.ShallowCopy();
                    entry.Variant.BatchNo = item.BatchNo;
                }
                else
                {
                    entry.Variant = new ItemMoreVariant
                    {
                        VIdx = item.VIdx,
                        VName = item.VName,
                        VCode = item.VCode,
                        BatchNo = item.BatchNo
                    };
                }
                // Tag with the originating bill.
                entry.InvNo = item.purchaseDetails?.InvNo ?? "";
            }

            if (!string.IsNullOrEmpty(item.BatchNo))
            {
                entry.IsBatch = true;
                entry.Batch = new BatchDetails
                {
                    BatchNo = item.BatchNo,
                    Exp = item.Exp,
                    Mfg = item.Mfg
                };
                // The batch is shown as "Batch# : B7" on its own, or appended as "Red : R01 (B7)"
                // after a variant name.
                entry.SubName = string.IsNullOrEmpty(entry.SubName) ? "Batch# : " + item.BatchNo : entry.SubName + " (" + item.BatchNo + ")";
            }
            // Duplicates are checked on the same fields as AddPurchaseSearchEntry, so both paths
            // share one key.
            if (!_filterListNameSearch.Any(x =>
                x.UID == entry.UID
                && x.Batch?.BatchNo == entry.Batch?.BatchNo
                && x.Variant?.VIdx == entry.Variant?.VIdx
                && string.Equals(x.Variant?.VCode, entry.Variant?.VCode, StringComparison.OrdinalIgnoreCase)
                && x.purchaseDetails?.InvNo == entry.purchaseDetails?.InvNo))
                _filterListNameSearch.Add(entry);
        }

        /// <summary>
        /// Filters the bill-linked cache by the typed text and publishes the result to the entry's
        /// list and popup. Empty text resets the entry, and all-items mode leaves the list
        /// unchanged.
        /// </summary>
        public async Task SearchName()
        {
            if (string.IsNullOrEmpty(tempData.NameSearch))
            {
                tempData.Dispose();
                return;
            }

            if (ShowAllItems)
            {
                return;
            }

            // The text is passed through PelbeVanDb.MEs before matching, and the cache is
            // refreshed before filtering.
            string SearKeyValue = PelbeVanDb.MEs(tempData.NameSearch);
            await ReloadPreviousItemsSearch();
            var centralPrefix = PelbevanPref._orgRules.CentralBarcodePrefix;
            // A configured central barcode prefix is stripped. Example: prefix P and text P123
            // leave 123.
            if (!string.IsNullOrEmpty(centralPrefix) && SearKeyValue.StartsWith(centralPrefix))
			{
                SearKeyValue = SearKeyValue.Substring(centralPrefix.Length);
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 11)
            {
                //old barcode 
                var codeNo = SearKeyValue.Substring(1, 5);
                // Example: $0012345678 takes 00123; the leading zero is dropped by converting 0123
                // to 123.
                if (codeNo.StartsWith("0"))
                    codeNo = cs.ZendeRixHelper.ConvertToInt(codeNo.Substring(1)).ToString();
                SearKeyValue = codeNo;
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 10)
            {
                // Example: $012345678 takes 0123, which becomes 123.
                var codeNo = SearKeyValue.Substring(1, 4);
                if (codeNo.StartsWith("0"))
                    codeNo = cs.ZendeRixHelper.ConvertToInt(codeNo.Substring(1)).ToString();
                SearKeyValue = codeNo;
            }

            // Names starting with the text come first, sorted by name, followed by names
            // containing it, an exact UID match, or a match in ItemSearchCaps. Example: for PEN,
            // Pen Red comes before Blue Pen.
            var init = _filterListNameSearch.Where(x => x.Name.ToUpper().StartsWith(SearKeyValue.ToUpper())).OrderBy(y => y.Name).AsQueryable();
            var next = _filterListNameSearch.Where(x => (x.Name.ToUpper().Contains(SearKeyValue.ToUpper()) || x.UID.ToUpper() == SearKeyValue || x.ItemSearchCaps.Contains(SearKeyValue.ToUpper())) && !x.Name.ToUpper().StartsWith(SearKeyValue.ToUpper())).OrderBy(x => x.Name).AsQueryable();

            // Child rows, service items, subscriptions, rentals and packages are never offered for
            // return.
            ListNameSearch = init.Concat(next).Where(x => !x.IsChild && !ItemsTypeHelper.IsServiceType(x.porc) && x.porc != ItemsType.Subscription && x.porc != ItemsType.Rental && x.porc != ItemsType.package);
            var hasResults = ListNameSearch != null && ListNameSearch.Any();

            // Always update ListBox content
            tempData.UpdateListNameSearch(ListNameSearch ?? Enumerable.Empty<ItemsSearchLibrary>());

            tempData.ItemSearchPopup = hasResults;
            // Always reset SelectFromList so no stale selection paths linger
            tempData.SelectFromList = false;
            OnPropertyChanged(nameof(ListNameSearch));
        }
        /// <summary>
        /// Moves a saved line back into the entry for editing. Its search and calculations are
        /// switched off before it is copied, so the copy does not trigger a lookup. The original is
        /// removed from Data by UniqueID, and calculations are turned back on only for the copy.
        /// </summary>
        public void PurchaseReturnEdit(VM.Purchase.InventoryData data)
        {//edit purchase item
            data.IsPurchaseEdit = true;
            data.AllowCalcs = false;
            data.AllowSearch = false;
            data.UIDSearch = data.Item.code;
            data.NameSearch = data.Item.Name;
            tempData = data.ShallowCopy();
            EnsureTempDataSearchHook();
            tempData.Item.Name = data.Item.Name;
            Data.Remove(x => x.UniqueID == tempData.UniqueID);
            OnDataChanged();
            tempData.AllowCalcs = true;
            tempData.IsPurchaseEdit = true;
            data.AllowPredictPurchaseAmount = true;
            data.IsItemSelected = true;
            tempData.IsItemSelected = true;
            data.ItemSearchPopup = false;
        }
        public int ItemListSelectedIndex { get; set; } = 0;
        public async Task<bool> AddPurchaseReturn()
        {
            // Any quantity still being typed is committed first, so the check below sees the final
            // value.
            CommitEntryPurchaseQty?.Invoke();
            // Only a quantity of exactly zero is refused here.
            if (tempData.PurchaseQty == 0)
            {
                MessageBox2.GetService().Alert("Please enter Quantity", "", MessageType.Notification);
                return false;
            }
            // Picked variant quantities take the variant path; otherwise the variant rows are
            // synced and the line is saved as an edit or added as new.
            if (_variantsPicked && tempData.itemVariant.Variants.Any(v => v.Qty > 0))
            {
                if (!await AddReturnLineWithVariants()) return false;
            }
            else
            {
                SyncPurchaseReturnVariantQtyFromTempData();
                if (tempData.IsPurchaseEdit)
                    await SaveEditedData();
                else
                    await AddData();
            }

            // The search fields are cleared so the next entry starts empty.
            NameSearchAllItem = string.Empty;
            ItemsSearch = null;
            OnDataChanged();
            return true;
        }
        public void PurchaseReturnAdd(VM.Purchase.InventoryData data)
        {
        }
        /// <summary>
        /// After a successful save, cancellation is signalled on CancellationToken.
        /// </summary>
        public IAsyncCommand SavePurchaseReturnCommand => new RelayCommandAsync(async (e) => { if (await SavePurchaseReturn()) await CancellationToken.CancelAsync(); }, null);
        /// <summary>
        /// _isSaving blocks a second print-and-save while one is still running.
        /// </summary>
        public IAsyncCommand SavePrintPurchaseReturn => new RelayCommandAsync(async (e) => { if (_isSaving) return; _isSaving = true; if (await SavePurchaseReturn(true)) await CancellationToken.CancelAsync(); _isSaving = false; }, null);
        private bool _isSaving = false;
        public CancellationTokenSource CancellationToken { get; set; } = new CancellationTokenSource();
        /// <summary>
        /// Validates and saves the return, then runs the follow-up steps. It returns true only when
        /// the SQL batch succeeded.
        /// </summary>
        public async Task<bool> SavePurchaseReturn(bool print = false)
        {
            string invNo = "";
            string _sql = "";
            var InvId = 0;
            var success = false;
            if (Data.Count == 0)
            {
                MessageBox2.GetService().Alert("Purchase list is empty!", "Empty list", MessageType.Notification);
                return false;
            }
            // Wallet credit needs a supplier.
            if (invMore.XWallet && SupplierX == null)
            {
                MessageBox2.GetService().Alert("Please select any Supplier", "Supplier was null", MessageType.Notification);
                return false;
            }

            // Eligibility is checked again just before saving and overrides the refund choice when
            // nothing remains refundable.
            await UpdateRefundEligibilityAsync();
            if (!CanSelectRefund)
            {
                // Not eligible for refund — force wallet credit
                invMore.XWallet = true;
                invMore.XRefund = false;
            }

            // A refund needs a bank account chosen.
            if (invMore.XRefund && invMore.BankId == "")
            {
                MessageBox2.GetService().Alert("Please select any account", "Account was null", MessageType.Notification);
                return false;
            }

            // Ticked bills replace the order's linked bills; when nothing is ticked the existing
            // list is kept.
            if (PurchaseList.Any(x => x.IsSelected))
            {
                invMore.Orderx.ReturnPurchases = PurchaseList.Where(x => x.IsSelected).Select(x => x.InvNo).ToList();
            }
            // With a single linked bill, lines without a bill link take that bill.
            if (invMore.Orderx.ReturnPurchases?.Count == 1)
            {
                // Example: a single linked bill P1 fills P1 into every line that has no RetInvNo.
                var singleBill = invMore.Orderx.ReturnPurchases[0];
                foreach (var d in Data)
                    if (string.IsNullOrWhiteSpace(d.InvDataMore?.RetInvNo))
                        d.InvDataMore.RetInvNo = singleBill;
            }
            // A new return reserves a number through SetPurchaseNo; one that already has an InvId
            // keeps its id and number.
            if (invMore.InvId == "")
                (InvId, invNo) = await PelbeVanInventoryHelper.SetPurchaseNo(PurchaseMode.Return);
            else
            {
                InvId = cs.ZendeRixHelper.ConvertToInt(invMore.InvId);
                invNo = invMore.InvNo;
            }
            // Combined lines are split before SQL generation so each code is saved as its own
            // line. The unsplit list is kept in case the save fails.
            var linesBeforeSplit = ExpandCombinedVariantLines();
            invMore.OnTotalChanged();
            // The variant stock, inventory, details and accounting statements are concatenated and
            // run together in the single MySQLWorkAsync call below.
            _sql += VariantStockAdjSql(invNo, "PurchaseReturn");
            _sql += await GenerateInventorySql(InvId, invNo, PurchaseMode.Return);
            _sql += "\n" + GenerateMoreDetailsSql(invNo, true);
            _sql += "\n" + await GenerateAcctransactionSql(invNo, true);
            // The return's existing transaction lines are read before the write so their effect
            // can be reversed afterwards.
            var oldPurchaseReturnTrx = await PelbeVanAccountBalanceHelper.FetchPurchaseAcctransactionLinesAsync(invNo, true);
            if (await PelbeVanDb.MySQLWorkAsync(_sql))
            {
                MessageBox2.GetService().ShowS("Purchase return Successfully", "");
                await ReloadStockAvailable();
                var newPurchaseReturnTrx = await PelbeVanAccountBalanceHelper.FetchPurchaseAcctransactionLinesAsync(invNo, true);
                // Old lines are reversed and new ones applied. Example: an edit from 100 to 80
                // applies -100 and then +80.
                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(oldPurchaseReturnTrx, -1);
                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(newPurchaseReturnTrx, 1);
                PelbeVanItemHelper.InsertUserLogs(invNo, invMore.Total, _purchaseMode.ToString(), "inventory", _purchaseMode.ToString(), IsEdit);
                // The e-invoice is sent only when KSA e-invoicing is active.
                if (EInvoiceVMStatic._EInvoiceVM.IsKSA)
                    await UpdateZatcaInfo(invNo, mode: "PurchaseReturn");
                if (print)
                    await PrintBulid.PrintPurchaseBill("PurchaseReturn", PrinterName, "inventory", invNo, false);
                // The draft is cleared, the screen reset and the window closed only after a
                // successful save.
                ClearPersistedDraft();
                Dispose2();
                ActiveWindowClose?.Invoke();
                success = true;
            }
            else
            {
                // On failure the unsplit lines return, so the user sees and can resave the
                // combined lines.
                RestoreLines(linesBeforeSplit);
            }
            return success;
        }

        /// <summary>
        /// Generates and submits the e-invoice for a saved return. It obtains the CSID response on
        /// demand, assigns a new UUID and stores the result. The callback saves the previous hash
        /// and serial under ZatcaPIH and rewrites the moredetails row; it saves nothing when the
        /// hash is empty.
        /// </summary>
        public async Task UpdateZatcaInfo(string invNo, string mode)
        {
            if (!(EInvoiceVMStatic._EInvoiceVM.IsKSA)) { MessageBox2.GetService().Alert(@"Activate E-Invoice in settings to upload e-invoice to portal.", @"E-Invoice is not activated.", MessageType.Notification); return; }
            if (ZatcaHelper._csidReponse == null)//check for csid response
                await ZatcaHelper.InitializeCSR();
            if (ZatcaHelper._csidReponse == null) { MessageBox2.GetService().Alert(@"E-Invoice not added to zatca portal", @"E-Invoice not added", MessageType.Error); return; }
            invMore.ShipmentX.Zatca.UUID = $"{Guid.NewGuid()}";
            // The header's InvId is set to the return number before generation, so the serialized
            // header saved by the callback carries it.
            invMore.InvId = invNo;
            bool x = await ZatcaHelper.GenerateEinvoice(this, async () =>
            {
                string jsonStr = JsonConvert.SerializeObject(invMore, ZendeRixHelper.JsonSettings);
                string zJsonStr = JsonConvert.SerializeObject(new ZatcaPIH { PrevInvHash = invMore.ShipmentX.Zatca.InvoiceHash, PrevSerialNo = invMore.ShipmentX.Zatca.SerialNumber }, ZendeRixHelper.JsonSettings);
                if (string.IsNullOrEmpty(invMore.ShipmentX.Zatca.InvoiceHash)) { MessageBox2.GetService().Debug("Unable to save PIH in pelbevan_pref", nameof(UpdateZatcaInfo)); return; }
                await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("ZatcaPIH", PelbeVanDb.MEs(zJsonStr)) + $" UPDATE `moredetails` SET `MoreDetails` ='{PelbeVanDb.MEs(jsonStr)}'  WHERE `Table`='inventory' and `RefNo`='{PelbeVanDb.MEs(invNo)}' and `mode`='{PelbeVanDb.MEs(mode)}'; ");
            });
            if (!x) { MessageBox2.GetService().Alert(@"Invoice not submitted to Zatca", @"Something went wrong!", MessageType.Notification); }
        }
        /// <summary>
        /// Resets the entry and search fields. Clearing SearchBill also reloads the bill list when
        /// the text changes.
        /// </summary>
        public void CancelAdd()
        {
            tempData.Dispose();
            NameSearchAllItem = "";
            ItemsSearch = null;
            SearchBill = "";
        }
        /// <summary>
        /// Clears the entry and lines before the base Dispose runs.
        /// </summary>
        public void Dispose2()
        {
            CancelAdd();
            Data.Clear();
            Dispose();
        }
    
        private Shipment _shipmentx;



        /// <summary>
        /// Returns false when Shipmentx serializes to an empty JSON object with the shared
        /// settings.
        /// </summary>
        public bool ShouldSerializeShipmentX() { return JsonConvert.SerializeObject(Shipmentx, ZendeRixHelper.JsonSettings) != "{}"; }






        
        /// <summary>
        /// Passes the expression to PelbeVanDb.CollateUnicode and returns its result.
        /// </summary>
        internal static string CollateUnicode(string expr) => PelbeVanDb.CollateUnicode(expr);
}
}
