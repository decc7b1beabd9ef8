/*
 * Shows a trial balance through a TrialBalanceVM that serves as DataContext. The constructor fills
 * the cost-centre combo directly from the pelbevan_pref rows whose mode is "Cost Centre". A search
 * first checks that both date pickers are set, then writes the heading. It then sets the VM's
 * progress flag while VM.trial loads data using the VM's fromDate, toDate and chkPL values. Print
 * and PDF output hand the same VM to the report helper, and print also passes grdTotal. A value
 * converter reduces a collection of groups to one name and one summed balance.
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Helper;
using ZendeRix.VM.Finance;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for TrialBalance.xaml
    /// </summary>
    public partial class TrialBalance : UserControl
    {
        public TrialBalanceVM VM = new TrialBalanceVM();

        public TrialBalance()
        {
            InitializeComponent();
            this.DataContext = VM;
            LoadCostcentre();
        }

        private void SearchBtnTrial_Click(object sender, RoutedEventArgs e)
        {
            TrialBalanceShowAsync();
        }

        void LoadCostcentre()
        {
            Costcentre.Items.Clear();
            // "All" is added as a plain string, while the cost centres become ComboBoxItems with
            // the name as Content and the row id as Tag.
            Costcentre.Items.Add(("All"));
            DataTable a = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT id, moredetails->>'$.CostCent' AS 'Costcentre' FROM pelbevan_pref WHERE mode ='Cost Centre' ORDER BY id DESC;");
            if (a == null)
            {
                // When the query returns null, only "All" stays in the list and no selection is
                // set.
                return;
            }
            foreach (DataRow item in a.Rows)
            {
                ComboBoxItem comboBoxItem = new ComboBoxItem();
                comboBoxItem.Content = item["Costcentre"].ToString();
                comboBoxItem.Tag = item["id"].ToString();
                Costcentre.Items.Add(comboBoxItem);
            }
            Costcentre.SelectedIndex = 0;
        }


        public async void TrialBalanceShowAsync()
        {
            if (!TrialBalanceDate1.SelectedDate.HasValue || !TrialBalanceDate2.SelectedDate.HasValue)
            {
                PelbeVan.cs.MessageBox1.Alert("Please Select Date");
                return;
            }

            // With chkOpen set, the heading uses only the end date ("as of"). Otherwise it shows
            // the full range.
            if (VM.chkOpen)
            {
                ClosingDateTrialTxt.Text = "Trial balance as of " + TrialBalanceDate2.SelectedDate.Value.ToString("dd/MM/yyyy");
            }
            else
            {
                ClosingDateTrialTxt.Text = "Trial balance from " + TrialBalanceDate1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + TrialBalanceDate2.SelectedDate.Value.ToString("dd/MM/yyyy");
            }

            try
            {
                VM.progressTrialBal = true;
                await VM.trial.LoadTrialBalanceData(VM.fromDate, VM.toDate, VM.chkPL);
                VM.progressTrialBal = false;
            }
            catch (Exception ex)
            {
                // A failed load is reported through the message box, and the exception goes no
                // further.
                MessageBox1.ShowE(ex.Message);
            }

        }

        private void Btn_TrialBalancePrint(object sender, RoutedEventArgs e)
        {
            PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.print, PelbeVanReports.TrialBalance, VM, grdTotal);
        }

        private void Button_Click_6(object sender, RoutedEventArgs e)
        {
            PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.pdf, PelbeVanReports.TrialBalance, VM, null);
        }
    }

    //Trial Balances converters
    public class trailBalSummarizedView : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value must be an ObservableCollection<TBGroup>. The name comes from its
            // first group, and the balance adds up every SumBalance, so balances of 100 and -40
            // give 60.
            var groupedData = (ObservableCollection<TBGroup>)value;

            return new SummerizedView
            {
                Name = groupedData.First().MainGroupName,
                Balance = groupedData.Sum(c => c.SumBalance),
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter only works one way, from source to view.
            throw new NotSupportedException();
        }

        public class SummerizedView : IDisposable
        {
            public string Name { get; set; } = "";
            public double Balance { get; set; }
            public void Dispose()
            {
            }
        }
    }
}
