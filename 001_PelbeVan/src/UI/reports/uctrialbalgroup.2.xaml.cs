/*
 * Code-behind for a trial balance group control whose account buttons open that account's
 * statement for the report period held by the control's TBGroup data context.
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
                TBSingle tb = ((sender as Button)?.DataContext as TBSingle)!;
                // A data context that is not a TBGroup makes this throw, and the exception message
                // goes to the debug message box.
                PelbeVanMainHelper2.GetService().viewAccStatement(tb.AccID!, (this.DataContext as TBGroup)!.reportFrom, (this.DataContext as TBGroup)!.reportTo);
            }
            catch (Exception ex)
            {
                MessageBox1.Debug(ex.Message, "");
            }
        }
    }
}
