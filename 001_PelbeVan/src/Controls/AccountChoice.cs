using ZendeRix.Constants;
using ZendeRix.Models;
using System.Linq;
using System.Windows.Media;

namespace PelbeVan.Controls
{
    /// <summary>
    /// Wraps an <see cref="AllAccounts"/> row for the app's account pickers with a friendly category (for
    /// example Cash / bank, Ledger, Supplier, Customer) and a matching colour.
    /// </summary>
    public sealed class AccountChoice
    {
        public AccountChoice(AllAccounts a)
        {
            Account = a;
            Id = a.id ?? "";
            Name = a.Name ?? "";
            Kind = a.AccType;

            // Cash / bank is a ledger account in group 3, other than the cash account (id 0).
            var cashBank = a.AccType == AccountTypes.Account && a.GroupID == "3" && Id != "0";

            // Id "0" is tested before the group check, so the cash account reads "Cash". Unknown
            // types get an empty label, which Detail then omits.
            KindLabel = a.AccType switch
            {
                AccountTypes.Customer => "Customer",
                AccountTypes.Supplier => "Supplier",
                AccountTypes.Staff => "Staff",
                AccountTypes.Account => Id == "0" ? "Cash" : cashBank ? "Cash / bank" : "Ledger",
                AccountTypes.VirtualAccount => "Tax",   // the virtual accounts are the tax ledgers (Input/Output VAT, GST)
                AccountTypes.Branches => "Location",
                _ => "",
            };

            // Cash and cash / bank share one colour. Other ledgers, tax, location and unknown
            // types all fall to the last one.
            Accent = new SolidColorBrush(a.AccType switch
            {
                AccountTypes.Customer => Color.FromRgb(47, 111, 222),
                AccountTypes.Supplier => Color.FromRgb(242, 113, 28),
                AccountTypes.Staff => Color.FromRgb(46, 158, 106),
                AccountTypes.Account when cashBank || Id == "0" => Color.FromRgb(27, 127, 121),
                _ => Color.FromRgb(106, 76, 147),
            });
            // Freezing makes the brush read-only, so WPF can share it across threads and skip
            // change tracking.
            Accent.Freeze();

            string group = "";
            // Any exception reading SubGroup leaves the group empty, so building the choice does
            // not fail.
            try { group = a.AccType == AccountTypes.Account ? (a.SubGroup ?? "") : ""; } catch { }
            // Blank parts are dropped, so there is never a dangling separator; a ledger with no
            // mobile and no subgroup shows just "Ledger".
            Detail = string.Join("  ·  ", new[] { KindLabel, string.IsNullOrWhiteSpace(a.MobNo) ? group : a.MobNo }
                                       .Where(s => !string.IsNullOrWhiteSpace(s)));

            // Trimming first skips leading spaces, and the blank check guarantees at least one
            // character for the slice.
            Initial = string.IsNullOrWhiteSpace(Name) ? "?" : Name.Trim()[..1].ToUpperInvariant();
            // Location account ids are also searchable without their underscores.
            var locId = a.IsLocation ? Id.Replace("_", "") : "";
            SearchText = $"{Name} {Id} {locId} {a.MobNo} {group} {KindLabel} {a.TaxNo}";
        }

        public AllAccounts Account { get; }
        public string Id { get; }
        public string Name { get; }
        public AccountTypes Kind { get; }

        /// <summary>A friendly short label for the account category, for example Cash / bank, Ledger or Customer.</summary>
        public string KindLabel { get; }

        /// <summary>The category label joined with the next most useful detail (mobile, or the account group).</summary>
        public string Detail { get; }

        /// <summary>The first letter of the name, used as the monogram.</summary>
        public string Initial { get; }

        /// <summary>A colour for the category, derived from the account type.</summary>
        public Brush Accent { get; }

        /// <summary>Every searchable field, so the filter matches the id, location, mobile, group, category or tax number as well as the name.</summary>
        public string SearchText { get; }

        public override string ToString() => Name;
    }
}
