using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.SalesModel;
using MySqlConnector;
using Newtonsoft.Json;

namespace ZendeRix.cs
{
	public partial class PelbeVanInvoiceHelper
	{
		/// <summary>
		/// Re-reads the jobcard Intake settings from <c>pelbevan_pref</c> for the
		/// invoice's selected job (or its jobcard type) and replaces the in-memory
		/// Intake so changes to preferences are reflected immediately without
		/// restarting the app.
		/// </summary>
		public static async Task RefreshJobIntakeAsync(InvoiceMainDatas _InvoiceDtx)
		{
			var jc = _InvoiceDtx?._jobCard?.JobCardMd;
			if (jc == null) return;

			// A selected job id takes priority over matching by jobcard type.
			string wherex = !string.IsNullOrEmpty(_InvoiceDtx.selectedJobId)
				? $"`id` = '{PelbeVanDb.MEs(_InvoiceDtx.selectedJobId)}'"
				: $"COALESCE(`moredetails`->>'$.jobcardtype','') = '{PelbeVanDb.MEs(jc.jobcardtype)}'";

			// Without a job id or a jobcard type there is nothing to match, so the current Intake
			// is kept and no query is sent.
			if (string.IsNullOrWhiteSpace(_InvoiceDtx.selectedJobId) && string.IsNullOrWhiteSpace(jc.jobcardtype)) return;

			string jsonx = await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(`moredetails`->>'$.Intake','') FROM `pelbevan_pref` WHERE `mode` = 'jobcard' AND {wherex} LIMIT 1;");
			// An empty result (no matching pref row) or invalid JSON replaces Intake with defaults
			// rather than keeping the old settings.
			jc.Intake = ZendeRixHelper.IsValidJson(jsonx)
				? JsonConvert.DeserializeObject<JobCardIntake>(jsonx) ?? new JobCardIntake()
				: new JobCardIntake();
		}



		/// <summary>
		/// Fills only Staff combo fields that are still empty, so values the user picked are kept.
		/// The booking agent is used first, then the invoice agent.
		/// </summary>
		public static void RestoreStaffComboFromAgent(InvoiceMainDatas invoice)
		{
			if (invoice?._jobCard?.JobCardMd?.Data == null)
				return;

			string agentName = invoice.Orderx?.BookingAgent ?? "";
			if (string.IsNullOrWhiteSpace(agentName))
				agentName = invoice.Agent ?? "";
			if (string.IsNullOrWhiteSpace(agentName))
				return;

			foreach (JobCardField fld in invoice._jobCard.JobCardMd.Data
				.Where(x => string.Equals(x.UiType, "ComboBox", StringComparison.OrdinalIgnoreCase) && string.Equals(x.dbdatas, "Staff", StringComparison.OrdinalIgnoreCase)))
			{
				if (string.IsNullOrWhiteSpace(fld.val))
					fld.val = agentName;
			}
		}



		public static async Task<string> SelectAgentNames(string table, string invoiceno)
		{
			// Returns early only when both values are empty; if just one is empty the query still
			// runs.
			if (string.IsNullOrEmpty(table) && string.IsNullOrEmpty(invoiceno))
				return "";
			string sQuery =
				$" SELECT GROUP_CONCAT(StaffName) FROM (SELECT sr.StaffName, COALESCE(s.moredetails->>'$.AgentId', '') FROM `{table}` s\r\n" +
				$"LEFT OUTER JOIN (SELECT idstaff_register, CONCAT(fname_staff, ' ', lname_staff) AS 'StaffName' FROM staff_register)sr ON COALESCE(s.moredetails->>'$.AgentId', '') = sr.idstaff_register\r\n" +
				$"WHERE InvoiceNo = '{PelbeVanDb.MEs(invoiceno)}')x";
			return await PelbeVanDb.MySQLStringAsync(sQuery);
		}



