/*
 * Page whose code-behind only loads the content defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.ViewModel;
using ZendeRix.Constants;

namespace PelbeVan.Pages.Finance
{
    public partial class AccountManagement : Page
    {
        public AccountManagement()
        {
            InitializeComponent();
        }
    }
}
