using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// The codes of one multi-code variant of an item (same VIdx), offered for picking together.
    /// </summary>
    public sealed record MultiCodeVariantGroup(int VIdx, string VName, string VType, List<SelectableVariant> Variants)
    {
        /// <summary>"Size: Large", or just the name when the variant has no type.</summary>
        public string Title => string.IsNullOrWhiteSpace(VType) ? VName : VType + ": " + VName;
    }

    /// <summary>One search entry (code) of a multi-code variant with its pick state.</summary>
    public partial class SelectableVariant : ObservableObject
    {
        public SelectableVariant(ItemsSearchLibrary item)
        {
            Item = item;
        }

        public ItemsSearchLibrary Item { get; }

        [ObservableProperty] private bool _isSelected;
    }
}
