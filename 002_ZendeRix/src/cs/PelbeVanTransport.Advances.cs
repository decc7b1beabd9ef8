using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.cs;

// =============================================================================
// Cash advances on a trip: to the trip's staff driver, or to a hired vehicle's
// owner. Each advance is a Payment voucher in the books, tagged with the trip,
// the kind and the mode in its details.
//
// A driver's sheet on a trip is squared with a Receipt (he pays the rest back)
// or a Payment (he is paid what he spent beyond the advances).
//
// Owner advances are claimed by the owner settlement and can be released back
// to their trips.
// =============================================================================

/// <summary>One advance, as the advances list shows it.</summary>
public sealed class TripAdvance
{
    public long   Id          { get; set; }
    public DateTime Date      { get; set; }
    public string TripNo      { get; set; } = "";
    /// <summary>
    /// Matches the kind constants in PelbeVanTransportAdvances. KindText shows any other value as
    /// it is stored.
    /// </summary>
    public string Kind        { get; set; } = "";       // Driver | Owner | DriverReturn | DriverPay
    public string PayeeId     { get; set; } = "";
    public string PayeeName   { get; set; } = "";
    public string PaidFromId  { get; set; } = "";
    public string PaidFromName{ get; set; } = "";
    public double Amount      { get; set; }
    public string Mode        { get; set; } = "Cash";   // Cash | Bank | Diesel
    public string EntryNo     { get; set; } = "";
    public string VoucherType { get; set; } = "Payment";
    public string SettlementNo{ get; set; } = "";
    public string Notes       { get; set; } = "";

    public string DateText => Date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    public string KindText  => Kind switch
    {
        PelbeVanTransportAdvances.Driver       => "Advance to driver",
        PelbeVanTransportAdvances.Owner        => "Advance to owner",
        PelbeVanTransportAdvances.DriverReturn => "Driver returned",
        PelbeVanTransportAdvances.DriverPay    => "Paid to driver",
        _                                   => Kind,
    };

    /// <summary>
    /// A Receipt shows the account the money went into. A Payment shows its mode and source
    /// account. The settlement part appears only when Map found a Reference other than the trip
    /// number.
    /// </summary>
    public string DetailLine =>
        $"{DateText} · {VoucherType} {EntryNo} · " +
        (VoucherType == "Receipt" ? "into " + PaidFromName : Mode + " from " + PaidFromName) +
        (SettlementNo.Length > 0 ? " · on settlement " + SettlementNo : "");
}

/// <summary>
/// The trip sheet: driver advances, and owner advances taken for a hired trip and
/// netted off at its owner settlement.
/// </summary>
public static class PelbeVanTransportAdvances
{
    // Kind, also the transaction type.
    public const string Driver       = "Driver";
    public const string Owner        = "Owner";
    public const string DriverReturn = "DriverReturn";
    public const string DriverPay    = "DriverPay";

    public static readonly string[] Modes = { "Cash", "Bank", "Diesel" };

    /// <summary>
    /// Root of the JSON path. WriteAsync serialises { Transport = { TripNo, Kind, Mode } }, so both
    /// must keep this shape.
    /// </summary>
    private const string T = "$.Transport";

    /// <summary>SQL putting the owner advances claimed by settlement @no back on their trips, unsettled.</summary>
    public const string ReleaseOwnerAdvancesSql =
        "UPDATE `acctransaction` a SET a.`Reference` = COALESCE(a.`moredetails`->>'$.Transport.TripNo',''), a.`PelbevanRef` = '' " +
        "WHERE a.`Type` = 'Payment' AND a.`Reference` = @no AND COALESCE(a.`moredetails`->>'$.Transport.Kind','') = 'Owner'; ";

    /// <summary>
    /// COALESCE turns a missing key into '', so comparisons and the Kind &lt;&gt; '' filter never
    /// meet NULL.
    /// </summary>
    private static string Field(string name) => $"COALESCE(a.`moredetails`->>'{T}.{name}','')";

    /// <summary>Advances against one trip, oldest first.</summary>
    public static async Task<List<TripAdvance>> ListAsync(string tripNo, string cs = "")
    {
        // Matches on the trip number in the blob, not on Reference, so advances already claimed by
        // a settlement are still listed.
        var sql = Select(Field("TripNo") + " = @t");
        var list = await PelbeVanDb.MySQLSelectTAsync<TripAdvance>(sql, Map, cs, new Dictionary<string, object?> { ["@t"] = tripNo ?? "" })
                   ?? new List<TripAdvance>();
        // Each advance costs two or three name lookups.
        foreach (var a in list)
        {
            a.PayeeName = await PelbeVanBooks.LedgerNameAsync(a.PayeeId, cs);
            a.PaidFromName = await PelbeVanBooks.LedgerNameAsync(a.PaidFromId, cs);
            // When the payee has no ledger name, the staff register is tried with the same id.
            if (a.PayeeName.Length == 0)
                a.PayeeName = await StaffNameAsync(a.PayeeId, cs);
        }
        return list;
    }

