/*
 * Holds one shared string constant naming the PDF printer entry.
 */
using System.Collections.Concurrent;

namespace ZendeRix.Constants;

public class Variables
{
    public const string PdfPrinter = "Save as PDF";
}
