/*
 * Lets the user pick a PNG, JPG or PDF file. It copies the file under a random name into
 * pics\staff below the current working directory and shows the copied file's full path in
 * ImageLocation. NextTab moves focus forward on Tab and opens a closed ComboBox on any other key.
 * Exceptions in either handler are shown through MessageBox1.ShowE.
 */
using Microsoft.Win32;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace PelbeVan.UI
{

    public partial class UCHrmDocUpload : UserControl
    {
        public UploadDocument upDoc;
        public UCHrmDocUpload()
        {
            InitializeComponent();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Tab)
                {
                    TraversalRequest request = new(FocusNavigationDirection.Next);
                    if (Keyboard.FocusedElement is UIElement keyboardFocus)
                        keyboardFocus.MoveFocus(request);
                    // Marking it handled stops the default Tab navigation, so focus moves only
                    // once.
                    e.Handled = true;
                }
                else if (sender.GetType().ToString() == "System.Windows.Controls.ComboBox" && !(sender as ComboBox).IsDropDownOpen)
                    (sender as ComboBox).IsDropDownOpen = true;
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "", 2);
            }
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Title = "Select a document";
                // Each entry is a separate filter, so the dialog shows one extension at a time,
                // starting with PNG.
                openFileDialog.Filter = "PNG Files (*.png)|*.png|JPG Files (*.jpg)|*.jpg|PDF Files(*.pdf)|*.pdf";
                if (openFileDialog.ShowDialog() == true)
                {
                    if (!File.Exists(openFileDialog.FileName))
                        return;
                    // The folder is resolved against the current working directory at click time,
                    // so a changed current directory sends files elsewhere.
                    if (!Directory.Exists(Path.Combine(Directory.GetCurrentDirectory().ToString(),
                          "pics\\staff")))
                        Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory().ToString(),
                         "pics\\staff"));
                    var localpath = Directory.GetCurrentDirectory();
                    // 15 random characters plus the source extension, e.g. "pics\staff\" followed
                    // by the name and ".pdf".
                    var RelativePath = "pics\\staff\\" + ZendeRixHelper.RandomString(15, false, true) + Path.GetExtension(openFileDialog.FileName);
                    // File.Copy without overwrite throws if the name already exists; the catch
                    // shows it.
                    File.Copy(openFileDialog.FileName, Path.Combine(localpath, RelativePath));
                    // Shows the absolute path, not RelativePath.
                    ImageLocation.Text = Path.Combine(localpath, RelativePath);
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.ToString(), "Pics: Document Upload", 2);
            }

        }

    }
}
