using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for AccountSettings.xaml
    /// </summary>
    public partial class AccountSettings : Page
    {
        /// <summary>
        /// This page has no code-behind logic beyond loading its markup.
        /// </summary>
        public AccountSettings()
        {
            InitializeComponent();
        }
    }
}
