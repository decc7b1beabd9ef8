namespace ZendeRix.Models
{
    /// <summary>One production ingredient row (product, ingredient, quantity) as read (text).</summary>
    public class PreProductionIngredientRow
    {
        public string? PrdId { get; set; }
        public string? IngredientId { get; set; }
        public string? IngredientQty { get; set; }
    }
}
