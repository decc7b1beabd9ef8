/*
 * Lists cheque transactions for a date range, voucher type and cheque status, and records cheque
 * status changes. SearchClick builds one MySQL query and streams its rows into Acctransactions,
 * which backs Total. ComboStatusClick reloads a row's stored details, appends a history entry,
 * sets the new status and writes it back. When the status really changes, it first reverses the
 * line's balance effect under the old status and then applies it under the new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel ;
using Newtonsoft.Json;
using System.Data;
using MySqlConnector;
using System.Data.Common;
using CommunityToolkit.Mvvm.Messaging;
using ZendeRix.Models.Sealed;
using ZendeRix.Constants;
using System.Windows.Input;
namespace ZendeRix.VM.Finance
{
    public partial class ChequeManagementVM : ObservableObject
    {
        /// <summary>
        /// Backing store for Acctransactions, created on first read so the getter never returns
        /// null.
        /// </summary>
        ObservableCollection<AcctransactionModel> _acctransactionss;
        /// <summary>
        /// Shared scratch model: ComboStatusClick loads the stored details into it before editing
        /// and saving them.
        /// </summary>
        AcctransactionModel _accmodel;

        [ObservableProperty]
        private int _statusIndex;
        [ObservableProperty]
        private string _typeCombo = string.Empty;
        [ObservableProperty]
        private DateTime _fromDate = ZendeRixHelper.GetReportStartDate(DateTime.Today);
        [ObservableProperty]
        private DateTime _toDate = DateTime.Today;
        [ObservableProperty]
        private string _checkStatus = string.Empty;

            public ChequeManagementVM()
        {
            TypeCombo = "Receivable";
            // Assigned through the field, so no change notification is raised during construction;
            // "All" means no status filter in SearchClick.
            _checkStatus = "All";
        }
        public ObservableCollection<AcctransactionModel> Acctransactions
            {
            get { return _acctransactionss ??= new ObservableCollection<AcctransactionModel>(); }
            set { _acctransactionss = value; }
            }
        public AcctransactionModel accmodel
            {
            get { return _accmodel ?? (_accmodel = new AcctransactionModel()); }
            set { if (_accmodel == value) return; _accmodel = value; OnPropertyChanged("accmodel"); }
            }
            /// <summary>
            /// Builds a new list on every read: the text "All" first, then each ChequeStatus enum
            /// value.
            /// </summary>
            public List<object> ChequeStatusList
            {
                get
                {
                    var items = new List<object>();
                    items.Add("All");
                    foreach (var status in Enum.GetValues(typeof(ChequeStatus)))
                        items.Add(status);
                    return items;
                }
            }
            /// <summary>
            /// Recomputed on each read; AddAcctransactions and SearchClick raise its change
            /// notification by hand because the collection does not.
            /// </summary>
            public double Total
            {
                get { return Acctransactions.Sum(x => x.Amount); }
            }
            private void AddAcctransactions(AcctransactionModel AM)
            {
                 // Stores a copy, so later edits to the passed model do not reach rows already
                 // listed.
                 Acctransactions.Add(AM.ShallowCopy());
                OnPropertyChanged("Acctransactions");
                OnPropertyChanged("Total");
            }
            #region Command
            [JsonIgnore]
            public IAsyncCommand SearchBtn
            {
                get
                {
                    return new RelayCommandAsync(SearchClick);
                }
            }
            [JsonIgnore]
        public ICommand ComboStatus
        {
            get
            {
                return new RelayCommand<AcctransactionModel>(ComboStatusClick);
            }
        }
        /// <summary>
        /// The new status is read from the row's own moredetails, which the status combo has
        /// already changed; everything else comes from the database row with the same id.
        /// </summary>
        private async void ComboStatusClick(AcctransactionModel obj)
        {
            if (obj != null)
            {
                string ID = obj.id.ToString();
                string status = obj.moredetails.CheqStatus.ToString();

                string combo1 = "select * from `acctransaction` where `id`='" + MySqlHelper.EscapeString(ID) + "'";
                await foreach (var r in PelbeVanDb.MySQLStreamAsync(combo1, r => new Acctransaction
                {
                    Moredetails = ZendeRixHelper.TryDeserialize<AccTransMoreDetails>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails"))
                }, ""))
                {
                    // Only edits when the stored moredetails deserialized and still serializes to
                    // valid JSON; otherwise nothing is updated and no message is shown.
                    if (r.Moredetails != null && ZendeRixHelper.IsValidJson(r.Moredetails.ToString()))
                    {
                        // Starts from the stored details rather than the row's in-memory copy, so
                        // the history already saved in the database is kept and extended.
                        accmodel.moredetails = r.Moredetails;
                        string previousStatus = accmodel.moredetails.CheqStatus ?? "";
                        // A history entry is appended even when the status is unchanged;
                        // changedate is today at midnight, because the time is cut off by
                        // formatting and reparsing.
                        accmodel.moredetails.CheqStatusList.Add(new statusHistory()
                        {
                            CheqStatus = status,
                            user = accmodel.moredetails.user,
                            changedate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")),
                        });
                        accmodel.moredetails.CheqStatus = status;

                        // The comparison ignores case, so changing "pending" to "Pending" saves
                        // the status but moves no balances.
                        if (!string.Equals(previousStatus, status, StringComparison.OrdinalIgnoreCase))
                        {
                            IReadOnlyList<PelbeVanAccountBalanceHelper.AccTranLineMeta> lines =
                                await PelbeVanAccountBalanceHelper.FetchAcctransactionLineByIdAsync(ID);

                            // If no line metadata is found, balances stay as they are but the new
                            // status is still saved below.
                            if (lines.Count > 0)
                            {
                                var original = lines[0];
                                // Same line data as stored but tagged with the old status; sign -1
                                // removes its earlier effect. For example, going from Pending to
                                // Cleared first takes the amount out as Pending.
                                var negativeOld = new PelbeVanAccountBalanceHelper.AccTranLineMeta(
                                    original.AccountDr,
                                    original.AccountCr,
                                    original.Amount,
                                    original.RowDate,
                                    original.ChqDate,
                                    original.Ccc,
                                    previousStatus);
                                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(
                                    new[] { negativeOld },
                                    -1);

                                // Then the same amount is applied again with sign +1 under the new
                                // status, so the net change reflects only the status switch.
                                var positiveNew = new PelbeVanAccountBalanceHelper.AccTranLineMeta(
                                    original.AccountDr,
                                    original.AccountCr,
                                    original.Amount,
                                    original.RowDate,
                                    original.ChqDate,
                                    original.Ccc,
                                    status);
                                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(
                                    new[] { positiveNew },
                                    1);
                            }
                        }

                        // The details are saved after the balance deltas, so if a balance call
                        // throws, the status stays as it was in the database.
                        string combo = JsonConvert.SerializeObject(accmodel.moredetails, ZendeRixHelper.JsonSettings);
                        await PelbeVanDb.MySQLWorkAsync("update acctransaction set `moredetails` =  '" + MySqlHelper.EscapeString(combo) + "' where id='" + MySqlHelper.EscapeString(ID) + "'");
                        MessageBox2.GetService()!.ShowI("Cheque Status Successfully Updated", "", 2);
                    }
                }
            }
        }

        #endregion

        private async Task SearchClick(object obj)
        {
            // Clears at once and refreshes Total, so the view shows an empty list and zero while
            // rows stream in.
            Acctransactions.Clear();
            OnPropertyChanged("Total");
            string vars = "coalesce(a.AccountName,'Error Id')";
            string vars2 = "coalesce(b.AccountName,'Cash')";
            // Default is Payment: the credit account (a) is "From" and the debit account (b) is
            // "To". Contra keeps these columns and changes only the type.
            string vars3 = "and (c.`Type`='Payment')";
            // Receivable (either spelling) swaps the two name columns and switches to Receipt
            // vouchers.
            if (TypeCombo == "Recievable" || TypeCombo == "Receivable") { vars = "coalesce(b.AccountName,'Cash')"; vars2 = "coalesce(a.AccountName,'Error Id')"; vars3 = "and c.`Type`='Receipt'"; }
            if (TypeCombo == "Contra") { vars3 = "and c.`Type`='Contra'"; }
            // The lower bound is inclusive and the upper bound exclusive, so a cheque dated
            // exactly on ToDate is not listed.
            string varscheq = " (chqdate >= '"
                 + FromDate.ToString("yyyy-MM-dd")
                 + "' and chqdate < '"
                 + ToDate.ToString("yyyy-MM-dd")
                 + "')";
            string StatusFilter="";
            if (CheckStatus != "All")
            {
                // Rows whose moredetails is not valid JSON yield null here, so they never match a
                // specific status; they only appear under "All".
                StatusFilter = " and (case when json_valid(moredetails)then moredetails->> '$.CheqStatus' else null end) = '" + MySqlHelper.EscapeString(CheckStatus ?? "") + "'";
            }
            // One id-to-name lookup built from accounts, customers, staff and suppliers; it is
            // joined twice, on AccountCr and on AccountDr.
            string varIdName = "select * from (SELECT `id`,`AccountName` FROM accounts union all SELECT `id`,`Name` FROM customer  union all SELECT `id`,CONCAT(`fname_staff`, ' ', `lname_staff`) AS 'Name' FROM staff_register union all SELECT `SupplierId`,  `Supplier` FROM supplier) ";
            // vars3 starts with "and" and is appended last, after the optional status filter.
            string combo = "Select c.`id`," + vars + " as 'FromAccountname',`entryno` as 'VoucherNO','AC',`date` as 'date',  `ref`,`Particular` as 'Narration',`chqdate`,Reference,ccc ," + vars2 + " as 'ToAccountname' ,`Amount`,`moredetails` from   `acctransaction` c left outer JOIN (" + varIdName + " ss) a ON c.AccountCr=a.id left  outer JOIN (" + varIdName + " xx) b  ON c.AccountDr=b.id where `ccc` ='Cheque' and  " + varscheq + StatusFilter + vars3 + " ";
            // A local that hides the accmodel property; it is reused for every row.
            AcctransactionModel accmodel = new AcctransactionModel();
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(combo, r => new ChequeTransactionModel
            {
                Id = r.GetString("id"),
                Amount = r.GetDouble("Amount"),
                Date = r.GetDateTime("Date"),
                VoucherNo = r.GetString("VoucherNO"),
                Narration = r.GetString("Narration"),
                Ref = r.GetString("ref"),
                Reference = r.GetString("Reference"),
                FromAccountname = r.GetString("FromAccountname"),
                ToAccountname = r.GetString("ToAccountname"),
                ChqDate = r.GetDateTime("chqdate"),
                MoreDetails = ZendeRixHelper.TryDeserialize<AccTransMoreDetails>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new AccTransMoreDetails(),
                Ccc = r.GetString("ccc"),
            }, ""))
            {
                accmodel.id = r.Id??string.Empty;
                // Null database values fall back to 0, the current time or empty strings.
                accmodel.Amount = r.Amount ?? 0;
                accmodel.Date = r.Date ?? DateTime.Now;
                accmodel.entryno = r.VoucherNo ?? string.Empty;
                accmodel.Particular = r.Narration?.ToString() ?? "";
                accmodel.refnumber = r.Ref?.ToString() ?? "";
                accmodel.Reference = r.Reference?.ToString() ?? "";
                accmodel.FromAccountname = r.FromAccountname?.ToString() ?? "";
                accmodel.ToAccountname = r.ToAccountname?.ToString() ?? "";
                accmodel.chqdate = r.ChqDate;
                accmodel.moredetails = r.MoreDetails;
                accmodel.ccc = r.Ccc?.ToString() ?? "";
                // The reused local is copied before adding, so each listed row is its own object.
                AddAcctransactions(accmodel.ShallowCopy());
            }
        }

    }
}
