namespace ZendeRix.Models;

/// <summary>
/// WhatsAppWeb is 0, the default engine.
/// </summary>
public enum WhatsAppEngineType
{
    WhatsAppWeb,
    Baileys,
    /// <summary>The PelbeVan_WA.exe engine shipped with the program.</summary>
    Bundled
}
