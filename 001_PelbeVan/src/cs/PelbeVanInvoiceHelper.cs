/*
 * Opens the sales, order, booking, job-card and payment dialogs and windows for an invoice model
 * (InvoiceMainDatas), and hands their results back to callers. Most methods build a control or
 * window around the invoice and then either pass a new cancellation token to a dialog host or
 * await MessageBox2's CustomDialog, reading the outcome afterwards from the model or a view model.
 * Two static token sources track the single UPI QR dialog and the single POS pay dialog across all
 * instances; an instance flag blocks nested price-change dialogs. Other members send a UPI QR
 * image over WhatsApp, run the Geidea checkout on the UI thread behind a task, route unattended
 * e-commerce orders, and find or create the main sales window.
 */
using PelbeVan.Dialogs;
using PelbeVan.Dialogs.Sales;
using PelbeVan.Restaurant;
using PelbeVan.Sales;
using PelbeVan.UI.Booking;
using PelbeVan.UI.jobcard;
using PelbeVan.UI.MainWindow;
using PelbeVan.UI.Sales;
using PelbeVan.Utilities;
using PelbeVan.Woo;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.Zomato;
using ZendeRix.VM;
using ZendeRix.VM.Sales;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using static QRCoder.PayloadGenerator;
using DrawerHost = PelbeVan.Dialogs.PelbeVanDrawerHost;
using DialogHost = PelbeVan.Dialogs.PelbeVanDialogHost;
using WBill = PelbeVan.Utilities.GeideaCheckoutWindow;
using QRCode = QRCoder.QRCode;
using QRCodeGenerator = QRCoder.QRCodeGenerator;
using InvoiceMainDatas = ZendeRix.Models.SalesModel.InvoiceMainDatas;

using IPelbeVanInvoiceHelper = ZendeRix.cs.IPelbeVanInvoiceHelper;
using MessageBox2 = ZendeRix.cs.MessageBox2;
using UCMoreOptions = PelbeVan.Dialogs.Sales.UCMoreOptions;
using IngredientStock = PelbeVan.Sales.IngredientStock;
using UCSearchItem = PelbeVan.Dialogs.Sales.UCSearchItem;
using UC_EstimateSave = PelbeVan.Dialogs.Sales.UC_EstimateSave;
using jobhead = PelbeVan.CRM.JobCard.jobhead;



namespace PelbeVan.cs
{
    public class PelbeVanInvoiceHelper : IPelbeVanInvoiceHelper
    {
        /// <summary>
        /// Token source of the UPI QR dialog now shown, shared by every instance because it is
        /// static; ShowUpiQr replaces it and CloseUpiQr cancels and clears it, so code without a
        /// reference to the dialog can still signal its host.
        /// </summary>
        private static CancellationTokenSource _upiQrCts;

        /// <summary>
        /// Same arrangement as _upiQrCts, for the POS pay dialog opened by ShowPosPayDialog and
        /// cancelled by ClosePosPayDialog.
        /// </summary>
        private static CancellationTokenSource _posPayCts;

        /// <summary>
        /// Re-entry guard for ShowPriceChange; it is per instance, so it only blocks a second price
        /// change started through the same helper object.
        /// </summary>
        private bool _isPriceChange;

        public void ShowItemSearch(InvoiceMainDatas invoiceDtx)
        {
            // The control receives the source itself and the host receives its token, so both
            // share one cancellation signal; the number passed to ShowControl (820 here, 320 or
            // 520 elsewhere) differs per dialog.
            var _searchCts = new System.Threading.CancellationTokenSource();
            PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UCSearchItem(invoiceDtx, _searchCts), true, 820, _searchCts.Token);
        }

        public void OpenSelectPrintOption(string sql, string invoiceNo)
        {
            // The returned task is discarded, so this method returns without waiting for the print
            // option dialog to close.
            _ = MessageBox2.GetService().CustomDialog(new SelectPrintOption(sql, invoiceNo), null);
        }

        public void ShowEstimatePayment(ZendeRix.Models.SalesModel.InvoiceMainDatas invoiceDtx)
        {
            var _dialogCts = new CancellationTokenSource();
            // UC_EstimateSave gets the source and the host gets its token, the same pairing the
            // ShowControl calls use.
            var dialog = new DialogHost(new UC_EstimateSave(invoiceDtx, _dialogCts), _dialogCts.Token);

            dialog.ShowDialog();
        }

        public void ShowOrderPayment(ZendeRix.Models.SalesModel.InvoiceMainDatas invoiceDtx)
        {
            var _dialogCts = new CancellationTokenSource();
            // Unlike the estimate dialog, UC_OrderPay gets only the invoice as DataContext and no
            // token source, so nothing here ever cancels _dialogCts.
            var dialog = new DialogHost(new UC_OrderPay { DataContext = invoiceDtx }, _dialogCts.Token);
            dialog.ShowDialog();
        }

