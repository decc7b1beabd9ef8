/*
 * Builds a small three-object PDF by hand, records each object's byte offset in a cross-reference
 * table, and passes it through PdfEmbedHelper.EmbedXmlInPdf. It then follows the startxref and
 * /Prev chain through every table in the result. Each in-use entry's offset must land on its
 * object header, and the catalog must now name the embedded data.
 */
using System.Text;
using System.Text.RegularExpressions;
using ZendeRix.Helper;

namespace Security.Tests.Helper;

public class PdfEmbedHelperTests
{
    [Fact]
    public void EveryTableEntryPointsAtItsObjectWhenTheCatalogComesFirst()
    {
        var pdf = new StringBuilder("%PDF-1.4\n");
        string[] bodies = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R >>" };
        var offsets = new List<int>();
        for (int i = 0; i < bodies.Length; i++)
        {
            // The offset is taken before the object is appended, so it is where "N 0 obj" starts.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{bodies[i]}\nendobj\n");
        }
        int table = pdf.Length;
        pdf.Append("xref\n0 4\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
        pdf.Append($"trailer\n<< /Size 4 /Root 1 0 R >>\nstartxref\n{table}\n%%EOF\n");

        // Latin1 maps each byte to one char, so string indexes in the output equal byte offsets in
        // the file.
        string output = Encoding.Latin1.GetString(PdfEmbedHelper.EmbedXmlInPdf(Encoding.Latin1.GetBytes(pdf.ToString()), "<a/>"));

        // Walks every table from startxref back through /Prev; each entry must land on "N 0 obj".
        int at = int.Parse(Regex.Match(output, @"startxref\n(\d+)\n%%EOF\n$").Groups[1].Value);
        int checkedEntries = 0;
        while (true)
        {
            Assert.StartsWith("xref\n", output.Substring(at));
            string[] lines = output.Substring(at).Split('\n');
            int k = 1;
            // Each subsection opens with a "start count" header, followed by count entry lines,
            // until the trailer line.
            for (; !lines[k].StartsWith("trailer"); )
            {
                string[] head = lines[k++].Split(' ');
                for (int n = int.Parse(head[0]), end = n + int.Parse(head[1]); n < end; n++, k++)
                {
                    // Only in-use entries, which end in "n ", carry an object offset; the free
                    // head entry ends in "f " and is skipped.
                    if (lines[k].EndsWith("n "))
                    {
                        Assert.StartsWith($"{n} 0 obj", output.Substring(int.Parse(lines[k][..10])));
                        checkedEntries++;
                    }
                }
            }
            // When the loop ends, k is on the trailer line, so k + 1 is the trailer dictionary
            // that may hold /Prev.
            Match prev = Regex.Match(lines[k + 1], @"/Prev (\d+)");
            if (!prev.Success)
                break;
            at = int.Parse(prev.Groups[1].Value);
        }
        // Seven in-use entries are expected across all the tables walked.
        Assert.Equal(7, checkedEntries);
        Assert.Contains("1 0 obj\n<< /Type /Catalog /Pages 2 0 R  /Names 6 0 R>>\nendobj", output);
    }
}
