using System.Collections.Generic;
using ZendeRix.Constants;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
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

                // Report types not listed above fall through to here and get zero columns. A new
                // report type shows nothing until it gets its own case.
                default:
                    return new List<ReportDataNode>();
            }
        }
    }
}
