using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel
    {
        /// <summary>
        /// One stock movement of an item (or variant) at a location: the quantity in and out, the
        /// opening, and the buying and selling value, with the document it comes from.
        /// </summary>
        public class StockSingle
        {
            public string UID { get; set; } = "";
            public string Name { get; set; } = "";
            public int VIdx { get; set; }
            public string VName { get; set; } = "";
            public string VCode { get; set; } = "";
            public string Loc { get; set; } = "";
            public string Loc_id { get; set; } = "";
            public DateTime _date { get; set; }
            public string InvNo { get; set; } = "";
            public string descri { get; set; } = "";
            public bool IsReturn { get; set; }
            /// <summary>The account and groups the movement is booked to.</summary>
            public string AccID { get; set; } = "";
            public string MainGroupID { get; set; } = "";
            public string SubGroupID { get; set; } = "";
            public string gid { get; set; } = "";
            public string sid { get; set; } = "";

            public double StockOpening { get; set; }
            public double StockIn { get; set; }
            public double StockOut { get; set; }
            public double BuyingTotal { get; set; }
            public double SellingTotal { get; set; }
            public double opening { get; set; }
            public double Debit { get; set; }
            public double Credit { get; set; }

            /// <summary>Opening plus in less out.</summary>
            [JsonIgnore] public double Stock => StockOpening + StockIn - StockOut;

            /// <summary>The buying cost per unit the report works out for the movement.</summary>
            public double AverageBuyingCost { get; set; }

            public StockSingle ShallowCopy() => (StockSingle)MemberwiseClone();
        }
    }
}
