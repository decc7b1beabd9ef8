/*
 * Code-behind for a print-design window that acts as the view behind PrintDesignVM through
 * IPrintDesignView. The VM is created only in Window_Loaded, and it pushes generated PDF bytes
 * into ShowPdf. ShowPdf shows them in a PdfRenderer inside pdfViewer and renders the page chosen
 * by DesignPageIndex to a bitmap behind designCanvas. The window also keeps a filtered, searchable
 * layers list over PrintList.Data, a quick-edit popup for text items, and add-component combo
 * boxes that run VM commands. Closing the window unhooks every handler it attached and disposes
 * the PDF objects.
 */
using PdfiumViewer.Core;
using PdfiumViewer.Enums;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = Wpf.Ui.Controls.TextBox;
using Grid = System.Windows.Controls.Grid;
using StackPanel = System.Windows.Controls.StackPanel;
using ZendeRix;
using System.Windows.Threading;
using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.Win32;
using PdfiumViewer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PelbeVan.cs;
using PelbeVan.Controls;
using ZendeRix.cs;
using ZendeRix.VM;
using static ZendeRix.Models.PrintDesignModel;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System;
using System.Drawing.Imaging;
using System.Drawing;

using System.Windows.Media;

namespace PelbeVan.Utilities
{
    public partial class PrintDesign : Wpf.Ui.Controls.FluentWindow, IPrintDesignView
    {
        /// <summary>
        /// Font names offered to the designer: the installed system families plus two extra names,
        /// with duplicates removed ignoring case and sorted ignoring case, so a name that is
        /// already installed shows once.
        /// </summary>
        public static IReadOnlyList<string> FontFamilyNames { get; } = System.Windows.Media.Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .Append("Aptos")
            .Append("Poppins")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        /// <summary>
        /// Item datatypes that open the quick-edit popup when activated on the canvas; the match
        /// ignores case, so "Text" and "TEXT" qualify too.
        /// </summary>
        private static readonly HashSet<string> s_quickEditTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "text", "fixed", "customtext",
        };

        /// <summary>
        /// Each renderer disposed in PrintDesign_Closed is added here under a lock; nothing in this
        /// class ever removes an entry.
        /// </summary>
        private static readonly List<PdfRenderer> _disposedRenderers = new();
        /// <summary>
        /// The renderer is created lazily by the first ShowPdf call; _pdfDocument and _pdfStream
        /// belong to the PDF currently loaded in it and are replaced together.
        /// </summary>
        private PdfRenderer? _pdfRenderer;
        private PdfiumViewer.Core.PdfDocument? _pdfDocument;
        private MemoryStream? _pdfStream;
        private PrintDesignVM? _vm;
        private ICollectionView? _layersView;
        /// <summary>
        /// Stored together with the collection it was attached to, so exactly that handler can
        /// later be removed from exactly that source, even after PrintList.Data has been replaced.
        /// </summary>
        private NotifyCollectionChangedEventHandler? _layersDataCollectionChanged;
        private INotifyCollectionChanged? _layersHookedCollectionChangedSource;
        /// <summary>
        /// Kept so the same delegate instance can be detached from PrintList on close.
        /// </summary>
        private PropertyChangedEventHandler? _printListPropertyChangedHandler;
        /// <summary>
        /// Template path passed to the VM's OnLoaded; it stays empty when the parameterless
        /// constructor is used.
        /// </summary>
        private string _path = "";
        /// <summary>
        /// Pixels rendered per 96-dpi unit of page size for the design bitmap, before the size cap
        /// in RenderDesignPage.
        /// </summary>
        private const double DesignBitmapScale = 2.0;

        public PrintDesign()
        {
            InitializeComponent();
            pdfViewer.PreviewMouseWheel += PdfViewer_PreviewMouseWheel;
            Closed += PrintDesign_Closed;
        }

