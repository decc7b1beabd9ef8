namespace ZendeRix.Models
{
    /// <summary>The package's menu list carried by the version file (PelbeVanVersionFileData.menulist).</summary>
    public class PackageMenuList
    {
    }
}
