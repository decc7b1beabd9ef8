using ZendeRix;
using ZendeRix.Models;
using System;
using System.Windows.Controls;
using System.Windows;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UC_Book_SlotsOfDay.xaml
    /// </summary>
    public partial class UC_Book_SlotsOfDay : UserControl
    {
        BookingSlotMain _slot;
        public UC_Book_SlotsOfDay()
        {
            InitializeComponent();
        }
        /// <summary>
        /// This runs on every Loaded, so each reload resets the slot start to the current time.
        /// </summary>
        void LoadBookingDay()
        {
            // The copy is what gets bound; its unit, day and slot are copied too, so the start-time
            // change below lands on _slot, not on PelbevanPref._bookingMain itself.
            _slot = PelbevanPref._bookingMain.ShallowCopy();
            _slot.tempUnits = _slot.tempUnits.ShallowCopy();
            _slot.tempUnits.tempDay = _slot.tempUnits.tempDay.ShallowCopy();
            _slot.tempUnits.tempDay.tempSlot = PelbevanPref._bookingMain.tempUnits.tempDay.tempSlot.ShallowCopy();
            _slot.tempUnits.tempDay.tempSlot.from = DateTime.Now;
            CusSlots.DataContext = _slot;


        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadBookingDay();
        }
    }
}
