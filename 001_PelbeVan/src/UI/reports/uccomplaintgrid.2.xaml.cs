using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCComplaintGrid.xaml
    /// </summary>
    public partial class UCComplaintGrid : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML layout; named controls are null before it runs.
        /// </summary>
        public UCComplaintGrid()
        {
            InitializeComponent();
        }
    }
}
