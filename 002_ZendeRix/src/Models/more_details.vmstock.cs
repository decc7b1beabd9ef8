using Newtonsoft.Json.Linq;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>
        /// The selling, barcode, web and print details the item master's SaveItems keeps in the
        /// item's moredetails. Empty values are left out of the stored JSON.
        /// </summary>
        public partial class more_details
        {
            /// <summary>The system code of the item, matched by the stock-audit scan; empty unless stored.</summary>
            public string? SystemCode { get; set; }
            public bool ShouldSerializeSystemCode() => !string.IsNullOrEmpty(SystemCode);

            /// <summary>Wholesale selling price.</summary>
            public double WholeSellingPrice { get; set; }
            public bool ShouldSerializeWholeSellingPrice() => WholeSellingPrice != 0;

            /// <summary>Sales rate (the rate quoted for sales).</summary>
            public double SalesRate { get; set; }
            public bool ShouldSerializeSalesRate() => SalesRate != 0;

            /// <summary>What the item's barcode label prints.</summary>
            public BarCodeDetailsMd BarCodeDetails { get; set; } = new();
            public bool ShouldSerializeBarCodeDetails() => BarCodeDetails != null && BarCodeDetails.PrintPrice != 0;

            /// <summary>Free-form product details (name/value pairs).</summary>
            public JObject ProductDetails { get; set; } = new();
            public bool ShouldSerializeProductDetails() => ProductDetails != null && ProductDetails.HasValues;

            /// <summary>The item's web page details.</summary>
            public WebDetailsMd WebDetails { get; set; } = new();
            public bool ShouldSerializeWebDetails() => WebDetails != null && (!string.IsNullOrEmpty(WebDetails.MetaRobots) || !string.IsNullOrEmpty(WebDetails.MetaDescription));

            /// <summary>The print templates of the item with the copies each prints.</summary>
            public List<PrintingTemplateCopies> ListOfPrintingTemplates { get; set; } = new();
            public bool ShouldSerializeListOfPrintingTemplates() => ListOfPrintingTemplates != null && ListOfPrintingTemplates.Count > 0;

            /// <summary>The composite (pack) units the item is also sold in.</summary>
            public List<ComposteUnit> composte { get; set; } = new();
            public bool ShouldSerializecomposte() => composte != null && composte.Count > 0;
        }

        public class BarCodeDetailsMd
        {
            /// <summary>The price printed on the label.</summary>
            public double PrintPrice { get; set; }
        }

        public class WebDetailsMd
        {
            /// <summary>The robots meta value ("index", "noindex" ...); anything else is stored empty.</summary>
            public string MetaRobots { get; set; } = "";
            public string MetaDescription { get; set; } = "";
        }

        public class PrintingTemplateCopies
        {
            /// <summary>Copies printed; must be above 0.</summary>
            public int NumberOfPrint { get; set; } = 1;
        }

        public class ComposteUnit
        {
            /// <summary>The pack unit and its conversion from the item's unit.</summary>
            public UoMValue Unit { get; set; } = new();
        }
    }
}
