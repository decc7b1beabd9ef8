/*
 * Drives the receipt, payment and contra voucher window. It fills the form from defaults or a
 * saved acctransaction row, narrows the receipt/payment account list to the chosen transaction
 * method, lets the user pick a payee and tick outstanding invoices, then writes the voucher and
 * any discount journal rows to MySQL. The constructor starts InitializeAsync, which loads accounts
 * and then either presets a payee or loads an edit row; each payee selection refreshes the balance
 * and the invoice grid. SavePayment validates the form, builds SQL for the mode, adjusts cached
 * ledger balances by subtracting old lines and adding new ones, and can print the voucher or send
 * it by WhatsApp. Most voucher state lives in the moredetails object, which is serialized to JSON
 * on every save.
 */
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.cs.PelbeVanDb;

namespace ZendeRix.VM.Finance
{
    public partial class FinanceVoucherVM : AcctransactionModel
    {
        /// <summary>
        /// Placeholder written as the AccBal column of the print query; after a save that prints or
        /// sends, SavePayment replaces it in the SQL text with the payee's balance after this
        /// voucher.
        /// </summary>
        private const string AcctransactionBalMarker = "!@#$JBFYkugtd%^&$%EDRTH%$D%$%#%$Y$%D#$&^FWR%$";
        /// <summary>
        /// Placeholder for the OldBalSupp column, replaced the same way with the payee's balance
        /// before this voucher (cached balance plus PrevAmount).
        /// </summary>
        private const string AcctransactionOldBalMarker = "R%^$&^FWR%JTHF%E%$%$DYkD&$$Y$D#$$ugtd%B%#%!@#";

        /// <summary>
        /// Account id handed to the constructor; when it is set on a new voucher, InitializeAsync
        /// selects it as the payee and locks the payee search and add-account controls.
        /// </summary>
        private readonly string _presetAccountId;
        /// <summary>
        /// Re-entry guard for SavePayment: a second save command while one is running returns at
        /// once. Every exit path of SavePayment sets it back to false.
        /// </summary>
        private bool _isSaving;

        // ── Observable state ──────────────────────────────────────────────
        [ObservableProperty]
        private bool _isEdit;

        /// <summary>
        /// FilterAccountList sets this true only when the search has matches, and choosing a payee
        /// sets it false.
        /// </summary>
        [ObservableProperty]
        private bool _showAccountSearchPopup;

        /// <summary>
        /// True when the amount comes from ticked invoices, either from the invoice dialog or from
        /// an edit row with an invoice or bill number, so the user cannot change it by hand.
        /// </summary>
        [ObservableProperty]
        private bool _amountReadOnly;

        [ObservableProperty]
        private bool _statusEditPopupOpen;

        /// <summary>
        /// Status chosen in the popup; it is copied to moredetails.CheqStatus as text only when the
        /// popup's update command runs.
        /// </summary>
        [ObservableProperty]
        private ChequeStatus _pendingCheqStatus;

        [ObservableProperty]
        private bool _isChequeHistoryExpanded;

        /// <summary>
        /// Compared as an exact string throughout the class; the constructor turns a null or empty
        /// mode into Receipt.
        /// </summary>
        [ObservableProperty]
        private string _accountMode = "Receipt";

        [ObservableProperty]
        private string _windowTitle = "Receipt";

        /// <summary>
        /// Set once by SetTaxRefLabel during initialization.
        /// </summary>
        [ObservableProperty]
        private string _taxRefLabel = "TAX Ref";

        /// <summary>
        /// Set to the edit id at the end of LoadEditAsync and cleared when the user declines to
        /// edit a closed voucher.
        /// </summary>
        [ObservableProperty]
        private string _tempVoucherId = string.Empty;

        /// <summary>
        /// Each change runs FilterAccountList, and selecting a payee writes the account name back
        /// into it.
        /// </summary>
        [ObservableProperty]
        private string _searchKey = string.Empty;

        /// <summary>
        /// Search results for the popup, capped at 150 accounts.
        /// </summary>
        [ObservableProperty]
        private IEnumerable<AllAccounts> _filterAccount = Enumerable.Empty<AllAccounts>();

        /// <summary>
        /// Rebuilt by LoadPaymentAccounts for the current transaction method; after each rebuild
        /// AccountCr is empty, '0' or an id from this list.
        /// </summary>
        [ObservableProperty]
        private IEnumerable<AllAccounts> _paymentAccountList = Enumerable.Empty<AllAccounts>();

        /// <summary>
        /// Filled by LoadAgentList, with a blank first entry.
        /// </summary>
        [ObservableProperty]
        private IEnumerable<StaffDb> _agentList = Enumerable.Empty<StaffDb>();

        /// <summary>
        /// Methods offered in the combo. LoadPaymentAccounts also recognizes Card, Other and Cheque
        /// Payment, which can arrive through a saved row or RefreshPaymentAccountsForMethod.
        /// </summary>
        [ObservableProperty]
        private IEnumerable<string> _paymentMethodList = new[] { "Cash", "Bank", "E-Transfer", "UPI", "Cheque" };

        /// <summary>
        /// Turned off, together with IsAddAccountEnabled, when a preset account fixes the payee.
        /// </summary>
        [ObservableProperty]
        private bool _isPayeeSearchEnabled = true;

        [ObservableProperty]
        private bool _isAddAccountEnabled = true;

        /// <summary>
        /// Disabled while the reference is filled from ticked invoices; OpenInvoiceSelect
        /// re-enables it when nothing is paid, and ResetAfterSaveAsync always re-enables it.
        /// </summary>
        [ObservableProperty]
        private bool _referenceEnabled = true;

        /// <summary>
        /// Date for the next cheque history entry. OpenStatusEdit resets it to now, and SavePayment
        /// stores only its date part, even when the popup was never opened.
        /// </summary>
        [ObservableProperty]
        private DateTime _statusEditDate = DateTime.Now;

        /// <summary>
        /// Popup remark, copied to moredetails.chqremark when the popup's update command runs.
        /// </summary>
        [ObservableProperty]
        private string _statusEditRemark = string.Empty;

        // ── Cheque history display (newest-first) ──
        public ObservableCollection<statusHistory> ChequeHistoryItems { get; } = new();

        // ── Constructor ───────────────────────────────────────────────────
        public FinanceVoucherVM(string editIdx = "", string ac = "",
                                 string accountMode = "Receipt", string account = "")
        {
            // A null or empty mode falls back to Receipt, so later comparisons never see an empty
            // mode.
            AccountMode      = string.IsNullOrEmpty(accountMode) ? "Receipt" : accountMode;
            _presetAccountId = account;

            // Defaults for a new voucher; LoadEditAsync overwrites them when an edit id is given.
            // AccountCr starts as '0', which LoadPaymentAccounts leaves alone, so a new Receipt or
            // Payment gets no account auto-picked until AccountCr is emptied, as
            // ResetAfterSaveAsync does.
            Date       = DateTime.Now;
            chqdate    = DateTime.Now;
            ccc        = "Cash";
            AccountCr  = "0";
            IsPayeeSearchEnabled = true;
            IsAddAccountEnabled  = true;
            // loadstaff and InitializeAsync are async void, so the constructor returns before
            // staff logins, accounts or an edit row have loaded.
            loadstaff();
            LoadCostCentre();
            moredetails.centres = "";
            // Default cheque status for a new voucher; SavePayment clears it when the method is
            // not Cheque.
            moredetails.CheqStatus = "Issued";

            InitializeAsync(editIdx);
        }
        /// <summary>
        /// Fire-and-forget refresh of staff logins, which AppendVoucherEditHistory and the cheque
        /// history entries use to turn user ids into staff names.
        /// </summary>
        private async void loadstaff()
        {
            await HrmStatic._staffLoginList.LoadStaffLoginDetails();
        }
        // ── Computed properties ───────────────────────────────────────────
        public bool BillShow => AccountMode != "Receipt";        // Payment & Contra: show Ref
        public bool IsNew => !IsEdit;
        /// <summary>
        /// Every ChequeStatus value, for the popup's status list.
        /// </summary>
        public Array ChequeStatusList => Enum.GetValues(typeof(ChequeStatus));
        public bool HasChequeHistory => ChequeHistoryItems.Count > 0;
        /// <summary>
        /// Header text for the collapsed history, taken from the newest entry, which
        /// LoadChequeHistory keeps at index 0; a Cleared entry, for example, gives 'Cleared · '
        /// followed by its date in dd-MM-yyyy.
        /// </summary>
        public string ChequeHistorySummary
        {
            get
            {
                if (ChequeHistoryItems.Count == 0) return string.Empty;
                var latest = ChequeHistoryItems[0];
                return $"{latest.CheqStatus} · {latest.changedate:dd-MM-yyyy}";
            }
        }

        /// <summary>
        /// IsNew and ShowUpiHistoryButton are computed from IsEdit, so bindings are told to re-read
        /// them.
        /// </summary>
        partial void OnIsEditChanged(bool value)
        {
            OnPropertyChanged(nameof(IsNew));
            OnPropertyChanged(nameof(ShowUpiHistoryButton));
        }

        /// <summary>
        /// Rebuilds the visible cheque history from moredetails.CheqStatusList, with null texts
        /// replaced by empty strings and a blank Username replaced by the user id. LoadEditAsync
        /// calls it after the row is loaded.
        /// </summary>
        private void LoadChequeHistory()
        {
            ChequeHistoryItems.Clear();
            var historyItems = (moredetails?.CheqStatusList ?? new List<statusHistory>())
                .Select(h => new statusHistory
                {
                    CheqStatus = h.CheqStatus ?? string.Empty,
                    user = h.user ?? string.Empty,
                    Username = string.IsNullOrWhiteSpace(h.Username) ? (h.user ?? string.Empty) : h.Username,
                    remark = h.remark ?? string.Empty,
                    changedate = h.changedate
                })
                .ToList();

            // A saved voucher with a status but no history list still shows one entry, dated by
            // the cheque date or, when that is null, by the voucher date.
            if (historyItems.Count == 0 && !string.IsNullOrWhiteSpace(moredetails?.CheqStatus))
            {
                historyItems.Add(new statusHistory
                {
                    CheqStatus = moredetails.CheqStatus.Trim(),
                    remark = moredetails.chqremark ?? string.Empty,
                    changedate = chqdate ?? Date
                });
            }

            // Newest first, so ChequeHistorySummary can read index 0.
            foreach (var row in historyItems.OrderByDescending(r => r.changedate))
                ChequeHistoryItems.Add(row);

            // HasChequeHistory and ChequeHistorySummary are computed, so their bindings are
            // refreshed by hand after the collection is rebuilt.
            OnPropertyChanged(nameof(HasChequeHistory));
            OnPropertyChanged(nameof(ChequeHistorySummary));
        }

