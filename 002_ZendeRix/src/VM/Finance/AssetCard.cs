using System;
using System.Linq;
using static ZendeRix.cs.PelbeVanFixedAssets;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// One fixed asset, prepared for display. A thin read-only view model over
    /// <see cref="Asset"/> — every value and label the register's card shows is computed
    /// here, so the view binds to plain strings and never carries logic in the XAML.
    /// </summary>
    public sealed class AssetCard
    {
        /// <summary>
        /// Properties read through Asset on every access and cache nothing, so each read reflects
        /// the row's current values.
        /// </summary>
        public AssetCard(Asset a) { Asset = a; }

        /// <summary>The underlying asset row these properties read from.</summary>
        public Asset Asset { get; }

        /// <summary>Display name.</summary>
        public string Name => Asset.Name;

        /// <summary>User-entered tag code; empty when the asset has none.</summary>
        public string Code => Asset.Code;

        /// <summary>Whether a tag code was entered.</summary>
        public bool HasCode => !string.IsNullOrWhiteSpace(Asset.Code);

        /// <summary>Category, or a neutral label when unset.</summary>
        public string Category => string.IsNullOrWhiteSpace(Asset.Category) ? "Uncategorised" : Asset.Category;

        /// <summary>First letter of the name, for the avatar placeholder.</summary>
        public string Initial => string.IsNullOrWhiteSpace(Asset.Name)
            ? "?"
            : Asset.Name.Trim()[..1].ToUpperInvariant();

        /// <summary>
        /// Stable accent colour for the card's avatar, chosen from the category so
        /// every asset in a category shares a colour and the categories read apart.
        /// </summary>
        public string Accent => Palette[(int)((uint)StableHash(Category.ToLowerInvariant()) % Palette.Length)];

        /// <summary>The company's asset-ledger account, or a note when there is none.</summary>
        public string Ledger => Asset.AssetAccount == "" ? "No asset ledger" : Asset.AssetAccount;

        /// <summary>Acquisition channel, written the way the Add Asset page words it.</summary>
        public string Acquired => Asset.AcqMode switch
        {
            "paid" => Asset.AcqAccount == "" ? "Paid" : "Paid from " + Asset.AcqAccount,
            "stock" => $"From stock ({Asset.AcqItems.Count} item{(Asset.AcqItems.Count == 1 ? "" : "s")})",
            "opening" => "Opening balance",
            _ => "Already in the books"
        };

        /// <summary>Depreciation method and rate, e.g. "WDV 15% a year".</summary>
        public string MethodText => $"{(Asset.Method == "WDV" ? "WDV" : "SLM")} {Asset.Rate:0.##}% a year";

        /// <summary>When the asset went into use, or empty when that is unset.</summary>
        public string InUseText => Asset.UseDate is DateTime d ? $"In use since {d:dd MMM yyyy}" : "";

        /// <summary>Depreciation position, or a note while none has run yet.</summary>
        public string DepreciatedToText => Asset.DepreciatedTo is DateTime d
            ? $"Depreciated to {d:dd MMM yyyy}"
            : "Not depreciated yet";

        /// <summary>What the asset cost.</summary>
        public double Cost => Asset.Cost;

        /// <summary>What it is carried at in the books now.</summary>
        public double BookValue => Asset.BookValue;

        /// <summary>Depreciation charged to date.</summary>
        public double AccumulatedDep => Asset.AccumulatedDep;

        /// <summary>Share of cost written off, 0–100, for the card's progress bar.</summary>
        public double DepPct => Asset.Cost > 0
            ? Math.Clamp(Asset.AccumulatedDep / Asset.Cost * 100, 0, 100)
            : 0;

        /// <summary>Readable progress figure, e.g. "60% depreciated".</summary>
        public string DepPctText => $"{DepPct:0}% depreciated";

        /// <summary>Whether the asset has been disposed of (status no longer active).</summary>
        public bool IsDisposed => Asset.Status != "active";

        /// <summary>Short status line for the progress caption.</summary>
        public string StatusText => IsDisposed
            ? (Asset.DisposedOn is DateTime d ? $"Disposed {d:dd MMM yyyy}" : "Disposed")
            : "Active";

        /// <summary>
        /// Simple multiply-and-add hash over the string's UTF-16 units. Deliberately not
        /// <c>GetHashCode</c>, which .NET randomises per process — the same category
        /// has to keep the same colour every time the app opens.
        /// </summary>
        private static int StableHash(string s)
        {
            // Overflow is expected on long strings and must wrap rather than throw, even if the
            // project turns on checked arithmetic.
            unchecked
            {
                int h = 23;
                // For "ab": 23*31+97 = 810, then 810*31+98 = 25208, and 25208 % 8 = 0 picks the
                // first palette entry. Changing the seed or multiplier moves every category to a
                // different colour.
                foreach (var c in s) { h = h * 31 + c; }
                // The result can be negative after wrapping. Accent casts it to uint before the
                // modulo, so the index always stays within 0–7.
                return h;
            }
        }

        /// <summary>
        /// The colour a category gets depends on both the length and the order of this array.
        /// Adding, removing or reordering entries reassigns colours across all categories.
        /// </summary>
        private static readonly string[] Palette =
        {
            "#2f6fde", "#2e9e6a", "#e5484d", "#f2711c",
            "#6a4c93", "#1b7f79", "#d99a14", "#c2407a"
        };
    }
}
