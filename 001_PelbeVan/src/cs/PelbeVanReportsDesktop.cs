using System.Data;
using System.Linq;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;

namespace PelbeVan.cs
{
    /// <summary>
    /// The desktop side of the library's report commands (IPelbeVanReportsHelper, registered
    /// through PelbeVanReportsHelper2.SetService): a report's rows go to the print preview or to an
    /// Excel file the user chooses.
    /// </summary>
    public class PelbeVanReportsDesktop : IPelbeVanReportsHelper
    {
        /// <summary>The lines of a purchase-type document (purchase, return ...) as an Excel file named after the document.</summary>
        public void BillViewToExcel(object billView)
        {
            if (billView is PurchaseReturnVM ret)
                PelbeVanExcelHelper.ToExcel("Purchase Return " + ret.invMore?.InvNo, ZendeRixHelper.ToDataTablex1(ret.PurchaseList));
            else if (billView is InventoryVM inv)
                PelbeVanExcelHelper.ToExcel("Purchase " + inv.invMore?.InvNo, ZendeRixHelper.ToDataTablex1(inv.Data));
        }

        public void ComplaintReport(ComplaintsList complaints, string dateFrom, string dateTo, ReportOutputExtension output)
            => Output("COMPLAINT REPORT", $"From {dateFrom} To {dateTo}", ZendeRixHelper.ToDataTablex1(complaints?.Data), output);

        public void LeadsReport(LeadsReportModel leads, ReportOutputExtension output)
            => Output("LEADS REPORT", "", ZendeRixHelper.ToDataTablex1(leads?.LeadsListView), output);

        public void AgeingReport(AgeingReportVM vm, ReportOutputExtension output)
            => Output("AGEING REPORT", "", ZendeRixHelper.ToDataTablex1(vm.ageinggroupsreportlist), output);

        /// <summary>The item list for the weighing scale's software, saved as an Excel file.</summary>
        public void ExportWeightMechine(DataTable table)
            => PelbeVanExcelHelper.ToExcel("Weight Machine Items", table);

        private static void Output(string head, string subHead, DataTable table, ReportOutputExtension output)
        {
            if (output == ReportOutputExtension.excel)
                PelbeVanExcelHelper.ToExcel(string.IsNullOrEmpty(subHead) ? head : head + " " + subHead, table);
            else
                PelbeVanHelper1.Gridtoprinttable(head, subHead, table);
        }
    }
}
