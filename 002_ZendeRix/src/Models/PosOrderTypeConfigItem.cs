using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.VM.More;

namespace ZendeRix.Models
{
    /// <summary>
    /// An order type the business adds besides the four built-in ones (PosOrderTypes.CustomOrderTypes):
    /// its key and name, the icon symbol, whether it is offered, its tax, the bill and KOT printers
    /// (local name or print-server id), the KOT copies and the tables it may use.
    /// </summary>
    public partial class PosOrderTypeConfigItem : ObservableObject
    {
        [ObservableProperty] public partial string Key { get; set; } = "";
        [ObservableProperty] public partial string DisplayName { get; set; } = "";
        [ObservableProperty] public partial string Symbol { get; set; } = "";
        [ObservableProperty] public partial bool IsEnabled { get; set; }
        [ObservableProperty] public partial double Tax { get; set; }
        [ObservableProperty] public partial string PrinterName { get; set; } = "";
        [ObservableProperty] public partial string KotPrinterName { get; set; } = "";
        [ObservableProperty] public partial int PrinterRemoteId { get; set; }
        [ObservableProperty] public partial int KotPrinterRemoteId { get; set; }
        [ObservableProperty] public partial int KotPrintCount { get; set; } = 1;
        /// <summary>The tables ("floor:table") the type may use; none = every table.</summary>
        public List<string> AllowedTables { get; set; } = new();

        /// <summary>The pickers of the settings card (bill/KOT × local printer/print server).</summary>
        [JsonIgnore] public PrinterPicker? BillPrinter { get; private set; }
        [JsonIgnore] public PrinterPicker? KotPrinter { get; private set; }
        [JsonIgnore] public PrinterPicker? BillServer { get; private set; }
        [JsonIgnore] public PrinterPicker? KotServer { get; private set; }
        [JsonIgnore] public ObservableCollection<TableScopeOption> TableScope { get; } = new();

        public void BuildPickers(IEnumerable<string> printers, IEnumerable<PrinterConfigurationModel> configs)
        {
            var names = PrinterPickerSet.ForNames(printers, (() => PrinterName, v => PrinterName = v), (() => KotPrinterName, v => KotPrinterName = v));
            var servers = PrinterPickerSet.ForConfigs(configs, (() => PrinterRemoteId, v => PrinterRemoteId = v), (() => KotPrinterRemoteId, v => KotPrinterRemoteId = v));
            BillPrinter = names.Pickers.ElementAtOrDefault(0);
            KotPrinter = names.Pickers.ElementAtOrDefault(1);
            BillServer = servers.Pickers.ElementAtOrDefault(0);
            KotServer = servers.Pickers.ElementAtOrDefault(1);
            OnPropertyChanged(nameof(BillPrinter));
            OnPropertyChanged(nameof(KotPrinter));
            OnPropertyChanged(nameof(BillServer));
            OnPropertyChanged(nameof(KotServer));
        }

        public void BuildTableScopePicker(IEnumerable<SingleFloor> floors)
        {
            TableScope.Clear();
            foreach (var o in TableScopeOption.For(floors, AllowedTables)) TableScope.Add(o);
        }

        public PosOrderTypeConfigItem ShallowCopy()
        {
            return new PosOrderTypeConfigItem
            {
                Key = Key, DisplayName = DisplayName, Symbol = Symbol, IsEnabled = IsEnabled, Tax = Tax,
                PrinterName = PrinterName, KotPrinterName = KotPrinterName, PrinterRemoteId = PrinterRemoteId,
                KotPrinterRemoteId = KotPrinterRemoteId, KotPrintCount = KotPrintCount, AllowedTables = AllowedTables.ToList(),
            };
        }
    }
}
