/*
 * Shows a DocumentViewMainModel as a print preview and lets the user print it and choose which
 * table headers appear. On load it fills the printer and paper-size lists and builds the first
 * document, adding header settings saved as JSON under settings/ and named by the document title.
 * Later changes go through Calldocument, which rebuilds a whole new FixedDocument through
 * PelbeVanHelper1.CreateNewDocumentPage. The save button writes the header list back to the file
 * that the next load reads.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Wpf.Ui.Controls;

namespace PelbeVan.Utilities
{
    public partial class vmPrintPreview : FluentWindow
    {
        public DocumentViewMainModel? ViewModel { get; set; }

        public vmPrintPreview(DocumentViewMainModel DocView)
        {
            InitializeComponent();
            ViewModel = new DocumentViewMainModel();
            // Binds to the object returned by DocView.ShallowCopy() rather than to DocView.
            ViewModel = DocView.ShallowCopy();
            DataContext = ViewModel;
        }

        /// <summary>
        /// Lists every installed printer name in cmbPrinters and selects the first entry.
        /// </summary>
        private void LoadPrinters()
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                cmbPrinters.Items.Add(printer);
            }
            cmbPrinters.SelectedIndex = 0;
        }
        private void CreateDocument()
        {
            if (ViewModel != null)
            {
                // The path is relative to the working directory; for example, a title of Sales
                // gives settings/Sales.json. Saved headers are appended after any already in
                // DocumentHeaderList. If the text fails IsValidJson, the empty collection is kept,
                // so no headers are added but the page is still built. Any exception while reading
                // or building is written to the console, and the viewer keeps its previous
                // document.
                string sourceFilePath = string.Concat("settings/", $"{ViewModel.DocumentView.Title}", ".json");
                if (File.Exists(string.Concat("settings/", $"{ViewModel.DocumentView.Title}", ".json")))
                {
                    try
                    {
                        string jsonData = File.ReadAllText(string.Concat("settings/", $"{ViewModel.DocumentView.Title}", ".json"));
                        ObservableCollection<DocumentHeaderSingle> headersDataSource = new ObservableCollection<DocumentHeaderSingle>();
                        if(ZendeRixHelper.IsValidJson(jsonData))
                        {                           
                            headersDataSource = JsonConvert.DeserializeObject<ObservableCollection<DocumentHeaderSingle>>(jsonData);                            
                        }
                        foreach (DocumentHeaderSingle headerdata in headersDataSource)
                        {
                            ViewModel.DocumentHeaderList.Add(headerdata);
                        }
                        FixedDocument fixedDocument = new FixedDocument();
                        cs.PelbeVanHelper1.CreateNewDocumentPage(ViewModel, fixedDocument);
                        documentViewer.Document = fixedDocument;
                        documentViewer.UpdateLayout();
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine($"Error loading the JSON file: {ex.Message}");
                    }
                }
                else
                {
                    // With no saved file, the document is built from the headers the view model
                    // already holds.
                    FixedDocument fixedDocument = new FixedDocument();                    
                    cs.PelbeVanHelper1.CreateNewDocumentPage(ViewModel, fixedDocument);
                    documentViewer.Document = fixedDocument;
                    documentViewer.UpdateLayout();
                }
            }
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                printDialog.PrintDocument(documentViewer.Document.DocumentPaginator, "Print Document");
            }
        }

        private void SaveToPDFButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.PrintDialog printDialog = new System.Windows.Controls.PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                printDialog.PrintDocument(documentViewer.Document.DocumentPaginator, "Print Document");
            }
        }

        private void ViewButton_Click(object sender, RoutedEventArgs e)
        {
            Calldocument();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadPrinters();
            CreateDocument();
            FindPaperSizes();
        }
        /// <summary>
        /// Builds a new FixedDocument from the view model's current state and replaces the viewer's
        /// document. It does not reread the settings file.
        /// </summary>
        private void Calldocument()
        {
            FixedDocument fixedDocument = new FixedDocument();
            cs.PelbeVanHelper1.CreateNewDocumentPage(ViewModel, fixedDocument);
            documentViewer.Document = fixedDocument;
            documentViewer.UpdateLayout();
        }
        private void HeaderCheckBox_Click(object sender, RoutedEventArgs e)
        {
            Calldocument();
        }

        /// <summary>
        /// Items are cleared first so that repeated calls add no duplicates. Each item shows
        /// PaperName and keeps the whole PelbeVanPaperSize in Tag for code that reads the
        /// selection.
        /// </summary>
        private void FindPaperSizes()
        {
            cmbPaperSizes.Items.Clear();
            List<PelbeVanPaperSize> pelbeVanPaperSize = ZendeRix.cs.PelbeVanHelper1.PaperSizes();
            foreach (PelbeVanPaperSize paperSize in pelbeVanPaperSize)
            {
                var item = new System.Windows.Controls.ComboBoxItem();
                item.Content = paperSize.PaperName;
                item.Tag = paperSize;
                cmbPaperSizes.Items.Add(item);
            }
           
        }

        private void btn_ResetTableHeader_Click(object sender, RoutedEventArgs e)
        {
            // All is used as a loop here: the lambda returns true for each element, so every
            // header is visited and marked selected, and the result is ignored.
            ViewModel.DocumentHeaderList.All(document =>
            {
                document.IsSelectHead = true;
                return true;
            });
            Calldocument();
        }

        private void cmbDesignFormat_DropDownClosed(object sender, EventArgs e)
        {
            Calldocument();
        }

        /// <summary>
        /// Rebuilds whenever the dropdown closes, even if the selection did not change.
        /// </summary>
        private void cmbPaperSizes_DropDownClosed(object sender, EventArgs e)
        {
            Calldocument();
        }


        /// <summary>
        /// Deletes any existing settings/&lt;Title&gt;.json, then writes the header list there with
        /// indentation, in the same ObservableCollection&lt;DocumentHeaderSingle&gt; shape that
        /// CreateDocument deserializes.
        /// </summary>
        private async void btn_SaveTableHeader_Click(object sender, RoutedEventArgs e)
        {
            string sourceFilePath = string.Concat("settings/", $"{ ViewModel.DocumentView.Title}", ".json");
            if (File.Exists(sourceFilePath))
            {
                File.Delete(sourceFilePath);
            }
            string jsondata = JsonConvert.SerializeObject(ViewModel.DocumentHeaderList, Newtonsoft.Json.Formatting.Indented);
            await PelbeVanHelper2.GetService().ToFileAsync(string.Concat("settings/", $"{ViewModel.DocumentView.Title}", ".json"), jsondata);

        }
    }
}
