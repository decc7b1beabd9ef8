using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Transport;

/// <summary>
/// Plumbing shared by every Transport page: message sinks, picker→typed-model
/// bridges for the master lookups, and the quick-create launchers.
/// </summary>
internal static class TransportCommon
{
    public const string Title = "Transport";

    private static (string key, string name)? _userCache;

    /// <summary>
    /// Add `value` to `list` if not already in it (case-insensitive); return a matching
    /// entry's casing if one exists, else `value` itself, else "" when blank.
    /// </summary>
    public static string KeepIn(ObservableCollection<string> list, string value)
    {
        value = (value ?? "").Trim();
        if (value.Length == 0) return "";
        // A case-insensitive match returns the stored casing, so " kg " against a list holding
        // "Kg" yields "Kg" and adds nothing.
        var canon = list.FirstOrDefault(x => x.Equals(value, StringComparison.OrdinalIgnoreCase));
        if (canon != null) return canon;
        list.Add(value);
        return value;
    }

    /// <summary>Merge names into a sorted shared catalog (additive, no duplicates).</summary>
    public static void MergeUnits(ObservableCollection<string> list, IEnumerable<string> names)
    {
        foreach (var n in names)
        {
            // The duplicate check also sees names inserted earlier in this loop, so repeats within
            // names are added once.
            if (string.IsNullOrWhiteSpace(n) || list.Any(x => x.Equals(n, StringComparison.OrdinalIgnoreCase))) continue;
            int i = 0;
            while (i < list.Count && string.Compare(list[i], n, StringComparison.OrdinalIgnoreCase) < 0) i++;
            list.Insert(i, n);
        }
    }

    /// <summary>Opens the unit creation and merges the refreshed unit names into the list.</summary>
    public static async Task AddUnitAsync(ObservableCollection<string> list, TransportSettings s)
    {
        PelbeVanMainHelper2.GetService().AddQuantityIn();
        MergeUnits(list, await PelbeVanTransport.UnitNamesAsync(s));
    }

    /// <summary>
    /// "Paid from" choices: cash (group 3) and supplier accounts, active only, cash first
    /// then A–Z. Loads the accounts list if it wasn't loaded.
    /// </summary>
    public static async Task<List<TransportPick>> PaidFromAsync()
    {
        var all = AccountsModel._allAccList._usersList;
        // A list with no group 3 account counts as not loaded and is fetched again.
        if (all == null || !all.Any(a => a.GroupID == "3"))
            await AccountsModel._allAccList.LoadAllAccounts();
        return (AccountsModel._allAccList._usersList ?? new List<AllAccounts>())
            .Where(a => a.Status != "Disabled" && (a.GroupID == "3" || a.AccType == Constants.AccountTypes.Supplier))
            .OrderBy(a => a.GroupID == "3" ? 0 : 1).ThenBy(a => a.Name)
            .Select(a => new TransportPick(a.id, a.Name, a.GroupID == "3" ? "Cash / bank" : "Supplier"))
            .ToList();
    }

