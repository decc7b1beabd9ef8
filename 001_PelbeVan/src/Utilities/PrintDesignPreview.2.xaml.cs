/*
 * Previews a print design in a window. A converter turns a zoom value into a render scale. The
 * window loads a template's JSON by name, deserializes it into the shared static print list and
 * binds the window to that list. When the print method setting is "document", it also builds a
 * fixed document for the viewer. LoadPrintValue fills the template picker, then loads and renders
 * one template, and closing the picker repeats that load and render with the stored printer name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Newtonsoft.Json;
using PelbeVan.cs;
using PelbeVan.Manager;
using static ZendeRix.Models.PrintDesignModel;
using ZendeRix.Models;
using System.Windows.Data;
using System.Windows.Markup;
using ZendeRix.cs;
using System.Printing;

namespace PelbeVan.Utilities;

public sealed class PrintPreviewZoomToScaleConverter : IValueConverter
{
    /// <summary>
    /// Accepts a double, float or int and treats any other value as 10, then divides by 10 and
    /// clamps the result to 0.1–5.0: 25 gives 2.5, 80 gives 5.0 and 0 gives 0.1.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        Math.Clamp((value switch { double d => d, float f => f, int i => i, _ => 10d }) / 10d, 0.1, 5.0);

    /// <summary>
    /// One-way only: returning Binding.DoNothing leaves the bound source unchanged.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}

public partial class PrintDesignPreview : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Set by LoadPrintValue so later template switches reuse the same printer.
    /// </summary>
    string _printerName = "";
    public PrintDesignPreview()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        DataContext = PrintDesignModel._PrintList;
    }

    public async Task LoadPrintValue(string JName, string printerName, List<string>? Templates = null)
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
            // Prefers the entry equal to JName and falls back to the first template.
            cmb_Templates.SelectedItem = Templates.FirstOrDefault(x => x == JName) ?? Templates[0];
            if (cmb_Templates.SelectedItem is string sel) JName = sel;
        }
        await LoadSinglePrintValue(JName, _printerName);
        await ReloadView(docViewer);
    }

    public async Task LoadSinglePrintValue(string JName, string printerName)
    {
        var rarJson = await ZendeRix.cs.PrintBulid.OpenTemplateJson(JName);
        if (SettingsModel._PelbevanSet.PrintMethod == "document")
        {
            await ZendeRix.cs.PrintBulid.PrintDocAllAsync(rarJson, printerName);
        }
        var jsonenc = await ZendeRixHelper.FromFileAsync(rarJson);
        designName.Text = Path.GetFileNameWithoutExtension(jsonenc);
        // Replaces the shared static list, so DataContext is reassigned to point bindings at the
        // new object.
        PrintDesignModel._PrintList = JsonConvert.DeserializeObject<PrintModelList>(rarJson);
        DataContext = PrintDesignModel._PrintList;
    }

    public async Task ReloadView(DocumentViewer _printModel)
    {
        // Re-serializes the current list so the raw JSON text shows its present state.
        PrintDesignModel._Rawjson = JsonConvert.SerializeObject(PrintDesignModel._PrintList, Formatting.Indented);
        RawjsonTxt.Text = PrintDesignModel._Rawjson;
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
        if (cmb_Templates.SelectedItem != null)
        {
            // Passes the combo's Text, not SelectedItem, as the template name.
            await LoadSinglePrintValue(cmb_Templates.Text, _printerName);
            await ReloadView(docViewer);
        }
    }
}
