namespace ZendeRix.Models.ecwid
{
    /// <summary>The variant values of an item, to be grouped into Ecwid options.</summary>
    public class EcwidVariantTypeList
    {
        public List<EcwidVariantType> ecwidVariantType { get; set; } = new List<EcwidVariantType>();
    }
}
