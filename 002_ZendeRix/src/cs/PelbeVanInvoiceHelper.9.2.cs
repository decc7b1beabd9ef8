using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Models;
using ZendeRix.Constants;

namespace ZendeRix.cs
{

    public partial class PelbeVanInvoiceHelper
    {
        
        public static async Task<bool> AddingTable(SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
    // Copied before any check, so the input keeps Porc in moreDetails even when the add is
    // rejected.
    _InvoiceDtx._InvoiceData.moreDetails.porc = _InvoiceDtx._InvoiceData.Porc;
    // A zero price on a non-free item is filled from the cached item list first, so the fetch at
    // the next step runs only when the cache has no usable price.
    if (_InvoiceDtx._InvoiceData.price == 0 &&
        !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid) &&
        !_InvoiceDtx._InvoiceData.moreDetails.foc)
    {
        var cachedItem = ItemsModel._itemList.ItemList
            .FirstOrDefault(x => x.UId == _InvoiceDtx._InvoiceData.uid);

        // A cached selling price of zero counts as no price and falls through to the fetch below.
        if (cachedItem != null && cachedItem.SellingPrice != 0)
        {
            _InvoiceDtx._InvoiceData.price = cachedItem.SellingPrice;
            _InvoiceDtx._InvoiceData.Sprice0 = cachedItem.SellingPrice;

            if (cachedItem.SPInclTax)
            {
                // The stored tax-inclusive price wins; it is computed from SellingPrice and VAT
                // only when that stored value is zero.
                _InvoiceDtx._InvoiceData.PriceincTax = cachedItem.SellingPriceWtax != 0
                    ? cachedItem.SellingPriceWtax
                    : ZendeRixHelper.TaxCalc(
                        cachedItem.SellingPrice,
                        cachedItem.VAT,
                        true);
            }
        }
    }

