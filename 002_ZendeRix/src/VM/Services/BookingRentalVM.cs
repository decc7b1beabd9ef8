using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Services
{
    /// <summary>
    /// The rental dialog of the booking page for one picked item: sell it instead (IsSale) or rent
    /// it for Units periods of Per (the item's rental slab periods, "D" days by default) from the
    /// start day's check-in time. The free stock is the item's stock less what other bookings hold
    /// in that window; HasStock says whether one unit is left. Result is what the page applies.
    /// </summary>
    public partial class BookingRentalVM : ObservableObject
    {
        static readonly Dictionary<string, string> PeriodNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["H"] = "Hours", ["D"] = "Days", ["W"] = "Weeks", ["M"] = "Months", ["Y"] = "Years",
        };

        public ItemsSearchLibrary Item { get; }
        public string ItemName => Item?.Name ?? "";

        /// <summary>True for a rental item: the pricing period and units are asked.</summary>
        public bool IsRental { get; }

        public List<StringContentStringValueModel> Periods { get; } = new();

        [ObservableProperty] public partial bool IsSale { get; set; }
        [ObservableProperty] public partial string Per { get; set; } = "D";
        [ObservableProperty] public partial int Units { get; set; } = 1;
        [ObservableProperty] public partial DateTime StartDay { get; set; }
        [ObservableProperty] public partial double FreeStock { get; set; }
        [ObservableProperty] public partial bool HasStock { get; set; }
        [ObservableProperty] public partial bool IsLoading { get; set; }

        public DateTime Start => StartDay.Date + BookingSystemHelper.ParseHm(Config.CheckInTime, new TimeSpan(12, 0, 0));
        public DateTime End => PeriodEnd(Start, Per, Units);
        public string StockText => $"{FreeStock:0.###}";

        public BookingRentalResult Result => new()
        {
            IsSale = IsSale,
            Per = Per,
            Units = IsSale ? 0 : Units,
            Start = Start,
            End = IsSale ? Start : End,
        };

        BookingTypeConfig Config => BookingSystemHelper.Settings?.ConfigFor(BookingTypes.Rental) ?? new BookingTypeConfig();

        public BookingRentalVM(ItemsSearchLibrary item, DateTime startDay)
        {
            Item = item;
            IsRental = (item?.Item?.porc ?? item?.porc) == ItemsType.Rental;
            StartDay = startDay == default ? DateTime.Today : startDay;

            var rent = item?.Item?.moredetails?.Rent;
            foreach (var p in (rent?.Slabs ?? Enumerable.Empty<RentalSlab>()).Select(s => s.Period).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase))
                Periods.Add(new StringContentStringValueModel { Content = PeriodNames.TryGetValue(p, out var n) ? n : p, Value = p });
            if (Periods.Count == 0)
            {
                var def = string.IsNullOrEmpty(rent?.DefaultPeriod) ? "D" : rent.DefaultPeriod;
                Periods.Add(new StringContentStringValueModel { Content = PeriodNames.TryGetValue(def, out var n) ? n : def, Value = def });
            }
            Per = Periods[0].Value;
            _ = RefreshStockAsync();
        }

        /// <summary>The end of Units periods of Per after start (at least one period).</summary>
        public static DateTime PeriodEnd(DateTime start, string per, int units)
        {
            units = Math.Max(1, units);
            try
            {
                return (per ?? "D").ToUpperInvariant() switch
                {
                    "H" => start.AddHours(units),
                    "W" => start.AddDays(units * 7),
                    "M" => start.AddMonths(units),
                    "Y" => start.AddYears(units),
                    _ => start.AddDays(units),
                };
            }
            catch (ArgumentOutOfRangeException) { return DateTime.MaxValue; }
        }

        partial void OnPerChanged(string value) => _ = RefreshStockAsync();
        partial void OnUnitsChanged(int value) => _ = RefreshStockAsync();
        partial void OnStartDayChanged(DateTime value) => _ = RefreshStockAsync();
        partial void OnIsSaleChanged(bool value) => _ = RefreshStockAsync();

        /// <summary>Reads the item's stock and, when it is rented, what other bookings hold in the window.</summary>
        public async Task RefreshStockAsync()
        {
            if (Item == null) { FreeStock = 0; HasStock = false; return; }
            IsLoading = true;
            try
            {
                string uid = Item.UID ?? "";
                var stock = await BookingSystemHelper.GetStockForBookingAsync(new[] { uid });
                double free = stock.GetValueOrDefault(uid);
                if (IsRental && !IsSale)
                {
                    var booked = await BookingSystemHelper.RentalBookedCountsAsync(new[] { uid }, Start, End);
                    free -= booked.GetValueOrDefault(uid);
                }
                FreeStock = Math.Max(0, free);
                HasStock = FreeStock > 0;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("BookingRentalVM.RefreshStock: " + ex.Message, "");
                HasStock = false;
            }
            finally
            {
                IsLoading = false;
                OnPropertyChanged(nameof(StockText));
                OnPropertyChanged(nameof(Start));
                OnPropertyChanged(nameof(End));
            }
        }
    }
}
