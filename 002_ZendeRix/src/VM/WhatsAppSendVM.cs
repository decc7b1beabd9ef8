/*
 * Builds a mobile number and message, prefilled from a bill when one is given, and sends them when
 * SendBtn runs; SendAsync checks both fields, blocks overlapping sends and reports the outcome in
 * a message box.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM;

/// <summary>
/// Sends a WhatsApp message to a number through the WhatsApp link (WhatsappHelper); opened from a
/// bill preview, the message starts as a note of the bill (number, date, amount).
/// </summary>
public partial class WhatsAppSendVM : ObservableObject
{
    public WhatsAppSendVM(string mob = "", string msg = "", InvoiceMainDatas InvoiceDtx = null)
    {
        Invoice = InvoiceDtx;
        Mobile = mob ?? "";
        // A message passed in wins, even when a bill is given; only a blank message with a bill
        // gets the bill note, whose total uses the runtime currency format.
        Message = !string.IsNullOrWhiteSpace(msg) || InvoiceDtx == null
            ? msg ?? ""
            : $"Bill No: {InvoiceDtx.InvoiceNo}\nDate: {InvoiceDtx.Date}\nAmount: {string.Format(PelbevanPref._runtime._CurrencyList.CurrencyStringFormat, InvoiceDtx.InvoiceTotalSum)}\nThank you!";
    }

    /// <summary>The bill the message is about, when opened from a bill.</summary>
    public InvoiceMainDatas? Invoice { get; }

    [ObservableProperty] public partial string Mobile { get; set; } = "";
    [ObservableProperty] public partial string Message { get; set; } = "";
    [ObservableProperty] public partial bool IsSending { get; set; }

    [JsonIgnore] public IAsyncCommand SendBtn => new RelayCommandAsync(async _ => await SendAsync());

    private async Task SendAsync()
    {
        // The trimmed number is sent, but Mobile itself keeps any spaces.
        string mob = (Mobile ?? "").Trim();
        if (mob.Length == 0)
        {
            MessageBox2.GetService().Alert("Enter the mobile number", "", Constants.MessageType.Notification);
            return;
        }
        if (string.IsNullOrWhiteSpace(Message))
        {
            MessageBox2.GetService().Alert("Enter the message", "", Constants.MessageType.Notification);
            return;
        }
        // A second press while a send is running returns silently; finally clears the flag even if
        // sending throws.
        if (IsSending) return;
        try
        {
            IsSending = true;
            var res = await WhatsappHelper.SendmsgAsync(mob, Message);
            // A null result counts as a failure; the error shows the helper's message when it has
            // one.
            if (res != null && res.IsSuccess)
                MessageBox2.GetService().ShowS("Message sent", "WhatsApp", 2);
            else
                MessageBox2.GetService().ShowE(string.IsNullOrEmpty(res?.Message) ? "The message could not be sent" : res.Message, "WhatsApp", 2);
        }
        finally
        {
            IsSending = false;
        }
    }
}
