using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ClosedXML.Excel;

namespace ZendeRix.cs;

/// <summary>
/// Reads a bank statement file that was handed to us and compares it with what is booked here.
///
/// Statements arrive as:
///   - OFX / QFX  — Open Financial Exchange. SGML tags, one STMTTRN block per transaction.
///   - Excel      — .xlsx / .xlsm, read with ClosedXML.
///   - CSV        — everything else.
///
/// Column detection is a table of known headers, because every bank names them differently:
/// HDFC "Narration" is ICICI "Transaction Remarks" is SBI "Description".
/// The bank's ref is NOT unique — POS terminals reissue the same number — so two transactions
/// can share one. Never match on ref alone.
///
/// Pure logic — so it can be tested.
/// </summary>
public static class PelbeVanBankStatement
{
    /// <summary>One row of the statement, in OUR terms.</summary>
    public sealed class Line
    {
        public int Row { get; set; }               // spreadsheet row it came from (the transaction's position for OFX)
        public DateTime Date { get; set; }
        public string Narration { get; set; } = "";
        public string Reference { get; set; } = "";
        /// <summary>Deposit into the account.</summary>
        public double In { get; set; }
        /// <summary>Withdrawal out of the account.</summary>
        public double Out { get; set; }
        /// <summary>The bank's own running balance on that date, if the file carried one.</summary>
        public double? Balance { get; set; }
    }

    /// <summary>A parsed statement.</summary>
    public sealed class Statement
    {
        public List<Line> Lines { get; set; } = new();
        /// <summary>
        /// Null for an empty statement, since Min and Max throw on an empty sequence.
        /// </summary>
        public DateTime? From => Lines.Count == 0 ? null : Lines.Min(l => l.Date);
        public DateTime? To => Lines.Count == 0 ? null : Lines.Max(l => l.Date);
        /// <summary>Anything we skipped and why, shown to the user rather than dropped silently.</summary>
        public List<string> Warnings { get; set; } = new();
        /// <summary>Which of OUR columns was detected for each of theirs — so the user can see and fix it.</summary>
        public Dictionary<string, string> Columns { get; set; } = new();
    }

    // ===============================================================
    //                      COLUMN VOCABULARY
    // ===============================================================

    // Lower-cased, whitespace-collapsed match. Headers as banks write them, e.g.:
    //   HDFC ("Date","Narration","Chq./Ref.No.","Value Dt","Withdrawal Amt.","Deposit Amt.","Closing Balance")
    //   ICICI ("S No.","Value Date","Transaction Date","Cheque Number","Transaction Remarks","Debit Amount","Credit Amount","Balance")
    //   SBI ("Txn Date","Value Date","Description","Ref No./Cheque No.","Debit","Credit","Balance")
    //   Axis ("Tran Date","CHQNO","PARTICULARS","DR/CR","TRAN AMT","BAL")
    //   Kotak ("Date","Transaction Details","Cheque/Ref. No.","Debit(INR)","Credit(INR)","Balance(INR)")
    //   BOB ("Tran. Date","Txn. Time","Narration","Cheque No.","Debit Amount(INR)","Credit Amount(INR)")
    //   Canara/Union ("Tran/Cheque No", "TXN AMOUNT", "Balance")
    private static readonly string[] DateNames = {
        "date", "txn date", "transaction date", "tran date", "value date", "posting date", "value dt", "txn dt", "date of transaction" };
    private static readonly string[] TextNames = {
        "narration", "description", "particulars", "details", "transaction details", "remarks",
        "transaction remarks", "memo", "transaction description" };
    private static readonly string[] RefNames = {
        "chq./ref.no.", "chq/ref no", "ref no./cheque no.", "cheque no", "chq no", "cheque number", "reference",
        "ref no", "ref", "chq/ref number", "cheque/reference no", "utr", "instrument no" };
    private static readonly string[] OutNames = {
        "withdrawal amt.", "withdrawal", "withdrawals", "withdrawal amount", "debit", "debit amount",
        "debits", "dr", "dr amount", "paid out", "money out" };
    private static readonly string[] InNames = {
        "deposit amt.", "deposit", "deposits", "deposit amount", "credit", "credit amount",
        "credits", "cr", "cr amount", "paid in", "money in" };
    private static readonly string[] AmountNames = {
        "amount", "transaction amount", "txn amount", "amount (inr)", "amount(inr)" };
    private static readonly string[] SideNames = {
        "dr/cr", "cr/dr", "type", "debit/credit", "transaction type", "dr / cr" };
    private static readonly string[] BalanceNames = {
        "closing balance", "balance", "running balance", "available balance", "balance amt" };

