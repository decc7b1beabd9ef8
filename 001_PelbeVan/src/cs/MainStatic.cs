using System.Collections.ObjectModel;
using PelbeVan.ViewModel;
using ZendeRix.Models;

namespace PelbeVan.cs
{
    /// <summary>
    /// Process-wide shared state. UIHistory is an observable list of visited menu items that views
    /// can bind to; mainVM is the shell's view-model (null until the shell opens).
    /// </summary>
    public static class MainStatic
    {
        public static ObservableCollection<MenuDatas> UIHistory { get; set; } = new ObservableCollection<MenuDatas>();

        public static MainVM mainVM { get; set; }
    }
}
