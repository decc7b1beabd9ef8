/*
 * Provides a help chat box where Enter or the send button posts the typed message and appends both
 * the message and any reply to the chat list. The message is added to the list and the input is
 * cleared before the network call, so it appears at once whether or not a reply comes back.
 */
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Dashbord {
    /// <summary>
    /// Interaction logic for ChatBox.xaml
    /// </summary>
    public partial class ChatBox : UserControl {
        public ChatBox() {
            InitializeComponent();
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e) {
            SendMessage();
        }

        /// <summary>
        /// Other keys do nothing, so only Enter sends.
        /// </summary>
        private void message_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                SendMessage();
            }
        }

        public async Task SendMessage() {
            try {
                // An empty box sends nothing, which stops Enter on a blank field from posting.
                if (message.Text == "") {
                    return;
                }
                // The payload stamps the time with seconds in "yyyy-MM-dd HH:mm:ss" form, while
                // list entries use the shorter "dd/MM/yyyy HH:mm".
                var vh = new {
                    message = message.Text,
                    systemId = SettingsModel._PelbevanSet.SystemIDv2,
                    shopName = SettingsModel._PelbevanSet.ShopName,
                    time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    userId = PelbevanPref._runtime.LoginData.userId,
                    licenseNo = SettingsModel._PelbevanSet.WhatsAppNumber
                };

                ResponseHelpMsg rs = new ResponseHelpMsg();
                rs.message = message.Text;
                rs.time = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                listhelpbox.Items.Add(rs);
                message.Text = "";
                Responsex k = await ZendeRixHelper.RestPostUrl("https://chat-api.example:5203", "helpchat", vh);
                PelbeVan.cs.MessageBox1.ShowMD(Newtonsoft.Json.JsonConvert.SerializeObject(k));

                // A null response adds no reply, and the user's own message stays in the list.
                if (k != null) {
                    // The reply's data string is parsed as a ResponseHelpMsg, and its time is
                    // replaced with the local receive time.
                    ResponseHelpMsg bs = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseHelpMsg>(k.data);
                    bs.time = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                    listhelpbox.Items.Add(bs);
                }
            } catch {
                // Any exception in the whole send, including a failed parse of the reply, shows
                // this single message.
                PelbeVan.cs.MessageBox1.ShowI("Service Not Available");
            }

        }
    }
}
