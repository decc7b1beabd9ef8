using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// One staff task (the `staff_workflow` row's moredetails JSON): what is to be done, for which
    /// shop/customer, by whom, when (date_work + DateWorkTime) and by when (deadline_work +
    /// DeadlineTime), its status and history. The task editor derives from it.
    /// </summary>
    public partial class Staff_workflow : ObservableObject
    {
        [ObservableProperty] public partial string idx { get; set; } = "";
        [ObservableProperty] public partial string task { get; set; } = "";
        /// <summary>The workflow status picked for the task ("" = none).</summary>
        [ObservableProperty] public partial string task_status { get; set; } = "";
        /// <summary>The single assignee of older records.</summary>
        [ObservableProperty] public partial string staff_name { get; set; } = "";
        [ObservableProperty] public partial List<string> AssignedToNames { get; set; } = new();
        [ObservableProperty] public partial string CreatedByUserId { get; set; } = "";
        [ObservableProperty] public partial string CreatedByName { get; set; } = "";
        [ObservableProperty] public partial string shopName { get; set; } = "";
        [ObservableProperty] public partial string ShopId { get; set; } = "";
        [ObservableProperty] public partial DateTime date_work { get; set; }
        [ObservableProperty] public partial DateTime? DateWorkTime { get; set; }
        /// <summary>The deadline day as yyyy-MM-dd.</summary>
        [ObservableProperty] public partial string deadline_work { get; set; } = "";
        [ObservableProperty] public partial DateTime? DeadlineTime { get; set; }
        [ObservableProperty] public partial DateTime? Reminder { get; set; }
        [ObservableProperty] public partial string TaskState { get; set; } = "";
        [ObservableProperty] public partial double ProgressPercent { get; set; }
        [ObservableProperty] public partial bool IsCompleted { get; set; }
        /// <summary>Until when (UTC) the assignee snoozed the task's prompts.</summary>
        [ObservableProperty] public partial DateTime? SnoozeUntilUtc { get; set; }
        public List<StaffWorkflowLog> StatusHistory { get; set; } = new();

        /// <summary>True while an existing task is open in the editor.</summary>
        [JsonIgnore][ObservableProperty] public partial bool isEditing { get; set; }
        [JsonIgnore][ObservableProperty] public partial string SearchShopName { get; set; } = "";
        [JsonIgnore][ObservableProperty] public partial ShopDetailsModel? FilterShop { get; set; }
        [JsonIgnore][ObservableProperty] public partial bool ShowShopPopup { get; set; }
        [JsonIgnore][ObservableProperty] public partial CustomerModel? SelectCustomer { get; set; }
        [JsonIgnore][ObservableProperty] public partial List<CustomerModel> CustomerList { get; set; } = new();

        /// <summary>The shops matching the shop search.</summary>
        [JsonIgnore]
        public IEnumerable<ShopDetailsModel> ShopList => PelbevanPref._ShopDetailsList.ShopList
            .Where(s => string.IsNullOrEmpty(SearchShopName) || (s.ShopName ?? "").Contains(SearchShopName, StringComparison.OrdinalIgnoreCase));

        /// <summary>When the task is due to be done: the work day at the work time.</summary>
        [JsonIgnore]
        public DateTime? TargetDateTime => date_work == default
            ? DateWorkTime
            : date_work.Date + (DateWorkTime?.TimeOfDay ?? TimeSpan.Zero);

        /// <summary>The deadline: the deadline day at the deadline time; null without a deadline day.</summary>
        [JsonIgnore]
        public DateTime? DeadlineDateTime => DateTime.TryParse(deadline_work, out var d)
            ? d.Date + (DeadlineTime?.TimeOfDay ?? TimeSpan.Zero)
            : null;

        [JsonIgnore] public bool IsFinishedMode => IsCompleted || IsStatus("Completed") || IsStatus("Finished");
        [JsonIgnore] public bool IsOverdueMode => !IsFinishedMode && DeadlineDateTime is DateTime dl && dl < DateTime.Now;
        [JsonIgnore] public bool IsStartedMode => !IsFinishedMode && !IsOverdueMode && (IsStatus("Started") || ProgressPercent > 0);
        [JsonIgnore] public bool IsPendingMode => !IsFinishedMode && !IsOverdueMode && !IsStartedMode;

        private bool IsStatus(string s) =>
            string.Equals(TaskState, s, StringComparison.OrdinalIgnoreCase) || string.Equals(task_status, s, StringComparison.OrdinalIgnoreCase);

        partial void OnSearchShopNameChanged(string value) => OnPropertyChanged(nameof(ShopList));

        /// <summary>Time left until the target time ("" without one; "Due" once passed).</summary>
        [JsonIgnore]
        public string CountdownText
        {
            get
            {
                if (TargetDateTime is not DateTime t) return "";
                var left = t - DateTime.Now;
                if (left <= TimeSpan.Zero) return "Due";
                return left.TotalDays >= 1 ? $"{(int)left.TotalDays}d {left.Hours}h" : $"{left.Hours:00}:{left.Minutes:00}:{left.Seconds:00}";
            }
        }

        /// <summary>Refreshes the live countdown and the time-based modes.</summary>
        public void RaiseCountdown()
        {
            OnPropertyChanged(nameof(CountdownText));
            OnPropertyChanged(nameof(IsOverdueMode));
            OnPropertyChanged(nameof(IsPendingMode));
            OnPropertyChanged(nameof(IsStartedMode));
        }

        /// <summary>Adds an entry to the task's history (now, by the given user).</summary>
        public void LogHistory(string action, string byUserId, string byName, string detail)
        {
            StatusHistory ??= new();
            StatusHistory.Add(new StaffWorkflowLog { AtUtc = DateTime.UtcNow.ToString("o"), Action = action ?? "", ByUserId = byUserId ?? "", ByName = byName ?? "", Note = detail ?? "" });
        }

        /// <summary>Loads the active customers for the customer picker.</summary>
        public async void LoadCustomerList()
        {
            try
            {
                var list = new List<CustomerModel>();
                await foreach (var c in PelbeVanDb.MySQLStreamAsync(
                                   "SELECT `id`,`Name`,`MobNo` FROM `customer` WHERE COALESCE(`status`,'') != 'Disabled' ORDER BY `Name`;",
                                   r => new CustomerModel
                                   {
                                       id = r["id"]?.ToString() ?? "",
                                       Name = r["Name"]?.ToString() ?? "",
                                       MobNo = r["MobNo"]?.ToString() ?? ""
                                   }))
                    list.Add(c);
                CustomerList = list;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "LoadCustomerList");
            }
        }

        public Staff_workflow ShallowCopy() => (Staff_workflow)MemberwiseClone();
    }

}
