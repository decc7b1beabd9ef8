namespace ZendeRix.VM.Stock;

/// <summary>
/// Which property on a grid row a toolbar dropdown's value is being applied to. Carries an enum
/// (not the tuple's display `Name` string) so it stays stable regardless of any future UI label
/// renaming.
/// </summary>
public enum BulkCascadeField {
    /// <summary>
    /// QuantityIn is 0, so an unset field targets quantity.
    /// </summary>
    QuantityIn,
    Supplier,
    Category,
    MainCategory,
    SubCategory,
    Vat
}
