/*
 * Drives a job card report screen. The constructor starts loading customers and staff, loads job
 * titles and statuses into JobCardSearch and sets the date mode. In the reminder flow it also runs
 * a search limited to today. A search calls SearchJobCard, then reads the layout saved for the
 * selected job title from the preferences table into JobCardMain.JobCardMd and fills its
 * database-backed fields with supplier, customer or staff lists. The view's commands open
 * previews, export PDFs, toggle the filter flyout and filter loaded rows against the values typed
 * into JobCardMain.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.VisualBasic;
using Org.BouncyCastle.Bcpg;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Services
{
    public class JobCardReportVM : JobCardMainReportModel
    {
        /// <summary>
        /// Uses the normal "Date" mode and does not search automatically.
        /// </summary>
        public JobCardReportVM() : this(false) { }

        /// <summary>
        /// The two values the constructor assigns to JobCardSearch.DateMethod.
        /// </summary>
        public IReadOnlyList<string> DateMethodOptions { get; } = new[] { "Date", "Reminder" };

        public JobCardReportVM(bool reminderOnly)
        {
            // Loading is not awaited, so the constructor carries on while customers and staff are
            // still loading.
            Loading();
            JobCardSearch.LoadJobTitles();
            JobCardSearch.LoadJobStatus();

            // Default for reminder flow
            if (reminderOnly)
            {
              
                // Setting both DateFrom and DateTo to today limits the reminder search to the
                // current day.
                JobCardSearch.DateMethod = "Reminder";
                JobCardSearch.DateFrom= DateTime.Today;
                JobCardSearch.DateTo= DateTime.Today;
            }
            else
            {
                JobCardSearch.DateMethod = "Date";
            }

            // run search if needed
            if (reminderOnly)
            {
                // SearchClick is not awaited, so the constructor returns before the results
                // arrive.
                SearchClick();
            }
            // Keeps grdFilter in step with the chosen job title from here on; title changes made
            // before this line do not update it.
            JobCardSearch.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(JobCardSearch.JobTitle))
                {
                    // Example: an empty title or "All" gives false, and any other title gives
                    // true.
                    grdFilter = !string.IsNullOrEmpty(JobCardSearch.JobTitle) && JobCardSearch.JobTitle != "All";
                }
            };
        }
        private bool _grdFilter;
        public bool grdFilter
        {
            get { return _grdFilter; }
            set
            {
                // Returns early on an unchanged value, so the view is notified only on a real
                // change.
                if (_grdFilter == value) return;
                _grdFilter = value;
                OnPropertyChanged(nameof(grdFilter));
            }
        }
        private async Task Loading()
        {
            await PelbeVanInvoiceHelper.LoadAllCustomer();
            await JobCardSearch.JobStaffLoad();
        }


        #region "Command"
        [Newtonsoft.Json.JsonIgnore] public IAsyncCommand SearchBtn => new RelayCommandAsync(
        async _ => { await SearchClick(); });

        [Newtonsoft.Json.JsonIgnore] public IAsyncCommand ReloadBtn => new RelayCommandAsync(
        async _ => { await SearchClick(); });

        [Newtonsoft.Json.JsonIgnore] public System.Windows.Input.ICommand SearchFilterBtn => new RelayCommand(SearchFilterClick);
        [Newtonsoft.Json.JsonIgnore] public System.Windows.Input.ICommand MouseBtn => new RelayCommand<object>(Mouseclick);

        [Newtonsoft.Json.JsonIgnore] public System.Windows.Input.ICommand FilterOutBtn => new RelayCommand(FilterOutClick);

        [Newtonsoft.Json.JsonIgnore] public System.Windows.Input.ICommand pdfBtn => new RelayCommand<JobCardMain>(pdfClick);
        [Newtonsoft.Json.JsonIgnore] public System.Windows.Input.ICommand KeydownCusBtn => new RelayCommand(KeydownCusClick);
        private void KeydownCusClick(object obj)
        {
            // Does nothing when no customer is selected; otherwise it clears both the selection
            // and CustomerId.
            if (JobCardSearch.SelectCustomer == null) return;
            JobCardSearch.SelectCustomer = null;
            JobCardSearch.CustomerId = "";
        }
        private async void pdfClick(JobCardMain obj)
        {
            if (obj == null) return;
            // The table picks the print template and the key. "orders" prints by jobNo;
            // "sales_items" and every other table print by invNo with their own template.
            if (obj.table == "sales_items")
            {
                await PrintBulid.PrintCoreBill("JobCardSale", "Save as PDF", obj.table, obj.invNo);
            }
            else if (obj.table == "orders")
            {
                await PrintBulid.PrintCoreBill("JobCardOrder", "Save as PDF", obj.table, obj.jobNo);
            }
            else
            {
                await PrintBulid.PrintCoreBill("JobCardEstimate", "Save as PDF", obj.table, obj.invNo);
            }

        }
        private void FilterOutClick(object obj)
        {
            // Each call flips the flyout between open and closed.
            JobCardSearch.flyoutOpen = !JobCardSearch.flyoutOpen;
        }

        private void Mouseclick(object obj)
        {
            switch (obj)
            {
                // Only JobCardMain arguments are handled; anything else falls through the switch
                // and nothing happens.
                case JobCardMain rowData:
                    if (obj == null) return;
                    // Opens the preview by invoice number when there is one, otherwise by job
                    // number.
                    if (!string.IsNullOrEmpty(rowData.invNo))
                    {
                        var frm = PelbeVanHelper2.GetService().OpenInvPreview(rowData.invNo, rowData.mode, rowData.table, true, true, true);
                    }
                    else
                    {
                        var frm = PelbeVanHelper2.GetService().OpenInvPreview(rowData.jobNo, rowData.mode, rowData.table, true, true, true);
                    }
                    break;
            }
        }

        private void SearchFilterClick(object obj)
        {
            try
            {
                if (JobCardMainList == null) return;
                if (JobCardMainList.Count == 0) return;
                if (JobCardMain == null) return;

                // Calls loadjobCard only if some loaded row has a field that matches the criterion
                // for the same Head and is not being edited; otherwise shows "No result found".
                if (JobCardMainList.Where(HasNonEditingMatch).ToList().Count > 0)
                {
                    JobCardMainList.Where(HasNonEditingContainsMatch).ToList();
                    JobCardMainList.Where(v => v.compare(v, JobCardMain)).ToList();

                    loadjobCard();
                }
                else
                {
                    MessageBox2.GetService().ShowN("No result found", "", 2);
                }
            }
            catch (Exception ex)
            {

                // Any exception is shown as a message and is not rethrown.
                MessageBox2.GetService().ShowN(ex.Message, "", 2);
            }
        }


        #endregion

        #region "Function"


        private async Task SearchClick()
        {
            // The order matters: the results load first, then the layout for the selected job
            // title is applied to JobCardMain.
            await SearchJobCard();
            await GenerateJobFilter("",jobName: JobCardSearch.JobTitle);
        }
        /// <summary>
        /// A non-empty id wins over jobName. When both are empty, the method returns without
        /// touching JobCardMd. Values are escaped with MySqlHelper.EscapeString before they are
        /// joined into the SQL.
        /// </summary>
        private async Task GenerateJobFilter(string id,string jobName="")
        {
            string resData = "";
            if (!string.IsNullOrEmpty(id))
                resData=await PelbeVanDb.MySQLStringAsync("SELECT s.moredetails FROM pelbevan_pref s WHERE s.mode='jobcard' AND s.id = '" + MySqlConnector.MySqlHelper.EscapeString(id) + "'");
            else if(!string.IsNullOrEmpty(jobName)) 
                resData = await PelbeVanDb.MySQLStringAsync("SELECT s.moredetails FROM pelbevan_pref s WHERE s.mode='jobcard' AND COALESCE(s.`moredetails`->>'$.jobcardtype', '') = '"+ MySqlConnector.MySqlHelper.EscapeString(jobName) + "'");
            else
                return;
            // An empty or non-JSON result leaves the current layout unchanged.
            if (!ZendeRixHelper.IsValidJson(resData)) return;
            //load from json
            JobCardMain.JobCardMd = Newtonsoft.Json.JsonConvert.DeserializeObject<jobcardtyp>(resData);
            // Only fields with datafrom "Database" and a named source get option lists.
            var dbFiltered = JobCardMain.JobCardMd.Data.Where(x =>
                                        !string.IsNullOrEmpty(x.dbdatas) &&
                                        x.datafrom == "Database");
            foreach (JobCardField item in dbFiltered)
            {
                // Each source maps to a key column, a display column and a table; any other
                // dbdatas value gets no list.
                if (item.dbdatas == "Supplier") item.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("SupplierId", "Supplier", "supplier");
                else if (item.dbdatas == "Customer") item.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("id", "Name", "customer");
                else if (item.dbdatas == "Staff") item.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("idstaff_register", "fname_staff", "staff_register");
            }
            // Runs after every list is filled, and for every field, so selections can be restored
            // against the loaded options.
            foreach (JobCardField item in JobCardMain.JobCardMd.Data)
            {
                item.RestoreSelectedOptions();
            }
        }
        bool HasNonEditingMatch(JobCardMain v)
        {
            // True only when a matching field exists and its isEditting is false; a null anywhere
            // in the chain gives false.
            return v.JobCardMd?.Data?.FirstOrDefault(FieldMatchesCurrent)?.isEditting == false;
        }

        bool FieldMatchesCurrent(JobCardField w)
        {
            // The criterion is the JobCardMain value under the same Head, lowercased. Example: a
            // criterion of "ab" and a row value of "CABLE" give "cable", which contains "ab", so
            // the result is true. A missing Head gives false.
            var current = JobCardMain?.JobCardMd?.Data?.FirstOrDefault(x => w.Head == x.Head)?.val.ToLower();
            return current != null && w.val.ToLower().Contains(current);
        }
        bool HasNonEditingContainsMatch(JobCardMain v)
        {
            // Applies the same test as HasNonEditingMatch.
            return v.JobCardMd?.Data?.FirstOrDefault(FieldMatchesCurrent)?.isEditting == false;
        }
        bool FieldContainsCurrent(JobCardField w)
        {
            // Case-insensitive check that w.val contains the JobCardMain value under the same
            // Head.
            return w.val.ToLower().Contains(JobCardMain.JobCardMd.Data.FirstOrDefault(x => w.Head == x.Head)?.val.ToLower());
        }
        #endregion
    }
}
