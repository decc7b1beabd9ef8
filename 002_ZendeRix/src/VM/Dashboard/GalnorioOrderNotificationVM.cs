using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.cs;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// ViewModel for the order notification modal.
    /// Lets the user review a web order and convert it to a PelbeVan sales invoice.
    /// </summary>
    public partial class GalnorioOrderNotificationVM : ObservableObject
    {
        private readonly GalnorioSyncEvent _event;
        private readonly GalnorioOrderPayload _order;

        /// <summary>
        /// Name of the ledger bank account that receives prepaid Galnorio orders.
        /// </summary>
        private const string GalnorioBankAccountName = "Galnorio";

        /// <summary>Group ID of the Cash &amp; Cash Equivalents group the bank account belongs to.</summary>
        private const string CashAndCashEquivalentsGroupId = "3";

        /// <summary>SubGroupID of the Bank account-type rows.</summary>
        private const string BankSubGroupId = "21";

        [ObservableProperty] private string _orderNumber = "";
        [ObservableProperty] private string _customerName = "";
        [ObservableProperty] private string _customerPhone = "";
        [ObservableProperty] private decimal _subtotal;
        [ObservableProperty] private decimal _taxTotal;
        [ObservableProperty] private decimal _deliveryFee;
        [ObservableProperty] private decimal _total;

        [ObservableProperty] private string _source = "";
        [ObservableProperty] private string _paymentMethod = "";
        [ObservableProperty] private string _paymentStatus = "";

        [ObservableProperty] private bool _isPrepaid;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private string _targetTable = "";
        [ObservableProperty] private string _statusText = "";

        /// <summary>
        /// Line items bound to the rows grid. Each row carries the PelbeVan item match, so the
        /// user can see at a glance which Galnorio products failed to map.
        /// </summary>
        public ObservableCollection<GalnorioOrderItemRow> Items { get; } = new();

        /// <summary>
        /// Number of unlinked Galnorio items on this order. Accepting is refused until every
        /// item maps to a PelbeVan item, so no incomplete invoice is created.
        /// </summary>
        [ObservableProperty] private int _unlinkedCount;

        public GalnorioOrderNotificationVM(GalnorioSyncEvent ev, GalnorioOrderPayload order)
        {
            _event = ev;
            _order = order;

            OrderNumber = order.OrderNumber;
            CustomerName = order.CustomerName;
            CustomerPhone = order.CustomerPhone;
            Source = order.Source;
            PaymentMethod = order.PaymentMethod;
            PaymentStatus = order.PaymentStatus;
            // Amounts that fail to parse become 0 instead of failing the dialog.
            Subtotal = DecimalString.ParseOrZero(order.Subtotal);
            TaxTotal = DecimalString.ParseOrZero(order.TaxTotal);
            DeliveryFee = DecimalString.ParseOrZero(order.DeliveryFee);
            Total = DecimalString.ParseOrZero(order.Total);

            // Only a status of "PAID", in any letter case, counts as prepaid; null or any other
            // status does not. TargetTable is not read again in this class.
            IsPrepaid = order.PaymentStatus?.Equals("PAID", StringComparison.OrdinalIgnoreCase) ?? false;
            TargetTable = IsPrepaid ? "Sales" : "Order";

            foreach (var it in order.Items)
            {
                var match = FindPelbeVanItem(it.ProductId);
                var row = new GalnorioOrderItemRow
                {
                    Name = it.Name,
                    Quantity = it.Quantity,
                    UnitPrice = DecimalString.ParseOrZero(it.UnitPrice),
                    LineTotal = DecimalString.ParseOrZero(it.LineTotal),
                    ProductId = it.ProductId,
                    PelbeVanItemUid = match?.uidx ?? "",
                    PelbeVanItemName = match?.Name ?? "",
                    IsLinked = match != null,
                };
                // Recompute unlinked count when a manual link is attached after construction.
                row.LinkedChanged = new Action(RecomputeUnlinked);
                Items.Add(row);
            }
            // Counts the rows that matched automatically. With no items the count is 0 and
            // StatusText stays empty.
            RecomputeUnlinked();
        }

        private void RecomputeUnlinked()
        {
            UnlinkedCount = Items.Count(i => !i.IsLinked);
            StatusText = UnlinkedCount > 0
                ? $"{UnlinkedCount} item(s) not linked to PelbeVan — search and link each below before accepting."
                : "";
        }

        /// <summary>
        /// Attempts to find a PelbeVan item matching the Galnorio product id.
        /// </summary>
        private static ItemsMain? FindPelbeVanItem(string galnorioProductId)
        {
            if (string.IsNullOrWhiteSpace(galnorioProductId))
                return null;

            try
            {
                // Search the items list for a matching Galnorio ID
                var items = ItemsModel._itemList?.ItemList;

                // Ids are compared exactly, case included. When several items carry the same
                // Galnorio id, the first in the list wins, and a missing list gives null.
                return items?.FirstOrDefault(x => x?.moredetails?.ecom?.Galnorio?.id == galnorioProductId);
            }
            catch
            {
                // Any failure while scanning counts as no match, which leaves the row unlinked.
                return null;
            }
        }

        /// <summary>
        /// Set by the window so Accept/Reject can close the dialog from the ViewModel.
        /// </summary>
        public Action? CloseDialog { get; set; }

        /// <summary>
        /// True when the merchant accepted and the invoice was created successfully.
        /// </summary>
        public bool Accepted { get; private set; }

        /// <summary>
        /// True when the merchant rejected the order.
        /// </summary>
        public bool Rejected { get; private set; }

        /// <summary>
        /// A new command is built on every read. Repeated runs are stopped by the IsBusy checks in
        /// AcceptAsync and RejectAsync, not by the command.
        /// </summary>
        public System.Windows.Input.ICommand AcceptCommand => new RelayCommandAsync(async _ => await AcceptAsync());
        public System.Windows.Input.ICommand RejectCommand => new RelayCommandAsync(async _ => await RejectAsync());

        /// <summary>
        /// Creates a PelbeVan sales invoice from the Galnorio order, saves it, updates the
        /// inbox status to ACCEPTED, and notifies Galnorio via the Accept API.
        /// </summary>
        public async System.Threading.Tasks.Task AcceptAsync()
        {
            // Ignores a second Accept while one is running; IsBusy is cleared in the finally
            // block.
            if (IsBusy) return;

            // Hard guard — the user must link every unlinked Galnorio item to a PelbeVan item first.
            if (Items.Any(i => !i.IsLinked))
            {
                var unlinkedNames = string.Join(", ",
                    Items.Where(i => !i.IsLinked).Select(i => i.Name));
                MessageBox2.GetService().ShowE(
                    "Cannot accept — these items are not linked to a PelbeVan item: " + unlinkedNames +
                    ". Use the search box on each unlinked line to link it, then Accept.",
                    GalnorioBankAccountName, 2);
                return;
            }

            IsBusy = true;
            StatusText = "Processing…";
            try
            {
                // Refuse to create a second invoice for the same Galnorio order.
                if (!string.IsNullOrWhiteSpace(_event.EntityId))
                {
                    // Match only invoices that were created from a Galnorio order.
                    var existingInv = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `RefNo` FROM `moredetails` WHERE `MoreDetails`->>'$.Orderx.ViaRef' = '" + PelbeVanDb.MEs(_event.EntityId) + "' " +
                        "  AND LOWER(COALESCE(`MoreDetails`->>'$.Orderx.Via','')) = 'galnorio' LIMIT 1", "");
                    if (!string.IsNullOrWhiteSpace(existingInv))
                    {
                        StatusText = "Already accepted as invoice " + existingInv + ".";
                        MessageBox2.GetService().ShowN(
                            $"Galnorio order #{_order.OrderNumber} was already accepted (invoice {existingInv}). Open it from the orders report.",
                            "Already accepted", 2);
                        // For an order that already has an invoice, the inbox and the ordering
                        // service reach the same end state as on a first accept, and nothing new
                        // is saved.
                        Accepted = true;
                        await GalnorioOrderStatus.UpdateInboxStatusAsync(_event.Id, "ACCEPTED");
                        _ = GalnorioHelper.AcceptOrderAsync(_event.EntityId, existingInv);
                        CloseDialog?.Invoke();
                        return;
                    }
                }

                // ---- decide mode ----
                bool isPos = SettingsModel._PelbevanSet?.PosM ?? false;

                // A missing settings object counts as non-POS. isPos also decides below whether a
                // KOT is printed.
                var billMode = isPos ? BillMode.PosOrder : BillMode.SalesOrder;
                var inv = new ZendeRix.Models.SalesModel.InvoiceMainDatas
                {
                    Table = "orders",
                    BillMode = billMode,
                    invDate = DateTime.Now,
                    invTime = DateTime.Now
                };

                // ---- find (or create) the matching PelbeVan customer ----
                // Strategy:
                //   1. Customer linked via the order's QR code.
                //   2. Otherwise a mobile number match, or a new customer built from
                //      the order's name, phone and delivery address.
                var cust = await ResolveCustomerByLinkedQrAsync()
                           ?? await FindOrCreateGalnorioCustomerAsync();
                ApplyGalnorioCustomerToInvoice(inv, cust);

                // Best-effort credit-book link; failures never block the order.
                await TryLinkCreditBookAsync(cust);

                // ---- add each line item ----
                foreach (var it in _order.Items)
                {
                    // The item is looked up again by Galnorio id instead of being taken from the
                    // row. If the item list no longer maps this product, the whole accept stops
                    // with nothing saved.
                    var match = FindPelbeVanItem(it.ProductId);
                    if (match == null)
                    {
                        StatusText = $"Item '{it.Name}' is no longer linked. Cancelling.";
                        // Every early return before SaveInvoice leaves the inbox status untouched,
                        // so the order can be accepted later. The finally block still clears
                        // IsBusy.
                        return;
                    }
                    try
                    {
                        // When the ordered variant matches a child code of the item, sell that child.
                        var lineItem = ResolveOrderedChild(match, it.VariantId);
                        // Price and quantity are written after the helper call so that the order's
                        // values, not whatever the helper filled in, end up on the line. An
                        // unparseable unit price becomes 0.
                        await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, true, lineItem);
                        inv._InvoiceData.PriceincTax = (double)DecimalString.ParseOrZero(it.UnitPrice);
                        inv._InvoiceData.qty = it.Quantity;

                        if (!await PelbeVanInvoiceHelper.InvoiceDataToList(inv))
                        {
                            StatusText = $"Could not add '{it.Name}' to the invoice.";
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox2.GetService().ShowE($"Failed to add line '{it.Name}': {ex.Message}", GalnorioBankAccountName, 2);
                        return;
                    }
                }

                // An order that arrives with no items ends here with nothing saved.
                if (inv.Data.Count == 0)
                {
                    StatusText = "No line items could be added — cancelling.";
                    return;
                }

                // ---- delivery fee → Shipment.ShipmentCharge ----
                if (DeliveryFee > 0)
                    inv.Shipmentx.ShipmentCharge = (double)DeliveryFee;

                // ---- order metadata: Via / ViaRef / Note ----
                ApplyGalnorioOrderMetadata(inv);

                // ---- restaurant table assignment for QR / dine-in orders ----
                await ApplyGalnorioDineInTable(inv);

                // The status is stamped before saving so it is stored with the invoice.
                GalnorioOrderStatus.StampOrderStatus(inv.Orderx, "ACCEPTED");

                // ---- prepaid orders are booked into the Galnorio bank account ----
                if (IsPrepaid && Total > 0)
                {
                    var bankId = await EnsureGalnorioBankAccountAsync();
                    if (string.IsNullOrWhiteSpace(bankId))
                    {
                        MessageBox2.GetService().ShowE(
                            "Couldn't create or locate the Galnorio bank account — aborting so the advance isn't miscategorised.",
                            GalnorioBankAccountName, 2);
                        return;
                    }
                    // The advance is the full order total as sent, not a sum of the invoice lines.
                    // BankPay uses the same figure.
                    inv.Orderx.AdvanceAmount = (double)Total;
                    ApplyGalnorioBankPayment(inv, bankId);
                }

                // ---- save to PelbeVan ----
                await PelbeVanInvoiceHelper.SaveInvoice(inv, false, false, false, null);

                // If the save aborted, bail out before changing the inbox status so a retry picks it back up.
                if (!inv.InvoiceSaveSuccess)
                {
                    StatusText = "The invoice could not be saved. Check logs and try again.";
                    MessageBox2.GetService().ShowE("The invoice could not be saved.", GalnorioBankAccountName, 2);
                    return;
                }

                // The table falls back to "orders" when the save left it blank.
                string newInv = inv.InvoiceNo;
                string newTable = string.IsNullOrWhiteSpace(inv.Table) ? "orders" : inv.Table;
                string newMode = inv.BillMode.ToString();

                // The inbox is marked before the service is told. The accept call is not awaited,
                // so its failure never reaches this dialog and does not undo the local accept.
                await GalnorioOrderStatus.UpdateInboxStatusAsync(_event.Id, "ACCEPTED");
                _ = GalnorioHelper.AcceptOrderAsync(_event.EntityId, newInv);

                // ---- print KOT for POS-mode Galnorio orders ----
                if (isPos)
                {
                    // KOT or flag failures are swallowed, since the invoice is already saved and
                    // reported as accepted.
                    try
                    {
                        await PelbeVanInvoiceHelper.printkot(inv, newInv);

                        if (SettingsModel._PelbevanSet?.KotPrintOnDesktop ?? false)
                        {
                            // Only rows whose refinvoice is still empty are changed, so an
                            // existing value is never overwritten.
                            await PelbeVanDb.MySQLWorkAsync(
                                "UPDATE `orders` SET `refinvoice`='Edit' WHERE `InvoiceNo`=@inv AND `refinvoice`='';",
                                new Dictionary<string, object?> { ["@inv"] = newInv });
                        }
                    }
                    catch (Exception) { /* non-fatal */ }
                }

                // Accepted is set only after a confirmed save, or on the already-accepted path
                // above.
                Accepted = true;

                StatusText = $"Saved as invoice {newInv}.";

                // The dialog closes before the prompt is awaited, so the question appears once the
                // modal has gone.
                CloseDialog?.Invoke();

                // Ask whether to open the new order.
                var result = await MessageBox2.GetService().ShowMD(
                    $"Galnorio order #{_order.OrderNumber} saved as {newInv}.\n\nOpen the order now?",
                    "Order Accepted",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        PelbeVanHelper2.GetService().OpenInvPreview(
                            newInv,
                            newMode,
                            newTable,
                            true,
                            true,
                            true,
                            false,
                            false,
                            false,
                            null);
                    }
                    catch (Exception) { /* opening is best-effort; invoice is already saved */ }
                }
            }
            catch (Exception ex)
            {
                // Depending on where the exception was thrown, the inbox may already read
                // ACCEPTED.
                StatusText = $"Error: {ex.Message}";
                MessageBox2.GetService().ShowE("Could not add to sales: " + ex.Message, GalnorioBankAccountName, 2);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Resolves the PelbeVan child code a Galnorio order line was placed against.
        /// Returns <paramref name="matched"/> when <paramref name="variantId"/> is empty,
        /// not on this item, or names a child flagged isVariant.
        /// </summary>
        private static ItemsMain? ResolveOrderedChild(ItemsMain matched, string? variantId)
        {
            try
            {
                // A variant id equal to the parent's uidx means the parent itself was ordered.
                if (string.IsNullOrWhiteSpace(variantId) || variantId == matched.uidx)
                    return matched; // no variant, or Galnorio's variant IS the parent
                // Only live, non-variant child codes qualify, and the code must equal the variant
                // id exactly.
                var code = matched.moredetails?.CodeAdvList?.FirstOrDefault(c =>
                    c != null && !c.delete && c.IsChild && !c.isVariant && c.Code == variantId);
                if (code == null)
                    return matched;
                // Work on a shallow copy so the shared item list is never modified.
                var child = matched.ShallowCopy();
                child.Name = code.Name;
                child.code = code.Code;
                child.Quantityin = code.qtyin;
                child.SellingPrice = code.price;
                child.bundle = code.qty;
                child.MRP = code.mrp;
                child.VAT = code.tax;
                child.moredetails.isChild = true;
                return child;
            }
            catch
            {
                // Any failure falls back to selling the parent item.
                return matched; // never let child resolution break a sale
            }
        }

        /// <summary>
        /// Decorates the invoice with Galnorio-specific signals on the `Orderx` model
        /// so reports + follow-up automation can filter for them later.
        /// </summary>
        private void ApplyGalnorioOrderMetadata(ZendeRix.Models.SalesModel.InvoiceMainDatas inv)
        {
            var o = inv.Orderx;
            o.Via = "Galnorio";
            // The entity id is preferred so the duplicate check in AcceptAsync can find this
            // invoice. Without one, the order number is used.
            o.ViaRef = !string.IsNullOrWhiteSpace(_event.EntityId) ? _event.EntityId : _order.OrderNumber;
            // Summarise the order's line items in OrderDetails.
            if (_order.Items != null && _order.Items.Count > 0)
            {
                // At most four lines are listed; six items give, e.g., "2×Tea | 1×Cake | 1×Bun |
                // 3×Milk (+2 more)".
                var lines = string.Join(" | ", _order.Items.Take(4).Select(il => $"{il.Quantity}×{il.Name}"));
                if (_order.Items.Count > 4) lines += $" (+{_order.Items.Count - 4} more)";
                o.OrderDetails = lines;
            }
            var notes = new List<string>();
            if (!string.IsNullOrWhiteSpace(_order.Source)) notes.Add("Source: " + _order.Source);
            if (!string.IsNullOrWhiteSpace(_order.PaymentMethod)) notes.Add("Gateway: " + _order.PaymentMethod);
            if (!string.IsNullOrWhiteSpace(_order.PaymentStatus)) notes.Add("Payment: " + _order.PaymentStatus);
            if (!string.IsNullOrWhiteSpace(_order.Gstin)) notes.Add("B2B GSTIN: " + _order.Gstin);
            // The order number is always the last note, e.g. "Source: QR_TABLE · Payment: PAID ·
            // Galnorio order #1042".
            notes.Add("Galnorio order #" + _order.OrderNumber);
            o.ordernote = string.Join(" · ", notes);

            // Phone, date and time are filled only when still empty. The time is 24-hour, e.g.
            // "18:05".
            if (string.IsNullOrWhiteSpace(o.orderPhoneNo)) o.orderPhoneNo = _order.CustomerPhone ?? "";
            if (!o.OrderDate.HasValue || !o.OrderDate.HasValue) o.OrderDate = DateTime.Now.Date;
            if (string.IsNullOrWhiteSpace(o.OrderTime)) o.OrderTime = DateTime.Now.ToString("HH:mm");
        }

        /// <summary>
        /// For Galnorio QR_TABLE / QR_ROOM / DINE_IN orders, resolves the restaurant floor +
        /// table via `GalnorioRef` / `TableId` and stamps `Orderx.Flr` + `BookingTables`
        /// (plus an `ordernote` echo). Other sources are skipped.
        ///   - QR_TABLE / DINE_IN → table number
        ///   - QR_ROOM            → room number
        /// </summary>
        private async Task ApplyGalnorioDineInTable(ZendeRix.Models.SalesModel.InvoiceMainDatas inv)
        {
            // Source is trimmed and upper-cased, so " qr_table" counts as QR_TABLE.
            var src = (_order.Source ?? "").Trim().ToUpperInvariant();
            bool isRoom = src == "QR_ROOM";
            bool isQrOrder = src == "QR_TABLE" || src == "DINE_IN" || isRoom;
            if (!isQrOrder) return;

            string? qr = (_order.QrCode ?? "").Trim();
            string? label = (isRoom ? _order.RoomNumber : _order.TableNumber)?.Trim() ?? "";
            // With nothing to match against, floor and tables stay as they are.
            if (string.IsNullOrWhiteSpace(qr) && string.IsNullOrWhiteSpace(label)) return;

            // Load the cached floor list when it isn't there yet.
            var eatingModel = ZendeRix.Models.Sealed.PelbevanPref._FloorList?.Data;
            // Loading errors are ignored; with no floor list every TryMatch returns false.
            if (eatingModel == null)
            {
                try { await ZendeRix.cs.PelbeVanHelper1.LoadRestaurantFloors(false); }
                catch (Exception) { /* fall through — match attempt below skips on null list */ }
            }
            var floors = ZendeRix.Models.Sealed.PelbevanPref._FloorList?.Data;

            string? resolvedTableId = null;
            string? resolvedFloorId = null;

            // Scans the tables of every floor (and of its seat rows) for a matching key.
            bool TryMatch(Func<ZendeRix.Models.SingleTable, string?> keySelector, string? target)
            {
                if (string.IsNullOrWhiteSpace(target) || floors == null) return false;
                foreach (var fl in floors)
                {
                    // Tables placed directly on the floor are searched before those in its seat
                    // rows, and the first floor holding a match wins. Keys are trimmed and
                    // compared ignoring case.
                    ZendeRix.Models.SingleTable? tbl =
                        (fl._listTable ?? Enumerable.Empty<ZendeRix.Models.SingleTable>()).Concat(
                            fl.rows.SelectMany(r => r._listTable ?? Enumerable.Empty<ZendeRix.Models.SingleTable>()))
                          .FirstOrDefault(t => string.Equals(keySelector(t)?.Trim(), target, StringComparison.OrdinalIgnoreCase));
                    if (tbl != null)
                    {
                        resolvedTableId = tbl.TableId;
                        resolvedFloorId = fl.Id.ToString();
                        return true;
                    }
                }
                return false;
            }

            // The QR code is tried first, then the table/room number.
            if (!TryMatch(t => t.GalnorioRef, qr))
            {
                if (!TryMatch(t => t.GalnorioRef, label))
                    TryMatch(t => t.TableId, label);
            }

            if (resolvedTableId == null)
            {
                // No match — don't block the sale.
                return;
            }

            inv.Orderx.Flr = resolvedFloorId;
            inv.Orderx.BookingTables = new List<string> { resolvedTableId };

            // Echo the table/room label onto ordernote.
            string orderTypeLabel = isRoom ? "Room " + (string.IsNullOrWhiteSpace(resolvedTableId) ? label : resolvedTableId)
                                            : "Table " + (string.IsNullOrWhiteSpace(resolvedTableId) ? label : resolvedTableId);
            inv.Orderx.ordernote = string.IsNullOrWhiteSpace(inv.Orderx.ordernote)
                ? "Dine-in · " + orderTypeLabel
                : inv.Orderx.ordernote + " · " + orderTypeLabel;
        }

        /// <summary>
        /// Stamps the bank account onto the invoice's payment fields as a single bank payment.
        /// </summary>
        private void ApplyGalnorioBankPayment(ZendeRix.Models.SalesModel.InvoiceMainDatas inv, string bankId)
        {
            var pay = inv.invPay;

            // Clear every other allocation flag so only the bank payment is used.
            pay.XCash = false;
            pay.XCard = false;
            pay.XUPI = false;
            pay.XDue = false;
            pay.XWallet = false;
            pay.XPart = false;

            pay.PaymentMethod = "E-Transfer";

            pay.XBank = true;
            pay.BankId = bankId;
            pay.BankName = GalnorioBankAccountName;
            pay.BankPay = (double)Total;

            // Carry the Galnorio order reference as the bank transaction number.
            pay.TrxDate = DateTime.Now;
            // The order number is preferred here, the opposite of ViaRef, which prefers the entity
            // id.
            pay.TrxNo = !string.IsNullOrWhiteSpace(_order.OrderNumber)
                ? _order.OrderNumber
                : _event.EntityId;

            var notes = new List<string>
            {
                "Galnorio order #" + _order.OrderNumber
            };
            if (!string.IsNullOrWhiteSpace(_order.PaymentMethod)) notes.Add("Gateway: " + _order.PaymentMethod);
            if (!string.IsNullOrWhiteSpace(_order.PaymentStatus)) notes.Add("Status: " + _order.PaymentStatus);
            if (!string.IsNullOrWhiteSpace(_event.EntityId)) notes.Add("Galnorio id: " + _event.EntityId);
            pay.BankRemarks = string.Join(" · ", notes);
        }

        /// <summary>
        /// Locates the PelbeVan bank account named after Galnorio, creating it on first use.
        /// Returns its id, or an empty string when it could not be created.
        /// </summary>
        private static async Task<string> EnsureGalnorioBankAccountAsync()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            // An account matches on type, group "3", subgroup "21" and its trimmed name, ignoring
            // case. An existing "galnorio " bank row is therefore reused rather than created a
            // second time.
            var existing = AccountsModel._allAccList?._usersList
                ?.FirstOrDefault(a =>
                    a.AccType == AccountTypes.Account &&
                    a.GroupID == CashAndCashEquivalentsGroupId &&
                    a.SubGroupID == BankSubGroupId &&
                    string.Equals(a.Name?.Trim(), GalnorioBankAccountName, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing.id;

            var fyStart = new DateTime(DateTime.Now.Year, PelbevanPref._govRules?.FYStartM ?? 4, PelbevanPref._govRules?.FYStartD ?? 1);
            if (fyStart > DateTime.Now) fyStart = fyStart.AddYears(-1);
            var newAcc = new GeneralFinanceAccounts
            {
                AccountName = GalnorioBankAccountName,
                Alias = GalnorioBankAccountName,
                Group = CashAndCashEquivalentsGroupId,
                subGroup = BankSubGroupId,
                AccType = AccountTypes.Account,
                // Opening date at the start of the financial year (April 1st when not configured).
                OpDate = fyStart
            };
            // An empty id tells the caller to abort the prepaid booking.
            if (!await newAcc.SaveAccount()) return "";

            // Reload the account lists so the new account can be found.
            await AccountsModel._financeAccounts.LastUpdated();
            await AccountsModel._allAccList.LoadAllAccounts();
            var newId = AccountsModel._allAccList?._usersList
                ?.FirstOrDefault(a =>
                    a.AccType == AccountTypes.Account &&
                    a.GroupID == CashAndCashEquivalentsGroupId &&
                    a.SubGroupID == BankSubGroupId &&
                    string.Equals(a.Name?.Trim(), GalnorioBankAccountName, StringComparison.OrdinalIgnoreCase));
            return newId?.id ?? "";
        }

        /// <summary>
        /// Extracts the last 10 digits from any phone-shaped input ("+91 98765 43210" → "9876543210").
        /// Lets us match Galnorio's loose formats against PelbeVan's existing `customer.MobNo` rows.
        /// </summary>
        private static string NormalizePhone(string? phone)
        {
            if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            // Up to ten digits are kept whole, so "0987" stays "0987"; longer input keeps its last
            // ten. Input with no digits gives "", which callers treat as no phone.
            return digits.Length <= 10 ? digits : digits[^10..];
        }

        /// <summary>
        /// Direct customer link from the order's QR code, looked up against
        /// `customer.moredetails.GalnorioQr`.
        /// </summary>
        private async Task<CustomerModel?> ResolveCustomerByLinkedQrAsync()
        {
            var tok = (_order.QrCode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(tok)) return null;

            string custId;
            try
            {
                // Disabled customers are skipped, and a null status does not count as disabled.
                // Any query error falls back to phone matching.
                custId = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `id` FROM `customer` WHERE `moredetails`->>'$.GalnorioQr' = '" + PelbeVanDb.MEs(tok) + "' " +
                    "  AND COALESCE(`status`,'') <> 'Disabled' LIMIT 1", "");
            }
            catch (Exception) { return null; }
            if (string.IsNullOrWhiteSpace(custId)) return null;

            // If the row was deleted in the meantime the caller falls back to the phone/create logic.
            await CrmStatic._customerList.LoadCustomer();
            // If the id is not in the reloaded list, null sends the caller on to the phone match.
            return CrmStatic._customerList.AllCustomers.FirstOrDefault(c => c.id == custId);
        }

        /// <summary>
        /// Links the Galnorio customer to its credit-book counterpart. Best-effort:
        /// failures are only logged and never fail the order.
        /// </summary>
        private async Task TryLinkCreditBookAsync(CustomerModel? cust)
        {
            try
            {
                // Linking needs both a local customer id and the customer id from the order.
                if (cust == null || string.IsNullOrWhiteSpace(cust.id)) return;
                if (string.IsNullOrWhiteSpace(_order.CustomerId)) return;
                var wk = SettingsModel._PelbevanSet.ecom.galnorio;
                // Both the integration and its credit book must be switched on. Missing settings
                // throw and land in the catch below, which only logs.
                if (!wk.Enable || !wk.CreditBookEnable) return; // gated off by owner

                if (!GalnorioCreditHelper.IsInitialised)
                    await GalnorioCreditHelper.InitializeAsync();

                // Already linked → nothing to do.
                if (GalnorioCreditHelper.IsLinked(cust.id)) return;

                // The push runs only after a successful link and is not awaited.
                if (await GalnorioCreditHelper.LinkCustomerAsync(cust.id, _order.CustomerId))
                    _ = GalnorioCreditPushService.PushNowAsync(cust.id);
            }
            catch (Exception ex)
            {
                // Non-fatal: the order is safer as a plain order than a stalled one.
                MessageBox2.GetService().Debug($"[credit-book] link failed: {ex.Message}", "");
            }
        }

        /// <summary>
        /// Best-effort: find a PelbeVan customer that matches the Galnorio order's phone number,
        /// else create a minimal row so the sales invoice has a real customer attached.
        ///
        /// Matching strategy:
        ///   1. Normalised phone (10-digit suffix) against `cust.MobNo`.
        ///   2. No name matching — names from the order are unverified.
        ///
        /// If creation fails, the caller leaves the invoice on the guest defaults.
        /// </summary>
        private async Task<CustomerModel?> FindOrCreateGalnorioCustomerAsync()
        {
            var mob = (_order.CustomerPhone ?? "").Trim();
            var name = (_order.CustomerName ?? "").Trim();
            // With neither phone nor name there is nothing to match or create, and the invoice
            // keeps the order's raw name and phone.
            if (string.IsNullOrWhiteSpace(mob) && string.IsNullOrWhiteSpace(name)) return null;

            await CrmStatic._customerList.LoadCustomer();
            var all = CrmStatic._customerList.AllCustomers;

            // Phone match first — most reliable identifier.
            var mobKey = NormalizePhone(mob);
            CustomerModel? existing = null;
            // Without a usable phone no existing customer can match, so every such order creates a
            // new customer row.
            if (!string.IsNullOrEmpty(mobKey))
            {
                existing = all.FirstOrDefault(c =>
                    !string.IsNullOrWhiteSpace(c.MobNo) && NormalizePhone(c.MobNo) == mobKey);
            }
            if (existing != null) return existing;

            // Pull address from Galnorio's delivery address block (key names vary).
            var addr = _order.DeliveryAddress;
            string GetAddr(params string[] keys)
            {
                foreach (var k in keys)
                {
                    // Keys are tried in the order given and the first non-blank value wins, e.g.
                    // "address1" over "line1".
                    var v = addr[k]?.ToString();
                    if (!string.IsNullOrWhiteSpace(v)) return v!;
                }
                return "";
            }
            string addressLine = "";
            string place = "";
            string state = "";
            try
            {
                if (addr != null)
                {
                    var line1 = GetAddr("address1", "line1", "address");
                    var line2 = GetAddr("address2", "line2");
                    addressLine = string.Join(", ", new[] { line1, line2 }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    place = GetAddr("city", "place");
                    state = GetAddr("state", "province");
                }
            }
            catch { /* fall through with empty fields */ }

            // When the order carries a GSTIN, the billing name and address belong to the business.
            var hasGstin = !string.IsNullOrWhiteSpace(_order.Gstin);
            // A GSTIN together with a business name bills the business. Otherwise the order name
            // is used, falling back to the phone number.
            var finalName = hasGstin && !string.IsNullOrWhiteSpace(_order.BusinessName)
                ? _order.BusinessName!.Trim()
                : (string.IsNullOrWhiteSpace(name) ? (mob.Length > 0 ? mob : "Galnorio Customer") : name);
            var finalAddress = hasGstin && !string.IsNullOrWhiteSpace(_order.BusinessAddress)
                ? _order.BusinessAddress!.Trim()
                : addressLine;

            // The GSTIN is stored trimmed and upper-cased, the same form ApplyGalnorioGstSnapshot
            // writes onto the invoice.
            var fresh = new CustomerModel
            {
                Name = finalName,
                MobNo = mob,
                address = finalAddress,
                place = place,
                state = state,
                openingDate = DateTime.Now,
                status = "Active",
                GSTIN = hasGstin ? _order.Gstin!.Trim().ToUpperInvariant() : ""
            };

            if (!await fresh.SaveCustomer())
            {
                // Couldn't save — fall back to guest defaults rather than block the order.
                MessageBox2.GetService().ShowN(
                    "Couldn't save the customer row — saving order as walk-in.",
                    GalnorioBankAccountName, 2);
                return null;
            }
            // Re-pull so the returned model has the generated id + UID columns populated.
            await CrmStatic._customerList.LoadCustomer();
            all = CrmStatic._customerList.AllCustomers;
            // The saved row is found again by phone to get its generated id. Without a phone, or
            // when no row matches, the model built here is returned as is.
            if (!string.IsNullOrEmpty(mobKey))
            {
                var match = all.FirstOrDefault(c =>
                    !string.IsNullOrWhiteSpace(c.MobNo) && NormalizePhone(c.MobNo) == mobKey);
                if (match != null) return match;
            }
            return fresh;
        }

        /// <summary>
        /// Copies the resolved customer onto the invoice, then applies the order's GST
        /// business details when present.
        /// </summary>
        private void ApplyGalnorioCustomerToInvoice(
            ZendeRix.Models.SalesModel.InvoiceMainDatas inv, ZendeRix.Models.CustomerModel? cust)
        {
            // Without a customer only name and phone are set, and cosid keeps the invoice default.
            if (cust == null)
            {
                inv.Customerx.cosname = _order.CustomerName ?? "";
                inv.Customerx.CusMob = _order.CustomerPhone ?? "";
                ApplyGalnorioGstSnapshot(inv);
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
            ApplyGalnorioGstSnapshot(inv);
        }

        /// <summary>
        /// Stamps the Galnorio GST business snapshot onto the invoice when the order carries a
        /// GSTIN. Called last so the GST identity is never overwritten by the customer copy.
        /// No-op for orders without a GSTIN.
        /// </summary>
        private void ApplyGalnorioGstSnapshot(ZendeRix.Models.SalesModel.InvoiceMainDatas inv)
        {
            if (string.IsNullOrWhiteSpace(_order.Gstin)) return;

            // Business name and address are replaced only when the order supplies them; otherwise
            // the customer's values stay.
            inv.Customerx.GSTIN = _order.Gstin!.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(_order.BusinessName))
                inv.Customerx.cosname = _order.BusinessName!.Trim();
            if (!string.IsNullOrWhiteSpace(_order.BusinessAddress))
                inv.Customerx.CusAddress = _order.BusinessAddress!.Trim();
        }

        /// <summary>
        /// Marks the order REJECTED in the inbox table.
        /// Also notifies Galnorio via the Reject API so the customer sees the cancellation.
        /// </summary>
        public async System.Threading.Tasks.Task RejectAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            StatusText = "Rejecting…";
            try
            {
                // The inbox is updated first. If that throws, the service is not told, Rejected
                // stays false and the dialog stays open with the error in StatusText only.
                await GalnorioOrderStatus.UpdateInboxStatusAsync(_event.Id, "REJECTED");

                // Not awaited, so a failed call to the ordering service does not undo the local
                // rejection.
                _ = GalnorioHelper.RejectOrderAsync(_event.EntityId, "Rejected by user");

                Rejected = true;
                StatusText = "Order rejected.";
                MessageBox2.GetService().ShowN($"Galnorio order #{_order.OrderNumber} rejected.", "Order Rejected", 2);
                CloseDialog?.Invoke();
            }
            catch (Exception ex)
            {
                StatusText = $"Error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
