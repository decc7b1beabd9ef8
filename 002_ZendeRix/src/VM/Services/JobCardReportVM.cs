/*
 * Backs a job card report screen. The constructor starts loading customers and staff, loads job
 * titles and statuses, and picks the date method; in reminder mode it also runs a search at once.
 * Each search runs SearchJobCard and then loads the job card form definition for the chosen job
 * title from pelbevan_pref, filling option lists for database-backed fields. Row commands open a
 * preview or save a PDF, keyed by invoice number or else job number. The filter command checks
 * rows against the current form's field values before calling loadjobCard.
 */
using Microsoft.VisualBasic;
using Org.BouncyCastle.Bcpg;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.cs;

namespace ZendeRix.VM.Services
{
    public class JobCardReportVM : JobCardMainReportModel
    {
        /// <summary>
        /// Backing store for grdFilter; it changes only through the setter, so change notifications
        /// stay consistent.
        /// </summary>
        private bool _grdFilter;

        /// <summary>
        /// Delegates with reminderOnly false, so the date method is "Date" and no search runs at
        /// construction.
        /// </summary>
        public JobCardReportVM() : this(false)
        {
        }

        /// <summary>
        /// Date method options for the search DateMethod combobox.
        /// </summary>
        public IReadOnlyList<string> DateMethodOptions { get; } = new[] { "Date", "Reminder" };

