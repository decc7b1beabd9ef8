using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM
{
    /// <summary>
    /// The print-server printers (`printer_configuration`: a name, the PC that prints and the
    /// printer's name on it) and which of them the four bill printers and the estimate printer
    /// send to. The choices are made on a copy of the settings; Save puts them in the settings
    /// and writes the settings file, Cancel drops them.
    /// </summary>
    public partial class PrinterConfigVM : ObservableObject
    {
        public PrinterConfigVM()
        {
            GeneralSettings = SettingsModel._PelbevanSet.ShallowCopy();
            _ = LoadPrintersAsync();
        }

        /// <summary>The settings being edited (a copy of this PC's settings).</summary>
        public SettingsModel.MSet GeneralSettings { get; }

        /// <summary>Closes the window (set by the window).</summary>
        public Action? CloseAction { get; set; }

        /// <summary>The active print-server printers.</summary>
        public ObservableCollection<PrinterConfigurationModel> Printers { get; } = new();

        /// <summary>The printer being added.</summary>
        [ObservableProperty] public partial PrinterConfigurationModel NewPrinter { get; set; } = new() { Active = true };

        /// <summary>The printer chosen in the list (for removing).</summary>
        [ObservableProperty] public partial PrinterConfigurationModel? SelectedPrinter { get; set; }

        /// <summary>Reads the active print-server printers.</summary>
        public async Task LoadPrintersAsync()
        {
            var list = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`,`Name`,`ServerHost`,`LocalPrinterName`,`Active` FROM `printer_configuration` WHERE `Active`=1 ORDER BY `Name`;",
                r => new PrinterConfigurationModel
                {
                    Id = r.GetInt32("id"),
                    Name = r.GetString("Name"),
                    ServerHost = r.GetString("ServerHost"),
                    LocalPrinterName = r.GetString("LocalPrinterName"),
                    Active = r.GetBoolean("Active"),
                });
            Printers.Clear();
            foreach (var p in list) Printers.Add(p);
        }

        /// <summary>Adds NewPrinter (name, print-server PC and its printer's name are needed).</summary>
        [RelayCommand]
        async Task AddPrinter()
        {
            var p = NewPrinter;
            if (string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrWhiteSpace(p.ServerHost) || string.IsNullOrWhiteSpace(p.LocalPrinterName))
            {
                MessageBox2.GetService().ShowE("Enter the name, the print-server PC and its printer", "Printer");
                return;
            }
            bool ok = await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `printer_configuration` (`Name`,`ServerHost`,`LocalPrinterName`,`Active`,`moredetails`) VALUES (@name,@host,@printer,1,'{}');",
                new Dictionary<string, object?>
                {
                    ["@name"] = p.Name.Trim(),
                    ["@host"] = p.ServerHost.Trim(),
                    ["@printer"] = p.LocalPrinterName.Trim(),
                });
            if (!ok) return;
            NewPrinter = new PrinterConfigurationModel { Active = true };
            await LoadPrintersAsync();
        }

        /// <summary>Takes SelectedPrinter out of use (Active = 0; print jobs already queued for it keep their printer).</summary>
        [RelayCommand]
        async Task RemovePrinter()
        {
            var p = SelectedPrinter;
            if (p == null) return;
            bool ok = await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `printer_configuration` SET `Active`=0 WHERE `id`=@id;",
                new Dictionary<string, object?> { ["@id"] = p.Id });
            if (!ok) return;
            // A bill or estimate printer that sent to it goes back to printing here.
            var s = GeneralSettings;
            if (s.BillPrinterRemoteId1 == p.Id) { s.BillPrinterRemoteId1 = 0; s.BillPrinterIsRemote1 = false; }
            if (s.BillPrinterRemoteId2 == p.Id) { s.BillPrinterRemoteId2 = 0; s.BillPrinterIsRemote2 = false; }
            if (s.BillPrinterRemoteId3 == p.Id) { s.BillPrinterRemoteId3 = 0; s.BillPrinterIsRemote3 = false; }
            if (s.BillPrinterRemoteId4 == p.Id) { s.BillPrinterRemoteId4 = 0; s.BillPrinterIsRemote4 = false; }
            if (s.EstimatePrinterRemoteId == p.Id) { s.EstimatePrinterRemoteId = 0; s.EstimatePrinterIsRemote = false; }
            await LoadPrintersAsync();
        }

        /// <summary>Puts the printer choices in this PC's settings, saves them and closes.</summary>
        [RelayCommand]
        async Task Save()
        {
            var s = GeneralSettings;
            var live = SettingsModel._PelbevanSet;
            live.BillPrinterIsRemote1 = s.BillPrinterIsRemote1 && s.BillPrinterRemoteId1 > 0;
            live.BillPrinterIsRemote2 = s.BillPrinterIsRemote2 && s.BillPrinterRemoteId2 > 0;
            live.BillPrinterIsRemote3 = s.BillPrinterIsRemote3 && s.BillPrinterRemoteId3 > 0;
            live.BillPrinterIsRemote4 = s.BillPrinterIsRemote4 && s.BillPrinterRemoteId4 > 0;
            live.EstimatePrinterIsRemote = s.EstimatePrinterIsRemote && s.EstimatePrinterRemoteId > 0;
            live.BillPrinterRemoteId1 = s.BillPrinterRemoteId1;
            live.BillPrinterRemoteId2 = s.BillPrinterRemoteId2;
            live.BillPrinterRemoteId3 = s.BillPrinterRemoteId3;
            live.BillPrinterRemoteId4 = s.BillPrinterRemoteId4;
            live.EstimatePrinterRemoteId = s.EstimatePrinterRemoteId;
            await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(live);
            CloseAction?.Invoke();
        }

        /// <summary>Closes without keeping the choices.</summary>
        [RelayCommand]
        void Cancel() => CloseAction?.Invoke();
    }
}
