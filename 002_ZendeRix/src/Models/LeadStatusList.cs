using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The CRM pick lists kept in `pelbevan_pref` (PelbevanPref._leadStatusList), one row per entry
    /// with the entry as JSON in moredetails: lead statuses (mode 'LeadStatus'), lead sources
    /// ('LeadSource'), lead results ('LeadResult') and complaint statuses ('ComplaintStatus').
    /// </summary>
    public partial class LeadStatusList : ObservableObject
    {
        /// <summary>The lead statuses as the status editor lists them (idx = the row's id).</summary>
        [ObservableProperty]
        public partial ObservableCollection<AddStatus> LeadsData { get; set; } = new();

        /// <summary>The lead statuses offered on a lead, in their order.</summary>
        [ObservableProperty]
        public partial ObservableCollection<AddStatus> Data { get; set; } = new();

        [ObservableProperty]
        public partial ObservableCollection<LeadSource> _leadsource { get; set; } = new();

        [ObservableProperty]
        public partial ObservableCollection<LeadResult> _leadResult { get; set; } = new();

        [ObservableProperty]
        public partial ObservableCollection<ComplaintStatusM> ComplaintStatus { get; set; } = new();

        /// <summary>The rows of one mode: (row id, moredetails) in id order.</summary>
        private static Task<List<(string id, string json)>> ReadModeAsync(string mode) =>
            PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `moredetails` FROM `pelbevan_pref` WHERE `mode` = @mode ORDER BY `id`;",
                r => (r.SafeStr("id"), r.SafeStr("moredetails")),
                "", new Dictionary<string, object> { ["@mode"] = mode });

        private static T Parse<T>(string json) where T : new() =>
            ZendeRixHelper.IsValidJson(json) ? JsonConvert.DeserializeObject<T>(json) ?? new T() : new T();

        private static async Task<List<AddStatus>> ReadStatusesAsync()
        {
            var list = new List<AddStatus>();
            foreach (var (id, json) in await ReadModeAsync("LeadStatus"))
            {
                AddStatus s = Parse<AddStatus>(json);
                s.idx = id;
                list.Add(s);
            }
            return list.OrderBy(x => x.Order).ToList();
        }

        /// <summary>Reads the lead statuses into LeadsData.</summary>
        public async Task LoadLeadStatus()
        {
            LeadsData = new ObservableCollection<AddStatus>(await ReadStatusesAsync());
        }

        /// <summary>Reads the lead statuses into Data (the list a lead picks from).</summary>
        public async Task LoadLeadStatus1()
        {
            Data = new ObservableCollection<AddStatus>(await ReadStatusesAsync());
        }

        /// <summary>Reads the lead sources into _leadsource (an entry without its own id takes the row's).</summary>
        public async Task LeadSource()
        {
            var list = new ObservableCollection<LeadSource>();
            foreach (var (id, json) in await ReadModeAsync("LeadSource"))
            {
                LeadSource s = Parse<LeadSource>(json);
                if (string.IsNullOrEmpty(s.idd)) s.idd = id;
                list.Add(s);
            }
            _leadsource = list;
        }

        /// <summary>Reads the lead results into _leadResult.</summary>
        public async Task LoadLeadResult()
        {
            var list = new ObservableCollection<LeadResult>();
            foreach (var (_, json) in await ReadModeAsync("LeadResult"))
                list.Add(Parse<LeadResult>(json));
            _leadResult = list;
        }

        /// <summary>Reads the complaint statuses into ComplaintStatus (Idx = the row's id).</summary>
        public async Task LoadComplaintStatus()
        {
            var list = new ObservableCollection<ComplaintStatusM>();
            foreach (var (id, json) in await ReadModeAsync("ComplaintStatus"))
            {
                ComplaintStatusM c = Parse<ComplaintStatusM>(json);
                c.Idx = id;
                list.Add(c);
            }
            ComplaintStatus = list;
        }
    }
}
