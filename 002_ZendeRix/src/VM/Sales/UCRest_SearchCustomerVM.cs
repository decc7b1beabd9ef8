/*
 * Drives the customer search step of a restaurant order. On construction it loads all customers
 * without awaiting and, when the invoice already carries a customer id, re-runs the invoice's
 * customer selection. Adding, editing or creating a customer from the search text opens the
 * customer form. AfterNewCust then picks up the id left in the lastcus setting, refreshes the
 * customer card, clears the setting and cancels the shared token source to end this step. Cancel
 * instead clears the customer and search state and resets the supply type.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;
using System.Text.Json.Serialization;

namespace ZendeRix.VM.Sales
{
    public partial class UCRest_SearchCustomerVM : ObservableObject
    {
        /// <summary>
        /// Cancelled only by AfterNewCust, after a customer from the form has been applied.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;
        public UCRest_SearchCustomerVM(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
        {
            InvoiceDtx = _InvoiceDtx;
            cancellationTokenSource = _cancellationTokenSource;
            Lodcus();
        }
        private InvoiceMainDatas _InvoiceDtx;
        public InvoiceMainDatas InvoiceDtx
        {
            // Never returns null: an empty invoice is created on first read.
            get { return _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas()); }
            set
            {
                if (_InvoiceDtx == value)
                    return;
                _InvoiceDtx = value;
                OnPropertyChanged(nameof(InvoiceDtx));
            }
        }

        #region propBind
        [JsonIgnore]
        public System.Windows.Input.ICommand NewCustBtn
        {
            get
            {
                // Each command property here returns a new command object on every read.
                return new RelayCommand(new Action<object>(NewCustClick));
            }
        }

        [JsonIgnore]
        public System.Windows.Input.ICommand EditBtn
        {
            get
            {
                return new RelayCommand(new Action<object>(EditClick));
            }
        }

        [JsonIgnore]
        public System.Windows.Input.ICommand CancelBtn
        {
            get
            {
                return new RelayCommand(new Action<object>(CancelClick));
            }
        }

        [JsonIgnore]
        public System.Windows.Input.ICommand SearchEnterBtn
        {
            get
            {
                return new RelayCommand(new Action<object>(SearchEnterClick));
            }
        }

        [JsonIgnore]
        public System.Windows.Input.ICommand CusLoyltyBtn
        {
            get
            {
                return new RelayCommand(new Action<object>(CusLoyltyClick));
            }
        }
        #endregion

        #region FunctionExe

        private async Task Lodcus()
        {
            await PelbeVanInvoiceHelper.LoadAllCustomer();
            if (!string.IsNullOrEmpty(InvoiceDtx.Customerx.cosid))
            {
                await InvoiceDtx.OnSelectCust();
            }
        }
        private void CancelClick(object obj)
        {
            // Clears the customer, the search text and the payee together, then recomputes the
            // supply type through the helper.
            InvoiceDtx.Customerx.Dispose();
            InvoiceDtx.CustomerSearch = "";
            InvoiceDtx.invPay.Payee = "";
            PelbeVanInvoiceHelper.SetSupplyType(InvoiceDtx, true);

        }

        private void EditClick(object obj)
        {
            // Opens the form on the current customer; AfterNewCust applies the result only if an
            // id was stored in lastcus.
            PelbeVanHelper2.GetService().OpenCustomerAdd(InvoiceDtx.Customerx.cosid, "", false);
            AfterNewCust();
        }

        private void NewCustClick(object obj)
        {
            PelbeVanHelper2.GetService().OpenCustomerAdd("", "", false);
            AfterNewCust();
        }

        private void CusLoyltyClick(object obj)
        {
            // Loyalty needs a selected customer; a blank id does nothing.
            if (string.IsNullOrWhiteSpace(InvoiceDtx.Customerx.cosid)) return;
            InvoiceDtx.CusLoyltyBtn.Execute(obj);
        }

        private void SearchEnterClick(object obj)
        {
            if (InvoiceDtx.CustomerFilterList != null && InvoiceDtx.CustomerFilterList.Any())
            {
                // Dropdown is open — Enter commits the highlighted (first)
                // match instead of popping a new-customer dialog, so a Tab +
                // Enter "select existing" path doesn't accidentally create a
                // duplicate customer.
                InvoiceDtx.CustomerSelected = InvoiceDtx.CustomerFilterList.First();
                return;
            }

            // No match in the filter. Open the new-customer dialog with
            // whatever the user typed pre-filled, so the name they meant to
            // search for doesn't get retyped from scratch.
            var pending = (InvoiceDtx.CustomerSearch ?? "").Trim();
            // Blank or whitespace-only search text opens no dialog.
            if (string.IsNullOrEmpty(pending))
                return;
            PelbeVanHelper2.GetService().OpenCustomerAdd("", pending);
            AfterNewCust();
        }
        public async Task AfterNewCust()
        {
            // An empty lastcus means no customer id was left by the form. The screen then stays
            // open and the current selection is untouched.
            if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.lastcus))
                return;
            InvoiceDtx.Customerx.cosid = SettingsModel._PelbevanSet.lastcus;
            await PelbeVanInvoiceHelper.RefreshCustomerCardAfterSave(InvoiceDtx, SettingsModel._PelbevanSet.lastcus);
            // Reset so a later call does not re-apply the same customer.
            SettingsModel._PelbevanSet.lastcus = "";
            // Cancelled last, after the refreshed customer card is in place.
            cancellationTokenSource.Cancel();
        }

        #endregion

    }
}
