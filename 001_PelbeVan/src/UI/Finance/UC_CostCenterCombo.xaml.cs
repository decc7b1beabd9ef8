/*
 * A WPF drop-down that shows the chosen cost centre as text and, on click, opens a context menu
 * built from the cost-centre tree in PelbevanPref._CostCentreList, topped by pinned "All" or
 * "(None)" entries chosen by ListMode. Picking an entry writes either SelectedItem or
 * SelectedValue, and every change of either property re-renders the display text. On Loaded the
 * control subscribes to the CostCentreComboHelper singleton, awaits its data and builds the menu.
 * Later helper data changes rebuild the menu, IsCostCenterEnabled changes drive visibility, and
 * Unloaded detaches both handlers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.UI.Finance;

public partial class UC_CostCenterCombo : UserControl
{
    #region Dependency Properties

    /// <summary>
    /// Holds the idx of the chosen entry, or its CostCent when SelectedValuePathOverride is
    /// "CostCent"; any change refreshes the display text.
    /// </summary>
    public static readonly DependencyProperty SelectedValueProperty =
        DependencyProperty.Register(
            nameof(SelectedValue),
            typeof(string),
            typeof(UC_CostCenterCombo),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectionPropertyChanged));

    /// <summary>
    /// Written by menu clicks only when a binding on this property existed at the last Loaded;
    /// otherwise SelectedValue is used.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(
            nameof(SelectedItem),
            typeof(Costcentre),
            typeof(UC_CostCenterCombo),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectionPropertyChanged));

    /// <summary>
    /// Decides which pinned entries head the menu, so any change rebuilds it.
    /// </summary>
    public static readonly DependencyProperty ListModeProperty =
        DependencyProperty.Register(
            nameof(ListMode),
            typeof(CostCentreListMode),
            typeof(UC_CostCenterCombo),
            new PropertyMetadata(CostCentreListMode.All, (d, _) => ((UC_CostCenterCombo)d).RebuildMenu()));

    /// <summary>
    /// Also needs the control itself to be Visible before the add button shows.
    /// </summary>
    public static readonly DependencyProperty ShowAddButtonProperty =
        DependencyProperty.Register(
            nameof(ShowAddButton),
            typeof(bool),
            typeof(UC_CostCenterCombo),
            new PropertyMetadata(false, (d, _) => ((UC_CostCenterCombo)d).UpdateAddButton()));

    public static readonly DependencyProperty AddCommandProperty =
        DependencyProperty.Register(
            nameof(AddCommand),
            typeof(ICommand),
            typeof(UC_CostCenterCombo),
            new PropertyMetadata(null, (d, _) => ((UC_CostCenterCombo)d).UpdateAddButton()));

    public static readonly DependencyProperty ComboWidthProperty =
        DependencyProperty.Register(
            nameof(ComboWidth),
            typeof(double),
            typeof(UC_CostCenterCombo),
            new PropertyMetadata(double.NaN));

    /// <summary>
    /// Only the exact string "CostCent" changes behaviour; any other value, including the default,
    /// selects and matches by idx.
    /// </summary>
    public static readonly DependencyProperty SelectedValuePathOverrideProperty =
        DependencyProperty.Register(
            nameof(SelectedValuePathOverride),
            typeof(string),
            typeof(UC_CostCenterCombo),
            new PropertyMetadata("idx"));

    /// <summary>
    /// When false, UpdateVisibility returns early and leaves the current Visibility untouched, even
    /// if an earlier call collapsed the control.
    /// </summary>
    public static readonly DependencyProperty UseOrgRuleVisibilityProperty =
        DependencyProperty.Register(
            nameof(UseOrgRuleVisibility),
            typeof(bool),
            typeof(UC_CostCenterCombo),
            new PropertyMetadata(true, (d, _) => ((UC_CostCenterCombo)d).UpdateVisibility()));

    /// <summary>
    /// Switches the filter on menu items from IsActive to not IsDisabled.
    /// </summary>
    public static readonly DependencyProperty ShowHiddenProperty =
        DependencyProperty.Register(
            nameof(ShowHidden),
            typeof(bool),
            typeof(UC_CostCenterCombo),
            new PropertyMetadata(false, (d, _) => ((UC_CostCenterCombo)d).RebuildMenu()));

    #endregion

    /// <summary>
    /// Fixed once per Loaded; before the first load it is false, so display text is derived from
    /// SelectedValue.
    /// </summary>
    private bool _useSelectedItemBinding;
    private bool _syncing;

    /// <summary>
    /// Kept in fields so that the exact delegate instances added to the singleton's events can
    /// later be removed; a fresh lambda would not unsubscribe.
    /// </summary>
    private readonly EventHandler _onHelperDataChanged;
    private readonly System.ComponentModel.PropertyChangedEventHandler _onHelperPropertyChanged;

    public UC_CostCenterCombo()
    {
        InitializeComponent();
        _onHelperDataChanged = (_, _) => RebuildMenu();
        _onHelperPropertyChanged = (_, e) =>
        {
            // Only this property of the helper affects the control; other notifications are
            // ignored.
            if (e.PropertyName == nameof(CostCentreComboHelper.IsCostCenterEnabled))
                UpdateVisibility();
        };

        Loaded += OnLoaded;
        Unloaded += OnUnloadedDetach;
        // Applies the helper's current enabled state right away, before the control is loaded.
        UpdateVisibility();
        UpdateAddButton();
    }

    /// <summary>
    /// Detaching matters because the singleton outlives the control, and its event lists would
    /// otherwise keep an unloaded control reachable and rebuilding its menu.
    /// </summary>
    private void OnUnloadedDetach(object? sender, RoutedEventArgs e)
    {
        CostCentreComboHelper.Instance.DataChanged -= _onHelperDataChanged;
        CostCentreComboHelper.Instance.PropertyChanged -= _onHelperPropertyChanged;
    }


    #region Properties

    public string SelectedValue
    {
        get => (string)GetValue(SelectedValueProperty);
        set => SetValue(SelectedValueProperty, value);
    }

    public Costcentre? SelectedItem
    {
        get => (Costcentre?)GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public CostCentreListMode ListMode
    {
        get => (CostCentreListMode)GetValue(ListModeProperty);
        set => SetValue(ListModeProperty, value);
    }

    public bool ShowAddButton
    {
        get => (bool)GetValue(ShowAddButtonProperty);
        set => SetValue(ShowAddButtonProperty, value);
    }

    public ICommand? AddCommand
    {
        get => (ICommand?)GetValue(AddCommandProperty);
        set => SetValue(AddCommandProperty, value);
    }

    public double ComboWidth
    {
        get => (double)GetValue(ComboWidthProperty);
        set => SetValue(ComboWidthProperty, value);
    }

    public string SelectedValuePathOverride
    {
        get => (string)GetValue(SelectedValuePathOverrideProperty);
        set => SetValue(SelectedValuePathOverrideProperty, value);
    }

    public bool UseOrgRuleVisibility
    {
        get => (bool)GetValue(UseOrgRuleVisibilityProperty);
        set => SetValue(UseOrgRuleVisibilityProperty, value);
    }

    public bool ShowHidden
    {
        get => (bool)GetValue(ShowHiddenProperty);
        set => SetValue(ShowHiddenProperty, value);
    }

    #endregion

    #region Lifecycle

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Inside a designer the control does not subscribe or load data.
        if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime ||
            System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            return;

        // Removing before adding keeps a single subscription when Loaded fires again after the
        // control is re-added to the tree.
        CostCentreComboHelper.Instance.DataChanged -= _onHelperDataChanged;
        CostCentreComboHelper.Instance.DataChanged += _onHelperDataChanged;
        CostCentreComboHelper.Instance.PropertyChanged -= _onHelperPropertyChanged;
        CostCentreComboHelper.Instance.PropertyChanged += _onHelperPropertyChanged;

        // Detects whether the host bound SelectedItem; if so, clicks write the whole object
        // instead of a string key.
        _useSelectedItemBinding = BindingOperations.GetBindingExpression(this, SelectedItemProperty) != null;

        // The menu is built only after the helper's data is loaded.
        await CostCentreComboHelper.Instance.EnsureLoadedAsync();

        RebuildMenu();
        UpdateDisplayText();
    }

    #endregion

    #region Property Change Handlers

    private static void OnSelectionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((UC_CostCenterCombo)d).UpdateDisplayText();
    }

    #endregion

    #region Menu Building

    /// <summary>
    /// Anchors the menu to the clicked element so it opens beneath it.
    /// </summary>
    private void DropdownBorder_Click(object sender, MouseButtonEventArgs e)
    {
        CostCenterMenu.PlacementTarget = sender as UIElement;
        CostCenterMenu.IsOpen = true;
    }

    private void RebuildMenu()
    {
        // The menu is rebuilt from scratch each time, so all click handlers belong to fresh items.
        CostCenterMenu.Items.Clear();

        // Pinned top items based on list mode
        var mode = ListMode;
        if (mode == CostCentreListMode.All || mode == CostCentreListMode.AllOnly)
        {
            // In All mode "All" carries an empty idx, so picking it writes "" and
            // UpdateDisplayText then shows "All"; in AllOnly it writes "All" itself.
            var allOption = new Costcentre { CostCent = "All", idx = mode == CostCentreListMode.AllOnly ? "All" : "" };
            CostCenterMenu.Items.Add(CreateMenuItem(allOption));
            CostCenterMenu.Items.Add(new Separator());
        }
        else if (mode == CostCentreListMode.IncludeNone)
        {
            var noneOption = new Costcentre { CostCent = "(None)", idx = "" };
            CostCenterMenu.Items.Add(CreateMenuItem(noneOption));
            CostCenterMenu.Items.Add(new Separator());
        }
        else if (mode == CostCentreListMode.NoneAndAll)
        {
            // Here "(None)" writes "" and "All" writes "All", so the two stay distinct; "All" is
            // shown through the synthetic item in FindItemByValue. Any other mode adds no pinned
            // entries.
            var noneOption = new Costcentre { CostCent = "(None)", idx = "" };
            var allOption = new Costcentre { CostCent = "All", idx = "All" };
            CostCenterMenu.Items.Add(CreateMenuItem(noneOption));
            CostCenterMenu.Items.Add(CreateMenuItem(allOption));
            CostCenterMenu.Items.Add(new Separator());
        }

        // Hierarchical items
        var costCenters = PelbevanPref._CostCentreList?.Data;
        if (costCenters != null)
        {
            // Without ShowHidden only active items appear; with it every item not disabled
            // appears.
            var items = costCenters.Where(c => ShowHidden ? !c.IsDisabled : c.IsActive);

            foreach (var item in items)
            {
                var menuItem = CreateMenuItem(item);
                if (menuItem != null)
                    CostCenterMenu.Items.Add(menuItem);
            }
        }

        UpdateDisplayText();
    }

    /// <summary>
    /// Recursive: an item with visible children becomes a submenu whose header cannot be clicked,
    /// so a bold self-entry with the same Tag, then a separator, is added first to keep the parent
    /// selectable. Items without visible children become clickable leaves.
    /// </summary>
    private MenuItem CreateMenuItem(Costcentre item)
    {
        var menuItem = new MenuItem
        {
            Header = BuildHeader(item),
            Tag = item
        };

        var children = item.Children?.Where(c => ShowHidden ? !c.IsDisabled : c.IsActive).ToList();
        if (children != null && children.Count > 0)
        {
            // Make parent items selectable by adding a self-entry at top
            var selfEntry = new MenuItem
            {
                Header = BuildHeader(item, forSelfEntry: true),
                Tag = item,
                FontWeight = FontWeights.SemiBold
            };
            selfEntry.Click += MenuItem_Click;
            menuItem.Items.Add(selfEntry);
            menuItem.Items.Add(new Separator());

            foreach (var child in children)
            {
                var childMenuItem = CreateMenuItem(child);
                if (childMenuItem != null)
                    menuItem.Items.Add(childMenuItem);
            }
        }
        else
        {
            menuItem.Click += MenuItem_Click;
        }

        return menuItem;
    }

    /// <summary>
    /// Returns the bare code, or "(None)" when CostCent is empty, if there is no description or if
    /// this is a submenu header. The child test uses the unfiltered Children, so an item whose
    /// children are all filtered out still shows only its code.
    /// </summary>
    private static object BuildHeader(Costcentre item, bool forSelfEntry = false)
    {
        var code = string.IsNullOrEmpty(item.CostCent) ? "(None)" : item.CostCent;
        if (string.IsNullOrWhiteSpace(item.Description) || (!forSelfEntry && item.Children != null && item.Children.Count > 0))
            return code;

        // Two-line header: the code above a smaller, faded description.
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        panel.Children.Add(new TextBlock { Text = code });
        panel.Children.Add(new TextBlock
        {
            Text = item.Description,
            FontSize = 11,
            Opacity = 0.55,
            Margin = new Thickness(0, 1, 0, 0)
        });
        return panel;
    }

    #endregion

    #region Event Handlers

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Separators and headers without a Costcentre tag are ignored.
        if (sender is not MenuItem menuItem || menuItem.Tag is not Costcentre data)
            return;

        // Marking the routed Click handled stops it from bubbling to handlers on enclosing items.
        e.Handled = true;
        _syncing = true;
        if (_useSelectedItemBinding)
        {
            SelectedItem = data;
        }
        else
        {
            // Example: with path "CostCent", an item with idx "12" and CostCent "ADM" writes
            // "ADM". An entry with empty idx, such as "(None)", writes "" rather than its label.
            var newValue = SelectedValuePathOverride == "CostCent" && !string.IsNullOrEmpty(data.idx) ? data.CostCent : data.idx;
            SelectedValue = newValue;
        }
        _syncing = false;

        // Dependency-property callbacks fire only when the value actually changes, so this call
        // covers re-picking the current entry.
        UpdateDisplayText();
    }

    #endregion

    #region Display Text

    private void UpdateDisplayText()
    {
        // Guards against calls made before the named text element exists.
        if (SelectedText == null) return;

        string display = "";
        if (_useSelectedItemBinding)
        {
            display = SelectedItem?.CostCent ?? "";
        }
        else
        {
            var value = SelectedValue ?? "";
            var found = FindItemByValue(value);
            // An unknown value is shown as-is, so a key missing from the list appears as its raw
            // string.
            display = found?.CostCent ?? value;
        }

        // Matches the pinned "All" entry, whose empty idx would otherwise show as blank; in other
        // modes an empty value stays blank.
        if (string.IsNullOrEmpty(display) && ListMode == CostCentreListMode.All)
            display = "All";

        if (string.IsNullOrEmpty(display))
        {
            // FindResource throws if the brush key cannot be resolved from this element.
            SelectedText.Text = string.Empty;
            SelectedText.Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush");
            return;
        }

        SelectedText.Text = display;
        SelectedText.Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorPrimaryBrush");
    }

    /// <summary>
    /// Scans the flattened list in order and returns the first item whose idx, or CostCent, matches
    /// exactly by ordinal comparison. "All" is checked only afterwards, so a real item keyed "All"
    /// takes precedence.
    /// </summary>
    private Costcentre? FindItemByValue(string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        var flat = PelbevanPref._CostCentreList?.FlatData;
        if (flat != null)
        {
            // A null override falls back to matching by idx.
            var path = SelectedValuePathOverride ?? "idx";
            foreach (var item in flat)
            {
                if (string.Equals(
                        path == "CostCent" ? item.CostCent : item.idx,
                        value, StringComparison.Ordinal))
                    return item;
            }
        }
        // "All" is a synthetic pinned item that doesn't live in the tree.
        if (string.Equals(value, "All", StringComparison.OrdinalIgnoreCase))
            return new Costcentre { CostCent = "All", idx = value };
        return null;
    }

    #endregion

    #region Visibility

    /// <summary>
    /// The add button depends on Visibility, so it is refreshed after every change here.
    /// </summary>
    private void UpdateVisibility()
    {
        if (!UseOrgRuleVisibility) return;
        Visibility = CostCentreComboHelper.Instance.IsCostCenterEnabled ? Visibility.Visible : Visibility.Collapsed;
        UpdateAddButton();
    }

    private void UpdateAddButton()
    {
        // The command is reassigned on every call, so it follows AddCommand even while the button
        // is hidden.
        AddCostCenterBtn.Visibility = ShowAddButton && Visibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;
        AddCostCenterBtn.Command = AddCommand;
    }

    #endregion
}
