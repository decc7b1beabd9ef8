using System;
using System.Linq;

namespace ZendeRix.Models
{
    /// <summary>
    /// Holds one stock lookup request; the three stock values at the bottom carry the result back.
    /// </summary>
    public class ItemStockCheckMd
    {

        /// <summary>
        /// This id is used to track the row in UI. with this we can track the row changes in UI. New id is created and we can search and replace.
        /// </summary>
        public string uniqueId { get; set; } = Guid.NewGuid().ToString("N");




        /// <summary>
        /// For Unit conversion ability
        /// </summary>
        public Double convert { get; set; } = 1;





        public ItemStockCheckMd(string _uid)
        {

            // Location, batch and variant stay null when not given here.
            uid = _uid;


        }

        public ItemStockCheckMd(string _uid, bool _stockSum)
        {

            uid = _uid;
            ShowStockSum = _stockSum;


        }


        public ItemStockCheckMd(string _uid, string _locationId)
        {

            uid = _uid;

            //** Important: Do not remove this, this is here for compatibility only for api calls from old versions
            if (!string.IsNullOrEmpty(_locationId) && !_locationId.StartsWith("LC_"))
            {
                // Only non-empty ids without the prefix change: "12" becomes "LC_12", while
                // "LC_12" stays as it is. The check is case-sensitive.
                _locationId = $"LC_{_locationId}";
            }


            locationId = _locationId;

        }




        public ItemStockCheckMd(string _uid, string _locationId, bool _stockSum)
        {

            uid = _uid;
            //** Important: Do not remove this, this is here for compatibility only for api calls from old versions
            if (!string.IsNullOrEmpty(_locationId) && !_locationId.StartsWith("LC_"))
            {
                _locationId = $"LC_{_locationId}";
            }


            locationId = _locationId;
            ShowStockSum = _stockSum;
        }




        public ItemStockCheckMd(string _uid, string _locationId, string _batchNo, int? _variantId)
        {

            uid = _uid;
            //** Important: Do not remove this, this is here for compatibility only for api calls from old versions
            if (!string.IsNullOrEmpty(_locationId) && !_locationId.StartsWith("LC_"))
            {
                _locationId = $"LC_{_locationId}";
            }


            locationId = _locationId;
            batchNo = _batchNo;
            // Both null and 0 become an empty string, so zero means no variant; 5 becomes "5".
            variantId = (_variantId != null && _variantId.HasValue && _variantId != 0) ? _variantId.Value.ToString() : "";

        }



        public ItemStockCheckMd(string _uid, string _locationId, string _batchNo, string _variantId)
        {

            uid = _uid;
            //** Important: Do not remove this, this is here for compatibility only for api calls from old versions
            if (!string.IsNullOrEmpty(_locationId) && !_locationId.StartsWith("LC_"))
            {
                _locationId = $"LC_{_locationId}";
            }


            locationId = _locationId;
            batchNo = _batchNo;
            // Unlike the int overload, the variant is stored as given, so "0" stays "0" and is not
            // blanked.
            variantId = _variantId;

        }





        /// <summary>
        /// Sometimes some details are not provided in UI. Then the uid is used speerately for stock check
        /// </summary>
        public string uid { get; }




        public string locationId { get; set; }


        public string batchNo { get; set; }
        public string variantId { get; set; }


        public bool ShowStockSum { get; set; }


        /// <summary>
        /// Stock is set on its own; nothing here keeps it equal to StockIn minus StockOut.
        /// </summary>
        public Double StockIn { get; set; }
        public Double StockOut { get; set; }
        public Double Stock { get; set; }








    }
}
