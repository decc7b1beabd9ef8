/*
 * Drives one day's slot list inside the booking slot editor. On load it takes the shared
 * BookingSlotMain from Tag and its BookingUnits from DataContext, then removes from the DaySelect
 * drop-down every day that already has an entry in tempUnits.days. Clicking a slot chip copies
 * that slot into tempUnits.tempDay.tempSlot with isEdit set, and deleting a chip removes every
 * slot with that id from all days. Closing the day drop-down runs LoadDuplicate, which adds the
 * current temp slot to the chosen day under a new id, refreshes this list and the open ManageSlots
 * window's list, and hides the selector. Loaded must run first: until it has, the fields are null
 * and every handler returns without doing anything.
 */
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UCDaySlots.xaml
    /// </summary>
    /// 
    public partial class UCDaySlots : UserControl
    {
        /// <summary>
        /// Shared editor state, read from Tag when the control loads.
        /// </summary>
        BookingSlotMain _slot;
        BookingUnits _unit;
        public UCDaySlots()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Both casts use as, so a Tag or DataContext of another type leaves the field null and
            // the click handlers then return early.
            _slot = Tag as BookingSlotMain;
            _unit = DataContext as BookingUnits;
            DayLoad();
        }

        private void chipSlotSingle_Click(object sender, RoutedEventArgs e)
        {
            // Now get the DataContext of the button
            BookingSlotSingle slot = (sender as Button).DataContext as BookingSlotSingle;

            if (_slot == null)
                return;

            if (_unit == null)
                return; // Check if DataContext is correct type

            if (slot == null)
                return;

            // The day and a copy of the clicked slot go into the shared temp day, flagged isEdit,
            // so the shared state records which slot of which day is being edited.
            _slot.tempUnits.tempDay.day = _unit.tempDay.day;
            _slot.tempUnits.tempDay.tempSlot = slot.ShallowCopy();
            _slot.tempUnits.tempDay.tempSlot.isEdit = true;


        }

        private void chipSlotSingle_DeleteClick(object sender, RoutedEventArgs e)
        {
            var clickedButton = sender as Button;
            // Now get the DataContext of the button
            BookingSlotSingle _slotSingle = (clickedButton).DataContext as BookingSlotSingle;

            if (_slot == null)
                return;

            if (_slotSingle == null)
                return;

            // Matching is by id across every day, not only this control's day, so a slot id
            // present in several days is removed from all of them.
            _slot.tempUnits.days.ForEach(a => a.slot.RemoveAll(x => x.id == _slotSingle.id));

            // RemoveAll on a List raises no collection-change notification, so the list is
            // refreshed by hand.
            listSlots.Items.Refresh();
        

        }

        /// <summary>
        /// Recursively walks up the visual tree and returns the nearest ancestor of type T, or null
        /// once the root is passed. The child itself is never tested.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
            if (parent == null)
                return null;

            T parentT = parent as T;
            if (parentT != null)
                return parentT;

            return FindVisualParent<T>(parent);
        }

        private void Duplicatebtn_Click(object sender, RoutedEventArgs e)
        {
        }

        void DayLoad()
        {
            if (_slot == null)
                return;



            // Now remove existing days (so if one day is loaded, there will be no option for duplicating to the same day)
            foreach (var _day in _slot.tempUnits.days)
            {
                // Cast throws if any drop-down item is not a ComboBoxItem. For example, with days
                // "Mon" and "Tue" loaded, the items tagged "Mon" and "Tue" are removed.
                var item = DaySelect.Items
                  .Cast<ComboBoxItem>()
                  .FirstOrDefault(item => item.Tag.ToString() == _day.day);

                if (item != null)
                    DaySelect.Items.Remove(item);
            }



            DaySelect.Items.Refresh();
        }

        private void DaySelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void LoadDuplicate()
        {
            BookingSlotMain _daySlot = new BookingSlotMain();


            _daySlot = _slot.ShallowCopy();



            if (DaySelect.SelectedValue != null)
            {
                _daySlot.tempUnits.tempDay.day = DaySelect.SelectedValue.ToString();
            }
            else
                return;


            // Next id is the highest slot id across all days plus one, or 1001 when there are no
            // slots. For example, ids 1001 and 1004 give 1005.
            int _id = _daySlot.tempUnits.days.SelectMany(x => x.slot).Count() > 0 ? _daySlot.tempUnits.days.SelectMany(x => x.slot).Max(x => x.id) + 1 : 1001;
            _daySlot.tempUnits.tempDay.tempSlot.id = _id;

            // Check the current day already contain slot(s)
            int hasSlot = _daySlot.tempUnits.days.Where(x => x.day == _daySlot.tempUnits.tempDay.day).Count();

            if (hasSlot == 0)
            {
                // All with an always-true predicate visits every match, so the last slot with the
                // new id becomes the temp slot.
                _slot.tempUnits.tempDay.slot.Where(x => x.id == _daySlot.tempUnits.tempDay.tempSlot.id).All(x =>
                {
                    _daySlot.tempUnits.tempDay.tempSlot = x;
                    return true;
                });

                _daySlot.tempUnits.tempDay.slot = new List<BookingSlotSingle>();



                // In this branch no day entry matches the chosen day, so the temp day keeps the
                // fresh empty list.
                _daySlot.tempUnits.days.Where(x => x.day == _daySlot.tempUnits.tempDay.day).All(x =>
                {
                    _daySlot.tempUnits.tempDay.slot = x.slot;
                    return true;
                });

                // A copy of the temp slot is stored before the temp slot is disposed.
                _daySlot.tempUnits.tempDay.slot.Add(_daySlot.tempUnits.tempDay.tempSlot.ShallowCopy());
                _daySlot.tempUnits.tempDay.tempSlot.Dispose();



                _daySlot.tempUnits.days.Add(_daySlot.tempUnits.tempDay.ShallowCopy());
            }
            else
            {
                // Add the duplicate slot to the existing day slot

                _daySlot.tempUnits.days.Where(x => x.day == _daySlot.tempUnits.tempDay.day).First().slot.Add(_daySlot.tempUnits.tempDay.tempSlot.ShallowCopy());
                _daySlot.tempUnits.tempDay.tempSlot.Dispose();


            }
            listSlots.Items.Refresh();




            // Only the first open ManageSlots window is refreshed. Nothing happens if none is
            // open.
            PelbeVan.Sales.Booking.ManageSlots _me = System.Windows.Application.Current.Windows.OfType<PelbeVan.Sales.Booking.ManageSlots>().FirstOrDefault();
            if (_me != null)
            {
                _me.listSlots.Items.Refresh();
            }

            DaySelect.Visibility = Visibility.Hidden;
        }

        private void DaySelect_DropDownClosed(object sender, EventArgs e)
        {
            // Duplication runs when the drop-down closes, so closing it without a selection
            // changes nothing, because LoadDuplicate returns first.
            LoadDuplicate();
        }


    }
}
