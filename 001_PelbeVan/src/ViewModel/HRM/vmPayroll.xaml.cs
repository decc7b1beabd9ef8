/*
 * Runs a payroll wizard across tabs whose headers are hidden: pick a period and create, review the
 * summary, map journal accounts, then save. Every step reads and writes the shared
 * HrmStatic._payrollTemp, which is also the DataContext, so values carry between tabs without
 * copying. Loading restores any saved draft and the list of existing payroll periods. Creation
 * refuses a period that overlaps one already saved. Moving between steps goes through tabhide,
 * which records each visited tab in a bounded history before switching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ZendeRix.Models;
using ZendeRix.cs;
using PelbeVan.cs;
using MySql.Data.MySqlClient;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.HRM
{
    /// <summary>
    /// One navigation record: the tab control, the tab's name, and the flag passed in as
    /// tableorder.
    /// </summary>
    public class BackHistory
    {
        public TabControl tabControl { get; set; }
        public string tabItem { get; set; } = "";
        public bool isTableWindow { get; set; }
    }

    /// <summary>
    /// Interaction logic for vmPayroll.xaml
    /// </summary>
    public partial class vmPayroll : UserControl
    {
        /// <summary>
        /// The history holds at most 20 records, because tabhide drops the oldest once a 21st is
        /// added.
        /// </summary>
        public List<BackHistory> TabHistory { get; set; } = new List<BackHistory>();
        public vmPayroll()
        {
            InitializeComponent();
            this.DataContext = HrmStatic._payrollTemp;
        }
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The draft is restored before inputChange runs and before the existing payroll
            // periods load; btnCreate_Click later checks new periods against those loaded periods.
            PelbevanHRMHelper2.LoadPayrollDraft(HrmStatic._payrollTemp);
            HrmStatic._payrollTemp.inputChange();
            await HrmStatic._payrollTemp.LoadMoredetails();
        }
        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            if (HrmStatic._payrollTemp.MoredetailsList.Any((PayRollMoredetails entry) =>
            {
                // Two periods clash when the new start or end falls inside a saved period, or when
                // the new period encloses it, and end days count as inside. With a saved period of
                // days 1–15, days 10–20 clash and days 16–30 do not.
                if (HrmStatic._payrollTemp.dateFrom >= entry.StartDate && HrmStatic._payrollTemp.dateFrom <= entry.EndDate || HrmStatic._payrollTemp.dateTo >= entry.StartDate && HrmStatic._payrollTemp.dateTo <= entry.EndDate)
                    return true;
                return HrmStatic._payrollTemp.dateFrom <= entry.StartDate && HrmStatic._payrollTemp.dateTo >= entry.EndDate;
            }))
                MessageBox1.Alert("Payroll Already Created", "Payroll Already Created", MessageType.Information);
            else
            {
                this.LoadPayrol();
                // LoadPayrol is async void, so this line runs as soon as its first await yields,
                // before employees and accounts have finished loading.
                this.DataContext = HrmStatic._payrollTemp;
            }
        }
        public async void LoadPayrol()
        {
            // The steps run in order: inputs, then attendance, then employees, then the account
            // list.
            HrmStatic._payrollTemp.inputChange();
            await PelbevanHRMHelper2.Staff_AttendenceLoad();
            await PelbevanHRMHelper2.LoadEmployees(HrmStatic._payrollTemp);
            await HrmStatic._payrollTemp.LoadAccounts();
        }
        public void tabhide(string tabname, bool tabhistory = true, bool tableorder = false)
        {
            // With tabhistory false nothing happens at all, and the tab is not switched either.
            if (!tabhistory)
                return;
            this.TabHistory.Add(new BackHistory()
            {
                tabControl = this.tbc,
                tabItem = tabname,
                isTableWindow = tableorder
            });
            if (this.TabHistory.Count > 20)
                this.TabHistory.RemoveAt(0);
            this.tabvisible(tabname);
        }
        public void tabvisible(string tabName = "")
        {
            HrmStatic._payrollTemp.TabName = tabName;
            Style style = new Style();
            // Collapsing every tab header leaves the wizard buttons as the only way to move
            // between steps.
            style.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            // tabName must be the name of a TabItem in tbc, or the cast yields null and setting
            // IsSelected throws.
            this.tbc.ItemContainerStyle = style;
            ((this.tbc.FindName(tabName) as TabItem)).IsSelected = true;
        }
        private void btm_Nextpayroll_Click(object sender, RoutedEventArgs e)
        {
            // Totals are recalculated before the summary tab shows them.
            HrmStatic._payrollTemp.CalcPayX();
            this.tabhide("Summery_tab", true, false);
        }

        private void btn_PrevPayrol_Click(object sender, RoutedEventArgs e)
        {
            this.tabhide("PayRol_tab", true, false);
        }
        private void btnClearAll_Click(object sender, RoutedEventArgs e)
        {
        }
        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            HrmStatic._payrollTemp.CalcPayX();
            // Each deduction total above zero needs a matching account id in the organisation
            // rules, and an empty id counts as unset. The pairs are TWF with WFCAccountId, TPF
            // with PfcAccountId, TTDS with TdsAccId, TESI with EsiAccId, TIF with InscAccId and
            // TPT with PTAccountId.
            if (HrmStatic._payrollTemp.Payx.TWF > 0.0 && PelbevanPref._orgRules.WFCAccountId == "" || HrmStatic._payrollTemp.Payx.TPF > 0.0 && PelbevanPref._orgRules.PfcAccountId == "" || (HrmStatic._payrollTemp.Payx.TTDS > 0.0 && PelbevanPref._orgRules.TdsAccId == "" || HrmStatic._payrollTemp.Payx.TESI > 0.0 && PelbevanPref._orgRules.EsiAccId == "") || (HrmStatic._payrollTemp.Payx.TIF > 0.0 && PelbevanPref._orgRules.InscAccId == "" || HrmStatic._payrollTemp.Payx.TPT > 0.0 && PelbevanPref._orgRules.PTAccountId == ""))
            {
                MessageBox1.Alert("Please Create journal Account", "Account was null", MessageType.Information);
                Utilities.OrganizationRules organizationRules = new Utilities.OrganizationRules();
                // The flag is set on the shared rules object before the modal dialog opens. After
                // the dialog closes the user stays on the summary tab and must press again to
                // recheck the accounts.
                PelbevanPref._orgRules.ShowPayRoll = true;
                organizationRules.ShowDialog();
                this.tabhide("Summery_tab", true, false);
            }
            else
            {
                this.tabhide("Jurnal_tab", true, false);
                await HrmStatic._payrollTemp.LoadAccounts();
            }
        }
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            this.tabhide("Summery_tab", true, false);
        }
        private async void SavePay_Click(object sender, RoutedEventArgs e)
        {
            HrmStatic._payrollTemp.ShowProgress = true;
            // The view moves to the copy tab before the save is awaited.
            tabhide("tab_copyData", true, false);
            if (await PelbevanHRMHelper2.SavePayrolJour(HrmStatic._payrollTemp))
            {
                MessageBox1.Alert("Payroll Saved", "Payroll Saved", MessageType.Information);
                // The draft is deleted and the period list reloaded only when the save succeeds,
                // so creating the same period again is then refused; on failure nothing more
                // happens here.
                HrmStatic._payrollTemp.DeleteDraft();
                await HrmStatic._payrollTemp.LoadMoredetails();
            }
        }
        private void btn_ExcelSummery_Click(object sender, RoutedEventArgs e)
        {
            // Builds the payroll report from the shared model as Excel; the print button builds
            // the same report as PDF.
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.Payroll, HrmStatic._payrollTemp, null);
        }

        private void btn_PrintSummery_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.pdf, PelbeVanReports.Payroll, HrmStatic._payrollTemp, null);
        }
        private void btn_SummeryRev_Click(object sender, RoutedEventArgs e)
        {
            this.tabhide("Summery_tab", true, false);
        }

        private async void btn_NewAccount_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanHelper2.GetService().OpenAccountAdd("");
            // The account list is reloaded so the journal step can offer any account just added.
            await HrmStatic._payrollTemp.LoadAccounts();
        }

        private void btnNext4_Click(object sender, RoutedEventArgs e)
        {
            this.tabhide("PayRol_tab", true, false);
        }
    }
}
