using System.Collections.Generic;

namespace ZendeRix.Models
{
    /// <summary>
    /// The languages an item name can be translated into (the item master's translate target,
    /// SettingsModel ItemTranslateLang): each with its name and the language code the translate
    /// call (PelbeVanHelper1.TranslateText) takes. A language without a code is not offered.
    /// </summary>
    public static class TranslatorLanguageMd
    {
        public class TranslatorLanguagesSingle
        {
            /// <summary>The language's name as shown.</summary>
            public string Lang { get; set; } = "";
            /// <summary>The translate code, e.g. "ar".</summary>
            public string GCode { get; set; } = "";

            public override string ToString() => Lang;
        }

        public static List<TranslatorLanguagesSingle> Languages { get; } = new()
        {
            new() { Lang = "Arabic", GCode = "ar" },
            new() { Lang = "Bengali", GCode = "bn" },
            new() { Lang = "Chinese (Simplified)", GCode = "zh-CN" },
            new() { Lang = "English", GCode = "en" },
            new() { Lang = "French", GCode = "fr" },
            new() { Lang = "German", GCode = "de" },
            new() { Lang = "Gujarati", GCode = "gu" },
            new() { Lang = "Hindi", GCode = "hi" },
            new() { Lang = "Indonesian", GCode = "id" },
            new() { Lang = "Kannada", GCode = "kn" },
            new() { Lang = "Malay", GCode = "ms" },
            new() { Lang = "Malayalam", GCode = "ml" },
            new() { Lang = "Marathi", GCode = "mr" },
            new() { Lang = "Nepali", GCode = "ne" },
            new() { Lang = "Persian", GCode = "fa" },
            new() { Lang = "Portuguese", GCode = "pt" },
            new() { Lang = "Punjabi", GCode = "pa" },
            new() { Lang = "Russian", GCode = "ru" },
            new() { Lang = "Sinhala", GCode = "si" },
            new() { Lang = "Spanish", GCode = "es" },
            new() { Lang = "Tamil", GCode = "ta" },
            new() { Lang = "Telugu", GCode = "te" },
            new() { Lang = "Turkish", GCode = "tr" },
            new() { Lang = "Urdu", GCode = "ur" },
        };
    }
}
