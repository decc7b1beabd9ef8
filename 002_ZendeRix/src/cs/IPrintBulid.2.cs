/*
 * Declares print entry points: JSON-driven document and barcode printing over DataTables,
 * barcode-list printing, and sending PDF bytes to a printer.
 */
using ZendeRix.Models.BarcodeModel;
using ZendeRix.Models.PrintDesignModel;
using System.Data;

namespace ZendeRix.cs;

public interface IPrintBulid
{    
    Task PrintBarcodeDocAll_OLDMETHOD(string json, string Printer, System.Data.DataTable dt1, bool NoPrint = false);   
    /// <summary>
    /// Takes up to four optional DataTables and returns a bool result.
    /// </summary>
    Task<bool> PrintDocAllAsync_OLDMETHOD(string jsonx, string Printer, DataTable? dt1 = null, bool Nprint = false, DataTable? dt2 = null, DataTable? dt3 = null, DataTable? dt4 = null);
    void PrnPrint(BarcodeList _barcodeListx);    
    Task PrintPDFBytes(byte[] pdfBytes, string Printer = "",PrintModelList printModelList=null);
}
