/*
 * Turns model objects into report rows. Each row is a ReportDataNode whose Children are cells, one
 * per column, with text read through ReflectionHelpers.GetValueByPath using the column's Value as
 * the path. Numeric cells use the runtime currency format when it is non-empty, else "#,##0.00",
 * both in invariant culture, and DateTime cells use dd-MM-yyyy. TBGroup models expand into a group
 * row followed by one row per AccList entry. Each cell's Key is set to the column path so
 * ReportSettingsHelper.ApplySettings can later match cells to its column settings.
 */
using static ZendeRix.Models.LargeQueryModel;
using System.Globalization;
using ZendeRix.Models;
using System.Linq;
using System.Collections.Generic;
using System;

namespace ZendeRix.Helper;

/// <summary>
/// Utility for mapping top-level model objects into ReportDataNode rows based on column mapping.
/// </summary>
public static class ReportRowMapper
{
    /// <summary>
    /// Columns and models are read in order; the output has one row per non-group model and 1 +
    /// AccList.Count rows per TBGroup. Returns an empty list when no columns remain after shop
    /// header fields are removed.
    /// </summary>
    public static List<ReportDataNode> MapModelsToRows<TModel>(
        IEnumerable<TModel> models,
        List<ReportDataNode> columns)
    {
        var rows = new List<ReportDataNode>();
        if (columns == null || columns.Count == 0) return rows;

        // Mapped model columns only; shop header fields are skipped.
        columns = columns.Where(c => !c.IsShopHeaderField()).ToList();
        if (columns.Count == 0) return rows;

        string numericFormat = "#,##0.00";
        // Read on every call; when it is empty, numeric values fall back to numericFormat.
        string format = PelbevanPref._runtime._CurrencyList.CurrencyExcelFormat;
        int rowIndex = 0;

        foreach (var m in models)
        {
            rowIndex++;
            if (m is TBGroup tg)
            {
                var groupNode = MapObjectToHierarchy(tg, columns, numericFormat, format);
                groupNode.Title = string.IsNullOrWhiteSpace(tg.MainGroupName) ? tg.MainGroup : tg.MainGroupName;
                groupNode.IsGroup = true;
                groupNode.IsChild = false;
                // The group value is the text of the last numeric cell with non-blank text: cells
                // Debit "10.00" and Balance "25.00" give "25.00", and no such cell gives an empty
                // string.
                groupNode.Value = groupNode.Children?.Where(c => c.IsNumeric && !string.IsNullOrWhiteSpace(c.Value)).Select(c => c.Value).LastOrDefault() ?? "";
                rows.Add(groupNode);

                if (tg.AccList != null && tg.AccList.Any())
                {
                    foreach (var acc in tg.AccList)
                    {
                        var child = new ReportDataNode();
                        var childChildren = new List<ReportDataNode>();
                        for (int i = 0; i < columns.Count; i++)
                        {
                            var col = columns[i];
                            // The account is read first and the group second, so group-level paths
                            // fill account rows; this fallback also applies when the account
                            // member exists but holds null.
                            object? val = ReflectionHelpers.GetValueByPath(acc, col.Value);
                            if (val == null)
                            {
                                val = ReflectionHelpers.GetValueByPath(tg, col.Value);
                            }

                            string valText;
                            if (val == null) valText = string.Empty;
                            else if (col.IsNumeric)
                            {
                                // With format "#,##0.00", decimal 1234.5 becomes "1,234.50"; a
                                // value that is not IFormattable, such as a string, falls back to
                                // ToString.
                                if (val is IFormattable fv1 && !string.IsNullOrEmpty(format)) valText = fv1.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
                                else if (val is IFormattable fv2) valText = fv2.ToString(numericFormat, System.Globalization.CultureInfo.InvariantCulture);
                                else valText = val.ToString() ?? string.Empty;
                            }
                            else if (val is DateTime dt) valText = dt.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
                            else valText = val.ToString() ?? string.Empty;

                            childChildren.Add(new ReportDataNode(i + 1, col.Title, valText, col.Width, col.IsNumeric, true) { Key = col.Value });
                        }
                        child.Children = childChildren;
                        // Account rows are marked neither group nor child, the same as plain model
                        // rows.
                        child.IsChild = false;
                        rows.Add(child);
                    }
                }
            }
            else
            {
                // A null model reaches MapObjectToHierarchy as null; GetValueByPath then returns
                // null for every path, giving a row of empty cells.
                var node = MapObjectToHierarchy(m!, columns, numericFormat, format);
                rows.Add(node);
            }
        }

        return rows;
    }

