using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// A small dashboard card: today's figure of one kind (the card's type: "sales", "purchase",
    /// "expense", "receipt", "payment", "orders") with the number of bills behind it. Figures are
    /// kept per type for the session, so a card shown again does not query until a forced reload;
    /// ClearCache drops them (log out, database switch).
    /// </summary>
    public partial class UCDashCardSmallVM : ObservableObject
    {
        private static readonly ConcurrentDictionary<string, (double Amount, int Count, DateTime Day)> _cache = new();

        [ObservableProperty] public partial string CardType { get; set; } = "";
        [ObservableProperty] public partial string Title { get; set; } = "";
        [ObservableProperty] public partial double Amount { get; set; }
        [ObservableProperty] public partial int Count { get; set; }
        [ObservableProperty] public partial bool IsLoading { get; set; }

        public string AmountText => Amount.ToString("N" + PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

        partial void OnAmountChanged(double value) => OnPropertyChanged(nameof(AmountText));

        /// <summary>Forgets every card's figures.</summary>
        public static void ClearCache() => _cache.Clear();

        /// <summary>
        /// Shows the card of <paramref name="type"/>: from the session's figures when they are of
        /// today and no reload is asked (<paramref name="isInitialLoad"/> reads again), else from the database.
        /// </summary>
        public async Task SetCard(string type, bool isInitialLoad)
        {
            CardType = (type ?? "").Trim().ToLowerInvariant();
            Title = CardType switch
            {
                "sales" => "Today's Sales",
                "purchase" => "Today's Purchase",
                "expense" => "Today's Expense",
                "receipt" => "Today's Receipts",
                "payment" => "Today's Payments",
                "orders" => "Today's Orders",
                _ => CardType
            };
            if (!isInitialLoad && _cache.TryGetValue(CardType, out var c) && c.Day == DateTime.Today)
            {
                Amount = c.Amount;
                Count = c.Count;
                return;
            }

            string? sql = CardType switch
            {
                "sales" => "SELECT COALESCE(SUM(`GTotal`), 0), COUNT(DISTINCT `InvoiceNo`) FROM `sales_items` WHERE `Date` = @d AND COALESCE(`BillStatus`, '') != 'Disable'" + PelbeVanBranchScope.And("`outlet_id`"),
                "purchase" => "SELECT COALESCE(SUM(`TotalPrice`), 0), COUNT(DISTINCT `InvId`) FROM `inventory` WHERE DATE(`Date`) = @d AND `Ref` != 'Disable'" + PelbeVanBranchScope.And("`outlet_id`"),
                "expense" => "SELECT COALESCE(SUM(`Amount`), 0), COUNT(DISTINCT `expid`) FROM `expence` WHERE DATE(`Date`) = @d" + PelbeVanBranchScope.And("`outlet_id`"),
                "receipt" => "SELECT COALESCE(SUM(`Amount`), 0), COUNT(*) FROM `acctransaction` WHERE `Type` = 'Receipt' AND DATE(`date`) = @d AND COALESCE(`PelbevanRef`, '') <> 'Disable'" + PelbeVanBranchScope.And("`outlet_id`"),
                "payment" => "SELECT COALESCE(SUM(`Amount`), 0), COUNT(*) FROM `acctransaction` WHERE `Type` = 'Payment' AND DATE(`date`) = @d AND COALESCE(`PelbevanRef`, '') <> 'Disable'" + PelbeVanBranchScope.And("`outlet_id`"),
                "orders" => "SELECT COALESCE(SUM(`GTotal`), 0), COUNT(DISTINCT `InvoiceNo`) FROM `orders` WHERE `Date` = @d AND COALESCE(`BillStatus`, '') != 'Disable'" + PelbeVanBranchScope.And("`outlet_id`"),
                _ => null
            };
            if (sql == null) return;

            IsLoading = true;
            try
            {
                var rows = await PelbeVanDb.MySQLSelectTAsync(sql,
                    r => (Amount: ZendeRixHelper.ToDouble(r.GetValue(0)), Count: Convert.ToInt32(r.GetValue(1))),
                    parameters: new Dictionary<string, object?> { ["@d"] = DateTime.Today.ToString("yyyy-MM-dd") });
                var (amount, count) = rows?.FirstOrDefault() ?? (0, 0);
                Amount = Math.Round(amount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                Count = count;
                _cache[CardType] = (Amount, Count, DateTime.Today);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "Dashboard card");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
