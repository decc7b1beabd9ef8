/*
 * Builds dashboard chart series from database sums and stores them in static properties, so each
 * new instance replaces what any earlier one set. The pie slices start with placeholder values and
 * then receive their real sales, expense and purchase totals, looked up by series name. Each bar
 * series holds one column per date from a grouped query, and the two line series hold fixed
 * values.
 */
using System.Collections.Generic;
using System.Linq;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Data;
using LiveChartsCore.SkiaSharpView.WPF;

namespace PelbeVan.ViewModel.Chart
{
    public class DashBordModel
    {
        public static IEnumerable<ISeries> Series { get; set; }

        public static IEnumerable<ISeries> Series1 { get; set; }

        public static ISeries[] SeriesBar { get; set; }

        public DashBordModel()
        {
            // Each slice starts at 2000 and is overwritten further down by matching on Name, so
            // renaming a slice here without changing those lookups leaves it at 2000.
            Series = new ISeries[]
             {
            new PieSeries<double> { Values = new double[] { 2000 }, Name = "Sales" },
            new PieSeries<double> { Values = new double[] { 2000 }, Name = "Expence" },
            new PieSeries<double> { Values = new double[] { 2000 }, Name = "Purchase" },
             };
       
            // The two line series have fixed values and differ only in LineSmoothness: 0 draws
            // straight segments and 1 draws fully smoothed curves.
            Series1 = new ISeries[]
            {
            new LineSeries<double>
            {
                Values = new double[] { 2, 0, 6, 0, 0, 0 },
                Fill = null,
                GeometrySize=0,
                LineSmoothness=0,
            },
            new LineSeries<double>
            {
                Values = new double[] { 4, 6, 7, 2, 1, 2 },
                Fill = null,
                GeometrySize=0,
                LineSmoothness=1,
            }
            };

            // Each query groups by Date, so a bar series gets one value per date earlier than a
            // week before now, in the order the rows come back.
            SeriesBar = new List<ISeries>
            {weekdata("Sales","SELECT round(sum(GTotal),2) as Gtotal FROM sales_items where `Date` < NOW() - INTERVAL 1 WEEK group by `Date`"),
            weekdata("Expence", "SELECT round(sum(Amount), 2) as Gtotal FROM expence where `Date` < NOW() - INTERVAL 1 WEEK group by `Date`"),
            weekdata("Purchase", "SELECT round(sum(TotalPrice),2) as Gtotal FROM inventory where `Date` < NOW() - INTERVAL 1 WEEK group by `Date`"),
            }.ToArray();

            double sales = ZendeRix.cs.ZendeRixHelper.ToDouble(ZendeRix.cs.PelbeVanDb.MySQLString("SELECT round(sum(GTotal),2) FROM sales_items where `Date` < NOW() - INTERVAL 1 WEEK"));
            double expence = ZendeRix.cs.ZendeRixHelper.ToDouble(ZendeRix.cs.PelbeVanDb.MySQLString("SELECT round(sum(Amount),2) FROM expence where `Date` < NOW() - INTERVAL 1 WEEK"));
            double inventory = ZendeRix.cs.ZendeRixHelper.ToDouble(ZendeRix.cs.PelbeVanDb.MySQLString("SELECT round(sum(TotalPrice),2) FROM inventory where `Date` < NOW() - INTERVAL 1 WEEK"));
            // All is used only for its side effect: because the lambda returns true, it visits
            // every matching series and sets its Values.
            Series.Where(a => a.Name == "Sales").All(y => { y.Values = new double[] { sales }; return true; });
            Series.Where(a => a.Name == "Expence").All(y => { y.Values = new double[] { expence }; return true; });
            Series.Where(a => a.Name == "Purchase").All(y => { y.Values = new double[] { inventory }; return true; });
        }

        /// <summary>
        /// Returns each Gtotal as text in row order, or an empty array when the query yields null.
        /// </summary>
        private string[] weekdataS(string sql)
        {
            List<string> L1 = new List<string>();

            DataTable dt = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(sql, "");
            if (dt != null)
                foreach (DataRow Mrow in dt.Rows)
                {
                    L1.Add(Mrow["Gtotal"].ToString());
                }
            return L1.ToArray();
        }

        private ColumnSeries<double> weekdata(string name, string sql)
        {
            var chart = new ColumnSeries<double>();
            chart.Name = name;
            {
                DataTable dt = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(sql, "");
                List<double> _l1 = new List<double>();
                if (dt != null) { foreach (DataRow Mrow in dt.Rows) { _l1.Add(ZendeRix.cs.ZendeRixHelper.ToDouble(Mrow["Gtotal"].ToString())); } }
                chart.Values = _l1.ToArray();

            }
            return chart;
        }



    }
}
