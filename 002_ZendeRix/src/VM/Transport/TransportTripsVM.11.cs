/*
 * Formats dates, numbers and money as text for the transport trips view, and builds preview
 * sections that list only the fields holding a value.
 */
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

public partial class TransportTripsVM : ObservableObject, ZendeRix.VM.Transport.ITransportLive
{
    /// <summary>
    /// Static placeholders marked by Id -1; each is one instance shared by every view model.
    /// </summary>
    private static readonly TransportOrder NoOrder = new() { Id = -1 };
    private static readonly TransportPermit NoPermit = new() { Id = -1 };

    /// <summary>
    /// A null date gives an empty string, and the invariant culture keeps the output the same on
    /// every machine.
    /// </summary>
    internal static string FormatDate(DateTime? d, string f = "dd-MM-yyyy")
    {
        if (!d.HasValue)
        {
            return "";
        }
        return d.Value.ToString(f, CultureInfo.InvariantCulture);
    }

    internal static string FormatNumber(double v) => TransportCommon.Num(v);

    internal static string FormatMoney(double v) => TransportCommon.Money(v);

    /// <summary>Adds a preview section holding only the fields that have a value; an all-blank section is skipped.</summary>
    private void AddPreviewSection(string title, params (string Label, string Value)[] fields)
    {
        // Null, empty and whitespace-only values are all dropped.
        var shown = fields
            .Where(f => !string.IsNullOrWhiteSpace(f.Value))
            .Select(f => new PreviewField(f.Label, f.Value))
            .ToList();
        if (shown.Count > 0)
        {
            PreviewSections.Add(new PreviewSection(title, shown));
        }
    }

    public sealed record StepPointRow(string Step, string When, string Url, string Accuracy);
}
