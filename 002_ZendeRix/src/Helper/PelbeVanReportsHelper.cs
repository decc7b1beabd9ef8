using ClosedXML;
using ICSharpCode.SharpZipLib.Zip;
using MySqlBackup;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Interface;
using ZendeRix.Managers;
using ZendeRix.Models;
using ZendeRix.Models.Hrm;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.JobCard;
using ZendeRix.Models.PProduction;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.SalesModel.KOT;
using ZendeRix.Models.SalesModel.OrderQueue;
using ZendeRix.Models.SalesModel.OrderQueue.Model;
using ZendeRix.Models.Service;
using ZendeRix.Models.WebModal;
using ZendeRix.Reports;
using ZendeRix.VM.Crm;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Sales;
using ZendeRix.VM.Services;
using ZendeRix.VM.Stock;
using ZendeRix.VM.Web;
using ZendeRix.VM.Web.Razorpay;
using ZendeRix.VM.Web.Razorpay.CreateQuote;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using static ZendeRix.Models.Hrm.VM_Hrm;
using static ZendeRix.VM.Finance.journalReportVM;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        /// <summary>
        /// Thread-static, so each thread sees only the settings it stored itself, and a report
        /// started on one thread never picks up another thread's settings. The field starts null on
        /// every thread that has not called GenerateReport.
        /// </summary>
        [ThreadStatic]
        private static ZendeRix.Models.ReportExportSettings _currentSettings;
        [ThreadStatic]
        private static string _currentPrinterName;

        /// <summary>
        /// Read side of the per-thread settings. It returns null outside a GenerateReport call, and
        /// also when the caller passed no settings, so readers must handle null.
        /// </summary>
        static internal ZendeRix.Models.ReportExportSettings GetSettings() => _currentSettings;


        public static async Task GenerateReport(Constants.ReportOutputExtension outputfileType, Constants.PelbeVanReports selectedReportType, object data, object footer ,ZendeRix.Models.ReportExportSettings settings = null, string printerName = null)
        {
            // The null-conditional makes this a bool? comparison. When Miscelle is null the left
            // side is null, null == false is false, and the export goes ahead. Only an explicit
            // ExportPower of false blocks it; true or a missing Miscelle both pass.
            if (PelbevanPref._runtime.AccessLimit.Miscelle?.ExportPower == false)
            {
                // Blocked callers get a notification and nothing else. The method returns before
                // settings are stored, so no thread state is touched.
                MessageBox2.GetService().Alert("Access Limited.", "", Constants.MessageType.Notification);
                return;
            }

            // Stored before dispatch so that exporters reached from the chain below can read them
            // through GetSettings without a parameter. A null settings argument is stored as null,
            // which is the same state as no report running.
            _currentSettings = settings;
            _currentPrinterName = printerName;
            try
            {
                // Each branch casts data directly, so data must be the model type (or a subtype)
                // that belongs to selectedReportType. Any other object throws
                // InvalidCastException, which passes out after the finally block has run. Two
                // branches differ: SalesReturnReport accepts either InvoiceReportVM or
                // SalesReturnReportVM, and TransportReport is skipped without any message when
                // data does not implement ITransportReportExport. A report type that matches no
                // branch produces nothing. Only the AccountStatement and ItemsList branches are
                // awaited; every other exporter is called without await.
                if (selectedReportType == Constants.PelbeVanReports.InvoiceReport)
                    InvoiceReport((ZendeRix.VM.Sales.InvoiceReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.EstimateReport)
                    EstimateReport((ZendeRix.VM.Sales.InvoiceReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.SalesOrderReport)
                    SalesOrderReport((ZendeRix.VM.Sales.InvoiceReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.AgentReport)
                    AgentReport((ZendeRix.VM.Sales.InvoiceReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.InvoiceItemsSummaryReport)
                    InvoiceItemsSummaryReport((ZendeRix.VM.Sales.InvoiceReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.CounterExpenseReport)
                    CounterExpenseReport((ZendeRix.VM.Sales.CounterReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.CounterSalesReport)
                    CounterSalesReport((ZendeRix.VM.Sales.CounterReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.UnclosedcCounterReport)
                    UnclosedCounterReport((ZendeRix.VM.Sales.CounterReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.DailySalesStatement)
                    DailySalesStatement((ZendeRix.VM.Sales.DailysalesStamentVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.FastMoveItemReport)
                    FastMoveItemReport((ZendeRix.VM.Sales.FastMoveItemReportVm)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.InvoiceCreditReport)
                    InvoiceCreditReport((ZendeRix.VM.Sales.InvoiceCreditReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.InvoiceTrashReport)
                    InvoiceTrashReport((ZendeRix.VM.Sales.InvoiceTrashVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.SalesByItemReport)
                    SalesByItemReport((ZendeRix.VM.Sales.SalesByItemVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.SalesOrderItemsReport)
                    SalesOrderItemsReport((ZendeRix.VM.Sales.SalesOrderItemReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.CustomerGroupPriceReport)
                    CustomerGroupPriceReport((ZendeRix.VM.Sales.CGPReportVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.ProductionReport)
                    ProductionReport((ZendeRix.VM.Stock.ProductionReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.SalesDiscountReport)
                    SalesDiscountReport((ZendeRix.VM.Sales.SaleDiscountReportVM)data, outputfileType, selectedReportType);


                else if (selectedReportType == Constants.PelbeVanReports.SalesReturnReport)
                    if (data is VM.Sales.InvoiceReportVM)
                        SalesReturnReport((ZendeRix.VM.Sales.InvoiceReportVM)data, outputfileType, selectedReportType);
                    else
                        SalesReturnReport((ZendeRix.VM.Sales.SalesReturnReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.SalesProfitReport)
                    SalesProfitReport((ZendeRix.VM.Sales.SalesProfitReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.SalesTaxReport)
                    SalesTaxReport((ZendeRix.VM.Sales.SalesTaxReportVM)data, outputfileType, selectedReportType);


                else if (selectedReportType == Constants.PelbeVanReports.JobcardReport)
                    JobcardReport((ZendeRix.Models.JobCardMainReportModel)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.NextServiceReport)
                    NextServiceReport((ZendeRix.Models.JobCardMainReportModel)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.TechnicianReport)
                    TechnicianReport((ZendeRix.VM.Services.TechnisionReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.BookingReport)
                    BookingReport((ZendeRix.Models.SalesModel.BookOrdersList)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.SubscriptionReport)
                    SubscriptionReport((ZendeRix.VM.Services.SubscriptionReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ComplaintReport)
                    ComplaintReport((ZendeRix.VM.Crm.ComplaintReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.LeadsReport)
                    LeadsReport((ZendeRix.VM.Crm.LeadsReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ValuableCustomerReport)
                    ValuableCustomerReport((ZendeRix.VM.Crm.CustomerReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.CustomerPerformanceReport)
                    CustomerPerformanceReport((ZendeRix.VM.Crm.CustomerPerforReportVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.CustomerWiseSalesReport)
                    CustomerWiseSalesReport((ZendeRix.VM.Crm.CustWiseSellProdVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.ReferrerReport)
                    ReferrerReport((ZendeRix.VM.Crm.ReferrerListVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.CustomerBalanceReport)
                    CustomerBalanceReport((ZendeRix.VM.Crm.CustomerBalReportVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.CustomerGroups)
                    CustomerGroups((ZendeRix.VM.Crm.CustomerGroupVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.CustomersList)
                    CustomersList((ZendeRix.VM.Crm.CustomerlistVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.LeadsProfile)
                    LeadProfile((ZendeRix.VM.Crm.LeadsReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.CreditsReport)
                    CreditsReport((ZendeRix.VM.Crm.CreditReportsVM)data,outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.CustomerLoyaltyReport)
                    CustomerLoyaltyReport((ZendeRix.VM.Crm.CusLoyaltyReportVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.CustomerReport)
                    CustomerReport((ZendeRix.VM.Crm.CusAdvReportVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.TicketDeskReport)
                    TicketDeskReport((ZendeRix.VM.Crm.TicketDeskVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.EmployeeList)
                    EmployeeList((ZendeRix.VM.Hrm.StaffRegisterReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.Payroll)
                    Payroll((ZendeRix.VM.Hrm.PayrollVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.Workflow)
                    Workflow((ZendeRix.Models.StaffReportMain)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.StaffAttendenceReport)
                    StaffAttendenceReport((ZendeRix.VM.Hrm.StaffAttendenceReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.LeaveStatement)
                    LeaveStatement((ZendeRix.VM.Hrm.LeaveStatementVM)data, outputfileType, selectedReportType);


                else if (selectedReportType == Constants.PelbeVanReports.AgeingReport)
                    AgeingReport((ZendeRix.VM.Finance.AgeingReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ChequeManagement)
                    ChequeManagement((ZendeRix.VM.Finance.ChequeManagementVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.PaymentReceipt)
                    PaymentReceipt((ZendeRix.VM.Finance.PaymentReceiptVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.BalanceSheet)
                    BalanceSheet((ZendeRix.VM.Finance.BalanceSheetVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.IncomeExpenditure)
                    IncomeExpenditure((ZendeRix.VM.Finance.IncExpVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ReceiptReport)
                    ReceiptReport((ZendeRix.VM.Finance.ReceiptReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.PaymentReport)
                    PaymentReport((ZendeRix.VM.Finance.ReceiptReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.BankReconcilliation)
                    BankReconcilliation((ZendeRix.VM.Finance.ReconciliationVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.AccountStatement)
                    await AccountStatementAsync((ZendeRix.VM.Finance.AccStatementVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.MISReport)
                    MISReport((ZendeRix.VM.Finance.vmCmiReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.JournalReport)
                    JournalReport((ZendeRix.VM.Finance.journalReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.TrialBalance)
                    TrialBalance((ZendeRix.VM.Finance.TrialBalanceVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.CashFlowReport)
                    CashFlowReport((ZendeRix.VM.Finance.CashFlowReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ExpenseReport)
                    ExpenseReport((ZendeRix.VM.Finance.ExpenceReportVm)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.CostCenterStatement)
                    CostCenterStatement((ZendeRix.VM.Finance.CostcenterStatementVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ChequeReport)
                    ChequeReport((ZendeRix.VM.Finance.ChequeReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.AccountGroupStatement)
                    AccountGroupStatementReport((ZendeRix.VM.Finance.AccountGroupStatementVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.AccountTransactionReport)
                    AccountTransactionReport((ZendeRix.VM.Finance.AccountTransactionReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.DayBook)
                    DayReport((ZendeRix.VM.Finance.DayBookVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.financierReport)
                    financierReport((ZendeRix.VM.Finance.financierVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.BusinessStatus)
                    BusinessStatus((ZendeRix.VM.Finance.BusinessStatusVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ProfitAndLoss)
                    ProfitAndLoss((ZendeRix.VM.Finance.ProfitLossVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ItemsList)
                    await ItemsListAsync((ZendeRix.VM.ItemsVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ChildList)
                    ChildList((ZendeRix.VM.Stock.ChildListVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ItemSatement)
                    ItemSatement((ZendeRix.Models.ItemsModel.ItemStatementModel)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.StockReport)
                    StockReport((ZendeRix.VM.Stock.StockReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ItemHistoryReport)
                    ItemHistoryReport((ZendeRix.VM.Stock.ItemHistoryVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.StockAdjustmentReport)
                    StockAdjustmentReport((ZendeRix.VM.Stock.StockAdjustmentReportVM)data, outputfileType, selectedReportType);

               
                


               
                else if (selectedReportType == Constants.PelbeVanReports.ExpiryReport)
                    ExpiryReport((ZendeRix.VM.Stock.ExpiryReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.DamageReport)
                    DamageReport((ZendeRix.VM.Stock.DamageReportVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.DisabledItemsReport)
                    DisabledItemsReport((ZendeRix.VM.Stock.DisabledItemsReportVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.DeadStockReport)
                    DeadStockReport((ZendeRix.VM.Stock.DeadStockVM)data, outputfileType, selectedReportType);


                else if (selectedReportType == Constants.PelbeVanReports.StockAuditReport)
                    StockAuditReport((ZendeRix.VM.Stock.StockAuditReportVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.PreProductionReport)
                    PreProductionReport((ZendeRix.Models.PProduction.ProductionVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.PreProductionDetails)
                    PreProductionDetails((ZendeRix.Models.PProduction.ProductionMain)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.ReorderReport)
                    ReorderReport((ZendeRix.VM.Stock.ReorderReportVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.PurchaseReport)
                    PurchaseReport((ZendeRix.VM.Purchase.PurchaseReportVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.PurchaseDetailedReport)
                    PurchaseDetailedReport((ZendeRix.VM.Purchase.InventoryVM)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.PurchaseByItemReport)
                    PurchaseByItemReport((ZendeRix.Models.InventoryListbyItems)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.StockTransferReport)
                    StockTransferReport((ZendeRix.VM.Stock.StockTransferReportVM)data, outputfileType, selectedReportType); 
                else if (selectedReportType == Constants.PelbeVanReports.PurchaseReturnReport)
                    PurchaseReturnReport((ZendeRix.VM.Purchase.InventoryVMList)data, outputfileType, selectedReportType);

                else if (selectedReportType == Constants.PelbeVanReports.GoodsReceiptNote)
                    GoodsReceiptNote((Models.InvetoryModel.InventoryListModel)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.PurchaseTaxReport)
                    PurchaseTaxReport((ZendeRix.VM.PurchaseTaxReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.SupplierList)
                    SupplierList((Models.SupplierModel.SupplierList_model)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.PurchaseOrderReport)
                    PurchaseOrderReport((Models.InvetoryModel.InventoryListModel)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.ExportToWeighMachine)
                    ExportToWeighMachine((VM.More.ExportWeightMechineVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.CancelItemReport)
                    CancelItemReport((CancelItemReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.TransportReport)
                    if (data is ZendeRix.cs.ITransportReportExport dataOb)
                        TransportReport(dataOb, outputfileType, selectedReportType);
            }
            finally
            {
                // Runs whether the exporter returns or throws, including an InvalidCastException
                // from a mismatched data object. A later call on the same thread therefore never
                // inherits these settings.
                _currentSettings = null;
            }
        }

        private static void InvoiceReport(ZendeRix.VM.Sales.InvoiceReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Sales Report";
            // In a .NET custom format the "/" is the current culture's date separator, not a
            // literal slash. Under a culture whose separator is "." or "-", the subtitle shows
            // that character instead. The time of day in DateFrom and DateTo is dropped.
            string reportSubTitle = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");
            // Columns are chosen by report type. This lets the invoice, estimate and sales order
            // reports share InvoiceReportVM and still get their own column sets.
            var columns = GetDefaultColumns(selectedReportType);
            // The invoice count in the footer is taken from this same InvoiceReportMain list with
            // Count(), so it equals the number of mapped models. A null list makes that Count()
            // call throw.
            var dataRows = ReportRowMapper.MapModelsToRows(VM.InvoiceReportMain, columns);

            // Construct specific hierarchical footer
            var footers = new List<ReportFooterNode>
            {
                new ReportFooterNode {
                    // Totals arrive already summed on the view model, and this method only rounds
                    // them to the runtime currency's CurrencyDecimal places. Math.Round without a
                    // MidpointRounding argument rounds halves to even, so with 2 places a decimal
                    // 2.345 becomes 2.34 and 2.355 becomes 2.36. Rounding never adds digits, so
                    // 12.5 stays "12.5" rather than "12.50". ToString uses the current culture's
                    // decimal separator.
                    Title = "Payment Modes",
                    Children = new List<ReportFooterNode> {
                        new ReportFooterNode("Cash", Math.Round(VM.TotalCashAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new ReportFooterNode("UPI", Math.Round(VM.TotalUPIAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new ReportFooterNode("Card", Math.Round(VM.TotalCardAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new ReportFooterNode("DUE", Math.Round(VM.TotalDueAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new ReportFooterNode("Used Wallet", Math.Round(VM.TotalWalletAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new ReportFooterNode("Added Wallet", Math.Round(VM.TotalAddedWalletAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString())
                    }
                },
                new ReportFooterNode("Agent Commision", Math.Round(VM.TotalAgentCommision, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Invoice Count", VM.InvoiceReportMain.Count().ToString()),
                new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Return", Math.Round(VM.ReturnTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Round off", Math.Round(VM.TotalRoundOff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Advance", Math.Round(VM.TotalAdvance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Freight", Math.Round(VM.TotalShipping, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Sales", Math.Round(VM.TotalInoviceAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, reportSubTitle, dataRows, footers);
        }
        /// <summary>
        /// Uses the same InvoiceReportVM as the sales report but a shorter footer, with no
        /// payment-mode breakdown and no return or advance totals.
        /// </summary>
        private static void EstimateReport(ZendeRix.VM.Sales.InvoiceReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Estimate Report";
            // Unlike the sales and sales order subtitles, this one repeats the report name before
            // the date range.
            string reportSubTitle = "Estimate Report " + VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");
            var columns = GetDefaultColumns(selectedReportType);
            
            var dataRows = ReportRowMapper.MapModelsToRows(VM.InvoiceReportMain, columns);

            var footers = new List<ReportFooterNode>
            {
                new ReportFooterNode("Agent Commision", Math.Round(VM.TotalAgentCommision, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Estimate Count", VM.InvoiceReportMain.Count().ToString()),
                new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Round off", Math.Round(VM.TotalRoundOff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Freight", Math.Round(VM.TotalShipping, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Estimate Value", Math.Round(VM.TotalInoviceAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, reportSubTitle, dataRows, footers);
        }
        /// <summary>
        /// Same model and row mapping as the estimate report, with Total Advance added to the
        /// footer.
        /// </summary>
        private static void SalesOrderReport(ZendeRix.VM.Sales.InvoiceReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Sales Order Report";
            string reportSubTitle = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");
           
              var   columns = GetDefaultColumns(selectedReportType);
            var dataRows = ReportRowMapper.MapModelsToRows(VM.InvoiceReportMain, columns);

            var footers = new List<ReportFooterNode>
            {
                new ReportFooterNode("Agent Commision", Math.Round(VM.TotalAgentCommision, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Estimate Count", VM.InvoiceReportMain.Count().ToString()),
                new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Advance", Math.Round(VM.TotalAdvance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Round off", Math.Round(VM.TotalRoundOff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Freight", Math.Round(VM.TotalShipping, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Etimate Value", Math.Round(VM.TotalInoviceAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, reportSubTitle, dataRows, footers);
        }


    }
}
