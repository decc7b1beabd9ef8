using CommunityToolkit.Mvvm.Messaging;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static partial class PrintBulid
    {



        public static async Task<bool> PrintCoreKot(string table, string invoiceno, string Billformat, string PrinterNamex = "", bool Nprint = false,
            ZendeRix.Models.SalesModel.InvoiceMainDatas? _InvoiceDtx = null, bool firstKot = false, bool runningOrderKot = false, bool deleteOrderKot = false,
            string floorPrinter = "", string floorNo = "", string forceInvoiceType = "", string forcePrinterName = "", int forcePrinterId = 0,
            bool skipRowCleanup = false, DeviceRenderSink? deviceRenderSink = null)
        {
            // The layout reads from this shared static holder, so data from a previous print is
            // cleared first.
            PrintDesignModel._PrintDataTablelList.Dispose();
            bool isDeviceRender = deviceRenderSink != null;
            if (isDeviceRender)
            {
                // Device renders always take the Nprint path.
                Nprint = true;
            }
            try
            {
                var kx = new KotRoutingQuery();
                // Escaped once here and reused in every query below.
                string invoiceSql = MySqlHelper.EscapeString(invoiceno ?? "");
                bool isItemDelete = _InvoiceDtx?.RunningOrder == true || runningOrderKot;
                bool isDeleteOrder = _InvoiceDtx?.DeleteOrder == true || deleteOrderKot;
                // The line filter applies only when invoice data is passed or a running-order or
                // delete flag is set.
                string additionalCondition = (_InvoiceDtx != null || isItemDelete || isDeleteOrder) ? GetKotSqlLineFilter(table, isItemDelete, isDeleteOrder) : "";
                // A cancel takes precedence over a running order. firstKot only splits running
                // orders into first and later tickets.
                string KOT = isDeleteOrder ? "KOTCancel" : isItemDelete ? (firstKot ? "KOTFirst" : "KOTRunning") : "KOT";
                bool kotPrinterForceRemote = false;
                List<int> queuedPrinterIds = new List<int>();
                int? legacyPrinterId = null;

                List<int> orderTypePrinterIds = await GetOrderTypeKotPrinterIdsAsync(table, invoiceno, _InvoiceDtx);

                // Remote routing is on when the setting says so, when a printer id is forced, or
                // when the order type maps to print-server printers.
                bool kotRemote = SettingsModel._PelbevanSet.KOTPrinterIsRemote || forcePrinterId > 0 || orderTypePrinterIds.Count > 0;
                bool isFloorRemoteOrder = !string.IsNullOrEmpty(floorPrinter) || !string.IsNullOrEmpty(floorNo);
                // Floor orders are not grouped, so the whole order becomes one ticket.
                kx._grouped = !isFloorRemoteOrder;
                string? orderFloorName = null;
                string? orderTypeKot = null;
                string initialPrinterName = PrinterNamex;
                var kGroupLevels = SettingsModel._PelbevanSet.KotGroupOrderEffective;
                var kLevelsKeys = KotLevelKeys(kGroupLevels);

                var selectedParts = new List<string>
                {
                    kx.Expr(KotPrinterExpression, "Printer"),
                    kx.Expr(KotPrinterIdExpression, "PrinterID"), // for printer-id matching
                    "ANY_VALUE(s.`invoicetype`) AS 'InvoiceType'"
                };
                // ANY_VALUE is needed because the query is grouped. The category is passed along
                // with queued jobs.
                selectedParts.Add("ANY_VALUE(COALESCE(i.`Category`,'')) AS 'RefCategory'");
                foreach (var kl in kLevelsKeys)
                    selectedParts.Add(kx.Expr(kl.Expr, kl.Key));
                var descSelect = string.Join(", ", selectedParts);

                var groupExprs = new List<string>();
                foreach (var kl in kGroupLevels)
                {
                    // The Printer level groups on both name and id, so printers with the same name
                    // but different ids stay separate.
                    if (kl == ZendeRix.Constants.KotRoutingLevel.Printer)
                    {
                        groupExprs.Add(KotPrinterExpression);
                        groupExprs.Add(KotPrinterIdExpression);
                    }
                    else
                    {
                        var kk = KotLevelKeys(new[] { kl }).FirstOrDefault();
                        // Levels without an expression add nothing to the grouping.
                        if (kk.Expr != null) groupExprs.Add(kk.Expr);
                    }
                }
                // GROUP BY and ORDER BY use the same expressions, so tickets come out in
                // routing-level order.
                string orderByClause = kx._grouped
                    ? $" GROUP BY {string.Join(", ", groupExprs)} ORDER BY {string.Join(", ", groupExprs)}"
                    : "";
                // The routing query and the item queries below read sales_items in place of the
                // temp table.
                if (table == "sales_items_temp") { table = "sales_items"; }
                string sql = $"SELECT {descSelect} FROM `{table}` s {KotRoutingJoins} " +
                             $"WHERE `InvoiceNo`='{invoiceSql}'{additionalCondition}{KotVoidFilter} {orderByClause}";
                var dt = new System.Data.DataTable();
                kx.dtxColumns = null;
                await foreach (object[] row in PelbeVanDb.MySQLStreamAsync(sql, kx.ReadRoutingRow))
                {
                    // Columns come from the reader and are added once, on the first row.
                    if (kx.dtxColumns != null && dt.Columns.Count == 0)
                    {
                        foreach (var cn in kx.dtxColumns)
                            dt.Columns.Add(cn);
                    }
                    dt.Rows.Add(row);
                }

                // Progress messages appear only when invoice data is passed. The booking notes set
                // here go on the passed invoice data, not on the ticket's order.
                if (_InvoiceDtx != null)
                {
                    if (_InvoiceDtx.RunningOrder && !firstKot)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Running Order in " + _InvoiceDtx.invvvtxt;
                        MessageBox2.GetService().ShowI("Print Running Order", table + " Item Count : " + dt.Rows.Count.ToString(), 2);
                    }
                    else if (_InvoiceDtx.DeleteOrder)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Delete Order FROM " + _InvoiceDtx.invvvtxt;
                        MessageBox2.GetService().ShowN("Print Item Delete", table + " Item Count : " + dt.Rows.Count.ToString(), 2);
                    }
                    else
                    {
                        MessageBox2.GetService().ShowS("Print Order", table + " Item Count : " + dt.Rows.Count.ToString(), 2);
                    }
                }
                // With no routed lines there are no tickets and the method returns false before
                // any cleanup. Cancelled rows and the running-order note are left in place.
                if (dt == null) return false;
                if (dt.Rows.Count == 0) return false;
                int kotOrder = 0;

                // Group rows into tickets.
                var tickets = BuildKotTickets(dt, kotRemote, kLevelsKeys, grouped: !isFloorRemoteOrder);
                foreach (var tk in tickets)
                {
                    var kt = new KotTicketQuery();
                    var rowy = tk.Row;
                    string itemFilter = BuildKotTicketFilter(tk, kLevelsKeys);
                    // The counter only rises for floor orders, so a floor order stops at the start
                    // of the second pass and prints one ticket; other orders run through every
                    // ticket.
                    if (kotOrder > 0) break;
                    if (isFloorRemoteOrder)
                    {
                        kotOrder = kotOrder + 1;
                        // With no item filter, the floor ticket covers every line of the invoice.
                        itemFilter = "";
                    }
                    // A null or DBNull invoice type becomes an empty string.
                    string isOrderTypeStr = rowy["InvoiceType"] == null || rowy["InvoiceType"] == DBNull.Value ? "" : rowy["InvoiceType"].ToString();

                    var ticketTokens = new List<int>();
                    string floorTag = "";
                    // Route tokens are read as a comma list of printer ids only in remote mode.
                    // Blanks, non-numbers, zero, negatives and repeats are dropped, so "3, 5,3,x"
                    // gives [3, 5].
                    foreach (var t in ((kotRemote ? tk.RouteToken : "") ?? "").Split(',', StringSplitOptions.None))
                        if (int.TryParse(t.Trim(), out int tid) && tid > 0 && !ticketTokens.Contains(tid)) ticketTokens.Add(tid);

                    string orderFloorForThisTicket = "";
                    if (isFloorRemoteOrder)
                    {
                        // The floor number from the parameter wins. Otherwise it is looked up once
                        // per call and cached.
                        orderFloorForThisTicket = !string.IsNullOrEmpty(floorNo) ? floorNo : (orderFloorName ??= await GetOrderFloorNoAsync(table, invoiceno));
                        // Floor orders ignore the item routing tokens and use only the floor's
                        // printer.
                        ticketTokens.Clear();
                    }
                    else if (SettingsModel._PelbevanSet.FloorPrinterIsRemote && SettingsModel._PelbevanSet.MasterFloorPrinter && ticketTokens.Count == 0 && string.IsNullOrEmpty(initialPrinterName) && string.IsNullOrEmpty(rowy["Printer"]?.ToString()))
                    {
                        // The master floor printer is the fallback only when no token, no initial
                        // printer name and no row printer exists.
                        orderFloorForThisTicket = orderFloorName ??= await GetOrderFloorNoAsync(table, invoiceno);
                    }

                    if (SettingsModel._PelbevanSet.FloorPrinterIsRemote)
                    {
                        if (!string.IsNullOrEmpty(orderFloorForThisTicket) || (isFloorRemoteOrder && !string.IsNullOrEmpty(floorPrinter)))
                        {
                            // If the floor has no print-server printer and no printer is forced,
                            // the whole call returns false. Jobs already queued for earlier
                            // tickets stay queued, and the cleanup at the end does not run.
                            int floorPrinterId = ResolveFloorPrinterRemoteId(orderFloorForThisTicket, floorPrinter);
                            if (floorPrinterId > 0)
                            {
                                ticketTokens.Add(floorPrinterId);
                                if (isFloorRemoteOrder)
                                {
                                    floorTag = orderFloorForThisTicket;
                                }
                            }
                            else if (string.IsNullOrEmpty(forcePrinterName) && forcePrinterId <= 0)
                            {
                                MessageBox2.GetService().ShowE("Floor " + (string.IsNullOrEmpty(orderFloorForThisTicket) ? "?" : orderFloorForThisTicket) + " is set to print via the Print Server, but no print-server printer is assigned to it. Open Settings > Printer > Floor Printers and pick a \"Print server printer\" for that floor, or switch Floor KOTs back to Local printing.", "Network Print Server", 2);
                                return false;
                            }
                        }
                    }

                    bool fallbackIsRemote = false;
                    if (!isFloorRemoteOrder && ticketTokens.Count == 0)
                    {
                        if (orderTypePrinterIds.Count > 0)
                        {
                            foreach (var pid in orderTypePrinterIds)
                                if (!ticketTokens.Contains(pid)) ticketTokens.Add(pid);
                        }
                        else
                        {
                            // Looked up once per call and reused for later tickets.
                            legacyPrinterId ??= await GetKotFallbackPrinterIdAsync(table, invoiceno, _InvoiceDtx);
                            // Any nonzero id marks the fallback as remote, but only a positive id
                            // is queued. A negative id therefore reaches the "no Default KOT
                            // printer" branch below and the ticket is dropped.
                            fallbackIsRemote = legacyPrinterId != 0;
                            if (legacyPrinterId > 0) ticketTokens.Add(legacyPrinterId.Value);
                        }
                    }

                    if (forcePrinterId > 0)
                    {
                        // With a forced printer id, tickets routed to other printers are skipped.
                        // Tickets with no route tokens, and floor orders, still render.
                        if (!isFloorRemoteOrder && ticketTokens.Count > 0 && !ticketTokens.Contains(forcePrinterId)) continue;
                    }
                    else if (!isDeviceRender && string.IsNullOrEmpty(forcePrinterName) && ticketTokens.Count > 0)
                    {
                        foreach (var pid in ticketTokens)
                        {
                            // The queued job carries the invoice, job type, category and floor tag
                            // but not this ticket's item filter, so each printer gets at most one
                            // job per call even when several tickets route to it.
                            if (queuedPrinterIds.Contains(pid)) continue;
                            queuedPrinterIds.Add(pid);
                            await PrintQueueHelper.EnqueueAsync(pid, KOT, table, invoiceno, Billformat,
                                rowy["RefCategory"]?.ToString() ?? "", isOrderTypeStr, floorTag);
                            _kotCapture.Value?.QueuedPrinterIds.Add(pid);
                        }
                        // Marks the call as server-printed so the cancelled-row delete below is
                        // skipped.
                        kotPrinterForceRemote = true;
                        // A queued ticket is not rendered locally.
                        continue;
                    }
                    else if (!isDeviceRender && string.IsNullOrEmpty(forcePrinterName) && fallbackIsRemote)
                    {
                        _kotCapture.Value?.Errors.Add("KOT printing is marked Remote but no Default KOT printer is assigned.");
                        MessageBox2.GetService().ShowE("KOT printing is marked Remote but no Default KOT printer is assigned in Printer Configuration. Open Settings > Printer > Manage Printer Configuration and assign one, or uncheck the KOT Remote option to print locally again.", "Network Print Server", 2);
                        continue;
                    }

                    #region getting item

                    // PriceAfterDisc applies VAT and then the discount to the result: Price 100,
                    // Vat 5, Disc 10 gives 105 - 10.5 = 94.5. ItemWithSize appends the size unless
                    // it is empty or the text 'null', e.g. "Tea (Large)". Addons strips only the
                    // brackets from the JSON array, so the quotes remain.
                    string selectedColumns = $"SELECT s.*, DATE_FORMAT(date,'%d/%m/%Y') AS datef, i.`Category` AS 'Cate', (Price * s.Disc) / 100 AS 'PriceD', (Total * s.Disc) / 100 AS 'TotalD', (CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.descri' ELSE '' END) AS 'Description',  LOWER(TIME_FORMAT(STR_TO_DATE(Time, '%H:%i'), '%l.%i %p'))  as 'Timex', (Price+(Price*s.Vat/100))-(((Price+(Price*s.Vat/100)) * s.Disc) / 100) 'PriceAfterDisc', s.Price+(s.Price*s.Vat/100) AS PriceWithTax, (s.Price+(s.Price*s.Vat/100))* s.`Qty` AS GTotalWithTax, (Total+TaxAmd) AS 'Gtotal1', Price+(Price*s.Vat/100) AS PriceW, (CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.nick' ELSE '' END) AS 'nick', (CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.Size' ELSE '' END) AS 'size', (CASE WHEN JSON_VALID(s.moredetails) AND COALESCE(TRIM(s.moredetails->>'$.Size'),'') NOT IN ('','null') THEN CONCAT(s.`Item`, ' (', TRIM(s.moredetails->>'$.Size'), ')') ELSE s.`Item` END) AS 'ItemWithSize', (CASE WHEN JSON_VALID(s.moredetails) THEN REPLACE(REPLACE(JSON_EXTRACT(s.`moredetails`, '$.SCat[*].Desc'), '[', ''), ']', '') ELSE '' END) AS 'Addons', ";
                    string selectedColumns2 = $"(s.Qty/s.Bundle) AS CtnQty  FROM `{table}` s {KotRoutingJoins} ";
                    // A forced invoice type limits the lines, and the ticket's item filter comes
                    // last.
                    string selectedColumns3 = $"WHERE `InvoiceNo`='{invoiceSql}' {(string.IsNullOrEmpty(forceInvoiceType) ? "" : " AND s.`invoicetype`='" + MySqlHelper.EscapeString(forceInvoiceType) + "' ")}{additionalCondition}{KotVoidFilter} {itemFilter}";
                    string query1 = selectedColumns + selectedColumns2 + selectedColumns3;
                    PrintDataModel.cx = 0;
                    PrintDesignModel._PrintDataTablelList.dt1 = new System.Data.DataTable();
                    kt.dt1Columns = null;
                    await foreach (object[] row in PelbeVanDb.MySQLStreamAsync(query1, kt.ReadItemRow))
                    {
                        if (kt.dt1Columns != null && PrintDesignModel._PrintDataTablelList.dt1.Columns.Count == 0)
                        {
                            foreach (var cn in kt.dt1Columns)
                                PrintDesignModel._PrintDataTablelList.dt1.Columns.Add(cn);
                        }
                        PrintDesignModel._PrintDataTablelList.dt1.Rows.Add(row);
                    }

                    if (PrintDesignModel._PrintDataTablelList.dt1 == null) return false;
                    // An empty item query for one ticket ends the whole call with false, so later
                    // tickets, row cleanup and booking-note clearing are skipped.
                    if (PrintDesignModel._PrintDataTablelList.dt1.Rows.Count == 0) return false;

                    string tname = table;
                    if (tname == "sales_items_temp") { tname = "sales_items"; }
                    // moredetails rows are keyed by table name and invoice number.
                    string moretails = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + tname + "' AND `RefNo`='" + invoiceSql + "';");
                    var morproces = new ZendeRix.Models.SalesModel.InvMoreDetails();

                    // Invalid JSON leaves the default details, so the shipment and order data are
                    // empty objects.
                    if (ZendeRixHelper.IsValidJson(moretails))
                    {
                        morproces = JsonConvert.DeserializeObject<ZendeRix.Models.SalesModel.InvMoreDetails>(moretails)!;
                    }
                    PrintDesignModel._PrintDataTablelList._Shipment = morproces.Shipmentx;
                    // Null parts leave whatever value the holder already has.
                    if (morproces.Shipmentx.Addr != null)
                    {
                        PrintDesignModel._PrintDataTablelList._Addr = morproces.Shipmentx.Addr;
                    }
                    if (morproces.Shipmentx.exportDetails != null)
                    {
                        PrintDesignModel._PrintDataTablelList._ExportDetails = morproces.Shipmentx.exportDetails;
                    }
                    if (morproces.Shipmentx.DispatchDtls != null)
                    {
                        PrintDesignModel._PrintDataTablelList._DispatchDetails = morproces.Shipmentx.DispatchDtls;
                    }
                    if (morproces.Shipmentx.ShippingDtls != null)
                    {
                        PrintDesignModel._PrintDataTablelList._ShippingDtls = morproces.Shipmentx.ShippingDtls;
                    }
                    PrintDesignModel._PrintDataTablelList._OrderT = morproces.Orderx;
                    SyncIssuedGroupCouponsForPrint(PrintDesignModel._PrintDataTablelList._OrderT, morproces);
                    ZendeRix.Models.SalesModel.OrderT.ApplyCustomTableNamesForPrint(PrintDesignModel._PrintDataTablelList._OrderT);


                    var shopname = MySqlHelper.EscapeString(SettingsModel._PelbevanSet.ShopName ?? "");
                    var tin = MySqlHelper.EscapeString(SettingsModel._PelbevanSet.TIN ?? "");
                    PrintDesignModel._PrintDataTablelList.dt2 = new System.Data.DataTable();
                    kt.dt2Columns = null;
                    // Totals cover the whole invoice, not just this ticket's lines. RoundOff
                    // rounds line by line: 10.4 + 20.4 gives 30.8 - 30 = 0.8. Oldcredit1 only ever
                    // lowers the old credit: old credit 200, total 500, paid 600 gives 200 - 100 =
                    // 100. Balance counts cash payment only.
                    string query2 = "SELECT  SUM(GTotal) AS 'GTotalSum',(SUM(GTotal)+" + PrintDesignModel._PrintDataTablelList._Shipment.ShipmentCharge.ToString() + ") AS 'GTotalSumShipment', SUM(MRP * Bundle) AS 'MrpSum'," +
                                        " SUM((Price+(Price*Vat/100))*`Qty`) AS GTotalWithTax, SUM(ROUND(GTotal)) AS 'GTotalSumR',SUM(`mrp` * `Bundle`) - SUM(GTotal) AS 'MrpDiscount', COUNT(Item) AS 'TotalItemCount', SUM(GTotal) - SUM(ROUND(GTotal)) AS 'RoundOff', SUM(Total) AS 'ttl'," +
                                        " SUM((Price+(Price*Vat/100))-(((Price+(Price*Vat/100)) * Disc) / 100)) AS 'PriceAfterDiscTotal', SUM(`Total`+`TaxAmd`) AS 'SumTotalW', SUM((Total * Disc) / 100) AS 'DiscoundSum', IF(SGST > 0,ROUND(SUM(TaxAmd / 2), 2),'0') AS 'TotalSGST'," +
                                        " IF(CGST > 0, ROUND(SUM(TaxAmd / 2), 2),'0') AS 'TotalCGST', IF(IGST > 0, ROUND(SUM(TaxAmd), 2), '0') AS 'TotalIGST', SUM((((Price+(Price*Vat/100))*`Qty`) * Disc) / 100) AS 'DiscoundSum2'," +
                                        " SUM(Total-((Total * Disc) / 100)) AS 'TaxableAmount', ROUND(SUM(TaxAmd), 2) AS 'TaxSum',Oldcredit, ROUND(Oldcredit + LEAST(0, SUM(GTotal) - (payment + cardpayment)), 2) AS 'Oldcredit1', ROUND(payment - SUM(GTotal), 2) AS Balance," +
                                        $"CONCAT('Shop Name: {shopname}', 'VAT No: {tin}',' Invoice No: ',`InvoiceNo`,' Date: ',DATE_FORMAT(`date`,'%d/%m/%Y'),' ',`Time`,' Taxble Amount: ',SUM(GTotal)-SUM(TaxAmd)  ,' Tax Amount: ',ROUND(SUM(TaxAmd), 2),' Total Amount: ',SUM(GTotal)) AS 'QRSA', SUM(Qty) AS 'TQty' FROM `{table}` WHERE InvoiceNo='{invoiceSql}' ";
                    await foreach (object[] row in PelbeVanDb.MySQLStreamAsync(query2, kt.ReadTotalsRow))
                    {
                        if (kt.dt2Columns != null && PrintDesignModel._PrintDataTablelList.dt2.Columns.Count == 0)
                        {
                            foreach (var cn in kt.dt2Columns)
                                PrintDesignModel._PrintDataTablelList.dt2.Columns.Add(cn);
                        }
                        PrintDesignModel._PrintDataTablelList.dt2.Rows.Add(row);
                    }

                    #endregion getting item

                    #region getting tax 

                    PrintDesignModel._PrintDataTablelList.dt3 = new System.Data.DataTable();
                    kt.dt3Columns = null;
                    // One row per VAT rate. GSTx is half the rate's summed tax and VATx is half
                    // the rate, so rate 5 with tax 10 gives GSTx 5 and VATx 2.5.
                    string query3 = "SELECT ROUND(SUM(TaxAmd/2),2) AS 'GSTx', SUM(TaxAmd) AS 'TotalTaxAmd',Vat,TaxAmd/2 AS 'CGST',TaxAmd/2 AS 'SGST',IGST AS 'IGST',ROUND(Vat/2,2) AS 'VATx', SUM(`Total`) AS 'Taxable' FROM `" + table + "` WHERE `InvoiceNo`='" + invoiceSql + "' group by Vat";
                    await foreach (object[] row in PelbeVanDb.MySQLStreamAsync(query3, kt.ReadTaxRow))
                    {
                        if (kt.dt3Columns != null && PrintDesignModel._PrintDataTablelList.dt3.Columns.Count == 0)
                        {
                            foreach (var cn in kt.dt3Columns)
                                PrintDesignModel._PrintDataTablelList.dt3.Columns.Add(cn);
                        }
                        PrintDesignModel._PrintDataTablelList.dt3.Rows.Add(row);
                    }
                    #endregion

                    #region Getting Party Detail

                    // The customer comes from the first item line. An empty id is queried as "0".
                    string Coscode = PrintDesignModel._PrintDataTablelList.dt1.Rows[0]["Cosid"].ToString()!;
                    if (Coscode == "") { Coscode = "0"; }

                    PrintDesignModel._PrintDataTablelList.dt4 = new System.Data.DataTable();
                    string[]? columnss = null;

                    await foreach (var c in PelbeVanDb.MySQLStreamAsync<Customer>($"SELECT * FROM customer WHERE id='{MySqlHelper.EscapeString(Coscode)}';",
                    r =>
                        {
                            var extraDetails = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");

                            var customers = new Customer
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
                                Moredetails = ZendeRixHelper.TryDeserialize<CusMoreLis>(extraDetails)
                            };
                            return customers;
                        }))
                    {
                        if (columnss == null)
                        {
                            // "idd" holds SlNo. Columns are added only when a customer is found,
                            // so with none dt4 has no columns.
                            columnss = new[] { "id", "idd", "Name", "address", "code", "Credit", "DueDate", "Giftcard", "MobNo", "UID", "place", "group", "state", "GSTIN", "statecode", "Point", "opening", "openingDate", "status", "moredetails" };
                            foreach (var cn in columnss)
                                PrintDesignModel._PrintDataTablelList.dt4.Columns.Add(cn);
                        }
                        var dr = PrintDesignModel._PrintDataTablelList.dt4.NewRow();
                        dr["id"] = c.Id ?? string.Empty;
                        dr["idd"] = c.SlNo ?? 0;
                        dr["Name"] = c.Name ?? string.Empty;
                        dr["address"] = c.Address ?? string.Empty;
                        dr["code"] = c.Code ?? string.Empty;
                        dr["Credit"] = c.Credit ?? 0;
                        // Missing dates are stored as DateTime.MinValue.
                        dr["DueDate"] = c.DueDate ?? DateTime.MinValue;
                        dr["Giftcard"] = c.Giftcard ?? string.Empty;
                        dr["MobNo"] = c.MobNo ?? string.Empty;
                        dr["UID"] = c.UID ?? string.Empty;
                        dr["place"] = c.Place ?? string.Empty;
                        dr["group"] = c.Group ?? string.Empty;
                        dr["state"] = c.State ?? string.Empty;
                        dr["GSTIN"] = c.GSTIN ?? string.Empty;
                        dr["statecode"] = c.Statecode ?? string.Empty;
                        dr["Point"] = c.Point ?? 0;
                        dr["opening"] = c.Opening ?? 0;
                        dr["openingDate"] = c.OpeningDate ?? DateTime.MinValue;
                        dr["status"] = c.Status ?? string.Empty;
                        dr["moredetails"] = JsonConvert.SerializeObject(c.Moredetails ?? new CusMoreLis());
                        PrintDesignModel._PrintDataTablelList.dt4.Rows.Add(dr);
                    }
                    #endregion

                    #region oldstatusremoved

                    // This note goes on the order object loaded from moredetails, which the layout
                    // reads. It replaces any note set earlier on the invoice data.
                    if (isItemDelete && !firstKot)
                    {
                        PrintDesignModel._PrintDataTablelList._OrderT.BookingNote = "Running Order";
                    }
                    else if (isDeleteOrder)
                    {
                        PrintDesignModel._PrintDataTablelList._OrderT.BookingNote = "Item Delete";
                    }

                    #endregion
                    var result = await PelbeVanPrintHelper.GetPrintData(Billformat);
                    var printDoc = result;
                    bool specificratePrint = false;
                    // In local mode the route token is the printer name; in remote mode the row's
                    // Printer column is used. PrinterNamex is not reset between tickets, so a name
                    // from the parameter or an earlier ticket stays unless a later step replaces
                    // it.
                    string PrinterNamexx = !kotRemote ? tk.RouteToken : rowy["Printer"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(PrinterNamexx))
                    {
                        PrinterNamex = PrinterNamexx;
                        specificratePrint = true;
                    }



                    // The floor printer is used only when nothing above chose a name.
                    if (SettingsModel._PelbevanSet.MasterFloorPrinter == true && PrinterNamex == "")
                    {
                        var orderFloor = PrintDesignModel._PrintDataTablelList._OrderT.Flr;
                        string florPrint = getFloorPrinter(orderFloor);
                        PrinterNamex = florPrint;
                        if (!string.IsNullOrEmpty(florPrint))
                        {
                            specificratePrint = true;
                        }
                    }

                    if (!string.IsNullOrEmpty(floorPrinter))
                    {
                        PrinterNamex = floorPrinter;
                        specificratePrint = true;
                    }
                    // The order-type printer or local KOT printer applies only when no route,
                    // floor or parameter printer was chosen. BillPrinter1 is the last fallback,
                    // and a forced name always wins.
                    if (specificratePrint == false)
                    {
                        string typaprinter = "";
                        // Order-type names are used only when order-type routing is local. In
                        // remote mode it works through the printer ids gathered earlier.
                        if (!PelbevanPref._orgRules.POS.OrderTypePrinterIsRemote)
                        {
                            var orderType = orderTypeKot ?? (orderTypeKot = await GetOrderTypeAsync(table, invoiceno, _InvoiceDtx));
                            typaprinter = PelbevanPref._orgRules.POS.GetKotPrinterForOrderType(orderType);
                        }
                        if (!string.IsNullOrEmpty(typaprinter))
                        {
                            PrinterNamex = typaprinter;
                        }
                        else if (!string.IsNullOrEmpty(SettingsModel._PelbevanSet.KOTPrinterLocal))
                        {
                            PrinterNamex = SettingsModel._PelbevanSet.KOTPrinterLocal;
                        }
                    }
                    if (string.IsNullOrEmpty(PrinterNamex))
                    {
                        PrinterNamex = SettingsModel._PelbevanSet.BillPrinter1;
                    }

                    // Client-only operations (force local retry / designer test) pin the printer.
                    if (!string.IsNullOrEmpty(forcePrinterName))
                    {
                        PrinterNamex = forcePrinterName;
                    }

                    // Local-print capture: push the renderer's raster sink so the page rasters are collected instead of spooled.
                    if (deviceRenderSink != null || _kotCapture.Value != null || !string.IsNullOrEmpty(PrinterNamex))
                    {
                        // A capture collects rasters only when there is no device sink, and
                        // capture wins over printing. Without a sink or capture, output happens
                        // only when PrintMethod is "document".
                        var capture = deviceRenderSink == null ? _kotCapture.Value : null;
                        if (capture != null)
                        {
                            var cap = new PrintDocumentBuilder.RasterCapture(capture.Dpi);
                            using (PrintDocumentBuilder.PushRasterCapture(cap))
                            {
                                await PrintDocumentBuilder.CreatePdfDocument(printDoc);
                                // Finishes the raster before the capture is popped.
                                PrintDocumentBuilder.FinishRaster();
                            }
                            // Tickets whose render produced no pages are not recorded.
                            if (cap.Pages.Count > 0)
                                capture.Tickets.Add(new KotTicketImage(PrinterNamex, specificratePrint, cap.Pages));
                        }
                        else if (deviceRenderSink != null || SettingsModel._PelbevanSet.PrintMethod == "document")
                        {
                            await PrintDocAllAsync(printDoc, PrinterNamex, Nprint: Nprint, deviceRenderSink: deviceRenderSink);
                        }
                    }
                }

                // Cleanup of the deleted-order rows, skipped for device renders and when the KOT was queued to the print server.
                if (deviceRenderSink == null && ((_InvoiceDtx?.DeleteOrder ?? false) || deleteOrderKot) && !kotPrinterForceRemote && !skipRowCleanup)
                {
                    // Skip when jobs are still pending.
                    if (!await PrintQueueHelper.HasPendingKotJobsAsync(table, invoiceno))
                    {
                        // Runs once after all tickets, and only for rows tagged 'delete1' on this
                        // invoice.
                        await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `orders` WHERE `invoiceno` = '{invoiceSql}' AND `refinvoice`='delete1';");
                    }
                }

                // Clear the running-order note so the next add puts only the new items.
                // Skipped for device renders and local-print capture.
                if (deviceRenderSink == null && _kotCapture.Value == null)
                {
                    await ClearBookingNoteAsync(table, invoiceno, _InvoiceDtx);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure ends with false. Jobs already queued are not withdrawn.
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintCoreKot");
                return false;
            }
        }
    }
}