    /// <summary>
    /// Produces one flat row for obj with cells in column order, OrderNo starting at 1; the
    /// formatting branches match those used for account rows in MapModelsToRows.
    /// </summary>
    private static ReportDataNode MapObjectToHierarchy(object obj, List<ReportDataNode> cols, string numericFormat, string format)
    {
        var rowNode = new ReportDataNode();
        var children = new List<ReportDataNode>();
        for (int i = 0; i < cols.Count; i++)
        {
            var col = cols[i];
            object? val = ReflectionHelpers.GetValueByPath(obj, col.Value);

            string valText;
            if (val == null) valText = string.Empty;
            else if (col.IsNumeric)
            {
                if (val is IFormattable fv1 && !string.IsNullOrEmpty(format)) valText = fv1.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
                else if (val is IFormattable fv2) valText = fv2.ToString(numericFormat, System.Globalization.CultureInfo.InvariantCulture);
                else valText = val.ToString() ?? string.Empty;
            }
            else if (val is DateTime dt) valText = dt.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
            else valText = val.ToString() ?? string.Empty;

            children.Add(new ReportDataNode(i + 1, col.Title, valText, col.Width, col.IsNumeric, true) { Key = col.Value });
        }
        rowNode.Children = children;
        rowNode.IsChild = false;
        return rowNode;
    }


    // ── private helper ───────────────────────────────────────────────────────

    /// <summary>
    /// Builds a single <see cref="ReportDataNode"/> row for <paramref name="obj"/>
    /// using dot-notation paths defined in <paramref name="cols"/>.
    /// </summary>
    private static ReportDataNode BuildRow(
        object obj,
        List<ReportDataNode> cols,
        string numericFormat,string format)
    {
        ReportDataNode row = new ReportDataNode();
        List<ReportDataNode> cells = new();

        for (int idx = 0; idx < cols.Count; idx++)
        {
            ReportDataNode col       = cols[idx];
            object?        rawValue  = ReflectionHelpers.GetValueByPath(obj, col.Value);
            string         stringValue;
            if (rawValue is null)
            {
                stringValue = string.Empty;
            }
            else if (col.IsNumeric)
            {
                // 2. Try Numeric Formatting
                if (rawValue is IFormattable formattable && !string.IsNullOrEmpty(format))
                {
                    stringValue = formattable.ToString(
                        format,
                        CultureInfo.InvariantCulture);
                }
                else
                {
                    // A numeric value that is not IFormattable skips numericFormat and uses plain
                    // ToString; a null ToString result becomes an empty string.
                    stringValue = (rawValue as IFormattable)?.ToString(
                    numericFormat,
                    CultureInfo.InvariantCulture)
                    ?? rawValue.ToString() ?? string.Empty;
                }
            }
            else if (rawValue is DateTime dt)
            {
                // 3. Date Formatting
                stringValue = dt.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
            }
            else
            {
                // 4. Standard String/Object Conversion
                stringValue = rawValue.ToString() ?? string.Empty;
            }

            // Named arguments give the same cell shape as MapObjectToHierarchy: position idx + 1,
            // the column's title and width, and Key set to the path.
            cells.Add(new ReportDataNode(
                order  : idx + 1,
                title    : col.Title,
                value    : stringValue,
                width    : col.Width,
                isNumeric: col.IsNumeric,
                defaultVisibility: true)
            {
                Key = col.Value
            });
        }

        row.Children = cells;
        row.IsChild  = false;
        return row;
    }
}
