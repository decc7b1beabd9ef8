/*
 * A user control for an entry form that binds to a copy of a given AddExpProductionVM, or to a new
 * one when none is given, and lets that view model move keyboard focus. The constructor
 * initializes the view model and then hands it three callbacks that focus the Description,
 * paymenttxt and ProdAmount boxes. The key handlers move focus along the form: Enter advances to
 * the next control, and Down in the payee box enters the account list. Pressing Enter on a list
 * item or clicking it runs SelectAccCommand on the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix;
using ZendeRix.Models;
using PelbeVan.Pages;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.VM.Stock;
using static PelbeVan.cs.MessageBox1;

namespace PelbeVan.Items
{
    /// <summary>
    /// Interaction logic for AddExpProduction.xaml
    /// </summary>
    public partial class AddExpProduction : UserControl
    {
        AddExpProductionVM VM;

        /// <summary>
        /// Counts Up presses made while the first account in the list is selected, and goes back to
        /// zero once it reaches two.
        /// </summary>
        int upPressesAtTop = 0;


        public AddExpProduction(AddExpProductionVM _VM)
        {
            InitializeComponent();

            // ShallowCopy is called only when an argument is given, and Initialize runs before the
            // focus callbacks are assigned, so any code inside Initialize sees those callbacks
            // unset.
            this.DataContext = VM = _VM != null ? _VM.ShallowCopy() : new AddExpProductionVM();
            VM.Initialize();
            VM.DescriptionFocus = () =>
            {
                Description.Focus();
            };

            VM.paymenttxtFocus = () =>
            {
                paymenttxt.Focus();
            };

            VM.ProdAmountFocus = () =>
            {
                ProdAmount.Focus();
            };

        }


        /// <summary>
        /// Enter is marked handled after focus moves, so the focused control never gets the key
        /// itself. Any exception is reported through MessageBox1.ShowMD without awaiting it.
        /// </summary>
        private void NextKey(object sender, KeyEventArgs e)
        {

            try
            {



                if (e.Key == Key.Enter)
                {
                    TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Next);
                    UIElement focused = Keyboard.FocusedElement as UIElement;
                    if (focused != null)
                    {
                        focused.MoveFocus(request);
                    }

                    e.Handled = true;

                }


            }
            catch (Exception ex)
            {
                _ = MessageBox1.ShowMD(ex.Message);


            }

        }


        /// <summary>
        /// Down moves into the account list with its first row selected. Enter jumps to the payment
        /// box only when VM.cos already holds a non-empty AccountRef, so a payee with no account
        /// keeps the focus.
        /// </summary>
        private void payeetxt_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                listUsersP.Focus();
                listUsersP.SelectedIndex = 0;
            }

            if (e.Key == Key.Enter)
            {
                if (!string.IsNullOrEmpty(VM.cos.AccountRef))
                {
                    paymenttxt.Focus();
                }
            }
        }

        private void listUsers_KeyUpP(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (listUsersP.SelectedItem != null)
                {
                    VM.SelectAccCommand.Execute(null);
                }
            }

            if (e.Key == Key.Up)
            {
                if (listUsersP.SelectedIndex == 0)
                {
                    upPressesAtTop++;

                    // On the second Up press at the top row, focus is set on the list itself and
                    // the counter starts again from zero.
                    if (upPressesAtTop == 2)
                    {
                        this.listUsersP.Focus();
                        upPressesAtTop = 0;

                    }
                }
            }
        }

        /// <summary>
        /// A click selects the account and then sends focus to ProdAmount. The Enter path in
        /// listUsers_KeyUpP runs the same command but leaves focus where it is.
        /// </summary>
        private void listUsersP_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (listUsersP.SelectedItem != null)
            {
                VM.SelectAccCommand.Execute(null);
                this.ProdAmount.Focus();
            }
        }
    }
}
