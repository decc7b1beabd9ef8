/*
 * Shows requisitions between two dates. On load the range runs from the first day of the current
 * month to now. The search button passes both dates as yyyy-MM-dd to a helper that fills a new
 * InventoryListModel, which becomes the table's DataContext.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.INVENTORY
{
    /// <summary>
    /// Interaction logic for PurchaseReqReport.xaml
    /// </summary>
    public partial class PurchaseReqReport : UserControl
    {
        public PurchaseReqReport()
        {
            InitializeComponent();
        }

        private void Sear_PurReqbrn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Sear_PurReqbrn_Click_1(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// async void, so errors from the awaited load, and an unset picker's missing Value, are
        /// caught here and shown rather than escaping the click.
        /// </summary>
        public async void SearchReqReport()
        {
            try
            {
                string dateFrom = Datefrm.SelectedDate.Value.ToString("yyyy-MM-dd");
                string dateTo = Dateto.SelectedDate.Value.ToString("yyyy-MM-dd");

                var intPurMdl = new ZendeRix.Models.InvetoryModel.InventoryListModel();

                await ZendeRix.cs.PelbeVanInventoryHelper.LoadRequisitionList(intPurMdl, dateFrom, dateTo);

                listOrdersTable.DataContext = intPurMdl;
                // Refresh makes the table re-read its items after the DataContext is replaced.
                listOrdersTable.Items.Refresh();
            }
            catch (Exception erx)
            {
                MessageBox1.ShowE(erx.Message);
            }
        }

        private void Sear_PurReqbrn_Click_2(object sender, RoutedEventArgs e)
        {
            SearchReqReport();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Datefrm.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            Dateto.SelectedDate = DateTime.Now;
        }
    }
}
