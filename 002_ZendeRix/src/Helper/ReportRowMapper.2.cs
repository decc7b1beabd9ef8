using ZendeRix.Models;
using ZendeRix.Models.LargeQueryModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZendeRix.Helper;

/// <summary>
/// Converts an <see cref="IEnumerable{T}"/> of typed model objects into the
/// <see cref="List{ReportDataNode}"/> row structure that <see cref="ReportView"/> and
/// <see cref="VReport.ExportXLSX"/> use.
/// <para>
/// Rules:
/// <list type="bullet">
///   <item><description>
///     Top-level <see cref="TBGroup"/> objects are
///     rendered as <c>ReportDataNode</c> group-header rows.  The nested
///     <see cref="TBGroup.AccList"/> is flattened into rows following the header.
///   </description></item>
///   <item><description>
///     All other objects are treated as atomic rows – each column definition in
///     <paramref name="columns"/> provides the dot-notation path and the human-readable title.
///   </description></item>
/// </list>
/// </para>
/// </summary>
public static class ReportRowMapper
{
    /// <summary>
    /// Maps a collection of typed objects to a flat <see cref="List{ReportDataNode}"/>
    /// using the supplied column definitions.
    /// </summary>
    /// <typeparam name="TModel">The element type of the source collection.</typeparam>
    /// <param name="models">The source records (e.g. the output of a DB query).</param>
    /// <param name="columns">
    /// Ordered list of <see cref="ReportDataNode"/> template cells that identify which
    /// properties to extract (via <see cref="ReportDataNode.Value"/>), their display titles and
    /// widths.
    /// </param>
    /// <returns>
    /// A flat list of <see cref="ReportDataNode"/> rows –
    /// one entry per model (plus child rows when nested collections are present).
    /// </returns>
    public static List<ReportDataNode> MapModelsToRows<TModel>(
        IEnumerable<TModel> models,
        List<ReportDataNode> columns)
    {
        List<ReportDataNode> result = new();
        // With no columns there are no cells to build, so an empty list is returned even when
        // models has records.
        if (columns == null || columns.Count == 0)
            return result;

        string numericFormat = "#,##0.00";
        // When this currency format is non-empty it wins over numericFormat for every numeric
        // column; numericFormat is only the fallback. E.g. 1234.5 with "#,##0.00" gives
        // "1,234.50".
        string format = PelbevanPref._runtime._CurrencyList.CurrencyExcelFormat;

        int counter = 0;
        foreach (TModel model in models)
        {
            counter++;

            // A TBGroup yields one header row built from its own members, then one row per account
            // in AccList.
            if (model is TBGroup group)
            {
                // -- Group header row ------------------------------------------
                ReportDataNode groupRow = BuildRow(group, columns, numericFormat,format);
                // Title carries the group name because the header's cells come from the same
                // columns as the account rows.
                groupRow.Title   = group.MainGroupName;
                groupRow.IsGroup = true;
                groupRow.IsChild = false;
                result.Add(groupRow);

                // -- Child rows ------------------------------------------------
                if (group.AccList != null && group.AccList.Any())
                {
                    foreach (TBSingle acc in group.AccList)
                    {
                        ReportDataNode childRow = new ReportDataNode();
                        List<ReportDataNode> childCells = new();

                        // This loop repeats BuildRow's formatting but adds the group fallback, so
                        // a formatting change must be made in both places.
                        for (int idx = 0; idx < columns.Count; idx++)
                        {
                            
                             ReportDataNode col = columns[idx];
                             // A member that is missing or null on the account falls back to the
                             // group's member at the same path, so group-level columns repeat on
                             // each account row.
                             object? rawValue = ReflectionHelpers.GetValueByPath(acc, col.Value);
                             if (rawValue == null)
                                rawValue = ReflectionHelpers.GetValueByPath(group, col.Value);
                             string stringValue;

                             // Null gives an empty cell, not "0".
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
                                    // A numeric column whose value is not IFormattable, such as a
                                    // string, falls back to plain ToString.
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


                            // OrderNo is the 1-based column position. Key carries the column path
                            // so ApplySettings can match cells by key rather than by position.
                            childCells.Add(new ReportDataNode(
                                orderNo : idx + 1,
                                title   : col.Title,
                                value   : stringValue,
                                width   : col.Width,
                                isNumeric: col.IsNumeric,
                                isVisible: true)
                            {
                                Key = col.Value   // field path – used by the template for lookup
                            });
                        }

                        childRow.Children  = childCells;
                        childRow.IsChild   = false;
                        result.Add(childRow);
                    }
                }
            }
            else
            {
                // -- Plain row -------------------------------------------------
                ReportDataNode row = BuildRow(model, columns, numericFormat,format);
                result.Add(row);
            }
        }

        return result;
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
        // One cell per column, in column order; a path not found on obj gives an empty cell
        // instead of failing the row.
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

            cells.Add(new ReportDataNode(
                orderNo  : idx + 1,
                title    : col.Title,
                value    : stringValue,
                width    : col.Width,
                isNumeric: col.IsNumeric,
                isVisible: true)
            {
                Key = col.Value
            });
        }

        row.Children = cells;
        row.IsChild  = false;
        return row;
    }
}
