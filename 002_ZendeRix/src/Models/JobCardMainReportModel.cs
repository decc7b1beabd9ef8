/*
 * Finds job cards and narrows them for the report. SearchJobCard builds one SQL query from the
 * search fields and reads its rows one at a time. It drops cards that fail the free-text search,
 * stamps bill totals, mobile and serial numbers on the rest, and adds them to JobCardMainList. Its
 * finally block calls loadjobCard, which fills JobCardMainResult with the cards that pass the
 * filter card. loadjobCard can be run again on its own after the filter values change, without a
 * new search. IsLoading keeps two searches from filling the same list at once.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The job card report: its search (JobCardSearch), the cards found (JobCardMainList), the
    /// filter card whose custom field values narrow the list (JobCardMain), and the list shown and
    /// exported (JobCardMainResult). The job card and next-service report screens derive from it.
    /// </summary>
    public partial class JobCardMainReportModel : ObservableObject
    {
        public JobCardSearchModel JobCardSearch { get; set; } = new();
        public ObservableCollection<JobCardMain> JobCardMainList { get; set; } = new();
        /// <summary>The filter card: a custom field value typed here keeps the cards whose field of the same head contains it.</summary>
        public JobCardMain JobCardMain { get; set; } = new();
        [ObservableProperty] public partial bool IsLoading { get; set; }
        /// <summary>
        /// A new list is assigned each time rather than changed in place, so the property's change
        /// notice tells bindings the shown list is new.
        /// </summary>
        [ObservableProperty] public partial IEnumerable<JobCardMain> JobCardMainResult { get; set; } = new List<JobCardMain>();

        public void AddJobCardList(JobCardMain job) => JobCardMainList.Add(job);

        /// <summary>Rebuilds the shown list from the cards found, keeping those that match the filter card.</summary>
        public void loadjobCard()
        {
            // Each card is passed as both the instance and the job to check. A filter field
            // "Model" = "ab" keeps a card whose "Model" field holds "XAB12", and a filter with no
            // values keeps every card.
            JobCardMainResult = JobCardMainList.Where(x => x.compare(x, JobCardMain)).ToList();
        }

        /// <summary>
        /// Reads the job cards of the search into JobCardMainList with their bill totals, customer
        /// mobile and serial numbers, then rebuilds the shown list. DateMethod "Reminder" takes the
        /// bill's reminder date (Orderx.RemDate), otherwise the card's date.
        /// </summary>
        public async Task SearchJobCard()
        {
            // A call made while a search is running returns at once, so the list isn't cleared
            // while rows are still being added.
            if (IsLoading) return;
            try
            {
                IsLoading = true;
                JobCardSearch.ShowProgressBar = true;
                JobCardMainList.Clear();
                // With no customer picked and no name typed, an old CustomerId is cleared so it
                // can't narrow the search.
                if (JobCardSearch.SelectCustomer == null && string.IsNullOrEmpty(JobCardSearch.CustomerName))
                    JobCardSearch.CustomerId = "";

                DateTime from = JobCardSearch.DateFrom.Date, to = JobCardSearch.DateTo.Date;
                // A reversed range is swapped: from the 10th to the 3rd is searched as the 3rd to
                // the 10th.
                if (to < from) (from, to) = (to, from);

                var p = new Dictionary<string, object?>
                {
                    ["@from"] = from.ToString("yyyy-MM-dd"),
                    ["@to"] = to.ToString("yyyy-MM-dd")
                };
                // The same expression is used in WHERE and ORDER BY. In Reminder mode, a card with
                // no joined bill row has a NULL date, and a NULL date falls outside BETWEEN, so
                // the card is left out.
                string dateCol = JobCardSearch.DateMethod == "Reminder"
                    ? "STR_TO_DATE(LEFT(COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.RemDate' ELSE NULL END,''),10),'%Y-%m-%d')"
                    : "STR_TO_DATE(LEFT(COALESCE(j.`moredetails`->>'$.date',''),10),'%Y-%m-%d')";
                string filters = "";
                // A picked customer's id is used before a typed id.
                string cusId = JobCardSearch.SelectCustomer?.id ?? JobCardSearch.CustomerId ?? "";
                if (!string.IsNullOrEmpty(cusId))
                {
                    filters += " AND COALESCE(j.`moredetails`->>'$.cusid','') = @cus";
                    p["@cus"] = cusId;
                }
                // "all" in any case means no status filter, while the title filter below is
                // skipped only for "All" exactly.
                if (!string.IsNullOrEmpty(JobCardSearch.JobStatus) && !JobCardSearch.JobStatus.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    filters += " AND COALESCE(j.`moredetails`->>'$.status','') = @status";
                    p["@status"] = JobCardSearch.JobStatus;
                }
                if (!string.IsNullOrEmpty(JobCardSearch.JobTitle) && JobCardSearch.JobTitle != "All")
                {
                    filters += " AND LOWER(TRIM(COALESCE(j.`moredetails`->>'$.JobCardMd.jobcardtype',''))) = @type";
                    // Both sides are trimmed and lower-cased, so the type matches whatever its
                    // case or outer spaces.
                    p["@type"] = JobCardSearch.JobTitle.Trim().ToLower();
                }

                // The bill row is joined by jobNo or invNo for orders, and by invNo for other
                // tables, limited to the card's table and mode 'JobCard'. For orders, paid is the
                // advance (TAdv) and the balance is invTotal minus TAdv. Disabled cards and cards
                // with invalid JSON are left out.
                string sql = $@"SELECT j.`id` AS 'id', j.`moredetails` AS 'moredetails',
                    (CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails` ELSE NULL END) AS 'More',
                    COALESCE(c.`MobNo`,'') AS 'Mobile',
                    COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.PayX.invTotal' ELSE NULL END, 0) AS 'JobCardTotal',
                    (CASE WHEN m.`Table` = 'orders' THEN COALESCE(m.`MoreDetails`->>'$.PayX.TAdv', 0)
                          ELSE COALESCE(m.`MoreDetails`->>'$.PayX.TPaid', 0) END) AS 'TPaid',
                    (CASE WHEN m.`Table` = 'orders'
                          THEN COALESCE(m.`MoreDetails`->>'$.PayX.invTotal', 0) - COALESCE(m.`MoreDetails`->>'$.PayX.TAdv', 0)
                          ELSE COALESCE(m.`MoreDetails`->>'$.PayX.TBal', 0) END) AS 'TBal'
                FROM `jobcard` j
                LEFT JOIN `moredetails` m ON m.`RefNo` IN (
                    CASE WHEN j.`moredetails`->>'$.table' = 'orders'
                        THEN COALESCE(j.`moredetails`->>'$.jobNo','')
                        ELSE COALESCE(j.`moredetails`->>'$.invNo','') END,
                    COALESCE(j.`moredetails`->>'$.invNo',''))
                    AND m.`Table` = COALESCE(j.`moredetails`->>'$.table','')
                    AND m.`mode` = 'JobCard'
                LEFT JOIN `customer` c ON CAST(c.`id` AS CHAR) = COALESCE(j.`moredetails`->>'$.cusid','')
                WHERE JSON_VALID(j.`moredetails`)
                    AND COALESCE(j.`moredetails`->>'$.disable','false') = 'false'
                    AND {dateCol} BETWEEN @from AND @to
                    {filters}{PelbeVanBranchScope.ReportAnd("j.`outlet_id`")}
                ORDER BY {dateCol}, j.`id`;";

                // The free-text search is run on each row in code, after the SQL filters.
                string search = (JobCardSearch.JobCardSearch ?? "").Trim();
                // sl counts only the cards kept, so serial numbers stay consecutive, and a count
                // of zero shows "No results found!".
                int sl = 0;
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, r => (
                    Id: r["id"] is DBNull ? "" : r["id"].ToString() ?? "",
                    Job: ZendeRixHelper.TryDeserialize<JobCardMain>(r["moredetails"] is DBNull ? null : r["moredetails"].ToString()),
                    More: r["More"] is DBNull ? "" : r["More"].ToString() ?? "",
                    Mobile: r["Mobile"] is DBNull ? "" : r["Mobile"].ToString() ?? "",
                    Total: ZendeRixHelper.ToDouble(r["JobCardTotal"]),
                    Paid: ZendeRixHelper.ToDouble(r["TPaid"]),
                    Bal: ZendeRixHelper.ToDouble(r["TBal"])), parameters: p))
                {
                    // A row whose card gives no object is skipped.
                    if (row.Job == null) continue;
                    var job = row.Job;
                    if (!string.IsNullOrEmpty(search) && !MatchesText(job, row.Mobile, search)) continue;
                    // A card stored without its own idx takes the row id.
                    if (string.IsNullOrEmpty(job.idx)) job.idx = row.Id;
                    // When no bill row was joined, the card gets empty bill details instead of
                    // null.
                    job.invMoreDetails = !string.IsNullOrEmpty(row.More)
                        ? ZendeRixHelper.TryDeserialize<InvMoreDetails>(row.More) ?? new InvMoreDetails()
                        : new InvMoreDetails();
                    job.CusMobile = row.Mobile;
                    job.GTotal = row.Total;
                    job.TPaid = row.Paid;
                    job.TBal = row.Bal;
                    job.slno = (++sl).ToString();
                    AddJobCardList(job);
                }
                if (sl == 0)
                    MessageBox2.GetService().ShowN("No results found!", "", 2);
            }
            catch (Exception ex)
            {
                // Only the message is shown; the finally block still resets the flags and rebuilds
                // the list.
                MessageBox2.GetService().Debug(ex.Message);
            }
            finally
            {
                JobCardSearch.ShowProgressBar = false;
                IsLoading = false;
                // The list is rebuilt here so it shows whatever was read, even when reading
                // stopped early.
                loadjobCard();
            }
        }

        /// <summary>Spaces, hyphens and case are ignored; the card's numbers, customer and custom fields are searched.</summary>
        private static bool MatchesText(JobCardMain job, string mobile, string search)
        {
            // For example, "98-765 43" becomes "9876543", which matches the mobile "98765 43210"
            // once that is normalised to "9876543210".
            string key = search.Replace(" ", "").Replace("-", "").ToLowerInvariant();
            bool Match(string? v) => !string.IsNullOrEmpty(v) && v.Replace(" ", "").Replace("-", "").ToLowerInvariant().Contains(key);
            if (Match(job.jobNo) || Match(job.invNo) || Match(job.cusName) || Match(mobile) || Match(job.JobCardMd?.jobcardtype))
                return true;
            // Comparing with true turns a card without template data into false.
            return job.JobCardMd?.Data?.Any(d => Match(d.val) || Match(d.Head)) == true;
        }
    }
}
