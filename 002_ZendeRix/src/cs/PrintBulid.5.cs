using System;
using System.Data;
using System.Linq;
using System.Text;
using MySqlConnector;
using ZendeRix.Models;
using ZendeRix.Models.PrintDesignModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.SupplierModel;

namespace ZendeRix.cs
{
    public static partial class PrintBulid
    {
        // Reads ONE column value as a double, defaulting to 0 when the value
        // can't be parsed. Parsing uses the table's locale.
        private static double KotColDouble(DataRow row, string column)
        {
            var dt = row.Table;
            // Unlike KotColStr this does not check that the column exists, so an unknown name
            // throws from the DataRow indexer. DBNull reads as "" and so yields 0.
            // NumberStyles.Any also accepts currency symbols and group separators in the table's
            // locale.
            if (!double.TryParse(row[column]?.ToString(),
                System.Globalization.NumberStyles.Any, dt.Locale, out var v))
                return 0d;
            return v;
        }

        // Safe string-column read; returns "" when the column is absent.
        private static string KotColStr(DataRow row, string column)
        {
            var dt = row.Table;
            if (!dt.Columns.Contains(column)) return "";
            return (row[column]?.ToString() ?? "").Trim();
        }

        // ------------------------------------------------------------------
        // runningorderstock grouping by VGroupName + VGroupCode (qty == 1)
        // ------------------------------------------------------------------

        private static string KotVariationGroupName(DataRow m) => KotColStr(m, "VGroupName");

        /// <summary>
        /// A row counts only when VGroupCode is non-empty after trimming and |Qty| is 1 within
        /// 0.0001. Qty -1 and 1.00005 pass, while 2 or an unparsable Qty (read as 0) do not.
        /// </summary>
        private static bool KotIsSingleVariationRow(DataRow m) =>
            KotColStr(m, "VGroupCode").Length > 0
            && Math.Abs(Math.Abs(KotColDouble(m, "Qty")) - 1d) < 0.0001;

        private static string KotVariationGroupCode(DataRow m) => KotColStr(m, "VGroupCode");

        private static ZendeRix.Models.Sealed.Customer MapCustomer(MySqlDataReader r)
        {
            // A NULL moredetails becomes "{}", so TryDeserialize gets an empty JSON object rather
            // than null.
            var json = r.IsDBNull(r.GetOrdinal("moredetails")) ? "{}" : r.GetString("moredetails");
            // Every listed column must be in the result set, because GetOrdinal throws for a
            // missing name. NULL text becomes "", and NULL numbers and dates stay null.
            var customer = new ZendeRix.Models.Sealed.Customer
            {
                Id = r.IsDBNull(r.GetOrdinal("id"))
                    ? string.Empty : r.GetString("id"),
                SlNo = r.IsDBNull(r.GetOrdinal("slno"))
                    ? (int?)null : r.GetInt32("slno"),
                Name = r.IsDBNull(r.GetOrdinal("Name"))
                    ? string.Empty : r.GetString("Name"),
                Address = r.IsDBNull(r.GetOrdinal("address"))
                    ? string.Empty : r.GetString("address"),
                Code = r.IsDBNull(r.GetOrdinal("code"))
                    ? string.Empty : r.GetString("code"),
                Credit = r.IsDBNull(r.GetOrdinal("Credit"))
                    ? (double?)null : r.GetDouble("Credit"),
                DueDate = r.IsDBNull(r.GetOrdinal("DueDate"))
                    ? (DateTime?)null : r.GetDateTime("DueDate"),
                Giftcard = r.IsDBNull(r.GetOrdinal("Giftcard"))
                    ? string.Empty : r.GetString("Giftcard"),
                MobNo = r.IsDBNull(r.GetOrdinal("MobNo"))
                    ? string.Empty : r.GetString("MobNo"),
                UID = r.IsDBNull(r.GetOrdinal("UID"))
                    ? string.Empty : r.GetString("UID"),
                Place = r.IsDBNull(r.GetOrdinal("place"))
                    ? string.Empty : r.GetString("place"),
                Group = r.IsDBNull(r.GetOrdinal("group"))
                    ? string.Empty : r.GetString("group"),
                State = r.IsDBNull(r.GetOrdinal("state"))
                    ? string.Empty : r.GetString("state"),
                GSTIN = r.IsDBNull(r.GetOrdinal("GSTIN"))
                    ? string.Empty : r.GetString("GSTIN"),
                Statecode = r.IsDBNull(r.GetOrdinal("statecode"))
                    ? string.Empty : r.GetString("statecode"),
                Point = r.IsDBNull(r.GetOrdinal("Point"))
                    ? (double?)null : r.GetDouble("Point"),
                Opening = r.IsDBNull(r.GetOrdinal("opening"))
                    ? (double?)null : r.GetDouble("opening"),
                OpeningDate = r.IsDBNull(r.GetOrdinal("openingDate"))
                    ? (DateTime?)null : r.GetDateTime("openingDate"),
                Status = r.IsDBNull(r.GetOrdinal("status"))
                    ? string.Empty : r.GetString("status"),
                Moredetails = ZendeRixHelper.TryDeserialize<CusMoreLis>(
                    json)
            };

            return customer;
        }

