/*
 * Reports each customer's balance up to a chosen date, filtered by search text and route, with a
 * total row at the end; the grid can be printed or exported. Grid load sets the date to today and
 * fills the route list. The button, the search box and the route-change handler all run
 * searchresult, which reads the controls and passes them to LoadBalanceReport. LoadRout also
 * replaces the shared PelbevanPref._RoutesList with the stored routes.
 */
using Newtonsoft.Json;

using PelbeVan.cs;

using ZendeRix.cs;
using ZendeRix.Models;

using System;
using System.Windows;
using System.Windows.Controls;
namespace PelbeVan.ViewModel.CRM
    {
    public partial class vmCusBalReport : UserControl
        {
        public vmCusBalReport()
            {
            InitializeComponent();
            }

        private void Balbtn_Click(object sender, RoutedEventArgs e)
            {
            searchresult();

            }
        void searchresult()
            {
            // The fixed earliest start date makes the balance cover all history up to the chosen
            // date.
            string TodateD = "0001-01-01";
            // This throws when no date is picked; Grid_Loaded sets the date before filling the
            // routes.
            string dateT = Date.SelectedDate.Value.ToString("yyyy-MM-dd");
            string SearchN = searName.Text.ToLower();
            string Rout = "All";


            if (searState.SelectedValue != null)
                {
                if (searState.SelectedValue.ToString() != "All")
                    {
                    Rout = searState.SelectedValue.ToString();
                    }
                }

            LoadBalanceReport(TodateD, dateT, SearchN, Rout);



            }
        private async void LoadBalanceReport(string datef, string datet, string search, string state)
            {

            try
                {

                if (!String.IsNullOrEmpty(search))
                    {
                    // The search parameter is replaced by an SQL fragment matching either the
                    // serial number or the name. The text was already lowercased in searchresult.
                    search = " and ( c.`slno` like lower('%" + PelbeVanDb.MEs(search) + "%') or y.Name like lower('%" + PelbeVanDb.MEs(search) + "%')) ";
                    }
                if (state != "All")
                    {
                    // Rows whose moredetails is not valid JSON yield null here, so they never
                    // match a chosen route.
                    state = " and (case when json_valid(moredetails) then moredetails->>'$.cusmores.Rout' else null end) = '" + PelbeVanDb.MEs(state) + "' ";
                    }
                else
                    {
                    state = "";
                    }


                // Balance is openingbal + DEBIT − CREDIT, rounded to the currency's decimals: an
                // opening of 100, debit of 250 and credit of 400 give Balance −50 and CREDIT 50.
                // Accounts with no matching customer get a NULL c.id, fail c.id != '', and are
                // dropped.
                string sql = $@"select c.`slno` AS idd, y.`Name`,c.MobNo, c.address,c.state,y.`Balance` from(SELECT `date`,`Name`, ROUND(`openingbal`+`DEBIT`-`CREDIT`,{PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'Balance' , IF( `openingbal`+`DEBIT`-`CREDIT` < 0, ROUND((`openingbal`+`DEBIT`-`CREDIT`)*-1,{PelbevanPref._CurrencyList.CurrencyDecimal}),0 ) AS 'CREDIT', `MainGroup`, `gid`, `id`,`sid`, `group`, `mainhead`, `debitorcredit`,`accID` FROM ({Msql.TrialBalance(datef, datet, PelbevanPref._govRules.TaxType, true, "")})x )y left outer join customer c on c.id = y.accID where c.id != '' {search + state} ";

                // The appended row sums Balance over the same query. Its six columns line up with
                // the main select, with 'Total' in the state column; balances of 120.5 and −20
                // give 100.5.
                string sqltot = $"{sql} UNION ALL SELECT '', '', '', '', 'Total', ROUND(SUM(`Balance`),{PelbevanPref._CurrencyList.CurrencyDecimal}) FROM ({sql})x";
                CustBalgrd.DataContext = await PelbeVanDb.MySQLSelectAda(sqltot, true);





                }
            catch (Exception ex)
                {
                MessageBox1.ShowE(ex.Message);
                return;
                }
            }

        /// <summary>
        /// Rebuilds the route filter with "All" first, then one item per stored route, showing its
        /// name and carrying its id as Tag. A null or empty list returns before SelectedIndex is
        /// set, leaving only "All".
        /// </summary>
        void LoadRout()
            {

            searState.Items.Clear();
            ComboBoxItem comboBoxItemS = new ComboBoxItem();
            comboBoxItemS.Content = "All";
            comboBoxItemS.Tag = "All";
            searState.Items.Add(comboBoxItemS);



            string RoutesList = ZendeRix.cs.PelbeVanDb.MySQLString("select moredetails from pelbevan_pref where mode = 'RoutCustomer'");
            if (ZendeRix.cs.ZendeRixHelper.IsValidJson(RoutesList))
                {
                // If the stored value is not valid JSON, the previously loaded list is kept.
                PelbevanPref._RoutesList = JsonConvert.DeserializeObject<RoutModelList>(RoutesList);
                }

            if (PelbevanPref._RoutesList == null)
                {
                return;
                }
            if (PelbevanPref._RoutesList.RouteListV2.Count == 0)
                {
                return;
                }


            foreach (var item in PelbevanPref._RoutesList.RouteListV2)
                {
                ComboBoxItem comboBoxItem = new ComboBoxItem();
                comboBoxItem.Content = item.name.ToString();
                comboBoxItem.Tag = item.id.ToString();
                searState.Items.Add(comboBoxItem);
                }

            searState.SelectedIndex = 0;

            }


        private void Grid_Loaded(object sender, RoutedEventArgs e)
            {
            Date.SelectedDate = DateTime.Today;
            LoadRout();
            }

        private void sear_TextChanged(object sender, TextChangedEventArgs e)
            {
            searchresult();
            }

        private void balprintbtn_Click(object sender, RoutedEventArgs e)
            {

            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable(Heading: "Customer Balance Report", SubHeading: "", 
                dt1: CustBalgrd);

            }

        private void balexlbtn_Click(object sender, RoutedEventArgs e)
            {

            PelbeVanExcelHelper.toExcel("Customer Balance Report",CustBalgrd);


        }

        private void routeonchanged(object sender, SelectionChangedEventArgs e)
            {
            searchresult();
            }
        }
    }
