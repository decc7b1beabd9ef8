/*
 * Implements IMessageBoxService by sending messages to three kinds of UI: short-lived toasts from
 * Notification.Wpf, modal MessageBox2 dialogs driven by a MessageBoxVM, and plain WPF windows
 * around custom content. The four toast methods ShowE, ShowS, ShowN and ShowI also copy their
 * title and text into the shared PelbevanPref._runtime Progress fields, so anything reading that
 * object sees the latest toast. The modal methods fill a MessageBoxVM, call SetFocus before
 * ShowDialog, and read the result or chosen value back from the same view-model once the dialog
 * has closed. Alert hands off to MessageBox1, and Debug does nothing unless the loaded settings
 * have Debug switched on.
 */
using MaterialDesignThemes.Wpf;
using Notification.Wpf.Base.Interfaces.Options;
using Notification.Wpf.Base.Options;
using Notification.Wpf;
using PelbeVan.Utilities;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanHelper1;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Media;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;
using MessageBox2 = PelbeVan.Utilities.MessageBox2;

namespace PelbeVan.cs
{

    /// <summary>
    /// Holds no state of its own; every call builds a fresh NotificationManager, view-model or
    /// window, so any instance behaves the same.
    /// </summary>
    public class MessageBoxModel : IMessageBoxService
    {


        /// <summary>
        /// Always uses an OK button, the Information image and no copy button, and leaves the
        /// Progress fields alone.
        /// </summary>
        public void Show(string message, string title)
        {
            MessageBox1.ShowMD(message, title, MessageBoxButton.OK, MessageBoxImage.Information, false);
        }



        // Method to display an error message
        public void ShowE(string msg, string Head = "", int timeInSeconds = 2)
        {
            // Each call makes its own NotificationManager; timeInSeconds becomes the toast's
            // expiration time, so the default 2 gives a 2-second toast, and the click and close
            // handlers are the empty ones below.
            NotificationManager notificationManager = new();
            TimeSpan sec = TimeSpan.FromSeconds(timeInSeconds);
            notificationManager.Show(Head, msg, Notification.Wpf.NotificationType.Error, "", expirationTime: sec, onClick: onClickAction, onClose: onCloseAction);
            // The title "ban" is a keyword: it also passes msg straight to PelbeVanDb.MySQLWork. Any
            // other title only shows the toast.
            if (Head == "ban")
                PelbeVanDb.MySQLWork(msg);

            // An empty or null Head leaves ProgressTitle as it was, so the title shown may belong
            // to an earlier message; a null msg is stored as an empty string.
            if (!string.IsNullOrEmpty(Head))
                PelbevanPref._runtime.ProgressTitle = Head + " : ";
            PelbevanPref._runtime.ProgressContent = msg ?? "";
            PelbevanPref._runtime.ProgressType = MessageType.Error;
        }

