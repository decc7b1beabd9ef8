using Org.BouncyCastle.Crypto.Parameters;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        public async static Task SetCusLoadInvoice(InvoiceMainDatas _InvoiceDtx, string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                // Ensure customer list is cached
                var customer = AccountsModel._allAccList._ActiveCustomerList
                    .FirstOrDefault(px => px.cosid == id);

                // If the customer is not in the cached list, all accounts are reloaded once; if it
                // is still missing, nothing on the invoice changes.
                if (customer == null)
                {
                    await AccountsModel._allAccList.LoadAllAccounts(); // Load if missing
                    customer = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(px => px.cosid == id);
                }
                if (customer != null)
                {
                    // 1. Sync base properties
                    ApplySelectedCustomerRow(_InvoiceDtx, customer);

                    // 2. Load dynamic financials
                    await ApplyCustomerFinancialsAsync(_InvoiceDtx, _InvoiceDtx.Customerx.cosid);

                    // 3. Apply Payment Defaults
                    if (!_InvoiceDtx.editing && (SettingsModel._PelbevanSet.DCredit || customer.mores?.cusmores?.creditCustomer == true))
                    {
                        // DCredit turns on XDue for every customer on new invoices, not only
                        // credit customers.
                        _InvoiceDtx.invPay.XDue = true;
                    }

                    _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.self = true;
                    _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.CalcTotal();
                    if (_InvoiceDtx.Data.Any())
                    {
                        foreach (InvoiceData item in _InvoiceDtx.Data)
                        {
                            ItemsMain itemPrice = ItemsModel._itemList.GetItemByUid(item.uid);
                            if (itemPrice != null)
                            {
                                // Lines whose uid is not in the item list keep their current
                                // discount.
                                FindItemDiscount(item, itemPrice, _InvoiceDtx.Customerx.group);
                            }
                        }
                        // Totals are recalculated once, after all lines are updated.
                        _InvoiceDtx.inputchenge();
                    }

                    // Invoices being edited keep their saved payment flags and are not repriced by
                    // group.
                    if (!_InvoiceDtx.editing)
                    {
                        if (PelbevanPref._orgRules.Pay.PayDefault == "wallet")
                            _InvoiceDtx.invPay.XWallet = true;
                        else if (PelbevanPref._orgRules.Pay.PayDefault == "due")
                            _InvoiceDtx.invPay.XDue = true;

                        await CustomerGroupPrice(_InvoiceDtx, _InvoiceDtx._InvoiceData, _InvoiceDtx.Customerx);

                        // Apply Item Specifics
                        if (!string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid) &&
                            ItemsModel._itemList.ItemList.Any(px => px.uid == _InvoiceDtx._InvoiceData.uid))
                        {
                            // The line still being entered also gets the customer's group
                            // discount.
                            var item = ItemsModel._itemList.ItemList.First(px => px.uid == _InvoiceDtx._InvoiceData.uid);
                            FindItemDiscount(_InvoiceDtx._InvoiceData, item, _InvoiceDtx.Customerx.group);
                        }
                        _InvoiceDtx.ItemSearchVM.NotifyFinancialPropertiesChanged();
                    }

                    // This runs after the org payment default, so a credit customer on a new
                    // invoice ends with XDue set even when the default is "wallet".
                    if (!_InvoiceDtx.editing &&
                        customer.mores?.cusmores?.creditCustomer == true)
                    {
                        _InvoiceDtx.invPay.XDue = true;
                    }

                    LoadLoyalityPoints(_InvoiceDtx);

                    _InvoiceDtx.SearchItemFocus?.Invoke();
                    _InvoiceDtx.UI.CustomerSearchShow = false;
                }
            }
        }

    }
}
