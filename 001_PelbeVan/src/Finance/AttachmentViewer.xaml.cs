/*
 * Shows the attachments of one expense in a window, with a file list on the left and a preview of
 * the selected file on the right. Each AttachmentViewItem classifies its file by extension when
 * built. Its ResolveAsync asks LanFileServer for a local path, then fills in a size line and, for
 * pictures, a small thumbnail. After the window loads, items are resolved one at a time.
 * ShowPreviewAsync then picks a native zoomable image, a WebView2 PDF view or a placeholder
 * offering the default app. When editing is allowed, Add and Remove change both the expense's
 * attachment list and the observable list bound to the view.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using ZendeRix.Models;
using ZendeRix.cs;
using ZendeRix.Constants;
using PelbeVan.cs;

namespace PelbeVan.Finance {
    /// <summary>
    /// One attachment's entry in the viewer's file list. Knows how to self-size
    /// (size on disk + a pixel thumbnail for pictures) and whether it's a picture or a PDF,
    /// so the viewer can use the preferred app for each.
    /// </summary>
    public sealed class AttachmentViewItem : INotifyPropertyChanged {
        /// <summary>
        /// Compared against the lowercased extension including its dot; a file matching none of
        /// these and not ending in .pdf gets the generic document icon and no preview.
        /// </summary>
        private static readonly string[] ImageExts = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };

        /// <summary>
        /// Backing fields that raise PropertyChanged, because Meta and Thumbnail change after the
        /// item is already shown in the bound list.
        /// </summary>
        private string _meta;
        private ImageSource _thumbnail;

        /// <summary>
        /// Only looks at the name, never the disk, so building items is cheap; the extension is
        /// taken from DisplayName rather than from the stored string.
        /// </summary>
        public AttachmentViewItem(string stored) {
            Stored = stored;
            DisplayName = AccTransMoreDetails.DisplayNameOf(stored);
            string extWithDot = Path.GetExtension(DisplayName).ToLowerInvariant();
            // Example: "receipt.JPG" gives ".jpg" and Extension "JPG"; a name with no extension
            // gives "" and a name ending in a dot gives ".", and both show "FILE".
            Extension = extWithDot.Length > 1 ? extWithDot.Substring(1).ToUpperInvariant() : "FILE";
            IsImage = ImageExts.Contains(extWithDot);
            IsPdf = extWithDot == ".pdf";
            Icon = IsPdf ? SymbolRegular.DocumentPdf24
                : IsImage ? SymbolRegular.Image24 : SymbolRegular.Document24;
            IconBrush = new SolidColorBrush(IsPdf ? Color.FromRgb(0xD9, 0x3B, 0x3B)
                : IsImage ? Color.FromRgb(0x21, 0x96, 0xF3) : Color.FromRgb(0x75, 0x75, 0x75));
            // A frozen brush is read-only, which lets WPF share it without change tracking.
            IconBrush.Freeze();
            // Stays until ResolveAsync replaces it with a size or "Not found".
            Meta = "Loading…";
        }

        public string Stored {
            get;
        }

        public string DisplayName {
            get;
        }

        public string Extension {
            get;
        }

        public bool IsImage {
            get;
        }

        public bool IsPdf {
            get;
        }

        public SymbolRegular Icon {
            get;
        }

        public SolidColorBrush IconBrush {
            get;
        }

        /// <summary>
        /// Set only at the very end of ResolveAsync, so later calls return at once, while calls
        /// that overlap a running one still do the lookup.
        /// </summary>
        public bool IsResolved {
            get;
            private set;
        }

        /// <summary>Local full path, or null while unresolved / when the file server doesn't have it.</summary>
        public string LocalPath {
            get;
            private set;
        }

        /// <summary>Status line: size (or "Not found").</summary>
        public string Meta {
            get => _meta;
            private set {
                _meta = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Pixel thumbnail for the sidebar list (images only).</summary>
        public ImageSource Thumbnail {
            get => _thumbnail;
            private set {
                _thumbnail = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Find the file locally, grab its size and, for pictures, a small thumbnail.</summary>
        public async Task ResolveAsync() {
            if(IsResolved) {
                return;
            }

            // Any failure of the lookup is swallowed and ends up the same as a file the server
            // doesn't have.
            string local = null;
            try {
                local = await LanFileServer.ResolveLocalAsync(Stored);
            } catch {
            }

            LocalPath = local;
            if(local == null) {
                Meta = "Not found";
            } else {
                // If the size can't be read it stays 0 and the line reads "0 B".
                long size = 0;
                try {
                    size = new FileInfo(local).Length;
                } catch {
                }
                Meta = SizeText(size);
                if(IsImage) {
                    // Decoded on a thread pool thread; LoadBitmap freezes the result so the UI
                    // thread may use it, and returns null on failure, leaving no thumbnail.
                    Thumbnail = await Task.Run(() => AttachmentViewer.LoadBitmap(local, 160));
                }
            }
            IsResolved = true;
        }

        /// <summary>
        /// Example: 512 gives "512 B", 2048 gives "2 KB", 5242880 gives "5.0 MB"; 1023 is the last
        /// value shown in bytes.
        /// </summary>
        private static string SizeText(long bytes) {
            if(bytes < 1024) {
                return $"{bytes} B";
            } else if(bytes < 1024 * 1024) {
                return $"{bytes / 1024.0:0} KB";
            } else {
                return $"{bytes / 1024.0 / 1024.0:0.0} MB";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters need not pass it.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// A document viewer for the attachment(s) of one expense.
    /// Left: a list of every attached file. Right: the selected file, previewed in the
    /// best way for its type (pictures zoom natively in WPF, PDFs show inside WebView2,
    /// anything else can be opened in the machine's default app).
    /// </summary>
    public partial class AttachmentViewer : FluentWindow {
        /// <summary>
        /// Owns the attachment list; Add and Remove edit it directly so the expense sees the
        /// change.
        /// </summary>
        private readonly AccTransMoreDetails _more;
        private readonly bool _canEdit;
        /// <summary>
        /// Mirrors the attachments in their original order and is what the file list binds to.
        /// </summary>
        private readonly ObservableCollection<AttachmentViewItem> _items = new ObservableCollection<AttachmentViewItem>();
        /// <summary>
        /// The single WebView2 start-up task, kept so start-up runs at most once per window.
        /// </summary>
        private Task _webInit;
        /// <summary>
        /// Bumped by each preview request; a preview that finds a newer number after an await gives
        /// up.
        /// </summary>
        private int _previewVersion;
        private double _zoom;        // 0 = fit, otherwise a multiplier of the image's natural pixel size

        /// <summary>
        /// Open the viewer on the given set of attachments. When <paramref name="canEdit"/> is true,
        /// files can be added to and removed from the set.
        /// </summary>
        /// <param name="select">The attachment (stored name) to show first; defaults to the first one.</param>
        /// <param name="title">Optional small subject line.</param>
        public AttachmentViewer(AccTransMoreDetails more, bool canEdit, string select = null, string title = null) {
            InitializeComponent();

            _more = more;
            _canEdit = canEdit;

            // An empty title leaves the subtitle blank; otherwise it is prefixed with a middle
            // dot.
            SubtitleText.Text = string.IsNullOrWhiteSpace(title) ? "" : "· " + title;
            AddButton.Visibility = canEdit ? Visibility.Visible : Visibility.Collapsed;
            RemoveButton.Visibility = canEdit ? Visibility.Visible : Visibility.Collapsed;

            FileList.ItemsSource = _items;
            // Items are built without touching the disk; sizes and thumbnails come later from
            // Window_Loaded.
            foreach(var stored in _more.Attachments) {
                _items.Add(new AttachmentViewItem(stored));
            }

            // The requested file is matched case-insensitively; no match, or no request, falls
            // back to the first item, and an empty set leaves nothing selected.
            var first = _items.FirstOrDefault(i => select != null
                && string.Equals(i.Stored, select, StringComparison.OrdinalIgnoreCase));
            FileList.SelectedItem = first ?? _items.FirstOrDefault();

            UpdateChrome();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Resolve every file (size, thumbnail) in turn and show the selected one's preview.
            var all = _items.ToList();
            // Runs without awaiting, on the UI context. The snapshot means items added later are
            // not part of this loop; Add_Click starts its own.
            _ = LoadAllAsync(all);
            FileList.Focus();
        }

        private void Window_Closed(object sender, EventArgs e) {
            try {
                // Releases the WebView2 control; any error while closing is ignored.
                PdfView.Dispose();
            } catch {
            }
        }

        /// <summary>
        /// Resolves in sequence rather than in parallel. Only an item that is still selected when
        /// it finishes gets previewed here; a later selection previews itself through
        /// SelectionChanged.
        /// </summary>
        private async Task LoadAllAsync(IEnumerable<AttachmentViewItem> items) {
            foreach(var item in items) {
                await item.ResolveAsync();
                if(FileList.SelectedItem == item) {
                    await ShowPreviewAsync(item);
                }
            }
        }

        /// <summary>Decodes an image file into a screen-sized, frozen bitmap (null if the file isn't readable).</summary>
        internal static BitmapSource LoadBitmap(string path, int decodeWidth) {
            try {
                // ReadWrite sharing lets the file be read even while another process has it open
                // for writing.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads all the pixels during EndInit, which is what allows the stream to
                // be closed by the using at the end of the method.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                if(decodeWidth > 0) {
                    bmp.DecodePixelWidth = decodeWidth;
                }

                bmp.StreamSource = stream;
                bmp.EndInit();
                // Freezing is what allows a bitmap made on a thread pool thread to be shown by the
                // UI thread.
                bmp.Freeze();
                return bmp;
            } catch {
                return null;
            }
        }

        // -------------------- Selection / preview --------------------

        private async void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Counters and buttons update first, before any await in the preview.
            UpdateChrome();
            if(FileList.SelectedItem is AttachmentViewItem item) {
                FileList.ScrollIntoView(item);
                await ShowPreviewAsync(item);
            } else {
                ShowOnly(null);
            }
        }

        private async Task ShowPreviewAsync(AttachmentViewItem item) {
            // Example: picking A takes version 1 and starts decoding; picking B before that
            // finishes takes version 2. A's continuation then sees 1 ≠ 2 and returns, so only B's
            // result is ever shown.
            int version = ++_previewVersion;
            NameText.Text = item.DisplayName;
            MetaText.Text = item.Meta;

            // Make sure we know where the file lives (may have finished resolving already).
            if(!item.IsResolved) {
                ShowOnly(Loading);
                await item.ResolveAsync();
                if(version != _previewVersion) {
                    return;
                }
            }

            // No Open button here, because there is no local file to hand to another app.
            if(item.LocalPath == null) {
                ShowPlaceholder(SymbolRegular.CloudOff24, "File not found",
                    "This attachment is not on this PC or on the file server yet. Check Settings ▸ General ▸ File Server, or try again after the next sync.", false);
                return;
            }

            if(item.IsImage) {
                ShowOnly(Loading);
                string path = item.LocalPath;
                // Large photos are decoded at 2400 pixels wide to bound memory, off the UI thread.
                var bmp = await Task.Run(() => LoadBitmap(path, 2400));
                if(version != _previewVersion) {
                    return;
                }

                if(bmp == null) {
                    ShowPlaceholder(SymbolRegular.ImageOff24, "Can't preview this picture",
                        "Open it with the default app instead.", true);
                    return;
                }

                PreviewImage.Source = bmp;
                // Every new picture starts in Fit mode, whatever zoom the previous one had.
                SetZoom(0);
                ShowOnly(ImageScroller);
                return;
            }

            if(item.IsPdf) {
                ShowOnly(Loading);
                // The first PDF may wait for WebView2 start-up, so the version is checked again
                // afterwards. The local path is turned into a file URI for navigation, and any
                // failure falls through to the placeholder.
                if(await EnsurePdfViewAsync() && version == _previewVersion) {
                    try {
                        PdfView.CoreWebView2.Navigate(new Uri(item.LocalPath).AbsoluteUri);
                        ShowOnly(PdfView);
                        return;
                    } catch {
                        // Fall through to the placeholder below.
                    }
                }

                // Reached either when WebView2 is unavailable or when a newer preview took over;
                // only the first case shows the placeholder.
                if(version != _previewVersion) {
                    return;
                }

                ShowPlaceholder(SymbolRegular.DocumentPdf24, "PDF preview isn't available on this PC",
                    "Open it with the default PDF app instead.", true);
                return;
            }

            ShowPlaceholder(item.Icon, "No preview for this kind of file",
                "Open it with the default app.", true);
        }

        /// <summary>Starts WebView2 on first use.</summary>
        private async Task<bool> EnsurePdfViewAsync() {
            try {
                // The first call stores its task and later calls await that same task. A start-up
                // that failed stays stored, so every later call rethrows and returns false.
                _webInit ??= InitPdfViewAsync();
                await _webInit;
                return PdfView.CoreWebView2 != null;
            } catch {
                return false;
            }
        }

        private async Task InitPdfViewAsync() {
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "WebView2");
            // A null browser folder means the installed WebView2 runtime is used; its profile data
            // lives under the user's local app data folder.
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await PdfView.EnsureCoreWebView2Async(env);
            // Dev tools and the status bar are turned off so the view behaves as a plain document
            // pane.
            PdfView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            PdfView.CoreWebView2.Settings.IsStatusBarEnabled = false;
        }

        private void ShowPlaceholder(SymbolRegular icon, string title, string text, bool canOpen) {
            PlaceholderIcon.Symbol = icon;
            PlaceholderTitle.Text = title;
            PlaceholderText.Text = text;
            PlaceholderOpen.Visibility = canOpen ? Visibility.Visible : Visibility.Collapsed;
            ShowOnly(Placeholder);
        }

        /// <summary>
        /// Exactly one of the four panes is made visible, or none when null is passed; the zoom bar
        /// appears only with the image pane.
        /// </summary>
        private void ShowOnly(UIElement visible) {
            foreach(var element in new UIElement[] { ImageScroller, PdfView, Placeholder, Loading }) {
                element.Visibility = ReferenceEquals(element, visible) ? Visibility.Visible : Visibility.Collapsed;
            }
            ZoomBar.Visibility = ReferenceEquals(visible, ImageScroller) ? Visibility.Visible : Visibility.Collapsed;
            if(!ReferenceEquals(visible, ImageScroller)) {
                PreviewImage.Source = null;   // let go of the picture while we're on a PDF / placeholder
            }
        }

        /// <summary>
        /// Example: with 3 items and index 0 it shows "1 / 3" with Prev off and Next on; at index 2
        /// Next is off; with no selection (-1) it shows "0 / 3" and both are off.
        /// </summary>
        private void UpdateChrome() {
            int count = _items.Count;
            int index = FileList.SelectedIndex;

            CountText.Text = count.ToString();
            PositionText.Text = count == 0 ? "0 / 0" : $"{index + 1} / {count}";
            PrevButton.IsEnabled = index > 0;
            NextButton.IsEnabled = index >= 0 && index < count - 1;

            bool any = FileList.SelectedItem is AttachmentViewItem;
            OpenButton.IsEnabled = any;
            FolderButton.IsEnabled = any;
            RemoveButton.IsEnabled = any;
            EmptyList.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Name and meta are only cleared here when nothing is selected; otherwise
            // ShowPreviewAsync fills them in.
            if(!any) {
                NameText.Text = count == 0 ? "No attachments" : "";
                MetaText.Text = count == 0 && _canEdit
                    ? "Click Add to attach files."
                    : "";
            }
        }

        // -------------------- Zoom (images) --------------------

        /// <summary>0 = fit the window; anything else is a multiplier of the picture's natural pixel size.</summary>
        private void SetZoom(double zoom) {
            _zoom = zoom;
            // Uniform with DownOnly shrinks a big picture to fit but never enlarges a small one,
            // and disabled scroll bars make the scroller offer just the visible area to fit into.
            if(zoom <= 0) {
                PreviewImage.Stretch = Stretch.Uniform;
                PreviewImage.StretchDirection = StretchDirection.DownOnly;
                ImageScale.ScaleX = ImageScale.ScaleY = 1;
                ImageScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                ImageScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                FitButton.Content = "Fit";
            } else {
                // At a fixed zoom the picture keeps its natural size and the scale transform
                // enlarges it; 1.25 labels the button "125%".
                PreviewImage.Stretch = Stretch.None;
                ImageScale.ScaleX = ImageScale.ScaleY = zoom;
                ImageScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                ImageScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                FitButton.Content = $"{Math.Round(zoom * 100)}%";
            }
        }

        /// <summary>Current zoom multiplier (in Fit, that's however much it's scaled to fit).</summary>
        private double CurrentScale() {
            if(_zoom > 0) {
                return _zoom;
            }

            // In Fit mode the scale is read from layout. Example: a picture 2400 units wide
            // rendered 800 wide gives 0.333, never less than 0.05.
            if(PreviewImage.Source is BitmapSource bmp && bmp.Width > 0) {
                return Math.Max(0.05, PreviewImage.ActualWidth / bmp.Width);
            }

            return 1;
        }

        /// <summary>
        /// Example: from that fitted 0.333, zooming in gives 0.417 ("42%"); results are held
        /// between 10% and 800%.
        /// </summary>
        private void Zoom(double factor)
            => SetZoom(Math.Clamp(CurrentScale() * factor, 0.1, 8.0));

        private void ZoomIn_Click(object sender, RoutedEventArgs e) => Zoom(1.25);
        private void ZoomOut_Click(object sender, RoutedEventArgs e) => Zoom(1 / 1.25);
        /// <summary>
        /// Toggles between Fit and actual size: from any fixed zoom back to Fit, and from Fit to
        /// 100%.
        /// </summary>
        private void ZoomFit_Click(object sender, RoutedEventArgs e) => SetZoom(_zoom > 0 ? 0 : 1);

        private void ImageScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            // Only Ctrl on its own zooms; any other combination leaves normal wheel scrolling
            // alone.
            if(Keyboard.Modifiers != ModifierKeys.Control) {
                return;
            }

            Zoom(e.Delta > 0 ? 1.15 : 1 / 1.15);
            e.Handled = true;
        }

        // -------------------- Actions --------------------

        private void Prev_Click(object sender, RoutedEventArgs e) => Move(-1);
        private void Next_Click(object sender, RoutedEventArgs e) => Move(+1);

        /// <summary>
        /// Steps past either end are ignored rather than wrapping around.
        /// </summary>
        private void Move(int step) {
            int index = FileList.SelectedIndex + step;
            if(index >= 0 && index < _items.Count) {
                FileList.SelectedIndex = index;
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e) {
            if(FileList.SelectedItem is AttachmentViewItem item) {
                // Without a resolved local path, the stored name itself is handed to the open
                // service.
                PelbeVanFinanceHelper2.GetService().OpenDocFile(item.LocalPath ?? item.Stored);
            }
        }

        private void ShowInFolder_Click(object sender, RoutedEventArgs e) {
            if(!(FileList.SelectedItem is AttachmentViewItem item) || item.LocalPath == null) {
                return;
            }

            try {
                // The /select, switch opens the folder with the file highlighted; the path is
                // quoted so spaces survive.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + item.LocalPath + "\"") {
                    UseShellExecute = true
                });
            } catch(Exception ex) {
                MessageBox1.ShowE(ex.Message, "Attachments", 2);
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e) {
            if(!_canEdit) {
                return;
            }

            // Work out which files are new.
            var before = _more.Attachments.ToHashSet(StringComparer.OrdinalIgnoreCase);
            int added = PelbeVanFinanceHelper2.GetService().AddAttachments(_more);
            // A zero count means nothing was added and the view is left as it is.
            if(added == 0) {
                return;   // the user cancelled or nothing changed
            }

            var newItems = _more.Attachments.Where(a => !before.Contains(a)).Select(a => new AttachmentViewItem(a)).ToList();
            foreach(var item in newItems) {
                _items.Add(item);
            }

            if(newItems.Count > 0) {
                FileList.SelectedItem = newItems[0];
            }
            UpdateChrome();
            // Only the new items are resolved; ones already in the list keep their state.
            _ = LoadAllAsync(newItems);
        }

        private async void Remove_Click(object sender, RoutedEventArgs e) {
            if(!_canEdit || !(FileList.SelectedItem is AttachmentViewItem item)) {
                return;
            }

            // The PDF pane is hidden while the question is up and is restored only if the answer
            // isn't Yes.
            bool pdfShown = PdfView.Visibility == Visibility.Visible;
            if(pdfShown) {
                PdfView.Visibility = Visibility.Collapsed;
            }

            var answer = await MessageBox2.GetService().ShowMD(
                "Remove '" + item.DisplayName + "' from this expense?", "Remove attachment",
                ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
            if(answer != ZendeRix.Constants.MessageBoxResult.Yes) {
                if(pdfShown) {
                    PdfView.Visibility = Visibility.Visible;
                }
                return;
            }

            int index = FileList.SelectedIndex;
            // Removed from the expense's list first, then from the bound list, keeping the two in
            // step.
            _more.Attachments.Remove(item.Stored);
            _items.Remove(item);

            // Example: removing index 2 of 3 selects index 1; removing the only item gives -1,
            // leaving nothing selected.
            FileList.SelectedIndex = Math.Min(index, _items.Count - 1);
            UpdateChrome();
        }

        // -------------------- Keyboard --------------------

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            // Handled in the preview phase, so these keys act even when the list or another
            // control has focus.
            switch(e.Key) {
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
                case Key.Left:
                    Move(-1);
                    e.Handled = true;
                    break;
                case Key.Right:
                    Move(+1);
                    e.Handled = true;
                    break;
                case Key.Delete:
                    if(_canEdit) {
                        // Remove_Click is async void, so this call returns at its first await
                        // while the question is still open.
                        Remove_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                    }
                    break;
                case Key.Enter:
                    Open_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
        }
    }
}
