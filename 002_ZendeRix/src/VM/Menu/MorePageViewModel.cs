/*
 * Supplies the "More" page's menu entries as groups, together with a localized title, for binding;
 * a menu refresh raises a change notice for MenuDatas, so bindings read it again.
 */
using ZendeRix.Models;
using ZendeRix.cs;

namespace ZendeRix.VM.Menu
{
    public class MorePageViewModel : BasePageViewModel
    {
        protected override void OnRefreshMenuDisplay() => OnPropertyChanged(nameof(MenuDatas));

        /// <summary>
        /// This uses the side-menu entry whose GoTo is "More", or an empty sequence if there is
        /// none, and regroups it on every read.
        /// </summary>
        public IEnumerable<IGrouping<string, MenuDatas>> MenuDatas =>
            MenuList.GroupWithFavouritesFirst(
                PelbevanPref._runtime.Menu.sideMenuDatas.FirstOrDefault(x => x.GoTo == "More")?.Data ?? Enumerable.Empty<MenuDatas>(),
                PelbevanPref._runtime.Menu.FavouriteMenuIds,
                false);

        public List<MenuDatas> FavouriteReportMenus => new();

        public bool HasFavouriteReports => false;

        public string Title => ZendeRixHelper.SwitchLanguage("More");
    }
}
