using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// Galnorio orders received into the local inbox (<c>galnorio_inbox</c>, entity type ORDER),
    /// newest first, filtered by status and received date, with a per-row status change that is
    /// also pushed to Galnorio.
    /// </summary>
    public partial class GalnorioOrdersReportVM : ObservableObject
    {
        /// <summary>The statuses an order can be moved to from its row menu.</summary>
        public static IReadOnlyList<string> StatusMenuOptions { get; } = GalnorioOrderStatus.All;

        /// <summary>
        /// Status filter handed over by the dashboard widget before it opens this report; the
        /// next report built takes it and clears it.
        /// </summary>
        public static string? PendingStatusFilter { get; set; }

        public ObservableCollection<GalnorioOrderRow> Orders { get; } = new();

        /// <summary>"All" and the statuses of <see cref="GalnorioOrderStatus.All"/>.</summary>
        public List<string> StatusFilters { get; } = new List<string> { "All" };

        [ObservableProperty] private string _statusFilter = "All";
        [ObservableProperty] private DateTime _dateFrom = DateTime.Today.AddDays(-7);
        [ObservableProperty] private DateTime _dateTo = DateTime.Today;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private string _statusText = "";

        public GalnorioOrdersReportVM()
        {
            StatusFilters.AddRange(GalnorioOrderStatus.All);
            if (!string.IsNullOrWhiteSpace(PendingStatusFilter))
            {
                _statusFilter = PendingStatusFilter.Trim().ToUpperInvariant();
                PendingStatusFilter = null;
            }
            _ = LoadAsync();
        }

        partial void OnStatusFilterChanged(string value) => _ = LoadAsync();

        public ICommand SearchCommand => new RelayCommandAsync(async _ => await LoadAsync());

        public async Task LoadAsync()
        {
            IsLoading = true;
            try
            {
                var parameters = new Dictionary<string, object>
                {
                    ["@from"] = DateFrom.Date,
                    ["@to"] = DateTo.Date.AddDays(1),
                };
                var sql = "SELECT `id`, `event_id`, `entity_id`, COALESCE(`status`,'NEW') AS `status`, `received_at`, `moredetails` AS `payload` " +
                          "FROM `galnorio_inbox` WHERE `entity_type` = 'ORDER' AND `received_at` >= @from AND `received_at` < @to ";
                if (!string.IsNullOrWhiteSpace(StatusFilter) && StatusFilter != "All")
                {
                    sql += "AND UPPER(COALESCE(`status`,'NEW')) = @status ";
                    parameters["@status"] = StatusFilter.ToUpperInvariant();
                }
                sql += "ORDER BY `received_at` DESC, `id` DESC;";

                var dt = await PelbeVanDb.MySQLSelectAdaAsync(sql, true, parameters);
                Orders.Clear();
                int sl = 0;
                if (dt != null)
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        var row = GalnorioOrderRow.FromDataRow(r, this);
                        row.SlNo = ++sl;
                        Orders.Add(row);
                    }
                }
                StatusText = $"{Orders.Count} order(s)";
            }
            catch (Exception ex)
            {
                StatusText = ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>Moves an order to another status locally and on Galnorio.</summary>
        public async Task ChangeStatusAsync(GalnorioOrderRow row, string newStatus)
        {
            if (row == null || string.IsNullOrWhiteSpace(newStatus)) return;
            var status = newStatus.Trim().ToUpperInvariant();
            if (string.Equals(row.Status, status, StringComparison.OrdinalIgnoreCase)) return;
            // The push updates the inbox row first, then tells Galnorio (best effort).
            await GalnorioOrderStatus.PushOrderStatusAsync(string.IsNullOrWhiteSpace(row.EntityId) ? row.EventId : row.EntityId, status);
            row.Status = status;
            // A row that no longer matches the status filter leaves the list.
            if (StatusFilter != "All" && !string.Equals(StatusFilter, status, StringComparison.OrdinalIgnoreCase))
                Orders.Remove(row);
        }
    }
}
