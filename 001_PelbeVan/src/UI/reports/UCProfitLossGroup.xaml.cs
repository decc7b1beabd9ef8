/*
 * Opens the account statement for a profit-and-loss group row, using the account from the clicked
 * row and the report period from this control's TBGroup.
 */
using PelbeVan.cs;
using ZendeRix.Models;
using static ZendeRix.Models.LargeQueryModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCProfitLossGroup.xaml
    /// </summary>
    public partial class UCProfitLossGroup : UserControl
    {
        public UCProfitLossGroup()
        {
            InitializeComponent();
        }

        private void btnAccountsView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's DataContext is the row's TBSingle, while this control's own
                // DataContext is the TBGroup.
                var item = (sender as Button).DataContext as TBSingle;
                var tb = DataContext as TBGroup;
                // Without a TBGroup context, both bounds fall back to today, so the statement
                // covers a single day.
                var from = tb is null ? DateTime.Today : tb.reportFrom;
                var to = tb is null ? DateTime.Today : tb.reportTo;

                ZendeRix.cs.PelbeVanMainHelper2.GetService().viewAccStatement(item.AccID, from, to);
            }
            catch (Exception ex)
            {
                MessageBox1.Debug(ex.Message);
            }
        }
    }
}
