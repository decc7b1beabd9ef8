namespace ZendeRix.VM.Transport;

/// <summary>One labelled figure in a preview section.</summary>
public sealed record PreviewField(string Label, string Value);
