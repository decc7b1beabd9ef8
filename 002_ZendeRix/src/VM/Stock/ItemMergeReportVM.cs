using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// The item merges of a period (001 Pages/Stock/ItemMergeReport): the rows the item merge
    /// (Item_MergeVM) writes to the user log with mode 'Item Merge', with the kept item and the
    /// item merged into it, who did it and when.
    /// </summary>
    public partial class ItemMergeReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today.AddMonths(-1);
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        /// <summary>Part of an item's id or name (either side of the merge); empty lists all.</summary>
        [ObservableProperty] public partial string SearchText { get; set; } = "";
        [ObservableProperty] public partial bool IsLoading { get; set; }

        public ObservableCollection<ItemMergeRow> MergeList { get; } = new();

        public int TotalMerges => MergeList.Count;

        public ICommand SearchBtn => new ZendeRix.Models.RelayCommand(async _ => await LoadData());

        /// <summary>Reads the merges of DateFrom..DateTo (whole days), newest first.</summary>
        public async Task LoadData()
        {
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                const string sql =
                    "SELECT `time`, `userlog`, `moredetails`->>'$.masterId' AS `masterId`, `moredetails`->>'$.masterName' AS `masterName`, " +
                    "`moredetails`->>'$.otherId' AS `otherId`, `moredetails`->>'$.otherName' AS `otherName` " +
                    "FROM `userlog` WHERE `moredetails`->>'$.mode' = 'Item Merge' " +
                    "AND DATE(`time`) BETWEEN @from AND @to " +
                    "AND (@search = '' OR CONCAT_WS(' ', `moredetails`->>'$.masterId', `moredetails`->>'$.masterName', " +
                    "`moredetails`->>'$.otherId', `moredetails`->>'$.otherName') LIKE CONCAT('%', @search, '%')) " +
                    "ORDER BY `time` DESC";
                var pars = new Dictionary<string, object?>
                {
                    ["@from"] = DateFrom.Date,
                    ["@to"] = DateTo.Date,
                    ["@search"] = (SearchText ?? "").Trim(),
                };
                var rows = new List<ItemMergeRow>();
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, r => new ItemMergeRow
                {
                    Date = r.IsDBNull(r.GetOrdinal("time")) ? null : r.GetDateTime("time"),
                    User = PelbeVanDb.SafeStr(r, "userlog"),
                    MasterId = PelbeVanDb.SafeStr(r, "masterId"),
                    MasterName = PelbeVanDb.SafeStr(r, "masterName"),
                    OtherId = PelbeVanDb.SafeStr(r, "otherId"),
                    OtherName = PelbeVanDb.SafeStr(r, "otherName"),
                }, parameters: pars))
                {
                    row.SlNo = rows.Count + 1;
                    rows.Add(row);
                }
                MergeList.Clear();
                foreach (var row in rows) MergeList.Add(row);
                OnPropertyChanged(nameof(TotalMerges));
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>One merge: the item kept (Master) and the item merged into it (Other).</summary>
        public class ItemMergeRow
        {
            public int SlNo { get; set; }
            public DateTime? Date { get; set; }
            public string User { get; set; } = "";
            public string MasterId { get; set; } = "";
            public string MasterName { get; set; } = "";
            public string OtherId { get; set; } = "";
            public string OtherName { get; set; } = "";
        }
    }
}
