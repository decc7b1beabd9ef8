/*
 * Backs a finance MIS report screen. It keeps a pie chart's slices in step with the business
 * status of a main model, and loads seven dashboard modules in parallel into ordered snapshots. It
 * then flattens those snapshots into a header, row and total export list, and prints a day-close
 * style report from calculated tables. Reading `main` creates the model on first use and
 * subscribes to its status, so each PropertyChanged from that status rebuilds ChartSlices. Each
 * load carries a generation number, so only the newest run publishes modules and clears the
 * progress flag.
 */
using System.ComponentModel;
using static ZendeRix.Models.BusinessStatus;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    public class vmCmiReportVM : ObservableObject
    {
        private MainBussinessModel _mainBussinessModel;
        private BusinessStatus? _subscribedBusinessStatus;
        /// <summary>
        /// Incremented at the start of every load. For example, run 1 captures 1, then run 2 raises
        /// it to 2, so run 1's remaining results are dropped.
        /// </summary>
        private int _loadGeneration;
        private IAsyncCommand? _loadDefaultCommand;

        #region Properties
        public ObservableCollection<string> AvailablePrinters { get; private set; } = new();

        private string _printerName = string.Empty;

        public ObservableCollection<BusinessStatus.ChartSlice> ChartSlices { get; } = [];
        public ObservableCollection<BusinessStatus.MISExportList> MisDataExpList { get; set; } = [];
        public ObservableCollection<MisModuleSnapshot> Modules { get; } = [];

        /// <summary>
        /// Uses the configured BillPrinter1 when it is not blank, otherwise the first listed
        /// printer, otherwise an empty string.
        /// </summary>
        public vmCmiReportVM()
        {
            AvailablePrinters = PelbeVanHelper2.GetService().GetPrintersList();
            PrinterName = string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.BillPrinter1)
                ? AvailablePrinters.FirstOrDefault() ?? string.Empty
                : SettingsModel._PelbevanSet.BillPrinter1;
        }

        public string PrinterName
        {
            get => _printerName;
            set
            {
                // The comparison happens before null is turned into an empty string. So assigning
                // null while the field is already empty still stores empty and raises
                // PropertyChanged.
                if (_printerName == value) return;
                _printerName = value ?? string.Empty;
                OnPropertyChanged(nameof(PrinterName));
            }
        }

        public bool IsActivePrinterRemote => SettingsModel._PelbevanSet.BillPrinterIsRemote1;

        /// <summary>
        /// Every read calls EnsureSubscribedToBusinessStatus. That call does nothing for an already
        /// subscribed status, and it picks up a replaced businessStatus object on the next read.
        /// </summary>
        public MainBussinessModel main
        {
            get
            {
                MainBussinessModel model = _mainBussinessModel ??= new MainBussinessModel();
                EnsureSubscribedToBusinessStatus(model.businessStatus);
                return model;
            }
            set
            {
                // The old subscription is dropped before the swap. Setting null leaves nothing
                // subscribed, and the next get then creates a fresh model.
                if (ReferenceEquals(_mainBussinessModel, value)) return;

                UnsubscribeFromBusinessStatus();
                _mainBussinessModel = value;

                if (value != null)
                    EnsureSubscribedToBusinessStatus(value.businessStatus);

                OnPropertyChanged(nameof(main));
            }
        }

        /// <summary>
        /// Rebuilds the whole collection from GetPieSlices rather than updating entries in place.
        /// </summary>
        public void UpdateChart()
        {
            ChartSlices.Clear();
            foreach (BusinessStatus.ChartSlice slice in main.businessStatus.GetPieSlices())
                ChartSlices.Add(slice);
        }

        private void EnsureSubscribedToBusinessStatus(BusinessStatus? status)
        {
            // The reference check keeps the handler from being attached twice to one status, so
            // each change triggers exactly one chart rebuild.
            if (status == null || ReferenceEquals(_subscribedBusinessStatus, status)) return;

            UnsubscribeFromBusinessStatus();
            // The field is set before UpdateChart runs. UpdateChart reads `main`, which calls back
            // into this method, and the reference check then returns early instead of recursing.
            _subscribedBusinessStatus = status;
            status.PropertyChanged += BusinessStatus_PropertyChanged;
            UpdateChart();
        }

        private void UnsubscribeFromBusinessStatus()
        {
            if (_subscribedBusinessStatus == null) return;

            _subscribedBusinessStatus.PropertyChanged -= BusinessStatus_PropertyChanged;
            _subscribedBusinessStatus = null;
        }

        /// <summary>
        /// Emits, in Modules order, a header entry, one entry per status row and a total entry for
        /// each module. For example, a "Sales" module with 2 rows gives 4 entries ending with
        /// "Total Sales"; an empty Modules gives an empty list.
        /// </summary>
        public void BuildFullMISExportData()
        {
            MisDataExpList.Clear();

            foreach (MisModuleSnapshot module in Modules)
            {
                MisDataExpList.Add(new BusinessStatus.MISExportList
                {
                    Title = module.Title,
                    IsHeader = true
                });

                foreach (MisStatusRow row in module.Rows)
                {
                    MisDataExpList.Add(new BusinessStatus.MISExportList
                    {
                        Status = row.Status,
                        Value = row.Value
                    });
                }

                MisDataExpList.Add(new BusinessStatus.MISExportList
                {
                    Status = "Total " + module.Title,
                    Value = module.Total,
                    IsTotal = true
                });
            }
        }

        #endregion

        private void BusinessStatus_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => UpdateChart();

        #region Data_Gathering_Methods
        public IAsyncCommand LoadDefaultCommand => _loadDefaultCommand ??= new RelayCommandAsync(async (a) =>
        {
            // Captures this run's generation. Every later check compares it with the shared
            // counter to see whether a newer load has started.
            int currentGen = Interlocked.Increment(ref _loadGeneration);

            try
            {
                main.businessStatus.datagrids.PrgsbarLoad = true;

                (string label, string key, string icon)[] mods =
                {
                    ("Sales",     "Sales",    "ShoppingBag24"),
                    ("Purchases", "Purchases","Box24"),
                    ("Expenses",  "Expenses", "PersonMoney24"),
                    ("Payments",  "Payments", "Payment24"),
                    ("Receipts",  "Receipts", "Receipt24"),
                    ("Stock",     "Stock",    "Box24"),
                    ("Money",     "Money",    "Money24"),
                };

                // The date range and chkOpen are copied from main into one fresh model per module.
                // Each parallel task therefore writes only to its own model at index i.
                DateTime from = main.Datefrom;
                DateTime to = main.Dateto;
                bool chkOpen = main.VM.chkOpen;
                MainBussinessModel[] models = mods
                    .Select(_ => new MainBussinessModel { Datefrom = from, 
                        Dateto = to, 
                        VM = { chkOpen = chkOpen } })
                    .ToArray();
                // Cleared before the loads start, so snapshots from an earlier run never mix with
                // this one.
                Modules.Clear();
                await Task.WhenAll(mods.Select(async (m, i) =>
                {
                    try
                    {
                        MainBussinessModel model = models[i];
                        await PelbeVanFinanceHelper2.LoadModuleForDashboardAsync(m.key, model);
                        // Checked after the await, because a newer load may have started while
                        // this module was loading.
                        if (currentGen != _loadGeneration) return;
                        MisModuleSnapshot snap = MisModuleSnapshot.From(model, m.label, m.key, m.icon, subTotal: model.businessStatus.Total);
                        snap.Order = i;
                        // Inserts in front of the first snapshot with an equal or higher Order, so
                        // Modules follows the array order whatever the completion order. For
                        // example, if Stock (5) lands first, Purchases (1) is then inserted at 0.
                        int insertIndex = Modules.TakeWhile(x => x.Order < i).Count();
                        Modules.Insert(insertIndex, snap);
                    }
                    catch (Exception ex)
                    {
                        // A failing module is reported and left out, while the other modules keep
                        // loading.
                        MessageBox2.GetService().Debug(ex.Message, "MIS module load");
                    }
                }));

                // Skips publishing when a newer load has started during Task.WhenAll.
                if (currentGen != _loadGeneration) return;

                // The Money module's VM replaces main's VM, so main takes on the settings that
                // module loaded.
                int moneyIdx = Array.FindIndex(mods, m => m.key == "Money");
                main.VM = models[moneyIdx].VM;
                // The export list is rebuilt only after every module has been inserted, so it
                // matches the final Modules order.
                BuildFullMISExportData();
                OnPropertyChanged("Modules");
            }
            finally
            {
                // Only the newest run clears the progress flag, so an older run finishing late
                // cannot hide the progress of a newer one.
                if (currentGen == _loadGeneration)
                {
                    main.businessStatus.datagrids.PrgsbarLoad = false;
                }
            }
        });

        /// <summary>
        /// A new command instance is created on every read of this property.
        /// </summary>
        public ICommand SelectStatusCommand => new RelayCommand<string>(OnSelectStatusCommandClicked);

        /// <summary>
        /// The tag is sent to the debug output before it is checked. Both dates must be set,
        /// otherwise a message is shown and nothing loads.
        /// </summary>
        private async void OnSelectStatusCommandClicked(string tag)
        {
            MessageBox2.GetService().Debug(tag, "");
            if (string.IsNullOrEmpty(tag)) return;
            if (main.Datefrom == default(DateTime))
            { try { MessageBox2.GetService()?.ShowN("'Date From' should not leave blank", "MIS", 2); } catch { } return; }

            if (main.Dateto == default(DateTime))
            { try { MessageBox2.GetService()?.ShowN("'Date To' should not leave blank", "MIS", 2); } catch { } return; }

            // Switches to the status grid and hides the money grid before the selected status is
            // loaded into main.
            main.StatusGrid = true;
            main.moneygridVis = false;
            await PelbeVanFinanceHelper2.SelectedStatusAsync(tag, main);
            // Rebuilds the export list from Modules, not from the status just loaded.
            BuildFullMISExportData();
        }

        /// <summary>
        /// Disables the grid first, then loads the "Money" status into main.
        /// </summary>
        public IAsyncCommand SelectMoneyCommand => new RelayCommandAsync(async _ =>
        {
            PelbeVanFinanceHelper2.DisableGrid(main);
            await PelbeVanFinanceHelper2.SelectedStatusAsync("Money", main);
        });

        #endregion

        #region Print_Methods
        public ICommand PrintBtn => new RelayCommand(vmMISReport);

        public async void vmMISReport(object? obj)
        {
            // Printing stops with a message unless both dates differ from default(DateTime).
            if (main.Datefrom == default || main.Dateto == default)
            {
                try { MessageBox2.GetService()?.ShowN("'Date From' and 'Date To' are required before printing.", "MIS", 2); } catch { }
                return;
            }

            // Fills main's calculation lists, which the conversions below turn into tables.
            await PelbeVanFinanceHelper2.MISTotalCalculation(main);

            List<DataTable> extraTables = new();
            // Sales, purchases, receipts and stock tables are passed to PrintDayClose by position,
            // in that order.
            DataTable RecpTable = ZendeRixHelper.ToDataTablex1<TotalSalesCalc>(main.SalesCalc);
            DataTable PymtTable = ZendeRixHelper.ToDataTablex1<TotalPurchaseCalc>(main.PurchasesCalc);
            DataTable ExpTable = ZendeRixHelper.ToDataTablex1<TotalReceitCalc>(main.ReceiptsCalc);
            DataTable StTable = ZendeRixHelper.ToDataTablex1<TotalStockCalc>(main.StockCalc);
            DataTable TcTable = ZendeRixHelper.ToDataTablex1<TotalTrialCalc>(main.TrialCalc);
            DataTable TbTable = ZendeRixHelper.ToDataTablex<LargeQueryModel.TBSingle>(main.trailBalances.ToList());
            DataTable paymentVouchertable = BuildMisPaymentVoucherDataTable(main.PaymentList);
            DataTable expenseVouchertable = BuildMisExpenseVoucherDataTable(main.ExpenceList);
            // Extra tables go in the order trial calculation, trial balance, payment vouchers,
            // expense vouchers.
            extraTables.Add(TcTable);
            extraTables.Add(TbTable);
            extraTables.Add(paymentVouchertable);
            extraTables.Add(expenseVouchertable);

            // Falls back to BillPrinter1 when no printer is selected.
            string printerName = string.IsNullOrWhiteSpace(PrinterName)
                ? SettingsModel._PelbevanSet.BillPrinter1
                : PrinterName;

            await PrintBulid.PrintDayClose("MIS", printerName, RecpTable, PymtTable, ExpTable, StTable, extraTables, false);
        }

        /// <summary>
        /// The columns are always added, so a null list still yields an empty table with the full
        /// schema.
        /// </summary>
        private static DataTable BuildMisPaymentVoucherDataTable(IEnumerable<ReceiptReportModel> payments)
        {
            DataTable table = new DataTable("PaymentVoucher");
            table.Columns.Add("VoucherNO", typeof(string));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Amount", typeof(double));

            if (payments == null)
                return table;

            foreach (ReceiptReportModel payment in payments)
            {
                // The name falls back to PaymentTo when ReceiptFrom is blank, unless PaymentTo is
                // blank or holds the literal text "Payment To".
                string name = payment.ReceiptFrom;
                if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(payment.PaymentTo) && payment.PaymentTo != "Payment To")
                    name = payment.PaymentTo;

                table.Rows.Add(
                    payment.VoucherNumber ?? string.Empty,
                    name ?? string.Empty,
                    payment.Amount);
            }
            return table;
        }

        /// <summary>
        /// Same shape as the payment table but with an "Expense ID" column. Names come straight
        /// from PayeeName with no fallback.
        /// </summary>
        private static DataTable BuildMisExpenseVoucherDataTable(IEnumerable<ExpenceEntryModel> expenses)
        {
            DataTable table = new DataTable("ExpenseVoucher");
            table.Columns.Add("Expense ID", typeof(string));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Amount", typeof(double));

            if (expenses == null)
                return table;

            foreach (ExpenceEntryModel expense in expenses)
            {
                table.Rows.Add(
                    expense.ExpenseId ?? string.Empty,
                    expense.PayeeName ?? string.Empty,
                    expense.Amount);
            }
            return table;
        }
        #endregion
    
}
}
