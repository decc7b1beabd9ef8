/*
 * View model for entering production expenses. The form's current entry lives in cos.
 * AddProductionExpense checks that cos has a payment account and a non-zero amount, appends a
 * separate copy to expencelist and resets cos for the next entry. SelectAccCommandFn fills cos's
 * account fields from the account picked in its popup. DeleteBtnFn asks for confirmation, deletes
 * the matching expence row in the MySQL database and then drops the entry from the list. The view
 * sets the focus callbacks, and Initialize loads the account list before moving focus to the
 * description.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZendeRix.Constants;
using static ZendeRix.Models.Sealed.PelbevanPref;

namespace ZendeRix.VM
{
    public partial class addExpProductionVM : ObservableObject, IDisposable
    {
        private ExpenceEntryModel _cos;
        /// <summary>
        /// Created on first read, so code that goes through this property never sees null.
        /// </summary>
        public ExpenceEntryModel cos { get => _cos ?? (_cos = new ExpenceEntryModel()); set { if (_cos == value) { return; } _cos = value; OnPropertyChanged(); } }
        public string idx { get; set; } = string.Empty;

        /// <summary>
        /// The toolkit's source generator creates the notifying property from this field. Dispose
        /// writes the field directly, which raises no change notification.
        /// </summary>
        [ObservableProperty]
        public string paymentid = string.Empty;

        private ObservableCollection<ExpenceEntryModel> _expencelist = new ObservableCollection<ExpenceEntryModel>();
        /// <summary>
        /// Recreated if null on read, and the setter raises no notification.
        /// </summary>
        public ObservableCollection<ExpenceEntryModel> expencelist { get { return _expencelist ?? (_expencelist = new ObservableCollection<ExpenceEntryModel>());} set { _expencelist = value; } }
        private ExpenceEntryModel? _selectedExp;

        public ExpenceEntryModel? SelectedExp
        {
            // Reading creates an empty entry when nothing is selected, so callers such as Dispose
            // get an object rather than null.
            get => _selectedExp ?? (_selectedExp = new ExpenceEntryModel());
            set
            {
                if (_selectedExp == value)
                {

                    return;
                }
                _selectedExp = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Set by the view. JsonIgnore keeps these callbacks and the commands out of
        /// Newtonsoft.Json serialization.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Action? DescriptionFocus { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Action? paymenttxtFocus { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Action? ProdAmountFocus { get; set; }


        [Newtonsoft.Json.JsonIgnore]
        #region Add + btn
        public ICommand AddplusBtn
        {
            get
            {
                // Each read returns a new command instance bound to the handler.
                return new RelayCommand(AddplusBtnFn);
            }
        }
        #endregion

        [Newtonsoft.Json.JsonIgnore]
        #region Delete Btn

        public ICommand DeleteBtn
        {
            get
            {
                return new RelayCommand<ExpenceEntryModel>(DeleteBtnFn);
            }
        }
        #endregion

        [Newtonsoft.Json.JsonIgnore]
        #region AddProdExpCommand
        public ICommand AddProdExpCommand
        {
            get
            {
                return new RelayCommand(AddProductionExpense);
            }
        }
        #endregion

        [Newtonsoft.Json.JsonIgnore]
        #region SelectAccCommand
        public ICommand SelectAccCommand
        {
            get
            {
                return new RelayCommand(SelectAccCommandFn);
            }
        }
        /// <summary>
        /// Does nothing until an account is picked. Then the name goes to AccountRef, which
        /// AddProductionExpense checks, the id goes to Payee, and the popup closes.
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
        #endregion

        #region DeleteBtnFn
        async private void DeleteBtnFn(ExpenceEntryModel obj)
        {
            if (obj != null)
            {
                var RESULT = await MessageBox2.GetService().ShowMD("Are you sure you want to delete this record " + obj.ExpenseId + "?", "Delete Record", MessageBoxButton.YesNo, MessageBoxImage.Question, false);
                if (RESULT == MessageBoxResult.Yes)
                {
                    // ExpenseId is escaped before it is placed inside the quoted SQL literal.
                    string querry = $@"DELETE FROM expence WHERE expid = '{MySql.Data.MySqlClient.MySqlHelper.EscapeString($"{obj.ExpenseId}")}'";
                    MessageBox2.GetService().Debug(querry, "");
                    // The database delete runs before the list is changed, and both happen only
                    // after a Yes answer.
                    PelbeVanDb.MySQLWork(querry, "", "");
                    // Matches by reference, so only this exact object leaves the list.
                    expencelist.Remove(x => x == obj);
                    OnPropertyChanged("expencelist");
                }
            }
        }
        #endregion

        public void Initialize()
        {
            // Loads accounts first, then moves focus through the view's callback, which is skipped
            // if the view has not set it.
            AccountsModel._allAccList.LoadAllAccounts();
            DescriptionFocus?.Invoke();
        }

        private void AddplusBtnFn(object obj)
        {
            // After the account dialog, the account list is reloaded and expencelist and tempAcc
            // are announced so bound views read them again.
            PelbeVanHelper2.GetService().OpenAccountAdd("");
            AccountsModel._allAccList.LoadAllAccounts();
            OnPropertyChanged("expencelist");
            OnPropertyChanged("tempAcc");
        }

        public void AddExptolist(ExpenceEntryModel exp)
        {
            // Stores a copy, so the list entry is a different object from the one passed in.
            expencelist.Add(exp.ShallowCopy());
            OnPropertyChanged("expencelist");
        }

        public void Dispose()
        {
            // Disposes the form entry, the selection (created empty here if none was set) and each
            // list item, then empties the list.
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

        public addExpProductionVM ShallowCopy()
        {
            // The copy shares cos, the selection and the same expencelist collection with the
            // original.
            return (addExpProductionVM)this.MemberwiseClone();
        }
        private void AddProductionExpense(object a)
        {
            // Checks the account first, then the amount. Only exactly 0 is rejected, so a negative
            // amount passes.
            if (string.IsNullOrEmpty(cos?.AccountRef))
            {
                MessageBox2.GetService().Alert("Please select Payment Account", "", MessageType.Notification);
                return;
            }
            else
            {
                if (cos?.Amount == 0)
                {
                    MessageBox2.GetService().Alert("Please Enter Amount", "", MessageType.Notification);
                    return;
                }
                else
                {
                    // cos is copied before Dispose resets it, so the listed entry is a separate
                    // object from the form entry that is cleared.
                    AddExptolist(cos.ShallowCopy());
                    cos.Dispose();
                }
            }
        }
    }
}
