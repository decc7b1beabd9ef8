/*
 * View model for entering a batch of expense or journal rows against accounts. The user fills the
 * editable entry `cos`, and AddProdExpCommand checks it, stamps the current EntryType on a copy,
 * adds that copy to expencelist and resets `cos`. Change notifications from expencelist, plus
 * direct UpdateTotals calls, tell bindings to re-read the three computed totals. DeleteBtn asks
 * for confirmation and deletes the row in the database. For a journal row with a journal
 * reference, it also deletes the linked journal rows and reverses their ledger effect. Initialize
 * sets the payee-account mode, loads all accounts and moves focus to the description.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;


namespace ZendeRix.VM.Stock
{
    public partial class AddExpProductionVM : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private string entryType = "Expense";
        private ExpenceEntryModel _cos;
        /// <summary>
        /// The entry is created on first read, so bindings never get null. The setter raises a
        /// change only when a different instance is assigned.
        /// </summary>
        public ExpenceEntryModel cos { get => _cos ?? (_cos = new ExpenceEntryModel()); set { if (_cos == value) return; _cos = value; OnPropertyChanged(); } }

        public string PayeeAccountPlaceholder
        {
            // This value is computed from EntryType, so OnEntryTypeChanged raises its change by
            // hand.
            get => EntryType == "Journal" ? "Payee" : "Payment Account";
        }

        private ObservableCollection<ExpenceEntryModel> _expencelist;
        public ObservableCollection<ExpenceEntryModel> expencelist
        {
            get => _expencelist ?? (_expencelist = new ObservableCollection<ExpenceEntryModel>());
            // The CollectionChanged handler moves from the old collection to the new one, so the
            // totals keep following whichever list is current. The totals are refreshed at once
            // because the whole contents changed.
            set
            {
                if (_expencelist != null)
                    _expencelist.CollectionChanged -= Expencelist_CollectionChanged;

                _expencelist = value;

                if (_expencelist != null)
                    _expencelist.CollectionChanged += Expencelist_CollectionChanged;

                UpdateTotals();
            }
        }
        public string idx { get; set; } = string.Empty;

        [ObservableProperty]
        public string paymentid = string.Empty;

        #region "Ctor"


        public AddExpProductionVM()
        {
            // The getter creates the collection lazily and never goes through the setter, so the
            // handler has to be attached here. Without it, adding or removing rows would not
            // refresh the totals.
            expencelist.CollectionChanged += Expencelist_CollectionChanged;
        }

        private void Expencelist_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateTotals();
        }
        /// <summary>
        /// The totals are recomputed from expencelist on every read. For rows Expense 100, Journal
        /// 40 and Expense 10, the values are 110, 40 and 150. A row of any other type counts only
        /// in the grand total.
        /// </summary>
        private void UpdateTotals()
        {
            OnPropertyChanged(nameof(TotalExpenseAmount));
            OnPropertyChanged(nameof(TotalJournalAmount));
            OnPropertyChanged(nameof(GrandTotalAmount));
        }


        public double TotalExpenseAmount => expencelist.Where(x => x.ExpenseType == "Expense").Sum(x => x.Amount);

        public double TotalJournalAmount => expencelist.Where(x => x.ExpenseType == "Journal").Sum(x => x.Amount);

        public double GrandTotalAmount => expencelist.Sum(x => x.Amount);

        #endregion

        #region "ExpRef Search"
        private ExpenceEntryModel _selectedExp;
        public ExpenceEntryModel SelectedExp
        {
            get => _selectedExp ?? (_selectedExp = new ExpenceEntryModel());
            set { if (_selectedExp == value) return; _selectedExp = value; OnPropertyChanged(); }
        }

        #endregion

        #region "Clear/Disposers"
        [JsonIgnore]
        public Action? DescriptionFocus { get; set; }
        [JsonIgnore]
        public Action? paymenttxtFocus { get; set; }
        [JsonIgnore]
        public Action? ProdAmountFocus { get; set; }
        /// <summary>
        /// Each of these command properties builds a new command object every time it is read.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand AddplusBtn => new RelayCommandAsync(AddplusBtnFn);
        [JsonIgnore]
        public ICommand DeleteBtn => new RelayCommand<ExpenceEntryModel>(DeleteBtnFn);

        [JsonIgnore]
        public ICommand AddProdExpCommand => new RelayCommand(AddProdExpCommandFn);
        [JsonIgnore]
        public ICommand SelectAccCommand => new RelayCommand(SelectAccCommandFn);

        /// <summary>
        /// When an account has been chosen, its Name goes into AccountRef and its id into Payee,
        /// and the popup closes. When none is chosen, nothing changes.
        /// </summary>
        private void SelectAccCommandFn(object obj)
        {
            if (cos.AccRefSingle != null)
            {
                cos.AccountRef = cos.AccRefSingle.Name;
                cos.Payee = cos.AccRefSingle.id;
                cos.AccPopupVisible = false;
            }
        }
        private async void DeleteBtnFn(ExpenceEntryModel obj)
        {
            if (obj != null)
            {
                var result = await MessageBox2.GetService().ShowMD("Are you sure you want to delete this record " + obj.ExpenseId + "?", "Delete Record", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question);
                if (result == Constants.MessageBoxResult.Yes)
                {
                    var expenceSql = "DELETE FROM expence WHERE expid = '" + PelbeVanDb.MEs(obj.ExpenseId) + "';";

                    // Journal-type expense rows are backed by journal rows too.
                    // Remove the related ledger rows and refresh balances so the account module does not recalc from stale journal data.
                    if (obj.ExpenseType == "Journal" && !string.IsNullOrEmpty(obj.cosMore?.journalRef))
                    {
                        // The journal lines are read before the DELETE runs, so that applying them
                        // afterwards with factor -1 can undo their balance effect once the rows
                        // are gone.
                        var oldJournalLines = await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(obj.cosMore!.journalRef);
                        // Both deletes are sent together as one SQL string.
                        var journalSql = expenceSql + " DELETE FROM `journal` WHERE `jvno` = '" + PelbeVanDb.MEs(obj.cosMore!.journalRef) + "';";
                        await PelbeVanDb.MySQLWorkAsync(journalSql, "", "");
                        await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(oldJournalLines, -1);
                    }
                    else
                    {
                        await PelbeVanDb.MySQLWorkAsync(expenceSql, "", "");
                    }
                    // Removal is by reference, so a different row with equal values stays in the
                    // list.
                    expencelist.Remove(x => ReferenceEquals(x, obj));
                    UpdateTotals();
                    OnPropertyChanged(nameof(expencelist));
                }
            }
        }

        public void Initialize()
        {
            cos.UseAllPayeeAccounts = EntryType == "Journal";
            AccountsModel._allAccList.LoadAllAccounts();
            DescriptionFocus?.Invoke();
         }

        /// <summary>
        /// The account-add dialog opens with extra arguments only in Expense mode. Afterwards both
        /// account lists are reloaded, and an existing search text is searched again so a new
        /// account can appear.
        /// </summary>
        private async Task AddplusBtnFn(object obj)
        {
            await PelbeVanHelper2.GetService().OpenAccountAddAsync("", EntryType == "Expense" ? "3" : "", EntryType == "Expense" ? "21" : "");
            await AccountsModel._financeAccounts.LastUpdated();
            await AccountsModel._allAccList.LoadAllAccounts();
            if (!string.IsNullOrEmpty(cos.AccountRef))
            {
                cos.SearchPayeeAccount();
            }
            OnPropertyChanged("tempAcc");
        }
        

        /// <summary>
        /// ExpenseType falls back to cosMore.Mode, then to "Expense". An empty Mode is then filled
        /// from ExpenseType, so the two agree. The list receives exp.ShallowCopy(), not exp itself.
        /// </summary>
        public void AddExptolist(ExpenceEntryModel exp)
        {
            if (string.IsNullOrEmpty(exp.ExpenseType))
            {
                exp.ExpenseType = !string.IsNullOrEmpty(exp.cosMore?.Mode) ? exp.cosMore.Mode : "Expense";
            }

            if (exp.cosMore != null && string.IsNullOrEmpty(exp.cosMore.Mode))
            {
                exp.cosMore.Mode = exp.ExpenseType;
            }
            expencelist.Add(exp.ShallowCopy());
            UpdateTotals();
            OnPropertyChanged(nameof(expencelist));
        }

        /// <summary>
        /// Every listed row is disposed before the list is cleared. The list instance and its
        /// CollectionChanged handler stay in place.
        /// </summary>
        public void Dispose()
        {
            cos.Dispose();
            idx = string.Empty;
            paymentid = string.Empty;
            SelectedExp.Dispose();
            foreach (var item in expencelist)
            {
                item.Dispose();
            }
            expencelist.Clear();


        }

        /// <summary>
        /// MemberwiseClone copies references, so the clone shares cos, expencelist and SelectedExp
        /// with this instance.
        /// </summary>
        public AddExpProductionVM ShallowCopy()
        {
            return (AddExpProductionVM)MemberwiseClone();
        }

        /// <summary>
        /// Switching modes clears the chosen account and closes the popup. Journal mode draws on
        /// all payee accounts.
        /// </summary>
        partial void OnEntryTypeChanged(string value)
        {
            cos.UseAllPayeeAccounts = value == "Journal";
            cos.AccountRef = string.Empty;
            cos.Account = string.Empty;
            cos.AccPopupVisible = false;
            OnPropertyChanged(nameof(PayeeAccountPlaceholder));
            OnPropertyChanged(nameof(cos));
        }

        /// <summary>
        /// Checks run in order: the account first, then a non-zero amount. The first failure shows
        /// an alert and stops.
        /// </summary>
        private void AddProdExpCommandFn(object obj)
        {
            if (string.IsNullOrEmpty(cos?.AccountRef))
            {
                MessageBox2.GetService().Alert((EntryType == "Journal") ? "Please select Payee" : "Please select Payment Account", "");
                return;
            }
            if (cos?.Amount == 0)
            {
                MessageBox2.GetService().Alert("Please Enter Amount", "");
                return;
            }
            else
            {


                // The copy is stamped with EntryType and Mode, so the listed row keeps its mode
                // even if EntryType changes later.
                var entryCopy = cos.ShallowCopy();
                entryCopy.ExpenseType = EntryType;
                entryCopy.cosMore.Mode = EntryType;
                AddExptolist(entryCopy);
                cos.Dispose();
                // This is set again after Dispose so that the next entry matches the current
                // EntryType.
                cos.UseAllPayeeAccounts = EntryType == "Journal";
            }
        }
        #endregion
    }
}
