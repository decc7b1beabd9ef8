/*
 * A bank reconciliation screen. The user picks a bank account, a date range and, if the
 * organisation uses them, a cost centre. It then lists the ledger entries in that range that have
 * no bank date yet and shows book and bank balances. Clicking a row toggles whether it is
 * selected, and the selected rows and their totals are mirrored in a second grid. Submitting
 * writes the chosen bank date into each selected entry's moredetails JSON and reloads the list.
 * The loaded rows can also be exported to Excel or sent to a printable table.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.cs;
using MaterialDesignThemes.Wpf;
using System.Windows.Data;
using PelbeVan.cs;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for Reconciliation.xaml
    /// </summary>
    public partial class Reconciliation : UserControl
    {
        public Reconciliation()
        {
            InitializeComponent();
            // The default range runs from the first day of the current month to today; for
            // example, the 15th of a month gives the 1st to the 15th.
            dateReconTo.SelectedDate = DateTime.Today;
            dateReconFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            Reconciliations();  
            LoadCostcentre();
       
            // The cost centre picker and its companion control appear only when the organisation
            // rule enables cost centres.
            if (PelbevanPref._orgRules.costCenter)
            {
                Costcentre.Visibility = Visibility.Visible;
                costtest.Visibility = Visibility.Visible;
            }
            else
            {
                Costcentre.Visibility = Visibility.Collapsed;
                costtest.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Doubles backslashes and single quotes so a value can sit inside a quoted SQL literal,
        /// and turns null into an empty string; for example, O'Neil becomes O''Neil and a\b becomes
        /// a\\b.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }

        private void btnReconSearch_Click(object sender, RoutedEventArgs e)
        {
            LoadReconStatement();
        }

        public void LoadReconStatement()
        {
            // The checks run in order and stop at the first missing input, moving focus to that
            // control.
            if (cmbReconBank.SelectedItem == null)
            {
                MessageBox1.ShowN("Select any bank account");
                
                cmbReconBank.Focus();
                return;
            }

            if (dateReconFrom.SelectedDate == null)
            {
                MessageBox1.ShowN("'Date from' should not be blank");
                dateReconFrom.Focus();
                return;
            }


            if (dateReconTo.SelectedDate == null)
            {
                MessageBox1.ShowN("'Date to' should not be blank");
                dateReconTo.Focus();
                return;
            }

           
                // An empty filter adds no cost centre condition, so both a null selection and
                // "All" cover every centre.
                string strreportlevel = "";
            string costcentre;
                if (Costcentre.SelectedValue != null && Costcentre.SelectedValue.ToString() != "All")
            {
                costcentre = Costcentre.SelectedValue.ToString();
                strreportlevel = "and COALESCE(moredetails->>'$.centres','')='" + EscapeSql(costcentre) + "'";
            }

            // The account id comes from the DataRow that LoadCmbWithAll stored as the selected
            // item's DataContext.
            string headId = ((DataRow)((cmbReconBank.SelectedItem as ComboBoxItem).DataContext))["id"].ToString();
            // Msql.insqlF supplies the account's ledger rows as a subquery. The outer query keeps
            // rows with an empty BankDate whose date falls inclusively within the range, compares
            // dates in yyyy-MM-dd form and displays them as dd-mm-yyyy.
            var sql = $"SELECT DATE_FORMAT(`date`,'%d-%m-%Y') AS 'EntryDate',`AccountName` AS 'Name',`xRef` AS 'reference',`invno` AS 'SincAID', `Details` AS 'Type',`ccc`,`Trnx`, `BankDate` AS 'BankRef', `Debit`, `Credit`  FROM (" + Msql.insqlF(headId, strreportlevel, "", "") + $")  c WHERE  BankDate = '' AND (`date` BETWEEN '{dateReconFrom.SelectedDate.Value.ToString("yyyy-MM-dd")}' AND '{dateReconTo.SelectedDate.Value.ToString("yyyy-MM-dd")}' )  ORDER BY `date` ";
            try
            {
                var dt = PelbeVanDb.MySQLSelectAda(sql);
                ObservableCollection<ReconciliationModel> rModel = new ObservableCollection<ReconciliationModel>();
                foreach (DataRow dr in dt.Rows)
                {
                    // Rows with a bank reference are disabled and get a null selection, which the
                    // click handler never toggles. Other rows start enabled and unselected.
                    bool en = true;                    
                    bool? sel = null;

                    if (!String.IsNullOrEmpty(dr["BankRef"].ToString()))
                    {
                        en = false;
                    }
                    else
                        sel = false;

                    rModel.Add(new ReconciliationModel
                    {
                        EntryDate = dr["EntryDate"].ToString(),
                        BankRef = dr["BankRef"].ToString(),
                        ccc = dr["ccc"].ToString(),
                        Credit = dr["Credit"].ToString().ToDouble(),
                        Debit = dr["Debit"].ToString().ToDouble(),
                        Name = dr["Name"].ToString(),
                        reference = dr["reference"].ToString(),
                        SincAID = dr["SincAID"].ToString(),
                        Trnx = dr["Trnx"].ToString(),
                        Type = dr["Type"].ToString(),
                        selectRow = sel,
                        enabled = en
                    });
                }
                // Each search replaces the grid's collection, so earlier selections are lost.
                dtRecon.ItemsSource = rModel;
                dtRecon.SelectedItem = null;

               // The book balance is debit minus credit over every entry up to the To date, with
               // no From bound. The two uncleared sums cover only entries with an empty BankDate
               // up to that date.
               tbReconDebitBalCoBook.Text = PelbeVanDb.MySQLString("SELECT ROUND(COALESCE(SUM(`Debit`-`Credit`),0),2) FROM (" + Msql.insqlF(headId, strreportlevel, "", "") + $") d WHERE `date` <= '{dateReconTo.SelectedDate.Value.ToString("yyyy-MM-dd")}' ");
               tbReconDebitBalNotBank.Text = PelbeVanDb.MySQLString("SELECT ROUND(COALESCE(SUM(`Debit`),0),2) FROM (" + Msql.insqlF(headId, strreportlevel, "", "") + $") d WHERE `BankDate` = '' AND  `date` <= '{dateReconTo.SelectedDate.Value.ToString("yyyy-MM-dd")}' ");
               tbReconCreditBalNotBank.Text = PelbeVanDb.MySQLString("SELECT ROUND(COALESCE(SUM(`Credit`),0),2) FROM (" + Msql.insqlF(headId, strreportlevel, "", "") + $") d WHERE `BankDate` = ''  AND `date` <= '{dateReconTo.SelectedDate.Value.ToString("yyyy-MM-dd")}' ");

                // Bank balance = book balance + uncleared credits − uncleared debits, parsed back
                // from the text boxes; for example, 1000 + 200 − 300 gives 900.
                tbReconDebitBalBank.Text = (tbReconDebitBalCoBook.Text.ToDouble() + tbReconCreditBalNotBank.Text.ToDouble() - tbReconDebitBalNotBank.Text.ToDouble()).ToString();

                // All freshly loaded rows are unselected, so this empties the selected grid and
                // resets its totals to 0.
                getSelectedRecon();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "Reconciliation Statement");
            }

        }

        public void Reconciliations()
        {
            // Only accounts in subGroup 21 are offered, and no "All" entry is added, because a
            // single account id is required.
            LoadCmbWithAll(cmbReconBank, "SELECT *,`AccountName` AS 'Head' FROM accounts WHERE `subGroup`=21;", false);
        }

        /// <summary>
        /// If the query gives null or no rows, the combo stays empty and nothing is selected.
        /// Otherwise an optional "All" item with no DataContext comes first, then one item per row
        /// carrying its DataRow, and the first item is selected.
        /// </summary>
        public void LoadCmbWithAll(ComboBox cmb, string sql, bool addAll = true)
        {
            cmb.Items.Clear();
            DataTable dt = PelbeVanDb.MySQLSelectAda(sql);
            if (dt == null)
            {
                return;
            }
            if (dt.Rows.Count <= 0)
            {
                return;
            }
            else
            {
                if (addAll == true)
                {
                    ComboBoxItem _c = new ComboBoxItem();
                    _c.Content = "All";
                    cmb.Items.Add(_c);
                }
            }

            foreach (DataRow dr in dt.Rows)
            {
                ComboBoxItem _c = new ComboBoxItem();
                _c.Content = dr["Head"].ToString();
                _c.DataContext = dr;
                cmb.Items.Add(_c);
            }
            cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// Walks every row in the main grid and sums Debit and Credit for rows whose selectRow is
        /// true. Those rows become the second grid's source, which is the list that submit later
        /// updates.
        /// </summary>
        private void getSelectedRecon()
        {
            double deSelected = 0;
            double crSelected = 0;

            ObservableCollection<ReconciliationModel> rObservableCollection = new ObservableCollection<ReconciliationModel>();

            foreach (ReconciliationModel dr1 in dtRecon.Items)
            {

                if (dr1.selectRow == true)
                {
                    deSelected = (deSelected + dr1.Debit);
                    crSelected = (crSelected + dr1.Credit);
                    rObservableCollection.Add(dr1);
                }
            }

            ListCollectionView view = new ListCollectionView(rObservableCollection);
            dgridReconSelected.ItemsSource = view;

            txtReconSelectedDebit.Text = deSelected.ToString();
            txtReconSelectedCredit.Text = crSelected.ToString();
        }

        private void dtRecon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only enabled rows toggle, flipping between true and false, and the totals are then
            // recalculated.
            if (dtRecon.SelectedItems.Count > 0 && ((ReconciliationModel)dtRecon.SelectedItem).enabled == true)
            {
                if (((ReconciliationModel)dtRecon.SelectedItem).selectRow == true)
                {
                    ((ReconciliationModel)dtRecon.SelectedItem).selectRow = false;
                }
                else if (((ReconciliationModel)dtRecon.SelectedItem).selectRow == false)
                {
                    ((ReconciliationModel)dtRecon.SelectedItem).selectRow = true;
                }
                getSelectedRecon();
            }
            // Clearing the selection lets a second click on the same row toggle it back.
            dtRecon.SelectedItem = null;

        }

        private void btnReconSubmit_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                if (dateReconBankDate.SelectedDate == null)
                {
                    MessageBox1.ShowN("Select the Bank Date first", "Reconciliation Statement");
                    dateReconBankDate.Focus();
                    return;
                }

                if (dgridReconSelected.Items.Count <= 0)
                {
                    MessageBox1.ShowN("Select atleast one transaction", "Reconciliation Statement");
                    return;
                }
                // One batch of UPDATE statements is built across all selected rows and run in a
                // single call.
                string sql = "";
                string bankDate = dateReconBankDate.SelectedDate.Value.ToString("yyyy-MM-dd");
                foreach (ReconciliationModel rModel in dgridReconSelected.Items)
                {
                    string moreD = "";
                    // Rows of type "Expense" live in the expence table and every other type lives
                    // in acctransaction, both keyed by Trnx.
                    if (rModel.Type == ("Expense"))
                    {
                        moreD = PelbeVanDb.MySQLString("SELECT `moredetails` FROM expence WHERE `id`='" + EscapeSql(rModel.Trnx) + "' ");
                    }
                    else
                    {
                        moreD = PelbeVanDb.MySQLString("SELECT `moredetails` FROM acctransaction WHERE `id`='" + EscapeSql(rModel.Trnx) + "' ");
                    }

                    AccTransMoreDetails aTrnsMoreDetails = new AccTransMoreDetails();
                    // If the stored text is not valid JSON, a new AccTransMoreDetails is used and
                    // given only the bank date.
                    if (ZendeRixHelper.IsValidJson(moreD))
                    {
                        aTrnsMoreDetails = JsonConvert.DeserializeObject<AccTransMoreDetails>(moreD, ZendeRixHelper.JsonSettings);
                    }
                    aTrnsMoreDetails.BankDate = bankDate;
                    // The whole moredetails object is re-serialised, so the other fields read from
                    // the row are written back along with the new BankDate.
                    var moreDetails = JsonConvert.SerializeObject(aTrnsMoreDetails);

                    if (rModel.Type == ("Expense"))
                    {
                        sql = sql + $" UPDATE `expence` SET `moredetails` = '{EscapeSql(moreDetails)}' WHERE(`id` = '{EscapeSql(rModel.Trnx)}'); ";
                    }
                    else
                    {
                        sql = sql + $" UPDATE `acctransaction` SET `moredetails` = '{EscapeSql(moreDetails)}' WHERE(`id` = '{EscapeSql(rModel.Trnx)}'); ";
                    }
                }

                // The reload refreshes both the list and the balances after the update.
                if (!string.IsNullOrEmpty(sql))
                {
                    PelbeVanDb.MySQLWork(sql, "Bank date added successfully!");
                    LoadReconStatement();
                }

            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "Reconciliation Statement");
            }
        }

        private void Btn_ExcRecon_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<ReconciliationModel> rModel = new ObservableCollection<ReconciliationModel>();
            // Exports whatever collection the grid currently shows. If nothing has been searched
            // or a date is cleared, it returns silently.
            rModel = dtRecon.ItemsSource as ObservableCollection<ReconciliationModel>;
            if (rModel == null || dateReconFrom.SelectedDate == null || dateReconTo.SelectedDate == null)
            {
                return;
            }
            // The report title carries the date range in dd/MM/yyyy form.
            PelbeVan.cs.PelbeVanExcelHelper.ToExcel("Reconciliation Report from " + dateReconFrom.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + dateReconTo.SelectedDate.Value.ToString("dd/MM/yyyy"), PelbeVanHelper.ToDataTablex1(rModel));
        }

        private void Btn_PdfReconcil_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<ReconciliationModel> rModel = new ObservableCollection<ReconciliationModel>();
            rModel = dtRecon.ItemsSource as ObservableCollection<ReconciliationModel>;
            if (rModel == null || dateReconFrom.SelectedDate == null || dateReconTo.SelectedDate == null)
            {
                return;
            }
            string headers = "Reconciliation Report from " + dateReconFrom.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + dateReconTo.SelectedDate.Value.ToString("dd/MM/yyyy");
            // Sends the same rows and title to the printable table.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Reconciliation Report", headers, PelbeVanHelper.ToDataTablex1(rModel));
        }
        /// <summary>
        /// A plain "All" string goes first, then one item per cost centre row, newest id first,
        /// with the id in Tag. If the query gives null, the method returns before selecting
        /// anything, which leaves the search unfiltered.
        /// </summary>
        public void LoadCostcentre()
        {
            Costcentre.Items.Clear();
            Costcentre.Items.Add("All");
            DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT  id,COALESCE(moredetails->>'$.CostCent','') as 'Costcentre' FROM pelbevan_pref where mode ='Cost Centre' order by id DESC;");

            if (dt == null)
            {
                return;
            }

            foreach (DataRow dr in dt.Rows)
            {
                ComboBoxItem c = new ComboBoxItem();
                c.Content = dr["Costcentre"].ToString();
                c.Tag = dr["id"].ToString();

                Costcentre.Items.Add(c);
            }
            Costcentre.SelectedIndex = 0;
        }

    }
}
