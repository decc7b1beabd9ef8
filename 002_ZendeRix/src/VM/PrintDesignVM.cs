using System.IO;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PrintDesignModel;

namespace ZendeRix.VM;

/// <summary>A kind of component the designer can add (a text, a line, a table ...).</summary>
public sealed class DesignPreset
{
    public DesignPreset(string name, string datatype, int w, int h)
    {
        Name = name;
        DataType = datatype;
        Width = w;
        Height = h;
    }

    public string Name { get; }
    /// <summary>The PrintModel.datatype the new component gets.</summary>
    public string DataType { get; }
    public int Width { get; }
    public int Height { get; }

    public override string ToString() => Name;

    /// <summary>The components offered in the add lists.</summary>
    public static IReadOnlyList<DesignPreset> All { get; } = new List<DesignPreset>
    {
        new("Text", "text", 200, 24),
        new("Fixed text", "fixed", 200, 24),
        new("Custom text", "customtext", 200, 24),
        new("Line", "line", 300, 2),
        new("Rectangle", "rectangle", 200, 100),
        new("Image", "image", 120, 120),
        new("Table", "table", 500, 200),
        new("Barcode", "barcode", 220, 70),
        new("QR code", "qr", 120, 120),
        new("UPI QR code", "qrupi", 120, 120),
    };
}

/// <summary>A component as the design canvas shows it: the PrintModel it stands for.</summary>
public sealed class DesignCanvasItem
{
    public DesignCanvasItem(PrintModel model) => Model = model;
    public PrintModel Model { get; }
}

/// <summary>
/// The print template designer: the template being designed (the shared design surface
/// PrintDesignModel._PrintList), its PDF preview through <see cref="IPrintDesignView"/>, the
/// layer filter, the preview page and zoom, and adding, moving, duplicating and deleting
/// components.
/// </summary>
public partial class PrintDesignVM : ObservableObject
{
    private readonly IPrintDesignView _view;
    private int _previewVersion;

    public PrintDesignVM(IPrintDesignView view)
    {
        _view = view;
        AddPresetCommand = new RelayCommand<DesignPreset>(p => AddComponent(p, false), p => p != null);
        AddChildPresetCommand = new RelayCommand<DesignPreset>(p => AddComponent(p, true), p => p != null && PrintList.SelectedPrintModel != null);
        DeleteSelectedCommand = new RelayCommand(_ => DeleteSelected(), _ => PrintList.SelectedPrintModel != null);
        DuplicateSelectedCommand = new RelayCommand(_ => DuplicateSelected(), _ => PrintList.SelectedPrintModel != null);
        RefreshPreviewCommand = new RelayCommand(async _ => await RefreshPreviewAsync());
        SaveCommand = new RelayCommand(_ =>
        {
            // The save dialog writes _Rawjson: the design as it stands.
            PrintDesignModel._Rawjson = JsonConvert.SerializeObject(PrintList, Formatting.Indented);
            SaveDesignRequested?.Invoke(Path.GetFileNameWithoutExtension(TemplatePath));
        });
        OpenTemplateCommand = new RelayCommand(_ =>
        {
            string path = _view.GetLoadTemplatePath();
            if (!string.IsNullOrEmpty(path)) OnLoaded(path);
        });
    }

    /// <summary>The template being designed.</summary>
    public PrintModelList PrintList => PrintDesignModel._PrintList;

    public IReadOnlyList<DesignPreset> Presets => DesignPreset.All;

    /// <summary>Asks the view for the save dialog; the argument is the default name.</summary>
    [JsonIgnore] public Action<string>? SaveDesignRequested { get; set; }

    [ObservableProperty] public partial string TemplatePath { get; set; } = "";
    /// <summary>The component type the layer list shows ("all" or blank: every type).</summary>
    [ObservableProperty] public partial string LayerFilterType { get; set; } = "all";
    [ObservableProperty] public partial string LayerSearchText { get; set; } = "";
    /// <summary>The preview page shown on the design canvas (0 = first).</summary>
    [ObservableProperty] public partial int DesignPageIndex { get; set; }
    [ObservableProperty] public partial int PageCount { get; set; } = 1;
    [ObservableProperty] public partial double PreviewZoom { get; set; } = 1.0;

    public ICommand AddPresetCommand { get; }
    public ICommand AddChildPresetCommand { get; }
    public ICommand DeleteSelectedCommand { get; }
    public ICommand DuplicateSelectedCommand { get; }
    public ICommand RefreshPreviewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand OpenTemplateCommand { get; }

    partial void OnDesignPageIndexChanged(int value)
    {
        int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
        if (clamped != value) DesignPageIndex = clamped;
        else if (_view.PdfGetPageCount() > 0) _view.PdfGoToPage(value + 1);
    }

