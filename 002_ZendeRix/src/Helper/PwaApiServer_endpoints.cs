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
					$"SELECT `ItemID`,`Item`,`GTotal`,`Qty`,{LineNoteSql("")} AS LineNote,`code` FROM `orders` WHERE `InvoiceNo`='{Es(invoiceNo)}' " +
					$"AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ORDER BY `slno`;",
					r => { var qty = D(r, "Qty"); return new OrderWriteLine
					{ ProductId = S(r, "ItemID"), ProductName = S(r, "Item"), Code = S(r, "code"),
					  UnitPrice = qty > 0 ? D(r, "GTotal") / qty : D(r, "GTotal"),
					  Qty = qty, Notes = S(r, "LineNote") }; });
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
				(table == "sales_items" ? " AND `BillStatus`!='Disable';" : ";")),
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
	}
}