		public static async Task JobCardUserID(JobCardMain jcSM)
		{
			// Orders are keyed by job number, and all other tables by invoice number.
			string _key = jcSM.table == "orders" ? jcSM.jobNo : jcSM.invNo;
			if (string.IsNullOrEmpty(jcSM.table) && string.IsNullOrEmpty(_key))
				return;

			string sQuery =
				$"SELECT StaffName, InvoiceNo, `id` AS 'UserId' FROM (SELECT sr.StaffName, InvoiceNo, l.`id`, " +
				$"COALESCE(s.moredetails->>'$.AgentId', '') FROM `{jcSM.table}` s " +
				$"LEFT OUTER JOIN (SELECT * FROM login) l ON l.staff_id = COALESCE(s.moredetails->>'$.AgentId', '') " +
				$"LEFT OUTER JOIN (SELECT idstaff_register, CONCAT(fname_staff, ' ', lname_staff) AS 'StaffName' FROM staff_register)sr " +
				$"ON COALESCE(s.moredetails->>'$.AgentId', '') = sr.idstaff_register WHERE COALESCE(s.moredetails->>'$.AgentId', '') != '' " +
				$"AND InvoiceNo = '{PelbeVanDb.MEs(_key)}' GROUP BY COALESCE(s.moredetails->>'$.AgentId', ''))x;";
			List<string> TechnisionName = new List<string>();

			await foreach (var (id, name) in PelbeVanDb.MySQLStreamAsync(sQuery, r => (
				r["UserId"] is DBNull ? "" : r["UserId"].ToString()!,
				r["StaffName"] is DBNull ? "" : r["StaffName"].ToString()!)))
			{
				// Ids are appended to the existing UserList.
				jcSM.UserList.Add(id);
				TechnisionName.Add(name);
			}

			// The joined names are written only when no technician name is already set.
			if (TechnisionName.Count > 0 && string.IsNullOrWhiteSpace(jcSM.TechnisionName))
				jcSM.TechnisionName = string.Join(", ", TechnisionName);
		}



