using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm;

/// <summary>
/// Adds a lead result (pelbevan_pref mode 'LeadResult', the <see cref="LeadResult"/> as JSON),
/// the dialog form of the lead result window.
/// </summary>
public partial class LeadResultAddVM : ObservableObject
{
    public LeadResult result { get; } = new();

    /// <summary>Closes the hosting window (set by the view).</summary>
    [JsonIgnore] public Action? CloseWindow { get; set; }

    [JsonIgnore] public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => await SaveAsync());

    private async Task SaveAsync()
    {
        // Empty input is ignored, as in the lead result window.
        if (string.IsNullOrWhiteSpace(result.LResult)) return;
        result.LResult = result.LResult.Trim();
        string json = JsonConvert.SerializeObject(result);
        if (await PelbeVanDb.MySQLWorkAsync("INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES ('LeadResult', @json);",
                new Dictionary<string, object?> { ["@json"] = json }, "LeadResult Added Successfully"))
        {
            result.Dispose();
            CloseWindow?.Invoke();
        }
    }
}
