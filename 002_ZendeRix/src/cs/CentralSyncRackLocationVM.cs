/*
 * Backs a dialog where the user sets a rack location for each received item. All rows share one
 * suggestion list. ApplyAll copies ApplyAllRack into every row. Save or Skip records the choice in
 * Saved before calling CloseDialog, so the caller should read Saved only once the dialog has
 * closed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs;

public partial class CentralSyncRackRow : ObservableObject {
  public CentralSyncRackRow(ItemsMain item, string currentRack, double qty) {
    Item = item;
    CurrentRack = currentRack;
    Qty = qty;
    // NewRack starts equal to the current rack, so a row the user leaves alone compares equal on
    // save and is not written.
    _newRack = currentRack;
  }
  public ItemsMain Item { get; }
  public string ItemName => Item.Name;
  public string CurrentRack { get; }
  public bool HasCurrentRack => !string.IsNullOrWhiteSpace(CurrentRack);
  public double Qty { get; }
  [ObservableProperty] private string _newRack;
  /// <summary>Suggested rack values - free text still allowed.</summary>
  public List<string> Suggestions { get; set; } = [];
}

public partial class CentralSyncRackLocationVM : ObservableObject {
  public ObservableCollection<CentralSyncRackRow> Rows { get; }
  public List<string> Suggestions { get; }
  /// <summary>True once the user pressed Save; the rows carrying a rack need writing.</summary>
  public bool Saved { get; private set; }
  public Action? CloseDialog { get; set; }

  public CentralSyncRackLocationVM(List<CentralSyncRackRow> rows, List<string> suggestions) {
    foreach (var r in rows) r.Suggestions = suggestions;
    Rows = new ObservableCollection<CentralSyncRackRow>(rows);
    Suggestions = suggestions;
  }

  [ObservableProperty] private string _applyAllRack = "";

  [RelayCommand] void ApplyAll() {
    foreach (var r in Rows) r.NewRack = ApplyAllRack;
  }

  [RelayCommand] void Save() { Saved = true; CloseDialog?.Invoke(); }
  [RelayCommand] void Skip() { Saved = false; CloseDialog?.Invoke(); }
}
