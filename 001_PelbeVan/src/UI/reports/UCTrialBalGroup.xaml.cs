/*
 * Opens an account statement from a trial-balance group row, taking the account from the clicked
 * button's row and the period from this control's TBGroup.
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.LargeQueryModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCTrialBalGroup.xaml
    /// </summary>
    public partial class UCTrialBalGroup : UserControl
    {
        public UCTrialBalGroup()
        {
            InitializeComponent();
        }

        private void btnAccountsView_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = (sender as Wpf.Ui.Controls.Button).DataContext as TBSingle;

                // Unlike the profit-and-loss group, there is no date fallback here: a missing
                // TBGroup throws, and the catch below handles it.
                ZendeRix.cs.PelbeVanMainHelper2.GetService().viewAccStatement(item.AccID, (DataContext as TBGroup).reportFrom, (DataContext as TBGroup).reportTo);

            }
            catch (Exception ex)
            {
                MessageBox1.Debug(ex.Message);
            }
        }
    }
}
