/*
 * Turns a saved document into a new document of another kind, moves an order to a new status, and
 * fills item-search view models. PipeLineCovert streams the source rows into an InvoiceMainDatas,
 * rebuilding each line and recording stock deltas. It then takes a new number and copies the rows
 * and their moredetails record to the target table in one batched database call. Only after that
 * call succeeds does it write logs, apply stock changes and print. changeStatus rewrites the
 * status inside an order's moredetails JSON, may push the status to an outside channel, and
 * reloads the order list.
 */
using System.Data.Common;
using System.Linq;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Database.Schema.Models;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.Printing;
using ZendeRix.Models.Sales;
using ZendeRix.Models.Sealed;
using ZendeRix.VM;
using static ZendeRix.Models.SalesModel;
using static ZendeRix.ZendeRixHelper;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        #region - Invoice -

        #region - Edit Convert -

        // #. Convert to other docs
        /// <summary>
        /// Converts an invoice from one type to another based on the provided parameters.
        /// </summary>
        /// <param name="invoiceno">The invoice number to be converted.</param>
        /// <param name="ConvertFromTable">The table from which the invoice is being converted.</param>
        /// <param name="Cinvoiceno">The invoice number in the target system.</param>
        /// <param name="ConvertToTable">The table to which the invoice is being converted.</param>
        /// <param name="printInv">Optional parameter to indicate whether to print the invoice after conversion. Default is false.</param>
        /// <param name="printKOT">Optional parameter to indicate whether to print the KOT after conversion. Default is false.</param>
        public static async Task PipeLineCovert(string invoiceno, string ConvertFromTable, string Cinvoiceno, string ConvertToTable, bool printInv = false, bool printKOT = false)
        {
            // The rebuilt lines collected here do not go into the target table, which gets copies
            // of the source rows. They only drive the stock deltas and the printing. The header
            // fields come from the first row only.
            InvoiceMainDatas _InvoiceDtx = new InvoiceMainDatas();

            // --- Add items to the new invoice ---
            Boolean ck = true;
            // ck stays true until the first row has been handled. The number is escaped once here
            // and reused in every later query on the source table and on moredetails; a null
            // number becomes an empty string.
            var invoicenoSql = PelbeVanDb.MEs(invoiceno ?? "");
            // Itemname joins Item and the VName from the moredetails JSON with a space, so "Shirt"
            // with VName "Red" gives "Shirt Red" and "Shirt " without a VName. dated is the date
            // as a yyyy-MM-dd string.
            var sqls = "SELECT *,CONCAT(`Item`, ' ', COALESCE(moredetails->>'$.VName', '')) AS 'Itemname',DATE_FORMAT(date,'%Y-%m-%d') as 'dated'  FROM ";
            await foreach (var it in PelbeVanDb.MySQLStreamAsync($"{sqls}`{ConvertFromTable}` WHERE `InvoiceNo`='{invoicenoSql}'", r => new InvoiceItemRow()
            {
                InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString()!,
                ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString()!,
                Itemname = r["Itemname"] is DBNull ? "" : r["Itemname"].ToString()!,
                Qty = r["Qty"] is DBNull ? "0" : r["Qty"].ToString()!,
                Bundle = r["Bundle"] is DBNull ? "0" : r["Bundle"].ToString()!,
                Price = r["Price"] is DBNull ? "0" : r["Price"].ToString()!,
                Disc = r["Disc"] is DBNull ? "0" : r["Disc"].ToString()!,
                Vat = r["Vat"] is DBNull ? "0" : r["Vat"].ToString()!,
                Mrp = r["mrp"] is DBNull ? "0" : r["mrp"].ToString()!,
                Qtyin = r["Qtyin"] is DBNull ? "NOS" : r["Qtyin"].ToString()!,
                Wholesale = r["Wholesale"] is DBNull ? "0" : r["Wholesale"].ToString()!,
                Code = r["code"] is DBNull ? "" : r["code"].ToString()!,
                Alias = r["Alias"] is DBNull ? "" : r["Alias"].ToString()!,
                Tx = r["Tx"] is DBNull ? "" : r["Tx"].ToString()!,
                Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()!,
                Time = r["Time"] is DBNull ? "" : r["Time"].ToString()!,
                Dated = r["dated"] is DBNull ? "" : r["dated"].ToString()!,
                GTotal = r["GTotal"] is DBNull ? "0" : r["GTotal"].ToString()!,
                InvoiceNo1 = r["InvoiceNo1"] is DBNull ? "" : r["InvoiceNo1"].ToString()!,
                RetunAmt = r["RetunAmt"] is DBNull ? "0" : r["RetunAmt"].ToString()!,
                BillStatus = r["BillStatus"] is DBNull ? "" : r["BillStatus"].ToString()!,
                Cashier = r["Cashier"] is DBNull ? "" : r["Cashier"].ToString()!,
                CosName = r["CosName"] is DBNull ? "" : r["CosName"].ToString()!,
                Cosid = r["Cosid"] is DBNull ? "" : r["Cosid"].ToString()!,
                Invvid = r["invvid"] is DBNull ? "" : r["invvid"].ToString()!,
                Invoicetype = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString()!,
                AgentId = r["AgentId"] is DBNull ? "" : r["AgentId"].ToString()!,
                Ccc = r["ccc"] is DBNull ? "" : r["ccc"].ToString()!,
                CusProfit = r["cusProfit"] is DBNull ? "" : r["cusProfit"].ToString()!,
                Payment = r["payment"] is DBNull ? "" : r["payment"].ToString()!,
                Card = r["card"] is DBNull ? "" : r["card"].ToString()!,
                Cardpayment = r["cardpayment"] is DBNull ? "0" : r["cardpayment"].ToString()!,
                Cusother = r["cusother"] is DBNull ? "" : r["cusother"].ToString()!,
                Cusstate = r["cusstate"] is DBNull ? "" : r["cusstate"].ToString()!,
                Cess = r["cess"] is DBNull ? "" : r["cess"].ToString()!,
                Agent = r["agent"] is DBNull ? "" : r["agent"].ToString()!,
                Cusgst = r["cusgst"] is DBNull ? "" : r["cusgst"].ToString()!,
                Oldcredit = r["Oldcredit"] is DBNull ? "0" : r["Oldcredit"].ToString()!,
            }))
            {
                // BillMode must be known before the stock split below, which treats
                // BillMode.Return like a returned line. If invoicetype does not parse, BillMode
                // keeps its default value.
                if (ck && Enum.TryParse(typeof(BillMode), it.Invoicetype, out var firstMode) && firstMode != null)
                {
                    _InvoiceDtx.BillMode = (BillMode)firstMode;
                }
                // The same _InvoiceData object is overwritten for every row and is only copied out
                // when AddData is called.
                _InvoiceDtx._InvoiceData.uid =  it.ItemID;
                _InvoiceDtx._InvoiceData.qty =  it.Qty.ToDouble();
                _InvoiceDtx._InvoiceData.Name =  it.Itemname;
                _InvoiceDtx._InvoiceData.alias = it.Alias;
                _InvoiceDtx._InvoiceData.Code = it.Code;
                _InvoiceDtx._InvoiceData.Tx = it.Tx;
                _InvoiceDtx._InvoiceData.Tax =  it.Vat.ToDouble();
                _InvoiceDtx._InvoiceData.MRP =  it.Mrp.ToDouble();
                _InvoiceDtx._InvoiceData.Bundle = it.Bundle.ToDouble();
                // The unit's conversion factor is the row's Bundle. Qtyin can't be null here
                // because the mapper already defaults it to "NOS".
                _InvoiceDtx._InvoiceData.qtyin = new ZendeRix.Models.SalesModel.InvoiceDataQtyUnits { UoM = it.Qtyin ?? "NOS", Conv = it.Bundle.ToDouble() };
                // Each converted line gets a fresh uniqid and shares no id with the source line.
                _InvoiceDtx._InvoiceData.uniqid = Guid.NewGuid().ToString("N");
                _InvoiceDtx._InvoiceData.Time = it.Time;
                _InvoiceDtx._InvoiceData.BuyingPrice = it.Wholesale.ToDouble();

                // Invalid or empty JSON, or a JSON null, leaves the line with an empty
                // SalesMoreDetails, so every later moreDetails access has an object to read.
                if (IsValidJson(it.Moredetails))
                {
                    _InvoiceDtx._InvoiceData.moreDetails = JsonConvert.DeserializeObject<SalesMoreDetails>(it.Moredetails ?? "{}") ?? new SalesMoreDetails();
                }
                else
                {
                    _InvoiceDtx._InvoiceData.moreDetails = new SalesMoreDetails();
                }

                // The stored Price includes the AC, Addon and order-type surcharge amounts, so
                // they are taken out first. For example, Price 120 with AC 10, Addon 5 and
                // surcharge 0 gives 105. The four helpers below then run on that base price in
                // this order.
                var price = it.Price.ToDouble();
                _InvoiceDtx._InvoiceData.price = price - (_InvoiceDtx._InvoiceData.moreDetails.AC + _InvoiceDtx._InvoiceData.moreDetails.Addon + _InvoiceDtx._InvoiceData.moreDetails.OrderTypeSurchargeAmt);
                ApplyIncTaxPrice(_InvoiceDtx._InvoiceData);
                LoadItemMore(_InvoiceDtx._InvoiceData);
                RestoreSavedLineChildAndPrice(_InvoiceDtx._InvoiceData);
                PopulateQtyUnits(_InvoiceDtx._InvoiceData);
                // The saved Disc is applied as a discount on the taxable value, with the discount
                // limit switched off.
                _InvoiceDtx._InvoiceData.ApplyDiscountLimit = false;
                _InvoiceDtx._InvoiceData.DiscountPerOnTaxable = it.Disc.ToDouble();

                // Stock deltas are recorded only when the target is not an estimate. For an
                // estimate, PreviousStockAvailable stays empty and no stock update runs later.
                if (ConvertToTable != "estimate")
                {
                    // All deltas are in base units, qty × Bundle; for example, 3 packs of 12 give
                    // 36. A target other than the sales tables or "orders" leaves all four at
                    // zero.
                    var _StockInOut = 0.0;
                    var _StockOutIn = 0.0;
                    var _StockOutInHold = 0.0;
                    var _StockInOutHold = 0.0;
                    // A line counts as rental if either its own Porc or the Porc in its
                    // moreDetails is Rental.
                    var isre = _InvoiceDtx._InvoiceData.Porc == ItemsType.Rental || _InvoiceDtx._InvoiceData.moreDetails.porc == ItemsType.Rental;

                    // For a sale, a rental line moves only hold quantities and any other line
                    // moves real stock. A returned line (or a Return bill) takes the quantity on
                    // the opposite side of a normal sale.
                    if (ConvertToTable == "sales_items" ||ConvertToTable == "sales_items_temp")
                    {
                        if (isre)
                        {
                            _StockOutInHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? 0 : _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle;
                            _StockInOutHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle : 0;
                        }
                        else
                        {
                            _StockOutIn = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle : 0;
                            _StockInOut = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? 0 : _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle;
                        }
                    }
                    else if (ConvertToTable == "orders")
                    {
                        // An order moves only hold quantities, whether or not the line is rental.
                        _StockOutInHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? 0 : _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle;
                        _StockInOutHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle : 0;
                    }



                    // For an item with ingredients, each ingredient gets the line's deltas scaled
                    // by its ingredient_qty; 36 sold with ingredient_qty 0.5 gives 18. The item
                    // itself then gets a second entry, added after the shared one below.
                    if (_InvoiceDtx._InvoiceData.moreDetails.InStock.Any())
                    {
                        foreach (var dtIn in _InvoiceDtx._InvoiceData.moreDetails.InStock)
                        {
                            _InvoiceDtx.AddPreviousStockAvailable(new StockAvailableModel()
                            {
                                Stock_in = _StockOutIn * dtIn.ingredient_qty,
                                Stock_out = _StockInOut * dtIn.ingredient_qty,
                                Stock_in_hold = _StockInOutHold * dtIn.ingredient_qty,
                                Stock_out_hold = _StockOutInHold * dtIn.ingredient_qty,
                                UID = dtIn.ingredient_id
                            });
                        }

                        // The variant key is VIdx alone for a single-code item and "VIdx✰VCode"
                        // for a multi-code item, so VIdx 4 with VCode "XL" gives "4✰XL". It stays
                        // empty when VIdx is 0 or neither flag is set.
                        String _vidi = string.Empty;
                        if (_InvoiceDtx._InvoiceData.moreDetails.VIdx != 0)
                        {
                            if (_InvoiceDtx._InvoiceData.moreDetails.SingleCode)
                            {
                                _vidi = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}";
                            }
                            else if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
                            {
                                _vidi = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}✰{_InvoiceDtx._InvoiceData.moreDetails.VCode}";
                            }
                        }

                        // This entry swaps in with out, and hold-in with hold-out, compared with
                        // the entry added for every line. For a plain sale of 36, this one carries
                        // in 36 and the other carries out 36, so the item's in and out totals come
                        // out equal.
                        _InvoiceDtx.AddPreviousStockAvailable(new StockAvailableModel()
                        {
                            UID = _InvoiceDtx._InvoiceData.uid,
                            Variant_id = _vidi,
                            Batch_id = _InvoiceDtx._InvoiceData.moreDetails.Batch.BatchNo,
                            Loc_id = string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.moreDetails.LocationId) ? "" : "LC_" + _InvoiceDtx._InvoiceData.moreDetails.LocationId,
                            Stock_in = _StockInOut,
                            Stock_out = _StockOutIn,
                            Stock_in_hold = _StockOutInHold,
                            Stock_out_hold = _StockInOutHold
                        });
                    }

                    // The same variant-key rule is used again for the entry that every
                    // non-estimate line receives.
                    String _vid = string.Empty;
                    if (_InvoiceDtx._InvoiceData.moreDetails.VIdx != 0)
                    {
                        if (_InvoiceDtx._InvoiceData.moreDetails.SingleCode)
                        {
                            _vid = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}";
                        }
                        else if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
                        {
                            _vid = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}✰{_InvoiceDtx._InvoiceData.moreDetails.VCode}";
                        }
                    }

                    // For a normal sale of 36 this gives Stock_out 36; for a return, Stock_in 36.
                    // For an order, the hold fields follow the same pattern.
                    _InvoiceDtx.AddPreviousStockAvailable(new StockAvailableModel()
                    {
                        UID = _InvoiceDtx._InvoiceData.uid,
                        Variant_id = _vid,
                        Batch_id = _InvoiceDtx._InvoiceData.moreDetails.Batch.BatchNo,
                        Loc_id = string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.moreDetails.LocationId) ? "" : "LC_" + _InvoiceDtx._InvoiceData.moreDetails.LocationId,
                        Stock_in = _StockOutIn,
                        Stock_out = _StockInOut,
                        Stock_in_hold = _StockInOutHold,
                        Stock_out_hold = _StockOutInHold
                    });
                }


                // A shallow copy is added so the next row's changes to _InvoiceData do not reach
                // lines already added. moreDetails and qtyin are given new objects on every row,
                // so the copies do not share those.
                _InvoiceDtx.AddData(_InvoiceDtx._InvoiceData.ShallowCopy(), true, true);


                // The header is filled once, from the first row. BillMode is parsed again here,
                // with the same result as the earlier parse.
                if (ck)
                {
                    ck = false;
                    _InvoiceDtx.Agent = it.AgentId;
                    _InvoiceDtx.Customerx.cosname = it.CosName;
                    _InvoiceDtx.Customerx.cosid = it.Cosid;
                    _InvoiceDtx.invvvtxt = it.Invvid;

                    if (Enum.TryParse(typeof(BillMode), it.Invoicetype, out var result))
                    {
                        if (result != null) _InvoiceDtx.BillMode = (BillMode)result;
                    }

                    _InvoiceDtx.Date = it.Dated;
                    _InvoiceDtx.InvoiceNo =  it.InvoiceNo;
                }
            }

            // --- End of add items to the new invoice ---

            if (_InvoiceDtx.Data.Count != 0)
            {
                // This block runs only when at least one source row was read. An unknown invoice
                // number ends the method with no write, no message and no print.
                var invoicenox = "";
                var modec = "";

                // If the stored text is not valid JSON, morede stays an empty InvMoreDetails, and
                // that empty object is what gets written back to the source record.
                var more = await PelbeVanDb.MySQLStringAsync($"SELECT  `MoreDetails` FROM `moredetails` WHERE `Table`= '{ConvertFromTable}' and `RefNo`= '{invoicenoSql}'");
                var morede = new InvMoreDetails();

                // Each target takes its own mode label and number counter, and a JobCard bill
                // always takes the label "JobCard". An empty number stops the method with an alert
                // before anything is written.
                if (ConvertToTable == "estimate")
                {
                    modec = "Estimate";
                    if (_InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        modec = "JobCard";
                    }
                    var _inv = await  ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoEstimate, true);
                    if (string.IsNullOrEmpty(_inv))
                    {
                        MessageBox2.GetService().Alert("Invoice Number Generation Failed", "Could not generate invoice number for the new estimate. Please check your invoice number settings and try again.", MessageType.Notification);
                        return;
                    }
                    invoicenox = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoicenoEstimate, _inv);
                    if (IsValidJson(more))
                    {
                        morede = JsonConvert.DeserializeObject<InvMoreDetails>(more ?? "{}")?? new InvMoreDetails();
                        // The estimate form setting is stored in BillJson only when the source
                        // JSON was valid.
                        morede.Orderx.BillJson = SettingsModel._PelbevanSet.Estform;
                    }
                }
                else if (ConvertToTable == "orders")
                {
                    // An order also records the source number as PrevInvno, but again only when
                    // the source JSON was valid.
                    modec = "SalesOrder";
                    if (_InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        modec = "JobCard";
                    }
                    var _inv = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoOrder, true);
                    if (string.IsNullOrEmpty(_inv))
                    {
                        MessageBox2.GetService().Alert("Invoice Number Generation Failed", "Could not generate invoice number for the new order. Please check your invoice number settings and try again.", MessageType.Notification);
                        return;
                    }
                    invoicenox = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoicenoOrder, _inv);
                    if (IsValidJson(more))
                    {
                        morede = JsonConvert.DeserializeObject<InvMoreDetails>(more ?? "{}") ?? new InvMoreDetails();
                        morede.Orderx.BillJson = SettingsModel._PelbevanSet.Orderform;
                        morede.Orderx.PrevInvno = invoiceno;
                    }
                }
                else
                {
                    // Any other target is handled as a sale with the label "Bill1". Here PrevInvno
                    // is set even when the source JSON was invalid.
                    modec = "Bill1";
                    if (_InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        modec = "JobCard";
                    }
                    // A sale takes the next number of the bill counter, as a sale saved from the
                    // cart does.
                    var _inv = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoiceno, true);
                    if (string.IsNullOrEmpty(_inv))
                    {
                        MessageBox2.GetService().Alert("Invoice Number Generation Failed", "Could not generate invoice number for the new sale. Please check your invoice number settings and try again.", MessageType.Notification);
                        return;
                    }
                    invoicenox = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoiceno, _inv);
                    if (IsValidJson(more))
                    {
                        morede = JsonConvert.DeserializeObject<InvMoreDetails>(more ?? "{}") ?? new InvMoreDetails();
                    }


                    morede.Orderx.PrevInvno = invoiceno;

                    // When an order that came from Galnorio is converted into a sale,
                    // mark it READY there as well.
                    if (ConvertFromTable == "orders")
                    {
                        // Via is trimmed and compared without regard to case. The status is
                        // stamped on Orderx before the JSON is serialized, so it is saved. The
                        // push is started but not awaited, and its result is discarded.
                        var via = morede.Orderx.Via?.Trim();
                        if (string.Equals(via, "Galnorio", StringComparison.OrdinalIgnoreCase))
                        {
                            GalnorioOrderStatus.StampOrderStatus(morede.Orderx, "READY");
                            _ = GalnorioOrderStatus.PushOrderStatusAsync(morede.Orderx.ViaRef, "READY", "Order converted to sale in PelbeVan");
                        }
                    }
                }

                // The JSON is serialized with the shared JsonSettings and escaped before it goes
                // into the SQL text.
                var mor = PelbeVanDb.MEs(JsonConvert.SerializeObject(morede, JsonSettings));

                // The source record is updated before the batch below copies it. The new
                // document's moredetails therefore already holds BillJson, PrevInvno and any
                // stamped status.
                await PelbeVanDb.MySQLWorkAsync($"update `moredetails` SET `MoreDetails`='{mor}' WHERE `Table`= '{ConvertFromTable}' and `RefNo`= '{invoicenoSql}'");

                // All rows of the new document take this date rather than the source row's Date.
                var _dt = _InvoiceDtx.invDate.ToString("yyyy-MM-dd");

                // Every source row is copied as it is, except Date, InvoiceNo and InvoiceNo1 (both
                // set to the new number) and invoicetype. invoicetype takes the mode label
                // followed by one space, so a sale is stored as "Bill1 ".
                var sql1 = $"INSERT INTO `{ConvertToTable}` (`slno`, `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal`, `Date`, `InvoiceNo`," +
                           $"`InvoiceNo1`, `CosName`, `Cosid`, `Wholesale`, `Total`, `invoicetype`, `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, " +
                           $"`Bundle`, `Qtyin`, `Tx`, `AgentId`, `TaxAmd`, `cashback`, `ccc`, `code`, `cusProfit`, `payment`, `card`, `cardpayment`, `cusother`, `mrp`," +
                           $"`cusstate`, `CGST`, `SGST`, `IGST`,`cess`,`Alias`,`agent`,`cusgst`,`Oldcredit`,`moredetails`) " +
                           $"SELECT `slno`, `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal`, '{_dt}', '{invoicenox}','{invoicenox}', `CosName`, `Cosid`," +
                           $" `Wholesale`, `Total`, '{modec} ', `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`," +
                           $"`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`cusstate`, `CGST`, `SGST`, `IGST`,`cess`,`Alias`, " +
                           $"`agent`,`cusgst`,`Oldcredit`,`moredetails`  FROM `{ConvertFromTable}` WHERE `InvoiceNo` = '{invoicenoSql}'";

                // The moredetails JSON is copied under the new number and target table, tagged
                // with the mode label.
                var sql2 = $"INSERT INTO `moredetails` ( `MoreDetails`, `RefNo`, `Table`, `mode`) SELECT `MoreDetails`, '{invoicenox}', '{ConvertToTable}', '{modec}' " +
                           $"FROM `moredetails`  WHERE `Table`= '{ConvertFromTable}' and `RefNo`= '{invoicenoSql}'; ";

                // Only a JobCard bill with a job number in Orderx.JC also updates the jobcard rows
                // whose jobNo matches. Their moredetails then point to the new number and table.
                var sql3 = "";
                if (_InvoiceDtx.BillMode== BillMode.JobCard && !string.IsNullOrEmpty(morede.Orderx.JC))
                {
                    var jcSql = PelbeVanDb.MEs(morede.Orderx.JC);
                    sql3 = $"UPDATE `jobcard` SET `moredetails` = JSON_SET(moredetails, '$.invNo', '{invoicenox}', '$.table', '{ConvertToTable}') WHERE COALESCE(`moredetails`->>'$.jobNo','') = '{jcSql}';";
                }

                // In one batch, the source rows are marked 'Converted' first, then the rows, the
                // moredetails record and the job card are copied or updated. The copy's SELECT
                // does not filter on invoicetype, so marking the rows first does not stop them
                // being copied.
                var qq1 = await PelbeVanDb.MySQLWorkAsync($"update `{ConvertFromTable}` SET `invoicetype`='Converted' WHERE `InvoiceNo` = '{invoicenoSql}'; {sql1}; {sql2} {sql3}", "Converted");

                // On failure only an error is shown. No logs are written, no stock changes are
                // made and nothing is printed.
                if (!qq1)
                {
                    MessageBox2.GetService().ShowE("Invoice Format Error/Db Error", nameof(PipeLineCovert));
                }
                else
                {
                    // The log for the source document always passes "Estimate" as its type,
                    // whatever ConvertFromTable is. Its fifth argument is "Converted". Both
                    // entries use the total from morede.PayX.
                    await PelbeVanItemHelper.InsertUserLogs(invoiceno, morede.PayX.invTotal, "Estimate", ConvertFromTable, "Converted");
                    // --- Added "Converted" string as 5th param for MAIN DOC OLD INVICE, So the last sales didnt be missed in the count query, 5th param will be made as override doctype ---
                    await PelbeVanItemHelper.InsertUserLogs(invoicenox, morede.PayX.invTotal, modec, ConvertToTable, modec);

                    // Stock is changed only after the database batch has succeeded. The recorded
                    // deltas are applied in one call.
                    if (_InvoiceDtx.PreviousStockAvailable.Any())
                    {
                        await PelbeVanItemHelper.UpdateStockAvailable(_InvoiceDtx.PreviousStockAvailable);

                        // When an order becomes a sale, a second update cancels the hold
                        // quantities the order had added. It does this by negating the new
                        // entries' Stock_in and Stock_out into the hold fields.
                        if (ConvertFromTable == "orders")
                        {
                            if (ConvertToTable== "sales_items" || ConvertToTable == "sales_items_temp")
                            {
                                // -- vote, we are subtracting the (_InvoiceDtx.PreviousStockAvailable.Stock_in) => equivalent to => (.Stock_in_hold) value because it was increased adding from sales order from  + RECALCULATESTOCKAVAILABLE FUNCTION -- 
                                var deductedHoldQty = new List<StockAvailableModel>();

                                foreach (var dt in _InvoiceDtx.PreviousStockAvailable)
                                {
               
                                    // For a plain sale of 36, the entry with Stock_out 36 becomes
                                    // Stock_out_hold -36. A zero stays 0 instead of becoming -0.
                                    // Real in and out are left at their defaults.
                                    deductedHoldQty.Add(new StockAvailableModel()
                                    {
                                        UID = dt.UID,
                                        Variant_id = dt.Variant_id,
                                        Batch_id = dt.Batch_id,
                                        Loc_id = dt.Loc_id,
                                        Stock_in_hold = (dt.Stock_in == 0 ? 0 : (dt.Stock_in) * -1),
                                        Stock_out_hold = (dt.Stock_out == 0 ? 0 : (dt.Stock_out) * -1),
                                    });
                                }

                                await PelbeVanItemHelper.UpdateStockAvailable(deductedHoldQty);
                            }


                        }
                    }


                    // The in-memory invoice now carries the new number and table, and the printers
                    // below read the document by these.
                    _InvoiceDtx.InvoiceNo = invoicenox;
                    _InvoiceDtx.Table = ConvertToTable;
                    if (printInv)
                    {
                        await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, editMode: _InvoiceDtx.editing);
                    }

                    if (printKOT)
                    {
                        // A KOT prints only when printKOT is true and the desktop KOT setting is
                        // on. The printer comes from this invoice's order type.
                        if (SettingsModel._PelbevanSet.KotPrintOnDesktop)
                        {
                            await PrintBulid.PrintCoreKot("Order", getPosOrderTypePrinter(_InvoiceDtx), _InvoiceDtx.Table,
                                _InvoiceDtx.InvoiceNo, false, _InvoiceDtx);
                        }

                    }
                }
            }
        }



        /// <summary>
        /// Changes the status of an invoice based on the provided parameters.
        /// </summary>
        /// <param name="_status">The new status to be set for the invoice.</param>
        /// <param name="invNo">The invoice number for which the status is to be changed.</param>
        public static async Task changeStatus(string _status, string invNo)
        {
            // If there is no orders record or its JSON is invalid, mm stays empty without the new
            // status, and that empty object is still serialized and written back.
            InvMoreDetails mm = new InvMoreDetails();
            // invNo is escaped once and used in both the select and the update; a null number
            // becomes an empty string.
            string refNo = PelbeVanDb.MEs(invNo ?? "");

            var more = await PelbeVanDb.MySQLStringAsync($"SELECT `MoreDetails` FROM moredetails WHERE `RefNo`='{refNo}' AND `Table`='orders';");

            if (IsValidJson(more))
            {
                mm = JsonConvert.DeserializeObject<InvMoreDetails>(more) ?? new InvMoreDetails();
                mm.Orderx.status = _status;
            }

            var st = PelbeVanDb.MEs(JsonConvert.SerializeObject(mm, JsonSettings));

            await PelbeVanDb.MySQLWorkAsync($"UPDATE `moredetails` SET `MoreDetails`='{st}' WHERE `RefNo`='{refNo}' AND `Table`='orders';  ");

            // A status is pushed only for Galnorio orders that have a ViaRef and a status that
            // MapPosStatusToCloud maps. Unlike the push at 301, this one is awaited.
            if (string.Equals(mm.Orderx?.Via, "Galnorio", StringComparison.OrdinalIgnoreCase))
            {
                // The ?. checks allow for an Orderx that deserialized as null.
                var viaRef = mm.Orderx?.ViaRef;
                if (!string.IsNullOrWhiteSpace(viaRef))
                {
                    string? cloudStatus = GalnorioOrderStatus.MapPosStatusToCloud(_status);
                    if (cloudStatus is not null)
                    {
                        await GalnorioOrderStatus.PushOrderStatusAsync(viaRef!, cloudStatus, $"Set to {_status} from PelbeVan");
                    }
                }
            }

            // The shared order list's loading flag is cleared and clearList is set before
            // ReloadOrders is awaited.
            SalesModelStatic._curOrders.AlreadyLoading = false;
            SalesModelStatic._curOrders.clearList = true;
            await ReloadOrders();
        }


        #endregion

        #region - ItemSearch -

        /// <summary>
        /// Searches for items based on the provided search key and updates the search results in the specified UC_itemSearchVM instance.
        /// </summary>
        /// <param name="_vmSearchItem">The UC_itemSearchVM instance to update with search results.</param>
        /// <param name="_searchKey">The search key to use for finding items.</param>
        /// <param name="mode">The type of items to include in the search results. Default is Unknown.</param>
        /// <param name="hideChild">Indicates whether to hide child items in the search results. Default is false.</param>
        /// <param name="hideVariant">Indicates whether to hide variant items in the search results. Default is false.</param>
        /// <param name="hideBatch">Indicates whether to hide batch items in the search results. Default is false.</param>
        /// <param name="hideService">Indicates whether to hide service items in the search results. Default is false.</param>
        /// <param name="hideUoM">Indicates whether to hide UoM items in the search results. Default is false.</param>
        public static async Task ItemNameSearch(UC_itemSearchVM _vmSearchItem, string _searchKey, ItemsType mode = ItemsType.Unknown, bool hideChild = false, bool hideVariant = false, bool hideBatch = false, bool hideService = false, bool hideUoM = false, bool includeZeroStock = false)
        {
            // Only this overload passes includeZeroStock on to the search.
            var _res = await PelbeVanItemHelper.SearchItemsMain(_searchKey, mode, hideChild, hideVariant, hideBatch, hideService, hideUoM, includeZeroStock: includeZeroStock);

            // The ExcludeUID filter runs before the empty check, so a search whose only match is
            // the excluded item hides the result list.
            if (!string.IsNullOrEmpty(_vmSearchItem.ExcludeUID))
            {
                _res = _res.Where(x => x.UID != _vmSearchItem.ExcludeUID).ToList();
            }

            if (_res == null || !_res.Any())
            {
                // When there is no match only the list is hidden. ItemSearchList keeps its earlier
                // contents.
                _vmSearchItem.ItemSearchShow = false;
            }
            else
            {
                // Sorting on a bool in descending order puts the item whose UID equals the search
                // key first. The sort is stable, so the rest keep their search order; for the key
                // "A12", the item A12 moves to the top.
                _vmSearchItem.ItemSearchList = _res.OrderByDescending(x => x.UID == _searchKey).ToList();
                _vmSearchItem.ItemSearchShow = true;
            }
        }


        /// <summary>
        /// Asynchronously searches for items based on the provided search key and updates the search results in the specified VMSearchItemXAML instance.
        /// </summary>
        /// <param name="_vmSearchItem">The VMSearchItemXAML instance to update with search results.</param>
        /// <param name="_searchKey">The search key to use for finding items.</param>
        /// <param name="mode">The type of items to include in the search results. Default is Unknown.</param>
        /// <param name="hideChild">Indicates whether to hide child items in the search results. Default is false.</param>
        /// <param name="hideVariant">Indicates whether to hide variant items in the search results. Default is false.</param>
        /// <param name="hideBatch">Indicates whether to hide batch items in the search results. Default is false.</param>
        /// <param name="hideService">Indicates whether to hide service items in the search results. Default is false.</param>
        /// <param name="hideUoM">Indicates whether to hide UoM items in the search results. Default is false.</param>
        public static async Task<bool> ItemNameSearch(InvoiceItemSearchVM _vmSearchItem, string _searchKey, ItemsType mode = ItemsType.Unknown, bool hideChild = false, bool hideVariant = false, bool hideBatch = false, bool hideService = false, bool hideUoM = false)
        {
            // This overload has no ExcludeUID filter, no exact-match ordering and no zero-stock
            // option. The caller shows or hides the list based on the returned bool.
            var _res = await PelbeVanItemHelper.SearchItemsMain(_searchKey, mode, hideChild, hideVariant, hideBatch, hideService, hideUoM);

            // When nothing matches, ItemSearchList is left unchanged and the method returns false.
            if (_res == null || !_res.Any()) return false;

            _vmSearchItem.ItemSearchList = _res;
            return true;
        }

        #endregion

        #endregion
    }
}
