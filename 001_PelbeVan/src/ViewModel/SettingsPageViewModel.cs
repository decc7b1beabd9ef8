using ZendeRix.VM;

namespace PelbeVan.ViewModel
{
    /// <summary>
    /// The settings menu page's view-model: the settings themselves (SettingsVM: the settings
    /// password and the print template files) for the page and the settings screens it opens.
    /// </summary>
    public class SettingsPageViewModel
    {
        public SettingsVM VM { get; } = new SettingsVM();
    }
}
