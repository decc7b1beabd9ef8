using System.Collections.Generic;

namespace ZendeRix.Models.ClearTax
{
    /// <summary>
    /// The HSN/SAC code search of ClearTax (ZendeRixHelper.RestPostClearTaxHsnSearch): the codes
    /// found for a product description, with their GST rate. Property names are the service's JSON names.
    /// </summary>
    public class HsnModel
    {
        public class HsnModelResponse
        {
            public List<Hit> resultsList { get; set; } = new();
        }

        public class Hit
        {
            public string product_hsn_code { get; set; } = "";

            /// <summary>The GST rate as the service writes it, e.g. "18%".</summary>
            public string product_rate { get; set; } = "";

            public bool IsIndian { get; set; }
            public string product_description { get; set; } = "";
        }
    }
}
