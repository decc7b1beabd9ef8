/*
 * Gathers startup and background routines that work on the shared runtime state in
 * PelbevanPref._runtime and the settings in SettingsModel._PelbevanSet. One IPelbeVanMainHelper is
 * stored through SetService and fetched through GetService, which throws until one is stored;
 * adminpower and checkvr both depend on it. Two polling loops, one checking tab orders and one
 * printing newly added customers, each pass an interlocked flag so that only one copy runs, then
 * repeat with a delay in seconds read from settings. Other methods load a power's permitted menu
 * IDs, count menu usage, apply schema upgrades and record version numbers.
 */
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using Newtonsoft.Json;

namespace ZendeRix.cs;

public class PelbeVanMainHelper2
{
    public static IPelbeVanMainHelper? _currentService;

    // Single-shot toggles so that each background loop is started only once,
    // even when the start method is called more than once.
    private static int _orderAutoPrintMobStarted; // 0 = not started, 1 = running
    private static int _newCustPrintStarted;      // 0 = not started, 1 = running

    /// <summary>
    /// Load permitted menu IDs for a power level. Returns an empty list if admin (sees everything).
    /// </summary>
    public static async Task<List<int>> LoadAvailableStaffMenus()
    {
        // An empty list stands for full access here, but the same empty result also comes back
        // below when a non-admin power has no valid JSON stored, so the result alone does not
        // separate the two cases.
        if (MenuList.IsAdminPower(PelbevanPref._runtime.LoginData?.userpower)) return new List<int>();  // Admin = everything

        // The `deatails` column is read as a JSON array of menu IDs, for example "[3,7,12]" gives
        // the list 3, 7, 12.
        var affectedMenuJson = await PelbeVanDb.MySQLStringAsync("SELECT deatails FROM powers WHERE `power`='" + PelbeVanDb.MEs(PelbevanPref._runtime.LoginData.userpower) + "';");

        // Checking validity first keeps an empty or malformed column from reaching JsonConvert,
        // and a null deserialization result is also turned into an empty list.
        if (ZendeRixHelper.IsValidJson(affectedMenuJson))
            return JsonConvert.DeserializeObject<List<int>>(affectedMenuJson) ?? new List<int>();

        return new List<int>();
    }
    public static void SetService(IPelbeVanMainHelper service)
    {
        _currentService = service;
    }
    public static IPelbeVanMainHelper GetService()
    {
        if (_currentService == null)
        {
            throw new InvalidOperationException("Service not set. Please set the service using SetService method.");
        }
        return _currentService;
    }

