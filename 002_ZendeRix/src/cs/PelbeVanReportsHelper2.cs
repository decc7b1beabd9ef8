using System;
using ZendeRix.Constants;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>Report exports the desktop front end implements (Excel/print of a bill view, complaint report).</summary>
    public interface IPelbeVanReportsHelper
    {
        /// <summary>Exports the rows the given bill view shows to Excel.</summary>
        void BillViewToExcel(object billView);

        void ComplaintReport(ComplaintsList complaints, string dateFrom, string dateTo, ReportOutputExtension output);

        /// <summary>Prints or exports the leads the leads report shows.</summary>
        void LeadsReport(LeadsReportModel leads, ReportOutputExtension output);

        /// <summary>Prints or exports the ageing groups of the ageing report.</summary>
        void AgeingReport(ZendeRix.VM.AgeingReportVM vm, ReportOutputExtension output);

        /// <summary>Saves the item list for the weighing scale's software.</summary>
        void ExportWeightMechine(System.Data.DataTable table);
    }

    /// <summary>Holds the report service the running app registered at startup.</summary>
    public class PelbeVanReportsHelper2
    {
        public static IPelbeVanReportsHelper _currentService;

        public static void SetService(IPelbeVanReportsHelper service)
        {
            _currentService = service;
        }

        public static IPelbeVanReportsHelper GetService()
        {
            if (_currentService == null) throw new InvalidOperationException("PelbeVanReportsHelper service is not set.");
            return _currentService;
        }
    }
}
