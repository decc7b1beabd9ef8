using MySqlConnector;
using ZendeRix.cs;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// Reads a column of a bill's row by name without throwing on NULL or on a column the query
/// does not return: the invoice load reads rows from several tables whose columns differ.
/// </summary>
public static class MySqlDataReaderExtensions
{
    private static int Ordinal(MySqlDataReader r, string column)
    {
        for (int i = 0; i < r.FieldCount; i++)
            if (string.Equals(r.GetName(i), column, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    private static bool IsNull(MySqlDataReader r, string column, out int i)
    {
        i = Ordinal(r, column);
        return i < 0 || r.IsDBNull(i);
    }

    /// <summary>The column as text; null when it is NULL or missing.</summary>
    public static string? SafeGetString(this MySqlDataReader r, string column)
        => IsNull(r, column, out int i) ? null : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);

    public static string? GetStringOrNull(this MySqlDataReader r, string column) => SafeGetString(r, column);

    public static double SafeGetDouble(this MySqlDataReader r, string column) => PelbeVanDb.SafeDouble(r, column);

    public static int SafeGetInt(this MySqlDataReader r, string column) => PelbeVanDb.SafeInt(r, column);

    /// <summary>The column as a whole number; null when it is NULL, missing or not a number.</summary>
    public static int? SafeGetInt32Nullable(this MySqlDataReader r, string column)
    {
        if (IsNull(r, column, out int i)) return null;
        var v = r.GetValue(i);
        try { return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch (Exception) { return null; }
    }

    /// <summary>The column as a date; null when it is NULL, missing or no date.</summary>
    public static DateTime? SafeGetDateTime(this MySqlDataReader r, string column)
    {
        if (IsNull(r, column, out int i)) return null;
        var v = r.GetValue(i);
        if (v is DateTime d) return d;
        return DateTime.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var p) ? p : null;
    }

    public static DateTime? MyGetDateTime(this MySqlDataReader r, string column) => SafeGetDateTime(r, column);
}
