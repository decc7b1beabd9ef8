/*
 * Binds an editor to the route list shared through PelbevanPref._RoutesList: the constructor loads
 * it from the database, AddFn and DeleteFn change it in memory and raise "RouteListV2", and SaveFn
 * writes the whole list back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.RoutModelList;
using System.Windows.Input;

namespace ZendeRix.VM.Crm;

/// <summary>
/// Edits the shared route list in PelbevanPref._RoutesList. Add and delete change it only in
/// memory, and only Save writes it to pelbevan_pref under mode "RoutCustomer".
/// </summary>
public class RouteListVM : ObservableObject
{
    public RouteListVM()
    {
        LoadRoute();
    }

    #region properties

    /// <summary>
    /// Returns the static instance on every read, so this view model works on the same object as
    /// any other code that reads PelbevanPref._RoutesList.
    /// </summary>
    public RoutModelList routModelList => PelbevanPref._RoutesList;

    #endregion

    [JsonIgnoreAttribute] public ICommand DeleteBtn => new RelayCommand<RoutModelSingle>((obj) => DeleteFn(obj));

    [JsonIgnoreAttribute] public IAsyncCommand SaveBtn => new RelayCommandAsync(SaveFn);

    [JsonIgnoreAttribute] public IAsyncCommand AddBtn => new RelayCommandAsync(AddFn);

    private RoutModelSingle? _Chooseditem;

    public RoutModelSingle Chooseditem
    {
        // Creates and stores an empty RoutModelSingle on the first read when nothing is chosen;
        // the setter raises a change on every assignment, even of the same item.
        get => _Chooseditem ??= new RoutModelSingle();
        set
        {
            _Chooseditem = value;
            OnPropertyChanged(nameof(Chooseditem));
        }
    }

    private async Task SaveFn(object obj)
    {
        // Serializes the whole list with ZendeRixHelper.JsonSettings and upserts it as one row
        // keyed by mode.
        var json = (JsonConvert.SerializeObject(routModelList, ZendeRixHelper.JsonSettings));
        await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("RoutCustomer", PelbeVanDb.MEs(json)), "Routes Updated");
    }

    private async Task AddFn(object obj)
    {
        // Shows an input prompt with an empty option list; the returned text goes to
        // AddRouteListV2 without any check here.
        string name = await MessageBox2.GetService().ShowOptions(new List<string>(), false, true, "Enter new route name", "Add");


        routModelList.AddRouteListV2(name);
        OnPropertyChanged("RouteListV2");
    }

    private void DeleteFn(RoutModelSingle obj)
    {
        if (obj is null)
            return;
        // Removal is by reference from RouteListV2, and nothing reaches the database until Save.
        routModelList.RouteListV2.Remove(obj);
        OnPropertyChanged("RouteListV2");
    }

    private async Task LoadRoute()
    {
        await routModelList.LoadFromDB();
        OnPropertyChanged(nameof(routModelList));
        OnPropertyChanged("RouteListV2");
    }
}
