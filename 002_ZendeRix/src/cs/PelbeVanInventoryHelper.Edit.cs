using ZendeRix.VM.Purchase;

namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        /// <summary>The purchase screen an instance of the helper loads saved documents into (GetinventoryforEdit).</summary>
        private readonly InventoryVM _vm;

        public PelbeVanInventoryHelper(InventoryVM vm)
        {
            _vm = vm;
        }
    }
}
