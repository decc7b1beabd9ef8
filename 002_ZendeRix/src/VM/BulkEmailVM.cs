/*
 * Builds the recipient list from the Emails box: Addresses splits it on whitespace, commas and
 * semicolons, keeps entries matching a simple address pattern and drops duplicates regardless of
 * case. LoadCustomerEmailsAsync merges stored customer addresses into the box. SendAsync checks
 * recipients and content, then passes everything to EmailHelper.SendBulkEmailAsync, using the
 * page's callbacks to disable the send button while it runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Text.RegularExpressions;

namespace ZendeRix.VM
{
    /// <summary>
    /// The bulk e-mail page: the addresses typed (one per line or comma separated) or loaded from
    /// the customers, a subject, a message and an optional attachment, mailed to each address over
    /// the shop's SMTP server (EmailHelper). The page hooks the focus and send-button actions.
    /// </summary>
    public partial class BulkEmailVM : ObservableObject
    {
        /// <summary>
        /// Hooked by the page; each may be left null, as every call uses ?.Invoke.
        /// </summary>
        public Action manualEmailFocus { get; set; }
        public Action sendBtnDisable { get; set; }
        public Action sendBtnEnable { get; set; }

        [ObservableProperty] public partial string Emails { get; set; } = "";
        [ObservableProperty] public partial string Subject { get; set; } = "";
        [ObservableProperty] public partial string Message { get; set; } = "";
        [ObservableProperty] public partial string AttachmentPath { get; set; } = "";
        [ObservableProperty] public partial string Status { get; set; } = "";
        [ObservableProperty] public partial bool IsSending { get; set; }

        /// <summary>
        /// Recomputed on each read; OnEmailsChanged raises its change so the count follows typing.
        /// </summary>
        public int AddressCount => Addresses().Count;

        public IAsyncCommand SendBtn => new RelayCommandAsync(async _ => await SendAsync());
        public IAsyncCommand LoadCustomersBtn => new RelayCommandAsync(async _ => await LoadCustomerEmailsAsync());
        public System.Windows.Input.ICommand ClearAttachmentBtn => new RelayCommand(_ => AttachmentPath = "");

        partial void OnEmailsChanged(string value) => OnPropertyChanged(nameof(AddressCount));

        static readonly Regex AddressPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        /// <summary>The distinct well-formed addresses of the box.</summary>
        public List<string> Addresses() =>
            Regex.Split(Emails ?? "", @"[\s,;]+")
                 .Select(x => x.Trim())
                 .Where(x => AddressPattern.IsMatch(x))
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .ToList();

        /// <summary>Adds the e-mail address of every customer that has one.</summary>
        public async Task LoadCustomerEmailsAsync()
        {
            var list = new List<string>();
            // Reads the address from the customer's moredetails JSON at cusmores.email, only for
            // rows holding valid JSON; blank or malformed values are skipped.
            await foreach (var m in PelbeVanDb.MySQLStreamAsync(
                               "SELECT COALESCE(`moredetails`->>'$.cusmores.email','') AS `email` FROM `customer` WHERE JSON_VALID(`moredetails`);",
                               r => r["email"] is DBNull ? "" : r["email"].ToString() ?? ""))
                if (AddressPattern.IsMatch(m.Trim())) list.Add(m.Trim());
            // Box entries come first, then new ones, without repeats ignoring case; entries in the
            // box that fail the pattern are dropped by the rewrite.
            Emails = string.Join(Environment.NewLine, Addresses().Concat(list).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        public async Task SendAsync()
        {
            var to = Addresses();
            if (to.Count == 0)
            {
                MessageBox2.GetService().ShowE("Enter the e-mail addresses", "E-mail");
                manualEmailFocus?.Invoke();
                return;
            }
            // Either a subject or a message is enough to send.
            if (string.IsNullOrWhiteSpace(Subject) && string.IsNullOrWhiteSpace(Message))
            {
                MessageBox2.GetService().ShowE("Enter the subject or the message", "E-mail");
                return;
            }
            // Checked after validation, so a second click during a send still shows the validation
            // messages.
            if (IsSending) return;
            IsSending = true;
            sendBtnDisable?.Invoke();
            try
            {
                // Exceptions from the send are not caught here; the finally block still re-enables
                // the button.
                var res = await EmailHelper.SendBulkEmailAsync(to, Subject, Message, AttachmentPath);
                Status = res.Message;
                if (res.IsSuccess) MessageBox2.GetService().ShowS(res.Message, "E-mail");
                else MessageBox2.GetService().ShowE(res.Message, "E-mail");
            }
            finally
            {
                IsSending = false;
                sendBtnEnable?.Invoke();
            }
        }
    }
}
