using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {


        /// <summary>
        /// Saves one goods receipt note and returns true only when the main batch is written. It
        /// may renumber the receipt, updates the purchase order rows it was converted from, books
        /// stock, refreshes supplier balances, logs the save and can print. On success the input
        /// list is disposed, so callers must not use it after true.
        /// </summary>
        public static async Task<bool> SaveGoodsReceipt(InvetoryModel.InvetoryList _invetorylist, bool printAfterSave = false)
        {


            if (_invetorylist == null || _invetorylist.Data == null || _invetorylist.Data.Count == 0)
            {
                MessageBox2.GetService().ShowE("No data to save", "", 2);
                return false;
            }
            if(!_invetorylist.Data.Any(x => { return x.IsActiveItem; }))
            {
                MessageBox2.GetService().ShowE("No active items to save", "", 2);
                return false;
            }
            List<string> data = new List<string>();
            string delete = "";
            // This is checked before renumbering, so isedit reflects the number the caller passed
            // in.
            string checkifexist = await PelbeVanDb.MySQLStringAsync("select count(*) from `goodsreceipt` where InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo ?? "") + "'");
            bool isedit = ZendeRixHelper.ConvertToInt(checkifexist) > 0;
            string prevInv = _invetorylist._invetorymore.PrevInv ?? "";
            // A conversion is a new receipt, or a receipt saved under the same number as the order
            // it came from.
            bool isconvertfromother = _invetorylist._invetorymore.IsConvertBill && !string.IsNullOrEmpty(prevInv) && (!isedit || _invetorylist.InvNo == prevInv);
            if ((_invetorylist.Edit == false || isconvertfromother) || (_invetorylist._invetorymore.IsConvertBill == true && !isedit))
            {
                var purchaseNo = await SetPurchaseNo(PurchaseMode.GoodsReceipt);
                _invetorylist.InvId = purchaseNo.Item1;
                _invetorylist.InvNo = purchaseNo.Item2;
            }
            // This is checked again after a possible renumbering, so the delete targets the number
            // actually saved.
            checkifexist = await PelbeVanDb.MySQLStringAsync("select count(*) from `goodsreceipt` where InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo ?? "") + "'");

            if (ZendeRixHelper.ConvertToInt(checkifexist) > 0)
            {
                delete = " DELETE FROM `goodsreceipt` WHERE InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo ?? "") + "' ;";
            }
            InvetoryModel.InvetoryMore more;
            InvetoryModel.InvetoryList _invetorylistnew = new InvetoryModel.InvetoryList();
            _invetorylistnew.InvNo = _invetorylist.InvNo;
            _invetorylistnew.InvId = _invetorylist.InvId;
            _invetorylistnew.Date = _invetorylist.Date;
            more = _invetorylist._invetorymore.ShallowCopy();
            _invetorylistnew._invetorymore = more;
            if (_invetorylistnew.GoodsId == 0)
            {
                _invetorylistnew.GoodsId = _invetorylist.InvId;
            }

            string inter = "0";
            if (_invetorylistnew._invetorymore.ShipmentX.Interstate == true)
            {
                inter = "1";
            }
            if (isconvertfromother)
            {
                
                more.InvNo = _invetorylistnew.InvNo;
                more.InvId = _invetorylistnew.InvId.ToString();
                more.PrevInv = prevInv;
                more.IsConvertBill = true;
                more.ConvertTo = "Goods Receipt";
                more.ConvertDate = DateTime.Today;
            }
            string sql = "INSERT INTO `goodsreceipt` (`BillNo`, `Date`, `InvNo`,`InvId`, `ItemBuyingPrice`, `ItemSellingPrice`, `mrp`, `Itemname`,\r\n" +
           "`Qty`, `SupplierId`, `Supplier`, `Tax`,`TotalPrice`,`uid`,`moredetails`,`intersate`, `Alias`, `Discount`, `itemDiscount`) VALUES " ;
            // This is serialized before the block below changes more, so it holds the state as
            // received. When convert is set, it runs after this in the same batch and replaces the
            // row, so the stored details end up with IsConvertBill true.
            string _otherMoreDetails = JsonConvert.SerializeObject(_invetorylistnew._invetorymore, ZendeRixHelper.JsonSettings);
            string more_det = $" DELETE FROM moredetails WHERE RefNo = '{PelbeVanDb.MEs(_invetorylistnew.InvNo ?? "")}'; " +
                    $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(_otherMoreDetails)}', 'goodsreceipt', 'Goods Receipt Note', '{PelbeVanDb.MEs(_invetorylistnew.InvNo ?? "")}'); ";
            string convert = "";
            bool removedFromStock = isconvertfromother;
            if (!more.IsConvertBill)
            {
                more.IsConvertBill = true;
                more.PrevInv ??= "";
                more.ConvertDate = DateTime.Today;
                more.ConvertTo = "Goods Receipt";
                string _moreDetails1 = JsonConvert.SerializeObject(more, ZendeRixHelper.JsonSettings);
                convert = $" DELETE FROM moredetails WHERE  RefNo = '{PelbeVanDb.MEs(_invetorylistnew.InvNo ?? "")}'; " +
                   $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(_moreDetails1)}', 'goodsreceipt', 'Goods Receipt Note', '{PelbeVanDb.MEs(_invetorylistnew.InvNo ?? "")}'); ";
            }
            bool stockInDone = true;
            // Both counts are read before the old lines are deleted. An edited receipt books stock
            // only if an earlier save already did, or if none of its lines are marked Converted or
            // PartiallyConverted. A new receipt always books stock.
            if (isedit)
            {
                string invRefed = PelbeVanDb.MEs(_invetorylist.InvNo);
                // Only a receipt that already stocked in counts as stocking in.
                string g = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `goodsreceipt` WHERE InvNo = '" + invRefed
                    + "' AND JSON_VALID(moredetails) AND COALESCE(moredetails->>'$.GrnStockIn','') = 'true'");
                int prevStockIn = ZendeRixHelper.ConvertToInt(g);
                string st = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `goodsreceipt` WHERE InvNo = '" + invRefed
                    + "' AND JSON_VALID(moredetails) AND COALESCE(moredetails->>'$.Status','') IN ('Converted','PartiallyConverted')");
                int newConverted = ZendeRixHelper.ConvertToInt(st);
                stockInDone = prevStockIn > 0 || newConverted == 0;
            }
            string grnPurchaseRef = _invetorylist._invetorymore.PurchaseRef ?? "";

            foreach (InvetoryModel.InvetoryItem items in _invetorylist.Data.Where(x => { return x.IsActiveItem; }).ToList())
            {
                items.invid = _invetorylist.InvId.ToString();
                items.InvNo = _invetorylist.InvNo;
                // A positive UpdatedQty replaces Qty. Otherwise Qty is kept.
                if (items.UpdatedQty > 0)
                {
                    items.Qty = items.UpdatedQty;
                }
                items.moredetails.GrnStockIn = stockInDone;

                // With a purchase reference, each line records the received quantity as both its
                // actual and its updated quantity.
                if (!string.IsNullOrEmpty(grnPurchaseRef))
                {
                    items.moredetails.GrnPurchaseRef = grnPurchaseRef;
                    items.moredetails.Status = "Converted";
                    items.moredetails.ActualQty = items.moredetails.UpdatedQty = items.UpdatedQty;
                }
                else if (removedFromStock)
                {
                    items.moredetails.Status = "";
                    items.moredetails.UpdatedQty = 0;
                    items.moredetails.ActualQty = 0;
                }

                if (!string.IsNullOrEmpty(_invetorylist.Supplier))
                {
                    items.Supplier = _invetorylist.Supplier;
                }
                if (!string.IsNullOrEmpty(_invetorylist.SupplierId))
                {
                    items.SupplierId = _invetorylist.SupplierId;
                    items.moredetails.suppId = _invetorylist.SupplierId;
                }

                // This fills the branch location only when the line has no usable location.
                if (PelbeVanBranchScope.ForcesItemLocation
                    && string.IsNullOrEmpty(PelbeVanItemHelper.NormalizeStockLocationId(items.moredetails.LocationId)))
                    items.moredetails.LocationId = PelbeVanBranchScope.ItemLocationId;

                items.ChengeAll();
                _invetorylistnew.Data.Add(items.ShallowCopy());
            }
            var _stockavailable = new List<StockAvailableModel>();
            bool first = isconvertfromother;
            foreach (InvetoryModel.InvetoryItem replacement in _invetorylistnew.Data)
            {
                if (string.IsNullOrEmpty(replacement.InvNo))
                {
                    replacement.InvNo = more.PrevInv;
                }
                // The purchase order rows are updated only on the first pass of the loop, not once
                // per line.
                if (first)
                {
                    string sqlReplace = "Select uid,InvNo,Qty,moredetails from lpo where InvNo = '" + PelbeVanDb.MEs(prevInv) + "'";
                    var lposReplace = PelbeVanDb.MySQLStreamAsync<Lpo>(sqlReplace, r =>
                    {
                        return new Lpo()
                        {
                            InvNo = r.GetString("InvNo"),
                            Uid = r.GetString("uid"),
                            Qty = r.IsDBNull("Qty") ? 0 : r.GetDouble("Qty"),
                            Moredetails = !r.IsDBNull("moredetails") ? (ZendeRixHelper.TryDeserialize<ItemsModel.more_details>(r.GetString("moredetails")) ?? new ItemsModel.more_details()) : null
                        };
                    });
                    // Each purchase order row adds the quantity received now, matched by uid, to
                    // what it had before. For example, with row Qty 10 and 4 already received,
                    // receiving 6 gives 10 and Converted, while receiving 3 gives 7 and
                    // PartiallyConverted. A row with no matching line adds 0.
                    await foreach (var lpo in lposReplace)
                    {
                        ItemsModel.more_details m = lpo.Moredetails ?? new ItemsModel.more_details();
                        double prevUpdatedQty = m.UpdatedQty;
                        double rowQty = lpo.Qty ?? 0;
                        double receivedQty = _invetorylistnew.Data.FirstOrDefault(x => { return x.uid == lpo.Uid.ToString(); })?.UpdatedQty ?? 0;
                        m.ActualQty = rowQty;
                        m.UpdatedQty = prevUpdatedQty + receivedQty;
                        // The supplier id comes from the first receipt line, because this block
                        // runs only once.
                        m.suppId = replacement.moredetails.suppId;
                        m.Status = m.UpdatedQty >= rowQty ? "Converted" : "PartiallyConverted";
                        string sql1 = JsonConvert.SerializeObject(m, ZendeRixHelper.JsonSettings);
                        await PelbeVanDb.MySQLWorkAsync($" UPDATE lpo SET moredetails = '{PelbeVanDb.MEs(sql1)}' WHERE InvNo = '{PelbeVanDb.MEs(prevInv)}' and uid = '{PelbeVanDb.MEs(lpo.Uid.ToString())}'");

                    }
                    first = false;
                }
                string LpObillstring = JsonConvert.SerializeObject(replacement.moredetails, ZendeRixHelper.JsonSettings);

                string Val = $"('','{_invetorylistnew.Date.ToString("yyyy-MM-dd")}', '{PelbeVanDb.MEs(_invetorylistnew.InvNo ?? "")}','{_invetorylistnew.GoodsId}', '{replacement.BuyingPrice}', '{replacement.ItemSellingPrice}',\r\n" +
                    $"'{replacement.MRP}', '{PelbeVanDb.MEs(replacement.NewItemname)}', '{replacement.UpdatedQty}', '{PelbeVanDb.MEs(replacement.moredetails.suppId)}', '{PelbeVanDb.MEs(replacement.Supplier)}',\r\n" +
                    $"'{replacement.Tax}', '{replacement.TotalPricewithTax}', '{PelbeVanDb.MEs(replacement.uid ?? "")}', '{PelbeVanDb.MEs(LpObillstring)}', '{inter}', '{PelbeVanDb.MEs(replacement.Alias ?? "")}', '{replacement.itemDiscountP}', '{replacement.itemDiscount}')";
                data.Add(Val);
                if (stockInDone)
                {
                    _stockavailable.Add(GrnStockRow(replacement.uid, replacement.moredetails, replacement.UpdatedQty));
                }
            }



            bool print = printAfterSave || _invetorylist.PrintPurchase;
            string suppid = _invetorylist.SupplierId ?? "";
            // data always has at least one entry, because at least one active item is required
            // above.
            sql += string.Join(", ", data) + "; ";

            // The order matters: the old lines are deleted, all lines are reinserted, and then the
            // details rows are written, with convert last so its row is the one kept. The purchase
            // order updates above run before this as separate statements.
            bool test = await PelbeVanDb.MySQLWorkAsync(delete + sql + more_det + convert);
            if (test)
            {
                double totalGRN = _invetorylist.Data.Sum(x => { return x.TotalPricewithTax; });
                await PelbeVanItemHelper.InsertUserLogs(_invetorylistnew.InvNo, totalGRN, "Goods Receipt Note", "goodsreceipt",
                    "Active", _invetorylistnew.GoodsId != 0, "", "", "", "");
                if (stockInDone)
                {
                    // Held order stock is trimmed before the previous rows are compared and the
                    // new stock is written.
                    if (removedFromStock)
                    {
                        await TrimOrderHoldRelease(_invetorylist.PreviousStockAvailable, _stockavailable);
                    }
                    if (_invetorylist.PreviousStockAvailable.Any())
                    {
                        PelbeVanItemHelper.ComparePrevStockAvailable(_invetorylist.PreviousStockAvailable, _stockavailable);
                    }
                    await PelbeVanItemHelper.UpdateStockAvailable(_stockavailable);
                }
                // Balances are refreshed once for each distinct non-empty supplier id on the
                // active lines.
                await PelbeVanAccountBalanceHelper.RefreshBalancesAsync(_invetorylist.Data
                    .Where(x => { return x.IsActiveItem; })
                    .Select(x => { return x.SupplierId; })
                    .Where(id => { return !string.IsNullOrEmpty(id); })
                    .Distinct());
                MessageBox2.GetService().ShowS("Save Goods Receipt Note", "", 2);
                if (print)
                {
                    string printData = await PelbeVanPrintHelper.GetPrintData("GRN");
                    // A missing template only skips printing. The save has already succeeded.
                    if (string.IsNullOrWhiteSpace(printData))
                        MessageBox2.GetService().Alert("The GRN print template (GRN.json) is missing, so nothing was printed. The Goods Receipt was saved successfully.", "Print template missing", MessageType.Notification);
                    else
                        try { await PrintBulid.PrintLpoBill("GRN", SettingsModel._PelbevanSet.BillPrinter1, "goodsreceipt", _invetorylistnew.InvNo, suppid); }
                        catch (Exception printEx) { MessageBox2.GetService().Debug(printEx.Message, "Print GRN"); }
                }
                _invetorylist.Dispose();
                return true;
            }
            return false;
        }
    }
}
