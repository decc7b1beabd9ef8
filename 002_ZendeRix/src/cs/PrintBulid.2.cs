/*
 * Prepares and prints sales and purchase bills from print templates by filling the shared
 * PrintDesignModel._PrintDataTablelList that the template renderer reads. A sales bill is either
 * handed to a remote print queue or, when printed locally, has its shared data reloaded, its
 * template JSON opened and the bill rendered when the print method setting is "document". Purchase
 * bills are loaded from the inventory, moredetails and supplier tables into four DataTables plus
 * the parsed extra details. Rows of one variant group are merged into a single line before those
 * tables are stored. Each local path disposes the shared list before refilling it, and the public
 * purchase and inventory entry points pass their work through RunUnderRenderGate.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.SalesModel;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.cs {
    public static partial class PrintBulid {
        /// <summary>
        /// Returns true when the job is queued remotely or the local path finishes, and false when
        /// a remote printer has no target or any step throws. The printer's BillFormat is filled in
        /// only when empty, but the Billformat argument is what gets queued or opened as the
        /// template.
        /// </summary>
        static async Task<bool> PrintCoreBillCore(string Billformat, PrintTargetModel printer, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx, bool Nprint, bool printerd, string forcePrinterName) {
            if (printer == null) { printer = new PrintTargetModel(); }
            if (string.IsNullOrEmpty(printer.BillFormat)) { printer.BillFormat = Billformat; }
            try {
                string json, Printerx;
                // Remote routing is considered only when no printer name is forced and Nprint is
                // false; either one sends the bill straight to local rendering.
                if (string.IsNullOrEmpty(forcePrinterName) && !Nprint) {
                    bool isRemotePrinter = IsConfiguredRemotePrinter(printer);
                    int routedPrinterId = isRemotePrinter ? ResolveRemotePrinterId(printer) : 0;
                    if (isRemotePrinter) {
                        // The order's own PrintID, when positive, replaces the id from
                        // ResolveRemotePrinterId, but only for a printer with no positive
                        // PrinterConfigId.
                        if (!printer.PrinterConfigId.HasValue || printer.PrinterConfigId.Value <= 0) {
                            if (_InvoiceDtx?.Orderx != null && _InvoiceDtx.Orderx.PrintID > 0) { routedPrinterId = _InvoiceDtx.Orderx.PrintID; }
                        }
                    }
                    if (isRemotePrinter) {
                        if (routedPrinterId > 0) {
                            // The table name has its backticks doubled and the invoice number goes
                            // through MEs before both are placed in the SQL text; a null result is
                            // queued as an empty invoice type.
                            string invoType = await PelbeVanDb.MySQLStringAsync("SELECT `invoicetype` FROM `" + (_InvoiceDtx.Table ?? "").Replace("`", "``") + "` WHERE `InvoiceNo`='" + PelbeVanDb.MEs(Convert.ToString(_InvoiceDtx.InvoiceNo) ?? "") + "' LIMIT 1;", "");
                            await PrintQueueHelper.EnqueueAsync(routedPrinterId, "Bill", _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, Billformat, "", invoType ?? "", "");
                            // Once queued, nothing is rendered on this machine.
                            return true;
                        }
                        // A Remote printer with no resolved id stops here with an error and false,
                        // without falling back to local printing.
                        MessageBox2.GetService().ShowE("\"" + printer.PrinterName + "\" is marked Remote but no remote printer is assigned to it in Printer Configuration. Open Settings > Printer > Manage Printer Configuration and assign one, or uncheck Remote to print locally again.", "Network Print Server");
                        return false;
                    }
                }
                // The shared print data is disposed before the billers and the sales tables for
                // this invoice are loaded into it.
                PrintDesignModel._PrintDataTablelList.Dispose();
                await PelbeVanInvoiceHelper.LoadAllBiller();
                await PrintDesignModel._PrintDataTablelList.sales.LoadSalesDt(_InvoiceDtx, printerd);
                PrintDataModel.cx = 0;
                json = await OpenTemplateJson(Billformat);
                // A forced printer name takes precedence over the printer's own name.
                Printerx = !string.IsNullOrEmpty(forcePrinterName) ? forcePrinterName : printer.PrinterName;
                // Rendering happens only for the "document" print method; any other value still
                // returns true without printing anything here.
                if (SettingsModel._PelbevanSet.PrintMethod == "document") { await PrintDocAllAsync(json, Printerx, null, Nprint); }
                return true;
            } catch (Exception ex) {
                // An exception from any step, including template loading, is shown to the user and
                // turns into false.
                MessageBox2.GetService().ShowE(ex.Message, "Invoice Template PrintCoreBill 2");
                return false;
            }
        }
        /// <summary>
        /// Collapses inventory rows that share a VariantGroup and uid into the first row, summing
        /// amounts and appending a variant summary to its name. Example: rows "Shirt" with
        /// VGroupCode S, VGroupName Small, Qty 2, and VGroupCode M, VGroupName Medium, Qty 3,
        /// become one row with Qty 5 named "Shirt (S -S|Small x2, M -M|Medium x3)".
        /// </summary>
        private static void MergeVariantGroupRows(System.Data.DataTable dt) {
            // Tables with fewer than two rows or no VariantGroup column are left unchanged.
            if (dt == null || dt.Rows.Count < 2 || !dt.Columns.Contains("VariantGroup")) return;
            var groups = new Dictionary<string, List<System.Data.DataRow>>();
            foreach (System.Data.DataRow r in dt.Rows) {
                string pg = r["VariantGroup"]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(pg)) {
                    // Adding uid keeps the same variant group on different items apart; rows with
                    // an empty VariantGroup are never merged.
                    string gk = pg + "|" + (dt.Columns.Contains("uid") ? r["uid"]?.ToString() : "");
                    if (!groups.TryGetValue(gk, out var l)) groups[gk] = l = new List<System.Data.DataRow>();
                    l.Add(r);
                }
            }
            var sumCols = new[] { "Qty", "free", "TotalPrice", "itemDiscount", "Taxable", "TaxAmt", "TaxAmount", "SGST", "CGST", "IGST" };
            foreach (var grp in groups.Values) {
                // A group with a single row has nothing to merge and keeps its original name.
                if (grp.Count < 2) continue;
                System.Data.DataRow first = grp[0];
                var parts = new List<string>();
                // Sub-groups are keyed by "code|name", and that key, pipe included, is what
                // appears in the description text.
                foreach (var vg in grp.GroupBy(r => (r.Table.Columns.Contains("VGroupCode") ? r["VGroupCode"]?.ToString() ?? "" : "") + "|" + (r.Table.Columns.Contains("VGroupName") ? r["VGroupName"]?.ToString() ?? "" : ""))) {
                    var sub = vg.ToList();
                    // A sub-group of several rows whose Qty text has no digit other than 0, such
                    // as "0" or "0.00", is listed by row names only, e.g. "Red, Blue -C1|Colour".
                    if (sub.Count > 1 && sub.All(r => !r["Qty"].ToString().Any(ch => char.IsAsciiDigit(ch) && ch != '0'))) {
                        parts.Add(string.Join(", ", sub.Select(r => r["Name"].ToString())) + " -" + vg.Key);
                    } else {
                        foreach (var r in sub) {
                            string vc = r.Table.Columns.Contains("VGroupCode") ? r["VGroupCode"]?.ToString() ?? "" : "";
                            string vName = vc.Length > 0 ? vc + " -" + vg.Key : vg.Key;
                            // Quantities are shown as absolute values in the table's locale, so a
                            // Qty of -2 prints as "x2".
                            parts.Add(vName + " x" + Math.Abs(MathHelper.ToDouble(r, "Qty")).ToString(dt.Locale));
                        }
                    }
                }
                string desc = string.Join(", ", parts.Where(l => !string.IsNullOrWhiteSpace(l)));
                // The sums include the first row's own value and are written back as strings
                // formatted with the table locale.
                foreach (var col in sumCols) if (first.Table.Columns.Contains(col)) first[col] = grp.Sum(r => MathHelper.ToDouble(r, col)).ToString(first.Table.Locale);
                // The summary is appended only to Itemname and Name cells that already hold text.
                if (desc.Length > 0) foreach (var nc in new[] { "Itemname", "Name" }) if (dt.Columns.Contains(nc) && (first[nc]?.ToString() ?? "").Length > 0) first[nc] = (first[nc]?.ToString() ?? "") + " (" + desc + ")";
                // The other rows are removed only after grouping is done, so the first row keeps
                // its position in the table.
                for (int ii = 1; ii < grp.Count; ii++) dt.Rows.Remove(grp[ii]);
            }
        }
        public static Task PrintPurchaseBill(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, bool printerd = false) {
            return RunUnderRenderGate(() => PrintPurchaseBillCore(Billformat, PrinterNamex, table, invoiceno, Nprint, printerd));
        }
        /// <summary>
        /// The printerd argument is not read here. Dispose runs outside the try, so an exception
        /// from it reaches the caller instead of the message box.
        /// </summary>
        private static async Task PrintPurchaseBillCore(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint, bool printerd) {
            PrintDesignModel._PrintDataTablelList.Dispose();
            try {
                var data = await LoadPurchaseBillPrintDataAsync(table, invoiceno);
                // A null result means the invoice has no inventory lines, and nothing is printed.
                if (data is null) { MessageBox2.GetService().ShowN("No inventory lines found for this bill.", "Print PDF"); MessageBox2.GetService().Debug("No inventory lines found for this bill.", "Print PDF 3"); return; }
                PrintDataModel.cx = 0;
                // The four tables replace the shared ones before the extra details are applied on
                // top.
                PrintDesignModel._PrintDataTablelList.dt1 = data.Dt1; PrintDesignModel._PrintDataTablelList.dt2 = data.Dt2; PrintDesignModel._PrintDataTablelList.dt3 = data.Dt3; PrintDesignModel._PrintDataTablelList.dt4 = data.Dt4;
                ApplyPurchaseBillMore(data.More);
                var printjson = await PelbeVanPrintHelper.GetPrintData(Billformat);
                // A missing template or one that is not valid JSON stops the print with an error.
                if (string.IsNullOrWhiteSpace(printjson) || !ZendeRixHelper.IsValidJson(printjson)) { MessageBox2.GetService().ShowE($"Print template '{Billformat}' was not found.", "Print PDF"); MessageBox2.GetService().Debug($"Print template '{Billformat}' was not found.", "Print PDF 1"); return; }
                if (!await PrintDocAllAsync(printjson, PrinterNamex, null, Nprint)) { MessageBox2.GetService().ShowE("Could not generate the purchase PDF.", "Print PDF"); MessageBox2.GetService().Debug("Could not generate the purchase PDF.", "Print PDF 2"); return; }
            } catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "Print PDF"); MessageBox2.GetService().Debug(ex.Message, "Print PDF 4"); }
        }
        /// <summary>
        /// Only dt3 and the extra details are replaced; dt1, dt2 and dt4 keep whatever the shared
        /// list already holds.
        /// </summary>
        public static void ApplyPurchaseBillExtras(PurchaseBillPrintData data) { PrintDesignModel._PrintDataTablelList.dt3 = data.Dt3; ApplyPurchaseBillMore(data.More); }
        /// <summary>
        /// A null argument changes nothing. _Shipment is always overwritten, even with null, while
        /// the address, export, dispatch and shipping parts are replaced only when present, so
        /// earlier values otherwise remain.
        /// </summary>
        public static void ApplyPurchaseBillMore(InvMoreDetails more) {
            if (more is null) return;
            PrintDesignModel._PrintDataTablelList._Shipment = more.Shipmentx;
            if (more.Shipmentx?.Addr is not null) PrintDesignModel._PrintDataTablelList._Addr = more.Shipmentx.Addr;
            if (more.Shipmentx?.exportDetails is not null) PrintDesignModel._PrintDataTablelList._ExportDetails = more.Shipmentx.exportDetails;
            if (more.Shipmentx?.DispatchDtls is not null) PrintDesignModel._PrintDataTablelList._DispatchDetails = more.Shipmentx.DispatchDtls;
            if (more.Shipmentx?.ShippingDtls is not null) PrintDesignModel._PrintDataTablelList._ShippingDtls = more.Shipmentx.ShippingDtls;
            PrintDesignModel._PrintDataTablelList._OrderT = more.Orderx;
            // Coupons and custom table names are applied to the order only after it has been
            // stored in the shared list.
            SyncIssuedGroupCouponsForPrint(PrintDesignModel._PrintDataTablelList._OrderT, more);
            ZendeRix.Models.SalesModel.OrderT.ApplyCustomTableNamesForPrint(PrintDesignModel._PrintDataTablelList._OrderT);
        }
        public static async Task<PurchaseBillPrintData> LoadPurchaseBillPrintDataAsync(string table, string invoiceno) {
            // The escaped invoice number is reused in every query below.
            invoiceno = PelbeVanDb.MEs(invoiceno ?? "");
            // SGST and CGST each take half of the rounded line tax when intersate is 0, and IGST
            // takes all of it otherwise. Example: price 100, Qty 3, free 1, itemDiscount 10, Tax
            // 18 gives (200-10)*18/100 = 34.2, rounded to 34, so SGST = CGST = 17 and IGST = 0.
            var dt1 = await LoadRawTableAsync($"SELECT inv.*, " + $"inv.`moredetails`->>'$.RetInvNo' AS 'RetInvNo', " + $"inv.`moredetails`->>'$.RetBillNo' AS 'RetBillNo', " + $"DATE_FORMAT(inv.`moredetails`->>'$.RetBillDate','%Y-%m-%d') AS 'RetBillDate', " + $"inv.`moredetails`->>'$.VariantGroup' AS 'VariantGroup', inv.`moredetails`->>'$.VCode' AS 'VGroupCode', inv.`moredetails`->>'$.VName' AS 'VGroupName', " + $"((inv.`ItemBuyingPrice` - ((inv.`ItemBuyingPrice`/100) * inv.`Discount`)) * (inv.`Qty` - inv.`free`)) AS 'Taxable', " + $"((( ItemBuyingPrice*(inv.`Qty` - inv.`free`))-(itemDiscount))*Tax/100) AS 'TaxAmt', " + $"((( inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100) AS 'TaxAmount', " + $"if (intersate = 0, ROUND((((inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100))/2,0) AS 'SGST', " + $"if (intersate = 0, ROUND((((inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100))/2,0) AS 'CGST', " + $"if (intersate != 0, ROUND(((( inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100)),0) AS 'IGST', " + $"it.`porc` AS 'PorcItem', it.`code` AS 'code', it.* FROM inventory inv LEFT OUTER JOIN items it ON it.UID = inv.uid WHERE inv.`InvNo`='{invoiceno}' ", true);
            // Merging runs before the empty check, and it never removes every row of a non-empty
            // table.
            MergeVariantGroupRows(dt1);
            if (dt1.Rows.Count == 0) return null;
            // Purchase_Return bills look up their extra details under an empty Table value.
            var moreTable = table == "Purchase_Return" ? "" : table;
            double roundoff = 0; string shipCharge = "0"; InvMoreDetails moredetailsx = null;
            var moredetailsJson = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` " + "WHERE `Table`='" + PelbeVanDb.MEs(moreTable) + "' AND `RefNo`='" + invoiceno + "';", "");
            if (ZendeRixHelper.IsValidJson(moredetailsJson)) {
                moredetailsx = JsonConvert.DeserializeObject<InvMoreDetails>(moredetailsJson);
                shipCharge = (moredetailsx?.Shipmentx?.ShipmentCharge ?? 0).ToString(CultureInfo.InvariantCulture);
                roundoff = moredetailsx?.Shipmentx?.roundoff ?? 0;
                // When the shipment roundoff is 0, the top-level "Roundoff" JSON property is used
                // instead.
                if (roundoff == 0) roundoff = ZendeRixHelper.ToDouble((JObject.Parse(moredetailsJson)["Roundoff"]?.ToString() ?? "0"));
            }
            // Invariant culture keeps '.' as the decimal separator, because both numbers are
            // pasted into the SQL text as literals.
            var roundoffSql = roundoff.ToString(CultureInfo.InvariantCulture);
            // GTotalSumR adds shipping and roundoff to the line totals. Example: totals 1000,
            // shipping 50 and roundoff -0.4 give 1049.6.
            var dt2 = await LoadRawTableAsync($"SELECT SUM(TotalPrice * Qty) AS 'STotalPrice', " + $"if(intersate = 0, ROUND(SUM(((ItemBuyingPrice*((Qty-free)))-(itemDiscount))*Tax/100))/2,0) AS 'TotalSGST', " + $"if(intersate = 0, ROUND(SUM(((ItemBuyingPrice*((Qty-free)))-(itemDiscount))*Tax/100))/2,0) AS 'TotalCGST', " + $"if(intersate != 0, ROUND(SUM(((ItemBuyingPrice*((Qty-free)))-(itemDiscount))*Tax/100)),0) AS 'TotalIGST', " + $"ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax)/100),2) AS 'TaxAmt', " + $"ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax)/100),2) AS 'TaxAmT', " + $"DATE_FORMAT(date,'%Y-%m-%d') AS 'Date', " + $"SUM(Qty) AS 'TQty', " + $"SUM(TotalPrice) AS 'GTotalPrice', " + $"ROUND(SUM(itemDiscount), 2) AS 'TotalDiscound', " + $"SUM(ItemSellingPrice) AS 'TSellingPrice', " + $"ROUND(SUM(TotalPrice) + " + shipCharge + " + " + roundoffSql + ", 2) AS 'GTotalSumR', " + roundoffSql + " AS 'Roundoff', " + $"ROUND(SUM((ItemBuyingPrice*Qty)-itemDiscount),2) AS 'Taxable' FROM inventory WHERE InvNo='{invoiceno}' ", false);
            var dt3 = new DataTable();
            dt3.Columns.Add("QRSA");
            // dt3 always has exactly one QRSA row, which is empty when no QR code is stored.
            dt3.Rows.Add((object)(moredetailsx?.Shipmentx?.Zatca?.QrCode ?? ""));
            // An empty SupplierId on the first inventory row is queried as "0".
            var supplierId = dt1.Rows[0]["SupplierId"].ToString() ?? ""; if (supplierId == "") supplierId = "0"; supplierId = PelbeVanDb.MEs(supplierId);
            var dt4 = new DataTable();
            string[] dt4Columns = null;
            await foreach (var row in PelbeVanDb.MySQLStreamAsync($"SELECT * FROM `supplier` WHERE `SupplierId` = '{supplierId}';", r => new Supplier {
                            SupplierId = r["SupplierId"]?.ToString(),
                            SupplierName = r["Supplier"]?.ToString(),
                            Detail = r["detail"]?.ToString(),
                            ShopAddress = r["ShopAddress"]?.ToString(),
                            ShopName = r["ShopName"]?.ToString(),
                            SupplierEmail = r["SupplierEmail"]?.ToString(),
                            SupplierMob = r["SupplierMob"]?.ToString(),
                            GST = r["GST"]?.ToString(),
                            Opening = r["Opening"] is DBNull ? (double?)null : Convert.ToDouble(r["Opening"], CultureInfo.InvariantCulture),
                            OpeningDate = r["OpeningDate"] is DBNull ? (DateTime?)null : Convert.ToDateTime(r["OpeningDate"], CultureInfo.InvariantCulture),
                            Status = r["status"]?.ToString(),
                            Moredetails = JsonConvert.DeserializeObject<ZendeRix.Models.SupplierModel.supplier_moredetails>(r["MoreDetails"]?.ToString() ?? "")
                        })) {
                // Columns are created on the first supplier row, so when no supplier matches, dt4
                // stays with no columns and no rows.
                if (dt4Columns is null) { dt4Columns = new[]{ "SupplierId","Supplier","detail","ShopAddress","ShopName","SupplierEmail","SupplierMob","GST","Opening","OpeningDate","status","moredetails","Country","Place","City","State","Street","Pincode","BuildingNo" }; foreach (var c in dt4Columns) dt4.Columns.Add(c); }
                var moredetails = row.Moredetails ?? new ZendeRix.Models.SupplierModel.supplier_moredetails();
                // A null Opening becomes 0 and a null OpeningDate becomes DateTime.MinValue. City
                // is filled from moredetails.Place, and the details are serialized back to JSON,
                // with an empty object when absent.
                var dr = dt4.NewRow(); dr["SupplierId"] = row.SupplierId ?? "0"; dr["Supplier"] = row.SupplierName ?? string.Empty; dr["detail"] = row.Detail ?? string.Empty; dr["ShopAddress"] = row.ShopAddress ?? string.Empty; dr["ShopName"] = row.ShopName ?? string.Empty; dr["SupplierEmail"] = row.SupplierEmail ?? string.Empty; dr["SupplierMob"] = row.SupplierMob ?? string.Empty; dr["GST"] = row.GST ?? string.Empty; dr["Opening"] = row.Opening ?? 0; dr["OpeningDate"] = row.OpeningDate ?? DateTime.MinValue; dr["status"] = row.Status ?? string.Empty; dr["moredetails"] = JsonConvert.SerializeObject(moredetails); dr["Country"] = moredetails.Country ?? string.Empty; dr["Place"] = moredetails.Place ?? string.Empty; dr["City"] = moredetails.Place ?? string.Empty; dr["State"] = moredetails.State ?? string.Empty; dr["Street"] = moredetails.Street ?? string.Empty; dr["Pincode"] = moredetails.Pincode ?? string.Empty; dr["BuildingNo"] = moredetails.BuildingNo ?? string.Empty; dt4.Rows.Add(dr);
            }
            return new PurchaseBillPrintData(dt1, dt2, dt3, dt4, moredetailsx);
        }
        /// <summary>
        /// Forwards all arguments unchanged to PrintInventoryBillCore inside RunUnderRenderGate.
        /// </summary>
        public static Task PrintInventoryBill(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, bool printerd = false) {
            return RunUnderRenderGate(() => PrintInventoryBillCore(Billformat, PrinterNamex, table, invoiceno, Nprint, printerd));
        }
    }
}
