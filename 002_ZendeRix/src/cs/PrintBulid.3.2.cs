/*
 * Gathers the data a print template needs for one purchase bill or one inventory bill, then passes
 * the template to the shared print routine. Both methods reset the shared
 * PrintDesignModel._PrintDataTablelList and fill its tables: dt1 with one row per inventory line
 * of the invoice, dt2 with a single row of totals, and dt4 with the supplier row. The purchase
 * path also fills dt3 with a QR string. Each method reads the JSON in the moredetails table before
 * it builds dt2, because the round-off, and for inventory the advance, are written into the totals
 * query. Failures are shown through MessageBox2 and are not thrown to the caller.
 */
using System;
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.InvetoryModel;
using Newtonsoft.Json;
namespace ZendeRix.cs
{
    public static partial class PrintBulid
    {
        #region +++++++++ PURCHASE BILL PDF ++++++++++
        /// <summary>
        /// Fills dt1 to dt4 for a purchase bill, loads the template named Billformat and prints it.
        /// It returns early, after showing a message, when the invoice has no lines or the template
        /// is missing. Nprint is passed on to PrintDocAllAsync, and printerd is not read here.
        /// </summary>
        public static async Task PrintPurchaseBill(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, bool printerd = false)
        {
            // Resets the shared table list before any table is rebuilt, so tables from an earlier
            // print are not used for this bill.
            PrintDesignModel._PrintDataTablelList.Dispose();
            try
            {
                // The invoice number is escaped once and reused in every query that filters on
                // InvNo. A null invoice number becomes an empty string.
                string invoiceNoSql = MySqlConnector.MySqlHelper.EscapeString(invoiceno ?? "");
                // Per-line columns: Taxable applies the percentage Discount to the unit price and
                // multiplies by the chargeable quantity (Qty - free). With price 200, Discount 10,
                // Qty 5 and free 1, that gives (200 - 20) * 4 = 720. The tax columns subtract the
                // itemDiscount amount instead. For example, price 100, Qty 3, free 1, itemDiscount
                // 10 and Tax 18 give (200 - 10) * 18 / 100 = 34.2. That rounds to 34, so SGST and
                // CGST are 17 each when intersate is 0, and IGST is 0.
                string query = $"SELECT inv.*, " +
                               $"inv.`moredetails`->>'$.RetInvNo' AS 'RetInvNo', " +
                               $"inv.`moredetails`->>'$.RetBillNo' AS 'RetBillNo', " +
                               $"DATE_FORMAT(inv.`moredetails`->>'$.RetBillDate','%Y-%m-%d') AS 'RetBillDate', " +
                               $"((inv.`ItemBuyingPrice` - ((inv.`ItemBuyingPrice`/100) * inv.`Discount`)) * (inv.`Qty` - inv.`free`)) AS 'Taxable', " +
                               $"((( ItemBuyingPrice*(inv.`Qty` - inv.`free`))-(itemDiscount))*Tax/100) AS 'TaxAmt', " +
                               $"((( inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100) AS 'TaxAmount', " +
                               $"if (intersate = 0, ROUND((((inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100))/2,0) AS 'SGST', " +
                               $"if (intersate = 0, ROUND((((inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100))/2,0) AS 'CGST', " +
                               $"if (intersate != 0, ROUND(((( inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100)),0) AS 'IGST', " +
                               $"it.`porc` AS 'PorcItem', it.* FROM inventory inv LEFT OUTER JOIN items it ON it.UID = inv.uid WHERE inv.`InvNo`='{invoiceNoSql}' ";
                MessageBox2.GetService().Debug(query, "");
                PrintDataModel.cx = 0;
                PrintDesignModel._PrintDataTablelList.dt1 = new DataTable();
                // Column names are captured inside the row-mapping callback, from the reader of
                // the first row, because the stream returns only value arrays.
                string[] dt1Columns;
                dt1Columns = null;
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, (reader) =>
                {
                    // Runs only for the first row, so the names are read once per query.
                    if (dt1Columns == null)
                    {
                        int count = reader.VisibleFieldCount;
                        dt1Columns = new string[count];
                        for (int i = 0; i < count; i++)
                            dt1Columns[i] = reader.GetName(i);
                    }
                    // Values come back in field order, which matches the positions in dt1Columns.
                    return PelbeVanDb.ReadRow<object[]>(reader);
                }, ""))
                {
                    // Columns are created lazily on the first row. If the query returns no rows,
                    // dt1 stays without columns.
                    if (dt1Columns != null && PrintDesignModel._PrintDataTablelList.dt1.Columns.Count == 0)
                    {
                        foreach (var col in dt1Columns)
                        {
                            // inv.* and it.* can both supply a column with the same name. A
                            // repeated name gets a numeric suffix: a second "Qty" becomes "Qty_1"
                            // and a third becomes "Qty_2". The suffix starts again at 1 for each
                            // source column.
                            string baseName = col;
                            string name = baseName;
                            int suffix = 1;
                            while (PrintDesignModel._PrintDataTablelList.dt1.Columns.Contains(name))
                                name = $"{baseName}_{suffix++}";
                            PrintDesignModel._PrintDataTablelList.dt1.Columns.Add(name);
                        }
                    }
                    // Adding an object array fills the row by position, so values line up with the
                    // columns that were just created.
                    PrintDesignModel._PrintDataTablelList.dt1.Rows.Add(row);
                }

