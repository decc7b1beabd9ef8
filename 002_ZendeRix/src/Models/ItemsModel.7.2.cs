using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.JavaScript;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.SalesModel;

namespace ZendeRix.Models;

public partial class ItemsModel
{
    public partial class ItemStockPrintModel : INotifyPropertyChanged
    {
        private string _uid = "";
        /// <summary>
        /// Null is stored as an empty string, so UID never returns null.
        /// </summary>
        public string UID { get => _uid; set { if (_uid != value) { _uid = value ?? ""; OnPropertyChanged("UID"); } } }
        public string Code { get => _code; set { if (_code != value) { _code = value; OnPropertyChanged("Code"); } } }
        public string SecretCode { get => _secretCode; set { if (_secretCode != value) { _secretCode = value; OnPropertyChanged("SecretCode"); } } }
        public string Name { get => _name; set { if (_name != value) { _name = value; OnPropertyChanged("Name"); } } }
        private string _description = string.Empty;
        public string Description { get => _description; set { if (_description != value) { _description = value; OnPropertyChanged("Description"); } } }
        public string HSNCode { get => _hsnCode; set { if (_hsnCode != value) { _hsnCode = value; OnPropertyChanged("HSNCode"); } } }
        public string PartNo { get => _partNo; set { if (_partNo != value) { _partNo = value; OnPropertyChanged("PartNo"); } } }
        public double BuyingPrice { get => _buyingPrice; set { if (_buyingPrice != value) { _buyingPrice = value; OnPropertyChanged("BuyingPrice"); } } }
        public string UnitOfMeasure { get => _unitOfMeasure; set { if (_unitOfMeasure != value) { _unitOfMeasure = value; OnPropertyChanged("UnitOfMeasure"); } } }
        public string Company { get => _company; set { if (_company != value) { _company = value; OnPropertyChanged("Company"); } } }
        public string Size { get => _size; set { if (_size != value) { _size = value; OnPropertyChanged("Size"); } } }
        public string Supplier { get => _supplier; set { if (_supplier != value) { _supplier = value; OnPropertyChanged("Supplier"); } } }
        public string Brand { get => _brand; set { if (_brand != value) { _brand = value; OnPropertyChanged("Brand"); } } }
        public string Category { get => _category; set { if (_category != value) { _category = value; OnPropertyChanged("Category"); } } }
        public string RacLocation { get => _racLocation; set { if (_racLocation != value) { _racLocation = value; OnPropertyChanged("RacLocation"); } } }
        public double Tax { get => _tax; set { if (_tax != value) { _tax = value; OnPropertyChanged("Tax"); } } }
        public double Cost { get => _cost; set { if (_cost != value) { _cost = value; OnPropertyChanged("Cost"); } } }
        public double SPrice { get => _sPrice; set { if (_sPrice != value) { _sPrice = value; OnPropertyChanged("SPrice"); } } }
        public double OPrice { get => _oPrice; set { if (_oPrice != value) { _oPrice = value; OnPropertyChanged("OPrice"); } } }
        public double WPrice { get => _wPrice; set { if (_wPrice != value) { _wPrice = value; OnPropertyChanged("WPrice"); } } }
        public double MRP { get => _mrp; set { if (_mrp != value) { _mrp = value; OnPropertyChanged("MRP"); } } }
        public double IQty { get => _iQty; set { if (_iQty != value) { _iQty = value; OnPropertyChanged("IQty"); } } }
        public double SQty { get => _sQty; set { if (_sQty != value) { _sQty = value; OnPropertyChanged("SQty"); } } }
        public double Stock { get => _stock; set { if (_stock != value) { _stock = value; OnPropertyChanged("Stock"); } } }
        private string _locationName = string.Empty;
        public string Location_Name { get => _locationName; set { if (_locationName != value) { _locationName = value; OnPropertyChanged("Location_Name"); } } }
        private string _vname = string.Empty;
        public string Variant_Name { get => _vname; set { if (_vname != value) { _vname = value; OnPropertyChanged("Variant_Name"); } } }
        private string _batch_id = string.Empty;
        public string Batch_Id { get => _batch_id; set { if (_batch_id != value) { _batch_id = value; OnPropertyChanged("Batch_Id"); } } }
        public double Actual_Stock { get => _actualStock; set { if (_actualStock != value) { _actualStock = value; OnPropertyChanged("Actual_Stock"); } } }

