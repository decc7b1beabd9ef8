/*
 * View contract for the print designer: it shows PDF bytes, supplies template and image paths, and
 * moves between pages numbered from one.
 */
namespace ZendeRix.VM;

public interface IPrintDesignView
{
    void ShowPdf(byte[] pdfBytes);
    bool IsLoaded { get; }
    string GetLoadTemplatePath();
    string GetImagePath();
    int PdfGetPageCount();
    int PdfGetCurrentPageOneBased();
    void PdfNavigateRelative(int pageDelta);
    void PdfGoToFirstPage();
    void PdfGoToLastPage();
    void PdfGoToPage(int oneBasedPage);
}