    /// <summary>Opens the template at <paramref name="path"/> (a file or a template name) and shows its preview.</summary>
    public async void OnLoaded(string path)
    {
        try
        {
            PrintList.IsDesigning = true;
            if (!string.IsNullOrWhiteSpace(path))
                await LoadTemplateAsync(path);
            await RefreshPreviewAsync();
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message, "PrintDesign.OnLoaded");
        }
    }

    private async Task LoadTemplateAsync(string path)
    {
        string json = File.Exists(path) ? await File.ReadAllTextAsync(path) : await PrintBulid.OpenTemplateJson(path);
        if (!ZendeRixHelper.IsValidJson(json)) return;
        TemplatePath = path;
        PrintDesignModel._Rawjson = json;
        PrintList.Data.Clear();
        JsonConvert.PopulateObject(json, PrintList, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        PrintList.SelectedPrintModel = null;
    }

    /// <summary>Builds the PDF of the template as it stands and hands it to the view.</summary>
    public async Task RefreshPreviewAsync()
    {
        int version = ++_previewVersion;
        string json = JsonConvert.SerializeObject(PrintList);
        var (pdf, _) = await PrintDocumentBuilder.CreatePdfDocument(json, PrintList);
        // A newer refresh started meanwhile: its PDF is the one to show.
        if (version != _previewVersion) return;
        if (pdf != null && pdf.Length > 0 && _view.IsLoaded)
            _view.ShowPdf(pdf);
    }

    /// <summary>The view loaded a PDF of <paramref name="pageCount"/> pages.</summary>
    public void NotifyPdfLoaded(int pageCount)
    {
        PageCount = Math.Max(1, pageCount);
        if (DesignPageIndex > PageCount - 1) DesignPageIndex = PageCount - 1;
    }

    /// <summary>One zoom step in (positive) or out (negative), between 25% and 400%.</summary>
    public void AdjustPreviewZoom(int steps)
    {
        if (steps == 0) return;
        PreviewZoom = Math.Round(Math.Clamp(PreviewZoom + 0.1 * Math.Sign(steps), 0.25, 4.0), 2);
    }

    /// <summary>A component was moved or resized on the canvas: the model takes the new bounds (rounded to whole pixels).</summary>
    public void ApplyCanvasBounds(DesignCanvasItem item, double oldX, double oldY, double oldW, double oldH, double x, double y, double w, double h)
    {
        if (item?.Model == null) return;
        var m = item.Model;
        int nx = (int)Math.Round(x), ny = (int)Math.Round(y), nw = Math.Max(1, (int)Math.Round(w)), nh = Math.Max(1, (int)Math.Round(h));
        if (m.x == nx && m.y == ny && m.w == nw && m.h == nh) return;
        m.x = nx;
        m.y = ny;
        m.w = nw;
        m.h = nh;
        PrintList.SelectedPrintModel = m;
        _ = RefreshPreviewAsync();
    }

    private void AddComponent(DesignPreset? preset, bool asChild)
    {
        if (preset == null) return;
        var parent = PrintList.SelectedPrintModel;
        if (asChild && parent == null) return;
        var model = new PrintModel
        {
            datatype = preset.DataType,
            label = preset.Name,
            x = Math.Max(0, PrintList.marginLeft),
            y = Math.Max(0, PrintList.marginTop),
            w = preset.Width,
            h = preset.Height,
        };
        // An image component shows the picture picked for it.
        if (preset.DataType == "image")
        {
            model.data = _view.GetImagePath();
            if (string.IsNullOrEmpty(model.data)) return;
        }
        if (asChild)
            parent!.ComponentList.Data.Add(model);
        else
            PrintList.Data.Add(model);
        PrintList.SelectedPrintModel = model;
        _ = RefreshPreviewAsync();
    }

    private bool Remove(PrintModel model)
    {
        if (PrintList.Data.Remove(model)) return true;
        foreach (var p in PrintList.Data)
            if (p.ComponentList?.Data?.Remove(model) == true) return true;
        return false;
    }

    private void DeleteSelected()
    {
        var m = PrintList.SelectedPrintModel;
        if (m == null) return;
        if (Remove(m))
        {
            PrintList.SelectedPrintModel = null;
            _ = RefreshPreviewAsync();
        }
    }

    private void DuplicateSelected()
    {
        var m = PrintList.SelectedPrintModel;
        if (m == null) return;
        // Through JSON, so the copy owns its own child components and columns.
        var copy = JsonConvert.DeserializeObject<PrintModel>(JsonConvert.SerializeObject(m));
        if (copy == null) return;
        copy.uniqueId = Guid.NewGuid().ToString("N");
        copy.x = m.x + 10;
        copy.y = m.y + 10;
        var owner = PrintList.Data.Contains(m) ? PrintList.Data : PrintList.Data.FirstOrDefault(p => p.ComponentList?.Data?.Contains(m) == true)?.ComponentList.Data;
        (owner ?? PrintList.Data).Add(copy);
        PrintList.SelectedPrintModel = copy;
        _ = RefreshPreviewAsync();
    }

    /// <summary>The window closed: the shared surface leaves design mode.</summary>
    public void Cleanup()
    {
        _previewVersion++;
        PrintList.IsDesigning = false;
        PrintList.SelectedPrintModel = null;
    }
}
