using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// The state of the finance reports (trial balance, profit and loss, balance sheet, income and
    /// expenditure, receipts and payments, account and group statements, stock): the period, the
    /// trial balance rows, the documents read for it and the report blocks built from them.
    /// </summary>
    public partial class LargeQueryModel
    {
        #region Period and options
        /// <summary>The period of the last load (the whole range when open at an end).</summary>
        public DateTime fromDate { get; set; } = DateTime.MinValue;
        public DateTime toDate { get; set; } = DateTime.MaxValue;
        /// <summary>The account statement starts with the opening balance line.</summary>
        public bool Opening { get; set; }
        /// <summary>Cheques not yet due are counted as expected payments.</summary>
        public bool IncludeForecast { get; set; }
        #endregion

        #region Trial balance
        /// <summary>One row per account (and per virtual/built-in account) of the period.</summary>
        public List<TBSingle> WholeTrialBal { get; set; } = new();
        /// <summary>WholeTrialBal by account id, rebuilt by AllAccountsToTrialBalance.</summary>
        private Dictionary<string, TBSingle> _tbIndex = new(StringComparer.Ordinal);

        /// <summary>The documents read for the period.</summary>
        public TBSalesList tbSales { get; set; } = new();
        public TBPurchaseList tbPurchases { get; set; } = new();
        public TBStockTransferList tbStockTransfer { get; set; } = new();
        public TBTranxList tbTranx { get; set; } = new();
        public TBExpenseList tbExpense { get; set; } = new();
        public TBJournalList tbJournal { get; set; } = new();
        public TBProductionList tbProduction { get; set; } = new();

        /// <summary>The totals of the trial balance (opening, debit, credit; balance follows).</summary>
        public TBSingle TrbalPF => new TBSingle
        {
            Name = "Total",
            opening = WholeTrialBal.Sum(x => x.opening),
            Debit = WholeTrialBal.Sum(x => x.Debit),
            Credit = WholeTrialBal.Sum(x => x.Credit),
        };

        /// <summary>The trial balance by main group, groups without movement or balance left out.</summary>
        public IEnumerable<TBGroup> groupedTrialBalance => GroupRows(WholeTrialBal.Where(x => x.opening != 0 || x.Debit != 0 || x.Credit != 0));
        #endregion

        #region Account statement
        public List<TBSingle> AccStatement { get; set; } = new();
        /// <summary>The display name of the built-in account whose statement was loaded last.</summary>
        public string BuiltInName { get; private set; } = "";

        /// <summary>The statement lines, lines of one document on one day shown as one.</summary>
        public IEnumerable<TBSingle> _tempAccStatementIGrouped => AccStatement
            .GroupBy(x => string.IsNullOrEmpty(x.GroupingKey) ? Guid.NewGuid().ToString() : x.GroupingKey)
            .Select(g =>
            {
                var first = g.First().ShallowCopy();
                if (g.Count() > 1)
                {
                    first.Debit = g.Sum(x => x.Debit);
                    first.Credit = g.Sum(x => x.Credit);
                    first.opening = g.Sum(x => x.opening);
                }
                return first;
            });

        /// <summary>The statement with its running balance, as the screen and the export show it.</summary>
        public IEnumerable<TBSingle> groupedAccStatement
        {
            get
            {
                double running = 0;
                foreach (var line in _tempAccStatementIGrouped.OrderBy(x => x._date))
                {
                    running += line.opening + line.Debit - line.Credit;
                    line.RunningBalance = running;
                    yield return line;
                }
            }
        }
        #endregion

        #region Credit reports
        /// <summary>The customers and suppliers with a balance in the trial balance last loaded.</summary>
        public IEnumerable<TBSingle> CustomerCreditReport => PartiesWithBalance(AccountTypes.Customer);
        public IEnumerable<TBSingle> SupplierCreditReport => PartiesWithBalance(AccountTypes.Supplier);

        private IEnumerable<TBSingle> PartiesWithBalance(AccountTypes type)
            => WholeTrialBal.Where(x => Math.Round(x.balance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) != 0
                && AccountsModel._allAccList.GetUsersListAccountById(x.AccID)?.AccType == type);
        #endregion

        #region Group statement
        public List<GroupStatement> GroupStatement { get; set; } = new();
        #endregion

        #region Profit and loss
        public List<TBSingle> PLDirectExpense { get; set; } = new();
        public List<TBSingle> PLDirectIncome { get; set; } = new();
        public List<TBSingle> PLIndirectExpense { get; set; } = new();
        public List<TBSingle> PLIndirectIncome { get; set; } = new();

        /// <summary>Value of a block side: expenses as debit balances, income as credit balances (closing stock counts as income).</summary>
        internal static double SideValue(IEnumerable<TBSingle> rows, bool income)
            => rows.Sum(x => income && x.AccID != "CloseStock_999" ? x.Credit - x.Debit - x.opening : x.opening + x.Debit - x.Credit);

        /// <summary>The trading block: direct income less direct expenses.</summary>
        private double GrossResult => SideValue(PLDirectIncome, true) - SideValue(PLDirectExpense, false);
        public double GrossProfit => GrossResult > 0 ? GrossResult : 0;
        public double GrossLoss => GrossResult < 0 ? -GrossResult : 0;
        /// <summary>The gross line carried to the indirect block, in the sign its rows use: a loss is a debit (positive), a profit a credit (negative).</summary>
        public double GrossProfitOrLossValue => -GrossResult;
        public string GrossProfitOrLossTitle => GrossResult >= 0 ? "Gross Profit b/f" : "Gross Loss b/f";

        /// <summary>The whole result: indirect income (with a gross profit) less indirect expenses (with a gross loss).</summary>
        private double NetResult => SideValue(PLIndirectIncome, true) - SideValue(PLIndirectExpense, false);
        public string NettProfitOrLoss => NetResult >= 0 ? "Net Profit" : "Net Loss";

        /// <summary>
        /// The closing line and total of each block side. The balancing line stands on the side
        /// that is short (gross profit on the direct expense side, gross loss on the direct income
        /// side, and so for the net result); its value is the result's size (the balance sheet
        /// negates the net result's footers).
        /// </summary>
        public string PLDirectExpenseFooterText => GrossResult > 0 ? "Gross Profit c/o" : "";
        public double PLDirectExpenseFooterValue => GrossResult > 0 ? GrossResult : 0;
        public double PLDirectExpenseFooterTotal => SideValue(PLDirectExpense, false) + PLDirectExpenseFooterValue;
        public string PLDirectIncomeFooterText => GrossResult < 0 ? "Gross Loss c/o" : "";
        public double PLDirectIncomeFooterValue => GrossResult < 0 ? -GrossResult : 0;
        public double PLDirectIncomeFooterTotal => SideValue(PLDirectIncome, true) + PLDirectIncomeFooterValue;
        public string PLIndirectExpenseFooterText => NetResult >= 0 ? "Net Profit" : "";
        public double PLIndirectExpenseFooterValue => NetResult > 0 ? NetResult : 0;
        public double PLIndirectExpenseFooterTotal => SideValue(PLIndirectExpense, false) + Math.Max(NetResult, 0);
        public string PLIndirectIncomeFooterText => NetResult < 0 ? "Net Loss" : "";
        public double PLIndirectIncomeFooterValue => NetResult < 0 ? -NetResult : 0;
        public double PLIndirectIncomeFooterTotal => SideValue(PLIndirectIncome, true) + Math.Max(-NetResult, 0);

        public IEnumerable<TBGroup> PLDirectExpenseGrouped => GroupRows(PLDirectExpense);
        public IEnumerable<TBGroup> PLDirectIncomeGrouped => GroupRows(PLDirectIncome);
        public IEnumerable<TBGroup> PLIndirectExpenseGrouped => GroupRows(PLIndirectExpense);
        public IEnumerable<TBGroup> PLIndirectIncomeGrouped => GroupRows(PLIndirectIncome);
        #endregion

        #region Balance sheet
        public List<TBSingle> BSAssets { get; set; } = new();
        public List<TBSingle> BSLiability { get; set; } = new();
        public string BSDifferenceText { get; private set; } = "";
        public IEnumerable<TBGroup> BSAssetsGrouped => GroupRows(BSAssets);
        public IEnumerable<TBGroup> BSLiabilityGrouped => GroupRows(BSLiability);
        /// <summary>Assets are debit balances, liabilities credit balances (their rows are already flipped).</summary>
        public double BSAssetsSum => BSAssets.Sum(x => x.balance);
        public double BSLiabilitySum => BSLiability.Sum(x => x.balance);
        #endregion

        #region Income and expenditure
        public List<TBSingle> IE_Income { get; set; } = new();
        public List<TBSingle> IE_Expenditure { get; set; } = new();
        public IEnumerable<TBGroup> IE_IncomeGrouped => GroupRows(IE_Income);
        public IEnumerable<TBGroup> IE_ExpenditureGrouped => GroupRows(IE_Expenditure);
        public double IncomeTotalValue => IE_Income.Sum(x => -x.balance);
        public double ExpenditureTotalValue => IE_Expenditure.Sum(x => x.balance);
        public bool IncomeIsGreater => IncomeTotalValue > ExpenditureTotalValue;
        public bool ExpenditureIsGreater => ExpenditureTotalValue > IncomeTotalValue;
        /// <summary>The excess of the larger side over the smaller.</summary>
        public double IE_ExcessValue => Math.Abs(IncomeTotalValue - ExpenditureTotalValue);
        #endregion

        #region Stock
        /// <summary>Per item: its movements (history) and totals, built by ArrangeStock.</summary>
        private List<StockSingle> _stockList = new();
        public List<StockSingle> TrialBalStockOpening { get; set; } = new();
        public List<StockSingle> TrialBalStockInBetween { get; set; } = new();
        public List<StockSingle> TrialBalStockClosing { get; set; } = new();
        /// <summary>Stock adjustment value of the period by kind (Shortage, Damage, Gain).</summary>
        public Dictionary<string, double> StockAdjustmentLines { get; } = new(StringComparer.Ordinal);
        /// <summary>Transfers between this outlet and another: date, value and direction.</summary>
        public List<(DateTime Date, double Value, bool Received)> InterOutletTransfers { get; } = new();
        /// <summary>The stock valuation of the last trial-balance load (null before one).</summary>
        public StockValuationResult StockValuation { get; private set; }
        private readonly List<GrnStockLine> _grnStockLines = new();
        #endregion

        /// <summary>Groups report rows by main group, in the order the groups first appear.</summary>
        private static IEnumerable<TBGroup> GroupRows(IEnumerable<TBSingle> rows)
            => rows.GroupBy(x => string.IsNullOrEmpty(x.MainGroup) ? x.MainGroupID : x.MainGroup)
                .Select(g => new TBGroup
                {
                    MainHead = g.First().MainHead,
                    MainGroupName = g.First().MainGroup,
                    MainGroupSub = g.First().MainSubGroup,
                    AccList = g.ToList(),
                    SumOpening = g.Sum(x => x.opening),
                    SumDebit = g.Sum(x => x.Debit),
                    SumCredit = g.Sum(x => x.Credit),
                });

        /// <summary>The account's name from the trial balance, else from the account list ("" when unknown).</summary>
        private string NameOfAccount(string accId)
        {
            if (string.IsNullOrEmpty(accId)) return "";
            if (_tbIndex.TryGetValue(accId, out var row) && !string.IsNullOrEmpty(row.Name)) return row.Name;
            return AccountsModel._allAccList.GetUsersListAccountById(accId)?.Name ?? "";
        }

        /// <summary>An account's opening that falls before the books start (a company opening balance).</summary>
        private static double CompanyOpening(AllAccounts acc) => acc?.OpeningAmt ?? 0;

        /// <summary>The stock location key of a location id ("" = main stock, else "LC_id").</summary>
        public static string LocKeyOf(string locId)
        {
            locId = (locId ?? "").Trim();
            if (locId.Length == 0 || locId == "0") return "";
            return locId.StartsWith("LC_", StringComparison.Ordinal) ? locId : "LC_" + locId;
        }

        /// <summary>The SQL expression giving the location key of a location-id column.</summary>
        private static string LocKeySql(string column)
            => $"(CASE WHEN COALESCE({column}, '') IN ('', '0') THEN '' WHEN {column} LIKE 'LC\\_%' THEN {column} ELSE CONCAT('LC_', {column}) END)";

        /// <summary>Reads a cost/tax figure stored as text; 0 when blank or not a number.</summary>
        private static double ParseCost(string text) => ZendeRixHelper.ToDouble(text ?? "");
        private static double ParseTax(string text) => ZendeRixHelper.ToDouble((text ?? "").Replace("%", ""));

        /// <summary>
        /// The ids of the company's own stock locations (not central-sync branches): a transfer to
        /// or from one of them moves stock inside the company books.
        /// </summary>
        private static HashSet<string> LocalTransferLocIds()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var l in PelbevanPref._locationList?.locations ?? new ObservableCollection<ItemsModel.LocationModel>())
                if (!string.IsNullOrEmpty(l.Id) && l.locationMore?.CentralSync != true) set.Add(l.Id);
            return set;
        }
    }
}
