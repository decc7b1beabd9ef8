/*
 * View model for a group statement report, where the user narrows accounts by main head, then
 * group, then subgroup, over a date range. Picking a main head runs onchangedGroup, which reloads
 * subgroup data, refreshes the group list and resets Group to its leading "All" entry. That Group
 * setter in turn runs onchangedSubgroup, which resets Sub the same way, so each change at one
 * level resets every level below it. SearchClick sends the three choices to LargeQueryModel,
 * stores the rows and raises change notices for the computed totals and name-column flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;

namespace ZendeRix.VM.Finance
{
    public partial class AccountGroupStatementVM : ObservableObject
    {
        private AccGroupMain? _main;

        public ObservableCollection<AccGroupMain> AccountMainList { get; set; } = new ObservableCollection<AccGroupMain>();

        public AccGroups? Group
        {
            // The getter creates an empty AccGroups when none is set, so Group is never null when
            // read.
            get { return _group ?? (_group = new AccGroups()); }
            set { if (_group == value) return; _group = value; OnPropertyChanged(nameof(Group)); onchangedSubgroup(); }
        }

        private AccGroups? _group;
        [ObservableProperty]
        private AccGroups _sub = new AccGroups();

        [ObservableProperty]
        private DateTime _fromdate = ZendeRixHelper.GetReportStartDate(DateTime.Today);

        [ObservableProperty]
        private DateTime _todate = DateTime.Today;

        [ObservableProperty]
        private bool _showGroupName;

        [ObservableProperty]
        private bool _showSubGroupName;

        [ObservableProperty]
        private bool _showName;

        public List<GroupStatement> QueryResultView { get; set; } = new List<GroupStatement>();

        LargeQueryModel _largeQuery = new LargeQueryModel();

        public AccountGroupStatementVM()
        {
            // Init is started but not awaited, so the constructor returns before the main-head
            // list has loaded.
            Init();
        }

        private async Task Init()
        {
            await LoadAccountMain();
        }

        public AccGroupMain? SelectedMain
        {
            get { return _main; }
            set { if (_main == value) return; _main = value; OnPropertyChanged(nameof(SelectedMain)); onchangedGroup(); }
        }

        
        public bool GroupVis
        {
            get
            {
                // AccountGrouplist always begins with an "All" entry unless the source list is
                // null, so the Any check is false only in that null case.
                if (!AccountGrouplist.Any() || SelectedMain == null || SelectedMain?.mainhead == null || SelectedMain?.mainhead == "All") return false;
                return true;
            }
        }
        public bool SubVis
        {
            get
            {
                if (!AccountSublist.Any() || SelectedMain == null || Group == null || SelectedMain?.mainhead == "All" || Group?.Group =="All") return false;
                return true;
            }
        }
        public IEnumerable<AccGroups> AccountGrouplist
        {
            get
            {
                // Group and subgroup rows share one source list, filtered here by main head and in
                // AccountSublist by group id.
                var _groups = AccountsModel._allAccList._accSubGroups;
                if (_groups == null) return Enumerable.Empty<AccGroups>();

                var allOption = new AccGroups
                {
                    id = "All",
                    Group = "All",
                    mainhead = SelectedMain?.mainhead,

                };


                var _head = SelectedMain?.mainhead;
                IEnumerable<AccGroups> filtered;


                // When no row carries the chosen head, the whole list is returned with no
                // de-duplication. For example, with the rows (Assets, Cash), (Assets, Cash) and
                // (Assets, Bank) and head "Assets", the result is All, Cash, Bank, because
                // DistinctBy keeps only the first row for each group name.
                if (_head == null || !_groups.Any(x => x.mainhead == _head))
                {
                    filtered = _groups;
                }
                else
                {
                    filtered = _groups.Where(x => x.mainhead == _head)
                         .DistinctBy(x => x.Group);
                }
              

                
                return new[] { allOption }.Concat(filtered);
            }
        }



        public IEnumerable<AccGroups> AccountSublist
        {
            get
            {
                var _groups = AccountsModel._allAccList._accSubGroups;
                if (_groups == null) return Enumerable.Empty<AccGroups>();

                var allOption = new AccGroups
                {
                    id = "All",
                    gid = Group?.gid ?? "0",
                    subGroup = "All",
                    Group = Group?.Group ?? "",
                    mainhead = Group?.mainhead ?? "",
                };
                IEnumerable<AccGroups> filtered;


                // As with groups, an id that matches no row returns every row unfiltered.
                if (!_groups.Any(x => x.gid == Group.gid))
                {
                    filtered = _groups;
                }
                else
                {
                    filtered = _groups.Where(x => x.gid == Group.gid)
                         .DistinctBy(x => x.subGroup);
                }



                return new[] { allOption }.Concat(filtered);
            }
        }



        public double TotalOpeningBal
        {
            get
            {
                if (QueryResultView == null) return 0;
                // The sum is rounded to the number of decimals set for the runtime currency.
                return Math.Round(QueryResultView.Sum(row => row.Openingbal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalDebit
        {
            get
            {
                if (QueryResultView == null) return 0;
                return Math.Round(QueryResultView.Sum(row => row.Debit), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalCredit
        {
            get
            {
                if (QueryResultView == null) return 0;
                return Math.Round(QueryResultView.Sum(row => row.Credit), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalCloseingBal
        {
            get
            {
                if (QueryResultView == null) return 0;
                return Math.Round(QueryResultView.Sum(row => row.ClosingBalance), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        void onchangedGroup()
        {
            AccountsModel._allAccList.LoadAccSubGroup();
            OnPropertyChanged(nameof(AccountGrouplist));
            OnPropertyChanged(nameof(GroupVis));
            // Assigning Group runs its setter, which cascades on to reset Sub.
            Group = AccountGrouplist.First();
        }
        void onchangedSubgroup()
        {
            OnPropertyChanged(nameof(AccountSublist));
            OnPropertyChanged(nameof(SubVis));
            Sub = AccountSublist.First();
        }

        [JsonIgnore]
        public Action? dateAccGroupDate1Focus { get; set; }
        [JsonIgnore]
        public Action? dateAccGroupDate2Focus { get; set; }


        [JsonIgnore]
        public IAsyncCommand SearchBtn => new RelayCommandAsync(async _ => await SearchClick(), null);
            private async Task SearchClick()
            {
                // A missing or empty value at any level is sent to the query as "All". The group
                // is identified by gid and the subgroup by id.
                string _mainHead = SelectedMain != null && !string.IsNullOrEmpty(SelectedMain.mainhead) ? SelectedMain.mainhead : "All";
                string _mainGroup = Group != null && !string.IsNullOrEmpty(Group.gid) ? Group.gid : "All";
                string _subGroup = Sub != null && !string.IsNullOrEmpty(Sub.id) ? Sub.id : "All";

                await _largeQuery.LoadGroupStatement(Fromdate , Todate, _mainHead , _mainGroup , _subGroup);

            // The deeper the user's selection goes, the more name columns are shown. For example,
            // a chosen head with group "All" shows only the group name.
            if (_mainHead == "All")
            {
                ShowGroupName = false;
                ShowSubGroupName = false;
                ShowName = false;
            }
            else if (_mainGroup == "All")
            {
                ShowGroupName = true;
                ShowSubGroupName = false;
                ShowName = false;
            }
            else if (_subGroup == "All")
            {
                ShowGroupName = true;
                ShowSubGroupName = true;
                ShowName = false;
            }
            else
            {
                ShowGroupName = true;
                ShowSubGroupName = true;
                ShowName = true;
            }
            // The totals are computed properties with no stored value, so each one needs its own
            // change notice after the rows are replaced.
            QueryResultView = _largeQuery.GroupStatement.ToList();
                OnPropertyChanged(nameof(QueryResultView));
                OnPropertyChanged(nameof(TotalCloseingBal));
                OnPropertyChanged(nameof(TotalDebit));
                OnPropertyChanged(nameof(TotalCredit));
                OnPropertyChanged(nameof(TotalOpeningBal));

            }

        public async Task LoadAccountMain()
        {
            await AccountsModel._allAccList.LoadAccGoup();
            AccountMainList.Clear();
            // "All" is added first so that it is the default pick, followed by each distinct head
            // in alphabetical order.
            AccountMainList.Add(new AccGroupMain { id = "All", mainhead = "All" });
            foreach (var item in AccountsModel._allAccList.accMain.DistinctBy(x => x.mainhead)
            .OrderBy(x => x.mainhead))
            {
                AccountMainList.Add(item);
            }
            OnPropertyChanged(nameof(AccountMainList));
            // Setting the selection starts the group and subgroup cascade, which fills both
            // dependent lists.
            SelectedMain = AccountMainList.FirstOrDefault();
        }
    }
}