    private static async Task<string> StaffNameAsync(string? id, string? cs)
    {
        var v = await PelbeVanDb.MySQLStringAsync(
            "SELECT `fname_staff` FROM `staff_register` WHERE `idstaff_register` = @s LIMIT 1;",
            new Dictionary<string, object?> { ["@s"] = id ?? "" }, cs);
        return v ?? "";
    }

    // ---- creating ---------------------------------------------------------

    /// <summary>
    /// Driver: a Payment to the trip's staff driver.
    /// Owner:  a Payment to a hired vehicle's owner, on account of its settlement.
    /// </summary>
    public static async Task<(string Error, string EntryNo)> PostAdvanceAsync(string tripNo, string kind,
        double amount, string paidFromId, string mode, DateTime date, string notes,
        IPelbeVanTransportNumbers numbers, string cs = "")
    {
        var t = await PelbeVanTransport.GetTripAsync(tripNo, cs);
        if (t == null) return ("Trip " + tripNo + " was not found.", "");
        if (t.Status == "Cancelled") return ("Trip " + tripNo + " is cancelled.", "");
        if (amount <= 0) return ("Enter the amount.", "");
        if (string.IsNullOrWhiteSpace(paidFromId))
            return ("Pick what it is paid from (cash, bank or the fuel station).", "");

        string payee;
        if (kind == Driver)
        {
            if (string.IsNullOrWhiteSpace(t.DriverId))
                return ("The trip has no driver picked from staff: advances go to a staff driver's account.", "");
            // Ids with the "AG:" prefix are agents, not staff, and are refused here.
            if (t.DriverId.StartsWith("AG:", StringComparison.Ordinal))
                return ("The trip's driver is an agent: pay agents with the Payment voucher.", "");
            payee = t.DriverId;
        }
        else if (kind == Owner)
        {
            if (!t.IsHired || string.IsNullOrWhiteSpace(t.OwnerSupplierId))
                return ("Owner advances are for hired vehicles.", "");
            // A settled trip's owner advances were claimed when the settlement ran. An advance
            // added now would not be among them.
            if (t.IsSettled)
                return ("Trip " + tripNo + " is already in owner settlement " + t.SettlementNo + ".", "");
            payee = t.OwnerSupplierId;
        }
        else
            return ("Pick who the advance is for.", "");

        // Debit and credit would fall on the same account.
        if (payee == paidFromId) return ("The advance can't be paid from the payee's own account.", "");

        // Checked on the voucher date, only after the inputs are valid.
        var err = await PelbeVanTransport.PeriodLockErrorAsync(date, "advance", cs);
        if (err.Length > 0) return (err, "");

        // An unknown mode becomes Cash. Diesel changes only the wording and the blob: the ccc
        // column records it as Cash.
        mode = Array.IndexOf(Modes, mode) >= 0 ? mode : "Cash";
        var kindText = kind == Driver ? "Driver advance" : mode == "Diesel" ? "Diesel advance to owner" : "Advance to owner";
        // Gives e.g. "Driver advance · T-12 · <vehicle> · notes", cut to 250 characters.
        var particular = PelbeVanTransport.Cut(kindText + " · " + tripNo + " · " + t.VehicleNo +
                                (string.IsNullOrWhiteSpace(notes) ? "" : " · " + notes.Trim()), 250);

        // The payment *to* the payee, debited to the account it is paid from.
        return await WriteAsync(type: "Payment", date, tripNo, party: payee, cashAcc: paidFromId,
            amount, kind, mode, particular, numbers, cs);
    }

