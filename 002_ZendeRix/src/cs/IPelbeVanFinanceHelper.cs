/*
 * Declares a contract of finance actions that take accounting view models, records or string ids.
 * Only AddAttachments returns a value, an int; the rest return nothing, so callers get no result
 * back from them.
 */
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Finance;

namespace ZendeRix.cs
{
    public interface IPelbeVanFinanceHelper
    {
        void ViewCostCentres();
        void EditVirtualAcc(ChartOfAccVM vm);
        void UploadDocFile(ExpenceMainModel mainModel);
        void OpenDocFile(string storedPath);
        int AddAttachments(AccTransMoreDetails more);
        /// <summary>
        /// select and title are optional and default to null, so a caller may pass only the record
        /// and the edit flag.
        /// </summary>
        void ViewAttachments(AccTransMoreDetails more, bool canEdit, string? select = null, string? title = null);
        void ExpenceRefSelect(ExpenceMainModel mainModel);
        void OpenReceipt(string id, string type, string accountMode, string account);
        /// <summary>
        /// OpenExpence is overloaded, taking either an expense model or a string id, so an
        /// implementation must serve both.
        /// </summary>
        void OpenExpence(ExpenceMainModel expenceMain);
        void OpenExpence(string ExpenseId);
        void OpenSchemaCreditNote(string ExpenseId);
        void OprnJournalEntry(string id);
        void Openfinancieradd(financierModel Fm);
        void AccStatementBillView(AccStatement accStatement);
        void OpenChequeHistory(SingleChequeModel obj);
        void OpenReceiptEditHistory(ReceiptReportModel obj);
        void OpenExpenceEditHistory(ExpenceReportListModel obj);
        
    }
}
