/*
 * Handles purchase orders (LPO) on an inventory list screen, and adds a timber volume calculator
 * and variant generation for items. The list model checks a purchase order, asks the user to
 * confirm, loads its lines if they are not already on the order, and rewrites each line's
 * moredetails JSON in the lpo table. These steps together remove the converted status, disable an
 * order, or turn it into a purchase or goods receipt, after which the report reloads. A shared
 * _isLoading flag stops the remove and disable actions from running twice at once. InvCubicFeet
 * recomputes its derived volume and area values whenever a dimension or the quantity changes.
 * ItemVariant builds PurchaseVariants from the configured variant type trees and avoids
 * duplicates.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Constants;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.LocationsModel;
using static ZendeRix.Models.StockAvailableModel;

namespace ZendeRix.Models
{
    public partial class InvetoryModel
    {
        public partial class InventoryListModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
        {
            /// <summary>
            /// Awaitable so callers can wait for it. The order must be marked ConvertedLpo and have
            /// a non-blank InvNo before anything happens. After the user confirms, every line of
            /// the order gets its status and received quantities cleared, all in one database
            /// batch.
            /// </summary>
            public async Task RemoveConvertedLpoAsync(InvetoryList sender)
            {
                // _isLoading is shared with DisablePurchaseOrderAsync, so a second click while
                // either action runs is ignored without a message.
                if (_isLoading || sender == null)
                {
                    return;
                }

                if (!sender.ConvertedLpo)
                {
                    cs.MessageBox2.GetService().ShowN("This purchase order is not converted.", "");
                    return;
                }

                if (string.IsNullOrWhiteSpace(sender.InvNo))
                {
                    cs.MessageBox2.GetService().ShowN("Invalid purchase order number.", "");
                    return;
                }

                // The flag is set before the first await and cleared only in finally, so even the
                // "No" answer and the early returns below release it.
                _isLoading = true;

                try
                {
                    await Task.Delay(50);

                    MessageBoxResult confirmResult = await cs.MessageBox2.GetService().ShowMD("Are you sure you want to remove the converted status from this purchase order?", "Remove Converted", ZendeRix.Constants.MessageBoxButton.YesNo);

                    if (confirmResult != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    // Lines may not be loaded yet for a row coming from the report, so they are
                    // fetched first and then checked again, because the fetch can still leave Data
                    // empty.
                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        await cs.PelbeVanInventoryHelper.PurchaseItemSelect(sender, false);
                    }

                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        cs.MessageBox2.GetService().ShowN("No items found for this purchase order.", "Remove Converted");
                        return;
                    }

                    string tbls = "";

                    foreach (var item in sender.Data)
                    {
                        // Lines with no moredetails get a fresh object, so the properties set
                        // below always have a target.
                        item.moredetails ??= new ItemsModel.more_details();

                        item.moredetails.Status = "";

                        // Both received quantities go back to zero together with the status. This
                        // is what makes the order count as not converted again.
                        item.moredetails.UpdatedQty = 0;
                        item.moredetails.ActualQty = 0;

                        string mor = JsonConvert.SerializeObject(item.moredetails, cs.ZendeRixHelper.JsonSettings);

                        // Builds one UPDATE per line, keyed by both InvNo and the line uid. For
                        // example, an order with three lines sends three statements in a single
                        // MySQLWorkAsync call.
                        tbls += $" UPDATE lpo SET moredetails = '{cs.PelbeVanDb.MEs(mor)}' WHERE InvNo = '{cs.PelbeVanDb.MEs(sender.InvNo)}' AND uid = '{cs.PelbeVanDb.MEs(item.uid)}'; ";
                    }

                    if (string.IsNullOrWhiteSpace(tbls))
                    {
                        cs.MessageBox2.GetService().ShowN("Nothing to update.", "Remove Converted");
                        return;
                    }

                    // When the batch fails, the method stops here, so no user log is written and
                    // the report is not reloaded.
                    bool isSaved = await cs.PelbeVanDb.MySQLWorkAsync(tbls);

                    if (!isSaved)
                    {
                        cs.MessageBox2.GetService().ShowE("Failed to remove converted status.", "Remove Converted");
                        return;
                    }

                    // The audit entry records the order number, its total and the action name
                    // "RemoveConverted".
                    await cs.PelbeVanItemHelper.InsertUserLogs(sender.InvNo, sender.TotalPriceWithAll, "LPO", "lpo", "RemoveConverted");

                    cs.MessageBox2.GetService().ShowS("Converted status removed.", "");

                    // Reloads the LPO report into this same model, so the list shows the cleared
                    // status.
                    await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
                }
                catch (Exception ex)
                {
                    cs.MessageBox2.GetService().ShowE(ex.Message, "");
                }
                finally
                {
                    _isLoading = false;
                }
            }
            /// <summary>
            /// async void because the caller does not await it. It opens the order's lines through
            /// PurchaseItemSelect with the flag set to true and the "lpo" source, and null rows are
            /// ignored.
            /// </summary>
            public async void EditPurchaseOrder(InvetoryList inventory)
            {
                if (inventory == null)
                {
                    return;
                }

                await cs.PelbeVanInventoryHelper.PurchaseItemSelect(inventory, true, "lpo");
            }
            /// <summary>
            /// Stores a shallow copy rather than the caller's instance, so later edits to the row
            /// passed in do not change the list entry.
            /// </summary>
            public void AddInventoryList(InvetoryList invlist)
            {
                // When invetorylists is null nothing is added, but both change notifications below
                // are still raised.
                invetorylists?.Add(invlist.ShallowCopy());

                OnPropertyChanged(nameof(invetorylists));
                // "Data" is raised by name as a string, so bindings to a Data property also
                // refresh.
                OnPropertyChanged("Data");
            }
            /// <summary>
            /// Each read of this property creates a new command instance. Running it reloads the
            /// LPO report into this model.
            /// </summary>
            public IAsyncCommand SearchPurchaseOrderCommand => new RelayCommandAsync(async _ =>
            {
                await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
            });
            /// <summary>
            /// Binds the row's InvetoryList as the command parameter. Like the other _Btn getters
            /// here, it builds a new RelayCommand on every access.
            /// </summary>
            public ICommand DisablePurchaseOrder_Btn
            {
                get { return new RelayCommand<InvetoryModel.InvetoryList>(DisablePurchaseOrder); }
            }
            /// <summary>
            /// Runs GoodsReceiptReport against this model.
            /// </summary>
            public IAsyncCommand SearchGoodsReceiptCommand => new RelayCommandAsync(async _ =>
            {
                await cs.PelbeVanInventoryHelper.GoodsReceiptReport(this);
            });
            /// <summary>
            /// Turns an unconverted order into a goods receipt. It loads the lines in GoodsReceipt
            /// mode, fills gaps from the item catalogue, resolves the supplier id, and opens the
            /// purchase window.
            /// </summary>
            private async void ToPurchaseClick(InvetoryList obj)
            {
                try
                {
                    if (obj == null)
                    {
                        return;
                    }

                    if (!obj.ConvertedLpo)
                    {
                        // The "goodsreceipt" source and GoodsReceipt mode decide which lines
                        // PurchaseItemSelect puts into obj.Data.
                        await cs.PelbeVanInventoryHelper.PurchaseItemSelect(obj, false, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);

                        if (obj.Data == null || obj.Data.Count == 0)
                        {
                            cs.MessageBox2.GetService().ShowN("No items found for this goods receipt note.", "");
                        }
                        else
                        {
                            VM.Purchase.InventoryVM vm = new VM.Purchase.InventoryVM();

                            // All is used only to visit the lines. Because the lambda always
                            // returns true, no line stops the loop.
                            obj.Data.All(requesition =>
                            {
                                // A line is matched to the catalogue by comparing its uid with the
                                // catalogue item's uidx. Lines with no match keep their values
                                // unchanged.
                                var itemData = ItemsModel._itemList.ItemList.FirstOrDefault(item => item.uidx == requesition.uid);

                                if (itemData != null)
                                {
                                    requesition.Supplier = string.IsNullOrEmpty(requesition.Supplier) ? itemData.Supplier : requesition.Supplier;

                                    // A value that is already on the line wins, and only empty,
                                    // zero or negative values take the catalogue default. For
                                    // example, a line with Tax 0 on an item with VAT 5 ends up
                                    // with Tax 5.
                                    requesition.Tax = (requesition.Tax > 0) ?
                                                      requesition.Tax :
                                                      itemData.VAT;

                                    requesition.BuyingPriceDummy = requesition.BuyingPriceDummy > 0 ?
                                                                   requesition.BuyingPriceDummy :
                                                                   itemData.BuyingPrice;

                                    requesition.moredetails ??= new ItemsModel.more_details();

                                    // UomString is filled from the catalogue's Quantityin only
                                    // when the line has none or has only whitespace.
                                    requesition.moredetails.UomString = !string.IsNullOrWhiteSpace(requesition.moredetails.UomString) ?
                                                      requesition.moredetails.UomString :
                                                      itemData.Quantityin;
                                }
                                return true;
                            });

                            var context = obj;

                            if (context != null)
                            {
                                // The supplier name is looked up in the supplier list. If no
                                // supplier matches, the name itself is kept as SupplierId, and an
                                // empty name clears SupplierId to null.
                                if (!string.IsNullOrEmpty(context.Supplier))
                                {
                                    var sup = SupplierModel._SupplierList.Supplier.FirstOrDefault(item => item.Supplier == context.Supplier);
                                    context.SupplierId = sup != null ? sup.SupplierId : context.Supplier;
                                }
                                else
                                {
                                    context.SupplierId = null;
                                }
                            }

                            // convertToInventory fills the new InventoryVM from the order before
                            // ShowPurchase displays it.
                            await cs.PelbeVanInventoryHelper.convertToInventory(context, vm, PurchasePipelineMode.GoodsReceipt);

                            cs.PelbeVanInventoryHelper2.GetService().ShowPurchase(vm);

                            // The goods receipt report is refreshed into a new InventoryListModel,
                            // not into this one.
                            await cs.PelbeVanInventoryHelper.GoodsReceiptReport(new InventoryListModel());
                        }

                    }
                    else
                    {
                        cs.MessageBox2.GetService().ShowMD("Already Converted");
                    }
                }
                catch (Exception ex)
                {
                    cs.MessageBox2.GetService().ShowMD(ex.Message);
                }
            }
            /// <summary>
            /// async void adapter so RelayCommand can call the awaitable DisablePurchaseOrderAsync.
            /// </summary>
            private async void DisablePurchaseOrder(InvetoryList sender)
            {
                await DisablePurchaseOrderAsync(sender);
            }
            /// <summary>
            /// Marks every line of the order as "Disabled" in the lpo table, writes the user log,
            /// reverses any held stock, and takes the row off the list. Unlike
            /// RemoveConvertedLpoAsync, it does not check ConvertedLpo.
            /// </summary>
            public async Task DisablePurchaseOrderAsync(InvetoryList sender)
            {
                if (_isLoading || sender == null)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(sender.InvNo))
                {
                    cs.MessageBox2.GetService().ShowN("Invalid purchase order number.", "");
                    return;
                }

                _isLoading = true;

                try
                {
                    await Task.Delay(50);

                    MessageBoxResult IsConfirm = await cs.MessageBox2.GetService().ShowMD("Are you sure this data was disabled?", "Disabled", MessageBoxButton.YesNo);

                    if (IsConfirm != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    // Lines are loaded in PurchaseOrder mode when missing, then checked again
                    // because the load can still return none.
                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        await cs.PelbeVanInventoryHelper.PurchaseItemSelect(sender, false, "", PurchasePipelineMode.PurchaseOrder);
                    }

                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        await cs.MessageBox2.GetService().ShowMD("No items found for this purchase order.", "Disable", MessageBoxButton.OK);
                        return;
                    }

                    string tbls = "";

                    foreach (var item in sender.Data)
                    {
                        item.moredetails ??= new ItemsModel.more_details();

                        // Only Status changes here, so UpdatedQty and ActualQty keep whatever
                        // values they had.
                        item.moredetails.Status = "Disabled";
                        string mor = JsonConvert.SerializeObject(item.moredetails, cs.ZendeRixHelper.JsonSettings);

                        tbls += " UPDATE lpo set moredetails = '" + cs.PelbeVanDb.MEs(mor) + "' where InvNo = '" + cs.PelbeVanDb.MEs(sender.InvNo) + "' AND uid = '" + cs.PelbeVanDb.MEs(item.uid) + "'; ";
                    }
                    if (string.IsNullOrWhiteSpace(tbls))
                    {
                        await cs.MessageBox2.GetService().ShowMD("Nothing to disable.", "Disable", MessageBoxButton.OK);
                        return;
                    }
                    // All line updates are sent as one batch. A failed save ends the method before
                    // the log, the stock change and the list removal.
                    bool isSaved = await cs.PelbeVanDb.MySQLWorkAsync(tbls);

                    if (!isSaved)
                    {
                        cs.MessageBox2.GetService().ShowE("Failed to disable purchase order.", "Disable", 2);
                        return;
                    }
                    await cs.PelbeVanItemHelper.InsertUserLogs(sender.InvNo, sender.TotalPriceWithAll, "LPO", "lpo", "Disable");

                    // Each Stock_in_hold in PreviousStockAvailable is negated in place, for
                    // example 5 becomes -5 while 0 stays 0, and the list is then passed to
                    // UpdateStockAvailable.
                    if (sender.PreviousStockAvailable != null && sender.PreviousStockAvailable.Any())
                    {
                        foreach (var stock in sender.PreviousStockAvailable)
                        {
                            stock.Stock_in_hold = stock.Stock_in_hold != 0 ? stock.Stock_in_hold * -1 : 0;
                        }

                        await cs.PelbeVanItemHelper.UpdateStockAvailable(sender.PreviousStockAvailable);
                    }

                    // The row is removed locally before the report reloads, so it disappears even
                    // if the reload is slow.
                    invetorylists?.Remove(sender);
                    OnPropertyChanged(nameof(invetorylists));

                    await cs.MessageBox2.GetService().ShowMD("Disabled", "", MessageBoxButton.OK);

                    await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
                }
                catch (Exception ex)
                {
                    cs.MessageBox2.GetService().ShowE(ex.Message, "", 2);
                }
                finally
                {
                    _isLoading = false;
                }
            }
            /// <summary>
            /// The row is the command parameter and is passed to ConvertGoodsReceipt.
            /// </summary>
            public ICommand ConvertGoodsReceipt_Btn
            {
                get { return new RelayCommand<InvetoryModel.InvetoryList>(ConvertGoodsReceipt); }
            }
            /// <summary>
            /// Checks whether an unconverted order still has quantity left to receive, prepares it,
            /// and opens the goods receipt window. The LPO report is reloaded after that window's
            /// task completes.
            /// </summary>
            private async void ConvertGoodsReceipt(InvetoryList sender)
            {
                if (sender == null)
                {
                    return;
                }

                if (!sender.ConvertedLpo)
                {
                    MessageBoxResult rslt = await cs.MessageBox2.GetService().ShowMD("Are you sure Want to change LPO to Goods?", "Changed", MessageBoxButton.YesNo);

                    if (rslt == MessageBoxResult.Yes)
                    {
                        // ShowConvertBtns is flipped as soon as the user says yes, and it is not
                        // set back on any of the paths below.
                        sender.ShowConvertBtns = !sender.ShowConvertBtns;

                        await cs.PelbeVanInventoryHelper.PurchaseItemSelect(sender, false, "", PurchasePipelineMode.Purchase);

                        // KeepOrderRemainingQty returning false ends the conversion with a
                        // message. The report is still reloaded in that case.
                        if (!cs.PelbeVanInventoryHelper.KeepOrderRemainingQty(sender))
                        {
                            cs.MessageBox2.GetService().ShowN("Everything on this purchase order has already been received.", "");

                            await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
                            return;
                        }

                        // Preparation is awaited before the window opens, so the window gets the
                        // already adjusted order.
                        await cs.PelbeVanInventoryHelper.PrepareOrderForGrnAsync(sender);

                        await cs.PelbeVanInventoryHelper2.GetService().ViewGoodsReceiptWindow(sender);

                        await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
                    }
                }
                else
                {
                    await cs.MessageBox2.GetService().ShowMD("Already Converted", "");
                }
            }

            /// <summary>
            /// Reprints the order with the printer from SettingsModel._PelbevanSet.BillPrinter1.
            /// </summary>
            public ICommand RePrintPurchaseOrder_Btn
            {
                get { return new RelayCommand<InvetoryModel.InvetoryList>(RePrintPurchaseOrder); }
            }
            private void RePrintPurchaseOrder(InvetoryModel.InvetoryList sender)
            {
                try
                {
                    if (sender == null)
                    {
                        return;
                    }
                    // Only a null InvNo is rejected here. An empty string still goes on to the
                    // print call.
                    if (sender.InvNo == null)
                    {
                        return;
                    }

                    string ord = sender.InvNo;
                    string sup = sender.SupplierId;

                    // The order number and SupplierId go straight to PrintLpoBill, and the final
                    // false is passed as given.
                    cs.PrintBulid.PrintLpoBill("LPO", SettingsModel._PelbevanSet.BillPrinter1, "lpo", ord, sup, false);
                }
                catch (Exception ex)
                {
                    cs.MessageBox2.GetService().ShowE(ex.Message, "");
                }
            }

            /// <summary>
            /// Same call as the reprint command, except that "Save as PDF" is given where the
            /// printer name goes.
            /// </summary>
            public ICommand RePDFPurchaseOrder_Btn
            {
                get { return new RelayCommand<InvetoryModel.InvetoryList>(RePDFPurchaseOrder); }
            }
            private void RePDFPurchaseOrder(InvetoryModel.InvetoryList sender)
            {
                try
                {
                    if (sender == null)
                    {
                        return;
                    }
                    if (sender.InvNo == null)
                    {
                        return;
                    }

                    string ord = sender.InvNo;
                    string sup = sender.SupplierId;

                    cs.PrintBulid.PrintLpoBill("LPO", "Save as PDF", "lpo", ord, sup, false);
                }
                catch (Exception ex)
                {
                    cs.MessageBox2.GetService().ShowE(ex.Message, "");
                }
            }
            /// <summary>
            /// The row parameter goes to ConvertPurchase.
            /// </summary>
            public ICommand ConvertToPurchase_Btn
            {
                get { return new RelayCommand<InvetoryModel.InvetoryList>(ConvertPurchase); }
            }
            /// <summary>
            /// Empties the list in place instead of replacing it, then disposes InventoryDtx when
            /// it is not null.
            /// </summary>
            public void Dispose()
            {
                invetorylists?.Clear();
                InventoryDtx?.Dispose();
            }
            /// <summary>
            /// After confirmation, it loads the lines in Purchase mode, converts them into a new
            /// InventoryVM, shows it, and reloads the LPO report. Unlike ToPurchaseClick, it does
            /// not fill catalogue defaults or resolve the supplier.
            /// </summary>
            private async void ConvertPurchase(InvetoryList sender)
            {
                if (sender == null)
                {
                    return;
                }
                if (!sender.ConvertedLpo)
                {
                    MessageBoxResult rslt = await cs.MessageBox2.GetService().ShowMD("Are you sure Want to change LPO to Purchase?", "Changed", MessageBoxButton.YesNo);

                    if (rslt == MessageBoxResult.Yes)
                    {
                        var _inv = new VM.Purchase.InventoryVM();

                        await cs.PelbeVanInventoryHelper.PurchaseItemSelect(sender, false, pipelineMode: PurchasePipelineMode.Purchase);

                        await cs.PelbeVanInventoryHelper.convertToInventory(sender, _inv, PurchasePipelineMode.Purchase);

                        cs.PelbeVanInventoryHelper2.GetService().ShowPurchase(_inv);

                        await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
                    }
                }
                else
                {
                    cs.MessageBox2.GetService().ShowMD("Already Converted");
                }
            }
            /// <summary>
            /// Lets outside code raise the invetorylists notification after changing the collection
            /// directly.
            /// </summary>
            public void OnPropertyChange()
            {
                OnPropertyChanged(nameof(invetorylists));
            }
        }

        /// <summary>
        /// Holds length, width and thickness, and keeps CftCalc, Cft, LM, WM and Sqf in step with
        /// them. Every backing value starts at 1.
        /// </summary>
        public class InvCubicFeet : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Changing L, W or T raises its own notification and then runs Calc. Setting the same
            /// value again does nothing.
            /// </summary>
            private double _LF = 1;
            [DefaultValue(1d)]
            public double L
            {
                get { return _LF; }
                set
                {
                    if (_LF != value)
                    {
                        _LF = value;
                        OnPropertyChanged(nameof(L)); Calc();
                    }
                }
            }

            private double _WI = 1;
            [DefaultValue(1d)]
            public double W
            {
                get { return _WI; }
                set
                {
                    if (_WI != value)
                    {
                        _WI = value;
                        OnPropertyChanged(nameof(W)); Calc();
                    }
                }
            }
            private double _TI = 1;
            [DefaultValue(1d)]
            public double T
            {
                get { return _TI; }
                set
                {
                    if (_TI != value)
                    {
                        _TI = value;
                        OnPropertyChanged(nameof(T)); Calc();
                    }
                }
            }
            /// <summary>
            /// Multiplies both volume results, but changing it does not run Calc, so the new factor
            /// applies only from the next dimension or qty change.
            /// </summary>
            private double _conv = 1;
            [JsonIgnore]
            public double conv
            {
                get { return _conv; }
                set
                {
                    if (_conv != value)
                    {
                        _conv = value;
                        OnPropertyChanged(nameof(conv));
                    }
                }
            }
            /// <summary>
            /// Unlike conv and price, changing qty reruns Calc, because Cft depends on it.
            /// </summary>
            private double _qty = 1;
            [JsonIgnore]
            public double qty
            {
                get { return _qty; }
                set
                {
                    if (_qty != value)
                    {
                        _qty = value;
                        OnPropertyChanged(nameof(qty));
                        Calc();
                    }
                }
            }
            /// <summary>
            /// Nothing in this class reads price. It is also excluded from JSON, so a deserialized
            /// instance starts at 1.
            /// </summary>
            private double _price = 1;
            [JsonIgnore]
            public double price
            {
                get { return _price; }
                set
                {
                    if (_price != value)
                    {
                        _price = value;
                        OnPropertyChanged(nameof(price));
                    }
                }
            }
            /// <summary>
            /// The volume of one piece as computed by Calc. Calc writes it through this setter, and
            /// because this setter does not call Calc again, there is no loop.
            /// </summary>
            private double _CftCalc = 1;
            [DefaultValue(1d)]
            public double CftCalc
            {
                get { return _CftCalc; }
                set
                {
                    if (_CftCalc != value)
                    {
                        _CftCalc = value;
                        OnPropertyChanged(nameof(CftCalc));
                    }
                }
            }


            /// <summary>
            /// The volume for the whole quantity. It is JsonIgnore, so it is not stored in JSON.
            /// </summary>
            private double _Cft = 1;
            [JsonIgnore]
            public double Cft
            {
                get { return _Cft; }
                set
                {
                    if (_Cft != value)
                    {
                        _Cft = value;
                        OnPropertyChanged(nameof(Cft));
                    }
                }
            }


            /// <summary>
            /// Calc keeps this as L times W. Dispose sets it back to 1, but LM and WM are left as
            /// they are.
            /// </summary>
            private double _sqf = 1;
            [DefaultValue(1d)]
            public double Sqf
            {
                get
                {
                    return _sqf;
                }
                set
                {
                    if (_sqf != value)
                    {
                        _sqf = value;
                        OnPropertyChanged(nameof(Sqf));
                    }
                }
            }


            /// <summary>
            /// Set by Calc from L, as is WM from W. Neither is written back to L or W.
            /// </summary>
            private double _LM = 1;
            [DefaultValue(1d)]
            public double LM
            {
                get { return _LM; }
                set
                {
                    if (_LM != value)
                    {
                        _LM = value;
                        OnPropertyChanged(nameof(LM));
                    }
                }
            }
            private double _WM = 1;
            [DefaultValue(1d)]
            public double WM
            {
                get { return _WM; }
                set
                {
                    if (_WM != value)
                    {
                        _WM = value;
                        OnPropertyChanged(nameof(WM));
                    }
                }
            }

            /// <summary>
            /// Recomputes the derived values from the current dimensions, qty and conv, each
            /// rounded to 4 decimal places.
            /// </summary>
            public void Calc()
            {
                // All three dimensions equal to 1 counts as "not entered". In that case only
                // CftCalc and Cft are reset, while LM, WM and Sqf keep their last values.
                if (L != 1 || W != 1 || T != 1)
                {
                    // For example, with L 12, W 6, T 2 and conv 1: 12 × 6 × 2 / 144 = 1, so
                    // CftCalc is 1. With qty 5, Cft becomes 5.
                    CftCalc = Math.Round(L * W * T / 144 * conv, 4);
                    Cft = Math.Round(L * W * T * qty / 144 * conv, 4);
                    // With L 12 and W 6, LM is 12 / 3.2808 = 3.6576, WM is 1.8288, and Sqf is 72.
                    LM = Math.Round(L / 3.2808, 4);
                    WM = Math.Round(W / 3.2808, 4);
                    Sqf = Math.Round(L * W, 4);
                }
                else
                {
                    CftCalc = 1;
                    Cft = 1;
                }
            }
            /// <summary>
            /// Resets through the setters, so each of L, W and T runs Calc in turn. Once all three
            /// are 1, CftCalc and Cft also end at 1.
            /// </summary>
            public void Dispose()
            {
                L = 1;
                W = 1;
                T = 1;
                Sqf = 1;
                conv = 1;
            }
            /// <summary>
            /// MemberwiseClone copies every field, including the PropertyChanged delegate, so the
            /// copy starts with the same subscribers.
            /// </summary>
            public InvCubicFeet ShallowCopy()
            {
                return (InvCubicFeet)(this.MemberwiseClone());
            }
        }


        public partial class ItemVariant : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// Backing field for IsItemVariant. The setter writes it before it rebuilds anything.
            /// </summary>
            private bool _isitemVar = false;
            private double _variantTax;

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// Turning this on while there are no variants builds them from TempVariantType right
            /// away, instead of only raising the change.
            /// </summary>
            [JsonIgnore]
            public bool IsItemVariant
            {
                get { return _isitemVar; }
                set
                {
                    if (_isitemVar != value)
                    {
                        _isitemVar = value;
                        // The early return skips the notification below, because
                        // OnItemsVariantChanged raises IsItemVariant itself. If that method exits
                        // early, because Variants or TempVariantType is null, no notification is
                        // raised at all.
                        if (value)
                        {
                            if (Variants == null || !Variants.Any())
                            {
                                OnItemsVariantChanged();
                                return;
                            }
                        }
                        OnPropertyChanged(nameof(IsItemVariant));
                    }
                }
            }

            /// <summary>
            /// The default price given to newly generated variants. ApplyDefaultPrice also keeps it
            /// as the previous price to compare against.
            /// </summary>
            [JsonIgnore]
            public double PriceDemo
            {
                get; set;
            }
            [JsonIgnore]
            public bool GalnorioAuthoritative { get; set; } = false;
            /// <summary>
            /// Reads the configured variant types straight from PelbevanPref on each access, so it
            /// always shows the current configuration.
            /// </summary>
            [JsonIgnore]
            public IList<ItemsVariantsPref.ItemsVariantType> _AllVariantTypes
            {
                get => PelbevanPref._itemsVariants.TypeList;
            }

            private ItemsVariantsPref.ItemsVariantType _TempVariantType;
            /// <summary>
            /// A new type is compared by reference. When IsItemVariant is on, picking it clears and
            /// regenerates Variants for that type.
            /// </summary>
            [JsonIgnore]
            public ItemsVariantsPref.ItemsVariantType TempVariantType
            {
                get
                {
                    return _TempVariantType;
                }
                set
                {
                    if (_TempVariantType != value)
                    {
                        _TempVariantType = value;
                        if (IsItemVariant) OnItemsVariantChanged();
                    }
                }
            }

            /// <summary>
            /// Replaces the whole variant list with one entry for each leaf of the selected type's
            /// value tree, priced at PriceDemo. Prices and codes set on earlier variants are lost.
            /// </summary>
            public void OnItemsVariantChanged()
            {
                if (Variants == null) return;

                if (TempVariantType == null) return;

                // Clearing happens before generation. Otherwise the duplicate check in
                // AddVariantPathsRecursive would keep the old entries.
                Variants.Clear();

                foreach (var value in TempVariantType.ValueList)
                {
                    AddVariantPathsRecursive(value, TempVariantType.Type, "");
                }

                // The field is already true on every path that reaches here, so the setter does
                // nothing and the recursion ends.
                IsItemVariant = true;

                OnPropertyChanged(nameof(TempVariantType));
                OnPropertyChanged(nameof(Variants));
                OnPropertyChanged(nameof(IsItemVariant));
                OnPropertyChanged(nameof(VariantTypeGroups));
                VarTaxChanged();
            }
            /// <summary>
            /// Adds only variants that are missing, for the selected type and for every type
            /// already named in Variants. Existing variants and their prices are kept.
            /// </summary>
            public void RefreshVariantsFromType()
            {
                if (Variants == null) return;

                int beforeCount = Variants.Count;

                // Types whose ValueList is null are skipped.
                foreach (var type in TypesToRefresh())
                {
                    if (type.ValueList == null) continue;
                    foreach (var value in type.ValueList)
                    {
                        AddVariantPathsRecursive(value, type.Type, "");
                    }
                }

                // Notifications and VarTaxChanged run only when something new went into Variants.
                if (Variants.Count == beforeCount) return;

                OnPropertyChanged(nameof(Variants));
                OnPropertyChanged(nameof(VariantTypeGroups));
                OnPropertyChanged(nameof(VariantsQty));
                VarTaxChanged();
            }

            /// <summary>
            /// Fills in the type selection from the loaded variants when none is set, without
            /// rebuilding them.
            /// </summary>
            public void SyncTypeSelectionFromVariants()
            {
                // An existing selection is never overwritten.
                if (TempVariantType != null || Variants == null) return;

                string typeName = Variants.Select(x => x.Type).FirstOrDefault(t => !string.IsNullOrEmpty(t));
                if (string.IsNullOrEmpty(typeName)) return;

                var match = PelbevanPref._itemsVariants?.TypeList?
                    .FirstOrDefault(t => string.Equals(t.Type, typeName, StringComparison.OrdinalIgnoreCase));

                if (match == null) return;

                // Writes the field directly, because the TempVariantType setter could call
                // OnItemsVariantChanged and clear the variants that were just loaded.
                _TempVariantType = match;
                OnPropertyChanged(nameof(TempVariantType));
            }

            // Apply the default (selling) price to variants that have no price or still carry
            // the previous default price. Variants with an explicit price are left intact.
            public void ApplyDefaultPrice(double sellingPrice)
            {
                // Keeps the old default price so that variants still on it can be recognised. For
                // example, if the old default was 10 and the new one is 12, variants at 0 or 10
                // become 12 and a variant at 15 stays at 15.
                var inherited = PriceDemo;
                PriceDemo = sellingPrice;

                // A selling price of 0 still replaces PriceDemo but leaves every variant price as
                // it was.
                if (Variants == null || sellingPrice == 0) return;

                // ToList takes a snapshot of the matching variants before any Price is changed.
                foreach (var variant in Variants.Where(x => x.Price == 0 || x.Price == inherited).ToList())
                {
                    variant.Price = sellingPrice;
                    variant.InputChange();
                }
            }

            // Drop the variant type selection without touching the variants themselves.
            public void ClearVariantTypeSelection()
            {
                // Writes the field directly, so the setter's regeneration logic is skipped and
                // only the TempVariantType notification is raised.
                if (_TempVariantType == null) return;

                _TempVariantType = null;
                OnPropertyChanged(nameof(TempVariantType));
            }

            /// <summary>
            /// Builds the list of types to refresh. The current selection comes first, followed by
            /// each type named in Variants that matches the configuration ignoring case.
            /// </summary>
            private IEnumerable<ItemsVariantsPref.ItemsVariantType> TypesToRefresh()
            {
                var seen = new List<ItemsVariantsPref.ItemsVariantType>();

                void Add(ItemsVariantsPref.ItemsVariantType type)
                {
                    // Null lookups and types already in the list are dropped, so each type is
                    // walked once.
                    if (type == null || seen.Contains(type)) return;
                    seen.Add(type);
                }

                Add(TempVariantType);

                // Only distinct, non-empty type names from the variants are looked up.
                foreach (string typeName in Variants.Select(x => x.Type).Where(t => !string.IsNullOrEmpty(t)).Distinct())
                {
                    var type = PelbevanPref._itemsVariants?.TypeList?
                        .FirstOrDefault(t => string.Equals(t.Type, typeName, StringComparison.OrdinalIgnoreCase));
                    Add(type);
                }

                return seen;
            }

            /// <summary>
            /// Walks one value tree depth first and creates a variant for each leaf only, named by
            /// its full path.
            /// </summary>
            private void AddVariantPathsRecursive(ItemsVariantsPref.ItemsVariantType.ItemsVariantValue node, string typeName, string currentPath)
            {
                // Names are joined with " / ", so a value "Red" with a child "Large" gives the
                // variant name "Red / Large".
                string pathName = string.IsNullOrEmpty(currentPath) ? node.Name : currentPath + " / " + node.Name;

                // A node with child values makes no variant of its own and only passes its path
                // down.
                if (node.SubValues == null || !node.SubValues.Any())
                {
                    // A variant whose type and path name already exist is never added twice. This
                    // is what lets RefreshVariantsFromType run again without duplicates.
                    if (!Variants.Any(x => x.Type == typeName && x.Name == pathName))
                    {
                        // HasCode with Unique gives MultiCode, HasCode without Unique gives
                        // SingleCode, and no HasCode leaves both false. idx comes from the hash of
                        // the type plus the path.
                        AddVariants(new PurchaseVariants
                        {
                            Name = pathName,
                            Type = typeName,
                            SingleCode = node.HasCode && !node.Unique,
                            MultiCode = node.HasCode && node.Unique,
                            Price = PriceDemo,
                            Code = GenerateVariantBarcode(DefaultBarcode),
                            idx = Math.Abs((typeName + pathName).GetHashCode())
                        });
                    }
                }
                else
                {
                    foreach (var child in node.SubValues)
                    {
                        AddVariantPathsRecursive(child, typeName, pathName);
                    }
                }
            }
        }
    }
}
