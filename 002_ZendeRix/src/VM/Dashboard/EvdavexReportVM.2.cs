using CommunityToolkit.Mvvm.ComponentModel;
using ClosedXML.Excel;
using ZendeRix.Constants;
using ZendeRix.DataBaseClasses;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Models.SalesModel;
namespace ZendeRix.VM.Dashboard;

/// <summary>
/// ViewModel for the Evdavex order report.
/// Searching is done through <see cref="EvdavexHelper.CheckOrdersAsync"/>;
/// this file holds the bindable VM properties, the View bridge,
/// and the app-specific wiring (detail navigation / invoice creation).
/// </summary>
public partial class EvdavexReportVM : ObservableObject
{
    private IEvdavexReportView _view;
    
    // Guards against the row-tap handler firing twice for a single tap —
    // that race was spawning the Order Details window multiple times.
    private bool _isShowingDetail;

    /// <summary>Fixed bank account name Evdavex payments are credited to.</summary>
    private const string EvdavexBankAccountName = "Evdavex";

    /// <summary>Top-level AllAccounts group for cash &amp; bank balances.</summary>
    private const string CashAndCashEquivalentsGroupId = "3";

    /// <summary>SubGroup "Bank" under cash &amp; cash equivalents — where we auto-create the
    /// Evdavex account when it doesn't already exist.</summary>
    private const string BankSubGroupId = "21";

    [ObservablePropertyAttribute] private bool _isAddingToInvoice;

    #region Bridge to View

    public void SetView(IEvdavexReportView view) => _view = view;

    /// <summary>
    /// Search button runs <see cref="OnSearchClicked"/>.
    /// </summary>
    public IAsyncCommand SearchClick => new RelayCommandAsync(async (object sender) => await OnSearchClicked());

    #endregion

    public ICommand RowClickCommand => new RelayCommand<EvdavexOrderSummary>(OnRowClicked);

    /// <summary>
    /// Call from the View when the grid's order-status combo changes.
    /// Updates the local row and pushes the new status to the Evdavex API.
    /// </summary>
    public async Task OnOrderStatusChangedFromView(EvdavexOrderSummary summary, string newStatus)
    {
        // The row shows the new status before the API call completes.
        summary.Status = newStatus;
        await EvdavexHelper.ChangeOrderStatusAsync(summary.OrderId, new() { Status = newStatus });
    }

    private async void OnRowClicked(EvdavexOrderSummary obj)
    {
        // Double-firing guard: if a previous click is still in flight, ignore this one.
        if (_isShowingDetail) return;
        // The flag is set before the first await, on the calling thread, so a second tap sees it.
        // It is reset in finally, so a failed or thrown load does not block later taps.
        _isShowingDetail = true;

        try
        {
            var res = await EvdavexHelper.GetOrderDetailsAsync(obj.OrderId);
            if (res is null || !res.IsSuccess || res.Data is null)
            {
                MessageBox2.GetService().Debug("Failed to load order details. Please ensure your Evdavex API key and Base URL are correct, and that the Evdavex service is reachable.");
                return;
            }
            // With no view set through SetView, the details fetch still happens but nothing is
            // shown.
            _view?.ShowOrderDetail(res.Data, this);
        }
        finally
        {
            _isShowingDetail = false;
        }
    }

    /// <summary>
    /// Normalise a phone number for matching — keeps only the last 10 digits so
    /// "+91 98765 43210" and "9876543210" compare equal.
    /// </summary>
    private static string NormalizePhone(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        // Example: "+91 98765 43210" gives digits "919876543210" (12 digits), and the last 10 are
        // "9876543210". Fewer than 10 digits are returned whole. Input with no digits gives "",
        // which callers treat as "no phone key".
        return digits.Length > 10 ? digits[^10..] : digits;
    }

    #region Evdavex → PelbeVan invoice builder

