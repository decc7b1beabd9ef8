/*
 * Embeds an XML document into an existing PDF as an attached file by appending an incremental
 * update after the original bytes. The update holds a new revision of the catalog with a /Names
 * entry, an embedded-file stream, a file specification, a names dictionary, a cross-reference
 * section and a trailer. The PDF is handled as Latin-1 text, so string indexes equal byte offsets.
 * New object numbers are taken above the highest "N 0 obj" header found. When a needed structure
 * cannot be located, the input array itself is returned.
 */
namespace ZendeRix.Helper
{
    public static class PdfEmbedHelper
    {
        /// <summary>
        /// Returns the input bytes unchanged when xref, catalog, its object header or end or root
        /// cannot be found.
        /// </summary>
        public static byte[] EmbedXmlInPdf(byte[] pdfBytes, string xml, string fileName = "invoice.xml")
        {
            // Latin-1 maps each byte to one char and back, so positions in pdfText are byte
            // offsets into pdfBytes, and substrings re-encode to their exact original bytes.
            string pdfText = System.Text.Encoding.Latin1.GetString(pdfBytes);
            int xrefIndex = pdfText.LastIndexOf("xref");
            if (xrefIndex < 0)
            {
                return pdfBytes;
            }
            int maxObjectNumber = 0;
            // Every digit run followed by " 0 ob" counts as a generation-0 object header. For
            // example, "12 0 obj" as the highest header makes the new objects 13, 14 and 15.
            for (int i = 0; i < pdfText.Length - 4; i++)
            {
                if (pdfText[i] >= '0' && pdfText[i] <= '9')
                {
                    int j;
                    for (j = i; j < pdfText.Length && pdfText[j] >= '0' && pdfText[j] <= '9'; j++)
                    {
                    }
                    if (j + 5 < pdfText.Length && pdfText.Substring(j, 5) == " 0 ob")
                    {
                        int objectNumber = int.Parse(pdfText.Substring(i, j - i));
                        if (objectNumber > maxObjectNumber)
                        {
                            maxObjectNumber = objectNumber;
                        }
                    }
                    // Jumping to the end of the run keeps trailing digits from being read as
                    // numbers of their own. Without it, the "2" of "12" would be checked as a
                    // separate header.
                    i = j;
                }
            }
            byte[] xmlBytes = System.Text.Encoding.UTF8.GetBytes(xml);
            // The three numbers must be consecutive, because the cross-reference section lists
            // them as one subsection starting at streamObject with a count of 3.
            int streamObject = maxObjectNumber + 1;
            int filespecObject = maxObjectNumber + 2;
            int namesObject = maxObjectNumber + 3;
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append($"{streamObject} 0 obj\n");
            // /Length is the UTF-8 byte count, not the string length, because the stream carries
            // the encoded bytes. #2F is the PDF name escape for '/'.
            stringBuilder.Append($"<< /Type /EmbeddedFile /Subtype /text#2Fxml /Length {xmlBytes.Length} >>\n");
            stringBuilder.Append("stream\n");
            string streamHeader = stringBuilder.ToString();
            byte[] streamHeaderBytes = System.Text.Encoding.Latin1.GetBytes(streamHeader);
            byte[] streamFooterBytes = System.Text.Encoding.Latin1.GetBytes("\nendstream\nendobj\n");
            stringBuilder.Clear();
            stringBuilder.Append($"{filespecObject} 0 obj\n");
            stringBuilder.Append($"<< /Type /Filespec /F ({fileName}) /UF ({fileName}) /EF << /F {streamObject} 0 R >> >>\n");
            stringBuilder.Append("endobj\n");
            stringBuilder.Append($"{namesObject} 0 obj\n");
            stringBuilder.Append($"<< /EmbeddedFiles << /Names [({fileName}) {filespecObject} 0 R] >> >>\n");
            stringBuilder.Append("endobj\n");
            byte[] objectsBytes = System.Text.Encoding.Latin1.GetBytes(stringBuilder.ToString());
            int catalogIndex = pdfText.IndexOf("/Type /Catalog");
            if (catalogIndex < 0)
            {
                catalogIndex = pdfText.IndexOf("/Type/Catalog");
            }
            if (catalogIndex < 0)
            {
                return pdfBytes;
            }
            // Searching backwards from the /Type entry finds the nearest generation-0 header,
            // which is taken as the start of the catalog object.
            int catalogHeader = pdfText.LastIndexOf(" 0 obj", catalogIndex);
            if (catalogHeader < 0)
            {
                return pdfBytes;
            }
            string namesEntry = $" /Names {namesObject} 0 R";
            // The first ">>" after the /Type entry is where the /Names entry is spliced in.
            // Everything from there through "endobj" is copied unchanged as the rest of the
            // object.
            int catalogEnd = pdfText.IndexOf(">>", catalogIndex);
            int catalogObjectEnd = pdfText.IndexOf("endobj", catalogEnd + 1);
            if (catalogEnd < 0 || catalogObjectEnd < 0)
            {
                return pdfBytes;
            }
            // The original file stays byte for byte, so its table's offsets still hold, and the
            // catalog with the /Names entry is appended as a new revision of the same object.
            int catalogStart = pdfText.LastIndexOfAny(new[] { '\n', '\r', ' ' }, catalogHeader - 1) + 1;
            byte[] headBytes = System.Text.Encoding.Latin1.GetBytes(pdfText.Substring(catalogStart, catalogEnd - catalogStart));
            byte[] namesEntryBytes = System.Text.Encoding.Latin1.GetBytes(namesEntry);
            // The 6 in catalogObjectEnd + 6 is the length of "endobj", so the copy ends just after
            // that keyword.
            byte[] restBytes = System.Text.Encoding.Latin1.GetBytes(pdfText.Substring(catalogEnd, catalogObjectEnd + 6 - catalogEnd) + "\n");
            using System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            memoryStream.Write(pdfBytes, 0, pdfBytes.Length);
            // The newline separates the update from the old %%EOF. catalogOffset is taken after
            // it, so the xref entry points at the first digit of the object number.
            memoryStream.WriteByte((byte)'\n');
            // Positions are cast to int and written later as ten-digit fields in the
            // cross-reference entries.
            int catalogOffset = (int)memoryStream.Position;
            memoryStream.Write(headBytes, 0, headBytes.Length);
            memoryStream.Write(namesEntryBytes, 0, namesEntryBytes.Length);
            memoryStream.Write(restBytes, 0, restBytes.Length);
            int streamOffset = (int)memoryStream.Position;
            memoryStream.Write(streamHeaderBytes, 0, streamHeaderBytes.Length);
            memoryStream.Write(xmlBytes, 0, xmlBytes.Length);
            memoryStream.Write(streamFooterBytes, 0, streamFooterBytes.Length);
            int filespecOffset = (int)memoryStream.Position;
            memoryStream.Write(objectsBytes, 0, objectsBytes.Length);
            int xrefOffset = (int)memoryStream.Position;
            // This subsection starts at the stream object and lists three entries, and a second
            // one gives the catalog's new revision. The names object's offset is the filespec
            // offset plus the filespec text length, so this literal must stay identical to the
            // one built above.
            string xrefSection = $"xref\n0 1\n0000000000 65535 f \n{streamObject} 3\n{streamOffset:D10} 00000 n \n{filespecOffset:D10} 00000 n \n{filespecOffset + $"{filespecObject} 0 obj\n<< /Type /Filespec /F ({fileName}) /UF ({fileName}) /EF << /F {streamObject} 0 R >> >>\nendobj\n".Length:D10} 00000 n \n{pdfText.Substring(catalogStart, catalogHeader - catalogStart)} 1\n{catalogOffset:D10} 00000 n \n";
            // The last "xref" is the one in "startxref"; the number after it is where the old
            // table starts.
            if (!int.TryParse(pdfText.Substring(xrefIndex + 4).Trim().Split('\n', '\r', ' ')[0], out int previousXref))
            {
                return pdfBytes;
            }
            // /Size is one past the highest object number. /Prev chains to the old table, so
            // readers still find every object that was not rewritten.
            string trailer = $"trailer\n<< /Size {namesObject + 1} /Prev {previousXref} /Root ";
            // The text between the first "/Root " and " 0 R" is reused, so the trailer names the
            // same catalog number whose new revision this section indexes.
            int rootIndex = pdfText.IndexOf("/Root ");
            if (rootIndex < 0)
            {
                return pdfBytes;
            }
            int startIndex = rootIndex + 6;
            int rootEnd = pdfText.IndexOf(" 0 R", startIndex);
            string rootObject = pdfText.Substring(startIndex, rootEnd - startIndex).Trim();
            trailer += $"{rootObject} 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n";
            byte[] xrefBytes = System.Text.Encoding.Latin1.GetBytes(xrefSection);
            byte[] trailerBytes = System.Text.Encoding.Latin1.GetBytes(trailer);
            memoryStream.Write(xrefBytes, 0, xrefBytes.Length);
            memoryStream.Write(trailerBytes, 0, trailerBytes.Length);
            // The result is the original bytes followed by the appended update.
            return memoryStream.ToArray();
        }
    }
}
