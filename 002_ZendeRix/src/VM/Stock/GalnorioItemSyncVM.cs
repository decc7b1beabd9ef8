/*
 * Keeps a local product list in step with the Galnorio catalogue and shows the result in three
 * filtered views. A pull reads the remote catalogue page by page into a cached row list. Each
 * product is matched to a local item from the static ItemsModel list. ApplyFilter then rebuilds
 * the bound Rows from that cache or, for the NonSynced view, from local items that have no
 * Galnorio id. Push paths turn local items into upsert requests, send them in batches and write
 * returned ids back to the items, while link, unlink and create paths edit single rows and items
 * in place. Most long operations return early while IsBusy is set, and the constructor starts the
 * first pull without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Stock
{
    public partial class GalnorioItemSyncVM : ObservableObject
    {
        /// <summary>
        /// Shared busy flag. Pull, push, create, link and unlink return early while it is set and
        /// set it for their own duration. Toggling a row's active state uses the row's own
        /// ActiveBusy flag instead, so it does not block on this one.
        /// </summary>
        [ObservableProperty] private bool _isBusy;
        /// <summary>
        /// Progress and outcome text. Each step overwrites it, so only the latest message is
        /// visible.
        /// </summary>
        [ObservableProperty] private string _statusText = "";
        /// <summary>
        /// Linked, unlinked and missing counts are set only by RecountLinkBuckets, which counts the
        /// visible Rows and not the whole pulled list.
        /// </summary>
        [ObservableProperty] private int _linkedCount;
        [ObservableProperty] private int _unlinkedCount;
        [ObservableProperty] private int _missingOnPelbevanCount;
        /// <summary>
        /// Expected to hold "Synced", "NonSynced" or "InGalnorio". In ApplyFilter, any value other
        /// than the first two shows all pulled rows.
        /// </summary>
        [ObservableProperty] private string _viewMode = "Synced";

        /// <summary>
        /// Rows from the last pull, linked or not. PullAsync clears it before the first page, so a
        /// pull that fails on a later page leaves only the pages read so far here. Rows is then not
        /// rebuilt from them.
        /// </summary>
        private readonly List<GalnorioSyncProductRow> _galnorioRows = new();
        /// <summary>
        /// Set only after every page of a pull has been read. SetViewModeAsync uses it to decide
        /// whether the Synced and InGalnorio views still need a first pull.
        /// </summary>
        private bool _hasPulled;

        /// <summary>
        /// Each change re-runs ApplyFilter at once through OnSearchTextChanged.
        /// </summary>
        [ObservableProperty] private string _searchText = "";

        /// <summary>
        /// The bound list. ApplyFilter clears and refills it, and every row carries this view model
        /// as Parent.
        /// </summary>
        public ObservableCollection<GalnorioSyncProductRow> Rows { get; } = new();

        public GalnorioItemSyncVM()
        {
            // The discarded task lets the constructor return before items are loaded or the pull
            // finishes.
            _ = InitAsync();
        }

        private async Task InitAsync()
        {
            // Local items are loaded only when the list is empty, because FindPelbeVanItem matches
            // pulled products against that list.
            if (ItemsModel._itemList?.ItemList == null || ItemsModel._itemList.ItemList.Count == 0)
                await PelbeVanItemHelper.LoadItems();
            // PullAsync runs the same empty-list check. Once the load above has filled the list,
            // it is not loaded a second time.
            await PullAsync();
        }

        /// <summary>
        /// Read-only flags for view bindings. They have no setters, so OnViewModeChanged raises
        /// their change notifications.
        /// </summary>
        public bool IsSyncedView => ViewMode == "Synced";
        public bool IsNonSyncedView => ViewMode == "NonSynced";
        public bool IsInGalnorioView => ViewMode == "InGalnorio";

        /// <summary>
        /// Called by the generated ViewMode setter after the value changes, so the three flags are
        /// re-read with the new mode.
        /// </summary>
        partial void OnViewModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsSyncedView));
            OnPropertyChanged(nameof(IsNonSyncedView));
            OnPropertyChanged(nameof(IsInGalnorioView));
        }

        partial void OnSearchTextChanged(string value) => ApplyFilter();

        /// <summary>
        /// Each command property builds a new command object every time it is read, because the
        /// bodies are expression-bodied getters.
        /// </summary>
        public IAsyncCommand PullCommand => new RelayCommandAsync(async _ => await PullAsync());
        public IAsyncCommand PushAllCommand => new RelayCommandAsync(async _ => await PushAllAsync());
        public IAsyncCommand PushNonSyncedCommand => new RelayCommandAsync(async _ => await PushNonSyncedAsync());
        public IAsyncCommand CreateAllUnlinkedCommand => new RelayCommandAsync(async _ => await CreateAllUnlinkedAsync());
        public IAsyncCommand ShowSyncedCommand => new RelayCommandAsync(async _ => await SetViewModeAsync("Synced"));
        public IAsyncCommand ShowNonSyncedCommand => new RelayCommandAsync(async _ => await SetViewModeAsync("NonSynced"));
        public IAsyncCommand ShowInGalnorioCommand => new RelayCommandAsync(async _ => await SetViewModeAsync("InGalnorio"));
        /// <summary>
        /// Parameters that are not sync rows are ignored.
        /// </summary>
        public IAsyncCommand ToggleActiveCommand =>
            new RelayCommandAsync(async p => { if (p is GalnorioSyncProductRow row) await ToggleActiveAsync(row); });

        public IAsyncCommand PushSelectedCommand =>
            new RelayCommandAsync(async _ => await PushSelectedNonSyncedAsync());
        public ICommand SelectAllNonSyncedCommand => new RelayCommand(_ => SetAllSelected(true), (Func<object, bool>)null);
        public ICommand ClearSelectionCommand => new RelayCommand(_ => SetAllSelected(false), (Func<object, bool>)null);

        /// <summary>
        /// Only rows built from local items (FromGalnorio false) are ticked or cleared, and only
        /// those currently in Rows. Pulled rows keep their IsSelected value.
        /// </summary>
        private void SetAllSelected(bool value)
        {
            foreach (var r in Rows)
                if (!r.FromGalnorio) r.IsSelected = value;
        }

        /// <summary>
        /// The raw parameter is passed on, and OnMatchSelected does the type check.
        /// </summary>
        public ICommand MatchPelbeVanItemCommand =>
            new RelayCommandAsync(async p => await OnMatchSelected(p));

        public ICommand CreateItemCommand =>
            new RelayCommandAsync(async p =>
            {
                if (p is GalnorioSyncProductRow row) await CreateItemFromGalnorioAsync(row);
            });

        /// <summary>
        /// Editing only flips the row flag. A successful link or single create clears it again.
        /// </summary>
        public ICommand BeginEditLinkCommand =>
            new RelayCommand(p => { if (p is GalnorioSyncProductRow row) row.IsEditingLink = true; }, (Func<object, bool>)null);
        public ICommand CancelEditLinkCommand =>
            new RelayCommand(p => { if (p is GalnorioSyncProductRow row) row.IsEditingLink = false; }, (Func<object, bool>)null);

        public ICommand UnlinkItemCommand =>
            new RelayCommandAsync(async p => { if (p is GalnorioSyncProductRow row) await UnlinkItemAsync(row); });

        /// <summary>
        /// Reads the remote catalogue through a cursor, making at most 50 list calls. The do-while
        /// runs with safety 0 to 49, and after the 50th call the pre-increment reaches 50 and the
        /// loop stops. Each product becomes a row matched against the local list.
        /// </summary>
        public async Task PullAsync()
        {
            // A second pull while busy returns silently and leaves the status text alone.
            if (IsBusy) return;
            IsBusy = true;
            StatusText = "Pulling from Galnorio…";
            try
            {
                // Local items must be present before FindPelbeVanItem runs for each product.
                if (ItemsModel._itemList?.ItemList == null || ItemsModel._itemList.ItemList.Count == 0)
                    await PelbeVanItemHelper.LoadItems();

                _galnorioRows.Clear();

                // A null cursor asks for the first page.
                string? cursor = null;
                int safety = 0;
                do
                {
                    var call = await Helper.GalnorioHelper.ListProductsAsync(cursor, 200);
                    if (!call.Ok || call.Data is null)
                    {
                        // Returning here still runs the finally block, so IsBusy is reset.
                        // _hasPulled keeps its old value.
                        StatusText = $"Pull failed: {call.Status} {call.Error}";
                        return;
                    }

                    foreach (var p in call.Data.Products)
                    {
                        // Found by UID first, then by stored Galnorio id. A null result makes the
                        // row unlinked.
                        var matched = FindPelbeVanItem(p);
                        // Nulls become "" and a null Mrp is parsed as "0". CategoryPath drops
                        // blank parts: "Food", "", "Snacks" gives "Food › Snacks". A variant with
                        // Type "Size", Name "L" and Price 120 reads "Size/L ₹120.00", or "L
                        // ₹120.00" when its Type is blank, and variants are joined with " · ".
                        _galnorioRows.Add(new GalnorioSyncProductRow
                        {
                            Parent         = this,
                            FromGalnorio    = true,
                            GalnorioId      = p.Id,
                            Name           = p.Name,
                            Description    = p.Description ?? "",
                            ImageUrl       = Helper.GalnorioHelper.AbsoluteUrl(p.ImageUrl),
                            Price          = DecimalString.ParseOrZero(p.Price),
                            Mrp            = DecimalString.ParseOrZero(p.Mrp ?? "0"),
                            TaxPercent     = DecimalString.ParseOrZero(p.TaxPercent),
                            Stock          = p.Stock,
                            IsActive       = p.IsActive,
                            PelbevanProductId = p.PelbevanProductId ?? "",
                            PelbeVanItemUid   = matched?.uidx ?? "",
                            PelbeVanItemName  = matched?.Name ?? "",
                            CategoryName    = p.CategoryName ?? "",
                            MainCategoryName = p.MainCategoryName ?? "",
                            SubCategoryName  = p.SubCategoryName ?? "",
                            CategoryPath     = JoinNonEmpty(" › ", p.CategoryName, p.MainCategoryName, p.SubCategoryName),
                            AllowOutOfStockSale = p.AllowOutOfStockSale,
                            IsLinked       = matched != null,
                            VariantCount   = p.Variants?.Count ?? 0,
                            VariantSummary = p.Variants is null ? "" :
                                string.Join(" · ", p.Variants.Select(v =>
                                    string.IsNullOrWhiteSpace(v.Type)
                                        ? $"{v.Name} ₹{v.Price:N2}"
                                        : $"{v.Type}/{v.Name} ₹{v.Price:N2}")),
                        });
                    }
                    // A blank NextCursor ends the loop. Otherwise the next call continues from
                    // this cursor.
                    cursor = call.Data.NextCursor;
                    if (string.IsNullOrWhiteSpace(cursor)) break;
                } while (++safety < 50);

                // Reached only when the loop ends by a blank cursor or by the 50-call cap, not
                // after a failed page or an exception.
                _hasPulled = true;
                // Rebuilds Rows for the current view and replaces the "Pulling" text with a count.
                ApplyFilter();
            }
            catch (Exception ex)
            {
                // On an exception, the rows already added stay in _galnorioRows but Rows is not
                // rebuilt.
                StatusText = "Pull failed: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        private async Task SetViewModeAsync(string mode)
        {
            // Set first, so that the change notifications fire and the ApplyFilter at the end of
            // PullAsync reads the new mode.
            ViewMode = mode;
            // Synced and InGalnorio read the pulled rows, so they trigger a first pull. NonSynced
            // is built from local items and never needs one. While busy, the existing rows are
            // only re-filtered.
            if ((mode == "Synced" || mode == "InGalnorio") && !_hasPulled && !IsBusy)
            {
                await PullAsync();
                return;
            }
            ApplyFilter();
        }

        /// <summary>
        /// Rebuilds Rows from scratch on each call. NonSynced rows are created anew every time, so
        /// ticks on them do not carry over to a later filter run, such as after a search change.
        /// </summary>
        private void ApplyFilter()
        {
            Rows.Clear();

            // Synced keeps linked pulled rows, NonSynced uses rows built from local items, and any
            // other mode uses every pulled row.
            IEnumerable<GalnorioSyncProductRow> src =
                ViewMode == "NonSynced" ? (IEnumerable<GalnorioSyncProductRow>)BuildNonSyncedRows() :
                ViewMode == "Synced"    ? _galnorioRows.Where(r => r.IsLinked) :
                                          _galnorioRows;

            // The search narrows whichever source was picked, so it applies in all three views.
            src = ApplySearch(src);

            foreach (var r in src) Rows.Add(r);

            string what = ViewMode == "NonSynced"
                ? $"non-synced item(s)"
                : ViewMode == "Synced" ? "synced item(s)" : "item(s) in Galnorio";
            var filterTag = string.IsNullOrWhiteSpace(SearchText)
                ? ""
                : $" matching \"{SearchText.Trim()}\"";
            // With 12 rows in the Synced view and search text " tea ", this reads 12 synced
            // item(s) matching "tea".
            StatusText = $"{Rows.Count} {what}{filterTag}";
            // The counts are taken from the filtered Rows, so they follow both the view and the
            // search.
            RecountLinkBuckets();
        }

        /// <summary>
        /// A row passes if the trimmed text appears, ignoring case, in its name, linked item name,
        /// Galnorio id or Pelbevan product id. Null fields count as no match. The filter is lazy
        /// and runs when ApplyFilter enumerates it.
        /// </summary>
        private IEnumerable<GalnorioSyncProductRow> ApplySearch(IEnumerable<GalnorioSyncProductRow> src)
        {
            var q = (SearchText ?? "").Trim();
            if (q.Length == 0) return src;
            return src.Where(r =>
                (r.Name?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.PelbeVanItemName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.GalnorioId?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (r.PelbevanProductId?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        /// <summary>
        /// Lists local items that have a Galnorio block but no Galnorio id. Items without a Galnorio
        /// block never appear here.
        /// </summary>
        private List<GalnorioSyncProductRow> BuildNonSyncedRows()
        {
            var nonSynced = ItemsModel._itemList?.ItemList
                    ?.Where(x => x?.moredetails?.ecom?.Galnorio != null
                              && string.IsNullOrWhiteSpace(x.moredetails.ecom.Galnorio.id))
                    .ToList()
                ?? new List<ItemsMain>();

            var rows = new List<GalnorioSyncProductRow>(nonSynced.Count);
            foreach (var it in nonSynced)
            {
                var w = it.moredetails.ecom.Galnorio;
                // Counts distinct VType|VName pairs among the search-list entries for this item,
                // ignoring case. "Size|L", "size|l" and "Size|M" give 2. Any exception in the
                // lookup leaves the count at 0.
                int varCount = 0;
                try
                {
                    varCount = ItemsModel._itemList?.ItemSearchList?
                        .Where(x => x.UID == it.uidx && x.IsVariant && x.Variant is not null)
                        .Select(x => $"{x.Variant.VType}|{x.Variant.VName}")
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count() ?? 0;
                }
                catch { }
                // Galnorio price and MRP win only when above zero. With w.Price 0 and
                // SellingPriceWtax 118, Price is 118. Stock is always 0 for these rows.
                rows.Add(new GalnorioSyncProductRow
                {
                    VariantCount = varCount,
                    Parent      = this,
                    FromGalnorio = false,
                    GalnorioId   = "",
                    Name        = string.IsNullOrWhiteSpace(w.name) ? it.Name : w.name,
                    ImageUrl    = Helper.GalnorioHelper.AbsoluteUrl(w.ImageUrl),
                    Price       = (decimal)(w.Price > 0 ? w.Price : it.SellingPriceWtax),
                    Mrp         = (decimal)(w.Mrp   > 0 ? w.Mrp   : it.MRP),
                    Stock       = 0,
                    IsActive    = w.Allow,
                    PelbevanProductId = it.uidx,
                    PelbeVanItemUid   = it.uidx,
                    PelbeVanItemName  = it.Name,
                    IsLinked       = false,
                });
            }
            return rows;
        }

        /// <summary>
        /// A UID match wins even if that item stores a different Galnorio id. Matching by id needs a
        /// non-blank stored id, so a blank id never matches.
        /// </summary>
        private static ItemsMain? FindPelbeVanItem(GalnorioProductListItem p)
        {
            // With no local list, nothing matches and the pulled row is shown as unlinked.
            var list = ItemsModel._itemList?.ItemList;
            if (list is null) return null;
            if (!string.IsNullOrWhiteSpace(p.PelbevanProductId))
            {
                // The uid comparison is exact and case-sensitive.
                var byUid = list.FirstOrDefault(x => x?.uidx == p.PelbevanProductId);
                if (byUid is not null) return byUid;
            }
            // Fallback: the first local item whose stored Galnorio id equals the product id.
            return list.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x?.moredetails?.ecom?.Galnorio?.id)
                                         && x.moredetails.ecom.Galnorio.id == p.Id);
        }

        /// <summary>
        /// Trims each part and drops null or blank ones before joining. If all parts are blank, the
        /// result is "".
        /// </summary>
        private static string JoinNonEmpty(string sep, params string?[] parts) =>
            string.Join(sep, parts.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));

        /// <summary>
        /// Flips one product's active state remotely. The per-row ActiveBusy flag blocks repeat
        /// clicks on the same row only, so this can run during a pull or on several rows at once.
        /// </summary>
        private async Task ToggleActiveAsync(GalnorioSyncProductRow row)
        {
            if (row is null || row.ActiveBusy) return;
            var newState = !row.IsActive;
            row.ActiveBusy = true;
            StatusText = newState ? $"Activating '{row.Name}' on Galnorio…"
                                  : $"Hiding '{row.Name}' on Galnorio…";
            try
            {
                // Both ids are sent. For rows built from local items, GalnorioId is "".
                var call = await Helper.GalnorioHelper.SetProductActiveAsync(
                    row.GalnorioId, row.PelbevanProductId, newState);
                if (call.Ok && call.Data?.Ok == true)
                {
                    // The state comes from the response rather than from newState, so the row
                    // shows what the server reports.
                    row.IsActive = call.Data!.IsActive;
                    StatusText = $"'{row.Name}' is now {(row.IsActive ? "active" : "hidden")} on Galnorio.";
                }
                else
                {
                    // On failure, IsActive keeps its old value. The response's own error is
                    // preferred over the transport error.
                    StatusText = $"Couldn't update '{row.Name}': {call.Data?.Error ?? call.Error}";
                }
            }
            catch (Exception ex)
            {
                StatusText = "Update failed: " + ex.Message;
            }
            finally { row.ActiveBusy = false; }
        }

        /// <summary>
        /// Overwrites the whole remote catalogue after a Yes answer. IsBusy is checked only before
        /// the dialog, and a No answer returns without changing the status.
        /// </summary>
        public async Task PushAllAsync()
        {
            if (IsBusy) return;
            var confirm = await MessageBox2.GetService().ShowMD(
                "Push ALL items to GalnoRio?\n\n" +
                "This overwrites the entire GalnoRio catalogue from PelbeVan. Any products, "
              + "edits or images that exist only on GalnoRio will be lost.\n\n"
              + "Tip: use “Push non-synced items” to safely publish only the items that "
              + "were never pushed.",
                "Overwrite GalnoRio catalogue?",
                Constants.MessageBoxButton.YesNo,
                Constants.MessageBoxImage.Exclamation);
            if (confirm != Constants.MessageBoxResult.Yes) return;

            await PushItemsAsync(onlyNonSynced: false);
        }

        /// <summary>
        /// Pushes items with no Galnorio id, without asking for confirmation.
        /// </summary>
        public async Task PushNonSyncedAsync()
        {
            if (IsBusy) return;
            await PushItemsAsync(onlyNonSynced: true);
        }

        private async Task PushItemsAsync(bool onlyNonSynced)
        {
            if (ItemsModel._itemList?.ItemList == null || ItemsModel._itemList.ItemList.Count == 0)
                await cs.PelbeVanItemHelper.LoadItems();
            // Only items with a Galnorio block are pushed. With onlyNonSynced, the item must also
            // have no Galnorio id.
            var pool = ItemsModel._itemList?.ItemList
                ?.Where(x => x?.moredetails?.ecom?.Galnorio != null
                          && (!onlyNonSynced || string.IsNullOrWhiteSpace(x.moredetails.ecom.Galnorio.id)))
                .ToList()
                ?? new List<ItemsMain>();
            // The label is used only in the status messages of PushPoolAsync.
            await PushPoolAsync(pool, onlyNonSynced ? "non-synced" : "all");
        }

        /// <summary>
        /// Collects uids from ticked, locally built rows that are currently in Rows. The set
        /// ignores case, so duplicates and case variants collapse, and blank uids are dropped.
        /// </summary>
        public async Task PushSelectedNonSyncedAsync()
        {
            if (IsBusy) return;
            var uids = Rows
                .Where(r => r.IsSelected && !r.FromGalnorio)
                .Select(r => r.PelbeVanItemUid)
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (uids.Count == 0)
            {
                StatusText = "No items selected — tick the items you want to upload.";
                return;
            }
            if (ItemsModel._itemList?.ItemList == null || ItemsModel._itemList.ItemList.Count == 0)
                await cs.PelbeVanItemHelper.LoadItems();
            // Items are picked by uid, ignoring case. Items without a Galnorio block are dropped
            // even when they are ticked.
            var pool = ItemsModel._itemList?.ItemList
                ?.Where(x => x?.moredetails?.ecom?.Galnorio != null && uids.Contains(x.uidx))
                .ToList()
                ?? new List<ItemsMain>();
            await PushPoolAsync(pool, "selected");
        }

        /// <summary>
        /// Does the actual push for every push path. It sets IsBusy itself without checking it,
        /// because the callers check first. The settings check and the empty checks sit inside the
        /// try, so each early return still clears IsBusy.
        /// </summary>
        private async Task PushPoolAsync(List<ItemsMain> pool, string kindLabel)
        {
            IsBusy = true;
            StatusText = $"Pushing {kindLabel} items to Galnorio…";
            try
            {
                if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable)
                {
                    StatusText = "Galnorio is disabled in settings — cannot push.";
                    return;
                }

                if (pool == null || pool.Count == 0)
                {
                    StatusText = $"No {kindLabel} items to push.";
                    return;
                }

                // Keep the original ItemsMain alongside each payload so the returned
                // product id can be written back to the right local row afterwards.
                var byUid = new Dictionary<string, ItemsMain>(pool.Count);
                var requests = new List<GalnorioProductPushRequest>(pool.Count);
                foreach (var item in pool)
                {
                    // Requests are built one at a time. An item whose builder returns null is
                    // skipped and is not counted in total.
                    var req = await item.BuildGalnorioPushRequestAsync();
                    if (req is null) continue;
                    // Keyed by uidx. If two pool items share a uid, the later one wins here, but
                    // both requests are still sent.
                    byUid[item.uidx] = item;
                    requests.Add(req);
                }

                if (requests.Count == 0)
                {
                    StatusText = "No items to push.";
                    return;
                }

                int ok = 0, fail = 0;
                int total = requests.Count;

                // Push in batches and show progress between HTTP rounds.
                const int batchSize = 200;
                var failures = new List<(string PelbevanUid, string Reason)>();

                // With 450 requests, the batches cover 0–199, 200–399 and 400–449, and the last
                // status reads "Pushing 401–450 of 450…".
                for (int start = 0; start < total; start += batchSize)
                {
                    // GetRange copies the slice, so the batch request does not depend on later
                    // changes to the list.
                    var batch = requests.GetRange(start, Math.Min(batchSize, total - start));
                    StatusText = $"Pushing {start + 1}–{start + batch.Count} of {total}…";

                    var bulkReq = new GalnorioBulkProductPushRequest { Products = batch };
                    var call = await Helper.GalnorioHelper.BulkUpsertProductsAsync(bulkReq);

                    if (!call.Ok || call.Data is null)
                    {
                        // Whole batch failed — count every row toward Failed.
                        var reason = $"HTTP {call.Status}: {call.Error ?? "(no body)"}";
                        // Each request in the batch is labelled with the local item's name when
                        // its uid is known, else with the request's own name.
                        foreach (var r in batch)
                        {
                            fail++;
                            byUid.TryGetValue(r.PelbevanUid, out var orig);
                            failures.Add((orig?.Name ?? r.Name, reason));
                        }
                        continue;
                    }

                    // Ok and failed counts follow the returned results list, one step per result.
                    // A result without an id is a failure even if Ok is set.
                    foreach (var per in call.Data.Results)
                    {
                        byUid.TryGetValue(per.PelbevanUid ?? "", out var orig);
                        var label = orig?.Name ?? per.PelbevanUid ?? "(unknown)";

                        if (!per.Ok || string.IsNullOrWhiteSpace(per.Id))
                        {
                            fail++;
                            failures.Add((label, per.Error ?? "Cloud rejected the row"));
                            continue;
                        }
                        // A result whose uid maps to no pool item counts as ok, with nothing
                        // written locally.
                        if (orig is null) { ok++; continue; }

                        try
                        {
                            if (orig.moredetails?.ecom?.Galnorio is null) { ok++; continue; }
                            // The returned id, and the slug when one is given, are written onto
                            // the local item and saved. Only an exception from the save moves the
                            // row to failed.
                            orig.moredetails.ecom.Galnorio.id = per.Id;
                            if (!string.IsNullOrWhiteSpace(per.Slug))
                                orig.moredetails.ecom.Galnorio.Slug = per.Slug;
                            await orig.UpdateToDB(false, false);
                            ok++;
                        }
                        catch (Exception saveEx)
                        {
                            fail++;
                            failures.Add((label, "Local save failed: " + saveEx.Message));
                        }
                    }
                }

                StatusText = $"Push complete · {ok} ok · {fail} failed";
                // The local items are reloaded before ApplyFilter, so a rebuilt NonSynced view
                // reads the newly written ids. The pulled rows are not refreshed here.
                await cs.PelbeVanItemHelper.LoadItems();
                await ShowPushResultAsync(total, ok, fail, failures);
                ApplyFilter();
            }
            catch (Exception ex)
            {
                StatusText = "Push failed: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// The tuple's first element holds the label the caller built, which is the item name when
        /// it is known, not a uid.
        /// </summary>
        private static async Task ShowPushResultAsync(
            int total, int ok, int fail,
            List<(string PelbevanUid, string Reason)> failures)
        {
            if (total == 0) return;

            // With no failures, a plain success box is shown and not awaited.
            if (fail == 0)
            {
                MessageBox2.GetService().ShowS(
                    $"Pushed {ok} of {total} item(s) to Galnorio.",
                    "Galnorio push"
                );
                return;
            }

            // Show up to 20 named failures so the user can zoom in without bloating the box.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Pushed {ok} of {total} item(s).");
            sb.AppendLine($"{fail} failed:");
            sb.AppendLine();
            // With 25 failures, 20 lines are listed followed by "… and 5 more."
            var shown = Math.Min(failures.Count, 20);
            for (int i = 0; i < shown; i++)
            {
                var f = failures[i];
                sb.AppendLine($"• {f.PelbevanUid} — {f.Reason}");
            }
            if (failures.Count > shown)
                sb.AppendLine($"… and {failures.Count - shown} more.");

            await MessageBox2.GetService().ShowMD(
                sb.ToString(), "Galnorio push — partial failure",
                Constants.MessageBoxButton.OK,
                Constants.MessageBoxImage.Exclamation
            );
        }

        // ── Match / Create / Unlink ─────────────────────────────────────────────

        private async Task OnMatchSelected(object? parameter)
        {
            // The picked item comes from the row's PickedPelbeVanItem, not from the command
            // parameter.
            if (parameter is not GalnorioSyncProductRow row) return;
            var chosen = row.PickedPelbeVanItem;
            if (chosen is null || string.IsNullOrWhiteSpace(chosen.uidx)) return;
            // The finally block clears the pick even when linking returns early or throws, so the
            // picker resets after each attempt.
            try { await LinkItemByUidAsync(row, chosen.uidx); }
            finally { row.PickedPelbeVanItem = null; }
        }

        /// <summary>
        /// Creates a local item from one unlinked pulled row and links it. Linked rows are refused
        /// with a notice. Stock is written as an invariant string, so 12 becomes "12".
        /// </summary>
        public async Task CreateItemFromGalnorioAsync(GalnorioSyncProductRow row)
        {
            if (IsBusy || row is null) return;
            if (row.IsLinked)
            {
                MessageBox2.GetService().ShowN("Already linked — use Change link instead.", "Galnorio");
                return;
            }

            IsBusy = true;
            StatusText = "Creating PelbeVan item for '" + row.Name + "'…";
            try
            {
                var fresh = new ItemsMain
                {
                    Name          = row.Name,
                    Description   = row.Description ?? "",
                    SellingPriceWtax = (double)row.Price,
                    MRP           = (double)row.Mrp,
                    VAT           = (double)row.TaxPercent,
                    Quantityin    = row.Stock.ToString(CultureInfo.InvariantCulture),
                    Category      = row.CategoryName ?? "",
                    main          = row.MainCategoryName ?? "",
                    sub           = row.SubCategoryName ?? "",
                };
                fresh.moredetails.ecom.Galnorio.id       = row.GalnorioId;
                fresh.moredetails.ecom.Galnorio.name     = row.Name;
                fresh.moredetails.ecom.Galnorio.Allow    = true;
                fresh.moredetails.ecom.Galnorio.ImageUrl = row.ImageUrl ?? "";
                fresh.moredetails.ecom.Galnorio.Desc     = row.Description ?? "";

                // SaveToDB returns the new uid. A blank result or the text "Failed" is treated as
                // failure.
                var saved = await fresh.SaveToDB(true, true);
                if (string.IsNullOrWhiteSpace(saved) || saved == "Failed")
                {
                    StatusText = "Create failed.";
                    MessageBox2.GetService().ShowE("Could not create PelbeVan item.", "Galnorio");
                    return;
                }

                // The row is updated in place and Rows is not rebuilt, so it stays in the current
                // view until the next filter run. The counts are refreshed right away.
                row.PelbeVanItemUid  = saved;
                row.PelbeVanItemName = fresh.Name;
                row.IsLinked      = true;
                row.IsEditingLink = false;
                RecountLinkBuckets();
                StatusText = $"Created PelbeVan item '{fresh.Name}' (UID {saved}).";
                MessageBox2.GetService().ShowS(
                    $"'{fresh.Name}' created and linked.",
                    "Galnorio");
            }
            catch (Exception ex)
            {
                StatusText = "Create failed: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Links a pulled row to the local item with exactly this uid. It checks IsBusy and the uid
        /// before loading items, and returns with a notice when no item matches.
        /// </summary>
        public async Task LinkItemByUidAsync(GalnorioSyncProductRow row, string uid)
        {
            if (IsBusy || row is null || string.IsNullOrWhiteSpace(uid)) return;
            if (ItemsModel._itemList?.ItemList == null || ItemsModel._itemList.ItemList.Count == 0)
                await PelbeVanItemHelper.LoadItems();

            var list    = ItemsModel._itemList?.ItemList ?? new List<ItemsMain>();
            var chosen  = list.FirstOrDefault(x => x?.uidx == uid);
            if (chosen == null)
            {
                MessageBox2.GetService().ShowN("No PelbeVan item with that UID — pick from the dropdown.", "Galnorio");
                return;
            }

            IsBusy = true;
            StatusText = $"Linking '{chosen.Name}' to Galnorio '{row.Name}'…";
            try
            {
                // Any other local item holding this Galnorio id is cleared and hidden first, so one
                // Galnorio product stays linked to at most one local item. The chosen item's
                // previous Galnorio id is overwritten below.
                foreach (var other in list)
                {
                    if (other == null || other.uidx == chosen.uidx) continue;
                    if (other.moredetails?.ecom?.Galnorio?.id == row.GalnorioId)
                    {
                        other.moredetails.ecom.Galnorio.id    = "";
                        other.moredetails.ecom.Galnorio.Allow = false;
                        await other.UpdateToDB(false, false);
                    }
                }

                // The chosen item's Galnorio id, name and Allow flag are replaced and saved. Items
                // cleared in the loop above stay cleared even if this save fails.
                chosen.moredetails.ecom.Galnorio.id    = row.GalnorioId;
                chosen.moredetails.ecom.Galnorio.name  = row.Name;
                chosen.moredetails.ecom.Galnorio.Allow = true;
                var saved = await chosen.UpdateToDB(false, false);
                if (!saved)
                {
                    StatusText = "Link failed.";
                    MessageBox2.GetService().ShowE("Could not save link.", "Galnorio");
                    return;
                }

                // Only this row is updated. Rows is not rebuilt, so a view change or search is
                // needed before the row moves between views.
                row.PelbeVanItemUid  = chosen.uidx;
                row.PelbeVanItemName = chosen.Name;
                row.IsLinked      = true;
                row.IsEditingLink = false;
                RecountLinkBuckets();
                StatusText = $"Linked '{chosen.Name}' ↔ Galnorio '{row.Name}'.";
            }
            catch (Exception ex)
            {
                StatusText = "Link failed: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Clears the Galnorio id and Allow flag on the row's linked local item. It returns
        /// silently when busy, unlinked, missing a uid, or when no local item has that uid
        /// (compared exactly).
        /// </summary>
        public async Task UnlinkItemAsync(GalnorioSyncProductRow row)
        {
            if (IsBusy || row is null || !row.IsLinked) return;
            if (string.IsNullOrWhiteSpace(row.PelbeVanItemUid)) return;
            var item = ItemsModel._itemList?.ItemList?
                .FirstOrDefault(x => x?.uidx == row.PelbeVanItemUid);
            if (item == null) return;

            IsBusy = true;
            StatusText = $"Unlinking '{item.Name}'…";
            try
            {
                item.moredetails.ecom.Galnorio.id    = "";
                item.moredetails.ecom.Galnorio.Allow = false;
                var saved = await item.UpdateToDB(false, false);
                if (!saved) { StatusText = "Unlink failed."; return; }

                // The row's link fields are reset only after a successful save. On failure, the
                // row still shows the old link.
                row.PelbeVanItemUid  = "";
                row.PelbeVanItemName = "";
                row.IsLinked      = false;
                RecountLinkBuckets();
                StatusText = $"Unlinked '{item.Name}'.";
            }
            catch (Exception ex)
            {
                StatusText = "Unlink failed: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Bulk-create a PelbeVan item for every row that isn't linked yet.
        /// Asks for confirmation with the actual unlinked count, keeps going when a
        /// single row fails, and reports created / failed counts at the end.
        /// </summary>
        public async Task CreateAllUnlinkedAsync()
        {
            if (IsBusy) return;
            // Rows is the source, not _galnorioRows, so the current view and search decide which
            // rows are created. The confirmation comes before IsBusy is set.
            var unlinked = Rows.Where(r => !r.IsLinked).ToList();
            if (unlinked.Count == 0)
            {
                StatusText = "Nothing to create — every Galnorio row is already linked.";
                return;
            }
            var confirm = await MessageBox2.GetService().ShowMD(
                $"Create {unlinked.Count} new PelbeVan item(s) from the unlinked Galnorio products?",
                "Bulk create",
                Constants.MessageBoxButton.YesNo,
                Constants.MessageBoxImage.Question);
            if (confirm != Constants.MessageBoxResult.Yes) return;

            IsBusy = true;
            int ok = 0, fail = 0;
            try
            {
                // Reload the local items list if it is empty.
                if (ItemsModel._itemList?.ItemList == null || ItemsModel._itemList.ItemList.Count == 0)
                    await PelbeVanItemHelper.LoadItems();

                int total = unlinked.Count;
                for (int i = 0; i < total; i++)
                {
                    var row = unlinked[i];
                    try
                    {
                        var fresh = new ItemsMain
                        {
                            Name           = row.Name,
                            Description    = row.Description ?? "",
                            SellingPriceWtax = (double)row.Price,
                            MRP            = (double)row.Mrp,
                            VAT            = (double)row.TaxPercent,
                            Quantityin     = row.Stock.ToString(CultureInfo.InvariantCulture),
                            Category       = row.CategoryName ?? "",
                            main           = row.MainCategoryName ?? "",
                            sub            = row.SubCategoryName ?? "",
                        };
                        fresh.moredetails.ecom.Galnorio.id               = row.GalnorioId;
                        fresh.moredetails.ecom.Galnorio.name             = row.Name;
                        fresh.moredetails.ecom.Galnorio.Allow            = true;
                        fresh.moredetails.ecom.Galnorio.ImageUrl         = row.ImageUrl ?? "";
                        fresh.moredetails.ecom.Galnorio.Desc             = row.Description ?? "";
                        // The bulk path also copies AllowOutOfStockSale into the new item's
                        // Galnorio block.
                        fresh.moredetails.ecom.Galnorio.AllowOutOfStockSale = row.AllowOutOfStockSale;

                        // The same failure rule as single create applies: a blank result or
                        // "Failed" counts as failed and the loop moves on.
                        var saved = await fresh.SaveToDB(false, true);
                        if (string.IsNullOrWhiteSpace(saved) || saved == "Failed")
                        {
                            fail++;
                            continue;
                        }
                        row.PelbeVanItemUid  = saved;
                        row.PelbeVanItemName = fresh.Name;
                        row.IsLinked      = true;
                        ok++;

                        // Throttle status updates to every 10th row.
                        if ((i % 10) == 0)
                            StatusText = $"Creating {i + 1}/{total} (OK {ok}, failed {fail})…";
                    }
                    catch (Exception)
                    {
                        fail++;
                        // Don't break the whole loop — keep going so one bad row can't sink
                        // the rest. The failure count is shown in the final summary.
                    }
                }

                // One reload at the end brings the new items into the local list used by matching
                // and by the NonSynced view.
                await PelbeVanItemHelper.LoadItems();
                RecountLinkBuckets();
                StatusText = $"Bulk create complete · {ok} created · {fail} failed";
                // The box reports only the created count, while the failed count appears in the
                // status text.
                MessageBox2.GetService().ShowS(
                    $"{ok} item(s) created and linked.",
                    "Galnorio"
                );
            }
            catch (Exception ex)
            {
                StatusText = "Bulk create failed: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Counts only the visible Rows. With 30 rows and 22 linked, the counts are 22 linked, 8
        /// unlinked and 8 missing, because the missing count always copies the unlinked count.
        /// </summary>
        private void RecountLinkBuckets()
        {
            LinkedCount    = Rows.Count(r => r.IsLinked);
            UnlinkedCount  = Rows.Count(r => !r.IsLinked);
            MissingOnPelbevanCount = UnlinkedCount;
        }
    }
}
