namespace ZendeRix.Models
{
    /// <summary>A language the screens can be shown in: its name as shown and its culture code ("en", "ar" ...).</summary>
    public class LanguagesModel
    {
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";

        public override string ToString() => Name;
    }
}
