/*
 * Builds and sends three kinds of printed documents: purchase orders from the lpo table, purchase
 * requisitions, and stock transfers. Each entry point streams its line rows from MySQL into the
 * shared _PrintDataTablelList.dt1. The purchase-order and stock-transfer paths also load a one-row
 * totals table into dt2, and the purchase-order path adds supplier details into dt4. Shipment
 * details are copied from a JSON moredetails record into the same shared object. Only after every
 * table is filled does a method call PelbeVanPrintHelper.GetPrintData with the template format,
 * and it prints only when the configured PrintMethod is "document". Small private helpers build
 * the stock-transfer filter and read row values safely.
 */
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Models;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Linq.Expressions;
using ClosedXML.Excel;
using static ZendeRix.Models.PrintDataModel;
using static ZendeRix.Models.PrintDesignModel;
using MxRoundMode = ZendeRix.Models.MexicoCfdiModels.MxRoundMode;
using EmailSender = ZendeRix.Models.EmailSenderModel.EmailSender;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Collections.Immutable;
using System.Collections.Concurrent;
using BarcodeStandard;
using ZendeRix.Models.Sealed;
using System.Diagnostics;
using static ZendeRix.Models.OffersModel.LastResult;
using static ZendeRix.Models.PaymentModes.PSBanks;
using ZendeRix.Models.WebFetchModel;
using System.Collections.Generic;
using MySqlBackup;
using System.Threading;
using System.Threading.Tasks;
using static ZendeRix.cs.PelbeVanLang;
using static ZendeRix.cs.PelbeVanWeb;
using static ZendeRix.cs.PelbeVanThread;
using System.Runtime.CompilerServices;
using static ZendeRix.cs.PrintHelper;


