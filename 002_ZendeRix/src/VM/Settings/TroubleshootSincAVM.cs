using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Settings;

/// <summary>
/// The troubleshooter window: checks the local database against the reference schema
/// (PelbeVanSettingsHelper.TroubleShoot: connections, missing tables, missing or differing
/// columns) and shows its log and the differences it found.
/// </summary>
public partial class TroubleshootSincAVM : ObservableObject
{
    /// <summary>The steps of the last check, as the helper logs them.</summary>
    public ObservableCollection<databaseModel.troubleLogs> Logs => databaseModel._logs;

    /// <summary>The columns of the reference schema the local database lacks or differs in.</summary>
    [ObservableProperty] public partial List<databaseModel.DBStructure> Differences { get; set; } = new();

    [ObservableProperty] public partial bool IsChecking { get; set; }
    [ObservableProperty] public partial string Status { get; set; } = "";

    [JsonIgnore] public IAsyncCommand CheckTableBtn => new RelayCommandAsync(async _ => await CheckAsync());

    private async Task CheckAsync()
    {
        if (IsChecking) return;
        try
        {
            IsChecking = true;
            Status = "Checking the database…";
            databaseModel._logs.Clear();
            databaseModel._diff.Clear();
            string? result = await PelbeVanSettingsHelper.TroubleShoot();
            Differences = databaseModel._diff.ToList();
            Status = result == null ? "The check stopped at a failing step; see the log." : "Check finished; see the log and the differences.";
        }
        finally
        {
            IsChecking = false;
        }
    }
}
