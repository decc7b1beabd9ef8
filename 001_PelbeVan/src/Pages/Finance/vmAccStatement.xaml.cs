/*
 * Drives keyboard and mouse handling for an account search box and its popup list. Pressing Down
 * in the search box moves focus to listUsers and selects the first row. A left press on a row, or
 * Enter on the selection, passes that AllAccounts to the view model's MouseUpBtn command. When the
 * search box loses focus, a deferred check closes the popup through SearchPopup unless the pointer
 * is over the list or focus has moved into it.
 */
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelbeVan.Pages.Finance
{
    public partial class vmAccStatement
    {
        /// <summary>
        /// Counts Up-key releases while the first row is selected; reset after the second.
        /// </summary>
        int upPressesAtTop = 0;
        public vmAccStatement()
        {
            InitializeComponent();
        }

        private void txtStatementSearch_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Down)
            {
                listUsers.Focus();
                listUsers.SelectedIndex = 0;
            }

        }

        private void listUsers_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not AccStatementVM vm) return;

            if (TryGetAccountFromEvent(e, out var account))
            {
                vm.MouseUpBtn.Execute(account);
                // Handled in the preview phase, so the list's own click handling does not run for
                // a press that hit a row.
                e.Handled = true;
            }
        }

        private static bool TryGetAccountFromEvent(MouseButtonEventArgs e, out AllAccounts? account)
        {
            account = null;
            if (e.OriginalSource is not DependencyObject source)
                return false;

            // Resolve the account from the clicked item container.
            if (FindParent<ListBoxItem>(source)?.DataContext is AllAccounts fromItem)
            {
                account = fromItem;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the nearest ancestor of type T, or child itself if it matches; the logical
        /// parent is tried first and the visual parent only when there is none.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T typed)
                    return typed;

                DependencyObject? parent = LogicalTreeHelper.GetParent(child) ?? (child is Visual visual ? VisualTreeHelper.GetParent(visual) : null);
                child = parent;
            }

            return null;
        }

        // Close the popup when focus leaves search surfaces without explicit account selection.
        private void txtStatementSearch_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Background priority lets focus settle on its new element before the check reads
            // Keyboard.FocusedElement.
            Dispatcher.BeginInvoke(new Action(CloseAccountSearchPopupIfFocusLeft), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CloseAccountSearchPopupIfFocusLeft()
        {
            if (DataContext is not AccStatementVM vm) return;

            // Keeps the popup open while the pointer is over the list, so a click on a row that
            // pulled focus from the search box can still reach the view model.
            if (IsMouseOverAccountList()) return;

            var focusedElement = Keyboard.FocusedElement as DependencyObject;

            if (IsDescendant(listUsers, focusedElement) || focusedElement == listUsers)
                return;

            vm.SearchPopup = false;
        }

        // True while the pointer is over the account search list.
        private bool IsMouseOverAccountList()
        {
            if (DataContext is not AccStatementVM vm || !vm.SearchPopup) return false;

            var pos = Mouse.GetPosition(listUsers);
            // Inclusive bounds in listUsers coordinates: with a 300 by 200 list, (300, 200) is
            // inside and (150, 201) is outside.
            return pos.X >= 0 && pos.Y >= 0 &&
                   pos.X <= listUsers.ActualWidth && pos.Y <= listUsers.ActualHeight;
        }

        private static bool IsDescendant(DependencyObject parent, DependencyObject? child)
        {
            while (child != null)
            {
                if (child == parent)
                    return true;

                DependencyObject? next = LogicalTreeHelper.GetParent(child) ?? (child is Visual visual ? VisualTreeHelper.GetParent(visual) : null);
                child = next;
            }

            return false;
        }

        private void listUsers_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (DataContext is AccStatementVM vm)
                {
                    if (listUsers.SelectedItem is AllAccounts account)
                    {
                        vm.MouseUpBtn.Execute(account);
                    }
                }
            }

            // Example: the first Up at row 0 sets the count to 1; the second focuses listUsers and
            // resets it to 0.
            if (e.Key == Key.Up && listUsers.SelectedIndex == 0)
            {
                upPressesAtTop++;
                if (upPressesAtTop == 2)
                {
                    listUsers.Focus();
                    upPressesAtTop = 0;
                }
            }
        }
    }
}