        public PrintDesign(string path)
        {
            InitializeComponent();
            pdfViewer.PreviewMouseWheel += PdfViewer_PreviewMouseWheel;
            _path = path;
            Closed += PrintDesign_Closed;
        }

        bool IPrintDesignView.IsLoaded => IsLoaded;

        /// <summary>
        /// Shows a newly generated PDF: empty input is ignored, and so is any call that arrives
        /// before the window has loaded. Exceptions are reported through MessageBox1.Debug instead
        /// of being thrown to the VM.
        /// </summary>
        void IPrintDesignView.ShowPdf(byte[] pdfBytes)
        {
            if (pdfBytes == null || pdfBytes.Length == 0)
                return;
            try
            {
                if (!IsLoaded)
                    return;

                // The renderer is created once and reused, flagged Transparent and disabled until
                // a document actually loads.
                if (_pdfRenderer == null)
                {
                    _pdfRenderer = new PdfRenderer
                    {
                        Flags = PdfiumViewer.Enums.PdfRenderFlags.Transparent
                    };
                    _pdfRenderer.IsEnabled = false;

                    pdfViewer.Content = _pdfRenderer;
                }

                // The old document and stream are released before the new ones replace them, so
                // each call holds only one PDF.
                _pdfRenderer.UnLoad();
                _pdfDocument?.Dispose();
                _pdfStream?.Dispose();

                _pdfStream = new MemoryStream(pdfBytes);
                _pdfRenderer.OpenPdf(_pdfStream, false);
                _pdfDocument = _pdfRenderer.Document;

                // The viewer only accepts input while a document is loaded.
                _pdfRenderer.IsEnabled = _pdfRenderer.IsDocumentLoaded;

                if (_pdfRenderer.IsDocumentLoaded && _pdfDocument != null && _pdfDocument.PageCount > 0)
                    TrySetPdfPageIndex(0);

                ApplyZoom();
                
                // The VM is told at least one page exists even when the PDF reports zero. The
                // design page is then re-rendered from the new document.
                int pageCount = _pdfDocument?.PageCount ?? 0;
                _vm?.NotifyPdfLoaded(Math.Max(1, pageCount));
                RenderDesignPage();
            }
            catch (Exception ex)
            {
                MessageBox1.Debug(ex.Message, "ShowPdfBytes");
            }
        }


        string IPrintDesignView.GetLoadTemplatePath()
        {
            var dialog = new OpenFileDialog();
            if (dialog.ShowDialog() != true)
                return null;

            return dialog.FileName;
        }

        /// <summary>
        /// Lets the user choose a PNG or JPG and writes a PNG copy into the "pics" folder under the
        /// current directory, then returns the path of the chosen file rather than the copy.
        /// Example: C:\img\logo.jpg becomes pics\logo.png.
        /// </summary>
        string IPrintDesignView.GetImagePath()
        {
            OpenFileDialog opd = new OpenFileDialog();
            opd.Title = "Select File .jpg";
            opd.Filter = "PNG Files (*.png)|*.png|JPG Files (*.jpg)|*.jpg";
            if (opd.ShowDialog() != true)
                return null;

            string fileName = Path.Combine("pics", Path.GetFileNameWithoutExtension(opd.FileName) + ".png");
            // If the chosen file already is that PNG, it is returned as it is; otherwise deleting
            // it below would destroy the source.
            if (string.Equals(Path.GetFullPath(fileName), Path.GetFullPath(opd.FileName), StringComparison.OrdinalIgnoreCase))
                return opd.FileName;
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            // The source image is decoded through GDI+ and re-encoded as PNG, so a JPG pick also
            // ends up as a .png file.
            using (var img = new Bitmap(opd.FileName))
            {
                img.Save(fileName, ImageFormat.Png);
            }
            return opd.FileName;
        }

        int IPrintDesignView.PdfGetPageCount() => _pdfDocument?.PageCount ?? 0;

