/*
 * Code-behind for a user control whose constructor only loads its XAML markup; no data or chart
 * series are set here.
 */
using System.Windows.Controls;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore;


namespace PelbeVan.ViewModel.Chart
{
    /// <summary>
    /// Interaction logic for WeekBar.xaml
    /// </summary>
    public partial class WeekBar : UserControl
    {
        public WeekBar()
        {
            InitializeComponent();
        }
    }
}