        public void ShowAddCustAddress(InvoiceMainDatas invoiceDtx)
        {
            var _dialogCts = new CancellationTokenSource();
            PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UC_TradingAddCustAddr(invoiceDtx, _dialogCts), true, 320, _dialogCts.Token);
        }

        public void ShowSplitPayment(InvoiceMainDatas invoiceDtx)
        {
            var _dialogCts = new CancellationTokenSource();
            PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UC_SplitBillPayment(invoiceDtx, _dialogCts), true, 520, _dialogCts.Token);
        }

        public void OpenWhatsAppSend(ZendeRix.VM.InvoicePreviewVM VM)
        {
            // Customerx on the preview's invoice must be non-null, because its mobile number is
            // read before the window is built; the second argument is passed as an empty string.
            var win = new WhatsAppSend(VM.InvoiceMain.Customerx.CusMob, "", VM.InvoiceMain);
            _ = win.ShowDialog();
        }

        public void OpenOrderDetailsEdit(ZendeRix.VM.InvoicePreviewVM VM)
        {
            // The bill mode is passed as its enum name, produced by ToString().
            var win = new OrderDetailsEdit(VM.InvoiceMain, VM.InvoiceMain.Table, VM.InvoiceMain.InvoiceNo, VM.InvoiceMain.BillMode.ToString());
            _ = win.ShowDialog();
        }

        public void ShowBookingList(ZendeRix.Models.SalesModel.InvoiceMainDatas invoiceDtx)
        {
            var _dialogCts = new CancellationTokenSource();
            PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UIShowBookingList(invoiceDtx, _dialogCts), true, 820, _dialogCts.Token);
        }

        public void ShowBookingPayment(ZendeRix.Models.SalesModel.InvoiceMainDatas invoiceDtx)
        {
            var _dialogCts = new CancellationTokenSource();
            PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UC_BookingPayment(invoiceDtx, _dialogCts), true, 520, _dialogCts.Token);
        }

        public void OpenJobCardOptions(OptionsList oplist)
        {
            var win = new PelbeVan.CRM.JobCard.JobCardOptions(oplist);
            _ = win.ShowDialog();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; the name of a newly created job card
        /// type reaches them only through onCreated, which is invoked after the window closes.
        /// </summary>
        public async void Openjobhead(Action<string> onCreated = null)
        {
            // Highest id among 'jobcard' rows, or 0 when there are none, thanks to COALESCE;
            // comparing this value before and after the window is how a new row is detected.
            const string lastTypeSql = "SELECT COALESCE(MAX(`id`),0) FROM `pelbevan_pref` WHERE `mode`='jobcard'";
            // The query runs only when a callback was given; without one the window is simply
            // shown and the method returns.
            string lastBefore = onCreated == null ? "" : await PelbeVanDb.MySQLStringAsync(lastTypeSql);
            var win = new jobhead();
            _ = win.ShowDialog();
            if (onCreated == null) return;
            // The window writes a new job card type as a new 'jobcard' row; its name goes to the
            // caller (blank when the window was closed without adding one).
            string lastAfter = await PelbeVanDb.MySQLStringAsync(lastTypeSql);
            // Example: before "12" and after "13" reads jobcardtype from row 13; if both are still
            // "12", created is "". Both values are compared as strings.
            string created = lastAfter != lastBefore
                ? await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`moredetails`->>'$.jobcardtype','') FROM `pelbevan_pref` WHERE `id`=@id LIMIT 1",
                    new Dictionary<string, object> { ["@id"] = lastAfter })
                : "";
            // A null query result is turned into "", so the callback never receives null.
            onCreated(created ?? "");
        }
        public void ShowOrderDetails(InvoiceMainDatas invoiceDtx)
        {
            var _dialogCts = new CancellationTokenSource();
            PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UC_Rest_OrderDetails { DataContext = invoiceDtx }, true, 850, _dialogCts.Token);
        }

        public async Task ShowDeliveryBoySelect(InvoiceMainDatas invoiceDtx)
        {   
            // The value starts as false and is handed to the dialog, but this method does not read
            // it after the dialog closes.
            StringContentBoolValueModel keyValuePair = new StringContentBoolValueModel() { Value = false };
            var uc = new UC_SelectDeliveryBoy(invoiceDtx, keyValuePair);

            await MessageBox2.GetService().CustomDialog(uc, null);
        }

        public void ShowSplitOrder(InvoiceMainDatas invoiceDtx)
        {
            var _dialogCts = new CancellationTokenSource();
            PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UC_Rest_SplitOrder(invoiceDtx, _dialogCts), true, 820, _dialogCts.Token);
        }

        public async void ShowCustomerSearchDialog(InvoiceMainDatas invoiceDtx)
        {
            var _dialogCts = new CancellationTokenSource();
            var uc = new UC_Rest_SearchCustomer { DataContext = invoiceDtx };

            // After the search dialog closes, the customer object raises its selection-changed
            // notification, whether or not a different customer was chosen.
            await MessageBox2.GetService().CustomDialog(uc, null);
            invoiceDtx.Customerx.NotifyCustomerSelectionChanged();
        }

        public void ShowBookingSlotCancel(BookOrders bookOrders)
        {
            var _dialogCts = new CancellationTokenSource();
            PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UISlotCancellationCard(bookOrders, _dialogCts), true, 320, _dialogCts.Token);
        }

        public void ShowJobCardPayment(InvoiceMainDatas invoiceDtx)
        {
            // The drawer host gets no token, so this method has no means of closing it;
            // UC_JobCardPayment works on the invoice passed in.
            var dialog = new DrawerHost(new UC_JobCardPayment(invoiceDtx), DrawerPosition.Bottom);
            dialog.ShowDialog();
        }

        public void ChangeJobCardAgent(InvoiceMainDatas invoiceDtx)
        {
            
            var dialog = new DrawerHost(new UC_AgentSelection(invoiceDtx), DrawerPosition.Bottom);
            dialog.ShowDialog();
        }

        public void JobCardStatus()
        {
            var win = new PelbeVan.CRM.JobCard.JobCardStatus();
            win.ShowDialog();
        }

        public void FocusOnFirst()
        {
        }

        public async Task<bool> ShowReturnPay(InvoiceMainDatas _InvoiceDtx)
        {
            // The flag starts false and UC_ReturnPay may set it; its value after the awaited
            // dialog is the method's result, so closing without confirming yields false.
            StringContentBoolValueModel keyValuePair = new StringContentBoolValueModel() { Value = false };
            var uc = new UC_ReturnPay(_InvoiceDtx, keyValuePair);

            await MessageBox2.GetService().CustomDialog(uc, null);
            return keyValuePair.Value;
        }

        public void ShowHoldInvoices(InvoiceMainDatas _InvoiceDtx)
        {
            // Nothing opens unless a user is logged in; the hold list control is created without
            // the invoice passed in.
            if (!PelbevanPref._runtime.IsLoggedIn)
                return;

            var dialog = new DrawerHost(new UC_HoldInvoices(), DrawerPosition.Right);
            dialog.ShowDialog();
        }

        public void OpenInvoiceSearch()
        {
            // Users without the invoice search right get an information alert, and no dialog
            // opens.
            if (!PelbevanPref._accessLimit.sales.invSearch)
            {
                MessageBox1.Alert("You have no permission to access invoice search", "Access Denied!", 
                    ZendeRix.Constants.MessageType.Information);
                return;
            }

            var _dialogCts = new CancellationTokenSource();
            // Not awaited, so this method returns while the search dialog is still open.
            MessageBox2.GetService().CustomDialog(new UCInvoiceSearchDialog(_dialogCts), null);
        }

        public void KDS()
        {
            var win = new KDS();
            win.ShowDialog();
        }

        public void ShowReprint()
        {
            var win = new Reprint(SettingsModel._PelbevanSet.form);
            win.ShowDialog();
        }

        public void ShowBulkReprint(IEnumerable<InvoiceReportSingle> invoices)
        {
            var win = new Reprint(SettingsModel._PelbevanSet.form, invoices);
            win.ShowDialog();
        }

        public void ShowInvoiceMoreOptions(InvoiceMainDatas _InvoiceDtx)
        {
            var dialog = new DrawerHost(new UCMoreOptions(_InvoiceDtx), DrawerPosition.Right);
            dialog.ShowDialog();
        }

        public void ShowItemMoreDetails(InvoiceMainDatas _InvoiceDtx, InvoiceData invoiceData)
        {
            MessageBox2.GetService().CustomDialog(new ItemDescription { DataContext = invoiceData }, null);
        }

        public void OnWhatsAppOrder(ZendeRix.cs.WhatsAppMessageResp orderDetails)
        {
            // Dispatcher.Invoke runs the window on the UI thread and blocks the calling thread
            // until the delegate ends, which, with ShowDialog inside, means until the order window
            // is closed.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var orderWindow = new WhatsAppOrder(orderDetails);
                orderWindow.ShowDialog();
            });
        }

        public void OpenSplitBill(ZendeRix.Models.SalesModel.InvoiceMainDatas InvoiceDtx)
        {
            var win = new SplitBill(InvoiceDtx);
            win.ShowDialog();
        }

        public void ShowUpiQr(ZendeRix.Models.SalesModel.InvoiceMainDatas invoiceDtx)
        {
            // Any earlier QR dialog is cancelled first, so the static field only ever holds the
            // token of the latest dialog.
            CloseUpiQr();
            _upiQrCts = new CancellationTokenSource();
            var dialog = new DialogHost(new UC_UpiQrDialog(invoiceDtx), _upiQrCts.Token);
            dialog.ShowDialog();
        }

        public void CloseUpiQr()
        {
            // A Cancel that throws, for instance on an already disposed source, is ignored, and
            // the field is cleared, so calling this again is a no-op.
            try { _upiQrCts?.Cancel(); } catch { }
            _upiQrCts = null;
        }

        public void ShowPosPayDialog(ZendeRix.Models.SalesModel.InvoiceMainDatas invoiceDtx)
        {
            ClosePosPayDialog();
            _posPayCts = new CancellationTokenSource();
            var dialog = new DialogHost(new UC_PosPayDialog(invoiceDtx), _posPayCts.Token);
            dialog.ShowDialog();
        }

        public void ClosePosPayDialog()
        {
            try { _posPayCts?.Cancel(); } catch { }
            _posPayCts = null;
        }

        public void ShowBalanceWindow(ZendeRix.Models.SalesModel.InvoiceMainDatas _invoiceDtx)
        {
            // Two gates: a logged-in user and the invoice's ShowBalanceWindow flag; either one
            // false means no panel.
            if (!PelbevanPref._runtime.IsLoggedIn)
                return;

            if (!_invoiceDtx.ShowBalanceWindow)
                return;

            // Fire-and-forget: ShowDialogAsync is async void, so this returns at its first await.
            ShowDialogAsync(_invoiceDtx);
        }

        private async void ShowDialogAsync(InvoiceMainDatas invoiceDtx)
        {
            // The short delay yields back to the caller first; the flag is then checked again
            // because it may have been cleared in the meantime.
            await Task.Delay(10);
            // Checked again after the delay.
            if (!invoiceDtx.ShowBalanceWindow)
                return;
            // The balance panel closes itself by clearing ShowBalanceWindow (Enter, Close), or on
            // Escape / a click beside it.
            using var closeCts = new CancellationTokenSource();
            // Polls the flag every 150 ms on the thread pool; the loop ends when the flag turns
            // false or the token is cancelled.
            var waitClose = Task.Run(async () =>
            {
                while (invoiceDtx.ShowBalanceWindow && !closeCts.IsCancellationRequested)
                    await Task.Delay(150);
            });
            // When the poller ends, the token is cancelled, which is the signal the dialog host
            // receives. ObjectDisposedException is caught because the using declaration disposes
            // closeCts when this method ends, and the continuation can run after that.
            _ = waitClose.ContinueWith(_ => { try { closeCts.Cancel(); } catch (ObjectDisposedException) { } });
            PelbeVan.Dialogs.PelbeVanDialogHost.ShowControl(new UC_Balance { DataContext = invoiceDtx }, true, 420, closeCts.Token);
            // Clearing the flag after ShowControl returns also stops the poller, at most one 150
            // ms delay later.
            invoiceDtx.ShowBalanceWindow = false;
        }

        public void OpenSalesVatPreview(ZendeRix.VM.SalesTaxReportVM VM)
        {
            var taxView = new SalesVatPreview(VM);
            taxView.ShowDialog();
        }

        /// <summary>
        /// async void, so errors cannot reach the caller; any exception from loading or opening is
        /// shown through ShowN instead.
        /// </summary>
        public async void SplitInvoice(BillMode _billMode, string tbMainInvNo, string _table)
        {
            try
            {
                ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx = new ZendeRix.Models.SalesModel.InvoiceMainDatas();
                _InvoiceDtx.InvoiceNo = tbMainInvNo;
                _InvoiceDtx.Table = _table;
                _InvoiceDtx.BillMode = _billMode;

                // The invoice is built only from number, table and mode, so it must be fully
                // loaded before SplitBill is constructed around it.
                await _InvoiceDtx.LoadInvoice("", false);
                var win = new SplitBill(_InvoiceDtx);
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowN(ex.Message, "", 2);
            }
        }

        public async Task<double> ShowZeroPrice(ZendeRix.Models.SalesModel.InvoiceData _InvoiceData)
        {
            // Both zero-price fields are reset to 0 and UpdatedPrice to NaN before the dialog
            // opens, so a price left unset comes back as NaN. Callers must test it with
            // double.IsNaN, since NaN never equals itself.
            _InvoiceData.ZeroPrice = 0;
            _InvoiceData.ZeroPriceInc = 0;
            _InvoiceData.UpdatedPrice = double.NaN;

            await MessageBox2.GetService().CustomDialog(new ZeroPrice(_InvoiceData), null);

            return _InvoiceData.UpdatedPrice;
        }
        public async Task<bool> ShowIngredientStock(InvoiceData _InvoiceData)
        {
            bool addItem = false;
            var ins = new IngredientStock(_InvoiceData);
            ins.ShowDialog();
            // The result is read from DialogResult after the window closes; null and false both
            // give false.
            await Task.Delay(1);

            if (ins.DialogResult.GetValueOrDefault())
            {
                addItem = true;
            }

            return addItem;
        }
        public async Task<bool> ShowManagerPassword()
        {
            var VM = new ManagerPasswordVM();
            var inst = new ManagerPassword(VM);
            await MessageBox2.GetService().CustomDialog(inst, null);
            // Comparing with true turns a null DialogResult, such as a dialog closed without an
            // answer, into false.
            return VM.DialogResult == true;

        }

        public async Task<bool> ShowSyncPassword()
        {
            var VM = new SyncPasswordVM();
            var inst = new SyncPassword(VM);
            await MessageBox2.GetService().CustomDialog(inst, null);
            return VM.DialogResult == true;

        }

        public async Task ShowDiscount(InvoiceMainDatas _InvoiceDtx, bool totalDisc, string uniqueId = "")
        {
            // The empty-cart check comes before the permission check, so an empty cart shows the
            // alert whatever the user's rights.
            if (!_InvoiceDtx.Data.Any())
            {
                MessageBox1.Alert("Cart is empty!", "", ZendeRix.Constants.MessageType.Information);
                return;
            }

            if (!PelbevanPref._accessLimit.sales.salesDiscount)
            {
                MessageBox1.ShowN("Sorry, you have no permission to access this service. ",
                    "Access Denied!", 2);
                return;
            }

            // For a total discount the final billing amount is brought up to date first, so the
            // dialog starts from the current total.
            if (totalDisc)
                _InvoiceDtx.UpdateFinalBillingAmount();

            await MessageBox2.GetService().CustomDialog(new SalesDiscount(_InvoiceDtx, totalDisc, uniqueId), null);

            // After the dialog the invoice is recalculated, and cash is set to the new rounded
            // total, replacing any amount entered before.
            _InvoiceDtx.inputchenge();
            _InvoiceDtx.invPay.cash = _InvoiceDtx.totalSumRound;
        }

        public async Task ShowPriceChange(InvoiceMainDatas _InvoiceDtx, InvoiceData _InvoiceData)
        {
            // A call made while a price change is already open returns at once without doing
            // anything.
            if (_isPriceChange)
                return;

            _isPriceChange = true;

            try
            {
                // Any row still being added or edited in the collection's default view is
                // committed first, so pending values reach the item before the price window reads
                // it; a failure here is ignored, and the window still opens.
                if (System.Windows.Data.CollectionViewSource.GetDefaultView(_InvoiceDtx.Data) is System.ComponentModel.IEditableCollectionView editableView)
                {
                    if (editableView.IsAddingNew)
                        editableView.CommitNew();

                    if (editableView.IsEditingItem)
                        editableView.CommitEdit();
                }
            }
            catch
            {
            }

            var win = new pricechenge(_InvoiceData, _InvoiceDtx);
            win.ShowDialog();

            // Line totals are refreshed before and after the invoice-level recalculation;
            // _InvoiceData may be null, but _InvoiceDtx may not.
            _InvoiceData?.RefreshLineTotals();
            _InvoiceDtx.inputchenge();
            _InvoiceData?.RefreshLineTotals();

            // Only when paying in cash without a part-due amount is cash tied to the new total and
            // the balance recomputed; otherwise the amounts already entered stay.
            if (_InvoiceDtx.invPay.XCash && !_InvoiceDtx.invPay.UsePartDue)
            {
                _InvoiceDtx.invPay.cash = _InvoiceDtx.totalSumRound;
                _InvoiceDtx.invPay.CalcTotalBalance();
            }
            await Task.Delay(1);
            // The guard is released only after a one-millisecond yield that follows the whole
            // update.
            _isPriceChange = false;
        }

        public async Task<bool> SendInvoiceUPIQr(InvoiceMainDatas _InvoiceDtx, string mobileNumber)
        {
            try
            {
                // Checks run in order: WhatsApp enabled, a mobile number present, and sentUPIQr
                // set on the invoice; a failure at any of them returns false without sending.
                if (!SettingsModel._PelbevanSet.Whatsapp)
                    return false;

                if (string.IsNullOrWhiteSpace(mobileNumber))
                    return false;

                if (!_InvoiceDtx.sentUPIQr)
                    return false;

                // A zero rounded total returns true with nothing sent, so an invoice with nothing
                // to collect counts as success.
                if (_InvoiceDtx.totalSumRound == 0)
                    return true;

                // Each table kind has its own setting; for example, Table "orders" with
                // sentUPIQrOrder off returns false. Tables other than these four skip the
                // per-table check.
                if (_InvoiceDtx.Table == "sales_items"
                    || _InvoiceDtx.Table == "sales_items_temp")
                {
                    if (!_InvoiceDtx.UI.salesSettings.sentUPIQrSale)
                        return false;
                }

                if (_InvoiceDtx.Table == "orders")
                {
                    if (!_InvoiceDtx.UI.salesSettings.sentUPIQrOrder)
                        return false;
                }

                if (_InvoiceDtx.Table == "estimate")
                {
                    if (!_InvoiceDtx.UI.salesSettings.sentUPIQrEstimate)
                        return false;
                }

                // The UPI payload is built from the rounded total and the invoice number, so the
                // amount in the QR matches the caption sent with it.
                var upiLink = ZendeRix.cs.PelbeVanHelper1.GenerateShopUpiData(_InvoiceDtx.totalSumRound, _InvoiceDtx.InvoiceNo);
                using var qrGenerator = new QRCodeGenerator();
                // Error correction level Q is used, and GetGraphic(20) draws each QR module 20
                // pixels wide.
                using var qrCodeData = qrGenerator.CreateQrCode(upiLink, QRCodeGenerator.ECCLevel.Q);
                using var qrCode = new QRCode(qrCodeData);
                using var qrCodeImage = qrCode.GetGraphic(20);

                BitmapImage bitmap;

                // The bitmap is written as BMP into a stream and loaded with CacheOption OnLoad,
                // so it is fully read during EndInit and survives the stream being disposed;
                // Freeze makes it usable from other threads.
                using (var memory = new MemoryStream())
                {
                    qrCodeImage.Save(memory, ImageFormat.Bmp);

                    bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    memory.Seek(0, SeekOrigin.Begin);
                    bitmap.StreamSource = memory;
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                }

                // The 300 by 300 Image wraps the bitmap, and ImageToBase64 turns it into a
                // PNG-encoded Base64 string for the file send.
                System.Windows.Controls.Image qrImg = new()
                {
                    Width = 300,
                    Height = 300,
                    Source = bitmap
                };

                string b64 = PelbeVanHelper1.ImageToBase64(qrImg, new PngBitmapEncoder());

                // The caption carries the rounded total, and the result is the send response's
                // IsSuccess; any exception along the way is logged through Debug and returns
                // false.
                var res = await WhatsappHelper.SendFileAsync(mobileNumber, "UPI Amount : " + _InvoiceDtx.totalSumRound.ToString(), b64, "UPI", "", "", "");
                return res.IsSuccess;
            }
            catch (Exception ex)
            {
                MessageBox1.Debug(ex.Message, nameof(SendInvoiceUPIQr));
                return false;
            }
        }

        public Task<ZendeRix.Helper.Geidea.GeideaHppResult> ShowGeideaCheckoutAsync(string sessionId, string hppScriptUrl)
        {
            // The task source lets callers await a window that must run on the UI thread: the
            // window runs at once when already on that thread, and otherwise is queued with
            // BeginInvoke.
            var tcs = new TaskCompletionSource<ZendeRix.Helper.Geidea.GeideaHppResult>();
            var dispatcher = Application.Current;
            if (dispatcher?.Dispatcher.CheckAccess() == true)
                RunCheckout();
            else
                dispatcher?.Dispatcher.BeginInvoke((Action)RunCheckout);
            return tcs.Task;

            // ShowDialog blocks until the checkout window closes, and then its Result completes
            // the task; an exception instead completes it with Success false and the exception
            // message, so awaiting callers get a value either way.
            void RunCheckout()
            {
                try
                {
                    var wbill = new WBill(sessionId, hppScriptUrl);
                    wbill.Owner = Application.Current?.MainWindow;
                    wbill.ShowDialog();
                    tcs.TrySetResult(wbill.Result);
                }
                catch (Exception ex)
                {
                    MessageBox1.Debug(ex.Message, "Geidea");
                    tcs.TrySetResult(new ZendeRix.Helper.Geidea.GeideaHppResult
                    {
                        Success = false,
                        ResponseMessage = ex.Message
                    });
                }
            }
        }
        public async Task ReturnInvoice(ZendeRix.VM.InvoicePreviewVM VM)
        {
            try
            {
                // A new invoice in SalesReturn mode copies number, table and bill mode from the
                // previewed invoice; LoadReturnInvoice then fills it, and editing is cleared
                // before it is shown in the sales window.
                var _returnInvoice = new ZendeRix.Models.SalesModel.InvoiceMainDatas(SalesWindowType.SalesReturn);
                _returnInvoice.InvoiceNo = VM.InvoiceMain.InvoiceNo;
                _returnInvoice.Table = VM.InvoiceMain.Table;
                _returnInvoice.BillMode = VM.InvoiceMain.BillMode;

                await ZendeRix.cs.PelbeVanInvoiceHelper.LoadReturnInvoice(_returnInvoice, _returnInvoice.InvoiceNo,
                    _returnInvoice.Table, _returnInvoice.BillMode, false);
                _returnInvoice.editing = false;


                ZendeRix.cs.PelbeVanInvoiceHelper.ShowSalesWindow(_returnInvoice);
            }
            catch (Exception ex)
            {
                // Failures only go to the debug message, so the user sees no window.
                MessageBox1.Debug(ex.Message, nameof(ReturnInvoice));
            }
        }

        public async Task<bool> OpenSubScriptionEditWindow(InvoiceData _InvoiceData)
        {
            // The item's subscription value and period are copied into moreDetails before the
            // dialog opens, so it starts from the item's own settings.
            _InvoiceData.moreDetails.SubVal = _InvoiceData.item_More.Sub.Val;
            _InvoiceData.moreDetails.Subper = _InvoiceData.item_More.Sub.Period;

            var dialog = new Dialogs.Sales.SubscriptionEdit(_InvoiceData);
            await MessageBox2.GetService().CustomDialog(dialog, null);

            // True only if the dialog left both a start and an end date; either one missing counts
            // as not set.
            return _InvoiceData.moreDetails.sub_start.HasValue && _InvoiceData.moreDetails.sub_end.HasValue;
        }

        public async Task<bool> OpenRentalEditWindow(InvoiceData _InvoiceData, InvoiceMainDatas parent = null, double? stock = null)
        {
            var rentalEdit = new Dialogs.Sales.RentalPeriodEdit(_InvoiceData, parent, stock);
            await MessageBox2.GetService().CustomDialog(rentalEdit, null);

            // The result comes from the dialog's view model after it closes, not from a dialog
            // result.
            return rentalEdit.VM.Confirmed;
        }

        public void OpenZomatoOrder(ZendeRix.Models.Zomato.ZomAllOrderData data)
        {
            // An order group with no entities opens nothing; otherwise the group is stored on
            // _ZomVM before the window is created with a null order id.
            if (data.entities.Any())
            {
                _ZomVM.SelectedOrderGroup = data;
                var win = new ZomatoOrder(null);
                win.ShowDialog();
            }
        }

        /// <summary>
        /// Open a Zomato Order history view by order id
        /// </summary>
        /// <param name="orderId"></param>
        public void OpenZomatoHistoryOrder(string orderId)
        {
            var win = new ZomatoOrder(orderId);
            win.ShowDialog();
        }

        public void ShowEcomUnattendedAlert(ZendeRix.Constants.EcomWebLoads platform, int count)
        {
            // Show is non-modal, so once the alert is shown on the UI thread, the call returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var win = new EcomUnattendedAlert(platform, count);
                win.Show();
            });
        }

        public async void AddEcomUnattended(ZendeRix.cs.EcomUnattendedHelper.UnattendedOrder order)
        {
            // Orders are routed by kind: Galnorio first, then Zomato by order id, then Swiggy
            // history orders; any other kind is only followed by the refresh. The unattended list
            // is refreshed after every kind.
            if (order.IsGalnorio)
            {
                OpenGalnorioUnattended(order);
            }
            else if (order.IsZomato)
            {
                OpenZomatoHistoryOrder(order.OrderId);
            }
            else if (order.Source is ZendeRix.Models.SwiggyModel.SwiggyHistoryOrder swiggyHistory)
            {
                await PelbeVan.Woo.SwiggyOrderHistory.AddHistoryOrderToPelbeVan(swiggyHistory);
            }

            await ZendeRix.cs.EcomUnattendedHelper.RefreshUnattended();
        }

        private void OpenGalnorioUnattended(EcomUnattendedHelper.UnattendedOrder order)
        {
            try
            {
                // A blank or invalid payload, or one that deserializes to null, opens nothing; any
                // exception is swallowed, so a bad payload stays silent.
                if (string.IsNullOrWhiteSpace(order.GalnorioPayloadJson))
                    return;

                if (!ZendeRix.cs.ZendeRixHelper.IsValidJson(order.GalnorioPayloadJson))
                    return;

                var dto = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.Models.GalnorioOrderPayload>(
                    order.GalnorioPayloadJson);
                if (dto == null)
                    return;

                // The event is built with fixed ORDER, TO_PELBEVAN and NEW values, and its Payload
                // is the same JSON parsed again as a JObject.
                var evt = new ZendeRix.Models.GalnorioSyncEvent
                {
                    Id = order.GalnorioEventId,
                    EntityId = order.GalnorioEntityId,
                    EntityType = "ORDER",
                    Direction = "TO_PELBEVAN",
                    Status = "NEW",
                    Payload = Newtonsoft.Json.Linq.JObject.Parse(order.GalnorioPayloadJson)
                };

                MessageBox2.GetService().GalnorioOrderNotify(evt, dto, false);
            }
            catch (Exception)
            {
            }
        }
        public async Task ShowPrevInvoicePrint(InvoiceMainDatas _InvoiceDtx, BillMode _billMode)
        {
            try
            {
                // The format is chosen in this order: trimmed BillFormat when not blank, then the
                // order's BillJson, then ResolveForPrint with table, bill mode and the order and
                // estimate forms, then the invoice's default from SetDefaultJson; if all of these
                // are empty, an error is shown.
                var requestedFormat = !string.IsNullOrWhiteSpace(_InvoiceDtx.BillFormat)
                    ? _InvoiceDtx.BillFormat.Trim()
                    : _InvoiceDtx.Orderx?.BillJson;
                var billFormat = BillFormatHelper.ResolveForPrint(requestedFormat, _InvoiceDtx.Table, _billMode,
                    SettingsModel._PelbevanSet.Orderform, SettingsModel._PelbevanSet.Estform);
                if (string.IsNullOrEmpty(billFormat))
                {
                    _InvoiceDtx.SetDefaultJson();
                    billFormat = _InvoiceDtx.BillFormat;
                }

                if (string.IsNullOrEmpty(billFormat))
                {
                    MessageBox2.GetService().ShowE("Select a bill format before preview.", "Bill preview", 2);
                    return;
                }
                // The resolved format is written back to the order, when there is one, before printing.
                if (_InvoiceDtx.Orderx != null)
                    _InvoiceDtx.Orderx.BillJson = billFormat;
                // The invoice's own printer is used when set; otherwise the first bill printer
                // from settings.
                var printerName = string.IsNullOrEmpty(_InvoiceDtx.PrinterName) ? SettingsModel._PelbevanSet.BillPrinter1 : _InvoiceDtx.PrinterName; 
                List<string> alternateTemplates = null;
                // Only KOT previews (the restaurant order modes) offer these extra templates. Other
                // modes pass null.
                if (_billMode is BillMode.PosOrder or BillMode.TabOrder or BillMode.RunningOrder)
                {
                    alternateTemplates =
                    [
                        "75mm Invoice8BMef1",
                        "A4 InvoiceDot",
                        "A5 InvoiceDot"
                    ];
                }

                // The sales print data is disposed and reloaded, with billers loaded first and
                // then a DeepCopy of the invoice, before LoadPrintValue, so the preview reads the
                // freshly loaded data.
                PrintDesignModel._PrintDataTablelList.sales.Dispose();
                await ZendeRix.cs.PelbeVanInvoiceHelper.LoadAllBiller();
                await PrintDesignModel._PrintDataTablelList.sales.LoadSalesDt(_InvoiceDtx.DeepCopy(), false);

                var printDesign = new PrintDesignPreview { Title = $"{_billMode} — {ZendeRix.Properties.language.lang.PreviewPrint}" };
                await printDesign.LoadPrintValue(billFormat, printerName, alternateTemplates);
                printDesign.ShowDialog();

                // Whatever template is left selected in the preview becomes the invoice's
                // BillFormat for later prints; an empty selection keeps the old one.
                if (!string.IsNullOrEmpty(printDesign.cmb_Templates.Text))
                {
                    _InvoiceDtx.BillFormat = printDesign.cmb_Templates.Text;
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Bill preview", 2);
            }
        }

        public void ShowItemDescription(ZendeRix.Models.SalesModel.InvoiceData invoice)
        {
            // A null item or a closed popup gate opens nothing; the dialog task is discarded, so
            // this returns at once.
            if (invoice == null)
                return;

            if (!ZendeRix.cs.ItemWarrantyGuaranteeHelper.CanOpenItemDescriptionPopup)
                return;

            _ = MessageBox2.GetService().CustomDialog(new ItemDescription { DataContext = invoice }, null);
        }

        public bool? OpenZomotoVerify()
        {
            var win = new ZomatoItemVerify();
            // Returns the window's nullable dialog result unchanged.
            return win.ShowDialog();
        }

        public void ShowSalesWindow(InvoiceMainDatas invoiceDtx)
        {
            if (invoiceDtx == null) return;
            // Only the first open MainWindow is reused; when none exists, a new one is created
            // around the invoice and shown.
            var open = Application.Current?.Windows.OfType<global::PelbeVan.MainWindow>().FirstOrDefault();
            if (open == null)
            {
                open = new global::PelbeVan.MainWindow(invoiceDtx);
                open.Show();
            }
            else
            {
                open.ShowBill(invoiceDtx);
                // A minimized window is restored before activation; in both branches the window is
                // recorded as _mainWindow.
                if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            }
            PelbeVanMainHelper._mainWindow = open;
            open.Activate();
        }

        public void ShowSalesWindow(SalesWindowType windowType)
        {
            var open = Application.Current?.Windows.OfType<global::PelbeVan.MainWindow>().FirstOrDefault();
            if (open == null)
            {
                // With no main window open, OpenMainWindow is started and its task discarded; the
                // early return means _mainWindow is not set here.
                _ = PelbeVanMainHelper.OpenMainWindow(windowType);
                return;
            }
            open.NewBill(windowType);
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            PelbeVanMainHelper._mainWindow = open;
            open.Activate();
        }

        public void tabhide(InvoiceMainDatas invoiceDtx)
        {
            if (invoiceDtx == null || Application.Current == null) return;
            // Matching uses ReferenceEquals, so only a window holding this exact invoice object
            // calls ShowPart; an equal-valued copy does not match.
            foreach (var w in Application.Current.Windows.OfType<global::PelbeVan.MainWindow>())
                if (ReferenceEquals(w._InvoiceDtx, invoiceDtx))
                    w.ShowPart(invoiceDtx);
        }
    }
}
