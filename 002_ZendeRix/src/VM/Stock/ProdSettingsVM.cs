/*
 * View model for editing production settings. LoadPrintTemplates fills PrintTemp from the barcode
 * template files and, when no barcode template is stored yet, picks one. The save command writes
 * ProdSettings as indented JSON to settings/ProductionSettings.json and then cancels
 * cancellationTokenSource.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Constants;
using static ZendeRix.Models.PProduction;
using static ZendeRix.Models.SettingsModel;

using Newtonsoft.Json;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Threading;

namespace ZendeRix.VM.Stock
{
    public class ProdSettingsVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private productionSettings? _prodSettings;
        public CancellationTokenSource? cancellationTokenSource { get; set; }
        public productionSettings ProdSettings
        {
            // Created on first read, so the getter never returns null.
            get => _prodSettings ?? (_prodSettings = new productionSettings());
            set
            {
                // Reference comparison: assigning the same instance raises no change notification.
                if (_prodSettings == value) return;
                _prodSettings = value;
                OnPropertyChanged("ProdSettings");
            }
        }
        private ObservableCollection<PrintTemplate> _printTemp = new ObservableCollection<PrintTemplate>();
        public ObservableCollection<PrintTemplate> PrintTemp => _printTemp;
        public void LoadPrintTemplates()
        {
            // Cleared first so repeated calls do not duplicate entries.
            _printTemp.Clear();
            var printTemplateList = new ZendeRix.Models.SettingsModel.PrintBarcodeList();
            printTemplateList.LoadBarcodeFiles();
            foreach (var template in printTemplateList.Barcode)
            {
                _printTemp.Add(template);
            }
            OnPropertyChanged("PrintTemp");

            // A barcode template is chosen only if templates were loaded and none is stored yet.
            if (_printTemp.Any() && string.IsNullOrEmpty(ProdSettings.BarcodeJson))
            {
                // The candidate is the list entry flagged IsDefault, or else _PelbevanSet.barcode.
                var defaultName = _PelbevanSet.BarcodeList?.FirstOrDefault(x => x.IsDefault)?.Name;
                if (string.IsNullOrWhiteSpace(defaultName))
                    defaultName = _PelbevanSet.barcode;

                // The candidate is used only if a loaded template's fileName matches it, ignoring
                // case.
                if (!string.IsNullOrWhiteSpace(defaultName) && _printTemp.Any(x => string.Equals(x.fileName, defaultName, StringComparison.OrdinalIgnoreCase)))
                {
                    ProdSettings.BarcodeJson = defaultName;
                    return;
                }

                // Without such a match, a non-blank _PelbevanSet.barcode is still stored, even if
                // no template has that name.
                if (!string.IsNullOrWhiteSpace(_PelbevanSet.barcode))
                {
                    ProdSettings.BarcodeJson = _PelbevanSet.barcode;
                    return;
                }

                // Otherwise the first loaded template is used.
                ProdSettings.BarcodeJson = _printTemp.First().fileName;
            }
        }
        [JsonIgnore]
        public IAsyncCommand SavesettingsBtn => new RelayCommandAsync(SavesettingsClick, null);
        async Task SavesettingsClick(object obj) {
            try
            {
                var count = JsonConvert.SerializeObject(ProdSettings, Formatting.Indented, ZendeRixHelper.JsonSettings);
                await PelbeVanHelper2.GetService().ToFileAsync("settings/ProductionSettings.json", count);
                // Cancellation runs only after the write succeeds; on an exception the message is
                // shown instead.
                cancellationTokenSource.Cancel();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "");
            }
        }
    }
}
