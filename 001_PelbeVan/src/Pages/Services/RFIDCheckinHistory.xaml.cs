using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    /// <summary>
    /// Interaction logic for RFIDCheckinHistory.xaml
    /// </summary>
    public partial class RFIDCheckinHistory : Page
    {
        public RFIDCheckinHistory()
        {
            // No handlers are attached here. All behaviour is defined in the XAML.
            InitializeComponent();
        }
    }
}
