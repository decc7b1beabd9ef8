using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One seat on a restaurant floor plan (a table "T1", majlis "M1", hut "H1" or a seat of a
    /// named row): its id and shown name, and on the POS screen whether it is picked for the bill
    /// (isReserved), the running orders and KOTs on it and its flyout state. Made from the
    /// floor's counts; not stored.
    /// </summary>
    public partial class SingleTable : ObservableObject
    {
        [ObservableProperty] public partial string TableId { get; set; } = "";
        [ObservableProperty] public partial string TableName { get; set; } = "";
        /// <summary>The id of the floor the seat is on (SingleFloor.Id as text).</summary>
        [ObservableProperty] public partial string FloorId { get; set; } = "";
        /// <summary>Table, Majlis, Hut or the row name.</summary>
        [ObservableProperty] public partial string TableType { get; set; } = "";
        /// <summary>The GalnoRio QR label of the seat ("" = not linked).</summary>
        [ObservableProperty] public partial string GalnorioRef { get; set; } = "";

        [ObservableProperty] public partial bool isReserved { get; set; }
        [ObservableProperty] public partial bool isSelected { get; set; }
        [ObservableProperty] public partial bool OpenFlyout { get; set; }
        [ObservableProperty] public partial bool OfferAddToOrder { get; set; }
        [ObservableProperty] public partial string OrderMsg { get; set; } = "";
        /// <summary>The table service state shown on the seat (TableServiceHelper: status, since when, by whom).</summary>
        [ObservableProperty] public partial string ServiceStatus { get; set; } = "";
        [ObservableProperty] public partial DateTime? ServiceSince { get; set; }
        [ObservableProperty] public partial string ServiceByName { get; set; } = "";
        /// <summary>The running orders on the seat and their KOT numbers.</summary>
        public ObservableCollection<string> OrderNo { get; set; } = new();
        public ObservableCollection<string> KOT { get; set; } = new();

        /// <summary>The name shown: the custom name where one is set, else the id.</summary>
        public string DisplayName => string.IsNullOrWhiteSpace(TableName) ? TableId : TableName;

        partial void OnTableNameChanged(string value) => OnPropertyChanged(nameof(DisplayName));

        public SingleTable ShallowCopy() => (SingleTable)MemberwiseClone();

        public override string ToString() => DisplayName;
    }
}
