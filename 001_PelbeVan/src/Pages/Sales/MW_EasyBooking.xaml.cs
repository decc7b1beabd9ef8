/*
 * Backs a booking page: on load it makes sure a booking unit is selected and lists service items,
 * and each change of calendar dates rebuilds the booking's selected dates and available slots for
 * the selected unit. The item search box reruns the same service search with its own text. Every
 * step works through the InvoiceMainDatas held in DataContext, and AvailableSlots depends on the
 * unit selection that SelectDefaultUnit sets up.
 */
using PelbeVan.ViewModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;

namespace PelbeVan.Pages.Sales
{
    /// <summary>
    /// Interaction logic for MW_EasyBooking.xaml
    /// </summary>
    public partial class MW_EasyBooking : Page
    {
        public MW_EasyBooking()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A unit is selected first so that a later AvailableSlots call has a unit to read.
            // Empty search text then lists service items with no filter.
            SelectDefaultUnit();
            ZendeRix.cs.PelbeVanInvoiceHelper.ItemNameSearch((DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).ItemSearchVM, "", ItemsType.service);
        }

        private void calBooking_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            AvailableSlots();
        }

        /// <summary>
        /// Both lists are cleared before any check, so with no unit selected or no calendar dates
        /// the booking keeps no dates and no slots, and SetAvailableSlot is not reached.
        /// </summary>
        public async void AvailableSlots()
        {
            (this.DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas)._InvoiceData.moreDetails.bookingX.SelectedDates.Clear();
            (this.DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas)._InvoiceData.moreDetails.bookingX.availableDays.Clear();
            if ((this.DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).UI.bkMain.data.Where(x => x.isSelected == true).Any())
            {
                (this.DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas)._InvoiceData.moreDetails.bookingX.unit = (this.DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).UI.bkMain.data.Where(x => x.isSelected == true).First().id;
            }
            else
                return;
            if (this.calBooking.SelectedDates == null)
                return;
            foreach (var day in this.calBooking.SelectedDates)
            {
                (this.DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas)._InvoiceData.moreDetails.bookingX.SelectedDates.Add(day);
                // The shared temp slot gets the picked day at the current clock time and lasts one
                // hour: at 14:30:05 it runs from 14:30:05 to 15:30:05 that day. With several days
                // picked, each pass overwrites it and the last day stays.
                if ((this.DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).UI.allowCustomSlots)
                {
                    ZendeRix.Models.Sealed.PelbevanPref._bookingMain.tempUnits.tempDay.tempSlot.from = new DateTime(day.Year, day.Month, day.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                    ZendeRix.Models.Sealed.PelbevanPref._bookingMain.tempUnits.tempDay.tempSlot.to = new DateTime(day.Year, day.Month, day.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second).AddHours(1);
                }

            }
            await (this.DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas)._InvoiceData.moreDetails.bookingX.SetAvailableSlot();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ZendeRix.cs.PelbeVanInvoiceHelper
                .ItemNameSearch((DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).ItemSearchVM, txtBookPackageSearch.Text, ZendeRix.Constants.ItemsType.service);
        }

        /// <summary>
        /// An existing selection is left alone. With an empty unit list nothing is selected, and
        /// AvailableSlots then returns early.
        /// </summary>
        private void SelectDefaultUnit()
        {
            if ((DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).UI.bkMain.data.Any())
            {
                if (!(DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).UI.bkMain.data.Where(x => x.isSelected == true).Any())
                {
                    (DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).UI.bkMain.data.First().isSelected = true;
                }
            }
        }
    }
}
