/*
 * Dashboard widget bound to the shared PelbevanPref._runtime object; its button asks the runtime's
 * multi-currency list to update rates.
 */
namespace PelbeVan.UI.Dashbord;

using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

public partial class WidgetExchangeRates : UserControl
{
    public WidgetExchangeRates()
    {
        InitializeComponent();
        DataContext = PelbevanPref._runtime;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        PelbevanPref._runtime._CurrencyList.MultiCurrency.UpdateRates();
    }
}
