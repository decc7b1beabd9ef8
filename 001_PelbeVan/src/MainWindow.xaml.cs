/*
 * A sales window that works on the bill held in the static InvoiceStatic._CurrentInvoice.
 * _InvoiceDtx reads that field each time it is used, so every handler acts on whichever bill is
 * current. One constructor starts a new bill of a given window type; the other takes an existing
 * bill and sets _keepInvoice, so loading skips starting a new bill. Loading sets up the bill and
 * the cashier limits and hooks a window-wide key handler for shortcuts. It also checks that the
 * day is open and can start a timed item reload that ends once closing sets _windowClosed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using PelbeVan.Utilities;
using PelbeVan.Sales;
using ZendeRix.Constants;
using MaterialDesignThemes.Wpf;

namespace PelbeVan
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// This is an expression body, so the value is re-read on each access; replacing
        /// InvoiceStatic._CurrentInvoice changes the bill that every handler here edits.
        /// </summary>
        public InvoiceMainDatas _InvoiceDtx => InvoiceStatic._CurrentInvoice;

        public bool Creditck = false;
        private readonly System.Drawing.Printing.PrinterSettings PrinterSet = new System.Drawing.Printing.PrinterSettings();

        /// <summary>
        /// Stays Bill1 until a constructor or ShowBill sets it from the window type or from the
        /// bill.
        /// </summary>
        public ZendeRix.Constants.BillMode _billModeX = BillMode.Bill1;
        public string _table = "";
        public string _selectedTab = "";
        /// <summary>
        /// Set only by Window_Closing_1; RecheckItemTable reads it to end its loop.
        /// </summary>
        private bool _windowClosed = false;

        public MainWindow(SalesWindowType windowType)
        {
            InitializeComponent();
            // Writes TabX on whatever bill is current when the window is built.
            _InvoiceDtx.TabX = windowType;
            // The mode is only stored here; Window_Loaded_1 copies it onto the bill.
            _billModeX = ZendeRix.cs.PelbeVanInvoiceHelper.FindBillModeFromWindowType(windowType);
            tabhide(windowType);
        }

        /// <summary>
        /// The window on a bill made elsewhere (an unclosed bill, a return, a bill opened to edit):
        /// the bill becomes the current one and is kept as it is when the window loads.
        /// </summary>
        private readonly bool _keepInvoice;

        public MainWindow(InvoiceMainDatas invoice)
        {
            InitializeComponent();
            // The bill is made current before tabhide, so tabhide writes TabX on this bill and not
            // on the previous one.
            InvoiceStatic._CurrentInvoice = invoice;
            _keepInvoice = true;
            _billModeX = invoice.BillMode;
            tabhide(invoice.TabX);
        }

        /// <summary>The open window takes this bill as the current one and shows its screen.</summary>
        public void ShowBill(InvoiceMainDatas invoice)
        {
            InvoiceStatic._CurrentInvoice = invoice;
            // Resetting DataContext makes the bindings follow the new bill.
            DataContext = invoice;
            _billModeX = invoice.BillMode;
            Cashierpower(invoice.UserPower);
            tabhide(invoice.TabX);
        }

        /// <summary>The open window starts a new bill of this kind, as a new window would.</summary>
        public void NewBill(SalesWindowType windowType)
        {
            _InvoiceDtx.TabX = windowType;
            // Same steps as a fresh load: _BillMode is set before newinvoice runs, and both mode
            // fields are written again after it so they hold this window's mode before Loadmod.
            _billModeX = ZendeRix.cs.PelbeVanInvoiceHelper.FindBillModeFromWindowType(windowType);
            _InvoiceDtx._BillMode = _billModeX;
            ZendeRix.cs.PelbeVanInvoiceHelper.newinvoice(_InvoiceDtx);
            _InvoiceDtx.BillMode = _InvoiceDtx._BillMode = _billModeX;
            ZendeRix.cs.PelbeVanInvoiceHelper.Loadmod(_InvoiceDtx);
            tabhide(windowType);
        }

        /// <summary>Shows the screen the bill's kind (TabX) uses in the window.</summary>
        public void ShowPart(InvoiceMainDatas invoice)
        {
            // Both return kinds share one page; every other kind, including any new one, falls to
            // the trading page. Each call builds a new page.
            System.Windows.Controls.Page page = invoice.TabX switch
            {
                SalesWindowType.SalesReturn or SalesWindowType.SalesReturnNoRef => new Pages.Sales.MW_SalesReturn(),
                SalesWindowType.JobCard => new Pages.Sales.MW_Jobcard(),
                SalesWindowType.EasyBooking => new Pages.Sales.MW_EasyBooking(),
                _ => new Pages.Sales.MW_Trading(),
            };
            page.DataContext = invoice;
            SalesFrame.Navigate(page);
        }

        private async void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            DataContext = _InvoiceDtx;
            // A bill taken from elsewhere gets only the cashier limits and the key handler: no new
            // invoice, no day-open check and no item reload loop.
            if (_keepInvoice)
            {
                Cashierpower(_InvoiceDtx.UserPower);
                Handlers();
                return;
            }
            _InvoiceDtx._BillMode = _billModeX;
            ZendeRix.cs.PelbeVanInvoiceHelper.newinvoice(_InvoiceDtx);

            // A fresh PrinterSettings names the system default printer, so that printer is used
            // when no bill printer is configured.
            if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.BillPrinter1))
            {
                SettingsModel._PelbevanSet.BillPrinter1 = PrinterSet.PrinterName;
            }

            _InvoiceDtx.BillMode = _InvoiceDtx._BillMode = _billModeX;
            Cashierpower(_InvoiceDtx.UserPower);
            ZendeRix.cs.PelbeVanInvoiceHelper.Loadmod(_InvoiceDtx);

            ZendeRixHelper.ToBCD(SettingsModel._PelbevanSet.ShopName, "");

            // The login's power replaces the bill's value; a Biller then gets the print button.
            _InvoiceDtx.UserPower = PelbeVanNonRefHelper._loginData.userpower;

            if (_InvoiceDtx.UserPower == "Biller")
            {
                _InvoiceDtx.UI.printbtn = true;
            }
            Handlers();

            // If the day is not open, the opening dialog is shown modally and the window is closed
            // once it is dismissed.
            if (!await PelbeVanHelper2.GetService().CheckEODOpened(true))
            {
                new DayOpening(DayOpening.OpeningClosingType.counterNotOpen, false).ShowDialog();
                Close();
            }

            if (_InvoiceDtx.UI.salesSettings.EnableItemsRecheck)
            {
                RecheckItemTable();
            }
        }

        /// <summary>
        /// Each pass waits ItemsRecheckSec seconds (30 gives a 30000 ms delay) and checks
        /// _windowClosed again after the wait, so a closed window does no reload. IsItemLoading is
        /// raised around LoadItems. The loop also ends when the setting is turned off.
        /// </summary>
        public async void RecheckItemTable()
        {
            while (!_windowClosed && _InvoiceDtx.UI.salesSettings.EnableItemsRecheck)
            {
                await System.Threading.Tasks.Task.Delay(1000 * _InvoiceDtx.UI.salesSettings.ItemsRecheckSec);
                if (_windowClosed)
                    break;
                _InvoiceDtx.UI.IsItemLoading = true;
                await ZendeRix.cs.PelbeVanItemHelper.LoadItems();
                _InvoiceDtx.UI.IsItemLoading = false;
            }
        }

        private void Handlers()
        {
            // Registered on the window, so key presses bubbling up from child controls reach the
            // handler unless a child has already marked them handled.
            AddHandler(Keyboard.KeyDownEvent, (KeyEventHandler)HandleKeyDownEvent);
        }

        public void Cashierpower(string user)
        {
            // Starts from the access limit. A Cashier editing a bill then loses date change, print
            // and quantity edit; other users keep the print and quantity flags as they were.
            _InvoiceDtx.invDateEnable = PelbevanPref._accessLimit.sales.invDateChange;

            if (user == "Cashier" && _InvoiceDtx.editing)
            {
                _InvoiceDtx.invDateEnable = false;
                _InvoiceDtx.UI.printbtn = false;
                _InvoiceDtx.UI.qtyEnable = false;
            }
        }

        public void tabhide(SalesWindowType tabName)
        {
            // TabX is set before the helper runs, so the helper sees the new kind.
            _InvoiceDtx.TabX = tabName;
            PelbeVanInvoiceHelper2.GetService().tabhide(_InvoiceDtx);
        }

        /// <summary>
        /// The Control tests are bit masks, so extra modifiers still match; for example
        /// Ctrl+Shift+N also starts a new invoice. Only the Ctrl+N, Ctrl+M and Ctrl+Shift+C
        /// branches mark the key as handled.
        /// </summary>
        private async void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F3)
            {
                showItemSearchDialog();
            }
            else if (e.Key == Key.F8)
            {
                ZendeRix.cs.PelbeVanInvoiceHelper.totaldicount(_InvoiceDtx);
            }
            else if (e.Key == Key.F9)
            {
                RawPrinterHelper.OpenCashDrawer(_InvoiceDtx.PrinterName);
            }
            else if (e.Key == Key.R && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                new Reprint(SettingsModel._PelbevanSet.form).Show();
            }
            else if (e.Key == Key.O && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (PelbevanPref._accessLimit.sales.invSearch)
                {
                    _InvoiceDtx.UI.dialogSearchInvoice = true;
                }
                else
                {
                    MessageBox1.ShowN("You have no permission to access invoice search", "Access Denied!", 2);
                }
            }
            else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                PelbeVanItemHelper2.GetService().OpenItemDetails();
            }
            else if (e.Key == Key.N && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ZendeRix.cs.PelbeVanInvoiceHelper.newinvoice(_InvoiceDtx);
                e.Handled = true;
            }
            else if (e.Key == Key.M && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // The dialog is awaited, so the new invoice starts only after Yes is chosen.
                if (await MessageBox1.ShowMD($"Do You Want New Invoice.\n\nProceed?", "New Bill", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Question) == ZendeRix.Constants.MessageBoxResult.Yes)
                {
                    ZendeRix.cs.PelbeVanInvoiceHelper.newinvoice(_InvoiceDtx);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                ZendeRix.cs.PelbeVanInvoiceHelper.cusnew(_InvoiceDtx);
                e.Handled = true;
            }
            else if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ignored while a save is running or the balance window is shown, so a second
                // press cannot start another save.
                if (_InvoiceDtx.IsSaving || _InvoiceDtx.ShowBalanceWindow)
                { return; }
                if (PelbevanPref._accessLimit.sales.invPay)
                {
                    // With the payment grid not pinned, the first press clears txtxtx and shows
                    // the payment card, and a press while the grid is shown pays and saves. A
                    // pinned grid pays and saves at once.
                    if (!SettingsModel._PelbevanSet.PinPaymentGrid)
                    {
                        if (!_InvoiceDtx.UI.ShowTradePaymentGrid)
                        {
                            _InvoiceDtx.txtxtx = "";
                            ZendeRix.cs.PelbeVanInvoiceHelper.ShowPaymentCard(_InvoiceDtx);
                        }
                        else
                        {
                            ZendeRix.cs.PelbeVanInvoiceHelper.PaySaveInvoice(_InvoiceDtx, false, _InvoiceDtx.BillMode);
                        }
                    }
                    else
                    {
                        ZendeRix.cs.PelbeVanInvoiceHelper.PaySaveInvoice(_InvoiceDtx, false, _InvoiceDtx.BillMode);
                    }
                }
                else
                {
                    MessageBox1.ShowN("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Escape always closes item search, but the balance window stays open while a save
                // is running.
                _InvoiceDtx.UI.dialogSearchItem = false;
                if (InvoiceStatic._CurrentInvoice.IsSaving)
                    return;
                InvoiceStatic._CurrentInvoice.ShowBalanceWindow = false;
            }
            else if (e.Key == Key.B && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // The unclosed bills show in the window; picking one brings it back on its own screen.
                SalesFrame.Navigate(new Pages.Sales.WUnclosed());
                MessageBox1.ShowN("Unclosed Bills", "", 2);
            }
        }

        private void Window_Closing_1(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Set first so the item reload loop stops at its next check.
                _windowClosed = true;
                // The null-conditional skips the whole chain when there is no current bill; the
                // item data is disposed before the bill itself.
                _InvoiceDtx?._InvoiceData.Dispose1();
                _InvoiceDtx?.Dispose();
                ZendeRixHelper.ToBCD(SettingsModel._PelbevanSet.ShopName, "");
                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                // Errors are shown in a message box and closing goes on.
                MessageBox1.ShowE(ex.Message, "Window_Closing", 2);
            }
        }

        public void showItemSearchDialog()
        {
            _InvoiceDtx.UI.dialogSearchItem = true;
        }

        private void DialogHost_DialogClosing(object sender, MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs)
        {
            _InvoiceDtx._InvoiceData.Dispose();
        }

        private void dialogChild_DialogClosing(object sender, MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs)
        {
            // If the line in the child dialog is already in the bill's data, matched by uniqid, it
            // is removed and then added again through AddData(false); Single throws if more than
            // one line shares that uniqid.
            if (_InvoiceDtx.Data.Any((InvoiceData x) => x.uniqid == _InvoiceDtx._InvoiceData.uniqid))
            {
                _InvoiceDtx.RemoveData(_InvoiceDtx.Data.Single((InvoiceData s) => s.uniqid == _InvoiceDtx._InvoiceData.uniqid), true);
                _InvoiceDtx.AddData(false);
            }
        }

        private void DialogHost_DialogClosing_1(object sender, MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs)
        {
            // Hides the customer address panel whenever that dialog closes.
            _InvoiceDtx.UI.ShowAddCustAddress = false;
        }
    }
}
