/*
 * Lets the user pick an item of the selection view model by typing its serial number. While Ctrl
 * is held, digits are caught on the host window's preview pass and applied when Ctrl is released.
 * Otherwise, digits typed outside the search box are applied on Enter, or after a 450 ms pause if
 * only one was typed. Both paths share one digit buffer and end in the view model's index
 * selection.
 */
using PelbeVan.cs;
using ZendeRix.VM.Stock;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Items
{
    public partial class UC_MultiItemSelection : UserControl
    {
        /// <summary>
        /// Restarted on every plain digit, so it fires only after 450 ms with no further digit.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _singleDigitTimer;
        private Window _hostWindow;
        private string _numberBuffer = "";

        public UC_MultiItemSelection(UC_MultiItemSelectionVM vm)
        {
            DataContext = vm;
            InitializeComponent();

            vm.CloseWindow = CloseTheWindow;

            _singleDigitTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(450)
            };
            _singleDigitTimer.Tick += SingleDigitTimer_Tick;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing and then adding keeps exactly one Tick subscription: the constructor
            // subscribes, Unloaded unsubscribes, and Loaded can run again after an unload.
            _singleDigitTimer.Tick -= SingleDigitTimer_Tick;
            _singleDigitTimer.Tick += SingleDigitTimer_Tick;
            _hostWindow = Window.GetWindow(this);
            // With no host window yet, the Ctrl shortcuts stay inactive until a later Loaded finds
            // one.
            if (_hostWindow == null) return;
            _hostWindow.PreviewKeyDown += Window_PreviewKeyDown;
            _hostWindow.PreviewKeyUp += Window_PreviewKeyUp;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching from the window stops it calling into, and keeping alive, a control that
            // is no longer shown.
            if (_hostWindow != null)
            {
                _hostWindow.PreviewKeyDown -= Window_PreviewKeyDown;
                _hostWindow.PreviewKeyUp -= Window_PreviewKeyUp;
                _hostWindow = null;
            }
            if (_singleDigitTimer != null)
            {
                _singleDigitTimer.Stop();
                _singleDigitTimer.Tick -= SingleDigitTimer_Tick;
            }
        }

        // Handled on the host window's preview pass, so Ctrl+digit is collected
        // before any child control sees the key.
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;

            int? digit = null;
            // Subtracting the first key works because the Key enum values for 0 to 9 are
            // consecutive.
            if (e.Key >= Key.D0 && e.Key <= Key.D9) digit = e.Key - Key.D0;
            if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) digit = e.Key - Key.NumPad0;

            if (digit.HasValue)
            {
                // No timer is started here; the buffer waits for Ctrl to be released.
                _numberBuffer += digit.Value;
                e.Handled = true;
            }
        }

        // KeyUp is used to detect when Ctrl is released; the digits collected
        // while it was held are then applied and the buffer is cleared.
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            bool isCtrlRelease = e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl;
            if (!isCtrlRelease) return;

            // Example: hold Ctrl, press 1 then 5 and release Ctrl, and the buffer "15" selects
            // item 15.
            if (_numberBuffer.Length > 0)
            {
                var vm = DataContext as UC_MultiItemSelectionVM;
                if (vm != null) TrySelectByBuffer(vm);
            }
            _numberBuffer = "";
        }

        // Prevent the shortcut from firing when the search box has focus,
        // so the user can still type digits normally into it.
        private bool IsSearchBoxFocused()
        {
            var focused = Keyboard.FocusedElement as DependencyObject;
            if (focused == null || searchTextBox == null) return false;
            if (focused == searchTextBox) return true;

            // The focused element may be a part inside the search box's template, so its visual
            // ancestors are checked too.
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(focused);
            while (parent != null)
            {
                if (parent == searchTextBox) return true;
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
            return false;
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (IsSearchBoxFocused()) return;

            var vm = DataContext as UC_MultiItemSelectionVM;
            if (vm == null) return;

            // Accumulate digit into buffer (top-row 0-9)
            if (e.Key >= Key.D0 && e.Key <= Key.D9)
            {
                int digit = e.Key - Key.D0;
                _numberBuffer += digit;

                // Reset the timer each time a new digit is pressed
                _singleDigitTimer.Stop();
                _singleDigitTimer.Start();
                e.Handled = true;
            }
            // Also accept numpad digits
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                int digit = e.Key - Key.NumPad0;
                _numberBuffer += digit;
                _singleDigitTimer.Stop();
                _singleDigitTimer.Start();
                e.Handled = true;
            }
            // Enter confirms immediately and stops the timer
            else if (e.Key == Key.Enter && _numberBuffer.Length > 0)
            {
                // Enter applies a buffer of any length, e.g. 1, 2, Enter selects item 12; with an
                // empty buffer, Enter is left unhandled for other controls.
                _singleDigitTimer.Stop();
                TrySelectByBuffer(vm);
                _numberBuffer = "";
                e.Handled = true;
            }
        }

        private void SingleDigitTimer_Tick(object sender, EventArgs e)
        {
            _singleDigitTimer.Stop();

            var vm = DataContext as UC_MultiItemSelectionVM;
            // Only a single pending digit is applied on timeout; e.g. 1 and 2 typed within 450 ms
            // and then a pause leave "12", which is discarded without selecting anything.
            if (vm != null && _numberBuffer.Length == 1)
            {
                TrySelectByBuffer(vm);
            }
            _numberBuffer = "";
        }

        private void TrySelectByBuffer(UC_MultiItemSelectionVM vm)
        {
            if (string.IsNullOrEmpty(_numberBuffer)) return;
            // TryParse fails, and nothing is selected, when the digits exceed the int range;
            // leading zeros parse away, so "07" selects 7.
            if (int.TryParse(_numberBuffer, out int srNo))
            {
                vm.SelectItemByIndex(srNo);
            }
        }

        private void CloseTheWindow()
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                window.Close();
            }
        }
    }
}
