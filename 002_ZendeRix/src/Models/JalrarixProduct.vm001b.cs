namespace ZendeRix.Models;

public partial class JalrarixProduct
{
    /// <summary>The id of the product's brand (a JalrarixBrand.Id; "" when it has none).</summary>
    public string BrandId { get; set; } = "";

    /// <summary>True for a gift box (the website's giftboxes listing), false for a plain product.</summary>
    public bool IsGiftbox { get; set; }
}
