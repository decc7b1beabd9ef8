/*
 * Loads the MIS finance report screen, keeps its pie chart in step with the business status, and
 * prints the report. LoadDefaultCommand loads the side tiles, then runs each module's status
 * selection on the shared main model in turn and copies the result into a card before the next
 * module overwrites that state. The main property creates its model lazily and keeps at most one
 * PropertyChanged handler on the model's businessStatus, and every change rebuilds ChartSlices.
 * Status selection and printing both stop early unless Datefrom and Dateto are set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.BusinessStatus;

namespace ZendeRix.VM.Finance
{
    public class vmCmiReportVM : ObservableObject
    {
        /// <summary>
        /// Backing field for main; it stays null until main is first read or assigned.
        /// </summary>
        private MainBussinessModel? _mainBussinessModel;
        /// <summary>
        /// Records which BusinessStatus instance currently has the handler attached, so it can be
        /// detached when the model or its status changes.
        /// </summary>
        private BusinessStatus? _subscribedBusinessStatus;

        /// <summary>
        /// The setter is private because the constructor replaces this empty collection with the
        /// helper's printer list.
        /// </summary>
        public ObservableCollection<string> AvailablePrinters { get; private set; } = new();

        private string _printerName = string.Empty;

        public ObservableCollection<ChartSlice> ChartSlices { get; } = new();

        public ObservableCollection<MISExportList> MisDataExpList { get; set; } = new ObservableCollection<MISExportList>();

        /// <summary>One card per top-level MIS status bucket.</summary>
        public ObservableCollection<MisModuleSnapshot> Modules { get; } = new();

        public vmCmiReportVM()
        {
            AvailablePrinters = PelbeVanHelper2.GetService().GetPrintersList();
            // Picks the configured BillPrinter1 when it is not blank, otherwise the first
            // available printer, otherwise an empty string.
            PrinterName = !string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.BillPrinter1) ? SettingsModel._PelbevanSet.BillPrinter1 : AvailablePrinters.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>Printer name used for silent MIS print. Defaults from settings but remains editable in the UI.</summary>
        public string PrinterName
        {
            get => _printerName;
            set
            {
                if (_printerName == value)
                    return;
                // A null value is stored as an empty string, so PrinterName is never null.
                _printerName = value ?? string.Empty;
                OnPropertyChanged(nameof(PrinterName));
            }
        }

        /// <summary>Read-only indicator of whether the configured bill printer is remote.</summary>
        public bool IsActivePrinterRemote => SettingsModel._PelbevanSet.BillPrinterIsRemote1;

        public MainBussinessModel main
        {
            get
            {
                // The getter has side effects: it creates the model on first read and checks the
                // subscription on every read. If the model's businessStatus has been replaced, the
                // next read moves the handler to the new instance.
                var value = _mainBussinessModel ??= new MainBussinessModel();
                EnsureSubscribedToBusinessStatus(value.businessStatus);
                return value;
            }
            set
            {
                // Assigning the same instance again does nothing, so no duplicate change
                // notification is raised.
                if (ReferenceEquals(_mainBussinessModel, value))
                    return;

                // The handler is detached before the swap so the old status object no longer
                // drives the chart.
                UnsubscribeFromBusinessStatus();
                _mainBussinessModel = value;

                if (value != null)
                    EnsureSubscribedToBusinessStatus(value.businessStatus);

                OnPropertyChanged(nameof(main));
            }
        }

        public void UpdateChart()
        {
            // The chart is rebuilt in full, not merged, each time any status property changes.
            ChartSlices.Clear();
            foreach (var slice in main.businessStatus.GetPieSlices())
                ChartSlices.Add(slice);
        }

        private void EnsureSubscribedToBusinessStatus(BusinessStatus? status)
        {
            // A null status or the already-subscribed instance is a no-op. Attaching twice would
            // rebuild the chart twice for each change.
            if (status == null || ReferenceEquals(_subscribedBusinessStatus, status))
                return;

            UnsubscribeFromBusinessStatus();
            _subscribedBusinessStatus = status;
            status.PropertyChanged += BusinessStatus_PropertyChanged;
            // Draws the chart at once from the newly attached status rather than waiting for its
            // first change.
            UpdateChart();
        }

        private void UnsubscribeFromBusinessStatus()
        {
            if (_subscribedBusinessStatus != null)
            {
                _subscribedBusinessStatus.PropertyChanged -= BusinessStatus_PropertyChanged;
                _subscribedBusinessStatus = null;
            }
        }

        /// <summary>
        /// Rebuilds the flat export list across all modules so the MIS print can render
        /// a single "Module / Status / Value" section per module.
        /// </summary>
        public void BuildFullMISExportData()
        {
            MisDataExpList.Clear();
            // Each module adds a header, its rows and a total. For example, Sales with 2 rows and
            // Stock with 1 row give 7 entries: Sales header, 2 rows, "Total Sales", Stock header,
            // 1 row, "Total Stock".
            foreach (var module in Modules)
            {
                MisDataExpList.Add(new MISExportList
                {
                    Title = module.Title,
                    IsHeader = true
                });

                foreach (var row in module.Rows)
                {
                    MisDataExpList.Add(new MISExportList
                    {
                        Status = row.Status,
                        Value = row.Value
                    });
                }

                MisDataExpList.Add(new MISExportList
                {
                    Status = "Total " + module.Title,
                    Value = module.Total,
                    IsTotal = true
                });
            }
        }

        private void BusinessStatus_PropertyChanged(object? sender, PropertyChangedEventArgs e) => UpdateChart();

        /// <summary>
        /// A new command instance is created each time this property is read.
        /// </summary>
        public IAsyncCommand LoadDefaultCommand => new RelayCommandAsync(async _ =>
        {
            await PelbeVanFinanceHelper2.loadsideTiles(main);

            Modules.Clear();

            // Totals are lambdas, so each one is read only after that module's status has been
            // selected.
            var moduleDefinitions = new (string Key, string Title, string IconKind, Func<double> TotalSelector)[]
            {
                ("Sales", "Sales", "ShoppingBag24", () => main.totalsalestile),
                ("Purchases", "Purchases", "Box24", () => main.totalpurchasetile),
                ("Expenses", "Expenses", "PersonMoney24", () => main.totalexpanseTile),
                ("Payments", "Payments", "Payment24", () => main.totalpaymentTile),
                ("Receipts", "Receipts", "Receipt24", () => main.totalreceiptTile),
                ("Stock", "Stock", "Box24", () => main.totalstockTile),
                ("Money", "Money", "Money24", () => main.SumTrialBal)
            };

            foreach (var (key, title, iconKind, totalSelector) in moduleDefinitions)
            {
                // A failing module is reported through Debug and skipped. The remaining modules
                // still load, and Modules ends up with fewer cards.
                try
                {
                    // Money hides the status grid through DisableGrid, while every other module
                    // shows it.
                    if (key == "Money")
                        PelbeVanFinanceHelper2.DisableGrid(main);
                    else
                        main.StatusGrid = true;

                    await PelbeVanFinanceHelper2.SelectedStatusAsync(key, main);
                    // The snapshot must be taken now, because the next iteration's selection
                    // overwrites main's state.
                    Modules.Add(MisModuleSnapshot.From(main, key, title, iconKind, totalSelector()));
                }
                catch (Exception ex)
                {
                    ZendeRix.cs.MessageBox2.GetService().Debug(ex.Message, "MIS module load");
                }
            }

            BuildFullMISExportData();
            // Raises a change for the Modules property itself, in addition to the collection's own
            // notifications.
            OnPropertyChanged(nameof(Modules));
        });

        public ICommand SelectStatusCommand => new RelayCommand<string>(OnSelectStatusCommandClicked);

        private async void OnSelectStatusCommandClicked(string tag)
        {
            // The tag is logged before it is validated, so empty tags are logged too.
            ZendeRix.cs.MessageBox2.GetService().Debug(tag, "");

            if (string.IsNullOrEmpty(tag))
                return;

            // The default value is treated as an unset date.
            if (main.Datefrom == default)
            {
                // Errors from the message box service are swallowed, and the method returns either
                // way.
                try { ZendeRix.cs.MessageBox2.GetService()?.ShowN("'Date From' should not leave blank", "MIS", MessageBoxButtonType.OK); } catch { }
                return;
            }

            if (main.Dateto == default)
            {
                try { ZendeRix.cs.MessageBox2.GetService()?.ShowN("'Date To' should not leave blank", "MIS", MessageBoxButtonType.OK); } catch { }
                return;
            }

            // Shows the status grid and hides the money grid before the selected status loads.
            main.StatusGrid = true;
            main.moneygridVis = false;
            await PelbeVanFinanceHelper2.SelectedStatusAsync(tag, main);

            // Rebuilds the export list from the current Modules cards.
            BuildFullMISExportData();
        }

        /// <summary>
        /// Matches the Money branch of LoadDefaultCommand: grid disabled, then the "Money" status
        /// selected.
        /// </summary>
        public IAsyncCommand SelectMoneyCommand => new RelayCommandAsync(async _ =>
        {
            PelbeVanFinanceHelper2.DisableGrid(main);
            await PelbeVanFinanceHelper2.SelectedStatusAsync("Money", main);
        });

        public ICommand PrintBtn => new RelayCommand(vmMISReport);

        public async void vmMISReport(object? obj)
        {
            if (main.Datefrom == default || main.Dateto == default)
            {
                try { ZendeRix.cs.MessageBox2.GetService()?.ShowN("'Date From' and 'Date To' are required before printing.", "MIS", MessageBoxButtonType.OK); } catch { }
                return;
            }

            // Runs before the tables are built below, which read SalesCalc, PurchasesCalc and the
            // other collections from main.
            await PelbeVanFinanceHelper2.MISTotalCalculation(main);

            List<DataTable> tables = new();
            var t1 = ZendeRixHelper.ToDataTablex1(main.SalesCalc);
            var t2 = ZendeRixHelper.ToDataTablex1(main.PurchasesCalc);
            var t3 = ZendeRixHelper.ToDataTablex1(main.ReceiptsCalc);
            var t4 = ZendeRixHelper.ToDataTablex1(main.StockCalc);
            var t5 = ZendeRixHelper.ToDataTablex1(main.TrialCalc);
            var t6 = ZendeRixHelper.ToDataTablex(main.trailBalances.ToList());
            var paymentVoucherTable = BuildMisPaymentVoucherDataTable(main.PaymentList);
            var expenseVoucherTable = BuildMisExpenseVoucherDataTable(main.ExpenceList);

            // Sales, purchases, receipts and stock are passed as separate arguments. The list
            // carries, in order, the trial calc, trial balances, payment vouchers and expense
            // vouchers.
            tables.Add(t5);
            tables.Add(t6);
            tables.Add(paymentVoucherTable);
            tables.Add(expenseVoucherTable);

            // A blank PrinterName falls back to the configured BillPrinter1.
            var printerName = string.IsNullOrWhiteSpace(PrinterName) ? SettingsModel._PelbevanSet.BillPrinter1 : PrinterName;
            await ZendeRix.cs.PrintBulid.PrintDayClose(
                "MIS",
                printerName,
                t1,
                t2,
                t3,
                t4,
                tables,
                false);
        }

        /// <summary>
        /// Payment voucher table with VoucherNO, Name and Amount per payment.
        /// </summary>
        private static DataTable BuildMisPaymentVoucherDataTable(IEnumerable<ReceiptReportModel> payments)
        {
            var dtExpensesList = new DataTable("PaymentVoucher");
            dtExpensesList.Columns.Add("VoucherNO", typeof(string));
            dtExpensesList.Columns.Add("Name", typeof(string));
            dtExpensesList.Columns.Add("Amount", typeof(double));

            // Null input yields an empty table that still has its three columns, so printing gets
            // a consistent schema.
            if (payments == null)
                return dtExpensesList;

            foreach (var p in payments)
            {
                var name = p.ReceiptFrom;
                // Uses PaymentTo only when ReceiptFrom is blank and PaymentTo is neither blank nor
                // the literal "Payment To". For example, ReceiptFrom "" with PaymentTo "Rent"
                // gives "Rent", while PaymentTo "Payment To" leaves the name blank.
                if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(p.PaymentTo) && p.PaymentTo != "Payment To")
                    name = p.PaymentTo;

                // A null voucher number or name is stored as an empty string. Amount goes into a
                // double column.
                dtExpensesList.Rows.Add(p.VoucherNumber ?? string.Empty, name ?? string.Empty, p.Amount);
            }

            return dtExpensesList;
        }

        /// <summary>
        /// Builds the same three-column shape as the payment table, but the first column is
        /// "Expense ID" and the name comes from PayeeName.
        /// </summary>
        private static DataTable BuildMisExpenseVoucherDataTable(IEnumerable<ExpenceEntryModel> expenses)
        {
            var dtExpensesList = new DataTable("ExpenseVoucher");
            dtExpensesList.Columns.Add("Expense ID", typeof(string));
            dtExpensesList.Columns.Add("Name", typeof(string));
            dtExpensesList.Columns.Add("Amount", typeof(double));

            if (expenses == null)
                return dtExpensesList;

            foreach (var p in expenses)
                dtExpensesList.Rows.Add(p.ExpenseId ?? string.Empty, p.PayeeName ?? string.Empty, p.Amount);

            return dtExpensesList;
        }
    }
}