    private static async Task<(string Error, string EntryNo)> WriteAsync(string type, DateTime date,
        string tripNo, string party, string cashAcc, double amount, string kind, string mode, string particular,
        IPelbeVanTransportNumbers numbers, string? cs)
    {
        var pay = type == "Payment";
        // A null or empty number stops the write before anything is inserted.
        var no = (pay ? await numbers.NextPaymentNoAsync() : await numbers.NextReceiptNoAsync()) ?? "";
        if (no.Length == 0)
            return ("No voucher number could be taken: check the payment / receipt counters.", "");

        // Debit the account debited, credit the account credited.
        var accCr = pay ? party : cashAcc; var accDr = pay ? cashAcc : party;

        // Reference starts as the trip number. This equality is what marks an owner advance as
        // unclaimed, for both OpenOwnerAdvancesAsync and the claim SQL.
        var moreJson = JsonConvert.SerializeObject(new { Transport = new { TripNo = tripNo, Kind = kind, Mode = mode } });
        // The amount is rounded to 2 places both here and in the balance delta, so the row and the
        // balances agree.
        var ins = new Dictionary<string, object?>
        {
            ["@d"] = date.Date, ["@ref"] = tripNo, ["@cr"] = accCr, ["@dr"] = accDr,
            ["@part"] = particular, ["@type"] = type, ["@amt"] = Math.Round(amount, 2),
            ["@ccc"] = mode == "Bank" ? "Bank" : "Cash", ["@no"] = no, ["@pf"] = pay ? "PMT" : "REC",
            ["@more"] = moreJson,
        };
        if (!await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `acctransaction` (`date`,`Reference`,`AccountCr`,`AccountDr`,`Particular`,`Type`,`Amount`,`location`,`ccc`,`chqdate`,`ref`,`entryno`,`perfix`,`PelbevanRef`,`moredetails`) " +
                "VALUES (@d,@ref,@cr,@dr,@part,@type,@amt,'',@ccc,@d,'',@no,@pf,'',@more);", ins, "", cs))
            return ("The voucher could not be saved.", "");

