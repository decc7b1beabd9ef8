/*
 * Account create or edit control that sets up an AccountAddVM with the edit id, the cancellation
 * source and the default group ids. It then sets the opening date, binds the VM and calls
 * Initialize last, so Initialize runs with all of these values already in place.
 */
using PelbeVan.cs;
using PelbeVan.UI.Common;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for vmNewAccount.xaml
    /// </summary>
    public partial class vmNewAccount : System.Windows.Controls.UserControl
    {
        private AccountAddVM GeneralAccount = new AccountAddVM();

        public vmNewAccount(string EditID = "", CancellationTokenSource _cancellationTokenSource = null, string defaultGroupId = "", string defaultSubGroupId = "")
        {
            GeneralAccount.cancellationTokenSource = _cancellationTokenSource;

            InitializeComponent();
            GeneralAccount.EditId = EditID;
            GeneralAccount.DefaultGroupId = defaultGroupId;
            GeneralAccount.DefaultSubGroupId = defaultSubGroupId;
            // The opening date is the financial year start in the current calendar year; for
            // example, FYStartM 4 and FYStartD 1 give day 1 of month 4 this year. A month and day
            // pair that does not form a valid date makes the DateTime constructor throw.
            GeneralAccount.NewAccount.OpDate = new DateTime(DateTime.Now.Year, PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD);
            DataContext = GeneralAccount;
            GeneralAccount.Initialize();
        }

        private void NextTab(object sender, KeyEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);

        private void NumericOnly(object sender, TextCompositionEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);

        private void TaxRegNo_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                // Assigning Text moves the caret, so its position is saved first and restored
                // after upper-casing.
                int selectionStart = tb.CaretIndex;
                tb.Text = tb.Text.ToUpper();
                tb.CaretIndex = selectionStart;
            }
        }
    }
}
