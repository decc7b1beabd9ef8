/*
 * Lists expense records for a chosen date range, filtered optionally by payee, cost centre and
 * free-text search, and lets the user edit, delete, print or export them. Each filter becomes an
 * SQL fragment that starts with "and" and is appended to the single SELECT built in loadexpence.
 * That method fills the shared expence model bound to listReport, then reuses the same SQL as a
 * subquery for the count and sum totals. Edit, delete and Button_Click_171 all end by calling
 * loadexpence again so the list shows the change. Printing and the Excel export read the already
 * loaded expence.expenceList instead of querying again.
 */
using Newtonsoft.Json;
using ZendeRix;
using ZendeRix.cs;
using Constants = ZendeRix.Constants;
using ZendeRix.Models;
using PelbeVan.cs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace PelbeVan.ViewModel.FINANCE
{
    public partial class ExpenceReport : UserControl
    {
        /// <summary>
        /// Sets both date pickers to today and fills the payee and cost-centre selectors. The
        /// cost-centre selector is shown only when the organisation rule costCenter is on.
        /// LoadSupplier is async void, so the payee combo may still be filling after the
        /// constructor returns.
        /// </summary>
        public ExpenceReport()
        {
            InitializeComponent();
            expreDa1.SelectedDate = DateTime.Now;
            expreDa2.SelectedDate = DateTime.Now;
            LoadSupplier();
            LoadCostcentre();
            if (PelbevanPref._orgRules.costCenter)
            {
                Costcentre.Visibility = Visibility.Visible;
            }
            else
            {
                Costcentre.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// expence holds the rows shown in listReport and read by both export handlers; expence1 is
        /// the DataContext that carries the cost-centre list.
        /// </summary>
        ExpenceMainModel expence = new ExpenceMainModel();
        ExpenceReportMain expence1 = new ExpenceReportMain();
        public void LoadCostcentre()
        {

            // The shared cost-centre list is loaded only while it is empty, so later controls
            // reuse it.
            if (PelbevanPref._CostCentreList.Data.Count == 0)
            {
                PelbevanPref._CostCentreList.LoadCostCentre();
            }
            // An "All" entry with an empty id is put first, so selecting index 0 means no
            // cost-centre filter; loadexpence skips the filter when the selection's text is "All".
            expence1.SearchExpence.CostCentreList = new List<Costcentre>() { new Costcentre() { CostCent = "All", id = "" } }.Concat(PelbevanPref._CostCentreList.Data).ToList();
            // Assigning DataContext here replaces any earlier context on this control with
            // expence1.
            DataContext = expence1;
            Costcentre.SelectedIndex = 0;
        }
        private void Button_Click_31(object sender, RoutedEventArgs e)
        {
            // m is the extra WHERE fragment passed to loadexpence; choosing payee Smith gives "
            // and `PayeeName`='Smith' ", and "All" leaves it empty.
            var m = "";
            if (userlogName_Copy1.Text != "All")
            {
                m = m + " and `PayeeName`='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(userlogName_Copy1.Text) + "' ";
            }
            // Both pickers must hold a date, because SelectedDate.Value throws when a nullable
            // DateTime is empty.
            loadexpence(expreDa1.SelectedDate.Value, expreDa2.SelectedDate.Value, m, SearExp.Text);
        }


       /// <summary>
       /// Builds the WHERE clause from the date range plus the search, caller (md) and cost-centre
       /// fragments, in that order; each begins with "and", so any combination can follow the date
       /// condition.
       /// </summary>
       public async void loadexpence(DateTime fromDate, DateTime toDate, string md,string search)
       {
            var midd = "";
            if (Costcentre.SelectedValue != null && Costcentre.SelectedValue.ToString() != "All")
            {
                string midd1 = MySql.Data.MySqlClient.MySqlHelper.EscapeString(Costcentre.SelectedValue.ToString());
                // The cost centre is read from the centres property of the moredetails JSON;
                // COALESCE turns a missing property into an empty string before the comparison.
                midd = "and COALESCE(moredetails->>'$.centres','')='" + midd1 + "'";
            }

            var Searchtxt = "";
            if (!string.IsNullOrEmpty(search))
            {
                string searchEsc = MySql.Data.MySqlClient.MySqlHelper.EscapeString(search);
                // The escaped search text is matched as a substring of the lower-cased reference,
                // payee name and reference number columns.
                Searchtxt = " and ( lower(`PayeeRef`) like '%" + searchEsc + "%' or lower(`PayeeName`) like '%" + searchEsc + "%' or lower(`RefNo`) like '%" + searchEsc + "%' ) ";
            }

            // Total is computed in SQL as Amount plus Amount*tax/100, so Amount 200 with tax 5
            // gives 210. BETWEEN includes both end dates. Date is formatted dd/MM/yyyy, the exact
            // pattern parsed back below.
            string sql = "Select  `id`,`expid` as 'Expense ID', DATE_FORMAT(date,'%d/%m/%Y') as Date, `PayeeName`,`PayeeRef` as Description,`RefNo`,`acoountref` as 'Payment Account',`Amount`,`tax`,`Amount` + \r\n" +
                    "                    (`Amount`* `tax`/100) as 'Total', moredetails from expence where (`Date` BETWEEN '" + fromDate.ToString("yyyy-MM-dd") + "' AND '" + toDate.ToString("yyyy-MM-dd") + "') " + Searchtxt+ md + midd + " ";
            var dt = await PelbeVanDb.MySQLSelectAda(sql,true);
            // The list is cleared before filling so repeated loads do not stack rows; a null or
            // empty result leaves it empty.
            expence.expenceList.Clear();
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    ExpenceEntryModel expense = new ExpenceEntryModel();
                    expense.idd = ZendeRixHelper.ConvertToInt(row["id"].ToString());
                    // cosMore is set only when moredetails is valid JSON; otherwise it keeps its
                    // default.
                    if (ZendeRixHelper.IsValidJson(row["moredetails"].ToString()))
                    {
                        expense.cosMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(row["moredetails"].ToString());
                    }
                    expense.ExpenseId = row["Expense ID"].ToString();
                    expense.Date = DateTime.ParseExact(row["Date"].ToString(), "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    expense.PayeeName = row["PayeeName"].ToString();
                    expense.Description = row["Description"].ToString();
                    expense.RefNo = row["RefNo"].ToString();
                    expense.Account = row["Payment Account"].ToString();
                    expense.Amount = ZendeRixHelper.ToDouble(row["Amount"].ToString());
                    expense.Tax = ZendeRixHelper.ToDouble(row["tax"].ToString());
                    expense.Total = ZendeRixHelper.ToDouble(row["Total"].ToString());
                    // A shallow copy is stored, not the loop's instance.
                    expence.AddExpenceReport(expense.ShallowCopy());
                }
            }
            // The same collection instance is reassigned each time, so Refresh is called to make
            // the list redraw.
            listReport.ItemsSource = expence.expenceList;
            listReport.Items.Refresh();
            // The totals wrap the identical query as derived table x, so they obey the same
            // filters as the list. They run synchronously, and the tax total repeats the Total
            // formula from the select.
            expttl.Text = PelbeVanDb.MySQLString("Select count(*) FROM (" + sql + ")x;");
            expttl1.Text = PelbeVanDb.MySQLString("Select SUM( `Amount`)   FROM (" + sql + ")x;");
            Exptaxtotal.Text = PelbeVanDb.MySQLString("Select SUM(`Amount`+(`Amount`* `tax`/100)) FROM (" + sql + ")x;");
        }

        /// <summary>
        /// Fills the payee combo with "All" first, then the Name column of the Msql.AllAccounts
        /// query, and selects "All". Any exception shows an error message instead.
        /// </summary>
        public async void LoadSupplier()
        {
            try
            {
                string sql = Msql.AllAccounts(true);

                var dt = await PelbeVanDb.MySQLSelectAda(sql,true);
                userlogName_Copy1.Items.Clear();
                userlogName_Copy1.Items.Add("All");
                foreach (DataRow dr in dt.Rows)
                {
                    userlogName_Copy1.Items.Add(dr["Name"].ToString());
                }
                userlogName_Copy1.SelectedIndex = 0;
            }
            catch
            {
                MessageBox1.ShowMD("Error in loading accounts");
            }
        }

        /// <summary>
        /// Same pattern as LoadSupplier but reads the AccountName column of the accounts table;
        /// exceptions are swallowed without a message.
        /// </summary>
        async void LoadAccounts()
        {
            try
            {
                string sql = "SELECT * FROM accounts;";

                var dt = await PelbeVanDb.MySQLSelectAda(sql,true);
                userlogName_Copy1.Items.Clear();
                userlogName_Copy1.Items.Add("All");
                foreach (DataRow dr in dt.Rows)
                {
                    userlogName_Copy1.Items.Add(dr["AccountName"].ToString());
                }
                userlogName_Copy1.SelectedIndex = 0;
            }
            catch
            {

            }
        }

        private void Button_Click_171(object sender, RoutedEventArgs e)
        {
            // Calls PelbeVanMainHelper.ExpenceEntryFun, then reloads with an empty md, so the
            // payee combo's choice is not applied on this reload.
            PelbeVanMainHelper.ExpenceEntryFun();
            var m = "";
            loadexpence(expreDa1.SelectedDate.Value, expreDa2.SelectedDate.Value, m, SearExp.Text);
        }
        private async void Btn_expnceedit_Click(object sender, RoutedEventArgs e)
        {
            // _conf ends up false both when no row is selected and when the dialog is cancelled,
            // and both cases lead to the same message below.
            bool _conf = listReport.SelectedItem != null;
            if (_conf)
            {
                // The dialog is shown with the OK and Cancel buttons, so an OK result means the edit
                // was confirmed.
                _conf = await MessageBox1.ShowMD("Are you sure want Edit this?", "Confirm Edit", Constants.MessageBoxButton.OKCancel, Constants.MessageBoxImage.Question, false) == Constants.MessageBoxResult.OK;
            }
            if (_conf)
            {
                var expenseId = ((ExpenceEntryModel)listReport.SelectedItem).ExpenseId;
                EditExpenceEntry(expenseId);
            }
            else
            {
                MessageBox1.ShowI(" No Row Selected", "", 2);
            }
        }

        /// <summary>
        /// Loads the record into a fresh model and opens ExpenceEntry2 modally. ShowDialog blocks
        /// until that window closes, so the reload only runs afterwards. Errors are shown as a
        /// message.
        /// </summary>
        public async void EditExpenceEntry(string _id)
        {
            try
            {
                ExpenceMainModel expenceMain = new ExpenceMainModel();
                expenceMain.ExpenceEntry.ExpenseId = _id;
                await LoadExpence2(expenceMain);
                expenceMain.ExpenceEntry.IsEdit = true;
                new PelbeVan.Accounts.ExpenceEntry2(expenceMain).ShowDialog();
                var m = "";
                loadexpence(expreDa1.SelectedDate.Value, expreDa2.SelectedDate.Value, m, SearExp.Text);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }


        /// <summary>
        /// Reads every row sharing the expense id. Each row overwrites the ExpenceEntry fields and
        /// is added to the report as a shallow copy, so after the loop ExpenceEntry holds the last
        /// row's values. Date here uses DateTime.Parse with the current culture, not ParseExact.
        /// </summary>
        public async Task LoadExpence2(ExpenceMainModel exp)
        {
            var dt = await PelbeVanDb.MySQLSelectAda("SELECT * FROM expence where `expid` = '" + exp.ExpenceEntry.ExpenseId.ToString() + "'", true);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    exp.ExpenceEntry.Account = row["account"].ToString();
                    exp.ExpenceEntry.AccountRef = exp.ExpenceEntry.SearchAccRef = row["acoountref"].ToString();
                    exp.ExpenceEntry.AccPopupVisible = false;
                    exp.ExpenceEntry.idd = ZendeRixHelper.ConvertToInt(row["id"].ToString());
                    exp.ExpenceEntry.Date = DateTime.Parse(row["Date"].ToString());
                    exp.ExpenceEntry.Payee = row["Payee"].ToString();
                    exp.ExpenceEntry.PayeeName = exp.ExpenceEntry.SearchPayee = row["PayeeName"].ToString();
                    exp.ExpenceEntry.PayeeRef = row["PayeeRef"].ToString();
                    exp.ExpenceEntry.RefNo = row["RefNo"].ToString();
                    exp.ExpenceEntry.Amount = ZendeRixHelper.ToDouble(row["Amount"].ToString());
                    exp.ExpenceEntry.IsEdit = true;
                    string str = row["moredetails"].ToString();
                    if (ZendeRixHelper.IsValidJson(str))
                    {
                        exp.ExpenceEntry.cosMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(str);
                    }
                    exp.AddExpenceReport(exp.ExpenceEntry.ShallowCopy());
                }
            }
        }
        private async void Button_Click_119(object sender, RoutedEventArgs e)
        {
            // With nothing selected the handler returns without any message.
            if (listReport.SelectedItem == null)
                return;
            string id = ((ExpenceEntryModel)listReport.SelectedItem).ExpenseId;

            if (await MessageBox1.ShowMD("Are you sure want delete all Expence Id in EXP-" + id.ToString() + "?", "Confirm Deletion", Constants.MessageBoxButton.OKCancel, Constants.MessageBoxImage.Question, false) == Constants.MessageBoxResult.OK)
            {
                try
                {
                    // Removes every row whose expid matches, not only the selected row, and then
                    // reloads the list.
                    PelbeVanDb.MySQLWork("Delete From `expence` where `expid`='" + id.ToString() + "';", "Deleted", "");
                    var m = "";
                    loadexpence(expreDa1.SelectedDate.Value, expreDa2.SelectedDate.Value, m, SearExp.Text);
                }
                catch (Exception ex)
                {
                    MessageBox1.ShowMD(ex.Message);
                }
            }
        }
        /// <summary>
        /// Prints the rows already loaded, with TOTAL recomputed on the client using the same tax
        /// formula as the SQL and the expense id converted to an integer.
        /// </summary>
        private void expense_report(object sender, RoutedEventArgs e)
        {
            var objExcelwertten = new ObservableCollection<ExpenceExcelModel>();

            foreach (var expense in expence.expenceList)
            {
                objExcelwertten.Add(new ExpenceExcelModel()
                {
                    AMOUNT = expense.Amount,
                    DATE = expense.Date.ToString("yyyy-MM-dd"),
                    DESCRIPTION = expense.Description,
                    EXPENCE_ID = ZendeRixHelper.ConvertToInt(expense.ExpenseId),
                    ID = expense.idd.ToString(),
                    PAYEE = expense.PayeeName.ToString(),
                    PAYMENT = expense.Account,
                    REF_NO = expense.RefNo.ToString(),
                    TOTAL = expense.Amount + (expense.Amount * expense.Tax / 100)
                });
            }


            string subHead = "Expense Report By Item From " + expreDa1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + expreDa2.SelectedDate.Value.ToString("dd/MM/yyyy");

			// gridExpFooter is passed to the print helper along with the table built from the
			// loaded rows.
			PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("EXPENSE REPORT", subHead, PelbeVan.cs.PelbeVanHelper.ToDataTablex1(objExcelwertten), null, null, null, gridExpFooter, null, null, null, 1, "Report");
		}

        private void Button_Click_120(object sender, RoutedEventArgs e)
        {

            // The totals are copied from the text blocks as displayed, so they match the last
            // loadexpence call rather than being recalculated.
            var TotalList = new List<ExelTotal>();
            var excelM = new List<ExcelModel>();

            var Tot = new ExelTotal();
            Tot.key = "Total Amount Without Tax: ";
            Tot.value = expttl1.Text;

            var Tot3 = new ExelTotal();
            Tot3.key = "Total Amount With Tax: ";
            Tot3.value = Exptaxtotal.Text;

            var Tot1 = new ExelTotal();
            Tot1.key = "Total Item : ";
            Tot1.value = expttl.Text;

            TotalList.Add(Tot);
            TotalList.Add(Tot3);
            TotalList.Add(Tot1);

            var objExcelwertten = new ObservableCollection<ExpenceExcelModel>();

            foreach (var expense in expence.expenceList)
            {
                objExcelwertten.Add(new ExpenceExcelModel()
                {
                    AMOUNT = expense.Amount,
                    DATE = expense.Date.ToString("yyyy-MM-dd"),
                    DESCRIPTION = expense.Description,
                    EXPENCE_ID = ZendeRixHelper.ConvertToInt(expense.ExpenseId),
                    ID = expense.idd.ToString(),
                    PAYEE = expense.PayeeName.ToString(),
                    PAYMENT = expense.Account,
                    REF_NO = expense.RefNo.ToString(),
                    TOTAL = expense.Amount + (expense.Amount * expense.Tax / 100)
                });
            }

            excelM.Add(new ExcelModel()
            {
                Head = "Expence Report",
                table = PelbeVan.cs.PelbeVanHelper.ToDataTablex1(objExcelwertten)
            });


            // The totals are handed to ToExcelNew as indented JSON of key/value pairs, alongside
            // the table sheet built above.
            var totalsJson = Newtonsoft.Json.JsonConvert.SerializeObject(TotalList, Formatting.Indented);
            var Head = "Expence Report from " + expreDa1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + expreDa2.SelectedDate.Value.ToString("dd/MM/yyyy");

            PelbeVanExcelHelper.ToExcelNew(excelM, Head, totalsJson);
        }
        private void SearExp_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every text change with an empty md, so the payee filter is not applied while
            // typing.
            loadexpence(expreDa1.SelectedDate.Value, expreDa2.SelectedDate.Value, "", SearExp.Text);
        }
    }
}
