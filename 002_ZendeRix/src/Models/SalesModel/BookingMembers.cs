using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// Who a booking line is for (moredetails.bookingX.members): the customer (self) and the ids of
/// the family members ticked (fam); <see cref="total"/> is their count after <see cref="CalcTotal"/>.
/// </summary>
public class BookingMembers : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool _self;
    private int _total;

    public bool self { get => _self; set { if (_self == value) return; _self = value; OnPropertyChanged(); } }
    public List<int> fam { get; set; } = new();

    [JsonIgnore]
    public int total { get => _total; private set { if (_total == value) return; _total = value; OnPropertyChanged(); } }

    /// <summary>Counts the customer (when self) and every distinct family member ticked.</summary>
    public void CalcTotal() => total = (self ? 1 : 0) + (fam?.Distinct().Count() ?? 0);
}
