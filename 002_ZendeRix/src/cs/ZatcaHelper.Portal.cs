// Stand-in for the ZATCA (Fatoora) portal client. Onboarding a CSID and clearing or reporting a
// signed invoice need the tax authority's service, which this build cannot reach; this part lets
// the program's own code run: no CSID is ever held, so the callers report that the e-invoice was
// not added to the portal.
namespace ZendeRix.cs
{
    public static partial class ZatcaHelper
    {
        /// <summary>The portal's CSID answer for this PC; null while none is held.</summary>
        public static object? _csidReponse { get; private set; }

        /// <summary>Loads the CSID of this PC; the stand-in has no portal, so none is held.</summary>
        public static Task InitializeCSR() => Task.CompletedTask;

        /// <summary>Signs and sends <paramref name="document"/>; without a portal nothing is sent and
        /// <paramref name="onSaved"/> is not run.</summary>
        public static Task<bool> GenerateEinvoice(object document, Func<Task> onSaved) => Task.FromResult(false);

        /// <summary>
        /// Sends a CSR (Base64 of its PEM) with the portal's one-time password for a compliance
        /// CSID. The CSR is checked first; the stand-in has no portal, so no CSID is got, the user
        /// is told so, and false is returned.
        /// </summary>
        public static Task<bool> SendCSRToZatca(string csr, string? otp = null)
        {
            try
            {
                LoadCsr(csr);
            }
            catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException or ArgumentException)
            {
                MessageBox2.GetService().ShowE("Not a CSR: " + ex.Message, "ZATCA");
                return Task.FromResult(false);
            }
            MessageBox2.GetService().ShowE("The ZATCA portal cannot be reached from this build: no CSID was issued.", "ZATCA");
            return Task.FromResult(false);
        }

        /// <summary>
        /// Clears or reports an invoice made by InvoiceToXml. Without a CSID nothing can be sent:
        /// the answer says the invoice was neither cleared nor reported.
        /// </summary>
        public static Task<ZendeRix.Models.ZatcaModel.ZatcaInvInfo> SendInvoiceToZatca(ZendeRix.Models.ZatcaModel.ZatcaInvoiceProperties invoice)
        {
            var answer = new ZendeRix.Models.ZatcaModel.ZatcaInvInfo
            {
                UUID = invoice?.UUID ?? "",
                InvoiceHash = invoice?.InvoiceHash ?? "",
                IsValid = false,
            };
            string why = string.IsNullOrEmpty(invoice?.InvoiceXml) ? "NO_INVOICE" : _csidReponse == null ? "NO_CSID" : "NO_PORTAL";
            answer.ClearanceStatus = "NOT_CLEARED: " + why;
            answer.ReportingStatus = "NOT_REPORTED: " + why;
            return Task.FromResult(answer);
        }
    }
}
