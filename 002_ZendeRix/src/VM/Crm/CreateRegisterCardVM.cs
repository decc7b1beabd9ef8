/*
 * Backs a window that edits customer registration card types, which are stored as JSON rows in
 * pelbevan_pref with mode CustomerReg. On construction it streams the saved types into
 * FormTypeOptions, and choosing one copies its row id, type name and field list into the inherited
 * card state. Fields are edited through the regFields buffer: Edit copies a listed field into it
 * and flags the original, and Add/Update puts a copy of the buffer in place of the flagged entry.
 * Changes to the buffer's UiType and datafrom drive the Show flags that pick which input panels
 * the view shows. Save serialises the whole card, replaces the stored row and then asks the view
 * to close.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// This is one saved card type from pelbevan_pref. It holds the row id, the type name read from
    /// the JSON, and the raw JSON text.
    /// </summary>
    public sealed class RegisterCardPrefOption
    {
        public string Id { get; init; } = "";
        public string CustRegType { get; init; } = "";
        /// <summary>
        /// The full card JSON, which ApplyFormTypeSelection deserialises when this option is
        /// picked. The loader turns a null column into "" so this is never null.
        /// </summary>
        public string Moredetails { get; init; } = "";
    }

    /// <summary>
    /// Inherits the card data (Idx, CustRegType, RegFieldList, regFields) from CustRegisterCard and
    /// adds the UI state and commands around it, so the object can be saved by serialising itself.
    /// </summary>
    public class CreateRegisterCardVM : CustRegisterCard
    {
        // ── Backing fields ────────────────────────────────────────
        private RegisterCardPrefOption? _selectedFormType;
        /// <summary>
        /// The row picked in the field list. It is separate from regFields, which is the editable
        /// buffer, and Edit and Delete act on this selection.
        /// </summary>
        private CustRegFields? _selectedRegField;
        private bool _isEditingField;
        private bool _showDataFromCombo;
        private bool _showDbDatasPanel;
        private bool _showSpnlOptions;
        private bool _showDescriptionPanel;

        // ── Collections ───────────────────────────────────────────
        [JsonIgnore]
        public ObservableCollection<RegisterCardPrefOption> FormTypeOptions { get; } = new();

        // ── Constructor ───────────────────────────────────────────
        public CreateRegisterCardVM()
        {
            // The commands only call private methods, so all checks and alerts live in those
            // methods and not in the bindings.
            AddOrUpdateFieldCommand = new RelayCommand(_ => AddOrUpdateField());
            EditFieldCommand = new RelayCommand(_ => EditField());
            DeleteFieldCommand = new RelayCommand(_ => DeleteField());
            OpenNewRegTypeHeadCommand = new RelayCommand(_ => OpenNewRegTypeHead());
            AddListOptionCommand = new RelayCommand(_ => AddListOption());
            // Removes from the Listitems of the current buffer, so removed options only leave the
            // stored field when the buffer is added back with Add/Update.
            RemoveListOptionCommand = new RelayCommand<OptionsList>(o => { if (o != null) regFields.Listitems.Remove(o); });
            OpenListOptionDetailCommand = new RelayCommand<OptionsList>(o => { if (o != null) OpenJobCardOptionsDialog?.Invoke(o); });
            SaveCommand = new RelayCommand(async _ => await SaveAsync());
            CancelEditCommand = new RelayCommand(_ => CancelEdit());
            // The handler is bound to this regFields instance, and EditField moves it when it
            // swaps the buffer for a copy.
            regFields.PropertyChanged += OnRegFieldsPropertyChanged;
            // Not awaited, so FormTypeOptions fills while rows stream in after the constructor
            // returns.
            _ = LoadFormTypesAsync();
        }

        /// <summary>
        /// Keeps panel visibility in step with the buffer while the user changes its UI type or
        /// data source.
        /// </summary>
        private void OnRegFieldsPropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CustRegFields.UiType))
                RefreshUiTypePanels();
            if (e.PropertyName == nameof(CustRegFields.datafrom))
                RefreshDataFromPanels();
        }

        // ── UI-bound properties ───────────────────────────────────

        [JsonIgnore]
        public RegisterCardPrefOption? SelectedFormType
        {
            get => _selectedFormType;
            set
            {
                if (_selectedFormType == value) return;
                _selectedFormType = value;
                OnPropertyChanged(nameof(SelectedFormType));
                // Setting null only clears the selection. The card fields keep what the last
                // selection loaded.
                if (value != null) ApplyFormTypeSelection(value);
            }
        }

        [JsonIgnore]
        public CustRegFields? SelectedRegField
        {
            get => _selectedRegField;
            set
            {
                if (_selectedRegField == value) return;
                _selectedRegField = value;
                OnPropertyChanged(nameof(SelectedRegField));
            }
        }

        [JsonIgnore]
        public bool IsEditingField
        {
            get => _isEditingField;
            // True while the buffer holds a copy of a listed field, so Add/Update acts as an
            // update.
            private set { if (_isEditingField == value) return; _isEditingField = value; OnPropertyChanged(nameof(IsEditingField)); }
        }

        [JsonIgnore]
        public bool ShowDataFromCombo
        {
            get => _showDataFromCombo;
            private set { if (_showDataFromCombo == value) return; _showDataFromCombo = value; OnPropertyChanged(nameof(ShowDataFromCombo)); }
        }

        [JsonIgnore]
        public bool ShowDbDatasPanel
        {
            get => _showDbDatasPanel;
            private set { if (_showDbDatasPanel == value) return; _showDbDatasPanel = value; OnPropertyChanged(nameof(ShowDbDatasPanel)); }
        }

        [JsonIgnore]
        public bool ShowSpnlOptions
        {
            get => _showSpnlOptions;
            private set { if (_showSpnlOptions == value) return; _showSpnlOptions = value; OnPropertyChanged(nameof(ShowSpnlOptions)); }
        }

        [JsonIgnore]
        public bool ShowDescriptionPanel
        {
            get => _showDescriptionPanel;
            private set { if (_showDescriptionPanel == value) return; _showDescriptionPanel = value; OnPropertyChanged(nameof(ShowDescriptionPanel)); }
        }

        // ── Dialog callbacks ──────────────────────────────────────
        [JsonIgnore] public Action? OpenCustRegHeadDialog { get; set; }
        [JsonIgnore] public Action<OptionsList>? OpenJobCardOptionsDialog { get; set; }
        [JsonIgnore] public Action? RequestCloseWindow { get; set; }

        // ── Commands ──────────────────────────────────────────────
        [JsonIgnore] public ICommand AddOrUpdateFieldCommand { get; }
        [JsonIgnore] public ICommand EditFieldCommand { get; }
        [JsonIgnore] public ICommand DeleteFieldCommand { get; }
        [JsonIgnore] public ICommand OpenNewRegTypeHeadCommand { get; }
        [JsonIgnore] public ICommand AddListOptionCommand { get; }
        [JsonIgnore] public ICommand RemoveListOptionCommand { get; }
        [JsonIgnore] public ICommand OpenListOptionDetailCommand { get; }
        [JsonIgnore] public ICommand SaveCommand { get; }
        [JsonIgnore] public ICommand CancelEditCommand { get; }

        // ── Lifecycle ─────────────────────────────────────────────

        /// <summary>Call this when the view is loaded.</summary>
        public void OnViewLoaded() => InitPanelVisibility();

        // ── Loading ───────────────────────────────────────────────

        public async Task LoadFormTypesAsync()
        {
            // Clearing the selection first keeps a stale option from staying selected after the
            // list is emptied.
            SelectedFormType = null;
            FormTypeOptions.Clear();
            // The MySQL ->> operator pulls the type name out of the stored JSON, so the list can
            // show it without parsing each row.
            string sql = "SELECT id, moredetails->>'$.CustRegType' AS CustRegType, moredetails " +
                         "FROM pelbevan_pref WHERE mode = 'CustomerReg';";

            await foreach (var option in PelbeVanDb.MySQLStreamAsync(sql, r => new RegisterCardPrefOption
            {
                Id = r["id"]?.ToString() ?? "",
                CustRegType = r["CustRegType"]?.ToString() ?? "",
                Moredetails = r["moredetails"]?.ToString() ?? ""
            }))
                FormTypeOptions.Add(option);
        }

        /// <summary>Reload the saved card types.</summary>
        public Task ReloadFormTypesAsync() => LoadFormTypesAsync();

        // ── Populate on form-type selection ───────────────────────

        private void ApplyFormTypeSelection(RegisterCardPrefOption option)
        {
            // Set before the JSON checks, so even a row with empty or invalid JSON becomes the row
            // that Save deletes.
            Idx = option.Id ?? "";

            // On empty, invalid or null JSON the fields from the previous selection stay in place.
            if (string.IsNullOrEmpty(option.Moredetails)) return;
            if (!ZendeRixHelper.IsValidJson(option.Moredetails)) return;

            var card = JsonConvert.DeserializeObject<CustRegisterCard>(option.Moredetails);
            if (card == null) return;

            CustRegType = card.CustRegType;
            RegFieldList.Clear();
            foreach (var f in card.RegFieldList)
                RegFieldList.Add(f);

            // The same buffer instance stays in place, so its PropertyChanged subscription keeps
            // working.
            regFields.Dispose();
            OnPropertyChanged(nameof(RegFieldList));
            OnPropertyChanged(nameof(regFields));
            IsEditingField = false;
            RefreshUiTypePanels();
            RefreshDataFromPanels();
        }

        // ── Field commands ────────────────────────────────────────

        private void AddOrUpdateField()
        {
            if (CustRegType == "") { MessageBox2.GetService().Alert("Select any job card type first!", "", Constants.MessageType.Notification); return; }
            if (regFields.Head == "") { MessageBox2.GetService().Alert("Heading should not be blank!", "", Constants.MessageType.Notification); return; }
            if (regFields.UiType == "") { MessageBox2.GetService().Alert("Select any UI Type", "", Constants.MessageType.Notification); return; }

            // The flagged original is removed before the copy is added, so an edit takes the
            // original's place and adds no duplicate. With nothing flagged this removes nothing
            // and the field is simply added.
            RegFieldList.Remove(x => x.isEditting);
            // A deep copy, so later typing in the buffer does not change the stored entry.
            RegFieldList.Add(regFields.DeepCopy());
            foreach (var f in RegFieldList) f.isEditting = false;

            regFields.Dispose();
            IsEditingField = false;
            InitPanelVisibility();
            OnPropertyChanged(nameof(RegFieldList));
        }

        private void EditField()
        {
            if (SelectedRegField == null) { MessageBox2.GetService().ShowN("Select a job card to Edit", "Edit", 2); return; }
            foreach (var f in RegFieldList) f.isEditting = false;
            var current = SelectedRegField;
            // The handler is moved to the new copy. Without this, changes to the new buffer would
            // not refresh the panels, and the old object could still trigger refreshes.
            regFields.PropertyChanged -= OnRegFieldsPropertyChanged;
            regFields = current.DeepCopy();
            regFields.PropertyChanged += OnRegFieldsPropertyChanged;
            // Marks the original so AddOrUpdateField knows which entry to remove. The flags on all
            // other entries were cleared just above.
            current.isEditting = true;
            OnPropertyChanged(nameof(regFields));
            IsEditingField = true;
            RefreshUiTypePanels();
            RefreshDataFromPanels();
        }

        private void DeleteField()
        {
            if (SelectedRegField == null) { MessageBox2.GetService().ShowN("Select a job card to delete", "Delete", 2); return; }
            var item = SelectedRegField;
            // Removes by reference, so only the exact selected entry goes, even if another entry
            // holds equal values.
            RegFieldList.Remove(x => x == item);
            SelectedRegField = null;
            OnPropertyChanged(nameof(RegFieldList));
        }

        private void OpenNewRegTypeHead() => OpenCustRegHeadDialog?.Invoke();

        private void AddListOption()
        {
            if (CustRegType == "") { MessageBox2.GetService().Alert("Select any job card type first!", "", Constants.MessageType.Notification); return; }
            if (string.IsNullOrWhiteSpace(regFields.options)) { MessageBox2.GetService().Alert("Option title cannot be empty!", "", Constants.MessageType.Notification); return; }
            // Case-insensitive match, so "RED" is rejected when "Red" is already listed.
            if (regFields.Listitems.Any(x => string.Equals(x.Name, regFields.options, StringComparison.OrdinalIgnoreCase)))
            { MessageBox2.GetService().Alert("Option already exist in list", "", Constants.MessageType.Notification); return; }
            // Stored trimmed, and the input box is cleared for the next option.
            regFields.Listitems.Add(new OptionsList { Name = regFields.options.Trim() });
            regFields.options = "";
            OnPropertyChanged(nameof(regFields));
        }

        // ── Save ──────────────────────────────────────────────────

        private async Task SaveAsync()
        {
            // The view model itself is serialised. Its UI-only members carry JsonIgnore, so the
            // stored JSON holds only the CustRegisterCard data. Both values pass through
            // PelbeVanDb.MEs before going into quoted SQL literals.
            string json = PelbeVanDb.MEs(JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings));
            string id = PelbeVanDb.MEs(Idx);
            // The delete and insert go out as one command. The insert does not set id, so the new
            // row's id comes from the table and not from Idx.
            string cmd = $"DELETE FROM `pelbevan_pref` WHERE mode = 'CustomerReg' AND `id` = '{id}'; " +
                         $"INSERT INTO  `pelbevan_pref` (`mode`, `moredetails`) VALUES ('CustomerReg','{json}');";
            if (await PelbeVanDb.MySQLWorkAsync(cmd, "", ""))
            {
                // The shared customer register list is refreshed before the window closes. On
                // failure the window stays open with the edits kept.
                await CrmStatic._CustRegisterList.CustRegisterUpdated();
                RequestCloseWindow?.Invoke();
            }
            else
                MessageBox2.GetService().ShowE("Something went wrong!", "", 2);
        }

        /// <summary>
        /// Drops the buffer's changes without touching RegFieldList. An entry flagged by Edit keeps
        /// its isEditting flag until the next Add/Update or Edit clears it.
        /// </summary>
        private void CancelEdit()
        {
            regFields.Dispose();
            IsEditingField = false;
            OnPropertyChanged(nameof(regFields));
        }

        // ── Panel visibility helpers ──────────────────────────────

        private void InitPanelVisibility()
        {
            ShowDataFromCombo = false;
            ShowDbDatasPanel = false;
            ShowSpnlOptions = false;
            ShowDescriptionPanel = false;
        }

        /// <summary>
        /// Example: UiType "ComboBox" lowercases to "combobox", which shows the data source combo,
        /// and then datafrom decides the rest. "Radio" or "CheckBox" shows the options panel
        /// straight away. Any other type, empty included, hides all three panels.
        /// </summary>
        private void RefreshUiTypePanels()
        {
            string uiType = (regFields.UiType ?? "").ToLowerInvariant();
            switch (uiType)
            {
                case "combobox":
                    ShowDataFromCombo = true;
                    ShowSpnlOptions = false;
                    ShowDbDatasPanel = false;
                    RefreshDataFromPanels();
                    break;
                case "checkbox":
                case "radio":
                    ShowDataFromCombo = false;
                    ShowDbDatasPanel = false;
                    ShowSpnlOptions = true;
                    break;
                default:
                    ShowDataFromCombo = false;
                    ShowDbDatasPanel = false;
                    ShowSpnlOptions = false;
                    break;
            }
        }

        private void RefreshDataFromPanels()
        {
            // A data source only matters for combo boxes, so a datafrom change on other UI types
            // leaves the panels alone.
            if (!ShowDataFromCombo) return;
            string from = (regFields.datafrom ?? "").ToLowerInvariant();
            // Example: datafrom "Database" shows the database panel and hides options. A value
            // other than manual or database leaves both flags as they were.
            if (from == "manual") { ShowSpnlOptions = true; ShowDbDatasPanel = false; }
            else if (from == "database") { ShowDbDatasPanel = true; ShowSpnlOptions = false; }
        }
    }
}
