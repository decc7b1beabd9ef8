using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.VM.Menu
{
    /// <summary>
    /// ViewModel of CRM Page UC
    /// </summary>
    public class CrmPageViewModel : BasePageViewModel
    {
        /// <summary>
        /// Every property below is computed from the runtime preferences on each read, with no
        /// backing field. The view only picks up menu changes when these notifications are raised.
        /// </summary>
        protected override void OnRefreshMenuDisplay()
        {
            OnPropertyChanged(nameof(MenuDatas));
            OnPropertyChanged(nameof(ReportMenus));
            OnPropertyChanged(nameof(FavouriteReportMenus));
            OnPropertyChanged(nameof(HasFavouriteReports));
            OnPropertyChanged(nameof(ShowReportMenu));
            OnPropertyChanged(nameof(HasTicketDeskAccess));
            OnPropertyChanged(nameof(HasLeadsAccess));
            OnPropertyChanged(nameof(HasCrmAccess));
        }

        /// <summary>
        /// Gets all Menus according to specific Main Menu
        /// </summary>
        public IEnumerable<IGrouping<string, MenuDatas>> MenuDatas
        {
            get
            {
                var sp = PelbevanPref._runtime;
                // Only the side menu entry whose GoTo is "CRM" is used. A missing entry or null
                // Data gives an empty grouping instead of null.
                var d = sp.Menu.sideMenuDatas.FirstOrDefault(x => x.GoTo == "CRM")?.Data?.Where(x => !x.IsReport);
                // Reading HasFavouriteReports here also runs the favourite report query.
                return (d ?? Enumerable.Empty<MenuDatas>()).GroupWithFavouritesFirst(sp.Menu.FavouriteMenuIds, HasFavouriteReports);
            }
        }
        /// <summary>
        /// Gets all favourite report Menus
        /// </summary>
        public List<MenuDatas> FavouriteReportMenus
        {
            get
            {
                var sp = PelbevanPref._runtime;
                // Favourites and ReportMenus split the CRM reports on FavouriteMenuIds, so each
                // report is in exactly one list. Both are ordered by odr and are never null.
                return sp.Menu.sideMenuDatas.FirstOrDefault(x => x.GoTo == "CRM")?.Data?.Where(x => x.IsReport && sp.Menu.FavouriteMenuIds.Contains(x.id)).OrderBy(x => x.odr).ToList() ?? new List<MenuDatas>();
            }
        }

        /// <summary>
        /// Gets Has favourite Report Menus or not
        /// </summary>
        public bool HasFavouriteReports => FavouriteReportMenus?.Count > 0;
        /// <summary>
        /// Gets all Report Menus
        /// </summary>
        public List<MenuDatas> ReportMenus
        {
            get
            {
                var sp = PelbevanPref._runtime;
                return sp.Menu.sideMenuDatas.FirstOrDefault(x => x.GoTo == "CRM")?.Data?.Where(x => x.IsReport && !sp.Menu.FavouriteMenuIds.Contains(x.id)).OrderBy(x => x.odr).ToList() ?? new List<MenuDatas>();
            }
        }
        /// <summary>
        /// Gets Display the report menu or not
        /// </summary>
        public bool ShowReportMenu => ReportMenus?.Count > 0;

        /// <summary>
        /// Gets the Title of the page
        /// </summary>
        public string Title => ZendeRixHelper.SwitchLanguage("CRM");

        /// <summary>
        /// Indicates whether the user has access to the Ticket Desk page
        /// </summary>
        public bool HasTicketDeskAccess => PelbevanPref._runtime.Menu?.Data?.Any(x => x.Uri == MenuUri.TicketDesk) ?? false;
        /// <summary>
        /// Indicates whether the user has access to the Leads page
        /// </summary>
        public bool HasLeadsAccess => PelbevanPref._runtime.Menu?.Data?.Any(x => x.Uri == MenuUri.NewLead) ?? false;
        /// <summary>
        /// Indicates whether the user has access to the CRM page
        /// </summary>
        public bool HasCrmAccess => PelbevanPref._runtime.Menu?.Data?.Any(x => x.MainMenu == "CRM") ?? false;
    }
}
