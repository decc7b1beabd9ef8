/*
 * Window for adding or editing an account through AccountAddVM. The constructor passes in the edit
 * id, the default group and subgroup and a cancellation source. It then presets the opening date,
 * binds the VM and calls Initialize last. Cancelling the supplied token closes the window unless
 * it has already closed.
 */
using ZendeRix.Models;
using ZendeRix.VM;
using System.Net.Mail;
using System.Windows.Controls.Primitives;
using Wpf.Ui.Controls;
using PelbeVan.cs;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using PelbeVan.Controls;
using MessageBox = PelbeVan.cs.MessageBox1;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for vmNewAccount.xaml
    /// </summary>
    public partial class vmNewAccount : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Set in OnClosed, so that a later cancellation does not try to close a window that is
        /// already closed.
        /// </summary>
        bool _closed;
        ZendeRix.VM.AccountAddVM GeneralAccount;
        public vmNewAccount(string EditID = "",CancellationTokenSource? _cancellationTokenSource = null,String defaultGroupId="",String defaultSubGroupId="")
        {
            GeneralAccount = new ZendeRix.VM.AccountAddVM();
            GeneralAccount.cancellationTokenSource = _cancellationTokenSource;
             InitializeComponent();
            GeneralAccount.EditId = EditID;
            GeneralAccount.DefaultGroupId = defaultGroupId;
            GeneralAccount.DefaultSubGroupId = defaultSubGroupId;
            // The opening date is the financial-year start in the current calendar year; for
            // example, start month 4 and day 1 give 1 April of this year.
            GeneralAccount.NewAccount.OpDate = new DateTime(DateTime.Now.Year, ZendeRix.Models.Sealed.PelbevanPref._govRules.FYStartM, ZendeRix.Models.Sealed.PelbevanPref._govRules.FYStartD);
                       
            DataContext = GeneralAccount;

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Token.Register(() =>
                {
                    if (_closed) return;
                                        
                    // Token callbacks can run on the cancelling thread, so closing is marshalled
                    // to the window's dispatcher.
                    Dispatcher.Invoke(Close);
                });
            }
            GeneralAccount.Initialize();
        }
        
        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            base.OnClosed(e);
        }
        
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender,e);
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        private void TaxRegNo_TextChanged(object sender, TextChangedEventArgs e)
        {
            Wpf.Ui.Controls.TextBox txt = sender as Wpf.Ui.Controls.TextBox;
            if (txt != null)
            {
                // Assigning Text resets the caret, so its index is saved and restored; typing "ab"
                // leaves "AB" with the caret still at 2.
                int caretIndex = txt.CaretIndex;
                txt.Text = txt.Text.ToUpper();
                txt.CaretIndex = caretIndex;
            }
        }
    }
}
