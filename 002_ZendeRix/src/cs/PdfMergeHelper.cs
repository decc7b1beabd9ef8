using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ZendeRix.cs
{
    /// <summary>
    /// Joins PDF documents page by page (PDFsharp): a Builder collects the pages of rendered
    /// documents in memory, MergeFilesToFile joins saved PDF files into one.
    /// </summary>
    public static class PdfMergeHelper
    {
        /// <summary>Collects pages of PDF documents into one working document.</summary>
        public sealed class Builder : IDisposable
        {
            PdfDocument _doc = new PdfDocument();

            /// <summary>Pages collected since the last save.</summary>
            public int PageCount => _doc.PageCount;

            /// <summary>Adds every page of the PDF in <paramref name="pdfBytes"/>.</summary>
            public void Append(byte[] pdfBytes)
            {
                using var ms = new MemoryStream(pdfBytes, false);
                using PdfDocument source = PdfReader.Open(ms, PdfDocumentOpenMode.Import);
                foreach (PdfPage page in source.Pages)
                    _doc.AddPage(page);
            }

            /// <summary>Writes the collected pages to <paramref name="path"/>.</summary>
            public void Save(string path) => _doc.Save(path);

            /// <summary>Writes the collected pages to <paramref name="path"/> and starts an empty document.</summary>
            public void SaveAndReset(string path)
            {
                _doc.Save(path);
                _doc.Dispose();
                _doc = new PdfDocument();
            }

            public void Dispose() => _doc.Dispose();
        }

        /// <summary>
        /// Joins <paramref name="files"/> in list order into <paramref name="savePath"/>. False when
        /// there is no file or one cannot be read or the result cannot be written.
        /// </summary>
        public static bool MergeFilesToFile(IReadOnlyList<string> files, string savePath)
        {
            if (files == null || files.Count == 0) return false;
            try
            {
                using var output = new PdfDocument();
                foreach (var file in files)
                {
                    using PdfDocument source = PdfReader.Open(file, PdfDocumentOpenMode.Import);
                    foreach (PdfPage page in source.Pages)
                        output.AddPage(page);
                }
                output.Save(savePath);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "PdfMergeHelper.MergeFilesToFile");
                return false;
            }
        }
    }
}
