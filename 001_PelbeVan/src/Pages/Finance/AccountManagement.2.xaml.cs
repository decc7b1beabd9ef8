/*
 * Code-behind for the account management page; it only initializes the components declared in XAML
 * and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using Wpf.Ui.Controls;
using ZendeRix.Properties.language;
using PelbeVan.Controls;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for AccountManagement.xaml
    /// </summary>
    public partial class AccountManagement : Page
    {
        public AccountManagement()
        {
            InitializeComponent();
        }
    }
}
