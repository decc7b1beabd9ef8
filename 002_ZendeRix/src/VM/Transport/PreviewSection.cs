using System.Collections.Generic;

namespace ZendeRix.VM.Transport;

/// <summary>One titled section of a preview with its fields.</summary>
public sealed record PreviewSection(string Title, List<PreviewField> Fields);