        // Method to display a success message
        public void ShowS(string msg, string Head = "", int timeInSeconds = 2)
        {
            NotificationManager notificationManager = new();
            TimeSpan sec = TimeSpan.FromSeconds(timeInSeconds);
            notificationManager.Show(Head, msg, Notification.Wpf.NotificationType.Success, "", expirationTime: sec, onClick: onClickAction, onClose: onCloseAction);

            // Same steps as ShowE with the Success type, but with no special title handling.
            if (!string.IsNullOrEmpty(Head))
                PelbevanPref._runtime.ProgressTitle = Head + " : ";
            PelbevanPref._runtime.ProgressContent = msg ?? "";
            PelbevanPref._runtime.ProgressType = MessageType.Success;
        }
        public void ShowN(string msg, string Head = "", int timeInSeconds = 2)
        {
            NotificationManager notificationManager = new();
            TimeSpan sec = TimeSpan.FromSeconds(timeInSeconds);
            notificationManager.Show(Head, msg, Notification.Wpf.NotificationType.Notification, "", expirationTime: sec, onClick: onClickAction, onClose: onCloseAction);

            // Same pattern again, recording MessageType.Notification.
            if (!string.IsNullOrEmpty(Head))
                PelbevanPref._runtime.ProgressTitle = Head + " : ";
            PelbevanPref._runtime.ProgressContent = msg ?? "";
            PelbevanPref._runtime.ProgressType = MessageType.Notification;
        }
        public void ShowI(string msg, string Head = "", int timeInSeconds = 2)
        {
            NotificationManager notificationManager = new();
            TimeSpan sec = TimeSpan.FromSeconds(timeInSeconds);
            notificationManager.Show(Head, msg, Notification.Wpf.NotificationType.Information, "", expirationTime: sec, onClick: onClickAction, onClose: onCloseAction);

            if (!string.IsNullOrEmpty(Head))
                PelbevanPref._runtime.ProgressTitle = Head + " : ";
            PelbevanPref._runtime.ProgressContent = msg ?? "";
            // The toast type is Information, but the stored status type is MessageType.Info.
            PelbevanPref._runtime.ProgressType = MessageType.Info;
        }
        public void Alert(string msg, string title, MessageType messageType)
        {
            // The sound plays even when msg is empty; the empty catch after this block swallows
            // any exception from the sound or the box, so Alert never throws to its caller.
            try
            {
                PelbeVanHelper1.PlayAnAudio("alert.wav");

                if (!string.IsNullOrEmpty(msg))
                {
                    switch (messageType)
                    {

                        case MessageType.Info:
                            MessageBox1.ShowI(msg, title);
                            break;
                        case MessageType.Success:
                            MessageBox1.ShowS(msg, title);
                            break;
                        case MessageType.Error:
                            MessageBox1.ShowE(msg, title);
                            break;
                        // Any other messageType, for example Notification, ends up in ShowN.
                        default:
                            MessageBox1.ShowN(msg, title);
                            break;
                    }
                }
            }
            catch { }
        }

        public void EInvoiceNotify(object c)
        {

            // Topmost keeps the notification above other windows, and ShowDialog blocks until it
            // is closed.
            var notificationControl = new EInvoiceNotification(c) { Topmost = true };
            notificationControl.ShowDialog();
        }

        /// <summary>
        /// Unlike the other Show methods, this one shows a button window and never updates the
        /// PelbevanPref status fields.
        /// </summary>
        public void ShowCustom(string msg, string Head = "", int timeInSeconds = 2, Brush? brush = null, PackIconKind icon = PackIconKind.CarKeyAlert)
        {
            NotificationManager notificationManager = new();
            TimeSpan sec = TimeSpan.FromSeconds(timeInSeconds);
            ICustomizedOptions options = new CustomizedOptions();
            // A null brush falls back to a black background.
            options.Background = brush != null ? brush : Brushes.Black;

            PackIcon iconObj = new PackIcon();
            iconObj.Kind = icon;
            options.Icon = iconObj;
            notificationManager.ShowButtonWindow(Head, msg, null, null, null, null, sec, "", options, null, false);
        }
        /// <summary>
        /// Empty handlers passed to every toast, so a click or a close does nothing beyond the
        /// library's own behaviour.
        /// </summary>
        static void onClickAction()
        {
        }
        static void onCloseAction()
        {
        }

        public void Debug(string msg, string Head = "")
        {
            // Returns quietly if the settings are not loaded yet or Debug is off, so calls can
            // stay in production code paths.
            if (SettingsModel._PelbevanSet == null)
                return;
            if (SettingsModel._PelbevanSet.Debug == false)
                return;
            // Frame 1 of the stack trace is the method that called Debug, so the subtitle names
            // where the message came from; iconKind is set directly rather than through icon.
            MessageBoxVM MessageBoxVM = new()
            {
                Message = msg,
                Title = Head,
                Subtitle = new StackTrace().GetFrame(1).GetMethod().Name,
                iconKind = PackIconKind.CommentQuestion,
                ShowCopyBtn = true,
                messageBoxButton = MessageBoxButton.OK
            };
            MessageBox2 messageBox = new(MessageBoxVM) { Topmost = true };
            messageBox.ShowDialog();
        }
        /// <summary>
        /// ShowDialog blocks the calling thread until the box closes, so the result is already
        /// final when the one-millisecond delay runs. The icon argument is not passed to the
        /// view-model. The value returned is whatever the dialog wrote to result, or the enum's
        /// default if nothing was written.
        /// </summary>
        public async Task<MessageBoxResult> ShowMD(string msg, string Head = "", MessageBoxButton messageBoxButton = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, bool ShowCopyBtn = false)
        {
            MessageBoxVM MessageBoxVM = new() { Message = msg, Title = Head, messageBoxButton = messageBoxButton, ShowCopyBtn = ShowCopyBtn };
            MessageBox2 messageBox = new(MessageBoxVM);
            // Runs before ShowDialog because ShowDialog does not return until the window has
            // closed.
            SetFocus(MessageBoxVM, messageBox);
            messageBox.Topmost = true;
            messageBox.ShowDialog();
            await Task.Delay(1);
            return MessageBoxVM.result;

        }

