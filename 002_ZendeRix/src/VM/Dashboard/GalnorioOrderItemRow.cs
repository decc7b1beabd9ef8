using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// One item of an incoming Galnorio order, with the PelbeVan item it maps to. The order can be
    /// accepted only when every row is linked.
    /// </summary>
    public partial class GalnorioOrderItemRow : ObservableObject
    {
        public string Name { get; set; } = "";
        public double Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
        /// <summary>Galnorio product id of the ordered item.</summary>
        public string ProductId { get; set; } = "";

        [ObservableProperty] private string _pelbeVanItemUid = "";
        [ObservableProperty] private string _pelbeVanItemName = "";
        [ObservableProperty] private bool _isLinked;

        /// <summary>Called when the row's link changes, so the order recounts its unlinked items.</summary>
        public Action? LinkedChanged { get; set; }

        partial void OnIsLinkedChanged(bool value) => LinkedChanged?.Invoke();
    }
}
