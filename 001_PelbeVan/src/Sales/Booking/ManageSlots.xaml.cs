/*
 * Edits a working copy of the stored booking-slot setup in a window and writes it back when the
 * user finishes. The window binds to a ShallowCopy of PelbevanPref._bookingMain, and
 * btnFinish_Click later copies _slot back and upserts its JSON under "BookingSlots". A unit is
 * built up in _slot.tempUnits: SlotAdd moves tempDay.tempSlot into the matching entry of
 * tempUnits.days, and SaveUnit moves the finished tempUnits into _slot.data. The add and update
 * buttons call the same two methods, which branch on the isEdit flags of the temp objects.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;
using static ZendeRix.cs.PelbeVanDb;

namespace PelbeVan.Sales.Booking
{
    /// <summary>
    /// Interaction logic for ManageSlots.xaml
    /// </summary>
    public partial class ManageSlots : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Starts as an empty object so bindings and handlers have something before LoadBookingSlot
        /// replaces it.
        /// </summary>
        private BookingSlotMain _slot = new();
        public ManageSlots()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext first points at the placeholder, and LoadBookingSlot then swaps both the
            // field and the binding to the loaded copy.
            DataContext = _slot;
            LoadBookingSlot();
        }

        private void ReloadListSlote()
        {
            listSlots.Items.Refresh();
        }

        public void ReloadDaysCombo()
        {
            DaySelect.Items.Clear();
            // Each Tag is the day code that DayLoad compares with BookingSlotDay.day, so the tags
            // must match the codes stored in days.
            DaySelect.Items.Add(new ComboBoxItem { Content = "Sunday", Tag = "sun" });
            DaySelect.Items.Add(new ComboBoxItem { Content = "Monday", Tag = "mon" });
            DaySelect.Items.Add(new ComboBoxItem { Content = "Tuesday", Tag = "tue" });
            DaySelect.Items.Add(new ComboBoxItem { Content = "Wednesday", Tag = "wed" });
            DaySelect.Items.Add(new ComboBoxItem { Content = "Thurday", Tag = "thu" });
            DaySelect.Items.Add(new ComboBoxItem { Content = "Friday", Tag = "fri" });
            DaySelect.Items.Add(new ComboBoxItem { Content = "Saturday", Tag = "sat" });
        }

        public void LoadBookingSlot()
        {
            // PelbevanPref._bookingMain is reassigned only in btnFinish_Click, so cancelling
            // leaves that reference unchanged.
            _slot = PelbevanPref._bookingMain.ShallowCopy();
            DataContext = _slot;
        }

        private void DayLoad()
        {

            if (_slot is null) return;

            // The test inside looks at tempDay.slot, not at _day. So either every day already in
            // days is removed from DaySelect, or, when tempDay.slot is empty, the method returns
            // on the first pass without changing the combo or refreshing it.
            foreach (BookingSlotDay _day in _slot.tempUnits.days)
            {
                if (_slot.tempUnits.tempDay.slot.Count > 0)
                {
                    var itemToRemove = DaySelect.Items
                        .Cast<ComboBoxItem>()
                        .FirstOrDefault(item => item.Tag.ToString() == _day.day);

                    if (itemToRemove is not null)
                        DaySelect.Items.Remove(itemToRemove);
                    continue;
                }
                return;
            }


            DaySelect.Items.Refresh();
        }

        public bool ValidateAddToList(string type)
        {
            // Only an exact empty string is rejected here. A "slot" check stops after this test,
            // while a "unit" check also needs at least one day.
            if (_slot.tempUnits.name == "")
            {
                MessageBox1.Alert("Unit name should not be empty");
                txtUnitName.Focus();
                return false;
            }

            if (type == "unit")
            {
                if (_slot.tempUnits.days.Count() == 0)
                {
                    MessageBox1.Alert("Slot is empty");
                    return false;
                }
            }

            return true;

        }
        public void SlotAdd()
        {
            if (!ValidateAddToList("slot")) return;

            // An edit removes the slot with this id from every day and adds it again below under
            // tempDay.day, so editing can move a slot to another day while keeping its id.
            if (_slot.tempUnits.tempDay.tempSlot.isEdit)
            {
                _slot.tempUnits.days.ForEach(day => day.slot.RemoveAll(x => x.id == _slot.tempUnits.tempDay.tempSlot.id));
            }
            else
            {
                // The duplicate check runs only for new slots and only within the selected day,
                // matching on from, to, type and days together.
                if (_slot.tempUnits.days.Where(x => x.day == _slot.tempUnits.tempDay.day).Count() > 0)
                {
                    if (_slot.tempUnits.days.Where(x => x.day == _slot.tempUnits.tempDay.day).First().slot.Where(
                        x => x.from == _slot.tempUnits.tempDay.tempSlot.from && x.to == _slot.tempUnits.tempDay.tempSlot.to && x.type == _slot.tempUnits.tempDay.tempSlot.type && x.days == _slot.tempUnits.tempDay.tempSlot.days
                        ).Count() > 0)
                    {
                        MessageBox1.Alert("Same slot already added try with a different time slot", "Slot already exists", MessageType.Warning);
                        return;
                    }
                }
                // The new id is one more than the highest slot id across all days, or 1001 for the
                // first slot. For example, ids 1001 and 1004 give 1005.
                var _id = _slot.tempUnits.days.SelectMany(x => x.slot).Count() > 0 ? _slot.tempUnits.days.SelectMany(x => x.slot).Max(x => x.id) + 1 : 1001;
                _slot.tempUnits.tempDay.tempSlot.id = _id;
            }



            var _from = _slot.tempUnits.tempDay.tempSlot.from;
            var _to = _slot.tempUnits.tempDay.tempSlot.to;

            // A day not yet in days gets a fresh slot list holding this slot and is added as a
            // copy of tempDay. Otherwise the slot is appended to the existing day's list.
            if (_slot.tempUnits.days.Where(x => x.day == _slot.tempUnits.tempDay.day).Count() == 0)
            {
                _slot.tempUnits.tempDay.slot = new();
                _slot.tempUnits.tempDay.slot.Add(_slot.tempUnits.tempDay.tempSlot.ShallowCopy());
                _slot.tempUnits.tempDay.tempSlot.Dispose();
                _slot.tempUnits.days.Add(_slot.tempUnits.tempDay.ShallowCopy());
            }
            else
            {
                _slot.tempUnits.days.Where(x => x.day == _slot.tempUnits.tempDay.day).First().slot.Add(_slot.tempUnits.tempDay.tempSlot.ShallowCopy());
                _slot.tempUnits.tempDay.tempSlot.Dispose();
            }

            // The next slot is prefilled to start where this one ended and to last just as long.
            // For example, 09:00–10:00 leads to 10:00–11:00.
            _slot.tempUnits.tempDay.tempSlot.from = _to;

            _slot.tempUnits.tempDay.tempSlot.to = _to.Add(_to.Subtract(_from));

            listSlots.Items.Refresh();
        }

        public void SaveUnit()
        {
            if (!ValidateAddToList("unit")) return;

            if (_slot.tempUnits.isEdit)
            {
                // An edited unit is removed by id and added again below, so it keeps its id.
                _slot.data.RemoveAll(x => x.id == _slot.tempUnits.id);
            }
            else
            {
                // New unit names are compared case-insensitively through ToLower, and new ids
                // start at 101 and then go one past the highest id.
                if (_slot.data.Where(x => x.name.ToLower() == _slot.tempUnits.name.ToLower()).Count() > 0)
                {
                    MessageBox1.Alert("Unit name already exists", "Unit already exists", MessageType.Warning);
                    return;
                }
                var _id = _slot.data.Count() > 0 ? _slot.data.Max(x => x.id) + 1 : 101;
                _slot.tempUnits.id = _id;
            }


            _slot.data.Add(_slot.tempUnits.ShallowCopy());
            _slot.tempUnits.Dispose();
            listUnits.Items.Refresh();
            listSlots.Items.Refresh();
            // Rebuilding the combo puts back every day that DayLoad removed.
            ReloadDaysCombo();

        }

        private void btnAddSlot_Click(object sender, RoutedEventArgs e)
        {
            SlotAdd();
        }

        private void btnUpdateSlot_Click(object sender, RoutedEventArgs e)
        {
            SlotAdd();
        }

        private void btnCancelEditSlot_Click(object sender, RoutedEventArgs e)
        {
            _slot.tempUnits.tempDay.tempSlot.Dispose();
        }

        private void btnSaveUnit_Click(object sender, RoutedEventArgs e)
        {
            SaveUnit();
        }

        private void btnUpdateUnit_Click(object sender, RoutedEventArgs e)
        {
            SaveUnit();
        }

        private void btnCancelEditUnit_Click(object sender, RoutedEventArgs e)
        {
            _slot.tempUnits.Dispose();
            listSlots.Items.Refresh();
        }

        private async void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            // The JSON is escaped with MEs before it goes into the upsert, and the window closes
            // after the await whatever the write returns.
            var serialized = Newtonsoft.Json.JsonConvert.SerializeObject(_slot, ZendeRixHelper.JsonSettings);

            PelbevanPref._bookingMain = _slot.ShallowCopy();

            await MySQLWorkAsync(
                UpsertPelbevanPrefByMode("BookingSlots", MEs(serialized))
                , "Slot Added");
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DaySelect_DropDownClosed(object sender, EventArgs e)
        {
            // DayLoad runs first, and then the slot being entered is reset for the newly chosen
            // day.
            DayLoad();
            _slot.tempUnits.tempDay.tempSlot.Dispose();
            
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The unit is removed only on Yes. The row's DataContext identifies it, and any
                // exception is shown in a message box.
                var result = await MessageBox1.ShowMD("Are you sure this slot was delete", "Delete Slot", ZendeRix.Constants.MessageBoxButton.YesNo);
                if (result == ZendeRix.Constants.MessageBoxResult.Yes)
                {
                    // Retrieve the DataContext and cast it to BookingUnits
                    if ((sender as Button)?.DataContext is not BookingUnits unit) return;

                    // Remove the unit from the list
                    _slot.data.Remove(unit);

                    // Refresh the data-bound view
                    listUnits.Items.Refresh();
                }

                
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }
    }
}
