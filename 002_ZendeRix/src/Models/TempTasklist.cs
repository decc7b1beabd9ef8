using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The task being entered on the task screen (stored as JSON, read back as vmTaskReport): the
    /// date (dd-MM-yyyy), staff, check-in and check-out times, task, customer and note, its task
    /// lines and whether an existing task is being edited.
    /// </summary>
    public partial class TempTasklist : ObservableObject
    {
        [ObservableProperty] public partial string Date { get; set; } = "";
        [ObservableProperty] public partial string task_staff { get; set; } = "";
        [ObservableProperty] public partial string tim_checkin { get; set; } = "";
        [ObservableProperty] public partial string tim_checkout { get; set; } = "";
        [ObservableProperty] public partial string tasks { get; set; } = "";
        [ObservableProperty] public partial string task_Customer { get; set; } = "";
        [ObservableProperty] public partial string task_Note { get; set; } = "";
        [ObservableProperty] public partial bool editing { get; set; }
        public ObservableCollection<vmMultiTask> Data { get; set; } = new();
    }
}
