using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// Jalrarix Galleria orders, pulled from the site's API. Loads, filters and sums the list; selecting an order
    /// opens its detail page, where its status can be reported back to the site or the order can be turned
    /// into a POS invoice.
    /// </summary>
    public partial class PelneNexOrdersVM : ObservableObject
    {
        private const string Via = "PelneNex";
        private const string BankAccountName = "Jalrarix Galleria";
        private const string CashAndCashEquivalentsGroupId = "3";
        private const string BankSubGroupId = "21";
        public ObservableCollection<JalrarixOrder> SearchResults { get; set; } = new();
        /// <summary>Hosting view — shows an order's detail page once it has loaded.</summary>
        IPelneNexOrdersView _view;
        /// <summary>True while an "Add to Invoice" transfer is in flight — disables the detail's action buttons.</summary>
        [ObservableProperty] private bool _isAddingToInvoice;
        public void SetView(IPelneNexOrdersView view) => _view = view;

        #region Filters
        [ObservableProperty] private DateTime _dateFrom = DateTime.Today;
        [ObservableProperty] private DateTime _dateTo = DateTime.Today;
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private string _searchOrderStatus = "All";
        [ObservableProperty] private string _errorText = string.Empty;
        public IAsyncCommand SearchClick => new RelayCommandAsync(async _ => await OnSearchClicked());
        public System.Collections.Generic.List<string> OrderStatusOptions =>
            new System.Collections.Generic.List<string> { "All" }.Concat(PelneNexHelper.OrderStatuses).ToList();
        #endregion

        #region Summary
        /// <summary>
        /// Computed on read. Changes to SearchResults don't raise these, so RefreshSummary must run
        /// after the list is rebuilt.
        /// </summary>
        public double TotalAmount => SearchResults.Sum(x => x.Total);
        public double OrdersCount => SearchResults.Count;
        public double ItemsCount => SearchResults.Sum(x => x.ItemCount);
        #endregion

        #region Row click / status
        public ICommand RowClickCommand => new RelayCommand<JalrarixOrder>(OnRowClicked);
        private bool _isShowingDetail;

        private async Task OnSearchClicked()
        {
            ErrorText = string.Empty;
            // "All" is sent as null rather than as a status name.
            var r = await PelneNexHelper.ListOrdersAsync(DateFrom.Date, SearchOrderStatus == "All" ? null : SearchOrderStatus);
            SearchResults.Clear();
            // On failure the list stays empty and the totals are refreshed to zero.
            if (!r.IsSuccess || r.Data == null) { ErrorText = r.Message; RefreshSummary(); return; }
            var q = SearchText.Trim();
            var qPhone = NormalizePhone(q);
            // The API is given only DateFrom, so the DateTo bound is applied here. Orders with no
            // placed date (DateTime.MinValue) are kept whatever the range, and sort last under the
            // newest-first order.
            foreach (var o in r.Data
                .Where(o => (o.OrderPlacedAt ?? DateTime.MinValue) == DateTime.MinValue || (o.OrderPlacedAt.Value.Date >= DateFrom.Date && o.OrderPlacedAt.Value.Date <= DateTo.Date))
                .Where(o => q.Length == 0
                    || o.OrderId.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || o.CustomerName.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || o.Customer.Email.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || (qPhone.Length > 0 && NormalizePhone(o.CustomerPhone) == qPhone))
                .OrderByDescending(o => o.OrderPlacedAt))
                SearchResults.Add(o);
            RefreshSummary();
            // Find out which of these were already billed — if so, mark them so the list shows
            // "already billed as X" instead of inviting a duplicate PelbeVan invoice.
            await LoadBilledInvoicesAsync();
        }

        /// <summary>Marks every loaded order that was already pulled in as a PelbeVan invoice, by searching the
        /// invoices' moredetails for the order id — so a duplicate isn't even offered.</summary>
        private async Task LoadBilledInvoicesAsync()
        {
            // Blank ids are skipped and duplicates collapsed, so each id appears once in the IN
            // list. With no ids, no query runs.
            var ids = SearchResults.Select(o => o.OrderId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
            if (ids.Count == 0) return;
            try
            {
                // Each id is escaped with MEs and quoted, because the IN list is built as SQL
                // text.
                var inList = string.Join(",", ids.Select(id => "'" + PelbeVanDb.MEs(id) + "'"));
                var rows = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `MoreDetails`->>'$.Orderx.ViaRef' AS `OrderId`, `RefNo` FROM `moredetails` " +
                    $"WHERE `Table` = 'sales_items' AND `MoreDetails`->>'$.Orderx.ViaRef' IN ({inList}) " +
                    "  AND LOWER(COALESCE(`MoreDetails`->>'$.Orderx.Via','')) = '" + PelbeVanDb.MEs(Via.ToLowerInvariant()) + "'",
                    r => new[] { r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetValue(1)?.ToString() ?? "" });
                // First invoice wins if something ever exists twice.
                var billed = rows
                    .GroupBy(r => r[0], StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.OrdinalIgnoreCase);
                // Every row is reset, so an order with no match shows "" instead of a badge from
                // an earlier search.
                foreach (var o in SearchResults)
                    o.PelbevanInvoice = billed.TryGetValue(o.OrderId, out var inv) ? inv : "";
            }
            catch (Exception) { /* badges are best-effort — the list still works without them */ }
        }

        private void RefreshSummary()
        {
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(OrdersCount));
            OnPropertyChanged(nameof(ItemsCount));
        }

        /// <summary>
        /// The list's inline status dropdown changed. Reports it to the site (with the PelbeVan invoice and the
        /// tracking number when there are any) and updates the list row on success; reverts and says why otherwise.
        /// </summary>
        public async Task OnOrderStatusChangedFromView(JalrarixOrder order, string newStatus)
        {
            // A status equal to the current one, ignoring case, is ignored and sends nothing to
            // the site.
            if (string.IsNullOrWhiteSpace(newStatus)
                || string.Equals(newStatus, order.Status, StringComparison.OrdinalIgnoreCase)) return;
            // Captured before the awaits so a failed send restores the row to what it showed.
            var previous = order.Status;
            // An empty lookup result is sent as null rather than "".
            var erpId = await FindInvoiceForOrderAsync(order.OrderId);
            var r = await PelneNexHelper.SendOrderStatusAsync(new JalrarixOrderStatusEvent
            {
                OrderId = order.OrderId,
                Status = newStatus,
                ErpOrderId = string.IsNullOrWhiteSpace(erpId) ? null : erpId,
                TrackingNumber = string.IsNullOrWhiteSpace(order.TrackingNumber) ? null : order.TrackingNumber.Trim()
            });
            if (r.IsSuccess)
            {
                order.Status = newStatus;
                MessageBox2.GetService().ShowI($"Order {order.OrderId} marked {newStatus} on Jalrarix Galleria", "", 2);
            }
            else
            {
                order.Status = previous;   // bounce the dropdown back
                MessageBox2.GetService().ShowE(r.Message, "Jalrarix Galleria", 2);
            }
        }
        #endregion

        private async void OnRowClicked(JalrarixOrder obj)
        {
            // Stops a second click from opening another detail page while the fetch is awaited.
            // The flag is cleared in the finally.
            if (_isShowingDetail || obj == null) return;
            _isShowingDetail = true;
            try
            {
                var r = await PelneNexHelper.GetOrderAsync(obj.OrderId);
                // An empty result must not replace the row the list already has.
                var order = r.IsSuccess && r.Data != null && !string.IsNullOrWhiteSpace(r.Data.OrderId) ? r.Data : obj;
                _view?.ShowOrderDetail(order, this);
            }
            finally { _isShowingDetail = false; }
        }

        // ==================================================================
        //  ADD TO INVOICE — Jalrarix Galleria orders bill into PelbeVan as regular POS invoices.
        //  Reached from the detail page's Add to Invoice button.
        // ==================================================================

        private static string NormalizePhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            // Keeps only the last ten digits, so numbers with and without a country prefix compare
            // equal: "+1 (555) 123-4567" gives "15551234567", which becomes "5551234567". Shorter
            // numbers are returned whole.
            return digits.Length > 10 ? digits[^10..] : digits;
        }

        /// <summary>
        /// The PelbeVan invoice Jalrarix order <paramref name="orderId"/> was already billed as — found through the
        /// order id stored with the invoice (Orderx.ViaRef + Via=PelneNex) and searched server-side.
        /// </summary>
        internal static async Task<string> FindInvoiceForOrderAsync(string orderId)
        {
            var inv = await PelbeVanDb.MySQLStringAsync(
                "SELECT `RefNo` FROM `moredetails` WHERE `Table` = 'sales_items' AND " +
                "`MoreDetails`->>'$.Orderx.ViaRef' = '" + PelbeVanDb.MEs(orderId) + "' " +
                "  AND LOWER(COALESCE(`MoreDetails`->>'$.Orderx.Via','')) = '" + PelbeVanDb.MEs(Via.ToLowerInvariant()) + "' " +
                "LIMIT 1");
            return inv ?? "";
        }

        /// <summary>
        /// The site's name/mobile/email match to the PelbeVan customer list (email first, then phone), creating
        /// the customer when neither exists. With no details at all it's a walk-in (null).
        /// </summary>
        static async Task<CustomerModel> FindOrCreateCustomerAsync(JalrarixOrder order)
        {
            var mob = order.CustomerPhone.Trim();
            var name = order.CustomerName.Trim();
            var email = order.Customer.Email.Trim();
            // With no phone, name or email the order is a walk-in, and callers treat null that
            // way.
            if (mob.Length == 0 && name.Length == 0 && email.Length == 0) return null;
            var mobKey = NormalizePhone(mob);
            await CrmStatic._customerList.LoadCustomer();
            // This is a local function so it can run again after the reload below. An email match
            // always beats a phone match.
            CustomerModel matched() =>
                (email.Length == 0 ? null : CrmStatic._customerList.AllCustomers.FirstOrDefault(c =>
                    string.Equals(c.moredetails?.cusmores?.email?.Trim(), email, StringComparison.OrdinalIgnoreCase)))
                ?? (mobKey.Length == 0 ? null : CrmStatic._customerList.AllCustomers.FirstOrDefault(c =>
                    !string.IsNullOrWhiteSpace(c.MobNo) && NormalizePhone(c.MobNo) == mobKey));
            var existing = matched();
            if (existing != null) return existing;
            var fresh = new CustomerModel
            {
                Name = name.Length > 0 ? name : (mob.Length > 0 ? mob : (email.Length > 0 ? email : "Jalrarix Galleria Customer")),
                MobNo = mob, address = order.Shipping.Address, place = order.Shipping.City,
                state = order.Shipping.State, openingDate = DateTime.Now, status = "Active"
            };
            if (!string.IsNullOrWhiteSpace(email)) fresh.moredetails.cusmores.email = email;
            if (!await fresh.SaveCustomer())
            {
                MessageBox2.GetService().ShowN("Couldn't save the customer — saving the order as walk-in.", BankAccountName, 2);
                return null;
            }
            // Reloads so the saved record is returned from the list. The unsaved object is
            // returned only if it can't be matched after the reload.
            await CrmStatic._customerList.LoadCustomer();
            return matched() ?? fresh;
        }

        /// <summary>The invoice's customer — the matched customer, or the order's name and phone for a walk-in.</summary>
        static void ApplyCustomerToInvoice(InvoiceMainDatas inv, CustomerModel cust, JalrarixOrder order)
        {
            // A walk-in gets only the order's name and phone. No customer id is set.
            if (cust == null) { inv.Customerx.cosname = order.CustomerName; inv.Customerx.CusMob = order.CustomerPhone; return; }
            inv.Customerx.cosid = cust.id;
            inv.Customerx.cosname = cust.Name;
            inv.Customerx.CusMob = cust.MobNo;
            inv.Customerx.UID = cust.UID;
            inv.Customerx.state = cust.state;
            inv.Customerx.statecode = cust.statecode;
            inv.Customerx.GSTIN = cust.GSTIN;
            inv.Customerx.group = cust.group;
            inv.Customerx.CusAddress = cust.address;
            inv.Customerx.CusCity = cust.place;
            inv.Customerx.place = cust.place;
        }

        /// <summary>
        /// Stamps the order's origin + header fields onto the invoice. The Via/ViaRef pair is what the
        /// "already billed" lookups key on ($.Orderx.Via/$.Orderx.ViaRef), so Via must be PelneNex.
        /// </summary>
        static void ApplyOrderMetadata(InvoiceMainDatas inv, JalrarixOrder order)
        {
            var o = inv.Orderx;
            o.Via = Via;
            o.ViaRef = order.OrderId;
            // Example: six items give "2×A | 1×B | 1×C | 3×D (+2 more)".
            if (order.Items.Count > 0)
            {
                // First four lines as "qty×name", then a count of the rest.
                var ordLine = string.Join(" | ", order.Items.Take(4).Select(l => $"{l.Quantity}×{l.Name}"));
                if (order.Items.Count > 4) ordLine += $" (+{order.Items.Count - 4} more)";
                o.OrderDetails = ordLine;
            }
            var note = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(order.PaymentMethod)) note.Add("Payment: " + order.PaymentMethod);
            if (!string.IsNullOrWhiteSpace(order.PaymentStatus)) note.Add(order.PaymentStatus);
            if (!string.IsNullOrWhiteSpace(order.PaymentReference)) note.Add("Ref " + order.PaymentReference);
            note.Add($"Jalrarix Galleria order {order.OrderId}");
            // Example: "Payment: card · paid · Ref X1 · Jalrarix Galleria order 123". The order id
            // is always the last part.
            o.ordernote = string.Join(" · ", note);
            // Values already on the invoice are kept; only blanks are filled.
            if (string.IsNullOrWhiteSpace(o.orderPhoneNo)) o.orderPhoneNo = order.CustomerPhone;
            if (o.OrderDate == null) o.OrderDate = DateTime.Now.Date;
            if (string.IsNullOrWhiteSpace(o.OrderTime)) o.OrderTime = DateTime.Now.ToString("HH:mm");
        }

        /// <summary>The shared "Jalrarix Galleria" bank account id — found by name under the "Cash &amp; Cash
        /// Equivalents"/"Bank" groups, or created there with the current financial year's start as opening date.</summary>
        static async Task<string> EnsureBankAccountAsync()
        {
            bool isBankAccount(AllAccounts a) => a.AccType == AccountTypes.Account && a.GroupID == CashAndCashEquivalentsGroupId
                && a.SubGroupID == BankSubGroupId && string.Equals(a.Name?.Trim(), BankAccountName, StringComparison.OrdinalIgnoreCase);
            await AccountsModel._allAccList.LoadAllAccounts();
            var existing = AccountsModel._allAccList._usersList?.FirstOrDefault(isBankAccount);
            if (existing != null) return existing.id;
            var fyStart = new DateTime(DateTime.Now.Year, PelbevanPref._govRules?.FYStartM ?? 4, PelbevanPref._govRules?.FYStartD ?? 1);
            if (fyStart > DateTime.Now) fyStart = fyStart.AddYears(-1);
            var acc = new GeneralFinanceAccounts
            {
                AccountName = BankAccountName, Alias = BankAccountName,
                Group = CashAndCashEquivalentsGroupId, subGroup = BankSubGroupId, AccType = AccountTypes.Account,
                OpDate = fyStart
            };
            if (!await acc.SaveAccount()) return "";
            // The list is reloaded so the new account's id can be read back. An empty string tells
            // the caller the account couldn't be saved or found.
            await AccountsModel._financeAccounts.LastUpdated();
            await AccountsModel._allAccList.LoadAllAccounts();
            return AccountsModel._allAccList._usersList?.FirstOrDefault(isBankAccount)?.id ?? "";
        }

        /// <summary>"COD" / "Cash on Delivery" / "cash" — any cash-on-delivery spelling; case-insensitive.</summary>
        private static bool IsCashOnDelivery(string method)
        {
            var m = method.Trim().ToLowerInvariant();
            // Plain "cash" also counts as cash on delivery.
            return m is "cod" or "cash_on_delivery" or "cash on delivery" or "cash";
        }

        private static bool IsPaid(JalrarixOrder order)
        {
            var s = order.PaymentStatus.Trim().ToLowerInvariant();
            return s is "paid" or "captured" or "success" or "succeeded" or "completed";
        }

        /// <summary>
        /// Turns a Jalrarix Galleria order into a PelbeVan invoice (already-billed check → mapping check → confirm →
        /// customer → items → shipping → Orderx origin → bank/due → save → open). <paramref name="print"/>
        /// is passed on to the invoice save.
        /// </summary>
        public async Task AddOrderToInvoiceAsync(JalrarixOrder order, bool print = false)
        {
            // Re-entry guard for the Add to Invoice button. Every early return below still passes
            // through the finally, which clears the flag.
            if (IsAddingToInvoice) return;
            IsAddingToInvoice = true;
            try
            {
            if (order.Items.Count == 0) { MessageBox2.GetService().ShowE("This order has no items.", "", 2); return; }
            // This runs before the mapping check and the confirm, so an order already billed is
            // never offered a second invoice.
            var existingInv = await FindInvoiceForOrderAsync(order.OrderId);
            if (!string.IsNullOrWhiteSpace(existingInv))
            {
                if (await MessageBox2.GetService().ShowMD($"Jalrarix Galleria order {order.OrderId} was already billed as invoice {existingInv}.\n\nOpen the invoice?", "Already billed", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try { PelbeVanHelper2.GetService().OpenInvPreview(existingInv, "", "sales_items"); } catch (Exception) { }
                }
                return;
            }
            // Website lines not linked to a PelbeVan item block the bill — settle them in Jalrarix Galleria Item Sync first.
            var unmapped = order.Items.Where(i => PelneNexSync.FindForOrderLine(i) == null)
                .Select(i => i.Name + (string.IsNullOrWhiteSpace(i.Variant) ? "" : " — " + i.Variant) + (string.IsNullOrWhiteSpace(i.Sku) ? "" : " (SKU " + i.Sku + ")")).ToList();
            if (unmapped.Any())
            {
                var preview = string.Join("\n", unmapped.Take(5).Select(l => " • " + l));
                // Example: seven unlinked lines list five, then "… and 2 more".
                if (unmapped.Count > 5) preview += $"\n … and {unmapped.Count - 5} more";
                MessageBox2.GetService().ShowE("These website items are not linked to a PelbeVan item:\n\n" + preview
                    + "\n\nLink them in Jalrarix Galleria Item Sync first.", "Jalrarix Galleria", 2);
                return;
            }

            var cod = IsCashOnDelivery(order.PaymentMethod);
            // Cash on delivery is always billed as due, even when the site's payment status reads
            // paid.
            bool isPaid = !cod && IsPaid(order);
            var modeLabel = isPaid ? "PAID (bank)" : "DUE (pay later)";
            // The site's discount is never applied to the lines; the confirm only warns about it.
            var leftover = order.Discount > 0 ? $"\n\n   Website discount {order.Discount:N2} is not applied — adjust it on the invoice if needed." : "";
            if (await MessageBox2.GetService().ShowMD("Create a PelbeVan invoice for Jalrarix Galleria order " + order.OrderId + $" ({order.Items.Count} item(s))?"
                + $"\n\n   Total:   {order.Total:N2} {order.Currency}\n   Mode:    {modeLabel}\n   Customer: {(string.IsNullOrWhiteSpace(order.CustomerName) ? "(walk-in)" : order.CustomerName)}" + leftover,
                "Add to Invoice", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var cust = await FindOrCreateCustomerAsync(order);
            var inv = new InvoiceMainDatas { Table = "sales_items", invDate = DateTime.Now, invTime = DateTime.Now };
            ApplyCustomerToInvoice(inv, cust, order);
            foreach (var line in order.Items)
            {
                // The linked item, or its linked variant when there is one. Never falls back to a NAME search:
                // that could bill the wrong product.
                var matched = PelneNexSync.FindForOrderLine(line);
                if (matched == null)
                {
                    MessageBox2.GetService().ShowE("'" + line.Name + "' is no longer linked. Cancelling.", "Jalrarix Galleria", 2);
                    return;
                }
                try
                {
                    var d = matched.Item;
                    var mv = matched.Variant;
                    if (mv != null)
                    {
                        // The variant row is matched by item uid and variant index, and also by
                        // VCode when the link has one. When no row or item object is found, the
                        // base item is billed.
                        var vLib = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y =>
                            y.UID == matched.Item.uidx && y.IsVariant && y.Variant != null
                            && y.Variant.VIdx == mv.VIdx && (string.IsNullOrEmpty(mv.VCode) || y.Variant.VCode == mv.VCode));
                        if (vLib != null)
                        {
                            var vObj = PelbeVanItemHelper.BarcodeLibToItem(vLib, line.Quantity).Item1;
                            if (vObj != null) d = vObj;
                        }
                    }
                    await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, true, d);
                    // These are assigned after ItemsMainToInvoiceData, so the site's unit price
                    // and quantity take precedence over what it filled in.
                    inv._InvoiceData.PriceincTax = line.UnitPrice;
                    inv._InvoiceData.qty = line.Quantity;
                    if (!await PelbeVanInvoiceHelper.InvoiceDataToList(inv))
                    { MessageBox2.GetService().ShowE("Could not add '" + line.Name + "' to the invoice.", "Jalrarix Galleria", 2); return; }
                }
                catch (Exception ex)
                { MessageBox2.GetService().ShowE("Failed to add '" + line.Name + "': " + ex.Message, "Jalrarix Galleria", 2); return; }
            }
            // Guards against saving an invoice with no lines.
            if (inv.Data.Count == 0) { MessageBox2.GetService().ShowE("No items could be added — cancelling.", "Jalrarix Galleria", 2); return; }

            if (order.ShippingCharge + order.OtherCharges > 0) inv.Shipmentx.ShipmentCharge = order.ShippingCharge + order.OtherCharges;
            inv.Shipmentx.ShipmentTo = order.Shipping.Name;
            inv.Shipmentx.ContactNo = order.Shipping.Phone;
            inv.Shipmentx.ShipmentDetails = order.Shipping.OneLine;
            ApplyOrderMetadata(inv, order);

            // A paid order with a zero total also takes the pay-later branch.
            if (isPaid && order.Total > 0)
            {
                var bankId = await EnsureBankAccountAsync();
                if (string.IsNullOrWhiteSpace(bankId))
                { MessageBox2.GetService().ShowE("Couldn't create or find the Jalrarix Galleria bank account — cancelling.", "Jalrarix Galleria", 2); return; }
                inv.BillMode = BillMode.PosBill;
                inv.BillStatus = "paid";
                inv.CashpaidTxt = order.Total;
                var pay = inv.invPay;
                // All other payment modes are cleared so the bank transfer is the only one
                // recorded.
                pay.XCash = false; pay.XCard = false; pay.XUPI = false; pay.XDue = false; pay.XWallet = false; pay.XPart = false;
                pay.PaymentMethod = "E-Transfer";
                pay.XBank = true;
                pay.BankId = bankId;
                pay.BankName = BankAccountName;
                pay.BankPay = order.Total;
                pay.TrxDate = DateTime.Now;
                // Falls back to the order id when the site gave no payment reference.
                pay.TrxNo = string.IsNullOrWhiteSpace(order.PaymentReference) ? order.OrderId : order.PaymentReference;
                pay.BankRemarks = $"Jalrarix Galleria order {order.OrderId} · {order.PaymentMethod}";
            }
            else
            {
                // "paying later" — the whole total stays due on the customer (Bank untouched)
                inv.BillMode = BillMode.PayLater;
                if (cust != null)
                {
                    inv.invPay.Dispose();
                    inv.invPay.Payee = cust.id;
                    inv.invPay.invTotal = order.Total;
                    inv.invPay.BankPay = 0;
                    inv.invPay.cash = 0;
                    inv.invPay.XDue = true;
                    inv.invPay.PaymentMethod = "Due";
                }
                // A walk-in has no account to carry a due, so its payment is left as it is.
            }
            // For a walk-in on pay-later this is whatever payment method invPay already held.
            inv.CCC = inv.invPay.PaymentMethod;

            await PelbeVanInvoiceHelper.SaveInvoice(inv, print, false);
            if (!inv.InvoiceSaveSuccess)
            { MessageBox2.GetService().ShowE("The invoice could not be saved. Check the logs and try again.", "Jalrarix Galleria", 2); return; }
            var newInv = inv.InvoiceNo;
            // Falls back to "sales_items" if the save left Table blank.
            var finalTable = string.IsNullOrWhiteSpace(inv.Table) ? "sales_items" : inv.Table;
            MessageBox2.GetService().ShowS($"Jalrarix Galleria order {order.OrderId} saved as invoice {newInv}.", "", 2);
            // Prefers the invoice ref stored with the order's origin in moredetails. It falls back
            // to InvoiceNo when the lookup is empty or throws.
            try { order.PelbevanInvoice = await FindInvoiceForOrderAsync(order.OrderId) is { Length: > 0 } inv2 ? inv2 : newInv; } catch { order.PelbevanInvoice = newInv; }
            if (await MessageBox2.GetService().ShowMD("Open the invoice now?", "Invoice Created", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try { PelbeVanHelper2.GetService().OpenInvPreview(newInv, inv.BillMode.ToString(), finalTable); } catch (Exception) { }
            }
            }
            catch (Exception ex)
            { MessageBox2.GetService().ShowE("Could not add to invoice: " + ex.Message, "Jalrarix Galleria", 2); }
            finally { IsAddingToInvoice = false; }
        }
    }
}