        /// <summary>
        /// When reminderOnly, the search date method is set to Reminder and
        /// searches only reminder dates Today through Today.
        /// </summary>
        public JobCardReportVM(bool reminderOnly)
        {
            // The returned task is discarded, so the constructor goes on while customers and staff
            // load.
            Loading();
            JobCardSearch.LoadJobTitles();
            JobCardSearch.LoadJobStatus();

            if (reminderOnly)
            {
                // Reminder mode limits the search to reminder dates from today to today.
                JobCardSearch.DateMethod = "Reminder";
                JobCardSearch.DateFrom = DateTime.Today;
                JobCardSearch.DateTo = DateTime.Today;
            }
            else
            {
                JobCardSearch.DateMethod = "Date";
            }

            // run the first search immediately
            if (reminderOnly)
            {
                // The discard lets the search run in the background without blocking the
                // constructor.
                _ = SearchClick();
            }

            // Keeps grdFilter in step with the job title: true for a title such as "Repair", false
            // for empty or "All".
            JobCardSearch.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "JobTitle")
                {
                    grdFilter = !string.IsNullOrEmpty(JobCardSearch.JobTitle)
                        && JobCardSearch.JobTitle != "All";
                }
            };
        }

        public bool grdFilter
        {
            get => _grdFilter;
            set
            {
                // Raises PropertyChanged only on a real change, so setting the same value twice
                // notifies once.
                if (_grdFilter != value)
                {
                    _grdFilter = value;
                    OnPropertyChanged(nameof(grdFilter));
                }
            }
        }

        private async Task Loading()
        {
            await PelbeVanInvoiceHelper.LoadAllCustomer();
            await JobCardSearch.JobStaffLoad();
        }

        /// <summary>
        /// JsonIgnore keeps the command out of JSON serialization; each getter builds a new command
        /// object per access.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SearchBtn
        {
            get
            {
                return new RelayCommandAsync(async _ =>
                {
                    await SearchClick();
                });
            }
        }

        /// <summary>
        /// Runs the same search as SearchBtn.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand ReloadBtn
        {
            get
            {
                return new RelayCommandAsync(async _ =>
                {
                    await SearchClick();
                });
            }
        }

        [JsonIgnore]
        public ICommand SearchFilterBtn
        {
            get
            {
                return new RelayCommand(SearchFilterClick);
            }
        }

        [JsonIgnore]
        public ICommand MouseBtn
        {
            get
            {
                return new RelayCommand<object>(Mouseclick);
            }
        }

        [JsonIgnore]
        public ICommand FilterOutBtn
        {
            get { return new RelayCommand(FilterOutClick); }
        }

        [JsonIgnore]
        public ICommand pdfBtn
        {
            get
            {
                return new RelayCommand<JobCardMain>(pdfClick);
            }
        }

        [JsonIgnore]
        public ICommand KeydownCusBtn
        {
            get { return new RelayCommand(KeydownCusClick); }
        }
        /// <summary>
        /// Clears the selected customer and its id, and does nothing when no customer is selected.
        /// </summary>
        private void KeydownCusClick(object obj)
        {
            if (JobCardSearch.SelectCustomer == null)
            {
                return;
            }
            JobCardSearch.SelectCustomer = null;
            JobCardSearch.CustomerId = "";
        }

        /// <summary>
        /// async void suits a command handler, which cannot await the PDF export.
        /// </summary>
        private async void pdfClick(JobCardMain? obj)
        {
            if (obj == null) return;

            // BillJson holds the form key the bill was generated with.
            var name = obj.invMoreDetails?.Orderx?.BillJson ?? "";

            // Records without a form recorded derive it from the source table —
            // sales → JobCardSale, orders → JobCardOrder, otherwise JobCardEstimate.
            if (string.IsNullOrEmpty(name))
            {
                // For example, an empty BillJson with table "orders" gives the form key
                // "JobCardOrder".
                if (obj.table == "sales_items")
                    name = "JobCardSale";
                else if (obj.table == "orders")
                    name = "JobCardOrder";
                else
                    name = "JobCardEstimate";
            }

            // The invoice number is preferred; rows without one fall back to the job number.
            var keyValue = !string.IsNullOrEmpty(obj.invNo) ? obj.invNo : obj.jobNo;
            await PrintBulid.PrintCoreBill(name, "Save as PDF", obj.table, keyValue);
        }
        private void FilterOutClick(object obj)
        {
            // Each call flips the flyout between open and closed.
            JobCardSearch.flyoutOpen = !JobCardSearch.flyoutOpen;
        }
        private void Mouseclick(object obj)
        {
            // Parameters that are not a JobCardMain are ignored.
            var data = obj as JobCardMain;
            if (data is not null)
            {
                if (obj == null) { return; }
                // As in pdfClick, the invoice number wins over the job number; the source table
                // and mode go to the preview unchanged.
                if (!string.IsNullOrEmpty(data.invNo))
                {
                    PelbeVanHelper2.GetService().OpenInvPreview(data.invNo, data.mode, data.table, true, true);
                }
                else
                {
                    PelbeVanHelper2.GetService().OpenInvPreview(data.jobNo, data.mode, data.table, true, true);
                }
            }
        }
        private void SearchFilterClick(object obj)
        {
            try
            {
                // Without a result list, rows, or a current form there is nothing to compare, so
                // the method returns quietly.
                if (JobCardMainList == null) return;
                if (JobCardMainList.Count == 0) return;
                if (JobCardMain == null) return;

                // loadjobCard runs only when at least one row passes HasNonEditingMatch; otherwise
                // the user sees "No result found".
                if (JobCardMainList.Where(HasNonEditingMatch).ToList().Count > 0)
                {
                    var onlyAvailable = JobCardMainList.Where(HasNonEditingMatch).ToList();
                    var matching = JobCardMainList.Where(x => x.compare(x, JobCardMain)).ToList();
                    loadjobCard();
                }
                else
                {
                    MessageBox2.GetService().ShowN("No result found", "", 2);
                }
            }
            catch (Exception ex)
            {
                // Any exception in the filter is shown as a message instead of being raised.
                MessageBox2.GetService().ShowN(ex.Message, "", 2);
            }
        }
        private async Task SearchClick()
        {
            // The search runs first; the form definition is then loaded by job title, since the id
            // passed is empty.
            await SearchJobCard();
            await GenerateJobFilter("", JobCardSearch.JobTitle);
        }
        private async Task GenerateJobFilter(string id, string jobName = "")
        {
            var querry = "";
            // A non-empty id wins over the job name, and both values are escaped before they go
            // into the SQL.
            if (!string.IsNullOrEmpty(id))
            {
                querry = await PelbeVanDb.MySQLStringAsync(($@"SELECT s.moredetails FROM pelbevan_pref s WHERE s.mode='jobcard' 
                        AND s.id = '{MySqlConnector.MySqlHelper.EscapeString(id)}'"));
            }
            else if (string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(jobName))
            {
                // Matches the jobcardtype key inside the moredetails JSON; COALESCE turns a
                // missing key into an empty string.
                querry = await PelbeVanDb.MySQLStringAsync(($@"
                SELECT s.moredetails FROM pelbevan_pref s WHERE s.mode='jobcard' AND COALESCE(s.`moredetails`->>'$.jobcardtype', '') = '{MySqlConnector.MySqlHelper.EscapeString(jobName)}'
                        "));
            }
            else
            {
                // With neither id nor job name, the current form definition stays unchanged.
                return;
            }
            // A result that is not valid JSON, such as an empty one, leaves the current form in
            // place.
            if (!ZendeRixHelper.IsValidJson(querry)) { return; }
            JobCardMain.JobCardMd = JsonConvert.DeserializeObject<jobcardtyp>(querry);
            // Only fields sourced from "Database" with a named source get lists: Supplier,
            // Customer and Staff each read a key column and a display column from their table;
            // other names keep their lists.
            foreach (var c in JobCardMain.JobCardMd.Data.Where(x => !string.IsNullOrEmpty(x.dbdatas) && x.datafrom == "Database"))
            {
                if (c.dbdatas == "Supplier")
                {
                    c.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("SupplierId", "Supplier", "supplier");
                }
                else if (c.dbdatas == "Customer")
                {
                    c.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("id", "Name", "customer");
                }
                else if (c.dbdatas == "Staff")
                {
                    c.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("idstaff_register", "fname_staff", "staff_register");
                }
            }

            // Runs after the option lists are filled, so every field restores its selection
            // against the newly loaded lists.
            foreach (var item in JobCardMain.JobCardMd.Data)
            {
                item.RestoreSelectedOptions();
            }
        }
    
        /// <summary>
        /// A row with no matching field yields null, and null == false is false, so such a row does
        /// not count.
        /// </summary>
        bool HasNonEditingMatch(JobCardMain v)
        {
            return v.JobCardMd?.Data?.FirstOrDefault(FieldMatchesCurrent)?.isEditting == false;
        }


        bool FieldMatchesCurrent(JobCardField w)
        {
            // Finds the form field with the same Head and tests a case-insensitive substring:
            // current "ab" matches row value "Cabin". No field with that Head gives false.
            var current = JobCardMain?.JobCardMd?.Data?.FirstOrDefault(x => w.Head == x.Head)?.val.ToLower();
            return current != null && w.val.ToLower().Contains(current);
        }

        /// <summary>
        /// Uses the same Head lookup and case-insensitive substring test as FieldMatchesCurrent,
        /// written inline, then checks that the first such field is not being edited.
        /// </summary>
        bool HasNonEditingContainsMatch(JobCardMain v)
        {
            return v.JobCardMd?.Data?.FirstOrDefault(w => w.val.ToLower().Contains(JobCardMain.JobCardMd.Data.FirstOrDefault(x => w.Head == x.Head)?.val.ToLower()))?.isEditting == false;
        }

        bool FieldContainsCurrent(JobCardField w)
        {
            // True when this field's lowercased value contains the lowercased value of the form
            // field with the same Head.
            return w.val.ToLower().Contains(JobCardMain.JobCardMd.Data.FirstOrDefault(x => w.Head == x.Head)?.val.ToLower());
        }
}
}
