/*
 * Backs one cheque row: its fields are observable properties, and a popup lets the user change the
 * cheque's status. The status and its history are kept in the JSON `moredetails` column of
 * `acctransaction`. Opening the popup seeds the pending status, date and remark, then reads the
 * stored remark. Saving checks the clear date, then UpdatedStatusAsync re-reads the JSON, rejects
 * repeated statuses, appends a history entry and writes the JSON back. Only after that write are
 * the local status and AfterStatusSaved updated. Both async commands run their core method inside
 * the scope that ReportDataSource.Find(this) returns, when it finds one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Reports;

namespace ZendeRix.VM.Finance
{
    public partial class SingleChequeModel : ObservableObject
    {
        [ObservableProperty]
        private string _reference = string.Empty;

        [ObservableProperty]
        private string _narration = string.Empty;
        [ObservableProperty]
        private string _sincAID = string.Empty;
        [ObservableProperty]
        private string _txnId = string.Empty;
        [ObservableProperty]
        private string _txnPrefix = string.Empty;
        [ObservableProperty]
        private string _txnEntryNo = string.Empty;
        [ObservableProperty]
        private string _bank = string.Empty;
        [ObservableProperty]
        private string _beneficiary = string.Empty;
        [ObservableProperty] private DateTime? _entryDate;
        [ObservableProperty] private DateTime? _chequeDate;
        [ObservableProperty] private double _amount;
        [ObservableProperty] private int _days;
        /// <summary>
        /// Holds every ChequeStatus member, in the order Enum.GetValues returns them, as choices
        /// for a status picker.
        /// </summary>
        public ObservableCollection<ChequeStatus> CheqStatusList { get; set; }
            = new ObservableCollection<ChequeStatus>(
                Enum.GetValues(typeof(ChequeStatus)).Cast<ChequeStatus>());

        private ChequeStatus _cheqStatus;
        /// <summary>
        /// The setter only stores the value and raises PropertyChanged when it differs. Nothing
        /// here persists it; persisting goes through SaveChequeStatusCommand.
        /// </summary>
        public ChequeStatus CheqStatus
        {
            get { return _cheqStatus; }
            set
            {
                if (_cheqStatus == value)
                    return;

                _cheqStatus = value;
                OnPropertyChanged(nameof(CheqStatus));
            }
        }

        /// <summary>
        /// Raised after a status edit has been successfully persisted.
        /// Consumers (ViewModels/Views) subscribe to this to refresh any UI
        /// that depends on the cheque's status.
        /// </summary>
        public Action? AfterStatusSaved { get; set; }

        /// <summary>
        /// Sets the status field WITHOUT saving to DB and WITHOUT raising AfterStatusSaved.
        /// Meant only for loading an already-persisted value into this model.
        /// </summary>
        public void SetCheqStatusWithoutSave(ChequeStatus status)
        {
            // Equal values return early, so reloading an unchanged status raises no notification.
            if (_cheqStatus == status)
                return;

            _cheqStatus = status;
            OnPropertyChanged(nameof(CheqStatus));
        }

        // ------ Status edit popup state ------
        [ObservableProperty]
        private bool _statusEditPopupOpen;

        /// <summary>
        /// The status picked in the popup is kept apart from CheqStatus, so cancelling leaves the
        /// shown status untouched.
        /// </summary>
        [ObservableProperty]
        private ChequeStatus _pendingCheqStatus;

        [ObservableProperty]
        private string _statusEditRemark = string.Empty;

        [ObservableProperty]
        private DateTime? _statusEditDate = DateTime.Today;

        // ------ Commands ------
        [RelayCommand]
        private async Task OpenStatusEditAsync()
        {
            // Find may return null; a using on a null value does nothing. Otherwise the scope
            // stays open until the core method finishes and is then disposed.
            using var archiveScope = ReportDataSource.Find(this)?.Scope();
            await OpenStatusEditCoreAsync();
        }

        private async Task OpenStatusEditCoreAsync()
        {
            // Prefix plus entry number is the preferred key, but only when both are present and
            // the entry number is not "0". The id is the fallback. With neither key the popup
            // never opens.
            var stryHasDb = !string.IsNullOrWhiteSpace(TxnPrefix)
                            && !string.IsNullOrWhiteSpace(TxnEntryNo)
                            && TxnEntryNo != "0";
            var stryHasId = !string.IsNullOrWhiteSpace(TxnId);
            if (!stryHasDb && !stryHasId)
                return;

            // These fields are reset before the database read, so a failed read still leaves the
            // popup showing today's date and an empty remark.
            PendingCheqStatus = CheqStatus;
            StatusEditDate = DateTime.Today;
            StatusEditRemark = string.Empty;

            try
            {
                // With both keys set, the filter matches `perfix` and `entryno`; otherwise it
                // matches `id` alone. Each value is passed through PelbeVanDb.MEs before it is
                // placed in the SQL text.
                var stryTxnWhere = stryHasDb
                    ? $" `perfix` ='{PelbeVanDb.MEs(TxnPrefix)}' and `entryno` = '{PelbeVanDb.MEs(TxnEntryNo)}' "
                    : $" `id` ='{PelbeVanDb.MEs(TxnId)}' ";

                var stryMoreDetailsStr = await PelbeVanDb.MySQLStringAsync(
                    "select moredetails  from `acctransaction`  where " + stryTxnWhere, "");

                // Only text that passes IsValidJson is deserialized. A null chqremark becomes an
                // empty remark.
                if (ZendeRixHelper.IsValidJson(stryMoreDetailsStr))
                {
                    var objDetails = JsonConvert.DeserializeObject<AccTransMoreDetails>(stryMoreDetailsStr);
                    if (objDetails != null)
                    {
                        StatusEditRemark = objDetails.chqremark ?? string.Empty;
                    }
                }
            }
            catch
            {
                // Swallow read errors; the popup will still open so user can edit.
            }

            // This line is reached whether or not the remark was loaded.
            StatusEditPopupOpen = true;
        }

        [RelayCommand]
        private void CancelStatusEdit()
        {
            // Cancelling only closes the popup. The pending values are overwritten the next time
            // it opens.
            StatusEditPopupOpen = false;
        }

        [RelayCommand]
        private void ShowChequeStatusHistory()
        {
            PelbeVanFinanceHelper2.GetService().OpenChequeHistory(this);
        }

        [RelayCommand]
        private async Task SaveChequeStatusAsync()
        {
            using var archiveScope = ReportDataSource.Find(this)?.Scope();
            await SaveChequeStatusCoreAsync();
        }

        private async Task SaveChequeStatusCoreAsync()
        {
            // An empty date falls back to today.
            var dtpClearDate = StatusEditDate ?? DateTime.Today;

            // Validation: when marking as Cleared, the cleared date cannot be earlier than the cheque date.
            if (PendingCheqStatus == ChequeStatus.Cleared && ChequeDate.HasValue && dtpClearDate.Date < ChequeDate.Value.Date)
            {
                // Example: cheque date 10-05 with clear date 08-05 shows this message and returns.
                // The popup stays open for correction. The check applies only to Cleared and only
                // when a cheque date exists.
                MessageBox2.GetService().ShowN(
                    $"The Cleared date ({dtpClearDate:dd-MM-yyyy}) cannot be earlier than the cheque date ({ChequeDate.Value:dd-MM-yyyy}). Please change the clear date.",
                    "");
                return;
            }

            // Only the date part is stored; the time of day is dropped.
            var success = await UpdatedStatusAsync(
                PendingCheqStatus,
                StatusEditRemark ?? string.Empty,
                dtpClearDate.Date);

            // On any failure the popup stays open with the user's input.
            if (success)
            {
                StatusEditPopupOpen = false;
            }
        }
        // ------ DB save ------
        private async Task<bool> UpdatedStatusAsync(ChequeStatus value, string remark, DateTime changedate)
        {
            // The staff list is loaded first so the history entry can look up the user's name.
            await HrmStatic._staffLoginList.LoadStaffLoginDetails();

            var affectsDb = !string.IsNullOrWhiteSpace(TxnPrefix)
                            && !string.IsNullOrWhiteSpace(TxnEntryNo)
                            && TxnEntryNo != "0";
            var affectsId = !string.IsNullOrWhiteSpace(TxnId);
            // Returns false with no message when there is no usable key. The same happens further
            // down when the stored JSON is invalid or deserializes to null.
            if (!affectsDb && !affectsId)
                return false;

            var whereSql = affectsDb
                ? $" `perfix` ='{PelbeVanDb.MEs(TxnPrefix)}' and `entryno` = '{PelbeVanDb.MEs(TxnEntryNo)}' "
                : $" `id` ='{PelbeVanDb.MEs(TxnId)}' ";

            var stryMoreDetailsStr = await PelbeVanDb.MySQLStringAsync(
                "select moredetails  from `acctransaction`  where " + whereSql, "");

            if (!ZendeRixHelper.IsValidJson(stryMoreDetailsStr))
                return false;

            var objDetails = JsonConvert.DeserializeObject<AccTransMoreDetails>(stryMoreDetailsStr);
            if (objDetails == null)
                return false;

            // Older records may lack a history list, so an empty one is created before it is
            // searched or appended to.
            objDetails.CheqStatusList ??= new List<statusHistory>();

            // The generic TryParse used here is case-sensitive. A stored value it cannot parse
            // falls through to a trimmed, case-insensitive text comparison instead.
            if (Enum.TryParse<ChequeStatus>(objDetails.CheqStatus, out var existing))
            {
                if (existing == value)
                {
                    MessageBox2.GetService().ShowN("This cheque already has this status.", "");
                    return false;
                }
            }
            else if (string.Equals(objDetails.CheqStatus?.Trim(), value.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox2.GetService().ShowN("This cheque already has this status.", "");
                return false;
            }

            // Block duplicate entries for the same status in the history list
            // (e.g. two Cleared rows). This guards even older records whose
            // current status doesn't match, but a matching history row exists.
            var newStatusStr = value.ToString();
            // Example: history holding a "cleared " row blocks saving Cleared even when the
            // current status is Bounced.
            var alreadyInHistory = objDetails.CheqStatusList.Any(h =>
                string.Equals((h.CheqStatus ?? string.Empty).Trim(), newStatusStr, StringComparison.OrdinalIgnoreCase));
            if (alreadyInHistory)
            {
                MessageBox2.GetService().ShowN("This status is already recorded in the status history.", "");
                return false;
            }

            objDetails.CheqStatus = value.ToString();
            objDetails.chqremark = remark ?? string.Empty;
            // The user name is the staff entry whose Id matches the login's userId. If no entry
            // matches, the userId itself is used.
            objDetails.CheqStatusList.Add(new statusHistory()
            {
                CheqStatus = value.ToString(),
                user = PelbevanPref._runtime.LoginData.userId,
                Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id== PelbevanPref._runtime.LoginData.userId)?.StaffName ?? PelbevanPref._runtime.LoginData.userId,
                remark = remark ?? string.Empty,
                changedate = changedate
            });

            // The whole object is written back, so fields this code does not touch keep their
            // stored values.
            var stryMoreDetails = JsonConvert.SerializeObject(objDetails, ZendeRixHelper.JsonSettings);

            await PelbeVanDb.MySQLWorkAsync(
                "update `acctransaction`  set moredetails = '" + PelbeVanDb.MEs(stryMoreDetails) + "' where " + whereSql,
                "StatusUpdated", "");

            // The local status is changed only after the update call returns, and without a second
            // save.
            SetCheqStatusWithoutSave(value);

            // Notify subscribers so consumers (ViewModels) can refresh UI
            // tied to this cheque's status.
            AfterStatusSaved?.Invoke();

            return true;
        }
    }
}
