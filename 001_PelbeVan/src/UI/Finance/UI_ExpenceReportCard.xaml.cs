using System.Windows.Controls;

namespace PelbeVan.UI.Finance
{
    /// <summary>
    /// Interaction logic for UI_ExpenceReportCard.xaml
    /// </summary>
    public partial class UI_ExpenceReportCard : UserControl
    {
        /// <summary>
        /// Markup-only control. The constructor just loads its XAML.
        /// </summary>
        public UI_ExpenceReportCard()
        {
            InitializeComponent();
        }
    }
}
