/*
 * Pulls the PelneNex website's products, gift boxes and brands into Rows (one per variant) and
 * Products (those rows grouped per product). It links them to local PelbeVan items, creates local
 * items from website products, and sends local items, prices and stock to the website. Each
 * command built in the constructor runs one async handler. Handlers that change links or items
 * then call PelneNexSyncRow.RebuildMatchIndex, RefreshAllMatches and RefreshCounts, in that order,
 * so the index is rebuilt before any product re-reads its match. Link state is written into each
 * item's moredetails and saved through PersistItemMoreDetails, and the local catalogue is read
 * from the static ItemsModel._itemList. The pull, push, add and auto-link handlers return early
 * while IsBusy is set and clear it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using PelbeVan.UI.Items;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using System.Linq;
using System.Windows.Data;
using static ZendeRix.Models.ItemsModel;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.ViewModel.PelneNex;

/// <summary>
/// Screen state for syncing with PelneNex. Rows holds one entry per website variant, and
/// Products groups those rows under their website product or gift box. Both lists are rebuilt on
/// every pull.
/// </summary>
public class PelneNexItemSyncVM : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName lets a setter call this with no argument and raise its own name; derived
    /// values such as IsNotBusy or the counts are raised by passing their names explicitly.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    public ICommand LinkProductCommand { get; }
    public ICommand SelectAllUnlinkedProductsCommand { get; }
    public ICommand ClearProductSelectionCommand { get; }
    public ICommand AddSelectedToPelbeVanCommand { get; }

    /// <summary>
    /// Recounted on every read. The collection does not announce this value itself, so
    /// OnProductChanged raises it whenever any group's IsSelected changes.
    /// </summary>
    public int SelectedProductCount => Products.Count(p => p.IsSelected);

    /// <summary>
    /// Attached to each group when a pull adds it, and detached before Products is cleared, so
    /// groups from an earlier pull stop raising the count.
    /// </summary>
    private void OnProductChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PelneNexSyncProduct.IsSelected))
        {
            OnPropertyChanged(nameof(SelectedProductCount));
        }
    }

    /// <summary>
    /// Creates one local item per ticked website product group, one after another, and then
    /// refreshes matches, counts and the local items tab.
    /// </summary>
    private async Task OnAddSelectedToPelbeVan()
    {
        if (IsBusy) return;

        // A ticked group whose CanSelect is false is left out here, so it is neither counted in
        // the dialog nor created.
        var picked = Products.Where(p => p.IsSelected && p.CanSelect).ToList();
        if (picked.Count == 0)
        {
            StatusText = "Tick the website products to add to PelbeVan first.";
            return;
        }

        // Any answer but Yes cancels, before anything is created or IsBusy is set.
        if (await MessageBox2.GetService().ShowMD(
            $"Add {picked.Count} website product(s) to PelbeVan?\n\n" +
            "Each becomes a PelbeVan item linked to its website product, with its name, prices and image. A product with several variants becomes one item with those " +
            "variants. Nothing is sent to the website. Check their tax, unit and category afterwards.", "Add to PelbeVan",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The two counters also number the progress text. With 3 picked, after one success and one
        // failure the next line reads "Adding 3/3".
        int added = 0, failed = 0;
        string lastError = "";
        try
        {
            IsBusy = true;
            foreach (var product in picked)
            {
                StatusText = $"Adding {added + failed + 1}/{picked.Count}: {product.Name}…";
                // Each product has its own try, so one failure, whether a null result or an
                // exception, is counted and the loop moves on to the next product.
                try
                {
                    if (await PelneNexSync.CreateFromWebsiteProductAsync(product.ToWebsiteProduct()) != null)
                    {
                        added++;
                    }
                    else
                    {
                        failed++;
                        lastError = product.Name + ": could not save the item";
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    lastError = product.Name + ": " + ex.Message;
                }

                // Unticked whatever the outcome, so a failed product has to be ticked again to
                // retry it.
                product.IsSelected = false;
            }

            // The catalogue behind every product's match changed.
            PelneNexSyncRow.RebuildMatchIndex();
            // Runs after the index rebuild above, because each group's RefreshMatch reads that
            // index.
            RefreshAllMatches();
            RefreshCounts();
            // This reloads the local list so the new items appear in the "PelbeVan items" tab.
            LoadPelbevanItems();

            // Only the last error is kept. With several failures, the earlier messages do not
            // reach the status text.
            StatusText = $"Added {added} item(s) to PelbeVan, {failed} failed." + (failed > 0 ? " Last error — " + lastError : "");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Callers rebuild the match index first; this only asks each group to look itself up again.
    /// </summary>
    private void RefreshAllMatches()
    {
        foreach (var product in Products) product.RefreshMatch();
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // An unchanged value raises nothing. A change also raises IsNotBusy, because that property
        // is derived from the same field.
        private set { if (_isBusy == value) return; _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsNotBusy)); }
    }
    public bool IsNotBusy => !_isBusy;

    private string _statusText = "Click \"Pull from website\" to load the PelneNex products.";
    public string StatusText
    {
        get => _statusText;
        set { if (_statusText == value) return; _statusText = value; OnPropertyChanged(); }
    }

    public ObservableCollection<PelneNexSyncRow> Rows { get; } = new();

    public ObservableCollection<PelneNexSyncProduct> Products { get; } = new();
    public int TotalCount => Rows.Count;
    public int MatchedCount => Rows.Count(x => x.IsMatched);
    public int UnmatchedCount => Rows.Count(x => x.IsNotMatched);

    /// <summary>
    /// Counts items switched on for PelneNex whose SKU, as PelneNexSync.SkuOf gives it, is not
    /// among the pulled rows' SKUs, ignoring case. For example, rows "AB1" and "ab2" with listed
    /// items "AB1" and "XY" give 1. The set and the listed list are rebuilt on every read.
    /// </summary>
    public int NotOnWebsiteCount
    {
        get
        {
            var skus = Rows.Select(r => r.Sku).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return ListedItems().Count(i => !skus.Contains(PelneNexSync.SkuOf(i)));
        }
    }

    public ICommand PullCommand { get; }
    public ICommand AutoLinkBySkuCommand { get; }
    public ICommand PushListedItemsCommand { get; }
    public ICommand PushStockCommand { get; }
    public ICommand MatchPelbeVanItemCommand { get; }
    public ICommand CreateItemCommand { get; }
    public ICommand ClearMatchCommand { get; }
    public ICommand SelectAllVisibleCommand { get; }
    public ICommand ClearSelectionCommand { get; }
    public ICommand SendSelectedCommand { get; }
    public ICommand ReloadPelbevanItemsCommand { get; }

    /// <summary>
    /// One row per named local item, rebuilt by LoadPelbevanItems; PelbevanItemsView filters this
    /// collection for display.
    /// </summary>
    public ObservableCollection<PelneNexPelbevanItemRow> PelbevanItems { get; } = new();

    /// <summary>
    /// Filtering view over <see cref="PelbevanItems"/>, driven by the search box and
    /// <see cref="HideListed"/>.
    /// </summary>
    public ICollectionView PelbevanItemsView { get; }

    private string _pelbevanSearch = string.Empty;
    public string PelbevanSearch
    {
        get => _pelbevanSearch;
        // Refreshing the view makes its filter run again over every row with the new text.
        set
        {
            if (_pelbevanSearch == value) return;
            _pelbevanSearch = value;
            OnPropertyChanged();
            PelbevanItemsView.Refresh();
        }
    }

    private bool _hideListed;
    public bool HideListed
    {
        get => _hideListed;
        // Same as the search box: the filter reads this flag, so the view is refreshed on each
        // change.
        set
        {
            if (_hideListed == value) return;
            _hideListed = value;
            OnPropertyChanged();
            PelbevanItemsView.Refresh();
        }
    }

    /// <summary>
    /// Counts ticked rows across the whole collection, including any the filter currently hides.
    /// </summary>
    public int SelectedCount => PelbevanItems.Count(r => r.IsSelected);

    public PelneNexItemSyncVM()
    {
        // Each command wraps its async handler in a lambda, so the handler's own checks decide
        // whether it runs.
        PullCommand = new RelayCommand(async _ => await OnPull());
        AutoLinkBySkuCommand = new RelayCommand(async _ => await OnAutoLinkBySku());
        PushListedItemsCommand = new RelayCommand(async _ => await OnPushListedItems());
        PushStockCommand = new RelayCommand(async _ => await OnPushStock());
        MatchPelbeVanItemCommand = new RelayCommand(async p => await OnMatchSelected(p));
        LinkProductCommand = new RelayCommand(async p => await OnLinkProduct(p));
        SelectAllUnlinkedProductsCommand = new RelayCommand(_ =>
        {
            // Ticks every selectable group and unticks the rest, so a group ticked earlier that
            // cannot be selected is cleared too.
            foreach (var product in Products) product.IsSelected = product.CanSelect;
        });
        ClearProductSelectionCommand = new RelayCommand(_ =>
        {
            foreach (var product in Products) product.IsSelected = false;
        });
        AddSelectedToPelbeVanCommand = new RelayCommand(async _ => await OnAddSelectedToPelbeVan());
        CreateItemCommand = new RelayCommand(async p => await OnCreateItem(p));
        ClearMatchCommand = new RelayCommand(async p => await OnClearMatch(p));

        SelectAllVisibleCommand = new RelayCommand(_ => SetVisibleSelection(true));
        ClearSelectionCommand = new RelayCommand(_ =>
        {
            foreach (var row in PelbevanItems) row.IsSelected = false;
        });
        SendSelectedCommand = new RelayCommand(async _ => await OnSendSelected());
        ReloadPelbevanItemsCommand = new RelayCommand(_ => LoadPelbevanItems());
        // The default view is the one WPF shares for this collection, so the same view and filter
        // appear wherever PelbevanItems is bound.
        PelbevanItemsView = CollectionViewSource.GetDefaultView(PelbevanItems);
        // The view has to exist before LoadPelbevanItems runs, since the filter is attached to it.
        PelbevanItemsView.Filter = o => o is PelneNexPelbevanItemRow r && MatchesSearch(r);

        // Fills the local tab at construction; it does not depend on a website pull.
        LoadPelbevanItems();
    }

    /// <summary>
    /// The HideListed check comes first. A whitespace-only query trims to empty and matches every
    /// row. Otherwise the text is looked for, ignoring case, in the name, SKU or category; for
    /// example " tea " matches "Green Tea".
    /// </summary>
    private bool MatchesSearch(PelneNexPelbevanItemRow r)
    {
        if (HideListed && r.IsListed) return false;

        var query = PelbevanSearch.Trim();
        return query.Length == 0
            || (r.Name ?? "").Contains(query, StringComparison.OrdinalIgnoreCase)
            || r.Sku.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (r.Category ?? "").Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// PelbeVan's items, by name. Unlike the website catalogue this list
    /// is purely local, so it can be rebuilt any time without asking anyone.
    /// </summary>
    private void LoadPelbevanItems()
    {
        // Handlers come off the old rows before they are dropped, so they stop raising
        // SelectedCount.
        foreach (var old in PelbevanItems) old.PropertyChanged -= OnPelbevanRowChanged;
        PelbevanItems.Clear();

        // A missing catalogue or list gives no rows. Null and nameless items are skipped, and the
        // rest are sorted by name ignoring case.
        var items = ItemsModel._itemList?.ItemList?
            .Where(i => i != null && !string.IsNullOrWhiteSpace(i.Name))
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var item in items ?? Enumerable.Empty<ItemsMain>())
        {
            var row = new PelneNexPelbevanItemRow(item);
            row.PropertyChanged += OnPelbevanRowChanged;
            PelbevanItems.Add(row);
        }
        // Clear and Add do not raise SelectedCount, so it is announced once the list is refilled.
        OnPropertyChanged(nameof(SelectedCount));
    }

    private void OnPelbevanRowChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PelneNexPelbevanItemRow.IsSelected))
        {
            OnPropertyChanged(nameof(SelectedCount));
        }
    }

    private void SetVisibleSelection(bool on)
    {
        // Only the rows on screen: "select all" in a filtered list should not quietly tick
        // the hidden ones too.
        foreach (PelneNexPelbevanItemRow row in PelbevanItemsView.Cast<PelneNexPelbevanItemRow>())
        {
            // Each change raises OnPelbevanRowChanged, so SelectedCount updates row by row.
            row.IsSelected = on;
        }
    }

    /// <summary>
    /// Pushes the ticked items onto the website, each with its price breakdown and stock.
    ///
    /// Unlike "Send items to website" — which only acts on items that are *already* switched
    /// on for PelneNex — this is the way to put a brand new item there: tick it, send it.
    /// </summary>
    private async Task OnSendSelected()
    {
        // EnsureConfigured shows its own error dialog, so this handler only has to return.
        if (IsBusy || !EnsureConfigured()) return;

        // Ticked rows whose CanSend is false are left out of both the count and the send.
        var picked = PelbevanItems.Where(r => r.IsSelected && r.CanSend).ToList();
        if (picked.Count == 0)
        {
            StatusText = "Tick the PelbeVan items to send first.";
            return;
        }

        if (await MessageBox2.GetService().ShowMD(
            $"Add {picked.Count} PelbeVan item(s) to the PelneNex website?\n\n" +
            "Each is switched on for PelneNex and sent with its name, description, category, prices and current stock, using its item code as the website SKU " +
            "(items without a code get a PELBEVAN-<UID> SKU). Items the website already has are updated.", "Send to website",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        int sent = 0, failed = 0;
        string lastError = "";
        try
        {
            IsBusy = true;
            foreach (var row in picked)
            {
                var item = row.Item;
                StatusText = $"Sending {sent + failed + 1}/{picked.Count}: {item.Name}…";

                // Stamp switches the item on and records its SKU, which is only different from the
                // code when they disagree.
                Stamp(item, row.Sku);

                // The sync looks the website's copy up *by* SKU, so it has to be on the item
                // before it is saved — otherwise the row already on the website gets a second one.
                // Send it to the website only once it really is there.
                if (!await PersistItemMoreDetails(item))
                {
                    failed++;
                    lastError = item.Name + ": could not save the item";
                    // A save failure skips the push and the row refresh, and the row stays ticked.
                    continue;
                }

                var pushed = await PelneNexSync.PushItemAsync(item);
                if (pushed.IsSuccess)
                {
                    sent++;
                    // Only rows that reached the website are unticked, so the failed ones stay
                    // ticked for another try.
                    row.IsSelected = false;
                }
                else
                {
                    failed++;
                    lastError = item.Name + ": " + pushed.Message;
                }

                // Refreshed after success and after failure alike, since the item was stamped and
                // saved in both cases.
                row.Refresh();
            }

            // The website's copy of some of those items is now known.
            PelneNexSyncRow.RebuildMatchIndex();
            RefreshAllMatches();

            RefreshCounts();
            // The view is refreshed because sent rows may now count as listed and fall under
            // HideListed.
            PelbevanItemsView.Refresh();
            StatusText = $"Sent {sent} item(s) to the website, {failed} failed."
                       + (failed > 0 ? " Last error — " + lastError : "")
                       + " Pull from website to see them there.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns a snapshot of the items switched on for PelneNex, or an empty list when no
    /// catalogue is loaded.
    /// </summary>
    private static List<ItemsMain> ListedItems() =>
        ItemsModel._itemList?.ItemList?.Where(i => i != null && PelneNexSync.IsListed(i)).ToList() ?? new();

    /// <summary>
    /// A null ConfigError means the connection settings are usable. Otherwise the error is shown
    /// with directions to the settings page, and false is returned.
    /// </summary>
    private static bool EnsureConfigured()
    {
        var error = PelneNexHelper.ConfigError();
        if (error == null) return true;

        MessageBox2.GetService().ShowE(error + "\n\nOpen Settings → Third Party → PelneNex and run Test Connection.");
        return false;
    }

    /// <summary>
    /// Replaces Rows and Products with a fresh copy of the website catalogue, then reports counts
    /// and any partial failures in StatusText.
    /// </summary>
    private async Task OnPull()
    {
        if (IsBusy || !EnsureConfigured()) return;

        try
        {
            IsBusy = true;
            StatusText = "Pulling products from PelneNex…";
            var response = await PelneNexHelper.ListAllProductsAsync();
            // A failed or empty product listing stops here, before Rows or Products are touched,
            // so the previous pull stays on screen.
            if (!response.IsSuccess || response.Data == null)
            {
                StatusText = response.Message;
                MessageBox2.GetService().ShowE(StatusText, "PelneNex");
                return;
            }

            // The products are the part that matters; a refused gift-box or brand listing
            // still leaves a working product catalogue behind.
            StatusText = "Pulling gift boxes and brands…";
            var giftboxResponse = await PelneNexHelper.ListAllGiftboxesAsync();
            var brandListed = await PelneNexHelper.ListAllBrandsAsync();
            // Brands with an empty id are dropped, and for a repeated id the first name wins; two
            // brands with id "7" named "A" and "B" map "7" to "A".
            var brandNames = (brandListed.Data ?? [])
                .Where(b => b.Id.Length > 0)
                .GroupBy(b => b.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);

            // Gift boxes follow the products in one list; a failed gift-box call adds nothing.
            var allProducts = response.Data.Concat(giftboxResponse.Data ?? []).ToList();
            foreach (var product in allProducts)
            {
                // A product whose BrandId is not in the brand map gets an empty brand name.
                product.BrandName = brandNames.TryGetValue(product.BrandId, out var brand) ? brand : "";
            }

            // These notes go at the end of the final status text, so a partial load is still
            // reported.
            var giftboxNote = (giftboxResponse.IsSuccess ? "" : " Gift boxes not loaded: " + giftboxResponse.Message + ".") +
                              (brandListed.IsSuccess ? "" : " Brands not loaded: " + brandListed.Message + ".");

            // Clearing happens only once the data to replace it has arrived.
            Rows.Clear();
            foreach (var old in Products) old.PropertyChanged -= OnProductChanged;
            Products.Clear();

            // The match index is built once here rather than for every row.
            PelneNexSyncRow.RebuildMatchIndex();

            var skipped = new List<string>();
            int noSku = 0;
            foreach (var product in allProducts)
            {
                // The group image is the product's first image, else the first non-blank variant
                // image, else an empty string.
                var group = new PelneNexSyncProduct
                {
                    ProductId = product.Id,
                    Name = product.Name,
                    Category = product.Category,
                    IsGiftbox = product.IsGiftbox,
                    BrandId = product.BrandId,
                    Brand = product.BrandName,
                    ImageUrl = product.Images.FirstOrDefault() ?? product.Variants.Select(x => x.ImageUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? string.Empty,
                };

                foreach (var v in product.Variants)
                {
                    // The row's name is the product's, plus the variant's size and flavour
                    // unless they are "Default".
                    var label = string.Join(" ", new[] { v.Size, v.Flavour }
                        .Where(s => !string.IsNullOrWhiteSpace(s) && !s.Equals("Default", StringComparison.OrdinalIgnoreCase)));
                    // For example, a product "Tea" with size "250g" and flavour "Default" gives
                    // the row name "Tea — 250g".
                    var name = string.IsNullOrWhiteSpace(label) ? product.Name : product.Name + " — " + label;

                    if (string.IsNullOrWhiteSpace(v.Sku))
                    {
                        // No SKU and no product id: nothing can be done with it.
                        if (string.IsNullOrWhiteSpace(product.Id))
                        {
                            skipped.Add(name);
                            continue;
                        }
                        // Usable for linking to a PelbeVan item, but stock and prices cannot reach
                        // the website until PelneNex gives it a SKU.
                        noSku++;
                    }

                    // Null SKU, size and flavour become empty strings, and a "Default" flavour is
                    // blanked here too. A variant with its own image uses it; otherwise it takes
                    // the product's first image.
                    var row = new PelneNexSyncRow
                    {
                        ProductId = product.Id,
                        VariantId = v.VariantId,
                        Sku = v.Sku ?? "",
                        ProductName = name,
                        BaseName = product.Name,
                        Size = v.Size ?? "",
                        Flavour = string.Equals(v.Flavour, "Default", StringComparison.OrdinalIgnoreCase) ? "" : v.Flavour ?? "",
                        Category = product.Category,
                        OfferPrice = v.OfferPrice,
                        ActualPrice = v.ActualPrice,
                        Stock = v.Stock,
                        ImageUrl = string.IsNullOrWhiteSpace(v.ImageUrl) ? product.Images.FirstOrDefault() ?? string.Empty : v.ImageUrl,
                    };

                    Rows.Add(row);
                    group.Variants.Add(row);
                }

                // A product whose every variant was skipped adds no group, so Products can hold
                // fewer entries than were pulled.
                if (group.Variants.Count > 0)
                {
                    group.PropertyChanged += OnProductChanged;
                    Products.Add(group);
                }
            }

            RefreshCounts();
            // Gift boxes are counted separately; subtracting them from Products.Count gives the
            // plain products in the message.
            int groupedProducts = Products.Count(x => x.IsGiftbox);

            // At most five skipped names are listed; with seven skipped, five names are followed
            // by ", …". A non-blank message on a successful response is reported as an early stop.
            StatusText = $"Loaded {Products.Count - groupedProducts} website products and {groupedProducts} gift boxes ({TotalCount} variants) — " +
                         $"{MatchedCount} linked, {UnmatchedCount} unlinked, {NotOnWebsiteCount} PelbeVan item(s) switched on but not on the website yet." +
                         (noSku == 0 ? "" : $" {noSku} have no SKU: they can be linked for billing orders, but stock and prices reach " +
                                            "the website only once PelneNex gives them a SKU.") +
                         (skipped.Count == 0 ? "" : $" {skipped.Count} came with neither a SKU nor an id and cannot be linked: " +
                                                   string.Join(", ", skipped.Take(5)) + (skipped.Count > 5 ? ", …" : "") + ".") +
                         (string.IsNullOrWhiteSpace(response.Message) ? "" : " (Stopped early: " + response.Message + ")") +
                         giftboxNote;
        }
        catch (Exception ex)
        {
            StatusText = "Pull failed: " + ex.Message;
            MessageBox2.GetService().ShowE(StatusText, "PelneNex");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Links the items that have the same code as their website SKU.
    /// </summary>
    private async Task OnAutoLinkBySku()
    {
        // With no pulled rows there is nothing to link, and the handler returns without changing
        // the status.
        if (IsBusy || Rows.Count == 0) return;

        var byCode = new Dictionary<string, ItemsMain>(StringComparer.OrdinalIgnoreCase);
        // Codes are trimmed and compared ignoring case. When two items share a code, TryAdd keeps
        // the first one in catalogue order.
        foreach (var item in ItemsModel._itemList.ItemList)
        {
            if (item != null && !string.IsNullOrWhiteSpace(item.code)) byCode.TryAdd(item.code.Trim(), item);
        }

        int linked = 0, skipped = 0;
        try
        {
            IsBusy = true;
            StatusText = "Linking by SKU…";

            // Only unlinked rows that have a SKU are tried, and a list is taken before linking
            // starts.
            foreach (var row in Rows.Where(r => r.IsNotMatched && r.HasSku).ToList())
            {
                // A row counts as skipped either when no item has that code or when LinkRow
                // reports it not linked.
                if (!byCode.TryGetValue(row.Sku.Trim(), out var item) || !(await LinkRow(item, row)).Linked) skipped++;
                else linked++;
            }

            // The index is rebuilt once after the whole loop instead of after every link.
            PelneNexSyncRow.RebuildMatchIndex();
            RefreshAllMatches();

            RefreshCounts();
            StatusText = $"Link by SKU: {linked} linked, {skipped} without a PelbeVan item of that code.";
        }
        catch (Exception ex)
        {
            StatusText = "Linking failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends every item switched on for PelneNex, whether or not it was pulled. The website adds
    /// the ones it lacks and updates the rest.
    /// </summary>
    private async Task OnPushListedItems()
    {
        if (IsBusy || !EnsureConfigured()) return;

        var items = ListedItems();
        if (items.Count == 0)
        {
            StatusText = "No PelbeVan item is switched on for PelneNex yet. " +
                         "Pick items in the \"PelbeVan items\" tab and send them, or switch one on in its PelneNex card.";
            return;
        }

        if (await MessageBox2.GetService().ShowMD(
            $"Send {items.Count} PelbeVan item(s) to the PelneNex website?\n\n" +
            "This adds the ones it does not have and updates the rest (name, description, prices and stock).",
            "Send items to website", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        int sent = 0, failed = 0;
        string lastError = "";
        try
        {
            IsBusy = true;
            foreach (var item in items)
            {
                StatusText = $"Sending {sent + failed + 1}/{items.Count}: {item.Name}…";
                var result = await PelneNexSync.PushItemAsync(item);
                // Each item is sent whatever happened to the one before; only the last failure's
                // message is kept.
                if (result.IsSuccess) sent++; else { failed++; lastError = item.Name + ": " + result.Message; }
            }

            StatusText = $"Sent {sent} item(s), {failed} failed." + (failed > 0 ? " Last error — " + lastError : "") + " Pull again to see the website's copy.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// PushStockAsync reports how many items were sent and how many failed, and both go straight
    /// into the status text.
    /// </summary>
    private async Task OnPushStock()
    {
        if (IsBusy || !EnsureConfigured()) return;

        try
        {
            IsBusy = true;
            StatusText = "Sending stock…";
            // Stock goes only to items switched on for PelneNex at the moment of the click.
            var (pushed, failed) = await PelneNexSync.PushStockAsync(ListedItems());
            StatusText = $"Stock sent for {pushed} item(s), {failed} failed.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Links the chosen row to the item picked in <c>UC_ItemSearch</c>, which passes itself as the parameter.</summary>
    private async Task OnMatchSelected(object parameter)
    {
        if ((parameter as UC_ItemSearch) is not { } uc ||
            uc.DataContext is not PelneNexSyncRow row ||
            uc.SelectedValue is not { } item) return;

        try
        {
            var (saved, note) = await LinkRow(item, row);
            if (!saved)
            {
                MessageBox2.GetService().ShowE("Failed to save the link. Please try again.");
                return;
            }

            // A note does not mean failure: the link was saved, and the note is only shown as a
            // notice.
            if (note.Length > 0) MessageBox2.GetService().ShowN(note, "PelneNex");
            PelneNexSyncRow.RebuildMatchIndex();
            RefreshAllMatches();
            RefreshCounts();
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().ShowE("Could not save the link: " + ex.Message);
        }
        finally
        {
            // The picker is cleared on success, failure and exception alike, so the next search
            // starts empty.
            uc.SelectedValue = null;
            uc.SearchKey = "";
        }
    }

    /// <summary>
    /// Creates a local item from one website row, taking the unit "NOS" and the row's name, SKU and
    /// prices. MRP is the larger of the two prices, so an actual price of 0 with an offer of 250
    /// gives an MRP of 250.
    /// </summary>
    private async Task OnCreateItem(object parameter)
    {
        if (parameter is not PelneNexSyncRow row) return;

        try
        {
            var item = new ItemsMain
            {
                Name = row.ProductName,
                code = row.Sku,
                Description = row.ProductName,
                SellingPriceWtax = row.OfferPrice,
                MRP = Math.Max(row.ActualPrice, row.OfferPrice),
                Quantityin = "NOS",
            };
            // The new item's billing key and image go in before the first save.
            PelneNexSync.StampWebsiteId(item, row.ProductId, row.VariantId);
            // Only a row with a SKU switches the new item on for PelneNex; without one, the item
            // only carries the website id.
            if (row.HasSku) Stamp(item, row.Sku);
            item.moredetails.ecom.PelneNex.ImageUrl = row.ImageUrl;

            // SaveToDB's result is taken as failure when it is empty or "Failed".
            var saved = await item.SaveToDB(true);
            if (string.IsNullOrEmpty(saved) || saved == "Failed")
            {
                MessageBox2.GetService().ShowE("Failed to create the PelbeVan item. Please try again.");
                return;
            }

            PelneNexSyncRow.RebuildMatchIndex();
            RefreshAllMatches();
            RefreshCounts();
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().ShowE("Could not create the item: " + ex.Message);
        }
    }

    private async Task OnClearMatch(object parameter)
    {
        // Does nothing unless the parameter is a row that currently has a matched local item.
        if (parameter is not PelneNexSyncRow row || row.MatchedPelbeVanItem is not { } item) return;

        if (await MessageBox2.GetService().ShowMD(
            $"Unlink \"{item.Name}\" from website product \"{row.ProductName}\"?\n\n" +
            "The product stays on the website; its orders no longer bill as this item" +
            (row.HasSku ? " and PelbeVan stops sending it stock and price changes." : "."),
            "Unlink from PelneNex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        try
        {
            // If the match points at one of the item's variants, only that variant's link is
            // blanked by saving an empty id at its index; otherwise the whole item is unlinked.
            bool saved = row.Match?.Variant is { } key
                ? await PelneNexSync.SaveVariantLinkAsync(item, key.VIdx, "")
                : await UnlinkItemAsync(item, row);

            if (!saved)
            {
                MessageBox2.GetService().ShowE("Failed to unlink. Please try again.");
                return;
            }

            PelneNexSyncRow.RebuildMatchIndex();
            RefreshAllMatches();
            RefreshCounts();
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().ShowE("Could not unlink: " + ex.Message);
        }
    }

    /// <summary>Unlinks a whole item — one whose variants are not shown one at a time.</summary>
    private static async Task<bool> UnlinkItemAsync(ItemsMain item, PelneNexSyncRow row)
    {
        // The item is switched off only when the row has a SKU, which matches the dialog text; the
        // website id is always blanked.
        if (row.HasSku) item.moredetails.ecom.PelneNex.Allow = false;
        PelneNexSync.StampWebsiteId(item, "", "");
        return await PersistItemMoreDetails(item);
    }

    /// <summary>
    /// Links one variant row: as its item's own variant when the item has variants,
    /// otherwise the item's whole link.
    /// </summary>
    private static async Task<(bool Linked, string Note)> LinkRow(ItemsMain item, PelneNexSyncRow row)
    {
        // True when the item's VariantList has at least one entry; a missing moredetails or list
        // counts as none.
        bool variants = (item.moredetails?.VariantList?.Count ?? 0) > 0;

        // No product id on the row: an item-wide link with no billing key.
        if (string.IsNullOrWhiteSpace(row.ProductId))
        {
            // A variant item keeps its own SKU settings here; only a plain item is stamped with
            // the row's SKU.
            if (row.HasSku && !variants) Stamp(item, row.Sku);
            return (await PersistItemMoreDetails(item), "");
        }

        // A plain item takes over the website variant. Any other item holding the same product id
        // and variant id, compared ignoring case with a null variant read as empty, is unstamped
        // and saved first.
        if (!variants)
        {
            // Any other item still linked to this website variant lets go of it.
            foreach (var other in ItemsModel._itemList.ItemList.Where(x =>
                         x != null && !ReferenceEquals(x, item)
                         && string.Equals(x.moredetails?.ecom?.PelneNex?.id ?? "", row.ProductId, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(x.moredetails?.ecom?.PelneNex?.variantId ?? "", row.VariantId ?? "", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                PelneNexSync.StampWebsiteId(other, "", "");
                await PersistItemMoreDetails(other);
            }

            if (row.HasSku) Stamp(item, row.Sku);
        }

        // PelneNexSync decides here whether the link lands on one of the item's variants or on the
        // item itself, and it returns both the result and any note.
        return await PelneNexSync.LinkWebsiteVariantAsync(item, row.ProductId, row.VariantId, row.VariantLabel, row.Size, row.Flavour);
    }

    /// <summary>
    /// Links a whole PelneNex product: when the item carries variants the click
    /// links every one of them to the variant with the same name (where one exists),
    /// otherwise the item's whole link goes to the product.
    /// </summary>
    private async Task OnLinkProduct(object parameter)
    {
        if ((parameter as UC_ItemSearch) is not { } uc ||
            uc.DataContext is not PelneNexSyncProduct product ||
            uc.SelectedValue is not { } item) return;

        try
        {
            bool variants = (item.moredetails?.VariantList?.Count ?? 0) > 0;
            var notes = new List<string>();

            // An item with variants, or a product with one variant, is linked row by row. A plain
            // item against several variants, for example 3, needs confirmation instead.
            if (variants || product.Variants.Count == 1)
            {
                foreach (var row in product.Variants)
                {
                    var (ok, note) = await LinkRow(item, row);
                    // Stops at the first failure, so rows linked earlier in this loop keep their
                    // links.
                    if (!ok)
                    {
                        MessageBox2.GetService().ShowE("Failed to save the link. Please try again.");
                        return;
                    }

                    // The note from LinkRow is replaced by a fixed line naming the row's variant
                    // and the item.
                    if (note.Length > 0) notes.Add(row.VariantDisplay + ": no variant of " + item.Name + " has that name.");
                }
            }
            else
            {
                if (await MessageBox2.GetService().ShowMD(
                        $"{product.Name} has {product.Variants.Count} variants on the website and {item.Name} has none in PelbeVan.\n\n" +
                        $"Bill every variant as {item.Name}? (To keep them apart, add the variants to the item first, or link each variant on its own.)",
                        "Link whole product", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                // An empty variant id links the item to the product as a whole, so every variant
                // bills as this one item.
                var (linked, _) = await PelneNexSync.LinkWebsiteVariantAsync(item, product.ProductId, "");
                if (!linked)
                {
                    MessageBox2.GetService().ShowE("Failed to save the link. Please try again.");
                    return;
                }
            }

            PelneNexSyncRow.RebuildMatchIndex();
            RefreshAllMatches();
            RefreshCounts();
            if (notes.Count > 0)
            {
                // Shown after the counts refresh, and only when some variant rows found no
                // matching variant on the item.
                MessageBox2.GetService().ShowN("Linked, except:\n\n" + string.Join("\n", notes)
                    + "\n\nSet those on the right rows of " + item.Name + "'s Variants tab (Jalrarix variant id), or link them one by one here.", "PelneNex");
            }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().ShowE("Could not save the link: " + ex.Message);
        }
        finally
        {
            uc.SelectedValue = null;
            uc.SearchKey = "";
        }
    }

    /// <summary>Switches the PelbeVan side on and records the website SKU it sells under.</summary>
    private static void Stamp(ItemsMain item, string sku)
    {
        // Works on the item's moredetails directly, so nothing is stored until the caller saves
        // it.
        var ecom = item.moredetails.ecom.PelneNex;
        ecom.Allow = true;
        // Both sides are trimmed and compared ignoring case. With code "AB12", a SKU of " ab12 "
        // stores an empty string and "AB12-X" stores "AB12-X".
        ecom.Sku = string.Equals(sku.Trim(), (item.code ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            ? string.Empty   // The item's own code already says it: no copy to keep in step.
            : sku.Trim();
    }

    /// <returns>False when it could not be saved.</returns>
    private static async Task<bool> PersistItemMoreDetails(ItemsMain item)
    {
        var moreDetailsJson = Newtonsoft.Json.JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings);
        return await PelbeVanDb.MySQLWorkAsync($"UPDATE `items` SET `moredetails` = '{PelbeVanDb.MEs(moreDetailsJson)}' WHERE `UID` = '{PelbeVanDb.MEs(Convert.ToString(item.uidx) ?? "")}';");
    }

    private void RefreshCounts()
    {
        // These four are computed on every read, so raising them makes bound controls count again;
        // NotOnWebsiteCount rebuilds its SKU set each time.
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(MatchedCount));
        OnPropertyChanged(nameof(UnmatchedCount));
        OnPropertyChanged(nameof(NotOnWebsiteCount));
    }
}
