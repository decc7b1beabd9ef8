using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Helper;

namespace ZendeRix.VM.Purchase
{
    /// <summary>
    /// Reads a supplier's invoice document (PDF or image) through the server's invoice-extraction
    /// service for the purchase it belongs to. Each purchase (and each copy of one) has its own.
    /// </summary>
    public partial class AiInvoiceUploadVM : ObservableObject
    {
        public AiInvoiceUploadVM(InventoryVM purchase)
        {
            Purchase = purchase;
        }

        /// <summary>The purchase the document is read for.</summary>
        public InventoryVM Purchase { get; }

        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private string _message = "";
        [ObservableProperty] private string _fileName = "";

        /// <summary>The last extraction answer; null before the first upload.</summary>
        [ObservableProperty] private AiInvoiceExtractResponse? _result;

        /// <summary>Sends the file to the extraction service and keeps the answer in <see cref="Result"/>.</summary>
        public async Task ExtractFileAsync(string path)
        {
            if (IsBusy || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            IsBusy = true;
            Message = "";
            try
            {
                FileName = Path.GetFileName(path);
                var bytes = await File.ReadAllBytesAsync(path);
                Result = await PelbeVanWebHelper.InvoiceExtractAsync(bytes, MimeTypeOf(path));
                Message = Result == null ? "No answer from the service." : (Result.success ? "" : Result.message ?? "");
            }
            catch (Exception ex)
            {
                Message = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>PDF unless the extension names an image type.</summary>
        internal static string MimeTypeOf(string path) => Path.GetExtension(path ?? "").ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "application/pdf"
        };
    }
}
