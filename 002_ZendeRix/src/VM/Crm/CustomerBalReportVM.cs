/*
 * Builds a customer balance report. The constructor starts loading the route choices and sets
 * Route to "All". SearchBtn and ReloadBtn both run ShowResult. ShowResult clears the list and
 * loads trial-balance data, then filters the cached customers by route and search text. It pairs
 * each remaining customer with its trial-balance row by id and adds a row with the rounded
 * balance. CustBalListSorted is rebuilt on every read in the order given by BalanceSortState,
 * which ToggleBalanceSortCommand cycles. Every change to the list or the sort state raises a
 * change for it.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Crm
{
    public class CustomerBalReportVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private List<RoutModelList.RoutModelSingle> _routlist;
        private int _balanceSortState;
        private ObservableCollection<CustomerBalReportModel> _CustBalList;
        private string _Search = string.Empty;
        private string _Route = string.Empty;
        private readonly LargeQueryModel _largeQuery = new LargeQueryModel();
        public CustomerBalReportVM()
        {
            // LoadRout is not awaited. The continuation reads the Exception of a faulted task, so
            // the fault counts as observed and is not raised as an unobserved task exception.
            LoadRout().ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            // ShowResult treats "All" the same as an empty route and skips the route filter.
            Route = "All";
        }

        /// <summary>
        /// The getter never returns null. The setter raises no change, so LoadRout raises it itself
        /// after replacing the list.
        /// </summary>
        public List<RoutModelList.RoutModelSingle> RoutCombo { get { return _routlist ?? (_routlist = new List<RoutModelList.RoutModelSingle>()); } set { _routlist = value; } }

        /// <summary>0: Sorted by name 1: Balance descending 2: Balance ascending</summary>
        public int BalanceSortState
        {
            get => _balanceSortState;
            set
            {
                if (_balanceSortState == value)
                    return;
                _balanceSortState = value;
                OnPropertyChanged();
                // The sorted view is computed when read, so it must be announced whenever the sort
                // state changes.
                OnPropertyChanged(nameof(CustBalListSorted));
            }
        }

        public ObservableCollection<CustomerBalReportModel> CustBalList { get { return _CustBalList ?? (_CustBalList = new ObservableCollection<CustomerBalReportModel>()); } set { _CustBalList = value; } }

        public IEnumerable<CustomerBalReportModel> CustBalListSorted
        {
            get
            {
                if (CustBalList == null || !CustBalList.Any())
                    return new List<CustomerBalReportModel>();

                // Any state other than 1 or 2 sorts by name. Each read returns a new list, ordered
                // by name, descending balance or ascending balance.
                return BalanceSortState switch
                {
                    1 => CustBalList.OrderByDescending(x => x.Balance).ToList(),
                    2 => CustBalList.OrderBy(x => x.Balance).ToList(),
                    _ => CustBalList.OrderBy(x => x.Name).ToList(),
                };
            }
        }

        /// <summary>
        /// Both setters notify even when the value is unchanged.
        /// </summary>
        public string Search { get { return _Search; } set { _Search = value; OnPropertyChanged("Search"); } }
        public string Route { get { return _Route; } set { _Route = value; OnPropertyChanged("Route"); } }

        [JsonIgnore]
        public IAsyncCommand SearchBtn { get { return new RelayCommandAsync(async (_) => await ShowResult()); } }

        [JsonIgnore]
        public IAsyncCommand ReloadBtn { get { return new RelayCommandAsync(async (_) => await ShowResult()); } }

        [JsonIgnore]
        public ICommand ToggleBalanceSortCommand => new RelayCommand((_) =>
        {
            // The state cycles 0 → 1 → 2 → 0, so three clicks return the list to name order.
            BalanceSortState = (BalanceSortState + 1) % 3;
        });


        private async Task LoadRout()
        {
            // If the settings are missing or hold no routes, the method returns with an empty
            // list, no "All" entry and no change raised.
            RoutCombo.Clear();
            var s = await PelbeVanDb.MySQLStringAsync("select moredetails from pelbevan_pref where mode = 'RoutCustomer'");
            // When the stored text is not valid JSON, whatever PelbevanPref._RoutesList already
            // held is used.
            if (ZendeRixHelper.IsValidJson(s)) PelbevanPref._RoutesList = Newtonsoft.Json.JsonConvert.DeserializeObject<RoutModelList>(s);
            if (PelbevanPref._RoutesList == null) return;
            if (PelbevanPref._RoutesList.RouteListV2.Count == 0) return;
            RoutCombo.Add(new RoutModelList.RoutModelSingle() { name = "All", id = "All" });
            foreach (RoutModelList.RoutModelSingle r in PelbevanPref._RoutesList.RouteListV2)
                RoutCombo.Add(new RoutModelList.RoutModelSingle() { name = r.name, id = r.id });
            // A new list instance, so the bound combo takes the filled entries.
            RoutCombo = new List<RoutModelList.RoutModelSingle>(RoutCombo);
            OnPropertyChanged(nameof(RoutCombo));
        }
        private async Task ShowResult()
        {
            // The list is cleared and announced before the query, so old rows disappear while the
            // new data loads.
            CustBalList.Clear();
            OnPropertyChanged(nameof(CustBalListSorted));
            bool t = await _largeQuery.LoadTrialBalanceData(DateTime.MinValue, DateTime.Now, false, true, false);
            // If the trial balance fails to load, the report stays empty.
            if (!t) return;
            var d = CrmStatic._customerList.AllCustomers.OrderBy(x => x.Name).ToList();
            // Then filter it
            if (!string.IsNullOrEmpty(Route) && Route != "All")
                d = d.Where(x => x.moredetails.cusmores.Rout == Route).ToList();

            if (!string.IsNullOrEmpty(Search))
                d = d.Where(x => x.id == Search || x.Name.ToLower().Contains(Search.ToLower()) || x.MobNo.ToLower().Contains(Search.ToLower())).ToList();

            //Now Use CustomerList To fill the result
            if (d.Any())
                foreach (CustomerModel cust in d)
                {
                    LargeQueryModel.TBSingle trialData = _largeQuery.WholeTrialBal.FirstOrDefault(x => x.AccID == cust.id);
                    // Customers with no trial-balance row are left out of the report entirely.
                    if (trialData == null) continue;
                    CustomerBalReportModel cb = new()
                    {
                        Idd = cust.id,
                        Name = cust.Name,
                        MobNo = cust.MobNo,
                        Address = cust.address,
                        State = cust.state,
                        Balance = Math.Round(trialData.balance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                    };
                    Addtolist(cb.ShallowCopy());
                }
        }

        private void Addtolist(CustomerBalReportModel cb)
        {
            CustBalList.Add(cb.ShallowCopy());
            // Changes are raised after every row, so bound views rebuild the sorted list once per
            // added customer.
            OnPropertyChanged("CustBalList");
            OnPropertyChanged(nameof(CustBalListSorted));
        }
    }
}
