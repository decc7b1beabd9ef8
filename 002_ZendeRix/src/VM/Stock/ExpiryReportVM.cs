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
        /// Loads the batches whose expiry date falls in FromDate..ToDate and that still have stock,
        /// one row per item and batch, soonest first: each batch with its own `mfg`/`exp` and its
        /// own stock (in less out) from `batches`. An item with no batch rows at all is read from
        /// its purchase lines, with its stock from stock_available.
        /// </summary>
        public async Task LoadExpireItem()
        {
            const string sql =
                "SELECT * FROM (" +
                "SELECT i.`UID`, i.`Name`, i.`NameAli`, i.`code`, b.`batchno` AS Batchno, i.`company`, i.`Brand`, i.`SellingPrice`, " +
                "MAX(b.`mfg`) AS mfg, MAX(b.`exp`) AS exp, SUM(b.`stockin`) - SUM(b.`stockout`) AS Stock " +
                "FROM batches b JOIN items i ON i.`UID` = b.`uid` " +
                "GROUP BY i.`UID`, b.`batchno` HAVING MAX(b.`exp`) BETWEEN @from AND @to " +
                "UNION ALL " +
                "SELECT i.`UID`, i.`Name`, i.`NameAli`, i.`code`, '', i.`company`, i.`Brand`, i.`SellingPrice`, MIN(iv.`mfg`), MIN(iv.`exp`), " +
                "(SELECT SUM(COALESCE(y.`stock_in`,0) - COALESCE(y.`stock_out`,0)) FROM stock_available y WHERE y.`uid` = i.`UID`) " +
                "FROM inventory iv JOIN items i ON i.`UID` = iv.`uid` " +
                "WHERE iv.`exp` BETWEEN @from AND @to AND NOT EXISTS (SELECT 1 FROM batches b WHERE b.`uid` = i.`UID`) " +
                "GROUP BY i.`UID`) z " +
                "WHERE Stock > 0 AND (@q = '' OR z.`Name` LIKE @like OR z.`code` LIKE @like OR z.`Batchno` LIKE @like) ORDER BY exp";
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
