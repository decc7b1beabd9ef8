/*
 * Document upload control. Enter moves keyboard focus through the fields. The upload button copies
 * a chosen PNG, JPG or PDF into a pics\staff folder under the working directory, gives it a
 * generated name and keeps its extension. The copy's full path goes into ImageLocation and is
 * handed to LanFileServer.PushFileAsync. Errors in either handler are caught and shown through
 * MessageBox1.ShowE.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.cs;
using Microsoft.Win32;
using System.IO;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for UCHrmDocUpload.xaml
    /// </summary>
    public partial class UCHrmDocUpload : UserControl
    {
        public ZendeRix.Models.UploadDocument upDoc;
        public UCHrmDocUpload()
        {
            InitializeComponent();
        }
        #region Event Handlers
        private void NextTab(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter moves focus to the next element. Any other key on a closed ComboBox opens
                // its drop-down. The type check compares exact type names, so controls derived
                // from ComboBox don't match.
                if (e.Key == Key.Enter)
                {
                    // Creating a FocusNavigationDirection object and setting it to a
                    // local field that contains the direction selected.
                    TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);

                    // Gets the element with keyboard focus.
                    UIElement elementWithFocus = Keyboard.FocusedElement as UIElement;

                    // Change keyboard focus.
                    if (elementWithFocus != null)
                    {
                        elementWithFocus.MoveFocus(tRequest);
                    }
                    // Marking Enter handled stops it from also reaching the control that had
                    // focus.
                    e.Handled = true;
                }
                else if (sender.GetType().ToString() == "System.Windows.Controls.ComboBox" && !(sender as ComboBox).IsDropDownOpen)
                {
                    (sender as ComboBox).IsDropDownOpen = true;
                }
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
                openFileDialog.Filter = "PNG Files (*.png)|*.png|JPG Files (*.jpg)|*.jpg|PDF Files(*.pdf)|*.pdf";
                // Cancelling the dialog leaves everything unchanged.
                if (openFileDialog.ShowDialog() == true)
                {
                    if (!File.Exists(openFileDialog.FileName))
                        return;
                    // The folder sits under the current working directory, not the executable's
                    // folder, so the target depends on where the process was started.
                    if (!Directory.Exists(Path.Combine(Directory.GetCurrentDirectory().ToString(), "pics\\staff")))
                        Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory().ToString(), "pics\\staff"));
                    var currentPath = Directory.GetCurrentDirectory();
                    // The name comes from ZendeRixHelper.RandomString plus the source file's
                    // extension. This relative path is combined with the working directory twice
                    // below.
                    string imageLocation = @"pics\staff\" + ZendeRixHelper.RandomString(15, false, true) + Path.GetExtension(openFileDialog.FileName);

                    // File.Copy without overwrite throws if the generated name already exists. The
                    // catch then shows the full exception text.
                    File.Copy(openFileDialog.FileName, Path.Combine(currentPath, imageLocation));
                    // ImageLocation.Text ends up holding the copy's absolute path, and that same
                    // text is the path handed to PushFileAsync.
                    ImageLocation.Text = Path.Combine(currentPath, imageLocation);

                    LanFileServer.PushFileAsync(ImageLocation.Text);
                }
                else return;
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.ToString(), "Pics: Document Upload", 2);
            }
        }
        #endregion
    }
}