namespace ZendeRix.cs
{
    public static partial class PrintBulid
    {
        /// <summary>
        /// Fills the shared print tables in a fixed order for one purchase order and then prints
        /// it. The order is: line rows into dt1, the shipment/order JSON, a totals row into dt2,
        /// and the supplier into dt4. If the invoice has no line rows, nothing after the first
        /// query runs and the user gets no alert. Any exception is caught and shown only through
        /// the debug message service, so the returned task always completes normally.
        /// </summary>
        public static async Task PrintLpoBill(string Billformat, string PrinterNamex, string table, string invoiceno, string supp, bool Nprint = false, bool printerd = false)
        {
            try
            {
                {
                    // Runs before any table is rebuilt; dt1, dt2 and dt4 are then replaced with
                    // new DataTable instances further down.
                    PrintDesignModel._PrintDataTablelList.Dispose();
                    // Per-line query, filtered by the escaped invoice number. GST is split by the
                    // intersate text: when it is exactly 'False', half the line tax goes to each
                    // of CGST and SGST; otherwise the full tax goes to IGST, truncated to 2
                    // decimals. Example: price 100, Qty 3, itemDiscount 20, Tax 18 gives a base of
                    // 280 and tax of 50.4, so CGST = SGST = 25.2 and IGST = 0. TaxAmt excludes
                    // free quantity (Qty - free). JSON fields fall back to '' when absent.
                    string query1 = "SELECT DATE_FORMAT(lpo.Date,'%d/%m/%Y') AS 'Date', " +
                        $"((lpo.TotalPrice * lpo.Discount) / 100) AS 'TotalD', " +
                        $"lpo.Tax AS 'tax', lpo.TotalPrice  - lpo.itemDiscount AS 'TotalPrice', " +
                        $"if(intersate = 'False',TRUNCATE((((lpo.ItemBuyingPrice * lpo.Qty) - lpo.itemDiscount) * lpo.Tax/100)/2,2),0) AS 'CGST', " +
                        $"if(intersate = 'False',TRUNCATE((((lpo.ItemBuyingPrice * lpo.Qty) - lpo.itemDiscount) * lpo.Tax/100)/2,2),0) AS 'SGST', " +
                        $"if(intersate != 'False',TRUNCATE((((lpo.ItemBuyingPrice * lpo.Qty) - lpo.itemDiscount) * lpo.Tax/100),2),0) AS 'IGST', " +
                        $"COALESCE(lpo.moredetails->>'$.suppId','') AS 'SupplierId', " +
                        $"((lpo.ItemBuyingPrice * lpo.Qty) - lpo.itemDiscount) AS 'BuyingTotal', " +
                        $"COALESCE(lpo.moredetails->>'$.UomString','') AS 'Qtyin', " +
                        $"COALESCE(lpo.moredetails->>'$.Description','') AS 'Description', " +
                        $"((lpo.ItemBuyingPrice*((lpo.Qty-lpo.free))-(lpo.itemDiscount))*lpo.Tax/100) AS 'TaxAmt', " +
                        $"(lpo.TotalPrice+((lpo.ItemBuyingPrice * lpo.Qty) - (lpo.ItemBuyingPrice * lpo.Qty * lpo.Discount/100)) * lpo.Tax/100) AS 'TotalW', " +
                        $"lpo.Itemname AS 'item', lpo.*, " +
                        $"i.`Description` AS 'ItemDescription', i.`porc` AS 'PorcItem',  i.`code`, " +
                        $"COALESCE(CASE WHEN JSON_VALID(i.moredetails) THEN i.moredetails->>'$.StockDetails.Part' ELSE null END,'') AS 'ItemPart' " +
                        $"FROM lpo LEFT OUTER JOIN items i ON lpo.`uid` = i.`UID` " +
                        $"WHERE `InvNo` = '{PelbeVanDb.MEs(invoiceno ?? "")}' ";
                    // PrintDataModel.cx is set back to 0 before each new set of rows is loaded.
                    PrintDataModel.cx = 0;
                    _PrintDataTablelList.dt1 = new DataTable();
                    string[] dt1Columns = null;

                    // Stream rows to avoid large buffered result sets.
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync(query1, r =>
                    {
                        // The reader callback runs once per record. It captures the column names
                        // on the first record only, and they are reused when dt1's columns are
                        // created.
                        int fieldCount = r.FieldCount;
                        if (dt1Columns == null)
                        {
                            dt1Columns = new string[fieldCount];
                            for (int i = 0; i < fieldCount; i++)
                            {
                                dt1Columns[i] = r.GetName(i);
                            }
                        }
                        // Each record gets its own array because the values are returned from the
                        // callback and added as a DataTable row afterwards.
                        var values = new object[fieldCount];
                        r.GetValues(values);
                        return values;
                    }))
                    {
                        // Columns are created once, on the first streamed row. If the query
                        // returns no rows, dt1 stays without columns and has zero rows.
                        if (dt1Columns != null && _PrintDataTablelList.dt1.Columns.Count == 0)
                        {
                            foreach (string col in dt1Columns)
                            {
                                string selectedColumnName = col;
                                int suffix = 1;
                                // DataColumnCollection.Contains is case-insensitive, so the
                                // computed aliases clash with the lpo.* columns that follow them.
                                // The first occurrence keeps the plain name and later ones get _1,
                                // _2, and so on. For example, the computed TotalPrice (TotalPrice
                                // - itemDiscount) keeps "TotalPrice", lpo.TotalPrice becomes
                                // "TotalPrice_1", and lpo.Tax becomes "Tax_1" because 'tax' came
                                // first.
                                while (_PrintDataTablelList.dt1.Columns.Contains(selectedColumnName))
                                {
                                    selectedColumnName = $"{col}_{suffix++}";
                                }

                                _PrintDataTablelList.dt1.Columns.Add(selectedColumnName);
                            }
                        }

                        // Rows.Add(object[]) fills columns by position, which is why the column
                        // names were added in reader order.
                        _PrintDataTablelList.dt1.Rows.Add(row);
                    }
                    // Everything below needs at least one line row. With none, the method ends
                    // silently without printing.
                    if (_PrintDataTablelList.dt1.Rows.Count != 0)
                    {

                        {


                            string mybillname = SettingsModel._PelbevanSet.ShopName;
                            string mytin = SettingsModel._PelbevanSet.TIN;
                            string ptable = table;

                            double _advance = 0;

                            // For the "Inventory" table, the moredetails record is looked up with
                            // an empty `Table` value instead.
                            if (ptable == "Inventory")
                            {
                                ptable = "";
                            }
                            double roundoff = 0;
                            string _moredetails;
                            _moredetails = await PelbeVanDb.MySQLStringAsync($"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{PelbeVanDb.MEs(ptable ?? "")}' AND `RefNo` = '{PelbeVanDb.MEs(invoiceno ?? "")}';", "",false);
                            // Only valid JSON is deserialized. Otherwise roundoff and the advance
                            // stay 0, and no shipment or order fields are assigned.
                            if (ZendeRixHelper.IsValidJson(_moredetails))
                            {
                                var multipleBillDetails = JsonConvert.DeserializeObject<ZendeRix.Models.InvetoryModel.InvetoryMore>(_moredetails);
                                _PrintDataTablelList._Shipment = multipleBillDetails.ShipmentX;
                                // Each shipment part is copied only when present, so a missing
                                // part leaves whatever the shared field already held.
                                if (multipleBillDetails.ShipmentX.Addr != null)
                                {
                                    _PrintDataTablelList._Addr = multipleBillDetails.ShipmentX.Addr;
                                }

                                if (multipleBillDetails.ShipmentX.ShippingDtls != null)
                                {
                                    _PrintDataTablelList._ShippingDtls = multipleBillDetails.ShipmentX.ShippingDtls;
                                }

                                if (multipleBillDetails.ShipmentX.exportDetails != null)
                                {
                                    _PrintDataTablelList._ExportDetails = multipleBillDetails.ShipmentX.exportDetails;
                                }
                                if (multipleBillDetails.ShipmentX.DispatchDtls != null)
                                {
                                    _PrintDataTablelList._DispatchDetails = multipleBillDetails.ShipmentX.DispatchDtls;
                                }

                                // Deserialize and assign OrderT data
                                _PrintDataTablelList._OrderT = multipleBillDetails.Orderx;
                                // Apply custom table names for order units (CBM/Sqft) based on user preferences
                                ZendeRix.Models.SalesModel.OrderT.ApplyCustomTableNamesForPrint(_PrintDataTablelList._OrderT);

                                // Both values are inserted into the totals query as literals:
                                // roundoff is added to GTotalSumR, and the JSON Total is used as
                                // the advance.
                                roundoff = multipleBillDetails.Roundoff;
                                _advance = multipleBillDetails.Total;
                            }

                            // Aggregate query without GROUP BY, so it yields exactly one row.
                            // GTotalSumR is the sum of each line's base plus tax, plus the
                            // shipment charge and roundoff. Example: bases 280 at 18% and 100 at
                            // 5% give 330.4 + 105 = 435.4; adding a 50 charge and a -0.4 roundoff
                            // gives 485. If any line has an intersate other than 'False', '0', ''
                            // or NULL, all tax goes to TotalIGST; otherwise it is split equally
                            // into TotalCGST and TotalSGST. Balance is SUM(TotalPrice) minus the
                            // advance, for example 500 - 200 = 300.
                            var sqlQueryL = $"SELECT SUM(TotalPrice * Qty) AS 'STotalPrice', SUM(Qty) AS 'TQty', " +
                                $"SUM((lpo.ItemBuyingPrice * lpo.Qty) - lpo.itemDiscount ) AS 'GTotalPrice', " +
                                $"SUM(ItemSellingPrice) AS 'TSellingPrice', count(InvId) AS 'ItemCount', " +
                                $"SUM(ItemBuyingPrice * Qty) AS 'ttl', " +
                                $"SUM((lpo.ItemBuyingPrice * lpo.Qty) - lpo.itemDiscount)  AS 'TotalBuying', " +
                                $"(SUM(((((ItemBuyingPrice * Qty) - lpo.itemDiscount) * Tax)) / 100 + (lpo.ItemBuyingPrice * lpo.Qty) - lpo.itemDiscount) + COALESCE(m.moredetails->>'$.ShipmentX.ShipmentCharge',0) + {roundoff}) AS 'GTotalSumR', " +
                                $"ROUND((SUM((ItemBuyingPrice * Qty) * Tax)) / 100,2) AS 'TaxAmt', " +
                                $"ROUND(SUM((((lpo.ItemBuyingPrice * lpo.Qty) - lpo.itemDiscount) * lpo.Tax) / 100), 2) AS 'TaxSum', " +
                                $"ROUND(SUM((lpo.ItemBuyingPrice * lpo.Qty) - lpo.itemDiscount) + COALESCE(m.moredetails->>'$.ShipmentX.ShipmentCharge',0), 2) AS 'GTotalSumPrice', " +
                                $"IF(SUM(intersate != 'False' and intersate != '0' and intersate != '' and intersate is not null) = 0, TRUNCATE(SUM((((ItemBuyingPrice*Qty) - itemDiscount)*Tax/100) / 2), 2),'0') AS 'TotalSGST', " +
                                $"IF(SUM(intersate != 'False' and intersate != '0' and intersate != '' and intersate is not null) = 0, TRUNCATE(SUM((((ItemBuyingPrice*Qty) - itemDiscount)*Tax/100) / 2), 2),'0') AS 'TotalCGST', " +
                                $"IF(SUM(intersate != 'False' and intersate != '0' and intersate != '' and intersate is not null) != 0, TRUNCATE(SUM((((ItemBuyingPrice*Qty) - itemDiscount)*Tax/100)), 2), '0') AS 'TotalIGST', " +
                                $"'{_advance}' AS 'Advance', ROUND(SUM(TotalPrice)  - '{_advance}',2) AS 'Balance', lpo.* FROM lpo " +
                                $"LEFT OUTER JOIN (SELECT * FROM moredetails WHERE `mode` = 'Purchase Order' AND `Table` = 'lpo')m " +
                                $"ON m.RefNo = lpo.InvNo " +
                                $"WHERE InvNo = '{PelbeVanDb.MEs(invoiceno ?? "")}' ";

                            _PrintDataTablelList.dt2 = new DataTable();
                            string[] dt2Columns = null;

                            // Same streaming pattern as dt1, but the column names are added
                            // without renaming, so the select list must keep them distinct.
                            // DataColumnCollection.Add throws on a repeated name.
                            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sqlQueryL, r =>
                            {
                                int fieldCount = r.FieldCount;
                                if (dt2Columns == null)
                                {
                                    dt2Columns = new string[fieldCount];
                                    for (int i = 0; i < fieldCount; i++)
                                    {
                                        dt2Columns[i] = r.GetName(i);
                                    }
                                }
                                var values = new object[fieldCount];
                                r.GetValues(values);
                                return values;
                            }))
                            {
                                if (dt2Columns != null && _PrintDataTablelList.dt2.Columns.Count == 0)
                                {
                                    foreach (string col in dt2Columns)
                                    {
                                        _PrintDataTablelList.dt2.Columns.Add(col);
                                    }
                                }

                                _PrintDataTablelList.dt2.Rows.Add(row);
                            }
                            // Only an empty string becomes "0"; a null supplier id falls through
                            // to the ?? "" in the query.
                            string _s2 = supp;
                            if (_s2 == "") { _s2 = "0"; }
                            _PrintDataTablelList.dt4 = new DataTable();
                            string[] dt4Columns = null;

                            // Each supplier record is mapped to a Supplier object, with the
                            // SalesPerson and moredetails columns parsed from JSON. Every matching
                            // record adds one row to dt4.
                            await foreach (var x in PelbeVanDb.MySQLStreamAsync("SELECT * FROM supplier WHERE SupplierId = '" + PelbeVanDb.MEs(_s2 ?? "") + "';", r =>
                            {
                                return new Supplier
                                {
                                    idx = PelbeVanDb.MyGetInt(r, "idx"),
                                    SupplierId = PelbeVanDb.MyGetString(r, "SupplierId"),
                                    SupplierName = PelbeVanDb.MyGetString(r, "Supplier"),
                                    Detail = PelbeVanDb.MyGetString(r, "detail"),
                                    ShopAddress = PelbeVanDb.MyGetString(r, "ShopAddress"),
                                    ShopName = PelbeVanDb.MyGetString(r, "ShopName"),
                                    SupplierEmail = PelbeVanDb.MyGetString(r, "SupplierEmail"),
                                    Location = PelbeVanDb.MyGetString(r, "location"),
                                    SupplierMob = PelbeVanDb.MyGetString(r, "SupplierMob"),
                                    SalesPersons = JsonConvert.DeserializeObject<List<string>>(PelbeVanDb.MyGetString(r, "SalesPerson")),
                                    GST = PelbeVanDb.MyGetString(r, "GST"),
                                    Opening = PelbeVanDb.MyGetDouble(r, "Opening"),
                                    OpeningDate = PelbeVanDb.MyGetDateTime(r, "OpeningDate"),
                                    Status = PelbeVanDb.MyGetString(r, "status"),
                                    Active = PelbeVanDb.MyGetInt(r, "active"),
                                    created = PelbeVanDb.MyGetDateTime(r, "created"),
                                    FirmName = PelbeVanDb.MyGetString(r, "FirmName"),
                                    Address = PelbeVanDb.MyGetString(r, "Address"),
                                    Moredetails = JsonConvert.DeserializeObject<SupplierModel.supplier_moredetails>(PelbeVanDb.MyGetString(r, "moredetails")),
                                    Tbalance = PelbeVanDb.MyGetDouble(r, "Tbalance")
                                };
                            }))
                            {
                                // Defaulting to an empty details object lets the address columns
                                // below be read without null checks.
                                var m = x.Moredetails ?? new SupplierModel.supplier_moredetails();

                                if (dt4Columns == null)
                                {
                                    // Fixed column set, built once when the first supplier
                                    // arrives. The address parts inside moredetails are flattened
                                    // into plain columns, and the whole object is also kept as
                                    // serialized JSON.
                                    dt4Columns = new[] { "SupplierId","Supplier","detail","ShopAddress","ShopName","SupplierEmail",
                                                         "SupplierMob","GST","Opening","OpeningDate","status","moredetails",
                                                         "Country","Place","State","Street","Pincode","BuildingNo" };
                                    foreach (var col in dt4Columns) _PrintDataTablelList.dt4.Columns.Add(col);
                                }

                                var row = _PrintDataTablelList.dt4.NewRow();
                                // Missing values are written as defaults instead of left unset:
                                // "0" for the id, empty strings for text, 0 for Opening and
                                // DateTime.MinValue for OpeningDate.
                                row["SupplierId"] = x.SupplierId ?? "0";
                                row["Supplier"] = x.SupplierName ?? string.Empty;
                                row["detail"] = x.Detail ?? string.Empty;
                                row["ShopAddress"] = x.ShopAddress ?? string.Empty;
                                row["ShopName"] = x.ShopName ?? string.Empty;
                                row["SupplierEmail"] = x.SupplierEmail ?? string.Empty;
                                row["SupplierMob"] = x.SupplierMob ?? string.Empty;
                                row["GST"] = x.GST ?? string.Empty;
                                row["Opening"] = x.Opening ?? 0;
                                row["OpeningDate"] = x.OpeningDate ?? DateTime.MinValue;
                                row["status"] = x.Status ?? string.Empty;
                                row["moredetails"] = JsonConvert.SerializeObject(x.Moredetails ?? new SupplierModel.supplier_moredetails());
                                row["Country"] = m.Country ?? string.Empty;
                                row["Place"] = m.Place ?? string.Empty;
                                row["State"] = m.State ?? string.Empty;
                                row["Street"] = m.Street ?? string.Empty;
                                row["Pincode"] = m.Pincode ?? string.Empty;
                                row["BuildingNo"] = m.BuildingNo ?? string.Empty;

                                _PrintDataTablelList.dt4.Rows.Add(row);
                            }


                            // Runs last, once dt1, dt2, dt4 and the shipment fields hold this
                            // invoice's data.
                            string printContent = await PelbeVanPrintHelper.GetPrintData(Billformat);

                            // For any PrintMethod other than "document", the content is built but
                            // nothing is sent to a printer.
                            if (SettingsModel._PelbevanSet.PrintMethod == "document")
                            {
                                await PrintDocAllAsync(printContent, PrinterNamex, null, Nprint);
                            }

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Only the exception message is reported; the stack trace is not passed on.
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintLpoBill");
            }
        }
        /// <summary>
        /// Prints a purchase requisition from its line rows alone; no totals, supplier or shipment
        /// tables are loaded. There is no check for an empty result, so the template is built and
        /// printed even when the requisition number matches nothing. The shared tables are disposed
        /// before the try block, so a failure there is not caught here.
        /// </summary>
        public static async Task PrintPurchaseReqBill(string Billformat, string PrinterNamex, string invNo)
        {
            _PrintDataTablelList.Dispose();
            try
            {
                {
                    // Both UOM and Qtyin use the same fallback chain: moredetails.$.UomString when
                    // the JSON is valid and the value is non-empty, else items.Quantityin, else
                    // ''. For example, a row with moredetails {"UomString":""} and item Quantityin
                    // "Box" prints "Box". HsnCode is taken from items.NameAli, and PorcItem is
                    // always an empty column.
                    string query = $"SELECT purchaserequesition.*,\r\n    items.Description,\r\n    items.NameAli AS 'HsnCode',\r\n    '' AS 'PorcItem',\r\n    COALESCE(\r\n        NULLIF(CASE WHEN JSON_VALID(purchaserequesition.moredetails)\r\n            THEN purchaserequesition.moredetails->>'$.UomString' ELSE NULL END, ''),\r\n        items.Quantityin,\r\n        ''\r\n    ) AS 'UOM',\r\n    COALESCE(\r\n        NULLIF(CASE WHEN JSON_VALID(purchaserequesition.moredetails)\r\n            THEN purchaserequesition.moredetails->>'$.UomString' ELSE NULL END, ''),\r\n        items.Quantityin,\r\n        ''\r\n    ) AS 'Qtyin'\r\nFROM purchaserequesition\r\nLEFT JOIN items ON items.UID = purchaserequesition.uid\r\nWHERE purchaserequesition.PurchaseReqNo = '{PelbeVanDb.MEs(invNo ?? "")}'";
                    PrintDataModel.cx = 0;
                    _PrintDataTablelList.dt1 = new DataTable();
                    string[] dt1Columns = null;

                    // Stream rows to avoid large buffered result sets.
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, r =>
                    {
                        int fieldCount = r.FieldCount;
                        if (dt1Columns == null)
                        {
                            dt1Columns = new string[fieldCount];
                            for (int i = 0; i < fieldCount; i++)
                            {
                                dt1Columns[i] = r.GetName(i);
                            }
                        }
                        var values = new object[fieldCount];
                        r.GetValues(values);
                        return values;
                    }))
                    {
                        // Same case-insensitive renaming as the purchase-order path. If
                        // purchaserequesition has its own Description column, the joined
                        // items.Description becomes Description_1.
                        if (dt1Columns != null && _PrintDataTablelList.dt1.Columns.Count == 0)
                        {
                            foreach (string col in dt1Columns)
                            {
                                string selectedColumnName = col;
                                int suffix = 1;
                                while (_PrintDataTablelList.dt1.Columns.Contains(selectedColumnName))
                                {
                                    selectedColumnName = $"{col}_{suffix++}";
                                }

                                _PrintDataTablelList.dt1.Columns.Add(selectedColumnName);
                            }
                        }

                        _PrintDataTablelList.dt1.Rows.Add(row);
                    }
                    // No empty-result check precedes this, unlike the purchase-order and
                    // stock-transfer paths.
                    string printContent = await PelbeVanPrintHelper.GetPrintData(Billformat);

                    if (SettingsModel._PelbevanSet.PrintMethod == "document")
                    {
                        PrintDocAllAsync(printContent, PrinterNamex);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintPurchaseReqBill");
            }
        }
        /// <summary>
        /// Prints a stock transfer. It loads the line rows, derives From/To locations for each row,
        /// copies shipment details from moredetails and loads a one-row totals table. When no line
        /// matches the transfer, the user gets a notification instead of a print.
        /// </summary>
        public static async Task PrintStockTransferBill(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, bool printerd = false)
        {
            try
            {
                {
                    // An org rule chooses the line price source: "cost" (any case) uses the item's
                    // cost, and anything else uses the transfer row's BPrice. Example: quantity 4
                    // at cost 12.5 gives TBPrice 50.00.
                    string PriceSQL = ZendeRix.Models.PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType.Equals("cost", StringComparison.OrdinalIgnoreCase)
                        ? " i.cost AS 'PriceAmount', ROUND(i.cost * quantity,2) AS 'TBPrice' "
                        : " BPrice AS 'PriceAmount', ROUND(BPrice * quantity,2) AS 'TBPrice' ";

                    // The same filter is reused by the totals query, so lines and totals always
                    // cover the same rows.
                    string transferFilter = StockTransferPrintInvoiceWhere("s.", invoiceno);

                    // slno numbers rows 1, 2, 3… in result order, using the @a user variable that
                    // the cross-joined (SELECT @a:=0) resets for each query. StId is
                    // moredetails.$.idx when it is non-empty, else transferid. ReleaseLocation
                    // comes from moredetails.$.LocName, or '' when the JSON is invalid.
                    string query1 = $"SELECT (@a:=@a+1) AS 'slno', a.* FROM (SELECT s.*,i.VAT, i.cost,i.NameAli AS 'Alias', {PriceSQL}, " +
                        $"COALESCE(NULLIF(CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.idx' ELSE NULL END, ''), s.transferid) AS 'StId'," +
                        $"COALESCE(CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.LocName' ELSE null END,'') AS 'ReleaseLocation'," +
                        $"i.`code`, i.`Description`, " +
                        $"COALESCE(i.moredetails->>'$.StockDetails.Colour', '') AS 'Colour', " +
                        $"COALESCE(CASE WHEN JSON_VALID(i.moredetails) THEN i.moredetails->>'$.StockDetails.Part' ELSE null END,'') AS 'Part', " +
                        $"i.`Brand`, i.`porc` AS 'PorcItem' FROM {table} s " +
                        $"left outer join items i ON i.UID = s.uid WHERE {transferFilter})a, " +
                        $"(SELECT @a:= 0) AS x ";
                    PrintDataModel.cx = 0;

                    _PrintDataTablelList.dt1 = new DataTable();
                    string[] dt1Columns = null;

                    // Stream rows to avoid large buffered result sets.
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync(query1, r =>
                    {
                        int fieldCount = r.FieldCount;
                        if (dt1Columns == null)
                        {
                            dt1Columns = new string[fieldCount];
                            for (int i = 0; i < fieldCount; i++)
                            {
                                dt1Columns[i] = r.GetName(i);
                            }
                        }
                        var values = new object[fieldCount];
                        r.GetValues(values);
                        return values;
                    }))
                    {
                        // Column names are added as-is, with no renaming. A repeated name from s.*
                        // and the joined item columns would throw, and the catch below would
                        // report it.
                        if (dt1Columns != null && _PrintDataTablelList.dt1.Columns.Count == 0)
                        {
                            foreach (string col in dt1Columns)
                            {
                                _PrintDataTablelList.dt1.Columns.Add(col);
                            }
                        }

                        _PrintDataTablelList.dt1.Rows.Add(row);
                    }
                    if (_PrintDataTablelList.dt1.Rows.Count != 0)
                    {

                        {


                            string mybillname = SettingsModel._PelbevanSet.ShopName;
                            string mytin = SettingsModel._PelbevanSet.TIN;
                            string ptable = table;
                            // Ensure FromLocation / ToLocation columns are populated.
                            if (!_PrintDataTablelList.dt1.Columns.Contains("FromLocation"))
                                _PrintDataTablelList.dt1.Columns.Add("FromLocation");
                            if (!_PrintDataTablelList.dt1.Columns.Contains("ToLocation"))
                                _PrintDataTablelList.dt1.Columns.Add("ToLocation");

                            // Rows with a blank inout are treated as "Out". For "In", the row's
                            // location is the source and the release location is the destination;
                            // otherwise the two are swapped.
                            foreach (DataRow dr in _PrintDataTablelList.dt1.Rows)
                            {
                                // Columns are looked up case-insensitively, and a missing column
                                // reads as "".
                                string locSource = GetStockTransferRowString(dr, "location");
                                string locReleaseParsed = GetStockTransferReleaseLocation(dr);
                                // Example: shop "Main Store" with LocName "Rack 2" gives "Main
                                // Store - Rack 2". An empty LocName gives "Main Store", and an
                                // empty shop name gives "Rack 2".
                                string locRelease = string.IsNullOrWhiteSpace(locReleaseParsed) ? mybillname : (string.IsNullOrWhiteSpace(mybillname) ? locReleaseParsed : mybillname + " - " + locReleaseParsed);
                                string inout = GetStockTransferRowString(dr, "inout");
                                if (string.IsNullOrWhiteSpace(inout)) inout = "Out";

                                bool inOut = string.Equals(inout, "In", StringComparison.OrdinalIgnoreCase);
                                dr["FromLocation"] = inOut ? locSource : locRelease;
                                dr["ToLocation"] = inOut ? locRelease : locSource;
                            }
                            string ptrm;
                            // Unlike the purchase-order path, the table name is used here as
                            // given, with no "Inventory" mapping.
                            ptrm = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + PelbeVanDb.MEs(ptable ?? "") + "' AND `RefNo`='" + PelbeVanDb.MEs(invoiceno ?? "") + "';", "", false);
                            if (ZendeRixHelper.IsValidJson(ptrm))
                            {
                                  var multipleBillDetails = JsonConvert.DeserializeObject<ZendeRix.Models.ItemsModel.TransferMore>(ptrm);
                                _PrintDataTablelList._Shipment = multipleBillDetails.Shipmentx;
                                // Shipment parts are copied only when present. Invalid or missing
                                // JSON leaves every shared shipment field as it was.
                                if (multipleBillDetails.Shipmentx.Addr != null)
                                {
                                    _PrintDataTablelList._Addr = multipleBillDetails.Shipmentx.Addr;
                                }
                                if (multipleBillDetails.Shipmentx.DispatchDtls != null)
                                {
                                    _PrintDataTablelList._DispatchDetails = multipleBillDetails.Shipmentx.DispatchDtls;
                                }
                                if (multipleBillDetails.Shipmentx.exportDetails != null)
                                {
                                    _PrintDataTablelList._ExportDetails = multipleBillDetails.Shipmentx.exportDetails;
                                }
                                if (multipleBillDetails.Shipmentx.ShippingDtls != null)
                                {
                                    _PrintDataTablelList._ShippingDtls = multipleBillDetails.Shipmentx.ShippingDtls;
                                }
                            }

                            // Uses the same org rule as the line query, so TotalBPrice sums the
                            // same price that each line shows.
                            string _PriceSQL = ZendeRix.Models.PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType.Equals("cost", StringComparison.OrdinalIgnoreCase)
                                ? " ROUND(SUM(i.cost * quantity) ,2) AS 'TotalBPrice' "
                                : " ROUND(SUM(BPrice * quantity) ,2) AS 'TotalBPrice' ";

                            // Aggregate without GROUP BY, so dt2 receives a single totals row.
                            var sqlQueryL = $"SELECT ROUND(SUM(totalprice),2) AS 'TPrice',ROUND(SUM(discount),2) AS 'TDisc', {_PriceSQL}, SUM(quantity) AS 'TQty' FROM {table} s LEFT OUTER JOIN items i ON i.UID = s.uid " +
                                $"WHERE {transferFilter} ";

                            _PrintDataTablelList.dt2 = new DataTable();
                            string[] dt2Columns = null;

                            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sqlQueryL, r =>
                            {
                                int fieldCount = r.FieldCount;
                                if (dt2Columns == null)
                                {
                                    dt2Columns = new string[fieldCount];
                                    for (int i = 0; i < fieldCount; i++)
                                    {
                                        dt2Columns[i] = r.GetName(i);
                                    }
                                }
                                var values = new object[fieldCount];
                                r.GetValues(values);
                                return values;
                            }))
                            {
                                if (dt2Columns != null && _PrintDataTablelList.dt2.Columns.Count == 0)
                                {
                                    foreach (string col in dt2Columns)
                                    {
                                        _PrintDataTablelList.dt2.Columns.Add(col);
                                    }
                                }

                                _PrintDataTablelList.dt2.Rows.Add(row);
                            }

                            string printContent = await PelbeVanPrintHelper.GetPrintData(Billformat);

                            if (SettingsModel._PelbevanSet.PrintMethod == "document")
                            {
                                // Nprint is passed through to the print call unchanged.
                                PrintDocAllAsync(printContent, PrinterNamex, null, Nprint);
                            }
                            
                        }
                    }
                    else
                    {
                        // Shown whenever the filter matches no rows, which includes an empty or
                        // whitespace invoice number.
                        MessageBox2.GetService().Alert(
                            "No line items found for this transfer. Try re-saving the transfer or check transfer ID.",
                            "Print Stock Transfer",
                            Constants.MessageType.Notification
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintStockTransferBill");
            }
        }

