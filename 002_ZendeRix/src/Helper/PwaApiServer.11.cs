namespace ZendeRix.Helper
{
    public static partial class PwaApiServer
    {
        private sealed record ChildItem(string Code, string Name, double Price, double Tax, double Qty, string QtyIn, string Alias);

        public sealed class PayLaterEditLine
        {
            public double Qty;
            public double UnitPriceIncTax;
            public bool Existing;
            public string Uid = "";
            public string Code = "";
            public string Name = "";
            public string Notes = "";
        }

        private sealed record KioskIdentity(string ActorId, string Name, string Mode, string TableRef, int BranchId = 1)
        {
            public bool IsTable => Mode == KioskModeTable && TableRef.Length > 0;

            /// <summary>
            /// Text before the first colon, or all of TableRef when it has none.
            /// </summary>
            public string Floor => TableRef.Split(':')[0];

            /// <summary>
            /// Splits at the first colon only, so "A:12:3" gives "12:3"; without a colon, index 1
            /// throws.
            /// </summary>
            public string TableId => TableRef.Split(':', 2)[1];
        }

        private sealed record KioskCallView(string Id, string Label, string State, string At, string ActedBy);
    }
}
