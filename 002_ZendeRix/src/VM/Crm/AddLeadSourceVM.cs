/*
 * View model for adding or editing one lead source, kept as JSON in the moredetails column of a
 * pelbevan_pref row. The constructor stores the id in Idx and calls LoadSource without awaiting
 * it, so a record fetched by id may fill leadsource after construction. An empty id means a new
 * record. AddClick serializes leadsource and inserts or updates depending on Idx, then invokes
 * CustomerWindowClose so the owner can close the window.
 */
using System.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.AgentModel;

namespace ZendeRix.VM.Crm;

public partial class AddLeadSourceVM : ObservableObject
{
    [ObservableProperty] private string _idx = string.Empty;

    public AddLeadSourceVM VM;

    private LeadSource _leadsource;

    public AddLeadSourceVM(string id)
    {
        Idx = id;
        LoadSource(id);
    }

    public LeadSource leadsource
    {
        // Lazily creates an empty LeadSource so bindings and AddClick never read null.
        get => _leadsource ?? (_leadsource = new LeadSource());
        set
        {
            if (_leadsource == value) return;
            _leadsource = value;
            OnPropertyChanged(nameof(leadsource));
        }
    }

    [JsonIgnore] public Action CustomerWindowClose { get; set; }


    [JsonIgnore]
    public IAsyncCommand AddBtn
    {
        // Each read of the property builds a new command instance.
        get { return new RelayCommandAsync(async _ => { await AddClick(); }); }
    }

    [JsonIgnore] public ICommand ReffBtn => new RelayCommand(ReffClick);

    private void ReffClick(object obj)
    {
        var parms = new ReferenceModel();
        parms.idx = leadsource.idd;
        parms.Method = "leads";
        PelbeVanMainHelper2.GetService().addCusAgent(parms);
    }

    private async Task AddClick()
    {
        // A non-empty Source is required; otherwise only a message is shown and nothing is
        // written.
        if (!string.IsNullOrEmpty(leadsource.Source))
        {
            string json = JsonConvert.SerializeObject(leadsource, ZendeRixHelper.JsonSettings);
            string sql = "";
            // An empty Idx inserts a new row with mode LeadSource; any other value replaces just
            // moredetails on the row with that id.
            if (Idx == "")
            {
                sql = sql + "INSERT INTO pelbevan_pref (`mode`,`moredetails`) VALUES ('LeadSource','" +
                      MySqlHelper.EscapeString(json) + "')";
            }
            else
            {
                sql = sql + "UPDATE pelbevan_pref SET `moredetails` = '" + MySqlHelper.EscapeString(json) +
                      "' WHERE id = '" + MySqlHelper.EscapeString(Idx ?? "") + "' ";
            }

            await PelbeVanDb.MySQLWorkAsync(sql, "Added");
            // Runs only after the write has been awaited.
            CustomerWindowClose?.Invoke();
        }
        else
        {
            MessageBox2.GetService().ShowN("Please Enter Source");
        }
    }

    public async Task LoadSource(string idx)
    {
        if (idx == "") return;

        bool found = false;
        string sql = "SELECT moredetails FROM pelbevan_pref WHERE id = '" + MySqlHelper.EscapeString(idx ?? "") + "'";
        // A NULL column or a TryDeserialize result of null falls back to an empty LeadSource.
        await foreach (var rd in PelbeVanDb.MySQLStreamAsync(sql, r => new LeadSourceModel()
                       {
                           moredetails = ZendeRixHelper.TryDeserialize<LeadSource>(
                               r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new LeadSource()
                       }))
        {
            found = true;
            // If several rows match, the last one read wins.
            leadsource = rd.moredetails!;
        }

        if (!found)
        {
            return;
        }

        OnPropertyChanged(nameof(leadsource));
    }
}