        /// <summary>
        /// Reads the renderer's zero-based Page through dynamic binding and converts it to a
        /// one-based number clamped to the page count. With no document, zero pages or any binding
        /// failure, the result is 1.
        /// </summary>
        int IPrintDesignView.PdfGetCurrentPageOneBased()
        {
            if (_pdfRenderer == null || !_pdfRenderer.IsDocumentLoaded || _pdfDocument == null)
                return 1;
            int count = _pdfDocument.PageCount;
            if (count <= 0)
                return 1;
            try
            {
                dynamic r = _pdfRenderer;
                int i = (int)r.Page;
                return Math.Clamp(i + 1, 1, count);
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Moves by pageDelta pages and clamps to the document. Example: on index 2 of 5 pages,
        /// delta +5 gives Clamp(7, 0, 4) = 4, the last page. Binding failures are swallowed.
        /// </summary>
        void IPrintDesignView.PdfNavigateRelative(int pageDelta)
        {
            if (_pdfRenderer == null || !_pdfRenderer.IsDocumentLoaded || _pdfDocument == null || pageDelta == 0)
                return;
            int count = _pdfDocument.PageCount;
            if (count <= 0)
                return;
            try
            {
                dynamic r = _pdfRenderer;
                int i = (int)r.Page;
                int next = Math.Clamp(i + pageDelta, 0, count - 1);
                r.Page = next;
            }
            catch
            {
            }
        }

        void IPrintDesignView.PdfGoToFirstPage() => TrySetPdfPageIndex(0);

        void IPrintDesignView.PdfGoToLastPage()
        {
            if (_pdfDocument == null)
                return;
            int count = _pdfDocument.PageCount;
            if (count <= 0)
                return;
            TrySetPdfPageIndex(count - 1);
        }

        /// <summary>
        /// Converts the one-based page to an index and clamps it. Page 0 or a negative page goes to
        /// the first page, and a page past the end goes to the last.
        /// </summary>
        void IPrintDesignView.PdfGoToPage(int oneBasedPage)
        {
            if (_pdfDocument == null)
                return;
            int count = _pdfDocument.PageCount;
            if (count <= 0)
                return;
            TrySetPdfPageIndex(Math.Clamp(oneBasedPage - 1, 0, count - 1));
        }

        /// <summary>
        /// Every page change in this class goes through here or the same dynamic Page setter. A
        /// failure leaves the current page unchanged.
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
            }
        }

        /// <summary>
        /// The VM is constructed here, not in the constructor, so IsLoaded is already true when it
        /// starts calling back into ShowPdf.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _vm = new PrintDesignVM(this);
            DataContext = _vm;
            if (_vm is INotifyPropertyChanged vmNotify)
                vmNotify.PropertyChanged += VmOnPropertyChanged;

            // Assigned before OnLoaded runs, so the save request is already wired if OnLoaded
            // raises it. The save dialog is prefilled with the given name, or with the template
            // name when none is given.
            _vm.SaveDesignRequested = (defaultName) =>
            {
                var saveDialog = new SaveDesign();
                saveDialog.txtFileName.Text = string.IsNullOrEmpty(defaultName) ? _vm.PrintList.Template : defaultName;
                saveDialog.ShowDialog();
            };

            _vm.OnLoaded(_path);

            // Hooked after OnLoaded, so it attaches to whichever PrintList the VM holds at that
            // point.
            _printListPropertyChangedHandler = new PropertyChangedEventHandler(PrintList_PropertyChanged);
            _vm.PrintList.PropertyChanged += _printListPropertyChangedHandler;

