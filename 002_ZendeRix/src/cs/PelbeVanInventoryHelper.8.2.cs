using MySqlConnector;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.Sealed;
using System.Data;
using Telegram.Bot.Types;

namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {

        /// <summary>
        /// Returns false without saving when another save is running, when there are no lines or no
        /// active lines, or when the batch write fails. Returns true only after the note is stored.
        /// </summary>
        public static async Task<bool> SaveGoodsRecieptAsync(InvetoryList _invetorylist)
        {
            // A flag guards against overlapping saves and is set before validation, so both early
            // exits below must clear it.
            if (IsSavingGR) return false;
            IsSavingGR = true;
            if (_invetorylist == null || _invetorylist.Data == null || _invetorylist.Data.Count == 0)
            {
                MessageBox2.GetService().ShowE("No data to save", "", 2);
                IsSavingGR = false;
                return false;
            }
            if (!_invetorylist.Data.Any(x => x.IsActiveItem == true))
            {
                MessageBox2.GetService().ShowE("No active items to save", "", 2);
                IsSavingGR = false;
                return false;
            }
            var InsertBulk = new List<string>();
            string deleteoldor = "";

            bool isold = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("select count(*) from `goodsreceipt` where InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo) + "'")) > 0;
            // A new number is taken unless this is an edit that is either not a converted bill or
            // already has rows under its number.
            if (!(_invetorylist.Edit && (_invetorylist._invetorymore.IsConvertBill == false || isold == true)))
            {
                (_invetorylist.InvId, _invetorylist.InvNo) = await SetPurchaseNo(PurchaseMode.GoodsReceipt);
            }
            // Checked again because the number may have just changed. Only a number that already
            // has rows gets its old lines deleted.
            isold = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("select count(*) from `goodsreceipt` where InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo) + "'")) > 0;

            if (isold)
            {
                deleteoldor = " DELETE FROM `goodsreceipt` WHERE InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo) + "' ;";
            }
            var _invetorymore = new InvetoryMore();
            var _invetrlist = new InvetoryList();
            _invetrlist.InvNo = _invetorylist.InvNo;
            _invetrlist.InvId = _invetorylist.InvId;
            _invetrlist.Date = _invetorylist.Date;
            // All later flag changes go to this object, which _invetorymore and _invetrlist both
            // point to.
            _invetrlist._invetorymore = _invetorymore = _invetorylist._invetorymore.ShallowCopy();
            if (_invetrlist.GoodsId == 0)
                _invetrlist.GoodsId = _invetorylist.InvId;

            string tax = "0";
            if (_invetrlist._invetorymore.ShipmentX.Interstate)
            { tax = "1"; }
            string BULK_QUERY = "INSERT INTO `goodsreceipt` (`BillNo`, `Date`, `InvNo`,`InvId`, `ItemBuyingPrice`, `ItemSellingPrice`, `mrp`, `Itemname`,\r\n" +
                "`Qty`, `SupplierId`, `Supplier`, `Tax`,`TotalPrice`,`uid`,`moredetails`,`intersate`, `Alias`) VALUES ";

            // Serialized before IsConvertBill is set below, so this JSON keeps the caller's
            // original flags.
            string moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(_invetrlist._invetorymore, ZendeRixHelper.JsonSettings);
            var DELEETMOREDETAILS = $" DELETE FROM moredetails WHERE RefNo = '{PelbeVanDb.MEs(_invetrlist.InvNo)}'; ";


            var MoreDetailsX_INSERT = $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(moredetails)}', 'goodsreceipt', 'Goods Receipt Note', '{PelbeVanDb.MEs(_invetrlist.InvNo)}'); ";

            string DELETEMOREDETAILSNOTE = "";
            // For a note that is not a conversion, a second delete and insert is appended. Because
            // it runs after the first insert on the same RefNo, the stored details end up marked
            // as converted with PrevInv empty. That empty PrevInv also keeps the purchase order
            // update below from running.
            if (!_invetorymore.IsConvertBill)
            {
                _invetorymore.IsConvertBill = true;
                _invetorymore.PrevInv = "";
                _invetorymore.ConvertDate = DateTime.Today;
                _invetorymore.ConvertTo = "Goods Receipt";
                string moredetailsNote = Newtonsoft.Json.JsonConvert.SerializeObject(_invetorymore, ZendeRixHelper.JsonSettings);
                DELETEMOREDETAILSNOTE = $" DELETE FROM moredetails WHERE  RefNo = '{PelbeVanDb.MEs(_invetrlist.InvNo)}'; ";

                var MoreDetailsXNOTE_INSERT = $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(moredetailsNote)}', 'goodsreceipt', 'Goods Receipt Note', '{PelbeVanDb.MEs(_invetrlist.InvNo)}'); ";
                DELETEMOREDETAILSNOTE = (DELETEMOREDETAILSNOTE + MoreDetailsXNOTE_INSERT);
            }

            foreach (var item in _invetorylist.Data.Where(x => x.IsActiveItem == true).ToList())
            {
                item.invid = _invetorylist.InvId.ToString();
                item.InvNo = _invetorylist.InvNo;
                _invetrlist.Data.Add(item.ShallowCopy());
            }

            var StockAvailableAdd = new List<StockAvailableModel>();
            foreach (var GR in _invetrlist.Data)
            {
                if (string.IsNullOrEmpty(GR.InvNo))
                {
                    GR.InvNo = _invetorymore.PrevInv;
                }
                // Runs for the first line only, because IsConvertBill is cleared at the end. That
                // single pass updates every lpo row of PrevInv.
                if (_invetorymore.IsConvertBill && !string.IsNullOrEmpty(_invetorymore.PrevInv))
                {
                    // Update Old LPO remaining qty

                    var query = $"Select uid,InvNo,Qty,moredetails from lpo where InvNo = '{PelbeVanDb.MEs(_invetorymore.PrevInv)}'";

                    await foreach (var row in PelbeVanDb.MySQLStreamAsync<Lpo>(query,
                        r => new Lpo
                        {
                            InvNo = r.GetString("InvNo"),
                            Uid = r.GetString("uid"),
                            Qty = r.IsDBNull("Qty") ? 0 : r.GetDouble("Qty"),
                            Moredetails = r.IsDBNull("moredetails") ? null : ZendeRixHelper.TryDeserialize<more_details>(r.GetString("moredetails")) ?? new more_details()
                        })
                    )
                    {
                        var md = row.Moredetails ?? new more_details();
                        var ConvertedQty = md.UpdatedQty;
                        var ActualQty = row.Qty ?? 0;
                        // Example: an order line of 10 with 4 already received, plus 6 on this
                        // note, gives 10 and "Converted". Plus 3 gives 7 and "PartiallyConverted".
                        // When no note line matches the uid, 0 is added.
                        var PreviousConvertedQty = _invetrlist.Data.FirstOrDefault(x => x.uid == row.Uid.ToString())?.UpdatedQty ?? 0;
                        md.ActualQty = ActualQty;
                        md.UpdatedQty = ConvertedQty + PreviousConvertedQty;
                        md.suppId = GR.moredetails.suppId;
                        md.Status = md.UpdatedQty >= ActualQty ? "Converted" : "PartiallyConverted";
                        var updated_morexd = Newtonsoft.Json.JsonConvert.SerializeObject(md, ZendeRixHelper.JsonSettings);
                        // Each order row is written on its own, before and separately from the
                        // main batch below.
                        await PelbeVanDb.MySQLWorkAsync($" UPDATE lpo SET moredetails = '{PelbeVanDb.MEs(updated_morexd)}' WHERE InvNo = '{PelbeVanDb.MEs(_invetorymore.PrevInv)}' and uid = '{PelbeVanDb.MEs(row.Uid.ToString())}'");

                    }
                    _invetorymore.IsConvertBill = false;
                }

                var DFGJH = Newtonsoft.Json.JsonConvert.SerializeObject(GR.moredetails, ZendeRixHelper.JsonSettings);
                string BULK_VALUE = $"('','{_invetrlist.Date.ToString("yyyy-MM-dd")}', '{PelbeVanDb.MEs(_invetrlist.InvNo)}','{_invetrlist.GoodsId}', '{PelbeVanDb.MEs($"{GR.BuyingPrice}")}', '{PelbeVanDb.MEs($"{GR.ItemSellingPrice}")}',\r\n" +
                        $"'{PelbeVanDb.MEs($"{GR.MRP}")}', '{PelbeVanDb.MEs(GR.NewItemname)}', '{PelbeVanDb.MEs($"{GR.UpdatedQty}")}', '{PelbeVanDb.MEs(GR.moredetails.suppId)}', '{PelbeVanDb.MEs(GR.Supplier)}',\r\n" +
                        $"'{PelbeVanDb.MEs($"{GR.Tax}")}', '{PelbeVanDb.MEs($"{GR.TotalPricewithTax}")}', '{PelbeVanDb.MEs($"{GR.uid}")}', '{PelbeVanDb.MEs(DFGJH)}', '{tax}', '{PelbeVanDb.MEs(GR.Alias ?? "")}')";
                InsertBulk.Add(BULK_VALUE);

                StockAvailableAdd.Add(new StockAvailableModel
                {
                    UID = GR.uid,
                    Stock_in = GR.UpdatedQty
                });
            }
            BULK_QUERY += string.Join(", ", InsertBulk) + "; ";
            // One batch runs in this order: delete old lines, insert new lines, then replace the
            // extra details. Logs, stock and balances follow only if it succeeds.
            if (await PelbeVanDb.MySQLWorkAsync(deleteoldor + BULK_QUERY + DELEETMOREDETAILS + MoreDetailsX_INSERT + DELETEMOREDETAILSNOTE))
            {
                double totalInvoicePrice = _invetorylist.Data.Sum(x => x.TotalPricewithTax);
                await PelbeVanItemHelper.InsertUserLogs(_invetrlist.InvNo, totalInvoicePrice, "Goods Receipt Note", "goodsreceipt", "Active", _invetrlist.GoodsId != 0);

                if (_invetorylist.PreviousStockAvailable.Any())
                {
                    PelbeVanItemHelper.ComparePrevStockAvailable(_invetorylist.PreviousStockAvailable, StockAvailableAdd);
                }
                await PelbeVanItemHelper.UpdateStockAvailable(StockAvailableAdd);

                // Each distinct, non-empty supplier id of the active lines is refreshed once.
                await PelbeVanAccountBalanceHelper.RefreshBalancesAsync(_invetorylist.Data.Where(x => x.IsActiveItem == true).Select(x => x.SupplierId).Where(id => !string.IsNullOrEmpty(id)).Distinct());
                MessageBox2.GetService().ShowS("Save Goods Receipt Note", "", 2);
                // The caller's list is disposed, so it must not be used after a successful save.
                _invetorylist.Dispose();
                return true;
            }
            return false;
        }
    }
}
