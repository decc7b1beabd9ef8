using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZendeRix.Constants;

namespace ZendeRix.Models
{
    /// <summary>
    /// One menu entry (a card in a main menu page or a tab): which page it opens (Uri), under
    /// which main menu it stands (MainMenu) and whether it is a report.
    /// </summary>
    public partial class MenuDatas : ObservableObject
    {
        /// <summary>The menu id; user powers and favourites refer to entries by it.</summary>
        public int id { get; set; }

        /// <summary>Sort order inside its main menu.</summary>
        public int odr { get; set; }

        /// <summary>The entry's title.</summary>
        public string Submenu { get; set; } = "";

        public MenuUri Uri { get; set; } = MenuUri.NotFound;

        /// <summary>The main menu (side menu GoTo) the entry belongs to.</summary>
        public string MainMenu { get; set; } = "";

        /// <summary>The group heading the entry is shown under in its page.</summary>
        public string Head { get; set; } = "";

        public bool IsReport { get; set; }

        /// <summary>Icon name and colour.</summary>
        public string kind { get; set; } = "";
        public string color { get; set; } = "";
        public string svg { get; set; } = "";

        /// <summary>Routing: the target (page/window key), the function and its parameter.</summary>
        public string Variable { get; set; } = "";
        public string Fun { get; set; } = "";
        public string pram { get; set; } = "";

        public string Descri { get; set; } = "";

        /// <summary>How often the entry was opened (most-used list).</summary>
        public int ai { get; set; }

        public MenuDatas ShallowCopy() => (MenuDatas)MemberwiseClone();

        public override string ToString() => Submenu;
    }

    /// <summary>A main menu in the side bar: its title, icon and the entries it holds.</summary>
    public partial class SideMenuData : ObservableObject
    {
        public string Title { get; set; } = "";
        public string Icon { get; set; } = "";
        public string Color { get; set; } = "";

        /// <summary>The main menu key entries refer to through MenuDatas.MainMenu ("CRM", "Finance", "HRM" ...).</summary>
        public string GoTo { get; set; } = "";

        public int odr { get; set; }

        public List<MenuDatas> Data { get; set; } = new();
    }

    /// <summary>An open tab of the shell: the menu entry it shows and the page in it.</summary>
    public partial class TabbedMenuClass : ObservableObject
    {
        public Guid TabId { get; } = Guid.NewGuid();

        [ObservableProperty]
        public partial string Header { get; set; } = "";

        [ObservableProperty]
        public partial MenuDatas MenuData { get; set; }

        /// <summary>The page shown in the tab.</summary>
        [ObservableProperty]
        public partial object Content { get; set; }

        [ObservableProperty]
        public partial object DataContext { get; set; }

        [ObservableProperty]
        public partial bool IsSelected { get; set; }
    }

    /// <summary>
    /// The menu of the logged-in user: all entries they may open, grouped into the side-bar main
    /// menus, their favourites and the main menu selected.
    /// </summary>
    public partial class MenuDataMain : ObservableObject
    {
        /// <summary>Every entry the user may open.</summary>
        [ObservableProperty]
        public partial ObservableCollection<MenuDatas> Data { get; set; } = new();

        [ObservableProperty]
        public partial ObservableCollection<SideMenuData> sideMenuDatas { get; set; } = new();

        [ObservableProperty]
        public partial SideMenuData SelectedMenu { get; set; }

        /// <summary>Ids of the entries the user marked favourite.</summary>
        public List<int> FavouriteMenuIds { get; set; } = new();

        /// <summary>Ids of the entries the user's power leaves out; empty for full access.</summary>
        public List<int> menuAccessLimitedTo { get; set; } = new();

        [ObservableProperty]
        public partial bool ShowInvoice { get; set; } = true;

        [ObservableProperty]
        public partial bool ShowNewInventory { get; set; } = true;

        /// <summary>
        /// Rebuilds Data and the side-bar menus from MenuList.AllMenuCards without the entries in
        /// menuAccessLimitedTo, keeping the main menu selected when it still exists. The Reports
        /// side menu holds the report entries of every main menu (ReportPageViewModel groups them).
        /// </summary>
        public void ReloadData()
        {
            List<MenuDatas> allowed = MenuList.AllMenuCards
                .Where(m => !menuAccessLimitedTo.Contains(m.id))
                .OrderBy(m => m.odr)
                .ToList();
            Data = new ObservableCollection<MenuDatas>(allowed);

            string selected = SelectedMenu?.GoTo;
            var sides = new ObservableCollection<SideMenuData>();
            foreach (SideMenuData side in MenuList.MainMenus.OrderBy(s => s.odr))
            {
                sides.Add(new SideMenuData
                {
                    Title = side.Title,
                    Icon = side.Icon,
                    Color = side.Color,
                    GoTo = side.GoTo,
                    odr = side.odr,
                    Data = string.Equals(side.GoTo, "Reports", StringComparison.OrdinalIgnoreCase)
                        ? allowed.Where(m => m.IsReport).ToList()
                        : allowed.Where(m => string.Equals(m.MainMenu, side.GoTo, StringComparison.OrdinalIgnoreCase)).ToList()
                });
            }
            sideMenuDatas = sides;
            SelectedMenu = sides.FirstOrDefault(s => s.GoTo == selected) ?? sides.FirstOrDefault();
            ZendeRix.VM.Menu.BasePageViewModel.RaiseMenuStructureChanged();
        }
    }

    /// <summary>The menu entries the user opens most, each with its use count (MenuDatas.ai).</summary>
    public class MenuAiList
    {
        public List<MenuDatas> MostUsed { get; set; } = new();
    }

    /// <summary>The menu catalogue and the helpers the menu pages share.</summary>
    public static class MenuList
    {
        /// <summary>Every menu entry of the program. The shell fills it when it loads its menu.</summary>
        public static List<MenuDatas> AllMenuCards { get; set; } = new();

        /// <summary>The side-bar main menus (no entries); the shell fills it with AllMenuCards.</summary>
        public static List<SideMenuData> MainMenus { get; set; } = new();

        /// <summary>
        /// Runs an action on the UI thread; the app sets it at startup. When unset the action runs
        /// on the calling thread.
        /// </summary>
        public static Action<Action> UiThreadInvoke { get; set; }

        /// <summary>The admin power sees every menu.</summary>
        public static bool IsAdminPower(string userpower)
            => string.Equals((userpower ?? "").Trim(), "Admin", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Groups the entries by their heading, in menu order; when the user has favourites among
        /// them (or favourite reports), a "Favourites" group comes first and those entries leave
        /// their own group.
        /// </summary>
        public static IEnumerable<IGrouping<string, MenuDatas>> GroupWithFavouritesFirst<T>(this IEnumerable<T> items, IEnumerable<int> favouriteIds, bool hasFavouriteReports = false) where T : MenuDatas
        {
            List<MenuDatas> list = (items ?? Enumerable.Empty<T>()).Cast<MenuDatas>().OrderBy(m => m.odr).ToList();
            HashSet<int> fav = new(favouriteIds ?? Enumerable.Empty<int>());
            List<MenuDatas> favourites = list.Where(m => fav.Contains(m.id)).ToList();
            var groups = new List<IGrouping<string, MenuDatas>>();
            if (favourites.Count > 0 || hasFavouriteReports)
                groups.Add(new MenuGrouping("Favourites", favourites));
            foreach (var g in list.Where(m => !fav.Contains(m.id)).GroupBy(m => string.IsNullOrEmpty(m.Head) ? m.MainMenu : m.Head))
                groups.Add(new MenuGrouping(g.Key, g.ToList()));
            return groups;
        }
    }
}
