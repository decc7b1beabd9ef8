/*
 * Saves the print design JSON held in PrintDesignModel._Rawjson to a file named by the user, then
 * reports the name, calls InvalidatePrintCache and closes the window.
 */
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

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
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // A name made only of spaces passes this check.
            if(!string.IsNullOrEmpty(txtFileName.Text))
            {
                // For example, typing invoice gives invoice.json, written under the print folder
                // of the current working directory.
                string fname = txtFileName.Text + ".json";
                await PelbeVanHelper2.GetService().ToFileAsync(Directory.GetCurrentDirectory() + @"\print\" + fname, PrintDesignModel._Rawjson);
                cs.MessageBox1.ShowS(fname);
                PelbeVanPrintHelper.InvalidatePrintCache();
                this.Close();
            }else
            {
                cs.MessageBox1.ShowI("Filename cannot be empty!");
            }
            
        }
    }
}