		public static async Task LoadInvoiceDetails(InvoiceDetailsSingle detailsSingle, string invoiceno, string order, string Table1, string _billmodx = "", bool rfidCheck = false)
		{
			try
			{
				detailsSingle.Dispose();
				detailsSingle.Table = Table1;
				var Table = Table1;
				// Only "BookOrder" reads from `orders`; every other value reads `sales_items`.
				// Table1 is kept in detailsSingle.Table.
				if (order == "BookOrder")
					Table = "orders";
				else
					Table = "sales_items";

				if (!string.IsNullOrEmpty(Table))
				{
					string _attchMd2 = "";

					if (!string.IsNullOrEmpty(_billmodx))
					{
						_attchMd2 = " AND (`invoicetype` = '" + PelbeVanDb.MEs(_billmodx) + "' or `invoicetype` = 'TabBill' or `invoicetype` = 'Converted') AND refinvoice NOT IN ('delete1','delete') ";
					}

					string sQuery = "SELECT *,CONCAT(`Item`, ' ', COALESCE(moredetails->>'$.VName', '')) AS 'Itemname', date_format(Date,'%Y-%m-%d') as 'Datef' FROM `" + Table + "` WHERE `InvoiceNo`='" + PelbeVanDb.MEs(invoiceno) + "' " + _attchMd2 + "  ";

					detailsSingle.tableTemp = Table;

					bool _firstRowDetails = true;
					await foreach (var row in PelbeVanDb.MySQLStreamAsync(sQuery, r => new InvoiceItemRow
					{
						InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString()!,
						ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString()!,
						Itemname = r["Itemname"] is DBNull ? "" : r["Itemname"].ToString()!,
						Qty = r["Qty"] is DBNull ? "0" : r["Qty"].ToString()!,
						Price = r["Price"] is DBNull ? "0" : r["Price"].ToString()!,
						Vat = r["Vat"] is DBNull ? "0" : r["Vat"].ToString()!,
						Ref = r["Ref"] is DBNull ? "" : r["Ref"].ToString()!,
						Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()!,
						CosName = r["CosName"] is DBNull ? "" : r["CosName"].ToString()!,
						Cosid = r["Cosid"] is DBNull ? "" : r["Cosid"].ToString()!,
						Invoicetype = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString()!,
						BillStatus = r["BillStatus"] is DBNull ? "" : r["BillStatus"].ToString()!
					}))
					{
						// Customer, invoice number, bill mode and status come from the first row
						// only. An unknown invoicetype leaves BillMode unchanged.
						if (_firstRowDetails)
						{
							_firstRowDetails = false;
							detailsSingle.Customerx.cosid = row.Cosid;
							detailsSingle.Customerx.cosname = row.CosName;
							detailsSingle.InvoiceNo = row.InvoiceNo;
							if (Enum.TryParse(row.Invoicetype, out BillMode billMode))
								detailsSingle.BillMode = billMode;
							detailsSingle.BillStatus = row.BillStatus;
						}

						detailsSingle.InvoiceData.uid = row.ItemID;
						// maxSale starts at the saved quantity.
						detailsSingle.InvoiceData.qty = detailsSingle.InvoiceData.maxSale = ZendeRixHelper.ToDouble(row.Qty);
						detailsSingle.InvoiceData.uniqid = Guid.NewGuid().ToString("N");
						detailsSingle.InvoiceData.Name = row.Itemname;
						detailsSingle.InvoiceData.Tax = ZendeRixHelper.ToDouble(row.Vat);
						detailsSingle.InvoiceData.uniqid = Guid.NewGuid().ToString("N");
						// Rows whose Ref is "delete" or "delete1" are marked cancelled, but only
						// when reading from `sales_items`.
						if (Table == "sales_items")
							detailsSingle.InvoiceData.CancelOrder = (row.Ref == "delete") || (row.Ref == "delete1");

						PelbeVanInvoiceHelper.LoadItemMore(detailsSingle.InvoiceData);

						// Buying price is looked up only when LoadItemMore left it at 0. Any
						// ItemPricetype other than "BuyingPrice" reads the `cost` column.
						if (detailsSingle.InvoiceData.BuyingPrice == 0)
						{
							if (PelbevanPref._orgRules.ItemPricetype == "cost")
								detailsSingle.InvoiceData.BuyingPrice = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync("SELECT `cost` FROM items WHERE `UID`='" + PelbeVanDb.MEs(detailsSingle.InvoiceData.uid) + "' "));
							else if (PelbevanPref._orgRules.ItemPricetype == "BuyingPrice")
								detailsSingle.InvoiceData.BuyingPrice = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync("SELECT `BuyingPrice` FROM items WHERE `UID`='" + PelbeVanDb.MEs(detailsSingle.InvoiceData.uid) + "' "));
							else
								detailsSingle.InvoiceData.BuyingPrice = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync("SELECT `cost` FROM items WHERE `UID`='" + PelbeVanDb.MEs(detailsSingle.InvoiceData.uid) + "' "));
							// With tax-inclusive pricing, the looked-up cost is passed through
							// TaxCalc using the item's total tax percent.
							if (PelbevanPref._orgRules.TaxInc)
							{
								detailsSingle.InvoiceData.BuyingPrice = ZendeRixHelper.TaxCalc(detailsSingle.InvoiceData.BuyingPrice, detailsSingle.InvoiceData.TotalTaxPercent, true);
							}
						}

						if (ZendeRixHelper.IsValidJson(row.Moredetails))
							detailsSingle.InvoiceData.moreDetails = JsonConvert.DeserializeObject<SalesMoreDetails>(row.Moredetails ?? "{}") ?? new SalesMoreDetails();

						detailsSingle.InvoiceData.AdditionalSum();
						detailsSingle.InvoiceData.TxLoad();
						detailsSingle.InvoiceData.Porc = detailsSingle.InvoiceData.moreDetails.porc;

						double amountorig = ZendeRixHelper.ToDouble(row.Price);
						// Stored Price includes the AC, add-on and order-type surcharge from
						// moredetails, so they are subtracted to get the base price. For example,
						// a Price of 120 with AC 10, Addon 5 and surcharge 5 gives 100. This must
						// run after moreDetails is read.
						detailsSingle.InvoiceData.price = amountorig - (detailsSingle.InvoiceData.moreDetails.AC + detailsSingle.InvoiceData.moreDetails.Addon + detailsSingle.InvoiceData.moreDetails.OrderTypeSurchargeAmt);

						// The row is added as a copy, and then the shared InvoiceData is reset for
						// the next row. Reversing these two calls would add an emptied item.
						detailsSingle.AddInvoice(detailsSingle.InvoiceData.ShallowCopy());
						detailsSingle.InvoiceData.Dispose1();
					}