    // The date formats banks produce, in the order to try them. Day-first.
    private static readonly string[] DateFormats = {
        "yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "d/M/yyyy", "d-M-yyyy",
        "dd/MM/yy", "dd-MM-yy", "d/M/yy", "dd-MMM-yyyy", "dd MMM yyyy", "d MMM yyyy",
        "dd-MMM-yy", "dd MMM yy", "dd/MMM/yyyy", "MMM dd, yyyy", "yyyy/MM/dd",
        "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "dd-MM-yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "yyyyMMdd"
    };

    // ===============================================================
    //                          ENTRY POINT
    // ===============================================================

    /// <summary>Read a file we were handed, whatever its shape.</summary>
    public static Statement Read(byte[] content, string fileName)
    {
        string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
        string head = Encoding.UTF8.GetString(content, 0, Math.Min(content.Length, 4096));

        // OFX is recognised by its content as well, whatever the extension says.
        if (ext == ".ofx" || ext == ".qfx" || head.Contains("<OFX", StringComparison.OrdinalIgnoreCase) || head.Contains("OFXHEADER", StringComparison.Ordinal))
            return ReadOfx(Encoding.UTF8.GetString(content));

        // This check comes before the "PK" sniff and is by extension only.
        if (ext == ".xls")
            throw new InvalidDataException("Old Excel (.xls) files cannot be read. Save the statement as .xlsx or CSV and import that.");

        bool sheet = ext == ".xlsx" || ext == ".xlsm";
        // A .xlsx is a zip — "PK" at the start whatever the extension claims.
        if (!sheet && content.Length > 2 && content[0] == 'P' && content[1] == 'K') sheet = true;

        return FromGrid(sheet ? ReadExcel(content) : ReadCsv(content));
    }

    /// <summary>
    /// Open a statement workbook with ClosedXML and put it into the same row grid CSV gives us.
    /// </summary>
    private static List<string[]> ReadExcel(byte[] content)
    {
        var grid = new List<string[]>();
        using var ms = new MemoryStream(content);
        using var wb = new XLWorkbook(ms);
        // A statement is one sheet: we take the FIRST, as CSV takes the first line.
        var ws = wb.Worksheets.First();
        var last = ws.LastRowUsed();
        // An empty sheet gives an empty grid, which FromGrid then rejects for having no headings.
        if (last == null) return grid;
        // Every row gets the sheet's full used width, so short rows are padded with empty cells.
        int cols = ws.LastColumnUsed().ColumnNumber();
        for (int r = 1; r <= last.RowNumber(); r++)
        {
            var row = new string[cols];
            for (int c = 1; c <= cols; c++)
            {
                var cell = ws.Cell(r, c);
                if (cell.IsEmpty()) row[c - 1] = "";
                else
                {
                    // Take the cell's typed value rather than its displayed text, so dates and
                    // numbers come out in one fixed form whatever number format the sheet applied.
                    var v = cell.Value;
                    // Numbers are written with up to 10 decimals and no exponent or group
                    // separator, which ParseAmount reads directly.
                    row[c - 1] = v.IsDateTime ? v.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : v.IsNumber ? v.GetNumber().ToString("0.##########", CultureInfo.InvariantCulture)
                        : v.ToString(CultureInfo.InvariantCulture);
                }
            }
            grid.Add(row);
        }
        return grid;
    }

