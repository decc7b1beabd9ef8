using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using static ZendeRix.Models.ItemsModel;
using Customer = ZendeRix.Models.SalesModel.Customer;

namespace ZendeRix.cs
{
    /// <summary>
    /// The bill's customer: choosing and clearing it, its balance, dues, wallet and credit limit,
    /// and its loyalty points. Ledger balances are debit minus credit (LargeQueryModel), so a
    /// customer in credit has a negative balance.
    /// </summary>
    public partial class PelbeVanInvoiceHelper
    {
        private static int CurrencyDecimals => Math.Max(0, PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2);

        /// <summary>The wallet badge: the ledger balance seen from the customer (credit positive), rounded to the currency.</summary>
        public static double WalletBadgeOppositeLedger(double ledgerBalance)
        {
            double v = Math.Round(-ledgerBalance, CurrencyDecimals, MidpointRounding.AwayFromZero);
            return v == 0 ? 0 : v;
        }

        /// <summary>
        /// What the customer may pay from the wallet: the credit on the ledger, less the bills still
        /// open outside the ledger (unpaid pay-later bills), and never more than the money actually
        /// received as receipts. Never below zero.
        /// </summary>
        public static double ComputeSpendableWallet(double accountBalance, double outstandingDue, double receiptCredit = double.PositiveInfinity)
        {
            double credit = -accountBalance - Math.Max(0, outstandingDue);
            if (!double.IsInfinity(receiptCredit))
                credit = Math.Min(credit, Math.Max(0, receiptCredit));
            return Math.Max(0, Math.Round(credit, CurrencyDecimals, MidpointRounding.AwayFromZero));
        }

        /// <summary>A supplier's wallet: what was paid to the supplier beyond the purchases (a debit balance). Never below zero.</summary>
        public static double ComputeSpendableSupplierWallet(double ledgerBalance)
            => Math.Max(0, Math.Round(ledgerBalance, CurrencyDecimals, MidpointRounding.AwayFromZero));

        /// <summary>
        /// The wallet amount a save must check against the spendable wallet: all of it for a new
        /// bill; for an edit only what goes beyond the wallet the bill already used.
        /// </summary>
        public static double IncrementalWalletForValidation(double walletOnBill, double loadedWalletOnInvoice, bool isEdit)
            => Math.Max(0, isEdit ? walletOnBill - Math.Max(0, loadedWalletOnInvoice) : walletOnBill);

