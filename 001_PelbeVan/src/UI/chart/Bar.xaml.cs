using System.Windows.Controls;

namespace PelbeVan.UI.chart
{
    /// <summary>
    /// Interaction logic for Bar.xaml
    /// </summary>
    public partial class Bar : UserControl
    {
        /// <summary>
        /// Chart control; the chart is declared in XAML as "ch" with no series set here.
        /// </summary>
        public Bar()
        {
            InitializeComponent();
        }
    }
}
