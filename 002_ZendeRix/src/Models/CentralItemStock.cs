/*
 * Stock records for central database sync. CentralItemStock extends a stock row with a list of
 * per-location rows and totals their actual stock.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ZendeRix.Models
{
    public class ItemStock
    {
        public string uid { get; set; } = string.Empty;
        public double Stock { get; set; }
    }
    public class CentralItemStock : StockAvailableModel
    {
        public string id { get; set; } = string.Empty;  //for Central Database sync
        [DefaultValue(0d)]
        public List<StockAvailableModel> stockAvailableList { get; set; } = [];
        /// <summary>
        /// Sums each row's in minus out. An empty list gives 0.
        /// </summary>
        public double? StockActualTotal => stockAvailableList.Sum(x => x.StockActual);
    }
}