        /// <summary>The customer's unpaid pay-later bills (BillStatus 'unpaid') still open in sales_items.</summary>
        public static async Task<double> GetCustomerOutstandingDueAsync(string customerId)
        {
            if (string.IsNullOrWhiteSpace(customerId) || customerId == "0") return 0;
            string v = await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` WHERE `Cosid` = @c AND `BillStatus` = 'unpaid';",
                new Dictionary<string, object?> { ["@c"] = customerId });
            return Math.Round(ZendeRixHelper.ToDouble(v), CurrencyDecimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>The finance receipts credited to the customer (acctransaction Type 'Receipt'), the money a wallet may spend.</summary>
        public static async Task<double> GetCustomerFinanceReceiptCreditSumAsync(string customerId)
        {
            if (string.IsNullOrWhiteSpace(customerId) || customerId == "0") return 0;
            string v = await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(SUM(`Amount`),0) FROM `acctransaction` WHERE `AccountCr` = @c AND `Type` = 'Receipt' AND `PelbevanRef` != 'Disable';",
                new Dictionary<string, object?> { ["@c"] = customerId });
            return ZendeRixHelper.ToDouble(v);
        }

        /// <summary>
        /// The customer's credit limit when the organisation limits credit: the customer's own
        /// limit (creditLimit in its details), else its group's, else the organisation's amount;
        /// 0 when credit is not limited.
        /// </summary>
        public static double ResolveCustomerCreditLimit(Customer cos)
        {
            var rules = PelbevanPref._orgRules;
            if (rules == null || !rules.customerCreditLimit || cos == null) return 0;

            try
            {
                if (!string.IsNullOrEmpty(cos.More) && cos.More.IsValidJson())
                {
                    var md = JObject.Parse(cos.More);
                    var own = md.SelectToken("creditLimit") ?? md.SelectToken("cusmores.creditLimit");
                    if (own != null && double.TryParse(own.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ownLimit) && ownLimit > 0)
                        return ownLimit;
                }
            }
            catch (Newtonsoft.Json.JsonException) { }

            if (!string.IsNullOrEmpty(cos.group))
            {
                var group = _priceGroupList?.GroupList?.FirstOrDefault(g => g.id == cos.group);
                double groupLimit = group?.moredetails?.creditLimit ?? 0;
                if (groupLimit > 0) return groupLimit;
            }
            return Math.Max(0, rules.customerCreditLimitAmount);
        }

        /// <summary>Puts a customer row on the bill: the customer, the payee of its payment and the customer flags.</summary>
        public static void ApplySelectedCustomerRow(InvoiceMainDatas _InvoiceDtx, Customer row)
        {
            if (_InvoiceDtx == null || row == null) return;
            var c = _InvoiceDtx.Customerx;
            c.cosid = row.cosid ?? "";
            c.cosname = row.cosname ?? "";
            c.CusMob = row.CusMob ?? "";
            c.CusAddress = row.CusAddress ?? "";
            c.GSTIN = row.GSTIN ?? "";
            c.group = row.group ?? "";
            c.type = string.IsNullOrEmpty(row.type) ? "Customer" : row.type;
            c.statecode = row.statecode ?? "";
            c.state = row.state ?? "";
            c.place = row.place ?? "";
            c.UID = row.UID ?? "";
            c.loyalityid = row.UID ?? ""; // the loyalty card generator assigns the card as the customer's UID
            c.mores = row.mores;
            _InvoiceDtx.invPay.Payee = c.cosid;
        }

        /// <summary>
        /// Reads the customer's ledger balance, open dues and receipt credit and sets the bill's
        /// balance, credit, wallet badge and spendable wallet from them.
        /// </summary>
        public static async Task ApplyCustomerFinancialsAsync(InvoiceMainDatas _InvoiceDtx, string customerId)
        {
            if (_InvoiceDtx == null || string.IsNullOrWhiteSpace(customerId)) return;
            var balTask = PelbeVanFinanceHelper.GetAccountBalance(customerId);
            var dueTask = GetCustomerOutstandingDueAsync(customerId);
            var rcpTask = GetCustomerFinanceReceiptCreditSumAsync(customerId);
            await Task.WhenAll(balTask, dueTask, rcpTask);

            double bal = balTask.Result;
            _InvoiceDtx.Customerx.Balance = bal;
            _InvoiceDtx.Customerx.DueAmount = dueTask.Result;
            double creditBase = bal - (_InvoiceDtx.Orderx?.AdvanceAmount ?? 0);
            _InvoiceDtx.ceditbb = creditBase;
            _InvoiceDtx.Customerx.Credit = -creditBase;
            _InvoiceDtx.invPay.spendableWallet = ComputeSpendableWallet(bal, dueTask.Result, rcpTask.Result);
            _InvoiceDtx.invPay.walletBalance = WalletBadgeOppositeLedger(bal);
            _InvoiceDtx.invPay.AccBalance = bal * -1d;
            if (_InvoiceDtx.invPay.XWallet && _InvoiceDtx.invPay.walletBalance < 0d)
                SetDefaultPaymentTMethod(_InvoiceDtx.invPay);
        }

        /// <summary>
        /// Selects a customer by id on the bill, read from the customer table (for customers not in
        /// the cached lists). An unknown id leaves the bill as it is.
        /// </summary>
        public static async Task SelectCustomer(InvoiceMainDatas _InvoiceDtx, string id)
        {
            if (_InvoiceDtx == null || string.IsNullOrWhiteSpace(id)) return;
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `Name`, `MobNo`, `address`, `GSTIN`, `group`, `statecode`, `state`, `place`, `UID`, COALESCE(`moredetails`,'') AS `md` " +
                "FROM `customer` WHERE `id` = @id LIMIT 1;",
                r => new Customer
                {
                    cosid = r.SafeStr("id"),
                    cosname = r.SafeStr("Name"),
                    CusMob = r.SafeStr("MobNo"),
                    CusAddress = r.SafeStr("address"),
                    GSTIN = r.SafeStr("GSTIN"),
                    group = r.SafeStr("group"),
                    statecode = r.SafeStr("statecode"),
                    state = r.SafeStr("state"),
                    place = r.SafeStr("place"),
                    UID = r.SafeStr("UID"),
                    type = "Customer",
                    More = r.SafeStr("md"),
                }, "", new Dictionary<string, object?> { ["@id"] = id });
            var row = rows?.FirstOrDefault();
            if (row == null) return;

            string oldGroup = _InvoiceDtx.Customerx.group ?? "";
            ApplySelectedCustomerRow(_InvoiceDtx, row);
            await ApplyCustomerFinancialsAsync(_InvoiceDtx, row.cosid);

            if (!_InvoiceDtx.editing)
            {
                if (SettingsModel._PelbevanSet.DCredit || row.mores?.cusmores?.creditCustomer == true)
                    _InvoiceDtx.invPay.XDue = true;
                if (oldGroup != (row.group ?? "") && _InvoiceDtx.Data.Any())
                {
                    await CustomerGroupPrice(_InvoiceDtx, _InvoiceDtx._InvoiceData, _InvoiceDtx.Customerx);
                    _InvoiceDtx.inputchenge();
                }
            }
            await LoadLoyalityPoints(_InvoiceDtx);
            _InvoiceDtx.UI.CustomerSearchShow = false;
            _InvoiceDtx.SearchItemFocus?.Invoke();
        }

        /// <summary>Takes the customer off the bill: no payee, no balances, wallet or points, and the default payment again.</summary>
        public static void ClearCustomer(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null) return;
            _InvoiceDtx.Customerx.Dispose();
            _InvoiceDtx.ceditbb = 0;
            _InvoiceDtx.invPay.Payee = "";
            _InvoiceDtx.invPay.spendableWallet = 0;
            _InvoiceDtx.invPay.walletBalance = 0;
            _InvoiceDtx.invPay.AccBalance = 0;
            _InvoiceDtx.invPay.XDue = false;
            _InvoiceDtx.invPay.XWallet = false;
            SetDefaultPaymentTMethod(_InvoiceDtx.invPay);
            _InvoiceDtx.inputchenge();
        }

        /// <summary>Starts the bill over with no customer (a customer the customer-add window left for the next bill is dropped too).</summary>
        public static void cusnew(InvoiceMainDatas _InvoiceDtx)
        {
            SettingsModel._PelbevanSet.lastcus = "";
            ClearCustomer(_InvoiceDtx);
            if (_InvoiceDtx != null)
            {
                _InvoiceDtx.CustomerSearch = "";
                _InvoiceDtx.UI.CustomerSearchShow = true;
            }
        }

        /// <summary>
        /// The customer's loyalty points (sum of customerpoint rows) and whether they may be
        /// redeemed (the reward-points rule is active).
        /// </summary>
        public static async Task LoadLoyalityPoints(InvoiceMainDatas _InvoiceDtx)
        {
            string id = _InvoiceDtx?.Customerx?.cosid ?? "";
            if (string.IsNullOrWhiteSpace(id))
            {
                if (_InvoiceDtx != null) _InvoiceDtx.Customerx.LoyaltyPoints = 0;
                return;
            }
            string points = await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(ROUND(SUM(`amount`)),0) FROM `customerpoint` WHERE `cusid` = @c;",
                new Dictionary<string, object?> { ["@c"] = id });
            // The customer may have changed while the points were read.
            if (_InvoiceDtx.Customerx.cosid != id) return;
            _InvoiceDtx.Customerx.LoyaltyPoints = ZendeRixHelper.ToDouble(points);
            _InvoiceDtx.Customerx.IsRedeem = PelbevanPref._SalesPoint?.isActive ?? false;
        }

        /// <summary>
        /// Stores a delivery address (and phone) for the customer in its details (cusmores.Addr);
        /// an address already stored is not added again. Returns whether it was written.
        /// </summary>
        public static async Task<bool> AddCustomerAddress(string customerId, string address, string phone)
        {
            if (string.IsNullOrWhiteSpace(customerId) || string.IsNullOrWhiteSpace(address)) return false;
            var p = new Dictionary<string, object?> { ["@id"] = customerId };
            string md = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`moredetails`,'') FROM `customer` WHERE `id` = @id LIMIT 1;", p);
            var json = md.IsValidJson() ? JObject.Parse(md) : new JObject();
            var cus = json["cusmores"] as JObject ?? new JObject();
            var addr = cus["Addr"] as JArray ?? new JArray();
            // Entries are ShipingDetails (street, mob ...).
            if (addr.Any(a => string.Equals((string?)a["street"], address.Trim(), StringComparison.OrdinalIgnoreCase)))
                return true;
            addr.Add(JObject.FromObject(new ShipingDetails { street = address.Trim(), mob = phone ?? "" }));
            cus["Addr"] = addr;
            json["cusmores"] = cus;
            p["@md"] = json.ToString(Newtonsoft.Json.Formatting.None);
            return await PelbeVanDb.MySQLWorkAsync("UPDATE `customer` SET `moredetails` = @md WHERE `id` = @id;", p);
        }

        /// <summary>After a customer is saved from the bill, the card shows it again from the database.</summary>
        public static async Task RefreshCustomerCardAfterSave(InvoiceMainDatas _InvoiceDtx, string customerId)
        {
            if (_InvoiceDtx == null || string.IsNullOrWhiteSpace(customerId)) return;
            await CrmStatic._customerList.LoadCustomer();
            await SelectCustomer(_InvoiceDtx, customerId);
        }

        /// <summary>
        /// Reloads the customer lists the bill's customer search and selection read (the customer
        /// list, and the active customers with every account), e.g. after a customer was added.
        /// </summary>
        public static async Task LoadAllCustomer()
        {
            await CrmStatic._customerList.LoadCustomer();
            await AccountsModel._allAccList.LoadAllAccounts();
        }
    }
}
