/*
 * Builds purchase-return listings, updates an inventory line's item master, queues barcode
 * stickers and turns an inventory view model into invoice data. PurchaseReturnLoad runs one
 * grouped SQL query over a date range and streams each row into a PurchaseVMList entry on the view
 * model. UpdateItemMain copies prices, taxes and a resolved base unit onto the line's item, opens
 * the item-add dialog and re-selects the line if the dialog reports a change. AddBarcodeItem asks
 * for confirmation, clears the barcode list, queues stickers per variant code or per item, then
 * prints. InventoryVMToInvoiceMainDataConverter fills an invoice header from the view model, then
 * pushes each line through UIDSearch and InvoiceDataToList.
 */
using DeviceId;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs.Helpers;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.PurchaseModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.Sealed.PurchaseClasses;
using ZendeRix.Models.SupplierModel;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;
using System;
using System.ComponentModel.Design;
using System.Data;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
	{
        private static bool _isSavingGR = false;
        /// <summary>
        /// Rebuilds vMList.invList with one entry per purchase-return invoice dated between
        /// vMList.Datef and vMList.Datet; errors are shown in a message box, not thrown.
        /// </summary>
        public static async Task PurchaseReturnLoad(InventoryVMList vMList)
		{
			try
			{
				// The inner subquery groups return lines (Ref and Mode both 'Return') by InvNo,
				// BillNo, Date and SupplierId, excluding 'Damage' bills, 'OpeningStock' mode and
				// supplier 'OP_1'. Return quantities are negative, so sums are multiplied by -1:
				// price 100, Qty -2, free 0, no CftCalc (defaults to 1), no discount gives Total =
				// (100 * -2) * -1 = 200. Tax is split in half into SGST and CGST unless
				// ShipmentX.Interstate is 'true', when the full amount is IGST. TotalAmount uses
				// the stored moredetails Total when non-zero, else GTotal plus freight and add-on
				// minus round-off, negated. PaidAmt sums 'Purchase' transactions whose Reference
				// matches InvNo.
				string Query = $" SELECT @a:=@a+1 AS 'serialnumber',itemcount,Totalqty,`Date` AS 'Date', `Ref` AS 'Ref', s.`InvNo`, `IID` AS 'ID', `Total` AS 'Total', `BillNo` AS 'BillNo',\r\n\t\t\t\t\t\t\t  `Supplier` AS 'Supplier', `SupplierId` AS 'SupplierId', `ShopName` AS 'ShopName', `TaxAmt` AS 'TaxAmt',`CessAmt` as 'CessAmt', `Additional`\r\n\t\t\t\t\t\t\t  AS 'Additional', `Tax` AS 'Tax', COALESCE(m.moredetails->>'$.Discound', '') AS 'Discount', `Payment` AS 'Payment', `GTotal` AS 'GTotal',\r\n\t\t\t\t\t\t\t  if(COALESCE(m.moredetails->>'$.Total', '') != 0, COALESCE(m.moredetails->>'$.Total', ''), ((`GTotal`+ COALESCE(m.`MoreDetails`->>'$.Shipment',0)\r\n\t\t\t\t\t\t\t  + COALESCE(m.`MoreDetails`->>'$.Additional',0)- COALESCE(m.MoreDetails->>'$.Roundoff',0)) * -1)) AS 'TotalAmount',`Disc` AS 'Disc', \r\n\t\t\t\t\t\t\t  COALESCE(m.`MoreDetails`->>'$.Shipment',0) AS 'Freight', COALESCE(m.`MoreDetails`->>'$.Additional',0) AS 'AddOn', COALESCE(m.MoreDetails->>'$.Roundoff',0) \r\n\t\t\t\t\t\t\t  AS 'Roundoff', IF(COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') != '', COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') , COALESCE(m.`MoreDetails`->>'$.ccc','')) \r\n\t\t\t\t\t\t\t  AS 'PaymentMethod', COALESCE(t.PaidAmt, 0) AS 'PaidAmt'  FROM (SELECT @a:= 0) AS a, ( SELECT `Date` AS 'Date',i.`Ref`,i.`InvNo`, \r\n                              i.`BillNo`,count(*) as 'itemcount', sum(i.Qty) * -1 as 'Totalqty',i.`Supplier`, i.`SupplierId`,s.`ShopName`, ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1)) - free))-itemDiscount) * -1,2) \r\n\t\t\t\t\t\t\t  AS 'Total',ROUND(SUM((ItemBuyingPrice*(i.Qty-free))*Tax/100) * -1,2) AS 'TaxAmt',ROUND(SUM((ItemBuyingPrice*(i.Qty-free))*Cess/100) * -1,2) AS 'CessAmt', \r\n                              CONCAT('SGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0) , \r\n\t\t\t\t\t\t\t  '\\nCGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0),  \r\n\t\t\t\t\t\t\t  '\\nIGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') = 'true', ROUND(SUM(((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100),2), 0) )  AS 'Tax',\r\n\t\t\t\t\t\t\t  ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+((ItemBuyingPrice*((i.Qty) *  \r\n\t\t\t\t\t\t\t  (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100) * -1,2) AS 'GTotal',COALESCE(`Discount`,0) AS 'Discount', SUM(`itemDiscount`) AS 'Disc',\r\n                               COALESCE(`Additional`,0) AS 'Additional', COALESCE(`InvId`,0) AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc',0) AS 'Payment' \r\n                              FROM `inventory` i LEFT OUTER JOIN supplier s ON i.SupplierId = s.SupplierId  LEFT OUTER JOIN items it ON i.`uid` = it.`uid` LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo \r\n\t\t\t\t\t\t\t  AND tt.Table='inventory' AND tt.`mode` = 'purchase' WHERE Date(`Date`) BETWEEN '{vMList.Datef.ToString("yyyy-MM-dd")}' AND '{vMList.Datet.ToString("yyyy-MM-dd")}' AND `BillNo` != 'Damage' \r\n\t\t\t\t\t\t\t  AND `Ref` != 'Disable' AND (`Ref` = 'Return') and (i.`Mode` = 'Return') AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1' GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId`  ) s \r\n\t\t\t\t\t\t\t  LEFT OUTER JOIN `moredetails` m ON s.`InvNo` = m.`RefNo` AND m.Table='inventory' AND m.`mode`='PurchaseReturn'  LEFT OUTER JOIN (SELECT SUM(`Amount`) AS 'PaidAmt', `Reference`, `Type` FROM \r\n\t\t\t\t\t\t\t  acctransaction WHERE `Type`='Purchase' GROUP BY `Reference`, `Type`) t ON t.`Reference` = s.`InvNo`  WHERE s.Ref != 'Stock Adjustment' ORDER BY  s.IID , s.Date ASC ; ";
				// Set when the stream yields at least one row; decides whether the empty-result
				// branch runs.
				var CountRow = false;
				// Cleared before streaming, so a repeated load replaces the old rows instead of
				// appending to them.
				vMList.invList.Clear();
                await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                       Query,
                       r => new PurchaseReturnRow
                       {
                           SerialNumber = r.GetDouble("SerialNumber"),
                           ItemCount = r.GetInt32("itemcount"),
                           TotalQty = r.GetDouble("Totalqty"),
                           Date = r.GetDateTime("Date"),
                           Ref = r.GetString("Ref"),
                           InvNo = r.GetString("InvNo"),
                           ID = r.GetInt32("ID"),
                           Total = r.GetDouble("Total"),
                           BillNo = r.GetString("BillNo"),
                           Supplier = r.GetString("Supplier"),
                           SupplierId = r.GetString("SupplierId"),
                           ShopName = r.IsDBNull("ShopName") ? "" : r.GetString("ShopName"),
                           TaxAmt = r.GetDouble("TaxAmt"),
                           CessAmt = r.GetDouble("CessAmt"),
                           Additional = r.GetDouble("Additional"),
                           Tax = r.GetString("Tax"),
                           Discount = r.GetString("Discount"),
                           Payment = r.GetString("Payment"),
                           GTotal = r.GetDouble("GTotal"),
                           TotalAmount = r.GetString("TotalAmount"),
                           Disc = r.GetDouble("Disc"),
                           Freight = r.GetString("Freight"),
                           AddOn = r.GetString("AddOn"),
                           Roundoff = r.GetString("Roundoff"),
                           PaymentMethod = r.GetString("PaymentMethod"),
                           PaidAmt = r.GetDouble("PaidAmt"),
                       }))
                {
                    CountRow = true
                        ;
                    PurchaseVMList _invList = new PurchaseVMList();
                    // Each nullable column falls back to a default, so a missing date becomes
                    // DateTime.MinValue and missing numbers become zero.
                    DateTime? _TempDate = r.Date;
                    _invList.Date = _TempDate ?? DateTime.MinValue;
                    _invList.InvNo = r.InvNo.ToString() ?? "";
                    _invList.InvId = r.ID ?? (default);
                    _invList.Supplier = r.Supplier.ToString() ?? string.Empty;
                    _invList.ItemsCount = r.ItemCount ?? (default);
                    _invList.BillNo = r.BillNo ?? string.Empty;
                    _invList.ItemsQty = r.TotalQty ?? (default);
                    _invList.Totalamount = ZendeRixHelper.ToDouble(r.TotalAmount ?? "");
                    _invList.Total = r.Total ?? (default);
                    _invList.CessAmt = r.CessAmt ?? (default);
                    _invList.AddOn = ZendeRixHelper.ToDouble(r.AddOn ?? "");
                    _invList.Tax = r.TaxAmt ?? (default);
                    _invList.Discount = ZendeRixHelper.ToDouble(r.Discount.ToString());
                    _invList.Freight = ZendeRixHelper.ToDouble(r.Freight ?? "");
                    _invList.Roundoff = ZendeRixHelper.ToDouble(r.Roundoff ?? "");
                    _invList.Additional = r.Additional ?? (default);
                    _invList.Disc = r.Disc ?? (default);
                    // Entries are added through AddInvList in query order, which is by invoice id
                    // and then date.
                    vMList.AddInvList(_invList.ShallowCopy());

                }
                // Only the empty result calls Totalchange here, so totals are recalculated for an
                // empty list after the second Clear.
                if (!CountRow)
				{
					vMList.invList.Clear();
					vMList.Totalchange();
				}
			}
			catch (Exception exx)
			{
				// An exception part-way through the stream leaves the rows added so far in the
				// list.
				MessageBox2.GetService().ShowE(exx.Message);
			}
		}

        /// <summary>
        /// Returns the first non-blank candidate, trimmed, in this order: FromUQC, ToUQC,
        /// MainUoMString, then the item's Quantityin. For example, FromUQC "  " and ToUQC " BOX "
        /// give "BOX". A null data or all-blank candidates give "NOS".
        /// </summary>
        public static string ResolveItemBaseUnit(InventoryData data)
        {
            var uom = data?.UnitOfMain;
            var candidates = new[]
            {
                uom?.FromUQC,
                uom?.ToUQC,
                data?.MainUoMString,
                data?.Item?.Quantityin
            };

            foreach (var c in candidates)
            {
                if (!string.IsNullOrWhiteSpace(c))
                    return c.Trim();
            }

            return "NOS";
        }
        /// <summary>
        /// Pushes the line's per-unit purchase and sales prices, purchase tax, sales tax and base
        /// unit onto its item before the item-add dialog opens, so the dialog starts from the
        /// line's current values.
        /// </summary>
        public static async Task UpdateItemMain(InventoryData _inventoryData)
        {
            _inventoryData.Item.AvailableUoMListChange();
            _inventoryData.Item.BuyingPrice = _inventoryData.PurchaseWithoutTaxPerUnit; // NOTE: dangerous when Cat changes
            _inventoryData.Item.SellingPrice = _inventoryData.SalesWithoutTaxPerUnit; // NOTE: dangerous when Cat changes
            _inventoryData.Item.Quantityin = ResolveItemBaseUnit(_inventoryData);
            // The item is opened as a new inventory item with no change yet recorded; the dialog's
            // result sets ChangeInInventory when something is saved.
            _inventoryData.Item.NewInventory = true;
            _inventoryData.Item.ChangeInInventory = false;
            _inventoryData.Item.moredetails.PurchaseTax = _inventoryData.PurchaseTax;
            _inventoryData.Item.VAT = _inventoryData.SalesTax;

            var _temp = await PelbeVanInventoryHelper2.GetService().ShowItemAdd(_inventoryData.Item);
			// Without a reported change the line's item and search state stay as they were.
			if (_temp.ChangeInInventory)
            {
                _inventoryData.Item = _temp.ShallowCopy(true);
                // Search is turned off while the name and code are set, so OnItemSelected reloads
                // the line from the returned item instead of running a new search.
                _inventoryData.AllowSearch = false;
                _inventoryData.NameSearch = _inventoryData.Item.Name;
                _inventoryData.UIDSearch = _inventoryData.Item.code;
                _inventoryData.AllowCalcs = true;
                _inventoryData.AllowSearch = false;
                await _inventoryData.OnItemSelected(false, true);
                // The list of changed fields is worked out between the dialog result and the item
                // now held by the line.
                _inventoryData.ChangesInItems = PelbeVanHelper1.FindChanges<ItemsMain>(_temp, _inventoryData.Item);
            }
        }


        /// <summary>
        /// Queues stickers for every line whose InvDataMore.Sticker is above zero and sends them to
        /// PrintBarcode2Tse with barcodeJsonFile; nothing happens unless the user answers Yes.
        /// </summary>
        public static async Task AddBarcodeItem(InventoryVM inventoryVM, string barcodeJsonFile)
        {
            try
            {
                if (await MessageBox2.GetService().ShowMD("Barcode print", "Are you sure?\n", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // The shared barcode list is disposed first, so stickers from an earlier print
                    // are not printed again.
                    BarcodeModel._barcodeList.Dispose();
                    foreach (var item in inventoryVM.Data.Where(x => x.InvDataMore.Sticker > 0))
                    {
                        // Uses the item's UID when set, otherwise the code typed into the line's
                        // search.
                        var code = !string.IsNullOrEmpty(item.Item.UID) ? item.Item.UID : item.UIDSearch;
                        if (item.itemVariant.Variants.Any())
                        {
                            foreach (var v in item.itemVariant.Variants)
                            {
                                // A variant with its own code list gets exactly one sticker per
                                // listed code; otherwise it gets Qty stickers under its single
                                // code.
                                if (v.CodeList.Any())
                                {
                                    foreach (var cl in v.CodeList)
                                    {
                                        inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), 1, cl.Code, cl.Code, v.Price, v.Name, v.Type);
                                    }
                                }
                                else
                                {
                                    inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), v.Qty, v.Code, v.Code, v.Price, v.Name, v.Type);
                                }
                            }
                            // Stickers left over after the variants are printed under the item's
                            // own code and sales price. With Sticker 10 and variant quantities 3
                            // and 4, 10 - 7 = 3 stickers are added. Variants printed from a code
                            // list still count by their Qty here.
                            if (item.InvDataMore.Sticker > item.itemVariant.Variants.Sum(x => x.Qty))
                            {
                                var _tempQty = item.InvDataMore.Sticker - item.itemVariant.Variants.Sum(x => x.Qty);
                                inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), _tempQty, code, item.UIDSearch, item.SalesWithoutTaxPerUnit, "", "");
                            }
                        }
                        else
                        {
                            // Without variants the full sticker count is printed under the item
                            // code.
                            inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), item.InvDataMore.Sticker, code, item.UIDSearch, item.SalesWithoutTaxPerUnit);
                        }
                    }
                    inventoryVM.PrintBarcode2Tse(barcodeJsonFile);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }

        }

        private static string _prevUID = "";
        private static string _prevBatchNo = "";
        private static int _prevVIdx = 0;
        private static string _prevLocationId = "";
        private static bool _prevLocationBool = true;
        /// <summary>
        /// Builds an InvoiceMainDatas from the view model: the invoice number and date and the
        /// order, shipment and payment details come from invMore, and the customer block is filled
        /// from the supplier.
        /// </summary>
        public static async Task<InvoiceMainDatas> InventoryVMToInvoiceMainDataConverter(InventoryVM inventoryVM)
        {
            InvoiceMainDatas _InvoiceDtx = new InvoiceMainDatas
            {
                InvoiceNo = inventoryVM.invMore.InvId,
                invDate = inventoryVM.invMore.DDate,
                invTime = inventoryVM.invMore.DDate,
                Orderx = inventoryVM.invMore.Orderx.ShallowCopy(),
                Shipmentx = inventoryVM.invMore.ShipmentX.ShallowCopy(),
                invPay = inventoryVM.invMore.PayX.ShallowCopy(),
                Customerx = new Customer
                {
                    cosid = inventoryVM.SupplierX.SupplierId,
                    cosname = inventoryVM.SupplierX.Supplier,
                    CusMob = inventoryVM.SupplierX.SupplierMob,
                    mores = new CusMoreLis
                    {
                        cusmores = new CusMore
                        {
                            email = inventoryVM.SupplierX.SupplierEmail
                        }
                    }
                }
            };

            // A fresh token source is made for each line, so no line is searched under the token
            // of an earlier line.
            CancellationTokenSource _uidSearchCts = new CancellationTokenSource();
            CancellationToken token = _uidSearchCts.Token;
            try
            {
                foreach (var _tempData in inventoryVM.Data)
                {
                    // Cancel previous request
                    _uidSearchCts?.Cancel();
                    _uidSearchCts?.Dispose();
                    _uidSearchCts = new CancellationTokenSource();
                    token = _uidSearchCts.Token;
                    try
                    {
                        // UIDSearch fills _InvoiceData from the item's uidx; the lines are
                        // processed one at a time in Data order.
                        await PelbeVanInvoiceHelper.UIDSearch(_InvoiceDtx, _tempData.Item.uidx, false, token);
                        if (token.IsCancellationRequested)
                        {
                            // A cancelled token ends the conversion and returns the invoice with
                            // only the lines added so far.
                            return _InvoiceDtx; // Exit early if request was canceled
                        }
                        // The values found by the search are overwritten with the line's purchase
                        // price, purchase tax, quantity and discount percent before the line is
                        // appended by InvoiceDataToList.
                        _InvoiceDtx._InvoiceData.price = _tempData.PurchaseWithoutTax;
                        _InvoiceDtx._InvoiceData.Tax = _tempData.PurchaseTax;
                        _InvoiceDtx._InvoiceData.qty = _tempData.PurchaseQty;
                        _InvoiceDtx._InvoiceData.DiscountPerOnTaxable = _tempData.DiscountPercent;
                        await PelbeVanInvoiceHelper.InvoiceDataToList(_InvoiceDtx);
                    }
                    catch (OperationCanceledException)
                    {
                        // Ignore if cancellation is requested
                    }
                }
            }
            finally
            {
                // Disposes the token source made for the last line, whether the loop finishes,
                // returns early or throws.
                _uidSearchCts?.Dispose();
            }
            return _InvoiceDtx;
        }

    }
}
