namespace ZendeRix.Models
{
    public partial class SupplierModel
    {
        /// <summary>
        /// One supplier as a row of the supplier list's Excel export (001 ViewModel/SRM/Supplier):
        /// the columns in the order the sheet shows them.
        /// </summary>
        public class Supplier_ExelModel
        {
            public string Id { get; set; } = "";
            public string Supplier { get; set; } = "";
            public string ShopName { get; set; } = "";
            public string ShopAddress { get; set; } = "";
            public string SupplierMob { get; set; } = "";
            public string SupplierEmail { get; set; } = "";
            public string GST { get; set; } = "";
            public string Opening { get; set; } = "";
            public string detail { get; set; } = "";
            public string AccStatus { get; set; } = "";
        }
    }
}
