/*
 * Backs an admin-only view of recorded record changes. The constructor fills the user, record-type
 * and action choice lists. For an administrator it then starts InitAsync, which adds the recorded
 * users and runs the first LoadAsync. LoadAsync turns the bound filter fields into a
 * PelbeVanEditLog.Filter, queries, clears the selection and replaces Entries. SelectedEntry drives
 * SelectedFields, HasSelection and SelectedHeading, which are re-announced whenever it changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Constants;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// The edit log (admin only): each changed record is one line; selecting it shows the fields
    /// that changed, whether it was changed, deleted or added, and who did it.
    ///
    /// It is filtered by the date of the change, by who did it, by outlet, by record type, by
    /// action, by text, and optionally to documents dated on or before a given day.
    /// </summary>
    public partial class EditLogVM : ObservableObject
    {
        private const string Title = "Edit Log";

        /// <summary>
        /// The empty key means no user filter: LoadAsync's int.TryParse fails on it and leaves
        /// UserId null.
        /// </summary>
        public ObservableCollection<FinanceChoice> Users { get; } = new() { new FinanceChoice("", "Everyone") };
        public ObservableCollection<FinanceChoice> Tables { get; } = new();
        /// <summary>
        /// The "U", "D" and "I" keys go into the filter as they stand; the empty key becomes null,
        /// meaning every action.
        /// </summary>
        public List<FinanceChoice> Actions { get; } = new()
        {
            new FinanceChoice("",  "All actions"),
            new FinanceChoice("U", "Changed"),
            new FinanceChoice("D", "Deleted"),
            new FinanceChoice("I", "Added")
        };

        // Default is the last week.
        [ObservableProperty] private DateTime _dateFrom = DateTime.Today.AddDays(-7);
        [ObservableProperty] private DateTime _dateTo = DateTime.Today;
        [ObservableProperty] private string _userKey = "";
        [ObservableProperty] private string _tableKey = "";
        [ObservableProperty] private string _actionKey = "";
        [ObservableProperty] private string _search = "";
        /// <summary>
        /// Only used when OnlyBackDated is set, which limits results to documents dated on or
        /// before this day; it defaults to yesterday.
        /// </summary>
        [ObservableProperty] private DateTime _docOnOrBefore = DateTime.Today.AddDays(-1);
        [ObservableProperty] private bool _onlyBackDated;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private string _status = "";

        public ObservableCollection<PelbeVanEditLog.Entry> Entries { get; } = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SelectedFields), nameof(HasSelection), nameof(SelectedHeading))]
        private PelbeVanEditLog.Entry _selectedEntry;

        /// <summary>
        /// Returns a new empty list when nothing is selected, so a bound list never receives null.
        /// </summary>
        public List<PelbeVanEditLog.Field> SelectedFields => SelectedEntry?.Fields ?? new List<PelbeVanEditLog.Field>();
        public bool HasSelection => SelectedEntry != null;

        public string SelectedHeading
        {
            get
            {
                if (SelectedEntry == null) return "";
                // The action is lower-cased to read inside the sentence, so Changed becomes
                // changed; the time is shown day-month-year with a 24-hour clock.
                string by = $"\u2014 {SelectedEntry.Action.ToLowerInvariant()} by {SelectedEntry.User} on {SelectedEntry.At:dd-MM-yyyy HH:mm:ss}";
                // The MySQL account is shown only when no PelbeVan user id was recorded, so a change
                // made outside the app still names who did it.
                string mys = SelectedEntry.DbUser != "" && SelectedEntry.UserId == null ? $" (MySQL user {SelectedEntry.DbUser})" : "";
                return $"{SelectedEntry.What} {SelectedEntry.Document} {by}{mys}";
            }
        }

        public bool IsAdmin { get; }

        public EditLogVM()
        {
            // Read once here, so a later change of admin status does not affect this instance.
            IsAdmin = FinanceTools.IsAdmin;

            // The "0" key parses to UserId 0 in the filter, the choice labelled as changes made
            // outside PelbeVan.
            Users.Add(new FinanceChoice("0", "Outside PelbeVan"));

            Tables.Add(new FinanceChoice("", "All records"));
            foreach (var (name, label) in PelbeVanEditLog.RecordedTables)
                Tables.Add(new FinanceChoice(name, label));

            // Non-admins get no user list and no automatic load; LoadAsync refuses them anyway.
            if (IsAdmin) InitAsync();
        }

        private async Task InitAsync()
        {
            try
            {
                // A user with no stored name is listed as "User " plus the id, so id 12 becomes
                // User 12.
                foreach (var (id, name) in await PelbeVanEditLog.UsersAsync())
                    Users.Add(new FinanceChoice(id.ToString(), name == "" ? "User " + id : name));
            }
            catch (Exception ex)
            {
                // A failed user lookup is reported but does not stop the first load, which then
                // offers only Everyone and Outside PelbeVan.
                FinanceTools.Report(ex, Title);
            }
            await LoadAsync();
        }

        [RelayCommand]
        private async Task LoadAsync()
        {
            if (!IsAdmin)
            {
                MessageBox2.GetService().Alert("Only an administrator can see the edit log.", Title, MessageType.Notification);
                return;
            }
            // Only the date parts are compared, so the same day with different times passes.
            if (DateFrom.Date > DateTo.Date)
            {
                MessageBox2.GetService().Alert("The From date is after the To date.", Title, MessageType.Notification);
                return;
            }

            IsBusy = true;
            try
            {
                // Blank keys and blank search text become null, meaning no restriction on that
                // field; search text is trimmed and both dates are cut to midnight.
                var filter = new PelbeVanEditLog.Filter
                {
                    From = DateFrom.Date,
                    To = DateTo.Date,
                    UserId = int.TryParse(UserKey, out var u) ? u : (int?)null,
                    Table = string.IsNullOrEmpty(TableKey) ? null : TableKey,
                    Action = string.IsNullOrEmpty(ActionKey) ? null : ActionKey,
                    Search = string.IsNullOrWhiteSpace(Search) ? null : Search.Trim(),
                    DocOnOrBefore = OnlyBackDated ? DocOnOrBefore.Date : (DateTime?)null,
                };

                // A report scoped to a single outlet sees only that outlet's changes.
                var scope = PelbeVanBranchScope.ReportBranchIds;
                // With no scope or with several outlets in scope, OutletId stays unset and every
                // outlet is searched.
                if (scope != null && scope.Count == 1) filter.OutletId = scope[0];

                var found = await PelbeVanEditLog.QueryAsync(filter);

                // Clearing the selection also empties the detail pane, through the properties
                // notified with SelectedEntry.
                SelectedEntry = null;
                Entries.Clear();
                foreach (var e in found) Entries.Add(e);

                // A count that reaches filter.Limit is treated as a cut-off list, so the message
                // asks for a narrower filter instead of giving a plain total.
                Status = found.Count >= filter.Limit
                    ? $"Showing the latest {found.Count} changes. Narrow the filter to see older ones."
                    : $"{found.Count} change(s).";
            }
            catch (Exception ex)
            {
                FinanceTools.Report(ex, Title);
            }
            finally
            {
                // Resetting in finally clears the busy flag even when the query throws.
                IsBusy = false;
            }
        }
    }
}
