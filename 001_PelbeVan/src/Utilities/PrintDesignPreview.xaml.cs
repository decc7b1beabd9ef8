/*
 * Loads a named print template as JSON, turns it into the shared static
 * PrintDesignModel._PrintList and binds this window to it. It then serializes the list back to
 * JSON for the raw-text view and, when the print method is "document", builds a fixed document for
 * the viewer. LoadPrintValue picks the template and runs LoadSinglePrintValue and then ReloadView.
 * Closing the template dropdown repeats those two calls. ReloadView reads the static list that the
 * load step has just replaced, so the two must run in that order.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PrintDesignModel;
using PelbeVan.cs;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Utilities;

public partial class PrintDesignPreview : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Stored by LoadPrintValue so that a later dropdown reload passes the same printer name.
    /// </summary>
    private string _printerName = "";


    public PrintDesignPreview()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Binds to whatever the static list holds at load time; LoadSinglePrintValue rebinds after
        // it replaces the list.
        this.DataContext = PrintDesignModel._PrintList;

    }

    public async Task LoadPrintValue( string JName, string printerName, List<string>? Templates = null)
    {
        _printerName = printerName;
        if (Templates == null || Templates.Count == 0)
        {
            cmb_Templates.Visibility = Visibility.Collapsed;
            
        }
        else
        {
            cmb_Templates.Visibility = Visibility.Visible;
            cmb_Templates.ItemsSource = Templates;
            // Prefers the template matching JName, otherwise the first one: with Templates
            // ["A","B"] and JName "C", "A" is selected and loaded.
            cmb_Templates.SelectedItem = Templates.FirstOrDefault(x => x == JName) ?? Templates[0];
            if (cmb_Templates.SelectedItem is string selectedTemplate)
            {
                JName = selectedTemplate;
            }
        }

        await LoadSinglePrintValue(JName, _printerName);
        await ReloadView(docViewer);

    }
    public async Task LoadSinglePrintValue(string JName, string printerName)
    {
        // Resets shared static counters before a new template is built.
        PrintDataModel.cx = 0;
        PrintDesignModel.LastY1 = 0;

        string rawJson = await ZendeRix.cs.PrintBulid.OpenTemplateJson(JName);
        designName.Text = JName ?? "";

        PrintDesignModel.PrintModelList? loadedModel = null;
        if (ZendeRixHelper.IsValidJson(rawJson))
        {
            // Sync is off only while deserializing; finally restores the earlier value even if
            // parsing throws.
            bool prevSuppress = PrintDesignModel.PrintModel.SuppressDesignUiSync;
            PrintDesignModel.PrintModel.SuppressDesignUiSync = true;
            try
            {
                loadedModel = Newtonsoft.Json.JsonConvert.DeserializeObject<PrintDesignModel.PrintModelList>(rawJson);
            }
            catch (Exception)
            {
                loadedModel = null;
            }
            finally
            {
                PrintDesignModel.PrintModel.SuppressDesignUiSync = prevSuppress;
            }
        }

        // Invalid or unparseable JSON falls back to an empty model named after the template, so
        // later steps never see null.
        if (loadedModel == null)
        {
            loadedModel = new PrintDesignModel.PrintModelList { Template = JName ?? "" };
        }

        PrintDesignModel._PrintList = loadedModel;
        this.DataContext = PrintDesignModel._PrintList;
    }


    public async Task ReloadView(DocumentViewer _printModel)
    {
        if (PrintDesignModel._PrintList == null)
        {
            PrintDesignModel._PrintList = new PrintDesignModel.PrintModelList();
        }

        // Re-serializing the shared list keeps the raw text and the document source identical.
        PrintDesignModel._Rawjson = Newtonsoft.Json.JsonConvert.SerializeObject(PrintDesignModel._PrintList, Newtonsoft.Json.Formatting.Indented);
        RawjsonTxt.Text = PrintDesignModel._Rawjson;

        // Any other print method leaves the viewer and image panel visibility untouched.
        if (SettingsModel._PelbevanSet.PrintMethod == "document")
        {
            docViewer.Visibility = Visibility.Visible;
            ImageDock.Visibility = Visibility.Collapsed;
            _printModel.Document = await PelbeVan.cs.PrintBulid.CreateFixedDocument(PrintDesignModel._Rawjson, PrintDesignModel._PrintList);
        }
    }



    private void reload_btn_Click(object sender, RoutedEventArgs e)
    {
       
    }

    private async void cmb_Templates_DropDownClosed(object sender, EventArgs e)
    {
        if (cmb_Templates.SelectedItem is not null)
        {
            await LoadSinglePrintValue(cmb_Templates.Text, _printerName);
            await ReloadView(docViewer);
        }
    }
}
