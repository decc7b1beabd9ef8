using System.Collections.Generic;
using System.Threading.Tasks;
using ZendeRix.Constants;
using ZendeRix.cs;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.cs
{
    /// <summary>
    /// The app's toasts and message boxes as one static entry point. Each call goes to the
    /// IMessageBoxService registered at startup through ZendeRix.cs.MessageBox2.SetService
    /// (MessageBoxModel in this app); before that registration a call throws.
    /// </summary>
    public static class MessageBox1
    {
        static IMessageBoxService Service => ZendeRix.cs.MessageBox2.GetService();

        public static void Show(string message, string title = "") => Service.Show(message, title);

        // Toasts: error, success, notification and information; they close after timeInSeconds.
        public static void ShowE(string msg, string Head = "", int timeInSeconds = 2) => Service.ShowE(msg, Head, timeInSeconds);
        public static void ShowS(string msg, string Head = "", int timeInSeconds = 2) => Service.ShowS(msg, Head, timeInSeconds);
        public static void ShowN(string msg, string Head = "", int timeInSeconds = 2) => Service.ShowN(msg, Head, timeInSeconds);
        public static void ShowI(string msg, string Head = "", int timeInSeconds = 2) => Service.ShowI(msg, Head, timeInSeconds);

        /// <summary>
        /// Plays the alert sound and shows the toast that fits the type; with no type given the
        /// plain notification toast is shown.
        /// </summary>
        public static void Alert(string msg, string title = "", MessageType messageType = MessageType.Notification)
            => Service.Alert(msg, title, messageType);

        public static void Debug(string msg, string Head = "") => Service.Debug(msg, Head);

        /// <summary>The modal message box; the result is the button the user pressed.</summary>
        public static Task<MessageBoxResult> ShowMD(string msg, string Head = "", MessageBoxButton messageBoxButton = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None, bool ShowCopyBtn = false)
            => Service.ShowMD(msg, Head, messageBoxButton, icon, ShowCopyBtn);

        /// <summary>The modal message box over any content, with the buttons' own captions.</summary>
        public static Task<MessageBoxResult> ShowMD(object content, string Head, MessageBoxButton messageBoxButton, MessageBoxImage icon,
            bool ShowCopyBtn, string button1Text, string button2Text, string button3Text)
            => Service.ShowMD(content, Head, messageBoxButton, icon, ShowCopyBtn, button1Text, button2Text, button3Text);

        /// <summary>
        /// A box listing the options, with a text field when input is set; returns the picked
        /// option, else the typed text, or "" when cancelled.
        /// </summary>
        public static Task<string> ShowOptions(List<string> options, bool single, bool input, string title, string header = "")
            => Service.ShowOptions(options, single, input, title, header);
    }
}
