/*
 * Implements the code-behind of a credit note entry window that wraps a CreditNoteVM and gives it
 * callbacks for closing the window, moving focus and scrolling the expense list. The view model
 * reaches controls only through these callbacks, so each constructor assigns them as soon as the
 * view model exists. Keyboard and mouse handlers move focus between the date, payee search, amount
 * and account fields and the add button, and open or close the view model's suggestion popups.
 * Ctrl+S triggers a save, and Enter that reaches the window-level handler closes the window.
 */
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;

namespace PelbeVan.Finance
{


    public partial class CreditNoteEntry : FluentWindow
    {
        /// <summary>
        /// Holds the view model that is also the DataContext, so handlers reach it without casting.
        /// </summary>
        CreditNoteVM VM;
        int ff = 0;
        public CreditNoteEntry(ExpenceMainModel exp)
        {

            // Here DataContext is set before InitializeComponent, so bindings resolve against this
            // view model as the XAML loads.
            DataContext = VM = new CreditNoteVM(exp);
            InitializeComponent();

            VM.CloseAction = new Action(delegate 
            {
                this.Close();
            });
            VM.Focuspaymenttxt = new Action(delegate
            {
                paymenttxt.Focus();
            });
            VM.decriptiontxt = new Action(delegate
            {
                amounttxt.Focus();
            });
            // The check always matches because DataContext was just assigned. It hooks up
            // auto-scrolling of MyListBox when the view model asks for it.
            if (DataContext is CreditNoteVM vm)
                vm.ScrollToLastExpenseItem = () => ScrollToLastItem(MyListBox);
            

        }
       
        public CreditNoteEntry(string ExpenseId)
        {
            InitializeComponent();
            // Unlike the other two constructors, this one builds the controls first and sets
            // DataContext afterwards.
            DataContext = VM = new CreditNoteVM(ExpenseId);
            VM.CloseAction = new Action(delegate
            {
                this.Close();
            });
            VM.Focuspaymenttxt = new Action(delegate
            {
                paymenttxt.Focus();
            });
            VM.decriptiontxt = new Action(delegate
            {
                amounttxt.Focus();
            });
            if (DataContext is CreditNoteVM vm)
                vm.ScrollToLastExpenseItem = () => ScrollToLastItem(MyListBox);
        }
        public CreditNoteEntry()
        {

            DataContext = VM = new CreditNoteVM();
            InitializeComponent();

            VM.CloseAction = new Action(delegate
            {
                this.Close();
            });
            VM.Focuspaymenttxt = new Action(delegate
            {
                paymenttxt.Focus();
            });
            VM.decriptiontxt = new Action(delegate
            {
                amounttxt.Focus();
            });
            if (DataContext is CreditNoteVM vm)
                vm.ScrollToLastExpenseItem = () => ScrollToLastItem(MyListBox);
        }
        
        async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.datetxt.Focus();
            // AddHandler without handledEventsToo only receives KeyDown events that no earlier
            // handler marked handled. For example, Down in the payee box is marked handled by its
            // preview handler and never reaches this handler.
            this.AddHandler(Keyboard.KeyDownEvent, (KeyEventHandler)HandleKeyDownEvent);
            
        }


