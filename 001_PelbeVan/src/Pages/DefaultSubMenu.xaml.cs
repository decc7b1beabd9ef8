/*
 * Code-behind for a page with no logic of its own; it only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using PelbeVan.ViewModel;
using ZendeRix.Models;

namespace PelbeVan.Pages
{
    /// <summary>
    /// Interaction logic for DefaultSubMenu.xaml
    /// </summary>
    public partial class DefaultSubMenu : Page
    {
        public DefaultSubMenu() { InitializeComponent(); }
    }
}
