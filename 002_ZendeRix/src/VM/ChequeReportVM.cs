/*
 * Backs a cheque report screen. SearchClick loads cheque transactions dated within FromDate to
 * ToDate into ChequeReportList. ChequeReportMainList then narrows that list by type, bank, cost
 * centre and status for display. Setting Type picks the Head1 and Head2 labels, which the query
 * also uses as column aliases and to decide which joined account name becomes Bank and which
 * becomes Beneficiary. Account and cost-centre pick lists load from the constructor and are
 * announced once ready, and the print and Excel commands hand the whole view model to the report
 * service.
 */
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using System.Data;
using System.Windows.Input;
using System.Collections.Generic;
using System.Globalization;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM;

public partial class ChequeReportVM : ObservableObject
{
    public ObservableCollection<SingleChequeModel> ChequeReportList { get; set; } = new();

    /// <summary>
    /// LoadAllAccounts is started without being awaited, so the constructor returns before the
    /// accounts are available.
    /// </summary>
    public ChequeReportVM()
    {
        PelbevanPref._CostCentreList?.LoadCostCentre();
        LoadAllAccounts();
    }

    /// <summary>
    /// Raising change for both lists after the await makes bound pickers read them again once the
    /// accounts have loaded.
    /// </summary>
    private async void LoadAllAccounts()
    {
        await AccountsModel._allAccList.LoadAllAccounts();
        OnPropertyChanged(nameof(SelectedAccounts));
        OnPropertyChanged(nameof(CostCentreList));
    }

    /// <summary>
    /// Each read builds a new sequence with an "All" entry and an empty id in front of the loaded
    /// cost centres; ChequeReportMainList treats the exact text "All" in CostCenter as no filter.
    /// </summary>
    public IEnumerable<Costcentre> CostCentreList => new List<Costcentre> { new() { CostCent = "All", id = "" } }.Concat(PelbevanPref._CostCentreList.Data);

    [ObservableProperty]
    private bool _cosVis = PelbevanPref._orgRules.costCenter == true ? true : false;

    [ObservableProperty]
    private int _bankIndex;

    [ObservableProperty]
    private int _costIndex;

    [ObservableProperty]
    private string _costCenter = string.Empty;

    [ObservableProperty]
    private DateTime _fromDate = ZendeRixHelper.GetReportStartDate(DateTime.Now);

    [ObservableProperty]
    private DateTime _toDate = DateTime.Now;

    [ObservableProperty]
    private string _chequeBank = string.Empty;

    private string _type = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string _accountFrom = string.Empty;

    [ObservableProperty]
    private string _head1 = string.Empty;

    [ObservableProperty]
    private string _head2 = string.Empty;

    /// <summary>
    /// A new value sets the headings using a case-insensitive match: "pay" gives Bank and
    /// Beneficiary, and "recieve" gives Payee and Bank. Any other value keeps the previous
    /// headings, which SearchClick uses as SQL column aliases.
    /// </summary>
    public string Type
    {
        get => _type;
        set
        {
            if (_type != value)
            {
                _type = value;
                OnPropertyChanged(nameof(Type));

                if(value.ToLower() == "pay")
                {
                    Head1 = "Bank";
                    Head2 = "Beneficiary";
                }

                else if (value.ToLower() == "recieve")
                {
                    Head1 = "Payee";
                    Head2 = "Bank";
                }

                OnPropertyChanged(nameof(Head1));
                OnPropertyChanged(nameof(Head2));

            }
        }
    }

    /// <summary>
    /// Each get returns a new command that passes this view model, including its filters and loaded
    /// rows, to the report service for printing.
    /// </summary>
    public ICommand ChequeReportPrint
    {
        get
        {
            return new RelayCommand(delegate (object _)
            {
                PelbeVanReportsHelper2.GetService().ChequeReport(this, ReportOutputExtension.print);
            });
        }
    }

    /// <summary>
    /// Works like ChequeReportPrint but requests Excel output.
    /// </summary>
    public ICommand ChequeReportExcel
    {
        get
        {
            return new RelayCommand(delegate(object _)
            {
				PelbeVanReportsHelper2.GetService().ChequeReport(this, ReportOutputExtension.excel);
			});
        }
    }

    /// <summary>
    /// Returns an "All" placeholder, then only the accounts whose SubGroupID is "21". If the
    /// account list has not loaded yet, only the placeholder is returned.
    /// </summary>
    public IEnumerable<AllAccounts> SelectedAccounts
    {
        get
        {
            var list = new List<AllAccounts>();
            var x = new AllAccounts { Name = "All" };
            list.Add(x);
            return list.Concat(AccountsModel._allAccList?._usersList?.Where(x=> x.SubGroupID == "21").ToList() ?? new());
        }
    }

    [JsonIgnore]
    public ICommand SearchBtn => new RelayCommand(SearchClick);
    [JsonIgnore] 
    public ICommand DeleteBtn => new RelayCommand<DataRowView>(DeleteClick);

    /// <summary>
    /// Sums every loaded row, not only those that pass the ChequeReportMainList filters, and gives
    /// 0 when the list is empty.
    /// </summary>
    public double TotalAmount => ChequeReportList.Sum(x=>x.Amount);
    public void AddChequeReport(SingleChequeModel cheque)
    {
        ChequeReportList.Add(cheque);
        OnPropertyChanged("ChequeReportList");
    }

