/*
 * Routes finance actions to the dialogs and drawers that show them. It also forwards report
 * searches to PelbeVanFinanceHelper2, optionally redrawing a LiveCharts pie from the business
 * status that the search fills in. Most methods build a window from the data they are given and
 * show it modally. Several queue that work on the application dispatcher at background priority,
 * or run it inline when no application object exists. The attachment methods copy picked files
 * into the expense attachments folder, record their new names on the more-details object and hand
 * them to LanFileServer for upload, while OpenDocFile resolves a stored name back to a local file
 * before opening it.
 */
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Win32;
using PelbeVan.Dialogs;
using PelbeVan.Finance;
using PelbeVan.UI.Finance;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.Sales;
using ZendeRix.VM;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Purchase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static PelbeVan.ViewModel.FINANCE.AccountManagement;

namespace PelbeVan.cs
{
    /// <summary>
    /// The instance methods implement IPelbeVanFinanceHelper; the static search and chart methods
    /// are called on the type itself, and no state is kept between calls.
    /// </summary>
    public class PelbeVanFinanceHelper : IPelbeVanFinanceHelper
    {
        public void OpenReceipt(string id, string type, string accountMode, string account)
        {
            // A short code and its full word map to the same mode, so PMT and Payment both give
            // Payment; any other type leaves the caller's accountMode as passed.
            if (type == "Payment" || type == "PMT")
                accountMode = "Payment";
            else if (type == "Receipt" || type == "REC")
                accountMode = "Receipt";
            else if (type == "Contra" || type == "CTR")
                accountMode = "Contra";
            var window = new PelbeVan.Finance.NewReceiptPage(id,type,accountMode,account);
            window.ShowDialog();
        }
        public static async Task SearchCMIReport(string tag, MainBussinessModel mainBussinessModel)
        {
            await PelbeVanFinanceHelper2.SearchCMIReportAsync(tag,mainBussinessModel);
        }
        public static async Task SearchCMIReport(string tag, MainBussinessModel mainBussinessModel, PieChart chart)
        {
            // The search is awaited first so the pie is built from the refreshed businessStatus;
            // with a null chart this overload does the same as the two-argument one.
            await PelbeVanFinanceHelper2.SearchCMIReportAsync(tag, mainBussinessModel);
            if (chart != null)
             UpdateWpfChart(mainBussinessModel, chart);
        }
        public static async Task SelectedStatus(string tag, MainBussinessModel mainBussinessModel)
        {
            await PelbeVanFinanceHelper2.SelectedStatusAsync(tag, mainBussinessModel);
        }
        public static async Task SelectedStatus(string tag, MainBussinessModel mainBussinessModel, PieChart chart)
        {
            await PelbeVanFinanceHelper2.SelectedStatusAsync(tag, mainBussinessModel);
            if (chart != null)
                UpdateWpfChart(mainBussinessModel, chart);
        }
        /// <summary>
        /// Each slice from GetPieSlices becomes a PieSeries holding one value. For example, slices
        /// (Paid, 40) and (Due, 60) give two series titled Paid and Due. The chart's Series is
        /// replaced by a new collection on every call.
        /// </summary>
        public static void UpdateWpfChart(MainBussinessModel mainBussinessModel, PieChart chart)
        {
            var slices = mainBussinessModel.businessStatus.GetPieSlices();

            var series = new SeriesCollection();

            foreach (var s in slices)
            {
                series.Add(new PieSeries
                {
                    Values = new ChartValues<double> { s.Value },
                    Title = s.Title
                });
            }

            chart.Series = series;
        }
        public void ViewCostCentres()
        {
            // A new Costcentre model is handed to the window each time it opens.
            var costCentre = new Costcentre();
            var window = new PelbeVan.Finance.CostCentres(costCentre);
            window.ShowDialog();
        }
        public void EditVirtualAcc(ChartOfAccVM vm)
        {
            // The virtual account editor opens in a drawer docked on the right and blocks until it
            // closes.
            var drawer = new PelbeVan.Dialogs.PelbeVanDrawerHost(
                new UC_VirtualAccountEdit(vm),
                DrawerPosition.Right
            );
            drawer.ShowDialog();
        }
        /// <summary>
        /// The statement row's tablename chooses the window, and inside a case the AccountName or
        /// Details picks the variant. A null row does nothing. Any exception from loading or
        /// showing is caught and shown as an error, because the method returns void and no caller
        /// can observe it.
        /// </summary>
        public async void AccStatementBillView(AccStatement SingleAccStatement)
        {
            try
            {
                if (SingleAccStatement != null)
                {
                    switch (SingleAccStatement.tablename)
                    {
                        case "journal":
                            // Reference is used as the journal id, and Show opens the window
                            // modelessly, so this case returns at once.
                            var journalWindow = new PelbeVan.Accounts.JournalEntries(SingleAccStatement.Reference,"Journal");
                            journalWindow.Show();
                            break;

                        case "expence":
                            // An account name containing Credit Note in any letter case routes to
                            // the credit note window. A null AccountName makes the comparison
                            // null, which is not >= 0, so it falls to the expense entry.
                            if (SingleAccStatement.AccountName?.IndexOf("Credit Note", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                var creditNote = new PelbeVan.Finance.CreditNoteEntry(SingleAccStatement.Reference);
                                creditNote.ShowDialog();
                            }
                            else
                            {
                            // The expense model is loaded by Reference before the window is built.
                            var window = new PelbeVan.Accounts.ExpenceEntry2(await ExpenceMainModel.LoadAsync(SingleAccStatement.Reference));
                            window.ShowDialog();
                            }
                            break;

                        case "acctransaction":
                            // Only these three Details values open the receipt page; the row id
                            // goes in with empty type and account.
                            if (SingleAccStatement.Details == "Receipt" || SingleAccStatement.Details == "Payment" || SingleAccStatement.Details == "Contra")
                            {
                                var window = new PelbeVan.Finance.NewReceiptPage(SingleAccStatement.id, "", SingleAccStatement.Details, "");
                                window.ShowDialog();
                            }
                            else
                                MessageBox1.ShowN("Not available");
                            break;

                        case "sales_items":
                            PelbeVanHelper2.GetService().OpenInvPreview(SingleAccStatement.id, SingleAccStatement.Details, "sales_items");
                            break;

                        case "inventory":
                            // Inventory rows other than Purchase and Purchase Return end here
                            // without any message.
                            if (SingleAccStatement.AccountName == "Purchase")
                            {
                                PelbeVanInventoryHelper2.GetService().OpenInvBillView1(SingleAccStatement.id);
                            }
                            else if (SingleAccStatement.AccountName == "Purchase Return")
                            {
                                var obj = new PurchaseReturnVM();

                                // LoadInventory fills the new PurchaseReturnVM in Return mode
                                // before the window receives it.
                                await ZendeRix.cs.PelbeVanInventoryHelper.LoadInventory(obj, SingleAccStatement.id, PurchaseMode.Return);
                                var window = new PelbeVan.Inventoryx.PurchaseReturn2(obj);
                                window.ShowDialog();
                            }
                            break;

                        default:
                            MessageBox1.ShowN("Not available");
                            break;
                    }

                }

            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, ex.Message);
            }
        }
        public void OpenExpence(ExpenceMainModel expenceMain)
        {
            // Application.Current is null when no WPF application object exists; the action then
            // runs directly on the calling thread.
            var app=Application.Current;
            Action show = () =>
            {
                // Credit notes get their own window and return early, so the expense entry is not
                // opened as well.
                if (expenceMain.IsCreditNote)
                {
                    var pprr = new CreditNoteEntry(expenceMain);
                    pprr.ShowDialog();
                    return;
                }
                var window = new PelbeVan.Accounts.ExpenceEntry2(expenceMain);
                window.ShowDialog();

        };
            // BeginInvoke queues the dialog at Background priority and returns immediately, so the
            // caller continues before the dialog appears; the inline path instead blocks until it
            // closes.
            if (app != null)
                app.Dispatcher.BeginInvoke(show, DispatcherPriority.Background);
            else
                show();
        }
        public void OpenChequeHistory(ZendeRix.VM.Finance.SingleChequeModel obj)
        {
            var window = new ChequeHistory(obj);
            window.ShowDialog();
        }
        public  void OpenReceiptEditHistory(ZendeRix.Models.ReceiptReportModel obj)
        {
            // Queued on the dispatcher in the same way as OpenExpence.
            var app = Application.Current;
            Action show = () =>
            {
                var window = new ReceiptEditHistory(obj);
                window.ShowDialog();

            };
            if (app != null)
                app.Dispatcher.BeginInvoke(show, DispatcherPriority.Background);
            else
                show();
        }
        public void OpenExpenceEditHistory(ZendeRix.Models.ExpenceReportListModel obj)
        {
            var app = Application.Current;
            Action show = () =>
            {
                // The expense history row is passed to the same ReceiptEditHistory window used for
                // receipts.
                var window = new ReceiptEditHistory(obj);
                window.ShowDialog();

            };
            if (app != null)
                app.Dispatcher.BeginInvoke(show, DispatcherPriority.Background);
            else
                show();
        }
        public void OpenExpence(string ExpenseId)
        {

            var app = Application.Current;
            // The lambda is async, so even on the inline path the method returns at the first
            // await rather than after the dialog closes.
            Action show = async () =>
            {
                // Reads the CreditNote key from the moredetails JSON column, giving the text false
                // when the key is absent. ExpenseId passes through PelbeVanDb.MEs before being
                // joined into the SQL.
                var isCreditNote = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`moredetails`->>'$.CreditNote','false') FROM `expence` WHERE `expid`='" + PelbeVanDb.MEs(ExpenseId) + "' LIMIT 1");
                // Only the exact string true opens the credit note; any other result opens the
                // expense entry loaded by id.
                if (isCreditNote == "true")
                {
                    var window = new CreditNoteEntry(ExpenseId);
                    window.ShowDialog();
                }
                else
                {
                    var window = new PelbeVan.Accounts.ExpenceEntry2(await ExpenceMainModel.LoadAsync(ExpenseId));
                    window.ShowDialog();
                }

            };
            if (app != null)
                app.Dispatcher.BeginInvoke(show, DispatcherPriority.Background);
            else
                show();
        }
        public void OpenSchemaCreditNote(string ExpenseId)
        {
            var window = new PelbeVan.Finance.SchemaCreditNoteEntry(ExpenseId);
            window.ShowDialog();
        }
        public void OprnJournalEntry(string id)
        {
                var window = new PelbeVan.Accounts.JournalEntries(id, "Journal");
                window.ShowDialog();
        }
        public void Openfinancieradd(financierModel financierModel)
        {
            var window = new PelbeVan.Accounts.financieradd(financierModel, false);
            window.ShowDialog();
        }
        public async void ExpenceRefSelect(ExpenceMainModel mainModel)
        {
            // LoadExpenceRef fills CredExpence with invoices before the selection dialog shows
            // them; after the dialog closes, CalcSum recomputes PaidTotal from the user's ticks.
            await PelbeVanFinanceHelper2.LoadExpenceRef(mainModel);
            PelbeVan.Accounts.InvoiceSelect invoiceSelect = new PelbeVan.Accounts.InvoiceSelect(mainModel.CredExpence);
            invoiceSelect.ShowDialog();
            mainModel.CredExpence.CalcSum();
            // A positive total ties the entry to the chosen invoices: the amount becomes PaidTotal
            // and RefNo the ticked invoice numbers joined by commas, e.g. INV1 and INV3 give
            // INV1,INV3. Zero or less leaves amount and references as they were and only makes the
            // entry editable.
            if (mainModel.CredExpence.PaidTotal > 0)
            {
                mainModel.ExpenceEntry.Amount = mainModel.CredExpence.PaidTotal;
                foreach (CreditInvoices item in mainModel.CredExpence.Data)
                {
                    if (item.chk)
                        mainModel.ExpenceEntry.InvoiceNo.Add(item.InvoiceNo);
                }
                mainModel.ExpenceEntry.RefNo=string.Join(",",mainModel.ExpenceEntry.InvoiceNo);
                mainModel.ExpenceEntry.IsEnabled = false;
                mainModel.ExpenceEntry.IsReadOnly = true;
            }
            else
            {
                mainModel.ExpenceEntry.IsReadOnly = false;
            }

        }