    /// <summary>
    /// Find the <c>ItemsMain</c> row whose <c>Evdavex.IdInteger</c> equals
    /// <paramref name="productId"/>. Returns the first match or <c>null</c> if no
    /// item in the local catalogue is linked to that Evdavex product.
    /// </summary>
    private static ItemsMain FindPelbeVanItemByEvdavexProductId(int productId)
    {
        // Any exception counts as "not linked". That blocks the import in the pre-check and
        // cancels it in the line loop.
        try
        {
            // ItemsModel._itemList.ItemList is the loaded catalogue — scanning it
            // in memory avoids hitting the DB for every search.
            return ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                x is not null
                && x.moredetails?.ecom?.Evdavex?.IdInteger == productId);
        }
        catch { return null; }
    }

    /// <summary>
    /// Resolve the Evdavex order's customer against PelbeVan's customer table.
    /// Matching strategy: last-10-digit phone match on <c>CustomerModel.MobNo</c>.
    /// If no match exists, insert a new <c>customer</c> row from the Evdavex order's
    /// name/phone/address — the user expects the invoice to be tied to a persisted
    /// customer record, not a throwaway in-memory one.
    ///
    /// Returns <c>null</c> if there is no phone and no name, or if the new customer
    /// could not be saved — in which case the caller falls through to the walk-in
    /// branch with just the order's raw name/phone.
    /// </summary>
    private static async Task<CustomerModel> FindOrCreateEvdavexCustomerAsync(EvdavexOrderDetailData order)
    {
        string mob   = (order.Customer?.Phone   ?? "").Trim();
        string name  = (order.Customer?.Name    ?? "").Trim();
        string email = (order.Customer?.Email   ?? "").Trim();

        // Returning null here sends ApplyEvdavexCustomerToInvoice down its walk-in branch.
        if (string.IsNullOrWhiteSpace(mob) && string.IsNullOrWhiteSpace(name))
            return null;

        // Make sure the customer cache is fresh before deduplicating.
        await CrmStatic._customerList.LoadCustomer();
        // The reload comes before dedup, so customers added elsewhere since the last load are
        // matched instead of duplicated.
        var custs = CrmStatic._customerList.AllCustomers;

        // Dedup pass — if any existing customer shares the last-10-digits phone, reuse it.
        string mobKey = NormalizePhone(mob);
        CustomerModel existing = null;
        // An empty phone key skips dedup. A name-only order therefore always inserts a new
        // customer row.
        if (!string.IsNullOrEmpty(mobKey))
        {
            existing = custs.FirstOrDefault(c =>
                !string.IsNullOrWhiteSpace(c.MobNo) &&
                NormalizePhone(c.MobNo) == mobKey);
        }

        if (existing is not null)
            return existing;

        // Not found by phone — insert a fresh customer row so the downstream save flow
        // has a real PelbeVan customer to attach to. We need "id" populated for invoice
        // linking, so we call SaveCustomer() and then re-fetch by phone to get the
        // server-assigned id.
        string address = "";
        string place   = "";
        string state   = "";
        if (order.Delivery?.Address is { } addr)
        {
            address = string.Join(", ", new[] { addr.Address }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            place   = addr.City  ?? "";
            state   = addr.State ?? "";
        }

        var fresh = new CustomerModel
        {
            Name          = string.IsNullOrWhiteSpace(name) ? (mob.Length > 0 ? mob : "Evdavex Customer") : name,
            MobNo         = mob,
            address       = address,
            place         = place,
            state         = state,
            openingDate   = DateTime.Now,
            status        = "Active"
        };
        // Email is stored in moredetails.cusmores.email.
        if (!string.IsNullOrWhiteSpace(email))
            fresh.moredetails.cusmores.email = email;

        // On failure the import still continues. The null return makes the invoice a walk-in with
        // the raw order name and phone.
        if (!await fresh.SaveCustomer())
        {
            MessageBox2.GetService().ShowN(
                "Couldn't save the customer row — saving order as walk-in.",
                 EvdavexBankAccountName, MessageType.Warning);
            return null;
        }

        // Refetch so we return the row with its server-assigned id.
        await CrmStatic._customerList.LoadCustomer();
        custs = CrmStatic._customerList.AllCustomers;
        // After the reload, the new row is found by phone key. With no key or no match, the
        // unsaved `fresh` object is returned as it stands after SaveCustomer.
        if (!string.IsNullOrEmpty(mobKey))
        {
            var refetched = custs.FirstOrDefault(c =>
                !string.IsNullOrWhiteSpace(c.MobNo) &&
                NormalizePhone(c.MobNo) == mobKey);
            if (refetched is not null) return refetched;
        }
        return fresh;
    }

    /// <summary>
    /// Wire the resolved PelbeVan customer onto the InvoiceMainDatas header so that
    /// credit check, receivables, and statements all work against a real customer
    /// — cosid = customer.id, customer name, mobile, etc.
    /// </summary>
    private static void ApplyEvdavexCustomerToInvoice(InvoiceMainDatas inv,
                                                      CustomerModel cust,
                                                      EvdavexOrderDetailData order)
    {
        // With no resolved customer, cosid stays unset. Only the name and mobile are copied, each
        // defaulting to "".
        if (cust is null)
        {
            // Walk-in fallback — keep the Evdavex-provided name/phone but leave cosid unset
            // so the invoice doesn't attach to any persisted customer row.
            inv.Customerx.cosname   = order.Customer?.Name  ?? "";
            inv.Customerx.CusMob    = order.Customer?.Phone ?? "";
            return;
        }
        inv.Customerx.cosid         = cust.id;
        inv.Customerx.cosname       = cust.Name;
        inv.Customerx.CusMob        = cust.MobNo;
        inv.Customerx.UID           = cust.UID;
        inv.Customerx.state         = cust.state;
        inv.Customerx.statecode     = cust.statecode;
        inv.Customerx.GSTIN         = cust.GSTIN;
        inv.Customerx.group         = cust.group;
        inv.Customerx.CusAddress    = cust.address;
        inv.Customerx.CusCity       = cust.place;
        inv.Customerx.place         = cust.place;
    }

    /// <summary>
    /// Stamp Evdavex-specific traceability fields on the invoice
    /// (Via='Evdavex' + ViaRef=&lt;orderId&gt;) so the same order can't be
    /// double-imported, plus an order summary and note.
    /// </summary>
    private static void ApplyEvdavexOrderMetadata(InvoiceMainDatas inv, EvdavexOrderDetailData order)
    {
        // Via reuses the "Evdavex" constant, and ViaRef is the plain order id. The
        // duplicate-import query in AddOrderToInvoiceAsync depends on both exact values.
        inv.Orderx.Via     = EvdavexBankAccountName;
        inv.Orderx.ViaRef  = order.OrderId.ToString();
        if (order.Items is { Count: > 0 })
        {
            // Example: with 6 items, the first four appear as "2×A | 1×B | 3×C | 1×D", followed by
            // " (+2 more)".
            var summary = string.Join(" | ",
                order.Items.Take(4).Select(l => $"{l.Quantity}×{l.ProductName}"));
            if (order.Items.Count > 4) summary += $" (+{order.Items.Count - 4} more)";
            inv.Orderx.OrderDetails = summary;
        }
        var notes = new List<string>();
        if (!string.IsNullOrWhiteSpace(order.Status?.PaymentMethod))
            notes.Add($"Gateway: {order.Status.PaymentMethod}");
        if (!string.IsNullOrWhiteSpace(order.Status?.PaymentStatus))
            notes.Add($"Payment: {order.Status.PaymentStatus}");
        notes.Add($"Evdavex order #{order.OrderId}");
        // Example: "Gateway: cod · Payment: pending · Evdavex order #42". The order number is
        // always present, and the other two only when non-blank.
        inv.Orderx.ordernote = string.Join(" · ", notes);
        // The phone, date and time are filled only when blank, so any values already on inv are
        // kept.
        if (string.IsNullOrWhiteSpace(inv.Orderx.orderPhoneNo))
            inv.Orderx.orderPhoneNo = order.Customer?.Phone ?? "";
        if (inv.Orderx.OrderDate is null || inv.Orderx.OrderDate == default)
            inv.Orderx.OrderDate = DateTime.Now.Date;
        if (string.IsNullOrWhiteSpace(inv.Orderx.OrderTime))
            inv.Orderx.OrderTime = DateTime.Now.ToString("HH:mm");
    }

    /// <summary>
    /// Look up (or create) the fixed 'Evdavex' bank account under
    /// group 3 → subId 21 (Cash &amp; Cash Equivalents → Bank). Called just
    /// before saving a paid online order.
    ///
    /// <para>If the account already exists (name match within the cash/bank group)
    /// we reuse it — the account name is fixed so a manually-created one from the
    /// Finance UI will be adopted automatically instead of duplicating.</para>
    ///
    /// Returns the account's <c>id</c>, or <c>""</c> on failure.
    /// </summary>
    private static async Task<string> EnsureEvdavexBankAccountAsync()
    {
        // 1) Check existing first — if the user has already created a matching
        //    account manually via Finance UI, reuse it rather than duplicating.
        await AccountsModel._allAccList.LoadAllAccounts();
        // Adoption requires the Account type, group "3", subgroup "21" and a trimmed,
        // case-insensitive name "Evdavex". An "Evdavex" account in any other group is not
        // adopted, and a new one is created.
        var existing = AccountsModel._allAccList._usersList?.FirstOrDefault(a =>
            a.AccType == AccountTypes.Account &&
            a.GroupID == CashAndCashEquivalentsGroupId &&
            a.SubGroupID == BankSubGroupId &&
            string.Equals(a.Name?.Trim(), EvdavexBankAccountName, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing.id;

        // 2) Create it.
        var fyStart = new DateTime(DateTime.Now.Year, PelbevanPref._govRules?.FYStartM ?? 4, PelbevanPref._govRules?.FYStartD ?? 1);
        if (fyStart > DateTime.Now) fyStart = fyStart.AddYears(-1);
        var model = new GeneralFinanceAccounts
        {
            AccountName = EvdavexBankAccountName,
            Alias       = EvdavexBankAccountName,
            Group       = CashAndCashEquivalentsGroupId,
            subGroup    = BankSubGroupId,
            AccType     = AccountTypes.Account,
            OpDate      = fyStart
        };
        // An empty string means failure. The caller aborts the whole invoice when it gets "".
        if (!await model.SaveAccount()) return "";

        // The accounts list must be reloaded before the refetch, because the new id is assigned on
        // save.
        await AccountsModel._financeAccounts.LastUpdated();
        await AccountsModel._allAccList.LoadAllAccounts();

        // 3) Refetch so we return the server-assigned id.
        var saved = AccountsModel._allAccList._usersList?.FirstOrDefault(a =>
            a.AccType == AccountTypes.Account &&
            a.GroupID == CashAndCashEquivalentsGroupId &&
            a.SubGroupID == BankSubGroupId &&
            string.Equals(a.Name?.Trim(), EvdavexBankAccountName, StringComparison.OrdinalIgnoreCase));
        return saved?.id ?? "";
    }

    #endregion

    #region Public API — called from the row-detail modal

    /// <summary>
    /// Adds every (linked) line item of an Evdavex order to a new PelbeVan invoice
    /// with the customer record resolved by phone (or created from the Evdavex data),
    /// persists the invoice, and offers to open the preview window.
    /// </summary>
    public async Task AddOrderToInvoiceAsync(EvdavexOrderDetailData order, bool print = false)
    {
        // The flag is checked and set before the try. A call rejected here therefore never reaches
        // the finally, so it cannot clear the flag of the call still running. Every return inside
        // the try does clear it.
        if (IsAddingToInvoice) return;
        IsAddingToInvoice = true;

        try
        {
        // This check sits inside the try so that the finally clears IsAddingToInvoice.
        if (order.Items is null || order.Items.Count == 0)
        {
            MessageBox2.GetService().ShowE("This order has no line items.");
            return;
        }

        // ── Guard against duplicate imports ────────────────────────────────
        // Another staff member may have already pulled this order into PelbeVan.
        var existingInv = await PelbeVanDb.MySQLStringAsync(
            "SELECT `RefNo` FROM `moredetails` WHERE `MoreDetails`->>'$.Orderx.ViaRef' = '" + PelbeVanDb.MEs(order.OrderId.ToString()) + @"'   AND LOWER(COALESCE(`MoreDetails`->>'$.Orderx.Via','')) = 'evdavex' LIMIT 1");

        // The lookup matches ViaRef to the order id and a lower-cased Via to 'evdavex'. These are
        // the values ApplyEvdavexOrderMetadata writes. Changing either the constant or the ViaRef
        // format stops earlier imports from being detected.
        if (!string.IsNullOrWhiteSpace(existingInv))
        {
            var openIt = await MessageBox2.GetService().ShowMD(
                $"Evdavex order #{order.OrderId} was already added as invoice {existingInv}.\n\nOpen the invoice?",
                "Already added", MessageBoxButton.YesNo, MessageBoxImage.Question, false);
            if (openIt == MessageBoxResult.Yes)
            {
                try
                {
                    PelbeVanHelper2.GetService().OpenInvPreview(
                        existingInv, "",
                        "sales_items",
                        true, true, true);
                }
                catch { /* best-effort */ }
            }
            return;
        }

        // Find any items whose Evdavex.IdInteger has no match in the local catalogue.
        var unlinked = new List<string>();
        foreach (var orderItem in order.Items)
        {
            // This pre-check runs before the confirmation dialog, so the user is not asked to
            // confirm an order that cannot be imported.
            if (FindPelbeVanItemByEvdavexProductId(orderItem.ProductId) is null)
                unlinked.Add(orderItem.ProductName ?? $"Product #{orderItem.ProductId}");
        }
        if (unlinked.Any())
        {
            var list = string.Join("\n", unlinked.Take(5).Select(l => " • " + l));
            if (unlinked.Count > 5) list += $"\n … and {unlinked.Count - 5} more";
            MessageBox2.GetService().ShowE(
                $"The following items are not linked to a PelbeVan item:\n\n{list}\n\n" +
                "Link them in Evdavex Item Sync before adding to invoice.",
                 EvdavexBankAccountName, MessageType.Warning);
            return;
        }

        // COD means a trimmed, case-insensitive match on "cod", "cash_on_delivery" or "cash on
        // delivery". Paid means only "paid". Bank mode needs "not COD and paid". A COD order
        // marked paid, or any other status, shows as due.
        bool isCOD = string.Equals(order.Status?.PaymentMethod?.Trim(), "cod", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(order.Status?.PaymentMethod?.Trim(), "cash_on_delivery", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(order.Status?.PaymentMethod?.Trim(), "cash on delivery", StringComparison.OrdinalIgnoreCase);
        bool isPaid = string.Equals(order.Status?.PaymentStatus?.Trim(), "paid", StringComparison.OrdinalIgnoreCase);
        string modeLabel = (isCOD || !isPaid) ? "DUE (pay later)" : "PAID (bank)";
        // Total falls back to 0 when Amounts is missing. The bank branch also requires total > 0,
        // so a paid order with a zero total goes to PayLater.
        double total = order.Amounts?.Total ?? 0;
        var confirm = await MessageBox2.GetService().ShowMD(
            $"Create a PelbeVan invoice for Evdavex order #{order.OrderId} " +
            $"({order.Items.Count} item(s))?\n\n" +
            $"   Total:   {total:N2} {order.Amounts?.Currency}\n" +
            $"   Mode:    {modeLabel}\n" +
            $"   Customer: {(string.IsNullOrWhiteSpace(order.Customer?.Name) ? "(walk-in)" : order.Customer.Name)}",
            "Add to Invoice", MessageBoxButton.YesNo, MessageBoxImage.Question, false);
        if (confirm != MessageBoxResult.Yes) return;

        // ── 1. Resolve the PelbeVan customer ──────────────────────────────────
        var cust = await FindOrCreateEvdavexCustomerAsync(order);

        // ── 2. Build the invoice ──────────────────────────────────────────
        var inv = new InvoiceMainDatas { Table = "sales_items", invDate = DateTime.Now, invTime = DateTime.Now };

        ApplyEvdavexCustomerToInvoice(inv, cust, order);

        // ── 3. Add each line item ─────────────────────────────────────────
        foreach (var orderItem in order.Items)
        {
            var pelbeVanItem = FindPelbeVanItemByEvdavexProductId(orderItem.ProductId);
            if (pelbeVanItem is null)
            {
                // Race: link was deleted between the pre-check and the loop. Bail cleanly.
                MessageBox2.GetService().ShowE(
                    $"Item '{orderItem.ProductName}' is no longer linked. Cancelling.",
                     EvdavexBankAccountName, MessageType.Warning);
                // Returning here skips SaveInvoice, so the half-built invoice is not saved.
                return;
            }
            try
            {
                // ItemsMainToInvoiceData fills inv._InvoiceData from the catalogue item. The price
                // and quantity overrides below must come after that call and before
                // InvoiceDataToList, or the catalogue values are the ones added.
                await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, isSales: true, pelbeVanItem);
                // Override price + qty from the Evdavex line: the order may have
                // been priced differently from the item's defaults.
                inv._InvoiceData.PriceincTax = orderItem.UnitPrice;
                inv._InvoiceData.qty          = orderItem.Quantity;
                // Persist the line so it shows in inv.Data.
                var added = await PelbeVanInvoiceHelper.InvoiceDataToList(inv);
                if (!added)
                {
                    MessageBox2.GetService().ShowE(
                        $"Could not add '{orderItem.ProductName}' to the invoice.",
                         EvdavexBankAccountName, MessageType.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(
                    $"Failed to add line '{orderItem.ProductName}': {ex.Message}",
                     EvdavexBankAccountName, MessageType.Warning);
                return;
            }
        }

        // If no lines were added, the invoice is not saved.
        if (inv.Data.Count == 0)
        {
            MessageBox2.GetService().ShowE("No line items could be added — cancelling.",
                 EvdavexBankAccountName, MessageType.Warning);
            return;
        }

        // ── 4. Freight through PelbeVan's shipment fields ────────────────────
        double shipping = order.Amounts?.Shipping ?? 0;
        // Freight is written only when positive. Zero or missing shipping leaves the invoice
        // default.
        if (shipping > 0) inv.Shipmentx.ShipmentCharge = shipping;

        // Deliver-to block so the invoice's Shipmentx has the full address for print/email.
        if (order.Delivery?.Address is { } deliveryAddr)
        {
            inv.Shipmentx.ShipmentTo   = deliveryAddr.Name  ?? "";
            inv.Shipmentx.ContactNo    = deliveryAddr.Phone ?? "";
            // Blank parts are skipped. For example, a missing Zip gives "Address, City, State,
            // Country" with no empty slot.
            inv.Shipmentx.ShipmentDetails = string.Join(", ",
                new[] { deliveryAddr.Address, deliveryAddr.City, deliveryAddr.State,
                        deliveryAddr.Zip,     deliveryAddr.Country }
                  .Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        // ── 5. Stamp Evdavex metadata on the Orderx tab ──────────────────
        ApplyEvdavexOrderMetadata(inv, order);

        // ── 6. Route payment through online-bank when paid ────────────────
        if (!isCOD && isPaid && total > 0)
        {
            string bankId = await EnsureEvdavexBankAccountAsync();
            if (string.IsNullOrWhiteSpace(bankId))
            {
                MessageBox2.GetService().ShowE(
                    "Couldn't create or locate the Evdavex bank account — aborting.",
                     EvdavexBankAccountName, MessageType.Warning);
                return;
            }
            inv.BillMode   = BillMode.PosBill;
            inv.BillStatus = "paid";
            inv.CCC        = "Bank";
            // Both the cash-paid text and BankPay carry the full total. The order id doubles as
            // the transaction number.
            inv.CashpaidTxt = total;
            // Single bank payment: clear every other payment mode.
            inv.invPay.XCash   = false;
            inv.invPay.XCard   = false;
            inv.invPay.XUPI    = false;
            inv.invPay.XDue    = false;
            inv.invPay.XWallet = false;
            inv.invPay.XPart   = false;
            inv.invPay.PaymentMethod = "E-Transfer";
            inv.invPay.XBank   = true;
            inv.invPay.BankId  = bankId;
            inv.invPay.BankName= EvdavexBankAccountName;
            inv.invPay.BankPay = total;
            inv.invPay.TrxDate = DateTime.Now;
            inv.invPay.TrxNo   = order.OrderId.ToString();
            inv.invPay.BankRemarks = $"Evdavex order #{order.OrderId} · {order.Status?.PaymentMethod}";
        }
        else
        {
            // PayLater — the company will chase the customer.
            inv.BillMode = BillMode.PayLater;
            // COD: record the whole total as due against the resolved customer.
            if (isCOD)
            {
                // Fresh invPay so we don't carry any default cash payment
                // forward onto a receivable.
                inv.invPay.Dispose();
                if (cust is not null)
                    inv.invPay.Payee   = cust.id;
                // The whole order total becomes the receivable. Payee is set only when a customer
                // row was resolved.
                inv.invPay.invTotal = total;
                inv.invPay.BankPay = 0;
                inv.invPay.cash    = 0;
                inv.invPay.XDue    = true;
                inv.invPay.PaymentMethod = "Due";
            }
        }
        // This runs after either branch. On the paid path it replaces the "Bank" set above with
        // "E-Transfer". On the non-COD unpaid path it takes whatever PaymentMethod invPay already
        // held.
        inv.CCC = inv.invPay.PaymentMethod;

        // ── 7. Save via PelbeVan's standard flow, then surface the preview ───
        await PelbeVanInvoiceHelper.SaveInvoice(inv, print: print);

        // Success is read from the InvoiceSaveSuccess flag on inv, not from a return value.
        if (!inv.InvoiceSaveSuccess)
        {
            MessageBox2.GetService().ShowE(
                $"The invoice could not be saved. Check logs and try again.",
                 EvdavexBankAccountName, MessageType.Warning);
            return;
        }

        string newInv    = inv.InvoiceNo;
        string billMode  = inv.BillMode.ToString();
        // This falls back to "sales_items" if Table was cleared during save.
        string finalTable= string.IsNullOrWhiteSpace(inv.Table) ? "sales_items" : inv.Table;

        MessageBox2.GetService().ShowS(
            $"Evdavex order #{order.OrderId} saved as invoice {newInv}.",
            duration: MessageDuration.Short);

        // Ask the user; if they say no, they can reopen the preview manually.
        var openPreview = await MessageBox2.GetService().ShowMD(
            $"Open the invoice now?",
            "Invoice Created",
            MessageBoxButton.YesNo, MessageBoxImage.Question, false);
        if (openPreview == MessageBoxResult.Yes)
        {
            try
            {
                PelbeVanHelper2.GetService().OpenInvPreview(
                    newInv, billMode, finalTable,
                    true, true, true);
            }
            catch { /* best-effort */ }
        }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().ShowE(
                $"Could not add to invoice: {ex.Message}",
                 EvdavexBankAccountName, MessageType.Warning);
        }
        finally
        {
            IsAddingToInvoice = false;
        }
    }

    #endregion

    #region Query list properties

    /// <summary>
    /// "All" is always first. OnSearchClicked turns "All" into a null status, so the helper list
    /// should not contain "All" itself.
    /// </summary>
    public List<string> OrderStatusOptions =>
        new List<string> { "All" }.Concat(EvdavexHelper.OrderStatus).ToList();

    #endregion

    #region Observable query properties

    [ObservablePropertyAttribute] private DateTime _dateFrom = DateTime.Today;
    [ObservablePropertyAttribute] private DateTime _dateTo = DateTime.Today;

    [ObservablePropertyAttribute] private string _searchEmail = string.Empty;
    [ObservablePropertyAttribute] private string _searchPhone = string.Empty;
    [ObservablePropertyAttribute] private string _searchInvoiceId = string.Empty;
    [ObservablePropertyAttribute] private string _searchOrderStatus = "All";

    [ObservablePropertyAttribute] private string _errorText = string.Empty;

    #endregion

    #region Observable output properties

    /// <summary>Bound ResultsGrid.ItemsSource — only EvdavexOrderSummary rows.</summary>
    public ObservableCollection<EvdavexOrderSummary> SearchResults { get; set; } = new();

    /// <summary>Which order statuses the status-combo offers when editing a row.</summary>
    public List<string> OrderStatusAvailable =>
        EvdavexHelper.OrderStatus.ToList();


    /// <summary>
    /// These totals are computed on each read. Changing SearchResults does not raise their change
    /// events, so RefreshSummary must follow every change.
    /// </summary>
    public double TotalAmount => SearchResults.Sum(x => x.Amount);
    public double OrdersCount => SearchResults.Count();
    public double ItemsCount => SearchResults.Sum(x => x.ItemCount);

    #endregion

    #region Search handler

    /// <summary>
    /// Collects filter inputs, calls the service, and populates
    /// SearchResults + error/count properties.
    /// </summary>
    private async Task OnSearchClicked()
    {
        var res = await EvdavexHelper.CheckOrdersAsync(
            SearchInvoiceId,                    // invoiceId
            SearchPhone,                        // phone
            SearchEmail,                        // email
            DateFrom.ToString("yyyy-MM-dd"), DateTo.ToString("yyyy-MM-dd"),   // from-to
            SearchOrderStatus == "All" ? null : SearchOrderStatus  // status (null = all)
        );

        // Always refresh the bound collection so the counts / TotalAmount properties
        // don't show a stale list when the call fails.
        SearchResults.Clear();

        // On failure the list stays empty, so all three totals read 0 after RefreshSummary.
        if (res is null || !res.IsSuccess || res.Data is null || res.Data.Orders is null)
        {
            ErrorText = "Failed to search orders. Please ensure your Evdavex API key and Base URL are correct, and that the Evdavex service is reachable.";
            RefreshSummary();
            return;
        }

        foreach (var summary in res.Data.Orders)
            SearchResults.Add(summary);

        RefreshSummary();
    }

    private void RefreshSummary()
    {
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(OrdersCount));
        OnPropertyChanged(nameof(ItemsCount));
    }

    #endregion
}
