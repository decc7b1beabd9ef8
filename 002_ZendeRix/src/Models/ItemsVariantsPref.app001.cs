using System;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class ItemsVariantsPref
    {
        /// <summary>Set by the variant-types view (001 Inventoryx/UCItemVariantTypes): moves the focus to its variant type box.</summary>
        [JsonIgnore] public Action? VariantTypeFocus { get; set; }
    }
}
