using ZendeRix.Models;
using ZendeRix.VM.Services;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// The technician report: empties the list, lists the job cards of the period for the
        /// technician picked in the search (Agent: a staff id or a part of a name; "All" or empty
        /// for everyone), then totals the agents' commission (`agentac`.`commi`) on the listed bills.
        /// </summary>
        public static async Task TechnisionReport(TechnisionReportVM reportModel)
        {
            var m = reportModel.SearchJobCard;
            try
            {
                m.ShowProgressBar = true;
                reportModel.ClearTechnisionList();

                DateTime from = m.DateFrom.Date, to = m.DateTo.Date;
                if (to < from) (from, to) = (to, from);

                var technician = TechnicianFilter.All;
                string agent = (m.Agent ?? "").Trim();
                if (agent != "" && !agent.Equals("All", StringComparison.OrdinalIgnoreCase))
                {
                    var staff = m.AgentList?.FirstOrDefault(x => x.id_staff_reg == agent || x.id == agent);
                    technician = staff != null
                        ? new TechnicianFilter { Id = staff.id_staff_reg }
                        : new TechnicianFilter { Name = agent };
                }

                await new PelbeVanInvoiceHelper().SearchJobCardTechAsync(reportModel, from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"), technician);

                // Commission per bill and agent, over the period's agent entries.
                var commission = new Dictionary<(string, string), double>();
                await foreach (var (inv, ag, commi) in PelbeVanDb.MySQLStreamAsync(
                    "SELECT `InvoiceNo`, `Agent`, COALESCE(SUM(`commi`),0) AS 'commi' FROM `agentac` WHERE `Date` BETWEEN @from AND @to " +
                    "AND COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.BillStatus' ELSE NULL END, '') != 'Disabled' GROUP BY `InvoiceNo`, `Agent`;",
                    r => (r["InvoiceNo"]?.ToString() ?? "", r["Agent"]?.ToString() ?? "", ZendeRixHelper.ToDouble(r["commi"])),
                    parameters: new Dictionary<string, object?> { ["@from"] = from.ToString("yyyy-MM-dd"), ["@to"] = to.ToString("yyyy-MM-dd") }))
                {
                    commission[(inv, ag)] = commi;
                }
                reportModel.TotalCommission = reportModel.TechnisionList
                    .Where(x => !string.IsNullOrEmpty(x.invNo))
                    .Sum(x => commission.TryGetValue((x.invNo, x.TechnisionId), out var c) ? c : 0);

                if (reportModel.TechnisionList.Count == 0)
                    MessageBox2.GetService().ShowN("No results found!", "", 2);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "TechnisionReport");
            }
            finally
            {
                m.ShowProgressBar = false;
            }
        }
    }
}