        /// <summary>
        /// Builds the WHERE clause for a stock transfer. A blank invoice number gives "1=0", which
        /// matches no rows. Otherwise the trimmed, escaped value is compared with the row's
        /// transferid or with moredetails.$.idx (the latter only when the JSON is valid). Both
        /// sides are converted to utf8mb4 with utf8mb4_unicode_ci, so the comparison uses one
        /// collation and ignores case. Example: " 17 " with alias "s." matches s.`transferid` 17 or
        /// a moredetails of {"idx":"17"}. The alias must include its trailing dot.
        /// </summary>
        private static string StockTransferPrintInvoiceWhere(string tableAlias, string invoiceno)
        {
            if (string.IsNullOrWhiteSpace(invoiceno))
            {
                return "1=0";
            }

            string v = PelbeVanDb.MEs(invoiceno.Trim());
            string directTransferId = tableAlias + "`transferid`";
            string idxExpr = $"CASE WHEN JSON_VALID({tableAlias}`moredetails`) THEN {tableAlias}`moredetails`->>'$.idx' ELSE NULL END";
            return $"(CONVERT({directTransferId} USING utf8mb4) COLLATE utf8mb4_unicode_ci = CONVERT('{v}' USING utf8mb4) COLLATE utf8mb4_unicode_ci " +
                   $"OR (JSON_VALID({tableAlias}`moredetails`) AND CONVERT({idxExpr} USING utf8mb4) COLLATE utf8mb4_unicode_ci = CONVERT('{v}' USING utf8mb4) COLLATE utf8mb4_unicode_ci))";
        }

