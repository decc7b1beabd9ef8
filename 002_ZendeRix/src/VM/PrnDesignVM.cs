using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM;

/// <summary>
/// The PRN (TSPL/ZPL) barcode label designer: edits the label template and label settings of the
/// general settings and tells the view to redraw its preview when any of them changes.
/// </summary>
public partial class PrnDesignVM : ObservableObject
{
    /// <summary>The general settings (label size, gaps, template ...) the preview is drawn from.</summary>
    public SettingsModel.MSet GeneralSettings => SettingsModel._PelbevanSet;

    private Action? _previewChanged;

    /// <summary>
    /// Raised when a label setting or the template changed, so the preview is redrawn. The VM
    /// listens to the shared settings only while someone listens to it.
    /// </summary>
    public event Action? PreviewChanged
    {
        add
        {
            if (_previewChanged == null) GeneralSettings.PropertyChanged += GeneralSettings_PropertyChanged;
            _previewChanged += value;
        }
        remove
        {
            _previewChanged -= value;
            if (_previewChanged == null) GeneralSettings.PropertyChanged -= GeneralSettings_PropertyChanged;
        }
    }

    /// <summary>The placeholders a template may use (for the editor's tooltip).</summary>
    public string PlaceholderHelp => PrnTemplateHelper.PlaceholderHelp;

    [JsonIgnore] public ICommand ResetTemplateBtn => new RelayCommand(_ => GeneralSettings.PrnTemplate = PrnTemplateHelper.DefaultPrnTemplate);
    [JsonIgnore] public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(GeneralSettings));

    private void GeneralSettings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var name = e.PropertyName ?? "";
        if (name.Length == 0 || name.StartsWith("Prn", StringComparison.Ordinal) || name.StartsWith("Bar", StringComparison.Ordinal))
            _previewChanged?.Invoke();
    }
}
