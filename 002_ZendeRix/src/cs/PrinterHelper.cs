using System;

namespace ZendeRix.cs
{
    /// <summary>Printer-name rules shared by the print paths.</summary>
    public static class PrinterHelper
    {
        /// <summary>The pseudo-printer name that saves the document as a PDF file instead of printing it.</summary>
        public const string SaveAsPdf = "Save as PDF";

        public static bool IsPdfSavePrinter(string? printerName)
            => string.Equals((printerName ?? "").Trim(), SaveAsPdf, StringComparison.OrdinalIgnoreCase);

        /// <summary>The printer saved with the document when it has one, else the given default printer.</summary>
        public static string ResolveSavedPrinter(string? savedPrinter, string? defaultPrinter)
            => !string.IsNullOrWhiteSpace(savedPrinter) ? savedPrinter.Trim() : (defaultPrinter ?? "");
    }
}
