using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// A family member of the booking's customer, ticked (BookMemCheck) to count them in the booking
/// (InvoiceMainDatas.ChkfamBtn adds or removes idx in bookingX.members.fam).
/// </summary>
public partial class MembersCustomer : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>The member's id; null for a member not saved yet, which cannot be counted.</summary>
    public int? idx { get; set; }

    private bool _bookMemCheck;
    public bool BookMemCheck { get { return _bookMemCheck; } set { if (_bookMemCheck == value) { return; } _bookMemCheck = value; OnPropertyChanged(nameof(BookMemCheck)); } }
}
