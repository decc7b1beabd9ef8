/*
 * Backs the fixed assets screen. It fills the ledger pickers from the account lists and loads the
 * asset register into Assets, which the search box filters into Cards. It also drives the add/edit
 * editor, buying stock into an asset, disposal, the depreciation preview, post and undo, and the
 * period schedule, calling PelbeVanFixedAssets for the stored data and the postings. SelectedAsset
 * and SelectedCard are mirrored onto each other, and most actions work on SelectedAsset. Every
 * action that changes the books reloads the register, and the runs where they change, so the
 * totals, cards and selection follow the stored state. Most methods catch their errors and pass
 * them to FinanceTools.Report instead of letting them reach the view.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanFixedAssets;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Finance;

/// <summary>
/// Fixed assets: the register, adding an asset, the depreciation run and the schedule.
/// </summary>
public partial class FixedAssetsVM : ObservableObject
{
    /// <summary>
    /// Caption for every alert, confirmation and error report raised here.
    /// </summary>
    private const string Title = "Fixed Assets";

    /// <summary>Accumulated depreciation choice: credit it straight to the asset ledger.</summary>
    private const string AccumCreditAsset = "";

    /// <summary>Post to the book "Accumulated Depreciation", creating it if missing.</summary>
    private const string AccumCreate = "*";

    /// <summary>
    /// Sets the default dates for the schedule and the depreciation run, then starts loading
    /// without waiting for it.
    /// </summary>
    public FixedAssetsVM()
    {
        var startMonth = FinanceTools.YearStartMonth;
        var today = DateTime.Today;
        // First day of the financial year that contains today: with YearStartMonth 4, a date in
        // February gives 1 April of the previous year, and a date in May gives 1 April of this
        // year.
        ScheduleFrom = new DateTime(today.Month >= startMonth ? today.Year : today.Year - 1, startMonth, 1);
        ScheduleTo = today;
        // Last day of the previous month: any day in February gives 31 January, so the default run
        // never reaches into the current month.
        DepUpTo = new DateTime(today.Year, today.Month, 1).AddDays(-1);
        // Discarded, so the constructor returns at once and the lists fill as each load finishes;
        // InitAsync's steps report their own errors.
        _ = InitAsync();
    }

    /// <summary>
    /// Runs the three loads one after another, never in parallel. Each one catches its own
    /// exceptions, so a failure in one does not stop the ones after it.
    /// </summary>
    private async Task InitAsync()
    {
        await LoadLedgersAsync();
        await LoadAssetsAsync();
        await LoadRunsAsync();
    }

    // ---- ledger pickers ----

    public ObservableCollection<FinanceChoice> AssetLedgers { get; } = [];

    /// <summary>
    /// Choices for the accumulated depreciation ledger, led by the two sentinel keys
    /// AccumCreditAsset and AccumCreate.
    /// </summary>
    public ObservableCollection<FinanceChoice> AccumLedgers { get; } = [];

    /// <summary>
    /// Choices for the depreciation expense ledger.
    /// </summary>
    public ObservableCollection<FinanceChoice> DepLedgers { get; } = [];

    /// <summary>
    /// Choices for the ledger an asset's cost was paid from.
    /// </summary>
    public ObservableCollection<FinanceChoice> AcqLedgers { get; } = [];

    /// <summary>
    /// Choices for the ledger that receives sale proceeds on disposal.
    /// </summary>
    public ObservableCollection<FinanceChoice> ProceedsLedgers { get; } = [];

    /// <summary>A ledger under Fixed Assets, leaving out the two subgroups that are not assets themselves.</summary>
    internal static bool IsFixedAssetLedger(AllAccounts a) =>
        a.GroupID == "4" && a.SubGroupID != "23" && a.SubGroupID != "24";

    /// <summary>
    /// Rebuilds every picker from a single fetch of the accounts. Each list is cleared first, so a
    /// reload replaces its entries instead of appending to them; AssetLedgerGroups is the exception
    /// and is filled only once.
    /// </summary>
    private async Task LoadLedgersAsync()
    {
        try
        {
            // all holds every account, suppliers included; ledgers is the general-ledger subset
            // picked out by FinanceTools.GeneralLedgers.
            var all = await FinanceTools.AllLedgersAsync();
            var ledgers = FinanceTools.GeneralLedgers(all).ToList();

            // paid from: cash and bank first, then suppliers, then the rest
            AcqLedgers.Clear();
            foreach (var l in ledgers.Where(a => a.GroupID == "3"))
            {
                AcqLedgers.Add(new FinanceChoice(l.id, l.Name));
            }
            // Suppliers come from all rather than ledgers. Only active ones with an id are listed,
            // sorted by name ignoring case, and the label suffix tells them apart from ledgers
            // that share a name.
            foreach (var s in all.Where(a => a.AccType == AccountTypes.Supplier && a.isActive && !string.IsNullOrEmpty(a.id))
                         .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase))
            {
                AcqLedgers.Add(new FinanceChoice(s.id, s.Name + "  (supplier)"));
            }
            // Also leaves out group "4", so no ledger under Fixed Assets is offered as the account
            // an asset was paid from.
            foreach (var l in ledgers.Where(a => a.GroupID != "3" && a.GroupID != "4"))
            {
                AcqLedgers.Add(new FinanceChoice(l.id, l.Name));
            }

            // the asset's own ledger: the Fixed Assets ones first
            AssetLedgers.Clear();
            foreach (var l in ledgers.Where(IsFixedAssetLedger))
            {
                // FixedAssetsTag is more than decoration: AddAsset checks whether the first label
                // ends with it to decide whether to preselect that ledger.
                AssetLedgers.Add(new FinanceChoice(l.id, l.Name + FixedAssetsTag));
            }
            // The remaining ledgers follow without the tag, so any ledger can still be chosen as
            // the asset's own.
            foreach (var l in ledgers.Where(a => !IsFixedAssetLedger(a)))
            {
                AssetLedgers.Add(new FinanceChoice(l.id, l.Name));
            }

            AccumLedgers.Clear();
            // The two sentinel entries come first. Below them go all group "4" ledgers, including
            // the two subgroups IsFixedAssetLedger leaves out.
            AccumLedgers.Add(new FinanceChoice(AccumCreditAsset, "(none — credit the asset ledger)"));
            AccumLedgers.Add(new FinanceChoice(AccumCreate, "(use \"Accumulated Depreciation\" — created if missing)"));
            foreach (var l in ledgers.Where(a => a.GroupID == "4"))
            {
                AccumLedgers.Add(new FinanceChoice(l.id, l.Name));
            }

            DepLedgers.Clear();
            // The first entry's label promises the "Depreciation" ledger, created if missing;
            // every general ledger follows it.
            DepLedgers.Add(new FinanceChoice("", "(use \"Depreciation\" — created if missing)"));
            foreach (var l in ledgers)
            {
                DepLedgers.Add(new FinanceChoice(l.id, l.Name));
            }

            // Filled only while empty, so reloads never duplicate the groups. Keys are written
            // with the invariant culture because OpenNewLedger parses them back the same way.
            if (AssetLedgerGroups.Count == 0)
            {
                foreach (var (groupId, groupName) in await PelbeVanFixedAssets.LedgerGroupsAsync())
                {
                    AssetLedgerGroups.Add(new FinanceChoice(groupId.ToString(CultureInfo.InvariantCulture), groupName));
                }
            }

            // sale proceeds: cash and bank first
            ProceedsLedgers.Clear();
            // Proceeds list cash and bank ledgers first, then every other general ledger, Fixed
            // Assets ones included. OpenDispose defaults to the first entry.
            foreach (var l in ledgers.Where(a => a.GroupID == "3"))
            {
                ProceedsLedgers.Add(new FinanceChoice(l.id, l.Name));
            }
            foreach (var l in ledgers.Where(a => a.GroupID != "3"))
            {
                ProceedsLedgers.Add(new FinanceChoice(l.id, l.Name));
            }
        }
        catch (Exception ex)
        {
            // A failure part way leaves the lists cleared so far empty or partly filled until the
            // next reload.
            FinanceTools.Report(ex, Title);
        }
    }

    // ---- register ----

    public ObservableCollection<Asset> Assets { get; } = [];

    /// <summary>
    /// Set for the length of a save, disposal, preview, post or schedule load and reset in finally,
    /// even on error.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Changing the selection also raises HasSelection, CanDispose and CanUndoDisposal, since all
    /// three are computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyPropertyChangedFor(nameof(CanDispose))]
    [NotifyPropertyChangedFor(nameof(CanUndoDisposal))]
    private Asset? _selectedAsset;

    /// <summary>Also show assets that have since been disposed of.</summary>
    [ObservableProperty]
    private bool _includeDisposed = true;

    /// <summary>
    /// Reloads from the register instead of filtering in memory, because ListAsync takes the flag.
    /// Started without waiting; LoadAssetsAsync reports its own errors.
    /// </summary>
    partial void OnIncludeDisposedChanged(bool value)
    {
        _ = LoadAssetsAsync();
    }

    /// <summary>Every category used by an asset, for the category filter.</summary>
    public ObservableCollection<string> Categories { get; } = [];

    /// <summary>Text matched against an asset's name, code, category and ledgers.</summary>
    [ObservableProperty]
    private string _searchText = "";

    /// <summary>
    /// Filters the loaded assets in memory, with no reload.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        RefreshCards();
    }

    /// <summary>"5 active asset(s) · cost … · accumulated depreciation … · book value …",
    /// counting only the assets still in use.</summary>
    [ObservableProperty]
    private string _registerTotals = "";

    // ---- cards and summary tiles ----

    /// <summary>One card per asset in view, filtered by the search box.</summary>
    public ObservableCollection<AssetCard> Cards { get; } = [];

    /// <summary>How many assets are still in use, for the summary tile.</summary>
    [ObservableProperty]
    private int _activeCount;

    /// <summary>How many have been disposed of.</summary>
    [ObservableProperty]
    private int _disposedCount;

    /// <summary>Total original cost of the assets in use.</summary>
    [ObservableProperty]
    private double _totalCost;

    /// <summary>Total accumulated depreciation to date.</summary>
    [ObservableProperty]
    private double _totalAccum;

    /// <summary>Total book value — what is left to depreciate.</summary>
    [ObservableProperty]
    private double _totalBook;

    /// <summary>Book value as a share of the cost of the assets in use, so the tile can show
    /// how much is left of the equipment in one number.</summary>
    [ObservableProperty]
    private double _bookPct;

    /// <summary>True when no asset is in view, to show the "no assets" message.</summary>
    [ObservableProperty]
    private bool _hasNoCards;

    /// <summary>The selected card, kept in step with <see cref="SelectedAsset"/>.</summary>
    [ObservableProperty]
    private AssetCard? _selectedCard;

    /// <summary>Keeps the selected card on the selected asset.</summary>
    partial void OnSelectedAssetChanged(Asset? value)
    {
        // The guard stops the two change handlers from calling each other forever. If the asset
        // has no card, because the search hides it, SelectedCard becomes null while SelectedAsset
        // stays.
        if (SelectedCard?.Asset != value)
        {
            SelectedCard = Cards.FirstOrDefault(c => c.Asset == value);
        }
    }

    /// <summary>Selecting a card selects its asset.</summary>
    partial void OnSelectedCardChanged(AssetCard? value)
    {
        // A null card leaves SelectedAsset alone, so an asset hidden by the search stays selected
        // and its card is reselected when it shows again.
        if (value != null && SelectedAsset != value.Asset)
        {
            SelectedAsset = value.Asset;
        }
    }

    public bool HasSelection => SelectedAsset != null;

    /// <summary>
    /// Only an asset whose Status is exactly "active" can be disposed of.
    /// </summary>
    public bool CanDispose => SelectedAsset?.Status == "active";

    /// <summary>
    /// Any status other than "active" counts as disposed, so undo is offered for it.
    /// </summary>
    public bool CanUndoDisposal => SelectedAsset != null && SelectedAsset.Status != "active";

    /// <summary>
    /// Rebuilds the cards: one per asset whose name, code, category or ledgers match the
    /// search box, then re-selects the card of the selected asset.
    /// </summary>
    private void RefreshCards()
    {
        // A null search is treated as empty and surrounding spaces are ignored; an empty search
        // shows every asset.
        var search = (SearchText ?? "").Trim();
        Cards.Clear();
        foreach (var asset in Assets)
        {
            // The fields are joined with spaces before matching, so a search can span two of them:
            // "Laptop LAP" matches an asset named "Laptop" whose code starts with "LAP".
            if (search != ""
                && !$"{asset.Name} {asset.Code} {asset.Category} {asset.AssetAccount} {asset.AcqAccount}"
                    .Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            Cards.Add(new AssetCard(asset));
        }
        // HasNoCards is worked out after the filter, so a search that hides every asset also shows
        // the "no assets" message.
        HasNoCards = Cards.Count == 0;
        // The cards are new objects on every rebuild, so the selected one is found again by its
        // Asset; with no match it becomes null.
        SelectedCard = Cards.FirstOrDefault(c => c.Asset == SelectedAsset);
    }

    /// <summary>Selects a card and mirrors it onto <see cref="SelectedAsset"/>.</summary>
    private void Pick(AssetCard? card)
    {
        // A command fired without a card does nothing.
        if (card == null)
        {
            return;
        }
        // Sets both sides directly; the guards in the two change handlers stop it from looping.
        SelectedCard = card;
        SelectedAsset = card.Asset;
    }

    /// <summary>The pencil on a row.</summary>
    [RelayCommand]
    private void EditCard(AssetCard card)
    {
        // EditAsset reads SelectedAsset, which Pick has just set.
        Pick(card);
        EditAsset();
    }

    /// <summary>The Dispose action on a card.</summary>
    [RelayCommand]
    private void DisposeCard(AssetCard card)
    {
        Pick(card);
        // A disposed asset's card does nothing here, instead of showing OpenDispose's "already
        // disposed" alert.
        if (CanDispose)
        {
            OpenDispose();
        }
    }

    /// <summary>The Delete item on a row's menu.</summary>
    [RelayCommand]
    private async Task DeleteCardAsync(AssetCard card)
    {
        // DeleteAssetAsync still asks for confirmation before deleting.
        Pick(card);
        await DeleteAssetAsync();
    }

    [RelayCommand]
    private async Task UndoDisposalCardAsync(AssetCard card)
    {
        // UndoDisposalAsync ignores an active asset and asks for confirmation otherwise.
        Pick(card);
        await UndoDisposalAsync();
    }

    /// <summary>Reload from the register; keeps the current selection.</summary>
    [RelayCommand]
    private async Task ReloadAsync()
    {
        // Same order as InitAsync. The selection survives because LoadAssetsAsync restores it by
        // Id.
        await LoadLedgersAsync();
        await LoadAssetsAsync();
        await LoadRunsAsync();
    }

    private async Task LoadAssetsAsync()
    {
        try
        {
            // The selection is remembered by Id because Assets is refilled with new objects. If
            // the asset is no longer listed, because it was deleted or is disposed with
            // IncludeDisposed off, the selection becomes null.
            var keep = SelectedAsset?.Id;
            var list = await PelbeVanFixedAssets.ListAsync(IncludeDisposed);
            Assets.Clear();
            foreach (var asset in list)
            {
                Assets.Add(asset);
            }
            SelectedAsset = keep == null ? null : Assets.FirstOrDefault(a => a.Id == keep);

            // keep the category filter's choices in step with what the register holds
            var cats = list.Select(a => a.Category.Trim()).Where(c => c != "")
                .Concat(Categories)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // cats puts the register's trimmed, non-empty categories ahead of the current ones and
            // drops case-insensitive duplicates, keeping the first spelling seen. A category
            // therefore stays in the filter after its last asset is gone. The bound collection is
            // rewritten only when the sorted list actually changes.
            if (!cats.SequenceEqual(Categories))
            {
                Categories.Clear();
                foreach (var c in cats)
                {
                    Categories.Add(c);
                }
            }

            // the totals count only the assets still in use
            var active = list.Where(a => a.Status == "active").ToList();
            // Totals are formatted to two decimals and count only assets whose status is "active",
            // whatever IncludeDisposed says.
            RegisterTotals = $"{active.Count} active asset(s)   ·   cost {active.Sum(a => a.Cost):N2}"
                             + $"   ·   accumulated depreciation {active.Sum(a => a.AccumulatedDep):N2}"
                             + $"   ·   book value {active.Sum(a => a.BookValue):N2}";

            // the summary tiles: one number each for the headline totals
            ActiveCount = active.Count;
            // Counts the non-active assets in the list just loaded, so it depends on
            // IncludeDisposed.
            DisposedCount = list.Count - active.Count;
            TotalCost = Math.Round(active.Sum(a => a.Cost), 2);
            TotalAccum = Math.Round(active.Sum(a => a.AccumulatedDep), 2);
            TotalBook = Math.Round(active.Sum(a => a.BookValue), 2);
            // Example: cost 2,00,000 and book value 1,50,000 give 75.0. A zero cost gives 0
            // instead of dividing by zero.
            BookPct = TotalCost > 0 ? Math.Round(TotalBook / TotalCost * 100, 1) : 0;
            // Runs last, so the cards, HasNoCards and the reselected card all reflect the totals
            // and selection set above.
            RefreshCards();
        }
        catch (Exception ex)
        {
            // On failure the register, totals and cards keep whatever they held when the exception
            // was thrown.
            FinanceTools.Report(ex, Title);
        }
    }

    // ---- asset editor ----

    [ObservableProperty]
    private bool _editorOpen;

    /// <summary>
    /// Replaced with a new instance on each add or edit, so every binding on it refreshes through
    /// this property's change notice.
    /// </summary>
    [ObservableProperty]
    private FixedAssetEditor _editor = new();

    /// <summary>The add/edit flyout recycles one editor, so anything that was open belongs
    /// to a previous asset and is cleared along with the entry fields.</summary>
    partial void OnEditorOpenChanged(bool value)
    {
        // Runs on close as well as open. Dropping _positions makes the next pick fetch stock again
        // for the new editor's purchase date.
        NewLedgerOpen = false;
        PickedItem = null;
        PickQty = 1;
        PickInfo = "";
        _positions = null;
    }

    /// <summary>
    /// User-facing help text only; nothing in this class computes depreciation from it, so changing
    /// it alters only what the user reads.
    /// </summary>
    public string SalvageHelp =>
        "Salvage value is what the asset will still be worth when you stop using it: what you expect to sell it for, or its scrap value. Depreciation never takes the book value below it.\n\n" +
        "Example: a laptop costs 60,000 and you expect to sell it for 5,000 after 5 years.\n" +
        "• Salvage value = 5,000\n" +
        "• Straight line at 20% a year: (60,000 − 5,000) × 20% = 11,000 a year\n" +
        "• Book value: 49,000 → 38,000 → 27,000 → 16,000 → 5,000, then depreciation stops.\n\n" +
        "Leave it 0 if the asset will be worth nothing at the end.";

    /// <summary>
    /// The worked WDV figures chain: 1,00,000 less 15,000 is 85,000, 15% of that is 12,750, leaving
    /// 72,250, and 15% of that is 10,837.50.
    /// </summary>
    public string MethodHelp =>
        "How much depreciation is charged each year.\n\n" +
        "Straight line (SLM): the same amount every year, the rate % of (cost − salvage value).\n" +
        "Written down value (WDV): the rate % of what is left (the book value at the start of each financial year), so the charge gets smaller each year.\n\n" +
        "Example: a machine costs 1,00,000, salvage value 0, rate 15% a year.\n" +
        "• SLM: 15,000 every year. Book value 85,000 → 70,000 → 55,000 …\n" +
        "• WDV: year 1 = 15,000 (book 85,000); year 2 = 15% of 85,000 = 12,750 (book 72,250); year 3 = 10,837.50 (book 61,412.50) …\n\n" +
        "Part years are charged by days: an asset put to use on 1 October gets half a year in its first year.\n" +
        "In India the Companies Act books usually use SLM and the Income-tax return uses WDV; use the method your accountant follows.";

    /// <summary>
    /// The example's figures add up: 1,20,000 + 1,02,000 + 86,700 = 3,08,700, and 8,00,000 less
    /// that leaves 4,91,300.
    /// </summary>
    public string OpeningDepHelp =>
        "For an asset you already owned and depreciated in earlier books: before you started PelbeVan, or in another software.\n\n" +
        "Depreciation charged before PelbeVan: the total depreciation already written off on it.\n" +
        "Charged up to: the last day that depreciation covers. PelbeVan carries on from the next day, so nothing is charged twice.\n\n" +
        "Example: a van bought on 01-04-2023 for 8,00,000, written down value at 15% a year. Your old books depreciated it up to 31-03-2026:\n" +
        "• 2023-24: 1,20,000   • 2024-25: 1,02,000   • 2025-26: 86,700\n" +
        "• Enter 3,08,700 here and 31-03-2026 as \"charged up to\".\n" +
        "• Book value starts at 4,91,300, and the first run in PelbeVan charges from 01-04-2026.\n\n" +
        "For a new asset, leave it 0 and the date empty.";

    /// <summary>
    /// Each Explain command shows its help string in a markdown message box with only an OK button.
    /// </summary>
    [RelayCommand]
    private async Task ExplainOpeningDepAsync() =>
        await MessageBox2.GetService().ShowMD(OpeningDepHelp, "Depreciation charged before PelbeVan",
            MessageBoxButton.OK, MessageBoxImage.None,
            false, "", "", "");

    /// <summary>
    /// Shows SalvageHelp the same way.
    /// </summary>
    [RelayCommand]
    private async Task ExplainSalvageAsync() =>
        await MessageBox2.GetService().ShowMD(SalvageHelp, "Salvage value", MessageBoxButton.OK, MessageBoxImage.None,
            false, "", "", "");

    /// <summary>
    /// Shows MethodHelp the same way.
    /// </summary>
    [RelayCommand]
    private async Task ExplainMethodAsync() =>
        await MessageBox2.GetService().ShowMD(MethodHelp, "Depreciation method", MessageBoxButton.OK, MessageBoxImage.None,
            false, "", "", "");

    [RelayCommand]
    private void AddAsset()
    {
        // A fresh editor defaults to posting accumulated depreciation through AccumCreate, to
        // today for both dates, and to straight-line depreciation.
        Editor = new FixedAssetEditor
        {
            AccumAccountId = AccumCreate,
            PurchaseDate = DateTime.Today,
            UseDate = DateTime.Today,
            Method = "SLM",
        };
        // The first ledger is preselected only when it carries the tag, which means at least one
        // Fixed Assets ledger exists; otherwise the choice is left to the user rather than
        // silently picking an unrelated ledger.
        if (AssetLedgers.Count > 0 && AssetLedgers[0].Label.EndsWith(FixedAssetsTag, StringComparison.Ordinal))
        {
            Editor.AssetAccountId = AssetLedgers[0].Key;
        }
        EditorOpen = true;
    }

    // ---- buying stock straight into an asset ----

    [ObservableProperty]
    private ItemsMain? _pickedItem;

    /// <summary>
    /// Reset to 1 after each successful add and whenever the editor opens or closes.
    /// </summary>
    [ObservableProperty]
    private double _pickQty = 1;

    /// <summary>
    /// One-line status under the item picker: stock on hand, average cost, last purchase date, or a
    /// note that the purchase date was moved.
    /// </summary>
    [ObservableProperty]
    private string _pickInfo = "";

    /// <summary>Stock by UID for the editor's date, computed once and reused for every pick.</summary>
    private Dictionary<string, (double Qty, double UnitCost)>? _positions;
    /// <summary>
    /// The purchase date _positions was fetched for; PositionsAsync compares against it to decide
    /// whether the cache is still valid.
    /// </summary>
    private DateTime _positionsOn;

    /// <summary>
    /// Started without waiting; ShowPickAsync drops its result if the pick has changed in the
    /// meantime.
    /// </summary>
    partial void OnPickedItemChanged(ItemsMain? value)
    {
        _ = ShowPickAsync(value);
    }

    /// <summary>
    /// Caches stock for a single date. A different purchase date, compared by date only, triggers a
    /// fresh fetch; a missing purchase date means today.
    /// </summary>
    private async Task<Dictionary<string, (double Qty, double UnitCost)>> PositionsAsync()
    {
        var on = (Editor?.PurchaseDate ?? DateTime.Today).Date;
        if (_positions == null || _positionsOn != on)
        {
            _positions = await PelbeVanFixedAssets.StockPositionsAsync(on);
            _positionsOn = on;
        }
        return _positions;
    }

    private async Task ShowPickAsync(ItemsMain? item)
    {
        // A cleared pick, or an item without a UID, just empties the status line.
        if (item == null || string.IsNullOrEmpty(item.UID))
        {
            PickInfo = "";
            return;
        }
        try
        {
            PickInfo = "Checking stock…";
            var positions = await PositionsAsync();
            // An item missing from the positions yields the default tuple, so it shows 0 in stock
            // at an average cost of 0.
            var stock = positions.GetValueOrDefault(item.UID);
            // Repeated after every await, so a slow answer for an earlier pick never overwrites
            // the status of the current one.
            if (PickedItem?.UID != item.UID)
            {
                return; // the user has picked something else meanwhile
            }
            // The quantity already on the editor's lines is shown next to the stock but not
            // subtracted from it.
            var taken = (Editor.AcqItems.Where(l => l.Uid == item.UID).Sum(l => l.Qty));
            var dates = await PelbeVanFixedAssets.LastPurchaseDatesAsync([item.UID]);
            if (PickedItem?.UID != item.UID)
            {
                return;
            }
            // The last purchase date is added only when one is known for the item.
            PickInfo = $"In stock on {_positionsOn:dd-MM-yyyy}: {stock.Qty:0.###}"
                       + (taken > 0 ? $" ({taken:0.###} already added)" : "")
                       + $"   ·   average cost {stock.UnitCost:N2}"
                       + (dates.TryGetValue(item.UID, out var last) ? $"   ·   last bought {last:dd-MM-yyyy}" : "");
        }
        catch (Exception ex)
        {
            PickInfo = "";
            FinanceTools.Report(ex, Title);
        }
    }

    /// <summary>
    /// Checks the pick, checks the combined quantity against stock on the purchase date, merges the
    /// pick into an existing line or adds a new one, then moves the purchase date to when the stock
    /// was last bought.
    /// </summary>
    [RelayCommand]
    private async Task AddPickedAsync()
    {
        var item = PickedItem;
        if (item == null || string.IsNullOrEmpty(item.UID))
        {
            MessageBox2.GetService().Alert("Find the item first.", Title, MessageType.Notification);
            return;
        }
        if (PickQty <= 0)
        {
            MessageBox2.GetService().Alert("Enter a quantity more than zero.", Title, MessageType.Notification);
            return;
        }
        try
        {
            var positions = await PositionsAsync();
            var stock = positions.GetValueOrDefault(item.UID);
            var existing = Editor.AcqItems.FirstOrDefault(l => l.Uid == item.UID);
            // Combined quantity: with 10 in stock and 6 already on the line, picking 5 gives 11,
            // which is refused. The 0.0001 margin lets a total of 3 through against a stock of
            // 2.9999999.
            var qty = PickQty + (existing?.Qty ?? 0);
            if (qty > stock.Qty + 0.0001)
            {
                // A negative stock figure is shown as 0 in the message.
                MessageBox2.GetService().Alert($"Only {Math.Max(stock.Qty, 0):0.###} of \"{item.Name}\" was in stock on {_positionsOn:dd-MM-yyyy}.", Title, MessageType.Notification);
                return;
            }
            if (existing != null)
            {
                existing.Qty = qty; // the line keeps the unit cost it was first taken at
            }
            else
            {
                // The new line records the average cost on the purchase date, rounded to four
                // decimals.
                Editor.AcqItems.Add(new StockLineRow(Editor)
                {
                    Uid = item.UID,
                    Name = item.Name,
                    UnitCost = Math.Round(stock.UnitCost, 4),
                    Qty = PickQty,
                });
            }
            // The first item picked names the asset, but only while the name is blank.
            if (string.IsNullOrWhiteSpace(Editor.Name))
            {
                Editor.Name = item.Name;
            }
            // The editor's cost is recomputed from its lines after every change to them.
            Editor.RecalcStockCost();

            // Clearing PickedItem triggers ShowPickAsync(null), which empties PickInfo; the
            // purchase-date note below may set it again.
            PickedItem = null;
            PickQty = 1;
            PickInfo = "";

            // the purchase date should be when the stock arrived, not when it was keyed in
            var bought = await PelbeVanFixedAssets.LastPurchaseDatesAsync(Editor.AcqItems.Select(l => l.Uid));
            // Uses the latest purchase date across all the lines: items last bought on the 3rd and
            // the 10th move the purchase date to the 10th. The next PositionsAsync call then
            // refetches stock for that date.
            if (bought.Count > 0)
            {
                var last = bought.Values.Max();
                // The date is changed, and the change announced, only when it differs. With a
                // single dated item, the note names the first line whose item has a known purchase
                // date.
                if (Editor.PurchaseDate?.Date != last)
                {
                    Editor.PurchaseDate = last;
                    PickInfo = $"Purchase date set to {last:dd-MM-yyyy}, when "
                               + (bought.Count == 1 ? $"\"{Editor.AcqItems.First(l => bought.ContainsKey(l.Uid)).Name}\" was" : "these items were")
                               + " last bought.";
                }
            }
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
    }

    /// <summary>
    /// A null line is ignored; otherwise the cost is recomputed after the line is removed.
    /// </summary>
    [RelayCommand]
    private void RemoveStockLine(StockLineRow? line)
    {
        if (line == null)
        {
            return;
        }
        Editor.AcqItems.Remove(line);
        Editor.RecalcStockCost();
    }

    /// <summary>The groups under Fixed Assets a new ledger can go in.</summary>
    public ObservableCollection<FinanceChoice> AssetLedgerGroups { get; } = [];

    /// <summary>
    /// The inline form for creating a Fixed Assets ledger; OnEditorOpenChanged closes it.
    /// </summary>
    [ObservableProperty]
    private bool _newLedgerOpen;

    [ObservableProperty]
    private string _newLedgerName = "";

    /// <summary>
    /// The chosen group's id as text, matching the keys in AssetLedgerGroups.
    /// </summary>
    [ObservableProperty]
    private string _newLedgerGroup = "";

    [ObservableProperty]
    private string _newLedgerHint = "";

    [RelayCommand]
    private void StartNewLedger()
    {
        OpenNewLedger("A new ledger under Fixed Assets for this asset's cost:");
    }

    /// <summary>Suggests a name (the category, else the asset's name) and a group under
    /// Fixed Assets, and opens the little "new ledger" form.</summary>
    private void OpenNewLedger(string hint)
    {
        // Suggests the trimmed category, or the trimmed asset name when the category is blank.
        var name = !string.IsNullOrWhiteSpace(Editor.Category) ? Editor.Category.Trim() : Editor.Name.Trim();
        NewLedgerName = name;

        // The keys were written with the invariant culture in LoadLedgersAsync, so parsing them
        // the same way gets the ids back.
        var groups = AssetLedgerGroups
            .Select(g => (Id: int.Parse(g.Key, CultureInfo.InvariantCulture), g.Label))
            .ToList();
        // With no groups loaded the group is left empty, which CreateLedgerAsync then refuses.
        NewLedgerGroup = groups.Count == 0 ? "" : PelbeVanFixedAssets.GuessLedgerGroup(name, groups).ToString(CultureInfo.InvariantCulture);
        NewLedgerHint = hint;
        NewLedgerOpen = true;
    }

    [RelayCommand]
    private void CancelNewLedger()
    {
        NewLedgerOpen = false;
    }

    [RelayCommand]
    private async Task CreateLedgerAsync()
    {
        try
        {
            // An empty or non-numeric group throws here; the catch below turns it into a message
            // for the user.
            if (!int.TryParse(NewLedgerGroup, out var groupId))
            {
                throw new ArgumentException("Choose a Fixed Assets group for the ledger.");
            }
            var name = NewLedgerName.Trim();
            // Returns the new ledger's id, which is selected on the editor below.
            var id = await PelbeVanFixedAssets.CreateAssetLedgerAsync(name, groupId, new DesktopNumberSource());

            // put it at the top of the asset ledger picker and select it
            if (!AssetLedgers.Any(c => c.Key == id))
            {
                // Inserted first and tagged, so AddAsset will also preselect it for the next new
                // asset.
                AssetLedgers.Insert(0, new FinanceChoice(id, name + FixedAssetsTag));
            }
            Editor.AssetAccountId = id;
            NewLedgerOpen = false;
            // Started without waiting; its result is not used here.
            _ = FinanceTools.AllLedgersAsync();
            MessageBox2.GetService().ShowS($"Ledger \"{name}\" created under Fixed Assets.", Title, 2);
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
    }

    /// <summary>Marks the ledgers under Fixed Assets in the asset ledger picker.</summary>
    private const string FixedAssetsTag = "  (Fixed Assets)";

    [RelayCommand]
    private void EditAsset()
    {
        // Editing works on SelectedAsset, which the card commands set through Pick.
        var asset = SelectedAsset;
        if (asset == null)
        {
            MessageBox2.GetService().Alert("Select an asset first.", Title, MessageType.Notification);
            return;
        }

        // the stored ledgers stay pickable even if they are no longer in the lists
        EnsureChoice(AssetLedgers, asset.AssetAccountId, asset.AssetAccount);
        // Adds the asset's stored ledgers to the pickers when they are missing, so an asset saved
        // against a ledger that has since left the lists still shows its ledger.
        EnsureChoice(AccumLedgers, asset.AccumAccountId, asset.AccumAccount);
        EnsureChoice(DepLedgers, asset.DepAccountId, asset.DepAccount);
        if (asset.AcqAccountId != "")
        {
            EnsureChoice(AcqLedgers, asset.AcqAccountId, asset.AcqAccount);
        }

        // The editor is built from the asset; nothing is written back until SaveAssetAsync.
        Editor = FixedAssetEditor.From(asset);
        EditorOpen = true;
    }

    /// <summary>
    /// Appends an entry only for a non-empty id that is not listed yet, so no duplicates are made;
    /// an empty name falls back to the id as the label.
    /// </summary>
    private static void EnsureChoice(ObservableCollection<FinanceChoice> list, string id, string name)
    {
        if (string.IsNullOrEmpty(id) || list.Any(c => c.Key == id))
        {
            return;
        }
        list.Add(new FinanceChoice(id, name == "" ? id : name));
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditorOpen = false;
    }

    [RelayCommand]
    private async Task SaveAssetAsync()
    {
        // Any exception from ToAsset or SaveAsync is reported and leaves the editor open, because
        // EditorOpen is cleared only after a successful save.
        IsBusy = true;
        try
        {
            var asset = Editor.ToAsset();
            var id = await PelbeVanFixedAssets.SaveAsync(asset, new DesktopNumberSource());
            EditorOpen = false;
            await LoadLedgersAsync(); // a newly created ledger joins the pickers
            await LoadAssetsAsync();
            // Reselects the saved asset by the id SaveAsync returns, which also covers a newly
            // added asset.
            SelectedAsset = Assets.FirstOrDefault(a => a.Id == id);
            MessageBox2.GetService().ShowS($"{asset.Name} saved.", Title, 2);
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAssetAsync()
    {
        // Nothing is deleted without a selection and a confirmation.
        var asset = SelectedAsset;
        if (asset == null)
        {
            MessageBox2.GetService().Alert("Select an asset first.", Title, MessageType.Notification);
            return;
        }
        if (!await FinanceTools.ConfirmAsync($"Delete the asset \"{asset.Name}\"?", Title))
        {
            return;
        }

        try
        {
            await PelbeVanFixedAssets.DeleteAsync(asset.Id);
            // Clearing the selection first means LoadAssetsAsync has nothing to restore.
            SelectedAsset = null;
            await LoadAssetsAsync();
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
    }

    // ---- disposal ----

    [ObservableProperty]
    private bool _disposeOpen;

    [ObservableProperty]
    private DateTime _disposeDate = DateTime.Today;

    [ObservableProperty]
    private double _disposeSaleValue;

    /// <summary>
    /// Key of the chosen entry in ProceedsLedgers.
    /// </summary>
    [ObservableProperty]
    private string _disposeProceedsId = "";

    [ObservableProperty]
    private string _disposeHeading = "";

    [RelayCommand]
    private void OpenDispose()
    {
        // Only an active asset can be disposed of. The form is reset on every opening, and
        // proceeds default to the first ProceedsLedgers entry, a cash or bank ledger when one
        // exists.
        var asset = SelectedAsset;
        if (asset == null)
        {
            MessageBox2.GetService().Alert("Select an asset first.", Title, MessageType.Notification);
            return;
        }
        if (asset.Status != "active")
        {
            MessageBox2.GetService().Alert("This asset has already been disposed of.", Title, MessageType.Notification);
            return;
        }

        DisposeHeading = $"Dispose of {asset.Name} (book value {asset.BookValue:N2})";
        DisposeDate = DateTime.Today;
        DisposeSaleValue = 0;
        DisposeProceedsId = ProceedsLedgers.FirstOrDefault()?.Key ?? "";
        DisposeOpen = true;
    }

    [RelayCommand]
    private void CancelDispose()
    {
        DisposeOpen = false;
    }

    [RelayCommand]
    private async Task DisposeAssetAsync()
    {
        // Returns quietly without a selection; the form can only be opened with one.
        var asset = SelectedAsset;
        if (asset == null)
        {
            return;
        }

        if (!await FinanceTools.ConfirmAsync(
                $"Dispose of \"{asset.Name}\" on {DisposeDate:dd-MM-yyyy} for {DisposeSaleValue:N2}? Depreciation up to the day before is posted first, then a journal takes the asset out of the books.",
                Title))
        {
            return;
        }

        IsBusy = true;
        try
        {
            // A proceeds ledger is passed only when the sale value is above zero, so an asset
            // scrapped for 0 is disposed of without one. The returned journal number is shown once
            // it is posted.
            var jvno = await PelbeVanFixedAssets.DisposeAsync(asset.Id, DisposeDate.Date, DisposeSaleValue,
                DisposeSaleValue > 0 ? DisposeProceedsId : "", FinanceTools.YearStartMonth, new DesktopNumberSource());
            DisposeOpen = false;
            // The confirmation says depreciation up to the day before is posted as well, so the
            // runs are reloaded along with the register.
            await LoadAssetsAsync();
            await LoadRunsAsync();
            MessageBox2.GetService().ShowS($"Disposal posted as journal {jvno}.", Title, 4);
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task UndoDisposalAsync()
    {
        // Only a disposed asset can be restored; the confirmation names the disposal journal that
        // will be removed.
        var asset = SelectedAsset;
        if (asset == null || asset.Status == "active")
        {
            return;
        }
        if (!await FinanceTools.ConfirmAsync(
                $"Undo the disposal of \"{asset.Name}\"? Its disposal journal {asset.DisposalJvno} is removed and the asset becomes active again.",
                Title))
        {
            return;
        }

        try
        {
            await PelbeVanFixedAssets.UndoDisposalAsync(asset.Id);
            // The register is reloaded so the asset shows as active again with its totals.
            await LoadAssetsAsync();
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
    }

    // ---- depreciation run ----

    public ObservableCollection<DepLine> DepPreview { get; } = [];

    /// <summary>
    /// The date the run depreciates up to and the date of its journal; defaults to the end of last
    /// month.
    /// </summary>
    [ObservableProperty]
    private DateTime _depUpTo;

    /// <summary>
    /// CanPost depends on DepPreview.Count, not on this total, so the preview and post methods also
    /// raise CanPost themselves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPost))]
    private double _depPreviewTotal;

    [ObservableProperty]
    private string _depPreviewText = "";

    [ObservableProperty]
    private bool _hasPreview;

    /// <summary>Posting is open only after a preview.</summary>
    public bool CanPost => DepPreview.Count > 0;

    [RelayCommand]
    private async Task PreviewDepreciationAsync()
    {
        // Replaces the previous preview with the lines due up to DepUpTo; the total is rounded to
        // two decimals.
        IsBusy = true;
        try
        {
            var lines = await PelbeVanFixedAssets.PreviewAsync(DepUpTo.Date, FinanceTools.YearStartMonth);
            DepPreview.Clear();
            foreach (var line in lines)
            {
                DepPreview.Add(line);
            }
            DepPreviewTotal = Math.Round(lines.Sum(l => l.Amount), 2);
            DepPreviewText = lines.Count == 0
                ? $"Nothing is due up to {DepUpTo:dd-MM-yyyy}."
                : $"{lines.Count} asset(s), {DepPreviewTotal:N2} in all, posted as one journal dated {DepUpTo:dd-MM-yyyy}.";
            HasPreview = DepPreview.Count > 0;
            // Raised explicitly because changes to the collection alone do not notify CanPost.
            OnPropertyChanged(nameof(CanPost));
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PostDepreciationAsync()
    {
        // A preview is required before posting, but PostRunAsync works the run out again from
        // DepUpTo; the preview lines only gate the command and are cleared afterwards.
        if (DepPreview.Count == 0)
        {
            MessageBox2.GetService().Alert("Preview the run first.", Title, MessageType.Notification);
            return;
        }
        if (!await FinanceTools.ConfirmAsync($"Post depreciation up to {DepUpTo:dd-MM-yyyy}?", Title))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var (jvno, lines) = await PelbeVanFixedAssets.PostRunAsync(DepUpTo.Date, FinanceTools.YearStartMonth, new DesktopNumberSource());
            DepPreview.Clear();
            DepPreviewTotal = 0;
            // An empty journal number means nothing was due, so the text says so and no message
            // box is shown.
            DepPreviewText = jvno == "" ? "Nothing was due." : $"Posted journal {jvno}: {lines.Count} asset(s), {lines.Sum(l => l.Amount):N2}.";
            HasPreview = false;
            OnPropertyChanged(nameof(CanPost));
            // Runs are reloaded before the register so the new run can be undone straight away.
            await LoadRunsAsync();
            await LoadAssetsAsync();
            if (jvno != "")
            {
                MessageBox2.GetService().ShowS($"Depreciation posted as journal {jvno}.", Title, 4);
            }
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public ObservableCollection<DepRunRow> Runs { get; } = [];

    [ObservableProperty]
    private bool _hasRuns;

    /// <summary>
    /// Turns each tuple from RunsAsync into a row for the runs list; HasRuns shows or hides it.
    /// </summary>
    private async Task LoadRunsAsync()
    {
        try
        {
            var runs = await PelbeVanFixedAssets.RunsAsync();
            Runs.Clear();
            foreach (var (jvno, upTo, assetCount, amount, canUndo) in runs)
            {
                Runs.Add(new DepRunRow(jvno, upTo, assetCount, amount, canUndo));
            }
            HasRuns = Runs.Count > 0;
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
    }

    [RelayCommand]
    private async Task UndoRunAsync(DepRunRow? run)
    {
        // CanUndo comes from RunsAsync. A blocked run gets an explanation instead of a
        // confirmation.
        if (run == null)
        {
            return;
        }
        if (!run.CanUndo)
        {
            MessageBox2.GetService().Alert("A later run depreciates the same assets. Undo that one first.", Title, MessageType.Notification);
            return;
        }
        if (!await FinanceTools.ConfirmAsync(
                $"Undo depreciation run {run.Jvno} (up to {run.UpTo:dd-MM-yyyy}, {run.Amount:N2})? Its journal is removed.", Title))
        {
            return;
        }

        try
        {
            // Both lists are reloaded so the removed run and the assets' book values update
            // together.
            await PelbeVanFixedAssets.UndoRunAsync(run.Jvno);
            await LoadRunsAsync();
            await LoadAssetsAsync();
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
    }

    // ---- schedule (Fixed Assets Sch I) ----

    public ObservableCollection<FaScheduleLine> Schedule { get; } = [];

    /// <summary>
    /// Defaults to the start of the current financial year; ScheduleTo defaults to today.
    /// </summary>
    [ObservableProperty]
    private DateTime _scheduleFrom;

    [ObservableProperty]
    private DateTime _scheduleTo;

    [ObservableProperty]
    private bool _hasSchedule;

    /// <summary>
    /// Column totals over the schedule rows, each rounded to two decimals, for the totals shown
    /// with the schedule.
    /// </summary>
    [ObservableProperty]
    private double _schCostBf;

    [ObservableProperty]
    private double _schAdditions;

    [ObservableProperty]
    private double _schDisposals;

    [ObservableProperty]
    private double _schCostCf;

    [ObservableProperty]
    private double _schDepPeriod;

    [ObservableProperty]
    private double _schDepCf;

    [ObservableProperty]
    private double _schBookBf;

    [ObservableProperty]
    private double _schBookCf;

    [RelayCommand]
    private async Task LoadScheduleAsync()
    {
        // A reversed range is refused before anything is fetched.
        if (ScheduleFrom.Date > ScheduleTo.Date)
        {
            MessageBox2.GetService().Alert("The From date is after the To date.", Title, MessageType.Notification);
            return;
        }
        IsBusy = true;
        try
        {
            var rows = await PelbeVanFixedAssets.ScheduleAsync(ScheduleFrom.Date, ScheduleTo.Date);
            Schedule.Clear();
            foreach (var row in rows)
            {
                Schedule.Add(new FaScheduleLine(row));
            }
            // HasSchedule follows the fetched rows, not the Schedule collection, which also gains
            // a Total line.
            HasSchedule = rows.Count > 0;

            SchCostBf = Math.Round(rows.Sum(r => r.OpeningCost), 2);
            SchAdditions = Math.Round(rows.Sum(r => r.Additions), 2);
            SchDisposals = Math.Round(rows.Sum(r => r.Disposals), 2);
            SchCostCf = Math.Round(rows.Sum(r => r.ClosingCost), 2);
            SchDepPeriod = Math.Round(rows.Sum(r => r.DepForPeriod), 2);
            SchDepCf = Math.Round(rows.Sum(r => r.ClosingDep), 2);
            SchBookBf = Math.Round(rows.Sum(r => r.OpeningBook), 2);
            SchBookCf = Math.Round(rows.Sum(r => r.ClosingBook), 2);

            // A Total line is appended after the data rows only when there are rows. It reuses the
            // rounded column totals above and sums opening depreciation and depreciation on
            // disposals here, since neither has a property of its own.
            if (rows.Count > 0)
            {
                Schedule.Add(new FaScheduleLine(new ScheduleRow
                {
                    Asset = "Total",
                    OpeningCost = SchCostBf,
                    Additions = SchAdditions,
                    Disposals = SchDisposals,
                    ClosingCost = SchCostCf,
                    OpeningDep = Math.Round(rows.Sum(r => r.OpeningDep), 2),
                    DepForPeriod = SchDepPeriod,
                    DepOnDisposals = Math.Round(rows.Sum(r => r.DepOnDisposals), 2),
                    ClosingDep = SchDepCf,
                }, total: true));
            }
        }
        catch (Exception ex)
        {
            FinanceTools.Report(ex, Title);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
