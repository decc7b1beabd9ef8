/*
 * Loads purchase returns into an inventory view list, opens the item editor for a purchase row,
 * queues barcode stickers for printing, and turns a purchase screen into invoice data.
 * PurchaseReturnLoad builds a supplier filter from the search panel, runs one grouped SQL query
 * over the inventory table for the chosen date range and branch, and maps each streamed row into a
 * PurchaseVMList entry. UpdateItemMain and AddBarcodeItem work on rows of an InventoryVM.
 * InventoryVMToInvoiceMainDataConverter copies the header fields and then feeds each row through
 * the invoice helper's UID lookup and list-append steps, in that order.
 */
#pragma warning disable IDE0060, IDE0028, IDE0290

using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.VM.Purchase;
using ZendeRix.VM.ToTse;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using static ZendeRix.CommonControlsHelper;
using static System.Net.Mime.MediaTypeNames;
using static ZendeRix.cs.PelbeVanHelper1;


namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        /// <summary>
        /// Static, so this flag and the fields below are shared by every caller of this partial
        /// class in the process, not kept per screen.
        /// </summary>
        private static bool _isSavingGR = false;

        private static string _prevUID = "";
        private static string _prevBatchNo = "";
        private static int _prevVIdx = 0;
        private static string _prevLocationId = "";
        private static bool _prevLocationBool = true;

        /// <summary>
        /// Joins the three parts with a pipe, so ("A1", "L2", "B3") gives "A1|L2|B3"; null parts
        /// become empty segments, as in "A1||B3".
        /// </summary>
        internal static string CompositeKey(string uid, string loc, string batch)
        {
            return $"{uid}|{loc}|{batch}";
        }

        /// <summary>
        /// Refills vMList.invList with one summary row per returned invoice; any exception is shown
        /// in a message box instead of being thrown, so the list may be left partly filled.
        /// </summary>
        public static async Task PurchaseReturnLoad(InventoryVMList vMList)
        {
            try
            {
                #region FilterQuery-Purchase
                // Stays empty when there is no search panel or when "All" is ticked, so the query
                // then covers every supplier.
                string supplierFilter = "";

                if (vMList?.PurchaseSear is not null)
                {
                    // The selected list is rebuilt from the tick boxes on every load, so
                    // selections from an earlier load do not carry over.
                    vMList.PurchaseSear.SelectSupplierList.Clear();
                    vMList.PurchaseSear.AllSupplierSelect = false;
                    if (vMList.PurchaseSear.SupplierList is not null)
                    {
                        foreach (var item in vMList.PurchaseSear.SupplierList)
                        {
                            if (item.IsSelect)
                            {
                                // Ticking "All" sets the flag, and that flag makes the IN filter
                                // below be skipped even when other suppliers are ticked too.
                                if (item.Supplier == "All")
                                {
                                    vMList.PurchaseSear.AllSupplierSelect = true;
                                }
                                else
                                {
                                    // Both the id and the display name go into the same list,
                                    // because the filter below tests each value against id and
                                    // name columns alike.
                                    if (!string.IsNullOrEmpty(item.SupplierId))
                                    {
                                        vMList.PurchaseSear.AddSupplierList(item.SupplierId);
                                    }

                                    if (!string.IsNullOrEmpty(item.Supplier))
                                    {
                                        vMList.PurchaseSear.AddSupplierList(item.Supplier);
                                    }
                                }
                            }
                        }
                    }

                    if (!vMList.PurchaseSear.AllSupplierSelect && vMList.PurchaseSear.SelectSupplierList.Count > 0)
                    {
                        // Each value is passed through PelbeVanDb.MEs and wrapped in single
                        // quotes; blank entries are dropped. For ticked suppliers with id "S1" and
                        // name "Acme", this gives 'S1', 'Acme'.
                        var quotedSupplierIds = vMList.PurchaseSear.SelectSupplierList
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => $"'{PelbeVanDb.MEs(s)}'");

                        var idCombined = string.Join(", ", quotedSupplierIds);


                        if (!string.IsNullOrEmpty(idCombined))
                        {
                            // The same value list is tested against the id and name columns of
                            // both the inventory row and the joined supplier row, so a match on
                            // any one of the four keeps the row.
                            supplierFilter = $" AND (i.`SupplierId` IN ({idCombined}) OR i.`Supplier` IN ({idCombined}) OR s.`SupplierId` IN ({idCombined}) OR s.`Supplier` IN ({idCombined})) ";
                        }
                    }
                    else if (!string.IsNullOrEmpty(vMList.PurchaseSear.Supplier))
                    {
                        var mEsSID = PelbeVanDb.MEs(vMList.PurchaseSear.Supplier);
                        supplierFilter = $" AND (i.`SupplierId` = '{mEsSID}' OR i.`Supplier` = '{mEsSID}' OR s.`SupplierId` = '{mEsSID}' OR s.`Supplier` = '{mEsSID}') ";
                    }
                }




                #endregion

                // The inner query groups return lines by InvNo, BillNo, Date and SupplierId. It
                // keeps only rows whose Ref and Mode are both "Return", and excludes damage bills,
                // disabled rows, opening stock and supplier OP_1. It multiplies the summed amounts
                // and quantities by -1 to flip their sign. When the moredetails Interstate flag is
                // not "true", tax is split half into SGST and half into CGST; otherwise the full
                // amount goes to IGST. TotalAmount takes the stored moredetails Total when it is
                // non-zero. Otherwise it uses (GTotal + Shipment + Additional - Roundoff) * -1. @a
                // numbers the output rows from 1.
                string purchaseQuery = $" SELECT @a:=@a+1 AS 'serialnumber',itemcount,Totalqty,`Date` AS 'Date', `Ref` AS 'Ref', s.`InvNo`, `IID` AS 'ID', `Total` AS 'Total', `BillNo` AS 'BillNo',\r\n" +
                                      $"\t\t\t\t\t\t\t  `Supplier` AS 'Supplier', `SupplierId` AS 'SupplierId', `ShopName` AS 'ShopName', `TaxAmt` AS 'TaxAmt',`CessAmt` as 'CessAmt', `Additional`\r\n" +
                                      $"\t\t\t\t\t\t\t  AS 'Additional', `Tax` AS 'Tax', COALESCE(m.moredetails->>'$.Discound', '') AS 'Discount', `Payment` AS 'Payment', `GTotal` AS 'GTotal',\r\n" +
                                      $"\t\t\t\t\t\t\t  if(COALESCE(m.moredetails->>'$.Total', '') != 0, COALESCE(m.moredetails->>'$.Total', ''), ((`GTotal`+ COALESCE(m.`MoreDetails`->>'$.Shipment',0)\r\n" +
                                      $"\t\t\t\t\t\t\t  + COALESCE(m.`MoreDetails`->>'$.Additional',0)- COALESCE(m.MoreDetails->>'$.Roundoff',0)) * -1)) AS 'TotalAmount',`Disc` AS 'Disc', \r\n" +
                                      $"\t\t\t\t\t\t\t  COALESCE(m.`MoreDetails`->>'$.Shipment',0) AS 'Freight', COALESCE(m.`MoreDetails`->>'$.Additional',0) AS 'AddOn', COALESCE(m.MoreDetails->>'$.Roundoff',0) \r\n" +
                                      $"\t\t\t\t\t\t\t  AS 'Roundoff', IF(COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') != '', COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') , COALESCE(m.`MoreDetails`->>'$.ccc','')) \r\n" +
                                      $"\t\t\t\t\t\t\t  AS 'PaymentMethod', COALESCE(t.PaidAmt, 0) AS 'PaidAmt', COALESCE(m.`MoreDetails`->>'$.More', '') AS 'Narration'  FROM (SELECT @a:= 0) AS a, ( SELECT `Date` AS 'Date',i.`Ref`,i.`InvNo`, \r\n                              i.`BillNo`,count(*) as 'itemcount', sum(i.Qty) * -1 as 'Totalqty',i.`Supplier`, i.`SupplierId`,s.`ShopName`, ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1)) - free))-itemDiscount) * -1,2) \r\n" +
                                      $"\t\t\t\t\t\t\t  AS 'Total',ROUND(SUM((ItemBuyingPrice*(i.Qty-free))*Tax/100) * -1,2) AS 'TaxAmt',ROUND(SUM((ItemBuyingPrice*(i.Qty-free))*Cess/100) * -1,2) AS 'CessAmt', \r\n" +
                                      $"                              CONCAT('SGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0) , \r\n\t\t\t\t\t\t\t  " +
                                      "'\\nCGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0),  \r\n" +
                                      $"\t\t\t\t\t\t\t  '\\nIGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') = 'true', ROUND(SUM(((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100),2), 0) )  AS 'Tax',\r\n" +
                                      $"\t\t\t\t\t\t\t  ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+((ItemBuyingPrice*((i.Qty) *  \r\n" +
                                      $"\t\t\t\t\t\t\t  (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100) * -1,2) AS 'GTotal',COALESCE(`Discount`,0) AS 'Discount', SUM(`itemDiscount`) AS 'Disc',\r\n" +
                                      $"                               COALESCE(`Additional`,0) AS 'Additional', COALESCE(`InvId`,0) AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc',0) AS 'Payment' \r\n" +
                                      $"                              FROM `inventory` i LEFT OUTER JOIN supplier s ON i.SupplierId = s.SupplierId" +
                                      $"  LEFT OUTER JOIN items it ON i.`uid` = it.`uid` LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo \r\n" +
                                      $"\t\t\t\t\t\t\t  AND tt.Table='inventory' AND tt.`mode` = 'purchase' WHERE Date(`Date`) BETWEEN '{vMList.Datef:yyyy-MM-dd}' AND '{vMList.Datet:yyyy-MM-dd}' AND `BillNo` != 'Damage' \r\n\t\t\t\t\t\t\t  " +
                                      $"AND `Ref` != 'Disable' AND (`Ref` = 'Return') and (i.`Mode` = 'Return') AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1' {supplierFilter}{PelbeVanBranchScope.ReportAnd("i.`outlet_id`")} GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId`  ) s \r\n\t\t\t\t\t\t\t" +
                                      $"  LEFT OUTER JOIN `moredetails` m ON s.`InvNo` = m.`RefNo` AND m.Table='inventory' AND m.`mode`='PurchaseReturn'  LEFT OUTER JOIN (SELECT SUM(`Amount`) AS 'PaidAmt', `Reference`, `Type` FROM \r\n" +
                                      $"\t\t\t\t\t\t\t  acctransaction WHERE `Type`='Purchase' GROUP BY `Reference`, `Type`) t ON t.`Reference` = s.`InvNo`  WHERE s.Ref != 'Stock Adjustment' ORDER BY  s.IID , s.Date ASC ; ";

                // Records whether the stream produced at least one row, because only the empty
                // case gets the explicit clear and total refresh below.
                bool countRow = false;
                vMList.invList.Clear();

                // Rows are read one at a time as the reader yields them; nullable columns such as
                // ShopName and Narration fall back to an empty string.
                await foreach (var item in PelbeVanDb.MySQLStreamAsync(purchaseQuery, r => new Models.Sealed.PurchaseClasses.PurchaseReturnRow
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
                    ShopName = !r.IsDBNull("ShopName") ? r.GetString("ShopName") : "",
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
                    Narration = !r.IsDBNull("Narration") ? r.GetString("Narration") : ""
                }, "", null))
                {
                    countRow = true;
                    PurchaseVMList temp = new();
                    // A null date becomes DateTime.MinValue and missing numbers become 0, so every
                    // entry has a value in each field.
                    temp.Date = item.Date ?? DateTime.MinValue;
                    temp.InvNo = item.InvNo?.ToString() ?? "";
                    temp.InvId = item.ID.GetValueOrDefault();
                    temp.Supplier = item.Supplier?.ToString() ?? string.Empty;
                    temp.ItemsCount = item.ItemCount.GetValueOrDefault();
                    temp.BillNo = item.BillNo ?? string.Empty;
                    temp.ItemsQty = item.TotalQty.GetValueOrDefault();
                    temp.Totalamount = ZendeRixHelper.ToDouble(item.TotalAmount ?? "");
                    temp.Total = item.Total.GetValueOrDefault();
                    temp.CessAmt = item.CessAmt.GetValueOrDefault();
                    temp.AddOn = ZendeRixHelper.ToDouble(item.AddOn ?? "");
                    temp.Tax = item.TaxAmt.GetValueOrDefault();
                    temp.Discount = ZendeRixHelper.ToDouble(item.Discount.ToString());
                    temp.Freight = ZendeRixHelper.ToDouble(item.Freight ?? "");
                    temp.Roundoff = ZendeRixHelper.ToDouble(item.Roundoff ?? "");
                    temp.Additional = item.Additional.GetValueOrDefault();
                    temp.Disc = item.Disc.GetValueOrDefault();
                    temp.Narration = item.Narration ?? string.Empty;
                    // A shallow copy is added, so the list entry is a separate object from the
                    // local temp.
                    vMList.AddInvList(temp.ShallowCopy());
                }

                // With no matching rows, the list is cleared again and Totalchange is called so
                // that totals reflect the empty list.
                if (!countRow)
                {
                    vMList.invList.Clear();
                    vMList.Totalchange();
                }
            }
            catch (Exception error)
            {
                MessageBox2.GetService().ShowE(error.Message);
            }

        }

        #region Add new item (ShowItemAdd)

        /// <summary>
        /// Resolves the concrete pack unit for a data row when the item master
        /// does not explicitly carry that unit.
        /// </summary>
        public static string ResolveItemBaseUnit(InventoryData data)
        {
            // Checks the candidates in order: FromUQC, ToUQC, MainUoMString, then the item's
            // Quantityin. The first one that is not blank is returned trimmed. For example, null,
            // " BOX ", ... gives "BOX". If every candidate is blank or null, the result is "NOS".
            var u = data?.UnitOfMain;
            foreach (var c in new[] { u?.FromUQC, u?.ToUQC, data?.MainUoMString, data?.Item?.Quantityin })
                if (!string.IsNullOrWhiteSpace(c))
                    return c.Trim();
            return "NOS";
        }

        /// <summary>
        /// Opens the item-add dialog seeded from the purchase row, and on save reloads the row with
        /// the edited item.
        /// </summary>
        public static async Task UpdateItemMain(InventoryData _inventoryData)
        {
            // The prices without tax, the taxes and the base unit are written into the row's item
            // before the dialog opens. These writes stay even if the dialog is cancelled.
            _inventoryData.Item.AvailableUoMListChange();
            _inventoryData.Item.BuyingPrice = _inventoryData.PurchaseWithoutTaxPerUnit;
            _inventoryData.Item.SellingPrice = _inventoryData.SalesWithoutTaxPerUnit;
            _inventoryData.Item.Quantityin = ResolveItemBaseUnit(_inventoryData);

            _inventoryData.Item.NewInventory = true;
            _inventoryData.Item.ChangeInInventory = false;
            _inventoryData.Item.moredetails.PurchaseTax = _inventoryData.PurchaseTax;
            _inventoryData.Item.VAT = _inventoryData.SalesTax;

            var _temp = await PelbeVanInventoryHelper2.GetService().ShowItemAdd(_inventoryData.Item, null);

            // The dialog signals a save through ChangeInInventory; when it is false, the row keeps
            // its current item and search fields.
            if (!_temp.ChangeInInventory)
                return;

            // AllowSearch is set false before NameSearch and UIDSearch are assigned and again
            // after, so the row leaves this block with searching turned off.
            _inventoryData.Item = _temp.ShallowCopy(true);
            _inventoryData.AllowSearch = false;
            _inventoryData.NameSearch = _inventoryData.Item.Name;
            _inventoryData.UIDSearch = _inventoryData.Item.code;
            _inventoryData.AllowCalcs = true;
            _inventoryData.AllowSearch = false;

            // Re-runs row selection so that prices, units and calculations are derived from the
            // updated item.
            await _inventoryData.OnItemSelected(false, true);
            // Compares the dialog result with the copy now held by the row and stores the
            // differences.
            _inventoryData.ChangesInItems = PelbeVanHelper1.FindChanges(_temp, _inventoryData.Item);

        }

        /// <summary>
        /// After a Yes confirmation, fills the barcode model from rows whose Sticker count is above
        /// zero and prints through the given JSON layout file. Errors are shown instead of thrown.
        /// </summary>
        public static async Task AddBarcodeItem(InventoryVM inventoryVM, string barcodeJsonFile)
        {
            try
            {
                if (await MessageBox2.GetService().ShowMD("Barcode print", "Are you sure?\n", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Disposes the shared static barcode list first, so labels from an earlier
                    // print are not queued again.
                    BarcodeModel._barcodeList.Dispose();

                    foreach (var item in inventoryVM.Data.Where(x => x.InvDataMore.Sticker > 0))
                    {
                        // Uses the item's UID when it has one, and otherwise falls back to the
                        // text typed in the UID search.
                        string? id = !string.IsNullOrEmpty(item.Item.UID) ? item.Item.UID : item.UIDSearch;


                        // Rows with variants print variant labels first. A variant with codes gets
                        // one label per code; a variant without codes gets Qty labels under its
                        // own code.
                        if (item.itemVariant.Variants.Any())
                        {
                            foreach (var variant in item.itemVariant.Variants)
                            {
                                if (variant.CodeList.Any())
                                {
                                    foreach (var list in variant.CodeList)
                                    {
                                        inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), 1, list.Code, list.Code, variant.Price, variant.Name, variant.Type);

                                    }
                                }
                                else
                                {
                                    inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), variant.Qty, variant.Code, variant.Code, variant.Price, variant.Name, variant.Type);
                                }
                            }

                            // Any stickers beyond the summed variant Qty are printed under the
                            // item id. For example, Sticker 10 with variants of Qty 3 and 4 gives
                            // 3 extra labels. The sum counts Qty even for variants whose labels
                            // came from CodeList.
                            if ((item.InvDataMore.Sticker > item.itemVariant.Variants.Sum(x => x.Qty)))
                            {
                                double stq = item.InvDataMore.Sticker - item.itemVariant.Variants.Sum(x => x.Qty);
                                inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), stq, id, item.UIDSearch, item.SalesWithoutTaxPerUnit);
                            }
                            // Skips the plain-item label below, so a variant row is never also
                            // printed as a whole-item batch.
                            continue;
                        }
                        // Rows without variants print Sticker labels with the item id and the
                        // selling price without tax.
                        inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), item.InvDataMore.Sticker, id, item.UIDSearch, item.SalesWithoutTaxPerUnit);
                    }
                    inventoryVM.PrintBarcode2Tse(barcodeJsonFile);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }

        }
        #endregion

        #region Purchase and sales conversion
        /// <summary>
        /// Builds invoice data from a purchase screen. The header takes the invoice id and date
        /// from invMore, and the date is also used as the time. It takes shallow copies of the
        /// order, shipment and payment details. The supplier's id, name, mobile and email are
        /// mapped into the customer fields.
        /// </summary>
        public static async Task<InvoiceMainDatas> InventoryVMToInvoiceMainDataConverter(InventoryVM inventoryVM)
        {
            InvoiceMainDatas _InvoiceDtx = new()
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
                            email = inventoryVM.SupplierX.SupplierEmail,
                        }
                    }
                }
            };

            // A new token source is created for each row; the previous one is cancelled and
            // disposed before the next lookup starts.
            var _uidSearchCts = new CancellationTokenSource();
            var token = _uidSearchCts.Token;

            try
            {
                foreach (var _tempData in inventoryVM.Data)
                {
                    try
                    {
                        _uidSearchCts?.Cancel();
                        _uidSearchCts?.Dispose();
                        _uidSearchCts = new();
                        token = _uidSearchCts.Token;

                        // The UID lookup fills _InvoiceDtx._InvoiceData for the row's item. If the
                        // token has been cancelled afterwards, the invoice built so far is
                        // returned at once.
                        await PelbeVanInvoiceHelper.UIDSearch(_InvoiceDtx, _tempData.Item.uidx, false, token);
                        if (token.IsCancellationRequested)
                            return _InvoiceDtx;

                        // The looked-up values are then replaced with the purchase row's price,
                        // tax, quantity and discount percent. That is why this step has to come
                        // after UIDSearch and before the append.
                        _InvoiceDtx._InvoiceData.price = _tempData.PurchaseWithoutTax;
                        _InvoiceDtx._InvoiceData.Tax = _tempData.PurchaseTax;
                        _InvoiceDtx._InvoiceData.qty = _tempData.PurchaseQty;
                        _InvoiceDtx._InvoiceData.DiscountPerOnTaxable = _tempData.DiscountPercent;

                        // Appends the current _InvoiceData as a line, so rows are added in the
                        // same order as inventoryVM.Data.
                        await PelbeVanInvoiceHelper.InvoiceDataToList(_InvoiceDtx);
                    }
                    catch (OperationCanceledException)
                    {
                        // operation canceled
                    }
                }
            }
            finally
            {
                // Disposes the token source left from the last iteration, including when the
                // method returns early or throws.
                _uidSearchCts?.Dispose();
            }

            return _InvoiceDtx;
        }
        #endregion
    }
}