                // An invoice with no lines stops here, before any other query runs or the template
                // is loaded.
                if (PrintDesignModel._PrintDataTablelList.dt1.Rows.Count == 0)
                {
                    MessageBox2.GetService().ShowN("No inventory lines found for this bill.", "Print PDF");
                    return;
                }
                string shopName = SettingsModel._PelbevanSet.ShopName;
                string shopPan = SettingsModel._PelbevanSet.TIN;
                // The table name is the Table key for the moredetails lookup. "Purchase_Return" is
                // looked up under an empty key.
                string invoice = table;
                double roundoff = 0;
                if (invoice == "Purchase_Return")
                    invoice = "";
                string moreDetailsStr = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{MySqlConnector.MySqlHelper.EscapeString(invoice ?? "")}' AND `RefNo`='{invoiceNoSql}';");
                // The shipment, order and round-off values are taken only when the stored text is
                // valid JSON. Otherwise roundoff stays 0.
                if (ZendeRixHelper.IsValidJson(moreDetailsStr))
                {
                    InvMoreDetails getInvMore = JsonConvert.DeserializeObject<InvMoreDetails>(moreDetailsStr);
                    // Shipmentx is assigned directly, but each sub-section is copied only when it
                    // is non-null, so an absent section leaves the current value on the shared
                    // list.
                    PrintDesignModel._PrintDataTablelList._Shipment = getInvMore.Shipmentx;
                    if (getInvMore.Shipmentx.Addr != null)
                        PrintDesignModel._PrintDataTablelList._Addr = getInvMore.Shipmentx.Addr;
                    if (getInvMore.Shipmentx.exportDetails != null)
                        PrintDesignModel._PrintDataTablelList._ExportDetails = getInvMore.Shipmentx.exportDetails;
                    if (getInvMore.Shipmentx.DispatchDtls != null)
                        PrintDesignModel._PrintDataTablelList._DispatchDetails = getInvMore.Shipmentx.DispatchDtls;
                    if (getInvMore.Shipmentx.ShippingDtls != null)
                        PrintDesignModel._PrintDataTablelList._ShippingDtls = getInvMore.Shipmentx.ShippingDtls;
                    // The order object is stored on the shared list first. It is then passed to
                    // the coupon sync and to the custom table-name step, which work on that stored
                    // instance.
                    PrintDesignModel._PrintDataTablelList._OrderT = getInvMore.Orderx;
                    SyncIssuedGroupCouponsForPrint(PrintDesignModel._PrintDataTablelList._OrderT, getInvMore);
                    OrderT.ApplyCustomTableNamesForPrint(PrintDesignModel._PrintDataTablelList._OrderT);
                    // This round-off is written into GTotalSumR in the totals query below.
                    roundoff = PrintDesignModel._PrintDataTablelList._Shipment.roundoff;
                }

