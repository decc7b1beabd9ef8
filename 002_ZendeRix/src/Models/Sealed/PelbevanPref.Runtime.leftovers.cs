using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models.Sealed;

public sealed partial class PelbevanPref
{
    public partial class Runtime
    {
        /// <summary>The running program's version (the start assembly's), "" when it can't be read; shown in About and sent with bug reports.</summary>
        public string version => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";

        /// <summary>The database the program works on (the one the database settings point at), "" when none is set.</summary>
        public string selectedDB => SettingsModel._mySql?.MysqlTemp?.DataBase ?? "";

        /// <summary>Connection string of the central database when one is configured; "" makes the central dashboard use the default provider.</summary>
        [ObservableProperty]
        public partial string CentralConnectionString { get; set; } = "";

        /// <summary>Settings was opened with setsinca (the Windows shortcut) without signing in: no session, so sync does not run.</summary>
        [ObservableProperty]
        public partial bool IsSetPelbeVanMode { get; set; }
    }
}
