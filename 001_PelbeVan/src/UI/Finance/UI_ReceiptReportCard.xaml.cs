using System.Windows.Controls;

namespace PelbeVan.UI.Finance
{
    /// <summary>
    /// Interaction logic for UI_ReceiptReportCard.xaml
    /// </summary>
    public partial class UI_ReceiptReportCard : UserControl
    {
        /// <summary>
        /// Markup-only control. The constructor just loads its XAML.
        /// </summary>
        public UI_ReceiptReportCard()
        {
            InitializeComponent();

        }

    }

}
