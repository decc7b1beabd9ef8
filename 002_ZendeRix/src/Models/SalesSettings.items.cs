using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class SalesSettings
    {
        /// <summary>
        /// The item search keeps an item's main row next to its variant rows; off, a scan that
        /// finds variant rows shows those alone (cs/PelbeVanItemHelper.HideMainForVariantBatch).
        /// </summary>
        [ObservableProperty]
        public partial bool ShowMainWithVariant { get; set; }

        /// <summary>As <see cref="ShowMainWithVariant"/>, for batch rows.</summary>
        [ObservableProperty]
        public partial bool ShowMainWithBatch { get; set; }
    }
}
