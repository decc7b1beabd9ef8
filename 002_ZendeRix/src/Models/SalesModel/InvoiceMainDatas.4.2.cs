using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models.SalesModel
{
    public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Settings-driven default for the <b>Bill to</b> cache: when <c>UseSameItemLocation</c> is on, every
        /// non-inhouse row in <see cref="ItemsModel.LocationListModel.LocalLocations"/> becomes a billing location.
        /// </summary>
        public async Task ApplyBillingLocationCatalogFromSettingsAsync()
        {
            // Re-read from disk so a changed setting applies here; when off, the existing list
            // stays.
            SettingsModel.RefreshSameItemLocationFromDisk();
            if (!SettingsModel._PelbevanSet.UseSameItemLocation)
                return;

            // The catalog must be loaded before _locationList is read.
            await PelbeVanInvoiceHelper.EnsureBillingLocationCatalogLoadedAsync();

            _billingLocationList = ItemsModel._locationList?.LocalLocations?
                .Where(x => !x.IsInhouse)
                .ToList()
                ?? new List<ItemsModel.LocationModel>();

            SyncSelectedBillingLocationFromSettings();
            OnPropertyChanged(nameof(BillingLocationList));
            OnPropertyChanged(nameof(SelectedBillingLocationId));
            OnPropertyChanged(nameof(SameItemLocationEnabled));
            await ApplySelectedBillingLocationAsync();
        }

        public async Task CancelSingleQuantityAsync(InvoiceData _InvoiceDataTemp)
        {
            var existing = Data.FirstOrDefault(x => x.uid == _InvoiceDataTemp.uid);
            if (existing != null)
            {
                existing.qty--;
                _InvoiceDataTemp.qty--;
                var cancelItem = Orderx?.CancelItems?.LastOrDefault(x => x.uid == _InvoiceDataTemp.uid);
                if (cancelItem != null)
                {
                    // qty was already decremented above, so this is the magnitude after
                    // cancelling; a line going from -1 to -2 records 2.
                    cancelItem.cancelledQty = Math.Abs(existing.qty);
                    cancelItem.currentQty = _InvoiceDataTemp.qty;
                }
                return;
            }

            var cancelled = _InvoiceDataTemp.ShallowCopy();
            // If logging the cancellation fails, return before touching any quantity.
            if (!await PelbeVanInvoiceHelper.AddToCanceledList(this, cancelled))
                return;

            var lastCancelItem = Orderx?.CancelItems?.LastOrDefault(x => x.uid == _InvoiceDataTemp.uid);
            if (lastCancelItem != null)
            {
                lastCancelItem.cancelledQty = 1;
                // Computed before the decrement further down, so subtract 1 here; a line at qty 3
                // records currentQty 2.
                lastCancelItem.currentQty = _InvoiceDataTemp.qty - 1;
            }

            // The negative line gets its own uniqid but keeps uid, so the CancelItems lookups
            // still match it.
            cancelled.uniqid = Guid.NewGuid().ToString("N");
            cancelled.NUE = "delete1";
            cancelled.CancelOrder = true;
            cancelled.IsDeletableItem = true;
            cancelled.RunningOrder = false;
            cancelled.qty = -1;
            cancelled.price = 0;
            _InvoiceDataTemp.qty--;
            _InvoiceData = cancelled;
            await AddData(true);
        }
    }
}
