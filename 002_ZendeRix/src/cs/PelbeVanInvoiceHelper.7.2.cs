using BarcodeStandard;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.cs.Logs;
using ZendeRix.cs.SaleTaxCal;
using ZendeRix.Models;
using ZendeRix.Models.Kitchen;
using ZendeRix.Models.Properties;
using ZendeRix.Models.Properties.Billing.Kitchen;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.VehicleProperty;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CusDet = ZendeRix.Models.SalesModel.CusDetails;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// Clears target first, so every early return or failure leaves no suggestions rather than
        /// stale ones.
        /// </summary>
        public void GetSuggestonsViaCusName(string keyword, ObservableCollection<Customer> source, ObservableCollection<Customer> target)
        {
            target.Clear();
            ObservableCollection<Customer> sourcelist;

            #region Places without Friends
            // A V1 instance searches its own cached customer list and ignores source; if that
            // cache is null, it returns with target empty.
            if (this is PelbeVanInvoiceHelperV1 objv1)
            {
                // The lock guards only reading the cache reference; the filtering below runs
                // outside the lock on that list.
                lock (objv1._instanceLock) { if (objv1._AllCustomerslst is null) return; sourcelist = objv1._AllCustomerslst; };
            }
            else sourcelist = source;

            ObservableCollection<Customer> final = null;

            if (sourcelist is not null && sourcelist?.Count > 0)
            {
                try
                {
                    var validlist = sourcelist.Where(cos => cos.IsValid()).ToList();
                    if (keyword.Contains("##"))
                    {
                        if (keyword.Contains("**"))
                        {
                            // Only the text after the first "**" is used, with "##" removed. For
                            // example, "##**ram" gives "ram".
                            var kw = keyword.Split("**");
                            string keyword2 = kw[1].Replace("##", "").ToLower();
                            // Any valid customer whose name contains keyword2 matches. Location
                            // entries can also match on address, mobile, more text or vehicle
                            // number, or on exact UID, id or loyalty id.
                            final = new ObservableCollection<Customer>(validlist.Where(cos => cos.cosname.ToLower().Contains(keyword2) ||
                                (cos.IsLocation && (cos.cosname.ToLower().Contains(keyword2) || cos.CusAddress.ToLower().Contains(keyword2) ||
                                    cos.UID.ToLower() == keyword2 || cos.CusMob.ToLower().Contains(keyword2) || cos.cosid.ToLower() == keyword2 ||
                                    cos.loyalityid.ToLower() == keyword2 || cos.mores.cusmores.VehDet.Any(vehicle => vehicle.VehicleNo!.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword2.Replace(" ", "").Replace("-", "").ToLower())) || cos.More.ToLower().Contains(keyword2)) && !cos.cosname.ToLower().StartsWith(keyword)) ||
                                (cos.IsLocation && (cos.cosname.ToLower().Contains(keyword) || cos.CusAddress.ToLower().Contains(keyword) ||
                                    cos.UID.ToLower() == keyword || cos.CusMob.ToLower().Contains(keyword) ||
                                    cos.cosid.ToLower() == keyword || cos.loyalityid.ToLower() == keyword ||
                                    cos.mores.cusmores.VehDet.Any(vehicle => vehicle.VehicleNo.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword.Replace("##", " ").Replace("-", "").Replace("##", "").ToLower())) ||
                                    cos.More.ToLower().Contains(keyword)) && !cos.cosname.ToLower().StartsWith(keyword))));
                        }
                        else
                        {
                            // Without "**", the whole lowered keyword, including "##", is matched
                            // against non-location customers.
                            string keyword2 = keyword.ToLower();

                            final = new ObservableCollection<Customer>(validlist.Where(cos => cos.cosname.ToLower().Contains(keyword2) ||
                                (!cos.IsLocation && (cos.cosname.ToLower().Contains(keyword2) || cos.CusAddress.ToLower().Contains(keyword2) ||
                                    cos.UID.ToLower() == keyword2 || cos.CusMob.ToLower().Contains(keyword2) || cos.cosid.ToLower() == keyword2 ||
                                    cos.loyalityid.ToLower() == keyword2 || cos.mores.cusmores.VehDet.Any(vehicle => vehicle.VehicleNo!.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword2.Replace(" ", "").Replace("-", "").ToLower())) || cos.More.ToLower().Contains(keyword2)) && !cos.cosname.ToLower().StartsWith(keyword)) ||
                                (cos.IsLocation && (cos.cosname.ToLower().Contains(keyword) || cos.CusAddress.ToLower().Contains(keyword) ||
                                    cos.UID.ToLower() == keyword || cos.CusMob.ToLower().Contains(keyword) ||
                                    cos.cosid.ToLower() == keyword || cos.loyalityid.ToLower() == keyword ||
                                    cos.mores.cusmores.VehDet.Any(vehicle => vehicle.VehicleNo.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword.Replace(" ", "").Replace("-", "").ToLower())) || cos.More.ToLower().Contains(keyword)) && !cos.cosname.ToLower().StartsWith(keyword))));
                        }
                    }
                    else
                    {
                        // Without "##", only location entries are suggested.
                        final = new ObservableCollection<Customer>(validlist.Where(cos => cos.IsLocation && (cos.cosname.ToLower().Contains(keyword.ToLower()) || cos.CusAddress.ToLower().Contains(keyword.ToLower()) ||
                            cos.UID.ToLower() == keyword.ToLower() || cos.CusMob.ToLower().Contains(keyword.ToLower())
                            || cos.cosid.ToLower() == keyword.ToLower() || cos.loyalityid.ToLower() == keyword.ToLower() ||
                            cos.mores.cusmores.VehDet.Any(vehicle => vehicle.VehicleNo.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword.Replace(" ", "").Replace("-", "").ToLower())) || cos.More.ToLower().Contains(keyword.ToLower()) || cos.cosname.ToLower().StartsWith(keyword.ToLower()))));
                    }

                    // The filter has already run in full when final is built, so a throwing
                    // predicate reaches the catch before anything is added. Adding item by item
                    // keeps the same target instance and raises a change notification for each
                    // item.
                    foreach (var found in final)
                    {
                        target.Add(found);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so the caller just sees an empty target.
                    SimpleLogger.LogError("LiveSync fetch failed with exception", ex);
                    // Handle other exceptions
                }
            }
            #endregion

        }
        /// <summary>
        /// Only items whose UID text equals the invoice uid are counted. For example, qtyc 3 and
        /// BaQty 2 on a "Booking" series give "3 + 2 = 5". On any other series, or when BaQty is 0,
        /// the text is just "3".
        /// </summary>
        public (string, double, double) CalculateTotalNo(Models.SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            var nosv = _InvoiceDtx._InvoiceData.itemsMains.Where(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid).Sum(x => x.qtyc);
            var nosbv = _InvoiceDtx._InvoiceData.itemsMains.Where(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid).Sum(x => x.BaQty);
            string nos = nosv.ToString();
            if (nosbv > 0 && _InvoiceDtx._InvoiceData.InvoiceSeries.ToLower() == "booking") nos = nosv + " + " + nosbv + " = " + (nosv + nosbv);
            return (nos, nosv, nosbv);
        }

        /// <summary>
        /// Same totals as CalculateTotalNo, but taken directly from an InvoiceData.
        /// </summary>
        public (string, double,double) CalculateTotalNoSetGlobally(Models.SalesModel.InvoiceData data)
        {
            double nosv = data.itemsMains.Where(x => x.UID.ToString() == data.uid).Sum(x => x.qtyc);
           double nosbv = data.itemsMains.Where(x => x.UID.ToString() == data.uid).Sum(x => x.BaQty);
            string nos = nosv.ToString();
            if (nosbv > 0 && data.InvoiceSeries.ToLower() == "booking") nos = nosv + " + " + nosbv + " = " + (nosv + nosbv);
            return (nos, nosv,nosbv);
        }
        public async Task<(string, double,double)> CalculateTotalNoAsync(Models.SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            var nosv = _InvoiceDtx._InvoiceData.itemsMains.Where(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid).Sum(x => x.qtyc);
           double nosbv = _InvoiceDtx._InvoiceData.itemsMains.Where(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid).Sum(x => x.BaQty);
            string nos = nosv.ToString();
            if (nosbv > 0 && _InvoiceDtx._InvoiceData.InvoiceSeries.ToLower() == "booking") nos = nosv + " + " + nosbv + " = " + (nosv + nosbv);
            // Nothing here is asynchronous; this completes synchronously.
            await Task.CompletedTask;
            return (nos, nosv,nosbv);
        }
    }
}
