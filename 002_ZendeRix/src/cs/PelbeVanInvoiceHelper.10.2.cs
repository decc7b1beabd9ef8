using ZendeRix.Models.SalesModel;
using ZendeRix.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs;

public partial class PelbeVanInvoiceHelper
{
    public static async Task SelectCustomerById(string? id, InvoiceMainDatas _InvoiceDtx)
    {
        if (!string.IsNullOrEmpty(id))
        {
            var customer = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(c => c.pid.ToString() == id);
            // If the customer isn't in the cached active list, reload all accounts once and retry;
            // if still missing, return leaving the invoice unchanged.
            if (customer == null)
            {
                await AccountsModel._allAccList.LoadAllAccounts();
                customer = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(c => c.pid.ToString() == id);
            }
            if (customer == null)
                return;
            ApplySelectedCustomerRow(_InvoiceDtx, customer);
            await ApplyCustomerFinancialsAsync(_InvoiceDtx, _InvoiceDtx.Customerx.cosid);
            if (!_InvoiceDtx.editing && (SettingsModel._PelbevanSet.DCredit || customer.mores?.cusmores?.creditCustomer == true))
                _InvoiceDtx.invPay.XDue = true;

            _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.self = true;
            _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.CalcTotal();
            if (_InvoiceDtx.Data.Any())
            {
                // Recompute discounts for the new customer's group; rows whose uid is no longer in
                // the item list are skipped.
                foreach (var data in _InvoiceDtx.Data)
                {
                    if (ItemsModel._itemList.ItemList.Any(x => x.UID.ToString() == data.uid))
                    {
                        var item = ItemsModel._itemList.ItemList.First(x => x.UID.ToString() == data.uid);
                        FindItemDiscount(data, item, _InvoiceDtx.Customerx.group);
                    }
                }
                _InvoiceDtx.inputchenge();
            }

            // When editing an existing invoice, payment defaults, group prices and the current
            // item's discount are left as they were.
            if (!_InvoiceDtx.editing)
            {
                if (PelbevanPref._orgRules.Pay.PayDefault == "wallet")
                    _InvoiceDtx.invPay.XWallet = true;
                else if (PelbevanPref._orgRules.Pay.PayDefault == "due")
                    _InvoiceDtx.invPay.XDue = true;

                await CustomerGroupPrice(_InvoiceDtx, _InvoiceDtx._InvoiceData, _InvoiceDtx.Customerx);

                //loding item
                if (!string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid) && ItemsModel._itemList.ItemList.Any(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid))
                {
                    var item = ItemsModel._itemList.ItemList.First(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid);
                    FindItemDiscount(_InvoiceDtx._InvoiceData, item, _InvoiceDtx.Customerx.group);
                }

                _InvoiceDtx.ItemSearchVM.NotifyFinancialPropertiesChanged();
            }

            // Re-applied after the organisation payment default, so a credit customer still gets
            // due marked even when the default chose wallet.
            if (!_InvoiceDtx.editing && customer.mores?.cusmores?.creditCustomer == true)
                _InvoiceDtx.invPay.XDue = true;

            LoadLoyalityPoints(_InvoiceDtx);
            _InvoiceDtx.SearchItemFocus?.Invoke();
            _InvoiceDtx.UI.CustomerSearchShow = false;
        }
    }
}