    /// <summary>
    /// The filters are chained lazily over ChequeReportList and run again on each enumeration. For
    /// example, Type "Pay" with Status "Cleared" keeps Payment rows whose CheqStatus reads
    /// "cleared" in any case. The status filter is skipped only for lower-case "all".
    /// </summary>
    public IEnumerable<SingleChequeModel> ChequeReportMainList
    {
        get
        {
            
            IEnumerable<SingleChequeModel> list2 = ChequeReportList;

            if(Type.ToLower() == "pay")
            list2 = list2.Where(x => x.Type == "Payment");

            if (Type.ToLower() == "recieve")
                list2 = list2.Where(x => x.Type == "Receipt");

            // This compares against each row's Bank, which the search reads from the bank column.
            if (!string.IsNullOrEmpty(ChequeBank) && ChequeBank.ToLower() != "all")
                list2 = list2.Where(x => x.Bank == ChequeBank);

            if (CostCenter != null && CostCenter.ToString() != "All") 
                list2 = list2.Where(x => x.AccMoredetails.centres == CostCenter.ToString());

            if (Status != null && Status.ToString() != "all") 
                list2 = list2.Where(x => x.AccMoredetails.CheqStatus.ToLower() == Status.ToLower().ToString());

            return list2;
        }
    }

    /// <summary>
    /// A null row or a "No" answer leaves the data untouched, and an exception from the delete is
    /// shown in a message box.
    /// </summary>
    private async void DeleteClick(DataRowView obj)
    {
        if(obj==null) 
            return;

        var result = await MessageBox2.GetService().ShowMD("Are you sure want delete this?","Confirm Deletion", MessageBoxButton.YesNo);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                var id = obj.Row["id"].ToString();
                PelbeVanDb.MySQLWork("Delete From `cheque_managemrnt` where `id` = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(id ?? string.Empty) + "' ;", "Deleted");
                // SearchClick is not awaited, so this method returns before the reload finishes.
                SearchClick(null);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message);
            }
        }
    }

    private async void SearchClick(object? obj)
    {
        // c is the debit account and d is the credit account, aliased with the current Head1 and
        // Head2 text. BETWEEN includes both date ends, and only the date part of FromDate and
        // ToDate is used. Days counts from the cheque date to today, so a cheque dated 5 days
        // ahead gives -5.
        var dtt = await PelbeVanDb.MySQLSelectAdaAsync($@"SELECT DATE_FORMAT(`date`,'%d-%m-%Y') AS 'EntryDate',DATE_FORMAT(`chqdate`,'%d-%m-%Y') AS 'ChequeDate',`ref` AS 'Refference',`Particular` AS 'Narration', `Type`,
               CONCAT(`perfix`,`entryno`) AS 'SincAID', c.`Name` AS '{Head1}',d.`Name` AS '{Head2}', `Amount`, DATEDIFF(CURDATE(), `chqdate`) AS 'Days', moredetails FROM acctransaction a
               LEFT OUTER JOIN ({Msql.AllAccounts(true)}) c ON `AccountDr`= c.`id` LEFT OUTER JOIN ({Msql.AllAccounts(true)}) d ON `AccountCr`= d.`id`
               WHERE `ccc`= 'Cheque' AND `Amount`!=0 AND (`date` between '{FromDate.ToString("yyyy-MM-dd")}' and '{ToDate.ToString("yyyy-MM-dd")}' ) ORDER BY `chqdate` ASC");
        // Clearing before the empty check drops the old rows even when the query returns nothing.
        ChequeReportList.Clear();
        if (dtt == null || dtt?.Rows.Count == 0)
            return;

        foreach (DataRow dr in dtt.Rows)
        {
            // With the Pay headings, Bank is the debit account and Beneficiary is the credit
            // account. With Payee and Bank, Bank is read from the credit account and Beneficiary
            // from Payee. A null Amount or Days becomes 0, and moredetails that fails the JSON
            // check gives an empty AccTransMoreDetails.
            var c2 = new SingleChequeModel
            {
                EntryDate = dr["EntryDate"] != DBNull.Value ? DateTime.ParseExact(dr["EntryDate"].ToString() ?? string.Empty, "dd-MM-yyyy", CultureInfo.InvariantCulture) : null,
                ChequeDate = dr["ChequeDate"] != DBNull.Value ? DateTime.ParseExact(dr["ChequeDate"].ToString() ?? string.Empty, "dd-MM-yyyy", CultureInfo.InvariantCulture) : null,
                Reference = dr["Refference"].ToString() ?? string.Empty,
                Narration = dr["Narration"].ToString() ?? string.Empty,
                SincAID = dr["SincAID"].ToString() ?? string.Empty,
                Bank = Head1.ToLower() == "bank" ? dr[Head1].ToString() ?? string.Empty : dr[Head2].ToString() ?? string.Empty,
                Beneficiary = Head1.ToLower() == "bank" ? dr[Head2].ToString() ?? string.Empty : dr[Head1].ToString() ?? string.Empty,
                Amount = dr["Amount"] == DBNull.Value ? 0 : Convert.ToDouble(dr["Amount"]),
                Days = dr["Days"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Days"]),
                Type = dr["Type"].ToString() ?? string.Empty,
                AccountFrom = AccountFrom,
                AccMoredetails = ZendeRixHelper.IsValidJson(dr["moredetails"].ToString() ?? "{}") ? JsonConvert.DeserializeObject<AccTransMoreDetails>(dr["moredetails"].ToString() ?? "{}") : new AccTransMoreDetails()
            };

            AddChequeReport(c2);
        }

        // Rows arrive one at a time through AddChequeReport, and the filtered view and total are
        // announced once after the loop.
        OnPropertyChanged(nameof(ChequeReportMainList));
        OnPropertyChanged(nameof(TotalAmount));
    }
}
