using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Helper.Paytm;

namespace ZendeRix.Models.SalesModel
{

        public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
    {
      private async Task CancelPosPayAsync(InvoiceMainDatas inv, string txnDateTime, string merchantTxnId)
          {
            invPay.PosPayStatus = "Checking the terminal one last time…";

            // Final terminal check: if the payment went through while cancelling,
            // the bill is saved so the customer is not charged twice.
            PaytmPosResult final = null;
            try
            {
              // The final check is capped at 10 seconds so cancelling cannot hang on an
              // unreachable terminal. A timeout lands in the empty catch below.
              using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
              final = await PaytmPosApiClient.CheckStatusAsync(
                SettingsModel._PelbevanSet.PaytmMID,
                 SettingsModel._PelbevanSet.PaytmPosId,
                txnDateTime,
                merchantTxnId,
                SettingsModel._PelbevanSet.PaytmKey,
                SettingsModel._PelbevanSet.PaytmURL,
                SettingsModel._PelbevanSet.PaytmClientId,
                cts.Token).ConfigureAwait(true);
            }
            catch { }

              // Only an explicit success saves the bill. A failed, timed-out or thrown status
              // check leaves final null or unsuccessful, and it is handled as a cancel.
              if (final?.Success == true)
              {
                await OnPosPayApproved(inv, final).ConfigureAwait(true);

                MessageBox2.GetService().ShowN(
                  "The payment had already gone through on the Paytm terminal, " +
                  "so the bill was saved.", "Paytm POS", 5);
          } else {
            invPay.PosPayPolling = false;
            invPay.PosPayStatus = "";
            invPay.XCard = false;
            _posPayActive = false;
            // Errors from closing the dialog are ignored so the cancel message still appears.
            try { PelbeVanInvoiceHelper2.GetService().ClosePosPayDialog(); } catch { }

            MessageBox2.GetService().ShowN(
              "Cancelled in PelbeVan. If a payment prompt is still showing on the Paytm " +
              "terminal, cancel it on the device. (Paytm ref: " +
              $"{merchantTxnId})", "Paytm POS", 5);
          }
      }

      private async Task OnPosPayApproved(InvoiceMainDatas inv, PaytmPosResult r)
  {
    invPay.PosPayStatus = "Payment approved!";
    invPay.PosPayPolling = false;
    _posPayActive = false;
    try { PelbeVanInvoiceHelper2.GetService().ClosePosPayDialog(); } catch { }

    invPay.TrxNo = r.Reference;

    string cardType = !string.IsNullOrWhiteSpace(r.CardScheme) ? r.CardScheme : r.PayMethod;
    if (!string.IsNullOrWhiteSpace(cardType))
      invPay.CardName = cardType;

    if (!string.IsNullOrWhiteSpace(r.MaskedCardNo))
      invPay.CardNo = r.MaskedCardNo;

    invPay.TrxDate = DateTime.Now;
    invPay.MakeSureOnlyOneSelected(PaymentType.Card);

    await PelbeVanInvoiceHelper.PaySaveInvoice(inv, true, inv.BillMode).ConfigureAwait(true);
  }
      public async Task CancelOrderItemQty(InvoiceData _InvoiceDataTemp)
      {
        var _InvoiceData = Data.FirstOrDefault(i => MatchesCartLineForCancelMerge(i, _InvoiceDataTemp));
        if (_InvoiceData != null)
        {
          _InvoiceData.qty -= 1;
          _InvoiceDataTemp.qty -= 1;

          var _CancelOrderItem = Orderx?.CancelItems?.LastOrDefault(c => c.uid == _InvoiceDataTemp.uid);
          if (_CancelOrderItem != null)
          {
            // The cancel line carries a negative qty, so its magnitude is the running cancelled
            // count. For example, -1 becomes -2, which gives cancelledQty 2.
            _CancelOrderItem.cancelledQty = Math.Abs(_InvoiceData.qty);
            _CancelOrderItem.currentQty = _InvoiceDataTemp.qty;
          }
        }
        else
        {
          var _InvoiceData1 = _InvoiceDataTemp.ShallowCopy(); 

          if (await PelbeVanInvoiceHelper.AddToCanceledList(this, _InvoiceData1))
          {
            var _CancelOrderItem = Orderx?.CancelItems?.LastOrDefault(c => c.uid == _InvoiceDataTemp.uid);
            if (_CancelOrderItem != null)
            {
              _CancelOrderItem.cancelledQty = 1;
              // This is computed before the decrement below, so an original qty of 3 gives
              // currentQty 2.
              _CancelOrderItem.currentQty = _InvoiceDataTemp.qty - 1;
            }

            // A fresh uniqid keeps this cancel line separate from the line it was copied from. Qty
            // -1 at price 0 records one cancelled unit.
            _InvoiceData1.uniqid = Guid.NewGuid().ToString("N");
            _InvoiceData1.NUE = "delete1";
            _InvoiceData1.CancelOrder = true;
            _InvoiceData1.IsDeletableItem = true;
            _InvoiceData1.RunningOrder = false;
            _InvoiceData1.qty = -1;
            _InvoiceData1.price = 0; 
            _InvoiceDataTemp.qty -= 1;
            // AddData takes no item argument, so the cancel line is handed over through
            // _InvoiceData first.
            this._InvoiceData = _InvoiceData1;
            await this.AddData(true);
            _InvoiceData1 = null;
          }
        }
        
      }

        public async Task InvDatasProcess()
    {
      // The same-item-location flag is re-read from disk before it is checked.
      SettingsModel.RefreshSameItemLocationFromDisk();

      if (SettingsModel._PelbevanSet.UseSameItemLocation)
      {
        await PelbeVanInvoiceHelper.EnsureBillingLocationCatalogLoadedAsync();
        // In-house locations are left out, and a missing catalog gives an empty list rather than
        // null.
        _billingLocationList = ItemsModel._locationList?.LocalLocations?
          .Where(x => !x.IsInhouse).ToList() ?? new List<ItemsModel.LocationModel>();
        // The selection is synced after the list is rebuilt and before the change notifications,
        // so bindings see a list and selection that match.
        SyncSelectedBillingLocationFromSettings();
        OnPropertyChanged(nameof(BillingLocationList));
        OnPropertyChanged(nameof(SelectedBillingLocationId));
        OnPropertyChanged(nameof(SameItemLocationEnabled));
        await ApplySelectedBillingLocationAsync();
      }
    }
    }
}
