using System.Security.Cryptography;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// Sends a new 4-digit code to the customer's mobile over WhatsApp and returns it, so the
        /// payment panel can compare it with the code the customer reads out; empty when no
        /// number is given.
        /// </summary>
        public static async Task<string> BookingOtpsend(string mobile)
        {
            if (string.IsNullOrWhiteSpace(mobile)) return "";
            string otp = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
            await WhatsappHelper.SendmsgAsync(mobile, $"Your OTP is {otp}");
            return otp;
        }

        /// <summary>
        /// Tells the customer of a booking which of its dates were cancelled (a WhatsApp message
        /// to the bill's customer mobile); nothing is sent without a mobile or dates.
        /// </summary>
        public static async Task BookingCancellationSMS(InvoiceMainDatas invoice, List<string> cancelledDates)
        {
            string mobile = invoice?.Customerx?.CusMob ?? "";
            if (string.IsNullOrWhiteSpace(mobile) || cancelledDates == null || cancelledDates.Count == 0) return;
            string name = string.IsNullOrWhiteSpace(invoice.Customerx.cosname) ? "Customer" : invoice.Customerx.cosname;
            string msg = $"Dear {name}, your booking {invoice.InvoiceNo} is cancelled for: {string.Join(", ", cancelledDates)}.";
            await WhatsappHelper.SendmsgAsync(mobile, msg);
        }
    }
}