                // Aggregates without GROUP BY, so the query yields one totals row. GTotalSumR adds
                // the round-off to the line total: SUM(TotalPrice) 1000.40 with roundoff -0.40
                // gives 1000. TaxAmt and Taxable here use the full Qty, whereas the per-line tax
                // columns subtract free.
                string query1 = $"SELECT SUM(TotalPrice * Qty) AS 'STotalPrice', " +
                                $"if(intersate = 0, ROUND(SUM(((ItemBuyingPrice*((Qty-free)))-(itemDiscount))*Tax/100))/2,0) AS 'TotalSGST', " +
                                $"if(intersate = 0, ROUND(SUM(((ItemBuyingPrice*((Qty-free)))-(itemDiscount))*Tax/100))/2,0) AS 'TotalCGST', " +
                                $"if(intersate != 0, ROUND(SUM(((ItemBuyingPrice*((Qty-free)))-(itemDiscount))*Tax/100)),0) AS 'TotalIGST', " +
                                $"ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax)/100),2) AS 'TaxAmt', " +
                                $"ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax)/100),2) AS 'TaxAmT', " +
                                $"DATE_FORMAT(date,'%Y-%m-%d') AS 'Date', " +
                                $"SUM(Qty) AS 'TQty', " +
                                $"SUM(TotalPrice) AS 'GTotalPrice', " +
                                $"ROUND(SUM(itemDiscount), 2) AS 'TotalDiscound', " +
                                $"SUM(ItemSellingPrice) AS 'TSellingPrice', " +
                                $"(SUM(TotalPrice) + {roundoff}) AS 'GTotalSumR', " +
                                $"ROUND(SUM((ItemBuyingPrice*Qty)-itemDiscount),2) AS 'Taxable' FROM inventory WHERE InvNo='{invoiceNoSql}' ";
                // Builds dt2 with the same lazy column pattern as dt1. The names are not
                // de-duplicated here, so each alias in the query must stay distinct.
                PrintDesignModel._PrintDataTablelList.dt2 = new DataTable();
                string[] dt2Columns;
                dt2Columns = null;
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(query1, (reader) =>
                {
                    if (dt2Columns == null)
                    {
                        int count = reader.VisibleFieldCount;
                        dt2Columns = new string[count];
                        for (int i = 0; i < count; i++)
                            dt2Columns[i] = reader.GetName(i);
                    }
                    return PelbeVanDb.ReadRow<object[]>(reader);
                }, ""))
                {
                    if (dt2Columns != null && PrintDesignModel._PrintDataTablelList.dt2.Columns.Count == 0)
                    {
                        foreach (var col in dt2Columns)
                            PrintDesignModel._PrintDataTablelList.dt2.Columns.Add(col);
                    }
                    PrintDesignModel._PrintDataTablelList.dt2.Rows.Add(row);
                }

