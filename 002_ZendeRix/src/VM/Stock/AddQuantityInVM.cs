/*
 * View model for the unit-of-measure list on the quantity-in screen. It works on the shared
 * ItemsModel._qtyInList instance. Add and Update call that model directly. Edit, Delete and Cancel
 * set its SelectedUnit, PrevSelectedUnit and IsEdit fields. After loading or deleting, a UoMList
 * change is raised so the list re-reads UnitsInDB.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Text.Json.Serialization;
using static ZendeRix.Models.ItemsModel;


namespace ZendeRix.VM.Stock
{
    public class AddQuantityInVM : ObservableObject
    {
        private QtyInList _qtyModel;
        public QtyInList qtyModel
        {
            // qtyModel defaults to the shared static instance, so calls made through it and direct
            // _qtyInList calls reach the same object unless the setter replaces it.
            get => _qtyModel ?? (_qtyModel = ItemsModel._qtyInList);
            set { if (_qtyModel == value) return; _qtyModel = value; OnPropertyChanged(); }
        }


        /// <summary>
        /// A new list is built from UnitsInDB on every read.
        /// </summary>
        public IEnumerable<UnitOfMeasure> UoMList => ItemsModel._qtyInList.UnitsInDB.ToList();



        #region "Commands"
        [JsonIgnore]
        public ICommand EditBtn => new RelayCommand<UnitOfMeasure>(EditBtnFn);
        [JsonIgnore]
        public ICommand DeleteBtn => new RelayCommand<UnitOfMeasure>(DeleteBtnFn);
        [JsonIgnore]
        public ICommand CancelBtn => new RelayCommand(CancelBtnFn);
        [JsonIgnore]
        public IAsyncCommand UpdateBtn => new RelayCommandAsync(UpdateBtnFn);
        [JsonIgnore]
        public IAsyncCommand AddBtn => new RelayCommandAsync(AddBtnFn);

        private async Task AddBtnFn(object obj)
        {
            await qtyModel.AddQuantityIn();
        }
        private async Task UpdateBtnFn(object obj)
        {
            await qtyModel.UpdateQuantityIn();
        }
        #endregion



        #region Ctor
        /// <summary>
        /// Units are loaded first, then the list binding is told to refresh.
        /// </summary>
        public async Task initialize()
        {
            await ItemsModel._qtyInList.LoadUnitsInDB();
            OnPropertyChanged(nameof(UoMList));
        }
        /// <summary>
        /// Cancel clears the remembered unit code and leaves edit mode.
        /// </summary>
        private void CancelBtnFn(object obj)
        {
            ItemsModel._qtyInList.PrevSelectedUnit = "";
            ItemsModel._qtyInList.IsEdit = false;
        }
        /// <summary>
        /// PrevSelectedUnit is set to the row's code before DeleteQuantityIn is awaited. The units
        /// are then reloaded so the deleted unit leaves the list.
        /// </summary>
        private async void DeleteBtnFn(ItemsModel.UnitOfMeasure obj)
        {
            ItemsModel._qtyInList.PrevSelectedUnit = obj.UQCCode;
            await ItemsModel._qtyInList.DeleteQuantityIn();
            await ItemsModel._qtyInList.LoadUnitsInDB();
            OnPropertyChanged(nameof(UoMList));
        }


        /// <summary>
        /// Both SelectedUnit and PrevSelectedUnit get the row's code. PrevSelectedUnit holds the
        /// code being edited, and IsEdit switches the screen into edit mode.
        /// </summary>
        private void EditBtnFn(ItemsModel.UnitOfMeasure obj)
        {

            ItemsModel._qtyInList.SelectedUnit = obj.UQCCode;
            ItemsModel._qtyInList.PrevSelectedUnit = obj.UQCCode;
            ItemsModel._qtyInList.IsEdit = true;
            OnPropertyChanged(nameof(ItemsModel._qtyInList));
            OnPropertyChanged(nameof(UoMList));
        }
        #endregion
    }
}
