/*
 * Builds a technician report from job cards whose stored date falls in a given range. It first
 * loads every staff id and first name into a dictionary, because the job-card loop uses it to fill
 * in missing names. It then streams the matching job cards and works out each card's technician id
 * and name. Cards are filtered by technician and customer, stamped with a serial number and total,
 * and a copy is appended to the report's technician list.
 */
using MySqlConnector;
using ZendeRix.Models;
using ZendeRix.Models.AccountModel;
using ZendeRix.Models.DayBook;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.ServiceModel;
using ZendeRix.Models.StaffModel;
using ZendeRix.Models.TechML;
using ZendeRix.VM;
using ZendeRix.VM.Controllers;
using ZendeRix.VM.Services;
using ZendeRix.VM.ViewModels.Services.JobCardfilters;
using ZendeRix.VM.ViewModels.Services.JobCardfilters.BindingViewModels;
using System.Data;
using System.Text;


// ReSharper disable All

namespace ZendeRix.cs;

public partial class PelbeVanInvoiceHelper
{

    /// <summary>
    /// Streams every matching JobCard row from MySQL and adds the rows of the matching
    /// technician to the report's technician list.
    /// </summary>
    public async Task SearchJobCardTechAsync(TechnisionReportVM reportModel, string dateFrom, string dateTo, TechnicianFilter technician)
    {
        var m = reportModel.SearchJobCard;

        string docNo = "COALESCE(NULLIF(TRIM(j.`moredetails`->>'$.invNo'),''), j.`moredetails`->>'$.jobNo', '')";
        // Builds an OR of LIKE tests on the JSON id, one per prefix; the query wraps it in NOT to
        // drop those cards.
        string types = string.Join(" OR ", new[] { "sales_items", "orders", "estimate" }.Select(t => $"j.`moredetails`->>'$.id' LIKE '$.{t}%'"));

        // A null date becomes an empty string before escaping; both values are quoted into the
        // BETWEEN clause.
        string safeFrom = MySqlHelper.EscapeString(dateFrom ?? "");
        string safeTo = MySqlHelper.EscapeString(dateTo ?? "");

        string sql = $@" SELECT j.`moredetails` AS 'moredetails',
                COALESCE(NULLIF({Gv("sales_items")}, 0), NULLIF({Gv("orders")}, 0), NULLIF({Gv("estimate")}, 0), 0) AS 'GTotal'
                FROM `jobcard` j
                WHERE COALESCE(j.`moredetails`->>'$.disable','') != 'true'
                  AND (STR_TO_DATE(j.`moredetails`->>'$.date','%Y-%m-%d') BETWEEN '{safeFrom}' AND '{safeTo}')
                  AND NOT ({types})";

        // Cache technician names once per call.
        var staffNames = new Dictionary<string, string>();

        await foreach (var (id, fname) in PelbeVanDb.MySQLStreamAsync(
            "SELECT `idstaff_register`, `fname_staff` FROM `staff_register`",
            r => (
                r["idstaff_register"] is DBNull ? "" : r["idstaff_register"].ToString() ?? "",
                r["fname_staff"] is DBNull ? "" : r["fname_staff"].ToString() ?? "")))
        {
            // A duplicate staff id keeps the last name read.
            staffNames[id] = fname;
        }


        // Serials continue after existing entries: with 3 already listed, the first added card
        // gets "4".
        int i = reportModel.TechnisionList.Count;


        await foreach (var (md, gTotal) in PelbeVanDb.MySQLStreamAsync(sql, r => (
            ZendeRixHelper.TryDeserialize<JobCardMain>(r.GetString("moredetails")),
            r.GetDouble("GTotal"))))
        {
            // Rows whose JSON could not be turned into a JobCardMain come back null and are
            // skipped.
            if (md == null)
                continue;

            var staff = md.JobCardMd?.Data?.FirstOrDefault(x =>
                string.Equals(x.UiType, "ComboBox", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.dbdatas, "Staff", StringComparison.OrdinalIgnoreCase));

            // A stored technician id wins; otherwise the value of the first Staff combo box is
            // used, else an empty string.
            string techId = !string.IsNullOrWhiteSpace(md.TechnisionId)
                ? md.TechnisionId
                : staff?.val ?? "";

            // Name falls back to the staff lookup, then to the id itself, so an unknown id still
            // yields a name.
            string techName = !string.IsNullOrWhiteSpace(md.TechnisionName)
                ? md.TechnisionName
                : staffNames.TryGetValue(techId, out var n) ? n : techId;

            // Skip if technician has no identifiable name.
            if (string.IsNullOrWhiteSpace(techName))
                continue;

            if (!technician.Matches(techId, techName))
                continue;


            // A customer id filter needs an exact match; the name filter applies only when no id
            // is set and is a trimmed, case-insensitive substring test.
            if (!string.IsNullOrEmpty(m.CustomerId) && md.cusid != m.CustomerId)
                continue;
            if (string.IsNullOrEmpty(m.CustomerId) && !string.IsNullOrWhiteSpace(m.CustomerName) &&
                !(md.cusName ?? "").Contains(m.CustomerName.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;

            // Stamp normalized technician fields (ViewTab / Print read these first)
            md.TechnisionId = techId;
            md.TechnisionName = techName;
            md.slno=(++i).ToString();
            md.GTotal = gTotal;


            reportModel.AddTechnisionList(md.ShallowCopy());
        }
    }
}
