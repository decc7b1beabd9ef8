/*
 * Loads payroll runs stored as JSON in the moredetails table into a list of report rows, and lets
 * the user delete a run or export its salary slips as PDFs. The constructor wires the two row
 * commands and starts a load. LoadAsync streams the matching records, maps each one through
 * TryMapRow into a local buffer, then replaces Rows in a single step on the UI thread. Deleting
 * builds one multi-statement SQL batch and reloads on success. Exporting re-reads the full JSON
 * for the chosen row, because the row keeps only totals. IsBusy is raised around both loading and
 * exporting.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm
{
    public partial class PayrollReportVM : ObservableObject
    {
        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private ObservableCollection<PayrollReportRow> _rows = new();

        public ICommand DeletePayrollCmd { get; }
        public ICommand ExportPdfCmd { get; }

        public PayrollReportVM()
        {
            // The command can run only for a non-null row. The returned task is discarded, so each
            // async method handles its own errors.
            DeletePayrollCmd = new RelayCommand<PayrollReportRow>(
                r => { _ = OnDeletePayrollAsync(r); },
                r => r != null);

            ExportPdfCmd = new RelayCommand<PayrollReportRow>(
                r => { _ = OnExportPdfAsync(r); },
                r => r != null);

            // The load starts from the constructor without being awaited, so Rows stays empty
            // until the query finishes.
            _ = LoadAsync();
        }

        /// <summary>
        /// A new command object is built each time this property is read.
        /// </summary>
        public IAsyncCommand RefreshBtn => new RelayCommandAsync(async _ => await LoadAsync(), default);

        /// <summary>
        /// Runs the action through MenuList.UiThreadInvoke when one is set, and otherwise calls it
        /// directly on the current thread.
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

        private async Task LoadAsync()
        {
            UiThread(() => IsBusy = true);
            try
            {
                // Rows are gathered here first so the bound collection is replaced once, rather
                // than changing for every record.
                var buffer = new List<PayrollReportRow>();

                // The values the stream yields are ignored. The callback fills the buffer, and the
                // empty loop body only drives the enumeration. Records arrive newest first because
                // of ORDER BY id DESC.
                await foreach (var _ in PelbeVanDb.MySQLStreamAsync<int>(
                    "SELECT `id`, `MoreDetails`, `RefNo` FROM `moredetails` WHERE `mode` = 'PayRoll' AND `Table` = 'PayRoll' ORDER BY `id` DESC",
                    r =>
                    {
                        try
                        {
                            var row = TryMapRow(r);
                            if (row != null) buffer.Add(row);
                        }
                        catch
                        {
                            // Skip rows that fail to map (corrupt JSON, etc.)
                        }
                        return 0;
                    }))
                {
                }

                UiThread(() => Rows = new ObservableCollection<PayrollReportRow>(buffer));
            }
            finally
            {
                // This sits in finally so the busy flag clears even when the query throws.
                UiThread(() => IsBusy = false);
            }
        }

        /// <summary>
        /// Returns null when MoreDetails is NULL or deserializes to null. Malformed JSON throws
        /// instead, and the try block in LoadAsync's callback skips that record.
        /// </summary>
        private static PayrollReportRow? TryMapRow(MySqlConnector.MySqlDataReader r)
        {
            var recId = r.GetInt32(r.GetOrdinal("id"));
            var jsonOrd = r.GetOrdinal("MoreDetails");
            if (r.IsDBNull(jsonOrd)) return null;

            var json = r.GetString(jsonOrd);
            var md = JsonConvert.DeserializeObject<PayRollMoredetails>(json, ZendeRixHelper.JsonSettings);
            if (md == null) return null;

            var refOrd = r.GetOrdinal("RefNo");
            // A NULL RefNo becomes an empty string, and this column value replaces any
            // PayrollRefNo read from the JSON.
            md.PayrollRefNo = r.IsDBNull(refOrd) ? "" : r.GetString(refOrd);

            var p = md.Payx;
            var staffCount = md.payrollSlaryStaff?.Count ?? 0;
            // Joins month and year with a space and drops blank parts. Month "March" with Year
            // 2024 gives "March 2024", and Year 0 gives just "March". An empty month with Year 0
            // gives an empty label, which is shown as "—".
            var periodLabel = string.Join(" ", new[] { md.Month, md.Year > 0 ? md.Year.ToString() : "" }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

            return new PayrollReportRow
            {
                MoredetailsId = recId,
                PayrollRefNo = md.PayrollRefNo,
                PeriodLabel = string.IsNullOrWhiteSpace(periodLabel) ? "—" : periodLabel,
                StatusText = md.IsRunDisabled ? ZendeRixHelper.SwitchLanguage("TX_Disabled") : ZendeRixHelper.SwitchLanguage("TX_Active"),
                StartDate = md.StartDate,
                EndDate = md.EndDate,
                StaffCount = staffCount,
                TotalGross = p.TGS,
                TotalOT = p.TOT,
                TotalOtherAllowance = p.TOA,
                TotalNet = p.TNS,
                TotalPf = p.TPF,
                TotalEsi = p.TESI,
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

            if (confirm != Constants.MessageBoxResult.Yes) return;

            try
            {
                // The mode and Table filters confine the delete to payroll records, even if the id
                // belongs to another kind of record.
                var sql = $@"DELETE FROM `moredetails` WHERE `id` = {row.MoredetailsId} AND `mode` = 'PayRoll' AND `Table` = 'PayRoll'; ";

                // Journal and expense rows are removed only when the run stored an id for them.
                // All statements reach MySQLWorkAsync together as one batch.
                if (!string.IsNullOrWhiteSpace(row.JournalId))
                    sql += $"DELETE FROM `journal` WHERE `jvno` = '{PelbeVanDb.MEs(row.JournalId)}'; ";

                if (!string.IsNullOrWhiteSpace(row.ExpenceId))
                    sql += $"DELETE FROM `expence` WHERE `expid` = '{PelbeVanDb.MEs(row.ExpenceId)}'; ";

                var ok = await PelbeVanDb.MySQLWorkAsync(sql);

                if (ok)
                {
                    MessageBox2.GetService().ShowS("Payroll successfully deleted.");
                    // The list is reloaded so the deleted run disappears from it.
                    await LoadAsync();
                }
                else
                {
                    MessageBox2.GetService().ShowE("Failed to delete the payroll record.");
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }

        private static async Task<PayRollMoredetails?> LoadMoredetailsModelAsync(int id)
        {
            var json = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `MoreDetails` FROM `moredetails` WHERE `id` = {id} AND `mode` = 'PayRoll' AND `Table` = 'PayRoll' LIMIT 1");
            // Blank or missing JSON gives null, which the export path reports as having no staff
            // details.
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonConvert.DeserializeObject<PayRollMoredetails>(json, ZendeRixHelper.JsonSettings);
        }

        private static async Task<bool> UpdateMoredetailsJsonAsync(int id, PayRollMoredetails md)
        {
            var js = PelbeVanDb.MEs(JsonConvert.SerializeObject(md, ZendeRixHelper.JsonSettings));
            return await PelbeVanDb.MySQLWorkAsync(
                $"UPDATE `moredetails` SET `MoreDetails` = CAST('{js}' AS JSON) WHERE `id` = {id} AND `mode` = 'PayRoll' AND `Table` = 'PayRoll' LIMIT 1");
        }

        private async Task OnExportPdfAsync(PayrollReportRow row)
        {
            if (row == null) return;

            try
            {
                var outputFolder = await PelbeVanHelper2.GetService().OpenDirectoryDialog("");
                if (string.IsNullOrWhiteSpace(outputFolder)) return;

                // The flag is set only after a folder is chosen, so cancelling the dialog leaves
                // it untouched.
                IsBusy = true;
                // The record is read again because the report row holds only totals, while the
                // slips need the per-staff entries in payrollSlaryStaff.
                var md = await LoadMoredetailsModelAsync(row.MoredetailsId);

                // A run with no staff entries produces no files, and the finally block still
                // clears IsBusy.
                if (md == null || md.payrollSlaryStaff == null || md.payrollSlaryStaff.Count == 0)
                {
                    MessageBox2.GetService().ShowE("No staff details found for this payroll run.");
                    return;
                }

                await PelbeVanHelper2.GetService().GenerateSalarySlipPdfsAsync(md, outputFolder);
                
                // The number reported is the count of staff entries in the run.
                MessageBox2.GetService().ShowS($"Successfully exported {md.payrollSlaryStaff.Count} salary slip(s) to:\n{outputFolder}");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE("Error exporting PDFs: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
