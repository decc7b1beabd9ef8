/*
 * Lets the user pick one of a customer's saved transport sites or type a new name, keeping the
 * two-way bound Text in step with a combo box. Changing CustomerId clears _loadedFor and reloads
 * if the control is already loaded. LoadAsync fetches rows through
 * PelbeVanTransportSites.ListAsync and hands them to Rebuild, which sets the combo items and
 * selection. Rebuild sets _syncing while it works so that Combo_SelectionChanged does not write
 * its selection back into Text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using PelbeVan.Dialogs.Transport;

namespace PelbeVan.Controls;

// Picker for a customer's saved transport sites. The row set loads lazily for
// a customer and Rebuild reconciles the shown text with the rows (e.g. a typed
// name not saved yet shows an "unsaved" entry).
public partial class TransportSitePicker : UserControl
{
    /// <summary>
    /// Negative ids tag the synthetic rows Rebuild adds: the blank no-site row, the hint shown when
    /// there are no sites, and the unsaved entry for a typed name.
    /// </summary>
    private const long NoSiteId = -2, HintId = -1, UnsavedId = -3;

    private List<TransportSite> _sites = new();
    /// <summary>
    /// Customer id whose rows are in _sites; null means nothing is loaded yet, so Rebuild does
    /// nothing and the next LoadAsync always fetches.
    /// </summary>
    private string _loadedFor;
    private bool _syncing;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(TransportSitePicker),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((TransportSitePicker)d).Rebuild()));

    public static readonly DependencyProperty CustomerIdProperty =
        DependencyProperty.Register(
            nameof(CustomerId), typeof(string), typeof(TransportSitePicker),
            new PropertyMetadata("", async (d, _) =>
            {
                var p = (TransportSitePicker)d;
                // Clearing it makes the next LoadAsync treat the customer as changed; before the
                // control loads, the Loaded handler performs that load.
                p._loadedFor = null;
                if (p.IsLoaded) await p.LoadAsync();
            }));

    public static readonly DependencyProperty CustomerNameProperty =
        DependencyProperty.Register(
            nameof(CustomerName), typeof(string), typeof(TransportSitePicker), new PropertyMetadata(""));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string CustomerId
    {
        get => (string)GetValue(CustomerIdProperty);
        set => SetValue(CustomerIdProperty, value);
    }

    public string CustomerName
    {
        get => (string)GetValue(CustomerNameProperty);
        set => SetValue(CustomerNameProperty, value);
    }

    public TransportSitePicker()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync(bool force = false)
    {
        var customer = CustomerId ?? "";
        // Without force, repeat calls for the same customer (such as every dropdown open) return
        // at once; force is used after a new site is saved.
        if (!force && _loadedFor == customer) return;
        var changed = _loadedFor != customer;
        _loadedFor = customer;
        // On a customer switch the old rows are dropped before the fetch, so another customer's
        // sites are not shown while it runs.
        if (changed)
        {
            _sites = new();
            Rebuild();
        }
        try
        {
            var rows = await PelbeVanTransportSites.ListAsync(customer, "");
            if (customer != (CustomerId ?? "")) return; // properties changed mid-flight
            _sites = rows;
            Rebuild();
        }
        catch (Exception ex)
        {
            // A failed load is only reported to the debug service; _sites keeps its earlier rows,
            // which are empty after a customer switch.
            MessageBox2.GetService().Debug(ex.Message, nameof(TransportSitePicker));
        }
    }

    /// <summary>
    /// Both sides are trimmed and compared ignoring case, with null treated as empty, so " Depot "
    /// matches "depot".
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    // Rebuild the dropdown list from _sites + the shown text and pick the row
    // matching it (by saved name, or an unsaved entry for a new name).
    private void Rebuild()
    {
        if (_loadedFor == null) return; // not loaded yet
        var text = (Text ?? "").Trim();

        var items = new List<TransportSite>();
        // With no sites and empty text, only the hint row is built; with text "Depot" and no
        // matching site, the rows are no-site, unsaved "Depot", then the hint.
        if (_sites.Count > 0 || text.Length > 0)
            items.Add(new TransportSite { Id = NoSiteId });
        if (text.Length > 0 && !_sites.Any(s => Same(s.Name, text)))
            items.Add(new TransportSite
            {
                Id = UnsavedId,
                Name = text,
                Address = "Not a saved site · press + to save it"
            });
        items.AddRange(_sites);
        if (_sites.Count == 0)
            items.Add(new TransportSite
            {
                Id = HintId,
                Address = (CustomerId?.Length ?? 0) > 0
                    ? "No saved sites for this customer yet: press + to add one"
                    : "No saved sites yet: press + to add one"
            });

        _syncing = true;
        try
        {
            Combo.ItemsSource = items;
            // Empty text leaves nothing selected; otherwise the first saved or unsaved row whose
            // name matches is chosen.
            Combo.SelectedItem = string.IsNullOrEmpty(text)
                ? null
                : items.FirstOrDefault(s => s.Id != NoSiteId && s.Id != HintId && Same(s.Name, text));
        }
        finally { _syncing = false; }
    }

    private void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking the hint row changes nothing.
        if (_syncing || Combo.SelectedItem is not TransportSite t || t.Id == HintId) return;
        // The no-site row clears the text.
        Text = t.Id == NoSiteId ? "" : t.Name;
    }

    private async void Combo_DropDownOpened(object sender, EventArgs e) => await LoadAsync();

    private async void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        // A null result means no site was created, and Text is left as it was.
        var created = NewSiteDialog.Ask(Text ?? "", CustomerId ?? "", CustomerName ?? "");
        if (created == null) return;
        // The forced reload puts the new site into _sites before Text is set, so Rebuild can match
        // it by name.
        await LoadAsync(force: true);
        Text = created.Name; // Rebuild selects the new row
    }
}
