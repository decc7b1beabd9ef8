using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM;

/// <summary>
/// State of the booking welcome screen (RFID check-in and check-out at the gate), kept in
/// <c>PelbevanPref._runtime.bookingWelcomeVM</c>: the card just scanned, its booking slot, the
/// bookings checked in now, and the message shown to the guest.
/// </summary>
public partial class BookingWelcomeVM : ObservableObject
{
    /// <summary>RFID card number of the last scan.</summary>
    [ObservableProperty] private string _rFID = "";

    /// <summary>Booking slot the scanned card belongs to.</summary>
    [ObservableProperty] private int _slotId;

    private DateTime _startTime;
    public DateTime startTime { get => _startTime; set => SetProperty(ref _startTime, value); }

    [ObservableProperty] private DateTime _endTime;

    /// <summary>Guest name of the last check-in.</summary>
    [ObservableProperty] private string _customerName = "";

    /// <summary>Message shown for the last scan ("Welcome", "Thank you", or why it failed).</summary>
    [ObservableProperty] private string _statusSlot = "";

    /// <summary>The last scan matched a valid slot.</summary>
    [ObservableProperty] private bool _isSlotValid;

    private bool _isOpened;
    /// <summary>True while the welcome screen is open.</summary>
    public bool isOpened { get => _isOpened; set => SetProperty(ref _isOpened, value); }

    /// <summary>Bookings checked in now (one entry per invoice).</summary>
    public ObservableCollection<InvoiceDetailsSingle> InvoiceList { get; } = new();

    /// <summary>Invoice numbers of <see cref="InvoiceList"/>.</summary>
    public ObservableCollection<string> ListInvNo { get; } = new();

    /// <summary>Booked periods of the scanned card's invoices.</summary>
    public ObservableCollection<CheckBookingTimePeriod> CheckTime { get; } = new();

    /// <summary>
    /// This PC's system id; check-ins are recorded only on the PC set as the check-in device
    /// (<c>SettingsModel._PelbevanSet.CheckIn</c>).
    /// </summary>
    public string SystemId => SettingsModel._PelbevanSet?.SystemID ?? "";

    /// <summary>Sets whether the last scan matched a valid slot.</summary>
    public void ischeckSlot(bool valid) => IsSlotValid = valid;

    /// <summary>Shows the check-in greeting.</summary>
    public void CheckinMsg() => StatusSlot = "Welcome! Check-in recorded.";

    /// <summary>Shows the check-out message.</summary>
    public void CheckoutMsg() => StatusSlot = "Thank you! Check-out recorded.";

    /// <summary>Sets the fallback message when a scan matched no slot.</summary>
    public void checkingSlot()
    {
        if (!IsSlotValid && string.IsNullOrEmpty(StatusSlot))
            StatusSlot = "Sorry, no slot available";
        OnPropertyChanged(nameof(StatusSlot));
    }

    /// <summary>Adds a checked-in booking once per invoice number.</summary>
    public void AddInvoiceDetails(InvoiceDetailsSingle detail)
    {
        if (detail == null) return;
        if (InvoiceList.Any(x => x.InvoiceNo == detail.InvoiceNo)) return;
        InvoiceList.Add(detail);
        if (!ListInvNo.Contains(detail.InvoiceNo)) ListInvNo.Add(detail.InvoiceNo);
    }

    /// <summary>Drops a checked-out booking.</summary>
    public void DeleteInvoiceList(InvoiceDetailsSingle detail)
    {
        if (detail == null) return;
        foreach (var x in InvoiceList.Where(x => x.InvoiceNo == detail.InvoiceNo).ToList())
            InvoiceList.Remove(x);
        ListInvNo.Remove(detail.InvoiceNo);
    }

    /// <summary>Tells the screen to re-read everything.</summary>
    public void inputchange()
    {
        OnPropertyChanged(string.Empty);
    }
}
