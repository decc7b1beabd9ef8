using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCCustPerformanceGrid.xaml
    /// </summary>
    public partial class UCCustPerformanceGrid : UserControl
    {
        /// <summary>
        /// InitializeComponent must run before any code touches the XAML's named elements.
        /// </summary>
        public UCCustPerformanceGrid()
        {
            InitializeComponent();
        }
    }
}
