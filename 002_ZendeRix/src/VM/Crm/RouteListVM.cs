/*
 * Shows the stored route list, limited to the routes the current branch scope may see, and marks
 * which of them can be edited or moved. The constructor starts loading without awaiting it: it
 * reads the shared route list from the database, builds outlet choices in multi-branch mode, and
 * rebuilds the visible routes. Add, rename and delete first change the shared list in memory, then
 * write the whole list back as JSON through PersistAsync. If the save fails, an add is undone by
 * removing the route and a delete by reloading, while a rename keeps its new name.
 */
using static ZendeRix.Models.RoutModelList;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Crm
{
    public class RouteListVM : ObservableObject
    {
        /// <summary>
        /// Holds only routes that pass RouteVisible, as the same instances found in
        /// routModelList.RouteListV2, so a change to an item shows in both.
        /// </summary>
        ObservableCollection<RoutModelList.RoutModelSingle> _VisibleRoutes = new();
        public ObservableCollection<RoutModelList.RoutModelSingle> VisibleRoutes => _VisibleRoutes;

        ObservableCollection<OutletChoice>? _OutletChoices;
        public ObservableCollection<OutletChoice> OutletChoices => _OutletChoices ??= new();

        /// <summary>
        /// Id 0 is the "All outlets" entry added first by LoadOutletsAsync.
        /// </summary>
        public sealed record OutletChoice(int Id, string Name);

        public RouteListVM()
        {
            // Not awaited, so the constructor returns before loading ends and VisibleRoutes fills
            // in later.
            LoadRoute();
        }




        /// <summary>
        /// Reads the static PelbevanPref._RoutesList, so every instance works on the same list.
        /// </summary>
        public RoutModelList routModelList { get => PelbevanPref._RoutesList; }

        public bool ShowOutlet { get => PelbeVanBranchScope.IsMultiBranch; }

        /// <summary>
        /// False in single-branch mode; in multi-branch mode true unless a current scope exists and
        /// is not main, so a null Current allows moving.
        /// </summary>
        public bool CanMoveRoutes
        {
            get
            {
                if (!PelbeVanBranchScope.IsMultiBranch) return false;
                return !(PelbeVanBranchScope.Current?.IsMain == false);
            }
        }


        /// <summary>
        /// Each read of these properties builds a new command object.
        /// </summary>
        [JsonIgnore] public ICommand DeleteBtn { get => new RelayCommandAsync<RoutModelList.RoutModelSingle>(DeleteFn); }
        [JsonIgnore] public IAsyncCommand? AddBtn { get => new RelayCommandAsync(AddFn); }
        [JsonIgnore] public ICommand EditBtn { get => new RelayCommand<RoutModelList.RoutModelSingle>(EditFn); }
        [JsonIgnore] public ICommand ConfirmEditBtn { get => new RelayCommandAsync<RoutModelList.RoutModelSingle>(ConfirmEditFn); }
        [JsonIgnore] public ICommand CancelEditBtn { get => new RelayCommand<RoutModelList.RoutModelSingle>(CancelEditFn); }


        RoutModelList.RoutModelSingle? _Chooseditem;
        public RoutModelList.RoutModelSingle Chooseditem
        {
            // Creates an empty route on first read so bindings never get null; this creation
            // raises no change notification, only the setter does.
            get => _Chooseditem ?? (_Chooseditem = new RoutModelList.RoutModelSingle());
            set { _Chooseditem = value; OnPropertyChanged("Chooseditem"); }
        }

        /// <summary>
        /// Stores the whole list under the "RoutCustomer" key; WarmAsync runs only after a
        /// successful save in multi-branch mode, and its outcome does not affect the returned
        /// result.
        /// </summary>
        private async Task<bool> PersistAsync()
        {
            string SourceJson = JsonConvert.SerializeObject(routModelList, ZendeRixHelper.JsonSettings);
            bool ok = await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("RoutCustomer", PelbeVanDb.MEs(SourceJson)),
                                          "Routes Updated", "");
            if (ok && PelbeVanBranchScope.IsMultiBranch)
                await PelbeVanBranchScope.WarmAsync("");
            return ok;
        }

        async Task AddFn(object obj)
        {
            string? name = await MessageBox2.GetService().ShowOptions(new List<string>(), false, true,
                                                "Enter new route name", "Add");
            // A cancelled or blank entry ends here with no change.
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();

            // A null return is taken to mean the name already exists.
            var route = routModelList.AddRouteListV2(name, PelbeVanBranchScope.NewRouteOutlet);
            if (route == null)
            {
                await MessageBox2.GetService().ShowMD($"A route named \"{name}\" already exists.");
                return;
            }
            // Always editable because it is created with the scope's NewRouteOutlet.
            route.CanEdit = true;
            route.CanMove = CanMoveRoutes;
            VisibleRoutes.Add(route);

            // The route is shown before saving; if the save fails it is removed from both
            // collections again.
            if (!await PersistAsync())
            {
                routModelList.RouteListV2.Remove(route);
                VisibleRoutes.Remove(route);
                MessageBox2.GetService().ShowE("The route could not be saved.");
            }
        }



        private void EditFn(RoutModelList.RoutModelSingle obj)
        {
            if (obj == null || !obj.CanEdit) return;

            obj.BeginEdit();
        }


        private void CancelEditFn(RoutModelList.RoutModelSingle obj)
        {
            obj?.CancelEdit();
        }

        private async Task ConfirmEditFn(RoutModelList.RoutModelSingle obj)
        {
            if (obj == null || !obj.IsEditing) return;

            string name = (obj.name ?? "").Trim();
            if (name.Length == 0)
            {
                await MessageBox2.GetService().ShowMD("Route name cannot be empty.");
                return;
            }
            // Compares the exact trimmed name, case-sensitive, against every route including
            // hidden ones, skipping the item itself.
            if (routModelList.RouteListV2.Any(r => !ReferenceEquals(r, obj) && r.name == name))
            {
                await MessageBox2.GetService().ShowMD($"A route named \"{name}\" already exists.");
                return;
            }

            obj.name = name;
            // On failure the new name stays in memory and edit mode stays open, so the user can
            // retry or cancel.
            if (await PersistAsync())
                obj.IsEditing = false;
            else
                MessageBox2.GetService().ShowE("The route could not be saved.");
        }


        private async Task DeleteFn(RoutModelList.RoutModelSingle obj)
        {
            if (obj == null || !obj.CanEdit) return;

            var answer = await MessageBox2.GetService().ShowQuestion($"Delete route \"{obj.name}\"?", "Delete route", Constants.MessageBoxButton.YesNo);
            if (answer != Constants.MessageBoxResult.Yes) return;

            routModelList.RouteListV2.Remove(obj);
            VisibleRoutes.Remove(obj);

            // The removal is in memory only until saved, so reloading on failure brings the route
            // back from the database.
            if (!await PersistAsync())
            {
                MessageBox2.GetService().ShowE("The route could not be deleted.");
                await LoadRoute();
            }
        }




        /// <summary>
        /// Outlets load before routes are filtered, and the notifications come last so bindings
        /// read the rebuilt state.
        /// </summary>
        async Task LoadRoute()
        {
            await routModelList.LoadFromDB();
            if (PelbeVanBranchScope.IsMultiBranch)
                await LoadOutletsAsync();

            VisibleRoutes.Clear();
            foreach (var r in routModelList.RouteListV2)
            {
                if (!PelbeVanBranchScope.RouteVisible(r.outlet)) continue;
                r.CanEdit = PelbeVanBranchScope.RouteEditable(r.outlet);
                r.CanMove = CanMoveRoutes;
                VisibleRoutes.Add(r);
            }
            OnPropertyChanged(nameof(routModelList));
            OnPropertyChanged(nameof(ShowOutlet));
            OnPropertyChanged(nameof(CanMoveRoutes));
        }

        async Task LoadOutletsAsync()
        {
            var branches = await PelbeVanBranches.ListAsync();
            OutletChoices.Clear();
            OutletChoices.Add(new OutletChoice(0, "All outlets"));
            foreach (var b in branches.Where(b => !b.IsMain))
                OutletChoices.Add(new OutletChoice(b.Id, b.Name));

            // Adds choices for outlets used by routes but missing from the list above; for example
            // outlet 7 gets the name from GetAsync, or "Outlet 7" if none is found.
            foreach (var id in routModelList.RouteListV2.Select(r => r.outlet).Where(o => o > 0).Distinct())
            {
                if (OutletChoices.Any(c => c.Id == id)) continue;
                OutletChoices.Add(new OutletChoice(id, (await PelbeVanBranches.GetAsync(id))?.Name ?? $"Outlet {id}"));
            }
        }
    

    [JsonIgnoreAttribute] public IAsyncCommand SaveBtn => new RelayCommandAsync(SaveFn);


    /// <summary>
    /// Unlike PersistAsync, this saves without warming the scope and ignores whether the save
    /// worked.
    /// </summary>
    private async Task SaveFn(object obj)
    {
        var json = (JsonConvert.SerializeObject(routModelList, ZendeRixHelper.JsonSettings));
        await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("RoutCustomer", PelbeVanDb.MEs(json)), "Routes Updated");
    }

}

}
