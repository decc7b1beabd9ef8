using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using static ZendeRix.Models.BarcodeModel;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.More
{
    /// <summary>
    /// The barcode print page (More → Barcode print): search the item library, queue labels of the
    /// picked item (Qty copies; with a weight from the scale or typed in, a weighed label), and print
    /// the queue (BarcodeModel._barcodeList) on the barcode printer with the label template
    /// print/Barcode-&lt;Template&gt;.json, as the old barcode screen did.
    /// </summary>
    public partial class BarcodePrintVM : ObservableObject
    {
        /// <summary>The weight read from the scale or typed ("" = no weight).</summary>
        [ObservableProperty] public partial string WithWeight { get; set; } = "";
        /// <summary>True once the scale sent a weight (the weight box is then used).</summary>
        [ObservableProperty] public partial bool EnableWithWeight { get; set; }
        [ObservableProperty] public partial string SearchText { get; set; } = "";
        [ObservableProperty] public partial ItemsSearchLibrary SelectedItem { get; set; }
        [ObservableProperty] public partial int Qty { get; set; } = 1;
        [ObservableProperty] public partial string Template { get; set; } = "1";
        [ObservableProperty] public partial BarcodeSingle SelectedLabel { get; set; }

        public ObservableCollection<ItemsSearchLibrary> SearchResults { get; } = new();
        public ObservableCollection<BarcodeSingle> Labels => _barcodeList.Data;
        public int LabelCount => _barcodeList.Data.Count;

        public ICommand AddBtn => new RelayCommand(_ => AddSelected());
        public ICommand RemoveBtn => new RelayCommand(_ => RemoveLabel(SelectedLabel));
        public ICommand ClearBtn => new RelayCommand(_ => { _barcodeList.Data.Clear(); OnPropertyChanged(nameof(LabelCount)); });
        public ICommand PrintBtn => new RelayCommand(async _ => await PrintAsync());

        partial void OnSearchTextChanged(string value) => _ = Search(value);

        /// <summary>
        /// The first 50 library entries whose name or barcode holds the text. When no screen has
        /// loaded the items since login they are loaded first, as the purchase import does.
        /// </summary>
        public async Task Search(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length > 0 && (ItemsModel._itemList?.ItemList == null || !ItemsModel._itemList.ItemList.Any()))
                await PelbeVanItemHelper.LoadItems();
            SearchResults.Clear();
            if (text.Length == 0) return;
            var list = ItemsModel._itemList?.ItemSearchList;
            if (list == null) return;
            foreach (var x in list.Where(x => (x.Name ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(x.Barcode, text, StringComparison.OrdinalIgnoreCase)).Take(50))
                SearchResults.Add(x);
            if (SearchResults.Count == 1) SelectedItem = SearchResults[0];
        }

        /// <summary>Queues Qty labels of the picked item (weighed when a weight is given).</summary>
        public void AddSelected()
        {
            var item = SelectedItem;
            if (item == null) return;
            double weight = ZendeRixHelper.ToDouble(WithWeight);
            _barcodeList.AddBarcodeItem(new BarcodeSingle(), item, Math.Max(1, Qty), null, weight > 0 ? weight : 0);
            WithWeight = "";
            EnableWithWeight = false;
            OnPropertyChanged(nameof(LabelCount));
        }

        public void RemoveLabel(BarcodeSingle label)
        {
            if (label == null) return;
            _barcodeList.Data.Remove(label);
            OnPropertyChanged(nameof(LabelCount));
        }

        /// <summary>Prints each queued label Qty times; the queue is emptied once printed.</summary>
        public async Task PrintAsync()
        {
            if (_barcodeList.Data.Count == 0) return;
            try
            {
                var bl = new BarcodeList();
                foreach (var p in _barcodeList.Data)
                    for (int i = 1; i <= p.Qty; i++)
                        bl.Data.Add(p.ShallowCopy());
                var set = SettingsModel._PelbevanSet;
                if (set.PrnPrint)
                    PrintBulid2.GetService().PrnPrint(bl);
                else
                {
                    string json = File.ReadAllText("print/Barcode-" + Template + ".json");
                    if (set.PrintMethod == "document")
                        await PrintBulid2.GetService().PrintBarcodeDocAll(json, set.BarcodePrinter, ZendeRixHelper.ToDataTablex1(bl.Data));
                    else
                        await PrintBulid2.GetService().PrintBaracodeAll(json, set.BarcodePrinter, ZendeRixHelper.ToDataTablex1(bl.Data));
                }
                bl.Dispose();
                _barcodeList.Data.Clear();
                OnPropertyChanged(nameof(LabelCount));
            }
            catch (Exception e)
            {
                MessageBox2.GetService().ShowE(e.Message, "barcode");
            }
        }
    }
}
