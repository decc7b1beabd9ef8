/*
 * Two job-card controls: UIDate only forwards key presses to a shared tab helper, while
 * imageupload copies chosen files into a local folder and records them in the bound field. Every
 * change to the field goes through SetPaths, which rewrites the field's val as a comma-separated
 * list of local copies; CurrentPaths reads that list back for appending and removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using PelbeVan.cs;
using ZendeRix.Models;
namespace PelbeVan.UI.jobcard
{
    /// <summary>
    /// Interaction logic for dates.xaml
    /// </summary>
    public partial class UIDate : UserControl
    {
        #region Field Types
        public UIDate()
        {
            InitializeComponent();
        }
        #endregion Field Types

        #region Events
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
        #endregion Events
    }

    /// <summary>
    /// "imageupload" document-field control. Unlike the signature pad it has no drawing surface,
    /// and a field may hold several files at once.
    ///   • local working copies live under <b>.\pics\staff</b>;
    ///   • the field stores the comma-separated list of those copies.
    /// </summary>
    public partial class imageupload : UserControl
    {
        public imageupload()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when the DataContext is not a JobCardField, in which case SetPaths stores nothing.
        /// </summary>
        private JobCardField Field => DataContext as JobCardField;

        /// <summary>
        /// Resolved against the current working directory on each use, so the folder moves if that
        /// directory changes.
        /// </summary>
        private static string PhotoFolder =>
            System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "pics", "staff");

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog { Title = "Select a photo", Multiselect = true,
                    Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|PNG Files (*.png)|*.png|JPG Files (*.jpg)|*.jpg|PDF Files (*.pdf)|*.pdf" };
                // ShowDialog returns a nullable bool; cancel or close leaves the field untouched.
                if (ofd.ShowDialog() != true) return;
                if (!System.IO.Directory.Exists(PhotoFolder)) System.IO.Directory.CreateDirectory(PhotoFolder);

                var added = new System.Collections.Generic.List<string>();
                foreach (var src in ofd.FileNames)
                {
                    if (!System.IO.File.Exists(src)) continue;
                    // A random 15-character name plus the source extension, so uploading the same
                    // file twice yields two separate copies.
                    var dest = System.IO.Path.Combine(PhotoFolder,
                        ZendeRix.cs.ZendeRixHelper.RandomString(15, false, true) + System.IO.Path.GetExtension(src));
                    System.IO.File.Copy(src, dest);
                    added.Add(dest);
                    // Best-effort, never blocks the upload.
                    ZendeRix.cs.JobcardPhotoSync.UploadAsync(dest);
                }
                // When no source file existed, the stored value is left unchanged.
                if (added.Count == 0) return;
                // New copies are appended after existing entries, e.g. "a.png,b.jpg" plus c.png
                // gives "a.png,b.jpg,c.png".
                SetPaths(CurrentPaths().Concat(added).ToList());
            }
            catch (Exception ex) { MessageBox1.ShowE(ex.ToString(), "Pics: Document Upload", 2); }
        }

        private void RemovePhoto_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag carries the stored path of the thumbnail.
            if ((sender as FrameworkElement)?.Tag is not string path) return;
            // Entries are matched by file name, not by full path.
            var name = ZendeRix.cs.JobcardPhotoSync.NameOf(path);
            // Every entry with that file name, ignoring case, is dropped; the local copy on disk
            // stays.
            SetPaths(CurrentPaths().Where(p => !string.Equals(ZendeRix.cs.JobcardPhotoSync.NameOf(p), name, StringComparison.OrdinalIgnoreCase)).ToList());
        }

        private void Thumb_Click(object sender, MouseButtonEventArgs e)
        {
            UI.Controls.PhotoViewer.ShowFrom(sender);
        }

        // --- stored value handling ---

        private List<string> CurrentPaths() =>
            (Field?.val ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

        private void SetPaths(List<string> paths)
        {
            if (Field == null) return;
            // An empty list stores an empty string.
            Field.val = string.Join(",", paths);
        }
    }
}