        // ====================================================================
        // Expense / Receipt attachments
        // ====================================================================
        private const long MaxAttachmentBytes = 50L * 1024 * 1024;

        public async void OpenDocFile(string storedPath)
        {
            try
            {
                // Blank paths are ignored without a message.
                if (string.IsNullOrWhiteSpace(storedPath)) return;
                // Null means the stored name was found neither on this PC nor on the file server.
                var local = await LanFileServer.ResolveLocalAsync(storedPath);
                if (local == null)
                {
                    MessageBox1.ShowE(
                        "This attachment is not on this PC or on the file server yet.\n" +
                        "Check Settings > General > File Server on both PCs, or wait for the next sync (every 2 minutes).",
                        "Open attachment");
                    return;
                }
                // UseShellExecute opens the file with whatever program is registered for its
                // extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(local) { UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox1.ShowE(ex.Message, "Open attachment"); }
        }
        public void UploadDocFile(ExpenceMainModel mainModel)
        {
            // Nothing happens when the model, its entry or its cosMore details are null, and the
            // count of added files is discarded.
            if (mainModel?.ExpenceEntry?.cosMore != null)
                AddAttachments(mainModel.ExpenceEntry.cosMore);
        }

        /// <summary>Opens the file picker, copies the chosen documents into the expense attachments folder and queues them for upload. Files over 50 MB are skipped and listed in a message.</summary>
        public int AddAttachments(AccTransMoreDetails more)
        {
            // Counts only files actually copied, so cancelling returns 0 and skipped or oversized
            // files are not counted.
            int added = 0;
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Select documents (you can pick several)",
                    Multiselect = true,
                    Filter = "Images and PDF (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.pdf)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.pdf|Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|PDF Files (*.pdf)|*.pdf|All files (*.*)|*.*"
                };
                // ShowDialog returns a nullable bool, so anything but true, including cancel, ends
                // here.
                if (dlg.ShowDialog() != true) return 0;

                var dir = LanFileServer.EnsureExpenseAttachmentsFolder();
                var rejected = new List<string>();
                foreach (var srcPath in dlg.FileNames)
                {
                    var fi = new System.IO.FileInfo(srcPath);
                    // A picked path that no longer exists is skipped without being reported.
                    if (!fi.Exists) continue;
                    // The limit is 50 × 1024 × 1024 = 52,428,800 bytes; a file of exactly that
                    // size is accepted, one byte more is rejected and named in the message.
                    if (fi.Length > MaxAttachmentBytes) { rejected.Add(fi.Name); continue; }
                    // An 8-character random prefix and an underscore go before the cleaned name,
                    // so two picks of Bill.PDF get different stored names, each ending in
                    // _Bill.pdf.
                    var destPath = System.IO.Path.Combine(dir, ZendeRix.cs.ZendeRixHelper.RandomString(8) + "_" + SafeFileName(fi.Name));
                    // Copy without overwrite throws if the name already exists; the outer catch
                    // reports it and the remaining files are not processed.
                    System.IO.File.Copy(srcPath, destPath);
                    // Only the bare file name is recorded in Attachments, not the folder path.
                    more.Attachments.Add(System.IO.Path.GetFileName(destPath));
                    // The upload is started without awaiting, so the loop moves on while the push
                    // runs.
                    LanFileServer.PushFileAsync(destPath);
                    added++;
                }
                if (rejected.Count > 0)
                    MessageBox1.ShowE("These files are larger than 50 MB and were not attached:\n" + string.Join("\n", rejected), "Attachments");
            }
            catch (Exception ex) { MessageBox1.ShowE(ex.Message, "Attachments"); }
            return added;
        }

        /// <summary>Windows-safe file name that keeps the original extension.</summary>
        private static string SafeFileName(string name)
        {
            // The extension is lower-cased and kept whole; only the base name is cleaned.
            var ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
            var baseName = System.IO.Path.GetFileNameWithoutExtension(name);
            var bad = System.IO.Path.GetInvalidFileNameChars();
            // Each invalid file name character or control character becomes an underscore, then
            // leading and trailing spaces and dots are trimmed, e.g. the base "Bill*1 " becomes
            // "Bill_1".
            baseName = new string(System.Linq.Enumerable.Select(baseName, c => System.Linq.Enumerable.Contains(bad, c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');
            // Bases longer than 60 characters are cut to 60, and any spaces or dots left at the
            // cut are trimmed.
            if (baseName.Length > 60) baseName = baseName.Substring(0, 60).TrimEnd(' ', '.');
            // A base that cleans down to nothing, such as one made only of spaces and dots,
            // becomes file.
            if (baseName.Length == 0) baseName = "file";
            return baseName + ext;
        }

        /// <summary>Shows the attachments in a dialog; pass select/title to jump to one specific file.</summary>
        public void ViewAttachments(AccTransMoreDetails more, bool canEdit, string select = null, string title = null)
        {
            // A null details object opens nothing.
            if (more == null) return;
            var win = new AttachmentViewer(more, canEdit, select, title);
            var main = Application.Current?.MainWindow;
            // The viewer gets an owner only when the main window is visible; the active window is
            // preferred so the dialog sits over whatever the user is working in, with the main
            // window as fallback.
            if (main != null && main.IsVisible && main != win)
            {
                var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? main;
                win.Owner = owner;
            }
            win.ShowDialog();
        }
    }
}
