/*
 * Records a purchase or a purchase return for the view model: GenerateAcctransactionSql builds the
 * text of one DELETE for the reference's earlier account rows, followed by an INSERT with one row
 * per payment leg, and leaves running it to the caller. GenerateItemsSql works in three steps. It
 * flags rows whose item master needs changes and saves brand-new items. It then recomputes each
 * row's weighted-average cost, spreading the header's extra charges across the rows. Finally it
 * updates every flagged item. InventoryDataToItems maps one purchase row onto an item master and
 * is used by both the save and the update steps. All of these share invMore, Data, SupplierX,
 * IsEdit and the Prev* charge values, which ShallowCopy duplicates and Dispose resets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using BarcodeStandard;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.DocumentAttachment;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.SupplierModel;
using static ZendeRix.Constants;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        /// <summary>
        /// The CommunityToolkit source generator turns this field into an observable
        /// CardGridButtonContent property that raises change notifications.
        /// </summary>
        [ObservableProperty] private string _cardGridButtonContent;

        /// <summary>
        /// When true, GenerateItemsSql treats quantities, gross values and extra charges as
        /// differences from the previously saved purchase rather than as full amounts.
        /// </summary>
        public bool IsEdit { get; set; } = false;
        public bool AllowDrafting { get; set; } = false;

        /// <summary>
        /// ShallowCopy gives a copy its own instance of this row, wired to the copy's
        /// OnDataChanged; Dispose calls DisposeWithClearUID on it.
        /// </summary>
        public InventoryData tempData { get; set; } = new InventoryData();
        /// <summary>
        /// Purchase rows; GenerateItemsSql walks them to flag item updates, spread extra charges
        /// and recompute costs.
        /// </summary>
        public ObservableCollection<InventoryData> Data { get; set; } = new ObservableCollection<InventoryData>();

        /// <summary>
        /// GenerateItemsSql reads SupplierX.Supplier without a null check, so this must be set
        /// before saving; InventoryDataToItems falls back to an empty supplier.
        /// </summary>
        public Supplier_model SupplierX { get; set; }
        public bool AllowSearchSupplier { get; set; } = true;
        public string SearchSupplier { get; set; } = "";
        public bool SupplierPopup { get; set; } = false;


        /// <summary>
        /// Header-level purchase state read by both generators: bill number, date, totals, extra
        /// charges and the chosen payment in PayX.
        /// </summary>
        public InvetoryMore invMore { get; set; } = new InvetoryMore();

        /// <summary>
        /// The charges as they stood before an edit; GenerateItemsSql subtracts their net from the
        /// current net so only the change is spread over the rows, and Dispose zeroes them.
        /// </summary>
        public double PrevAdditional { get; set; }
        public double PrevShipment { get; set; }
        public double PrevRoundoff { get; set; }
        public double PrevDiscound { get; set; }
        public bool PrevTCS { get; set; }
        public double PrevTCSAmt { get; set; }
        public bool PrevTDS { get; set; }
        public double PrevTDSAmt { get; set; }

        /// <summary>
        /// Canonical purchase sheet columns in order; each one is also a key in
        /// PurchaseExcelHeaderAliases.
        /// </summary>
        private static readonly string[] PurchaseExcelBaseHeaders =
        {
            "Item Name", "Qty", "Purchase price", "Purchase tax %", "Unit", "Disc %", "Is sale",
            "Selling price", "Sales tax %", "Online price", "MRP", "Location"
        };

        /// <summary>
        /// Maps each canonical header to the spellings that are accepted for it; key lookup ignores
        /// case, so "qty" finds the "Qty" entry.
        /// </summary>
        private static readonly Dictionary<string, string[]> PurchaseExcelHeaderAliases =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["Item Name"] = new[] { "Item Name", "ItemName", "Name" },
                ["Qty"] = new[] { "Qty", "Quantity", "Purchase Qty" },
                ["Purchase price"] = new[] { "Purchase price", "Unit purchase price", "Purchase Price", "Buying Price" },
                ["Purchase tax %"] = new[] { "Purchase tax %", "Purchase Tax %", "Purchase Tax", "Tax %" },
                ["Unit"] = new[] { "Unit", "Unit of purchase", "UOM", "UoM" },
                ["Disc %"] = new[] { "Disc %", "Disc. %", "Discount %", "Discount Percent" },
                ["Is sale"] = new[] { "Is sale", "Is Sale", "Sale" },
                ["Selling price"] = new[] { "Selling price", "Selling Price", "Sale price", "Sale Price", "S.Price" },
                ["Sales tax %"] = new[] { "Sales tax %", "Sales Tax", "Sales Tax %", "Selling Tax", "Selling tax %" },
                ["Online price"] = new[] { "Online price", "Online Price" },
                ["MRP"] = new[] { "MRP" },
                ["Location"] = new[] { "Location" }
            };

        /// <summary>
        /// Only text is built here. A return without a refund, a due-only payment, no recognised
        /// payment flag, or no legs at all yields just the DELETE, which still removes the earlier
        /// rows.
        /// </summary>
        public async Task<string> GenerateAcctransactionSql(string inventoryID, bool ret = false)
        {
            // The null-guarded ID goes through PelbeVanDb.MEs once and is reused in the DELETE,
            // the SELECT and every inserted row.
            string safeInventoryID = PelbeVanDb.MEs(inventoryID ?? string.Empty);
            string sql = "";
            // Deleting first makes a re-save replace the earlier rows instead of adding to them.
            // Returns use a different PelbevanRef, so the two sets are removed independently.
            if (!ret)
                sql = "DELETE FROM `acctransaction` WHERE `Reference` = '" + safeInventoryID +
                      "' AND `Type` ='Purchase' AND `PelbevanRef`='Inventory'; ";
            else
                sql = "DELETE FROM `acctransaction` WHERE `Reference` = '" + safeInventoryID +
                      "' AND `Type` ='Purchase' AND `PelbevanRef`='PurchaseReturn'; ";

            // Defaults used when no stored details exist, carrying the cost centres and the
            // previous invoice and mode.
            AccTransMoreDetails accMore = new AccTransMoreDetails
            {
                centres = invMore.cost_center,
                PrevInv = invMore.PrevInv,
                PrevMode = invMore.PrevMode
            };
            // The returned DELETE has not run yet, so this still sees the earlier row. The lookup
            // filters on PelbevanRef 'Inventory' even for returns, so a return starts from the
            // purchase's stored details.
            string queryResult = await PelbeVanDb.MySQLStringAsync(
                "SELECT `moredetails` FROM `acctransaction` WHERE `Type`='Purchase' " +
                "AND `PelbevanRef`='Inventory' AND  `Reference`= '" + safeInventoryID + "'", "", false);
            // Stored details replace the defaults so the recorded user and cost centres survive a
            // re-save; only PrevInv and PrevMode are refreshed. Without stored JSON, the current
            // login's user id is recorded.
            if (ZendeRixHelper.IsValidJson(queryResult))
            {
                accMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(queryResult)!;
                accMore.PrevInv = invMore.PrevInv;
                accMore.PrevMode = invMore.PrevMode;
            }
            else
            {
                accMore.user = PelbevanPref._runtime.LoginData.userId;
            }

            // Transaction and cheque numbers always come from the current payment, overwriting
            // whatever the stored details held.
            accMore.TrxNumber = invMore.PayX.TrxNo;
            accMore.ChequeNumb = invMore.PayX.ChequeNumber;
            // For bank payments, a cheque with no chosen status defaults to Issued. Other methods
            // blank the cheque status and remark so values carried over from stored details do not
            // remain.
            if (invMore.PayX.XBank)
            {
                accMore.Mode = invMore.PayX.PaymentMethod ?? string.Empty;
                if (string.Equals(invMore.PayX.PaymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                {
                    accMore.chqremark = invMore.PayX.ChequeRemark ?? string.Empty;
                    accMore.CheqStatus = string.IsNullOrWhiteSpace(invMore.PayX.SelectedChequeStatus)
                        ? ChequeStatus.Issued.ToString()
                        : invMore.PayX.SelectedChequeStatus;
                }
                else
                {
                    accMore.CheqStatus = string.Empty;
                    accMore.chqremark = string.Empty;
                }
            }

            // Serialized once as the shared moredetails for every leg that does not carry its own.
            string sMoreDetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings));
            string particular = invMore.BillNo;

            // Each leg becomes one inserted row: AccountCr is credited and AccountDr is debited.
            var legs = new List<InvPayLoop>();

            // A refund reverses the direction, crediting BankId and debiting the payee. With
            // MaxRefundAmount 1000 and Total -1200, min(1200, 1000) gives 1000. With no cap, Total
            // is used as is, so a total of zero or less adds no leg.
            if (ret)
            {
                if (!invMore.XRefund)
                    return sql;

                double refundAmt = invMore.Total;
                if (invMore.MaxRefundAmount > 0)
                    refundAmt = Math.Min(Math.Abs(invMore.Total), invMore.MaxRefundAmount);

                if (refundAmt > 0)
                {
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.BankId,
                        AccountDr = invMore.PayX.Payee,
                        Amount = refundAmt,
                        ccc = "",
                        Particular = particular,
                        PelbevanRef = "PurchaseReturn"
                    });
                }
            }
            else if (invMore.PayX.XCash)
            {
                if (invMore.PayX.UsePartDue && invMore.PayX.calcDue != 0)
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.PayX.Payee,
                        AccountDr = "0",
                        Amount = invMore.PayX.cash,
                        ccc = "Cash",
                        Particular = particular,
                        PelbevanRef = "Inventory"
                    });
                else
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.PayX.Payee,
                        AccountDr = "0",
                        Amount = invMore.Total,
                        ccc = "Cash",
                        Particular = particular,
                        PelbevanRef = "Inventory"
                    });

                // Overpaid cash is credited to the payee as a separate row: TCash 1200 against
                // Total 1000 writes 200 as "Balance to wallet".
                if (invMore.PayX.toWallet && !string.IsNullOrEmpty(invMore.PayX.Payee))
                {
                    legs.Add(new InvPayLoop
                    {
                        AccountDr = "0",
                        AccountCr = invMore.PayX.Payee,
                        Amount = invMore.PayX.TCash - invMore.Total,
                        ccc = "Cash",
                        Particular = "Balance to wallet",
                        PelbevanRef = "Inventory"
                    });
                }
            }
            else if (invMore.PayX.XDue)
            {
                return sql;
            }
            else if (invMore.PayX.XBank)
            {
                // The method is compared by exact text; every bank method other than "E-Transfer"
                // is recorded as a cheque leg with a cheque date.
                if (invMore.PayX.PaymentMethod == "E-Transfer")
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.PayX.Payee,
                        AccountDr = invMore.PayX.BankId,
                        Amount = invMore.PayX.BankPay,
                        ccc = "E-Transfer",
                        PelbevanRef = "Inventory"
                    });
                else
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.PayX.Payee,
                        AccountDr = invMore.PayX.BankId,
                        Amount = invMore.PayX.BankPay,
                        ccc = "Cheque",
                        PelbevanRef = "Inventory",
                        ChequeDate = invMore.PayX.ChequeDate?.ToString("yyy-MM-dd") ?? ""
                    });
            }
            else if (invMore.PayX.XWallet)
            {
                // Wallet payment for the whole total; the leg is built by
                // AddSupplierWalletPaymentLeg.
                AddSupplierWalletPaymentLeg(legs, invMore.Total, particular, "Inventory");
            }
            else if (invMore.PayX.XPart)
            {
                // A part payment splits into an optional cash leg, one leg per additional payment,
                // and a wallet leg.
                if (invMore.PayX.cash != 0)
                    legs.Add(new InvPayLoop
                    {
                        AccountCr = invMore.PayX.Payee,
                        AccountDr = "0",
                        Amount = invMore.PayX.cash,
                        ccc = "Cash",
                        Particular = invMore.BillNo,
                        PelbevanRef = "Inventory"
                    });

                foreach (var pay in invMore.PayX.addPay)
                {
                    // Entries with id "SW" are skipped here; the wallet share is added once from
                    // TWallet after the loop.
                    if (pay.id == "SW")
                        continue;

                    if (pay.ccc == "Bank")
                    {
                        // Each bank entry keeps its own cheque date, number, status and method,
                        // and these do not come from PayX.
                        string bankChqDate = pay.chequeDate?.ToString("yyyy-MM-dd") ?? "";
                        string bankChequeAcctMode = string.Equals(pay.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase)
                            ? "Cheque"
                            : "E-Transfer";

                        // A JSON round trip gives a separate copy, so per-payment edits do not
                        // change the shared accMore used by the other legs; a null result falls
                        // back to empty details.
                        var bankAccMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(
                            JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings))
                                ?? new AccTransMoreDetails();
                        bankAccMore.Mode = pay.paymentMethod ?? string.Empty;
                        bankAccMore.ChequeNumb = pay.chequeNumber ?? string.Empty;
                        bankAccMore.TrxNumber = pay.trxNo ?? string.Empty;
                        if (string.Equals(pay.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                        {
                            bankAccMore.chqremark = pay.bankRemarks ?? string.Empty;
                            bankAccMore.CheqStatus = string.IsNullOrWhiteSpace(pay.chequeStatus)
                                ? ChequeStatus.Issued.ToString()
                                : pay.chequeStatus;
                            // Each cheque appends a status history entry. It names the staff
                            // member whose Id matches the user, falls back to the user id, and
                            // uses the cheque date, or today when none is set.
                            bankAccMore.user = PelbevanPref._runtime.LoginData.userId;
                            (bankAccMore.CheqStatusList ??= new List<statusHistory>()).Add(new statusHistory
                            {
                                CheqStatus = bankAccMore.CheqStatus,
                                user = bankAccMore.user,
                                Username = HrmStatic._staffLoginList.staffLogins
                                               .FirstOrDefault(x => x.Id == bankAccMore.user)?.StaffName
                                           ?? bankAccMore.user,
                                changedate = pay.chequeDate ?? DateTime.Today
                            });
                        }
                        // This leg carries its own escaped moredetails, so the insert loop uses it
                        // instead of the shared sMoreDetails.
                        var bankLeg = new InvPayLoop
                        {
                            AccountCr = invMore.PayX.Payee,
                            AccountDr = pay.id,
                            Amount = pay.amt,
                            ccc = bankChequeAcctMode,
                            Particular = invMore.BillNo,
                            PelbevanRef = "Inventory",
                            ChequeDate = bankChqDate,
                            MoreDetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(
                                bankAccMore,
                                ZendeRixHelper.JsonSettings))
                        };
                        legs.Add(bankLeg);
                    }
                    else
                        legs.Add(new InvPayLoop
                        {
                            AccountCr = invMore.PayX.Payee,
                            AccountDr = pay.id,
                            Amount = pay.amt,
                            ccc = pay.ccc,
                            Particular = invMore.BillNo,
                            PelbevanRef = "Inventory"
                        });
                }

                // Only a positive wallet share adds a leg.
                if (invMore.PayX.TWallet > 0)
                    AddSupplierWalletPaymentLeg(legs, invMore.PayX.TWallet, particular, "Inventory");
            }
            else
            {
                return sql;
            }

            // Each tuple's value order must match the column list of the INSERT below; every row
            // shares the purchase date, the reference and the type 'Purchase'.
            List<string> sqlBody = new List<string>();
            foreach (InvPayLoop pay in legs)
            {
                string sMoreDetailsM = string.IsNullOrEmpty(pay.MoreDetails) ? sMoreDetails : pay.MoreDetails;
                sqlBody.Add("( '" + invMore.PDate.ToString("yyyy-MM-dd") + "', '" + safeInventoryID + "', '" +
                            PelbeVanDb.MEs(pay.AccountCr ?? string.Empty) + "', '" + PelbeVanDb.MEs(pay.AccountDr ?? string.Empty) + "', '" +
                            PelbeVanDb.MEs(pay.Particular ?? string.Empty) + "', 'Purchase', '" +
                            pay.Amount + "',  '" + PelbeVanDb.MEs(pay.ccc ?? string.Empty) + "', '" +
                            PelbeVanDb.MEs(pay.PelbevanRef ?? string.Empty) + "', '" + PelbeVanDb.MEs(pay.ChequeDate ?? string.Empty) + "', '" +
                            sMoreDetailsM + "')");
            }

            // A refund of zero, for example, leaves no legs, so no INSERT is appended.
            if (sqlBody.Count == 0)
                return sql;

            // The result reads "DELETE ...; INSERT ... VALUES (...), (...); " and is run by the
            // caller as one batch.
            sql += " INSERT INTO `acctransaction` ( `date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`,  `ccc`,  `PelbevanRef`, `chqdate`, `moredetails` )  VALUES";
            sql += string.Join(", ", sqlBody) + "; ";
            return sql;
        }

        /// <summary>
        /// Returns null when the row has no item; otherwise copies the item with ShallowCopy(true)
        /// and overwrites its fields from the row.
        /// </summary>
        protected ItemsMain? InventoryDataToItems(InventoryData inv)
        {
            if (inv.Item == null)
                return null;

            var item = inv.Item.ShallowCopy(true);



            item.Name = inv.Item.Name;
            string unitOfMain = inv.UnitOfMain?.FromUQC;
            // Falls back to "NOS" when the row has no unit.
            item.Quantityin = string.IsNullOrWhiteSpace(unitOfMain) ? "NOS" : unitOfMain;
            item.Category = inv.Item.Category;
            item.main = inv.Item.main;
            item.sub = inv.Item.sub;
            item.VAT = inv.SalesTax;
            item.moredetails.PurchaseTax = inv.PurchaseTax;
            // The item's tax-inclusive flags decide which price fields are written. Inclusive
            // prices are rounded to 6 decimals, and the other two selling tiers are made inclusive
            // with TaxCalc at the sales tax rate.
            if (item.BPInclTax)
                item.BuyingPriceWtax = Math.Round(inv.PurchaseWithTaxPerUnit, 6);
            else
                item.BuyingPrice = inv.PurchaseWithoutTaxPerUnit;

            if (item.SPInclTax)
            {
                item.SellingPriceWtax = Math.Round(inv.SalesWithTaxPerUnit, 6);
                item.SellingPriceWtax1 = Math.Round(ZendeRixHelper.TaxCalc(inv.OPWithoutPerUnit, inv.SalesTax, true), 6);
                item.SellingPriceWtax2 = Math.Round(ZendeRixHelper.TaxCalc(inv.WPWithoutPerUnit, inv.SalesTax, true), 6);
            }
            else
            {
                item.SellingPrice = inv.SalesWithoutTaxPerUnit;
                item.SellingPrice1 = inv.OPWithoutPerUnit;
                item.SellingPrice2 = inv.WPWithoutPerUnit;
            }


            item.Supplier = SupplierX?.Supplier ?? string.Empty;
            item.MRP = inv.MRP;
            // These two fields always get tax-exclusive per-unit values, whatever the inclusive
            // flags say.
            item.BuyingPriceCtn = inv.PurchaseWithoutTaxPerUnit;
            item.SellingPriceCtn = inv.SalesWithoutTaxPerUnit;
            item.isSale = inv.InvDataMore.IsSale ? "1" : "0";
            item.cost = inv.Cost;
            item.Location = inv.InvDataMore.Location;
            // The location is added only if it is not already listed, so repeated saves do not
            // duplicate it.
            if (!item.moredetails.LocationIdList.Contains(inv.InvDataMore.LocationId))
                item.moredetails.AddItemLocation(inv.InvDataMore.LocationId);

            // New items take the searched code as a temporary UID and start with their ecommerce
            // details cleared.
            if (inv.IsNewItem)
            {
                item.code = inv.UIDSearch;
                item.IsTempUID = true;
                item.moredetails.ClearEcomDetails();
            }

            return item;
        }

        /// <summary>
        /// Returns false at the first item that fails to map, save or update; later rows are not
        /// processed, and items already written stay written.
        /// </summary>
        private async Task<bool> GenerateItemsSql()
        {
            // All is used only to visit every row, since the lambda always returns true. Existing
            // items are flagged for update when they gain variants, a batch, changed reminder days
            // or a different supplier.
            Data.All(x =>
            {
                SyncItemMasterReminderDaysFromBatch(x);

                if (x.itemVariant.VariantsQty > 0 && !x.Item.moredetails.Variant.HasVariant)
                {
                    if (!x.IsNewItem && !x.IsUpdateItem)
                        x.IsUpdateItem = true;
                    x.Item.moredetails.Variant.HasVariant = true;
                }

                if (!string.IsNullOrEmpty(x.InvDataMore.Batch.BatchNo) && !x.Item.moredetails.HasBatch)
                {
                    if (!x.IsNewItem && !x.IsUpdateItem)
                        x.IsUpdateItem = true;
                    x.Item.moredetails.HasBatch = true;
                }

                if (SupplierX.Supplier != x.Item.Supplier && !x.IsNewItem && !x.IsUpdateItem)
                    x.IsUpdateItem = true;

                return true;
            });

            bool success = true;


            // ToList takes a snapshot before items are saved. A result that is blank or "Failed"
            // stops the loop.
            foreach (InventoryData? newItem in Data.Where(x => x.IsNewItem).ToList())
            {
                if (newItem.IsNewItem && newItem.Item != null)
                {
                    var item = InventoryDataToItems(newItem);
                    if (item == null)
                    {
                        success = false;
                        break;
                    }

                    await PelbeVanItemHelper.SyncItemToCentralAsync(item);
                    item.IsTempUID = true;
                    newItem.Item = item;
                    string sdb = await item.SaveToDB(false, false);

                    if (string.IsNullOrWhiteSpace(sdb) || string.Equals(sdb, "Failed", StringComparison.OrdinalIgnoreCase))
                    {
                        success = false;
                        break;
                    }
                }
            }

            if (!success) return false;

            // Net extra charges. Additional 100, shipment 50, round-off 0, discount 30 and TCS 10
            // (TDS off) give 130. When editing, only the change is spread: a previous net of 100
            // leaves 30.
            double oldAdditional = invMore.Additional + invMore.Shipment + invMore.Roundoff
                                   - invMore.Discound + (invMore.TCS ? invMore.TCSAmt : 0d)
                                   - (invMore.TDS ? invMore.TDSAmt : 0d);
            double prevAdditional = PrevAdditional + PrevShipment + PrevRoundoff - PrevDiscound
                                    + (PrevTCS ? PrevTCSAmt : 0d) - (PrevTDS ? PrevTDSAmt : 0d);
            double deltaAdditional = IsEdit ? (oldAdditional - prevAdditional) : oldAdditional;


            // Current stock is fetched per row and keyed by UniqueID; duplicate UniqueIDs in Data
            // would make ToDictionary throw. Every row needs a non-null Item here.
            var stockCheckItems = new List<ItemStockCheckMd>();
            var currentStockLookup = new Dictionary<string, double>();

            var targetItems = Data;
            {

                foreach (var row in targetItems)
                {
                    var stockParam = new ItemStockCheckMd(row.Item.uidx, true) { uniqueId = row.UniqueID };
                    stockCheckItems.Add(stockParam);
                }

                if (stockCheckItems.Any())
                {
                    stockCheckItems = await PelbeVanItemHelper.GetCurrentStock(stockCheckItems);


                    currentStockLookup = stockCheckItems.ToDictionary(k => k.uniqueId, v => v.Stock);
                }


                double totalItemGross = 0;
                double totalQtyAfterPurchase = 0;
                double totalCurrentStock = 0;
                int totalItemsCount = 0;

                var itemFracMap = new Dictionary<string, (double gross, double qty, double currentStock)>();

                // The first pass builds the totals for the spread. Each row's gross, quantity and
                // stock are clamped to zero, so a reduced edit does not take weight from the other
                // rows.
                foreach (var item in targetItems)
                {
                    double currentStock = currentStockLookup.TryGetValue(item.UniqueID, out double val) ? val : 0;

                    double itemGross = item.PriceAfterDiscPerUnit * item.TotalQtyWithFree;
                    double prevGross = IsEdit ? (item.PrevPurchaseCost * item.PrevPurchaseQty) : 0d;
                    double itemDeltaGross = IsEdit ? itemGross - prevGross : itemGross;

                    double itemQty = IsEdit ? (item.TotalQtyWithFree - item.PrevPurchaseQty) : item.TotalQtyWithFree;

                    if (itemDeltaGross < 0) itemDeltaGross = 0;
                    if (itemQty < 0) itemQty = 0;
                    if (currentStock < 0) currentStock = 0;

                    totalItemGross += itemDeltaGross;
                    totalQtyAfterPurchase += itemQty;
                    totalCurrentStock += currentStock;
                    totalItemsCount++;

                    itemFracMap[item.UniqueID] = (itemDeltaGross, itemQty, currentStock);
                }

                // The second pass uses itemOldGross and itemQty unclamped, so an edit that lowers
                // a row's quantity also lowers its value.
                foreach (var item in targetItems)
                {
                    double currentCost = item.Item.cost;
                    double currentStock = currentStockLookup.TryGetValue(item.UniqueID, out double val) ? val : 0;

                    double itemQty = IsEdit
                        ? (item.TotalQtyWithFree - item.PrevPurchaseQty)
                        : item.TotalQtyWithFree;

                    double itemOldGross = IsEdit
                        ? (item.PriceAfterDiscPerUnit * item.TotalQtyWithFree) - (item.PrevPurchaseCost * item.PrevPurchaseQty)
                        : (item.PriceAfterDiscPerUnit * item.TotalQtyWithFree);

                    if (!itemFracMap.TryGetValue(item.UniqueID, out var fracData))
                        fracData = (0, 0, 0);

                    double additionalApplied = 0;
                    // The basis is the first non-zero one. Gross is tried first, then quantity,
                    // then current stock, then an equal split. For example, 130 over gross 600 and
                    // 400 gives 78 and 52.
                    if (Math.Abs(deltaAdditional) > 1e-9)
                    {
                        if (totalItemGross > 0)
                            additionalApplied = deltaAdditional * (fracData.gross / totalItemGross);
                        else if (totalQtyAfterPurchase > 0)
                            additionalApplied = deltaAdditional * (fracData.qty / totalQtyAfterPurchase);
                        else if (totalCurrentStock > 0)
                            additionalApplied = deltaAdditional * (fracData.currentStock / totalCurrentStock);
                        else if (totalItemsCount > 0)
                            additionalApplied = deltaAdditional / totalItemsCount;
                    }

                    // Weighted average. Cost 10 on stock 20 gives value 200; buying 10 at gross
                    // 150 with a 50 share gives (200 + 200) / 30 = 13.333.
                    double itemNewGross = itemOldGross + additionalApplied;
                    double currentValue = currentCost * currentStock;
                    double newTotalStock = currentStock + itemQty;

                    bool needsCostUpdate = false;
                    double calculatedCost = currentCost;

                    // Total stock below zero sets the cost to 0, while total stock of exactly zero
                    // keeps the current cost. An update is flagged only when the cost moves by
                    // more than 0.000001.
                    if (Math.Abs(newTotalStock) > 1e-9)
                    {
                        if (newTotalStock > 0)
                        {
                            calculatedCost = (currentValue + itemNewGross) / newTotalStock;
                            needsCostUpdate = Math.Abs(calculatedCost - currentCost) > 0.000001;
                        }
                        else
                        {
                            calculatedCost = 0;
                            needsCostUpdate = Math.Abs(calculatedCost - currentCost) > 0.000001;
                        }
                    }
                    else
                    {
                        calculatedCost = currentCost;
                        needsCostUpdate = false;
                    }

                    item.Cost = calculatedCost;


                    // New items were saved above before their cost was known, so they are flagged
                    // for update as well.
                    if (needsCostUpdate)
                    {
                        item.IsUpdateItem = true;
                    }
                }
            }



            // Every flagged row is mapped again, so it picks up the cost computed above, and is
            // updated.
            foreach (InventoryData? newItem in Data.Where(x => x.IsUpdateItem).ToList())
            {
                var item = InventoryDataToItems(newItem);
                if (item == null)
                {
                    success = false;
                    break;
                }
                // A new item was stored above under its own UID; it is updated there.
                if (newItem.IsNewItem) item.IsTempUID = false;

                await PelbeVanItemHelper.SyncItemToCentralAsync(item);
                newItem.Item = item;
                bool sdb = await item.UpdateToDB(false, true);
                if (!sdb)
                {
                    success = false;
                    break;
                }
            }




            return success;
        }

        /// <summary>
        /// Converts the batch's expiry-to-reminder gap into the item's ReminderUnit. Exp on the
        /// 31st and a reminder on the 1st give 30 days, so "MM" stores 1, "WW" stores round(4.29) =
        /// 4, and any other code stores 30. Unit codes are matched exactly, with "yy" in lower
        /// case. The method returns early when the item details, the batch or either date is
        /// missing.
        /// </summary>
        private static void SyncItemMasterReminderDaysFromBatch(InventoryData data)
        {
            if (data?.Item?.moredetails?.StockDetails == null || data.InvDataMore?.Batch == null)
                return;

            var exp = data.InvDataMore.Batch.Exp;
            var rem = data.InvDataMore.Batch.ReminderDate;
            if (!exp.HasValue || !rem.HasValue)
                return;

            int calendarDays = (int)Math.Round((exp.Value.Date - rem.Value.Date).TotalDays);
            if (calendarDays < 0)
                calendarDays = 0;

            string unit = data.Item.moredetails.StockDetails.ReminderUnit;
            int storedValue = unit switch
            {
                "WW" => (int)Math.Round(calendarDays / 7.0),
                "MM" => (int)Math.Round(calendarDays / 30.0),
                "yy" => (int)Math.Round(calendarDays / 365.0),
                _ => calendarDays
            };

            // Only a changed value flags an existing, not yet flagged item for update.
            bool changed = false;
            if (data.Item.moredetails.StockDetails.ReminderDays != storedValue)
            {
                data.Item.moredetails.StockDetails.ReminderDays = storedValue;
                changed = true;
            }

            if (changed && !data.IsNewItem && !data.IsUpdateItem)
                data.IsUpdateItem = true;
        }

        /// <summary>
        /// MemberwiseClone shares every reference, so the row, supplier, header and stock lists are
        /// replaced with copies. Edits to the copy then leave the original's data alone, and row
        /// callbacks point at the copy's OnDataChanged. PreviousStockAvailable must be non-null.
        /// </summary>
        public InventoryVM ShallowCopy()
        {
            var shallowCopy = (InventoryVM)MemberwiseClone();
            shallowCopy.tempData = tempData.ShallowCopy();
            if (shallowCopy.tempData != null)
            {
                shallowCopy.tempData.DataChangedCallback = shallowCopy.OnDataChanged;
            }
            if (SupplierX != null)
                shallowCopy.SupplierX = SupplierX.ShallowCopy();

            shallowCopy.invMore = invMore.ShallowCopy();

            shallowCopy.Data = new ObservableCollection<InventoryData>();
            foreach (InventoryData item in Data)
            {
                // Use the proper ShallowCopy method for InventoryData
                var itemCopy = item.ShallowCopy();
                // Set the callback for the copied item
                itemCopy.DataChangedCallback = shallowCopy.OnDataChanged;
                shallowCopy.Data.Add(itemCopy);
            }

            shallowCopy.PreviousStockAvailable = new List<StockAvailableModel>();
            foreach (StockAvailableModel item in PreviousStockAvailable)
            {
                shallowCopy.PreviousStockAvailable.Add(item.ShallowCopy());
            }

            // A new AiInvoiceUploadVM bound to the copy is created, so the copy does not share the
            // original's instance.
            shallowCopy.AiVM = new AiInvoiceUploadVM(shallowCopy);
            return shallowCopy;
        }

        /// <summary>
        /// Resets the instance so it can start a new purchase. The mode goes back to Purchase,
        /// flags return to their defaults, rows and supplier are cleared, and the Prev* charges are
        /// zeroed so a later edit does not diff against old values.
        /// </summary>
        public void Dispose()
        {
            _purchaseMode = PurchaseMode.Purchase;
            IsEdit = false;
            AllowDrafting = false;
            tempData.DisposeWithClearUID();
            PreviousStockAvailable.Clear();
            SearchSupplier = "";
            ClearData();
            SupplierPopup = false;
            AllowSearchSupplier = true;
            SupplierX = null;
            invMore.Dispose();

            PrevAdditional = 0;
            PrevShipment = 0;
            PrevRoundoff = 0;
            PrevDiscound = 0;
            PrevTCS = false;
            PrevTCSAmt = 0;
            PrevTDS = false;
            PrevTDSAmt = 0;
        }
    }
}
