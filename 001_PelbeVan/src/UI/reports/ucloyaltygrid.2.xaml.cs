using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCLoyaltyGrid.xaml
    /// </summary>
    public partial class UCLoyaltyGrid : UserControl
    {
        /// <summary>
        /// Loads the loyalty grid's XAML before any named control is used.
        /// </summary>
        public UCLoyaltyGrid()
        {
            InitializeComponent();
        }
    }
}
