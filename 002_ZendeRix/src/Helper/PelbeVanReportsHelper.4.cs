/*
 * Builds the inputs for several sales and subscription report exports and passes them to
 * RunReportExportSingle. Each method does the same steps: it picks a column layout, maps the
 * view-model's rows into generic row nodes with ReportRowMapper.MapModelsToRows, builds footer
 * totals, and passes these on together with a title and a date-range string. The layout is either
 * assembled in code from the sales-tax toggles or taken from GetDefaultColumns. Only the sales tax
 * report adjusts and passes report settings; the others pass null. Two methods reshape rows before
 * mapping: the invoice-based return report splits tax-inclusive line totals into goods value and
 * tax, and the cancelled-items report flattens cancelled items across orders and numbers them.
 */
using ClosedXML.Excel;
using Microsoft.VisualBasic;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Data;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using static ZendeRix.Constants;
using static ZendeRix.VM.Core.ProductReceivedListVM;
using static ZendeRix.VM.Services.SubscriptionReportVM;
using static ZendeRix.VM.Settings.StockLedgerVM;
using static ZendeRix.VM.Stock.StockInReportVM;
using Sales = ZendeRix.VM.Sales;
using Services = ZendeRix.VM.Services;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        /// <summary>
        /// Chooses one column layout from the search toggles, maps the rows, and builds the footer
        /// in a VAT or a GST form. Before exporting, it patches the header titles and the TotalTax
        /// column on the current report settings so they match the VAT/GST mode.
        /// </summary>
        private static void SalesTaxReport(Sales.SalesTaxReportVM VM, ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            var reportname = "Sales Tax Report";
            // In .NET custom formats the "/" is the current culture's date separator, so the text
            // follows the culture rather than always showing a slash.
            var daterange = $"{VM.searchmodel.DateFrom:dd/MM/yyyy} to {VM.searchmodel.DateTo:dd/MM/yyyy}";

            // --- dynamic columns based on toggles ---

            List<Models.ReportDataNode> cols = new List<Models.ReportDataNode>();
            // The toggles are tested in a fixed order: AllBool, InvoiceBool, ItemBool, HsnBool,
            // then DateBool. Only the first one that is set takes effect. If none is set, cols
            // stays as the empty list and is passed as is to the mapper.
            if (VM.searchmodel.AllBool)
            {
                // The full layout has 14 fixed columns. Adding the tax columns and the four total
                // columns below gives 19 columns in VAT mode (one VAT column) and 21 in GST mode
                // (three split columns).
                cols = new List<Models.ReportDataNode>()
                {
                    new Models.ReportDataNode(1,"Date","Date",5,false,true),
                    new Models.ReportDataNode(2,"InvoiceNo","InvoiceNo",5,false,true),
                    new Models.ReportDataNode(3,"Item","Item",10,false,true),
                    new Models.ReportDataNode(4,"Hsn Code","HSNCode",10,false,true),
                    new Models.ReportDataNode(5,"Unit of Measurement","Unit",5,false,true),
                    new Models.ReportDataNode(6,"Quantity","Qty",5,false,true),
                    new Models.ReportDataNode(7,"Unit Rate","UnitRate",5,false,true),
                    new Models.ReportDataNode(8,"Cess","Cess",5,false,true),
                    new Models.ReportDataNode(9,"Discount","Discount",5,false,true),
                    new Models.ReportDataNode(10,"PlaceofSupply","PlaceofSupply",10,false,true),
                    new Models.ReportDataNode(11,"Customer","Customer",10,false,true),
                    new Models.ReportDataNode(12,VM.TaxRegistrationNumberLabel ,"GstNo",10,false,true),
                    new Models.ReportDataNode(13,VM.searchmodel.VatCheck ? "VAT %" : "GST","Gst",5,false,true),
                    new Models.ReportDataNode(14,"TaxableValue","TaxableValue",5,true,true)
                };
                // In VAT mode a single "VAT" header replaces the IGST/CGST/SGST split, but it is
                // still bound to the TotalGST property. The model therefore carries the VAT amount
                // in that field.
                if (VM.searchmodel.VatCheck)
                {
                    cols.Add(new Models.ReportDataNode(15, "VAT", "TotalGST", 5, false, true));
                }
                else
                {
                    cols.Add(new Models.ReportDataNode(15, "IGST", "IGST", 5, true, true));
                    cols.Add(new Models.ReportDataNode(16, "CGST", "CGST", 5, true, true));
                    cols.Add(new Models.ReportDataNode(17, "SGST", "SGST", 5, true, true));
                }
                // The last tax column changes both its header and its bound property with the
                // mode: in VAT mode it reads TotalTax, otherwise TotalGST.
                cols.Add(new Models.ReportDataNode(18, VM.searchmodel.VatCheck ? "TOTAL TAX" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax":"TotalGST", 5, true, true));
                cols.Add(new Models.ReportDataNode(19, "SubTotal", "SubTotal", 5, true, true));
                cols.Add(new Models.ReportDataNode(20, "FreightCharge", "FreightCharge", 5, true, true));
                cols.Add(new Models.ReportDataNode(21, "GrandTotal", "GrandTotal", 5, true, true));
            }
            else if (VM.searchmodel.InvoiceBool)
            {
                // Invoice-level layout without item, unit and rate columns. The list order does
                // not follow the numbering; for example, Quantity (6) and Cess (8) come before Hsn
                // Code (4). This gives 15 columns under VAT and 17 under GST.
                cols = new List<Models.ReportDataNode>()
                {
                    new Models.ReportDataNode(1,"Date","Date",5,false,true),
                    new Models.ReportDataNode(2,"InvoiceNo","InvoiceNo",5,false,true),
                    new Models.ReportDataNode(6,"Quantity","Qty",5,false,true),
                    new Models.ReportDataNode(8,"Cess","Cess",5,false,true),
                    new Models.ReportDataNode(4,"Hsn Code","HSNCode",10,false,true),
                    new Models.ReportDataNode(9,"Discount","Discount",5,true,true),
                    new Models.ReportDataNode(10,"PlaceofSupply","PlaceofSupply",10,false,true),
                    new Models.ReportDataNode(11,"Customer","Customer",10,false,true),
                    new Models.ReportDataNode(12,VM.TaxRegistrationNumberLabel ,"GstNo",10,false,true),
                    new Models.ReportDataNode(14,"TaxableValue","TaxableValue",5,true,true)
                };
                // Same VAT/GST switch as the full layout, except that here the VAT column is
                // created with its fifth argument set to true.
                if (VM.searchmodel.VatCheck)
                {
                    cols.Add(new Models.ReportDataNode(15, "VAT", "TotalGST", 5, true, true));
                }
                else
                {
                    cols.Add(new Models.ReportDataNode(15, "IGST", "IGST", 5, true, true));
                    cols.Add(new Models.ReportDataNode(16, "CGST", "CGST", 5, true, true));
                    cols.Add(new Models.ReportDataNode(17, "SGST", "SGST", 5, true, true));
                }
                cols.Add(new Models.ReportDataNode(18, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
                cols.Add(new Models.ReportDataNode(19, "SubTotal", "SubTotal", 5, true, true));
                cols.Add(new Models.ReportDataNode(20, "FreightCharge", "FreightCharge", 5, true, true));
                cols.Add(new Models.ReportDataNode(21, "GrandTotal", "GrandTotal", 5, true, true));
            }
            else if (VM.searchmodel.ItemBool)
            {
                // Item-level layout with no date or invoice number. It has 14 columns under VAT
                // and 16 under GST. FreightCharge is not added in this branch.
                cols = new List<Models.ReportDataNode>()
                {
                    new Models.ReportDataNode(3,"Item","Item",10,false,true),
                    new Models.ReportDataNode(4,"Hsn Code","HSNCode",10,false,true),
                    new Models.ReportDataNode(5,"Unit of Measurement","Unit",5,false,true),
                    new Models.ReportDataNode(6,"Quantity","Qty",5,false,true),
                    new Models.ReportDataNode(8,"Cess","Cess",5,true,true),
                    new Models.ReportDataNode(9,"Discount","Discount",5,true,true),
                    new Models.ReportDataNode(10,"PlaceofSupply","PlaceofSupply",10,false,true),
                    new Models.ReportDataNode(11,"Customer","Customer",10,false,true),
                    new Models.ReportDataNode(12,VM.searchmodel.VatCheck ? "VAT %" : "GST","Gst",5,false,true),
                    new Models.ReportDataNode(13,"TaxableValue","TaxableValue",5,true,true)
                };
                if (VM.searchmodel.VatCheck)
                {
                    cols.Add(new Models.ReportDataNode(14, "VAT", "TotalGST", 5, false, true));
                }
                else
                {
                    cols.Add(new Models.ReportDataNode(14, "IGST", "IGST", 5, true, true));
                    cols.Add(new Models.ReportDataNode(15, "CGST", "CGST", 5, true, true));
                    cols.Add(new Models.ReportDataNode(16, "SGST", "SGST", 5, true, true));
                }
                cols.Add(new Models.ReportDataNode(17, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
                cols.Add(new Models.ReportDataNode(18, "SubTotal", "SubTotal", 5, true, true));
                cols.Add(new Models.ReportDataNode(20, "GrandTotal", "GrandTotal", 5, true, true));
            }
            else if (VM.searchmodel.HsnBool)
            {
                // HSN-level layout starting from the HSN code. It has 13 columns under VAT and 15
                // under GST. FreightCharge is not added, and SubTotal and GrandTotal are created
                // with their fifth argument false.
                cols = new List<Models.ReportDataNode>()
                {
                    new Models.ReportDataNode(4,"Hsn Code","HSNCode",10,false,true),
                    new Models.ReportDataNode(5,"Unit of Measurement","Unit",5,false,true),
                    new Models.ReportDataNode(6,"Quantity","Qty",5,false,true),
                    new Models.ReportDataNode(8,"Cess","Cess",5,true,true),
                    new Models.ReportDataNode(9,"Discount","Discount",5,true,true),
                    new Models.ReportDataNode(10,"PlaceofSupply","PlaceofSupply",10,false,true),
                    new Models.ReportDataNode(11,"Customer","Customer",10,false,true),
                    new Models.ReportDataNode(13,VM.searchmodel.VatCheck ? "VAT %" : "GST","Gst",5,true,true),
                    new Models.ReportDataNode(14,"TaxableValue","TaxableValue",5,true,true)
                };
                if (VM.searchmodel.VatCheck)
                {
                    cols.Add(new Models.ReportDataNode(15, "VAT", "TotalGST", 5, false, true));
                }
                else
                {
                    cols.Add(new Models.ReportDataNode(15, "IGST", "IGST", 5, true, true));
                    cols.Add(new Models.ReportDataNode(16, "CGST", "CGST", 5, true, true));
                    cols.Add(new Models.ReportDataNode(17, "SGST", "SGST", 5, true, true));
                }
                cols.Add(new Models.ReportDataNode(18,VM.searchmodel.VatCheck ? "Total Tax" :  "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
                cols.Add(new Models.ReportDataNode(19, "SubTotal", "SubTotal", 5,false,true));
                cols.Add(new Models.ReportDataNode(21, "GrandTotal", "GrandTotal", 5, false, true));
            }
            else if (VM.searchmodel.DateBool)
            {
                // Date-level layout: six fixed columns, then tax columns, Total Tax/TotalGST and
                // SubTotal. That makes 9 columns under VAT and 11 under GST, with no GrandTotal or
                // FreightCharge.
                cols = new List<Models.ReportDataNode>()
                {
                    new Models.ReportDataNode(1,"Date","Date",5,false,true),
                    new Models.ReportDataNode(6,"Quantity","Qty",5,false,true),
                    new Models.ReportDataNode(8,"Cess","Cess",5,true,true),
                    new Models.ReportDataNode(9,"Discount","Discount",5,true,true),
                    new Models.ReportDataNode(10,"PlaceofSupply","PlaceofSupply",10,false,true),
                    new Models.ReportDataNode(14,"TaxableValue","TaxableValue",5,true,true)
                };
                if (VM.searchmodel.VatCheck)
                {
                    cols.Add(new Models.ReportDataNode(15, "VAT", "TotalGST", 5, true, true));
                }
                else
                {
                    cols.Add(new Models.ReportDataNode(15, "IGST", "IGST", 5, true, true));
                    cols.Add(new Models.ReportDataNode(16, "CGST", "CGST", 5, true, true));
                    cols.Add(new Models.ReportDataNode(17, "SGST", "SGST", 5, true, true));
                }
                cols.Add(new Models.ReportDataNode(18, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
                cols.Add(new Models.ReportDataNode(19, "SubTotal", "SubTotal", 5, true, true));
            }

            // ✅ Map to generic nodes
            List<Models.ReportDataNode> dataSource =
                ReportRowMapper.MapModelsToRows(VM.SalesTaxReportMainList, cols);

            // Footer amounts are rounded to the currency's decimal count from the runtime
            // preferences before being turned into text. With two decimals, 1234.5678 becomes
            // "1234.57".
            var footerNodes = new List<Models.ReportFooterNode>
            {
                new Models.ReportFooterNode("Taxable", Math.Round(VM.TaxableValue, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
            };

            // VAT mode gives a flat footer of VAT, Total CESS and Total Tax. GST mode gives a
            // "Total GST" entry with IGST, SGST and CGST nested as children, then Total CESS.
            if (VM.searchmodel.VatCheck)
            {
                footerNodes.Add(new Models.ReportFooterNode("VAT", Math.Round(VM.TotalGST, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));
                footerNodes.Add(new Models.ReportFooterNode("Total CESS", Math.Round(VM.TotalCess, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));
                footerNodes.Add(new Models.ReportFooterNode("Total Tax", Math.Round(VM.TotalSumTax, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));
            }
            else
            {
                footerNodes.Add(new Models.ReportFooterNode()
                {
                    Title = "Total GST",
                    Value = Math.Round(VM.TotalGST, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),
                    Children = new List<Models.ReportFooterNode>
                    {
                        new Models.ReportFooterNode("IGST", Math.Round(VM.TotalIGST, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new Models.ReportFooterNode("SGST", Math.Round(VM.TotalSGST, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                        new Models.ReportFooterNode("CGST", Math.Round(VM.TotalCGST, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                    }
                });
                footerNodes.Add(new Models.ReportFooterNode("Total CESS", Math.Round(VM.TotalCess, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));
            }
            // These three entries are appended in both modes, so Subtotal, Freight Charge and
            // Grand Total always close the footer. Only Grand Total gets the extra true argument.
            footerNodes.Add(new Models.ReportFooterNode("Subtotal", Math.Round(VM.SubTotal, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));
            footerNodes.Add(new Models.ReportFooterNode("Freight Charge", Math.Round(VM.SumFreightCharge, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));
            footerNodes.Add(new Models.ReportFooterNode("Grand Total", Math.Round(VM.GrandTotal, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),true));

            // A settings object already held in _currentSettings wins; GetCurrentSettings is only
            // called when that field is null. The changes below are made on that object itself, so
            // they remain on it after this call.
            var settings = _currentSettings ?? GetCurrentSettings(selectedReportType);
            if (settings != null)
            {
                // Ensures there is a column list to search and append to, so the lookups below
                // never run against null.
                settings.Columns = settings.Columns ?? new List<Models.ReportDataNode>();

                // Columns are matched by their bound property name (Value), not by title. Only the
                // first match is changed if a name appears more than once.
                var taxCol = settings.Columns.FirstOrDefault(c => c.Value == "TotalTax");
                if (taxCol == null)
                {
                    // The added column takes position 18, the same number the built-in layouts
                    // give their total tax column.
                    taxCol = new Models.ReportDataNode(18, "Total Tax", "TotalTax", 5, false, true);
                    settings.Columns.Add(taxCol); // template doesn't contain it, so hidden by default
                }

                // In VAT mode the TotalTax column is forced visible and the Gst and TotalGST
                // columns are retitled to their VAT names. The titles match the ones used in the
                // cols layouts above.
                if (VM.searchmodel.VatCheck)
                {
                    taxCol.IsVisible = true;        // explicitly show
                    taxCol.Title = "Total Tax";

                    var gstCol = settings.Columns.FirstOrDefault(c => c.Value == "Gst");
                    if (gstCol != null) gstCol.Title = "VAT %";

                    var totalGstCol = settings.Columns.FirstOrDefault(c => c.Value == "TotalGST");
                    if (totalGstCol != null) totalGstCol.Title = "VAT";
                }
                else
                {
                    // In GST mode only the two titles are reset; taxCol.IsVisible is left as it
                    // is. The rate header becomes "GST %" here, while the cols layouts use "GST".
                    var gstCol = settings.Columns.FirstOrDefault(c => c.Value == "Gst");
                    if (gstCol != null) gstCol.Title = "GST %";

                    var totalGstCol = settings.Columns.FirstOrDefault(c => c.Value == "TotalGST");
                    if (totalGstCol != null) totalGstCol.Title = "TotalGST";
                }
            }

            // Both the locally built rows and the adjusted settings go to the shared exporter. If
            // settings could not be found, null is passed.
            RunReportExportSingle(extension, selectedReportType, reportname, daterange, dataSource, footerNodes, settings);
        }

        /// <summary>
        /// Exports customer group pricing rows using the default columns for the selected report
        /// type.
        /// </summary>
        private static void CustomerGroupPriceReport(Sales.CGPReportVM VM, ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            // With no view-model there is nothing to export, so no output is produced at all.
            if (VM == null) return;


            var reportname = "Customer Group Price Report";
            var daterange = $"{VM.Datefrom:dd/MM/yyyy} to {VM.Dateto:dd/MM/yyyy}";

            // ✅ These are the columns your SHARED window/renderer will show
            var columns = GetDefaultColumns(selectedReportType);

            // ✅ Map your report rows to generic rows
            var dataSource = ReportRowMapper.MapModelsToRows(VM.CustomerGroupList, columns);

            // Unlike the tax reports, these totals are not rounded to the currency decimals; each
            // value is shown with its own default ToString form.
            var footerNodes = new List<Models.ReportFooterNode>
            {
                new Models.ReportFooterNode("Total Qty",   VM.TotalQty.ToString()),
                new Models.ReportFooterNode("Total Rate",  VM.TotalRate.ToString()),
                new Models.ReportFooterNode("Total LR",    VM.TotalLR.ToString()),
                new Models.ReportFooterNode("Total Freight", VM.TotalFreight.ToString()),
                new Models.ReportFooterNode("Total Sales", VM.GrandTotal.ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, reportname, daterange, dataSource, footerNodes,null);
        }

        /// <summary>
        /// Exports discount rows with the default columns for the report type and a three-entry
        /// footer.
        /// </summary>
        private static void SalesDiscountReport(Sales.SaleDiscountReportVM VM, ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            var reportname = "Sale Discount Report";
            var daterange = $"{VM.DateFrom:dd/MM/yyyy} to {VM.DateTo:dd/MM/yyyy}";

            var columns = GetDefaultColumns(selectedReportType);

            var dataSource = ReportRowMapper.MapModelsToRows(VM.DiscountReportMainList, columns);

            // Invoice Count is the number of rows in DiscountReportMainList, so it matches the
            // number of mapped rows. Both money totals are rounded to currency decimals and passed
            // with the extra true flag.
            var footerNodes = new List<Models.ReportFooterNode>
            {
                new Models.ReportFooterNode("Invoice Count", VM.DiscountReportMainList.Count().ToString()),
                new Models.ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),true),
                new Models.ReportFooterNode("Total Sales",    Math.Round(VM.TotalSum, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),true)
            };

            RunReportExportSingle(extension, selectedReportType, reportname, daterange, dataSource, footerNodes,null);
        }

        /// <summary>
        /// This overload takes invoice data and flattens it into SingleReturn rows before mapping.
        /// </summary>
        private static void SalesReturnReport(Sales.InvoiceReportVM VM, ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            var reportname = "Sales Return Report";
            var daterange = $"{VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";

            // ✅ These are the columns your SHARED window/renderer will show
            var columns = GetDefaultColumns(selectedReportType);

            // Rows are collected in invoice order, with each invoice's items kept in their list
            // order.
            var returnList = new List<Sales.SalesReturnReportVM.SingleReturn>();

            // An invoice with items gives one row per item. An invoice whose item list is null or
            // empty gives a single summary row.
            foreach (Sales.InvoiceReportSingle items in VM.InvoiceReportMain)
            {
                if (items.InvoiceItemList != null && items.InvoiceItemList.Any())
                {
                    foreach(Sales.InvoiceReportSingle.InvoiceItemSingleModel item in items.InvoiceItemList)
                    {
                        var temp = new Sales.SalesReturnReportVM.SingleReturn();
                        temp.Invoiceno = items.InvoiceNo;
                        temp.Date = items.InvoiceDate.ToString("dd-MM-yyyy");
                        temp.CustomerName = items.Customer;
                        temp.Uid = item.ItemId;
                        temp.Item = item.ItemName;
                        // Each line total GTotal includes tax at rate Tax percent, so the tax is
                        // GTotal*Tax/(100+Tax) and the goods value is the rest. For GTotal 118 and
                        // Tax 18, tax = 118*18/118 = 18 and goods = 100. With Tax 0 the tax is 0
                        // and the goods value equals GTotal.
                        temp.Valueofgoods = Math.Round((item.GTotal - (item.GTotal*item.Tax)/(100+item.Tax)),Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString();
                        temp.Qty = item.ItemQty.ToString();
                        temp.Tax = item.Tax.ToString();
                        // The tax and the goods value are each rounded on their own, using the
                        // same currency decimal count as the Total below.
                        temp.Taxamd = Math.Round((item.GTotal * item.Tax) / (100 + item.Tax), Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString();
                        temp.Total = Math.Round(item.GTotal, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString();
                        returnList.Add(temp);
                    }
                }
                else
                {
                    // The summary row fills only invoice number, date, customer, tax and total.
                    // Item, quantity, rate and goods value are left unset, and its amounts are not
                    // rounded.
                    var temp = new Sales.SalesReturnReportVM.SingleReturn();
                    temp.Invoiceno = items.InvoiceNo;
                    temp.Date = items.InvoiceDate.ToString("dd-MM-yyyy");
                    temp.CustomerName = items.Customer;
                    // The row date uses dashes as literal text ("dd-MM-yyyy"), unlike the
                    // culture-dependent slashes in the header range.
                    temp.Taxamd = items.Taxamd.ToString();
                    temp.Total = items.Total.ToString();
                    returnList.Add(temp);

                }
            }

            // ✅ Map to generic nodes
            var dataSource = ReportRowMapper.MapModelsToRows(returnList, columns);

            // ✅ Footer generic nodes
            var footerNodes = new List<Models.ReportFooterNode>
            {
                new Models.ReportFooterNode("Total Return Count", VM.InvoiceReportMain.Count().ToString()),
                new Models.ReportFooterNode("Total Taxable",  Math.Round(VM.SubTotalSum, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new Models.ReportFooterNode("Total Tax",  Math.Round(VM.TotalTaxAmt, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new Models.ReportFooterNode("Total Discount",  Math.Round(VM.TotalDiscount, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new Models.ReportFooterNode("Total Return",   Math.Round(VM.ReturnTotalSum, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
            };

            // ✅ Use your ONE universal method
            RunReportExportSingle(extension, selectedReportType, reportname, daterange, dataSource, footerNodes,null);
        }

        /// <summary>
        /// This overload takes return rows that are already flat, maps them as they are, and
        /// exports them with neither a footer nor settings.
        /// </summary>
        private static void SalesReturnReport(Sales.SalesReturnReportVM VM, ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            var reportname = "Sales Return Report";
            var daterange = $"{VM.FromDate.ToString("dd/MM/yyyy")} to {VM.ToDate.ToString("dd/MM/yyyy")}";

            // ✅ These are the columns your SHARED window/renderer will show
            var columns = GetDefaultColumns(selectedReportType);

            // ✅ Map to generic nodes
            var dataSource = ReportRowMapper.MapModelsToRows(VM.ReturnList, columns);

            // Both the footer and the settings are passed as null.
            RunReportExportSingle(extension, selectedReportType, reportname, daterange, dataSource, null,null);
        }


        /// <summary>
        /// Flattens every cancelled item across all orders into one numbered list, then exports it
        /// with a single total-quantity footer.
        /// </summary>
        private static void CancelItemReport(Sales.CancelItemReportVM VM, ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            var reportname = "Cancelled Items Report";
            // FromDate and ToDate are nullable. A missing date makes ?. yield null, which
            // interpolates as empty text, so that side of the range is blank.
            var daterange = $"{VM.FromDate?.ToString("dd/MM/yyyy")} to {VM.ToDate?.ToString("dd/MM/yyyy")}";

            // The query that follows builds one anonymous row per cancelled item, taking Table and
            // BillMode from the parent entry. A second Select then adds SlNo from the position in
            // the whole flattened list. For example, two items in the first order and one in the
            // second get 1, 2 and 3. The row property names must match the column Value names for
            // the mapper to fill the cells.
            var columns = GetDefaultColumns(selectedReportType);

            // ✅ Flatten to the "report row" model
            var dataSource = VM.SearchReportMain
                .SelectMany(invoice =>
                    invoice.Orderx.CancelItems.Select(item => new
                    {
                        // These names MUST match your columns' Value mapping
                        Uid = item.uid,
                        ItemName = item.name,
                        DisplaySalesCount = item.DisplaySalesCount,
                        DisplayCancelledQty = item.DisplayCancelledQty,
                        DisplayCurrentQty = item.DisplayCurrentQty,
                        time = item.time,
                        DisplayUser = item.DisplayUser,
                        Table = invoice.Table,
                        BillMode = invoice.BillMode.ToString(),
                        price = item.price,
                        tx = item.tx
                    })
                )
                .Select((row, index) => new
                {
                    SlNo = index + 1,
                    Uid = row.Uid,
                    ItemName = row.ItemName,
                    DisplaySalesCount = row.DisplaySalesCount,
                    DisplayCancelledQty = row.DisplayCancelledQty,
                    DisplayCurrentQty = row.DisplayCurrentQty,
                    time = row.time,
                    DisplayUser = row.DisplayUser,
                    Table = row.Table,
                    BillMode = row.BillMode,
                    price = row.price,
                    tx = row.tx
                })
                .ToList();
            // ✅ Map model objects -> generic rows using columns.Value
            var rows = ReportRowMapper.MapModelsToRows(dataSource, columns);


            // The sum uses the flattened rows, so it counts every cancelled item across all
            // orders. The "0.###" format shows at most three decimals and no trailing zeros: 3
            // becomes "3", 2.5 stays "2.5", and 1.23456 becomes "1.235".
            var footerNodes = new List<Models.ReportFooterNode>
            {
                new Models.ReportFooterNode("Total Cancelled Qty", dataSource.Sum(x=> x.DisplayCancelledQty).ToString("0.###"))
            };

            // The mapped rows are exported, not the anonymous list; that list is only used for the
            // footer sum.
            RunReportExportSingle(extension, selectedReportType, reportname, daterange, rows, footerNodes,null);
        }

        /// <summary>
        /// Maps subscription rows straight onto the default columns and exports them with no footer
        /// and no settings.
        /// </summary>
        private static void SubscriptionReport(Services.SubscriptionReportVM VM, ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            var reportname = "SUBSCRIPTION REPORT";
            var daterange = $"{VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            // ✅ Map model rows -> generic rows
            List<Models.ReportDataNode> dataSource =
                ReportRowMapper.MapModelsToRows(VM.SubscriptionList, columns);

            // Both the footer and the settings are passed as null.
            RunReportExportSingle(extension, selectedReportType, reportname, daterange, dataSource, null,null);
        }

    }
}
