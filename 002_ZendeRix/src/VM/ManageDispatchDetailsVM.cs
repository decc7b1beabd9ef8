/*
 * Edits the dispatch addresses of an OrgRules object through one scratch entry,
 * Org.tempDispatchDetails. Add and Update validate that entry and store a shallow copy of it. Edit
 * loads a copy of the selected row into the entry, and ClearEntry swaps in a fresh one. _editIndex
 * and IsEditing mark the row that Update overwrites; Edit sets them and ClearEntry resets them.
 * SaveAsync writes the whole rules object only when SaveToDB is true, and then closes.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.GstinEInvoiceModel;

namespace ZendeRix.VM;

/// <summary>
/// The dispatch-from addresses of the organisation rules (OrgRules.dispatchDetails, used on
/// e-invoices): add, edit, delete; Save writes the rules when the window was opened to save
/// them (else the caller's rules screen saves them with the rest).
/// </summary>
public partial class ManageDispatchDetailsVM : ObservableObject
{
    /// <summary>
    /// -1 means no row is being edited, and Update then adds the entry as a new address.
    /// </summary>
    private int _editIndex = -1;

    /// <summary>The live organisation rules, written to the database on Save.</summary>
    public ManageDispatchDetailsVM() : this(PelbevanPref._orgRules, true) { }

    public ManageDispatchDetailsVM(OrgRules org, bool SaveToDB)
    {
        // A null org falls back to the live rules, so Org is never null.
        Org = org ?? PelbevanPref._orgRules;
        this.SaveToDB = SaveToDB;
    }

    public OrgRules Org { get; }
    public bool SaveToDB { get; }

    [ObservableProperty] public partial DispatchDetails? SelectedDispatch { get; set; }
    [ObservableProperty] public partial bool IsEditing { get; set; }

    /// <summary>The address being entered (OrgRules.tempDispatchDetails, not stored).</summary>
    public DispatchDetails Entry => Org.tempDispatchDetails;

    [JsonIgnore] public Action? CloseFn { get; set; }

    [JsonIgnore] public ICommand AddBtn => new RelayCommand(_ => Add());
    [JsonIgnore] public ICommand EditBtn => new RelayCommand(_ => Edit());
    [JsonIgnore] public ICommand UpdateBtn => new RelayCommand(_ => Update());
    [JsonIgnore] public ICommand DeleteBtn => new RelayCommand(_ => Delete());
    [JsonIgnore] public ICommand CancelBtn => new RelayCommand(_ => Cancel());
    [JsonIgnore] public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => await SaveAsync());

    private bool Validate()
    {
        // Each failed check alerts and returns false, so Add and Update stop before touching the
        // list.
        if (string.IsNullOrWhiteSpace(Entry.Nm) || string.IsNullOrWhiteSpace(Entry.Addr1) || string.IsNullOrWhiteSpace(Entry.Loc))
        {
            MessageBox2.GetService().Alert("Name, address and place are required", "", Constants.MessageType.Notification);
            return false;
        }
        if (Entry.Pin <= 0 || string.IsNullOrWhiteSpace(Entry.Stcd))
        {
            MessageBox2.GetService().Alert("Enter the PIN code and state code", "", Constants.MessageType.Notification);
            return false;
        }
        return true;
    }

    private void Add()
    {
        if (!Validate()) return;
        // A copy is stored so that later typing in the reused entry does not change the row just
        // added.
        Org.dispatchDetails.Add(Entry.ShallowCopy());
        ClearEntry();
    }

    private void Edit()
    {
        if (SelectedDispatch == null)
        {
            MessageBox2.GetService().ShowN("Select an address to edit", "", 2);
            return;
        }
        // IndexOf gives -1 when the selection is not in the list; IsEditing then stays false and
        // Update adds instead.
        _editIndex = Org.dispatchDetails.IndexOf(SelectedDispatch);
        // A copy, so edits stay out of the list row until Update writes them back.
        Org.tempDispatchDetails = SelectedDispatch.ShallowCopy();
        // Entry is computed from Org, so this makes the form re-read the replaced object.
        OnPropertyChanged(nameof(Entry));
        IsEditing = _editIndex >= 0;
    }

    private void Update()
    {
        // Update falls back to Add when not editing or when the index is no longer inside the
        // list, for example after Delete shrank it.
        if (!IsEditing || _editIndex < 0 || _editIndex >= Org.dispatchDetails.Count) { Add(); return; }
        if (!Validate()) return;
        Org.dispatchDetails[_editIndex] = Entry.ShallowCopy();
        ClearEntry();
    }

    private void Delete()
    {
        if (SelectedDispatch == null) return;
        Org.dispatchDetails.Remove(SelectedDispatch);
        SelectedDispatch = null;
    }

    private void Cancel()
    {
        // The first press clears an edit or a typed name. A press on an empty form closes the
        // window.
        if (IsEditing || !string.IsNullOrEmpty(Entry.Nm))
        {
            ClearEntry();
            return;
        }
        CloseFn?.Invoke();
    }

    private void ClearEntry()
    {
        Org.tempDispatchDetails = new DispatchDetails();
        OnPropertyChanged(nameof(Entry));
        _editIndex = -1;
        IsEditing = false;
    }

    private async Task SaveAsync()
    {
        if (SaveToDB)
        {
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
            string json = JsonConvert.SerializeObject(Org, settings);
            // A failed write returns before CloseFn, so the window stays open.
            if (!await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("OrgRules", PelbeVanDb.MEs(json)), "Dispatch details saved"))
                return;
            // When a separate rules copy was being edited, the live rules take copies of the saved
            // addresses.
            if (!ReferenceEquals(Org, PelbevanPref._orgRules))
                PelbevanPref._orgRules.dispatchDetails = new System.Collections.ObjectModel.ObservableCollection<DispatchDetails>(Org.dispatchDetails.Select(d => d.ShallowCopy()));
        }
        // This also runs when SaveToDB is false, leaving the saving to the caller.
        CloseFn?.Invoke();
    }
}
