/*
 * Dialog for choosing a day for a booking slot. On load it removes from the combo box every day
 * already in the slot's temporary days. On confirm it gives the pending slot the next free id,
 * appends a copy of the temporary unit to the slot's data, raises GoToPelbeVanClicked and closes.
 * Both handlers return early when the slot is null.
 */
using MaterialDesignThemes.Wpf;
using MySql.Data.MySqlClient;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace PelbeVan.Sales.Booking
{
    /// <summary>
    /// Interaction logic for DaySelection.xaml
    /// </summary>
    public partial class DaySelection : Window
    {
        BookingSlotMain _slot = new BookingSlotMain();
        public DaySelection(BookingSlotMain _slotMain)
        {
            InitializeComponent();
            _slot = _slotMain.ShallowCopy();
            this.DataContext = _slot;
        }
        private void DayLoad()
        {
            if (_slot == null) return;
            foreach (BookingSlotDay _day in _slot.tempUnits.days)
            {
                // Every combo item must be a ComboBoxItem with a non-null Tag, or Cast and
                // Tag.ToString() throw.
                ComboBoxItem itemToRemove = DaySelect.Items.Cast<ComboBoxItem>().FirstOrDefault(item => item.Tag.ToString() == _day.day);
                if (itemToRemove != null)
                {
                    DaySelect.Items.Remove(itemToRemove);
                }
            }
            DaySelect.Items.Refresh();
        }
        public event EventHandler GoToPelbeVanClicked;
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (_slot == null) return;
            // The count check keeps Max away from an empty sequence, where it would throw. For
            // example, existing ids 1001 and 1004 give 1005, and no slots at all give 1001.
            int _uniqId = (_slot.tempUnits.days.Sum(x => x.slot.Count()) > 0) ? (_slot.tempUnits.days.SelectMany(x => x.slot).Max(x => x.id) + 1) : 1001;
            _slot.tempUnits.tempDay.tempSlot.id = _uniqId;
            _slot.data.Add(_slot.tempUnits.ShallowCopy());
            GoToPelbeVanClicked?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DayLoad();
        }

        private void dialogHost_DialogClosing(object sender, DialogClosingEventArgs eventArgs)
        {

            Close();

        }
    }
}