    public static CustomerModel? ToCustomer(string id, string name)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // When the catalog is missing or lacks the id, a stub carrying only id and name keeps the
        // selection alive.
        return CrmStatic._customerList?.AllCustomers?.FirstOrDefault(c => c.id == id)
               ?? new CustomerModel { id = id, Name = name ?? "" };
    }

    public static ItemsMain? ToItem(string uid, string name)
    {
        if (string.IsNullOrEmpty(uid)) return null;
        // Same stub fallback, but the name defaults to the UID so the entry never shows blank.
        return ItemsModel._itemList?.ItemList?.FirstOrDefault(x => x.UID == uid)
               ?? new ItemsMain { UID = uid, Name = name ?? uid };
    }

    /// <summary>
    /// The third field carries the item's Quantityin.
    /// </summary>
    public static TransportPick? ToPick(ItemsMain? i) => i == null || string.IsNullOrEmpty(i.UID)
        ? null : new TransportPick(i.UID, i.Name ?? "", i.Quantityin ?? "");

    public static ZendeRix.Models.SupplierModel.Supplier_model? ToSupplier(string id, string name)
    {
        if (string.IsNullOrEmpty(id)) return null;
        return Models.SupplierModel._SupplierList?.Supplier?.FirstOrDefault(s => s.SupplierId == id)
               ?? new Models.SupplierModel.Supplier_model { SupplierId = id, Supplier = name ?? "" };
    }

    public static TransportPick? ToPick(CustomerModel? c) => c == null || string.IsNullOrEmpty(c.id)
        ? null : new TransportPick(c.id, c.Name ?? "", "");

    public static TransportPower Power => PelbevanPref._accessLimit?.transport ?? new TransportPower();

    public static async Task<string> UserAsync()
    {
        // Session first — one in-memory read, no round-trip.
        var login = PelbevanPref._runtime?.LoginData;
        if (!string.IsNullOrWhiteSpace(login?.staff_name)) return login.staff_name;

        // Fallback is cached per provider and user, so it only answers for the session that fetched it.
        var id = login?.userId ?? "";
        // With no user id there is no row to query.
        if (id.Length == 0) return "Admin";
        // The provider is part of the key, so a cached name is never reused after switching
        // database or user.
        var key = PelbeVanDb.strProvider + "|" + id;
        if (_userCache is { } c && c.key == key) return c.name;
        var n = await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(NULLIF(`staff_name`,''), NULLIF(`Name`,''), `username`, '') " +
            "FROM `login` WHERE `id` = @id LIMIT 1;",
            new Dictionary<string, object?> { { "@id", id } }, "");
        // A blank lookup falls back to the id itself, and that result is cached too.
        n = string.IsNullOrWhiteSpace(n) ? id : n.Trim();
        _userCache = (key, n);
        return n;
    }

    public static string UserId => PelbevanPref._runtime?.LoginData?.userId ?? "";

    /// <summary>Counter key for trip numbers, scoped to the branch.</summary>
    public static string TripBranch => PelbeVanBranchScope.CounterPref("transporttrip");

    /// <summary>
    /// Same rule as TripBranch but its own counter key ("transportsettle") so issuing a
    /// settlement number never shares the trip sequence.
    /// </summary>
    public static string SettlementBranch => PelbeVanBranchScope.CounterPref("transportsettle");

    /// <summary>
    /// Blank messages are dropped, so callers can pass an empty validation result straight through.
    /// </summary>
    public static void Error(string msg) { if (!string.IsNullOrWhiteSpace(msg)) MessageBox2.GetService().ShowE(msg, Title); }
    public static void Info(string msg) => MessageBox2.GetService().ShowN(msg, Title);
    public static void Saved(string msg) => MessageBox2.GetService().ShowS(msg, Title);

    public static async Task<bool> ConfirmAsync(string msg) =>
        await MessageBox2.GetService().ShowMD(msg, Title, Constants.MessageBoxButton.YesNo)
        == Constants.MessageBoxResult.Yes;

    /// <summary>
    /// Exceptions from run become an error box instead of propagating, so the caller never sees
    /// them.
    /// </summary>
    public static async Task Guard(Func<Task> run)
    {
        try { await run(); }
        catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, Title); }
    }

    // ── quick create ─────────────────────────────────────────────────────
    // Each helper below records which rows exist now, opens the create page,
    // detects the new row by diffing a fresh read, then returns it for the page's combobox.

    public static async Task<TransportDriver?> CreateDriverAsync(bool agent)
    {
        // Ids are captured before the create page opens. This relies on the open call returning
        // only after the page is done. Any id unseen before and of the requested kind counts as
        // the new driver, and the first such row wins.
        var before = (await PelbeVanTransport.DriversAsync()).Select(d => d.Id).ToHashSet();
        if (agent) PelbeVanMainHelper2.GetService().addCusAgent(new ZendeRix.Models.AgentModel.ReferenceModel(), null);
        else PelbeVanHelper2.GetService().OpenStaffAdd();
        return (await PelbeVanTransport.DriversAsync()).FirstOrDefault(d => !before.Contains(d.Id) && d.IsAgent == agent);
    }

    // Reads the database time before opening the create page, then picks the newest
    // active item created since that mark.
    public static async Task<TransportPick?> CreateItemAsync(string mode = "")
    {
        string? mark = null;
        // The mark comes from the database clock, not this machine's, so it is compared on the
        // same clock as the stored created_at values. A failed read leaves it null.
        try { mark = await PelbeVanDb.MySQLStringAsync("SELECT DATE_FORMAT(NOW(), '%Y-%m-%d %H:%i:%s');", ""); } catch { }
        PelbeVanMainHelper2.GetService().NewItemShown(mode);
        // Without a mark there is nothing to compare against, so the page still opens but no item
        // is returned.
        if (string.IsNullOrEmpty(mark)) return null;
        try
        {
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `UID`, `Name`, `Quantityin` FROM `items` " +
                "WHERE `created_at` >= @m AND COALESCE(`v`,'') <> 'dis' " +
                "ORDER BY `created_at` DESC LIMIT 1;",
                r => new TransportPick(PelbeVanDb.SafeStr(r, "UID"), PelbeVanDb.SafeStr(r, "Name"), PelbeVanDb.SafeStr(r, "Quantityin")),
                "", new Dictionary<string, object?> { ["@m"] = mark });
            return rows?.FirstOrDefault();
        }
        catch { return null; }
    }

    public static async Task<TransportPick?> CreateServiceAsync()
    {
        var before = (await PelbeVanTransport.ServicesAsync()).Select(s => s.Id).ToHashSet();
        PelbeVanMainHelper2.GetService().NewItemShown("service");
        return (await PelbeVanTransport.ServicesAsync()).FirstOrDefault(s => !before.Contains(s.Id));
    }

    /// <summary>
    /// The branch's own tax label from the government rules: "" when "TAX FREE",
    /// "tax" when unset, else the tax type upper-cased.
    /// </summary>
    public static string TaxName
    {
        get
        {
            var t = (PelbevanPref._govRules?.TaxType ?? "").Trim();
            // For example, "vat" gives "VAT", " tax free " gives "", and unset gives "tax".
            if (t.Equals("TAX FREE", StringComparison.OrdinalIgnoreCase)) return "";
            return t.Length > 0 ? t.ToUpperInvariant() : "tax";
        }
    }

    public static bool HasTax => TaxName.Length > 0;

    /// <summary>
    /// Invariant culture keeps separators fixed. 1234.5 gives "1,234.50" here and "1,234.5" from
    /// Num, and Num(2) gives "2".
    /// </summary>
    public static string Money(double v) => v.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);
    public static string Num(double v) => v.ToString("#,##0.###", System.Globalization.CultureInfo.InvariantCulture);
}
