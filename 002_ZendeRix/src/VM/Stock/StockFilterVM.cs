/*
 * Small view-facing types for stock filtering: an immutable key and text record, a flow card whose
 * values are fixed at construction, and a filter slot. On the slot, only the pinned flag has a
 * public setter, so it is the one property that raises change notifications to bindings.
 */
using System.ComponentModel;

namespace ZendeRix.VM.Stock
{
    public sealed record StockFilterChip(string Key, string Text);

    public sealed class StockFlowCard
    {
        public string Label { get; init; } = "";
        public double Qty { get; init; }
        public string Share { get; init; } = "";
        public string Detail { get; init; } = "";
        public bool IsIn { get; init; }
        /// <summary>
        /// True only when Detail is non-empty; Detail starts as an empty string, so a card built
        /// without one reports false.
        /// </summary>
        public bool HasDetail => Detail.Length > 0;
    }

    public sealed class StockFilterSlot : INotifyPropertyChanged
    {
        private bool _isPinned;
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        public string Group { get; init; } = "";
        public bool IsPinned
        {
            get => _isPinned;
            set
            {
                // An unchanged value raises no event, so setting the same value twice notifies
                // only once.
                if (_isPinned == value) return;
                _isPinned = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPinned)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
