// Stand-in for the MySQL 8 server (see Program.cs): turns the MySQL 8 forms that MariaDB rejects into what
// MySQL 8 means by them. Nothing inside string literals, quoted names or comments is touched.
//   col->>'p'           -> JSON_UNQUOTE(JSON_EXTRACT(col,'p'))
//   col->'p'            -> JSON_EXTRACT(col,'p')
//   CAST(expr AS JSON)  -> JSON_EXTRACT(expr,'$')
//   ANY_VALUE(expr)     -> (expr)
//   utf8mb4_0900_ai_ci  -> utf8mb4_unicode_ci
using System;
using System.Text;

namespace MySql8Front
{
    public static class SqlRewriter
    {
        public static string Rewrite(string sql)
        {
            var o = new StringBuilder(sql.Length + 32);
            // The dotted name last written to o: o[refStart..refEnd); refDot while it ends with '.'.
            int refStart = -1, refEnd = -1;
            bool refDot = false;
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char ch = sql[i];
                int end = SkipQuotedOrComment(sql, i);
                if (end > i)
                {
                    bool name = ch == '`';
                    if (name && !(refDot && o.Length == refEnd)) refStart = o.Length;
                    o.Append(sql, i, end - i);
                    if (name) { refEnd = o.Length; refDot = false; }
                    i = end;
                    continue;
                }
                if (IsWordChar(ch))
                {
                    int j = i;
                    while (j < n && IsWordChar(sql[j])) j++;
                    string word = sql.Substring(i, j - i);
                    bool qualified = refDot && o.Length == refEnd;
                    int paren = SkipSpace(sql, j);
                    if (!qualified && paren < n && sql[paren] == '(')
                    {
                        if (word.Equals("ANY_VALUE", StringComparison.OrdinalIgnoreCase))
                        {
                            i = paren;
                            continue;
                        }
                        if (word.Equals("CAST", StringComparison.OrdinalIgnoreCase) && CastAsJson(sql, paren, out int exprEnd, out int close))
                        {
                            o.Append("JSON_EXTRACT(").Append(Rewrite(TrimSpace(sql.Substring(paren + 1, exprEnd - paren - 1)))).Append(",'$')");
                            i = close + 1;
                            continue;
                        }
                    }
                    if (word.Equals("utf8mb4_0900_ai_ci", StringComparison.OrdinalIgnoreCase)) word = "utf8mb4_unicode_ci";
                    if (!qualified) refStart = o.Length;
                    o.Append(word);
                    refEnd = o.Length; refDot = false;
                    i = j;
                    continue;
                }
                if (ch == '.' && o.Length == refEnd && !refDot)
                {
                    o.Append(ch);
                    refEnd = o.Length; refDot = true;
                    i++;
                    continue;
                }
                if (ch == '-' && i + 1 < n && sql[i + 1] == '>' && refEnd >= 0 && !refDot && IsSpace(o, refEnd))
                {
                    bool unquote = i + 2 < n && sql[i + 2] == '>';
                    int p = SkipSpace(sql, i + (unquote ? 3 : 2));
                    int pEnd = p < n && (sql[p] == '\'' || sql[p] == '"') ? SkipQuotedOrComment(sql, p) : p;
                    if (pEnd > p)
                    {
                        string col = o.ToString(refStart, refEnd - refStart);
                        o.Length = refStart;
                        string extract = "JSON_EXTRACT(" + col + "," + sql.Substring(p, pEnd - p) + ")";
                        o.Append(unquote ? "JSON_UNQUOTE(" + extract + ")" : extract);
                        refStart = refEnd = -1; refDot = false;
                        i = pEnd;
                        continue;
                    }
                }
                o.Append(ch);
                i++;
            }
            return o.ToString();
        }

        // At '(' of CAST: finds the matching ')' and whether the last words at depth 1 are AS JSON.
        static bool CastAsJson(string s, int open, out int exprEnd, out int close)
        {
            exprEnd = close = -1;
            int depth = 0, lastAs = -1;
            string prev = null, last = null;
            for (int i = open; i < s.Length;)
            {
                int end = SkipQuotedOrComment(s, i);
                if (end > i)
                {
                    if (depth == 1) { prev = last; last = "\u0001"; }
                    i = end;
                    continue;
                }
                char ch = s[i];
                if (IsWordChar(ch))
                {
                    int j = i;
                    while (j < s.Length && IsWordChar(s[j])) j++;
                    if (depth == 1)
                    {
                        prev = last; last = s.Substring(i, j - i);
                        if (last.Equals("AS", StringComparison.OrdinalIgnoreCase)) lastAs = i;
                    }
                    i = j;
                    continue;
                }
                if (ch == '(') depth++;
                else if (ch == ')')
                {
                    if (--depth == 0)
                    {
                        close = i;
                        exprEnd = lastAs;
                        return lastAs > open && "AS".Equals(prev, StringComparison.OrdinalIgnoreCase)
                            && "JSON".Equals(last, StringComparison.OrdinalIgnoreCase);
                    }
                }
                else if (depth == 1 && !IsWhite(ch)) { prev = last; last = ch.ToString(); }
                i++;
            }
            return false;
        }

        // End of the string literal, quoted name or comment starting at i; i when none starts there.
        static int SkipQuotedOrComment(string s, int i)
        {
            int n = s.Length;
            char ch = s[i];
            if (ch == '\'' || ch == '"' || ch == '`')
            {
                int j = i + 1;
                while (j < n)
                {
                    if (s[j] == '\\' && ch != '`') { j += 2; continue; }
                    if (s[j] == ch)
                    {
                        if (j + 1 < n && s[j + 1] == ch) { j += 2; continue; }
                        return j + 1;
                    }
                    j++;
                }
                return n;
            }
            if (ch == '#' || (ch == '-' && i + 1 < n && s[i + 1] == '-' && (i + 2 == n || s[i + 2] <= ' ')))
            {
                int j = s.IndexOf('\n', i);
                return j < 0 ? n : j + 1;
            }
            if (ch == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int j = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                return j < 0 ? n : j + 2;
            }
            return i;
        }

        static bool IsWordChar(char c) => c == '_' || c == '$' || char.IsAsciiLetterOrDigit(c) || c >= '\u0080';

        // The text is bytes read as Latin-1, so only ASCII white space counts (0x85 and 0xA0 are UTF-8 trail bytes).
        static bool IsWhite(char c) => c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f' || c == '\v';

        static int SkipSpace(string s, int i)
        {
            while (i < s.Length && IsWhite(s[i])) i++;
            return i;
        }

        static string TrimSpace(string s)
        {
            int a = 0, b = s.Length;
            while (a < b && IsWhite(s[a])) a++;
            while (b > a && IsWhite(s[b - 1])) b--;
            return s.Substring(a, b - a);
        }

        // Whether o holds only white space from 'from' on.
        static bool IsSpace(StringBuilder o, int from)
        {
            for (int k = from; k < o.Length; k++) if (!IsWhite(o[k])) return false;
            return true;
        }
    }
}
