/*
 * Drives a dashboard screen that searches Evdavex orders and turns a chosen order into a saved
 * sales invoice. A search reads the bound date, email, phone, invoice-id and status fields,
 * refills SearchResults, and then raises change notices for the three summary totals. A row click
 * loads that order's details and hands them, together with this view model, to the attached view,
 * which calls back into OnOrderStatusChangedFromView or AddOrderToInvoiceAsync. Adding to an
 * invoice runs in a fixed order: duplicate check, item-link check, confirmation, customer lookup
 * or creation, line building, shipping and metadata, payment branch, save, and finally an offer to
 * open the result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Collections.ObjectModel;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Dashboard
{
    public partial class EvdavexReportVM : ObservableObject
    {
        /// <summary>
        /// Both dates start at today, so an untouched search covers a single day; OnSearchClicked
        /// sends them as yyyy-MM-dd strings.
        /// </summary>
        [ObservableProperty]
        private DateTime _dateFrom = DateTime.Today;

        [ObservableProperty]
        private DateTime _dateTo = DateTime.Today;

        /// <summary>
        /// Blank search strings are passed to CheckOrdersAsync unchanged; only the status filter is
        /// translated before the call.
        /// </summary>
        [ObservableProperty]
        private string _searchEmail = string.Empty;

        [ObservableProperty]
        private string _searchPhone = string.Empty;

        [ObservableProperty]
        private string _searchInvoiceId = string.Empty;

        /// <summary>
        /// "All" is a sentinel that OnSearchClicked turns into null, which sends no status filter.
        /// </summary>
        [ObservableProperty]
        private string _searchOrderStatus = "All";

        /// <summary>
        /// Cleared and refilled in place rather than replaced, so the view keeps binding to the
        /// same instance; the three summary properties are computed from it.
        /// </summary>
        public ObservableCollection<EvdavexOrderSummary> SearchResults { get; set; } = new();


        /// <summary>
        /// Only the failed-search path in OnSearchClicked writes this; a later successful search
        /// leaves any earlier text in place.
        /// </summary>
        [ObservableProperty]
        private string _errorText = string.Empty;

        #region Order Status Options

        /// <summary>
        /// Built anew on every read: the "All" sentinel followed by every status the helper lists,
        /// for use as a search filter.
        /// </summary>
        public List<string> OrderStatusOptions =>
    [
        "All",
        .. EvdavexHelper.OrderStatus
    ];

        /// <summary>
        /// The same statuses without the "All" sentinel, i.e. only values an order can actually be
        /// given.
        /// </summary>
        public List<string> OrderStatusAvailable => [.. EvdavexHelper.OrderStatus];

        #endregion Order Status Options

        // Busy flag while an order is being turned into an invoice.
        [ObservableProperty]
        private bool _isAddingToInvoice;

        // ── Wiring ───────────────────────────────────────────────────────────
        private IEvdavexReportView _view;

        /// <summary>
        /// Must be called before rows are clicked; OnRowClicked skips showing detail while no view
        /// is attached.
        /// </summary>
        public void SetView(IEvdavexReportView view) => _view = view;

        /// <summary>
        /// Each read of this property creates a new command object that wraps OnSearchClicked.
        /// </summary>
        public IAsyncCommand SearchClick => new RelayCommandAsync(async _ => await OnSearchClicked());

        /// <summary>
        /// Each read creates a new command that passes the clicked summary row to OnRowClicked.
        /// </summary>
        public System.Windows.Input.ICommand RowClickCommand => new ZendeRix.Models.RelayCommand<EvdavexOrderSummary>(OnRowClicked);

        /// <summary>
        /// The local row is updated before the API call is awaited, so the grid shows the new
        /// status at once; the call's result is not inspected here.
        /// </summary>
        public async Task OnOrderStatusChangedFromView(EvdavexOrderSummary summary, string newStatus)
        {
            summary.Status = newStatus;

            await EvdavexHelper.ChangeOrderStatusAsync(
                summary.OrderId,
                new EvdavexChangeOrderStatusRequest { Status = newStatus });
        }

        /// <summary>
        /// Guard for OnRowClicked; it is reset in the finally block, so a failed load or an
        /// exception still re-enables clicks.
        /// </summary>
        private bool _isShowingDetail;

        /// <summary>
        /// Runs as the row command's handler; while one detail load is in flight, further clicks
        /// return at once instead of opening a second dialog.
        /// </summary>
        private async void OnRowClicked(EvdavexOrderSummary obj)
        {
            // Debounce double-clicks — each open spawns a detail dialog.
            if (_isShowingDetail) return;
            _isShowingDetail = true;
            try
            {
                var detail = await EvdavexHelper.GetOrderDetailsAsync(obj.OrderId);
                // A null response, an unsuccessful response and a successful response with no
                // payload all end in the same message and no dialog.
                if (detail == null || !detail.IsSuccess || detail.Data == null)
                {
                    MessageBox2.GetService().Debug("Failed to load order details. Please ensure your Evdavex API key and Base URL are correct, and that the Evdavex service is reachable.", "");
                    return;
                }

                // Passing this lets the detail dialog call AddOrderToInvoiceAsync and the status
                // change on the same view model.
                _view?.ShowOrderDetail(detail.Data, this);
            }
            finally
            {
                _isShowingDetail = false;
            }
        }

        // ── Add to Invoice ───────────────────────────────────────────────────

        private const string EvdavexBankAccountName = "Evdavex";
        /// <summary>
        /// EnsureEvdavexBankAccountAsync both matches and creates the bank account using these
        /// group and sub-group ids together with the name above.
        /// </summary>
        private const string CashAndCashEquivalentsGroupId = "3";
        private const string BankSubGroupId = "21";

        /// <summary>
        /// Strips non-digits and takes the trailing 10 digits so a number entered with a country code matches
        /// the stored local number. Empty input returns empty and shouldn't match anything.
        /// </summary>
        private static string NormalizePhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
            // Keeps only digits, e.g. "+91 98765-43210" becomes "919876543210", twelve digits.
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            // More than ten digits keeps the last ten, so the example gives "9876543210"; ten or
            // fewer are returned as they are.
            return digits.Length > 10 ? digits[^10..] : digits;
        }

        /// <summary>
        /// Matches on moredetails.ecom.Evdavex.IdInteger and returns the first such item, or null
        /// when none matches, the list is not loaded, or enumeration throws.
        /// </summary>
        private static ItemsMain FindPelbeVanItemByEvdavexProductId(int productId)
        {
            try
            {
                return ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                    x != null && x.moredetails?.ecom?.Evdavex?.IdInteger == productId);
            }
            catch { return null; }
        }

        /// <summary>
        /// Existing customers are matched only by normalized phone, so an order that has a name but
        /// no phone always creates a new customer. A null result means walk-in.
        /// </summary>
        private static async Task<CustomerModel> FindOrCreateEvdavexCustomerAsync(EvdavexOrderDetailData order)
        {
            string mob = order.Customer?.Phone?.Trim() ?? "";
            string name = order.Customer?.Name?.Trim() ?? "";
            string email = order.Customer?.Email?.Trim() ?? "";
            // With neither phone nor name there is nothing to match or create. Null makes the
            // invoice a walk-in, which ApplyEvdavexCustomerToInvoice handles.
            if (string.IsNullOrWhiteSpace(mob) && string.IsNullOrWhiteSpace(name)) return null;

            // The customer list is reloaded before searching so that customers added elsewhere
            // since the last load are also considered.
            await CrmStatic._customerList.LoadCustomer();
            var all = CrmStatic._customerList.AllCustomers;
            string mobKey = NormalizePhone(mob);
            CustomerModel existing = null;
            if (!string.IsNullOrEmpty(mobKey))
            {
                existing = all.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.MobNo) && NormalizePhone(c.MobNo) == mobKey);
            }
            if (existing != null) return existing;

            string addr = "", city = "", state = "";
            if (order.Delivery?.Address is { } da)
            {
                // Only the single address field is used; it is dropped when blank, and city and
                // state go into their own fields.
                addr = string.Join(", ", new[] { da.Address }.Where(s => !string.IsNullOrWhiteSpace(s)));
                city = da.City ?? "";
                state = da.State ?? "";
            }

            // The name falls back to the raw phone and then to "Evdavex Customer", so a new row
            // never has a blank name.
            var fresh = new CustomerModel
            {
                Name = string.IsNullOrWhiteSpace(name) ? (mob.Length > 0 ? mob : "Evdavex Customer") : name,
                MobNo = mob,
                address = addr,
                place = city,
                state = state,
                openingDate = DateTime.Now,
                status = "Active",
            };
            // Email is stored in the nested details only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(email)) fresh.moredetails.cusmores.email = email;

            bool ok = await fresh.SaveCustomer();
            if (!ok)
            {
                MessageBox2.GetService().ShowN("Couldn't save the customer row — saving order as walk-in.", EvdavexBankAccountName, 2);
                return null;
            }
            // After the save, the list is reloaded so that, when a phone was given, the returned
            // customer is the stored row found by phone; without a phone, or if that lookup
            // misses, the in-memory object that was saved is returned.
            await CrmStatic._customerList.LoadCustomer();
            all = CrmStatic._customerList.AllCustomers;
            if (!string.IsNullOrEmpty(mobKey))
            {
                var reloaded = all.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.MobNo) && NormalizePhone(c.MobNo) == mobKey);
                if (reloaded != null) return reloaded;
            }
            return fresh;
        }

        /// <summary>
        /// With no customer, only the order's name and phone are copied; otherwise every contact
        /// and tax field comes from the stored customer, not from the order.
        /// </summary>
        private static void ApplyEvdavexCustomerToInvoice(InvoiceMainDatas inv, CustomerModel cust, EvdavexOrderDetailData order)
        {
            if (cust == null)
            {
                inv.Customerx.cosname = order.Customer?.Name ?? "";
                inv.Customerx.CusMob = order.Customer?.Phone ?? "";
                return;
            }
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

        private static void ApplyEvdavexOrderMetadata(InvoiceMainDatas inv, EvdavexOrderDetailData order)
        {
            var orderx = inv.Orderx;
            // Via and ViaRef are exactly what the duplicate query in AddOrderToInvoiceAsync
            // searches for, comparing Via in lower case, so the two must stay in step.
            orderx.Via = "Evdavex";
            orderx.ViaRef = order.OrderId.ToString();

            if (order.Items != null && order.Items.Count > 0)
            {
                // Example: with six lines the text is the first four as "2×Name" joined by " | ",
                // followed by " (+2 more)".
                var preview = string.Join(" | ", order.Items.Take(4).Select(l => $"{l.Quantity}×{l.ProductName}"));
                if (order.Items.Count > 4) preview += $" (+{order.Items.Count - 4} more)";
                orderx.OrderDetails = preview;
            }

            var noteParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(order.Status?.PaymentMethod)) noteParts.Add($"Gateway: {order.Status.PaymentMethod}");
            if (!string.IsNullOrWhiteSpace(order.Status?.PaymentStatus)) noteParts.Add($"Payment: {order.Status.PaymentStatus}");
            noteParts.Add($"Evdavex order #{order.OrderId}");
            // Example: "Gateway: card · Payment: paid · Evdavex order #1234". The order number is
            // always present, and the gateway and payment parts appear only when non-blank.
            orderx.ordernote = string.Join(" · ", noteParts);

            // Phone, date and time are filled only when still empty, so values set earlier are
            // kept.
            if (string.IsNullOrWhiteSpace(orderx.orderPhoneNo)) orderx.orderPhoneNo = order.Customer?.Phone ?? "";
            if (!orderx.OrderDate.HasValue || orderx.OrderDate == null)
                orderx.OrderDate = DateTime.Now.Date;
            if (string.IsNullOrWhiteSpace(orderx.OrderTime))
                orderx.OrderTime = DateTime.Now.ToString("HH:mm");
        }

        /// <summary>
        /// Returns the id of the account named "Evdavex" under the fixed group and sub-group,
        /// creating it if missing; an empty string means it was neither found nor created, and the
        /// caller then aborts.
        /// </summary>
        private static async Task<string> EnsureEvdavexBankAccountAsync()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            var existing = AccountsModel._allAccList._usersList?.FirstOrDefault(a =>
                a.AccType == AccountTypes.Account
                && (a.GroupID == CashAndCashEquivalentsGroupId)
                && (a.SubGroupID == BankSubGroupId)
                && string.Equals(a.Name?.Trim(), EvdavexBankAccountName, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing.id;

            // The opening date is the start of the current financial year, with month 4, day 1
            // used when no government rules are loaded. If today falls in month 2, that date in
            // this year is still ahead of today, so one year is subtracted.
            var fyStart = new DateTime(DateTime.Now.Year, PelbevanPref._govRules?.FYStartM ?? 4, PelbevanPref._govRules?.FYStartD ?? 1);
            if (fyStart > DateTime.Now) fyStart = fyStart.AddYears(-1);
            var acct = new GeneralFinanceAccounts
            {
                AccountName = EvdavexBankAccountName,
                Alias = EvdavexBankAccountName,
                Group = CashAndCashEquivalentsGroupId,
                subGroup = BankSubGroupId,
                AccType = AccountTypes.Account,
                OpDate = fyStart,
            };
            bool ok = await acct.SaveAccount();
            if (!ok) return "";

            // The finance accounts are refreshed and the list reloaded, so the new account's id
            // can be read back using the same match as above.
            await AccountsModel._financeAccounts.LastUpdated();
            await AccountsModel._allAccList.LoadAllAccounts();
            return AccountsModel._allAccList._usersList?.FirstOrDefault(a =>
                a.AccType == AccountTypes.Account
                && (a.GroupID == CashAndCashEquivalentsGroupId)
                && (a.SubGroupID == BankSubGroupId)
                && string.Equals(a.Name?.Trim(), EvdavexBankAccountName, StringComparison.OrdinalIgnoreCase))?.id ?? "";
        }

        /// <summary>
        /// Converts an Evdavex order into a saved sales invoice: duplicate guard, every line must resolve to an
        /// item (via moredetails.ecom.Evdavex.IdInteger), shipping/notes captured, COD vs Paid branched.
        /// Offers to open the new invoice on success.
        /// </summary>
        public async Task AddOrderToInvoiceAsync(EvdavexOrderDetailData order, bool print = false)
        {
            // Reentrancy guard that the view can bind to; the finally block clears it on every
            // return path, including early exits and exceptions.
            if (IsAddingToInvoice) return;
            IsAddingToInvoice = true;
            try
            {
                // An order with null or empty items is rejected before any database access.
                if (order.Items == null || order.Items.Count == 0)
                {
                    MessageBox2.GetService().ShowE("This order has no line items.", "", 2);
                    return;
                }

                // Duplicate guard.
                string existingInv = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `RefNo` FROM `moredetails` " +
                    "WHERE `MoreDetails`->>'$.Orderx.ViaRef' = '" + PelbeVanDb.MEs(order.OrderId.ToString()) + "' " +
                    "  AND LOWER(COALESCE(`MoreDetails`->>'$.Orderx.Via','')) = 'evdavex' " +
                    "LIMIT 1", "", false);
                // Any hit returns that invoice's RefNo. The method stops whether or not the user
                // chooses to open it, so each Evdavex order yields at most one invoice from this
                // path.
                if (!string.IsNullOrWhiteSpace(existingInv))
                {
                    var swDup = MessageBox2.GetService();
                    var r = await swDup.ShowMD(
                        $"Evdavex order #{order.OrderId} was already added as invoice {existingInv}.\n\nOpen the invoice?",
                        "Already added",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (r == MessageBoxResult.Yes)
                    {
                        try { PelbeVanHelper2.GetService().OpenInvPreview(existingInv, "", "sales_items", true, true, true, false, false, false); }
                        catch (Exception) { }
                    }
                    return; // duplicate guard — never create a second invoice
                }

                // Every line needs a PelbeVan item.
                var unmatched = new List<string>();
                // This first pass checks every line before anything is created, so the user sees
                // every unlinked product at once; a missing name falls back to "Product #id".
                foreach (var l in order.Items)
                {
                    if (FindPelbeVanItemByEvdavexProductId(l.ProductId) == null)
                        unmatched.Add($"{l.ProductName ?? $"Product #{l.ProductId}"}");
                }
                if (unmatched.Any())
                {
                    // At most five names are listed; for example, eight unmatched lines give five
                    // bullets and "… and 3 more".
                    string preview = string.Join("\n", unmatched.Take(5).Select(l => $" • {l}"));
                    if (unmatched.Count > 5) preview += $"\n … and {unmatched.Count - 5} more";
                    MessageBox2.GetService().ShowE(
                        $"The following items are not linked to a PelbeVan item:\n\n{preview}\n\nLink them in Evdavex Item Sync before adding to invoice.",
                        "Evdavex", 2);
                    return;
                }

                // Payment terms.
                bool isCOD = string.Equals(order.Status?.PaymentMethod?.Trim(), "cod",                StringComparison.OrdinalIgnoreCase)
                          || string.Equals(order.Status?.PaymentMethod?.Trim(), "cash_on_delivery",   StringComparison.OrdinalIgnoreCase)
                          || string.Equals(order.Status?.PaymentMethod?.Trim(), "cash on delivery",   StringComparison.OrdinalIgnoreCase);
                // Bank payment needs a non-COD method and a "paid" status; COD is recognised from
                // three spellings, ignoring case and surrounding spaces. Every other combination,
                // including a paid COD order, is shown and later saved as due.
                bool isPaid = string.Equals(order.Status?.PaymentStatus?.Trim(), "paid", StringComparison.OrdinalIgnoreCase);
                string paymentMode = !isCOD && isPaid ? "PAID (bank)" : "DUE (pay later)";
                // Missing amounts give a total of 0, which later keeps the order out of the bank
                // branch even when it is marked paid.
                double total = order.Amounts?.Total ?? 0d;

                var wsWarn = MessageBox2.GetService();
                var wGo = await wsWarn.ShowMD(
                    $"Create a PelbeVan invoice for Evdavex order #{order.OrderId} ({order.Items.Count} item(s))?" + "\n\n" +
                    $"   Total:   {total:N2} {order.Amounts?.Currency}" + "\n" +
                    $"   Mode:    {paymentMode}" + "\n" +
                    $"   Customer: {(string.IsNullOrWhiteSpace(order.Customer?.Name) ? "(walk-in)" : order.Customer.Name)}",
                    "Add to Invoice",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Nothing has been written to the database yet, so declining here leaves no trace.
                if (wGo != MessageBoxResult.Yes) return;

                // Find or create the customer.
                var cust = await FindOrCreateEvdavexCustomerAsync(order);

                var invoiceMainDatas = new InvoiceMainDatas
                {
                    Table = "sales_items",
                    invDate = DateTime.Now,
                    invTime = DateTime.Now
                };
                ApplyEvdavexCustomerToInvoice(invoiceMainDatas, cust, order);

                foreach (var orderItem in order.Items)
                {
                    // Each item is looked up again because the item list can change during the
                    // awaits since the first check; if one is now missing, the method cancels
                    // before any save.
                    var itm = FindPelbeVanItemByEvdavexProductId(orderItem.ProductId);
                    if (itm == null)
                    {
                        MessageBox2.GetService().ShowE($"Item '{orderItem.ProductName}' is no longer linked. Cancelling.", EvdavexBankAccountName, 2);
                        return;
                    }
                    try
                    {
                        // ItemsMainToInvoiceData loads the item into the staging _InvoiceData, the
                        // order's unit price (as a tax-inclusive price) and quantity overwrite it,
                        // and InvoiceDataToList then appends the line to Data.
                        await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(invoiceMainDatas, true, itm);
                        invoiceMainDatas._InvoiceData.PriceincTax = orderItem.UnitPrice;
                        invoiceMainDatas._InvoiceData.qty = orderItem.Quantity;
                        bool added = await PelbeVanInvoiceHelper.InvoiceDataToList(invoiceMainDatas);
                        if (!added)
                        {
                            MessageBox2.GetService().ShowE($"Could not add '{orderItem.ProductName}' to the invoice.", EvdavexBankAccountName, 2);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox2.GetService().ShowE($"Failed to add line '{orderItem.ProductName}': {ex.Message}", EvdavexBankAccountName, 2);
                        return;
                    }
                }
                // Safety check that at least one line reached Data before the invoice is saved.
                if (invoiceMainDatas.Data.Count == 0)
                {
                    MessageBox2.GetService().ShowE("No line items could be added — cancelling.", EvdavexBankAccountName, 2);
                    return;
                }

                // Shipment.
                double shipping = order.Amounts?.Shipping ?? 0d;
                // Shipping is set only when positive; zero or missing leaves the invoice's default
                // charge.
                if (shipping > 0)
                    invoiceMainDatas.Shipmentx.ShipmentCharge = shipping;

                if (order.Delivery?.Address is { } da)
                {
                    invoiceMainDatas.Shipmentx.ShipmentTo = da.Name ?? "";
                    invoiceMainDatas.Shipmentx.ContactNo = da.Phone ?? "";
                    // Blank parts are dropped, so an address with no zip code reads "street, city,
                    // state, country".
                    invoiceMainDatas.Shipmentx.ShipmentDetails = string.Join(", ",
                        new[] { da.Address, da.City, da.State, da.Zip, da.Country }.Where(s => !string.IsNullOrWhiteSpace(s)));
                }

                // This must run before the save, because it writes the Via and ViaRef values that
                // later duplicate checks rely on.
                ApplyEvdavexOrderMetadata(invoiceMainDatas, order);

                // Payment branch.
                if (!isCOD && isPaid && total > 0)
                {
                    // The bank branch also needs a positive total; the account is ensured first,
                    // and a blank id aborts before anything is saved.
                    string bankId = await EnsureEvdavexBankAccountAsync();
                    if (string.IsNullOrWhiteSpace(bankId))
                    {
                        MessageBox2.GetService().ShowE("Couldn't create or locate the Evdavex bank account — aborting.", EvdavexBankAccountName, 2);
                        return;
                    }
                    invoiceMainDatas.BillMode = BillMode.PosBill;
                    invoiceMainDatas.BillStatus = "paid";
                    invoiceMainDatas.CCC = "Bank";
                    invoiceMainDatas.CashpaidTxt = total;
                    // All other payment flags are cleared so that only the bank flag carries the
                    // full total, with the order id used as the transaction number.
                    invoiceMainDatas.invPay.XCash = false;
                    invoiceMainDatas.invPay.XCard = false;
                    invoiceMainDatas.invPay.XUPI = false;
                    invoiceMainDatas.invPay.XDue = false;
                    invoiceMainDatas.invPay.XWallet = false;
                    invoiceMainDatas.invPay.XPart = false;
                    invoiceMainDatas.invPay.PaymentMethod = "E-Transfer";
                    invoiceMainDatas.invPay.XBank = true;
                    invoiceMainDatas.invPay.BankId = bankId;
                    invoiceMainDatas.invPay.BankName = EvdavexBankAccountName;
                    invoiceMainDatas.invPay.BankPay = total;
                    invoiceMainDatas.invPay.TrxDate = DateTime.Now;
                    invoiceMainDatas.invPay.TrxNo = order.OrderId.ToString();
                    invoiceMainDatas.invPay.BankRemarks = $"Evdavex order #{order.OrderId} · {order.Status?.PaymentMethod}";
                }
                else
                {
                    // Every other case becomes pay-later. Only COD resets invPay and records the
                    // whole total as due from the customer, with no payee for a walk-in; other
                    // orders keep invPay as constructed.
                    invoiceMainDatas.BillMode = BillMode.PayLater;
                    if (isCOD)
                    {
                        invoiceMainDatas.invPay.Dispose();
                        if (cust != null) invoiceMainDatas.invPay.Payee = cust.id;
                        invoiceMainDatas.invPay.invTotal = total;
                        invoiceMainDatas.invPay.BankPay = 0d;
                        invoiceMainDatas.invPay.cash = 0d;
                        invoiceMainDatas.invPay.XDue = true;
                        invoiceMainDatas.invPay.PaymentMethod = "Due";
                    }
                }

                // This runs after both branches, so in the bank branch the earlier "Bank" value is
                // replaced by "E-Transfer".
                invoiceMainDatas.CCC = invoiceMainDatas.invPay.PaymentMethod;

                await PelbeVanInvoiceHelper.SaveInvoice(invoiceMainDatas, print, false, false);

                // Success is read from a flag on the invoice object, not from the awaited call.
                if (!invoiceMainDatas.InvoiceSaveSuccess)
                {
                    MessageBox2.GetService().ShowE("The invoice could not be saved. Check logs and try again.", EvdavexBankAccountName, 2);
                    return;
                }

                string newInvNumber = invoiceMainDatas.InvoiceNo;
                string billMode = invoiceMainDatas.BillMode.ToString();
                // Falls back to "sales_items" if the save cleared the table name, so the preview
                // still opens the right table.
                string finalTable = string.IsNullOrWhiteSpace(invoiceMainDatas.Table) ? "sales_items" : invoiceMainDatas.Table;

                MessageBox2.GetService().ShowS(
                    $"Evdavex order #{order.OrderId} saved as invoice {newInvNumber}.",
                    "", 2);

                var sw = MessageBox2.GetService();
                var result = await sw.ShowMD(
                    $"Open the invoice now?",
                    "Invoice Created",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Errors while opening the preview are ignored, because the invoice is already
                    // saved at this point.
                    try { PelbeVanHelper2.GetService().OpenInvPreview(newInvNumber, billMode, finalTable, true, true, true, false, false, false); }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the steps above ends here; if it comes after
                // SaveInvoice, the invoice stays saved.
                MessageBox2.GetService().ShowE($"Could not add to invoice: {ex.Message}", EvdavexBankAccountName, 2);
            }
            finally
            {
                IsAddingToInvoice = false;
            }
        }

        private async Task OnSearchClicked()
        {
            var result = await EvdavexHelper.CheckOrdersAsync(
                SearchInvoiceId,
                SearchPhone,
                SearchEmail,
                DateFrom.ToString("yyyy-MM-dd"),
                DateTo.ToString("yyyy-MM-dd"),
                SearchOrderStatus == "All" ? null : SearchOrderStatus);
            // The list is cleared before the result is checked, so a failed search shows an empty
            // grid.
            SearchResults.Clear(); // ObservableCollection notifies the view directly
            if (result == null || !result.IsSuccess || result.Data == null || result.Data.Orders == null)
            {
                ErrorText = "Failed to search orders. Please ensure your Evdavex API key and Base URL are correct, and that the Evdavex service is reachable.";
                // The summary is still refreshed so that the totals drop to zero along with the
                // cleared list.
                RefreshSummary();
                return;
            }
            foreach (var order in result.Data.Orders)
                SearchResults.Add(order);
            RefreshSummary();
        }

        /// <summary>
        /// These totals are recomputed on every read but are not tied to collection changes, so
        /// RefreshSummary must raise their notices after each refill.
        /// </summary>
        public double TotalAmount => SearchResults.Sum(x => x.Amount);
        public double OrdersCount => SearchResults.Count();
        public double ItemsCount => SearchResults.Sum(x => x.ItemCount);

        /// <summary>
        /// Called at the end of both search paths; any other code that changes SearchResults must
        /// also call it to keep the totals current.
        /// </summary>
        private void RefreshSummary()
        {
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(OrdersCount));
            OnPropertyChanged(nameof(ItemsCount));
        }
    }
}
