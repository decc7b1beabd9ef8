/*
 * Lists payroll runs stored as JSON in the `moredetails` table, deletes a run together with its
 * linked journal and expense entries, and exports one run's staff list to PDF or Excel. The
 * constructor wires three row-taking commands and starts `LoadAsync` without awaiting it.
 * `LoadAsync` streams matching rows, maps each through `TryMapRow` and replaces `Rows` in one
 * assignment on the UI thread. Deleting reads the journal and expense lines first, runs one batch
 * of DELETE statements, then reverses account balances and reloads. Exports reread the full JSON
 * by id instead of using the summary row.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.Windows.Input;

#pragma warning disable MVVMTK0045 // Using [ObservableProperty] on fields is not AOT compatible for WinRT

namespace ZendeRix.VM.Hrm
{
    public partial class PayrollReportVM : ObservableObject
    {
        /// <summary>
        /// Set true when a load or export starts and cleared in a `finally`, so a failed load or
        /// export still clears it.
        /// </summary>
        [ObservableProperty]
        private bool _isBusy;

        /// <summary>
        /// Replaced as a whole on each load rather than edited in place, so bindings see a single
        /// change.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PayrollReportRow> _rows = new();

        public PayrollReportVM()
        {
            // The returned task is discarded, so the command returns before the work ends; errors
            // reach the user only through each handler's own catch.
            DeletePayrollCmd = new RelayCommand<PayrollReportRow>(
                r => _ = OnDeletePayrollAsync(r),
                r => r != null);

            ExportPdfCmd = new RelayCommand<PayrollReportRow>(
                r => _ = OnExportPdfAsync(r),
                r => r != null);

            ExportExcelCmd = new RelayCommand<PayrollReportRow>(
                r => _ = OnExportExcelAsync(r),
                r => r != null);

            // Not awaited: `Rows` stays empty until the first stream finishes.
            _ = LoadAsync();
        }

        public ICommand DeletePayrollCmd { get; }
        public ICommand ExportPdfCmd { get; }
        public ICommand ExportExcelCmd { get; }

        /// <summary>
        /// The getter builds a new command object on every read.
        /// </summary>
        public IAsyncCommand RefreshBtn =>
            new RelayCommandAsync(async _ => await LoadAsync(), null);

        internal static void InvokeOnUi(Action action)
        {
            // When a UI dispatcher is registered the action goes through it; otherwise it runs
            // inline on the calling thread.
            if (MenuList.UiThreadInvoke != null)
            {
                MenuList.UiThreadInvoke(action);
                return;
            }
            action();
        }

        private async Task LoadAsync()
        {
            InvokeOnUi(() => IsBusy = true);
            try
            {
                var buffer = new List<PayrollReportRow>();
                // Newest runs first; only rows whose `mode` and `Table` are both 'PayRoll' are
                // listed.
                var sql = "SELECT `id`, `MoreDetails`, `RefNo` FROM `moredetails` WHERE `mode` = 'PayRoll' AND `Table` = 'PayRoll' ORDER BY `id` DESC";
                // The projection returns a dummy 0 because the real work is adding to `buffer`;
                // the empty loop body only drains the stream.
                await foreach (var _ in PelbeVanDb.MySQLStreamAsync<int>(sql, r =>
                {
                    // A row that throws while mapping, such as one with malformed JSON, is skipped
                    // instead of stopping the whole list.
                    try
                    {
                        var row = TryMapRow(r);
                        if (row != null)
                            buffer.Add(row);
                    }
                    catch { }
                    return 0;
                }))
                {
                }

                // An empty result leaves `Rows` as an empty collection, not null.
                InvokeOnUi(() => Rows = new ObservableCollection<PayrollReportRow>(buffer));
            }
            finally
            {
                InvokeOnUi(() => IsBusy = false);
            }
        }

        /// <summary>
        /// Returns null when the `MoreDetails` column is NULL or its JSON deserializes to null; the
        /// caller drops such rows.
        /// </summary>
        private static PayrollReportRow? TryMapRow(MySqlDataReader r)
        {
            var id = r.GetInt32(r.GetOrdinal("id"));
            var moreOrd = r.GetOrdinal("MoreDetails");
            if (r.IsDBNull(moreOrd)) return null;

            var jsonStr = r.GetString(moreOrd);
            PayRollMoredetails? md;
            md = JsonConvert.DeserializeObject<PayRollMoredetails?>(jsonStr, ZendeRixHelper.JsonSettings);

            if (md == null) return null;

            var refOrd = r.GetOrdinal("RefNo");
            // The `RefNo` column overwrites any reference number held in the JSON, and NULL
            // becomes "".
            md.PayrollRefNo = r.IsDBNull(refOrd) ? "" : r.GetString(refOrd);

            var tot = md.Payx;
            // Missing staff lists count as 0.
            var staffCount = md.payrollSlaryStaff?.Count ?? 0;
            // Blank parts are dropped before joining: Month "March" with Year 0 gives "March", and
            // a blank month with Year 0 gives "", which is shown as "—".
            var period = string.Join(" ",
                new[] { md.Month, md.Year > 0 ? md.Year.ToString() : "" }.Where(s => !string.IsNullOrWhiteSpace(s)));

            return new PayrollReportRow
            {
                MoredetailsId = id,
                PayrollRefNo = md.PayrollRefNo,
                PeriodLabel = string.IsNullOrWhiteSpace(period) ? "—" : period,
                StatusText = md.IsRunDisabled ? ZendeRixHelper.SwitchLanguage("TX_Disabled") : ZendeRixHelper.SwitchLanguage("TX_Active"),
                StartDate = md.StartDate,
                EndDate = md.EndDate,
                StaffCount = staffCount,
                TotalGross = tot.TGS,
                TotalOT = tot.TOT,
                TotalOtherAllowance = tot.TOA,
                TotalNet = tot.TNS,
                TotalPf = tot.TPF,
                TotalEsi = tot.TESI,
                JournalId = md.JournalId ?? "",
                ExpenceId = md.ExpenceId ?? "",
                IsRunDisabled = md.IsRunDisabled
            };
        }

        private async Task OnDeletePayrollAsync(PayrollReportRow row)
        {
            if (row == null) return;

            var confirm = await MessageBox2.GetService().ShowMD(
                "Are you sure you want to completely delete this Payroll run?\n\nThis will permanently delete the payroll record, along with all associated staff statement entries and accounts statement (journal) entries linked to this payroll.\n\nYou can run this payroll again afterward if needed.",
                "Delete payroll",
                Constants.MessageBoxButton.YesNo);

            // Any answer other than Yes cancels without touching the database.
            if (confirm != Constants.MessageBoxResult.Yes) return;

            try
            {
                var idSafe = row.MoredetailsId;
                
                // The payroll record is always deleted; the journal and stored expense deletions
                // are appended only when those ids are non-blank, after passing through `MEs`
                // before being quoted.
                var sql = $"DELETE FROM `moredetails` WHERE `id` = {idSafe} AND `mode` = 'PayRoll' AND `Table` = 'PayRoll'; ";
                if (!string.IsNullOrWhiteSpace(row.JournalId))
                {
                    sql += $"DELETE FROM `journal` WHERE `jvno` = '{PelbeVanDb.MEs(row.JournalId)}'; ";
                }
                if (!string.IsNullOrWhiteSpace(row.ExpenceId))
                {
                    sql += $"DELETE FROM `expence` WHERE `expid` = '{PelbeVanDb.MEs(row.ExpenceId)}'; ";
                }
                // Each salary paid from the run may be an expense of its own (ExpenceId keeps only the
                // last): every expense line posted for the run goes too.
                sql += "DELETE FROM `expence` WHERE JSON_VALID(`moredetails`) AND JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Mode')) = 'PayRoll' AND JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.PayRolId')) = @run; ";

                // The lines are read before the delete, so their amounts can be taken back out of
                // the stored account balances (-1) once the rows are gone.
                var journalLines = await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(row.JournalId);
                // The SELECT gathers the stored ExpenceId plus every expense tagged with this
                // run's reference; DISTINCT makes each expense's lines fetch once, so no amount is
                // reversed twice.
                var expenseLines = new List<PelbeVanAccountBalanceHelper.AccTranLineMeta>();
                await foreach (var expId in PelbeVanDb.MySQLStreamAsync("SELECT DISTINCT `expid` FROM `expence` WHERE `expid` = @exp OR (JSON_VALID(`moredetails`) AND JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Mode')) = 'PayRoll' AND JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.PayRolId')) = @run);",
                    r => r.IsDBNull(0) ? "" : Convert.ToString(r.GetValue(0)) ?? "", parameters: new Dictionary<string, object?> { ["@exp"] = row.ExpenceId ?? "", ["@run"] = row.PayrollRefNo }))
                    expenseLines.AddRange(await PelbeVanAccountBalanceHelper.FetchExpenseLinesByExpIdAsync(expId));

                // Balances are reversed only when the batch reports success; on failure the
                // fetched lines are discarded and nothing is adjusted.
                if (await PelbeVanDb.MySQLWorkAsync(sql, new Dictionary<string, object?> { ["@run"] = row.PayrollRefNo }))
                {
                    await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(journalLines, -1);
                    await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(expenseLines, -1);
                    MessageBox2.GetService().ShowS("Payroll successfully deleted.", "", 2);
                    // Reloads so the deleted run leaves the list.
                    await LoadAsync();
                }
                else
                {
                    MessageBox2.GetService().ShowE("Failed to delete the payroll record.", "", 2);
                }
            }
            catch (Exception ex)
            {
                // Also catches failures while reading lines, which happen before any delete runs,
                // so in that case nothing has been removed.
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Returns null when no matching row exists or its JSON text is blank.
        /// </summary>
        private static async Task<PayRollMoredetails?> LoadMoredetailsModelAsync(int id)
        {
            var jsonStr = await PelbeVanDb.MySQLStringAsync($"SELECT `MoreDetails` FROM `moredetails` WHERE `id` = {id} AND `mode` = 'PayRoll' AND `Table` = 'PayRoll' LIMIT 1");
            if (string.IsNullOrWhiteSpace(jsonStr)) return null;
            return JsonConvert.DeserializeObject<PayRollMoredetails?>(jsonStr, ZendeRixHelper.JsonSettings);
        }

        /// <summary>
        /// Serializes the model, passes it through `MEs`, casts it to JSON and writes it back to
        /// the one matching payroll row; the result is whatever `MySQLWorkAsync` reports.
        /// </summary>
        private static async Task<bool> UpdateMoredetailsJsonAsync(int id, PayRollMoredetails md)
        {
            var newJson = PelbeVanDb.MEs(JsonConvert.SerializeObject(md, ZendeRixHelper.JsonSettings));
            return await PelbeVanDb.MySQLWorkAsync($"UPDATE `moredetails` SET `MoreDetails` = CAST('{newJson}' AS JSON) WHERE `id` = {id} AND `mode` = 'PayRoll' AND `Table` = 'PayRoll' LIMIT 1");
        }

        /// <summary>
        /// Rereads the run's full JSON by id, because the list row keeps only totals and not the
        /// per-staff entries the export needs.
        /// </summary>
        private async Task OnExportPdfAsync(PayrollReportRow row)
        {
            if (row == null) return;

            try
            {
                IsBusy = true;
                var md = await LoadMoredetailsModelAsync(row.MoredetailsId);

                // A run with no model, a null staff list or an empty staff list is reported and
                // not exported.
                if (md == null || md.payrollSlaryStaff == null || md.payrollSlaryStaff.Count == 0)
                {
                    MessageBox2.GetService().ShowE("No staff details found for this payroll run.", "", 2);
                    return;
                }

                await Helper.PayrollReportExportHelper.ExportAcquittanceRollToPdfAsync(md);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE("Error exporting PDF: " + ex.Message, "", 2);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Follows the same load-and-check steps as the PDF export, then writes the staff list to
        /// Excel.
        /// </summary>
        private async Task OnExportExcelAsync(PayrollReportRow row)
        {
            if (row == null) return;

            try
            {
                IsBusy = true;
                var md = await LoadMoredetailsModelAsync(row.MoredetailsId);

                if (md == null || md.payrollSlaryStaff == null || md.payrollSlaryStaff.Count == 0)
                {
                    MessageBox2.GetService().ShowE("No staff details found for this payroll run.", "", 2);
                    return;
                }

                await Helper.PayrollReportExportHelper.ExportAcquittanceRollToExcelAsync(md);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE("Error exporting Excel: " + ex.Message, "", 2);
            }
            finally
            {
                IsBusy = false;
            }
        }
    

        /// <summary>
        /// Dispatches through `MenuList.UiThreadInvoke` when it is set and otherwise runs the
        /// action on the calling thread, the same way `InvokeOnUi` does.
        /// </summary>
        internal static void UiThread(Action action)
        {
            if (MenuList.UiThreadInvoke != null)
            {
                MenuList.UiThreadInvoke.Invoke(action);
                return;
            }
            action();
        }

}
}
#pragma warning restore MVVMTK0045
