/*
 * Converts one saved document, found by its invoice number, from one table into another, such as
 * an order or estimate into a sale, and separately changes the status of an order. PipeLineCovert
 * streams the source rows and rebuilds each line in an InvoiceMainDatas to work out stock
 * movements. It then takes a new number, rewrites the source's moredetails JSON, and copies the
 * rows and JSON into the target table in one batched SQL call. Only after that call succeeds does
 * it apply stock and print. changeStatus edits the status inside an order's moredetails JSON,
 * echoes it to the Galnorio storefront when the order came from there, and reloads the orders
 * grid.
 */
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs.services;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.Reporting;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using static ZendeRix.Constants;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// The target table picks the branch: "estimate", "orders", or anything else, which is
        /// numbered as a sale. Stock quantities are non-zero only for "sales_items",
        /// "sales_items_temp" and "orders". printInv and printKOT take effect only after the
        /// batched SQL succeeds. The method returns early, with an alert, when no new number can be
        /// generated.
        /// </summary>
        public static async Task PipeLineCovert(string invoiceno, string ConvertFromTable, string Cinvoiceno, string ConvertToTable, bool printInv = false, bool printKOT = false)
        {

            // One object serves the whole invoice: its _InvoiceData is refilled for each row and
            // added to Data, while header fields come from the first row only.
            InvoiceMainDatas _InvoiceDtx = new InvoiceMainDatas();
            // The MEs result, not the raw number, is what goes between quotes in every query
            // below; a null invoice number is turned into an empty string first.
            string invoicenoSql = PelbeVanDb.MEs(invoiceno ?? "");

            // True until the first row has been handled; it gates the early bill-mode read and the
            // one-time copy of header fields.
            bool ck = true;

            // Itemname joins Item with the variant name from moredetails when that column is valid
            // JSON: Item "Shirt" with VName "Red" gives "Shirt Red", and with no VName it gives
            // "Shirt " with a trailing space. dated is the date as yyyy-mm-dd. Missing numeric
            // columns default to "0", Qtyin to "NOS" and text columns to "".
            await foreach (var d in PelbeVanDb.MySQLStreamAsync($"SELECT *,CONCAT(`Item`, ' ', COALESCE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.VName' ELSE NULL END, '')) AS 'Itemname',DATE_FORMAT(date,'%Y-%m-%d') as 'dated'  FROM `" + ConvertFromTable + "` WHERE `InvoiceNo`='" + invoicenoSql + "'",
                                     r => new InvoiceItemRow
                                     {
                                         InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString(),
                                         ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString(),
                                         Itemname = r["Itemname"] is DBNull ? "" : r["Itemname"].ToString(),
                                         Qty = r["Qty"] is DBNull ? "0" : r["Qty"].ToString(),
                                         Bundle = r["Bundle"] is DBNull ? "0" : r["Bundle"].ToString(),
                                         Price = r["Price"] is DBNull ? "0" : r["Price"].ToString(),
                                         Disc = r["Disc"] is DBNull ? "0" : r["Disc"].ToString(),
                                         Vat = r["Vat"] is DBNull ? "0" : r["Vat"].ToString(),
                                         Mrp = r["mrp"] is DBNull ? "0" : r["mrp"].ToString(),
                                         Qtyin = r["Qtyin"] is DBNull ? "NOS" : r["Qtyin"].ToString(),
                                         Wholesale = r["Wholesale"] is DBNull ? "0" : r["Wholesale"].ToString(),
                                         Code = r["code"] is DBNull ? "" : r["code"].ToString(),
                                         Alias = r["Alias"] is DBNull ? "" : r["Alias"].ToString(),
                                         Tx = r["Tx"] is DBNull ? "" : r["Tx"].ToString(),
                                         Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString(),
                                         Time = r["Time"] is DBNull ? "" : r["Time"].ToString(),
                                         Dated = r["dated"] is DBNull ? "" : r["dated"].ToString(),
                                         GTotal = r["GTotal"] is DBNull ? "0" : r["GTotal"].ToString(),
                                         InvoiceNo1 = r["InvoiceNo1"] is DBNull ? "" : r["InvoiceNo1"].ToString(),
                                         RetunAmt = r["RetunAmt"] is DBNull ? "0" : r["RetunAmt"].ToString(),
                                         BillStatus = r["BillStatus"] is DBNull ? "" : r["BillStatus"].ToString(),
                                         Cashier = r["Cashier"] is DBNull ? "" : r["Cashier"].ToString(),

                                         CosName = r["CosName"] is DBNull ? "" : r["CosName"].ToString(),
                                         Cosid = r["Cosid"] is DBNull ? "" : r["Cosid"].ToString(),
                                         Invvid = r["invvid"] is DBNull ? "" : r["invvid"].ToString(),
                                         Invoicetype = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString(),
                                         AgentId = r["AgentId"] is DBNull ? "" : r["AgentId"].ToString(),
                                         Ccc = r["ccc"] is DBNull ? "" : r["ccc"].ToString(),
                                         CusProfit = r["cusProfit"] is DBNull ? "" : r["cusProfit"].ToString(),
                                         Payment = r["payment"] is DBNull ? "" : r["payment"].ToString(),
                                         Card = r["card"] is DBNull ? "" : r["card"].ToString(),
                                         Cardpayment = r["cardpayment"] is DBNull ? "0" : r["cardpayment"].ToString(),
                                         Cusother = r["cusother"] is DBNull ? "" : r["cusother"].ToString(),
                                         Cusstate = r["cusstate"] is DBNull ? "" : r["cusstate"].ToString(),
                                         Cess = r["cess"] is DBNull ? "" : r["cess"].ToString(),
                                         Agent = r["agent"] is DBNull ? "" : r["agent"].ToString(),
                                         Cusgst = r["cusgst"] is DBNull ? "" : r["cusgst"].ToString(),
                                         Oldcredit = r["Oldcredit"] is DBNull ? "0" : r["Oldcredit"].ToString(),
                                     }))
            {
                // The bill mode is read before the first line is processed so that its return
                // check in the stock section already sees BillMode.Return; a value that does not
                // parse leaves the mode as it was.
                if (ck && Enum.TryParse(d.Invoicetype, out BillMode firstMode))
                {
                    _InvoiceDtx.BillMode = firstMode;
                }
                // Every field set below overwrites the shared _InvoiceData for this row; a field
                // this loop never sets keeps whatever the previous row left in it.
                _InvoiceDtx._InvoiceData.uid = d.ItemID;
                _InvoiceDtx._InvoiceData.qty = d.Qty.ToDouble();
                _InvoiceDtx._InvoiceData.Name = d.Itemname;
                _InvoiceDtx._InvoiceData.alias = d.Alias;
                _InvoiceDtx._InvoiceData.Code = d.Code;
                _InvoiceDtx._InvoiceData.Tx = d.Tx;
                _InvoiceDtx._InvoiceData.Tax = d.Vat.ToDouble();
                _InvoiceDtx._InvoiceData.MRP = d.Mrp.ToDouble();
                // Bundle is the conversion factor, and the stock quantities below are qty times
                // Bundle, so 2 packs of 6 give 12 units.
                _InvoiceDtx._InvoiceData.Bundle = d.Bundle.ToDouble();
                // Qty unit as entered + conversion factor
                _InvoiceDtx._InvoiceData.qtyin = new InvoiceDataQtyUnits
                {
                    UoM = d.Qtyin ?? "NOS",
                    Conv = d.Bundle.ToDouble()
                };
                // A fresh id per converted line, so two lines of the same item get different
                // values.
                _InvoiceDtx._InvoiceData.uniqid = Guid.NewGuid().ToString("N");
                // Purchase cost (Wholesale column)
                _InvoiceDtx._InvoiceData.Time = d.Time;
                _InvoiceDtx._InvoiceData.BuyingPrice = d.Wholesale.ToDouble();

                // Malformed or empty moredetails gives a default SalesMoreDetails, so the charge
                // sums and stock fields read below always come from an object.
                if (d.Moredetails.IsValidJson())
                {
                    _InvoiceDtx._InvoiceData.moreDetails = JsonConvert.DeserializeObject<SalesMoreDetails>(d.Moredetails ?? "{}")
                        ?? new SalesMoreDetails();
                }
                else
                {
                    _InvoiceDtx._InvoiceData.moreDetails = new SalesMoreDetails();
                }

                {
                    // Subtract the add-on charges already included in the stored price: the manual AC add-on,
                    // the variant/option Addon and the order-type surcharge.
                    double prIncl = d.Price.ToDouble();
                    // Example: a stored price of 120 with AC 5, Addon 10 and surcharge 5 leaves a
                    // base of 100 in price.
                    double chargesIncl = _InvoiceDtx._InvoiceData.moreDetails.AC
                                       + _InvoiceDtx._InvoiceData.moreDetails.Addon
                                       + _InvoiceDtx._InvoiceData.moreDetails.OrderTypeSurchargeAmt;
                    _InvoiceDtx._InvoiceData.price = prIncl - chargesIncl; // per-unit base w/ total tax
                    // These four helpers are called in this order, and only after price holds the
                    // base value.
                    ApplyIncTaxPrice(_InvoiceDtx._InvoiceData);
                    LoadItemMore(_InvoiceDtx._InvoiceData);
                    RestoreSavedLineChildAndPrice(_InvoiceDtx._InvoiceData);
                    PopulateQtyUnits(_InvoiceDtx._InvoiceData);
                }

                // — End qty/price tagging

                _InvoiceDtx._InvoiceData.ApplyDiscountLimit = false;
                // The source's Disc column is carried over as DiscountPerOnTaxable, and the
                // discount limit is switched off for the converted line.
                _InvoiceDtx._InvoiceData.DiscountPerOnTaxable = d.Disc.ToDouble();

                // Previous Stock

                if (ConvertToTable != "estimate")
                {
                    // For a target that is neither a sales table nor orders, all four stay zero,
                    // yet the stock entries below are still added.
                    double stockIn = 0;
                    double stockOut = 0;
                    double stockInHold = 0;
                    double stockOutHold = 0;

                    // A line counts as rental if either the item's Porc or the saved
                    // moreDetails.porc says so.
                    bool isRental = (_InvoiceDtx._InvoiceData.Porc == ItemsType.Rental || _InvoiceDtx._InvoiceData.moreDetails.porc == ItemsType.Rental);

                    if (ConvertToTable == "sales_items" || ConvertToTable == "sales_items_temp")
                    {
                        // In a sale, rental lines move the hold pair instead of available stock.
                        // Example: qty 2 and Bundle 6 on a normal bill give stockOutHold 12; on a
                        // return line or a Return bill they give stockInHold 12 instead.
                        if (isRental)
                        {
                            stockOutHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? 0 : _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle;
                            stockInHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle : 0;
                        }
                        else
                        {
                            // Example: qty 2 and Bundle 6 give stockOut 12 on a sale line; a
                            // return line or a Return bill gives stockIn 12 instead, and the other
                            // value stays 0.
                            stockOut = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? 0 : _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle;
                            stockIn = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle : 0;
                        }
                    }
                    else if (ConvertToTable == "orders")
                    {
                        // An order only holds stock: the hold pair is set, available stock is left unchanged.
                        stockOutHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? 0 : _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle;
                        stockInHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle : 0;
                        stockIn = 0;
                        stockOut = 0;
                    }
                    // A line with an ingredient list moves each ingredient's stock scaled by its
                    // ingredient_qty. For example, stockOut 12 with ingredient_qty 0.5 gives
                    // Stock_out 6 for that ingredient, at its own variant and location.
                    if (_InvoiceDtx._InvoiceData.moreDetails.InStock.Any())
                    {
                        foreach (var item in _InvoiceDtx._InvoiceData.moreDetails.InStock)
                        {
                            _InvoiceDtx.AddPreviousStockAvailable(new StockAvailableModel
                            {
                                Stock_in = stockIn * item.ingredient_qty,
                                Stock_out = stockOut * item.ingredient_qty,
                                Stock_in_hold = stockInHold * item.ingredient_qty,
                                Stock_out_hold = stockOutHold * item.ingredient_qty,
                                UID = item.ingredient_id,
                                Variant_id = IngrStockVariantId(item),
                                Loc_id = IngrStockLocIdForSale(item, _InvoiceDtx._InvoiceData.moreDetails.LocationId)
                            });
                        }

                        // When ingredients are present, the item itself also gets an entry with in
                        // and out, and both hold values, swapped. It is keyed exactly like the
                        // direct entry added after this block.
                        string _revVvid = string.Empty;
                        // Variant key: VIdx 3 with SingleCode gives "3", and with MultiCode and
                        // VCode "A1" gives "3✰A1"; VIdx 0, or neither flag, leaves it empty.
                        if (_InvoiceDtx._InvoiceData.moreDetails.VIdx != 0)
                        {
                            if (_InvoiceDtx._InvoiceData.moreDetails.SingleCode)
                            {
                                _revVvid = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}";
                            }
                            else if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
                            {
                                _revVvid = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}✰{_InvoiceDtx._InvoiceData.moreDetails.VCode}";
                            }
                        }
                        _InvoiceDtx.AddPreviousStockAvailable(new StockAvailableModel
                        {
                            UID = _InvoiceDtx._InvoiceData.uid,
                            Variant_id = _revVvid,
                            Batch_id = _InvoiceDtx._InvoiceData.moreDetails.Batch.BatchNo,
                            Loc_id = string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.moreDetails.LocationId) ? "" : "LC_" + _InvoiceDtx._InvoiceData.moreDetails.LocationId,
                            Stock_in = stockOut,
                            Stock_out = stockIn,
                            Stock_in_hold = stockOutHold,
                            Stock_out_hold = stockInHold
                        });
                    }

                    // Same variant key rule as above, rebuilt for the direct entry that every line
                    // gets when the target is not an estimate.
                    string _Vvid = string.Empty;
                    if (_InvoiceDtx._InvoiceData.moreDetails.VIdx != 0)
                    {
                        if (_InvoiceDtx._InvoiceData.moreDetails.SingleCode)
                        {
                            _Vvid = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}";
                        }
                        else if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
                        {
                            _Vvid = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}✰{_InvoiceDtx._InvoiceData.moreDetails.VCode}";
                        }
                    }
                    // Location ids are prefixed "LC_", so LocationId "2" gives "LC_2", while an
                    // empty or null LocationId stays "".
                    _InvoiceDtx.AddPreviousStockAvailable(new StockAvailableModel
                    {
                        UID = _InvoiceDtx._InvoiceData.uid,
                        Variant_id = _Vvid,
                        Batch_id = _InvoiceDtx._InvoiceData.moreDetails.Batch.BatchNo,
                        Loc_id = string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.moreDetails.LocationId) ? "" : "LC_" + _InvoiceDtx._InvoiceData.moreDetails.LocationId,
                        Stock_in = stockIn,
                        Stock_out = stockOut,
                        Stock_in_hold = stockInHold,
                        Stock_out_hold = stockOutHold
                    });
                }

                // END
                _InvoiceDtx.AddData(_InvoiceDtx._InvoiceData.ShallowCopy(), true, true);

                // Header fields come from the first row only; the values of these columns on later
                // rows are ignored.
                if (ck)
                {
                    ck = false;
                    _InvoiceDtx.Agent = d.AgentId;
                    _InvoiceDtx.Customerx.cosname = d.CosName;
                    _InvoiceDtx.Customerx.cosid = d.Cosid;
                    _InvoiceDtx.invvvtxt = d.Invvid;
                    if (Enum.TryParse(d.Invoicetype, out BillMode parsedMode))
                    {
                        _InvoiceDtx.BillMode = parsedMode;
                    }
                    _InvoiceDtx.Date = d.Dated;
                    _InvoiceDtx.InvoiceNo = d.InvoiceNo;
                }
            }


            // When no line was added to Data, nothing is numbered, written, logged or printed.
            if (_InvoiceDtx.Data.Count != 0)
            {

                string invoicenox = "";
                string modec = "";

                // The source document's moredetails JSON. It is edited in the branch below,
                // written back to the source row, and then copied to the new document by the
                // batched insert.
                string _old_inv_no1_json_string = await PelbeVanDb.MySQLStringAsync($"SELECT  `MoreDetails` FROM `moredetails` WHERE `Table`= '{ConvertFromTable}' and `RefNo`= '{invoicenoSql}'");
                string more = _old_inv_no1_json_string;
                InvMoreDetails morede = new InvMoreDetails();

                // Each branch sets modec and takes a number from its own counter. modec becomes
                // the new rows' invoicetype and the moredetails mode, and a JobCard bill always
                // gets "JobCard".
                if (ConvertToTable == "estimate")
                {
                    modec = "Estimate";
                    if (_InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        modec = "JobCard";
                    }

                    // An empty number makes the method return before any of its own writes, so the
                    // source stays unconverted.
                    string invoicenoggg = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoEstimate, true);
                    if (string.IsNullOrEmpty(invoicenoggg))
                    {
                        MessageBox2.GetService().Alert("Invoice Number Generation Failed",
                            "Could not generate invoice number for the new estimate. Please check your invoice number settings and try again.",
                            MessageType.Notification);
                        return;
                    }
                    // The counter value with the estimate prefix and suffix applied becomes
                    // InvoiceNo, InvoiceNo1 and RefNo of the new document.
                    invoicenox = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoicenoEstimate, invoicenoggg);

                    // Only valid JSON gets its print format replaced; otherwise morede stays a
                    // default object, and that default is what is written back below.
                    if (more.IsValidJson())
                    {
                        morede = JsonConvert.DeserializeObject<InvMoreDetails>(more ?? "{}")
                            ?? new InvMoreDetails();
                        var fmtstr = morede.Orderx;

                        // A JobCard prints with the JobCard estimate format, everything else with the estimate format.
                        if (_InvoiceDtx.BillMode == BillMode.JobCard)
                        {
                            // JobCard estimates take their format from the job card number JC; all
                            // other estimates take the Estform setting.
                            fmtstr.BillJson = await JobCardTypeFormatAsync(morede.Orderx.JC, BillFormatHelper.JobCardFormatKind.Estimate);
                        }
                        else
                        {
                            fmtstr.BillJson = SettingsModel._PelbevanSet.Estform;
                        }
                    }
                }
                else if (ConvertToTable == "orders")
                {
                    modec = "SalesOrder";
                    if (_InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        modec = "JobCard";
                    }


                    // Orders are numbered from the order counter; an empty result alerts and
                    // returns before any of this method's writes.
                    string invoicenoggg = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoOrder, true);
                    if (string.IsNullOrEmpty(invoicenoggg))
                    {
                        MessageBox2.GetService().Alert("Invoice Number Generation Failed",
                            "Could not generate invoice number for the new order. Please check your invoice number settings and try again.",
                            MessageType.Notification);
                        return;
                    }
                    invoicenox = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoicenoOrder, invoicenoggg);

                    if (more.IsValidJson())
                    {
                        morede = JsonConvert.DeserializeObject<InvMoreDetails>(more ?? "{}") ?? new InvMoreDetails();
                        var fmtstr = morede.Orderx;

                        // A JobCard order prints with the JobCard order format, everything else with the order format.
                        if (_InvoiceDtx.BillMode == BillMode.JobCard)
                        {
                            // JobCard orders take the order-kind format for their JC; other orders
                            // take the Orderform setting.
                            fmtstr.BillJson = await JobCardTypeFormatAsync(morede.Orderx.JC, BillFormatHelper.JobCardFormatKind.Order);
                        }
                        else
                        {
                            fmtstr.BillJson = SettingsModel._PelbevanSet.Orderform;
                        }

                        // PrevInvno records the source number, but in this branch only when the
                        // stored JSON was valid.
                        morede.Orderx.PrevInvno = invoiceno;
                    }
                }
                else
                {
                    // Any other target, including both sales tables, is numbered from the bill
                    // counter and labelled "Bill1" unless it is a JobCard.
                    modec = "Bill1";
                    if (_InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        modec = "JobCard";
                    }

                    // A sale takes the next number of the bill counter, as a sale saved from the
                    // cart does.
                    string invoicenoggg = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoiceno, true);
                    if (string.IsNullOrEmpty(invoicenoggg))
                    {
                        MessageBox2.GetService().Alert("Invoice Number Generation Failed",
                            "Could not generate invoice number for the new sale. Please check your invoice number settings and try again.",
                            MessageType.Notification);
                        return;
                    }
                    invoicenox = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoiceno, invoicenoggg);

                    if (more.IsValidJson())
                    {
                        morede = JsonConvert.DeserializeObject<InvMoreDetails>(more ?? "{}") ?? new InvMoreDetails();
                    }

                    // Unlike the order branch, PrevInvno is set here even when the stored JSON was
                    // invalid.
                    morede.Orderx.PrevInvno = invoiceno;

                    // Completing an order that came in from the Galnorio storefront: echo READY back to it.
                    if (ConvertFromTable == "orders")
                    {
                        // Via is compared after trimming and ignoring case. The order is stamped
                        // READY in the JSON written back below, and the same status is pushed by
                        // ViaRef.
                        if (string.Equals(morede.Orderx.Via?.Trim(), "Galnorio", StringComparison.OrdinalIgnoreCase))
                        {
                            ZendeRix.Helper.GalnorioOrderStatus.StampOrderStatus(morede.Orderx, "READY");
                            ZendeRix.Helper.GalnorioOrderStatus.PushOrderStatusAsync(morede.Orderx.ViaRef, "READY", "Order converted to sale in PelbeVan");
                        }
                    }
                }
                // This is written to the source row first, so the moredetails INSERT ... SELECT in
                // the batch copies the updated JSON (format, PrevInvno, READY stamp) to the new
                // document.
                string more2 = PelbeVanDb.MEs(JsonConvert.SerializeObject(morede, ZendeRixHelper.JsonSettings));
                await $"update `moredetails` SET `MoreDetails`='{more2}' WHERE `Table`= '{ConvertFromTable}' and `RefNo`= '{invoicenoSql}'".MySQLWorkAsync();

                // The new rows take invDate, not the source's own date column.
                string _date = _InvoiceDtx.invDate.ToString("yyyy-MM-dd");

                // Copies every source row of the invoice in one statement, replacing only Date,
                // InvoiceNo, InvoiceNo1 and invoicetype. Price and all other columns keep their
                // stored values, not the base price worked out above for stock.
                string insertIntoOrg = $"INSERT INTO `{ConvertToTable}` (`slno`, `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal`, `Date`, `InvoiceNo`," +
                    $"`InvoiceNo1`, `CosName`, `Cosid`, `Wholesale`, `Total`, `invoicetype`, `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, " +
                    $"`Bundle`, `Qtyin`, `Tx`, `AgentId`, `TaxAmd`, `cashback`, `ccc`, `code`, `cusProfit`, `payment`, `card`, `cardpayment`, `cusother`, `mrp`," +
                    $"`cusstate`, `CGST`, `SGST`, `IGST`,`cess`,`Alias`,`agent`,`cusgst`,`Oldcredit`,`moredetails`) " +
                    $"SELECT `slno`, `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal`, '{_date}', '{invoicenox}','{invoicenox}', `CosName`, `Cosid`," +
                    $" `Wholesale`, `Total`, '{modec}', `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`," +
                    $"`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`cusstate`, `CGST`, `SGST`, `IGST`,`cess`,`Alias`, " +
                    $"`agent`,`cusgst`,`Oldcredit`,`moredetails`  FROM `{ConvertFromTable}` WHERE `InvoiceNo` = '{invoicenoSql}'";


                // Duplicates the source moredetails row under the new number, the target table and
                // modec.
                string insertIntoOrgmoredetails = $"INSERT INTO `moredetails` ( `MoreDetails`, `RefNo`, `Table`, `mode`) SELECT `MoreDetails`, '{invoicenox}', '{ConvertToTable}', '{modec}' " +
                    $"FROM `moredetails`  WHERE `Table`= '{ConvertFromTable}' and `RefNo`= '{invoicenoSql}'; ";

                // A JobCard's job card row is repointed at the converted document.
                string repointJobCardOld = "";
                // Runs only for JobCard bills with a job card number. The jobcard rows whose
                // moredetails jobNo matches get invNo and table pointing at the new document.
                if (_InvoiceDtx.BillMode == BillMode.JobCard && !string.IsNullOrEmpty(morede.Orderx.JC))
                {
                    repointJobCardOld = $"UPDATE `jobcard` SET `moredetails` = JSON_SET(moredetails, '$.invNo', '{invoicenox}', '$.table', '{ConvertToTable}') " +
                        $"WHERE COALESCE(`moredetails`->>'$.jobNo','') = '{PelbeVanDb.MEs(morede.Orderx.JC)}';";
                }

                // One batched call marks the source rows Converted, inserts the copies, copies the
                // moredetails row and repoints the job card. It must run after the moredetails
                // update above, and a false result shows an error and skips logs, stock and
                // printing.
                if (!await ($"update `{ConvertFromTable}` SET `invoicetype`='Converted' WHERE `InvoiceNo` = '{invoicenoSql}'; {insertIntoOrg}; " +
                    $"{insertIntoOrgmoredetails} {repointJobCardOld}").MySQLWorkAsync("Converted"))
                {
                    MessageBox2.GetService().ShowE("Invoice Format Error/Db Error", "PipeLineCovert", 2);
                }
                else
                {

                    // Two log entries: the source number as Converted, and the new number under
                    // its mode; both use the total from the moredetails PayX.
                    await PelbeVanItemHelper.InsertUserLogs(invoiceno, morede.PayX.invTotal, "Estimate", ConvertFromTable, "Converted");
                    await PelbeVanItemHelper.InsertUserLogs(invoicenox, morede.PayX.invTotal, modec, ConvertToTable, modec);

                    // Handle stock updates
                    if (_InvoiceDtx.PreviousStockAvailable.Any())
                    {
                        // Stock is applied only after the batched copy succeeded, using the
                        // entries collected in the row loop.
                        await PelbeVanItemHelper.UpdateStockAvailable(_InvoiceDtx.PreviousStockAvailable);

                        // An order turned into a sale releases the stock the order was holding.
                        if (ConvertFromTable == "orders" && (ConvertToTable == "sales_items" || ConvertToTable == "sales_items_temp"))
                        {
                            // Example: an order line placed through the orders branch put 12 units
                            // on hold out; as a sale its entry has Stock_out 12, so the release
                            // entry gets Stock_out_hold -12. The ternaries keep a zero as 0 rather
                            // than -0.
                            List<StockAvailableModel> releaseHold = new List<StockAvailableModel>();
                            foreach (var stock in _InvoiceDtx.PreviousStockAvailable)
                            {
                                releaseHold.Add(new StockAvailableModel
                                {
                                    UID = stock.UID,
                                    Variant_id = stock.Variant_id,
                                    Batch_id = stock.Batch_id,
                                    Loc_id = stock.Loc_id,
                                    Stock_in_hold = stock.Stock_in == 0 ? 0 : -stock.Stock_in,
                                    Stock_out_hold = stock.Stock_out == 0 ? 0 : -stock.Stock_out
                                });
                            }
                            await PelbeVanItemHelper.UpdateStockAvailable(releaseHold);
                        }
                    }

                    // Print handling
                    _InvoiceDtx.Table = ConvertToTable;
                    // The bill is printed from the target table by its new number, using the bill
                    // format and the first bill printer.
                    if (printInv)
                    {
                        await PrintBulid.PrintCoreBill(
                            SettingsModel._PelbevanSet.form,
                            SettingsModel._PelbevanSet.BillPrinter1,
                            _InvoiceDtx.Table,
                            invoicenox,
                            false,
                            _InvoiceDtx.editing
                        );
                    }
                    // The KOT prints only when requested and desktop KOT printing is enabled, on
                    // the printer chosen for the invoice's order type.
                    if (printKOT && SettingsModel._PelbevanSet.KotPrintOnDesktop)
                    {
                        await PrintBulid.PrintCoreKot(
                            "Order",
                            getPosOrderTypePrinter(_InvoiceDtx),
                            _InvoiceDtx.Table,
                            invoicenox,
                            false,
                            _InvoiceDtx
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Sets the status inside an order's moredetails JSON and writes it back. It then echoes
        /// the status to the storefront for Galnorio orders and reloads the orders list. invNo is
        /// matched only against rows whose Table is "orders".
        /// </summary>
        public static async Task changeStatus(string _status, string invNo)
        {
            InvMoreDetails mm = new InvMoreDetails();
            string refNo = PelbeVanDb.MEs(invNo ?? "");
            var _aa = await PelbeVanDb.MySQLStringAsync($"SELECT `MoreDetails` FROM moredetails WHERE `RefNo`='{refNo}' AND `Table`='orders';");
            // If the stored text is missing or not valid JSON, mm stays a default object with no
            // status set, and that default replaces the stored text in the update below.
            if (_aa.IsValidJson())
            {
                mm = JsonConvert.DeserializeObject<InvMoreDetails>(_aa) ?? new InvMoreDetails();
                mm.Orderx.status = _status;
            }
            // The whole object is reserialized with the shared JSON settings, so the written row
            // holds every field of InvMoreDetails, not just the changed status.
            string _bb = PelbeVanDb.MEs(JsonConvert.SerializeObject(mm, ZendeRixHelper.JsonSettings));
            await $"UPDATE `moredetails` SET `MoreDetails`='{_bb}' WHERE `RefNo`='{refNo}' AND `Table`='orders';  ".MySQLWorkAsync();

            // POS UI status change: echo it back to the Galnorio storefront if this order
            // came in through the Galnorio sync. No-op for manually-keyed orders.
            if (string.Equals(mm.Orderx?.Via, "Galnorio", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(mm.Orderx?.ViaRef))
            {
                // Only statuses that map to a storefront status are pushed.
                var galnorioStatus = ZendeRix.Helper.GalnorioOrderStatus.MapPosStatusToCloud(_status);

                if (galnorioStatus != null)
                {
                    await ZendeRix.Helper.GalnorioOrderStatus.PushOrderStatusAsync(mm.Orderx.ViaRef, galnorioStatus, $"Set to {_status} from PelbeVan");
                }
            }

            // Reload All Orders grid so the status change is visible immediately
            SalesModelStatic._curOrders.AlreadyLoading = false;
            SalesModelStatic._curOrders.clearList = true;
            await ReloadOrders();
        }
    }
}
