/*
 * Edits the inherited locations list through one working copy, _tempLocation, which backs the
 * form. Construction copies the given location into the form and loads the existing locations,
 * minus the current branch, as copies. FilteredLocations keeps only the rows whose central-sync
 * flag matches the form's. It is rebuilt when the list changes or when the form's central-sync or
 * branch-field setting changes. Add, update and edit move rows between form and list as copies and
 * flag them new, edited or deleted; save passes flagged rows to SaveLocation one by one and then
 * closes.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.cs;
using System.ComponentModel;
using System.Windows.Input;
using ZendeRix.Constants;
using System.Text.Json.Serialization;
using ZendeRix.Helper;

namespace ZendeRix.VM.Stock
{
    public class StockTransferLocationVM : LocationListModel
    {
        /// <summary>
        /// Rebuilt in full by RefreshFilteredLocations, so bound views see a Clear followed by one
        /// Add per matching row.
        /// </summary>
        public ObservableCollection<LocationModel> FilteredLocations { get; } = new();

        /// <summary>
        /// Set while SaveClick runs so that a second click during the awaited saves does nothing.
        /// </summary>
        bool isSaving;

        public StockTransferLocationVM(LocationModel locationX, LocationWindowType windowType)
        {
            // With a null location the model gets no form copy, no list subscription and no load.
            if (locationX is null)
                return;

            // Subscribed before the load starts, so each row LoadExistingLocations adds also
            // refreshes the filtered view.
            locations.CollectionChanged += OnLocationsChanged;

            SetTempLocation(locationX.ShallowCopy());
            // SetTempLocation has already hooked the copy and refreshed the filter; the tab is
            // then set on that copy, and ShownFeildsTabControl runs after TabX is assigned.
            _tempLocation!.locationMore.TabX = windowType;
            _tempLocation.locationMore.ShownFeildsTabControl();

            // Not awaited, so the constructor returns before the list is filled and the rows
            // arrive later through CollectionChanged.
            _ = LoadExistingLocations();
        }

        private void OnLocationsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshFilteredLocations();
        }

        private void OnTempLocationMoreChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these two properties trigger a rebuild; other form edits, such as typing a
            // name, do not.
            if (e.PropertyName is nameof(LocationMoreModel.CentralSync)
                or nameof(LocationMoreModel.ShowBranchFields))
            {
                RefreshFilteredLocations();
            }
        }

        private void SetTempLocation(LocationModel location)
        {
            // The previous form object is unhooked first, so a replaced working copy no longer
            // triggers refreshes.
            if (_tempLocation?.locationMore != null)
            {
                _tempLocation.locationMore.PropertyChanged -= OnTempLocationMoreChanged;
            }

            _tempLocation = location;

            if (_tempLocation?.locationMore != null)
            {
                _tempLocation.locationMore.PropertyChanged += OnTempLocationMoreChanged;
            }

            RefreshFilteredLocations();
        }

        private void RefreshFilteredLocations()
        {
            // With no form copy or no locationMore this is false, and rows lacking locationMore
            // also count as false. Example: with the form's CentralSync true, only rows whose
            // CentralSync is true are kept.
            bool showCentral = _tempLocation?.locationMore?.CentralSync ?? false;

            var filtered = locations
                .Where(x => (x.locationMore?.CentralSync ?? false) == showCentral)
                .ToList();

            FilteredLocations.Clear();
            foreach (var x in filtered)
                FilteredLocations.Add(x);
        }

        private void ResetEditorKeepLocationType()
        {
            // The tab and central-sync values are read before Dispose and written back afterward,
            // so the next entry starts on the same tab and location type.
            bool wasCentral = _tempLocation.locationMore.CentralSync;
            var wasTab = _tempLocation.locationMore.TabX;

            _tempLocation.Dispose();
            _tempLocation.locationMore.TabX = wasTab;
            _tempLocation.locationMore.ShownFeildsTabControl();
            _tempLocation.locationMore.CentralSync = wasCentral;
        }

        private async Task LoadExistingLocations()
        {
            // The shared list is fetched only when it is empty; otherwise its current entries are
            // reused.
            if (!ItemsModel._locationList.locations.Any())
            {
                await ItemsModel._locationList.LocationList();
            }

            // Each Add raises CollectionChanged, so the filter is rebuilt once per added row.
            locations.Clear();
            foreach (var x in ItemsModel._locationList.locations)
            {
                if (x.IsCurrentBranch)
                    continue;

                locations.Add(x.ShallowCopy());
            }
        }

        // --- Existing commands ---
        [JsonIgnore] public Action CloseFn { get; set; }

        /// <summary>
        /// Each read of these command properties builds a new command object.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SaveBtn => new RelayCommandAsync(SaveClick);

        [JsonIgnore]
        public ICommand CancelBtn => new RelayCommand(
            _ => CloseFn?.Invoke()
        );

        [JsonIgnore]
        public IAsyncCommand SyncButton => new RelayCommandAsync(
            async _ =>
            {
                // The helper receives this whole view model.
                await PelbeVanCentralSyncHelper.GetBranches(this);
            }
        );


        [JsonIgnore]
        public ICommand DeleteBtn =>
            new RelayCommand<LocationModel>(DeleteClick);

        private void DeleteClick(LocationModel obj)
        {
            // Only flags the row: it stays in locations so SaveClick picks it up, and IsNew and
            // IsEdit are cleared so it carries only the delete flag.
            obj.IsEdit = false;
            obj.IsNew = false;
            obj.IsDelete = true;
        }

        [JsonIgnore]
        public ICommand EditBtn =>
            new RelayCommand<LocationModel>(EditClick);

        [JsonIgnore]
        public ICommand AddBtn =>
            new RelayCommand(AddClick);

        [JsonIgnore]
        public ICommand UpdateBtn =>
            new RelayCommand(UpdateClick);

        [JsonIgnore] public bool ShowGSTINDetails => GstinLookupHelper.CanLookup;

        [JsonIgnore]
        public IAsyncCommand GSTINDetialsCommand =>
            new RelayCommandAsync(_ => GetGSTINDetails());

        public async Task GetGSTINDetails()
        {
            var data = await GstinLookupHelper.LookupAsync(_tempLocation.locationMore.GSTIN, "location");
            // A null lookup result or a declined confirmation leaves the form unchanged.
            if (data == null)
                return;

            if (!await GstinLookupHelper.ConfirmFillAsync(data))
                return;

            // Once confirmed, GSTIN, address and pincode are overwritten whatever they held,
            // unlike the branch name below.
            _tempLocation.locationMore.GSTIN = data.gstin!;
            _tempLocation.locationMore.Address = GstinLookupHelper.AddressLine(data);
            _tempLocation.locationMore.Pincode = data.addrPncd!;

            _tempLocation.locationMore.Country = "India";

            // Only fill the branch name when it is blank; an existing name is kept.
            if (string.IsNullOrWhiteSpace(_tempLocation.locationMore.BranchName))
            {
                // The trade name is preferred, and the legal name is used when the trade name is
                // blank.
                _tempLocation.locationMore.BranchName = !string.IsNullOrWhiteSpace(data.tradeName)
                    ? data.tradeName!
                    : data.legalName!;
            }
        }

        private void UpdateClick(object obj)
        {
            // Only an exactly empty string is rejected here, whereas RestorePendingEdit also
            // treats whitespace as blank.
            if (_tempLocation.Location == "")
            {
                MessageBox2.GetService().Alert(
                    "Name cannot be empty!",
                    "Blank Location",
                    MessageType.Notification
                );
                return;
            }

            // The form copy is marked edited and any delete flag is cleared before a copy of it
            // goes back into the list.
            _tempLocation.IsDelete = false;
            _tempLocation.IsEdit = true;

            GstinLookupHelper.ReportContactMobile(
                _tempLocation.locationMore.GSTIN,
                "location",
                _tempLocation.locationMore.MobileNo);

            // A copy goes into the list, then the form is reset for the next entry with its tab
            // and location type kept.
            locations.Add(_tempLocation.ShallowCopy());
            ResetEditorKeepLocationType();
        }

        private void AddClick(object obj)
        {
            if (_tempLocation.Location == "")
            {
                MessageBox2.GetService().Alert(
                    "Name cannot be empty!",
                    "Blank Location",
                    MessageType.Notification
                );
                return;
            }

            // Unlike UpdateClick, this flags the row as new and leaves IsEdit as it was.
            _tempLocation.IsNew = true;
            _tempLocation.IsDelete = false;

            GstinLookupHelper.ReportContactMobile(
                _tempLocation.locationMore.GSTIN,
                "location",
                _tempLocation.locationMore.MobileNo);

            locations.Add(_tempLocation.ShallowCopy());
            ResetEditorKeepLocationType();
        }

        private void EditClick(LocationModel obj)
        {
            // A null command parameter is ignored.
            if (obj == null)
                return;

            // Save the row currently in the form before loading another one over it —
            // otherwise switching rows discards whatever was typed.
            RestorePendingEdit();

            // A new row is not marked as edited.
            if (!obj.IsNew)
                obj.IsEdit = true;
            // The form gets a copy and the original leaves the list, so the row exists only in the
            // form until Add, Update or RestorePendingEdit puts a copy back.
            SetTempLocation(obj.ShallowCopy());
            RemoveExact(obj);
        }

        /// <summary>
        /// Puts a pending new or edited row that is sitting in the form back into the list.
        /// </summary>
        private void RestorePendingEdit()
        {
            if (_tempLocation is null) return;
            // Only a form row flagged new or edited and carrying a non-blank name is put back;
            // anything else stays in the form.
            if (!_tempLocation.IsNew && !_tempLocation.IsEdit) return;
            if (string.IsNullOrWhiteSpace(_tempLocation.Location)) return;

            // A pending delete is not something to hold on to.
            _tempLocation.IsDelete = false;
            locations.Add(_tempLocation.ShallowCopy());
            ResetEditorKeepLocationType();
        }

        private void RemoveExact(LocationModel obj)
        {
            // Matches by reference, so only the clicked instance is removed even if another entry
            // would compare equal.
            for (var i = 0; i < locations.Count; i++)
            {
                if (!ReferenceEquals(locations[i], obj)) continue;
                locations.RemoveAt(i);
                return;
            }
        }

        async Task SaveClick(object obj)
        {
            // A click that arrives while a save is running returns at once.
            if (isSaving) return;
            isSaving = true;

            // The row still in the form goes back into the list first, so it is saved with the
            // rest.
            RestorePendingEdit();

            var dirty = locations
                .Where(x => x.IsNew || x.IsEdit || x.IsDelete)
                .ToList();

            foreach (var item in dirty)
            {
                // Saves run one at a time in list order, and rows flagged for deletion with a null
                // or empty Id are skipped.
                if (item.IsDelete && string.IsNullOrEmpty(item.Id)) continue;
                await item.SaveLocation();
            }

            // The flag is cleared and the window closed only after every save has been awaited; if
            // a SaveLocation call throws, neither step is reached.
            isSaving = false;
            CloseFn?.Invoke();
        }



}
}
