using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// The credit note entry (001 Finance/CreditNoteEntry; MenuUri.CreditNoteFinance, a statement
    /// row or the credit note report): an expense voucher (ExpenceMainModel) saved with the
    /// CreditNote mark, so the party (payee) is credited instead of debited. New, from a voucher
    /// being entered, or a saved one by its number.
    /// </summary>
    public partial class CreditNoteVM : ObservableObject
    {
        [ObservableProperty] public partial ExpenceMainModel ExpMain { get; set; } = new() { IsCreditNote = true };

        /// <summary>Closes the window.</summary>
        public Action? CloseAction { get; set; }
        /// <summary>Moves the focus to the paying-account box.</summary>
        public Action? Focuspaymenttxt { get; set; }
        /// <summary>Moves the focus to the amount/description after a payee is picked.</summary>
        public Action? decriptiontxt { get; set; }
        /// <summary>Scrolls the added lines to the last one.</summary>
        public Action? ScrollToLastExpenseItem { get; set; }

        public CreditNoteVM()
        {
            _ = InitAsync(null);
        }

        public CreditNoteVM(ExpenceMainModel exp)
        {
            if (exp != null)
            {
                exp.IsCreditNote = true;
                ExpMain = exp;
            }
            _ = InitAsync(null);
        }

        public CreditNoteVM(string expenseId)
        {
            _ = InitAsync(expenseId);
        }

        private async Task InitAsync(string? expenseId)
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            if (!string.IsNullOrWhiteSpace(expenseId))
            {
                var loaded = await ExpenceMainModel.LoadAsync(expenseId);
                loaded.IsCreditNote = true;
                ExpMain = loaded;
            }
            ExpMain.LoadCostCentres();
        }

        /// <summary>Adds the entered line to the note and empties the entry for the next (same date and number).</summary>
        public ICommand AddExpBtn => new RelayCommand(_ =>
        {
            var line = ExpMain.ExpenceEntry;
            if (string.IsNullOrEmpty(line.Payee) || line.Amount <= 0)
            {
                MessageBox2.GetService().ShowN("Select the party and enter the amount.", "Credit Note");
                return;
            }
            ExpMain.AddExp(line.ShallowCopy());
            ExpMain.ExpenceEntry = new ExpenceEntryModel
            {
                Date = line.Date,
                ExpenseId = line.ExpenseId,
                Account = line.Account,
                AccountRef = line.AccountRef,
                AccRefSingle = line.AccRefSingle,
                IsEdit = line.IsEdit,
            };
            ScrollToLastExpenseItem?.Invoke();
        });

        public ICommand RemoveLineBtn => new RelayCommand<ExpenceEntryModel>(line =>
        {
            if (line == null) return;
            ExpMain.expenceList.Remove(line);
            ExpMain.TotalExpence = ExpMain.expenceList.Sum(x => x.Amount);
        });

        public ICommand NewAccountBtn => new RelayCommand(async _ =>
        {
            PelbeVanHelper2.GetService().OpenAccountAdd();
            await AccountsModel._allAccList.LoadAllAccounts();
        });

        public ICommand AttachmentBtn => new RelayCommand(_ => PelbeVanFinanceHelper2.GetService().UploadDocFile(ExpMain));
        public ICommand SaveBtn => new RelayCommand(_ => SaveCreditNote(false));
        public ICommand SavePrintBtn => new RelayCommand(_ => SaveCreditNote(true));
        public ICommand CloseBtn => new RelayCommand(_ => CloseAction?.Invoke());

        /// <summary>
        /// Saves the note: the lines added (or the entered line alone) with the CreditNote mark,
        /// then closes. A paying account is needed on every line saved.
        /// </summary>
        public async void SaveCreditNote(bool print)
        {
            var lines = ExpMain.expenceList.Count > 0 ? ExpMain.expenceList.ToList() : new List<ExpenceEntryModel> { ExpMain.ExpenceEntry };
            if (lines.Any(x => string.IsNullOrEmpty(x.Account)))
            {
                MessageBox2.GetService().Alert("Please select Account", "", Constants.MessageType.Warning);
                Focuspaymenttxt?.Invoke();
                return;
            }
            if (lines.Any(x => string.IsNullOrEmpty(x.Payee)) || lines.Sum(x => x.Amount) <= 0)
            {
                MessageBox2.GetService().Alert("Please select the party and enter the amount", "", Constants.MessageType.Warning);
                decriptiontxt?.Invoke();
                return;
            }
            ExpMain.IsCreditNote = true;
            await ExpMain.SaveExpense(print);
            CloseAction?.Invoke();
        }
    }
}
