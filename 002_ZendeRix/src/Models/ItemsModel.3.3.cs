using ZendeRix.cs;
using Newtonsoft.Json;
using ZendeRix.Models.Sealed;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class LocationListModel : INotifyPropertyChanged
        {
            public List<LocationModel> LocalLocations
            {
                get
                {
                    // A new list is built on every read. The two fixed entries come first: Main
                    // Stock with an empty Id, and Inhouse with the INHOUSE Id. After them come
                    // active locations that are not centrally synced and are shown locally.
                    return new[]
                    {
                        new LocationModel
                        {
                            Location = "Main Stock", Id = string.Empty,
                        },
                        new LocationModel
                        {
                            Location = "Inhouse Stock", Id = "INHOUSE", IsInhouse = true, IsEditable = false,
                        }
                     }
                    .Concat(ActiveLocations.Where(x => x.locationMore.CentralSync == false && x.ShowInLocal == true).ToList()).ToList();
                }
            }

            public LocationModel _tempLocation
            {
                // Created on first read, so this never returns null.
                get => __tempLocation ?? (__tempLocation = new LocationModel());
                set
                {
                    if (__tempLocation == value) return;
                    __tempLocation = value;
                    OnPropertyChanged();
                }
            }

            public bool IsCentralSync => CentralSyncStatic._centralSync.IsEnabled;

            public DateTime? LastUpdatedTime { get; set; }
            public async Task<bool> LocationList()
            {
                if (isLocationListLoading) return false;
                // Guards against overlapping loads. Every return path below must reset this flag,
                // or later calls will keep returning false.
                isLocationListLoading = true;

                var LastUpdatedValue = await PelbeVanDb.MySQLStringAsync($"SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'LocationUpdated'");
                DateTime? _LastUpdatedTimeDateTime = null;
                if (LastUpdatedValue != "")
                {
                    var _LastUpdatedTime = ZendeRixHelper.ConvertToInt(LastUpdatedValue);
                    _LastUpdatedTimeDateTime = PelbeVanHelper1.EpochToTime(_LastUpdatedTime);
                }

                if (LastUpdatedTime != null)
                {
                    // Skips the reload only when a list has been loaded before and the stored
                    // stamp equals the one it was loaded with. An empty pref gives a null stamp,
                    // which matches only a null LastUpdatedTime, so the first call always reloads.
                    if (LastUpdatedTime == _LastUpdatedTimeDateTime)
                    {
                        isLocationListLoading = false;
                        return false;
                    }
                }

                // The list is rebuilt from scratch. If the stream yields nothing, the list is left
                // empty.
                locations.Clear();

                var _sql = "SELECT `id`,`location`,`system_id`,`moredetails`,`status` FROM `location`;";

                var _hasData = false;

                await foreach (var data in PelbeVanDb.MySQLStreamAsync(_sql, reader => new Location
                {
                    Id = reader.GetInt32("id"),
                    LocationName = reader.GetString("location"),
                    SystemId = reader.GetString("system_id"),
                    Moredetails = JsonConvert.DeserializeObject<LocationMoreModel>(reader.IsDBNull("moredetails") ? "{}" : reader.GetString("moredetails") ?? "{}") ?? new LocationMoreModel(),
                    Status = reader.GetString("status")
                }))
                {
                    if (!_hasData) _hasData = true;

                    locations.Add(new LocationModel()
                    {
                        Id = data.Id.ToString() ?? "",
                        Location = data.LocationName,
                        SystemId = data.SystemId,
                        status = data.Status,
                        locationMore = data.Moredetails,
                        IsDelete = data.Status == "Disable"
                    });
                }

                // An empty location table returns true without recording the stamp, adding the
                // current branch or raising the change notice, so the next call queries again.
                if (_hasData == false)
                {
                    isLocationListLoading = false;
                    return true;
                }

                // If a streamed row carries the branch's SystemId, that row is relabelled and
                // locked as the current location. Otherwise a synthetic entry with no Id is
                // appended, and this also happens when the branch id is empty.
                if (!string.IsNullOrEmpty(PelbevanPref._orgRules.CentralSyncBranchId) && locations.Any(x => x.SystemId == PelbevanPref._orgRules.CentralSyncBranchId))
                {
                    var _first = locations.First(x => x.SystemId == PelbevanPref._orgRules.CentralSyncBranchId);
                    _first.Location = SettingsModel._PelbevanSet.ShopName + " (Current Location)";
                    _first.IsCurrentBranch = true;
                    _first.IsEditable = false;
                    _first.ShowInLocal = false;
                }
                else
                {
                    locations.Add(new LocationModel()
                    {
                        SystemId = PelbevanPref._orgRules.CentralSyncBranchId,
                        Location = SettingsModel._PelbevanSet.ShopName + " (Current Location)",
                        IsCurrentBranch = true,
                        IsEditable = false,
                        ShowInLocal = false,
                    });
                }

                // The stamp is recorded only after a full rebuild, so a later unchanged stamp
                // really does describe the list now held.
                LastUpdatedTime = _LastUpdatedTimeDateTime;
                OnActiveLocationsChanged();
                isLocationListLoading = false;
                return true;
            }

            public LocationListModel ShallowCopy()
            {
                // Each location is copied into a new list, so adding or removing entries on the
                // copy leaves this list alone. The copy starts with no LastUpdatedTime, so its
                // first LocationList call reloads.
                LocationListModel locationList = new LocationListModel();

                foreach (var location in locations)
                {
                    locationList.locations.Add(location.ShallowCopy());
                }

                return locationList;
            }

            public async Task LastUpdated()
            {
                var _now = DateTime.Now;
                // Writes the current time as an epoch to the LocationUpdated pref that
                // LocationList compares against, then records the same moment locally.
                await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("LocationUpdated", PelbeVanHelper1.TimeToEpoch(_now).ToString()), "", "");
                LastUpdatedTime = _now;
            }
        }

        public class TransferMore : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            SalesModel.Shipment? _Shipmentx;
            public SalesModel.Shipment Shipmentx
            {
                get => _Shipmentx ?? (_Shipmentx = new SalesModel.Shipment());
                set
                {
                    if (_Shipmentx == value) return;
                    _Shipmentx = value;
                    OnPropertyChanged();
                }
            }
            public void Dispose()
            {
                _Shipmentx?.Dispose();
            }
            public TransferMore ShallowCopy()
            {
                TransferMore _tm = (TransferMore)MemberwiseClone();
                // The copy gets its own shipment, so disposing the copy does not dispose this
                // instance's shipment. Reading Shipmentx first creates one if none exists.
                _tm.Shipmentx = Shipmentx.ShallowCopy();
                return _tm;
            }
        }

        public partial class StockTransSingle : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue("")]
            public string id { get { return _id; } set { if (_id != value) { _id = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string uid { get { return _uid; } set { if (_uid != value) { _uid = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string itemname { get { return _itemname; } set { if (_itemname != value) { _itemname = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string size { get { return _size; } set { if (_size != value) { _size = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string Brand { get { return _Brand; } set { if (_Brand != value) { _Brand = value; OnPropertyChanged(); } } }

            [DefaultValue(0.0)]
            public double quantity { get { return _quantity; } set { if (_quantity != value) { _quantity = value; OnPriceChanged(); } } }

            [DefaultValue(0.0)]
            public double stock { get { return _stock; } set { if (_stock != value) { _stock = value; OnPropertyChanged(); } } } double _stock;

            /// <summary>
            /// Cartons drive quantity only when an item is selected. For example, 3 cartons with a
            /// bundle of 12 set quantity to 36.
            /// </summary>
            [DefaultValue(0.0)]
            public double Ctn { get { return _Ctn; } set { if (_Ctn != value) { _Ctn = value; OnPropertyChanged(); if (SelectedItem != null) { quantity = Ctn * SelectedItem.bundle; } } } }

            [DefaultValue("")]
            public string location { get { return _location; } set { if (_location != value) { _location = value; OnPropertyChanged(); } } }
            public List<LocationModel> InhouseLocations => ItemsModel._locationList.InhouseLocations;
            /// <summary>
            /// LocId is saved and written back around the notice, in case a bound selector clears
            /// it while its list is being replaced.
            /// </summary>
            public void RefreshInhouseLocations()
            {
                var _locId = moredetails.LocId;
                OnPropertyChanged(nameof(InhouseLocations));
                moredetails.LocId = _locId;
            }

            [JsonIgnore]
            public LocationModel? SelectedLocation
            {
                get { return _SelectedLocation; }
                set
                {
                    if (_SelectedLocation == value) return;
                    _SelectedLocation = value;
                    OnLocationChanged();
                }
            }
            LocationModel? _SelectedLocation;
            void OnLocationChanged()
            {
                OnPropertyChanged(nameof(SelectedLocation));
                // Clearing the selection leaves the location text unchanged.
                if (SelectedLocation == null) return;
                location = SelectedLocation.Location;
            }

            public DateTime transferdate { get { return _transferdate; } set { if (_transferdate != value) { _transferdate = value; OnPropertyChanged(); } } }

            [DefaultValue(0.0)]
            public double priceqty { get { return _priceqty; } set { if (_priceqty != value) { _priceqty = value; OnPropertyChanged(); OnPropertyChanged(nameof(totalprice)); } } } double _priceqty;
            /// <summary>
            /// Quantity times unit price, so 4 × 25.5 gives 102.
            /// </summary>
            [DefaultValue(0.0)]
            public double totalprice => quantity * priceqty;

            [DefaultValue("")]
            public string inout { get { return _inout; } set { if (_inout != value) { _inout = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string reff { get { return _reff; } set { if (_reff != value) { _reff = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string note { get { return _note; } set { if (_note != value) { _note = value; OnPropertyChanged(); } } }

            [DefaultValue(0.0)]
            public double discount { get { return _discount; } set { if (value != _discount) { _discount = value; OnPropertyChanged(); OnPropertyChanged(nameof(totalprice)); } } } double _discount;

            [DefaultValue("")]
            public string locref { get { return _locref; } set { if (value != _locref) { _locref = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string fromd { get { return _fromd; } set { if (value != _fromd) { _fromd = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string status { get { return _status; } set { if (value != _status) { _status = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string transferid { get { return _transferid; } set { if (value != _transferid) { _transferid = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string settlement { get { return _settlement; } set { if (value != _settlement) { _settlement = value; OnPropertyChanged(); } } }

            [DefaultValue(0.0)]
            public double BPrice { get { return _BPrice; } set { if (value != _BPrice) { _BPrice = value; OnPriceChanged(); } } } double _BPrice;
            public double TotalBPrice => quantity * BPrice;

            public stockTransferMore moredetails { get { return _moredetails ?? (_moredetails = new stockTransferMore()); } set { if (value != _moredetails) { _moredetails = value; OnPropertyChanged(); } } } stockTransferMore? _moredetails;
            /// <summary>
            /// Follows the Newtonsoft ShouldSerialize convention. Details that serialise to an
            /// empty object are left out of the JSON.
            /// </summary>
            public bool ShouldSerializemoredetails()
            {
                // Return true to serialize moredetails, false to exclude it
                return JsonConvert.SerializeObject(moredetails, ZendeRixHelper.JsonSettings) != "{}";
            }
            [DefaultValue(false)]
            public bool isEditing { get { return _isEditing; } set { if (value != _isEditing) { _isEditing = value; OnPropertyChanged(); } } } bool _isEditing = false;
            public string ItemNaneSearchKey
            {
                get => _itemSearchKey;
                set
                {
                    if (_itemSearchKey == value) return;
                    _itemSearchKey = value;
                    OnPropertyChanged(nameof(ItemNaneSearchKey));
                }
            }

            [JsonIgnore]
            public ItemsMain? SelectedItem { get { return _selectedItem; } set { if (_selectedItem == value) return; _selectedItem = value; OnPropertyChanged(nameof(SelectedItem)); OnItemSelected(); } } ItemsMain? _selectedItem;

            [DefaultValue("")]
            public string ArticleNo { get { return _ArticleNo; } set { if (value != _ArticleNo) { _ArticleNo = value; OnPropertyChanged(); } } }
            [JsonIgnore]
            public bool ArticleNoX => !string.IsNullOrEmpty(ArticleNo);

            [DefaultValue("")]
            public string color { get { return _color; } set { if (value != _color) { _color = value; OnPropertyChanged(); } } }
            [JsonIgnore]
            public bool ShowPart => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.moredetails.StockDetails.Part);
            [JsonIgnore]
            public bool ShowArticleNo => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.moredetails.StockDetails.ArticleNo);
            [JsonIgnore]
            public bool ShowColor => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.moredetails.StockDetails.Colour);
            [JsonIgnore]
            public bool ShowBrand => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.Brand);
            /// <summary>
            /// Tax is applied to quantity times the transfer rate, not to the selling price.
            /// </summary>
            [JsonIgnore]
            public double GTotal => ZendeRixHelper.TaxCalc(quantity * moredetails.bp, moredetails.tx);
            [JsonIgnore]
            public string VariantDisplayName
            {
                get
                {
                    // The line's own variant name wins. The selected item's variant is used only
                    // when the line has none and the item is marked as a variant.
                    var variantName = moredetails?.VName ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(variantName))
                    {
                        if ((SelectedItem?.moredetails?.isVariant ?? false))
                        {
                            if (SelectedItem?.moredetails?.Variant != null)
                            {
                                variantName = SelectedItem.moredetails.Variant.VName;
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(variantName))
                        return string.Empty;

                    // Surrounding spaces and all trailing colons are removed, so " Size:: "
                    // becomes " (Size)".
                    variantName = variantName.Trim().TrimEnd(':').Trim();
                    if (string.IsNullOrWhiteSpace(variantName))
                        return string.Empty;

                    return " (" + variantName + ")";
                }
            }

            /// <summary>
            /// In edit mode, the saved location, prices, tax, sync id and unit are captured before
            /// ReloadUoM and the price setters run, then written back afterwards, because ReloadUoM
            /// resets moredetails.UoM to the base unit.
            /// </summary>
            public void OnItemSelected()
            {
                if (SelectedItem == null) return;
                var _isEditing = isEditing;
                var _locId = moredetails.LocId;
                var _locName = moredetails.LocName;
                // A copy is kept rather than the instance, because ReloadUoM clears the list that
                // the instance belongs to.
                var priorUoM = moredetails.UoM?.ShallowCopy();
                var priorBP = moredetails.bp;
                var priorTx = moredetails.tx;
                var priorSp = moredetails.sp;
                var priorCentralSyncId = moredetails.CentralSyncId;

                // Must run before the unit is chosen below, since both branches pick from the
                // rebuilt qtyUnits.
                ReloadUoM();
                uid = SelectedItem.uidx;
                itemname = ItemNaneSearchKey = SelectedItem.Name;
                stock = SelectedItem.stockcalc;
                size = SelectedItem.size;
                priceqty = SelectedItem.SellingPriceWtax;
                BPrice = SelectedItem.BuyingPriceWtax;
                if (_isEditing)
                {
                    moredetails.LocId = _locId;
                    moredetails.LocName = _locName;
                    moredetails.bp = priorBP;
                    moredetails.tx = priorTx;
                    moredetails.sp = priorSp;
                    moredetails.CentralSyncId = priorCentralSyncId;
                    SyncUoMReference(priorUoM);
                }
                else
                {
                    // A new line takes the item's sync id and the configured transfer rate. Its
                    // unit is the item's own unit, compared case-insensitively, falling back to
                    // the first listed unit.
                    moredetails.Dispose();
                    moredetails.CentralSyncId = SelectedItem.moredetails.CentralSyncId;
                    TransferRate();
                    moredetails.UoM = qtyUnits.FirstOrDefault(x => x.UoM.ToUpper() == SelectedItem.Quantityin.ToUpper()) ?? qtyUnits.FirstOrDefault();
                }

                // Variant fields are copied in both modes, so editing a line and picking a variant
                // item overwrites the saved variant.
                if (SelectedItem.moredetails.isVariant && SelectedItem.moredetails.Variant != null)
                {
                    moredetails.VName = SelectedItem.moredetails.Variant.VName ?? string.Empty;
                    moredetails.VCode = SelectedItem.moredetails.Variant.VCode ?? string.Empty;
                    moredetails.VIdx = SelectedItem.moredetails.Variant.VIdx;
                }

                OnPriceChanged();
                OnPropertyChanged(nameof(SelectedUoM));
                OnPropertyChanged(nameof(stockcalc));
                OnPropertyChanged(nameof(ShowPart));
                OnPropertyChanged(nameof(ShowArticleNo));
                OnPropertyChanged(nameof(ShowColor));
                OnPropertyChanged(nameof(ItemNaneSearchKey));
                OnPropertyChanged(nameof(ShowBrand));
                OnPropertyChanged(nameof(VariantDisplayName));
            }

            /// <summary>
            /// Tax is the item's VAT only when transfer prices include tax, and 0 otherwise. An
            /// unrecognised price type leaves bp as it was.
            /// </summary>
            void TransferRate()
            {
                if (SelectedItem == null) return;
                moredetails.tx = PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceIncl ? SelectedItem.VAT : 0;
                if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "cost")
                {
                    moredetails.bp = SelectedItem.cost;
                }
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "bprice")
                {
                    moredetails.bp = SelectedItem.BuyingPrice;
                }
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "sprice")
                {
                    moredetails.bp = SelectedItem.SellingPrice;
                }
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "sprice1")
                {
                    moredetails.bp = SelectedItem.SellingPrice1;
                }
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "sprice2")
                {
                    moredetails.bp = SelectedItem.SellingPrice2;
                }
            }

            /// <summary>
            /// The totals are announced only once an item is chosen. Quantity, stock and BPrice are
            /// always announced.
            /// </summary>
            void OnPriceChanged()
            {
                OnPropertyChanged(nameof(quantity));
                OnPropertyChanged(nameof(stock));
                OnPropertyChanged(nameof(BPrice));

                if (SelectedItem == null) return;
                OnPropertyChanged(nameof(totalprice));
                OnPropertyChanged(nameof(TotalBPrice));
                OnPropertyChanged(nameof(TotalSellingWTax));
                OnPropertyChanged(nameof(TotalBuyingWTax));
            }

            /// <summary>
            /// The list is emptied even when no item is selected. In that case moredetails.UoM
            /// keeps its old value.
            /// </summary>
            public void ReloadUoM()
            {
                qtyUnits.Clear();
                if (SelectedItem == null) return;
                // The base unit always comes first with Conv 1, and is named NOS when the item has
                // no unit.
                qtyUnits.Add(new SalesModel.InvoiceDataQtyUnits() { UoM = SelectedItem.Quantityin == "" ? "NOS" : SelectedItem.Quantityin, Conv = 1, SPrice = SelectedItem.SellingPrice, Cost = SelectedItem.cost, Barcode = SelectedItem.code });
                if (SelectedItem.moredetails.UoM.Any())
                {
                    // Only conversions that start from the item's base unit are offered. Cost
                    // scales with the factor, so Convert 12 at cost 2.5 gives 30.
                    foreach (UoMValue _add in SelectedItem.moredetails.UoM.Where(x => x.FromUQC == SelectedItem.Quantityin))
                    {
                        qtyUnits.Add(new SalesModel.InvoiceDataQtyUnits() { UoM = _add.ToUQC, Conv = _add.Convert, SPrice = _add.Price, Cost = _add.Convert * SelectedItem.cost, Barcode = _add.BCode });
                    }
                }
                moredetails.UoM = qtyUnits.First();
                OnPropertyChanged(nameof(qtyUnits));
            }

            [JsonIgnore]
            public string SelectedUoM
            {
                get => moredetails?.UoM?.UoM ?? string.Empty;
                set
                {
                    // Units are matched by name alone, and the first match wins. An unknown name
                    // is ignored.
                    var _selected = qtyUnits.FirstOrDefault(x => x.UoM == value);
                    if (_selected == null || moredetails.UoM == _selected) return;
                    moredetails.UoM = _selected;
                    OnPropertyChanged(nameof(SelectedUoM));
                    OnPropertyChanged(nameof(moredetails));
                }
            }

            /// <summary>
            /// The unit is matched on both name and Conv, so the selection ends up pointing at one
            /// of the listed instances rather than a detached copy. If nothing matches it falls
            /// back to the first unit, or to null when the list is empty.
            /// </summary>
            private void SyncUoMReference(SalesModel.InvoiceDataQtyUnits? savedUoM)
            {
                if (savedUoM == null)
                {
                    moredetails.UoM = qtyUnits.FirstOrDefault();
                    return;
                }

                moredetails.UoM = qtyUnits.FirstOrDefault(x => x.UoM == savedUoM.UoM && x.Conv == savedUoM.Conv)
                    ?? qtyUnits.FirstOrDefault();
            }

            /// <summary>
            /// If units are already listed, or no item is chosen, this only re-links the current
            /// unit. Otherwise it builds the same list as ReloadUoM but keeps the saved unit
            /// instead of resetting it to the base unit.
            /// </summary>
            public void EnsureQtyUnitsForEdit()
            {
                if (qtyUnits.Any() || SelectedItem == null)
                {
                    SyncUoMReference(moredetails?.UoM);
                    OnPropertyChanged(nameof(SelectedUoM));
                    return;
                }
                var savedUoM = moredetails?.UoM?.ShallowCopy();

                qtyUnits.Clear();
                qtyUnits.Add(new SalesModel.InvoiceDataQtyUnits()
                {
                    UoM = SelectedItem.Quantityin == "" ? "NOS" : SelectedItem.Quantityin,
                    Conv = 1,
                    SPrice = SelectedItem.SellingPrice,
                    Cost = SelectedItem.cost,
                    Barcode = SelectedItem.code
                });

                if (SelectedItem.moredetails.UoM.Any())
                {
                    foreach (var _add in SelectedItem.moredetails.UoM.Where(x => x.FromUQC == SelectedItem.Quantityin))
                    {
                        qtyUnits.Add(new SalesModel.InvoiceDataQtyUnits()
                        {
                            UoM = _add.ToUQC,
                            Conv = _add.Convert,
                            SPrice = _add.Price,
                            Cost = _add.Convert * SelectedItem.cost,
                            Barcode = _add.BCode
                        });
                    }
                }

                SyncUoMReference(savedUoM);
                OnPropertyChanged(nameof(qtyUnits));
                OnPropertyChanged(nameof(SelectedUoM));
            }

            public void NotifyEditBindings()
            {
                // Force the items include/search ComboBoxes to refresh their ItemsSource
                OnPropertyChanged(nameof(qtyUnits));
                // Force the UoM ComboBox SelectedValue binding to refresh
                OnPropertyChanged(nameof(SelectedUoM));
                // Refresh moredetails so any moredetails-bound control re-reads
                OnPropertyChanged(nameof(moredetails));
                // Refresh stock
                OnPropertyChanged(nameof(stock));
            }
            [JsonIgnore]
            public double TotalSellingWTax => quantity * (priceqty);
            [JsonIgnore]
            public double TotalBuyingWTax => quantity * (BPrice);
            /// <summary>
            /// Clears only the item identity, buying price and descriptive fields. Quantity,
            /// location and details are left as they are.
            /// </summary>
            public void Disp()
            {
                uid = string.Empty;
                BPrice = 0;
                Brand = string.Empty;
                color = string.Empty;
                size = string.Empty;
                ArticleNo = string.Empty;
            }
        }
    }
}
