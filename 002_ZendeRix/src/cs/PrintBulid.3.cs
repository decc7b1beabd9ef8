/*
 * Loads purchase-side bill data from MySQL into DataTables and publishes it on the static print
 * context (PrintDesignModel._PrintDataTablelList) as dt1 (lines), dt2 (totals) and dt4 (supplier),
 * plus shipment and order packets, then renders with PrintDocAllAsync using a template JSON from
 * GetPrintData. Inventory bills, LPOs, purchase requisitions and stock transfers each follow the
 * same order: dispose the context, fill it, fetch the template, print. PrintDocAllAsync is handed
 * only the template, printer and Nprint flag, so the tables must be published before it runs. The
 * public print entry points run their work through RunUnderRenderGate. The Load* methods return
 * data without touching the context, so publishing is left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.cs
{
    public static partial class PrintBulid
    {
        #region Inventory Bill Print

        /// <summary>
        /// Runs the whole inventory bill pipeline. An empty bill gives a notification instead of a
        /// print, a missing template stops before rendering, and any exception inside the try is
        /// shown to the user and also sent to Debug.
        /// </summary>
        private static async Task PrintInventoryBillCore(string Billformat, string PrinterNamex, string table, string invoiceno, Boolean Nprint, Boolean printerd)
	{
		// This call sits outside the try, so an exception thrown here reaches the caller instead
		// of the message box below.
		ZendeRix.Models.PrintDesignModel._PrintDataTablelList.Dispose();
			try
			{
				// A null invoice number becomes an empty string, and the escaped value is reused
				// unchanged in every later query of this method.
				invoiceno = PelbeVanDb.MEs(invoiceno ?? "");

				// Bill line-level data: inventory rows joined with the item master.
				var sql = $"SELECT ((inv.TotalPrice * inv.Discount) / 100) AS 'TotalD', inv.Tax AS 'tax', " +
				          $"if(inv.intersate = 0, ROUND((((inv.ItemBuyingPrice * inv.Qty) - inv.itemDiscount) * inv.Tax / 100) / 2, 2), 0) AS 'CGST', " +
				          $"if(inv.intersate = 0, ROUND((((inv.ItemBuyingPrice * inv.Qty) - inv.itemDiscount) * inv.Tax / 100) / 2, 2), 0) AS 'SGST', " +
				          $"if(inv.intersate != 0, ROUND((((inv.ItemBuyingPrice * inv.Qty) - inv.itemDiscount) * inv.Tax / 100), 2), 0) AS 'IGST', " +
				          $"(inv.TotalPrice + ((inv.ItemBuyingPrice * inv.Qty) - (inv.ItemBuyingPrice * inv.Qty * inv.Discount / 100)) * inv.Tax / 100) AS 'TotalW', " +
				          $"it.`porc` AS 'PorcItem', it.`NameAli` AS 'HSN', it.`code` AS 'code', inv.* FROM inventory inv " +
				          $"LEFT OUTER JOIN items it ON it.UID = inv.uid WHERE inv.`InvNo`='{invoiceno}' ";
						// The query above splits each line's tax. When intersate is 0, CGST and
						// SGST each get half of ((ItemBuyingPrice*Qty)-itemDiscount)*Tax/100,
						// rounded to 2 places, and IGST is 0; otherwise IGST gets the whole
						// amount. Example: price 100, qty 2, itemDiscount 10, tax 18 gives taxable
						// 190 and tax 34.2, so CGST = SGST = 17.1.
						ZendeRix.Models.PrintDataModel.cx = 0;
						var dtl = new DataTable();
						string[] dt1Columns = null;
						// The reader callback records the column names once, from the first row,
						// and copies every row into a fresh object array. Columns are only created
						// when a row arrives, so an empty result leaves dtl without columns or
						// rows.
						await foreach (var row in PelbeVanDb.MySQLStreamAsync<object[]>(sql, r =>
						{
							if (dt1Columns == null)
							{
								dt1Columns = new string[r.FieldCount];
								for (int i = 0; i < r.FieldCount; i++) dt1Columns[i] = r.GetName(i);
							}
							var values = new object[r.FieldCount];
							r.GetValues(values);
							return values;
						}))
						{
							// inv.* can repeat a name already used by an alias, so a repeat is
							// suffixed. For example, a second 'code' becomes 'code_1' and a third
							// becomes 'code_2', because dupIdx keeps counting until the name is
							// free.
							if (dt1Columns != null && dtl.Columns.Count == 0)
							{
								foreach (string colName in dt1Columns)
								{
									string name = colName;
									int dupIdx = 1;
									while (dtl.Columns.Contains(name)) name = $"{colName}_{dupIdx++}";
									dtl.Columns.Add(name);
								}
							}
							// Rows.Add(object[]) matches values to columns by position, so the
							// columns have to be added in the reader's order, as the loop above
							// does.
							dtl.Rows.Add(row);
						}
						// dt1 is published before the empty check, and the check below reads it
						// back from the context.
						ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1 = dtl;
				
				var dosetable1 = ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1;

				// Only a bill with at least one line goes on to the totals, supplier and print
				// steps; otherwise the notification in the else branch is shown.
				if (dosetable1.Rows.Count != 0)
				{
					var wwc = ZendeRix.Models.SettingsModel._PelbevanSet;
					var wwc_shopName = wwc.ShopName;
					var wwc_TIN = wwc.TIN;

					// Advance / round-off from the bill's moredetails packet.
					string tablex = table;
					double _advance = 0;
					// A table argument of "Inventory" is looked up in moredetails under an empty
					// Table value.
					if (tablex == "Inventory") tablex = "";
					double roundoff = 0;
					var json2 = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + PelbeVanDb.MEs(tablex ?? "") + "' AND `RefNo`='" + invoiceno + "';");
					// Invalid or missing JSON leaves roundoff and advance at 0. The advance is
					// taken from the packet's Total field.
					if (ZendeRixHelper.IsValidJson(json2))
					{
						var more = JsonConvert.DeserializeObject<Models.InvetoryModel.InvetoryMore>(json2);
						roundoff = more.Roundoff;
						_advance = more.Total;
					}

					// Supplier ID from the first bill row.
					var wwq2 = dosetable1.Rows[0]["SupplierId"].ToString();
					// An empty supplier id becomes "0" before both the balance lookup and the
					// supplier query. A missing SupplierId column throws here, and the catch below
					// reports it.
					if (wwq2 == "") wwq2 = "0";
					// GetValueOrDefault yields 0 when no cached balance is returned. The raw id is
					// passed here, and the escaped id is used only in SQL.
					var accountBalance = (await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(wwq2, "", "")).GetValueOrDefault();
					wwq2 = PelbeVanDb.MEs(wwq2);

					// Bill summary amounts.
					var wwq = $"SELECT SUM(TotalPrice * Qty) AS 'STotalPrice', SUM(Qty) AS 'TQty', SUM(TotalPrice) AS 'GTotalPrice', SUM(ItemSellingPrice) AS 'TSellingPrice', count(InvId) AS 'ItemCount', "+
				          $"(SUM(TotalPrice) + {roundoff}) AS 'GTotalSumR', "+
				          $"ROUND(SUM((ItemBuyingPrice * Qty) - itemDiscount), 2) AS 'Taxable', "+
				          $"ROUND(SUM((((ItemBuyingPrice * Qty) - itemDiscount) * Tax) / 100), 2) AS 'TaxAmt', "+
				          $"ROUND(SUM((((ItemBuyingPrice * Qty) - itemDiscount) * Tax) / 100), 2) AS 'TaxAmT', "+
				          $"IF(SUM(intersate) = 0, ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax/100) / 2), 2),'0') AS 'TotalSGST', "+
				          $"IF(SUM(intersate) = 0, ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax/100) / 2), 2),'0') AS 'TotalCGST', "+
				          $"IF(SUM(intersate) != 0, ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax/100)), 2), '0') AS 'TotalIGST', "+
				          $"'{_advance}' AS 'Advance', {accountBalance} AS 'AccBal', ROUND({accountBalance} - SUM(TotalPrice)) AS 'Balance1', ROUND(SUM(TotalPrice) - '{_advance}',2) AS 'Balance' FROM inventory WHERE InvNo = '{invoiceno}' ";
					
					// The aggregate query gives one row. GTotalSumR is SUM(TotalPrice)+roundoff,
					// Balance is SUM(TotalPrice) minus the advance, and Balance1 is the account
					// balance minus SUM(TotalPrice), rounded. Example: totals 1000, advance 300
					// and AccBal 1500 give Balance 700 and Balance1 500. Any interstate line makes
					// SUM(intersate) nonzero, which moves the whole bill to IGST.
					var dtl2 = new DataTable();
					string[] dt2Columns = null;
					// The same DataTable object is published before it is filled, so the rows
					// added below are visible on the context.
					ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt2 = dtl2;
					await foreach (var row in PelbeVanDb.MySQLStreamAsync<object[]>(wwq, r =>
					{
						if (dt2Columns == null)
						{
							dt2Columns = new string[r.FieldCount];
							for (int i = 0; i < r.FieldCount; i++) dt2Columns[i] = r.GetName(i);
						}
						var values = new object[r.FieldCount];
						r.GetValues(values);
						return values;
					}))
					{
						if (dt2Columns != null && dtl2.Columns.Count == 0)
						{
							// Summary column names are added exactly as returned, with no
							// duplicate renaming.
							foreach (var c in dt2Columns) dtl2.Columns.Add(c);
						}
						dtl2.Rows.Add(row);
					}

					// Data source for Supplier
					ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt4 = new DataTable();
					string[] dt4Columns = null;
					await foreach (var r in PelbeVanDb.MySQLStreamAsync<Supplier>(
						"SELECT * FROM supplier WHERE SupplierId = '" + wwq2 + "';", PelbeVanDb.MapSupplier))
					{
						if (dt4Columns == null)
						{
							dt4Columns = new[] { "SupplierId","Supplier","detail","ShopAddress","ShopName","SupplierEmail","SupplierMob","GST","Opening","OpeningDate","status","moredetails" };
							foreach (var c in dt4Columns) ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt4.Columns.Add(c);
						}
						var row = ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt4.NewRow();
						row["SupplierId"] = r.SupplierId ?? "0";
						row["Supplier"] = r.SupplierName ?? string.Empty;
						row["detail"] = r.Detail ?? string.Empty;
						row["ShopAddress"] = r.ShopAddress ?? string.Empty;
						row["ShopName"] = r.ShopName ?? string.Empty;
						row["SupplierEmail"] = r.SupplierEmail ?? string.Empty;
						row["SupplierMob"] = r.SupplierMob ?? string.Empty;
						row["GST"] = r.GST ?? string.Empty;
						row["Opening"] = r.Opening ?? 0;
						row["OpeningDate"] = r.OpeningDate ?? DateTime.MinValue;
						row["status"] = r.Status ?? string.Empty;
						row["moredetails"] = JsonConvert.SerializeObject(r.Moredetails ?? new ZendeRix.Models.SupplierModel.supplier_moredetails());
						ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt4.Rows.Add(row);
					}

					// The template is fetched only after all tables are loaded. If it is blank or
					// not valid JSON, the method stops with the loaded data still on the context.
					var store = await PelbeVanPrintHelper.GetPrintData(Billformat);
					if (string.IsNullOrWhiteSpace(store) || !ZendeRixHelper.IsValidJson(store))
					{
						MessageBox2.GetService().ShowE("Print template '" + Billformat + "' was not found.", "Print PDF", 2);
						return;
					}

					// A false result from rendering is reported as an error; a true result needs
					// no further action.
					if (!await PrintDocAllAsync(store, PrinterNamex, null, Nprint))
					{
						MessageBox2.GetService().ShowE("Could not generate the purchase PDF.", "Print PDF", 2);
					}
				}
				else
				{
					MessageBox2.GetService().ShowN("No inventory lines found for this bill.", "Print PDF", 2);
				}
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().ShowE(ex.Message, "Print PDF", 2);
				// The same message is also sent to Debug under its own tag.
				MessageBox2.GetService().Debug(ex.Message, "Print PDF 6");
			}
        }
        #endregion

        #region Invoice Template PrintLpoBill


        /// <summary>
        /// This is the public LPO entry; the core runs inside RunUnderRenderGate. Nprint is passed
        /// on to the renderer.
        /// </summary>
        public static Task PrintLpoBill(string Billformat, string PrinterNamex, string table, string invoiceno, string supp, Boolean Nprint = false, Boolean printerd = false)
		{
			return RunUnderRenderGate(() => PrintLpoBillCore(Billformat, PrinterNamex, table, invoiceno, supp, Nprint, printerd));
		}

		/// <summary>
		/// The context is disposed inside the try, unlike the inventory path. If there are no LPO
		/// lines, the method returns silently. The template is checked only for being blank, not
		/// for valid JSON. Tables are published only after the template is found. Rendering happens
		/// only when PrintMethod is "document", and exceptions go to Debug only.
		/// </summary>
		private static async Task PrintLpoBillCore(string Billformat, string PrinterNamex, string table, string invoiceno, string supp, Boolean Nprint, Boolean printerd)
		{
			try
			{
				ZendeRix.Models.PrintDesignModel._PrintDataTablelList.Dispose();
				var data = await LoadLpoPrintDataAsync(table, invoiceno, supp);
				if (data == null) return;
				var store = await PelbeVanPrintHelper.GetPrintData(Billformat);
				if (string.IsNullOrWhiteSpace(store))
				{
					MessageBox2.GetService().Alert("The print template (" + Billformat + ".json) was not found.", "Print template missing", MessageType.Notification);
					return;
				}

				ZendeRix.Models.PrintDataModel.cx = 0;
				ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1 = data.Dt1;
				ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt2 = data.Dt2;
				ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt4 = data.Dt4;
				// The packets are applied after the tables, and always before rendering.
				ApplyLpoMore(data.More);

				if (ZendeRix.Models.SettingsModel._PelbevanSet.PrintMethod == "document")
					await PrintDocAllAsync(store, PrinterNamex, null, Nprint);
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintLpoBill");
			}
		}

		/// <summary>
		/// Publishes the shipment / order packets onto the static print context.
		/// </summary>
		public static void ApplyLpoMore(ZendeRix.Models.InvetoryModel.InvetoryMore more)
		{
			// A null packet leaves every shipment and order field on the context untouched.
			if (more == null) return;

			// _Shipment is assigned even when ShipmentX is null. The sub-packets below are written
			// only when non-null, so otherwise they keep whatever value they already had.
			ZendeRix.Models.PrintDesignModel._PrintDataTablelList._Shipment = more.ShipmentX;
			if (more.ShipmentX?.Addr != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._Addr = more.ShipmentX.Addr;
			if (more.ShipmentX?.ShippingDtls != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._ShippingDtls = more.ShipmentX.ShippingDtls;
			if (more.ShipmentX?.exportDetails != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._ExportDetails = more.ShipmentX.exportDetails;
			if (more.ShipmentX?.DispatchDtls != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._DispatchDetails = more.ShipmentX.DispatchDtls;
			ZendeRix.Models.PrintDesignModel._PrintDataTablelList._OrderT = more.Orderx;
			// _OrderT is set first and then passed to ApplyCustomTableNamesForPrint, which works
			// on the published instance.
			ZendeRix.Models.SalesModel.OrderT.ApplyCustomTableNamesForPrint(ZendeRix.Models.PrintDesignModel._PrintDataTablelList._OrderT);
		}

		/// <summary>
		/// Runs one raw SQL statement through the stream reader into a fresh DataTable.
		/// Needed for the LPO queries because their SELECT lists contain a duplicate
		/// column (<c>lpo.*</c> plus a named alias).
		/// </summary>
		/// <param name="sql">Any SQL with no bind parameters.</param>
		/// <param name="renameDuplicates">When true, repeated column names are suffixed
		/// (<c>Name_1</c>, <c>Name_2</c>) instead of aborting the load.</param>
		private static async Task<DataTable> LoadRawTableAsync(string sql, Boolean renameDuplicates)
		{
			// Columns are created from the first row, so a query that returns nothing yields a
			// DataTable with no columns and no rows.
			var dt = new DataTable();
			string[] columns = null;
			await foreach (var row in PelbeVanDb.MySQLStreamAsync<object[]>(sql, r =>
			{
				if (columns == null)
				{
					columns = new string[r.FieldCount];
					for (int i = 0; i < r.FieldCount; i++) columns[i] = r.GetName(i);
				}
				var values = new object[r.FieldCount];
				r.GetValues(values);
				return values;
			}))
			{
				if (columns != null && dt.Columns.Count == 0)
				{
					foreach (var colName in columns)
					{
						string name = colName;
						int dupIdx = 1;
						// When renameDuplicates is false, a repeated name reaches Columns.Add
						// unchanged, and DataColumnCollection then rejects it with an exception.
						while (renameDuplicates && dt.Columns.Contains(name))
							name = $"{colName}_{dupIdx++}";
						dt.Columns.Add(name);
					}
				}
				// Values are added by position, matching the column order taken from the reader.
				dt.Rows.Add(row);
			}
			return dt;
		}

		/// <summary>
		/// Loads the LPO print payload (line items, totals, supplier) and the InvetoryMore
		/// packets into a <see cref="LpoPrintData"/> envelope without touching the static context.
		/// </summary>
		public static async Task<LpoPrintData> LoadLpoPrintDataAsync(string table, string invoiceno, string supp)
        {
            // A null invoice number is treated as empty and escaped once for every query below.
            invoiceno = PelbeVanDb.MEs(invoiceno ?? "");
            string tblName = string.IsNullOrEmpty(table) ? "lpo" : table;
            // The table name defaults to "lpo" and is quoted as an identifier, with backticks
            // doubled, so a name such as a`b becomes `a``b`.
            string tbl = "`" + tblName.Replace("`", "``") + "`";

            // dt1 = line items joined with item master; duplicate column names
            // (<tbl>.* + named aliases) are suffixed.
            var dt1 = await LoadRawTableAsync(
                $"SELECT DATE_FORMAT({tbl}.Date,'%d/%m/%Y') AS 'Date', " +
                $"(({tbl}.TotalPrice * {tbl}.Discount) / 100) AS 'TotalD', {tbl}.Tax AS 'tax', {tbl}.TotalPrice  - {tbl}.itemDiscount AS 'TotalPrice', " +
                $"if({tbl}.intersate = 'False' or {tbl}.intersate = '0' or {tbl}.intersate is null or {tbl}.intersate = '',TRUNCATE((({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) * {tbl}.Tax/100/2,2),0) AS 'CGST', " +
                $"if({tbl}.intersate = 'False' or {tbl}.intersate = '0' or {tbl}.intersate is null or {tbl}.intersate = '',TRUNCATE((({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) * {tbl}.Tax/100/2,2),0) AS 'SGST', " +
                $"if({tbl}.intersate != 'False' and {tbl}.intersate != '0' and {tbl}.intersate != '' and {tbl}.intersate is not null,TRUNCATE((({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) * {tbl}.Tax/100,2),0) AS 'IGST', " +
                $"COALESCE({tbl}.moredetails->>'$.suppId','') AS 'SupplierId', " +
                $"(({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) AS 'BuyingTotal', " +
                $"COALESCE({tbl}.moredetails->>'$.UomString','') AS 'Qtyin', " +
                $"COALESCE({tbl}.moredetails->>'$.Description','') AS 'Description', " +
                $"(({tbl}.ItemBuyingPrice*(({tbl}.Qty-{tbl}.free))-({tbl}.itemDiscount))*{tbl}.Tax/100) AS 'TaxAmt', " +
                $"({tbl}.TotalPrice+(({tbl}.ItemBuyingPrice * {tbl}.Qty) - ({tbl}.ItemBuyingPrice * {tbl}.Qty * {tbl}.Discount/100)) * {tbl}.Tax/100) AS 'TotalW', {tbl}.Itemname AS 'item', {tbl}.*, " +
                $"i.`Description` AS 'ItemDescription', i.`porc` AS 'PorcItem',  i.`code`, " +
                $"COALESCE(CASE WHEN JSON_VALID(i.moredetails) THEN i.moredetails->>'$.StockDetails.Part' ELSE null END,'') AS 'ItemPart' " +
                $"FROM {tbl} LEFT OUTER JOIN items i ON {tbl}.`uid` = i.`UID` " +
                $"WHERE {tbl}.`InvNo` = '{invoiceno}' ", renameDuplicates: true);

            // The dt1 query treats intersate values 'False', '0', null and '' as intrastate and
            // uses TRUNCATE instead of ROUND. Example: taxable 190.7 at 18% gives 34.326, so each
            // half is 17.16. SupplierId, Qtyin and Description come from the line's moredetails
            // JSON. A bill with no lines returns null before any other query runs.
            if (dt1.Rows.Count == 0) return null;

            // dt2 summary (shipment-charge aware) with advance / round-off from moredetails.
            string tablex = tblName;
            double _advance = 0;
            if (tablex == "Inventory") tablex = "";
            // Unlike the inventory path, the table key is escaped here, and the escaped value is
            // reused in the dt2 join below.
            tablex = PelbeVanDb.MEs(tablex);
            double roundoff = 0;
            Models.InvetoryModel.InvetoryMore moredetailsx = null;
            var json2 = await PelbeVanDb.MySQLStringAsync($"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{tablex}' AND `RefNo` = '{invoiceno}';");

            if (ZendeRixHelper.IsValidJson(json2))
            {
                moredetailsx = JsonConvert.DeserializeObject<Models.InvetoryModel.InvetoryMore>(json2);
                // A JSON literal null can deserialize to null, so the amounts are read only from a
                // real object.
                if (moredetailsx != null)
                {
                    roundoff = moredetailsx.Roundoff;
                    _advance = moredetailsx.Total;
                }
            }

            // GTotalSumR adds, per line, taxable plus its tax, then the ShipmentCharge from the
            // joined moredetails row and the round-off. Example: taxable 190 at 18% gives 224.2,
            // and shipment 50 with roundoff -0.2 gives 274. The summed interstate condition counts
            // interstate lines; a count of 0 splits the tax into CGST and SGST.
            var dt2 = await LoadRawTableAsync(
                $"SELECT SUM({tbl}.TotalPrice * {tbl}.Qty) AS 'STotalPrice', SUM({tbl}.Qty) AS 'TQty', " +
                $"SUM(({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount ) AS 'GTotalPrice', " +
                $"SUM({tbl}.ItemSellingPrice) AS 'TSellingPrice', count({tbl}.InvId) AS 'ItemCount', " +
                $"SUM({tbl}.ItemBuyingPrice * {tbl}.Qty) AS 'ttl', " +
                $"SUM(({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount)  AS 'TotalBuying', " +
                $"(SUM((((({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) * {tbl}.Tax)) / 100 + ({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) + COALESCE(m.moredetails->>'$.ShipmentX.ShipmentCharge',0) + {roundoff}) AS 'GTotalSumR', " +
                $"ROUND((SUM(({tbl}.ItemBuyingPrice * {tbl}.Qty) * {tbl}.Tax)) / 100,2) AS 'TaxAmt', " +
                $"ROUND(SUM(((({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) * {tbl}.Tax) / 100), 2) AS 'TaxSum', " +
                $"ROUND(SUM(({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) + COALESCE(m.moredetails->>'$.ShipmentX.ShipmentCharge',0), 2) AS 'GTotalSumPrice', " +
                $"IF(SUM({tbl}.intersate != 'False' and {tbl}.intersate != '0' and {tbl}.intersate != '' and {tbl}.intersate is not null) = 0, TRUNCATE(SUM(((({tbl}.ItemBuyingPrice*{tbl}.Qty) - {tbl}.itemDiscount)*{tbl}.Tax/100) / 2), 2),'0') AS 'TotalSGST', " +
                $"IF(SUM({tbl}.intersate != 'False' and {tbl}.intersate != '0' and {tbl}.intersate != '' and {tbl}.intersate is not null) = 0, TRUNCATE(SUM(((({tbl}.ItemBuyingPrice*{tbl}.Qty) - {tbl}.itemDiscount)*{tbl}.Tax/100) / 2), 2),'0') AS 'TotalCGST', " +
                $"IF(SUM({tbl}.intersate != 'False' and {tbl}.intersate != '0' and {tbl}.intersate != '' and {tbl}.intersate is not null) != 0, TRUNCATE(SUM(((({tbl}.ItemBuyingPrice*{tbl}.Qty) - {tbl}.itemDiscount)*{tbl}.Tax/100)), 2), '0') AS 'TotalIGST', " +
                $"'{_advance}' AS 'Advance', ROUND(SUM({tbl}.TotalPrice)  - '{_advance}',2) AS 'Balance', {tbl}.* FROM {tbl} " +
                $"LEFT OUTER JOIN (SELECT * FROM moredetails WHERE `Table` = '{tablex}') m " +
                $"ON m.RefNo = {tbl}.InvNo " +
                $"WHERE {tbl}.InvNo = '{invoiceno}' ", false);

            // Resolve the supplier id (explicit arg first, then any supplier column on the bill rows).
            string wwq2 = supp ?? "";
            // An explicit supp argument wins. Otherwise the first non-empty value from SupplierId,
            // then SupplierId_1 (the suffixed copy from the line table), is used. Convert.ToString
            // turns DBNull into an empty string, so a null cell falls through.
            if (wwq2 == "")
            {
                foreach (var candidate in new[] { "SupplierId", "SupplierId_1" })
                {
                    if (!dt1.Columns.Contains(candidate)) continue;
                    string v = Convert.ToString(dt1.Rows[0][candidate]);
                    if (!string.IsNullOrEmpty(v)) { wwq2 = v; break; }
                }
            }
            // "0" is the fallback id when neither source gives a value, and it is escaped like any
            // other id.
            if (wwq2 == "") wwq2 = "0";
            wwq2 = PelbeVanDb.MEs(wwq2);

            // Supplier master row (same column contract as the inventory bill's dt4).
            var dt4 = new DataTable();
            string[] dt4Columns = null;
            await foreach (var r in PelbeVanDb.MySQLStreamAsync<Supplier>(
                "SELECT * FROM supplier WHERE SupplierId = '" + wwq2 + "';", PelbeVanDb.MapSupplier))
            {
                if (dt4Columns == null)
                {
                    // This extends the inventory bill's supplier layout with six address fields
                    // read from the supplier's moredetails. mdet defaults to a new object, so
                    // those fields fall back to empty strings.
                    dt4Columns = new[] { "SupplierId","Supplier","detail","ShopAddress","ShopName","SupplierEmail","SupplierMob","GST","Opening","OpeningDate","status","moredetails","Country","Place","State","Street","Pincode","BuildingNo" };
                    foreach (var c in dt4Columns) dt4.Columns.Add(c);
                }
                var mdet = r.Moredetails ?? new ZendeRix.Models.SupplierModel.supplier_moredetails();
                var row = dt4.NewRow();
                row["SupplierId"] = r.SupplierId ?? "0";
                row["Supplier"] = r.SupplierName ?? string.Empty;
                row["detail"] = r.Detail ?? string.Empty;
                row["ShopAddress"] = r.ShopAddress ?? string.Empty;
                row["ShopName"] = r.ShopName ?? string.Empty;
                row["SupplierEmail"] = r.SupplierEmail ?? string.Empty;
                row["SupplierMob"] = r.SupplierMob ?? string.Empty;
                row["GST"] = r.GST ?? string.Empty;
                row["Opening"] = r.Opening ?? 0;
                row["OpeningDate"] = r.OpeningDate ?? DateTime.MinValue;
                row["status"] = r.Status ?? string.Empty;
                row["moredetails"] = JsonConvert.SerializeObject(r.Moredetails ?? new ZendeRix.Models.SupplierModel.supplier_moredetails());
                row["Country"] = mdet.Country ?? string.Empty;
                row["Place"] = mdet.Place ?? string.Empty;
                row["State"] = mdet.State ?? string.Empty;
                row["Street"] = mdet.Street ?? string.Empty;
                row["Pincode"] = mdet.Pincode ?? string.Empty;
                row["BuildingNo"] = mdet.BuildingNo ?? string.Empty;
                dt4.Rows.Add(row);
            }

            // The returned envelope may carry a null More packet when no valid moredetails JSON
            // was found.
            return new LpoPrintData(dt1, dt2, dt4, moredetailsx);
        }

		#endregion

		#region Invoice Template PrintPurchaseReqBill

		/// <summary>
		/// This is the public purchase requisition entry; the core runs inside RunUnderRenderGate.
		/// </summary>
		public static Task PrintPurchaseReqBill(string Billformat, string PrinterNamex, string invNo)
		{
			return RunUnderRenderGate(() => PrintPurchaseReqBillCore(Billformat, PrinterNamex, invNo));
		}

		/// <summary>
		/// Only dt1 is filled. There is no empty-bill check and no template check, and rendering
		/// runs only when PrintMethod is "document". The Dispose call sits before the try, so its
		/// exceptions reach the caller.
		/// </summary>
		private static async Task PrintPurchaseReqBillCore(string Billformat, string PrinterNamex, string invNo)
		{
			ZendeRix.Models.PrintDesignModel._PrintDataTablelList.Dispose();
            try
            {
                ZendeRix.Models.PrintDataModel.cx = 0;
                // dt1 Data source for bill — one ROW per purchase requisition line,
                // joined with items for Description, HsnCode (NameAli) and UOM.
                ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1 = await LoadPurchaseReqPrintDataAsync(invNo);
                var store = await PelbeVanPrintHelper.GetPrintData(Billformat);

                if (ZendeRix.Models.SettingsModel._PelbevanSet.PrintMethod == "document")
                    await PrintDocAllAsync(store, PrinterNamex);
            }
            catch (Exception Ex)
            {
                MessageBox2.GetService().Debug(Ex.Message, "Invoice Template PrintPurchaseReqBill");
            }
		}

		/// <summary>Purchase-requisition dt1 load (line item joined with master item).</summary>
		public static async Task<DataTable> LoadPurchaseReqPrintDataAsync(string invNo)
        {
            // UOM and Qtyin use the same fallback chain: the line's UomString when the JSON is
            // valid and the value is non-empty, else items.Quantityin, else ''. NULLIF turns ''
            // into NULL so COALESCE moves on; for example, an empty UomString with Quantityin
            // "Box" yields "Box". Renaming is enabled, so a name from purchaserequesition.* that
            // repeats a joined or aliased column gets a suffix.
            invNo = PelbeVanDb.MEs(invNo ?? "");
            return await LoadRawTableAsync(
                "SELECT purchaserequesition.*,\r\n" +
                "    items.Description,\r\n" +
                "    items.NameAli AS 'HsnCode',\r\n" +
                "    '' AS 'PorcItem',\r\n" +
                "    COALESCE(\r\n" +
                "        NULLIF(CASE WHEN JSON_VALID(purchaserequesition.moredetails)\r\n" +
                "            THEN purchaserequesition.moredetails->>'$.UomString' ELSE NULL END, ''),\r\n" +
                "        items.Quantityin,\r\n" +
                "        ''\r\n" +
                "    ) AS 'UOM',\r\n" +
                "    COALESCE(\r\n" +
                "        NULLIF(CASE WHEN JSON_VALID(purchaserequesition.moredetails)\r\n" +
                "            THEN purchaserequesition.moredetails->>'$.UomString' ELSE NULL END, ''),\r\n" +
                "        items.Quantityin,\r\n" +
                "        ''\r\n" +
                "    ) AS 'Qtyin'\r\n" +
                "FROM purchaserequesition\r\n" +
                "LEFT JOIN items ON items.UID = purchaserequesition.uid\r\n" +
                "WHERE purchaserequesition.PurchaseReqNo = '" + invNo + "'", true);
        }

		#endregion

		#region Invoice Template PrintStockTransferBill

		/// <summary>
		/// Stock transfer data and the template are both fetched before entering
		/// RunUnderRenderGate. Only disposing, publishing and rendering run inside the gate. Null
		/// data gives an alert, and exceptions go to Debug.
		/// </summary>
		public static async Task PrintStockTransferBill(string Billformat, string PrinterNamex, string table, string invoiceno, Boolean Nprint = false, Boolean printerd = false)
		{
			try
			{
				var data = await LoadStockTransferPrintDataAsync(table, invoiceno);
				if (data != null)
				{
					var rarjson = await PelbeVanPrintHelper.GetPrintData(Billformat);
					await RunUnderRenderGate(async () =>
					{
						ZendeRix.Models.PrintDesignModel._PrintDataTablelList.Dispose();
						ZendeRix.Models.PrintDataModel.cx = 0;
						ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1 = data.Dt1;
						ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt2 = data.Dt2;
						// The shipment packets are applied after dt1 and dt2 and before rendering.
						// This path publishes no dt4.
						ApplyStockTransferShipment(data.More);

						if (ZendeRix.Models.SettingsModel._PelbevanSet.PrintMethod == "document")
							await PrintDocAllAsync(rarjson, PrinterNamex, null, Nprint);
					});
				}
				else
					MessageBox2.GetService().Alert("No line items found for this transfer. Try re-saving the transfer or check transfer ID.", "Print Stock Transfer", MessageType.Notification);
			}
			catch (Exception Ex)
			{
				MessageBox2.GetService().Debug(Ex.Message, "Invoice Template PrintStockTransferBill");
			}
		}

		/// <summary>
		/// Publishes the shipment packets onto the static print context.
		/// </summary>
		public static void ApplyStockTransferShipment(ZendeRix.Models.ItemsModel.TransferMore more)
		{
			// Nothing is published when the packet or its Shipmentx is null. Unlike ApplyLpoMore,
			// no order packet is set here, and _Shipment is only written when a shipment exists.
			if (more?.Shipmentx == null) return;

			ZendeRix.Models.PrintDesignModel._PrintDataTablelList._Shipment = more.Shipmentx;
			if (more.Shipmentx.Addr != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._Addr = more.Shipmentx.Addr;
			if (more.Shipmentx.DispatchDtls != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._DispatchDetails = more.Shipmentx.DispatchDtls;
			if (more.Shipmentx.exportDetails != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._ExportDetails = more.Shipmentx.exportDetails;
			if (more.Shipmentx.ShippingDtls != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._ShippingDtls = more.Shipmentx.ShippingDtls;
		}
		#endregion
	}
}
