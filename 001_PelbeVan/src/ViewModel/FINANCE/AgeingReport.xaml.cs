/*
 * Shows an ageing report held in one AgeingReportVM. On load the view model is initialised and
 * bound, Search asks it to build the report, and the Excel and PDF buttons hand the same instance
 * to the report service. Double-clicking a row opens that row's customer by its Cosid column.
 * CustomerTabx stores report header values in shared settings and then goes through tabhide, which
 * can call a public method of this control by name.
 */
using System;
using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.VM.PelbeVanReportModel;
using ZendeRix.VM;

namespace PelbeVan.ViewModel.FINANCE;
/// <summary>
/// Interaction logic for AgeingReport.xaml
/// </summary>
public partial class AgeingReport : UserControl
{
    /// <summary>
    /// Every handler shares this instance, so the exports receive the same view model the search
    /// filled.
    /// </summary>
    private AgeingReportVM Ageing = new AgeingReportVM();

    public AgeingReport()
    {
        InitializeComponent();
    }

    private void btnAgeingSearch_Click(object sender, RoutedEventArgs e)
    {
        Ageing.ShowAgeingReport();
    }

    private void dtAgeing_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (dtAgeing.SelectedItem != null)
        {
            PelbeVanMainHelper.loadonecustemer(((DataRowView)dtAgeing.SelectedItem).Row["Cosid"].ToString());
        }
    }

    public void CustomerTabx(string head, string head1, string more, string id)
    {
        ZendeRix.Models.SettingsModel._PelbevanSet._CusReport.HeadT = head;
        ZendeRix.Models.SettingsModel._PelbevanSet._CusReport.HeadT1 = head1;
        ZendeRix.Models.SettingsModel._PelbevanSet._CusReport.MoreT = more;
        ZendeRix.Models.SettingsModel._PelbevanSet._CusReport.uid = id;
        ZendeRix.Models.SettingsModel._PelbevanSet._CusReport.uid = id;
        // With an empty function name tabhide invokes nothing, so in this path only the stored
        // settings change.
        tabhide(0, "CustomerTab", "", "");
    }

    public void tabhide(int tb, string Tabname = "", string fun = "", string param = "")
    {
        if (!string.IsNullOrEmpty(fun))
        {
            try
            {
                // GetMethod finds only public methods. An unknown name gives null, and the Invoke
                // call then throws into the catch, as do overloaded names or a wrong argument
                // count.
                MethodInfo method = GetType().GetMethod(fun);
                object[] parameters = null;
                // Spaces are stripped, and a non-empty remainder is passed as the single string
                // argument; an empty one leads to a call with no arguments.
                param = param.Replace(" ", "");
                if (!string.IsNullOrEmpty(param))
                {
                    parameters = new object[1] { param };
                }
                method.Invoke(this, parameters);
            }
            catch (Exception ex)
            {
                cs.MessageBox1.ShowE("Load Function: " + ex.Message, fun + " " + Tabname, 2);
            }
        }
    }

    private void Btn_ExcAgeingRpt_Click(object sender, RoutedEventArgs e)
    {
        PelbeVanReportsHelper2.GetService().AgeingReport(Ageing, ReportOutputExtension.excel);
    }

    private void Btn_PdfAgeingRpt_Click(object sender, RoutedEventArgs e)
    {
        PelbeVanReportsHelper2.GetService().AgeingReport(Ageing, ReportOutputExtension.pdf);
    }

    private void Button_Click_minus(object sender, RoutedEventArgs e)
    {
        // Shrinks by 1 only while above 2, so 3 goes to 2 and stops there; growing has no upper
        // limit.
        if (dtAgeing.FontSize > 2.0)
        {
            dtAgeing.FontSize -= 1.0;
        }
    }

    private void Button_Click_plus(object sender, RoutedEventArgs e)
    {
        dtAgeing.FontSize += 1.0;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Initialize is awaited before the view model becomes the DataContext, so bindings first
        // see it initialised, and the combo is set to its first item only after that.
        await Ageing.Initialize();
        base.DataContext = Ageing;
        cmbAgeing.SelectedIndex = 0;
    }
}
