/*
 * Backs a card-enrolment screen. It lists enrolled cards with a kind filter and search text, and
 * it drives an edit panel for cards read from a reader or typed in. A card that is already
 * enrolled is loaded into the panel for editing; any other card starts a new enrolment. The owner
 * picker stays empty until LoadData has filled the cached customer and staff lists, and LoadData
 * then loads the grid. Switching the staff radio or typing an owner query refilters the picker.
 * Saving, blocking or deleting a card reloads the grid, and saving or deleting also awaits
 * CardsChanged.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm;

public partial class CardManagerVM : ObservableObject
{
    public ObservableCollection<CardRow> Rows { get; } = new();
    /// <summary>
    /// LoadCards maps these entries to lowercase kind keys. "All", and any text that matches no
    /// case, becomes an empty kind.
    /// </summary>
    public List<string> KindFilters { get; } = new() { "All", "Customer", "Prepaid", "Staff" };

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _kindFilter = "All";
    [ObservableProperty] private string _message = "";

    // ===== Panel =====
    [ObservableProperty] private string _cardNo = "";
    [ObservableProperty] private string _cardInfo = "Tap or swipe a card on the reader, or type its number.";
    /// <summary>
    /// These three flags act as one radio group. KindKey checks staff first, then prepaid, and
    /// otherwise gives customer, so if staff and prepaid were both true the result would be
    /// "staff".
    /// </summary>
    [ObservableProperty] private bool _isCustomerCard = true;
    [ObservableProperty] private bool _isPrepaidCard;
    [ObservableProperty] private bool _isStaffCard;
    [ObservableProperty] private string _ownerQuery = "";
    [ObservableProperty] private List<CardOwnerOption> _ownerOptions = new();
    [ObservableProperty] private CardOwnerOption? _selectedOwner;
    [ObservableProperty] private string _label = "";
    [ObservableProperty] private bool _canLogin;
    [ObservableProperty] private bool _canApprove;


    /// <summary>"customer"/"prepaid"/"staff" — the radio choice the user makes when tapping a brand-new card.</summary>
    public string KindKey => IsStaffCard ? "staff" : (IsPrepaidCard ? "prepaid" : "customer");

    // Keyboard-wedge vs PC/SC, staff attendance — saved per PC.
    [ObservableProperty] private bool _keyboardReader = true;
    [ObservableProperty] private bool _pcscReader = true;
    [ObservableProperty] private bool _staffAttendance = true;
    [ObservableProperty] private string _readerStatus = "";

    /// <summary>Fires after a card is saved or removed, so other open windows that reference
    /// cards can refresh.</summary>
    public Func<Task>? CardsChanged { get; set; }

    /// <summary>Fires after reader settings are saved.</summary>
    public Action? ReaderSettingsSaved { get; set; }

    /// <summary>
    /// Owner caches filled by LoadData. A list that is already non-empty is not rebuilt, so
    /// accounts or employees added later do not appear in this instance.
    /// </summary>
    private List<CardOwnerOption> _customers = new();
    private List<CardOwnerOption> _staff = new();

    public CardManagerVM()
    {
        var s = CardReaderSettings.Load();
        KeyboardReader = s.Keyboard;
        PcscReader     = s.Pcsc;
        StaffAttendance = s.StaffAttendance;
    }

    /// <summary>
    /// The reload task is discarded, so the setter returns before the grid refreshes, and nothing
    /// here observes a failure.
    /// </summary>
    partial void OnKindFilterChanged(string value) => _ = LoadCards();
    partial void OnIsCustomerCardChanged(bool value) => OnPropertyChanged(nameof(KindKey));
    partial void OnIsPrepaidCardChanged(bool value) => OnPropertyChanged(nameof(KindKey));
    /// <summary>
    /// Only the staff flag switches the owner source between staff and customers, so only this
    /// handler refilters the picker.
    /// </summary>
    partial void OnIsStaffCardChanged(bool value)
    {
        FilterOwners();
        OnPropertyChanged(nameof(KindKey));
    }
    partial void OnOwnerQueryChanged(string value) => FilterOwners();

    public async Task LoadData()
    {
        if (_customers.Count == 0)
        {
            // Shared accounts are loaded only when the active-customer list is still empty.
            if (AccountsModel._allAccList._ActiveCustomerList.Count == 0)
                await AccountsModel._allAccList.LoadAllAccounts();
            // Location accounts are skipped. The mobile number goes into the option's third
            // argument, and options are sorted by name.
            _customers = AccountsModel._allAccList._ActiveCustomerList
                .Where(c => !c.IsLocation)
                .Select(c => new CardOwnerOption(c.cosid, c.cosname, c.CusMob)).OrderBy(c => c.Name).ToList();
        }
        if (_staff.Count == 0)
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            _staff = PelbevanPref._hrmModel.ActiveEmployeeList
                .Select(s => new CardOwnerOption(s.id, s.FullName, s.Mobile ?? "")).OrderBy(s => s.Name).ToList();
        }
        FilterOwners();
        await LoadCards();
    }

    public async Task LoadCards()
    {
        var kind = KindFilter switch { "Customer" => "customer", "Prepaid" => "prepaid", "Staff" => "staff", _ => "" };
        var list = await PelbeVanCards.ListAsync(SearchText, kind);
        // With the Customer filter the result is narrowed again to rows whose Kind is exactly
        // "customer"; other filters use the list as returned.
        if (kind == "customer") list = list.Where(c => c.Kind == "customer").ToList();

        // Rows is cleared before the awaited balance calls, so the grid fills row by row while
        // prepaid balances load.
        Rows.Clear();
        foreach (var c in list)
        {
            // Balance stays null for non-prepaid cards. A prepaid card makes two awaited calls,
            // one after the other, and its spendable balance is derived from the raw balance and
            // the outstanding due.
            double? bal = null;
            if (c.Kind == "prepaid")
            {
                var raw = await PelbeVanFinanceHelper.GetAccountBalance(c.RefId);
                var due = await PelbeVanInvoiceHelper.GetCustomerOutstandingDueAsync(c.RefId);
                bal = PelbeVanInvoiceHelper.ComputeSpendableWallet(raw, due);
            }
            Rows.Add(new CardRow { Card = c, Balance = bal });
        }
        Message = Rows.Count == 0 ? "No cards yet. Tap a card on the reader to enrol it." : "";
    }

    /// <summary>Called by the page with every card number read from the reader.</summary>
    public async Task OnCardRead(string raw)
    {
        // The normalised number is shown at once, while the raw text is what gets resolved; for an
        // enrolled card it is then replaced by the stored number.
        CardNo = PelbeVanCards.Normalize(raw);
        var match = await PelbeVanCards.ResolveAsync(raw);
        var card = match?.Card;
        if (card != null)
        {
            // Already enrolled → load it so it can be re-pointed, relabelled or blocked.
            CardNo = card.CardNo;
            // All three flags are set so exactly one is true; each change raises KindKey.
            IsStaffCard    = card.Kind == "staff";
            IsPrepaidCard  = card.Kind == "prepaid";
            IsCustomerCard = card.Kind == "customer";
            // Refilters explicitly, because the staff flag may keep its old value and so raise no
            // change callback.
            FilterOwners();
            // Falls back to the full cached list when the owner is outside the filtered, 50-item
            // options, so SelectedOwner can hold an option the picker does not list.
            SelectedOwner = OwnerOptions.FirstOrDefault(o => o.Id == card.RefId)
                         ?? (IsStaffCard ? _staff : _customers).FirstOrDefault(o => o.Id == card.RefId);
            Label = card.Label;
            CanLogin = card.CanLogin;
            CanApprove = card.CanApprove;
            // match is non-null here because card was taken from it.
            CardInfo = $"Already enrolled: {new CardRow { Card = card }.KindText} of {match!.Name}" +
                       $"{(card.IsActive ? "" : " (blocked)")}. Saving changes it.";
        }
        else if (match != null)
        {
            // A match without a card leaves the panel fields as they were and only updates the
            // info text.
            CardInfo = $"Printed loyalty code of {match.Name}. Enrol it to use it as a card here too.";
        }
        else
        {
            CardInfo = "New card — choose who it belongs to and save.";
        }
    }

    // ===== Commands =====
    public ICommand SearchBtn => new RelayCommandAsync(async _ => await LoadCards());

    public ICommand SaveBtn => new RelayCommandAsync(async _ =>
    {
        // Only the owner is checked here; SaveAsync reports any other problem as a non-empty
        // string, and an empty result means success.
        if (SelectedOwner == null)
        {
            MessageBox2.GetService().Alert(IsStaffCard ? "Choose the staff member." : "Choose the customer.", "Card");
            return;
        }
        var err = await PelbeVanCards.SaveAsync(CardNo, KindKey, SelectedOwner.Id, Label, CanLogin, CanApprove,
            PelbevanPref._runtime.LoginData?.staff_name ?? "");
        if (!string.IsNullOrEmpty(err)) { MessageBox2.GetService().Alert(err, "Card"); return; }
        MessageBox2.GetService().ShowS($"Card saved for {SelectedOwner.Name}", "Cards");
        // The owner name is read for the message before ClearForm nulls SelectedOwner.
        ClearForm();
        if (CardsChanged != null) await CardsChanged();
        await LoadCards();
    });

    public ICommand ClearBtn => new RelayCommand(_ => ClearForm());

    private void ClearForm()
    {
        // The kind radio buttons are not reset, so the next card starts with the last chosen kind.
        CardNo = ""; Label = ""; OwnerQuery = ""; SelectedOwner = null;
        CanLogin = CanApprove = false;
        CardInfo = "Tap or swipe a card on the reader, or type its number.";
    }

    public ICommand BlockBtn => new RelayCommandAsync(async o =>
    {
        if (o is not CardRow r) return;
        // Passes the opposite of the current active state, so the same button blocks an active
        // card and unblocks a blocked one.
        await PelbeVanCards.SetStatusAsync(r.Card.CardNo, !r.Card.IsActive);
        await LoadCards();
    });

    public ICommand DeleteBtn => new RelayCommandAsync(async o =>
    {
        if (o is not CardRow r) return;
        // Any answer other than Yes cancels the removal.
        if (await MessageBox2.GetService().ShowQuestion(
            $"Remove card {r.Card.CardNo} ({r.Card.OwnerName})? It will stop working at once.",
            "Remove card", ZendeRix.Constants.MessageBoxButton.YesNo) != ZendeRix.Constants.MessageBoxResult.Yes)
            return;
        await PelbeVanCards.DeleteAsync(r.Card.CardNo);
        if (CardsChanged != null) await CardsChanged();
        await LoadCards();
    });

    public ICommand SaveReaderBtn => new RelayCommand(_ =>
    {
        // Writes the three reader flags as a new settings object for this PC, then notifies
        // listeners through ReaderSettingsSaved.
        new CardReaderSettings
        {
            Keyboard = KeyboardReader, Pcsc = PcscReader, StaffAttendance = StaffAttendance
        }.Save();
        ReaderSettingsSaved?.Invoke();
        MessageBox2.GetService().ShowS("Reader settings saved for this PC", "Cards");
    });

    private void FilterOwners()
    {
        var src = IsStaffCard ? _staff : _customers;
        // Name matches ignore case, Detail uses the default ordinal Contains, and Id must be
        // equal. For example, "07" keeps every owner whose Detail contains "07".
        var q = (OwnerQuery ?? "").Trim();
        var keep = SelectedOwner;
        var list = q.Length > 0
            ? src.Where(o => o.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                          || o.Detail.Contains(q) || o.Id == q)
            : src;
        // The picker shows at most the first 50 matches in the cached order.
        OwnerOptions = list.Take(50).ToList();
        // A previous selection is kept only if the new options contain it; otherwise it is
        // cleared.
        SelectedOwner = keep != null && OwnerOptions.Contains(keep) ? keep : null;
    }
}
