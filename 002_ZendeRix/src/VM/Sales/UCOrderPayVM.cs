/*
 * Splits the money taken when an order is saved into three parts: the part that settles the bill,
 * the remainder still due, and any excess. The excess is returned as change or, for a selected
 * customer, credited to the wallet. The view model prefills the received amount from the order's
 * stored advance and wallet credit, then recomputes every split figure on demand from the entered
 * text. It raises change notifications for all of them whenever the text, the wallet choice or the
 * customer changes. Saving writes the split back onto the order, adjusts job-card and book-order
 * routing, hands the invoice to the save helper and then cancels the shared token source. Detach
 * drops the customer subscription made in the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Sales
{
    public class UCOrderPayVM : ObservableObject
    {
        private InvoiceMainDatas _InvoiceDtx;
        /// <summary>
        /// Supplied by the caller; cancelling it after a completed save is how this view model ends
        /// the screen.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;

        private string _AmountReceivedText = "";
        private ObservableCollection<AllAccounts> _acclist;
        /// <summary>
        /// Stored wallet preference. It can stay true while no customer is selected, because
        /// IsWalletSelected masks it with CanSelectWallet.
        /// </summary>
        private bool _toWallet;

        public UCOrderPayVM(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
        {
            cancellationTokenSource = _cancellationTokenSource;
            InvoiceDtx = _InvoiceDtx;

            // Both parts of what was taken earlier are added back. Reopening an order with advance
            // 120 and wallet credit 30 therefore shows 150 received and re-derives the same split.
            double advance = InvoiceDtx.Orderx.AdvanceAmount + InvoiceDtx.Orderx.WalletCredit;
            _AmountReceivedText = advance > 0
                ? advance.ToString(CultureInfo.CurrentCulture)
                : "";
            // Wallet destination is the opt-in exception — default to change.
            _toWallet = InvoiceDtx.Orderx.WalletCredit > 0;

            // Customerx may be null here; then no subscription is made and CanSelectWallet reads
            // false.
            if (InvoiceDtx.Customerx != null)
            {
                InvoiceDtx.Customerx.PropertyChanged += CustomerPropertyChanged;
            }
            // LoadBankAccounts contains no awaits, so it completes synchronously inside the
            // constructor even though its task is not awaited.
            LoadBankAccounts();
        }
        #region OrderPayVMProp
        public InvoiceMainDatas InvoiceDtx
        {
            get { return _InvoiceDtx; }
            set
            {
                if (_InvoiceDtx == value)
                    return;
                _InvoiceDtx = value;
                OnPropertyChanged(nameof(InvoiceDtx));
            }
        }
        #endregion

        #region SettlementAmrEqvProp
        public ObservableCollection<AllAccounts> acclist
        {
            get
            {
                // Never returns null: an empty collection is created on first read.
                return _acclist ??= new ObservableCollection<AllAccounts>();
            }
            // Raises no change notification; code that replaces the list must raise it itself, as
            // LoadBankAccounts does.
            set
            {
                if (_acclist != value)
                {
                    _acclist = value;
                }
            }
        }



        #endregion

        private void CustomerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Both a selection flag change and a customer id change can alter CanSelectWallet, so
            // either one re-evaluates the split.
            if (e.PropertyName == nameof(Customer.IsCustomerSelected) || e.PropertyName == nameof(Customer.cosid))
            {
                // Clears the stored preference once the wallet becomes unavailable. Selecting
                // another customer later then starts from change instead of silently reverting to
                // wallet.
                if (!CanSelectWallet && _toWallet)
                    _toWallet = false;
                NotifyAmountsChanged();
            }
        }

        /// <summary>
        /// Removes the handler added in the constructor. Until it runs, the customer object holds a
        /// reference to this view model and keeps calling NotifyAmountsChanged on it.
        /// </summary>
        public void Detach()
        {
            if (_InvoiceDtx?.Customerx != null)
                _InvoiceDtx.Customerx.PropertyChanged -= CustomerPropertyChanged;
        }

        #region Settlement split

        // The bill total is always settled in full. Money handed over above
        // the total is excess — given back as change by default, or parked
        // against the customer's wallet (the opt-in option), which needs a
        // selected customer.
        private static int CurrencyDecimal => PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

        /// <summary>The currency-rounded bill total.</summary>
        public double OrderTotal => Math.Round(InvoiceDtx.InvoiceSum, CurrencyDecimal);

        public double AmountReceived
        {
            get
            {
                // Unparseable, empty, zero or negative text all give 0, so every derived amount
                // treats them as no payment. NumberStyles.Any accepts the current culture's group
                // separators and currency symbol, and the result is rounded to the currency's
                // decimal places.
                return double.TryParse(_AmountReceivedText, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out double r) && r > 0
                    ? Math.Round(r, CurrencyDecimal)
                    : 0;
            }
        }

        public string AmountReceivedText
        {
            get => _AmountReceivedText;
            set
            {
                if (_AmountReceivedText == value)
                    return;
                _AmountReceivedText = value;
                OnPropertyChanged(nameof(AmountReceivedText));
                // Only the text is stored and every amount is computed from it, so all dependents
                // must be notified here.
                NotifyAmountsChanged();
            }
        }

        /// <summary>Amount over the bill total, clamped at zero.</summary>
        public double ExcessAmount => OrderTotal > 0 ? Math.Max(0, Math.Round(AmountReceived - OrderTotal, CurrencyDecimal)) : 0;
        /// <summary>
        /// Example with a 120 total: 150 received gives excess 30, advance 120 and balance 0, while
        /// 80 received gives excess 0, advance 80 and balance 40. With a zero total the excess is
        /// always 0 and the whole receipt becomes the advance.
        /// </summary>
        public bool HasExcess => ExcessAmount > 0;

        /// <summary>The part of the payment that settles the bill — full total,
        /// or less when less money was received.</summary>
        public double AdvanceToApply => OrderTotal > 0 ? Math.Min(AmountReceived, OrderTotal) : AmountReceived;

        /// <summary>Unsettled remainder of the bill.</summary>
        public double BalanceDue => Math.Max(0, Math.Round(OrderTotal - AdvanceToApply, CurrencyDecimal));

        /// <summary>Excess to credit into the wallet, or 0 when change is given.</summary>
        public double WalletCreditAmount => IsWalletSelected ? ExcessAmount : 0;

        /// <summary>Excess handed back as change, or 0 when credited to the wallet.</summary>
        public double ChangeAmount => IsWalletSelected ? 0 : ExcessAmount;

        /// <summary>Wallet requires a registered customer.</summary>
        public bool CanSelectWallet => InvoiceDtx.Customerx?.IsCustomerSelected == true;

        public bool IsWalletSelected
        {
            // Reads false whenever no customer is selected, even if the stored flag is true.
            get => _toWallet && CanSelectWallet;
            set
            {
                // A wallet request without a customer stores false. The comparison uses the
                // clamped target, so a request that changes nothing raises no notifications.
                var target = value && CanSelectWallet;
                if (_toWallet == target)
                    return;
                _toWallet = target;
                NotifyAmountsChanged();
            }
        }

        public bool IsChangeSelected
        {
            get => !IsWalletSelected;
            // Setting false is ignored; the two options are exclusive, and the wallet flag drives
            // both.
            set { if (value) IsWalletSelected = false; }
        }

        public string SettlementCaption
        {
            get
            {
                var fmt = PelbevanPref._runtime._CurrencyList.CurrencyStringFormat;
                // Cases in order: nothing received; received at most the total, as a partial or
                // exact payment; excess, described by where it goes.
                if (!(AmountReceived > 0))
                    return "Save the order without an advance";
                if (!HasExcess)
                    return BalanceDue > 0
                        ? $"Advance {string.Format(fmt, AdvanceToApply)} · {string.Format(fmt, BalanceDue)} due on billing"
                        : "Order fully paid in advance";
                return IsWalletSelected
                    ? $"{string.Format(fmt, ExcessAmount)} added to the customer's wallet"
                    : $"Give back {string.Format(fmt, ExcessAmount)} as change";
            }
        }

        /// <summary>
        /// Every computed amount depends on the received text, the stored wallet flag or the
        /// customer. Any change to those raises all of them at once. A property added to the split
        /// must also be listed here, or bound views will show stale values.
        /// </summary>
        private void NotifyAmountsChanged()
        {
            OnPropertyChanged(nameof(AmountReceived));
            OnPropertyChanged(nameof(ExcessAmount));
            OnPropertyChanged(nameof(HasExcess));
            OnPropertyChanged(nameof(AdvanceToApply));
            OnPropertyChanged(nameof(BalanceDue));
            OnPropertyChanged(nameof(CanSelectWallet));
            OnPropertyChanged(nameof(IsWalletSelected));
            OnPropertyChanged(nameof(IsChangeSelected));
            OnPropertyChanged(nameof(WalletCreditAmount));
            OnPropertyChanged(nameof(ChangeAmount));
            OnPropertyChanged(nameof(ShowWalletNeedsCustomer));
            OnPropertyChanged(nameof(SettlementCaption));
        }

        /// <summary>True when there's an excess with no customer — wallet needs one.</summary>
        public bool ShowWalletNeedsCustomer => HasExcess && !CanSelectWallet;

        #endregion

        #region OrderPayVMCmd


        [JsonIgnore]
        public ICommand SaveBtn
        {
            get
            {
                return new RelayCommand(new Action<object>(SaveClick));
            }
        }

        [JsonIgnore]
        public ICommand SavePrintBtn
        {
            get
            {
                return new RelayCommand(new Action<object>(SavePClick));
            }
        }
        #endregion

        #region OrderPayVMFunc
        private void SaveClick(object obj)
        {
            SaveFunctions(false);
        }
        private void SavePClick(object obj)
        {
            SaveFunctions(true);
        }

        private async void SaveFunctions(bool print)
        {
            // A payment needs a customer id, so it stops here before anything on the order is
            // changed.
            if (AmountReceived > 0 && string.IsNullOrEmpty(InvoiceDtx.Customerx?.cosid))
            {
                MessageBox2.GetService().Alert("Please Select a Customer", "", Constants.MessageType.Notification);
                return;
            }

            // Only the part that settles the bill is received as an advance
            // payment; the excess is handed back as change or parked as
            // wallet credit.
            InvoiceDtx.Orderx.AdvanceAmount = AdvanceToApply;
            // Change is not stored: only the settled part and any wallet credit are written onto
            // the order.
            InvoiceDtx.Orderx.WalletCredit = WalletCreditAmount;

            // Defaults to a sales order; only job cards and book orders are rerouted below.
            Constants.BillMode inovicetype = Constants.BillMode.SalesOrder;
            bool _SMS = false;
            if (InvoiceDtx.BillMode == Constants.BillMode.JobCard)
            {
                // Keeps an already-recorded previous invoice number and table, filling them from
                // the current ones only the first time, before the table is switched to orders.
                InvoiceDtx.Orderx.PrevInvno = !string.IsNullOrEmpty(InvoiceDtx.Orderx.PrevInvno) ? InvoiceDtx.Orderx.PrevInvno
                                : InvoiceDtx.InvoiceNo;
                InvoiceDtx.Orderx.PrevTable = !string.IsNullOrEmpty(InvoiceDtx.Orderx.PrevTable) ? InvoiceDtx.Orderx.PrevTable
                                : InvoiceDtx.Table;
                inovicetype = Constants.BillMode.JobCard;
                // Sets both the job card's table and the invoice table to orders, which is the
                // condition saveandprint checks to take the job-card save path.
                InvoiceDtx._jobCard.table = InvoiceDtx.Table = "orders";
            }
            else if (InvoiceDtx.BillMode == Constants.BillMode.BookOrder)
            {
                if (!SettingsModel._PelbevanSet.MobileOrder)
                    _SMS = false;
                inovicetype = Constants.BillMode.BookOrder;
                // Book orders also move to the orders table but take the general save path,
                // because saveandprint routes only job cards to saveJobCard.
                InvoiceDtx._jobCard.table = InvoiceDtx.Table = "orders";
            }

            // saveandprint closes the screen once saved; a "No" to its empty-list prompt leaves it open.
            await saveandprint(inovicetype, print, _SMS);
        }

        public async Task saveandprint(Constants.BillMode inovicetype, bool print = true, bool SMS = false)
        {
            // Copies the invoice's round-off onto the shipment record before any save.
            InvoiceDtx.Shipmentx.roundoff = InvoiceDtx.roundoff;
            // Settle the bill's advance payment before save/print.
            if (InvoiceDtx.Orderx.AdvanceAmount > 0)
                PelbeVanInvoiceHelper.ApplyOrderAdvanceAsPartPayment(InvoiceDtx);
            if (InvoiceDtx.printBarcode == true)
            {
                // All is used only to visit every item, since the lambda always returns true. Any
                // item without a sticker quantity gets 1, so each item prints at least one barcode
                // label.
                InvoiceDtx.Data.All(x => { x.moreDetails.StickerQty = x.moreDetails.StickerQty > 0 ? x.moreDetails.StickerQty : 1; return true; });
            }
            // Job cards reach here with the orders table set by SaveFunctions; this path skips the
            // empty-list and date checks.
            if (inovicetype == Constants.BillMode.JobCard && InvoiceDtx.Table == "orders")
            {
                await PelbeVanInvoiceHelper.saveJobCard(InvoiceDtx, print);
                cancellationTokenSource.Cancel();
            }
            else
            {
                if (!InvoiceDtx.Data.Any())
                {
                    if (await MessageBox2.GetService().ShowMD("Are you sure want continue?", "Items list is empty!", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question) == Constants.MessageBoxResult.No)
                    {
                        // Declining clears the saving flag and returns without cancelling the
                        // token source, so the screen stays open for editing.
                        InvoiceDtx.IsSaving = false;
                        return;
                    }
                }
                // Only new documents are checked; a Yes moves the date to today and records the
                // change through dateChange.
                if (InvoiceDtx.editing == false && InvoiceDtx.invDate != DateTime.Today)
                {
                    var result = await MessageBox2.GetService().ShowMD("The " + InvoiceDtx.BillMode.ToString() + " date is not today's date.\n Do you want to change the invoice date to today's date?", "Date Mismatch", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None);
                    if (result == Constants.MessageBoxResult.Yes)
                    {
                        InvoiceDtx.invDate = DateTime.Today;
                        InvoiceDtx.dateChange = true;
                    }
                }
                // A Yes on the earlier prompt already made the date today. This question therefore
                // appears again for converted orders only when the date was left unchanged above.
                if (InvoiceDtx.convertedFromOrder == true && InvoiceDtx.invDate != DateTime.Today)
                {
                    var result = await MessageBox2.GetService().ShowMD("The " + InvoiceDtx.BillMode.ToString() + " date is not today's date.\n Do you want to change the invoice date to today's date?",
                                        "Date Mismatch", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None);
                    if (result == Constants.MessageBoxResult.Yes)
                    {
                        InvoiceDtx.invDate = DateTime.Today;
                        InvoiceDtx.dateChange = true;
                    }
                }
                await PelbeVanInvoiceHelper.SaveInvoice(InvoiceDtx, print, true, SMS);
                // Cancelled only after SaveInvoice has completed.
                cancellationTokenSource.Cancel();
            }

        }
        #endregion
        #region Loading
        public async Task LoadBankAccounts()
        {
            // Copies the shared account group into a new collection; the notification by name is
            // needed because the acclist setter raises none.
            acclist = new ObservableCollection<AllAccounts>(AccountsModel._allAccList._UsersListGroup2);
            OnPropertyChanged("acclist");
        }
        #endregion

    }
}
