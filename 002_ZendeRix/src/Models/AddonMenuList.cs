namespace ZendeRix.Models
{
    /// <summary>
    /// The add-on integrations the version file grants (PelbeVanVersionFileData.addon_menulist):
    /// keys offered outright, keys shown but not enabled, and keys locked off.
    /// </summary>
    public class AddonMenuList
    {
        public List<string> Integrations { get; set; } = new();
        public List<string> ShownIntegrations { get; set; } = new();
        public List<string> LockedIntegrations { get; set; } = new();
    }
}
