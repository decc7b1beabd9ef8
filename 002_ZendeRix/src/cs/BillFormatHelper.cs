using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZendeRix.Constants;
using ZendeRix.Models;

namespace ZendeRix.cs;

/// <summary>
/// Order list stores a literal display name <c>Order</c> in <c>BILLJSON</c> when no custom format was saved.
/// All preview/print paths must map that placeholder to the default order template.
/// </summary>
public static class BillFormatHelper
{
    /// <summary>
    /// Returns false for null or blank input. Otherwise it trims and matches "Order" or "Orders" in
    /// any case, e.g. "  orders " -&gt; true.
    /// </summary>
    public static bool IsGenericOrderBillPlaceholder(string? billJson)
    {
        if (string.IsNullOrWhiteSpace(billJson))
            return false;

        var t = billJson.Trim();
        return string.Equals(t, "Order", System.StringComparison.OrdinalIgnoreCase)
               || string.Equals(t, "Orders", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sales-order class: uses the default order form when bill is empty or the generic <c>Order</c> placeholder.
    /// </summary>
    public static bool UsesSalesOrderBillTemplate(string? table, BillMode billMode)
    {
        // The table name alone is enough, whatever the billMode.
        if (string.Equals(table, "orders", System.StringComparison.OrdinalIgnoreCase))
            return true;

        return billMode is BillMode.SalesOrder or BillMode.PosOrder or BillMode.TabOrder or BillMode.RunningOrder or BillMode.BookOrder or BillMode.ValteroOrder;
    }

    public static string EffectiveSalesOrderBillJson(string? savedBillJson, string? orderFormDefault)
    {
        // Blank or placeholder input gives the order default, or "" when there is none. Otherwise
        // the saved name is trimmed, e.g. " Custom1 " -> "Custom1".
        if (string.IsNullOrWhiteSpace(savedBillJson) || IsGenericOrderBillPlaceholder(savedBillJson))
            return orderFormDefault ?? string.Empty;

        return savedBillJson.Trim();
    }

    /// <summary>Bill template name for preview/print — mirrors <see cref="BillFormatHelper.EffectiveSalesOrderBillJson"/>.</summary>
    public static string ResolveForPrint(string? savedBillJson, string? table, BillMode billMode, string? orderFormDefault, string? estimateFormDefault)
    {
        // Estimates are checked before orders, and here the "Order" placeholder gets no special
        // mapping. A saved "Order" is returned as it stands.
        if (string.Equals(table, "estimate", System.StringComparison.OrdinalIgnoreCase)
            || billMode is BillMode.Estimate or BillMode.BookEst)
        {
            if (!string.IsNullOrWhiteSpace(savedBillJson))
                return savedBillJson.Trim();
            
            return estimateFormDefault ?? string.Empty;
        }

        if (UsesSalesOrderBillTemplate(table, billMode))
            return EffectiveSalesOrderBillJson(savedBillJson, orderFormDefault);

        // Sales and other modes have no default template, so a blank saved value yields "".
        if (!string.IsNullOrWhiteSpace(savedBillJson))
            return savedBillJson.Trim();

        return string.Empty;
    }

    /// Job card templates are named <c>JobCardSale</c>, <c>JobCardOrder</c>, <c>JobCardEst</c> in the print folder,
    /// plus device-set lists — each may carry variants (e.g. <c>JobCardSale-print58mm.json</c>).
    public enum JobCardFormatKind
    {
        Estimate,
        Order,
        Sale
    }

    public static JobCardFormatKind JobCardKindForTable(string? table)
    {
        if (string.Equals(table, "estimate", System.StringComparison.OrdinalIgnoreCase))
            return JobCardFormatKind.Estimate;
        if (string.Equals(table, "orders", System.StringComparison.OrdinalIgnoreCase))
            return JobCardFormatKind.Order;
        return JobCardFormatKind.Sale;
    }

    /// <summary>
    /// Sale and any other value fall to JobCardSale. This name is also the file prefix that
    /// JobCardFormats searches for.
    /// </summary>
    public static string JobCardDefaultTemplate(JobCardFormatKind kind) => kind switch
    {
        JobCardFormatKind.Estimate => "JobCardEst",
        JobCardFormatKind.Order    => "JobCardOrder",
        _                          => "JobCardSale",
    };

    /// <summary>Strip <c>.json</c> for matching names like <c>JobCardSale-print58mm</c> to <c>JobCardSale</c>.</summary>
    public static string TemplateStem(string? name)
    {
        var n = (name ?? "").Trim();
        // n[..^5] drops the 5 characters of ".json", e.g. "JobCardSale-print58mm.json" ->
        // "JobCardSale-print58mm".
        return n.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase)
            ? n[..^5]
            : n;
    }

    /// Distinct bill template names (stored as listed, e.g. <c>JobCardSale-print58mm.json</c>) for jobcard import.
    public static System.Collections.Generic.List<string> JobCardFormats(JobCardFormatKind kind)
    {
        var result = new System.Collections.Generic.List<string>();
        // Duplicates are detected by stem, ignoring case. The first occurrence wins, so a file in
        // the print folder takes precedence over a device-set entry with the same stem.
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        void Add(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;
            if (seen.Add(TemplateStem(name)))
                result.Add(name.Trim());
        }

        try
        {
            var folder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            if (Directory.Exists(folder))
            {
                var prefix = JobCardDefaultTemplate(kind);
                // Only the top level is searched. Names are kept with their ".json" extension.
                foreach (var path in Directory.GetFiles(folder, prefix + "*.json", SearchOption.TopDirectoryOnly))
                    Add(Path.GetFileName(path));
            }
        }
        catch
        {
            // ignore — still offer device-set lists
        }

        var s = SettingsModel._PelbevanSet;
        if (s != null)
        {
            // For sales, BillList1 to BillList4 are merged in that order. Null entries or names
            // are dropped by Add.
            IEnumerable<string?> fromSet = kind switch
            {
                JobCardFormatKind.Estimate => s.EstimateList.Select(x => x?.Name),
                JobCardFormatKind.Order => s.OrderFormList.Select(x => x?.Name),
                _ => s.BillList1
                    .Concat(s.BillList2)
                    .Concat(s.BillList3)
                    .Concat(s.BillList4)
                    .Select(x => x?.Name),
            };
            foreach (var n in fromSet)
                Add(n);
        }

        return result;
    }
}
