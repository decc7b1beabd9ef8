/*
 * Plain data holder for one payment line: an amount, credit and debit account ids and text fields,
 * with every string defaulting to empty rather than null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZendeRix.Models
{
    public class InvPayLoop
    {
        public double Amount { get; set; }

        public string AccountCr { get; set; } = string.Empty;
        public string AccountDr { get; set; } = string.Empty;
        public string ccc { get; set; } = string.Empty;
        public string Particular { get; set; } = string.Empty;
        /// <summary>
        /// Dates are kept as text, and nothing here checks their format.
        /// </summary>
        public string ChequeDate { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string PelbevanRef { get; set; } = string.Empty;
        public string MoreDetails { get; set; } = string.Empty;
        public string TrxDate { get; set; } = string.Empty;
    }

}
