using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Services
{
    /// <summary>
    /// The bookings page: the booked orders found by its search (PelbeVanInvoiceHelper.LoadBookings
    /// fills bookData from BookSearch), with the progress shown while they load. It is a
    /// BookOrdersList, so the bookings report reads it as one.
    /// </summary>
    public class BookingsWdVM : BookOrdersList
    {
        public BookingsWdVM() { }

        /// <summary>Starts from a copy of another list: its cards, search and order types.</summary>
        public BookingsWdVM(BookOrdersList list)
        {
            if (list == null) return;
            bookData = list.bookData;
            BookSearch = list.BookSearch;
            ordertypex = list.ordertypex;
            InvoiceMain = list.InvoiceMain;
        }

        private bool _showProgressBar;
        public bool ShowProgressBar { get { return _showProgressBar; } set { if (_showProgressBar == value) { return; } _showProgressBar = value; OnPropertyChanged(nameof(ShowProgressBar)); } }

        private double _progressValue;
        /// <summary>Rows loaded so far, in percent.</summary>
        public double ProgressValue { get { return _progressValue; } set { if (_progressValue == value) { return; } _progressValue = value; OnPropertyChanged(nameof(ProgressValue)); } }
    }
}
