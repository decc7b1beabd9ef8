/*
 * Holds the state behind a one-day booking chart. A shared BookingVM exposes the chosen date, the
 * loaded invoices, the selected invoice and slot, a loading flag and a horizontal offset, and each
 * of these raises PropertyChanged when set. Changing selectedDate fetches that day's bookings,
 * builds an InvoiceMainDatas with item and slot details from each row, hides slots that fall
 * outside the day and refills invList. After a load the offset moves to the leftmost slot
 * position, and Dispose resets each field.
 */
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.Data;
using ZendeRix.Models.SalesModel;
using System.ComponentModel;
using System.Printing;
using System.Linq;
using System.Runtime.CompilerServices;
using System;
using RestSharp;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.SERVICES
{
    public class BookingChartVM
    {
        public BookingChartVM() { }
        /// <summary>
        /// There is one static instance, so every user of BookingChartVM reads and writes the same
        /// booking state.
        /// </summary>
        public static BookingVM _bookingVm = new BookingVM();
        public class BookingVM : INotifyPropertyChanged, IDisposable
        {
            private DateTime _selectedDate = DateTime.Now;
            public DateTime selectedDate
            {
                get { return _selectedDate; }
                set
                {
                    // This compares the full DateTime, including the time of day. An equal value
                    // returns before any notification or reload, but the same day at another time
                    // still reloads.
                    if (_selectedDate == value) return;
                    {
                        _selectedDate = value;
                        OnPropertyChanged(nameof(selectedDate));
                        // GetBookingList is async void, so the setter returns before the new list
                        // arrives; isLoading shows when the load has finished.
                        GetBookingList();
                    }
                }
            }
            public ObservableCollection<InvoiceMainDatas> invList { get; set; } = new();

            public event PropertyChangedEventHandler? PropertyChanged;


            private InvoiceMainDatas SelectedInvoiceDtx = new InvoiceMainDatas();
            public InvoiceMainDatas _SelectedInvoiceDtx
            {
                get => SelectedInvoiceDtx;
                set { SelectedInvoiceDtx = value; OnPropertyChanged(); }
            }
            private BookingDetails SelectedSingleSlot = new BookingDetails();
            public BookingDetails _SelectedSingleSlot
            {
                get => SelectedSingleSlot;
                set { SelectedSingleSlot = value; OnPropertyChanged(); }
            }
            private bool _slotSelected;
            public bool slotSelected
            {
                get { return _slotSelected; }
                set
                {
                    _slotSelected = value;
                    OnPropertyChanged();
                }
            }
            private bool _isLoading;
            public bool isLoading
            {
                get { return _isLoading; }
                set
                {
                    _isLoading = value;
                    OnPropertyChanged();
                }
            }
            private double _HorizontalOffset;
            public double HorizontalOffset
            {
                get { return _HorizontalOffset; }
                set
                {
                    if (_HorizontalOffset == value) return;
                    _HorizontalOffset = value; OnPropertyChanged(); 
                }
            }
            public void Dispose()
            {
                // This goes through the selectedDate setter, so unless the stored value equals the
                // current instant, disposing also starts a new load for today.
                selectedDate = DateTime.Now;
                invList.Clear();
                _SelectedInvoiceDtx.Dispose();
                _SelectedSingleSlot.Dispose();
                isLoading = false;
                slotSelected = false;
                HorizontalOffset = 0;
            }
            public async void GetBookingList()
            {
                isLoading = true;
                // The start and end dates are both the selected day, formatted yyyy-MM-dd. A null
                // result leaves invList as it was, but isLoading still drops to false below.
                var dtx = await PelbeVanInvoiceHelper.getBookings(selectedDate.ToString("yyyy-MM-dd"), selectedDate.ToString("yyyy-MM-dd"), "", "", "", "", "", true);
                if (dtx != null)
                {
                    // The list is cleared only after a non-null result, so an empty result empties
                    // the chart while a null one keeps the old rows.
                    invList.Clear();
                    if (dtx.Count > 0)
                    {
                        foreach (BookingDataRow item in dtx)
                        {
                            var invMain = new InvoiceMainDatas();
                            invMain.Date = item.Date;
                            invMain.InvoiceNo = item.InvoiceNo;
                            invMain.Customerx.cosid = item.Cosid;
                            invMain.Customerx.cosname = item.CosName;
                            invMain.BillStatus = item.BillStatus;

                            ZendeRix.Constants.BillMode billMode = ZendeRix.Constants.BillMode.Bill1;
                            // When the parse fails, TryParse writes the enum's default value into
                            // billMode and replaces the preset.
                            Enum.TryParse<ZendeRix.Constants.BillMode>(item.Invoicetype, out billMode);
                            invMain.BillMode = billMode;
                            invMain.Table = item.Table;
                            // Rows from the sales_items table, in any letter case, are drawn Red;
                            // rows from any other table are drawn Teal.
                            invMain.UI.BookingColor = item.Table.ToLower() == "sales_items" ? "Red" : "Teal";
                            invMain._InvoiceData.uid = item.ItemID;
                            invMain._InvoiceData.Name = item.Item;
                            invMain._InvoiceData.price = item.Price.ToDouble();
                            invMain._InvoiceData.qty = item.Qty.ToDouble();
                            invMain._InvoiceData.disc = item.Disc.ToDouble();
                            invMain._InvoiceData.Tax = item.Vat.ToDouble();
                            invMain._InvoiceData.Bundle = item.Bundle.ToDouble();
                            if (item.Moredetails.IsValidJson())
                                invMain._InvoiceData.moreDetails = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.Models.SalesModel.SalesMoreDetails>(item.Moredetails);

                            // All is used only to visit every slot, since the lambda always
                            // returns true. A slot is hidden when its start or end falls on
                            // another calendar day, so a slot from 22:00 the evening before to
                            // 01:00 on the selected day is hidden. Nothing here sets a slot back
                            // to visible.
                            invMain._InvoiceData.moreDetails.bookingX.slot.All(x =>
                            {
                                if (x.StartDateTime.ToString("yyyy-MM-dd") != selectedDate.ToString("yyyy-MM-dd") ||
                                x.EndDateTime.ToString("yyyy-MM-dd") != selectedDate.ToString("yyyy-MM-dd"))
                                {
                                    x.ShowSlot = false;
                                }
                                return true;
                            });
                            PelbeVanInvoiceHelper.SelectCustomer(invMain, invMain.Customerx.cosid);

                            invList.Add(invMain.DeepCopy());
                        }
                    }
                }
                isLoading = false;
                // With no slots at all, Min would throw on the empty sequence, so the offset is
                // left unchanged.
                if (!invList.SelectMany(x => x._InvoiceData.moreDetails.bookingX.slot).Any()) return;
                // Min also counts hidden slots. For slots with marginLeft 240, 80 and 400, the
                // offset becomes 80.
                HorizontalOffset = invList.SelectMany(x => x._InvoiceData.moreDetails.bookingX.slot).Min(x => x.marginLeft);
            }
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
