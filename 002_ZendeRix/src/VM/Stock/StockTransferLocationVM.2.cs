/*
 * View model for a location-editing window. It keeps one location in _tempLocation as an edit
 * buffer and moves rows between that buffer and the locations grid. The constructor copies the
 * given location into the buffer, sets its tab type, and then fills locations with copies of
 * other-branch locations from the shared list. Edit moves a row from the grid into the buffer. Add
 * and Update put a copy of the buffer back, and Delete only flags the row. Save returns any
 * pending buffer to the grid, saves each row in turn and then closes through CloseFn.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using ZendeRix.cs;
using ZendeRix.Constants;
using System.Linq;
using ZendeRix.Models;
using System.Windows.Input;

namespace ZendeRix.VM.Stock
{
    public class StockTransferLocationVM : Models.ItemsModel.LocationListModel
    {
        [JsonIgnore]
        public Action CloseFn { get; set; }
        public StockTransferLocationVM(Models.ItemsModel.LocationModel locationX, LocationWindowType windowType)
        {
            // With a null location the constructor returns before anything else, so no buffer is
            // set and no locations are loaded.
            if (locationX == null) return;
            // The buffer is a copy, so typing in the form changes the copy and not the caller's
            // object.
            _tempLocation = locationX.ShallowCopy();
            _tempLocation.locationMore.TabX = windowType;
            _tempLocation.locationMore.ShownFeildsTabControl();
            LoadExistingLocations();
        }

        /// <summary>
        /// The shared list is loaded only when it is empty. Only rows with IsCurrentBranch false
        /// are copied into the grid, so a shared list of three with one current-branch row gives
        /// two grid rows.
        /// </summary>
        private async Task LoadExistingLocations()
        {
            //Loads locations if not already loaded
            if (Models.ItemsModel._locationList.locations.Any() == false) await Models.ItemsModel._locationList.LocationList();

            //Add to locations only those that belong to other branches
            locations.Clear();
            foreach (ItemsModel.LocationModel eachLocation in Models.ItemsModel._locationList.locations)
                if (!eachLocation.IsCurrentBranch) locations.Add(eachLocation.ShallowCopy());
        }
        [JsonIgnore]
        public IAsyncCommand SaveBtn
        {
            get
            {
                // Each read of the property builds a new command object, which wraps SaveClick.
                return new Models.RelayCommandAsync(
                    async obj =>
                    {
                        await SaveClick(obj);
                    },
                    null);
            }
        }
        [JsonIgnore]
        public ICommand CancelBtn
        {
            get
            {
                return new Models.RelayCommand(
                    obj =>
                    {
                        CloseFn?.Invoke();
                    },
                    null);
            }
        }
        [JsonIgnore]
        public IAsyncCommand SyncButton
        {
            get
            {
                return new Models.RelayCommandAsync(
                    async obj =>
                    {
                        await PelbeVanCentralSyncHelper.GetBranches(this);                        
                    },
                    null);
            }
        }
        [JsonIgnore]
        public ICommand DeleteBtn
        {
            get
            {
                return new Models.RelayCommand<ItemsModel.LocationModel>(DeleteClick, null);
            }
        }

        private void DeleteClick(ItemsModel.LocationModel obj)
        {            
                // Delete leaves the row in locations and only changes its flags. IsNew and IsEdit
                // are cleared so the row carries just the delete flag when SaveClick calls
                // SaveLocation on it.
                obj.IsEdit = false;
                obj.IsNew = false;
                obj.IsDelete = true;
        }
        [JsonIgnore]
        public ICommand EditBtn
        {
            get
            {
                return new Models.RelayCommand<ItemsModel.LocationModel>(EditClick, null);
            }
        }
        [JsonIgnore]
        public ICommand AddBtn
        {
            get
            {
                return new Models.RelayCommand(AddClick);
            }
        }

        [JsonIgnore]
        public ICommand UpdateBtn
        {
            get
            {
                return new Models.RelayCommand(UpdateClick);
            }
        }

        private void UpdateClick(object obj)
        {
            // A name equal to "" stops Update with an alert and leaves the grid unchanged.
            if (_tempLocation.Location == "")
            {
                MessageBox2.GetService().Alert("Name cannot be empty!", "Blank Location", MessageType.Notification);
                return;
            }

            // The buffer is marked as an edit and a copy is added, so the grid gets its own
            // instance before the buffer is disposed.
            _tempLocation.IsDelete = false;
            _tempLocation.IsEdit = true;
            locations.Add(_tempLocation.ShallowCopy());
            _tempLocation.Dispose();
        }

        private void AddClick(object obj)
        {
            if (_tempLocation.Location == "")
            {
                MessageBox2.GetService().Alert("Name cannot be empty!", "Blank Location", MessageType.Notification);
                return;
            }

            // Add marks the buffered row as new and leaves IsEdit as it was.
            _tempLocation.IsNew = true;
            _tempLocation.IsDelete= false;
            locations.Add(_tempLocation.ShallowCopy());
            _tempLocation.Dispose();
        }

        private void EditClick(ItemsModel.LocationModel? obj)
        {
            if (obj == null) return;

            // If a previously edited row is still in _tempLocation, restore it
            // before loading the next one so it is not lost without a save.
            RestorePendingEdit();

            // A row already flagged new stays only new, so a row added in this session is not also
            // marked as edited.
            if (!obj.IsNew)
                obj.IsEdit = true;
            // The row is copied into the buffer and its original instance is removed, so it shows
            // in one place only while it is being edited.
            _tempLocation = obj.ShallowCopy();
            RemoveExact(obj);
        }

        /// <summary>
        /// If _tempLocation holds a location that was in edit mode but not yet
        /// re-added to the grid, put it back so it is not silently lost.
        /// </summary>
        private void RestorePendingEdit()
        {
            // Nothing is added back when the buffer is null, is neither new nor edited (as when
            // the constructor loaded it), or has a blank or whitespace-only name.
            if (_tempLocation == null) return;
            if (!_tempLocation.IsNew && !_tempLocation.IsEdit) return;
            if (String.IsNullOrWhiteSpace(_tempLocation.Location)) return;

            _tempLocation.IsDelete = false;
            locations.Add(_tempLocation.ShallowCopy());
            _tempLocation.Dispose();
        }

        /// <summary>
        /// Removes the exact object instance from the collection.
        /// Comparing references avoids a false match on two different
        /// objects that happen to compare as equal.
        /// </summary>
        private void RemoveExact(ItemsModel.LocationModel obj)
        {
            // The scan stops at the first match, so only one instance is removed even if the same
            // object appears twice.
            for (int i = 0; i < locations.Count; i++)
            {
                if (ReferenceEquals(locations[i], obj))
                {
                    locations.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// While a save is still being awaited, further Save clicks return at once instead of
        /// starting a second pass.
        /// </summary>
        private bool isSaving = false;

        private async Task SaveClick(object obj)
        {
            if (isSaving) return;
            isSaving = true;

            // Flush any in-progress edit back into the collection before saving.
            RestorePendingEdit();

            // Rows are saved one at a time in grid order, and each save is awaited before the
            // next. The window closes only after the loop has finished.
            foreach (var etn in locations)
            {
                await etn.SaveLocation();
            }

            isSaving = false;
            CloseFn?.Invoke();
        }
    }


}
