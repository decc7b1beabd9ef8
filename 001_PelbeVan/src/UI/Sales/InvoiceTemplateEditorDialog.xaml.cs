/*
 * Lets the user build an invoice template, which is a heading plus a list of catalog items with
 * quantities, and stores it as JSON in the `pelbevan_pref` table. The constructor copies any
 * existing template's items into `TemplateItems`. `UserControl_Loaded` then loads the searchable
 * catalog from `ItemsModel._itemList.ItemList`. Typing filters that catalog into a popup, and a
 * committed choice plus a quantity is merged into `TemplateItems` by `AddCurrentItem`.
 * `_selectedItem` carries the pending choice between the search handlers, and `_suppressSearch`
 * guards code-driven text changes. `Save_Click` validates the entries, serializes them, and
 * inserts a new row or updates the existing one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Sales
{
    public partial class InvoiceTemplateEditorDialog : UserControl
    {
        /// <summary>
        /// One catalog entry shown in the search results; `SubText` adds the code only when it is
        /// non-blank, so Uid "A12" with Code "X" shows "A12  ·  X" and with no code shows just
        /// "A12".
        /// </summary>
        public sealed class TemplateItemChoice
        {
            public string Uid { get; set; } = "";
            public string Name { get; set; } = "";
            public string Code { get; set; } = "";
            public string SubText => !string.IsNullOrWhiteSpace(Code) ? Uid + "  ·  " + Code : Uid;
        }

        /// <summary>
        /// Caps the result list at the first 150 matches, taken in name order.
        /// </summary>
        private const int MaxSearchResults = 150;

        /// <summary>
        /// Search catalog, filled on each Loaded.
        /// </summary>
        private readonly List<TemplateItemChoice> _allItems = new();
        /// <summary>
        /// The choice the next add will use; typing in the search box clears it.
        /// </summary>
        private TemplateItemChoice _selectedItem;
        /// <summary>
        /// Set while code writes `SearchText.Text`, so `SearchText_TextChanged` neither re-filters
        /// nor clears `_selectedItem`.
        /// </summary>
        private bool _suppressSearch;
        /// <summary>
        /// Zero means a new template (insert on save); a positive id means the row to update.
        /// </summary>
        private readonly int _existingId;
        private readonly string _initialHeading;

        /// <summary>
        /// Bound list of template lines; every add or remove refreshes the count badge and empty
        /// state through `OnTemplateItemsChanged`.
        /// </summary>
        public ObservableCollection<InvoiceTemplateItem> TemplateItems { get; } =
            new ObservableCollection<InvoiceTemplateItem>();

        public InvoiceTemplateEditorDialog() : this(null) { }

        public InvoiceTemplateEditorDialog(InvoiceTemplateRecord existing)
        {
            // Set before `InitializeComponent` so bindings resolve against this control.
            DataContext = this;
            InitializeComponent();
            // Subscribed before the existing items are copied, so each copy already triggers
            // `RefreshItemsSurface`.
            TemplateItems.CollectionChanged += OnTemplateItemsChanged;
            _existingId = existing?.Id ?? 0;
            _initialHeading = existing?.Heading ?? "";
            if (existing?.Items != null)
            {
                // New item objects are created, so edits made here do not touch the passed
                // record's item objects.
                foreach (var item in existing.Items)
                {
                    TemplateItems.Add(new InvoiceTemplateItem
                    {
                        Uid = item.Uid,
                        ItemName = item.ItemName,
                        Quantity = item.Quantity
                    });
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_existingId > 0)
            {
                TitleText.Text = "Edit invoice template";
                SubtitleText.Text = "Change the heading or items, then save to update this template.";
                SaveButtonText.Text = "Save changes";
                HeadingText.Text = _initialHeading;
            }

            // Clearing first keeps a repeated Loaded from duplicating the catalog.
            _allItems.Clear();
            // Entries without a uid or name are skipped, and a null code becomes "" so the
            // `Contains` calls in `ApplySearch` never see null.
            _allItems.AddRange(ItemsModel._itemList.ItemList
                .Where(x => !string.IsNullOrWhiteSpace(x.uidx) && !string.IsNullOrWhiteSpace(x.Name))
                .OrderBy(x => x.Name)
                .Select(x => new TemplateItemChoice
                {
                    Uid = x.uidx,
                    Name = x.Name,
                    Code = x.code ?? ""
                }));

            // An empty search fills the result list with the first 150 catalog items.
            ApplySearch("");
            RefreshItemsSurface();
            HeadingText.Focus();
        }

        private void OnTemplateItemsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
            RefreshItemsSurface();

        private void RefreshItemsSurface()
        {
            var n = TemplateItems.Count;
            ItemCountBadge.Text = n == 1 ? "1 item" : $"{n} items";
            EmptyState.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
            ItemsScroller.Visibility = n == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressSearch) return;
            // Any typed change invalidates the earlier choice.
            _selectedItem = null;
            var text = SearchText.Text;
            ApplySearch(text);
            // The popup opens only for non-blank text that has at least one match.
            SearchPopup.IsOpen = text.Trim().Length > 0 && SearchResults.Items.Count > 0;
        }

        private void ApplySearch(string search)
        {
            // Case-insensitive substring match on name, uid or code; for example "ab" matches a
            // name "Cable". A blank key keeps the whole catalog.
            var key = (search ?? "").Trim();
            IEnumerable<TemplateItemChoice> query = _allItems;
            if (key.Length > 0)
            {
                query = query.Where(x =>
                    x.Name.Contains(key, StringComparison.OrdinalIgnoreCase) ||
                    x.Uid.Contains(key, StringComparison.OrdinalIgnoreCase) ||
                    x.Code.Contains(key, StringComparison.OrdinalIgnoreCase));
            }

            SearchResults.ItemsSource = query.Take(MaxSearchResults).ToList();
        }

        private void SearchText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                case Key.Up:
                    if (SearchResults.Items.Count == 0) return;
                    SearchPopup.IsOpen = true;
                    // With nothing selected, `SelectedIndex` is -1, so Down gives 0 and Up gives
                    // -2, which the clamp turns into 0. At the last item, Down stays put.
                    var next = SearchResults.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                    SearchResults.SelectedIndex = Math.Clamp(next, 0, SearchResults.Items.Count - 1);
                    if (SearchResults.SelectedItem != null)
                        SearchResults.ScrollIntoView(SearchResults.SelectedItem);
                    e.Handled = true;
                    break;

                case Key.Enter:
                    // Enter with no highlighted row still works when exactly one result remains.
                    var choice = SearchResults.SelectedItem as TemplateItemChoice;
                    if (choice == null && SearchResults.Items.Count == 1)
                        choice = SearchResults.Items[0] as TemplateItemChoice;
                    if (choice != null)
                    {
                        CommitChoice(choice);
                        e.Handled = true;
                    }
                    break;

                case Key.Escape:
                    // Escape is marked handled only while the popup is open, so otherwise it
                    // reaches the host.
                    if (SearchPopup.IsOpen)
                    {
                        SearchPopup.IsOpen = false;
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void SearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SearchResults.SelectedItem is TemplateItemChoice choice)
                _selectedItem = choice;
        }

        private void SearchResults_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (SearchResults.SelectedItem is TemplateItemChoice choice)
                CommitChoice(choice);
        }

        /// <summary>
        /// Writes the chosen name into the box under suppression, so the choice survives
        /// `TextChanged`, then moves focus to the quantity box ready for overwriting.
        /// </summary>
        private void CommitChoice(TemplateItemChoice choice)
        {
            _selectedItem = choice;
            _suppressSearch = true;
            SearchText.Text = choice.Name;
            _suppressSearch = false;
            SearchPopup.IsOpen = false;
            ItemQuantityText.Focus();
            ItemQuantityText.SelectAll();
        }

        private void HeadingText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            SearchText.Focus();
            e.Handled = true;
        }

        private void ItemQuantityText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            AddCurrentItem();
            e.Handled = true;
        }

        private void EntryQtyMinus_Click(object sender, RoutedEventArgs e) => AdjustEntryQty(-1);
        private void EntryQtyPlus_Click(object sender, RoutedEventArgs e) => AdjustEntryQty(1);

        /// <summary>
        /// Unparsable text counts as 1 and the result never drops below 1: "abc" plus gives 2, "1"
        /// minus stays 1, and "2.5" minus gives "1.5". Whole values are shown without decimals,
        /// others with up to three.
        /// </summary>
        private void AdjustEntryQty(double delta)
        {
            if (!double.TryParse(ItemQuantityText.Text, out var value) ||
                double.IsNaN(value) || double.IsInfinity(value))
                value = 1;
            value = Math.Max(1, value + delta);
            ItemQuantityText.Text = value % 1 == 0 ? value.ToString("0") : value.ToString("0.###");
        }

        private void LineQtyMinus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not InvoiceTemplateItem item) return;
            // Floors at 1, so a line at 0.5 becomes 1 when minus is pressed.
            item.Quantity = Math.Max(1, item.Quantity - 1);
        }

        private void LineQtyPlus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not InvoiceTemplateItem item) return;
            item.Quantity += 1;
        }

        private void AddItem_Click(object sender, RoutedEventArgs e)
        {
            // With nothing resolvable, the button opens the search instead of reporting an error.
            if (ResolveChoice() == null)
            {
                OpenItemSearchDropdown();
                return;
            }
            AddCurrentItem();
        }

        private void OpenItemSearchDropdown()
        {
            ValidationText.Text = "";
            ApplySearch(SearchText.Text);
            SearchPopup.IsOpen = SearchResults.Items.Count > 0;
            SearchText.Focus();
            SearchText.SelectAll();
        }

        /// <summary>
        /// Precedence is the committed or clicked choice, then the highlighted row, then the sole
        /// remaining result; otherwise it returns null.
        /// </summary>
        private TemplateItemChoice ResolveChoice()
        {
            var choice = _selectedItem ?? SearchResults.SelectedItem as TemplateItemChoice;
            if (choice == null && SearchResults.Items.Count == 1)
                choice = SearchResults.Items[0] as TemplateItemChoice;
            return choice;
        }

        private void AddCurrentItem()
        {
            ValidationText.Text = "";
            var choice = ResolveChoice();
            if (choice == null)
            {
                OpenItemSearchDropdown();
                return;
            }

            // Rejects text that does not parse, zero, negative, NaN and infinite quantities before
            // anything is added.
            if (!double.TryParse(ItemQuantityText.Text, out var quantity) ||
                quantity <= 0 || double.IsNaN(quantity) || double.IsInfinity(quantity))
            {
                ValidationText.Text = "Enter an item quantity greater than zero.";
                ItemQuantityText.Focus();
                ItemQuantityText.SelectAll();
                return;
            }

            // Lines are keyed by uid, ignoring case, so adding 2 of an item already at 3 gives one
            // line of 5 rather than a second line.
            var existing = TemplateItems.FirstOrDefault(x =>
                string.Equals(x.Uid, choice.Uid, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                TemplateItems.Add(new InvoiceTemplateItem
                {
                    Uid = choice.Uid,
                    ItemName = choice.Name,
                    Quantity = quantity
                });
            }
            else
            {
                existing.Quantity += quantity;
            }

            // Resets the entry row for the next item: the search box is cleared under suppression,
            // the full list is restored, the popup is closed and the quantity goes back to 1.
            _selectedItem = null;
            _suppressSearch = true;
            SearchText.Text = "";
            _suppressSearch = false;
            ApplySearch("");
            SearchPopup.IsOpen = false;
            ItemQuantityText.Text = "1";
            SearchText.Focus();
        }

        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            // Reads the line from the button's `Tag`, not from its `DataContext` as the quantity
            // buttons do.
            if (sender is not FrameworkElement fe || fe.Tag is not InvoiceTemplateItem item) return;
            TemplateItems.Remove(item);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) =>
            Window.GetWindow(this)?.Close();

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order (heading, then at least one line, then positive finite
            // quantities), and each failure stops the save with a message.
            ValidationText.Text = "";
            var heading = HeadingText.Text.Trim();
            if (string.IsNullOrWhiteSpace(heading))
            {
                ValidationText.Text = "Enter a template heading.";
                HeadingText.Focus();
                return;
            }
            if (TemplateItems.Count == 0)
            {
                ValidationText.Text = "Add at least one item.";
                SearchText.Focus();
                return;
            }
            if (TemplateItems.Any(x => x.Quantity <= 0 || double.IsNaN(x.Quantity) || double.IsInfinity(x.Quantity)))
            {
                ValidationText.Text = "All item quantities must be greater than zero.";
                return;
            }

            // Only `Heading` and copies of the lines are set on the serialized record.
            var details = JsonConvert.SerializeObject(new InvoiceTemplateRecord
            {
                Heading = heading,
                Items = new ObservableCollection<InvoiceTemplateItem>(TemplateItems.Select(x =>
                    new InvoiceTemplateItem { Uid = x.Uid, ItemName = x.ItemName, Quantity = x.Quantity }))
            });

            // An update is limited to the row with this id and the `InvoiceItemTemplate` mode;
            // without an id a new row is inserted.
            var exists = _existingId > 0;
            var query = exists
                ? "UPDATE `pelbevan_pref` SET `moredetails`=@details WHERE `id`=@id AND `mode`=@mode;"
                : "INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES (@mode, @details);";

            // Disabled during the await so a second click cannot submit twice. The `finally`
            // re-enables the button even if the call throws, and the window closes only when the
            // call reports success, so a failed save keeps the entries.
            SaveButton.IsEnabled = false;
            try
            {
                var parameters = new Dictionary<string, object>
                {
                    ["@mode"] = "InvoiceItemTemplate",
                    ["@details"] = details
                };
                if (exists) parameters["@id"] = _existingId;

                var ok = await PelbeVanDb.MySQLWorkAsync(query, parameters, "", "");
                if (ok)
                    Window.GetWindow(this)?.Close();
            }
            finally
            {
                SaveButton.IsEnabled = true;
            }
        }
    }
}
