/*
 * Lets a user pick a PNG, JPG or PDF file and copies it under a random name into pics\staff below
 * the process's current directory. It then shows the copy's full path in ImageLocation and passes
 * that path to LanFileServer.PushFileAsync. A separate key handler moves focus to the next control
 * on Enter, and opens a combo box's drop-down on any other key. Exceptions in either handler are
 * shown through MessageBox1 instead of propagating.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.cs;
using Microsoft.Win32;

namespace PelbeVan.UI.CRM
{
    public partial class CustUploadDoc : UserControl
    {
        public CustUploadDoc()
        {
            InitializeComponent();
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Title = "Select a document";
                // Each description|pattern pair is a separate choice, so the dialog shows one file
                // type at a time, starting with PNG.
                openFileDialog.Filter = "PNG Files (*.png)|*.png|JPG Files (*.jpg)|*.jpg|PDF Files(*.pdf)|*.pdf";
                if (openFileDialog.ShowDialog() == true)
                {
                    // If the chosen file is gone by the time the dialog closes, nothing happens,
                    // so File.Copy is never reached with a missing source.
                    if (File.Exists(openFileDialog.FileName))
                    {
                        string _regpiclocation = Directory.GetCurrentDirectory().ToString();
                        // CreateDirectory also creates any missing parent, so pics and pics\staff
                        // can both appear in one call.
                        if (!Directory.Exists(Path.Combine(_regpiclocation, "pics\\staff")))
                            Directory.CreateDirectory(Path.Combine(_regpiclocation, "pics\\staff"));

                        _regpiclocation = Directory.GetCurrentDirectory();
                        // Only the extension of the original name is kept: for example, scan.pdf
                        // becomes pics\staff\ plus 15 random characters plus .pdf.
                        var filenameforsaving = "pics\\staff\\" + ZendeRixHelper.RandomString(15, false, true) + Path.GetExtension(openFileDialog.FileName);
                        File.Copy(openFileDialog.FileName, Path.Combine(_regpiclocation, filenameforsaving));

                        ImageLocation.Text = Path.Combine(_regpiclocation, filenameforsaving);

                        // This call is not awaited, so the try/catch covers only its synchronous
                        // start.
                        LanFileServer.PushFileAsync(ImageLocation.Text);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.ToString(), "Pics: Document Upload");
            }
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    // Creating a FocusNavigationDirection object and setting it to a
                    // local field that contains the direction selected.
                    FocusNavigationDirection focusDirection = FocusNavigationDirection.Next;

                    // MoveFocus takes a TraveralReqest as its argument.
                    TraversalRequest request = new TraversalRequest(focusDirection);

                    // Gets the element with keyboard focus.
                    UIElement elementWithFocus = Keyboard.FocusedElement as UIElement;

                    // Change keyboard focus.
                    if (elementWithFocus != null)
                    {
                        elementWithFocus.MoveFocus(request);
                    }

                    // Marking Enter as handled stops the control from also acting on the key.
                    e.Handled = true;
                }
                else
                {
                    // This compares the exact runtime type name, so a subclass of ComboBox does
                    // not match.
                    if (sender.GetType().ToString() == "System.Windows.Controls.ComboBox")
                    {
                        if (!(sender as ComboBox).IsDropDownOpen)
                        {
                            (sender as ComboBox).IsDropDownOpen = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "");
            }

        }
    }
}
