namespace ZendeRix.cs
{
    /// <summary>
    /// One pending row of the `print_queue` table as PrintQueueHelper claims and prints it.
    /// TemplateJson and FloorNo come out of the row's moredetails.
    /// </summary>
    public class PrintQueueModel
    {
        public int Id { get; set; }
        public int PrinterID { get; set; }
        public string JobType { get; set; } = "";
        public string RefTable { get; set; } = "";
        public string RefInvoiceNo { get; set; } = "";
        public string RefMode { get; set; } = "";
        public string BillFormat { get; set; } = "";
        public string Category { get; set; } = "";
        public int Attempts { get; set; }
        /// <summary>The machine that queued the job; template requests go back to it.</summary>
        public string RequestedByPC { get; set; } = "";
        public string LocalPrinterName { get; set; } = "";
        public string TemplateJson { get; set; } = "";
        public string FloorNo { get; set; } = "";
    }
}
