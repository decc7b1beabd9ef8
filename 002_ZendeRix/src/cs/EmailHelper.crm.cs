using System.IO;
using System.Net;
using System.Net.Mail;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    public static partial class EmailHelper
    {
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
            return new EmailResult
            {
                IsSuccess = sent > 0,
                Message = sent == to.Count ? $"Email sent to {sent} address(es)." : $"Sent {sent} of {to.Count}. {firstError}",
            };
        }
    }
}
