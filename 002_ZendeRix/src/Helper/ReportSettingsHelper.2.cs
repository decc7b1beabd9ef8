using ZendeRix.Models;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.Helper;

/// <summary>
/// Provides shared column-filtering logic used by <see cref="ReportView"/> and
/// <see cref="VReport.ExportXLSX"/>.
/// </summary>
public static class ReportSettingsHelper
{
    /// <summary>
    /// Filters and renames the children of every row in <paramref name="rows"/>
    /// according to <paramref name="settings"/>.
    /// Returns the original list unchanged if <paramref name="settings"/> is null
    /// or contains no columns.
    /// </summary>
    /// <param name="rows">Raw data rows produced by the report query.</param>
    /// <param name="settings">
    /// Previously saved layout.  Only visible columns are included; header titles
    /// are overridden by the saved text.  Columns also present in the data but NOT
    /// in the settings list are dropped entirely.
    /// </param>
    public static List<ReportDataNode> ApplySettings(List<ReportDataNode> rows, ReportExportSettings settings)
    {
        // Returns the same list instance, not a copy, when there is nothing to apply.
        if (settings is null || rows is null || !rows.Any())
            return rows;

        if (settings.Columns is null || !settings.Columns.Any())
            return rows;

        List<ReportDataNode> result = new List<ReportDataNode>();

        // Discover the "ordered" columns from the first row that has cells for filtering
        // basis. We always build rows from this reference to ensure key-based filtering.
        ReportDataNode? firstRow = rows.FirstOrDefault(r => r.Children is not null && r.Children.Any()) ?? rows.First();
        if (firstRow.Children is null || !firstRow.Children.Any())
            return rows;

        List<ReportDataNode> orderedColumns = firstRow.Children.OrderBy(x => x.OrderNo).ToList();

        // Build a lookup of saved visible columns by Value (field path) once.
        Dictionary<string, ReportDataNode> savedByValue = settings.Columns
            .Where(c => c.IsVisible)
            .ToDictionary(c => c.Value, c => c);

        // Build the list of (orderedCell, savedCell) pairs, preserving the
        // column order of the data rows.
        List<(ReportDataNode ordered, ReportDataNode settingsCell, int pos)> orderedPairs = new();
        // Positions are renumbered 1..n over kept columns only, in data order rather than saved
        // order. E.g. data columns A,B,C with A and C visible give A=1, C=2.
        int newPos = 1;
        foreach (ReportDataNode orderedCell in orderedColumns)
        {
            if (!savedByValue.TryGetValue(orderedCell.Key, out ReportDataNode? saved))
                continue; // Column exists in data but user hid/removed it — skip

            orderedPairs.Add((orderedCell, saved, newPos++));
        }

        if (!orderedPairs.Any())
            return new List<ReportDataNode>(); // No columns match at all

        // Re-build every row (group + child) with the filtered column set.
        // Always reconstruct rows from the reference using keys to maintain ordering consistency.
        foreach (ReportDataNode row in rows)
        {
            if (row.IsGroup)
            {
                ReportDataNode groupRow = new ReportDataNode
                {
                    Title     = row.Title,
                    IsGroup   = true,
                    IsChild   = row.IsChild,
                    IsSummary = row.IsSummary,
                    Note      = row.Note
                };

                List<ReportDataNode> groupCells = row.Children ?? new List<ReportDataNode>();
                groupRow.Children = orderedPairs.Select(pair =>
                {
                    // Find the source cell by Key, not by position.
                    ReportDataNode? cell = groupCells.OrderBy(x => x.OrderNo).FirstOrDefault(c => c.Key == pair.ordered.Key);
                    ReportDataNode displayCell = pair.settingsCell ?? pair.ordered;
                    if (cell is null)
                        return new ReportDataNode(pair.pos, displayCell.Title, "", displayCell.Width, pair.ordered.IsNumeric, true) 
                        { Key = pair.ordered.Key };
                    return new ReportDataNode(pair.pos, displayCell.Title, cell.Value, displayCell.Width, pair.ordered.IsNumeric, true) 
                    { Key = pair.ordered.Key };
                }).ToList();
                result.Add(groupRow);
            }
            else
            {
                // Non-group rows do not keep their Title.
                ReportDataNode childRow = new ReportDataNode
                {
                    IsGroup   = false,
                    IsChild   = row.IsChild,
                    IsSummary = row.IsSummary,
                    Note      = row.Note
                };

                List<ReportDataNode> rowCells = row.Children ?? new List<ReportDataNode>();
                childRow.Children = orderedPairs.Select(pair =>
                {
                    // Find the source cell by Key, not by position.
                    ReportDataNode? cell = rowCells.OrderBy(x => x.OrderNo).FirstOrDefault(c => c.Key == pair.ordered.Key);
                    ReportDataNode displayCell = pair.settingsCell ?? pair.ordered;
                    if (cell is null)
                        return new ReportDataNode(pair.pos, displayCell.Title, "", displayCell.Width, pair.ordered.IsNumeric, true) 
                        { Key = pair.ordered.Key };
                    return new ReportDataNode(pair.pos, displayCell.Title, cell.Value, displayCell.Width, pair.ordered.IsNumeric, true) 
                    { Key = pair.ordered.Key };
                }).ToList();
                result.Add(childRow);
            }
        }

        return result;
    }
}
