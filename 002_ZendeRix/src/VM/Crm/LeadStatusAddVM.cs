/*
 * A view model for a window that lists lead statuses and adds or edits one. The constructor starts
 * loading without waiting, and LeadStatusList is published later, de-duplicated and ordered.
 * LeadStatus is the editor's working object. EditClick and MouseDoublesClick fill it with a copy
 * flagged editing. AddClick then either updates the stored row by id or inserts a new LeadStatus
 * row, resets the editor and reloads the list. StatusChangedClick shows a combo of existing
 * statuses matching the typed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    public partial class LeadStatusAddVM : ObservableObject
    {
        public IEnumerable<AddStatus> LeadStatusList { get; set; }
        public IEnumerable<AddStatus> StatusCombo { get; set; }
        public LeadStatusAddVM()
        {
            // Not awaited: the constructor returns first, and load errors are swallowed inside.
            LoadLeadsList();
        }
        private int _ff;
        public int ff { get { return _ff; } set { if (_ff == value) return; _ff = value; OnPropertyChanged("ff"); } }
        private int _listSelectedIndex;
        public int ListSelectedIndex { get { return _listSelectedIndex; } set { if (_listSelectedIndex == value) return; _listSelectedIndex = value; OnPropertyChanged("ListSelectedIndex"); } }
        private AddStatus _StatusComboSelected;
        /// <summary>
        /// Created on first read so bindings never get null; setting the same instance raises no
        /// notification.
        /// </summary>
        public AddStatus StatusComboSelected { get { return _StatusComboSelected ?? (_StatusComboSelected = new AddStatus()); } set { if (_StatusComboSelected == value) return; _StatusComboSelected = value; OnPropertyChanged("StatusComboSelected"); } }
        /// <summary>
        /// The toolkit generates a TbEditID property from this field; MouseDoublesClick sets it to
        /// the loaded row's id.
        /// </summary>
        [ObservableProperty] string _tbEditID = string.Empty;
        private AddStatus _LeadStatus;
        public AddStatus LeadStatus { get { return _LeadStatus ?? (_LeadStatus = new AddStatus()); } set { if (_LeadStatus == value) return; _LeadStatus = value; OnPropertyChanged("LeadStatus"); } }
        private bool _StatusComboVis;
        public bool StatusComboVis { get { return _StatusComboVis; } set { if (_StatusComboVis == value) return; _StatusComboVis = value; OnPropertyChanged("StatusComboVis"); } }
        async System.Threading.Tasks.Task LoadLeadsList()
        {
            try
            {
                await PelbevanPref._leadStatusList.LoadLeadStatus();
                // Keeps the first entry for each idx, then sorts by Order; for example, two
                // entries with idx 7 leave one.
                this.LeadStatusList = PelbevanPref._leadStatusList.LeadsData.GroupBy(x => (x.idx)).Select(g => g.First()).OrderBy(x => x.Order);
                OnPropertyChanged("LeadStatusList");
            }
            catch { }
        }
        [JsonIgnore] public System.Windows.Input.ICommand CloseBtn => new RelayCommand(CloseFn);
        [JsonIgnore] public System.Action CloseAction { get; set; }
        [JsonIgnore] public IAsyncCommand AddBtn => new RelayCommandAsync(AddClick);
        [JsonIgnore] public System.Action StatusAddFocus { get; set; }
        [JsonIgnore] public System.Action StatusListFocus { get; set; }
        [JsonIgnore] public System.Windows.Input.ICommand EditBtn => new RelayCommand<AddStatus>(EditClick, null);
        [JsonIgnore] public System.Windows.Input.ICommand DataCancelBtn => new RelayCommand(DataCancelClick);
        [JsonIgnore] public IAsyncCommand StatusChangedBtn => new RelayCommandAsync(StatusChangedClick);
        [JsonIgnore] public System.Windows.Input.ICommand MouseDoubleBtn => new RelayCommand<object>(MouseDoublesClick, null);
        [JsonIgnore] public System.Windows.Input.ICommand SearchKeyUpBtn => new RelayCommand(SearchKeyUpClick);

        /// <summary>
        /// While the first row is selected, every second key-up moves focus to the list. ff goes 0
        /// to 1, and at 2 StatusListFocus runs and ff returns to 0. Other rows leave the count as
        /// it is.
        /// </summary>
        private void SearchKeyUpClick(object obj)
        {

            if (ListSelectedIndex == 0)
            {
                ff++;
                if (ff == 2)
                {
                    StatusListFocus?.Invoke(); ff = 0;
                }
            }
        }

        private async void MouseDoublesClick(object obj)
        {
            if (obj is null) return;
            if (obj is AddStatus SelectStatus)
            {
                try
                {
                // Only OK proceeds. The stored JSON is read by the row id, and a copy becomes the
                // edited status only when it deserializes to an object.
                if (await MessageBox2.GetService().ShowMD("Do you want update?", "This status Already stored\n", Constants.MessageBoxButton.OKCancel, Constants.MessageBoxImage.None, false) == Constants.MessageBoxResult.OK)
                {
                    string meldata = await PelbeVanDb.MySQLStringAsync("select moredetails FROM pelbevan_pref where `id` = '" + PelbeVanDb.MEs(SelectStatus.idx) + "';", "", false);
                    AddStatus stored = JsonConvert.DeserializeObject<AddStatus>(meldata);
                    if (stored != null)
                    {
                        TbEditID = SelectStatus.idx;
                        LeadStatus = stored.ShallowCopy();
                        LeadStatus.editing = true;
                        OnPropertyChanged("LeadStatus");
                    }
                }
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowE(ex.Message, "Status load error", 2);
                }
            }
            // Runs for any non-null argument, whether the load succeeded, was cancelled or failed.
            StatusComboVis = false; StatusAddFocus?.Invoke();
        }
        private async System.Threading.Tasks.Task StatusChangedClick(object obj)
        {
            try
            {
                await PelbevanPref._leadStatusList.LoadLeadStatus();
                // Matches every status whose StatusAdd contains the typed text, so an empty entry
                // matches all; the lazy query is evaluated by Count() and again by the view.
                StatusCombo = PelbevanPref._leadStatusList.LeadsData.Where(x => x.StatusAdd.Contains(LeadStatus.StatusAdd));

                if (StatusCombo.Count() > 0)
                    StatusComboVis = true;
                else
                    StatusComboVis = false;
            }
            catch { }
            // Raised outside the try, so the view refreshes even when loading fails.
            OnPropertyChanged("StatusCombo");
        }
        private void DataCancelClick(object obj)
        {
            // The same instance stays bound, and the notification makes the view re-read it after
            // Dispose.
            LeadStatus.Dispose();
            OnPropertyChanged("LeadStatus");
        }
        private void EditClick(AddStatus obj)
        {
            // Works on a copy from ShallowCopy rather than the list item; the editing flag makes
            // AddClick update instead of insert.
            LeadStatus = obj.ShallowCopy();
            LeadStatus.editing = true;
            OnPropertyChanged("LeadStatus");
        }

        private async System.Threading.Tasks.Task AddClick(object obj)
        {
            try
            {
                if (string.IsNullOrEmpty(LeadStatus.StatusAdd))
                {
                    MessageBox2.GetService().Alert("Please Fill Status", "", ZendeRix.Constants.MessageType.Notification);
                    StatusAddFocus?.Invoke();
                    return;
                }
                if (LeadStatus.editing)
                {
                    string _t = JsonConvert.SerializeObject(LeadStatus);
                    // Replaces the whole moredetails JSON of the row whose id is the status's idx.
                    await PelbeVanDb.MySQLWorkAsync("UPDATE `pelbevan_pref` SET `moredetails` = '" + PelbeVanDb.MEs(_t) + "' WHERE `id` = '" + PelbeVanDb.MEs(LeadStatus.idx) + "';", "Updated");
                    LeadStatus.Dispose();
                }
                else
                {
                    // The new entry takes the current highest Order among LeadStatus rows, or 0
                    // when there is none; for example, stored Orders 1 and 4 give 4.
                    LeadStatus.Order = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(COALESCE(`moredetails`->>'$.Order',0)),0) FROM pelbevan_pref WHERE `mode`='LeadStatus';", "", false));
                    string _t = JsonConvert.SerializeObject(LeadStatus);
                    await PelbeVanDb.MySQLWorkAsync("insert into pelbevan_pref (`mode`,`moredetails`) VALUES ('LeadStatus','" + PelbeVanDb.MEs(_t) + "')", "Added");
                    LeadStatus.Dispose();
                }
                // Runs after both paths, so the reset editor is shown and the list reloaded.
                OnPropertyChanged("LeadStatus");
                await LoadLeadsList();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Status add error", 2);
            }
        }
        private void CloseFn(object obj) { LeadStatus.Dispose(); CloseAction?.Invoke(); }
    }
}
