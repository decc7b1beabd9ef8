/*
 * Builds the purchase page's menu from the side-menu entry whose GoTo is "Supplier". It splits
 * that entry's items into non-report entries, favourite reports and the remaining reports. Every
 * property is recomputed from PelbevanPref._runtime.Menu on each read, so nothing is cached. When
 * the menu data or favourites change, OnRefreshMenuDisplay raises change notifications so that
 * bound views fetch the lists again.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ClosedXML.Excel;
using System.Windows;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;
using DeviceId;
using System.Management;

namespace ZendeRix.VM.Menu
{
    public class PurchasePageViewModel : BasePageViewModel
    {
        /// <summary>
        /// HasFavouriteReports is notified explicitly because a change to FavouriteReportMenus does
        /// not raise anything for it.
        /// </summary>
        protected override void OnRefreshMenuDisplay()
        {
            OnPropertyChanged(nameof(MenuDatas));
            OnPropertyChanged(nameof(ReportMenus));
            OnPropertyChanged(nameof(FavouriteReportMenus));
            OnPropertyChanged(nameof(HasFavouriteReports));
        }

        public IEnumerable<IGrouping<string, MenuDatas>> MenuDatas
        {
            get
            {
                // A missing Supplier entry or null Data falls back to an empty sequence, so the
                // grouping call never receives null.
                var menus = PelbevanPref._runtime.Menu.sideMenuDatas
                    .FirstOrDefault(x => x.GoTo == "Supplier")
                    ?.Data?.Where(x => !x.IsReport) ?? Enumerable.Empty<MenuDatas>();

                return MenuList.GroupWithFavouritesFirst(menus, PelbevanPref._runtime.Menu.FavouriteMenuIds, HasFavouriteReports);
            }
        }

        public List<MenuDatas> FavouriteReportMenus
        {
            get
            {
                var sideMenu = PelbevanPref._runtime.Menu.sideMenuDatas
                    .FirstOrDefault(x => x.GoTo == "Supplier");

                if (sideMenu?.Data == null)
                    return new List<MenuDatas>();

                // This keeps only report items whose id is in FavouriteMenuIds, sorted by odr.
                // ReportMenus takes the complement, so each report item lands in exactly one of
                // the two lists.
                var reportMenus = sideMenu.Data
                    .Where(x => x.IsReport && PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                    .OrderBy(x => x.odr)
                    .ToList();

                return reportMenus ?? new List<MenuDatas>();
            }
        }

        /// <summary>
        /// The favourites list is rebuilt on every read, and a null result compares as false.
        /// </summary>
        public bool HasFavouriteReports => FavouriteReportMenus?.Count > 0;

        public List<MenuDatas> ReportMenus
        {
            get
            {
                var sideMenu = PelbevanPref._runtime.Menu.sideMenuDatas
                  .FirstOrDefault(x => x.GoTo == "Supplier");
                var reportMenus = sideMenu?.Data?
                  .Where(x => x.IsReport && !PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                  .OrderBy(x => x.odr)
                  .ToList();

                return reportMenus ?? new List<MenuDatas>();
            }
        }

        /// <summary>
        /// ReportMenus is read twice here, and each read rebuilds the list from the runtime menu.
        /// </summary>
        public bool ShowReportMenu => ReportMenus != null && ReportMenus.Count > 0;
        public string Title => ZendeRixHelper.SwitchLanguage("Purchase");

        public PurchasePageViewModel() { }
    }
}
