/*
 * A side-menu card whose click stores its bound SideMenuData as the shared selected menu. Once the
 * helper's _main is set, the click also loads that menu's GoTo target, passing a MenuDatas built
 * from the card's Icon, Title and Color.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.Models;

namespace PelbeVan.UI {
    /// <summary>
    /// Interaction logic for ucleftmenucard.xaml
    /// </summary>
    public partial class UCLeftMenuCard : UserControl
    {
        public UCLeftMenuCard()
        {
            InitializeComponent();
        }

        private void btnMenu_Click(object sender, RoutedEventArgs e)
        {
            PelbevanPref._runtime.Menu.SelectedMenu = DataContext as SideMenuData;
            if (null != PelbeVanMainHelper._main)
            { PelbeVanMainHelper.MenuLoad(new MenuDatas { kind = PelbevanPref._runtime.Menu.SelectedMenu.Icon, Submenu = PelbevanPref._runtime.Menu.SelectedMenu.Title, color = PelbevanPref._runtime.Menu.SelectedMenu.Color }, PelbevanPref._runtime.Menu.SelectedMenu.GoTo, true); }
        }
    }
}
