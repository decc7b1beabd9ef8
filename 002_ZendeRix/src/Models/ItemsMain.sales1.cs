namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemsMain
        {
            /// <summary>
            /// The line discount as an amount (an online order's discount per line, beside Disc as a
            /// percentage); Woo/OrderVerify fills it from the shop's order line.
            /// </summary>
            public double DiscAmnt { get; set; }
        }
    }
}