    if (_InvoiceDtx._InvoiceData.price == 0 &&
        !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.Name) &&
        !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid) &&
        !_InvoiceDtx._InvoiceData.moreDetails.foc)
    {
        double fetchedSprice = await PelbeVanInvoiceHelper2.GetService().ShowZeroPrice(
            _InvoiceDtx._InvoiceData);

        // A NaN or zero fetched price rejects the item, so a line is never added at zero unless it
        // is free.
        if (double.IsNaN(fetchedSprice) || fetchedSprice == 0)
        {
            if (!_InvoiceDtx._InvoiceData.moreDetails.foc)
            {
                return false;
            }
        }

        _InvoiceDtx._InvoiceData.price = fetchedSprice;
        _InvoiceDtx._InvoiceData.Sprice0 = fetchedSprice;
    }

    if (_InvoiceDtx._InvoiceData.qty == 0)
    {
                MessageBox2.GetService().ShowN("Quantity is zero");
                return false;
            }


            // Selling below BuyingPrice is blocked unless the InvPrice access limit allows it.
            if (!PelbevanPref._accessLimit.sales.InvPrice &&
                _InvoiceDtx._InvoiceData.BuyingPrice > _InvoiceDtx._InvoiceData.price)
            {
                await MessageBox2.GetService().ShowMD(
                    "You cannot change price for " +
                    _InvoiceDtx._InvoiceData.Name +
                    " because selling price is less than item cost.",
                    "Price Mismatch",
                    MessageBoxButton.OK,
                    MessageBoxImage.None);

                return false;
            }

            try
            {
                if (string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid))
                {
                    MessageBox2.GetService().Alert(
                        "Item UID is empty!",
                        "Invalid UID",
                        MessageType.Notification);

                    return false;
                }

                if (string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.Name))
                {
                    MessageBox2.GetService().Alert(
                        "Item Name is empty!",
                        "Invalid Item Name",
                        MessageType.Notification);

                    return false;
                }

                bundleset(_InvoiceDtx);

                _InvoiceDtx.inputchenge();

                // With UngroupItems on, obj stays null, so every add becomes a new cart line
                // instead of merging.
                var obj = _InvoiceDtx.UI.salesSettings.UngroupItems
                    ? null
                    : _InvoiceDtx.Data.FirstOrDefault(IsExisting);

                double stockMinusQty;

                // Multi-code lines count one unit per matching line (Bundle, or 1 when Bundle is
                // zero), not qty times Bundle.
                if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
                {
                    string mcVCode = !string.IsNullOrWhiteSpace(_InvoiceDtx._InvoiceData.moreDetails.VCode)
                        ? _InvoiceDtx._InvoiceData.moreDetails.VCode
                        : _InvoiceDtx._InvoiceData.Code;

                    string _mcVCode = mcVCode?.Trim() ?? "";

                    bool MultiCodeOnhand(SalesModel.InvoiceData i)
                    {
                        if (i == null)
                            return false;

                        // An empty searched code matches nothing, so blank codes never add to the
                        // on-hand count.
                        bool isExisting =

                            i.uid == _InvoiceDtx._InvoiceData.uid &&

                            i.Name == _InvoiceDtx._InvoiceData.Name &&

                            // defensively ignore empty searched MCode
                            !string.IsNullOrEmpty(_mcVCode) &&

                            i.moreDetails.VCode == _mcVCode &&

                            i.BatchRefNo == _InvoiceDtx._InvoiceData.BatchRefNo;

                        return isExisting;
                    }

                    // Example: two matching lines with Bundle 0 and 6 give 1 + 6 = 7 on hand.
                    double multiCodeOnhand = _InvoiceDtx.Data
                        .Where(MultiCodeOnhand)
                        .Sum(x => x.Bundle == 0 ? 1 : x.Bundle);

                    stockMinusQty =
                        _InvoiceDtx._InvoiceData.stock -
                        multiCodeOnhand;
                }
                else
                {
                    // Example: a matching line with qty 2 and Bundle 6 counts 12; with stock 20,
                    // stockMinusQty is 8. A line with Bundle 0 counts nothing here.
                    double varCodeOnhand = _InvoiceDtx.Data
                        .Where(VarCodeOnhand)
                        .Sum(x => x.qty * x.Bundle);

                    stockMinusQty =
                        _InvoiceDtx._InvoiceData.stock -
                        varCodeOnhand;
                }
                if (obj != null)
                {
                    if (await CanAddToSales(_InvoiceDtx, stockMinusQty))
                    {
                        // All is used only for its side effect; the lambda returns true so every
                        // line is visited and lastAdded is cleared on all.
                        _InvoiceDtx.Data.All(x =>
                        {
                            x.lastAdded = false;
                            return true;
                        });

                        obj.lastAdded = true;

                        obj.AddedTime = DateTime.Now;

                        _InvoiceDtx.MarkPendingFreeDivert(obj);

                        if (obj.moreDetails.MultiCode)
                        {
                            string mcCode = !string.IsNullOrWhiteSpace(_InvoiceDtx._InvoiceData.moreDetails.VCode)
                                ? _InvoiceDtx._InvoiceData.moreDetails.VCode
                                : _InvoiceDtx._InvoiceData.Code;

                            string _mcCode = mcCode?.Trim() ?? "";

                            // A code already listed on any cart line rejects the scan before qty
                            // changes, so a duplicate code never adds stock.
                            if (!string.IsNullOrEmpty(_mcCode) &&
                                _InvoiceDtx.Data.Any(x => x.moreDetails.VCodeList.Contains(_mcCode)))
                            {
                                MessageBox2.GetService().ShowN(
                                    '\'' + _mcCode + "' is already in the cart.");

                                _InvoiceDtx._InvoiceData.Dispose1();
                                return false;
                            }

                            if (!string.IsNullOrEmpty(_mcCode))
                            {
                                obj.moreDetails.VCodeList.Add(_mcCode);
                            }
                        }

                        // The quantity is merged only after the duplicate-code check has passed.
                        obj.qty += _InvoiceDtx._InvoiceData.qty;

                        _InvoiceDtx._InvoiceData.Dispose1();
                        _InvoiceDtx.SelectedData = obj;

                        // Removing and re-inserting at index 0 moves the merged line to the top of
                        // the cart.
                        if (_InvoiceDtx.UI.salesSettings.CartOrderLastToTop)
                        {
                            _InvoiceDtx.Data.Remove(obj);
                            _InvoiceDtx.Data.Insert(0, obj);
                        }

                        _InvoiceDtx.inputchenge();

                        return true;
                    }

                    return false;
                }

                // New item mode
                obj = _InvoiceDtx._InvoiceData;

                if (await CanAddToSales(_InvoiceDtx, stockMinusQty))
                {
                    obj.lastAdded = true;

                    // Example: qty 2.5, PriceincTax 10.456 and CurrencyDecimal 2 give "2.5x10.46
                    // Price:" followed by the rounded total.
                    string aa = (obj.Name + "                          ")
                        .ToUpper();

                    string ww =
                        $"{Math.Round(obj.qty, 3)}x" +
                        $"{Math.Round(obj.PriceincTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}" +
                        $" Price:{Math.Round(obj.total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}";

                    ZendeRixHelper.ToBCD(aa, ww);

                    // obj is the same object as _InvoiceData, so it is added before Dispose1
                    // clears the input.
                    await _InvoiceDtx.AddData();

                    _InvoiceDtx.UI.showCart = true;
                    _InvoiceDtx._InvoiceData.Dispose1();
                    _InvoiceDtx.UI.ItemSearchShow = false;

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Alert(
                    "Name and UID Not Found " + ex.Message,
                    "additem",
                    MessageType.Error);
            }

            _InvoiceDtx._InvoiceData.Dispose();
            _InvoiceDtx.UI.ItemSearchShow = false;

            return true;

            // A merge needs the same uid, name, batch, serial number, and manufacturing and expiry
            // values, so differing serials or dates stay on separate lines.
            bool IsExisting(SalesModel.InvoiceData i)
            {
                if (i == null)
                    return false;

                bool isExisting =
    i.uid == _InvoiceDtx._InvoiceData.uid &&
    i.Name == _InvoiceDtx._InvoiceData.Name &&

    i.BatchRefNo == _InvoiceDtx._InvoiceData.BatchRefNo &&

    i.SerialNo == _InvoiceDtx._InvoiceData.SerialNo &&
    i.moreDetails.Manufacturing == _InvoiceDtx._InvoiceData.moreDetails.Manufacturing &&
    i.moreDetails.Expiry == _InvoiceDtx._InvoiceData.moreDetails.Expiry;

                return isExisting;
            }

            // This match is looser than IsExisting: it ignores serial and dates, so stock is
            // counted across all lines of the same batch.
            bool VarCodeOnhand(SalesModel.InvoiceData i)
            {
                if (i == null)
                    return false;

                return i.uid == _InvoiceDtx._InvoiceData.uid &&
                       i.Name == _InvoiceDtx._InvoiceData.Name &&

                       i.BatchRefNo == _InvoiceDtx._InvoiceData.BatchRefNo;
            }
        }

        /// <summary>
        /// Reservations are captured before ActiveTables reloads the tables and are put back
        /// afterwards, so a refresh does not clear them.
        /// </summary>
        static async Task RefreshReserveTableAsync()
        {
            if (PelbevanPref._FloorList?.Data == null || PelbevanPref._FloorList.Data.Count == 0)
                return;

            // The key is FloorId and TableId joined by '|', compared ordinally.
            var reservedKeys = new HashSet<string>(StringComparer.Ordinal);

            try
            {
                foreach (var t in AllFloorTables())
                    if (t.isReserved)
                        reservedKeys.Add(t.FloorId + "|" + t.TableId);
            }
            catch { }

            await ActiveTables();

            if (reservedKeys.Count == 0)
                return;

            try
            {
                foreach (var t in AllFloorTables())
                {
                    if (reservedKeys.Contains(t.FloorId + "|" + t.TableId))
                        t.isReserved = true;
                }

                // The selected floor's lists are rebuilt so the restored flags are shown.
                PelbevanPref._FloorList.SelectedFloor?.RefreshTableLists();
            }
            catch { }
        }

        public static async Task AddCustomerFromCart(
    SalesModel.InvoiceMainDatas _InvoiceDtx,
    string id)
        {
            if (string.IsNullOrEmpty(id))
                return;

            ZendeRix.Models.SalesModel.Customer selectedCustomer;

            var cachedCustomer =
                await ZendeRix.Models.CrmStatic._customerList.TryGetCustomerByIdAsync(id);

            // Customers not in the cache go through SelectCustomer instead.
            if (cachedCustomer == null)
            {
                await SelectCustomer(_InvoiceDtx, id);
                return;
            }

            // Read before ApplySelectedCustomerRow replaces Customerx; a null group becomes "".
            string previousCustomerGroup =
                _InvoiceDtx.Customerx.group ?? "";

            selectedCustomer = new SalesModel.Customer
            {
                cosid = cachedCustomer.id,
                cosname = cachedCustomer.Name,
                CusMob = cachedCustomer.MobNo,
                CusAddress = cachedCustomer.address,
                GSTIN = cachedCustomer.GSTIN,
                group = cachedCustomer.group,
                type = "Customer",
                statecode = cachedCustomer.statecode,
                place = cachedCustomer.place,
                UID = cachedCustomer.UID,
                mores = cachedCustomer.moredetails
            };

            // Apply customer row and local selection
            ApplySelectedCustomerRow(_InvoiceDtx, selectedCustomer);

            await ApplyCustomerFinancialsAsync(_InvoiceDtx, id);

            if (!_InvoiceDtx.editing)
            {
                // With DCredit on, every fresh bill defaults to due; otherwise only credit
                // customers do.
                if (!SettingsModel._PelbevanSet.DCredit)
                {
                    if (selectedCustomer.mores?.cusmores?.creditCustomer == true)
                    {
                        _InvoiceDtx.invPay.XDue = true;
                    }
                }
                else
                {
                    _InvoiceDtx.invPay.XDue = true;
                }
            }

            // FINAL SAFETY: Honor DefPay ONLY for fresh bills
            if (!_InvoiceDtx.editing)
            {
                if (PelbevanPref._orgRules.Pay.PayDefault == "wallet")
                {
                    _InvoiceDtx.invPay.XWallet = true;
                }
                else if (PelbevanPref._orgRules.Pay.PayDefault == "due")
                {
                    _InvoiceDtx.invPay.XDue = true;
                }

                _InvoiceDtx.ItemSearchVM.NotifyFinancialPropertiesChanged();
            }
            // Applied after PayDefault, so a credit customer always gets due set even when wallet
            // is the default.
            if (!_InvoiceDtx.editing)
            {
                if (selectedCustomer.mores?.cusmores?.creditCustomer == true)
                {
                    _InvoiceDtx.invPay.XDue = true;
                }
            }

            bool groupChanged =
    previousCustomerGroup != cachedCustomer.group;

            // The cart is repriced only for fresh bills that already have lines and a changed
            // customer group.
            if (!_InvoiceDtx.editing && groupChanged && _InvoiceDtx.Data.Any())
            {
                await CustomerGroupPrice(
                    _InvoiceDtx,
                    _InvoiceDtx._InvoiceData,
                    _InvoiceDtx.Customerx);

                _InvoiceDtx.inputchenge();
            }

            LoadLoyalityPoints(_InvoiceDtx);

            _InvoiceDtx.SearchItemFocus?.Invoke();
            _InvoiceDtx.UI.CustomerSearchShow = false;
        }
    }
}
