using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Helper;

/// <summary>
/// Where platform orders land on the books: each order becomes one paid POS invoice.
/// </summary>
public static class PlatformBilling
{
    private const string CashAndCashEquivalentsGroupId = "3";
    private const string BankSubGroupId = "21";

    /// <summary>escaped lower-case platform, for comparing against the stored JSON</summary>
    private static string ViaSql(string via) => PelbeVanDb.MEs(via.ToLowerInvariant());

    /// <summary>Has this platform order already been billed?</summary>
    public static async Task<string> FindInvoiceAsync(string via, string orderId)
    => await PelbeVanDb.MySQLStringAsync(
        "SELECT `RefNo` FROM `moredetails` " +
        "WHERE `Table` = 'sales_items' " +
        "  AND `MoreDetails`->>'$.Orderx.ViaRef' = '" + PelbeVanDb.MEs(orderId) + "' " +
        "  AND LOWER(COALESCE(`MoreDetails`->>'$.Orderx.Via','')) = '" + ViaSql(via) + "' LIMIT 1")
        ?? "";

    /// <summary>One DB round trip for a whole list of orders → orderId → invoice, for the grids.</summary>
    public static async Task<Dictionary<string, string>> FindInvoicesAsync(string via, IEnumerable<string> orderIds)
    {
        // Blank ids are dropped and repeats removed. An empty list returns at once, without
        // running a query whose IN () would be empty.
        var ids = orderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var list = string.Join(",", ids.Select(id => "'" + PelbeVanDb.MEs(id) + "'"));
        var rows = await PelbeVanDb.MySQLSelectTAsync(
            "SELECT `MoreDetails`->>'$.Orderx.ViaRef' AS `OrderId`, `RefNo` FROM `moredetails` " +
            "WHERE `Table` = 'sales_items' " +
            "  AND `MoreDetails`->>'$.Orderx.ViaRef' IN (" + list + ") " +
            "  AND LOWER(COALESCE(`MoreDetails`->>'$.Orderx.Via','')) = '" + ViaSql(via) + "'",
            r => new[] { r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetValue(1)?.ToString() ?? "" });

        // don't throw if an order shows up more than once
        return rows.GroupBy(r => r[0], StringComparer.OrdinalIgnoreCase)
                   .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The platform's income bank account — "Swiggy", "Zomato", "Dunzo".
    /// Made once under Cash and Cash Equivalents / Bank, then found by name.
    /// </summary>
    public static async Task<string> EnsureBankAccountAsync(string name)
    {
        // The list is reloaded so an account made by another till is found and not made twice.
        await AccountsModel._allAccList.LoadAllAccounts();
        var existing = AccountsModel._allAccList._usersList?.FirstOrDefault(a =>
            a.AccType == Constants.AccountTypes.Account && a.GroupID == CashAndCashEquivalentsGroupId &&
            a.SubGroupID == BankSubGroupId && string.Equals(a.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return existing.id;

        var fyStart = new DateTime(DateTime.Now.Year, PelbevanPref._govRules?.FYStartM ?? 4, PelbevanPref._govRules?.FYStartD ?? 1);
        if (fyStart > DateTime.Now) fyStart = fyStart.AddYears(-1);
        var a = new GeneralFinanceAccounts
        {
            AccountName = name, Alias = name,
            Group = CashAndCashEquivalentsGroupId, subGroup = BankSubGroupId, AccType = Constants.AccountTypes.Account,
            OpDate = fyStart,
        };
        // An empty return is how failure is signalled, and the caller checks for it.
        if (!await a.SaveAccount()) return "";

        // SaveAccount only returns success, so the list is refreshed and searched again to get the
        // new id.
        await AccountsModel._financeAccounts.LastUpdated();
        await AccountsModel._allAccList.LoadAllAccounts();
        return AccountsModel._allAccList._usersList
            ?.FirstOrDefault(x => x.AccType == Constants.AccountTypes.Account && x.GroupID == CashAndCashEquivalentsGroupId &&
                                  x.SubGroupID == BankSubGroupId && string.Equals(x.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase))
            ?.id ?? "";
    }

    /// <summary>
    /// A blank first value never matches, not even a blank second one. An empty SKU on a card
    /// therefore never links to anything.
    /// </summary>
    private static bool Same(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Which item a platform line is. The linked SKU wins. Then our barcodes — where a
    /// barcode belongs to another name than the item's, that name is shown beside it.
    /// </summary>
    public sealed record ItemMatch(ItemsMain Item, string Label, string How);

    public static ItemMatch? FindItem(Func<ItemsMain, EcomItem?> card, string sku, IEnumerable<string> codes, double quantity)
    {
        var all = ItemsModel._itemList?.ItemList;
        if (all == null) return null;

        if (!string.IsNullOrWhiteSpace(sku))
        {
            var bySku = all.FirstOrDefault(x => x != null && x.v != "dis" && Same(card(x)?.Sku, sku));
            if (bySku != null) return new ItemMatch(bySku, bySku.Name, "linked SKU");
        }

        var wanted = codes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim())
                          .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (wanted.Count == 0) return null;

        var library = ItemsModel._itemList.ItemSearchList;
        foreach (var code in wanted)
        {
            var hits = library.Where(l => l.HasBarcode && Same(l.Barcode, code)).ToList();
            if (hits.Count == 0) continue;
            // The main barcode entry is preferred when several entries share the code.
            var lib   = hits.FirstOrDefault(h => h.IsMain) ?? hits[0];
            var item  = PelbeVanItemHelper.BarcodeLibToItem(lib, quantity).Item1;
            if (item == null) continue;
            var label = lib.IsMain || string.IsNullOrWhiteSpace(lib.Name) || lib.Name == item.Name
                ? item.Name : item.Name + " (" + lib.Name + ")";
            // When the matched barcode equals the SKU but no card held that SKU, this is reported
            // as "SKU = code".
            return new ItemMatch(item, label, Same(code, sku) ? "SKU = code" : "barcode");
        }
        return null;
    }

    /// <summary>
    /// Point an item at this platform's line: the SKU goes on its own card, and any other
    /// item's card carrying it loses it, because orders match on the SKU and two claims make
    /// the match a coin-flip. Returns "" once saved, else the reason.
    /// </summary>
    public static async Task<string> LinkSkuAsync(Func<ItemsMain, EcomItem?> card, ItemsMain item, string sku, string platformName)
    {
        sku = sku.Trim();

        // Edits go on the list's own copy when there is one, so the cached list shows the new SKU.
        var master = ItemsModel._itemList?.GetItemByUid(item.uidx) ?? item;
        var others = ItemsModel._itemList?.ItemList?
            .Where(x => x is not null && x.uidx != master.uidx && Same(card(x)?.Sku, sku)).ToList()
            ?? new List<ItemsMain>();

        // Other items are kept in the list only when their card's SKU matched, so their card is
        // never null here. Each item is saved on its own, before the master is.
        var mine = card(master);
        if (mine == null) return "This item has no online-store details to hold the link.";

        foreach (var x in others) { card(x)!.Sku = ""; await SaveMoreDetailsAsync(x); }
        mine.Sku = sku;
        mine.Allow = true;
        if (string.IsNullOrWhiteSpace(mine.name)) mine.name = platformName;
        return await SaveMoreDetailsAsync(master) ? "" : "Could not save the link.";
    }


    private static async Task<bool> SaveMoreDetailsAsync(ItemsMain item)
    {
        var json = JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings);
        return await PelbeVanDb.MySQLWorkAsync($"UPDATE `items` SET `moredetails` = '{PelbeVanDb.MEs(json)}' WHERE `UID` = '{PelbeVanDb.MEs(item.uidx)}';");
    }

    /// <summary>One connection, one GET_LOCK. Disposing releases it.</summary>
    private sealed class OrderLock : IAsyncDisposable
    {
        private const int WaitSeconds = 20;
        private readonly MySqlConnection _conn;
        private readonly string _nameSql;

        private OrderLock(MySqlConnection conn, string nameSql) { _conn = conn; _nameSql = nameSql; }

        public static async Task<OrderLock?> AcquireAsync(string via, string orderId)
        {
            // The lock name hashes the database name, the lower-cased platform and the order id,
            // so two databases on one server never share a lock. The result stays at 50 characters
            // ('pelbevan_platform_' is 18, the MD5 hex 32), inside MySQL's 64-character limit for
            // lock names.
            var nameSql = "CONCAT('pelbevan_platform_', MD5(CONCAT(DATABASE(), '|" + PelbeVanDb.MEs(via.ToLowerInvariant()) + "|" + PelbeVanDb.MEs(orderId) + "')))";
            // GET_LOCK belongs to the session. An unpooled connection means that closing it really
            // ends the session and frees the lock, instead of leaving it with a pooled connection.
            var csb = new MySqlConnectionStringBuilder(PelbeVanSettingsHelper.Unpooled(PelbeVanDb.ResolveConnectionString()))
            {
                ConnectionTimeout = 15
            };
            var conn = new MySqlConnection(csb.ConnectionString);
            try
            {
                await conn.OpenAsync();
                // The command timeout runs 30 seconds past the GET_LOCK wait, so the server's own
                // 20-second wait ends first and comes back as 0.
                await using var cmd = new MySqlCommand($"SELECT GET_LOCK({nameSql}, {WaitSeconds})", conn) { CommandTimeout = WaitSeconds + 30 };
                var got = await cmd.ExecuteScalarAsync();
                // GET_LOCK returns 1 when taken, 0 on timeout and NULL on error. Only 1 counts as
                // holding the lock.
                if (got is not DBNull && got is not null && Convert.ToInt64(got) == 1)
                    return new OrderLock(conn, nameSql);
            }
            catch (Exception) { }
            await conn.DisposeAsync();
            return null;
        }

        public async ValueTask DisposeAsync()
        {
            // Any failure to release is ignored. Closing the connection ends the session, and that
            // frees its locks.
            try { await using var cmd = new MySqlCommand("DO RELEASE_LOCK(" + _nameSql + ")", _conn); await cmd.ExecuteNonQueryAsync(); }
            catch { /* closing the connection frees it anyway */ }
            await _conn.DisposeAsync();
        }
    }

    public sealed record SaveResult(string Shown, string InvoiceNo, string BillMode, string Table, string Error)
    {
        public bool Ok => Error.Length == 0;
        public static SaveResult Fail(string error) => new("", "", "", "", error);
    }

    /// <summary>Bill a platform order as a paid POS invoice, once per order however many tills are open.</summary>
    public static async Task<SaveResult> SaveAsync(PlatformBill bill, bool print)
    {
        if (bill.Lines.Count == 0)
            return SaveResult.Fail("This order has no items to bill.");

        // whole-order discount, kept within the line gross and spread over the lines as a percentage
        var grossTotal  = Math.Round(bill.Lines.Sum(l => l.UnitPriceIncTax * l.Quantity), 2);
        // The discount is clamped to between 0 and the gross. Example: gross 300 and discount 45
        // give 15%. A discount of 500 is cut to 300, which gives 100%.
        var clippedDisc = Math.Min(Math.Max(0, bill.OrderDiscount), grossTotal);
        var discountPct = grossTotal > 0 && clippedDisc > 0 ? clippedDisc / grossTotal * 100 : 0;

        var inv = new InvoiceMainDatas
        {
            Table = "sales_items",

            invDate = DateTime.Now, invTime = DateTime.Now,
        };
        inv.Customerx.cosname = bill.CustomerName.Length > 0 ? bill.CustomerName : bill.Platform + " Customer";
        inv.Customerx.CusMob  = bill.CustomerPhone;
        if (bill.DeliveryAddress.Length > 0)
        {
            inv.Shipmentx.ShipmentTo     = inv.Customerx.cosname;
            inv.Shipmentx.ContactNo      = bill.CustomerPhone;
            inv.Shipmentx.ShipmentDetails = bill.DeliveryAddress;
        }

        foreach (var line in bill.Lines)
        {
            try
            {
                await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, true, line.Item);

                var d = inv._InvoiceData;
                d.PriceincTax   = line.UnitPriceIncTax;              // what the customer paid
                d.Sprice0       = d.price;
                d.moreDetails.ManualSellingPrice = true;
                d.moreDetails.ManualPriceincTax  = d.PriceincTax;
                d.qty           = line.Quantity;
                if (line.Description.Length > 0)
                    d.moreDetails.descri = line.Description;

                if (discountPct > 0)
                {
                    d.ApplyDiscountLimit       = false;
                    // Every line gets the same percentage, so the order discount is spread in
                    // proportion to each line's gross.
                    d.DiscountPerOnTaxable = Math.Round(discountPct, 4);
                }

                // One failed line fails the whole order. Nothing has been saved by this point.
                if (!await PelbeVanInvoiceHelper.InvoiceDataToList(inv))
                    return SaveResult.Fail("Could not add '" + line.Name + "' to the invoice.");
            }
            catch (Exception ex)
            {
                return SaveResult.Fail("Failed to add '" + line.Name + "': " + ex.Message);
            }
        }

        if (inv.Data.Count == 0)
            return SaveResult.Fail("No items could be added.");

        var o = inv.Orderx;
        o.Via     = bill.Platform;
        o.ViaRef  = bill.OrderId;
        // Example: six lines give the first four as "2×Name", then " (+2 more)".
        var perLine = string.Join(" | ", bill.Lines.Take(4).Select(l => $"{l.Quantity:0.###}×{l.Name}"));
        if (bill.Lines.Count > 4) perLine += $" (+{bill.Lines.Count - 4} more)";
        o.OrderDetails = perLine;
        // Blank notes and a blank display part are left out of the joined note.
        o.ordernote = string.Join(" · ", new[] { bill.Platform + " " + bill.DisplayNo }.Concat(bill.Notes).Where(s => !string.IsNullOrWhiteSpace(s)));
        if (string.IsNullOrWhiteSpace(o.orderPhoneNo)) o.orderPhoneNo = bill.CustomerPhone;
        if (!o.OrderDate.HasValue || !o.OrderDate.HasValue) o.OrderDate = bill.PlacedAt.Date;
        if (string.IsNullOrWhiteSpace(o.OrderTime))  o.OrderTime = bill.PlacedAt.ToString("HH:mm");

        // Platform orders arrive already paid.
        inv.BillMode   = Constants.BillMode.PosBill;
        inv.BillStatus = "paid";
        if (bill.Cash)
        {
            // The payment is reset before cash is marked, so no earlier payment mode remains. Cash
            // paid is the rounded total.
            inv.invPay.Dispose();
            inv.inputchenge();
            inv.invPay.XCash = true;
            inv.CCC = inv.invPay.ccc;
            inv.CashpaidTxt = inv.totalSumRound;
        }
        else
        {
            // The platform pays out to the seller's account, so the bill is paid into the platform's bank account.
            var bank = await EnsureBankAccountAsync(bill.Platform);
            if (string.IsNullOrWhiteSpace(bank))
                return SaveResult.Fail("Couldn't create or find the " + bill.Platform + " bank account.");

            var pay = inv.invPay;
            // Every other mode is cleared so the bill is paid by bank alone, for the full rounded
            // total.
            pay.XCash = pay.XCard = pay.XUPI = pay.XDue = pay.XWallet = pay.XPart = false;
            pay.PaymentMethod = "E-Transfer";
            pay.XBank         = true;
            inv.CCC           = pay.PaymentMethod;
            var gross         = inv.totalSumRound;
            inv.CashpaidTxt   = gross;
            pay.BankId        = bank;
            pay.BankName      = bill.Platform;
            pay.BankPay       = gross;
            pay.TrxDate       = bill.PlacedAt;
            // Falls back to the platform's order id when there is no display number.
            pay.TrxNo         = bill.DisplayNo.Length > 0 ? bill.DisplayNo : bill.OrderId;
            pay.BankRemarks   = $"{bill.Platform} order {bill.DisplayNo} · {bill.OrderId}";
        }

        // One of these per order: the money is collected once however many tills are open.
        // The lock is held only until the invoice is saved.
        await using (var orderLock = await OrderLock.AcquireAsync(bill.Platform, bill.OrderId))
        {
            // Null means the lock was not taken within 20 seconds, or the connection or query
            // failed.
            if (orderLock == null)
                return SaveResult.Fail($"Another till is billing {bill.Platform} order {bill.DisplayNo} right now. Try again in a moment.");

            // This check has to run under the lock. Two tills checking before locking could both
            // find nothing and both bill the order.
            var existing = await FindInvoiceAsync(bill.Platform, bill.OrderId);
            if (!string.IsNullOrEmpty(existing))
                return SaveResult.Fail($"{bill.Platform} order {bill.DisplayNo} was already billed as invoice {existing}.");

            // The lock is held until the save finishes, so a till that is waiting finds this
            // invoice when its own check runs.
            await PelbeVanInvoiceHelper.SaveInvoice(inv, print, false, false);
        }

        // This is checked after the lock has been released. A failed save leaves the order free to
        // be billed again.
        if (!inv.InvoiceSaveSuccess)
            return SaveResult.Fail("The invoice could not be saved. Check the logs and try again.");

        var table = string.IsNullOrWhiteSpace(inv.Table) ? "sales_items" : inv.Table;
        string shown;
        // The number shown is the one read back from the stored record. If the lookup fails or
        // finds nothing, the invoice's own number is used.
        try { var f = await FindInvoiceAsync(bill.Platform, bill.OrderId); shown = string.IsNullOrEmpty(f) ? inv.InvoiceNo : f; }
        catch { shown = inv.InvoiceNo; }

        return new SaveResult(shown, inv.InvoiceNo, inv.BillMode.ToString(), table, "");
    }
}
