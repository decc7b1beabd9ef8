namespace ZendeRix.cs
{
    /// <summary>
    /// One row of the online item queries over offlineitems joined to variants, every column as text
    /// (NULL reads as ""). Colour and size stay "" for the queries that do not select them; MRP is
    /// read only by the default load.
    /// </summary>
    public sealed class OnlineItemRow
    {
        public string UID { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string SellingPrice { get; set; } = "";
        public string BuyingPrice { get; set; } = "";
        public string MRP { get; set; } = "";
        public string Quantityin { get; set; } = "";
        public string Disc { get; set; } = "";
        public string VAT { get; set; } = "";
        public string code { get; set; } = "";
        public string verify { get; set; } = "";
        public string v { get; set; } = "";
        public string category_id { get; set; } = "";
        public string SubCat { get; set; } = "";
        public string Subsubcat { get; set; } = "";
        public string Colour { get; set; } = "";
        public string size { get; set; } = "";
        public string wooid { get; set; } = "";
        public string variantId { get; set; } = "";
        public string Stock { get; set; } = "";
    }
}
