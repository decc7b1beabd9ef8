/*
 * Copies cheque details such as cheque number, transaction number, mode, status and remark from
 * `acctransaction` ledger rows back onto an invoice or PayLater payment model.
 * SyncInvPaymentFromLedgerAsync loads the cheque rows for a document reference, then matches
 * either the single bank payment or each Bank cheque part of a split payment to a ledger row.
 * Matching goes by bank account first, then amount within 0.02, then cheque number. In a split
 * payment each matched row is taken out of the pool, so no two parts get the same row.
 */
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs;

// Brings invoice / PayLater cheque–bank lines into sync with accounting `acctransaction`
// rows (BankAccountId + Amount identify the right line; `moredetails` holds cheque meta).
internal static class ChequeLedgerSyncHelper
{
    // Cheque lines, including Bank rows tagged with Mode 'Cheque' in `moredetails`.
    private const string ChequeLineSqlFilter =
        "(`ccc`='Cheque' OR (`ccc`='Bank' AND JSON_VALID(`moredetails`) " +
        "AND COALESCE(NULLIF(TRIM(`moredetails`->>'$.Mode'),''),'')='Cheque'))";

    /// <summary>
    /// bankOnCreditSide chooses which account column holds the bank, AccountCr or AccountDr; a null
    /// payment, a blank reference or no cheque rows leave pay as it is.
    /// </summary>
    internal static async Task SyncInvPaymentFromLedgerAsync(InvPaymentModel pay,
        string documentRef, bool bankOnCreditSide)
    {
        if (pay == null || string.IsNullOrWhiteSpace(documentRef)) return;

        string bankColumn = bankOnCreditSide ? "AccountCr" : "AccountDr";
        var rows = await LoadChequeLedgerRowsAsync(documentRef, bankColumn).ConfigureAwait(false);
        if (rows.Count == 0) return;

        // A single bank payment uses only its own bank, amount and cheque number, and split parts
        // are then skipped.
        if (pay.XBank)
        {
            var match = PickMatchingChequeLedgerRow(rows, pay.BankId, pay.BankPay, pay.ChequeNumber);
            if (match != null) ApplyAccMoreToInvPayment(pay, match.More);
            return;
        }

        if (!pay.XPart) return;

        // A working list, so rows matched by earlier parts can be removed and identical parts map
        // to different ledger rows.
        var pool = rows.ToList();
        foreach (var item in pay.addPay)
        {
            // Only parts whose ccc is Bank and whose method is Cheque, in any letter case, are
            // matched.
            if (item.ccc != "Bank") continue;
            if (!string.Equals(item.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                continue;

            var match = PickMatchingChequeLedgerRow(pool, item.bankId, item.amt, item.chequeNumber);
            if (match == null) continue;

            pool.Remove(match);
            ApplyAccMoreToAdditionalPayment(item, match.More);
        }
    }

    private static async Task<List<ChequeLedgerRow>> LoadChequeLedgerRowsAsync(
        string documentRef, string bankColumn)
    {
        var rows = new List<ChequeLedgerRow>();
        if (string.IsNullOrWhiteSpace(documentRef)) return rows;
        // The column name is put straight into the SQL, so only these two names are accepted and
        // any other gives an empty list.
        if (bankColumn != "AccountCr" && bankColumn != "AccountDr") return rows;

        string refEsc = PelbeVanDb.MEs(documentRef);
        string qry =
            $"SELECT `{bankColumn}`, `Amount`, `moredetails` FROM `acctransaction` " +
            $"WHERE `Reference`='{refEsc}' AND `Amount`!=0 AND COALESCE(`PelbevanRef`,'')<>'Disable' " +
            $"AND {ChequeLineSqlFilter}";

        await foreach (var row in PelbeVanDb.MySQLStreamAsync(qry,
            r => MapChequeLedgerRow(r, bankColumn)))
        {
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Reads columns by position in the SELECT order: bank account, amount, moredetails; NULLs
    /// become "", 0 or empty details.
    /// </summary>
    private static ChequeLedgerRow MapChequeLedgerRow(MySqlDataReader r, string bankColumn)
    {
        string bankAccountId = r.IsDBNull(0) ? string.Empty : r.GetString(0);
        double amount = r.IsDBNull(1) ? 0d : r.GetDouble(1);
        string? json = r.IsDBNull(2) ? null : r.GetString(2);
        AccTransMoreDetails more = !ZendeRixHelper.IsValidJson(json)
            ? new AccTransMoreDetails()
            : JsonConvert.DeserializeObject<AccTransMoreDetails>(json, ZendeRixHelper.JsonSettings)
              ?? new AccTransMoreDetails();

        return new ChequeLedgerRow(bankAccountId, amount, more);
    }

    private static ChequeLedgerRow? PickMatchingChequeLedgerRow(
        IReadOnlyList<ChequeLedgerRow> rows, string bankAccountId,
        double expectedAmt, string chequeNumber)
    {
        if (rows.Count == 0 || string.IsNullOrWhiteSpace(bankAccountId)) return null;

        string bankTrim = bankAccountId.Trim();
        var sameBank = rows
            .Where(r => string.Equals(r.BankAccountId.Trim(), bankTrim, StringComparison.Ordinal))
            .ToList();
        if (sameBank.Count == 0) return null;

        var amtMatches = sameBank
            .Where(r => AmountApproximatelyEqual(r.Amount, expectedAmt))
            .ToList();
        // Amount matches are preferred, but with none the search falls back to all rows for the
        // same bank: for rows of 100 and 250 and an expected 250.01 the pool is just the 250 row,
        // while an expected 300 keeps both.
        var pool = amtMatches.Count > 0 ? amtMatches : sameBank;

        if (!string.IsNullOrWhiteSpace(chequeNumber))
        {
            string chqTrim = chequeNumber.Trim();
            var chqMatch = pool.FirstOrDefault(r =>
                string.Equals(r.More.ChequeNumb?.Trim(), chqTrim, StringComparison.Ordinal));
            if (chqMatch != null) return chqMatch;
        }

        // With no cheque number, or none that matches, the first row in the pool is used.
        return pool.FirstOrDefault();
    }

    private static void ApplyAccMoreToInvPayment(InvPaymentModel pay, AccTransMoreDetails more)
    {
        // Only non-blank ledger values overwrite the payment, but the remark is always replaced,
        // with "" when the ledger has none.
        if (!string.IsNullOrWhiteSpace(more.ChequeNumb)) pay.ChequeNumber = more.ChequeNumb;
        if (!string.IsNullOrWhiteSpace(more.TrxNumber)) pay.TrxNo = more.TrxNumber;
        if (!string.IsNullOrWhiteSpace(more.Mode)) pay.PaymentMethod = more.Mode;
        if (!string.IsNullOrWhiteSpace(more.CheqStatus)) pay.SelectedChequeStatus = more.CheqStatus;
        pay.ChequeRemark = more.chqremark ?? string.Empty;
    }

    private static void ApplyAccMoreToAdditionalPayment(AdditionalPayment item, AccTransMoreDetails more)
    {
        // Follows the same rules as ApplyAccMoreToInvPayment except that Mode is not copied onto a
        // part.
        if (!string.IsNullOrWhiteSpace(more.ChequeNumb)) item.chequeNumber = more.ChequeNumb;
        if (!string.IsNullOrWhiteSpace(more.TrxNumber)) item.trxNo = more.TrxNumber;
        if (!string.IsNullOrWhiteSpace(more.CheqStatus)) item.chequeStatus = more.CheqStatus;
        item.bankRemarks = more.chqremark ?? string.Empty;
    }

    /// <summary>
    /// The gap must be strictly below 0.02: 100 and 100.01 match, while 100 and 100.05 do not.
    /// </summary>
    internal static bool AmountApproximatelyEqual(double a, double b) => Math.Abs(a - b) < 0.02;

    private sealed class ChequeLedgerRow
    {
        public ChequeLedgerRow(string bankAccountId, double amount, AccTransMoreDetails more)
        {
            BankAccountId = bankAccountId;
            Amount = amount;
            More = more;
        }

        public string BankAccountId { get; }
        public double Amount { get; }
        public AccTransMoreDetails More { get; }
    }
}
