/*
 * Saves a new registration heading. The trimmed text must not be empty and must not already be
 * stored under mode 'CustomerReg', compared without case. A card holding only that heading is then
 * written as JSON, and the shared registration list is reloaded. On success the box is cleared and
 * the window closes; a blank or duplicate heading shows an alert and leaves the window open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm;

/// <summary>
/// Adds a heading (a new customer registration card type, pelbevan_pref mode 'CustomerReg') that
/// the registration card designer then offers in its type list.
/// </summary>
public partial class CustRegHeadVM : ObservableObject
{
    [ObservableProperty] public partial string Heading { get; set; } = "";

    /// <summary>Closes the window (set by the view).</summary>
    [JsonIgnore] public Action? CloseFn { get; set; }

    [JsonIgnore] public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => await SaveAsync());

    private async Task SaveAsync()
    {
        string head = (Heading ?? "").Trim();
        if (head.Length == 0)
        {
            MessageBox2.GetService().Alert("Heading should not be blank!", "", Constants.MessageType.Notification);
            return;
        }
        string exists = await PelbeVanDb.MySQLStringAsync(
            "SELECT COUNT(*) FROM `pelbevan_pref` WHERE `mode` = 'CustomerReg' AND LOWER(`moredetails`->>'$.CustRegType') = LOWER(@head);",
            new Dictionary<string, object?> { ["@head"] = head });
        // A count that does not parse as a number is treated as no match, so the insert still goes
        // ahead.
        if (int.TryParse(exists, out int n) && n > 0)
        {
            MessageBox2.GetService().Alert("Heading '" + head + "' already exists", "", Constants.MessageType.Notification);
            return;
        }
        var card = new CustRegisterCard { CustRegType = head };
        string json = JsonConvert.SerializeObject(card, ZendeRixHelper.JsonSettings);
        if (await PelbeVanDb.MySQLWorkAsync("INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES ('CustomerReg', @json);",
                new Dictionary<string, object?> { ["@json"] = json }, "Added"))
        {
            await CrmStatic._CustRegisterList.CustRegisterUpdated();
            Heading = "";
            CloseFn?.Invoke();
        }
    }
}
