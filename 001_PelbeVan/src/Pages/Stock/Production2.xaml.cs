/*
 * Code-behind for a production page that sends its key events to a shared helper and puts keyboard
 * focus in uidx once it loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.Stock
{
    public partial class Production2 : System.Windows.Controls.Page
    {
        public Production2()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Key handler shared by the page's fields; the behaviour is in PelbeVan.cs.PelbeVanHelper1.NextTab.
        /// </summary>
        void NextTab(object sender, KeyEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);

        /// <summary>
        /// Focus goes to uidx when loading finishes, so entry on this page starts in that field.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            uidx.Focus();
        }
    }
}
