/*
 * Builds the dead-stock list in two stages: LoadAsync queries the database once for stock and
 * last-sale dates and keeps every item past the threshold in _allRows, then ApplyFilter copies the
 * rows matching the status and category choices into Rows. Changing either filter re-runs only
 * ApplyFilter over _allRows, without a new query, while DaysThreshold is applied in LoadAsync when
 * _allRows is built. The totals are computed from Rows, so they follow the current filters.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// Dead stock: the items holding stock that have not sold for DaysThreshold days or more (or
    /// never sold), with the capital tied up in them. The status filter picks "All", "Never Sold" or
    /// "Idle" (sold before, but not within the threshold); the category filter picks one department
    /// or "All". DataLoaded is raised after every load.
    /// </summary>
    public partial class DeadStockVM : ObservableObject
    {
        public const string AllText = "All";
        public const string NeverSoldText = "Never Sold";
        public const string IdleText = "Idle";

        private readonly LargeQueryModel _largeQuery = new();
        /// <summary>
        /// Every row past the threshold, ordered by tied-up value, before the status and category
        /// filters; Rows is always a subset of it.
        /// </summary>
        private List<DeadStockRow> _allRows = new();

        [ObservableProperty] public partial int DaysThreshold { get; set; } = 90;
        [ObservableProperty] public partial string SelectedIdleStatus { get; set; } = AllText;
        [ObservableProperty] public partial string SelectedCategory { get; set; } = AllText;
        [ObservableProperty] public partial bool IsLoading { get; set; }

        public List<string> IdleStatusList { get; } = new() { AllText, NeverSoldText, IdleText };
        [ObservableProperty] public partial List<string> CategoryList { get; set; } = new() { AllText };

        public ObservableCollection<DeadStockRow> Rows { get; } = new();

        public int DeadItemCount => Rows.Count;
        public double TotalStockQty => Rows.Sum(x => x.CurrentStock);
        public double TotalTiedUpValue => Rows.Sum(x => x.TiedUpValue);

        /// <summary>Raised after each load, once Rows and the filter lists are rebuilt.</summary>
        public event EventHandler? DataLoaded;

        partial void OnSelectedIdleStatusChanged(string value) => ApplyFilter();
        partial void OnSelectedCategoryChanged(string value) => ApplyFilter();

        /// <summary>
        /// Loads the current stock and the last sale date of every item, then rebuilds the rows
        /// for the threshold and filters.
        /// </summary>
        public async Task LoadAsync()
        {
            // A second call during a load returns at once, before the try, so it raises no
            // DataLoaded of its own.
            if (IsLoading) return;
            try
            {
                IsLoading = true;
                if (ItemsModel._itemList.ItemList.Count == 0)
                    await PelbeVanItemHelper.LoadItems();
                await _largeQuery.LoadCurrentStock(null, null, null);

                // Keys are item UIDs matched case-sensitively; an item's UID must match the ItemID
                // of its sales rows exactly to find its last sale.
                var lastSold = new Dictionary<string, DateTime>(StringComparer.Ordinal);
                await foreach (var (uid, date) in PelbeVanDb.MySQLStreamAsync(
                    "SELECT `ItemID`, MAX(`Date`) AS 'LastSold' FROM `sales_items` WHERE `invoicetype` != 'Return' AND `BillStatus` != 'Disable' GROUP BY `ItemID`;",
                    r => (r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? DateTime.MinValue : r.GetDateTime(1))))
                {
                    // Rows with a null ItemID are dropped; a null sale date is stored as
                    // DateTime.MinValue, which the lookup below reads as never sold.
                    if (!string.IsNullOrEmpty(uid)) lastSold[uid] = date;
                }

                // A negative threshold is clamped to 0, so the cutoff is never after today. With
                // 90 days, an item last sold exactly 90 days ago is on the cutoff and counts as
                // dead (<=), one sold 89 days ago does not.
                DateTime cutoff = DateTime.Today.AddDays(-Math.Max(0, DaysThreshold));
                // Disabled items, child items and items with zero or negative stock are left out
                // before any sale date is checked.
                _allRows = ItemsModel._itemList.ItemList
                    .Where(x => !x.IsDisable && !(x.moredetails?.isChild ?? false) && x.TempStockAvailableStock > 0)
                    .Select(x =>
                    {
                        DateTime? sold = lastSold.TryGetValue(x.UID ?? "", out var d) && d != DateTime.MinValue ? d : null;
                        return new DeadStockRow
                        {
                            UID = x.UID ?? "",
                            Name = x.Name ?? "",
                            Category = x.Category ?? "",
                            CurrentStock = x.TempStockAvailableStock,
                            UnitCost = x.cost > 0 ? x.cost : x.BuyingPrice,
                            LastSold = sold
                        };
                    })
                    .Where(x => x.LastSold == null || x.LastSold.Value.Date <= cutoff)
                    .OrderByDescending(x => x.TiedUpValue)
                    .ToList();

                var categories = new List<string> { AllText };
                categories.AddRange(_allRows.Select(x => x.Category).Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x));
                CategoryList = categories;
                // Assigning SelectedCategory already re-filters through its change hook; the
                // ApplyFilter call below covers the case where the selection is kept.
                if (!CategoryList.Contains(SelectedCategory)) SelectedCategory = AllText;
                ApplyFilter();
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message, "Dead stock");
            }
            finally
            {
                IsLoading = false;
                // Raised from finally, so listeners hear it after a failed load too, once the
                // error message has been awaited.
                DataLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ApplyFilter()
        {
            Rows.Clear();
            foreach (var row in _allRows)
            {
                // An empty category selection is treated like "All".
                if (SelectedCategory != AllText && !string.IsNullOrEmpty(SelectedCategory) && row.Category != SelectedCategory) continue;
                if (SelectedIdleStatus == NeverSoldText && row.LastSold != null) continue;
                if (SelectedIdleStatus == IdleText && row.LastSold == null) continue;
                Rows.Add(row);
            }
            // The totals are computed properties over Rows, so they are announced by hand after
            // each refill.
            OnPropertyChanged(nameof(DeadItemCount));
            OnPropertyChanged(nameof(TotalStockQty));
            OnPropertyChanged(nameof(TotalTiedUpValue));
        }

        /// <summary>One idle item.</summary>
        public class DeadStockRow
        {
            public string UID { get; set; } = "";
            public string Name { get; set; } = "";
            public string Category { get; set; } = "";
            public double CurrentStock { get; set; }
            public double UnitCost { get; set; }
            public double TiedUpValue => CurrentStock * UnitCost;
            public DateTime? LastSold { get; set; }
            public string LastSoldDisplay => LastSold?.ToString("dd-MM-yyyy") ?? NeverSoldText;
            /// <summary>
            /// Counts whole days between dates only: a sale at any time yesterday shows 1.
            /// </summary>
            public string DaysIdleDisplay => LastSold == null ? "-" : (DateTime.Today - LastSold.Value.Date).Days.ToString();
        }
    }
}
