using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Stock
{
    /// <summary>The batches expiring within FromDate..ToDate, with days left and stock.</summary>
    public partial class ExpiryReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime FromDate { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime ToDate { get; set; } = DateTime.Today.AddMonths(1);

        public ObservableCollection<ExpiryRow> ExpiryMainList { get; set; } = new();

        /// <summary>The batches whose expiry date falls in FromDate..ToDate, soonest first.</summary>
        public IEnumerable<ExpiryRow> ExpiryMainListMain =>
            ExpiryMainList.Where(x => x.Expdate.Date >= FromDate.Date && x.Expdate.Date <= ToDate.Date).OrderBy(x => x.Expdate);

        public int Itemcount => ExpiryMainListMain.Count();

        public class ExpiryRow
        {
            public string UID { get; set; } = "";
            public string Name { get; set; } = "";
            public string Nameali { get; set; } = "";
            public string Code { get; set; } = "";
            public string BatchNo { get; set; } = "";
            public string Company { get; set; } = "";
            public string Brand { get; set; } = "";
            public double Sellingprice { get; set; }
            public DateTime Mfgdate { get; set; }
            public DateTime Expdate { get; set; }
            public double Stock { get; set; }
            /// <summary>Days from today to the expiry date (negative once expired).</summary>
            public int Days => (Expdate.Date - DateTime.Today).Days;
        }

        /// <summary>Name, code or batch text the list is narrowed to (empty: all).</summary>
        public string SearchText { get; set; } = "";

        /// <summary>
        /// Loads the purchased batches whose expiry date falls in FromDate..ToDate and that still
        /// have stock (stock_available in less out), one row per item and batch, soonest first.
        /// </summary>
        public async Task LoadExpireItem()
        {
            const string sql =
                "SELECT i.`UID`, i.`Name`, i.`NameAli`, i.`code`, COALESCE(b.`Batchno`,'') AS Batchno, i.`company`, i.`Brand`, i.`SellingPrice`, " +
                "MIN(iv.`mfg`) AS mfg, MIN(iv.`exp`) AS exp, (COALESCE(y.`stock_in`,0) - COALESCE(y.`stock_out`,0)) AS Stock " +
                "FROM inventory iv JOIN items i ON i.`UID` = iv.`uid` " +
                "LEFT JOIN batches b ON b.`uid` = i.`UID` " +
                "LEFT JOIN stock_available y ON y.`uid` = i.`UID` " +
                "WHERE iv.`exp` BETWEEN @from AND @to " +
                "AND (@q = '' OR i.`Name` LIKE @like OR i.`code` LIKE @like OR b.`Batchno` LIKE @like) " +
                "GROUP BY i.`UID`, b.`Batchno` " +
                "HAVING Stock > 0 ORDER BY exp";
            var q = (SearchText ?? "").Trim();
            var dt = await PelbeVanDb.MySQLSelectAdaAsync(sql, true, new Dictionary<string, object?>
            {
                ["from"] = FromDate.Date,
                ["to"] = ToDate.Date,
                ["q"] = q,
                ["like"] = "%" + q + "%",
            });
            var rows = new ObservableCollection<ExpiryRow>();
            foreach (System.Data.DataRow r in dt.Rows)
            {
                rows.Add(new ExpiryRow
                {
                    UID = r["UID"]?.ToString() ?? "",
                    Name = r["Name"]?.ToString() ?? "",
                    Nameali = r["NameAli"]?.ToString() ?? "",
                    Code = r["code"]?.ToString() ?? "",
                    BatchNo = r["Batchno"]?.ToString() ?? "",
                    Company = r["company"]?.ToString() ?? "",
                    Brand = r["Brand"]?.ToString() ?? "",
                    Sellingprice = ZendeRixHelper.ToDouble(r["SellingPrice"]?.ToString()),
                    Mfgdate = r["mfg"] != DBNull.Value ? Convert.ToDateTime(r["mfg"]) : DateTime.MinValue,
                    Expdate = r["exp"] != DBNull.Value ? Convert.ToDateTime(r["exp"]) : DateTime.MinValue,
                    Stock = ZendeRixHelper.ToDouble(r["Stock"]?.ToString()),
                });
            }
            ExpiryMainList = rows;
            OnPropertyChanged(nameof(ExpiryMainList));
            OnPropertyChanged(nameof(ExpiryMainListMain));
            OnPropertyChanged(nameof(Itemcount));
        }
    }
}
