/*
 * Talks to the template server in two steps: GetPrintFilter fetches the filter lists once and
 * picks default selections, then GetPrintTemplates posts the current selections and replaces the
 * template list with the reply. Both calls run only on tab 0 and decode a base64 payload into JSON
 * before deserializing it. They give up quietly on a null reply, a failed reply or invalid JSON.
 * TakePendingSlot moves the static slot from the settings page into this instance, steers the
 * search to it and starts the template search. SavePrintTemplate then writes the selected
 * template's raw data into the print folder, using the slot's file name when one is set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// The print template marketplace: the filters (voucher type, paper size, country) and the
    /// templates the template server offers for them, a preview of one, and saving one into this
    /// PC's print folder. Opened from a print template slot (PendingSlot), it searches for that
    /// slot's kind of template and saves the chosen one under the slot's file name.
    /// </summary>
    public class MarketPlaceVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Takes the caller's member name by default; the setters below pass the name explicitly
        /// anyway.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>The template slot the next marketplace page opened should fill (set by the print template settings).</summary>
        public static PrintTemplateSlot? PendingSlot { get; set; }

        /// <summary>The slot the chosen template is saved into (taken from PendingSlot).</summary>
        public PrintTemplateSlot? TargetSlot { get; private set; }

        /// <summary>The page lists job card templates.</summary>
        public bool ShowJobcards { get; }

        /// <summary>
        /// GetPrintTemplates replaces this as a whole and then raises the change itself, because
        /// this setter does not notify.
        /// </summary>
        public ObservableCollection<PrintTemplateMd> PrintTemplates { get; set; } = new ObservableCollection<PrintTemplateMd>();

        /// <summary>
        /// Starts with empty lists, so the default-selection code and TakePendingSlot can query
        /// them before the server replies.
        /// </summary>
        private PrintFilterMd _printFilters = new PrintFilterMd();
        private PrintFilterSelectedMd _PrintFilterSelectedData = new PrintFilterSelectedMd();

        /// <summary>
        /// Set only after the filters load successfully; until then each call of GetPrintFilter,
        /// such as one from a change of SelectedTab, tries again.
        /// </summary>
        bool IsFilterLoaded = false;

        public MarketPlaceVM() : this(false) { }

        public MarketPlaceVM(bool showJobcards)
        {
            ShowJobcards = showJobcards;
            // Starts the filter request without waiting for it, so the constructor returns before
            // PrintFilters is filled.
            GetPrintFilter();
        }

        public PrintFilterMd PrintFilters
        {
            get => _printFilters;
            set
            {
                // Reference comparison: assigning the same instance raises no change, while any
                // new instance does.
                if (_printFilters == value) return;
                _printFilters = value;
                OnPropertyChanged(nameof(PrintFilters));
            }
        }
        public PrintFilterSelectedMd PrintFilterSelectedData
        {
            get => _PrintFilterSelectedData;
            set
            {
                if (_PrintFilterSelectedData == value) return;
                _PrintFilterSelectedData = value;
                OnPropertyChanged(nameof(PrintFilterSelectedData));
            }
        }

        private int _selectedTab;
        public int SelectedTab
        {
            get => _selectedTab; set
            {
                if (_selectedTab == value) return;
                _selectedTab = value;
                OnPropertyChanged(nameof(SelectedTab));
                // Loads the filters on a tab switch; GetPrintFilter does nothing off tab 0 or once
                // the filters are loaded.
                GetPrintFilter();
            }
        }
        /// <summary>
        /// Null until the user picks a template; preview and save return early while it is null.
        /// </summary>
        public PrintTemplateMd SelectedPrintTemplate { get; set; }

        private bool _printTemplatePreview;
        public bool PrintTemplatePreview
        {
            get => _printTemplatePreview; set
            {
                if (_printTemplatePreview == value) return;
                _printTemplatePreview = value;
                OnPropertyChanged(nameof(PrintTemplatePreview));
            }
        }

        /// <summary>
        /// Takes the pending slot (once): the search is set to the slot's kind of template and the
        /// list is loaded; the template saved next goes into the slot's file.
        /// </summary>
        public void TakePendingSlot()
        {
            var slot = PendingSlot;
            if (slot == null) return;
            // Cleared before anything else, so the slot is taken at most once even if this method
            // runs again.
            PendingSlot = null;
            TargetSlot = slot;
            OnPropertyChanged(nameof(TargetSlot));
            PrintFilterSelectedData.searchKey = slot.Search ?? "";
            // Finds the first of the slot's market types that the server's voucher list also
            // holds, ignoring case; e.g. slot types "invoice","Receipt" against a list containing
            // "Invoice" match "invoice", and the next step selects the list's own spelling
            // "Invoice" so the selection equals a list entry.
            var type = slot.MarketTypes?.FirstOrDefault(t => PrintFilters.voucher_type.Any(v => string.Equals(v, t, StringComparison.OrdinalIgnoreCase)));
            // If nothing matches, for instance before the filters have arrived and the list is
            // still empty, the slot's first type is taken as it is; if the slot has no types, the
            // current voucher type stays.
            if (type != null)
                PrintFilterSelectedData.voucher_type = PrintFilters.voucher_type.First(v => string.Equals(v, type, StringComparison.OrdinalIgnoreCase));
            else if (slot.MarketTypes?.Length > 0)
                PrintFilterSelectedData.voucher_type = slot.MarketTypes[0];
            // Runs the search at once with the slot's search key and voucher type; it does nothing
            // unless SelectedTab is 0.
            GetPrintTemplates();
        }

        /// <summary>
        /// Declared async void, so callers carry on before the filters arrive and cannot wait for
        /// them.
        /// </summary>
        public async void GetPrintFilter()
        {
            if (IsFilterLoaded) return;
            if (SelectedTab != 0) return;
            var getgategories = await ZendeRixHelper.RestGet($"v2/getprintfilters", null);
            // A null reply or one with success false ends the load with IsFilterLoaded still
            // false.
            if (getgategories == null) return;
            if (!getgategories.success) return;
            // The data field is base64 text; once decoded it must be valid JSON, or the load
            // stops.
            var json = PelbeVanHelper1.DecodeBase64(getgategories.data);
            if (!ZendeRixHelper.IsValidJson(json)) return;
            // A JSON null deserializes to null, which is replaced here by empty lists.
            PrintFilters = JsonConvert.DeserializeObject<PrintFilterMd>(json) ?? new PrintFilterMd();
            // The job card page starts at the job card templates.
            PrintFilterSelectedData.voucher_type = (ShowJobcards
                ? PrintFilters.voucher_type.FirstOrDefault(v => v.Contains("Job", StringComparison.OrdinalIgnoreCase))
                : null) ?? PrintFilters.voucher_type.FirstOrDefault() ?? "";
            // Falls back to an empty string when the server sends no paper sizes; country keeps
            // its current value.
            PrintFilterSelectedData.paper_size = PrintFilters.paper_size.FirstOrDefault() ?? "";
            IsFilterLoaded = true;
        }

        /// <summary>Shows the selected template in the print preview window.</summary>
        public void OpenPrintTemplatePreview()
        {
            if (SelectedPrintTemplate == null) return;
            // The property's setter does not notify, so the change is raised here for the bindings
            // that show it in the preview.
            OnPropertyChanged(nameof(SelectedPrintTemplate));
            PrintTemplatePreview = true;
            PelbeVanMainHelper2.GetService().OpenPrintTemplatePreview(this, SelectedPrintTemplate);
        }

        public async void GetPrintTemplates()
        {
            // As with the filter load, any tab other than 0 skips the search, and a null, failed
            // or non-JSON reply leaves the current list untouched.
            if (SelectedTab != 0) return;
            // The whole selection object (voucher type, paper size, country and search key) goes
            // as the request body.
            var geTemplates = await ZendeRixHelper.RestPost($"v2/getprinttemplates", PrintFilterSelectedData);
            if (geTemplates == null) return;
            if (!geTemplates.success) return;
            var json = PelbeVanHelper1.DecodeBase64(geTemplates.data);
            if (!ZendeRixHelper.IsValidJson(json)) return;
            PrintTemplates = JsonConvert.DeserializeObject<ObservableCollection<PrintTemplateMd>>(json) ?? new ObservableCollection<PrintTemplateMd>();
            OnPropertyChanged(nameof(PrintTemplates));
        }

        /// <summary>
        /// Saves the selected template into the print folder: under the target slot's file name
        /// when the page was opened for a slot, else as "{id}_{template name}.json". An existing
        /// file is replaced only after the user agrees.
        /// </summary>
        public async void SavePrintTemplate()
        {
            if (SelectedPrintTemplate == null) return;
            // An empty slot file name also falls back to the generated name; e.g. template 12
            // named "Tax Bill" with no slot is saved under PrintTemplateSlots.ToFileName("12_Tax
            // Bill").
            var fileName = TargetSlot != null && !string.IsNullOrEmpty(TargetSlot.FileName)
                ? TargetSlot.FileName
                : PrintTemplateSlots.ToFileName($"{SelectedPrintTemplate.id}_{SelectedPrintTemplate.template_name}");
            // Both paths are made absolute so that ".." segments are resolved before the folder
            // check; e.g. the name "..\x.json" under C:\Print resolves to C:\x.json, and the save
            // stops without a message.
            var printDir = Path.GetFullPath(PelbeVanSettingsHelper2.GetService().PrintBaseFolder());
            var filePath = Path.GetFullPath(Path.Combine(printDir, fileName));
            // The name comes from the server, so it must not lead out of the print folder.
            if (!filePath.StartsWith(printDir, StringComparison.OrdinalIgnoreCase)) return;
            // Asks before replacing; any answer other than Yes leaves both the file and TargetSlot
            // as they are.
            if (File.Exists(filePath))
            {
                var res = await MessageBox2.GetService().ShowMD($"This template is already exist in you PC.\nDo you want to overwrite?", "Overwrite old Template", Constants.MessageBoxButton.YesNo, icon: Constants.MessageBoxImage.Question);
                if (res != Constants.MessageBoxResult.Yes) return;
            }
            // Creates the print folder if it is missing; the call has no effect when the folder
            // already exists.
            Directory.CreateDirectory(printDir);
            // Writes the template's raw JSON text, or an empty file when data is null.
            await File.WriteAllTextAsync(filePath, SelectedPrintTemplate.data ?? "");
            MessageBox2.GetService().ShowS("Template saved as " + Path.GetFileName(filePath), "", 2);
            if (TargetSlot != null)
            {
                // Cleared after a save, so later saves on this page go back to the generated file
                // name.
                TargetSlot = null;
                OnPropertyChanged(nameof(TargetSlot));
            }
        }

        /// <summary>
        /// Filled from the decoded filter JSON; each list starts empty and stays empty when the
        /// JSON leaves it out.
        /// </summary>
        public class PrintFilterMd
        {
            public ObservableCollection<string> voucher_type { get; set; } = new ObservableCollection<string> { };
            public ObservableCollection<string> paper_size { get; set; } = new ObservableCollection<string> { };
            public ObservableCollection<string> country { get; set; } = new ObservableCollection<string> { };
        }

        /// <summary>
        /// The user's current choices, posted as the template search request; each setter notifies
        /// only on an actual change.
        /// </summary>
        public class PrintFilterSelectedMd : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private string _voucher_type = "";
            public string voucher_type
            {
                get => _voucher_type; set
                {
                    if (_voucher_type == value) return;
                    _voucher_type = value;
                    OnPropertyChanged(nameof(voucher_type));
                }
            }

            private string _paper_size = "";
            public string paper_size
            {
                get => _paper_size; set
                {
                    if (_paper_size == value) return;
                    _paper_size = value;
                    OnPropertyChanged(nameof(paper_size));
                }
            }
            private string _country = "";
            public string country
            {
                get => _country; set
                {
                    if (_country == value) return;
                    _country = value;
                    OnPropertyChanged(nameof(country));
                }
            }
            private string _searchKey = "";
            public string searchKey
            {
                get => _searchKey; set
                {
                    if (_searchKey == value) return;
                    _searchKey = value;
                    OnPropertyChanged(nameof(searchKey));
                }
            }
        }

        /// <summary>
        /// One template from the search reply; data holds the design JSON that SavePrintTemplate
        /// writes and PrintJson parses.
        /// </summary>
        public class PrintTemplateMd
        {
            public int id { get; set; }
            public string voucher_type { get; set; } = "";
            public string paper_size { get; set; } = "";
            public string template_name { get; set; } = "";
            public double height { get; set; }
            public double width { get; set; }
            public double rating { get; set; }
            public string? image { get; set; }
            /// <summary>
            /// Lets the view show a picture only when an image value is present; null and empty
            /// both count as none.
            /// </summary>
            public bool HasImage => !string.IsNullOrEmpty(image);
            public string? description { get; set; }
            public DateTime created_at { get; set; }
            public string? data { get; set; }
            /// <summary>
            /// Parsed again on every read, so each access returns a new object and changes made to
            /// it are not kept; data that is invalid, null or a JSON null yields an empty model.
            /// </summary>
            public PrintDesignModel.PrintModelList PrintJson
            {
                get
                {
                    if (!ZendeRixHelper.IsValidJson(data)) return new PrintDesignModel.PrintModelList();
                    return JsonConvert.DeserializeObject<PrintDesignModel.PrintModelList>(data) ?? new PrintDesignModel.PrintModelList();
                }
            }
            public string country { get; set; } = "";
            public string status { get; set; } = "";
        }
    }
}