        public double TotalCost { get => _totalcost; set { if (_totalcost != value) { _totalcost = value; OnPropertyChanged("TotalCost"); } } }
        /// <summary>
        /// MemberwiseClone copies every field as it stands, including the PropertyChanged
        /// subscribers.
        /// </summary>
        public ItemStockPrintModel ShallowCopy()
        {
            return (ItemStockPrintModel)this.MemberwiseClone();
        }
    }


    /// <summary>
    /// Print row for the item list. Every member is a string or a double, so ShallowCopy yields a
    /// fully independent copy apart from shared event subscribers.
    /// </summary>
    public class ItemListPrintModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // uid
        private string _uid = "";
        /// <summary>
        /// Null is stored as an empty string, so UID never returns null.
        /// </summary>
        public string UID { get => _uid; set { if (_uid != value) { _uid = value ?? ""; OnPropertyChanged("UID"); } } }

        // code
        private string _code;
        public string Code { get => _code; set { if (_code != value) { _code = value; OnPropertyChanged("Code"); } } }

        private string _secretCode;
        public string SecretCode { get => _secretCode; set { if (_secretCode != value) { _secretCode = value; OnPropertyChanged("SecretCode"); } } }

        // name
        private string _name;
        public string Name { get => _name; set { if (_name != value) { _name = value; OnPropertyChanged("Name"); } } }

        private string _description = string.Empty;
        public string Description { get => _description; set { if (_description != value) { _description = value; OnPropertyChanged("Description"); } } }

        // hsn code
        private string _hsnCode;
        public string HSNCode { get => _hsnCode; set { if (_hsnCode != value) { _hsnCode = value; OnPropertyChanged("HSNCode"); } } }

        // part no
        private string _partNo;
        public string PartNo { get => _partNo; set { if (_partNo != value) { _partNo = value; OnPropertyChanged("PartNo"); } } }

        // buying price
        private double _buyingPrice;
        public double BuyingPrice { get => _buyingPrice; set { if (_buyingPrice != value) { _buyingPrice = value; OnPropertyChanged("BuyingPrice"); } } }

        // unit of measure
        private string _unitOfMeasure;
        public string UnitOfMeasure { get => _unitOfMeasure; set { if (_unitOfMeasure != value) { _unitOfMeasure = value; OnPropertyChanged("UnitOfMeasure"); } } }

        // company
        private string _company;
        public string Company { get => _company; set { if (_company != value) { _company = value; OnPropertyChanged("Company"); } } }

        // size
        private string _size;
        public string Size { get => _size; set { if (_size != value) { _size = value; OnPropertyChanged("Size"); } } }

        // supplier
        private string _supplier;
        public string Supplier { get => _supplier; set { if (_supplier != value) { _supplier = value; OnPropertyChanged("Supplier"); } } }

        // brand
        private string _brand;
        public string Brand { get => _brand; set { if (_brand != value) { _brand = value; OnPropertyChanged("Brand"); } } }

        // category
        private string _category;
        public string Category { get => _category; set { if (_category != value) { _category = value; OnPropertyChanged("Category"); } } }

        // rac location
        private string _racLocation;
        public string RacLocation { get => _racLocation; set { if (_racLocation != value) { _racLocation = value; OnPropertyChanged("RacLocation"); } } }

        // tax
        private double _tax;
        public double Tax { get => _tax; set { if (_tax != value) { _tax = value; OnPropertyChanged("Tax"); } } }

        // cost
        private double _cost;
        public double Cost { get => _cost; set { if (_cost != value) { _cost = value; OnPropertyChanged("Cost"); } } }

        // sprice
        private double _sPrice;
        public double SPrice { get => _sPrice; set { if (_sPrice != value) { _sPrice = value; OnPropertyChanged("SPrice"); } } }

        // oprice
        private double _oPrice;
        public double OPrice { get => _oPrice; set { if (_oPrice != value) { _oPrice = value; OnPropertyChanged("OPrice"); } } }

        // wprice
        private double _wPrice;
        public double WPrice { get => _wPrice; set { if (_wPrice != value) { _wPrice = value; OnPropertyChanged("WPrice"); } } }

