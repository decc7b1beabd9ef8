using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Data.Common;
using Microsoft.VisualBasic;
using CommunityToolkit.Mvvm.ComponentModel;
using static ZendeRix.Helper.TableReservationHelper;
using static ZendeRix.Helper.TableServiceHelper;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using PdfSharp.Pdf;
using System.Threading;
using System.Web;
using System.IO;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Helper
{
	public static partial class PwaApiServer
	{
		// ---- Orders ----
		private static async Task<(int, string)> OrderCreateEndpoint(string body, string actorId, string actorName)
		{
			var req = JObject.Parse(body);
			var lines = LinesFromPayload(req["items"] as JArray);
			if (lines.Count == 0) return Err(400, "Order has no items");
			var draft = req["draft"]?.Value<bool>() ?? false;
			var status = draft ? "Open" : ((req["suspend"]?.Value<bool>() ?? false) ? "Hold" : "Preparing");
			var tableId = (string)req["tableId"] ?? "";
			var orderType = (string)req["dineInType"];
			if (string.IsNullOrWhiteSpace(orderType)) orderType = (string)req["type"] ?? "DineIn";
			// Floor editor scope: a DineIn order whose table isn't in the
			// selected order type's floor-pill scope is ignored outright —
			// no silent retarget, the PWA just gets a clear conflict back.
			if (TableOutOfScopeMessage(orderType, tableId) is { } outOfScope)
				return Err(409, outOfScope);

			var invoiceNo = await InsertOrderRows(lines, "api-" + Guid.NewGuid().ToString("N"), tableId,
				orderType, (string)req["customerId"] ?? "",
				"", status, (string)req["notes"] ?? "", actorId, actorName,
				// Bill-level discount: accept either `manualDiscount` or `discount`.
				((double?)req["manualDiscount"] ?? (double?)req["discount"] ?? 0), "PelbeVan PWA");
			await TableServiceHelper.SetAutomaticAsync(tableId, "Booked", actorId, actorName);
			return await Orders(invoiceNo);
		}

		/// <summary>null when the "{floor}:{table}" reference is allowed for the order type
		/// (or no floor rules apply); otherwise the message explaining the refusal.</summary>
		private static string? TableOutOfScopeMessage(string orderType, string tableRef)
		{
			if (string.IsNullOrWhiteSpace(tableRef) || !tableRef.Contains(':')) return null;
			var posRules = PelbevanPref._orgRules?.POS;
			if (posRules == null) return null;
			var scopeType = orderType == "DineIn" || string.IsNullOrWhiteSpace(orderType) ? "Table Order" : orderType;
			if (!posRules.IsDineInOrderType(scopeType)) return null;
			var parts = tableRef.Split(':', 2);
			if (posRules.OrderTypeAllowsTable(scopeType, parts[0], parts[1])) return null;
			return "That table is not part of " + scopeType + " — reopen the floor plan and pick again.";
		}

		/// <summary>Adds items to an order, or replaces all its lines when `replace` is set.</summary>
		private static async Task<(int, string)> OrderAddItemsEndpoint(string orderId, string body, string actorId, string actorName)
		{
			var invoiceNo = await ResolveOrderInvoice(orderId);
			if (string.IsNullOrEmpty(invoiceNo)) return Err(404, $"Order '{orderId}' not found");
			var req = JObject.Parse(body);
			var newLines = LinesFromPayload(req["items"] as JArray);
			List<OrderWriteLine> lines;
			if (req["replace"]?.Value<bool>() ?? false)
			{
				lines = newLines;
			}
			else
			{
				if (newLines.Count == 0) return Err(400, "No items to add");
				var existing = await QueryAsync(
					$"SELECT `ItemID`,`Item`,`GTotal`,`Qty`,{LineNoteSql("")} AS LineNote,`code`,`moredetails` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' " +
					$"AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ORDER BY `slno`;",
					r => { var qty = D(r, "Qty"); return new OrderWriteLine
					{ ProductId = S(r, "ItemID"), ProductName = S(r, "Item"), Code = S(r, "code"),
					  UnitPrice = qty > 0 ? D(r, "GTotal") / qty : D(r, "GTotal"),
					  Qty = qty, Notes = S(r, "LineNote"), Addons = ParseLineAddons(S(r, "moredetails")) }; });
				existing.AddRange(newLines);
				lines = existing;
			}
			// asKot defaults to true when the field is absent.
			var asKot = req["asKot"]?.Value<bool>() ?? true;
			try { await EditOrderDeltaCore(invoiceNo, lines, actorId, actorName, asKot); }
			catch (InvalidOperationException e) { return Err(409, e.Message); }
			return await Orders(invoiceNo);
		}

		private static async Task<(int, string)> OrderStatusEndpoint(string orderId, string body, string actorId, string actorName)
		{
			var invoiceNo = await ResolveOrderInvoice(orderId);
			if (string.IsNullOrEmpty(invoiceNo)) return Err(404, $"Order '{orderId}' not found");
			var req = JObject.Parse(body);
			var status = (string)req["status"] ?? "Preparing";
			if (status == "Cancelled")
			{
				await CancelOrderDb(invoiceNo, (string)req["reason"] ?? "", actorId, actorName);
				return CancelledOrderDto(invoiceNo);
			}
			await SetOrderxStatusAndFireKot(invoiceNo, status, actorId, actorName);
			// Served marks the order's tables Served.
			if (status == "Served") await MarkOrderTableServedAsync(invoiceNo, actorId, actorName);
			return await Orders(invoiceNo);
		}

		/// <summary>Saves the order status; sending it to the kitchen fires the KOT —
		/// a first KOT when the order was still unsent (Open/Hold), else a new one.</summary>
		private static async Task SetOrderxStatusAndFireKot(string invoiceNo, string status, string actorId, string actorName)
		{
			var before = await ScalarAsync(
				$"SELECT `MoreDetails`->>'$.Orderx.status' FROM `moredetails` " +
				$"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} ORDER BY `id` DESC LIMIT 1;");
			var wasUnsent = before == "Open" || before == "Hold";
			var sendingToKitchen = status == "Preparing";
			await SetOrderxStatus(invoiceNo, status, actorId, actorName);
			if (!sendingToKitchen) return;
			var hasLines = int.TryParse(await ScalarAsync($"SELECT COUNT(*) FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' AND COALESCE(`refinvoice`,'')='';"), out var ln) && ln > 0;
			if (!hasLines) return; // no un-deleted lines → nothing to print
			await EnqueuePrintAsync(wasUnsent ? "KOTFirst" : "KOTNew", invoiceNo);
			await EnqueueMasterKotAsync(invoiceNo, "Order");
			await EnqueueOrderTypeKotCopiesAsync(invoiceNo);
			await RaiseFloorEventAsync(wasUnsent ? "placed" : "running", wasUnsent ? "KOTFirst" : "KOTNew", invoiceNo);
		}

		/// <summary>Marks every table of the order's seating Served.</summary>
		private static async Task MarkOrderTableServedAsync(string invoiceNo, string actorId, string actorName)
		{
			try
			{
				var data = await QueryAsync(
					"SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') AS Flr, " +
					"COALESCE(`MoreDetails`->>'$.Orderx.BookingTables','[]') AS Tbls " +
					"FROM `moredetails` " +
					$"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} LIMIT 1;",
					r => (Flr: S(r, "Flr"), Tbls: S(r, "Tbls")));
				if (data.Count == 0 || data[0].Flr.Length == 0) return; // no floor: nothing to mark
				List<string> keys;
				try { keys = JsonConvert.DeserializeObject<List<string>>(data[0].Tbls) ?? new(); }
				catch { return; }
				foreach (var k in keys)
					await TableServiceHelper.SetAutomaticAsync(TableServiceHelper.TableKey(data[0].Flr, k), "Served", actorId, actorName);
			}
			catch { /* a lifecycle stamp must never fail the order save */ }
		}

		private static async Task<(int, string)> OrderCancelEndpoint(string orderId, string body, string actorId, string actorName)
		{
			var invoiceNo = await ResolveOrderInvoice(orderId);
			if (string.IsNullOrEmpty(invoiceNo)) return Err(404, $"Order '{orderId}' not found");
			if (!((bool?)JObject.FromObject(await PermissionsForAsync("user-" + actorId))["orderCancel"] ?? true))
				return Err(403, "You do not have permission to cancel orders.");
			var req = JObject.Parse(body);
			await CancelOrderDb(invoiceNo, (string)req["reason"] ?? "", actorId, actorName);
			return CancelledOrderDto(invoiceNo);
		}

		/// <summary>
		/// Seat a running order at another table: rewrites the order's floor keys
		/// (Flr / TableID / BookingTablex / BookingTables) in moredetails, logs the
		/// change and raises a table-change event. A table already held by another
		/// running order on the same floor is refused.
		/// </summary>
		private static async Task<(int, string)> OrderChangeTableEndpoint(string orderId, string body, string actorId, string actorName)
		{
			var invoiceNo = await ResolveOrderInvoice(orderId);
			if (string.IsNullOrEmpty(invoiceNo)) return Err(404, $"Order '{orderId}' not found");
			var target = ((string)JObject.Parse(body)["tableId"] ?? "").Trim();
			if (target.Length == 0) return Err(400, "A target table is required");
			// "{floor}:{table}" is the table id.
			var cut = target.IndexOf(':');
			if (cut <= 0 || cut == target.Length - 1) return Err(400, $"'{target}' is not a valid table id");
			var newFlr = target.Substring(0, cut);
			var newTable = target.Substring(cut + 1);

			var cur = await QueryAsync(
				"SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') AS Flr, " +
				"COALESCE(`MoreDetails`->>'$.Orderx.BookingTablex','') AS Tbl " +
				"FROM `moredetails` " +
				$"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} LIMIT 1;",
				r => (Flr: S(r, "Flr"), Tbl: S(r, "Tbl")));
			if (cur.Count == 0) return Err(404, $"Order '{orderId}' has no floor details to move");
			var prevFlr = cur[0].Flr;
			var prevTable = cur[0].Tbl;
			// Already seated there → conflict.
			if (string.Equals(prevFlr, newFlr, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(prevTable, newTable, StringComparison.OrdinalIgnoreCase))
				return Err(409, "The order is already on that table");
			// Another running order seating the same table on the same floor.
			var busy = await ScalarAsync(
				"SELECT o.`InvoiceNo` FROM `orders` o " +
				"LEFT OUTER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND o.`invoicetype`=m.`mode` AND m.`Table`='orders' " +
				"WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') " +
				$"AND o.`InvoiceNo` != '{Es(invoiceNo)}' AND COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','')='{Es(newFlr)}' " +
				"AND JSON_SEARCH(COALESCE(m.`MoreDetails`->'$.Orderx.BookingTables', JSON_ARRAY()),'one','" + Es(newTable) + "') IS NOT NULL " +
				PelbeVanBranchScope.And("o.`outlet_id`") + " LIMIT 1;");
			if (!string.IsNullOrEmpty(busy))
				return Err(409, $"{newTable} already has a running order ({busy})");
			// BookingTables rewritten as a single-element array.
			await ExecAsync(
				$"UPDATE `moredetails` SET `MoreDetails`=JSON_SET(COALESCE(`MoreDetails`,'{{}}')," +
				$"'$.Orderx.Flr','{Es(newFlr)}'," +
				$"'$.Orderx.TableID','{Es(newTable)}'," +
				$"'$.Orderx.BookingTablex','{Es(newTable)}'," +
				$"'$.Orderx.BookingTables',CAST('{Es(new JArray(newTable).ToString(Formatting.None))}' AS JSON)) " +
				$"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes}; " +
				"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Table Change'," +
				$"'{Es(invoiceNo)} {Es(prevTable)} -> {Es(newTable)} by {Es(actorName)}'," +
				$"'{DateTime.Now:yyyy-MM-dd HH:mm:ss}');", true);
			var prevLabel = OrderT.GetTableDisplayNames(prevTable, prevFlr);
			var newLabel = OrderT.GetTableDisplayNames(newTable, newFlr);
			await QueuePwaEventAsync(OpChangeTable, invoiceNo, $"Table changed · {(string.IsNullOrEmpty(prevLabel) ? "—" : prevLabel)} → {newLabel}",
				$"{invoiceNo} moved by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
				new JObject { ["prevFlr"] = prevFlr, ["prevTable"] = prevTable }, actorId, actorName);
			return await Orders(invoiceNo);
		}

		/// <summary>Bill the order as a normal counter sale — the bridge's "Pay Later" button.</summary>
		private static async Task<(int, string)> OrderPayLaterEndpoint(string orderId, string actorId, string actorName)
		{
			var invoiceNo = await ResolveOrderInvoice(orderId);
			if (string.IsNullOrEmpty(invoiceNo)) return Err(404, $"Order '{orderId}' not found");
			if (BillActionHandler == null)
				return Err(501, "Pay Later runs on the PelbeVan counter PC — open PelbeVan there and try again.");
			string problem;
			try { problem = await BillActionHandler(invoiceNo, BillActionPayLater, false, null, null); }
			catch (Exception ex) { return Err(409, ex.Message); }
			if (!string.IsNullOrEmpty(problem)) return Err(409, problem);
			await OfferDeviceBillAsync(BillActionPayLater);
			await QueuePwaEventAsync(OpBillPaidLater, invoiceNo,
				$"Pay Later billed · {invoiceNo}",
				$"Unpaid bill created by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
				new JObject { ["unavailable"] = true }, actorId, actorName);
			// After the bill the bridge gets a synthesized summary plus the sale number to show.
			return Ok(new
			{
				orderId = invoiceNo,
				saleNo = "BILL-" + invoiceNo,
				invoiceNo = invoiceNo,
				orderNo = "ORD-" + invoiceNo,
				items = Array.Empty<object>(),
                subTotal = 0,
                tax = 0,
                discount = 0,
                taxableDiscount = 0,
                total = 0,
                paymentMethod = "Credit",
                payments = Array.Empty<object>(),
                createdAtLocal = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss")
            });
		}

		/// <summary>The bank accounts offered for a bank payment — the enabled
		/// accounts of group 3, sub-group 21.</summary>
		internal static async Task<(int, string)> PaymentBanksEndpoint()
		{
			var rows = await QueryAsync(
				"SELECT `id`,`AccountName` FROM `accounts` " +
				"WHERE `Group`='3' AND `subGroup`='21' AND COALESCE(`status`,'') <> 'Disabled' " +
				"ORDER BY `AccountName` ASC;",
				r => (Id: S(r, "id"), Name: S(r, "AccountName")));
			return Ok(rows.Select(r => new { id = r.Id, name = r.Name }));
		}

		/// <summary>Bank payment arrives fully modelled (method bank/part); a missing payments[]
		/// in a part request becomes an explicit empty list the validator refuses.</summary>
		internal static BillPaymentDetails? ParseBillPayment(JObject req, string method)
		{
			if (method != "bank" && method != "part") return null;
			var details = new BillPaymentDetails
			{
				Method = method,
				UsePartDue = (bool?)req["usePartDue"] == true,
				Bank = ParseBankDetails(req["bank"] as JObject),
			};
			foreach (var it in (req["payments"] as JArray ?? new JArray()).OfType<JObject>())
				details.Lines.Add(new BillPaymentLine
				{
					Method = ((string?)it["method"] ?? "").ToLowerInvariant(),
					Amount = Math.Round((double?)it["amount"] ?? 0, 2),
					Bank = ParseBankDetails(it["bank"] as JObject),
				});
			return details;
		}

		private static BillBankDetails? ParseBankDetails(JObject? bank)
		{
			if (bank == null) return null;
			return new BillBankDetails
			{
				Id = ((string?)bank["id"] ?? "").Trim(),
				Name = ((string?)bank["name"] ?? "").Trim(),
				Method = ((string?)bank["method"] ?? "").Trim(),
				TrxNo = ((string?)bank["trxNo"] ?? "").Trim(),
				TrxDate = ((string?)bank["trxDate"] ?? "").Trim(),
				ChequeNo = ((string?)bank["chequeNo"] ?? "").Trim(),
				ChequeDate = ((string?)bank["chequeDate"] ?? "").Trim(),
				ChequeStatus = ((string?)bank["chequeStatus"] ?? "").Trim(),
				Remarks = ((string?)bank["remarks"] ?? "").Trim(),
			};
		}

		/// <summary>Server-side rules for a bank/part bill. null = safe to bill.</summary>
		private static async Task<string?> ValidateBillPaymentAsync(string invoiceNo, string method, BillPaymentDetails? payment, string table = "orders")
		{
			if (method != "bank" && method != "part") return null;
			if (payment == null) return "This payment arrived without its details — pick the method again.";
			if (method == "bank")
				return BankLineProblem(payment.Bank);

			if (payment.Lines.Count == 0) return "Add at least one payment before saving.";
			foreach (var l in payment.Lines)
			{
				if (!PartLineMethods.Contains(l.Method))
					return $"'{l.Method}' cannot be one of the split payments.";
				if (l.Amount <= 0) return "Every payment in the split needs an amount.";
				if (l.Method == "bank" && BankLineProblem(l.Bank) is { } bankProblem)
					return bankProblem;
			}
			var customerId = await OrderCustomerAsync(invoiceNo, table);
			var hasCustomer = customerId.Length > 0;
			if (payment.Lines.Any(l => l.Method == "wallet") && !hasCustomer)
				return "Wallet needs a customer on the order.";
			// A full split settles the bill (usePartDue can stay false). Only a SHORT split
			// needs the explicit build-due toggle plus a customer to hang the balance on.
			var total = await OrderTotalAsync(invoiceNo, table);
			if (Math.Round(total - payment.LinesTotal, 2) > 0.009)
			{
				if (!payment.UsePartDue)
					return $"The split covers {payment.LinesTotal:0.00} of {total:0.00} — add the rest, or leave the balance on the customer's account.";
				if (!hasCustomer) return "Leaving a balance due needs a customer on the order.";
			}
			return null;
		}

		/// <summary>The bank details' own rules, shared by the single-method and split paths.</summary>
		internal static string? BankLineProblem(BillBankDetails? bank)
		{
			if (bank == null || bank.Id.Length == 0) return "Choose the bank account the money went to.";
			// Only E-Transfer and Cheque are accepted.
			if (bank.Method != "E-Transfer" && bank.Method != "Cheque")
				return "Choose how the bank was paid — E-Transfer or Cheque.";
			return null;
		}

		private static async Task<double> OrderTotalAsync(string invoiceNo, string table = "orders")
			=> double.TryParse(await ScalarAsync(
				$"SELECT ROUND(COALESCE(SUM(`GTotal`),0),2) FROM `{table}` WHERE `InvoiceNo`='{Es(invoiceNo)}'" +
				(table == "sales_items" ? " AND `BillStatus`!='Disable';" : " AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete');")),
				System.Globalization.NumberStyles.Any,
				System.Globalization.CultureInfo.InvariantCulture, out var t) ? t : 0;

		/// <summary>Whether the PWA guest may collect any bill payment — the signed-in
		/// cashier's "payment" permission.</summary>
		internal static async Task<bool> CanTakePaymentAsync(string actorId)
		{
			var perms = JObject.FromObject(await PermissionsForAsync("user-" + actorId));
			return perms["payment"] is { } v && v.Value<bool>();
		}

		/// <summary>The customer's credit limit and outstanding due.
		/// null limit = Unlimited / no customer.</summary>
		internal static async Task<(double? limit, double owed)> CreditOfAsync(string customerId)
		{
			if (string.IsNullOrWhiteSpace(customerId) || customerId == "0") return (null, 0);
			double? limit = null;
			var owed = 0d;
			try
			{
				var rows = await QueryAsync(
					"SELECT COALESCE(`group`,'') AS g, COALESCE(`moredetails`,'') AS md FROM `customer` " +
					$"WHERE `id`='{Es(customerId)}' LIMIT 1;",
					r => (G: S(r, "g"), Md: S(r, "md")));
				var cos = new Customer { cosid = customerId, @group = rows.FirstOrDefault().G ?? "" };
				try { if (rows.Count > 0 && rows[0].Md.Length > 0) cos.More = rows[0].Md; } catch { }
				limit = PelbeVanInvoiceHelper.ResolveCustomerCreditLimit(cos);
				owed = await PelbeVanInvoiceHelper.GetCustomerOutstandingDueAsync(customerId);
			}
			catch { }
			return (limit, Math.Round(owed, 2));
		}

		/// <summary>
		/// Refuses a settlement step that would grow the customer's due past their
		/// own credit limit. Only an increase is refused: a bill with no due part never
		/// grows the account.
		/// </summary>
		internal static async Task<string?> CreditProblemAsync(string customerId, double newDue)
		{
			if (newDue <= 0.009) return null;
			if (string.IsNullOrWhiteSpace(customerId) || customerId == "0")
				return "A due bill needs a customer — add one first.";
			var (limit, owed) = await CreditOfAsync(customerId);
			if (limit is { } l && Math.Round(owed + newDue, 2) > l + 0.009)
				return $"Credit limit exceeded — the customer already owes {owed:0.00} of a {l:0.00} limit, " +
					$"and this bill would add {newDue:0.00}. Take a payment instead.";
			return null;
		}

		/// <summary>The payment methods the actor may use on an order (or on a released
		/// Pay Later bill), plus the customer's credit limit and outstanding due.</summary>
		private async static Task<(int, string)> OrderPaymentMethodsEndpoint(string orderId, string actorId)
		{
			var invoiceNo = await ResolveOrderInvoice(orderId);
			if (string.IsNullOrEmpty(invoiceNo))
			{
				// Released Pay Later bill.
				var sale = await PayLaterSaleAsync(orderId);
				if (sale.Length == 0) return Err(404, $"Order '{orderId}' not found");
				var mayPay = await CanTakePaymentAsync(actorId);
				var saleCos = await OrderCustomerAsync(sale, "sales_items");
				var (saleLimit, saleOwed) = await CreditOfAsync(saleCos);
				List<string> methodlist;
				if (mayPay)
					methodlist = await PayLaterSettleMethodsAsync(saleCos);
				else
					methodlist = new();
				return Ok(new { methods = methodlist, canPay = mayPay, due = new { limit = saleLimit, outstanding = saleOwed } });
			}
			var canPay = await CanTakePaymentAsync(actorId);

			var cosId = await OrderCustomerAsync(invoiceNo, "orders");
			var (limit, outstanding) = await CreditOfAsync(cosId);
			// A cashier without "payment" gets only the due method, and only when the
			// order has a customer.
			List<string> methods;
			if (canPay)
				methods = await BillMethodsForAsync(invoiceNo);
			else
				methods = cosId.Length > 0 ? new List<string> { "due" } : new List<string>();
			return Ok(new { methods, canPay, due = new { limit, outstanding } });
		}

		private static async Task<string> OrderCustomerAsync(string invoiceNo, string table = "orders")
		{
			var cos = await ScalarAsync(
				$"SELECT `Cosid` FROM `{table}` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
			return string.IsNullOrWhiteSpace(cos) || cos == "0" ? "" : cos.Trim();
		}

		private static (int, string) CancelledOrderDto(string invoiceNo)
		{
			var now = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
			return Ok(new
			{
				id = invoiceNo,
                orderNo = "ORD-" + invoiceNo,
                type = "DineIn",
                status = "Cancelled",
                items = Array.Empty<object>(),
                subTotal = 0, tax = 0, discount = 0, total = 0,
                payments = Array.Empty<object>(),
                source = "Synced",
                createdAtLocal = now,
                updatedAtLocal = now,
            });
		}

		/// <summary>Second-level Pay Later: close a released bill. Set by the host
		/// application. null result = settled; else the message it refused with.</summary>
		public static Func<string, string, bool, BillPaymentDetails?, Task<string?>>? PayLaterSettleHandler { get; set; }

		/// <summary>Second-level Pay Later edit: re-post a stored Pay Later bill's
		/// items with the given edited lines. null = edited; else the refusal.</summary>
		public static Func<string, IReadOnlyList<PayLaterEditLine>, Task<string?>>? PayLaterEditHandler { get; set; }
	
        
        private static JObject ValidateToken(string token, string expectedType)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            var parts = token.Split('.');
            if (parts.Length != 2) return null;
            using (var hmac = new HMACSHA256(TokenKey))
            {
                var sig = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0])));
                if (!string.Equals(sig, parts[1], StringComparison.OrdinalIgnoreCase)) return null;
                try
                {
                    var p = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])));
                    if ((string) p["typ"] != expectedType) return null;
                    var exp = (long?) p["exp"];
                    if (exp < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return null;
                    return p;
                }
                catch { return null; }
            }
        }


        /// <summary>
        /// Fine-grained tablet permissions for a user: payment / pay-later / cancel-order and
        /// table rights from the staff_register "moredetails" blob, FOC from the user's power.
        /// A missing key keeps its default.
        /// </summary>
        internal static async Task<object> PermissionsForAsync(string userId)
        {
            var staffId = userId.StartsWith("user-", StringComparison.Ordinal)
                ? userId.Substring(5) : userId;
            bool payment = false, payLater = true, orderCancel = true, allOrders = false,
                takeOrders = true,
                cleanTables = false, manageCleaning = false;
            try
            {
                var blob = await ScalarAsync("SELECT `moredetails` FROM `staff_register` WHERE `idstaff_register`='"
                    + Es(staffId) + "' LIMIT 1;");
                if (!string.IsNullOrWhiteSpace(blob))
                {
                    var d = JObject.Parse(blob);
                    payment = (bool?) d["payment"] ?? payment;
                    payLater = (bool?) d[BillActionPayLater] ?? payLater;
                    orderCancel = (bool?) d["OrderCancel"] ?? orderCancel;
                    allOrders = (bool?) d["AllOrders"] ?? allOrders;
                    takeOrders = (bool?) d["TakeOrders"] ?? takeOrders;
                    cleanTables = (bool?) d["CleanTables"] ?? cleanTables;
                    manageCleaning = (bool?) d["ManageCleaning"] ?? manageCleaning;
                }
            } catch { /* keep defaults */ }
            bool foc = false;
            try
            {
                var pwr = await ScalarAsync("SELECT p.`moredetails` FROM `login` l "
                    + "JOIN `powers` p ON p.`power`=l.`staff_power` WHERE l.`staff_id`='"
                    + Es(staffId) + "' LIMIT 1;");
                if (!string.IsNullOrWhiteSpace(pwr))
                    foc = (bool?) JObject.Parse(pwr)["sales"]?["foc"] ?? false;
            } catch { }
            return new
            {
                payment,
                payLater,
                orderCancel,
                allOrders,
                foc,
                takeOrders,
                cleanTables,
                manageCleaning,
            };
        }


        internal static async Task<TableServiceHelper.TableServicePowers> TablePowersForAsync(string userId)
        {
            var p = JObject.FromObject(await PermissionsForAsync(userId));
            return new TableServiceHelper.TableServicePowers(
                (bool?) p["takeOrders"] ?? true,
                (bool?) p["cleanTables"] ?? false,
                (bool?) p["manageCleaning"] ?? false);
        }


        /// <summary>
        /// Builds the login response with this user's permissions attached.
        /// </summary>
        private static async Task<object> SessionForAsync(string userId, string name, string role, int loginId,
            PelbeVanBranch branch, IReadOnlyCollection<PelbeVanBranch> allowed)
        {
            var branchId = branch?.Id ?? 1;
            return new
            {
                user = new
                {
                    id = userId,
                    name,
                    role,
                    roleLabel = await RoleLabelAsync(userId),
                    loginDate = "",
                    clockIn = "",
                    clockOut = "",
                    roleKey = "",
                    clockedIn = true,
                    permissions = await PermissionsForAsync(userId),
                },
                accessToken = IssueToken(userId, name, role, "a", TimeSpan.FromHours(12), loginId, branchId),
                refreshToken = IssueToken(userId, name, role, "r", TimeSpan.FromDays(7), loginId, branchId),
                expiresAt = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeMilliseconds(),
                branch = branch == null ? null : (object) BranchDto(branch),
                branches = allowed.Select(BranchDto).ToList(),
            };
        }


        internal static string MapRole(string power, string job)
        {
            var s = (string.IsNullOrWhiteSpace(power) ? job ?? "" : power).ToLowerInvariant();
            if (s.Contains("admin")) return "Admin";
            if (s.Contains("manager")) return "Manager";
            if (s.Contains("cash") || s.Contains("bill")) return "Cashier";
            if (s.Contains("kitchen") || s.Contains("chef") || s.Contains("cook")) return "Kitchen";
            return "Waiter";
        }


        /// Precise role title from the DB — never the coarse Admin/Cashier buckets.
        private static async Task<string> RoleLabelAsync(string userId)
        {
            try
            {
                var key = userId.StartsWith("user-", StringComparison.Ordinal) ? userId.Substring(5) : userId;
                string power = null;
                if (key.StartsWith("login", StringComparison.Ordinal))
                    power = await ScalarAsync("SELECT `staff_power` FROM `login` WHERE `id`='"
                        + Es(key.Substring(5)) + "' LIMIT 1;");
                else
                    power = await ScalarAsync("SELECT `staff_power` FROM `login` WHERE `staff_id`='"
                        + Es(key) + "' LIMIT 1;");
                if (string.IsNullOrWhiteSpace(power) && !key.StartsWith("login", StringComparison.Ordinal))
                    power = await ScalarAsync("SELECT `job_staff` FROM `staff_register` WHERE `idstaff_register`='"
                        + Es(key) + "' LIMIT 1;");
                power = (power ?? "").Trim();
                return power.Length == 0 ? "" : char.ToUpperInvariant(power[0]) + power.Substring(1);
            }
            catch { return ""; }
        }


        /// staff_id → display name, short-cached so every order/bill payload labels waiters
        /// without a query per row.
        private static async Task<Dictionary<string, string>> StaffNamesAsync()
        {
            if (_staffNameCache != null && (DateTime.UtcNow - _staffNameCacheAt).TotalSeconds < 60)
                return _staffNameCache;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in await QueryAsync(
                "SELECT `idstaff_register`,TRIM(CONCAT(`fname_staff`,' ',COALESCE(`lname_staff`,''))) AS `nm` FROM `staff_register`;",
                r => new { id = S(r, "idstaff_register"), nm = S(r, "nm") }))
                if (s.id.Length > 0 && s.nm.Length > 0) map[s.id] = s.nm;
            // Fallback for ids that exist only in `login` (no staff_register row).
            foreach (var l in await QueryAsync(
                "SELECT `id`,`staff_name` FROM `login`;",
                r => new { id = S(r, "id"), nm = S(r, "staff_name") }))
                if (l.id.Length > 0 && l.nm.Length > 0 && !map.ContainsKey(l.id)) map[l.id] = l.nm;
            _staffNameCache = map;
            _staffNameCacheAt = DateTime.UtcNow;
            return map;
        }


        
        
        public static async Task<(int status, string json)> HandleAsync(string method, string path, string query,
            string body, string authorization, string appKey = "restaurant", string devicePrintHeader = null)
        {
            PwaDevicePrint.BeginRequest(devicePrintHeader);
            try
            {
            var jobcardsApp = string.Equals(appKey, "jobcards", StringComparison.OrdinalIgnoreCase);
            var stockAuditApp = string.Equals(appKey, "stockaudit", StringComparison.OrdinalIgnoreCase);
            var isKiosk = string.Equals(appKey, "kiosk", StringComparison.OrdinalIgnoreCase);
            _appRight.Value = RightForApp(appKey);
            var bearer = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? authorization.Substring(7).Trim() : "";
            // /v1/{opaque id} remains opaque while /v1/auth/{authenticator} owns auth routes.
            var seg = path.Trim('/').Split('/');
            if (seg.Length >= 2 && seg[1] == "auth")
            {
                var authKind = seg.Length > 2 ? seg[2] : "";
                if (method == "POST" && authKind == "password-login") return await PasswordLogin(body);
                if (method == "POST" && authKind == "pin-login") return await PinLogin(body);
                if (method == "POST" && authKind == "qr-login") return await QrLogin(body);
                if (method == "POST" && authKind == "refresh") return await Refresh(body);
                if (method == "POST" && authKind == "branch") return await SwitchBranchAsync(bearer, body);
                if (method == "POST" && authKind == "logout") return (204, "");
                if (method == "GET" && authKind == "staff") return await StaffList();
                if (method == "GET" && authKind == "me")
                {
                    var me = ValidateToken(bearer, "a");
                    if (me == null) return Err(401, "Session expired");
                    var meId = (string) me["sub"] ?? "";
                    var (meBranch, meBranches, branchError) = await MeBranchesAsync(me);
                    if (branchError.HasValue) return branchError.Value;
                    return Ok(new
                    {
                        id = meId,
                        name = (string) me["name"],
                        role = (string) me["role"],
                        loginDate = "", clockIn = "", clockOut = "", roleKey = "", clockedIn = true,
                        permissions = await PermissionsForAsync(meId),
                        branch = meBranch,
                        branches = meBranches,
                    });
                }
                return Err(404, "Unknown auth endpoint");
            }
            if (method == "GET" && path == "/v1/settings")
                return await (jobcardsApp
                    ? PwaJobcardApi.SettingsEndpoint()
                    : stockAuditApp
                        ? PwaStockAuditApi.SettingsEndpoint()
                        : isKiosk
                            ? KioskSettings()
                            : Settings());
            if (isKiosk)
                return await KioskHandleAsync(method, path, seg, query, body, bearer);

            var claims = ValidateToken(bearer, "a");
            if (claims == null) return Err(401, "Unauthorized");
            var actorId = ((string) claims["sub"] ?? "").Replace("user-", "");
            var actorName = (string) claims["name"] ?? "";
            // Ticket audit blob records who+which outlet is active. Must wrap every non-login
            // tablet action (all run under this single HandleAsync body); scope + live per-outlet
            // rights apply on every call.
            var (auditLoginId, rawBranch) = await AuditIdentityAsync(claims);
            var branchInt = rawBranch;
            using (PelbeVanAuditContext.Push(auditLoginId, branchInt))
            using (PelbeVanBranchScope.PushReport(-1, new[] { branchInt }))
            // Installs this login's per-outlet rights map (after the IN filter push) so every
            // route below honours each outlet's assigned rights.
            using (PelbeVanBranchScope.PushRights(await RightsMapAsync(auditLoginId)))
            {
                await PelbeVanBranchScope.EnsureWarmAsync("");
                // Re-check the requested outlet against the login's CURRENT per-outlet grants —
                // not the (potentially hours-stale) allowed list embedded in their token. An
                // outlet access-right edit alone never invalidates an outstanding token, so
                // without this a tablet left signed in would read/write an outlet its login had
                // just been taken off; the 401 sends it back to sign in.
                if (!PelbeVanBranchScope.Can(AppRight))
                    return Err(401, "Your outlet access has changed — please sign in again.");

                try
                {
                    if (jobcardsApp)
                        return await PwaJobcardApi.HandleAsync(method, path, seg, query, body, actorId, actorName);

                    if (stockAuditApp)
                        return await PwaStockAuditApi.HandleAsync(
                            method, path, seg, query, body, actorId, actorName);

                if (method == "GET" && path == "/v1/floor-plan")
                    return await FloorPlan();
                if (method == "GET" && path == "/v1/floor-plan/revision")
                    return await FloorRevision();
                if (method == "GET" && path == "/v1/menu")
                    return await Menu();
                if (method == "PUT" && seg.Length == 5 && seg[1] == "menu" && seg[2] == "products" && seg[4] == "favorite")
                    return await MenuFavoriteEndpoint(Uri.UnescapeDataString(seg[3]), body);
                if (method == "GET" && path == "/v1/orders")
                    return await Orders(null);
                if (method == "GET" && seg.Length == 3 && seg[1] == "orders")
                    return await Orders(Uri.UnescapeDataString(seg[2]));
                // Writing to orders or bills needs the take-orders right; reads above stay open
                // so a restricted device can still see service state.
                if (method != "GET" && seg.Length >= 2
                    && (seg[1] == "orders" || seg[1] == "bills")
                    && !(await TablePowersForAsync("user-" + actorId)).TakeOrders)
                    return Err(403, "You don't have permission to take orders.");
                if (method == "POST" && path == "/v1/orders")
                    return await OrderCreateEndpoint(body, actorId, actorName);
                if (method == "POST" && seg.Length == 4 && seg[1] == "orders" && seg[3] == "items")
                    return await OrderAddItemsEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);
                if (method == "PATCH" && seg.Length == 4 && seg[1] == "orders" && seg[3] == "status")
                    return await OrderStatusEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);
                if (method == "POST" && seg.Length == 4 && seg[1] == "orders" && seg[3] == "cancel")
                    return await OrderCancelEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);
                if (method == "PATCH" && seg.Length == 4 && seg[1] == "orders" && seg[3] == KioskModeTable)
                    return await OrderChangeTableEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);
                if (method == "GET" && path == "/v1/payment/banks")
                    return await PaymentBanksEndpoint();

                if (method == "GET" && seg.Length == 4 && seg[1] == "orders" && seg[3] == "payment-methods")
                    return await OrderPaymentMethodsEndpoint(Uri.UnescapeDataString(seg[2]), actorId);

                if (method == "POST" && seg.Length == 4 && seg[1] == "orders" && seg[3] == "bill")
                    return await BillFromOrder(Uri.UnescapeDataString(seg[2]), actorId, actorName, body);

                if (method == "POST" && seg.Length == 4 && seg[1] == "orders" && seg[3] == BillActionPayLater)
                    return await OrderPayLaterEndpoint(Uri.UnescapeDataString(seg[2]), actorId, actorName);

                if (method == "GET" && path == "/v1/bills")
                    return await Bills(null);
                if (method == "GET" && seg.Length == 3 && seg[1] == "bills")
                    return await Bills(Uri.UnescapeDataString(seg[2]));

                if (method == "POST" && seg.Length == 4 && seg[1] == "bills" && seg[3] == "items")
                    return await PayLaterEditEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);

                // Settlement moves money and writes accounting entries: PayLater is the only
                // bill the PWA settles, and the desktop cashier owns the rest.
                if (method == "POST" && seg.Length == 4 && seg[1] == "bills" && seg[3] == "settle")
                    return Err(501, "Settlement moves money and accounting entries — settle this bill at the PelbeVan desktop cashier.");

                if (method == "PATCH" && seg.Length == 4 && seg[1] == "tables" && seg[3] == "status")
                    return await TableStatusEndpoint(Uri.UnescapeDataString(seg[2]), body);

                if (method == "PATCH" && seg.Length == 4 && seg[1] == "tables" && seg[3] == "service")
                    return await TableServiceEndpoint(Uri.UnescapeDataString(seg[2]), body, actorId, actorName);
                if (method == "GET" && seg.Length == 5 && seg[1] == "tables" && seg[3] == "service" && seg[4] == "history")
                    return await TableServiceHistoryEndpoint(Uri.UnescapeDataString(seg[2]));

                if (method == "POST" && path == "/v1/print")
                    return await PrintEndpoint(body);
                if (method == "GET" && path == "/v1/print/device")
                    return DevicePrintJobsEndpoint(query);
                if (method == "POST" && path == "/v1/print/device/ack")
                    return DevicePrintAckEndpoint(query, body);
                if (method == "GET" && path == "/v1/print/device/settings")
                    return await DevicePrintSettingsGet(query);
                if (method == "PUT" && path == "/v1/print/device/settings")
                    return await DevicePrintSettingsPut(query, body);
                if (method == "GET" && path == "/v1/customers")
                    return await Customers(GetQueryParam(query, "q"));
                if (method == "POST" && path == "/v1/customers")
                    return await CustomerCreate(body);
                if (method == "PATCH" && seg.Length == 3 && seg[1] == "customers")
                    return await CustomerUpdate(Uri.UnescapeDataString(seg[2]), body);
                if (method == "GET" && path == "/v1/settings")
                    return await Settings();
                if (method == "PATCH" && path == "/v1/settings")
                    return Err(501, "Restaurant settings are managed on PelbeVan desktop.");
                if (method == "POST" && path == "/v1/manager-password/verify")
                    return await ManagerPasswordVerifyEndpoint(body);
                if (method == "GET" && path == "/v1/notifications")
                    return Ok(Array.Empty<object>());
                if (method == "POST" && seg.Length >= 3 && seg[1] == "notifications")
                    return (204, "");
                if (method == "POST" && path == "/v1/sync/push")
                    return await SyncPush(body, actorId, actorName);
                if (method == "GET" && path == "/v1/sync/pull")
                    return await SyncPull();

                    return Err(404, "Unknown endpoint " + path);
                }
                catch (Exception ex)
                {
                    return Err(500, ex.Message);
                }
            }
            }
            catch (Exception ex)
            {
                return Err(500, ex.Message);
            }
        }


        internal static string GetQueryParam(string query, string name)
        {
            if (string.IsNullOrEmpty(query)) return null;
            foreach (var part in query.TrimStart('?').Split('&'))
            {
                var eq = part.IndexOf('=');
                if (eq <= 0) continue;
                if (Uri.UnescapeDataString(part.Substring(0, eq)) != name) continue;
                return Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }


        
        
        internal static (int, string) Ok(object o) => (200, JsonConvert.SerializeObject(o, Json));

        internal static (int, string) Err(int status, string message) => (status,
            JsonConvert.SerializeObject(new { message }));


        
        
        private static async Task<(int status, string json)> PasswordLogin(string body)
        {
            var req = JObject.Parse(body);
            var username = (string) req["username"] ?? "";
            var password = (string) req["password"] ?? "";
            var users = await QueryAsync("SELECT `id`,`staff_name`,`staff_power`,`staff_id`,`username`,`pwd`,`Au`,`log_v` FROM `login` WHERE `username`='" + Es(username) + "' LIMIT 1;", r => new
            {
                id = S(r, "id"),
                name = S(r, "staff_name"),
                power = S(r, "staff_power"),
                staffId = S(r, "staff_id"),
                pwd = S(r, "pwd"),
                au = S(r, "Au"),
                logV = S(r, "log_v"),
            });
            // v2 → decrypt the stored `pwd`; otherwise `pwd` is compared as stored.
            if (users.Count == 0
                || (users[0].logV == "v2"
                    ? ZendeRixHelper.Decrypt(users[0].pwd, "REPLACE_WITH_PASSWORD_KEY") != password
                    : users[0].pwd != password))
                return Err(401, "Invalid username or password");

            var u = users[0];
            return await SignInAsync("user-" + (string.IsNullOrWhiteSpace(u.staffId) ? "login" + u.id : u.staffId),
                u.name, MapRole(((u.power ?? "") + " " + (u.au ?? "")), null),
                int.TryParse(u.id, out var lid) ? lid : 0, req);
        }


        private static async Task<(int status, string json)> PinLogin(string body)
        {
            var req = JObject.Parse(body);
            var pin = (string) req["pin"] ?? "";
            if (pin.Length < 4) return Err(401, "Invalid PIN");
            var users = await QueryAsync("SELECT `id`,`staff_name`,`staff_power`,`staff_id`,`Au` FROM `login` WHERE `moredetails`->>'$.pwaPin'='"
                + Es(pin) + "' LIMIT 1;", r => new { id = S(r, "id"), name = S(r, "staff_name"), power = S(r, "staff_power"), staffId = S(r, "staff_id"), au = S(r, "Au") });
            if (users.Count == 0) return Err(401, "PIN login is not set up in PelbeVan — sign in with password or QR badge");
            var u = users[0];
            return await SignInAsync("user-" + (string.IsNullOrWhiteSpace(u.staffId) ? "login" + u.id : u.staffId),
                u.name, MapRole(((u.power ?? "") + " " + (u.au ?? "")), null),
                int.TryParse(u.id, out var lid) ? lid : 0, req);
        }


        /// <summary>
        /// Signs in with a PelbeVan staff badge (<c>PELBEVAN-QR-user-{staff_id}-{hash}</c>). Verifies
        /// the badge token, then authenticates as that staff member.
        /// </summary>
        private static async Task<(int status, string json)> QrLogin(string body)
        {
            var req = JObject.Parse(body);
            var token = ((string) req["qrToken"] ?? "").Trim();
            const string prefix = "PELBEVAN-QR-user-";
            if (!token.StartsWith(prefix, StringComparison.Ordinal)) return Err(401, "Invalid QR badge");
            var lastDash = token.LastIndexOf('-');
            if (lastDash <= prefix.Length) return Err(401, "Invalid QR badge");
            var staffId = token.Substring(prefix.Length, lastDash - prefix.Length);
            if (!ZendeRixHelper.GenerateStaffBadgeToken(staffId).Equals(token, StringComparison.Ordinal))
                return Err(401, "QR badge check failed");
            var staff = await QueryAsync("SELECT `idstaff_register`,`fname_staff`,`lname_staff`,`job_staff`,`status` FROM `staff_register` WHERE `idstaff_register`='"
                + Es(staffId) + "' LIMIT 1;", r => new
                {
                    id = S(r, "idstaff_register"),
                    name = (S(r, "fname_staff") + " " + S(r, "lname_staff")).Trim(),
                    job = S(r, "job_staff"),
                    status = S(r, "status"),
                });
            if (staff.Count == 0 || staff[0].status != "Active") return Err(401, "Staff not found or inactive");
            var s = staff[0];
            var power = await ScalarAsync("SELECT `staff_power` FROM `login` WHERE `staff_id`='" + Es(staffId) + "' LIMIT 1;");
            var userId = "user-" + s.id;
            var role = MapRole(power, s.job);
            var loginId = await LoginIdForSubjectAsync(userId);
            return await SignInAsync(userId, s.name, role, loginId, req);
        }


        private static async Task<(int status, string json)> Refresh(string body)
        {
            var req = JObject.Parse(body);
            var claims = ValidateToken((string) req["refreshToken"], "r");
            if (claims == null) return Err(401, "Session expired, please sign in again");
            return await RefreshWithBranchAsync(claims);
        }


        private static async Task<(int status, string json)> StaffList()
        {
            var rows = await QueryAsync("SELECT `idstaff_register`,`fname_staff`,`lname_staff`,`job_staff` FROM `staff_register` WHERE `status`='Active' ORDER BY `fname_staff`;", r => new
            {
                id = "user-" + S(r, "idstaff_register"),
                name = (S(r, "fname_staff") + " " + S(r, "lname_staff")).Trim(),
                role = MapRole(null, S(r, "job_staff")),
                loginDate = "", clockIn = "", clockOut = "", roleKey = "", clockedIn = true,
            });
            return Ok(rows);
        }


        private static async Task<(int, string)> FloorRevision()
        {
            try
            {
                // COUNT() catches add/remove (max id may not move); max(updated_at) catches
                // rename / move / merge.
                var bookings = await ScalarAsync(
                    "SELECT CONCAT(COALESCE(MAX(UNIX_TIMESTAMP(`updated_at`)),0),'.',COUNT(*))"
                    + " FROM `service_booking` WHERE `BookingType`='Table'"
                    + PelbeVanBranchScope.And("`outlet_id`") + ";");
                var orders = await ScalarAsync("SELECT COALESCE(MAX(`id`),0) FROM `orders`;");
                return Ok(new { revision = bookings + ":" + orders });
            }
            catch { return Ok(new { revision = "" }); }
        }


        private static async Task<FloorLabels> LoadFloorLabelsAsync(int? branchId = null) =>
            new FloorLabels(await ScalarAsync(
                OutletFloors.SelectSql(branchId is int b ? OutletFloors.ModeFor(b) : null)));

        private static async Task<(int, string)> Orders(string? orderId)
        {
            // The cashier list shows active orders (BillStatus != 'Disable') or cancelled KOTs (orderx.status='Cancelled').
            // Delete-audit rows (refinvoice 'delete1'/'delete') are excluded.
            const string orderWhere = "(o.`BillStatus` != 'Disable' OR COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.status' ELSE NULL END,'') = 'Cancelled') AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete')";
            // A single order fetched by number is not limited to the branch; only the full list
            // gets the outlet scope.
            string filter = orderWhere + (orderId == null ? PelbeVanBranchScope.And("o.`outlet_id`") : "");
            if (orderId != null)
            {
                var resolvedInvoice = await ResolveOrderInvoice(orderId);
                if (!string.IsNullOrEmpty(resolvedInvoice))
                {
                    // The resolved invoice number replaces the caller's value, so the filter and
                    // the 404 message use it. If nothing resolves, the raw value is used as given.
                    orderId = resolvedInvoice;
                }
                // The value is passed through Es before it is joined into the SQL text.
                filter = filter + " AND o.`InvoiceNo`='" + Es(orderId) + "'";
            }
            // LIMIT 1200 counts item rows, not orders, and rows come newest id first. Grouping
            // happens in memory afterwards.
            var rows = await QueryAsync(
                "SELECT o.`id`,o.`InvoiceNo`,o.`ItemID`,o.`Item`,COALESCE(o.`code`,'') AS LineCode,o.`Qty`,o.`Price`,o.`Vat`,o.`GTotal`,o.`TaxAmd`,o.`Disc`,o.`Time`,o.`CosName`,o.`Cosid`,o.`Biller`,o.`invoicetype`,o.`invvid`,o.`created_at`,o.`updated_at`, " +
                LineNoteSql("o") + " AS LineNote, " +
                "COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.orderType' ELSE NULL END,'') AS OrderType, " +
                "COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.Flr' ELSE NULL END,'') AS Flr, " +
                "COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.status' ELSE NULL END,'') AS OStatus, " +
                "COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.BookingTables' ELSE NULL END,'[]') AS Tables " +
                "FROM `orders` o " +
                "LEFT OUTER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND m.`mode` IN ('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder') AND m.`Table`='orders' WHERE " + filter + " ORDER BY o.`id` DESC LIMIT 1200;", r => (RowId: S(r, "id"), InvoiceNo: S(r, "InvoiceNo"), ItemId: S(r, "ItemID"), Item: S(r, "Item"), Qty: D(r, "Qty"), Price: D(r, "Price"), GTotal: D(r, "GTotal"), Tax: D(r, "TaxAmd"), Code: S(r, "LineCode").Trim(), Disc: D(r, "Price") * D(r, "Qty") * (1 + D(r, "Vat") / 100) * D(r, "Disc") / 100, LineNotes: S(r, "LineNote"), CosName: S(r, "CosName"), CosId: S(r, "Cosid"), Biller: S(r, "Biller"), InvoiceType: S(r, "invoicetype"), OrderType: S(r, "OrderType"), OStatus: S(r, "OStatus"), Flr: S(r, "Flr"), Tables: S(r, "Tables"), CreatedAt: S(r, "created_at"), UpdatedAt: S(r, "updated_at")));
            var parents = new Dictionary<string, (string Name, Dictionary<string, ChildItem> Children)>();
            // Only lines with a code are variants, so only their item UIDs need a parent lookup.
            // If no line has a code, the items query is skipped entirely.
            var parentIds = rows.Where(x => x.Code.Length > 0).Select(x => x.ItemId).Distinct().ToList();
            if (parentIds.Count > 0)
            {
                foreach (var item in await QueryAsync("SELECT `UID`,`Name`,COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->'$.CodeAdvList' END,'[]') AS ChildList FROM `items` WHERE `UID` IN (" + string.Join(",", parentIds.Select(p => "'" + Es(p) + "'")) + ");", r => (Uid: S(r, "UID"), Name: S(r, "Name"), Children: S(r, "ChildList"))))
                    if (!parents.ContainsKey(item.Uid))
                        parents[item.Uid] = (item.Name, ParseChildIndex(item.Children));
            }
            var staffNames = await StaffNamesAsync();
            var labels = await LoadFloorLabelsAsync();
            // GroupBy keeps first-seen order, so orders come out newest first, and g.First() is
            // the row with the highest id.
            var list = rows.GroupBy(x => x.InvoiceNo).Select(g =>
            {
                var h = g.First();
                List<string> tables;
                // Bad or missing table JSON gives an empty list. That leaves no pane or floor, and
                // the type falls back to Takeaway.
                try { tables = JsonConvert.DeserializeObject<List<string>>(h.Tables) ?? new(); } catch { tables = new(); }
                // "Take" is checked before "Deliver". DineIn is chosen only when neither matches
                // and at least one table is booked.
                var type = h.OrderType.Contains("Take", StringComparison.OrdinalIgnoreCase) ? "Takeaway" : h.OrderType.Contains("Deliver", StringComparison.OrdinalIgnoreCase) ? "Delivery" : tables.Count > 0 ? "DineIn" : "Takeaway";
                var createdAt = ParseDbDate(h.CreatedAt);
                var updatedAt = ParseDbDate(h.UpdatedAt);
                // A Converted invoice type overrides whatever status is stored in the order
                // details.
                var st = h.InvoiceType == "Converted" ? "Completed" : MapOrderStatus(h.OStatus);
                // The biller id is shown as the staff name when one is known, otherwise as the raw
                // id. A blank biller gives null.
                var biller = string.IsNullOrWhiteSpace(h.Biller) ? null : (staffNames.TryGetValue(h.Biller, out var bn) ? bn : h.Biller);
                var evs = new List<object> { new { id = "evt-" + g.Key + "-placed", orderId = g.Key, type = "Placed", actorId = h.Biller, actorName = biller, createdAt = createdAt } };
                // The status event is added only when the order has moved past Placed/Open and its
                // update time differs from its creation time.
                if (st != "Placed" && st != "Open" && !string.Equals(createdAt, updatedAt, StringComparison.Ordinal))
                    evs.Add(new { id = "evt-" + g.Key + "-status", orderId = g.Key, type = "StatusChanged", status = st, at = updatedAt });
                return new
                {
                    id = g.Key,
                    importRef = "ORD-" + g.Key,
                    type = type,
                    orderStatus = st,
                    // paneId is composite floorId:tableUID.
                    paneId = tables.Count > 0 ? $"{h.Flr}:{tables[0]}" : null,
                    paneLabel = tables.Count > 0 ? labels.TableNames(h.Flr, string.Join(", ", tables)) : null,
                    floorName = tables.Count > 0 ? labels.FloorName(h.Flr) : null,
                    createdById = string.IsNullOrWhiteSpace(h.CosName) ? null : h.CosName,
                    createdByEmpID = string.IsNullOrWhiteSpace(h.CosId) ? null : h.CosId,
                    createdByName = biller,
                    lines = g.GroupBy(x => x.ItemId + x.Code + x.LineNotes).Select(lg =>
                    {
                        var l = lg.First();
                        var qty = lg.Sum(x => x.Qty);
                        var lineSum = lg.Sum(x => x.GTotal);
                        ChildItem? child = null;
                        var parentName = "";
                        // The parent item name and variant label are used only when both the
                        // parent and the code are found. Otherwise the row's own item name stands.
                        if (l.Code.Length > 0 && parents.TryGetValue(l.ItemId, out var parent) && parent.Children.TryGetValue(l.Code, out var found))
                        {
                            child = found;
                            parentName = parent.Name;
                        }
                        // Unit price is the line total divided by quantity, e.g. 210 over qty 3
                        // gives 70. With zero or less quantity, the total itself is used.
                        return new { id = "line-" + l.RowId, orderId = g.Key, itemId = l.ItemId, itemName = child != null && parentName.Length > 0 ? parentName : l.Item, codeUID = child?.Code, variantLabel = child != null ? VariantLabel(child.Name, parentName, "") : null, unitPrice = qty > 0 ? Math.Round(lineSum / qty, 2) : Math.Round(lineSum, 2), qtyBilled = qty, modifiers = Array.Empty<object>(), adjustments = Array.Empty<object>(), instructions = string.IsNullOrWhiteSpace(l.LineNotes) ? null : l.LineNotes, lineTotal = Math.Round(lineSum, 2) };
                    }).ToArray(),
                    subTotal = Math.Round(g.Sum(x => x.GTotal + x.Disc - x.Tax), 2),
                    taxTotal = Math.Round(g.Sum(x => x.Tax), 2),
                    discountTotal = Math.Round(g.Sum(x => x.Disc), 2),
                    grandTotal = Math.Round(g.Sum(x => x.GTotal), 2),
                    events = evs.ToArray(),
                    status = "Synced",
                    createdAt = createdAt,
                    updatedAt = updatedAt
                };
            }).ToArray();
            // With no number, the whole list is returned. With a number, the first match is
            // returned, or 404.
            return orderId == null ? Ok(list) : list.Length > 0 ? Ok(list[0]) : Err(404, $"Order '{orderId}' not found");
        }


        internal static string ParseDbDate(string? raw)
        {
            // Fixed database formats are tried first with the invariant culture. Then a
            // current-culture parse is tried. Output never carries an offset.
            if (DateTime.TryParseExact(raw?.Trim(), DbDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return dt.ToString("yyyy-MM-dd'T'HH:mm:ss");
            if (DateTime.TryParse(raw, out dt)) return dt.ToString("yyyy-MM-dd'T'HH:mm:ss");
            // Unparseable or null input never throws; it yields the current local time.
            return DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
        }


        private static async Task<(int, string)> Bills(string? billId)
        {
            // A single bill by number skips the branch scope, as orders do.
            string filter = billId != null ? $" AND s.`InvoiceNo`='{Es(billId)}'" : PelbeVanBranchScope.And("s.`outlet_id`");
            var floorLabels = await LoadFloorLabelsAsync();
            // Only rows with an empty Ref are included. PayLater bills are kept at any age, other
            // bills only for 30 days. Table and floor come from the newest details row.
            var saleRows = await QueryAsync(
                "SELECT s.`id`,s.`InvoiceNo`,s.`ItemID`,s.`Item`,s.`Qty`,s.`Price`,s.`GTotal`,s.`TaxAmd`,s.`CosName`,s.`Cosid`,s.`invoicetype`,s.`payment`,s.`created_at`,s.`refinvoice`,s.`invvid`" +
                ", COALESCE((SELECT md.`MoreDetails`->>'$.Orderx.BookingTablex' FROM `moredetails` md WHERE md.`Table`='sales_items' AND md.`RefNo`=s.`InvoiceNo` ORDER BY md.`id` DESC LIMIT 1),'') AS TableName" +
                ", COALESCE((SELECT md.`MoreDetails`->>'$.Orderx.Flr' FROM `moredetails` md WHERE md.`Table`='sales_items' AND md.`RefNo`=s.`InvoiceNo` ORDER BY md.`id` DESC LIMIT 1),'') AS Flr" +
                " FROM `sales_items` s WHERE s.`BillStatus` != 'Disable' AND s.`Ref`=''" +
                " AND (s.`invoicetype`='PayLater' OR s.`created_at` >= DATE_SUB(NOW(), INTERVAL 30 DAY))" + filter + " ORDER BY s.`created_at` DESC LIMIT 2000;",
                r => (RowId: S(r, "id"), InvoiceNo: S(r, "InvoiceNo"), ItemId: S(r, "ItemID"), Item: S(r, "Item"), Qty: D(r, "Qty"), Price: D(r, "Price"), GTotal: D(r, "GTotal"), Tax: D(r, "TaxAmd"), CosName: S(r, "CosName"), CosId: S(r, "Cosid"), InvoiceType: S(r, "invoicetype"), Payment: S(r, "payment"), TableName: S(r, "TableName"), Flr: S(r, "Flr"), CreatedAt: S(r, "created_at")));
            var list = new List<object>();
            foreach (var g in saleRows.GroupBy(x => x.InvoiceNo))
            {
                var first = g.First();
                var isCredit = first.InvoiceType == "PayLater";
                var total = Math.Round(g.Sum(x => x.GTotal), 2);
                // Card is checked before UPI. A PayLater bill whose payment text names neither is
                // reported as Credit; anything else defaults to Cash.
                var payMethod = first.Payment.Contains("card", StringComparison.OrdinalIgnoreCase) ? "Card" : first.Payment.Contains("upi", StringComparison.OrdinalIgnoreCase) ? "UPI" : isCredit ? "Credit" : "Cash";
                var createdAt = ParseDbDate(first.CreatedAt);
                // Credit bills get no payment entry and a null lastBilledAt. Settled bills get one
                // payment of the full total.
                list.Add(new { id = g.Key, importRef = "BILL-" + g.Key, recNumber = g.Key, orderId = "ORD-" + g.Key, createdById = string.IsNullOrWhiteSpace(first.CosId) ? null : first.CosId, paneLabel = string.IsNullOrWhiteSpace(first.TableName) ? null : floorLabels.TableNames(first.Flr, first.TableName), floorName = string.IsNullOrWhiteSpace(first.TableName) ? null : floorLabels.FloorName(first.Flr), lines = g.Select(x => new { id = "line-" + x.RowId, orderId = g.Key, itemId = x.ItemId, itemName = x.Item, unitPrice = Math.Round(x.Price, 2), qtyBilled = x.Qty, modifiers = Array.Empty<object>(), adjustments = Array.Empty<object>(), lineTotal = Math.Round(x.GTotal, 2) }).ToArray(), subTotal = Math.Round(g.Sum(x => x.GTotal - x.Tax), 2), taxTotal = Math.Round(g.Sum(x => x.Tax), 2), discountTotal = 0, serviceCharge = 0, grandTotal = total, status = isCredit ? "Credit" : "Settled", payments = isCredit ? Array.Empty<object>() : [new { id = "pay-" + g.Key, recNumber = g.Key, method = payMethod, amount = total, at = createdAt }], createdAt = createdAt, lastBilledAt = isCredit ? null : createdAt });
            }
            // Orders awaiting settlement are listed first as Open bills
            var openRows = await QueryAsync("SELECT o.`id`,o.`InvoiceNo`,o.`ItemID`,o.`Item`,o.`Qty`,o.`Price`,o.`GTotal`,o.`TaxAmd`,o.`Cosid`,o.`created_at`, COALESCE(m.`MoreDetails`->>'$.Orderx.BookingTablex','') AS TableName, COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','') AS Flr FROM `orders` o INNER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND m.`mode` IN ('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder') AND m.`Table`='orders' WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') AND o.`invoicetype` IN ('PosOrder','TabOrder','TabBill','RunningOrder','SalesOrder') " + (billId != null ? "AND o.`InvoiceNo`='" + Es(billId) + "' " : PelbeVanBranchScope.And("o.`outlet_id`") + " ") + "AND m.`MoreDetails`->>'$.Orderx.status'='BillRequested';",
                r => (RowId: S(r, "id"), InvoiceNo: S(r, "InvoiceNo"), ItemId: S(r, "ItemID"), Item: S(r, "Item"), Qty: D(r, "Qty"), Price: D(r, "Price"), GTotal: D(r, "GTotal"), Tax: D(r, "TaxAmd"), CosId: S(r, "Cosid"), TableName: S(r, "TableName"), Flr: S(r, "Flr"), CreatedAt: S(r, "created_at")));
            var openBills = new List<object>();
            // The inner join means only orders that have details rows and are in BillRequested
            // status become Open bills.
            foreach (var g in openRows.GroupBy(x => x.InvoiceNo))
            {
                var first = g.First();
                var createdAt = ParseDbDate(first.CreatedAt);
                openBills.Add(new { id = g.Key, importRef = "BILL-" + g.Key, recNumber = g.Key, orderId = "ORD-" + g.Key, createdById = string.IsNullOrWhiteSpace(first.CosId) ? null : first.CosId, paneLabel = string.IsNullOrWhiteSpace(first.TableName) ? null : floorLabels.TableNames(first.Flr, first.TableName), floorName = string.IsNullOrWhiteSpace(first.TableName) ? null : floorLabels.FloorName(first.Flr), lines = g.Select(x => new { id = "line-" + x.RowId, orderId = g.Key, itemId = x.ItemId, itemName = x.Item, unitPrice = Math.Round(x.Price, 2), qtyBilled = x.Qty, modifiers = Array.Empty<object>(), adjustments = Array.Empty<object>(), lineTotal = Math.Round(x.GTotal, 2) }).ToArray(), subTotal = Math.Round(g.Sum(x => x.GTotal - x.Tax), 2), taxTotal = Math.Round(g.Sum(x => x.Tax), 2), discountTotal = 0, serviceCharge = 0, grandTotal = Math.Round(g.Sum(x => x.GTotal), 2), status = "Open", payments = Array.Empty<object>(), createdAt = createdAt });
            }
            // Open bills go ahead of settled ones. So for a single number that matches both, the
            // Open bill is the one returned.
            list.InsertRange(0, openBills);
            return billId == null ? Ok(list) : list.Count > 0 ? Ok(list[0]) : Err(404, $"Bill '{billId}' not found");
        }

        
        private static async Task<(int status, string json)> Customers(string? q)
        {
            string where = "`status` != 'Disabled'" + PelbeVanBranchScope.MasterAnd("customers", "`outlet_id`"); // outlet-scoped
            if (!string.IsNullOrWhiteSpace(q))
                where += $" AND (`Name` LIKE '%{Es(q!)}%' OR `MobNo` LIKE '%{Es(q!)}%')";
            List<object> rows = await QueryAsync("SELECT `id`,`Name`,`MobNo`,`address`,`GSTIN`,`Point`,`Credit`,`updated_at` " +
                $"FROM `customer` WHERE {where} ORDER BY `Name` LIMIT 2000;", r => (object)new
                {
                    id = S(r, "id"), name = S(r, "Name"), phone = S(r, "MobNo"),
                    address = string.IsNullOrWhiteSpace(S(r, "address")) ? null : S(r, "address"),
                    gstNumber = string.IsNullOrWhiteSpace(S(r, "GSTIN")) ? null : S(r, "GSTIN"),
                    loyaltyPoints = D(r, "Point"), creditBalance = D(r, "Credit"),
                    updatedAt = ParseDbDate(S(r, "updated_at"))
                });
            return Ok(rows);
        }


        /// <summary>
        /// POS-side customer create — the POS's own shape, so the desktop Customers screen sees it too.
        /// <c>idSource</c> picks the id: "accno" (default) the next counter.AccNo, "random" a PWA-prefixed epoch-ms.
        /// GSTIN→customer.GSTIN; the rest of the POS's customer defaults stay empty.
        /// </summary>
        internal static async Task<(int status, string json)> CustomerCreate(string body)
        {
            JObject req = JObject.Parse(body);
            string name = (string?)req["name"] ?? "";
            if (string.IsNullOrWhiteSpace(name)) return Err(400, "Customer name is required");
            string idSource = ((string?)req["idSource"] ?? "accno").ToLowerInvariant();
            string id = "PWA" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (idSource != "random")
            {
                // counter.AccNo — scoped to the branch counter_pref row; falls back to PWA-prefixed epoch-ms
                string accNo = "";
                try { accNo = await NextCounterAsync("AccNo"); } catch { }
                if (!string.IsNullOrWhiteSpace(accNo)) id = accNo;
            }
            string phone = (string?)req["phone"] ?? "";
            string address = (string?)req["address"] ?? "";
            string gst = (string?)req["gstNumber"] ?? "";

            await ExecAsync("INSERT INTO `customer` (`id`,`Name`,`MobNo`,`UID`,`address`,`place`,`DueDate`,`state`,`statecode`,`GSTIN`,`group`,`opening`,`openingDate`,`code`,`Credit`,`Giftcard`,`status`,`Point`,`moredetails`) VALUES " +
                $"('{Es(id)}','{Es(name)}','{Es(phone)}','','{Es(address)}','','{DateTime.Now:yyyy-MM-dd}','','','{Es(gst)}','','0','{DateTime.Now:yyyy-MM-dd}','','0','','Active','0','{{}}');", true);

            return Ok(new
            {
                id, name, phone,
                address = string.IsNullOrWhiteSpace(address) ? null : address,
                gstNumber = string.IsNullOrWhiteSpace(gst) ? null : gst,
                loyaltyPoints = 0d, creditBalance = 0d
            });
        }


        /// <summary>POS-side customer update — partial body {name,phone,address,gstNumber,loyaltyPoints},
        /// only fields present are set; returns the current row read back, or 404.</summary>
        private static async Task<(int status, string json)> CustomerUpdate(string id, string body)
        {
            JObject req = JObject.Parse(body);
            var sets = new List<string>();
            if (req["name"] != null) sets.Add($"`Name`='{Es((string?)req["name"])}'");
            if (req["phone"] != null) sets.Add($"`MobNo`='{Es((string?)req["phone"])}'");
            if (req["address"] != null) sets.Add($"`address`='{Es((string?)req["address"])}'");
            if (req["gstNumber"] != null) sets.Add($"`GSTIN`='{Es((string?)req["gstNumber"])}'");
            if (req["loyaltyPoints"] != null) sets.Add($"`Point`='{(double?)req["loyaltyPoints"] ?? 0}'");
            if (sets.Count > 0)
                await ExecAsync($"UPDATE `customer` SET {string.Join(", ", sets)} WHERE `id`='{Es(id)}';", true);

            List<object> rows = await QueryAsync("SELECT `id`,`Name`,`MobNo`,`address`,`GSTIN`,`Point`,`Credit`,`updated_at` " +
                $"FROM `customer` WHERE `id`='{Es(id)}' LIMIT 1;", r => (object)new
                {
                    id = S(r, "id"), name = S(r, "Name"), phone = S(r, "MobNo"),
                    address = string.IsNullOrWhiteSpace(S(r, "address")) ? null : S(r, "address"),
                    gstNumber = string.IsNullOrWhiteSpace(S(r, "GSTIN")) ? null : S(r, "GSTIN"),
                    loyaltyPoints = D(r, "Point"), creditBalance = D(r, "Credit"),
                    updatedAt = ParseDbDate(S(r, "updated_at"))
                });
            return rows.Count > 0 ? Ok(rows[0]) : Err(404, $"Customer '{id}' not found");
        }


        
        
        /// <summary>Display currency for the PWA cart from the POS pelbevan_pref Currency row (moredetails JSON).
        /// Fallback "INR"/"₹" with 2 decimals.</summary>
        internal static async Task<(string iso, string symbol, int decimals)> CurrencyFromPrefAsync()
        {
            string iso = "INR", symbol = "₹"; int decimals = 2;
            try
            {
                string more = await ScalarAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='Currency' LIMIT 1;");
                JObject p = JObject.Parse(more);
                string? i = (string?)p["ISO"]; if (!string.IsNullOrWhiteSpace(i)) iso = i!.Trim();
                string? s = (string?)p["Symbol"]; if (!string.IsNullOrWhiteSpace(s)) symbol = s!.Trim();
                int? d = p.Value<int?>("CurrencyDecimal");
                if (d.HasValue && d.Value >= 0 && d.Value <= 4) decimals = d.Value;
            }
            catch { /* not configured / unparsable → fallback */ }
            return (iso, symbol, decimals);
        }


        private static async Task<(int status, string json)> Settings()
        {
            // company name lives in the JSON `company`.`company` column; a hard-coded name is the last-resort fallback.
            string companyJson = await ScalarAsync("SELECT `company` FROM `company` ORDER BY `id` DESC LIMIT 1;");
            string name = "PelbeVan Restaurant";
            try
            {
                JObject j = JObject.Parse(companyJson);
                name = (string?)j["Name"] ?? (string?)j["name"] ?? (string?)j["company"] ?? name;
            }
            catch { if (!string.IsNullOrWhiteSpace(companyJson) && companyJson.Length < 100) name = companyJson; }

            var currency = await CurrencyFromPrefAsync();
            string iso = currency.iso, symbol = currency.symbol; int decimals = currency.decimals;

            var mgr = await ManagerPasswordAsync();

            return Ok(new
            {
                companyId = "settings", companyName = name, companyCode = "PELBEVAN",
                defaultCurrencyIsoCode = iso, currencySymbol = symbol,
                currencyDecimal = decimals, currencyValueInHomeCurrency = 0,
                kOTPrinterId = 0, multiCurrencyEnabled = true,
                autoSyncStartTime = "00:00", autoSyncEndTime = "23:59",
                // Manager password gate: only whether the check is on; the password is verified server-side.
                managerPasswordRequired = mgr.Item1
            });
        }


        /// <summary>
        /// POST /api/manager-password-verify — compares the typed password with the stored manager
        /// password and returns only the outcome (no secret is returned to the browser).
        /// </summary>
        private static async Task<(int status, string json)> ManagerPasswordVerifyEndpoint(string body)
        {
            var mp = await ManagerPasswordAsync();
            if (!mp.Item1) // desktop skips the prompt entirely
                return Ok(new { ok = true, required = false });
            string password = "";
            try { password = (string?)JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body)["password"] ?? ""; } catch { }
            if (password.Length == 0) return Ok(new { ok = false, required = true, error = "Manager password is blank" });
            string actual;
            try { actual = ZendeRixHelper.Decrypt(mp.Item2, "MANAGER_PASSWORD_KEY_PLACEHOLDER"); }
            catch { return Ok(new { ok = false, required = true, error = "Access denied" }); }
            return string.Equals(actual, password) ? Ok(new { ok = true, required = true })
                                                   : Ok(new { ok = false, required = true, error = "Manager password is incorrect" });
        }


        
        
        /// <summary>APP MODE counter_pref for the invoiceno counter row — hook first, else the branch scope.</summary>
        private static string CounterPref(string column = "invoiceno")
        {
            if (CounterPrefProvider != null)
                return CounterPrefProvider() ?? "";
            try { return PelbeVanBranchScope.CounterPref(column); }
            catch { return ""; }
        }


        /// <summary>
        /// Reserve and return the next number from an `invoiceno` counter column, scoped to the current
        /// branch counter_pref row; falls back to main when the branch lacks its own row; "" on failure
        /// (caller falls back to epoch ids).
        /// </summary>
        internal static async Task<string> NextCounterAsync(string column)
        {
            using var conn = new MySqlConnection(ConnString);
            await conn.OpenAsync();
            await PelbeVanAuditContext.ApplyAsync(conn, ConnString);
            string pref = Es(CounterPref(column));
            string? val = await BumpCounterAsync(conn, column, pref);
            if (!string.IsNullOrEmpty(val)) return val!;
            // branch without its own row ⇒ fall back to the main counter
            if (!string.IsNullOrEmpty(pref))
            {
                val = await BumpCounterAsync(conn, column, "");
                if (!string.IsNullOrEmpty(val)) return val!;
            }
            return val ?? "";
        }


        private static async Task<string?> BumpCounterAsync(MySqlConnection conn, string column, string escapedPref)
        {
            string bump = $"UPDATE `invoiceno` SET `{column}`=`{column}`+1 WHERE `global_pref`='{escapedPref}';";
            using var cmd = new MySqlCommand($"UPDATE `invoiceno` SET `{column}`=LAST_INSERT_ID(`{column}`+1) WHERE `global_pref`='{escapedPref}';" +
                " SELECT IF(ROW_COUNT()>0, LAST_INSERT_ID(), NULL);", conn);
            object? result = await cmd.ExecuteScalarAsync();
            string? val = result is null or DBNull ? "" : result.ToString() ?? "";
            if (!string.IsNullOrEmpty(val)) await PelbeVanDb.LogToSyncAsync(bump, ConnString);
            return val;
        }


        /// <summary>orderx.Status → the order_items.LiveStatus vocabulary the PWA uses
        /// (Hold→Suspended, BillRequested→Served, anything else unknown→Preparing).</summary>
        private static string MapOrderStatus(string orderxStatus)
        {
            switch (orderxStatus)
            {
                case "Placed": return "Placed";
                case "Hold":
                case "Suspended": return "Suspended";
                case "Cooking": return "Cooking";
                case "Ready": return "Ready";
                case "Served":
                case "BillRequested": return "Served";
                case "Open": return "Open";
                case "Cancelled": return "Cancelled";
                default: return "Preparing"; // anything else
            }
        }


        /// <summary>Build POS sales_items.MoreDetails from a PWA line — the JSON shape
        /// (descri / discType / nick / Addon / SCat) POS carts use.</summary>
        private static string LineMoreDetailsJson(OrderWriteLine line, double vat, string discType = "")
        {
            return LineMoreDetailsJson(line.Addons, vat, line.Notes, line.Nick, line.Description, discType);
        }


        private static string LineMoreDetailsJson(List<(string desc, double price)> lineAddons, double vat, string notes, string nick, string description = "", string discType = "")
        {
            // Addons carry the menu price as-written. `descri` prefers the line note, falling back to
            // the menu item's Description.
            var o = new JObject();
            string deschri = (notes ?? "").Trim();
            if (deschri.Length == 0) deschri = (description ?? "").Trim();
            if (deschri.Length > 0) o["descri"] = deschri;
            // only written when a discount type was given
            if (!string.IsNullOrEmpty(discType)) o["discType"] = discType;
            string nickTrim = (nick ?? "").Trim();
            if (nickTrim.Length > 0) o["nick"] = nickTrim;
            if (lineAddons.Count > 0)
            {
                var arr = new JArray();
                double sumBase = 0;
                foreach (var ad in lineAddons)
                {
                    double basePrice = vat > 0 ? ad.price / (1 + vat / 100) : ad.price;
                    sumBase += basePrice;
                    arr.Add(new JObject { ["Desc"] = ad.desc, ["Price"] = Math.Round(ad.price, 4), ["PriceWithoutTax"] = Math.Round(basePrice, 4), ["type"] = "Addon" });
                }
                o["Addon"] = Math.Round(sumBase, 4);
                o["AddonWithTax"] = Math.Round(vat > 0 ? sumBase * (1 + vat / 100) : sumBase, 4);
                o["SCat"] = arr;
            }
            return o.Count == 0 ? "{}" : o.ToString(Newtonsoft.Json.Formatting.None);
        }


        /// <summary>Per-line description SQL — the line's own MoreDetails.descri first, else the menu
        /// item.Description, else Tx. <c>alias</c> is "" for a bare table or a table alias.</summary>
        private static string LineNoteSql(string alias = "")
        {
            string p = alias.Length == 0 ? "" : alias + ".";
            return $"COALESCE(NULLIF(NULLIF(CASE WHEN JSON_VALID({p}`moredetails`) THEN {p}`moredetails`->>'$.descri' END,''), " +
                $"(SELECT NULLIF(TRIM(li.`Description`),'') FROM `items` li WHERE li.`UID`={p}`ItemID` LIMIT 1)),{p}`Tx`,'')";
        }


        /// <summary>$.SCat entries as (desc, price).</summary>
        private static List<(string desc, double price)> ParseLineAddons(string lineMoreJson)
        {
            var list = new List<(string, double)>();
            if (string.IsNullOrWhiteSpace(lineMoreJson) || !ZendeRixHelper.IsValidJson(lineMoreJson)) return list;
            try
            {
                JObject root = JObject.Parse(lineMoreJson);
                if (root["SCat"] is JArray arr)
                    foreach (var tok in arr)
                    {
                        if (tok is not JObject o) continue;
                        string d = ((string?)o["Desc"] ?? "").Trim();
                        if (d.Length == 0) continue;
                        double pr = (double?)o["Price"] ?? 0;
                        list.Add((d, pr));
                    }
            }
            catch { }
            return list;
        }


        /// <summary>Where this PC routes print jobs: (printerId, defaultFormat). printerId &gt; 0 = remote (queue), 0 = local render.</summary>
        private static (int printerId, string defaultFormat) PrintRoute(bool isBill)
        {
            if (PrintRouteProvider != null)
                return PrintRouteProvider(isBill ? "Bill" : "KOT");
            try
            {
                SettingsModel.MSet s = SettingsModel._PelbevanSet;
                return isBill
                    ? (s.BillPrinterIsRemote1 ? s.BillPrinterRemoteId1 : 0, string.IsNullOrWhiteSpace(s.billform1) ? "Order" : s.billform1)
                    : (s.KOTPrinterIsRemote ? s.KOTPrinterRemoteId : 0, "Order");
            }
            catch { return (0, ""); }
        }


        /// <summary>Writes one poslog trace row for a print outcome.</summary>
        private static async Task LogKotAsync(string invoiceNo, string message)
        {
            try
            {
                await ExecAsync("INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES " +
                    $"('PWA KOT','{Es(invoiceNo)} : {Es(message)}','{DateTime.Now:yyyy-MM-dd HH:mm:ss}');", false);
            }
            catch { /* tracing may never block a completed order */ }
        }


        /// <summary>
        /// Master KOT for a PWA order: skipped (with a trace row) when master KOT or PWA master KOT
        /// printing is off; queued to the print server when the Master KOT printer is remote;
        /// otherwise rendered on this PC through <see cref="LocalMasterKotPrintHandler"/> in the background.
        /// </summary>
        private static async Task EnqueueMasterKotAsync(string invoiceNo, string billFormat)
        {
            try
            {
                SettingsModel.MSet s = SettingsModel._PelbevanSet;
                if (!s.MasterKOT || string.IsNullOrEmpty(invoiceNo)) return; // master off entirely
                if (!s.MasterKotOnPwa)
                {
                    await LogKotAsync(invoiceNo, "Master KOT not printed — master KOT printing from the PWA is off (Settings > Print > 3. Master KOT).");
                    return;
                }
                string refMode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                if (string.IsNullOrEmpty(refMode)) refMode = OrderMode;
                if (s.MasterKotIsRemote)
                {
                    // no print-server printer assigned ⇒ one visible trace row instead of an enqueue
                    if (s.MasterPrinterRemoteId <= 0)
                    {
                        await LogKotAsync(invoiceNo, "Master KOT not printed — it is set to Print Server but no print-server printer is assigned to it (Settings > Printer > KOT Printing > 3. Master KOT and extra copies).");
                        return;
                    }
                    await ExecAsync("INSERT INTO `print_queue` (`PrinterID`,`JobType`,`RefTable`,`RefInvoiceNo`,`RefMode`,`BillFormat`,`Category`,`RequestedByPC`,`moredetails`) VALUES " +
                        $"({s.MasterPrinterRemoteId},'Bill','orders','{Es(invoiceNo)}','{Es(refMode)}','{Es(billFormat)}','','{Es(Environment.MachineName)}','{{}}');", false);
                    await LogKotAsync(invoiceNo, $"Master KOT queued to the print server ({billFormat}/{refMode}).");
                    return;
                }
                if (LocalMasterKotPrintHandler == null)
                {
                    await LogKotAsync(invoiceNo, "Master KOT not printed — local printing, but this PC has no local print handler (is PelbeVan running?)");
                    return;
                }
                // local render: the Master KOT printer, else the Bill printer
                string printer = string.IsNullOrEmpty(s.MasterPrinter) ? s.BillPrinter1 : s.MasterPrinter;
                var handler = LocalMasterKotPrintHandler;
                string inv = invoiceNo, fmt = billFormat, mode = refMode;
                // Background, so the reply does not wait on the print
                _ = Task.Run(async () =>
                {
                    try
                    {
                        bool ok = await handler(inv, fmt, mode, printer);
                        await LogKotAsync(inv, ok
                            ? $"Master KOT printed locally ({fmt}/{mode}) @ {printer}"
                            : $"Master KOT NOT printed — local render returned false ({fmt}/{mode})");
                    }
                    catch (Exception ex)
                    {
                        try { await LogKotAsync(inv, "Master KOT local print threw: " + ex.Message); } catch { }
                    }
                });
            }
            catch { /* tracing may never block a completed order */ }
        }


        
        
        
        /// <summary>POST /api/print — KOT jobs are queued for the print server; a Bill is queued when the
        /// bill printer is remote, otherwise rendered on this PC by <see cref="LocalBillPrintHandler"/>
        /// in the background.</summary>
        private static async Task<(int status, string json)> PrintEndpoint(string body)
        {
            string jobType, invoiceNo, position, fmt;
            try
            {
                var req = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                jobType = ((string?)req["jobType"] ?? "").Trim();
                invoiceNo = ((string?)req["invoiceNo"] ?? "").Trim();
                position = ((string?)req[KioskModeTable] ?? "sales_items").Trim();
                // the format template a local render should use; empty ⇒ the route's default
                fmt = ((string?)req["billFormat"] ?? "").Trim();
            }
            catch { return Err(400, "Malformed request body"); }
            if (invoiceNo.Length == 0) return Err(400, "invoiceNo is required");
            bool jobOk = jobType == "Bill" || jobType == "KOTFirst" || jobType == "KOTNew" || jobType == "KOTCancel" || jobType == "KOTVoid";
            if (!jobOk)
                return Err(400, "jobType must be Bill, KOTFirst, KOTNew, KOTCancel or KOTVoid");
            if (position != "sales_items" && position != "sales_items_temp" && position != "orders")
                return Err(400, "Unknown table");
            if (jobType != "Bill")
            {
                await EnqueuePrintAsync(jobType, invoiceNo);
                return (202, "{\"queued\":true}");
            }
            var (printerId, defaultFmt) = PrintRoute(isBill: true);
            if (printerId > 0) { await EnqueuePrintAsync(jobType, invoiceNo); return (202, "{\"queued\":true}"); }
            var handler = LocalBillPrintHandler;
            if (handler == null) return Err(503, "This PC has no local print handler (is PelbeVan running?)");
            string formatName = fmt.Length > 0 ? fmt : defaultFmt;
            string invSnap = invoiceNo, table = position;
            _ = Task.Run(async () => // ack first; the print runs in the background
            {
                try
                {
                    bool ok = await handler(invSnap, table, formatName);
                    await LogKotAsync(invSnap, ok ? $"Bill printed locally for PelbeVan_Web ({formatName}/{table})" : $"Bill NOT printed — local render returned false ({formatName}/{table})");
                }
                catch (Exception ex) { try { await LogKotAsync(invSnap, "Bill local print threw: " + ex.Message); } catch { } }
            });
            return (202, "{\"queued\":true}");
        }


        
        
        private static (int status, string json) DevicePrintJobsEndpoint(string? query)
        {
            string device = DeviceIdFor(query);
            if (device.Length == 0) return Err(400, "device is required");
            return (200, PwaDevicePrint.JobsJson(device));
        }


        private static (int status, string json) DevicePrintAckEndpoint(string? query, string body)
        {
            string device = DeviceIdFor(query);
            if (device.Length == 0) return Err(400, "device is required");
            return Ok(new { acked = PwaDevicePrint.Ack(device, PwaDevicePrint.ParseAckIds(body)) });
        }


        private static async Task<(int status, string json)> DevicePrintSettingsGet(string? query)
        {
            string device = DeviceIdFor(query);
            if (device.Length == 0) return Err(400, "device is required");
            string? json = await PwaDevicePrint.LoadDeviceSettingsAsync(device);
            // already a JSON object literal (or null for "nothing saved yet")
            return (200, "{\"settings\":" + (json ?? "null") + "}");
        }


        /// <summary>PUT /api/device/settings — save one device's sanitised settings.</summary>
        private static async Task<(int status, string json)> DevicePrintSettingsPut(string? query, string body)
        {
            string device = DeviceIdFor(query);
            if (device.Length == 0) return Err(400, "device is required");
            JObject? settings = PwaDevicePrint.SanitizeSettings(body);
            if (settings == null) return Err(400, "Malformed settings");
            if (!await PwaDevicePrint.SaveDeviceSettingsAsync(device, settings))
                return Err(400, "Settings could not be saved for that device id");
            return Ok(new { ok = true });
        }


        
        /// <summary>The id a /api/device/* request is about: the current request's device id,
        /// else the <c>device</c> query parameter.</summary>
        private static string DeviceIdFor(string? query)
        {
            string device = PwaDevicePrint.Current?.Prefs.DeviceId ?? "";
            if (device.Length == 0) device = (GetQueryParam(query, "device") ?? "").Trim();
            return device;
        }


        
        
        /// <summary>
        /// Offers a KOT copy to the requesting device when its prefs want KOTs; void/cancel jobs use the
        /// "OrderCancel" format, others the KOT route's default.
        /// </summary>
        private static async Task OfferDeviceKotAsync(string jobType, string invoiceNo)
        {
            try
            {
                PwaDevicePrint.RequestContext? ctx = PwaDevicePrint.Current;
                if (ctx == null || !ctx.Prefs.Wants("kot") || string.IsNullOrEmpty(invoiceNo)) return;
                string format = PrintRoute(isBill: false).defaultFormat;
                bool isVoid = jobType == "KOTCancel" || jobType == "KOTVoid";
                string billFormat = isVoid ? "OrderCancel" : format;
                if (string.IsNullOrWhiteSpace(billFormat)) billFormat = "Order";
                string mode = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                if (string.IsNullOrEmpty(mode)) mode = OrderMode;
                await PwaDevicePrint.OfferKotAsync(jobType, invoiceNo, billFormat, mode);
            }
            catch { /* delivery may never fail a completed commit */ }
        }


        /// <summary>
        /// Offers a bill copy of the just-saved sale to the requesting device when its prefs want that kind.
        /// </summary>
        private static async Task OfferDeviceBillAsync(string kind)
        {
            try
            {
                PwaDevicePrint.RequestContext? ctx = PwaDevicePrint.Current;
                if (ctx == null || !ctx.Prefs.Wants(kind)) return;
                // the saver's own InvoiceNo
                string invoiceNo = ctx.SavedInvoiceNo;
                if (string.IsNullOrEmpty(invoiceNo))
                {
                    await LogKotAsync("", "Device " + kind + " copy skipped — the desktop did not report the saved invoice number.");
                    return;
                }
                bool exists = !string.IsNullOrEmpty(await ScalarAsync("SELECT `InvoiceNo` FROM `sales_items` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;"));
                if (!exists)
                {
                    await LogKotAsync(invoiceNo, "Device " + kind + " copy skipped — no sale exists under that invoice number.");
                    return;
                }
                // format persisted in moredetails Orderx.BillJson, else the bill route's default
                string format = await ScalarAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.BillJson','') FROM `moredetails` WHERE `Table`='sales_items' AND `RefNo`='" + Es(invoiceNo) + "' LIMIT 1;");
                if (string.IsNullOrWhiteSpace(format)) format = PrintRoute(isBill: true).defaultFormat;
                await PwaDevicePrint.OfferBillAsync(kind, invoiceNo, "sales_items", format);
            }
            catch { /* delivery may never fail a completed commit */ }
        }

        /// <summary>
    /// Queue an application-side print job (KOTNew / KOTFirst / KOTCancel / KOTVoid / Bill).
    ///
    /// KOTs are offered to a connected device first and honour the KOT printing toggle. A zero printer route
    /// prints the KOT on this PC via <see cref="LocalKotPrintHandler"/> (an identical round printed within the
    /// last three minutes is skipped); otherwise one <c>print_queue</c> row is written per target printer.
    /// Pure writes — a failure never breaks the save these are fired next to.
    /// </summary>
    private static async Task EnqueuePrintAsync(string jobType, string invoiceNo)
    {
        bool isBill = jobType == "Bill";
        try
        {
            if (!isBill)
                await OfferDeviceKotAsync(jobType, invoiceNo);   // device print offer first — the queue below still runs
            // KOT printing toggle (Settings > Print > where KOTs print): when OFF no KOT slip prints anywhere.
            // Bills are untouched by this toggle.
            if (!isBill && !ZendeRix.Models.SettingsModel._PelbevanSet.KotPrintOnPwa)
            {
                await LogKotAsync(invoiceNo, jobType + " not printed — KOT printing from the PWA is off (Settings > Print > 1. Where KOTs print).");
                return;
            }
            var (printerId, routeFormat) = PrintRoute(isBill);
            var billFormat = routeFormat;
            // This check comes after the device offer and the toggle log, so both can still run
            // for an empty invoice number. Only the queueing below is skipped.
            if (string.IsNullOrEmpty(invoiceNo)) return;
            // Cancel and void always use the OrderCancel format, whatever the route says. Any
            // other job with no route format prints as "Order".
            billFormat = (jobType is "KOTCancel" or "KOTVoid") ? "OrderCancel" : billFormat;
            if (string.IsNullOrWhiteSpace(billFormat)) billFormat = "Order";
            var machine = Environment.MachineName;

            // The order's own invoicetype is used when present. A missing row or an empty value
            // falls back to OrderMode.
            var modeRaw = await ScalarAsync($"SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            var refMode = modeRaw;
            if (string.IsNullOrEmpty(refMode))
                refMode = OrderMode;

            // A zero or negative route means local printing on this PC rather than a print_queue
            // row.
            if (printerId <= 0)
            {
                // A zero route for a bill means nothing is meant to print.
                if (isBill) return;
                if (LocalKotPrintHandler == null)
                {
                    await LogKotAsync(invoiceNo, jobType + " not printed — local printing, but this PC has no local print handler (is PelbeVan running?)");
                    return;
                }
                // The handler and the arguments are copied into locals, so the background task
                // uses the values seen here even if the static is reassigned before the task runs.
                var handler = LocalKotPrintHandler;
                var jt = jobType;
                var inv = invoiceNo;
                var fmt = billFormat;
                var mode = refMode;
                // This runs in the background: the caller returns before printing, and every
                // failure inside is logged, never rethrown.
                _ = Task.Run(async () =>
                {
                    // The key check, the render and the key record all run inside the gate, so a
                    // duplicate event waiting here compares against the key stored by the render
                    // ahead of it. Release sits in the outer finally so a throw can never leave
                    // the gate held.
                    await LocalKotRenderGate.WaitAsync();
                    try
                    {
                        string lineKey;
                        try
                        {
                            // Which rows make up the round: a cancel reads the deleted rows, a
                            // first or new KOT reads only the rows not yet marked (empty
                            // refinvoice), and any other job reads every row. With no matching
                            // rows COALESCE gives an empty list, so the key becomes "KOTNew|".
                            var lineSql = jt == "KOTCancel"
                                ? $"SELECT COALESCE(GROUP_CONCAT(`slno` ORDER BY `slno`),'') FROM `orders` WHERE `InvoiceNo`='{Es(inv)}' AND `refinvoice` IN ('delete1','delete');"
                                : (jt is "KOTFirst" or "KOTNew"
                                    ? $"SELECT COALESCE(GROUP_CONCAT(`slno` ORDER BY `slno`),'') FROM `orders` WHERE `InvoiceNo`='{Es(inv)}' AND `refinvoice`='';"
                                    : $"SELECT COALESCE(GROUP_CONCAT(`slno` ORDER BY `slno`),'') FROM `orders` WHERE `InvoiceNo`='{Es(inv)}';");
                            lineKey = jt + "|" + await ScalarAsync(lineSql);
                            // Duplicate guard: the key is the job type plus the sorted line
                            // numbers the query above picked, such as "KOTNew|3,4,5". A second
                            // event with the same key for this invoice within three minutes is
                            // skipped. A KOTNew and a KOTFirst for the same rows never match each
                            // other, because the job type is part of the key.
                            if (LocalKotPrinted.TryGetValue(inv, out var prev) && prev.Item1 == lineKey && DateTime.UtcNow - prev.Item2 < TimeSpan.FromMinutes(3))
                            {
                                await LogKotAsync(inv, $"{jt} skipped — identical to the round printed {(int)(DateTime.UtcNow - prev.Item2).TotalSeconds}s ago (duplicate event)");
                                return;
                            }
                            var printed = await handler(jt, inv, fmt, mode);
                            await LogKotAsync(inv, printed
                                ? $"{jt} printed locally ({fmt}/{mode})"
                                : $"{jt} NOT printed — local render returned false ({fmt}/{mode})");
                            // The key is stored only after a successful render, so a render that
                            // returned false can be retried at once by the next event.
                            if (printed)
                                LocalKotPrinted[inv] = (lineKey, DateTime.UtcNow);
                            // Once the new round has gone out locally, mark its rows so the NEXT add reads as new.
                            // Deferred while queued KOT jobs are still pending — they render from these rows.
                            if (printed && jt is "KOTFirst" or "KOTNew")
                            {
                                if (await ZendeRix.cs.PrintQueueHelper.HasPendingKotJobsAsync("orders", inv))
                                {
                                    await LogKotAsync(inv, $"{jt} row marking deferred — queued KOT job still pending (floor copy renders from these rows)");
                                }
                                else
                                    await ExecAsync($"UPDATE `orders` SET `refinvoice`='Edit' WHERE `InvoiceNo`='{Es(inv)}' AND `refinvoice`='';", throwOnError: true);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The log call is wrapped in its own try so a logging failure cannot
                            // escape the background task.
                            try { await LogKotAsync(inv, jt + " local print threw: " + ex.Message); }
                            catch { /* logging must never cascade */ }
                        }
                    }
                    finally
                    {
                        LocalKotRenderGate.Release();
                    }
                });
                return;
            }
            // Device routing — each scoped KOT printer gets its own print_queue row, joined by the route's
            // printer when any scoped one exists; otherwise the route's printer alone.
            var targets = new List<int>();
            if (!isBill)
            {
                try
                {
                    // The route's printer is added only when at least one scoped printer exists,
                    // and never twice. If this lookup throws, targets stays empty and the check
                    // below falls back to the route's printer alone.
                    var (scoped, hasScoped) = await PrintBulid.ResolveKotPrinterIdsAsync(
                        "orders", invoiceNo, jobType is "KOTNew" or "KOTFirst",
                        jobType == "KOTCancel");
                    targets.AddRange(scoped);
                    if (hasScoped && !targets.Contains(printerId)) targets.Add(printerId);
                }
                catch { /* routing never alters the legacy queue on failure */ }
            }
            // Bills, and KOTs with no scoped printer, always reach this point with exactly one
            // target: the route's printer.
            if (targets.Count == 0) targets.Add(printerId);
            // One multi-row INSERT is sent, with one row per target: targets [4, 7] give two rows.
            // The doubled braces in the interpolated string write a literal "{}" into moredetails.
            await ExecAsync("INSERT INTO `print_queue` (`PrinterID`,`JobType`,`RefTable`,`RefInvoiceNo`,`RefMode`,`BillFormat`,`Category`,`RequestedByPC`,`moredetails`) VALUES " +
                string.Join(", ", targets.Select(target =>
                    $"({target},'{Es(jobType)}','orders','{Es(invoiceNo)}','{Es(refMode)}','{Es(billFormat)}','','{Es(machine)}','{{}}')")) + ";", throwOnError: false);
        }
        catch { /* a failed queue insert must never break the table save these are fired next to */ }
    }


    /// <summary>
    /// Extra KOT copies for the order's type — only when that type's KOT switch is on
    /// (<see cref="PosOrderTypes.GetKotPwaForOrderType"/>) and its KOT print count is above zero. The copies are
    /// queued to the print server for the type's remote printers, or printed on this PC on the type's KOT
    /// printer (falling back to the type's printer, then the bill printer).
    /// </summary>
    private static async Task EnqueueOrderTypeKotCopiesAsync(string invoiceNo)
    {
        try
        {
            if (string.IsNullOrEmpty(invoiceNo)) return;
            var pos = ZendeRix.Models.Sealed.PelbevanPref._orgRules?.POS;
            if (pos == null) return;
            // JSON_VALID keeps a non-JSON MoreDetails from raising an SQL error. Such a row yields
            // an empty order type instead.
            var otRaw = await ScalarAsync("SELECT COALESCE(CASE WHEN JSON_VALID(`MoreDetails`) THEN `MoreDetails`->>'$.Orderx.orderType' ELSE NULL END,'') FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            var orderType = otRaw;
            if (!pos.GetKotPwaForOrderType(orderType)) return;
            int copies = pos.GetKotPrintCountForOrderType(orderType);
            if (copies <= 0) return;
            var modeRaw = await ScalarAsync("SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;");
            var refMode = modeRaw;
            if (string.IsNullOrEmpty(refMode)) refMode = OrderMode;
            if (pos.OrderTypePrinterIsRemote)
            {
                var ids = pos.GetKotPrinterRemoteIdsForOrderType(orderType);
                if (ids.Count == 0) ids = pos.GetPrinterRemoteIdsForOrderType(orderType);    // legacy fallback
                if (ids.Count == 0)
                {
                    await LogKotAsync(invoiceNo, "Extra KOT copies for \"" + orderType + "\" not printed — set to Print Server but no print-server printer is assigned to that order type (Organization Rules > POS > POS Order Types).");
                    return;
                }
                // ids times copies rows are written. Two printers with three copies each give six
                // rows. Each row is a 'Bill' job in the 'Order' format.
                var values = string.Join(", ", ids.SelectMany(id =>
                    Enumerable.Range(0, copies).Select(_ =>
                        $"({id},'Bill','orders','{Es(invoiceNo)}','{Es(refMode)}','Order','','{Es(Environment.MachineName)}','{{}}')")));
                await ExecAsync("INSERT INTO `print_queue` (`PrinterID`,`JobType`,`RefTable`,`RefInvoiceNo`,`RefMode`,`BillFormat`,`Category`,`RequestedByPC`,`moredetails`) VALUES " + values + ";",
                    throwOnError: false);
                await LogKotAsync(invoiceNo, $"{copies} extra KOT copy(ies) for \"{orderType}\" queued to the print server (Order/{refMode}).");
            }
            else
            {
                if (LocalMasterKotPrintHandler == null)
                {
                    await LogKotAsync(invoiceNo, "Extra KOT copies for \"" + orderType + "\" not printed — local printing, but this PC has no local print handler (is PelbeVan running?)");
                    return;
                }
                var printer = pos.GetKotPrinterForOrderType(orderType);
                // Printer fallback runs from the type's KOT printer, to the type's printer, to the
                // first bill printer.
                if (string.IsNullOrEmpty(printer)) printer = pos.GetPrinterForOrderType(orderType);   // legacy fallback
                if (string.IsNullOrEmpty(printer)) printer = ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1;
                var handler = LocalMasterKotPrintHandler;
                var inv = invoiceNo;
                var mode = refMode;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The copies print one after another on the same printer. The log line is
                        // written only after all of them have printed.
                        for (int i = 0; i < copies; i++)
                            await handler(inv, "Order", mode, printer);
                        await LogKotAsync(inv, $"{copies} extra KOT copy(ies) for \"{orderType}\" printed locally @ {printer}");
                    }
                    catch (Exception exA) { try { await LogKotAsync(inv, "Extra KOT copies local print threw: " + exA.Message); } catch { } }
                });
            }
        }
        catch { /* a failed extra-KOT insert must never break the table save these are fired next to */ }
    }

    
        /// <summary>
    /// Fires right after one of OUR actions was appended to the trail.
    /// </summary>
    public static event Action PwaEventQueued;


    /// <summary>
    /// SQL for the latest status the app recorded in <c>Orderx.status</c> for one order.
    /// </summary>
    private static string OrderxStatusOf(string invoiceNo)
        => $"SELECT `MoreDetails`->>'$.Orderx.status' FROM `moredetails` WHERE `Table`='orders' " +
           $"AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes} ORDER BY `id` DESC LIMIT 1;";


    /// <summary>
    /// Every current (not deleted) line of an order — the PWA's write payload for the next edit.
    /// </summary>
    private static Task<List<OrderWriteLine>> CaptureLinesAsync(string invoiceNo)
        => QueryAsync(
            $"SELECT `ItemID`,`Item`,`GTotal`,`Qty`,{LineNoteSql("")} AS LineNote,`code`,`moredetails` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' " +
            $"AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ORDER BY `slno`;",
            r => { var qty = D(r, "Qty"); return new OrderWriteLine
            {
                ProductId = S(r, "ItemID"), ProductName = S(r, "Item"),
                UnitPrice = qty > 0 ? D(r, "GTotal") / qty : D(r, "GTotal"),
                Qty = qty, Notes = S(r, "LineNote"),
                Code = S(r, "code"),
                // The line's addons, read from its moredetails
                Addons = ParseLineAddons(S(r, "moredetails"))
            }; });


    /// <summary>
    /// Queue one PWA bell alert: appended to the order's embedded <c>Orderx.History</c> with
    /// <c>state:pending</c> and the <c>undo</c> intent. Best-effort like EnqueuePrintAsync — a failed write
    /// must never break the kitchen taking the order.
    /// </summary>
    private static async Task QueuePwaEventAsync(string op, string invoiceNo, string title, string body,
        JObject? undo, string actorId, string actorName)
    {
        try
        {
            // The suppress flag is raised by SettleBillEventAsync for the length of its handler
            // call, so the trail writes made while settling add no new bell event.
            if (!PwaNotifyEnabled || _suppressPwaFeed.Value) return;
            var record = new JObject
            {
                ["mode"] = PwaHistoryMode,
                ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["user"] = actorId,
                ["UserName"] = actorName,
                ["EventId"] = "evt-" + Guid.NewGuid().ToString("N"),
                ["state"] = "pending",
                ["op"] = op,
                ["title"] = title,
                ["body"] = body,
                ["undo"] = undo.ToString(Formatting.None),
                ["actedBy"] = "",
                ["actedAt"] = ""
            };
            // JSON_SET first puts an empty History array in place when none exists, so that
            // JSON_ARRAY_APPEND always has an array to append to. CAST AS JSON appends the record
            // as an object rather than as a quoted string. Inside the record, undo is itself a
            // string, which is why the readers unwrap one quoted layer.
            await ExecAsync(
                "UPDATE `moredetails` SET `MoreDetails`=JSON_ARRAY_APPEND(JSON_SET(COALESCE(`MoreDetails`,'{}')," +
                "'$.Orderx.History',COALESCE(`MoreDetails`->'$.Orderx.History', JSON_ARRAY()))," +
                "'$.Orderx.History',CAST('" + Es(record.ToString(Formatting.None)) + "' AS JSON)) " +
                $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};",
                throwOnError: true);
            // The event is raised only after the trail write has succeeded, so listeners always
            // find the new record.
            try { PwaEventQueued?.Invoke(); } catch { /* the live wake-up is an optimisation, never a failure */ }
            await PwaEventBusPublish(op, invoiceNo, actorId);
        }
        catch { /* the trail is last-N diagnostics — it must never break the action it records */ }
    }


    /// <summary>
    /// Publishes a bell event at the broker — set by the host; it carries only the op, the invoice and the
    /// actor id.
    /// </summary>
    public static Func<string, string, string, Task> PwaEventPublisher { get; set; }


    /// <summary>
    /// Handler set by the host that settles one invoice from the signed-in desk session. Returns null when the
    /// invoice was billed, otherwise the reason.
    /// </summary>
    public static Func<string, string, bool, bool?, BillPaymentDetails, Task<string>> BillActionHandler { get; set; }


    /// <summary>
    /// Desk/Bell settle for one queued Bill Request — claims the request first, then routes into the same
    /// pipeline the PWA's own Settle tap uses (<see cref="BillActionHandler"/>). Returns null on success,
    /// otherwise a text the caller shows as a toast.
    /// </summary>
    public static async Task<string> SettleBillEventAsync(string eventId, string action, string byName)
    {
        if (BillActionHandler == null) return "Billing runs on the PelbeVan counter PC — open PelbeVan there and try again.";
        var ev = await ReadEventAsync(eventId);
        if (ev == null) return "This alert is no longer available.";
        // A missing "invoice" token casts to null, and that null becomes an empty string.
        var invoiceNo = (string)ev["invoice"] ?? "";
        if (string.IsNullOrEmpty(invoiceNo)) return "This alert has no order attached.";
        // Claim first (single-press race).
        var claimedState = action == BillActionCash ? "billed-cash" : "billed-paylater";
        if (!await ClaimPwaEventAsync(eventId, claimedState, byName))
            return "Another counter already handled this.";
        // The settle handler's own trail append must not fan out a second bell round — the original request
        // is already answered by the claim above.
        _suppressPwaFeed.Value = true;
        // The flag is cleared in finally, so a handler that throws still leaves later writes able
        // to queue events. The exception text comes back as the toast.
        string reason;
        try { reason = await BillActionHandler(invoiceNo, action, false, null, null); }
        catch (Exception ex) { reason = ex.Message; }
        finally { _suppressPwaFeed.Value = false; }
        // Nothing was billed: hand the request back to the feed so it can be settled again.
        if (reason != null) await ReleasePwaEventClaimAsync(eventId, claimedState);
        return reason;
    }


    private static async Task PwaEventBusPublish(string op, string invoiceNo, string actorId)
    {
        try { if (PwaEventPublisher != null) await PwaEventPublisher(op, invoiceNo, actorId); }
        catch { /* the relay is a live nudge only — the order write already happened */ }
    }


    /// <summary>
    /// Every PENDING bell event with its full identity. <b>One query reads every table the app writes the
    /// trail to</b> (<c>orders</c>, <c>sales_items</c> and <c>kioskcall</c>) — a per-table filter here would
    /// make part of an order's feed go missing.
    ///
    /// JSON_TABLE over the trail.
    /// </summary>
    public static async Task<List<PwaPendingEvent>> LoadPendingPwaEventsAsync()
    {
        try
        {
            // The rows are sorted on the "yyyy-MM-dd HH:mm:ss" time text, which sorts the same way
            // as the real times. The feed therefore holds the 50 oldest pending events inside the
            // three-day window.
            return await QueryAsync(
                "SELECT m.`Table` AS RefTable, m.`RefNo` AS RefNo, jt.eventId, jt.op, jt.title, jt.body, jt.byName, jt.at, jt.undoJson " +
                $"FROM `moredetails` m, " +
                $"JSON_TABLE(m.`MoreDetails`,'$.Orderx.History[*]' COLUMNS (" +
                $"eventId VARCHAR(64) PATH '$.EventId', state VARCHAR(24) PATH '$.state', op VARCHAR(40) PATH '$.op', " +
                $"title VARCHAR(200) PATH '$.title', body VARCHAR(400) PATH '$.body', byName VARCHAR(120) PATH '$.UserName', " +
                $"at VARCHAR(40) PATH '$.time', undoJson JSON PATH '$.undo' ERROR ON ERROR)) jt " +
                $"WHERE m.`Table` IN {PwaEventTables} AND jt.state='pending' " +
                // Recency cap: a pending row older than 3 days is dead history, never an actionable notification.
                "AND m.`updated_at` >= (NOW() - INTERVAL 3 DAY) " +
                "ORDER BY jt.at LIMIT 50;",
                r =>
                {
                    var undo = S(r, "undoJson");
                    var unavailable = false;
                    try
                    {
                        // The undo is stored as a JSON string holding the intent object.
                        var json = undo.StartsWith("\"") ? JToken.Parse(undo)?.ToString() : undo;
                        if (!string.IsNullOrWhiteSpace(json))
                            unavailable = ((bool?)JObject.Parse(json)["unavailable"]) == true;
                    }
                    catch { /* an unreadable undo reads as fully undoable — fail open, never strand an event */ }
                    return new PwaPendingEvent
                    {
                        Id = S(r, "eventId"), RefTable = S(r, "RefTable"), Op = S(r, "op"),
                        InvoiceNo = S(r, "RefNo"), Title = S(r, "title"), Body = S(r, "body"),
                        ByName = S(r, "byName"), At = S(r, "at"),
                        UndoUnavailable = unavailable
                    };
                });
        }
        catch { return new List<PwaPendingEvent>(); }
    }


    /// <summary>
    /// Pending events; each Bill Request carries its customer's bill-method palette, read per event so a
    /// change is picked up by the next poll.
    /// </summary>
    public static async Task<List<PwaPendingEvent>> LoadPendingWithMethodsAsync()
    {
        var events = await LoadPendingPwaEventsAsync();
        // Only Bill Request events get a method lookup. The lookups run one event at a time.
        foreach (var e in events)
            if (e.Op == OpBillRequest)
                e.Methods = await BillMethodsForAsync(e.InvoiceNo);   // the CUSTOMER's own permissions subset
        return events;
    }


    /// <summary>
    /// SQL path into <c>Orderx.History</c> for one event's field — JSON_SEARCH finds the event's '…$.EventId'
    /// leaf and REPLACE swaps it for the wanted sibling field.
    /// </summary>
    private static string HistoryPath(string eventId, string field)
        => "REPLACE(JSON_UNQUOTE(JSON_SEARCH(`MoreDetails`,'one','" + Es(eventId) + "',NULL,'$.Orderx.History[*].EventId'))," +
           "'.EventId','." + field + "')";


    /// <summary>
    /// Nothing to prune — pending events age out of the feed through the recency cap in
    /// <see cref="LoadPendingPwaEventsAsync"/>.
    /// </summary>
    public static Task PrunePwaEventsAsync() =>
        Task.CompletedTask;


    /// <summary>
    /// Bill settle methods for the customer on an INVOICE — the customer is read off the order.
    /// </summary>
    public static async Task<List<string>> BillMethodsForAsync(string invoiceNo)
    {
        string cosId = "";
        // If the read fails, cosId stays empty and the guest palette is returned.
        try { cosId = await ScalarAsync("SELECT `Cosid` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1;"); }
        catch { /* unreadable customer → guest palette */ }
        return await BillMethodsForCustomerAsync(cosId);
    }


    /// <summary>
    /// Bill settle methods for a CUSTOMER (the organization's payment rules + the customer's wallet) — ids such
    /// as "cash", "card", "upi", "bank", "due", "wallet" and "part". Due and wallet need a real customer.
    /// </summary>
    internal static async Task<List<string>> BillMethodsForCustomerAsync(string cosId)
    {
        var methods = new List<string>();
        try
        {
            var pay = ZendeRix.Models.Sealed.PelbevanPref._orgRules?.Pay;
            // Without payment rules, Cash is the only method offered.
            if (pay == null) return new List<string> { BillActionCash };
            if (pay.Cash) methods.Add(BillActionCash);
            if (pay.Card) methods.Add("card");
            if (pay.UPI) methods.Add("upi");
            if (pay.Bank) methods.Add("bank");
            // Both an empty id and "0" count as a guest, so Due and Wallet are never offered to
            // them.
            var withCustomer = !string.IsNullOrWhiteSpace(cosId) && cosId != "0";
            if (pay.Due && withCustomer) methods.Add("due");
            if (pay.Wallet && withCustomer)
            {
                try
                {
                    var raw = await PelbeVanFinanceHelper.GetAccountBalance(cosId);
                    var due = await PelbeVanInvoiceHelper.GetCustomerOutstandingDueAsync(cosId);
                    var rec = await PelbeVanInvoiceHelper.GetCustomerFinanceReceiptCreditSumAsync(cosId);
                    // Wallet is offered only when the spendable amount is above zero.
                    if (PelbeVanInvoiceHelper.ComputeSpendableWallet(raw, due, rec) > 0)
                        methods.Add("wallet");
                }
                catch { /* unreadable balance → wallet chip hidden, never a crash */ }
            }
            // Part is offered only when at least one of the methods already on the palette can
            // serve as a leg.
            if (pay.Part && methods.Any(m => PartLineMethods.Contains(m)))
                methods.Add("part");      // Split only when a real leg (wallet included) is on the palette
        }
        catch { /* unreadable customer/rules → Cash only, never a crash */ }
        // The palette is never empty: Cash is added when no other method is allowed.
        if (methods.Count == 0) methods.Add(BillActionCash);
        return methods;
    }


    /// <summary>
    /// Read one event back by Id with its undo intent — pending or resolved, same loose undo reading as
    /// <see cref="LoadPendingPwaEventsAsync"/>.
    /// </summary>
    private static async Task<JObject> ReadEventAsync(string eventId)
    {
        // An empty id returns null without running a query.
        if (string.IsNullOrEmpty(eventId)) return null;
        try
        {
            var rows = await QueryAsync(
                $"SELECT m.`RefNo` AS RefNo, jt.op, jt.user, jt.undoJson FROM `moredetails` m, " +
                $"JSON_TABLE(m.`MoreDetails`,'$.Orderx.History[*]' COLUMNS (" +
                $"eventId VARCHAR(64) PATH '$.EventId', op VARCHAR(40) PATH '$.op', user VARCHAR(64) PATH '$.user', " +
                $"undoJson JSON PATH '$.undo' ERROR ON ERROR)) jt " +
                $"WHERE m.`Table` IN {PwaEventTables} AND jt.eventId='{Es(eventId)}' LIMIT 1;",
                r => (Inv: S(r, "RefNo"), Op: S(r, "op"), User: S(r, "user"), Undo: S(r, "undoJson")));
            if (rows.Count == 0) return null;
            // The undo defaults to an empty object, so callers always receive an "undo" token.
            JObject undo = new JObject();
            try
            {
                var undoText = rows[0].Undo;
                var json = undoText.StartsWith("\"") ? JToken.Parse(undoText)?.ToString() : undoText;
                if (!string.IsNullOrWhiteSpace(json)) undo = JObject.Parse(json);
            }
            catch { /* an unreadable undo leaves an empty intent */ }
            // SettleBillEventAsync reads the invoice from the "invoice" key.
            return new JObject { ["op"] = rows[0].Op, ["invoice"] = rows[0].Inv, ["byUserId"] = rows[0].User, ["undo"] = undo };
        }
        catch { return null; }
    }


    /// <summary>
    /// Claim one pending event by flipping its state exactly once. <c>JSON_SEARCH</c> finds the row by its
    /// unique EventId (null when it does not exist) and the <c>state=pending</c> guard makes the claim safe
    /// against two staff members pressing Undo / Dismiss / Revert together.
    /// </summary>
    public static async Task<bool> ClaimPwaEventAsync(string eventId, string state, string byName)
    {
        // An empty id never claims anything.
        if (string.IsNullOrEmpty(eventId)) return false;
        try
        {
            // state/actedBy/actedAt rewritten together, guarded on state=pending so the claim is atomic.
            return await ExecAsync(
                "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`," +
                HistoryPath(eventId, "state") + ",'" + Es(state) + "'," +
                HistoryPath(eventId, "actedBy") + ",'" + Es(byName) + "'," +
                HistoryPath(eventId, "actedAt") + $",'{DateTime.UtcNow:o}') " +
                $"WHERE `Table` IN {PwaEventTables} AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`," +
                HistoryPath(eventId, "state") + "))='pending';", throwOnError: true) > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Return one claimed event to pending, only while it still holds the given claimed state.
    /// </summary>
    private static async Task ReleasePwaEventClaimAsync(string eventId, string state)
    {
        try
        {
            await ExecAsync(
                "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`," +
                HistoryPath(eventId, "state") + ",'pending'," +
                HistoryPath(eventId, "actedBy") + ",''," +
                HistoryPath(eventId, "actedAt") + ",'') " +
                $"WHERE `Table` IN {PwaEventTables} AND JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`," +
                HistoryPath(eventId, "state") + "))='" + Es(state) + "';", throwOnError: false);
        }
        catch { /* the toast still reports the failure */ }
    }

        // ── push events & notifications ──
        // Rejects a PWA event — un-applies the order change and records the rejection.
        public static async Task<string?> RejectPwaEventAsync(string eventId, string byName)
        {
            var ev = await ReadEventAsync(eventId);
            if (ev is null) return "This alert is no longer available.";
            Newtonsoft.Json.Linq.JObject evObj = ev;
            if (!await ClaimPwaEventAsync(eventId, "rejected", byName)) return "Another counter already handled this.";

            string op = (string?)evObj["op"] ?? "";
            string invoiceNo = (string?)evObj["invoice"] ?? "";
            Newtonsoft.Json.Linq.JObject undo = (evObj["undo"] as Newtonsoft.Json.Linq.JObject) ?? new Newtonsoft.Json.Linq.JObject();
            string actorId = (string?)evObj["byUserId"] ?? "";

            _suppressPwaFeed.Value = true;
            try
            {
                switch (op)
                {
                    case OpNewOrder:
                        await CancelOrderDb(invoiceNo, "Rejected at PelbeVan by " + byName, actorId, byName);
                        break;
                    case OpBillRequest:
                        await SetOrderxStatus(invoiceNo, (string?)undo["prevStatus"] ?? "Served", actorId, byName);
                        break;
                    case OpCancelOrder: // reverts the cancellation and logs it
                        await ExecAsync($"UPDATE `orders` SET `BillStatus`='{Es((string?)undo["prevBillStatus"] ?? "")}' " +
                                        $"WHERE `InvoiceNo`='{Es(invoiceNo)}'; " +
                                        $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('Order Cancel Reverted'," +
                                        $"'{Es(invoiceNo)} restored by {Es(byName)}','{DateTime.Now:yyyy-MM-dd}');", backupSource: true);
                        await SetOrderxStatus(invoiceNo, (string?)undo["prevStatus"] ?? "Preparing", actorId, byName);
                        break;
                    case OpChangeTable: // the order is back at its original floor/table — unless a new order took it meanwhile
                        string prevTable = (string?)undo["prevTable"] ?? "";
                        if (prevTable == "") return "The original table wasn't captured — move this order back manually.";
                        string prevFlr = (string?)undo["prevFlr"] ?? "";
                        if (!string.IsNullOrEmpty(await ScalarAsync(
                                "SELECT o.`InvoiceNo` FROM `orders` o LEFT OUTER JOIN `moredetails` m ON o.`InvoiceNo`=m.`RefNo` AND o.`invoicetype`=m.`mode` AND m.`Table`='orders' " +
                                "WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') " +
                                $"AND o.`InvoiceNo` != '{Es(invoiceNo)}' AND COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','')='{Es(prevFlr)}' " +
                                "AND JSON_SEARCH(COALESCE(m.`MoreDetails`->'$.Orderx.BookingTables', JSON_ARRAY()),'one','" + Es(prevTable) + "') IS NOT NULL " +
                                PelbeVanBranchScope.And("o.`outlet_id`") + " LIMIT 1;")))
                            return prevTable + " is occupied again — move this order back manually.";
                        await ExecAsync($"UPDATE `moredetails` SET `MoreDetails`=JSON_SET(COALESCE(`MoreDetails`,'{{}}'),'$.Orderx.Flr','{Es(prevFlr)}'," +
                                        $"'$.Orderx.TableID','{Es(prevTable)}','$.Orderx.BookingTablex','{Es(prevTable)}'," +
                                        $"'$.Orderx.BookingTables',CAST('{Es(new JArray(prevTable).ToString(Newtonsoft.Json.Formatting.None))}' AS JSON)) " +
                                        $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};", backupSource: true);
                        break;
                    case OpEditItems:
                        var before = ((undo["lines"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>().Select(l => new OrderWriteLine
                        {
                            ProductId = (string?)l["p"] ?? "",
                            ProductName = (string?)l["n"] ?? "",
                            UnitPrice = (double?)l["u"] ?? 0,
                            Qty = (double?)l["q"] ?? 0,
                            Notes = (string?)l["t"] ?? "",
                            Code = (string?)l["c"] ?? "",
                            Addons = ((l["a"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>()
                                .Select(a => ((string?)a["d"] ?? "", (double?)a["p"] ?? 0)).Where(a => a.Item1.Length > 0).ToList(),
                        }).Where(l => l.Qty > 0 && l.ProductId != "").ToList();
                        if (before.Count == 0) return "The pre-edit item list wasn't captured — reverse this order manually.";
                        await EditOrderDeltaCore(invoiceNo, before, actorId, byName, restoringAfterVoid: true);
                        break;
                    default:
                        return "Nothing to undo for this alert.";
                }
            }
            catch (Exception ex) { return ex.Message; }
            finally { _suppressPwaFeed.Value = false; }

            await PwaEventBusPublish("event.rejected", invoiceNo, actorId);
            return null;
        }


        // Order lines from the app payload: the unit price is the line total ÷ qty when a line total is sent,
        // otherwise `unitPrice`. Addon and modifier labels are joined in front of the line notes; addons also
        // keep their own name and price.
        private static List<OrderWriteLine> LinesFromPayload(JArray? items)
		{
			return (items ?? new JArray()).OfType<JObject>().Select(i =>
			{
                double q = (double?)i["qty"] ?? 1,
                    unitInSync = (double?)i["unitPrice"] ?? 0,
                    lineIn = (double?)i["lineTotal"] ?? 0,
                    basePrice = q > 0 && lineIn > 0 ? lineIn / q : unitInSync;
                var descParts = new List<string>();
                var addons = new List<(string name, double price)>();
                foreach (var m in (i["addons"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string? name = (string?)m["name"];
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    descParts.Add(name);
                    addons.Add((name.Trim(), (double?)m["price"] ?? 0));
                }
                foreach (var mod in (i["modifiers"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    // The first label present of `label`, `optionName`, `modifierName`.
                    string? label = (string?)mod["label"] ?? (string?)mod["optionName"] ?? (string?)mod["modifierName"];
                    if (!string.IsNullOrWhiteSpace(label)) descParts.Add(label);
                }
                string notes = (string?)i["notes"] ?? "";
                string addonsJoined = string.Join(", ", descParts);
                string combined = addonsJoined.Length == 0 ? notes : notes.Length == 0 ? addonsJoined : addonsJoined + " · " + notes;
                return new OrderWriteLine
                {
                    ProductId = (string?)i["productId"] ?? "",
                    ProductName = (string?)i["productName"] ?? "",
                    UnitPrice = basePrice,
                    Qty = q,
                    // A missing key counts as no discount.
                    DiscountPercent = Math.Clamp((double?)i["discountPercent"] ?? 0, 0, 100),
                    Notes = combined,
                    Addons = addons,
                    VariantId = ((string?)i["variantId"] ?? "").Trim(),
                    VariantName = ((string?)i["variantName"] ?? "").Trim(),
                };
            }).Where(l => l.Qty > 0 && l.ProductId != "").ToList();
        }


        /// <summary>`CodeAdvList` child sets of an item, keyed by their code (case-insensitive); the first entry
        /// per code wins, entries without a code or name are skipped.</summary>
        private static Dictionary<string, ChildItem> ParseChildIndex(string childJson)
        {
            var map = new Dictionary<string, ChildItem>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(childJson) || !cs.ZendeRixHelper.IsValidJson(childJson)) return map;
            try
            {
                foreach (JObject o in JArray.Parse(childJson).OfType<JObject>())
                {
                    string code = ((string?)o["Code"] ?? "").Trim(), name = ((string?)o["Name"] ?? "").Trim();
                    if (code.Length == 0 || name.Length == 0 || map.ContainsKey(code)) continue;
                    map[code] = new ChildItem(code, name, (double?)o["price"] ?? 0, (double?)o["tax"] ?? 0,
                        (double?)o["qty"] ?? 1, ((string?)o["qtyin"] ?? "").Trim(), ((string?)o["Alias"] ?? "").Trim());
                }
            }
            catch { /* garbage CodeAdvList → empty index */ }
            return map;
        }


        // Item-master enrichment: VAT, discount %, description, nick and child codes, ONE query per DISTINCT product;
        // lines whose product is no longer in the item master keep 0s.
        private static async Task ResolveLineItemsAsync(List<OrderWriteLine> lines)
        {
            foreach (string pid in lines.Where(l => !l.Resolved).Select(l => l.ProductId).Distinct())
            {
                var rows = await QueryAsync($"SELECT `VAT`,`Disc`,COALESCE(`Description`,'') AS Descr,COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->'$.CodeAdvList' END,'[]') AS ChildList,COALESCE(CASE WHEN JSON_VALID(`moredetails`) AND JSON_TYPE(`moredetails`->'$.StockDetails.nick')='STRING' THEN `moredetails`->>'$.StockDetails.nick' END,'') AS Nick FROM `items` WHERE `UID`='{Es(pid)}' LIMIT 1;", r => new { Vat = D(r, "VAT"), Disc = D(r, "Disc"), Descr = S(r, "Descr"), Children = S(r, "ChildList"), Nick = S(r, "Nick") });
                double keepVat = rows.Count > 0 ? rows[0].Vat : 0, keepDisc = rows.Count > 0 ? rows[0].Disc : 0;
                string descr = rows.Count > 0 ? rows[0].Descr.Trim() : "", nick = rows.Count > 0 ? rows[0].Nick.Trim() : "";
                Dictionary<string, ChildItem> childIndex = rows.Count > 0 ? ParseChildIndex(rows[0].Children) : new Dictionary<string, ChildItem>();
                foreach (OrderWriteLine line in lines.Where(l => !l.Resolved && l.ProductId == pid))
                {
                    line.Resolved = true;
                    line.Vat = keepVat;
                    line.Nick = nick;
                    line.ItemDisc = keepDisc;
                    line.Description = descr;
                    // The line's own code wins over the variant id; a matching child replaces the code, name,
                    // nick, bundle, qtyin and (when set) VAT, while the line keeps its rate.
                    string effective = line.Code.Length > 0 ? line.Code : line.VariantId;
                    if (effective.Length == 0) continue;
                    if (childIndex.TryGetValue(effective, out var childNew))
                    {
                        line.Code = childNew.Code;
                        line.ProductName = childNew.Name;
                        line.Nick = childNew.Alias;
                        line.Bundle = childNew.Qty > 0 ? childNew.Qty : 1;
                        line.QtyIn = childNew.QtyIn.Length == 0 ? "NOS" : childNew.QtyIn;
                        if (childNew.Tax > 0) line.Vat = childNew.Tax;
                    }
                    else if (line.Code.Length == 0 && line.VariantName.Length > 0)
                        line.Notes = line.Notes.Length == 0 ? line.VariantName : line.VariantName + " · " + line.Notes;
                    line.VariantId = line.VariantName = "";
                }
            }
        }


        // The identity resolver: an `Order.id` that is a PoS InvoiceNo is returned as is; other ids are looked up
        // through the order's `moredetails` Orderx.ViaRef.
        private static async Task<string?> ResolveOrderInvoice(string pwaOrderId)
        {
            string? inv = await ScalarAsync($"SELECT `InvoiceNo` FROM `orders` WHERE `InvoiceNo`='{Es(pwaOrderId)}' LIMIT 1;");
            if (!string.IsNullOrEmpty(inv)) return inv;
            return await ScalarAsync($"SELECT `RefNo` FROM `moredetails` WHERE `Table`='orders' AND `mode` IN {OrderModes} " +
                                     $"AND `MoreDetails`->>'$.Orderx.ViaRef'='{Es(pwaOrderId)}' ORDER BY `id` DESC LIMIT 1;");
        }


        // Appends items to a live running order. Returns the parent invoice when rows went in, "" when the parent
        // can't be found or no longer takes adds (closed/voided) → the caller keeps its fresh-copy path.
        internal static async Task<string> AppendGalnorioRunningOrderAsync(string galnorioParentOrderId, List<(string productId, string name, double qty, double unitPrice, string code)> items)
        {
            string? invoiceNo = await ResolveOrderInvoice(galnorioParentOrderId);
            if (string.IsNullOrEmpty(invoiceNo)) return "";

            // Only a LIVE running order may take adds this way: converted or disabled orders are settled or voided.
            if (!int.TryParse(await ScalarAsync("SELECT COUNT(*) FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) +
                                                "' AND COALESCE(`refinvoice`,'') IN ('','Edit') AND COALESCE(`invoicetype`,'') <> 'Converted' AND COALESCE(`BillStatus`,'') <> 'Disable';"), out int liveRows) || liveRows == 0)
                return "";

            var newLines = items.Select(i => new OrderWriteLine { ProductId = i.productId, ProductName = i.name, Qty = i.qty, UnitPrice = i.unitPrice, Code = i.code }).ToList();
            if (newLines.Count == 0) return "";

            // Rebuild the write list from the live rows and append the new lines, so the diff writes only the adds.
            var existing = await QueryAsync("SELECT `ItemID`,`Item`,`GTotal`,`Qty`," + LineNoteSql("") + " AS LineNote,`code` FROM `orders` WHERE " +
                                            $"`InvoiceNo`='{Es(invoiceNo)}' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ORDER BY `slno`;",
                                 r => { double q = D(r, "Qty"); return new OrderWriteLine { ProductId = S(r, "ItemID"), ProductName = S(r, "Item"), Code = S(r, "code"), UnitPrice = q > 0 ? D(r, "GTotal") / q : D(r, "GTotal"), Qty = q, Notes = S(r, "LineNote") }; });
            existing.AddRange(newLines);
            try { await EditOrderDeltaCore(invoiceNo, existing, "galnorio", "Galnorio", restoringAfterVoid: false); }
            catch (InvalidOperationException) { return ""; } // caller falls back to a fresh copy
            return invoiceNo;
        }


        // ══════════ the no-payment order INSERT ══════════
        /// <summary>Writes a new order without payment: the `orders` rows, its `moredetails` Orderx record and a
        /// `poslog` entry in one statement batch, then queues the kitchen tickets unless the order is a draft
        /// (status Open/Hold) and raises the feed event. Returns the new PoS InvoiceNo (= Order.id).
        /// `discount` is spread proportionally over the lines and capped at the order total.</summary>
        private static async Task<string> InsertOrderRows(List<OrderWriteLine> lines, string viaRef, string tableRef,
            string orderType, string customerId, string customerName, string status, string notes, string actorId, string actorName, double discount = 0, string via = "PelbeVan PWA")
        {
            string invoiceNo = await NextCounterAsync("invoicenoOrder");
            string kotNo = await NextCounterAsync("invoicenoC");
            if (string.IsNullOrEmpty(invoiceNo) || string.IsNullOrEmpty(kotNo))
                throw new InvalidOperationException("Invoice number generation failed — no `invoiceno` counter row for global_pref '" + CounterPref("invoiceno") + "'. " +
                    "Ensure the `invoiceno` table has a row for this outlet (or the default '').");
            string flr = "", tableId = "";
            if (!string.IsNullOrEmpty(tableRef) && tableRef.Contains(':'))
            {
                string[] t = tableRef.Split(new[] { ':' }, 2);
                flr = t[0]; tableId = t[1];
            }
            string pelbevanOrderType = orderType == "Takeaway" ? "Take Away"
                : orderType == "Delivery" ? "Home Delivery"
                : (orderType == "DineIn" || string.IsNullOrWhiteSpace(orderType)) ? "Table Order" : orderType;
            string cosName = string.IsNullOrWhiteSpace(customerName) ? "Guest" : customerName;
            DateTime now = DateTime.Now;
            string dateP = now.ToString("yyyy-MM-dd"), timee = now.ToString("HH:mm");

            // Item-master VAT / codes BEFORE the totals: each line's tax split uses its own VAT.
            await ResolveLineItemsAsync(lines);

            // Wire prices are tax-inclusive units; the net unit rate is split off per the line's own VAT percent.
            double grossTotal = lines.Sum(l => l.UnitPrice * l.Qty);
            double discountAmt = lines.Sum(l => l.UnitPrice * l.Qty * l.DiscountPercent / 100.0);
            double orderTotal = grossTotal - discountAmt;                         // after line-% discounts, before the order-level discount
            double orderLevelDiscount = discount > 0 && discount < orderTotal ? discount : (discount >= orderTotal ? Math.Max(orderTotal, 0) : 0);
            double discFactor = orderLevelDiscount > 0 && orderTotal > 0 ? (orderTotal - orderLevelDiscount) / orderTotal : 1.0;  // 1 when no/invalid discount

            var values = new List<string>();
            int slno = 1;
            double orderTotalAfterDiscount = 0;
            foreach (OrderWriteLine l in lines)
            {
                double rate = l.Vat;                                            // the line's tax%
                double gross = l.UnitPrice * l.Qty;                             // PWA unit × qty
                double amount = Math.Round(gross * (1 - (l.DiscountPercent / 100.0)) * discFactor, 2);   // line % and the order-level share
                double sysDisc = gross > 0 ? Math.Round((gross - amount) / gross * 100, 6) : 0;   // `Disc` column — effective percent
                if (sysDisc < 0) sysDisc = 0;
                double netRate = rate > 0 ? l.UnitPrice / (1 + rate / 100.0) : l.UnitPrice;            // net unit (ex-tax)
                double vatAmo = Math.Round(netRate * l.Qty, 2);                  // net unit × qty
                double taxAmt = Math.Round(amount - (rate > 0 ? amount / (1 + rate / 100.0) : amount), 2); // per-line tax share
                string itype = l.DiscountPercent > 0 && l.ItemDisc > 0 ? "Item" : "";
                orderTotalAfterDiscount += amount;
                values.Add(
                    $"('{slno}'," +                                              // slno
                    $"'{Es(l.ProductId)}','{Es(l.ProductName)}'," +              // ItemID / Item
                    $"'{l.Qty}','{netRate}','{rate}'," +                       // Qty / Price (net unit) / Vat
                    $"'{sysDisc}'," +                                            // Disc
                    $"'{amount}'," +                                             // GTotal
                    $"'{dateP}','{Es(invoiceNo)}','{Es(invoiceNo)}'," +          // Date / InvoiceNo / InvoiceNo1
                    $"'{Es(cosName)}','{Es(customerId)}','0'," +                 // CosName / Cosid / Wholesale
                    $"'{vatAmo}','{OrderMode}','0','{Es(actorId)}','',''," +     // Total / invoicetype / RetunAmt / Biller / BillStatus / Cashier
                    $"'{kotNo}','{timee}'," +                                    // invvid (KOT no.) / Time
                    $"'{l.Bundle}','{Es(l.QtyIn)}'" +                          // Bundle / Qtyin
                    $",'','','{taxAmt}','0','Cash'" +                            // Tx / AgentId / TaxAmd / cashback / ccc
                    $",'{Es(l.Code)}','0','0','','0'" +                          // code / cusProfit / payment / card / cardpayment
                    $",''" +                                                     // cusother
                    $",'{amount}'" +                                             // mrp
                    $",'{Es(LineMoreDetailsJson(l, rate, itype))}'" +            // moredetails
                    $",''" +                                                     // cusstate
                    $",'{rate / 2}','{rate / 2}','0','0'" +                      // CGST / SGST / IGST / cess
                    $",'','','0','')");                                          // Alias / agent / Oldcredit / refinvoice
                slno++;
            }

            // "qty×name" per line, comma-separated.
            string orderDetails = string.Join(", ", lines.Select(l => $"{l.Qty}×{l.ProductName}"));

            string orderNote = string.IsNullOrWhiteSpace(notes) ? "Placed from PelbeVan Restaurant PWA by " + actorName : notes;
            string agentName = (actorName ?? "").Trim();
            // No name sent: resolve it from the staff roster by the actor id.
            bool agentFromRoster = agentName.Length == 0 && actorId.Length > 0;
            if (agentFromRoster && (await StaffNamesAsync()).TryGetValue(actorId, out var staffName))
                agentName = staffName;

            var orderx = new JObject
            {
                ["Flr"] = flr,
                ["Via"] = via,
                ["KotNo"] = kotNo,
                ["Total"] = Math.Round(orderTotalAfterDiscount, 2),
                ["Discount"] = Math.Round(grossTotal - orderTotalAfterDiscount, 2),
                ["ViaRef"] = viaRef,                                             // the app's order id
                ["status"] = status,
                ["Balance"] = Math.Round(orderTotalAfterDiscount, 2),
                ["History"] = new JArray { new JObject { ["mode"] = OrderMode, ["time"] = now.ToString("yyyy-MM-dd HH:mm:ss"), ["user"] = actorId, ["UserName"] = actorName } },
                ["TableID"] = tableId,
                ["BillJson"] = "Order",
                ["PrevMode"] = 999, ["SplitMode"] = 999,
                ["OrderDate"] = dateP, ["OrderTime"] = timee,
                ["orderType"] = pelbevanOrderType,
                ["ordernote"] = orderNote,
                ["OrderStatus"] = "ACCEPTED",
                ["OrderDetails"] = orderDetails,
                ["BookingTables"] = tableId == "" ? new JArray() : new JArray { tableId },
                ["BookingTablex"] = tableId,
                ["BookingDatetxt"] = "",
            };
            if (!string.IsNullOrEmpty(tableId))
            {
                string remark = await TableReservationHelper.RemarksForTableAsync(flr, tableId, "");
                if (!string.IsNullOrWhiteSpace(remark)) orderx["BookingDetailstxt"] = remark.Trim();
            }
            if (agentName.Length > 0)
                orderx["Orderagent"] = agentName;

            string moreDetailsJson = new JObject { ["Orderx"] = orderx }.ToString(Newtonsoft.Json.Formatting.None);

            await ExecAsync(
                OrdersInsertPrefix + string.Join(", ", values) + "; " +
                $"INSERT INTO `moredetails` (`MoreDetails`,`Table`,`RefNo`,`mode`) VALUES ('{Es(moreDetailsJson)}','orders','{Es(invoiceNo)}','{OrderMode}'); " +
                $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Order'," +
                $"'{Es(invoiceNo)} amount : {Math.Round(orderTotalAfterDiscount, 2)}','{now:yyyy-MM-dd HH:mm:ss}');",
                backupSource: true);

            bool draft = status == "Open" || status == "Hold";   // saved drafts are not sent to the kitchen
            if (!draft)
            {
                await EnqueuePrintAsync("KOTFirst", invoiceNo);
                await EnqueueMasterKotAsync(invoiceNo, "Order");
                await EnqueueOrderTypeKotCopiesAsync(invoiceNo);
                await RaiseFloorEventAsync("placed", "KOTFirst", invoiceNo);
            }

            // Feed event; draft saves say so.
            string uname = string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName;
            string head = OrderT.GetTableDisplayNames(tableId, flr);
            string summary = string.IsNullOrEmpty(head) ? pelbevanOrderType : head;
            await QueuePwaEventAsync(OpNewOrder, invoiceNo, (draft ? "Order saved · " : "New order · ") + summary,
                $"{lines.Count} item(s) · {Math.Round(orderTotalAfterDiscount, 2):0.00} · by {uname}" + (draft ? " · not sent to the kitchen" : ""),
                new JObject(), actorId, actorName);
            return invoiceNo;
        }

        /// <summary>
        /// Replaces every row of the order with the given lines, numbered from slno 1. Unlike the
        /// delta edit, its DELETE also removes 'delete1' and 'delete' rows.
        /// </summary>
        private static async Task RewriteOrderLines(string invoiceNo, List<PwaApiServer.OrderWriteLine> lines, string actorId, string actorName)
        {
            string invoiceType = await ScalarAsync(
                $"SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            // This refusal comes before any write, so a billed order is never changed.
            if (invoiceType == "Converted")
                throw new System.InvalidOperationException("Order was already billed on PelbeVan desktop — no more items can be added.");
            // A blank or missing invoicetype falls back to OrderMode for the new rows.
            string rowMode = string.IsNullOrEmpty(invoiceType) ? PwaApiServer.OrderMode : invoiceType;

            string? kotNo = await ScalarAsync($"SELECT `invvid` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            // The JSON is read from the newest matching row, but the UPDATE below writes to every
            // matching row. If no row exists, the UPDATE changes nothing and the history is not
            // stored.
            string existingJson = await ScalarAsync(
                $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes} ORDER BY `id` DESC LIMIT 1;");
            // Missing or invalid JSON starts from an empty object, so the written Orderx then
            // holds only the keys set here.
            JObject moreObj = ZendeRixHelper.IsValidJson(existingJson) ? JObject.Parse(existingJson) : new JObject();
            JObject orderx = moreObj["Orderx"] as JObject ?? new JObject();

            var head = await QueryAsync(
                $"SELECT `CosName`,`Cosid`,`Date`,`Time` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;",
                r => new { CosName = S(r, "CosName"), CosId = S(r, "Cosid"), DateS = S(r, "Date"), TimeS = S(r, "Time") });
            // With no existing row, the customer defaults to Guest with an empty id.
            string cosName = head.Count > 0 ? head[0].CosName : "Guest";
            string cosId = head.Count > 0 ? head[0].CosId : "";
            // An unparsable stored date falls back to today, so every row gets a yyyy-MM-dd date.
            string dateP = head.Count > 0 && DateTime.TryParse(head[0].DateS, out var hd) ? hd.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
            string timee = head.Count > 0 && !string.IsNullOrEmpty(head[0].TimeS) ? head[0].TimeS : DateTime.Now.ToString("HH:mm");

            // Lines are resolved before their Vat, Bundle, QtyIn and Code are read.
            await ResolveLineItemsAsync(lines);

            var vals = new List<string>();
            int id = 1;
            double total = 0;
            foreach (var l in lines)
            {
                double vat = l.Vat;
                // Unit price is treated as VAT-inclusive. For example, 118 at 18% gives a net of
                // 100; at qty 2 that is gross 236, net 200 and tax 36, with CGST and SGST of 9
                // each.
                double basic = vat > 0 ? l.UnitPrice / (1 + vat / 100.0) : l.UnitPrice;
                double gt = l.UnitPrice * l.Qty;
                double bt = basic * l.Qty;
                double taxAmd = gt - bt;
                total += gt;
                vals.Add($"('{id}','{Es(l.ProductId)}','{Es(l.ProductName)}','{l.Qty}','{basic}','{vat}',0,'{gt}','{dateP}'," +
                         $"'{Es(invoiceNo)}','{Es(invoiceNo)}','{Es(cosName)}','{Es(cosId)}','0','{bt}','{Es(rowMode)}','0','{Es(actorId)}','',''," +
                         $"'{Es(kotNo)}','{timee}','{l.Bundle}','{Es(l.QtyIn)}','','','{taxAmd}','0','Cash','{Es(l.Code)}','0','0','','0',''," +
                         $"'{gt}','{Es(PwaApiServer.LineMoreDetailsJson(l, vat, ""))}','','{vat / 2}','{vat / 2}','0','0','','','0','')");
                id++;
            }

            // With no lines, nothing is deleted or updated, so the order stays as it was.
            if (vals.Count == 0) return;

            orderx["Total"] = Math.Round(total, 2);
            orderx["Balance"] = Math.Round(total, 2);
            orderx["OrderDetails"] = string.Join(", ", lines.Select(l => $"{l.Qty}×{l.ProductName}"));
            JArray hist = orderx["History"] as JArray ?? new JArray();
            hist.Add(new JObject { ["mode"] = "PWA:ItemsUpdated", ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["user"] = actorId, ["UserName"] = actorName });
            orderx["History"] = hist;
            moreObj["Orderx"] = orderx;

            await ExecAsync(
                $"DELETE FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}'; " +
                $"INSERT INTO `orders` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`moredetails`,`cusstate`,`CGST`,`SGST`,`IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`) VALUES " +
                $"{string.Join(", ", vals)}; " +
                $"UPDATE `moredetails` SET `MoreDetails`='{Es(moreObj.ToString(Newtonsoft.Json.Formatting.None))}' WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes};", true);
        }


        // Delta edit of a still-open order: quantities removed from the cart become refinvoice 'delete1'
        // rows, added quantities are appended as new rows, and kept quantities are rewritten as 'Edit' rows.
        private static async Task EditOrderDeltaCore(string invoiceNo, List<PwaApiServer.OrderWriteLine> keptLines, string actorId, string actorName, bool printNewKot = true, bool restoringAfterVoid = false)
        {
            string invType = await ScalarAsync(
                $"SELECT `invoicetype` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            if (invType == "Converted")
                throw new System.InvalidOperationException("Order was already billed on PelbeVan desktop — it can no longer be edited.");
            string rowMode = string.IsNullOrEmpty(invType) ? PwaApiServer.OrderMode : invType;

            await ResolveLineItemsAsync(keptLines);

            // Snapshot the pre-edit order for the event payload the client diffs for its report.
            List<PwaApiServer.OrderWriteLine> preEdit = PwaApiServer._suppressPwaFeed.Value ? null : await PwaApiServer.CaptureLinesAsync(invoiceNo);

            // Reuse the order's KOT number; take a new one only if none exists yet.
            string newKotNo = await ScalarAsync($"SELECT `invvid` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            // A new counter value is drawn only when the order has no KOT number.
            if (string.IsNullOrEmpty(newKotNo)) newKotNo = await NextCounterAsync("invoicenoC");
            var head = await QueryAsync(
                $"SELECT `CosName`,`Cosid`,`Date`,`Time` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;",
                r => new { CosName = S(r, "CosName"), CosId = S(r, "Cosid"), DateS = S(r, "Date"), TimeS = S(r, "Time") });
            string cosName = head.Count > 0 ? head[0].CosName : "Guest";
            string cosId = head.Count > 0 ? head[0].CosId : "";
            string dateP = head.Count > 0 && DateTime.TryParse(head[0].DateS, out var hd) ? hd.ToString("yyyy-MM-dd") : DateTime.Now.ToString("yyyy-MM-dd");
            string timee = head.Count > 0 && !string.IsNullOrEmpty(head[0].TimeS) ? head[0].TimeS : DateTime.Now.ToString("HH:mm");

            // Rows already marked 'delete1' or 'delete' do not count toward the existing quantity.
            var existing = await QueryAsync(
                $"SELECT `ItemID`,`Item`,`Qty`,`GTotal`,{LineNoteSql("")} AS LineNote,`code`,`moredetails` " +
                $"FROM `orders` " +
                $"WHERE `InvoiceNo`='{Es(invoiceNo)}' " +
                $"AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete');",
                r => new { Id = S(r, "ItemID"), Item = S(r, "Item"), Qty = D(r, "Qty"), GTotal = D(r, "GTotal"), Tx = S(r, "LineNote"), Code = S(r, "code"), More = S(r, "moredetails") });
            var oldAg = new Dictionary<string, (double qty, double unit, string name, string notes, string productId, string code, List<(string Name, double Price)> addons)>();
            foreach (var g in existing.GroupBy(x => x.Id + "\u0001" + x.Code + "\u0001" + x.Tx))
            {
                double q = g.Sum(x => x.Qty), gt = g.Sum(x => x.GTotal);
                var rep = g.First();
                // Unit is the average of GTotal over Qty; for example, rows of 2 for 100 and 1 for
                // 50 give 3 at 50. At zero quantity the raw GTotal is used instead of dividing.
                oldAg[g.Key] = (q, q > 0 ? gt / q : gt, rep.Item, rep.Tx, rep.Id, rep.Code, PwaApiServer.ParseLineAddons(rep.More));
            }

            var resAg = new Dictionary<string, (double qty, double unitPrice, string name, string notes, string productId, string code, List<(string Name, double Price)> addons)>();
            foreach (var l in keptLines)
            {
                string key = l.ProductId + "\u0001" + l.Code + "\u0001" + l.Notes;
                // Duplicate cart lines add up their quantity, and the last line's price, name and
                // addons win.
                if (resAg.TryGetValue(key, out var ex)) resAg[key] = (ex.qty + l.Qty, l.UnitPrice, l.ProductName, l.Notes, l.ProductId, l.Code, l.Addons);
                else resAg[key] = (l.Qty, l.UnitPrice, l.ProductName, l.Notes, l.ProductId, l.Code, l.Addons);
            }

            var rows = new List<(PwaApiServer.OrderWriteLine line, string refinvoice)>();
            bool anyNew = false, anyCancel = false;
            foreach (var key in new HashSet<string>(oldAg.Keys.Concat(resAg.Keys)))
            {
                double oldQty = oldAg.TryGetValue(key, out var o) ? o.qty : 0;
                double resQty = resAg.TryGetValue(key, out var nr) ? nr.qty : 0;
                // These values come from the cart when it holds the key, otherwise from the old
                // rows. `o` is only read when the key is missing from the cart, and then it must
                // be in the old rows.
                string pid = resAg.TryGetValue(key, out var nr2) ? nr2.productId : o.productId;
                string pname = resAg.TryGetValue(key, out var nr3) ? nr3.name : o.name;
                string pnotes = resAg.TryGetValue(key, out var nr4) ? nr4.notes : o.notes;
                string pcode = resAg.TryGetValue(key, out var nr5) ? nr5.code : o.code;
                double pprice = resAg.TryGetValue(key, out var nr6) ? nr6.unitPrice : o.unit;
                var pAddons = resAg.TryGetValue(key, out var nr7) ? nr7.addons : o.addons;

                PwaApiServer.OrderWriteLine Line(double qty, double unitPrice, List<(string Name, double Price)> addons) =>
                    new PwaApiServer.OrderWriteLine { ProductId = pid, ProductName = pname, Notes = pnotes, Code = pcode, Qty = qty, UnitPrice = unitPrice, Addons = addons };

                // Splits each key into kept, added and removed quantities. For example, old 3 and
                // cart 5 gives 3 'Edit' plus 2 new; old 3 and cart 1 gives 1 'Edit' plus 2
                // 'delete1'.
                double reQty = Math.Min(resQty, oldQty);
                double addedQty = resQty - reQty;
                double removedQty = oldQty - reQty;

                if (reQty > 0) rows.Add((Line(reQty, pprice, pAddons), "Edit"));
                if (addedQty > 0) { rows.Add((Line(addedQty, pprice, pAddons), "")); anyNew = true; }
                // Removed quantity is priced at the old average unit and old addons, not the
                // cart's, so the void matches what was sent before.
                if (removedQty > 0) { rows.Add((Line(removedQty, o.unit, o.addons), "delete1")); anyCancel = true; }
            }

            // Safety net: an order must always keep at least one item after editing — losing the
            // last line is a cancel, which is its own path. Refuse rather than wipe every line silently
            if (!rows.Any(r => r.refinvoice != "delete1"))
                throw new System.InvalidOperationException("An order must keep at least one item — cancel it instead of removing everything.");

            // Line() sets only identity, quantity, price and addons. Vat, Bundle, QtyIn, Nick and
            // Description are read from these new objects below, so they go through the resolve
            // step again.
            await PwaApiServer.ResolveLineItemsAsync(rows.Select(r => r.line).ToList());

            var vals = new List<string>();
            int id = 1;
            double activeTotal = 0;
            foreach (var (l, refinv) in rows)
            {
                double vat = l.Vat;
                // Unlike the full rewrite, amounts here are rounded to 2 places, and the net is
                // taken from the rounded gross. For example, 2 × 118 at 18% gives 236, net 200 and
                // tax 36.
                double gt = Math.Round(l.UnitPrice * l.Qty, 2);
                double basic = vat > 0 ? l.UnitPrice / (1 + vat / 100.0) : l.UnitPrice;
                double bt = Math.Round(vat > 0 ? gt / (1 + vat / 100.0) : gt, 2);
                double taxAmd = Math.Round(gt - bt, 2);

                // 'delete1' rows are still written, but they do not count toward the order total.
                if (refinv != "delete1") activeTotal += gt;
                vals.Add($"('{id}','{Es(l.ProductId)}','{Es(l.ProductName)}','{l.Qty}','{basic}','{vat}','0','{gt}','{dateP}'," +
                         $"'{Es(invoiceNo)}','{Es(invoiceNo)}','{Es(cosName)}','{Es(cosId)}','0','{bt}','{Es(rowMode)}','0','{Es(actorId)}','',''," +
                         $"'{Es(newKotNo)}','{timee}','{l.Bundle}','{Es(l.QtyIn)}','','','{taxAmd}','0','Cash','{Es(l.Code)}','0','0','','0',''," +
                         $"'{gt}','{Es(PwaApiServer.LineMoreDetailsJson(l.Addons, vat, l.Notes, l.Nick, l.Description, ""))}','','{vat / 2}','{vat / 2}','0','0','','','0','{Es(refinv)}')");
                id++;
            }

            // The JSON is read only after the rows are built.
            string existingJson = await ScalarAsync(
                $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes} ORDER BY `id` DESC LIMIT 1;");
            JObject moreObj = ZendeRixHelper.IsValidJson(existingJson) ? JObject.Parse(existingJson) : new JObject();
            JObject orderx = moreObj["Orderx"] as JObject ?? new JObject();
            orderx["Total"] = Math.Round(activeTotal, 2);
            orderx["Balance"] = Math.Round(activeTotal, 2);
            // The summary lists only cart lines with a positive quantity, so removed items drop
            // out.
            orderx["OrderDetails"] = string.Join(", ", resAg.Values.Where(v => v.qty > 0).Select(v => $"{v.qty}×{v.name}"));
            JArray hist = orderx["History"] as JArray ?? new JArray();
            // An undo that puts back the lines an edit voided is recorded as a restore, not as a new edit.
            hist.Add(new JObject { ["mode"] = restoringAfterVoid ? "PWA:Restored" : "PWA:Edited", ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["user"] = actorId, ["UserName"] = actorName });
            orderx["History"] = hist;
            moreObj["Orderx"] = orderx;

            // Rows already marked 'delete1'/'delete' are left untouched by the edit.
            await ExecAsync(
                $"DELETE FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete'); " +
                $"INSERT INTO `orders` (`slno`,`ItemID`,`Item`,`Qty`,`Price`,`Vat`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`moredetails`,`cusstate`,`CGST`,`SGST`,`IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`) VALUES " +
                $"{string.Join(", ", vals)}; " +
                $"UPDATE `moredetails` SET `MoreDetails`='{Es(moreObj.ToString(Newtonsoft.Json.Formatting.None))}' WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes};", true);

            // Cancelled items always print a cancel KOT and floor event; printNewKot only
            // suppresses output for added items. Rows that are only 'Edit' print nothing.
            if (anyNew && printNewKot) await EnqueuePrintAsync("KOTNew", invoiceNo);
            if (anyCancel) await EnqueuePrintAsync("KOTCancel", invoiceNo);
            if (anyNew && printNewKot || anyCancel) await PwaApiServer.EnqueueMasterKotAsync(invoiceNo, "Order");
            if (anyNew && printNewKot || anyCancel) await PwaApiServer.EnqueueOrderTypeKotCopiesAsync(invoiceNo);
            if (anyNew && printNewKot) await PwaApiServer.RaiseFloorEventAsync("running", "KOTNew", invoiceNo);
            if (anyCancel) await PwaApiServer.RaiseFloorEventAsync("running-delete", "KOTCancel", invoiceNo);
            // No event is raised when the feed is suppressed (preEdit is null) or when nothing was
            // added or removed.
            if (preEdit != null && (anyNew || anyCancel))
            {
                var beforeJson = new JArray(preEdit.Select(l => new JObject
                {
                    ["p"] = l.ProductId,
                    ["n"] = l.ProductName,
                    ["u"] = System.Math.Round(l.UnitPrice, 4),
                    ["q"] = l.Qty,
                    ["t"] = l.Notes,
                    ["c"] = l.Code,
                    ["a"] = new JArray(l.Addons.Select(a => new JObject { ["d"] = a.Item1, ["p"] = System.Math.Round(a.Item2, 4) }))
                }));
                string addNote = anyNew && anyCancel ? "items added and removed" : anyNew ? "items added" : "items removed";
                // The "now N item(s)" count is the number of cart lines before duplicates are
                // merged.
                await PwaApiServer.QueuePwaEventAsync(
                    PwaApiServer.OpEditItems, invoiceNo,
                    $"Running order changed · {invoiceNo}",
                    $"{addNote} · now {keptLines.Count} item(s) · by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}" + (anyNew && !printNewKot ? " · added items not sent to the kitchen" : ""),
                    new JObject { ["lines"] = beforeJson, ["unavailable"] = beforeJson.Count == 0 },
                    actorId, actorName);
            }
        }


        // Sets only the JSON status and appends a history entry; the order rows stay as they are.
        private static async Task SetOrderxStatus(string invoiceNo, string status, string actorId, string actorName)
        {
            // The entry is serialised and then escaped as a SQL literal. The CAST makes it append
            // as a JSON object rather than as a string.
            string entry = Es(Newtonsoft.Json.JsonConvert.SerializeObject(new { mode = "PWA:" + status, time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), user = actorId, UserName = actorName }));
            await ExecAsync(
                $"UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`, '$.Orderx.status', " +
                $"'{Es(status)}'), `MoreDetails`=JSON_ARRAY_APPEND(COALESCE(`MoreDetails`,'{{}}'), '$.Orderx.History', CAST('{entry}' AS JSON)) " +
                $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes};", true);
        }


        // ---------- order cancel ----------
        // Prints the kitchen void chit unless the order was still Open/Hold or already cancelled,
        // marks the rows with BillStatus 'Disable', writes a poslog entry and records the new status.
        private static async Task CancelOrderDb(string invoiceNo, string reason, string actorId, string actorName)
        {
            double amount = 0;
            // If the order has no rows, SUM gives NULL, the parse fails and the amount stays 0.
            double.TryParse((await ScalarAsync($"SELECT SUM(`GTotal`) FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete');")), out amount);

            string? priorStatus = await ScalarAsync(
                $"SELECT `MoreDetails`->>'$.Orderx.status' FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {PwaApiServer.OrderModes} ORDER BY `id` DESC LIMIT 1;");
            // Open, Hold and Cancelled skip the void chit, master KOT and floor event. A missing
            // status (null) does print.
            if (priorStatus != "Open" && priorStatus != "Hold" && priorStatus != "Cancelled")
            {
                await PwaApiServer.EnqueuePrintAsync("KOTVoid", invoiceNo);
                await PwaApiServer.EnqueueMasterKotAsync(invoiceNo, "OrderCancel");
                await PwaApiServer.RaiseFloorEventAsync("cancelled", "KOTVoid", invoiceNo);
            }

            // BillStatus is read before it is overwritten, so the event can carry the previous
            // value.
            string? priorBillStatus = await ScalarAsync(
                $"SELECT `BillStatus` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' LIMIT 1;");
            await ExecAsync(
                $"UPDATE `orders` SET `BillStatus`='Disable' WHERE `InvoiceNo`='{Es(invoiceNo)}'; " +
                $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('Order Cancel','{Es(invoiceNo)} amount : {amount} ({Es(reason)}) by {Es(actorName)}','{DateTime.Now:yyyy-MM-dd}');", true);
            // The status is set only after the rows are disabled and the poslog is written, and
            // the event is queued last.
            await PwaApiServer.SetOrderxStatus(invoiceNo, "Cancelled", actorId, actorName);
            await PwaApiServer.QueuePwaEventAsync(
                PwaApiServer.OpCancelOrder, invoiceNo,
                $"Order cancelled · {invoiceNo}",
                $"{Math.Round(amount, 2):0.00}{(string.IsNullOrWhiteSpace(reason) ? "" : " · " + reason)} · by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
                new JObject { ["prevStatus"] = priorStatus, ["prevBillStatus"] = priorBillStatus },
                actorId, actorName);
        }

    /// <summary>The counter's pay-later edit save — <see cref="PayLaterEditHandler"/>.</summary>
    private static async Task<(int Status, string Json)> PayLaterEditEndpoint(string billId, string body, string actorId, string actorName)
    {
        string invoiceNo = await PayLaterSaleAsync(billId);
        if (invoiceNo.Length == 0)
            return Err(404, "This bill is no longer on credit — it was settled or cancelled.");
        JToken? payLater = JObject.FromObject(await PermissionsForAsync("user-" + actorId))["payLater"];
        if (payLater == null || !payLater.Value<bool>())
            return Err(403, "Changing a pay-later bill needs the Pay Later permission.");

        JArray items;
        try { items = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body)["items"] as JArray ?? new JArray(); }
        catch { return Err(400, "Unreadable item list"); }
        var existing = await QueryAsync(
            "SELECT `id`,`ItemID`,`code`,`Item`,`Qty`,`GTotal` FROM `sales_items` " +
            $"WHERE `InvoiceNo`='{Es(invoiceNo)}' AND `BillStatus`!='Disable' AND `Ref`='';",
            r => new
            {
                Id = S(r, "id"),
                Uid = S(r, "ItemID"),
                Code = S(r, "code"),
                Name = S(r, "Item"),
                Qty = D(r, "Qty"),
                GTotal = D(r, "GTotal"),
            });
        var byLineId = existing.ToDictionary(x => "line-" + x.Id);
        var lines = new List<PayLaterEditLine>();
        var novel = new JArray();
        foreach (var item in items.OfType<JObject>())
        {
            string id = (string?)item["id"] ?? "";
            double qty = (double?)item["qty"] ?? 0;
            if (qty <= 0) continue;
            if (byLineId.TryGetValue(id, out var kept))
            {
                lines.Add(new PayLaterEditLine
                {
                    Uid = kept.Uid,
                    Code = kept.Code,
                    Name = kept.Name,
                    Qty = qty,
                    Existing = true,
                });
            }
            else novel.Add(item);
        }

        // genuinely new lines are resolved like a fresh add
        var newLines = LinesFromPayload(novel);
        await ResolveLineItemsAsync(newLines);
        lines.AddRange(newLines.Select(n => new PayLaterEditLine
        {
            Uid = n.ProductId,
            Code = n.Code,
            Name = n.ProductName,
            Qty = n.Qty,
            UnitPriceIncTax = n.UnitPrice,
            Notes = n.Notes,
        }));
        if (lines.Count == 0)
            return Err(409, "A bill must keep at least one item — cancel it on PelbeVan instead of removing everything.");

        // credit limit — current due, less the old total, plus the new total
        (double? limit, double due) = await CreditOfAsync(await OrderCustomerAsync(invoiceNo, "sales_items"));
        if (limit != null)
        {
            // Reference price for a KEPT line = what that same line already cost;
            // new lines use their resolved price.
            var unitByKey = new Dictionary<(string Uid, string Code, string Name), double>();
            foreach (var x in existing)
                unitByKey[(x.Uid, x.Code, x.Name)] = x.Qty > 0 ? x.GTotal / x.Qty : 0;
            double oldTotal = existing.Sum(x => x.GTotal), newTotal =
                lines.Sum(l => l.Qty * (l.Existing && unitByKey.TryGetValue(
                    (l.Uid, l.Code, l.Name), out double u) ? u : l.UnitPriceIncTax));
            if (Math.Round(due - oldTotal + newTotal, 2) > limit.Value + 0.005)
                return Err(409, $"Credit limit exceeded — this change would take the customer past their limit of {limit.Value:0.##}.");
        }

        if (PayLaterEditHandler == null)
            return Err(501, "Billing runs on the PelbeVan counter PC — open PelbeVan there and try again.");
        string? editErr;
        try { editErr = await PayLaterEditHandler(invoiceNo, lines); }
        catch (Exception ex) { return Err(409, ex.Message); }
        if (!string.IsNullOrEmpty(editErr)) return Err(409, editErr);
        try
        {
            string who = string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName;
            await ExecAsync($"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Pay Later Edited'," +
                $"'{Es(invoiceNo)} by {Es(who)} : {lines.Count} line(s)','{DateTime.Now:yyyy-MM-dd HH:mm:ss}');", true);
        }
        catch { /* a missed audit row never fails the save */ }
        return await Bills(invoiceNo);
    }


    // ---------------------------------------------------------------- pay-later bills ---

    /// <summary>
    /// The bill number when this id is an open pay-later bill (not disabled); empty otherwise.
    /// </summary>
    private static async Task<string> PayLaterSaleAsync(string billId)
    {
        string id = (await ScalarAsync(
            "SELECT `InvoiceNo` FROM `sales_items` WHERE " +
            $"`InvoiceNo`='{Es(billId)}' AND `invoicetype`='PayLater' AND `BillStatus`!='Disable' LIMIT 1;") ?? "").Trim();
        return id;
    }


    /// <summary>The payment methods a pay-later bill may settle with — the customer's methods
    /// minus 'due', with plain cash the floor so the list is never empty.</summary>
    private static async Task<List<string>> PayLaterSettleMethodsAsync(string cosId)
    {
        List<string> methods = await BillMethodsForCustomerAsync(cosId);
        methods.Remove("due");
        if (methods.Count == 0) methods.Add(BillActionCash);
        return methods;
    }


    /// <summary>
    /// Settles a pay-later bill from the app through <see cref="PayLaterSettleHandler"/>,
    /// after the payment permission, the offered methods and the payment details are checked.
    /// </summary>
    private static async Task<(int Status, string Json)> SettlePayLaterAsync(
        string invoiceNo, string actorId, string actorName, string body)
    {
        string chosen = "";
        bool print = false;
        BillPaymentDetails? payment = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                var v = JObject.Parse(body);
                chosen = ((string?)v["method"] ?? "").ToLowerInvariant();
                print = (bool?)v["print"] ?? false;
                payment = ParseBillPayment(v, chosen);
            }
            catch { }
        }
        if (chosen.Length == 0)
            return Err(409, "Pick how this bill was paid.");
        if (!await CanTakePaymentAsync(actorId))
            return Err(403, "Settling a bill needs the Payment permission — ask a staff member who can take payment.");
        // Server-side the SAME gate the screen was built from.
        string customerId = await OrderCustomerAsync(invoiceNo, "sales_items");
        if (!(await PayLaterSettleMethodsAsync(customerId)).Contains(chosen))
            return Err(409, "'" + chosen + "' is not available for this bill — reopen it and pick again.");
        if (chosen == "part" && (payment?.UsePartDue ?? false))
            return Err(409, "This bill is already on credit — collect the full amount to settle it.");
        string? partErr = await ValidateBillPaymentAsync(invoiceNo, chosen, payment, "sales_items");
        if (partErr != null) return Err(409, partErr);
        if (PayLaterSettleHandler == null)
            return Err(501, "Billing runs on the PelbeVan counter PC — open PelbeVan there and try again.");
        string? sErr;
        try { sErr = await PayLaterSettleHandler(invoiceNo, chosen, print, payment); }
        catch (Exception ex) { return Err(409, ex.Message); }
        if (!string.IsNullOrEmpty(sErr)) return Err(409, sErr);
        // verify it actually left the credit list
        if ((await PayLaterSaleAsync(invoiceNo)).Length > 0)
            return Err(409, "The bill could not be settled — check the message on the PelbeVan counter PC.");
        await OfferDeviceBillAsync("invoice");
        await QueuePwaEventAsync(OpBillPaidLater, invoiceNo,
            $"Pay-later bill settled ({chosen}{(print ? ", printed" : "")}) · {invoiceNo}",
            $"Settled from the PWA by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
            new JObject { ["unavailable"] = true }, actorId, actorName);
        return Ok(new
        {
            billId = invoiceNo,
            billNo = "BILL-" + invoiceNo,
            orderId = invoiceNo,
            orderNo = "ORD-" + invoiceNo,
            items = Array.Empty<object>(),
            subtotal = 0,
            tax = 0,
            discount = 0,
            round = 0,
            grandTotal = 0,
            status = "Settled",
            tendered = Array.Empty<object>(),
            createdAt = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
        });
    }


    /// <summary>
    /// Bills an order. An id that is no open order but an open pay-later bill is settled
    /// instead. With a chosen method the order is billed through <see cref="BillActionHandler"/>
    /// after the permission, method, payment and credit checks; without one the order is
    /// marked BillRequested and left waiting for confirmation at the counter.
    /// </summary>
    private static async Task<(int Status, string Json)> BillFromOrder(
        string orderId, string actorId = "", string actorName = "", string body = "")
    {
        string invoiceNo = await ResolveOrderInvoice(orderId);
        if (string.IsNullOrEmpty(invoiceNo))
        {
            // not an open order → maybe an open pay-later bill with this id
            string credit = await PayLaterSaleAsync(orderId);
            if (credit.Length == 0)
                return Err(404, "Order '" + orderId + "' not found");
            return await SettlePayLaterAsync(credit, actorId, actorName, body);
        }
        string chosen = "";
        bool print = false;
        bool? kot = null;                 // null = the server's printing settings decide
        BillPaymentDetails? payment = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                var v = JObject.Parse(body);
                chosen = ((string?)v["method"] ?? "").ToLowerInvariant();
                print = (bool?)v["print"] ?? false;
                kot = (bool?)v["kot"];
                payment = ParseBillPayment(v, chosen);
            }
            catch { }
        }
        if (!string.IsNullOrEmpty(chosen))
        {
            // Without the Payment permission any method other than pay-later becomes 'due'.
            bool canPay = chosen == BillActionPayLater || await CanTakePaymentAsync(actorId);
            if (!canPay) { chosen = "due"; payment = null; }
            // Server-side the SAME gate the screen was built from.
            List<string> offered = await BillMethodsForAsync(invoiceNo);
            if (canPay && chosen != BillActionPayLater && !offered.Contains(chosen))
                return Err(409, "'" + chosen + "' is not available for this order — reopen the bill and pick again.");
            string? payErr = await ValidateBillPaymentAsync(invoiceNo, chosen, payment, "orders");
            if (payErr != null) return Err(409, payErr);
            // 'Due' (and the 'part' remainder) lands on a customer's credit.
            double dueAmount = chosen switch
            {
                "due" => await OrderTotalAsync(invoiceNo, "orders"),
                "part" when payment?.UsePartDue ?? false => Math.Max(0, Math.Round(
                    await OrderTotalAsync(invoiceNo, "orders") - payment.LinesTotal, 2)),
                _ => 0,
            };
            if (chosen == "due" && (await OrderCustomerAsync(invoiceNo, "orders")).Length == 0)
                return Err(409, "A due bill needs a customer on the order — add one, or ask a staff member who can take payment.");
            // the credit-limit rules gate it BEFORE anything is billed or printed
            string? dueErr = await CreditProblemAsync(await OrderCustomerAsync(invoiceNo, "orders"), dueAmount);
            if (dueErr != null) return Err(409, dueErr);
            if (BillActionHandler == null)
                return Err(501, "Billing runs on the PelbeVan counter PC — open PelbeVan there and try again.");
            string? handlerErr;
            try { handlerErr = await BillActionHandler(invoiceNo, chosen, print, kot, payment); }
            catch (Exception ex) { return Err(409, ex.Message); }
            if (!string.IsNullOrEmpty(handlerErr)) return Err(409, handlerErr);
            await OfferDeviceBillAsync(chosen == BillActionPayLater ? BillActionPayLater : "invoice");
            await QueuePwaEventAsync(OpBillPaidLater, invoiceNo,
                $"Billed ({chosen}{(print ? ", printed" : "")}{(kot == true ? ", with KOT" : "")}) · {invoiceNo}",
                $"Settled from the PWA by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
                new JObject { ["unavailable"] = true }, actorId, actorName);
            return Ok(new
            {
                billId = invoiceNo,
                billNo = "BILL-" + invoiceNo,
                orderId = invoiceNo,
                orderNo = "ORD-" + invoiceNo,
                items = Array.Empty<object>(),
                subtotal = 0,
                tax = 0,
                discount = 0,
                round = 0,
                grandTotal = 0,
                status = chosen == BillActionPayLater ? "Credit" : "Settled",
                tendered = Array.Empty<object>(),
                createdAt = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            });
        }
        // Park for confirmation AT the counter instead.
        string prevStatus = await ScalarAsync(OrderxStatusOf(invoiceNo));
        await ExecAsync(
            "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`, '$.Orderx.status', 'BillRequested') " +
            $"WHERE `Table`='orders' AND `RefNo`='{Es(invoiceNo)}' AND `mode` IN {OrderModes};", true);
        var (status, ordJson) = await Orders(invoiceNo);
        if (status != 200) return (status, ordJson);
        var order = JObject.Parse(ordJson);
        // the waiting marker is attributed to whoever asked
        await QueuePwaEventAsync(OpBillRequest, invoiceNo,
            "Bill requested · " + ((string?)order["tableName"] ?? invoiceNo),
            $"{(double?)order["total"] ?? 0:0.00} · by {(string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName)}",
            new JObject { ["prevStatus"] = string.IsNullOrEmpty(prevStatus) ? "Served" : prevStatus },
            actorId, actorName);
        return Ok(new
        {
            billId = invoiceNo,
            billNo = "BILL-" + invoiceNo,
            orderId = invoiceNo,
            orderNo = "ORD-" + invoiceNo,
            tableId = (string?)order["tableId"],
            tableName = (string?)order["tableName"],
            floorName = (string?)order["floorName"],
            customerId = (string?)order["customerId"],
            items = order["items"],
            subtotal = (double?)order["subtotal"] ?? 0,
            tax = (double?)order["tax"] ?? 0,
            discount = 0,
            round = 0,
            grandTotal = (double?)order["total"] ?? 0,
            status = "Open",      // awaiting confirmation at the counter
            tendered = Array.Empty<object>(),
            createdAt = (string?)order["createdAt"],
        });
    }


    // ================================================================
    // Tables & reservations
    // ================================================================

    /// <summary>Reservation envelope; null when there is no reservation.</summary>
    private static object? ReservationDto(TableReservation? r)
    {
        if (r == null) return null;
        return new
        {
            id = r.Id,
            bookingNo = r.BookingNo,
            tokenNo = r.TokenDisplay,
            customerName = r.CustomerName,
            customerPhone = r.CustomerPhone,
            customerId = r.CustomerId,
            guests = r.Guests,
            status = r.Status,
            remarks = r.Remarks,
            from = r.Start.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            to = r.End.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            runningNow = r.RunningNow,
            isSeated = r.IsSeated,
        };
    }


    /// <summary>A table's service envelope for the floor plan: null when the table has no
    /// service state set.</summary>
    private static object? ServiceDto(IReadOnlyDictionary<string, TableServiceState> map, string tableKey)
    {
        if (!map.TryGetValue(tableKey, out TableServiceState? s) || !s.IsSet) return null;
        return new
        {
            status = s.Status,
            since = s.Since?.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            by = s.By,
            byName = s.ByName,
            note = s.Note,
        };
    }


    /// <summary>Table service action — {action, note?, customerName?, customerId?, phone?,
    /// remarks?}. Applied with the caller's table powers; a refusal answers 403. Returns the
    /// table's fresh floor-plan envelope.</summary>
    private static async Task<(int Status, string Json)> TableServiceEndpoint(string tableId, string body, string actorId, string actorName)
    {
        var v = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        string action = ((string?)v["action"] ?? "").Trim();
        string note = (string?)v["note"] ?? "";
        if (string.IsNullOrEmpty(action)) return Err(400, "An action is required");

        var booking = new BookingInput                        // reserve only
        {
            CustomerName = (string?)v["customerName"] ?? "",
            CustomerId = (string?)v["customerId"] ?? "",
            CustomerPhone = (string?)v["phone"] ?? "",
            Remarks = (string?)v["remarks"] ?? "",
        };
        TableServicePowers powers = await TablePowersForAsync("user-" + actorId);
        (_, string? err) = await TableServiceHelper.ApplyAsync(tableId, action, powers, actorId, actorName, note, booking);
        if (err != null) return Err(403, err);

        (int status, string json) = await FloorPlan();        // read-back: the table's fresh envelope
        if (status != 200) return (status, json);
        var tables = JObject.Parse(json)["tables"] as JArray;
        var row = tables?.OfType<JObject>().FirstOrDefault(t => (string?)t["id"] == tableId);
        if (row == null) return Err(404, "Table '" + tableId + "' not found");
        return (200, row.ToString(Newtonsoft.Json.Formatting.None));
    }


    /// <summary>The table's service history, capped at 50 entries.</summary>
    private static async Task<(int Status, string Json)> TableServiceHistoryEndpoint(string tableId)
    {
        var rows = await TableServiceHelper.LoadHistoryAsync(tableId, 50);
        return Ok(rows.Select(e => new
        {
            time = (string?)e["time"] ?? "",
            status = (string?)e["status"] ?? "",
            action = (string?)e["action"] ?? "",
            from = (string?)e["from"] ?? "",
            user = (string?)e["user"] ?? "",
            userName = (string?)e["UserName"] ?? "",
            note = (string?)e["note"] ?? "",
        }));
    }


    /// <summary>Table status change — {status, from?, guests?, customerName?, customerId?,
    /// phone?, notes?}. "Reserved" books the table, "Available" releases its booking,
    /// "Occupied" checks it in. Returns the fresh table for patch-in-place.</summary>
    private static async Task<(int Status, string Json)> TableStatusEndpoint(string tableId, string body)
    {
        var v = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        string status = (string?)v["status"] ?? "";

        int colon = tableId.IndexOf(':');
        if (colon <= 0 || colon == tableId.Length - 1)
            return Err(400, "'" + tableId + "' is not a valid table id");
        string floor = tableId.Substring(0, colon), table = tableId.Substring(colon + 1);

        if (status == "Reserved")
        {
            DateTime? from = null;
            if (DateTime.TryParse((string?)v["from"], out DateTime parsed)) from = parsed;
            (bool ok, string? err, _) = await TableReservationHelper.ReserveAsync(floor, table,
                (string?)v["customerName"] ?? "", from, (int?)v["guests"] ?? 0,
                (string?)v["phone"] ?? "", (string?)v["customerId"] ?? "",
                (string?)v["notes"] ?? "", false);
            if (!ok) return Err(409, err!);
        }
        else if (status == "Available")
        {
            (bool ok, string? err) = await TableReservationHelper.ReleaseAsync(floor, table, "");
            if (!ok) return Err(409, err!);
        }
        else if (status == "Occupied")
        {
            await TableReservationHelper.CheckInAsync(floor, table, "");
        }

        (int s, string json) = await FloorPlan();
        if (s != 200) return (s, json);
        var tables = JObject.Parse(json)["tables"] as JArray;
        var row = tables?.OfType<JObject>().FirstOrDefault(t => (string?)t["id"] == tableId);
        if (row == null) return Err(404, "Table '" + tableId + "' not found");
        return (200, row.ToString(Newtonsoft.Json.Formatting.None));
    }


    /// <summary>Sync push — applies the queued order, bill and customer changes one by one
    /// and reports per-item results; other entities are rejected.</summary>
    private static async Task<(int Status, string Json)> SyncPush(string body, string actorId, string actorName)
    {
        var v = JObject.Parse(body);
        var items = v["items"] as JArray ?? new JArray();
        var accepted = new List<string>();
        var rejected = new List<object>();
        bool mayOrder = (await TablePowersForAsync("user-" + actorId)).TakeOrders;
        foreach (var item in items.OfType<JObject>())
        {
            string id = (string?)item["id"] ?? "";
            string entity = (string?)item["entity"] ?? "";
            string op = (string?)item["operation"] ?? "";
            var payload = item["payload"] as JObject ?? new JObject();
            try
            {
                switch (entity)
                {
                    case "order":
                        if (!mayOrder)
                            throw new InvalidOperationException("You don't have permission to take orders.");
                        await ApplyOrderPush(op, payload, actorId, actorName);
                        accepted.Add(id);
                        break;
                    case "bill":
                    {
                        // only 'create' is accepted; it bills through BillFromOrder
                        if (op == "create")
                        {
                            string orderId = (string?)payload["orderId"] ?? "";
                            if (!string.IsNullOrEmpty(orderId))
                                await BillFromOrder(orderId, actorId, actorName);
                            accepted.Add(id);
                        }
                        else
                            rejected.Add(new { id, message = "Settlement is done at the PelbeVan desktop cashier (payments + accounting)." });
                        break;
                    }
                    case "customer":
                        await ApplyCustomerPush(op, payload);
                        accepted.Add(id);
                        break;
                    default:
                        rejected.Add(new { id, message = "'" + entity + "' changes are not accepted from the PWA — use PelbeVan desktop." });
                        break;
                }
            }
            catch (Exception ex) { rejected.Add(new { id, message = ex.Message }); }
        }
        return Ok(new { accepted, rejected, remote = Array.Empty<object>() });   // always empty
    }

    private static async Task ApplyOrderPush(string operation, JObject payload, string actorId, string actorName)
    {
        string localId = (string)payload["id"] ?? "";
        var lines = LinesFromPayload(payload["items"] as JArray);
        string status = (string)payload["status"] ?? "Preparing";
        var invoiceNo = await ResolveOrderInvoice(localId);
        // This branch also runs for an update whose order the server cannot find, so an edit to an
        // order that never reached the server is inserted whole instead of being lost.
        if (operation == "create" || string.IsNullOrEmpty(invoiceNo))
        {
            // Already applied (e.g. the app replayed this push because its reply was lost)? Never
            // double-insert — the rows are there, we're done
            if (!string.IsNullOrEmpty(invoiceNo))
                return;
            if (lines.Count == 0)
                throw new InvalidOperationException("Order has no items");

            // Resolve the order type once; the floor-scope check and the INSERT below
            // must both agree on it
            var dineInType = (string)payload["dineInType"];
            // A blank dineInType falls back to type, then to DineIn.
            if (string.IsNullOrWhiteSpace(dineInType))
                dineInType = (string)payload["type"] ?? "DineIn";

            // Refuse an order seated at a table outside this terminal's floor plan
            var tableRefusal = TableOutOfScopeMessage(dineInType, (string)payload["tableId"] ?? "");
            if (tableRefusal != null)
                throw new InvalidOperationException(tableRefusal);
            await InsertOrderRows(lines, localId, (string)payload["tableId"] ?? "",
                dineInType,
                (string)payload["customerId"] ?? "", (string)payload["customerName"] ?? "",
                // A cancelled order the app never managed to push arrives whole — there are no
                // rows to cancel, so it is stored as a preparing order
                status == "Cancelled" ? "Preparing" : MapPwaStatusToOrderx(status),
                (string)payload["notes"] ?? "", actorId, actorName,
                payload["manualDiscount"]?.Value<double?>() ?? payload["discount"]?.Value<double?>() ?? 0,
                "PelbeVan PWA");
            return;
        }
        // Existing order — a cancellation is terminal
        if (status == "Cancelled")
        {
            // A cancellation returns before line reconciliation, so any lines sent with it are
            // ignored.
            await CancelOrderDb(invoiceNo, "Cancelled from PWA", actorId, actorName);
            return;
        }
        // Lines added, removed or re-quantified on the device are reconciled here, and only
        // when the device's line set differs from the server's rows
        var orderRows = await QueryAsync($"SELECT `ItemID`,{LineNoteSql("")} AS LineNote,SUM(`Qty`) AS q FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') GROUP BY `ItemID`,LineNote;",
            r => new KeyValuePair<string, double>(S(r, "ItemID") + "\x01" + S(r, "LineNote"), Math.Round(D(r, "q"), 2)));
        var serverMap = new Dictionary<string, double>();
        foreach (var kv in orderRows)
            serverMap[kv.Key] = kv.Value;
        var incoming = new Dictionary<string, double>();
        foreach (var l in lines)
        {
            // The key joins product id and line note with \x01, exactly as the server-side map is
            // keyed, so one product with two different notes counts as two lines.
            var k = l.ProductId + "\x01" + l.Notes;
            // Quantities are rounded to two decimals and summed per key, matching SUM(`Qty`)
            // rounded the same way; lines of 1 and 0.5 of the same product and note compare as
            // 1.5.
            incoming[k] = (incoming.TryGetValue(k, out var v) ? v : 0) + Math.Round(l.Qty, 2);
        }
        // An empty line set never reaches the edit, so a status-only push cannot wipe the order.
        // The count test catches server lines the device dropped, and the 0.001 tolerance absorbs
        // leftover float noise.
        if (lines.Count > 0 &&
            (serverMap.Count != incoming.Count || incoming.Any(kv => !serverMap.TryGetValue(kv.Key, out var have)
                                                                     || Math.Abs(have - kv.Value) > 0.001)))
        {
            // A refused line edit does not block the status change below; the status is applied
            // either way.
            try
            {
                await EditOrderDeltaCore(invoiceNo, lines, actorId, actorName, true);
            }
            catch (InvalidOperationException)
            {
            }
        }
        await SetOrderxStatusAndFireKot(invoiceNo, MapPwaStatusToOrderx(status), actorId, actorName);
    }


    /// <summary>
    /// Any status not listed, including null, maps to Preparing.
    /// </summary>
    private static string MapPwaStatusToOrderx(string pwaStatus) => pwaStatus switch
    {
        "Open" => "Open",
        "Placed" => "Placed",
        "Suspended" => "Hold",
        "Cooking" => "Cooking",
        "Ready" => "Ready",
        "Served" => "Served",
        _ => "Preparing",
    };


    private static async Task ApplyCustomerPush(string operation, JObject payload)
    {
        string id = (string)payload["id"] ?? "";
        if (string.IsNullOrEmpty(id))
            throw new InvalidOperationException("Customer id missing");
        if (operation == "delete")
        {
            // Match the POS customer screen: soft-disable only; transactions stay attached.
            await ExecAsync($"UPDATE `customer` SET `status`='Disabled' WHERE `id`='{Es(id)}';", true);
            return;
        }
        string name = (string)payload["name"] ?? "", phone = (string)payload["phone"] ?? "",
            address = (string)payload["address"] ?? "", gst = (string)payload["gstNumber"] ?? "";
        // A missing or null loyaltyPoints stores 0.
        double points = (double?)payload["loyaltyPoints"] ?? 0;
        // Upsert keyed on id: insert when the row is absent, otherwise update.
        bool exists = !string.IsNullOrEmpty(await ScalarAsync($"SELECT `id` FROM `customer` WHERE `id`='{Es(id)}' LIMIT 1;"));
        if (!exists)
        {
            // A new customer starts Active, with zero opening and credit, today as DueDate and
            // openingDate, and an empty JSON object in moredetails.
            await ExecAsync("INSERT INTO `customer` (`id`,`Name`,`MobNo`,`UID`,`address`,`place`,`DueDate`,`state`,`statecode`,`GSTIN`,`group`,`opening`,`openingDate`,`code`,`Credit`,`Giftcard`,`status`,`Point`,`moredetails`) VALUES " +
                            $"('{Es(id)}','{Es(name)}','{Es(phone)}','','{Es(address)}','','{DateTime.Now:yyyy-MM-dd}','','','{Es(gst)}','','0','{DateTime.Now:yyyy-MM-dd}','','0','','Active','{points}','{{}}');", true);
        }
        else
        {
            // Only the pushed fields are overwritten. Status, credit and opening keep their server
            // values, so a disabled customer stays disabled.
            await ExecAsync($"UPDATE `customer` SET `Name`='{Es(name)}', `MobNo`='{Es(phone)}', `address`='{Es(address)}', " +
                            $"`GSTIN`='{Es(gst)}', `Point`='{points}' WHERE `id`='{Es(id)}';", true);
        }
    }


    private static async Task<(int, string)> SyncPull()
    {
        var (_, menuJson) = await Menu();
        var (_, floorJson) = await FloorPlan();
        var (_, customersJson) = await Customers(null);
        var (_, ordersJson) = await Orders(null);
        var (_, billsJson) = await Bills(null);
        // UTC to the second, as yyyy-MM-ddTHH:mm:ssZ.
        string serverTime = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        // Each part is already serialized JSON and is spliced in as a raw value. Notifications are
        // always an empty list.
        return (200, "{\"menu\":" + menuJson +
                     ",\"floorPlan\":" + floorJson +
                     ",\"customers\":" + customersJson +
                     ",\"orders\":" + ordersJson +
                     ",\"bills\":" + billsJson +
                     ",\"notifications\":[],\"serverTime\":\"" + serverTime + "\"}");
    }


    /// <summary>HMAC-signed bearer for a paired kiosk. Stateless on purpose — verifying
    /// one costs only a SHA-256.</summary>
    private static string IssueKioskToken(string userId, string name, string mode, string tableRef,
        int loginId, int branchId)
    {
        // exp is in Unix milliseconds, the same unit as tokenExpiresAt in the pairing reply.
        long exp = DateTimeOffset.UtcNow.Add(KioskTokenLife).ToUnixTimeMilliseconds();
        var claims = JsonConvert.SerializeObject(new
        {
            sub = userId, name, role = "Kiosk", scope = "k", exp,
            kmode = mode, table = tableRef, lid = loginId, bid = branchId,
        });
        // Token shape is base64(JSON claims) + "." + uppercase hex HMAC-SHA256, 64 characters. The
        // MAC covers the base64 text, not the raw JSON, so the payload must be hashed exactly as
        // received.
        string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(claims));
        using var mac = new HMACSHA256(TokenKey);
        string sig = Convert.ToHexString(mac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload)));
        return payload + "." + sig;
    }


    private static async Task<(int, string)> KioskHandleAsync(string method, string path, string[] seg,
        string query, string body, string bearer)
    {
        // Pairing, the table list and the printer list take a manager's token, so they are routed
        // before the kiosk token check.
        if (method == "POST" && path == "/v1/kiosk/pair") return await KioskPair(body, bearer);
        if (method == "GET" && path == "/v1/kiosk/tables") return await KioskTables(bearer, query);
        // Kiosk printers — the printer list and slip printing also accept a manager's token
        if (method == "GET" && path == "/v1/kiosk/printers") return await KioskPrinters(bearer);
        // With a manager token, printing is decided here, including any refusal. Any other bearer
        // falls through to the kiosk route further down.
        if (method == "POST" && path == "/v1/kiosk/print" && ValidateToken(bearer, "a") != null)
        {
            var (_, pErr) = await KioskManagerAsync(bearer);
            return pErr ?? await KioskPrint(body);
        }

        var claims = ValidateToken(bearer, "k");
        if (claims is null) return Err(401, "This kiosk is not paired — ask a manager to set it up.");
        // The "user-" prefix is stripped here. KioskOrderCreate adds it back before checking the
        // pairing staff's powers.
        var kiosk = new KioskIdentity(
            ((string)claims["sub"] ?? "").Replace("user-", ""),
            (string)claims["name"] ?? "Kiosk",
            (string)claims["kmode"] ?? KioskModeCounter,
            (string)claims[KioskModeTable] ?? "",
            TokenBranch(claims));
        var (eventUserId, eventLoginId) = await AuditIdentityAsync(claims);
        // These scopes stay in force until the handler returns, so every route below runs as the
        // pairing staff member at the kiosk's login.
        using var audit = PelbeVanAuditContext.Push(eventUserId, eventLoginId);
        using var reportScope = PelbeVanBranchScope.PushReport(-1, new[] { eventLoginId });
        using var rightsScope = PelbeVanBranchScope.PushRights(await RightsMapAsync(eventUserId));
        await PelbeVanBranchScope.EnsureWarmAsync("");
        if (method == "GET" && path == "/v1/kiosk/ping")
            return Ok(new
            {
                loggedIn = true, name = kiosk.Name, mode = kiosk.IsTable ? KioskModeTable : KioskModeCounter,
                tableRef = kiosk.TableRef, branchId = kiosk.BranchId,
                branchName = await KioskBranchNameAsync(kiosk.BranchId),
            });
        if (method == "GET" && path == "/v1/kiosk/menu")
            return await Menu();   // kiosks order from the menu, never the money
        if (method == "POST" && path == "/v1/kiosk/print")
            return await KioskPrint(body);
        // Only order creation needs the Sell right. Ping, menu and print still answer for a kiosk
        // whose staff member lost it.
        if (method == "POST" && path == "/v1/kiosk/orders" && !PelbeVanBranchScope.Can(OutletRight.Sell))
            return Err(403, "The staff member who paired this kiosk can no longer sell at this outlet — ask a manager to pair it again.");

        if (method == "POST" && path == "/v1/kiosk/orders")
            return await KioskOrderCreate(body, kiosk);

        // Table kiosks get the table, call and bill routes. Counter kiosks instead get GET
        // /v1/kiosk/orders/{invoice}, with the last segment percent-decoded.
        if (kiosk.IsTable)
        {
            if (method == "GET" && path == "/v1/kiosk/table") return await KioskTableState(kiosk);
            if (method == "POST" && path == "/v1/kiosk/calls") return await KioskCall(body, kiosk);
            if (method == "POST" && path == "/v1/kiosk/bill") return await KioskBillRequest(kiosk);
        }
        else if (method == "GET" && seg.Length == 4 && seg[1] == "kiosk" && seg[2] == "orders")
        {
            return await KioskOrderSummary(Uri.UnescapeDataString(seg[3]));
        }
        return Err(404, "Unknown endpoint " + path);
    }


    /// <summary>Manager token check plus the Take orders permission.</summary>
    private static async Task<(JObject? claims, (int, string)? err)> KioskManagerAsync(string bearer)
    {
        var claims = ValidateToken(bearer, "a");
        if (claims is null) return (null, Err(401, "Sign in as a manager to set up this kiosk."));
        string role = ((string)claims["role"]) ?? "";
        // Only these three roles may pair or manage kiosks. Any other role, or none, gets 403.
        if (role is not ("Admin" or "Manager" or "Cashier"))
            return (null, Err(403, "Only an admin, manager or cashier can set up a kiosk."));
        if (!(await TablePowersForAsync((string)claims["sub"] ?? "")).TakeOrders)
            return (null, Err(403, "This staff member does not have the Take orders permission."));
        return (claims, null);
    }


    private static async Task<(int, string)> KioskPair(string body, string bearer)
    {
        var (staff, err) = await KioskManagerAsync(bearer);
        if (staff is null) return err!.Value;
        var req = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        string name = ((string)req["name"] ?? "").Trim();
        if (name.Length == 0) name = "Kiosk";
        // Names are trimmed, blank becomes "Kiosk", and anything over 40 characters keeps its
        // first 40.
        if (name.Length > 40) name = name[..40];
        // Any mode other than the table mode becomes a counter kiosk.
        string mode = (string)req["mode"] == KioskModeTable ? KioskModeTable : KioskModeCounter;
        string tableRef = "", tableName = "";
        if (mode == KioskModeTable)
        {
            tableRef = ((string)req["tableId"] ?? "").Trim();
            if (!KioskTableRef.IsMatch(tableRef))
                return Err(400, "Choose the floor and the table, majlis, hut or seat this kiosk stands on.");
            var refusal = TableOutOfScopeMessage("DineIn", tableRef);
            if (refusal != null)
                return Err(409, refusal);
        }
        int loginId = await TokenLoginIdAsync(staff);
        var (branch, branchState, branchErr) = await ResolveBranchAsync(loginId, RequestedBranchId(req));
        if (branchErr is not null) return branchErr.Value;
        // With no branch resolved, the kiosk is bound to branch 1.
        int branchId = branch?.Id ?? 1;
        if (mode == KioskModeTable)
        {
            // Split at the first colon only: floor id before it, place id after it.
            var parts = tableRef.Split(':', 2);
            tableName = KioskPlaceName(await LoadFloorLabelsAsync(branchId), parts[0], parts[1]);
        }
        return Ok(new
        {
            name,
            mode,
            tableRef,
            tableName,
            manager = (string)staff["name"] ?? "",
            branchId,
            branchName = branch?.Name ?? "",
            branches = branchState.Allowed.Select(BranchDto).ToList(),
            kioskToken = IssueKioskToken((string)staff["sub"] ?? "", name, mode, tableRef, loginId, branchId),
            tokenExpiresAt = DateTimeOffset.UtcNow.Add(KioskTokenLife).ToUnixTimeMilliseconds(),
        });
    }


    private static async Task<string> KioskBranchNameAsync(int branchId)
    {
        // Any lookup failure yields an empty name, so ping never fails on it.
        try { return (await PelbeVanBranches.GetAsync(branchId, ConnString))?.Name ?? ""; }
        catch { return ""; }
    }


    // Kiosk direct printing: registered by a host that has printer drivers; while either is
    // unset, no printers are listed and kiosk slips cannot be printed directly
    public static Func<IReadOnlyList<string>>? KioskPrinterNamesProvider { get; set; }

    public static Func<string, byte[], int, double, Task>? KioskImagePrintHandler { get; set; }


    private static async Task<(int, string)> KioskPrinters(string bearer)
    {
        var (claims, err) = await KioskManagerAsync(bearer);
        if (claims is null) return err!.Value;
        var provider = KioskPrinterNamesProvider;
        // Listing needs both hooks, because a printer that cannot be printed to is of no use.
        if (provider is null || KioskImagePrintHandler is null)
            return Ok(new { supported = false, names = Array.Empty<string>() });
        // The provider is synchronous and is run off the request thread.
        var names = await Task.Run(() => provider());
        return Ok(new { supported = true, names });
    }


    private static async Task<(int, string)> KioskPrint(string body)
    {
        var handler = KioskImagePrintHandler;
        var provider = KioskPrinterNamesProvider;
        if (handler is null || provider is null)
            return Err(503, "This PelbeVan cannot print kiosk slips — update PelbeVan on the counter PC.");
        var req = JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        string printer = ((string)req["printer"] ?? "").Trim();
        string image = (string)req["image"] ?? "";
        // Copies are clamped to 1–3 and width to 40–120 mm, defaulting to 80; a request for 10
        // copies at 30 mm prints 3 at 40.
        int copies = Math.Clamp(req["copies"]?.Value<int?>() ?? 1, 1, 3);
        double widthMm = Math.Clamp(req["widthMm"]?.Value<double?>() ?? 80, 40, 120);
        if (printer.Length == 0) return Err(400, "Choose the kiosk's printer in its settings.");
        // Only a printer the PC actually has is ever handed to the driver,
        // so a bearer token can never name a file device
        var installed = await Task.Run(() => provider());
        if (!installed.Contains(printer, StringComparer.OrdinalIgnoreCase))
            return Err(404, "The printer \"" + printer + "\" is not installed on the PelbeVan PC.");
        // A data URL such as "data:image/png;base64,…" is decoded from after its comma. Bare
        // base64 is decoded whole.
        int comma = image.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? image.IndexOf(',') : -1;
        byte[] png;
        try { png = Convert.FromBase64String(comma >= 0 ? image[(comma + 1)..] : image); }
        catch (FormatException) { return Err(400, "The slip image is not valid."); }
        // Checks the opening bytes of the PNG signature and rejects anything shorter than the
        // signature.
        if (png.Length < 8 || png[0] != 0x89 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G')
            return Err(400, "The slip image is not a PNG.");
        try { await handler(printer, png, copies, widthMm); }
        catch (Exception e) { return Err(502, "The printer did not take the slip: " + e.Message); }
        return Ok(new { printed = true, printer });
    }


    private static string KioskPlaceName(FloorLabels labels, string floorId, string placeId)
    {
        string named = labels.TableNames(floorId, placeId) ?? placeId;
        var m = KioskSeatId.Match(placeId);
        // Only a place without its own label and matching KioskSeatId gets the generated "Seat …"
        // name.
        return named == placeId && m.Success ? "Seat " + m.Groups[1].Value + m.Groups[2].Value : named;
    }


    private static async Task<(int, string)> KioskTables(string bearer, string query)
    {
        var (claims, err) = await KioskManagerAsync(bearer);
        if (claims is null) return err!.Value;
        int branchId = TokenBranch(claims);
        // ?branchId= switches to another outlet the manager may use
        if (int.TryParse(GetQueryParam(query, "branchId"), out int wanted) && wanted > 0 && wanted != branchId)
        {
            var (branch, _, bErr) = await ResolveBranchAsync(await TokenLoginIdAsync(claims), wanted);
            if (bErr is not null) return bErr.Value;
            if (branch is not null) branchId = branch.Id;
        }
        string floor = await ScalarAsync(OutletFloors.SelectSql(OutletFloors.ModeFor(branchId)));
        JArray floors;
        // Malformed floor JSON lists no floors rather than failing.
        try { floors = JArray.Parse(string.IsNullOrWhiteSpace(floor) ? "[]" : floor); }
        catch { floors = new JArray(); }
        var labels = new FloorLabels(floor);
        var pos = PelbevanPref._orgRules?.POS;
        var result = new List<object>();
        int anon = 0;
        foreach (var f in floors.OfType<JObject>())
        {
            // Floors without an Id are numbered 1, 2, … among themselves.
            string floorId = f["Id"]?.ToString() ?? ((++anon).ToString());
            string floorName = (string)f["FloorName"] ?? "";
            if (string.IsNullOrWhiteSpace(floorName)) floorName = "Floor " + floorId;
            var groups = new List<object>();
            void Add(string kind, string title, IEnumerable<string> ids)
            {
                var list = labels.OrderedTables(floorId, kind, ids);
                if (list.Count > 0) groups.Add(new { kind, title, items = list });
            }
            // TableNo 3 yields T1, T2 and T3. A negative or missing count yields none.
            Add(KioskModeTable, "Tables", Enumerable.Range(1, Math.Max(0, (int?)f["TableNo"] ?? 0)).Select(i => "T" + i));
            Add("majlis", "Majlis", Enumerable.Range(1, Math.Max(0, (int?)f["MajlisNo"] ?? 0)).Select(i => "M" + i));
            Add("hut", "Huts", Enumerable.Range(1, Math.Max(0, (int?)f["HutNo"] ?? 0)).Select(i => "H" + i));
            foreach (var row in (f["rows"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string rowName = ((string?)row["nm"] ?? "").Trim();
                int rowNo = (int?)row["no"] ?? 0;
                // Rows without a name or with no seats are skipped. Seat ids are row name,
                // underscore, seat number.
                if (rowName.Length == 0 || rowNo <= 0) continue;
                Add("seat", "Seats · Row " + rowName, Enumerable.Range(1, rowNo).Select(i => $"{rowName}_{i}"));
            }
            // Floors with nothing to place a kiosk on are left out.
            if (groups.Count > 0) result.Add(new { floorId, floorName, groups });
        }
        return Ok(result);
    }


    private static async Task<(int, string)> KioskSettings()
    {
        var (_, settingsJson) = await Settings();
        var settings = JObject.Parse(settingsJson);
        var pos = PelbevanPref._orgRules?.POS;
        // With no org rules loaded, both order types stay enabled.
        settings["dineIn"] = pos?.TableOrder ?? true;
        settings["takeaway"] = pos?.TakeAwayOrder ?? true;
        return Ok(settings);
    }


    private static async Task<(int, string)> KioskOrderCreate(string body, KioskIdentity kiosk)
    {
        // Rechecked on every order, so withdrawing the pairing staff member's Take orders
        // permission stops the kiosk at once.
        if (!(await TablePowersForAsync("user-" + kiosk.ActorId)).TakeOrders)
            return Err(403, "This kiosk has been switched off — please order at the counter.");
        var req = JObject.Parse(body);
        string clientRef = ((string)req["clientRef"] ?? "").Trim();
        if (!KioskClientRef.IsMatch(clientRef)) return Err(400, "Order reference missing");
        // The prefixed reference is the idempotency key, so a repeat clientRef returns the first
        // order.
        string localId = "kiosk-" + clientRef;
        // A dropped reply gets one retry from the kiosk — never a second order
        var existing = await ResolveOrderInvoice(localId);
        if (!string.IsNullOrEmpty(existing))
            return await KioskOrderSummary(existing);
        var lines = LinesFromPayload(req["items"] as JArray);
        if (lines.Count == 0) return Err(400, "Your order is empty");
        // At most 100 lines, with no line over 99.
        if (lines.Count > 100 || lines.Any(l => l.Qty > 99))
            return Err(400, "That order is too large for the kiosk — please order with a member of staff.");
        string customer = ((string)req["customerName"] ?? "").Trim();
        if (customer.Length > 40) customer = customer[..40];
        // sendToKitchen false stores the order as Open instead of Preparing.
        bool sendToKitchen = (bool?)req["sendToKitchen"] ?? true;
        if (kiosk.IsTable)
            return await KioskTableRound(lines, clientRef, localId, customer, sendToKitchen, kiosk);
        // Anything other than exactly "Takeaway" is DineIn.
        string type = (string)req["type"] == "Takeaway" ? "Takeaway" : "DineIn";
        string typeLabel = type == "Takeaway" ? "Take away" : "Eat here";
        string notes = $"{KioskVia} · {kiosk.Name} · {typeLabel}"
                       + (customer.Length > 0 ? " · " + customer : "")
                       + " · pay at counter";
        // Counter orders carry no table, no customer id and no discount.
        var invoiceNo = await InsertOrderRows(lines, localId, "", type, "", customer,
            sendToKitchen ? "Preparing" : "Open", notes, kiosk.ActorId, kiosk.Name, 0, KioskVia);
        return await KioskOrderSummary(invoiceNo);
    }

    /// <summary>
    /// Kiosk "Save round" — `client_ref` is recorded in the order's
    /// KioskRounds list and is the server-side double-tap guard (a repeat
    /// returns the current state instead of writing twice).
    /// </summary>
    private static async Task<(int Code, string Json)> KioskTableRound(List<OrderWriteLine> lines, string clientRef, string viaRef, string customerName, bool sendToKitchen, KioskIdentity kiosk)
    {
        var invoiceNo = await KioskRunningOrderAsync(kiosk);
        if (!string.IsNullOrEmpty(invoiceNo))
        {
            // JSON_SEARCH returns a path only when this client_ref is already in KioskRounds. A
            // repeated tap then gets the current state and nothing is written.
            var already = await ScalarAsync("SELECT JSON_SEARCH(COALESCE(`MoreDetails`->'$.Orderx.KioskRounds', JSON_ARRAY()),'one','" + Es(clientRef) +
                "') " +
                "FROM `moredetails` WHERE `Table`='orders' AND `RefNo`='" + Es(invoiceNo) + "' AND `mode` IN " + OrderModes + " ORDER BY `id` DESC LIMIT 1;");
            if (!string.IsNullOrEmpty(already)) return await KioskTableState(kiosk);
            // EditOrderDeltaCore is given the order's full line list, so the stored lines are
            // loaded first and the round is added to them.
            var combined = await CaptureLinesAsync(invoiceNo);
            combined.AddRange(lines); // existing lines plus this round
            try { await EditOrderDeltaCore(invoiceNo, combined, kiosk.ActorId, kiosk.Name, sendToKitchen); }
            catch (InvalidOperationException) { invoiceNo = ""; } // bill closed since this page loaded → fresh running order
        }
        // Reached when there is no running order, and also when the edit above failed because the
        // bill was closed.
        if (string.IsNullOrEmpty(invoiceNo))
        {
            var scope = TableOutOfScopeMessage("DineIn", kiosk.TableRef);
            if (scope != null) return Err(409, scope);
            var kname = "PelbeVan Kiosk · " + kiosk.Name + (customerName.Length > 0 ? " · " + customerName : "");
            invoiceNo = await InsertOrderRows(lines, viaRef, kiosk.TableRef, "DineIn", "", customerName, sendToKitchen ? "Preparing" : "Open", kname, kiosk.ActorId, kiosk.Name, 0, KioskVia);
            // The table is marked Booked only when a new order is opened for it.
            await TableServiceHelper.SetAutomaticAsync(kiosk.TableRef, "Booked", kiosk.ActorId, kiosk.Name);
        }
        // Runs on both paths, so client_ref lands on whichever order took the round. KioskRoundAt
        // feeds last_round_at in the table state.
        await ExecAsync("UPDATE `moredetails` SET " +
            "`MoreDetails`=JSON_SET(`MoreDetails`," +
            "'$.Orderx.KioskRoundAt','" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "'," +
            "'$.Orderx.KioskRounds',JSON_ARRAY_APPEND(COALESCE(`MoreDetails`->'$.Orderx.KioskRounds', JSON_ARRAY()),'$','" + Es(clientRef) + "')) " +
            "WHERE `Table`='orders' AND `RefNo`='" + Es(invoiceNo) + "' AND `mode` IN " + OrderModes + ";", true);
        return await KioskTableState(kiosk);
    }


    // The table's latest open order that has not been converted to a bill yet.
    private static Task<string> KioskRunningOrderAsync(KioskIdentity kiosk) =>
        ScalarAsync("SELECT o.`InvoiceNo` FROM `orders` o LEFT OUTER JOIN `moredetails` m " +
            "ON o.`InvoiceNo`=m.`RefNo` AND o.`invoicetype`=m.`mode` AND m.`Table`='orders' " +
            "WHERE o.`BillStatus` != 'Disable' AND COALESCE(o.`refinvoice`,'') NOT IN ('delete1','delete') " +
            "AND COALESCE(o.`invoicetype`,'') <> 'Converted' " +
            "AND COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','')='" + Es(kiosk.Floor) + "' AND " +
            "JSON_SEARCH(COALESCE(m.`MoreDetails`->'$.Orderx.BookingTables', JSON_ARRAY()),'one','" +
            Es(kiosk.TableId) + "') IS NOT NULL " + (cs.PelbeVanBranchScope.And("o.`outlet_id`") ?? "") + " ORDER BY o.`id` DESC LIMIT 1;");


    // The table screen: the table, its running order and recent call slips.
    private static async Task<(int Code, string Json)> KioskTableState(KioskIdentity kiosk)
    {
        var labels = await LoadFloorLabelsAsync();
        object? order = null;
        var invoiceNo = await KioskRunningOrderAsync(kiosk);
        if (!string.IsNullOrEmpty(invoiceNo))
        {
            (int Code, string Json) got = await Orders(invoiceNo);
            if (got.Code == 200)
            {
                // DateParseHandling.None keeps createdAt as the stored string, so order_date and
                // the roundAt fallback pass through unchanged.
                var paper = JsonConvert.DeserializeObject<JObject>(got.Json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!;
                var signals = await QueryAsync("SELECT COALESCE(m.`MoreDetails`->>'$.Orderx.status','') AS St, COALESCE(m.`MoreDetails`->>'$.Orderx.KioskRoundAt','') AS RoundAt, " +
                    "(SELECT o.`invvid` FROM `orders` o WHERE o.`InvoiceNo`='" + Es(invoiceNo) + "' LIMIT 1) AS Kot " +
                    "FROM `moredetails` m WHERE m.`Table`='orders' AND m.`RefNo`='" + Es(invoiceNo) + "' AND m.`mode` IN " + OrderModes + " ORDER BY m.`id` DESC LIMIT 1;",
                    r => (St: S(r, "St"), RoundAt: S(r, "RoundAt"), Kot: S(r, "Kot")));
                var orderxStatus = signals.Count > 0 ? signals[0].St : "";
                // Time of the latest round, else when the order was first placed.
                var roundAt = signals.Count > 0 && signals[0].RoundAt.Length > 0 ? signals[0].RoundAt : (string?)paper["createdAt"] ?? "";
                order = new
                {
                    id = invoiceNo,
                    invoice_prefix = signals.Count > 0 ? signals[0].Kot : "",
                    status = orderxStatus == "BillRequested" ? "Served" : (string?)paper["orderStatus"] ?? "Preparing",
                    bill_requested = orderxStatus == "BillRequested",
                    total = ((double?)paper["grandTotal"]) ?? 0,
                    vat = ((double?)paper["taxTotal"]) ?? 0,
                    items = ((paper["lines"] as JArray) ?? new JArray()).OfType<JObject>().Select(i => new
                    {
                        item = (string)i["itemName"],
                        qty = ((double?)i["qtyBilled"]) ?? 0,
                        total = ((double?)i["lineTotal"]) ?? 0,
                        notes = (string)i["instructions"],
                    }),
                    order_date = (string)paper["createdAt"],
                    last_round_at = roundAt,
                };
            }
        }
        return Ok(new
        {
            table = new { table_ref = kiosk.TableRef, name = KioskPlaceName(labels, kiosk.Floor, kiosk.TableId), floor = labels.FloorName(kiosk.Floor) },
            now = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
            order = order,
            calls = (await KioskRecentCallsAsync(kiosk, TimeSpan.FromMinutes(30))).Select(c => new { id = c.Id, label = c.Label, state = c.State, at = c.At, acted_by = c.ActedBy }),
        });
    }


    // Call slips on the table's call row made within `window`.
    private static async Task<List<KioskCallView>> KioskRecentCallsAsync(KioskIdentity kiosk, TimeSpan window)
    {
        // Uses the newest call row for the table if several exist.
        var mdJson = await ScalarAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + KioskCallTable + "' " +
            "AND `RefNo`='" + Es(kiosk.TableRef) + "' ORDER BY `id` DESC LIMIT 1;");
        var slips = new List<KioskCallView>();
        // With no call row, or JSON that does not parse, the table has no slips.
        if (!ZendeRixHelper.IsValidJson(mdJson)) return slips;
        var cutoff = DateTime.Now - window;
        foreach (var entry in ((JObject.Parse(mdJson)["Orderx"]?["History"] as JArray) ?? new JArray()).OfType<JObject>())
        {
            if ((string)entry["op"] != OpTableCall) continue;
            // Entries with a missing or unparseable time are skipped. Times are written with the
            // local clock, so comparing them with the local cutoff is consistent.
            if (!DateTime.TryParse((string)entry["time"] ?? "", out var at) || at < cutoff) continue;
            slips.Add(new KioskCallView(
                (string)entry["EventId"] ?? "",
                (string)entry["label"] ?? (string)entry["title"] ?? "",
                (string)entry["state"] ?? "pending",
                at.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                (string)entry["actedBy"] ?? ""));
        }
        return slips;
    }


    private static async Task<(int Code, string Json)> KioskCall(string body, KioskIdentity kiosk)
    {
        // An empty body becomes an empty object, which then fails the label check with 400.
        var req = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        var label = ((string)req["label"] ?? "").Trim();
        if (label.Length == 0) return Err(400, "What do you need?");
        // Labels are cut before the duplicate check, so two long labels that share their first 40
        // characters count as the same call.
        if (label.Length > 40) label = label.Substring(0, 40);
        // A second tap on the same thing while it's still open is a mistake,
        // not a second ask.
        if ((await KioskRecentCallsAsync(kiosk, TimeSpan.FromMinutes(5))).Any(c => c.State == "pending" && string.Equals(c.Label, label, StringComparison.OrdinalIgnoreCase)))
            return await KioskTableState(kiosk);

        var name = KioskPlaceName(await LoadFloorLabelsAsync(), kiosk.Floor, kiosk.TableId);
        var entry = new JObject
        {
            ["mode"] = PwaHistoryMode, ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["user"] = kiosk.ActorId, ["UserName"] = kiosk.Name,
            ["EventId"] = "evt-" + Guid.NewGuid().ToString("N"), ["state"] = "pending",
            ["op"] = OpTableCall, ["label"] = label, ["title"] = name + " · " + label,
            ["body"] = "From the table kiosk (" + kiosk.Name + ")",
            ["undo"] = new JObject { ["unavailable"] = true }.ToString(Newtonsoft.Json.Formatting.None), // nothing voids a slip — it's answered
            ["actedBy"] = "", ["actedAt"] = "",
        };
        var tableRef = Es(kiosk.TableRef);
        // UPDATE on a missing row changes nothing, so the table's call row is created once before
        // the first append.
        if (string.IsNullOrEmpty(await ScalarAsync("SELECT `id` FROM `moredetails` WHERE `Table`='" + KioskCallTable +
            "' AND `RefNo`='" + tableRef + "' LIMIT 1;")))
            await ExecAsync("INSERT INTO `moredetails` (`MoreDetails`,`Table`,`RefNo`,`mode`) VALUES " +
                "('{\"Orderx\":{\"History\":[]}}','" + KioskCallTable + "','" + tableRef + "','KioskCall');");
        // JSON_SET first makes sure History exists, so the append still works on a row without it.
        // CAST AS JSON appends the entry as an object rather than as a quoted string.
        await ExecAsync("UPDATE `moredetails` SET `MoreDetails`=" +
            "JSON_ARRAY_APPEND(JSON_SET(`MoreDetails`,'$.Orderx.History'," +
            "COALESCE(`MoreDetails`->'$.Orderx.History', JSON_ARRAY())),'$.Orderx.History'," +
            "CAST('" + Es(entry.ToString(Newtonsoft.Json.Formatting.None)) + "' AS JSON)) " +
            "WHERE `Table`='" + KioskCallTable + "' AND `RefNo`='" + tableRef + "';");
        // Each call drops at most the oldest slip, so the history stays at the cap if every append
        // goes through here. With a cap of 50, an append making 51 entries removes index 0 and
        // leaves 50.
        await ExecAsync("UPDATE `moredetails` SET `MoreDetails`=JSON_REMOVE(`MoreDetails`,'$.Orderx.History[0]') " +
            "WHERE `Table`='" + KioskCallTable + "' AND `RefNo`='" + tableRef + "' " +
            "AND JSON_LENGTH(`MoreDetails`->'$.Orderx.History') > " + KioskCallHistoryCap + ";");
        try { PwaEventQueued?.Invoke(); } catch { /* a UI ping can't fail a call slip that's already saved */ }
        await PwaEventBusPublish(OpTableCall, kiosk.TableRef, kiosk.ActorId);
        return await KioskTableState(kiosk);
    }


    // Kiosk "Bill" button — converts the running order to a bill unless a
    // bill has already been requested.
    private static async Task<(int Code, string Json)> KioskBillRequest(KioskIdentity kiosk)
    {
        var invoiceNo = await KioskRunningOrderAsync(kiosk);
        if (string.IsNullOrEmpty(invoiceNo)) return Err(409, "There is nothing to bill yet.");
        // A bill is made only when none has been requested yet, so repeated Bill taps do not bill
        // twice.
        if (await ScalarAsync(OrderxStatusOf(invoiceNo)) != "BillRequested")
        {
            (int Code, string Json) billed = await BillFromOrder(invoiceNo, kiosk.ActorId, kiosk.Name, "");
            // A failed conversion returns its own code and message instead of the table state.
            if (billed.Code != 200) return billed;
        }
        return await KioskTableState(kiosk);
    }


    // Order summary for the kiosk: lines, KOT number, customer and total.
    private static async Task<(int Code, string Json)> KioskOrderSummary(string orderId)
    {
        var invoiceNo = await ResolveOrderInvoice(orderId);
        if (string.IsNullOrEmpty(invoiceNo)) return Err(404, "Order not found");
        var rows = await QueryAsync("SELECT `Item`,`Qty`,`GTotal`,`invvid`,`CosName` FROM `orders` WHERE `InvoiceNo`='" + Es(invoiceNo) +
            "' AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ORDER BY `slno`;",
            r => (Item: S(r, "Item"), Qty: D(r, "Qty"), Total: D(r, "GTotal"), Kot: S(r, "invvid"), Cus: S(r, "CosName")));
        // An order whose lines are all deleted is reported as not found.
        if (rows.Count == 0) return Err(404, "Order not found");
        return Ok(new
        {
            invoice_no = invoiceNo, kot_no = rows[0].Kot,
            customer = rows[0].Cus == "Guest" ? "" : rows[0].Cus,
            total = Math.Round(rows.Sum(r => r.Total), 2),
            items = rows.Select(r => new { item = r.Item, qty = r.Qty, total = Math.Round(r.Total, 2) }),
        });
    }


    private static readonly ConcurrentDictionary<string, (int LoginId, DateTime FetchedUtc)> _loginIdCache = new();

    private static readonly TimeSpan LoginIdCacheLife = TimeSpan.FromMinutes(5);

    /// <summary>
    /// AsyncLocal keeps the value per async call flow, so concurrent requests do not see each
    /// other's right.
    /// </summary>
    private static readonly AsyncLocal<OutletRight?> _appRight = new();

    private static readonly ConcurrentDictionary<string, (bool, Dictionary<int, OutletRight>, DateTime)> _rightsCache = new();

    private static readonly TimeSpan RightsCacheLife = TimeSpan.FromSeconds(60);

    private static readonly SemaphoreSlim LocalKotRenderGate = new(1, 1);

    private static readonly ConcurrentDictionary<string, (string, DateTime)> LocalKotPrinted = new();

    private static readonly byte[] TokenKey = LoadOrCreateTokenKey();

    private static readonly JsonSerializerSettings Json = new() { NullValueHandling = NullValueHandling.Ignore };

    private static readonly string[] DbDateFormats = { "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" };

    private static readonly AsyncLocal<bool> _suppressPwaFeed = new();


    public static bool PwaNotifyEnabled { get; set; } = true;


    internal static readonly HashSet<string> PartLineMethods = new(StringComparer.OrdinalIgnoreCase) { "cash", "card", "upi", "bank", "wallet" };


    private static readonly TimeSpan KioskTokenLife = TimeSpan.FromDays(365);

    /// <summary>
    /// A client_ref is 8 to 64 letters, digits, underscores or hyphens.
    /// </summary>
    private static readonly Regex KioskClientRef = new("^[A-Za-z0-9_-]{8,64}$", RegexOptions.Compiled);

    /// <summary>
    /// Two segments of 1 to 20 such characters, joined by a colon.
    /// </summary>
    private static readonly Regex KioskTableRef = new("^[A-Za-z0-9_-]{1,20}:[A-Za-z0-9_-]{1,20}$", RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the letters and digits before the underscore, group 2 the digits after it.
    /// </summary>
    private static readonly Regex KioskSeatId = new("^([A-Za-z0-9]+)_([0-9]+)$", RegexOptions.Compiled);


    private sealed record LoginBranches(bool Legacy, List<PelbeVanBranch> Allowed);


    private sealed class ActiveTableInfo
    {
        public double Amount;
        public string OrderId = "";
    }


    private sealed class FloorLabels
    {
        private readonly List<(string Id, string Name, Dictionary<string, string> Tables)> _floors = new();

        public FloorLabels(string floorJson)
        {
            JArray floors;
            // Malformed floor JSON leaves no floors, so every lookup falls back to raw table ids.
            try { floors = JArray.Parse(string.IsNullOrWhiteSpace(floorJson) ? "[]" : floorJson); }
            catch { floors = new JArray(); }
            var index = 0;
            foreach (var floor in floors.OfType<JObject>())
            {
                // A floor without Id gets its 1-based position, so the third such floor is "3".
                var id = floor["Id"]?.ToString() ?? (index + 1).ToString();
                var name = (string?)floor["FloorName"] ?? "";
                if (string.IsNullOrWhiteSpace(name)) name = "Floor " + id;
                // Table ids match regardless of case.
                var tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (floor["TableNames"] is JObject names)
                {
                    foreach (var prop in names.Properties())
                    {
                        var label = prop.Value?.ToString() ?? "";
                        // Blank labels are skipped, so those tables show their raw id.
                        if (!string.IsNullOrWhiteSpace(label)) tables[prop.Name] = label.Trim();
                    }
                }
                _floors.Add((id, name, tables));
                index++;
            }
        }

        private static IEnumerable<string> Split(string csv) =>
            (csv ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

        public string? TableNames(string flr, string tableIdsCsv)
        {
            var ids = Split(tableIdsCsv).ToList();
            if (ids.Count == 0) return null;
            // FirstOrDefault on a value-tuple list returns a default tuple when no floor matches,
            // so Tables and Name come back null rather than throwing.
            var floor = _floors.FirstOrDefault(f => f.Id == (flr ?? "").Trim());
            return string.Join(", ", ids.Select(id =>
            {
                if (floor.Tables != null && floor.Tables.TryGetValue(id, out var name)) return name;
                // Other floors are searched only when the floor id is unknown. The first floor
                // that has this table id supplies its label.
                if (floor.Tables == null)
                {
                    foreach (var other in _floors)
                        if (other.Tables.TryGetValue(id, out var found)) return found;
                }
                return id;
            }));
        }

        public string? FloorName(string flr) =>
            _floors.FirstOrDefault(f => f.Id == (flr ?? "").Trim()).Name;

        /// <summary>
        /// The places of one kind on a floor, in the given order, as picker entries: the "floor:place"
        /// id, the place id, its label (the floor's table name, else the id) and the kind.
        /// </summary>
        public List<object> OrderedTables(string flr, string kind, IEnumerable<string> ids)
        {
            var floor = _floors.FirstOrDefault(f => f.Id == (flr ?? "").Trim());
            return ids.Select(id => (object)new
            {
                id = flr + ":" + id,
                tableId = id,
                label = floor.Tables != null && floor.Tables.TryGetValue(id, out var name) ? name : id,
                kind,
            }).ToList();
        }
    }


    private sealed class OrderWriteLine
    {
        public double UnitPrice;
        public double DiscountPercent;
        public double Vat;
        public bool Resolved;
        public double ItemDisc;
        public string ProductId = "";
        public string ProductName = "";
        public double Qty = 1;
        public string Notes = "";
        public string Code = "";
        public double Bundle = 1;
        public string QtyIn = "NOS";
        public string Nick = "";
        public string VariantId = "";
        public string VariantName = "";
        public List<(string, double)> Addons = new();
        public string Description = "";
    }


    public sealed class PwaPendingEvent
    {
        public bool UndoUnavailable;
        public string Id = "";
        public string RefTable = "orders";
        public string Op = "";
        public string InvoiceNo = "";
        public string Title = "";
        public string Body = "";
        public string ByName = "";
        public string At = "";
        public List<string> Methods = new();
    }


    public sealed class BillBankDetails
    {
        public string Id = "";
        public string Name = "";
        public string Method = "";
        public string TrxNo = "";
        public string TrxDate = "";
        public string ChequeNo = "";
        public string ChequeDate = "";
        public string ChequeStatus = "";
        public string Remarks = "";
    }


    public sealed class BillPaymentLine
    {
        public double Amount;
        public BillBankDetails? Bank;
        public string Method = "";
    }


    public sealed class BillPaymentDetails
    {
        public BillBankDetails? Bank;
        public bool UsePartDue;
        /// <summary>
        /// Recomputed from Lines on every read.
        /// </summary>
        public double LinesTotal => Lines.Sum(l => l.Amount);
        public string Method = "";
        public List<BillPaymentLine> Lines = new();
    }

        private sealed record ChildItem(string Code, string Name, double Price, double Tax, double Qty, string QtyIn, string Alias);


        public sealed class PayLaterEditLine
        {
            public double Qty;
            public double UnitPriceIncTax;
            public bool Existing;
            public string Uid = "";
            public string Code = "";
            public string Name = "";
            public string Notes = "";
        }


        private sealed record KioskIdentity(string ActorId, string Name, string Mode, string TableRef, int BranchId = 1)
        {
            public bool IsTable => Mode == KioskModeTable && TableRef.Length > 0;

            /// <summary>
            /// Text before the first colon, or all of TableRef when it has none.
            /// </summary>
            public string Floor => TableRef.Split(':')[0];

            /// <summary>
            /// Splits at the first colon only, so "A:12:3" gives "12:3"; without a colon, index 1
            /// throws.
            /// </summary>
            public string TableId => TableRef.Split(':', 2)[1];
        }


        private sealed record KioskCallView(string Id, string Label, string State, string At, string ActedBy);

        private static async Task<List<T>> QueryAsync<T>(string sql, int timeoutSeconds, Func<MySqlDataReader, T> map)
        {
            var list = new List<T>();
            var conn = ConnString;
            using (var cn = new MySqlConnection(conn))
            {
                await cn.OpenAsync();
                if (PelbeVanAuditContext.IsWrite(sql))
                    await PelbeVanAuditContext.ApplyAsync(cn, conn);
                // Reads every result set of a multi-statement batch, so rows from all of them land
                // in one list, mapped one per row. The audit context is applied on this same
                // connection before the command runs, and only for writes.
                using (var cmd = new MySqlCommand(sql, cn)) { cmd.CommandTimeout = timeoutSeconds; using (var r = await cmd.ExecuteReaderAsync()) do { while (await r.ReadAsync()) list.Add(map(r)); } while (await r.NextResultAsync()); }
            }
            return list;
        }


        private struct ChildProductRow
        {
            public string pid;
            public string name;
            public string notes;
            public string childCode;
        }


        // ── Auth ────────────────────────────────────────────────────────────────────────────────

        private static string IssueToken(string userId, string name, string role, string type, TimeSpan life)
        {
            long exp = DateTimeOffset.UtcNow.Add(life).ToUnixTimeMilliseconds();
            string payload = JsonConvert.SerializeObject(new { sub = userId, name, role, typ = type, exp });
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
            using var hmac = new HMACSHA256(TokenKey);
            string sig = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(b64)));
            return b64 + "." + sig;
        }


        private static async Task<object> SessionForAsync(string userId, string name, string role)
        {
            var session = new
            {
                userId, name, role, outletId = "", outletName = "", printServerPath = "", deviceLabel = "", offlineMode = true,
                permissions = await PermissionsForAsync(userId),
            };
            string accessToken = IssueToken(userId, name, role, "a", TimeSpan.FromHours(12));
            string refreshToken = IssueToken(userId, name, role, "r", TimeSpan.FromDays(7));
            return new { session, accessToken, refreshToken, expiresAt = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeMilliseconds() };
        }


        // ── Dispatch ────────────────────────────────────────────────────────────────────────────

        public static async Task<(int Status, string Body)> HandleAsync(string method, string path, string query, string body, string authorization, string appKey = "restaurant")
        {
            try
            {
                bool isJobcards = string.Equals(appKey, "jobcards", StringComparison.OrdinalIgnoreCase);
                // Jobcards reuse the same routes and token; their handlers live in PwaJobcardApi.
                string rtoken = authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? authorization.Substring(7).Trim() : "";
                var segs = path.Trim('/').Split('/');

                // ── public: login ──
                if (segs.Length >= 2 && segs[1] == "auth")
                {
                    string action = segs.Length > 2 ? segs[2] : "";
                    if (method == "POST" && action == "password-login") return await PasswordLogin(body);
                    if (method == "POST" && action == "pin-login")      return await PinLogin(body);
                    if (method == "POST" && action == "qr-login")       return await QrLogin(body);
                    if (method == "POST" && action == "refresh")        return await Refresh(body);
                    if (method == "POST" && action == "logout")         return (204, "");           // stateless tokens — nothing to revoke server-side
                    // GET /v1/auth/staff — the login screen's PIN-login picker
                    if (method == "GET"  && action == "staff")          return await StaffList();
                    // GET /v1/auth/me — the session behind the current access token
                    if (method == "GET" && action == "me")
                    {
                        JObject meClaims = ValidateToken(rtoken, "a");
                        if (meClaims == null) return Err(401, "Session expired");
                        string meUserId = (string)meClaims["sub"] ?? "";
                        return Ok(new
                        {
                            userId = meUserId,
                            name = (string)meClaims["name"],
                            role = (string)meClaims["role"],
                            outletId = "", outletName = "", printServerPath = "", deviceLabel = "",
                            offlineMode = true,
                            permissions = await PermissionsForAsync(meUserId),
                        });
                    }
                    return Err(404, "Unknown auth endpoint");
                }

                if (method == "GET" && path == "/v1/settings")
                    return isJobcards ? await PwaJobcardApi.SettingsEndpoint() : await Settings();

                // ── every other route: require a valid access token ──
                if (ValidateToken(rtoken, "a") == null) return Err(401, "Unauthorized");
                JObject aClaims = ValidateToken(rtoken, "a");
                string actorId = ((string)aClaims["sub"] ?? "").Replace("user-", "");
                string actorName = (string)aClaims["name"] ?? "";
                if (isJobcards) return await PwaJobcardApi.HandleAsync(method, path, segs, query, body, actorId, actorName);

                if (method == "GET" && path == "/v1/floor-plan") return await FloorPlan();
                if (method == "GET" && path == "/v1/menu") return await Menu();
                if (method == "PUT" && segs.Length == 5 && segs[1] == "menu" && segs[2] == "products" && segs[4] == "favorite")
                    return await MenuFavoriteEndpoint(Uri.UnescapeDataString(segs[3]), body);
                if (method == "GET" && path == "/v1/orders") return await Orders(null);
                if (method == "GET" && segs.Length == 3 && segs[1] == "orders") return await Orders(Uri.UnescapeDataString(segs[2]));
                if (method == "POST" && path == "/v1/orders") return await OrderCreateEndpoint(body, actorId, actorName);
                if (method == "POST" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "items") return await OrderAddItemsEndpoint(Uri.UnescapeDataString(segs[2]), body, actorId, actorName);
                if (method == "PATCH" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "status") return await OrderStatusEndpoint(Uri.UnescapeDataString(segs[2]), body, actorId, actorName);
                if (method == "POST" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "cancel") return await OrderCancelEndpoint(Uri.UnescapeDataString(segs[2]), body, actorId, actorName);
                if (method == "PATCH" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "table") return await OrderChangeTableEndpoint(Uri.UnescapeDataString(segs[2]), body, actorId, actorName);
                if (method == "GET" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "payment-methods") return await OrderPaymentMethodsEndpoint(Uri.UnescapeDataString(segs[2]));
                if (method == "POST" && segs.Length == 4 && segs[1] == "orders" && segs[3] == "bill") return await BillFromOrder(Uri.UnescapeDataString(segs[2]), actorId, actorName, body);
                if (method == "POST" && segs.Length == 4 && segs[1] == "orders" && segs[3] == BillActionPayLater) return await OrderPayLaterEndpoint(Uri.UnescapeDataString(segs[2]), actorId, actorName);
                if (method == "GET" && path == "/v1/bills") return await Bills(null);
                if (method == "GET" && segs.Length == 3 && segs[1] == "bills") return await Bills(Uri.UnescapeDataString(segs[2]));
                if (method == "POST" && segs.Length == 4 && segs[1] == "bills" && segs[3] == "settle")
                    return Err(501, "Settlement moves money and accounting entries — settle this bill at the PelbeVan desktop cashier.");
                if (method == "PATCH" && segs.Length == 4 && segs[1] == "tables" && segs[3] == "status") return await TableStatusEndpoint(Uri.UnescapeDataString(segs[2]), body);
                if (method == "GET" && path == "/v1/customers") return await Customers(GetQueryParam(query, "q"));
                if (method == "POST" && path == "/v1/customers") return await CustomerCreate(body);
                if (method == "PATCH" && segs.Length == 3 && segs[1] == "customers") return await CustomerUpdate(Uri.UnescapeDataString(segs[2]), body);
                if (method == "PATCH" && path == "/v1/settings") return Err(501, "Restaurant settings are managed on PelbeVan desktop.");
                if (method == "GET" && path == "/v1/notifications") return Ok(Array.Empty<object>());
                if (method == "POST" && segs.Length >= 3 && segs[1] == "notifications") return (204, "");
                if (method == "POST" && path == "/v1/sync/push") return await SyncPush(body, actorId, actorName);
                if (method == "GET" && path == "/v1/sync/pull") return await SyncPull();

                return Err(404, "Unknown endpoint " + path);
            }
            catch (Exception ex) { return Err(500, ex.Message); }
        }


        // ── Floor plan & table holds ────────────────────────────────────────────────────────────

        private static async Task<HashSet<string>> ReservedTablesAsync()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string raw = await ScalarAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode`='PwaTableHold' ORDER BY `id` DESC LIMIT 1;");
            if (ZendeRixHelper.IsValidJson(raw))
            {
                try
                {
                    foreach (JToken t in JArray.Parse(raw))
                    {
                        string id = (string)t;
                        if (!string.IsNullOrEmpty(id)) set.Add(id);
                    }
                }
                catch { }
            }
            return set;
        }


        private static async System.Threading.Tasks.Task SaveReservedTablesAsync(HashSet<string> set)
        {
            string json = Es(new JArray(set.Cast<object>().ToArray()).ToString(Formatting.None));
            if (await ExecAsync("UPDATE `pelbevan_pref` SET `moredetails`='" + json + "' WHERE `mode`='PwaTableHold';") == 0)
                await ExecAsync("INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) VALUES ('PwaTableHold','" + json + "');");
        }


        // ── Customers ───────────────────────────────────────────────────────────────────────────

        private static object CustomerRow(MySqlDataReader r) => new
        {
            id = S(r, "id"),
            name = S(r, "Name"),
            phone = S(r, "MobNo"),
            address = string.IsNullOrWhiteSpace(S(r, "address")) ? null : S(r, "address"),
            gstNumber = string.IsNullOrWhiteSpace(S(r, "GSTIN")) ? null : S(r, "GSTIN"),
            loyaltyPoints = D(r, "Point"),
            creditBalance = D(r, "Credit"),
            updatedAt = ParseDbDate(S(r, "updated_at")),
        };


        private static string CounterPref()
        {
            if (CounterPrefProvider != null) return CounterPrefProvider() ?? "";
            try { return SettingsModel._PelbevanSet.CounterPref ?? ""; }
            catch { return ""; }
        }


        private static string LineMoreDetailsJson(OrderWriteLine line, double vat) => LineMoreDetailsJson(line.Addons, vat);


        private static string LineMoreDetailsJson(List<(string, double)> lineAddons, double vat)
        {
            if (lineAddons.Count == 0) return "{}";
            var scat = new JArray();
            double addonNet = 0;
            foreach (var (desc, price) in lineAddons)
            {
                double net = vat > 0 ? price / (1 + vat / 100) : price;
                addonNet += net;
                scat.Add(new JObject
                {
                    ["Desc"] = desc,
                    ["Price"] = Math.Round(price, 4),
                    ["PriceWithoutTax"] = Math.Round(net, 4),
                    ["type"] = "Addon",
                });
            }
            return new JObject
            {
                ["Addon"] = Math.Round(addonNet, 4),
                ["AddonWithTax"] = Math.Round(vat > 0 ? addonNet * (1 + vat / 100) : addonNet, 4),
                ["SCat"] = scat,
            }.ToString(Formatting.None);
        }


        private static async Task<string> InsertOrderRows(List<OrderWriteLine> lines, string viaRef, string tableRef, string orderType, string customerId, string customerName, string status, string notes, string actorId, string actorName, double discount = 0)
        {
            string invoiceNo = await NextCounterAsync("invoicenoOrder");
            string kotNo = await NextCounterAsync("invoicenoC");
            if (string.IsNullOrEmpty(invoiceNo) || string.IsNullOrEmpty(kotNo))
                throw new InvalidOperationException("Invoice number generation failed — no `invoiceno` counter row for global_pref '" + CounterPref() + "'. Ensure the `invoiceno` table has a row for this branch (or the default '').");

            string flr = "";
            string tableId = "";
            if (!string.IsNullOrEmpty(tableRef) && tableRef.Contains(':'))
            {
                var parts = tableRef.Split(':', 2);
                flr = parts[0];
                tableId = parts[1];
            }
            string posOrderType = orderType == "Takeaway" ? "Take Away" : orderType == "Delivery" ? "Home Delivery" : "Table Order";
            string cosName = string.IsNullOrWhiteSpace(customerName) ? "Guest" : customerName;
            DateTime now = DateTime.Now;
            string dateP = now.ToString("yyyy-MM-dd");
            string timee = now.ToString("HH:mm");

            var vatById = new Dictionary<string, double>();
            foreach (var line in lines.GroupBy(l => l.ProductId).Select(g => g.First()))
            {
                var vats = await QueryAsync("SELECT `VAT` FROM `items` WHERE `UID`='" + Es(line.ProductId) + "' LIMIT 1;", r => D(r, "VAT"));
                vatById[line.ProductId] = vats.Count > 0 ? vats[0] : 0;
            }

            double gross = lines.Sum(l => l.UnitPrice * l.Qty);
            double disc = discount > 0 && discount < gross ? discount : discount >= gross ? gross : 0;
            double factor = disc > 0 && gross > 0 ? (gross - disc) / gross : 1;

            var values = new List<string>();
            int slno = 1;
            double orderTotal = 0;
            foreach (var p in lines)
            {
                double vat = vatById[p.ProductId];
                double ex = p.UnitPrice * p.Qty;
                double lineTotal = Math.Round(ex * factor, 2);
                double lineDisc = Math.Round(ex - lineTotal, 2);
                double netPrice = vat > 0 ? p.UnitPrice / (1 + vat / 100) : p.UnitPrice;
                double net = Math.Round(vat > 0 ? lineTotal / (1 + vat / 100) : lineTotal, 2);
                double tax = Math.Round(lineTotal - net, 2);
                orderTotal += lineTotal;
                values.Add(
                    $"('{slno}','{Es(p.ProductId)}','{Es(p.ProductName)}','{p.Qty}','{netPrice}','{vat}','{lineDisc}','{lineTotal}','{dateP}'," +
                    $"'{invoiceNo}','{invoiceNo}','{Es(cosName)}','{Es(customerId)}','0','{net}','{OrderMode}','0','{Es(actorId)}','',''," +
                    $"'{kotNo}','{timee}','1','NOS','{Es(p.Notes)}','','{tax}','0','Cash','','0','0','','0',''," +
                    $"'{lineTotal}','{Es(LineMoreDetailsJson(p, vat))}','','{vat / 2}','{vat / 2}','0','0','','','0','')");
                slno++;
            }

            string orderDetails = string.Join(", ", lines.Select(l => $"{l.Qty}×{l.ProductName}"));
            string agentName = (actorName ?? "").Trim();
            if (agentName.Length == 0 && actorId.Length > 0 && (await StaffNamesAsync()).TryGetValue(actorId, out var staffName))
                agentName = staffName;

            var orderx = new JObject
            {
                ["Flr"] = flr,
                ["Via"] = "PelbeVan PWA",
                ["KotNo"] = kotNo,
                ["Total"] = Math.Round(orderTotal, 2),
                ["Discount"] = Math.Round(disc, 2),
                ["ViaRef"] = viaRef,
                ["status"] = status,
                ["Balance"] = Math.Round(orderTotal, 2),
                ["History"] = new JArray(new JObject
                {
                    ["mode"] = OrderMode,
                    ["time"] = now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["user"] = actorId,
                    ["UserName"] = actorName,
                }),
                ["TableID"] = tableId,
                ["BillJson"] = "Order",
                ["PrevMode"] = 999,
                ["SplitMode"] = 999,
                ["OrderDate"] = dateP,
                ["OrderTime"] = timee,
                ["orderType"] = posOrderType,
                ["ordernote"] = string.IsNullOrWhiteSpace(notes) ? "Placed from PelbeVan Restaurant PWA by " + actorName : notes,
                ["OrderStatus"] = "ACCEPTED",
                ["OrderDetails"] = orderDetails,
                ["BookingTables"] = string.IsNullOrEmpty(tableId) ? new JArray() : new JArray(tableId),
                ["BookingTablex"] = tableId,
                ["BookingDatetxt"] = "",
            };
            if (agentName.Length > 0) orderx["Orderagent"] = agentName;
            string more = Es(new JObject { ["Orderx"] = orderx }.ToString(Formatting.None));

            await ExecAsync(
                OrdersInsertPrefix + string.Join(", ", values) + "; " +
                $"INSERT INTO `moredetails` (`MoreDetails`,`Table`,`RefNo`,`mode`) VALUES ('{more}','orders','{invoiceNo}','{OrderMode}'); " +
                $"INSERT INTO `poslog` (`work`,`invoice`,`date`) VALUES ('PWA Order','{invoiceNo} amount : {Math.Round(orderTotal, 2)}','{now:yyyy-MM-dd HH:mm:ss}');");

            // Open and Hold orders are saved without going to the kitchen.
            bool draft = status == "Open" || status == "Hold";
            if (!draft)
            {
                await EnqueuePrintAsync("KOTFirst", invoiceNo);
                await EnqueueMasterKotAsync(invoiceNo, "Order");
                await EnqueueOrderTypeKotCopiesAsync(invoiceNo);
                await RaiseFloorEventAsync("placed", "KOTFirst", invoiceNo);
            }

            string by = string.IsNullOrWhiteSpace(actorName) ? "PWA" : actorName;
            string tableName = OrderT.GetTableDisplayNames(tableId, flr);
            string place = string.IsNullOrEmpty(tableName) ? posOrderType : tableName;
            await QueuePwaEventAsync(OpNewOrder, invoiceNo,
                draft ? "Order saved · " + place : "New order · " + place,
                $"{lines.Count} item(s) · {Math.Round(orderTotal, 2):0.00} · by {by}" + (draft ? " · not sent to the kitchen" : ""),
                new JObject(), actorId, actorName);
            return invoiceNo;
        }






        private static object BilledDto(string invoiceNo, string status) => new
        {
            id = invoiceNo,
            billNumber = "BILL-" + invoiceNo,
            orderId = invoiceNo,
            orderNumber = "ORD-" + invoiceNo,
            items = Array.Empty<object>(),
            subtotal = 0,
            tax = 0,
            discount = 0,
            serviceCharge = 0,
            total = 0,
            status,
            payments = Array.Empty<object>(),
            createdAt = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"),
        };


        private static async Task<(int, string)> OrderPaymentMethodsEndpoint(string orderId)
        {
            string invoiceNo = await ResolveOrderInvoice(orderId);
            if (string.IsNullOrEmpty(invoiceNo)) return Err(404, "Order '" + orderId + "' not found");
            return Ok(new { methods = await BillMethodsForAsync(invoiceNo) });
        }
}
}
