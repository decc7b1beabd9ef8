/*
 * Code-behind for a customer group price report screen. One CGPReportVM instance serves as the
 * data context, is given a client list on load and is passed to a shared helper on search. Print
 * and Excel export both turn the same CustomerGroupList into a table. Both title it with the view
 * model's date range, formatted yyyy-MM-dd.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for vmCGPReport.xaml
    /// </summary>
    public partial class vmCGPReport : UserControl
    {
 



 
        /// <summary>
        /// The bindings, the search helper and both exports share this one instance, so the exports
        /// show whatever the last search left in it.
        /// </summary>
        private ZendeRix.VM.Sales.CGPReportVM CGPR = new ZendeRix.VM.Sales.CGPReportVM();

        public vmCGPReport()
        {
            InitializeComponent();
            DataContext = CGPR;
        }

     
     
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            CGPR.ClientViewList();
            // Set after ClientViewList, selecting the first staff entry by default.
            cmb_staffDetails.SelectedIndex = 0;
        }

        private void btn_SearchCGPR_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanInvoiceHelper.LoadCGPReport(CGPR);
        }

        private void btn_CGP_print_Click(object sender, RoutedEventArgs e)
        {
            string rptname = "Customer Group Price Wise Report From '" + CGPR.Datefrom.ToString("yyyy-MM-dd") + "' To '" + CGPR.Dateto.ToString("yyyy-MM-dd") + "' ";
            PelbeVan.cs.PelbeVanHelper1.tabletoprinttable1("CGPReport", rptname, PelbeVanHelper.ToDataTablex1(CGPR.CustomerGroupList));
        }

        private void btn_CGP_Excel_Click(object sender, RoutedEventArgs e)
        {
            List<ZendeRix.Models.ExcelModel> exlst = new List<ZendeRix.Models.ExcelModel>();
            // This is the same title as the print path. The Excel helper receives it as the report
            // name, with an empty third argument.
            string rptname = "Customer Group Price Wise Report From '" + CGPR.Datefrom.ToString("yyyy-MM-dd") + "' To '" + CGPR.Dateto.ToString("yyyy-MM-dd") + "' ";
            exlst.Add(new ZendeRix.Models.ExcelModel()
            {
                Head = "Customer Group Price Wise Report",
                table = PelbeVanHelper.ToDataTablex1(CGPR.CustomerGroupList)
            });
            PelbeVanExcelHelper.ToExcelNew(exlst, rptname, "");
        }
    }
}