        // mrp
        private double _mrp;
        public double MRP { get => _mrp; set { if (_mrp != value) { _mrp = value; OnPropertyChanged("MRP"); } } }


        /// <summary>
        /// MemberwiseClone also copies the PropertyChanged delegate, so the copy notifies the same
        /// subscribers as the source.
        /// </summary>
        public ItemListPrintModel ShallowCopy()
        {
            return (ItemListPrintModel)this.MemberwiseClone();
        }


    }


    /// <summary>
    /// One stock-report row: an item's prices, quantities and tax, with taxed prices derived from
    /// them. It also holds the variant and per-location lists, plus visibility flags that follow
    /// the user's stock-report access rights.
    /// </summary>
    public class ItemStockModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // uid
        private string _uid = "";
        /// <summary>
        /// Null is stored as an empty string, so UID never returns null.
        /// </summary>
        public string UID { get => _uid; set { if (_uid != value) { _uid = value ?? ""; OnPropertyChanged("UID"); } } }

        // code
        private string _code;
        public string Code { get => _code; set { if (_code != value) { _code = value; OnPropertyChanged("Code"); } } }

        // name
        private string _name;
        public string Name { get => _name; set { if (_name != value) { _name = value; OnPropertyChanged("Name"); } } }

        private string _description = string.Empty;
        public string Description { get => _description; set { if (_description != value) { _description = value; OnPropertyChanged("Description"); } } }

        // hsn code
        private string _hsnCode;
        public string HSNCode { get => _hsnCode; set { if (_hsnCode != value) { _hsnCode = value; OnPropertyChanged("HSNCode"); } } }

        // part no
        private string _partNo;
        public string PartNo { get => _partNo; set { if (_partNo != value) { _partNo = value; OnPropertyChanged("PartNo"); } } }

        // buying price
        private double _buyingPrice;
        public double BuyingPrice { get => _buyingPrice; set { if (_buyingPrice != value) { _buyingPrice = value; OnPropertyChanged("BuyingPrice"); } } }

        // unit of measure
        private string _unitOfMeasure;
        public string UnitOfMeasure { get => _unitOfMeasure; set { if (_unitOfMeasure != value) { _unitOfMeasure = value; OnPropertyChanged("UnitOfMeasure"); } } }

        // company
        private string _company;
        public string Company { get => _company; set { if (_company != value) { _company = value; OnPropertyChanged("Company"); } } }

        // size
        private string _size;
        public string Size { get => _size; set { if (_size != value) { _size = value; OnPropertyChanged("Size"); } } }

        // supplier
        private string _supplier;
        public string Supplier { get => _supplier; set { if (_supplier != value) { _supplier = value; OnPropertyChanged("Supplier"); } } }

        // brand
        private string _brand;
        public string Brand { get => _brand; set { if (_brand != value) { _brand = value; OnPropertyChanged("Brand"); } } }

        // category
        private string _category;
        public string Category { get => _category; set { if (_category != value) { _category = value; OnPropertyChanged("Category"); } } }

        // rac location
        private string _racLocation;
        public string RacLocation { get => _racLocation; set { if (_racLocation != value) { _racLocation = value; OnPropertyChanged("RacLocation"); } } }

        // tax
        private double _tax;
        public double Tax { get => _tax; set { if (_tax != value) { _tax = value; OnPropertyChanged("Tax"); } } }


        // sprice
        private double _sPrice;
        public double SPrice { get => _sPrice; set { if (_sPrice != value) { _sPrice = value; OnPropertyChanged("SPrice"); } } }

        // oprice
        private double _oPrice;
        public double OPrice { get => _oPrice; set { if (_oPrice != value) { _oPrice = value; OnPropertyChanged("OPrice"); } } }

        // wprice
        private double _wPrice;
        public double WPrice { get => _wPrice; set { if (_wPrice != value) { _wPrice = value; OnPropertyChanged("WPrice"); } } }

        // mrp
        private double _mrp;
        public double MRP { get => _mrp; set { if (_mrp != value) { _mrp = value; OnPropertyChanged("MRP"); } } }

        private double _avgBp;
        public double AvgBp { get => _avgBp; set { if (_avgBp != value) { _avgBp = value; OnPropertyChanged("AvgBp"); } } }

        // iq
        private double _iQty;
        public double IQty { get => _iQty; set { if (_iQty != value) { _iQty = value; OnPropertyChanged("IQty"); } } }

        // sq
        private double _sQty;
        public double SQty { get => _sQty; set { if (_sQty != value) { _sQty = value; OnPropertyChanged("SQty"); } } }

        // stock
        private double _stock;
        public double Stock { get => _stock; set { if (_stock != value) { _stock = value; OnPropertyChanged("Stock"); } } }


        // cost
        private double _cost;
        public double Cost { get => _cost; set { if (_cost != value) { _cost = value; OnPropertyChanged("Cost"); } } }

        public ObservableCollection<LocationStockViewModel> locations { get; set; } = new ObservableCollection<LocationStockViewModel>();

        bool _viewButton;
        public bool ViewButtonIcons { get => _viewButton; set { if (_viewButton != value) { _viewButton = value; OnPropertyChanged("ViewButtonIcons"); } } }

        /// <summary>
        /// Tax is a percentage on top of the net price. BuyingPrice 200 with Tax 18 gives 200 + 200
        /// * 18 / 100 = 236. With Tax 0 the value equals the net price.
        /// </summary>
        public double BuyingWTax
        {
            get { return (this.BuyingPrice + (this.BuyingPrice * this.Tax / 100)); }

        }
        /// <summary>
        /// Same formula as BuyingWTax, applied to SPrice. SPrice 150 with Tax 5 gives 157.5.
        /// </summary>
        public double SPriceWTax
        {
            get { return (this.SPrice + (this.SPrice * this.Tax / 100)); }

        }
        /// <summary>
        /// Same formula, applied to OPrice.
        /// </summary>
        public double OPriceWTax
        {
            get { return (this.OPrice + (this.OPrice * this.Tax / 100)); }

        }
        /// <summary>
        /// Same formula, applied to WPrice.
        /// </summary>
        public double WPriceWTax
        {
            get { return (this.WPrice + (this.WPrice * this.Tax / 100)); }

        }
        /// <summary>
        /// The net price and the taxed price on two lines, for a two-row cell. BuyingPrice 200 with
        /// Tax 18 gives "200\n236". ToString is neither rounded nor fixed in culture, so 99.99 at
        /// 5% shows as 104.9895 with the current culture's decimal mark.
        /// </summary>
        public string BuyingPrices { get { return this.BuyingPrice.ToString() + "\n" + this.BuyingWTax.ToString(); } }
        public string SPrices { get { return this.SPrice.ToString() + "\n" + this.SPriceWTax.ToString(); } }
        public string OPrices { get { return this.OPrice.ToString() + "\n" + this.OPriceWTax.ToString(); } }
        public string WPrices { get { return this.WPrice.ToString() + "\n" + this.WPriceWTax.ToString(); } }

        /// <summary>
        /// Each column-visibility flag starts from the access limits as they stand when the
        /// instance is created. Later changes to those limits reach an existing instance only
        /// through its setter or Dispose.
        /// </summary>
        private bool _TaxVisible = PelbevanPref._accessLimit.StkRptPrv.Tax;
        public bool TaxVisible
        {
            get => _TaxVisible;
            set
            {
                if (_TaxVisible == value)
                    return;

                _TaxVisible = value;
                OnPropertyChanged("TaxVisible");
            }

        }

        private bool _CostVisible = PelbevanPref._accessLimit.StkRptPrv.Cost;
        public bool CostVisible
        {
            get => _CostVisible;
            set
            {
                if (_CostVisible == value)
                    return;

                _CostVisible = value;
                OnPropertyChanged("CostVisible");
            }
        }
        private bool _SupVisible = PelbevanPref._accessLimit.StkRptPrv.Supplier;
        public bool SupVisible
        {
            get => _SupVisible;
            set
            {
                if (_SupVisible == value)
                    return;

                _SupVisible = value;
                OnPropertyChanged("SupVisible");
            }

        }

        private bool _BuyPriceVisible = PelbevanPref._accessLimit.StkRptPrv.BuyingPrice;
        public bool BuyPriceVisible
        {
            get => _BuyPriceVisible;
            set
            {
                if (_BuyPriceVisible == value)
                    return;

                _BuyPriceVisible = value;
                OnPropertyChanged("BuyPriceVisible");
            }
        }
        private bool _varListVisible;
        public bool VariantListVisible
        {
            get => _varListVisible;
            set
            {
                if (_varListVisible == value)
                    return;

                _varListVisible = value;
                OnPropertyChanged("VariantListVisible");
            }
        }
        private ObservableCollection<MultiItemModel> _multiItems;
        public ObservableCollection<MultiItemModel> multiItems
        {
            // Created on first read, so this getter never returns null. Assigning null makes the
            // next read start a new empty collection, and the setter raises no change notice.
            get => _multiItems ?? (_multiItems = new ObservableCollection<MultiItemModel>());
            set
            {
                _multiItems = value;
            }
        }
        /// <summary>
        /// Excluded from Newtonsoft.Json serialization because it is derived from multiItems, which
        /// is serialized.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<MultiItemModel> VaariantList { get; set; }
        /// <summary>
        /// The list stores a shallow copy, so later top-level changes to the caller's object don't
        /// reach the stored item. VaariantList is rebuilt as a separate List of the variants with a
        /// non-empty VCode. It doesn't follow later changes to multiItems until this method runs
        /// again.
        /// </summary>
        public void AddVariantList(MultiItemModel multi)
        {
            multiItems?.Add(multi.ShallowCopy());
            if (this.multiItems.Count > 0)
            {
                VariantListVisible = true;
            }
            else
            {
                VariantListVisible = false;
            }
            // Rebuilt with ToList rather than left as a lazy Where, so bindings see a fixed
            // snapshot and the filter isn't re-run on every enumeration.
            VaariantList = multiItems.Where(x => !string.IsNullOrEmpty(x.VCode)).ToList();
            // VaariantList is an auto-property and the multiItems setter raises nothing, so both
            // are announced here by hand. VariantListVisible is raised again so views refresh even
            // when the flag kept its value.
            OnPropertyChanged("VaariantList");
            OnPropertyChanged("multiItems");
            OnPropertyChanged("VariantListVisible");
        }
        /// <summary>
        /// Stores a shallow copy of the location row. Adding to the ObservableCollection already
        /// raises CollectionChanged; the extra notice is for bindings to the locations property
        /// itself.
        /// </summary>
        public void AddLocationList(LocationStockViewModel viewModel)
        {
            locations.Add(viewModel.ShallowCopy());
            OnPropertyChanged("locations");
        }
        private MultiItemListModel _multiList;
        public MultiItemListModel MultiItemList
        {
            get => _multiList ?? (_multiList = new MultiItemListModel());
            set
            {
                // The casts to object force a reference comparison, so a user-defined == on
                // MultiItemListModel cannot decide whether a new instance is treated as a change.
                if ((object)_multiList == (object)value)
                    return;

                _multiList = value;
                OnPropertyChanged("MultiItemList");
            }
        }

        /// <summary>
        /// The WTax and Prices properties are computed and have no setter, so nothing announces
        /// them when a price or Tax changes. Call this after changing prices or tax so bound cells
        /// recompute. It also re-announces the stored fields and MultiItemList so a whole row
        /// refreshes at once.
        /// </summary>
        public void inputchange()
        {
            OnPropertyChanged("BuyingWTax");

            OnPropertyChanged("SPriceWTax");
            OnPropertyChanged("OPriceWTax");
            OnPropertyChanged("WPriceWTax");

            OnPropertyChanged("BuyingPrices");
            OnPropertyChanged("SPrices");
            OnPropertyChanged("OPrices");
            OnPropertyChanged("WPrices");
            OnPropertyChanged("Code");
            OnPropertyChanged("Name");
            OnPropertyChanged("HSNCode");
            OnPropertyChanged("PartNo");
            OnPropertyChanged("BuyingPrice");
            OnPropertyChanged("UnitOfMeasure");
            OnPropertyChanged("Company");
            OnPropertyChanged("Size");
            OnPropertyChanged("Supplier");
            OnPropertyChanged("Brand");
            OnPropertyChanged("Category");
            OnPropertyChanged("RacLocation");
            OnPropertyChanged("Tax");
            OnPropertyChanged("SPrice");
            OnPropertyChanged("OPrice");
            OnPropertyChanged("WPrice");
            OnPropertyChanged("MRP");
            OnPropertyChanged("IQty");
            OnPropertyChanged("SQty");
            OnPropertyChanged("Stock");
            OnPropertyChanged("AvgBp");
            OnPropertyChanged("Description");
            OnPropertyChanged("MultiItemList");

        }
        /// <summary>
        /// MemberwiseClone shares the multiItems and locations collections with the source, and
        /// also the PropertyChanged subscribers, since the event's delegate field is copied.
        /// Reading this.MultiItemList first creates one on the source if it was null. Assigning the
        /// copy through the setter raises MultiItemList on the clone, which reaches the shared
        /// subscribers with the clone as sender.
        /// </summary>
        public ItemStockModel ShallowCopy()
        {
            var obj = (ItemStockModel)this.MemberwiseClone();
            obj.MultiItemList = this.MultiItemList.ShallowCopy();
            return obj;
        }

        /// <summary>
        /// Resets the values for reuse rather than releasing anything. Strings go back to empty,
        /// not null, and numbers go back to 0. Each assignment that changes a value raises its own
        /// change notice. Only the members assigned here are reset.
        /// </summary>
        public void Dispose()
        {
            multiItems?.Clear();
            Code = string.Empty;
            Name = string.Empty;
            HSNCode = string.Empty;
            PartNo = string.Empty;
            BuyingPrice = 0;
            UnitOfMeasure = string.Empty;
            Company = string.Empty;
            Size = string.Empty;
            Supplier = string.Empty;
            Brand = string.Empty;
            Category = string.Empty;
            RacLocation = string.Empty;
            Tax = 0;
            SPrice = 0;
            Cost = 0;
            OPrice = 0;
            WPrice = 0;
            MRP = 0;
            IQty = 0;
            SQty = 0;
            Stock = 0;
            AvgBp = 0;
            Description = string.Empty;
            // Re-reads the access limits so a reused instance follows the rights in force now
            // rather than those at construction.
            CostVisible = PelbevanPref._accessLimit.StkRptPrv.Cost;
            TaxVisible = PelbevanPref._accessLimit.StkRptPrv.Tax;

        }
    }
    /// <summary>
    /// One variant's stock line. Setters raise a notice only when the value actually changes.
    /// </summary>
    public class VariantStockModel : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _uid = string.Empty;
        public string Uid
        {
            get { return _uid; }
            set
            {
                if (_uid == value)
                    return;

                _uid = value;
                OnPropertyChanged("Uid");
            }
        }

        private string _code = string.Empty;
        public string Code
        {
            get { return _code; }
            set
            {
                if (_code == value)
                    return;

                _code = value;
                OnPropertyChanged("Code");
            }
        }

        private string _vname = string.Empty;
        public string VName
        {
            get { return _vname; }
            set
            {
                if (_vname == value)
                    return;

                _vname = value;
                OnPropertyChanged("VName");
            }
        }
        private double _qty;
        public double Qty
        {
            get { return _qty; }
            set
            {
                if (_qty == value)
                    return;

                _qty = value;
                OnPropertyChanged("Qty");
            }
        }
        private int _vidx;
        public int VIdx
        {
            get { return _vidx; }
            set
            {
                if (_vidx == value)
                    return;

                _vidx = value;
                OnPropertyChanged("VIdx");
            }
        }
        /// <summary>
        /// All fields are strings, numbers or the event delegate, so the copy shares only its
        /// subscribers with the source.
        /// </summary>
        public VariantStockModel ShallowCopy()
        {
            return (VariantStockModel)this.MemberwiseClone();
        }

    }
    public partial class StockReportSearchModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _stockSearch = String.Empty;
        public ItemsMain _item { get; set; } = new ItemsMain();
        /// <summary>
        /// Field initializers run before this body whatever their textual position, so LocationList
        /// and _item already exist when LoadLocation runs.
        /// </summary>
        public StockReportSearchModel()
        {
            LoadLocation();
        }
        /// <summary>
        /// Defaults to true, so typing into StockSearch triggers searchitem from the start.
        /// </summary>
        private bool _isSelect = true;
        public ObservableCollection<LocationModel> LocationList { get; set; } = new ObservableCollection<LocationModel>();
        /// <summary>
        /// Range and filter bounds are kept as text exactly as entered. Nothing here parses them or
        /// checks that a From bound is not above its To bound.
        /// </summary>
        private string _department = string.Empty;
        private string _supplier = string.Empty;
        private string _pricefrm = string.Empty;
        private string _priceto = string.Empty;
        private string _stockFrm = string.Empty;
        private string _stockto = string.Empty;
        private string _tax = string.Empty;
        private string _brand = string.Empty;
        private string _Company = string.Empty;
        private string _size = string.Empty;
        private string _LocationId = string.Empty;
        private List<string> _selectSupplierList = new List<string>();


        private bool _isCheckBoxSelect;
        private bool _stockCtn;
        private bool _withTaxOnly;
        private bool _groupStock;
        private bool _allCat;
        private bool _allmainCat;
        private bool _allmainCatVis;
        private bool _allSubCat;
        private bool _allSupplier;
        private bool _allsubCatVis;
        private bool _ItemSearchpopup;
        private ItemsMain _TempSelectedItem;
        private bool _HideZeroStock = true;
        private bool _allItem = true;
        private List<string> _checkedCat = new List<string>();
        private List<string> _checkedMainCat = new List<string>();
        private List<string> _checkedSubCat = new List<string>();
        private DateTime? _datefrm;
        /// <summary>
        /// Null means no date has been chosen. Lifted == on DateTime? treats null and a date as
        /// different, so clearing a set date raises a notice.
        /// </summary>
        public DateTime? Datefrm { get => _datefrm; set { if (_datefrm != value) { _datefrm = value; OnPropertyChanged("Datefrm"); } } }
        private DateTime? _dateto;
        public DateTime? Dateto { get => _dateto; set { if (_dateto != value) { _dateto = value; OnPropertyChanged("Dateto"); } } }
        /// <summary>
        /// The search runs after the change notice, so handlers of StockSearch see the new text
        /// before results are produced. Setting the same text again triggers nothing.
        /// </summary>
        public string StockSearch
        {
            get
            {
                return _stockSearch;
            }
            set
            {
                if (_stockSearch == value)
                    return;

                _stockSearch = value;
                OnPropertyChanged("StockSearch");
                // With IsSelected false the text is stored and announced, but no search runs.
                if (IsSelected)
                {
                    searchitem();
                }

            }
        }
        public bool IsSelected
        {
            get => _isSelect;
            set
            {
                if (_isSelect == value)
                    return;

                _isSelect = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public string Department
        {
            get
            {
                return _department;
            }

            set
            {
                if (_department == value)
                    return;

                _department = value;
                OnPropertyChanged("Department");
            }
        }
        public string Supplier
        {
            get
            {
                return _supplier;
            }

            set
            {
                if (_supplier == value)
                    return;

                _supplier = value;
                OnPropertyChanged("Supplier");
            }
        }
        public string PriceFrm
        {
            get
            {
                return _pricefrm;
            }

            set
            {
                if (_pricefrm == value)
                    return;

                _pricefrm = value;
                OnPropertyChanged("PriceFrm");
            }
        }
        public string PriceTo
        {
            get
            {
                return _priceto;
            }

            set
            {
                if (_priceto == value)
                    return;

                _priceto = value;
                OnPropertyChanged("PriceTo");
            }
        }
        public string StockFrm
        {
            get
            {
                return _stockFrm;
            }

            set
            {
                if (_stockFrm == value)
                    return;

                _stockFrm = value;
                OnPropertyChanged("StockFrm");
            }
        }
        public string StockTo
        {
            get
            {
                return _stockto;
            }

            set
            {
                if (_stockto == value)
                    return;

                _stockto = value;
                OnPropertyChanged("StockTo");
            }
        }
        public string Tax
        {
            get
            {
                return _tax;
            }

            set
            {
                if (_tax == value)
                    return;

                _tax = value;
                OnPropertyChanged("Tax");
            }
        }
        public string Brand
        {
            get
            {
                return _brand;
            }
            set
            {
                if (_brand == value)
                    return;

                _brand = value;
                OnPropertyChanged("Brand");
            }
        }
        public string Company
        {
            get
            {
                return _Company;
            }
            set
            {
                if (_Company == value)
                    return;

                _Company = value;
                OnPropertyChanged("Company");
            }
        }
        public string Size
        {
            get
            {
                return _size;
            }
            set
            {
                if (_size == value)
                    return;

                _size = value;
                OnPropertyChanged("Size");
            }
        }

    }
}
