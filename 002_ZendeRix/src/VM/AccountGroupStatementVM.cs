/*
 * Drives a group statement screen that narrows accounts by main head, group and sub-group and
 * loads their opening, debit, credit and closing figures for a date range. The three pickers
 * cascade: setting SelectedMain reloads the sub-groups and resets Group to the first entry of its
 * list, which in turn resets Sub the same way. Each list starts with a synthetic "All" entry.
 * SearchBtn passes the chosen ids to LargeQueryModel, copies its rows into QueryResultView and
 * raises the totals, which are rounded to the currency's decimal places.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM
{
    public partial class AccountGroupStatementVM : ObservableObject
    {
        #region Observable Properties
        [ObservableProperty]
        AccGroups _sub = new AccGroups();

        [ObservableProperty]
        DateTime _fromdate = ZendeRixHelper.GetReportStartDate(DateTime.Today);

        [ObservableProperty]
        DateTime _todate = DateTime.Today;
        #endregion Observable

        public List<GroupStatement> QueryResultView { get; set; } = new();

        private LargeQueryModel _largeQuery = new();
        #region Constructor
        AccGroupMain _main;
        AccGroups _group;
        bool _groupVis;
        bool _subVis;
        /// <summary>
        /// LoadAccountMain is started without being awaited, so onchangedGroup runs at once with
        /// the default SelectedMain, before the main heads have arrived.
        /// </summary>
        public AccountGroupStatementVM()
        {
            LoadAccountMain();
            onchangedGroup();

        }
        #endregion Constructor

        #region Properties
        public AccGroupMain SelectedMain
        {
            // The getter creates an empty AccGroupMain on first read, so it never returns null;
            // setting a new value starts the group cascade.
            get { return _main ?? (_main = new AccGroupMain()); }
            set
            {
                if (_main == value) return;
                _main = value;
                OnPropertyChanged();
                onchangedGroup();
            }
        }
        public AccGroups Group
        {
            // The getter creates an empty AccGroups when none is set; a change refreshes the
            // sub-group list and resets Sub.
            get { return _group ?? (_group = new AccGroups()); }
            set
            {
                if (_group == value) return;
                _group = value;
                OnPropertyChanged();
                onchangedSubgroup();
            }
        }
        public bool GroupVis
        {
            // The group picker shows only when the group list has entries and a specific main head
            // is chosen.
            get { return AccountGrouplist.Any() && SelectedMain.mainhead != "All" ? true : false; }

        }
        public bool SubVis
        {
            // The sub-group picker also needs a specific group, not "All".
            get { return AccountSublist.Any() && SelectedMain.mainhead != "All" && Group.Group != "All" ? true : false; }

        }
        public IEnumerable<AccGroupMain> AccountMainList
        {
            get
            {
                // A new sequence is built on each read: "All" first, then one entry per main head
                // in name order.
                return new[] { new AccGroupMain { id = "All", mainhead = "All" } }.Concat(
                    AccountsModel._allAccList.accMain.DistinctBy(x => x.mainhead).OrderBy(x => x.mainhead));
            }
        }
        public IEnumerable<AccGroups> AccountGrouplist
        {
            get
            {
                var accGroups = AccountsModel._allAccList._accSubGroups;

                // Return an empty array if _accSubGroups is null
                if (accGroups == null) return Enumerable.Empty<AccGroups>();
                // When some sub-groups belong to the chosen main head, only those are listed, one
                // per group name; when none match, as for "All", every sub-group is listed.
                return new[] { new AccGroups { id = "All", Group = "All", mainhead = SelectedMain?.mainhead } }.Concat(
                         (accGroups.Any(x => x.mainhead == SelectedMain.mainhead)
                         ? accGroups.Where(x => x.mainhead == SelectedMain.mainhead).DistinctBy(x => x.Group)
                         : accGroups));
            }
        }

        public IEnumerable<AccGroups> AccountSublist
        {
            get
            {
                var accGroups = AccountsModel._allAccList._accSubGroups;

                // Return an empty array if _accSubGroups is null
                if (accGroups == null) return Enumerable.Empty<AccGroups>();

                // The synthetic "All" entry carries the current group's gid, group and main head,
                // with "0" and empty strings when there is no group.
                return new[] { new AccGroups { id = "All", gid = Group?.gid ?? "0", subGroup = "All", Group = Group?.Group ?? "", mainhead = Group?.mainhead ?? "" } }.Concat(
                        (accGroups.Any(x => x.gid == Group.gid)
                        ? accGroups.Where(x => x.gid == Group.gid).DistinctBy(x => x.subGroup)
                        : accGroups));
            }
        }

        public double TotalOpeningBal
        {
            get
            {
                if (QueryResultView == null) return 0;
                // The totals are summed from QueryResultView and rounded to the currency's decimal
                // count.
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
        #endregion Properties

        #region Methods
        private void onchangedGroup()
        {
            // The sub-groups are reloaded before the list is raised, and Group is reset to the
            // first entry, the "All" item, which resets Sub in turn.
            AccountsModel._allAccList.LoadAccSubGroup();
            OnPropertyChanged("AccountGrouplist");
            OnPropertyChanged("GroupVis");
            Group = AccountGrouplist.First();
        }
        private void onchangedSubgroup()
        {
            OnPropertyChanged("AccountSublist");
            OnPropertyChanged("SubVis");
            // Sub falls back to the first entry, the "All" item built by AccountSublist.
            Sub = AccountSublist.First();
        }

        #endregion Methods

        #region Commands

        /// <summary>
        /// JsonIgnore keeps the focus callbacks and the command out of JSON serialization of this
        /// object.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Action dateAccGroupDate1Focus { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Action dateAccGroupDate2Focus { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public System.Windows.Input.ICommand SearchBtn => new RelayCommand(async _ => await SearchClick());
        private async Task SearchClick()
        {
            // A null or empty choice becomes "All"; the synthetic "All" group has no gid, so it
            // also becomes "All", while the synthetic sub-group's id is already "All".
            var accmain = SelectedMain != null && !string.IsNullOrEmpty(SelectedMain.mainhead) ? SelectedMain.mainhead : "All";
            var accgid = Group != null && !string.IsNullOrEmpty(Group.gid) ? Group.gid : "All";
            var accsub = Sub != null && !string.IsNullOrEmpty(Sub.id) ? Sub.id : "All";

            await _largeQuery.LoadGroupStatement(Fromdate, Todate, accmain, accgid, accsub);

            // The rows are copied into a new list and raised along with each total, since the
            // totals have no backing fields.
            QueryResultView = _largeQuery.GroupStatement.ToList();
            OnPropertyChanged(nameof(QueryResultView));
            OnPropertyChanged(nameof(TotalOpeningBal));
            OnPropertyChanged(nameof(TotalDebit));
            OnPropertyChanged(nameof(TotalCredit));
            OnPropertyChanged(nameof(TotalCloseingBal));
        }

        #endregion Commands
        public async void LoadAccountMain()
        {
            // Only after the groups are loaded is the list raised and "All" selected, which starts
            // the group and sub-group cascade.
            await AccountsModel._allAccList.LoadAccGoup();
            OnPropertyChanged("AccountMainList");
            SelectedMain = AccountMainList.First();
        }
    }
}
