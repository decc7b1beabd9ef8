using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using PelbeVan.cs;

namespace PelbeVan.Pages.Transport;

public partial class TransportReports : Page
{
    UC_ReportExport? _exportControl;                    // breadcrumb export widget
    bool? _compact;                       // last applied compact-mode state
    int _tileColumns;                     // 4 (wide) or 2 (narrow) — drives the UniformGrid columns

    public TransportReports()
    {
        InitializeComponent();
        Loaded += (_, _) => { SetBreadcrumbExport(); Fit(); };
        SizeChanged += (_, _) => Fit();
        Unloaded += (_, _) => ClearBreadcrumbExport();
    }

    /// <summary>Two fit rules. (1) On a page shorter than 540 px the tiles are hidden,
    /// so the grid keeps the room. (2) The tiles sit in 2 columns on a narrow page and
    /// in 4 on a wide one.</summary>
    void Fit()
    {
        // Until the first layout pass ActualWidth is 0, so sizing is skipped until the page has a
        // real size.
        if (ActualWidth <= 0) return;
        TilesList.Visibility = ActualHeight < 540 ? Visibility.Collapsed : Visibility.Visible;
        int want = ActualWidth < 600 ? 2 : 4;
        // _tileColumns starts at 0, so the first fit always builds the panel. Later it is rebuilt
        // only when the count changes, since replacing ItemsPanel rebuilds the tile containers.
        if (want != _tileColumns)
        {
            _tileColumns = want;
            var panel = new FrameworkElementFactory(typeof(UniformGrid));
            panel.SetValue(UniformGrid.ColumnsProperty, want);
            TilesList.ItemsPanel = new ItemsPanelTemplate(panel);
        }
        // Compact mode: shorter and denser tiles on a short screen, so the figures and
        // the grid fit in one view.
        bool compact = ActualHeight < 820;
        // _compact starts null, so the first fit always writes both resources.
        if (compact != _compact)
        {
            _compact = compact;
            Resources["RptTilePad"] = compact
                ? new Thickness(14, 8, 14, 10) : new Thickness(16, 14, 16, 14);
            // Stored as doubles because a font-size property rejects a boxed int.
            Resources["RptTileValue"] = compact ? 20.0 : 26.0;
        }
    }

    /// <summary>Puts the report's own transport Excel export in the breadcrumb.</summary>
    void SetBreadcrumbExport()
    {
        // Each Loaded creates a new control, so the reference check on unload matches only the
        // control this page installed.
        _exportControl = new UC_ReportExport
        {
            ReportType = PelbeVanReports.TransportReport,
            DataContext = DataContext
        };
        _exportControl.SetBinding(UC_ReportExport.DataProperty,  // the export reads the page's data
            new System.Windows.Data.Binding(".") { Source = DataContext });
        MainStatic.mainVM.RightHeaderContent = _exportControl;
    }

    /// <summary>Leaves the breadcrumb clean when the page closes. Guarded, so a page
    /// that never owned the slot does not wipe whoever did.</summary>
    void ClearBreadcrumbExport()
    {
        if (ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _exportControl))
            MainStatic.mainVM.RightHeaderContent = null;
    }

    void Grid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // The report row is a Dictionary<string,object>, so every bound column binds
        // the indexer: {Binding [Code]} → row cell "Code". Other columns keep their
        // own binding.
        bool numeric = e.PropertyType == typeof(double);
        // Columns that are not DataGridBoundColumn, such as template columns, keep their own
        // binding.
        if (e.Column is DataGridBoundColumn bound)
            bound.Binding = new Binding("[" + e.PropertyName + "]")
            { StringFormat = numeric ? "#,##0.##" : null };
        e.Column.Header = e.PropertyName;

        // Column widths are real pixels measured off the header text, so no column is
        // narrower than its header.
        double minWidth = HeaderTextWidth(e.PropertyName) + 34;  // measured text + padding budget
        var cellPad = new Setter(FrameworkElement.MarginProperty, new Thickness(10, 0, 10, 0));

        if (numeric)
        {
            e.Column.Width = DataGridLength.Auto;
            e.Column.MinWidth = Math.Max(90, minWidth);
            if (e.Column is DataGridTextColumn num)
            {
                var s = new Style(typeof(TextBlock));
                s.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right));
                s.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                s.Setters.Add(cellPad);
                num.ElementStyle = s;
            }
            // Header right-aligned over the right-aligned number, so header and values
            // share one vertical edge.
            var hs = new Style(typeof(DataGridColumnHeader), ReportGrid.ColumnHeaderStyle);
            hs.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            e.Column.HeaderStyle = hs;
        }
        else
        {
            // Text builds to READ: the widest names get the room the narrow codes would
            // waste, so driver / vehicle / destination are never crushed or clipped.
            bool narrow = e.PropertyName is "Unit" or "Ownership" or "Status" or "Capacity";
            // Star columns share the leftover width, and Auto columns take only what their content
            // needs.
            e.Column.Width = narrow ? DataGridLength.Auto : new DataGridLength(1, DataGridLengthUnitType.Star);
            e.Column.MinWidth = Math.Max(narrow ? 70 : 130, minWidth);
            if (e.Column is DataGridTextColumn txt)
            {
                var s = new Style(typeof(TextBlock));
                s.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                s.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                s.Setters.Add(cellPad);
                txt.ElementStyle = s;
            }
        }
    }

    /// <summary>Pixel width of a header/column name in the grid header's own font.</summary>
    double HeaderTextWidth(string text) =>
        new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(ReportGrid.FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            12, System.Windows.Media.Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
}
