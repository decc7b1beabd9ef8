/*
 * A named variant type with an index and a list of its values; the list starts empty rather than
 * null.
 */
using System.ComponentModel;

namespace ZendeRix.Models;

public class CentralSyncVariantType
{
    [DefaultValue(0)] public int idx { get; set; }

    [DefaultValue("")] public string Type { get; set; } = "";

    public List<CentralSyncVariantValue> Values { get; set; } = new();
}
