/*
 * Places a click-to-call request through the SmartFlo REST API configured in settings.
 * ClickToCallAsync first checks the enable flag, the destination, the key and the URL. It then
 * uses SetAgentMobileNumber to look up the logged-in agent's mobile number from staff_register
 * once per session. Finally it sends both numbers, reusing one RestClient for each API URL.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using RestSharp;

namespace ZendeRix.cs;

/// <summary>Click-to-call via TataTele SmartFlo REST API.</summary>
public static class TataTeleSmartfloHelper
{
    /// <summary>
    /// Once filled, it is reused for the rest of the session and never looked up again; it stays
    /// empty after a failed lookup, so the next call tries again.
    /// </summary>
    public static string _agentMobileNumber = "";

    /// <summary>
    /// Keyed by the configured apiUrl, so changing the URL in settings adds a new client next to
    /// the old one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RestClient> _restClients = new();

    public static async Task<bool> ClickToCallAsync(string phoneNumber)
    {
        if (!ZendeRix.Models.SettingsModel._PelbevanSet.tataSmartFlo.enable) return false;
        if (string.IsNullOrEmpty(phoneNumber)) return false;
        if (string.IsNullOrEmpty(ZendeRix.Models.SettingsModel._PelbevanSet.tataSmartFlo.key)) return false;
        if (string.IsNullOrEmpty(ZendeRix.Models.SettingsModel._PelbevanSet.tataSmartFlo.apiUrl)) return false;

        await SetAgentMobileNumber();
        if (string.IsNullOrEmpty(_agentMobileNumber)) return false;

        var client = _restClients.GetOrAdd(
            ZendeRix.Models.SettingsModel._PelbevanSet.tataSmartFlo.apiUrl, url => new RestClient(url));

        var request = new RestRequest("click_to_call", Method.Get);
        request.AddHeader("accept", "application/json");
        request.AddHeader("content-type", "application/json");
        // The settings key is sent as the whole Authorization header value, with no scheme prefix.
        request.AddHeader("Authorization", ZendeRix.Models.SettingsModel._PelbevanSet.tataSmartFlo.key);

        var bodyData = new
        {
            agent_number = _agentMobileNumber,
            destination_number = phoneNumber
        };
        request.AddBody(bodyData);

        var response = await client.ExecutePostAsync(request);
        // False for a non-success response; exceptions are not caught here.
        return response.IsSuccessful;
    }

    private static async Task SetAgentMobileNumber()
    {
        if (!string.IsNullOrEmpty(_agentMobileNumber)) return;
        // The user id is escaped with MEs and quoted, so it is matched as a string.
        var mobileNumber = await PelbeVanDb.MySQLStringAsync(
            "SELECT `mob_staff` FROM staff_register WHERE `idstaff_register`='" +
            PelbeVanDb.MEs(ZendeRix.Models.Sealed.PelbevanPref._runtime.LoginData.userId ?? "") + "';");
        // Shows a message to the user and leaves the cache empty, which makes ClickToCallAsync
        // return false.
        if (string.IsNullOrEmpty(mobileNumber))
        {
            MessageBox2.GetService().ShowN("Agent mobile number not found in database. Please contact administrator.", "", 2);
            return;
        }
        _agentMobileNumber = mobileNumber;
    }
}
