using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// The lines of the bill on the billing screens: adding an item, quantities, deleting and
    /// cancelling lines, price and discount changes, and the payment card.
    /// </summary>
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// Fills the bill's current line from a catalogue item (price levels, customer group
        /// prices, discounts, units and stock as a search hit does). With
        /// <paramref name="isSales"/> the line starts empty first, so nothing of a previous entry
        /// is carried over; callers that reset the line themselves pass false.
        /// </summary>
        public static async Task ItemsMainToInvoiceData(InvoiceMainDatas _InvoiceDtx, bool isSales, ItemsMain item)
        {
            if (_InvoiceDtx == null || item == null) return;
            if (isSales)
            {
                _InvoiceDtx._InvoiceData.Dispose();
                _InvoiceDtx._InvoiceData.Dispose1();
            }
            if (_InvoiceDtx._InvoiceData.qty == 0) _InvoiceDtx._InvoiceData.qty = 1;
            await AddItemFromSearchWithInitialQtyAsync(item, _InvoiceDtx);
        }

        /// <summary>
        /// Adds the current line to the bill: it is checked (price, quantity, cost, stock) and
        /// merged into a line of the same item and price or added as a new line. Returns whether
        /// the line went on the bill. On a return bill the line goes on as a returned one.
        /// </summary>
        public static Task<bool> InvoiceDataToList(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null) return Task.FromResult(false);
            if (_InvoiceDtx.BillMode == BillMode.Return) _InvoiceDtx._InvoiceData.isReturn = true;
            return IsBCDItemValid(_InvoiceDtx);
        }

        /// <summary>Puts a line (a child item picked on a card) on the bill as the current line and adds it.</summary>
        public static async Task<bool> AddToInvoiceData(InvoiceMainDatas _InvoiceDtx, InvoiceData line)
        {
            if (_InvoiceDtx == null || line == null) return false;
            _InvoiceDtx._InvoiceData = line.ShallowCopy();
            if (_InvoiceDtx._InvoiceData.qty == 0) _InvoiceDtx._InvoiceData.qty = 1;
            return await InvoiceDataToList(_InvoiceDtx);
        }

        /// <summary>Finds a line by its unique id, else by item uid or code (the screens pass either).</summary>
        private static InvoiceData? FindCartLine(InvoiceMainDatas _InvoiceDtx, string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            return _InvoiceDtx.Data.FirstOrDefault(x => x.uniqid == key)
                ?? _InvoiceDtx.Data.LastOrDefault(x => !x.CancelOrder && (x.uid == key || x.Code == key));
        }

        private static bool MayEditPayLater(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx.BillMode != BillMode.PayLater || PelbevanPref._accessLimit.sales.EditPayLater) return true;
            MessageBox2.GetService().Alert("Sorry, you have no permission to access this service. ", "Access Denied!", MessageType.Notification);
            return false;
        }

        /// <summary>
        /// Changes a line's quantity by <paramref name="delta"/> (the keypad plus and minus). A line
        /// that would reach zero or less is deleted; multi-code lines count per code and are not
        /// changed here.
        /// </summary>
        public static void UpdateQty(InvoiceMainDatas _InvoiceDtx, double delta, string key, bool refresh = true)
        {
            if (_InvoiceDtx == null || _InvoiceDtx.IsSaving) return;
            var line = FindCartLine(_InvoiceDtx, key);
            if (line == null || line.moreDetails.MultiCode || line.CancelOrder) return;
            if (!MayEditPayLater(_InvoiceDtx)) return;

            if (line.qty + delta <= 0)
            {
                DeleteFromInvoiceData(_InvoiceDtx, line);
                return;
            }
            line.qty += delta;
            _InvoiceDtx.SelectedData = line;
            if (refresh) _InvoiceDtx.inputchenge();
        }

        /// <summary>
        /// Deletes a line after asking. A line already sent to the kitchen on a running order is
        /// cancelled (logged and kept as a cancel line) instead of dropped.
        /// </summary>
        public static async Task deleteitem(InvoiceMainDatas _InvoiceDtx, InvoiceData line)
        {
            if (_InvoiceDtx == null || line == null || _InvoiceDtx.IsSaving) return;
            if (!MayEditPayLater(_InvoiceDtx)) return;
            if (await MessageBox2.GetService().ShowMD($"Remove {line.Name} from the bill?", "Delete item",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            DeleteFromInvoiceData(_InvoiceDtx, line);
        }

        /// <summary>
        /// Takes a line off the bill. On a running order a line that was already saved (and so sent
        /// to the kitchen) is cancelled through the cancel list instead, so the KOT shows it.
        /// </summary>
        public static async void DeleteFromInvoiceData(InvoiceMainDatas _InvoiceDtx, InvoiceData line)
        {
            if (_InvoiceDtx == null || line == null) return;
            bool savedOnOrder = _InvoiceDtx.editing && line.RunningOrder && !line.CancelOrder;
            if (savedOnOrder)
            {
                var cancelled = line.ShallowCopy();
                if (!await AddToCanceledList(_InvoiceDtx, cancelled)) return;
                line.CancelOrder = true;
                line.NUE = "delete1";
            }
            else
            {
                _InvoiceDtx.Data.Remove(line);
            }
            if (ReferenceEquals(_InvoiceDtx.SelectedData, line))
                _InvoiceDtx.SelectedData = _InvoiceDtx.Data.LastOrDefault();
            _InvoiceDtx.inputchenge();
        }

        /// <summary>
        /// Logs a cancelled line on the order (Orderx.CancelItems: item, price, quantity, tax, who
        /// and when). The reason is asked when the organisation wants one. Returns whether it was
        /// logged.
        /// </summary>
        public static Task<bool> AddToCanceledList(InvoiceMainDatas _InvoiceDtx, InvoiceData line)
        {
            if (_InvoiceDtx?.Orderx == null || line == null) return Task.FromResult(false);
            _InvoiceDtx.Orderx.CancelItems ??= new List<CancelOrderItem>();
            _InvoiceDtx.Orderx.CancelItems.Add(new CancelOrderItem
            {
                uid = line.uid,
                name = line.Name,
                price = line.price,
                qty = Math.Abs(line.qty),
                tx = line.Tax,
                cancelledQty = Math.Abs(line.qty),
                currentQty = 0,
                user = PelbevanPref._runtime?.LoginData?.userId ?? "",
                time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            });
            return Task.FromResult(true);
        }

        /// <summary>Opens the price change of a line (with the sales price-change right).</summary>
        public static async Task pricechenge(InvoiceMainDatas _InvoiceDtx, InvoiceData line)
        {
            if (_InvoiceDtx == null || line == null || !MayEditPayLater(_InvoiceDtx)) return;
            if (!PelbevanPref._accessLimit.sales.priceChange)
            {
                MessageBox2.GetService().Alert("Sorry, you have no permission to change the price.", "Access Denied!", MessageType.Notification);
                return;
            }
            await PelbeVanInvoiceHelper2.GetService().ShowPriceChange(_InvoiceDtx, line);
            _InvoiceDtx.inputchenge();
        }

        /// <summary>Opens the discount of one line (with the sales discount right).</summary>
        public static async Task updatedisc(InvoiceMainDatas _InvoiceDtx, InvoiceData line, bool checkedPayLater = false)
        {
            if (_InvoiceDtx == null || line == null) return;
            if (!checkedPayLater && !MayEditPayLater(_InvoiceDtx)) return;
            if (!PelbevanPref._accessLimit.sales.salesDiscount)
            {
                MessageBox2.GetService().Alert("Sorry, you have no permission to give a discount.", "Access Denied!", MessageType.Notification);
                return;
            }
            await PelbeVanInvoiceHelper2.GetService().ShowDiscount(_InvoiceDtx, false, line.uniqid);
            _InvoiceDtx.inputchenge();
        }

        /// <summary>Opens the bill-wide discount (with the sales discount right).</summary>
        public static async Task totaldicount(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null || !_InvoiceDtx.Data.Any()) return;
            if (!MayEditPayLater(_InvoiceDtx)) return;
            if (!PelbevanPref._accessLimit.sales.salesDiscount)
            {
                MessageBox2.GetService().Alert("Sorry, you have no permission to give a discount.", "Access Denied!", MessageType.Notification);
                return;
            }
            await PelbeVanInvoiceHelper2.GetService().ShowDiscount(_InvoiceDtx, true);
            _InvoiceDtx.inputchenge();
        }

        /// <summary>
        /// Sets a discount: on every line (<paramref name="total"/>) or on the line
        /// <paramref name="uniqueId"/>; <paramref name="isAmount"/> gives money before tax (a bill
        /// amount is shared over the lines by their value), else a percentage. 0 clears it. A
        /// discount above the user's discount limit is refused.
        /// </summary>
        public static void UpdateDiscount(InvoiceMainDatas _InvoiceDtx, double value, bool total, bool isAmount = false, string uniqueId = "")
        {
            if (_InvoiceDtx == null) return;
            value = Math.Max(0, value);
            var lines = total
                ? _InvoiceDtx.Data.Where(x => !x.CancelOrder && x.qty > 0).ToList()
                : _InvoiceDtx.Data.Where(x => x.uniqid == uniqueId).ToList();
            if (lines.Count == 0) return;

            double gross = lines.Sum(x => x.GrossAmt);
            double percent = isAmount ? (gross == 0 ? 0 : value / gross * 100.0) : value;
            double limit = PelbevanPref._accessLimit.sales.discountLimit;
            if (limit > 0 && percent > limit)
            {
                MessageBox2.GetService().ShowE($"Discount above your limit of {limit}%", "Discount", 2);
                return;
            }
            foreach (var line in lines)
                line.disc = Math.Min(100, percent);
            _InvoiceDtx.inputchenge();
        }

        /// <summary>
        /// Opens the payment card of the trading screen for the bill: the total and payee are put
        /// on the payment and the default method chosen.
        /// </summary>
        public static void ShowPaymentCard(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null || _InvoiceDtx.IsSaving) return;
            if (!_InvoiceDtx.Data.Any())
            {
                MessageBox2.GetService().ShowN("No items in the bill", "", 2);
                return;
            }
            _InvoiceDtx.inputchenge();
            _InvoiceDtx.invPay.invTotal = _InvoiceDtx.totalSumRound;
            _InvoiceDtx.invPay.Payee = _InvoiceDtx.Customerx.cosid ?? "";
            if (!_InvoiceDtx.invPay.XDue && !_InvoiceDtx.invPay.XWallet)
                SetDefaultPaymentTMethod(_InvoiceDtx.invPay);
            _InvoiceDtx.invPay.CalcTotalBalance();
            _InvoiceDtx.UI.ShowTradePaymentGrid = true;
        }
            /// <summary>
        /// Whether the current line may go on the bill against the stock left for it
        /// (<paramref name="stockLeft"/>: stock less what the cart already holds). With the
        /// out-of-stock control on, goods may not be sold beyond their stock; services, packages,
        /// subscriptions, on-demand products and returned (negative) quantities are not counted.
        /// </summary>
        public static Task<bool> CanAddToSales(InvoiceMainDatas _InvoiceDtx, double stockLeft)
        {
            var line = _InvoiceDtx?._InvoiceData;
            if (line == null) return Task.FromResult(false);
            if (!SettingsModel._PelbevanSet.outofstock || line.qty <= 0 || _InvoiceDtx.BillMode == BillMode.Return)
                return Task.FromResult(true);
            if (line.Porc is ItemsType.service or ItemsType.package or ItemsType.Subscription or ItemsType.OnDemandProduct)
                return Task.FromResult(true);

            double wanted = line.qty * (line.Bundle == 0 ? 1 : line.Bundle);
            if (stockLeft - wanted >= -0.0000001)
                return Task.FromResult(true);
            MessageBox2.GetService().ShowE($"{line.Name}: only {Math.Max(0, Math.Round(stockLeft, 3))} in stock", "Out of stock", 2);
            return Task.FromResult(false);
        }

        /// <summary>The current line's base-unit factor from its chosen unit (a unit of 12 makes one line unit 12 base units).</summary>
        public static void bundleset(InvoiceMainDatas _InvoiceDtx)
        {
            var line = _InvoiceDtx?._InvoiceData;
            if (line == null) return;
            double conv = line.qtyin?.Conv ?? 1;
            line.Bundle = conv > 0 ? conv : 1;
        }

        /// <summary>
        /// The line's discount from its item: the item's own discount percentage, never above the
        /// item's maximum discount when one is set. A line on free-of-charge keeps no discount.
        /// </summary>
        public static void FindItemDiscount(InvoiceData line, ItemsMain item, string customerGroup)
        {
            if (line == null || item == null) return;
            if (line.moreDetails.foc) { line.disc = 0; return; }
            double disc = Math.Max(0, item.Disc);
            if (item.MaxDisc > 0) disc = Math.Min(disc, item.MaxDisc);
            line.disc = Math.Min(100, disc);
        }

        /// <summary>
        /// A line with no location takes the item's own location (the place it is sold from);
        /// the location name is looked up for display.
        /// </summary>
        public static void ApplyDefaultItemSaleLocation(InvoiceMainDatas _InvoiceDtx, ItemsMain item)
        {
            var md = _InvoiceDtx?._InvoiceData?.moreDetails;
            if (md == null || item?.moredetails == null || !string.IsNullOrEmpty(md.LocationId)) return;
            string loc = item.moredetails.LocationId ?? "";
            if (loc.Length == 0) return;
            md.LocationId = PelbeVanItemHelper.NormalizeStockLocationId(loc);
            md.Location = PelbeVanItemHelper.GetLocalLocationName(loc);
        }

        /// <summary>
        /// A line with no location takes the place holding most of its item's stock (live stock
        /// rows of this branch), so the sale is taken from where the goods are.
        /// </summary>
        public static async Task PopulateCartStockLocationsAsync(InvoiceData line, ItemsMain? item = null)
        {
            if (line == null || string.IsNullOrEmpty(line.uid) || !string.IsNullOrEmpty(line.moreDetails.LocationId)) return;
            var rows = await PelbeVanItemHelper.GetLiveStockAvailableForItem(line.uid);
            var best = rows.Where(r => r.mseq == SettingsModel.order_id)
                .GroupBy(r => PelbeVanItemHelper.NormalizeStockLocationId(r.Loc_id))
                .Select(g => (loc: g.Key, qty: g.Sum(r => r.Stock_in - r.Stock_out), raw: g.First().Loc_id))
                .Where(x => x.qty > 0)
                .OrderByDescending(x => x.qty)
                .FirstOrDefault();
            if (string.IsNullOrEmpty(best.loc)) return;
            line.moreDetails.LocationId = best.loc;
            line.moreDetails.Location = PelbeVanItemHelper.GetLocalLocationName(best.raw);
        }

        /// <summary>Every seat of every floor: the floor's tables, majlis and huts, and the seats of its rows.</summary>
        static IEnumerable<SingleTable> AllFloorTables()
            => (PelbevanPref._FloorList?.Data ?? Enumerable.Empty<SingleFloor>())
                .SelectMany(f => f._listTable.Concat((f.rows ?? Enumerable.Empty<SeatRows>()).SelectMany(r => r._listTable)));

        /// <summary>A line read back from a saved bill takes the item's own details (its `moredetails`) from the item list.</summary>
        public static void LoadItemMore(InvoiceData line)
        {
            if (line == null || string.IsNullOrEmpty(line.uid)) return;
            var item = ItemsModel._itemList?.ItemList?.FirstOrDefault(x => x.UID == line.uid);
            if (item?.moredetails != null) line.item_More = item.moredetails;
        }

        /// <summary>
        /// The units a line read back from a saved bill can be switched to, as item entry offers
        /// them: its own unit first, then (not on a child line) the item's UOM units, the carton
        /// when it has its own price, and the dozen at 12 times the price.
        /// </summary>
        public static void PopulateQtyUnits(InvoiceData line)
        {
            if (line == null) return;
            line.qtyUnits.Clear();
            var unit = line.qtyin ?? new InvoiceDataQtyUnits();
            line.AddqtyUnits(string.IsNullOrEmpty(unit.UoM) ? "NOS" : unit.UoM, unit.Conv == 0 ? 1 : unit.Conv, line.price, line.Code, line.moreDetails.isUOM);
            if (line.child) return;
            var item = ItemsModel._itemList?.ItemList?.FirstOrDefault(x => x.UID == line.uid);
            if (item == null) return;
            foreach (var x in item.moredetails.UoM.Where(x => x.ToUQC != "DZN" && x.ToUQC != unit.UoM))
                line.AddqtyUnits(x.ToUQC, x.Convert, x.Price, x.BCode, true);
            if (item.bundle != 1 && item.SellingPriceCtn != 0 && item.SellingPriceCtn != item.SellingPrice && unit.UoM != "CTN")
                line.AddqtyUnits("CTN", item.bundle, item.SellingPriceCtn, item.code);
            if (unit.UoM != "DZN")
                line.AddqtyUnits("DZN", 12, line.price * 12, line.Code);
        }
    }
}
