namespace ZendeRix.Models.Sealed;

/// <summary>
/// A variant row as read from `variantstype` or from an `itemvariant` Variants list (Type, Name,
/// Price, Qty, each as text).
/// </summary>
public class VariantTypeRow : ZendeRix.Models.VariantType
{
}
