using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using PelbeVan.cs;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.UI.Sales
{
    /// <summary>
    /// Interaction logic for UC_ChangeQty.xaml
    /// </summary>
    public partial class UC_ChangeQty : UserControl
    {
        public UC_ChangeQty()
        {
            InitializeComponent();

            // The handler is kept in a field so that Unloaded removes the same delegate instance
            // that Loaded added.
            _flyoutIsOpenChangedHandler = (_, _) => OnLocalFlyoutIsOpenChanged();

            // Track the bound line so the unit flyout follows its UnitFlyoutOpen flag.
            this.DataContextChanged += (_, _) => AttachLine();
            // Re-syncs when visibility changes, so hiding closes the flyout and showing reopens it
            // if the flag is still set.
            this.IsVisibleChanged += (_, _) => SyncUnitFlyout();

            // Each Loaded adds the IsOpen watch and each Unloaded removes it, keeping them paired
            // when the control is reloaded. AttachLine detaches first, so its repeat here does not
            // double-subscribe.
            this.Loaded += (_, _) =>
            {
                AttachLine();
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                        Wpf.Ui.Controls.Flyout.IsOpenProperty, typeof(Wpf.Ui.Controls.Flyout))
                    .AddValueChanged(unitFlyout, _flyoutIsOpenChangedHandler);
            };
            this.Unloaded += (_, _) =>
            {
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                        Wpf.Ui.Controls.Flyout.IsOpenProperty, typeof(Wpf.Ui.Controls.Flyout))
                    .RemoveValueChanged(unitFlyout, _flyoutIsOpenChangedHandler);
                DetachLine();
            };
        }

        /// <summary>
        /// Returns null when neither context is InvoiceMainDatas, so callers must use ?.
        /// </summary>
        private ZendeRix.Models.SalesModel.InvoiceMainDatas Inv
        {
            get
            {
                // Falls back to the hosting page's data context.
                return DataContext as InvoiceMainDatas
                    ?? PelbeVan.cs.PelbeVanHelper1.FindParent<Page>(this)?.DataContext as InvoiceMainDatas;
            }
        }

        public void FocusQtyInput()
        {
            if (txtQty == null) return;
            txtQty.Focus();
            Keyboard.Focus(txtQty);
        }

        /// <summary>
        /// The subscribed line is held here so the handler is removed from that same object after
        /// the DataContext changes.
        /// </summary>
        private InvoiceData _line;
        private bool _syncingFlyout;
        private readonly EventHandler _flyoutIsOpenChangedHandler;

        // Stepper presses fire on release, detected by polling; the wait is bounded by
        // ReleaseWaitMaxMs. SameTapWindowMs keeps a touch tap and the mouse events
        // synthesised from it from both firing.
        private const long ReleaseWaitMaxMs = 3000;
        private const long SameTapWindowMs = 600;
        private long _lastTouchStepTicks;
        private long _lastMouseStepTicks;

        private void AttachLine()
        {
            DetachLine();
            _line = DataContext as InvoiceData;
            if (_line != null)
                _line.PropertyChanged += OnLinePropertyChanged;
            SyncUnitFlyout();
        }

        private void DetachLine()
        {
            if (_line != null)
                _line.PropertyChanged -= OnLinePropertyChanged;
            _line = null;
        }

        private void OnLinePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InvoiceData.UnitFlyoutOpen))
                SyncUnitFlyout();
        }

        /// <summary>
        /// Opens <see cref="unitFlyout"/> only while this control is visible and the line's
        /// <see cref="InvoiceData.UnitFlyoutOpen"/> flag is set; closes it otherwise.
        /// </summary>
        private void SyncUnitFlyout()
        {
            if (unitFlyout == null) return;
            bool shouldBeOpen = IsVisible && _line?.UnitFlyoutOpen == true;
            // Setting IsOpen is skipped when it already matches, so no change event is raised.
            if (unitFlyout.IsOpen == shouldBeOpen) return;
            // The flag marks this change as ours, so OnLocalFlyoutIsOpenChanged does not write it
            // back to the line.
            _syncingFlyout = true;
            unitFlyout.IsOpen = shouldBeOpen;
            _syncingFlyout = false;
        }

        private void OnLocalFlyoutIsOpenChanged()
        {
            if (_syncingFlyout) return;
            if (_line == null) return;
            // A close that happens while hidden leaves the line's flag set, so the flyout can
            // reopen once visible again.
            if (!IsVisible) return;
            // The flyout was closed from outside while the line still wants it open.
            if (!unitFlyout.IsOpen && _line.UnitFlyoutOpen)
                _line.UnitFlyoutOpen = false;
        }

        /// <summary>
        /// Touch press on a stepper button: swallows the event and runs the button's
        /// command once the touch is released.
        /// </summary>
        private void QtyStep_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (sender is not ButtonBase button || button.Command == null) return;
            e.Handled = true;
            // A touch within 600 ms of a mouse step is swallowed without stepping.
            if (Environment.TickCount64 - _lastMouseStepTicks < SameTapWindowMs) return;
            _lastTouchStepTicks = Environment.TickCount64;
            var touch = e.TouchDevice;
            // Runs once per tap after release; holding a touch never repeats the step.
            RunStepWhenReleased(button.Command, button.CommandParameter,
                () =>
                {
                    // A touch device that cannot be read counts as released, so the wait ends.
                    try { return !touch.IsActive || touch.GetTouchPoint(null).Action == TouchAction.Up; }
                    catch { return true; }
                });
        }

        /// <summary>
        /// Waits until <paramref name="isReleased"/> (bounded by
        /// <see cref="ReleaseWaitMaxMs"/>) then executes the step command once on the
        /// dispatcher. <c>CanExecute</c> is re-evaluated at fire time.
        /// </summary>
        private void RunStepWhenReleased(ICommand command, object parameter, Func<bool> isReleased)
        {
            long started = Environment.TickCount64;
            // Polls every 20 ms. A press held longer than ReleaseWaitMaxMs fires anyway: a 5 s
            // hold steps at about 3 s.
            var timer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(20)
            };
            timer.Tick += (_, _) =>
            {
                if (!isReleased() && (Environment.TickCount64 - started) < ReleaseWaitMaxMs) return;
                timer.Stop();
                // ContextIdle lets pending input and layout finish first. CanExecute is checked
                // then because the line may have changed during the wait.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    if (command.CanExecute(parameter))
                        command.Execute(parameter);
                }));
            };
            timer.Start();
        }

        /// <summary>
        /// True only when this press is on the minus button and the line's qty is at most 1
        /// or the line is in edit mode.
        /// </summary>
        private bool MinusOpensConfirm(object sender)
        {
            // Applies only to btnMinus with an InvoiceData context. NUE is compared ignoring case,
            // so "Edit" also counts.
            if (sender == btnMinus && DataContext is InvoiceData line)
                return line.qty <= 1 || string.Equals(line.NUE, "edit", StringComparison.OrdinalIgnoreCase);
            return false;
        }

        private void QtyStep_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse event synthesised from a touch tap that was already handled.
            if (Environment.TickCount64 - _lastTouchStepTicks < SameTapWindowMs)
            {
                e.Handled = true;
                return;
            }
            // Recorded so that a touch within 600 ms of this press is ignored.
            _lastMouseStepTicks = Environment.TickCount64;

            // Minus in the confirmation case runs on release instead of mouse-down.
            if (sender is ButtonBase button && button.Command != null && MinusOpensConfirm(sender))
            {
                e.Handled = true;
                RunStepWhenReleased(button.Command, button.CommandParameter,
                    () => Mouse.LeftButton == MouseButtonState.Released);
            }
            // else: the RepeatButton handles the press itself.
        }

        /// <summary>
        /// Swallows keys on multi-code lines; Enter moves focus back to the item search box.
        /// </summary>
        private async void txtQty_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var line = DataContext as InvoiceData;
            // Multi-code lines swallow every key, Enter included, so their qty cannot be typed.
            if (line != null && line.moreDetails.MultiCode)
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // The focus call is posted at Input and again at Background priority, so it runs a
                // second time after pending higher-priority work. Inv is resolved only when each
                // call runs.
                await Task.Delay(10);
                Dispatcher.BeginInvoke(new Action(() => Inv?.SearchItemFocus?.Invoke()),
                    DispatcherPriority.Input);
                Dispatcher.BeginInvoke(new Action(() => Inv?.SearchItemFocus?.Invoke()),
                    DispatcherPriority.Background);
            }
        }
    }
}
