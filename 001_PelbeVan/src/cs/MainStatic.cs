using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using PelbeVanHelper1;
using ZendeRix.cs;
using PelbeVanMainHelper;

namespace PelbeVan.cs
{
    /// <summary>
    /// Process-wide shared state. UIHistory is an observable list of visited menu items that views
    /// can bind to.
    /// </summary>
    public static class MainStatic
    {
        public static ObservableCollection<MenuItems> UIHistory { get; set; } = new ObservableCollection<MenuItems> ();
    }
}
