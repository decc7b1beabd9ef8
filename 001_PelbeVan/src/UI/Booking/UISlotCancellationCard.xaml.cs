/*
 * Lists every booking slot across the order lines of a BookOrders and collects the dates ticked by
 * the user. On confirm it reloads the invoice, sends a cancellation SMS for the ticked dates and
 * recalculates each line's quantity and price from the slots not marked dis. It then saves the
 * invoice and cancels the CancellationTokenSource supplied by the caller. The two other buttons
 * only cancel that token source.
 */
using ZendeRix;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using Constants = ZendeRix.Constants;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UISlotCancellationCard.xaml
    /// </summary>
    public partial class UISlotCancellationCard : UserControl
    {
        /// <summary>
        /// Guard so CheckSlot fills the slot list only once; nothing in this class sets it back to
        /// false.
        /// </summary>
        private bool Refresh;
        InvoiceMainDatas invoiceMain = new InvoiceMainDatas();
        private BookOrders bookOrders;
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Holds the Tag values of the ticked check boxes, without duplicates; only these dates are
        /// sent in the cancellation SMS.
        /// </summary>
        private List<string> _selectDate = new List<string>();
        private List<BookingDetails> _slotList = new List<BookingDetails>();
        public UISlotCancellationCard(BookOrders _bookOrders, CancellationTokenSource _cancellationTokenSource)
        {
            this.bookOrders = _bookOrders;
            this.cancellationTokenSource = _cancellationTokenSource;
            this.DataContext = this.bookOrders;
            InitializeComponent();

        }
        private void CheckSlot()
        {
            cs.MessageBox1.ShowI(Refresh.ToString(),"", 2);
            if (!Refresh)
            {
                Refresh = true;
                _slotList.Clear();
                // Flattens the slots of every order line into one list, so a line with several
                // slots gives several rows.
                _slotList = (from x in bookOrders.Data
                             from slot in x.moreDetails.bookingX.slot
                             select slot).ToList();
                listItems.ItemsSource = _slotList;
                listItems.Items.Refresh();
                Refresh = true;

            }



        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            CheckSlot();
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Holds each line's count of remaining slots and is reused on every pass of the loop.
            double UnitPrice;
            invoiceMain.InvoiceNo = bookOrders.InvoiceNo;
            invoiceMain.BillMode = bookOrders.BillMode;
            invoiceMain.Table = bookOrders.Table;
            // The invoice is loaded by number, bill mode and table first; its lines are then
            // replaced with the booking's own lines below.
            await invoiceMain.LoadInvoice();

            if (_selectDate.Count > 0)
            {
                // The SMS goes out only when a date is ticked, and before any price is
                // recalculated.
                await ZendeRix.cs.PelbeVanInvoiceHelper.BookingCancellationSMS(invoiceMain, _selectDate);

            }

            invoiceMain.Data = bookOrders.Data;
            
            foreach (var od in invoiceMain.Data)
            {
                // Per-unit price: a price of 300 with Bundle 3 gives 100, while a Bundle of 1 or
                // less keeps the price as it is.
                var UnitPrice1 = (od.Bundle > 1 ? od.price / od.Bundle : od.price);

                
                // Counts this line's own slots not cancelled, so each line gets its own count.
                // E.g. 3 slots with 1 checked gives 2, and a unit price of 100 becomes 200.
                UnitPrice = (from slot in od.moreDetails.bookingX.slot
                             where !slot.dis
                             select slot).Count();
                
                // When every slot of this line is cancelled, Bundle is left unchanged and the price
                // below becomes 0; the bill is disabled only when no line keeps a slot.
                if (UnitPrice == 0)
                {
                    if (!invoiceMain.Data.Any(x => x.moreDetails.bookingX.slot.Any(s => !s.dis)))
                    {
                        invoiceMain.BillStatus = "Disable";
                        bookOrders.ShowBillDisable = true;
                    }
                }
                else
                {
                    // The line's quantity becomes its number of remaining slots.
                    od.Bundle = UnitPrice;

                }
                od.price = UnitPrice1 * UnitPrice;

            }
            // Setting editing here skips the next date check, which needs editing to be false.
            // Only a converted order can prompt for a date change.
            invoiceMain.editing = true;
            
            // An empty line list asks for confirmation first. No stops without saving; any other
            // answer continues.
            if (invoiceMain.Data.Any() != true)
            {
                switch (await ZendeRix.cs.MessageBox2.GetService().ShowMD("Are you sure want continue?", "Items list is empty!", Constants.MessageBoxButton.YesNo,
                            Constants.MessageBoxImage.Warning))
                {
                    case Constants.MessageBoxResult.No:
                        invoiceMain.IsSaving = false;
                        return; // Stop the sale
                }
            }
            if (invoiceMain.editing == false && invoiceMain.invDate != DateTime.Today)
            {
                switch (await ZendeRix.cs.MessageBox2.GetService().ShowMD($"The {invoiceMain.BillMode} date is not today's date.\n Do you want to change the invoice date to today's date?",
                            "Date Mismatch", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question))
                {
                    case Constants.MessageBoxResult.Yes:
                        invoiceMain.invDate = DateTime.Today;
                        invoiceMain.dateChange = true;
                        break;
                    default:

                        break;
                }
            }
            if (invoiceMain.convertedFromOrder && invoiceMain.invDate != DateTime.Today)
            {
                switch (await ZendeRix.cs.MessageBox2.GetService().ShowMD($"The {invoiceMain.BillMode} date is not today's date.\n Do you want to change the invoice date to today's date?",
                            "Date Mismatch", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question))
                {
                    case Constants.MessageBoxResult.Yes:
                        invoiceMain.invDate = DateTime.Today;
                        invoiceMain.dateChange = true;
                        break;
                    default:

                        break;
                }
            }
            // Saved without printing, and the token source is cancelled only after the save
            // finishes.
            await ZendeRix.cs.PelbeVanInvoiceHelper.SaveInvoice(invoiceMain, print: false);
            
            cancellationTokenSource.Cancel();
            cs.MessageBox1.ShowS("Cancelled Slot","", 2);
        }

        /// <summary>
        /// Cancels the shared token source without saving anything.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Each check box's Tag is read as a date string. Ticking adds it once and unticking
        /// removes it.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as CheckBox).IsChecked == true) 
            {

                if(!_selectDate.Contains((sender as CheckBox).Tag.ToString()))
                _selectDate.Add((sender as CheckBox).Tag.ToString());
            }
            else
            {
                _selectDate.Remove((sender as CheckBox).Tag.ToString());
            }
            
           
            
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            this.cancellationTokenSource.Cancel();
        }
    }
}
