using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>A task name offered to staff workflows, stored as JSON in `pelbevan_pref` mode 'Test Task'.</summary>
    public partial class TaskAddModel : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial string Task { get; set; } = "";

        public void Dispose() => Task = "";
    }
}