        /// <summary>
        /// Always uses OK and Cancel; a non-empty list turns on the options list through the
        /// Options setter.
        /// </summary>
        public async Task<string> ShowOptions(List<string> list, bool ValueMandatory, bool showTextField, string msg, string Head = "")
        {
            MessageBoxVM MessageBoxVM = new()
            {
                Options = list,
                Message = msg,
                Title = Head,
                ShowCopyBtn = false,
                ShowTextField = showTextField,
                messageBoxButton = MessageBoxButton.OKCancel,
                ValueMandatory = ValueMandatory
            };
            MessageBox2 messageBox = new(MessageBoxVM);
            SetFocus(MessageBoxVM, messageBox);
            messageBox.Topmost = true;
            messageBox.ShowDialog();
            await Task.Delay(1);

            // A selected option wins over typed text, and each counts only after OK. For example,
            // picking "B" and typing "x" returns "B" on OK and "" on Cancel. Because "" also means
            // nothing was chosen, callers cannot tell Cancel apart from OK with no value.
            if (!String.IsNullOrEmpty(MessageBoxVM.SelectedOption) && MessageBoxVM.result == MessageBoxResult.OK)
                return MessageBoxVM.SelectedOption;
            else if (!String.IsNullOrEmpty(MessageBoxVM.TextFieldValue) && MessageBoxVM.result == MessageBoxResult.OK)
                return MessageBoxVM.TextFieldValue;
            return "";
        }
        /// <summary>
        /// OK and OKCancel focus the OK button, YesNo and YesNoCancel focus Yes, and any other
        /// value focuses nothing; in every case the dialog host dialogMain is opened.
        /// </summary>
        public static void SetFocus(MessageBoxVM _msgVm, MessageBox2 box2)
        {
            if (_msgVm.messageBoxButton == MessageBoxButton.OK)
                box2.btnOK.Focus();
            else if (_msgVm.messageBoxButton == MessageBoxButton.YesNo)
                box2.btnYes.Focus();

            else if (_msgVm.messageBoxButton == MessageBoxButton.YesNoCancel)
                box2.btnYes.Focus();
            else if (_msgVm.messageBoxButton == MessageBoxButton.OKCancel)
                box2.btnOK.Focus();
            box2.dialogMain.IsOpen = true;
        }

        /// <summary>
        /// Shows the control in a modal window over the owner (the main window when owner is null);
        /// the control closes it through Window.GetWindow(this). A Window passed as content is
        /// shown as it is. The task ends when the window has closed.
        /// </summary>
        public Task CustomDialog(object content, object owner = null)
        {
            // The owner is resolved in this order: a Window is used as it is, any other
            // DependencyObject gives its hosting window, and otherwise the application's main
            // window is used, or null if there is no current Application.
            var ownerWindow = owner as System.Windows.Window
                ?? (owner is System.Windows.DependencyObject d ? System.Windows.Window.GetWindow(d) : null)
                ?? System.Windows.Application.Current?.MainWindow;
            // Non-window content is wrapped in a window that sizes to its content, cannot be
            // resized and stays out of the taskbar.
            var window = content as System.Windows.Window ?? new System.Windows.Window
            {
                Content = content,
                SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            // WPF does not let a window own itself, and the owner must already be loaded;
            // otherwise the dialog is centred on the screen instead.
            if (ownerWindow != null && ownerWindow != window && ownerWindow.IsLoaded)
                window.Owner = ownerWindow;
            else
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            window.ShowDialog();
            // ShowDialog has already blocked until the window closed, so an already completed task
            // is returned.
            return Task.CompletedTask;
        }


    }


}
