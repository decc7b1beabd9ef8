using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Data;

using CommunityToolkit.Mvvm.ComponentModel;

using MySql.Data.MySqlClient;
using MySqlConnector;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sqlite;
using ZendeRix.Models.Subscription;
using ZendeRix.Models.Telegram;
using ZendeRix.Models.Waiter;
using ZendeRix.VM.Customer;
using ZendeRix.VM.Hrm;
using ZendeRix.VM.Mining;
using ZendeRix.VM.Pos;
using ZendeRix.VM.Shared;

using static ZendeRix.cs.PelbeVanDb;

namespace ZendeRix.VM.Purchase;

public partial class InventoryVM : ObservableObject
{
 

  public async Task<bool> PerfomPurchase()
    {
        foreach (InventoryData x in Data)
        {
            SyncItemMasterReminderDaysFromBatch(x);

            // An existing item gains a variant or batch flag here and is queued for update so the
            // flag is saved. New items are already going to be saved.
            if (x.itemVariant.VariantsQty > 0 && !x.Item.moredetails.Variant.HasVariant)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }

                x.Item.moredetails.Variant.HasVariant = true;
            }

            if (!string.IsNullOrEmpty(x.InvDataMore.Batch.BatchNo) && !x.Item.moredetails.HasBatch)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }

                x.Item.moredetails.HasBatch = true;
            }

            if (SupplierX.Supplier != x.Item.Supplier)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }
            }
        }

        bool ok = true;

        // Runs before any item is built or saved, so every save pass below sees the updated
        // purchase values.
        await ApplyPurchaseWacAndLastPurchaseAsync();

    ObservableCollection<InventoryData> newItems = Data;
        // The list is materialised first because each pass replaces x.Item while it iterates.
        foreach (InventoryData x in newItems.Where(x => x.IsNewItem).ToList())
        {
            // Rows with no Item are skipped rather than failing the purchase.
            if (x.IsNewItem && x.Item != null)
            {
                ItemsMain crtitm = InventoryDataToItems(x);

                if (crtitm == null)
                {
                    ok = false;
                    // A failure stops the pass. Items saved earlier in it stay saved, and the
                    // update pass does not run.
                    break;
                }

                var purVariants = x.itemVariant?.Variants;
                if (purVariants != null && purVariants.Any())
                {
                    PelbeVanCentralSyncHelper.EnsureVariantIds(purVariants);
                    crtitm.moredetails.CentralVariants = PelbeVanCentralSyncHelper.BuildVariantPayload(purVariants);
                }

                try
                {
                await PelbeVanItemHelper.SyncItemToCentralAsync(crtitm);
                }
                finally
                {
                    // Cleared in finally so the item is saved below without the central variant
                    // payload.
                    crtitm.moredetails.CentralVariants = null;
                }

                crtitm.IsTempUID = true;
                x.Item = crtitm;

                string done = await crtitm.SaveToDB(isDescTry: false, isVarTry: false);
                // An empty result or "Failed" counts as a failed save.
                if (string.IsNullOrWhiteSpace(done) || string.Equals(done, "Failed", StringComparison.OrdinalIgnoreCase))
                {
                    ok = false;
                    break;
                }
            }
        }

        if (!ok)
        {
            return false;
        }

        newItems = Data;
        foreach (InventoryData x in newItems.Where(x => x.IsUpdateItem).ToList())
        {
            ItemsMain crtitm = InventoryDataToItems(x);

            if (crtitm == null)
            {
                ok = false;
                break;
            }

            var purVariants = x.itemVariant?.Variants;
            if (purVariants != null && purVariants.Any())
            {
                PelbeVanCentralSyncHelper.EnsureVariantIds(purVariants);
                crtitm.moredetails.CentralVariants = PelbeVanCentralSyncHelper.BuildVariantPayload(purVariants);
            }

            try
            {
            await PelbeVanItemHelper.SyncItemToCentralAsync(crtitm);
            }
            finally
            {
                crtitm.moredetails.CentralVariants = null;
            }

            x.Item = crtitm;

            if (!await crtitm.UpdateToDB(false, true))
            {
                ok = false;
                break;
            }
        }

        if (!ok)
        {
            return false;
        }

        await PersistLastPurchaseForUnchangedItemsAsync();

        // Runs only when both rules are true; missing rules skip it.
        if (PelbevanPref._orgRules?.ShowCentralSync == true && PelbevanPref._orgRules?.CentralSyncShareVariants == true)
        {
            newItems = Data;
            foreach (InventoryData x in newItems.Where(x => !x.IsNewItem && !x.IsUpdateItem).ToList())
            {
                if (x.Item?.moredetails?.AddToCentralSync != true || string.IsNullOrEmpty(x.Item.moredetails.CentralSyncId))
                {
                    continue;
                }

                var purVariants = x.itemVariant?.Variants;
                // Only existing items that still have a variant with no central id are re-shared.
                if (purVariants == null || !purVariants.Any(v => v != null && string.IsNullOrEmpty(v.CentralSyncId)))
                {
                    continue;
                }

                ItemsMain crtitm = InventoryDataToItems(x);
                if (crtitm == null)
                {
                    // Unlike the save passes, a conversion failure here skips the row and does not
                    // fail the purchase.
                    continue;
                }

                PelbeVanCentralSyncHelper.EnsureVariantIds(purVariants);
                crtitm.moredetails.CentralVariants = PelbeVanCentralSyncHelper.BuildVariantPayload(purVariants);

                try
                {
                await PelbeVanItemHelper.SyncItemToCentralAsync(crtitm);
                }
                finally
                {
                    crtitm.moredetails.CentralVariants = null;
                }
            }
        }

        return ok;
    }

    public async Task<string> PurchaseCrTr(bool ret, string inventoryID)
    {
        string refId = PelbeVanDb.MEs(inventoryID ?? string.Empty);
        string q = "";
        // The returned script always starts by deleting this reference's existing entries, so any
        // path that returns q alone leaves no entries for it.
        if (ret)
        {
            q = $"DELETE FROM `acctransaction` WHERE `Reference` = '{refId}' AND `Type` ='Purchase' AND `PelbevanRef`='PurchaseReturn'; ";
        }
        else
        {
            q = $"DELETE FROM `acctransaction` WHERE `Reference` = '{refId}' AND `Type` ='Purchase' AND `PelbevanRef`='Inventory'; ";
        }


        AccTransMoreDetails accTrxn = new AccTransMoreDetails { centres = invMore.cost_center, PrevInv = invMore.PrevInv, PrevMode = invMore.PrevMode };

        // This always reads the 'Inventory' row, even for a return, so a return reuses the
        // purchase's stored details when present.
        string MSq = await ("SELECT `moredetails` FROM `acctransaction` WHERE `Type`='Purchase' AND `PelbevanRef`='Inventory' AND " +
    $" `Reference`= '{refId}'").MySQLStringAsync();

        // When a stored row exists, its fields are kept, including centres and user; only the
        // fields set below are overwritten from the form.
        if (ZendeRixHelper.IsValidJson(MSq))
        {
            accTrxn = JsonConvert.DeserializeObject<AccTransMoreDetails>(MSq);

            // Preserve values set by the purchase form for save-time snapshots.
            accTrxn.PrevInv = invMore.PrevInv;
            accTrxn.PrevMode = invMore.PrevMode;
        }
        else
        {
            accTrxn.user = PelbevanPref._runtime.LoginData.userId;
        }

        // Keep instrument / remarks / bank channel in sync with the purchase form at save time.
        accTrxn.TrxNumber = invMore.PayX.TrxNo;
        accTrxn.ChequeNumb = invMore.PayX.ChequeNumber;
        // Mode and cheque fields are only refreshed for bank payments. A cheque with no chosen
        // status defaults to Issued.
        if (invMore.PayX.XBank)
        {
            accTrxn.Mode = invMore.PayX.PaymentMethod ?? string.Empty;
            if (string.Equals(invMore.PayX.PaymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
            {
                accTrxn.chqremark = invMore.PayX.ChequeRemark ?? string.Empty;
                accTrxn.CheqStatus = string.IsNullOrWhiteSpace(invMore.PayX.SelectedChequeStatus)
                    ? ChequeStatus.Issued.ToString()
                    : invMore.PayX.SelectedChequeStatus;
            }
            else
            {
                accTrxn.CheqStatus = string.Empty;
                accTrxn.chqremark = string.Empty;
            }
        }

        InvPaymentModel? payX = invMore.PayX;
        // A conversion is stored only for a positive rate that is not effectively 1; otherwise the
        // entry is reset to rate 1 with no currencies.
        if (payX?.HasCurrencyConvert == true && payX.ConvRate > 0 && Math.Abs(payX.ConvRate - 1) > 1e-12)
        {
            accTrxn.ConvertRate = payX.ConvRate;
            accTrxn.ConvertTo = payX.ConvCurrency;
            accTrxn.ConvertFrom = payX.BaseCurrency;
            // The rounding is the digit count of NumberToBasic minus one, e.g. 100 gives "100",
            // which is 2 decimals. With no currency it falls back to 3 - 1 = 2.
            accTrxn.ConvertRound = (payX.Conv?.Currency?.NumberToBasic.ToString().Length ?? 3) - 1;
            accTrxn.ConvertMarket = payX.ConvMarket;
        }
        else
        {
            accTrxn.ConvertRate = 1;
            accTrxn.ConvertTo = string.Empty;
            accTrxn.ConvertFrom = string.Empty;
            accTrxn.ConvertMarket = 0;
        }

        string accTrxnStr = JsonConvert.SerializeObject(accTrxn, ZendeRixHelper.JsonSettings);
        accTrxnStr = PelbeVanDb.MEs(accTrxnStr);

        string note = invMore.BillNo;

        var ledger = new List<InvPayLoop>();

        if (ret)
        {
            if (!invMore.XRefund)
            {
                return q;
            }

            // The refund is the total, capped at MaxRefundAmount when that is positive, e.g. Total
            // -500 with max 300 gives 300. A non-positive result adds no entry.
            double refundAmt = invMore.Total;
            if (invMore.MaxRefundAmount > 0)
            {
                refundAmt = Math.Min(Math.Abs(invMore.Total), invMore.MaxRefundAmount);
            }

            if (refundAmt > 0)
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.BankId, AccountDr = invMore.PayX.Payee, Amount = refundAmt,
                    ccc = "", Particular = note, PelbevanRef = "PurchaseReturn"
                });
            }
        }
        else if (invMore.PayX.XCash)
        {
            // With a partial due, only the cash handed over is posted; otherwise the full total
            // is.
            if (invMore.PayX.UsePartDue && invMore.PayX.calcDue != 0)
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.PayX.Payee, AccountDr = "0", Amount = invMore.PayX.cash,
                    ccc = "Cash", Particular = note, PelbevanRef = "Inventory"
                });
            }
            else
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.PayX.Payee, AccountDr = "0", Amount = invMore.Total,
                    ccc = "Cash", Particular = note, PelbevanRef = "Inventory"
                });
            }

            if (invMore.PayX.toWallet && !string.IsNullOrEmpty(invMore.PayX.Payee))
            {
                ledger.Add(new InvPayLoop
                {
                    AccountDr = "0", AccountCr = invMore.PayX.Payee,
                    Amount = invMore.PayX.TCash - invMore.Total,
                    ccc = "Cash", Particular = "Balance to wallet", PelbevanRef = "Inventory"
                });
            }
        }
        else if (invMore.PayX.XDue)
        {
            // A due purchase only clears the old entries and inserts nothing.
            return q;
        }
        else if (invMore.PayX.XBank)
        {
            // Any bank method other than "E-Transfer" is posted as a cheque.
            if (invMore.PayX.PaymentMethod == "E-Transfer")
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.PayX.Payee, AccountDr = invMore.PayX.BankId, Amount = invMore.PayX.BankPay,
                    ccc = "E-Transfer", PelbevanRef = "Inventory"
                });
            }
            else
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.PayX.Payee, AccountDr = invMore.PayX.BankId, Amount = invMore.PayX.BankPay,
                    ccc = "Cheque", PelbevanRef = "Inventory", ChequeDate = invMore.PayX.ChequeDate?.ToString("yyy-MM-dd") ?? ""
                });
            }
        }
        else if (invMore.PayX.XWallet)
        {
            AddSupplierWalletPaymentLeg(ledger, invMore.Total, note, "Inventory");
        }
        else if (invMore.PayX.XPart)
        {
            if (invMore.PayX.cash != 0)
            {
                ledger.Add(new InvPayLoop
                {
                    AccountCr = invMore.PayX.Payee, AccountDr = "0", Amount = invMore.PayX.cash, ccc = "Cash",
                    Particular = invMore.BillNo, PelbevanRef = "Inventory"
                });
            }

            foreach (AdditionalPayment add in invMore.PayX.addPay)
            {
                // Entries with id "SW" are skipped here because the wallet share is posted from
                // TWallet below.
                if (add.id != "SW")
                {
                    if (add.ccc == "Bank")
                    {
                        string bankCcc = string.Equals(add.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase)
                            ? "Cheque"
                            : "E-Transfer";

                        string chqdate = add.chequeDate?.ToString("yyyy-MM-dd") ?? "";

                        // Each bank leg gets its own copy of the details through a JSON round
                        // trip, so its cheque fields do not change the shared accTrxn.
                        AccTransMoreDetails bankAccMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(
                            JsonConvert.SerializeObject(accTrxn, ZendeRixHelper.JsonSettings)) ?? new AccTransMoreDetails();
                        bankAccMore.Mode = add.paymentMethod ?? string.Empty;
                        bankAccMore.ChequeNumb = add.chequeNumber ?? string.Empty;
                        bankAccMore.TrxNumber = add.trxNo ?? string.Empty;
                        if (string.Equals(add.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                        {
                            bankAccMore.chqremark = add.bankRemarks ?? string.Empty;
                            bankAccMore.CheqStatus = string.IsNullOrWhiteSpace(add.chequeStatus)
                                ? ChequeStatus.Issued.ToString()
                                : add.chequeStatus;
                            bankAccMore.user = PelbevanPref._runtime.LoginData.userId;
                            bankAccMore.CheqStatusList ??= new();
                            bankAccMore.CheqStatusList.Add(new statusHistory
                            {
                                CheqStatus = bankAccMore.CheqStatus,
                                user = bankAccMore.user,
                                Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == bankAccMore.user)?.StaffName ?? bankAccMore.user,
                                changedate = add.chequeDate ?? DateTime.Today
                            });
                        }

                        string bankMoreStr = PelbeVanDb.MEs(JsonConvert.SerializeObject(bankAccMore, ZendeRixHelper.JsonSettings));
                        ledger.Add(new InvPayLoop
                        {
                            AccountCr = invMore.PayX.Payee, AccountDr = add.id, Amount = add.amt, ccc = bankCcc,
                            Particular = invMore.BillNo, PelbevanRef = "Inventory", ChequeDate = chqdate, MoreDetails = bankMoreStr
                        });
                    }
                    else
                    {
                        ledger.Add(new InvPayLoop
                        {
                            AccountCr = invMore.PayX.Payee, AccountDr = add.id, Amount = add.amt, ccc = add.ccc,
                            Particular = invMore.BillNo, PelbevanRef = "Inventory"
                        });
                    }
                }
            }

            if (invMore.PayX.TWallet > 0)
            {
                AddSupplierWalletPaymentLeg(ledger, invMore.PayX.TWallet, note, "Inventory");
            }
        }
        else
        {
            return q;
        }

        var values = new List<string>();
        foreach (InvPayLoop loop in ledger)
        {
            // Legs without their own details share the form-level JSON built above.
            string more = string.IsNullOrEmpty(loop.MoreDetails) ? accTrxnStr : loop.MoreDetails;
            string particular = PelbeVanDb.MEs(loop.Particular ?? string.Empty);
            values.Add($"( '{invMore.PDate:yyyy-MM-dd}', '{refId}', '{loop.AccountCr}', '{loop.AccountDr}', '{particular}', 'Purchase', '{loop.Amount}',  '{loop.ccc}', '{loop.PelbevanRef}', '{loop.ChequeDate}', '{more}')");
        }

        if (values.Count == 0)
        {
            return q;
        }

        // The insert is appended to the same script, so the returned text runs the delete first
        // and then the insert.
        q += " INSERT INTO `acctransaction` ( `date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`,  `ccc`,  `PelbevanRef`, `chqdate`, `moredetails` )  VALUES";
        q += string.Join(", ", values) + "; ";

        return q;
    }
}
