/*
 * Lets the user pick a spreadsheet or CSV file and shows its path in selectlocation. After the
 * dialog confirms a file, the code checks that it exists and then builds an OLE DB connection
 * string chosen by the file extension. The ACE provider is used for .xlsx and the Jet provider for
 * .xls and every other extension. Any exception, including a missing file, is shown in an error
 * box and leaves the path text unchanged.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelbeVan.cs;
using ZendeRix.Constants;
using Wpf.Ui.Controls;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;

namespace PelbeVan.Service
{
    public partial class ImportData : FluentWindow
    {
        public ImportData()
        {
            InitializeComponent();
        }

        private void imbortbtn_Click(object sender, RoutedEventArgs e)
        {
            loadimportlocation();
        }

        private void loadimportlocation()
        {
            try
            {
                OpenFileDialog fileDialog = new();
                fileDialog.Filter = "XML Files (*.xml; *.xls; *.xlsx; *.xlsm; *.xlsb; *.csv) |*.xml; *.xls; *.xlsx; *.xlsm; *.xlsb; *.csv";
                fileDialog.FilterIndex = 0;
                fileDialog.Multiselect = false;
                fileDialog.Title = "open text file-R13";
                fileDialog.InitialDirectory = "Desktop";
                // ShowDialog returns a nullable bool, so both a cancelled dialog and a null result
                // skip the whole block.
                if (fileDialog.ShowDialog() == true)
                {
                    string filelocation = fileDialog.FileName;
                    string? fileName = Path.GetFileNameWithoutExtension(fileDialog.FileName);
                    DataTable dt = new();
                    string ConStr = string.Empty;
                    FileInfo file = new(filelocation);
                    // The file can disappear between picking and this check. Throwing here sends
                    // the case to the shared error box below.
                    if (!file.Exists)
                    {
                        throw new Exception("Error, file doesn't exists!");
                    }
                    string Extension = file.Extension;
                    // The string switch is case-sensitive, so "Report.XLSX" does not match ".xlsx"
                    // and gets the Jet string from the default branch.
                    switch (Extension)
                    {
                        // In the OLE DB Excel properties, HDR=Yes treats the first row as column
                        // names, and IMEX=1 reads mixed-type columns as text.
                        case ".xls":
                            //Excel 97-03
                            ConStr = $"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={filelocation};Extended Properties='Excel 8.0;HDR=Yes;IMEX=1;'";
                            break;
                        case ".xlsx":
                            //Excel 07
                            ConStr = $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={filelocation};Extended Properties='Excel 12.0;HDR=Yes;IMEX=1;'";
                            break;
                        // The default branch covers .xml, .xlsm, .xlsb, .csv and any other
                        // extension, giving them the same Jet string as .xls.
                        default:
                            //Excel 97-03
                            ConStr = string.Concat(
                            [
                            "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=",
                            filelocation,
                            ";Extended Properties='Excel 8.0;HDR=Yes;IMEX=1;'"
                            ]);
                            break;
                    }
                    // This line is reached only when no exception was thrown, so the box shows
                    // just a path that existed at the time of the check.
                    selectlocation.Text = filelocation;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, with an empty caption and an OK button.
                MessageBox1.ShowMD(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error, false, "", "", "");
                return;
            }
        }

        private void selectloc_Click(object sender, RoutedEventArgs e)
        {

        }

        private void nxtbtn_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
