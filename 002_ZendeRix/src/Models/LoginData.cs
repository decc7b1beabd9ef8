using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// Who is logged in (PelbevanPref._runtime.LoginData): the staff id written as creator/user on
    /// every record, the name shown, and the power (role) name whose rights apply.
    /// </summary>
    public partial class LoginData : ObservableObject
    {
        [ObservableProperty]
        public partial string userId { get; set; } = "";

        [ObservableProperty]
        public partial string staff_name { get; set; } = "";

        /// <summary>The role name, a `powers`.`power` value ("admin" has every right).</summary>
        [ObservableProperty]
        public partial string userpower { get; set; } = "";
    }
}
