/*
 * Loads complaint statuses, stored as JSON rows in a preferences table, into an observable list
 * for binding. Each row's moredetails text becomes a status object that takes the row id. The
 * object is then appended, with one change event per row.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public class ComplaintStatusList : INotifyPropertyChanged
    {
        private ObservableCollection<ComplaintStatusM>? _ComplaintList;
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public ObservableCollection<ComplaintStatusM> ComplaintList
        {
            // The first read creates an empty list, so callers never get null.
            get => _ComplaintList ?? (_ComplaintList = []);
            set => _ComplaintList = value;
        }
        public void LoadComplaintStatus()
        {
            var readDt = PelbeVanDb.MySQLSelectAda("SELECT id, moredetails FROM pelbevan_pref WHERE `mode` = 'ComplaintStatus'", "");
            // No result, or no rows, leaves the list as it was.
            if (readDt is null || readDt.Rows.Count <= 0) { return; }
            foreach (System.Data.DataRow row in readDt.Rows)
            {
                ComplaintStatusM _thisCompaint;
                // Text that fails the JSON check still yields a default status, so each row read
                // adds exactly one entry, and earlier entries are kept.
                if (!ZendeRixHelper.IsValidJson(row["moredetails"].ToString()!))
                {
                    _thisCompaint = new();
                }
                else
                {
                    _thisCompaint = JsonConvert.DeserializeObject<ComplaintStatusM>(row["moredetails"].ToString() ?? "{}") ?? new();
                }
                // The row id replaces any Idx read from the JSON.
                _thisCompaint.Idx = row["id"].ToString() ?? "";
                (ComplaintList ?? (ComplaintList = [])).Add(_thisCompaint);
                OnPropertyChanged(nameof(ComplaintList));
            }
        }
    }
}
