using System;
using System.Collections.Generic;

namespace ZendeRix.VM.Sales
{
    /// <summary>One rented-out item line of a rental invoice (rental out and rental returned lists).</summary>
    public class RentOutRow
    {
        /// <summary>Serial number in the list, 1-based in load order.</summary>
        public int SlNo { get; set; }
        /// <summary>Row id of the sales line.</summary>
        public int Id { get; set; }
        public string InvoiceNo { get; set; } = "";
        public DateTime Date { get; set; }
        public string CustomerId { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string ItemId { get; set; } = "";
        public string ItemName { get; set; } = "";
        public double Qty { get; set; }
        public double Bundle { get; set; }
        /// <summary>Line total.</summary>
        public double Total { get; set; }
        /// <summary>The line's share of what was paid on the invoice.</summary>
        public double PaidAmount { get; set; }
        public double Balance { get; set; }
        public bool IsPaid { get; set; }
        public string InvoiceType { get; set; } = "";
        /// <summary>Rent period unit ("D", "W", "M" ...) and the number of units rented.</summary>
        public string RentPer { get; set; } = "";
        public int RentUnits { get; set; }
        public DateTime? RentStart { get; set; }
        public DateTime? RentEnd { get; set; }
        public bool IsReturned { get; set; }
        public DateTime? ReturnDate { get; set; }
        /// <summary>Penalty charged for keeping the item past the rent end.</summary>
        public double ExceedPenalty { get; set; }
    }

    /// <summary>One rental invoice of the rental lists, with its item lines.</summary>
    public partial class RentOutInvoiceGroup : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>Whether the invoice's lines are shown (toggled from the list).</summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isExpanded;

        public int SlNo { get; set; }
        public string InvoiceNo { get; set; } = "";
        public DateTime Date { get; set; }
        public string CustomerId { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string InvoiceType { get; set; } = "";
        public List<RentOutRow> Lines { get; set; } = new();
        public double Total { get; set; }
        public double PaidAmount { get; set; }
        public double Balance { get; set; }
        public bool IsPaid { get; set; }
        public bool AllReturned { get; set; }
        /// <summary>Penalties of the returned lines.</summary>
        public double Penalty { get; set; }
        /// <summary>Latest return date of the lines.</summary>
        public DateTime? ReturnDate { get; set; }
    }
}