        // ── Window actions (injected from code-behind) ────────────────────
        public Action? CloseWindow { get; set; }
        /// <summary>
        /// Invoked after a payee is chosen so focus moves on to the narration field.
        /// </summary>
        public Action? FocusNarration { get; set; }
        /// <summary>Receipt-mode UPI Wallet history (host view-model injects handler).</summary>
        public Action<string, double>? OpenUpiHistoryAction { get; set; }

        // ── Displayed account list (filtered by search) ───────────────────
        /// <summary>List used for the payee search — Receipt/Payment use one account group, Contra the other.</summary>
        public IEnumerable<AllAccounts> AccountListGroup => (AccountMode == "Payment" || AccountMode == "Receipt")
            ? AccountsModel._allAccList._UsersListGroupNot3
            : AccountsModel._allAccList._UsersListGroup3;

        // ── Commands ──────────────────────────────────────────────────────
        public ZendeRix.Models.IAsyncCommand SaveCommand      => new ZendeRix.Models.RelayCommandAsync(_ => SavePayment());
        /// <summary>
        /// Each read of these expression-bodied command properties builds a new command object;
        /// both save commands go through SavePayment and share its _isSaving guard.
        /// </summary>
        public ZendeRix.Models.IAsyncCommand SavePrintCommand => new ZendeRix.Models.RelayCommandAsync(_ => SavePayment(print: true));
        public System.Windows.Input.ICommand CloseCommand      => new ZendeRix.Models.RelayCommand(_ => CloseWindow?.Invoke());
        public ZendeRix.Models.IAsyncCommand AddAccountCommand => new ZendeRix.Models.RelayCommandAsync(async _ => await AddNewAccount());
        public System.Windows.Input.ICommand SelectPayeeCommand => new ZendeRix.Models.RelayCommand<AllAccounts>(SelectPayeeAccount);
        public System.Windows.Input.ICommand FocusPayeeListCommand => new ZendeRix.Models.RelayCommand(param => FocusPayeeList(param));
        public System.Windows.Input.ICommand InvoiceSelectCommand => new ZendeRix.Models.RelayCommand(_ => OpenInvoiceSelect());
        public System.Windows.Input.ICommand OpenStatusEditCommand => new ZendeRix.Models.RelayCommand(_ => OpenStatusEdit());
        public System.Windows.Input.ICommand CancelStatusEditCommand => new ZendeRix.Models.RelayCommand(_ => StatusEditPopupOpen = false);
        public System.Windows.Input.ICommand UpdateStatusFromPopupCommand => new ZendeRix.Models.RelayCommand(_ => UpdateStatusFromPopup());
        public System.Windows.Input.ICommand UpiHistoryCommand => new ZendeRix.Models.RelayCommand(_ => OpenUpiHistory());

        /// <summary>
        /// True only for an edited receipt when the user's finance access includes reconciliation
        /// history; OnIsEditChanged re-raises it.
        /// </summary>
        public bool ShowUpiHistoryButton =>
            IsEdit && AccountMode == "Receipt" &&
            PelbevanPref._accessLimit.finance.ReconsilationHistory;

        /// <summary>
        /// Seeds the popup from the current cheque. Text that does not parse as a ChequeStatus
        /// falls back to Issued, and the date is reset to now.
        /// </summary>
        private void OpenStatusEdit()
        {
            if (Enum.TryParse<ChequeStatus>(moredetails.CheqStatus, out var parsed))
                PendingCheqStatus = parsed;
            else
                PendingCheqStatus = ChequeStatus.Issued;

            StatusEditRemark = moredetails.chqremark;
            StatusEditDate = DateTime.Now;
            StatusEditPopupOpen = true;
        }
        /// <summary>
        /// Writes the popup choice into moredetails only; the history entry for it is added by
        /// SavePayment, so nothing reaches the database until a save.
        /// </summary>
        private void UpdateStatusFromPopup()
        {
            moredetails.CheqStatus = PendingCheqStatus.ToString();
            moredetails.chqremark = StatusEditRemark;
            StatusEditPopupOpen = false;
        }

