/*
 * Builds the reports page menu from the side-menu entry whose GoTo is "Reports", keeping only
 * report items ordered by odr. MenuDatas puts favourite reports, matched by id in
 * FavouriteMenuIds, into one localized "Favourite" group first, then groups the rest by MainMenu.
 * FavouriteReportMenus and HasFavouriteReports expose the favourites alone. Everything is
 * recomputed on each read, and OnRefreshMenuDisplay tells bindings to read again.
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
using System.Windows.Input;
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
    public class ReportPageViewModel : BasePageViewModel
    {
        protected override void OnRefreshMenuDisplay()
        {
            OnPropertyChanged(nameof(MenuDatas));
            OnPropertyChanged(nameof(FavouriteReportMenus));
            OnPropertyChanged(nameof(HasFavouriteReports));
        }
        public IEnumerable<IGrouping<string, MenuDatas>> MenuDatas
        {
            // Because this is an iterator, the whole grouping reruns each time a binding
            // enumerates it, so it reflects the current favourites.
            get
            {
                var reportMenus = (PelbevanPref._runtime.Menu.sideMenuDatas
                    .FirstOrDefault(x => x.GoTo == "Reports")
                    ?.Data?.Where(x => x.IsReport) ?? Enumerable.Empty<MenuDatas>())
                    .OrderBy(x=>x.odr).ToList();

                var favIds = PelbevanPref._runtime.Menu.FavouriteMenuIds;
                var favourites = reportMenus.Where(x => favIds.Contains(x.id)).ToList();
                var others = reportMenus.Where(x => !favIds.Contains(x.id));

                var favouriteLabel = ZendeRixHelper.SwitchLanguage("Favourite");

                // The favourite group is skipped when it is empty. Favourite items are also
                // excluded from their MainMenu group, so each report appears only once.
                if (favourites.Count > 0)
                    yield return new MenuGrouping(favouriteLabel, favourites);

                // GroupBy keeps the first-appearance order of the odr-sorted list. For example, A
                // (odr 1, X, favourite), B (odr 2, Y) and C (odr 3, X) give Favourite:[A], Y:[B],
                // X:[C].
                foreach (var g in others.GroupBy(x => x.MainMenu))
                    yield return new MenuGrouping(g.Key, g.OrderBy(x=>x.odr).ToList());
            }
        }
        public List<MenuDatas> FavouriteReportMenus
        {
            get
            {
                var sideMenu = PelbevanPref._runtime.Menu.sideMenuDatas
                    .FirstOrDefault(x => x.GoTo == "Reports");

                if (sideMenu?.Data == null)
                    return new List<MenuDatas>();

                var reportMenus = sideMenu.Data
                    .Where(x => x.IsReport && PelbevanPref._runtime.Menu.FavouriteMenuIds.Contains(x.id))
                    .OrderBy(x => x.odr)
                    .ToList();

                return reportMenus ?? new List<MenuDatas>();
            }
        }

        /// <summary>
        /// This rebuilds the favourites list on every read, and a null list counts as false.
        /// </summary>
        public bool HasFavouriteReports => FavouriteReportMenus?.Count > 0;
        public string Title => ZendeRixHelper.SwitchLanguage("Reports");

        public ReportPageViewModel() { }
    }
}
