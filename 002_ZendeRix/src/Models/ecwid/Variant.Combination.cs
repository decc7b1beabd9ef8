namespace ZendeRix.Models.ecwid
{
    /// <summary>An Ecwid product combination (variant) as it is created or updated: <see cref="variant.Variant"/>.</summary>
    public class Variant : variant.Variant
    {
    }
}
