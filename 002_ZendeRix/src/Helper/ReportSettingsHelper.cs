/*
 * Reshapes already-mapped report rows to match export settings. It keeps only visible,
 * non-shop-header setting columns whose Value equals a cell Key in the first row that has cells,
 * in that row's OrderNo order. Every row is then rebuilt with just those cells. Titles and widths
 * come from the setting columns, numeric flags from the template row's cells, and text and colours
 * from each row's own cells. Group rows keep their title and value; other rows lose both.
 */
using ZendeRix.Models;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.Helper;
public static class ReportSettingsHelper
{
    public static List<ReportDataNode> ApplySettings(List<ReportDataNode> rows, ReportExportSettings settings)
    {
        // Missing settings, rows or setting columns return the input list itself, unfiltered.
        if (settings == null || rows == null || !rows.Any()) return rows;
        if (settings.Columns == null || !settings.Columns.Any()) return rows;

        var result = new List<ReportDataNode>();
        var template = rows.FirstOrDefault(r => r.Children != null && r.Children.Any()) ?? rows.First();
        if (template.Children == null || !template.Children.Any()) return rows;

        var baseHeader = template.Children.OrderBy(x => x.OrderNo).ToList();

        // ToDictionary throws if two visible setting columns share the same Value.
        var lookup = settings.Columns.Where(c => c.IsVisible && !c.IsShopHeaderField()).ToDictionary(c => c.Value, c => c);
        var selected = new List<(ReportDataNode src, ReportDataNode dest, int sizedOrder)>();
        int so = 1;
        // Order follows the template, not the settings list, and sizedOrder renumbers densely:
        // template keys A, B, C with only A and C visible give A=1, C=2.
        foreach (var h in baseHeader)
        {
            if (lookup.TryGetValue(h.Key, out var dest))
                selected.Add((h, dest, so++));
        }

        if (!selected.Any())
        {
            // Unlike the early returns above, having no matching column yields an empty list
            // rather than the input rows.
            return new List<ReportDataNode>();
        }

        foreach (var r in rows)
        {
            if (r.IsGroup)
            {
                var groupRow = new ReportDataNode
                {
                    Title = r.Title,
                    Value = r.Value,
                    IsGroup = true,
                    IsChild = r.IsChild,
                    IsSummary = r.IsSummary,
                    IsBlockStart = r.IsBlockStart,
                    Note = r.Note
                };

                var groupCells = r.Children ?? new List<ReportDataNode>();
                groupRow.Children = selected.Select(m =>
                {
                    // Sorting first means that among cells sharing a Key the one with the lowest
                    // OrderNo wins; a row lacking the key gets an empty cell with the setting's
                    // title and width.
                    var c = groupCells.OrderBy(x => x.OrderNo).FirstOrDefault(c => c.Key == m.src.Key);
                    var destCol = m.dest ?? m.src;
                    if (c == null)
                        return new ReportDataNode(m.sizedOrder, destCol.Title, "", destCol.Width, m.src.IsNumeric, true) { Key = m.src.Key };
                    return new ReportDataNode(m.sizedOrder, destCol.Title, c.Value, destCol.Width, m.src.IsNumeric, true)
                    {
                        Key = m.src.Key,
                        BackColor = c.BackColor,
                        TextColor = c.TextColor,
                        CenterText = c.CenterText
                    };
                }).ToList();

                result.Add(groupRow);
            }
            else
            {
                // Non-group rows are rebuilt without Title or Value.
                var childRow = new ReportDataNode
                {
                    IsGroup = false,
                    IsChild = r.IsChild,
                    IsSummary = r.IsSummary,
                    IsBlockStart = r.IsBlockStart,
                    Note = r.Note
                };

                var rowCells = r.Children ?? new List<ReportDataNode>();
                childRow.Children = selected.Select(m =>
                {
                    var c = rowCells.OrderBy(x => x.OrderNo).FirstOrDefault(cc => cc.Key == m.src.Key);
                    var destCol = m.dest ?? m.src;
                    if (c == null)
                        return new ReportDataNode(m.sizedOrder, destCol.Title, "", destCol.Width, m.src.IsNumeric, true) { Key = m.src.Key };
                    return new ReportDataNode(m.sizedOrder, destCol.Title, c.Value, destCol.Width, m.src.IsNumeric, true)
                    {
                        Key = m.src.Key,
                        BackColor = c.BackColor,
                        TextColor = c.TextColor,
                        CenterText = c.CenterText
                    };
                }).ToList();

                result.Add(childRow);
            }
        }

        return result;
    }
}
