/*
 * Checks the PRN label-file reader. PrnElement.Parse turns one drawing command into an element,
 * keeping quoted fields whole, and gives null for commands that draw nothing.
 * PrnProfile.FromFileContent reads size, gap and cutter settings and keeps only the drawing lines
 * as the template.
 */
using ZendeRix.VM;

namespace Security.Tests.VM;

public class PrnProfileTests
{
    [Fact]
    public void LabelTemplateLinesParseAndPageSettingsComeFromThePrnFile()
    {
        // Quoted content may hold commas; non-drawing commands give no element.
        var text = PrnElement.Parse("TEXT 20,18,\"0\",0,10,10,\"Milk, 1 L\"");
        Assert.True(text!.IsText);
        Assert.Equal("Milk, 1 L", text.Content);
        var bar = PrnElement.Parse("BARCODE 436,118,\"128\",48,0,0,2,4,\"A123\"");
        // The BARCODE fields read as type 128, height 48, human-readable flag 0 as false, and
        // content A123.
        Assert.Equal(("128", "48", false, "A123"), (bar!.BarType, bar.Height, bar.Human, bar.Content));
        Assert.Null(PrnElement.Parse("PRINT 1,1"));

        var profile = PrnProfile.FromFileContent("SIZE 50 mm, 25 mm\r\nGAP 2 mm, 0 mm\r\nSET CUTTER ON\r\nCLS\r\nQRCODE 300,18,L,4,A,0,\"{id}\"\r\nPRINT 1,1");
        Assert.Equal(("50", "25", (double?)2.0, (bool?)true), (profile.BarW, profile.BarH, profile.BarGapV, profile.BarCutter));
        Assert.Equal("QRCODE 300,18,L,4,A,0,\"{id}\"", profile.PrnTemplate);
        // The file has no tear setting, so BarTear stays null.
        Assert.Null(profile.BarTear);
    }
}
