/*
 * Shows a customer's loyalty points and redeems part of them for cash. The constructor starts
 * loading the reward-point settings and the customer's point total into Salespoint, and does not
 * wait for the load to finish. RedeemClicks asks for confirmation and checks the input against the
 * total and the minimum. It then writes an accounting row and a negative point row in one batch,
 * applies the same amount to the cached account balances, runs the optional refresh callback and
 * closes through CloseFn.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ZendeRix.VM.Crm
{
    public class CusRedeemVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private readonly string _customerLedgerId;
        private readonly Func<Task>? _refreshCustomerBalancesAsync;
        public CusRedeemVM(string id, Func<Task>? refreshCustomerBalancesAsync = null)
        {
            // A null or whitespace id becomes an empty string, which RedeemClicks later refuses.
            _customerLedgerId = string.IsNullOrWhiteSpace(id) ? "" : id.Trim();
            _refreshCustomerBalancesAsync = refreshCustomerBalancesAsync;
            // The load runs in the background, so Salespoint can still hold defaults when the view
            // first binds, and it is replaced when the settings arrive.
            LoadRewardData(_customerLedgerId);
        }

        private SalesPoint _salespoint;
        /// <summary>
        /// The getter creates an empty SalesPoint on first read, so bindings never see null. The
        /// setter notifies only when a different instance is assigned.
        /// </summary>
        public SalesPoint Salespoint { get { return _salespoint ??= new SalesPoint(); } set { if (_salespoint == value) return; _salespoint = value; OnPropertyChanged(); } }

        private async Task LoadRewardData(string id)
        {
            var data = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'RewardPoints'; ");
            if (ZendeRixHelper.IsValidJson(data))
            {
                // The whole Salespoint is replaced by the settings row. If that text is not valid
                // JSON, the existing instance is kept.
                Salespoint = JsonConvert.DeserializeObject<SalesPoint>(data) ?? new SalesPoint();
            }
            var point = await PelbeVanDb.MySQLStringAsync("SELECT round(sum(`amount`)) as 'point' FROM `customerpoint` where `cusid`= '" + PelbeVanDb.MEs(id) + "';");
            // The query sums and rounds the point amounts. The total is set after the settings
            // replacement so that replacement cannot overwrite it.
            Salespoint.Totalpoint = ZendeRixHelper.ToDouble(point);
            Salespoint.Cosid = ZendeRixHelper.ConvertToInt(id);
        }

        [JsonIgnore]
        public IAsyncCommand RedeemBtn { get { return new RelayCommandAsync(RedeemClicks); } }

        [JsonIgnore]
        public ICommand CloseWindow { get { return new RelayCommand(OnCloseWindowClicks); } }
        private void OnCloseWindowClicks(object obj)
        {
            CloseFn?.Invoke();
        }
        [JsonIgnore]
        public System.Action CloseFn { get; set; }

        private async Task RedeemClicks(object obj)
        {
            // Confirm Please.
            var res = await MessageBox2.GetService().ShowMD("Are you sure want Redeem Point?", "Confirm Redeem", MessageBoxButton.YesNo);
            if (res != MessageBoxResult.Yes) return;

            try
            {
                // Both values are read from Salespoint at click time, as the view has left them.
                double val = Salespoint.RedeemPointsInput;
                double rd_cash = Salespoint.Redeemcash;
                // The checks run in order: points must be positive, at most the total, at least
                // MinRedeem, and the cash must be positive. For example, with a total of 120 and a
                // minimum of 50, an input of 60 passes and 130 fails the second check.
                if (val <= 0) { MessageBox2.GetService().ShowE("Please enter Redeem Point"); return; }
                if (val > Salespoint.Totalpoint) { MessageBox2.GetService().Alert("You have only " + Salespoint.Totalpoint + " Points", "", MessageType.Notification); return; }
                if (Salespoint.MinRedeem > val) { MessageBox2.GetService().Alert("You Must have Min Redeem Point " + Salespoint.MinRedeem, "", MessageType.Notification); return; }
                if (rd_cash <= 0) { MessageBox2.GetService().ShowE("Please enter Redeem Point"); return; }
                if (string.IsNullOrWhiteSpace(_customerLedgerId))
                {
                    MessageBox2.GetService().Alert("No customer selected for redeem.", "", Constants.MessageType.Notification);
                    return;
                }

                string cusEsc = PelbeVanDb.MEs(_customerLedgerId);
                string q = " INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES " +
                            "('-7','" + cusEsc + "', '" + rd_cash + "',current_date(),'','','Loyalty Point','','{}',''); ";
                // The point row stores the negated input, for example 60 becomes -60, so the SUM
                // in LoadRewardData drops by the redeemed points.
                string p = " INSERT INTO `customerpoint` (`biller`, `amount`, `cusid`, `date`, `giftcardno`, `id`, `narration`) VALUES (" + PelbevanPref._runtime.LoginData.userId + ", '" + (val * -1) + "'," +
                                "'" + cusEsc + "', current_date(), '', '', 'Redeem Point'); ";
                // Both inserts go in one call. On a false result the method returns before any
                // balance update, and the window stays open.
                if (!await PelbeVanDb.MySQLWorkAsync(q + p, "Successfully Redeem Point!")) return;

                // Passes the same two accounts and the same cash amount as the inserted
                // acctransaction row.
                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineDeltasAsync(
                    new[] { (_customerLedgerId, "-7", rd_cash) },
                    1,
                    "",
                    "");
                if (_refreshCustomerBalancesAsync != null)
                    await _refreshCustomerBalancesAsync();

                // The window closes only after the write and the balance updates have finished.
                CloseFn?.Invoke();
            }
            catch (Exception ex) { await MessageBox2.GetService().ShowMD(ex.Message); }
        }
    }
}
