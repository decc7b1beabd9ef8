/*
 * Shows a searchable complaint report grid over one ComplaintsList that the control uses as its
 * DataContext, set on load just before that list's Initialize is awaited. Searching reloads the
 * same list in place. Print and export copy its current rows into a fresh ComplaintsList and pass
 * them, with the chosen date range as text, to the report service as PDF or Excel. Row actions
 * open either the status history window or the complaint editor for the selected complaint.
 */
using Notification.Wpf;

using PelbeVan.cs;

using ZendeRix.cs;
using ZendeRix.Models;

using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;
using ZendeRix;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for ComplaintReport.xaml
    /// </summary>
    public partial class ComplaintReport : UserControl
    {
        /// <summary>
        /// This instance is the grid's DataContext and the search target, and both report buttons
        /// read its rows, so the report matches what is on screen only while this field keeps the
        /// same instance.
        /// </summary>
        ComplaintsList ComplaintMain = new ComplaintsList();
        public ComplaintReport()
        {
            InitializeComponent();
        }
        private async void Btn_CompliantReportSearch_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is assigned to the grid here, so new results reach it only through the
            // DataContext set in UserControl_Loaded.
            await ComplaintMain.ComplaintListView();
        }

        private void ComplaintHistory_Click(object sender, RoutedEventArgs e)
        {
            // Without a selection the click does nothing; a selected row that is not a
            // vmCustomerComplaints reaches the history window as null.
            if (DataGrid_CompliantReport.SelectedItem != null)
            {
                var window = new CompaintStatusHistory(DataGrid_CompliantReport.SelectedItem as vmCustomerComplaints);
                window.ShowDialog();
            }
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Lower bound on shrinking: at size 3 one click gives 2, and at 2 further clicks
            // change nothing.
            if (DataGrid_CompliantReport.FontSize > 2)
            {
                DataGrid_CompliantReport.FontSize = DataGrid_CompliantReport.FontSize - 1;
            }

        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            // No upper bound; each click adds one point.
            DataGrid_CompliantReport.FontSize = DataGrid_CompliantReport.FontSize + 1;

        }

        private void print_CompliantReport_Click(object sender, RoutedEventArgs e)
        {
            var report1 = new ComplaintsList();
            // The grid's current rows are reused, so the report holds exactly what the last search
            // and the filters show (ComplaintMainList).
            report1.Data = new ObservableCollection<vmCustomerComplaints>(ComplaintMain.ComplaintMainList);
            // Dates are sent as day/month/year text, so the fifth day of the third month becomes
            // 05/03 followed by the four-digit year; the print and export handlers differ only in
            // the output format passed here.
            PelbeVanReportsHelper2.GetService().ComplaintReport(report1,
                                      From_Compliant_Rpt.SelectedDate.Value.ToString("dd/MM/yyyy"),
                                      To_Compliant_Rpt.SelectedDate.Value.ToString("dd/MM/yyyy"),
                                      ReportOutputExtension.pdf
                                    );
        }

        private void CompliantExport_Click(object sender, RoutedEventArgs e)
        {
            var report1 = new ComplaintsList();
            // Same copy of the grid's rows as printing uses, so the Excel file matches the PDF for
            // the same search.
            report1.Data = new ObservableCollection<vmCustomerComplaints>(ComplaintMain.ComplaintMainList);
            PelbeVanReportsHelper2.GetService().ComplaintReport(report1,
                                      From_Compliant_Rpt.SelectedDate.Value.ToString("dd/MM/yyyy"),
                                      To_Compliant_Rpt.SelectedDate.Value.ToString("dd/MM/yyyy"),
                                      ReportOutputExtension.excel
                                    );
        }

        private void DataGrid_CompliantReport_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (DataGrid_CompliantReport.SelectedItem != null)
                {
                    // The `as` cast keeps the grid's own row object, so the editing flag below is
                    // set on that row, not on a copy, before it goes to ComplaintsFunX.
                    vmCustomerComplaints f = DataGrid_CompliantReport.SelectedItem as vmCustomerComplaints;
                    if (f != null)
                        f.editing = true;
                    else
                    {
                        // Reached when the selected row is not a vmCustomerComplaints.
                        MessageBox1.ShowI("No Record selected", "");
                        return;
                    }
                    PelbeVanMainHelper.ComplaintsFunX(f);
                }
                else
                {
                    MessageBox1.ShowS("please selected item", "");
                }
            }

            catch (Exception ex)
            {
                // Any exception from the editor call is shown in a message box instead of leaving
                // the event handler.
                MessageBox1.ShowE(ex.Message, "Error");
            }
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext is assigned before the await, so bindings attach to ComplaintMain while
            // its data is still loading.
            DataContext = ComplaintMain;
            await ComplaintMain.Initialize();
        }

        private void customer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void status_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
