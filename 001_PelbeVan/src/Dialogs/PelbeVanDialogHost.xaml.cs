/*
 * Hosts a UserControl, or a Page wrapped in a Frame, in a modal window owned by whichever
 * application window is active when it is built. The constructor only stores the content; it is
 * placed into dialogItem once the window has loaded and detached again when it closes. The window
 * closes on Escape, on the close button, on a press landing directly on the backdrop when
 * click-away is enabled, or when the supplied token is cancelled, so a hosted control can end the
 * dialog by cancelling a token it shares. AlignTop and SetFullScreen rearrange the border around
 * the content for other presentations.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelbeVan.cs;

namespace PelbeVan.Dialogs
{
    /// <summary>
    /// Lógica de interacción para PelbeVanDialogHost.xaml
    /// </summary>
    public partial class PelbeVanDialogHost : System.Windows.Window
    {
        /// <summary>
        /// Content to show; a Page arrives here already inside a Frame. It is null after the window
        /// closes.
        /// </summary>
        private UIElement _uc;
        /// <summary>
        /// Stays default when the token cannot be cancelled; it is disposed on close so a later
        /// cancellation does not queue Close on a window that is already gone.
        /// </summary>
        private CancellationTokenRegistration _ctReg;

        public PelbeVanDialogHost(UserControl uc, CancellationToken cancellationToken = default)
        {
            InitializeComponent();
            this.ChangeOwner();
            _uc = uc;
            RegisterCancellation(cancellationToken);
        }

        public PelbeVanDialogHost(Page uc, CancellationToken cancellationToken = default)
        {
            InitializeComponent();
            this.ChangeOwner();
            // Wrapping the Page in a Frame lets both constructors share the same UIElement path
            // from here on.
            var frame = new Frame { Content = uc };
            _uc = frame;
            RegisterCancellation(cancellationToken);
        }

        private void RegisterCancellation(CancellationToken token)
        {
            // Tokens such as CancellationToken.None can never fire, so no registration is made for
            // them.
            if (!token.CanBeCanceled) return;
            // The callback runs on whatever thread calls Cancel, so Close is queued on the
            // window's dispatcher; the inner try swallows a failure if the window is already
            // closing.
            _ctReg = token.Register(() =>
            {
                try { Dispatcher.BeginInvoke(new Action(() => { try { Close(); } catch { } })); }
                catch { /* dispatcher ya cerrado */ }
            });
        }

        /// <summary>False keeps the dialog open on a click on the backdrop.</summary>
        private bool _closeOnClickAway = true;

        /// <summary>
        /// Shows the control in a dialog of the given width; it closes when the token is cancelled
        /// (the control cancels it when done), on Escape, and with closeOnClickAway on a click on
        /// the backdrop.
        /// </summary>
        public static void ShowControl(UserControl uc, bool closeOnClickAway, double width, CancellationToken cancellationToken)
        {
            // The width applies only when positive and the control has no explicit width: 480 with
            // an unset (NaN) Width gives 480, while a control already set to 300 keeps 300.
            if (width > 0 && double.IsNaN(uc.Width)) uc.Width = width;
            var host = new PelbeVanDialogHost(uc, cancellationToken) { _closeOnClickAway = closeOnClickAway };
            // Blocks the caller until the window closes by any of its routes.
            host.ShowDialog();
        }

        private void ChangeOwner()
        {
            // Runs in the constructor, before this window is shown, so it picks another window; if
            // no window is active the owner is left null.
            Window w = System.Windows.Application.Current.Windows
                .OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive);

            this.Owner = w;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Without content there is nothing to show, so the window closes straight away.
            if (_uc == null) { Close(); return; }
            this.dialogItem.Content = _uc;
            // Handling keys on the window itself lets Escape close the dialog wherever focus is
            // inside the content.
            this.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
            this.Closed += Window_Closed;
        }


        private void Window_Closed(object sender, EventArgs e)
        {
            this.RemoveHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
            try { _ctReg.Dispose(); } catch { }
            // Detaching the content frees it to be hosted again elsewhere, since a WPF element can
            // have only one logical parent.
            dialogItem.Content = null;
            _uc = null;
        }
        private void CancelButtonClickedEvent(object sender, EventArgs e)
        {
            MessageBox1.Debug("CLOSE", "");
        }
        private void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }


        /// <summary>
        /// Anchors the dialog to the top-center of the window.
        /// </summary>
        public void AlignTop(double topMargin = 36)
        {
            // Release the width/height lock from SetFullScreen so the content
            // drives the window size.
            this.borderMain.ClearValue(WidthProperty);
            this.borderMain.ClearValue(HeightProperty);
            this.borderMain.Margin = new Thickness(20, topMargin, 20, 20);
            this.borderMain.CornerRadius = new CornerRadius(16);
            this.borderMain.VerticalAlignment = VerticalAlignment.Top;
            this.borderMain.HorizontalAlignment = HorizontalAlignment.Center;
            this.dialogGrid.VerticalAlignment = VerticalAlignment.Top;
            this.dialogGrid.HorizontalAlignment = HorizontalAlignment.Center;
            this.dialogItem.Margin = new Thickness(4);
        }

        public  void SetFullScreen(bool fullScreen)
        {
            if (fullScreen==true)
            {
                // The border takes the window's size at the moment of the call; later resizes of
                // the window are not followed.
                borderMain.Width = this.ActualWidth;
                borderMain.Height = this.ActualHeight;
                borderMain.Margin = new Thickness(0);
                borderMain.CornerRadius = new CornerRadius(0);
                borderMain.VerticalAlignment = VerticalAlignment.Top;
                borderMain.HorizontalAlignment = HorizontalAlignment.Left;
                dialogGrid.VerticalAlignment = VerticalAlignment.Stretch;
                dialogGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
                // A transparent overlay removes the dimmed backdrop in full-screen mode.
                overlay.Background = System.Windows.Media.Brushes.Transparent;
            }
            else if (fullScreen == false)
            {
                // Clearing the fixed size set by the full-screen branch lets the content drive the
                // border's size again.
                this.borderMain.ClearValue(WidthProperty);
                this.borderMain.ClearValue(HeightProperty);
                borderMain.Margin = new Thickness(20);
                borderMain.CornerRadius = new CornerRadius(20);
                borderMain.VerticalAlignment = VerticalAlignment.Center;
                borderMain.HorizontalAlignment = HorizontalAlignment.Center;
                dialogGrid.VerticalAlignment = VerticalAlignment.Center;
                dialogGrid.HorizontalAlignment = HorizontalAlignment.Center;
                // Black at 0.2 opacity dims the owner window behind the centred dialog.
                SolidColorBrush mySolidColorBrush = new SolidColorBrush();
                mySolidColorBrush.Color = System.Windows.Media.Colors.Black;
                mySolidColorBrush.Opacity = 0.2;
                overlay.Background = mySolidColorBrush;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void Overlay_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource equals overlay only when the press lands on the backdrop itself, so
            // presses inside the dialog content never close it.
            if (_closeOnClickAway && e.OriginalSource == overlay)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
