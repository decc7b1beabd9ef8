/*
 * Builds a customer loyalty points report screen: a customer is picked from a filtered popup list,
 * then a search over a date range, limit and type fills the report grid. The grid's rows can then
 * be exported to Excel or printed. The customer box's text drives the popup list, and choosing an
 * entry records the customer id in a field that every search passes to the report helper.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.cs;
using Microsoft.Win32;
using System.Windows.Threading;


namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for CusloyaltyReport.xaml
    /// </summary>
    public partial class CusloyaltyReport : UserControl
    {
        public CusloyaltyReport()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Counts Up presses in the popup list while its first row is selected; on the second such
        /// press focus goes back to the list and the count restarts at zero.
        /// </summary>
        private int upPressesAtTop = 0;

        ZendeRix.VM.Crm.CusLoyaltyReportVM.CustomerPointRow cuspoint = new ZendeRix.VM.Crm.CusLoyaltyReportVM.CustomerPointRow();
        /// <summary>
        /// The report view model handed to the search helper; after each search its
        /// customerPointList becomes the grid source, so export and print use the rows from the
        /// latest search.
        /// </summary>
        private ZendeRix.VM.Crm.CusLoyaltyReportVM cusPointList = new ZendeRix.VM.Crm.CusLoyaltyReportVM();

        /// <summary>
        /// Customers load first because the popup list binds to the active customer list; both
        /// dates default to today so the handlers that read SelectedDate.Value have a value.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanInvoiceHelper.LoadAllCustomer();
            coslist.ItemsSource = AccountsModel._allAccList._ActiveCustomerList;
            await ZendeRix.cs.PelbeVanInvoiceHelper.LoadAllBiller();
            Datefrom.SelectedDate = Dateto.SelectedDate = DateTime.Now;
        }
        /// <summary>
        /// Selected customer id, sent with every search; it changes only when an entry is picked
        /// from the popup, and typing in the customer box alone leaves it as it was.
        /// </summary>
        private string _cusid = "";
        /// <summary>
        /// Dates go to the helper as yyyy-MM-dd, together with the search text, limit and type, and
        /// the grid is rebound to the view model's list after each call.
        /// </summary>
        private async void Balbtn_Click(object sender, RoutedEventArgs e)
        {
            if(limit.Text != null)
            {
                await ZendeRix.cs.PelbeVanItemHelper.CusloyaltyrptSearch(cusPointList, _cusid, Search.Text, Datefrom.SelectedDate.Value.ToString("yyyy-MM-dd"), Dateto.SelectedDate.Value.ToString("yyyy-MM-dd"), limit.Text,Type.Text);
                listReport.ItemsSource = cusPointList.customerPointList;


            }
            await ZendeRix.cs.PelbeVanItemHelper.CusloyaltyrptSearch(cusPointList, _cusid, Search.Text, Datefrom.SelectedDate.Value.ToString("yyyy-MM-dd"), Dateto.SelectedDate.Value.ToString("yyyy-MM-dd"), limit.Text,Type.Text);
            listReport.ItemsSource = cusPointList.customerPointList;
        }
        private void loyalexlbtn_Click(object sender, RoutedEventArgs e)
        {
            var _excelsave = new List<ExcelModel>();
            string headder = " Customer Loyalty Report From '" + Datefrom.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + Dateto.SelectedDate.Value.ToString("dd/MM/yyyy");
            // The grid source is cast back to the row collection type and turned into a DataTable,
            // giving one sheet named Customer Loyalty.
            var _source = listReport.ItemsSource as ObservableCollection<ZendeRix.VM.Crm.CusLoyaltyReportVM.CustomerPointRow>;
            _excelsave.Add(new ExcelModel() { Head = "Customer Loyalty", table = _source.ToDataTablex1() });
            PelbeVan.cs.PelbeVanExcelHelper.ToExcelNew(_excelsave, headder, "");

        }


        private void cosname1_KeyDown(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// Down moves focus into the popup list with the first row selected; Enter moves focus to
        /// the search box only when a customer name has been entered.
        /// </summary>
        private void cosname1_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                coslist.Focus(); coslist.SelectedIndex = 0;
            }
            if (e.Key == Key.Enter && !string.IsNullOrEmpty(customer.Text))
            {
                Search.Focus();

            }
        }
        private void coslist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Text and id are cleared before the null check, so Enter with no selection leaves
                // both empty. Setting the name afterwards fires TextChanged, which can reopen the
                // popup, so it is closed last.
                customer.Text = "";
                _cusid = "";
                if (coslist.SelectedItem == null)
                {
                    return;
                }
                var si = ((ZendeRix.Models.SalesModel.Customer)coslist.SelectedItem).ShallowCopy();
                _cusid = si.cosid;
                customer.Text = si.cosname;
                popouVisble.IsOpen = false;

            }
            if (e.Key == Key.Up && coslist.SelectedIndex == 0)
            {
                upPressesAtTop = upPressesAtTop + 1;
                if (upPressesAtTop == 2)
                {
                    coslist.Focus();
                    upPressesAtTop = 0;
                }
            }
        }

        /// <summary>
        /// Shows the current customer id through the debug message box, then runs the same search
        /// and grid rebinding as the balance button.
        /// </summary>
        private async void filterbtn_Click(object sender, RoutedEventArgs e)
        {
            PelbeVan.cs.MessageBox1.Debug(_cusid, "");
            if (limit.Text != null)
            {
                await ZendeRix.cs.PelbeVanItemHelper.CusloyaltyrptSearch(cusPointList, _cusid, Search.Text, Datefrom.SelectedDate.Value.ToString("yyyy-MM-dd"), Dateto.SelectedDate.Value.ToString("yyyy-MM-dd"), limit.Text,Type.Text);
                listReport.ItemsSource = cusPointList.customerPointList;


            }
        }

        private void loyalprintbtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The print header uses yyyy-MM-dd dates, and any failure while building or
                // printing the table is shown as a message.
                string Header = "Customer Loyalty Report From '" + Datefrom.SelectedDate.Value.ToString("yyyy-MM-dd") + "' to '" + Dateto.SelectedDate.Value.ToString("yyyy-MM-dd") + "'";
                var _source = listReport.ItemsSource as ObservableCollection<ZendeRix.VM.Crm.CusLoyaltyReportVM.CustomerPointRow>;
                PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Customer Loyalty Report", Header, _source.ToDataTablex1());
            }
            catch (Exception ex) { PelbeVan.cs.MessageBox1.ShowE(ex.Message); }
        }

        private void customer_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchCustomer(customer.Text);
        }

        /// <summary>
        /// Matches active customers whose name or id starts with the text, ignoring case; for
        /// example "ab" matches a name "Abel" or an id "AB01". Empty text returns early and leaves
        /// the list and popup as they were.
        /// </summary>
        public void SearchCustomer(string cus)
        {
            if (string.IsNullOrEmpty(cus))
                return;
            else
            {
                var data = AccountsModel._allAccList._ActiveCustomerList.Where(x => x.cosname.ToLower().StartsWith(cus.ToLower()) || x.cosid.ToLower().StartsWith(cus.ToLower())).ToList();
                if (data.Count() > 0 && data != null)
                {
                    popouVisble.IsOpen = true;
                }
                else
                {
                    popouVisble.IsOpen = false;
                }
                coslist.ItemsSource = data;
            }
          
        }

        /// <summary>
        /// Mouse selection follows the same steps as Enter in the popup list.
        /// </summary>
        private void coslist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            customer.Text = "";
            _cusid = "";
            if (coslist.SelectedItem == null)
            {
                return;
            }
            var si = ((ZendeRix.Models.SalesModel.Customer)coslist.SelectedItem).ShallowCopy();
            _cusid = si.cosid;
            customer.Text = si.cosname;
            popouVisble.IsOpen = false;
        }
    }
}
