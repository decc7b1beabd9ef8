using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZendeRix.Constants;

namespace ZendeRix.cs
{
    /// <summary>
    /// The message boxes and toasts of the running app (MessageBox2 holds the registered one).
    /// The members with a body pass on to the basic ones unless the app gives its own.
    /// </summary>
    public interface IMessageBoxService
    {
        void Show(string message, string title = "");
        void ShowE(string msg, string Head = "", int timeInSeconds = 2);
        void ShowS(string msg, string Head = "", int timeInSeconds = 2);
        void ShowN(string msg, string Head = "", int timeInSeconds = 2);
        void ShowI(string msg, string Head = "", int timeInSeconds = 2);
        void Alert(string msg, string title = "", MessageType messageType = MessageType.Notification);

        /// <summary>Shown only when the Debug setting is on.</summary>
        void Debug(string msg, string Head = "");

        Task<MessageBoxResult> ShowMD(string msg, string Head = "", MessageBoxButton messageBoxButton = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, bool ShowCopyBtn = false);

        /// <summary>The form with three button captions; empty captions keep the standard ones. The
        /// content is a text or a MessageBoxValueList, whose rows show as "title: old -> new".</summary>
        Task<MessageBoxResult> ShowMD(object content, string Head, MessageBoxButton messageBoxButton, MessageBoxImage icon, bool ShowCopyBtn, string button1Text, string button2Text, string button3Text)
            => ShowMD(content is ZendeRix.Models.MessageBoxValueList list
                    ? string.Join("\n", new[] { list.Message }.Concat(list.Values.Select(v => $"{v.Title}: {v.Value1} -> {v.Value2}")))
                    : content?.ToString() ?? "", Head, messageBoxButton, icon, ShowCopyBtn);

        /// <summary>Asks for one of the listed values or a typed one; null when cancelled.</summary>
        Task<string> ShowOptions(List<string> list, bool ValueMandatory, bool showTextField, string msg, string Head = "");

        void EInvoiceNotify(object c);

        /// <summary>A yes/no (or other buttons) question.</summary>
        Task<MessageBoxResult> ShowQuestion(string msg, string Head = "", MessageBoxButton buttons = MessageBoxButton.YesNo, MessageBoxImage icon = MessageBoxImage.Question)
            => ShowMD(msg, Head, buttons, icon);

        void Success(string msg) => ShowS(msg);

        /// <summary>Shows a user control as a dialog over the owner window (null: the main window).</summary>
        Task CustomDialog(object content, object owner = null);

        void AlertZomato() => Alert("New Zomato order", "Zomato", MessageType.Notification);

        void AlertSwiggy() => Alert("New Swiggy order", "Swiggy", MessageType.Notification);

        /// <summary>Tells about a Galnorio order: a new one, or (isNew false) one reopened from the unattended list.</summary>
        void GalnorioOrderNotify(ZendeRix.Models.GalnorioSyncEvent evt, ZendeRix.Models.GalnorioOrderPayload order, bool isNew = true)
            => Alert((isNew ? "New Galnorio order " : "Galnorio order ") + (order?.OrderNumber ?? "") +
                     (string.IsNullOrWhiteSpace(order?.CustomerName) ? "" : " · " + order.CustomerName), "Galnorio", MessageType.Notification);
    }
}
