/*
 * View model for a receipt, payment or contra report screen, keyed by the type string passed to
 * the constructor. That type drives IsPayment, IsReceipt and IsContra, picks which saved
 * column-visibility settings load, and seeds the lazily created ReceiptMainReport. Each of the six
 * column flags saves all six to ReceiptColumnVisibilityService whenever one changes. Commands
 * handle search, reload, add, edit, history, delete, print and PDF. Search, add, edit and delete
 * refresh the list through PelbeVanFinanceHelper2.LoadReceiptReport. Delete marks the voucher and
 * its linked journal as disabled and reverses their balance effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    public class ReceiptReportVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private bool _isColumnSettingsOpen;
        public ReceiptReportVM(string _type)
        {
            type = _type;
            OnPropertyChanged(nameof(IsPayment));
            OnPropertyChanged(nameof(IsReceipt));
            // Runs after type is set, because the stored settings are looked up by type.
            LoadColumnVisibility();

        }
        /// <summary>
        /// Each flag defaults to true until LoadColumnVisibility overwrites it.
        /// </summary>
        private bool _isAgentVisible = true;
        public bool IsAgentVisible
        {
            get => _isAgentVisible;
            // SetProperty returns false when the value is unchanged, so a save happens only on a
            // real change.
            set { if (SetProperty(ref _isAgentVisible, value)) { SaveColumnVisibility(); } }
        }

        private bool _isMethodVisible = true;
        public bool IsMethodVisible
        {
            get => _isMethodVisible;
            set { if (SetProperty(ref _isMethodVisible, value)) { SaveColumnVisibility(); } }
        }

        private bool _isVoucherVisible = true;
        public bool IsVoucherVisible
        {
            get => _isVoucherVisible;
            set { if (SetProperty(ref _isVoucherVisible, value)) { SaveColumnVisibility(); } }
        }

        private bool _isAccountVisible = true;
        public bool IsAccountVisible
        {
            get => _isAccountVisible;
            set { if (SetProperty(ref _isAccountVisible, value)) { SaveColumnVisibility(); } }
        }

        private bool _isNarrationVisible = true;
        public bool IsNarrationVisible
        {
            get => _isNarrationVisible;
            set { if (SetProperty(ref _isNarrationVisible, value)) { SaveColumnVisibility(); } }
        }

        private bool _isRefVisible = true;
        public bool IsRefVisible
        {
            get => _isRefVisible;
            set { if (SetProperty(ref _isRefVisible, value)) { SaveColumnVisibility(); } }
        }

        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set => SetProperty(ref _isColumnSettingsOpen, value);
        }

        /// <summary>
        /// Each read of this property builds a new RelayCommand; it only flips
        /// IsColumnSettingsOpen.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Input.ICommand ToggleColumnSettingsCmd =>
            new RelayCommand(_ => IsColumnSettingsOpen = !IsColumnSettingsOpen);

        private void LoadColumnVisibility()
        {
            var s = ReceiptColumnVisibilityService.Load(type);
            // Writes the backing fields directly so the setters do not save while loading;
            // notifications are raised afterwards.
            _isAgentVisible      = s.IsAgentVisible;
            _isMethodVisible     = s.IsMethodVisible;
            _isVoucherVisible    = s.IsVoucherVisible;
            _isAccountVisible    = s.IsAccountVisible;
            _isNarrationVisible  = s.IsNarrationVisible;
            _isRefVisible        = s.IsRefVisible;
            OnPropertyChanged(nameof(IsAgentVisible));
            OnPropertyChanged(nameof(IsMethodVisible));
            OnPropertyChanged(nameof(IsVoucherVisible));
            OnPropertyChanged(nameof(IsAccountVisible));
            OnPropertyChanged(nameof(IsNarrationVisible));
            OnPropertyChanged(nameof(IsRefVisible));
        }

        private void SaveColumnVisibility()
        {
            // Always saves a snapshot of all six flags, so one toggle rewrites the whole settings
            // entry for this type.
            ReceiptColumnVisibilityService.Save(type, new ReceiptColumnVisibilitySettings
            {
                IsAgentVisible     = _isAgentVisible,
                IsMethodVisible    = _isMethodVisible,
                IsVoucherVisible   = _isVoucherVisible,
                IsAccountVisible   = _isAccountVisible,
                IsNarrationVisible = _isNarrationVisible,
                IsRefVisible       = _isRefVisible
            });
        }
        /// <summary>
        /// An exact, case-sensitive match, so "payment" makes this false.
        /// </summary>
        public bool IsPayment
        {
            get => type == "Payment";
        }
        public bool IsReceipt
        {
            get => type == "Receipt";
        }
        public bool IsContra
        {
            get => type == "Contra";
        }
        private string _types = string.Empty;
        public string? type
        {
            get => _types;
            set
            {
                // An equal value returns early with no notifications; otherwise type and all three
                // flags derived from it are notified.
                if (_types == value) return;
                _types = value;
                OnPropertyChanged(nameof(type));
                OnPropertyChanged(nameof(IsPayment));
                OnPropertyChanged(nameof(IsReceipt));
                OnPropertyChanged(nameof(IsContra));
            }
        }
        private ReceiptMainReport? _receiptMainReport = null;
        public ReceiptMainReport ReceiptMainReport
        {
            // Created on first read with the type current at that moment; a later change to type
            // does not recreate it.
            get => _receiptMainReport ??= new(type);
            set
            {
                if (_receiptMainReport == value) return;
                _receiptMainReport = value;
                OnPropertyChanged(nameof(ReceiptMainReport));
            }
        }
        [JsonIgnore]
        public System.Windows.Input.ICommand SearchBtn => new RelayCommand<ReceiptMainReport>(SearchClick);
        [JsonIgnore]
        public IAsyncCommand ReloadBtn => new RelayCommandAsync(async _ =>
        {
            SearchClick(ReceiptMainReport);
            await Task.CompletedTask;
        });
        [JsonIgnore]
        public System.Windows.Input.ICommand AddBtn => new RelayCommand(AddClick);
        [JsonIgnore]
        public System.Windows.Input.ICommand EditBtn => new RelayCommand<ReceiptReportModel>(EditClick);
        [JsonIgnore]
        public System.Windows.Input.ICommand HistoryBtn => new RelayCommand<ReceiptReportModel>(HistoryClick);
        [JsonIgnore]
        public System.Windows.Input.ICommand DeleteBtn => new RelayCommand<ReceiptReportModel>(DeleteCLick);
        [JsonIgnore]
        public System.Windows.Input.ICommand PrintBtn => new RelayCommand<ReceiptReportModel>(PrintClick);
        [JsonIgnore]
        public System.Windows.Input.ICommand PdfBtn => new RelayCommand<ReceiptReportModel>(PdfClick);
        /// <summary>
        /// Sends the voucher number, receipt account and type to PrintReceipt with false.
        /// PrintClick sends the same values with true, so the two differ only in that flag and
        /// their messages.
        /// </summary>
        private async void PdfClick(ReceiptReportModel obj)
        {
            try
            {
                if (obj == null)
                {
                    MessageBox2.GetService().ShowE("No receipt selected for PDF export.", "PDF Export Error");
                    return;
                }
                // A null VoucherNumber or ReceiptAccount throws here, and the catch below shows
                // that as a PDF error.
                string id = obj.VoucherNumber.ToString();
                string newCoa = obj.ReceiptAccount.ToString();
                await PrintBulid.PrintReceipt(id, newCoa, obj.Type, false);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE("Error generating PDF: " + ex.Message, "PDF Export Error");
            }
        }
        private async void PrintClick(ReceiptReportModel obj)
        {
            try
            {
                if (obj == null)
                {
                    MessageBox2.GetService().ShowE("No receipt selected for printing.", "Print Error");
                    return;
                }
                // The same call as PDF export, but with true as the last argument.
                string id = obj.VoucherNumber.ToString();
                string newCoa = obj.ReceiptAccount.ToString();
                await PrintBulid.PrintReceipt(id, newCoa, obj.Type, true);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE("Error printing receipt: " + ex.Message, "Print Error");
            }
        }
        private async void DeleteCLick(ReceiptReportModel obj)
        {
            // A null row and a "No" answer both end at the "No Row Selected" message below.
            if (obj != null && await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", Constants.MessageBoxButton.YesNo) == Constants.MessageBoxResult.Yes)
            {
                try
                {
                      string journalSql = "";
                    string ID = obj.Id.ToString();
                    if (!String.IsNullOrEmpty(obj.journalRef))
                    {
                        string jvno = PelbeVanDb.MEs(obj.journalRef.ToString());
                        // The linked journal is disabled by setting `$.status` in its JSON,
                        // appended to the same SQL batch as the voucher update.
                        journalSql = $" UPDATE `journal` set `moredetails` = JSON_SET(`moredetails`, '$.status', 'disable') WHERE `jvno`='"+jvno+"';";
                    }
                    // The voucher is kept but marked 'Disable' in PelbevanRef; both statements go
                    // through one MySQLWorkAsync call.
                    string sql = $"UPDATE `acctransaction` SET `PelbevanRef` = 'Disable' WHERE `id`='"+ID+"';"+ journalSql;
                    // Balance lines are read before the disable so their amounts can be reversed
                    // after it succeeds.
                    var _oldBalLines = await PelbeVanAccountBalanceHelper.FetchAcctransactionLineByIdAsync(ID);
                    // With no journal reference, an empty list makes the journal reversal below do
                    // nothing.
                    var _oldJournalBalLines = string.IsNullOrEmpty(obj.journalRef)
                        ? new List<(string AccId, double Debit, double Credit, DateTime RowDate)>()
                        : await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(obj.journalRef);

                    // A failed disable leaves the voucher live, so its balances are not reversed.
                    if (!await PelbeVanDb.MySQLWorkAsync(sql, "Disabled, id :" + ID.ToString(), ""))
                    {
                        MessageBox2.GetService().ShowE("Error deleting voucher: " + PelbeVanDb.LastError, "Delete Error");
                        return;
                    }
                    // A factor of -1 subtracts the old voucher and journal amounts from the
                    // account balances.
                    await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(_oldBalLines, -1);
                    await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(
                        _oldJournalBalLines.Select(x => (x.AccId, x.Debit, x.Credit, x.RowDate)), -1);

                    if (ReceiptMainReport != null)
                    {
                        // Reloads the report so the disabled voucher's change shows in the list.
                        PelbeVanFinanceHelper2.LoadReceiptReport(ReceiptMainReport);
                    }
                }
                catch (Exception ex) { MessageBox2.GetService().ShowE("Error deleting voucher: " + ex.Message, "Delete Error"); }
            }
            else
            {
                MessageBox2.GetService().ShowI(" No Row Selected");
            }
        }
        private async void EditClick(ReceiptReportModel obj)
        {
            // Same confirmation pattern as delete; a null row or a "No" answer shows the cancel
            // message.
            if (obj != null && await MessageBox2.GetService().ShowMD("Are you sure want Edit this?", "Confirm Edit", Constants.MessageBoxButton.YesNo) == Constants.MessageBoxResult.Yes)
            {
                try
                {
                    string ID = obj.Id.ToString();
                    string newCoa = obj.ReceiptAccount.ToString();
                    // Opens the voucher by Id with its type, then reloads the report.
                    PelbeVanFinanceHelper2.GetService().OpenReceipt(ID, obj.Type, "", "");
                    await PelbeVanFinanceHelper2.LoadReceiptReport(ReceiptMainReport);
                }
                catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "Edit"); }
            }
            else
            {
                MessageBox2.GetService().ShowI("Editing Canceled or Item was null");
            }
        }
        private void HistoryClick(ReceiptReportModel obj)
        {
            if (obj == null)
            {
                MessageBox2.GetService().ShowI("No Row Selected");
                return;
            }
            try
            {
                // Opens the history view for this row, which builds a ReceiptEditHistoryVM from
                // it.
                PelbeVanFinanceHelper2.GetService().OpenReceiptEditHistory(obj);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "History");
            }
        }
        private void AddClick(object obj)
        {
            try
            {
                // Maps VType to a mode code for a new voucher; any other value leaves mode empty.
                string mode = string.Empty;
                if (ReceiptMainReport.VType == "Payment")
                {
                    mode = "PMT";
                }
                else if (ReceiptMainReport.VType == "Receipt")
                {
                    mode = "REC";
                }
                else if (ReceiptMainReport.VType == "Contra")
                {
                    mode = "CTR";
                }
                PelbeVanFinanceHelper2.GetService().OpenReceipt("", mode, "", "");
                string? costCentre = ReceiptMainReport?.RecSearch?.CosCentres != null ? ReceiptMainReport?.RecSearch?.CosCentres.ToString() : null;
                // Refreshes the report after the voucher window is opened.
                SearchClick(ReceiptMainReport);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message, "Add");
            }
        }
        private void SearchClick(object obj)
        {
            // Copies this view model's type into the report before loading, so the search uses the
            // screen's voucher type.
            ReceiptMainReport.VType = this.type;
            PelbeVanFinanceHelper2.LoadReceiptReport(ReceiptMainReport);
            // Runs after the load so it works on the refreshed report.
            ReceiptMainReport.InputChange();
        }
    }
}
