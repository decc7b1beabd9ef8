/*
 * Asks the configured Smartflo API to connect the logged-in agent's phone to a destination number.
 * The method returns false without sending anything when the feature is off, the destination
 * number is empty, the key or URL is missing, or no agent mobile number can be found. Otherwise it
 * returns whether the HTTP POST succeeded. The agent's number is read from staff_register once and
 * kept in a static field for later calls.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM;
using RestSharp;

namespace ZendeRix.cs
{
    public static class TataTeleSmartfloHelper
    {
        public static string _agentMobileNumber = "";
        public static async Task<bool> ClickToCallAsync(string phoneNumber)
        {
            if (!SettingsModel._PelbevanSet.tataSmartFlo.enable) return false;
            if (string.IsNullOrEmpty(phoneNumber)) return false;
            if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.tataSmartFlo.key)) return false;
            if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.tataSmartFlo.apiUrl)) return false;

            // This needs LoginData on the runtime, because the lookup reads its userId.
            await SetAgentMobileNumber();
            if (string.IsNullOrEmpty(_agentMobileNumber)) return false;

            var client = new RestClient(SettingsModel._PelbevanSet.tataSmartFlo.apiUrl);
            var request = new RestRequest("click_to_call", Method.Post);
            request.AddHeader("accept", "application/json");
            request.AddHeader("content-type", "application/json");
            // The configured key is sent as the full Authorization header value, with no scheme
            // prefix added.
            request.AddHeader("Authorization", SettingsModel._PelbevanSet.tataSmartFlo.key);
            var body = new
            {
                agent_number = _agentMobileNumber,
                destination_number = phoneNumber,
            };
            request.AddBody(body);
            var response = await client.ExecutePostAsync(request);
            // IsSuccessful is true only when the request completed with a 2xx status code.
            return response.IsSuccessful;
        }

        private static async Task SetAgentMobileNumber()
        {
            // A number found once is reused for the rest of the process and never read again. An
            // empty result leaves the field empty, so the next call queries the database again.
            if (!string.IsNullOrEmpty(_agentMobileNumber)) return;
            var mob_number = await PelbeVanDb.MySQLStringAsync("SELECT `mob_staff` FROM staff_register WHERE `idstaff_register`='" + PelbeVanDb.MEs(PelbevanPref._runtime.LoginData.userId) + "';");
            if (string.IsNullOrEmpty(mob_number))
            {
                MessageBox2.GetService().ShowN("Agent mobile number not found in database. Please contact administrator.");
                return;
            }
            _agentMobileNumber = mob_number;
        }
    }
}
