/*
 * Extension helpers that fill item statement models and build barcode print lists. The two
 * LoadItemStatAsync overloads share one algorithm for two model types. Each gets rows from
 * GetItemStmt before any posting, replaces StatementList with them, and appends a "Total" row when
 * there are rows, then calls RefreshSummary. When a SynchronizationContext is present, that list
 * work is posted to it. DisplayCreateItemMenu streams the items for an ID and merges them into a
 * print list keyed by item Id, adding the sticker quantity to each.
 */
using Microsoft.VisualBasic;
using ZendeRix.Constants;
using ZendeRix.Controllers;
using ZendeRix.Enums;
using ZendeRix.Models.BarcodeModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using TablesItem = ZendeRix.Models.Sealed.TablesItem;

namespace ZendeRix.cs
{
    public static partial  class PelbeVanItemHelper
    {

        /// <summary>
        /// The returned task completes or faults through the TaskCompletionSource only after the
        /// list has been rebuilt and RefreshSummary has run. With a context present, it can be
        /// awaited until the posted callback runs.
        /// </summary>
        public static Task LoadItemStatAsync(this ItemStatementModel _ItemStat, Items items, DateTime FromDate, DateTime ToDate)
        {
            // Continuations of the returned task may run inline inside SetResult or SetException,
            // because the source is created without RunContinuationsAsynchronously.
            var tcs = new TaskCompletionSource();
            var loaded = GetItemStmt(items, FromDate, ToDate);

            // Capture the synchronization context (e.g., the UI thread)
            var synchronizationContext = SynchronizationContext.Current;

            if (synchronizationContext != null)
            {
                // Post queues the callback and returns at once. Exceptions thrown inside it are
                // stored in the task instead of being raised on the context.
                synchronizationContext.Post(_ =>
                {
                    try
                    {
                        _ItemStat.StatementList.Clear();
                        foreach (var item in loaded)
                        {
                            _ItemStat.StatementList.Add(item);
                        }

                        // The total row is skipped when there are no rows. An empty statement then
                        // has no total, and Last() is never called on an empty list, where it
                        // would throw.
                        if (_ItemStat.StatementList.Count > 0)
                        {

                            // The total row takes Balance from the last real row and sums StockIn
                            // and StockOut over the rows already in the list. For example, rows
                            // with StockIn 10, 0, 5, StockOut 0, 3, 2 and a last Balance of 10
                            // give a total of StockIn 15, StockOut 5 and Balance 10.
                            _ItemStat.StatementList.Add(new StatementSingleItem()
                            {
                                RefId = "",
                                StatementName = "",
                                Location = "",
                                Balance = _ItemStat.StatementList.Last().Balance,
                                StatementDate = null,
                                StatementType = "Total",
                                StockIn = _ItemStat.StatementList.Sum(x => x.StockIn),
                                StockOut = _ItemStat.StatementList.Sum(x => x.StockOut)
                            });
                        }

                        // RefreshSummary is called only after the list is final, including any
                        // total row.
                        _ItemStat.RefreshSummary();
                        tcs.SetResult();
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                }, null);
            }
            else
            {
                // With no context, the same steps run inline on the calling thread, so the task is
                // already finished when it is returned.
                try
                {
                    _ItemStat.StatementList.Clear();
                    foreach (var item in loaded)
                    {
                        _ItemStat.StatementList.Add(item);
                    }
                    if (_ItemStat.StatementList.Count > 0)
                    {
                        _ItemStat.StatementList.Add(new StatementSingleItem()
                        {
                            RefId = "",
                            StatementName = "",
                            Location = "",
                            Balance = _ItemStat.StatementList.Last().Balance,
                            StatementDate = null,
                            StatementType = "Total",
                            StockIn = _ItemStat.StatementList.Sum(x => x.StockIn),
                            StockOut = _ItemStat.StatementList.Sum(x => x.StockOut)
                        });
                    }
                    _ItemStat.RefreshSummary();
                    tcs.SetResult();
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }

            return tcs.Task;
        }

        /// <summary>
        /// Same steps as the overload above, but for the SalesModel types. A change to one overload
        /// should be made in both.
        /// </summary>
        public static Task LoadItemStatAsync(this SalesModel.ItemStatementModel _ItemStat, Items items, DateTime FromDate, DateTime ToDate)
        {
            var tcs = new TaskCompletionSource();
            var loaded = GetItemStmt(items, FromDate, ToDate);

            // Capture the synchronization context (e.g., the UI thread)
            var synchronizationContext = SynchronizationContext.Current;

            if (synchronizationContext != null)
            {
                synchronizationContext.Post(_ =>
                {
                    try
                    {
                        _ItemStat.StatementList.Clear();
                        foreach (var item in loaded)
                        {
                            _ItemStat.StatementList.Add(item);
                        }

                        if (_ItemStat.StatementList.Count > 0)
                        {

                            _ItemStat.StatementList.Add(new SalesModel.StatementSingleItem()
                            {
                                RefId = "",
                                StatementName = "",
                                Location = "",
                                Balance = _ItemStat.StatementList.Last().Balance,
                                StatementDate = null,
                                StatementType = "Total",
                                StockIn = _ItemStat.StatementList.Sum(x => x.StockIn),
                                StockOut = _ItemStat.StatementList.Sum(x => x.StockOut)
                            });
                        }

                        _ItemStat.RefreshSummary();
                        tcs.SetResult();
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                }, null);
            }
            else
            {
                try
                {
                    _ItemStat.StatementList.Clear();
                    foreach (var item in loaded)
                    {
                        _ItemStat.StatementList.Add(item);
                    }
                    if (_ItemStat.StatementList.Count > 0)
                    {
                        _ItemStat.StatementList.Add(new SalesModel.StatementSingleItem()
                        {
                            RefId = "",
                            StatementName = "",
                            Location = "",
                            Balance = _ItemStat.StatementList.Last().Balance,
                            StatementDate = null,
                            StatementType = "Total",
                            StockIn = _ItemStat.StatementList.Sum(x => x.StockIn),
                            StockOut = _ItemStat.StatementList.Sum(x => x.StockOut)
                        });
                    }
                    _ItemStat.RefreshSummary();
                    tcs.SetResult();
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            }

            return tcs.Task;
        }

        /// <summary>
        /// Returns true if the stream yields at least one item for ID, and false if it yields none.
        /// Each yielded item raises the Qty of its entry in the list by strickerQty.
        /// </summary>
        public static async Task<bool> DisplayCreateItemMenu(this List<BarcodeSingle> ItemToPrint, string ID, ItemType _itemType, double strickerQty)
        {
            bool status = false;

            // The list is changed between awaits of the async stream, and List<T> is not
            // thread-safe, so it should not be touched elsewhere while this loop runs.
            await foreach (var item in PelbeVanGlobals._instance.accessItems.GetItems(ID))
            {

                // Entries are matched by Id with a linear search. Items that repeat an Id, whether
                // already listed or streamed more than once, add to one entry: an existing Qty of
                // 2 with strickerQty 3 becomes 5.
                var data = ItemToPrint.FirstOrDefault(x => x.ID == item.Id);
                if (data == null)
                {
                    data = await CreateBarcodeSingle(item, _itemType, strickerQty);
                    ItemToPrint.Add(data);
                }
                // A new entry gets strickerQty added on top of whatever Qty CreateBarcodeSingle
                // set.
                data.Qty += strickerQty;
                status = true;

            }
            return status;

        }
    }
}
