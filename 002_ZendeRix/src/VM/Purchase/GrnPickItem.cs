using System;

namespace ZendeRix.VM.Purchase
{
    /// <summary>
    /// One entry of the goods-receipt pickers: a purchase still awaiting receipt, or a saved goods
    /// receipt note, with the two lines the list shows.
    /// </summary>
    public class GrnPickItem
    {
        /// <summary>The document number (purchase InvNo or GRN number) loaded when picked.</summary>
        public string InvNo { get; set; } = "";
        public string Supplier { get; set; } = "";
        public string BillNo { get; set; } = "";
        public DateTime Date { get; set; }
        /// <summary>Number of lines on the document.</summary>
        public int Lines { get; set; }
        public double Amount { get; set; }
        /// <summary>First line of the entry (number and supplier).</summary>
        public string Title { get; set; } = "";
        /// <summary>Second line of the entry (date, bill, lines or quantity to receive).</summary>
        public string Subtitle { get; set; } = "";

        public override string ToString() => Title;
    }
}
