using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZendeRix.Constants;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// A booked order as its card in the booking list shows it (SalesModelStatic._BookOrder): the
/// invoice it opens (InvoiceNo, BillMode, Table), its status, its lines with their booked slots
/// (Data), and the card's button states.
/// </summary>
public class BookOrders : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public string InvoiceNo { get; set; } = "";
    public BillMode BillMode { get; set; } = BillMode.Unknown;
    public string Table { get; set; } = "";
    /// <summary>The bill's status; "Disable" for a disabled booking, which opens no preview.</summary>
    public string BillStatus { get; set; } = "";

    /// <summary>The booking's lines; each line's moreDetails.bookingX.slot holds its booked slots.</summary>
    public ObservableCollection<InvoiceData> Data { get; set; } = new();

    private bool _showFinishedButton;
    public bool ShowFinishedButton { get { return _showFinishedButton; } set { if (_showFinishedButton == value) { return; } _showFinishedButton = value; OnPropertyChanged(nameof(ShowFinishedButton)); } }

    private bool _showBillDisable;
    public bool ShowBillDisable { get { return _showBillDisable; } set { if (_showBillDisable == value) { return; } _showBillDisable = value; OnPropertyChanged(nameof(ShowBillDisable)); } }

    /// <summary>False while the booking is being opened into the bill, so it is not opened twice.</summary>
    private bool _buttonEnable = true;
    public bool ButtonEnable { get { return _buttonEnable; } set { if (_buttonEnable == value) { return; } _buttonEnable = value; OnPropertyChanged(nameof(ButtonEnable)); } }
}
