/*
 * A view model for editing government rules, mainly the per-country state code lists. It works on
 * a deep copy of PelbevanPref._govRules, so adding or removing codes changes only TempRules until
 * SaveClick. Saving copies TempRules back to the shared value, writes it as JSON under mode
 * GovRules, and closes the window only when the write reports success.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    public class LeadsStateAddVM : ObservableObject
    {
        private GovRules _tempRules;
        public GovRules TempRules
        {
            get
            {
                return _tempRules ?? (_tempRules = new GovRules());
            }
            set
            {
                if (_tempRules == value) return;
                _tempRules = value;
                OnPropertyChanged("TempRules");
            }
        }
        private System.Collections.ObjectModel.ObservableCollection<StateCodes> _statlist;
        public System.Collections.ObjectModel.ObservableCollection<StateCodes> Statelist
        {
            get { return _statlist ?? (_statlist = new System.Collections.ObjectModel.ObservableCollection<StateCodes>()); }
            set { _statlist = value; }
        }
        public System.Threading.CancellationTokenSource CancellationToken { get; set; } = new System.Threading.CancellationTokenSource();

        public LeadsStateAddVM()
        {
            // A deep copy keeps edits local, so closing without saving leaves
            // PelbevanPref._govRules as it was.
            TempRules = PelbevanPref._govRules.DeepCopy();
            OnPropertyChanged("TempRules");
        }
        [JsonIgnore] public System.Action CloseWindow { get; set; }
        [JsonIgnore] public IAsyncCommand SaveBtn => new RelayCommandAsync(SaveClick);
        [JsonIgnore] public System.Windows.Input.ICommand AddStateCodeBtn => new RelayCommand(_ => AddStateCodeClick());
        [JsonIgnore] public System.Windows.Input.ICommand DeleteStateCodeBtn => new RelayCommand<StateCodes>(DeleteStateCodeClick, null);

        private void DeleteStateCodeClick(StateCodes obj)
        {
            DeleteStateCode(obj);
        }
        private void DeleteStateCode(StateCodes v)
        {
            // Removes entries with the clicked item's code from the shown list. Once ReloadCountry
            // has set that list, it is the same object stored for the country, so the rules change
            // too.
            TempRules.countryCode._tempSingle.list.Remove(s => s.code == v.code);
            OnPropertyChanged("list");
            MessageBox2.GetService().ShowMD("Deleted!", "", Constants.MessageBoxButton.OK, Constants.MessageBoxImage.None, false);
        }
        private void AddStateCodeClick()
        {
            // A state code already present in the edited rules' selected country list is rejected
            // and nothing is added.
            if (TempRules.countryCode._tempSingle.list.Where(x => x.code == TempRules.countryCode._tempSingle._tempSingle.code).Count() > 0)
            {
                MessageBox2.GetService().Alert("State code already exists", "", ZendeRix.Constants.MessageType.Notification);
                return;
            }
            // The country is created in the edited list on first use, so the First() lookup below
            // always finds a match.
            if (TempRules.countryCode.countryList.Where(x => x.country == TempRules.countryCode._tempSingle.country).Count() == 0)
            {
                TempRules.countryCode.countryList.Add(new CountrySingle() { country = TempRules.countryCode._tempSingle.country });
                MessageBox2.GetService().ShowN(TempRules.countryCode._tempSingle.country + " added", "", 2);
            }
            // Stores a copy from ShallowCopy rather than the input object, which the next line
            // resets. ReloadCountry then shows this country's list.
            TempRules.countryCode.countryList.Where(x => x.country == TempRules.countryCode._tempSingle.country).First().list.Add(_tempRules.countryCode._tempSingle._tempSingle.ShallowCopy());
            TempRules.countryCode._tempSingle._tempSingle.Dispose();
            ReloadCountry();
        }

        /// <summary>
        /// After the swap, the shown list and the stored country list are one object, so later adds
        /// and removes apply to both.
        /// </summary>
        public void ReloadCountry()
        {
            // The shown list is swapped for the edited country's list only when the selected
            // country exists in the edited rules; otherwise it stays as is.
            if (TempRules.countryCode.countryList.Where(x => x.country == TempRules.countryCode._tempSingle.country).Count() > 0)
                TempRules.countryCode._tempSingle.list = TempRules.countryCode.countryList.Where(x => x.country == TempRules.countryCode._tempSingle.country).First().list;

        }

        private async System.Threading.Tasks.Task SaveClick(object obj)
        {
            // On a false result the window stays open with the edits intact.
            if (await SaveSettings("RULES UPDATED"))
                CloseWindow?.Invoke();
        }
        private async System.Threading.Tasks.Task<bool> SaveSettings(string message)
        {
            // The shared rules are replaced before the write, so they hold the new values even if
            // the database call fails.
            PelbevanPref._govRules = TempRules.DeepCopy();
            var _rulesdata = JsonConvert.SerializeObject(TempRules, ZendeRixHelper.JsonSettings);
            // The statement is keyed by the mode GovRules, and MySQLWorkAsync's result goes back
            // to SaveClick unchanged.
            return await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("GovRules", PelbeVanDb.MEs(_rulesdata)), message);
        }
    }
}
