/*
 * Holds an item's extra units and its batch records with per-variant quantities. BatchDetails
 * raises change notifications only for BatchNo and Qty, and both setters skip the event when the
 * value is unchanged; its other properties change silently. ShallowCopy gives a copy whose variant
 * quantities and listeners are its own.
 */
namespace ZendeRix.Models
{
    /// <summary>
    /// A further unit of an item: FromUQC converts to ToUQC at Convert (1 box = 12 pieces), with its
    /// own barcode and price.
    /// </summary>
    public class UoMValue
    {
        public string FromUQC { get; set; } = "";
        public string ToUQC { get; set; } = "";
        /// <summary>
        /// Defaults to 1, a one-to-one factor until it is set otherwise.
        /// </summary>
        public double Convert { get; set; } = 1;
        public string BCode { get; set; } = "";
        public string Code { get; set; } = "";
        public double Price { get; set; }
        public double MRP { get; set; }
        public double VAT { get; set; }
        public double Cess { get; set; }
        public bool IsEdit { get; set; }
        public UoMValue ShallowCopy() => (UoMValue)MemberwiseClone();
    }

    /// <summary>The quantity of one variant inside a batch.</summary>
    public class BatchVariantQty
    {
        public int Idx { get; set; }
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public double Qty { get; set; }
    }

    /// <summary>A batch of an item: its number, dates, quantity and where it lies.</summary>
    public partial class BatchDetails : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        private string _batchNo = "";
        private double _qty;
        /// <summary>
        /// Because of the equality check, assigning the same batch number again raises no
        /// PropertyChanged.
        /// </summary>
        public string BatchNo { get => _batchNo; set { if (_batchNo == value) return; _batchNo = value; OnPropertyChanged(); } }
        public string BatchId { get; set; } = "";
        public DateTime? Mfg { get; set; }
        public DateTime? Exp { get; set; }
        public DateTime? ReminderDate { get; set; }
        public double Qty { get => _qty; set { if (_qty == value) return; _qty = value; OnPropertyChanged(); } }
        public string Location { get; set; } = "";
        public string LocationId { get; set; } = "";
        public string Rack { get; set; } = "";
        public List<BatchVariantQty> VariantQty { get; set; } = new();
        public BatchDetails ShallowCopy()
        {
            var copy = (BatchDetails)MemberwiseClone();
            // Each BatchVariantQty is rebuilt. MemberwiseClone alone would share the list, so
            // editing a copy's variant quantity would also change the original.
            copy.VariantQty = VariantQty.Select(v => new BatchVariantQty { Idx = v.Idx, Type = v.Type, Name = v.Name, Qty = v.Qty }).ToList();
            // MemberwiseClone copies the event's delegate, so without this the original's
            // subscribers would also hear the copy's changes.
            copy.PropertyChanged = null;
            return copy;
        }

        /// <summary>Empties the batch for the next entry.</summary>
        public void Dispose()
        {
            // BatchNo and Qty go through their setters, so they raise change events when they were
            // not already empty and zero. The other fields reset without notifying.
            BatchNo = ""; BatchId = ""; Mfg = null; Exp = null; ReminderDate = null; Qty = 0;
            Location = ""; LocationId = ""; Rack = ""; VariantQty = new();
        }

        /// <summary>The batch carries per-variant quantities.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool HasVariantQty => VariantQty != null && VariantQty.Count > 0;
    }
}
