using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace ZendeRix.Models
{
    /// <summary>
    /// A day, shift or counter opening as kept in the `moredetails` JSON of an `opening` row
    /// (`type` = "day", "shift" or "counter"): the business day, the shift, the counter, start and
    /// end ("yyyy-MM-dd HH:mm:00") and, for a shift, the staff placed at each counter. UI holds what
    /// the opening screens show besides (the row's amount, status and id, the earlier openings).
    /// </summary>
    public partial class CounterOpeningModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        public partial string type { get; set; } = "";

        [ObservableProperty]
        public partial string day { get; set; } = "";

        [ObservableProperty]
        public partial string shift { get; set; } = "";

        [ObservableProperty]
        public partial string counter { get; set; } = "";

        [ObservableProperty]
        public partial string start { get; set; } = "";

        [ObservableProperty]
        public partial string end { get; set; } = "";

        /// <summary>True while an existing opening is being edited (the next save updates it).</summary>
        [ObservableProperty]
        public partial bool isEdit { get; set; }

        /// <summary>In a shift: which staff works at which counter (name = the counter).</summary>
        [ObservableProperty]
        public partial ObservableCollection<BillingCounter> staffs { get; set; } = new();

        /// <summary>The date the opening is saved under (the `date` column).</summary>
        [ObservableProperty]
        [property: JsonIgnore]
        public partial DateTime OpDate { get; set; } = DateTime.Today;

        [ObservableProperty]
        public partial CounterOpeningUI UI { get; set; } = new();

        /// <summary>start as a date and time; today's date when it is empty or unreadable.</summary>
        [JsonIgnore]
        public DateTime StartDateTime => ParseStamp(start);

        /// <summary>end as a date and time; today's date when it is empty or unreadable.</summary>
        [JsonIgnore]
        public DateTime EndDateTime => ParseStamp(end);

        partial void OnstartChanged(string value) => OnPropertyChanged(nameof(StartDateTime));
        partial void OnendChanged(string value) => OnPropertyChanged(nameof(EndDateTime));

        private static DateTime ParseStamp(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DateTime.Today;
            if (DateTime.TryParseExact(value.Trim(), new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                return d;
            return DateTime.TryParse(value, out d) ? d : DateTime.Today;
        }

        /// <summary>A copy sharing staffs and UI with this one.</summary>
        public CounterOpeningModel ShallowCopy() => (CounterOpeningModel)MemberwiseClone();

        /// <summary>Empties the opening for the next entry (UI's list and switches stay).</summary>
        public void Dispose()
        {
            type = "";
            day = "";
            shift = "";
            counter = "";
            start = "";
            end = "";
            isEdit = false;
            staffs = new();
            UI.amt = 0;
            UI.id = "";
            UI.date = "";
            UI.Status = "";
            UI.showUpdateBtn = false;
        }
    }

    /// <summary>What the opening screens show with an opening.</summary>
    public partial class CounterOpeningUI : ObservableObject
    {
        /// <summary>The opening cash (the `amt` column).</summary>
        [ObservableProperty]
        public partial double amt { get; set; }

        [ObservableProperty]
        public partial string id { get; set; } = "";

        [ObservableProperty]
        public partial string date { get; set; } = "";

        /// <summary>The row's `Status`: "" while open.</summary>
        [ObservableProperty]
        public partial string Status { get; set; } = "";

        [ObservableProperty]
        [property: JsonIgnore]
        public partial bool showUpdateBtn { get; set; }

        /// <summary>Day closing is in use (OrgRules.OrgClosing.dayClosing).</summary>
        [ObservableProperty]
        [property: JsonIgnore]
        public partial bool showDay { get; set; }

        /// <summary>Shift closing is in use (OrgRules.OrgClosing.shiftClosing).</summary>
        [ObservableProperty]
        [property: JsonIgnore]
        public partial bool showShift { get; set; }

        /// <summary>The user's earlier openings.</summary>
        [ObservableProperty]
        [property: JsonIgnore]
        public partial ObservableCollection<CounterOpeningModel> listPrev { get; set; } = new();
    }

    /// <summary>A staff member placed at a billing counter in a shift.</summary>
    public partial class BillingCounter : ObservableObject
    {
        /// <summary>The counter's name.</summary>
        [ObservableProperty]
        public partial string name { get; set; } = "";

        [ObservableProperty]
        public partial string staffId { get; set; } = "";

        [ObservableProperty]
        public partial string staffName { get; set; } = "";

        [ObservableProperty]
        public partial bool active { get; set; }

        public BillingCounter ShallowCopy() => (BillingCounter)MemberwiseClone();

        /// <summary>Empties the entry for the next counter.</summary>
        public void Dispose()
        {
            name = "";
            staffId = "";
            staffName = "";
            active = false;
        }
    }
}
