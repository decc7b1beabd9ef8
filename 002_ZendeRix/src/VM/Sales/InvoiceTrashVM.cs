/*
 * Holds a nullable date range that starts at today, and the rows of the trashed-invoice list.
 * Trashlist has a public setter, so it can be filled in place or swapped, but swapping it raises
 * no change notification.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Sales
{
    /// <summary>The deleted (trashed) invoices of a period.</summary>
    public partial class InvoiceTrashVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime? FromDate { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime? ToDate { get; set; } = DateTime.Today;

        public ObservableCollection<TrashRow> Trashlist { get; set; } = new();

        /// <summary>
        /// One trashed invoice as a list row; the lower-case property names are the binding paths
        /// and must be used exactly as they stand.
        /// </summary>
        public class TrashRow
        {
            public int Slno { get; set; }
            public string invoice { get; set; } = "";
            public string mode { get; set; } = "";
            public DateTime invoiceDate { get; set; }
            public string customer { get; set; } = "";
            public string method { get; set; } = "";
            public double subTotal { get; set; }
            public double discount { get; set; }
            public double taxAmd { get; set; }
            public double total { get; set; }
        }
    }
}
