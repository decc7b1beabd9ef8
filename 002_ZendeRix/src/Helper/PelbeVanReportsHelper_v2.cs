/*
 * Turns a report request into an exported report: GenerateReport checks the export permission,
 * stores the optional export settings and printer name in thread-local fields, and casts the
 * untyped data to the view model that the chosen report kind expects. It then hands that model to
 * one per-report builder. The builders shown here (invoice, estimate and sales order) share one
 * pattern. Each formats a date-range subtitle, gets the default columns for the report kind, maps
 * the model's rows onto them, builds a tree of rounded footer totals and passes everything to
 * RunReportExportSingle. The settings field is cleared again in a finally block, so GetSettings
 * returns a value only while a GenerateReport call is running on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.Helper {
    public partial class PelbeVanReportsHelper {
        /// <summary>
        /// Export settings for the report currently being generated on this thread. Because the
        /// field is ThreadStatic, each thread has its own copy, starting at null. Two threads
        /// generating reports at once therefore never see each other's settings.
        /// </summary>
        [ThreadStatic]
        private static ZendeRix.Models.ReportExportSettings _currentSettings;
        /// <summary>
        /// Printer name passed to GenerateReport, held per thread in the same way as the settings.
        /// </summary>
        [ThreadStatic]
        private static string _currentPrinterName;

        /// <summary>
        /// Lets other report code read the settings of the running export without passing them
        /// through every builder's parameters. It returns null before GenerateReport sets the field
        /// and after the finally block clears it. It also returns null when the caller passed no
        /// settings.
        /// </summary>
        internal static ZendeRix.Models.ReportExportSettings GetSettings() => _currentSettings;

        /// <summary>
        /// Entry point for every report kind. The caller must pass data whose runtime type matches
        /// the model that the chosen report's branch casts to. The report kind selects both the
        /// cast and the builder, and the builder receives the output format and report kind
        /// unchanged. Only the AccountStatement branch awaits. For every other kind, the method
        /// runs to completion synchronously and returns an already completed Task. If a cast or
        /// builder throws, the exception propagates to the caller after the finally block has
        /// cleared the settings.
        /// </summary>
        public static async System.Threading.Tasks.Task GenerateReport(
            ZendeRix.Constants.ReportOutputExtension outputfileType,
            ZendeRix.Constants.PelbeVanReports selectedReportType,
            object data,
            object footer,
            ZendeRix.Models.ReportExportSettings settings = null,
            string printerName = null)
        {
            // The null-conditional access makes the comparison operate on a nullable bool. Only an
            // explicit false blocks the export. If Miscelle is null, null == false evaluates to
            // false and the export goes ahead.
            if (ZendeRix.Models.PelbevanPref._runtime.AccessLimit.Miscelle?.ExportPower == false)
            {
                // The user sees a notification, and no report is produced.
                ZendeRix.cs.MessageBox2.GetService().Alert("Access Limited.", "", ZendeRix.Constants.MessageType.Notification);
                // This return happens before either thread-local field is written. A denied
                // request therefore leaves nothing behind that would need the finally block to
                // clean up.
                return;
            }

            // Set thread-local overrides
            _currentSettings = settings;
            // Both overrides are set before any builder runs, because builders and the export code
            // they call may read them through GetSettings during the build.
            _currentPrinterName = printerName;

            // The branches below are independent ifs, not an else-if chain, so every comparison is
            // evaluated even after a match. If no branch matches the report kind, the method
            // finishes silently without exporting anything. An explicit cast to the wrong type
            // throws InvalidCastException, which still passes through the finally block.
            try
            {
                // invoice report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.InvoiceReport)
                {
                    // Cast data to primary report model
                    var invoiceVM = (ZendeRix.VM.Sales.InvoiceReportVM)data;
                    // InvoiceReport, EstimateReport, SalesOrderReport, AgentReport and
                    // InvoiceItemsSummaryReport all take the same InvoiceReportVM. The data cast
                    // is identical for these five kinds, and only the builder differs.
                    InvoiceReport(invoiceVM, outputfileType, selectedReportType);
                }

                // Estimate report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.EstimateReport)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.InvoiceReportVM)data;
                    // This uses the same model type as the invoice branch, but EstimateReport
                    // builds a different subtitle and footer set.
                    EstimateReport(invoiceVM, outputfileType, selectedReportType);
                }

                // Sales Order report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.SalesOrderReport)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.InvoiceReportVM)data;
                    // SalesOrderReport also receives the InvoiceReportVM and reads the same
                    // collection and totals from it as the invoice and estimate builders do.
                    SalesOrderReport(invoiceVM, outputfileType, selectedReportType);
                }

                // Agent report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.AgentReport)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.InvoiceReportVM)data;
                    AgentReport(invoiceVM, outputfileType, selectedReportType);
                }

                // Invoice Item Summary Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.InvoiceItemsSummaryReport)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.InvoiceReportVM)data;
                    InvoiceItemsSummaryReport(invoiceVM, outputfileType, selectedReportType);
                }

                // Counter Expense Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CounterExpenseReport)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.CounterReportVM)data;
                    // The three counter report kinds share CounterReportVM, so one counter model
                    // can be exported as any of them.
                    CounterExpenseReport(invoiceVM, outputfileType, selectedReportType);
                }

                // Counter Sales Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CounterSalesReport)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.CounterReportVM)data;
                    CounterSalesReport(invoiceVM, outputfileType, selectedReportType);
                }
                // Unclosed Counter Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.UnclosedcCounterReport)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.CounterReportVM)data;
                    UnclosedCounterReport(invoiceVM, outputfileType, selectedReportType);
                }

                // Daily Sales Statement
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.DailySalesStatement)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.DailysalesStamentVM)data;
                    // The model type name is used here exactly as declared elsewhere.
                    DailySalesStatement(invoiceVM, outputfileType, selectedReportType);
                }

                // Fast Move Item Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.FastMoveItemReport)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.FastMoveItemReportVm)data;
                    FastMoveItemReport(invoiceVM, outputfileType, selectedReportType);
                }

                // Invoice Credit Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.InvoiceCreditReport)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.InvoiceCreditReportVM)data;
                    InvoiceCreditReport(invoiceVM, outputfileType, selectedReportType);
                }
                // Invoice Trash Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.InvoiceTrashReport)
                {
                    var invoiceVM = (ZendeRix.VM.Sales.InvoiceTrashVM)data;
                    InvoiceTrashReport(invoiceVM, outputfileType, selectedReportType);
                }
                // Sales by item
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.SalesByItemReport)
                {
                    var VM = (ZendeRix.VM.Sales.SalesByItemVM)data;
                    // From this branch on, the local variable is named VM rather than invoiceVM.
                    // The name has no effect on which builder is called.
                    SalesByItemReport(VM, outputfileType, selectedReportType);
                }

                // Sales order item
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.SalesOrderItemsReport)
                {
                    var VM = (ZendeRix.VM.Sales.SalesOrderItemReportVM)data;
                    SalesOrderItemsReport(VM, outputfileType, selectedReportType);
                }
                //Customer Group Price Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CustomerGroupPriceReport)
                {
                    var VM = (ZendeRix.VM.Sales.CGPReportVM)data;
                    CustomerGroupPriceReport(VM, outputfileType, selectedReportType);
                }
                // Production Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ProductionReport)
                {
                    var VM = (ZendeRix.VM.Stock.ProductionReportVM)data;
                    ProductionReport(VM, outputfileType, selectedReportType);
                }
                // Discount Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.SalesDiscountReport)
                {
                    var VM = (ZendeRix.VM.Sales.SaleDiscountReportVM)data;
                    SalesDiscountReport(VM, outputfileType, selectedReportType);
                }
                // Return Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.SalesReturnReport)
                {
                    // Check if it's the single invoice report
                    if (data is ZendeRix.VM.Sales.InvoiceReportVM invoiceVM)
                    {
                        // The type pattern picks the InvoiceReportVM overload of SalesReturnReport
                        // when data is a single-invoice model. The pattern is false for null, so a
                        // null data value falls through to the else branch.
                        SalesReturnReport(invoiceVM, outputfileType, selectedReportType);
                    }
                    // Otherwise handle as the bulk report
                    else
                    {
                        // Any other data goes to the SalesReturnReportVM overload. Data of an
                        // unrelated type makes this cast throw InvalidCastException.
                        var VM = (ZendeRix.VM.Sales.SalesReturnReportVM)data;
                        SalesReturnReport(VM, outputfileType, selectedReportType);
                    }
                }
                // Profit & Loss Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.SalesProfitReport)
                {
                    var VM = (ZendeRix.VM.Sales.SalesProfitReportVM)data;
                    SalesProfitReport(VM, outputfileType, selectedReportType);
                }
                // Tax Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.SalesTaxReport)
                {
                    ZendeRix.VM.Sales.SalesTaxReportVM VM = (ZendeRix.VM.Sales.SalesTaxReportVM)data;
                    SalesTaxReport(VM, outputfileType, selectedReportType);
                }
                // Jobcard Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.JobcardReport)
                {
                    ZendeRix.Models.JobCardMainReportModel Model = (ZendeRix.Models.JobCardMainReportModel)data;
                    // Some report kinds take a model class rather than a VM class. The jobcard,
                    // booking, workflow, item statement, pre-production, purchase-by-item, GRN,
                    // supplier and purchase order branches cast data to types under
                    // ZendeRix.Models.
                    JobcardReport(Model, outputfileType, selectedReportType);
                }
                // Technician store Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.TechnicianReport)
                {
                    ZendeRix.VM.Services.TechnisionReportVM Model = (ZendeRix.VM.Services.TechnisionReportVM)data;
                    TechnicianReport(Model, outputfileType, selectedReportType);
                }
                // Booking Orders
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.BookingReport)
                {
                    ZendeRix.Models.SalesModel.BookOrdersList Model = (ZendeRix.Models.SalesModel.BookOrdersList)data;
                    BookingReport(Model, outputfileType, selectedReportType);
                }
                // subscription report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.SubscriptionReport)
                {
                    var VM = (ZendeRix.VM.Services.SubscriptionReportVM)data;
                    SubscriptionReport(VM, outputfileType, selectedReportType);
                }
                // complaint report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ComplaintReport)
                {
                    var VM = (ZendeRix.VM.Crm.ComplaintReportVM)data;
                    ComplaintReport(VM, outputfileType, selectedReportType);
                }
                // Leads report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.LeadsReport)
                {
                    var VM = (ZendeRix.VM.Crm.LeadsReportVM)data;
                    LeadsReport(VM, outputfileType, selectedReportType);
                }
                // Valuable Customer report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ValuableCustomerReport)
                {
                    var VM = (ZendeRix.VM.Crm.CustomerReportVM)data;
                    ValuableCustomerReport(VM, outputfileType, selectedReportType);
                }
                // Customer Performance report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CustomerPerformanceReport)
                {
                    var VM = (ZendeRix.VM.Crm.CustomerPerforReportVM)data;
                    CustomerPerformanceReport(VM, outputfileType, selectedReportType);
                }
                // Customer Wise Sales report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CustomerWiseSalesReport)
                {
                    var VM = (ZendeRix.VM.Crm.CustWiseSellProdVM)data;
                    CustomerWiseSalesReport(VM, outputfileType, selectedReportType);
                }
                // Refferer List report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ReferrerReport)
                {
                    var VM = (ZendeRix.VM.Crm.ReferrerListVM)data;
                    ReferrerReport(VM, outputfileType, selectedReportType);
                }
                // customer balance report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CustomerBalanceReport)
                {
                    var VM = (ZendeRix.VM.Crm.CustomerBalReportVM)data;
                    CustomerBalanceReport(VM, outputfileType, selectedReportType);
                }
                // customer groups
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CustomerGroups)
                {
                    var VM = (ZendeRix.VM.Crm.CustomerGroupVM)data;
                    CustomerGroups(VM, outputfileType, selectedReportType);
                }
                // customers list
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CustomersList)
                {
                    var VM = (ZendeRix.VM.Crm.CustomerlistVM)data;
                    CustomersList(VM, outputfileType, selectedReportType);
                }
                // Leads Profile
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.LeadsProfile)
                {
                    var VM = (ZendeRix.VM.Crm.LeadsReportVM)data;
                    // LeadsProfile reuses LeadsReportVM, the same model the LeadsReport branch
                    // takes, but calls the LeadProfile builder.
                    LeadProfile(VM, outputfileType, selectedReportType);
                }
                // credits report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CreditsReport)
                {
                    var VM = (ZendeRix.VM.Crm.CreditReportsVM)data;
                    CreditsReport(VM, outputfileType, selectedReportType);
                }
                // loyalty report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CustomerLoyaltyReport)
                {
                    var VM = (ZendeRix.VM.Crm.CusLoyaltyReportVM)data;
                    CustomerLoyaltyReport(VM, outputfileType, selectedReportType);
                }
                // CUSTOMER REPORT
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CustomerReport)
                {
                    var VM = (ZendeRix.VM.Crm.CusAdvReportVM)data;
                    CustomerReport(VM, outputfileType, selectedReportType);
                }
                // Ticket Desk report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.TicketDeskReport)
                {
                    var VM = (ZendeRix.VM.Crm.TicketDeskVM)data;
                    TicketDeskReport(VM, outputfileType, selectedReportType);
                }
                // staff register
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.EmployeeList)
                {
                    var VM = (ZendeRix.VM.Hrm.StaffRegisterReportVM)data;
                    EmployeeList(VM, outputfileType, selectedReportType);
                }
                // payroll
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.Payroll)
                {
                    var VM = (ZendeRix.VM.Hrm.PayrollVM)data;
                    Payroll(VM, outputfileType, selectedReportType);
                }
                // workflow
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.Workflow)
                {
                    var VM = (ZendeRix.Models.StaffReportMain)data;
                    Workflow(VM, outputfileType, selectedReportType);
                }
                // staff attendence
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.StaffAttendenceReport)
                {
                    var VM = (ZendeRix.VM.Hrm.StaffAttendenceReportVM)data;
                    StaffAttendenceReport(VM, outputfileType, selectedReportType);
                }
                // leave statement
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.LeaveStatement)
                {
                    var VM = (ZendeRix.VM.Hrm.LeaveStatementVM)data;
                    LeaveStatement(VM, outputfileType, selectedReportType);
                }
                // Ageing Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.AgeingReport)
                {
                    var VM = (ZendeRix.VM.Finance.AgeingReportVM)data;
                    AgeingReport(VM, outputfileType, selectedReportType);
                }
                // Cheque management
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ChequeManagement)
                {
                    var VM = (ZendeRix.VM.Finance.ChequeManagementVM)data;
                    ChequeManagement(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.PaymentReceipt)
                {
                    var VM = (ZendeRix.VM.Finance.PaymentReceiptVM)data;
                    // From here through the finance kinds, the branches have no section comment.
                    // Each still casts data to the single model type its builder accepts.
                    PaymentReceipt(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.BalanceSheet)
                {
                    var VM = (ZendeRix.VM.Finance.BalanceSheetVM)data;
                    BalanceSheet(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.IncomeExpenditure)
                {
                    var VM = (ZendeRix.VM.Finance.IncExpVM)data;
                    IncomeExpenditure(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ReceiptReport)
                {
                    var VM = (ZendeRix.VM.Finance.ReceiptReportVM)data;
                    ReceiptReport(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.PaymentReport)
                {
                    var VM = (ZendeRix.VM.Finance.ReceiptReportVM)data;
                    // PaymentReport and ReceiptReport both take ReceiptReportVM, so the same model
                    // can feed either builder depending on the report kind.
                    PaymentReport(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.BankReconcilliation)
                {
                    var VM = (ZendeRix.VM.Finance.ReconciliationVM)data;
                    BankReconcilliation(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.AccountStatement)
                {
                    var VM = (ZendeRix.VM.Finance.AccStatementVM)data;
                    // This is the only awaited call in the method. Code that reads GetSettings
                    // after this await runs in a continuation, and the ThreadStatic field it reads
                    // belongs to whichever thread that continuation runs on.
                    await AccountStatementAsync(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.MISReport)
                {
                    var VM = (ZendeRix.VM.Finance.vmCmiReportVM)data;
                    MISReport(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.JournalReport)
                {
                    var VM = (ZendeRix.VM.Finance.journalReportVM)data;
                    JournalReport(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.TrialBalance)
                {
                    var VM = (ZendeRix.VM.Finance.TrialBalanceVM)data;
                    TrialBalance(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ExpenseReport)
                {
                    var VM = (ZendeRix.VM.Finance.ExpenceReportVm)data;
                    ExpenseReport(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CostCenterStatement)
                {
                    var VM = (ZendeRix.VM.Finance.CostcenterStatementVM)data;
                    CostCenterStatement(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ChequeReport)
                {
                    var VM = (ZendeRix.VM.Finance.ChequeReportVM)data;
                    ChequeReport(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.AccountGroupStatement)
                {
                    var VM = (ZendeRix.VM.Finance.AccountGroupStatementVM)data;
                    // The report kind AccountGroupStatement is handled by a builder whose name
                    // adds a Report suffix.
                    AccountGroupStatementReport(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.AccountTransactionReport)
                {
                    var VM = (ZendeRix.VM.Finance.AccountTransactionReportVM)data;
                    AccountTransactionReport(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.DayBook)
                {
                    var VM = (ZendeRix.VM.Finance.DayBookVM)data;
                    // The DayBook kind is handled by a builder named DayReport.
                    DayReport(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.financierReport)
                {
                    var VM = (ZendeRix.VM.Finance.financierVM)data;
                    financierReport(VM, outputfileType, selectedReportType);
                }
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.BusinessStatus)
                {
                    var VM = (ZendeRix.VM.Finance.BusinessStatusVM)data;
                    BusinessStatus(VM, outputfileType, selectedReportType);
                }
                // p&l
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ProfitAndLoss)
                {
                    var VM = (ZendeRix.VM.Finance.ProfitLossVM)data;
                    ProfitAndLoss(VM, outputfileType, selectedReportType);
                }
                // items report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ItemsList)
                {
                    var VM = (ZendeRix.VM.ItemsVM)data;
                    ItemsList(VM, outputfileType, selectedReportType);
                }
                // child list report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ChildList)
                {
                    var VM = (ZendeRix.VM.Stock.ChildListVM)data;
                    ChildList(VM, outputfileType, selectedReportType);
                }
                // item statement report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ItemSatement)
                {
                    var VM = (ZendeRix.Models.ItemsModel.ItemStatementModel)data;
                    ItemSatement(VM, outputfileType, selectedReportType);
                }
                // stock report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.StockReport)
                {
                    var VM = (ZendeRix.VM.Stock.StockReportVM)data;
                    StockReport(VM, outputfileType, selectedReportType);
                }
                // item history report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ItemHistoryReport)
                {
                    var VM = (ZendeRix.VM.Stock.ItemHistoryVM)data;
                    ItemHistoryReport(VM, outputfileType, selectedReportType);
                }
                // stock adjustment report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.StockAdjustmentReport)
                {
                    var VM = (ZendeRix.VM.Stock.StockAdjustmentReportVM)data;
                    StockAdjustmentReport(VM, outputfileType, selectedReportType);
                }
                // item expir report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ExpiryReport)
                {
                    var VM = (ZendeRix.VM.Stock.ExpiryReportVM)data;
                    ExpiryReport(VM, outputfileType, selectedReportType);
                }
                // item damage report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.DamageReport)
                {
                    var VM = (ZendeRix.VM.Stock.DamageReportVM)data;
                    DamageReport(VM, outputfileType, selectedReportType);
                }
                // disabled Items report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.DisabledItemsReport)
                {
                    var VM = (ZendeRix.VM.Stock.DisabledItemsReportVM)data;
                    DisabledItemsReport(VM, outputfileType, selectedReportType);
                }
                // Dead Stock report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.DeadStockReport)
                {
                    var VM = (ZendeRix.VM.Stock.DeadStockVM)data;
                    DeadStockReport(VM, outputfileType, selectedReportType);
                }
                // Pre Production report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.PreProductionReport)
                {
                    var VM = (ZendeRix.Models.PProduction.ProductionVM)data;
                    PreProductionReport(VM, outputfileType, selectedReportType);
                }
                // Pre Production details
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.PreProductionDetails)
                {
                    var VM = (ZendeRix.Models.PProduction.ProductionMain)data;
                    PreProductionDetails(VM, outputfileType, selectedReportType);
                }
                // reorder report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ReorderReport)
                {
                    var VM = (ZendeRix.VM.Stock.ReorderReportVM)data;
                    ReorderReport(VM, outputfileType, selectedReportType);
                }
                // purchase report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.PurchaseReport)
                {
                    var VM = (ZendeRix.VM.Purchase.PurchaseReportVM)data;
                    PurchaseReport(VM, outputfileType, selectedReportType);
                }
                // purchase detailed report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.PurchaseDetailedReport)
                {
                    var VM = (ZendeRix.VM.Purchase.InventoryVM)data;
                    PurchaseDetailedReport(VM, outputfileType, selectedReportType);
                }
                 // purchase by item report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.PurchaseByItemReport)
                {
                    var VM = (ZendeRix.Models.InventoryListbyItems)data;
                    PurchaseByItemReport(VM, outputfileType, selectedReportType);
                }
                // stock transfer report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.StockTransferReport)
                {
                    var VM = (ZendeRix.VM.Stock.StockTransferReportVM)data;
                    StockTransferReport(VM, outputfileType, selectedReportType);
                }
                // Purchase return report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.PurchaseReturnReport)
                {
                    var VM = (ZendeRix.VM.Purchase.InventoryVMList)data;
                    PurchaseReturnReport(VM, outputfileType, selectedReportType);
                }
                // GRN report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.GoodsReceiptNote)
                {
                    var VM = (ZendeRix.Models.InvetoryModel.InventoryListModel)data;
                    // GoodsReceiptNote and PurchaseOrderReport both take InventoryListModel and
                    // differ only in the builder they call.
                    GoodsReceiptNote(VM, outputfileType, selectedReportType);
                }
                // Purchase Tax Report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.PurchaseTaxReport)
                {
                    var VM = (ZendeRix.VM.PurchaseTaxReportVM)data;
                    PurchaseTaxReport(VM, outputfileType, selectedReportType);
                }
                // supplier list
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.SupplierList)
                {
                    var VM = (ZendeRix.Models.SupplierModel.SupplierList_model)data;
                    SupplierList(VM, outputfileType, selectedReportType);
                }
                // purchase order report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.PurchaseOrderReport)
                {
                    var VM = (ZendeRix.Models.InvetoryModel.InventoryListModel)data;
                    PurchaseOrderReport(VM, outputfileType, selectedReportType);
                }
                // export to weighmachine
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.ExportToWeighMachine)
                {
                    var VM = (ZendeRix.VM.More.ExportWeightMechineVM)data;
                    // Exporting to a weighing machine goes through the same dispatch, permission
                    // check and settings lifetime as the printed reports.
                    ExportToWeighMachine(VM, outputfileType, selectedReportType);
                }
                // cancel item report
                if (selectedReportType == ZendeRix.Constants.PelbeVanReports.CancelItemReport)
                {
                    var VM = (ZendeRix.VM.Sales.CancelItemReportVM)data;
                    // This is the last branch. A report kind not listed above reaches the finally
                    // block without exporting.
                    CancelItemReport(VM, outputfileType, selectedReportType);
                }
            }
            finally
            {
                // Clearing the settings here means a later GenerateReport call on this thread that
                // passes no settings cannot pick up the previous call's settings through
                // GetSettings. This also applies when a cast or builder throws.
                _currentSettings = null;
            }
        }

        /// <summary>
        /// Builds the sales report from an InvoiceReportVM. VM must be non-null, because its dates
        /// and totals are dereferenced immediately. InvoiceReportMain must also be non-null,
        /// because both the row mapper and the Linq Count call read it. The column set comes from
        /// the report kind, not from the model. If the columns for this kind change, the rows
        /// mapped from InvoiceReportMain change with them.
        /// </summary>
        static void InvoiceReport(ZendeRix.VM.Sales.InvoiceReportVM VM, ZendeRix.Constants.ReportOutputExtension Extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            // This is the main heading passed to the export. The date range goes into the separate
            // subtitle.
            string ReportName = "Sales Report";
            // In a .NET custom format string, the "/" is the culture's date separator, not a
            // literal slash. The subtitle therefore shows two-digit day and month and a four-digit
            // year, joined by the current culture's separator and the word "to".
            string Title_SUB = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            // The default column list is chosen by report kind, so the same InvoiceReportVM yields
            // different columns for the invoice, estimate and sales order kinds.
            var columns = GetDefaultColumns(selectedReportType);
            // Rows are produced by mapping each item of InvoiceReportMain against the chosen
            // columns. The rows hold only what those columns select, in the column order.
            var dataRows = ReportRowMapper.MapModelsToRows(VM.InvoiceReportMain, columns);

            // The footer is a tree of ReportFooterNode values. Each amount is passed through
            // Math.Round with the currency's CurrencyDecimal digits and then converted with
            // ToString in the current culture. With CurrencyDecimal 2, a total of 1234.567 becomes
            // 1234.57. Math.Round defaults to rounding halves to even, so with 0 digits, 2.5
            // becomes 2. A CurrencyDecimal outside the range Math.Round accepts makes the call
            // throw ArgumentOutOfRangeException.
            var FooterData = new List<ZendeRix.Models.ReportFooterNode>
            {
                new ZendeRix.Models.ReportFooterNode
                {
                    // The payment-mode totals are grouped as child nodes under one titled parent
                    // node, not listed flat like the other totals. Only this sales report groups
                    // them this way. The Total Invoice Count node holds the number of rows in
                    // InvoiceReportMain, not a currency amount. The last node, Total Sales, is the
                    // only one built with an extra true argument.
                    Title = "Payment Modes",
                    Children = new List<ZendeRix.Models.ReportFooterNode>
                    {
                        new ZendeRix.Models.ReportFooterNode("Cash", Math.Round(VM.TotalCashAmount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new ZendeRix.Models.ReportFooterNode("UPI", Math.Round(VM.TotalUPIAmount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new ZendeRix.Models.ReportFooterNode("Card", Math.Round(VM.TotalCardAmount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new ZendeRix.Models.ReportFooterNode("DUE", Math.Round(VM.TotalDueAmount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new ZendeRix.Models.ReportFooterNode("Used Wallet", Math.Round(VM.TotalWalletAmount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new ZendeRix.Models.ReportFooterNode("Added Wallet", Math.Round(VM.TotalAddedWalletAmount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString())
                    }
                },
                new ZendeRix.Models.ReportFooterNode("Agent Commision", Math.Round(VM.TotalAgentCommision,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Invoice Count", VM.InvoiceReportMain.Count().ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Return", Math.Round(VM.ReturnTotalSum,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Round off", Math.Round(VM.TotalRoundOff,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Advance", Math.Round(VM.TotalAdvance,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Freight", Math.Round(VM.TotalShipping,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Sales", Math.Round(VM.TotalInoviceAmount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
            };

            // This single call hands the export the report's heading, subtitle, mapped rows and
            // footer tree, together with the output format and report kind. The settings and
            // printer name stored by GenerateReport stay available to it through the thread-local
            // fields.
            RunReportExportSingle(Extension, selectedReportType, ReportName, Title_SUB, dataRows, FooterData);
        }
        /// <summary>
        /// Builds the estimate report from the same InvoiceReportVM type as the sales report, using
        /// the default columns for the estimate kind. Compared with the sales report, its footer
        /// has no payment-mode group and no return or advance totals. Its count and value labels
        /// use the word Estimate.
        /// </summary>
        static void EstimateReport(ZendeRix.VM.Sales.InvoiceReportVM VM, ZendeRix.Constants.ReportOutputExtension Extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string ReportName = "Estimate Report";
            // Unlike the sales and sales order reports, this subtitle repeats the report name
            // before the date range. The result reads as the name, then both dates in dd/MM/yyyy
            // form with the culture's separator.
            string Title_SUB = "Estimate Report " + VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var columns = GetDefaultColumns(selectedReportType);
            // The rows come from InvoiceReportMain, the same collection the sales report uses. The
            // row mapping follows the estimate kind's columns.
            var dataRows = ReportRowMapper.MapModelsToRows(VM.InvoiceReportMain, columns);

            // Every amount goes through the same Math.Round with CurrencyDecimal and culture
            // ToString conversion as in the sales report. The count node is the number of items in
            // InvoiceReportMain. The final Total Estimate Value node again carries the extra true
            // argument.
            var FooterData = new List<ZendeRix.Models.ReportFooterNode>
            {
                new ZendeRix.Models.ReportFooterNode("Agent Commision", Math.Round(VM.TotalAgentCommision,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Estimate Count", VM.InvoiceReportMain.Count().ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Round off", Math.Round(VM.TotalRoundOff,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Freight", Math.Round(VM.TotalShipping,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Estimate Value", Math.Round(VM.TotalInoviceAmount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
            };

            // The export is driven the same way as the sales report, so any settings read through
            // GetSettings apply to estimates too.
            RunReportExportSingle(Extension, selectedReportType, ReportName, Title_SUB, dataRows, FooterData);
        }

        /// <summary>
        /// Builds the sales order report from an InvoiceReportVM. Its footer matches the estimate
        /// footer with a Total Advance line added after the discount. The count and value labels
        /// are the same strings the estimate footer uses, apart from the spelling of the final
        /// label. The columns come from the sales order kind.
        /// </summary>
        static void SalesOrderReport(ZendeRix.VM.Sales.InvoiceReportVM VM, ZendeRix.Constants.ReportOutputExtension Extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string ReportName = "Sales Order Report";
            // The subtitle holds only the date range, formatted in the same way as in the sales
            // report.
            string Title_SUB = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var columns = GetDefaultColumns(selectedReportType);
            // This has the same preconditions as the other two builders: VM and InvoiceReportMain
            // must be non-null before mapping and counting.
            var dataRows = ReportRowMapper.MapModelsToRows(VM.InvoiceReportMain, columns);

            // The amounts here are rounded to CurrencyDecimal digits just as in the other footers.
            // With 0 digits, an advance of 99.5 rounds to even and becomes 100. The final value
            // node is again the only one built with the extra true argument.
            var FooterData = new List<ZendeRix.Models.ReportFooterNode>
            {
                new ZendeRix.Models.ReportFooterNode("Agent Commision", Math.Round(VM.TotalAgentCommision,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Estimate Count", VM.InvoiceReportMain.Count().ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Advance", Math.Round(VM.TotalAdvance,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Round off", Math.Round(VM.TotalRoundOff,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Freight", Math.Round(VM.TotalShipping,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ZendeRix.Models.ReportFooterNode("Total Etimate Value", Math.Round(VM.TotalInoviceAmount,ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
            };

            // Hands the finished report to the shared export routine. This is the last step, after
            // which control returns to GenerateReport and its finally block.
            RunReportExportSingle(Extension, selectedReportType, ReportName, Title_SUB, dataRows, FooterData);
        }
    }
}
