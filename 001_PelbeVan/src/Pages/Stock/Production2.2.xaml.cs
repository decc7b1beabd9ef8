/*
 * Code-behind that builds the page, forwards key events to the shared tab helper, and focuses the
 * uidx box once the page has loaded.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.PProduction;
using System.Windows.Controls;
using System.Windows.Input;


namespace PelbeVan.Pages.Stock;

public partial class Production2 : Page
{
    public Production2()
    {
        InitializeComponent();

    }
    private void NextTab(object sender, KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }

    private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        uidx.Focus();
    }
}
