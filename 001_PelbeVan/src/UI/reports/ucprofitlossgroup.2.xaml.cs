/*
 * Code-behind for a profit and loss group control whose account buttons open an account statement:
 * the clicked button's TBSingle supplies the account, and the control's TBGroup supplies the
 * report period.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.LargeQueryModel;
using System;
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
                TBSingle tb = ((sender as Button)?.DataContext as TBSingle)!;
                TBGroup? gr = this.DataContext as TBGroup;
                // Without a TBGroup data context, both ends of the range fall back to today.
                var from = gr == null ? DateTime.Today : gr.reportFrom;
                var to = gr == null ? DateTime.Today : gr.reportTo;
                PelbeVanMainHelper2.GetService().viewAccStatement(tb.AccID!, from, to);
            }
            catch (Exception ex)
            {
                // A failure, such as a button whose data context is not a TBSingle, ends up here
                // as a debug message.
                MessageBox1.Debug(ex.Message, "");
            }
        }
    }
}
