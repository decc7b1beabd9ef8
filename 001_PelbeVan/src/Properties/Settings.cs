using System.Configuration;

namespace PelbeVan.Properties
{
    /// <summary>
    /// This PC's own user settings (kept per Windows user in the user.config of the program):
    /// the language the screens are shown in.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>The culture code of the chosen screen language ("en" = English).</summary>
        [UserScopedSetting]
        [DefaultSettingValue("en")]
        public string selectedlanguage
        {
            get => (string)this[nameof(selectedlanguage)];
            set => this[nameof(selectedlanguage)] = value;
        }
    }
}