                PrintDesignModel._PrintDataTablelList.dt3 = new DataTable();
                string[] dt3Columns;
                dt3Columns = null;
                // The QR text from the shipment details is escaped and selected as a literal. It
                // therefore arrives as a one-row table dt3 with a single column, QRSA.
                string qrSA = PrintDesignModel._PrintDataTablelList._Shipment.Zatca.QrCode;
                string query3 = "SELECT '" + MySqlConnector.MySqlHelper.EscapeString(qrSA ?? "") + "' AS 'QRSA'";
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(query3, (reader) =>
                {
                    if (dt3Columns == null)
                    {
                        int count = reader.VisibleFieldCount;
                        dt3Columns = new string[count];
                        for (int i = 0; i < count; i++)
                            dt3Columns[i] = reader.GetName(i);
                    }
                    return PelbeVanDb.ReadRow<object[]>(reader);
                }, ""))
                {
                    if (dt3Columns != null && PrintDesignModel._PrintDataTablelList.dt3.Columns.Count == 0)
                    {
                        foreach (var col in dt3Columns)
                            PrintDesignModel._PrintDataTablelList.dt3.Columns.Add(col);
                    }
                    PrintDesignModel._PrintDataTablelList.dt3.Rows.Add(row);
                }

                // The supplier is taken from the first inventory line. An empty id is replaced by
                // "0" before the lookup.
                string supplierId = PrintDesignModel._PrintDataTablelList.dt1.Rows[0]["SupplierId"].ToString();
                if (supplierId == "")
                    supplierId = "0";
                PrintDesignModel._PrintDataTablelList.dt4 = new DataTable();
                string[]? dt4Columns = null;
                // Supplier rows are read into the typed Supplier model and then copied into a
                // fixed set of columns for the template.
                await foreach (var sup in PelbeVanDb.MySQLStreamAsync(
                    "SELECT * FROM `supplier` WHERE `SupplierId` = '" + MySqlConnector.MySqlHelper.EscapeString(supplierId) + "';",
                    reader => PelbeVanDb.ReadRow<Models.Sealed.Supplier>(reader)))
                {
                    if (dt4Columns == null)
                    {
                        // These column names are what the template sees in dt4. The values written
                        // below must use exactly the same names.
                        dt4Columns = new[]
                        {
                            "SupplierId", "Supplier", "detail", "ShopAddress", "ShopName", "SupplierEmail",
                            "SupplierMob", "GST", "Opening", "OpeningDate", "status", "moredetails"
                        };
                        foreach (var col in dt4Columns)
                            PrintDesignModel._PrintDataTablelList.dt4.Columns.Add(col);
                    }

                    DataRow dr = PrintDesignModel._PrintDataTablelList.dt4.NewRow();
                    dr["SupplierId"] = sup.SupplierId ?? "0";
                    dr["Supplier"] = sup.SupplierName ?? string.Empty;
                    dr["detail"] = sup.Detail ?? string.Empty;
                    dr["ShopAddress"] = sup.ShopAddress ?? string.Empty;
                    dr["ShopName"] = sup.ShopName ?? string.Empty;
                    dr["SupplierEmail"] = sup.SupplierEmail ?? string.Empty;
                    dr["SupplierMob"] = sup.SupplierMob ?? string.Empty;
                    dr["GST"] = sup.GST ?? string.Empty;
                    // Null values become 0, DateTime.MinValue or an empty string, so the row never
                    // holds a null from the model.
                    dr["Opening"] = sup.Opening ?? 0;
                    dr["OpeningDate"] = sup.OpeningDate ?? DateTime.MinValue;
                    dr["status"] = sup.Status ?? string.Empty;
                    // The more-details object is stored as JSON text. A null value is replaced by
                    // a new default supplier_moredetails before it is serialized.
                    dr["moredetails"] = JsonConvert.SerializeObject(sup.Moredetails ?? new Models.SupplierModel.supplier_moredetails());
                    PrintDesignModel._PrintDataTablelList.dt4.Rows.Add(dr);
                }

                // The template is loaded only after all tables are filled. A blank or non-JSON
                // result aborts with an error and nothing is printed.
                string printDataJson = await PelbeVanPrintHelper.GetPrintData(Billformat);
                if (string.IsNullOrWhiteSpace(printDataJson) || !ZendeRixHelper.IsValidJson(printDataJson))
                {
                    MessageBox2.GetService().ShowE(
                        "Print template '" + Billformat + "' was not found.",
                        "Print PDF");
                    return;
                }

                // PrintDocAllAsync reads the tables from the shared list. Its boolean result
                // decides whether the failure message is shown.
                bool pdfSaved = await PrintDocAllAsync(printDataJson, PrinterNamex, null, Nprint);
                if (!pdfSaved)
                    MessageBox2.GetService().ShowE(
                        "Could not generate the purchase PDF.",
                        "Print PDF");
            }
            catch (Exception ex)
            {
                // Any exception from the queries or from printing ends up here as a message.
                // Tables filled before the failure remain on the shared list.
                MessageBox2.GetService().ShowE(ex.Message, "Print PDF");
            }
        }
        #endregion
        #region +++++++++ INVENTORY BILL PDF ++++++++++
        /// <summary>
        /// Follows the same flow as PrintPurchaseBill for an inventory bill. It has no shipment or
        /// QR table, takes Roundoff and Total from the inventory more-details JSON, and adds the
        /// supplier's cached account balance to the totals row.
        /// </summary>
        public static async Task PrintInventoryBill(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, bool printerd = false)
        {
            PrintDesignModel._PrintDataTablelList.Dispose();
            try
            {
                string invoiceNoSql = MySqlConnector.MySqlHelper.EscapeString(invoiceno ?? "");
                // Per-line columns: TotalD is TotalPrice times Discount percent. The GST splits
                // use the full Qty, with no free quantity, and round to 2 decimals after halving.
                // For example, price 100, Qty 2, itemDiscount 0 and Tax 5 give tax 10, so CGST =
                // SGST = 5.00 and IGST = 0 when intersate is 0.
                string query = $"SELECT ((inv.TotalPrice * inv.Discount) / 100) AS 'TotalD', inv.Tax AS 'tax', " +
                               $"if(inv.intersate = 0, ROUND((((inv.ItemBuyingPrice * inv.Qty) - inv.itemDiscount) * inv.Tax / 100) / 2, 2), 0) AS 'CGST', " +
                               $"if(inv.intersate = 0, ROUND((((inv.ItemBuyingPrice * inv.Qty) - inv.itemDiscount) * inv.Tax / 100) / 2, 2), 0) AS 'SGST', " +
                               $"if(inv.intersate != 0, ROUND((((inv.ItemBuyingPrice * inv.Qty) - inv.itemDiscount) * inv.Tax / 100), 2), 0) AS 'IGST', " +
                               $"(inv.TotalPrice + ((inv.ItemBuyingPrice * inv.Qty) - (inv.ItemBuyingPrice * inv.Qty * inv.Discount / 100)) * inv.Tax / 100) AS 'TotalW', " +
                               $"it.`porc` AS 'PorcItem', inv.* FROM inventory inv " +
                               $"LEFT OUTER JOIN items it ON it.UID = inv.uid WHERE inv.`InvNo`='{invoiceNoSql}' ";
                PrintDataModel.cx = 0;
                PrintDesignModel._PrintDataTablelList.dt1 = new DataTable();
                string[] dt1Columns;
                dt1Columns = null;
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, (reader) =>
                {
                    if (dt1Columns == null)
                    {
                        int count = reader.VisibleFieldCount;
                        dt1Columns = new string[count];
                        for (int i = 0; i < count; i++)
                            dt1Columns[i] = reader.GetName(i);
                    }
                    return PelbeVanDb.ReadRow<object[]>(reader);
                }, ""))
                {
                    // Uses the same duplicate-name suffixing as the purchase path, because inv.*
                    // can repeat names already produced by the computed columns or by it.porc.
                    if (dt1Columns != null && PrintDesignModel._PrintDataTablelList.dt1.Columns.Count == 0)
                    {
                        foreach (var col in dt1Columns)
                        {
                            string baseName = col;
                            string name = baseName;
                            int suffix = 1;
                            while (PrintDesignModel._PrintDataTablelList.dt1.Columns.Contains(name))
                                name = $"{baseName}_{suffix++}";
                            PrintDesignModel._PrintDataTablelList.dt1.Columns.Add(name);
                        }
                    }
                    PrintDesignModel._PrintDataTablelList.dt1.Rows.Add(row);
                }

                if (PrintDesignModel._PrintDataTablelList.dt1.Rows.Count == 0)
                {
                    MessageBox2.GetService().ShowN("No inventory lines found for this bill.", "Print PDF");
                    return;
                }
                string shopName = SettingsModel._PelbevanSet.ShopName;
                string shopPan = SettingsModel._PelbevanSet.TIN;
                string invoice = table;
                double roundoff = 0;
                double _advance = 0;
                // "Inventory" is looked up under an empty Table key in moredetails.
                if (invoice == "Inventory")
                    invoice = "";
                string moreDetailsStr = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{MySqlConnector.MySqlHelper.EscapeString(invoice ?? "")}' AND `RefNo`='{invoiceNoSql}';");
                // When the JSON is invalid, roundoff and _advance both stay 0, and the totals
                // query still runs with those zeros.
                if (ZendeRixHelper.IsValidJson(moreDetailsStr))
                {
                    InvetoryMore getInvMore = JsonConvert.DeserializeObject<InvetoryMore>(moreDetailsStr);
                    // The Total field of the stored details is used as the advance in the balance
                    // columns below.
                    roundoff = getInvMore.Roundoff;
                    _advance = getInvMore.Total;
                }

                // The supplier id comes from the first line and falls back to "0". It is used both
                // for the cached balance and for the supplier query.
                string Supid = PrintDesignModel._PrintDataTablelList.dt1.Rows[0]["SupplierId"].ToString();
                if (Supid == "")
                    Supid = "0";
                // A missing cached balance becomes 0, so AccBal and Balance1 still compute.
                double accbal = await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(Supid) ?? 0;
                // Totals row: the GST split applies when the intersate values over all lines sum
                // to 0. Balance is SUM(TotalPrice) minus the advance, to 2 decimals: 1500 - 500 =
                // 1000.00. Balance1 is the account balance minus SUM(TotalPrice), rounded to a
                // whole number: 2000 - 1500 = 500. The advance is written as a quoted literal,
                // which MySQL converts to a number in the arithmetic.
                string query1 = $"SELECT SUM(TotalPrice * Qty) AS 'STotalPrice', SUM(Qty) AS 'TQty', SUM(TotalPrice) AS 'GTotalPrice', SUM(ItemSellingPrice) AS 'TSellingPrice', count(InvId) AS 'ItemCount', " +
                                $"(SUM(TotalPrice) + {roundoff}) AS 'GTotalSumR', " +
                                $"ROUND(SUM((ItemBuyingPrice * Qty) - itemDiscount), 2) AS 'Taxable', " +
                                $"ROUND(SUM((((ItemBuyingPrice * Qty) - itemDiscount) * Tax) / 100), 2) AS 'TaxAmt', " +
                                $"ROUND(SUM((((ItemBuyingPrice * Qty) - itemDiscount) * Tax) / 100), 2) AS 'TaxAmT', " +
                                $"IF(SUM(intersate) = 0, ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax/100) / 2), 2),'0') AS 'TotalSGST', " +
                                $"IF(SUM(intersate) = 0, ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax/100) / 2), 2),'0') AS 'TotalCGST', " +
                                $"IF(SUM(intersate) != 0, ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax/100)), 2), '0') AS 'TotalIGST', " +
                                $"'{_advance}' AS 'Advance', {accbal} AS 'AccBal', ROUND({accbal} - SUM(TotalPrice)) AS 'Balance1', ROUND(SUM(TotalPrice) - '{_advance}',2) AS 'Balance' FROM inventory WHERE InvNo = '{invoiceNoSql}' ";
                PrintDesignModel._PrintDataTablelList.dt2 = new DataTable();
                string[] dt2Columns;
                dt2Columns = null;
                // Builds dt2 from the totals query, with columns created from the first row's
                // reader.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(query1, (reader) =>
                {
                    if (dt2Columns == null)
                    {
                        int count = reader.VisibleFieldCount;
                        dt2Columns = new string[count];
                        for (int i = 0; i < count; i++)
                            dt2Columns[i] = reader.GetName(i);
                    }
                    return PelbeVanDb.ReadRow<object[]>(reader);
                }, ""))
                {
                    if (dt2Columns != null && PrintDesignModel._PrintDataTablelList.dt2.Columns.Count == 0)
                    {
                        foreach (var col in dt2Columns)
                            PrintDesignModel._PrintDataTablelList.dt2.Columns.Add(col);
                    }
                    PrintDesignModel._PrintDataTablelList.dt2.Rows.Add(row);
                }

                // Builds the supplier table with the same fixed columns and null replacements as
                // the purchase path. The template therefore reads identical supplier fields from
                // either bill type.
                PrintDesignModel._PrintDataTablelList.dt4 = new DataTable();
                string[]? dt4Columns = null;
                await foreach (var sup in PelbeVanDb.MySQLStreamAsync(
                    "SELECT * FROM Supplier WHERE SupplierId = '" + MySqlConnector.MySqlHelper.EscapeString(Supid) + "';",
                    reader => PelbeVanDb.ReadRow<Models.Sealed.Supplier>(reader)))
                {
                    if (dt4Columns == null)
                    {
                        dt4Columns = new[]
                        {
                            "SupplierId", "Supplier", "detail", "ShopAddress", "ShopName", "SupplierEmail",
                            "SupplierMob", "GST", "Opening", "OpeningDate", "status", "moredetails"
                        };
                        foreach (var col in dt4Columns)
                            PrintDesignModel._PrintDataTablelList.dt4.Columns.Add(col);
                    }

                    DataRow dr = PrintDesignModel._PrintDataTablelList.dt4.NewRow();
                    dr["SupplierId"] = sup.SupplierId ?? "0";
                    dr["Supplier"] = sup.SupplierName ?? string.Empty;
                    dr["detail"] = sup.Detail ?? string.Empty;
                    dr["ShopAddress"] = sup.ShopAddress ?? string.Empty;
                    dr["ShopName"] = sup.ShopName ?? string.Empty;
                    dr["SupplierEmail"] = sup.SupplierEmail ?? string.Empty;
                    dr["SupplierMob"] = sup.SupplierMob ?? string.Empty;
                    dr["GST"] = sup.GST ?? string.Empty;
                    dr["Opening"] = sup.Opening ?? 0;
                    dr["OpeningDate"] = sup.OpeningDate ?? DateTime.MinValue;
                    dr["status"] = sup.Status ?? string.Empty;
                    dr["moredetails"] = JsonConvert.SerializeObject(sup.Moredetails ?? new Models.SupplierModel.supplier_moredetails());
                    PrintDesignModel._PrintDataTablelList.dt4.Rows.Add(dr);
                }

                // As in the purchase path, the template is fetched only after the tables are
                // ready, and a missing or invalid template stops before printing.
                string printDataJson = await PelbeVanPrintHelper.GetPrintData(Billformat);
                if (string.IsNullOrWhiteSpace(printDataJson) || !ZendeRixHelper.IsValidJson(printDataJson))
                {
                    MessageBox2.GetService().ShowE(
                        "Print template '" + Billformat + "' was not found.",
                        "Print PDF");
                    return;
                }

                // The print routine reads dt1, dt2 and dt4 from the shared list. dt3 is not
                // rebuilt in this method.
                bool pdfSaved = await PrintDocAllAsync(printDataJson, PrinterNamex, null, Nprint);
                if (!pdfSaved)
                    MessageBox2.GetService().ShowE(
                        "Could not generate the purchase PDF.",
                        "Print PDF");
            }
            catch (Exception ex)
            {
                // Exceptions are reported as a message and not rethrown. The caller's task
                // completes normally even when printing failed.
                MessageBox2.GetService().ShowE(ex.Message, "Print PDF");
            }
        }
        #endregion
    }
}
