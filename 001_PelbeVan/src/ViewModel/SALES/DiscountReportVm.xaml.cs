/*
 * Discount report view whose constructor sets both date pickers to the current date. The print
 * button builds a heading from the two dates and sends the dgDiscountReport grid to the shared
 * print helper.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static ZendeRix.cs.PelbeVanDb;
using static ZendeRix.cs.PelbeVanHelper1;
namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for DiscountReportVm.xaml
    /// </summary>
    public partial class DiscountReportVm : UserControl
    {
        public DiscountReportVm()
        {
            InitializeComponent();
            disdate2.SelectedDate = disdate1.SelectedDate= DateTime.Now;
        }
        private void button17_Copy1_Click(object sender, RoutedEventArgs e)
        {
            // Reads both pickers' Value directly, so each must hold a date.
            string fromtoDate = "Discount report from " + disdate1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + disdate2.SelectedDate.Value.ToString("dd/MM/yyyy");

            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("DISCOUNT REPORT", fromtoDate,  dgDiscountReport,null,null,null,null,null,null,null, 1, "Report");
        }
        private void button17_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
