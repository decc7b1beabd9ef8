/*
 * Holds the state behind the sales screens: a booking search form, the live list of current orders
 * with counts per order type, a pair of invoice search keys, and much of the bill model with its
 * lines, discounts and draft file. Every class raises PropertyChanged from its setters only when
 * the new value differs from the old one, so bindings refresh only on real changes. In
 * CurrentOrdersList the counts are worked out from curData each time they are read, and AddcurData
 * and ClearcurData announce them again. In InvoiceMainDatas, adding an item either merges it into
 * a matching bill line or appends a copy with the next serial number, then refreshes totals and
 * writes a JSON draft when drafting is on. The four discount properties share one guard flag, so
 * setting one can update the others without re-entering their setters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Markup;
using static ZendeRix.cs.PelbeVanInvoiceHelper2;
using Timer = System.Timers.Timer;
using static ZendeRix.Models.SalesModel.SalesModelStatic;

namespace ZendeRix.Models
{
    namespace SalesModel
    {
        public partial class BookingSearchModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Both dates start at today's date at midnight, so a new search covers only the
            /// current day until they are changed.
            /// </summary>
            private DateTime _dateFrom = DateTime.Today;
            private DateTime _dateTo = DateTime.Today;
            private string _billStatus = "";
            private string _orderBy = "";
            private string _searchBooking = "";
            /// <summary>
            /// Starts on, so the date range applies unless the user turns it off.
            /// </summary>
            private bool _dateToDate = true;
            private string _billFormat = "";
            private string _CheckDetails = "";
            private string _CheckDetailsValue = "";
            /// <summary>
            /// Captured once when the object is built and keeps the time of day, unlike the two
            /// date fields.
            /// </summary>
            DateTime _currentD = DateTime.Now;

            public BookingSearchModel()
            {

            }

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name, so each setter below raises
            /// its own name without writing it out.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new(propertyName));

            /// <summary>The period searched (used when DateToDate is on).</summary>
            public DateTime DateFrom { get => _dateFrom; set { if (_dateFrom == value) return; _dateFrom = value; OnPropertyChanged(); } }
            public DateTime DateTo { get => _dateTo; set { if (_dateTo == value) return; _dateTo = value; OnPropertyChanged(); } }
            public bool DateToDate { get => _dateToDate; set { if (_dateToDate == value) return; _dateToDate = value; OnPropertyChanged(); } }
            /// <summary>The booking state, the sort, and the text searched.</summary>
            public string BillStatus { get => _billStatus; set { if (_billStatus == value) return; _billStatus = value ?? ""; OnPropertyChanged(); } }
            /// <summary>
            /// The string setters store null as "", so readers never get null back. The equality
            /// check runs before that swap, so assigning null to an empty field stores "" again and
            /// still raises the event.
            /// </summary>
            public string OrderBy { get => _orderBy; set { if (_orderBy == value) return; _orderBy = value ?? ""; OnPropertyChanged(); } }
            public string SearchBooking { get => _searchBooking; set { if (_searchBooking == value) return; _searchBooking = value ?? ""; OnPropertyChanged(); } }
            public string BillFormat { get => _billFormat; set { if (_billFormat == value) return; _billFormat = value ?? ""; OnPropertyChanged(); } }
            /// <summary>The detail the search looks in (a JSON field) and the value it must have.</summary>
            public string CheckDetails { get => _CheckDetails; set { if (_CheckDetails == value) return; _CheckDetails = value ?? ""; OnPropertyChanged(); } }
            public string CheckDetailsValue { get => _CheckDetailsValue; set { if (_CheckDetailsValue == value) return; _CheckDetailsValue = value ?? ""; OnPropertyChanged(); } }
            /// <summary>The time the search was made.</summary>
            public DateTime CurrentD { get => _currentD; set { if (_currentD == value) return; _currentD = value; OnPropertyChanged(); } }
        }
        /// <summary>
        /// Keeps the loaded current orders and the per-type counters shown next to them; the plain
        /// counts are computed from curData on each read rather than stored.
        /// </summary>
        public class CurrentOrdersList : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new(propertyName));
            }
            /// <summary>
            /// Publicly settable, but replacing the collection raises no notice, so the count
            /// bindings refresh only through AddcurData and ClearcurData.
            /// </summary>
            public ObservableCollection<CurOrders> curData { get; set; } = new();
            /// <summary>
            /// After each add it announces all ten count names so bound labels re-read them. The
            /// five names ending in 1 are plain stored strings, so announcing them only redisplays
            /// whatever was last assigned to them.
            /// </summary>
            public void AddcurData(CurOrders dt)
            {
                this.curData.Add(dt);

                OnPropertyChanged("AllDataCount");
                OnPropertyChanged("TableDataCount");
                OnPropertyChanged("DeliveryDataCount");
                OnPropertyChanged("TakeawayDataCount");
                OnPropertyChanged("OnlineDataCount");
                OnPropertyChanged("AllDataCount1");
                OnPropertyChanged("TableDataCount1");
                OnPropertyChanged("DeliveryDataCount1");
                OnPropertyChanged("TakeawayDataCount1");
                OnPropertyChanged("OnlineDataCount1");
            }
            /// <summary>
            /// Announces only the five computed counts, not the five stored ones ending in 1.
            /// </summary>
            public void ClearcurData()
            {
                this.curData.Clear();
                OnPropertyChanged("AllDataCount");
                OnPropertyChanged("TableDataCount");
                OnPropertyChanged("DeliveryDataCount");
                OnPropertyChanged("TakeawayDataCount");
                OnPropertyChanged("OnlineDataCount");
            }
            public bool AlreadyLoading { get; set; }
            public bool OrderLoadMore { get; set; }
            /// <summary>
            /// Emptied by Dispose.
            /// </summary>
            public List<string> ordertypex { get; set; } = new List<string>();
            /// <summary>
            /// Changing this value starts a fresh order load straight from the setter.
            /// </summary>
            public bool RefDesc
            {
                get
                {
                    return _RefDesc;
                }

                set
                {
                    if (_RefDesc == value) return;
                    _RefDesc = value;
                    OnPropertyChanged("RefDesc");
                    // The returned task is not awaited, so the setter returns before the reload
                    // ends, and any exception stays inside the discarded task.
                    LoadOrderList();
                }
            }
            private bool _RefDesc;
            public bool showAll { get; set; }
            private bool _showMoreBtn;
            public bool showMoreBtn
            {
                get
                {
                    return _showMoreBtn;
                }
                set
                {
                    if (_showMoreBtn == value) return;
                    _showMoreBtn = value;
                    OnPropertyChanged("showMoreBtn");
                }
            }
            public bool clearList { get; set; }
            /// <summary>The order list was loaded at least once (a refresh before that does nothing).</summary>
            public bool HasLoadedOnce { get; set; }
            /// <summary>
            /// Starts at the moment the list object is built.
            /// </summary>
            private DateTime _CurrentTime = DateTime.Now;
            public DateTime CurrentTime
            {
                get
                {
                    return _CurrentTime;
                }

                set
                {
                    if (_CurrentTime == value) return;
                    _CurrentTime = value;
                    OnPropertyChanged("CurrentTime");
                }
            }
            /// <summary>
            /// Gives "" rather than "0" for an empty list, so a badge shows nothing; with three
            /// orders it gives "3".
            /// </summary>
            public string AllDataCount
            {
                get
                {
                    return curData.Count() != 0 ? curData.Count().ToString() : "";
                }
            }
            public string TableDataCount
            {
                get
                {
                    // Matches the exact, case-sensitive text "Table Order" and walks the whole
                    // list on every read. Each order needs moredetails and Orderx set, or the
                    // lambda cannot reach orderType.
                    var x = curData.Where(x => x.moredetails.Orderx.orderType == "Table Order").Count();
                    return x != 0 ? x.ToString() : "";
                }
            }
            public string DeliveryDataCount
            {
                get
                {
                    // Same rule as the table count, for the text "Home Delivery".
                    var x = curData.Where(x => x.moredetails.Orderx.orderType == "Home Delivery").Count();
                    return x != 0 ? x.ToString() : "";
                }
            }
            public string TakeawayDataCount
            {
                get
                {
                    // Same rule, for the text "Take Away".
                    var x = curData.Where(x => x.moredetails.Orderx.orderType == "Take Away")
                           .Count();
                    return x != 0 ? x.ToString() : "";
                }
            }
            public string OnlineDataCount
            {
                get
                {
                    // Same rule, for the text "Online Order".
                    var x = curData.Where(x => x.moredetails.Orderx.orderType == "Online Order")
                           .Count();
                    return x != 0 ? x.ToString() : "";
                }
            }
            /// <summary>
            /// These five are assigned from outside and are not derived from curData.
            /// </summary>
            public string AllDataCount1 { get; set; }

            public string TableDataCount1 { get; set; }

            public string DeliveryDataCount1 { get; set; }

            public string TakeawayDataCount1 { get; set; }

            public string OnlineDataCount1 { get; set; }
            /// <summary>
            /// Resets the flags on _curOrders rather than on this object's own properties, then
            /// awaits the shared reload and returns its result.
            /// </summary>
            public async Task<bool> LoadOrderList()
            {
                _curOrders.AlreadyLoading = false;
                _curOrders.clearList = true;
                var loaded = await cs.PelbeVanInvoiceHelper.ReloadOrders();
                // Set after the await whatever the result, so a reload that returns false still
                // counts as loaded; if ReloadOrders throws, the flag stays unchanged.
                HasLoadedOnce = true;
                return loaded;
            }

            /// <summary>
            /// Resets the list for reuse instead of releasing resources. ClearcurData raises the
            /// count notices, and showMoreBtn goes through its setter, so it is announced only if
            /// it was true.
            /// </summary>
            public void Dispose()
            {
                AlreadyLoading = false;
                ClearcurData();
                ordertypex.Clear();
                showAll = false;
                showMoreBtn = false;
                clearList = false;
            }
        }
        /// <summary>
        /// Holds the text typed into two invoice search boxes; Dispose empties both.
        /// </summary>
        public class InvoiceSearch : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new(propertyName));
            }
            private string _SearchKey = "";
            public string SearchKey
            {
                get
                {
                    return _SearchKey;
                }

                set
                {
                    if (_SearchKey == value) return;
                    // Unlike the booking search strings, null is stored here as given.
                    _SearchKey = value;
                    OnPropertyChanged("SearchKey");
                }
            }
            private string _SearchUnclosedKey = "";
            public string SearchUnclosedKey
            {
                get
                {
                    return _SearchUnclosedKey;
                }

                set
                {
                    if (_SearchUnclosedKey == value) return;
                    _SearchUnclosedKey = value;
                    OnPropertyChanged("SearchUnclosedKey");
                }
            }

            /// <summary>
            /// Goes through the setters so bound search boxes are emptied as well.
            /// </summary>
            public void Dispose()
            {
                SearchKey = "";
                SearchUnclosedKey = "";
            }
        }
#pragma warning disable MVVMTK0034
        public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
        {
            private bool _isKOTReprintShown;
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new(propertyName));
            }
            /// <summary>
            /// Besides notifying, the setter sets UI.BtnSaveBill to the negation of the new value
            /// before raising the event, so the save button is off exactly while a save is running.
            /// </summary>
            private bool _IsSaving;
            public bool IsSaving
            {
                get
                {
                    return _IsSaving;
                }
                set
                {
                    if (_IsSaving == value) return;
                    _IsSaving = value;
                    UI.BtnSaveBill = !_IsSaving;
                    OnPropertyChanged("IsSaving");
                }
            }
            /// <summary>
            /// The getter creates an InvoiceSearch on first read, so SearchTemp does not return
            /// null; that first creation raises no notice.
            /// </summary>
            private InvoiceSearch _SearchKey;
            public InvoiceSearch SearchTemp
            {
                get
                {
                    return _SearchKey ?? (_SearchKey = new InvoiceSearch());
                }
                set
                {
                    if (_SearchKey == value) return;
                    _SearchKey = value;
                    OnPropertyChanged("SearchTemp");
                }
            }
            /// <summary>
            /// Created on first read like SearchTemp; JsonIgnore keeps it out of the draft file
            /// that SaveToDraft writes.
            /// </summary>
            private InvoiceVM _VM;
            [JsonIgnore]
            public InvoiceVM VM
            {
                get
                {
                    return _VM ?? (_VM = new InvoiceVM());
                }
                set
                {
                    if (_VM == value) return;
                    _VM = value;
                    OnPropertyChanged("VM");
                }
            }
            public IEnumerable<ItemsModel.ItemsMain> filterList { get; set; }

            /// <summary>
            /// Reads through to the shared cost-centre list on each access; nothing is copied, and
            /// JsonIgnore keeps it out of the draft.
            /// </summary>
            [JsonIgnore]
            public ObservableCollection<Costcentre> CostCenterList
            {
                get
                {
                    return PelbevanPref._CostCentreList.Data;
                }
            }
            /// <summary>
            /// Reads through to the shared branch location list. With no setter, ReloadLocationList
            /// is the way to make bindings fetch it again after that list changes.
            /// </summary>
            [JsonIgnore]
            public List<ItemsModel.LocationModel> _BranchLocationList
            {
                get
                {
                    return ItemsModel._locationList.BranchLocations;
                }
            }
            public void ReloadLocationList()
            {
                OnPropertyChanged("_BranchLocationList");
            }
            /// <summary>
            /// This private field has the same name as its type; the public _InvoiceData property
            /// wraps it.
            /// </summary>
            private InvoiceData InvoiceData;
            [JsonIgnore]
            public InvoiceData _InvoiceData
            {
                get
                {
                    if (InvoiceData == null)
                    {
                        InvoiceData = new InvoiceData();
                        // The item entry box edits the bill's entry line.
                        ItemSearchVM.Line = InvoiceData;
                    }
                    return InvoiceData;
                }
                set
                {
                    // Any new instance, null included, is also handed to ItemSearchVM.Line. After
                    // null is assigned, the next read builds a fresh line and links that one
                    // instead.
                    if (InvoiceData == value) return;
                    InvoiceData = value;
                    ItemSearchVM.Line = value;
                    OnPropertyChanged("_InvoiceData");
                }
            }
            /// <summary>
            /// Created on first read; AddData and the merge path in the item add both assign the
            /// line just added or grown here.
            /// </summary>
            private InvoiceData _SelectedData;
            [JsonIgnore]
            public InvoiceData SelectedData
            {
                get
                {
                    return _SelectedData ?? (_SelectedData = new InvoiceData());
                }
                set
                {
                    if (_SelectedData == value) return;
                    _SelectedData = value;
                    OnPropertyChanged("SelectedData");
                }
            }
            public bool dateChange { get; set; }

            /// <summary>
            /// Merges a stock record into PreviousStockAvailable keyed by UID, Variant_id, Loc_id
            /// and Batch_id. On a match the four stock figures are added into the existing record
            /// (existing Stock_in 5 plus incoming 3 gives 8) and the passed object is dropped.
            /// Otherwise the passed object itself is stored.
            /// </summary>
            public void AddPreviousStockAvailable(StockAvailableModel stockAvailable)
            {
               var AvailableStockFromDate = PreviousStockAvailable.FirstOrDefault(x => x.UID == stockAvailable.UID && x.Variant_id == stockAvailable.Variant_id && x.Loc_id == stockAvailable.Loc_id && x.Batch_id == stockAvailable.Batch_id);
                if (AvailableStockFromDate != null)
                {
                    AvailableStockFromDate.Stock_in += stockAvailable.Stock_in;
                    AvailableStockFromDate.Stock_out += stockAvailable.Stock_out;
                    AvailableStockFromDate.Stock_in_hold += stockAvailable.Stock_in_hold;
                    AvailableStockFromDate.Stock_out_hold += stockAvailable.Stock_out_hold;
                }
                else
                {
                    PreviousStockAvailable.Add(stockAvailable);
                }
                OnPropertyChanged("PreviousStockAvailable");

            }
            /// <summary>
            /// Outside job-card mode this returns null. In job-card mode each read builds a new
            /// collection of the service lines, so edits to Data show up only after
            /// InputChangeDataJobCard announces it again.
            /// </summary>
            public ObservableCollection<InvoiceData> DataJobCardService 
            {
                get
                {
                    if (BillMode != Constants.BillMode.JobCard) return null;

                        return new ObservableCollection<InvoiceData>(Data.Where(x => x.moreDetails.porc == Constants.ItemsType.service));

                }
            }
            /// <summary>
            /// The complement of the service list: every line whose porc is not service, built anew
            /// on each read.
            /// </summary>
            public ObservableCollection<InvoiceData> DataJobCardNonService 
            {
                get {
                    if (BillMode != Constants.BillMode.JobCard) return null; 

                        return new ObservableCollection<InvoiceData>(Data.Where(x => x.moreDetails.porc != Constants.ItemsType.service));

                }
            }

            public void InputChangeDataJobCard()
            {
                OnPropertyChanged("DataJobCardService");
                OnPropertyChanged("DataJobCardNonService");
            }
            /// <summary>
            /// Reading this also raises a change for Data. The result is the largest slNo plus one,
            /// so serials 1, 4 and 2 give 5, an empty bill gives 1, and gaps are never reused.
            /// </summary>
            public int NextId
            {
                get
                {
                    OnPropertyChanged("Data");
                    if (Data.Count > 0)
                        return Data.Max(x => x.slNo) + 1;
                    else
                        return 1;
                }
            }
            /// <summary>
            /// Clears isDataAdding, then puts the line at the top or the end depending on
            /// CartOrderLastToTop. It refreshes totals and writes the draft unless the caller opts
            /// out, and finally selects the line. The object passed in is stored itself, not
            /// copied.
            /// </summary>
            public void AddData(InvoiceData DataToCopy, bool AddToDraft = true, bool RefreshUI = true)
            {
                DataToCopy.isDataAdding = false;
                if (UI.salesSettings.CartOrderLastToTop)
                {
                    Data.Insert(0, DataToCopy);
                }
                else
                {
                    Data.Add(DataToCopy);
                }
                if (RefreshUI) inputchenge();
                if (AddToDraft && AllowDrafting) SaveToDraft();
                SelectedData = DataToCopy;
            }
            /// <summary>
            /// Puts the entry line _InvoiceData on the bill. Nothing is added unless it has a uid
            /// (otherwise the user is warned) and itemdirect is true. A zero price and a new
            /// subscription each need a dialog to succeed first. Editing or ungrouped mode replaces
            /// any line with the same uniqid; otherwise a matching line is grown or a new one
            /// appended. The entry line is reset at the end.
            /// </summary>
            public async Task AddData(bool edit = false)
            {
                // All stops only at the first false, and this predicate always returns true, so it
                // works as a loop that clears lastAdded on every line.
                _ = Data.All<InvoiceData>(x =>
                {
                    x.lastAdded = false;
                    return true;
                });
                if (!String.IsNullOrEmpty(_InvoiceData.uid))
                {
                    _InvoiceData.inputchenge();
                    _InvoiceData.lastAdded = true;
                    _InvoiceData.AddedTime = DateTime.Now;
                    // When itemdirect is false the entry line is only marked and timed; it is not
                    // added and no message is shown.
                    if (itemdirect)
                    {
                        // A zero price asks the user for one unless the line is a cancel order or
                        // free of charge.
                        if (_InvoiceData.price == 0 && !_InvoiceData.CancelOrder && !_InvoiceData.moreDetails.foc)
                        {
                            double pr = await cs.PelbeVanInvoiceHelper2.GetService().ShowZeroPrice(_InvoiceData);
                            // If the dialog still gives 0 on a chargeable line, the add stops with
                            // the bill unchanged. The lastAdded marks cleared above stay cleared.
                            if (pr==0 && !_InvoiceData.moreDetails.foc) return;
                            _InvoiceData.price = pr;
                        }
                        if (!edit && _InvoiceData.Porc == Constants.ItemsType.Subscription)
                        {
                            _InvoiceData.moreDetails.SubVal = _InvoiceData.item_More.Sub.Val;
                            _InvoiceData.moreDetails.Subper = _InvoiceData.item_More.Sub.Period;
                            // Its dates are set in the subscription dialog as it goes on the bill (grouped or not); without both it stays off.
                            if (!await cs.PelbeVanInvoiceHelper2.GetService().OpenSubScriptionEditWindow(_InvoiceData)) return;
                        }
                        if (edit || UI.salesSettings.UngroupItems)
                        {
                            if (Data.Where(s => s.uniqid == _InvoiceData.uniqid).Count() > 0)
                                RemoveData(Data.Where(s => s.uniqid == _InvoiceData.uniqid).First());
                            _InvoiceData.slNo = Data.Any() == true ? (Data.Max(x => x.slNo) + 1) : 1;
                            // The bill gets a shallow copy, so the entry line stays a separate
                            // object, which Dispose1 is called on at the end.
                            AddData(_InvoiceData.ShallowCopy());  // Addded for item changes
                            // Sends the upper-cased name and a text with quantity rounded to 3
                            // places and amounts to the currency decimals. With 2 decimals,
                            // quantity 2, price 10.5 and total 21 give "2x10.5 Price:21".
                            cs.ZendeRixHelper.ToBCD(_InvoiceData.Name.ToUpper(), ($"{Math.Round(_InvoiceData.qty, 3)}x{Math.Round(_InvoiceData.PriceincTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)} Price:{Math.Round(_InvoiceData.total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}"));
                        }
                        else
                        {
                            // The AC price and order charge are applied, and totals refreshed,
                            // before the lookup, so the price compared against existing lines
                            // already includes them.
                            AddACPrice();
                            AddRestOrderCharge();
                            inputchenge();
                            // A line matches only on the same uid, name, unit, price and AC, when
                            // it is not a running order and has no sub-categories, with the same
                            // booking unit. Several terms test the entry line instead of i, namely
                            // unit dimensions 1, custom slots off and no variant, so they pass or
                            // fail for every line at once. With EditItemNew on, lines whose NUE is
                            // "edit" are skipped.
                            InvoiceData? includedItem = Data.FirstOrDefault(i => i.uid == _InvoiceData.uid
                                                                                 && i.Name == _InvoiceData.Name
                                                                                 && i.qtyin == _InvoiceData.qtyin
                                                                                 && _InvoiceData.moreDetails.Dimen.L == 1
                                                                                 && _InvoiceData.moreDetails.Dimen.W == 1
                                                                                 && _InvoiceData.moreDetails.Dimen.T == 1
                                                                                 && _InvoiceData.moreDetails.Dimen.conv == 1
                                                                                 && i.price == _InvoiceData.price
                                                                                 && i.moreDetails.AC == _InvoiceData.moreDetails.AC
                                                                                 && !i.RunningOrder
                                                                                 && i.moreDetails.SCat.Count() == 0
                                                                                 && i.moreDetails.bookingX.unit == _InvoiceData.moreDetails.bookingX.unit
                                                                                 && UI.allowCustomSlots == false
                                                                                 && _InvoiceData.moreDetails.HasVarient is not true
                                                                                 && (SettingsModel._PelbevanSet.EditItemNew ? i.NUE.ToLower() != "edit" && SettingsModel._PelbevanSet.EditItemNew : true)
                                                                                 );
                            // Merging adds the new quantity to the found line, say 2 plus 3 gives
                            // 5, then copies that quantity to every line sharing its uniqid.
                            // SaveToDraft checks AllowDrafting itself.
                            if (includedItem != null && !UI.salesSettings.UngroupItems)
                            {
                                includedItem.qty += _InvoiceData.qty;
                                _ = Data.Where(i => i.uniqid == includedItem.uniqid).All((InvoiceData x) =>
                                   {
                                       x.qty = includedItem.qty;
                                       return true;
                                   }
                               );
                                if (!UI.showCart) UI.showCart = true;
                                SelectedData = includedItem;
                                SaveToDraft();
                            }
                            else
                            {
                                // A new line takes the next serial; passing false means this call
                                // does not write the draft.
                                _InvoiceData.slNo = Data.Any() == true ? (Data.Max(x => x.slNo) + 1) : 1;
                                AddData(_InvoiceData.ShallowCopy(), false);  // Addded for item changes
                                // The packing charge is added only when a new line is appended,
                                // not when one is merged.
                                AddPackingCharge();
                                if (!UI.showCart) UI.showCart = true;
                                cs.ZendeRixHelper.ToBCD(_InvoiceData.Name.ToUpper(), $"{Math.Round(_InvoiceData.qty, 3)}x{Math.Round(_InvoiceData.PriceincTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}  Price:{Math.Round(_InvoiceData.total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}");
                            }
                        }
                        // In the job-card grid the split service and non-service lists are built
                        // on read, so they are announced again here.
                        if (BillMode == Constants.BillMode.JobCard && UI.salesSettings.IsGridView)
                        {
                            InputChangeDataJobCard();
                        }
                        // Runs after either path, on the entry line only; the bill holds copies.
                        _InvoiceData.Dispose1();
                    }
                }
                else
                {
                    cs.MessageBox2.GetService().ShowI("Select an Item First", "");
                }
            }
            /// <summary>
            /// Removes by reference; refreshing and drafting can be turned off by the caller, for
            /// example during bulk changes.
            /// </summary>
            public void RemoveData(InvoiceData DataToRemove, bool AddToDraft = true, bool RefreshUI = true)
            {
                Data.Remove(DataToRemove);
                if (RefreshUI) inputchenge();
                if (AddToDraft && AllowDrafting) SaveToDraft();
            }

            /// <summary>
            /// Totals are always refreshed. Instead of saving an empty bill, the draft file is
            /// deleted.
            /// </summary>
            public void ClearData(bool AddToDraft = true)
            {
                Data.Clear();
                inputchenge();
                if (AddToDraft && AllowDrafting) DeleteDraft();
            }
            /// <summary>
            /// Read live from the runtime sales settings on each access, so turning drafting off
            /// takes effect at once.
            /// </summary>
            public bool AllowDrafting
            {
                get
                {
                    return PelbevanPref._runtime.salesSettings.InvoiceDraft;
                }
            }
            [JsonIgnore]
            public bool DraftLoaded { get; set; }
            /// <summary>
            /// Serializes this whole object, apart from JsonIgnore members, with the shared JSON
            /// settings and overwrites settings/InvoiceDraft.json relative to the working
            /// directory. WriteAllText throws if that folder does not exist. An empty bill deletes
            /// the file instead.
            /// </summary>
            public void SaveToDraft()
            {
                if (!AllowDrafting) return;
                if (Data.Any())
                {
                    var jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(this, cs.ZendeRixHelper.JsonSettings);
                    File.WriteAllText(@"settings/InvoiceDraft.json", jsonData);
                }
                else
                {
                    DeleteDraft();
                }
            }
            public void DeleteDraft()
            {
                if (!AllowDrafting) return;
                // File.Delete does nothing if the file is absent, but throws if the settings
                // folder is missing.
                File.Delete(@"settings/InvoiceDraft.json");
            }
            public bool IsKOTReprintShown
            {
                get
                {
                    return _isKOTReprintShown;
                }
                set
                {
                    if (_isKOTReprintShown == value) return;
                    _isKOTReprintShown = value;
                    OnPropertyChanged("IsKOTReprintShown");
                }
            }
            /// <summary>
            /// Both temporary-list helpers refresh totals right away; no draft is written for
            /// DataTemp.
            /// </summary>
            public void AddDataTemp(InvoiceData DataToCopy)
            {
                DataTemp.Add(DataToCopy);
                inputchenge();
            }

            public void RemoveDataTemp(InvoiceData DataToCopy)
            {
                DataTemp.Remove(DataToCopy);
                inputchenge();
            }
            /// <summary>
            /// Uses All with an always-true predicate to visit every line and run its own
            /// AdditionalSum.
            /// </summary>
            public void AdditionalSum()
            {
                _ = Data.All(x =>
                {
                    x.AdditionalSum();
                    return true;
                });
            }
            /// <summary>
            /// Sums the raw line taxes, then rounds once to the currency decimals with halves away
            /// from zero. With 2 decimals, 1.125 plus 2.0 gives 3.125, which becomes 3.13; lines
            /// are not rounded one by one.
            /// </summary>
            public double TaxAmtSum
            {
                get
                {
                    return Math.Round(Data.Sum(x => x.TaxAmt), PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                }
            }
            /// <summary>
            /// Same rounding as TaxAmtSum, with each line's cess added to its tax before summing.
            /// </summary>
            public double TaxAmtSumIncCess
            {
                get
                {
                    return Math.Round(Data.Sum(x => x.TaxAmt + x.CessAmt), PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                }
            }
            /// <summary>
            /// Writes the backing field directly, skipping the setter, so no discount is spread and
            /// no notice is raised; loadFinalBillAmt raises the notice later.
            /// </summary>
            public void UpdateFinalBillingAmount()
            {
                _finalBillingAmount = totalSumRound + Shipmentx.cardFeeAmt;
            }

            private bool _unclosedWindowOpen;
            public bool UnclosedWindowOpen
            {
                get
                {
                    return _unclosedWindowOpen;
                }
                set
                {
                    if (_unclosedWindowOpen == value) return;
                    _unclosedWindowOpen = value;
                    OnPropertyChanged("UnclosedWindowOpen");
                }
            }
            /// <summary>
            /// One flag shared by the four discount setters: while one runs, any nested assignment
            /// to another made by UpdateOthers or ApplyFlatDiscount returns at once, so the values
            /// cannot ping-pong.
            /// </summary>
            private bool _isUpdatingTotalDiscount = false;

            private double _discountWithoutTax;
            public double DiscountWithoutTax
            {
                get
                {
                    return _discountWithoutTax;
                }

                set
                {
                    // The setter returns on the guard or an equal value. Otherwise it stores the
                    // value, lets UpdateOthers work out the other three from this one, spreads the
                    // flat discount over the lines and notifies only this property.
                    if (_isUpdatingTotalDiscount || _discountWithoutTax == value) return;
                    _isUpdatingTotalDiscount = true;
                    _discountWithoutTax = value;
                    UpdateOthers("DiscountWithoutTax");
                    ApplyFlatDiscount();
                    OnPropertyChanged("DiscountWithoutTax");
                    _isUpdatingTotalDiscount = false;
                }
            }
            private double _discountWithTax;
            public double DiscountWithTax
            {
                get
                {
                    return _discountWithTax;
                }

                set
                {
                    // Same order of steps as DiscountWithoutTax, starting from the amount that
                    // includes tax.
                    if (_isUpdatingTotalDiscount || _discountWithTax == value) return;
                    _isUpdatingTotalDiscount = true;
                    _discountWithTax = value;
                    UpdateOthers("DiscountWithTax");
                    ApplyFlatDiscount();
                    OnPropertyChanged("DiscountWithTax");
                    _isUpdatingTotalDiscount = false;
                }
            }
            private double _discountPercentage;
            public double DiscountPercentage
            {
                get
                {
                    return _discountPercentage;
                }

                set
                {
                    if (_isUpdatingTotalDiscount || _discountPercentage == value) return;
                    _isUpdatingTotalDiscount = true;
                    // Capped at 100 first, then at the user's limit when discounts are restricted.
                    // With a 10% limit, 25 becomes 10 after an alert, and 150 becomes 100 and then
                    // 10. Negative values are not clamped here.
                    _discountPercentage = Math.Min(100, value);
                    if (PelbevanPref._accessLimit.sales.salesDiscount && PelbevanPref._accessLimit.sales.discountLimit < _discountPercentage)
                    {
                        cs.MessageBox2.GetService().Alert($"You are not allowed to give more than {PelbevanPref._accessLimit.sales.discountLimit}% discount.", "Access Denied", Constants.MessageType.Notification);
                        _discountPercentage = PelbevanPref._accessLimit.sales.discountLimit;
                    }
                    UpdateOthers("DiscountPercentage");
                    ApplyFlatDiscount();
                    OnPropertyChanged("DiscountPercentage");
                    _isUpdatingTotalDiscount = false;
                }
            }
            private double _finalBillingAmount;
            public double FinalBillingAmount
            {
                get
                {
                    return _finalBillingAmount;
                }

                set
                {
                    // Same pattern as the other discount setters, so typing a target total works
                    // the discount back from it.
                    if (_isUpdatingTotalDiscount || _finalBillingAmount == value) return;
                    _isUpdatingTotalDiscount = true;
                    _finalBillingAmount = value;
                    UpdateOthers("FinalBillingAmount");
                    ApplyFlatDiscount();
                    OnPropertyChanged("FinalBillingAmount");
                    _isUpdatingTotalDiscount = false;
                }
            }
            public void loadFinalBillAmt()
            {
                OnPropertyChanged("FinalBillingAmount");
            }
            /// <summary>
            /// Zeroes each line's discount and type first. Then the four totals go through their
            /// setters, so each one that was not already 0 runs UpdateOthers and ApplyFlatDiscount
            /// again.
            /// </summary>
            public void ClearDiscount()
            {
                _ = Data.All(x =>
                {
                    x.DiscountPerOnTaxable = 0;
                    x.moreDetails.discType = "";
                    x.inputchenge();
                    return true;
                });
                FinalBillingAmount = 0;
                DiscountWithoutTax = 0;
                DiscountWithTax = 0;
                DiscountPercentage = 0;
                inputchenge();
            }
            private bool _AC;
            private IList<Customer> _CustomerFilterList;
            private Customer _CustomerSelected;

            private Customer _Customerx;

            private Shipment _Shipmentx;

            
            private OrderT _Orderx;
            

            private bool _chkBill1 = false;
            private bool _chkBill2 = false;
            private bool _chkBill3 = false;
            private bool _chkBill4 = false;

            Constants.BillMode _Billmode;
            private bool _editing = false;
            private bool _UnclosedBillVis = false;
            private bool _RunningOrder = false;
            private double _CashpaidTxt = 0;
            private double _cardamt = 0;
            private double _balancetxt = 0;
            /// <summary>
            /// Static, so its value is shared by every InvoiceMainDatas instance.
            /// </summary>
            private static double _tblreturn = 0;
            #region local Invoice data manager
            private bool InvoiceLoading = false;
            #endregion
            #region Sales Common properties
            private bool _BillStatusx;
            private bool _printKOT = false;
            #endregion
            private bool _ShowBalanceWindow;
            private bool _InvoiceSaveSuccess;
            private bool _InvoiceSaveFailed;
            private bool _IsWhatsappSending = false;
            private bool _isPrinting = false;
            #region Command




            /// <summary>
            /// Each read returns a new command that runs ShowInvoiceMoreOptions with a null
            /// argument.
            /// </summary>
            public ICommand F2InvoiceBtn
            {
                get { return new RelayCommand((e) => { ShowInvoiceMoreOptions.Execute(null); }); }
            }
            #endregion

            /// <summary>
            /// The split order is a deep copy emptied with ClearData using its default, so when
            /// drafting is on this also deletes settings/InvoiceDraft.json, the same path the main
            /// bill drafts to.
            /// </summary>
            public void NewSplitOrders()
            {
                var splitOrder = DeepCopy();
                splitOrder.ClearData();
                // Appends "_" and the result of AddSplitList, so "INV12" might become "INV12_2".
                // If Orderx is null, the null result joins as empty text, giving "INV12_".
                splitOrder.InvoiceNo = splitOrder.InvoiceNo + "_" + Orderx?.AddSplitList().ToString();
                SplitOrders.Add(splitOrder);
            }
            /// <summary>
            /// Only empties the list; the split orders themselves are not disposed.
            /// </summary>
            public void ClearSplitOrders()
            {
                SplitOrders.Clear();
            }

        }
#pragma warning restore
    }
}
