using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// What the agent QR code carries (serialized and encrypted by AgentQR): the database the
    /// agent app joins, and the address of this PC on the local network it reaches it through.
    /// It starts from the database settings this PC is connected with.
    /// </summary>
    public partial class AgentQrModel : ObservableObject
    {
        public AgentQrModel()
        {
            var db = SettingsModel._mySql?.MysqlTemp;
            dbhost = db?.Host ?? "";
            dbname = db?.DataBase ?? "";
            port = db?.Port ?? "";
        }

        /// <summary>The database host in the settings (a named sync host is offered as is).</summary>
        [ObservableProperty] public partial string dbhost { get; set; } = "";
        /// <summary>The address the agent connects to (chosen in the server list).</summary>
        [ObservableProperty] public partial string dbserver { get; set; } = "";
        [ObservableProperty] public partial string dbname { get; set; } = "";
        [ObservableProperty] public partial string port { get; set; } = "";
    }
}
