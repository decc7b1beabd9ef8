using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySqlConnector;

namespace ZendeRix.cs
{
    /// <summary>
    /// A rendered report: a table with an optional grand-total row at the end and an optional note
    /// under it. <see cref="Numeric"/> names the columns that hold numbers — built through Col.
    /// </summary>
    public sealed class TransportReportResult
    {
        public string Title { get; init; } = "";
        public DataTable Table { get; } = new DataTable();
        public HashSet<string> Numeric { get; } = new HashSet<string>();
        public string Note { get; set; } = "";

        public TransportReportResult Col(string name, bool numeric = false)
        {
            // Numeric columns are typed double, and they are the only ones AddTotal sums.
            Table.Columns.Add(name, numeric ? typeof(double) : typeof(string));
            if (numeric) Numeric.Add(name);
            return this;
        }

        /// <summary>Numbers are rounded to 3 decimal places as they go in, and nulls go in as
        /// DBNull.</summary>
        public void Add(params object[] values)
            => Table.Rows.Add(values.Select(v => v == null ? DBNull.Value : v is double d ? (object)Math.Round(d, 3) : v).ToArray());

        /// <summary>Appends the grand total (rounded to 2 places) to every NUMERIC column and labels
        /// the first column "Total". No-op when there are no rows. Pass the numeric column names that
        /// are NOT additive across rows — left out of the total and shown as blank.</summary>
        public void AddTotal(params string[] skip)
        {
            // An empty table gets no total row, so a lone "Total" line never appears.
            if (Table.Rows.Count == 0) return;
            var r = Table.NewRow();
            foreach (DataColumn c in Table.Columns)
            {
                // Skipped numeric columns and text columns stay blank in the total row.
                if (c.Ordinal == 0) r[c] = "Total";
                else if (Numeric.Contains(c.ColumnName) && !skip.Contains(c.ColumnName))
                    r[c] = Math.Round(Table.Rows.Cast<DataRow>().Sum(d => d[c] is double v ? v : 0), 2);
            }
            Table.Rows.Add(r);
        }
    }

    /// <summary>A row of values read by position; DBNull and positions past the end read as
    /// null.</summary>
    public sealed class TransportExportRow
    {
        readonly object[] _v;
        public TransportExportRow(object[] values) => _v = values;
        /// <summary>
        /// Reading past the end gives null instead of throwing, so a short row fills the trailing
        /// columns with nulls.
        /// </summary>
        object V(int i) => i < _v.Length && !(_v[i] is DBNull) ? _v[i] : null;

        /// <summary>
        /// Only the first 16 positions are exposed.
        /// </summary>
        public object C0 => V(0); public object C1 => V(1); public object C2 => V(2); public object C3 => V(3);
        public object C4 => V(4); public object C5 => V(5); public object C6 => V(6); public object C7 => V(7);
        public object C8 => V(8); public object C9 => V(9); public object C10 => V(10); public object C11 => V(11);
        public object C12 => V(12); public object C13 => V(13); public object C14 => V(14); public object C15 => V(15);
    }
}
