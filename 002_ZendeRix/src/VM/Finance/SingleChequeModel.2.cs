/*
 * Holds one cheque row's display fields and the quick-edit flow for its status.
 * OpenStatusEditAsync copies the current status into PendingCheqStatus, resets the date and
 * remark, loads the stored remark from the transaction's moredetails JSON and opens the popup.
 * SaveChequeStatusAsync hands the pending values to UpdatedStatusAsync, which rereads that JSON
 * and refuses a status that is already current or already in the history. Otherwise it appends a
 * history entry and writes the JSON back, and only then updates the displayed status and raises
 * AfterStatusSaved. Both paths find the row by prefix plus entry number when usable, otherwise by
 * TxnId.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Finance
{
    public partial class SingleChequeModel : ObservableObject
    {
        [ObservableProperty]
        private DateTime? _entryDate;

        [ObservableProperty]
        private DateTime? _chequeDate;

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

        [ObservableProperty]
        private double _amount;

        [ObservableProperty]
        private int _days;

        /// <summary>
        /// Filled with every ChequeStatus value in declaration order, giving the dropdown its
        /// choices.
        /// </summary>
        public ObservableCollection<ChequeStatus> CheqStatusList { get; set; } =
            new(Enum.GetValues(typeof(ChequeStatus)).Cast<ChequeStatus>());
        private ChequeStatus _cheqStatus;

        /// <summary>
        /// The setter only raises a change notification when the value differs; it does not write
        /// to the database, so assigning it alone leaves the stored status untouched.
        /// </summary>
        public ChequeStatus CheqStatus
        {
            get => _cheqStatus;
            set
            {
                if (_cheqStatus == value)
                    return;

                _cheqStatus = value;
                OnPropertyChanged(nameof(CheqStatus));
            }
        }

        /// <summary>Updates the displayed status only; the database is updated first via <see cref="UpdatedStatusAsync"/>.</summary>
        public void SetCheqStatusWithoutSave(ChequeStatus status)
        {
            if (_cheqStatus == status)
                return;

            _cheqStatus = status;
            OnPropertyChanged(nameof(CheqStatus));
        }

        [ObservableProperty]
        private bool _statusEditPopupOpen;

        /// <summary>Status selected in the quick dropdown (not saved until user confirms).</summary>
        [ObservableProperty]
        private ChequeStatus _pendingCheqStatus;

        [ObservableProperty]
        private string _statusEditRemark = string.Empty;

        [ObservableProperty]
        private DateTime? _statusEditDate = DateTime.Today;

        /// <summary>Invoked after a cheque status change has been saved.</summary>
        public Action? AfterStatusSaved { get; set; }

        /// <summary>Opens the quick-edit popup (prefilled with current <see cref="CheqStatus"/> so users only change the dropdown and optional remark).</summary>
        [RelayCommand]
        private async Task OpenStatusEditAsync()
        {
            // The prefix/entry-number pair is used only when both are non-blank and the entry
            // number is not "0". For example, prefix "CH" with entry number "0" falls back to
            // TxnId, and if TxnId is blank too the popup never opens.
            bool hasCompoundKey =
                !string.IsNullOrWhiteSpace(TxnPrefix) &&
                !string.IsNullOrWhiteSpace(TxnEntryNo) &&
                TxnEntryNo != "0";
            bool hasTxnId = !string.IsNullOrWhiteSpace(TxnId);

            if (!hasCompoundKey && !hasTxnId)
                return;

            // The popup is prefilled with the current status, today's date and an empty remark, so
            // cancelling and reopening discards earlier edits.
            PendingCheqStatus = CheqStatus;
            StatusEditDate = DateTime.Today;
            StatusEditRemark = string.Empty;

            // Any failure while reading or parsing is swallowed, leaving the remark empty, and the
            // popup still opens.
            try
            {
                string where = hasCompoundKey
                    ? $" `perfix` ='{PelbeVanDb.MEs(TxnPrefix)}' and `entryno` = '{PelbeVanDb.MEs(TxnEntryNo)}' "
                    : $" `id` ='{PelbeVanDb.MEs(TxnId)}' ";

                var rawDet = await PelbeVanDb.MySQLStringAsync(
                    $"select moredetails  from `acctransaction`  where {where}", "", false);

                if (ZendeRixHelper.IsValidJson(rawDet))
                {
                    var det = JsonConvert.DeserializeObject<AccTransMoreDetails>(rawDet);
                    if (det != null)
                        StatusEditRemark = det.chqremark ?? string.Empty;
                }
            }
            catch
            {
            }

            StatusEditPopupOpen = true;
        }

        [RelayCommand]
        private void CancelStatusEdit()
        {
            StatusEditPopupOpen = false;
        }

        [RelayCommand]
        private void ShowChequeStatusHistory()
        {
            var asp = PelbeVanFinanceHelper2.GetService();
            asp.OpenChequeHistory(this);
        }

        [RelayCommand]
        private async Task SaveChequeStatusAsync()
        {
            // A cleared date picker falls back to today, and .Date drops any time part before
            // saving.
            DateTime d = StatusEditDate ?? DateTime.Today;
            bool ok = await UpdatedStatusAsync(PendingCheqStatus, StatusEditRemark ?? string.Empty, d.Date);
            // On a false result the popup stays open so the user can pick another status or retry.
            if (ok)
                StatusEditPopupOpen = false;
        }

        private async Task<bool> UpdatedStatusAsync(ChequeStatus value, string remark, DateTime changedate)
        {
            // Staff logins are loaded first so the Username lookup for the history entry can find
            // the current user's name.
            await HrmStatic._staffLoginList.LoadStaffLoginDetails();

            bool hasCompoundKey =
                !string.IsNullOrWhiteSpace(TxnPrefix) &&
                !string.IsNullOrWhiteSpace(TxnEntryNo) &&
                TxnEntryNo != "0";

            bool hasTxnId = !string.IsNullOrWhiteSpace(TxnId);

            // Without a usable key the method returns false without any message.
            if (!hasCompoundKey && !hasTxnId)
                return false;

            string whereSql = hasCompoundKey
                ? $" `perfix` ='{PelbeVanDb.MEs(TxnPrefix)}' and `entryno` = '{PelbeVanDb.MEs(TxnEntryNo)}' "
                : $" `id` ='{PelbeVanDb.MEs(TxnId)}' ";

            var rawDet = await PelbeVanDb.MySQLStringAsync(
                $"select moredetails  from `acctransaction`  where {whereSql}", "", false);

            // Missing or invalid JSON in moredetails aborts the save, so no history entry is
            // created for such rows.
            if (!ZendeRixHelper.IsValidJson(rawDet))
                return false;

            var det = JsonConvert.DeserializeObject<AccTransMoreDetails>(rawDet);
            if (det == null)
                return false;

            // Ensures the history list exists so the Any check and Add below work when the stored
            // JSON has no list.
            det.CheqStatusList ??= new List<statusHistory>();

            // When the stored status parses as the enum, the enum values are compared. Otherwise a
            // trimmed, case-insensitive text comparison catches the same status stored in another
            // spelling.
            if (Enum.TryParse(det.CheqStatus, out ChequeStatus curStatus))
            {
                if (curStatus == value)
                {
                    MessageBox2.GetService().ShowN("This cheque already has this status.", "", 2);
                    return false;
                }
            }
            else if (string.Equals(det.CheqStatus?.Trim(), value.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox2.GetService().ShowN("This cheque already has this status.", "", 2);
                return false;
            }

            string newStatusStr = value.ToString();
            // Any history entry with the same name blocks the change, so each status can be
            // recorded at most once and a cheque cannot return to an earlier status.
            if (det.CheqStatusList.Any(h =>
                    string.Equals((h.CheqStatus ?? string.Empty).Trim(), newStatusStr,
                        StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox2.GetService().ShowN("This status is already recorded in the status history.", "", 2);
                return false;
            }

            det.CheqStatus = value.ToString();
            det.chqremark = remark ?? string.Empty;
            // The history entry records the user id, and falls back to that id as the display name
            // when no staff login matches.
            det.CheqStatusList.Add(new statusHistory
            {
                CheqStatus = value.ToString(),
                user = PelbevanPref._runtime.LoginData.userId,
                Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == PelbevanPref._runtime.LoginData.userId)?.StaffName
                           ?? PelbevanPref._runtime.LoginData.userId,
                remark = remark ?? string.Empty,
                changedate = changedate
            });

            // The whole deserialized object is serialized and written back over the moredetails
            // column, using the same key condition as the read.
            var rawStr = JsonConvert.SerializeObject(det, ZendeRixHelper.JsonSettings);
            await PelbeVanDb.MySQLWorkAsync(
                $"update `acctransaction`  set moredetails = '{PelbeVanDb.MEs(rawStr)}' where {whereSql}",
                "StatusUpdated", "");

            // The displayed status changes only after the update call, and goes through
            // SetCheqStatusWithoutSave so no second save is started.
            SetCheqStatusWithoutSave(value);
            // Lets the owner of this row react, for example by refreshing a list, once the change
            // has been written.
            AfterStatusSaved?.Invoke();

            return true;
        }
    }
}
