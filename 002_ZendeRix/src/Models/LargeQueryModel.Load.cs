using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel
    {
        /// <summary>The message shown when bills carry tax but no tax type is set ("" when all is well).</summary>
        public string TaxTypeMessage { get; private set; } = "";

        /// <summary>Which parties' opening balances belong to the report's outlets (all on a company-wide report).</summary>
        private Func<string, bool> _openingPartyFilter = _ => true;

        private bool isLoadingTrialBalance;

        private async Task LoadOpeningOutletsAsync()
        {
            try { _openingPartyFilter = await OpeningOutletHelper.LoadReportFilterAsync(); }
            catch (Exception ex)
            {
                _openingPartyFilter = _ => true;
                MessageBox2.GetService().Debug(ex.Message, nameof(LoadOpeningOutletsAsync));
            }
        }

        /// <summary>
        /// Loads the trial balance of <paramref name="_fromDate"/>..<paramref name="_toDate"/>: every
        /// account's opening and the period's debit and credit from sales, purchases, expenses,
        /// transactions, journals and stock transfers, the virtual tax/sales/stock accounts and the
        /// stock valuation. <paramref name="profitLoss"/> also builds the profit and loss blocks;
        /// <paramref name="loadMaster"/> reloads the account list first; <paramref name="includeForecast"/>
        /// counts cheques not yet due. False when a read fails or a load is already running.
        /// </summary>
        public async Task<bool> LoadTrialBalanceData(DateTime _fromDate, DateTime _toDate, bool profitLoss, bool loadMaster = true, bool includeForecast = false)
        {
            if (isLoadingTrialBalance) return false;
            isLoadingTrialBalance = true;
            try
            {
                if (_fromDate > _toDate)
                {
                    MessageBox2.GetService().Alert("Invalid date selection!", "", MessageType.Notification);
                    return false;
                }
                DateTime toEnd = _toDate == DateTime.MaxValue ? _toDate : _toDate.Date.AddDays(1).AddTicks(-1);
                if (!await LoadTrialBalanceDataCore(_fromDate.Date, toEnd, profitLoss, loadMaster, includeForecast))
                    return false;
                fromDate = _fromDate.Date;
                toDate = toEnd;
                OnPropertyChanged(nameof(WholeTrialBal));
                OnPropertyChanged(nameof(groupedTrialBalance));
                OnPropertyChanged(nameof(TrbalPF));
                return true;
            }
            finally { isLoadingTrialBalance = false; }
        }

        private async Task<bool> LoadTrialBalanceDataCore(DateTime _fromDate, DateTime _toDate, bool profitLoss, bool loadMaster, bool includeForecast)
        {
            try
            {
                if (loadMaster || !AccountsModel._allAccList.SnapshotUsersList().Any())
                {
                    await AccountsModel._allAccList.LoadAccSubGroup();
                    await AccountsModel._allAccList.LoadAccGoup();
                    await AccountsModel._allAccList.LoadAllAccounts();
                }
                IncludeForecast = includeForecast;
                await LoadOpeningOutletsAsync();

                // The documents up to the period end: those before it make the opening.
                var loads = await Task.WhenAll(
                    tbSales.LoadDetailedData(_toDate),
                    tbPurchases.LoadDetailedData(_toDate),
                    tbExpense.LoadDetailedData(_toDate),
                    tbTranx.LoadDetailedData(_toDate),
                    tbJournal.LoadDetailedData(_toDate),
                    tbStockTransfer.LoadData(_toDate),
                    tbProduction.LoadData(_toDate));
                if (loads.Any(ok => !ok)) return false;

                WholeTrialBal.Clear();
                AllAccountsToTrialBalance(_fromDate, _toDate);
                SalesToTrailBal(_fromDate, _toDate);
                PurchaseToTrialBal(_fromDate, _toDate);
                ExpenseToTrialBal(_fromDate, _toDate);
                TransactionToTrialBal(_fromDate, _toDate);
                JournalToTrialBal(_fromDate, _toDate);
                StockTransferToTrialBal(_fromDate, _toDate);
                CreateVirtualAcc(_fromDate, _toDate);
                ReindexTrialBalance();
                LoadStockVirtualAccounts(_fromDate, _toDate);

                // The stock at moving average, company-wide or at the report's outlet.
                var moves = BuildStockMoves();
                StockValuation = StockValuationEngine.Run(moves, _fromDate, _toDate);
                if (!PelbeVanBranchScope.ReportIsConsolidated && await LoadOutletStockAsync(_toDate) && _outletStock != null)
                    BuildOutletStock(_outletStock, StockValuation, moves, moves.Select(m => m.LocKey).ToList(), _fromDate, _toDate);
                else
                    _outletKindShare = null;
                ApplyStockAdjustmentLines();
                PlaceExchangeGainLoss(_fromDate != DateTime.MinValue);
                FillGroupNames();
                CheckTaxType();

                if (profitLoss) BuildProfitAndLoss();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(LoadTrialBalanceData));
                return false;
            }
        }

        /// <summary>Rebuilds the account index after rows were added (later rows of an id win).</summary>
        private void ReindexTrialBalance()
        {
            _tbIndex = new Dictionary<string, TBSingle>(WholeTrialBal.Count, StringComparer.Ordinal);
            foreach (var r in WholeTrialBal)
                if (!string.IsNullOrEmpty(r.AccID)) _tbIndex[r.AccID] = r;
        }

        /// <summary>Names each row's head, main group and sub group from the account groups.</summary>
        private void FillGroupNames()
        {
            var subs = AccountsModel._allAccList._accSubGroups ?? new List<AccGroups>();
            var mains = AccountsModel._allAccList.accMain ?? new List<AccGroupMain>();
            foreach (var row in WholeTrialBal)
            {
                var main = mains.FirstOrDefault(m => m.id == row.MainGroupID);
                var sub = subs.FirstOrDefault(g => g.id == row.SubGroupID);
                if (string.IsNullOrEmpty(row.MainGroup)) row.MainGroup = main?.group ?? sub?.Group ?? "";
                if (string.IsNullOrEmpty(row.MainSubGroup)) row.MainSubGroup = sub?.subGroup ?? "";
                if (string.IsNullOrEmpty(row.MainHead)) row.MainHead = main?.mainhead ?? sub?.mainhead ?? "";
            }
        }

        /// <summary>The stock movements of the documents read, in base units and at buying value, for the valuation.</summary>
        private List<StockMove> BuildStockMoves()
        {
            var moves = new List<StockMove>();
            static decimal D(double d) => StockValuationEngine.ToDec(d);
            foreach (var line in tbPurchases.PurchaseData.SelectMany(x => x.Data))
            {
                double qty = line.Qty * line.UOMConvertMain + line.Free * line.UOMConvertFree;
                if (qty == 0) continue;
                var kind = line.Mode switch
                {
                    PurchaseMode.Purchase or PurchaseMode.GoodsReceipt => StockMoveKind.Purchase,
                    PurchaseMode.InterBranchPurchase => StockMoveKind.InterBranchPurchase,
                    PurchaseMode.OpeningStock => StockMoveKind.OpeningStock,
                    PurchaseMode.Return => StockMoveKind.PurchaseReturn,
                    PurchaseMode.Damage => StockMoveKind.Damage,
                    _ => qty > 0 ? StockMoveKind.AdjustmentIn : StockMoveKind.AdjustmentOut,
                };
                bool isIn = kind is StockMoveKind.Purchase or StockMoveKind.InterBranchPurchase or StockMoveKind.OpeningStock
                    || (kind == StockMoveKind.AdjustmentIn);
                double abs = Math.Abs(qty);
                moves.Add(isIn
                    ? new StockMove(line._date, line.UID, kind, D(Math.Abs(line.Taxable)), D(abs), 0m, kind == StockMoveKind.AdjustmentIn) { LocKey = line.Loc_id }
                    : new StockMove(line._date, line.UID, kind, 0m, 0m, D(abs)) { LocKey = line.Loc_id });
            }
            foreach (var line in tbSales.SalesData.SelectMany(x => x.Data))
            {
                var more = line.salesitems_more;
                if (more != null && (ItemsTypeHelper.IsServiceType(more.porc) || more.porc is ItemsType.Rental or ItemsType.Subscription or ItemsType.package))
                    continue;
                double qty = Math.Abs(line.Qty * line.Bundle);
                if (qty == 0) continue;
                string loc = LocKeyOf(more?.LocationId);
                moves.Add(line.IsReturn
                    ? new StockMove(line._date, line.UID, StockMoveKind.SaleReturn, 0m, D(qty), 0m, true) { LocKey = loc }
                    : new StockMove(line._date, line.UID, StockMoveKind.Sale, 0m, 0m, D(qty)) { LocKey = loc });
                foreach (var ing in more?.InStock ?? new())
                {
                    double q = Math.Abs(line.Qty * ing.ingredient_qty);
                    if (q == 0) continue;
                    moves.Add(line.IsReturn
                        ? new StockMove(line._date, ing.ingredient_id, StockMoveKind.Ingredient, 0m, D(q), 0m, true) { LocKey = LocKeyOf(ing.LocationId) }
                        : new StockMove(line._date, ing.ingredient_id, StockMoveKind.Ingredient, 0m, 0m, D(q)) { LocKey = LocKeyOf(ing.LocationId) });
                }
            }
            foreach (var prod in tbProduction.ProductionData)
            {
                moves.Add(new StockMove(prod._date, prod.UID, StockMoveKind.ProductionOut, D(prod.BuyingTotal), D(prod.Qty), 0m));
                foreach (var m in prod.Data)
                    moves.Add(new StockMove(prod._date, m.uid, StockMoveKind.ProductionConsumption, 0m, 0m, D(m.qty * prod.Qty)));
            }
            // Transfers between the company's own locations leave the company stock unchanged.
            foreach (var doc in tbStockTransfer.StockTransferData.Where(x => x.Done && !x.IsLocalTransfer))
                foreach (var t in doc.Data)
                    moves.Add(t.IsStockIn
                        ? new StockMove(t._date, t.UID, StockMoveKind.TransferIn, D(t.BPriceTotal), D(t.Qty), 0m)
                        : new StockMove(t._date, t.UID, StockMoveKind.TransferOut, 0m, 0m, D(t.Qty)));
            return moves;
        }

        /// <summary>
        /// Each item's stock at <paramref name="at"/> (movements before it): its quantity and
        /// moving-average unit cost, by item id.
        /// </summary>
        public async Task<Dictionary<string, (double, double)>> StockPositionsAtAsync(DateTime at)
        {
            var result = new Dictionary<string, (double, double)>(StringComparer.Ordinal);
            DateTime upTo = at.AddTicks(-1);
            var loads = await Task.WhenAll(
                tbSales.LoadDetailedData(upTo, "", "", "", false, OutletScope.Company),
                tbPurchases.LoadDetailedData(upTo, "", "", "", false, OutletScope.Company),
                tbStockTransfer.LoadData(upTo, "", "", null, OutletScope.Company),
                tbProduction.LoadData(upTo, null, null, OutletScope.Company));
            if (loads.Any(ok => !ok)) return result;
            var valuation = StockValuationEngine.Run(BuildStockMoves().Where(m => m.Date < at), DateTime.MinValue, upTo);
            foreach (var (uid, pos) in valuation.Closing)
                result[uid] = ((double)pos.Qty, (double)pos.AvgCost);
            return result;
        }

        /// <summary>The stock query of the stock report up to <paramref name="asOf"/> (from <paramref name="from"/> when given).</summary>
        public string GenerateStockAvailableQueryForReport(DateTime? from, DateTime? asOf)
            => GenerateStockAvailableQuery(from, asOf);

        /// <summary>Builds the profit and loss blocks from the loaded trial balance.</summary>
        private void BuildProfitAndLoss()
        {
            ProfitLossDirectExpense(ProfitLossType.DebitCreditOnly, true);
            ProfitLossDirectIncome(ProfitLossType.DebitCreditOnly, true);
            ProfitLossIndirectExpense(ProfitLossType.DebitCreditOnly);
            ProfitLossIndirectIncome(ProfitLossType.DebitCreditOnly);
            OnPropertyChanged(nameof(PLDirectExpenseGrouped));
            OnPropertyChanged(nameof(PLDirectIncomeGrouped));
            OnPropertyChanged(nameof(PLIndirectExpenseGrouped));
            OnPropertyChanged(nameof(PLIndirectIncomeGrouped));
        }

        /// <summary>The profit and loss account of the period.</summary>
        public async Task LoadProfitAndLoss(DateTime _fromDate, DateTime _toDate)
        {
            if (!await LoadTrialBalanceData(_fromDate, _toDate, true, true, false))
                MessageBox2.GetService().Alert("Error loading Trial Balance data!", "", MessageType.Notification);
        }

        /// <summary>The balance sheet as of <paramref name="_toDate"/>: assets, liabilities with the profit or loss, and their difference.</summary>
        public async Task LoadBalanceSheet(DateTime _toDate)
        {
            if (!await LoadTrialBalanceData(DateTime.MinValue, _toDate, false, true, false))
            {
                MessageBox2.GetService().Alert("Error loading Trial Balance data!", "", MessageType.Notification);
                return;
            }
            BalanceSheetAsset();
            BalanceSheetLiability();
            AddBalanceSheetDifference();
            OnPropertyChanged(nameof(BSAssetsGrouped));
            OnPropertyChanged(nameof(BSLiabilityGrouped));
        }

        /// <summary>The income and expenditure account of the period.</summary>
        public async Task LoadIncomeExpenditure(DateTime _fromDate, DateTime _toDate)
        {
            if (!await LoadTrialBalanceData(_fromDate, _toDate, false, true, false))
            {
                MessageBox2.GetService().Alert("Error loading Trial Balance data!", "", MessageType.Notification);
                return;
            }
            IncomeExpenditure_Income();
            IncomeExpenditure_Expenditure();
            OnPropertyChanged(nameof(IE_IncomeGrouped));
            OnPropertyChanged(nameof(IE_ExpenditureGrouped));
        }

        /// <summary>The account group statement of the period, drilled down to the given head, main group and sub group ("All" = every one).</summary>
        public async Task LoadGroupStatement(DateTime _fromDate, DateTime _toDate, string mainHead, string mainGroup, string subGroup)
        {
            if (!await LoadTrialBalanceData(_fromDate, _toDate, false, true, false))
            {
                MessageBox2.GetService().Alert("Error loading Trial Balance data!", "", MessageType.Notification);
                return;
            }
            ArrangeGroupStatement(mainHead, mainGroup, subGroup);
            OnPropertyChanged(nameof(GroupStatement));
        }

        /// <summary>Frees the documents read for a report once its blocks are built (the screen keeps the blocks).</summary>
        public void ReleaseDetailData()
        {
            tbSales = new TBSalesList();
            tbPurchases = new TBPurchaseList();
            tbStockTransfer = new TBStockTransferList();
            tbTranx = new TBTranxList();
            tbExpense = new TBExpenseList();
            tbJournal = new TBJournalList();
            tbProduction = new TBProductionList();
            _stockList.Clear();
            _grnStockLines.Clear();
            _outletStock = null;
        }

        /// <summary>The stock report: per item its movements (history) and totals, as ArrangeStock built them.</summary>
        public IEnumerable<StockGrouped> StockReport
            => _stockList.Where(x => !string.IsNullOrEmpty(x.UID)).GroupBy(x => x.UID).Select(g =>
            {
                var item = ItemsModel._itemList.ItemList?.FirstOrDefault(y => y.uidx == g.Key);
                var view = item?.TempStockView ?? new StockGrouped();
                view.UID = g.Key;
                view.uidx = g.Key;
                view.SelectedItem ??= item;
                view.Name = item?.Name ?? view.Name;
                view.history = g.ToList();
                view.StockOpening = g.Sum(x => x.StockOpening);
                view.StockIn = g.Sum(x => x.StockIn);
                view.StockOut = g.Sum(x => x.StockOut);
                return view;
            });

        public partial class StockGrouped
        {
            /// <summary>The item's movements (opening, in and out per document).</summary>
            public List<StockSingle> history { get => _history; set { _history = value ?? new(); OnPropertyChanged(nameof(history)); } }
            /// <summary>The item this row is for, and its id.</summary>
            [Newtonsoft.Json.JsonIgnore] public ItemsModel.ItemsMain SelectedItem { get; set; }
            public string uidx { get; set; } = "";
            /// <summary>The stock on hand of the row (opening plus in less out).</summary>
            [Newtonsoft.Json.JsonIgnore] public double stock => Stock;
            /// <summary>The summary of <see cref="LoadStockSummary"/> is loaded / being loaded.</summary>
            [Newtonsoft.Json.JsonIgnore] public bool DataLoaded { get; set; }
            [Newtonsoft.Json.JsonIgnore] public bool IsLoading { get; set; }
        }
    }
}
