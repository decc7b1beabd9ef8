/*
 * Declares PDF display from bytes, a loaded flag, two path getters, and page count and navigation,
 * with pages numbered from one.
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
