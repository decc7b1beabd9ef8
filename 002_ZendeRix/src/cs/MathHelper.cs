using System.Data;

namespace ZendeRix.cs
{
    /// <summary>Numbers read from data rows.</summary>
    public static class MathHelper
    {
        /// <summary>The column's value as a number; a missing column, DBNull or unreadable text is 0.</summary>
        public static double ToDouble(DataRow row, string column)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column)) return 0;
            object v = row[column];
            return v == null || v is System.DBNull ? 0 : ZendeRixHelper.ToDouble(v.ToString());
        }
    }
}
