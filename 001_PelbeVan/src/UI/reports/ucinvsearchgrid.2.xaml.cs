using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCInvSearchGrid.xaml
    /// </summary>
    public partial class UCInvSearchGrid : UserControl
    {
        /// <summary>
        /// Builds the grid from its XAML; the control keeps no state in code.
        /// </summary>
        public UCInvSearchGrid()
        {
            InitializeComponent();
        }
    }
}
