/*
 * Builds a payment and receipt report for the chosen date range. PaymentReceiptSearch loads the
 * trial balance into PR, runs two MySQL queries and turns each result row into a ProfitOrLoss
 * entry in ReceiptCollection or PaymentCollection. The grouped properties then join those entries
 * with the group 3 accounts from PR.WholeTrialBal: an opening balance block heads the receipts and
 * a closing balance block ends the payments. The grouped and total properties are rebuilt on every
 * read, so the screen only updates when the search raises change notifications for them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.LargeQueryModel;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// View model for the payment and receipt screen. Every setter raises PropertyChanged by hand
    /// instead of using the toolkit generator.
    /// </summary>
    public class PaymentReceiptVM : INotifyPropertyChanged
    {
        #region |  Property Changed  |
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        #region |   Property    |
        /// <summary>
        /// Holds the trial balance, whose gid 3 accounts supply the opening and closing balance
        /// blocks. It must be loaded before the grouped properties are read.
        /// </summary>
        public LargeQueryModel PR { get; set; } = new LargeQueryModel();
        private DateTime _fromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        public DateTime fromDate
        {
            get => _fromDate;
            set
            {
                _fromDate = value;
                OnPropertyChanged(nameof(fromDate));
            }
        }
        private DateTime _toDate = DateTime.Today;
        public DateTime toDate
        {
            get => _toDate;
            set
            {
                _toDate = value;
                OnPropertyChanged(nameof(toDate));
            }
        }

        private bool _chkOpen = true;
        public bool chkOpen
        {
            get => _chkOpen;
            set
            {
                _chkOpen = value;
                OnPropertyChanged(nameof(chkOpen));
            }
        }

        /// <summary>
        /// Reloads only the trial balance in PR. It raises no change notifications and does not
        /// touch the receipt or payment collections.
        /// </summary>
        public async void SearchPaymentReceipt()
        {
            await PR.LoadTrialBalanceData(_fromDate, _toDate, false);
        }

        public ObservableCollection<ProfitOrLoss> ReceiptCollection { get; set; } = new ObservableCollection<ProfitOrLoss>();

        /// <summary>
        /// Groups receipt entries by their subGroup name for the concatenation in
        /// PR_ReceiptGrouped.
        /// </summary>
        public IEnumerable<IGrouping<string, ProfitOrLoss>> _tempReceiptCollectionIGrouped =>
        ReceiptCollection.GroupBy(x => x.Group);

        public void AddReceiptCollection(ProfitOrLoss ReceiptValue)
        {
        ReceiptCollection.Add(ReceiptValue);
        }

        public void ClearReceiptCollection()
        {
        ReceiptCollection.Clear();
        }

        public ObservableCollection<ProfitOrLoss> PaymentCollection { get; set; } = new ObservableCollection<ProfitOrLoss>();

        private IEnumerable<IGrouping<string, ProfitOrLoss>> _tempPaymentCollectionIGrouped =>
            PaymentCollection.GroupBy(x => x.Group);

        public void AddPaymentCollection(ProfitOrLoss PaymentValue)
        {
            PaymentCollection.Add(PaymentValue);
        }

        public void ClearPaymentCollection()
        {
            PaymentCollection.Clear();
        }

        /// <summary>
        /// Receipt side: one "Opening Balance" group of every gid 3 account with its opening,
        /// followed by one group per receipt subGroup whose amounts are carried as Debit. For
        /// example, receipts of 100 and 50 under "Sales" become one group with SumDebit 150.
        /// </summary>
        public IEnumerable<TBGroup> PR_ReceiptGrouped => PR.WholeTrialBal.Where(x => x.gid == 3).GroupBy(x => x.gid).
    Select(x => new TBGroup()
    {
        MainGroupSub = "Opening Balance",
        AccList = x.Select(y => new TBSingle()
        {
            AccID = y.AccID,
            Name = y.Name,
            opening = y.opening
        }).ToList(),
        SumOpening = x.Sum(y => y.opening),
    }).ToList().
    Concat(_tempReceiptCollectionIGrouped!.Select(x => new TBGroup()
    {
        MainGroupSub = x.Key,
        AccList = x.Select(y => new TBSingle()
        {
            AccID = y.ID,
            Name = y.Name,
            Debit = y.Amount,
        }).ToList(),
        SumDebit = x.Sum(y => y.Amount),
    }
    ).ToList());

        /// <summary>
        /// Payment side in the reverse order: one group per payment subGroup, then a "Closing
        /// Balance" group of the gid 3 accounts carrying opening, debit and credit so their closing
        /// position can be derived.
        /// </summary>
        public IEnumerable<TBGroup> PR_PaymentGrouped => _tempPaymentCollectionIGrouped!.Select(x => new TBGroup()
        {
            MainGroupSub = x.Key,
            AccList = x.Select(y => new TBSingle()
            {
                AccID = y.ID,
                Name = y.Name,
                Debit = y.Amount,
            }).ToList(),
            SumDebit = x.Sum(y => y.Amount),
        }
        ).ToList().Concat(PR.WholeTrialBal.Where(x => x.gid == 3).GroupBy(x => x.gid).
        Select(x => new TBGroup()
        {
            MainGroupSub = "Closing Balance",
            AccList = x.Select(y => new TBSingle()
            {
                AccID = y.AccID,
                Name = y.Name,
                opening = y.opening,
                Debit = y.Debit,
                Credit = y.Credit
            }).ToList(),
            SumOpening = x.Sum(y => y.opening),
            SumDebit = x.Sum(y => y.Debit),
            SumCredit = x.Sum(y => y.Credit)
        }).ToList());

        private string _SubHead = "";
        public string SubHead
        {
            get => _SubHead;
            set
            {
                _SubHead = value;
                OnPropertyChanged(nameof(SubHead));
            }
        }

        /// <summary>
        /// Sums SumBalance over every group, so the opening or closing block counts toward the
        /// total alongside the entries. Each read rebuilds the whole grouping.
        /// </summary>
        public double ReceiptTotal => PR_ReceiptGrouped.Sum(x => x.SumBalance);
        public double PaymentTotal => PR_PaymentGrouped.Sum(x => x.SumBalance);

        public async void PaymentReceiptSearch()
        {
            try
            {
                // Dates go into the SQL as yyyy-MM-dd text, and BETWEEN includes both end days.
                string _dateFrom = fromDate.ToString("yyyy-MM-dd");
                string _dateTo = toDate.ToString("yyyy-MM-dd");

                // Shows the busy indicator; it is cleared only at the end of the successful path.
                progressPayRec = true;
                await PR.LoadTrialBalanceData(_fromDate, _toDate, false);

                SubHead = "Payment & Receipt report from " + fromDate.ToString("dd/MM/yyyy") + " to " + toDate.ToString("dd/MM/yyyy");

                // Receipts: transaction lines debited to an account, plus invoices with no debit
                // account pooled as 'OTHER SALES RECEIPTS'. A row counts only when its credited
                // account (Bank) lies in group 3 and its date falls in range. Amounts are summed
                // per account id.
                dtReceipt =  await PelbeVanDb.MySQLSelectAda("SELECT * FROM (SELECT `subGroup` AS 'Group', COALESCE(x.`Name`,'UNKNOWN ACCOUNT RECEIPTS') AS 'Name', SUM(`Amount`)  AS 'Amount',x.`id` AS 'accID' FROM (\r\n" +
               "    SELECT `date`, DATE_FORMAT(`date`,'%d-%m-%Y') AS 'EntryDate',`ref` as 'reference',`Type`,`ccc`, `AccountCr` AS 'Bank', c.`id`, `SubGroupID`,`Particular`, CONCAT(`perfix`,`entryno`) AS 'SincAID', c.`Name`, `Amount` AS 'Amount' FROM acctransaction a \r\n" +
               "    LEFT OUTER JOIN (" + Msql.AllAccounts(true) + ") c ON `AccountDr`= c.`id` WHERE `Type` IN ('Receipt', 'Invoice', 'Order') AND `AccountDr` != '' AND `PelbevanRef` != 'Disable' OR ( `Type` = 'Purchase' AND `PelbevanRef` = 'PurchaseReturn')\r\n    UNION ALL \r\n" +
               "    SELECT `date`, DATE_FORMAT(`date`,'%d-%m-%Y') AS 'EntryDate',`ref` as 'reference',`Type`,`ccc`, `AccountCr` AS 'Bank', 'UNKNOWN' AS 'id', '1' AS 'SubGroupID', `Particular`, CONCAT(`perfix`,`entryno`) AS 'SincAID', 'OTHER SALES RECEIPTS' AS 'Name', `Amount` AS 'Amount' FROM acctransaction a WHERE `Type` ='Invoice' AND `AccountDr` = ''  AND `PelbevanRef` != 'Disable'\r\n    )x \r\n" +
               "    LEFT OUTER JOIN (" + Msql.AllAccounts(true) + ") p ON x.`Bank`= p.`id`\r\n    LEFT OUTER JOIN (SELECT `id` AS 'bankID', `Group`, `subGroup` FROM `accgroups`) y ON y.`bankID`=x.`SubGroupID` \r\n" +
               "WHERE (`date` BETWEEN '" + _dateFrom + "' AND '" + _dateTo + "') AND p.`GroupID` = 3   GROUP BY x.`id` ) x", true);

                // Clearing first keeps a repeated search from adding to the entries of the one
                // before.
                ClearReceiptCollection();
                foreach (DataRow row in dtReceipt.Rows)
                {
                    AddReceiptCollection(new ProfitOrLoss
                    {
                        Name = row["Name"].ToString()!,
                        ID = row["accID"].ToString()!,
                        Amount = ZendeRixHelper.ToDouble(row["Amount"].ToString()),
                        Group = row["Group"].ToString()!
                    });
                }


               // Payments: expense rows and Payment, Contra, Purchase and ReturnInvoice
               // transaction lines, each joined to its counter account. Rows whose counter account
               // is in group 3 are left out, and amounts are summed per account id.
               dtPayment =  await PelbeVanDb.MySQLSelectAda("SELECT * FROM (SELECT `subGroup` AS 'Group', COALESCE(`Name`,'UNKNOWN ACCOUNT PAYMENTS') AS 'Name', SUM(`Amount`) AS 'Amount',x.`id` AS 'accID' FROM (\r\n                SELECT * FROM(SELECT `Date`, DATE_FORMAT(`Date`,'%d-%m-%Y') AS 'EntryDate',`RefNo` as 'reference','Expense','', `account` AS 'Bank', c.`id` , `SubGroupID`, `GroupID`,\r\n" +
                  "                `PayeeRef`, CONCAT('EXP',`expid`) AS 'SincAID', c.`Name`,`Amount`  FROM expence a\r\n                LEFT OUTER JOIN(" + Msql.AllAccounts(true) + ") c ON `Payee`= c.`id` ) a\r\n" +
                  "                UNION ALL\r\n" +
                  "                SELECT * FROM(SELECT `date`, DATE_FORMAT(`date`,'%d-%m-%Y') AS 'EntryDate',`ref` as 'reference',`Type`,`ccc`, `AccountDr` AS 'Bank', c.`id` , `SubGroupID`, `GroupID`,\r\n" +
                  "                `Particular`, CONCAT(`perfix`,`entryno`) AS 'SincAID', c.`Name`, `Amount` FROM acctransaction a\r\n" +
                  "                LEFT OUTER JOIN(" + Msql.AllAccounts(true) + ") c ON `AccountCr`= c.`id` WHERE `Type` IN('Payment', 'Contra','Purchase', 'ReturnInvoice')  AND `PelbevanRef` != 'Disable'  ) b \r\n" +
                  "                )x  LEFT OUTER JOIN (SELECT `id` AS 'iid', `Group`, `subGroup` FROM `accgroups`) y ON y.`iid`=x.`SubGroupID`  WHERE (`date` BETWEEN '" + _dateFrom + "' AND '" + _dateTo + "')\r\n" +
                  "                AND x.`GroupID`!='3' GROUP BY `id` ) x", true);

                ClearPaymentCollection();
                foreach (DataRow row in dtPayment.Rows)
                {
                    AddPaymentCollection(new ProfitOrLoss
                    {
                        Name = row["Name"].ToString()!,
                        ID = row["accID"].ToString()!,
                        Amount = ZendeRixHelper.ToDouble(row["Amount"].ToString()),
                        Group = row["Group"].ToString()!
                    });
                }

                // The grouped and total properties have no backing fields, so these notifications
                // are what make the screen read them again.
                OnPropertyChanged(nameof(PR_ReceiptGrouped));
                OnPropertyChanged(nameof(PR_PaymentGrouped));
                OnPropertyChanged(nameof(ReceiptTotal));
                OnPropertyChanged(nameof(PaymentTotal));
                progressPayRec = false;
            }
            catch (Exception ex)
            {
                // Any failure in loading or querying is shown as a message instead of being thrown
                // from the async void method.
                await MessageBox2.GetService().ShowMD(ex.Message, "");
            }
        }

        private bool _progressPayRec;
        public bool progressPayRec
        {
            get => _progressPayRec;
            set
            {
                _progressPayRec = value;
                OnPropertyChanged(nameof(progressPayRec));
            }
        }

        /// <summary>
        /// Raw query results are kept public after each search, while the collections hold the
        /// converted entries.
        /// </summary>
        public DataTable dtReceipt { get; set; } = new();
        public DataTable dtPayment { get; set; } = new();

        #endregion
    }
}
