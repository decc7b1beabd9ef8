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
    /// DefaultVisibility is true.
    /// </summary>
    public ReportDataNode(int order, string title, string value, int width = 1, bool isNumeric = false, bool defaultVisibility = true)
    {
        Title = title;
        Value = value;
        OrderNo = order;
        Width = width;
        IsNumeric = isNumeric;
        DefaultVisibility = defaultVisibility;
        IsVisible = defaultVisibility;
    }

    [DefaultValue("")]
    public string Value { get; set; }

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

    public ReportFooterNode(string title, string? _value = null, bool isTotal = false)
    {
        Title = title;
        Value = _value;
        IsTotal = isTotal;
    }

    public string? Value { get; set; }
    public string? Note { get; set; }
    public bool IsTotal { get; set; }
}
