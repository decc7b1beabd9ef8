using ZendeRix.cs;
using static ZendeRix.Models.GstinEInvoiceModel;

namespace EinvoiceAuth
{
    /// <summary>Shows what the GST e-invoice / e-way bill services answered when they refused a request.</summary>
    public static class GSTINeInvoiceHelper
    {
        /// <summary>Lists the error and information lines of an authentication answer, one "code: message" per line.</summary>
        public static void OpenErrorWindow(AuthResponse result)
        {
            if (result == null) return;
            var lines = (result.ErrorDetails ?? new List<ErrorDetail>())
                .Concat(result.InfoDtls ?? new List<ErrorDetail>());
            Show(lines, "E-Invoice");
        }

        /// <summary>Lists the error lines of an e-way bill answer, one "code: message" per line.</summary>
        public static void OpenErrorWindow(EWayBillResponse result)
        {
            if (result == null) return;
            Show(result.errorDetails ?? new List<ErrorDetail>(), "E-Way Bill");
        }

        private static void Show(IEnumerable<ErrorDetail> details, string title)
        {
            var text = string.Join(Environment.NewLine, details.Select(d =>
                string.IsNullOrEmpty(d.ErrorCode) ? d.ErrorMessage : d.ErrorCode + ": " + d.ErrorMessage));
            if (string.IsNullOrWhiteSpace(text)) text = "The service refused the request without a message.";
            MessageBox2.GetService().ShowE(text, title);
        }
    }
}
