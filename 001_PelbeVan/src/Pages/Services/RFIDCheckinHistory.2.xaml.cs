using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    /// <summary>
    /// Interaction logic for RFIDCheckinHistory.xaml
    /// </summary>
    public partial class RFIDCheckinHistory : Page
    {
        /// <summary>
        /// This page only loads its XAML and has no code-behind handlers.
        /// </summary>
        public RFIDCheckinHistory()
        {
            InitializeComponent();
        }
    }
}
