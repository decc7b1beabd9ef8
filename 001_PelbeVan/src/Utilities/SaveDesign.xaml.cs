/*
 * Asks for a file name and writes the current print design JSON into the print folder under the
 * working directory. On load the name box is focused and its text selected, so typing replaces it.
 * A successful write shows a confirmation, calls the print cache invalidation and closes the
 * window; a failed write or an empty name leaves it open.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for SaveDesign.xaml
    /// </summary>
    public partial class SaveDesign : Wpf.Ui.Controls.FluentWindow
    {
        public SaveDesign()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                txtFileName.Focus();
                txtFileName.SelectAll();
            };
        }
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtFileName.Text))
            {
                // For example, "invoice" becomes "invoice.json"; a name made only of spaces passes
                // the empty check.
                string fileName = (txtFileName.Text + ".json");
                // No file written: say so and keep the window open for another name.
                if (!await PelbeVanHelper2.GetService().ToFileAsync(Directory.GetCurrentDirectory() + "\\print\\" + fileName, PrintDesignModel._Rawjson))
                {
                    MessageBox1.ShowE("Could not save " + fileName);
                    return;
                }
                MessageBox1.ShowS(fileName);
                PelbeVanPrintHelper.InvalidatePrintCache();
                Close();
            }
            else
            {
                MessageBox1.ShowI("Filename cannot be empty!");
            }
        }
    }
}
