/*
 * Lists cheque transactions for a chosen range of cheque dates and exports them to a print table
 * or an Excel sheet. loadacctransaction builds a MySQL query from the type and status combo boxes
 * and the given dates. It fills the shared acclist collection with one model per row and sets the
 * total text from a sum over the same query. The PDF and Excel handlers read
 * acclist._acctransactions, so they export whatever the last search loaded.
 */
using LiveChartsCore.Geo;
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.FINANCE;

/// <summary>
/// Interaction logic for ChequeManagement.xaml
/// </summary>
public partial class ChequeManagement : UserControl
{
    /// <summary>
    /// Shared by the loader and both export handlers; it is cleared and refilled on each load
    /// rather than replaced.
    /// </summary>
    AccTransactionList acclist = new AccTransactionList();

    public ChequeManagement()
    {
        InitializeComponent();
        // Both pickers start at today, so a first search covers only the current day.
        dateFrom.SelectedDate = DateTime.Now;
        dateTo.SelectedDate = DateTime.Now;

        // The list object is the first binding source; loadacctransaction later rebinds to its
        // inner collection.
        this.DataContext = acclist;
    }


    /// <summary>
    /// Dates are expected as yyyy-MM-dd strings, and an empty argument falls back to today in that
    /// format, so loadacctransaction() with no arguments covers only today.
    /// </summary>
    public void loadacctransaction(string date1 = "", string date2 = "")
    {
        // Clearing first keeps a new search from adding to the rows of the previous one.
        acclist._acctransactions.Clear();
        if (date1 == "")
        {
            date1 = DateTime.Now.ToString("yyyy-MM-dd");
        }
        if (date2 == "")
        {
            date2 = DateTime.Now.ToString("yyyy-MM-dd");
        }



        // The default is Payment, where the from side is the credited party (a, joined on
        // AccountCr) and the to side the debited one (b, joined on AccountDr). A missing credit
        // match shows 'Error Id' and a missing debit match shows 'Cash'.
        string accf = "coalesce(a.AccountName,'Error Id')";
        string acct = "coalesce(b.AccountName,'Cash')";
        string type = "and (c.`Type`='Payment')";

        // For receivables the two name expressions swap, so the from column shows the debited side
        // and the filter switches to Receipt. Any text other than Recievable or Contra keeps the
        // Payment settings.
        if (cmbtype.Text == "Recievable")
        {
            accf = "coalesce(b.AccountName,'Cash')";
            acct = "coalesce(a.AccountName,'Error Id')";
            type = "and c.`Type`='Receipt'";



        }
        // Contra changes only the type filter and keeps the payment column mapping.
        if (cmbtype.Text == "Contra")
        {
            type = "and c.`Type`='Contra'";

        }

        // The range is on the cheque date, not the entry date, and BETWEEN includes both ends.
        string daterng = " (chqdate between '" + date1 + "' and '" + date2 + "')";
        string chqstu = "";
        // For any status but All, a row passes only if moredetails is valid JSON whose CheqStatus
        // equals the chosen text. Invalid JSON gives null, which never matches.
        if (chqStatus.Text != "All")
        {
            chqstu = " and (case when json_valid(moredetails)then moredetails->> '$.CheqStatus' else null end) = '" + MySqlConnector.MySqlHelper.EscapeString(chqStatus.Text) + "'";
        }



        // Merges accounts, customers, staff and suppliers into one id/name list, so either side of
        // a transaction resolves to a name whatever kind of party it is. The list is joined twice,
        // once per side.
        string tbl = "select * from (SELECT `id`,`AccountName` FROM accounts\r\n            union all\r\n            SELECT `id`,`Name` FROM customer\r\n            union all\r\n            SELECT `id`,CONCAT(`fname_staff`, ' ', `lname_staff`) AS 'Name' FROM staff_register\r\n            union all\r\n            SELECT `SupplierId`,`Supplier` FROM supplier) ";

        string dbsql = "\r\n            Select c.`id`," + accf + " as 'FromAccountname',`entryno` as 'Voucher NO','AC',DATE_FORMAT(`date`, '%d/%m/%Y') as 'date',`ref`,`Particular` as 'Narration',`chqdate`,Reference,ccc ," + acct + " as 'ToAccountname' ,`Amount`,`moredetails` from `acctransaction` c\r\n            left outer JOIN (" + tbl + " ss) a\r\n            ON c.AccountCr=a.id\r\n            left  outer JOIN (" + tbl + " xx) b\r\n            ON c.AccountDr=b.id\r\n            where `ccc` ='Cheque' and  " + daterng + chqstu + type + " ";


        DataTable dt = PelbeVanDb.MySQLSelectAda(dbsql);
        // The total wraps the same query as a derived table, so it sums exactly the rows listed.
        totalamnt.Text = PelbeVanDb.MySQLString("Select sum(Amount) as 'total' from (" + dbsql + ")x");

        // One scratch model is filled per row, and a shallow copy of it is added, so each list
        // entry is its own object.
        AcctransactionModel _temtb = new AcctransactionModel();
        foreach (DataRow row in dt.Rows)
        {
            _temtb.id = row["id"].ToString();
            _temtb.Amount = row["Amount"].ToString().ToDouble();
            // The date column is already formatted as dd/MM/yyyy in the SQL, so it is read back in
            // that exact order whatever the current culture.
            _temtb.Date = DateTime.ParseExact(row["date"].ToString(), "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            _temtb.entryno = row["Voucher NO"].ToString();
            _temtb.Particular = row["Narration"].ToString();
            _temtb.refnumber = row["ref"].ToString();
            _temtb.Reference = row["Reference"].ToString();
            _temtb.FromAccountname = row["FromAccountname"].ToString();
            _temtb.ToAccountname = row["ToAccountname"].ToString();
            // The cheque date is parsed with the current culture's rules, unlike the fixed-format
            // entry date above.
            _temtb.chqdate = DateTime.Parse(row["chqdate"].ToString());
            // moredetails is assigned only when the column holds valid JSON.
            if (row["moredetails"].ToString().IsValidJson())
            {
                _temtb.moredetails = JsonConvert.DeserializeObject<AccTransMoreDetails>(row["moredetails"].ToString());
            }
            _temtb.ccc = row["ccc"].ToString();



            acclist._acctransactions.Add(_temtb.ShallowCopy());
            _temtb.Dispose();

        }

        this.DataContext = acclist._acctransactions;


    }

    private void btnSearch_Click(object sender, RoutedEventArgs e)
    {
        // Both pickers are read through .Value, so each must hold a date when the button is
        // clicked.
        loadacctransaction(dateFrom.SelectedDate.Value.ToString("yyyy-MM-dd"), dateTo.SelectedDate.Value.ToString("yyyy-MM-dd"));
    }

    private void Btn_PdfRpt_Click(object sender, RoutedEventArgs e)
    {
        ObservableCollection<Acctransprint> acctransprint = new ObservableCollection<Acctransprint>();
        string _caption = "Cheque Management " + dateFrom.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + dateTo.SelectedDate.Value.ToString("dd/MM/yyyy");

        ObservableCollection<Acctransprint> _cacctrans = new ObservableCollection<Acctransprint>();
        foreach (AcctransactionModel i in acclist._acctransactions)
        {
            // Formatting to yyyy-MM-dd and parsing back drops the time of day from the entry date.
            DateTime date = DateTime.Parse(i.Date.ToString("yyyy-MM-dd"));
            // Status and remark come from each row's moredetails, so every loaded row is expected
            // to carry that object.
            Acctransprint _temc = new Acctransprint
            {
                id = i.id,
                Date = date,
                Voucher = i.entryno,

                FromAccountname = i.FromAccountname,
                Narration = i.Particular,
                Reference = i.Reference,
                Paymentmethod = i.ccc,
                ToAccountname = i.ToAccountname,
                ChequeDate = i.chqdate,
                ChequeNumber = i.refnumber,
                CheqStatus = i.moredetails.CheqStatus,
                chqremark = i.moredetails.chqremark,
                Amount = i.Amount
            };
            _cacctrans.Add(_temc.ShallowCopy());





        }


        // The title, a caption with the picker range, and the rows converted to a table go to the
        // shared print helper.
        PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Cheque Management", _caption, _cacctrans.ToDataTablex1());
    }
    private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }

