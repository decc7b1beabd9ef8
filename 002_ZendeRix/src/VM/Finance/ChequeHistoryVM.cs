using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// The status history of one cheque (001 Finance/ChequeHistory): the status changes stored in
    /// the voucher's moredetails (CheqStatusList), newest first; a voucher with no list shows its
    /// current status as the one entry.
    /// </summary>
    public partial class ChequeHistoryVM : ObservableObject
    {
        public SingleChequeModel Cheque { get; }

        public ObservableCollection<statusHistory> History { get; } = new();

        public bool HasHistory => History.Count > 0;

        public ChequeHistoryVM(SingleChequeModel cheque)
        {
            Cheque = cheque ?? new SingleChequeModel();
            _ = LoadHistory();
        }

        /// <summary>Reads the voucher's details (by its prefix and entry number, else its id) and lists the status changes.</summary>
        public async Task LoadHistory()
        {
            string sql;
            var pars = new Dictionary<string, object?>();
            if (!string.IsNullOrEmpty(Cheque.TxnEntryNo))
            {
                sql = "SELECT `moredetails` FROM `acctransaction` WHERE `perfix` = @prefix AND `entryno` = @entry AND `PelbevanRef` != 'Disable' LIMIT 1;";
                pars["@prefix"] = Cheque.TxnPrefix ?? "";
                pars["@entry"] = Cheque.TxnEntryNo;
            }
            else
            {
                sql = "SELECT `moredetails` FROM `acctransaction` WHERE `id` = @id LIMIT 1;";
                pars["@id"] = Cheque.TxnId ?? "";
            }
            string json = await PelbeVanDb.MySQLStringAsync(sql, pars);
            var more = ZendeRixHelper.TryDeserialize<AccTransMoreDetails>(json) ?? new AccTransMoreDetails();

            var rows = (more.CheqStatusList ?? new List<statusHistory>()).ToList();
            if (rows.Count == 0 && !string.IsNullOrWhiteSpace(more.CheqStatus))
                rows.Add(new statusHistory
                {
                    CheqStatus = more.CheqStatus.Trim(),
                    remark = more.chqremark ?? "",
                    changedate = Cheque.ChequeDate ?? Cheque.EntryDate ?? DateTime.Now,
                });

            History.Clear();
            foreach (var row in rows.OrderByDescending(r => r.changedate))
            {
                if (string.IsNullOrWhiteSpace(row.Username)) row.Username = row.user ?? "";
                History.Add(row);
            }
            OnPropertyChanged(nameof(HasHistory));
        }
    }
}
