namespace ZendeRix.cs
{
    /// <summary>One ingredient row of `production` joined to its item (read by the pre-production moredetails update).</summary>
    public class ProductionItemRow
    {
        public string? IngredientId { get; set; }
        public string? PrdId { get; set; }
        public string? IngredientQty { get; set; }
        public string? Name { get; set; }
        public string? BuyingPrice { get; set; }
        public string? SellingPrice { get; set; }
        public string? VAT { get; set; }
    }
}
