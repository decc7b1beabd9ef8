/*
 * Builds an account group statement for a date range and shows it in a grid, which can then be
 * printed or exported to Excel. Three cascading combo boxes (main head, group, sub group) are
 * filled by LoadCmbWithAll, and each selection reloads the next combo down.
 * AccGroupStatementSearch reads how far the user drilled down and wraps the trial balance SQL
 * returned by ZendeRix in a grouped query. It then appends a UNION ALL total row. Each
 * ComboBoxItem keeps its source DataRow in DataContext, so later handlers can read the row's id.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.FINANCE
{
    public partial class AccountGroupStatement : UserControl
    {
        public AccountGroupStatement()
        {
            InitializeComponent();
            dateAccGroupDate1.SelectedDate = DateTime.Today;
            dateAccGroupDate2.SelectedDate = DateTime.Today;          
        }

        private void cmbAccGrpMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items.Clear in LoadCmbWithAll fires SelectionChanged with no selected item, so this
            // guard stops the cascade from reading a null item.
            if (cmbAccGrpMain.SelectedItem == null) { return; }
            string selectedGroup = (cmbAccGrpMain.SelectedItem as ComboBoxItem).Content.ToString();
                string sql = "SELECT distinct(`mainhead`) AS 'Head' FROM accgroupmain;";
            
            // When the main head is "All", every group row is offered and the group picker is
            // hidden. Otherwise the groups are filtered by the chosen main head.
            if (selectedGroup.ToLower() == "all") { grdAccGrpGroup.Visibility = Visibility.Hidden; sql = "SELECT *, `group` AS 'Head' FROM accgroupmain;"; }
            else 
            { 
                grdAccGrpGroup.Visibility = Visibility.Visible; 
                sql = "SELECT *, `group` AS 'Head' FROM accgroupmain WHERE `mainhead`='" + PelbeVanDb.MEs(selectedGroup) +"';"; 
            }

            // Selecting index 0 inside LoadCmbWithAll fires cmbAccGrpGroup_SelectionChanged, which
            // in turn reloads the sub group combo.
            LoadCmbWithAll(cmbAccGrpGroup, sql, true);
        }
        /// <summary>
        /// Fills a combo from a query whose display column is aliased 'Head'. An optional "All"
        /// entry is put first, and the first entry is selected.
        /// </summary>
        public void LoadCmbWithAll(ComboBox cmb, string sql, bool addAll = true)
        {
            cmb.Items.Clear();
            DataTable tab = PelbeVanDb.MySQLSelectAda(sql, "");
            if (tab == null) { return; }
            // On a null or empty result the combo stays empty with nothing selected, so no
            // SelectionChanged cascade runs for the combo below it.
            if (tab.Rows.Count <= 0) { return; }
            if (addAll == true)
            {
                ComboBoxItem cboItem = new ComboBoxItem();
                cboItem.Content = "All";
                cmb.Items.Add(cboItem);
            }
            foreach (DataRow item in tab.Rows)
            {
                ComboBoxItem cboItem = new ComboBoxItem();
                cboItem.Content = item["Head"]!.ToString();
                // The whole row is kept so that later code can read its "id" column, used as gid
                // for groups and sid for sub groups.
                cboItem.DataContext = item;
                cmb.Items.Add(cboItem);
            }
            cmb.SelectedIndex = 0;
        }

        private void cmbAccGrpGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbAccGrpGroup.SelectedItem == null) { return; }
            ComboBoxItem selectedGrp = cmbAccGrpGroup.SelectedItem as ComboBoxItem;
            string selectedGroup = selectedGrp.Content.ToString();
            string sql = "SELECT distinct(`mainhead`) AS 'Head' FROM accgroupmain;";
            if (selectedGroup.ToLower() == "all") 
            { 
                grdAccGrpSubGroup.Visibility = Visibility.Hidden; 
                sql = "SELECT *, `subGroup` AS 'Head' FROM accgroups;"; 
            }
            else
            { 
                grdAccGrpSubGroup.Visibility = Visibility.Visible;
                // The group row comes from accgroupmain, and its id is the value that accgroups
                // stores in gid.
                DataRow drw = (DataRow)selectedGrp.DataContext;
                string gid = drw["id"].ToString();
                sql = "SELECT *, `subGroup` AS 'Head' FROM accgroups WHERE `gid`='" + PelbeVanDb.MEs(gid) + "';"; 
            }
            LoadCmbWithAll(cmbAccGrpSubGroup, sql, true);
        }

        private void btnAccGroupSearch_Click(object sender, RoutedEventArgs e)
        {
            AccGroupStatementSearch();
        }

        /// <summary>
        /// Picks the grouping level from the combos: by mainhead for all, by gid for one main head,
        /// by sid for one group, and by accID with account Name for one sub group. sql1 and sql2
        /// must keep the same column count at every level, because the total row is joined with
        /// UNION ALL.
        /// </summary>
        public async void AccGroupStatementSearch()
        {
            // withOpening is fixed to true here, so the openingbal and ClosingBalance columns are
            // always added.
            bool withOpening = true;
            string mainHead = "";
            string grpid  = "";      
            string subGroupId = "";
            string subGroupOpenBal = "";
            string subGroupClosBal = "";
            string mainOpenBal = "";
            string mainClosBal = "";
            string mainQuery = "";
            if (withOpening == true)
            { subGroupOpenBal = ", ROUND(SUM(`openingbal`),3) AS 'openingbal' "; subGroupClosBal = " , ROUND(SUM(`openingbal` + `DEBIT` - `CREDIT`),3) AS 'ClosingBalance' "; 
              // The total row's balance sums the already computed ClosingBalance column of the
              // grouped rows, not the raw amounts.
              mainOpenBal = ", ROUND(SUM(`openingbal`),3) AS 'openingbal' "; mainClosBal = ", ROUND(SUM(`ClosingBalance`),3) AS 'balance'"; }
            string grpby = $" GROUP BY `mainhead`";
            string sql1 =$"`mainhead` AS 'MainHead' {subGroupOpenBal}, SUM(`DEBIT`) AS 'DEBIT', SUM(`CREDIT`) AS 'CREDIT' {subGroupClosBal} ";
            string sql2 = $"'Total' AS 'MainHead' {mainOpenBal}, ROUND(SUM(`DEBIT`),3) AS `Debit`, ROUND(SUM(`CREDIT`),3) AS `Credit` {mainClosBal} ";


            if (!dateAccGroupDate1.SelectedDate.HasValue)
            {
                PelbeVan.cs.MessageBox1.ShowN("'Date from' should not be empty", "", 2);
                dateAccGroupDate1.Focus();
                return;
            }
            if (!dateAccGroupDate2.SelectedDate.HasValue)
            {
                PelbeVan.cs.MessageBox1.ShowN("'Date to' should not be empty", "", 2);
                dateAccGroupDate2.Focus();
                return;
            }
            // The yyyy-MM-dd format is the date text passed to TrialBalance for the SQL range.
            string date1 = dateAccGroupDate1.SelectedDate.Value.ToString("yyyy-MM-dd");
            string date2 = dateAccGroupDate2.SelectedDate.Value.ToString("yyyy-MM-dd");
            // Text is compared rather than SelectedItem. "All" means no filter is added and the
            // grouping stays at mainhead.
            if (cmbAccGrpMain.Text.ToLower() != "all")
            {
                mainHead = cmbAccGrpMain.Text ;
                mainQuery = " WHERE `mainhead`='" + PelbeVanDb.MEs(mainHead) + "' ";

                grpby = $" GROUP BY `gid`";
                sql1 = $" `mainhead` AS 'MainHead',`Group` AS 'GroupName' {subGroupOpenBal}, SUM(`DEBIT`) AS 'DEBIT', SUM(`CREDIT`) AS 'CREDIT' {subGroupClosBal} ";
                sql2 = $" '' AS 'MainHead','Total' AS 'GroupName' {mainOpenBal}, ROUND(SUM(`DEBIT`),3) AS `Debit`, ROUND(SUM(`CREDIT`),3) AS `Credit` {mainClosBal} ";
                if (cmbAccGrpGroup.Text.ToLower() != "all") 
                { 
                    ComboBoxItem cmbItem = (ComboBoxItem)cmbAccGrpGroup.SelectedItem;
                    DataRow drw = (DataRow)cmbItem.DataContext;
                    grpid = drw["id"].ToString();
                    mainQuery = mainQuery + " AND `gid`='" + PelbeVanDb.MEs(grpid) + "' "; 
                    
                    grpby = $" GROUP BY `sid`";
                    sql1 = $" `mainhead` AS 'MainHead',`Group` AS 'GroupName',`MainGroup` AS 'SubGroup'  {subGroupOpenBal}, SUM(`DEBIT`) AS 'DEBIT', SUM(`CREDIT`) AS 'CREDIT' {subGroupClosBal} ";
                    sql2 = $" '' AS 'MainHead','' AS 'GroupName','Total' AS 'SubGroup' {mainOpenBal}, ROUND(SUM(`DEBIT`),3) AS `Debit`, ROUND(SUM(`CREDIT`),3) AS `Credit` {mainClosBal} ";
                    if (cmbAccGrpSubGroup.SelectedItem != null && cmbAccGrpSubGroup.Text.ToLower() != "all")
                    {
                        ComboBoxItem cmbItem2 = (ComboBoxItem)cmbAccGrpSubGroup.SelectedItem;
                        DataRow drw2 = (DataRow)cmbItem2.DataContext;
                        subGroupId = drw2["id"].ToString();
                        mainQuery = mainQuery + " AND `sid`='" + PelbeVanDb.MEs(subGroupId) + "' ";
                        
                        grpby = $" GROUP BY `accID`";
                        sql1 = $" `mainhead` AS 'MainHead',`Group` AS 'GroupName',`MainGroup` AS 'SubGroup',`Name`  {subGroupOpenBal}, SUM(`DEBIT`) AS 'DEBIT', SUM(`CREDIT`) AS 'CREDIT' {subGroupClosBal} ";
                        // UNION ALL takes its column names from the first SELECT, so these aliases
                        // only set positions. The 'Total' label lands in the Name column.
                        sql2 = $" '' AS 'MainHead','' AS 'GroupName','' AS 'SubGroup','Total' AS 'SubNameGroup' {mainOpenBal}, ROUND(SUM(`DEBIT`),3) AS `Debit`, ROUND(SUM(`CREDIT`),3) AS `Credit` {mainClosBal} ";
                    }
                }
                                
            }

            progressAccGrpStatement.Visibility = Visibility.Visible;
            string accgroupStatement = "";
            
            // TrialBalance returns SQL text, not rows. It becomes derived table x, which must
            // provide the mainhead, Group, MainGroup, Name, gid, sid, accID, openingbal, DEBIT and
            // CREDIT columns used above.
            accgroupStatement = ZendeRix.Models.Msql.TrialBalance(date1, date2, ZendeRix.Models.Sealed.PelbevanPref._govRules.TaxType, withOpening, "GroupStatement");
             
            string mainQuery1 = $"SELECT {sql1}  FROM ({accgroupStatement})x  {mainQuery} {grpby}";
            // The grouped query is used twice: once for the detail rows and once as the source of
            // the single total row below them.
            string mainQuery2 = $"SELECT * FROM ({mainQuery1}) f \r\n" +
                                $"                                UNION ALL\r\n" +
                                    $"                                SELECT {sql2} FROM ({mainQuery1}) l ";

            // This bool overload is awaited, unlike the string overload used for the combos. The
            // progress bar is hidden once the rows are bound.
            dtAccGroupStatement.DataContext = await PelbeVanDb.MySQLSelectAda(mainQuery2, true);
            progressAccGrpStatement.Visibility = Visibility.Hidden;

            
        }

        private void Btn_PdfAccGroup_Click(object sender, RoutedEventArgs e)
        {
            // Both pickers are given today's date when the control is built and when the grid
            // loads, but the user may clear them.
            if (!dateAccGroupDate1.SelectedDate.HasValue) { PelbeVan.cs.MessageBox1.ShowN("'Date from' should not be empty", "", 2); dateAccGroupDate1.Focus(); return; }
            if (!dateAccGroupDate2.SelectedDate.HasValue) { PelbeVan.cs.MessageBox1.ShowN("'Date to' should not be empty", "", 2); dateAccGroupDate2.Focus(); return; }
            // The dates are shown as dd/MM/yyyy in the printed heading, while the search uses
            // yyyy-MM-dd.
            string filterTxt = "ACCOUNT GROUP STATEMENT from " + dateAccGroupDate1.SelectedDate!.Value.ToString("dd/MM/yyyy") + " to " + dateAccGroupDate2.SelectedDate!.Value.ToString("dd/MM/yyyy");
            // Passes the report title, the date heading and the result grid. The remaining
            // optional arguments are left null.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("ACCOUNT GROUP STATEMENT", filterTxt, dtAccGroupStatement, null, null, null, null, null, null, null, 1, "Report");

        }

        private void Btn_ExcAccountGroup_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanExcelHelper.toExcel("Account Group Statement", dtAccGroupStatement);
        }

        private void Grid_Loaded_1(object sender, RoutedEventArgs e)
        {
            // Runs each time the grid loads, so dates picked earlier are reset to today.
            dateAccGroupDate1.SelectedDate = DateTime.Today;
            dateAccGroupDate2.SelectedDate = DateTime.Today;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadCmb();
        }
        public void LoadCmb()
        {

            // Selecting "All" here starts the cascade that fills the group and sub group combos.
            LoadCmbWithAll(cmbAccGrpMain, $"SELECT distinct(`mainhead`) AS 'Head' FROM accgroupmain;", true);
            
        }
    }
}