        /// <summary>
        /// Returns a trimmed string value from a row, matching the column name case-insensitively.
        /// It returns "" for a null row, a detached row, a blank name or a missing column. A DBNull
        /// value also becomes "" through ToString.
        /// </summary>
        private static string GetStockTransferRowString(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || string.IsNullOrWhiteSpace(columnName))
            {
                return "";
            }

            foreach (DataColumn dataColumn in row.Table.Columns)
            {
                if (string.Equals(dataColumn.ColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return row[dataColumn]?.ToString()?.Trim() ?? "";
                }
            }

            return "";
        }

        /// <summary>
        /// Prefers the ReleaseLocation column produced by the line query. It falls back to LocName
        /// inside the row's moredetails JSON, and any parse failure gives "".
        /// </summary>
        private static string GetStockTransferReleaseLocation(DataRow row)
        {
            string direct = GetStockTransferRowString(row, "ReleaseLocation");
            if (!string.IsNullOrWhiteSpace(direct))
            {
                return direct;
            }

            string moredetails = GetStockTransferRowString(row, "moredetails");
            if (string.IsNullOrWhiteSpace(moredetails) || !ZendeRixHelper.IsValidJson(moredetails))
            {
                return "";
            }

            try
            {
                var parsed = JsonConvert.DeserializeObject<ZendeRix.Models.ItemsModel.stockTransferMore>(moredetails);
                return parsed?.LocName?.Trim() ?? "";
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Admits one holder at a time, with an initial and maximum count of 1, and is shared by
        /// all callers in the process.
        /// </summary>
        private static readonly SemaphoreSlim RenderGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds one DataRow together with a RouteToken that starts empty and a list of (Name, Vat)
        /// source pairs that starts empty.
        /// </summary>
        private sealed class KotTicket
        {
            public DataRow Row;
            public string RouteToken = "";
            public List<(string Name, string Vat)> Sources = new();
        } 
    }
}
