using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs;

/// <summary>
/// The data layer of the CRM deals (`deals`: id, moredetails JSON): list, read, write, delete
/// and the pipeline forecast. <see cref="Changed"/> fires after every write so open lists reload.
/// </summary>
public static class DealsHelper
{
    /// <summary>Raised after a deal was inserted, updated or deleted (on the writing thread).</summary>
    public static event Action? Changed;

    private static DealModel Read(string id, string json)
    {
        DealModel? m = null;
        if (ZendeRixHelper.IsValidJson(json))
        {
            try { m = JsonConvert.DeserializeObject<DealModel>(json); } catch (JsonException) { }
        }
        m ??= new DealModel();
        m.idx = id;
        return m;
    }

    /// <summary>Every deal, the latest expected close first (deals without a date last).</summary>
    public static async Task<List<DealModel>> GetAllAsync()
    {
        var list = await PelbeVanDb.MySQLSelectTAsync("SELECT CAST(`id` AS CHAR) AS id, `moredetails` FROM `deals` ORDER BY `id` DESC;",
            r => Read(r["id"]?.ToString() ?? "", r["moredetails"]?.ToString() ?? ""));
        return list.OrderBy(d => d.ExpectedCloseAt == null).ThenBy(d => d.ExpectedCloseAt).ToList();
    }

    /// <summary>The deal of that row id, or null when there is none.</summary>
    public static async Task<DealModel?> GetByIdAsync(string idx)
    {
        if (string.IsNullOrWhiteSpace(idx)) return null;
        var list = await PelbeVanDb.MySQLSelectTAsync("SELECT CAST(`id` AS CHAR) AS id, `moredetails` FROM `deals` WHERE `id` = @id;",
            r => Read(r["id"]?.ToString() ?? "", r["moredetails"]?.ToString() ?? ""), "",
            new Dictionary<string, object?> { ["@id"] = idx.Trim() });
        return list.FirstOrDefault();
    }

    /// <summary>Open count and value (plain and weighted by probability) and the won deals.</summary>
    public static async Task<DealForecast> GetForecastAsync()
    {
        var all = await GetAllAsync();
        var open = all.Where(d => d.IsOpen).ToList();
        var won = all.Where(d => d.IsWon).ToList();
        return new DealForecast
        {
            OpenCount = open.Count,
            OpenValue = open.Sum(d => d.Value),
            WeightedOpenValue = open.Sum(d => d.WeightedValue),
            WonCount = won.Count,
            WonValue = won.Sum(d => d.Value),
        };
    }

    /// <summary>Stores a new deal and sets its idx to the new row id.</summary>
    public static async Task InsertAsync(DealModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        model.CreatedAt = DateTime.Now;
        model.UpdatedAt = model.CreatedAt;
        string json = JsonConvert.SerializeObject(model);
        var id = await PelbeVanDb.MySQLStringAsync("INSERT INTO `deals` (`moredetails`) VALUES (@json); SELECT LAST_INSERT_ID();",
            new Dictionary<string, object?> { ["@json"] = json });
        if (string.IsNullOrWhiteSpace(id) || id.Trim() == "0")
            throw new InvalidOperationException("The deal could not be saved. " + PelbeVanDb.LastError);
        model.idx = id.Trim();
        Changed?.Invoke();
    }

    /// <summary>Writes the deal over its row.</summary>
    public static async Task UpdateAsync(DealModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (string.IsNullOrWhiteSpace(model.idx))
        {
            await InsertAsync(model);
            return;
        }
        model.UpdatedAt = DateTime.Now;
        string json = JsonConvert.SerializeObject(model);
        bool ok = await PelbeVanDb.MySQLWorkAsync("UPDATE `deals` SET `moredetails` = @json WHERE `id` = @id;",
            new Dictionary<string, object?> { ["@json"] = json, ["@id"] = model.idx });
        if (!ok) throw new InvalidOperationException("The deal could not be saved. " + PelbeVanDb.LastError);
        Changed?.Invoke();
    }

    public static async Task DeleteAsync(string idx)
    {
        if (string.IsNullOrWhiteSpace(idx)) return;
        bool ok = await PelbeVanDb.MySQLWorkAsync("DELETE FROM `deals` WHERE `id` = @id;",
            new Dictionary<string, object?> { ["@id"] = idx.Trim() });
        if (!ok) throw new InvalidOperationException("The deal could not be deleted. " + PelbeVanDb.LastError);
        Changed?.Invoke();
    }
}
