using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class OrgRules
    {
        /// <summary>
        /// Set when the organisation rules are opened to fill the payroll journal accounts (the
        /// payroll screen, or the rules window's payroll button): the window shows that section.
        /// Not saved with the rules.
        /// </summary>
        [JsonIgnore]
        [ObservableProperty] public partial bool ShowPayRoll { get; set; }
    }
}
