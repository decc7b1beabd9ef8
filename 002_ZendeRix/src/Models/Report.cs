using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models;

public class ReportDataNode
{
    [JsonIgnore]
    public string Key { get; set; } = string.Empty;

    [DefaultValue("")]
    public string Title { get; set; } = string.Empty;

    public int Width { get; set; } = 1;

    [DefaultValue(true)]
    public bool DefaultVisibility { get; set; } = true; // default visibility that set by developer

    /// <summary>
    /// Written even when true, so saved layouts always carry the user's choice.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
    public bool IsVisible { get; set; } = true; // visibility that set by user

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
    public bool ShowInReport { get; set; } = true;


    public List<ReportDataNode> Children { get; set; } = [];

    [JsonIgnore]
    public bool IsChild { get; set; } = true;

    public ReportDataNode()
    {
    }

    /// <summary>
    /// Starts the user's visibility at the developer default, so a new node is visible exactly when
    /// DefaultVisibility is true. The two-column layouts (balance sheet, receipts and payments) name
    /// the row property shown with <paramref name="bindTo"/> instead of <paramref name="value"/> and
    /// style the column with <paramref name="bold"/> and <paramref name="underline"/>.
    /// </summary>
    public ReportDataNode(int order, string title, string value = null, int width = 1, bool isNumeric = false, bool defaultVisibility = true,
        string bindTo = null, bool bold = false, bool underline = false)
    {
        Title = title;
        Value = bindTo ?? value;
        OrderNo = order;
        Width = width;
        IsNumeric = isNumeric;
        DefaultVisibility = defaultVisibility;
        IsVisible = defaultVisibility;
        Bold = bold;
        Underline = underline;
    }

    [DefaultValue("")]
    public string Value { get; set; }

    [DefaultValue(false)]
    public bool Bold { get; set; }

    [DefaultValue(false)]
    public bool Underline { get; set; }

    /// <summary>The row starts a new block (a blank line or rule goes before it in the export).</summary>
    [JsonIgnore]
    public bool IsBlockStart { get; set; }

    /// <summary>Cell colours as HTML colours ("" = default).</summary>
    [JsonIgnore]
    public string BackColor { get; set; } = "";

    [JsonIgnore]
    public string TextColor { get; set; } = "";

    [JsonIgnore]
    public bool CenterText { get; set; }

    /// <summary>A field of the shop header block (ShopInfo.*), printed above the table, never a column.</summary>
    [DefaultValue(false)]
    public bool IsHeaderOnly { get; set; }

    public bool IsShopHeaderField()
        => IsHeaderOnly || (Value ?? "").StartsWith("ShopInfo.", StringComparison.Ordinal);

    public int OrderNo { get; set; }

    [JsonIgnore]
    public bool IsNumeric { get; set; }

    [DefaultValue(null)]
    public string Note { get; set; }

    /// <summary>
    /// Newtonsoft.Json calls this by name, so leaf nodes are written without a Children array.
    /// </summary>
    public bool ShouldSerializeChildren()
    {
        return Children.Any();
    }

    [JsonIgnore]
    public bool IsGroup { get; set; }

    [JsonIgnore]
    public bool IsSummary { get; set; }

    /// <summary>
    /// Null gives an empty string. Numbers use the invariant culture, so 1234.5 becomes "1,234.50"
    /// whatever the machine locale.
    /// </summary>
    public static string FormatValue(object? value, string format = "#,##0.00")
    {
        if (value == null)
            return string.Empty;

        return value is IFormattable formattable
            ? formattable.ToString(format, CultureInfo.InvariantCulture)
            : value.ToString() ?? string.Empty;
    }


    /// <summary>
    /// Depth-first, starting with this node itself, with each node before its children.
    /// </summary>
    public IEnumerable<ReportDataNode> Flatten()
    {
        yield return this;
        foreach (var node in Children.SelectMany(c => c.Flatten()))
            yield return node;
    }
}






public class ReportFooterNode
{
    public string Title { get; set; } = string.Empty;
    public List<ReportFooterNode> Children { get; set; } = [];




    public ReportFooterNode() { }

    public ReportFooterNode(string title, string? _value = null, bool isTotal = false, bool isNumeric = true, bool isBold = false, bool isEmphasized = false)
    {
        Title = title;
        Value = _value;
        IsTotal = isTotal;
        IsNumeric = isNumeric;
        IsBold = isBold;
        IsEmphasized = isEmphasized;
    }

    public string? Value { get; set; }
    public string? Note { get; set; }
    public bool IsTotal { get; set; }
    /// <summary>The value is a number (right-aligned, number format in Excel).</summary>
    public bool IsNumeric { get; set; } = true;
    public bool IsBold { get; set; }
    /// <summary>The line is highlighted (e.g. the closing balance).</summary>
    public bool IsEmphasized { get; set; }
}
