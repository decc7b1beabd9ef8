/*
 * Drives a month-grid booking calendar: it loads per-day booking counts for DisplayMonth into 42
 * MonthDays cells, and the full booking list for SelectedDate into DayBookings. The month commands
 * change DisplayMonth and then rebuild the grid. Changing SelectedDate re-marks the selected cell
 * in place and reloads only the day list. Construction starts InitAsync, which reloads settings
 * and then runs the month and day loads in that order. Both loads read DisplayMonth or
 * SelectedDate before awaiting, and drop or redo their work when that value has moved on by the
 * time the query returns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Services
{
    // ============================================================
    // VIEW-MODEL
    // ============================================================

    public partial class BookingCalendarVM : ObservableObject
    {
        /// <summary>
        /// Guards only LoadDayAsync against overlapping runs; month loads neither check nor set it.
        /// </summary>
        [ObservableProperty] private bool isLoading;
        /// <summary>
        /// Sum of all values in the dictionary that GetMonthCountsAsync returns for DisplayMonth.
        /// </summary>
        [ObservableProperty] private int monthTotal;
        /// <summary>
        /// Counts bookings on SelectedDate whose Status is neither "Cancelled" nor "NoShow", while
        /// DayBookings still lists those too.
        /// </summary>
        [ObservableProperty] private int dayCount;

        /// <summary>
        /// Starts from the helper's cached settings and is replaced once the forced reload in
        /// InitAsync completes.
        /// </summary>
        [ObservableProperty]
        private BookingSystemSettings settings = BookingSystemHelper.Settings;

        /// <summary>
        /// Always the first day of a month at midnight, because every assignment either builds such
        /// a date or shifts one by whole months.
        /// </summary>
        private DateTime _displayMonth;
        private DateTime _selectedDate = DateTime.Today;

        /// <summary>
        /// Built once at construction from the current culture, so the header does not follow a
        /// later culture change.
        /// </summary>
        public List<string> WeekDayNames { get; } = BuildWeekDayNames();
        public ObservableCollection<BookingCalendarDay> MonthDays { get; } = new();
        public ObservableCollection<ServiceBookingModel> DayBookings { get; } = new();

        public BookingCalendarVM()
        {
            _displayMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            InitAsync();     // fire-and-forget; refreshed after settings load
        }

        // ---------- bindable state ----------

        public DateTime DisplayMonth
        {
            get => _displayMonth;
            private set
            {
                if (_displayMonth == value) return;
                _displayMonth = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(MonthTitle));
            }
        }

        public string MonthTitle => DisplayMonth.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

        public DateTime SelectedDate
        {
            get => _selectedDate;
            set
            {
                // Compares only the date parts, so a value that differs just by time of day is
                // ignored, and only the date is stored.
                if (_selectedDate.Date == value.Date) return;
                _selectedDate = value.Date;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedDateTitle));
                // The grid is re-marked in place rather than rebuilt, and the day reload that
                // follows is not awaited.
                HighlightSelection();
                LoadDayAsync();
            }
        }

        public string SelectedDateTitle => SelectedDate.ToString("ddd, dd MMM yyyy", CultureInfo.CurrentCulture);

        // ---------- commands ----------

        [JsonIgnore]
        public ICommand PrevMonthBtn => new RelayCommand<object>(_ =>
        {
            // Each read of this property builds a new command. The month is shifted first so that
            // LoadMonthAsync reads the new DisplayMonth.
            DisplayMonth = DisplayMonth.AddMonths(-1);
            _ = LoadMonthAsync();
        });

        [JsonIgnore]
        public ICommand NextMonthBtn => new RelayCommand<object>(_ =>
        {
            DisplayMonth = DisplayMonth.AddMonths(1);
            _ = LoadMonthAsync();
        });

        [JsonIgnore]
        public ICommand TodayBtn => new RelayCommand<object>(_ =>
        {
            DisplayMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // If SelectedDate is already today, the setter returns early and the day list is not
            // reloaded; the month reload below still runs.
            SelectedDate = DateTime.Today;
            _ = LoadMonthAsync();
        });

        [JsonIgnore]
        public ICommand SelectDayBtn => new RelayCommand<BookingCalendarDay>(d =>
        {
            // A null parameter is ignored, and clicking the already selected day does nothing
            // because the setter compares dates.
            if (d != null) SelectedDate = d.Date;
        });

        [JsonIgnore]
        public IAsyncCommand RefreshBtn => new RelayCommandAsync(async _ =>
        {
            // The two loads are awaited in sequence, so the day list reloads only after the grid
            // has been rebuilt.
            await LoadMonthAsync();
            await LoadDayAsync();
        });

        // ---------- loading ----------

        private static List<string> BuildWeekDayNames()
        {
            var culture = CultureInfo.CurrentCulture;
            var first = culture.DateTimeFormat.FirstDayOfWeek;
            // Rotates the culture's abbreviated names so they start at FirstDayOfWeek; with Monday
            // (1), the indices read are 1,2,3,4,5,6,0.
            return Enumerable.Range(0, 7)
                .Select(i => culture.DateTimeFormat.AbbreviatedDayNames[((int)first + i) % 7])
                .ToList();
        }

        private async Task InitAsync()
        {
            // With force: true the settings are loaded fresh rather than reused, and the grid and
            // day list load only after this returns.
            Settings = await BookingSystemHelper.LoadSettingsAsync(force: true);
            await LoadMonthAsync();
            await LoadDayAsync();
        }

        private void HighlightSelection()
        {
            foreach (var cell in MonthDays)
                cell.IsSelected = cell.Date.Date == SelectedDate.Date;
        }

        public async Task LoadMonthAsync()
        {
            try
            {
                var month = DisplayMonth;
                var counts = await BookingSystemHelper.GetMonthCountsAsync(month);
                // Drops the result when DisplayMonth changed during the await, so a slow reply for
                // an earlier month cannot overwrite a newer grid.
                if (month != DisplayMonth) return;
                MonthTotal = counts.Values.Sum();

                var first = new DateTime(DisplayMonth.Year, DisplayMonth.Month, 1);
                var firstDow = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
                // Gives the number of days between the week start and the 1st. If the 1st is a
                // Wednesday (3) and weeks start on Monday (1), then (3 - 1 + 7) % 7 = 2, so the
                // grid begins two days earlier.
                int offset = (((int)first.DayOfWeek - (int)firstDow) + 7) % 7;
                var gridStart = first.AddDays(-offset);

                MonthDays.Clear();
                // Forty-two cells are six full weeks, which is enough for the largest offset of 6
                // plus 31 days.
                for (int i = 0; i < 42; i++)
                {
                    var date = gridStart.AddDays(i);
                    MonthDays.Add(new BookingCalendarDay
                    {
                        Date = date,
                        IsCurrentMonth = date.Month == DisplayMonth.Month,
                        Count = counts.TryGetValue(date.Date, out var c) ? c : 0,
                        IsSelected = date.Date == SelectedDate.Date
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("BookingCalendarVM.LoadMonthAsync: " + ex.Message);
            }
        }

        public async Task LoadDayAsync()
        {
            // A call made while a load is running returns at once; the running load reloads
            // afterwards if the date changed meanwhile.
            if (IsLoading) return;
            IsLoading = true;
            // Captured before the await so that the check at the end can detect a selection change
            // made during the load.
            var date = SelectedDate;
            try
            {
                var list = await BookingSystemHelper.LoadBookingsAsync(date, date);

                DayBookings.Clear();
                foreach (var b in list) DayBookings.Add(b);

                DayCount = list.Count(x => x.Status != "Cancelled" && x.Status != "NoShow");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug("BookingCalendarVM.LoadDayAsync: " + ex.Message);
            }
            finally
            {
                // Cleared before the recursive call below, because otherwise that call would
                // return at once on the guard.
                IsLoading = false;
            }
            if (date != SelectedDate) await LoadDayAsync();
        }
    }
}
