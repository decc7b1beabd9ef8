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
        /// All four DataTable parameters default to null, so callers may pass fewer tables.
        /// </summary>
        Task<bool> PrintDocAllAsync_OLDMETHOD(string jsonx, string Printer, DataTable dt1 = null, bool Nprint = false,
                        DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null);
        void PrnPrint(BarcodeList _barcodeListx);
        /// <summary>
        /// Printer defaults to an empty string and printModelList to null.
        /// </summary>
        Task PrintPDFBytes(byte[] pdfBytes, string Printer = "", PrintModelList printModelList = null);
    
}
}
