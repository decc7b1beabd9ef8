using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.Models;

public partial class SettingsModel
{
    public partial class EcommerceSettings
    {
        /// <summary>Sound the alarm while online orders wait unattended; a change starts or stops it at once.</summary>
        [ObservableProperty]
        public partial bool EcomAlertSound { get; set; } = true;

        partial void OnEcomAlertSoundChanged(bool value) => EcomUnattendedHelper.OnAlertSettingChanged();
    }
}
