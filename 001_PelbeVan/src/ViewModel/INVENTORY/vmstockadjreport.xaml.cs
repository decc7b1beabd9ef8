/*
 * Drives the stock adjustment report view through a StockAdjustmentReportVM, which is created with
 * the control and set as DataContext on load. The search button and every keystroke in the search
 * box copy the text into SearchText and start LoadAdj without awaiting it. The Excel export hands
 * over that same view model.
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.VM;
using ZendeRix.VM.Stock;
using ZendeRix.Helper;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.ViewModel.INVENTORY;

/// <summary>
/// Interaction logic for vmStockAdjReport.xaml
/// </summary>
public partial class vmStockAdjReport : UserControl
{
	private StockAdjustmentReportVM stockadjust = new StockAdjustmentReportVM();

	public vmStockAdjReport()
	{
		InitializeComponent();
	}

	private void Sear_MouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
	}

	private void searstkAdjbtn_Click(object sender, RoutedEventArgs e)
	{
		stockadjust.SearchText = Sear.Text;
		_ = stockadjust.LoadAdj();
	}

	private void Grid_Loaded(object sender, RoutedEventArgs e)
	{
		// The default range runs from the 1st of the current month to today, so on the 17th it
		// covers days 1 to 17.
		Datefrm.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
		Dateto.SelectedDate = DateTime.Today;
	}

	private void Sear_TextChanged(object sender, TextChangedEventArgs e)
	{
		stockadjust.SearchText = Sear.Text;
		_ = stockadjust.LoadAdj();
	}

	private void ExcelAdjbtn_Click(object sender, RoutedEventArgs e)
	{
		PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.StockAdjustmentReport, stockadjust, null);
	}

	private void printadjbtn_Click(object sender, RoutedEventArgs e)
	{
	}

	private void UserControl_Loaded(object sender, RoutedEventArgs e)
	{
		DataContext = stockadjust;
	}
}
