using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    /// <summary>
    /// One `centralsyncactivity` log in the Central Sync report grid. Ticking a row tells the
    /// report to recount its selection.
    /// </summary>
    public class CentralSyncReportRow : INotifyPropertyChanged
    {
        private readonly CentralSyncReportVM _owner;

        public CentralSyncReportRow(CentralSyncReportVM owner) { _owner = owner; }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public int Id { get; set; }
        public int SyncId { get; set; }
        public string CentralSyncId { get; set; } = "";
        /// <summary>The central barcode prefix of this outlet (OrgRules.CentralBarcodePrefix).</summary>
        public string CentralSyncPrefix { get; set; } = "";
        /// <summary>The central id as the barcode reads it: prefix + id.</summary>
        public string CentralSyncCode => (CentralSyncPrefix ?? "") + (CentralSyncId ?? "");
        public string Table { get; set; } = "";
        public string Mode { get; set; } = "";
        public string FromName { get; set; } = "";
        public string FromBranchId { get; set; } = "";
        public DateTime? SyncTime { get; set; }
        public DateTime? StatusChange { get; set; }
        public string RefName { get; set; } = "";
        public double BuyingPrice { get; set; }
        public double SellingPrice { get; set; }
        public int LineCount { get; set; }
        public string InOut { get; set; } = "";
        public string StatusRaw { get; set; } = "";
        public string Status => StatusLabel(StatusRaw);

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
                _owner?.RecountSelection();
            }
        }

        /// <summary>Sets the tick without asking the report to recount.</summary>
        public void SetSelectedSilently(bool value)
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }

        /// <summary>The readable name of a raw status, as the report's status filter names it.</summary>
        public static string StatusLabel(string raw) => raw switch
        {
            "pending" => "Pending",
            "accept" => "Accepted",
            "reject" => "Rejected",
            _ => raw ?? ""
        };
    }
}
