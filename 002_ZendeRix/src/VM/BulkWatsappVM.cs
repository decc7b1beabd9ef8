/*
 * Builds the recipient list from the MobileNumbers box: Numbers splits it on whitespace, commas
 * and semicolons, strips every non-digit and drops blanks and repeats, so "98765-43210, (0484)123"
 * gives "9876543210" and "0484123". LoadCustomerNumbersAsync appends stored customer numbers in
 * the same form. SendAsync checks the numbers and content, then makes one bulk call, with the
 * image when PromoImagePath is set or as text only otherwise, and reports the result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Text.RegularExpressions;

namespace ZendeRix.VM
{
    /// <summary>
    /// The bulk WhatsApp page (More → WhatsApp): the numbers typed (one per line or comma
    /// separated) or loaded from the customers, a message and an optional promotion image, sent to
    /// every number in one bulk call. The page hooks the three actions: focus the numbers box, and
    /// disable / enable the send button while a send runs.
    /// </summary>
    public partial class BulkWatsappVM : ObservableObject
    {
        /// <summary>
        /// Hooked by the page and called with ?.Invoke: sendBtnEnable when a send starts,
        /// sendBtnEnableT when it ends.
        /// </summary>
        public Action smsmobnosFocus { get; set; }
        public Action sendBtnEnable { get; set; }
        public Action sendBtnEnableT { get; set; }

        [ObservableProperty] public partial string MobileNumbers { get; set; } = "";
        [ObservableProperty] public partial string Message { get; set; } = "";
        [ObservableProperty] public partial string PromoImagePath { get; set; } = "";
        [ObservableProperty] public partial string Status { get; set; } = "";
        [ObservableProperty] public partial bool IsSending { get; set; }

        /// <summary>
        /// Recomputed on each read.
        /// </summary>
        public int NumberCount => Numbers().Count;

        public IAsyncCommand SendBtn => new RelayCommandAsync(async _ => await SendAsync());
        public IAsyncCommand LoadCustomersBtn => new RelayCommandAsync(async _ => await LoadCustomerNumbersAsync());
        public System.Windows.Input.ICommand ClearImageBtn => new RelayCommand(_ => PromoImagePath = "");

        /// <summary>
        /// Raises NumberCount whenever the box changes so the shown count follows typing.
        /// </summary>
        partial void OnMobileNumbersChanged(string value) => OnPropertyChanged(nameof(NumberCount));

        /// <summary>The distinct numbers of the box (digits only; blanks dropped).</summary>
        public List<string> Numbers() =>
            Regex.Split(MobileNumbers ?? "", @"[\s,;]+")
                 .Select(x => Regex.Replace(x, "[^0-9]", ""))
                 .Where(x => x.Length > 0)
                 .Distinct()
                 .ToList();

        /// <summary>Adds the mobile numbers of every customer to the box.</summary>
        public async Task LoadCustomerNumbersAsync()
        {
            var list = new List<string>();
            await foreach (var m in PelbeVanDb.MySQLStreamAsync("SELECT `MobNo` FROM `customer` WHERE `MobNo` <> '';",
                               r => r["MobNo"] is DBNull ? "" : r["MobNo"].ToString() ?? ""))
                list.Add(m);
            // Numbers already in the box stay first; customer numbers are reduced to digits the
            // same way and exact repeats removed.
            var all = Numbers().Concat(list.Select(x => Regex.Replace(x, "[^0-9]", "")).Where(x => x.Length > 0)).Distinct();
            MobileNumbers = string.Join(Environment.NewLine, all);
        }

        public async Task SendAsync()
        {
            var mobs = Numbers();
            if (mobs.Count == 0)
            {
                MessageBox2.GetService().ShowE("Enter the mobile numbers", "WhatsApp");
                smsmobnosFocus?.Invoke();
                return;
            }
            // An image alone is enough; text is needed only when no image is set.
            if (string.IsNullOrWhiteSpace(Message) && string.IsNullOrEmpty(PromoImagePath))
            {
                MessageBox2.GetService().ShowE("Enter the message", "WhatsApp");
                return;
            }
            // Checked after validation, so a running send does not hide the validation messages.
            if (IsSending) return;
            IsSending = true;
            // Called before the work starts; the finally block always calls sendBtnEnableT, even
            // on the early return below.
            sendBtnEnable?.Invoke();
            try
            {
                statusBulk res;
                if (!string.IsNullOrEmpty(PromoImagePath))
                {
                    // The image is sent as a base64 string.
                    string file = WhatsappHelper.imgToBase64Async(PromoImagePath);
                    // An empty conversion ends the send without any message.
                    if (string.IsNullOrEmpty(file)) return;
                    // A null Message is sent as an empty caption with the file.
                    res = await WhatsappHelper.SendBulkFileAsync(mobs, Message ?? "", file, System.IO.Path.GetFileName(PromoImagePath));
                }
                else
                    res = await WhatsappHelper.SendBulkMsgAsync(mobs, Message);

                Status = res?.response ?? "";
                // Success is the status text "true"; anything else, or no response, shows the
                // server's text or a generic error.
                if (res != null && res.status == "true")
                    MessageBox2.GetService().ShowS($"Sent to {mobs.Count} number(s)", "WhatsApp");
                else
                    MessageBox2.GetService().ShowE(string.IsNullOrEmpty(res?.response) ? "The messages could not be sent" : res.response, "WhatsApp");
            }
            catch (Exception ex)
            {
                // Exceptions from the conversion or the send are shown to the user, not rethrown.
                MessageBox2.GetService().ShowE(ex.Message, "WhatsApp");
            }
            finally
            {
                IsSending = false;
                sendBtnEnableT?.Invoke();
            }
        }
    }
}
