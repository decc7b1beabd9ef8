using ZendeRix.cs;
using static ZendeRix.Models.GstinEInvoiceModel;

namespace EinvoiceAuth
{
    /// <summary>Shows what the GST e-invoice / e-way bill services answered when they refused a request.</summary>
    public static partial class GSTINeInvoiceHelper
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

        /// <summary>
        /// The taxpayer details of <paramref name="gstin"/> from the GSTIN lookup service (entry
        /// section "sales"). Null, after saying why, when there is no GSTIN or the service cannot
        /// be used; HasValidData false when the service has no details for it.
        /// </summary>
        public static async Task<GetGSTInfoData?> GetGstDetails(string gstin)
        {
            if (string.IsNullOrWhiteSpace(gstin))
            {
                MessageBox2.GetService().ShowN("Enter the GSTIN first.", "GSTIN");
                return null;
            }
            var outcome = await ZendeRix.Helper.PelbeVanWebHelper.GstinLookupAsync(gstin, "sales");
            if (outcome.Data != null) return outcome.Data;
            if (outcome.ServiceUnavailable)
            {
                MessageBox2.GetService().ShowE(outcome.Error ?? "The GSTIN lookup service cannot be used.", "GSTIN");
                return null;
            }
            return new GetGSTInfoData { gstin = gstin.Trim().ToUpperInvariant(), HasValidData = false };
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
