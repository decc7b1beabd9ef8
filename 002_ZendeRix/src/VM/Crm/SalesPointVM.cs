/*
 * Edits the reward-point settings and lists the points recorded for a date range. The constructor
 * starts LoadRewardData, which replaces SalesPoint with the stored JSON when it parses. PointAddFn
 * upserts the edited settings and then calls PelbeVanHelper1.LoadRewardsPointInfo. SearchFn
 * queries customerpoint between DatePointsFrom and DatePointsTo and fills ReportList row by row
 * through AddReportList.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Crm;

/// <summary>
/// Reward-point settings, stored as JSON in pelbevan_pref under mode "RewardPoints", and a report
/// of points recorded per customer over a date range.
/// </summary>
public class SalesPointVM : ObservableObject
{
    #region constructor

    private SalesPoint? _salesPoint;

    /// <summary>
    /// The range starts on the first of the current month and ends today; if today is the 17th, it
    /// covers the 1st through the 17th.
    /// </summary>
    private DateTime _datePointsFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    private DateTime _datePointsTo = DateTime.Today;

    private ObservableCollection<SalesPointReport>? _reportlist;

    public SalesPointVM()
    {
        LoadRewardData();
    }

    private async Task LoadRewardData()
    {
        string jsonstr = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'RewardPoints'; ");
        // When the stored text is missing or is not valid JSON, SalesPoint keeps its default empty
        // instance.
        if (ZendeRixHelper.IsValidJson(jsonstr))
            SalesPoint = JsonConvert.DeserializeObject<SalesPoint>(jsonstr) ?? new SalesPoint();
    }

    #endregion*

    #region properties

    public SalesPoint SalesPoint
    {
        get => _salesPoint ??= new SalesPoint();
        set
        {
            if (_salesPoint != value)
            {
                _salesPoint = value;
            }

            // Raised even when the same instance is assigned again, so bindings refresh on every
            // set.
            OnPropertyChanged(nameof(SalesPoint));
        }
    }

    public ObservableCollection<SalesPointReport> ReportList
    {
        get => _reportlist ??= new ObservableCollection<SalesPointReport>();
        set => _reportlist = value;
    }


    public void AddReportList(SalesPointReport salesPoint)
    {
        // Stores a shallow copy and raises ReportList after each added row.
        ReportList.Add(salesPoint.ShallowCopy());
        OnPropertyChanged(nameof(ReportList));
    }

    public DateTime DatePointsFrom
    {
        get => _datePointsFrom;
        set
        {
            if (_datePointsFrom == value) return;
            _datePointsFrom = value;
            OnPropertyChanged(nameof(DatePointsFrom));
        }
    }

    public DateTime DatePointsTo
    {
        get => _datePointsTo;
        set
        {
            if (_datePointsTo == value) return;
            _datePointsTo = value;
            OnPropertyChanged(nameof(DatePointsTo));
        }
    }

    #endregion

    #region command register

    [JsonIgnoreAttribute] public IAsyncCommand SearchBtn => new RelayCommandAsync(SearchFn);

    [JsonIgnoreAttribute] public IAsyncCommand PointAddBtn => new RelayCommandAsync(PointAddFn);

    #endregion

    private async Task PointAddFn(object obj)
    {
        // Serializes the current SalesPoint and upserts it as the pelbevan_pref row with mode
        // "RewardPoints"; the reload call runs only after the write has been awaited.
        var json = JsonConvert.SerializeObject(SalesPoint);
        await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("RewardPoints", PelbeVanDb.MEs(json)), "Done!");
        await PelbeVanHelper1.LoadRewardsPointInfo();
    }

    private async Task SearchFn(object obj)
    {
        // The LEFT OUTER JOIN keeps points whose cusid has no match in Msql.AllAccounts(true);
        // MySQL CONCAT returns NULL when Name is NULL, and the reader turns that into an empty
        // CustomerName. BETWEEN includes both end dates, written as yyyy-MM-dd literals.
        var sql =
            $@"SELECT c.`date` AS 'Date',CONCAT(c.`cusid`,'\n',x.`Name`) AS 'CustomerName',`narration` " +
            $" AS 'Invoice', `amount` AS 'Reward' FROM customerpoint c LEFT OUTER JOIN ({Msql.AllAccounts(true)})x ON " +
            $" x.`id` = c.`cusid`  WHERE (c.`date` BETWEEN '{DatePointsFrom:yyyy-MM-dd}' AND " +
            $" '{DatePointsTo:yyyy-MM-dd}');";

        // Cleared before streaming so each search shows only its own rows.
        ReportList.Clear();
        var RwoCount = false;

        await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, r => new SalesPointReportRow
                       {
                           Date = r.IsDBNull("Date") ? null : r.GetDateTime("Date"),
                           CustomerName = r.IsDBNull("CustomerName") ? "" : r.GetString("CustomerName"),
                           Invoice = r.IsDBNull("Invoice") ? "" : r.GetString("Invoice"),
                           Reward = r.IsDBNull("Reward") ? 0.0 : r.GetDouble("Reward")
                       }))
        {
            RwoCount = true;
            // Date becomes dd-MM-yyyy text, or empty when null, and Reward is converted with
            // double.ToString, so its format follows the current culture.
            AddReportList(new SalesPointReport
            {
                Date = row.Date?.ToString("dd-MM-yyyy") ?? "",
                CustomerName = row.CustomerName ?? "",
                Invoice = row.Invoice ?? "",
                Reward = row.Reward.ToString()!
            });
        }
    }
}