        /// <summary>
        /// The three checks are independent ifs, not else-ifs, so one key press is tested against
        /// each.
        /// </summary>
        private void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.S && (Keyboard.Modifiers & (ModifierKeys.Control)) == ModifierKeys.Control)
            {
                // The save is called synchronously, and marking the event handled keeps Ctrl+S
                // from reaching other controls.
                VM.SaveCreditNote(false);
                e.Handled = true;
            }
            if (e.Key == Key.Enter)
            {
                this.Close();
                e.Handled = true;
            }
            // Ctrl+Shift+Delete is marked handled with no action, which stops it from going any
            // further.
            if ((e.Key == Key.Delete) && ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift)))
            {
                e.Handled = true;
            }
        }

        void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void amounttxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        private void payeetxt_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                // Down only moves into the suggestions while the view model shows the popup and it
                // has at least one entry. Otherwise the key keeps its normal behaviour in the text
                // box.
                if (VM.ExpMain.ExpenceEntry.PopupVisible == true)
                {
                    if (listUsers.Items.Count > 0)
                    {
                        listUsers.SelectedIndex = 0;
                        var lb = this.listUsers;
                        // The first item's container may not exist yet right after SelectedIndex
                        // changes. Deferring to Loaded priority lets layout create it, and if it
                        // is still missing, focus falls back to the list itself.
                        lb.Dispatcher.BeginInvoke(
    new Action(() =>
    {
        var item = lb.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
        if (item != null)
            item.Focus();
        else
            lb.Focus();
    }), DispatcherPriority.Loaded);

                        // Marking Down as handled keeps the text box from also acting on the key.
                        e.Handled = true;
                    }
                }
            }
            if (e.Key == Key.Right)
            {
                // Right jumps to the amount only once search text exists, so an empty box keeps
                // Right for caret movement.
                if (!string.IsNullOrEmpty(txtItemNameSearch.Text))
                {
                    amounttxt.Focus();
                }
            }
        }
        private void Accpayeetxt_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                if (VM.ExpMain.ExpenceEntry.AccPopupVisible == true)
                {
                    if (acclist.Items.Count > 0)
                    {
                        acclist.SelectedIndex = 0;
                        var lb = this.acclist;
                        lb.Dispatcher.BeginInvoke(
    new Action(() =>
    {
        var item = lb.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
        if (item != null)
            item.Focus();
        else
            lb.Focus();
    }), DispatcherPriority.Loaded);

                        e.Handled = true;
                    }
                }
            }
            // Unlike the payee box, Right here always jumps to the add button.
            if (e.Key == Key.Right)
            {
                Btn_addexp.Focus();
            }
        }

        /// <summary>
        /// Right with a selection commits it through the view model and moves on. Enter, or Up on
        /// the first row, returns to the search box and hides the popup without committing.
        /// </summary>
        private void listUsers_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right && listUsers.SelectedItem != null)
            {
                VM.ExpMain.ExpenceEntry.OnItemSelected();
                amounttxt.Focus();
            }
            else if (e.Key == Key.Enter)
            {
                txtItemNameSearch.Focus();
                VM.ExpMain.ExpenceEntry.PopupVisible = false;
            }
            else if (e.Key == Key.Up && listUsers.SelectedIndex == 0)
            {
                txtItemNameSearch.Focus();
                VM.ExpMain.ExpenceEntry.PopupVisible = false;
            }
        }
        private void listUsers_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (listUsers.SelectedItem != null)
            {
                VM.ExpMain.ExpenceEntry.OnItemSelected();

                amounttxt.Focus();
            }
        }

        /// <summary>
        /// Mirrors listUsers_KeyUp for the account popup: Right commits and goes to the add button,
        /// while Enter or Up at the top returns to paymenttxt and closes the popup.
        /// </summary>
        private void Acclist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right && acclist.SelectedItem != null)
            {
                VM.ExpMain.ExpenceEntry.OnAccSelected();
                Btn_addexp.Focus();
            }
            else if (e.Key == Key.Enter)
            {
                paymenttxt.Focus();
                VM.ExpMain.ExpenceEntry.AccPopupVisible = false;
            }
            else if (e.Key == Key.Up && acclist.SelectedIndex == 0)
            {
                paymenttxt.Focus();
                VM.ExpMain.ExpenceEntry.AccPopupVisible = false;
            }
        }
        private void acclist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (acclist.SelectedItem != null)
            {
                VM.ExpMain.ExpenceEntry.OnAccSelected();

                Btn_addexp.Focus();
            }
        }

        /// <summary>
        /// Moving the caret to the end and then selecting all lets the first typed digit replace
        /// the whole amount.
        /// </summary>
        private void amounttxt_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as System.Windows.Controls.TextBox).CaretIndex = (sender as System.Windows.Controls.TextBox).Text.Length;
            (sender as System.Windows.Controls.TextBox).SelectAll();
        }

        private void btnAttachment_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right)
            {
                Btn_addexp.Focus();
            }
        }





        /// <summary>
        /// Both steps run at Render priority so that items just added to the view model's
        /// collection appear in the list before it scrolls.
        /// </summary>
        private void ScrollToLastItem(System.Windows.Controls.ListBox listBox)
        {
            if (listBox == null)
                return;

            // Ensure UI has updated before scrolling
            listBox.Dispatcher.InvokeAsync(() =>
            {
                // Checked inside the dispatched call because the item count may change between
                // queuing and running.
                if (listBox.Items.Count == 0)
                    return;

                // ^1 is index-from-end, so with 5 items this reads index 4.
                var lastItem = listBox.Items[^1]; // Get last item
                listBox.ScrollIntoView(lastItem); // Scroll to it

                // Ensure focus happens after scroll
                listBox.Dispatcher.InvokeAsync(() =>
                {
                    (listBox.ItemContainerGenerator.ContainerFromItem(lastItem) as ListBoxItem)?.Focus();
                }, DispatcherPriority.Render);

            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// When a new view model becomes the DataContext, the scroll callback is assigned to it so
        /// auto-scrolling keeps working for that view model too.
        /// </summary>
        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is CreditNoteVM vm)
            {
                vm.ScrollToLastExpenseItem = () => ScrollToLastItem(MyListBox);
            }
        }
    }
}
