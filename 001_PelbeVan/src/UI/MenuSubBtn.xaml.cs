/*
 * A sub-menu button that, when clicked, takes the MenuDatas in its DataContext and records it
 * through PelbeVanMainHelper.memulistAiAdd. If its MainMenu differs from the title of the selected
 * side menu, it reloads that menu first. It then calls tabhide with the entry's Variable, Fun and
 * pram.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.Models;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for menusubbtn.xaml
    /// </summary>
    public partial class MenuSubBtn : UserControl
    {
        private readonly MenuDatas _data;
        public MenuSubBtn()
        {
            InitializeComponent();
        }
        public MenuSubBtn(MenuDatas data)
        {
            InitializeComponent();
            _data = data;
            DataContext = data;
        }

        private void SubMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuDatas p = DataContext as MenuDatas;
                // An empty Variable becomes "Menu" before the entry is recorded or passed to
                // tabhide.
                if (p.Variable == "") { p.Variable = "Menu"; }
                PelbeVanMainHelper.memulistAiAdd(p);
                if (PelbevanPref._runtime.Menu.SelectedMenu.Title != p.MainMenu) { PelbeVanMainHelper.MenuLoad(p, p.MainMenu, true); }
                PelbeVanMainHelper.tabhide(p, p.Variable, p.Fun, p.pram);

            }
            catch (Exception ex) { PelbeVan.cs.MessageBox1.Debug(ex.Message, "SubMenuBtn_Click"); }
        }
    }
}
