/*
 * Exchange-rate tile bound to the shared runtime preferences; its button asks the multi-currency
 * list on that same runtime object to update its rates.
 */
using PelbeVan.cs;
using PelbeVan.UI;
using ZendeRix.cs;
using ZendeRix.Models;
using System.CodeDom;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for WidgetExchangeRates.xaml
    /// </summary>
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
}
