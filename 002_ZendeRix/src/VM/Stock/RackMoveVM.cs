/*
 * View model for a screen that lists stock lines by rack place and moves the ticked ones to
 * another place. RefreshAsync loads the location tree and the stock, then builds the full line
 * list (_all) and the Places tree. ApplyFilter narrows _all to the visible Lines using the
 * selected place and the search text. Tick state lives on the RackLine objects, so ticks on hidden
 * lines persist, and SelectionChanged re-raises the derived counts unless _suspend batches them.
 * MoveCheckedToAsync validates, asks for confirmation and calls PelbeVanRackMove.MoveAsync, then
 * ApplyMoved patches _all locally instead of reloading.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Helper;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanRackMove;
using ZendeRix.Constants;
using ZendeRix.cs;
using static System.Globalization.CultureInfo;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Stock;

public partial class RackMoveVM : ObservableObject {
    /// <summary>
    /// After BuildPlaces the first element is the synthetic "All places" node, followed by the
    /// wrapped location roots.
    /// </summary>
    public ObservableCollection<RackPlace> Places { get; } = new();
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Filtered view of _all; ApplyFilter replaces it with a new list each time instead of editing
    /// it in place.
    /// </summary>
    [ObservableProperty] private List<RackLine> _lines = new();
    [ObservableProperty] private RackPlace? _selectedPlace;
    [ObservableProperty] private string _infoMessage = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _includeSubPlaces = true;
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private string _placeSearch = "";
    [ObservableProperty] private string _destSearch = "";
    [ObservableProperty] private List<DestOption> _destOptions = new();
    [ObservableProperty] private DestOption? _selectedDest;
    /// <summary>
    /// Every loaded stock line at every place, whatever the filter; counts, ticks and moves all
    /// work on this list.
    /// </summary>
    private List<RackLine> _all = new();
    private List<LocationTreeNode> _roots = new();
    /// <summary>
    /// Maps a location key ("" for main stock, "LC_" plus the node Id otherwise) to the path shown
    /// on lines.
    /// </summary>
    private Dictionary<string, string> _paths = new();
    /// <summary>Destinations moved to from this screen, newest first.</summary>
    private static readonly List<string> _recent = new();
    /// <summary>
    /// Set while many lines change IsChecked at once, so Line_PropertyChanged doesn't raise four
    /// notifications per line; whoever sets it calls SelectionChanged once afterwards.
    /// </summary>
    private bool _suspend;

    /// <summary>
    /// The load starts without being awaited; RefreshAsync catches its own exceptions and shows
    /// them.
    /// </summary>
    public RackMoveVM() { _ = RefreshAsync(); }

    /// <summary>
    /// HasNoLines is false while busy, so the empty message stays hidden during a load.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(HasNoLines));
    partial void OnSelectedPlaceChanged(RackPlace? value) => ApplyFilter();
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnIncludeSubPlacesChanged(bool value) {
        foreach (var p in Flatten(Places)) p.ShowTotal = value;
        ApplyFilter();
    }
    partial void OnPlaceSearchChanged(string value) => ApplyPlaceFilter();
    partial void OnDestSearchChanged(string value) => RefreshDestOptions();

    /// <summary>Tree view: hide the places that don't match this text, keeping the holder chain.</summary>
    private void ApplyPlaceFilter() {
        var q = PlaceSearch.Trim();
        foreach (var root in Places) Visit(root);
        return;

        bool Visit(RackPlace place) {
            // Uses | rather than || so every child is visited and gets its IsVisible set, even
            // after an earlier sibling matched.
            var anyChild = place.Children.Aggregate(false, (a, c) => a | Visit(c));
            // An empty query shows everything, and the All node is always shown; a score under 9
            // means some kind of match.
            var own = q.Length == 0 || place.IsAll || PlaceMatch(place, q) < 9;
            place.IsVisible = own || anyChild;
            // Expands ancestors of a match only while searching, so deep matches become visible.
            if (anyChild && q.Length > 0) place.IsExpanded = true;
            return place.IsVisible && !place.IsAll;
        }
    }

    /// <summary>
    /// Ranks a match, ignoring case: 0 exact name, 1 name prefix, 2 name contains, 3 path contains
    /// or kind equals, 9 none. For example, "A1" scores 1 against a place named "A1-top".
    /// </summary>
    private static int PlaceMatch(RackPlace place, string q) {
        if (place.Name.Equals(q, StringComparison.OrdinalIgnoreCase)) return 0;
        if (place.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase)) return 1;
        if (place.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) return 2;
        if (place.Path.Contains(q, StringComparison.OrdinalIgnoreCase) || place.Kind.Equals(q, StringComparison.OrdinalIgnoreCase)) return 3;
        return 9;
    }
    /// <summary>
    /// Nothing raises a change for this when ticks change, so OpenDestPicker raises it itself.
    /// </summary>
    public string DestTitle => $"Move {CheckedCount} line{(CheckedCount == 1 ? "" : "s")} to…";

    /// <summary>Shown in the destination picker while its filter matches nothing.</summary>
    public string DestEmptyText => DestOptions.Count == 0 ? "No place matches. Add it with the pencil button under Places." : "";

    /// <summary>Freshly opened: offer the recent places first rather than the previous filter.</summary>
    public void OpenDestPicker() { OnPropertyChanged(nameof(DestTitle));
        // Clearing DestSearch fires OnDestSearchChanged, which rebuilds the options; otherwise
        // they are rebuilt directly, so either way they are rebuilt once.
        if (DestSearch.Length > 0) DestSearch = "";
        else RefreshDestOptions(); }

    /// <summary>Every place as a flat list with its path — filtered, or recent-first.</summary>
    private void RefreshDestOptions() {
        // The All node isn't a real location, so it is never offered as a destination.
        var all = Flatten(Places).Where(p => !p.IsAll).ToList();
        var q = DestSearch.Trim();
        List<DestOption> options;
        if (q.Length == 0) {
            // Recent keys in newest-first order, mapped to places; a key with no matching place is
            // dropped.
            var recent = _recent.Select(k => all.FirstOrDefault(p => p.Key == k)).Where(p => p != null)!.Select(p => new DestOption(p!, true)).ToList();
            options = recent.Concat(all.Where(p => !_recent.Contains(p.Key)).Select(p => new DestOption(p, false))).ToList();
        } else {
            // Sorted by match score, then recency (places that aren't recent sort last via
            // int.MaxValue), then natural name, then path. For example, with "B", a place named
            // "B" (score 0) comes before "B2" (score 1).
            options = all.Select(p => (p, score: PlaceMatch(p, q))).Where(x => x.score < 9).OrderBy(x => x.score)
                .ThenBy(x => { var i = _recent.IndexOf(x.p.Key); return i < 0 ? int.MaxValue : i; })
                .ThenBy(x => x.p.Name, NaturalComparer.Instance).ThenBy(x => x.p.Path, NaturalComparer.Instance)
                .Select(x => new DestOption(x.p, _recent.Contains(x.p.Key))).ToList();
        }
        DestOptions = options;
        // The top option is preselected, or null when nothing matches.
        SelectedDest = options.FirstOrDefault();
        OnPropertyChanged(nameof(DestEmptyText));
    }

    /// <summary>
    /// Shows the full path for a real place, "All places" for the All node, and nothing when no
    /// place is selected.
    /// </summary>
    public string PlaceTitle => SelectedPlace is { IsAll: false } p ? p.Path : SelectedPlace is null ? "" : "All places";

    public bool HasNoLines => !IsBusy && Lines.Count == 0;

    /// <summary>No matching stock — when the search is plainly an item (known already or not)
    /// with nothing here, say which places do hold it instead of just "nothing found".</summary>
    public string EmptyText => _all.Count == 0 ? "Nothing in stock at any place yet." : (SearchText.Trim().Length > 0 ? UnlistedText(SearchText.Trim()) : "Nothing in stock here.");
    private string UnlistedText(string s) {
        // Spaces are removed and the text upper-cased before comparing, so "ab 12" and "AB12"
        // compare equal.
        var t = s.Replace(" ", "").ToUpperInvariant();
        List<ItemsMain> items;
        try {
            // Looks at items that aren't disabled by name, uidx, code or part number, keeps one
            // per uidx and takes at most five.
            items = ItemsModel._itemList.ItemList?
                .Where(i => !i.IsDisable && (NoSpaceUpper(i.Name).Contains(t) || NoSpaceUpper(i.uidx).Contains(t) || NoSpaceUpper(i.code).Contains(t)
                    || (PartOf(i) is { Length: > 0 } p && NoSpaceUpper(p).Contains(t))))
                .GroupBy(i => i.uidx).Select(g => g.First()).Take(5).ToList() ?? new();
        } catch { items = new(); }
        if (items.Count == 0) return "No item matches the search.";
        var where = items.Select(i => {
            var p = PartOf(i);
            var head = $"{i.Name} (#{i.uidx}{(p.Length > 0 ? " · Part " + p : "")})";
            // _all spans every place, so an item found there but not in Lines is stocked somewhere
            // outside the current filter.
            return _all.Any(l => l.ItemId == i.uidx)
                ? head + ": stocked at another place — pick All places to see it."
                : head + ": no stock to move at any place.";
        });
        return "No stock to move for this search here:\n" + string.Join("\n", where);
    }
    /// <summary>
    /// Returns "" if any link in the chain is null or reading it throws.
    /// </summary>
    private static string PartOf(ItemsMain? item) { try { return item?.moredetails?.StockDetails?.Part?.Trim() ?? ""; } catch { return ""; } }

    internal static string NoSpaceUpper(string? v) => (v ?? "").Replace(" ", "").ToUpperInvariant();

    // ---------- Ticking ----------
    public int CheckedCount => _all.Count(l => l.IsChecked);
    public bool HasChecked => CheckedCount > 0;

    public string SelectionText {
        get {
            var ticked = _all.Where(l => l.IsChecked).ToList();
            if (ticked.Count == 0) return "Tick items to move (click, Shift+click or scan).";
            // Any ticked line missing from the visible Lines is reported as "not shown here".
            var shown = Lines.ToHashSet();
            var hidden = ticked.Count(l => !shown.Contains(l));
            // The quantity is the sum of MoveQty, the amounts chosen to move, not the stock on
            // hand.
            return $"{ticked.Count} item line{(ticked.Count == 1 ? "" : "s")} ticked · {N(ticked.Sum(l => l.MoveQty))} qty" + (hidden > 0 ? $" ({hidden} not shown here)" : "");
        }
    }

    /// <summary>
    /// Three-state header box over the visible Lines only: false when none are ticked or there are
    /// no lines, true when all are, null when mixed.
    /// </summary>
    public bool? AllChecked {
        get {
            if (Lines.Count == 0) return false;
            var n = Lines.Count(l => l.IsChecked);
            return n == 0 ? false : n == Lines.Count ? true : null;
        }
        set {
            // A null from a three-state checkbox unticks.
            var on = value.GetValueOrDefault();
            _suspend = true;
            foreach (var l in Lines) l.IsChecked = on;
            _suspend = false;
            SelectionChanged();
        }
    }

    private void SelectionChanged() {
        if (_suspend) return;
        OnPropertyChanged(nameof(CheckedCount)); OnPropertyChanged(nameof(HasChecked)); OnPropertyChanged(nameof(SelectionText)); OnPropertyChanged(nameof(AllChecked));
    }

    /// <summary>Shift+click range: switch every line between the anchor and the clicked one
    /// to the clicked line's new state.</summary>
    public void CheckRange(RackLine from, RackLine to, bool on) {
        // Positions are taken in the visible Lines; if either line isn't shown, nothing changes.
        var a = Lines.IndexOf(from); var b = Lines.IndexOf(to);
        if (a < 0 || b < 0) return;
        _suspend = true;
        // Inclusive at both ends, whichever of the two lines comes first.
        for (var i = Math.Min(a, b); i <= Math.Max(a, b); i++) Lines[i].IsChecked = on;
        _suspend = false; SelectionChanged();
    }

    [RelayCommand]
    private void ClearSelection() { _suspend = true; foreach (var l in _all) l.IsChecked = false; _suspend = false; SelectionChanged(); }

    /// <summary>Enter in the search after a barcode run of the same item: arm the selection
    /// with the lines it matched. True when there was something to arm.</summary>
    public bool TickSearchResult() {
        if (SearchText.Trim().Length == 0 || Lines.Count == 0) return false;
        // If every shown line is the same item, all of them are ticked; otherwise only those whose
        // code matches the search exactly.
        var matched = Lines.Select(l => l.ItemId).Distinct().Count() == 1 ? Lines.ToList() : Lines.Where(l => l.MatchesExactCode(SearchText)).ToList();
        if (matched.Count == 0) return false;
        _suspend = true; foreach (var l in matched) l.IsChecked = true; _suspend = false;
        InfoMessage = "Ticked " + matched[0].ItemName + (matched.Count > 1 ? $" ({matched.Count} lines)" : "");
        // Clearing SearchText re-runs ApplyFilter, so the ticked lines stay ticked while the list
        // widens again.
        SearchText = ""; SelectionChanged();
        return true;
    }

    // ---------- Loading ----------
    [RelayCommand]
    public async Task RefreshAsync() {
        if (IsBusy) return;
        IsBusy = true; InfoMessage = "";
        var keepPlace = SelectedPlace?.Key;
        // Defaults to true when nothing is selected, so the first load selects All places.
        var keepAll = SelectedPlace?.IsAll ?? true;
        // Keep the ticks and their quantities across the reload.
        var ticked = _all.Where(l => l.IsChecked).ToDictionary(l => l.Key, l => l.MoveQty);
        try {
            _roots = (await LocationTreeStore.LoadTreeAsync("", "Main Stock")).ToList();
            // Location keys follow the same scheme as _paths: "" when StockLocationId is empty,
            // otherwise "LC_" plus the node Id.
            var tree = (await PelbeVanRackMove.LoadAsync(Flatten(_roots)
                .Select(n => n.StockLocationId.Length == 0 ? "" : "LC_" + n.Id).ToList())).ToList();
            _paths = Flatten(_roots)
                .ToDictionary(n => n.IsMainStock ? "" : "LC_" + n.Id, n => n.Parent?.IsMainStock != true && n.Parent?.Parent == null ? n.Path : ShortPath(n));
            var items = ItemsModel._itemList.ItemList?.GroupBy(x => x.uidx).ToDictionary(g => g.Key, g => g.First()) ?? new Dictionary<string, ItemsMain>();
            var caps = BuildSearchCaps(tree.Select(s => s.ItemId).ToHashSet());
            // Unsubscribes the old lines before they are replaced, so discarded lines raise no
            // more selection updates.
            foreach (var l in _all) l.PropertyChanged -= Line_PropertyChanged;
            _all = tree.Select(s => {
                items.TryGetValue(s.ItemId, out var item); caps.TryGetValue(s.ItemId, out var c);
                // Falls back to the raw location key when no path is known.
                var l = new RackLine(s, _paths.TryGetValue(s.LocKey, out var path) ? path : s.LocKey, VariantName(item, s.VariantId), c ?? "", PartOf(item));
                // The restored quantity is clamped to the new stock: ticked 10 with 6 now in stock
                // gives 6.
                if (ticked.TryGetValue(l.Key, out var qty)) { l.IsChecked = true; l.MoveQty = Math.Min(qty, s.Qty); }
                l.PropertyChanged += Line_PropertyChanged;
                return l;
            }).ToList();
            // The earlier place is reselected only if it wasn't All places.
            BuildPlaces(keepAll ? null : keepPlace);
        } catch (Exception e) { MessageBox2.GetService().ShowE("Rack Organizer: " + e.Message, ""); }
        finally { IsBusy = false; ApplyFilter(); }
    }

    private void BuildPlaces(string? selectKey) {
        var all = new RackPlace(null, "All places") { IsExpanded = true, ShowTotal = IncludeSubPlaces };
        Places.Clear(); Places.Add(all);
        // Main stock roots come first, then the others in natural name order.
        foreach (var root in _roots.OrderBy(r => r.IsMainStock ? 0 : 1).ThenBy(r => r.Name, NaturalComparer.Instance)) Places.Add(Wrap(root, null));
        ApplyPlaceFilter();
        _recent.RemoveAll(k => !Flatten(Places).Any(p => !p.IsAll && p.Key == k));
        RecountPlaces();
        // Falls back to All places when the earlier place is gone.
        var target = selectKey is null ? all : Flatten(Places).FirstOrDefault(p => !p.IsAll && p.Key == selectKey) ?? all;
        target.IsSelected = true; SelectedPlace = target;
    }

    private RackPlace Wrap(LocationTreeNode node, RackPlace? parent) {
        var p = new RackPlace(node, node.Name) { Parent = parent, IsExpanded = true, ShowTotal = IncludeSubPlaces };
        foreach (var c in node.Children.OrderBy(c => c.Name, NaturalComparer.Instance)) p.Children.Add(Wrap(c, p));
        return p;
    }

    private void RecountPlaces() {
        var byKey = _all.GroupBy(l => l.LocKey).ToDictionary(g => g.Key, g => g.Count());
        // OwnCount is the number of lines at the place itself; TotalCount adds the children's
        // totals. A rack with 2 lines and shelves holding 3 and 1 gets a TotalCount of 6.
        int Set(RackPlace p) => (p.TotalCount = (p.OwnCount = p.IsAll ? 0 : byKey.TryGetValue(p.Key, out var n) ? n : 0) + p.Children.Sum(Set), p.TotalCount).TotalCount;
        foreach (var p in Places) Set(p);
        // The All node carries the total of every loaded line.
        var all = Places.FirstOrDefault(p => p.IsAll); if (all != null) all.TotalCount = all.OwnCount = _all.Count;
    }

    private void ApplyFilter() {
        OnPropertyChanged(nameof(PlaceTitle));
        var place = SelectedPlace;
        IEnumerable<RackLine> src = _all;
        if (place is { IsAll: false }) {
            // With sub-places included, lines at the place or at any descendant qualify.
            var keys = IncludeSubPlaces ? Flatten(new[] { place }).Select(p => p.Key).ToHashSet() : new HashSet<string> { place.Key };
            src = src.Where(l => keys.Contains(l.LocKey));
        }
        var q = SearchText.Trim();
        if (q.Length > 0) src = src.Where(l => l.Matches(q));
        Lines = src.ToList();
        OnPropertyChanged(nameof(HasNoLines)); OnPropertyChanged(nameof(EmptyText));
        SelectionChanged();
    }

    private void Line_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // Only ticks and move quantities affect the selection texts.
        if (e.PropertyName is nameof(RackLine.IsChecked) or nameof(RackLine.MoveQty)) SelectionChanged();
    }

    /// <summary>Checked rows (<paramref name="extra"/> counts as checked if it isn't).</summary>
    public List<RackLine> CheckedLines(RackLine? extra = null) {
        // Ticking extra is lasting, not only for this call.
        if (extra != null && !extra.IsChecked) extra.IsChecked = true;
        return _all.Where(l => l.IsChecked).ToList();
    }

    public async Task<bool> MoveCheckedToAsync(LocationTreeNode dest) {
        if (IsBusy) return false;
        var checkedLines = CheckedLines(null);
        if (checkedLines.Count == 0) { MessageBox2.GetService().Alert("Tick the items to move first.", "Rack Organizer"); return false; }
        // The 0.0001 tolerance absorbs floating-point error, so MoveQty 5.00005 against a stock of
        // 5 passes.
        var bad = checkedLines.FirstOrDefault(l => l.MoveQty <= 0 || l.MoveQty > l.Stock + 0.0001);
        if (bad != null) { MessageBox2.GetService().Alert($"Move between 0 and {N(bad.Stock)} of {bad.ItemName}.", "Check the quantity"); return false; }
        var destKey = dest.IsMainStock ? "" : "LC_" + dest.Id;
        // Lines already at the destination are left out of the move.
        var moving = checkedLines.Where(l => l.LocKey != destKey).ToList();
        if (moving.Count == 0) { MessageBox2.GetService().Alert("Everything ticked is already at " + dest.Path + ".", "Rack Organizer"); return false; }
        var msg = $"Move {moving.Count} item line{(moving.Count == 1 ? "" : "s")} ({N(moving.Sum(l => l.MoveQty))} qty) to\n{dest.Path}?\n\nA stock transfer is saved for this move.";
        if (moving.Count < checkedLines.Count) msg += $"\n{checkedLines.Count - moving.Count} line(s) already there are left alone.";
        var ok = await MessageBox2.GetService().ShowMD(msg, "Rack Organizer", MessageBoxButton.YesNo);
        if (ok != MessageBoxResult.Yes) return false;
        IsBusy = true;
        try {
            var (success, message, name, n) = await PelbeVanRackMove.MoveAsync(
                moving.Select(l => new Move(l.Source, Math.Round(l.MoveQty, 4), l.VariantName)).ToList(),
                dest, DateTime.Today, Note, "", null, true);
            if (!success) {
                MessageBox2.GetService().ShowE(message, "Rack Organizer");
                return false;
            }
            // Local lines are patched instead of reloaded, using the same short path as the loaded
            // lines.
            ApplyMoved(moving, destKey, _paths.TryGetValue(destKey, out var p) ? p : dest.Path);
            // Moves the destination to the front and keeps at most six entries.
            _recent.Remove(destKey); _recent.Insert(0, destKey); if (_recent.Count > 6) _recent.RemoveAt(_recent.Count - 1);
            Note = "";
            InfoMessage = $"Moved {n} line{(n == 1 ? "" : "s")} to {dest.Path} · Stock transfer {name}";
            MessageBox2.GetService().ShowS("Moved to " + dest.Name);
            return true;
        } catch (Exception e) { MessageBox2.GetService().ShowE("Rack Organizer: " + e.Message, ""); return false; }
        finally { IsBusy = false; }
    }

    /// <summary>After a move: shrink the source lines (dropped when emptied) and top up or add the
    /// destination line of the same item, variant and batch.</summary>
    private void ApplyMoved(List<RackLine> moved, string destKey, string destPath) {
        foreach (var l in moved) {
            // Rounded the same way as the quantity sent to MoveAsync, so local stock matches what
            // was saved.
            var mv = Math.Round(l.MoveQty, 4);
            // The destination line must match item, variant and batch at the target location.
            var dest = _all.FirstOrDefault(x => x.LocKey == destKey
                && x.ItemId == l.ItemId && x.Source.VariantId == l.Source.VariantId && x.BatchNo == l.BatchNo);
            if (dest != null) {
                dest.SetStock(dest.Stock + mv);
            } else {
                // A copy of the source record with the location and quantity replaced, inserted
                // just after the source line so it shows next to it.
                var row = new RackLine(l.Source with { LocKey = destKey, Qty = mv }, destPath, l.VariantName, l.SearchCaps, l.PartNo); row.PropertyChanged += Line_PropertyChanged;
                var at = _all.IndexOf(l); _all.Insert(at < 0 ? _all.Count : at + 1, row);
            }
            l.IsChecked = false; l.SetStock(l.Stock - mv);
            // Lines left at or below 0.0001 are dropped and unsubscribed.
            if (l.Stock <= 0.0001) { l.PropertyChanged -= Line_PropertyChanged; _all.Remove(l); }
        }
        RecountPlaces(); ApplyFilter();
    }

    /// <summary>
    /// Up to three decimals in the current culture: 2.5 shows "2.5" and 3 shows "3".
    /// </summary>
    private static string N(double d) => d.ToString("0.###", CurrentCulture);

    // ---------- Tree helpers (also used by the page's picker) ----------
    public static IEnumerable<T> Flatten<T>(IEnumerable<T> nodes) where T : class {
        foreach (var n in nodes) {
            yield return n;
            var children = n switch {
                RackPlace p => (IEnumerable<T>)(object)p.Children,
                LocationTreeNode t => (IEnumerable<T>)(object)t.Children,
                _ => Enumerable.Empty<T>(),
            };
            foreach (var c in Flatten(children)) yield return c;
        }
    }

    private static string ShortPath(LocationTreeNode n) {
        var parts = new List<string>();
        // Walks up until main stock or the top, so Main › A › A1 becomes "A › A1".
        for (var x = n; x != null && !x.IsMainStock; x = x.Parent) parts.Insert(0, x.Name);
        return string.Join(" › ", parts);
    }

    private static string VariantName(ItemsMain? item, string variantId) {
        if (string.IsNullOrEmpty(variantId)) return "";
        var (idx, rest, _) = PelbeVanRackMove.SplitVariant(variantId);
        var v = item?.moredetails?.VariantList?.FirstOrDefault(x => x.VIdx == idx);
        // "VType: VName" when a type is set, VName alone otherwise, and "Variant idx" when the
        // variant isn't found.
        var name = v == null ? $"Variant {idx}" : string.IsNullOrWhiteSpace(v.VType) ? v.VName : v.VType + ": " + v.VName;
        return rest.Length > 0 ? name + " · " + rest : name;
    }

    private static Dictionary<string, string> BuildSearchCaps(HashSet<string> uids) {
        try {
            // One entry per item UID, joining its distinct search captions with "|"; any failure
            // gives an empty dictionary.
            return ItemsModel._itemList.ItemSearchList.Where(x => uids.Contains(x.UID)).GroupBy(x => x.UID)
                .ToDictionary(g => g.Key, g => string.Join("|", g.Select(x => x.ItemSearchCaps).Distinct()));
        } catch { return new Dictionary<string, string>(); }
    }
}
