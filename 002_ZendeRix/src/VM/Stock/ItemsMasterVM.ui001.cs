namespace ZendeRix.VM.Stock
{
    public partial class ItemsMasterVM
    {
        /// <summary>Moves focus to the barcode box of the item master view (the view sets it).</summary>
        public Action BarcodeFocus { get; set; }
    }
}
