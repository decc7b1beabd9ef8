/*
 * Acts as the WPF view behind PrintDesignVM, which it creates on load with itself as the
 * IPrintDesignView. The view model hands it PDF bytes; it shows them in a PdfiumViewer renderer,
 * moves between pages and offers file dialogs. It also drives a filtered layers list over
 * PrintList.Data: the list is rebuilt when Data is replaced and refreshed when the collection or
 * the search and filter properties change. On close it unhooks every handler it added and disposes
 * the PDF objects, keeping disposed renderers referenced from a static list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Microsoft.Win32;
using PdfiumViewer;
using PdfiumViewer.Core;
using PdfiumViewer.Enums;
using ZendeRix.VM;
using ZendeRix.Models.PrintDesignModel;
using PelbeVan.cs;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = Wpf.Ui.Controls.TextBox;
using Grid = System.Windows.Controls.Grid;
using StackPanel = System.Windows.Controls.StackPanel;
using System.ComponentModel;
using System.Windows;
using System.IO;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Controls;
using ZendeRix;
using System.Windows.Threading;

namespace PelbeVan.Utilities;

public partial class PrintDesign : FluentWindow, IPrintDesignView
{
    /// <summary>
    /// Explicit interface member that forwards to the window's own IsLoaded, so the view model can
    /// check whether the window is still live.
    /// </summary>
    bool IPrintDesignView.IsLoaded => IsLoaded;

    /// <summary>Lokal tutulan PDF (kalıcı måsaøø deßil, sayfa deêerlendirmesi iþin).</summary>
    private PdfRenderer? _pdfRenderer;
    private PdfDocument? _pdfDocument;
    /// <summary>
    /// This class owns the backing stream of the current document and disposes it itself, both when
    /// a new PDF replaces it and on close.
    /// </summary>
    private MemoryStream? _pdfStream;

    private PrintDesignVM? _vm;
    private ICollectionView? _layersView;
    /// <summary>
    /// The delegate and its source are kept together so the same handler instance can later be
    /// removed from the collection it was added to.
    /// </summary>
    private NotifyCollectionChangedEventHandler? _layersDataCollectionChanged;
    private INotifyCollectionChanged? _layersHookedCollectionChangedSource;
    private PropertyChangedEventHandler? _printListPropertyChangedHandler;

    /// <summary>Dispose edilmiô PDF renderer'larż GC'den koruyun referans tutma listesi.</summary>
    private static readonly List<PdfRenderer> _disposedRenderers = new();
    
    /// <summary>
    /// Leaves _path empty, and that empty path is what Window_Loaded passes to the view model's
    /// OnLoaded.
    /// </summary>
    public PrintDesign()
    {
        InitializeComponent();
        pdfViewer.PreviewMouseWheel += PdfViewer_PreviewMouseWheel;
        Closed += PrintDesign_Closed;
    }
    private string _path = "";
    public PrintDesign(string path)
    {
        InitializeComponent();
        pdfViewer.PreviewMouseWheel += PdfViewer_PreviewMouseWheel;
        _path = path;
        Closed += PrintDesign_Closed;
    }

    /// <summary>
    /// Null or empty bytes, or a window that is no longer loaded, leave the current preview as it
    /// is.
    /// </summary>
    void IPrintDesignView.ShowPdf(byte[] pdfBytes)
    {
        if (pdfBytes == null || pdfBytes.Length == 0)
            return;
        
        try
        {
            // ScrollPanel dispose edilmißse viewer'ż gŁvenlice atla (pencere kapanżyor demektir)
            if (!IsLoaded)
                return;

            // The renderer is created once and reused; it stays disabled until a document actually
            // loads.
            if (_pdfRenderer == null)
            {
                _pdfRenderer = new PdfRenderer { Flags = PdfRenderFlags.Transparent };
                _pdfRenderer.IsEnabled = false;
                pdfViewer.Content = _pdfRenderer;
            }

            // The renderer is unloaded before the old document and stream are disposed, so it no
            // longer points at them when they go away.
            _pdfRenderer.UnLoad();
            _pdfDocument?.Dispose();
            _pdfStream?.Dispose();

            _pdfStream = new MemoryStream(pdfBytes);
            _pdfRenderer.OpenPdf(_pdfStream, dispose: false);
            _pdfDocument = _pdfRenderer.Document;
            _pdfRenderer.IsEnabled = _pdfRenderer.IsDocumentLoaded;

            if (_pdfRenderer.IsDocumentLoaded && _pdfDocument != null && _pdfDocument.PageCount > 0)
                TrySetPdfPageIndex(0);

            ApplyZoom();

            var pageCount = _pdfDocument?.PageCount ?? 0;
            // Reports at least one page, so a document with 0 pages or a failed load reports 1.
            _vm?.NotifyPdfLoaded(Math.Max(1, pageCount));
        }
        catch (Exception ex)
        {
            // Any failure goes to a debug message; by then the old document may already have been
            // disposed.
            MessageBox1.Debug(ex.Message, "ShowPdfBytes");
        }
    }

    string? IPrintDesignView.GetLoadTemplatePath()
    {
        var dialog = new OpenFileDialog();
        // Returns null when the dialog is cancelled.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Makes a PNG copy of the chosen image, named after the source, in a "pics" folder resolved
    /// against the current directory, and returns the original path. For example, choosing
    /// C:\img\logo.jpg writes pics\logo.png.
    /// </summary>
    string? IPrintDesignView.GetImagePath()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select File .jpg",
            Filter = "PNG Files (*.png)|*.png|JPG Files (*.jpg)|*.jpg"
        };
        
        if (dialog.ShowDialog() == true)
        {
            var file1 = Path.Combine("pics", Path.GetFileNameWithoutExtension(dialog.FileName) + ".png");
            // If the chosen file is itself that copy, it is returned untouched, since the next
            // steps would otherwise delete the source before reading it.
            if (string.Equals(Path.GetFullPath(file1), Path.GetFullPath(dialog.FileName), StringComparison.OrdinalIgnoreCase))
                return dialog.FileName;
            
            // An older copy with the same name is deleted first, so the new save replaces it.
            if (File.Exists(file1))
                File.Delete(file1);

            using var bmp1 = new System.Drawing.Bitmap(dialog.FileName);
            bmp1.Save(file1, System.Drawing.Imaging.ImageFormat.Png);

            return dialog.FileName;
        }
        return null;
    }

    int IPrintDesignView.PdfGetPageCount() => _pdfDocument?.PageCount ?? 0;

    /// <summary>
    /// Returns 1 when nothing is loaded or when reading the page fails. The Page property is
    /// reached through dynamic, so a missing member fails at runtime and ends in the catch.
    /// </summary>
    int IPrintDesignView.PdfGetCurrentPageOneBased()
    {
        if (_pdfRenderer == null || !_pdfRenderer.IsDocumentLoaded || _pdfDocument == null)
            return 1;

        var count = _pdfDocument.PageCount;
        if (count <= 0)
            return 1;

        try
        {
            dynamic r = _pdfRenderer;
            int zeroBased = (int)r.Page;
            // Converts to one-based and clamps: a renderer page of 4 with 3 pages gives 3.
            return Math.Clamp(zeroBased + 1, 1, count);
        }
        catch
        {
            return 1;
        }
    }
    /// <summary>
    /// With 5 pages, current index 3 and delta +5, the index clamps to 4; index 0 and delta -1
    /// stays at 0.
    /// </summary>
    void IPrintDesignView.PdfNavigateRelative(int pageDelta)
    {
        if (_pdfRenderer == null || !_pdfRenderer.IsDocumentLoaded || _pdfDocument == null || pageDelta == 0)
            return;

        var count = _pdfDocument.PageCount;
        if (count <= 0)
            return;

        try
        {
            dynamic r = _pdfRenderer;
            int zeroBased = (int)r.Page;
            int next = Math.Clamp(zeroBased + pageDelta, 0, count - 1);
            r.Page = next;
        }
        catch
        {
            // Viewer may not be ready or API differs slightly; ignore.
        }
    }

    void IPrintDesignView.PdfGoToFirstPage() => TrySetPdfPageIndex(0);

    void IPrintDesignView.PdfGoToLastPage()
    {
        if (_pdfDocument == null)
            return;
        var count = _pdfDocument.PageCount;
        if (count <= 0)
            return;
        TrySetPdfPageIndex(count - 1);
    }

    /// <summary>
    /// Converts to a zero-based index and clamps: 0 becomes index 0, and 10 on a 4-page document
    /// becomes index 3.
    /// </summary>
    void IPrintDesignView.PdfGoToPage(int oneBasedPage)
    {
        if (_pdfDocument == null)
            return;
        var count = _pdfDocument.PageCount;
        if (count <= 0)
            return;
        TrySetPdfPageIndex(Math.Clamp(oneBasedPage - 1, 0, count - 1));
    }

    /// <summary>
    /// Shared page setter with no range check of its own, so callers clamp the index first; errors
    /// are swallowed.
    /// </summary>
    private void TrySetPdfPageIndex(int zeroBasedIndex)
    {
        if (_pdfRenderer == null)
            return;
        try
        {
            dynamic r = _pdfRenderer;
            r.Page = zeroBasedIndex;
        }
        catch
        {
            // ignore
        }
    }

    #region Events

    /// <summary>
    /// The steps run in order: the view model must exist before OnLoaded, and the layers view is
    /// built last because it reads PrintList.Data, which OnLoaded may fill.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _vm = new PrintDesignVM(this);
        DataContext = _vm;
        if (_vm is INotifyPropertyChanged npc)
            npc.PropertyChanged += VmOnPropertyChanged;

        gridColumnData.DataContext = _vm.TableColumns;

        // Callback the view model calls to save; the dialog's name falls back to
        // PrintList.Template when no name is given.
        _vm.SaveDesignRequested = (defaultName) =>
        {
            var saveDesign = new SaveDesign();
            saveDesign.txtFileName.Text = string.IsNullOrEmpty(defaultName) ? _vm.PrintList.Template : defaultName;
            saveDesign.ShowDialog();
        };
        
        _vm.OnLoaded(_path);
        _printListPropertyChangedHandler = PrintList_PropertyChanged;
        _vm.PrintList.PropertyChanged += _printListPropertyChangedHandler;
        SetupLayersView();
    }

    private void PrintList_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a replacement of Data needs a new view; the rebuild is posted at Loaded priority
        // instead of running inside the notification.
        if (e.PropertyName != "Data")
            return;
        Dispatcher.BeginInvoke(new Action(SetupLayersView), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Both fields are cleared even when nothing was attached.
    /// </summary>
    private void UnhookLayersCollectionChanged()
    {
        if (_layersHookedCollectionChangedSource != null && _layersDataCollectionChanged != null)
            _layersHookedCollectionChangedSource.CollectionChanged -= _layersDataCollectionChanged;
        _layersHookedCollectionChangedSource = null;
        _layersDataCollectionChanged = null;
    }

    /// <summary>
    /// The old collection is unhooked first, so a replaced Data instance stops triggering
    /// refreshes.
    /// </summary>
    private void SetupLayersView()
    {
        if (_vm == null)
            return;

        UnhookLayersCollectionChanged();

        // The default view is shared by every binding to the same collection, so the filter set
        // here applies to all of them.
        _layersView = CollectionViewSource.GetDefaultView(_vm.PrintList.Data);
        if (_layersView == null)
            return;

        _layersView.Filter = LayersFilter;
        listLayers.ItemsSource = _layersView;

        // A collection that does not raise change notifications is filtered once but is not
        // refreshed when its contents change.
        if (_vm.PrintList.Data is not INotifyCollectionChanged ncc)
            return;

        // Each collection change posts its own refresh at DataBind priority.
        _layersDataCollectionChanged = (_, _) =>
        {
            Dispatcher.BeginInvoke(() => _layersView?.Refresh(), DispatcherPriority.DataBind);
        };
        ncc.CollectionChanged += _layersDataCollectionChanged;
        _layersHookedCollectionChangedSource = ncc;
    }

    private void TeardownLayersView()
    {
        UnhookLayersCollectionChanged();
        // The filter is cleared on the shared default view, so it stops calling LayersFilter once
        // the window is gone.
        if (_layersView != null)
            _layersView.Filter = null;
        _layersView = null;
    }

    /// <summary>
    /// The type filter runs first, as an exact case-insensitive match unless it is blank or "all".
    /// The trimmed search text is then matched as a substring against six fields. For example, type
    /// "Text" with search "inv" keeps an item whose datatype is "text" and whose label is
    /// "Invoice".
    /// </summary>
    private bool LayersFilter(object obj)
    {
        if (_vm == null || obj == null)
            return false;

        if (obj is not PrintModel item)
            return false;

        var typeFilter = _vm.LayerFilterType?.Trim();
        if (!string.IsNullOrWhiteSpace(typeFilter) &&
            !string.Equals(typeFilter, "all", StringComparison.OrdinalIgnoreCase))
        {
            var dt = item.datatype ?? "";
            if (string.IsNullOrEmpty(dt) || !string.Equals(dt, typeFilter, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        var q = (_vm.LayerSearchText ?? "").Trim();
        if (q.Length == 0)
            return true;

        return LayerFieldMatches(item.datatype, q)
               || LayerFieldMatches(item.label, q)
               || LayerFieldMatches(item.data, q)
               || LayerFieldMatches(item.dt, q)
               || LayerFieldMatches(item.data1, q)
               || LayerFieldMatches(item.data2, q);
    }

    /// <summary>
    /// A null or empty field never matches.
    /// </summary>
    private static bool LayerFieldMatches(string? s, string needle)
        => !string.IsNullOrEmpty(s) && s.Contains(needle, StringComparison.OrdinalIgnoreCase);

    private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PrintDesignVM.LayerSearchText) ||
            e.PropertyName == nameof(PrintDesignVM.LayerFilterType))
        {
            _layersView?.Refresh();
        }
    }

    #endregion

    #region Zoom (viewer-level)

    private void PdfViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // With no document loaded, every wheel event is swallowed, so the viewer does not scroll.
        if (_pdfRenderer == null || !_pdfRenderer.IsDocumentLoaded)
        {
            e.Handled = true;
            return;
        }

        // Ctrl + Wheel => viewer zoom
        if (Keyboard.Modifiers == ModifierKeys.Control && _vm != null)
        {
            e.Handled = true;
            _vm.AdjustPreviewZoom(e.Delta > 0 ? 1 : -1);
        }
    }

    /// <summary>
    /// Everything runs inside one try, so an exception skips the remaining teardown steps without
    /// any report.
    /// </summary>
    private void PrintDesign_Closed(object? sender, EventArgs e)
    {
        try
        {
            _vm?.Cleanup();
            if (_vm != null && _printListPropertyChangedHandler != null)
            {
                _vm.PrintList.PropertyChanged -= _printListPropertyChangedHandler;
                _printListPropertyChangedHandler = null;
            }
            TeardownLayersView();
            
            // Dispose PDF resources
            _pdfDocument?.Dispose();
            _pdfDocument = null;
            _pdfStream?.Dispose();
            _pdfStream = null;
            
            pdfViewer.Content = null;

            // PdfRenderer temizle — dispose edilmiô renderer'ż GC'den koru (FinalizeCore exception fix)
            if (_pdfRenderer != null)
            {
                try { _pdfRenderer.UnLoad(); } catch { }
                try { _pdfRenderer.Dispose(); } catch { }
                GC.SuppressFinalize(_pdfRenderer); // FinalizeCore cańržrßlmasżnż önle — root ile GC gŁvende
                // The list is static and shared by all windows, hence the lock; it grows by one
                // renderer for each window closed with a renderer.
                lock (_disposedRenderers) { _disposedRenderers.Add(_pdfRenderer); }
                _pdfRenderer = null;
            }

            // XAML'daki pdfViewer için de finalizer exception'ż önle
            if (pdfViewer != null)
            {
                try { pdfViewer.UnLoad(); } catch { }
                GC.SuppressFinalize(pdfViewer);
            }
            
            // VM cleanup - PropertyChanged event handler baüžlantżsżnż kes
            if (_vm is INotifyPropertyChanged npc)
                npc.PropertyChanged -= VmOnPropertyChanged;
        }
        catch
        {
            // ignore
        }
    }

    #endregion

    /// <summary>
    /// Resets the renderer to 100% after each load; it is skipped while the view model is not yet
    /// created, even though no view model value is used.
    /// </summary>
    private void ApplyZoom()
    {
        if (_pdfRenderer == null || !_pdfRenderer.IsDocumentLoaded || _vm == null)
            return;

        try
        {
            _pdfRenderer.Zoom = 1.0;
        }
        catch
        {
            // ignore
        }
    }

    private void NumericOnly(object sender, TextCompositionEventArgs e)
    {
        // The helper's result on the typed text directly decides whether the input event is marked
        // handled.
        e.Handled = ZendeRix.cs.ZendeRixHelper.IsTextNumeric(e.Text);
    }
}
