/*
 * On load, the card takes a DailyCloseVM from counterData's DataContext and shows its "Cash in
 * Hands" summary amount in CashHand. The button then toggles the detail flags on that same view
 * model.
 */
using System.Linq;
using System.Windows.Controls;
using ZendeRix.VM;
using ZendeRix.Models;
using PelbeVan.cs;
using System.Windows;
using ZendeRix.VM.Sales;
using static ZendeRix.cs.PelbeVanCounterCloseHelper;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for Shiftcard.xaml
    /// </summary>
    public partial class Shiftcard : UserControl
    {
        DailyCloseVM _single;
        public Shiftcard()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {


            _single = counterData.DataContext as DailyCloseVM;
            if (_single._CashCounterList == null) return;

            // All stops at the first element for which the lambda returns false, so only the first
            // matching summary's amount is written.
            _single._CashCounterList.ClosingSummary.Where(x => x.Details == "Cash in Hands")
            .All(x =>
            {
                CashHand.Text = x.Amount.ToString();
                return false;
            });
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            _single.showMoreDetails = !_single.showMoreDetails;
            // Runs after the toggle, so UshowMoreDetails always ends up as the opposite of the new
            // showMoreDetails.
            _single.UshowMoreDetails = !_single.showMoreDetails;
        }
    }
}
