/*
 * Runs one voucher window for receipts, payments and contras. The constructor starts
 * InitializeAsync, which fetches a voucher number, loads accounts, agents and the tax label, and
 * then either presets a payee or loads a stored acctransaction row for editing. Choosing a payee
 * fills PayeeDetails, fetches its balance and, for receipts and payments, streams the payee's open
 * invoices into moredetails.creditInvModel, while the method in ccc decides which accounts
 * PaymentAccountList offers. SavePayment validates the form, takes voucher and journal numbers,
 * writes acctransaction and discount journal rows, and then applies balance deltas through
 * PelbeVanAccountBalanceHelper by removing the lines read before the write and adding those read
 * after it. _isSaving keeps saves from overlapping, and the query SavePayment builds feeds
 * PrintReport and SentWhatsApp.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Menus;
using ZendeRix.Models;
using ZendeRix.Models.HrmModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Finance
{
    public partial class FinanceVoucherVM : AcctransactionModel
    {
        /// <summary>
        /// Quoted into the AccBal column of each print query SavePayment builds. When printing or
        /// sending, Query.Replace swaps it for the formatted balance after this voucher, so this
        /// text must not occur anywhere else in the query.
        /// </summary>
        private const string TagBalanceAnchor = "!@#$JBFYkugtd%^&$%EDRTH%$D%$%#%$Y$%D#$&^FWR%$";
        /// <summary>
        /// Works the same way for the OldBalSupp column, which receives the balance before this
        /// voucher. Each Replace call rewrites every occurrence of its own text, so the two
        /// constants must differ.
        /// </summary>
        private const string TagOldBalSupp = "R%^$&^FWR%JTHF%E%$%$DYkD&$$Y$D#$$ugtd%B%#%!@#";

        /// <summary>
        /// Guard against re-entering SavePayment. It is set on entry and cleared on each early
        /// return, before closing, in the catch and at the end, so a second Save click during the
        /// awaits is ignored.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// Account id passed to the constructor. For a new voucher InitializeAsync selects it as
        /// the payee and then locks payee search and account creation.
        /// </summary>
        private readonly string _presetAccountId;

        [ObservableProperty]
        private bool _isEdit;

        [ObservableProperty]
        private string _accountMode = "Receipt";

        [ObservableProperty]
        private string _windowTitle = "Receipt";

        [ObservableProperty]
        private string _taxRefLabel = "TAX Ref";

        /// <summary>
        /// Set to the edit id once LoadEditAsync finishes. It is cleared if the user declines to
        /// edit a closed voucher.
        /// </summary>
        [ObservableProperty]
        private string _tempVoucherId = string.Empty;

        [ObservableProperty]
        private string _searchKey = string.Empty;

        [ObservableProperty]
        private bool _showAccountSearchPopup;

        /// <summary>
        /// Results for the payee popup, at most 150 rows. FilterAccountList rebuilds them on each
        /// SearchKey change.
        /// </summary>
        [ObservableProperty]
        private IEnumerable<AllAccounts> _filterAccount = Enumerable.Empty<AllAccounts>();

        /// <summary>
        /// Accounts offered for the receipt or payment side. LoadPaymentAccounts filters them by
        /// the method in ccc.
        /// </summary>
        [ObservableProperty]
        private IEnumerable<AllAccounts> _paymentAccountList = Enumerable.Empty<AllAccounts>();

        [ObservableProperty]
        private IEnumerable<StaffDb> _agentList = Enumerable.Empty<StaffDb>();

        /// <summary>
        /// Choices for the method stored in ccc. The filters in LoadPaymentAccounts also recognise
        /// Card, Other and Cheque Payment, which this list does not offer.
        /// </summary>
        [ObservableProperty]
        private IEnumerable<string> _paymentMethodList = new[]
        {
            "Cash",
            "E-Transfer",
            "UPI",
            "Cheque"
        };

        [ObservableProperty]
        private bool _isPayeeSearchEnabled = true;

        [ObservableProperty]
        private bool _isAddAccountEnabled = true;

        /// <summary>
        /// OpenInvoiceSelect locks this when invoice payments set the amount. It is unlocked when
        /// nothing is paid and after a save.
        /// </summary>
        [ObservableProperty]
        private bool _amountReadOnly;

        /// <summary>
        /// Disabled once invoices fill Reference. Only ResetAfterSaveAsync enables it again.
        /// </summary>
        [ObservableProperty]
        private bool _referenceEnabled = true;

        [ObservableProperty]
        private bool _statusEditPopupOpen;

        /// <summary>
        /// StatusEditDate, StatusEditRemark and PendingCheqStatus are working copies for the cheque
        /// status popup. UpdateStatusFromPopup copies status and remark into moredetails, but the
        /// date is read only by SavePayment, as the change date of the history entry.
        /// </summary>
        [ObservableProperty]
        private DateTime _statusEditDate = DateTime.Now;

        [ObservableProperty]
        private string _statusEditRemark = string.Empty;

        [ObservableProperty]
        private ChequeStatus _pendingCheqStatus;

        /// <summary>
        /// A non-empty editIdx selects edit mode, and an empty accountMode falls back to Receipt.
        /// The defaults below (current dates, Cash method, AccountCr "0", cheque status Issued) are
        /// set before InitializeAsync starts. InitializeAsync is not awaited, so the constructor
        /// returns while accounts and the voucher number are still loading.
        /// </summary>
        public FinanceVoucherVM(string editIdx = "", string ac = "", string accountMode = "Receipt", string account = "")
        {
            AccountMode = string.IsNullOrEmpty(accountMode) ? "Receipt" : accountMode;
            _presetAccountId = account;

            Date = DateTime.Now;
            chqdate = DateTime.Now;
            ccc = "Cash";
            // Starting with "0" instead of empty stops LoadPaymentAccounts from picking the first
            // listed account. "0" is kept even when it is not in the list, and the edit history
            // shows it as Cash.
            AccountCr = "0";
            IsPayeeSearchEnabled = true;
            IsAddAccountEnabled = true;
            // Fire-and-forget load of the staff logins. AppendVoucherEditHistory and the cheque
            // status history look up user names in them at save time.
            loadstaff();
            LoadCostCentre();
            moredetails.centres = "";
            moredetails.CheqStatus = "Issued";

            // An async void call that is not awaited, so its failures surface only through its own
            // catch block.
            InitializeAsync(editIdx);
        }

        private async void loadstaff()
        {
            await HrmStatic._staffLoginList.LoadStaffLoginDetails();
        }

        public bool BillShow
        {
            // True for Payment, Contra and any mode other than Receipt.
            get => AccountMode != "Receipt";
        }

        /// <summary>Inverse of <see cref="IsEdit"/>.</summary>
        public bool IsNew => !IsEdit;

        /// <summary>
        /// Every value of ChequeStatus, offered as the choices in the status popup.
        /// </summary>
        public Array ChequeStatusList => Enum.GetValues(typeof(ChequeStatus));

        public Action CloseWindow { get; set; }

        public Action FocusNarration { get; set; }

        /// <summary>
        /// Receives the entry number and the amount when the UPI history button is used.
        /// OpenUpiHistory skips the call while entryno is empty.
        /// </summary>
        public Action<string, double> OpenUpiHistoryAction { get; set; }

        /// <summary>
        /// Source for the payee search. Receipt and Payment search _UsersListGroupNot3. Every other
        /// mode searches _UsersListGroup3, the same collection LoadPaymentAccounts filters.
        /// </summary>
        public IEnumerable<AllAccounts> AccountListGroup
            => AccountMode == "Payment" || AccountMode == "Receipt"
                ? AccountsModel._allAccList._UsersListGroupNot3
                : AccountsModel._allAccList._UsersListGroup3;

        partial void OnIsEditChanged(bool value)
        {
            // IsNew and ShowUpiHistoryButton are computed from IsEdit, so their change
            // notifications are raised here by hand.
            OnPropertyChanged(nameof(IsNew));
            OnPropertyChanged(nameof(ShowUpiHistoryButton));
        }

        partial void OnSearchKeyChanged(string value)
        {
            // Each keystroke in the payee box filters again. SelectPayeeAccount also sets
            // SearchKey, which runs this as well.
            FilterAccountList();
        }

        #region Commands

        /// <summary>
        /// Each command property builds a new command instance every time it is read.
        /// </summary>
        public IAsyncCommand SaveCommand => new RelayCommandAsync(_ => SavePayment());

        public IAsyncCommand SavePrintCommand => new RelayCommandAsync(_ => SavePayment(true));

        public ICommand CloseCommand => new RelayCommand(_ => CloseWindow?.Invoke());

        public IAsyncCommand AddAccountCommand => new RelayCommandAsync(async _ => await AddNewAccount());

        public ICommand SelectPayeeCommand => new RelayCommand<AllAccounts>(SelectPayeeAccount);

        public ICommand FocusPayeeListCommand => new RelayCommand(param => FocusPayeeList(param));

        public ICommand InvoiceSelectCommand => new RelayCommand(_ => OpenInvoiceSelect());

        public ICommand OpenStatusEditCommand => new RelayCommand(_ => OpenStatusEdit());

        public ICommand CancelStatusEditCommand => new RelayCommand(_ => StatusEditPopupOpen = false);

        public ICommand UpdateStatusFromPopupCommand => new RelayCommand(_ => UpdateStatusFromPopup());

        #endregion

        /// <summary>
        /// Seeds the popup from moredetails. A stored status that is empty or does not parse falls
        /// back to Issued, and the date always starts as now.
        /// </summary>
        private void OpenStatusEdit()
        {
            if (Enum.TryParse(moredetails.CheqStatus, out ChequeStatus s))
                PendingCheqStatus = s;
            else
                PendingCheqStatus = ChequeStatus.Issued;
            StatusEditRemark = moredetails.chqremark;
            StatusEditDate = DateTime.Now;
            StatusEditPopupOpen = true;
        }

        /// <summary>
        /// Confirming writes status and remark back to moredetails only. Nothing reaches the
        /// database until SavePayment, which also adds the history entry.
        /// </summary>
        private void UpdateStatusFromPopup()
        {
            moredetails.CheqStatus = PendingCheqStatus.ToString();
            moredetails.chqremark = StatusEditRemark;
            StatusEditPopupOpen = false;
        }

        #region Initialization

        public ICommand UpiHistoryCommand => new RelayCommand(_ => OpenUpiHistory());

        /// <summary>
        /// Shown only when a receipt is being edited and the access settings allow reconciliation
        /// history.
        /// </summary>
        public bool ShowUpiHistoryButton => IsEdit && AccountMode == "Receipt" && PelbevanPref._accessLimit.finance.ReconsilationHistory;

        /// <summary>
        /// LoadPageAsync starts first and is not awaited. All accounts are then loaded before
        /// payment accounts, agents and the tax label, because LoadPaymentAccounts and
        /// SelectPayeeById read the collections filled here. A preset payee applies only to new
        /// vouchers and is looked up without a second reload. Any exception is shown in an error
        /// box.
        /// </summary>
        private async void InitializeAsync(string editIdx)
        {
            try
            {
                LoadPageAsync();

                await AccountsModel._allAccList.LoadAllAccounts();
                LoadPaymentAccounts();
                LoadAgentList();
                SetTaxRefLabel();

                if (string.IsNullOrEmpty(editIdx))
                {
                    if (!string.IsNullOrEmpty(_presetAccountId))
                    {
                        await SelectPayeeById(_presetAccountId, ReloadAccounts: false);
                        IsPayeeSearchEnabled = false;
                        IsAddAccountEnabled = false;
                    }
                }
                else
                {
                    await LoadEditAsync(editIdx);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        private void SetTaxRefLabel()
        {
            // Only a tax type of vat, in any letter case, switches the label. Every other value
            // keeps TAX Ref.
            TaxRefLabel = PelbevanPref._govRules.TaxType.ToLower() == "vat" ? "VAT Ref" : "TAX Ref";
        }

        /// <summary>
        /// Sets the labels and prefix for the mode, then fetches the next voucher number without
        /// increment as a preview in entryno. The preview is applied only if editid is empty when
        /// the fetch returns. SavePayment takes the final number, with increment, for new vouchers.
        /// </summary>
        private async void LoadPageAsync()
        {
            string voucherPrefix;

            if (AccountMode == "Payment")
            {
                recAcc = "Payment Account";
                perfix = "PMT";
                payename = "Payment To";
                voucherPrefix = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.payment);
                if (string.IsNullOrEmpty(editid))
                    entryno = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.payment, voucherPrefix);
                WindowTitle = "Payment";
            }
            else if (AccountMode == "Contra")
            {
                // Contra hides the discount input. No other mode changes DiscVisBool here.
                DiscVisBool = false;
                recAcc = "Payment Account";
                perfix = "CTR";
                payename = "Payment To";
                voucherPrefix = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.contra);
                if (string.IsNullOrEmpty(editid))
                    entryno = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.contra, voucherPrefix);
                WindowTitle = "Contra";
            }
            else
            {
                perfix = "REC";
                recAcc = "Receipt Account";
                voucherPrefix = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.receipt);
                if (string.IsNullOrEmpty(editid))
                    entryno = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.receipt, voucherPrefix);
                payename = "Receipt From";
                WindowTitle = "Receipt";
            }
        }

        private void LoadAgentList()
        {
            // A blank staff entry goes first so the agent picker can hold no agent. A missing HRM
            // model or agent list leaves only that blank entry.
            AgentList = new System.Collections.ObjectModel.ObservableCollection<StaffDb>(
                new[] { new StaffDb { id_staff_reg = "", FirstName = "" } }
                    .Concat(PelbevanPref._hrmModel?.staffAgents ?? Enumerable.Empty<StaffDb>()));
        }

        private void LoadPaymentAccounts()
        {
            // Filters _UsersListGroup3 by the method in ccc. The order of checks is cheque, UPI on
            // receipts, cash, e-transfer and card; any other method drops the account named Cash
            // unless it is Other. For example, ccc E-Transfer keeps only the accounts
            // IsBankRelatedAccount accepts.
            var filtered = AccountsModel._allAccList._UsersListGroup3.AsEnumerable();

            if (IsChequeMode())
            {
                // Cheque keeps every account except one named Cash, compared trimmed and in any
                // case.
                filtered = filtered.Where(x => !string.Equals((x?.Name ?? string.Empty).Trim(), "Cash", StringComparison.OrdinalIgnoreCase));
            }
            else if (AccountMode == "Receipt" && IsUpiMode())
            {
                if (AccountMode == "Receipt")
                {
                    // UPI receipts: the account with id -2 is taken from the full user list and
                    // appended if the group list lacks it. IsUpiRelatedAccount accepts id -2, so
                    // it survives the filter below.
                    var upiParent = AccountsModel._allAccList._usersList.FirstOrDefault(x => x.id == "-2");
                    if (upiParent != null)
                    {
                        if (!filtered.Any(x => x.id == "-2"))
                        {
                            filtered = filtered.Append(upiParent);
                        }
                    }

                    // Keeps accounts that look like UPI or bank accounts. A subgroup or name
                    // containing UPI or Bank qualifies.
                    filtered = filtered.Where(x => IsUpiRelatedAccount(x) || IsBankRelatedAccount(x));
                }
                else
                {
                    filtered = filtered.Where(x => IsBankRelatedAccount(x));
                }
            }
            else if (IsCashMode())
            {
                filtered = filtered.Where(x => IsCashRelatedAccount(x));
            }
            else if (IsETransferMode())
            {
                filtered = filtered.Where(x => IsBankRelatedAccount(x));
            }
            else if (IsCardMode())
            {
                filtered = filtered.Where(x => IsCardRelatedAccount(x));
            }
            else if (!IsOtherMode())
            {
                // Reached by any method not matched above, including an empty ccc. Other skips
                // filtering and keeps every account.
                filtered = filtered.Where(x => !string.Equals((x?.Name ?? string.Empty).Trim(), "Cash", StringComparison.OrdinalIgnoreCase));
            }

            // Materialised once, so the Any and First checks below read a fixed list instead of
            // running the filter chain again.
            PaymentAccountList = filtered.ToList();

            // An empty AccountCr takes the first listed account. For example, after
            // ResetAfterSaveAsync clears it, Cash mode selects the first cash-related account.
            if (string.IsNullOrEmpty(AccountCr) && PaymentAccountList.Any())
            {
                AccountCr = PaymentAccountList.First().id;
            }

            // A chosen account that is no longer in the filtered list, such as a bank account
            // after switching to Cash, resets to "0". "0" itself is never reset here.
            if (!string.IsNullOrEmpty(AccountCr)
                && AccountCr != "0"
                && !PaymentAccountList.Any(x => x.id == AccountCr))
            {
                AccountCr = "0";
            }
        }

        /// <summary>
        /// Methods are compared trimmed and in any case, with null treated as empty. Cheque also
        /// matches Cheque Payment.
        /// </summary>
        private static bool IsChequeMode(string mode) => (mode ?? string.Empty).Trim().Equals("Cheque", StringComparison.OrdinalIgnoreCase)
            || (mode ?? string.Empty).Trim().Equals("Cheque Payment", StringComparison.OrdinalIgnoreCase);
        private static bool IsUpiMode(string mode) => (mode ?? string.Empty).Trim().Equals("UPI", StringComparison.OrdinalIgnoreCase);
        private static bool IsCashMode(string mode) => (mode ?? string.Empty).Trim().Equals("Cash", StringComparison.OrdinalIgnoreCase);
        private static bool IsETransferMode(string mode) => (mode ?? string.Empty).Trim().Equals("E-Transfer", StringComparison.OrdinalIgnoreCase);
        private static bool IsCardMode(string mode) => (mode ?? string.Empty).Trim().Equals("Card", StringComparison.OrdinalIgnoreCase);
        private static bool IsOtherMode(string mode) => (mode ?? string.Empty).Trim().Equals("Other", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// These instance forms test the current value of ccc.
        /// </summary>
        private bool IsChequeMode() => IsChequeMode(ccc);
        private bool IsUpiMode() => IsUpiMode(ccc);
        private bool IsCashMode() => IsCashMode(ccc);
        private bool IsETransferMode() => IsETransferMode(ccc);
        private bool IsCardMode() => IsCardMode(ccc);
        private bool IsOtherMode() => IsOtherMode(ccc);

        public void RefreshPaymentAccountsForCurrentMethod()
        {
            // Filters again with ccc as it stands. RefreshPaymentAccountsForMethod sets ccc first
            // and then does the same.
            LoadPaymentAccounts();
        }

        /// <summary>
        /// Accepts an account when its subgroup, group, main head or name contains Cash in any
        /// case, or when its subgroup contains one of the listed terms. For example, a subgroup of
        /// Client Trust Account passes without containing Cash, while a name Main Till in group
        /// Current Assets with no such subgroup is rejected. Null gives false.
        /// </summary>
        private static bool IsCashRelatedAccount(AllAccounts account)
        {
            if (account == null)
            {
                return false;
            }

            string subGroup = (account.SubGroup ?? string.Empty).Trim();
            string name = (account.Name ?? string.Empty).Trim();
            string group = (account.Group ?? string.Empty).Trim();
            string mainHead = (account.MainHead ?? string.Empty).Trim();
            AccountTypes accType = account.AccType;

            // First check for explicit cash terms
            if (subGroup.Contains("Cash and Cash Equivalents", StringComparison.OrdinalIgnoreCase) ||
                subGroup.Contains("Cash on Hand", StringComparison.OrdinalIgnoreCase) ||
                subGroup.Contains("Client Trust Account", StringComparison.OrdinalIgnoreCase) ||
                subGroup.Contains("Cash", StringComparison.OrdinalIgnoreCase) ||
                subGroup.Contains("Petty Cash", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Check group/main head for "Cash" only
            if (group.Contains("Cash", StringComparison.OrdinalIgnoreCase) ||
                mainHead.Contains("Cash", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Check names for Cash
            if (name.Contains("Cash", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Petty Cash", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (accType == AccountTypes.Account)
            {
                // Check if the account name itself suggests it's a cash account
                if (name.Contains("Cash", StringComparison.OrdinalIgnoreCase) ||
                    subGroup.Contains("Cash", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts SubGroupID 21 or any of the subgroup or name terms below, all in any case. The
        /// broad terms Current, Savings, Electronic and Transfer mean that, for example, a subgroup
        /// named Current Liabilities also passes.
        /// </summary>
        private static bool IsBankRelatedAccount(AllAccounts account)
        {
            if (account == null)
            {
                return false;
            }

            string subGroupId = (account.SubGroupID ?? string.Empty).Trim();
            string subGroup = (account.SubGroup ?? string.Empty).Trim();
            string name = (account.Name ?? string.Empty).Trim();

            return subGroupId == "21"
                || subGroup.Contains("Bank", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Bank", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Bank Account", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Banking", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Banking Account", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Current Account", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Savings Account", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Current", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Savings", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("EFT", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Electronic", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Transfer", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Bank", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// UPI in the subgroup or name, in any case, or the id -2 account that LoadPaymentAccounts
        /// may append.
        /// </summary>
        private static bool IsUpiRelatedAccount(AllAccounts account)
        {
            if (account == null)
            {
                return false;
            }

            string subGroup = (account.SubGroup ?? string.Empty).Trim();
            string name = (account.Name ?? string.Empty).Trim();

            return subGroup.Contains("UPI", StringComparison.OrdinalIgnoreCase)
                || name.Contains("UPI", StringComparison.OrdinalIgnoreCase)
                || account.id == "-2";
        }

        /// <summary>
        /// Card in the subgroup or name, in any case, so a name such as Company Card passes. Null
        /// gives false.
        /// </summary>
        private static bool IsCardRelatedAccount(AllAccounts account)
        {
            if (account == null)
            {
                return false;
            }

            string subGroup = (account.SubGroup ?? string.Empty).Trim();
            string name = (account.Name ?? string.Empty).Trim();

            return subGroup.Contains("Card", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Card", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Credit Card", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Credit Card", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Debit Card", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts an account whose subgroup or name contains Cheque in any case. Null gives false.
        /// </summary>
        private static bool IsChequeRelatedAccount(AllAccounts account)
        {
            if (account == null)
            {
                return false;
            }

            string subGroup = (account.SubGroup ?? string.Empty).Trim();
            string name = (account.Name ?? string.Empty).Trim();

            return subGroup.Contains("Cheque", StringComparison.OrdinalIgnoreCase)
                || subGroup.Contains("Cheque Account", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Cheque", StringComparison.OrdinalIgnoreCase);
        }

        public void RefreshPaymentAccountsForMethod(string paymentMethod)
        {
            // Stores the method, with null as empty, then filters again. An empty method reaches
            // the branch that drops the account named Cash.
            ccc = paymentMethod ?? string.Empty;
            LoadPaymentAccounts();
        }

        private void LoadCostCentre()
        {
            // Reloads the shared cost centre list with argument false, then raises a
            // CostCenterList change so bindings read it again.
            PelbevanPref._CostCentreList.LoadCostCentre(false);
            OnPropertyChanged("CostCenterList");
        }

        #endregion

        #region Account Selection

        /// <summary>
        /// Blank or whitespace keys hide the popup and clear the results. Otherwise name and
        /// address match as lower-case substrings and the mobile number as a raw substring; for
        /// example, the key ram matches a name Ramesh and an address Ram Nagar. At most 150 matches
        /// are kept, and the popup opens only if at least one matched.
        /// </summary>
        private void FilterAccountList()
        {
            if (string.IsNullOrWhiteSpace(SearchKey))
            {
                ShowAccountSearchPopup = false;
                FilterAccount = Enumerable.Empty<AllAccounts>();
                return;
            }

            var key = SearchKey.ToLower();
            // Cap rows so the popup list does not freeze on very large ledgers.
            var list = AccountListGroup
                .Where(x => x.Name.ToLower().Contains(key) || x.MobNo.Contains(key) || x.Address.ToLower().Contains(key))
                .Take(150)
                .ToList();
            FilterAccount = list;
            ShowAccountSearchPopup = list.Any();
        }

        /// <summary>
        /// Works on any control through reflection. It calls the control's Focus method if it has
        /// one and, when its Items collection reports a Count above zero, selects index 0. A null
        /// argument or a control without Items stops early.
        /// </summary>
        private void FocusPayeeList(object listBox)
        {
            if (listBox == null)
            {
                return;
            }

            var itemsControl = listBox.GetType();
            itemsControl.GetMethod("Focus")?.Invoke(listBox, null);

            var items = itemsControl.GetProperty("Items")?.GetValue(listBox);
            if (items == null)
            {
                return;
            }

            var countProp = items.GetType().GetProperty("Count")?.GetValue(items);
            if (countProp is int count && count > 0)
            {
                itemsControl.GetProperty("SelectedIndex")?.SetValue(listBox, 0);
            }
        }

        /// <summary>
        /// ReloadAccounts refreshes all accounts first; callers that have just loaded them pass
        /// false. An id that is not found leaves the current payee unchanged.
        /// </summary>
        private async Task SelectPayeeById(string accid, bool ReloadAccounts = true)
        {
            if (ReloadAccounts)
                await AccountsModel._allAccList.LoadAllAccounts();

            var acc = AccountsModel._allAccList._usersList.FirstOrDefault(x => x.id == accid);
            if (acc != null)
            {
                SelectPayeeAccount(acc);
            }
        }

        /// <summary>
        /// Async void command handler. Clears the previous payee details and records the id, fills
        /// name, contact and tax fields before awaiting the balance, and then reloads the payee's
        /// invoices.
        /// </summary>
        private async void SelectPayeeAccount(AllAccounts row)
        {
            if (row == null)
            {
                return;
            }

            PayeeDetails?.Dispose();
            payeeID = row.id;
            // SearchKey is set before the popup is hidden because setting it runs
            // FilterAccountList, which may reopen the popup with matches for the name.
            SearchKey = row.Name;
            ShowAccountSearchPopup = false;
            FocusNarration?.Invoke();

            if (PayeeDetails != null)
            {
                PayeeDetails.PayeeName = row.Name;
                PayeeDetails.mobile = row.MobNo;
                PayeeDetails.Description = row.Address;
                PayeeDetails.tax = row.TaxNo;
                // IsBalLoading stays true while the balance is fetched. SavePayment reads it to
                // decide whether to query the balance itself for printing.
                PayeeDetails.IsBalLoading = true;
                var bal = await PelbeVanAccountBalanceHelper.RefreshAndGetCachedBalanceAsync(payeeID, "");
                PayeeDetails.accbalance = bal;
                PayeeDetails.IsBalLoading = false;
            }

            await LoadInvoicesAsync();
        }

        /// <summary>
        /// Receipts load sales and payments load purchases for the chosen payee. Invoice number,
        /// date and list are cleared in every case, so Contra or an empty payee ends with an empty
        /// list. Each row keeps its chk flag from the query and its date as dd-MM-yyyy, with
        /// PaidAmnt starting at 0 for the invoice picker to fill.
        /// </summary>
        private async Task LoadInvoicesAsync()
        {
            string sql = "";
            if (AccountMode == "Receipt" && !string.IsNullOrEmpty(payeeID))
            {
                moredetails.creditInvModel.type = "Sales";
                sql = PelbeVanFinanceHelper2.ReceiptRefQuery(payeeID);
            }
            else if (AccountMode == "Payment" && !string.IsNullOrEmpty(payeeID))
            {
                moredetails.creditInvModel.type = "Purchases";
                sql = PelbeVanFinanceHelper2.PaymentRefQuery(payeeID);
            }

            moredetails.InvoiceNo = string.Empty;
            moredetails.InvoiceDate = string.Empty;
            moredetails.creditInvModel.Data.Clear();

            if (string.IsNullOrEmpty(sql))
            {
                return;
            }

            await foreach (var r in PelbeVanDb.MySQLStreamAsync(sql, rdr => new CreditInvoiceRow
            {
                Chk = Convert.ToBoolean(rdr["chk"]),
                Date = rdr.IsDBNull(rdr.GetOrdinal("Date")) ? string.Empty : rdr.GetDateTime("Date").ToString("dd-MM-yyyy"),
                BillNo = rdr.IsDBNull("BillNo") ? string.Empty : rdr.GetString("BillNo"),
                InvoiceNo = rdr["InvoiceNo"]?.ToString() ?? string.Empty,
                GTotal = ZendeRixHelper.ToDouble(rdr["GTotal"]?.ToString() ?? "0")
            }))
            {
                moredetails.creditInvModel.Data.Add(new CreditInvoices
                {
                    chk = r.Chk,
                    Date = r.Date,
                    InvoiceNo = r.InvoiceNo,
                    GTotal = r.GTotal,
                    BillNo = r.BillNo,
                    PaidAmnt = 0
                });
            }
        }

        #endregion

        #region Edit Mode

        /// <summary>
        /// Maps the stored row back onto the form. Receipts store the chosen account in AccountCr
        /// and the payee in AccountDr, and other modes store them the other way round, so the
        /// mapping is swapped per mode. PrevAmount records the stored amount, added for receipts
        /// and subtracted otherwise, so the printed balance can remove this voucher's earlier
        /// effect.
        /// </summary>
        private async Task LoadEditAsync(string editIdx)
        {
            editid = editIdx;
            IsEdit = true;

            // The id passes through MEs before it goes into the query. Null columns become empty
            // strings or null, and a null moredetails column is read as an empty JSON object.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                $"SELECT * FROM `acctransaction` WHERE `id`='{PelbeVanDb.MEs(editIdx)}'",
                r =>
                {
                    string Moredetails = (r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails"));
                    var Acctransaction = new Acctransaction
                    {
                        Id = (r.IsDBNull("id") ? null : r.GetInt32("id")),
                        Date = (r.IsDBNull("date") ? null : r.GetDateTime("date")),
                        Reference = (r.IsDBNull("Reference") ? string.Empty : r.GetString("Reference")),
                        AccountCr = (r.IsDBNull("AccountCr") ? string.Empty : r.GetString("AccountCr")),
                        AccountDr = (r.IsDBNull("AccountDr") ? string.Empty : r.GetString("AccountDr")),
                        Particular = (r.IsDBNull("Particular") ? string.Empty : r.GetString("Particular")),
                        Type = (r.IsDBNull("Type") ? string.Empty : r.GetString("Type")),
                        Amount = (r.IsDBNull("Amount") ? null : r.GetDouble("Amount")),
                        Ref = (r.IsDBNull("ref") ? string.Empty : r.GetString("ref")),
                        Location = (r.IsDBNull("location") ? string.Empty : r.GetString("location")),
                        Ccc = (r.IsDBNull("ccc") ? string.Empty : r.GetString("ccc")),
                        Chqdate = (r.IsDBNull("chqdate") ? null : r.GetDateTime("chqdate")),
                        PelbevanRef = (r.IsDBNull("PelbevanRef") ? string.Empty : r.GetString("PelbevanRef")),
                        Perfix = (r.IsDBNull("perfix") ? string.Empty : r.GetString("perfix")),
                        Moredetails = ZendeRixHelper.TryDeserialize<AccTransMoreDetails>(Moredetails),
                        Entryno = (r.IsDBNull("entryno") ? null : r.GetString("entryno"))
                    };
                    return Acctransaction;
                }))
            {
                if (row.Moredetails != null)
                {
                    // Works on a shallow copy of the stored details, which SavePayment later
                    // serialises back.
                    moredetails = row.Moredetails.ShallowCopy();
                    // A non-empty closing value asks for confirmation. Answering No disposes the
                    // details, clears editid and TempVoucherId, and returns before any field is
                    // loaded; with editid empty, a later save takes the new-voucher path.
                    if (!string.IsNullOrEmpty(moredetails.closing))
                    {
                        var yesno = await MessageBox2.GetService().ShowMD("This " + AccountMode + " is already closed on " + moredetails.closing + " on counter.\nAre you sure want to edit?", AccountMode + " already closed", MessageBoxButton.YesNo);
                        if (yesno == MessageBoxResult.No)
                        {
                            moredetails.Dispose();
                            editid = "";
                            TempVoucherId = "";
                            return;
                        }
                    }
                    // A reconciled voucher is announced and its BankDate cleared in memory. The
                    // cleared value reaches the database with the next save of moredetails.
                    if (!string.IsNullOrEmpty(moredetails.BankDate))
                    {
                        await MessageBox2.GetService().ShowMD("This transaction was reconciled on " + moredetails.BankDate + ". Bank reconciliation will be removed.", "Bank Reconciliation");
                        moredetails.BankDate = "";
                    }
                }

                // Formatting to yyyy-MM-dd and parsing back drops the time of day. A missing date
                // falls back to now.
                Date = row.Date.HasValue ? DateTime.Parse(row.Date.Value.ToString("yyyy-MM-dd")) : DateTime.Now;
                Particular = row.Particular ?? string.Empty;
                Reference = row.Reference ?? string.Empty;
                location = row.Location ?? string.Empty;
                ccc = row.Ccc ?? string.Empty;

                // Runs after ccc is set, so the list matches the stored method. It runs before
                // AccountCr is assigned, so the stored account is kept even if the filter would
                // exclude it.
                LoadPaymentAccounts();
                
                refnumber = row.Ref ?? string.Empty;
                chqdate = row.Chqdate.HasValue ? DateTime.Parse(row.Chqdate.Value.ToString("yyyy-MM-dd")) : DateTime.Now;
                Amount = row.Amount ?? 0;
                entryno = row.Entryno ?? string.Empty;
                perfix = row.Perfix ?? string.Empty;

                if (AccountMode == "Receipt")
                {
                    AccountCr = row.AccountCr ?? string.Empty;
                    await SelectPayeeById(row.AccountDr ?? string.Empty, ReloadAccounts: false);
                    // For example, editing a receipt of 500 makes PrevAmount 500 when it started
                    // at 0, and editing a payment of 500 makes it -500.
                    PrevAmount += Amount;
                }
                else
                {
                    AccountCr = row.AccountDr ?? string.Empty;
                    await SelectPayeeById(row.AccountCr ?? string.Empty, ReloadAccounts: false);
                    PrevAmount -= Amount;
                }
                // Only the first returned row is used.
                break;
            }


            // Without a discount, any stored journalRef is dropped. A discount added during this
            // edit then takes a fresh journal number in SavePayment, and no old journal lines are
            // deleted.
            if (moredetails.Disc == 0)
            {
                moredetails.journalRef = "";
            }

            TempVoucherId = editIdx;
        }



        #endregion

        #region Business Actions

        private async Task AddNewAccount()
        {
            // Opens the add-account dialog, then refreshes the finance accounts and the full
            // account list, and runs the current search again so a new account can appear in the
            // popup.
            PelbeVanHelper2.GetService().OpenAccountAdd("", "", "");
            await AccountsModel._financeAccounts.LastUpdated();
            await AccountsModel._allAccList.LoadAllAccounts();
            FilterAccountList();
        }


        /// <summary>
        /// Hands the invoice list to the selection dialog and then reads back the checked rows.
        /// With a positive PaidTotal from CalcSum, Amount takes that total, and Reference and
        /// InvoiceNo list the checked invoices in list order. For example, checked INV1 and INV2
        /// give INV1,INV2, and both Reference and Amount are locked.
        /// </summary>
        private void OpenInvoiceSelect()
        {
            PelbeVanMainHelper2.GetService().LoadInvoiceSelect(moredetails.creditInvModel);
            if (moredetails.creditInvModel != null
                && moredetails.creditInvModel.Data != null
                && moredetails.creditInvModel.Data.Any())
            {
                moredetails.creditInvModel.CalcSum();
                if (moredetails.creditInvModel.PaidTotal > 0)
                {
                    Amount = moredetails.creditInvModel.PaidTotal;

                    var selectedInvoices = new List<string>();
                    var selectedDates = new List<string>();
                    foreach (CreditInvoices item in moredetails.creditInvModel.Data)
                    {
                        if (item.chk)
                        {
                            selectedInvoices.Add(item.InvoiceNo);
                            selectedDates.Add(item.Date);
                        }
                    }

                    Reference = string.Join(",", selectedInvoices);
                    moredetails.InvoiceNo = string.Join(",", selectedInvoices);
                    moredetails.InvoiceDate = string.Join(",", selectedDates);
                    ReferenceEnabled = false;
                    AmountReadOnly = true;
                    // Set only here. The insert statements in SavePayment write their own
                    // PelbevanRef values.
                    PelbevanRef = "InvCredit";
                }
                else
                {
                    // When nothing is paid, the amount is unlocked again, but Reference and
                    // PelbevanRef keep whatever value they already had.
                    moredetails.InvoiceNo = string.Empty;
                    moredetails.InvoiceDate = string.Empty;
                    AmountReadOnly = false;
                }
            }
        }

        private void OpenUpiHistory()
        {
            if (string.IsNullOrEmpty(entryno))
            {
                return;
            }
            OpenUpiHistoryAction?.Invoke(entryno, Amount);
        }

        private void AppendVoucherEditHistory(bool isNew, string voucherNo, double amount, string partyName)
        {
            // Adds one entry per save and creates the list on first use. The user id comes from
            // moredetails.user, which SavePayment has just set to the login user. The name falls
            // back to the login staff name and then to the id. The account name comes from
            // PaymentAccountList, else Cash for "0", else the raw id.
            moredetails.EditHistory ??= new List<voucherEditHistory>();
            var userId = moredetails.user ?? PelbevanPref._runtime.LoginData.userId;
            var username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == userId)?.StaffName
                          ?? PelbevanPref._runtime.LoginData.staff_name
                          ?? userId;
            var accountName = PaymentAccountList?.FirstOrDefault(x => x.id == AccountCr)?.Name ?? (AccountCr == "0" ? "Cash" : AccountCr) ?? string.Empty;
            moredetails.EditHistory.Add(new voucherEditHistory
            {
                Action = isNew ? "Created" : "Edited",
                user = userId,
                Username = username,
                changedate = DateTime.Now,
                Amount = amount,
                Party = partyName ?? string.Empty,
                Account = accountName,
                Method = ccc ?? string.Empty,
                Narration = Particular ?? string.Empty,
                VoucherNo = voucherNo ?? string.Empty
            });
        }

        private void OpenCostCentre()
        {
            // Opens the cost centre editor with a new Costcentre, then reloads the list.
            Costcentre cs = new Costcentre();
            PelbeVanMainHelper2.GetService().OpenCostCenter(cs);
            LoadCostCentre();
        }

        #endregion

        #region Save Logic

        /// <summary>
        /// Checks run in this order: date, non-zero amount, payee, account, method. Each failure
        /// alerts and clears _isSaving. Only zero is rejected, so a negative amount goes on to be
        /// saved.
        /// </summary>
        private async Task SavePayment(bool print = false)
        {
            if (_isSaving) return;
            _isSaving = true;

            try
            {
                if (Date == default)
                {
                    MessageBox2.GetService().Alert("Voucher date is mandatory", "", MessageType.Notification);
                    _isSaving = false;
                    return;
                }

                if (Amount == 0)
                {
                    MessageBox2.GetService().Alert($"{AccountMode} Amount is mandatory", "", MessageType.Notification);
                    _isSaving = false;
                    return;
                }

                if (string.IsNullOrEmpty(payeeID))
                {
                    MessageBox2.GetService().Alert($"{payename} is mandatory", "", MessageType.Notification);
                    _isSaving = false;
                    return;
                }

                if (string.IsNullOrEmpty(AccountCr))
                {
                    MessageBox2.GetService().Alert($"{recAcc} is mandatory", "", MessageType.Notification);
                    _isSaving = false;
                    return;
                }

                if (string.IsNullOrEmpty(ccc))
                {
                    MessageBox2.GetService().Alert("Transaction Method is mandatory", "", MessageType.Notification);
                    _isSaving = false;
                    return;
                }

                // Form values are captured here. Strings that go into SQL pass through
                // PelbeVanDb.MEs first.
                string payeeIDX = payeeID;
                string AccountCrX = AccountCr;
                string ReferenceX = PelbeVanDb.MEs(Reference);
                string ParticularX = PelbeVanDb.MEs(Particular);
                double AmountX = Amount;
                string locationX = PelbeVanDb.MEs(location);
                double Disc_X = moredetails.Disc;
                string perfixX = PelbeVanDb.MEs(perfix);
                string PayeeName = PayeeDetails.PayeeName;

                // A new voucher takes its final number, with increment, here, replacing the
                // preview from LoadPageAsync. An edit keeps its stored entryno.
                if (string.IsNullOrEmpty(editid))
                {
                    var mode = AccountMode == "Payment" ? VoucherRefMode.payment
                        : AccountMode == "Contra" ? VoucherRefMode.contra
                        : VoucherRefMode.receipt;

                    var seq = await ZendeRixHelper.GetInvoiceNo(mode, withIncrement: true);
                    entryno = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(mode, seq);
                }

                string Query = "";
                var fromChqdate = "";
                // A null cheque date is written as an empty string.
                if (chqdate.HasValue)
                    fromChqdate = (chqdate.Value).ToString("yyyy-MM-dd");
                var fromDate = Date.ToString("yyyy-MM-dd");
                var Memo = PelbeVanDb.MEs(refnumber);
                // The saving user is recorded on every save and replaces the stored one on edits.
                moredetails.user = PelbevanPref._runtime.LoginData.userId;
                 if (SettingsModel._PelbevanSet.SingleCounter)
                {
                    moredetails.from = "finance";
                }

                // Exact, case-sensitive comparison. Only ccc equal to Cheque appends a status
                // history entry built from the popup values, and it does so on each save in that
                // mode whether or not the status changed. Every other method clears cheque status,
                // remark and number.
                if (ccc == "Cheque")
                {
                    moredetails.CheqStatusList.Add(new statusHistory
                    {
                        CheqStatus = moredetails.CheqStatus,
                        user = moredetails.user,
                        Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == moredetails.user)?.StaffName ?? moredetails.user,
                        remark = moredetails.chqremark,
                        changedate = DateTime.Parse(StatusEditDate.ToString("yyyy-MM-dd"))
                    });
                }
                else
                {
                    moredetails.CheqStatus = "";
                    moredetails.chqremark = "";
                    moredetails.ChequeNumb = "";
                }


                var journalvno = "";
                // Any non-zero discount counts, negative values included.
                bool isDiscountPositive = Disc_X != 0;
                // A journal number is taken, with increment, only for a voucher that carries a
                // discount and has no stored journalRef. An edit otherwise reuses the stored
                // journalRef. If no number comes back, the save stops before anything is written.
                if ((string.IsNullOrEmpty(editid) || string.IsNullOrEmpty(moredetails.journalRef)) && isDiscountPositive)
                {
                    var nextId = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.journal, true);
                    if (string.IsNullOrWhiteSpace(nextId))
                    {
                        _isSaving = false;
                        return;
                    }

                    journalvno = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.journal, nextId);
                    // `moredetails` JSON is serialized after this block — must hold the journal ref for the save row.
                    moredetails.journalRef = journalvno;
                }
                else if (!string.IsNullOrEmpty(editid))
                {
                    journalvno = moredetails.journalRef;
                }

                // True only for an edit whose stored journalRef is set. Its old journal lines are
                // read before the write and deleted in the same batch as the voucher write. For
                // example, an edit that lowers the discount to 0 keeps journalvno from journalRef,
                // so the old lines are deleted and none are inserted.
                bool ReflectJournal = (!string.IsNullOrEmpty(editid) && !string.IsNullOrEmpty(moredetails.journalRef)
                    && !string.IsNullOrEmpty(journalvno));
                string query_disc = "";

                string payeeIdSql = PelbeVanDb.MEs(payeeIDX);
                string accountCrSql = PelbeVanDb.MEs(AccountCrX);
                string cccSql = PelbeVanDb.MEs(ccc);
                string editidSql = PelbeVanDb.MEs(editid);
                string entrynoSql = PelbeVanDb.MEs(entryno);
                string journalvnoSql = PelbeVanDb.MEs(journalvno);
                string accountModeSql = PelbeVanDb.MEs(AccountMode);

                // History is added before serialising, so it is stored in the moredetails JSON
                // written below, together with the cheque status entry.
                AppendVoucherEditHistory(string.IsNullOrEmpty(editid), entryno, Amount, PayeeName);
                string moredetailsJson = JsonConvert.SerializeObject(moredetails, ZendeRixHelper.JsonSettings);
                
                // Old voucher lines are read before the UPDATE overwrites them. After the write
                // they are applied with -1 and the new lines with +1, which leaves only the net
                // change.
                var voucherDeltaBefore = string.IsNullOrEmpty(editid)
                    ? new List<PelbeVanAccountBalanceHelper.AccTranLineMeta>()
                    : await PelbeVanAccountBalanceHelper.FetchAcctransactionLineByIdAsync(editid);
                
                var journalBefore = ReflectJournal
                    ? await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(journalvno)
                    : new List<(string ParticulerId, double Debit, double Credit, DateTime Date)>();
                // invoiceMasterDebitDelta is the change added to the balance for the printed new
                // balance. hasInvoiceRefLine records whether any voucher write succeeded.
                double invoiceMasterDebitDelta = 0;
                bool hasInvoiceRefLine = false;
                // --- Build SQL Query based on transaction type ---
                if (AccountMode == "Receipt")
                {
                    if (ReflectJournal)
                        query_disc += $"DELETE FROM `journal` WHERE (`jvno` = '{journalvnoSql}'); ";

                    // Receipt discount: the payee line carries the discount as a credit and the
                    // Discount Allowed line, ParticulerId -8, as a debit, both under journalvno.
                    if (isDiscountPositive)
                    {
                        query_disc +=
                            $"INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`,`moredetails`) VALUES " +
                            $"('','{fromDate} ', '0', '{Disc_X}', '{Memo}', '{PelbeVanDb.MEs(PayeeName)}', 'REC-{entrynoSql} Discount Allowed','{journalvnoSql}','{payeeIdSql}','','{PelbeVanDb.MEs(moredetailsJson)}'); " +
                            $"INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`,`moredetails`) VALUES " +
                            $"('','{fromDate}', '{Disc_X}', '0', '{Memo}', 'Discount Allowed', 'REC-{entrynoSql} Discount Allowed','{journalvnoSql}','-8','','{PelbeVanDb.MEs(moredetailsJson)}');";
                    }

                    if (editid == "")
                    {
                        if (moredetails.creditInvModel.PaidTotal > 0)
                        {
                            // Each checked invoice becomes its own acctransaction row. It uses the
                            // same entryno, the invoice number as Reference, and its own PaidAmnt
                            // as Amount. For example, invoices paid 300 and 200 give two rows.
                            // query_disc is appended only until the first insert succeeds.
                            foreach (var item in moredetails.creditInvModel.Data)
                            {
                                if (item.chk)
                                {
                                    var result = await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `acctransaction`(`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `location`, `ccc`, `chqdate`,`ref`,`entryno`,`perfix`,`PelbevanRef`,`moredetails`) VALUES " +
                                        $" ('{fromDate}','{PelbeVanDb.MEs(item.InvoiceNo)}', '{accountCrSql}','{payeeIdSql}','{ParticularX}','{accountModeSql}','{item.PaidAmnt}','{locationX}','{cccSql}','{fromChqdate}','{Memo}','{entrynoSql}', " +
                                        $"'{perfixX}', 'CreditInvoice','{PelbeVanDb.MEs(moredetailsJson)}'); {query_disc}",
                                        $"{item.PaidAmnt} added against invoice# {item.InvoiceNo}");

                                    if (result)
                                    {
                                        query_disc = "";
                                        hasInvoiceRefLine = true;
                                        // The delta uses the whole voucher amount, not this row's
                                        // PaidAmnt. Query ends up selecting the last invoice row
                                        // written.
                                        invoiceMasterDebitDelta = AmountX * -1d;
                                        Query =
                                            $"select a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{TagBalanceAnchor}' AS 'AccBal'," +
                                        $"'{TagOldBalSupp}' as 'OldBalSupp', y.`Address`,y.`Mob`, COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark'," +
                                        $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', COALESCE(moredetails->>'$.Disc', '') AS Discount, " +
                                        $"COALESCE(moredetails->>'$.InvoiceNo', '') AS 'InvoiceNo', COALESCE(moredetails->>'$.InvoiceDate', '') AS 'InvoiceDate' {Msql.AcctransactionPrintCostCentreSql} " +
                                        $"from `acctransaction` a LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                                        $"left outer join({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` where `Reference`='{PelbeVanDb.MEs(item.InvoiceNo)}' and `date`='{fromDate}' and " +
                                        $"`entryno`='{entrynoSql}' and `Type`='{accountModeSql}'";
                                    }
                                    else
                                    {
                                        // A failed insert ends the loop. Rows written before it
                                        // stay, and hasInvoiceRefLine decides whether the save
                                        // counts as done.
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Single-row receipt: the chosen account goes in AccountCr and the
                            // payee in AccountDr, and the discount batch runs in the same call.
                            if (await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `acctransaction`(`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `location`, `ccc`, `chqdate`,`ref`,`entryno`,`perfix`,`moredetails`) VALUES " +
                                $" ('{fromDate}','{ReferenceX}', '{accountCrSql}','{payeeIdSql}','{ParticularX}','{accountModeSql}','{AmountX}','{locationX}','{cccSql}','{fromChqdate}','{Memo}','{entrynoSql}','{perfixX}','{PelbeVanDb.MEs(moredetailsJson)}'); {query_disc}"))
                            {
                                invoiceMasterDebitDelta = 0 - AmountX;
                                hasInvoiceRefLine = true;
                                Query =
                                    $"select a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{TagBalanceAnchor}' AS 'AccBal', " +
                                    $"'{TagOldBalSupp}' as 'OldBalSupp', y.`Address`,y.`Mob`, COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark', " +
                                    $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', COALESCE(moredetails->>'$.Disc', '') AS Discount, " +
                                    $"COALESCE(moredetails->>'$.InvoiceNo', '') AS 'InvoiceNo', COALESCE(moredetails->>'$.InvoiceDate', '') AS 'InvoiceDate' {Msql.AcctransactionPrintCostCentreSql} " +
                                    $"from `acctransaction` a LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                                    $"left outer join({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` where `Reference`='{ReferenceX}' and `date`='{fromDate}' and " +
                                    $"`entryno`='{entrynoSql}' and `Type`='{accountModeSql}'";
                            }
                        }
                    }
                    else
                    {
                        // Only the receipt update rewrites PelbevanRef. It is set to CreditInvoice
                        // when invoices are settled and blanked otherwise. The payment update
                        // leaves PelbevanRef as stored.
                        string creditPurchaseRef =
                            moredetails.creditInvModel.PaidTotal > 0 ? "CreditInvoice" : "";
                        // The edit updates the row by id, so the split into invoice rows from the
                        // first save is not repeated. The print query also selects by id.
                        if (await PelbeVanDb.MySQLWorkAsync($"UPDATE `acctransaction` SET `date`='{fromDate}',`Reference`='{ReferenceX}',`AccountCr`= '{accountCrSql}',`AccountDr`='{payeeIdSql}',`Particular`='{ParticularX}',`Type`='{accountModeSql}'," +
                            $"`entryno`='{entrynoSql}',`perfix`='{perfixX}',`Amount`='{AmountX}', `location`='{locationX}',`ccc`='{cccSql}',`chqdate`='{fromChqdate}',`ref`='{Memo}', `PelbevanRef` = '{creditPurchaseRef}', " +
                            $"`moredetails`='{PelbeVanDb.MEs(moredetailsJson)}' where `id`='{editidSql}';{query_disc}", "updated"))
                        {
                            // Equal to -AmountX, so the printed new balance is the old one minus
                            // the voucher amount.
                            invoiceMasterDebitDelta = +0 - AmountX;
                            hasInvoiceRefLine = true;
                            Query =
                                $"select a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{TagBalanceAnchor}' AS 'AccBal', " +
                                $"'{TagOldBalSupp}' as 'OldBalSupp', y.`Address`,y.`Mob`, COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark', " +
                                $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', COALESCE(moredetails->>'$.Disc', '') AS Discount, " +
                                $"COALESCE(moredetails->>'$.InvoiceNo', '') AS 'InvoiceNo', COALESCE(moredetails->>'$.InvoiceDate', '') AS 'InvoiceDate' {Msql.AcctransactionPrintCostCentreSql} " +
                                $"from `acctransaction` a LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                                $"left outer join({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` where a.`id`='{editidSql}'  and  `Type`='{accountModeSql}'";
                        }
                    }
                }
                else
                {
                    // ------- PAYMENT / OTHER MODES LOGIC -------
                    if (ReflectJournal)
                        query_disc += $"DELETE FROM `journal` WHERE (`jvno` = '{journalvnoSql}'); ";
                    // Payment discount mirrors the receipt: the payee is debited and the Discount
                    // Received line, ParticulerId -9, is credited.
                    if (isDiscountPositive)
                    {
                        query_disc +=
                            $"INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`,`moredetails`) VALUES " +
                            $"('', '{fromDate}', '{Disc_X}', '0', '{Memo}', '{PelbeVanDb.MEs(PayeeName)}', 'PMT -{entrynoSql} Discount Received', '{journalvnoSql}', '{payeeIdSql}', '', '{PelbeVanDb.MEs(moredetailsJson)}'); " +
                            $"INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`,`moredetails`) VALUES " +
                            $"('', '{fromDate}', '0', '{Disc_X}', '{Memo}', 'Discount Received', 'PMT-{entrynoSql} Discount Received', '{journalvnoSql}', '-9', '', '{PelbeVanDb.MEs(moredetailsJson)}'); ";
                    }

                    if (editid == "")
                    {
                        if (moredetails.creditInvModel.PaidTotal > 0)
                        {
                            // Purchase rows swap the accounts: payee in AccountCr, chosen account
                            // in AccountDr, PelbevanRef CreditPurchase. Only the first successful
                            // insert carries query_disc.
                            foreach (var item in moredetails.creditInvModel.Data)
                            {
                                if (item.chk)
                                {
                                    var result = await PelbeVanDb.MySQLWorkAsync(
                                        $"INSERT INTO `acctransaction`(`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `location`, `ccc`, `chqdate`,`ref`,`entryno`,`perfix`,`PelbevanRef`,`moredetails`) VALUES " +
                                        $"('{fromDate}','{PelbeVanDb.MEs(item.InvoiceNo)}', '{payeeIdSql}','{accountCrSql}','{ParticularX}','{accountModeSql}','{item.PaidAmnt}','{locationX}','{cccSql}','{fromChqdate}','{Memo}','{entrynoSql}','{perfixX}', " +
                                        $"'CreditPurchase','{PelbeVanDb.MEs(moredetailsJson)}');{query_disc}",
                                        $"{item.PaidAmnt} added against purchase# {item.InvoiceNo}");

                                    if (result)
                                    {
                                        query_disc = "";
                                        hasInvoiceRefLine = true;
                                        // Payments add the whole amount. For example, an old
                                        // balance of 1,000 and a payment of 250 print 1,250 as the
                                        // new balance.
                                        invoiceMasterDebitDelta = AmountX;
                                        Query =
                                            $"select a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{TagBalanceAnchor}' AS 'AccBal', " +
                                        $"'{TagOldBalSupp}' as 'OldBalSupp', y.`Address`,y.`Mob`, COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark'," +
                                        $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', COALESCE(moredetails->>'$.Disc', '') AS Discount, " +
                                        $"COALESCE(moredetails->>'$.InvoiceNo', '') AS 'InvoiceNo', COALESCE(moredetails->>'$.InvoiceDate', '') AS 'InvoiceDate' {Msql.AcctransactionPrintCostCentreSql} " +
                                        $"from `acctransaction` a LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                                        $"left outer join({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` where `Reference`='{PelbeVanDb.MEs(item.InvoiceNo)}' AND `entryno`='{entrynoSql}' " +
                                        $"and `Type`='{accountModeSql}' and `perfix`='{perfixX}'";
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The voucher row and the discount batch go in one call, so both
                            // depend on the same result.
                            if (await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `acctransaction`(`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `location`, `ccc`, `chqdate`,`ref`,`entryno`,`perfix`,`moredetails`) VALUES " +
                                $"('{fromDate}','{ReferenceX}', '{payeeIdSql}','{accountCrSql}','{ParticularX}','{accountModeSql}','{AmountX}','{locationX}','{cccSql}','{fromChqdate}','{Memo}','{entrynoSql}','{perfixX}'," +
                                $"'{PelbeVanDb.MEs(moredetailsJson)}');{query_disc}"))
                            {
                                invoiceMasterDebitDelta = AmountX;
                                hasInvoiceRefLine = true;
                                Query =
                                    $"select a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{TagBalanceAnchor}' AS 'AccBal', " +
                                    $"'{TagOldBalSupp}' as 'OldBalSupp', y.`Address`,y.`Mob` , COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark'," +
                                    $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', COALESCE(moredetails->>'$.Disc', '') AS Discount, " +
                                    $"COALESCE(moredetails->>'$.InvoiceNo', '') AS 'InvoiceNo', COALESCE(moredetails->>'$.InvoiceDate', '') AS 'InvoiceDate' {Msql.AcctransactionPrintCostCentreSql} " +
                                    $"from `acctransaction` a LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                                    $"left outer join({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` where `Reference`='{ReferenceX}' AND `entryno`='{entrynoSql}' and `Type`='{accountModeSql}' and `perfix` = '{perfixX}'";
                            }
                        }
                    }
                    else
                    {
                        if (await PelbeVanDb.MySQLWorkAsync($"UPDATE `acctransaction` set `date`='{fromDate}',`Reference`='{ReferenceX}',`AccountCr`= '{payeeIdSql}',`AccountDr`='{accountCrSql}',`Particular`='{ParticularX}',`Type`='{accountModeSql}'," +
                            $"`entryno`='{entrynoSql}',`perfix`='{perfixX}',`Amount`='{AmountX}', `location`='{locationX}',`ccc`='{cccSql}',`chqdate`='{fromChqdate}',`ref`='{Memo}', " +
                            $"`moredetails`='{PelbeVanDb.MEs(moredetailsJson)}'  where `id`='{editidSql}';{query_disc}", "", ""))
                        {
                            invoiceMasterDebitDelta = +AmountX;
                            hasInvoiceRefLine = true;
                            Query =
                                $"select a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{TagBalanceAnchor}' AS 'AccBal', " +
                                $"'{TagOldBalSupp}' as 'OldBalSupp', y.`Address`,y.`Mob`, COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark', " +
                                $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', COALESCE(moredetails->>'$.Disc', '') AS Discount, " +
                                $"COALESCE(moredetails->>'$.InvoiceNo', '') AS 'InvoiceNo', COALESCE(moredetails->>'$.InvoiceDate', '') AS 'InvoiceDate' {Msql.AcctransactionPrintCostCentreSql} " +
                                $"from `acctransaction` a LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                                $"left outer join({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` where a.`id`='{editidSql}' and  `Type`='{accountModeSql}'; ";
                        }
                    }
                }

                // The close-window and send checkboxes are stored in settings before the success
                // check, so they persist even when the save fails.
                SettingsModel._PelbevanSet.RecCloseWindowCheck = closewindow;
                SettingsModel._PelbevanSet.RecWhatsappsendCheck = whatsappsend;

                // No voucher row was written, so the save ends with an error and skips printing,
                // balance deltas and the reset.
                if (!hasInvoiceRefLine)
                {
                    MessageBox2
                        .GetService()
                        .Alert("Something went wrong, please try again", "Not saved", MessageType.Notification);
                    _isSaving = false;
                    return;
                }

                MessageBox2.GetService().ShowS("Added Successfully");

                // If the payee balance is still loading, it is queried directly. PrevAmount then
                // removes the stored voucher's effect. For example, editing a receipt of 500
                // against a balance of 2,000 gives an old balance of 2,500, and saving it as 600
                // prints a new balance of 1,900.
                if (print || whatsappsend)
                {
                    double balanceForPrint;
                    if (PayeeDetails.IsBalLoading)
                        balanceForPrint =
                            await PelbeVanFinanceHelper.GetAccountBalance(payeeIDX, "", null, null);
                    else
                        balanceForPrint = PayeeDetails.accbalance;

                    balanceForPrint += PrevAmount;

                    string oldBal = ZendeRixHelper.DoubleToString(balanceForPrint, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    string newBal = ZendeRixHelper.DoubleToString(balanceForPrint + invoiceMasterDebitDelta,
                        PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    // Both markers are replaced in the SQL text itself, so the print rows carry
                    // these balances as literal column values.
                    Query = Query.Replace(TagBalanceAnchor, newBal);
                    Query = Query.Replace(TagOldBalSupp, oldBal);
                }

                // An edit shows a completion popup from the user log call; a new voucher does not.
                bool ShowPopupCompletionMsg = !string.IsNullOrEmpty(editid);
                await PelbeVanItemHelper.InsertUserLogs(entryno, Amount, AccountMode, "acctransaction", AccountMode, ShowPopupCompletionMsg);
                // For a new voucher the list read before the write is empty, so this -1 pass
                // changes nothing.
                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(voucherDeltaBefore, -1);
                if (ShowPopupCompletionMsg)
                {
                    var lnsAfter = await PelbeVanAccountBalanceHelper.FetchAcctransactionLineByIdAsync(editid);
                    await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(lnsAfter, 1);
                }
                else
                {
                    string referenceKeysSql;
                    // New vouchers find their lines by date, entry number, mode and reference. The
                    // reference is the list of checked invoice numbers when invoices were paid,
                    // else the single Reference value.
                    if (moredetails.creditInvModel.PaidTotal > 0)
                    {
                        referenceKeysSql = string.Join(", ",
                            moredetails.creditInvModel.Data
                                .Where(x => x.chk)
                                .Select(x => $"'{PelbeVanDb.MEs(x.InvoiceNo)}'"));
                    }
                    else
                    {
                        referenceKeysSql = $"'{ReferenceX}'";
                    }

                    if (!string.IsNullOrEmpty(referenceKeysSql))
                    {
                        var lnsAfter = await PelbeVanAccountBalanceHelper.FetchAcctransactionReceiptVoucherAsync(
                            fromDate,
                            entryno,
                            AccountMode,
                            referenceKeysSql);
                        await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(lnsAfter, 1);
                    }
                }

                // Old journal lines are removed only when they existed. New ones are added when
                // there is a discount and a journal number.
                if (ReflectJournal)
                {
                    await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(journalBefore.Select(x => (x.ParticulerId, x.Debit, x.Credit, x.Date)), -1);
                }

                if (isDiscountPositive && !string.IsNullOrEmpty(journalvno))
                {
                    var journalAfter = await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(journalvno);
                    await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(journalAfter.Select(x => (x.ParticulerId, x.Debit, x.Credit, x.Date)), 1);
                }

                // Print and send both reuse Query. Afterwards the window closes, or the form
                // resets for the next voucher.
                if (print)
                {
                    await PrintReport(Query, AccountMode);
                }
                if (whatsappsend)
                {
                    await SentWhatsApp(Query);
                }
                if (closewindow)
                {
                    _isSaving = false;
                    CloseWindow?.Invoke();
                }
                else
                {
                    await ResetAfterSaveAsync();
                }
            }
            catch (Exception ex)
            {
                _isSaving = false;
                MessageBox2.GetService().ShowE(ex.Message);
            }

            _isSaving = false;
        }

        /// <summary>
        /// Clears the form for another voucher. AccountCr becomes empty, so LoadPaymentAccounts
        /// picks the first account for Cash. LoadPageAsync is not awaited and fetches a fresh
        /// preview number.
        /// </summary>
        private async Task ResetAfterSaveAsync()
        {
            Dispose();
            SearchKey = string.Empty;
            AccountCr = string.Empty;
            ReferenceEnabled = true;
            AmountReadOnly = false;
            PrevAmount = 0;
            Date = DateTime.Now;
            chqdate = DateTime.Now;
            ccc = "Cash";
            LoadPageAsync();
            LoadPaymentAccounts(); 
        }

        #endregion

        #region WhatsApp Print

        /// <summary>
        /// Loads the print query into a DataTable and adds cost centre data. When messaging is
        /// enabled, it queues a job for the payee's mobile number and renders the print design to a
        /// base64 PDF. The PDF is sent only when PrintMethod is document and one came back, and the
        /// job is marked sent or failed to match. Errors go only to a debug message.
        /// </summary>
        private async Task SentWhatsApp(string query)
        {
            try
            {
                var Dt1 = new DataTable();
                string[] columns = null;
                // Column names come from the reader on the first row, and the table's columns are
                // created once before that row is added. An empty result leaves a table with no
                // columns or rows.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, reader =>
                {
                    // Capture columns once
                    if (columns == null)
                    {
                        columns = new string[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            columns[i] = reader.GetName(i);
                        }
                    }

                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    return values;
                }))
                {
                    if (columns != null && Dt1.Columns.Count == 0)
                    {
                        foreach (var col in columns)
                            Dt1.Columns.Add(col);
                    }
                    Dt1.Rows.Add(row);
                }

                await PelbeVanPrintHelper.EnrichAcctransactionCostCentreAsync(Dt1);

                if (Dt1 == null || !SettingsModel._PelbevanSet.Whatsapp)
                {
                    return;
                }

                string rarjson = await PelbeVanPrintHelper.GetPrintData(AccountMode);
                string jobLabel = $"{AccountMode} {perfix} → {PayeeDetails?.mobile}";
                // The job is queued before the PDF is built, so a failed build is still recorded
                // as a failed job.
                var job = SendQueueService.Enqueue(SendJobChannel.WhatsApp, PayeeDetails?.mobile ?? "", jobLabel);
                var b64 = await PelbeVanInvoiceHelper.PrintAndCapturePdfBase64Async(
                    async () => await PrintBulid.PrintCommonDocAsync(rarjson, SettingsModel._PelbevanSet.BillPrinter1, Dt1, true, null, null, null));
                if (SettingsModel._PelbevanSet.PrintMethod == "document" && !string.IsNullOrEmpty(b64))
                {
                    string names = "";
                    try
                    {
                        // Uses DrName for receipts and CrName otherwise, matching the column where
                        // each mode stores the payee. A missing row leaves the name empty.
                        names = AccountMode.ToLower() == "receipt" ? Dt1.Rows[0]["DrName"].ToString() : Dt1.Rows[0]["CrName"].ToString();
                    }
                    catch { }
                    SendQueueService.MarkSending(job);
                    var response = await WhatsappHelper.SendPDFAsync(PayeeDetails.mobile, SettingsModel._PelbevanSet.ShopName + "\n" + perfix + "\n`Powered by PelbeVan`\n`www.vendor.example`",
                                                    b64, perfix, AccountMode.ToUpper(), names, "", null);
                    if (response.IsSuccess)
                    {
                        SendQueueService.MarkSent(job);
                    }
                    else
                    {
                        SendQueueService.MarkFailed(job, response.Message ?? "WhatsApp send failed");
                    }
                }
                else
                {
                    SendQueueService.MarkFailed(job, "PDF build failed or PrintMethod is not 'document'.");
                }
            }
            catch (Exception e)
            {
                MessageBox2.GetService().Debug(e.Message);
            }
        }
        #endregion
        #region NetPrint
        /// <summary>
        /// Clears the shared print data list and loads the query into a DataTable the same way
        /// SentWhatsApp does, then adds cost centre data. It prints with the design chosen by
        /// filepath, which SavePayment passes as the account mode. Printing happens only when rows
        /// exist and PrintMethod is document. Errors show in a Print Error box.
        /// </summary>
        public async Task PrintReport(string sql, string filepath)
        {
            try
            {
                {
                    PrintDesignModel._PrintDataTablelList.Dispose();
                    var Dt1 = new DataTable();
                    string[] columns = null;
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, reader =>
                    {
                        // Capture columns once
                        if (columns == null)
                        {
                            columns = new string[reader.FieldCount];
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                columns[i] = reader.GetName(i);
                            }
                        }

                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        return values;
                    }))
                    {
                        // Create columns ONCE (after first row)
                        if (columns != null && Dt1.Columns.Count == 0)
                        {
                            foreach (var col in columns)
                                Dt1.Columns.Add(col);
                        }
                        Dt1.Rows.Add(row);
                    }

                    await PelbeVanPrintHelper.EnrichAcctransactionCostCentreAsync(Dt1);

                    if (Dt1 != null && Dt1.Rows.Count != 0)
                    {
                        string rarjson = await PelbeVanPrintHelper.GetPrintData(filepath);
                        if (SettingsModel._PelbevanSet.PrintMethod == "document")
                        {
                            await PrintBulid.PrintCommonDocAsync(rarjson, SettingsModel._PelbevanSet.BillPrinter1, Dt1, false, null, null, null);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox2.GetService().ShowE(e.Message, "Print Error");
            }
        }
        #endregion
    }
}
