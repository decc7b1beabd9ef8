/*
 * Loads the bookings for one date into a timeline list and tracks which invoice row and slot the
 * user picked. BookingChartVM only holds a static BookingVM, created when the type is first used,
 * whose constructor starts a load for the current moment. Each change of selectedDate starts
 * GetBookingList. It maps every returned row into an InvoiceMainDatas, hides slots that do not
 * both start and end on that date, fetches the customer, and finally scrolls HorizontalOffset to
 * the leftmost slot. A version counter lets a newer load cut off an older one that is still
 * awaiting its queries.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.SalesModel;
using System.Windows.Input;
using Newtonsoft.Json;

namespace ZendeRix.VM.Services
{
    public class BookingChartVM
    {
        /// <summary>
        /// Shared single instance; the slot command writes to this object rather than to the
        /// instance it was read from.
        /// </summary>
        public static BookingChartVM.BookingVM _bookingVm = new BookingChartVM.BookingVM();

        public class BookingVM : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public BookingVM() //constructor
            {
                // The returned task is not awaited, so the constructor finishes before any rows
                // arrive.
                GetBookingList();
            }
            public ObservableCollection<InvoiceMainDatas> invList { get; set; } = new ObservableCollection<InvoiceMainDatas>();
            /// <summary>
            /// Raised by each GetBookingList call, and a load whose captured number no longer
            /// matches stops before touching invList. For example, if loads 1 and 2 start and load
            /// 1 then resumes, it sees 1 != 2 and returns.
            /// </summary>
            private int _loadVersion;
            private DateTime _selectedDate = DateTime.Now;
            public DateTime selectedDate
            {
                get { return this._selectedDate; }
                set
                {
                    // Compares the full DateTime, time of day included, so choosing the same day
                    // at a different time still reloads.
                    if (this._selectedDate == value) return;
                    this._selectedDate = value;
                    OnPropertyChanged(nameof(BookingVM.selectedDate));
                    GetBookingList();
                }
            }
            private InvoiceMainDatas SelectedInvoiceDtx { get; set; } = new InvoiceMainDatas();
            public InvoiceMainDatas _SelectedInvoiceDtx
            {
                get => SelectedInvoiceDtx;
                set
                {
                    SelectedInvoiceDtx = value;
                    OnPropertyChanged(nameof(_SelectedInvoiceDtx));
                }
            }
            private BookingDetails SelectedSingleSlot { get; set; } = new BookingDetails();
            public BookingDetails _SelectedSingleSlot
            {
                get => SelectedSingleSlot;
                set
                {
                    SelectedSingleSlot = value;
                    OnPropertyChanged(nameof(_SelectedSingleSlot));
                }
            }

            private bool _slotSelected = false;
            public bool slotSelected
            {
                get { return this._slotSelected; }
                set
                { this._slotSelected = value; OnPropertyChanged(nameof(BookingVM.slotSelected)); }
            }

            private bool _isLoading = false;
            public bool isLoading
            {
                get { return this._isLoading; }
                set { this._isLoading = value; OnPropertyChanged(nameof(BookingVM.isLoading)); }
            }
            private double _HorizontalOffset;
            public double HorizontalOffset
            {
                get { return _HorizontalOffset; }
                set
                {
                    // Skips the change notification when the offset is unchanged, so repeated
                    // scrolls to the same margin raise nothing.
                    if (_HorizontalOffset == value)
                        return;
                    _HorizontalOffset = value; OnPropertyChanged(nameof(HorizontalOffset));
                }
            }
            /// <summary>
            /// Resets the view-model to its starting values instead of releasing resources. Setting
            /// selectedDate first starts a new load through its setter. The Clear below runs while
            /// that load awaits its query, so the list can fill again when the load returns.
            /// </summary>
            public void Dispose()
            {
                this.selectedDate = DateTime.Now;
                this.invList.Clear();
                this._SelectedInvoiceDtx.Dispose();
                this._SelectedSingleSlot.Dispose();
                this.isLoading = false;
                this.slotSelected = false;
                this.HorizontalOffset = 0;
            }
            /// <summary>
            /// Each read of these properties builds a new command instance.
            /// </summary>
            [JsonIgnore] public ICommand ViewBookingBtn => new RelayCommand(ViewBookingClick);
            [JsonIgnore] public ICommand UCBookingTimelineRow_MouseLeftBtn => new RelayCommand<InvoiceMainDatas>(UCBookingTimelineRow_MouseLeftClick);
            [JsonIgnore] public ICommand SlotBtn => new RelayCommand<BookingDetails>(SlotClick);

            private void SlotClick(BookingDetails obj)
            {

                // Cleared first so that a null slot or a missing invoice leaves slotSelected
                // false; it becomes true only when both are set.
                _bookingVm.slotSelected = false;
                _bookingVm._SelectedSingleSlot = obj;

                if (_bookingVm._SelectedSingleSlot == null)
                {
                    return;
                }

                if (_bookingVm._SelectedInvoiceDtx == null)
                {
                    return;
                }

                _bookingVm.slotSelected = true;
            }

            private void UCBookingTimelineRow_MouseLeftClick(InvoiceMainDatas invoiceData)
            {
                if (invoiceData == null)
                {
                    return;
                }

                // Rows with no slots leave the scroll position as it is.
                if (invoiceData._InvoiceData.moreDetails.bookingX.slot.Any() == false)
                {
                    return;
                }
                // Scrolls to the row's earliest slot: slots at marginLeft 120 and 40 give an
                // offset of 40.
                var marginLeft = invoiceData._InvoiceData.moreDetails.bookingX.slot.Min(x => x.marginLeft);
                HorizontalOffset = marginLeft;
            }

            private void ViewBookingClick(object? obj)
            {
                if (_SelectedInvoiceDtx == null)
                {
                    return;
                }
                // Opens the preview by the selected row's invoice number and source table.
                PelbeVanHelper2.GetService().OpenInvPreview(_SelectedInvoiceDtx.InvoiceNo, "", _SelectedInvoiceDtx.Table);
            }

            public async Task GetBookingList()
            {
                // Set before the version bump. Only a load that runs to the end clears it, so a
                // superseded load leaves that to the newer one.
                isLoading = true;
                var loadVersion = ++_loadVersion;

                // The same yyyy-MM-dd string is passed as both ends of the range, so only that one
                // day is requested.
                var getBookingList_A = await PelbeVanInvoiceHelper.getBookings(selectedDate.ToString("yyyy-MM-dd"), selectedDate.ToString("yyyy-MM-dd"), "", "", "", "", "", true);
                if (loadVersion != _loadVersion) return;
                // Cleared only after the version check, so a superseded load never empties rows
                // that a newer load is filling.
                invList.Clear();
                if (getBookingList_A != null && getBookingList_A.Count > 0)
                {
                    foreach (var row in getBookingList_A)
                    {
                        var _invoiceDt = new InvoiceMainDatas();
                        _invoiceDt.Date = row.Date;
                        _invoiceDt.InvoiceNo = row.InvoiceNo;
                        _invoiceDt.Customerx.cosid = row.Cosid;
                        _invoiceDt.Customerx.cosname = row.CosName;
                        _invoiceDt.BillStatus = row.BillStatus;
                        Constants.BillMode _BilllMode = Constants.BillMode.Unknown;
                        Enum.TryParse(row.Invoicetype, out _BilllMode);
                        _invoiceDt.BillMode = _BilllMode;

                        _invoiceDt.Table = row.Table;
                        // Matches case-insensitively through ToLower: rows from "sales_items" are
                        // Red, and any other table gives Teal.
                        _invoiceDt.UI.BookingColor = row.Table.ToLower() == "sales_items" ? "Red" : "Teal";
                        _invoiceDt._InvoiceData.uid = row.ItemID;
                        _invoiceDt._InvoiceData.Name = row.Item;
                        _invoiceDt._InvoiceData.price = ZendeRixHelper.ToDouble(row.Price);
                        _invoiceDt._InvoiceData.Tax = ZendeRixHelper.ToDouble(row.Vat);
                        _invoiceDt._InvoiceData.Bundle = ZendeRixHelper.ToDouble(row.Bundle);
                        _invoiceDt._InvoiceData.qty = ZendeRixHelper.ToDouble(row.Qty);
                        _invoiceDt._InvoiceData.DiscountPerOnTaxable = ZendeRixHelper.ToDouble(row.Disc); //not value base disc ,percent wise

                        // Invalid JSON keeps the default moreDetails of the new InvoiceMainDatas,
                        // whose slot list the code below then reads.
                        if (ZendeRixHelper.IsValidJson(row.Moredetails))
                        {
                            _invoiceDt._InvoiceData.moreDetails = Newtonsoft.Json.JsonConvert.DeserializeObject<SalesMoreDetails>(row.Moredetails);
                        }

                        // All serves as a loop here: the lambda always returns true, so every slot
                        // is visited. A slot from 23:00 on the selected date to 01:00 the next day
                        // has a different end date and is hidden.
                        _invoiceDt._InvoiceData.moreDetails.bookingX.slot.All(x =>
                        {
                            if (x.StartDateTime.ToString("yyyy-MM-dd") != selectedDate.ToString("yyyy-MM-dd") || x.EndDateTime.ToString("yyyy-MM-dd") != selectedDate.ToString("yyyy-MM-dd"))
                            {
                                x.ShowSlot = false;
                            }
                            return true;
                        });
                        await PelbeVanInvoiceHelper.SelectCustomer(_invoiceDt, _invoiceDt.Customerx.cosid);
                        // Checked again after every per-row await, so an older load stops adding
                        // rows once a newer one has started.
                        if (loadVersion != _loadVersion) return;

                        invList.Add(_invoiceDt.DeepCopy());
                    }
                }
                isLoading = false;

                // Returns with HorizontalOffset unchanged when no row has any slot.
                if (invList.SelectMany(x => x._InvoiceData.moreDetails.bookingX.slot).Any() == false)
                {
                    return;
                }

                // Takes the smallest marginLeft across all rows, hidden slots included, since
                // ShowSlot is not filtered here.
                HorizontalOffset = invList.SelectMany(x => x._InvoiceData.moreDetails.bookingX.slot).Min(x => x.marginLeft);
            }
        }//BookingVM
    }//BookingChartVM
}