    /// <summary>
    /// Matching is by id only: a repeat visit bumps the existing entry's `ai` counter, and a first
    /// visit adds the passed object itself with `ai` set to 1. Nothing is recorded until memulistAi
    /// exists.
    /// </summary>
    public static void memulistAiAdd(MenuDatas va)
    {
        if (PelbevanPref._runtime.memulistAi == null) return;
        var existing = PelbevanPref._runtime.memulistAi.MostUsed.FirstOrDefault(x => x.id == va.id);
        if (existing != null) existing.ai++;
        else
        {
            va.ai = 1;
            PelbevanPref._runtime.memulistAi.MostUsed.Add(va);
        }
    }
    public static async void OrderAutoPrintMob()
    {
        if (!SettingsModel._PelbevanSet.MobileOrder) return;

        // Once-guard: only the first caller starts the loop. See _orderAutoPrintMobStarted above.
        if (Interlocked.Exchange(ref _orderAutoPrintMobStarted, 1) == 1) return;
        PelbevanPref._runtime.AddProgressData("Pelbevan Tab", "order initiated");

        while (true)
        {
            await PelbeVanMobHelper.TabOrderCheck();
            // TabOrderSec is in seconds, e.g. 5 gives a 5000 ms pause between checks.
            await Task.Delay(SettingsModel._PelbevanSet.TabOrderSec * 1000);
        }

    }
    public static async void printNewCustomerPrint()
    {
        if (!SettingsModel._PelbevanSet.EnableNewCustPrint) return;

        // already running? don't spawn another loop
        if (Interlocked.Exchange(ref _newCustPrintStarted, 1) == 1) return;

        PelbevanPref._runtime.AddProgressData("New Customer", "Printing...");
        var x = await PelbeVanPrintHelper.GetPrintData("newCust.json");
        // With no template or no printer name the flag is reset to 0, so a later call can start
        // the loop once settings are filled in.
        if (x == "" || SettingsModel._PelbevanSet.NewCustPrinter == "")
        {
            Interlocked.Exchange(ref _newCustPrintStarted, 0);
            return;
        }
        while (true)
        {
            // Picks the smallest customer slno above the one saved under mode
            // 'lastPrintedCustomer' (0 if none is saved), skipping rows without name or mobile
            // number, and yields '0' when none qualifies. Example: last printed 41, qualifying 42
            // and 45, so 42 prints now and 45 on a later pass.
            var dt = await PelbeVanDb.MySQLStringAsync($"SELECT coalesce(MIN(`slno`),'0') FROM `customer` WHERE `slno` > COALESCE((SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='lastPrintedCustomer' LIMIT 1),0) AND `Name` != '' AND `MobNo` != '' ;");
            if (dt != "0")
            {
                var cust = await PelbeVanDb.MySQLSelectAdaAsync($"SELECT * FROM `customer` WHERE `slno` ='{PelbeVanDb.MEs(dt)}'; ");
                if (cust != null && cust.Rows.Count > 0)
                {
                    if (await ZendeRix.cs.PrintBulid2.GetService().PrintDocAllAsync_OLDMETHOD(x, SettingsModel._PelbevanSet.NewCustPrinter, cust))
                    {
                        // The saved position moves only after a successful print, so a failed
                        // print retries the same customer on the next pass.
                        await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("lastPrintedCustomer", PelbeVanDb.MEs(dt)));
                    }
                }
            }

            // At most one customer is printed per interval.
            await Task.Delay(SettingsModel._PelbevanSet.NewCustInterval * 1000);
        }
    }


    /// <summary>
    /// Reads the staff linked to the current login and warns when there is none.
    /// </summary>
    /// <returns></returns>
    public static async Task adminpower()
    {
        SettingsModel._PelbevanSet.staff_id = await PelbeVanDb.MySQLStringAsync("select `staff_id` from `login` where `id`='" + PelbeVanDb.MEs(PelbevanPref._runtime.LoginData.userId) + "';");
        // Both an empty result and "---" are treated as a login with no linked staff.
        if (SettingsModel._PelbevanSet.staff_id == "" || SettingsModel._PelbevanSet.staff_id == "---")
        {
            // Only users whose menu holds the login-management page are offered the in-app change,
            // which goes through the stored service; everyone else just gets a message.
            if (PelbevanPref._runtime.Menu?.Data.Any(x => x.Uri == MenuUri.LoginManagement) == true)
            {
                var x = await MessageBox2.GetService().ShowMD("Your login id is not linked with the staff.\nDo you want change it now?", "Login Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (x == MessageBoxResult.Yes)
                {
                    var service = PelbeVanMainHelper2.GetService();
                    service.ChangeStaffLogin();
                }
            }
            else
            {
                MessageBox2.GetService().Show("Your login id is not linked with the staff.\nPlease update it from 'HRM' or contact administrator.", "Login Warning");
            }
        }
    }


    public static Func<string>? WarmupReport { get; set; }

    /// <summary>
    /// Apply pending schema upgrades, then read the database version and the app build
    /// number and store both in <c>PelbevanPref._runtime</c>. The transport and branch-sync
    /// tables are ensured in the background.
    /// </summary>
    public static async Task SetVersions()
    {
        var up = await PelbeVanUpdates.RunForDatabaseAsync("", 120, false);
        // When an upgrade ran, its target version is used directly and the `update` table is not
        // queried.
        PelbevanPref._runtime.dbVersion = up.Ran ? up.To : await PelbeVanDb.MySQLStringAsync("select `version` from `update`");
        StartupProfiler.Mark("  SetVersions: UpdatePelbevan (first DB hit)");
        PelbevanPref._runtime.AppBuildFromDb = await PelbeVanUpdates.FindAppBuildNo();
        StartupProfiler.Mark("  SetVersions: FindAppBuildNo");
        // Not awaited, so SetVersions finishes before these tables exist; a failure in the
        // transport step is swallowed so the branch schema step still runs.
        _ = Task.Run(async () =>
        {
            try { await PelbeVanTransport.EnsureTablesAsync(); } catch { }
            await PelbeVanBranchSchema.EnsureAsync("", TimeSpan.FromDays(1));
        });
        PelbevanPref._runtime.AddProgressData("", "Database Updated!");
    }
    public static async Task checkvr()
    {
        // Order matters: the version is read through the service before it is written, then the
        // menu is reloaded.
        await PelbeVanMainHelper2.GetService().VersionReadAsync();
        await PelbeVanVersionHelper.Versionwright();
        PelbevanPref._runtime.Menu?.ReloadData();
    }
}
