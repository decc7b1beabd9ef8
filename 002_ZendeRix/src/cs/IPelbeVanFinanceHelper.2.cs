/*
 * Declares finance-side window actions: cost centres, virtual account editing, expense upload and
 * reference picking, receipts, expenses, schema credit notes, journal entries, financiers, account
 * statement bills, and cheque, receipt and expense edit history; every member returns void.
 */
using ZendeRix.Models;
using ZendeRix.VM.Finance;

namespace ZendeRix.cs;

public interface IPelbeVanFinanceHelper
{
    void ViewCostCentres();
    void EditVirtualAcc(ChartOfAccVM vm);
    void UploadDocFile(ExpenceMainModel mainModel);
    void ExpenceRefSelect(ExpenceMainModel mainModel);
    void OpenReceipt(string id, string type, string accountMode, string account);
    void OpenExpence(ExpenceMainModel expenceMain);
    /// <summary>
    /// This overload takes only an expense id, beside the one above that takes a full expense
    /// model.
    /// </summary>
    void OpenExpence(string ExpenseId);

    void OpenSchemaCreditNote(string ExpenseId);
    void OprnJournalEntry(string id);
    void Openfinancieradd(financierModel Fm);
    void AccStatementBillView(AccStatement accStatement);
    void OpenChequeHistory(SingleChequeModel obj);
    void OpenReceiptEditHistory(ReceiptReportModel obj);
    void OpenExpenceEditHistory(ExpenceReportListModel obj);
}
