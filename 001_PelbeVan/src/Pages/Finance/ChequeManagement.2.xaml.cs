using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.ViewModel;
using PelbeVan.cs;
using PelbeVan.Controls;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for ChequeManagement.xaml
    /// </summary>
    public partial class ChequeManagement : Page
    {
        public ChequeManagement()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Key handler that passes the sender and event unchanged to PelbeVan.cs.PelbeVanHelper1.NextTab.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
