/*
 * Carries one booked sales line from its reader to whatever shows or totals it. It has no logic of
 * its own, and every property starts as "", so none is ever null. Amounts, quantities, taxes and
 * times are all text, so any caller that adds or compares them must parse them first.
 */
namespace ZendeRix.cs
{
    /// <summary>
    /// One booked sales line as <see cref="PelbeVanInvoiceHelper.getBookings"/> reads it; every column is
    /// kept as text and a NULL column reads as "".
    /// </summary>
    public class BookingDataRow
    {
        public string ItemID { get; set; } = "";
        public string Date { get; set; } = "";
        public string InvoiceNo { get; set; } = "";
        public string Item { get; set; } = "";
        /// <summary>
        /// Price, Qty, Disc and Vat, like the other numeric columns below, may hold "" for a NULL
        /// column. double.Parse throws on an empty string, so use TryParse or a default instead.
        /// </summary>
        public string Price { get; set; } = "";
        public string Qty { get; set; } = "";
        public string Disc { get; set; } = "";
        public string Vat { get; set; } = "";
        public string Bundle { get; set; } = "";
        public string Refinvoice { get; set; } = "";
        public string CosName { get; set; } = "";
        public string Cosid { get; set; } = "";
        public string BillStatus { get; set; } = "";
        public string Moredetails { get; set; } = "";
        public string Slot { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Code { get; set; } = "";
        public string Ccc { get; set; } = "";
        public string Time { get; set; } = "";
        public string Table { get; set; } = "";
        public string Invoicetype { get; set; } = "";
        public string Alias { get; set; } = "";
        public string IGST { get; set; } = "";
        public string SGST { get; set; } = "";
        public string Tx { get; set; } = "";
        public string Mrp { get; set; } = "";
        public string Qtyin { get; set; } = "";
        public string Id { get; set; } = "";
        public string Wholesale { get; set; } = "";
        /// <summary>
        /// Start and End are text as well; parse them before comparing them as times, because
        /// string order need not match time order.
        /// </summary>
        public string Start { get; set; } = "";
        public string End { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
