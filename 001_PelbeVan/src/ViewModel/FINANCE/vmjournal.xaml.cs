/*
 * Shows a filtered journal report in a data grid: two dates, an optional cost centre, an optional
 * account and free search text are combined into one MySQL query whose resulting table becomes the
 * grid's DataContext. On load, both dates are set to today and each filter combo is filled with a
 * leading "All" entry that has an empty id. A search runs from the submit button and on every
 * change to the search box. The print, Excel, edit and add handlers all work from the grid and the
 * chosen date range.
 */
using MySql.Data.MySqlClient;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for vmJournal.xaml
    /// </summary>
    public partial class vmJournal : System.Windows.Controls.UserControl
    {
        public vmJournal()
        {
            InitializeComponent();
        }

        private void Btn_JournalSubmit(object sender, RoutedEventArgs e)
        {
            SearchJournalReport();
        }

        public void SearchJournalReport()
        {
            string sCostCentre = "";
            // An empty selected value adds no cost-centre condition. The "All" entry built in
            // LoadCostcentre has an empty idx.
            if (!string.IsNullOrEmpty(Costcentre.SelectedValue.ToString()))
            {
                string Cstcntr = MySqlHelper.EscapeString(Costcentre.SelectedValue.ToString());
                // The ->> operator pulls the centres key out of the JSON moredetails column as
                // plain text, so it can be compared directly with the selected value.
                sCostCentre = "AND moredetails->>'$.centres' = '" + Cstcntr + "'";
            }

            string ac = "";
            if (!string.IsNullOrEmpty(cmb_Accounts.SelectedValue?.ToString()))
            {
                // Like the other optional fragments, this one starts with AND, so any mix of them
                // can be appended after the date range. Empty fragments add nothing.
                ac = " AND ParticulerId = '" + MySqlHelper.EscapeString(cmb_Accounts.SelectedValue.ToString()) + "' ";
            }

            string narr = "";
            if (!string.IsNullOrEmpty(SearchJournalEntry.Text.ToLower()))
            {
                // Both the columns and the text are lowercased, so the match ignores case. For
                // example, "rent" matches a Particuler of "Office Rent" or a narration containing
                // "RENT".
                narr = $" AND (LOWER(Narration) LIKE '%{MySqlHelper.EscapeString(SearchJournalEntry.Text.ToLower())}%' OR LOWER(Particuler) LIKE '%{MySqlHelper.EscapeString(SearchJournalEntry.Text.ToLower())}%') ";
            }

            // Nothing is searched while either date picker is empty. BETWEEN
            // includes both end dates, so equal dates return that single day.
            if (!JournalDate1.SelectedDate.HasValue || !JournalDate2.SelectedDate.HasValue)
            {
                return;
            }
            // The dates are sent in yyyy-MM-dd form for the comparison, but the returned Date
            // column is formatted as dd/mm/yyyy and Particuler is relabelled Particular.
            JernolDg.DataContext = PelbeVanDb.MySQLSelectAda($"SELECT `id`,DATE_FORMAT(Date,'%d/%m/%Y') as 'Date',`jvno`,`Memo`,`Particuler` AS 'Particular',`Narration`,`Debit`,`Credit` FROM `journal` WHERE (date BETWEEN\r\n'{JournalDate1.SelectedDate.Value.ToString("yyyy-MM-dd")}' AND '{JournalDate2.SelectedDate.Value.ToString("yyyy-MM-dd")}') {sCostCentre + ac + narr} ;");
        }

        private void Btn_ExcelReport_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanExcelHelper.toExcel("Journal Report From " +JournalDate1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + JournalDate2.SelectedDate.Value.ToString("dd/MM/yyyy") , JernolDg);
        }

        private void Btn_EditJournal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selected row's jvno identifies the voucher to open. With no row selected,
                // the Row access throws, and the empty catch turns the click into a no-op.
                string jvno = ((DataRowView)JernolDg.SelectedItem).Row["jvno"].ToString();
                PelbeVan.Accounts.JournalEntries je = new Accounts.JournalEntries(jvno, "Journal");
                je.Show();
                SearchJournalReport();
            }
            catch { }
        }

        private void Btn_AddJournal_Click(object sender, RoutedEventArgs e)
        {
            JournalEntriesFun();
        }

        public void JournalEntriesFun()
        {
            // An empty voucher number is passed here, whereas editing passes the selected row's
            // jvno.
            PelbeVan.Accounts.JournalEntries je = new Accounts.JournalEntries("", "Journal");
            je.Show();
            SearchJournalReport();
        }

        private void Btn_PrintJournal_Click(object sender, RoutedEventArgs e)
        {
            string fooder = "Journal Report From " +JournalDate1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + JournalDate2.SelectedDate.Value.ToString("dd/MM/yyyy");
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("JOURNAL REPORT", fooder, JernolDg);
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // The font size stops shrinking at 2: a size of 3 drops to 2, and a size of 2 stays at
            // 2.
            if (JernolDg.FontSize > 2)
            {
                JernolDg.FontSize -= 1;
            }
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            JernolDg.FontSize += 1;
        }

        async void LoadAccounts()
        {
            await AccountsModel._allAccList.LoadAllAccounts();

            // Accounts whose GroupID is any of these four values are left out of the account
            // filter list.
            List<string> _groupID = new List<string>() {
                "6",
                "2",
                "1" ,
                "8"
        };

            var _usersList = AccountsModel._allAccList._usersList.Where(s => !_groupID.Contains(s.GroupID)).ToList();

            // "All" is placed first with an empty id, so the default selection (index 0) adds no
            // account condition to the search.
            var AccountsList = new List<AllAccounts>() { new AllAccounts() { Name = "All", id = "" } }.Concat(_usersList);
            cmb_Accounts.ItemsSource = AccountsList.ToList();
            cmb_Accounts.SelectedIndex = 0;
        }

        public void LoadCostcentre()
        {

            // The cost-centre picker is shown only when the organisation rule is on, but the list
            // is loaded either way.
            if (PelbevanPref._orgRules.costCenter)
            {
                grid_CostCentre.Visibility = Visibility.Visible;
            }
            else
            {
                grid_CostCentre.Visibility = Visibility.Collapsed;
            }

            PelbevanPref._CostCentreList.LoadCostCentre();

            var AccountsList = new List<ZendeRix.Models.Costcentre>() { new ZendeRix.Models.Costcentre() { CostCent = "All", idx = "" } }.Concat(PelbevanPref._CostCentreList.Data);

            Costcentre.ItemsSource = AccountsList;
            Costcentre.SelectedIndex = 0;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting both dates to today makes the first search return only today's entries.
            JournalDate1.SelectedDate = JournalDate2.SelectedDate = DateTime.Now;
            LoadCostcentre();
            LoadAccounts();
        }

        private void SearchJournalEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke reruns the query, which is skipped until both dates are set.
            SearchJournalReport();
        }
    }
}