					// For each item booked into the current slot that has no check-in entry for
					// it, a copy of the whole invoice is passed to the booking screen. This
					// happens only for BookOrder or BookSale, and once per matching item.
					if (rfidCheck)
					{
						await PelbeVanInvoiceHelper.LoadAllCustomer();
						foreach (InvoiceData items in detailsSingle.Data)
						{
							if (items.moreDetails.bookingX.slot.Where(z => z.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Count() > 0)
							{
								if (items.moreDetails.bookingX.chk.Where(y => y.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId.ToString()).Count() == 0)
								{
									if (detailsSingle.BillMode == BillMode.BookOrder || detailsSingle.BillMode == BillMode.BookSale)
									{
										PelbevanPref._runtime.bookingWelcomeVM.AddInvoiceDetails(detailsSingle.ShallowCopy());
										PelbevanPref._runtime.bookingWelcomeVM.inputchange();
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Rows added before an error stay loaded.
				MessageBox2.GetService().ShowE(ex.Message);

			}
		}


		/// <summary>
		/// Loads only the shipment, order and payment blocks, not item lines. Errors go to debug
		/// output only.
		/// </summary>
		public static async Task LoadBookingHistory(InvoiceMainDatas InvoiceDtx, string _invno, string table, string _billmodx)
		{
			try
			{
				InvoiceDtx.Dispose();
				string _invnox1 = _invno;
				string _attchMd1 = "";
				if (!string.IsNullOrEmpty(_billmodx))
				{
					_attchMd1 = " AND (`mode` = '" + PelbeVanDb.MEs(_billmodx) + "'  or `mode` = 'TabBill') ";
				}

				string _moredx = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + PelbeVanDb.MEs(table) + "' and `RefNo`='" + PelbeVanDb.MEs(_invnox1) + "' " + _attchMd1 + " ;");
				if (ZendeRixHelper.IsValidJson(_moredx))
				{
					InvMoreDetails m = JsonConvert.DeserializeObject<InvMoreDetails>(_moredx) ?? new InvMoreDetails();
					InvoiceDtx.Shipmentx = m.Shipmentx.ShallowCopy();
					InvoiceDtx.Orderx = m.Orderx.ShallowCopy();
					InvoiceDtx.invPay = m.PayX.ShallowCopy();
				}
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug(ex.Message);
			}
		}
		public static async Task LoadInvoiceSingle(InvoiceMainDatas _InvoiceDtx, string invoiceno, string invoicetype, string table)
		{
			try
			{
				// Clears the previous invoice before loading so no lines or header values carry
				// over.
				_InvoiceDtx.Dispose();
				string _attchMd1 = "";
				string _attchMd2 = "";
				if (!string.IsNullOrEmpty(invoicetype))
				{
					_attchMd1 = " AND (`mode` = '" + PelbeVanDb.MEs(invoicetype) + "'  or `mode` = 'TabBill') ";
					_attchMd2 = " AND (`invoicetype` = '" + PelbeVanDb.MEs(invoicetype) + "' or `invoicetype` = 'TabBill' or `invoicetype` = 'Converted') AND refinvoice NOT IN ('delete1','delete') ";
				}
				// When a type is given, TabBill and Converted rows also match, and rows marked
				// delete or delete1 are excluded.
				string sQuery = "SELECT *, date_format(Date,'%Y-%m-%d') as 'Datef' FROM `" + table + "` WHERE `InvoiceNo`='" + PelbeVanDb.MEs(invoiceno) + "' " + _attchMd2 + "  ";
				
				string _moredx = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + PelbeVanDb.MEs(table) + "' and `RefNo`='" + PelbeVanDb.MEs(invoiceno) + "' " + _attchMd1 + " ;");
				if (ZendeRixHelper.IsValidJson(_moredx))
				{
					InvMoreDetails m = JsonConvert.DeserializeObject<InvMoreDetails>(_moredx) ?? new InvMoreDetails();
					_InvoiceDtx.Shipmentx = m.Shipmentx.ShallowCopy();
					_InvoiceDtx.Orderx = m.Orderx.ShallowCopy();
					_InvoiceDtx.invPay = m.PayX.ShallowCopy();
					// Wallet settlement and due read straight off the saved bill,
					// with negative values clamped to zero.
					_InvoiceDtx.invPay.LoadedWalletOnInvoice = Math.Max(0, m.PayX.TWallet);
					_InvoiceDtx.LoadedDueOnInvoice = Math.Max(0, m.PayX.TDue);
					// The persisted moredetails below therefore carry ShowPartPayment as false.
					m.PayX.ShowPartPayment = false; //reset fulll partreset, it should come settled	
					if (table == "orders")
					{
						// Online order sitting in ACCEPTED, staff is opening it to fix
						// items/price on the POS. Mark it PREPARING both locally and
						// upstream before the item rows get loaded.
						if (string.Equals(_InvoiceDtx.Orderx.Via?.Trim(),
								"Galnorio", StringComparison.OrdinalIgnoreCase)
							&& string.Equals(_InvoiceDtx.Orderx.status?.Trim(),
								"ACCEPTED", StringComparison.OrdinalIgnoreCase))
						{
							Helper.GalnorioOrderStatus.StampOrderStatus(_InvoiceDtx.Orderx,
								"PREPARING");
							// Refreshes m with the stamped order so the saved moredetails hold the
							// new status.
							m.Orderx = _InvoiceDtx.Orderx.ShallowCopy();
							Helper.GalnorioOrderStatus.PersistMoredetailsAsync(invoiceno, table,
								invoicetype ?? "SalesOrder", m);
							Helper.GalnorioOrderStatus.PushOrderStatusAsync(_InvoiceDtx.Orderx.ViaRef,
								"PREPARING", "Order opened for editing in PelbeVan");
						}
					}
				}
				// Header fields are set from the first item row only. If there are no rows, they
				// keep their values from Dispose.
				bool _kotFirst = true;

				await foreach (var row in PelbeVanDb.MySQLStreamAsync(sQuery, r => new InvoiceItemRow
				{
					InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString()!,
					ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString()!,
					Item = r["Item"] is DBNull ? "" : r["Item"].ToString()!,
					Price = r["Price"] is DBNull ? "0" : r["Price"].ToString()!,
					Qty = r["Qty"] is DBNull ? "0" : r["Qty"].ToString()!,
					Vat = r["Vat"] is DBNull ? "0" : r["Vat"].ToString()!,
					Qtyin = r["Qtyin"] is DBNull ? "NOS" : r["Qtyin"].ToString()!,
					Bundle = r["Bundle"] is DBNull ? "0" : r["Bundle"].ToString()!,
					Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()!,
					CosName = r["CosName"] is DBNull ? "" : r["CosName"].ToString()!,
					Cosid = r["Cosid"] is DBNull ? "" : r["Cosid"].ToString()!,
					Invoicetype = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString()!,
					Date = r["Date"] is DBNull ? "" : r["Date"].ToString()!,
					Ccc = r["ccc"] is DBNull ? "" : r["ccc"].ToString()!
				}))
				{
					if (_kotFirst)
					{
						_kotFirst = false;
						_InvoiceDtx.InvoiceNo = row.InvoiceNo;
						if (Enum.TryParse(row.Invoicetype, out BillMode billMode))
							_InvoiceDtx.BillMode = billMode;
						_InvoiceDtx.Table = table;
						_InvoiceDtx.Customerx.cosname = row.CosName;
						_InvoiceDtx.Customerx.cosid = row.Cosid;
						// A missing date becomes 0001-01-01. A date that cannot be parsed throws
						// and is reported by the catch below.
						_InvoiceDtx.invDate = DateTime.Parse(string.IsNullOrEmpty(row.Date) ? "0001-01-01" : row.Date);
						_InvoiceDtx.CCC = row.Ccc;
					}
					_InvoiceDtx._InvoiceData.uid = row.ItemID;
					_InvoiceDtx._InvoiceData.Name = row.Item;
					_InvoiceDtx._InvoiceData.price = ZendeRixHelper.ToDouble(row.Price);
					_InvoiceDtx._InvoiceData.qty = ZendeRixHelper.ToDouble(row.Qty);
					_InvoiceDtx._InvoiceData.Tax = ZendeRixHelper.ToDouble(row.Vat);

					// A null unit reads as "NOS", and Bundle becomes the conversion factor.
					_InvoiceDtx._InvoiceData.qtyin = new InvoiceDataQtyUnits { UoM = row.Qtyin ?? "NOS", Conv = ZendeRixHelper.ToDouble(row.Bundle) };

					string jsonlit = row.Moredetails;
					if (ZendeRixHelper.IsValidJson(jsonlit))
					{
						_InvoiceDtx._InvoiceData.moreDetails = JsonConvert.DeserializeObject<SalesMoreDetails>(jsonlit) ?? new SalesMoreDetails();
					}
					_InvoiceDtx.AddData(_InvoiceDtx._InvoiceData.ShallowCopy(), true, true);
				}
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().ShowE(ex.Message);
			}
		}
	}
}
