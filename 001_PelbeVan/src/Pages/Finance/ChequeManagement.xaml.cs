/*
 * Code-behind for a page whose only logic is a key handler that passes keyboard focus moves to the
 * shared PelbeVanHelper1.NextTab helper, with layout and bindings left to the XAML.
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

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

        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
