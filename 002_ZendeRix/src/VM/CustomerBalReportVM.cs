/*
 * Builds a customer balance report. Route choices come from a JSON record in pelbevan_pref, and a
 * search reloads trial balances and pairs each matching customer with its balance row. initialize
 * fills RoutCombo first and then runs the searStateIndex callback. SearchBtn runs ShowResult,
 * which rebuilds CustBalList from the shared customer list in CrmStatic, filtered by Route and
 * Search. _largeQuery lives as long as the object and is refilled on each search.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM
{
    public class CustomerBalReportVM : ObservableObject
    {
        private string _Search = string.Empty;
        private string _Route = string.Empty;
        private LargeQueryModel _largeQuery = new LargeQueryModel();

        /// <summary>
        /// Call this before routes are offered. searStateIndex is invoked here even when LoadRout
        /// returned early because no routes exist.
        /// </summary>
        public void initialize()
        {
            LoadRout();
            searStateIndex?.Invoke();
        }

        private List<RoutModelList.RoutModelSingle> _routlist;
        public List<RoutModelList.RoutModelSingle> RoutCombo
        {
            get => _routlist ?? (_routlist = new List<RoutModelList.RoutModelSingle>());
            set => _routlist = value;
        }

        private ObservableCollection<CustomerBalReportModel> _CustBalList;
        public ObservableCollection<CustomerBalReportModel> CustBalList
        {
            get => _CustBalList ?? (_CustBalList = new ObservableCollection<CustomerBalReportModel>());
            set => _CustBalList = value;
        }

        public string Search
        {
            get => _Search;
            set { _Search = value; OnPropertyChanged(nameof(Search)); }
        }

        public string Route
        {
            get => _Route;
            set { _Route = value; OnPropertyChanged(nameof(Route)); }
        }

        /// <summary>
        /// The owner sets this callback. It is not serialized and may be null, so every call uses
        /// ?.Invoke.
        /// </summary>
        [JsonIgnore]
        public Action searStateIndex { get; set; }

        [JsonIgnore]
        public ICommand SearchBtn => new RelayCommand(async (_) =>
        {
            await ShowResult();
        });

        private void LoadRout()
        {
            RoutCombo.Clear();
            // The shared route list is replaced only when the stored text is valid JSON; otherwise
            // the previous PelbevanPref._RoutesList stays in use.
            var moreDetails = PelbeVanDb.MySQLString("select moredetails from pelbevan_pref where mode = 'RoutCustomer'");
            if (ZendeRixHelper.IsValidJson(moreDetails))
                PelbevanPref._RoutesList = JsonConvert.DeserializeObject<RoutModelList>(moreDetails);

            if (PelbevanPref._RoutesList == null)
                return;

            if (PelbevanPref._RoutesList.RouteListV2.Count == 0)
                return;

            // The leading entry uses "All" as both name and id, which is the same text ShowResult
            // treats as no route filter.
            RoutCombo.Add(new RoutModelList.RoutModelSingle { name = "All", id = "All" });
            foreach (var route in PelbevanPref._RoutesList.RouteListV2)
            {
                RoutCombo.Add(new RoutModelList.RoutModelSingle
                {
                    name = route.name,
                    id = route.id
                });
            }
            searStateIndex?.Invoke();
        }

        private async Task ShowResult()
        {
            CustBalList.Clear();
            // Balances are taken over the whole history, from DateTime.MinValue up to now. If the
            // load reports failure, the list stays empty after the Clear above.
            var trialBalanceTask = await _largeQuery.LoadTrialBalanceData(DateTime.MinValue, DateTime.Now, false);
            if (!trialBalanceTask) return;

            var CustomerList = CrmStatic._customerList.AllCustomers.OrderBy(x=>x.Name).ToList();
            if (!string.IsNullOrEmpty(Route) && Route != "All")
                CustomerList = CustomerList.Where(x => x.moredetails.cusmores.Rout == Route).ToList();

            // Search matches an exact customer id, or any case-insensitive part of the name or
            // mobile number; for example, "98" matches a customer whose mobile number contains 98
            // even when no id equals it.
            if (!string.IsNullOrEmpty(Search))
                CustomerList = CustomerList.Where(x => x.id == Search || x.Name.ToLower().Contains(Search.ToLower()) || x.MobNo.ToLower().Contains(Search.ToLower())).ToList();

            if (!CustomerList.Any())
                return;

            foreach (var cust in CustomerList)
            {
                // Customers with no trial balance row under their id get no report line, and when
                // several rows share an AccID only the first one is used.
                var data = _largeQuery.WholeTrialBal.FirstOrDefault(x => x.AccID == cust.id);
                if (data != null)
                {
                    CustomerBalReportModel reportModel = new CustomerBalReportModel
                    {
                        Idd = cust.id,
                        Name = cust.Name,
                        MobNo = cust.MobNo,
                        Address = cust.address,
                        State = cust.state,
                        Balance = data.balance
                    };
                    Addtolist(reportModel.ShallowCopy());
                }
            }
        }
        private void Addtolist(CustomerBalReportModel cb)
        {
            CustBalList.Add(cb.ShallowCopy());
            OnPropertyChanged(nameof(CustBalList));
        }
    }
}
