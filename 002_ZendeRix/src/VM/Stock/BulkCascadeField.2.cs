/*
 * Names six fields, QuantityIn through Vat, with implicit values 0 to 5.
 */
namespace ZendeRix.VM.Stock
{
    public enum BulkCascadeField
    {
        QuantityIn,
        Supplier,
        Category,
        MainCategory,
        SubCategory,
        Vat
    }
}
