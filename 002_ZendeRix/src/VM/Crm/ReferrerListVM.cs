/*
 * Shows the referrer records kept as JSON in the moredetails column of the agent table, leaving
 * out disabled ones, filters them by free text and opens an editor to add or change one. Every
 * path that changes data ends by calling LoadRefer with the current Search text. Editing and
 * adding pass that call as a callback to addCusAgent, deleting calls it after its update, and
 * setting Search or running SearchBtn calls it directly. LoadRefer and ReferenceList share
 * _loadVersion, so only the latest load fills the list.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Properties;
using static ZendeRix.Models.AgentModel;

namespace ZendeRix.VM.Crm;

public class ReferrerListVM : ObservableObject
{
    #region constructor

    private ReferenceModel? _reference;
    private ReferenceListModel? _referList;
    /// <summary>
    /// Counter that each LoadRefer call increments; a running load compares its own copy with it
    /// and stops once a newer load has started.
    /// </summary>
    private int _loadVersion;

    public ReferrerListVM()
    {
        LoadRefer();
    }

    #endregion*

    #region properties

    /// <summary>
    /// While _reference is null, each read returns a new empty ReferenceModel without storing it,
    /// so changes made to that returned object are not kept.
    /// </summary>
    public ReferenceModel Reference
    {
        get => _reference ?? new ReferenceModel();
        set => _reference = value;
    }

    public ReferenceListModel ReferList
    {
        get => _referList ?? new ReferenceListModel();
        set => _referList = value;
    }

    private ReferenceModel? _ChoosedItem;

    /// <summary>
    /// Same null fallback as Reference; the setter raises a change only when a different instance
    /// is assigned.
    /// </summary>
    public ReferenceModel ChoosedItem
    {
        get => _ChoosedItem ?? new ReferenceModel();
        set
        {
            if (_ChoosedItem != value)
            {
                _ChoosedItem = value;
                OnPropertyChanged(nameof(ChoosedItem));
            }
        }
    }

    private string _search = "";

    public string Search
    {
        get => _search;
        set
        {
            if (_search != value)
            {
                _search = value;
                OnPropertyChanged(nameof(Search));
                // Each change of text starts a new load without awaiting it; a later keystroke's
                // load supersedes an earlier one through _loadVersion.
                _ = LoadRefer(value);
            }
        }
    }

    /// <summary>
    /// Each read of a command property builds a new RelayCommand.
    /// </summary>
    [JsonIgnoreAttribute] public ICommand SearchBtn => new RelayCommand(SearchFn);

    [JsonIgnoreAttribute] public ICommand ADDBtn => new RelayCommand(AddFn);

    [JsonIgnoreAttribute] public ICommand GridDoubleclickBtn => new RelayCommand(DoubleFn);

    [JsonIgnoreAttribute] public ICommand EditBtn => new RelayCommand<ReferenceModel>((obj) => EditFn(obj));

    [JsonIgnoreAttribute] public ICommand DisableBtn => new RelayCommand<ReferenceModel>((obj) => DeleteFn(obj));

    #endregion

    #region Ui Props

    private ObservableCollection<ReferenceModel>? _ReferenceList;

    public ObservableCollection<ReferenceModel> ReferenceList
    {
        get => _ReferenceList ??= new ObservableCollection<ReferenceModel>();
        set => _ReferenceList = value;
    }

    #endregion

    #region Commands

    /// <summary>
    /// Soft delete: the row stays in the agent table, but its JSON gets Status "Disable", which the
    /// LoadRefer query filters out. The passed object itself is changed, so the in-memory item
    /// carries editing = true and the new status even before the reload.
    /// </summary>
    private async void DeleteFn(ReferenceModel obj)
    {
        try
        {
            if (obj == null)
            {
                MessageBox2.GetService().ShowI("Please Select Referrer", "", 2);
                return;
            }

            var confirm = await MessageBox2.GetService().ShowMD("Do you want to Delete this Referer",
                "\n");
            if (confirm == MessageBoxResult.Yes)
            {
                // Rows are matched by the idx value inside the JSON, not by the id column; when
                // idx is null nothing is written, but the list is still reloaded.
                var id = obj.idx;
                if (id is not null)
                {
                    var refer = obj;
                    refer.editing = true;
                    refer.Status = "Disable";
                    string ser = JsonConvert.SerializeObject(refer);
                    // The whole serialized model replaces moredetails, so any other field changed
                    // on obj is written too; both values pass through MySqlHelper.EscapeString
                    // before going into the quoted SQL literals.
                    await PelbeVanDb.MySQLWorkAsync(
                        $"UPDATE `agent` SET moredetails = '{MySqlConnector.MySqlHelper.EscapeString(ser)}' WHERE moredetails->>'$.idx' = '{MySqlConnector.MySqlHelper.EscapeString(id)}' ");
                }

                await LoadRefer(Search);
            }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().ShowE(ex.Message, "", 2);
        }
    }

    private void EditFn(ReferenceModel obj)
    {
        try
        {
            if (obj is null)
                return;

            // Marks the item as an existing record before handing it to addCusAgent, with a
            // callback that reloads the list using the current search.
            obj.editing = true;
            PelbeVanMainHelper2.GetService().addCusAgent(obj, () => { _ = LoadRefer(Search); });
        }
        catch (Exception exception)
        {
            MessageBox2.GetService().ShowE(exception.Message, "", 2);
        }
    }

    private void DoubleFn(object obj)
    {
        try
        {
            if (ChoosedItem is null)
            {
                MessageBox2.GetService().ShowI("Please Select Referrer", "", 2);
                return;
            }

            var refer = ChoosedItem;
            if (refer is not null)
            {
                refer.editing = true;
                PelbeVanMainHelper2.GetService().addCusAgent(refer, () => { _ = LoadRefer(Search); });
            }
        }
        catch (Exception exception)
        {
            MessageBox2.GetService().ShowE(exception.Message, "", 2);
        }
    }

    private void AddFn(object obj)
    {
        // A fresh ReferenceModel is passed without setting editing.
        PelbeVanMainHelper2.GetService().addCusAgent(new ReferenceModel(), () => { _ = LoadRefer(Search); });
    }

    private void SearchFn(object obj)
    {
        _ = LoadRefer(Search);
    }

    private async Task LoadRefer(string sear = "")
    {
        try
        {
            // The text is matched anywhere in the lowered JSON string, keys included; for example
            // "ram" matches a record whose JSON holds "Ram" in any field.
            var searchCluse = !string.IsNullOrEmpty(sear)
                ? $" AND lower(moredetails) LIKE lower('%{MySqlConnector.MySqlHelper.EscapeString(sear)}%')"
                : "";
            // The CASE turns a missing Status into an empty string so records with no Status key
            // are kept; comparing NULL with 'Disable' directly would drop them.
            string sql =
                "SELECT id, moredetails FROM agent where CASE " +
                " WHEN moredetails->>'$.Status' IS NULL THEN '' ELSE moredetails->>'$.Status' END <> 'Disable' " +
                $"{searchCluse} ;";

            // The list is cleared right after the version is taken, so a newer call empties it
            // before an older stream can add more rows; for example, typing "a" then "ab" starts
            // loads 1 and 2, and load 1 returns at its next row because 1 != 2.
            var version = ++_loadVersion;
            ReferenceList.Clear();
            var rowcount = false;

            // A NULL moredetails, or a string for which TryDeserialize gives null, becomes an
            // empty ReferenceModel, so every row yields an item.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, r => new Agent
                           {
                               Id = r.GetInt32("id"),
                               Moredetails = r.IsDBNull("moredetails")
                                   ? new ReferenceModel()
                                   : ZendeRixHelper.TryDeserialize<ReferenceModel>(r.GetString("moredetails")) ??
                                     new ReferenceModel()
                           }))
            {
                if (version != _loadVersion)
                    return;
                rowcount = true;
                var item = row.Moredetails!;
                // A shallow copy is added rather than the deserialized object.
                ReferenceList.Add(item.ShallowCopy());
            }

            // Reached only by a load that no newer call has superseded.
            OnPropertyChanged(nameof(ReferenceList));
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().ShowE(ex.Message, "", 2);
        }
    }

    #endregion
}
