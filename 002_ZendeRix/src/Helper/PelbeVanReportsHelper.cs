using ClosedXML;
using ICSharpCode.SharpZipLib.Zip;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.PProduction;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Crm;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Sales;
using ZendeRix.VM.Services;
using ZendeRix.VM.Stock;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using static ZendeRix.VM.Finance.journalReportVM;
using ZendeRix.Constants;
using ZendeRix.VM.Purchase;
using ZendeRix.VM.Settings;
using Newtonsoft.Json;
using ClosedXML.Excel;
using MySql.Data.MySqlClient;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using ZendeRix;
using System.ComponentModel;
using System.Data;
using static ZendeRix.Models.SalesModel.SalesMarginSearchModel;
using static ZendeRix.VM.PelbeVanReportModel;
using Microsoft.VisualBasic;
using System.CodeDom;
using System.ComponentModel.Design;
using System.Runtime.ConstrainedExecution;
using ZendeRix.Constants;
using static ZendeRix.VM.Services.SubscriptionReportVM;
using Sales = ZendeRix.VM.Sales;
using Services = ZendeRix.VM.Services;
using MySqlX.XDevAPI.Relational;
using Org.BouncyCastle.Utilities.Net;
using ZendeRix.VM;
using static ZendeRix.VM.DamageVM;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.ObjectiveC;
using System.Windows;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using static ZendeRix.Models.AgentModel;
using ZendeRix.VM.Hrm;
using System.Drawing;
using System.IO;
using System.Net.Mail;
using static ZendeRix.Models.HrmModel;
using static ZendeRix.Models.Sealed.PelbevanPref;
using static ZendeRix.Models.BusinessStatus;
using static ZendeRix.Models.JournalModels;
using ZendeRix.Properties.language;
using System.Globalization;
using System.Collections.ObjectModel;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.SupplierModel;
using ZendeRix.VM.More;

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
                    InvoiceCreditReport((ZendeRix.VM.InvoiceCreditReportVM)data, outputfileType, selectedReportType);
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
                    SalesProfitReport((ZendeRix.Models.SalesModel.SalesMarginSearchModel)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.SalesTaxReport)
                    SalesTaxReport((ZendeRix.VM.SalesTaxReportVM)data, outputfileType, selectedReportType);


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
                    AgeingReport((ZendeRix.VM.AgeingReportVM)data, outputfileType, selectedReportType);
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
                    await AccountStatementAsync((ZendeRix.VM.AccStatementVM)data, outputfileType, selectedReportType);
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
                    ItemHistoryReport((ZendeRix.VM.ItemHistoryVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.StockAdjustmentReport)
                    StockAdjustmentReport((ZendeRix.VM.Stock.StockAdjustmentReportVM)data, outputfileType, selectedReportType);

               
                


               
                else if (selectedReportType == Constants.PelbeVanReports.ExpiryReport)
                    ExpiryReport((ZendeRix.VM.Stock.ExpiryReportVM)data, outputfileType, selectedReportType);
                else if (selectedReportType == Constants.PelbeVanReports.DamageReport)
                    DamageReport((ZendeRix.VM.DamageVM.DamageReportVM)data, outputfileType, selectedReportType);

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



    
		private static void AgentReport(InvoiceReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "Agent Report";
			// In a .NET custom format, "/" becomes the current culture's date separator, so the
			// printed separator can differ from "/". The counter reports use a literal "-".
			var SummaryDetail = "Agent Report " + VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);

			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.InvoiceReportMain, ColumnDictionary);


			// Each amount is rounded to the currency's decimal count with Math.Round's default
			// to-even rule. At 0 decimals, 2.5 becomes 2 and 3.5 becomes 4. Only Agent Commision
			// and Total Sales pass true as the third argument.
			List<ReportFooterNode> generalfooterModel = new List<ReportFooterNode>
			{
				new ReportFooterNode
				{
					Title = "Payment Modes",
					Children = new List<ReportFooterNode>
					{
						new ReportFooterNode("Cash", Math.Round(VM.TotalCashAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("UPI", Math.Round(VM.TotalUPIAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("Card", Math.Round(VM.TotalCardAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("DUE", Math.Round(VM.TotalDueAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("Used Wallet", Math.Round(VM.TotalWalletAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("Added Wallet", Math.Round(VM.TotalAddedWalletAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
					}
				},
				
				new ReportFooterNode("Total Invoice Count", VM.InvoiceReportMain.Count().ToString(), false),

				new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Return", Math.Round(VM.ReturnTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Round off", Math.Round(VM.TotalRoundOff,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Advance", Math.Round(VM.TotalAdvance,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Freight", Math.Round(VM.TotalShipping,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Agent Commision", Math.Round(VM.TotalAgentCommision,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
				new ReportFooterNode("Total Sales", Math.Round(VM.TotalInoviceAmount,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
			};


			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, generalfooterModel, null);
			
		}


		private static void InvoiceItemsSummaryReport(InvoiceReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "Sales Items Summary";
			var SummaryDetail = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

			var ColumnDictionary = GetDefaultColumns(selectedReportType);
			var commonlyItems = ItemsModel._itemList?.ItemList;

			var allItems = VM.InvoiceReportMain
				.SelectMany(inv => inv.InvoiceItemList.Select(it =>
				{
					// The lambda writes InvoiceNo and any filled-in Category back onto the item
					// objects held by VM.InvoiceReportMain. Those objects keep the changes after
					// the report is built.
					it.InvoiceNo = inv.InvoiceNo;

					if (string.IsNullOrEmpty(it.Category))
					{
						// UID is compared as a string against ItemId. When the item list is null
						// or has no match, the category becomes "Uncategorized".
						var itemMaster = commonlyItems?.FirstOrDefault(x => x.UID.ToString() == it.ItemId);
						it.Category = itemMaster?.Category ?? "Uncategorized";
					}
					return it;
				}))
				.ToList();

			// Rows merge only when the trimmed id, name and variant index, code and name all
			// match. The same id under two names stays two rows. Tax, Supplier, Category and
			// moreDetails come from the first line in each group. Quantities 1.25 and 0.3334 sum
			// to 1.5834 and are stored as 1.583.
			List<InvoiceReportSingle.InvoiceItemSingleModel> AggregateByUidAndVariant(IEnumerable<InvoiceReportSingle.InvoiceItemSingleModel> src) =>
		 src
		   .GroupBy(it => (
			   id: (it.ItemId ?? "").Trim(),
			   name: it.ItemName ?? "",
			   vi: it.moreDetails?.VIdx ?? 0,     // variant index
			   vc: it.moreDetails?.VCode ?? "",   // variant code (for safety)
			   vn: it.moreDetails?.VName ?? ""    // variant name
		   ))
		   .Select(g => new InvoiceReportSingle.InvoiceItemSingleModel
		   {
			   ItemId = g.Key.id.ToString(),
			   ItemName = g.First().ItemName,
			   Tax = g.First().Tax,
			   Supplier = g.First().Supplier,
			   Category= g.First().Category,
			   moreDetails = g.First().moreDetails,

			   ItemQty = Math.Round(g.Sum(x => x.ItemQty), 3),
			   GTotal = Math.Round(g.Sum(x => x.GTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
		   })
		   .OrderBy(x => x.ItemName)  // order by item name, then variant name
		   .ThenBy(x => x.moreDetails?.VName ?? "")
		   .ToList();


			// Prepare rows depending on toggles
			if (!VM.allItemshow && !VM.allItemshowDept)
			{
				// Just aggregated items
				var aggregatedRows = ReportRowMapper.MapModelsToRows(AggregateByUidAndVariant(allItems), ColumnDictionary);
				// The plain aggregated summary is exported with no footer.
				RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, aggregatedRows, null, null);
				return;
			}

			// Group invoices either by Department or by InvoiceNo
			IEnumerable<IGrouping<string, InvoiceReportSingle.InvoiceItemSingleModel>> grouped =
				VM.allItemshowDept
				? allItems.GroupBy(it => string.IsNullOrWhiteSpace(it.Category) ? "Uncategorized" : it.Category).OrderBy(g => g.Key)
				: allItems.GroupBy(it => string.IsNullOrWhiteSpace(it.InvoiceNo) ? "(no invoice)" : it.InvoiceNo).OrderBy(g => g.Key);

			// Build hierarchical rows (headers + children)
			var Reportdata = new List<ReportDataNode>();
			// If both toggles are set, the department grouping is used. Group keys sort as text,
			// so "10" comes before "9".
			foreach (var g in grouped)
			{
				var items = AggregateByUidAndVariant(g);

				var groupRows = ReportRowMapper.MapModelsToRows(items, ColumnDictionary);
				// A header is added only when its group produced at least one row, so no header
				// appears without rows.
				if (groupRows.Any())
				{
					// The header copies each column's order, title, width, numeric flag and Key
					// from the first data row, with empty values. This makes the group title line
					// up with the columns of the rows under it.
					var header = new ReportDataNode
					{
						Title = g.Key,                      // Dept name OR InvoiceNo
						IsGroup = true,
						IsChild = false,
						Children = groupRows.First().Children
							.Select(c => new ReportDataNode(c.OrderNo, c.Title, "", c.Width, c.IsNumeric, true) { Key=c.Key}
										)
										
										.ToList()
					};

					Reportdata.Add(header);
					Reportdata.AddRange(groupRows);
				}
			}

			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);
		}


		private static void CounterExpenseReport(CounterReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{

			var Title = "Counter Expense Report";
			// Date must have a value, or .Value throws InvalidOperationException before any rows
			// are mapped.
			var SummaryDetail = VM.Date.Value.ToString("dd-MM-yyyy") + ", Agent : " + VM.Agentname;

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);

			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.CounterExpenceList, ColumnDictionary);
			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);
		}


		private static void CounterSalesReport(CounterReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{

			var Title = "Counter Sales Report";
			var SummaryDetail = VM.Date.Value.ToString("dd-MM-yyyy") + ", Agent : " + VM.Agentname;

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);

			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.CounterSalesList, ColumnDictionary);
			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);
		}


		private static void UnclosedCounterReport(CounterReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{

			var Title = "Unclosed Counters Report";
			var SummaryDetail = VM.Date.Value.ToString("dd-MM-yyyy") + ", Agent : " + VM.Agentname;

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);

			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.CounterSalesList, ColumnDictionary);
			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);
		}


		private static void DailySalesStatement(DailysalesStamentVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "";
			var SummaryDetail = "";
			// Month is checked before Week and Week before Year. These three headers take their
			// period from DateTime.Now, not from the VM's dates. Only the daily branch shows
			// Datefrom and DateTo.
			if (VM.Month)
			{
				Title = "Monthly Sales Statement";
				SummaryDetail = $"Statement of {DateTime.Now:MMMM yyyy};";
			}
			else if (VM.Week)
			{
				var now = DateTime.Now;
				// Subtracting Monday's value and wrapping with (7 + x) % 7 gives the days back to
				// Monday. On Sunday, 0 - 1 = -1 and (7 - 1) % 7 = 6. On Wednesday it is 2, and on
				// Monday it is 0.
				int shiftFromMon = (int)now.DayOfWeek - (int)DayOfWeek.Monday;
				int daysToMonday = (7 + shiftFromMon) % 7;

				// Start on most recent Monday (could be today)
				var firstDayOfWeek = now.AddDays(-daysToMonday).Date;
				// The range runs from Monday through the Sunday six days later.
				var lastDayOfWeek = firstDayOfWeek.AddDays(6);
				Title = "Weekly Sales Statement";
				SummaryDetail = $"Statement of {firstDayOfWeek:yyyy-MM-dd} to {lastDayOfWeek:yyyy-MM-dd}";
			}
			else if (VM.Year)
			{
				Title = "Yearly Sales Statement";
				SummaryDetail = $"Yearly Sales Statement for {DateTime.Now:yyyy}";
			}
			else
			{
				Title = "Daily Sales Statement";
				SummaryDetail = VM.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");
			}
			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);
			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.FilterStatement, ColumnDictionary);
			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);

		}


		
		private static void FastMoveItemReport(FastMoveItemReportVm VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "Fast Move Items Report";
			var SummaryDetail = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");


			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);
			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.FastMoveitemsreportlistMain, ColumnDictionary);
			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);

		}


		private static void InvoiceCreditReport(InvoiceCreditReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "Invoice Credit Report";
			// CreditModel supplies the dates, the rows and the grand total, so it must not be
			// null.
			var SummaryDetail = VM.CreditModel.FromDate.ToString("dd/MM/yyyy") + " to " + VM.CreditModel.ToDate.ToString("dd/MM/yyyy");

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);
			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.CreditModel.ivnList, ColumnDictionary);
			List<ReportFooterNode> generalfooterModel = new List<ReportFooterNode>
			{

				 new ReportFooterNode("Grand Total", Math.Round(VM.CreditModel.GrandTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
			};

			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, generalfooterModel, null);

		}

		private static void InvoiceTrashReport(InvoiceTrashVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "Invoice Trash Report";
			// FromDate and ToDate must both have values, or .Value throws
			// InvalidOperationException.
			var SummaryDetail = VM.FromDate.Value.ToString("dd/MM/yyyy") + " to " + VM.ToDate.Value.ToString("dd/MM/yyyy");

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);
			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.Trashlist, ColumnDictionary);


			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);
		}




		/// <summary>
		/// The first set flag wins, in the order date, item, category, invoice number, split
		/// invoice. Returns null when none is set. Names in the set match column names without
		/// regard to case.
		/// </summary>
		internal static HashSet<string>? GetSalesByItemVisibleColumnValues(SalesByItemVM vm)
		{

			if (vm.GroupByDate)
			{
				return new(StringComparer.OrdinalIgnoreCase) { "Date", "ItemName", "UID", "Qty", "TotalBuyingPrice", "SellingPrice", "Discount", "TotalSellingPrice", "MRP", "TotalMRP" };

			}
			if (vm.GroupByItem)
			{
				return new(StringComparer.OrdinalIgnoreCase) {  "UID", "Code","PartNo", "ItemName", "Measurement", "Qty", "TotalBuyingPrice", "SellingPrice", "Discount", "TotalSellingPrice", "MRP", "TotalMRP" };

			}
			if (vm.GroupByCategory)
			{
				return new(StringComparer.OrdinalIgnoreCase)
									{
										"Category",
										"Qty", "TotalBuyingPrice", "SellingPrice", "Discount", "TotalSellingPrice", "MRP", "TotalMRP"
									};
			}
			if (vm.GroupByInvoiceNo)
			{

				return new(StringComparer.OrdinalIgnoreCase) { "Date", "InvoiceNo", "CustomerName", "CusMobile", "AgentName", "Biller", "UID", "Code", "PartNo", "ItemName", "Qty", "TotalBuyingPrice", "SellingPrice", "Discount", "TotalSellingPrice", "MRP", "TotalMRP" };
			}
			if (vm.SplitInvoice)
			{
				return new(StringComparer.OrdinalIgnoreCase) { "UID", "Code","PartNo", "ItemName", "Measurement", "Qty", "TotalBuyingPrice", "SellingPrice", "Discount", "TotalSellingPrice", "MRP", "TotalMRP" };
			}
			return null;
		}

        /// <summary>
        /// Returns null when the group defines no columns. Callers then leave the settings
        /// untouched. Matching ignores case, as the lookups elsewhere in this class do.
        /// </summary>
        internal static HashSet<string>? GetSalesProfitVisibleColumnValues(SalesMarginSearchModel vm)
        {
            var visibleColumns = GetSalesProfitColumnsForGroup(vm.ProfitgpCombo);
            return visibleColumns.Count == 0
                ? null
                : new HashSet<string>(visibleColumns.Select(c => c.Value), StringComparer.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Forces the selected profit group's columns to show, with the group's titles, and hides
        /// every other column. It edits settings in place.
        /// </summary>
        internal static void ApplySalesProfitRuntimeColumnVisibility(
            SalesMarginSearchModel vm,
            ReportExportSettings settings,
            PelbeVanReports reportType = PelbeVanReports.SalesProfitReport)
        {
            var visibleSet = GetSalesProfitVisibleColumnValues(vm);
            if (visibleSet == null)
                return;

            var groupColumns = GetSalesProfitColumnsForGroup(vm.ProfitgpCombo);
            // This throws if the group defines two columns whose Values differ only by case.
            var groupColumnByValue = groupColumns.ToDictionary(
                c => c.Value,
                c => c,
                StringComparer.OrdinalIgnoreCase);

            // With no saved column settings, start from the report's default columns.
            bool savedLabelDefaultsEmpty = settings.Columns == null || !settings.Columns.Any();
            // Defaults are loaded only when nothing is saved. A saved list, even a partial one, is
            // kept and then patched by the loops below.
            if (savedLabelDefaultsEmpty)
            {
                var defaultCols = GetDefaultColumns(reportType);
                if (defaultCols != null)
                {
                    settings.Columns = defaultCols
                        .Select(c => new ReportDataNode(
                            c.OrderNo,
                            c.Title,
                            c.Value,
                            c.Width,
                            c.IsNumeric,
                            true)
                        {
                            IsVisible = c.DefaultVisibility,
                            ShowInReport = c.ShowInReport,
                            Note = c.Note
                        })
                        .ToList();
                }
            }

            // GetDefaultColumns may return null, so this guarantees a list for the group loop to
            // add to.
            settings.Columns ??= new List<ReportDataNode>();

            // Every column of the selected group must exist, be shown and carry the group's title.
            foreach (var groupCol in groupColumns)
            {
                var existing = settings.Columns.FirstOrDefault(c =>
                    string.Equals(c.Value, groupCol.Value, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    settings.Columns.Add(new ReportDataNode(
                        groupCol.OrderNo,
                        groupCol.Title,
                        groupCol.Value,
                        groupCol.Width,
                        groupCol.IsNumeric,
                        true));
                    // [^1] is the node just added.
                    settings.Columns[^1].IsVisible = true;
                    settings.Columns[^1].ShowInReport = true;
                }
                else
                {
                    existing.IsVisible = true;
                    existing.ShowInReport = true;
                    // The group title replaces any title held in the saved settings.
                    existing.Title = groupCol.Title;
                }
            }

            // Any column not in the group set must not show (saved JSON may mark it visible).
            foreach (var col in settings.Columns)
            {
                // The group loop above has already ensured every group column exists. This pass
                // hides everything else and also fixes later columns whose Value duplicates a
                // group column, since that loop updated only the first match.
                if (!visibleSet.Contains(col.Value))
                {
                    col.IsVisible = false;
                    col.ShowInReport = false;
                    continue;
                }

                if (groupColumnByValue.TryGetValue(col.Value, out var groupDef))
                {
                    col.ShowInReport = true;
                    col.Title = groupDef.Title;
                    // Such a duplicate is re-shown only when its group definition is visible by
                    // default. The first match was already forced visible above.
                    if (!col.IsVisible && groupDef.DefaultVisibility)
                        col.IsVisible = true;
                }
            }
        }


        /// <summary>
        /// Hides every export column that is not among the columns visible in the Sales By Item view.
        /// </summary>
        internal static void ApplySalesByItemRuntimeColumnVisibility(
            SalesByItemVM vm,
            ReportExportSettings settings,
            PelbeVanReports reportType = PelbeVanReports.SalesByItemReport)
        {
            var visibleSet = GetSalesByItemVisibleColumnValues(vm);
            if (visibleSet == null)
                return;

            // With no saved column settings, start from the report defaults so the filter has columns to act on.
            if (settings.Columns == null || !settings.Columns.Any())
            {
                var defaultCols = GetDefaultColumns(reportType);
                if (defaultCols != null)
                {
                    settings.Columns = defaultCols
                        .Select(c => new ReportDataNode(
                            c.OrderNo,
                            c.Title,
                            c.Value,
                            c.Width,
                            c.IsNumeric,
                            true)
                        {
                            IsVisible = c.DefaultVisibility,
                            ShowInReport = c.ShowInReport,
                            Note = c.Note
                        })
                        .ToList();
                }
            }

            // Still null when nothing is saved and the report has no default columns, so there is
            // nothing to filter.
            if (settings.Columns == null)
                return;

            foreach (var col in settings.Columns)
            {
                // Only IsVisible is cleared here. ShowInReport is left as saved and no column is
                // forced visible, unlike the profit report.
                if (!visibleSet.Contains(col.Value))
                    col.IsVisible = false;
            }
        }


        private static void SalesByItemReport(SalesByItemVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string ReportName = "Sales By Item Report";
            // In a custom format, "/" is the current culture's date separator, so the range text
            // depends on culture.
            string ReportTimestamp = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var reportColumns = GetDefaultColumns(selectedReportType);
            // Rows are mapped with the default columns. Which of them show is decided later
            // through the settings.
            var rowList = ReportRowMapper.MapModelsToRows(VM.SalesByItemMainList, reportColumns!);

            // Amounts are rounded to the currency's decimals. TotalQty is printed as it stands.
            var footerNode = new List<ReportFooterNode>()
            {
                new("Total Qty", VM.TotalQty.ToString(), false),
                new("Total MRP", Math.Round(VM.TotalMrp, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new("Total Buying Price", Math.Round(VM.TotalBuyingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new("Total Selling Price", Math.Round(VM.TotalSellingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new("Grand Selling Amount", Math.Round(VM.Grandtotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
            };

            // Use the settings set for this export, else the saved settings of this report type.
            var settings = _currentSettings ?? GetCurrentSettings(selectedReportType);

            // Hide the columns that are not visible in the view.
            ApplySalesByItemRuntimeColumnVisibility(VM, settings, selectedReportType);

            // Sales By Item report uses a single overall total, not nested by-group footers.
            RunReportExportSingle(extension, selectedReportType, ReportName, ReportTimestamp, rowList, footerNode, settings);
        }


        private static void SalesOrderItemsReport(SalesOrderItemReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string ReportName = "Sales Order Item Report";
            string ReportTimestamp = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var reportColumns = GetDefaultColumns(selectedReportType);
            var rowList = ReportRowMapper.MapModelsToRows(VM.OrderItemList!, reportColumns!);

            // No footer and no settings are passed for this report.
            RunReportExportSingle(extension, selectedReportType, ReportName, ReportTimestamp, rowList, null, null);
        }


        /// <summary>
        /// Builds the profit export for the chosen group. The rows are rounded to the currency's
        /// decimals, with Net Profit shown as a percentage and a footer nested by price, tax and
        /// profit.
        /// </summary>
        private static void SalesProfitReport(SalesMarginSearchModel VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string ReportName = "Sales Profit Report";
            string ReportTimestamp = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            List<ReportDataNode> rowList = new List<ReportDataNode>();
            // The row rounding uses this value. The footer reads the same preference directly.
            int decimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            List<ReportFooterNode> footerNode;
            ReportExportSettings settings;
            // The group name must match exactly, including case. With no match, rowList stays
            // empty and the export still runs with the footer.
            if (VM.ProfitgpCombo == "Invoice Group")
            {
                // These lists decide which fields are mapped into rows. Visibility and titles come
                // from GetSalesProfitColumnsForGroup in the visibility pass.
                var reportColumns = new List<ReportDataNode>()
                {
                    new(1, "Sales Date", "SalesDate", 5, false, true),
                    new(2, "Invoice No", "InvoiceNo", 5, false, true),
                    new(3, "Quantity", "Quantity", 5, true, true),
                    new(4, "Buying Cost", "BuyingCost", 5, true, true),
                    new(5, "Measurement", "Measurement", 5, false, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 5, true, true),
                    new(7, "Selling Total", "SellingTotal", 5, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new(9, "Profit", "Profit", 5, true, true),
                    new(10, "Net Profit %", "NetProfit", 5, true, true),
                };
                rowList = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, decimals), reportColumns);
            }
            else if (VM.ProfitgpCombo == "Item Group")
            {
                var reportColumns = new List<ReportDataNode>()
                {
                    new(1, "Item ID", "ItemId", 5, false, true),
                    new(2, "Item Name", "ItemName", 10, false, true),
                    new(3, "Measurement", "Measurement", 5, false, true),
                    new(4, "Buying Cost", "BuyingCost", 5, true, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 5, true, true),
                    new(7, "Selling Total", "SellingTotal", 5, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new(9, "Profit", "Profit", 5, true, true),
                    new(10, "Net Profit %", "NetProfit", 5, true, true),
                };
                rowList = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, decimals), reportColumns);
            }
            else if (VM.ProfitgpCombo == "Day Group")
            {
                var reportColumns = new List<ReportDataNode>()
                {
                    new(1, "Sales Date", "SalesDate", 5, false, true),
                    new(4, "Buying Cost", "BuyingCost", 5, true, true),
                    new(5, "Measurement", "Measurement", 5, false, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 5, true, true),
                    new(7, "Selling Total", "SellingTotal", 5, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new(9, "Profit", "Profit", 5, true, true),
                    new(10, "Net Profit %", "NetProfit", 5, true, true),
                };
                rowList = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, decimals), reportColumns);
            }
            else if (VM.ProfitgpCombo == "Customer Group")
            {
                var reportColumns = new List<ReportDataNode>()
                {
                    new(1, "Customer", "Customer", 10, false, true),
                    new(4, "Buying Cost", "BuyingCost", 5, true, true),
                    new(5, "Measurement", "Measurement", 5, false, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 5, true, true),
                    new(7, "Selling Total", "SellingTotal", 5, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new(9, "Profit", "Profit", 5, true, true),
                    new(10, "Net Profit %", "NetProfit", 5, true, true),
                };
                rowList = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, decimals), reportColumns);
            }
            else if (VM.ProfitgpCombo == "Department Group")
            {
                var reportColumns = new List<ReportDataNode>()
                {
                    new(1, "Department", "Category", 10, false, true),
                    new(4, "Buying Cost", "BuyingCost", 5, true, true),
                    new(5, "Measurement", "Measurement", 5, false, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 5, true, true),
                    new(7, "Selling Total", "SellingTotal", 5, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new(9, "Profit", "Profit", 5, true, true),
                    new(10, "Net Profit %", "NetProfit", 5, true, true),
                };
                rowList = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, decimals), reportColumns);
            }

            // The suffix is added after mapping because it works on the mapped string values. The
            // footer adds its own "%" separately.
            AppendPercentSuffixToColumn(rowList, "NetProfit");

            footerNode = new List<ReportFooterNode>()
            {
                new ReportFooterNode
                {
                    Title = "Total Buying Price",
                    Children = new List<ReportFooterNode>
                    {
                        new("Cost", Math.Round(VM.SumBuyingCost, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                        new("Incl. Tax", Math.Round(VM.totalBuyWithTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                    }
                },
                new ReportFooterNode
                {
                    Title = "Total Selling Price",
                    Children = new List<ReportFooterNode>
                    {
                        new("Excl. Tax", Math.Round(VM.SumSellingTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                        new("Incl. Tax", Math.Round(VM.Tselprice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                    }
                },
                new ReportFooterNode
                {
                    Title = "Profit",
                    Children = new List<ReportFooterNode>
                    {
                        new("Total Profit Amount", Math.Round(VM.SumProfit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                        new("Net Profit %", Math.Round(VM.totProfit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString() + "%", true),
                        new("Gross Profit %", Math.Round(VM.totGrossProfit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString() + "%", true),
                    }
                },
            };

            // Serializing and deserializing gives an independent copy, so the footer flags and the
            // column visibility pass below change only this export's settings, not the object
            // GetCurrentSettings returned. The fallback covers a null result, which the
            // deserializer returns for the JSON "null".
            settings = JsonConvert.DeserializeObject<ReportExportSettings>(
                JsonConvert.SerializeObject(GetCurrentSettings(selectedReportType))) ?? new ReportExportSettings();

            // These flags apply to this export only, because settings is the copy made above.
            settings.PrintIncludeReportFooter = true;
            settings.IncludeTableHeaderOnAllPages = true;

            ApplySalesProfitRuntimeColumnVisibility(VM, settings, selectedReportType);

            RunReportExportSingle(extension, selectedReportType, ReportName, ReportTimestamp, rowList, footerNode, settings);
        }


        private static void AppendPercentSuffixToColumn(List<ReportDataNode> rows, string columnKey)
        {
            // Null rows or an empty key make this a no-op. Rows without children are skipped.
            if (rows == null || string.IsNullOrEmpty(columnKey))
                return;

            foreach (var r in rows)
            {
                if (r.Children == null)
                    continue;
                foreach (var c in r.Children)
                {
                    if (!string.Equals(c.Key, columnKey, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Empty cells get no "%". Values already ending in "%" are skipped, so calling
                    // this twice does not give "%%".
                    if (string.IsNullOrEmpty(c.Value) || c.Value.EndsWith("%", StringComparison.Ordinal))
                        continue;
                    c.Value = c.Value + "%";
                }
            }
        }


        /// <summary>
        /// This is lazy: rounding happens while the row mapper enumerates. It builds new objects
        /// and leaves the source rows unchanged. Math.Round rounds midpoints to even by default, so
        /// 2.125 at 2 decimals gives 2.12, not 2.13. Quantity always keeps 3 decimals, whatever the
        /// currency.
        /// </summary>
        private static IEnumerable<SalesProfitSingle> RoundSalesProfitForExport(IEnumerable<SalesProfitSingle> rows, int decimals)
        {
            foreach (var x in rows)
            {
                yield return new SalesProfitSingle
                {
                    SalesDate = x.SalesDate,
                    InvoiceNo = x.InvoiceNo,
                    InvoiceType = x.InvoiceType,
                    ItemId = x.ItemId,
                    ItemName = x.ItemName,
                    Category = x.Category,
                    MainCategory = x.MainCategory,
                    SubCategory = x.SubCategory,
                    Customer = x.Customer,
                    CustomerId = x.CustomerId,
                    AgentId = x.AgentId,
                    Measurement = x.Measurement,
                    Quantity = Math.Round(x.Quantity, 3),
                    BuyingCost = Math.Round(x.BuyingCost, decimals),
                    TotalBuyingWithTax = Math.Round(x.TotalBuyingWithTax, decimals),
                    SellingTotal = Math.Round(x.SellingTotal, decimals),
                    TotalSellingWithTax = Math.Round(x.TotalSellingWithTax, decimals),
                    Profit = Math.Round(x.Profit, decimals),
                    NetProfit = Math.Round(x.NetProfit, decimals),
                    GrossProfit = Math.Round(x.GrossProfit, decimals),
                };
            }
        }

        // ── Sales Profit: column defn per ProfitgpCombo ────────────────────────
        internal static List<ReportDataNode> GetSalesProfitColumnsForGroup(string profitGroup)
        {
            // A null group becomes an empty string and, like any unlisted name, gets the Invoice
            // Group columns, so every path returns a non-empty list.
            switch(profitGroup ?? string.Empty)
            {
                case "Item Group":
                    // Buying Price starts hidden through DefaultVisibility. It still belongs to
                    // the group, so the hiding pass keeps it in the report settings.
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Item ID", "ItemId", 8,  false, true),
                        new ReportDataNode(2, "Item Name", "ItemName", 10, false, true),
                        new ReportDataNode(3, "Measurement", "Measurement", 8,  false, true),
                        new ReportDataNode(4, "Quantity", "Quantity", 8,  true,  true),
                        new ReportDataNode(5, "Buying Price", "BuyingPrice", 8,  true,  true) { DefaultVisibility = false},
                        new ReportDataNode(5 , "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(6, "Total Buying Cost With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(7, "Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(8, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(9, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(10, "Net Profit %", "NetProfit", 8, true, true),
                        new ReportDataNode(11, "Gross Profit %", "GrossProfit", 8, true, true),
                    };

                case "Day Group":
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Sales Date", "SalesDate", 11, false, true),
                        new ReportDataNode(2 , "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(3, "Measurement", "Measurement", 8,  false, true),
                        new ReportDataNode(4, "Total Buying Cost With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(5, "Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(6, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(7, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(8, "Net Profit %", "NetProfit", 8, true, true),
                        new ReportDataNode(9, "Gross Profit %", "GrossProfit", 8, true, true),
                    };

                case "Customer Group":
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(2 , "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(3, "Measurement", "Measurement", 8,  false, true),
                        new ReportDataNode(4, "Total Buying Cost With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(5, "Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(6, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(7, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(8, "Net Profit %", "NetProfit", 8, true, true),
                        new ReportDataNode(9, "Gross Profit %", "GrossProfit", 8, true, true),
                    };

                case "Department Group":
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Department" , "Category", 10, false, true),
                        new ReportDataNode(2 , "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(3, "Measurement", "Measurement", 8,  false, true),
                        new ReportDataNode(4, "Total Buying Cost With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(5, "Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(6, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(7, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(8, "Net Profit %", "NetProfit", 8, true, true),
                        new ReportDataNode(9, "Gross Profit %", "GrossProfit", 8, true, true),
                    };

                default: // Invoice Group
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Sales Date", "SalesDate", 11,  false, true),
                        new ReportDataNode(2, "Invoice No", "InvoiceNo", 8,  false, true),
                        new ReportDataNode(3, "Agent", "AgentName", 8,  false, true),
                        new ReportDataNode(4, "Quantity", "Quantity", 5,  true,  true),
                        new ReportDataNode(5, "Buying Price", "BuyingPrice", 8,  true,  true) { DefaultVisibility = false },
                        new ReportDataNode(5 , "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(6, "Measurement", "Measurement", 8,  false, true),
                        new ReportDataNode(7, "Total Buying Cost With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(8,"Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(9, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(10, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(11, "Net Profit %", "NetProfit", 8, true, true),
                        new ReportDataNode(12, "Gross Profit %", "GrossProfit", 8, true, true),
                    };
            }
        }








		/// <summary>
		/// Builds the column layout from the first set mode flag, checked in the order All,
		/// Invoice, Item, Hsn, Date. If no flag is set, the list stays empty and the mapper gets no
		/// columns.
		/// </summary>
		private static void SalesTaxReport(SalesTaxReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "Sales Tax Report";
			// In a custom date format, "/" is replaced by the current culture's date separator.
			// Under a culture that uses "." the range prints as 01.04.2024, for example.
			string reportDateRange = VM.searchmodel.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.searchmodel.DateTo.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = new List<ReportDataNode>();
			if (VM.searchmodel.AllBool)
			{
				columns = new List<ReportDataNode>()
				{
					new ReportDataNode(1,  "Date",                 "Date",          5, false, true),
					new ReportDataNode(2,  "InvoiceNo",            "InvoiceNo",     5, false, true),
					new ReportDataNode(3,  "Item",                 "Item",          10, false, true),
					new ReportDataNode(4,  "Hsn Code",             "HSNCode",       10, false, true),
					new ReportDataNode(5,  "Unit of Measurement",  "Unit",          5, false, true),
					new ReportDataNode(6,  "Quantity",             "Qty",           5, false, true),
					new ReportDataNode(7,  "Unit Rate",            "UnitRate",      5, false, true),
					new ReportDataNode(8,  "Cess",                 "Cess",          5, false, true),
					new ReportDataNode(9,  "Discount",             "Discount",      5, false, true),
					new ReportDataNode(10, "PlaceofSupply",        "PlaceofSupply", 10, false, true),
					new ReportDataNode(11, "Customer",             "Customer",      10, false, true),
					new ReportDataNode(12, VM.TaxRegistrationNumberLabel,      "GstNo",         10, false, true),
					new ReportDataNode(13, VM.searchmodel.VatCheck ? "VAT %" : "GST",               "Gst",           5, false, true),
					new ReportDataNode(14, "TaxableValue",         "TaxableValue",  5, true,  true)
				};
				// VAT mode shows one tax column in place of the IGST/CGST/SGST split. Its key is
				// still TotalGST, so the same row field fills the tax amount in both modes.
				if (VM.searchmodel.VatCheck)
				{
					columns.Add(new ReportDataNode(15, "VAT",              "TotalGST",      5, false, true));
				}
				else
				{
					columns.Add(new ReportDataNode(15, "IGST",             "IGST",          5, true,  true));
					columns.Add(new ReportDataNode(16, "CGST",             "CGST",          5, true,  true));
					columns.Add(new ReportDataNode(17, "SGST",             "SGST",          5, true,  true));
				}
				// The title and the key both switch here. In VAT mode this column reads TotalTax,
				// and the settings block below looks that key up.
				columns.Add(new ReportDataNode(18, VM.searchmodel.VatCheck ? "TOTAL TAX" : "TotalGST",        VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST",  5, true,  true));
				columns.Add(new ReportDataNode(19, "SubTotal",         "SubTotal",      5, true,  true));
				columns.Add(new ReportDataNode(20,  "FreightCharge",   "FreightCharge", 5, true,  true));
				columns.Add(new ReportDataNode(21, "GrandTotal",       "GrandTotal",    5, true,  true));
			}
			else if (VM.searchmodel.InvoiceBool)
			{
				columns = new List<ReportDataNode>()
				{
					new ReportDataNode(1,  "Date",                "Date",          5, false, true),
					new ReportDataNode(2,  "InvoiceNo",           "InvoiceNo",     5, false, true),
					new ReportDataNode(6,  "Quantity",            "Qty",           5, false, true),
					new ReportDataNode(8,  "Cess",                "Cess",          5, false, true),
					new ReportDataNode(4,  "Hsn Code",            "HSNCode",       10, false, true),
					new ReportDataNode(9,  "Discount",            "Discount",      5, true,  true),
					new ReportDataNode(10,  "PlaceofSupply",       "PlaceofSupply", 10, false, true),
					new ReportDataNode(11, "Customer",            "Customer",      10, false, true),
					new ReportDataNode(12, VM.TaxRegistrationNumberLabel,     "GstNo",         10, false, true),
					new ReportDataNode(14, "TaxableValue",        "TaxableValue",  5, true,  true)
				};
				if (VM.searchmodel.VatCheck)
				{
					columns.Add(new ReportDataNode(15, "VAT",             "TotalGST",      5, true,  true));
				}
				else
				{
					columns.Add(new ReportDataNode(15, "IGST",            "IGST",          5, true,  true));
					columns.Add(new ReportDataNode(16, "CGST",            "CGST",          5, true,  true));
					columns.Add(new ReportDataNode(17, "SGST",            "SGST",          5, true,  true));
				}
				columns.Add(new ReportDataNode(18, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
				columns.Add(new ReportDataNode(19, "SubTotal",        "SubTotal",      5, true,  true));
				columns.Add(new ReportDataNode(20,  "FreightCharge",   "FreightCharge", 5, true,  true));
				columns.Add(new ReportDataNode(21, "GrandTotal",      "GrandTotal",    5, true,  true));
			}
			else if (VM.searchmodel.ItemBool)
			{

				columns = new List<ReportDataNode>()
				{
					new ReportDataNode(3,  "Item",               "Item",          10, false, true),
					new ReportDataNode(4,  "Hsn Code",           "HSNCode",       10, false, true),
					new ReportDataNode(5,  "Unit of Measurement","Unit",          5, false, true),
					new ReportDataNode(6,  "Quantity",           "Qty",           5, false, true),
					new ReportDataNode(8,  "Cess",               "Cess",          5, true,  true),
					new ReportDataNode(9,  "Discount",           "Discount",      5, true,  true),
					new ReportDataNode(10,  "PlaceofSupply",      "PlaceofSupply", 10, false, true),
					new ReportDataNode(11, "Customer",           "Customer",      10, false, true),
					new ReportDataNode(12, VM.searchmodel.VatCheck ? "VAT %" : "GST",           "Gst",           5, false, true),
					new ReportDataNode(13, "TaxableValue",       "TaxableValue",  5, true,  true)
				};
				if (VM.searchmodel.VatCheck)
				{
					columns.Add(new ReportDataNode(14, "VAT",            "TotalGST",      5, false, true));
				}
				else
				{
					columns.Add(new ReportDataNode(14, "IGST",           "IGST",          5, true,  true));
					columns.Add(new ReportDataNode(15, "CGST",           "CGST",          5, true,  true));
					columns.Add(new ReportDataNode(16, "SGST",           "SGST",          5, true,  true));
				}
				columns.Add(new ReportDataNode(17, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
				columns.Add(new ReportDataNode(18, "SubTotal",       "SubTotal",      5, true,  true));
				columns.Add(new ReportDataNode(20, "GrandTotal",     "GrandTotal",    5, true,  true));
			}
			else if (VM.searchmodel.HsnBool)
			{
				columns = new List<ReportDataNode>()
				{
					new ReportDataNode(4,  "Hsn Code",            "HSNCode",       10, false, true),
					new ReportDataNode(5,  "Unit of Measurement", "Unit",         5, false, true),
					new ReportDataNode(6,  "Quantity",            "Qty",          5, false, true),
					new ReportDataNode(8,  "Cess",                "Cess",         5, true,  true),
					new ReportDataNode(9,  "Discount",            "Discount",     5, true,  true),
					new ReportDataNode(10,  "PlaceofSupply",       "PlaceofSupply",10, false, true),
					new ReportDataNode(11, "Customer",            "Customer",     10, false, true),
					new ReportDataNode(13, VM.searchmodel.VatCheck ? "VAT %" : "GST",            "Gst",           5, true,  true),
					new ReportDataNode(14, "TaxableValue",        "TaxableValue", 5, true,  true)
				};
				if (VM.searchmodel.VatCheck)
				{
					columns.Add(new ReportDataNode(15, "VAT",             "TotalGST",     5, false, true));
				}
				else
				{
					columns.Add(new ReportDataNode(15, "IGST",            "IGST",         5, true,  true));
					columns.Add(new ReportDataNode(16, "CGST",            "CGST",         5, true,  true));
					columns.Add(new ReportDataNode(17, "SGST",            "SGST",         5, true,  true));
				}
				columns.Add(new ReportDataNode(18, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
				columns.Add(new ReportDataNode(19, "SubTotal",        "SubTotal",     5, false, true));
				columns.Add(new ReportDataNode(21, "GrandTotal",     "GrandTotal",    5, false, true));
			}
			else if (VM.searchmodel.DateBool)
			{
				columns = new List<ReportDataNode>()
				{
					new ReportDataNode(1,  "Date",                "Date",          5, false, true),
					new ReportDataNode(6,  "Quantity",            "Qty",           5, false, true),
					new ReportDataNode(8,  "Cess",                "Cess",          5, true,  true),
					new ReportDataNode(9,  "Discount",            "Discount",      5, true,  true),
					new ReportDataNode(10,  "PlaceofSupply",       "PlaceofSupply", 10, false, true),
					new ReportDataNode(14, "TaxableValue",        "TaxableValue",  5, true,  true)
				};
				if (VM.searchmodel.VatCheck)
				{
					columns.Add(new ReportDataNode(15, "VAT",             "TotalGST",      5, true,  true));
				}
				else
				{
					columns.Add(new ReportDataNode(15, "IGST",            "IGST",          5, true,  true));
					columns.Add(new ReportDataNode(16, "CGST",            "CGST",          5, true,  true));
					columns.Add(new ReportDataNode(17, "SGST",            "SGST",          5, true,  true));
				}
				columns.Add(new ReportDataNode(18, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
				columns.Add(new ReportDataNode(19, "SubTotal",        "SubTotal",      5, true,  true));
			}


			// Rows are produced from the layout just chosen, so the column set and order follow
			// the mode flag. The exporter settings applied later are a separate object.
			var mainData = ReportRowMapper.MapModelsToRows(VM.SalesTaxReportMainList, columns);

			var footerNodes = new List<ReportFooterNode>();
			// Every footer amount is rounded to the currency's decimal count. With 2 decimals,
			// 12.3456 becomes "12.35". Midpoints go to the even digit by default, and the text
			// comes from the current culture's ToString.
			footerNodes.Add(new ReportFooterNode("Taxable", Math.Round(VM.TaxableValue, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
			if(VM.searchmodel.VatCheck)
			{
				footerNodes.Add(new ReportFooterNode("VAT", Math.Round(VM.TotalGST, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
				footerNodes.Add(new ReportFooterNode("Total CESS", Math.Round(VM.TotalCess, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
				footerNodes.Add(new ReportFooterNode("Total Tax", Math.Round(VM.TotalSumTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
			}
			else
			{
				// In GST mode the total GST footer carries its IGST/SGST/CGST parts as children,
				// not as separate top-level lines.
				footerNodes.Add(new ReportFooterNode()
				{
					Title = "Total GST",
					Value = Math.Round(VM.TotalGST, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),
					Children = new List<ReportFooterNode>()
					{
						new ReportFooterNode("IGST", Math.Round(VM.TotalIGST, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("SGST", Math.Round(VM.TotalSGST, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("CGST", Math.Round(VM.TotalCGST, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)
					}
				});
				footerNodes.Add(new ReportFooterNode("Total CESS", Math.Round(VM.TotalCess, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
			}
			footerNodes.Add(new ReportFooterNode("Subtotal", Math.Round(VM.SubTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
			footerNodes.Add(new ReportFooterNode("Freight Charge", Math.Round(VM.SumFreightCharge, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
			footerNodes.Add(new ReportFooterNode("Grand Total", Math.Round(VM.GrandTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));

			// A settings object already held in _currentSettings takes precedence over loading one
			// for this report type. It is changed in place below, so the edits stay on that object
			// for later runs.
			var settingsToUse = _currentSettings ?? GetCurrentSettings(selectedReportType);
			if (settingsToUse != null)
			{
				// A null column list is replaced so the TotalTax lookup and Add below can run.
				if (settingsToUse.Columns == null)
				{
					settingsToUse.Columns = new List<ReportDataNode>();
				}

				// The column is found by key, not by id, so repeated runs add it only once.
				var totalTaxCol = settingsToUse.Columns.FirstOrDefault(c => c.Value == "TotalTax");
				if (totalTaxCol == null)
				{
					// This is only reached when the settings have no TotalTax column. In GST mode
					// nothing below changes the column it adds.
					totalTaxCol = new ReportDataNode(18, "Total Tax", "TotalTax", 5, false, true);
					settingsToUse.Columns.Add(totalTaxCol);
				}

				// Titles are rewritten in both branches so that settings reused across runs do not
				// keep the other mode's "VAT" or "GST %" wording.
				if (VM.searchmodel.VatCheck)
				{
					totalTaxCol.IsVisible = true;
					totalTaxCol.Title = "Total Tax";

					var gstCol = settingsToUse.Columns.FirstOrDefault(c => c.Value == "Gst");
					if (gstCol != null)
					{
						gstCol.Title = "VAT %";
					}

					var totalGSTCol = settingsToUse.Columns.FirstOrDefault(c => c.Value == "TotalGST");
					if (totalGSTCol != null)
					{
						totalGSTCol.Title = "VAT";
					}
				}
				else
				{
					var gstCol = settingsToUse.Columns.FirstOrDefault(c => c.Value == "Gst");
					if (gstCol != null)
					{
						gstCol.Title = "GST %";
					}

					var totalGSTCol = settingsToUse.Columns.FirstOrDefault(c => c.Value == "TotalGST");
					if (totalGSTCol != null)
					{
						totalGSTCol.Title = "TotalGST";
					}
				}
			}

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, footerNodes, settingsToUse);
		}


		private static void CustomerGroupPriceReport(CGPReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			// A null model ends the call without exporting anything.
			if (VM == null)
			{
				return;
			}
			string reportTitle = "Customer Group Price Report";
			string reportDateRange = VM.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.Dateto.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
			var mainData = ReportRowMapper.MapModelsToRows(VM.CustomerGroupList, columns);

			// These totals are not rounded, so they print with however many decimals the values
			// hold.
			var footerNodes = new List<ReportFooterNode>()
			{
				new ReportFooterNode("Total Qty", VM.TotalQty.ToString(), false),
				new ReportFooterNode("Total Rate", VM.TotalRate.ToString(), false),
				new ReportFooterNode("Total LR", VM.TotalLR.ToString(), false),
				new ReportFooterNode("Total Freight", VM.TotalFreight.ToString(), false),
				new ReportFooterNode("Total Sales", VM.GrandTotal.ToString(), true)
			};

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, footerNodes, null);
		}


		private static void SalesDiscountReport(SaleDiscountReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "Sale Discount Report";
			string reportDateRange = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
			var mainData = ReportRowMapper.MapModelsToRows(VM.DiscountReportMainList, columns);

			var footerNodes = new List<ReportFooterNode>()
			{
				new ReportFooterNode("Invoice Count", VM.DiscountReportMainList.Count().ToString(), false),
				new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
				new ReportFooterNode("Total Sales", Math.Round(VM.TotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
			};

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, footerNodes, null);
		}


		private static void SalesReturnReport(InvoiceReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "Sales Return Report";
			string reportDateRange = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);

			// Each returned invoice becomes one row per item. An invoice without items still gets
			// one row holding only its header fields and totals.
			var mainDataList = new List<SalesReturnReportVM.SingleReturn>();
			foreach (InvoiceReportSingle single in VM.InvoiceReportMain)
			{
				if (single.InvoiceItemList != null && single.InvoiceItemList.Any())
				{
					foreach (InvoiceReportSingle.InvoiceItemSingleModel item in single.InvoiceItemList)
					{
						var singleReturn = new SalesReturnReportVM.SingleReturn()
						{
							Invoiceno = single.InvoiceNo,
							Date = single.InvoiceDate.ToString("dd-MM-yyyy"),
							CustomerName = single.Customer,
							Uid = item.ItemId,
							Item = item.ItemName,
							Valueofgoods = (Math.Round(item.GTotal - (item.GTotal * item.Tax / (100.0 + item.Tax)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal)).ToString(),
							Qty = item.ItemQty.ToString(),
							Tax = item.Tax.ToString(),
							Taxamd = Math.Round(item.GTotal * item.Tax / (100.0 + item.Tax), PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),
							Total = Math.Round(item.GTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()
						};
						mainDataList.Add(singleReturn);
					}
				}
				else
				{
					var singleReturn = new SalesReturnReportVM.SingleReturn()
					{
						Invoiceno = single.InvoiceNo,
						Date = single.InvoiceDate.ToString("dd-MM-yyyy"),
						CustomerName = single.Customer,
						Taxamd = single.Taxamd.ToString(),
						Total = single.Total.ToString()
					};
					mainDataList.Add(singleReturn);
				}
			}

			var mainData = ReportRowMapper.MapModelsToRows(mainDataList, columns);

			var footerNodes = new List<ReportFooterNode>()
			{
				new ReportFooterNode("Total Return Count", VM.InvoiceReportMain.Count().ToString(), false),
				new ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Return", Math.Round(VM.ReturnTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
			};

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, footerNodes, null);
		}


		/// <summary>
		/// This overload exports the return list as it is, with no footer and no settings.
		/// </summary>
		private static void SalesReturnReport(SalesReturnReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "Sales Return Report";
			string reportDateRange = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
			var mainData = ReportRowMapper.MapModelsToRows(VM.ReturnList, columns);

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, null, null);
		}


		private static void CancelItemReport(CancelItemReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "Cancelled Items Report";
			// FromDate and ToDate can be null. A null date becomes an empty string here, so the
			// range can read just " to ".
			string reportDateRange = VM.FromDate?.ToString("dd/MM/yyyy") + " to " + VM.ToDate?.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);

			// Cancelled items from all invoices are flattened in invoice order. The second Select
			// numbers them 1, 2, 3… across the whole list, so numbering does not restart per
			// invoice.
			var srNoItemData = VM.SearchReport
				.SelectMany(invoice => invoice.Orderx.CancelItems.Select(item => new
				{
					Uid = item.uid,
					ItemName = item.name,
					item.DisplaySalesCount,
					item.DisplayCancelledQty,
					item.DisplayCurrentQty,
					item.time,
					item.DisplayUser,
					invoice.Table,
					BillMode = invoice.BillMode.ToString(),
					item.price,
					item.tx
				}))
				.Select((item, index) => new
				{
					SrNo = index + 1,
					item.Uid,
					item.ItemName,
					item.DisplaySalesCount,
					item.DisplayCancelledQty,
					item.DisplayCurrentQty,
					item.time,
					item.DisplayUser,
					item.Table,
					item.BillMode,
					item.price,
					item.tx
				})
				.ToList();

			var mainData = ReportRowMapper.MapModelsToRows(srNoItemData, columns);

			var footerNodes = new List<ReportFooterNode>()
			{
				new ReportFooterNode("Total Cancelled Qty", srNoItemData.Sum(x => x.DisplayCancelledQty).ToString("0.###"), false)
			};

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, footerNodes, null);
		}


		private static void SubscriptionReport(SubscriptionReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "SUBSCRIPTION REPORT";
			string reportDateRange = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
			var mainData = ReportRowMapper.MapModelsToRows(VM.SubscriptionList, columns);

			// Subscriptions are exported with no footer and no settings.
			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, null, null);
		}















        /// <summary>
        /// Every report here follows the same steps: title, date filter line, default columns for
        /// the report type, rows mapped from the list through those columns, optional footer
        /// totals, then the export.
        /// </summary>
        static void JobcardReport(Models.JobCardMainReportModel VM,  Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Jobcard Report";
            // In a custom format, "/" is replaced by the current culture's date separator, so the
            // printed separator can differ from a slash.
            string filterText = $"{VM.JobCardSearch.DateFrom.ToString("dd/MM/yyyy")} to {VM.JobCardSearch.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            // Only properties that have a column in the default set end up in the rows.
            var rows = ReportRowMapper.MapModelsToRows(VM.JobCardMainResult, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.JobCardMainResult.Count()).ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void TechnicianReport(VM.Services.TechnisionReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Technician Report";
            string filterText = $"{VM.SearchJobCard.DateFrom.ToString("dd/MM/yyyy")} to {VM.SearchJobCard.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.TechnisionList, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("GrandTotal", VM.GrandTotal.ToString(), true),
                new ReportFooterNode("Total Agent Commission", VM.TotalCommission.ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void BookingReport(Models.SalesModel.BookOrdersList VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Bookings List";
            string filterText =  $"{VM.BookSearch.DateFrom.ToString("dd/MM/yyyy")} to {VM.BookSearch.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.bookData, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.bookData.Count()).ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void ComplaintReport(VM.Crm.ComplaintReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Complaint Report";
            string filterText =  $"{VM.Datefrom.ToString("dd/MM/yyyy")} to {VM.Dateto.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.Data, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Invoice Count", (VM.Data.Count()).ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void TicketDeskReport(VM.Crm.TicketDeskVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Ticket Desk Report";
            string filterText =  $"{VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.Tickets, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Total Tickets", VM.Tickets.Count.ToString(), false)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }


        static void LeadsReport(VM.Crm.LeadsReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Leads Report";
            string filterText =  $"{VM.ReportSearch.DateFrm.ToString("dd/MM/yyyy")} to {VM.ReportSearch.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.LeadsReportView, columns);

            var footerData = new List<ReportFooterNode>();
            // GroupBy always returns a sequence, so the Status node is always added. With no leads
            // it has no children.
            var groupLeadStatus = VM.LeadsReportView.GroupBy(x => x.Status);
            if (groupLeadStatus != null)
            {
                footerData.Add(new ReportFooterNode
                {
                    Title = "Status",
                    Children = groupLeadStatus.Select(x => new ReportFooterNode(x.Key, x.Count().ToString(), false)).ToList()
                });
            }
            footerData.Add(new ReportFooterNode("Leads Total", VM.LeadsReportView.Count().ToString(), true));
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void ValuableCustomerReport(VM.Crm.CustomerReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            // The title depends on CustomerMode, so the same export gives different titles for
            // each customer mode.
            string reportTitle = VM.CustomerMode + " Customers Report";
            string filterText =  $"{VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.CustomerList, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.CustomerList.Count()).ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void CustomerPerformanceReport(VM.Crm.CustomerPerforReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customers Performance Report";
            string filterText =  $"{VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.Custperflist, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.Custperflist.Count()).ToString(), false),
                new ReportFooterNode("Total Sales", VM.Finaltotal, false),
                new ReportFooterNode("Paid Amount", VM.Finalpaid, false),
                new ReportFooterNode("Total Balance", VM.Finalbal, false)
            };
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void CustomerWiseSalesReport(VM.Crm.CustWiseSellProdVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customer-wise Sales Report";
            string filterText =  $"{VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.SellprodModelList, columns);

            // Passing null for the footer means no summary totals are printed.
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }

        static void ReferrerReport(VM.Crm.ReferrerListVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Referrer Report";
            // This list has no date filter, so the filter line is left empty.
            string filterText = "";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.ReferenceList, columns);
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }

        static void CustomerBalanceReport(VM.Crm.CustomerBalReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customer Balance Report";
            string filterText = "";

            var columns = GetDefaultColumns(selectedReportType);

            // The sorted list is used when it is not null, so the export follows the on-screen
            // order. Otherwise the unsorted list is used.
            var rows = ReportRowMapper.MapModelsToRows(VM.CustBalListSorted?.ToList() ?? VM.CustBalList.ToList(), columns);
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }


        static void CustomerGroups(VM.Crm.CustomerGroupVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customer Groups";
            string filterText = "";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.CustomerMainList2, columns);
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }


        static void CustomersList(VM.Crm.CustomerlistVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customers List";
            string filterText = "";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM._result, columns);
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }


        static void LeadProfile(VM.Crm.LeadsReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Lead Profile";
            // This report uses dashes and quotes around the dates, unlike the slash format used by
            // the other reports.
            string filterText = $"'{VM.ReportSearch.DateFrm.ToString("dd-MM-yyyy")}' To '{VM.ReportSearch.DateTo.ToString("dd-MM-yyyy")}'";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.LeadsReportView, columns);
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }

        static void CreditsReport(VM.Crm.CreditReportsVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            // The credit type is part of the title, and the filter shows the single date from
            // _date.
            string reportTitle = $"{VM.CreditType} Credits Report";
            string filterText = $"'{VM._date.ToString("dd-MM-yyyy")}'";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.ShowCreditList, columns);
            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.ShowCreditList.Count()).ToString(), false),
                new ReportFooterNode("Total Credit", Math.Round(VM.TotalCredit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)


            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void CustomerLoyaltyReport(VM.Crm.CusLoyaltyReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customer Loyalty Report";
            string filterText =  $"{VM.datefrom.ToString("dd/MM/yyyy")} to {VM.dateto.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.customerPointList, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.customerPointList.Count()).ToString(), false),
                new ReportFooterNode("Total Points", Math.Round(VM.customerPointList.Sum(x => x.TotalPoint),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)


            };
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void CustomerReport(VM.Crm.CusAdvReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customer Report";
            string filterText = VM.Datef.ToString("dd/MM/yyyy") + " to " + VM.Datet.ToString("dd/MM/yyyy");

            // A null customer list is treated as empty, so the export still runs and the count
            // shows 0.
            var reportData = (VM.CustomerMainListView ?? Enumerable.Empty<CustomerModel>())
                .Select(c => new vmCustomerReportModel
                {
                    id = c.id,
                    Date = c.openingDate,
                    Name = c.Name,
                    Mobile = c.MobNo,
                    Location = c.address,
                    City = c.place,
                    Agent = c.moredetails?.refer ?? string.Empty
                }).ToList();

            var columns = GetDefaultColumns(selectedReportType);
            var rows = ReportRowMapper.MapModelsToRows(reportData, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", reportData.Count.ToString(), false)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void StaffAttendenceReport(VM.Hrm.StaffAttendenceReportVM AM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            // "MMMM" gives the full month name in the current culture, for example "March 2024".
            string horizontalFilter = AM.SearchAtt.DateFrom.ToString("MMMM yyyy");
            // Only the month numbers are compared. A range that stays within one month shows a
            // single month name, and any other range shows "from month to month".
            if (AM.SearchAtt.DateFrom.Month != AM.SearchAtt.DateTo.Month)
            {
                horizontalFilter = $"{AM.SearchAtt.DateFrom:MMMM yyyy} to {AM.SearchAtt.DateTo:MMMM yyyy}";
            }

            string reportTitle = "STAFF ATTENDANCE CHART";
            string filterText = $"Monthly Attendance for {horizontalFilter}";

            var cols = new List<ReportDataNode>();
            cols.Add(new ReportDataNode(1, "Staff Member", "StaffName", 20) { IsVisible = true, ShowInReport = true });

            // There is one column per chart header, in header order, so the day columns follow the
            // order of ChartDateHeaders.
            int dynamicId = 2;
            foreach (var hd in AM.ChartDateHeaders)
            {
                // The column key has to match the cell key built in the row loop, or the cell will
                // not line up under its day. Ids start at 2 because id 1 is the staff column. For
                // example, 05/03/2024 gives the key "Day_05_03_2024".
                cols.Add(new ReportDataNode(dynamicId, hd.DayNum, $"Day_{hd.Date:dd_MM_yyyy}", 4)
                {
                    IsVisible = true,
                    ShowInReport = true
                });
                dynamicId++;
            }

            var nodes = new List<ReportDataNode>();
            foreach (var row in AM.ChartStaffRows)
            {
                // Each staff row is one node, and its children are the cells. These nodes are
                // passed to the export as they are, without going through ReportRowMapper.
                var parent = new ReportDataNode { IsGroup = false, IsChild = false };
                var childNodes = new List<ReportDataNode>();

                // The key must match the "StaffName" key of column 1.
                childNodes.Add(new ReportDataNode(1, "Staff Member", row.StaffName, 20) { Key = "StaffName" });
                int childIndex = 2;
                foreach (var cell in row.Cells)
                {
                    string letter = cell.StatusLetter;
                    // A null, empty or "?" status is printed as "-", so every day cell shows a
                    // mark.
                    if (string.IsNullOrEmpty(letter) || letter == "?") letter = "-";

                    // The key format must stay the same as the column key above. The child index
                    // only increases and does not check against the header list, so each row's
                    // Cells should have the same dates in the same order as ChartDateHeaders.
                    childNodes.Add(new ReportDataNode(childIndex, cell.Date.ToString("dd"), letter, 4) { Key = $"Day_{cell.Date:dd_MM_yyyy}" });
                    childIndex++;
                }

                parent.Children = childNodes;
                nodes.Add(parent);
            }


            // Serializing and deserializing builds a separate settings object, so the overrides
            // below never touch the saved or default settings. If both sources are null, the JSON
            // is "null", which deserializes to null, so a fresh ReportExportSettings is used
            // instead.
            var rawBase = GetSettings() ?? GetCurrentSettings(selectedReportType);
            var export = Newtonsoft.Json.JsonConvert.DeserializeObject<ReportExportSettings>(
                             Newtonsoft.Json.JsonConvert.SerializeObject(rawBase)) ?? new ReportExportSettings();

            // These settings replace the columns and layout whatever the user saved, so the wide
            // day grid always prints landscape and compact, with vertical borders.
            export.Columns = cols;
            export.CompactMode = true;
            export.CustomHeaderColor = "#F0F0F0";
            export.CustomHeaderTextColor = "#000000";
            export.DrawVerticalBorders = true;
            export.DisableZebraStriping = true;
            export.IsLandscape = true;

            // The custom settings are passed last so they are used in place of the default
            // columns.
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, nodes, null, export);
        }


        static void LeaveStatement(VM.Hrm.LeaveStatementVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "LEAVE STATEMENT FOR ONGOING FINANCIAL YEAR";
            string filterText = "";

            var cols = new List<ReportDataNode>();
            cols.Add(new ReportDataNode(1, "SI NO", "SlNo", 5) { IsVisible = true, ShowInReport = true });
            cols.Add(new ReportDataNode(2, "NAME", "StaffName", 20) { IsVisible = true, ShowInReport = true });
            cols.Add(new ReportDataNode(3, "DESIGNATION", "Designation", 15) { IsVisible = true, ShowInReport = true });
            cols.Add(new ReportDataNode(4, "Total Leave", "TotalPaidLeaveAllowed", 10) { IsVisible = true, ShowInReport = true });
            // Monthly Columns
            string[] months = { "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC", "JAN", "FEB", "MAR" };
            // The month, EL and LOP arrays run April to March and must stay parallel and 12 long,
            // because the loop below indexes all three by the same i.
            string[] elProps = { "AprEl", "MayEl", "JunEl", "JulEl", "AugEl", "SepEl", "OctEl", "NovEl", "DecEl", "JanEl", "FebEl", "MarEl" };
            string[] lopProps = { "AprLop", "MayLop", "JunLop", "JulLop", "AugLop", "SepLop", "OctLop", "NovLop", "DecLop", "JanLop", "FebLop", "MarLop" };

            // Ids 1 to 4 are the fixed columns. i = 0 gives ids 5 and 6 (APR EL, APR LOP), and i =
            // 11 gives 27 and 28 (MAR EL, MAR LOP). That leaves 29 for EL BALANCE and 30 for LOP
            // TOTAL.
            int colIdx = 5;
            for (int i = 0; i < 12; i++)
            {
                cols.Add(new ReportDataNode(colIdx++, months[i] + " EL", elProps[i], 5) { IsVisible = true, ShowInReport = true });
                cols.Add(new ReportDataNode(colIdx++, months[i] + " LOP", lopProps[i], 5) { IsVisible = true, ShowInReport = true });
            }

            cols.Add(new ReportDataNode(colIdx++, "EL BALANCE", "ElBalance", 8) { IsVisible = true, ShowInReport = true });
            cols.Add(new ReportDataNode(colIdx++, "LOP TOTAL", "LopTotal", 8) { IsVisible = true, ShowInReport = true });

            var reportData = VM.LeaveStatements;
            var rows = ReportRowMapper.MapModelsToRows(reportData, cols);

            // This is the same copy-then-override step as the attendance chart, so the saved
            // settings stay unchanged.
            var rawBase = GetSettings() ?? GetCurrentSettings(selectedReportType);
            var export = Newtonsoft.Json.JsonConvert.DeserializeObject<ReportExportSettings>(
                             Newtonsoft.Json.JsonConvert.SerializeObject(rawBase)) ?? new ReportExportSettings();

            // The columns built here replace the default column set for this report type.
            export.Columns = cols;
            export.CompactMode = true;
            export.CustomHeaderColor = "#F0F0F0";
            export.CustomHeaderTextColor = "#000000";
            export.DrawVerticalBorders = true;
            export.DisableZebraStriping = true;
            export.IsLandscape = true;

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, export);
        }

        static void EmployeeList(VM.Hrm.StaffRegisterReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Employee List";
            string filterText = "";

            var columns = GetDefaultColumns(selectedReportType);
            var rows = ReportRowMapper.MapModelsToRows(VM.staffMainListMain, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("No. of Employess", (VM.staffMainListMain.Count()).ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }



	// Job Details = the job card's form fields as "Head: value" entries, joined with " | ".
	// File uploads / lock patterns are skipped: they're files or coordinates, useless as report text.
	private static string BuildJobDetailsText(JobCardMain job)
	{
		var lines = new List<string>();
		// A null JobCardMd or Data yields no fields, so the method returns "" and the caller adds
		// no detail row.
		foreach (var field in job.JobCardMd?.Data ?? new System.Collections.ObjectModel.ObservableCollection<JobCardField>())
		{
			if (field.UiType is "File Upload" or "Lock Pattern") continue;
			// Collapses line breaks so every entry fits the single joined line. "\r\n" is replaced
			// first so a CRLF becomes one space, not two: "Left\r\nside" gives "Left side".
			string value = (field.val ?? "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
			// Fields whose value is blank after trimming are dropped, even if they have a heading,
			// so no "Head:" appears without a value.
			if (value.Length == 0) continue;
			string head = (field.Head ?? "").Trim();
			// With no heading the bare value is added. Two fields give e.g. "Model: X1   |
			// Fault: no power" after the join.
			lines.Add(head.Length > 0 ? $"{head}: {value}" : value);
		}
		// All details on a single line inside the one indented cell.
		return string.Join("   |   ", lines);
	}


	private static void NextServiceReport(JobCardMainReportModel VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Next Service Report";
		string dateRange = $"{VM.JobCardSearch.DateFrom:dd/MM/yyyy} to {VM.JobCardSearch.DateTo:dd/MM/yyyy}";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(
			VM.JobCardMainResult,
			reportColumns
		);

		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Count", VM.JobCardMainResult.Count().ToString(), true),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}


















                /// <summary>
        /// Builds the payroll export from VM.Data using the report type's default column set. The
        /// footer holds the head count and one rounded total per pay item.
        /// </summary>
        private static void Payroll(PayrollVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Payroll";
            // In a .NET custom date format, '/' is replaced by the current culture's date
            // separator. Under a culture whose separator is '.', this prints 01.04.2024 rather
            // than 01/04/2024. The same applies to every range string below.
            string datesran = VM.dateFrom.ToString("dd/MM/yyyy") + " to " + VM.dateTo.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.Data, columnLayouts);

            // Each total is summed over all rows first and rounded once afterwards to
            // CurrencyDecimal places, so row fractions accumulate before rounding. Math.Round
            // defaults to half-to-even: with two decimals, a sum of 2.125 shows as 2.12 and 2.135
            // as 2.14. Day counts (NumDays, LOP, PresentDays) are rounded to the currency
            // precision too. Every Sum walks VM.Data again. An empty list gives 0 for each line
            // and a count of 0.
            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("No. of Employess", VM.Data.Count().ToString(), true),
                new ReportFooterNode("No. of Days", Math.Round(VM.Data.Sum(item => item.NumDays),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Loss of pays", Math.Round(VM.Data.Sum(item => item.LOP),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Salary Eligible Days", Math.Round(VM.Data.Sum(item => item.PresentDays),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Basic Salary", Math.Round(VM.Data.Sum(item => item.BS),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Conveyance", Math.Round(VM.Data.Sum(item => SumEarnings(item, IsConveyanceAllowance)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Dearness Allowance", Math.Round(VM.Data.Sum(item => SumEarnings(item, IsDearnessAllowance)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Travel Allowance", Math.Round(VM.Data.Sum(item => SumEarnings(item, IsTravelAllowance)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Special Allowance", Math.Round(VM.Data.Sum(item => SumEarnings(item, IsSpecialAllowance)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Incentive", Math.Round(VM.Data.Sum(item => item.INS),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("ESI", Math.Round(VM.Data.Sum(item => item.ESI),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("House Rent Allowance", Math.Round(VM.Data.Sum(item => SumEarnings(item, IsHouseRentAllowance)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Monthly Pay", Math.Round(VM.Data.Sum(item => item.salary_staff),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Provident Fund", Math.Round(VM.Data.Sum(item => item.PF),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Professional Tax", Math.Round(VM.Data.Sum(item => item.PRO),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Advances", Math.Round(VM.Data.Sum(item => item.Deduct),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Welfare", Math.Round(VM.Data.Sum(item => item.WLF),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("TDS", Math.Round(VM.Data.Sum(item => item.TDS),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Deduction", Math.Round(VM.Data.Sum(item => item.TotalDeduct),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Net Salary", Math.Round(VM.Data.Sum(item => item.NetSal),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Gross Salary", Math.Round(VM.Data.Sum(item => item.GrossSal),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }


        /// <summary>
        /// Workflow export: the rows come from VM.workflows, and the footer holds only their count.
        /// </summary>
        private static void Workflow(StaffReportMain VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Workflow";
            string datesran = VM.Datef.ToString("dd/MM/yyyy") + " to " + VM.Datet.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.workflows, columnLayouts);

            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM.workflows.Count().ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }


                
        /// <summary>
        /// The footer totals are taken as already computed on VM and printed with plain ToString,
        /// with no rounding. They are not recomputed from FinancierList, so they match the rows
        /// only if the caller built both from the same data.
        /// </summary>
        private static void financierReport(financierVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Financier Report";
            string datesran = VM.FromDate.ToString("dd/MM/yyyy") + " to "
                    + VM.ToDate.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.FinancierList, columnLayouts);

            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Sum Total", VM.SumTotal.ToString(), true),
                new ReportFooterNode("Sum Financeamount", VM.SumFinanceamount.ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }


        /// <summary>
        /// Debit, Credit and Balance in the footer come from the VM totals, not from DayBooklist.
        /// They are printed unrounded.
        /// </summary>
        private static void DayReport(DayBookVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Day Report";
            string datesran = VM.FromDate.ToString("dd-MM-yyyy") + " to "
                    + VM.ToDate.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.DayBooklist, columnLayouts);

            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Debit", VM.TotalDebit.ToString(), true),
                new ReportFooterNode("Credit", VM.TotalCredit.ToString(), true),
                new ReportFooterNode("Balance", VM.TotalBalance.ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }


        /// <summary>
        /// Called without footer nodes, so this export carries only the heading, date range and
        /// rows.
        /// </summary>
        private static void AccountTransactionReport(AccountTransactionReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Account Transaction Report";
            string datesran = VM.DateFrom.ToString("dd/MM/yyyy") + " to "
                    + VM.DateTo.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.ResultList, columnLayouts);

            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements);
        }


        /// <summary>
        /// Opening, debit, credit and closing totals are read from the VM as given. Nothing here
        /// checks that opening plus movements equals closing.
        /// </summary>
        private static void AccountGroupStatementReport(AccountGroupStatementVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Group Statement";
            string datesran = VM.Fromdate.ToString("dd/MM/yyyy") + " "
                    + VM.Todate.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.QueryResultView, columnLayouts);

            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Opening Balance", VM.TotalOpeningBal.ToString(), true),
                new ReportFooterNode("Debit", VM.TotalDebit.ToString(), true),
                new ReportFooterNode("Credit", VM.TotalCredit.ToString(), true),
                new ReportFooterNode("Closeing Balance", VM.TotalCloseingBal.ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }


        /// <summary>
        /// The footer count is the number of rows in AgeingMainListMain, the same list that is
        /// mapped to rows.
        /// </summary>
        private static void AgeingReport(AgeingReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Ageing Report";
            string datesran = VM.Ageingm.DateFrom.ToString("dd/MM/yyyy") + " to "
                    + VM.Ageingm.DateTo.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.AgeingMainListMain, columnLayouts);

            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM.AgeingMainListMain.Count().ToString(), true),
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }


        /// <summary>
        /// Unlike the other reports, the column set is chosen from VM.main.Heading rather than from
        /// GetDefaultColumns. Statuslist is mapped against whichever set is picked, so that set
        /// must suit the rows loaded for that heading.
        /// </summary>
        private static void BusinessStatus(BusinessStatusVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Business Status";
            // The heading text is prefixed to the range, e.g. "Sales | 01/04/2024 to 30/04/2024",
            // so the export shows which list it holds.
            string datesran = VM.main.Heading + " | " + VM.main.Datefrom.ToString("dd/MM/yyyy") + " to "
                    + VM.main.Dateto.ToString("dd/MM/yyyy");

            // This empty list is always replaced by one of the branches below.
            var columnLayouts = new List<ReportDataNode>();

            // These are exact, case-sensitive string comparisons. Any heading other than Sales,
            // Purchases, Receipts or Payments, including null or a different spelling, falls to
            // the expense layout in the final else.
            if (VM.main.Heading == "Sales")
            {
                // Column numbers run from 1 upward within each set. Keep them contiguous and in
                // display order when adding or removing a column.
                columnLayouts = new List<ReportDataNode>()
                {
                    new ReportDataNode(1, "Slno", "Slno", 5, false, true),
                    new ReportDataNode(2, "InvoiceNo", "InvoiceNo", 10, false, true),
                    new ReportDataNode(3, "InvoiceDate", "InvoiceDate", 10, false, true),
                    new ReportDataNode(4, "Customer", "Customer", 10, false, true),
                    new ReportDataNode(5, "WP", "WP", 5, false, true),
                    new ReportDataNode(6, "Time", "Time", 5, false, true),
                    new ReportDataNode(7, "Mode", "Mode", 5, false, true),
                    new ReportDataNode(8, "Method", "Method", 5, false, true),
                    new ReportDataNode(9, "TenderCash", "TenderCash", 5, false, true),
                    new ReportDataNode(10, "Discount", "Discount", 5, false, true),
                    new ReportDataNode(11, "SubTotal", "SubTotal", 5, false, true),
                    new ReportDataNode(12, "Taxamd", "Taxamd", 5, false, true),
                    new ReportDataNode(13, "Total", "Total", 5, false, true),
                    new ReportDataNode(14, "AdvanceAmount", "AdvanceAmount", 5, false, true),
                    new ReportDataNode(15, "FreightCharge", "FreightCharge", 5, false, true),
                    new ReportDataNode(16, "TotalWithFreight", "TotalWithFreight", 5, false, true),
                };
            }
            else if (VM.main.Heading == "Purchases")
            {
                columnLayouts = new List<ReportDataNode>()
                {
                    new ReportDataNode(1, "Slno", "Slno", 5, false, true),
                    new ReportDataNode(2, "Uid", "Uid", 10, false, true),
                    new ReportDataNode(3, "Date", "Date", 10, false, true),
                    new ReportDataNode(4, "BillNo", "BillNo", 10, false, true),
                    new ReportDataNode(5, "ItemName", "ItemName", 5, false, true),
                    new ReportDataNode(6, "WholesalePrice", "WholesalePrice", 5, false, true),
                    new ReportDataNode(7, "SellingPrice", "SellingPrice", 5, false, true),
                    new ReportDataNode(8, "Mrp", "Mrp", 5, false, true),
                    new ReportDataNode(9, "Supplier", "Supplier", 5, false, true),
                    new ReportDataNode(10, "Qty", "Qty", 5, false, true),
                    new ReportDataNode(11, "Tax", "Tax", 5, false, true),
                    new ReportDataNode(12, "TotalPriceWP", "TotalPriceWP", 5, false, true),
                    new ReportDataNode(13, "TotalPriceSP", "TotalPriceSP", 5, false, true),
                };
            }
            else if (VM.main.Heading == "Receipts")
            {
                columnLayouts = new List<ReportDataNode>()
                {
                    new ReportDataNode(1, "Id", "Id", 5, false, true),
                    new ReportDataNode(2, "Date", "Date", 10, false, true),
                    new ReportDataNode(3, "ReceiptFrom", "ReceiptFrom", 10, false, true),
                    new ReportDataNode(4, "VoucherNO", "VoucherNO", 10, false, true),
                    new ReportDataNode(5, "AC", "AC", 5, false, true),
                    new ReportDataNode(6, "Narration", "Narration", 10, false, true),
                    new ReportDataNode(7, "Reference", "Reference", 10, false, true),
                    new ReportDataNode(8, "PaymentMethod", "PaymentMethod", 5, false, true),
                    new ReportDataNode(9, "ReceiptAccount", "ReceiptAccount", 10, false, true),
                    new ReportDataNode(10, "Amount", "Amount", 5, false, true),
                };
            }
            else if (VM.main.Heading == "Payments")
            {
                columnLayouts = new List<ReportDataNode>()
                {
                    new ReportDataNode(1, "Id", "Id", 5, false, true),
                    new ReportDataNode(2, "Date", "Date", 10, false, true),
                    new ReportDataNode(3, "PaymentTo", "PaymentTo", 10, false, true),
                    new ReportDataNode(4, "VoucherNO", "VoucherNO", 10, false, true),
                    new ReportDataNode(5, "AC", "AC", 5, false, true),
                    new ReportDataNode(6, "Narration", "Narration", 10, false, true),
                    new ReportDataNode(7, "Reference", "Reference", 10, false, true),
                    new ReportDataNode(8, "PaymentMethod", "PaymentMethod", 5, false, true),
                    new ReportDataNode(9, "PaymentAccount", "PaymentAccount", 10, false, true),
                    new ReportDataNode(10, "Amount", "Amount", 5, false, true),
                };
            }
            else
            {
                // Expense layout, also used as the fallback for unmatched headings. Only column 6
                // passes two different names ("RefNo" and "Reference"); every other column repeats
                // the same name.
                columnLayouts = new List<ReportDataNode>()
                {
                    new ReportDataNode(1, "Id", "Id", 5, false, true),
                    new ReportDataNode(2, "ExpenceID", "ExpenceID", 10, false, true),
                    new ReportDataNode(3, "Date", "Date", 10, false, true),
                    new ReportDataNode(4, "PayeeName", "PayeeName", 10, false, true),
                    new ReportDataNode(5, "Description", "Description", 5, false, true),
                    new ReportDataNode(6, "RefNo", "Reference", 10, false, true),
                    new ReportDataNode(7, "PaymentAccount", "PaymentAccount", 10, false, true),
                    new ReportDataNode(8, "Amount", "Amount", 5, false, true),
                    new ReportDataNode(9, "Tax", "Tax", 10, false, true),
                    new ReportDataNode(10, "Total", "Total", 5, false, true),
                };
            }

            var reportStatements = ReportRowMapper.MapModelsToRows(VM.main.Statuslist, columnLayouts);

            // All five tile totals are written whatever the heading, so a Sales export still lists
            // purchase, receipt, payment and expense totals.
            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Total Sales", VM.main.totalsalestile.ToString(), true),
                new ReportFooterNode("Total Purchase", VM.main.totalpurchasetile.ToString(), true),
                new ReportFooterNode("Total Receipts", VM.main.totalreceiptTile.ToString(), true),
                new ReportFooterNode("Total Payments", VM.main.totalpaymentTile.ToString(), true),
                new ReportFooterNode("Total Expenses", VM.main.totalexpanseTile.ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }






        private static void ProfitAndLoss(ProfitLossVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Profit & Loss";
            // In a custom format, "/" is replaced by the current culture's date separator, so the
            // separator shown can differ between machines. Day and month are always padded to two
            // digits.
            string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultFourColumns(selectedReportType);

            var rw1Path = colPaths.Item1;
            var rw2Path = colPaths.Item2;
            var rw3Path = colPaths.Item3;
            var rw4Path = colPaths.Item4;

            // Each grouped list is flattened into its accounts; group headings are not exported,
            // only the account rows.
            var rw1 = ReportRowMapper.MapModelsToRows(VM.PL.PLDirectExpenseGrouped.SelectMany(x => x.AccList), rw1Path);
            // Income rows as the page shows them (a credit balance positive): copies whose balance is the income side's value.
            static IEnumerable<LargeQueryModel.TBSingle> Income(IEnumerable<TBGroup> groups) => groups.SelectMany(x => x.AccList)
                .Select(x => { var c = x.ShallowCopy(); c.opening = LargeQueryModel.SideValue(new[] { x }, true) - x.Debit + x.Credit; return c; });
            var rw2 = ReportRowMapper.MapModelsToRows(Income(VM.PL.PLDirectIncomeGrouped), rw2Path);
            var rw3 = ReportRowMapper.MapModelsToRows(VM.PL.PLIndirectExpenseGrouped.SelectMany(x => x.AccList), rw3Path);
            var rw4 = ReportRowMapper.MapModelsToRows(Income(VM.PL.PLIndirectIncomeGrouped), rw4Path);

            // Rounding uses the currency's decimal count with Math.Round's default
            // midpoint-to-even rule, so 2.125 at two decimals becomes 2.12. ToString() then uses
            // the current culture with no group separators, unlike the item rows.
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode(VM.PL.PLDirectExpenseFooterText, Math.Round(VM.PL.PLDirectExpenseFooterValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                new ReportFooterNode("", Math.Round(VM.PL.PLDirectExpenseFooterTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
            var rw2Footer = new List<ReportFooterNode>() { new ReportFooterNode(VM.PL.PLDirectIncomeFooterText, Math.Round(VM.PL.PLDirectIncomeFooterValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                new ReportFooterNode("", Math.Round(VM.PL.PLDirectIncomeFooterTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
            var rw3Footer = new List<ReportFooterNode>() { new ReportFooterNode(VM.PL.PLIndirectExpenseFooterText, Math.Round(VM.PL.PLIndirectExpenseFooterValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                new ReportFooterNode("Total", Math.Round(VM.PL.PLIndirectExpenseFooterTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
            var rw4Footer = new List<ReportFooterNode>() { new ReportFooterNode(VM.PL.PLIndirectIncomeFooterText, Math.Round(VM.PL.PLIndirectIncomeFooterValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                new ReportFooterNode("Total", Math.Round(VM.PL.PLIndirectIncomeFooterTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };

            // The row lists and footers are passed in the same order as the four column paths:
            // direct expense, direct income, indirect expense, indirect income.
            RunReportExportFourColumn(extension, selectedReportType, Heading, SubHead, rw1, rw2, rw3, rw4, rw1Footer, rw2Footer, rw3Footer, rw4Footer);
        }


        private static void ChequeManagement(ChequeManagementVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Cheque Report";
            string SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            // Columns and rows share the same list instance.
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.Acctransactions, rowPaths);
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.Acctransactions.Count().ToString(), true),
                new ReportFooterNode("Total", Math.Round(VM.Total,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, rw1Footer, null);
        }


        private static void PaymentReceipt(PaymentReceiptVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Payment & Receipt";
            string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultTwoColumns(selectedReportType);

            var rw1Path = colPaths.Item1;
            var rw2Path = colPaths.Item2;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.PR_ReceiptGrouped.SelectMany(x => x.AccList), rw1Path);
            var rw2 = ReportRowMapper.MapModelsToRows(VM.PR_PaymentGrouped.SelectMany(x => x.AccList), rw2Path);

            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Total Receipt", Math.Round(VM.ReceiptTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
            var rw2Footer = new List<ReportFooterNode>() { new ReportFooterNode("Total Payment", Math.Round(VM.PaymentTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };

            RunReportExportTwoColumn(extension, selectedReportType, Heading, SubHead, rw1, rw2, rw1Footer, rw2Footer, null, null);

        }


        private static void BalanceSheet(BalanceSheetVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Balance Sheet";
            string SubHead = "As of " + VM.toDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultTwoColumns(selectedReportType);

            var rw1Path = colPaths.Item1;
            var rw2Path = colPaths.Item2;

            // Unlike the other two-column reports, the grouped lists are mapped directly and not
            // flattened into accounts.
            var rw1 = ReportRowMapper.MapModelsToRows(VM.BS.BSLiabilityGrouped, rw1Path);
            var rw2 = ReportRowMapper.MapModelsToRows(VM.BS.BSAssetsGrouped, rw2Path);

            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Total Liabilities", Math.Round(VM.BS.BSLiabilitySum,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
            var rw2Footer = new List<ReportFooterNode>() { new ReportFooterNode("Total Assets", Math.Round(VM.BS.BSAssetsSum,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };

            // Liabilities fill the first column and assets the second, with localized headings;
            // the other two-column reports pass null headings.
            RunReportExportTwoColumn(extension, selectedReportType, Heading, SubHead, rw1, rw2, rw1Footer, rw2Footer, lang.Liabilities, lang.Assets);
        }


        private static void IncomeExpenditure(IncExpVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Income & Expenditure";
            string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultTwoColumns(selectedReportType);

            var rw1Path = colPaths.Item1;
            var rw2Path = colPaths.Item2;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.IE.IE_ExpenditureGrouped.SelectMany(x => x.AccList), rw1Path);
            var rw2 = ReportRowMapper.MapModelsToRows(VM.IE.IE_IncomeGrouped.SelectMany(x => x.AccList), rw2Path);

            var rw1Footer = new List<ReportFooterNode>();
            var rw2Footer = new List<ReportFooterNode>();
            // The excess goes on the expenditure side when income is larger, as the balancing
            // figure; if neither flag is set, neither side gets an excess line.
            if (VM.IE.IncomeIsGreater)
            {
                rw1Footer.Add(new ReportFooterNode("Excess of income over expenditure", Math.Round(VM.IE.IE_ExcessValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));
            }
            rw1Footer.Add(new ReportFooterNode("Total", Math.Round(VM.IE.ExpenditureTotalValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));

            // The same IE_ExcessValue is used on the income side when expenditure is larger.
            if (VM.IE.ExpenditureIsGreater)
            {
                rw2Footer.Add(new ReportFooterNode("Excess of expenditure over income", Math.Round(VM.IE.IE_ExcessValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));
            }
            rw2Footer.Add(new ReportFooterNode("Total", Math.Round(VM.IE.IncomeTotalValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));

            RunReportExportTwoColumn(extension, selectedReportType, Heading, SubHead, rw1, rw2, rw1Footer, rw2Footer, null, null);

        }


        private static void ReceiptReport(ReceiptReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Receipt Report";
            string SubHead = VM.ReceiptMainReport.RecSearch.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.ReceiptMainReport.RecSearch.DateTo.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.ReceiptMainReport.ReceiptList, rowPaths);
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.ReceiptMainReport.ReceiptList.Count().ToString(), true),
                new ReportFooterNode("Total Receipt", Math.Round(VM.ReceiptMainReport.TotalAmount,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, rw1Footer, null);

        }


        private static void PaymentReport(ReceiptReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Payment Report";
            string SubHead = VM.ReceiptMainReport.RecSearch.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.ReceiptMainReport.RecSearch.DateTo.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.ReceiptMainReport.ReceiptList, rowPaths);
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.ReceiptMainReport.ReceiptList.Count().ToString(), true),
                new ReportFooterNode("Total Payments", Math.Round(VM.ReceiptMainReport.TotalAmount,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, rw1Footer, null);

        }


        private static void BankReconcilliation(ReconciliationVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Bank Reconcilliation";
            string SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.Reconciliations, rowPaths);
            // Total Credit is summed from the exported rows, not read from a total on the view
            // model.
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.Reconciliations.Count().ToString(), true),
                new ReportFooterNode("Total Credit", Math.Round(VM.Reconciliations.Sum(x=>x.Credit),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, rw1Footer, null);

        }


        private static async Task AccountStatementAsync(AccStatementVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Account Statement of " + " " + VM.SelectedAccount.Name;
            string SubHead = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            // With the detail view on, item rows follow each transaction row.
            var rowPaths = VM.ShowDetailView
                ? GetAccStatementExportColumns(includeItemDetails: true)
                : GetDefaultColumns(selectedReportType);

            if (VM.ShowDetailView)
            {
                // Item lines must be loaded before FilteredGroupedAccStatement is read below, or
                // the groups would be exported without their EntryItemList contents.
                await VM.EnsureEntryItemsForExportAsync();
            }

            var accStatements = VM.FilteredGroupedAccStatement;

            // Without the detail view, only each group's top transaction row is exported.
            var rows = VM.ShowDetailView
                ? BuildAccStatementRowsWithDetails(accStatements, rowPaths)
                : ReportRowMapper.MapModelsToRows(accStatements.Select(x => x.TopModel), rowPaths);

            // These footer values come preformatted from the view model and are not rounded here.
            var rw1Footer = new List<ReportFooterNode>(){ new ReportFooterNode("Total Debit", VM.TotalDebitString, false),
                new ReportFooterNode("Total Credit", VM.TotalCreditString, false), new ReportFooterNode("Balance", VM.FinalBalanceString, false) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rows, rw1Footer, null);
        }


        /// <summary>
        /// Builds export rows: one parent row per transaction, followed by one item row
        /// (item, rate, qty, total) for each of its entry items. Parents with items are
        /// marked with the note "AccStatementInvoiceWithItems".
        /// </summary>
        private static List<ReportDataNode> BuildAccStatementRowsWithDetails(
            IList<AccStatementListTemp> groups,
            List<ReportDataNode> columnPaths)
        {
            var result = new List<ReportDataNode>();
            int dec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

            foreach (var group in groups)
            {
                var parentNodes = ReportRowMapper.MapModelsToRows(new[] { group.TopModel }, columnPaths);
                if (group.HasEntryItems && parentNodes.Count > 0)
                {
                    // Only the last node mapped for the transaction gets the note, because the
                    // item rows are appended right after it.
                    parentNodes[parentNodes.Count - 1].Note = "AccStatementInvoiceWithItems";
                }

                result.AddRange(parentNodes);

                if (group.HasEntryItems)
                {
                    foreach (var item in group.EntryItemList)
                    {
                        // Rate and total use invariant culture with the currency's decimal count
                        // and group separators, so the output doesn't depend on the machine's
                        // culture; with dec = 2, 1234.5 becomes "1,234.50".
                        var rateStr = item.EffectiveRate.ToString("N" + dec.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                        // Quantity shows at most three decimals and drops trailing zeros, so 2.500
                        // becomes "2.5" and 3 becomes "3".
                        var qtyStr = item.ItemQty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                        var totalStr = item.GTotal.ToString("N" + dec.ToString(), System.Globalization.CultureInfo.InvariantCulture);

                        // A null item name becomes an empty cell, and surrounding whitespace is
                        // trimmed.
                        result.Add(BuildAccStatementItemTableRow(columnPaths, item.ItemName?.Trim() ?? "", rateStr, qtyStr, totalStr, isHeader: false));
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Columns for Account Statement export. With item details, the default columns
        /// are copied with narrower widths.
        /// </summary>
        private static List<ReportDataNode> GetAccStatementExportColumns(bool includeItemDetails)
        {
            var baseCols = GetDefaultColumns(PelbeVanReports.AccountStatement);
            if (!includeItemDetails) return baseCols;

            // New nodes are built so the default column list is not altered; only the named
            // columns are narrowed, and any other column keeps its own width.
            var result = baseCols.Select(c => new ReportDataNode(
                c.OrderNo, c.Title, c.Value,
                c.Value switch
                {
                    "Date" => 9,
                    "AccountName" => 30,
                    "Reference" => 6,
                    "Details" => 7,
                    "DebitString" or "CreditString" or "BalanceString" => 7,
                    _ => c.Width
                },
                c.IsNumeric, true)
            {
                // Key, visibility and note aren't constructor arguments, so they are copied here
                // to keep the narrowed columns behaving like the defaults.
                Key = c.Key,
                DefaultVisibility = c.DefaultVisibility,
                IsVisible = c.IsVisible,
                ShowInReport = c.ShowInReport,
                Note = c.Note
            }).ToList();

            return result;
        }


        /// <summary>
        /// Returns a child row with the same columns as columnPaths.
        /// Item → AccountName col; Rate → Reference col; Qty → Date col; Total → DebitString col.
        /// All other columns are left empty.
        /// </summary>
        private static ReportDataNode BuildAccStatementItemTableRow(
            List<ReportDataNode> columnPaths,
            string itemName,
            string rate,
            string qty,
            string total,
            bool isHeader)
        {
            // Each item row keeps every column of the parent layout, so its cells line up under
            // the transaction columns; only four columns take item values and the rest stay empty.
            var children = columnPaths.Select(col => new ReportDataNode(col.OrderNo, col.Title, col.Value switch
            {
                "AccountName" => itemName,
                "Reference" => rate,
                "Date" => qty,
                "DebitString" => total,
                _ => ""
            }, col.Width, col.IsNumeric, true)
            {
                // The child is keyed by the column's property path (Value), not by the source
                // column's Key.
                Key = col.Value
            }).ToList();

            // The wrapper row has no title or value of its own; IsChild and the note mark it as an
            // item row rather than a transaction.
            return new ReportDataNode
            {
                Children = children,
                IsChild = true,
                Note = isHeader ? "ItemTableHeader" : "ItemTable"
            };
        }


        private static void MISReport(vmCmiReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Management Information System (MIS) Report";
            string SubHead = VM.main.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.main.Dateto.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.MisDataExpList, rowPaths);

            // This report has no footer.
            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, null, null);


        }


        private static void JournalReport(journalReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Journal Report";
            string SubHead = VM.Jmain.SearchJournal.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.Jmain.SearchJournal.DateTo.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.Jmain.JournalList, rowPaths);
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Total Debit", Math.Round(VM.TotalSumDebit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Total Credit", Math.Round(VM.TotalSumCredit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, rw1Footer, null);
        }


        private static void TrialBalance(TrialBalanceVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Trial Balance";
            string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.trial.groupedTrialBalance, rowPaths);

            // The profit-or-loss line is built by hand and appended after the grouped rows, so it
            // is always the last row. Its amounts are rounded to currency decimals and formatted
            // with the current culture.
            ReportDataNode data = new ReportDataNode()
            {
                Title = "Profit or Loss",
                Value = null,
                Children = new List<ReportDataNode>
                 {
                     new ReportDataNode(3, "Particular", "", 10, false, true),
                     new ReportDataNode( 5, "Opening", $"{Math.Round(VM.trial.TrbalPF.opening,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", 10, false, true),
                     new ReportDataNode(6, "Debit", $"{Math.Round(VM.trial.TrbalPF.Debit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", 10, false, true),
                     new ReportDataNode( 7, "Credit", $"{Math.Round(VM.trial.TrbalPF.Credit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", 10, false, true),
                     new ReportDataNode( 8, "Balance", $"{Math.Round(VM.trial.TrbalPF.balance,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", 10, false, true)
                 }
            };

            rw1.Add(data);

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, null, null);
        }











		private static Models.ReportDataNode BuildAccStatementTotalRow(
			List<Models.ReportDataNode> columnPaths,
			ZendeRix.VM.AccStatementVM VM)
		{
			// The "Total" label goes in whichever of Date or AccountName comes first in column
			// order. If neither column exists, the fallback matches no column and the row has no
			// label.
			var firstTextCol = columnPaths.FirstOrDefault(c => c.Value == "Date" || c.Value == "AccountName")?.Value ?? "Date";
			var totalRowItems = columnPaths.Select(col =>
			{
				string text = col.Value switch
				{
					var v when v == firstTextCol => "Total",
					"DebitString" => VM.TotalDebitString,
					"CreditString" => VM.TotalCreditString,
					_ => ""
				};
				return new Models.ReportDataNode(col.OrderNo, col.Title, text, col.Width, col.IsNumeric, true) { Key = col.Value };
			}).ToList();

			return new Models.ReportDataNode { Children = totalRowItems, IsChild = false, IsSummary = true };
		}


		private static Models.ReportDataNode BuildAccStatementBalanceRow(
			List<Models.ReportDataNode> columnPaths,
			ZendeRix.VM.AccStatementVM VM)
		{
			var balanceItems = columnPaths.Select(col =>
			{
				// Only the BalanceString column is filled. Every other cell stays empty so the
				// closing balance stands alone.
				string text = col.Value == "BalanceString" ? VM.FinalBalanceString : "";
				return new Models.ReportDataNode(col.OrderNo, col.Title, text, col.Width, col.IsNumeric, true) { Key = col.Value };
			}).ToList();

			return new Models.ReportDataNode { Children = balanceItems, IsChild = false, IsSummary = true };
		}






        private static void ExpenseReport(ExpenceReportVm VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            // Every "dd/MM/yyyy" subtitle in this class treats "/" as the culture's date
            // separator, so the printed separator follows the current culture.
            var title = "Expense Report";
            var subTitle = VM.SearchExpence.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.SearchExpence.DateTo.ToString("dd/MM/yyyy");
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.expenceList, columnPaths);

            var footer = new List<ReportFooterNode>();
            // The Count is read from ExpReportLists, while the rows are mapped from expenceList.
            footer.Add(new ReportFooterNode("Count", VM.ExpReportLists.Count.ToString(), false));
            // Currency totals throughout are rounded to the configured CurrencyDecimal places.
            footer.Add(new ReportFooterNode("Total", Math.Round(VM.TotalExpence, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
            RunReportExportSingle(
                extension,
                selectedReportType,
                Heading: title,
                SubHead: subTitle,
                
                _rows: items,
                _footer: footer
            );
        }


        private static void CostCenterStatement(CostcenterStatementVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Cost Center Statement";
            var subTitle = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.CostCentreSingleList, columnPaths);

            var footer = new List<ReportFooterNode>();
            footer.Add(new ReportFooterNode("Count", VM.CostCentreSingleList.Count.ToString(), false));
            footer.Add(new ReportFooterNode("Total Debit", Math.Round(VM.TotalDebit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
            footer.Add(new ReportFooterNode("Total Credit", Math.Round(VM.TotalCredit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
            footer.Add(new ReportFooterNode("Total Balance", Math.Round(VM.TotalBalance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));

            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: footer
              );
        }



        private static void ChequeReport(ChequeReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Cheque Report";
            var subTitle = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.ChequeReportList, columnPaths);



            var footer = new List<ReportFooterNode>();
            footer.Add(new ReportFooterNode("Count", VM.ChequeReportList.Count.ToString(), false));
            footer.Add(new ReportFooterNode("Total Amount", Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: footer
              );
        }



        private static void ItemsList(ItemsVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Items List";
            string? subTitle = "";

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.searchList, columnPaths);



            var footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.searchList.Count().ToString(), false) };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: footer
              );
        }


        private static void ChildList(ChildListVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Child List";
            // A null ListSummary becomes an empty subtitle.
            var subTitle = VM.ListSummary ?? string.Empty;

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.childList, columnPaths);



            var footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.childList.Count.ToString(), false) };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: footer
              );
        }




        private static void ItemSatement(ItemStatementModel VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Item Satement";
            // The subtitle reads NewItemMoldel.Name and SearchStatement directly, so both must be
            // set before export.
            var subTitle = $"{VM.NewItemMoldel.Name} | {VM.SearchStatement.DateFrom.ToString("dd/MM/yyyy")} to {VM.SearchStatement.DateTo.ToString("dd/MM/yyyy")}";

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.StatementList, columnPaths);

            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: null
              );
        }




        private static void StockReport(StockReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Stock Report";
            string? subTitle = "";
            var columnPaths = GetDefaultColumns(selectedReportType);
            // Rows and Count both come from _result.
            var items = ReportRowMapper.MapModelsToRows(VM._result, columnPaths);
            // "Total Stock" is a parent footer node with Stock-in and Stock-out as its children.
            // Its own value is not rounded. The children are rounded to a fixed 3 places, not the
            // currency setting.
            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM._result.Count().ToString(), false),
                new()
                {
                    Title = "Total Stock",
                    Value = VM.TStock.ToString(),
                    Children = new List<ReportFooterNode>()
    {
        new ReportFooterNode("Stock-in", Math.Round(VM.TiQty,3).ToString(), false),
        new ReportFooterNode("Stock-out", Math.Round(VM.ToQty,3).ToString(), false)
    }
                },
                new ReportFooterNode("Total Cost Value", Math.Round(VM.TCost, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Total Sales Value", Math.Round(VM.TSellingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)

            };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: footer
              );
        }


        private static void ItemHistoryReport(ZendeRix.VM.ItemHistoryVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Item History";
            // The subtitle reads SelectedItem.Name, so an item must be selected before export.
            var subTitle = $"{VM.SelectedItem.Name} | {VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.historyItems, columnPaths);

            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: null
              );
        }


        private static void ReorderReport(ReorderReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Reorder Report";
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.Reorderlist, columnPaths);

            // This report passes no subtitle and no footer.
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: null,
                  
                  _rows: items,
                  _footer: null
              );
        }



        private static void StockAdjustmentReport(StockAdjustmentReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Stock Adjustment Report";
            var subTitle = VM.Datefrm.ToString("dd/MM/yyyy") + " to " + VM.Dateto.ToString("dd/MM/yyyy");

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.StockAdjustListMain, columnPaths);

            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM.StockAdjustListMain.Count().ToString(), false),
                 new ReportFooterNode("Total Buying Price", Math.Round(VM.TotalBuyingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                      new ReportFooterNode("Total Selling Price", Math.Round(VM.TotalSellingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)
            };
            RunReportExportSingle(
                  extension,
            selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: footer
              );
        }


        private static void ExpiryReport(ExpiryReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Expiry Report";
            var subTitle = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.ExpiryMainListMain, columnPaths);

            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM.Itemcount.ToString(), false),
            };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: footer
              );
        }

        private static void DamageReport(DamageReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Damage Report";
            // The date range comes from InventoryList.PurchaseSear, not from a field on this VM.
            var subTitle = VM.InventoryList.PurchaseSear.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.InventoryList.PurchaseSear.DateTo.ToString("dd/MM/yyyy");
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.DamageReportListMain, columnPaths);

            // This report's footer has no Count, only the two price totals.
            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Total Buying Price", Math.Round(VM.Total_WPDamage, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                      new ReportFooterNode("Total SellingPrice", Math.Round(VM.Total_SPDamage, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)


            };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: footer
              );
        }



        private static void DisabledItemsReport(DisabledItemsReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Disabled Items Report";
            // The subtitle uses the local clock at export time, not a search range.
            var subTitle = "Generated on " + DateTime.Now.ToString("dd/MM/yyyy");

            var columnPaths = GetDefaultColumns(selectedReportType);
            // The list is copied with ToList before mapping.
            var items = ReportRowMapper.MapModelsToRows(VM.DisabledItemsList.ToList(), columnPaths);
            int CurentCurrencyPositionecimal = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Total Items", VM.TotalItems.ToString(), false),
                new ReportFooterNode("Total Quantity", Math.Round(VM.TotalQuantity, CurentCurrencyPositionecimal).ToString(), false),
                new ReportFooterNode("Total Stock Value", Math.Round(VM.TotalStockValue, CurentCurrencyPositionecimal).ToString(), false)
            };

            RunReportExportSingle(
                extension,
                selectedReportType,
                Heading: title,
                SubHead: subTitle,
                _rows: items,
                _footer: footer
                );
        }


        private static void DeadStockReport(DeadStockVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Dead Stock Report";
            // The subtitle shows the filter values as stored. A null status or category prints as
            // an empty segment.
            var subTitle = $"Threshold: {VM.DaysThreshold} days | Status: {VM.SelectedIdleStatus} | Category: {VM.SelectedCategory}";

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.Rows.ToList(), columnPaths);
            int CurentCurrencyPositionecimal = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Dead SKUs", VM.DeadItemCount.ToString(), false),
                new ReportFooterNode("Total Idle Stock", Math.Round(VM.TotalStockQty, 2).ToString(), false),
                new ReportFooterNode("Tied-Up Capital", Math.Round(VM.TotalTiedUpValue, CurentCurrencyPositionecimal).ToString(), false)
            };

            RunReportExportSingle(
                extension,
                selectedReportType,
                Heading: title,
                SubHead: subTitle,
                _rows: items,
                _footer: footer
                );
        }


        private static void PreProductionReport(ProductionVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Pre-Production Report";
            var subTitle = "";

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.ProMainList, columnPaths);

            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count",VM.ProMainList.Count().ToString(), false),
            };

            RunReportExportSingle(
                extension,
                selectedReportType,
                Heading: title,
                SubHead: subTitle,
                _rows: items,
                _footer: footer
                );
        }


        private static void PreProductionDetails(ProductionMain VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Pre-Production Details";
            var subTitle = VM.PrdId + " | " + VM.prodname + " |";

            var columnPaths = GetDefaultColumns(selectedReportType);
            // Rows come from the nested ProductMore.production.prePrd list, so ProductMore and
            // production must both be set.
            var items = ReportRowMapper.MapModelsToRows(VM.ProductMore.production.prePrd, columnPaths);
            var footer = new List<ReportFooterNode>()
            {
                  new ReportFooterNode("Total Cost", Math.Round(VM.ProductMore.production.totalBp,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),

            };
            RunReportExportSingle(
                extension,
                selectedReportType,
                Heading: title,
                SubHead: subTitle,



                _rows: items,
                _footer: footer
                );
        }



        private static void ProductionReport(ProductionReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            try
            {
                var reportTitle = "Production Report";
                // Unlike the other reports, this range uses "yyyy-MM-dd" in single quotes. "-" is
                // a literal here, so it does not vary by culture.
                var reportSubTitle = $"'{VM.DateFrom:yyyy-MM-dd}' to '{VM.DateTo:yyyy-MM-dd}'";
                var currencyDecimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                // Ingredient rows are shown only if the "Ingredients" column is visible. Saved
                // settings are read first, and GetCurrentSettings is called only when GetSettings
                // returns null. If there is no column list, or it has no "Ingredients" entry, the
                // default column's DefaultVisibility decides. If that is missing too, the result
                // is false.
                var includeIngredients = (GetSettings() ?? GetCurrentSettings(selectedReportType)).Columns?
                    .FirstOrDefault(c => c.Value == "Ingredients")?.IsVisible
                    ?? GetDefaultColumns(selectedReportType).FirstOrDefault(c => c.Value == "Ingredients")?.DefaultVisibility
                    ?? false;

                // "Ingredients" is dropped from the column set, so it never shows as a column of
                // its own. Ingredients are written as indented rows below their production.
                // Product rows and detail rows both use this same list, so their cells line up
                // column for column.
                var groupedColumnPaths = GetDefaultColumns(selectedReportType)
                    .Where(c => c.Value != "Ingredients")
                    .ToList();

                var items = new List<ReportDataNode>();

                // A null group collection gives no rows, only the footer. Null groups and null
                // productions are skipped rather than failing.
                foreach (var group in VM.GroupByProductionList?.Where(g => g != null) ?? new ObservableCollection<ProductionGroupedMd>())
                {
                    foreach (var production in group.GroupedProduction ?? new List<ProductionSearchMain>())
                    {
                        if (production == null)
                            continue;

                        // Each production is mapped on its own, not the whole group at once, so
                        // its ingredient rows can follow it directly. Mapping the group in one
                        // call would push every ingredient below every production.
                        items.AddRange(ReportRowMapper.MapModelsToRows(
                            new[] { production },
                            groupedColumnPaths));

                        // Nothing is written when the column is hidden or the ingredient list is
                        // null or empty.
                        if (includeIngredients && production.IngredientItems?.Any() == true)
                        {
                            foreach (var ingredient in production.IngredientItems)
                            {
                                // Each ingredient gives one detail row. Its serialized text goes
                                // into the ProductionName cell when that column is present.
                                items.Add(BuildIndentedDetailRow(
                                    groupedColumnPaths,
                                    "ProductionName",
                                    ingredient.IngrediantSerialized));
                            }
                        }
                    }

                    // The group summary row is added after the group's productions and
                    // ingredients, so it closes the group rather than heading it. Qty uses
                    // "#,##0.##", so 1234.5 prints as "1,234.5" with the current culture's
                    // separators. Math.Round rounds midpoints to even by default, so at 2 places
                    // an exact 0.125 becomes 0.12, not 0.13.
                    items.Add(new ReportDataNode
                    {
                        Title = $"{group.ProductionId} / {group.DateRange}" +
                                $"   |   Count: {group.TotalCount}" +
                                $"   |   Qty: {group.TotalQuantity:#,##0.##}" +
                                $"   |   Expense: {Math.Round(group.TotalExpense, currencyDecimals)}" +
                                $"   |   Cost: {Math.Round(group.TotalCost, currencyDecimals)}",
                        IsGroup = true,
                        IsSummary = true,
                        IsChild = false
                    });
                }

                // Footer totals are read from the VM, not summed from the group rows above.
                var footer = new List<ReportFooterNode>
                {
                    new ReportFooterNode("Total Qty", VM.ReportTotalQuantity.ToString("#,##0.##"), false),
                    new ReportFooterNode("Total Additional Cost", Math.Round(VM.ReportTotalExpense, currencyDecimals).ToString(), false),
                    new ReportFooterNode("Total Production Cost", Math.Round(VM.ReportTotalCost, currencyDecimals).ToString(), false)
                };

                RunReportExportSingle(
                    extension,
                    selectedReportType,
                    Heading: reportTitle,
                    SubHead: reportSubTitle,
                    _rows: items,
                    _footer: footer,
                    customSettings: null

                );
            }
            catch (Exception ex)
            {
                // Any exception while building or exporting is shown as a message instead of being
                // raised. In that case no report is produced.
                MessageBox2.GetService().ShowE(ex.Message, "Error", 2);
            }
        }


        /// <summary>
        /// Builds a child row with one cell per column. Only one cell carries the text; the rest
        /// are empty so the row keeps the full column layout.
        /// </summary>
        private static ReportDataNode BuildIndentedDetailRow(List<ReportDataNode> columnPaths, string preferredTextKey, string text)
        {
            // The text goes in the preferred column, else "AccountName", else the second column,
            // else the first. With columns [SlNo, Date, Qty] and neither key present, it lands in
            // "Date". With no columns the key is empty and the row has no cells.
            var textKey = columnPaths.Any(c => c.Value == preferredTextKey)
                ? preferredTextKey
                : columnPaths.Any(c => c.Value == "AccountName")
                    ? "AccountName"
                    : columnPaths.Skip(1).FirstOrDefault()?.Value ?? columnPaths.FirstOrDefault()?.Value ?? string.Empty;

            // Each cell gets Key set to its column's Value, matching the key used to place the
            // text.
            var childColumns = columnPaths
                .Select(col => new ReportDataNode(col.OrderNo, col.Title, col.Value == textKey ? text : "", col.Width, col.IsNumeric, true)
                {
                    Key = col.Value
                })
                .ToList();

            return new ReportDataNode
            {
                Children = childColumns,
                IsChild = true
            };
        }



        private static void PurchaseReport(PurchaseReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Purchase Report";
            var subTitle = VM.PurchaseSear.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.PurchaseSear.DateTo.ToString("dd/MM/yyyy");

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.InventoryReport, columnPaths);

            // Every amount in this footer is rounded to the configured currency decimals. Count
            // uses the number of rows in InventoryReport.
            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM.InventoryReport.Count().ToString(), false),
                 new ReportFooterNode("Taxable", Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                      new ReportFooterNode("Tax Amount", Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                      new ReportFooterNode("Roundoff", Math.Round(VM.TotalRoundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                       new ReportFooterNode("Total Discount", Math.Round(VM.TotalDisc, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                       new ReportFooterNode("Additional", Math.Round(VM.TotalAddOn, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                       new ReportFooterNode("Shipment", Math.Round(VM.TotalFreight, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                        new ReportFooterNode("Grand Total ", Math.Round(VM.GrandTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)
            };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  Heading: title,
                  SubHead: subTitle,
                  
                  _rows: items,
                  _footer: footer
              );
        }

        
        
        static void CashFlowReport(CashFlowReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var decimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            var Heading = "Cash Flow";
            var SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.Rows, _rowPaths);
            var _footerItems = new List<ReportFooterNode>()
        {
           new ReportFooterNode("Count", VM.Rows.Count.ToString()),
           new ReportFooterNode("Opening", Math.Round(VM.TotalOpening, decimals).ToString()),
           new ReportFooterNode("Money In", Math.Round(VM.TotalCashIn, decimals).ToString()),
           new ReportFooterNode("Money Out", Math.Round(VM.TotalCashOut, decimals).ToString()),
           new ReportFooterNode("Net", Math.Round(VM.TotalNetMovement, decimals).ToString()),
           new ReportFooterNode("Closing", Math.Round(VM.TotalClosing, decimals).ToString(), isEmphasized: true)
        };
            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);

        }


        

                private static async Task ItemsListAsync(ItemsVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Items List";
            // The items list has no date range, so the subheading is empty.
            var SubHead = "";
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var exportRows = VM.searchList.ToList();
            // Average purchase costs are loaded in batches of 500, each awaited before the next,
            // and all before the rows are mapped.
            foreach (var chunk in exportRows.Chunk(500))
                await ItemsMain.LoadPurchaseAvgCostsAsync(chunk);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.searchList, _rowPaths);

            var _footerItems = new List<ReportFooterNode>()
                {
                new ReportFooterNode("Count", VM.searchList.Count().ToString()),
                };
            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);

        }


        /// <summary>
        /// A row whose Variant cell is non-blank gets Note "StockVariant". Rows with null Children,
        /// and null rows, are left alone.
        /// </summary>
        private static void MarkStockVariantExportRows(List<ReportDataNode> rows)
        {
            foreach (var row in rows)
            {
                if (row?.Children == null)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(row.Children.FirstOrDefault(c => c.Key == "Variant")?.Value))
                {
                    row.Note = "StockVariant";
                }
            }
        }


        private static List<StockReportExportRow> BuildStockReportExportRows(
            IEnumerable<ItemsMain>? items,
            bool byVariant = true,
            bool byLocation = true,
            bool byBatch = true)
        {
            var exportRows = new List<StockReportExportRow>();
            // A null sequence gives an empty list rather than an exception.
            if (items == null)
            {
                return exportRows;
            }

            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                var stockLines = item.StockLinesView;
                // An item with no stock lines still produces one row, so it is never dropped from
                // the export.
                if (stockLines == null || stockLines.Count == 0)
                {
                    exportRows.Add(StockReportExportRow.FromItem(item, null, isItemFirstRow: true, isSubRow: false));
                    continue;
                }

                var lines = GroupStockExportLines(stockLines, byVariant, byLocation, byBatch);
                // A single grouped line with no variant name counts as the default line. The item
                // is then written as one row, not as a summary row plus child rows.
                bool singleDefaultLine = lines.Count == 1 && lines[0].Variant.Length == 0;

                // With exactly one raw stock line, that line's own stock-in and stock-out are used
                // unchanged.
                if (singleDefaultLine && stockLines.Count == 1)
                {
                    exportRows.Add(StockReportExportRow.FromItem(item, lines[0], isItemFirstRow: true, isSubRow: false));
                    continue;
                }

                // Several raw lines were merged into one default line, for example when Location
                // and BatchNo are hidden. The item's TempStockAvailableStockIn and
                // TempStockAvailableStockOut replace the grouped sums on that row.
                if (singleDefaultLine)
                {
                    exportRows.Add(StockReportExportRow.FromItem(
                        item,
                        lines[0] with { StockIn = item.TempStockAvailableStockIn, StockOut = item.TempStockAvailableStockOut },
                        isItemFirstRow: true,
                        isSubRow: false));
                    continue;
                }

                // Otherwise the item gets one summary row, followed by one child row per grouped
                // line. Only the summary row carries the item-level stock-in.
                exportRows.Add(StockReportExportRow.FromItem(item, null, isItemFirstRow: true, isSubRow: false));
                // OrderBy is stable. Lines without a variant name come first and variant lines
                // after, each keeping its grouping order.
                foreach (var line in lines.OrderBy(l => l.Variant.Length > 0 ? 1 : 0))
                {
                    exportRows.Add(StockReportExportRow.FromItem(item, line, isItemFirstRow: false, isSubRow: true));
                }
            }

            return exportRows;
        }


        private static List<StockExportLine> GroupStockExportLines(
            List<StockAvailableModel> stockLines,
            bool byVariant,
            bool byLocation,
            bool byBatch)
        {
            // When all three dimensions are shown, each raw stock line maps to one export line,
            // with no grouping and no rounding.
            if (byVariant && byLocation && byBatch)
            {
                return stockLines.Select(s => new StockExportLine(
                    StockVariantName(s),
                    s.LocationName ?? string.Empty,
                    s.Batch_id ?? string.Empty,
                    s.Stock_in,
                    s.Stock_out)).ToList();
            }

            // A hidden dimension keys as an empty string, so lines that differ only there merge.
            // For example, with Location hidden, two lines of one variant and batch at two
            // locations become one line whose stock-in is their sum. The key holds both Variant_id
            // and the display name, so two variant ids sharing a name stay separate.
            return stockLines
                .GroupBy(s => (
                    Variant: byVariant ? s.Variant_id ?? string.Empty : string.Empty,
                    VariantName: byVariant ? StockVariantName(s) : string.Empty,
                    Location: byLocation ? s.Loc_id ?? string.Empty : string.Empty,
                    Batch: byBatch ? s.Batch_id ?? string.Empty : string.Empty))
                .Select(g => new StockExportLine(
                    g.Key.VariantName,
                    byLocation ? g.First().LocationName ?? string.Empty : string.Empty,
                    g.Key.Batch,
                    Math.Round(g.Sum(s => s.Stock_in), 6),
                    Math.Round(g.Sum(s => s.Stock_out), 6)))
                .ToList();
        }


        /// <summary>
        /// The display name falls back in order: trimmed VName, then trimmed VCode, then trimmed
        /// Variant_id, then empty. A whitespace-only VName counts as empty.
        /// </summary>
        private static string StockVariantName(StockAvailableModel stock)
        {
            var name = (stock.VName ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name))
            {
                name = !string.IsNullOrWhiteSpace(stock.VCode)
                    ? stock.VCode.Trim()
                    : (stock.Variant_id ?? string.Empty).Trim();
            }
            return name;
        }


        /// <summary>
        /// Precedence is the saved setting for the column, then the default column's
        /// DefaultVisibility, then true. A column missing from both is treated as shown, so its
        /// dimension stays split.
        /// </summary>
        private static bool IsExportColumnShown(ReportExportSettings? settings, List<ReportDataNode> defaultColumns, string value)
        {
            return settings?.Columns?.FirstOrDefault(c => c.Value == value)?.IsVisible
                ?? defaultColumns.FirstOrDefault(c => c.Value == value)?.DefaultVisibility
                ?? true;
        }

                private static void PurchaseDetailedReport(VM.Purchase.InventoryVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Detaied Purchase Report";
            // This dereferences VM.SupplierX and VM.invMore, so a null in either throws
            // NullReferenceException before any export starts.
            string _reportSubHeading = $"Supplier : {VM.SupplierX.Supplier} | Inv# : {VM.invMore.InvId} | Bill# {VM.invMore.BillNo}";

            // Default columns decide which properties the mapper copies into each row. Saved
            // visibility is applied later by the export, not here.
            var _defaultCol = GetDefaultColumns(selectedReportType);
            var _rows = ReportRowMapper.MapModelsToRows(VM.Data, _defaultCol);

            // Footer amounts are rounded to CurrencyDecimal places, so with 2 places 12.3456 shows
            // as 12.35. They are passed as text (isNumeric false) and formatted with the current
            // culture's ToString.
            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count",          VM.Data.Count().ToString(), isNumeric: false),
                new ReportFooterNode("Total Taxable",  Math.Round(VM.TotalTaxable, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Total Tax Amount", Math.Round(VM.TotalTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Roundoff",       Math.Round(VM.invMore.Roundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Total Discount", Math.Round(VM.invMore.Discound, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Additional",     Math.Round(VM.invMore.Additional, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Shipment",       Math.Round(VM.invMore.Shipment, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Grand Total ",   Math.Round(VM.invMore.Total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows, _footerNodes);
        }



        private static void PurchaseByItemReport(Models.InventoryListbyItems VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Purchase By Item Report";
            // The "/" in a custom date format is replaced by the current culture's date separator,
            // so the subheading may show "-" or "." instead.
            string _reportSubHeading = VM.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.Dateto.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            var _rows = ReportRowMapper.MapModelsToRows(VM.Data, _defaultCol);

            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode( "Count", VM.Data.Count().ToString(), false ),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows, _footerNodes);
        }


        private static void StockTransferReport(VM.Stock.StockTransferReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Stock Transfer Report";
            string _reportSubHeading = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            // Rows are sorted by transferid so lines of one transfer stay together. The count uses
            // the unsorted list, which has the same number of items.
            var _rows = ReportRowMapper.MapModelsToRows(VM.WholeResult.OrderBy(x => x.transferid), _defaultCol);

            // Quantity is rounded with the currency decimal count too, so fractional quantities
            // lose digits beyond CurrencyDecimal.
            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode( "Count", VM.WholeResult.Count().ToString(), false ),
                new ReportFooterNode( "Total Quantity", Math.Round(VM.TotalQuantity, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
                new ReportFooterNode( "Total Cost", Math.Round(VM.TotalCost, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
                new ReportFooterNode( "Total Buying Price", Math.Round(VM.TotalBuyingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
                new ReportFooterNode( "Total MRP", Math.Round(VM.TotalMRP, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
                new ReportFooterNode( "Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
                new ReportFooterNode( "Total Price", Math.Round(VM.TotalPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows, _footerNodes);
        }


        private static void PurchaseReturnReport(VM.Purchase.InventoryVMList VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Purchase Return Report";
            string _reportSubHeading = VM.Datef.ToString("dd/MM/yyyy") + " to " + VM.Datet.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            var rows = ReportRowMapper.MapModelsToRows(VM.invList, _defaultCol);

            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count",            VM.invList.Count().ToString(), false),
                new ReportFooterNode("Taxable",          Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Tax Amount",       Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Roundoff",         Math.Round(VM.TotalRoundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Total Discount",   Math.Round(VM.TotalDisc, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Additional",       Math.Round(VM.TotalAddOn, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Shipment",         Math.Round(VM.TotalFreight, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Grand Total ",     Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, rows, _footerNodes);
        }


        private static void GoodsReceiptNote(InvetoryModel.InventoryListModel VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Goods Receipt Note";
            string _reportSubHeading = VM.PurchaseSear.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.PurchaseSear.DateTo.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            // Goods receipt and purchase order reports share the same model and date fields. They
            // differ only by report type, which selects the columns and the saved settings.
            var _rows = ReportRowMapper.MapModelsToRows(VM.invetorylists, _defaultCol);

            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode( "Count", VM.invetorylists.Count().ToString(), false ),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows, _footerNodes);
        }


        private static void PurchaseTaxReport(VM.PurchaseTaxReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Purchase Tax Report";
            string _reportSubHeading = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            //variable to filter default columns
            if (VM.GroupByDate)
            {
                // Keys are compared case-sensitively against each column's Value. A key with no
                // matching default column is simply dropped. Output order follows the default
                // column order, not the order of this set.
                var visibleKeys = new HashSet<string> { "Date", "Quantity", "Discount", "TaxPercent", "Taxable", "SGST", "CGST", "IGST", "Cessamount", "TotalGST", "SubTotal", "FreightCharge", "TotalWithFreight" };
                _defaultCol = _defaultCol.Where(c => visibleKeys.Contains(c.Value)).ToList();
            }
            else if (VM.GroupByItem)
            {
                var visibleKeys = new HashSet<string> { "ItemName", "UID", "HSNCODE", "Quantity", "Discount", "TaxPercent", "Taxable", "SGST", "CGST", "IGST", "Cessamount", "TotalGST", "SubTotal", "FreightCharge", "TotalWithFreight" };
                _defaultCol = _defaultCol.Where(c => visibleKeys.Contains(c.Value)).ToList();
            }
            else
            {
                // Without grouping, only columns marked ShowInReport are mapped, unlike the other
                // reports, which map every default column.
                _defaultCol = _defaultCol.Where(c => c.ShowInReport).ToList();
            }

            var rows = ReportRowMapper.MapModelsToRows(VM.PurchaseReportList, _defaultCol);

            //Some fields like TotalQty are not shown in grid so those show node cannot be fetched from grid instead has be explicitly shown
            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Total Qty",        VM.TotalQty.ToString(), false),
                new ReportFooterNode("Total Discount",   VM.TotalDiscount.ToString(), false),
                new ReportFooterNode("Total Taxable",    VM.TotalTaxable.ToString(), false),
            };
            // Footer order is list order, so the CGST, SGST and IGST totals sit between Taxable
            // and the GST total, and appear only when GstWiseShow is set.
            if (VM.GstWiseShow)
            {
                _footerNodes.AddRange(new List<ReportFooterNode>
                {
                    new ReportFooterNode("Total CGST", VM.TotalCGST.ToString(), false),
                    new ReportFooterNode("Total SGST", VM.TotalSGST.ToString(), false),
                    new ReportFooterNode("Total IGST", VM.TotalIGST.ToString(), false),
                });
            }
            // Only the label switches between VAT and GST; the value is TotalGST either way. These
            // tax footers use plain ToString and are not rounded to CurrencyDecimal.
            _footerNodes.AddRange(new List<ReportFooterNode>
            {
                new ReportFooterNode(VM.VatWiseShow ? "Total VAT" : "Total Gst", VM.TotalGST.ToString(), false),
                new ReportFooterNode("SubTotal", VM.TotalSubtotal.ToString(), false),
                new ReportFooterNode("Total FreightCharge", VM.TotalFreightCharge.ToString(), false),
                new ReportFooterNode("Total WithFreightCharge", VM.TotalWithFreight.ToString(), false),
            });
            // Use unified method
            if (VM.GroupByDate || VM.GroupByItem)
            {//If either is true then only visible columns are to be shown taking details from ShowInReport property, logic above has already filtered it , here I am just making all "visible" and "to be shown" since Run Export code is taking details from ShowInReport property
                // Grouped tax reports supply their own settings, so the saved column choices are
                // not used. Every filtered column is forced visible, because the export reads
                // ShowInReport and IsVisible.
                var settings = new Models.ReportExportSettings();

                // The order numbers are 1-based and follow the filtered list, so three kept
                // columns get 1, 2 and 3. Note is not copied.
                settings.Columns = _defaultCol
                       .Select((c, index) => new ReportDataNode(
                                    order: index + 1,
                                    title: c.Title,
                                    value: c.Value,
                                    width: c.Width,
                                    isNumeric: c.IsNumeric
                                )
                                {
                                    IsVisible = true,
                                    ShowInReport = true
                                })
                        .ToList();
                RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, rows, _footerNodes, settings);
            }
            else
                RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, rows, _footerNodes);
        }


        private static void SupplierList(Models.SupplierModel.SupplierList_model VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Supplier List";
            // Supplier and weigh-machine exports pass an empty subheading, not null.
            string _reportSubHeading = "";

            var _defaultCol = GetDefaultColumns(selectedReportType);
            // A null supplier list is treated as empty, so the report still exports with no rows
            // and a count of 0. The other reports here do not guard their lists, and Count() on a
            // null list throws.
            var suppList = VM.vmSupplierList ?? new List<Models.SupplierModel.Supplier_model>();
            var rows = ReportRowMapper.MapModelsToRows(suppList, _defaultCol);

            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", suppList.Count().ToString(), false)
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, rows, _footerNodes);
        }


        private static void PurchaseOrderReport(InvetoryModel.InventoryListModel VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Purchase Order Report";
            string _reportSubHeading = VM.PurchaseSear.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.PurchaseSear.DateTo.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            var _rows = ReportRowMapper.MapModelsToRows(VM.invetorylists, _defaultCol);

            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode( "Count", VM.invetorylists.Count().ToString(), false ),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows, _footerNodes);
        }

        

                private static void ExportToWeighMachine(VM.More.ExportWeightMechineVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Weigh Machine Export Data";
            string _reportSubHeading = "";

            var _defaultCol = GetDefaultColumns(selectedReportType);
            // No footer list is passed, so _footer reaches the writers as null.
            var _rows = ReportRowMapper.MapModelsToRows(VM.SortedPluItemList, _defaultCol);

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows);
        }

        

                /// <summary>
        /// Unified single-column report method using predefined PelbeVanReportType.
        /// Automatically gets default columns from ReportColumnDefinitions and saved settings.
        /// </summary>
        /// <param name="extension">Output format (Excel, PDF, or Print)</param>
        /// <param name="pelbeVanReportType">The predefined report type with default column definitions</param>
        /// <param name="Heading">Report heading/title</param>
        /// <param name="SubHead">Report subtitle</param>
        /// <param name="_rows">Data rows to export</param>
        /// <param name="_footer">Footer rows to export</param>
        /// <param name="customSettings">Settings to use instead of the saved ones</param>
        private static void RunReportExportSingle(
            Constants.ReportOutputExtension extension,
            Constants.PelbeVanReports pelbeVanReportType,
            string Heading,
            string SubHead,
            List<ReportDataNode> _rows,
            List<ReportFooterNode> _footer = null,
            ReportExportSettings customSettings = null
        )
        {
            // Get saved settings or create default
            var settings = customSettings ?? GetSettings() ?? GetCurrentSettings(pelbeVanReportType);

            // Get default columns from ReportColumnDefinitions
            var defaultCols = GetDefaultColumns(pelbeVanReportType);

            // Merge any new columns into user settings
            if (defaultCols != null && defaultCols.Any() && settings.Columns != null)
            {
                // Two keyed lookups are built, one from the visible default columns and one from
                // the saved columns, both keyed by Value. ToDictionary throws ArgumentException if
                // two columns in the same list share a Value. Only default columns with
                // ShowInReport are merged, so hidden defaults are never added to saved settings.
                var visibleCols = defaultCols.Where(c => c.ShowInReport).ToDictionary(c => c.Value);
                // New columns are added straight into settings.Columns. When the settings came
                // from SettingsModel._PelbevanSet.ReportSettings, that is the same list the in-memory
                // saved settings hold, so later exports see the added columns too.
                var existingCols = settings.Columns.ToDictionary(c => c.Value);

                // Insert any new columns not already in user settings
                foreach (var col in visibleCols.Values)
                {
                    // A saved column matches a default only by Value. Its saved title, width,
                    // order and visibility win over the defaults.
                    if (!existingCols.ContainsKey(col.Value))
                    {
                        // A newly added column keeps its default OrderNo as is, with no
                        // renumbering against the saved columns. It starts visible only if
                        // DefaultVisibility says so.
                        settings.Columns.Add(new ReportDataNode(
                            order: col.OrderNo,
                            title: col.Title,
                            value: col.Value,
                            width: col.Width,
                            isNumeric: col.IsNumeric
                        )
                        {
                            IsVisible = col.DefaultVisibility,
                            ShowInReport = true,
                            Note = col.Note
                        });
                    }
                }
            }

            // Only the excel value goes to the spreadsheet writer. Every other extension, print
            // included, takes the PDF branch.
            if (extension == Constants.ReportOutputExtension.excel)
            {
                // Excel numbers use the fixed "#,##0.00" format, so cells show two decimals
                // whatever CurrencyDecimal is. Rows are passed unfiltered here, and the column
                // settings travel with them to the writer.
                ExcelHelper.SaveExcelToFile(Heading, SubHead, _rows, _footer, "Report", true, "#,##0.00", settings);
            }
            else
            {
                // Printing needs _currentPrinterName. When it is null or empty, a print request
                // falls back to generating a PDF report instead.
                if (extension == Constants.ReportOutputExtension.print && !string.IsNullOrEmpty(_currentPrinterName))
                    PdfHelper.GeneratePDFReportForPrint(_currentPrinterName, Heading, SubHead, _rows, _footer, settings);
                else
                    PdfHelper.GeneratePDFReport(Heading, SubHead, _rows, _footer, settings);
            }
        }


        /// <summary>
        /// Unified two-column report method using predefined PelbeVanReportType.
        /// Automatically gets default columns from ReportColumnDefinitions for both left and right columns.
        /// </summary>
        private static void RunReportExportTwoColumn(
            Constants.ReportOutputExtension extension,
            Constants.PelbeVanReports pelbeVanReportType,
            string Heading,
            string SubHead,
            List<ReportDataNode> _rowsLeft,
            List<ReportDataNode> _rowsRight,
            List<ReportFooterNode> _footerLeft,
            List<ReportFooterNode> _footerRight,
            string leftSectionHeading = null,
            string rightSectionHeading = null)
        {
            // Get saved settings or create default
            var settings = GetCurrentSettings(pelbeVanReportType);

            // Get default columns from ReportColumnDefinitions
            var (defaultLeftCols, defaultRightCols) = GetDefaultTwoColumns(pelbeVanReportType);

            // Create two separate settings for left and right
            var leftSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsLeft != null && settings.ColumnsLeft.Any() ? settings.ColumnsLeft : defaultLeftCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            // An empty saved column list counts as unset, the same as null, and falls back to the
            // default columns. Only the listed fields are copied from the saved settings.
            var rightSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsRight != null && settings.ColumnsRight.Any() ? settings.ColumnsRight : defaultRightCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            // Apply settings (filter, rename, reorder columns)
            _rowsLeft = ReportSettingsHelper.ApplySettings(_rowsLeft, leftSettings);
            // ApplySettings filters, renames and reorders each side with its own settings. The
            // writers below still receive the combined settings object, not leftSettings or
            // rightSettings.
            _rowsRight = ReportSettingsHelper.ApplySettings(_rowsRight, rightSettings);

            if (extension == Constants.ReportOutputExtension.excel)
            {
                // The left and right footers are passed through untouched and are not filtered by
                // any settings.
                ExcelHelper.SaveExcelToFileTwoColumns(Heading, SubHead, _rowsLeft, _rowsRight, _footerLeft, _footerRight, settings, leftSectionHeading, rightSectionHeading);
            }
            else
            {
                if (extension == Constants.ReportOutputExtension.print && !string.IsNullOrEmpty(_currentPrinterName))
                    PdfHelper.GeneratePDFReportTwoColumnsForPrint(_currentPrinterName, Heading, SubHead, _rowsLeft, _rowsRight, _footerLeft, _footerRight, settings, leftSectionHeading, rightSectionHeading);
                else
                    PdfHelper.GeneratePDFReportTwoColumns(Heading, SubHead, _rowsLeft, _rowsRight, _footerLeft, _footerRight, settings, leftSectionHeading, rightSectionHeading);
            }
        }


        /// <summary>
        /// Unified four-column report method using predefined PelbeVanReportType.
        /// </summary>
        private static void RunReportExportFourColumn(
            Constants.ReportOutputExtension extension,
            Constants.PelbeVanReports pelbeVanReportType,
            string Heading,
            string SubHead,
            List<ReportDataNode> _rowsTopLeft,
            List<ReportDataNode> _rowsTopRight,
            List<ReportDataNode> _rowsBottomLeft,
            List<ReportDataNode> _rowsBottomRight,
            List<ReportFooterNode> _footerTopLeft = null,
            List<ReportFooterNode> _footerTopRight = null,
            List<ReportFooterNode> _footerBottomLeft = null,
            List<ReportFooterNode> _footerBottomRight = null)
        {
            // Get saved settings or create default
            var settings = GetCurrentSettings(pelbeVanReportType);

            // Get default columns from ReportColumnDefinitions
            var (defaultTLCols, defaultTRCols, defaultBLCols, defaultBRCols) = GetDefaultFourColumns(pelbeVanReportType);

            // Create separate settings for each quadrant
            var tlSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsTopLeft != null && settings.ColumnsTopLeft.Any() ? settings.ColumnsTopLeft : defaultTLCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            // Each quadrant falls back to its own default columns independently, so one quadrant
            // can use saved columns while another uses defaults.
            var trSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsTopRight != null && settings.ColumnsTopRight.Any() ? settings.ColumnsTopRight : defaultTRCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            var blSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsBottomLeft != null && settings.ColumnsBottomLeft.Any() ? settings.ColumnsBottomLeft : defaultBLCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            var brSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsBottomRight != null && settings.ColumnsBottomRight.Any() ? settings.ColumnsBottomRight : defaultBRCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            // Apply settings (filter, rename, reorder columns)
            _rowsTopLeft = ReportSettingsHelper.ApplySettings(_rowsTopLeft, tlSettings);
            // Every quadrant is reshaped by its own settings before any writer sees it. A
            // quadrant's footer list may be null, because the footer parameters default to null.
            _rowsTopRight = ReportSettingsHelper.ApplySettings(_rowsTopRight, trSettings);
            _rowsBottomLeft = ReportSettingsHelper.ApplySettings(_rowsBottomLeft, blSettings);
            _rowsBottomRight = ReportSettingsHelper.ApplySettings(_rowsBottomRight, brSettings);

            if (extension == Constants.ReportOutputExtension.excel)
            {
                ExcelHelper.SaveExcelToFileFourColumns(Heading, SubHead, _rowsTopLeft, _rowsTopRight, _rowsBottomLeft, _rowsBottomRight, _footerTopLeft, _footerTopRight, _footerBottomLeft, _footerBottomRight, settings);
            }
            else
            {
                if (extension == Constants.ReportOutputExtension.print && !string.IsNullOrEmpty(_currentPrinterName))
                    PdfHelper.GeneratePDFReportFourColumnsForPrint(_currentPrinterName, Heading, SubHead, _rowsTopLeft, _rowsTopRight, _rowsBottomLeft, _rowsBottomRight, _footerTopLeft, _footerTopRight, _footerBottomLeft, _footerBottomRight, settings);
                else
                    PdfHelper.GeneratePDFReportFourColumns(Heading, SubHead, _rowsTopLeft, _rowsTopRight, _rowsBottomLeft, _rowsBottomRight, _footerTopLeft, _footerTopRight, _footerBottomLeft, _footerBottomRight, settings);
            }
        }


        /// <summary>
        /// Gets current settings for a specific report type, or empty settings if none are saved
        /// </summary>
        private static ReportExportSettings GetCurrentSettings(Constants.PelbeVanReports reportType)
        {
            // This never returns null. With no saved entry for the report type, a fresh
            // ReportExportSettings is returned, so the ?? chains in the run methods always end
            // with a settings object.
            return SettingsModel._PelbevanSet.ReportSettings.FirstOrDefault(x => x.ReportType == reportType) ?? new ReportExportSettings();
        }



        /// <summary>
        /// Builds the stock audit export. The cost column and the net value footer appear only when
        /// ShowCost is set.
        /// </summary>
        private static void StockAuditReport(ZendeRix.VM.Stock.StockAuditReportVM VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string displayName = "Stock Audit Report";
            string additionalInfo = $"{VM.PeriodText} | Status: {VM.StatusFilter} | Location: {VM.LocationFilter?.name ?? "All locations"}";
            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            // With cost hidden, the netValue column is dropped. The net value footer below checks
            // the same flag, so the value is hidden in both places together.
            if (!VM.ShowCost)
            {
                columns = columns.Where(c => c.Value != "netValue").ToList();
            }

            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.Rows.ToList(), columns);

            int decimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            // Gain and loss quantities keep 3 places regardless of currency, and only net value
            // follows the currency decimals.
            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Audits", VM.TotalAudits.ToString(), false),
                new ReportFooterNode("Posted", VM.PostedAudits.ToString(), false),
                new ReportFooterNode("Qty gained (posted)", Math.Round(VM.TotalGain, 3).ToString(), false),
                new ReportFooterNode("Qty lost (posted)", Math.Round(VM.TotalLoss, 3).ToString(), false)
            };
            // Added last, so the footer order stays the same whether or not cost is shown.
            if (VM.ShowCost)
                footerNodes.Add(new ReportFooterNode("Net value (posted)", Math.Round(VM.TotalNetValue, decimals).ToString(), false));

            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
        }





















        /// <summary>
        /// Builds the default column set for one report type. Each column gets, in order, an id,
        /// the header text, the data field, a width, a totals flag and a last argument that is true
        /// in every entry here. Each call builds a new list, so a caller can change or reorder what
        /// it gets back without affecting later calls. Report types with no case, including an
        /// out-of-range value cast to the enum, get an empty list, never null.
        /// </summary>
        public static List<ReportDataNode> GetDefaultColumns(PelbeVanReports reportType)
        {
            // Field names are plain strings, so the compiler never checks them against any row
            // type. A dotted name such as InvMoreDetails.PayX.TCash is written out in full in
            // every layout that uses it.
            switch (reportType)
            {
                // Payment Mode and the four tender amounts (Cash, UPI, Card, Wallet) are read from
                // InvMoreDetails.PayX and shown by default. Order Date, Time, Biller, Agent,
                // RoundOff, Agent Comm. and Advance are hidden.
                case PelbeVanReports.InvoiceReport:
                    // An object initializer runs after the constructor. Where an entry adds {
                    // DefaultVisibility = false }, that value overrides whatever the constructor
                    // set, so the column is still listed but hidden by default.
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "Slno", 3, false, true),
                        new ReportDataNode(2, "Invoice No", "InvoiceNo", 5, false, true),
                        new ReportDataNode(3, "Order Date", "OrderDate", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(4, "Invoice Date", "InvoiceDate", 11, false, true),
                        new ReportDataNode(5, "Time", "Time", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(7, "Biller", "BillerName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Agent", "AgentName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Subtotal", "SubTotal", 8, true, true),
                        new ReportDataNode(10, "Discount", "Discount", 8, true, true),
                        new ReportDataNode(11, "Tax Amount", "Taxamd", 8, true, true),
                        new ReportDataNode(12, "RoundOff", "InvMoreDetails.Shipmentx.roundoff", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Freight", "InvMoreDetails.Shipmentx.ShipmentCharge", 5, true, true),
                        new ReportDataNode(14, "Agent Comm.", "InvMoreDetails.Shipmentx.AgentCom", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "Payment Mode", "InvMoreDetails.PayX.ccc", 5, false, true),
                        new ReportDataNode(16, "Advance", "InvMoreDetails.Orderx.AdvanceAmount", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(17, "Cash", "InvMoreDetails.PayX.TCash", 8, true, true),
                        new ReportDataNode(18, "UPI", "InvMoreDetails.PayX.TUPI", 8, true, true),
                        new ReportDataNode(19, "Card", "InvMoreDetails.PayX.TCard", 8, true, true),
                        new ReportDataNode(20, "Wallet", "InvMoreDetails.PayX.TWallet", 8, true, true),
                        new ReportDataNode(21, "G.Total", "InoviceTotalAmount", 8, true, true)
                    };

                // The ids match the invoice layout for the same fields, with id 3 (Order Date)
                // left out. The header says Estimate No and Date, but the fields are still
                // InvoiceNo and InvoiceDate. There are no payment or tender columns, and Discount
                // is hidden by default.
                case PelbeVanReports.EstimateReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "Slno", 3, false, true),
                        new ReportDataNode(2, "Estimate No", "InvoiceNo", 5, false, true),
                        new ReportDataNode(4, "Date", "InvoiceDate", 11, false, true),
                        new ReportDataNode(5, "Time", "Time", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(7, "Biller", "BillerName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Agent", "AgentName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Subtotal", "SubTotal", 8, true, true),
                        new ReportDataNode(10, "Discount", "Discount", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Tax Amount", "Taxamd", 8, true, true),
                        new ReportDataNode(12, "RoundOff", "InvMoreDetails.Shipmentx.roundoff", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Freight", "InvMoreDetails.Shipmentx.ShipmentCharge", 5, true, true),
                        new ReportDataNode(14, "Agent Comm.", "InvMoreDetails.Shipmentx.AgentCom", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "G.Total", "InoviceTotalAmount", 8, true, true)
                    };

                // Advance keeps id 16, the id it has in the invoice and agent layouts, even though
                // it is listed right after Subtotal. Whether it appears there or after id 15
                // depends on whether the caller orders columns by list position or by id.
                case PelbeVanReports.SalesOrderReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "Slno", 3, false, true),
                        new ReportDataNode(2, "Order No", "InvoiceNo", 5, false, true),
                        new ReportDataNode(4, "Date", "InvoiceDate", 11, false, true),
                        new ReportDataNode(5, "Time", "Time", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(7, "Biller", "BillerName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Agent", "AgentName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Subtotal", "SubTotal", 8, true, true),
                        new ReportDataNode(16, "Advance", "InvMoreDetails.Orderx.AdvanceAmount", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Discount", "Discount", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Tax Amount", "Taxamd", 8, true, true),
                        new ReportDataNode(12, "RoundOff", "InvMoreDetails.Shipmentx.roundoff", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Freight", "InvMoreDetails.Shipmentx.ShipmentCharge", 5, true, true),
                        new ReportDataNode(14, "Agent Comm.", "InvMoreDetails.Shipmentx.AgentCom", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "G.Total", "InoviceTotalAmount", 8, true, true)
                    };

                // The ids and fields match the invoice layout, except that G.Total reads
                // InvMoreDetails.PayX.invTotal, not InoviceTotalAmount. Biller, Agent and Agent
                // Comm. are shown by default here. Freight, Payment Mode and the tender columns
                // are hidden.
                case PelbeVanReports.AgentReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "Slno", 3, false, true),
                        new ReportDataNode(2, "Invoice No", "InvoiceNo", 5, false, true),
                        new ReportDataNode(3, "Order Date", "OrderDate", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(4, "Invoice Date", "InvoiceDate", 11, false, true),
                        new ReportDataNode(5, "Time", "Time", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(7, "Biller", "BillerName", 10, false, true),
                        new ReportDataNode(8, "Agent", "AgentName", 10, false, true),
                        new ReportDataNode(9, "Subtotal", "SubTotal", 8, true, true),
                        new ReportDataNode(10, "Discount", "Discount", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Tax Amount", "Taxamd", 8, true, true),
                        new ReportDataNode(12, "RoundOff", "InvMoreDetails.Shipmentx.roundoff", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Freight", "InvMoreDetails.Shipmentx.ShipmentCharge", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(14, "Agent Comm.", "InvMoreDetails.Shipmentx.AgentCom", 5, true, true),
                        new ReportDataNode(15, "Payment Mode", "InvMoreDetails.PayX.ccc", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(16, "Advance", "InvMoreDetails.Orderx.AdvanceAmount", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(17, "Cash", "InvMoreDetails.PayX.TCash", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(18, "UPI", "InvMoreDetails.PayX.TUPI", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(19, "Card", "InvMoreDetails.PayX.TCard", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(20, "Wallet", "InvMoreDetails.PayX.TWallet", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(21, "G.Total", "InvMoreDetails.PayX.invTotal", 8, true, true)
                    };

                // The HSN header reads the NameAli field. In, Out and Stock read the
                // TempStockAvailable* fields, and all three are marked for totals. There is no
                // serial number column, and ids start at 3.
                case PelbeVanReports.StockReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "Item ID", "UID", 8, false, true),
                        new ReportDataNode(5, "Name", "Name", 15, false, true),
                        new ReportDataNode(6, "Code", "code", 8, false, true),
                        new ReportDataNode(7, "HSN", "NameAli", 8, false, true),
                        new ReportDataNode(9, "Category", "Category", 10, false, true),
                        new ReportDataNode(10, "Company", "company", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Brand", "Brand", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "MRP", "MRP", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Size", "size", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(14, "PartNo", "moredetails.StockDetails.Part", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "Selling Price", "SellingPrice", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(16, "Cost", "cost", 10, true, true),
                        new ReportDataNode(17, "Purchase Price", "BuyingPrice", 10, true, true),
                        new ReportDataNode(18, "Location", "Location", 10, false, true),
                        new ReportDataNode(19, "In", "TempStockAvailableStockIn", 6, true, true),
                        new ReportDataNode(20, "Out", "TempStockAvailableStockOut", 6, true, true),
                        new ReportDataNode(21, "Stock", "TempStockAvailableStock", 8, true, true)
                    };

                // No column is marked for totals, Total included.
                case PelbeVanReports.InvoiceItemsSummaryReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Item ID", "ItemId", 3, false, true),
                        new ReportDataNode(2, "Item Name", "ItemName", 8, false, true),
                        new ReportDataNode(3, "Qty", "ItemQty", 4, false, true),
                        new ReportDataNode(4, "Total", "GTotal", 4, false, true)
                    };

                // Amount is not marked for totals. The header and field use the spelling Expence
                // as written.
                case PelbeVanReports.CounterExpenseReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Expence ID", "ExpenceID", 3, false, true),
                        new ReportDataNode(2, "Payee Name", "PayeeName", 8, false, true),
                        new ReportDataNode(3, "Amount", "Amount", 8, false, true)
                    };

                case PelbeVanReports.CounterSalesReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Invoice", "Invoice", 4, false, true),
                        new ReportDataNode(2, "Date", "Date", 11, false, true),
                        new ReportDataNode(3, "Customer", "CustomerName", 10, false, true),
                        new ReportDataNode(4, "Total Items", "TotalItems", 4, false, true),
                        new ReportDataNode(5, "Total Qty", "TotalQty", 4, false, true),
                        new ReportDataNode(6, "Payment Mode", "Method", 5, false, true),
                        new ReportDataNode(7, "Cash", "Cash", 8, false, true),
                        new ReportDataNode(8, "Card/UPI", "Cardupi", 8, false, true),
                        new ReportDataNode(9, "GrandTotal", "GrandTotal", 8, false, true)
                    };

                // Matches the counter sales layout field for field. Only the last header differs,
                // "Grand Total" here against "GrandTotal" there. No column is marked for totals.
                case PelbeVanReports.UnclosedcCounterReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Invoice", "Invoice", 4, false, true),
                        new ReportDataNode(2, "Date", "Date", 11, false, true),
                        new ReportDataNode(3, "Customer", "CustomerName", 10, false, true),
                        new ReportDataNode(4, "Total Items", "TotalItems", 4, false, true),
                        new ReportDataNode(5, "Total Qty", "TotalQty", 4, false, true),
                        new ReportDataNode(6, "Payment Mode", "Method", 5, false, true),
                        new ReportDataNode(7, "Cash", "Cash", 8, false, true),
                        new ReportDataNode(8, "Card/UPI", "Cardupi", 8, false, true),
                        new ReportDataNode(9, "Grand Total", "GrandTotal", 8, false, true)
                    };

                // No column in this layout is marked for totals. Cash, Card, Due, UPI and Bank
                // each have their own column before SubTotal, Discount and Total.
                case PelbeVanReports.DailySalesStatement:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Invoice", "InvoiceNo", 6, false, true),
                        new ReportDataNode(2, "Date", "Date", 11, false, true),
                        new ReportDataNode(3, "Day", "Day", 10, false, true),
                        new ReportDataNode(4, "Reference", "Reference", 5, false, true),
                        new ReportDataNode(5, "Cash", "Cash", 6, false, true),
                        new ReportDataNode(6, "Card", "Card", 6, false, true),
                        new ReportDataNode(7, "Due", "Due", 6, false, true),
                        new ReportDataNode(8, "UPI", "UPI", 6, false, true),
                        new ReportDataNode(9, "Bank", "Bank", 6, false, true),
                        new ReportDataNode(10, "SubTotal", "SubTotal", 8, false, true),
                        new ReportDataNode(11, "Discount", "Discount", 6, false, true),
                        new ReportDataNode(12, "Total", "Total", 8, false, true)
                    };

                case PelbeVanReports.FastMoveItemReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Item ID", "ItemID", 5, false, true),
                        new ReportDataNode(2, "Item Name", "Item", 8, false, true),
                        new ReportDataNode(3, "Qty", "Qty", 2, false, true),
                        new ReportDataNode(4, "Price", "Price", 5, false, true)
                    };

                // Customer Name reads CusName, and Invoice Total reads GTotal. No column is marked
                // for totals.
                case PelbeVanReports.InvoiceCreditReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Date", "Date", 11, false, true),
                        new ReportDataNode(2, "Invoice No", "InvoiceNo", 8, false, true),
                        new ReportDataNode(3, "Customer Name", "CusName", 10, false, true),
                        new ReportDataNode(4, "Invoice Total", "GTotal", 8, false, true)
                    };

                // Fields here are lower case (invoice, invoiceDate, taxAmd). No column is marked
                // for totals. Only Discount is hidden.
                case PelbeVanReports.InvoiceTrashReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "Slno", 5, false, true),
                        new ReportDataNode(2, "Invoice No", "invoice", 8, false, true),
                        new ReportDataNode(3, "Invoice Mode", "mode", 5, false, true),
                        new ReportDataNode(4, "Invoice Date", "invoiceDate", 11, false, true),
                        new ReportDataNode(5, "Customer", "customer", 10, false, true),
                        new ReportDataNode(6, "Payment Mode", "method", 5, false, true),
                        new ReportDataNode(7, "Subtotal", "subTotal", 8, false, true),
                        new ReportDataNode(8, "Discount", "discount", 6, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Tax Amount", "taxAmd", 8, false, true),
                        new ReportDataNode(10, "Invoice Total", "total", 8, false, true)
                    };

                // Buying Price reads TotalBuyingPrice and Selling Price reads TotalSellingPrice,
                // so these are line totals, not unit prices. Qty is not marked for totals.
                case PelbeVanReports.SalesByItemReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "UID", "UID", 3, false, true),
                        new ReportDataNode(2, "Code", "Code", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(3, "PartNo", "PartNo", 8, false, true),
                        new ReportDataNode(4, "Item Name", "ItemName", 10, false, true),
                        new ReportDataNode(5, "Measurement", "Measurement", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Invoice No", "InvoiceNo", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(7, "Date", "Date", 11, false, true),
                        new ReportDataNode(8, "Customer", "CustomerName", 10, false, true),
                        new ReportDataNode(9, "Biller", "Biller", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Agent", "AgentName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Category", "Category", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "Brand", "Brand", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Qty", "Qty", 6, false, true),
                        new ReportDataNode(14, "Buying Price", "TotalBuyingPrice", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "Selling Price", "TotalSellingPrice", 8, true, true),
                        new ReportDataNode(16, "MRP", "MRP", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(17, "Total MRP", "TotalMRP", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(18, "Discount", "Discount", 6, true, true) { DefaultVisibility = false },
                        new ReportDataNode(19, "G.Total", "GTotal", 8, true, true)
                    };

                // Field names are lower case, and ids 3 and 5 are not used.
                case PelbeVanReports.SalesOrderItemsReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "Slno", 3, false, true),
                        new ReportDataNode(2, "Order No", "orderNo", 7, false, true),
                        new ReportDataNode(4, "Date", "orderDate", 11, false, true),
                        new ReportDataNode(6, "Item ID", "itemID", 10, false, true),
                        new ReportDataNode(7, "Item Name", "itemName", 10, false, true),
                        new ReportDataNode(8, "Quantity", "qty", 6, false, true)
                    };

                // Only Freight and Total are marked for totals. Vehicle No, Type, Volume, both LR
                // columns and Freight are hidden by default.
                case PelbeVanReports.CustomerGroupPriceReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Client", "Client", 8, false, true),
                        new ReportDataNode(2, "Date", "Date", 11, false, true),
                        new ReportDataNode(3, "Customer", "CustName", 10, false, true),
                        new ReportDataNode(4, "Place", "Place", 10, false, true),
                        new ReportDataNode(5, "Invoice", "InvoiceName", 10, false, true),
                        new ReportDataNode(6, "Vehicle No", "VehNo", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(7, "Type", "Type", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Qty", "Qty", 10, false, true),
                        new ReportDataNode(9, "Volume", "Volume", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Rate", "Rate", 10, false, true),
                        new ReportDataNode(11, "LR No.", "LRNo", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "LR", "LR", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Freight", "Freight", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(14, "Total", "Total", 10, true, true)
                    };

                // Ingredients is the only column in this file that carries a Note, and it is
                // hidden by default.
                case PelbeVanReports.ProductionReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Date", "ProductionDate", 11, false, true),
                        new ReportDataNode(2, "Production ID", "ProductionId", 10, false, true),
                        new ReportDataNode(3, "Product ID", "ItemId", 10, false, true),
                        new ReportDataNode(4, "Product Name", "ProductionName", 14, false, true),
                        new ReportDataNode(5, "Batch", "BatchNo", 10, false, true),
                        new ReportDataNode(6, "Qty", "Quantity", 8, false, true),
                        new ReportDataNode(7, "Expense", "Expense", 10, true, true),
                        new ReportDataNode(8, "Cost", "Cost", 10, true, true),
                        new ReportDataNode(9, "Ingredients", "Ingredients", 18, false, true) { DefaultVisibility = false, Note = "Nested under each product when enabled" }
                    };

                // The Date column reads InvMoreDetails.Orderx.OrderDate, not InvoiceDate. The
                // Discount column is hidden by default, like most of the payment breakdown.
                case PelbeVanReports.SalesDiscountReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "InvoiceNo", "InvoiceNo", 8, false, true),
                        new ReportDataNode(2, "Date", "InvMoreDetails.Orderx.OrderDate", 11, false, true),
                        new ReportDataNode(3, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(4, "Biller", "BillerName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(5, "Agent", "AgentName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Subtotal", "SubTotal", 10, false, true),
                        new ReportDataNode(7, "Discount", "Discount", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Tax Amount", "Taxamd", 10, false, true),
                        new ReportDataNode(9, "AgentCommission", "InvMoreDetails.Shipmentx.AgentCom", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Payment Mode", "InvMoreDetails.PayX.ccc", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Advance", "InvMoreDetails.Orderx.AdvanceAmount", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "Cash", "InvMoreDetails.PayX.TCash", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "UPI", "InvMoreDetails.PayX.TUPI", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Card", "InvMoreDetails.PayX.TCard", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Due", "InvMoreDetails.PayX.TDue", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Wallet", "InvMoreDetails.PayX.TWallet", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(14, "Total", "InoviceTotalAmount", 10, true, true)
                    };

                // Price reads Valueofgoods and Return No reads Invoiceno. Ids start at 2, and
                // nothing is marked for totals.
                case PelbeVanReports.SalesReturnReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "Return No", "Invoiceno", 6, false, true),
                        new ReportDataNode(3, "Date", "Date", 11, false, true),
                        new ReportDataNode(4, "Customer", "CustomerName", 10, false, true),
                        new ReportDataNode(5, "Item ID", "Uid", 8, false, true),
                        new ReportDataNode(6, "Item Name", "Item", 10, false, true),
                        new ReportDataNode(7, "Price", "Valueofgoods", 10, false, true),
                        new ReportDataNode(8, "Qty", "Qty", 6, false, true),
                        new ReportDataNode(9, "Tax %", "Tax", 5, false, true),
                        new ReportDataNode(10, "Tax Amount", "Taxamd", 10, false, true),
                        new ReportDataNode(11, "Total", "Total", 10, false, true)
                    };

                // Only Sales Date and Invoice No are shown among the identifying columns. Item,
                // customer and Department (which reads Category) are hidden, so the default view
                // is one row of amounts per sale.
                case PelbeVanReports.SalesProfitReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Sales Date", "SalesDate", 11, false, true),
                        new ReportDataNode(2, "Invoice No", "InvoiceNo", 8, false, true),
                        new ReportDataNode(3, "Item ID", "ItemId", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(4, "Item Name", "ItemName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(5, "Customer", "Customer", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Department", "Category", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(7, "Quantity", "Quantity", 5, true, true),
                        new ReportDataNode(8, "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(9, "Measurement", "Measurement", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Total Buying With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(11, "Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(12, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(13, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(14, "Net Profit %", "NetProfit", 8, true, true)
                    };

                // Only the exact, case-sensitive text "VAT" in TaxType switches the two tax
                // headers to "VAT %" and "VAT". Any other value, including "vat" or a null
                // TaxType, gives the GST headers. Unlike the purchase tax layout, _govRules is
                // read here without a null check, so it must be loaded before this case runs or
                // the member access throws.
                case PelbeVanReports.SalesTaxReport:
                    // The header text changes with the tax type, but the data fields stay Gst and
                    // TotalGST. Only the label follows the rules. The IGST, CGST and SGST columns
                    // are listed whatever the tax type is.
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Date", "Date", 11, false, true),
                        new ReportDataNode(2, "InvoiceNo", "InvoiceNo", 8, false, true),
                        new ReportDataNode(3, "Item", "Item", 10, false, true),
                        new ReportDataNode(4, "Hsn Code", "HSNCode", 10, false, true),
                        new ReportDataNode(5, "Unit of Measurement", "Unit", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Quantity", "Qty", 5, false, true),
                        new ReportDataNode(7, "Unit Rate", "UnitRate", 5, false, true),
                        new ReportDataNode(8, "Cess", "Cess", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Discount", "Discount", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "PlaceofSupply", "PlaceofSupply", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(12, "GST No", "GstNo", 10, false, true),
                        new ReportDataNode(13, PelbevanPref._govRules.TaxType == "VAT" ? "VAT %" : "GST %", "Gst", 5, false, true),
                        new ReportDataNode(14, "TaxableValue", "TaxableValue", 8, false, true),
                        new ReportDataNode(15, "IGST", "IGST", 8, false, true),
                        new ReportDataNode(16, "CGST", "CGST", 8, false, true),
                        new ReportDataNode(17, "SGST", "SGST", 8, false, true),
                        new ReportDataNode(18, PelbevanPref._govRules.TaxType == "VAT" ? "VAT" : "TotalGST", "TotalGST", 8, false, true),
                        new ReportDataNode(19, "TOTAL TAX", "TotalTax", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(20, "SubTotal", "SubTotal", 8, false, true),
                        new ReportDataNode(21, "FreightCharge", "FreightCharge", 6, false, true) { DefaultVisibility = false },
                        new ReportDataNode(22, "GrandTotal", "GrandTotal", 8, false, true)
                    };

                // The date reads the Date member of date, and Job Type reads
                // JobCardMd.jobcardtype. Technician and Vehicle are hidden by default. Vehicle
                // reads a serialized field.
                case PelbeVanReports.JobcardReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "#", "slno", 5, false, true),
                        new ReportDataNode(3, "Date", "date.Date", 11, false, true),
                        new ReportDataNode(4, "Job#", "jobNo", 8, false, true),
                        new ReportDataNode(5, "Invoice#", "invNo", 8, false, true),
                        new ReportDataNode(6, "Job Type", "JobCardMd.jobcardtype", 10, false, true),
                        new ReportDataNode(7, "Technician", "TechnisionName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Vehicle", "VehicleSerialized", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Customer", "cusName", 10, false, true),
                        new ReportDataNode(10, "Mobile", "CusMobile", 10, false, true),
                        new ReportDataNode(10, "Paid", "TPaid", 10, false, true),
                        new ReportDataNode(10, "Balance", "TBal", 10, false, true),
                        new ReportDataNode(10, "G Total", "GTotal", 10, false, true),
                        new ReportDataNode(11, "Status", "status", 10, false, true)
                    };

                // Shares the job card fields, but shows Technician and Agent Commission by default
                // and hides Status and Vehicle.
                case PelbeVanReports.TechnicianReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "#", "slno", 5, false, true),
                        new ReportDataNode(3, "Date", "date.Date", 11, false, true),
                        new ReportDataNode(4, "Job#", "jobNo", 8, false, true),
                        new ReportDataNode(5, "Invoice#", "invNo", 8, false, true),
                        new ReportDataNode(6, "Job Type", "JobCardMd.jobcardtype", 10, false, true),
                        new ReportDataNode(7, "Technician", "TechnisionName", 10, false, true),
                        new ReportDataNode(8, "Agent Commission", "AgentCommission", 8, false, true),
                        new ReportDataNode(9, "G Total", "GTotal", 10, false, true),
                        new ReportDataNode(10, "Vehicle", "VehicleSerialized", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Status", "status", 10, false, true) { DefaultVisibility = false }
                    };

                // The "#" column reads NextId, and Customer reads the nested Customerx.cosname.
                // Subtotal, Tax Amount and G. Total read ntotalSum, totalTaxAmd and totalSumRound,
                // and all three are marked for totals.
                case PelbeVanReports.BookingReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "#", "NextId", 5, false, true),
                        new ReportDataNode(3, "Invoice Date", "invDate", 11, false, true),
                        new ReportDataNode(3, "Time", "invTime", 8, false, true),
                        new ReportDataNode(5, "Invoice#", "InvoiceNo", 8, false, true),
                        new ReportDataNode(6, "Customer", "Customerx.cosname", 10, false, true),
                        new ReportDataNode(7, "Payment Mode", "CCC", 10, false, true),
                        new ReportDataNode(8, "Subtotal", "ntotalSum", 10, true, true),
                        new ReportDataNode(9, "Tax Amount", "totalTaxAmd", 10, true, true),
                        new ReportDataNode(11, "G. Total", "totalSumRound", 10, true, true)
                    };

                // The start column header and field are both Strdate as written. No column is
                // marked for totals.
                case PelbeVanReports.SubscriptionReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Date", "Date", 11, false, true),
                        new ReportDataNode(2, "Item", "Item", 10, false, true),
                        new ReportDataNode(3, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(4, "Description", "Description", 10, false, true),
                        new ReportDataNode(5, "Strdate", "Strdate", 11, false, true),
                        new ReportDataNode(6, "EndDate", "EndDate", 11, false, true),
                        new ReportDataNode(7, "Period", "Period", 8, false, true),
                        new ReportDataNode(8, "Validity", "Validity", 8, false, true)
                    };

                // The "#" column reads NextId. Organization Name reads shopName, and Status reads
                // statusName and is hidden by default.
                case PelbeVanReports.ComplaintReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "NextId", 3, false, true),
                        new ReportDataNode(2, "Date", "Date", 11, false, true),
                        new ReportDataNode(3, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(4, "Complaint", "complaints", 10, false, true),
                        new ReportDataNode(6, "Reminder Date", "RemDate", 11, false, true),
                        new ReportDataNode(7, "Organization Name", "shopName", 10, false, true),
                        new ReportDataNode(8, "Staff", "staffname", 10, false, true),
                        new ReportDataNode(9, "Status", "statusName", 10, false, true) { DefaultVisibility = false }
                    };

                // Only Description is hidden by default. Start Time and End Time get width 14, and
                // Description gets 20.
                case PelbeVanReports.TicketDeskReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "Slno", 3, false, true),
                        new ReportDataNode(2, "Ticket ID", "DisplayNumber", 8, false, true),
                        new ReportDataNode(3, "Date", "TicketDate", 11, false, true),
                        new ReportDataNode(4, "Shop Name", "ShopName", 10, false, true),
                        new ReportDataNode(5, "Subject", "Subject", 15, false, true),
                        new ReportDataNode(6, "Description", "Description", 20, false, true) { DefaultVisibility = false },
                        new ReportDataNode(7, "Requester", "RequesterName", 10, false, true),
                        new ReportDataNode(8, "Status", "Status", 8, false, true),
                        new ReportDataNode(9, "Start Time", "StartTime", 14, false, true),
                        new ReportDataNode(10, "End Time", "EndTime", 14, false, true),
                        new ReportDataNode(11, "Priority", "Priority", 8, false, true),
                        new ReportDataNode(12, "Category", "Category", 8, false, true),
                        new ReportDataNode(13, "Assigned To", "AssignedStaffName", 10, false, true),
                        new ReportDataNode(14, "Created By", "CreatedByName", 10, false, true),
                        new ReportDataNode(15, "Feedback", "Feedback", 18, false, true)
                    };

                // Client reads FullName and is hidden by default. Remarks reads Description. Sales
                // Staff reads Sales1.
                case PelbeVanReports.LeadsReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Date", "Date", 11, false, true),
                        new ReportDataNode(2, "Client", "FullName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(3, "Company", "CompanyName", 10, false, true),
                        new ReportDataNode(4, "Lead Staff", "Staff", 10, false, true),
                        new ReportDataNode(5, "Sales Staff", "Sales1", 10, false, true),
                        new ReportDataNode(6, "Assigned To", "Assigned", 10, false, true),
                        new ReportDataNode(7, "Mobile", "Mobile", 10, false, true),
                        new ReportDataNode(8, "Address", "Address", 10, false, true),
                        new ReportDataNode(9, "InstallingDate", "InsDate", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Remark Date", "RemarkDate", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Remarks", "Description", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "StatusDate", "StatusDate", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Status", "StatusName", 10, false, true)
                    };

                // Customer reads CustomerName and Mobile reads MobNo. No column is marked for
                // totals.
                case PelbeVanReports.ValuableCustomerReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "Customer ID", "CustomerID", 10, false, true),
                        new ReportDataNode(3, "Customer", "CustomerName", 10, false, true),
                        new ReportDataNode(4, "Mobile", "MobNo", 10, false, true),
                        new ReportDataNode(6, "No. of Bills", "TotalBills", 10, false, true),
                        new ReportDataNode(7, "Gtotal", "Gtotal", 10, false, true)
                    };

                // Agent is hidden by default. Paid Amount, Balance and Gtotal are shown but not
                // marked for totals.
                case PelbeVanReports.CustomerPerformanceReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "Date", "Date", 11, false, true),
                        new ReportDataNode(3, "Customer", "Name", 10, false, true),
                        new ReportDataNode(4, "Mobile", "MobNo", 10, false, true),
                        new ReportDataNode(6, "Agent", "Agent", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Paid Amount", "Paidamount", 8, false, true),
                        new ReportDataNode(6, "Balance", "Balance", 8, false, true),
                        new ReportDataNode(7, "Gtotal", "Gtotal", 8, false, true)
                    };

                // Cash reads TenderCash and Card reads CARD. The payment and extra-charge columns
                // are hidden by default, while Total and TotalWithFreight are both shown.
                case PelbeVanReports.CustomerWiseSalesReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "Slno", 3, false, true),
                        new ReportDataNode(2, "Item Name", "Itemname", 10, false, true),
                        new ReportDataNode(3, "Qty", "Qty", 4, false, true),
                        new ReportDataNode(4, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(5, "Invoice Date", "InvoiceDate", 11, false, true),
                        new ReportDataNode(6, "Invoice No.", "InvoiceNo", 8, false, true),
                        new ReportDataNode(7, "Invoice Mode", "Mode", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Order Date", "OrderDate", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Advance Amount", "AdvanceAmount", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Agent Commission", "AgentCommission", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Subtotal", "SubTotal", 8, false, true),
                        new ReportDataNode(12, "Tax Amount", "Taxamd", 8, false, true),
                        new ReportDataNode(13, "Discount", "Discount", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(14, "Round Off", "RoundOff", 6, false, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "FreightCharge", "FreightCharge", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(16, "Payment Mode", "Method", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(17, "Cash", "TenderCash", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(18, "Card", "CARD", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(19, "Time", "Time", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(20, "UPI", "UPI", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(21, "Total", "Total", 10, false, true),
                        new ReportDataNode(22, "TotalWithFreight", "TotalWithFreight", 10, false, true)
                    };

                // ID reads idx and Tax# reads GSTIN. Every column after Place is hidden by
                // default, and only Opening Amount is marked for totals.
                case PelbeVanReports.ReferrerReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "ID", "idx", 3, false, true),
                        new ReportDataNode(2, "Referrer Name", "Name", 10, false, true),
                        new ReportDataNode(3, "Mobile", "Mob", 10, false, true),
                        new ReportDataNode(4, "Email", "Email", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(5, "Tax#", "GSTIN", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Place", "Place", 10, false, true),
                        new ReportDataNode(7, "State", "State", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Country", "Country", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Opening Date", "opDate", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Opening Amount", "OpBalance", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Status", "Status", 10, false, true) { DefaultVisibility = false }
                    };

                // Only Balance is marked for totals. ID reads Idd.
                case PelbeVanReports.CustomerBalanceReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "ID", "Idd", 3, false, true),
                        new ReportDataNode(2, "Customer", "Name", 10, false, true),
                        new ReportDataNode(3, "Mobile", "MobNo", 10, false, true),
                        new ReportDataNode(4, "Address", "Address", 10, false, true),
                        new ReportDataNode(7, "State", "State", 10, false, true),
                        new ReportDataNode(10, "Balance", "Balance", 10, true, true)
                    };

                // The Address header reads the Place field, and Group reads Groupname.
                case PelbeVanReports.CustomerGroups:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "ID", "Id", 3, false, true),
                        new ReportDataNode(2, "Customer", "CustName", 10, false, true),
                        new ReportDataNode(3, "Mobile", "Mobile", 10, false, true),
                        new ReportDataNode(4, "Address", "Place", 10, false, true),
                        new ReportDataNode(7, "Group", "Groupname", 10, false, true)
                    };

                // There is no ID column. State and Country read moredetails.cusmores. Opening Date
                // and Opening Amount are hidden by default.
                case PelbeVanReports.CustomersList:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "Customer", "Name", 10, false, true),
                        new ReportDataNode(3, "Mobile", "MobNo", 10, false, true),
                        new ReportDataNode(4, "Address", "address", 10, false, true),
                        new ReportDataNode(5, "State", "moredetails.cusmores.State", 10, false, true),
                        new ReportDataNode(6, "Country", "moredetails.cusmores.Country", 10, false, true),
                        new ReportDataNode(7, "Tax#", "GSTIN", 10, false, true),
                        new ReportDataNode(8, "Opening Date", "openingDate", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Opening Amount", "opening", 10, true, true) { DefaultVisibility = false }
                    };

                // All four columns read list* fields.
                case PelbeVanReports.LeadsProfile:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "Reminder", "listRemark", 10, false, true),
                        new ReportDataNode(3, "Reminder Date", "listRemDate", 11, false, true),
                        new ReportDataNode(4, "Status", "listStat", 10, false, true),
                        new ReportDataNode(5, "Status Date", "listStatDate", 10, false, true)
                    };

                // ID reads idx. Balance is the only column marked for totals.
                case PelbeVanReports.CreditsReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "ID", "idx", 10, false, true),
                        new ReportDataNode(3, "Name", "Name", 10, false, true),
                        new ReportDataNode(4, "Mobile", "MobNo", 10, false, true),
                        new ReportDataNode(5, "Address", "Address", 10, false, true),
                        new ReportDataNode(6, "Balance", "Balance", 10, true, true),
                    };

                // Customer reads NameCustomer and the card number reads giftcardno. Invoice Amount
                // and Points are marked for totals.
                case PelbeVanReports.CustomerLoyaltyReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "ID", "id", 5, false, true),
                        new ReportDataNode(3, "Date", "date", 11, false, true),
                        new ReportDataNode(4, "Customer", "NameCustomer", 10, false, true),
                        new ReportDataNode(5, "Loyalty Card #", "giftcardno", 10, false, true),
                        new ReportDataNode(6, "Biller", "BillerName", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(7, "Remarks", "narration", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Invoice Amount", "amount", 10, true, true),
                        new ReportDataNode(9, "Points", "TotalPoint", 10, true, true)
                    };

                // Place reads Location. Agent is hidden by default.
                case PelbeVanReports.CustomerReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "ID", "id", 5, false, true),
                        new ReportDataNode(3, "Date", "Date", 11, false, true),
                        new ReportDataNode(4, "Customer", "Name", 10, false, true),
                        new ReportDataNode(5, "Mobile", "Mobile", 10, false, true),
                        new ReportDataNode(6, "Agent", "Agent", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(7, "Place", "Location", 10, false, true),
                        new ReportDataNode(8, "City", "City", 10, false, true)
                    };

                // Designation reads Job and Status reads AccStatus. Salary and Opening Amount are
                // hidden and not marked for totals.
                case PelbeVanReports.EmployeeList:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "FirstName", "FirstName", 10, false, true),
                        new ReportDataNode(2, "LastName", "LastName", 10, false, true),
                        new ReportDataNode(3, "Join Date", "JoinDate", 11, false, true),
                        new ReportDataNode(4, "Designation", "Job", 10, false, true),
                        new ReportDataNode(5, "Gender", "Gender", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Mobile", "Mobile", 10, false, true),
                        new ReportDataNode(7, "Email", "Email", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Qualification", "Qualification", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Address", "Address", 10, false, true),
                        new ReportDataNode(10, "Date of Birth", "DOB", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Age", "age", 10, false, true),
                        new ReportDataNode(12, "Salary", "Salary", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Opening Amount", "OpeningAmt", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(14, "Status", "AccStatus", 10, false, true) { DefaultVisibility = false },
                    };

                // Ids start at 0 here. Ids 11 and 14 to 19 are not used, so new columns can take
                // those without clashing. The earned allowances and each deduction are hidden by
                // default, while Total Deduct, Net Salary and Gross Salary stay shown.
                case PelbeVanReports.Payroll:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(0, "#", "SlNo", 3, false, true),
                        new ReportDataNode(1, "ID", "moredetails.employeeid", 5, false, true),
                        new ReportDataNode(2, "Employee", "FullName", 12, false, true),
                        new ReportDataNode(3, "Join Date", "JoinDate", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(4, "Designation", "Job", 10, false, true),
                        new ReportDataNode(5, "Monthly Pay", "salary_staff", 10, false, true),
                        new ReportDataNode(6, "Basic Salary", "BS", 10, false, true),
                        new ReportDataNode(7, "No. of Days", "MonthDays", 10, false, true),
                        new ReportDataNode(8, "Loss of Pay", "LOP", 10, false, true),
                        new ReportDataNode(9, "Eligible days", "TotalPresentNum", 10, false, true),
                        new ReportDataNode(10, "BA", "moredetails.BA", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "HRA (earned)", "PayrollEarnedHRA", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Conveyance (earned)", "PayrollEarnedConve", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(20, "Dearness Allowance (earned)", "PayrollEarnedDA", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(21, "Travel Allowance (earned)", "PayrollEarnedTA", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(22, "Special Allowance (earned)", "PayrollEarnedSA", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(23, "Incentive", "INS", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(24, "Advance", "Deduct", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(25, "Welfare", "WLF", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(26, "Professional Tax", "PRO", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(27, "ESI", "ESI", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(28, "TDS", "TDS", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(29, "Total Deduct", "TotalDeduct", 10, false, true),
                        new ReportDataNode(30, "Net Salary", "NetSal", 10, false, true),
                        new ReportDataNode(31, "Gross Salary", "GrossSal", 10, false, true)
                    };

                // Date reads date_work and Staff reads staff_name.
                case PelbeVanReports.Workflow:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Date", "date_work", 11, false, true),
                        new ReportDataNode(2, "Staff", "staff_name", 10, false, true),
                        new ReportDataNode(3, "Customer", "CustomerName", 10, false, true),
                        new ReportDataNode(4, "Shop name", "shopName", 10, false, true),
                        new ReportDataNode(5, "Status", "status", 10, false, true)
                    };

                // AttendanceId is hidden by default, so the default view starts at AttendanceDate.
                case PelbeVanReports.StaffAttendenceReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "AttendanceId", "AttendanceId", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(2, "AttendanceDate", "AttendanceDate", 11, false, true),
                        new ReportDataNode(3, "Day", "Day", 6, false, true),
                        new ReportDataNode(4, "StaffName", "StaffName", 10, false, true),
                        new ReportDataNode(5, "CheckIn", "CheckIn", 10, false, true),
                        new ReportDataNode(6, "CheckOut", "CheckOut", 10, false, true),
                        new ReportDataNode(7, "AbsentMode", "AbsentMode", 10, false, true)
                    };

                // Date reads the Date member of Dates. Amount Due is not marked for totals.
                case PelbeVanReports.AgeingReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Invoice No", "InvoiceNo", 10, false, true),
                        new ReportDataNode(2, "Date", "Dates.Date", 11, false, true),
                        new ReportDataNode(3, "Name", "Name", 10, false, true),
                        new ReportDataNode(4, "Amount Due", "AmountDue", 10, false, true),
                        new ReportDataNode(5, "Days", "Days", 10, false, true)
                    };

                // Remark and Status read moredetails.chqremark and moredetails.CheqStatus. Only
                // Amount is marked for totals.
                case PelbeVanReports.ChequeManagement:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "ID", "id", 6, false, true),
                        new ReportDataNode(2, "Date", "Date", 11, false, true),
                        new ReportDataNode(3, "Voucher", "entryno", 10, false, true),
                        new ReportDataNode(4, "From Account", "FromAccountname", 10, false, true),
                        new ReportDataNode(5, "To Account", "ToAccountname", 10, false, true),
                        new ReportDataNode(6, "Amount", "Amount", 10, true, true),
                        new ReportDataNode(7, "Particular", "Particular", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Reference", "Reference", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Payment Mode", "ccc", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Cheque Date", "chqdate", 11, false, true),
                        new ReportDataNode(11, "Cheque Number", "refnumber", 10, false, true),
                        new ReportDataNode(12, "Remark", "moredetails.chqremark", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Status", "moredetails.CheqStatus", 10, false, true)
                    };

                // Narration reads the field Narraction as spelled. Narration, Payment Mode and
                // Agent are hidden by default.
                case PelbeVanReports.ReceiptReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "Date", "DateR", 11, false, true),
                        new ReportDataNode(3, "Voucher", "VoucherNumber", 10, false, true),
                        new ReportDataNode(4, "Receipt From", "ReceiptFrom", 10, false, true),
                        new ReportDataNode(5, "Receipt Account", "ReceiptAccount", 12, false, true),
                        new ReportDataNode(6, "Amount", "Amount", 10, false, true),
                        new ReportDataNode(7, "Reference", "Reference", 10, false, true),
                        new ReportDataNode(8, "Narration", "Narraction", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Payment Mode", "PaymentMethod", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Agent", "AgentName", 10, false, true) { DefaultVisibility = false }
                    };

                // Uses the same fields as the receipt layout, only relabelled. "Payment To" reads
                // ReceiptFrom and "Payment Account" reads ReceiptAccount, so the two layouts
                // change together if those fields are renamed.
                case PelbeVanReports.PaymentReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "Date", "DateR", 11, false, true),
                        new ReportDataNode(3, "Voucher", "VoucherNumber", 10, false, true),
                        new ReportDataNode(4, "Payment To", "ReceiptFrom", 10, false, true),
                        new ReportDataNode(5, "Payment Account", "ReceiptAccount", 12, false, true),
                        new ReportDataNode(6, "Amount", "Amount", 10, false, true),
                        new ReportDataNode(7, "Reference", "Reference", 10, false, true),
                        new ReportDataNode(8, "Narration", "Narraction", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Payment Mode", "PaymentMethod", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Agent", "AgentName", 10, false, true) { DefaultVisibility = false }
                    };

                // The PelbeVan ID column reads SincAID and is hidden by default. Nothing is marked
                // for totals.
                case PelbeVanReports.BankReconcilliation:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "Date", "EntryDate", 11, false, true),
                        new ReportDataNode(3, "Name", "Name", 10, false, true),
                        new ReportDataNode(4, "Type", "Type", 10, false, true),
                        new ReportDataNode(5, "PelbeVan ID", "SincAID", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Credit", "Credit", 10, false, true),
                        new ReportDataNode(7, "Bank Ref", "BankRef", 10, false, true),
                        new ReportDataNode(8, "Trnxe", "Trnx", 10, false, true),
                        new ReportDataNode(9, "Payment Mode", "ccc", 10, false, true),
                        new ReportDataNode(10, "Reference", "reference", 10, false, true),
                    };

                // Debit, Credit and Balance read the string fields DebitString, CreditString and
                // BalanceString, and none of them is marked for totals. LPO has id 10 but is
                // listed between ids 6 and 7.
                case PelbeVanReports.AccountStatement:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "Date", "Date", 9, false, true),
                        new ReportDataNode(3, "Particular", "AccountName", 18, false, true),
                        new ReportDataNode(4, "Reference", "Reference", 7, false, true),
                        new ReportDataNode(5, "Type", "Details", 8, false, true),
                        new ReportDataNode(6, "Narration", "Naration", 12, false, true),
                        new ReportDataNode(10, "LPO", "LpoNo", 7, false, true),
                        new ReportDataNode(7, "Debit", "DebitString", 7, false, true),
                        new ReportDataNode(8, "Credit", "CreditString", 7, false, true),
                        new ReportDataNode(9, "Balance", "BalanceString", 7, false, true)
                    };

                // Three wide columns (30, 30, 20). Only Value is marked for totals.
                case PelbeVanReports.MISReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "Heading", "Title", 30, false, true),
                        new ReportDataNode(4, "status", "Status", 30, false, true),
                        new ReportDataNode(7, "value", "Value", 20, true, true)
                    };

                // Debit and Credit read the lower-case debit and credit fields and are the only
                // columns marked for totals.
                case PelbeVanReports.JournalReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "ID", "id", 5, false, true),
                        new ReportDataNode(4, "Date", "JDate", 11, false, true),
                        new ReportDataNode(5, "Particular ID", "ParticularsID", 10, false, true),
                        new ReportDataNode(6, "Particular", "Particulars", 10, false, true),
                        new ReportDataNode(7, "Narations", "naration", 10, false, true),
                        new ReportDataNode(8, "Memo", "Memo", 10, false, true),
                        new ReportDataNode(9, "Debit", "debit", 10, true, true),
                        new ReportDataNode(10, "Credit", "credit", 10, true, true)
                    };

                // Opening, Debit, Credit and Balance are all marked for totals. Particular reads
                // Name.
                case PelbeVanReports.TrialBalance:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "Particular", "Name", 10, false, true),
                        new ReportDataNode(5, "Opening", "opening", 10, true, true),
                        new ReportDataNode(6, "Debit", "Debit", 10, true, true),
                        new ReportDataNode(7, "Credit", "Credit", 10, true, true),
                        new ReportDataNode(8, "Balance", "balance", 10, true, true)
                    };

                // Description reads PayeeRef and Payment Account reads AccountRef. Ref# is hidden
                // by default.
                case PelbeVanReports.ExpenseReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "ID", "ExpenseId", 6, false, true),
                        new ReportDataNode(3, "Date", "DATE", 11, false, true),
                        new ReportDataNode(4, "Payee Name", "PayeeName", 10, false, true),
                        new ReportDataNode(5, "Description", "PayeeRef", 10, false, true),
                        new ReportDataNode(6, "Payment Account", "AccountRef", 12, false, true),
                        new ReportDataNode(7, "Ref#", "RefNo", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Amount", "Amount", 10, true, true)
                    };

                // Debit, Credit and Balance are marked for totals. Details is hidden by default.
                case PelbeVanReports.CostCenterStatement:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "ID", "Idd", 5, false, true),
                        new ReportDataNode(3, "Date", "CostDate", 11, false, true),
                        new ReportDataNode(5, "Account Name", "AccountName", 10, false, true),
                        new ReportDataNode(5, "Reference", "Reference", 10, false, true),
                        new ReportDataNode(6, "Narration", "Narration", 10, false, true),
                        new ReportDataNode(7, "Details", "Details", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(7, "Debit", "Debit", 8, true, true),
                        new ReportDataNode(7, "Credit", "Credit", 8, true, true),
                        new ReportDataNode(7, "Balance", "Balance", 10, true, true)
                    };

                // PelbeVan ID reads SincAID. It and Reference are hidden by default.
                case PelbeVanReports.ChequeReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "Entry Date", "EntryDate", 11, false, true),
                        new ReportDataNode(3, "Cheque Date", "ChequeDate", 11, false, true),
                        new ReportDataNode(5, "PelbeVan ID", "SincAID", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(5, "Reference", "Reference", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Narration", "Narration", 10, false, true),
                        new ReportDataNode(7, "Bank", "Bank", 10, false, true),
                        new ReportDataNode(8, "Beneficiary", "Beneficiary", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Amount", "Amount", 10, true, true),
                        new ReportDataNode(10, "Days", "Days", 10, true, true)
                    };

                // Main Head, Main Group and Sub Group come before the account name. The four
                // balance columns are marked for totals.
                case PelbeVanReports.AccountGroupStatement:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Main Head", "MainHead", 10, false, true),
                        new ReportDataNode(2, "Main Group", "MainGroup", 10, false, true),
                        new ReportDataNode(3, "Sub Group", "MainSubGroup", 10, false, true),
                        new ReportDataNode(4, "Account Name", "AccName", 10, false, true),
                        new ReportDataNode(5, "Opening bal", "openingbal", 10, true, true),
                        new ReportDataNode(6, "Debit", "DEBIT", 10, true, true),
                        new ReportDataNode(7, "Credit", "CREDIT", 10, true, true),
                        new ReportDataNode(8, "Closing Balance", "ClosingBalance", 10, true, true)
                    };

                // Reference reads Ref. Narration is hidden by default. Debit and Credit are marked
                // for totals.
                case PelbeVanReports.AccountTransactionReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Date", "Date", 11, false, true),
                        new ReportDataNode(2, "Mode", "Mode", 10, false, true),
                        new ReportDataNode(3, "Name", "Name", 10, false, true),
                        new ReportDataNode(4, "Reference", "Ref", 10, false, true),
                        new ReportDataNode(5, "Narration", "Narration", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "Debit", "Debit", 10, true, true),
                        new ReportDataNode(7, "Credit", "Credit", 10, true, true)
                    };

                // The Voucher Type header reads the Ref field. Debit and Credit are marked for
                // totals.
                case PelbeVanReports.DayBook:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Date", "Date", 11, false, true),
                        new ReportDataNode(1, "Description", "Description", 10, false, true),
                        new ReportDataNode(1, "Voucher Type", "Ref", 10, false, true),
                        new ReportDataNode(1, "Debit", "Debit", 10, true, true),
                        new ReportDataNode(1, "Credit", "Credit", 10, true, true)
                    };

                // Headers repeat their field names as written. Only SlNo, InvoiceNo, InvoiceDate,
                // Customer, ClosingTime, Bal, SubTotal, Taxamd, RoundOff and Total are shown by
                // default. No column is marked for totals.
                case PelbeVanReports.financierReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "SlNo", "SlNo", 5, false, true),
                        new ReportDataNode(2, "InvoiceNo", "InvoiceNo", 6, false, true),
                        new ReportDataNode(3, "OrderDate", "OrderDate", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(4, "InvoiceDate", "InvoiceDate", 11, false, true),
                        new ReportDataNode(5, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(6, "Time", "Time", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(7, "Financeamount", "Financeamount", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Financename", "Financename", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Mode", "Mode", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Table", "Table", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "ClosingTime", "ClosingTime", 8, false, true),
                        new ReportDataNode(12, "Method", "Method", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Ccc", "Ccc", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(14, "TenderCash", "TenderCash", 6, false, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "UPI", "UPI", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(16, "Card", "Card", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(17, "Due", "Due", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(18, "Wallet", "Wallet", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(19, "Bal", "Bal", 8, false, true),
                        new ReportDataNode(20, "Discount", "Discount", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(21, "SubTotal", "SubTotal", 8, false, true),
                        new ReportDataNode(22, "Taxamd", "Taxamd", 8, false, true),
                        new ReportDataNode(23, "AgentCommission", "AgentCommission", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(24, "AdvanceAmount", "AdvanceAmount", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(25, "RoundOff", "RoundOff", 5, false, true),
                        new ReportDataNode(26, "Total", "Total", 10, false, true),
                        new ReportDataNode(27, "FreightCharge", "FreightCharge", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(28, "TotalWithFreight", "TotalWithFreight", 10, false, true)  { DefaultVisibility = false },
                    };

                // Same item fields as the stock layout: HSN reads NameAli and PartNo reads
                // moredetails.StockDetails.Part. OPrice and WPrice read SellingPrice1 and
                // SellingPrice2 and are hidden by default.
                case PelbeVanReports.ItemsList:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "Item ID", "UID", 8, false, true),
                        new ReportDataNode(5, "Name", "Name", 15, false, true),
                        new ReportDataNode(6, "Code", "code", 8, false, true),
                        new ReportDataNode(7, "HSN", "NameAli", 8, false, true),
                        new ReportDataNode(8, "Supplier", "Supplier", 10, true, true),
                        new ReportDataNode(9, "Description", "Description", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Category", "Category", 10, false, true),
                        new ReportDataNode(11, "Company", "company", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "Brand", "Brand", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "MRP", "MRP", 10, true, true),
                        new ReportDataNode(14, "Size", "size", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "Unit", "Quantityin", 10, false, true),
                        new ReportDataNode(16, "PartNo", "moredetails.StockDetails.Part", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(17, "Tax%", "VAT", 5, true, true),
                        new ReportDataNode(18, "Buying Price", "BuyingPrice", 10, true, true),
                        new ReportDataNode(19, "Selling Price", "SellingPrice", 10, true, true),
                        new ReportDataNode(20, "OPrice", "SellingPrice1", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(21, "WPrice", "SellingPrice2", 10, true, true) { DefaultVisibility = false },
                    };

                // The two parent columns read top-level fields. Every other column reads from the
                // nested Child object, including the price with tax (Child.PriceWithTax) and the
                // wholesale price (Child.price1).
                case PelbeVanReports.ChildList:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Parent UID", "ParentUid", 8, false, true),
                        new ReportDataNode(2, "Parent Name", "ParentName", 18, false, true),
                        new ReportDataNode(3, "Child Name", "Child.Name", 18, false, true),
                        new ReportDataNode(4, "Barcode", "Child.Code", 12, false, true),
                        new ReportDataNode(5, "Qty", "Child.qty", 8, true, true),
                        new ReportDataNode(6, "Unit", "Child.qtyin", 8, false, true),
                        new ReportDataNode(7, "Size", "Child.size", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Alias", "Child.Alias", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Tax%", "Child.tax", 6, true, true),
                        new ReportDataNode(10, "Selling Price", "Child.price", 10, true, true),
                        new ReportDataNode(11, "Selling (Inc Tax)", "Child.PriceWithTax", 12, true, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "Wholesale", "Child.price1", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "MRP", "Child.mrp", 10, true, true),
                    };

                // Loc From and Loc To are shown, while Location is hidden by default. Stock In,
                // Stock Out and Balance are not marked for totals.
                case PelbeVanReports.ItemSatement:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "Date", "StatementDate", 11, false, true),
                        new ReportDataNode(5, "Type", "StatementType", 10, false, true),
                        new ReportDataNode(6, "Particular", "StatementName", 10, false, true),
                        new ReportDataNode(7, "Variant", "VName", 10, false, true),
                        new ReportDataNode(8, "Loc From", "LocFrom", 10, false, true),
                        new ReportDataNode(9, "Loc To", "LocTo", 10, false, true),
                        new ReportDataNode(10, "Location", "Location", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Stock In", "StockIn", 10, false, true),
                        new ReportDataNode(12, "Stock Out", "StockOut", 10, false, true),
                        new ReportDataNode(13, "Balance", "Balance", 10, false, true)
                    };

                // Discount is hidden by default. Nothing is marked for totals.
                case PelbeVanReports.ItemHistoryReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "Date", "Date", 11, false, true),
                        new ReportDataNode(5, "Supplier", "Supplier", 10, false, true),
                        new ReportDataNode(6, "InvoiceNo", "InvoiceNo", 10, false, true),
                        new ReportDataNode(7, "Discount", "Discount", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Type", "Type", 10, false, true),
                        new ReportDataNode(9, "Qty", "Qty", 6, false, true),
                        new ReportDataNode(10, "Price", "Price", 10, false, true)
                    };

                // Total Selling Price reads RowTotalSellingPrice, and Total Buying Price reads
                // TotalBuyingprice.
                case PelbeVanReports.StockAdjustmentReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(4, "Date", "Date", 11, false, true),
                        new ReportDataNode(6, "Item Name", "Itemname", 12, false, true),
                        new ReportDataNode(7, "UID", "Uid", 8, false, true),
                        new ReportDataNode(9, "Quantity", "Qty", 6, true, true),
                        new ReportDataNode(10, "Buying Price", "ItemBuyingPrice", 10, true, true),
                        new ReportDataNode(14, "Selling Price", "ItemSellingPrice", 10, true, true),
                        new ReportDataNode(15, "Total Buying Price", "TotalBuyingprice", 12, true, true),
                        new ReportDataNode(16, "Total Selling Price", "RowTotalSellingPrice", 12, true, true)
                    };

                // HSN Code reads Nameali. Both Mfg. Date and Exp. Date are shown, and Days sits
                // next to Stock.
                case PelbeVanReports.ExpiryReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "Item ID", "UID", 8, false, true),
                        new ReportDataNode(4, "Item Name", "Name", 10, false, true),
                        new ReportDataNode(6, "HSN Code", "Nameali", 10, false, true),
                        new ReportDataNode(7, "Code", "Code", 8, false, true),
                        new ReportDataNode(8, "Batch#", "BatchNo", 8, false, true),
                        new ReportDataNode(9, "Company", "Company", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Brand", "Brand", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Selling Price", "Sellingprice", 10, true, true),
                        new ReportDataNode(12, "Mfg. Date", "Mfgdate", 11, false, true),
                        new ReportDataNode(13, "Exp. Date", "Expdate", 11, false, true),
                        new ReportDataNode(14, "Stock", "Stock", 10, false, true),
                        new ReportDataNode(15, "Days", "Days", 10, false, true),
                    };

                // Buying Price reads BuyingPriceDummy, and Remarks reads invModel.Remarks. Damage
                // ID is hidden by default, with the "#" column reading SlNo.
                case PelbeVanReports.DamageReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "#", "SlNo", 5, false, true),
                        new ReportDataNode(3, "Damage ID", "InvNo", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(4, "Date", "Date", 11, false, true),
                        new ReportDataNode(6, "Item ID", "uid", 8, false, true),
                        new ReportDataNode(7, "Item Name", "Itemname", 15, false, true),
                        new ReportDataNode(8, "Ref.", "Ref", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Notes", "Notes", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(10, "Supplier", "Supplier", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Qty", "Qty", 6, true, true),
                        new ReportDataNode(12, "Buying Price", "BuyingPriceDummy", 10, true, true),
                        new ReportDataNode(13, "Selling Price", "ItemSellingPrice", 10, true, true),
                        new ReportDataNode(14, "MRP", "MRP", 10, true, true),
                        new ReportDataNode(15, "Remarks", "invModel.Remarks", 10, false, true) { DefaultVisibility = false },
                    };

                // Item details come through the nested Item object, while Stock In, Stock Out,
                // Current Stock and Disabled Date are top-level fields. Department reads
                // Item.Category, and Category reads Item.main.
                case PelbeVanReports.DisabledItemsReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "SlNo", 4, false, true),
                        new ReportDataNode(2, "UID", "Item.uidx", 6, false, true),
                        new ReportDataNode(3, "Item Name", "Item.Name", 18, false, true),
                        new ReportDataNode(4, "Code", "Item.code", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(5, "Department", "Item.Category", 10, false, true),
                        new ReportDataNode(6, "Category", "Item.main", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(7, "Sub Category", "Item.sub", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(8, "Brand", "Item.Brand", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Unit", "Item.Quantityin", 6, false, true),
                        new ReportDataNode(10, "MRP", "Item.MRP", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Cost", "Item.cost", 10, true, true),
                        new ReportDataNode(12, "Purchase Price", "Item.BuyingPrice", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Selling Price", "Item.SellingPrice", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(14, "Stock In", "StockIn", 8, true, true),
                        new ReportDataNode(15, "Stock Out", "StockOut", 8, true, true),
                        new ReportDataNode(16, "Current Stock", "CurrentStock", 10, true, true),
                        new ReportDataNode(17, "Disabled Date", "DisabledDate", 11, false, true),
                    };

                // Last Sold and Days Idle read display fields and are not marked for totals.
                // Stock, Unit Cost and Tied-Up Value are.
                case PelbeVanReports.DeadStockReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "UID", "UID", 8, false, true),
                        new ReportDataNode(2, "Name", "Name", 15, false, true),
                        new ReportDataNode(3, "Category", "Category", 10, false, true),
                        new ReportDataNode(4, "Stock", "CurrentStock", 8, true, true),
                        new ReportDataNode(5, "Unit Cost", "UnitCost", 10, true, true),
                        new ReportDataNode(6, "Tied-Up Value", "TiedUpValue", 10, true, true),
                        new ReportDataNode(7, "Last Sold", "LastSoldDisplay", 10, false, true),
                        new ReportDataNode(8, "Days Idle", "DaysIdleDisplay", 8, false, true),
                    };

                // Ingrediants reads the serialized field Ingrediants_Serialized. Total Cost reads
                // ProductMore.production.totalBp.
                case PelbeVanReports.PreProductionReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "ID", "PrdId", 5, false, true),
                        new ReportDataNode(4, "Date", "date", 11, false, true),
                        new ReportDataNode(5, "Product", "prodname", 15, false, true),
                        new ReportDataNode(6, "Ingrediants", "Ingrediants_Serialized", 10, false, true),
                        new ReportDataNode(14, "Total Cost", "ProductMore.production.totalBp", 10, true, true)
                    };

                // Quantity and the cost column (field TotalBp) are marked for totals.
                case PelbeVanReports.PreProductionDetails:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "UID", "uid", 5, false, true),
                        new ReportDataNode(4, "Ingrediant", "name", 10, false, true),
                        new ReportDataNode(6, "Quantity", "qty", 5, true, true),
                        new ReportDataNode(14, "Cost Cost", "TotalBp", 10, true, true)
                    };

                // Stock and Reorderlevel sit side by side. Nothing is marked for totals.
                case PelbeVanReports.ReorderReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "UID", "UID", 10, false, true),
                        new ReportDataNode(5, "Name", "Name", 10, false, true),
                        new ReportDataNode(6, "Stock", "Stock", 10, false, true),
                        new ReportDataNode(7, "Reorderlevel", "Reorderlevel", 10, false, true)
                    };

                // The Subtotal header reads the Total field, and Tax # reads GST. Tax Amt and
                // Additional are not marked for totals, while Subtotal, Paid Amt and G. Total are.
                case PelbeVanReports.PurchaseReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "#", "SlNo", 10, false, true),
                        new ReportDataNode(3, "ID", "InvNo", 10, false, true),
                        new ReportDataNode(4, "Date", "Date", 11, false, true),
                        new ReportDataNode(6, "Bill #", "BillNo", 8, false, true),
                        new ReportDataNode(7, "Supplier", "Supplier", 10, false, true),
                        new ReportDataNode(8, "Tax #", "GST", 5, false, true),
                        new ReportDataNode(9, "Subtotal", "Total", 10, true, true),
                        new ReportDataNode(10, "Disc Amount", "Discount", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Disc %", "Disc", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "Reference", "Reference", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(13, "Payment Mode", "PaymentMethod", 10, false, true),
                        new ReportDataNode(14, "Roundoff", "Roundoff", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "Tax %", "Tax", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(16, "Tax Amt", "TaxAmt", 8, false, true),
                        new ReportDataNode(17, "Additional", "Additional", 6, false, true),
                        new ReportDataNode(18, "AddOn", "AddOn", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(19, "Freight", "Freight", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(19, "Paid Amt", "PaidAmt", 8, true, true),
                        new ReportDataNode(19, "G. Total", "GTotal", 8, true, true)
                    };

                // Prices and tax amounts are per-unit fields, while Total Purchase and Total Sales
                // read TotalCostPerUnit and TotalSalesWithTax. UOM reads UnitOfMain.ToUQC. Batch
                // dates come from InvDataMore.Batch.
                case PelbeVanReports.PurchaseDetailedReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(4, "Item ID", "Item.uidx", 8, false, true),
                        new ReportDataNode(5, "Name", "Item.Name", 10, false, true),
                        new ReportDataNode(6, "HSN", "Item.NameAli", 8, false, true),
                        new ReportDataNode(7, "Purchase Qty", "PurchaseQty", 8, false, true),
                        new ReportDataNode(8, "UOM", "UnitOfMain.ToUQC", 5, false, true),
                        new ReportDataNode(9, "Tax %", "PurchaseTax", 5, false, true),
                        new ReportDataNode(10, "Discount", "DiscountAmt", 10, true, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Free", "FreeQty", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "P. Price", "PurchaseWithoutTaxPerUnit", 5, true, true),
                        new ReportDataNode(13, "P. Tax Amt", "PurchaseTaxAmtxPerUnit", 5, true, true),
                        new ReportDataNode(14, "Mfg.", "InvDataMore.Batch.Mfg", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "Expiry", "InvDataMore.Batch.Exp", 11, false, true) { DefaultVisibility = false },
                        new ReportDataNode(16, "S. Price", "SalesWithTaxPerUnit", 8, true, true),
                        new ReportDataNode(17, "S. Tax Amt", "SalesTaxAmtPerUnit", 8, true, true),
                        new ReportDataNode(18, "MRP", "MRP", 8, true, true),
                        new ReportDataNode(19, "Total Purchase", "TotalCostPerUnit", 8, true, true),
                        new ReportDataNode(20, "Total Sales", "TotalSalesWithTax", 8, true, true),
                    };

                // P. Price reads Bprice and MRP reads Mrp. ID is hidden by default.
                case PelbeVanReports.PurchaseByItemReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "#", "Slno", 5, false, true),
                        new ReportDataNode(4, "Date", "Date", 11, false, true),
                        new ReportDataNode(5, "ID", "ID", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(6, "UID", "UID", 8, false, true),
                        new ReportDataNode(7, "Item Name", "ItemName", 10, false, true),
                        new ReportDataNode(8, "Code", "Code", 8, false, true),
                        new ReportDataNode(9, "Supplier", "Supplier", 10, false, true),
                        new ReportDataNode(10, "Qty", "Qty", 5, false, true),
                        new ReportDataNode(11, "P. Price", "Bprice", 5, true, true),
                        new ReportDataNode(15, "S. Price", "SellingPrice", 8, true, true),
                        new ReportDataNode(17, "MRP", "Mrp", 6, true, true),
                    };

                // Unit Price and Tax % read itemmore.bp and itemmore.tx. Buying Total reads
                // Taxable. Total reads GTotal and is not marked for totals.
                case PelbeVanReports.StockTransferReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "ID", "transferid", 5, false, true),
                        new ReportDataNode(4, "Date", "transferdate", 11, false, true),
                        new ReportDataNode(5, "Item Name", "itemname", 10, false, true),
                        new ReportDataNode(6, "UID", "UID", 8, false, true),
                        new ReportDataNode(7, "Location", "location", 8, false, true),
                        new ReportDataNode(8, "In/Out", "inout", 5, false, true),
                        new ReportDataNode(10, "Qty", "quantity", 5, false, true),
                        new ReportDataNode(11, "Cost Price", "Cost", 10, true, true),
                        new ReportDataNode(12, "Unit Price", "itemmore.bp", 10, true, true),
                        new ReportDataNode(13, "Selling Price", "SellingPrice", 10, true, true),
                        new ReportDataNode(14, "MRP", "MRP", 10, true, true),
                        new ReportDataNode(15, "Tax %", "itemmore.tx", 5, true, true),
                        new ReportDataNode(16, "Buying Total", "Taxable", 8, true, true),
                        new ReportDataNode(17, "Total", "GTotal", 6, false, true)
                    };

                // Field names here start in lower case (invNo, billNo, totalamount), unlike the
                // purchase layout. A column copied from there needs its field renamed to match.
                case PelbeVanReports.PurchaseReturnReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "ID", "invNo", 10, false, true),
                        new ReportDataNode(4, "Date", "date", 11, false, true),
                        new ReportDataNode(6, "Bill #", "billNo", 8, false, true),
                        new ReportDataNode(7, "Supplier", "supplier", 10, false, true),
                        new ReportDataNode(8, "Qty", "itemsQty", 5, false, true),
                        new ReportDataNode(9, "Subtotal", "total", 10, true, true),
                        new ReportDataNode(10, "Discount", "discount", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(14, "Roundoff", "roundoff", 5, true, true) { DefaultVisibility = false },
                        new ReportDataNode(15, "Tax %", "tax", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(18, "AddOn", "addOn", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(19, "Freight", "freight", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(25, "Additional", "additional", 8, true, true) { DefaultVisibility = false },
                        new ReportDataNode(30, "G. Total", "totalamount", 8, true, true)
                    };

                // Item Name reads _invetoryitem.Itemname. GRN ID reads InvId.
                case PelbeVanReports.GoodsReceiptNote:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "#", "SerialNo", 5, false, true),
                        new ReportDataNode(4, "Date", "Date", 11, false, true),
                        new ReportDataNode(6, "GRN ID", "InvId", 8, false, true),
                        new ReportDataNode(7, "Supplier", "Supplier", 10, false, true),
                        new ReportDataNode(8, "Item Name", "_invetoryitem.Itemname", 10, false, true),
                        new ReportDataNode(9, "Quantity", "TQty", 5, true, true),
                        new ReportDataNode(10, "Tax Amt", "TotalTaxAmd", 8, true, true),
                        new ReportDataNode(14, "MRP", "TotalMRP", 8, true, true),
                        new ReportDataNode(15, "Price", "TotalPrice", 8, true, true)
                    };

                // SGST, CGST and IGST are controlled through ShowInReport, not DefaultVisibility.
                // The flag comes from TaxTypeGSTIN, and the ?. and ?? false turn it off when no
                // rules are loaded. The value is taken when the list is built, so a later change
                // to the rules only applies to lists built after it.
                case PelbeVanReports.PurchaseTaxReport:
                    // CESS is the only column in this file that sets DefaultVisibility to true
                    // explicitly.
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Date", "Date", 11, false, true),
                        new ReportDataNode(2, "Inv Id", "InvId", 8, false, true),
                        new ReportDataNode(3, "BillNo", "BillNo", 8, false, true),
                        new ReportDataNode(4, "Supplier", "Supplier", 10, false, true),
                        new ReportDataNode(5, "Item Name", "ItemName", 15, false, true),
                        new ReportDataNode(6, "Item UID", "UID", 10, false, true),
                        new ReportDataNode(7, "HSN Code", "HSNCODE", 8, false, true),
                        new ReportDataNode(8, "Unit Of Measurement", "UnitOfMeasurement", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(9, "Quantity", "Quantity", 5, false, true),
                        new ReportDataNode(10, "Tax No", "TaxNo", 5, false, true),
                        new ReportDataNode(11, "Discount", "Discount", 5, false, true) { DefaultVisibility = false },
                        new ReportDataNode(12, "Tax Percent", "TaxPercent", 5, false, true),
                        new ReportDataNode(13, "Taxable", "Taxable", 5, false, true),
                        new ReportDataNode(14, "SGST", "SGST", 5, true, true) { ShowInReport = PelbevanPref._govRules?.TaxTypeGSTIN ?? false },
                        new ReportDataNode(15, "CGST", "CGST", 5, true, true) { ShowInReport = PelbevanPref._govRules?.TaxTypeGSTIN ?? false },
                        new ReportDataNode(16, "IGST", "IGST", 5, true, true) { ShowInReport = PelbevanPref._govRules?.TaxTypeGSTIN ?? false },
                        new ReportDataNode(17, "CESS", "Cessamount", 6, true, true) { DefaultVisibility= true },
                        new ReportDataNode(18, "Total Tax", "TotalGST", 8, false, true),
                        new ReportDataNode(19, "SubTotal", "SubTotal", 8, false, true),
                        new ReportDataNode(20, "FreightCharge", "FreightCharge", 8, false, true) { DefaultVisibility = false },
                        new ReportDataNode(21, "TotalWithFreight", "TotalWithFreight", 10, false, true) { DefaultVisibility = false }
                    };

                // Name reads Supplier and Mobile reads SupplierMob. Opening Amount is the only
                // column marked for totals.
                case PelbeVanReports.SupplierList:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(4, "ID", "SupplierId", 5, false, true),
                        new ReportDataNode(5, "Name", "Supplier", 10, false, true),
                        new ReportDataNode(6, "ShopName", "ShopName", 10, false, true),
                        new ReportDataNode(7, "ShopAddress", "ShopAddress", 10, false, true),
                        new ReportDataNode(9, "Mobile", "SupplierMob", 8, false, true),
                        new ReportDataNode(10, "SupplierEmail", "SupplierEmail", 10, false, true) { DefaultVisibility = false },
                        new ReportDataNode(11, "Tax #", "GST", 10, false, true),
                        new ReportDataNode(12, "Opening Amount", "Opening", 8, true, true),
                        new ReportDataNode(13, "Detail", "Detail", 5, false, true),
                        new ReportDataNode(14, "Status", "status", 6, false, true),
                    };

                // Total Buying Price reads totalSumRound and Total Selling Price reads TSP.
                case PelbeVanReports.PurchaseOrderReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(4, "Date", "Date", 11, false, true),
                        new ReportDataNode(5, "InvId", "InvId", 8, false, true),
                        new ReportDataNode(6, "Supplier", "Supplier", 10, false, true),
                        new ReportDataNode(7, "Total Qty", "TotalQty", 5, true, true),
                        new ReportDataNode(9, "Total Buying Price", "totalSumRound", 10, true, true),
                        new ReportDataNode(10, "Total Selling Price", "TSP", 10, true, true),
                    };

                // Price reads SellingPriceWtax. Name has the widest column in this layout, at 20.
                case PelbeVanReports.ExportToWeighMachine:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(3, "PLU", "plu", 10, false, true),
                        new ReportDataNode(5, "Item ID", "UID", 10, false, true),
                        new ReportDataNode(6, "Name", "Name", 20, false, true),
                        new ReportDataNode(7, "Price", "SellingPriceWtax", 15, true, true)
                    };

                // The count and quantity columns read the Display* fields and are marked for
                // totals. Time reads the lower-case time field.
                case PelbeVanReports.CancelItemReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "SlNo", 3, false, true),
                        new ReportDataNode(2, "Item ID", "Uid", 8, false, true),
                        new ReportDataNode(3, "Item Name", "ItemName", 20, false, true),
                        new ReportDataNode(4, "Sales Count", "DisplaySalesCount", 10, true, true),
                        new ReportDataNode(5, "Cancelled Qty", "DisplayCancelledQty", 10, true, true),
                        new ReportDataNode(6, "Current Qty", "DisplayCurrentQty", 10, true, true),
                        new ReportDataNode(7, "Time", "time", 15, false, true),
                        new ReportDataNode(8, "User", "DisplayUser", 15, false, true),
                        new ReportDataNode(9, "Table", "Table", 8, false, true),
                        new ReportDataNode(10, "Bill Mode", "BillMode", 10, false, true),
                        new ReportDataNode(11, "Price", "price", 10, true, true),
                        new ReportDataNode(12, "Tax %", "tx", 8, true, true)
                    };

                // Next service due: the job card bindings plus the next-service date, type and
                // interval.
                case PelbeVanReports.NextServiceReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(2, "#", "slno", 5, false, true),
                        new ReportDataNode(3, "Job Date", "date.Date", 11, false, true),
                        new ReportDataNode(4, "Job#", "jobNo", 8, false, true),
                        new ReportDataNode(5, "Next Service", "NextServiceDateText", 11, false, true),
                        new ReportDataNode(6, "Next Service Type", "NextServiceType", 10, false, true),
                        new ReportDataNode(7, "Interval", "NextServiceInterval", 8, false, true),
                        new ReportDataNode(8, "Job Type", "JobCardMd.jobcardtype", 10, false, true),
                        new ReportDataNode(9, "Customer", "cusName", 10, false, true),
                        new ReportDataNode(10, "Mobile", "CusMobile", 10, false, true),
                        new ReportDataNode(11, "Status", "status", 10, false, true)
                    };

                // Stock audits with their line, match, over and short counts, quantity gain and
                // loss and net value.
                case PelbeVanReports.StockAuditReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "SlNo", 4, false, true),
                        new ReportDataNode(2, "Audit", "auditNo", 8, false, true),
                        new ReportDataNode(3, "Name", "name", 14, false, true),
                        new ReportDataNode(4, "Location", "locationName", 10, false, true),
                        new ReportDataNode(5, "Status", "status", 8, false, true),
                        new ReportDataNode(6, "Started", "CreatedText", 10, false, true),
                        new ReportDataNode(7, "By", "createdBy", 8, false, true),
                        new ReportDataNode(8, "Closed", "ClosedText", 10, false, true),
                        new ReportDataNode(9, "Lines", "lineCount", 6, true, true),
                        new ReportDataNode(10, "Matched", "matched", 6, true, true),
                        new ReportDataNode(11, "Over", "over", 6, true, true),
                        new ReportDataNode(12, "Short", "shortage", 6, true, true),
                        new ReportDataNode(13, "Qty +", "qtyGain", 7, true, true),
                        new ReportDataNode(14, "Qty -", "qtyLoss", 7, true, true),
                        new ReportDataNode(15, "Net Value", "netValue", 9, true, true),
                        new ReportDataNode(16, "Adjustment", "adjustmentNo", 9, false, true)
                    };

                // Cash flow per account: money in pairs with Dr and money out with Cr, then Net
                // and Closing.
                case PelbeVanReports.CashFlowReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Account", "AccountName", 16, false, true),
                        new ReportDataNode(2, "Sub-group", "SubGroupLabel", 12, false, true),
                        new ReportDataNode(3, "Opening", "Opening", 10, true, true),
                        new ReportDataNode(4, "Money in (Dr)", "CashIn", 10, true, true),
                        new ReportDataNode(5, "Money out (Cr)", "CashOut", 10, true, true),
                        new ReportDataNode(6, "Net", "NetMovement", 10, true, true),
                        new ReportDataNode(7, "Closing", "Closing", 10, true, true)
                    };

                // Report types not listed above fall through to here and get zero columns. A new
                // report type shows nothing until it gets its own case.
                default:
                    return new List<ReportDataNode>();
            }
        }









       

        /// <summary>
        /// Exports whatever table the view model last produced, with column titles taken from the
        /// table's own column names.
        /// </summary>
        private static void TransportReport(ITransportReportExport vm, ReportOutputExtension extension, PelbeVanReports type)
        {
            var result = vm.ExportResult;
            // A null result short-circuits before Table is read. An empty table gives the message
            // and no file.
            if (result == null || result.Table.Rows.Count == 0)
            {
                MessageBox2.GetService().ShowN(
                    "Run the report first: there is nothing to export.", "",
                    2);
                return;
            }

            // Build columns from the actual table (headings + alignment), then
            // map each row through ReportDataNode.GetRowValue by index.
            var cols = new List<ReportDataNode>();
            for (int i = 0; i < result.Table.Columns.Count; i++)
            {
                bool isNum = result.Numeric.Contains(result.Table.Columns[i].ColumnName);
                // Columns are keyed by position ("C0", "C1", ...), and TransportExportRow values
                // are read back by that same index. The third table column is therefore "C2", and
                // the key changes if table columns are reordered. Numeric columns get width 8 and
                // the rest get width 12.
                cols.Add(new ReportDataNode(i + 1, result.Table.Columns[i].ColumnName,
                                            "C" + i, isNum ? 8 : 12, isNum, true)
                { IsVisible = true, ShowInReport = true });
            }

            var rows = ReportRowMapper.MapModelsToRows(
                result.Table.Rows.Cast<System.Data.DataRow>()
                    .Select(r => new TransportExportRow(r.ItemArray)).ToList(), cols);

            // These settings are built fresh from the table. Saved column choices for this report
            // type are replaced, although the default-column merge in RunReportExportSingle still
            // applies.
            var settings = new ReportExportSettings
            {
                Columns = cols,
                ReportType = type,
                IsLandscape = cols.Count > 7,
                IncludeGeneratedOnTime = true
            };

            // The note becomes a single footer line with no value. A blank or whitespace note
            // means no footer at all.
            var footer = string.IsNullOrWhiteSpace(result.Note)
                ? null
                : new List<ReportFooterNode> { new ReportFooterNode(result.Note, null, false) };

            RunReportExportSingle(extension, type, vm.ExportHeading, vm.ExportSubHead,
                                  rows, footer, settings);
        }











        /// <summary>
        /// The shop header block (ShopInfo.*) as ReportDataNode fields, ready to
        /// append to a report's column list.
        ///
        /// These are header-only (IsHeaderOnly=true) fields, numbered from
        /// startOrder in the order listed.
        /// </summary>
        internal static List<ReportDataNode> GetShopHeaderColumns(int startOrder = 100)
        {
            int order = startOrder;
            // Each Field call takes the next number from the captured counter. With startOrder
            // 100, Logo is 100, Shop Name is 101, and Email is 113. Reordering entries renumbers
            // them.
            ReportDataNode Field(string title, string value, bool visible)
                => new ReportDataNode(order++, title, value, 10, false, visible)
                {
                    IsHeaderOnly = true
                };

            // Every field has width 10 and is non-numeric. The bool sets only the initial
            // visibility.
            return new List<ReportDataNode>
            {
                Field("Logo",         "ShopInfo.Logo",          true),
                Field("Shop Name",    "ShopInfo.ShopName",      true),
                Field("Trade Name",   "ShopInfo.TradeName",     false),
                Field("Address",      "ShopInfo.SubName",       true),
                Field("Address 2",    "ShopInfo.address2",      true),
                Field("Address 3",    "ShopInfo.address3",      true),
                Field("Address 4",    "ShopInfo.address4",      false),
                Field("Address 5",    "ShopInfo.address5",      false),
                Field("Post",         "ShopInfo.Post",          false),
                Field("TIN",          "ShopInfo.TIN",           false),
                Field("CR No",        "ShopInfo.CrNo",          false),
                Field("WhatsApp",     "ShopInfo.WhatsAppNumber",false),
                Field("Mobile",       "ShopInfo.Mobile",        false),
                Field("Email",        "ShopInfo.Email",         false)
            };
        }

    /// <summary>
    /// Returns sensible two-column defaults for a given report type.
    /// </summary>
    public static (List<ReportDataNode> col1, List<ReportDataNode> col2)
        GetDefaultTwoColumns(PelbeVanReports reportType)
    {
        // Only these three report types get default columns, and each returns identical left and
        // right columns: a Particulars label bound to "Name" and a bold Amount bound to "balance".
        switch (reportType)
        {
            case PelbeVanReports.BalanceSheet:
                return (
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    },
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    });

            case PelbeVanReports.PaymentReceipt:
                return (
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    },
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    });

            case PelbeVanReports.IncomeExpenditure:
                return (
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    },
                    new()
                    {
                        new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                        new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                    });

            // Unknown report types get two empty lists rather than null, so callers can iterate
            // the result without a null check.
            default:
                return (new List<ReportDataNode>(), new List<ReportDataNode>());
        }
    }


    /// <summary>
    /// Returns the four default column lists for four-column reports.
    /// </summary>
    public static (List<ReportDataNode> captDebit, List<ReportDataNode> dataDebit,
                   List<ReportDataNode> captCredit, List<ReportDataNode> dataCredit)
        GetDefaultFourColumns(PelbeVanReports reportType)
    {
        // Only ProfitAndLoss has four-column defaults, and all four lists carry the same
        // Particulars and Amount pair.
        if (reportType == PelbeVanReports.ProfitAndLoss)
        {
            return (
                new()
                {
                    new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                    new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                },
                new()
                {
                    new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                    new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                },
                new()
                {
                    new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                    new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                },
                new()
                {
                    new(1, "Particulars", bindTo: "Name", width: 10, bold: false, underline: true),
                    new(6, "Amount",      bindTo: "balance", width: 10, bold: true, underline: true),
                });
        }
        // Any other report type yields four empty lists, never null.
        return (new(), new(), new(), new());
    }


    // Sums employee earnings whose component name satisfies the given predicate.
    internal static double EarningsMatching(Models.HrmModel.StaffDb item, Func<string, bool> match)
    {
        // Returns 0 when no earnings match. The predicate receives ComponentName as is, and the
        // Is*Allowance helpers below call ToLowerInvariant on it, so a null name throws.
        return item.PayrollEarnings
            .Where(e => match(e.ComponentName))
            .Sum(e => e.EarnedAmount);
    }


    /// <summary>
    /// Matching ignores case. The long form matches anywhere in the name, but the abbreviation must
    /// be the whole name, so "DA" matches and "data entry" does not.
    /// </summary>
    internal static bool IsDearnessAllowance(string n)
    {
        var s = n.ToLowerInvariant();
        return s.Contains("dearness") || s == "da";
    }


    internal static bool IsTravelAllowance(string n)
    {
        var s = n.ToLowerInvariant();
        return s.Contains("travel") || s == "ta";
    }


    internal static bool IsSpecialAllowance(string n)
    {
        var s = n.ToLowerInvariant();
        return s.Contains("special") || s == "sa";
    }


    /// <summary>
    /// Any name containing "hra" matches, including one such as "HRA arrears".
    /// </summary>
    internal static bool IsHouseRentAllowance(string n)
    {
        var s = n.ToLowerInvariant();
        return s.Contains("house rent") || s.Contains("hra") || s == "hra";
    }


    /// <summary>
    /// Unlike the other helpers, this one has no whole-name abbreviation; any name containing
    /// "convey" matches.
    /// </summary>
    internal static bool IsConveyanceAllowance(string n)
    {
        var s = n.ToLowerInvariant();
        return s.Contains("convey") || s.Contains("conveyance");
    }


                /// <summary>
        /// One stock breakdown for an item: variant, location and batch, with the quantities in and
        /// out.
        /// </summary>
        private sealed record StockExportLine(string Variant, string Location, string Batch, double StockIn, double StockOut);

        sealed class StockReportExportRow
        {
            public string UID { get; init; } = "";
            public string Name { get; init; } = "";
            public string code { get; init; } = "";
            public string NameAli { get; init; } = "";
            public string Category { get; init; } = "";
            public string company { get; init; } = "";
            public string Brand { get; init; } = "";
            public double MRP { get; init; }
            public string size { get; init; } = "";
            public string Part { get; init; } = "";
            public double SellingPrice { get; init; }
            public double cost { get; init; }
            public double BuyingPrice { get; init; }
            public double BuyingPriceWtax { get; init; }
            public string Location { get; init; } = "";
            public string Variant { get; init; } = "";
            public string BatchNo { get; init; } = "";
            public double TempStockAvailableStockIn { get; init; }
            public double TempStockAvailableStockOut { get; init; }
            public double TempStockAvailableStock { get; init; }

            /// <summary>
            /// Builds one export row from an item and an optional stock line. Item-level columns
            /// such as code, brand and prices repeat on every row.
            /// </summary>
            public static StockReportExportRow FromItem(
                ItemsMain item,
                StockExportLine? stock,
                bool isItemFirstRow = true,
                bool isSubRow = false)
            {
                // Without a stock line the variant is empty, and the row falls back to the item's
                // own location and stock figures.
                var variant = stock?.Variant ?? "";

                // Sub-rows with neither a variant nor a batch get an explicit placeholder.
                if (isSubRow && string.IsNullOrEmpty(variant) && stock is not null)
                    variant = string.IsNullOrWhiteSpace(stock.Batch) ? "(No variant)" : "";

                // The "(No variant)" placeholder counts as a variant here, so that sub-row shows
                // it. A sub-row with a batch but no variant keeps Variant blank.
                var showFullData = !string.IsNullOrEmpty(variant);

                // Sub-rows never repeat UID and Name. Other rows show them unless they carry a
                // variant and are not the item's first row, so an item with several variants names
                // itself once, on its first row.
                var showBase = !isSubRow && (!showFullData || isItemFirstRow);
                // With a stock line, available stock is StockIn minus StockOut rounded to six
                // places, which clears floating-point residue: 10.3 − 10.1 gives 0.2, not
                // 0.2000000000000011. Location then comes from the stock line, even when it is
                // empty.
                return new StockReportExportRow
                {
                    UID = showBase ? (item.UID ?? item.uidx ?? "") : "",
                    Name = showBase ? (item.Name ?? "") : "",
                    code = item.code ?? "",
                    NameAli = item.NameAli ?? "",
                    Category = item.Category ?? "",
                    company = item.company ?? "",
                    Brand = item.Brand ?? "",
                    MRP = item.MRP,
                    size = item.size ?? "",
                    Part = item.moredetails?.StockDetails?.Part ?? "",
                    SellingPrice = item.SellingPrice,
                    cost = item.cost,
                    BuyingPrice = item.BuyingPrice,
                    BuyingPriceWtax = item.BuyingPriceWtax,
                    Location = stock is null ? (item.Location ?? "") : stock.Location,
                    Variant = showFullData ? variant : "",
                    BatchNo = stock?.Batch ?? "",
                    TempStockAvailableStockIn = stock?.StockIn ?? item.TempStockAvailableStockIn,
                    TempStockAvailableStockOut = stock?.StockOut ?? item.TempStockAvailableStockOut,
                    TempStockAvailableStock = stock is not null
                        ? Math.Round(stock.StockIn - stock.StockOut, 6)
                        : item.TempStockAvailableStock,
                };
            }
        }





        /// <summary>
        /// Sums payroll earning lines whose component name matches the given predicate.
        /// Used to extract allowance amounts (DA, TA, SA, HRA, Conveyance) from the
        /// staff member's payroll earnings.
        /// </summary>
        internal static double SumEarnings(ZendeRix.Models.HrmModel.StaffDb item, Func<string, bool> match)
            => item.PayrollEarnings.Where(e => match(e.ComponentName)).Sum(e => e.EarnedAmount);
    }
}
