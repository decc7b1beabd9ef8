using static ZendeRix.cs.PelbeVanGstReturns;

namespace ZendeRix.VM.Finance;

/// <summary>
/// One row of a GSTR-3B table as the form prints it: its label, the taxable value and each tax
/// head. A head the form leaves blank for that row is null, not zero.
/// </summary>
public sealed class Gstr3bLine
{
    public Gstr3bLine(string code, string label, double? taxable, double? igst, double? cgst, double? sgst, double? cess)
    {
        Code = code;
        Label = label;
        Taxable = taxable;
        Igst = igst;
        Cgst = cgst;
        Sgst = sgst;
        Cess = cess;
    }

    /// <summary>A row with every head filled from the return's amounts.</summary>
    public static Gstr3bLine Full(string code, string label, Amounts a) =>
        new(code, label, a?.Taxable ?? 0, a?.Igst ?? 0, a?.Cgst ?? 0, a?.Sgst ?? 0, a?.Cess ?? 0);

    /// <summary>The table row number ("(a)", "(A)(5)"); empty for a sub-row.</summary>
    public string Code { get; }
    public string Label { get; }
    public double? Taxable { get; }
    public double? Igst { get; }
    public double? Cgst { get; }
    public double? Sgst { get; }
    public double? Cess { get; }
}

/// <summary>One row of table 5 (exempt, nil rated and non-GST inward supplies).</summary>
public sealed class Gstr3bExemptLine
{
    public Gstr3bExemptLine(string label, double interState, double intraState)
    {
        Label = label;
        InterState = interState;
        IntraState = intraState;
    }

    public string Label { get; }
    public double InterState { get; }
    public double IntraState { get; }
}

/// <summary>One tax head of the net payable: output tax, input tax credit and what is left to pay.</summary>
public sealed class Gstr3bNetLine
{
    public Gstr3bNetLine(string head, double output, double itc, double net)
    {
        Head = head;
        Output = output;
        Itc = itc;
        Net = net;
    }

    public string Head { get; }
    public double Output { get; }
    public double Itc { get; }
    public double Net { get; }
}
