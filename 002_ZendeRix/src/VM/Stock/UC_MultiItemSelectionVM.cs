using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// The choice between several search results for one code (the main item, its variants, units,
    /// batches, BOM ...). Each row has a serial number the user can type to pick it at once; Select
    /// takes the ticked rows (or the highlighted one), Cancel gives nothing. Result holds the pick
    /// after the view closes (CloseWindow is set by the view).
    /// </summary>
    public class UC_MultiItemSelectionVM : ObservableObject
    {
        /// <summary>One result row with its serial number.</summary>
        public class Row : ObservableObject
        {
            public int SrNo { get; init; }
            public ItemsSearchLibrary Item { get; init; }

            private bool _isChecked;
            public bool IsChecked { get => _isChecked; set => SetProperty(ref _isChecked, value); }

            public string Name => string.IsNullOrEmpty(Item?.SubName) ? Item?.Name ?? "" : Item.Name + " - " + Item.SubName;
            public string Barcode => Item?.Barcode ?? "";
            public double Stock => Item?.Stock ?? 0;
            public string Kind => Item == null ? "" : Item.isBOM ? "BOM" : Item.IsVariant ? "Variant" : Item.IsBatch ? "Batch"
                : Item.IsUOM ? "Unit" : Item.IsChild ? "Child" : Item.IsService ? "Service" : "Item";
        }

        public UC_MultiItemSelectionVM(IEnumerable<ItemsSearchLibrary> items)
        {
            int sr = 1;
            Rows = (items ?? Enumerable.Empty<ItemsSearchLibrary>()).Where(x => x != null).Select(x => new Row { SrNo = sr++, Item = x }).ToList();
            _filteredRows = Rows;
            SelectedRow = Rows.FirstOrDefault();
        }

        public List<Row> Rows { get; }

        private List<Row> _filteredRows;
        public List<Row> FilteredRows { get => _filteredRows; private set => SetProperty(ref _filteredRows, value); }

        private Row _selectedRow;
        public Row SelectedRow { get => _selectedRow; set => SetProperty(ref _selectedRow, value); }

        private string _searchText = "";
        /// <summary>Narrows the rows to those whose name, sub-name or barcode contains the text.</summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (!SetProperty(ref _searchText, value ?? "")) return;
                string t = _searchText.Trim();
                FilteredRows = t.Length == 0 ? Rows : Rows.Where(r => r.Name.Contains(t, StringComparison.OrdinalIgnoreCase)
                                                                   || r.Barcode.Contains(t, StringComparison.OrdinalIgnoreCase)).ToList();
                SelectedRow = FilteredRows.FirstOrDefault();
            }
        }

        /// <summary>The items picked; empty when cancelled.</summary>
        public List<ItemsSearchLibrary> Result { get; private set; } = new();

        public Action CloseWindow { get; set; }

        /// <summary>Picks the row with this serial number and closes; an unknown number does nothing.</summary>
        public void SelectItemByIndex(int srNo)
        {
            var row = Rows.FirstOrDefault(r => r.SrNo == srNo);
            if (row == null) return;
            Finish(new List<ItemsSearchLibrary> { row.Item });
        }

        /// <summary>The ticked rows, or the highlighted row when none is ticked.</summary>
        public ICommand SelectCommand => new RelayCommand(_ =>
        {
            var picked = Rows.Where(r => r.IsChecked).Select(r => r.Item).ToList();
            if (picked.Count == 0 && SelectedRow != null) picked.Add(SelectedRow.Item);
            if (picked.Count == 0) return;
            Finish(picked);
        });

        public ICommand CancelCommand => new RelayCommand(_ => Finish(new List<ItemsSearchLibrary>()));

        private void Finish(List<ItemsSearchLibrary> picked)
        {
            Result = picked;
            CloseWindow?.Invoke();
        }
    }
}
