/*
 * Turns the shared account list into a filtered, ordered dropdown and keeps a two-way SelectedId
 * and SelectedAccount pair in step with the combo's selection. LoadAsync runs on Loaded, and again
 * when Kinds, OnlyIds or ReloadToken change after loading. It filters and sorts the accounts,
 * wraps each in an AccountChoice, swaps ItemsSource, then calls SelectById to reselect the bound
 * id. An outside change to SelectedId goes through SelectById, and a user pick goes back out
 * through the SelectionChanged handler. The _syncing flag is shared by both paths so neither write
 * triggers the other.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Resources;
using ZendeRix.Constants;
using ZendeRix.Models;

namespace PelbeVan.Controls;

// Editable type-ahead account picker. The whole list of the requested kinds is bound to the dropdown;
// the chosen id and account bind two-way.
public sealed class AccountPicker : ComboBox
{
    public static readonly DependencyProperty SelectedIdProperty = DependencyProperty.Register(nameof(SelectedId), typeof(string), typeof(AccountPicker), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d,_) => ((AccountPicker)d).SelectById()));
    public static readonly DependencyProperty SelectedAccountProperty = DependencyProperty.Register(nameof(SelectedAccount), typeof(AllAccounts), typeof(AccountPicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    /// <summary>
    /// These reload callbacks act only once the control is loaded; before that, the Loaded handler
    /// does the first load, so a value set in markup is not loaded twice.
    /// </summary>
    public static readonly DependencyProperty KindsProperty = DependencyProperty.Register(nameof(Kinds), typeof(string), typeof(AccountPicker), new PropertyMetadata("Customer,Supplier,Account,Staff", async (d,_) => { var p=(AccountPicker)d; if (p.IsLoaded) await p.LoadAsync(); }));
    // Restricts the list to these ids (null = no restriction).
    public static readonly DependencyProperty OnlyIdsProperty = DependencyProperty.Register(nameof(OnlyIds), typeof(System.Collections.Generic.IEnumerable<string>), typeof(AccountPicker), new PropertyMetadata(null, async (d,_) => { var p=(AccountPicker)d; if (p.IsLoaded) await p.LoadAsync(); }));
    // Any change of this token reloads the list.
    public static readonly DependencyProperty ReloadTokenProperty = DependencyProperty.Register(nameof(ReloadToken), typeof(object), typeof(AccountPicker), new PropertyMetadata(null, async (d,_) => { var p=(AccountPicker)d; if (p.IsLoaded) await p.LoadAsync(); }));
    /// <summary>
    /// A property-changed callback fires only when the value differs from the default, so the
    /// default text is not forwarded by this callback.
    /// </summary>
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(AccountPicker), new PropertyMetadata("Find an account", (d,e) => FloatingPlaceholderCombo.SetPlaceholderText(d, e.NewValue as string ?? "")));

    /// <summary>
    /// Set while this control writes its own properties, so SelectionChanged and SelectById ignore
    /// the echoes.
    /// </summary>
    private bool _syncing;
    private System.Collections.Generic.List<AccountChoice> _items = new();

    public AccountPicker()
    {
        // Built-in text search is switched off, and filtering by typed text is handed to
        // ComboFilter over each item's SearchText.
        IsEditable = true; IsTextSearchEnabled = false; TextSearch.SetTextPath(this, "Name"); ComboFilter.SetPath(this, "SearchText"); MaxDropDownHeight = 380;
        ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
        VirtualizingPanel.SetIsVirtualizing(this, true);
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
        ItemTemplate = BuildTemplate();
        // Field chrome: the floating-hint combo style, else the application's default combo style.
        System.Windows.Style? chrome = (Application.Current?.TryFindResource("ComboWithFloatingHint")
            ?? Application.Current?.TryFindResource(typeof(ComboBox))) as System.Windows.Style;
        if (chrome != null) Style = chrome;
        Loaded += async (_, _) => await LoadAsync();
        // Three cases: an empty selection with blank text clears both id and account, and an
        // AccountChoice pushes its id and account. Any other state, such as half-typed text with
        // no match, writes nothing, so the last bound id stays.
        SelectionChanged += (_, _) => { if (_syncing) return; if (SelectedItem == null && string.IsNullOrWhiteSpace(Text)) { _syncing = true; SetCurrentValue(SelectedIdProperty, ""); SetCurrentValue(SelectedAccountProperty, null); _syncing = false; return; } if (SelectedItem is AccountChoice c) { _syncing = true; SetCurrentValue(SelectedIdProperty, c.Id); SetCurrentValue(SelectedAccountProperty, c.Account); _syncing = false; } };
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The dropdown list scrolls its content, so the virtualizing panel stays effective.
        if (GetTemplateChild("Popup") is System.Windows.Controls.Primitives.Popup popup)
        {
            if (FindScrollViewer(popup.Child) is System.Windows.Controls.ScrollViewer sv) sv.CanContentScroll = true;
        }
    }
    /// <summary>
    /// Depth-first search of the logical tree that returns the first ScrollViewer found, or null
    /// when a node is not a DependencyObject (for example plain text content).
    /// </summary>
    private static System.Windows.Controls.ScrollViewer? FindScrollViewer(object? node)
    {
        if (node is System.Windows.Controls.ScrollViewer sv) return sv;
        if (node is not System.Windows.DependencyObject dob) return null;
        foreach (object child in System.Windows.LogicalTreeHelper.GetChildren(dob))
        {
            if (FindScrollViewer(child) is System.Windows.Controls.ScrollViewer found) return found;
        }
        return null;
    }

    public string SelectedId { get => (string)GetValue(SelectedIdProperty); set => SetValue(SelectedIdProperty, value); }
    public AllAccounts? SelectedAccount { get => (AllAccounts?)GetValue(SelectedAccountProperty); set => SetValue(SelectedAccountProperty, value); }
    public string Kinds { get => (string)GetValue(KindsProperty); set => SetValue(KindsProperty, value); }
    public System.Collections.Generic.IEnumerable<string>? OnlyIds { get => (System.Collections.Generic.IEnumerable<string>?)GetValue(OnlyIdsProperty); set => SetValue(OnlyIdsProperty, value); }
    public object? ReloadToken { get => GetValue(ReloadTokenProperty); set => SetValue(ReloadTokenProperty, value); }
    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }

    public async System.Threading.Tasks.Task LoadAsync()
    {
        var source = ZendeRix.Models.AccountsModel._allAccList._usersList;
        if (source == null || source.Count == 0)
        {
            // Any failure while loading is swallowed, and filtering then runs on whatever the
            // snapshot holds, possibly nothing.
            try { await ZendeRix.Models.AccountsModel._allAccList.LoadAllAccounts(); } catch { }
        }
        // Kinds is a comma list matched case-insensitively, with blanks and spaces dropped; for
        // example " bank , customer" gives {bank, customer}.
        var kinds = new System.Collections.Generic.HashSet<string>((Kinds ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries), System.StringComparer.OrdinalIgnoreCase);
        // "Location" both admits Branches entries and lifts the IsLocation exclusion applied in
        // the filter below.
        bool locations = kinds.Contains("Location");
        bool bankFirst = kinds.Contains("Bank");
        // OnlyIds is compared ordinally, so ids must match case exactly.
        var only = OnlyIds == null ? null : new System.Collections.Generic.HashSet<string>(OnlyIds, System.StringComparer.Ordinal);
        bool Wanted(AllAccounts a) => a.AccType switch
        {
            AccountTypes.Customer => kinds.Contains("Customer"), AccountTypes.Supplier => kinds.Contains("Supplier"),
            AccountTypes.Staff => kinds.Contains("Staff"),
            AccountTypes.VirtualAccount => kinds.Contains("Tax"),   // the virtual accounts are the tax ledgers
            AccountTypes.Account => kinds.Contains("Account") || (kinds.Contains("Bank") && a.GroupID == "3"),
            AccountTypes.Branches => kinds.Contains("Location"), _ => false
        };
        // With Kinds "Bank,Customer", an Account entry with GroupID "3" ranks -1 and sorts ahead
        // of customers (0). Without Bank it falls back to rank 2.
        int BankRank(AllAccounts a) => bankFirst && a.AccType == AccountTypes.Account && a.GroupID == "3" ? -1
            : a.AccType switch { AccountTypes.Customer => 0, AccountTypes.Supplier => 1, AccountTypes.Account => 2, AccountTypes.Staff => 3, _ => 4 };
        // Inactive entries and entries with an empty id are dropped. Duplicates of the same id and
        // type collapse to the first one. Within a rank, id "0" leads, then names sort
        // case-insensitively.
        var items = ZendeRix.Models.AccountsModel._allAccList.SnapshotUsersList()
            .Where(a => !string.IsNullOrEmpty(a.id) && a.isActive && (locations || !a.IsLocation) && Wanted(a) && (only == null || only.Contains(a.id)))
            .GroupBy(a => (a.id, a.AccType))
            .Select(g => g.First())
            .OrderBy(BankRank).ThenBy(a => a.id == "0" ? 0 : 1)
            .ThenBy(a => a.Name, System.StringComparer.OrdinalIgnoreCase)
            .Select(a => new AccountChoice(a)).ToList();
        _items = items;
        // Swapping ItemsSource rebinds the editable text and can raise SelectionChanged; the flag
        // keeps that from writing SelectedId back.
        _syncing = true;    // swapping ItemsSource rebinds the editable TEXT — must never write SelectedId back
        ItemsSource = items; _syncing = false;
        // Reapplies the bound id against the new list, since the old AccountChoice objects are no
        // longer in it.
        SelectById();
    }
    private void SelectById()
    {
        // With no items yet, selection waits; the SelectById at the end of LoadAsync applies the
        // id once the list exists.
        if (_syncing) return; string id = SelectedId ?? ""; if (_items.Count == 0) return;
        var choice = id == "" ? null : _items.FirstOrDefault(c => c.Id == id);
        // Stops here when the same choice is already selected, avoiding a redundant selection
        // change.
        if (ReferenceEquals(SelectedItem, choice)) return;
        _syncing = true; SelectedItem = choice;
        // Typed text is cleared only for an empty id; an unknown non-empty id leaves the text as
        // typed.
        if (choice == null && id == "") Text = "";
        // SetCurrentValue updates the account without replacing a binding set on the property.
        SetCurrentValue(SelectedAccountProperty, choice?.Account); _syncing = false;
    }

    /// <summary>
    /// The parsed template binds Accent, Initial, Id, Name and Detail, so AccountChoice must expose
    /// those members.
    /// </summary>
    private static DataTemplate BuildTemplate() => (DataTemplate)System.Windows.Markup.XamlReader.Parse(
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
        "  <DockPanel Margin='0,2'>" +
        "    <Border DockPanel.Dock='Left' Width='32' Height='32' CornerRadius='16' Background='{Binding Accent}' Margin='0,0,10,0' VerticalAlignment='Center'>" +
        "      <TextBlock Text='{Binding Initial}' Foreground='White' FontWeight='SemiBold' HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
        "    </Border>" +
        "    <TextBlock DockPanel.Dock='Right' Text='{Binding Id}' Opacity='0.5' FontSize='11' VerticalAlignment='Center' Margin='10,0,0,0'/>" +
        "    <StackPanel VerticalAlignment='Center'>" +
        "      <TextBlock Text='{Binding Name}' FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/>" +
        "      <TextBlock Text='{Binding Detail}' FontSize='11' Opacity='0.65' TextTrimming='CharacterEllipsis'/>" +
        "    </StackPanel>" +
        "  </DockPanel>" +
        "</DataTemplate>")!;
}
