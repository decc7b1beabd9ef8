/*
 * Shows the booking slots of a day and records the ticked ones on the current invoice. On Loaded,
 * LoadBookingDay builds a private copy of the shared booking settings as _slot and binds it to
 * CusSlots. Ticking a slot adds its from and to pair to bookingX.SlotStartDate if that pair is not
 * already there; unticking removes it. The interval box recomputes the temporary slot's end from
 * _slot. That handler needs Loaded to have run first.
 */
using MaterialDesignThemes.Wpf;
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using ZendeRix.cs;

using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeVan.UI.MainWindow
{


    public partial class UC_Book_SlotsOfDay : UserControl
    {
        /// <summary>
        /// Stays null until Loaded. If IntervalDays_TextChanged fires before then, it throws and
        /// its catch shows the error.
        /// </summary>
        private BookingSlotMain _slot;
        public UC_Book_SlotsOfDay()
        {
            InitializeComponent();

        }
        /// <summary>
        /// Works on a copy of the shared booking settings whose unit, day and slot are copied too,
        /// so edits to tempSlot stay local and do not reach the original.
        /// </summary>
        private void LoadBookingDay()
        {


            _slot = PelbevanPref._bookingMain.ShallowCopy();
            _slot.tempUnits = _slot.tempUnits.ShallowCopy();
            _slot.tempUnits.tempDay = _slot.tempUnits.tempDay.ShallowCopy();
            _slot.tempUnits.tempDay.tempSlot = PelbevanPref._bookingMain.tempUnits.tempDay.tempSlot.ShallowCopy();
            // The temporary slot starts at the current time, so the day interval counts from now.
            _slot.tempUnits.tempDay.tempSlot.from = System.DateTime.Now;
            this.CusSlots.DataContext = _slot;


        }

        private void CheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            BookingSlotSingle x = (sender as CheckBox).DataContext as BookingSlotSingle;
            ListSlotdate(x);

            PelbeVan.cs.MessageBox1.ShowS(x.from.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        public void ListSlotdate(BookingSlotSingle single)
        {
            if (single == null) return;
            if (single.isSelected)
            {

                // A slot matches only when both start and end are equal. Ticking a slot that is
                // already recorded adds nothing.
                if (InvoiceStatic._CurrentInvoice._InvoiceData.moreDetails.bookingX.SlotStartDate.Where(x => x.StartDate == single.from && x.EndDate == single.to).Count() == 0)
                {
                    InvoiceStatic._CurrentInvoice._InvoiceData.moreDetails.bookingX.SlotStartDate.Add(new SlotDateTimeVisible()
                    { EndDate = single.to, StartDate = single.from });

                }
                InvoiceStatic._CurrentInvoice._InvoiceData.moreDetails.bookingX.IsSlotVisible = true;
                // Unticking later resets neither IsSlotVisible nor allowCustomSlots.
                InvoiceStatic._CurrentInvoice.UI.allowCustomSlots = false;
            }
            else
            {
                SlotDateTimeVisible sotvisible = new SlotDateTimeVisible();
                if (InvoiceStatic._CurrentInvoice._InvoiceData.moreDetails.bookingX.SlotStartDate.Where(x => x.StartDate == single.from && x.EndDate == single.to).Count() > 0)
                {
                    // All with a predicate that always returns true visits every match, so
                    // sotvisible ends as the last matching entry. Only that one entry is removed.
                    InvoiceStatic._CurrentInvoice._InvoiceData.moreDetails.bookingX.SlotStartDate.Where(x => x.StartDate == single.from && x.EndDate == single.to).All(z => { sotvisible = z; return true; });
                    InvoiceStatic._CurrentInvoice._InvoiceData.moreDetails.bookingX.SlotStartDate.Remove(sotvisible);

                }
            }




        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadBookingDay();
        }

        private void IntervalDays_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                DateTime startDate = _slot.tempUnits.tempDay.tempSlot.from;
                // The end is the start plus the interval in days. A start of 09:00 with days = 3
                // gives an end three days later at 09:00.
                _slot.tempUnits.tempDay.tempSlot.to = startDate.AddDays(_slot.tempUnits.tempDay.tempSlot.days);
            }
            catch (Exception x)
            {
                MessageBox1.ShowE(x.Message);
            }

        }

        private void CheckBox_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            var gg = (sender as ToggleButton).DataContext;
        }
    }
}
