using System;
using System.Linq;

namespace ZendeRix.cs
{
    /// <summary>
    /// How a cheque's status (acctransaction moredetails CheqStatus) counts in the ledgers: a rejected
    /// cheque counts nowhere, an uncleared one (Issued or Deposited, as the cheque report calls it)
    /// is a forecast until it clears. Non-cheque lines and future-dated lines follow their date.
    /// </summary>
    public static class ChequeStatusRules
    {
        /// <summary>Statuses of a cheque that did not pay: it adds to neither current nor forecast totals.</summary>
        public static readonly string[] ExcludedStatuses = { "Rejected", "Bounced", "Returned", "Cancelled" };

        /// <summary>Statuses of a cheque that has not cleared yet.</summary>
        public static readonly string[] ForecastStatuses = { "Issued", "Deposited" };

        public static bool IsExcluded(string? status)
            => !string.IsNullOrWhiteSpace(status)
               && ExcludedStatuses.Any(s => string.Equals(s, status.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>True for an uncleared cheque; an empty status is not a forecast.</summary>
        public static bool IsForecast(string? status)
            => !string.IsNullOrWhiteSpace(status)
               && ForecastStatuses.Any(s => string.Equals(s, status.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A ledger line is a forecast when its effective date (cheque date for cheques) is after today,
        /// or when it is an uncleared cheque.
        /// </summary>
        public static bool IsForecastLine(string? ccc, string? status, DateTime effectiveDate, DateTime today)
        {
            if (effectiveDate.Date > today.Date) return true;
            bool isCheque = string.Equals(ccc, "Cheque", StringComparison.OrdinalIgnoreCase);
            return isCheque && IsForecast(status);
        }

        /// <summary>
        /// " AND ..." leaving out the rejected cheques of an acctransaction query; alias is the table
        /// alias ("" for none).
        /// </summary>
        public static string SqlExcludeRejectedPredicate(string alias)
        {
            string p = string.IsNullOrEmpty(alias) ? "" : alias + ".";
            string list = string.Join(",", ExcludedStatuses.Select(s => "'" + s + "'"));
            return $" AND NOT (COALESCE({p}`ccc`,'') = 'Cheque' AND COALESCE(JSON_UNQUOTE(JSON_EXTRACT({p}`moredetails`, '$.CheqStatus')),'') IN ({list}))";
        }
    }
}
