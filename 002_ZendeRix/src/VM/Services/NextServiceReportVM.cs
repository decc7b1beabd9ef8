/*
 * Builds a report of job cards whose next service falls inside a chosen date range, and lets the
 * user view, preview and save them as PDF. The constructor sets a default range and starts
 * InitializeAsync. That loads customers, staff, job titles and statuses, applies the default
 * filters and runs a first search that shows no empty-result toast. SearchNextService loads
 * per-type service templates from the jobcard preferences and streams job rows from the SQL that
 * BuildNextServiceJobSql builds from the current filters. For each row it works out the next
 * service date and keeps the rows that fall inside the range and match the free-text search.
 * IsLoading stops searches from overlapping, and the shared JobCardSearch object holds every
 * filter these methods read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static ZendeRix.cs.PelbeVanInvoiceHelper;
using ZendeRix.Constants;

namespace ZendeRix.VM.Services
{
    public class NextServiceReportVM : JobCardMainReportModel
    {
        #region `Properties`

        /// <summary>
        /// Defaults the range to run from today to the last day of next month; DaysInMonth returns
        /// 28 to 31, so from any day in January, DateTo lands on the last day of February.
        /// </summary>
        public NextServiceReportVM()
        {
            JobCardSearch.DateFrom = DateTime.Today;
            DateTime nextMonth = DateTime.Today.AddMonths(1);
            JobCardSearch.DateTo = new DateTime(nextMonth.Year, nextMonth.Month, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month));
            // The load is started but not awaited, so the constructor returns before the filters
            // and results are filled.
            _ = InitializeAsync();
        }

        #endregion

        #region `Methods`

        /// <summary>
        /// Customers and staff load first, and titles and statuses are awaited before
        /// ApplyDefaultJobFilters runs; the first search passes false, so an empty report on
        /// opening shows no message.
        /// </summary>
        private async Task InitializeAsync()
        {
            await Loading();

            await JobCardSearch.LoadJobTitles();
            await JobCardSearch.LoadJobStatus();
            JobCardSearch.ApplyDefaultJobFilters();
            await SearchNextService(false);
        }

        private async Task Loading()
        {
            await PelbeVanInvoiceHelper.LoadAllCustomer();
            await JobCardSearch.JobStaffLoad();
        }


        /// <summary>
        /// Each read of these command properties builds a new command object; Search and Reload
        /// both run the same search with the empty-result toast enabled.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public IAsyncCommand SearchBtn { get => new RelayCommandAsync(async _ => await SearchClick()); }

        [Newtonsoft.Json.JsonIgnore]
        public IAsyncCommand ReloadBtn { get => new RelayCommandAsync(async _ => await SearchClick()); }

        [Newtonsoft.Json.JsonIgnore]
        public ICommand MouseBtn { get => new RelayCommand<object>(Mouseclick); }

        [Newtonsoft.Json.JsonIgnore]
        public ICommand pdfBtn { get => new RelayCommand<JobCardMain>(pdfClick); }

        [Newtonsoft.Json.JsonIgnore]
        public ICommand KeydownCusBtn { get => new RelayCommand(KeydownCusClick); }

        /// <summary>
        /// Clears both the selected customer and its id, so the next query drops the customer
        /// condition.
        /// </summary>
        private void KeydownCusClick(object obj)
        {
            JobCardSearch.SelectCustomer = null;
            JobCardSearch.CustomerId = "";
        }

        /// <summary>
        /// Prints the saved bill layout when the job's invoice details carry one; otherwise it
        /// picks a layout name from the job's table: sales_items gives JobCardSale, orders gives
        /// JobCardOrder, and anything else gives JobCardEstimate.
        /// </summary>
        private async void pdfClick(JobCardMain obj)
        {
            if (obj == null) return;
            string saveJson = obj.invMoreDetails?.Orderx?.BillJson ?? "";
            if (string.IsNullOrEmpty(saveJson))
            {
                if (obj.table == "sales_items") saveJson = nameof(ActionMode.JobCardSale);
                else if (obj.table == "orders") saveJson = nameof(ActionMode.JobCardOrder);
                else saveJson = nameof(ActionMode.JobCardEstimate);
            }
            // The invoice number is preferred; the job number is used only when no invoice number
            // exists.
            string no = !string.IsNullOrEmpty(obj.invNo) ? obj.invNo : obj.jobNo;
            await PrintBulid.PrintCoreBill(saveJson, (PrintTargetModel)"Save as PDF", obj.table, no);
        }

        /// <summary>
        /// Opens a preview keyed the same way as the PDF, by invoice number when present and
        /// otherwise by job number, together with the job's mode and table.
        /// </summary>
        private void Mouseclick(object obj)
        {
            if (obj is not JobCardMain job) return;
            if (!string.IsNullOrEmpty(job.invNo))
                PelbeVanHelper2.GetService().OpenInvPreview(job.invNo, job.mode, job.table);
            else PelbeVanHelper2.GetService().OpenInvPreview(job.jobNo, job.mode, job.table);
        }

        private async Task SearchClick()
        {
            await SearchNextService();
        }

        /// <summary>
        /// Per-type defaults for the next service: the type label to show, the interval length and
        /// its period code, which falls back to M.
        /// </summary>
        private sealed class NextServiceTemplate
        {
            public string NextType { get; init; } = "";
            public int Duration { get; init; }
            public string Period { get; init; } = "M";
        }

        /// <summary>
        /// Reads every jobcard preference row and keeps only those that deserialize, name a type
        /// and have a positive duration. Keys are trimmed and compared case-insensitively, and a
        /// later row with the same type replaces an earlier one.
        /// </summary>
        private async Task<Dictionary<string, NextServiceTemplate>> LoadNextServiceTemplatesAsync()
        {
            Dictionary<string, NextServiceTemplate> map = new Dictionary<string, NextServiceTemplate>(StringComparer.OrdinalIgnoreCase);
            await foreach (string pref in PelbeVanDb.MySQLStreamAsync(
                "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'jobcard';",
                r => r.IsDBNull(0) ? string.Empty : r.GetString(0)))
            {
                if (string.IsNullOrWhiteSpace(pref)) continue;
                jobcardtyp? jc = ZendeRixHelper.TryDeserialize<jobcardtyp>(pref);
                if (jc == null || jc.NextServiceDuration <= 0 || string.IsNullOrWhiteSpace(jc.jobcardtype)) continue;
                map[jc.jobcardtype.Trim()] = new NextServiceTemplate
                {
                    NextType = string.IsNullOrWhiteSpace(jc.NextServiceType) ? jc.jobcardtype : jc.NextServiceType,
                    Duration = jc.NextServiceDuration,
                    Period = string.IsNullOrWhiteSpace(jc.NextServicePeriod) ? "M" : jc.NextServicePeriod
                };
            }
            return map;
        }

        /// <summary>
        /// Builds the job query from the current filters; each user value passes through
        /// PelbeVanDb.MEs before it is inlined into the SQL.
        /// </summary>
        public string BuildNextServiceJobSql()
        {
            string cusId = JobCardSearch.SelectCustomer?.id ?? "";
            string cusSql = !string.IsNullOrEmpty(cusId)
                ? $" AND COALESCE(j.moredetails->>'$.cusid','') = '{PelbeVanDb.MEs(cusId)}' "
                : "";
            // The status condition is skipped when the status is empty or is all in any casing.
            string statusSql = string.IsNullOrEmpty(JobCardSearch.JobStatus) || JobCardSearch.JobStatus.ToLower() == "all"
                ? ""
                : $" AND COALESCE(j.moredetails->>'$.status','') = '{PelbeVanDb.MEs(JobCardSearch.JobStatus)}' ";
            // The title condition is skipped only when the title is empty or exactly All; it
            // compares trimmed lowercase text on both sides.
            string typeSql = string.IsNullOrEmpty(JobCardSearch.JobTitle) || JobCardSearch.JobTitle == "All"
                ? ""
                : $" AND LOWER(TRIM(COALESCE(j.moredetails->>'$.JobCardMd.jobcardtype',''))) = '{PelbeVanDb.MEs(JobCardSearch.JobTitle.Trim().ToLower())}' ";

            // Each job joins its JobCard invoice details row by table and number, plus the
            // customer row for the mobile number. Disabled jobs and jobs on the orders table are
            // excluded, and the branch scope clause is appended last.
            return $"""
                SELECT j.moredetails,
                    (CASE WHEN JSON_VALID(m.MoreDetails) THEN m.MoreDetails ELSE NULL END) AS 'More',
                    c.MobNo AS 'Mobile',
                    COALESCE(j.moredetails->>'$.cusName','') AS 'CusName',
                    (CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.PayX.invTotal' ELSE 0 END) AS 'JobCardTotal',
                    (CASE WHEN m.`Table` = 'orders' THEN COALESCE(m.`MoreDetails`->>'$.PayX.TAdv', 0)
                          ELSE COALESCE(m.`MoreDetails`->>'$.PayX.TPaid', 0) END) AS 'TPaid',
                    (CASE WHEN (m.`Table` = 'orders' AND COALESCE(m.moredetails->>'$.PayX.TAdv', 0) = 0)
                          THEN COALESCE(m.`MoreDetails`->>'$.PayX.invTotal', 0)
                          ELSE COALESCE(m.`MoreDetails`->>'$.PayX.TBal', 0) END) AS 'TBal'
                FROM jobcard j
                LEFT JOIN moredetails m ON m.`RefNo` = (
                    CASE WHEN j.`moredetails`->>'$.table' = 'orders'
                        THEN COALESCE(j.moredetails->>'$.jobNo','')
                        ELSE COALESCE(j.moredetails->>'$.invNo','') END)
                    AND m.`Table` = COALESCE(j.moredetails->>'$.table','')
                    AND m.`mode` = 'JobCard'
                LEFT JOIN customer c ON CAST(c.id AS CHAR) = COALESCE(j.moredetails->>'$.cusid','')
                WHERE COALESCE(j.`moredetails`->>'$.disable','false') = 'false'
                    AND LOWER(TRIM(COALESCE(j.moredetails->>'$.table',''))) != 'orders'
                    {cusSql}{statusSql}{typeSql}{PelbeVanBranchScope.ReportAnd("j.`outlet_id`")}
                """;
        }

        /// <summary>
        /// InitializeAsync passes false here to suppress the no-results message.
        /// </summary>
        public async Task SearchNextService(bool showEmptyToast = true)
        {
            // A call made while a search is running returns at once instead of queuing.
            if (IsLoading) return;
            try
            {
                IsLoading = true;
                JobCardSearch.ShowProgressBar = true;
                JobCardMainList.Clear();

                // Keeps CustomerId empty whenever no customer is selected.
                if (JobCardSearch.SelectCustomer == null)
                    JobCardSearch.CustomerId = "";

                // Templates are reloaded on every search, so preference changes apply without
                // reopening the view.
                Dictionary<string, NextServiceTemplate> templates = await LoadNextServiceTemplatesAsync();
                DateTime rangeFrom = JobCardSearch.DateFrom.Date;
                DateTime rangeTo = JobCardSearch.DateTo.Date;
                // A reversed range is swapped, and a one-day range widens to its whole month: with
                // From and To both on the 15th, the range becomes the 1st to the last day of that
                // month.
                if (rangeTo < rangeFrom)
                    (rangeFrom, rangeTo) = (rangeTo, rangeFrom);
                if (rangeFrom == rangeTo)
                {
                    rangeFrom = new DateTime(rangeFrom.Year, rangeFrom.Month, 1);
                    rangeTo = new DateTime(rangeTo.Year, rangeTo.Month, DateTime.DaysInMonth(rangeTo.Year, rangeTo.Month));
                }
                string search = (JobCardSearch.JobCardSearch ?? "").Trim();
                bool jobCount = false;
                int sl = 0;

                // Each column is read by name, and NULL becomes an empty string; the ?? below
                // covers a moredetails value that fails to deserialize.
                await foreach (NextServiceReportDataRow item in PelbeVanDb.MySQLStreamAsync(BuildNextServiceJobSql(), r => new NextServiceReportDataRow
                {
                    moredetails = ZendeRixHelper.TryDeserialize<JobCardMain>(r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString(r.GetOrdinal("moredetails"))),
                    More = r.IsDBNull(r.GetOrdinal("More")) ? string.Empty : r.GetString(r.GetOrdinal("More")),
                    Mobile = r.IsDBNull(r.GetOrdinal("Mobile")) ? string.Empty : r.GetString(r.GetOrdinal("Mobile")),
                    CusName = r.IsDBNull(r.GetOrdinal("CusName")) ? string.Empty : r.GetString(r.GetOrdinal("CusName")),
                    JobCardTotal = r.IsDBNull(r.GetOrdinal("JobCardTotal")) ? string.Empty : r.GetString(r.GetOrdinal("JobCardTotal")),
                    TPaid = r.IsDBNull(r.GetOrdinal("TPaid")) ? string.Empty : r.GetString(r.GetOrdinal("TPaid")),
                    TBal = r.IsDBNull(r.GetOrdinal("TBal")) ? string.Empty : r.GetString(r.GetOrdinal("TBal"))
                }))
                {
                    JobCardMain job = item.moredetails ?? new JobCardMain();
                    // Orders rows are skipped again here, using the deserialized table value
                    // compared case-insensitively.
                    if (string.Equals(job.table, "orders", StringComparison.OrdinalIgnoreCase)) continue;

                    string jobCardType = (job.JobCardMd?.jobcardtype ?? "").Trim();
                    templates.TryGetValue(jobCardType, out NextServiceTemplate? template);
                    // A duration stored on the job wins over the type template, and the period
                    // comes from the same source. A job with duration 3 and no period gives 3 and
                    // M whatever its template says. Without a job duration, the template supplies
                    // both, or 0 and M when the type has no template.
                    int duration = job.JobCardMd?.NextServiceDuration > 0
                        ? job.JobCardMd.NextServiceDuration
                        : template?.Duration ?? 0;
                    string period = job.JobCardMd?.NextServiceDuration > 0
                        ? (string.IsNullOrWhiteSpace(job.JobCardMd.NextServicePeriod) ? "M" : job.JobCardMd.NextServicePeriod)
                        : template?.Period ?? "M";
                    // The shown type is the job's own next type, then the template's type, then
                    // the job card type itself, otherwise empty.
                    string nextType = string.IsNullOrWhiteSpace(job.JobCardMd?.NextServiceType)
                        ? (template?.NextType ?? (string.IsNullOrWhiteSpace(jobCardType) ? "" : jobCardType))
                        : job.JobCardMd.NextServiceType;

                    // A next date stored on the job wins; otherwise one is computed from the job
                    // date when a duration exists. Jobs left without a date are dropped, and both
                    // range ends are inclusive.
                    DateTime? nextDate = job.JobCardMd?.NextServiceDate;
                    if (!nextDate.HasValue && duration > 0)
                        nextDate = jobcardtyp.ComputeNextServiceDate(job.date.Date, duration, period);
                    if (!nextDate.HasValue) continue;
                    if (nextDate.Value.Date < rangeFrom || nextDate.Value.Date > rangeTo) continue;
                    if (!MatchesSearch(job, item, search, nextType)) continue;

                    // The serial counts only rows that passed every filter, so the numbering runs
                    // 1, 2, 3 over the rows shown.
                    sl++;
                    // Missing or unparsable invoice details become an empty InvMoreDetails, so
                    // later reads need no null checks.
                    job.invMoreDetails = !string.IsNullOrEmpty(item.More)
                        ? ZendeRixHelper.TryDeserialize<InvMoreDetails>(item.More) ?? new InvMoreDetails()
                        : new InvMoreDetails();
                    job.slno = sl.ToString();
                    job.CusMobile = item.Mobile ?? "";
                    if (string.IsNullOrWhiteSpace(job.cusName)) job.cusName = item.CusName ?? "";
                    job.GTotal = ZendeRixHelper.ToDouble(item.JobCardTotal);
                    job.TPaid = ZendeRixHelper.ToDouble(item.TPaid);
                    job.TBal = ZendeRixHelper.ToDouble(item.TBal);
                    job.NextServiceDate = nextDate.Value.Date;
                    job.NextServiceType = nextType;
                    job.NextServiceInterval = jobcardtyp.FormatNextServiceInterval(duration, period);
                    jobCount = true;
                    AddJobCardList(job);
                }

                // The message appears only when no row was added and the caller allowed it.
                if (!jobCount && showEmptyToast)
                {
                    MessageBox2.GetService().ShowN("No results found!", "", 2);
                }
            }
            catch (Exception ex)
            {
                // A failure is reported as a debug message, and the list keeps any rows added
                // before it.
                MessageBox2.GetService().Debug(ex.Message);
            }
            finally
            {
                JobCardSearch.ShowProgressBar = false;
                IsLoading = false;
                // Runs after success or failure alike.
                loadjobCard();
            }
        }

        /// <summary>
        /// Matching ignores spaces, hyphens and case on both sides: a search of "AB 12-3" becomes
        /// "ab123" and matches a job number "AB-123". An empty search matches every job. The check
        /// covers job and invoice numbers, both customer names, both mobiles, the job card type,
        /// the shown next type and each custom field's value and heading.
        /// </summary>
        private static bool MatchesSearch(JobCardMain job, NextServiceReportDataRow row, string search, string nextType)
        {
            if (string.IsNullOrWhiteSpace(search)) return true;
            string key = search.Replace(" ", "").Replace("-", "").ToLowerInvariant();
            bool MatchField(string? value) => !string.IsNullOrEmpty(value)
                && value.Replace(" ", "").Replace("-", "").ToLowerInvariant().Contains(key);

            if (MatchField(job.jobNo) || MatchField(job.invNo) || MatchField(job.cusName)
                || MatchField(row.CusName) || MatchField(job.CusMobile) || MatchField(row.Mobile)
                || MatchField(job.JobCardMd?.jobcardtype) || MatchField(nextType))
                return true;
            if (job.JobCardMd?.Data != null)
            {
                foreach (JobCardField data in job.JobCardMd.Data)
                {
                    if (MatchField(data.val) || MatchField(data.Head)) return true;
                }
            }
            return false;
        }
        #endregion
    }

    /// <summary>
    /// Holds one raw query row; the money values stay as text until SearchNextService converts
    /// them.
    /// </summary>
    public sealed class NextServiceReportDataRow
    {
        public double Slno { get; init; }
        public JobCardMain? moredetails { get; init; }
        public string More { get; init; } = string.Empty;

        public DateTime NextServiceDate { get; init; }

        public string Mobile { get; init; } = string.Empty;
        public string CusName { get; init; } = string.Empty;
        public string JobCardTotal { get; init; } = string.Empty;
        public string TPaid { get; init; } = string.Empty;
        public string TBal { get; init; } = string.Empty;
        public int NextServiceDuration { get; init; }
        public string NextServiceType { get; init; } = string.Empty;
        public string NextServicePeriod { get; init; } = "M";
    }
}