            SetupLayersView();
            listLayers.SelectionChanged += ListLayers_SelectionChanged;
            RenderDesignPage();
        }

        /// <summary>
        /// Margin changes only move the canvas margin guides. A page-size change re-renders only
        /// when no PDF is loaded, because a loaded PDF's own page size takes precedence.
        /// </summary>
        private void PrintList_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is "marginLeft" or "marginTop" or "marginRight" or "marginBottom")
            {
                UpdateCanvasMargins();
            }
            else if (e.PropertyName is "PageWidth" or "PageHeight")
            {
                if (_pdfDocument == null || _pdfDocument.PageCount == 0)
                    RenderDesignPage();
            }

            // A replaced Data collection needs a new filtered view. The rebuild is queued at
            // Loaded priority so that bindings reacting to the same change run first.
            if (e.PropertyName != nameof(PrintModelList.Data))
                return;
            Dispatcher.BeginInvoke(new Action(SetupLayersView), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void UnhookLayersCollectionChanged()
        {
            if (_layersHookedCollectionChangedSource != null && _layersDataCollectionChanged != null)
                _layersHookedCollectionChangedSource.CollectionChanged -= _layersDataCollectionChanged;
            _layersHookedCollectionChangedSource = null;
            _layersDataCollectionChanged = null;
        }

        /// <summary>
        /// Binds listLayers to the default view of PrintList.Data with LayersFilter applied. The
        /// previous collection is unhooked first so it stops triggering refreshes.
        /// </summary>
        private void SetupLayersView()
        {
            if (_vm == null)
                return;

            UnhookLayersCollectionChanged();

            _layersView = CollectionViewSource.GetDefaultView(_vm.PrintList.Data);
            if (_layersView == null)
                return;

            _layersView.Filter = LayersFilter;
            listLayers.ItemsSource = _layersView;

            if (_vm.PrintList.Data is INotifyCollectionChanged data)
            {
                // Refreshes are queued at DataBind priority instead of running inside the
                // collection's own change notification.
                _layersDataCollectionChanged = (_, _) =>
                    Dispatcher.BeginInvoke(new Action(() => _layersView?.Refresh()), System.Windows.Threading.DispatcherPriority.DataBind);
                data.CollectionChanged += _layersDataCollectionChanged;
                _layersHookedCollectionChangedSource = data;
            }
        }

        /// <summary>
        /// Removes the filter from the default view as well, since that view is shared and the
        /// filter delegate would otherwise keep this window reachable.
        /// </summary>
        private void TeardownLayersView()
        {
            UnhookLayersCollectionChanged();
            if (_layersView != null)
                _layersView.Filter = null;
            _layersView = null;
        }

        /// <summary>
        /// Applies the VM's type filter and then its search text. Example: type "Text" and search
        /// "abc" keep an item with datatype "text" and label "xABCx".
        /// </summary>
        private bool LayersFilter(object? obj)
        {
            if (_vm == null || obj == null)
                return false;

            if (obj is not PrintModel pm)
                return false;

            // An empty type or "all" disables the type filter. Any other value excludes items
            // whose datatype is empty.
            string? wantType = _vm.LayerFilterType?.Trim();
            if (!string.IsNullOrWhiteSpace(wantType) && !string.Equals(wantType, "all", StringComparison.OrdinalIgnoreCase))
            {
                string mtype = pm.datatype ?? "";
                if (string.IsNullOrEmpty(mtype) || !string.Equals(mtype, wantType, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // Blank search text matches everything that passed the type filter; otherwise any of
            // six fields containing the text, ignoring case, is a match.
            string search = (_vm.LayerSearchText ?? "").Trim();
            if (search.Length == 0)
                return true;

            return Contains(pm.datatype, search) ||
                   Contains(pm.label, search) ||
                   Contains(pm.data, search) ||
                   Contains(pm.dt, search) ||
                   Contains(pm.data1, search) ||
                   Contains(pm.data2, search);

            static bool Contains(string? s, string needle) =>
                !string.IsNullOrEmpty(s) && s.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-filters the layers list when the search or type filter changes, and re-renders when
        /// the VM switches the design page.
        /// </summary>
        private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PrintDesignVM.LayerSearchText) ||
                e.PropertyName == nameof(PrintDesignVM.LayerFilterType))
                _layersView?.Refresh();
            else if (e.PropertyName == nameof(PrintDesignVM.DesignPageIndex))
                RenderDesignPage();
        }

        /// <summary>
        /// Renders one PDF page as the canvas background, or, with no PDF, sizes a blank page from
        /// PrintList's PageWidth and PageHeight (at least 1). Errors are reported, not thrown.
        /// </summary>
        private void RenderDesignPage()
        {
            try
            {
                if (_vm == null || designCanvas == null)
                    return;

                UpdateCanvasMargins();

                if (_pdfDocument == null || _pdfDocument.PageCount == 0)
                {
                    designCanvas.PageImage = null;
                    designCanvas.PageWidth = Math.Max(1, _vm.PrintList.PageWidth);
                    designCanvas.PageHeight = Math.Max(1, _vm.PrintList.PageHeight);
                    return;
                }

                // The VM's page index is clamped, so an index left over from a longer document
                // still picks a valid page.
                int idx = Math.Clamp(_vm.DesignPageIndex, 0, _pdfDocument.PageCount - 1);
                var sz = _pdfDocument.PageSizes[idx];
                double scale = DesignBitmapScale;
                int w = Math.Max(1, (int)Math.Round(sz.Width * scale));
                int h = Math.Max(1, (int)Math.Round(sz.Height * scale));
                // Caps either bitmap side at 6000 px by shrinking the scale proportionally.
                // Example: a 4000x1000 page gives 8000x2000 at scale 2, so scale becomes 2 x
                // min(0.75, 3) = 1.5 and the bitmap 6000x1500.
                const int maxDim = 6000;
                if (w > maxDim || h > maxDim)
                {
                    scale = DesignBitmapScale * Math.Min(maxDim / (double)w, maxDim / (double)h);
                    w = Math.Max(1, (int)Math.Round(sz.Width * scale));
                    h = Math.Max(1, (int)Math.Round(sz.Height * scale));
                }
                // The render DPI follows the final scale (192 at scale 2, 144 at 1.5), so the
                // bitmap's physical size still matches the page size set on the canvas.
                float renderDpi = (float)(96.0 * scale);
                using (var bmp = (Bitmap)_pdfDocument.Render(idx, w, h, renderDpi, renderDpi, PdfiumViewer.Enums.PdfRenderFlags.Annotations))
                {
                    // Frozen so the image can be shared and is not tied to a later change. The GDI
                    // bitmap is disposed by the using block once it has been converted.
                    var bs = PelbeVan.cs.PrintBulid.GdiBitmapToBitmapSource(bmp, renderDpi, renderDpi);
                    bs.Freeze();
                    designCanvas.PageWidth = sz.Width;
                    designCanvas.PageHeight = sz.Height;
                    designCanvas.PageImage = bs;
                }
            }
            catch (Exception ex)
            {
                MessageBox1.Debug(ex.Message, "RenderDesignPage");
            }
        }

        /// <summary>
        /// Passes each PrintList margin through mm2pix and onto the canvas guides.
        /// </summary>
        private void UpdateCanvasMargins()
        {
            if (_vm == null || designCanvas == null)
                return;
            var list = _vm.PrintList;
            designCanvas.MarginLeftPx = ZendeRix.cs.PrintBulid.mm2pix(list.marginLeft);
            designCanvas.MarginTopPx = ZendeRix.cs.PrintBulid.mm2pix(list.marginTop);
            designCanvas.MarginRightPx = ZendeRix.cs.PrintBulid.mm2pix(list.marginRight);
            designCanvas.MarginBottomPx = ZendeRix.cs.PrintBulid.mm2pix(list.marginBottom);
        }

        /// <summary>
        /// Ctrl+wheel is turned into one zoom step in or out on the VM; a plain wheel scrolls as
        /// usual.
        /// </summary>
        private void DesignScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && _vm != null)
            {
                e.Handled = true;
                _vm.AdjustPreviewZoom(e.Delta > 0 ? 1 : -1);
            }
        }

        /// <summary>
        /// Passes both the old and the new rectangle of a moved or resized item to the VM.
        /// </summary>
        private void DesignCanvas_ItemBoundsChanged(object sender, DesignItemBoundsChangedEventArgs e)
        {
            _vm?.ApplyCanvasBounds(e.Item, e.Before.X, e.Before.Y, e.Before.Width, e.Before.Height, e.X, e.Y, e.W, e.H);
        }

        /// <summary>
        /// Selects the activated item in PrintList, and for quick-edit types opens the popup
        /// prefilled with the item's data.
        /// </summary>
        private void DesignCanvas_ItemActivated(object sender, DesignCanvasItem item)
        {
            if (_vm == null || item == null)
                return;
            _vm.PrintList.SelectedPrintModel = item.Model;
            if (s_quickEditTypes.Contains(item.Model.datatype ?? ""))
            {
                quickEditPopup.Tag = item.Model;
                quickEditTitle.Text = string.IsNullOrWhiteSpace(item.Model.label)
                    ? "Edit text"
                    : "Edit text: " + item.Model.label;
                quickEditText.Text = item.Model.data ?? "";
                quickEditPopup.IsOpen = true;
                // Focus and select-all are queued at Input priority because the popup content is
                // not ready to take focus in the same pass that opens it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    quickEditText.Focus();
                    quickEditText.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Enter commits and Escape discards. Both return focus to the canvas only after the popup
        /// is closed, so the LostKeyboardFocus handler finds it closed and does nothing further.
        /// </summary>
        private void QuickEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                CommitQuickEdit();
                designCanvas.Focus();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                quickEditPopup.IsOpen = false;
                designCanvas.Focus();
            }
        }

        /// <summary>
        /// Writes the edited text into the model held in the popup's Tag. The popup closes even
        /// when the Tag holds no PrintModel.
        /// </summary>
        private void CommitQuickEdit()
        {
            if (!quickEditPopup.IsOpen)
                return;
            var model = quickEditPopup.Tag as PrintModel;
            if (model != null)
                model.data = quickEditText.Text ?? "";
            quickEditPopup.IsOpen = false;
        }

        /// <summary>
        /// Losing focus commits the edit, unless focus moved to something inside the popup itself.
        /// </summary>
        private void QuickEdit_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!quickEditPopup.IsOpen)
                return;
            if (e.NewFocus is DependencyObject d && quickEditPopup.Child != null && IsDescendantOf(d, quickEditPopup.Child))
                return;
            CommitQuickEdit();
        }

        private static bool IsDescendantOf(DependencyObject? node, DependencyObject ancestor)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, ancestor))
                    return true;
                // Visual and Visual3D nodes climb the visual tree; other nodes, such as content
                // elements, climb the logical Parent. The walk stops at null.
                node = (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(node)
                    : (node as FrameworkElement)?.Parent;
            }

            return false;
        }

        /// <summary>
        /// A selection made while the drop-down is closed, for example with arrow keys, is cleared
        /// without adding anything. Clearing it raises this event again with a null item, which the
        /// null check ignores.
        /// </summary>
        private void CmbAddComponent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbAddComponent.SelectedItem != null && !cmbAddComponent.IsDropDownOpen)
                Dispatcher.BeginInvoke(new Action(() => cmbAddComponent.SelectedIndex = -1), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Adding happens only when the drop-down closes with a preset selected. The reset to no
        /// selection is deferred at Background priority so it does not run inside the closing
        /// event.
        /// </summary>
        private void CmbAddComponent_DropDownClosed(object? sender, EventArgs e)
        {
            if (cmbAddComponent.SelectedItem is DesignPreset preset && _vm != null && _vm.AddPresetCommand.CanExecute(preset))
                _vm.AddPresetCommand.Execute(preset);
            Dispatcher.BeginInvoke(new Action(() => cmbAddComponent.SelectedIndex = -1), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Same pattern as the add-component box, but for child presets through
        /// AddChildPresetCommand.
        /// </summary>
        private void CmbAddChild_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbAddChild.SelectedItem != null && !cmbAddChild.IsDropDownOpen)
                Dispatcher.BeginInvoke(new Action(() => cmbAddChild.SelectedIndex = -1), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CmbAddChild_DropDownClosed(object? sender, EventArgs e)
        {
            if (cmbAddChild.SelectedItem is DesignPreset preset && _vm != null && _vm.AddChildPresetCommand.CanExecute(preset))
                _vm.AddChildPresetCommand.Execute(preset);
            Dispatcher.BeginInvoke(new Action(() => cmbAddChild.SelectedIndex = -1), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Canvas delete and duplicate requests run only when the VM command exists and its
        /// CanExecute allows it.
        /// </summary>
        private void DesignCanvas_DeleteRequested(object sender, EventArgs e)
        {
            if (_vm?.DeleteSelectedCommand?.CanExecute(null) == true)
                _vm.DeleteSelectedCommand.Execute(null);
        }

        private void DesignCanvas_DuplicateRequested(object sender, EventArgs e)
        {
            if (_vm?.DuplicateSelectedCommand?.CanExecute(null) == true)
                _vm.DuplicateSelectedCommand.Execute(null);
        }

        private void ListLayers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (listLayers.SelectedItem != null)
                    listLayers.ScrollIntoView(listLayers.SelectedItem);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The wheel is swallowed entirely while no document is loaded, so the empty viewer never
        /// scrolls.
        /// </summary>
        private void PdfViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_pdfRenderer == null || !_pdfRenderer.IsDocumentLoaded)
            {
                e.Handled = true;
                return;
            }
            if (Keyboard.Modifiers == ModifierKeys.Control && _vm != null)
            {
                e.Handled = true;
                _vm.AdjustPreviewZoom(e.Delta > 0 ? 1 : -1);
            }
        }

        /// <summary>
        /// Runs teardown in order: VM cleanup, unhooking handlers, disposing the document and
        /// stream, detaching the renderer from the viewer, then unloading and disposing it. A
        /// catch-all keeps any failure here from escaping Closed.
        /// </summary>
        private void PrintDesign_Closed(object sender, EventArgs e)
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

                _pdfDocument?.Dispose();
                _pdfDocument = null;
                _pdfStream?.Dispose();
                _pdfStream = null;

                pdfViewer.Content = null;

                // Each renderer call has its own guard so a failed UnLoad still lets Dispose run.
                // The renderer's finalizer is then suppressed.
                if (_pdfRenderer != null)
                {
                    try { _pdfRenderer.UnLoad(); } catch { }
                    try { _pdfRenderer.Dispose(); } catch { }
                    GC.SuppressFinalize(_pdfRenderer);
                    lock (_disposedRenderers)
                        _disposedRenderers.Add(_pdfRenderer);
                    _pdfRenderer = null;
                }

                if (pdfViewer != null)
                {
                    try { pdfViewer.UnLoad(); } catch { }
                    GC.SuppressFinalize(pdfViewer);
                }

                // The VM handler is removed last, after Cleanup has run, so property changes
                // raised during Cleanup still reach this window.
                if (_vm is INotifyPropertyChanged vmNotify)
                    vmNotify.PropertyChanged -= VmOnPropertyChanged;
            }
            catch { }
        }

        /// <summary>
        /// Resets the PDF viewer's zoom to 1 whenever a document and VM exist. Ctrl+wheel zoom goes
        /// to the VM through AdjustPreviewZoom instead.
        /// </summary>
        private void ApplyZoom()
        {
            if (_pdfRenderer == null || !_pdfRenderer.IsDocumentLoaded || _vm == null)
                return;
            try
            {
                _pdfRenderer.Zoom = 1;
            }
            catch { }
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            e.Handled = ZendeRixHelper.IsTextNumeric(e.Text);
        }
    

    private static bool LayerFieldMatches(string? s, string needle)
        => !string.IsNullOrEmpty(s) && s.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
}