        private static ZendeRix.Models.Sealed.Supplier MapSupplier(MySqlDataReader r)
        {
            // A NULL moredetails becomes "{}", as in MapCustomer.
            var json = r.IsDBNull(r.GetOrdinal("moredetails")) ? "{}" : r.GetString("moredetails");
            // Unlike Customer.Id, a NULL SupplierId stays null. SupplierName is read from the
            // column "Supplier".
            var supplier = new ZendeRix.Models.Sealed.Supplier
            {
                SupplierId = r.IsDBNull(r.GetOrdinal("SupplierId"))
                    ? null : r.GetString("SupplierId"),
                SupplierName = r.IsDBNull(r.GetOrdinal("Supplier"))
                    ? string.Empty : r.GetString("Supplier"),
                Detail = r.IsDBNull(r.GetOrdinal("detail"))
                    ? string.Empty : r.GetString("detail"),
                ShopAddress = r.IsDBNull(r.GetOrdinal("ShopAddress"))
                    ? string.Empty : r.GetString("ShopAddress"),
                ShopName = r.IsDBNull(r.GetOrdinal("ShopName"))
                    ? string.Empty : r.GetString("ShopName"),
                SupplierEmail = r.IsDBNull(r.GetOrdinal("SupplierEmail"))
                    ? string.Empty : r.GetString("SupplierEmail"),
                SupplierMob = r.IsDBNull(r.GetOrdinal("SupplierMob"))
                    ? string.Empty : r.GetString("SupplierMob"),
                GST = r.IsDBNull(r.GetOrdinal("GST"))
                    ? string.Empty : r.GetString("GST"),
                Opening = r.IsDBNull(r.GetOrdinal("Opening"))
                    ? (double?)null : r.GetDouble("Opening"),
                OpeningDate = r.IsDBNull(r.GetOrdinal("OpeningDate"))
                    ? (DateTime?)null : r.GetDateTime("OpeningDate"),
                Status = r.IsDBNull(r.GetOrdinal("status"))
                    ? string.Empty : r.GetString("status"),
                Moredetails = ZendeRixHelper.TryDeserialize<supplier_moredetails>(
                    json)
            };

            return supplier;
        }

        // Builds a select column with its alias; ungrouped queries wrap the
        // expression in ANY_VALUE().
        private static string AliasColumn(string expr,
        string @alias, bool grouped) => grouped
                ? expr + " AS '" + @alias + "'"
                : "ANY_VALUE(" + expr + ") AS '" + @alias + "'";

        // Reads the current row into an object[]; the column names are taken
        // from the first row read and kept in Columns.
        private sealed class ColumnCapture
        {
            public string[] Columns;

            public object[] ReadRow(MySqlDataReader reader)
            {
                // Names are fixed by the first call only. A later reader with a different column
                // set keeps the first names, and FieldCount may no longer match Columns.Length.
                if (Columns == null)
                {
                    Columns = new string[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        Columns[i] = reader.GetName(i);
                    }
                }

                // A new array is allocated per row, so callers may keep each returned row. NULL
                // fields arrive as DBNull.Value.
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                return values;
            }
        }
    }

}
