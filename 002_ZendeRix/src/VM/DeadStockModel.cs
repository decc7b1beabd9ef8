/*
 * Finds dead stock among detailed stock entries. For each item name and uid pair, it keeps only
 * the entries that still hold stock and whose latest stock-in date is the newest one in their
 * group. DeadStocks reloads LargeQuery, drops the cached result and notifies the two result lists.
 * ResultStockReport computes and caches the grouping, and ResultStockReportMainList narrows it to
 * the UID set on the object. The other properties are plain values that raise change events only
 * when the new value differs.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.VM
{
    public class DeadStockModel
    {
        public class DeadStockDatas : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            private string _StockDate = "";
            public string StockDate
            {
                get => _StockDate;
                set { if (_StockDate == value) { } else { _StockDate = value; OnPropertyChanged(); } }
            }
            private string _StocksellDate = "";
            public string StocksellDate
            {
                get => _StocksellDate;
                set { if (_StocksellDate == value) { } else { _StocksellDate = value; OnPropertyChanged(); } }
            }
            private string _itemname = "";
            public string Itemname
            {
                get => _itemname;
                set { if (_itemname == value) { } else { _itemname = value; OnPropertyChanged(); } }
            }
            private int _tqty;
            public int TQty
            {
                get => _tqty;
                set { if (_tqty == value) { } else { _tqty = value; OnPropertyChanged(); } }
            }
            private int _Bqty;
            public int BalanceQty
            {
                get => _Bqty;
                set { if (_Bqty == value) { } else { _Bqty = value; OnPropertyChanged(); } }
            }
            private double _Amount;
            public double Amount
            {
                get => _Amount;
                set { if (_Amount == value) { } else { _Amount = value; OnPropertyChanged(); } }
            }
            private string _uid = "";
            public string UID
            {
                get => _uid;
                set { if (_uid == value) { } else { _uid = value; OnPropertyChanged(); } }
            }

            /// <summary>
            /// The result is computed on the first read and cached. The cache is cleared when
            /// LargeQuery is replaced or reloaded through DeadStocks.
            /// </summary>
            IList<LargeQueryModel.StockGrouped> _catchResult;
            /// <summary>
            /// Entries are grouped by the selected item's name together with uidx. A null
            /// SelectedItem gives a null name, so such entries share one group per uidx.
            /// </summary>
            public IList<LargeQueryModel.StockGrouped> ResultStockReport
            {
                get
                {
                    if (_catchResult != null) return _catchResult;
                    var grouped = LargeQuery.StockReport
                        .GroupBy(s => new { s.SelectedItem?.Name, s.uidx })
                        .Select(g =>
                        {
                            // This is the newest date with StockIn above zero across every entry
                            // of the group, or DateTime.MinValue when none has one; for example,
                            // batches last stocked on day 5 and day 9 give day 9.
                            var maxStockInDate = g.SelectMany(x => x.history ?? new List<LargeQueryModel.StockSingle>())
                            .Where(h => h.StockIn > 0)
                            .Select(h => h._date)
                            .DefaultIfEmpty(DateTime.MinValue)
                            .Max();

                            return g.Where(x =>
                            {
                                if (x.stock <= 0) return false;
                                // An entry with null history yields null here, which never equals
                                // the group date, so that entry is dropped. An entry with history
                                // but no stock-in yields MinValue, and it is kept only when no
                                // entry in the group has a stock-in.
                                var latestInHistory = x.history?.Where(h => h.StockIn > 0).Select(h => h._date).DefaultIfEmpty(DateTime.MinValue).Max();
                                return latestInHistory == maxStockInDate;
                            }).ToList();
                        })
                        .Where(x => x.Any())
                        .SelectMany(x => x)
                        .ToList();
                    _catchResult = grouped;
                    return _catchResult;
                }
            }
            private LargeQueryModel _largeQuery;
            public LargeQueryModel LargeQuery
            {
                get => _largeQuery ?? (_largeQuery = new LargeQueryModel());
                set
                {
                    if (_largeQuery == value) return;
                    _largeQuery = value;
                    _catchResult = null;
                    OnPropertyChanged(nameof(LargeQuery));
                }
            }
            public IEnumerable<LargeQueryModel.StockGrouped> ResultStockReportMainList
            {
                get
                {
                    IEnumerable<LargeQueryModel.StockGrouped> stockList = ResultStockReport;
                    if (!string.IsNullOrEmpty(this.UID))
                        stockList = stockList.Where(s => s.uidx == this.UID);
                    return stockList.ToList();
                }
            }
            public async void DeadStocks()
            {
                // The cache is cleared only after the load completes, so reads made during the
                // await still return the earlier result.
                await LargeQuery.LoadDetailedStock(null, null, "", "", true);
                _catchResult = null;
                OnPropertyChanged(nameof(ResultStockReport));
                OnPropertyChanged(nameof(ResultStockReportMainList));
                // The final list is serialized and shown through the debug message box after every
                // reload.
                MessageBox2.GetService().Debug(JsonConvert.SerializeObject(ResultStockReportMainList, ZendeRixHelper.JsonSettings));
            }
        }
    }
}
