/*
 * Holds the extra details of an item as a nested part of ItemsModel, covering e-commerce, stock,
 * manufacturing, pricing, production, service add-ons, units of measure, locations, variants and
 * central sync. Most object and collection parts are created on first read, so their getters never
 * hand back null. Json.NET calls the matching ShouldSerializeX methods and leaves out parts that
 * would be empty. Setters raise PropertyChanged for data binding, and helper methods such as
 * SetPackingPrice, AddSCat and AddCodeAdvList also raise it for derived properties like Addons and
 * HasChild. New units of measure start in edit state through AddTempUoM and are committed only
 * when SaveUoM passes its checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.controls;
using System.Threading.Tasks;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class more_details : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling member's name when no argument is given, but
            /// the setters here pass nameof or a literal so that they can also raise notices for
            /// other, derived properties.
            /// </summary>
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));




            private EcomDetails _EcomDetails;
            public EcomDetails ecom
            {
                // The getter creates an empty EcomDetails on first read, so ecom is never null.
                // HasEcomDetails and EcomOrNull read the backing field, so checking them does not
                // create one.
                get => _EcomDetails ??= new EcomDetails();
                set
                {
                    // Assigning the instance already held does nothing. This setter raises no
                    // PropertyChanged, so bindings are not told when the object is swapped.
                    if (_EcomDetails == value)
                        return;
                    _EcomDetails = value;
                }
            }

            public bool HasEcomDetails => _EcomDetails != null;

            public EcomDetails EcomOrNull => _EcomDetails;

            /// <summary>
            /// Disposes the current details and drops them. HasEcomDetails then turns false, and
            /// the next read of ecom creates a fresh, empty EcomDetails.
            /// </summary>
            public void ClearEcomDetails()
            {
                _EcomDetails?.Dispose();
                _EcomDetails = null;
            }

            /// <summary>
            /// Json.NET finds this method by the name pattern ShouldSerialize plus the property
            /// name. It checks the backing field first, so the test never triggers the lazy
            /// creation in the getter.
            /// </summary>
            public bool ShouldSerializeecom()
            {
                // EcomDetails should NOT be null when we are intending to save
                return _EcomDetails != null && JsonConvert.SerializeObject(_EcomDetails, ZendeRixHelper.JsonSettings) != "{}";
            }


            private ObservableCollection<ItemOrderTypeAmount> _orderTypeAmounts;
            public ObservableCollection<ItemOrderTypeAmount> OrderTypeAmounts
            {
                // OrderTypeAmounts is created empty on first read.
                get => _orderTypeAmounts ??= new ObservableCollection<ItemOrderTypeAmount>();
                set
                {
                    if (_orderTypeAmounts == value)
                        return;
                    // A null assignment is turned into a new empty collection, so the getter and
                    // the serializer check never see null after a set.
                    _orderTypeAmounts = value ?? new ObservableCollection<ItemOrderTypeAmount>();
                    OnPropertyChanged(nameof(OrderTypeAmounts));
                }
            }

            /// <summary>
            /// The list is written only if at least one entry has a non-zero Amount. For example,
            /// entries with amounts 0 and 0 are left out entirely, while 0 and 5 write both
            /// entries.
            /// </summary>
            public bool ShouldSerializeOrderTypeAmounts()
            {
                return _orderTypeAmounts != null && _orderTypeAmounts.Count > 0
                    && _orderTypeAmounts.Any(x => x.Amount != 0);
            }

            private StockdetailsMd _StockDetails;
            public StockdetailsMd StockDetails
            {
                get => _StockDetails ??= new StockdetailsMd();
                set
                {
                    if (_StockDetails == value)
                        return;
                    // Unlike Sub, Rent and the other parts below, StockDetails, Mfg and
                    // moreDetials raise no PropertyChanged when replaced.
                    _StockDetails = value;
                }
            }

            /// <summary>
            /// This reads through the getter, so the check itself creates an empty StockdetailsMd
            /// if none existed. The part is written only when it serializes under
            /// ZendeRixHelper.JsonSettings to something other than "{}". Mfg, moreDetials, Sub,
            /// Rent, SelectedMultiPrice, Dimen, img, production, itemVariant and Variant use the
            /// same rule.
            /// </summary>
            public bool ShouldSerializeStockDetails()
            {
                return JsonConvert.SerializeObject(StockDetails, ZendeRixHelper.JsonSettings) != "{}";
            }

            private MFG _Mfg;
            public MFG Mfg
            {
                get => _Mfg ??= new MFG();
                set
                {
                    if (_Mfg == value)
                        return;
                    _Mfg = value;
                }
            }

            public bool ShouldSerializeMfg()
            {
                return JsonConvert.SerializeObject(Mfg, ZendeRixHelper.JsonSettings) != "{}";
            }

            private More _moreDetials;
            public More moreDetials
            {
                get => _moreDetials ??= new More();
                set
                {
                    if (_moreDetials == value)
                        return;
                    _moreDetials = value;
                }
            }

            public bool ShouldSerializemoreDetials()
            {
                return JsonConvert.SerializeObject(moreDetials, ZendeRixHelper.JsonSettings) != "{}";
            }

            private SubScriptionModel _Sub;
            public SubScriptionModel Sub
            {
                get => _Sub ??= new SubScriptionModel();
                set
                {
                    if (_Sub == value)
                        return;
                    _Sub = value;
                    // Sub, Rent, WarrantyGuarantee, SelectedMultiPrice, Dimen, img, production,
                    // itemVariant and Variant raise PropertyChanged when replaced.
                    this.OnPropertyChanged("Sub");
                }
            }

            public bool ShouldSerializeSub()
            {
                return JsonConvert.SerializeObject(Sub, ZendeRixHelper.JsonSettings) != "{}";
            }

            private RentalModel _Rent;
            public RentalModel Rent
            {
                get => _Rent ??= new RentalModel();
                set
                {
                    if (_Rent == value)
                        return;
                    _Rent = value;
                    this.OnPropertyChanged("Rent");
                }
            }

            public bool ShouldSerializeRent()
            {
                return JsonConvert.SerializeObject(Rent, ZendeRixHelper.JsonSettings) != "{}";
            }

            private WarrantyGuaranteeModel _WarrantyGuarantee;
            public WarrantyGuaranteeModel WarrantyGuarantee
            {
                get => _WarrantyGuarantee ??= new WarrantyGuaranteeModel();
                set
                {
                    if (_WarrantyGuarantee == value)
                        return;
                    _WarrantyGuarantee = value;
                    this.OnPropertyChanged("WarrantyGuarantee");
                }
            }

            public bool ShouldSerializeWarrantyGuarantee()
            {
                // Checks the backing field first, so no empty model is created just to test it.
                // Whether it is written is then left to the model's own ShouldSerialize.
                return _WarrantyGuarantee != null && _WarrantyGuarantee.ShouldSerialize();
            }

            public List<int> sim_items
            {
                // sim_items has no lazy creation and can be null, which is why
                // ShouldSerializesim_items checks for null before Any.
                get => _sim_items;
                set
                {
                    if (_sim_items == value)
                        return;
                    _sim_items = value;
                    this.OnPropertyChanged("sim_items");
                }
            }

            public bool ShouldSerializesim_items()
            {
                return this.sim_items != null && this.sim_items.Any();
            }

            private ObservableCollection<MultiPrice> _multiPrice;
            public ObservableCollection<MultiPrice> multiPrice
            {
                get
                {
                    return _multiPrice ??= new ObservableCollection<MultiPrice>();
                }
                // multiPrice, prdmore, PreProList, SCat, BatchList, CodeAdvList, UoM, imgs,
                // ItemLocations and LocationIdList have setters that skip the equality check and
                // raise no PropertyChanged. A null stored here is replaced by a new empty
                // collection on the next read.
                set
                {
                    _multiPrice = value;
                }
            }

            public bool ShouldSerializemultiPrice()
            {
                // Reading through the getter creates an empty collection if none exists, so the
                // check itself never meets null. The same holds for the other collection checks
                // that call Any on the property.
                return multiPrice.Any();
            }

            private MultiPrice _selectedMultiPrice;
            public MultiPrice SelectedMultiPrice
            {
                get => _selectedMultiPrice ??= new MultiPrice();
                set
                {
                    if (_selectedMultiPrice == value)
                        return;
                    _selectedMultiPrice = value;
                    this.OnPropertyChanged("SelectedMultiPrice");
                }
            }

            public bool ShouldSerializeSelectedMultiPrice()
            {
                return JsonConvert.SerializeObject(SelectedMultiPrice, ZendeRixHelper.JsonSettings) != "{}";
            }

            private ItemCubicFeet _Dimen;
            public ItemCubicFeet Dimen
            {
                get => _Dimen ??= new ItemCubicFeet();
                set
                {
                    if (_Dimen == value)
                        return;
                    _Dimen = value;
                    this.OnPropertyChanged("Dimen");
                }
            }

            public bool ShouldSerializeDimen()
            {
                return JsonConvert.SerializeObject(Dimen, ZendeRixHelper.JsonSettings) != "{}";
            }

            private ObservableCollection<PProduction.ProductionModel> _prdmore;
            public ObservableCollection<PProduction.ProductionModel> prdmore
            {
                get
                {
                    return _prdmore ??= new ObservableCollection<PProduction.ProductionModel>();
                }
                set
                {
                    _prdmore = value;
                }
            }

            public bool ShouldSerializeprdmore()
            {
                return prdmore.Any();
            }

            private ObservableCollection<PreProductionModel> _PreProList;
            public ObservableCollection<PreProductionModel> PreProList
            {
                get
                {
                    return _PreProList ??= new ObservableCollection<PreProductionModel>();
                }
                set
                {
                    _PreProList = value;
                }
            }
            public bool ShouldSerializePreProList()
            {
                return PreProList.Any();
            }
            private PreProductionModel _prepdctn;
            /// <summary>
            /// prepdctn is not written to JSON. It only holds a working PreProductionModel, created
            /// on first read.
            /// </summary>
            [JsonIgnore]
            public PreProductionModel prepdctn
            {
                get
                {
                    return _prepdctn ??= new PreProductionModel();
                }
                set
                {
                    if (_prepdctn == value)
                        return;
                    _prepdctn = value;
                    this.OnPropertyChanged("prepdctn");
                }
            }

            private ObservableCollection<ServiceCategory> _SCat;
            public ObservableCollection<ServiceCategory> SCat
            {
                get
                {
                    return _SCat ??= new ObservableCollection<ServiceCategory>();
                }
                set
                {
                    _SCat = value;
                }
            }

            /// <summary>
            /// Builds a new list on each read with every non-packing entry of SCat. SCat's own
            /// collection events do not mention Addons, so each method here that changes SCat
            /// raises PropertyChanged for Addons itself.
            /// </summary>
            [JsonIgnore]
            public IList<ServiceCategory> Addons => SCat.Where(x => !IsPackingCategory(x)).ToList();

            public bool ShouldSerializeSCat()
            {
                return SCat.Any();
            }

            private static bool IsPackingCategory(ServiceCategory entry)
            {
                // Compares the type field without regard to case, so "packing", "Packing" and
                // "PACKING" all count as the packing entry, while a null type does not.
                return string.Equals(entry.type, "packing", StringComparison.OrdinalIgnoreCase);
            }

            public double GetPackingPrice(double salesTaxPercent, double cessPercent = 0)
            {
                // If more than one packing entry exists, the last one in SCat is the one priced.
                // With none, the price is 0.
                var packingCost = SCat.LastOrDefault(IsPackingCategory);
                if (packingCost == null)
                    return 0;

                // The entry's own TotalTax wins when it is positive. Otherwise the caller's rates
                // are added, for example salesTaxPercent 18 and cessPercent 1 give 19.
                var taxPercent = packingCost.TotalTax > 0 ? packingCost.TotalTax : salesTaxPercent + cessPercent;
                // A non-zero net price is passed through ZendeRixHelper.TaxCalc. Otherwise the
                // stored Price is returned as is, and that is the tax-inclusive figure
                // SetPackingPrice stores.
                if (packingCost.PriceWithoutTax != 0)
                    return ZendeRixHelper.TaxCalc(packingCost.PriceWithoutTax, taxPercent, true);

                return packingCost.Price;
            }

            public void SetPackingPrice(double priceInclTax, double vat, double cess = 0)
            {
                // Walks backwards so that RemoveAt does not shift entries that have not been
                // checked yet. Every packing entry is removed, not only the first.
                for (var i = SCat.Count - 1; i >= 0; i--)
                {
                    if (IsPackingCategory(SCat[i]))
                        SCat.RemoveAt(i);
                }

                // A zero price leaves SCat with no packing entry at all. This is how packing is
                // switched off, and GetPackingPrice then returns 0.
                if (priceInclTax == 0)
                {
                    OnPropertyChanged(nameof(Addons));
                    return;
                }

                // Adds exactly one packing entry, storing the tax-inclusive price in Price with
                // the given Vat and Cess, so after this call SCat holds at most one packing entry.
                SCat.Add(new ServiceCategory
                {
                    Desc = "Packing",
                    type = "packing",
                    active = true,
                    Cess = cess,
                    Vat = vat,
                    Price = priceInclTax
                });
                OnPropertyChanged(nameof(Addons));
            }

            public void AddSCat(ServiceCategory _SCat)
            {
                // An entry with an empty Desc and a zero Price is ignored. A null Desc does not
                // match "" here, so such an entry is not caught by this check.
                if (_SCat.Desc == "" && _SCat.Price == 0)
                {
                    return;
                }
                // Desc must be unique by an exact, case-sensitive match. Adding a second
                // "Delivery" is ignored even if its price differs, and the first entry is kept as
                // it was.
                if (SCat.Where(x => x.Desc == _SCat.Desc).Count() > 0)
                {
                    return;
                }
                SCat.Add(_SCat);
                OnPropertyChanged(nameof(Addons));
            }

            public void RemoveSCat(ServiceCategory _SCat)
            {
                // Removes by the collection's equality test. Addons is refreshed whether or not
                // anything was removed.
                SCat.Remove(_SCat);
                OnPropertyChanged(nameof(Addons));
            }
            public void ClearSCat()
            {
                SCat.Clear();
                OnPropertyChanged(nameof(Addons));
            }

            private BatchDetails _batch;
            [JsonIgnore]
            public BatchDetails Batch
            {
                // Batch and BatchList are marked JsonIgnore, so they are not written under these
                // attributes.
                get => _batch ??= new BatchDetails();
                set
                {
                    _batch = value;
                }
            }

            private ObservableCollection<BatchDetails> _batchList;
            [JsonIgnore]
            public ObservableCollection<BatchDetails> BatchList
            {
                get
                {
                    return _batchList ??= new ObservableCollection<BatchDetails>();
                }
                set
                {
                    _batchList = value;
                }
            }

            public bool ShouldSerializeBatchList()
            {
                return BatchList != null && BatchList.Any();
            }

            public void AddBatchList(BatchDetails BatchSingle)
            {
                // The getter never returns null, so this branch only runs if the getter changes.
                if (BatchList == null)
                {
                    BatchList = new ObservableCollection<BatchDetails>();
                }
                // Stores the result of BatchSingle.ShallowCopy() rather than the passed instance
                // itself.
                BatchList.Add(BatchSingle.ShallowCopy());
                OnPropertyChanged("BatchList");
            }

            private ObservableCollection<CodeAdv> _CodeAdvList;
            public ObservableCollection<CodeAdv> CodeAdvList
            {
                get
                {
                    return _CodeAdvList ??= new ObservableCollection<CodeAdv>();
                }
                set
                {
                    _CodeAdvList = value;
                }
            }

            public bool ShouldSerializeCodeAdvList()
            {
                return CodeAdvList.Any();
            }

            public void AddCodeAdvList(CodeAdv _temp)
            {
                CodeAdvList.Add(_temp);
                // Adding to or clearing CodeAdvList changes HasChild, which is derived from the
                // list, so both paths raise its notice through RefreshUICodeAdvList.
                RefreshUICodeAdvList();
            }

            public void ClearCodeAdvList()
            {
                CodeAdvList.Clear();
                RefreshUICodeAdvList();
            }

            public void RefreshUICodeAdvList()
            {
                OnPropertyChanged(nameof(HasChild));
            }

            /// <summary>
            /// Return true if the CodeAdvList is not empty.
            /// </summary>
            [JsonIgnore]
            public bool HasChild => CodeAdvList.Any();

            private bool _isChild;

            /// <summary>
            /// isChild is a UI flag that is not written to JSON and only raises a notice on real
            /// changes.
            /// </summary>
            [JsonIgnore]
            public bool isChild
            {
                get
                {
                    return _isChild;
                }
                set
                {
                    if (_isChild == value)
                        return;
                    _isChild = value;
                    OnPropertyChanged(nameof(isChild));
                }
            }
            private bool _showChild;
            private DepartmentModelSingle _departmentSinge;
            [JsonIgnore]
            public DepartmentModelSingle DepartmentSingle
            {
                // DepartmentSingle and MainDepartment are created on first read, are not written
                // to JSON and notify when replaced.
                get => _departmentSinge ??= new DepartmentModelSingle();
                set
                {
                    if (_departmentSinge == value)
                        return;
                    _departmentSinge = value;
                    this.OnPropertyChanged("DepartmentSingle");
                }
            }

            private MainDepartmentModel _mainDepartment;
            [JsonIgnore]
            public MainDepartmentModel MainDepartment
            {
                get => _mainDepartment ??= new MainDepartmentModel();
                set
                {
                    if (_mainDepartment == value)
                        return;
                    _mainDepartment = value;
                    this.OnPropertyChanged("MainDepartment");
                }
            }

            private ObservableCollection<UoMValue> _UoM;
            public ObservableCollection<UoMValue> UoM
            {
                get
                {
                    return _UoM ??= new ObservableCollection<UoMValue>();
                }
                set
                {
                    _UoM = value;
                }
            }

            /// <summary>
            /// The list is written only when it is non-empty and no entry is still being edited.
            /// For example, with three units where one has IsEdit true, the whole list is left out
            /// until SaveUoM commits that entry.
            /// </summary>
            public bool ShouldSerializeUoM()
            {
                if (UoM.Any())
                {
                    return UoM.All(uom => !uom.IsEdit);
                }
                else
                {
                    return false;
                }
            }

            public void AddTempUoM(string FromUQC, string ToUQC)
            {
                // Adds a draft unit with a 1:1 conversion in edit state. Until SaveUoM clears
                // IsEdit, the draft blocks UoM from being serialized.
                UoM.Add(new UoMValue
                {
                    FromUQC = FromUQC,
                    ToUQC = ToUQC,
                    Convert = 1,
                    IsEdit = true
                });
            }

            public void AddTempUoM(string FromUQC, string ToUQC, double tax, double cess)
            {
                // Same draft as the two-argument overload, but it also carries the tax and cess
                // rates given.
                UoM.Add(new UoMValue
                {
                    FromUQC = FromUQC,
                    ToUQC = ToUQC,
                    Convert = 1,
                    VAT = tax,
                    Cess = cess,
                    IsEdit = true
                });
            }

            /// <summary>
            /// The setter raises PropertyChanged even when the value does not change. With
            /// Json.NET, DefaultValue only takes effect if the serializer settings ask for
            /// default-value handling.
            /// </summary>
            [DefaultValue(false)]
            public bool OnlineImage
            {
                get
                {
                    return _onlineImage;
                }
                set
                {
                    _onlineImage = value;
                    OnPropertyChanged(nameof(OnlineImage));
                }
            }

            public async Task SaveUoM(UoMValue _uom)
            {
                // The checks run in this order and stop at the first failure after showing a
                // message. The entry stays in edit state, so it is neither counted as committed
                // nor serialized.
                if (_uom.Convert <= 0)
                {
                    MessageBox2.GetService().Show("Converter cannot be zero or less", "Convert value");
                    return;
                }
                if (String.IsNullOrEmpty(_uom.FromUQC))
                {
                    MessageBox2.GetService().Show("Unit of 'Convert from' cannot be empty", "Convert From");
                    return;
                }
                if (String.IsNullOrEmpty(_uom.ToUQC))
                {
                    MessageBox2.GetService().Show("Unit of 'Convert to' cannot be empty", "Convert To");
                    return;
                }
                if (_uom.ToUQC == _uom.FromUQC)
                {
                    MessageBox2.GetService().Show("Unit of 'Convert to' and Unit of 'Convert from' cannot be same", "Same units");
                    return;
                }
                // Only committed entries (IsEdit false) are compared, so the draft being saved
                // does not count as its own duplicate. A match asks the user before going on.
                if (UoM.Where(x => x.FromUQC == _uom.FromUQC && x.ToUQC == _uom.ToUQC && !x.IsEdit).Count() > 0)
                {
                    // Only an explicit No stops the save. Any other answer lets the entry be
                    // committed beside the existing one with the same pair of units.
                    if (MessageBoxResult.No == await MessageBox2.GetService().ShowMD("This combination of UoM already exists. Do you want to replace it?", "UoM", MessageBoxButton.YesNo))
                    {
                        return;
                    }
                }
                // The item is flagged as having units of measure, and the draft becomes a
                // committed entry that ShouldSerializeUoM will accept.
                HasUOM = true;
                _uom.IsEdit = false;
            }

            private bool _onlineImage;
            private bool _isCheckingVariant;
            [DefaultValue(false)]
            public bool IsCheckingVariant
            {
                get
                {
                    return _isCheckingVariant;
                }
                set
                {
                    // Only a real change stores the value and notifies.
                    if (_isCheckingVariant != value)
                    {
                        _isCheckingVariant = value;
                        this.OnPropertyChanged(nameof(IsCheckingVariant));
                    }
                }
            }

            /// <summary>
            /// PurchaseTaxDiff is a plain auto-property, so binding gets no change notice for it.
            /// PurchaseTax below does notify.
            /// </summary>
            [DefaultValue(false)]
            public bool PurchaseTaxDiff { get; set; }


            [DefaultValue(0.0)]
            public double PurchaseTax
            {
                get
                {
                    return _purchaseTax;
                }
                set
                {
                    if (_purchaseTax == value)
                        return;
                    _purchaseTax = value;
                    this.OnPropertyChanged(nameof(PurchaseTax));
                }
            }


            /// <summary>
            /// val is not written to JSON and is only held for the UI.
            /// </summary>
            [JsonIgnore]
            public string val
            {
                get => _val;
                set
                {
                    if (_val == value)
                        return;
                    _val = value;
                    this.OnPropertyChanged(nameof(val));
                }
            }

            private bool _fullBook;
            [DefaultValue(false)]
            public bool full_booking
            {
                get
                {
                    return _fullBook;
                }
                set
                {
                    if (_fullBook == value)
                        return;
                    _fullBook = value;
                    this.OnPropertyChanged(nameof(full_booking));
                }
            }

            [DefaultValue("")]
            public string BillerId
            {
                get
                {
                    return _BillerId;
                }
                set
                {
                    if (_BillerId == value)
                        return;
                    _BillerId = value;
                    this.OnPropertyChanged(nameof(BillerId));
                }
            }
            private ObservableCollection<LocationModel> _ItemLocationss;
            public ObservableCollection<LocationModel> ItemLocations
            {
                get
                {
                    return _ItemLocationss ??= new ObservableCollection<LocationModel>();
                }
                set
                {
                    _ItemLocationss = value;
                }
            }

            public bool ShouldSerializeItemLocations()
            {
                return ItemLocations.Any();
            }

            /// <summary>
            /// The id goes into LocationIdList, not ItemLocations. Blank or whitespace ids are
            /// ignored, and the same id can be added more than once.
            /// </summary>
            public void AddItemLocation(string _loc)
            {
                if (string.IsNullOrWhiteSpace(_loc))
                {
                    return;
                }
                LocationIdList.Add(_loc);
                OnPropertyChanged(nameof(LocationIdList));
            }


            private ObservableCollection<string> _locationIdList;
            public ObservableCollection<string> LocationIdList
            {
                get
                {
                    return _locationIdList ??= new ObservableCollection<string>();
                }
                set
                {
                    _locationIdList = value;
                }
            }

            public bool ShouldSerializeLocationIdList()
            {
                return LocationIdList.Any();
            }

            /// <summary>
            /// The DefaultValue of "Inherit" only tells the serializer which value counts as the
            /// default. The starting value comes from the backing field.
            /// </summary>
            [DefaultValue("Inherit")]
            public string SaleLocation
            {
                get
                {
                    return _saleLocation;
                }
                set
                {
                    if (_saleLocation == value)
                        return;
                    _saleLocation = value;
                    OnPropertyChanged(nameof(SaleLocation));
                }
            }

            [DefaultValue("")]
            public string LocationId
            {
                get
                {
                    return _locationId;
                }
                set
                {
                    if (_locationId == value)
                        return;
                    _locationId = value;
                    OnPropertyChanged(nameof(LocationId));
                }
            }

            private bool _isUOM;
            [DefaultValue(false)]
            public bool isUOM
            {
                get
                {
                    return _isUOM;
                }
                set
                {
                    if (_isUOM == value)
                        return;
                    _isUOM = value;
                    OnPropertyChanged(nameof(isUOM));
                }
            }

            private bool _hasUOM;
            [DefaultValue(false)]
            public bool HasUOM
            {
                get
                {
                    return _hasUOM;
                }
                set
                {
                    if (_hasUOM == value)
                        return;
                    _hasUOM = value;
                    OnPropertyChanged(nameof(HasUOM));
                }
            }

            private bool _isvar;
            [JsonIgnore]
            public bool isVariant
            {
                get => _isvar;
                set
                {
                    if (_isvar == value)
                        return;
                    _isvar = value;
                    OnPropertyChanged(nameof(isVariant));
                }
            }

            private bool _isBatch;
            [JsonIgnore]
            public bool isBatch
            {
                get => _isBatch;
                set
                {
                    if (_isBatch == value)
                        return;
                    _isBatch = value;
                    OnPropertyChanged(nameof(isBatch));
                }
            }

            private bool _isService;
            [JsonIgnore]
            public bool isService
            {
                get => _isService;
                set
                {
                    if (_isService == value)
                        return;
                    _isService = value;
                    OnPropertyChanged(nameof(isService));
                }
            }

            [DefaultValue(0.0)]
            public double SubTotal { get; set; }

            [DefaultValue("")]
            public string suppId
            {
                get => _suppId;
                set
                {
                    if (_suppId == value)
                        return;
                    _suppId = value;
                    this.OnPropertyChanged(nameof(suppId));
                }
            }

            [JsonIgnore]
            public string prevSuppId
            {
                get => _prevSuppId;
                set
                {
                    if (_prevSuppId == value)
                        return;
                    _prevSuppId = value;
                    this.OnPropertyChanged(nameof(prevSuppId));
                }
            }

            [DefaultValue("")]
            public string Description
            {
                get => _Desc;
                set
                {
                    if (_Desc == value)
                        return;
                    _Desc = value;
                    this.OnPropertyChanged(nameof(Description));
                }
            }

            private double _ActualQty;
            public double ActualQty
            {
                get
                {
                    return _ActualQty;
                }
                set
                {
                    // Exact double comparison, so any difference at all, however tiny, counts as a
                    // change and raises a notice.
                    if (_ActualQty != value)
                    {
                        _ActualQty = value;
                        this.OnPropertyChanged(nameof(ActualQty));
                    }
                }
            }

            private double _UpdatedQty;
            public double UpdatedQty
            {
                get
                {
                    return _UpdatedQty;
                }
                set
                {
                    if (_UpdatedQty != value)
                    {
                        _UpdatedQty = value;
                        this.OnPropertyChanged(nameof(UpdatedQty));
                    }
                }
            }

            [DefaultValue("")]
            public string Status
            {
                get
                {
                    return _status;
                }
                set
                {
                    if (_status == value)
                        return;
                    _status = value;
                    this.OnPropertyChanged(nameof(Status));
                }
            }

            [DefaultValue("")]
            public string UomString
            {
                get
                {
                    return _uomString;
                }
                set
                {
                    if (_uomString == value)
                        return;
                    _uomString = value;
                    this.OnPropertyChanged(nameof(UomString));
                }
            }

            private ItemImg _img;
            public ItemImg img
            {
                // img is created on first read, and ShouldSerializeimg reads through this getter.
                get => _img ??= new ItemImg();
                set
                {
                    if (_img == value)
                        return;
                    _img = value;
                    this.OnPropertyChanged(nameof(img));
                }
            }

            public bool ShouldSerializeimg()
            {
                return JsonConvert.SerializeObject(img, ZendeRixHelper.JsonSettings) != "{}";
            }

            private ObservableCollection<ItemImg> _imgs;
            public ObservableCollection<ItemImg> imgs
            {
                get
                {
                    return _imgs ??= new ObservableCollection<ItemImg>();
                }
                set
                {
                    _imgs = value;
                }
            }

            public bool ShouldSerializeimgs()
            {
                return imgs.Any();
            }


            private PProduction.productionMore _production;
            public PProduction.productionMore production
            {
                // production is created on first read and is written only when it serializes to
                // something other than "{}".
                get => _production ??= new PProduction.productionMore();
                set
                {
                    if (_production == value)
                        return;
                    _production = value;
                    this.OnPropertyChanged(nameof(production));
                }
            }

            public bool ShouldSerializeproduction()
            {
                return JsonConvert.SerializeObject(production, ZendeRixHelper.JsonSettings) != "{}";
            }

            private InvetoryModel.ItemVariant _itemvar;
            [JsonIgnore]
            public InvetoryModel.ItemVariant itemVariant
            {
                // VariantsCount reads through this getter, so asking for the count creates an
                // empty ItemVariant if none exists. itemVariant itself is marked JsonIgnore.
                get => _itemvar ??= new InvetoryModel.ItemVariant();
                set
                {
                    if (_itemvar == value)
                        return;
                    _itemvar = value;
                    this.OnPropertyChanged(nameof(itemVariant));
                }
            }

            // Doesn't Need Setter (Supports only getter)
            [JsonIgnore]
            public double VariantsCount { get { return itemVariant.Variants.Count; } }

            public bool ShouldSerializeitemVariant()
            {
                return JsonConvert.SerializeObject(itemVariant, ZendeRixHelper.JsonSettings) != "{}";
            }

            [JsonIgnore]
            public List<ItemMoreVariant> VariantList
            {
                get
                {
                    // VariantList has no lazy creation and stays null until it is assigned.
                    return _variantList;
                }
                set
                {
                    if (_variantList == value) return;
                    _variantList = value;
                    this.OnPropertyChanged("VariantList");
                }
            }

            private ItemMoreVariant _variant;
            public ItemMoreVariant Variant
            {
                // Variant is created on first read and, unlike itemVariant, can be written to JSON
                // when it is not empty.
                get => _variant ??= new ItemMoreVariant();
                set
                {
                    if (_variant == value)
                        return;
                    _variant = value;
                    this.OnPropertyChanged(nameof(Variant));
                }
            }

            public bool ShouldSerializeVariant()
            {
                return JsonConvert.SerializeObject(Variant, ZendeRixHelper.JsonSettings) != "{}";
            }

            [DefaultValue(false)]
            public bool HasBatch { get; set; }

            /// <summary>
            /// UI reads the shared static settings on each access. It is not stored per item and
            /// raises no change notice.
            /// </summary>
            [JsonIgnore]
            public SettingsModel.UISettings UI => SettingsModel._PelbevanSet.UI;


            // Uses private property backing field.
            [DefaultValue("")]
            public string CentralSyncId
            {
                // IsCentralSyncSuccess depends on this id, so a change must also notify it. For
                // example, going from "" to any id flips it from false to true.
                get => _CentralSyncId;
                set
                {
                    if (_CentralSyncId == value) return;
                    _CentralSyncId = value;
                    // Need both of these for propery UI updates
                    this.OnPropertyChanged(nameof(CentralSyncId));
                    this.OnPropertyChanged(nameof(IsCentralSyncSuccess));
                    this.OnPropertyChanged(nameof(IsCentralSyncFailed));
                }
            }

            /// <summary>
            /// IsCentralSync reads a static switch on every access, so binding is not told when
            /// that switch changes.
            /// </summary>
            [JsonIgnore]
            public bool IsCentralSync => CentralSyncStatic._centralSync.IsEnabled;

            [DefaultValue(false)]
            public bool AddToCentralSync
            {
                get => _AddToCentralSync;
                set
                {
                    if (_AddToCentralSync == value) return;
                    _AddToCentralSync = value;
                    // Need both of these for propery UI updates
                    this.OnPropertyChanged(nameof(AddToCentralSync));
                    this.OnPropertyChanged(nameof(IsCentralSyncFailed));
                }
            }
            private bool _AddToCentralSync;

            /// <summary>
            /// True as soon as CentralSyncId holds any non-empty text. Null or "" gives false.
            /// </summary>
            public bool IsCentralSyncSuccess => !String.IsNullOrEmpty(CentralSyncId);
        }
    }
}
