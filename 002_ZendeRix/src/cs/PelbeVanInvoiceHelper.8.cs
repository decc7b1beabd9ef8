using System;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.cs;

public partial class PelbeVanInvoiceHelper
{
    private static async Task<bool> IsBCDItemValid(InvoiceMainDatas _InvoiceDtx)
    {
        _InvoiceDtx._InvoiceData.moreDetails.porc = _InvoiceDtx._InvoiceData.Porc;
        var userSetZeroPrice = _InvoiceDtx.ItemSearchVM?.UserSetZeroPrice ?? false;
        // The list price fills in only when the user did not choose zero on purpose and the item
        // is not free of charge.
        if (_InvoiceDtx._InvoiceData.price == 0
            && !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid)
            && !_InvoiceDtx._InvoiceData.moreDetails.foc
            && !userSetZeroPrice)
        {
            var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uid == _InvoiceDtx._InvoiceData.uid);
            if (item != null && item.SellingPrice != 0)
            {
                _InvoiceDtx._InvoiceData.price = item.SellingPrice;
                _InvoiceDtx._InvoiceData.Sprice0 = item.SellingPrice;
                // The tax-inclusive price uses the stored value when it is nonzero, otherwise it
                // is calculated from VAT.
                if (item.SPInclTax)
                    _InvoiceDtx._InvoiceData.PriceincTax =
                        item.SellingPriceWtax != 0 ? item.SellingPriceWtax : ZendeRixHelper.TaxCalc(item.SellingPrice, item.VAT, true);
            }
        }

        // If the price is still zero, the user is asked for one. A zero or NaN answer rejects the
        // item.
        if (_InvoiceDtx._InvoiceData.price == 0 && !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.Name) &&
            !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid) && !_InvoiceDtx._InvoiceData.moreDetails.foc)
            //Get user selected Zero Price value or for FOC
        {
            var result = await PelbeVanInvoiceHelper2.GetService().ShowZeroPrice(_InvoiceDtx._InvoiceData);
            if (!double.IsNaN(result) && result != 0 ||
                _InvoiceDtx._InvoiceData.moreDetails.foc) //Add item only user changes Zero price
            {
                _InvoiceDtx._InvoiceData.price = result;
                _InvoiceDtx._InvoiceData.Sprice0 = result;
            }
            else
            {
                return false;
            }
        }

        if (_InvoiceDtx._InvoiceData.qty == 0)
        {
            MessageBox2.GetService().ShowN("Quantity is zero");
            return false;
        }

        // The check against cost applies only when the InvPrice sales permission is off.
        if (!PelbevanPref._accessLimit.sales.InvPrice && _InvoiceDtx._InvoiceData.BuyingPrice >
            _InvoiceDtx._InvoiceData.price) //SP greater than Cost
        {
            await MessageBox2.GetService().ShowMD(
                $"You cannot change price for {_InvoiceDtx._InvoiceData.Name} because selling price is less than item cost.", "Price Mismatch",
                MessageBoxButton.OK, MessageBoxImage.None, false);
            return false;
        }

        try
        {
            if (string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid))
            {
                MessageBox2.GetService().Alert("Item UID is empty!", "Invalid UID", MessageType.Notification);
                return false;
            }

            if (string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.Name))
            {
                MessageBox2.GetService().Alert("Item Name is empty!", "Invalid Item Name", MessageType.Notification);
                return false;
            }

            bundleset(_InvoiceDtx);

            _InvoiceDtx.inputchenge();

            InvoiceData? obj = null;

            // A line merges only when both uid and price match, so the same item at another price
            // becomes a separate line. UngroupItems always makes a new line.
            obj = _InvoiceDtx.UI.salesSettings.UngroupItems
                ? null
                : _InvoiceDtx.Data.FirstOrDefault(x => x.uid == _InvoiceDtx._InvoiceData.uid && x.price == _InvoiceDtx._InvoiceData.price);

            double prevQty;
            if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
            {
                var _mcVCode = (
                        !string.IsNullOrWhiteSpace(_InvoiceDtx._InvoiceData.moreDetails.VCode)
                            ? _InvoiceDtx._InvoiceData.moreDetails.VCode
                            : _InvoiceDtx._InvoiceData.Code)?.Trim() ??
                    "";
                // Multi-code lines count one unit per line (its Bundle, or 1 when Bundle is zero),
                // matched on the trimmed code. Other items count qty times Bundle. For example,
                // two lines with qty 2 and Bundle 6 give 24.
                prevQty = _InvoiceDtx.Data
                    .Where(x => x.uid == _InvoiceDtx._InvoiceData.uid && _mcVCode == x.Code.Trim())
                    .Sum(x => x.Bundle == 0 ? 1 : x.Bundle);
            }
            else
            {
                prevQty = _InvoiceDtx.Data
                    .Where(x => x.uid == _InvoiceDtx._InvoiceData.uid)
                    .Sum(x => x.qty * x.Bundle);
            }

            // Stock left after what the cart already holds. With stock 30 and 24 in the cart this
            // is 6. It can go negative.
            var vStockQty = _InvoiceDtx._InvoiceData.stock - prevQty;

            if (obj != null)
            {
                if (await CanAddToSales(_InvoiceDtx, vStockQty))
                {
                    _InvoiceDtx.MarkPendingFreeDivert(obj);

                    #region Multi Code

                    if (obj.moreDetails.MultiCode) //Merge Multi Code
                    {
                        var _mcCode = (
                                !string.IsNullOrWhiteSpace(_InvoiceDtx._InvoiceData.moreDetails.VCode)
                                    ? _InvoiceDtx._InvoiceData.moreDetails.VCode
                                    : _InvoiceDtx._InvoiceData.Code)?.Trim() ??
                            "";

                        // Each multi-code code may be in the cart once. A duplicate discards the
                        // input and nothing is merged.
                        if (!string.IsNullOrEmpty(_mcCode) && _InvoiceDtx.Data.Any(x => x.Code == _mcCode))
                        {
                            MessageBox2.GetService().ShowN($"'{_mcCode}' is already in the cart.");
                            _InvoiceDtx._InvoiceData.Dispose1();
                            return false;
                        }

                        if (!string.IsNullOrEmpty(_mcCode)) obj.moreDetails.VCodeList.Add(_mcCode);
                    }

                    #endregion

                    // When merging, the input's quantity goes onto the existing line and the input
                    // itself is discarded.
                    obj.qty += _InvoiceDtx._InvoiceData.qty;

                    _InvoiceDtx._InvoiceData.Dispose1();

                    _InvoiceDtx.SelectedData = obj;
                    _InvoiceDtx.ApplyCartLineOrderAfterMerge(obj);

                    _InvoiceDtx.inputchenge();
                    return true;
                }
                else
                    return false;
            }
            else
            {

                obj = _InvoiceDtx._InvoiceData;

                if (await CanAddToSales(_InvoiceDtx, vStockQty))
                {
                    // This flag marks the line just added.
                    obj.lastAdded = true;
                    ZendeRixHelper.ToBCD(($"{obj.Name}                          ").ToUpper(),
                        $"{Math.Round(obj.qty, 3)}x{Math.Round(obj.PriceincTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)} Price:{Math.Round(obj.total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}");
                    await _InvoiceDtx.AddData();
                    _InvoiceDtx.UI.showCart = true;
                    _InvoiceDtx._InvoiceData.Dispose1();
                    _InvoiceDtx.UI.ItemSearchShow = false;
                    return true;
                }
                else
                    return false;
            }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Alert($"Name and UID Not Found {ex.Message}", "additem", MessageType.Error);
        }

        _InvoiceDtx._InvoiceData.Dispose();
        _InvoiceDtx.UI.ItemSearchShow = false;

        return true;
    }
}
