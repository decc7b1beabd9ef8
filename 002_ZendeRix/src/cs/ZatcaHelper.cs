using ZendeRix.Models.SalesModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// ZATCA (Saudi e-invoicing) support. This part works out the amounts a bill is reported with,
    /// so that the VAT stored with each sales line is the one the e-invoice carries.
    /// </summary>
    public static partial class ZatcaHelper
    {
        /// <summary>
        /// The bill's amounts as the e-invoice reports them, one entry per line of the bill's Data
        /// (same order): whether the line goes into the e-invoice and its VAT.
        /// Amounts are positive; the caller gives them the line's sign.
        /// </summary>
        public sealed class ZatcaAmounts
        {
            public bool[] Included { get; init; } = Array.Empty<bool>();
            /// <summary>The line's VAT: its net amount (after discount) rounded to 2 places, times the rate, rounded to 2 places.</summary>
            public decimal[] StoredTax { get; init; } = Array.Empty<decimal>();
        }

        /// <summary>
        /// Works out the e-invoice amounts of <paramref name="invoice"/>. A line with no quantity is
        /// not reported. The VAT of a line is taken on its net amount rounded to 2 places and
        /// rounded to 2 places itself (halves away from zero), which is how the e-invoice states it.
        /// </summary>
        public static ZatcaAmounts ComputeZatcaAmounts(InvoiceMainDatas invoice)
        {
            var lines = invoice?.Data?.ToList() ?? new List<InvoiceData>();
            var included = new bool[lines.Count];
            var tax = new decimal[lines.Count];
            for (int i = 0; i < lines.Count; i++)
            {
                var d = lines[i];
                included[i] = d != null && d.qty != 0;
                if (!included[i]) continue;
                decimal net = Math.Round(Math.Abs((decimal)d.TaxableAmt), 2, MidpointRounding.AwayFromZero);
                tax[i] = Math.Round(net * (decimal)d.Tax / 100m, 2, MidpointRounding.AwayFromZero);
            }
            return new ZatcaAmounts
            {
                Included = included,
                StoredTax = tax
            };
        }
    }
}
