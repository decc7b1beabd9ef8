using System.Globalization;
using ZendeRix.Properties.language;

namespace Security.Tests.Properties;

public class LangTests
{
    [Fact]
    public void LangReadsTheDesignerTextFromTheEmbeddedResx()
    {
        // Texts as the Designer comments give them ("Looks up a localized string similar to ...").
        Assert.Equal("Appearance & Behavior", lang.AppearanceBehavior);
        Assert.Equal("Absent/Present", lang.ResourceManager.GetString("Absent/Present", CultureInfo.InvariantCulture));
    }
}