        // Runs only after the insert succeeded. A failed insert returns before any balance
        // changes.
        await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineDeltasAsync(
            new[] { (AccountDr: accDr, AccountCr: accCr, Amount: Math.Round(amount, 2)) }, 1, "", "");
        await PelbeVanItemHelper.InsertUserLogs(no, amount, type, "acctransaction", "Trip " + kind, false, "", "", "", "");
        return ("", no);
    }

    // ---- sheet and settlement ---------------------------------------------

    /// <summary>Advanced, spent (recorded on the trip), returned, paid out.</summary>
    public static async Task<DriverSheet> DriverSheetAsync(string tripNo, string driverId, string cs = "")
    {
        var list = await ListAsync(tripNo, cs);
        // Map puts the driver in PayeeId for both Payment and Receipt rows, so one filter serves
        // all three kinds.
        var adv = list.Where(a => a.Kind == Driver && a.PayeeId == driverId).Sum(a => a.Amount);
        var ret = list.Where(a => a.Kind == DriverReturn && a.PayeeId == driverId).Sum(a => a.Amount);
        var paid = list.Where(a => a.Kind == DriverPay && a.PayeeId == driverId).Sum(a => a.Amount);

        // What he spent it on: the driver's own expense lines for this trip.
        var spent = string.IsNullOrWhiteSpace(driverId) ? 0 : PelbeVanTransport.D(await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(e.`Amount`),0) FROM `expence` e WHERE e.`account` = @d AND " +
            PelbeVanTransportExpense.ActiveSql("e") + " AND " + PelbeVanTransportExpense.Field("e", "TripNo") + " = @t;",
            new Dictionary<string, object?> { ["@d"] = driverId, ["@t"] = tripNo }, cs));

        return new DriverSheet(Math.Round(adv, 2), Math.Round(spent, 2), Math.Round(ret, 2), Math.Round(paid, 2));
    }

    /// <summary>
    /// Square the driver's sheet on a trip. Balance > 0: he drew more than he spent and pays the rest in → Receipt.
    /// Otherwise he spent more than he drew and is paid the difference → Payment. A closed books period stops either.
    /// </summary>
    public static async Task<(string Error, string EntryNo)> SettleDriverAsync(string tripNo, string cashAccId, DateTime date,
        IPelbeVanTransportNumbers numbers, string cs = "")
    {
        var t = await PelbeVanTransport.GetTripAsync(tripNo, cs);
        if (t == null) return ("Trip " + tripNo + " was not found.", "");
        if (string.IsNullOrWhiteSpace(t.DriverId))
            return ("The trip has no staff driver.", "");
        if (string.IsNullOrWhiteSpace(cashAccId))
            return ("Pick the cash or bank account.", "");

        var sheet = await DriverSheetAsync(tripNo, t.DriverId, cs);
        // Square means |Balance| < 0.005. A second settle on a squared sheet is refused, so no
        // zero voucher is written.
        if (sheet.Settled) return ("The driver's sheet for this trip is already square.", "");

        var err = await PelbeVanTransport.PeriodLockErrorAsync(date, "advance", cs);
        if (err.Length > 0) return (err, "");

        // Advances 5000 and expenses 4200 give balance 800, so a Receipt of 800. Advances 2000 and
        // expenses 2600 give -600, so a Payment of 600. Either voucher brings Balance back to 0.
        return sheet.Balance > 0
            ? await WriteAsync("Receipt", date, tripNo, t.DriverId, cashAccId, sheet.Balance, DriverReturn, "Cash",
                PelbeVanTransport.Cut("Driver returned balance · " + tripNo, 250), numbers, cs)
            : await WriteAsync("Payment", date, tripNo, t.DriverId, cashAccId, -sheet.Balance, DriverPay, "Cash",
                PelbeVanTransport.Cut("Paid driver for trip expenses · " + tripNo, 250), numbers, cs);
    }

    /// <summary>The sum of the owner's unsettled advances held against the given hired trips.
    /// Must read the same set <see cref="ClaimOwnerAdvancesSql"/> re-points.</summary>
    public static async Task<double> OpenOwnerAdvancesAsync(string ownerId, IEnumerable<string> tripNos, string cs = "")
    {
        // Duplicates are dropped. An empty list returns 0 without a query.
        var nos = tripNos.Distinct().ToList();
        if (nos.Count == 0) return 0;
        var prms = new Dictionary<string, object?> { ["@o"] = ownerId ?? "" };
        // One parameter per trip: @t0, @t1, …
        var names = nos.Select((n, i) => { prms["@t" + i] = n; return "@t" + i; }).ToList();
        // The conditions must stay in step with ClaimOwnerAdvancesSql: Payment, not Disable, kind
        // Owner, Reference still equal to the trip. Otherwise the sum shown and the set claimed
        // differ.
        var raw = await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(a.`Amount`),0) FROM `acctransaction` a WHERE a.`Type` = 'Payment' AND a.`PelbevanRef` <> 'Disable' AND a.`AccountCr` = @o " +
            "AND " + Field("Kind") + " = 'Owner' AND a.`Reference` = " + Field("TripNo") + " AND " + Field("TripNo") + " IN (" + string.Join(",", names) + ");", prms, cs);
        return PelbeVanTransport.D(raw);
    }

    /// <summary>SQL re-pointing the unsettled owner advances on the given trip to the
    /// settlement numbered @no, marked CreditPurchase.</summary>
    public static string ClaimOwnerAdvancesSql(string tripParam) =>
        "UPDATE `acctransaction` a SET a.`Reference` = @no, a.`PelbevanRef` = 'CreditPurchase' WHERE a.`Type` = 'Payment' AND a.`PelbevanRef` <> 'Disable' " +
        $"AND {Field("Kind")} = 'Owner' AND {Field("TripNo")} = {tripParam} AND a.`Reference` = {Field("TripNo")}; ";

    // ---- plumbing ---------------------------------------------------------

    /// <summary>Kind, dates, amounts and the trip's number from the voucher's own blob.</summary>
    private static TripAdvance Map(MySqlDataReader r)
    {
        // Column names match the aliases in Select (trip, kind, mode).
        var a = new TripAdvance
        {
            Id = Convert.ToInt64(r["id"], CultureInfo.InvariantCulture),
            Date = Convert.ToDateTime(r["date"], CultureInfo.InvariantCulture),
            TripNo = PelbeVanDb.SafeStr(r, "trip"),
            Kind = PelbeVanDb.SafeStr(r, "kind"),
            Mode = PelbeVanDb.SafeStr(r, "mode"),
            VoucherType = PelbeVanDb.SafeStr(r, "Type"),
        };
        // A Receipt names the payee in AccountDr, a Payment in AccountCr.
        a.PayeeId    = PelbeVanDb.SafeStr(r, "Type") == "Receipt" ? PelbeVanDb.SafeStr(r, "AccountDr") : PelbeVanDb.SafeStr(r, "AccountCr");
        a.PaidFromId = PelbeVanDb.SafeStr(r, "Type") == "Receipt" ? PelbeVanDb.SafeStr(r, "AccountCr") : PelbeVanDb.SafeStr(r, "AccountDr");
        a.Amount     = PelbeVanTransport.D(r["Amount"]);
        a.EntryNo    = PelbeVanDb.SafeStr(r, "entryno");
        // An unclaimed advance's Reference is the trip; otherwise it names the settlement.
        var lnk = PelbeVanDb.SafeStr(r, "Reference");
        // Claimed advances carry the settlement number in Reference. Unclaimed ones carry the
        // trip, which gives "".
        a.SettlementNo = lnk != PelbeVanDb.SafeStr(r, "trip") ? lnk : "";
        a.Notes      = PelbeVanDb.SafeStr(r, "Particular");
        return a;
    }

    /// <summary>
    /// Ordered by date, then id, so same-day entries keep insert order. Rows marked Disable and
    /// rows without a Kind are left out.
    /// </summary>
    private static string Select(string where) =>
        $"SELECT a.`id`, a.`date`, a.`Type`, a.`AccountCr`, a.`AccountDr`, a.`Amount`, a.`entryno`, a.`Reference`, a.`Particular`, " +
        $"{Field("TripNo")} AS trip, {Field("Kind")} AS kind, {Field("Mode")} AS mode " +
        $"FROM `acctransaction` a WHERE a.`PelbevanRef` <> 'Disable' AND {Field("Kind")} <> '' AND {where} ORDER BY a.`date`, a.`id`;";

}
