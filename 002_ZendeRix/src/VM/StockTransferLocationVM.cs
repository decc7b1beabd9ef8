/*
 * Edits a list of locations in a dialog, with each change staged in _tempLocation. Add and Update
 * push a flagged copy of the staged location into locations and clear it. Edit pulls a row back
 * into the stage and removes it from the list, and Delete only flags a row. Save walks the list,
 * saves or deletes each row by its flags, then closes through CloseFn.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using ZendeRix.Constants;

namespace ZendeRix.VM
{
    public class StockTransferLocationVM : ItemsModel.LocationListModel
    {
        private bool isSaving;
        /// <summary>
        /// A null locationX returns before _tempLocation is set; otherwise windowType sets TabX and
        /// ShownFeildsTabControl is called after it.
        /// </summary>
        public StockTransferLocationVM(LocationModel locationX, LocationWindowType windowType)
        {
            if (locationX == null )
                return;
            ItemsModel._locationList.ShallowCopy();
            _tempLocation = locationX.ShallowCopy();
            _tempLocation.locationMore.TabX = windowType;
            _tempLocation.locationMore.ShownFeildsTabControl();
        }

        #region Command
        [Newtonsoft.Json.JsonIgnore]
        public Action CloseFn { get; set; }
        /// <summary>
        /// Each command getter builds a new RelayCommand around its handler on every read.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ICommand SaveBtn => new RelayCommand(SaveClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand CancelBtn => new RelayCommand(_ =>
        {
            CloseFn?.Invoke();
            return;
        });

        [Newtonsoft.Json.JsonIgnore]
        public ICommand SyncButton => new RelayCommand(async _ =>
        {
            await PelbeVanCentralSyncHelper.GetBranches(this);
            return;
        });

        [Newtonsoft.Json.JsonIgnore]
        public ICommand DeleteBtn => new RelayCommand<LocationModel>(DeleteClick);

        /// <summary>
        /// Delete only sets the flag; the row stays in locations until SaveClick calls
        /// DeleteLocation.
        /// </summary>
        private void DeleteClick(LocationModel obj)
        {
            obj.IsDelete = true;
        }

        [Newtonsoft.Json.JsonIgnore]
        public ICommand EditBtn => new RelayCommand<LocationModel>(EditClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand AddBtn => new RelayCommand(AddClick);

        [Newtonsoft.Json.JsonIgnore]
        public ICommand UpdateBtn => new RelayCommand(UpdateClick);
  

        /// <summary>
        /// A blank name is rejected. Otherwise the copy is flagged as edited and not deleted, and
        /// the staged location is disposed to clear the form.
        /// </summary>
        private void UpdateClick(object obj)
        {
            if(this._tempLocation.Location == "")
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("Name cannot be empty!", "Blank Location", Constants.MessageType.Notification);
                return;
            }

            this._tempLocation.IsDelete = false;
            this._tempLocation.IsEdit = true;
            locations.Add(this._tempLocation.ShallowCopy());
            this._tempLocation.Dispose();
        }

        /// <summary>
        /// Same as UpdateClick, but the copy is flagged IsNew so the save treats it as a new
        /// location.
        /// </summary>
        private void AddClick(object obj)
        {
            if (this._tempLocation.Location == "")
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("Name cannot be empty!", "Blank Location", Constants.MessageType.Notification);
                return;
            }

            this._tempLocation.IsNew = true;
            this._tempLocation.IsDelete = false;
            locations.Add(this._tempLocation.ShallowCopy());
            this._tempLocation.Dispose();
        }

        /// <summary>
        /// Existing rows get IsEdit so the save updates them, while new rows keep only IsNew. The
        /// row leaves the list while staged and returns through Add or Update.
        /// </summary>
        private void EditClick(LocationModel obj)
        {
            if (obj.IsNew)
                this._tempLocation = obj.ShallowCopy();
            else
            {
                obj.IsEdit = true;
                this._tempLocation = obj.ShallowCopy();
            }
            locations.Remove(obj);
        }
        /// <summary>
        /// isSaving ignores repeated clicks while the loop runs. A row flagged new or edited is
        /// saved even if also flagged deleted, and a row with no flags is skipped.
        /// </summary>
        private async void SaveClick(object obj)
        {
            if (isSaving)
                return;
            isSaving = true;

            foreach(var l in locations)
            {                   
                if(l.IsNew == true || l.IsEdit == true)
                {
                    l.SaveLocation();
                }
                else if(l.IsDelete == true)
                {
                    l.DeleteLocation();                   
                }
            }

            isSaving = false;

            CloseFn?.Invoke();
        }

        #endregion
    }
}
