using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemsSearchLibrary
        {
            /// <summary>
            /// A variant entry's price with the item's VAT: the variant's own price, or the item's
            /// selling price when the variant has none (as billing takes it).
            /// </summary>
            public double VariantPriceWithTax => Item == null ? 0
                : ZendeRixHelper.TaxCalc(Variant != null && Variant.VPrice > 0 ? Variant.VPrice : Item.SellingPrice, Item.VAT, isIndividual: true);
        }
    }
}
