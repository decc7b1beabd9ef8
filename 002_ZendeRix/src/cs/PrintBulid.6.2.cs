/*
 * Prints a kitchen order ticket (KOT) for one invoice, either by queueing jobs to a print server
 * or by filling the shared print data tables and printing a document locally. A first grouped
 * query splits the invoice's lines into tickets by the configured routing levels. Each ticket then
 * resolves its remote printer ids from the route token, the floor printer, the order-type printers
 * or a fallback printer, and is queued when any are found. Otherwise the ticket's detail, totals,
 * tax and customer rows are loaded into `PrintDesignModel._PrintDataTablelList` and a local
 * printer name is chosen. Delete orders then have their marked rows removed, and the booking note
 * is cleared.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Group;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;


namespace ZendeRix.cs
{
    public static partial class PrintBulid
    {
        // ===== KOT KOT KOT KKOT =====
        #region Print KOT MOT

        public static async Task<bool> PrintCoreKotAsync(string invoiceno, string table, string Billformat, bool Nprint, int forcePrinterId = 0, string forcePrinterName = "", string forceInvoiceType = "", string floorPrinter = "", bool skipRowCleanup = false , string floorNo = "")
        {
            // The shared print data holder is reset first, because every local ticket below writes
            // its tables into it.
            PrintDesignModel._PrintDataTablelList.Dispose();
            string kotSqlLineFilter = "";
            try
            {
                // A running or delete KOT can be requested either through the static flags or
                // through the invoice context; either source is enough.
                bool runningOrder = runningOrderKot || (_InvoiceDtx != null ? _InvoiceDtx.RunningOrder : false);
                bool deleteOrder = deleteOrderKot || (_InvoiceDtx != null ? _InvoiceDtx.DeleteOrder : false);

                // The invoice number is escaped once and reused inside every quoted SQL literal
                // below; a null number becomes an empty string.
                string invoiceNoSql = MySqlHelper.EscapeString(invoiceno ?? "");

                if (_InvoiceDtx != null || runningOrder || deleteOrder)
                {
                    // The line filter limits the queries to the lines that belong to this running
                    // or delete print; with no invoice context and neither flag set it stays
                    // empty, so all lines of the invoice are used.
                    kotSqlLineFilter = PrintBulid.GetKotSqlLineFilter(table, runningOrder, deleteOrder);
                }

                // Template key: delete wins over running, and a running order is split into its
                // first ticket and later ones, e.g. deleteOrder=false, runningOrder=true,
                // firstKot=false gives "KOTRunning".
                string getktxx = deleteOrder ? "KOTCancel" : runningOrder ? (firstKot ? "KOTFirst" : "KOTRunning") : "KOT";
                bool queuedToPrintServer = false;
                // Remote printer ids already queued for this invoice, so that a printer reached by
                // several tickets gets only one job.
                HashSet<int> printedKotPrinterIds = new HashSet<int>();
                // Null means the fallback printer id has not been looked up yet; it is fetched at
                // most once per call.
                int? kotPrinterFallbackId = null;

                List<int> orderTypePrinterIds = await GetOrderTypeKotPrinterIdsAsync(table, invoiceno, _InvoiceDtx);
                // Route tokens are read as numeric print-server printer ids only in this mode;
                // otherwise the token is used directly as a local printer name.
                bool useKotRoutingJoin = ZendeRix.Models.SettingsModel._PelbevanSet.KOTPrinterIsRemote
                    || forcePrinterId > 0
                    || orderTypePrinterIds.Count > 0;
                // Floor printing is chosen by either floor argument and turns off grouping, so the
                // whole invoice goes out as a single ticket.
                bool isFloorPrinting = !string.IsNullOrEmpty(floorPrinter) || !string.IsNullOrEmpty(floorNo);
                bool grouped = !isFloorPrinting;
                string floorNoForKot = null;
                string orderTypeForKot = null;

                string printerName = PrinterNamex;
                List<KotRoutingLevel> kotLevels = ZendeRix.Models.SettingsModel._PelbevanSet.KotGroupOrderEffective;
                List<(string name, string exp)> extraGroupParts = KotLevelKeys(kotLevels);

                // When grouped, non-grouped columns are wrapped in ANY_VALUE so the query stays
                // valid under MySQL's full GROUP BY rules.
                string SelectColumn(string exp, string name) => grouped ? $"ANY_VALUE({exp}) AS '{name}'" : $"{exp} AS '{name}'";

                List<string> selectParts = new List<string>
                {
                    SelectColumn(KotPrinterExpression, "Printer"),
                    SelectColumn(KotPrinterIdExpression, "PrinterID"),
                    "ANY_VALUE(s.`invoicetype`) AS 'InvoiceType'",
                    "ANY_VALUE(COALESCE(i.`Category`,'')) AS 'RefCategory'"
                };
                // Each configured routing level adds its own key column to the select list, which
                // `BuildKotTickets` and `BuildKotTicketFilter` read back later.
                foreach ((string name, string exp) in extraGroupParts)
                    selectParts.Add(SelectColumn(exp, name));

                List<string> groupByParts = new List<string>();
                foreach (KotRoutingLevel lv in kotLevels)
                {
                    // The Printer level groups on both the printer name and id expressions, so
                    // tickets split by printer name as well as by id.
                    if (lv == KotRoutingLevel.Printer)
                    {
                        groupByParts.Add(KotPrinterExpression);
                        groupByParts.Add(KotPrinterIdExpression);
                        continue;
                    }

                    (string name, string exp) part = PrintBulid.KotLevelKeys(new[] { lv }).FirstOrDefault();
                    // A level with no key expression adds nothing to the grouping.
                    if (part.exp != null) groupByParts.Add(part.exp);
                }

                // ORDER BY repeats the GROUP BY list, so tickets come out in routing-level order;
                // in floor mode both are left out.
                string groupByClause = grouped
                    ? " GROUP BY " + string.Join(", ", groupByParts) + " ORDER BY " + string.Join(", ", groupByParts)
                    : "";
                // One row per ticket when grouped, or one row per line in floor mode, with the
                // void filter always applied after the line filter.
                string queryLine = $"SELECT {string.Join(", ", selectParts)} FROM `{table}` s {KotRoutingJoins} " +
                                   $"WHERE `InvoiceNo`='{invoiceNoSql}'{kotSqlLineFilter}{KotVoidFilter} {groupByClause}";
                DataTable dtpr = new DataTable();
                string[] dtx = null;
                // The row callback records the column names on the first row it sees; the table's
                // columns are then created before the first row is added.
                await foreach (object[] rowData in PelbeVanDb.MySQLStreamAsync(queryLine, r =>
                {
                    if (dtx == null)
                        dtx = Enumerable.Range(0, r.FieldCount).Select(i => r.GetName(i)).ToArray();
                    return Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray();
                }, "", null))
                {
                    if (dtx != null && dtpr.Columns.Count == 0)
                    {
                        foreach (string col in dtx) dtpr.Columns.Add(col);
                    }
                    dtpr.Rows.Add(rowData);
                }

                // The item count shown to the user is the number of rows returned by the routing
                // query, which when grouped is the ticket count rather than the line count.
                if (_InvoiceDtx != null)
                {
                    if (_InvoiceDtx.RunningOrder && !firstKot)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Running Order in " + _InvoiceDtx.invvvtxt;
                        MessageBox2.GetService().ShowI("Print Running Order", table + " Item Count : " + dtpr.Rows.Count.ToString());
                    }
                    else if (_InvoiceDtx.DeleteOrder)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Delete Order FROM " + _InvoiceDtx.invvvtxt;
                        MessageBox2.GetService().ShowN("Print Item Delete", table + " Item Count : " + dtpr.Rows.Count.ToString());
                    }
                    else
                    {
                        MessageBox2.GetService().ShowS("Print Order", table + " Item Count : " + dtpr.Rows.Count.ToString());
                    }
                }

                // No rows means nothing to route, so the method returns false before any printing,
                // cleanup or booking note clearing.
                if (dtpr == null) return false;
                if (dtpr.Rows.Count == 0) return false;

                int kotTicketIndex = 0;
                // Each ticket carries one routing row plus its route token, and its group key
                // values feed the detail-line filter.
                List<KotTicket> kotTickets = PrintBulid.BuildKotTickets(dtpr, useKotRoutingJoin, extraGroupParts, grouped);

                foreach (KotTicket ticket in kotTickets)
                {
                    DataRow row = ticket.Row;
                    string filterPar = PrintBulid.BuildKotTicketFilter(ticket, extraGroupParts);
                    // The index only grows in floor mode, so floor printing handles just the first
                    // ticket, with the filter blanked so it covers every line; grouped mode runs
                    // through all tickets.
                    if (kotTicketIndex > 0) break;
                    if (isFloorPrinting)
                    {
                        kotTicketIndex++;
                        filterPar = "";
                    }

                    string orderType = row["InvoiceType"]?.ToString() ?? "";
                    List<int> routeKotPrinterIds = new List<int>();
                    string printerFloorNoForKot = "";
                    string routeToken = (useKotRoutingJoin ? ticket.RouteToken : "") ?? "";

                    // The route token is a comma list of ids; non-numeric, zero, negative and
                    // repeated entries are dropped, e.g. " 3,x,0,3,5" gives [3, 5].
                    foreach (string routeComponent in routeToken.Split(','))
                    {
                        if (int.TryParse(routeComponent.Trim(), out int routeKotPrinterId)
                            && routeKotPrinterId > 0
                            && !routeKotPrinterIds.Contains(routeKotPrinterId))
                            routeKotPrinterIds.Add(routeKotPrinterId);
                    }

                    string ticketFloorNoForKot = "";
                    // In floor mode the explicit floor number is used first; otherwise the order's
                    // floor is looked up once and cached for later tickets, and any routed ids are
                    // discarded.
                    if (isFloorPrinting)
                    {
                        if (!string.IsNullOrEmpty(floorNo))
                            ticketFloorNoForKot = floorNo;
                        else
                        {
                            if (floorNoForKot == null) floorNoForKot = await GetOrderFloorNoAsync(table, invoiceno);
                            ticketFloorNoForKot = floorNoForKot;
                        }
                        routeKotPrinterIds.Clear();
                    }
                    else if (ZendeRix.Models.SettingsModel._PelbevanSet.FloorPrinterIsRemote && ZendeRix.Models.SettingsModel._PelbevanSet.MasterFloorPrinter
                        && routeKotPrinterIds.Count == 0 && string.IsNullOrEmpty(printerName) && string.IsNullOrEmpty(row["Printer"]?.ToString()))
                    {
                        // Outside floor mode the order's floor is used only when the master floor
                        // printer is remote and no printer is known from the route, the starting
                        // printer name or the routing row.
                        if (floorNoForKot == null) floorNoForKot = await GetOrderFloorNoAsync(table, invoiceno);
                        ticketFloorNoForKot = floorNoForKot;
                    }

                    // A remote floor printer is resolved when a floor number is known, or when a
                    // floor printer name was passed in floor mode.
                    if (ZendeRix.Models.SettingsModel._PelbevanSet.FloorPrinterIsRemote
                        && (!string.IsNullOrEmpty(ticketFloorNoForKot)
                        || (isFloorPrinting && !string.IsNullOrEmpty(floorPrinter))))
                    {
                        int floorKotPrinterId = ResolveFloorPrinterRemoteId(ticketFloorNoForKot, floorPrinter);
                        if (floorKotPrinterId > 0)
                        {
                            routeKotPrinterIds.Add(floorKotPrinterId);
                            // The floor number is passed on to the queue only for floor-mode jobs.
                            if (isFloorPrinting) printerFloorNoForKot = ticketFloorNoForKot;
                        }
                        else if (string.IsNullOrEmpty(forcePrinterName) && forcePrinterId <= 0)
                        {
                            // With no remote printer for the floor and no forced printer, the
                            // whole print stops here and returns false, so the later cleanup and
                            // booking note clearing do not run.
                            MessageBox2.GetService().ShowE($"Floor {(string.IsNullOrEmpty(ticketFloorNoForKot) ? "?" : ticketFloorNoForKot)} is set to print via the Print Server, but no print-server printer is assigned to it. Open Settings > Printer > Floor Printers and pick a \"Print server printer\" for that floor, or switch Floor KOTs back to Local printing.", "Network Print Server");
                            return false;
                        }
                    }

                    // Set only when the fallback lookup returned a non-zero id; it drives the "no
                    // default KOT printer" message below.
                    bool loadedKotFallback = false;
                    if (!isFloorPrinting && routeKotPrinterIds.Count == 0)
                    {
                        // With no route yet, the order type's print-server printers are used
                        // first, with duplicates skipped.
                        if (orderTypePrinterIds.Count > 0)
                        {
                            foreach (int visibleKotPrinterId in orderTypePrinterIds)
                            {
                                if (!routeKotPrinterIds.Contains(visibleKotPrinterId))
                                    routeKotPrinterIds.Add(visibleKotPrinterId);
                            }
                        }
                        else
                        {
                            if (kotPrinterFallbackId == null)
                                kotPrinterFallbackId = await GetKotFallbackPrinterIdAsync(table, invoiceno, _InvoiceDtx);
                            // A fallback id below zero marks the fallback as loaded but adds no
                            // printer, so the ticket reaches the error branch; zero leaves it to
                            // local printing.
                            loadedKotFallback = kotPrinterFallbackId != 0;

                            if (kotPrinterFallbackId > 0)
                                routeKotPrinterIds.Add(kotPrinterFallbackId.Value);
                        }
                    }

                    // A forced printer id never queues a job: a ticket routed elsewhere is
                    // skipped, and any other ticket falls through to local printing.
                    if (forcePrinterId > 0)
                    {
                        if (!isFloorPrinting && routeKotPrinterIds.Count > 0 && !routeKotPrinterIds.Contains(forcePrinterId))
                            continue;
                    }
                    else if (string.IsNullOrEmpty(forcePrinterName) && routeKotPrinterIds.Count > 0)
                    {
                        // Each remote printer is queued once per invoice; a later ticket routed to
                        // a printer already queued adds nothing, so the job keeps the category and
                        // order type of the first ticket.
                        foreach (int kotPrinterId in routeKotPrinterIds)
                        {
                            if (printedKotPrinterIds.Contains(kotPrinterId)) continue;
                            printedKotPrinterIds.Add(kotPrinterId);
                            await PrintQueueHelper.EnqueueAsync(kotPrinterId, getktxx, table, invoiceno, Billformat,
                                row["RefCategory"]?.ToString() ?? "", orderType, printerFloorNoForKot);
                        }
                        // Reaching this branch marks the invoice as sent to the print server even
                        // if every id was a repeat, and the ticket is not printed locally.
                        queuedToPrintServer = true;
                        continue;
                    }
                    else if (string.IsNullOrEmpty(forcePrinterName) && loadedKotFallback)
                    {
                        // The message is shown for each ticket that reaches this branch, and the
                        // ticket is skipped without printing.
                        MessageBox2.GetService().ShowE("KOT printing is marked Remote but no Default KOT printer is assigned in Printer Configuration. Open Settings > Printer > Manage Printer Configuration and assign one, or uncheck the KOT Remote option to print locally again.", "Network Print Server");
                        continue;
                    }

                    // Detail lines for this ticket, with display prices, tax, discount,
                    // description, nickname and add-on text pulled from the JSON in moredetails,
                    // limited by the optional invoice type and by this ticket's group filter.
                    string queryLine2 = $"SELECT s.*, DATE_FORMAT(date,'%d/%m/%Y') AS datef, i.`Category` AS 'Cate', " +
                                        $"(Price * s.Disc) / 100 AS 'PriceD', (Total * s.Disc) / 100 AS 'TotalD', (CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.descri' ELSE '' END) AS 'Description',  LOWER(TIME_FORMAT(STR_TO_DATE(Time, '%H:%i'), '%l.%i %p'))  as 'Timex', (Price+(Price*s.Vat/100))-(((Price+(Price*s.Vat/100)) * s.Disc) / 100) 'PriceAfterDisc', " +
                                        $"s.Price+(s.Price*s.Vat/100) AS PriceWithTax, (s.Price+(s.Price*s.Vat/100))* s.`Qty` AS GTotalWithTax, " +
                                        $"(Total+TaxAmd) AS 'Gtotal1', Price+(Price*s.Vat/100) AS PriceW, (CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.nick' ELSE '' END) AS 'nick', " +
                                        $"(CASE WHEN JSON_VALID(s.moredetails) THEN REPLACE(REPLACE(JSON_EXTRACT(s.`moredetails`, '$.SCat[*].Desc'), '[', ''), ']', '') ELSE '' END) AS 'Addons', " +
                                        $"(s.Qty/s.Bundle) AS CtnQty " +
                                        $" FROM `{table}` s {KotRoutingJoins} " +
                                        $"WHERE `InvoiceNo`='{invoiceNoSql}' " +
                                        $"{(string.IsNullOrEmpty(forceInvoiceType) ? "" : " AND s.`invoicetype`='" + MySqlHelper.EscapeString(forceInvoiceType) + "' ")}" +
                                        $"{kotSqlLineFilter}{KotVoidFilter} {filterPar}";

                    // The shared print counter is reset before the new detail table is filled.
                    PrintDataModel.cx = 0;
                    PrintDesignModel._PrintDataTablelList.dt1 = new DataTable();
                    string[] dt1Columns = null;
                    await foreach (object[] rowData in PelbeVanDb.MySQLStreamAsync(queryLine2, r =>
                    {
                        if (dt1Columns == null)
                            dt1Columns = Enumerable.Range(0, r.FieldCount).Select(i => r.GetName(i)).ToArray();
                        return Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray();
                    }, "", null))
                    {
                        if (dt1Columns != null && PrintDesignModel._PrintDataTablelList.dt1.Columns.Count == 0)
                        {
                            foreach (string col in dt1Columns) PrintDesignModel._PrintDataTablelList.dt1.Columns.Add(col);
                        }
                        PrintDesignModel._PrintDataTablelList.dt1.Rows.Add(rowData);
                    }

                    // A ticket whose filter matches no lines ends the whole method with false, so
                    // later tickets are not printed.
                    if (PrintDesignModel._PrintDataTablelList.dt1 == null) return false;
                    if (PrintDesignModel._PrintDataTablelList.dt1.Rows.Count == 0) return false;

                    // Temporary sales lines keep their invoice extras under the main sales table
                    // name.
                    string dbname = table == "sales_items_temp" ? "sales_items" : table;

                    string invMoreDetailsJson = await PelbeVanDb.MySQLStringAsync($"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{dbname}' AND `RefNo`='{invoiceNoSql}';", "");
                    ZendeRix.Models.SalesModel.InvMoreDetails idata = new ZendeRix.Models.SalesModel.InvMoreDetails();
                    // Invalid or missing JSON leaves a default `InvMoreDetails`, whose shipment is
                    // then read by the lines below.
                    if (invMoreDetailsJson.IsValidJson()) idata = JsonConvert.DeserializeObject<ZendeRix.Models.SalesModel.InvMoreDetails>(invMoreDetailsJson);

                    // Address, export, dispatch and shipping details replace the stored values
                    // only when present, so a null part keeps whatever the holder already had.
                    PrintDesignModel._PrintDataTablelList._Shipment = idata.Shipmentx;
                    if (idata.Shipmentx.Addr != null) PrintDesignModel._PrintDataTablelList._Addr = idata.Shipmentx.Addr;
                    if (idata.Shipmentx.exportDetails != null) PrintDesignModel._PrintDataTablelList._ExportDetails = idata.Shipmentx.exportDetails;
                    if (idata.Shipmentx.DispatchDtls != null) PrintDesignModel._PrintDataTablelList._DispatchDetails = idata.Shipmentx.DispatchDtls;
                    if (idata.Shipmentx.ShippingDtls != null) PrintDesignModel._PrintDataTablelList._ShippingDtls = idata.Shipmentx.ShippingDtls;
                    PrintDesignModel._PrintDataTablelList._OrderT = idata.Orderx;
                    // Issued group coupons and custom table names are applied to the order before
                    // it is used in the print.
                    PrintBulid.SyncIssuedGroupCouponsForPrint(PrintDesignModel._PrintDataTablelList._OrderT, idata);
                    ZendeRix.Models.SalesModel.OrderT.ApplyCustomTableNamesForPrint(PrintDesignModel._PrintDataTablelList._OrderT);

                    // Shop name and TIN are escaped because they are placed inside quoted literals
                    // of the totals query's QR text.
                    string shopName = MySqlHelper.EscapeString(ZendeRix.Models.SettingsModel._PelbevanSet.ShopName ?? "");
                    string tin = MySqlHelper.EscapeString(ZendeRix.Models.SettingsModel._PelbevanSet.TIN ?? "");

                    PrintDesignModel._PrintDataTablelList.dt2 = new DataTable();
                    string[] dt2Columns = null;
                    // One row of invoice totals over all its lines, not just this ticket; the
                    // shipment charge is added to the grand total as a literal number, e.g. GTotal
                    // sum 100 with a charge of 5 gives GTotalSumShipment 105.
                    await foreach (object[] rowData in PelbeVanDb.MySQLStreamAsync("SELECT  SUM(GTotal) AS 'GTotalSum'," + "(SUM(GTotal)+" + PrintDesignModel._PrintDataTablelList._Shipment.ShipmentCharge + ") AS 'GTotalSumShipment', " + "SUM(MRP * Bundle) AS 'MrpSum', SUM((Price+(Price*Vat/100))*`Qty`) AS GTotalWithTax, SUM(ROUND(GTotal)) AS 'GTotalSumR'," + "SUM(`mrp` * `Bundle`) - SUM(GTotal) AS 'MrpDiscount', COUNT(Item) AS 'TotalItemCount', SUM(GTotal) - SUM(ROUND(GTotal)) AS 'RoundOff', " + "SUM(Total) AS 'ttl', SUM((Price+(Price*Vat/100))-(((Price+(Price*Vat/100)) * Disc) / 100)) AS 'PriceAfterDiscTotal', " + "SUM(`Total`+`TaxAmd`) AS 'SumTotalW', SUM((Total * Disc) / 100) AS 'DiscoundSum', IF(SGST > 0,ROUND(SUM(TaxAmd / 2), 2),'0') AS 'TotalSGST', IF(CGST > 0, ROUND(SUM(TaxAmd / 2), 2),'0') AS 'TotalCGST', IF(IGST > 0, ROUND(SUM(TaxAmd), 2), '0') AS 'TotalIGST', " + "SUM((((Price+(Price*Vat/100))*`Qty`) * Disc) / 100) AS 'DiscoundSum2', SUM(Total-((Total * Disc) / 100)) AS 'TaxableAmount', ROUND(SUM(TaxAmd), 2) AS 'TaxSum',Oldcredit, ROUND(Oldcredit + LEAST(0, SUM(GTotal) - (payment + cardpayment)), 2) AS 'Oldcredit1', " +
                                                                                                                    "ROUND(payment - SUM(GTotal), 2) AS Balance,CONCAT('Shop Name: " + shopName + "', 'VAT No: " + tin + "',' Invoice No: ',`InvoiceNo`,' Date: ',DATE_FORMAT(`date`,'%d/%m/%Y'),' ',`Time`,' Taxble Amount: ',SUM(GTotal)-SUM(TaxAmd)  ,' Tax Amount: ',ROUND(SUM(TaxAmd), 2),' Total Amount: ',SUM(GTotal)) AS 'QRSA', SUM(Qty) AS 'TQty'" + " FROM `" + table + "` WHERE InvoiceNo='" + invoiceNoSql + "' ", r =>
                    {
                        if (dt2Columns == null)
                            dt2Columns = Enumerable.Range(0, r.FieldCount).Select(i => r.GetName(i)).ToArray();
                        return Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray();
                    }, "", null))
                    {
                        if (dt2Columns != null && PrintDesignModel._PrintDataTablelList.dt2.Columns.Count == 0)
                        {
                            foreach (string col in dt2Columns) PrintDesignModel._PrintDataTablelList.dt2.Columns.Add(col);
                        }
                        PrintDesignModel._PrintDataTablelList.dt2.Rows.Add(rowData);
                    }
                    PrintDesignModel._PrintDataTablelList.dt3 = new DataTable();
                    string[] dt3Columns = null;
                    // One row per VAT rate, with the tax amount split in half for the CGST and
                    // SGST columns.
                    await foreach (object[] rowData in PelbeVanDb.MySQLStreamAsync("SELECT ROUND(SUM(TaxAmd/2),2) AS 'GSTx', SUM(TaxAmd) AS 'TotalTaxAmd',Vat,SUM(TaxAmd/2) AS 'CGST',SUM(TaxAmd/2) AS 'SGST',IGST AS 'IGST',ROUND(Vat/2,2) AS 'VATx', SUM(`Total`) AS 'Taxable' FROM `" + table + "` WHERE `InvoiceNo`='" + invoiceNoSql + "' group by Vat", r =>
                    {
                        if (dt3Columns == null)
                            dt3Columns = Enumerable.Range(0, r.FieldCount).Select(i => r.GetName(i)).ToArray();
                        return Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray();
                    }, "", null))
                    {
                        if (dt3Columns != null && PrintDesignModel._PrintDataTablelList.dt3.Columns.Count == 0)
                        {
                            foreach (string col in dt3Columns) PrintDesignModel._PrintDataTablelList.dt3.Columns.Add(col);
                        }
                        PrintDesignModel._PrintDataTablelList.dt3.Rows.Add(rowData);
                    }

                    // The customer id comes from the first detail line; an empty id is replaced
                    // with "0" before the lookup.
                    string cusID = PrintDesignModel._PrintDataTablelList.dt1.Rows[0]["Cosid"].ToString();
                    if (cusID == "") cusID = "0";
                    cusID = MySqlHelper.EscapeString(cusID);
                    PrintDesignModel._PrintDataTablelList.dt4 = new DataTable();
                    string[] dt4Columns = null;
                    // Null customer fields become empty strings or null numbers here, and the row
                    // copy below turns those into 0 or DateTime.MinValue.
                    await foreach (Customer customer in PelbeVanDb.MySQLStreamAsync<Customer>("SELECT * FROM customer WHERE id='" + cusID + "';", r => new Customer
                    {
                        Id = r.IsDBNull("id") ? string.Empty : r.GetString("id"),
                        SlNo = r.IsDBNull("slno") ? (int?)null : r.GetInt32("slno"),
                        Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                        Address = r.IsDBNull("address") ? string.Empty : r.GetString("address"),
                        Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                        Credit = r.IsDBNull("Credit") ? (double?)null : r.GetDouble("Credit"),
                        DueDate = r.IsDBNull("DueDate") ? (DateTime?)null : r.GetDateTime("DueDate"),
                        Giftcard = r.IsDBNull("Giftcard") ? string.Empty : r.GetString("Giftcard"),
                        MobNo = r.IsDBNull("MobNo") ? string.Empty : r.GetString("MobNo"),
                        UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                        Place = r.IsDBNull("place") ? string.Empty : r.GetString("place"),
                        Group = r.IsDBNull("group") ? string.Empty : r.GetString("group"),
                        State = r.IsDBNull("state") ? string.Empty : r.GetString("state"),
                        GSTIN = r.IsDBNull("GSTIN") ? string.Empty : r.GetString("GSTIN"),
                        Statecode = r.IsDBNull("statecode") ? string.Empty : r.GetString("statecode"),
                        Point = r.IsDBNull("Point") ? (double?)null : r.GetDouble("Point"),
                        Opening = r.IsDBNull("opening") ? (double?)null : r.GetDouble("opening"),
                        OpeningDate = r.IsDBNull("openingDate") ? (DateTime?)null : r.GetDateTime("openingDate"),
                        Status = r.IsDBNull("status") ? string.Empty : r.GetString("status"),
                        Moredetails = (r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")).TryDeserialize<CusMoreLis>()
                    }, ""))
                    {
                        if (dt4Columns == null)
                        {
                            // The column names are fixed here rather than read from the query, and
                            // "idd" holds the customer's slno.
                            dt4Columns = new[] { "id", "idd", "Name", "address", "code", "Credit", "DueDate", "Giftcard", "MobNo", "UID", "place", "group", "state", "GSTIN", "statecode", "Point", "opening", "openingDate", "status", "moredetails" };
                            foreach (string col in dt4Columns) PrintDesignModel._PrintDataTablelList.dt4.Columns.Add(col);
                        }

                        DataRow newRow = PrintDesignModel._PrintDataTablelList.dt4.NewRow();
                        newRow["id"] = customer.Id ?? string.Empty;
                        newRow["idd"] = customer.SlNo ?? 0;
                        newRow["Name"] = customer.Name ?? string.Empty;
                        newRow["address"] = customer.Address ?? string.Empty;
                        newRow["code"] = customer.Code ?? string.Empty;
                        newRow["Credit"] = customer.Credit ?? 0;
                        newRow["DueDate"] = customer.DueDate ?? DateTime.MinValue;
                        newRow["Giftcard"] = customer.Giftcard ?? string.Empty;
                        newRow["MobNo"] = customer.MobNo ?? string.Empty;
                        newRow["UID"] = customer.UID ?? string.Empty;
                        newRow["place"] = customer.Place ?? string.Empty;
                        newRow["group"] = customer.Group ?? string.Empty;
                        newRow["state"] = customer.State ?? string.Empty;
                        newRow["GSTIN"] = customer.GSTIN ?? string.Empty;
                        newRow["statecode"] = customer.Statecode ?? string.Empty;
                        newRow["Point"] = customer.Point ?? 0;
                        newRow["opening"] = customer.Opening ?? 0;
                        newRow["openingDate"] = customer.OpeningDate ?? DateTime.MinValue;
                        newRow["status"] = customer.Status ?? string.Empty;
                        // Customer extras are stored back as JSON text, with an empty object used
                        // when none were parsed.
                        newRow["moredetails"] = JsonConvert.SerializeObject(customer.Moredetails ?? new CusMoreLis());
                        PrintDesignModel._PrintDataTablelList.dt4.Rows.Add(newRow);
                    }

                    // The booking note is set on the order held for the print itself, separate
                    // from the note on the invoice context set earlier.
                    if (runningOrder && !firstKot)
                        PrintDesignModel._PrintDataTablelList._OrderT.BookingNote = "Running Order";
                    else if (deleteOrder)
                        PrintDesignModel._PrintDataTablelList._OrderT.BookingNote = "Item Delete";

                    // The template for the bill format is loaded and used as the document to
                    // print.
                    string inxml = await PelbeVanPrintHelper.GetPrintData(Billformat);
                    string path = inxml;
                    bool rtnresults = false;

                    string comName2;
                    // Without the routing join the ticket's route token is the printer name; with
                    // it the name comes from the routing row.
                    if (!useKotRoutingJoin)
                        comName2 = ticket.RouteToken;
                    else
                        comName2 = row["Printer"]?.ToString() ?? "";

                    if (!string.IsNullOrEmpty(comName2))
                    {
                        PrinterNamex = comName2;
                        rtnresults = true;
                    }

                    // The master floor printer is tried only when the shared printer name is still
                    // empty, which can include a value left from the previous ticket.
                    if (ZendeRix.Models.SettingsModel._PelbevanSet.MasterFloorPrinter && PrinterNamex == "")
                    {
                        string prtx = getFloorPrinter(PrintDesignModel._PrintDataTablelList._OrderT.Flr);
                        PrinterNamex = prtx;
                        if (!string.IsNullOrEmpty(prtx)) rtnresults = true;
                    }

                    // An explicit floor printer overrides every earlier choice.
                    if (!string.IsNullOrEmpty(floorPrinter))
                    {
                        PrinterNamex = floorPrinter;
                        rtnresults = true;
                    }

                    // When nothing has been chosen yet, the order type's local printer comes first
                    // (only when order-type printers are not remote), then the local KOT printer,
                    // then the printer name held at the start of the call.
                    if (rtnresults == false)
                    {
                        string orderType2 = "";
                        if (!ZendeRix.Models.PelbevanPref._orgRules.POS.OrderTypePrinterIsRemote)
                        {
                            if (orderTypeForKot == null) orderTypeForKot = await GetOrderTypeAsync(table, invoiceno, _InvoiceDtx);
                            orderType2 = ZendeRix.Models.PelbevanPref._orgRules.POS.GetKotPrinterForOrderType(orderTypeForKot);
                        }

                        if (!string.IsNullOrEmpty(orderType2))
                            PrinterNamex = orderType2;
                        else if (!string.IsNullOrEmpty(ZendeRix.Models.SettingsModel._PelbevanSet.KOTPrinterLocal))
                            PrinterNamex = ZendeRix.Models.SettingsModel._PelbevanSet.KOTPrinterLocal;
                        else
                            PrinterNamex = printerName;
                    }

                    // The first bill printer is the last fallback, and a forced printer name then
                    // overrides all of the above.
                    if (string.IsNullOrEmpty(PrinterNamex))
                        PrinterNamex = ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1;
                    if (!string.IsNullOrEmpty(forcePrinterName))
                        PrinterNamex = forcePrinterName;
                    // Local output happens only when the print method is "document"; any other
                    // method loads the data and prints nothing here.
                    if (!string.IsNullOrEmpty(PrinterNamex) && ZendeRix.Models.SettingsModel._PelbevanSet.PrintMethod == "document")
                        await PrintBulid.PrintDocAllAsync(path, PrinterNamex, null, Nprint);
                }


                // Marked delete rows are removed only when nothing was queued to the print server
                // and the caller did not ask to skip the cleanup.
                if (((_InvoiceDtx?.DeleteOrder ?? false) || deleteOrderKot) && !queuedToPrintServer && !skipRowCleanup)
                {
                    await PelbeVanDb.MySQLWorkAsync("DELETE FROM `orders` WHERE `invoiceno` = '" + invoiceNoSql + "' AND `refinvoice`='delete1';");
                }

                // The booking note is cleared on every path that reaches the end.
                await PrintBulid.ClearBookingNoteAsync(table, invoiceno, _InvoiceDtx);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception is reported through the debug message and turns the result into
                // false, skipping the cleanup and booking note clearing.
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintCoreKot");
                return false;
            }
        }

        #endregion
    }
}
