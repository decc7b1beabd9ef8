/*
 * Code-behind for the account settings page; it only initializes the components declared in XAML
 * and adds no logic of its own.
 */
using PelbeVan.ViewModel;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Properties.language;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for AccountSettings.xaml
    /// </summary>
    public partial class AccountSettings : Page
    {
        public AccountSettings()
        {
            InitializeComponent();
        }
    }
}
