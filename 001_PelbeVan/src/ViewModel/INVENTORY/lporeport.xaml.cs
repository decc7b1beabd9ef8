/*
 * Code-behind for the LPO report screen. An InventoryListModel is the data context from
 * construction onward. The load button fills its invetorylists through
 * PelbeVanInventoryHelper.LoadLpoReport. The print and Excel handlers flatten those rows into
 * PrintLPOModel records, turn them into a table with ToDataTablex1, and pass it with a title built
 * from the two date pickers. The row selected in LpoListItems drives conversion through LPOConvert
 * and the printing of a single LPO bill.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.ViewModel.INVENTORY
{
    public partial class LpoReport : UserControl
    {

        /// <summary>
        /// Holds the loaded rows and the supplier search (PurchaseSear). It is bound in the
        /// constructor, so it exists before Loaded runs.
        /// </summary>
        InventoryListModel reportModelList = new InventoryListModel();
        public LpoReport()
        {
            InitializeComponent();
            DataContext = reportModelList;

        }

        private async void Button_Click_202(object sender, RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanInventoryHelper.LoadLpoReport(reportModelList);
        }

        private void lporeport_Click_1(object sender, RoutedEventArgs e)
        {
            // Projects each loaded row into a flat record with six columns. The date becomes text
            // in year-month-day order, and the buying total comes from totalSumRound.
            ObservableCollection<PrintLPOModel> togrid = new ObservableCollection<PrintLPOModel>();
            foreach (InvetoryList list in reportModelList.invetorylists)
            {
                PrintLPOModel printLPOModel = new PrintLPOModel
                {
                    InvId = list.InvId,
                    Date = list.Date.ToString("yyyy-MM-dd"),
                    Supplier = list.Supplier,
                    TotalQty = list.TQty,
                    TotalBuyingPrice = list.totalSumRound,
                    TotalSellingPrice = list.TSP,
                };


                togrid.Add(printLPOModel);
            }
            // Both pickers must hold a date; an empty one makes Value throw before anything is
            // printed.
            string period = ("LPO Report from " + lpofrom1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + lpoto.SelectedDate.Value.ToString("dd/MM/yyyy"));
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("LPO report", period, PelbeVanHelper.ToDataTablex1(togrid));
        }
        private void Button_Click_lpo_excelR(object sender, RoutedEventArgs e)
        {
            // Repeats the print handler's projection, so a column change must be made in both
            // handlers to keep print and Excel output alike.
            ObservableCollection<PrintLPOModel> togrid = new ObservableCollection<PrintLPOModel>();
            foreach (InvetoryList list in reportModelList.invetorylists)
            {
                PrintLPOModel printLPOModel = new PrintLPOModel
                {
                    InvId = list.InvId,
                    Date = list.Date.ToString("yyyy-MM-dd"),
                    Supplier = list.Supplier,
                    TotalQty = list.TQty,
                    TotalBuyingPrice = list.totalSumRound,
                    TotalSellingPrice = list.TSP,
                };
                togrid.Add(printLPOModel);
            }
            PelbeVanExcelHelper.ToExcel("LPO Report from " + lpofrom1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + lpoto.SelectedDate.Value.ToString("dd/MM/yyyy"), PelbeVanHelper.ToDataTablex1(togrid));
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The supplier list loads first, then the first entry is selected so the filter starts
            // with a value.
            reportModelList.PurchaseSear.SupplierListLoad(true);
            SupplierName.SelectedIndex = 0;
        }

        private void convertInv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a selection, a message is shown instead of converting; any exception
                // from the conversion is shown as an error message.
                if (LpoListItems.SelectedItem != null)
                {
                    // The selected item is cast to InvetoryList, and its InvId is passed to the
                    // converter as text.
                    string invoidno = (LpoListItems.SelectedItem as ZendeRix.Models.InvetoryModel.InvetoryList).InvId.ToString();
                    PelbeVanInventoryHelper.LPOConvert(invoidno);
                }
                else
                {
                    MessageBox1.ShowI("Please select item", "", 2);
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "", 2);
            }
        }

        private void Lpo_Report_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void printlpo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no row selected the cast yields null and the dereference throws; the catch
                // below shows that as an error message.
                string _InvId = (LpoListItems.SelectedItem as InvetoryList).InvId.ToString();
                string _vendorId = (LpoListItems.SelectedItem as InvetoryList).SupplierId.ToString();

                // Uses the bill printer from the settings and passes the invoice and supplier ids
                // as strings.
                PrintBulid2.GetService().PrintLpoBill("LPO", SettingsModel._PelbevanSet.BillPrinter1, "lpo", _InvId, _vendorId);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "", 2);
            }
        }
        /// <summary>
        /// Flat row shape built by the print and Excel handlers. The string defaults keep Date and
        /// Supplier non-null when they are not set.
        /// </summary>
        public class PrintLPOModel
        {
            public int InvId { get; set; }
            public string Date { get; set; } = "";
            public string Supplier { get; set; } = "";
            public double TotalQty { get; set; }
            public double TotalBuyingPrice { get; set; }
            public double TotalSellingPrice { get; set; }
        }
    }

}
