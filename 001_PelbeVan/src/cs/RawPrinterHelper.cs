using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PelbeVan.cs
{
    /// <summary>
    /// Sends bytes to a Windows printer as they are (printer command language, ESC/POS, XPS),
    /// through the spooler, without a driver rendering them.
    /// </summary>
    public static class RawPrinterHelper
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFO di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        /// <summary>The PDF printer XPS is handed to by PrintXpsToPdf.</summary>
        public const string PdfPrinterName = "Microsoft Print to PDF";

        /// <summary>
        /// Writes the bytes to the printer as one document. outputFile, when given, sends the job
        /// to that file (the spooler's "print to file"). False when the printer would not take it.
        /// </summary>
        public static bool SendBytesToPrinter(string printerName, byte[] bytes, string docName = "PelbeVan", string dataType = "RAW", string outputFile = null)
        {
            if (string.IsNullOrWhiteSpace(printerName) || bytes == null || bytes.Length == 0) return false;
            if (!OpenPrinter(printerName.Normalize(), out IntPtr hPrinter, IntPtr.Zero)) return false;
            bool ok = false;
            try
            {
                var di = new DOCINFO { pDocName = docName, pOutputFile = outputFile, pDataType = dataType };
                if (!StartDocPrinter(hPrinter, 1, di)) return false;
                try
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        ok = WritePrinter(hPrinter, bytes, bytes.Length, out int written) && written == bytes.Length;
                        EndPagePrinter(hPrinter);
                    }
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
            return ok;
        }

        /// <summary>Sends the text (printer commands such as TSPL/ZPL labels) to the printer as it is.</summary>
        public static bool SendStringToPrinter(string printerName, string text)
            => SendBytesToPrinter(printerName, Encoding.UTF8.GetBytes(text ?? ""));

        /// <summary>Opens the cash drawer wired to the receipt printer (ESC p: pin 2, 50 ms on, 500 ms off).</summary>
        public static bool OpenCashDrawer(string printerName)
            => SendBytesToPrinter(printerName, new byte[] { 27, 112, 0, 25, 250 }, "Cash drawer");

        /// <summary>
        /// Prints an XPS document on the PDF printer straight into pdfPath (no save dialog): the
        /// XPS is passed through to the printer's XPS driver with the file as the job's output.
        /// </summary>
        public static void PrintXpsToPdf(byte[] xpsBytes, string pdfPath, string title)
        {
            if (!SendBytesToPrinter(PdfPrinterName, xpsBytes, title ?? "PelbeVan", "XPS_PASS", pdfPath))
                throw new InvalidOperationException($"'{PdfPrinterName}' did not take the document '{title}' (error {Marshal.GetLastWin32Error()}).");
        }
    }
}
