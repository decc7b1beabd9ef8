/*
 * Two observable form models: a document draft that gathers details and a deduplicated file list
 * through commands, and a density row that derives a per-brass figure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>Draft for recording a document; the same file is never picked twice.</summary>
public partial class DocDraft : ObservableObject
{
    private const string FileFilter =
        "Scans, photos and PDFs|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.gif|All files|*.*";

    [ObservableProperty] private TransportDocTypeDef? _docType;
    [ObservableProperty] private string _docNo = "";
    [ObservableProperty] private DateTime? _docIssue = DateTime.Today;
    /// <summary>
    /// The default expiry is one day short of a year from today, so it ends the day before the
    /// issue date's anniversary.
    /// </summary>
    [ObservableProperty] private DateTime _docExpiry = DateTime.Today.AddYears(1).AddDays(-1);
    [ObservableProperty] private double _docCost;
    [ObservableProperty] private TransportPick? _docPaidFrom;
    /// <summary>
    /// Changing Error also raises HasError, which is true for any non-empty message.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string _error = "";
    public bool HasError => Error.Length > 0;

    /// <summary>Picked files.</summary>
    public ObservableCollection<string> Files { get; } = new();

    [RelayCommand]
    private async Task PickFilesAsync()
    {
        // Paths already listed are skipped regardless of case, so picking the same file again adds
        // nothing.
        foreach (var f in await PelbeVanHelper2.GetService().OpenFilesDialog(FileFilter))
            if (!Files.Contains(f, StringComparer.OrdinalIgnoreCase)) Files.Add(f);
    }

    [RelayCommand]
    private void RemoveFile(string? path) { if (path != null) Files.Remove(path); }
}

/// <summary>Bulk density of a material, also shown per brass.</summary>
public partial class DensityRow : ObservableObject
{
    [ObservableProperty] private string _material = "";
    [ObservableProperty] private double _tonnesPerM3;
    /// <summary>
    /// For example, 1.6 t/m³ gives 4.5307 and shows "4.53 t / brass"; zero or negative density
    /// shows nothing.
    /// </summary>
    public string PerBrass => TonnesPerM3 > 0 ? $"{TonnesPerM3 * 2.83168466:0.##} t / brass" : "";
    partial void OnTonnesPerM3Changed(double value) => OnPropertyChanged(nameof(PerBrass));
}
