/*
 * Sends mail through System.Net.Mail with the SMTP settings read from SettingsModel._PelbevanSet.
 * Both senders first check the addresses and the host and sender settings, and report problems as
 * an EmailResult message instead of throwing. SendInvoiceEmailAsync sends one mail with the bill
 * PDF to all given addresses. SendBulkEmailAsync reuses one SmtpClient to send a separate mail to
 * each address and counts the mails sent.
 */
using System.IO;
using System.Net;
using System.Net.Mail;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Sends mail over the shop's SMTP server (SmtpHost, SmtpPort, SmtpUser, SmtpPassword,
    /// SmtpFromAddress, SmtpFromName, SmtpUseTls in the settings).
    /// </summary>
    public static partial class EmailHelper
    {
        /// <summary>The outcome of a send: whether the server took the mail, and what to show.</summary>
        public sealed class EmailResult
        {
            /// <summary>
            /// IsSuccess defaults to false, so the early returns only set Message.
            /// </summary>
            public bool IsSuccess { get; init; }
            public string Message { get; init; } = "";
        }

        /// <summary>
        /// E-mails a bill: the greeting text, the customer's name and place under it, and the bill
        /// as "&lt;invoice no&gt;.pdf" (given as Base64).
        /// </summary>
        public static async Task<EmailResult> SendInvoiceEmailAsync(string to, string subject, string greetings, string pdfBase64,
            string invoiceNo, string customerName, string customerAddress)
        {
            var s = SettingsModel._PelbevanSet;
            if (string.IsNullOrWhiteSpace(to))
                return new EmailResult { Message = "No e-mail address." };
            if (string.IsNullOrWhiteSpace(s.SmtpHost) || string.IsNullOrWhiteSpace(s.SmtpFromAddress))
                return new EmailResult { Message = "E-mail (SMTP) is not set up in settings." };
            byte[] pdf;
            // A null string decodes as "", which gives an empty byte array, so only malformed
            // Base64 returns here.
            try { pdf = Convert.FromBase64String(pdfBase64 ?? ""); }
            catch (FormatException) { return new EmailResult { Message = "The bill PDF is not valid." }; }

            var body = new System.Text.StringBuilder();
            // Example: name "Ann" and address "Main St" give "Dear Ann,", "Main St", a blank line,
            // then the greeting. With neither, the body is the greeting alone.
            if (!string.IsNullOrWhiteSpace(customerName)) body.Append("Dear ").Append(customerName.Trim()).AppendLine(",");
            if (!string.IsNullOrWhiteSpace(customerAddress)) body.AppendLine(customerAddress.Trim());
            if (body.Length > 0) body.AppendLine();
            body.AppendLine(greetings ?? "");

            // Address parsing, attachment building and sending share this try, so a malformed
            // address or an SMTP failure comes back as the exception text in Message.
            try
            {
                using var msg = new MailMessage
                {
                    From = new MailAddress(s.SmtpFromAddress.Trim(), string.IsNullOrWhiteSpace(s.SmtpFromName) ? s.ShopName : s.SmtpFromName),
                    Subject = subject ?? "",
                    Body = body.ToString(),
                };
                foreach (var addr in to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    msg.To.Add(addr);
                // The stream has to outlive SendMailAsync, so it is disposed only at the end of
                // the try block.
                using var stream = new MemoryStream(pdf);
                // Characters not allowed in file names are removed by splitting on them and
                // joining the rest. For example, "INV/12" becomes "INV12.pdf", and a blank number
                // gives "Invoice.pdf".
                string fileName = string.Concat((string.IsNullOrWhiteSpace(invoiceNo) ? "Invoice" : invoiceNo).Split(Path.GetInvalidFileNameChars())) + ".pdf";
                msg.Attachments.Add(new Attachment(stream, fileName, "application/pdf"));
                // A port of 0 falls back to 587.
                using var smtp = new SmtpClient(s.SmtpHost.Trim(), s.SmtpPort == 0 ? 587 : s.SmtpPort)
                {
                    EnableSsl = s.SmtpUseTls,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                };
                // Credentials are set only when a user name is given; otherwise the client has
                // none.
                if (!string.IsNullOrEmpty(s.SmtpUser))
                    smtp.Credentials = new NetworkCredential(s.SmtpUser, s.SmtpPassword ?? "");
                await smtp.SendMailAsync(msg);
                return new EmailResult { IsSuccess = true, Message = "Email Sent!" };
            }
            catch (Exception ex)
            {
                return new EmailResult { Message = ex.Message };
            }
        }

        /// <summary>
        /// Sends one plain-text mail over the shop's SMTP server to each address of
        /// <paramref name="recipients"/> (each gets its own mail, so the addresses stay private),
        /// with the file at <paramref name="attachmentPath"/> attached when given. The result counts
        /// the mails the server took; Message lists the first refusal.
        /// </summary>
        public static async Task<EmailResult> SendBulkEmailAsync(IEnumerable<string> recipients, string subject, string body, string attachmentPath = "")
        {
            var s = SettingsModel._PelbevanSet;
            var to = (recipients ?? Enumerable.Empty<string>()).Select(x => (x ?? "").Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (to.Count == 0)
                return new EmailResult { Message = "No e-mail address." };
            if (string.IsNullOrWhiteSpace(s.SmtpHost) || string.IsNullOrWhiteSpace(s.SmtpFromAddress))
                return new EmailResult { Message = "E-mail (SMTP) is not set up in settings." };
            // The file is checked once up front, so a missing attachment stops the run before any
            // mail goes out.
            if (!string.IsNullOrEmpty(attachmentPath) && !File.Exists(attachmentPath))
                return new EmailResult { Message = "The attachment was not found." };

            int sent = 0;
            string firstError = "";
            using var smtp = new SmtpClient(s.SmtpHost.Trim(), s.SmtpPort == 0 ? 587 : s.SmtpPort)
            {
                EnableSsl = s.SmtpUseTls,
                DeliveryMethod = SmtpDeliveryMethod.Network,
            };
            if (!string.IsNullOrEmpty(s.SmtpUser))
                smtp.Credentials = new NetworkCredential(s.SmtpUser, s.SmtpPassword ?? "");
            foreach (var addr in to)
            {
                // Each address has its own try, so one refused address does not stop the rest.
                try
                {
                    using var msg = new MailMessage
                    {
                        From = new MailAddress(s.SmtpFromAddress.Trim(), string.IsNullOrWhiteSpace(s.SmtpFromName) ? s.ShopName : s.SmtpFromName),
                        Subject = subject ?? "",
                        Body = body ?? "",
                    };
                    msg.To.Add(addr);
                    if (!string.IsNullOrEmpty(attachmentPath))
                        msg.Attachments.Add(new Attachment(attachmentPath));
                    await smtp.SendMailAsync(msg);
                    sent++;
                }
                catch (Exception ex)
                {
                    if (firstError.Length == 0) firstError = addr + ": " + ex.Message;
                }
            }
            // Example: 5 addresses with 3 sent give IsSuccess true and "Sent 3 of 5." followed by
            // the first error. With 0 sent, IsSuccess is false.
            return new EmailResult
            {
                IsSuccess = sent > 0,
                Message = sent == to.Count ? $"Email sent to {sent} address(es)." : $"Sent {sent} of {to.Count}. {firstError}",
            };
        }
    }
}
