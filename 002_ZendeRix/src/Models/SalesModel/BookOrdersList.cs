using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZendeRix.cs;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// The booked orders listed on the booking screens (SalesModelStatic._BookOrder and the bookings
/// page): the cards loaded so far (bookData), the search they were loaded by (BookSearch), the
/// order types shown (ordertypex), and the paging flags of ReloadBookOrders.
/// </summary>
public class BookOrdersList : INotifyPropertyChanged, IDisposable
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public ObservableCollection<BookOrders> bookData { get; set; } = new();

    public BookingSearchModel BookSearch { get; set; } = new BookingSearchModel();

    /// <summary>Order types (Orderx.orderType) the list is limited to; empty shows every type.</summary>
    public List<string> ordertypex { get; set; } = new();

    /// <summary>The bill a booking card opens into.</summary>
    public InvoiceMainDatas InvoiceMain { get; set; } = new InvoiceMainDatas();

    /// <summary>True while ReloadBookOrders runs, so a second load does not start.</summary>
    public bool AlreadyLoading { get; set; }

    /// <summary>Empties the list before the next ReloadBookOrders, which then loads from the start.</summary>
    public bool clearList { get; set; }

    private bool _showMoreBtn;
    /// <summary>More booked orders may follow the ones loaded.</summary>
    public bool showMoreBtn { get { return _showMoreBtn; } set { if (_showMoreBtn == value) { return; } _showMoreBtn = value; OnPropertyChanged(nameof(showMoreBtn)); } }

    public void AddBookData(BookOrders order)
    {
        if (order == null) return;
        bookData.Add(order);
    }

    /// <summary>Loads the next page of booked orders (PelbeVanInvoiceHelper.ReloadBookOrders).</summary>
    public async void LoadBookOrderList()
    {
        await PelbeVanInvoiceHelper.ReloadBookOrders();
    }

    public BookOrdersList ShallowCopy()
    {
        return (BookOrdersList)MemberwiseClone();
    }

    /// <summary>Empties the loaded cards; the search and order types stay.</summary>
    public void Dispose()
    {
        bookData.Clear();
        showMoreBtn = false;
    }
}
