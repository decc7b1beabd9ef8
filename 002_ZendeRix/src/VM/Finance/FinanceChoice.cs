namespace ZendeRix.VM.Finance;

/// <summary>
/// One entry of a finance pick list: the stored value (an account id, a mode key, a month) and
/// the text shown for it. A combo box without a display path shows the label.
/// </summary>
public sealed record FinanceChoice(string Key, string Label)
{
    public override string ToString() => Label;
}