    /// <summary>
    /// Builds the same rows as the PDF handler, but wraps the table in a single ExcelModel sheet
    /// headed Cheque Management.
    /// </summary>
    private void Btn_ExcRpt_Click(object sender, RoutedEventArgs e)
    {

        ObservableCollection<Acctransprint> acctransprint = new ObservableCollection<Acctransprint>();
        string _caption = "Cheque Management " + dateFrom.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + dateTo.SelectedDate.Value.ToString("dd/MM/yyyy");

        ObservableCollection<Acctransprint> _cacctrans = new ObservableCollection<Acctransprint>();
        List<ExcelModel> dataTablex = new List<ExcelModel>();
        foreach (AcctransactionModel i in acclist._acctransactions)
        {
            DateTime date = DateTime.Parse(i.Date.ToString("yyyy-MM-dd"));
            Acctransprint _temc = new Acctransprint
            {
                id = i.id,
                Date = date,
                Voucher = i.entryno,

                FromAccountname = i.FromAccountname,
                Narration = i.Particular,
                Reference = i.Reference,
                Paymentmethod = i.ccc,
                ToAccountname = i.ToAccountname,
                ChequeDate = i.chqdate,
                ChequeNumber = i.refnumber,
                CheqStatus = i.moredetails.CheqStatus,
                chqremark = i.moredetails.chqremark,
                Amount = i.Amount
            };
            _cacctrans.Add(_temc.ShallowCopy());



        }


        dataTablex.Add(new ExcelModel
        {
            table = _cacctrans.ToDataTablex1(),
            Head = "Cheque Management"
        });
        // The caption with the date range is passed as the workbook caption, and the third
        // argument is left empty.
        PelbeVanExcelHelper.ToExcelNew(dataTablex, _caption, "");
    }



}
