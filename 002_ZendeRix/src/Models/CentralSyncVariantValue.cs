/*
 * One variant value, which can hold further values in SubValues, so values form a tree of any
 * depth.
 */
using System.ComponentModel;

namespace ZendeRix.Models;

public class CentralSyncVariantValue
{
    [DefaultValue(0)] public int idx { get; set; }

    [DefaultValue("")] public string Name { get; set; } = "";

    /// <summary>
    /// HasCode starts true, unlike the other flag, and its attribute matches that.
    /// </summary>
    [DefaultValue(true)] public bool HasCode { get; set; } = true;

    [DefaultValue(false)] public bool Unique { get; set; }

    public List<CentralSyncVariantValue> SubValues { get; set; } = new();
}
