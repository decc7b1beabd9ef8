using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.VM.Stock;
namespace PelbeVan.Pages.Stock;

/// <summary>
/// Stock audit counting screen.
///
/// Two jobs:
///  - Focus management: moves the cursor to the scan box or to the qty box whenever the view model
///    asks for it.
///  - Background polling for remote (phone/tablet) scans — see PollOnceAsync.
/// </summary>
public partial class StockAudit : Page {
    private StockAuditVM? _vm;

    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(8) };
    private bool _polling;

    public StockAudit() {
        InitializeComponent();

        DataContextChanged += (_, _) => Attach(DataContext as StockAuditVM);

        Loaded += (_, _) => { Attach(DataContext as StockAuditVM); _poll.Start(); };
        Unloaded += (_, _) => _poll.Stop();

        _poll.Tick += async (_, _) => {
            // A DispatcherTimer keeps ticking while the async poll is awaited, so this flag stops
            // polls from overlapping.
            if (_polling || _vm is null) return;
            _polling = true;
            // The handler is async void, so an escaping exception would reach the dispatcher;
            // swallowing it leaves the retry to the next tick.
            try { await _vm.PollOnceAsync(); } catch { /* next tick retries */ } finally { _polling = false; }
        };
    }

    private void Attach(StockAuditVM? vm) {
        // Attach runs from both Loaded and DataContextChanged, so a repeat call with the same VM
        // must not touch the handlers.
        if (ReferenceEquals(vm, _vm)) return;
        // Unhook the old VM so its focus requests no longer reach this page.
        if (_vm is not null) { _vm.FocusScanRequested -= FocusScan; _vm.FocusQtyRequested -= FocusQty; }
        _vm = vm;
        if (_vm is not null) { _vm.FocusScanRequested += FocusScan; _vm.FocusQtyRequested += FocusQty; }
    }

    /// <summary>
    /// Queued at Input priority so focus moves after the work already pending on the dispatcher.
    /// </summary>
    private void FocusScan() => Dispatcher.BeginInvoke(DispatcherPriority.Input, () => ScanBox.Focus());
    /// <summary>
    /// SelectAll makes typing replace the old quantity.
    /// </summary>
    private void FocusQty() => Dispatcher.BeginInvoke(DispatcherPriority.Input, () => { QtyBox.Focus(); QtyBox.SelectAll(); });

    private void SearchHitList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => PickSearchHit();

    private void SearchHitList_KeyDown(object sender, KeyEventArgs e) {
        // Enter adds the highlighted hit.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        PickSearchHit();
    }

    private void PickSearchHit() {
        if (SearchHitList.SelectedItem is StockAuditSearchHit hit && _vm?.PickSearchHitCommand.CanExecute(hit) == true)
            _vm.PickSearchHitCommand.Execute(hit);
    }

    /// <summary>Double-click a line to edit its counted qty.</summary>
    private void LinesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
        if ((sender as DataGrid)?.SelectedItem is StockAuditLine line && _vm?.EditLineCommand.CanExecute(line) == true)
            _vm.EditLineCommand.Execute(line);
    }

    /// <summary>Double-click a remaining (unscanned) product to count it.</summary>
    private void RemainingGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
        if ((sender as DataGrid)?.SelectedItem is StockAuditRemainingItem item && _vm?.CountRemainingCommand.CanExecute(item) == true)
            _vm.CountRemainingCommand.Execute(item);
    }
}

/// <summary>Stock audit report page; shows the export control in the header while loaded.</summary>
public partial class StockAuditReport : Page {
    public StockAuditReport() {
        InitializeComponent();
        Loaded += (_, _) => SetBreadcrumbExport();
        Unloaded += (_, _) => ClearBreadcrumbExport();
    }

    // The export control lives in the header region, not on a bottom button bar.
    private UI.reports.UC_ReportExport? _exportControl;

    private void SetBreadcrumbExport() {
        _exportControl = new UI.reports.UC_ReportExport {
            ReportType = ZendeRix.Constants.PelbeVanReports.StockAuditReport,
            DataContext = DataContext,
        };
        // The Source is the DataContext as it was at load, so a later DataContext change is not
        // followed.
        _exportControl.SetBinding(UI.reports.UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") { Source = DataContext });
        PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = _exportControl;
    }

    private void ClearBreadcrumbExport() {
        // Another page may already have put its own control in the header, so only clear the
        // header if it still holds ours.
        if (ReferenceEquals(PelbeVan.cs.MainStatic.mainVM.RightHeaderContent, _exportControl))
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
    }
}

/// <summary>
/// Filter-panel view switcher: resolves the DataTemplate resource "Filter_" + <see cref="FilterKey"/>
/// and applies it as the content template.
/// </summary>
public class StockFilterHost : ContentControl {
    public static readonly DependencyProperty FilterKeyProperty = DependencyProperty.Register(
        nameof(FilterKey), typeof(string), typeof(StockFilterHost),
        new PropertyMetadata(string.Empty, (d, _) => ((StockFilterHost)d).Apply()));

    public string FilterKey { get => (string)GetValue(FilterKeyProperty); set => SetValue(FilterKeyProperty, value); }

    public StockFilterHost() {
        Focusable = false;
        // Ancestor resources can be out of reach before the host is in the tree, so the template
        // is resolved again on Loaded.
        Loaded += (_, _) => Apply();
    }

    private void Apply() {
        if (string.IsNullOrEmpty(FilterKey)) return;
        // Reassigning the same template would rebuild the content.
        if (TryFindResource("Filter_" + FilterKey) is DataTemplate t && !ReferenceEquals(ContentTemplate, t))
            ContentTemplate = t;
    }
}
