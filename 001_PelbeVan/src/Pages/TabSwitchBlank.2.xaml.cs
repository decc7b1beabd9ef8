/*
 * Page code-behind that only loads its XAML content.
 */
using PelbeVan.ViewModel;
using System.Windows.Controls;

namespace PelbeVan.Pages
{
    public partial class TabSwitchBlank : Page
    {
        public TabSwitchBlank()
        {
            InitializeComponent();
        }
    }
}
