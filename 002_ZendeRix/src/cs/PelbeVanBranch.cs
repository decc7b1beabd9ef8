namespace ZendeRix.cs;

/// <summary>
/// Maps each right to the lower-case key used in a user's comma-separated permission text.
/// </summary>
public static class OutletRights
{
    private static readonly (OutletRight Bit, string Key)[] Keys =
    [
        (OutletRight.Sell, "sell"),
        (OutletRight.Purchase, "purchase"),
        (OutletRight.Transfer, "transfer"),
        (OutletRight.Stock, "stock"),
        (OutletRight.Finance, "finance"),
    ];

    /// <summary>A user's permission string in → the rights it amounts to here.</summary>
    public static OutletRight Parse(string? text)
    {
        // View is always set, so null, empty or unrecognised text still yields View. Tokens are
        // trimmed and matched case-insensitively. For example, "Sell, stock,foo" gives View, Sell
        // and Stock.
        var bits = OutletRight.View;
        foreach (var t in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            foreach (var (bit, key) in Keys)
                if (t.Equals(key, StringComparison.OrdinalIgnoreCase))
                    bits |= bit;
        return bits;
    }

    /// <summary>
    /// View has no key and is never written. Parse adds it back, so a round trip keeps the same
    /// rights.
    /// </summary>
    public static string ToText(OutletRight r) =>
        string.Join(",", Keys.Where(k => r.HasFlag(k.Bit)).Select(k => k.Key));

    /// <summary>"Sell, Purchase" / "Full" / "View only" — for a chip or a column header.</summary>
    public static string Describe(OutletRight r) =>
        (r & OutletRight.Operate) == OutletRight.Operate ? "Full"
      : (r & OutletRight.Operate) == 0 ? "View only"
      : string.Join(", ", Keys.Where(k => r.HasFlag(k.Bit)).Select(k => char.ToUpperInvariant(k.Key[0]) + k.Key[1..]));
}

/// <summary>One branch / outlet / shop of a PelbeVan install.</summary>
public sealed class PelbeVanBranch
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string TaxNo { get; set; } = "";

    public int MainLocationId { get; set; }

    /// <summary>The branch's own bill-number series; blank inherits the install's.</summary>
    public string CounterPref { get; set; } = "";

    public int OfflineBlock { get; set; } = 50;

    /// <summary>The entity kinds this branch keeps its own, comma-separated; blank for the main outlet.</summary>
    public string OwnEntities
    {
        // The main outlet reports nothing of its own whatever its flags say. Stock is not among
        // the kinds listed here.
        get => IsMain ? "" : string.Join(",", new[]
        {
            ShareItems ? null : "items",
            ShareCustomers ? null : "customers",
            ShareSuppliers ? null : "suppliers",
            ShareStaff ? null : "staff",
        }.Where(x => x != null));
    }

    /// <summary>The plain-English statement of what this branch shares and what it keeps its own.</summary>
    public string SharingText
    {
        get
        {
            // The main outlet's sharing flags are ignored.
            if (IsMain) return "Main outlet — owns the common lists";

            var shared = new List<string>();
            var own = new List<string>();
            (ShareItems ? shared : own).Add("Items");
            (ShareStock ? shared : own).Add("Stock");
            (ShareCustomers ? shared : own).Add("Customers");
            (ShareSuppliers ? shared : own).Add("Suppliers");
            (ShareStaff ? shared : own).Add("Staff");

            // With the default flags this reads "Shares Items, Customers, Suppliers, Staff · Own
            // Stock".
            return (shared.Count > 0 ? "Shares " + string.Join(", ", shared) : "Shares nothing")
                 + (own.Count > 0 ? " · Own " + string.Join(", ", own) : "");
        }
    }

    public string Status { get; set; } = "active";
    public bool IsActive => Status == "active";
    /// <summary>
    /// Id 1 is the main outlet. CanDisable relies on this to keep it from being disabled.
    /// </summary>
    public bool IsMain => Id == 1;
    public bool CanDisable => IsActive && !IsMain;

    public string CashAccountId { get; set; } = "0";
    public string CashAccountFrom { get; set; } = "";

    public bool OfflineBilling { get; set; }

    public bool ShareItems { get; set; } = true;
    public bool ShareCustomers { get; set; } = true;
    public bool ShareSuppliers { get; set; } = true;
    public bool ShareStaff { get; set; } = true;
    /// <summary>
    /// Unlike the other share flags, stock defaults to not shared.
    /// </summary>
    public bool ShareStock { get; set; }

    public DateTime? CreatedAt { get; set; }

    /// <summary>What every picker shows — "Name (Code)", or just the name when there is no code.</summary>
    public string Display => string.IsNullOrWhiteSpace(Code) ? Name : $"{Name} ({Code})";

    public string SeriesText => string.IsNullOrEmpty(CounterPref) ? "Inherit" : CounterPref;

    public override string ToString() => Display;

    /// <summary>Who shares what — the picture behind <see cref="SharingText"/>, as one chip per entity
    /// kind so the branches page can show it instead of the flags.</summary>
    public sealed record SharingChip(string Label, bool IsShared);

    /// <summary>
    /// The main outlet gets no chips, matching its short SharingText.
    /// </summary>
    public IReadOnlyList<SharingChip> Chips => IsMain ? [] :
    [
        new("Items", ShareItems),
        new("Stock", ShareStock),
        new("Customers", ShareCustomers),
        new("Suppliers", ShareSuppliers),
        new("Staff", ShareStaff),
    ];

    /// <summary>An icon's initials for a branch badge: the first letters of the first two words, or,
    /// when the name ends in a number, the first letter followed by up to three of its digits.</summary>
    public string Initials => InitialsOf(Name);

    public static string InitialsOf(string name)
    {
        // "Shop 12345" gives "S123", "North Store" gives "NS", "Mall" gives "MA", and an empty or
        // blank name gives "?". A lone number like "123" takes the single-word path and gives
        // "12".
        var words = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        var last = words[^1];
        if (words.Length >= 2 && last.All(char.IsDigit))
            return $"{words[0][0]}{last[..Math.Min(3, last.Length)]}".ToUpperInvariant();
        return (words.Length >= 2 ? $"{words[0][0]}{words[1][0]}" : words[0][..Math.Min(2, words[0].Length)]).ToUpperInvariant();
    }
}
