using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using static ZendeRix.cs.PelbeVanFixedAssets;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// Add / edit-asset editor. Everything here - fields, category, status,
    /// acquisition and the stock lines - is an in-memory draft until it is turned
    /// into an Asset by ToAsset. The form: category, code, name, the
    /// asset / accumulated-depreciation / depreciation-expense accounts,
    /// the purchase / use-from dates, the acquisition cost, salvage value, the
    /// depreciation method and its rate, the opening accumulated depreciation, and
    /// NOTES.
    ///
    /// How the asset was acquired drives the cost posted:
    /// paid now / on credit (Cr the cash-or-bank / the supplier), taken out of our
    /// stock at its moving-average cost, owned before these books (Cr Opening
    /// Balance Equity), or already entered as a purchase bill / journal
    /// (nothing posted - the cost is already in the ledger).
    /// </summary>
    public partial class FixedAssetEditor : ObservableObject
    {
        /// <summary>
        /// An Id of 0 or less shows the "Add asset" heading.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Heading))] private int _id;          // 0 = new asset
        [ObservableProperty] private string _code = "";                // asset code
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _category = "";
        [ObservableProperty] private string _assetAccountId = "";      // Dr - Fixed assets
        [ObservableProperty] private string _accumAccountId = "";      // Cr - Accumulated depreciation
        [ObservableProperty] private string _depAccountId = "";        // Dr on the charge - Depreciation expense
        [ObservableProperty] private DateTime? _purchaseDate = DateTime.Today;
        [ObservableProperty] private DateTime? _useDate = DateTime.Today;
        [ObservableProperty] private double _cost;
        [ObservableProperty] private double _salvage;
        [ObservableProperty] private string _method = "SLM";           // SLM | WDV
        [ObservableProperty] private double _rate;
        [ObservableProperty] private double _openingDep;
        [ObservableProperty] private DateTime? _openingDepUpto;
        [ObservableProperty] private string _notes = "";

        /// <summary>The outlet / branch this asset belongs to.</summary>
        public int OutletId { get; private set; }

        /// <summary>Asset status, carried over from the asset being edited - not part of the form UI.</summary>
        public string Status { get; private set; } = "active";

        /// <summary>
        /// This is recomputed on each read and refreshed through Id's change notification.
        /// </summary>
        public string Heading => Id > 0 ? "Edit asset" : "Add asset";

        /// <summary>Options for the Method combo.</summary>
        public List<FinanceChoice> Methods { get; } = new List<FinanceChoice>
        {
            new FinanceChoice("SLM", "Straight line (SLM)"),
            new FinanceChoice("WDV", "Written down value (WDV)")
        };

        // ---- How this asset was acquired / how its cost was posted ---------

        /// <summary>Options for the Acquisition combo.</summary>
        public List<FinanceChoice> AcqModes { get; } = new List<FinanceChoice>
        {
            new FinanceChoice("paid",    "Paid from / bought on credit"),
            new FinanceChoice("stock",   "Taken from our stock"),
            new FinanceChoice("opening", "Owned before these books (opening balance)"),
            new FinanceChoice("books",   "Already entered as a purchase or journal")
        };

        /// <summary>
        /// IsPaid, IsStock and AcqHint are computed from AcqMode, so they are re-announced whenever
        /// it changes.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPaid), nameof(IsStock), nameof(AcqHint))]
        private string _acqMode = "paid";                              // paid|stock|opening|books

        /// <summary>Cr side of the cost journal (Paid: the cash / bank / supplier; Stock: the Inventory account).</summary>
        [ObservableProperty] private string _acqAccountId = "0";

        /// <summary>The goods taken out of stock (AcqMode = stock); their total is the asset's cost.</summary>
        public ObservableCollection<StockLineRow> AcqItems { get; } = new ObservableCollection<StockLineRow>();

        /// <summary>
        /// A mode outside the four choices makes both flags false, and the hint falls through to
        /// the "books" text.
        /// </summary>
        public bool IsPaid => AcqMode == "paid";
        public bool IsStock => AcqMode == "stock";

        /// <summary>One line explaining what the chosen acquisition mode books.</summary>
        public string AcqHint => AcqMode switch
        {
            "paid"    => "Posts Dr the asset ledger, Cr the cash / bank it was paid from (or the supplier it is owed to), dated the purchase date.",
            "stock"   => "The items leave stock at their moving-average cost on the purchase date; the asset's cost is that value (stock goes down, the asset goes up, profit does not change).",
            "opening" => "Posts Dr the asset ledger, Cr Opening Balance Equity: for assets owned before these books started.",
            _         => "Nothing is posted: the cost is already in the asset ledger through a purchase bill or a journal."
        };

        /// <summary>Switching the acquisition mode recomputes the cost from the stock lines.</summary>
        partial void OnAcqModeChanged(string value) => RecalcStockCost();

        /// <summary>For the "taken from stock" mode the asset's cost IS the stock value: keep Cost = total of the lines.</summary>
        public void RecalcStockCost()
        {
            // In every other mode Cost stays as typed. In stock mode an empty list sets Cost to 0.
            // The line amounts are already rounded, and the total is rounded again so it stays at
            // two decimals.
            if (IsStock)
                Cost = Math.Round(AcqItems.Sum(i => i.Amount), 2);
        }

        public static FixedAssetEditor From(Asset a)
        {
            // Cost is left out here on purpose. It is set last in From, so neither the stock lines
            // nor the mode change can overwrite the saved value.
            var e = new FixedAssetEditor
            {
                Id = a.Id, Code = a.Code, Name = a.Name, Category = a.Category,
                AssetAccountId = a.AssetAccountId, AccumAccountId = a.AccumAccountId, DepAccountId = a.DepAccountId,
                PurchaseDate = a.PurchaseDate, UseDate = a.UseDate, Salvage = a.Salvage,
                Method = a.Method, Rate = a.Rate, OpeningDep = a.OpeningDep, OpeningDepUpto = a.OpeningDepUpto,
                Notes = a.Notes, Status = a.Status, OutletId = a.OutletId,
                AcqAccountId = a.AcqAccountId
            };
            // The lines are added while AcqMode still holds its default "paid", so the
            // recalculation each Qty and UnitCost setter fires leaves Cost alone.
            foreach (var i in a.AcqItems)
                e.AcqItems.Add(new StockLineRow(e) { Uid = i.Uid, Name = i.Name, Qty = i.Qty, UnitCost = i.UnitCost });
            // Setting the mode fires OnAcqModeChanged, which in stock mode overwrites Cost with
            // the sum of the lines just added. The toolkit only fires it when the value actually
            // changes, so a saved mode of "paid" triggers no recalculation.
            e.AcqMode = a.AcqMode;
            e.Cost = a.Cost;               // after AcqMode, so the saved cost wins over the recomputed one
            return e;
        }

        /// <summary>Builds the Asset to save (trimmed, dates as dates).</summary>
        public Asset ToAsset() => new Asset
        {
            Id = Id,
            Code = (Code ?? "").Trim(),
            Name = (Name ?? "").Trim(),
            Category = (Category ?? "").Trim(),
            AssetAccountId = AssetAccountId ?? "",
            AccumAccountId = AccumAccountId ?? "",
            DepAccountId = DepAccountId ?? "",
            PurchaseDate = PurchaseDate?.Date,
            UseDate = UseDate?.Date,
            Cost = Cost,
            Salvage = Salvage,
            Method = Method ?? "SLM",
            Rate = Rate,
            OpeningDep = OpeningDep,
            OpeningDepUpto = OpeningDepUpto?.Date,
            Notes = (Notes ?? "").Trim(),
            Status = Status,                 // read back from the asset being edited
            OutletId = OutletId,
            AcqMode = AcqMode,
            AcqAccountId = AcqAccountId ?? "",
            AcqItems = AcqItems.Select(i => new StockLine { Uid = i.Uid, Name = i.Name, Qty = i.Qty, UnitCost = i.UnitCost }).ToList()
        };
    }

    /// <summary>One goods line taken from stock for a "taken from stock" acquisition.</summary>
    public partial class StockLineRow : ObservableObject
    {
        /// <summary>
        /// Every row needs its editor so it can call back into RecalcStockCost. A row built for one
        /// editor updates only that editor.
        /// </summary>
        private readonly FixedAssetEditor _owner;
        public StockLineRow(FixedAssetEditor owner) { _owner = owner; }

        /// <summary>
        /// These are plain properties that raise no change notification.
        /// </summary>
        public string Uid { get; set; } = "";
        public string Name { get; set; } = "";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(Amount))] private double _qty;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Amount))] private double _unitCost;

        /// <summary>
        /// Each line is rounded on its own before it is summed, e.g. 1.5 × 3.333 = 4.9995 → 5.00.
        /// </summary>
        public double Amount => Math.Round(Qty * UnitCost, 2);

        /// <summary>
        /// A quantity or unit cost change pushes the new total into the owner's Cost straight
        /// away, and that only has an effect in stock mode.
        /// </summary>
        partial void OnQtyChanged(double value) => _owner.RecalcStockCost();
        partial void OnUnitCostChanged(double value) => _owner.RecalcStockCost();
    }
}
