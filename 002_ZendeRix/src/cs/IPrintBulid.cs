/*
 * Declares the printing contract: asynchronous methods that send either a JSON layout or a named
 * bill format to a printer, filled from up to four DataTables or from a table and invoice number,
 * plus a barcode-list print and a PDF-bytes print. The static usings bring nested model types such
 * as BarcodeList and PrintModelList into scope by their short names. The flags and optional tables
 * are only declared here, so what each one changes is decided by the implementing class.
 */
using static ZendeRix.Models.BarcodeModel;
using static ZendeRix.Models.PrintDesignModel;
using System.Data;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public interface IPrintBulid
    {
        Task PrintBarcodeDocAll_OLDMETHOD(string json, string Printer, DataTable dt1, bool NoPrint = false);
        /// <summary>
        /// Up to four tables can be passed; the last three are optional and default to null, the
        /// same shape as PrintCommonDocAsync and PrintAll.
        /// </summary>
        Task<bool> PrintDocAllAsync_OLDMETHOD(string jsonx, string Printer, DataTable dt1 = null, bool Nprint = false,
                        DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null);
        void PrnPrint(BarcodeList _barcodeListx);
        Task PrintPDFBytes(byte[] pdfBytes, string Printer = "", PrintModelList printModelList = null);

        Task<bool> PrintCoreBill(string Billformat, string PrinterNamex, string tableName, string invoicenox, bool Nprint = false, bool printerd = false);
        /// <summary>
        /// Unlike the other bill methods, this one can also take already-loaded invoice data and a
        /// floor printer name, both optional.
        /// </summary>
        Task<bool> PrintCoreKot(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx = null, string floorPrinter = "");
        Task PrintPurchaseBill(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, bool printerd = false);
        Task PrintLpoBill(string Billformat, string PrinterNamex, string table, string invoiceno, string supp, bool Nprint = false, bool printerd = false);
        Task PrintDayClose(string Billformat, string PrinterNamex, DataTable dt, DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null, List<DataTable> dtList = null, bool Nprint = false);
        Task<bool> PrintCommonDocAsync(string jsonx, string Printer, DataTable dt1 = null, bool Nprint = false, DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null);
        Task<bool> PrintAll(string jsonx, string Printer, DataTable dt1 = null, bool Nprint = false, DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null);
        Task PrintBarcodeDocAll(string json, string Printer, DataTable dt1, bool NoPrint = false);
        Task PrintBaracodeAll(string json, string Printer, DataTable dt1, bool NoPrint = false);
    
}
}
