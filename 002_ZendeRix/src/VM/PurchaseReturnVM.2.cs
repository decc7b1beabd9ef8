/*
 * Drives the purchase-return screen: the user picks a supplier, optionally narrows to that
 * supplier's earlier purchases, searches items drawn from those purchase rows, stages a line in
 * tempData and adds it to Data, then saves. Picking a search result flows through
 * SelectPurchaseReturnItem into ItemsSearch, which fills tempData with item-master defaults; the
 * chosen purchase row's quantity, price, tax and discount then overwrite them. Refund eligibility
 * is worked out from acctransaction before the payment dialog and again on save, and may force
 * wallet settlement. Saving builds one SQL batch, runs it, applies account-balance deltas,
 * optionally reports to Zatca and prints, then clears the view model.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.ShopConfig;
using ZendeRix.Models.ZatcaModel;
using ZendeRix.VM.Customer;
using ZendeRix.VM.Purchase;

namespace ZendeRix.VM
{
    /// <summary>
    /// View model for purchase returns, built on InventoryVM with _purchaseMode fixed to
    /// PurchaseMode.Return in the constructor.
    /// </summary>
    public  class PurchaseReturnVM:InventoryVM
    {

      
        /// <summary>
        /// Counts key-ups on the result list while index 0 is selected; ListBoxKeyUpCommand uses it
        /// and resets it to 0 on the second one.
        /// </summary>
        int listBoxKeyUpCount;
        private ItemsMain _itemsSearch;
        
        /// <summary>
        /// Backing field for SelectPurchaseReturnItem; the getter creates an empty
        /// ItemsSearchLibrary on demand, so reads never return null.
        /// </summary>
        private ItemsSearchLibrary _selectPurchaseReturnItem;
        private Shipment _shipmentx;
        private OrderT _Orderx;
      
        /// <summary>
        /// Starts from the configured first bill printer; SavePurchaseReturn passes this name to
        /// PrintBulid when printing.
        /// </summary>
        private string _printerName = SettingsModel._PelbevanSet.BillPrinter1;
        public string PrinterName
        {
            get { return _printerName; }
            set
            {
                if (_printerName == value) { return; }
                _printerName = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Fills the printer picker once, when the view model is created.
        /// </summary>
        private ObservableCollection<string> _availablePrinters = PelbeVanHelper2.GetService().GetPrintersList();
        public ObservableCollection<string> AvailablePrinters
        {
            get { return _availablePrinters; }
            set { if (_availablePrinters == value) { return; } _availablePrinters = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Loads suppliers, accounts and settings, starts a batch and stock refresh, and hooks
        /// tempData name search to SearchName; the return mode is set here, before InitializeVM
        /// reads it in SetInvNo.
        /// </summary>
        public PurchaseReturnVM() :base()
        {
            SupplierModel._SupplierList.LoadSupplier();
            invMore.RefAccounts();
            LoadSettings();
            RefreshBatchData();
            _purchaseMode = PurchaseMode.Return;
            EnsureTempDataSearchHook();
        }

        /// <summary>
        /// Reloads batch data first, then item stock; the stock refresh runs only after the batch
        /// load has finished.
        /// </summary>
        private static async Task RefreshBatchData()
        {
            await PelbeVanItemHelper.LoadBatches();
            await PelbeVanItemHelper.RefreshItemStock(false);
        }

        /// <summary>
        /// Drafting is turned off for returns, and a temporary return number is assigned after base
        /// initialisation.
        /// </summary>
        public override async Task InitializeVM()
        {
            await base.InitializeVM();
            AllowDrafting = false;
            await SetInvNo();
        }

        /// <summary>
        /// Only assigns a number when InvNo is empty, so a return that already carries a number
        /// keeps it; Item2 of the helper's tuple is the number text.
        /// </summary>
        private async Task SetInvNo()
        {
            if (string.IsNullOrEmpty(invMore.InvNo))
            {
                invMore.InvNo = (await PelbeVanInventoryHelper.GetTempPurchaseNo(_purchaseMode)).Item2;
            }
        }

        [JsonIgnore]
        public Action? ItemListBoxFocus { get; set; }

        public ICommand ItemNameKeyDown
        {
            get
            {
                return new RelayCommand((e) => 
                {
                     // Moves focus to the result list and selects its first row, so the arrow keys
                     // start at the top.
                     ItemListBoxFocus?.Invoke();
                    ItemListSelectedIndex = 0;
                });
            }
        }
        public ICommand ListBoxKeyUpCommand
        {
            get
            {
                return new RelayCommand((e) => 
                {
                    // Only key-ups at index 0 count; on the second one the focus callback fires
                    // again and the counter goes back to 0, whatever index was selected in
                    // between.
                    if (ItemListSelectedIndex ==0){
                    listBoxKeyUpCount++;
                    if(listBoxKeyUpCount==2){

                    ItemListBoxFocus?.Invoke();listBoxKeyUpCount = 0;
                    }
                    
                 }
                });
            }
        } 
        [JsonIgnore]
        public Action? ItemPriceFocus { get; set; }

        /// <summary>
        /// Defaults to true; UpdateRefundEligibilityAsync sets it, and the setter also raises
        /// ForceWalletOnly because that property is its negation.
        /// </summary>
        private bool _CanSelectRefund = true;
        /// <summary>
        /// True when refund-to-account is allowed for this return.
        /// </summary>
        [JsonIgnore]
        public bool CanSelectRefund
        {
            get => _CanSelectRefund;
            private set
            {
                if (_CanSelectRefund == value) { return; }
                _CanSelectRefund = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ForceWalletOnly));
            }
        }

        /// <summary>
        /// When true, wallet is forced.
        /// </summary>
        [JsonIgnore]
        public bool ForceWalletOnly => !CanSelectRefund;

        public IAsyncCommand PurchaseReturnPaymentCommand
        {
            get
            {
                return new RelayCommandAsync(async (e) =>
                {
                    // The shipment and order are copied into invMore first, because the
                    // eligibility check reads invMore.Orderx.ReturnPurchases to find linked
                    // purchases.
                    invMore.ShipmentX = Shipmentx.ShallowCopy();
                    invMore.Orderx = Orderx.ShallowCopy();
                    await UpdateRefundEligibilityAsync();
                   
                    // The save dialog receives this view model, with CanSelectRefund and
                    // MaxRefundAmount already up to date.
                    PelbeVanInventoryHelper2.GetService().ShowSavePurchaseReturn(this);
                });
            }
        }

        /// <summary>
        /// Recomputes refund eligibility from acctransaction: base paid amount (sum link rows), minus recorded purchase-return refunds on this list, floored at 0.
        /// </summary>
        public async Task UpdateRefundEligibilityAsync()
        {
            // Linked purchase numbers come from three places: purchases ticked in PurchaseList,
            // RetInvNo on each return line, and ReturnPurchases saved on the order; blanks are
            // dropped and duplicates removed without regard to case.
            var invNos = PurchaseList.Where(x => x.IsSelected).Select(x => x.InvNo)
                .Concat(Data.Select(d => d.InvDataMore?.RetInvNo).Where(s => !string.IsNullOrWhiteSpace(s))!)
                .Concat(invMore.Orderx?.ReturnPurchases ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            double paidAmt = 0;
            // With no linked purchases nothing is queried; MaxRefundAmount becomes 0 but refund
            // stays selectable.
            bool hasLinkedPurchases = invNos.Count > 0;
            if (hasLinkedPurchases)
            {
                // Each number goes through PelbeVanDb.MEs and single quotes to form the IN list,
                // for example 'P1','P2'.
                string invList = string.Join(",", invNos.Select(x => "'" + PelbeVanDb.MEs(x) + "'"));
                // Sums non-wallet Purchase payments recorded against the linked purchase numbers
                // from inventory; COALESCE makes the sum 0 when no row matches.
                paidAmt = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($@"SELECT COALESCE(SUM(a.`Amount`), 0) AS Paid
                    FROM `acctransaction` a
                    WHERE a.`Reference` IN ({invList})
                      AND a.`Type` = 'Purchase'
                      AND COALESCE(a.`PelbevanRef`, '') IN ('Inventory', 'inventory')
                      AND COALESCE(a.`ccc`, '') != 'Wallet'", ""));
                // Sums refunds already booked by enabled return documents whose lines point
                // (RetInvNo) at the same purchases, so money refunded on earlier returns is not
                // offered again.
                double refundedOnReturns = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($@"SELECT COALESCE(SUM(a.`Amount`), 0) AS Refunded
                    FROM `acctransaction` a
                    WHERE a.`Type` = 'Purchase' AND COALESCE(a.`PelbevanRef`, '') = 'PurchaseReturn'
                      AND a.`Reference` IN (
                        SELECT DISTINCT r.`InvNo` FROM inventory r
                        WHERE (COALESCE(r.`Mode`, '') = 'Return' OR LOWER(COALESCE(r.`Ref`, '')) = 'return')
                          AND r.`Ref` != 'Disable'
                          AND COALESCE(r.`moredetails`->>'$.RetInvNo', '') IN ({invList})
                      )", ""));
                // Example: paid 500 and refunded 200 leaves 300; paid 500 and refunded 600 is
                // floored to 0 rather than going negative.
                paidAmt = Math.Max(0, paidAmt - refundedOnReturns);
            }

            invMore.MaxRefundAmount = hasLinkedPurchases ? paidAmt : 0;
            // Refund is blocked only when linked purchases exist and nothing refundable remains;
            // the choice is then forced to wallet with refund off.
            bool allowRefund = !hasLinkedPurchases || paidAmt > 0;
            CanSelectRefund = allowRefund;
            if (!allowRefund)
            {
                invMore.XWallet = true;
                invMore.XRefund = false;
            }
        }

        public ICommand ItemNameKeyEnter
        {
            get
            {
                return new RelayCommand((e) => 
                {
                    
                    // Price entry gets focus on Enter only after an item has actually been chosen,
                    // not just typed.
                    if(!string.IsNullOrEmpty(tempData.NameSearch) && tempData.IsItemSelected)
                    {
                        ItemPriceFocus?.Invoke();
                        
                    }
                });
            } 
        }

        public ICommand AddPurchaseReturnCommand
        {
            get
            {
                return new RelayCommand((e) => 
                {
                   
                    AddPurchaseReturn();
                    
                });
            }
        }

        public ICommand PurchaseTaxIncCommand
        {
            get
            {
                return new RelayCommand((e) =>
                {
                    // The tax-inclusive choice is written to the shared inventory settings and
                    // saved, so it persists for later purchase screens.
                    InventoryModel._inventorySetting.PurchaseIncl = tempData.PurchaseTaxIncl;
                    SaveSettings();
                });
            }
        }
        public ICommand SelectAllPurchaseCommand
        {
            get
            {
                return new RelayCommand((e) => { SelectAllPurchases(); });
            }
        }

        public ICommand CancelSelectedItemCommand
        {
            get
            {
                return new RelayCommand((e) =>
                {
                    CancelAdd();

                });
            }
        }

        public ICommand PurchaseRet_Edit
        {
            get
            {
                // Null parameters are accepted here; PurchaseRet_EditClick returns early on null.
                return new RelayCommand<InventoryData?>(PurchaseRet_EditClick!);
            }
        }
        public ICommand PurchaseRet_Dlt
        {
            get
            {
                return new RelayCommand<InventoryData?>(PurchaseRet_DltClick!);
            }
        }

        public ICommand ListItemKeyUpCommand
        {
            get
            {
                
                return new RelayCommand<object?>((o) =>
                {
                    // Only ItemsSearchLibrary parameters act; anything else is ignored.
                    if (o is ItemsSearchLibrary library) { SelectItemFromNonAllItemsSearch(library); }
                });
            }
        }

        public ICommand ListItemMouseLeftButtonUpCommand
        {
            get
            {
                return new RelayCommand<ItemsSearchLibrary?>(SelectItemFromNonAllItemsSearch);
            }
        }

        /// <summary>
        /// Applies a clicked or keyed search result: SelectPurchaseReturnItem fills tempData,
        /// NameSearch shows the chosen name, and the popup closes.
        /// </summary>
        private void SelectItemFromNonAllItemsSearch(ItemsSearchLibrary? lib)
        {
            if (lib == null) { return; }
            // AllowSearch and SelectFromList are switched around the writes and both end in their
            // normal state (search allowed, not selecting).
            tempData.AllowSearch = false;
            tempData.SelectFromList = true;
            SelectPurchaseReturnItem = lib;
            tempData.NameSearch = lib.Name;
            tempData.ItemSearchPopup = false;
            tempData.SelectFromList = false;
            tempData.AllowSearch = true;
            // Focus moves to quantity, the next field the user fills.
            PurchaseQtyFocus?.Invoke();
        }

        private void PurchaseRet_DltClick(InventoryData? obj)
        {
            if (obj == null) { return; }
            RemoveData(obj);
        }

        /// <summary>
        /// async void because it is bound straight to a command delegate; the edit is awaited
        /// inside it.
        /// </summary>
        private async void PurchaseRet_EditClick(InventoryData? obj)
        {
            if (obj == null) { return; }
            await EditData(obj);
        }

        /// <summary>
        /// Every non-equal assignment, null included, runs OnItemsSearchLibraryChanged, which
        /// raises the change and stops on null.
        /// </summary>
        public ItemsMain ItemsSearch
        {
            get => _itemsSearch; 
            set
            {
                if (_itemsSearch == value)
                {
                    return;
                }
                _itemsSearch = value; 
                OnItemsSearchLibraryChanged();
            }
        }

        public ItemsMain CheckingItem { get; set; }

        /// <summary>
        /// Copies the chosen item into tempData: name, code, variant fields, batch, tax and unit
        /// price; quantity, free quantity and discount reset only when not editing.
        /// </summary>
        private void OnItemsSearchLibraryChanged() 
        {
           
            OnPropertyChanged(nameof(ItemsSearch));
            if (ItemsSearch == null) { return; }
            tempData.AllowSearch = false;
            tempData.SelectFromList = true;
            // tempData gets its own copy of the item; the next lines read names and codes from
            // that copy.
            tempData.TempSelectedItem = ItemsSearch?.ShallowCopy(true);
            tempData.IsItemSelected = true;
            tempData.NameSearch = tempData.TempSelectedItem.Name;
            tempData.UIDSearch = tempData.TempSelectedItem.code;
            // Without a variant, the name, code and type become empty strings and VIdx becomes 0.
            tempData.InvDataMore.VName = ItemsSearch.moredetails.Variant != null ? ItemsSearch.moredetails.Variant.VName : "";
            tempData.InvDataMore.VCode = ItemsSearch.moredetails.Variant != null ? ItemsSearch.moredetails.Variant.VCode : "";
            tempData.InvDataMore.VType = ItemsSearch.moredetails.Variant != null ? ItemsSearch.moredetails.Variant.VType : "";
            tempData.InvDataMore.VIdx = ItemsSearch.moredetails.Variant != null ? ItemsSearch.moredetails.Variant.VIdx : 0;
            tempData.InvDataMore.Batch = ItemsSearch.moredetails.Batch != null ? ItemsSearch.moredetails.Batch.ShallowCopy()! : null;
            // When a batch number is present, BatchList is rebuilt from the search entries that
            // share this item's barcode or UID and carry a batch number.
            if (!string.IsNullOrEmpty(tempData.InvDataMore.Batch.BatchNo))
            {
                tempData.InvDataMore.BatchList.Clear();
                foreach (var itemm in  ItemsModel._itemList.ItemSearchList.Where(x => (x.HasBarcode||x.IsMain) && x.Barcode.ToLower() ==ItemsSearch.uidx||x.UID == ItemsSearch.uidx))
                {
                    if (itemm.Batch != null && !string.IsNullOrEmpty(itemm.Batch.BatchNo))
                    {
                        tempData.InvDataMore.BatchList.Add(itemm.Batch);
                    }
                }
            }
            // HasVariant is true only for a variant whose VIdx is not 0.
            tempData.InvDataMore.HasVariant = ItemsSearch.moredetails.Variant != null? ItemsSearch.moredetails.Variant?.VIdx != 0 : false;
            tempData.InvDataMore.SingleCode = ItemsSearch.moredetails.Variant != null? ItemsSearch.moredetails.Variant.SingleCode : false;
            tempData.ItemSearchPopup = false;
            // Uses the item's own purchase tax when PurchaseTaxDiff is set, otherwise its VAT
            // rate.
            tempData.PurchaseTax = tempData.Item.moredetails.PurchaseTaxDiff ? tempData.Item.moredetails.PurchaseTax : tempData.Item.VAT;
            // This only ever turns PurchaseTaxIncl on; it is not turned back off here for an item
            // without tax-inclusive buying price.
            if (tempData.Item.BPInclTax) { tempData.PurchaseTaxIncl = true; }
            tempData.InvDataMore.IncTax = tempData.Item.BPInclTax;
            // Tax-inclusive mode takes BuyingPriceWtax rounded to 6 decimals; otherwise the plain
            // BuyingPrice.
            tempData.PurchaseAmtUnit = (tempData.PurchaseTaxIncl ? Math.Round(tempData.Item.BuyingPriceWtax , 6) : tempData.Item.BuyingPrice) ;
            // While editing, the line keeps the quantity, free quantity and discount already
            // staged.
            if (!tempData.IsPurchaseEdit)
            {
                tempData.PurchaseQty = 1;
                tempData.FreeQty = 0;
                tempData.DiscountPercent = 0;
            }
            tempData.AllowSearch = true;
        }

        /// <summary>
        /// Sets CheckingItem to the item to use; items with variants, batches, or code-advance
        /// entries (when child popups are on) go through a multi-select dialog first.
        /// </summary>
        public async Task CheckingMultiItems()
        {

            if ((ItemsSearch.moredetails.Variant.HasVariant && !ItemsSearch.moredetails.isVariant)||(ItemsSearch.moredetails.HasBatch) || (SettingsModel._PelbevanSet.ChildPopup && ItemsSearch.moredetails.CodeAdvList.Any()))
            {
                var items = ItemsModel._itemList.ItemSearchList.Where(x => x.UID == ItemsSearch.uidx);
                // When zero-stock sales are off and stock checking on bills is on, only entries
                // with stock above 0 are offered.
                if(!SettingsModel._PelbevanSet.ZeroStock &&SettingsModel._PelbevanSet.stockonbill )
                {
                    items = items.Where(x=>x.Stock>0.0);
                }
                // The first selected library entry is turned into an ItemsMain through
                // BarcodeLibToItem.
                var item = PelbeVanItemHelper.BarcodeLibToItem((await PelbeVanItemHelper2.GetService().MultiItemsSelect(items)).FirstOrDefault()!).Item1;
                if (item != null)
                {
                    CheckingItem = item.ShallowCopy(true);
                }
                else
                {
                    MessageBox2.GetService().Alert("Select any item FROM the list.");
                    // Nothing chosen: the user is alerted and CheckingItem is set to null, which
                    // callers can test.
                    CheckingItem = null;
                    return;
                }
            }
            else { CheckingItem = ItemsSearch.ShallowCopy(true);}
        }

        public ItemsSearchLibrary SelectPurchaseReturnItem
        {
            // Lazily creates an empty entry, so bindings and OnSelectTempItem always see an
            // object.
            get {  return _selectPurchaseReturnItem ?? (_selectPurchaseReturnItem = new ItemsSearchLibrary()); }
            set
            {
                if (_selectPurchaseReturnItem == value) { return; }
                _selectPurchaseReturnItem = value; OnPropertyChanged();
                // Setting a new entry fills tempData at once through OnSelectTempItem.
                OnSelectTempItem();
            }
        }
        public void OnSelectTempItem()
        {
            if (SelectPurchaseReturnItem == null) { return; }

            // Item-master defaults load first through ItemsSearch; the purchase values below then
            // overwrite them, so this order matters.
            ItemsSearch = PelbeVanItemHelper.BarcodeLibToItem(SelectPurchaseReturnItem!).Item1;
           // Entries without purchase details, such as plain item-master results, keep the
           // defaults only.
           if  (SelectPurchaseReturnItem.purchaseDetails ==null){ 
            return;
            }
            // For a batched entry, BatchList is rebuilt from every search entry of the same item
            // UID that has a batch number.
            if (!string.IsNullOrEmpty(SelectPurchaseReturnItem?.Batch?.BatchNo))
            {
                tempData.InvDataMore.BatchList.Clear();
                foreach (var itemm in ItemsModel._itemList.ItemSearchList.Where(x => x.UID == SelectPurchaseReturnItem.Item.uidx))
                {
                    if (itemm.Batch != null && !string.IsNullOrEmpty(itemm.Batch.BatchNo))
                    {
                        tempData.InvDataMore.BatchList.Add(itemm.Batch);
                    }
                }
            }
            
            tempData.NameSearch = SelectPurchaseReturnItem!.Name;
            // Records which purchase, bill and date this return line refers back to;
            // UpdateRefundEligibilityAsync later reads RetInvNo.
            tempData.InvDataMore.RetInvNo = SelectPurchaseReturnItem.purchaseDetails.InvNo;
            tempData.InvDataMore.RetBillNo = SelectPurchaseReturnItem.purchaseDetails.BillNo;
            tempData.InvDataMore.RetBillDate = SelectPurchaseReturnItem.purchaseDetails.Date;
            tempData.PurchaseTax = SelectPurchaseReturnItem.purchaseDetails.Tax;
            // The purchase row's buying price goes through TaxCalc with the row's tax when the
            // screen is tax-inclusive, otherwise it is used as stored.
            tempData.PurchaseAmtUnit = tempData.PurchaseTaxIncl?ZendeRixHelper.TaxCalc( SelectPurchaseReturnItem.purchaseDetails.ItemBuyingPrice , tempData.PurchaseTax ,true) : SelectPurchaseReturnItem.purchaseDetails.ItemBuyingPrice;
            tempData.PurchaseQty =SelectPurchaseReturnItem.purchaseDetails.Qty;
            tempData.FreeQty =SelectPurchaseReturnItem.purchaseDetails.free;
            tempData.DiscountPercent = SelectPurchaseReturnItem.purchaseDetails.Discount;
        }

 /// <summary>
 /// A new supplier loads that supplier's purchases and refreshes ShowItemSearch, which depends on
 /// SupplierX.
 /// </summary>
 public override async Task OnSupplierChanged()
        {
            await base.OnSupplierChanged();
            await LoadPurchaseList();
            OnPropertyChanged(nameof(ShowItemSearch));
        }
        public override void OnSupplierCleared()
        {
            base.OnSupplierCleared();
            // The loaded-supplier key is cleared together with the list, so choosing a supplier
            // again reloads its purchases.
            PurchaseLislLoaded = "";
            PurchaseList.Clear();
            OnPropertyChanged(nameof(ShowItemSearch));
        }
        /// <summary>
        /// Clearing PurchaseLislLoaded first gets past the per-supplier guard in LoadPurchaseList,
        /// so a changed bill search always re-queries.
        /// </summary>
        public async Task OnNameBillChanged()
        {

            PurchaseLislLoaded = "";
            PurchaseList.Clear();
            await LoadPurchaseList();
        }

        
        public Shipment Shipmentx
        {
            get { return _shipmentx ?? (_shipmentx = new Shipment()); }
            set
            {
                if (_shipmentx == value) { return; }
                _shipmentx = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Json.NET's ShouldSerialize convention; returns false when Shipmentx serializes to an
        /// empty object.
        /// </summary>
        public bool ShouldSerializeShipmentX() { return JsonConvert.SerializeObject(Shipmentx, ZendeRixHelper.JsonSettings) != "{}"; }
 

        public OrderT Orderx 
        {
            get { return _Orderx ?? (_Orderx = new OrderT()); }
            set
            {
                if (_Orderx == value) { return; }
                _Orderx = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Orderx is left out of JSON when it serializes to "{}", that is, when nothing in it was
        /// set.
        /// </summary>
        public bool ShouldSerializeOrderx() { return JsonConvert.SerializeObject(Orderx, ZendeRixHelper.JsonSettings) != "{}"; }

        public ObservableCollection<PurchaseDataModel> PurchaseList { get; set; } = new ObservableCollection<PurchaseDataModel>();
        /// <summary>
        /// Supplier id whose purchases are in PurchaseList; an empty string means nothing is
        /// loaded.
        /// </summary>
        private string PurchaseLislLoaded = "";
        /// <summary>
        /// Lists the selected supplier's purchase documents, optionally filtered by SearchBill, and
        /// restores their ticks from invMore.Orderx.ReturnPurchases.
        /// </summary>
        public async Task LoadPurchaseList()
        {
            if (SupplierX == null) { return; }
            // Same supplier already loaded: no query; callers clear this key first to force a
            // reload.
            if (PurchaseLislLoaded == SupplierX.SupplierId) { return; }
            string subWhere = "";
          
            // SearchBill matches anywhere in either the purchase number or the bill number; both
            // copies are escaped with MEs.
            if (!string.IsNullOrEmpty(SearchBill)) { subWhere = $" AND (InvNo LIKE '%{PelbeVanDb.MEs(SearchBill)}%' OR BillNo LIKE '%{PelbeVanDb.MEs(SearchBill)}%') "; }
            // Disabled purchases are skipped, and GROUP BY InvId gives one row per purchase
            // document rather than one per item line.
            string query = $"SELECT `Date`, `InvNo`, `BillNo` FROM inventory WHERE `SupplierId` = '{PelbeVanDb.MEs(SupplierX.SupplierId)}' \r\nAND `Mode` = 'Purchase' {subWhere} AND `Ref` != 'Disable' GROUP BY `InvId` ORDER BY `InvId`,`Date` DESC ;";
            // The key is stored before streaming starts, so a second call for the same supplier
            // during the load returns straight away.
            PurchaseLislLoaded = SupplierX.SupplierId;
            PurchaseList.Clear();

            await foreach (var (datex, invno, billno) in PelbeVanDb.MySQLStreamAsync(query, reader => (
                        reader["Date"] is DBNull ? "" : reader["Date"].ToString()!,
                        reader["InvNo"] is DBNull ? "" : reader["InvNo"].ToString()!,
                        reader["BillNo"] is DBNull ? "" : reader["BillNo"].ToString()!
                    ), ""))
            {
                // An empty date parses "0001-01-01", giving DateTime.MinValue; an unparsable one
                // also leaves MinValue.
                _ = DateTime.TryParse(datex.Length > 0 ? datex : "0001-01-01", out DateTime edate);

                string strInvId = invno;

                // A purchase already listed in the order's ReturnPurchases shows as ticked, which
                // keeps saved selections when a return is reopened.
                PurchaseList.Add(new PurchaseDataModel
                {
                    InvNo = strInvId,
                    BillNo = billno,
                    Date = edate,
                    IsSelected = invMore.Orderx.ReturnPurchases != null && invMore.Orderx.ReturnPurchases.Contains(strInvId),
                });
            }
        }
        


        /// <summary>
        /// Starts from the shop-wide shipment setting.
        /// </summary>
        private bool _showShipmentDetails = SettingsModel._PelbevanSet.shipment;
        public bool ShowShipmentDetails
        {
            get { return _showShipmentDetails; }
            set
            {
                if (_showShipmentDetails == value) { return; }
                _showShipmentDetails = value; OnPropertyChanged();
            }
        }

        private bool _allItem;
        public bool ShowAllItems
        {
            get
            {
                return _allItem;
            }
            set
            {
                if (_allItem == value) { return; }
                _allItem = value; 
                OnShowAllItemsChanged();
            }
        }

        /// <summary>
        /// Item search is shown when all items are searched, or once a supplier is chosen.
        /// </summary>
        public bool ShowItemSearch
        {
            get {return ShowAllItems || SupplierX != null;}
        }
        /// <summary>
        /// Purchase selection is only offered when the search is limited to purchased items.
        /// </summary>
        public bool CanSelectPurchse
        {
            get { return !ShowAllItems; }
        }

        /// <summary>
        /// Raises the three dependent properties and clears every purchase tick, since ticks only
        /// matter in purchase-limited mode.
        /// </summary>
        private void OnShowAllItemsChanged()
        {
            OnPropertyChanged(nameof(ShowAllItems));
            OnPropertyChanged(nameof(CanSelectPurchse));
            OnPropertyChanged(nameof(ShowItemSearch));
            // All is used only to visit each element; the lambda returns true so no element is
            // skipped.
            PurchaseList.All(x => { x.IsSelected = false; return true; });
        }
        


        /// <summary>
        /// Makes a copy that owns its own tempData, invMore, supplier, line list and stock list, so
        /// editing the copy does not alter this screen's collections.
        /// </summary>
        public PurchaseReturnVM DeepCopy()
        {
            // MemberwiseClone copies every field by reference; the lines below replace the ones
            // that must not be shared.
            PurchaseReturnVM copy = (PurchaseReturnVM)this.MemberwiseClone();
            copy.tempData = tempData.ShallowCopy();
            // A new collection, but it holds the same PurchaseDataModel objects, so their ticks
            // are still shared.
            copy.PurchaseList = new ObservableCollection<PurchaseDataModel>(PurchaseList);
            if (SupplierX != null)
            copy.SupplierX = SupplierX.ShallowCopy();
            copy.invMore = invMore.ShallowCopy();
            // Each line is shallow-copied into a fresh collection, so adding or removing lines on
            // one side leaves the other alone.
            copy.Data = new ObservableCollection<InventoryData>();
            foreach (var x in Data)
            {
                copy.Data.Add(x.ShallowCopy());
            }
            copy.PreviousStockAvailable = new List<StockAvailableModel>();
            foreach (var x in PreviousStockAvailable)
            {
                copy.PreviousStockAvailable.Add(x.ShallowCopy());
            }

            // Re-hooks the copy's tempData so its name searches run the copy's SearchName.
            copy.EnsureTempDataSearchHook();
            return copy;
        }

        /// <summary>
        /// Routes tempData name searches to SearchName; it must run again whenever tempData is
        /// replaced, as DeepCopy and PurchaseReturnEdit do.
        /// </summary>
        private void EnsureTempDataSearchHook()
        {
            if (tempData != null)
            {
                tempData.OverrideNameSearchAsync = SearchName;
            }
        }
        /// <summary>
        /// Toggles the selection: all ticked becomes none, anything else becomes all; example, 3 of
        /// 5 ticked gives 5 of 5.
        /// </summary>
        public void SelectAllPurchases()
        {
            if (!PurchaseList.Any()) { return; }
            if (PurchaseList.Count(x => x.IsSelected) == PurchaseList.Count)
            {
                PurchaseList.All(x => { x.IsSelected = false; return true; });
                return;
            }
            PurchaseList.All(x => { x.IsSelected = true; return true; });
        }

        private string _SearchBill = string.Empty;
        public string SearchBill
        {
            get { return _SearchBill; }
            set
            {
                if (_SearchBill == value) { return; }
                _SearchBill = value;
                OnPropertyChanged();
                // The reload is started without being awaited, and it re-runs LoadPurchaseList
                // with the new filter.
                OnNameBillChanged();
            }
        }

        private string _NameSearchAllItem = "";
        public string NameSearchAllItem
        {
            get { return _NameSearchAllItem; }
            set { if (_NameSearchAllItem == value) { return; } _NameSearchAllItem = value; OnPropertyChanged(); }
        }

        public bool AllowSearch { get; set; } = true;
        public IEnumerable<ItemsSearchLibrary>? ListNameSearch { get; set; }
        /// <summary>
        /// Purchase-derived search entries; SearchName filters it and ReloadPreviousItemsSearch
        /// rebuilds it.
        /// </summary>
        private List<ItemsSearchLibrary> _filterListNameSearch = new List<ItemsSearchLibrary>();
        /// <summary>
        /// Quoted purchase-number list behind _filterListNameSearch; while it matches, the rebuild
        /// is skipped.
        /// </summary>
        private string prevInventoryList;
        /// <summary>
        /// SavePurchaseReturnCommand and SavePrintPurchaseReturn cancel this token after a
        /// successful save.
        /// </summary>
        public CancellationTokenSource CancellationToken { get; set; } = new CancellationTokenSource();
        /// <summary>
        /// Rebuilds _filterListNameSearch from the item rows of the selected purchases, matching
        /// each row to an item search entry by UID, batch and variant.
        /// </summary>
        private async Task ReloadPreviousItemsSearch()
        {
            var selectedPurchase = PurchaseList
                                    .Where(x => x.IsSelected)
                                    .ToList();
            // No tick means every listed purchase is used, so search still covers the supplier's
            // purchases.
            if (selectedPurchase.Count==0){selectedPurchase= PurchaseList.ToList();}
            if (selectedPurchase is null ||!selectedPurchase.Any())
            {
                _filterListNameSearch.Clear();
                return;
            }
            string invIdList = string.Join(",", selectedPurchase.Select(x=> "'"+ PelbeVanDb.MEs(x.InvNo) +"'").ToArray());

            // Same purchases as last time: the existing list is kept and no query runs.
            if (prevInventoryList == invIdList) {
                return;
            }
            
            // Variant rows are joined by item uid, purchase InvId and batch number; both sides of
            // each condition go through CollateUnicode so they are compared the same way.
            string query = $"SELECT i.moredetails->>'$.Batch.BatchNo' AS 'BatchNo', i.moredetails->>'$.Batch.Exp' AS 'Exp', i.moredetails->>'$.Batch.Mfg' AS 'Mfg', i.uid, i.Itemname, v.`VIdx`, v.`VName`, i.`Qty`, i.`ItemBuyingPrice`, i.`free`, i.`Tax`, i.`Discount`, i.`InvNo`, i.`BillNo`, DATE_FORMAT(i.`Date`,'%Y-%m-%d') AS 'Date' FROM inventory i " +
                                                         $"LEFT OUTER JOIN (SELECT t.`VIdx`, t.`Type`, t.`Name` AS 'VName', t.`Price`, Round(t.`Qty`) as 'Qty', iv.`refno`, iv.`moredetails`->>'$.BatchNo' AS 'BatchNo', iv.`moredetails`->>'$.invId' AS 'InvId' FROM `itemvariant` iv, " +
                                                         $"JSON_TABLE(iv.`moredetails`->'$.Variants', '$[*]' COLUMNS ( `Type` VARCHAR(100) PATH '$.Type', `Name` VARCHAR(100) PATH '$.Name',`Qty` VARCHAR(100) PATH '$.Qty',`Price` VARCHAR(100) PATH '$.Price',`VIdx` INT PATH '$.idx')) AS t " +
                                                         $"WHERE iv.`mode` = 'inventory') v " +
                                                         $"ON {PurchaseReturnVM.CollateUnicode("v.`refno`")} = {PurchaseReturnVM.CollateUnicode("i.`uid`")} AND {PurchaseReturnVM.CollateUnicode("COALESCE(v.`InvId`, '')")} = {PurchaseReturnVM.CollateUnicode("CAST(i.`InvId` AS CHAR)")} AND {PurchaseReturnVM.CollateUnicode("COALESCE(v.`BatchNo`, '')")} = {PurchaseReturnVM.CollateUnicode("COALESCE(i.moredetails->>'$.Batch.BatchNo', '')")} " +
                                                         $"WHERE i.`InvNo` IN ({invIdList}) AND i.`Mode` = 'Purchase';";

            // Raw rows are collected first, then de-duplicated by BatchKey equality before
            // matching.
            var batchList = new List<BatchKey>();

            await foreach (var batchKey in PelbeVanDb.MySQLStreamAsync(query, reader => new BatchKey
            {
                UID = reader["uid"] is DBNull ? "" : reader["uid"].ToString()!,
                BatchNo = reader["BatchNo"] is DBNull ? "" : reader["BatchNo"].ToString()!,
                Exp = ZendeRixHelper.NormalizeDate(reader["Exp"] is DBNull ? "" : reader["Exp"].ToString()!),
                Mfg = ZendeRixHelper.NormalizeDate(reader["Mfg"] is DBNull ? "" : reader["Mfg"].ToString()!),
                VIdx = ZendeRixHelper.ConvertToInt(reader["VIdx"] is DBNull ? "0" : reader["VIdx"].ToString()!),
                VName = reader["VName"] is DBNull ? "" : reader["VName"].ToString()!,
                purchaseDetails = new PurchaseDetails
                {
                    Qty = ZendeRixHelper.ToDouble(reader["Qty"] is DBNull ? "0" : reader["Qty"].ToString()!),
                    ItemBuyingPrice = ZendeRixHelper.ToDouble(reader["ItemBuyingPrice"] is DBNull ? "0" : reader["ItemBuyingPrice"].ToString()!),
                    free = ZendeRixHelper.ToDouble(reader["free"] is DBNull ? "0" : reader["free"].ToString()!),
                    Tax = ZendeRixHelper.ToDouble(reader["Tax"] is DBNull ? "0" : reader["Tax"].ToString()!),
                    Discount = ZendeRixHelper.ToDouble(reader["Discount"] is DBNull ? "0" : reader["Discount"].ToString()!),
                    InvNo = reader["InvNo"] is DBNull ? "" : reader["InvNo"].ToString()!,
                    BillNo = reader["BillNo"] is DBNull ? "" : reader["BillNo"].ToString()!,
                    Date = reader["Date"] is DBNull ? "" : reader["Date"].ToString()!,
                }
            }))
            {
                batchList.Add(batchKey);
            }

            // With no rows, the old list and cache key stay unchanged, so the next search queries
            // again.
            if (batchList.Count == 0)
                return;

            var uniqueBatchList = new HashSet<BatchKey>(batchList);
            _filterListNameSearch.Clear();

            // Tracks UID_VIdx pairs already expanded for rows without batch data, so identical
            // rows are not expanded twice.
            var processedIds = new HashSet<string>();

            foreach (var item in uniqueBatchList)
            {
                // Rows with a batch number, or an expiry or manufacture date, need a batch-level
                // match; the rest match on item and variant only.
                if (!string.IsNullOrEmpty(item.BatchNo) || item.Exp != null || item.Mfg != null)
                {
                    // Looks for one batched entry of the same UID: by batch number when the row
                    // has one, else by expiry, else by manufacture date; the variant must match
                    // too, and non-variant entries need VIdx 0.
                    var searchItem = ItemsModel._itemList.ItemSearchList.FirstOrDefault(x =>
                    {
                        if (x.UID != item.UID)
                            return false;

                        if (x.IsBatch && !string.IsNullOrEmpty(item.BatchNo) && x.Batch?.BatchNo == item.BatchNo)
                        {
                            /* batch match */
                        }
                        else if (x.IsBatch && string.IsNullOrEmpty(item.BatchNo) && item.Exp != null && x.Batch?.Exp == item.Exp)
                        {
                            /* expiry match */
                        }
                        else if (x.IsBatch && string.IsNullOrEmpty(item.BatchNo) && item.Mfg != null && x.Batch?.Mfg == item.Mfg)
                        {
                            /* mfg match */
                        }
                        else
                        {
                            return false;
                        }

                        if (x.IsVariant)
                            return x.Variant?.VIdx == item.VIdx;
                        return item.VIdx == 0;
                    });

                    if (searchItem != null)
                    {
                        AddPurchaseSearchEntry(searchItem, item.purchaseDetails);
                    }
                    else
                    {
                        // Without an exact variant match, every batched entry of that UID with the
                        // same batch key is taken, whatever its variant.
                        var combinedMatches = ItemsModel._itemList.ItemSearchList.Where(x =>
                        {
                            if (x.UID != item.UID || !x.IsBatch)
                                return false;
                            if (!string.IsNullOrEmpty(item.BatchNo) && x.Batch?.BatchNo == item.BatchNo)
                                return true;
                            if (string.IsNullOrEmpty(item.BatchNo) && item.Exp != null && x.Batch?.Exp == item.Exp)
                                return true;
                            if (string.IsNullOrEmpty(item.BatchNo) && item.Mfg != null && x.Batch?.Mfg == item.Mfg)
                                return true;
                            return false;
                        }).ToList();

                        if (combinedMatches.Count != 0)
                        {
                            foreach (var c in combinedMatches)
                            {
                                AddPurchaseSearchEntry(c, item.purchaseDetails);
                            }
                        }
                        else
                        {
                            // No matching search entry: one is built from the item master with the
                            // row's batch and variant.
                            AddPurchaseSearchEntryFromItemMaster(item);
                        }
                    }
                }
                else
                {
                    // Example: UID "A1" with VIdx 2 gives "A1_2".
                    string uniqueId = $"{item.UID}_{item.VIdx}";

                    if (processedIds.Contains(uniqueId))
                        continue;

                    // Every batched entry of the item and variant is offered, since a row without
                    // batch data cannot say which batch was bought.
                    var codeAdvtems = ItemsModel._itemList.ItemSearchList.Where(x =>
                    {
                        if (x.UID != item.UID || !x.IsBatch)
                            return false;

                        if (x.IsVariant)
                            return x.Variant?.VIdx == item.VIdx;
                        return item.VIdx == 0;
                    }).ToList();

                    if (codeAdvtems.Any())
                    {
                        processedIds.Add(uniqueId);

                        foreach (var vItem in codeAdvtems)
                        {
                            AddPurchaseSearchEntry(vItem, item.purchaseDetails);
                        }
                    }
                    else
                    {
                        // Without batched entries, the single non-batched entry for the item and
                        // variant is used.
                        var searchItem = ItemsModel._itemList.ItemSearchList.FirstOrDefault(x =>
                        {
                            if (x.UID != item.UID || x.IsBatch)
                                return false;

                            if (x.IsVariant)
                                return x.Variant?.VIdx == item.VIdx;
                            return item.VIdx == 0;
                        });

                        if (searchItem != null)
                        {
                            AddPurchaseSearchEntry(searchItem, item.purchaseDetails);
                        }
                        else
                        {
                            AddPurchaseSearchEntryFromItemMaster(item);
                        }
                    }
                }
            }
            // Stored only after a non-empty rebuild, so an empty result is retried.
            prevInventoryList = invIdList;
        }
        /// <summary>
        /// Attaches the purchase row to a shared search entry and lists it once.
        /// </summary>
        private void AddPurchaseSearchEntry(ItemsSearchLibrary itemSearch, PurchaseDetails purchaseDetails)
        {
            // The entry is changed in place before the duplicate check, so when two purchase rows
            // map to one entry, the later row's details stay.
            itemSearch.purchaseDetails = purchaseDetails;
            if (_filterListNameSearch.Contains(itemSearch)) { return; }
            _filterListNameSearch.Add(itemSearch);
        }

        /// <summary>
        /// Builds a search entry from the item master for a purchase row that no existing search
        /// entry matches.
        /// </summary>
        private void AddPurchaseSearchEntryFromItemMaster(BatchKey item)
        {
            var itemMain = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == item.UID);
            if (itemMain == null) return;

            var entry = new ItemsSearchLibrary
            {
                Item = itemMain.ShallowCopy(true),
                UID = itemMain.uidx,
                IsMain = true,
                Name = itemMain.Name,
                Barcode = itemMain.code,
                HSN = itemMain.NameAli,
                porc = itemMain.porc,
                purchaseDetails = item.purchaseDetails
            };

            // VIdx above 0 marks a variant; SubName starts as the variant name.
            if (item.VIdx > 0)
            {
                entry.IsVariant = true;
                entry.SubName = item.VName;
                entry.Variant = new ItemMoreVariant { VIdx = item.VIdx, VName = item.VName, BatchNo = item.BatchNo };
            }

            if (!string.IsNullOrEmpty(item.BatchNo))
            {
                entry.IsBatch = true;
                entry.Batch = new BatchDetails { BatchNo = item.BatchNo, Exp = item.Exp, Mfg = item.Mfg };
                // Example: variant "Red" with batch "B7" gives "Red (B7)"; no variant gives
                // "Batch# : B7".
                entry.SubName = string.IsNullOrEmpty(entry.SubName)
                    ? "Batch# : " + item.BatchNo
                    : entry.SubName + " (" + item.BatchNo + ")";
            }

            // Skips adding when an entry with the same UID, batch number and variant index is
            // already listed.
            var exists = _filterListNameSearch.Any(x =>
                x.UID == entry.UID && x.Batch?.BatchNo == entry.Batch?.BatchNo && x.Variant?.VIdx == entry.Variant?.VIdx);

            if (!exists)
            {
                _filterListNameSearch.Add(entry);
            }
        }

        /// <summary>
        /// Filters the purchase-derived entries by the typed name or code and shows the results in
        /// tempData's popup.
        /// </summary>
        public async Task SearchName()
        {

            // An empty search clears the staged line through tempData.Dispose.
            if (string.IsNullOrEmpty(tempData.NameSearch))
            {
                tempData.Dispose();
                return;
            }
            // In all-items mode this search does nothing.
            if (ShowAllItems) { return; }

            var SearKeyValue = PelbeVanDb.MEs(tempData.NameSearch);
            // The candidate list is rebuilt before matching, so newly ticked purchases are
            // included.
            await ReloadPreviousItemsSearch();

            var centralPrefix = PelbevanPref._orgRules.CentralBarcodePrefix;
            // A configured central barcode prefix is cut off; otherwise "$" codes of length 11 or
            // 10 are reduced to the digits after "$".
            if (!string.IsNullOrEmpty(centralPrefix) && SearKeyValue.StartsWith(centralPrefix))
                SearKeyValue = SearKeyValue[centralPrefix.Length..];
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 11)
            {
                // Example: "$0012345678" gives "00123"; its leading zero is dropped and "0123"
                // goes through ConvertToInt and back to text.
                string code = SearKeyValue.Substring(1, 5);
                if (code.StartsWith("0")) { code = ZendeRixHelper.ConvertToInt( code.Substring(1)).ToString(); }
                SearKeyValue = code;
            }
            else if (SearKeyValue.StartsWith("$") && SearKeyValue.Length == 10)
            {
                // Example: "$012345678" gives "0123"; "123" goes through ConvertToInt and back to
                // text.
                string code = SearKeyValue.Substring(1, 4);
                if (code.StartsWith("0")) { code = ZendeRixHelper.ConvertToInt(code.Substring(1)).ToString(); }
                SearKeyValue = code;
            }


            // Names starting with the text come first, in name order.
            var startsWithList = _filterListNameSearch
            .Where(x => x.Name.ToUpper().StartsWith(SearKeyValue.ToUpper()))
            .OrderBy(y => y.Name).AsQueryable();

            // Next come names containing the text, a UID equal to it, or a hit in ItemSearchCaps;
            // names that start with the text are excluded because they are already listed first.
            var containsList = _filterListNameSearch
                .Where(x =>
                    (x.Name.ToUpper().Contains(SearKeyValue.ToUpper()) ||
                    x.UID.ToUpper() == SearKeyValue ||
                    x.ItemSearchCaps.Contains(SearKeyValue.ToUpper())) && !x.Name.ToUpper().StartsWith(SearKeyValue.ToUpper()))
                .OrderBy(x => x.Name).AsQueryable();

            // Child entries, service types, subscriptions, rentals and packages cannot be returned
            // and are removed.
            ListNameSearch = startsWithList.Concat(containsList).Where(x=> !x.IsChild && !x.porc.IsServiceType() && x.porc != ItemsType.Subscription && x.porc != ItemsType.Rental&&x.porc != ItemsType.package);

            bool hasListNameSearch = ListNameSearch != null && ListNameSearch.Any();

            // The popup opens only when at least one result remains.
            tempData.UpdateListNameSearch(ListNameSearch ?? Enumerable.Empty<ItemsSearchLibrary>());
            tempData.ItemSearchPopup = hasListNameSearch;
            tempData.SelectFromList = false;
            OnPropertyChanged(nameof(ListNameSearch));

        }



        /// <summary>
        /// Loads an existing return line into tempData for editing and removes it from Data while
        /// it is being edited.
        /// </summary>
        public void PurchaseReturnEdit(InventoryData data)
        {

            data.IsPurchaseEdit = true;
            data.AllowCalcs = false;
            data.AllowSearch = false;
            data.UIDSearch = data.Item.code;
            data.NameSearch = data.Item.Name;
            // Flags and search text are set on data before copying so tempData starts in edit
            // mode, and the search hook is re-pointed at the new tempData.
            tempData = data.ShallowCopy();
            EnsureTempDataSearchHook();
            tempData.Item.Name = data.Item.Name;//To prevent canceling mode in searching item name.
            // The line is matched by UniqueID and leaves Data, so totals refresh without it.
            Data.Remove(x => x.UniqueID == tempData.UniqueID);

            OnDataChanged();
            // Calculations are re-enabled only after the copy and removal.
            tempData.AllowCalcs = true;
            tempData.IsPurchaseEdit = true;
            data.AllowPredictPurchaseAmount = true;
            data.IsItemSelected = true;
            tempData.IsItemSelected = true;
            data.ItemSearchPopup = false;
        }
        
        public int ItemListSelectedIndex { get;  set; }

        /// <summary>
        /// Validates the staged quantity, then saves an edited line or adds a new one, and clears
        /// the search state.
        /// </summary>
        public async Task<bool> AddPurchaseReturn()
        {
            // The callback runs first, so any pending quantity entry is in tempData before the
            // zero check.
            CommitEntryPurchaseQty?.Invoke();
            if (tempData.PurchaseQty == 0)
            {
                MessageBox2.GetService().Alert("Please enter Quantity");
                return false;
            }
            // Edit mode decides whether the line replaces the one removed by PurchaseReturnEdit or
            // is appended.
            if (tempData.IsPurchaseEdit)
            {
                await SaveEditedData();
            }
            else
            {
                await AddData();
            }
            NameSearchAllItem = string.Empty;
            // Null runs OnItemsSearchLibraryChanged, which only raises the change.
            ItemsSearch = null!;
            OnDataChanged();
            return true;
        }

        public void PurchaseReturnAdd(InventoryData data)
        {
            
        }

        
        /// <summary>
        /// Both sides of the variant join in ReloadPreviousItemsSearch are wrapped with this.
        /// </summary>
        internal static string CollateUnicode(string expr) => PelbeVanDb.CollateUnicode(expr);

        public IAsyncCommand SavePurchaseReturnCommand
        {
            get
            {
                // After a successful save the shared token is cancelled.
                return new RelayCommandAsync(async (e) => { if (await SavePurchaseReturn()) { await CancellationToken.CancelAsync(); } });
            }
        }
        public IAsyncCommand SavePrintPurchaseReturn
        {
            get
            {
                return new RelayCommandAsync(async (e) =>
                {
                    // _isSaving stops a second save-and-print from starting while one is still
                    // running.
                    if (_isSaving) { return; }
                    _isSaving = true;
                    if (await SavePurchaseReturn(true)) { await CancellationToken.CancelAsync(); }
                    _isSaving = false;
                });
            }
        }
       
        bool _isSaving;
        /// <summary>
        /// Saves the return as one SQL batch and, on success, updates stock, account balances,
        /// logs, Zatca and printing, then clears the screen; returns true only when the batch
        /// succeeded.
        /// </summary>
        public async Task<bool> SavePurchaseReturn(bool print = false)
        {
            string invNo = ""; string _sql = ""; int invId = 0; bool success = false;
            // Empty returns are refused, as are wallet returns without a supplier.
            if (Data.Count == 0) { MessageBox2.GetService().Alert("Purchase list is empty!", "Empty list"); return false; }
            if (invMore.XWallet && SupplierX == null) { MessageBox2.GetService().Alert("Please select any Supplier", "Supplier was null"); return false; }
            // Eligibility is recomputed here because lines or ticks may have changed since the
            // payment dialog; an ineligible refund is turned into wallet.
            await UpdateRefundEligibilityAsync();
            if (!CanSelectRefund)
            {
                invMore.XWallet = true;
                invMore.XRefund = false;
            }
            // A refund needs a bank account selected.
            if (invMore.XRefund && invMore.BankId == "") { MessageBox2.GetService().Alert("Please select any account", "Account was null"); return false; }
            // Ticked purchases replace the stored list; with none ticked, the earlier list is
            // kept.
            if (PurchaseList.Any(x => x.IsSelected))
            {
                invMore.Orderx.ReturnPurchases = PurchaseList.Where(x => x.IsSelected).Select(x => x.InvNo).ToList();
            }
            // With exactly one linked purchase, lines without a RetInvNo are tied to it.
            if (invMore.Orderx.ReturnPurchases.Count == 1)
            {
                string returnInvNo = invMore.Orderx.ReturnPurchases[0];
                foreach (var returnLine in Data)
                {
                    if (string.IsNullOrWhiteSpace(returnLine.InvDataMore?.RetInvNo))
                    {
                        returnLine.InvDataMore!.RetInvNo = returnInvNo;
                    }
                }
            }
            // An empty InvId means a new return, which gets the next return number; otherwise the
            // existing id and number are reused.
            if (invMore.InvId == "") { (invId, invNo) = await PelbeVanInventoryHelper.SetPurchaseNo(PurchaseMode.Return); } else { invId = ZendeRixHelper.ConvertToInt(invMore.InvId); invNo = invMore.InvNo; }
            // The statements are joined into one string and run together by MySQLWorkAsync:
            // variant stock changes, inventory rows, more-details and account transactions.
            _sql += VariantStockAdjSql(invNo,"PurchaseReturn");
            _sql += await GenerateInventorySql(invId, invNo, PurchaseMode.Return);
            _sql += "\n" + GenerateMoreDetailsSql(invNo, true);
            _sql += "\n" + await GenerateAcctransactionSql(invNo, true);
            // The old account lines are read before the write so their effect can be reversed
            // afterwards.
            var oldPurchaseReturnTrx = await PelbeVanAccountBalanceHelper.FetchPurchaseAcctransactionLinesAsync(invNo, true);
            if (await PelbeVanDb.MySQLWorkAsync(_sql))
            {
                MessageBox2.GetService().ShowS("Purchase return Successfully");
                await ReloadStockAvailable();
                var newPurchaseReturnTrx = await PelbeVanAccountBalanceHelper.FetchPurchaseAcctransactionLinesAsync(invNo, true);
                // Balances apply the change: old lines with -1, then new lines with +1, so
                // re-saving an edited return does not count it twice.
                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(oldPurchaseReturnTrx, -1);
                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(newPurchaseReturnTrx, 1);
                PelbeVanItemHelper.InsertUserLogs(invNo, invMore.Total, _purchaseMode.ToString(), "inventory", _purchaseMode.ToString(), IsEdit);
                if (EInvoiceVMStatic._EInvoiceVM.IsKSA) { await UpdateZatcaInfo(invNo, "PurchaseReturn"); }
                if (print) { await PrintBulid.PrintPurchaseBill("PurchaseReturn", PrinterName!, "inventory", invNo ,false,false); }
                // The draft, staged line and lines are cleared before the window closes.
                ClearPersistedDraft();
                Dispose2();
                ActiveWindowClose?.Invoke();
                success = true;
            }
            return success;
        }

        
        /// <summary>
        /// Generates the Zatca e-invoice for a saved return and stores the result and the
        /// previous-invoice hash chain data.
        /// </summary>
        public async Task UpdateZatcaInfo(string invNo, string mode)
        {
            if (!EInvoiceVMStatic._EInvoiceVM.IsKSA)
            {
                MessageBox2.GetService().Alert($"Activate E-Invoice in settings to upload e-invoice to portal.", "E-Invoice is not activated.");
                return;
            }
            // The CSID is set up on first use; if it is still missing the upload stops.
            if (ZatcaHelper._csidReponse == null) { await ZatcaHelper.InitializeCSR(); }
            if (ZatcaHelper._csidReponse == null) { MessageBox2.GetService().Alert("E-Invoice not added to zatca portal", "E-Invoice not added", MessageType.Error); return; }
            // Each submission gets a new UUID, and InvId is set to the return number before
            // generation.
            invMore.ShipmentX.Zatca.UUID = $"{Guid.NewGuid()}";
            invMore.InvId = invNo;
            if (!await ZatcaHelper.GenerateEinvoice(this))
            {
                MessageBox2.GetService().Alert("Invoice not submitted to Zatca", "Something went wrong!");
                return;
            }
            // invMore is serialized after generation, so it includes the Zatca fields just filled
            // in.
            var MoreDetails = JsonConvert.SerializeObject(invMore, ZendeRixHelper.JsonSettings);
            var pih = JsonConvert.SerializeObject(new ZatcaPIH { PrevInvHash = invMore.ShipmentX.Zatca.InvoiceHash, PrevSerialNo = invMore.ShipmentX.Zatca.SerialNumber }, ZendeRixHelper.JsonSettings);
            // Without an invoice hash nothing is stored, and the hash chain keeps its previous
            // value.
            if (string.IsNullOrEmpty(invMore.ShipmentX.Zatca.InvoiceHash)) { MessageBox2.GetService().Debug("Unable to save PIH in pelbevan_pref", "UpdateZatcaInfo"); return; } 
            // The new hash and serial are saved as ZatcaPIH for the next invoice, in the same
            // batch as the return's updated more-details row.
            _ = await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("ZatcaPIH", PelbeVanDb.MEs(pih))
                +$" UPDATE `moredetails` SET `MoreDetails` ='{PelbeVanDb.MEs(MoreDetails)}'  WHERE `Table`='inventory' and `RefNo`='{invNo}' and `mode`='{mode}'; ");
        }

      
        /// <summary>
        /// Clears the staged line and search fields; clearing SearchBill reloads the purchase list
        /// when it had text.
        /// </summary>
        public void CancelAdd()
        {
            tempData.Dispose();
            NameSearchAllItem = "";
            ItemsSearch = null!;
            SearchBill = "";
        }
        
        /// <summary>
        /// Full reset after save: staged entry, lines, then Dispose.
        /// </summary>
        public void Dispose2()
        {
            CancelAdd();
            Data.Clear();
            Dispose();
        }
    }
}
