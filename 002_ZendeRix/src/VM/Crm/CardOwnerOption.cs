namespace ZendeRix.VM.Crm;

/// <summary>
/// A customer or staff member a card can belong to. Detail is the mobile number, which the owner
/// search also matches.
/// </summary>
public sealed record CardOwnerOption(string Id, string Name, string Detail)
{
    public string Name { get; init; } = Name ?? "";
    public string Detail { get; init; } = Detail ?? "";

    public override string ToString() => string.IsNullOrEmpty(Detail) ? Name : Name + "  ·  " + Detail;
}
