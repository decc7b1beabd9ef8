using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Services
{
    /// <summary>
    /// One archived (older) database a history report can search besides the current one.
    /// </summary>
    public partial class JobHistoryArchiveOption : ObservableObject
    {
        public JobHistoryArchiveOption(MySqlSettings settings)
        {
            Settings = settings;
        }

        /// <summary>Connection settings of the archived database.</summary>
        public MySqlSettings Settings { get; }

        public string DataBase => Settings?.DataBase ?? "";

        /// <summary>The database name as shown in the picker.</summary>
        public string DisplayName => DataBase;

        [ObservableProperty] private bool _isSelected;
    }
}
