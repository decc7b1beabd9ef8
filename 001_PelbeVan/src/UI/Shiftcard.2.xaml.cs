/*
 * Card that takes a DailyCloseVM from counterData's DataContext on load and writes the "Cash in
 * Hands" summary amount into CashHand. Its button flips the view model's two detail flags.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Sales;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for Shiftcard.xaml
    /// </summary>
    public partial class Shiftcard : UserControl
    {
        public Shiftcard()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Set only in UserControl_Loaded; Button_Click relies on it being assigned first.
        /// </summary>
        DailyCloseVM _single;

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _single = counterData.DataContext as DailyCloseVM;
            if (_single._CashCounterList == null)
                return;
            // The lambda returns false, so All stops after the first match and only that entry's
            // amount is written.
            _single._CashCounterList.ClosingSummary.Where(x => x.Details == "Cash in Hands").All(x => { CashHand.Text = x.Amount.ToString(); return false; });
        }
        void Button_Click(object sender, RoutedEventArgs e)
        {
            _single.showMoreDetails = !_single.showMoreDetails;
            // Derived from the already flipped value, so the two flags always end opposite.
            _single.UshowMoreDetails = !_single.showMoreDetails;
        }



    }
}
