/*
 * Backs a complaints report screen. Initialize fills four pick lists (customers, shops, complaint
 * statuses and active staff) from shared loaders, and each list starts with an "All" entry that
 * has an empty id. ComplaintListView reads every row of the complaints table into Data. On each
 * read, ComplaintMainList derives the visible list from Data by applying the date range, the four
 * id filters and the free-text search. Commands open the status history for SelectedComplaint, or
 * send this model and the date range to the report helper for printing or Excel. Change notices
 * keep bound views in step, and only Search and a load that returns rows raise one for
 * ComplaintMainList.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Constants;

namespace ZendeRix.Models
{
    public class ComplaintsList : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }



        /// <summary>
        /// Each loader replaces its pick list as a whole instead of editing it, so the one change
        /// notice after the assignment is enough for bound views.
        /// </summary>
        public IList<CustomerModel> customers {  get; set; }
        public IList<ShopDetailsModel> ShopDetailslist { get; set; }
        public IList<ComplaintStatusM> complaintStatusList { get; set; }
        public IList<HrmModel.StaffDb> StaffList { get; set; }

        public async Task LoadCustomer()
        {
            await CrmStatic._customerList.LoadCustomer();
            // The shared loader is awaited first so AllCustomers is filled before it is copied;
            // the "All" entry goes at the top, and both its name and its empty id leave the
            // customer filter in ComplaintMainList off.
            customers = new List<CustomerModel>(){ new CustomerModel() { Name = "All", id = "" } }.Concat(CrmStatic._customerList.AllCustomers).ToList();
            OnPropertyChanged("customers");
        }

        public async Task LoadShopDetails()
        {
            await PelbevanPref._ShopDetailsList.LoadShopDetails();
            ShopDetailslist = new List<ShopDetailsModel>() { new ShopDetailsModel() { CompanyName = "All", idx = "" } }.Concat(PelbevanPref._ShopDetailsList.ShopList).ToList();
            OnPropertyChanged("ShopDetailslist");
        }

        public async Task LoadComplaintStatus()
        {
            await PelbevanPref._leadStatusList.LoadComplaintStatus();
            complaintStatusList = new List<ComplaintStatusM>() { new ComplaintStatusM { status = "All", Idx = "" } }.Concat(PelbevanPref._leadStatusList.ComplaintStatus).ToList();
            OnPropertyChanged("complaintStatusList");
        }

        public async Task LoadEmployeeList()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            StaffList = new List<HrmModel.StaffDb>() { new HrmModel.StaffDb { FirstName = "All", id_staff_reg = "" } }.Concat(PelbevanPref._hrmModel.ActiveEmployeeList).ToList();
            OnPropertyChanged("StaffList");
        }

        public async Task Initialize()
        {
            // The loads run one after another, not in parallel; if one throws, the exception
            // leaves Initialize and the later lists stay unloaded.
            await LoadCustomer();
            await LoadShopDetails();
            await LoadComplaintStatus();
            await LoadEmployeeList();
        }



        private ICommand _viewStatusHistory;
        /// <summary>
        /// Created on first read and cached, so every binding gets the same command instance.
        /// </summary>
        public ICommand ViewStatusHistory => _viewStatusHistory ?? (_viewStatusHistory = new RelayCommand(ViewStatusHistoryAsync));

        public void ViewStatusHistoryAsync(object param)
        {
            cs.PelbeVanHelper2.GetService().OpenComplaintStatusHistory(SelectedComplaint);
        }

        private ICommand _printComplaintReport;

        public ICommand PrintReport => _printComplaintReport ?? (_printComplaintReport = new RelayCommand(PrintComplaintReport));

        public void PrintComplaintReport(object param)
        {
            // Both report commands pass this model and the date range as dd/MM/yyyy text, and they
            // differ only in the output kind.
            cs.PelbeVanReportsHelper2.GetService().ComplaintReport(this, Datefrom.ToString("dd/MM/yyyy"), Dateto.ToString("dd/MM/yyyy"), ReportOutputExtension.print);
        }

        private ICommand _excelComplaintReport;

        public ICommand ExcelReport => _excelComplaintReport ?? (_excelComplaintReport = new RelayCommand(ExcelComplaintReport));

        public void ExcelComplaintReport(object param)
        {
            cs.PelbeVanReportsHelper2.GetService().ComplaintReport(this, Datefrom.ToString("dd/MM/yyyy"), Dateto.ToString("dd/MM/yyyy"), ReportOutputExtension.excel);
        }


        private vmCustomerComplaints _selectedComplaint;
        public vmCustomerComplaints SelectedComplaint
        {
            // Never returns null: the first read with nothing selected creates and keeps an empty
            // complaint, so the history command always has an object to pass.
            get { return _selectedComplaint ?? (_selectedComplaint = new vmCustomerComplaints()); }
            set
            {
                if (_selectedComplaint == value) { return; }
                _selectedComplaint = value;
                OnPropertyChanged("SelectedComplaint");
            }
        }


        private ICommand _complaintsReportSearch;
        /// <summary>
        /// ComplaintListView catches and shows its own errors, so this async handler does not need
        /// to handle them.
        /// </summary>
        public ICommand ComplaintsReportSearch => _complaintsReportSearch ?? (_complaintsReportSearch = new RelayCommand(async param =>
        {
            await ComplaintListView();
        }));


        public IEnumerable<vmCustomerComplaints> ComplaintMainList
        {
            get
            {
                // Rebuilt on every read, so changes to Data or the filters show up once a change
                // notice for this property is raised. The date range includes both ends as whole
                // days, whatever time of day the pickers or the complaints carry.
                var filteredQuery = Data.Where(x => x.Date.Date >= Datefrom.Date && x.Date.Date <= Dateto.Date).AsQueryable();

                // Each filter is skipped when it is empty or "all" in any letter case; otherwise
                // it must equal the complaint's id field exactly, including case.
                if (!string.IsNullOrEmpty(StaffName) && StaffName.ToLower() != "all")
                    filteredQuery = filteredQuery.Where(x => x.staffid == StaffName).AsQueryable();

                if (!string.IsNullOrEmpty(ShopName) && ShopName.ToLower() != "all")
                    filteredQuery = filteredQuery.Where(x => x.ShopId == ShopName).AsQueryable();

                if (!string.IsNullOrEmpty(Customer) && Customer.ToLower() != "all")
                    filteredQuery = filteredQuery.Where(x => x.cusid == Customer).AsQueryable();

                if (!string.IsNullOrEmpty(Status) && Status.ToLower() != "all")
                    filteredQuery = filteredQuery.Where(x => x.status == Status).AsQueryable();

                if (!string.IsNullOrEmpty(Search))
                {
                    // Case-insensitive substring match: a hit in the complaint text, the customer
                    // names or the staff name keeps the complaint.
                    filteredQuery = filteredQuery.Where(x =>
                        x.complaints.ToLower().Contains(Search.ToLower()) ||
                        x.Customer_names.ToLower().Contains(Search.ToLower()) ||
                        x.staffname.ToLower().Contains(Search.ToLower())
                    ).AsQueryable();
                }

                // Newest date first; ties fall back to idx compared as text, so on the same date
                // idx "9" comes before "10".
                return filteredQuery.OrderByDescending(order => order.Date).ThenByDescending(order=>order.idx);
            }
        }


        /// <summary>
        /// Each add raises a notice for Data, not for ComplaintMainList; a bulk load raises that
        /// notice once at the end.
        /// </summary>
        public void AddComplaints(vmCustomerComplaints complaints) { Data.Add(complaints); OnPropertyChanged("Data"); }

        public async Task ComplaintListView()
        {
            try
            {
                // Every row of the table is fetched, and all filtering then happens in memory in
                // ComplaintMainList.
                var m = await cs.PelbeVanDb.MySQLSelectAdaAsync("SELECT * FROM complaints ");
                Data.Clear();
                if(m != null && m.Rows.Count > 0)
                {
                    foreach (DataRow r in m.Rows)
                    {  

                        // The moredetails column holds the complaint as JSON; text that fails the
                        // validity check, or that deserialises to null, gives a blank complaint
                        // instead, so each row still adds one entry.
                        var moreDetails = cs.ZendeRixHelper.IsValidJson(r["moredetails"].ToString() ?? "{}") ? Newtonsoft.Json.JsonConvert.DeserializeObject<vmCustomerComplaints>(r["moredetails"].ToString() ?? "{}") ?? new vmCustomerComplaints() : new vmCustomerComplaints();

                        // The row's id column overrides any idx inside the JSON, so sorting and
                        // NextId work from the database id.
                        moreDetails.idx = r["id"].ToString() ?? "";

                        this.AddComplaints(moreDetails.ShallowCopy());
                    }
                    // Raised only when rows came back; with none, Data ends up cleared and no
                    // ComplaintMainList notice is raised here.
                    OnPropertyChanged("ComplaintMainList");
                }
            }
            catch (Exception ex)
            {
                // A failure in the query or in parsing ends the loop, rows added before it stay in
                // Data, and the message is shown.
                cs.MessageBox2.GetService().ShowE(ex.Message);
            }
        }



        /// <summary>
        /// The report range starts at what GetReportStartDate returns for the current time and ends
        /// now; both values are fixed when the model is created.
        /// </summary>
        private DateTime _datefrom = cs.ZendeRixHelper.GetReportStartDate(DateTime.Now);
        public DateTime Datefrom
        {
            get { return _datefrom; }
            set { if (_datefrom == value) { return; } _datefrom = value; OnPropertyChanged("Datefrom"); }
        }

        private DateTime _dateto = DateTime.Now;
        public DateTime Dateto
        {
            get { return _dateto; }
            set { if (_dateto == value) { return; } _dateto = value; OnPropertyChanged("Dateto"); }
        }

        private string _customer = "";
        public string Customer
        {
            get { return _customer; }
            set { if (_customer == value) { return; } _customer = value; OnPropertyChanged("Customer"); }
        }

        private string _status = "";
        public string Status
        {
            get { return _status; }
            set { if (_status == value) { return; } _status = value; OnPropertyChanged("Status"); }
        }

        private string _staffName = "";
        public string StaffName
        {
            get { return _staffName; }
            set { if (_staffName == value) { return; } _staffName = value; OnPropertyChanged("StaffName"); }
        }

        private string _shopName = "";
        public string ShopName
        {
            get { return _shopName; }
            set { if (_shopName == value) { return; } _shopName = value; OnPropertyChanged("ShopName"); }
        }

        private string _search = "";
        public string Search
        {
            get { return _search; }
            set
            {
                if (_search == value) { return; }
                _search = value;
                OnPropertyChanged("Search");
                // Unlike the other filter setters, this one also raises ComplaintMainList, so the
                // list re-filters right after each change to the search text.
                OnPropertyChanged("ComplaintMainList");
            }
        }

        public int NextId
        {
            get
            {
                // Reading NextId raises a notice for Data as a side effect.
                OnPropertyChanged("Data");
                if (Data.Count > 0)
                {
                    // One above the highest idx read as an integer: idx values "3", "12" and "7"
                    // give 13, and an empty Data gives 1.
                    return Data.Max(x => cs.ZendeRixHelper.ConvertToInt(x.idx)) + 1;
                }
                return 1;
            }
        }
        public ObservableCollection<vmCustomerComplaints> Data { get; set; } = new ObservableCollection<vmCustomerComplaints>();
    }
}
