/*
 * Drives a customer report screen over one CustomerMainList, which becomes the DataContext once
 * agents are loaded. Picking a country fills the state list from the country table in
 * PelbevanPref._govRules. Typing in the search box, the search button and returning from the
 * customer editor all reload the list through custperflistload. Export and print pass that same
 * list to CusAdvReport as xlsx or PDF.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for CusAdvReport.xaml
    /// </summary>
    public partial class CusAdvReport : UserControl
    {
        /// <summary>
        /// Shared by the bindings, every reload call and both report outputs, so a report holds
        /// whatever was loaded last.
        /// </summary>
        CustomerMainList _cust = new CustomerMainList();

        public CusAdvReport()
        {
            InitializeComponent();

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _cust.LoadAgent();
            DataContext = _cust;
            country.ItemsSource = PelbevanPref._govRules.countryCode.countryList;
        }

        private void cmbCountry_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            loadState();
        }

        private void loadState()
        {
            // With the country cleared the method returns and the previous state list stays in
            // place.
            if (country.SelectedItem == null) return;

            // Countries match without regard to case because both sides are lowercased, so a
            // selected France matches an entry stored as FRANCE; First needs at least one match.
            cmbState.ItemsSource = PelbevanPref._govRules.countryCode.countryList.Where(x => x.country.ToString().ToLower() == country.SelectedValue.ToString().ToLower()).First().list;
        }

        private void customersearchtxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each keystroke reloads the list with the same call the search button uses.
            ZendeRix.cs.PelbevanCRMHelper.custperflistload(_cust);
        }

        private void Btn_CustPerfomanceReportSearch_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbevanCRMHelper.custperflistload(_cust);
        }

        private void CustPerfomanceExport_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanReportsHelper.CusAdvReport(_cust, ReportOutputExtension.xlsx);
        }

        private void print_CustPerfomanceReport_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanReportsHelper.CusAdvReport(_cust, ReportOutputExtension.pdf);
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {

        }

        private void CustPerfomanceEdit_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the selected row is a vmCustomerReportModel.
            if (DataGrid_CusperReport.SelectedItem as vmCustomerReportModel == null)
                return;
            // The editor opens by the row's id, and the list reloads after this call returns so
            // any changes can appear.
            ZendeRix.cs.PelbeVanHelper2.GetService().OpenCustomerAdd((DataGrid_CusperReport.SelectedItem as vmCustomerReportModel).id);

            ZendeRix.cs.PelbevanCRMHelper.custperflistload(_cust);
        }
    }
}
