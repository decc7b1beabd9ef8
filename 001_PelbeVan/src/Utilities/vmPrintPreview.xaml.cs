/*
 * Print preview window that renders a document view model into a FixedDocument shown in the
 * document viewer. On load it fills the printer and paper-size lists and builds the first preview,
 * adding any header layout saved under settings/<title>.json to the header list. Header check
 * boxes, the reset and view buttons and closing either drop-down rebuild the preview from current
 * state; the save button writes the header list back to that file.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for vmPrintPreview.xaml
    /// </summary>
    public partial class vmPrintPreview : Wpf.Ui.Controls.FluentWindow
    {
        public DocumentViewMainModel ViewModel { get; set; }
        /// <summary>
        /// Works on the copy returned by DocView.ShallowCopy(), not on DocView itself.
        /// </summary>
        public vmPrintPreview(DocumentViewMainModel DocView)
        {

            InitializeComponent();
            ViewModel = new();
            ViewModel = DocView.ShallowCopy();
            DataContext = ViewModel;
        }

        private void LoadPrinters()
        {
            foreach (var printer in PelbeVan.cs.PelbeVanHelper1.InstalledPrinterNames())
            {
                cmbPrinters.Items.Add(printer);
            }
            cmbPrinters.SelectedIndex = 0;
        }
        /// <summary>
        /// Builds the first preview; unlike Calldocument, it first appends the headers saved for
        /// this document's title to DocumentHeaderList, after any headers already there.
        /// </summary>
        void CreateDocument()
        {
            if (ViewModel != null)
            {
                if (File.Exists("settings/" + ViewModel.DocumentView.Title + ".json"))
                {
                    try
                    {
                        string jsonContent = File.ReadAllText("settings/" + ViewModel.DocumentView.Title + ".json");
                        var hh = new ObservableCollection<DocumentHeaderSingle>();
                        // Text that fails the JSON check leaves hh empty, so no headers are added
                        // and the page is still built from the existing list.
                        if (ZendeRixHelper.IsValidJson(jsonContent))
                        {
                            hh = JsonConvert.DeserializeObject<ObservableCollection<DocumentHeaderSingle>>(jsonContent);
                        }
                        foreach (var r in hh)
                        {
                            ViewModel.DocumentHeaderList.Add(r);
                        }
                        FixedDocument document = new FixedDocument();
                        PelbeVan.cs.PelbeVanHelper1.CreateNewDocumentPage(ViewModel, document);

                        documentViewer.Document = document;
                        documentViewer.UpdateLayout();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error loading the JSON file: " + ex.Message);
                    }
                }
                else
                {
                    FixedDocument document = new FixedDocument();
                    PelbeVan.cs.PelbeVanHelper1.CreateNewDocumentPage(ViewModel, document);
                    documentViewer.Document = document;
                    documentViewer.UpdateLayout();
                }
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Prints the document currently in the viewer, so a preview must already have been built;
        /// cancelling the dialog prints nothing.
        /// </summary>
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {

                printDialog.PrintDocument(documentViewer.Document.DocumentPaginator, "Print Document");
            }
        }
        /// <summary>
        /// Follows the same steps as printing; the output goes to whatever target is picked in the
        /// dialog.
        /// </summary>
        private void SaveToPDFButton_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
            {

                printDialog.PrintDocument(documentViewer.Document.DocumentPaginator, "Print Document");
            }
        }

        private void ViewButton_Click(object sender, RoutedEventArgs e)
        {
            Calldocument();
        }

        /// <summary>
        /// The printers load first, then the preview with its saved headers, then the paper-size
        /// list.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadPrinters();
            CreateDocument();
            FindPaperSizes();
        }
        /// <summary>
        /// Rebuilds a fresh FixedDocument from the view model's current state without rereading the
        /// settings file; every later refresh goes through here.
        /// </summary>
        void Calldocument()
        {
            FixedDocument document = new FixedDocument();
            PelbeVan.cs.PelbeVanHelper1.CreateNewDocumentPage(ViewModel, document);
            documentViewer.Document = document;
            documentViewer.UpdateLayout();
        }

        private void HeaderCheckBox_Click(object sender, RoutedEventArgs e)
        {
            Calldocument();
        }

        private void FindPaperSizes()
        {
            // Cleared first so a repeat call does not duplicate entries; each item shows the paper
            // name and keeps the paper object in Tag.
            cmbPaperSizes.Items.Clear();
            foreach (var paper in ZendeRix.cs.PelbeVanHelper1.PaperSizes())
            {
                var listitem = new ComboBoxItem();
                listitem.Content = paper.PaperName;
                listitem.Tag = paper;
                cmbPaperSizes.Items.Add(listitem);
            }
        }

        private void btn_ResetTableHeader_Click(object sender, RoutedEventArgs e)
        {
            // All is used only to visit every header: the lambda returns true, so none is skipped,
            // and each header is marked selected before the redraw.
            ViewModel.DocumentHeaderList.All((document) => { document.IsSelectHead = true; return true; });
            Calldocument();
        }

        private void cmbDesignFormat_DropDownClosed(object sender, EventArgs e)
        {
            Calldocument();
        }

        private void cmbPaperSizes_DropDownClosed(object sender, EventArgs e)
        {
            Calldocument();
        }

        private async void btn_SaveTableHeader_Click(object sender, RoutedEventArgs e)
        {
            // This is the same relative path that CreateDocument reads. Any old file is deleted,
            // then the whole header list is written as indented JSON.
            string path = "settings/" + ViewModel.DocumentView.Title + ".json";
            if (File.Exists(path))
                File.Delete(path);
            var jlist = Newtonsoft.Json.JsonConvert.SerializeObject(ViewModel.DocumentHeaderList, Newtonsoft.Json.Formatting.Indented);
            await PelbeVanHelper2.GetService().ToFileAsync("settings/" + ViewModel.DocumentView.Title + ".json", jlist);

        }

    }
}
