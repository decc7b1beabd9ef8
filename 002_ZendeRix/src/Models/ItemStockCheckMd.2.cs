/*
 * Describes one stock lookup for an item. The constructors fix the key: the item uid, plus an
 * optional location, batch and variant, and whether a stock sum is wanted. The StockIn, StockOut
 * and Stock properties carry the figures back once they are filled in. Every constructor that
 * takes a location id gives it an "LC_" prefix, unless the id already has one or is null or empty.
 */
using System;
using ZendeRix.cs;
using ZendeRix.Models;


namespace ZendeRix.Models
{
    public class ItemStockCheckMd
    {
        /// <summary>
        /// Each instance gets a fresh GUID, written as 32 hex digits without hyphens.
        /// </summary>
        public string uniqueId { get; set; } = Guid.NewGuid().ToString("N");
        public double convert { get; set;} =1;
        public ItemStockCheckMd(string _uid)
        {
            uid=_uid;
        }
        public ItemStockCheckMd(string _uid , bool _stockSum)
        {
            uid=_uid;
            ShowStockSum = _stockSum;
        }
		public ItemStockCheckMd(string _uid,string _locationId)
        {
            uid = _uid;
            if (!string.IsNullOrEmpty(_locationId))
            {
                // For example "12" becomes "LC_12" while "LC_12" stays as is; the check is
                // case-sensitive, so "lc_12" becomes "LC_lc_12".
                if (!_locationId.StartsWith("LC_"))
                    _locationId = "LC_" + _locationId;
            }
            locationId = _locationId;
        }
		public ItemStockCheckMd(string _uid, string _locationId, bool _stockSum)
        {
            uid = _uid;
            if (!string.IsNullOrEmpty(_locationId))
            {
                if (!_locationId.StartsWith("LC_"))
                    _locationId = "LC_" + _locationId;
            }
            locationId = _locationId;
            ShowStockSum = _stockSum;
        }
        public ItemStockCheckMd(string _uid,string _locationId,string _batchNo,int? _variantId)
        {
            uid = _uid;
            if (!string.IsNullOrEmpty(_locationId))
            {
                if (!_locationId.StartsWith("LC_"))
                    _locationId = "LC_" + _locationId;
            }
            locationId = _locationId;
            batchNo = _batchNo;
            // A null or zero variant becomes an empty string, so 7 gives "7" and 0 gives ""; the
            // string overload below stores its value unchanged.
            variantId = _variantId.HasValue&&_variantId.Value!=0?_variantId.ToString():"";
        }
        public ItemStockCheckMd(string _uid, string _locationId, string _batchNo, string _variantId)
        {
            uid = _uid;
            if (!string.IsNullOrEmpty(_locationId))
            {
                if (!_locationId.StartsWith("LC_"))
                    _locationId = "LC_" + _locationId;
            }
            locationId = _locationId;
            batchNo = _batchNo;
            variantId = _variantId;
        }

        /// <summary>
        /// This is get-only, so the item uid can be set only through a constructor.
        /// </summary>
        public string uid { get; }
        public string locationId { get; set; }
        public string batchNo { get; set; }
        public string variantId { get; set; }
        public bool ShowStockSum { get; set; }
        public double StockIn { get; set; }
        public double StockOut { get; set; }
        public double Stock { get; set; }
    }
}
