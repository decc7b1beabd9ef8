/*
 * Declares a contract of sales and invoice actions, most of which take the bill as an
 * InvoiceMainDatas or a line as an InvoiceData. Awaitable members that return Task<bool> or
 * Task<double> hand the caller an outcome after the task finishes, while the void members report
 * nothing back. The UPI QR and POS pay dialogs each come as a show and close pair. ShowSalesWindow
 * is overloaded to take either a bill or a window type.
 */
using ZendeRix.Constants;
using ZendeRix.Helper.Geidea;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.Zomato;
using ZendeRix.VM;
using ZendeRix.VM.Sales;
using System.Threading.Tasks;


namespace ZendeRix.cs
{
    public interface IPelbeVanInvoiceHelper
    {
        void SplitInvoice(BillMode _billMode, string tbMainInvNo, string _table);
        /// <summary>
        /// Unlike the other awaitable members, this yields a double, so the caller gets a number
        /// back.
        /// </summary>
        Task<double> ShowZeroPrice(InvoiceData _InvoiceData);
        Task<bool> ShowIngredientStock(InvoiceData _InvoiceData);
        /// <summary>
        /// Both password members yield a bool, which the caller awaits before going on.
        /// </summary>
        Task<bool> ShowManagerPassword();
        Task<bool> ShowSyncPassword();
        /// <summary>
        /// totalDisc is a required flag, and uniqueId may be left out.
        /// </summary>
        Task ShowDiscount(InvoiceMainDatas _InvoiceDtx, bool totalDisc, string uniqueId = "");
        Task ShowPriceChange(InvoiceMainDatas _InvoiceDtx, InvoiceData _InvoiceData);
        Task<bool> SendInvoiceUPIQr(InvoiceMainDatas _InvoiceDtx, string mobileNumber);
        Task<GeideaHppResult> ShowGeideaCheckoutAsync(string sessionId, string hppScriptUrl);
        Task<bool> OpenSubScriptionEditWindow(InvoiceData _InvoiceData);
        /// <summary>
        /// parent and stock are optional and default to null. stock is a nullable double, so null
        /// stays distinct from zero.
        /// </summary>
        Task<bool> OpenRentalEditWindow(InvoiceData _InvoiceData, InvoiceMainDatas? parent = null, double? stock = null);
        Task ReturnInvoice(InvoicePreviewVM VM);
        Task<bool> ShowReturnPay(InvoiceMainDatas _InvoiceDtx);
        void OpenZomatoOrder(ZomAllOrderData data);
        void OpenZomatoHistoryOrder(string orderId);
        /// <summary>
        /// Takes the platform and an int count together, so one call carries both values.
        /// </summary>
        void ShowEcomUnattendedAlert(EcomWebLoads platform, int count);
        void AddEcomUnattended(EcomUnattendedHelper.UnattendedOrder order);
        void ShowHoldInvoices(InvoiceMainDatas _InvoiceDtx);
        void ShowBalanceWindow(InvoiceMainDatas _InvoiceDtx);
        void ShowInvoiceMoreOptions(InvoiceMainDatas _InvoiceDtx);
        void OpenInvoiceSearch();
        void ShowItemMoreDetails(InvoiceMainDatas _InvoiceDtx, InvoiceData invoiceData);
        void OnWhatsAppOrder(WhatsAppMessageResp orderDetails);
        void ShowItemSearch(InvoiceMainDatas invoiceDtx);
        void ShowEstimatePayment(InvoiceMainDatas invoiceDtx);
        void ShowOrderPayment(InvoiceMainDatas invoiceDtx);
        void ShowAddCustAddress(InvoiceMainDatas invoiceDtx);
        void ShowSplitPayment(InvoiceMainDatas invoiceDtx);
        void ShowBookingList(InvoiceMainDatas invoiceDtx);
        void ShowBookingPayment(InvoiceMainDatas invoiceDtx);
        void ShowOrderDetails(InvoiceMainDatas invoiceDtx);
        Task ShowDeliveryBoySelect(InvoiceMainDatas invoiceDtx);
        void ShowSplitOrder(InvoiceMainDatas invoiceDtx);
        void ShowBookingSlotCancel(BookOrders bookOrders);
        void ShowCustomerSearchDialog(InvoiceMainDatas invoiceDtx);
        void ShowJobCardPayment(InvoiceMainDatas invoiceDtx);
        void ChangeJobCardAgent(InvoiceMainDatas invoiceDtx);
        Task ShowPrevInvoicePrint(InvoiceMainDatas invoiceDtx, BillMode BillMode);
        void JobCardStatus();
        void KDS();
        void ShowReprint();
        /// <summary>
        /// Takes a whole sequence of invoices in one call, unlike ShowReprint, which takes none.
        /// </summary>
        void ShowBulkReprint(IEnumerable<InvoiceReportSingle> invoices);
        void OpenSalesVatPreview(SalesTaxReportVM VM);
        void OpenSelectPrintOption(string sql, string InvoiceNo);
        void OpenJobCardOptions(OptionsList oplist);
        /// <summary>
        /// onCreated is an optional callback that takes a string and defaults to null, so callers
        /// may omit it.
        /// </summary>
        void Openjobhead(System.Action<string>? onCreated = null);
        void OpenWhatsAppSend(InvoicePreviewVM VM);
        void OpenOrderDetailsEdit(InvoicePreviewVM VM);
        void ShowItemDescription(InvoiceData invoice);
        /// <summary>
        /// Returns bool?, so a caller must handle null as well as true and false.
        /// </summary>
        bool? OpenZomotoVerify();
        void OpenSplitBill(InvoiceMainDatas InvoiceDtx);
        void ShowUpiQr(InvoiceMainDatas invoiceDtx);
        /// <summary>
        /// Takes no arguments, so a caller closes the QR without passing the bill again.
        /// </summary>
        void CloseUpiQr();
        void ShowPosPayDialog(InvoiceMainDatas invoiceDtx);
        /// <summary>
        /// Like CloseUpiQr, this takes no bill, unlike ShowPosPayDialog.
        /// </summary>
        void ClosePosPayDialog();
        /// <summary>
        /// Shows the sales window with this bill: an open sales window takes it, else a new one
        /// opens on it.
        /// </summary>
        void ShowSalesWindow(InvoiceMainDatas invoiceDtx);
        /// <summary>Shows a sales window of this kind with a new bill.</summary>
        void ShowSalesWindow(SalesWindowType windowType);
        /// <summary>Shows the part of the sales window that the bill's screen (TabX) uses and hides the others.</summary>
        void tabhide(InvoiceMainDatas invoiceDtx);
    }
}