        // ── Init ──────────────────────────────────────────────────────────
        private async void InitializeAsync(string editIdx)
        {
            try
            {
                // LoadPageAsync is async void and is not awaited, so the entry number may arrive
                // after the rest of initialization has run.
                LoadPageAsync();
                // Accounts must be loaded before the payment account list, the preset payee and
                // the edit row are resolved from them.
                await AccountsModel._allAccList.LoadAllAccounts();
                
                LoadPaymentAccounts();

                LoadAgentList();
                SetTaxRefLabel();
                if (string.IsNullOrEmpty(editIdx))
                {
                    if (!string.IsNullOrEmpty(_presetAccountId))
                    {
                        // Two arguments bind to the two-parameter SelectPayeeById overload, so the
                        // preset payee's invoices are loaded fresh rather than merged with saved
                        // state.
                        await SelectPayeeById(_presetAccountId, false);
                        IsPayeeSearchEnabled = false;
                        IsAddAccountEnabled  = false;
                    }
                }
                else
                {
                    // Edit mode loads the saved row; its payee lookups reuse the accounts just
                    // loaded.
                    await LoadEditAsync(editIdx);
                }
            }
            catch (Exception ex)
            {
                // A failure during initialization is only reported; the window stays open with
                // whatever was set up to that point.
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        /// <summary>Shows "VAT Ref" when TaxType is VAT, otherwise "TAX Ref".</summary>
        private void SetTaxRefLabel()
        {
            // Compares after ToLower, so 'VAT' and 'vat' both give VAT Ref.
            TaxRefLabel = PelbevanPref._govRules.TaxType.ToLower() == "vat" ? "VAT Ref" : "TAX Ref";
        }

        /// <summary>
        /// Sets captions and the voucher prefix for the mode and shows the next entry number. The
        /// editid check runs after the number arrives; because LoadEditAsync sets editid before it
        /// copies the row's entry number, an edited voucher keeps its own number whichever finishes
        /// first.
        /// </summary>
        private async void LoadPageAsync()
        {
            if (AccountMode == "Payment")
            {
                // recAcc and payename also feed the validation messages in SavePayment.
                recAcc  = "Payment Account";
                perfix  = "PMT";
                payename = "Payment To";
                // SavePayment calls GetInvoiceNo again with true and replaces this entry number
                // before inserting a new voucher.
                var invId = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.payment, false);
                if (string.IsNullOrEmpty(editid))
                    entryno = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.payment, invId);
                WindowTitle = "Payment";
            }
            else if (AccountMode == "Contra")
            {
                DiscVisBool = false;
                recAcc  = "Payment Account";
                perfix  = "CTR";
                payename = "Payment To";
                var invId = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.contra, false);
                if (string.IsNullOrEmpty(editid))
                    entryno = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.contra, invId);
                WindowTitle = "Contra";
            }
            else // Receipt
            {
                perfix   = "REC";
                recAcc   = "Receipt Account";
                var invId = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.receipt, false);
                if (string.IsNullOrEmpty(editid))
                    entryno = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.receipt, invId);
                payename = "Receipt From";
                WindowTitle = "Receipt";
            }
        }

        /// <summary>
        /// A blank staff entry with an empty id comes first so the agent combo can be left unset;
        /// when the HRM model is null only the blank entry remains.
        /// </summary>
        private void LoadAgentList()
        {
            AgentList = new ObservableCollection<StaffDb>(
                new[] { new StaffDb { id_staff_reg = "", FirstName = "" } }
                .Concat(PelbevanPref._hrmModel?.staffAgents ?? Enumerable.Empty<StaffDb>()));
        }

        /// <summary>
        /// Calls without arguments bind to the parameterless LoadPaymentAccounts further down, so
        /// this version runs only from SelectPayeeAccountInternal for Contra vouchers, where
        /// keepSavedAccount is true during edit loading.
        /// </summary>
        private void LoadPaymentAccounts(bool keepSavedAccount = false)
        {
            // Starts from the same account group that the Contra payee search uses, then narrows
            // it by method.
            IEnumerable<AllAccounts> list = AccountsModel._allAccList._UsersListGroup3;

            // In Contra, cheques drop accounts named Cash, and every other method keeps only
            // bank-like or cash-like accounts.
            if (AccountMode == "Contra")
            {
                // Contra window shows cash, transfer, cheque, and deposit-style methods.
                // Cheque must stay available independently so users can issue paper cheques from bank accounts too.
                if (IsChequeMode())
                    list = list.Where(x => !string.Equals(x?.Name?.Trim(), "Cash", StringComparison.OrdinalIgnoreCase));
                else
                    list = list.Where(x => IsBankRelatedAccount(x) || IsCashRelatedAccount(x));

                // When the Contra source is cash, list non-cash accounts first (and non-bank first when the
                // source is a bank) to make the opposite destination selection obvious (Bank ↔ Cash, Cash ↔ Bank).
                if (!string.IsNullOrEmpty(payeeID))
                {
                    // The source is looked up in the full account list, not in the filtered group.
                    var source = AccountsModel._allAccList._usersList.FirstOrDefault(x => x.id == payeeID);
                    if (source != null && IsCashRelatedAccount(source))
                    {
                        // OrderBy is stable, so accounts keep their group order within each half;
                        // for a cash source, [Cash, Main Bank] becomes [Main Bank, Cash].
                        list = list.OrderBy(x => IsCashRelatedAccount(x) ? 1 : 0);
                    }
                    else if (source != null && IsBankRelatedAccount(source))
                    {
                        // For a bank source, the non-bank accounts move to the front.
                        list = list.OrderBy(x => IsBankRelatedAccount(x) ? 1 : 0);
                    }
                }
            }
            else if (IsChequeMode())
                list = list.Where(x => !string.Equals(x?.Name?.Trim(), "Cash", StringComparison.OrdinalIgnoreCase));
            else if (AccountMode == "Receipt" && IsUpiMode())
            {
                if (AccountMode == "Receipt")
                {
                    // For a UPI receipt, the account with id -2 is added from the full list when
                    // the group lacks it, and only UPI-like or bank-like accounts remain;
                    // IsUpiRelatedAccount always accepts id -2.
                    var upiCash = AccountsModel._allAccList._usersList.FirstOrDefault(x => x.id == "-2");
                    if (upiCash != null && !list.Any(x => x.id == "-2"))
                        list = list.Append(upiCash);
                    list = list.Where(x => IsUpiRelatedAccount(x) || IsBankRelatedAccount(x));
                }
                else
                    list = list.Where(x => IsBankRelatedAccount(x));
            }
            else if (IsCashMode())
                list = list.Where(x => IsCashRelatedAccount(x));
            else if (IsBankMode() || IsETransferMode())
                list = list.Where(x => IsBankRelatedAccount(x));
            else if (IsCardMode())
                list = list.Where(x => IsCardRelatedAccount(x));
            else if (!IsOtherMode())
                list = list.Where(x => !string.Equals(x?.Name?.Trim(), "Cash", StringComparison.OrdinalIgnoreCase));

            // Captured before the list swap and checked below in case AccountCr changed while
            // PaymentAccountList was replaced.
            var previousAccountCr = AccountCr;
            var groupedList = list.ToList();
            PaymentAccountList = groupedList;

            if (!string.IsNullOrEmpty(previousAccountCr) && AccountCr != previousAccountCr &&
                groupedList.Any(x => x.id == previousAccountCr))
            {
                // Re-assigning the same ledger id keeps the payment-method combo in sync after ItemsSource swap.
                AccountCr = previousAccountCr;
            }

            // A Contra voucher needs a destination different from the payee. Unless an edit load
            // asked to keep a saved account that is still listed, an account that equals the
            // payee, is empty, is '0' or is not listed is replaced by the first listed account
            // other than the payee, then the first account, then '0'. For payee 5 and list [5, 7],
            // this gives 7.
            if (AccountMode == "Contra" && !string.IsNullOrEmpty(payeeID))
            {
                if (!(keepSavedAccount && !string.IsNullOrEmpty(AccountCr) && groupedList.Any(x => x.id == AccountCr)) &&
                    (AccountCr == payeeID || string.IsNullOrEmpty(AccountCr) || AccountCr == "0" || !PaymentAccountList.Any(x => x.id == AccountCr)))
                {
                    var firstDifferent = PaymentAccountList.FirstOrDefault(x => x.id != payeeID)?.id;
                    AccountCr = firstDifferent ?? PaymentAccountList.FirstOrDefault()?.id ?? "0";
                    return;
                }
            }
            else
            {
                // Normal (Receipt/Payment): auto-pick the first valid ledger when none is chosen.
                if (string.IsNullOrEmpty(AccountCr) && PaymentAccountList.Any())
                    AccountCr = PaymentAccountList.First().id;
                // A previous choice that the new method filters out becomes '0'; '0' itself is
                // left alone, because the auto-pick above only fills an empty choice.
                if (!string.IsNullOrEmpty(AccountCr) && AccountCr != "0" &&
                         !PaymentAccountList.Any(x => x.id == AccountCr))
                    AccountCr = "0";
            }
        }

        /// <summary>
        /// These static mode tests trim, treat null as empty and compare case-insensitively; the
        /// instance versions below apply them to ccc.
        /// </summary>
        private static bool IsChequeMode(string mode)
        {
            mode = (mode ?? string.Empty).Trim();
            return mode.Equals("Cheque", StringComparison.OrdinalIgnoreCase)
                || mode.Equals("Cheque Payment", StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsUpiMode(string mode)
        {
            mode = (mode ?? string.Empty).Trim();
            return mode.Equals("UPI", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCashMode(string mode)
        {
            mode = (mode ?? string.Empty).Trim();
            return mode.Equals("Cash", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts the same two values as IsETransferMode, so either test covers both Bank and
        /// E-Transfer.
        /// </summary>
        private static bool IsBankMode(string mode)
        {
            mode = (mode ?? string.Empty).Trim();
            return mode.Equals("Bank", StringComparison.OrdinalIgnoreCase)
                || mode.Equals("E-Transfer", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsETransferMode(string mode)
        {
            mode = (mode ?? string.Empty).Trim();
            return mode.Equals("E-Transfer", StringComparison.OrdinalIgnoreCase)
                || mode.Equals("Bank", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCardMode(string mode)
        {
            mode = (mode ?? string.Empty).Trim();
            return mode.Equals("Card", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOtherMode(string mode)
        {
            mode = (mode ?? string.Empty).Trim();
            return mode.Equals("Other", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsChequeMode()
        {
            return IsChequeMode(ccc);
        }

        private bool IsUpiMode()
        {
            return IsUpiMode(ccc);
        }

        private bool IsCashMode()
        {
            return IsCashMode(ccc);
        }

        private bool IsBankMode()
        {
            return IsBankMode(ccc);
        }

        private bool IsETransferMode()
        {
            return IsETransferMode(ccc);
        }

        private bool IsCardMode()
        {
            return IsCardMode(ccc);
        }

        private bool IsOtherMode()
        {
            return IsOtherMode(ccc);
        }

        /// <summary>
        /// Rebuilds the list for the method already in ccc, through the parameterless overload.
        /// </summary>
        public void RefreshPaymentAccountsForCurrentMethod()
        {
            LoadPaymentAccounts();
        }

        /// <summary>
        /// In effect true when SubGroup contains 'Cash' or 'Client Trust Account', or when Group,
        /// MainHead or Name contains 'Cash', each as a case-insensitive substring; a sub-group
        /// 'Petty Cash' and a name 'Cash Counter' both qualify.
        /// </summary>
        private static bool IsCashRelatedAccount(AllAccounts account)
        {
            if (account == null) return false;

            var subGroup = (account.SubGroup ?? string.Empty).Trim();
            var name = (account.Name ?? string.Empty).Trim();
            var group = (account.Group ?? string.Empty).Trim();
            var mainHead = (account.MainHead ?? string.Empty).Trim();
            var accType = account.AccType;

            if (subGroup.Contains("Cash and Cash Equivalents", StringComparison.OrdinalIgnoreCase) ||
                subGroup.Contains("Cash on Hand", StringComparison.OrdinalIgnoreCase) ||
                subGroup.Contains("Client Trust Account", StringComparison.OrdinalIgnoreCase) ||
                subGroup.Contains("Cash", StringComparison.OrdinalIgnoreCase) ||
                subGroup.Contains("Petty Cash", StringComparison.OrdinalIgnoreCase))
                return true;

            if (group.Contains("Cash", StringComparison.OrdinalIgnoreCase) ||
                mainHead.Contains("Cash", StringComparison.OrdinalIgnoreCase))
                return true;

            if (name.Contains("Cash", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("Petty Cash", StringComparison.OrdinalIgnoreCase))
                return true;

            if (accType == AccountTypes.Account)
            {
                var nameLooksCash = name.Contains("Cash", StringComparison.OrdinalIgnoreCase);
                var subGroupLooksCash = subGroup.Contains("Cash", StringComparison.OrdinalIgnoreCase);
                if (nameLooksCash || subGroupLooksCash)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// In effect true when SubGroupID is '21', Name contains 'Bank', or SubGroup contains Bank,
        /// Current, Savings, EFT, Electronic or Transfer as a case-insensitive substring; a
        /// sub-group such as 'Current Liabilities' therefore also counts.
        /// </summary>
        private static bool IsBankRelatedAccount(AllAccounts account)
        {
            if (account == null) return false;

            var subGroupId = (account.SubGroupID ?? string.Empty).Trim();
            var subGroup = (account.SubGroup ?? string.Empty).Trim();
            var name = (account.Name ?? string.Empty).Trim();

            return subGroupId == "21" ||
                   subGroup.Contains("Bank", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("Bank", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Bank Account", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Banking", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Banking Account", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Current Account", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Savings Account", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Current", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Savings", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("EFT", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Electronic", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Transfer", StringComparison.OrdinalIgnoreCase) ||
                   (name.Contains("Bank", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// UPI-like when SubGroup or Name contains 'UPI' in any case, or when the id is -2.
        /// </summary>
        private static bool IsUpiRelatedAccount(AllAccounts account)
        {
            if (account == null) return false;
            var subGroup = (account.SubGroup ?? string.Empty).Trim();
            var name = (account.Name ?? string.Empty).Trim();
            return subGroup.Contains("UPI", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("UPI", StringComparison.OrdinalIgnoreCase) ||
                   account.id == "-2";
        }

        /// <summary>
        /// In effect true when SubGroup or Name contains 'Card' in any case.
        /// </summary>
        private static bool IsCardRelatedAccount(AllAccounts account)
        {
            if (account == null) return false;

            var subGroup = (account.SubGroup ?? string.Empty).Trim();
            var name = (account.Name ?? string.Empty).Trim();

            return subGroup.Contains("Card", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("Card", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Credit Card", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("Credit Card", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("Debit Card", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when SubGroup or Name contains 'Cheque' in any case.
        /// </summary>
        private static bool IsChequeRelatedAccount(AllAccounts account)
        {
            if (account == null) return false;

            var subGroup = (account.SubGroup ?? string.Empty).Trim();
            var name = (account.Name ?? string.Empty).Trim();
            return subGroup.Contains("Cheque", StringComparison.OrdinalIgnoreCase) ||
                   subGroup.Contains("Cheque Account", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("Cheque", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Called by the view when the method changes. A null method becomes empty, which matches
        /// none of the method tests, so only accounts named Cash are dropped.
        /// </summary>
        public void RefreshPaymentAccountsForMethod(string paymentMethod)
        {
            ccc = paymentMethod ?? string.Empty;
            LoadPaymentAccounts();
        }

        /// <summary>
        /// The change is raised by the string name CostCenterList, so bindings re-read the cost
        /// centre list just loaded.
        /// </summary>
        private void LoadCostCentre()
        {
            PelbevanPref._CostCentreList.LoadCostCentre(false);
            OnPropertyChanged("CostCenterList");   // re-evaluate bindings
        }

        // ── Search filter ─────────────────────────────────────────────────
        partial void OnSearchKeyChanged(string value) => FilterAccountList();

        /// <summary>
        /// A blank search hides the popup and clears the results. Otherwise Name and Address are
        /// matched case-insensitively, MobNo is matched as typed, and the first 150 matches are
        /// kept; for example, 'met' finds 'Metro Stores'.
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
            var filtered = AccountListGroup
                .Where(x => x.Name.ToLower().Contains(key) ||
                            x.MobNo.Contains(key) ||
                            x.Address.ToLower().Contains(key))
                .Take(150)
                .ToList();

            FilterAccount = filtered;
            ShowAccountSearchPopup = filtered.Any();
        }

        /// <summary>
        /// Works on any list control through reflection. It does nothing for null, otherwise calls
        /// the control's Focus method, then selects the first item only when Items.Count is an int
        /// above zero.
        /// </summary>
        private void FocusPayeeList(object? listBox)
        {
            if (listBox is null) return;

            var listType = listBox.GetType();
            listType.GetMethod("Focus")?.Invoke(listBox, null);

            var items = listType.GetProperty("Items")?.GetValue(listBox);
            if (items is null) return;

            var count = items.GetType().GetProperty("Count")?.GetValue(items);
            if (count is int syncCount && syncCount > 0)
            {
                listType.GetProperty("SelectedIndex")?.SetValue(listBox, 0);
            }
        }

        // ── Select payee by ID (for preset account) ───────────────────────
        private async Task SelectPayeeById(string accid, bool ReloadAccounts = true, bool skipInvoiceLoad = false)
        {
            // Three-parameter overload, reached only through the named skipInvoiceLoad argument in
            // LoadEditAsync. skipInvoiceLoad is passed on as isInitialEditLoad, so invoices still
            // load but are merged with the saved selection, and a Contra edit keeps its saved
            // account.
            if (ReloadAccounts)
                await AccountsModel._allAccList.LoadAllAccounts();

            // An id missing from the account list leaves the payee unchanged.
            var acc = AccountsModel._allAccList._usersList.FirstOrDefault(x => x.id == accid);
            if (acc != null)
                SelectPayeeAccountInternal(acc, skipInvoiceLoad);
        }

        // ── Select payee from search list ─────────────────────────────────
        private void SelectPayeeAccount(AllAccounts row) => SelectPayeeAccountInternal(row);

        /// <summary>
        /// async void: the caller's await does not wait for the balance refresh or the invoice load
        /// below, so code after SelectPayeeById can run before they finish.
        /// </summary>
        private async void SelectPayeeAccountInternal(AllAccounts row, bool isInitialEditLoad = false)
        {
            if (row == null) return;
            PayeeDetails?.Dispose();
            payeeID    = row.id;
            // Setting SearchKey re-runs the filter, which can reopen the popup for this same name;
            // the popup is closed after it, so this order has to stay.
            SearchKey  = row.Name;
            ShowAccountSearchPopup = false;

            FocusNarration?.Invoke();

            if (PayeeDetails != null)
            {
                PayeeDetails.PayeeName    = row.Name;
                PayeeDetails.mobile       = row.MobNo;
                PayeeDetails.Description  = row.Address;
                PayeeDetails.tax          = row.TaxNo;

                // IsBalLoading stays true while the balance is fetched; SavePayment reads it to
                // decide whether to fetch the balance itself.
                PayeeDetails.IsBalLoading = true;
                var bal = await PelbeVanAccountBalanceHelper.RefreshAndGetCachedBalanceAsync(payeeID);
                PayeeDetails.accbalance   = bal;
                PayeeDetails.IsBalLoading = false;
            }

            // The Contra list depends on the payee, which it orders by and excludes, so it is
            // rebuilt after each payee change.
            if (AccountMode == "Contra")
                LoadPaymentAccounts(keepSavedAccount: isInitialEditLoad);

            // mergeOldState is true only for the selection made while loading an edit, so a later
            // payee change starts from an empty invoice selection.
            await LoadInvoicesAsync(mergeOldState: isInitialEditLoad);
        }

        /// <summary>Safely read a columnName from a MySQL reader and normalise it
        /// to "dd-MM-yyyy" string, handling DATE, DATETIME, VARCHAR, and NULL.</summary>
        private static string SafeGetDateString(MySqlDataReader r, string columnName)
        {
            // Any error, including a missing column, gives an empty string. A text value is parsed
            // with DateTime.TryParse under the current culture and returned unchanged if that
            // fails.
            try
            {
                int ord = r.GetOrdinal(columnName);
                if (r.IsDBNull(ord)) return string.Empty;

                var raw = r.GetValue(ord); // returns object; could be DateTime or string
                if (raw is DateTime dt)               return dt.ToString("dd-MM-yyyy");
                if (DateTime.TryParse(raw?.ToString(), out var parsed))
                    return parsed.ToString("dd-MM-yyyy");
                return raw?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Rebuilds moredetails.creditInvModel.Data for the payee: Sales invoices for Receipt,
        /// Purchases for Payment, and nothing for Contra or when no payee is set. With
        /// mergeOldState, ticks and paid amounts from the existing data and the saved invoice
        /// numbers are carried over.
        /// </summary>
        private async Task LoadInvoicesAsync(bool mergeOldState = false)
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

            var oldState = mergeOldState
                ? moredetails.creditInvModel.Data.ToList()
                : new List<CreditInvoices>();

            // Saved invoice numbers come from moredetails.InvoiceNo, or else from Reference;
            // 'INV-1, INV-2' splits into INV-1 and INV-2 after trimming and dropping blanks.
            var savedInvoiceSource = !string.IsNullOrEmpty(moredetails.InvoiceNo) ? moredetails.InvoiceNo : Reference;
            var savedInvoiceNos = mergeOldState && !string.IsNullOrEmpty(savedInvoiceSource)
                ? savedInvoiceSource
                    .Split(',')
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrEmpty(x))
                    .ToList()
                : new List<string>();

            // BillNo is kept so it can be restored if the merged selection yields no bill numbers.
            var previousBillNo = moredetails.BillNo;
            moredetails.InvoiceNo = string.Empty;
            moredetails.InvoiceDate = string.Empty;
            moredetails.creditInvModel.Data.Clear();

            // Returns with the grid, InvoiceNo and InvoiceDate already cleared, while BillNo keeps
            // its value.
            if (string.IsNullOrEmpty(sql))
                return;

            // Dates go through SafeGetDateString, so DATE, DATETIME, text and NULL values all
            // become dd-MM-yyyy or empty.
            await foreach (var row in MySQLStreamAsync(sql, r => new CreditInvoiceRow
            {
                Chk        = Convert.ToBoolean(r["chk"]),
                Date       = SafeGetDateString(r, "Date"),
                BillNo     = r.IsDBNull("BillNo") ? string.Empty : r.GetString("BillNo"),
                InvoiceNo  = r["InvoiceNo"]?.ToString() ?? string.Empty,
                GTotal     = ZendeRixHelper.ToDouble(r["GTotal"]?.ToString() ?? "0"),
            }))
            {
                var oldInv = oldState.FirstOrDefault(x => x.InvoiceNo == row.InvoiceNo);
                // A row is ticked only when the old data ticked it or its number is in the saved
                // list.
                bool isChecked = oldInv?.chk == true || savedInvoiceNos.Contains(row.InvoiceNo);
                double oldPaid = oldInv?.chk == true ? oldInv.PaidAmnt : 0.0;
                // When Reference holds a comma-separated list, the old paid amount is not added
                // back. A query total of 300 with an old payment of 200 gives GTotal 500 for a
                // single reference, but 300 when Reference is 'INV-1,INV-2'.
                bool showOldCredit = !string.IsNullOrEmpty(Reference) && Reference.Contains(",");

                var inv = new CreditInvoices
                {
                    Date       = row.Date,
                    InvoiceNo  = row.InvoiceNo,
                    BillNo     = row.BillNo,
                    GTotal     = row.GTotal + (showOldCredit ? 0 : oldPaid),
                    chk        = isChecked
                };
                if (oldPaid > 0) inv.PaidAmnt = oldPaid;
                moredetails.creditInvModel.Data.Add(inv);
            }

            // Ticked invoices that the query no longer returns are kept with their old totals and
            // paid amounts.
            foreach (var oldInv in oldState.Where(x => x.chk))
            {
                if (!moredetails.creditInvModel.Data.Any(x => x.InvoiceNo == oldInv.InvoiceNo))
                {
                    var inv = new CreditInvoices
                    {
                        Date = oldInv.Date,
                        InvoiceNo = oldInv.InvoiceNo,
                        BillNo = oldInv.BillNo,
                        GTotal = oldInv.GTotal,
                        chk = true
                    };
                    if (oldInv.PaidAmnt > 0)
                        inv.PaidAmnt = oldInv.PaidAmnt;

                    moredetails.creditInvModel.Data.Add(inv);
                }
            }

            // Saved numbers that are still missing are added ticked, with a zero total and no date
            // or bill number, so the selection survives even when neither source had them.
            foreach (var invNo in savedInvoiceNos)
            {
                if (!moredetails.creditInvModel.Data.Any(x => x.InvoiceNo == invNo))
                {
                    moredetails.creditInvModel.Data.Add(new CreditInvoices
                    {
                        Date = string.Empty,
                        InvoiceNo = invNo,
                        BillNo = string.Empty,
                        GTotal = 0,
                        chk = true
                    });
                }
            }

            // Rewrites InvoiceNo, InvoiceDate and BillNo from the ticks.
            SyncSelectedInvoiceFields();

            if (mergeOldState && string.IsNullOrEmpty(moredetails.BillNo) && !string.IsNullOrEmpty(previousBillNo))
                moredetails.BillNo = previousBillNo;
        }

        /// <summary>
        /// Joins the ticked invoices into moredetails. InvoiceNo and BillNo skip blank values,
        /// while InvoiceDate keeps an empty slot for a blank date, so it has one entry per ticked
        /// invoice. With nothing ticked, all three are cleared.
        /// </summary>
        private void SyncSelectedInvoiceFields()
        {
            var selected = moredetails?.creditInvModel?.Data?
                .Where(x => x.chk)
                .ToList() ?? new List<CreditInvoices>();

            if (selected.Count == 0)
            {
                moredetails.InvoiceNo = string.Empty;
                moredetails.InvoiceDate = string.Empty;
                moredetails.BillNo = string.Empty;
                return;
            }

            moredetails.InvoiceNo = string.Join(",",
                selected.Select(x => x.InvoiceNo).Where(x => !string.IsNullOrWhiteSpace(x)));
            moredetails.InvoiceDate = string.Join(",",
                selected.Select(x => x.Date ?? string.Empty));
            moredetails.BillNo = string.Join(",",
                selected.Select(x => x.BillNo).Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        // ── Load for edit ─────────────────────────────────────────────────
        private async Task LoadEditAsync(string editIdx)
        {
            // editid and IsEdit are set before the row is read; LoadPageAsync relies on editid to
            // leave the entry number alone.
            editid   = editIdx;
            IsEdit   = true;

            // The loop handles at most one row, because every path through its body ends in break
            // or return.
            await foreach (var row in MySQLStreamAsync($"SELECT * FROM `acctransaction` WHERE `id`='{PelbeVanDb.MEs(editIdx)}'",
                r => new Acctransaction
                {
                    Id             = r.IsDBNull("id")             ? null : r.GetInt32("id"),
                    Date           = r.IsDBNull("date")           ? null : r.GetDateTime("date"),
                    Reference      = r.IsDBNull("Reference")      ? string.Empty : r.GetString("Reference"),
                    AccountCr      = r.IsDBNull("AccountCr")      ? string.Empty : r.GetString("AccountCr"),
                    AccountDr      = r.IsDBNull("AccountDr")      ? string.Empty : r.GetString("AccountDr"),
                    Particular     = r.IsDBNull("Particular")     ? string.Empty : r.GetString("Particular"),
                    Type           = r.IsDBNull("Type")           ? string.Empty : r.GetString("Type"),
                    Amount         = r.IsDBNull("Amount")         ? null : r.GetDouble("Amount"),
                    Ref            = r.IsDBNull("ref")            ? string.Empty : r.GetString("ref"),
                    Location       = r.IsDBNull("location")       ? string.Empty : r.GetString("location"),
                    Ccc            = r.IsDBNull("ccc")            ? string.Empty : r.GetString("ccc"),
                    Chqdate        = r.IsDBNull("chqdate") ? null : r.GetDateTime("chqdate"),
                    PelbevanRef       = r.IsDBNull("PelbevanRef")       ? string.Empty : r.GetString("PelbevanRef"),
                    Perfix         = r.IsDBNull("perfix")         ? string.Empty : r.GetString("perfix"),
                    Moredetails    = ZendeRixHelper.TryDeserialize<AccTransMoreDetails>(r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")),
                    Entryno        = r.IsDBNull("entryno") ? null : r.GetString("entryno")
                }))
            {
                if(row.Moredetails != null)
                {
                    // The form works on a ShallowCopy of the stored details.
                    moredetails = row.Moredetails.ShallowCopy();
                    if(!string.IsNullOrEmpty(moredetails.closing))
                    {
                        // A voucher with a closing value asks before editing. No disposes the
                        // details, clears editid and TempVoucherId, and returns before any field
                        // of the row is copied into the form.
                        var red = await MessageBox2.GetService().ShowMD("This " + AccountMode + " is already closed on " + moredetails.closing + " on counter.\nAre you sure want to edit?", AccountMode + " already closed", MessageBoxButton.YesNo);
                        if (red == MessageBoxResult.No) { moredetails.Dispose(); editid = ""; TempVoucherId = ""; return; }
                    }
                    if(!string.IsNullOrEmpty(moredetails.BankDate))
                    {
                        // Reconciliation is cleared in memory only; the change reaches the
                        // database when the voucher is saved.
                        await MessageBox2.GetService().ShowMD("This transaction was reconciled on " + moredetails.BankDate + ". Bank reconciliation will be removed.", "Bank Reconciliation", MessageBoxButton.OK);
                        moredetails.BankDate = "";
                    }
                }
                // Round-tripping through a yyyy-MM-dd string drops the time of day; a null date
                // becomes now.
                Date = row.Date.HasValue ? DateTime.Parse(row.Date.Value.ToString("yyyy-MM-dd")) : DateTime.Now;
                Particular   = row.Particular  ?? string.Empty;
                Reference    = row.Reference   ?? string.Empty;
                location     = row.Location    ?? string.Empty;
                ccc          = row.Ccc         ?? string.Empty;
                // Runs after ccc is set and before AccountCr is assigned below, so the list
                // matches the saved method and the saved account then replaces any auto-pick.
                LoadPaymentAccounts();
                refnumber    = row.Ref         ?? string.Empty;
                chqdate      = row.Chqdate.HasValue ? DateTime.Parse(row.Chqdate.Value.ToString("yyyy-MM-dd")) : DateTime.Now;
                Amount       = row.Amount ?? 0;
                entryno      = row.Entryno     ?? string.Empty;
                perfix       = row.Perfix      ?? string.Empty;

                // Receipt stores the payee in AccountDr and the receipt account in AccountCr;
                // Payment and Contra store them the other way round. Either way, the form's
                // AccountCr holds the voucher's own account and payeeID holds the party.
                if (AccountMode == "Receipt")
                {
                    AccountCr = row.AccountCr ?? string.Empty;
                    await SelectPayeeById(row.AccountDr ?? string.Empty, false, skipInvoiceLoad: true);
                    // PrevAmount records this voucher's effect, added for receipts and subtracted
                    // otherwise, so SavePayment can back it out of the cached balance when
                    // printing. A cached 1000 with a saved receipt of 500 prints an old balance of
                    // 1500 and a new one of 1000.
                    PrevAmount += Amount;
                }
                else
                {
                    AccountCr = row.AccountDr ?? string.Empty;
                    await SelectPayeeById(row.AccountCr ?? string.Empty, false, skipInvoiceLoad: true);
                    PrevAmount -= Amount;
                }
                // The form's reference becomes the saved invoice numbers, or the bill numbers when
                // Reference is empty.
                if (!string.IsNullOrEmpty(moredetails.InvoiceNo))
                    Reference = moredetails.InvoiceNo;
                else if (string.IsNullOrEmpty(Reference) && !string.IsNullOrEmpty(moredetails.BillNo))
                    Reference = moredetails.BillNo;
                // Without invoice or bill numbers, the reference and amount stay editable.
                if (string.IsNullOrEmpty(moredetails.InvoiceNo) && string.IsNullOrEmpty(moredetails.BillNo))
                    break;
                ReferenceEnabled = false;
                AmountReadOnly = true;
                break;
            }

            // History is built after the loop, so it also runs after a break.
            LoadChequeHistory();
            // With no discount, the journal reference is cleared, so SavePayment creates a fresh
            // one if a discount is added later.
            if (moredetails.Disc == 0)
                moredetails.journalRef = "";
            TempVoucherId = editIdx;
        }

        // ── Add new account ───────────────────────────────────────────────
        private async Task AddNewAccount()
        {
            // After the add-account dialog, finance accounts and the full account list are
            // refreshed and the current search is re-run, so a new account can appear in the
            // popup.
            await PelbeVanHelper2.GetService().OpenAccountAddAsync("", "", "");
            await AccountsModel._financeAccounts.LastUpdated();
            await AccountsModel._allAccList.LoadAllAccounts();
            FilterAccountList();
        }

        // ── Invoice select ────────────────────────────────────────────────
        private void OpenInvoiceSelect()
        {
            // Lets the user tick invoices in creditInvModel; afterwards the totals are recomputed
            // and the invoice fields synced.
            PelbeVanMainHelper2.GetService().LoadInvoiceSelect(moredetails.creditInvModel);
            if(moredetails.creditInvModel == null || !moredetails.creditInvModel.Data.Any()) return;
            moredetails.creditInvModel.CalcSum();
            SyncSelectedInvoiceFields();

            // A positive paid total sets the amount and reference and locks both; otherwise the
            // form returns to free entry with amount 0. SavePayment writes its own PelbevanRef
            // column value from PaidTotal, not from this property.
            if (moredetails.creditInvModel.PaidTotal > 0)
            {
                Amount = moredetails.creditInvModel.PaidTotal;
                Reference = moredetails.InvoiceNo;
                ReferenceEnabled = false;
                AmountReadOnly = true;
                PelbevanRef = "InvCredit";
            }
            else
            {
                Reference = string.Empty;
                ReferenceEnabled = true;
                AmountReadOnly = false;
                Amount = 0;
                PelbevanRef = string.Empty;
            }
        }
        private void OpenUpiHistory()
        {
            // Needs an entry number; the host receives it together with the current amount.
            if (string.IsNullOrEmpty(entryno)) return;
            OpenUpiHistoryAction?.Invoke(entryno, Amount);
        }
        /// <summary>
        /// Adds one Created or Edited entry to moredetails.EditHistory before it is serialized. The
        /// user id comes from moredetails.user, which SavePayment has just set to the logged-in
        /// user, and is shown by staff name when one is found. The account shows its list name,
        /// 'Cash' for id '0', or the raw id.
        /// </summary>
        private void AppendVoucherEditHistory(bool isNew, string voucherNo, double amount, string partyName)
        {
            moredetails.EditHistory ??= new List<voucherEditHistory>();
            var userId = moredetails.user ?? PelbevanPref._runtime.LoginData.userId;
            var userName = HrmStatic._staffLoginList.staffLogins
                               .FirstOrDefault(x => x.Id == userId)?.StaffName
                           ?? PelbevanPref._runtime.LoginData.staff_name
                           ?? userId;
            var account = PaymentAccountList?.FirstOrDefault(x => x.id == AccountCr)?.Name
                          ?? (AccountCr == "0" ? "Cash" : AccountCr)
                          ?? string.Empty;
            moredetails.EditHistory.Add(new voucherEditHistory
            {
                Action = isNew ? "Created" : "Edited",
                user = userId,
                Username = userName,
                changedate = DateTime.Now,
                Amount = amount,
                Party = partyName ?? string.Empty,
                Account = account,
                Method = ccc ?? string.Empty,
                Narration = Particular ?? string.Empty,
                VoucherNo = voucherNo ?? string.Empty
            });
        }
        /// <summary>
        /// Opens the cost centre editor with a new record and reloads the list afterwards.
        /// </summary>
        private void OpenCostCentre()
        {
            var costCentre = new Costcentre();
            PelbeVanMainHelper2.GetService().OpenCostCenter(costCentre);
            LoadCostCentre();
        }

        // ── Save ──────────────────────────────────────────────────────────
        private async Task SavePayment(bool print = false)
        {
            // The guard is checked and set before the first await, so a second click during a save
            // returns immediately.
            if (_isSaving) return;
            _isSaving = true;
            try
            {
                // Checks run in order: date, amount, payee, account, method. The first failure
                // shows a notice and stops. Only zero is rejected for the amount.
                if (Date == default)
                {
                    MessageBox2.GetService().Alert("Voucher date is mandatory", "", MessageType.Notification);
                    _isSaving = false;
                    return;
                }
                if (Amount == 0)
                {
                    MessageBox2.GetService().Alert(AccountMode + " Amount is mandatory", "", MessageType.Notification);
                    _isSaving = false;
                    return;
                }
                if (string.IsNullOrEmpty(payeeID))
                {
                    MessageBox2.GetService().Alert(payename + " is mandatory", "", MessageType.Notification);
                    _isSaving = false;
                    return;
                }
                if (string.IsNullOrEmpty(AccountCr))
                {
                    MessageBox2.GetService().Alert(recAcc + " is mandatory", "", MessageType.Notification);
                    _isSaving = false;
                    return;
                }
                if (string.IsNullOrEmpty(ccc))
                {
                    MessageBox2.GetService().Alert("Transaction Method is mandatory", "", MessageType.Notification);
                    _isSaving = false;
                    return;
                }

                // Snapshot of the form values; text values pass through PelbeVanDb.MEs before they
                // are placed into SQL.
                var tempQ    = "";
                var id       = payeeID;
                var CrAcId   = AccountCr;
                var refr     = PelbeVanDb.MEs(Reference);
                var part     = PelbeVanDb.MEs(Particular);
                var amntt    = Amount;
                var Locatn   = PelbeVanDb.MEs(location);
                // Amnt is the discount, used only for the journal rows, not the voucher amount.
                var Amnt     = moredetails.Disc;
                var Subjct   = PelbeVanDb.MEs(perfix);
                var payname  = PayeeDetails.PayeeName;

                // ── Resolve entry number ──────────────────────────────────
                if (string.IsNullOrEmpty(editid))
                {
                    // A new voucher fetches its entry number now, replacing the one shown on the
                    // form; an edit keeps its own.
                    var mode = AccountMode == "Payment" ? VoucherRefMode.payment
                             : AccountMode == "Contra"  ? VoucherRefMode.contra
                             : VoucherRefMode.receipt;
                    var invoiceNo = await ZendeRixHelper.GetInvoiceNo(mode, true);
                    entryno = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(mode, invoiceNo);
                }
                var enty     = entryno;
                // An empty string is written when chqdate is null; all dates are sent as
                // yyyy-MM-dd text.
                var _chqDate = chqdate != null ? chqdate.Value.ToString("yyyy-MM-dd") : "";
                var _date    = Date.ToString("yyyy-MM-dd");
                var RefNo    = PelbeVanDb.MEs(refnumber);
                // moredetails.user is overwritten with the current login on every save, so the
                // history entries below carry the user who saved.
                moredetails.user = PelbevanPref._runtime.LoginData.userId;
                moredetails.from = "finance";
                // An exact, case-sensitive match on 'Cheque', unlike IsChequeMode; other methods
                // clear the cheque fields.
                if (ccc == "Cheque")
                {
                    // Always append a new history entry on save (every entry is a new action)
                    moredetails.CheqStatusList.Add(new statusHistory
                    {
                        CheqStatus = moredetails.CheqStatus,
                        user       = moredetails.user,
                        Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == moredetails.user)?.StaffName ?? moredetails.user,
                        remark     = moredetails.chqremark,
                        changedate = DateTime.Parse(StatusEditDate.ToString("yyyy-MM-dd"))
                    });
                }
                else
                {
                    moredetails.CheqStatus = "";
                    moredetails.chqremark = "";
                    moredetails.ChequeNumb = "";
                }

                // Discount / Journal voucher ref — only generated when Disc != 0
                var tempJRVal   = "";
                var hasDiscount = moredetails.Disc != 0;

                // Discount rows need a journal voucher number. New vouchers, and edits without
                // one, get a fresh number, and a blank result stops the save without a message;
                // other edits reuse the stored journalRef, even when the discount is now zero.
                if (hasDiscount && (string.IsNullOrEmpty(editid) || string.IsNullOrEmpty(moredetails.journalRef)))
                {
                    var jrvValue = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.journal, true);
                    if (string.IsNullOrWhiteSpace(jrvValue))
                    {
                        _isSaving = false;
                        return;
                    }
                    tempJRVal = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.journal, jrvValue);
                    moredetails.journalRef = tempJRVal;
                }
                else if (!string.IsNullOrEmpty(editid))
                {
                    tempJRVal = moredetails.journalRef;
                }

                // Runs before serialization, so the history entry is stored with this save.
                AppendVoucherEditHistory(string.IsNullOrEmpty(editid), enty, amntt, payname);

                // Journal row only when this voucher has a discount
                var jrID        = !string.IsNullOrEmpty(editid) && !string.IsNullOrEmpty(moredetails.journalRef) && !string.IsNullOrEmpty(tempJRVal);
                // jrID marks an edit whose existing journal rows are deleted and their balance
                // effect reversed. An edit that drops a discount of 50 still has jrID true, so the
                // old rows are deleted and none are inserted.
                var tempJRQry   = "";

                // Invoice fields are synced from the ticks before the reference is chosen, so the
                // saved reference lists the ticked invoice numbers when there are any.
                SyncSelectedInvoiceFields();
                var savedRefNo = !string.IsNullOrEmpty(moredetails.InvoiceNo)
                    ? moredetails.InvoiceNo
                    : Reference;
                refr = PelbeVanDb.MEs(savedRefNo);

                // Serialized once, after every change to moredetails above; the same JSON goes
                // into the voucher row and the journal rows.
                var moredetailsJson = JsonConvert.SerializeObject(moredetails, ZendeRixHelper.JsonSettings);

                // Old ledger lines are read before any write so their effect can be subtracted
                // from cached balances afterwards; a new voucher has none.
                List<PelbeVanAccountBalanceHelper.AccTranLineMeta> oldAcctranMeta = string.IsNullOrEmpty(editid)
                    ? new List<PelbeVanAccountBalanceHelper.AccTranLineMeta>()
                    : await PelbeVanAccountBalanceHelper.FetchAcctransactionLineByIdAsync(editid);

                // Old journal lines are read only when they are about to be deleted.
                List<(string Jvno, double OldDebit, double OldCredit, DateTime OldDate)> oldJournalMeta =
                    jrID
                        ? await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(tempJRVal)
                        : new List<(string Jvno, double OldDebit, double OldCredit, DateTime OldDate)>();

                // Set only when the main insert or update reports success. The value is the
                // payee's balance change for the printed balance: minus the amount for receipts,
                // plus the amount for payments and contras.
                double drBalanceDelta = 0;
                bool drBalanceDeltaKnown = false;

                var accId   = PelbeVanDb.MEs(id);
                var crAccId = PelbeVanDb.MEs(CrAcId);
                var entyNo  = PelbeVanDb.MEs(enty);
                var jrVal   = PelbeVanDb.MEs(tempJRVal);
                var method  = PelbeVanDb.MEs(ccc);
                var editId  = PelbeVanDb.MEs(editid);
                var accMode = PelbeVanDb.MEs(AccountMode);

                if (AccountMode == "Receipt")
                {
                    // Deleting the old journal rows and inserting the discount rows run in the
                    // same SQL batch as the voucher write.
                    if (jrID) tempJRQry = $"DELETE FROM `journal` WHERE (`jvno` = '{jrVal}'); ";
                    // Receipt discount: the payee is credited and the row with ParticulerId -8 is
                    // debited by the same amount.
                    if (hasDiscount)
                        tempJRQry += $"INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`,`moredetails`) VALUES " +
                                     $"('','{_date} ', '0', '{Amnt}', '{RefNo}', '{PelbeVanDb.MEs(payname)}', 'REC-{entyNo} Discount Allowed','{jrVal}','{accId}','','{PelbeVanDb.MEs(moredetailsJson)}'); " +
                                     $"INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`,`moredetails`) VALUES " +
                                     $"('','{_date}', '{Amnt}', '0', '{RefNo}', 'Discount Allowed', 'REC-{entyNo} Discount Allowed','{jrVal}','-8','','{PelbeVanDb.MEs(moredetailsJson)}');";

                    if (editid == "")
                    {
                        // PelbevanRef is stored as CreditInvoice only when the ticked invoices
                        // carry a paid total.
                        var CR = (moredetails.creditInvModel.PaidTotal > 0) ? "CreditInvoice" : "";
                        if (await MySQLWorkAsync($"INSERT INTO `acctransaction`(`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `location`, `ccc`, `chqdate`,`ref`,`entryno`,`perfix`,`PelbevanRef`,`moredetails`) VALUES " +
                                              $" ('{_date}','{refr}', '{crAccId}','{accId}','{part}','{accMode}','{amntt}','{Locatn}','{method}','{_chqDate}','{RefNo}','{entyNo}','{Subjct}','{CR}','{PelbeVanDb.MEs(moredetailsJson)}'); {tempJRQry}"))
                        {
                            // Print query for a new receipt, found again by reference, date, entry
                            // number and type; the two placeholder columns are filled in later.
                            tempQ = $"select a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{AcctransactionBalMarker}' AS 'AccBal', " +
                                    $"'{AcctransactionOldBalMarker}' as 'OldBalSupp', y.`Address`,y.`Mob`, COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark', " +
                                    $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', COALESCE(moredetails->>'$.Disc', '') AS Discount {Msql.AcctransactionPrintInvoiceBillSql} " +
                                    $"from `acctransaction` a LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                                    $"left outer join({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` where `Reference`='{refr}' and `date`='{_date}' and " +
                                    $"`entryno`='{entyNo}' and `Type`='{accMode}'";
                            drBalanceDelta = amntt * -1;
                            drBalanceDeltaKnown = true;
                        }
                    }
                    else
                    {
                        var CR = (moredetails.creditInvModel.PaidTotal > 0) ? "CreditInvoice" : "";
                        if (await MySQLWorkAsync($"UPDATE `acctransaction` SET `date`='{_date}',`Reference`='{refr}',`AccountCr`= '{crAccId}',`AccountDr`='{accId}',`Particular`='{part}',`Type`='{accMode}'," +
                                                 $"`entryno`='{entyNo}',`perfix`='{Subjct}',`Amount`='{amntt}', `location`='{Locatn}',`ccc`='{method}',`chqdate`='{_chqDate}',`ref`='{RefNo}', `PelbevanRef` = '{CR}', " +
                                                 $"`moredetails`='{PelbeVanDb.MEs(moredetailsJson)}' where `id`='{editId}';{tempJRQry}"))
                        {
                            // Edits are found again by id and type.
                            tempQ = $"select a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{AcctransactionBalMarker}' AS 'AccBal', " +
                                    $"'{AcctransactionOldBalMarker}' as 'OldBalSupp', y.`Address`,y.`Mob`, COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark', " +
                                    $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', COALESCE(moredetails->>'$.Disc', '') AS Discount {Msql.AcctransactionPrintInvoiceBillSql} " +
                                    $"from `acctransaction` a LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                                    $"left outer join({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` where a.`id`='{editId}'  and  `Type`='{accMode}'";
                            drBalanceDelta = amntt * -1;
                            drBalanceDeltaKnown = true;
                        }
                    }
                }
                else // Payment or Contra
                {
                    if (jrID) tempJRQry = $"DELETE FROM `journal` WHERE (`jvno` = '{jrVal}'); ";
                    // Payment and contra discount: the payee is debited and the row with
                    // ParticulerId -9 is credited.
                    if (hasDiscount)
                        tempJRQry += $"INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`,`moredetails`) VALUES " +
                                     $"('', '{_date}', '{Amnt}', '0', '{RefNo}', '{PelbeVanDb.MEs(payname)}', 'PMT -{entyNo} Discount Received', '{jrVal}', '{accId}', '', '{PelbeVanDb.MEs(moredetailsJson)}'); " +
                                     $"INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`,`moredetails`) VALUES " +
                                     $"('', '{_date}', '0', '{Amnt}', '{RefNo}', 'Discount Received', 'PMT-{entyNo} Discount Received', '{jrVal}', '-9', '', '{PelbeVanDb.MEs(moredetailsJson)}'); ";

                    if (editid == "")
                    {
                        // New payments and contras store CreditPurchase when invoices are paid;
                        // the update below does not set PelbevanRef.
                        var CR = (moredetails.creditInvModel.PaidTotal > 0) ? "CreditPurchase" : "";
                        if (await MySQLWorkAsync($"INSERT INTO `acctransaction`(`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `location`, `ccc`, `chqdate`,`ref`,`entryno`,`perfix`," +
                                                 $"`PelbevanRef`,`moredetails`) VALUES " +
                                                 $"('{_date}','{refr}', '{accId}','{crAccId}','{part}','{accMode}','{amntt}','{Locatn}','{method}','{_chqDate}','{RefNo}','{entyNo}','{Subjct}'," +
                                                 $"'{CR}','{PelbeVanDb.MEs(moredetailsJson)}');{tempJRQry}"))
                        {
                            // New payments are found again by reference, entry number, type and
                            // prefix, without the date.
                            tempQ = $"select a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{AcctransactionBalMarker}' AS 'AccBal', " +
                                    $"'{AcctransactionOldBalMarker}' as 'OldBalSupp', y.`Address`,y.`Mob` , COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark'," +
                                    $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', COALESCE(moredetails->>'$.Disc', '') AS Discount {Msql.AcctransactionPrintInvoiceBillSql} " +
                                    $"from `acctransaction` a LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                                    $"left outer join({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` where `Reference`='{refr}' AND `entryno`='{entyNo}' and `Type`='{accMode}' and `perfix` = '{Subjct}'";
                            drBalanceDelta = amntt;
                            drBalanceDeltaKnown = true;
                        }
                    }
                    else
                    {
                        if (await MySQLWorkAsync($"UPDATE `acctransaction` set `date`='{_date}',`Reference`='{refr}',`AccountCr`= '{accId}',`AccountDr`='{crAccId}',`Particular`='{part}',`Type`='{accMode}'," +
                                                 $"`entryno`='{entyNo}',`perfix`='{Subjct}',`Amount`='{amntt}', `location`='{Locatn}',`ccc`='{method}',`chqdate`='{_chqDate}',`ref`='{RefNo}', " +
                                                 $"`moredetails`='{PelbeVanDb.MEs(moredetailsJson)}'  where `id`='{editId}';{tempJRQry}"))
                        {
                            tempQ = $"select a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{AcctransactionBalMarker}' AS 'AccBal', " +
                                    $"'{AcctransactionOldBalMarker}' as 'OldBalSupp', y.`Address`,y.`Mob`, COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark', " +
                                    $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', COALESCE(moredetails->>'$.Disc', '') AS Discount {Msql.AcctransactionPrintInvoiceBillSql} " +
                                    $"from `acctransaction` a LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                                    $"left outer join({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` where a.`id`='{editId}' and  `Type`='{accMode}'; ";
                            drBalanceDelta = amntt;
                            drBalanceDeltaKnown = true;
                        }
                    }
                }

                // Persist both window toggles at once so the next open of Receipt/Payment/Contra reads them.
                SettingsModel._PelbevanSet.RecCloseWindowCheck = closewindow;
                // Both toggles are stored before the success check, so they are kept even when the
                // write fails.
                SettingsModel._PelbevanSet.RecWhatsappsendCheck = whatsappsend;

                // ── Post-save ops ─────────────────────────────────────────
                if (!drBalanceDeltaKnown)
                {
                    // drBalanceDeltaKnown is false when the database write did not report success.
                    MessageBox2.GetService().Alert("Something went wrong, please try again", "Not saved", MessageType.Notification);
                    _isSaving = false;
                    return;
                }

                // Shown as soon as the write succeeds, before balances, printing and sending run.
                MessageBox2.GetService().ShowS("Added Successfully");

                if (print || whatsappsend)
                {
                    // If the payee balance is still loading, it is fetched directly; PrevAmount
                    // then backs out an edited voucher's old effect. A balance of 1000 and a new
                    // receipt of 300 print 1000 before and 700 after.
                    var drBalBeforeSave = 0.0;
                    if (PayeeDetails.IsBalLoading) drBalBeforeSave = await PelbeVanFinanceHelper.GetAccountBalance(id);
                    else                           drBalBeforeSave = PayeeDetails.accbalance;

                    drBalBeforeSave += PrevAmount;

                    var oldStr = ZendeRixHelper.DoubleToString(drBalBeforeSave, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    var newStr = ZendeRixHelper.DoubleToString(drBalBeforeSave + drBalanceDelta, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    // The balance texts replace the placeholders inside the SQL text itself, so
                    // the print query returns them as literal columns.
                    tempQ = tempQ.Replace(AcctransactionBalMarker, newStr);
                    tempQ = tempQ.Replace(AcctransactionOldBalMarker, oldStr);
                }

                // acctCacheSkipped is true for edits and is passed to InsertUserLogs; the same
                // flag decides below how the new lines are fetched.
                var acctCacheSkipped = editid != "";
                await PelbeVanItemHelper.InsertUserLogs(enty, amntt, AccountMode, "acctransaction", AccountMode, acctCacheSkipped);

                // Subtracts the pre-save lines; a new voucher has none.
                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(oldAcctranMeta, -1);

                if (acctCacheSkipped)
                {
                    // An edit re-reads its updated row by id and adds its lines.
                    var newAcctranMeta = await PelbeVanAccountBalanceHelper.FetchAcctransactionLineByIdAsync(editid);
                    await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(newAcctranMeta, 1);
                }
                else
                {
                    // A new voucher is found by date, entry number, mode and a quoted reference
                    // list: the ticked invoice numbers when PaidTotal is positive, for example
                    // 'INV-1', 'INV-2', or else the saved reference. An empty list, when nothing
                    // is ticked despite a paid total, skips this step.
                    var chequeQuery = moredetails.creditInvModel.PaidTotal > 0
                        ? string.Join(", ",
                            moredetails.creditInvModel.Data
                                .Where(x => x.chk)
                                .Select(x => "'" + PelbeVanDb.MEs(x.InvoiceNo) + "'"))
                        : "'" + refr + "'";
                    if (!string.IsNullOrEmpty(chequeQuery))
                    {
                        var chequeLines = await PelbeVanAccountBalanceHelper.FetchAcctransactionReceiptVoucherAsync(_date, enty, AccountMode, chequeQuery);
                        await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(chequeLines, 1);
                    }
                }

                // Old journal lines are reversed only for edits that had them; the new discount
                // rows are read back after the write and then added.
                if (jrID)
                {
                    await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(
                        oldJournalMeta.Select(x => (x.Jvno, x.OldDebit, x.OldCredit, x.OldDate)), -1);
                }

                if (hasDiscount && !string.IsNullOrEmpty(tempJRVal))
                {
                    var newJournalMeta = await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(tempJRVal);
                    await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(
                        newJournalMeta.Select(x => (x.AccId, x.Debit, x.Credit, x.RowDate)), 1);
                }

                // Printing and WhatsApp both run the print query with the placeholders already
                // replaced.
                if(print) await PrintReport(tempQ, AccountMode);

                if (whatsappsend) await SentWhatsApp(tempQ);

                // Keeping the window open resets the form for the next voucher; otherwise the
                // guard is cleared before the window closes.
                if (!closewindow)
                    await ResetAfterSaveAsync();
                else
                {
                    _isSaving = false;
                    CloseWindow?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // Errors reset the guard and show the message; when a later step fails, the
                // database may already hold the write.
                _isSaving = false;
                MessageBox2.GetService().ShowE(ex.Message);
            }
            _isSaving = false;
        }

        /// <summary>
        /// Clears the form for another voucher of the same mode after Dispose on this model,
        /// restores the defaults and requests a new entry number. With AccountCr emptied and the
        /// method set to Cash, LoadPaymentAccounts picks the first cash account.
        /// </summary>
        private async Task ResetAfterSaveAsync()
        {
            Dispose();
            SearchKey        = string.Empty;
            AccountCr        = string.Empty;
            ReferenceEnabled = true;
            AmountReadOnly   = false;
            PrevAmount       = 0;
            Date       = DateTime.Now;
            chqdate    = DateTime.Now;
            ccc        = "Cash";
            LoadPageAsync();
            LoadPaymentAccounts();
        }

        /// <summary>
        /// Build the voucher PDF for the saved transaction, enqueue it on the outgoing-send
        /// queue and deliver it by WhatsApp to the payee's mobile number.
        /// </summary>
        private async Task SentWhatsApp(string query)
        {
            try
            {
                // The reader callback records the column names from the first row, and the loop
                // adds them as DataTable columns before that row is added.
                DataTable dt1 = new DataTable();
                string[]? columns = null;

                await foreach (var values in MySQLStreamAsync(query, reader =>
                {
                    if (columns == null)
                    {
                        columns = new string[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                            columns[i] = reader.GetName(i);
                    }
                    var rowValues = new object[reader.FieldCount];
                    reader.GetValues(rowValues);
                    return rowValues;
                }))
                {
                    if (columns != null && dt1.Columns.Count == 0)
                    {
                        foreach (var col in columns)
                            dt1.Columns.Add(col);
                    }
                    dt1.Rows.Add(values);
                }

                // Adds cost centre data to the table before the layout renders it.
                await PelbeVanPrintHelper.EnrichAcctransactionCostCentreAsync(dt1);

                // Nothing is queued when the query returns no rows or WhatsApp is off in settings.
                if (dt1 != null && dt1.Rows.Count > 0 && SettingsModel._PelbevanSet.Whatsapp)
                {
                    var rarjson = await PelbeVanPrintHelper.GetPrintData(AccountMode);

                    // Voucher type, prefix and recipient shown in the overlay.
                    var jobLabel = $"{AccountMode} {perfix} → {PayeeDetails?.mobile}";

                    // Enqueue on the outgoing-send queue so the overlay shows
                    // Preparing → Sending → Sent/Failed.
                    var job = SendQueueService.Enqueue(
                        SendJobChannel.WhatsApp,
                        PayeeDetails?.mobile ?? "",
                        jobLabel);

                    // Render the document PDF while the overlay shows "Preparing".
                    var pdfBase64 = await PelbeVanInvoiceHelper.PrintAndCapturePdfBase64Async(
                        () => PrintBulid.PrintCommonDocAsync(rarjson, SettingsModel._PelbevanSet.BillPrinter1, dt1, true));

                    // Only the document print method leads to a send; any other method, or an
                    // empty PDF, marks the job failed.
                    if (SettingsModel._PelbevanSet.PrintMethod == "document" && !string.IsNullOrEmpty(pdfBase64))
                    {
                        // Try to grab a sensible party name from the first row for the document Title.
                        var party = "";
                        try
                        {
                            // The party is the debit account name for receipts and the credit
                            // account name otherwise, matching the columns SavePayment uses for
                            // the payee; a failure leaves it empty.
                            party = AccountMode.ToLower() == "receipt"
                                ? dt1!.Rows[0]["DrName"].ToString()
                                : dt1!.Rows[0]["CrName"].ToString();
                        }
                        catch { }

                        SendQueueService.MarkSending(job);
                        var result = await WhatsappHelper.SendPDFAsync(
                            PayeeDetails.mobile,
                            $"{SettingsModel._PelbevanSet.ShopName}\n{perfix}\n`Powered by PelbeVan`\n`www.torlenor.com`",
                            pdfBase64,
                            perfix,
                            AccountMode.ToUpper(),
                            party);

                        if (result.IsSuccess)
                            SendQueueService.MarkSent(job);
                        else
                            SendQueueService.MarkFailed(job, result.Message ?? "WhatsApp send failed");
                    }
                    else
                    {
                        SendQueueService.MarkFailed(job,
                            "PDF build failed or PrintMethod is not 'document'.");
                    }
                }
            }
            catch(Exception e)
            {
                // Send errors are reported only through the Debug message.
                MessageBox2.GetService().Debug(e.Message, "");
            }
        }

        /// <summary>
        /// Reads the print query into a DataTable the same way as SentWhatsApp and prints it when
        /// there are rows. filepath is passed to GetPrintData, and SavePayment passes AccountMode.
        /// Print methods other than document do nothing here.
        /// </summary>
        public async Task PrintReport(string sql, string filepath)
        {
            try
            {
                // Load the saved voucher rows into a DataTable for printing.
                DataTable Dt1 = new DataTable();
                string[]? columns = null;

                await foreach (var values in MySQLStreamAsync(sql, reader =>
                {
                    if (columns == null)
                    {
                        columns = new string[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                            columns[i] = reader.GetName(i);
                    }
                    var rowValues = new object[reader.FieldCount];
                    reader.GetValues(rowValues);
                    return rowValues;
                }))
                {
                    if (columns != null && Dt1.Columns.Count == 0)
                    {
                        foreach (var col in columns)
                            Dt1.Columns.Add(col);
                    }
                    Dt1.Rows.Add(values);
                }

                await PelbeVanPrintHelper.EnrichAcctransactionCostCentreAsync(Dt1);

                if (Dt1 == null || Dt1.Rows.Count == 0) return;

                var rarjson = await PelbeVanPrintHelper.GetPrintData(filepath);

                if (SettingsModel._PelbevanSet.PrintMethod == "document")
                {
                    await PrintBulid.PrintCommonDocAsync(rarjson, SettingsModel._PelbevanSet.BillPrinter1, Dt1, false);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Print Error");
            }
        }
    
        /// <summary>
        /// Holds the same text as AcctransactionBalMarker.
        /// </summary>
        private const string TagBalanceAnchor = "!@#$JBFYkugtd%^&$%EDRTH%$D%$%#%$Y$%D#$&^FWR%$";

        /// <summary>
        /// Holds the same text as AcctransactionOldBalMarker.
        /// </summary>
        private const string TagOldBalSupp = "R%^$&^FWR%JTHF%E%$%$DYkD&$$Y$D#$$ugtd%B%#%!@#";


        /// <summary>
        /// Every call without arguments binds to this overload, including initialization, edit
        /// loading, method changes and the reset after save. It filters by method only, with no
        /// Contra rule: cheques drop accounts named Cash, UPI receipts keep UPI-like and bank-like
        /// accounts, Cash keeps cash-like ones, Bank and E-Transfer keep bank-like ones, Card keeps
        /// card-like ones, Other keeps all, and any other method drops Cash.
        /// </summary>
        private void LoadPaymentAccounts()
        {
            var filtered = AccountsModel._allAccList._UsersListGroup3.AsEnumerable();

            if (IsChequeMode())
            {
                filtered = filtered.Where(x => !string.Equals((x?.Name ?? string.Empty).Trim(), "Cash", StringComparison.OrdinalIgnoreCase));
            }
            else if (AccountMode == "Receipt" && IsUpiMode())
            {
                if (AccountMode == "Receipt")
                {
                    var upiParent = AccountsModel._allAccList._usersList.FirstOrDefault(x => x.id == "-2");
                    if (upiParent != null)
                    {
                        if (!filtered.Any(x => x.id == "-2"))
                        {
                            filtered = filtered.Append(upiParent);
                        }
                    }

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
                filtered = filtered.Where(x => !string.Equals((x?.Name ?? string.Empty).Trim(), "Cash", StringComparison.OrdinalIgnoreCase));
            }

            PaymentAccountList = filtered.ToList();

            // An empty choice takes the first account. A choice the filter removed becomes '0',
            // and an existing '0' stays as it is; switching from Cash to Bank with a cash ledger
            // chosen, for example, sets '0'.
            if (string.IsNullOrEmpty(AccountCr) && PaymentAccountList.Any())
            {
                AccountCr = PaymentAccountList.First().id;
            }

            if (!string.IsNullOrEmpty(AccountCr)
                && AccountCr != "0"
                && !PaymentAccountList.Any(x => x.id == AccountCr))
            {
                AccountCr = "0";
            }
        }


        /// <summary>
        /// Two-parameter overload used for the preset payee. It selects through SelectPayeeAccount,
        /// so invoices load fresh, and a Contra account list is rebuilt without keeping a saved
        /// account.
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
        /// Parameterless variant that reloads the payee's invoices without merging, takes each tick
        /// from the query's chk column and starts every paid amount at 0. It reads Date with
        /// GetDateTime rather than through SafeGetDateString.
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
}
}