    private static List<string[]> ReadCsv(byte[] content)
    {
        // The byte-order mark is removed so the first header cell still matches its name exactly.
        string text = Encoding.UTF8.GetString(content).TrimStart('\uFEFF');
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Comma, semicolon or tab — whichever splits the first 50 lines into the most cells.
        char sep = new[] { ',', ';', '\t' }.OrderByDescending(s => lines.Take(50).Sum(l => Split(l, s).Length)).First();
        return lines.Where(l => l.Trim().Length > 0).Select(l => Split(l, sep)).ToList();
    }

    // A CSV cell can be quoted, and the bank quotes the narration,
    // so a comma inside it must not split the row.
    private static string[] Split(string line, char sep)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote is one literal quote.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else sb.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == sep) { cells.Add(sb.ToString().Trim()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last cell is always added, so a line ending in a separator gets a trailing empty
        // cell.
        cells.Add(sb.ToString().Trim());
        return cells.ToArray();
    }

    private static string Norm(string s) => Regex.Replace((s ?? "").Trim().ToLowerInvariant(), @"\s+", " ");

    // Find a column by what its head says. First pass is an exact known-name match; only then do
    // we settle for "contains" — because ICICI's is literally "Balance" and HDFC's is "Closing
    // Balance", and "contains" alone would hand us either first depending on column order.
    private static int Find(string[] header, string[] names, ISet<int> used, bool contains = false)
    {
        foreach (var known in names)
            for (int i = 0; i < header.Length; i++)
                if (!used.Contains(i) && Norm(header[i]) == known) return i;
        if (contains)
            foreach (var known in names)
                for (int i = 0; i < header.Length; i++)
                    if (!used.Contains(i) && known.Length > 3 && Norm(header[i]).Contains(known)) return i;
        return -1;
    }

    private static Statement FromGrid(List<string[]> grid)
    {
        // A cell that isn't there — a short row left of the Balance column — is empty, not an error.
        string Cell(string[] row, int at) => at >= 0 && at < row.Length ? row[at] : "";

        var st = new Statement();

        // The header row is the one that has a date column AND a way of telling credit from debit.
        int head = -1, iDate = -1, iText = -1, iRef = -1, iOut = -1, iIn = -1, iAmt = -1, iSide = -1, iBal = -1;
        // Only the first 60 rows are searched for headings, to allow for bank preamble. The loop
        // stops at the first row that qualifies.
        for (int r = 0; r < Math.Min(grid.Count, 60) && head < 0; r++)
        {
            var used = new HashSet<int>();
            // The exact pass tries names in list order, so with ICICI's "Value Date" and
            // "Transaction Date" the transaction date is taken, because "transaction date" is
            // listed before "value date".
            int d = Find(grid[r], DateNames, used, true);
            if (d < 0) continue;
            used.Add(d);
            // Withdrawal, deposit and Dr/Cr names must match exactly. Only date, narration,
            // reference, amount and balance also accept a header that merely contains a name.
            // A bracketed suffix such as "(INR)" is dropped from the heading before that match.
            var bare = grid[r].Select(h => Regex.Replace(h ?? "", @"\s*\([^()]*\)\s*$", "")).ToArray();
            int o = Find(bare, OutNames, used);
            if (o >= 0) used.Add(o);
            int n = Find(bare, InNames, used);
            if (n >= 0) used.Add(n);
            int a = Find(grid[r], AmountNames, used, true);
            if (a >= 0) used.Add(a);
            if ((o >= 0 && n >= 0) || a >= 0)
            {
                head = r; iDate = d; iOut = o; iIn = n;
                // Separate withdrawal and deposit columns win when both were found. With only one
                // of them, the line falls back to the Amount column and the lone side column is
                // ignored.
                if (o < 0 || n < 0) { iAmt = a; iOut = iIn = -1; } else iAmt = -1;
                iText = Find(grid[r], TextNames, used, true); if (iText >= 0) used.Add(iText);
                iRef = Find(grid[r], RefNames, used, true); if (iRef >= 0) used.Add(iRef);
                iSide = Find(grid[r], SideNames, used); if (iSide >= 0) used.Add(iSide);
                iBal = Find(grid[r], BalanceNames, used, true);
            }
        }
        if (head < 0)
            throw new InvalidDataException("Could not find the statement's column headings. The file needs a Date column and either Withdrawal and Deposit (Debit and Credit) columns or an Amount column.");

        var hdr = grid[head];
        string Name(int i) => i >= 0 && i < hdr.Length ? hdr[i] : "";
        st.Columns["Date"] = Name(iDate);
        if (iText >= 0) st.Columns["Narration"] = Name(iText);
        if (iRef >= 0) st.Columns["Reference"] = Name(iRef);
        if (iOut >= 0) st.Columns["Withdrawal"] = Name(iOut);
        if (iIn >= 0) st.Columns["Deposit"] = Name(iIn);
        if (iAmt >= 0) st.Columns["Amount"] = Name(iAmt);
        if (iSide >= 0) st.Columns["Dr/Cr"] = Name(iSide);
        if (iBal >= 0) st.Columns["Balance"] = Name(iBal);

        int skipped = 0;
        for (int r = head + 1; r < grid.Count; r++)
        {
            var row = grid[r];
            // Fully blank rows are passed over without counting as skipped.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            var d = ParseDate(Cell(row, iDate));
            if (d == null) { skipped++; continue; }   // totals row, blank line, mid-file page break

            double inAmt = 0, outAmt = 0;
            if (iAmt >= 0)
            {
                var a = ParseAmount(Cell(row, iAmt));
                if (a == null) { skipped++; continue; }
                bool negative = a < 0;
                if (iSide >= 0)
                {
                    var side = Norm(Cell(row, iSide));
                    // Norm has lower-cased the value, so "DR" and "Dr." match. A recognised Dr/Cr
                    // word overrides the amount's own sign; anything else leaves that sign in
                    // place.
                    if (Regex.IsMatch(side, @"^(dr|d|debit|withdrawal)\b")) negative = true;
                    else if (Regex.IsMatch(side, @"^(cr|c|credit|deposit)\b")) negative = false;
                }
                if (negative) outAmt = Math.Abs(a.Value); else inAmt = Math.Abs(a.Value);
            }
            else
            {
                // Abs is applied, so a withdrawal column written with a minus still counts as
                // money out. One row may carry both a deposit and a withdrawal.
                inAmt = Math.Abs(ParseAmount(Cell(row, iIn)) ?? 0);
                outAmt = Math.Abs(ParseAmount(Cell(row, iOut)) ?? 0);
            }
            // A row with no money on either side (an opening balance line, for example) counts as
            // skipped.
            if (inAmt == 0 && outAmt == 0) { skipped++; continue; }

            st.Lines.Add(new Line
            {
                Row = r + 1,
                Date = d.Value,
                Narration = Cell(row, iText),
                Reference = Cell(row, iRef).Trim().TrimStart('\''),
                In = Math.Round(inAmt, 2),
                Out = Math.Round(outAmt, 2),
                Balance = iBal >= 0 ? ParseAmount(Cell(row, iBal)) : null
            });
        }

        if (st.Lines.Count == 0) throw new InvalidDataException("No transactions were found under the statement's headings.");
        if (skipped > 0) st.Warnings.Add($"{skipped} row(s) under the headings were skipped (no date or no amount: totals, opening balance, page breaks).");
        return st;
    }

    // ===============================================================
    //                              OFX
    // ===============================================================

    // OFX 1.x is SGML, not XML — the closing tags are mostly omitted, so an XML parser would
    // take the first transaction and complain about the rest. Line-structured and small.
    private static Statement ReadOfx(string text)
    {
        var st = new Statement();
        st.Columns["Format"] = "OFX";
        int n = 0;
        // A transaction ends at its closing tag, at the next STMTTRN, or at the end of
        // BANKTRANLIST. The lazy match keeps one transaction from running into the next when
        // closing tags are left out.
        foreach (System.Text.RegularExpressions.Match m in Regex.Matches(text, @"<STMTTRN>(.*?)(</STMTTRN>|(?=<STMTTRN>)|(?=</BANKTRANLIST>))", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            n++;
            string body = m.Groups[1].Value;
            // Takes the first occurrence of the tag, up to the next tag or line end.
            string Tag(string name) { var x = Regex.Match(body, "<" + name + @">([^<\r\n]*)", RegexOptions.IgnoreCase); return x.Success ? x.Groups[1].Value.Trim() : ""; }
            string dt = Tag("DTPOSTED");
            // YYYYMMDD[HHMMSS[.mmm]][[tz]] — the date is the first eight characters, always.
            if (dt.Length < 8 || !DateTime.TryParseExact(dt.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) continue;
            var amt = ParseAmount(Tag("TRNAMT")) ?? 0;
            if (amt == 0) continue;
            st.Lines.Add(new Line
            {
                Row = n,
                Date = d,
                Narration = string.Join(" ", new[] { Tag("NAME"), Tag("MEMO") }.Where(s => s != "")),
                // The cheque number when there is one, then the bank's reference number,
                // and the transaction id FITID only when neither is given.
                Reference = Tag("CHECKNUM") is { Length: > 0 } chk ? chk : Tag("REFNUM") is { Length: > 0 } rf ? rf : Tag("FITID"),
                // TRNAMT is signed from the account's point of view: negative is money out.
                In = amt > 0 ? Math.Round(amt, 2) : 0,
                Out = amt < 0 ? Math.Round(-amt, 2) : 0
            });
        }
        if (st.Lines.Count == 0) throw new InvalidDataException("No transactions were found in the OFX file.");
        return st;
    }

    // ===============================================================
    //                      VALUE PARSERS (public for tests)
    // ===============================================================

    public static DateTime? ParseDate(string s)
    {
        s = (s ?? "").Trim();
        // The shortest format, d/M/yy, is six characters.
        if (s.Length < 6) return null;
        // The first matching format wins and the formats are day-first, so "03/04/2024" is 3
        // April. Any time of day is dropped.
        if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)) return d.Date;
        // Excel's own date serial, which a "convert to CSV" step writes out as a number.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial > 30000 && serial < 80000)
            return DateTime.FromOADate(serial).Date;
        return null;
    }

    /// <summary>
    /// Statements write amounts with thousands or lakh separators and the sign in several ways —
    /// a leading or trailing minus, the whole figure in brackets, or a trailing "Dr" — so strip
    /// everything that is not a figure and apply the sign afterwards.
    /// </summary>
    public static double? ParseAmount(string s)
    {
        s = (s ?? "").Trim();
        if (s == "" || s == "-") return null;
        // && binds tighter than ||, so brackets must wrap the whole figure. "(1,234.50)" and
        // "1,234.50 Dr" both give −1234.50.
        bool neg = s.StartsWith('(') && s.EndsWith(')') || s.StartsWith('-') || s.EndsWith('-') || Regex.IsMatch(s, @"\bdr\.?$", RegexOptions.IgnoreCase);
        // Removes thousands and lakh commas, currency marks and any "Cr"/"Dr" text: "1,23,456.78"
        // becomes 123456.78. A value with two dots fails to parse and gives null.
        string digits = Regex.Replace(Regex.Replace(s, @"[A-Za-z]+\.", ""), @"[^0-9.]", "");
        return digits == "" || !double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? null : (neg ? -v : v);
    }

    // ===============================================================
    //               MATCHING A STATEMENT TO THE BOOKS
    // ===============================================================

    /// <summary>
    /// One book line, reduced to what reconciliation compares: which side of the account,
    /// when, how much, and the reference/text to find it by.
    /// Built from expence (withdrawals/vouchers) and acctransaction (deposits/withdrawals).
    /// </summary>
    public sealed class BookLine
    {
        public string Key { get; set; } = "";        // expence|<id> or acctransaction|<id>
        public DateTime Date { get; set; }
        public double In { get; set; }               // + deposit into the account
        public double Out { get; set; }              // + withdrawal out of the account
        /// <summary>
        /// Whatever this line will be FOUND BY: its ref, plus the cheque number and payment refs
        /// from moredetails where we have them (see <see cref="AddReferencesAsync"/>).
        /// </summary>
        public string Reference { get; set; } = "";
        /// <summary>Payee / party / narration text.</summary>
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// Fill in each line's <see cref="BookLine.Reference"/> with what it would be FOUND BY.
    ///
    /// <para>The stored <c>ref</c> is often empty while the real payment reference sits in
    /// <c>moredetails</c>, so the cheque number, transaction number and ref held there are read
    /// from <c>expence</c> or <c>acctransaction</c> by id and appended to the line's reference.
    /// A line with nothing there is matched exactly as before, by its ref alone.</para>
    /// </summary>
    public static async Task AddReferencesAsync(List<BookLine> books, string cs = "")
    {
        // Keys whose id part does not parse as a long are left out. Any table name other than
        // "expence" is looked up in acctransaction.
        var byTable = books.Select(b => (b, f: b.Key.Split('|'))).Where(x => x.f.Length >= 2 && long.TryParse(x.f[1], out _)).GroupBy(x => x.f[0] == "expence" ? "expence" : "acctransaction");
        foreach (var g in byTable)
        {
            // Distinct, so an id listed twice is requested once.
            string ids = string.Join(",", g.Select(x => x.f[1]).Distinct());
            if (ids == "") continue;
            // CONCAT_WS so a missing ref still leaves the moredetails refs.
            string sql = g.Key == "expence"
                ? $"SELECT `id`, CONCAT_WS(' ', `PayeeRef`, `moredetails`->>'$.ChequeNumb', `moredetails`->>'$.TrxNumber') FROM `expence` WHERE `id` IN ({ids});"
                : $"SELECT `id`, CONCAT_WS(' ', `ref`, `moredetails`->>'$.ChequeNumb', `moredetails`->>'$.TrxNumber', `moredetails`->>'$.Ref') FROM `acctransaction` WHERE `id` IN ({ids});";
            var refs = new Dictionary<string, string>();
            await foreach (var (id, r) in PelbeVanDb.MySQLStreamAsync(sql, rd => (rd.GetValue(0).ToString() ?? "", rd.IsDBNull(1) ? "" : rd.GetString(1)), cs))
                refs[id] = r;
            foreach (var (b, f) in g)
                if (refs.TryGetValue(f[1], out var r) && r.Trim() != "")
                    b.Reference = (b.Reference + " " + r).Trim();
        }
    }

    /// <summary>A statement line against a book line, with how well they agree.</summary>
    public sealed class Match
    {
        public Line Statement { get; set; } = new();
        public BookLine? Book { get; set; }
        /// <summary>How it was matched: "Reference" or "Amount and date".</summary>
        public string How { get; set; } = "";
        /// <summary>
        /// Positive when the bank date is later than the booked date; 0 when there is no book line.
        /// </summary>
        public int DaysApart => Book == null ? 0 : (Statement.Date - Book.Date).Days;
    }

    public sealed class MatchResult
    {
        public List<Match> Matched { get; set; } = new();
        /// <summary>On the bank but not booked — an entry to make, or a cheque still outstanding.</summary>
        public List<Line> StatementOnly { get; set; } = new();
        /// <summary>Booked but not on the bank that day — a cheque not yet presented, or a payment.</summary>
        public List<BookLine> BooksOnly { get; set; } = new();
    }

    /// <summary>
    /// Match statement lines to book lines.
    ///
    /// A pairing must agree on amount and side and sit within a date window — the window is what
    /// lets an entry booked on the 1st be reconciled against a debit that fell on the 3rd. A shared
    /// reference only raises the score, because it is not unique: POS terminals reissue the same
    /// number, so one reference can belong to two distinct transactions.
    /// </summary>
    public static MatchResult MatchLines(IEnumerable<Line> statement, IEnumerable<BookLine> books, int daysBefore = 3, int daysAfter = 15)
    {
        // Only the digits are kept and leading zeros dropped, so "CHQ 000123" and "123" compare
        // equal.
        static string Digits(string s) => Regex.Replace(s ?? "", "[^0-9]", "").TrimStart('0');
        var result = new MatchResult();
        var B = books.ToList();
        var used = new HashSet<BookLine>();

        // Every candidate pairing, scored — then take the best first, so one book line cannot be
        // claimed by the first statement line that happens to list it.
        var cands = new List<(Line s, BookLine b, int score, string how)>();
        foreach (var s in statement)
        foreach (var b in B)
        {
            bool dep = s.In > 0, bk = b.In > 0;
            // The side is set by the statement line: a deposit must equal a book deposit,
            // otherwise the withdrawals must be equal and the book withdrawal must be above zero.
            // Amounts agree within half a paisa (0.005), which absorbs floating-point noise after
            // both were rounded to 2 places.
            if (dep ? !(Math.Abs(s.In - b.In) < 0.005 && bk) : !(Math.Abs(s.Out - b.Out) < 0.005 && b.Out > 0)) continue;
            int diff = (s.Date - b.Date).Days;
            if (diff < -daysBefore || diff > daysAfter) continue;
            string sref = Digits(s.Reference), stext = Digits(s.Narration);
            // A shared reference is strong evidence but NOT proof: POS terminals reissue the
            // same number and cheque numbers repeat year to year. Score it, and let the window
            // decide between candidates.
            bool byRef = b.Reference.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(Digits).Any(r => r.Length >= 4 && (sref == r || stext.Contains(r)));
            // The reference bonus of 1000 outweighs any date penalty, because the widest window
            // costs at most 15 × 10 = 150. A reference match 5 days late scores 1000 − 50 = 950
            // and beats a same-day match on amount alone, which scores 0. When the bank date is
            // before the booked date (diff < 0), 5 more is taken off, so at an equal distance the
            // bank-after-books pairing wins: diff −2 scores −25, diff +2 scores −20.
            int score = (byRef ? 1000 : 0) - Math.Abs(diff) * 10 - (diff < 0 ? 5 : 0);
            cands.Add((s, b, score, byRef ? "Reference" : "Amount and date"));
        }
        var usedS = new HashSet<Line>();
        // One book line is claimed BY ONE BANK LINE, and one bank line claims one book line:
        // best score first, skipping any pairing whose statement or book line is already taken.
        foreach (var (s, b, score, how) in cands.OrderByDescending(c => c.score))
        {
            if (usedS.Contains(s) || used.Contains(b)) continue;
            usedS.Add(s);
            used.Add(b);
            result.Matched.Add(new Match { Statement = s, Book = b, How = how });
        }
        // Pairing order was by score; the result is re-sorted by statement date, then row, for
        // display.
        result.Matched = result.Matched.OrderBy(m => m.Statement.Date).ThenBy(m => m.Statement.Row).ToList();

        result.StatementOnly = statement.Where(s => !usedS.Contains(s)).OrderBy(s => s.Date).ToList();
        result.BooksOnly = B.Where(b => !used.Contains(b)).OrderBy(b => b.Date).ToList();
        return result;
    }
}
