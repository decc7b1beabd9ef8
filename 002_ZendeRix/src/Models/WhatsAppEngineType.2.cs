namespace ZendeRix.Models;

/// <summary>
/// Values are explicit, so reordering members does not change them; WhatsAppWeb is 0 and is the
/// value when unset.
/// </summary>
public enum WhatsAppEngineType
{
    /// <summary>
    /// Uses the WhatsApp Web browser embed (WebView2 / warp-merge strategy).
    /// The legacy engine — zero npm dependencies, requires an active WhatsApp Web
    /// session in Chrome / Edge / Firefox.
    /// </summary>
    WhatsAppWeb = 0,

    /// <summary>
    /// Uses the @whiskeysockets/baileys comm-server engine.
    /// No browser required; each instance authenticates as a real WhatsApp device.
    /// Requires Node.js ≥ 18.
    /// </summary>
    Baileys = 1
}
