namespace ZendeRix.VM.More;

/// <summary>
/// The choices for what a table does after its bill is saved, listed on the organisation rules page.
/// No choice is defined or stored anywhere in the program yet, so the list is empty.
/// </summary>
public static class TableAfterBillingOptions
{
    public static List<string> All { get; } = new();

    /// <summary>The text shown for <paramref name="key"/>.</summary>
    public static string Display(string key) => key;
}
