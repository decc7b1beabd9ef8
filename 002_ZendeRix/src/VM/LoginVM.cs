using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM
{
    /// <summary>The login window's view-model; the licence check writes its progress into it.</summary>
    public static class LoginStatic
    {
        public static LoginVM _vmLogin = new LoginVM();
    }

    /// <summary>What a user name and password matched in the `login` table.</summary>
    public sealed class LoginCheck
    {
        public bool Success { get; init; }
        public string UserId { get; init; } = "";
        public string UserPower { get; init; } = "";
        public string StaffName { get; init; } = "";
        public string StaffId { get; init; } = "";
        public string Reason { get; init; } = "";
    }

    /// <summary>
    /// Login: the credentials against the `login` table (v2 rows hold the password encrypted), a
    /// central master's own login, the schema update, the licence check and the outlet choice.
    /// </summary>
    public partial class LoginVM : ObservableObject
    {
        [ObservableProperty]
        public partial string StatusTxt { get; set; } = "";

        [ObservableProperty]
        public partial string UserName { get; set; } = "";

        [ObservableProperty]
        public partial string Password { get; set; } = "";

        [ObservableProperty]
        public partial bool IsBusy { get; set; }

        /// <summary>Login attempts of this run; the licence check rewrites the licence file only for the first ten.</summary>
        [ObservableProperty]
        public partial int Attempts { get; set; }

        /// <summary>Outlets the user may choose after the credentials passed (more than one: the window asks).</summary>
        public List<PelbeVanBranch> Outlets { get; private set; } = new();

        /// <summary>
        /// Checks a user name and password against the `login` table of the database <paramref name="cs"/>
        /// (empty: the configured one). With the `log_v` column only v2 rows count and their password is
        /// decrypted before the compare; without it the stored password is compared as it stands.
        /// </summary>
        public static async Task<LoginCheck> CheckCredentialsAsync(string username, string password, string cs = "")
        {
            if (string.IsNullOrWhiteSpace(username))
                return new LoginCheck { Reason = "Enter the user name" };
            if (string.IsNullOrEmpty(password))
                return new LoginCheck { Reason = "Enter the password" };

            var p = new Dictionary<string, object?> { ["@u"] = username.Trim() };
            string hasVersion = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                "AND TABLE_NAME = 'login' AND COLUMN_NAME = 'log_v';", null, cs);
            bool v2 = hasVersion != "0" && !string.IsNullOrEmpty(hasVersion);

            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `pwd`, `Au`, `staff_name`, `staff_id` FROM `login` WHERE `username` = @u"
                + (v2 ? " AND `log_v` = 'v2'" : "") + " ORDER BY `id`;",
                r => new
                {
                    Id = Convert.ToString(r.GetValue(0)) ?? "",
                    Pwd = r.IsDBNull(1) ? "" : r.GetString(1),
                    Au = r.IsDBNull(2) ? "" : r.GetString(2),
                    Name = r.IsDBNull(3) ? "" : r.GetString(3),
                    Staff = r.IsDBNull(4) ? "" : r.GetString(4),
                }, cs, p);
            if (rows.Count == 0)
                return new LoginCheck { Reason = "User not found" };

            foreach (var row in rows)
            {
                string stored = row.Pwd;
                if (v2)
                {
                    try { stored = ZendeRixHelper.Decrypt(stored, ""); }
                    catch { continue; }
                }
                if (!string.IsNullOrEmpty(stored) && stored == password)
                    return new LoginCheck
                    {
                        Success = true,
                        UserId = row.Id,
                        UserPower = row.Au,
                        StaffName = row.Name,
                        StaffId = row.Staff,
                    };
            }
            return new LoginCheck { Reason = "Wrong password" };
        }

        /// <summary>
        /// The licence decision: null lets the login go on, otherwise the reason it is refused. A blocked
        /// install (PelbeVanVersionHelper.checkactive) and a licence whose expiry date, or whose end as
        /// LicenceExpiry.EndLocal reads it (exp_at first), has come are refused.
        /// </summary>
        public static string? LicenceRefusal(PelbeVanVersionFileData? data, bool blocked)
        {
            if (blocked)
                return "Access to PelbeVan is blocked";
            if (data == null || data.id == 0)
                return "Key file not found";
            if (!string.IsNullOrWhiteSpace(data.exp_date)
                && PelbeVanHelper1.StringToDate(data.exp_date, false) < DateTime.Now)
                return "Service expired on : " + data.exp_date;
            var end = LicenceExpiry.EndLocal(data);
            if (end != null && end <= DateTime.Now)
                return "Service expired on : " + end.Value.ToString("dd MMMM yyyy - hh:mm tt");
            return null;
        }

        /// <summary>
        /// The whole login: schema update, credentials (a central master's own login first), licence
        /// check and the outlet list. True when the user may go on to the outlet choice.
        /// </summary>
        public async Task<bool> LoginAsync()
        {
            if (IsBusy) return false;
            IsBusy = true;
            try
            {
                Attempts++;
                if (string.IsNullOrWhiteSpace(UserName))
                {
                    StatusTxt = "Enter the user name";
                    return false;
                }

                StatusTxt = "Updating database...";
                await PelbeVanMainHelper2.SetVersions();

                StatusTxt = "Checking login...";
                LoginCheck check;
                var central = await PelbeVanCentralLoginHelper.TryLoginAsync(UserName, Password);
                if (central.CentralTableExists && central.Success)
                    check = new LoginCheck { Success = true, UserId = central.SincamobId.ToString(), UserPower = central.IsAdmin ? "Admin" : "", StaffName = central.Name };
                else
                    check = await CheckCredentialsAsync(UserName, Password);
                if (!check.Success)
                {
                    StatusTxt = check.Reason;
                    return false;
                }

                PelbevanPref._runtime.blockPelbevan = false;
                await PelbeVanVersionHelper.CheckVersionDLL();
                string? refusal = LicenceRefusal(PelbevanPref._runtime._pelbevanVersionFileData, PelbevanPref._runtime.blockPelbevan);
                if (refusal != null)
                {
                    StatusTxt = refusal;
                    return false;
                }

                var login = PelbeVanNonRefHelper._loginData;
                login.userId = check.UserId;
                login.userpower = check.UserPower;
                login.staff_name = check.StaffName;
                PelbevanPref._runtime.LoginData.userId = check.UserId;
                PelbevanPref._runtime.LoginData.userpower = check.UserPower;
                PelbevanPref._runtime.LoginData.staff_name = check.StaffName;

                Outlets = await OutletsForLoginAsync(check.UserId);
                login.canSwitchBranch = Outlets.Count > 1;
                if (Outlets.Count == 1)
                    await ChooseBranchAsync(check.UserId, Outlets[0]);
                Password = "";
                StatusTxt = "Ready!";
                return true;
            }
            catch (Exception ex)
            {
                StatusTxt = ex.Message;
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>The active outlets the login may operate in (every active outlet when it has no assignment).</summary>
        public static async Task<List<PelbeVanBranch>> OutletsForLoginAsync(string userId)
        {
            if (!await PelbeVanBranches.HasTablesAsync())
                return new List<PelbeVanBranch>();
            int.TryParse(userId, out int loginId);
            return await PelbeVanBranches.AllowedForLoginAsync(loginId);
        }

        /// <summary>Moves the login onto the outlet when the login may use it; false otherwise.</summary>
        public static async Task<bool> ChooseBranchAsync(string userId, PelbeVanBranch outlet)
        {
            if (outlet == null)
                return false;
            int.TryParse(userId, out int loginId);
            if (!await PelbeVanBranches.CanUseAsync(loginId, outlet.Id))
                return false;
            var login = PelbeVanNonRefHelper._loginData;
            login.branchId = outlet.Id;
            login.branchName = outlet.Name;
            await PelbevanPref.LoadSavedAsync();
            return true;
        }
    }
}
