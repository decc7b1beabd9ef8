/*
 * Builds the default column layout for each report type. GetDefaultColumns maps a PelbeVanReports
 * value to a newly built List of ReportDataNode entries. Each entry is made from a leading number,
 * a heading, a field string, an integer and two booleans, and some also set DefaultVisibility,
 * ShowInReport or Note. Every case builds its list at call time and returns it at once, so nothing
 * is kept between calls. The sales tax and purchase tax layouts read PelbevanPref._govRules while
 * they are built, the ageing layout appends nodes from GetShopHeaderColumns, and a report type
 * with no case gets an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using MySql.Data.MySqlClient;
using ZendeRix.Models;
using System.ComponentModel;
using ZendeRix.Constants;
using System.Text.RegularExpressions;


namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        /// <summary>
        /// Takes one report type and returns its column list. Nothing is cached, so each call
        /// creates new ReportDataNode objects, and a caller may reorder, remove or edit entries
        /// without changing what the next call returns. The list order is the column order the
        /// caller receives. The leading integer of each node doesn't always follow that order, and
        /// in several layouts it repeats. For example, EstimateReport yields 14 nodes whose leading
        /// numbers run 1, 2, 4, 5 … 15, skipping 3.
        /// </summary>
        public static List<ReportDataNode> GetDefaultColumns(PelbeVanReports reportType)
        {


            // Every case returns its own list, so control never passes from one case to the next.
            // Tax settings in PelbevanPref are read only inside the cases that use them, so report
            // types without tax columns never touch those settings.
            switch (reportType)
            {




                // Invoice layout: 21 nodes numbered 1 to 21 in list order, so here each leading
                // number is the list position plus one. Seven of them set DefaultVisibility to
                // false: Order Date, Time, Biller, Agent, RoundOff, Agent Comm. and Advance. The
                // first boolean is true for the twelve money columns from Subtotal through
                // G.Total, skipping Payment Mode. It is false for every identifying column.
                case PelbeVanReports.InvoiceReport:

                    // Several field strings are dotted, such as InvMoreDetails.Shipmentx.roundoff
                    // and InvMoreDetails.PayX.TCash, so whatever reads a node's field string gets
                    // multi-part names from this layout. Other strings, such as Slno, SubTotal and
                    // InoviceTotalAmount, are single names. The Cash, UPI, Card and Wallet split
                    // follows Payment Mode, and G.Total is last.
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"#","Slno",3,false,true),
                        new ReportDataNode(2, "Invoice No", "InvoiceNo",5,false,true),
                        new ReportDataNode(3,"Order Date","OrderDate",11,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(4,"Invoice Date","InvoiceDate",11,false,true) ,
                        new ReportDataNode(5,"Time","Time",5,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(6, "Customer", "Customer",10,false,true),
                        new ReportDataNode(7,"Biller","BillerName",10,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(8,"Agent","AgentName",10,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(9, "Subtotal", "SubTotal",8,true,true),
                        new ReportDataNode(10, "Discount", "Discount",8,true,true),
                        new ReportDataNode(11,"Tax Amount","Taxamd",8,true,true),
                        new ReportDataNode(12,"RoundOff","InvMoreDetails.Shipmentx.roundoff",5,true,true){DefaultVisibility=false},
                        new ReportDataNode(13,"Freight","InvMoreDetails.Shipmentx.ShipmentCharge",5,true,true),
                        new ReportDataNode(14,"Agent Comm.","InvMoreDetails.Shipmentx.AgentCom",5,true,true){DefaultVisibility=false},
                        new ReportDataNode(15,"Payment Mode","InvMoreDetails.PayX.ccc",5,false,true),
                        new ReportDataNode(16,"Advance","InvMoreDetails.Orderx.AdvanceAmount",5,true,true){DefaultVisibility=false},

                                                                new ReportDataNode(17, "Cash", "InvMoreDetails.PayX.TCash",8,true,true),
                        new ReportDataNode(18, "UPI", "InvMoreDetails.PayX.TUPI",8,true,true),
                        new ReportDataNode(19, "Card", "InvMoreDetails.PayX.TCard",8,true,true),

                        new ReportDataNode(20, "Wallet", "InvMoreDetails.PayX.TWallet",8,true,true),
                        new ReportDataNode(21, "G.Total", "InoviceTotalAmount",8,true,true),


                    };

                // Estimate layout: it reuses the invoice field strings InvoiceNo, InvoiceDate and
                // InoviceTotalAmount under other headings, such as 'Estimate No' for InvoiceNo and
                // plain 'Date' for InvoiceDate. It has no Order Date, no payment mode and no
                // payment split columns. So its leading numbers skip 3, and G.Total is numbered 15
                // instead of 21.
                case PelbeVanReports.EstimateReport:

                    // Unlike the invoice layout, Discount here sets DefaultVisibility to false. Of
                    // the money columns, only Subtotal, Tax Amount, Freight and G.Total are left
                    // without that setting.
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"#","Slno",3,false,true),
                        new ReportDataNode(2, "Estimate No", "InvoiceNo",5,false,true),
                        new ReportDataNode(4,"Date","InvoiceDate",11,false,true) ,
                        new ReportDataNode(5,"Time","Time",5,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(6, "Customer", "Customer",10,false,true),
                        new ReportDataNode(7,"Biller","BillerName",10,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(8,"Agent","AgentName",10,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(9, "Subtotal", "SubTotal",8,true,true),
                        new ReportDataNode(10, "Discount", "Discount",8,true,true){DefaultVisibility=false},
                        new ReportDataNode(11,"Tax Amount","Taxamd",8,true,true),
                        new ReportDataNode(12,"RoundOff","InvMoreDetails.Shipmentx.roundoff",5,true,true){DefaultVisibility=false},
                        new ReportDataNode(13,"Freight","InvMoreDetails.Shipmentx.ShipmentCharge",5,true,true),
                        new ReportDataNode(14,"Agent Comm.","InvMoreDetails.Shipmentx.AgentCom",5,true,true){DefaultVisibility=false},
                         
                        new ReportDataNode(15, "G.Total", "InoviceTotalAmount",8,true,true),

                    };

                // Sales order layout: the estimate's fields plus Advance, bound to
                // InvMoreDetails.Orderx.AdvanceAmount. Advance keeps the invoice layout's number
                // 16 but sits right after Subtotal, so a node numbered 16 comes before nodes
                // numbered 10 to 15. Sorting these nodes by leading number would move Advance to
                // the end.
                case (PelbeVanReports.SalesOrderReport):

                    // Fifteen nodes. The parentheses around the case label change nothing: it
                    // matches PelbeVanReports.SalesOrderReport exactly as the other labels match
                    // theirs.
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"#","Slno",3,false,true),
                        new ReportDataNode(2, "Order No", "InvoiceNo",5,false,true),
                        new ReportDataNode(4,"Date","InvoiceDate",11,false,true) ,
                        new ReportDataNode(5,"Time","Time",5,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(6, "Customer", "Customer",10,false,true),
                        new ReportDataNode(7,"Biller","BillerName",10,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(8,"Agent","AgentName",10,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(9, "Subtotal", "SubTotal",8,true,true),
                                                new ReportDataNode(16, "Advance", "InvMoreDetails.Orderx.AdvanceAmount",5,true,true){DefaultVisibility=false},
                        new ReportDataNode(10, "Discount", "Discount",8,true,true){DefaultVisibility=false},
                        new ReportDataNode(11,"Tax Amount","Taxamd",8,true,true),
                        new ReportDataNode(12,"RoundOff","InvMoreDetails.Shipmentx.roundoff",5,true,true){DefaultVisibility=false},
                        new ReportDataNode(13,"Freight","InvMoreDetails.Shipmentx.ShipmentCharge",5,true,true),
                        new ReportDataNode(14,"Agent Comm.","InvMoreDetails.Shipmentx.AgentCom",5,true,true){DefaultVisibility=false},
                         
                        new ReportDataNode(15, "G.Total", "InoviceTotalAmount",8,true,true),

                    };


                // Agent layout: it keeps the invoice layout's 21 columns and numbers but changes
                // which ones set DefaultVisibility. Biller, Agent and Agent Comm. have no setting
                // here. Discount, Freight, Payment Mode, Advance and the Cash, UPI, Card and
                // Wallet split are set to false. That makes eleven nodes with DefaultVisibility
                // false, against seven in the invoice layout.
                case PelbeVanReports.AgentReport:

                    // G.Total here binds InvMoreDetails.PayX.invTotal, not InoviceTotalAmount as
                    // in the invoice, estimate and sales order layouts. The same heading therefore
                    // reads a different field in this layout.
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"#","Slno",3,false,true),
                        new ReportDataNode(2, "Invoice No", "InvoiceNo",5,false,true),
                        new ReportDataNode(3,"Order Date","OrderDate",11,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(4,"Invoice Date","InvoiceDate",11,false,true) ,
                        new ReportDataNode(5,"Time","Time",5,false,true){DefaultVisibility=false} ,
                        new ReportDataNode(6, "Customer", "Customer",10,false,true),
                        new ReportDataNode(7,"Biller","BillerName",10,false,true) ,
                        new ReportDataNode(8,"Agent","AgentName",10,false,true)  ,
                        new ReportDataNode(9,"Subtotal","SubTotal",8,true,true),
                        new ReportDataNode(10,"Discount","Discount",8,true,true){DefaultVisibility=false},
                        new ReportDataNode(11,"Tax Amount","Taxamd",8,true,true),

                                 new ReportDataNode(12,"RoundOff","InvMoreDetails.Shipmentx.roundoff",5,true,true){DefaultVisibility=false},
                        new ReportDataNode(13,"Freight","InvMoreDetails.Shipmentx.ShipmentCharge",5,true,true){DefaultVisibility=false},
                        new ReportDataNode(14,"Agent Comm.","InvMoreDetails.Shipmentx.AgentCom",5,true,true),
                        new ReportDataNode(15,"Payment Mode","InvMoreDetails.PayX.ccc",5,false,true){DefaultVisibility=false},
                        new ReportDataNode(16,"Advance","InvMoreDetails.Orderx.AdvanceAmount",5,true,true){DefaultVisibility=false},
                        new ReportDataNode(17, "Cash", "InvMoreDetails.PayX.TCash",8,true,true){DefaultVisibility=false},
                        new ReportDataNode(18, "UPI", "InvMoreDetails.PayX.TUPI",8,true,true){DefaultVisibility=false},
                        new ReportDataNode(19, "Card", "InvMoreDetails.PayX.TCard",8,true,true){DefaultVisibility=false},

                        new ReportDataNode(20, "Wallet", "InvMoreDetails.PayX.TWallet",8,true,true){DefaultVisibility=false},
                                                new ReportDataNode(21, "G.Total", "InvMoreDetails.PayX.invTotal",8,true,true)

                    };


                // Stock layout: 20 nodes whose leading numbers start at 3 and skip 4, running 3,
                // 5, 6 … 23. The last three columns, In, Out and Stock, read fields whose names
                // start with TempStock. All three pass true as the first boolean, as do MRP,
                // Selling Price, Cost, Purchase Price and Purchase with Tax.
                case PelbeVanReports.StockReport:
                    // The HSN heading binds NameAli, and Purchase with Tax binds BuyingPriceWtax.
                    // Headings and field strings differ in many places, so search by field string,
                    // not by heading, when tracing a value. Eight nodes set DefaultVisibility to
                    // false: Company, Brand, MRP, Size, PartNo, Selling Price, Purchase with Tax
                    // and Batch No.
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(3, "Item ID", "UID",8,false,true),
                        new ReportDataNode(5, "Name", "Name",15,false,true),
                        new ReportDataNode(6, "Variant", "Variant",12,false,true),

                        new ReportDataNode(7, "Code", "code",8,false,true),
                        new ReportDataNode(8, "HSN", "NameAli",8,false,true),
                        new ReportDataNode(9, "Category", "Category",10,false,true),
                        new ReportDataNode(10, "Company", "company",10,false,true){DefaultVisibility=false},
                        new ReportDataNode(11, "Brand", "Brand",10,false,true){DefaultVisibility=false},
                        new ReportDataNode(12, "MRP", "MRP",10,true,true){DefaultVisibility=false},
                        new ReportDataNode(13, "Size", "size",8,false,true){DefaultVisibility=false},
                        new ReportDataNode(14, "PartNo", "Part",10,false,true){DefaultVisibility=false},
                        new ReportDataNode(15, "Selling Price", "SellingPrice",10,true,true){DefaultVisibility=false},
                        new ReportDataNode(16, "Cost", "cost",10,true,true),
                        new ReportDataNode(17, "Purchase Price", "BuyingPrice",10,true,true),
                        new ReportDataNode(18, "Purchase with Tax", "BuyingPriceWtax",10,true,true){DefaultVisibility=false},
                        new ReportDataNode(19, "Location", "Location",10,false,true),
                        new ReportDataNode(20, "Batch No.", "BatchNo",8,false,true){DefaultVisibility=false},
                        new ReportDataNode(21, "In", "TempStockAvailableStockIn",6,true,true),
                        new ReportDataNode(22, "Out", "TempStockAvailableStockOut",6,true,true),
                        new ReportDataNode(23, "Stock", "TempStockAvailableStock",8,true,true),
                    };


                // Item summary layout: four columns, Item ID, Item Name, Qty and Total, bound to
                // ItemId, ItemName, ItemQty and GTotal. Every node passes false as the first
                // boolean, including Qty and Total. None sets DefaultVisibility, so all four carry
                // the same flags.
                case PelbeVanReports.InvoiceItemsSummaryReport:
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"Item ID","ItemId",3,false,true),
                        new ReportDataNode(2, "Item Name", "ItemName",8,false,true),

                        new ReportDataNode(3, "Qty", "ItemQty",4,false,true),

                        new ReportDataNode(4, "Total", "GTotal",4,false,true),



                    };

                // Counter expense layout: three columns, with the heading and the field both
                // spelled Expence as written. Payee Name and Amount bind fields of the same names,
                // and no node sets DefaultVisibility.
                case PelbeVanReports.CounterExpenseReport:
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"Expence ID","ExpenceID",3,false,true),
                        new ReportDataNode(2, "Payee Name", "PayeeName",8,false,true),

                        new ReportDataNode(3, "Amount", "Amount",8,false,true),



                    };

                // Counter sales layout: ten columns numbered 1 to 10 in list order, ending with
                // GrandTotal and Profit. No node sets DefaultVisibility, and every node passes
                // false as the first boolean.
                case PelbeVanReports.CounterSalesReport:
                    // Payment Mode binds Method. Cash and Card/UPI bind Cash and Cardupi, so card
                    // and UPI amounts come from one field here, while the invoice layout reads
                    // TCard and TUPI separately.
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"Invoice","Invoice",4,false,true),
                        new ReportDataNode(2,"Date","Date",11,false,true),

                        new ReportDataNode(3, "Customer", "CustomerName",10,false,true),
                        new ReportDataNode(4, "Total Items", "TotalItems",4,false,true),


                        new ReportDataNode(5, "Total Qty", "TotalQty",4,false,true),
                        new ReportDataNode(6, "Payment Mode", "Method",5,false,true),
                        new ReportDataNode(7, "Cash", "Cash",8,false,true),
                        new ReportDataNode(8, "Card/UPI", "Cardupi",8,false,true),
                        new ReportDataNode(9, "GrandTotal", "GrandTotal",8,false,true),
                        new ReportDataNode(10, "Profit", "Profit",8,false,true),



                    };

                // Unclosed counter layout: the same ten nodes as CounterSalesReport, field for
                // field and number for number. The only difference is the heading 'Grand Total'
                // with a space, where CounterSalesReport has 'GrandTotal'. Each case builds its
                // own list, so a change to one of these two lists does not reach the other.
                case PelbeVanReports.UnclosedcCounterReport:
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"Invoice","Invoice",4,false,true),
                        new ReportDataNode(2,"Date","Date",11,false,true),

                        new ReportDataNode(3, "Customer", "CustomerName",10,false,true),
                        new ReportDataNode(4, "Total Items", "TotalItems",4,false,true),


                        new ReportDataNode(5, "Total Qty", "TotalQty",4,false,true),
                        new ReportDataNode(6, "Payment Mode", "Method",5,false,true),
                        new ReportDataNode(7, "Cash", "Cash",8,false,true),
                        new ReportDataNode(8, "Card/UPI", "Cardupi",8,false,true),
                        new ReportDataNode(9, "Grand Total", "GrandTotal",8,false,true),
                        new ReportDataNode(10, "Profit", "Profit",8,false,true),



                    };


                // Daily sales statement: twelve columns numbered 1 to 12. Takings are split into
                // Cash, Card, Due, UPI and Bank before SubTotal, Discount and Total. All twelve
                // pass false as the first boolean, and none sets DefaultVisibility.
                case PelbeVanReports.DailySalesStatement:
                    // Day binds a field named Day, so the weekday comes from the row data; this
                    // method works out no day name.
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"Invoice", "InvoiceNo",6,false,true),
                        new ReportDataNode(2,"Date", "Date",11,false,true),
                        new ReportDataNode(3, "Day", "Day",10,false,true),
                        new ReportDataNode(4, "Reference", "Reference",5,false,true),


                        new ReportDataNode(5, "Cash", "Cash",6,false,true),
                        new ReportDataNode(6, "Card", "Card",6,false,true),
                        new ReportDataNode(7, "Due", "Due",6,false,true),
                        new ReportDataNode(8, "UPI", "UPI",6,false,true),
                        new ReportDataNode(9, "Bank", "Bank",6,false,true),
                        new ReportDataNode(10, "SubTotal", "SubTotal",8,false,true),
                        new ReportDataNode(11, "Discount", "Discount",6,false,true),
                        new ReportDataNode(12, "Total", "Total",8,false,true),



                    };

                // Fast-moving item layout: four columns bound to ItemID, Item, Qty and Price. Qty
                // gets 2 as its integer, the smallest such value in this method.
                case PelbeVanReports.FastMoveItemReport:
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"Item ID", "ItemID",5,false,true),

                        new ReportDataNode(2, "Item Name", "Item",8,false,true),

                        new ReportDataNode(3, "Qty", "Qty",2,false,true),
                        new ReportDataNode(4, "Price", "Price",5,false,true),





                    };
                     
                    // Credit invoice layout: four columns, with Date first and Invoice No second,
                    // the reverse of the invoice layout's order. Invoice Total binds GTotal, not
                    // InoviceTotalAmount.
                    case PelbeVanReports.InvoiceCreditReport:
                    // Customer Name binds CusName. No other layout in this method spells a field
                    // that way; the job card layouts use cusName.
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1,"Date","Date",11,false,true),
                        new ReportDataNode(2,"Invoice No", "InvoiceNo",8,false,true),

                        new ReportDataNode(3, "Customer Name", "CusName",10,false,true),
                        new ReportDataNode(4, "Invoice Total", "GTotal",8,false,true),





                    };


                // Trashed invoice layout: ten columns numbered 1 to 10. Their field strings start
                // in lower case: invoice, mode, invoiceDate, customer, method, subTotal, discount,
                // taxAmd and total. They differ from InvoiceReport's InvoiceNo, SubTotal and
                // Taxamd, so field strings can't be copied between the two layouts as they stand.
                // Only Discount sets DefaultVisibility to false, and no node passes true as the
                // first boolean.
                case PelbeVanReports.InvoiceTrashReport:
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1, "#", "Slno",5,false,true),

                        new ReportDataNode(2, "Invoice No", "invoice",8,false,true),

                        new ReportDataNode(3,"Invoice Mode","mode",5,false,true),
                        new ReportDataNode(4, "Invoice Date", "invoiceDate",11,false,true),

                        new ReportDataNode(5, "Customer", "customer",10,false,true),

                        new ReportDataNode(6, "Payment Mode", "method",5,false,true),
                        new ReportDataNode(7, "Subtotal", "subTotal",8,false,true),
                        new ReportDataNode(8, "Discount", "discount",6,false,true){DefaultVisibility=false},

                        new ReportDataNode(9, "Tax Amount", "taxAmd",8,false,true),
                        new ReportDataNode(10, "Invoice Total", "total",8,false,true),






                    };

                // Sales by item layout: 21 nodes. Customer and Custmob both carry 8, so the
                // numbers run 1 … 8, 8, 9 … 20 and the list holds one more node than its highest
                // number. The first boolean is true for the six columns from Selling Price through
                // G.Total. It is false for every column before them, including Qty and Buying
                // Price.
                case PelbeVanReports.SalesByItemReport:
                    // Ten nodes set DefaultVisibility to false: Code, Measurement, Invoice No,
                    // Biller, Agent, Category, Brand, Buying Price, MRP and Total MRP.
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "UID", "UID",3,false,true),

                        new ReportDataNode(2, "Code", "Code",8,false,true){DefaultVisibility=false},
                        new ReportDataNode(3, "PartNo", "PartNo",8,false,true),
                                         new ReportDataNode(4, "Item Name", "ItemName",10,false,true),
                                         new ReportDataNode(5, "Measurement", "Measurement",8,false,true){DefaultVisibility=false},
                                         new ReportDataNode(6, "Invoice No", "InvoiceNo",10,false,true){DefaultVisibility=false},
                                         new ReportDataNode(7, "Date", "Date",11,false,true),
                                         new ReportDataNode(8, "Customer", "CustomerName",10,false,true),
                                         new ReportDataNode(8, "Custmob", "CusMobile",9,false,true),
                                         new ReportDataNode(9, "Biller", "Biller",10,false,true){DefaultVisibility=false},
                                         new ReportDataNode(10, "Agent", "AgentName",10,false,true){DefaultVisibility=false},

                                         new ReportDataNode(11, "Category", "Category",10,false,true){DefaultVisibility=false},
                                         new ReportDataNode(12, "Brand", "Brand",10,false,true){DefaultVisibility=false},
                                         new ReportDataNode(13, "Qty", "Qty",6,false,true),

                                         new ReportDataNode(14, "Buying Price", "TotalBuyingPrice",8,false,true){DefaultVisibility=false},
                                         new ReportDataNode(15, "Selling Price", "SellingPrice",8,true,true),
                                         new ReportDataNode(16, "Discount", "Discount",6,true,true),
                                         new ReportDataNode(17, "Total Selling Price", "TotalSellingPrice",8,true,true),
                                         new ReportDataNode(18, "MRP", "MRP",8,true,true){DefaultVisibility=false},
                                         new ReportDataNode(19, "Total MRP", "TotalMRP",8,true,true){DefaultVisibility=false},
                                         new ReportDataNode(20, "G.Total", "GTotal",8,true,true),




                                     };


                                 // Sales order items layout: six columns numbered 1, 2, 4, 6, 7
                                 // and 8. Apart from Slno, they bind lower-case fields: orderNo,
                                 // orderDate, itemID, itemName and qty. No node sets
                                 // DefaultVisibility or passes true as the first boolean.
                                 case PelbeVanReports.SalesOrderItemsReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1,"#","Slno",3,false,true),
                        new ReportDataNode(2, "Order No", "orderNo",7,false,true),
                                         new ReportDataNode(4, "Date", "orderDate",11,false,true),

                                        new ReportDataNode(6, "Item ID", "itemID",10,false,true),
                                         new ReportDataNode(7, "Item Name", "itemName",10,false,true),
                                         new ReportDataNode(8, "Quantity", "qty",6,false,true),


                    };

                // Customer group price layout: 14 columns numbered 1 to 14 in order. Freight and
                // Total are the only nodes that pass true as the first boolean. Vehicle No, Type,
                // Volume, LR No., LR and Freight set DefaultVisibility to false. The heading
                // 'Invoice' binds InvoiceName, and 'Customer' binds CustName.
                case PelbeVanReports.CustomerGroupPriceReport:
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1,"Client","Client",8,false,true),
                        new ReportDataNode(2, "Date", "Date",11,false,true),
                        new ReportDataNode(3, "Customer", "CustName",10,false,true),
                        new ReportDataNode(4, "Place", "Place",10,false,true),
                        new ReportDataNode(5, "Invoice", "InvoiceName",10,false,true),
                        new ReportDataNode(6, "Vehicle No", "VehNo",10,false,true){DefaultVisibility=false},
                        new ReportDataNode(7, "Type", "Type",10,false,true){DefaultVisibility=false},
                        new ReportDataNode(8, "Qty", "Qty",10,false,true),
                        new ReportDataNode(9, "Volume", "Volume",10,false,true){DefaultVisibility=false},
                        new ReportDataNode(10, "Rate", "Rate",10,false,true),
                        new ReportDataNode(11,"LR No.", "LRNo",8,false,true){DefaultVisibility=false},
                        new ReportDataNode(12, "LR", "LR",10,false,true){DefaultVisibility=false},
                        new ReportDataNode(13, "Freight", "Freight",10,true,true){DefaultVisibility=false},
                        new ReportDataNode(14, "Total", "Total",10,true,true),


                    };
                // Production layout: nine columns numbered 1 to 9, with Expense and Cost passing
                // true as the first boolean. The last node, Ingredients, sets DefaultVisibility to
                // false and also sets a Note string. In this method, Note is set only here and in
                // the job card layout.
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

                // Sales discount layout: 17 nodes. Its Date column binds
                // InvMoreDetails.Orderx.OrderDate, not InvoiceDate. The number 13 repeats on UPI,
                // Card, Due and Wallet, and Total follows as 14.
                case PelbeVanReports.SalesDiscountReport:
                    // This is the only layout in this method that reads InvMoreDetails.PayX.TDue;
                    // the invoice and agent layouts stop at Cash, UPI, Card and Wallet. Only
                    // InvoiceNo, Date, Customer, Subtotal, Tax Amount and Total have no
                    // DefaultVisibility setting. The other eleven set it to false.
                    return new List<ReportDataNode>
                    {



                        new ReportDataNode(1, "InvoiceNo", "InvoiceNo",8,false,true),
                        new ReportDataNode(2, "Date", "InvMoreDetails.Orderx.OrderDate",11,false,true),
                        new ReportDataNode(3, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(4, "Biller", "BillerName", 10, false, true){DefaultVisibility = false},
                        new ReportDataNode(5, "Agent", "AgentName", 10, false, true){DefaultVisibility = false},
                        new ReportDataNode(6,"Subtotal","SubTotal",10,false,true),
                        new ReportDataNode(7, "Discount", "Discount",10, false, true){DefaultVisibility = false},
                        new ReportDataNode(8,"Tax Amount","Taxamd",10,false,true),

                        new ReportDataNode(9, "AgentCommission", "InvMoreDetails.Shipmentx.AgentCom",10,false,true){DefaultVisibility = false},
                        new ReportDataNode(10, "Payment Mode", "InvMoreDetails.PayX.ccc",10,false,true){DefaultVisibility = false},
                        new ReportDataNode(11, "Advance", "InvMoreDetails.Orderx.AdvanceAmount",8,false,true){DefaultVisibility = false},

                        new ReportDataNode(12, "Cash", "InvMoreDetails.PayX.TCash",10,false,true){DefaultVisibility = false},
                        new ReportDataNode(13, "UPI", "InvMoreDetails.PayX.TUPI",10,true,true){DefaultVisibility = false},
                        new ReportDataNode(13, "Card", "InvMoreDetails.PayX.TCard",10,true,true){DefaultVisibility = false},
                        new ReportDataNode(13, "Due", "InvMoreDetails.PayX.TDue",10,true,true){DefaultVisibility = false},
                        new ReportDataNode(13, "Wallet", "InvMoreDetails.PayX.TWallet",10,true,true){DefaultVisibility = false},
                        new ReportDataNode(14, "Total", "InoviceTotalAmount",10,true,true),
                    };


                case PelbeVanReports.SalesReturnReport:
                    return new List<ReportDataNode>
                    {

                         new ReportDataNode(2, "Return No", "Invoiceno",6,false,true),
                                         new ReportDataNode(3, "Date", "Date",11,false,true),
                                         new ReportDataNode(4, "Customer", "CustomerName",10,false,true),

                                         new ReportDataNode(5, "Item ID", "Uid",8,false,true),
                                         new ReportDataNode(6, "Item Name", "Item",10,false,true),
                                         new ReportDataNode(7, "Price", "Valueofgoods",10,false,true),
                                         new ReportDataNode(8, "Qty", "Qty",6,false,true),

                                         new ReportDataNode(9, "Tax %", "Tax",5,false,true),
                                         new ReportDataNode(10, "Tax Amount", "Taxamd",10,false,true),

                                         new ReportDataNode(11, "Total", "Total",10,false,true),


                    };

                case PelbeVanReports.SalesProfitReport:
                    return new List<ReportDataNode>
                    {

                        new ReportDataNode(1, "Sales Date", "SalesDate",11,false,true),
                                      new ReportDataNode(2, "Invoice No", "InvoiceNo",8,false,true),
                                      new ReportDataNode(3, "Agent", "AgentName",8,false,true),
                                      new ReportDataNode(4, "Item ID", "ItemId",8,false,true){DefaultVisibility=false},

                                      new ReportDataNode(5, "Item Name", "ItemName",10,false,true){DefaultVisibility=false},
                                      new ReportDataNode(6, "Customer", "Customer",10,false,true){DefaultVisibility=false},
                                      new ReportDataNode(7, "Department", "Category",10,false,true){DefaultVisibility=false},
                                      new ReportDataNode(8, "Quantity", "Quantity",5,true,true),

                        new ReportDataNode(9, "Buying Price", "BuyingPrice",8,true,true){DefaultVisibility=false},
                                                                              new ReportDataNode(9, "Buying Cost", "BuyingCost",8,true,true),
                        new ReportDataNode(10, "Measurement", "Measurement",8,false,true){DefaultVisibility=false},

                      new ReportDataNode(11, "Total Buying Cost With Tax", "TotalBuyingWithTax",8,true,true),
                                      new ReportDataNode(12, "Selling Total", "SellingTotal",8,true,true),
                                      new ReportDataNode(13, "Total Selling With Tax", "TotalSellingWithTax",8,true,true),
                                      new ReportDataNode(14, "Profit", "Profit",8,true,true),
                                      new ReportDataNode(15, "Net Profit %", "NetProfit",8,true,true),


                                      new ReportDataNode(16, "Gross Profit %", "GrossProfit",8,true,true),

                    };

                // Two titles are chosen from PelbevanPref._govRules.TaxType each time this layout
                // is built. Only the exact, case-sensitive string "VAT" gives "VAT %" and "VAT";
                // any other value, including a null TaxType, gives the GST titles. The data fields
                // stay "Gst" and "TotalGST" either way, so the bound values are the same under
                // both tax types and only the headings change. _govRules is dereferenced here
                // without a null check, so it must be loaded before this report type is requested;
                // if it is null, a NullReferenceException is thrown.
                case PelbeVanReports.SalesTaxReport:
                    // Twenty-two nodes numbered 1 to 22. IGST, CGST and SGST are in this list
                    // under every tax setting and have no ShowInReport setting. In
                    // PurchaseTaxReport, by contrast, the same three columns take ShowInReport
                    // from TaxTypeGSTIN. No node here passes true as the first boolean. Unit of
                    // Measurement, Cess, Discount, PlaceofSupply, TOTAL TAX and FreightCharge set
                    // DefaultVisibility to false.
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Date", "Date",11,false,true),
                        new ReportDataNode(2, "InvoiceNo", "InvoiceNo",8,false,true),

                          new ReportDataNode(3, "Item", "Item",10,false,true),
                          new ReportDataNode(4, "Hsn Code", "HSNCode",10,false,true),
                          new ReportDataNode(5, "Unit of Measurement", "Unit",5,false,true){DefaultVisibility=false},
                          new ReportDataNode(6, "Quantity", "Qty",5,false,true),
                          new ReportDataNode(7, "Unit Rate", "UnitRate",5,false,true),
                        new ReportDataNode(8, "Cess", "Cess",5,false,true){DefaultVisibility=false},
                        new ReportDataNode(9, "Discount", "Discount",5,false,true){DefaultVisibility=false},
                        new ReportDataNode(10, "PlaceofSupply", "PlaceofSupply",10,false,true){DefaultVisibility=false},
                        new ReportDataNode(11, "Customer", "Customer",10,false,true),
                        new ReportDataNode(12, "GST No", "GstNo",10,false,true),
                        new ReportDataNode(13, (PelbevanPref._govRules.TaxType=="VAT")? "VAT %": "GST %", "Gst",5,false,true),

                         new ReportDataNode(14, "TaxableValue", "TaxableValue",8,false,true),
                         new ReportDataNode(15, "IGST", "IGST",8,false,true),

                         new ReportDataNode(16, "CGST", "CGST",8,false,true),

                          new ReportDataNode(17, "SGST", "SGST",8,false,true),
                         new ReportDataNode(18, (PelbevanPref._govRules.TaxType=="VAT")? "VAT": "TotalGST", "TotalGST",8,false,true),

                        new ReportDataNode(19, "TOTAL TAX", "TotalTax",8,false,true){DefaultVisibility=false},
                        new ReportDataNode(20, "SubTotal", "SubTotal",8,false,true),
                        new ReportDataNode(21, "FreightCharge", "FreightCharge",6,false,true){DefaultVisibility=false},
                        new ReportDataNode(22, "GrandTotal", "GrandTotal",8,false,true),


                                  };
                                 // Job card layout: 14 nodes numbered from 2, and four in a row,
                                 // Mobile, Paid, Balance and G Total, all carry 10. Date binds the
                                 // dotted date.Date, and Job Type binds JobCardMd.jobcardtype. The
                                 // Vehicle heading binds VehicleSerialized, and Technician binds
                                 // TechnisionName as written.
                                 case PelbeVanReports.JobcardReport:
                                             // Technician, Vehicle and Job Details set
                                             // DefaultVisibility to false, and Job Details also
                                             // carries a Note. The other eleven nodes, starting
                                             // with '#', have no DefaultVisibility setting.
                                             return new List<ReportDataNode>
                        {
                                          new ReportDataNode(2, "#", "slno",5,false,true),

                        new ReportDataNode(3, "Date", "date.Date",11,false,true),
                                         new ReportDataNode(4, "Job#", "jobNo",8,false,true),

                                         new ReportDataNode(5, "Invoice#", "invNo",8,false,true),


                        new ReportDataNode(6, "Job Type", "JobCardMd.jobcardtype",10,false,true),
                                         new ReportDataNode(7, "Technician", "TechnisionName",10,false,true){DefaultVisibility=false},

                                         new ReportDataNode(8, "Vehicle", "VehicleSerialized",10,false,true){DefaultVisibility=false},
                                         new ReportDataNode(9, "Customer", "cusName",10,false,true),
                                         new ReportDataNode(10, "Mobile", "CusMobile",10,false,true),
                                         new ReportDataNode(10, "Paid", "TPaid",10,false,true),
                                         new ReportDataNode(10, "Balance", "TBal",10,false,true),

                                         new ReportDataNode(10, "G Total", "GTotal",10,false,true),

                                         new ReportDataNode(11, "Status", "status",10,false,true),
                                         new ReportDataNode(12,"Job Details","JobDetails",10,false,true){DefaultVisibility=false, Note="Brand, model, complaints, IMEI, accessories etc. — printed under each job"}


                                     };
                                 // Next service layout: ten columns numbered 2 to 11. It shares
                                 // slno, date.Date, jobNo, JobCardMd.jobcardtype, cusName,
                                 // CusMobile and status with the job card layout. It adds
                                 // NextServiceDateText, NextServiceType and NextServiceInterval.
                                 // No node sets DefaultVisibility, and none passes true as the
                                 // first boolean.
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

                                 // Technician layout: ten columns numbered 2 to 11. It reuses job
                                 // card fields and adds Agent Commission, bound to
                                 // AgentCommission. Technician has no DefaultVisibility setting
                                 // here, unlike in the job card layout, while Vehicle and Status
                                 // set it to false.
                                 case PelbeVanReports.TechnicianReport:
                                     return new List<ReportDataNode>
                        {
                                          new ReportDataNode(2, "#", "slno",5,false,true),

                        new ReportDataNode(3, "Date", "date.Date",11,false,true),
                                         new ReportDataNode(4, "Job#", "jobNo",8,false,true),

                                         new ReportDataNode(5, "Invoice#", "invNo",8,false,true),


                                         new ReportDataNode(6, "Job Type", "JobCardMd.jobcardtype",10,false,true),
                                         new ReportDataNode(7, "Technician", "TechnisionName",10,false,true),
                                         new ReportDataNode(8, "Agent Commission", "AgentCommission",8,false,true),

                                         new ReportDataNode(9, "G Total", "GTotal",10,false,true),

                                         new ReportDataNode(10, "Vehicle", "VehicleSerialized",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(11, "Status", "status",10,false,true){DefaultVisibility=false}


                                     };

                                 // Booking layout: nine nodes. Invoice Date and Time both carry 3,
                                 // and nothing is numbered 4 or 10. Customer binds the dotted
                                 // Customerx.cosname. Subtotal, Tax Amount and G. Total pass true
                                 // as the first boolean and bind ntotalSum, totalTaxAmd and
                                 // totalSumRound.
                                 case PelbeVanReports.BookingReport:
                                             return new List<ReportDataNode>
                        {

                                         new ReportDataNode(2, "#", "NextId",5,false,true),
                                         new ReportDataNode(3, "Invoice Date", "invDate",11,false,true),
                                          new ReportDataNode(3, "Time", "invTime",8,false,true),

                                         new ReportDataNode(5, "Invoice#", "InvoiceNo",8,false,true),
                                         new ReportDataNode(6, "Customer", "Customerx.cosname",10,false,true),
                                         new ReportDataNode(7, "Payment Mode", "CCC",10,false,true),
                                         new ReportDataNode(8, "Subtotal", "ntotalSum",10,true,true),
                                         new ReportDataNode(9, "Tax Amount", "totalTaxAmd",10,true,true),
                                         new ReportDataNode(11, "G. Total", "totalSumRound",10,true,true),
                                     };
                                 // Subscription layout: eight columns numbered 1 to 8. Its three
                                 // date columns, Date, Strdate and EndDate, use 11 as their
                                 // integer, as most date columns in this method do. The headings
                                 // Strdate and EndDate repeat their field names as written, and no
                                 // node sets DefaultVisibility.
                                 case PelbeVanReports.SubscriptionReport:
                        return new List<ReportDataNode>
                        {                                             new ReportDataNode(1, "Date", "Date",11,false,true),
                                              new ReportDataNode(2, "Item", "Item",10,false,true),
                                              new ReportDataNode(3, "Customer", "Customer",10,false,true),
                                              new ReportDataNode(4, "Description", "Description",10,false,true),
                                              new ReportDataNode(5, "Strdate", "Strdate",11,false,true),
                                              new ReportDataNode(6, "EndDate", "EndDate",11,false,true),
                                              new ReportDataNode(7, "Period", "Period",8,false,true),
                                              new ReportDataNode(8, "Validity", "Validity",8,false,true),
                             };



                                 // Complaint layout: eight nodes numbered 1 to 4 and 6 to 9, with
                                 // no 5. Only Status, bound to statusName, sets DefaultVisibility
                                 // to false. The '#' column binds NextId, as in the booking
                                 // layout.
                                 case PelbeVanReports.ComplaintReport:
                                     return new List<ReportDataNode>
                        {

                                          new ReportDataNode(1, "#", "NextId",3,false,true),
                                          new ReportDataNode(2, "Date", "Date",11,false,true),
                                          new ReportDataNode(3, "Customer", "Customer",10,false,true),
                                          new ReportDataNode(4, "Complaint", "complaints",10,false,true),
                                                                                    new ReportDataNode(6, "Reminder Date", "RemDate",11,false,true),
                                                                                    new ReportDataNode(7, "Organization Name", "shopName",10,false,true),
                                                                                    new ReportDataNode(8, "Staff", "staffname",10,false,true),
                                          new ReportDataNode(9, "Status", "statusName",10,false,true){DefaultVisibility=false},
                                     };

                  // Ticket desk layout: 15 columns numbered 1 to 15 in order, and only Description
                  // sets DefaultVisibility to false. Ticket ID binds DisplayNumber. Start Time and
                  // End Time use 14 as their integer, where most date columns here use 11.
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


                                 // Leads layout: 13 columns numbered 1 to 13. Client, bound to
                                 // FullName, sets DefaultVisibility to false, while Company does
                                 // not. InstallingDate, Remark Date, Remarks and StatusDate are
                                 // also set to false. Sales Staff binds Sales1, and Assigned To
                                 // binds Assigned.
                                 case PelbeVanReports.LeadsReport:
                                             return new List<ReportDataNode>
                        {


                                          new ReportDataNode(1, "Date", "Date",11,false,true),
                                          new ReportDataNode(2, "Client", "FullName",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(3, "Company", "CompanyName",10,false,true),
                                          new ReportDataNode(4, "Lead Staff", "Staff",10,false,true),
                                          new ReportDataNode(5, "Sales Staff", "Sales1",10,false,true),
                                          new ReportDataNode(6, "Assigned To", "Assigned",10,false,true),
                                          new ReportDataNode(7, "Mobile", "Mobile",10,false,true),
                                          new ReportDataNode(8, "Address", "Address",10,false,true),
                                          new ReportDataNode(9, "InstallingDate", "InsDate",11,false,true){DefaultVisibility = false},
                                          new ReportDataNode(10, "Remark Date", "RemarkDate",11,false,true){DefaultVisibility = false},
                                          new ReportDataNode(11, "Remarks", "Description",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(12, "StatusDate", "StatusDate",11,false,true){DefaultVisibility = false},
                                          new ReportDataNode(13, "Status", "StatusName",10,false,true),

                                     };


                // Valuable customer layout: five columns numbered 2, 3, 4, 6 and 7, ending with
                // No. of Bills (TotalBills) and Gtotal. No node passes true as the first boolean
                // or sets DefaultVisibility.
                case PelbeVanReports.ValuableCustomerReport:
                    return new List<ReportDataNode>
                    {


                                              new ReportDataNode(2, "Customer ID", "CustomerID" ,10,false,true),
                                              new ReportDataNode(3, "Customer", "CustomerName",10,false,true),
                                              new ReportDataNode(4, "Mobile", "MobNo",10,false,true),
                                              new ReportDataNode(6, "No. of Bills", "TotalBills",10,false,true),
                                              new ReportDataNode(7, "Gtotal", "Gtotal",10,false,true),

                                         };

                // Customer performance layout: seven nodes, three of them numbered 6: Agent, Paid
                // Amount and Balance. Only Agent sets DefaultVisibility to false. Paid Amount,
                // Balance and Gtotal pass false as the first boolean, like every other node here.
                case PelbeVanReports.CustomerPerformanceReport:
                    return new List<ReportDataNode> {
                                              new ReportDataNode(2, "Date", "Date",11,false,true),
                                              new ReportDataNode(3, "Customer", "Name",10,false,true),
                                              new ReportDataNode(4, "Mobile", "MobNo",10,false,true),
                                              new ReportDataNode(6, "Agent", "Agent",10,false,true){DefaultVisibility = false},
                                              new ReportDataNode(6, "Paid Amount", "Paidamount",8,false,true),
                                              new ReportDataNode(6, "Balance", "Balance",8,false,true),
                                              new ReportDataNode(7, "Gtotal", "Gtotal",8,false,true),
                                         };
                // Customer-wise sales layout: 22 columns numbered 1 to 22 in order, from Item Name
                // and Qty through Total and TotalWithFreight. Twelve set DefaultVisibility to
                // false, among them every payment split column (Cash bound to TenderCash, Card
                // bound to CARD, and UPI) and Time. No node passes true as the first boolean.
                case PelbeVanReports.CustomerWiseSalesReport:
                    // In the returned list, Time (number 19) follows Card and comes before UPI,
                    // not beside Invoice Date and Order Date.
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "#", "Slno", 3, false, true),
                        new ReportDataNode(2, "Item Name", "Itemname", 10, false, true),
                        new ReportDataNode(3, "Qty", "Qty", 4, false, true),
                        new ReportDataNode(4, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(5, "Invoice Date", "InvoiceDate", 11, false, true),

                        new ReportDataNode(6, "Invoice No.", "InvoiceNo", 8, false, true),

                        new ReportDataNode(7, "Invoice Mode", "Mode", 10, false, true){DefaultVisibility = false},

                        new ReportDataNode(8, "Order Date", "OrderDate", 11, false, true){DefaultVisibility = false},

                        new ReportDataNode(9, "Advance Amount", "AdvanceAmount", 8, false, true){DefaultVisibility = false},
                        new ReportDataNode(10, "Agent Commission", "AgentCommission", 8, false, true){DefaultVisibility = false},

                        new ReportDataNode(11, "Subtotal", "SubTotal", 8, false, true),

                        new ReportDataNode(12, "Tax Amount", "Taxamd", 8, false, true),
                        new ReportDataNode(13, "Discount", "Discount", 8, false, true){DefaultVisibility = false},
                        new ReportDataNode(14, "Round Off", "RoundOff", 6, false, true){DefaultVisibility = false},
                        new ReportDataNode(15, "FreightCharge", "FreightCharge", 8, false, true){DefaultVisibility = false},

                        new ReportDataNode(16, "Payment Mode", "Method", 10, false, true){DefaultVisibility = false},

                        new ReportDataNode(17, "Cash", "TenderCash", 10, false, true){DefaultVisibility = false},
                        new ReportDataNode(18, "Card", "CARD", 10, false, true){DefaultVisibility = false},
                        new ReportDataNode(19, "Time", "Time", 10, false, true){DefaultVisibility = false},

                        new ReportDataNode(20, "UPI", "UPI", 10, false, true){DefaultVisibility = false},

                        new ReportDataNode(21, "Total", "Total", 10, false, true),
                        new ReportDataNode(22, "TotalWithFreight", "TotalWithFreight", 10,false,true),
                    };
                // Referrer layout: eleven columns numbered 1 to 11. Only ID, Referrer Name, Mobile
                // and Place have no DefaultVisibility setting; the other seven set it to false.
                // Opening Amount, bound to OpBalance, is the only node that passes true as the
                // first boolean. Tax# binds GSTIN.
                case PelbeVanReports.ReferrerReport:
                    return new List<ReportDataNode> {
                                              new ReportDataNode(1, "ID", "idx",3,false,true),
                                              new ReportDataNode(2, "Referrer Name", "Name",10,false,true),
                                              new ReportDataNode(3, "Mobile", "Mob",10,false,true),
                                              new ReportDataNode(4, "Email", "Email",10,false,true){DefaultVisibility = false},
                                              new ReportDataNode(5, "Tax#", "GSTIN",10,false,true){DefaultVisibility = false},
                                              new ReportDataNode(6, "Place", "Place",10,false,true),
                                              new ReportDataNode(7, "State", "State",10,false,true){DefaultVisibility = false},
                                              new ReportDataNode(8, "Country", "Country",10,false,true){DefaultVisibility = false},
                                              new ReportDataNode(9, "Opening Date", "opDate",11,false,true){DefaultVisibility = false},
                                              new ReportDataNode(10, "Opening Amount", "OpBalance",8,true,true){DefaultVisibility = false},
                                              new ReportDataNode(11, "Status", "Status",10,false,true){DefaultVisibility = false},
                                         };
                                 // Customer balance layout: six columns numbered 1, 2, 3, 4, 7 and
                                 // 10. Balance is the only node that passes true as the first
                                 // boolean. ID binds Idd.
                                 case PelbeVanReports.CustomerBalanceReport:
                                             return new List<ReportDataNode>
                        {
                                                 new ReportDataNode(1, "ID", "Idd",3,false,true),
                                          new ReportDataNode(2, "Customer", "Name",10,false,true),
                                          new ReportDataNode(3, "Mobile", "MobNo",10,false,true),
                                                                                    new ReportDataNode(4, "Address", "Address",10,false,true),
                                              new ReportDataNode(7, "State", "State",10,false,true),
                                                                                      new ReportDataNode(10, "Balance", "Balance",10,true,true),
                                     };

                                 // Customer groups layout: five columns numbered 1, 2, 3, 4 and 7.
                                 // The Address heading binds Place, and Group binds Groupname. No
                                 // node sets DefaultVisibility or passes true as the first
                                 // boolean.
                                 case PelbeVanReports.CustomerGroups:
                                             return new List<ReportDataNode>
                        {
                                                 new ReportDataNode(1, "ID", "Id",3,false,true),
                                          new ReportDataNode(2, "Customer", "CustName",10,false,true),
                                          new ReportDataNode(3, "Mobile", "Mobile",10,false,true),
                                                                                    new ReportDataNode(4, "Address", "Place",10,false,true),

                                                                                      new ReportDataNode(7, "Group", "Groupname",10,false,true),
                                     };

                                 // Customers list layout: eight columns numbered 2 to 9. State and
                                 // Country read dotted fields under moredetails.cusmores. Address
                                 // binds lower-case address, where the customer balance layout
                                 // binds Address. Opening Date and Opening Amount set
                                 // DefaultVisibility to false, and Opening Amount is the only node
                                 // that passes true as the first boolean.
                                 case PelbeVanReports.CustomersList:
                                     return new List<ReportDataNode>
                        {

                                          new ReportDataNode(2, "Customer", "Name",10,false,true),
                                          new ReportDataNode(3, "Mobile", "MobNo",10,false,true),
                                                                                    new ReportDataNode(4, "Address", "address",10,false,true),
                                              new ReportDataNode(5, "State", "moredetails.cusmores.State",10,false,true),
                                              new ReportDataNode(6, "Country", "moredetails.cusmores.Country",10,false,true),
                                              new ReportDataNode(7, "Tax#", "GSTIN",10,false,true),
                                              new ReportDataNode(8, "Opening Date", "openingDate",11,false,true){DefaultVisibility = false},
                                                    new ReportDataNode(9, "Opening Amount", "opening",10,true,true){DefaultVisibility = false},
                                     };
                                 // Leads profile layout: four columns numbered 2 to 5, bound to
                                 // listRemark, listRemDate, listStat and listStatDate. No node
                                 // sets DefaultVisibility or passes true as the first boolean.
                                 case PelbeVanReports.LeadsProfile:
                                     return new List<ReportDataNode>
                        {

                                          new ReportDataNode(2, "Reminder", "listRemark",10,false,true),
                                          new ReportDataNode(3, "Reminder Date", "listRemDate",11,false,true),
                                          new ReportDataNode(4, "Status", "listStat",10,false,true),
                                          new ReportDataNode(5, "Status Date", "listStatDate",10,false,true),
                                     };
                                 // Credits layout: five columns numbered 2 to 6, with Balance the
                                 // only node that passes true as the first boolean. ID binds idx,
                                 // the same field string the referrer layout uses for its ID.
                                 case PelbeVanReports.CreditsReport:
                                     return new List<ReportDataNode>
                        {

                                          new ReportDataNode(2, "ID", "idx",10,false,true),
                                          new ReportDataNode(3, "Name", "Name",10,false,true),
                                          new ReportDataNode(4, "Mobile", "MobNo",10,false,true),
                                                                                    new ReportDataNode(5, "Address", "Address",10,false,true),
                                              new ReportDataNode(6, "Balance", "Balance",10,true,true),

                                         };
                                 // Customer loyalty layout: eight columns numbered 2 to 9. Invoice
                                 // Amount (amount) and Points (TotalPoint) pass true as the first
                                 // boolean. Biller and Remarks (narration) set DefaultVisibility
                                 // to false.
                                 case PelbeVanReports.CustomerLoyaltyReport:
                                     return new List<ReportDataNode>
                        {
                                          new ReportDataNode(2, "ID", "id",5,false,true),

                                          new ReportDataNode(3, "Date", "date",11,false,true),


                                          new ReportDataNode(4, "Customer", "NameCustomer",10,false,true),
                                                                                    new ReportDataNode(5, "Loyalty Card #", "CustomerLoyaltyCard",10,false,true),
                                                                                      new ReportDataNode(6, "Biller", "BillerName",10,false,true){DefaultVisibility = false},
                                              new ReportDataNode(7, "Remarks", "narration",10,false,true){DefaultVisibility = false},
                                              new ReportDataNode(8, "Invoice Amount", "amount",10,true,true),
                                              new ReportDataNode(9, "Points", "TotalPoint",10,true,true),

                                     };

                                 // Customer layout: seven columns numbered 2 to 8. Place binds
                                 // Location, and City binds City. Only Agent sets
                                 // DefaultVisibility to false.
                                 case PelbeVanReports.CustomerReport:
                                             return new List<ReportDataNode>
                        {
                                          new ReportDataNode(2, "ID", "id",5,false,true),
                                          new ReportDataNode(3, "Date", "Date",11,false,true),
                                          new ReportDataNode(4, "Customer", "Name",10,false,true),
                                          new ReportDataNode(5, "Mobile", "Mobile",10,false,true),
                                          new ReportDataNode(6, "Agent", "Agent",10,false,true){DefaultVisibility = false},

                                                                                    new ReportDataNode(7, "Place", "Location",10,false,true),
                                                                                    new ReportDataNode(8, "City", "City",10,false,true),

                                     };

                                 // Employee list layout: 14 columns numbered 1 to 14. Designation
                                 // binds Job, and Status binds AccStatus. Seven nodes set
                                 // DefaultVisibility to false: Gender, Email, Qualification, Date
                                 // of Birth, Salary, Opening Amount and Status. No node passes
                                 // true as the first boolean, including Salary and Opening Amount.
                                 case PelbeVanReports.EmployeeList:
                                             return new List<ReportDataNode>
                        {

                                          new ReportDataNode(1, "FirstName", "FirstName",10,false,true),
                                          new ReportDataNode(2, "LastName", "LastName",10,false,true),
                                          new ReportDataNode(3, "Join Date", "JoinDate",11,false,true),

                                          new ReportDataNode(4, "Designation", "Job",10,false,true),
                                          new ReportDataNode(5, "Gender", "Gender",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(6, "Mobile", "Mobile",10,false,true),
                                          new ReportDataNode(7, "Email", "Email",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(8, "Qualification", "Qualification",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(9, "Address", "Address",10,false,true),
                                          new ReportDataNode(10, "Date of Birth", "DOB",11,false,true){DefaultVisibility = false},
                                          new ReportDataNode(11, "Age", "age",10,false,true),
                                          new ReportDataNode(12, "Salary", "Salary",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(13, "Opening Amount", "OpeningAmt",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(14, "Status", "AccStatus",10,false,true){DefaultVisibility = false},



                                     };

                                 // Payroll layout: 25 nodes. It is the only layout here whose
                                 // numbering starts at 0, with '#' bound to SlNo. The numbers jump
                                 // from 10 to 12 and from 13 to 20, then run on to 31, so they
                                 // can't serve as list positions.
                                 case PelbeVanReports.Payroll:
                                             // Join Date and every earnings and deduction column
                                             // from BA through TDS set DefaultVisibility to false.
                                             // The nodes without that setting end with Total
                                             // Deduct, Net Salary and Gross Salary, in that order.
                                             // ID and BA read dotted moredetails fields. The
                                             // Advance heading binds Deduct, a different field
                                             // from TotalDeduct.
                                             return new List<ReportDataNode>
                        {
                                              new ReportDataNode(0, "#", "SlNo" ,3,false,true),



                                          new ReportDataNode(1, "ID", "moredetails.employeeid",5,false,true),
                                          new ReportDataNode(2, "Employee", "FullName",12,false,true),

                                          new ReportDataNode(3, "Join Date", "JoinDate",11,false,true){DefaultVisibility=false},
                                          new ReportDataNode(4, "Designation", "Job",10,false,true),
                                          new ReportDataNode(5, "Monthly Pay", "salary_staff",10,false,true),
                                          new ReportDataNode(6, "Basic Salary", "BS",10,false,true),
                                          new ReportDataNode(7, "No. of Days", "MonthDays",10,false,true),
                                          new ReportDataNode(8, "Loss of Pay", "LOP",10,false,true),
                                          new ReportDataNode(9, "Eligible days", "TotalPresentNum",10,false,true),
                                          new ReportDataNode(10, "BA", "moredetails.BA",10,false,true){DefaultVisibility=false},

                                          new ReportDataNode(12, "HRA (earned)", "PayrollEarnedHRA",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(13, "Conveyance (earned)", "PayrollEarnedConve",10,false,true){DefaultVisibility=false},

                                          new ReportDataNode(20, "Dearness Allowance (earned)", "PayrollEarnedDA",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(21, "Travel Allowance (earned)", "PayrollEarnedTA",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(22, "Special Allowance (earned)", "PayrollEarnedSA",10,false,true){DefaultVisibility=false},

                                          new ReportDataNode(23, "Incentive", "INS",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(24, "Advance", "Deduct",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(25, "Welfare", "WLF",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(26, "Professional Tax", "PRO",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(27, "ESI", "ESI",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(28, "TDS", "TDS",10,false,true){DefaultVisibility=false},

                                          new ReportDataNode(29, "Total Deduct", "TotalDeduct",10,false,true),
                                          new ReportDataNode(30, "Net Salary", "NetSal",10,false,true),
                                          new ReportDataNode(31, "Gross Salary", "GrossSal",10,false,true),


                                     };

                                 // Workflow layout: five columns numbered 1 to 5, bound to
                                 // date_work, staff_name, CustomerName, shopName and status. No
                                 // node sets DefaultVisibility.
                                 case PelbeVanReports.Workflow:
                                             return new List<ReportDataNode>
                        {
                                              new ReportDataNode(1, "Date", "date_work",11,false,true),
                                          new ReportDataNode(2, "Staff", "staff_name",10,false,true),
                                          new ReportDataNode(3, "Customer", "CustomerName",10,false,true),
                                          new ReportDataNode(4, "Shop name", "shopName",10,false,true),
                                          new ReportDataNode(5, "Status", "status",10,false,true),

                                     };

                                 // Staff attendance layout: seven columns numbered 1 to 7, and
                                 // only AttendanceId sets DefaultVisibility to false. The headings
                                 // repeat their field names as written, such as CheckIn and
                                 // AbsentMode.
                                 case PelbeVanReports.StaffAttendenceReport:
                                             return new List<ReportDataNode>
                        {

                                              new ReportDataNode(1, "AttendanceId", "AttendanceId",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(2, "AttendanceDate", "AttendanceDate",11,false,true),
                                          new ReportDataNode(3, "Day", "Day",6,false,true),
                                          new ReportDataNode(4, "StaffName", "StaffName",10,false,true),
                                          new ReportDataNode(5, "CheckIn", "CheckIn",10,false,true),
                                          new ReportDataNode(6, "CheckOut", "CheckOut",10,false,true),
                                          new ReportDataNode(7, "AbsentMode", "AbsentMode",10,false,true),

                                     };

                                 // Ageing layout, built in two parts: the five fixed columns
                                 // below, then the nodes returned by GetShopHeaderColumns(6),
                                 // appended with Concat. The argument 6 is one past the last fixed
                                 // column's number, 5.
                                 case PelbeVanReports.AgeingReport:

                                             // Concat only chains the two sequences; ToList walks
                                             // them both into a new List, which the List return
                                             // type needs. The five fixed columns always come
                                             // first, so if GetShopHeaderColumns yields two nodes,
                                             // the caller receives seven. Date binds the dotted
                                             // Dates.Date.
                                             return new List<ReportDataNode>
                        {
                            new ReportDataNode(1, "Invoice No", "InvoiceNo",10,false,true),
                            new ReportDataNode(2,"Date", "Dates.Date",11,false,true),
                            new ReportDataNode(3, "Name", "Name",10,false,true),
                            new ReportDataNode(4, "Amount Due", "AmountDue",10,false,true),
                            new ReportDataNode(5, "Days", "Days",10,false,true),
                        }.Concat(GetShopHeaderColumns(6)).ToList();

                                 // Cheque management layout: 13 columns numbered 1 to 13, with
                                 // Amount the only node that passes true as the first boolean.
                                 // Remark and Status read moredetails.chqremark and
                                 // moredetails.CheqStatus, and Cheque Number binds refnumber.
                                 // Particular, Reference, Payment Mode and Remark set
                                 // DefaultVisibility to false.
                                 case PelbeVanReports.ChequeManagement:
                                             return new List<ReportDataNode>
                        {

                                          new ReportDataNode(1, "ID", "id",6,false,true),
                                          new ReportDataNode(2, "Date", "Date",11,false,true),
                                          new ReportDataNode(3, "Voucher", "entryno",10,false,true),
                                          new ReportDataNode(4, "From Account", "FromAccountname",10,false,true),
                                          new ReportDataNode(5, "To Account", "ToAccountname",10,false,true),
                                          new ReportDataNode(6, "Amount", "Amount",10,true,true),
                                          new ReportDataNode(7, "Particular", "Particular",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(8, "Reference", "Reference",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(9, "Payment Mode", "ccc",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(10, "Cheque Date", "chqdate",11,false,true),
                                          new ReportDataNode(11, "Cheque Number", "refnumber",10,false,true),
                                          new ReportDataNode(12, "Remark", "moredetails.chqremark",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(13, "Status", "moredetails.CheqStatus",10,false,true),
                                     };

                                 // Receipt layout: nine columns numbered 2 to 10. Narration binds
                                 // Narraction as spelled. Narration, Payment Mode and Agent set
                                 // DefaultVisibility to false, and Amount passes false as the
                                 // first boolean.
                                 case PelbeVanReports.ReceiptReport:
                                             return new List<ReportDataNode>
                        {
                                          new ReportDataNode(2, "Date", "DateR",11,false,true),
                                          new ReportDataNode(3, "Voucher", "VoucherNumber",10,false,true),
                                          new ReportDataNode(4, "Receipt From", "ReceiptFrom",10,false,true),
                                          new ReportDataNode(5, "Receipt Account", "ReceiptAccount",12,false,true),
                                          new ReportDataNode(6, "Amount", "Amount",10,false,true),
                                          new ReportDataNode(7, "Reference", "Reference",10,false,true),
                                          new ReportDataNode(8, "Narration", "Narraction",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(9, "Payment Mode", "PaymentMethod",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(10, "Agent", "AgentName",10,false,true){DefaultVisibility = false},
                                     };

                                 // Payment layout: the same nine field strings, numbers and
                                 // settings as the receipt layout. Only the headings differ:
                                 // 'Payment To' and 'Payment Account' replace 'Receipt From' and
                                 // 'Receipt Account'. So payment rows are read through ReceiptFrom
                                 // and ReceiptAccount too.
                                 case PelbeVanReports.PaymentReport:
                                     return new List<ReportDataNode>
                        {

                                          new ReportDataNode(2, "Date", "DateR",11,false,true),
                                          new ReportDataNode(3, "Voucher", "VoucherNumber",10,false,true),
                                          new ReportDataNode(4, "Payment To", "ReceiptFrom",10,false,true),
                                          new ReportDataNode(5, "Payment Account", "ReceiptAccount",12,false,true),
                                          new ReportDataNode(6, "Amount", "Amount",10,false,true),
                                          new ReportDataNode(7, "Reference", "Reference",10,false,true),
                                          new ReportDataNode(8, "Narration", "Narraction",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(9, "Payment Mode", "PaymentMethod",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(10, "Agent", "AgentName",10,false,true){DefaultVisibility = false},
                                     };

                                 // Bank reconciliation entries. PelbeVan ID (SincAID) is hidden by
                                 // default. No column is flagged for totals.
                                 case PelbeVanReports.BankReconcilliation:
                                             // Nine nodes numbered 2 to 10 in order, with a Credit
                                             // column and no Debit column. The Trnxe heading binds
                                             // Trnx. Payment Mode binds ccc, the same field string
                                             // the cheque management layout uses.
                                             return new List<ReportDataNode>
                        {

                                          new ReportDataNode(2, "Date", "EntryDate",11,false,true),
                                          new ReportDataNode(3, "Name", "Name",10,false,true),
                                          new ReportDataNode(4, "Type", "Type",10,false,true),
                                          new ReportDataNode(5, "PelbeVan ID", "SincAID",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(6, "Credit", "Credit",10,false,true),
                                      new ReportDataNode(7,"Bank Ref","BankRef",10,false,true),
                                        new ReportDataNode(8, "Trnxe", "Trnx",10,false,true),
                                       new ReportDataNode(9, "Payment Mode","ccc",10,false,true),
                                        new ReportDataNode(10, "Reference","reference",10,false,true)
                                     };

                // Account statement layout: nine columns. LPO carries 10 but sits before Debit,
                // Credit and Balance, which carry 7, 8 and 9, so list order and numbers disagree.
                // Date uses 9 as its integer, where most date columns in this method use 11.
                case PelbeVanReports.AccountStatement:
                    // Particular binds AccountName, Type binds Details, and Narration binds
                    // Naration as spelled. Debit, Credit and Balance bind DebitString,
                    // CreditString and BalanceString.
                    return new List<ReportDataNode>
                        {


                                      new ReportDataNode(2, "Date", "Date",9,false,true),

                                 new ReportDataNode(3, "Particular", "AccountName",17,false,true),

                                   new ReportDataNode(4, "Reference", "Reference",7,false,true),

                      new ReportDataNode(5, "Type", "Details",8,false,true),

                      new ReportDataNode(6, "Narration", "Naration",12,false,true),
                      new ReportDataNode(10, "LPO", "LpoNo",7,false,true),
                      new ReportDataNode(7,"Debit","DebitString" ,8,true,true),
                     new ReportDataNode(8, "Credit", "CreditString" ,8,true,true),
                       new ReportDataNode(9,"Balance","BalanceString" ,8,true,true)
                        };

                // MIS layout: three columns numbered 3, 4 and 7 (Heading, status, value), bound to
                // Title, Status and Value. Their integers, 30, 30 and 20, are the largest in this
                // method. Only value passes true as the first boolean.
                case PelbeVanReports.MISReport:
                                             return new List<ReportDataNode>
                        {
                                                 new ReportDataNode(3, "Heading", "Title",30,false,true),
                                          new ReportDataNode(4, "status", "Status",30,false,true),
                                          new ReportDataNode(7, "value", "Value",20,true,true),


                                     };

                                 // Journal layout: nine columns numbered 1 to 9 in order. Debit
                                 // and Credit, bound to lower-case debit and credit, are the only
                                 // nodes that pass true as the first boolean. No node sets
                                 // DefaultVisibility.
                                 case PelbeVanReports.JournalReport:
                        return new List<ReportDataNode>
                        {
                                      new ReportDataNode(1, "slno", "SlNo",5,false,true),

                                      new ReportDataNode(2, "JV No", "JournalNo",8,false,true),
                                      new ReportDataNode(3, "Date", "JDate",11,false,true),

                                      new ReportDataNode(4, "Particular ID", "ParticularsID",10,false,true),
                                      new ReportDataNode(5, "Particular", "Particulars",10,false,true),
                                      new ReportDataNode(6, "Narations", "naration",10,false,true),
                                      new ReportDataNode(7, "Memo", "Memo",10,false,true),
                                      new ReportDataNode(8, "Debit", "debit",10,true,true),
                                       new ReportDataNode(9, "Credit", "credit",10,true,true),
                             };
                // Trial balance layout: five columns numbered 3, 5, 6, 7 and 8. Opening, Debit,
                // Credit and Balance pass true as the first boolean. Only Particular, bound to
                // Name, passes false.
                case PelbeVanReports.TrialBalance:
                    return new List<ReportDataNode>
                        {
                                          new ReportDataNode(3, "Particular", "Name",10,false,true),

                                      new ReportDataNode(5, "Opening", "opening",10,true,true),
                                       new ReportDataNode(6, "Debit", "Debit",10,true,true),
                                      new ReportDataNode(7, "Credit", "Credit",10,true,true),

                                           new ReportDataNode(8, "Balance", "balance",10,true,true)
                                 };

                                 // Cash flow layout: seven columns numbered 1 to 7. Opening, Money
                                 // in (CashIn), Money out (CashOut), Net (NetMovement) and Closing
                                 // pass true as the first boolean. This method only names those
                                 // fields; it computes none of them and checks no relation between
                                 // them.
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

                // Expense layout: seven columns numbered 2 to 8. Description binds PayeeRef, and
                // Payment Account binds AccountRef. Only Ref# sets DefaultVisibility to false, and
                // only Amount passes true as the first boolean.
                case PelbeVanReports.ExpenseReport:
                                             return new List<ReportDataNode>
                        {

                                           new ReportDataNode(2, "ID", "ExpenseId",6,false,true),
                                          new ReportDataNode(3, "Date", "DATE",11,false,true),
                                          new ReportDataNode(4, "Payee Name", "PayeeName",10,false,true),
                                          new ReportDataNode(5, "Description", "PayeeRef",10,false,true),
                                          new ReportDataNode(6, "Payment Account", "AccountRef",12,false,true),
                                          new ReportDataNode(7, "Ref#", "RefNo",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(8, "Amount", "Amount",10,true,true),

                                     };

                                 // Cost center statement layout: nine nodes. Account Name and
                                 // Reference both carry 5; Details, Debit, Credit and Balance all
                                 // carry 7; nothing carries 4. Debit, Credit and Balance pass true
                                 // as the first boolean, and only Details sets DefaultVisibility
                                 // to false.
                                 case PelbeVanReports.CostCenterStatement:
                                     return new List<ReportDataNode>
                        {

                                          new ReportDataNode(2, "ID", "Idd",5,false,true),
                                          new ReportDataNode(3, "Date", "CostDate",11,false,true),

                                          new ReportDataNode(5, "Account Name", "AccountName",10,false,true),
                                          new ReportDataNode(5, "Reference", "Reference",10,false,true),
                                      new ReportDataNode(6, "Narration", "Narration",10,false,true),
                                      new ReportDataNode(7, "Details", "Details",10,false,true){DefaultVisibility = false},
                                      new ReportDataNode(7,"Debit", "Debit",8,true,true) ,
                                      new ReportDataNode(7,"Credit", "Credit",8,true,true) ,
                                      new ReportDataNode(7,"Balance", "Balance",10,true,true) ,
                                     };

                                 // Cheque report. PelbeVan ID, reference and beneficiary are
                                 // hidden by default. Amount and Days carry the totals flag.
                                 case PelbeVanReports.ChequeReport:
                                             // Nine nodes. PelbeVan ID and Reference both carry 5,
                                             // and nothing carries 4. Entry Date and Cheque Date
                                             // are the two date columns, and Days binds a field of
                                             // the same name.
                                             return new List<ReportDataNode>
                        {
                                                  new ReportDataNode(2, "Entry Date", "EntryDate",11,false,true),
                                          new ReportDataNode(3, "Cheque Date", "ChequeDate",11,false,true),

                                          new ReportDataNode(5, "PelbeVan ID", "SincAID",10,false,true){DefaultVisibility = false},
                                          new ReportDataNode(5, "Reference", "Reference",10,false,true){DefaultVisibility = false},
                                      new ReportDataNode(6, "Narration", "Narration",10,false,true),
                                      new ReportDataNode(7, "Bank", "Bank",10,false,true),
                                      new ReportDataNode(8, "Beneficiary", "Beneficiary",10,true,true){DefaultVisibility = false},
                                      new ReportDataNode(9,"Amount","Amount" ,10,true,true) ,
                                      new ReportDataNode(10,"Days","Days" ,10,true,true) ,



                        };
                // Account group statement layout: eight columns numbered 1 to 8. Three grouping
                // levels, MainHead, MainGroup and MainSubGroup, come before AccName. Opening bal,
                // Debit, Credit and Closing Balance pass true as the first boolean, and Debit and
                // Credit bind upper-case DEBIT and CREDIT.
                case PelbeVanReports.AccountGroupStatement:
                    return new List<ReportDataNode>
                        {
                            new ReportDataNode(1,"Main Head","MainHead",10,false,true),
                            new ReportDataNode(2,"Main Group","MainGroup",10,false,true),
                            new ReportDataNode(3,"Sub Group","MainSubGroup",10,false,true),
                                   new ReportDataNode(4,"Account Name","AccName" ,10,false,true ),
                                   new ReportDataNode(5,"Opening bal","openingbal" ,10,true,true ),
                                   new ReportDataNode(6,"Debit","DEBIT"  ,10,true,true) ,
                                   new ReportDataNode(7,"Credit","CREDIT" ,10,true,true ),
                                   new ReportDataNode(8,"Closing Balance","ClosingBalance",10,true,true)
                        };

                // Account transaction layout: seven columns numbered 1 to 7. Reference binds Ref,
                // and only Narration sets DefaultVisibility to false. Debit and Credit pass true
                // as the first boolean. There is no Balance column, unlike in the account
                // statement.
                case PelbeVanReports.AccountTransactionReport:
                    return new List<ReportDataNode>
                        {
                                      new ReportDataNode(1, "Date", "Date",11,false,true),
                                 new ReportDataNode(2, "Mode", "Mode",10,false,true) ,
                                          new ReportDataNode(3, "Name", "Name",10,false,true),
                                           new ReportDataNode(4, "Reference", "Ref",10,false,true),
                                             new ReportDataNode(5, "Narration", "Narration",10,false,true){DefaultVisibility = false},
                                             new ReportDataNode(6, "Debit", "Debit",10,true,true),
                                      new ReportDataNode(7, "Credit", "Credit",10,true,true) ,

                                 };
                                 // Day book layout: five columns that all carry the leading number
                                 // 1, so only their list order tells them apart. Voucher Type
                                 // binds Ref. Debit and Credit pass true as the first boolean.
                                 case PelbeVanReports.DayBook:
                                     return new List<ReportDataNode>
                        {

                                          new ReportDataNode(1, "Date", "Date",11,false,true),

                                     new ReportDataNode(1, "Description", "Description",10,false,true),
                                 new ReportDataNode(1, "Voucher Type", "Ref",10,false,true),

                                     new ReportDataNode(1, "Debit", "Debit",10,true,true),
                                      new ReportDataNode(1, "Credit", "Credit",10,true,true),

                 };

                // Financier layout: 28 columns numbered 1 to 28 in order. Eighteen set
                // DefaultVisibility to false. The ten without it are SlNo, InvoiceNo, InvoiceDate,
                // Customer, ClosingTime, Bal, SubTotal, Taxamd, RoundOff and Total. Every node
                // passes false as the first boolean, and most headings repeat their field names,
                // such as Financeamount and TenderCash.
                case PelbeVanReports.financierReport:
                                             return new List<ReportDataNode>
                        {
                                                 new ReportDataNode(1, "SlNo", "SlNo",5,false,true),
                                          new ReportDataNode(2, "InvoiceNo", "InvoiceNo",6,false,true),
                                          new ReportDataNode(3, "OrderDate", "OrderDate",11,false,true){DefaultVisibility=false},
                                          new ReportDataNode(4, "InvoiceDate", "InvoiceDate",11,false,true),

                                          new ReportDataNode(5, "Customer", "Customer",10,false,true),
                                          new ReportDataNode(6, "Time", "Time",5,false,true){DefaultVisibility=false},

                                          new ReportDataNode(7, "Financeamount", "Financeamount",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(8, "Financename", "Financename",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(9, "Mode", "Mode",5,false,true){DefaultVisibility=false},
                                          new ReportDataNode(10, "Table", "Table",5,false,true){DefaultVisibility=false},
                                          new ReportDataNode(11, "ClosingTime", "ClosingTime",8,false,true),
                                          new ReportDataNode(12, "Method", "Method",5,false,true){DefaultVisibility=false},
                                          new ReportDataNode(13, "Ccc", "Ccc",5,false,true){DefaultVisibility=false},
                                          new ReportDataNode(14, "TenderCash", "TenderCash",6,false,true){DefaultVisibility=false},
                                          new ReportDataNode(15, "UPI", "UPI",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(16, "Card", "Card",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(17, "Due", "Due",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(18, "Wallet", "Wallet",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(19, "Bal", "Bal",8,false,true),
                                          new ReportDataNode(20, "Discount", "Discount",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(21, "SubTotal", "SubTotal",8,false,true),

                                          new ReportDataNode(22, "Taxamd", "Taxamd",8,false,true),


                                          new ReportDataNode(23, "AgentCommission", "AgentCommission",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(24, "AdvanceAmount", "AdvanceAmount",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(25, "RoundOff", "RoundOff",5,false,true),
                                          new ReportDataNode(26, "Total", "Total",10,false,true),
                                          new ReportDataNode(27, "FreightCharge", "FreightCharge",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(28, "TotalWithFreight", "TotalWithFreight",10,false,true){DefaultVisibility=false},



                                      };
                                 // Items list layout: 19 columns numbered 3 and then 5 to 22. As
                                 // in the stock layout, HSN binds NameAli. Unit binds Quantityin,
                                 // and Tax% binds VAT. OPrice and WPrice bind SellingPrice1 and
                                 // SellingPrice2.
                                 case PelbeVanReports.ItemsList:
                                     // PartNo reads the dotted moredetails.StockDetails.Part,
                                     // where the stock layout reads Part directly. Seven nodes set
                                     // DefaultVisibility to false: Description, Company, Brand,
                                     // Size, PartNo, OPrice and WPrice.
                                     return new List<ReportDataNode>
                        {

                                          new ReportDataNode(3, "Item ID", "UID",8,false,true),
                                          new ReportDataNode(5, "Name", "Name",15,false,true),
                                          new ReportDataNode(6, "Code", "code",8,false,true),
                                      new ReportDataNode(7, "HSN", "NameAli",8,false,true),
                                      new ReportDataNode(8, "Supplier", "Supplier",10,true,true),
                                      new ReportDataNode(9, "Description", "Description",10,false,true){DefaultVisibility=false},
                                      new ReportDataNode(10, "Category", "Category",10,false,true),
                                      new ReportDataNode(11, "Company", "company",10,false,true){DefaultVisibility=false},
                                        new ReportDataNode(12, "Brand", "Brand",10,false,true){DefaultVisibility=false},
                                   new ReportDataNode(13, "MRP", "MRP",10,true,true) ,
                                      new ReportDataNode(14, "Size", "size",10,false,true){DefaultVisibility=false},
                                      new ReportDataNode(15, "Unit", "Quantityin",10,false,true),
                                      new ReportDataNode(16, "PartNo", "moredetails.StockDetails.Part",10,false,true){DefaultVisibility=false},
                                       new ReportDataNode(17, "Tax%", "VAT",5,true,true),

                                       new ReportDataNode(18, "Buying Price", "BuyingPrice",10,true,true),
                                       new ReportDataNode(19, "Avg Cost", "PurchaseAvgCost",10,true,true),

                                           new ReportDataNode(20, "Selling Price", "SellingPrice",10,true,true),
                                           new ReportDataNode(21, "OPrice", "SellingPrice1",10 ,true,true ){DefaultVisibility=false},
                                      new ReportDataNode(22, "WPrice", "SellingPrice2",10,true,true){DefaultVisibility=false},

                                     };


                                 // Child list layout: 13 columns numbered 1 to 13. Parent UID and
                                 // Parent Name read top-level fields, and every other field string
                                 // starts with Child. Qty, Tax% and all four price columns pass
                                 // true as the first boolean. Size, Alias, Selling (Inc Tax) and
                                 // Wholesale set DefaultVisibility to false.
                                 case PelbeVanReports.ChildList:
                                             return new List<ReportDataNode>
                        {

                               new ReportDataNode(1, "Parent UID", "ParentUid",8,false,true),
                               new ReportDataNode(2, "Parent Name", "ParentName",18,false,true),
                               new ReportDataNode(3, "Child Name", "Child.Name",18,false,true),
                               new ReportDataNode(4, "Barcode", "Child.Code",12,false,true),
                               new ReportDataNode(5, "Qty", "Child.qty",8,true,true),
                               new ReportDataNode(6, "Unit", "Child.qtyin",8,false,true),
                               new ReportDataNode(7, "Size", "Child.size",8,false,true){DefaultVisibility=false},
                               new ReportDataNode(8, "Alias", "Child.Alias",10,false,true){DefaultVisibility=false},

                               new ReportDataNode(9, "Tax%", "Child.tax",6,true,true),

                               new ReportDataNode(10, "Selling Price", "Child.price",10,true,true),
                               new ReportDataNode(11, "Selling (Inc Tax)", "Child.PriceWithTax",12,true,true){DefaultVisibility=false},
                               new ReportDataNode(12, "Wholesale", "Child.price1",10,true,true){DefaultVisibility=false},
                               new ReportDataNode(13, "MRP", "Child.mrp",10,true,true),



                                     };
                // Item statement layout: ten columns numbered 3 and then 5 to 13. Loc From and Loc
                // To come before a separate Location column, which sets DefaultVisibility to
                // false. Stock In, Stock Out and Balance close the row, and every node passes
                // false as the first boolean.
                case PelbeVanReports.ItemSatement:
                    return new List<ReportDataNode>
                   {
                        new ReportDataNode(3, "Date", "StatementDate",11,false,true),
                        new ReportDataNode(5, "Type", "StatementType",10,false,true),
                        new ReportDataNode(6, "Particular", "StatementName",10,false,true),
                        new ReportDataNode(7, "Variant", "VName",10,false,true),
                        new ReportDataNode(8, "Loc From", "LocFrom",10,false,true),
                        new ReportDataNode(9, "Loc To", "LocTo",10,false,true),
                        new ReportDataNode(10, "Location", "Location",10,false,true){DefaultVisibility=false},
                        new ReportDataNode(11, "Stock In", "StockIn",10,false,true),
                        new ReportDataNode(12, "Stock Out", "StockOut",10,false,true),
                        new ReportDataNode(13, "Balance", "Balance",10,false,true),
                   };
                                 // Item history layout: seven columns numbered 3 and then 5 to 10.
                                 // Only Discount sets DefaultVisibility to false, and no node
                                 // passes true as the first boolean.
                                 case PelbeVanReports.ItemHistoryReport:
                                             return new List<ReportDataNode>
                        {


                               new ReportDataNode(3, "Date", "Date",11,false,true),
                               new ReportDataNode(5, "Supplier", "Supplier",10,false,true),
                               new ReportDataNode(6, "InvoiceNo", "InvoiceNo",10,false,true),
                               new ReportDataNode(7, "Discount", "Discount",10,false,true){DefaultVisibility=false},
                               new ReportDataNode(8, "Type", "Type",10,false,true),

                               new ReportDataNode(9, "Qty", "Qty",6,false,true),

                               new ReportDataNode(10, "Price", "Price",10,false,true),



                                     };



                             // Stock adjustment layout: eight columns numbered 4, 6, 7, 9, 10, 14,
                             // 15 and 16. Quantity and all four price columns pass true as the
                             // first boolean. Total Selling Price binds RowTotalSellingPrice, and
                             // Total Buying Price binds TotalBuyingprice with a lower-case p.
                             case PelbeVanReports.StockAdjustmentReport:
                                 return new List<ReportDataNode>
                        {
                                          new ReportDataNode(4, "Date", "Date",11,false,true),
                                      new ReportDataNode(6, "Item Name", "Itemname",12,false,true),
                                                    new ReportDataNode(7, "UID", "Uid",8,false,true),
                                      new ReportDataNode(9, "Quantity", "Qty",6,true,true),
                                      new ReportDataNode(10, "Buying Price", "ItemBuyingPrice",10,true,true),
                                      new ReportDataNode(14, "Selling Price", "ItemSellingPrice",10,true,true),
                                      new ReportDataNode(15, "Total Buying Price", "TotalBuyingprice",12,true,true),
                                      new ReportDataNode(16, "Total Selling Price", "RowTotalSellingPrice",12,true,true),



                        };

                                 // Expiry layout: 12 columns numbered 3, 4 and then 6 to 15. Mfg.
                                 // Date and Exp. Date bind Mfgdate and Expdate, and Days closes
                                 // the row. Company and Brand set DefaultVisibility to false.
                                 // Selling Price is the only node that passes true as the first
                                 // boolean.
                                 case PelbeVanReports.ExpiryReport:
                                     return new List<ReportDataNode>
                        {
                                          new ReportDataNode(3, "Item ID", "UID",8,false,true),
                                                    new ReportDataNode(4, "Item Name", "Name",10,false,true),
                                      new ReportDataNode(6, "HSN Code", "Nameali",10,false,true),

                                      new ReportDataNode(7, "Code", "Code",8,false,true),
                                      new ReportDataNode(8, "Batch#", "BatchNo",8,false,true),

                                                            new ReportDataNode(9, "Company", "Company",10,false,true){DefaultVisibility=false},
                                      new ReportDataNode(10, "Brand", "Brand",10,false,true){DefaultVisibility=false},


                                      new ReportDataNode(11, "Selling Price", "Sellingprice",10,true,true),
                                      new ReportDataNode(12, "Mfg. Date", "Mfgdate",11,false,true),
                                      new ReportDataNode(13, "Exp. Date", "Expdate",11,false,true),
                                      new ReportDataNode(14, "Stock", "Stock",10,false,true),
                                      new ReportDataNode(15, "Days", "Days",10,false,true)



                                     };
                                 // Damage layout: 13 columns numbered 2 to 4 and then 6 to 15.
                                 // Buying Price binds BuyingPriceDummy, and Remarks reads the
                                 // dotted invModel.Remarks. Qty, Buying Price, Selling Price and
                                 // MRP pass true as the first boolean. Damage ID, Ref., Notes,
                                 // Supplier and Remarks set DefaultVisibility to false.
                                 case PelbeVanReports.DamageReport:
                                     return new List<ReportDataNode>
                        {

                                          new ReportDataNode(2, "#", "SlNo",5,false,true),
                                          new ReportDataNode(3, "Damage ID", "InvNo",5,false,true){DefaultVisibility=false},
                                          new ReportDataNode(4, "Date", "Date",11,false,true),

                                                                                    new ReportDataNode(6, "Item ID", "uid",8,false,true),
                        new ReportDataNode(7, "Item Name", "Itemname",15,false,true),
                                          new ReportDataNode(8, "Ref.", "Ref",8,false,true){DefaultVisibility=false},
                                          new ReportDataNode(9, "Notes", "Notes",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(10, "Supplier", "Supplier",10,false,true){DefaultVisibility=false},
                                          new ReportDataNode(11, "Qty", "Qty",6,true,true),
                                          new ReportDataNode(12, "Buying Price", "BuyingPriceDummy",10,true,true),
                                          new ReportDataNode(13, "Selling Price", "ItemSellingPrice",10,true,true),
                                          new ReportDataNode(14, "MRP", "MRP",10,true,true),
                                            new ReportDataNode(15, "Remarks", "invModel.Remarks",10,false,true){DefaultVisibility=false}
                                     };

                                 // Disabled items layout: 18 columns numbered 1 to 18. Item
                                 // details come from dotted Item. fields such as Item.uidx,
                                 // Item.Name and Item.Category. SlNo, StockIn, StockOut,
                                 // CurrentStock, DisabledDate and DisabledBy are top-level.
                                 // Department binds Item.Category, and Category binds Item.main.
                                 case PelbeVanReports.DisabledItemsReport:
                                             // Every column from MRP through Current Stock passes
                                             // true as the first boolean. Code, Category, Sub
                                             // Category, Brand, MRP, Purchase Price and Selling
                                             // Price set DefaultVisibility to false, which leaves
                                             // Cost as the one price column without that setting.
                                             return new List<ReportDataNode>
                        {                                                              new ReportDataNode(1, "#", "SlNo", 4, false, true),
                            new ReportDataNode(2, "UID", "Item.uidx", 6, false, true),
                            new ReportDataNode(3, "Item Name", "Item.Name", 18, false, true),
                            new ReportDataNode(4, "Code", "Item.code", 8, false, true){DefaultVisibility=false},
                            new ReportDataNode(5, "Department", "Item.Category", 10, false, true),
                            new ReportDataNode(6, "Category", "Item.main", 10, false, true){DefaultVisibility=false},
                            new ReportDataNode(7, "Sub Category", "Item.sub", 10, false, true){DefaultVisibility=false},
                            new ReportDataNode(8, "Brand", "Item.Brand", 10, false, true){DefaultVisibility=false},
                            new ReportDataNode(9, "Unit", "Item.Quantityin", 6, false, true),
                            new ReportDataNode(10, "MRP", "Item.MRP", 10, true, true){DefaultVisibility=false},
                            new ReportDataNode(11, "Cost", "Item.cost", 10, true, true),
                            new ReportDataNode(12, "Purchase Price", "Item.BuyingPrice", 10, true, true){DefaultVisibility=false},
                            new ReportDataNode(13, "Selling Price", "Item.SellingPrice", 10, true, true){DefaultVisibility=false},
                            new ReportDataNode(14, "Stock In", "StockIn", 8, true, true),
                            new ReportDataNode(15, "Stock Out", "StockOut", 8, true, true),
                            new ReportDataNode(16, "Current Stock", "CurrentStock", 10, true, true),
                            new ReportDataNode(17, "Disabled Date", "DisabledDate", 16, false, true),
                            new ReportDataNode(18, "Disabled By", "DisabledBy", 12, false, true),
                            };

                                 // Dead stock layout: eight columns numbered 1 to 8. Stock, Unit
                                 // Cost and Tied-Up Value pass true as the first boolean. Last
                                 // Sold and Days Idle bind LastSoldDisplay and DaysIdleDisplay. No
                                 // node sets DefaultVisibility, and this method computes none of
                                 // the values.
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
                            new ReportDataNode(8, "Days Idle", "DaysIdleDisplay", 8, false, true)
                        };

                                 // Stock audit layout: 16 columns numbered 1 to 16. Lines,
                                 // Matched, Over, Short, Qty +, Qty - and Net Value pass true as
                                 // the first boolean. Started and Closed bind CreatedText and
                                 // ClosedText, and Short binds shortage.
                                 case PelbeVanReports.StockAuditReport:
                                             return new List<ReportDataNode>
                        {
                            new ReportDataNode(1,"#","SlNo",4,false,true),
                            new ReportDataNode(2,"Audit","auditNo",8,false,true),
                            new ReportDataNode(3,"Name","name",14,false,true),
                            new ReportDataNode(4,"Location","locationName",10,false,true),
                            new ReportDataNode(5,"Status","status",8,false,true),
                            new ReportDataNode(6,"Started","CreatedText",10,false,true),
                            new ReportDataNode(7,"By","createdBy",8,false,true),
                            new ReportDataNode(8,"Closed","ClosedText",10,false,true),
                            new ReportDataNode(9,"Lines","lineCount",6,true,true),
                            new ReportDataNode(10,"Matched","matched",6,true,true),
                            new ReportDataNode(11,"Over","over",6,true,true),
                            new ReportDataNode(12,"Short","shortage",6,true,true),
                            new ReportDataNode(13,"Qty +","qtyGain",7,true,true),
                            new ReportDataNode(14,"Qty -","qtyLoss",7,true,true),
                            new ReportDataNode(15,"Net Value","netValue",9,true,true),
                            new ReportDataNode(16,"Adjustment","adjustmentNo",9,false,true)
                        };

                                 // Pre-production layout: five columns numbered 2, 4, 5, 6 and 14.
                                 // Ingrediants binds Ingrediants_Serialized as spelled. Total Cost
                                 // reads the dotted ProductMore.production.totalBp and is the only
                                 // node that passes true as the first boolean.
                                 case PelbeVanReports.PreProductionReport:
                                     return new List<ReportDataNode>
                        {
                                           new ReportDataNode(2, "ID", "PrdId",5,false,true),
                                          new ReportDataNode(4, "Date", "date",11,false,true),
                                      new ReportDataNode(5, "Product", "prodname",15,false,true),
                                      new ReportDataNode(6, "Ingrediants", "Ingrediants_Serialized",10,false,true),
                                      new ReportDataNode(14, "Total Cost", "ProductMore.production.totalBp",10,true,true),


                                     };

                                 // Pre-production details layout: four columns numbered 2, 4, 6
                                 // and 14. Quantity (qty) and the heading 'Cost Cost', as written
                                 // and bound to TotalBp, pass true as the first boolean.
                                 case PelbeVanReports.PreProductionDetails:
                                     return new List<ReportDataNode>
                        {
                                          new ReportDataNode(2, "UID", "uid",5,false,true),
                                      new ReportDataNode(4, "Ingrediant", "name",10,false,true),
                                                                          new ReportDataNode(6, "Quantity", "qty",5,true,true),
                                      new ReportDataNode(14, "Cost Cost", "TotalBp",10,true,true),

                                  };

                                 // Reorder layout: four columns numbered 3, 5, 6 and 7, bound to
                                 // UID, Name, Stock and Reorderlevel. All pass false as the first
                                 // boolean, and none sets DefaultVisibility.
                                 case PelbeVanReports.ReorderReport:
                                             return new List<ReportDataNode>
                        {

                                           new ReportDataNode(3, "UID", "UID",10,false,true),

                                                                                    new ReportDataNode(5, "Name", "Name",10,false,true),
                                          new ReportDataNode(6, "Stock", "Stock",10,false,true),
                                                                                      new ReportDataNode(7, "Reorderlevel", "Reorderlevel",10,false,true),
                                  };

                                 // Purchase layout: 19 nodes. '#' and ID both carry 3, and
                                 // Freight, Paid Amt and G. Total all carry 19, so the numbers run
                                 // 3, 3, 4, 6 … 18, 19, 19, 19. Subtotal binds Total, while G.
                                 // Total binds GTotal.
                                 case PelbeVanReports.PurchaseReport:
                                             // Seven nodes set DefaultVisibility to false: Disc
                                             // Amount, Disc %, Reference, Roundoff, Tax %, AddOn
                                             // and Freight. The first boolean is true for
                                             // Subtotal, both discount columns, Roundoff, Tax %,
                                             // AddOn, Freight, Paid Amt and G. Total.
                                             return new List<ReportDataNode>
                        {
                                           new ReportDataNode(3, "#", "SlNo" ,10,false,true),
                                           new ReportDataNode(3, "ID", "InvNo",10,false,true),
                                          new ReportDataNode(4, "Date", "Date",11,false,true),

                                                                                    new ReportDataNode(6, "Bill #", "BillNo",8,false,true),
                                                                                                              new ReportDataNode(7, "Supplier", "Supplier",10,false,true),
                                      new ReportDataNode(8, "Tax #", "GST",5,false,true),
                                      new ReportDataNode(9, "Subtotal", "Total",10,true,true),
                                      new ReportDataNode(10, "Disc Amount", "Discount",8,true,true){DefaultVisibility=false},
                                          new ReportDataNode(11, "Disc %", "Disc",5,true,true){DefaultVisibility=false},
                                                                                      new ReportDataNode(12, "Reference", "Reference",10,false,true){DefaultVisibility=false},
                                                                                    new ReportDataNode(13, "Payment Mode", "PaymentMethod",10,false,true),
                                                                                    new ReportDataNode(14, "Roundoff", "Roundoff",5,true,true){DefaultVisibility=false},
                                                                                      new ReportDataNode(15, "Tax %", "Tax",5,true,true){DefaultVisibility=false},
                                                                                      new ReportDataNode(16, "Tax Amt", "TaxAmt",8,false,true),
                                                                                    new ReportDataNode(17, "Additional", "Additional",6,false,true),

                                                                                    new ReportDataNode(18, "AddOn", "AddOn",8,true,true){DefaultVisibility=false},

                                                                                    new ReportDataNode(19, "Freight", "Freight",8,true,true){DefaultVisibility=false},
                                                                                      new ReportDataNode(19, "Paid Amt", "PaidAmt",8,true,true),
                                      new ReportDataNode(19, "G. Total", "GTotal",8,true,true),

                                  };

                                 // Purchase detailed layout: 17 columns numbered 4 to 20. The item
                                 // fields are dotted under Item. (uidx, Name, NameAli). UOM reads
                                 // UnitOfMain.ToUQC, and Mfg. and Expiry read
                                 // InvDataMore.Batch.Mfg and InvDataMore.Batch.Exp.
                                 case PelbeVanReports.PurchaseDetailedReport:
                                     // Purchase price and tax per unit come before the batch
                                     // dates, followed by sales price, sales tax and MRP, and then
                                     // the two totals. Discount, Free, Mfg. and Expiry set
                                     // DefaultVisibility to false. Discount, both price pairs, MRP
                                     // and both totals pass true as the first boolean.
                                     return new List<ReportDataNode>
                        {

                                      new ReportDataNode(4, "Item ID", "Item.uidx",8,false,true),
                                          new ReportDataNode(5, "Name", "Item.Name",10,false,true),
                                          new ReportDataNode(6, "HSN", "Item.NameAli",8,false,true),
                                      new ReportDataNode(7, "Purchase Qty", "PurchaseQty",8,false,true),
                                      new ReportDataNode(8, "UOM", "UnitOfMain.ToUQC",5,false,true),

                                      new ReportDataNode(9, "Tax %", "PurchaseTax",5,false,true),
                                      new ReportDataNode(10, "Discount", "DiscountAmt",10,true,true){DefaultVisibility=false},
                                      new ReportDataNode(11, "Free", "FreeQty",5,false,true){DefaultVisibility=false},
                                           new ReportDataNode(12, "P. Price", "PurchaseWithoutTaxPerUnit",5,true,true),
                                      new ReportDataNode(13, "P. Tax Amt", "PurchaseTaxAmtxPerUnit",5,true,true),

                                      new ReportDataNode(14, "Mfg.", "InvDataMore.Batch.Mfg",11,false,true){DefaultVisibility=false},
                                      new ReportDataNode(15, "Expiry", "InvDataMore.Batch.Exp",11,false,true){DefaultVisibility=false},


                                      new ReportDataNode(16, "S. Price", "SalesWithTaxPerUnit",8,true,true),
                                      new ReportDataNode(17, "S. Tax Amt", "SalesTaxAmtPerUnit",8,true,true),
                                      new ReportDataNode(18, "MRP", "MRP",8,true,true),


                                          new ReportDataNode(19, "Total Purchase", "TotalCostPerUnit",8,true,true),
                                      new ReportDataNode(20, "Total Sales", "TotalSalesWithTax",8,true,true),


                                  };

                                 // Purchase by item layout: eleven columns numbered 3 to 11, 15
                                 // and 17. Only ID sets DefaultVisibility to false. P. Price
                                 // (Bprice), S. Price and MRP (Mrp) pass true as the first
                                 // boolean.
                                 case PelbeVanReports.PurchaseByItemReport:
                                             return new List<ReportDataNode>
                        {
                                          new ReportDataNode(3, "#", "Slno" ,5,false,true),
                                          new ReportDataNode(4, "Date", "Date",11,false,true),
                                          new ReportDataNode(5, "ID", "ID",5,false,true){DefaultVisibility=false},
                                      new ReportDataNode(6, "UID", "UID",8,false,true),
                                                      new ReportDataNode(7, "Item Name", "ItemName",10,false,true),
                                                                                    new ReportDataNode(8, "Code", "Code",8,false,true),
                                                                                      new ReportDataNode(9, "Supplier", "Supplier",10,false,true),

                                      new ReportDataNode(10, "Qty", "Qty",5,false,true),
                                       new ReportDataNode(11, "P. Price", "Bprice",5,true,true),


                                      new ReportDataNode(15, "S. Price", "SellingPrice",8,true,true),

                                      new ReportDataNode(17, "MRP", "Mrp",6,true,true),
                                  };

                                 // Stock transfer layout: 14 columns numbered 3 to 8 and then 10
                                 // to 17. In/Out binds inout, and Location binds location. Unit
                                 // Price and Tax % read the dotted itemmore.bp and itemmore.tx.
                                 case PelbeVanReports.StockTransferReport:
                                             // Cost Price, Unit Price, Selling Price, MRP, Tax %
                                             // and Buying Total (bound to Taxable) pass true as
                                             // the first boolean. No node sets DefaultVisibility.
                                             return new List<ReportDataNode>
                        {

                                           new ReportDataNode(3, "ID", "transferid",5,false,true),
                                          new ReportDataNode(4, "Date", "transferdate",11,false,true),

                                                                                    new ReportDataNode(5, "Item Name", "itemname",10,false,true),
                                                                                                              new ReportDataNode(6, "UID", "UID",8,false,true),
                                                                                    new ReportDataNode(7, "Location", "location",8,false,true),
                                                                                      new ReportDataNode(8, "In/Out", "inout",5,false,true),
                                          new ReportDataNode(10, "Qty", "quantity",5,false,true),
                                      new ReportDataNode(11, "Cost Price", "Cost",10,true,true),
                                      new ReportDataNode(12, "Unit Price", "itemmore.bp",10,true,true),
                                      new ReportDataNode(13, "Selling Price", "SellingPrice",10,true,true),
                                      new ReportDataNode(14, "MRP", "MRP",10,true,true),
                                      new ReportDataNode(15, "Tax %", "itemmore.tx",5,true,true),
                                                                                    new ReportDataNode(16, "Buying Total", "Taxable",8,true,true),

                                          new ReportDataNode(17, "Total", "GTotal",6,false,true),
                                   };

                                 // Purchase return layout: 14 nodes numbered from 3 up to 30 with
                                 // gaps. Apart from Narration, the field strings are lower case:
                                 // invNo, billNo, supplier, itemsQty, totalamount and so on.
                                 // Narration sets DefaultVisibility to true explicitly. The only
                                 // other node in this method that does so is CESS in the purchase
                                 // tax layout.
                                 case PelbeVanReports.PurchaseReturnReport:
                                             // Discount, Roundoff, Tax %, AddOn, Freight and
                                             // Additional set DefaultVisibility to false. All of
                                             // them, together with Subtotal and G. Total, pass
                                             // true as the first boolean.
                                             return new List<ReportDataNode>
                        {

                                           new ReportDataNode(3, "ID", "invNo",10,false,true),
                                          new ReportDataNode(4, "Date", "date",11,false,true),

                                                                                    new ReportDataNode(6, "Bill #", "billNo",8,false,true),
                                                                                                              new ReportDataNode(7, "Supplier", "supplier",10,false,true),
                                                     new ReportDataNode(8, "Qty", "itemsQty",5,false,true),
                                      new ReportDataNode(9, "Subtotal", "total",10,true,true),
                                      new ReportDataNode(10, "Discount", "discount",8,true,true){DefaultVisibility=false},

                                                                                    new ReportDataNode(14, "Roundoff", "roundoff",5,true,true){DefaultVisibility=false},
                                      new ReportDataNode(15, "Tax %", "tax",8,true,true){DefaultVisibility=false},

                                                                                    new ReportDataNode(18, "AddOn", "addOn",8,true,true){DefaultVisibility=false},
                                                                                    new ReportDataNode(19, "Freight", "freight",8,true,true){DefaultVisibility=false},
                                      new ReportDataNode(25, "Additional", "additional",8,true,true){DefaultVisibility=false},
                                                                                    new ReportDataNode(28, "Narration", "Narration",15,false,true){DefaultVisibility=true},
                                                                                      new ReportDataNode(30, "G. Total", "totalamount",8,true,true)


                                  };
                                 // Goods receipt note layout: nine columns numbered 3, 4, 6 to 10,
                                 // 14 and 15. Item Name reads the dotted _invetoryitem.Itemname.
                                 // Quantity (TQty), Tax Amt, MRP and Price pass true as the first
                                 // boolean and bind TotalTaxAmd, TotalMRP and TotalPrice.
                                 case PelbeVanReports.GoodsReceiptNote:
                                     return new List<ReportDataNode>
                        {
                                      new ReportDataNode(3, "#", "SerialNo",5,false,true),
                                      new ReportDataNode(4, "Date", "Date",11,false,true),

                                                                                    new ReportDataNode(6, "GRN ID", "InvId",8,false,true),
                        new ReportDataNode(7, "Supplier", "Supplier",10,false,true),
                                          new ReportDataNode(8, "Item Name", "_invetoryitem.Itemname",10,false,true),

                        new ReportDataNode(9, "Quantity", "TQty",5,true,true),
                                          new ReportDataNode(10, "Tax Amt", "TotalTaxAmd",8,true,true),
                                          new ReportDataNode(14, "MRP", "TotalMRP",8,true,true),
                                          new ReportDataNode(15, "Price", "TotalPrice",8,true,true)



                                     };



                                 // Purchase tax layout: 21 columns numbered 1 to 21. SGST, CGST
                                 // and IGST take ShowInReport from
                                 // PelbevanPref._govRules?.TaxTypeGSTIN, read on each call. When
                                 // _govRules is null, the null-conditional and ?? false give
                                 // false, so unlike the sales tax layout this case does not throw
                                 // on missing rules. When TaxTypeGSTIN is true, all three get
                                 // ShowInReport true.
                                 case PelbeVanReports.PurchaseTaxReport:
                                     // CESS binds Cessamount and sets DefaultVisibility to true
                                     // explicitly. Unit Of Measurement, Discount, FreightCharge
                                     // and TotalWithFreight set it to false. Total Tax binds
                                     // TotalGST, the same field string the sales tax layout uses.
                                     return new List<ReportDataNode>
                        {

                                                  new ReportDataNode(1, "Date", "Date",11,false,true),
                                              new ReportDataNode(2, "Inv Id", "InvId",8,false,true),
                                              new ReportDataNode(3, "BillNo", "BillNo",8,false,true),
                                              new ReportDataNode(4, "Supplier", "Supplier",10,false,true),

                                              new ReportDataNode(5, "Item Name", "ItemName",15,false,true),
                                              new ReportDataNode(6, "Item UID", "UID",10,false,true),
                                              new ReportDataNode(7, "HSN Code", "HSNCODE",8,false,true),
                                              new ReportDataNode(8, "Unit Of Measurement", "UnitOfMeasurement",5,false,true){DefaultVisibility=false},
                                              new ReportDataNode(9, "Quantity", "Quantity",5,false,true),
                                                  new ReportDataNode(10, "Tax No", "TaxNo",5,false,true),
                                              new ReportDataNode(11, "Discount", "Discount",5,false,true){DefaultVisibility=false},
                                          new ReportDataNode(12, "Tax Percent", "TaxPercent",5,false,true),
                                              new ReportDataNode(13, "Taxable", "Taxable",5,false,true),

                                       new ReportDataNode(14, "SGST", "SGST",5,true,true){ ShowInReport=PelbevanPref._govRules?.TaxTypeGSTIN ?? false},
                                                                                      new ReportDataNode(15, "CGST", "CGST",5,true,true){ ShowInReport=PelbevanPref._govRules?.TaxTypeGSTIN ?? false},
                                                                                      new ReportDataNode(16, "IGST", "IGST",5,true,true){ ShowInReport=PelbevanPref._govRules?.TaxTypeGSTIN ?? false},
                                             new ReportDataNode(17, "CESS", "Cessamount",6,true,true){DefaultVisibility=true},

                                                    new ReportDataNode(18, "Total Tax", "TotalGST",8,false,true),

                                               new ReportDataNode(19, "SubTotal", "SubTotal",8,false,true),

                                                new ReportDataNode(20, "FreightCharge", "FreightCharge",8,false,true){DefaultVisibility=false},


                                              new ReportDataNode(21, "TotalWithFreight", "TotalWithFreight",10,false,true){DefaultVisibility=false},



                                          };

                                 // Supplier list layout: ten columns numbered 4 to 7 and then 9 to
                                 // 14. Only SupplierEmail sets DefaultVisibility to false, and
                                 // only Opening Amount passes true as the first boolean. Tax #
                                 // binds GST.
                                 case PelbeVanReports.SupplierList:
                                             return new List<ReportDataNode>
                        {

                                          new ReportDataNode(4, "ID", "SupplierId",5,false,true),
                                          new ReportDataNode(5, "Name", "Supplier",10,false,true),
                                          new ReportDataNode(6, "ShopName", "ShopName",10,false,true),
                                          new ReportDataNode(7, "ShopAddress", "ShopAddress",10,false,true),
                        new ReportDataNode(9, "Mobile", "SupplierMob",8,false,true),
                                          new ReportDataNode(10, "SupplierEmail", "SupplierEmail",10,false,true){DefaultVisibility=false},

                                          new ReportDataNode(11, "Tax #", "GST",10,false,true),
                                          new ReportDataNode(12, "Opening Amount", "Opening",8,true,true),
                                          new ReportDataNode(13, "Detail", "Detail",5,false,true),
                                      new ReportDataNode(14, "Status", "status",6,false,true),




                                     };

                                 // Purchase order layout: six columns numbered 4 to 7, 9 and 10.
                                 // Total Qty, Total Buying Price and Total Selling Price (TSP)
                                 // pass true as the first boolean. Total Buying Price binds
                                 // totalSumRound, the same field string the booking layout uses
                                 // for G. Total.
                                 case PelbeVanReports.PurchaseOrderReport:
                                     return new List<ReportDataNode>
                        {
                                          new ReportDataNode(4, "Date", "Date",11,false,true),

                                                                                    new ReportDataNode(5, "InvId", "InvId",8,false,true),
                        new ReportDataNode(6, "Supplier", "Supplier",10,false,true),
                        new ReportDataNode(7, "Total Qty", "TotalQty",5,true,true),

                        new ReportDataNode(9, "Total Buying Price", "totalSumRound",10,true,true),
                                          new ReportDataNode(10, "Total Selling Price", "TSP",10,true,true),

                                     };

                                 // Weighing machine export layout: four columns numbered 3, 5, 6
                                 // and 7 (PLU, Item ID, Name, Price). Price binds SellingPriceWtax
                                 // and is the only node that passes true as the first boolean.
                                 // Name uses 20 as its integer.
                                 case PelbeVanReports.ExportToWeighMachine:
                                     return new List<ReportDataNode>
                        {
                            new ReportDataNode(3, "PLU", "plu",10,false,true),
                            new ReportDataNode(5, "Item ID", "UID",10,false,true),
                            new ReportDataNode(6, "Name", "Name",20,false,true),
                            new ReportDataNode(7, "Price", "SellingPriceWtax",15,true,true)
                        };


                                 // Cancelled item layout: twelve columns numbered 1 to 12. Sales
                                 // Count, Cancelled Qty, Current Qty and User bind
                                 // Display-prefixed fields. Sales Count, Cancelled Qty, Current
                                 // Qty, Price and Tax % pass true as the first boolean. No node
                                 // sets DefaultVisibility.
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


                            }

            // Reached only when no case matches: a PelbeVanReports member with no case above, or
            // an integer cast to the enum that names no member. The caller gets an empty list, not
            // null, so a loop over the result runs zero times instead of throwing.
            return new List<ReportDataNode>();
        }




    }
}
