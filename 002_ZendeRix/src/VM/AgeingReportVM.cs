/*
 * Builds an ageing report of outstanding receivables or payables and presents it to a WPF-style
 * view. The customer, supplier and cost-centre pick lists are loaded first, each with a leading
 * "All" entry. ShowAgeingReport then uses the criteria held in Ageingm to build one of two SQL
 * texts, runs it and refills ageinggroupsreportlist. AgeingMainListMain and TotalAmountDue filter
 * and sum that list each time they are read, so the view has to be notified after every refill.
 * Commands hand the whole view model to report services for printing or Excel output, or open a
 * customer on double-click.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;

namespace ZendeRix.VM;

public class AgeingReportVM : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>
    /// Holds every row returned by the last query, with no filter applied. ShowAgeingReport clears
    /// it before each refill, and AgeingMainListMain reads it to build the filtered view.
    /// </summary>
    public ObservableCollection<AgeingreportvModel> ageinggroupsreportlist { get; set; } = [];

    /// <summary>
    /// Initialize is started but not awaited, so the pick lists may still be empty when the
    /// constructor returns and fill in later through change notifications.
    /// </summary>
    public AgeingReportVM() => Initialize();

    private AgeingreportvModel _ageing = new();

    /// <summary>
    /// Holds the report criteria: dates, credit type, selected ids and cost centre. The report rows
    /// are separate instances of the same model type.
    /// </summary>
    public AgeingreportvModel Ageingm
    {
        get => _ageing;
        set
        {
            if (_ageing == value) return;
            _ageing = value;
            OnPropertyChanged(nameof(Ageingm));
        }
    }
    public IList<Costcentre> CostCentresList { get; set; }

    /// <summary>
    /// Replaces the list instead of changing it in place, so the explicit notification is what
    /// makes bound controls show the new list. The "All" entry has an empty idx.
    /// </summary>
    public void LoadCostCentres()
    {
        PelbevanPref._CostCentreList.LoadCostCentre();
        CostCentresList =
        [
            new Costcentre { CostCent = "All", idx = "" },.. PelbevanPref._CostCentreList.Data
        ];
        OnPropertyChanged(nameof(CostCentresList));
    }

    private string _searchCustomer = "";
    public string SearchCustomer
    {
        get => _searchCustomer;
        set
        {
            if (_searchCustomer == value) return;
            _searchCustomer = value;
            OnPropertyChanged(nameof(SearchCustomer));
        }
    }

    private CustomerModel _selectCustomer;
    public CustomerModel SelectCustomer
    {
        // The getter creates an empty CustomerModel on first read, so bindings and
        // ShowAgeingReport can read SelectCustomer.id without a null check. Setting null stores
        // null, and the next read replaces it with a fresh instance.
        get => _selectCustomer ??= new CustomerModel();
        set
        {
            if (_selectCustomer == value) return;
            _selectCustomer = value;
            OnPropertyChanged(nameof(SelectCustomer));
            // Copying the id into Ageingm.CustomerId drives both the list filter and the @custId
            // query parameter. Setting null leaves the previous id in place.
            if (value == null) return;
            Ageingm.CustomerId = value.idd;
        }
    }

    private string _supplierSearch = "";
    public string SupplierSearch
    {
        get => _supplierSearch;
        set
        {
            if (_supplierSearch == value) return;
            _supplierSearch = value;
            OnPropertyChanged(nameof(SupplierSearch));
        }
    }

    private SupplierModel.Supplier_model _selectedSupplier;
    public SupplierModel.Supplier_model SelectedSupplier
    {
        // Uses the same lazy creation as SelectCustomer. Its SupplierId is what ShowAgeingReport
        // checks and binds as @suppId.
        get => _selectedSupplier ??= new SupplierModel.Supplier_model();
        set
        {
            if (_selectedSupplier == value) return;
            _selectedSupplier = value;
            OnPropertyChanged(nameof(SelectedSupplier));
            if (value == null) return;
            Ageingm.SupplierId = value.SupplierId;
        }
    }
    /// <summary>
    /// Each read creates a new command. Clearing Ageingm.CustomerId removes the customer filter
    /// from AgeingMainListMain, while the _selectCustomer reference is kept.
    /// </summary>
    public ICommand SearchKeyDownCommand => new RelayCommand(_ => { SelectCustomer.Dispose(); Ageingm.CustomerId = ""; });
    public IList<SupplierModel.Supplier_model> SupplierList { get; set; }

    /// <summary>
    /// Because this is async void, the caller cannot await it and its exceptions do not reach
    /// Initialize. The list is "All" (empty id), then every cached supplier, then each customer
    /// with allowInvd, mapped into supplier shape. For example, two suppliers and one such customer
    /// give four entries.
    /// </summary>
    public async void LoadSupplier()
    {
        await SupplierModel._SupplierList.LoadSupplier();

        var f = new List<SupplierModel.Supplier_model> {
                    new SupplierModel.Supplier_model {Supplier = "All", SupplierId = ""}
        }.Concat(SupplierModel._SupplierList.Supplier);

        SupplierList = f.Concat(CrmStatic._customerList.customer.Where(x => x.moredetails.cusmores.allowInvd).
        Select(x => new SupplierModel.Supplier_model
        {
            Supplier = x.Name,
            SupplierId = x.id,
            ShopAddress = x.address,
            SupplierMob = x.MobNo,
            GST = x.GSTIN,
        })).
            ToList();
        OnPropertyChanged(nameof(SupplierList));
    }

    /// <summary>
    /// Awaiting LoadCustomer first fills the customer cache before LoadSupplier merges from it.
    /// LoadCustomer reads the supplier cache before LoadSupplier refreshes it, so its supplier
    /// entries come from whatever that cache already holds.
    /// </summary>
    public async Task Initialize()
    {
        await LoadCustomer();
        LoadSupplier();
        LoadCostCentres();
    }

    public IList<CustomerModel> CustomerList { get; set; }

    /// <summary>
    /// Mirrors LoadSupplier: "All" with an empty id, then cached customers, then each supplier
    /// whose moredetails.allowInv is set, mapped into CustomerModel fields.
    /// </summary>
    public async Task LoadCustomer()
    {
        await CrmStatic._customerList.LoadCustomer();
        var f = new List<CustomerModel> {
                    new CustomerModel {Name = "All", id = ""}
        }.Concat(CrmStatic._customerList.customer);

        CustomerList = f.Concat(
            SupplierModel._SupplierList.Supplier.Where(x => x.moredetails.allowInv).
            Select(x => new CustomerModel()
            {
                id = x.SupplierId,
                Name = x.Supplier,
                address= x.ShopAddress,
                MobNo = x.SupplierMob,
                GSTIN = x.GST
            })
        ).ToList();
        OnPropertyChanged(nameof(CustomerList));
    }

    /// <summary>
    /// Recomputed on every read, with no cache. An empty CustomerId or SupplierId, or a cost centre
    /// that is empty or "ALL" in any letter case, skips that filter. Rows keep the party id in
    /// CustomerId for both credit types, because ShowAgeingReport maps Cosid there, so the supplier
    /// filter also compares against CustomerId. For example, with CustomerId "" and
    /// SelectedCostCenter "All", every row is returned.
    /// </summary>
    public IEnumerable<AgeingreportvModel> AgeingMainListMain
    {
        get
        {
            IEnumerable<AgeingreportvModel> x = ageinggroupsreportlist.AsEnumerable();
            x = string.IsNullOrEmpty(Ageingm.CustomerId) || string.IsNullOrEmpty(Ageingm.CustomerId) ? x.AsEnumerable() : x.Where(x => x.CustomerId == Ageingm.CustomerId);
            x = string.IsNullOrEmpty(Ageingm.SelectedCostCenter) || Ageingm.SelectedCostCenter.ToUpper() == "ALL" ? x.AsEnumerable() : x.Where(x => x.SelectedCostCenter == Ageingm.SelectedCostCenter);
            x = string.IsNullOrEmpty(Ageingm.SupplierId) || string.IsNullOrEmpty(Ageingm.SupplierId) ? x.AsEnumerable() : x.Where(x => x.CustomerId == Ageingm.SupplierId);

            return x;
        }
    }

    /// <summary>
    /// Sums only the filtered rows, so it follows the current filters. It has no backing field and
    /// is raised explicitly after each refill.
    /// </summary>
    public double TotalAmountDue => AgeingMainListMain.Sum(x => x.AmountDue);

    /// <summary>
    /// Stores a shallow copy, so later changes to the passed instance do not reach the stored row.
    /// The collection raises its own change events, and the extra notification refreshes bindings
    /// to the filtered view.
    /// </summary>
    public void addageing(AgeingreportvModel ageingrepo)
    {
        ageinggroupsreportlist.Add(ageingrepo.ShallowCopy());
        OnPropertyChanged(nameof(ageinggroupsreportlist));
        OnPropertyChanged(nameof(AgeingMainListMain));
    }

    /// <summary>
    /// Used both as the criteria object (Ageingm) and as a single report row. Only some of its
    /// properties are meaningful in each role.
    /// </summary>
    public class AgeingreportvModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private string _invoiceno = "";
        public string InvoiceNo
        {
            get => _invoiceno;
            set
            {
                if (_invoiceno == value) return;
                _invoiceno = value;
                OnPropertyChanged(nameof(InvoiceNo));
            }
        }

        private DateTime _dates = DateTime.Now;
        public DateTime Dates
        {
            get => _dates;
            set
            {
                if (_dates == value) return;
                _dates = value;
                OnPropertyChanged(nameof(Dates));
            }
        }

        /// <summary>
        /// Each new instance starts its range at the helper's report start date for the current
        /// time and ends it at DateTime.Now.
        /// </summary>
        private DateTime _datefrom = ZendeRixHelper.GetReportStartDate(DateTime.Now);
        public DateTime DateFrom
        {
            get => _datefrom;
            set
            {
                if (_datefrom == value) return;
                _datefrom = value;
                OnPropertyChanged(nameof(DateFrom));
            }
        }

        private DateTime _dateto = DateTime.Now;
        public DateTime DateTo
        {
            get => _dateto;
            set
            {
                if (_dateto == value) return;
                _dateto = value;
                OnPropertyChanged(nameof(DateTo));
            }
        }

        private string _name = "";
        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private double _amountdue;
        public double AmountDue
        {
            get => _amountdue;
            set
            {
                if (_amountdue == value) return;
                _amountdue = value;
                OnPropertyChanged(nameof(AmountDue));
            }
        }

        private string _days = "";
        public string Days
        {
            get => _days;
            set
            {
                if (_days == value) return;
                _days = value;
                OnPropertyChanged(nameof(Days));
            }
        }

        /// <summary>
        /// Taken from the organisation rule when the instance is created. Later changes to that
        /// rule do not reach existing instances.
        /// </summary>
        private bool _viewcostcenter = PelbevanPref._orgRules.costCenter;
        public bool ViewCostcenter
        {
            get => _viewcostcenter;
            set
            {
                if (_viewcostcenter == value) return;
                _viewcostcenter = value;
                OnPropertyChanged(nameof(ViewCostcenter));
            }
        }

        private string _cus = "";
        public string customer
        {
            get => _cus;
            set
            {
                if (_cus == value) return;
                _cus = value;
                OnPropertyChanged(nameof(customer));
            }
        }
        private string _SelectedCostCenter = "";
        public string SelectedCostCenter
        {
            get => _SelectedCostCenter;
            set
            {
                if (_SelectedCostCenter == value) return;
                _SelectedCostCenter = value;
                OnPropertyChanged(nameof(SelectedCostCenter));
            }
        }

        private string _CustomerId = "";
        public string CustomerId
        {
            get => _CustomerId;
            set
            {
                if (_CustomerId == value) return;
                _CustomerId = value;
                OnPropertyChanged(nameof(CustomerId));
            }
        }

        private string _supplier = "";
        public string Supplier
        {
            get => _supplier;
            set
            {
                if (_supplier == value) return;
                _supplier = value;
                OnPropertyChanged(nameof(Supplier));
            }
        }

        private string _supplierid = "";
        public string SupplierId
        {
            get => _supplierid;
            set
            {
                if (_supplierid == value) return;
                _supplierid = value;
                OnPropertyChanged(nameof(SupplierId));
            }
        }
        /// <summary>
        /// "pay" labels the party column "Supplier", and any other value, including null, labels it
        /// "Customer". Both derived visibility flags are raised, because they have no setters of
        /// their own.
        /// </summary>
        private string _payable = "";
        public string Payable
        {
            get => _payable;
            set
            {
                if (_payable == value) return;
                _payable = value;
                OnPropertyChanged(nameof(Payable));
                if (value == "pay")
                {
                    customer = "Supplier";
                }
                else
                {
                    customer = "Customer";
                }
                OnPropertyChanged(nameof(customer));
                OnPropertyChanged(nameof(ViewSupplier));
                OnPropertyChanged(nameof(ViewCustomer));
            }
        }
        /// <summary>
        /// The match is exact and case-sensitive. A value other than "pay" or "recieve" leaves both
        /// ViewSupplier and ViewCustomer false.
        /// </summary>
        public bool ViewSupplier
        {
            get => (Payable == "pay" ? true : false);
        }

        public bool ViewCustomer
        {
            get => (Payable == "recieve" ? true : false);
        }
        private string _search = "";
        public string Search
        {
            get => _search;
            set
            {
                if (_search == value) return;
                _search = value;
                OnPropertyChanged(nameof(Search));
            }
        }

        /// <summary>
        /// MemberwiseClone copies every field, including the PropertyChanged delegate field.
        /// Handlers subscribed on the source are therefore also called by the copy.
        /// </summary>
        public AgeingreportvModel ShallowCopy()
        {
            return (AgeingreportvModel)this.MemberwiseClone();
        }
    }

    private int _Typeindex;
    public int Typeindex
    {
        get => _Typeindex;
        set
        {
            if (_Typeindex == value) return;
            _Typeindex = value;
        }
    }

    /// <summary>
    /// Keeps the command properties out of Newtonsoft.Json serialization of the view model.
    /// </summary>
    [JsonIgnore()]
    public ICommand SearchBtn => new RelayCommand(_ => ShowAgeingReport());

    [JsonIgnore()]
    public ICommand MouseDoubleBtn => new RelayCommand<AgeingreportvModel>(MouseDoubleClick);

    /// <summary>
    /// Passes the whole view model, so the report service reads the current criteria and rows from
    /// it.
    /// </summary>
    [JsonIgnore()]
    public ICommand PdfBtn => new RelayCommand(_ =>
    {
        PelbeVanReportsHelper2.GetService().AgeingReport(this, ReportOutputExtension.print);
    });

    [JsonIgnore()]
    public ICommand ExcelBtn => new RelayCommand(_ =>
    {
        PelbeVanReportsHelper2.GetService().AgeingReport(this, ReportOutputExtension.excel);
    });
    /// <summary>
    /// The row's CustomerId holds Cosid, which on payable rows is a supplier id. Whatever it holds
    /// is passed to loadonecustemer when it is not empty.
    /// </summary>
    private void MouseDoubleClick(AgeingreportvModel? obj)
    {
        if (obj is not null)
        {
            string id = obj.CustomerId.ToString();

            if (!string.IsNullOrEmpty(id))
            {
                PelbeVanMainHelper2.GetService().loadonecustemer(id);
            }
        }

    }

    /// <summary>
    /// Because this is async void, its exceptions are not returned to the command that calls it. It
    /// runs one query per call and replaces the list contents.
    /// </summary>
    public async void ShowAgeingReport()
    {
        if (Ageingm.Payable == null)
        {
            MessageBox2.GetService().ShowI("SELECT credit type");
            return;
        }
        // Date1 holds the SQL text. Dates are formatted yyyy-MM-dd so they can be compared with
        // the date columns in BETWEEN.
        string Date1 = "";
        string date = Ageingm.DateFrom.ToString("yyyy-MM-dd");
        string date2 = Ageingm.DateTo.ToString("yyyy-MM-dd");

        string costcentre = "";
        string costr = "";
        string wher = "";
        string wher1 = "";
        var parameters = new Dictionary<string, object>();


        // Each source table keeps its cost centre at a different JSON path, so there are four
        // fragments. All of them bind the same @cost parameter, and they are added whenever the
        // selection is non-empty.
        if (!string.IsNullOrEmpty(Ageingm.SelectedCostCenter))
        {
            var cost = Ageingm.SelectedCostCenter;
            costcentre = "AND COALESCE(a.moredetails->>'$.centres','')=@cost";
            costr = "AND COALESCE(n.`MoreDetails`->>'$.Orderx.cost_center','')=@cost";
            wher = "AND COALESCE(m.`Moredetails`->>'$.cost_center','')=@cost";
            wher1= "AND COALESCE(j.moredetails->>'$.centres','') = @cost";
            parameters["@cost"] = cost;

        }

        // The range is inlined as a literal, and BETWEEN includes both ends.
        string dat1 = $" '{date}' AND '{date2}' ";
        // The comparison is lowercased, so any letter case of "recieve" selects receivables. Every
        // other value builds the payables query.
        if (Ageingm.Payable.ToString().ToLower() == "recieve")
        {
            // The condition checks SelectCustomer.id, while the bound value comes from
            // Ageingm.CustomerId, which the SelectCustomer setter keeps in step. Both fragments
            // share @custId.
            string customer = Ageingm.ViewCustomer && !string.IsNullOrEmpty(SelectCustomer.id) ?
                " AND Cosid = @custId " : string.Empty;

            string customerx = Ageingm.ViewCustomer && !string.IsNullOrEmpty(SelectCustomer.id) ?
                " AND ParticulerId = @custId " : string.Empty;
            if (!string.IsNullOrEmpty(customer))
                parameters["@custId"] = Ageingm.CustomerId;
            // Sales invoices count as debit: PayX.TDue when it is positive, otherwise totals plus
            // shipment minus advance. Returns count as credit under their previous invoice number,
            // alongside receipts, Invoice transactions on Credit or Due sales, and both credits
            // and debits of journal lines carrying a Ref. Rows are summed per invoice and
            // customer, a negative balance is clamped to 0, and zero balances are dropped, oldest
            // first. For example, debit 1000 and receipt 400 give AmountDue 600, while a receipt
            // of 1200 gives 0 and the row is removed.
            Date1 = $@"SELECT * FROM ( 
                    SELECT `InvoiceNo`, `Date` AS 'Date',`invoicetype` ,`Cosid`,`CosName`,if (SUM(DEBIT) - SUM(CREDIT) > 0,SUM(DEBIT) - SUM(CREDIT),0)  AS 'AmountDue', `Days` from( 
                    SELECT `InvoiceNo`, DATE_FORMAT(s.Date, '%d-%m-%Y') AS 'Date',`invoicetype` ,`Cosid`, s.CosName AS 'CosName', if (COALESCE((CASE WHEN JSON_VALID(n.`MoreDetails`) THEN n.MoreDetails->>'$.PayX.TDue' ELSE 0 END), 0) > 0,
                        COALESCE((CASE WHEN JSON_VALID(n.`MoreDetails`) THEN n.MoreDetails->>'$.PayX.TDue' ELSE 0 END), 0), COALESCE(SUM(GTotal),0) + COALESCE(n.`MoreDetails`->> '$.Shipmentx.ShipmentCharge', 0) -
                        COALESCE(n.`MoreDetails`->> '$.Orderx.AdvanceAmount', 0)) AS 'DEBIT', 0  AS 'CREDIT', DATEDIFF(CURDATE(), s.Date) AS 'Days' FROM `sales_items` s LEFT JOIN moredetails n ON `InvoiceNo` = n.RefNo AND n.`Table`= 'sales_items'
                        LEFT JOIN `customer` c ON c.id= Cosid  WHERE `invoicetype`!= 'Return' AND  (COALESCE(n.`MoreDetails`->> '$.PayX.XDue', false) = 'true' OR COALESCE(n.`MoreDetails`->> '$.PayX.UsePartDue', false) = 'true')
                        AND `Billstatus` != 'Disable' AND(s.Date BETWEEN {dat1})  
                        {customer + costr} GROUP BY `InvoiceNo`, `invoicetype`
                    union all
                    SELECT COALESCE(n.`MoreDetails`->> '$.Orderx.PrevInvno', '') AS 'InvoiceNo', DATE_FORMAT(s.Date, '%d-%m-%Y') AS 'Date',`invoicetype` ,`Cosid`, s.CosName AS 'CosName', 0 AS 'DEBIT', if (COALESCE((CASE WHEN JSON_VALID(n.`MoreDetails`) 
                        THEN n.MoreDetails->>'$.PayX.TDue' ELSE 0 END), 0) > 0, COALESCE((CASE WHEN JSON_VALID(n.`MoreDetails`) THEN n.MoreDetails->>'$.PayX.TDue' ELSE 0 END), 0), SUM(GTotal * -1) +
                        COALESCE(n.`MoreDetails`->> '$.Shipmentx.ShipmentCharge', 0) - COALESCE(n.`MoreDetails`->> '$.Orderx.AdvanceAmount', 0))  AS 'CREDIT', DATEDIFF(CURDATE(), s.Date) AS 'Days' FROM `sales_items` s LEFT JOIN moredetails n ON 
                        `InvoiceNo` = n.RefNo AND n.`Table`= 'sales_items' LEFT JOIN `customer` c ON c.id= s.Cosid WHERE `invoicetype`= 'Return' AND `Billstatus` != 'Disable' AND(s.Date BETWEEN {dat1})  
                        {customer + costr} GROUP BY `InvoiceNo`, `invoicetype` 
                    union all 
                    SELECT `InvoiceNo`, DATE_FORMAT(s.Date, '%d-%m-%Y') AS 'Date',`invoicetype` ,`Cosid`,s.CosName AS 'CosName', 0 AS 'DEBIT', COALESCE(SUM(a.`Amount`)) AS 'CREDIT', DATEDIFF(CURDATE(), s.Date) AS 'Days' FROM acctransaction a 
                        LEFT OUTER JOIN (SELECT * FROM `sales_items` GROUP BY InvoiceNo) s ON `Reference`=`InvoiceNo` AND `Type`= 'Receipt' LEFT JOIN `customer` c ON c.id= s.Cosid WHERE `Billstatus` != 'Disable'
                        AND(s.Date BETWEEN {dat1}) {customer + costcentre} GROUP BY `InvoiceNo`
                    UNION ALL 
                    SELECT `InvoiceNo`, DATE_FORMAT(s.Date, '%d-%m-%Y') AS 'Date',`invoicetype` ,`Cosid`,s.CosName AS 'CosName', 0 AS 'DEBIT', COALESCE(a.Amount,0) AS 'CREDIT', DATEDIFF(CURDATE(), s.Date) AS 'Days' FROM `sales_items` s left outer
                        join acctransaction a ON `Reference`=`InvoiceNo` AND `Type`= 'Invoice' LEFT JOIN `customer` c ON c.id= s.Cosid WHERE `Billstatus` != 'Disable' AND  s.`ccc` IN ('Credit','Due') AND(s.Date BETWEEN {dat1})  
                        {customer + costcentre} GROUP BY `InvoiceNo`, `invoicetype`
                    UNION ALL
                    SELECT COALESCE(j.moredetails->>'$.Ref','') AS 'InvoiceNo', DATE_FORMAT(j.`Date`, '%d-%m-%Y') AS 'Date', '' AS 'invoicetype', `ParticulerId` AS 'Cosid', c.`Name` AS 'CosName', 0 AS 'Debit',Round(SUM(j.Credit),2) AS 'Credit',
                        DATEDIFF(CURDATE(), j.`Date`) AS 'Days' FROM journal j LEFT OUTER JOIN customer c ON c.id = `ParticulerId` WHERE COALESCE(j.moredetails->>'$.Ref','') != '' AND (j.Date BETWEEN {dat1})
                        {customerx+wher1} AND c.`Name` != '' GROUP BY COALESCE(j.moredetails->>'$.Ref','')
                    UNION ALL
                    SELECT COALESCE(j.moredetails->>'$.Ref','') AS 'InvoiceNo', DATE_FORMAT(j.`Date`, '%d-%m-%Y') AS 'Date', '' AS 'invoicetype', `ParticulerId` AS 'Cosid', c.`Name` AS 'CosName', 0 AS 'Debit',Round(SUM(j.Debit),2) AS 'Credit',
                        DATEDIFF(CURDATE(), j.`Date`) AS 'Days' FROM journal j LEFT OUTER JOIN customer c ON c.id = `ParticulerId` WHERE COALESCE(j.moredetails->>'$.Ref','') != '' AND (j.Date BETWEEN {dat1})
                        {customerx+wher1} AND c.`Name` != '' GROUP BY COALESCE(j.moredetails->>'$.Ref','')
                    )x GROUP BY InvoiceNo, CosName )y WHERE AmountDue != 0 GROUP BY InvoiceNo ORDER BY `Days` DESC";
        }
        else
        {
            // Supplier fragments bind @suppId from SelectedSupplier.SupplierId. They are only
            // added while ViewSupplier is true.
            string supp = Ageingm.ViewSupplier && !string.IsNullOrEmpty(SelectedSupplier?.SupplierId) ?
                " AND s.SupplierId = @suppId " : string.Empty;

            string suppier = Ageingm.ViewSupplier && !string.IsNullOrEmpty(SelectedSupplier?.SupplierId) ?
                " AND ParticulerId = @suppId " : string.Empty;
            if (!string.IsNullOrEmpty(supp))
                parameters["@suppId"] = SelectedSupplier.SupplierId.ToString();
            // Purchases count as debit: price total plus shipment, additional and roundoff, minus
            // discount. Purchase-linked transactions and payments count as credit, and both
            // credits and debits of journal lines carrying a Ref count as debit. Rows are grouped
            // by id, with the balance rounded to a whole number and clamped at 0.
            Date1 = $@"SELECT * FROM (
                SELECT `InvoiceNo`, `Date`, `id`,`invoicetype`,`Cosid`,`CosName`, if(SUM(`DEBIT`)-SUM(`CREDIT`)>0,Round(SUM(`DEBIT`)-SUM(`CREDIT`)),0) AS 'AmountDue',`Days` FROM (
                SELECT `InvId` AS 'InvoiceNo',DATE_FORMAT(s.`Date`,'%d-%m-%Y') AS 'Date', `InvId` AS 'id','' AS 'invoicetype', s.SupplierId AS 'Cosid',s.Supplier AS 'CosName' , COALESCE(sum(s.TotalPrice),0) + 
                    COALESCE(m.moredetails->>'$.Shipment',0)+COALESCE(m.moredetails->>'$.Additional',0)+COALESCE(m.moredetails->>'$.Roundoff',0)-COALESCE(m.moredetails->>'$.Discound',0) AS 'DEBIT',0 AS 'CREDIT',
                    DATEDIFF(CURDATE(), s.`Date`) AS 'Days' FROM inventory s LEFT JOIN moredetails m ON `InvId` = m.RefNo AND `Table`='inventory' LEFT OUTER JOIN supplier c ON c.SupplierId = s.SupplierId WHERE
                    (s.Date BETWEEN {dat1}) AND s.`Ref` != 'Disable' {wher + supp} GROUP BY `InvId` 
                union all 
                SELECT `InvId` AS 'InvoiceNo',DATE_FORMAT(s.`Date`,'%d-%m-%Y') AS 'Date', `InvId` AS 'id','' AS 'invoicetype', s.SupplierId AS 'Cosid',s.Supplier AS 'CosName' , 0 AS 'DEBIT',COALESCE(a.Amount) AS 'CREDIT',
                    DATEDIFF(CURDATE(), s.`Date`) AS 'Days' FROM inventory s LEFT OUTER JOIN acctransaction a ON `Reference`=`InvId` AND PelbevanRef = 'inventory' AND Type =  'Purchase' LEFT OUTER JOIN supplier c ON c.SupplierId = s.SupplierId
                    WHERE   (s.Date BETWEEN {dat1}) AND s.`Ref` != 'Disable' {costcentre + supp} GROUP BY `InvId` 
                union all 
                SELECT `InvId` AS 'InvoiceNo', DATE_FORMAT(s.`Date`, '%d-%m-%Y') AS 'Date', `InvId` AS 'id', '' AS 'invoicetype', s.SupplierId AS 'Cosid', s.Supplier AS 'CosName', 0 AS 'DEBIT', COALESCE(SUM(ROUND(a.Amount))) AS 'CREDIT',
                    DATEDIFF(CURDATE(), s.`Date`) AS 'Days' FROM acctransaction a LEFT OUTER JOIN(SELECT * FROM inventory WHERE `Ref` != 'Disable' GROUP BY `InvId` ) s ON `Reference` = `InvId` LEFT OUTER JOIN supplier c ON c.SupplierId = s.SupplierId WHERE 
                    `Type` = 'Payment' AND  (s.Date BETWEEN {dat1}) {costcentre + supp} GROUP BY Reference
                UNION ALL
                SELECT COALESCE(j.moredetails->>'$.Ref','') AS 'InvoiceNo', DATE_FORMAT(j.`Date`, '%d-%m-%Y') AS 'Date', j.`id`, '' AS 'invoicetype', `ParticulerId` AS 'Cosid', c.`Supplier` AS 'CosName', Round(SUM(j.Credit),2) AS 'Debit',
                    0 AS 'Credit',DATEDIFF(CURDATE(), j.`Date`) AS 'Days' FROM journal j LEFT OUTER JOIN supplier c ON c.SupplierId = `ParticulerId` WHERE   (j.Date BETWEEN {dat1}) {wher1 + suppier}
                    AND COALESCE(j.moredetails->>'$.Ref','') != '' AND c.`Supplier` != '' GROUP BY COALESCE(j.moredetails->>'$.Ref','')
                UNION ALL
                SELECT COALESCE(j.moredetails->>'$.Ref','') AS 'InvoiceNo', DATE_FORMAT(j.`Date`, '%d-%m-%Y') AS 'Date', j.`id`, '' AS 'invoicetype', `ParticulerId` AS 'Cosid', c.`Supplier` AS 'CosName',
                    Round(SUM(j.Debit),2) AS 'Debit',0 AS 'Credit',DATEDIFF(CURDATE(), j.`Date`) AS 'Days' FROM journal j LEFT OUTER JOIN supplier c ON c.SupplierId = `ParticulerId` WHERE   (j.Date BETWEEN {dat1})
                    {wher1 + suppier} AND COALESCE(j.moredetails->>'$.Ref','') != '' AND c.`Supplier` != '' GROUP BY COALESCE(j.moredetails->>'$.Ref','')
                )a 
                GROUP BY `id`)y WHERE `AmountDue` != 0 ORDER BY `Days` DESC ";
        }

        if (string.IsNullOrEmpty(Date1))
            return;

        // Sends the full SQL text to the message service's debug output.
        MessageBox2.GetService().Debug(Date1, "sql===");

        DataTable dt = await PelbeVanDb.MySQLSelectAdaAsync(Date1, true, parameters);
        // The list is cleared only after the await, so the old rows stay visible while the query
        // runs. An empty or null result leaves the list empty.
        ageinggroupsreportlist.Clear();


        if (dt != null && dt.Rows.Count > 0)
        {
            foreach (DataRow row in dt.Rows)
            {
                // ParseExact expects dd-MM-yyyy, which matches the query's '%d-%m-%Y'. An empty
                // Date value throws a FormatException. The cost centre is copied from the criteria
                // so the filtered view's cost-centre test matches these rows. AmountDue "599.6"
                // becomes 600, and Math.Round sends exact halves to the even number.
                AgeingreportvModel age = new()
                {
                    Dates = DateTime.ParseExact(row["Date"].ToString() ?? string.Empty, "dd-MM-yyyy", CultureInfo.InvariantCulture),
                    SelectedCostCenter = Ageingm.SelectedCostCenter ?? string.Empty,
                    Name = row["CosName"].ToString() ?? string.Empty,
                    AmountDue = Math.Round(ZendeRixHelper.ToDouble(row["AmountDue"].ToString() ?? string.Empty)),
                    CustomerId = row["Cosid"].ToString() ?? string.Empty,
                    InvoiceNo = row["InvoiceNo"].ToString() ?? string.Empty,
                    Days = row["Days"].ToString() ?? string.Empty
                };
                addageing(age.ShallowCopy());
            }
        }

        // Both are derived properties without backing fields, so they need explicit notification
        // once the list has been rebuilt.
        OnPropertyChanged(nameof(AgeingMainListMain));
        OnPropertyChanged(nameof(TotalAmountDue));
    }
}
