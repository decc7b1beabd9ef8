/*
 * Shows a pie chart of three sums: sales, expenses and purchases dated earlier than a week before
 * now. Each sum is read from the database as a single value when the control is created. The
 * series are kept in a static property, so every new instance replaces what an earlier one set,
 * and they are then handed to the pai chart.
 */
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using SkiaSharp;
using System.Windows.Controls;
using LiveChartsCore.SkiaSharpView.WPF;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.SkiaSharpView.Painting;
using System.Collections.Generic;

namespace PelbeVan.ViewModel.Chart
{
    /// <summary>
    /// Interaction logic for paibasic.xaml
    /// </summary>
    public partial class paibasic : UserControl
    {
        public static IEnumerable<ISeries> Series { get; set; }
        public paibasic()
        {
            InitializeComponent();
            Series = new ISeries[]
             {
            new PieSeries<double> { Values = new double[] {ZendeRix.cs.ZendeRixHelper.ToDouble(ZendeRix.cs.PelbeVanDb.MySQLString("SELECT round(sum(GTotal),2) FROM sales_items where `Date` < NOW() - INTERVAL 1 WEEK"))}, Name = "Sales" },
            new PieSeries<double> { Values = new double[] {ZendeRix.cs.ZendeRixHelper.ToDouble(ZendeRix.cs.PelbeVanDb.MySQLString("SELECT round(sum(Amount),2) FROM expence where `Date` < NOW() - INTERVAL 1 WEEK"))}, Name = "Expence" },
            new PieSeries<double> { Values = new double[] { ZendeRix.cs.ZendeRixHelper.ToDouble(ZendeRix.cs.PelbeVanDb.MySQLString("SELECT round(sum(TotalPrice),2) FROM inventory where `Date` < NOW() - INTERVAL 1 WEEK")) }, Name = "Purchase" },
             };
            // The assignment has to follow InitializeComponent, because pai exists only after the
            // markup is loaded.
            pai.Series = Series;
        }
    }
}
