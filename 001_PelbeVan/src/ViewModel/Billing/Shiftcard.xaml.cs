/*
 * Shows one counter-closing card bound to the `DailyCloseVM` on `counterData`'s DataContext. It
 * fills the cash-in-hand box on load and toggles the detail flags on click.
 */
using ZendeRix.cs;
using System.Linq;
using System.Windows.Controls;
using System.Windows;

namespace PelbeVan.ViewModel.Billing
{
    /// <summary>
    /// Interaction logic for Shiftcard.xaml
    /// </summary>
    public partial class Shiftcard : UserControl
    {
        PelbeVanCounterCloseHelper.DailyCloseVM _single;
        public Shiftcard()
        {
            InitializeComponent();

        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _single = counterData.DataContext as PelbeVanCounterCloseHelper.DailyCloseVM;

            if (_single._CashCounterList is null)
            {
                return;
            }

            // Returning false stops `All` at the first match, so only the first "Cash in Hands"
            // amount is shown.
            _single._CashCounterList.ClosingSummary.Where(x => x.Details == "Cash in Hands").All(x => { CashHand.Text = x.Amount.ToString(); return false; });

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _single.showMoreDetails = !_single.showMoreDetails;
            // The two flags are kept as opposites after each toggle.
            _single.UshowMoreDetails = !_single.showMoreDetails;
        }
    }
}
