using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using PelbeVan.CRM;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.ViewModel.CRM;

public class LeadsReport : UserControl, IComponentConnector
{
	internal ComboBox selectfrmt;

	internal DatePicker LeadsRe1;

	internal DatePicker LeadRe2;

	internal ComboBox shopdetails;

	internal ComboBox dt_LoadStaff;

	internal ComboBox SalesAgent;

	internal ComboBox ldStatus;

	internal TextBox SearchText;

	internal CheckBox chkcustomer;

	internal Button LoadLeadDatas;

	internal Border TotalLeads;

	internal Run Tcount;

	internal ColumnDefinition col2sales;

	internal Button newLeads_btn;

	internal Button LeadsReportEdit;

	internal Button LeadsReportExport;

	internal Button LeadsReportPrint;

	internal Button salescolbtn;

	internal ListBox listReport;

	internal DataGrid LeadReport;

	internal DataGridTextColumn Statusd;

	internal ProgressBar progressBar;

	internal Button prntreport;

	internal DataGrid singlestatusdt;

	private bool _contentLoaded;

	private LeadsReportModel reportModel = new LeadsReportModel();

	public LeadsReport(LeadsReportModel reportModel)
	{
		InitializeComponent();
		this.reportModel = reportModel.ShallowCopy();
	}

	private async void UserControl_Loaded(object sender, RoutedEventArgs e)
	{
		base.DataContext = reportModel;
		await reportModel.ReportSearch.LoadStaffList();
		await reportModel.ReportSearch.StatusLoad();
		reportModel.ReportSearch.LoadShopDetails();
		if (!string.IsNullOrEmpty(reportModel.ReportSearch.DateFormat))
		{
			reportModel.ReportSearch.DateFormat = "Reminder Date";
			ZendeRix.cs.PelbevanCRMHelper.LeadingSearch(reportModel);
		}
		else
		{
			((Selector)selectfrmt).SelectedIndex = 0;
		}
		ShowHideGrid();
	}

	private void NextTab(object sender, KeyEventArgs e)
	{
		PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
	}

	private void Button_Click_minus(object sender, RoutedEventArgs e)
	{
		if (((Control)LeadReport).FontSize > 2.0)
		{
			((Control)LeadReport).FontSize -= 1.0;
		}
	}

	private void Button_Click_plus(object sender, RoutedEventArgs e)
	{
		((Control)LeadReport).FontSize += 1.0;
	}

	private void SearchLeading_Click(object sender, RoutedEventArgs e)
	{
		ZendeRix.cs.PelbevanCRMHelper.LeadingSearch(reportModel);
	}

	private void LeadsReportExport_Click(object sender, RoutedEventArgs e)
	{
		PelbeVanReportsHelper.LeadsReport(reportModel);
	}

	private void LeadsReportPrint_Click(object sender, RoutedEventArgs e)
	{
		PelbeVanReportsHelper.LeadsReport(reportModel, ReportOutputExtension.PDF);
	}

	private void LeadReport_MouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		try
		{
			if (reportModel.ClassicView)
			{
				if (((Selector)listReport).SelectedItem != null)
				{
					PelbeVanMainHelper.OpenLeadsProfile((LeadsModel)((Selector)listReport).SelectedItem);
				}
			}
			else if (((Selector)LeadReport).SelectedItem != null)
			{
				PelbeVanMainHelper.OpenLeadsProfile((LeadsModel)((Selector)LeadReport).SelectedItem);
			}
		}
		catch (Exception ex)
		{
			MessageBox1.ShowMD(ex.Message);
		}
	}

	private void LeadsReportEdit_Click_1(object sender, RoutedEventArgs e)
	{
		if (((Selector)LeadReport).SelectedItem != null)
		{
			_ = new LeadsModel();
			if (((Selector)LeadReport).SelectedItem is LeadsModel)
			{
				(((Selector)LeadReport).SelectedItem as LeadsModel).editing = true;
				(((Selector)LeadReport).SelectedItem as LeadsModel).leadsviewPopup = false;
				LeadsModel leedmodel = (((Selector)LeadReport).SelectedItem as LeadsModel).ShallowCopy();
				leedmodel.ListCountry();
				new LeadsWindow(leedmodel).ShowDialog();
				ZendeRix.cs.PelbevanCRMHelper.LeadingSearch(reportModel);
			}
			else
			{
				MessageBox1.Alert("No Record Selected");
			}
		}
		else
		{
			MessageBox1.Alert("Please select row");
		}
	}

	private void SearchText_TextChanged(object sender, TextChangedEventArgs e)
	{
		ZendeRix.cs.PelbevanCRMHelper.LeadingSearch(reportModel);
	}

	private void chkcustomer_Click(object sender, RoutedEventArgs e)
	{
		ZendeRix.cs.PelbevanCRMHelper.LeadingSearch(reportModel);
	}

	private void ShowHideGrid()
	{
		if (salescolbtn.Style == salescolbtn.FindResource("RightIconButton"))
		{
			col2sales.Width = new GridLength(0.0);
			salescolbtn.Style = FindResource("LeftIconButton") as Style;
		}
		else
		{
			col2sales.Width = new GridLength(400.0);
			salescolbtn.Style = FindResource("RightIconButton") as Style;
		}
	}

	private void Button_Click_11(object sender, RoutedEventArgs e)
	{
		ShowHideGrid();
	}

	private void LeadReport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		if (reportModel.ClassicView)
		{
			if (((Selector)listReport).SelectedItem != null)
			{
				LeadsModel leadsModel = (LeadsModel)((Selector)listReport).SelectedItem;
				ZendeRix.cs.PelbevanCRMHelper.LoadLeadStatusReport(reportModel, leadsModel);
			}
		}
		else if (((Selector)LeadReport).SelectedItem != null)
		{
			LeadsModel leadsModel2 = (LeadsModel)((Selector)LeadReport).SelectedItem;
			ZendeRix.cs.PelbevanCRMHelper.LoadLeadStatusReport(reportModel, leadsModel2);
		}
	}

	private void newLeads_btn_Click(object sender, RoutedEventArgs e)
	{
		PelbeVanMainHelper.addLeadsFn();
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "9.0.2.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Uri resourceLocator = new Uri("/PelbeVan;V5.4.0.1;component/viewmodel/crm/leadsreport.xaml", UriKind.Relative);
			Application.LoadComponent(this, resourceLocator);
		}
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "9.0.2.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	void IComponentConnector.Connect(int connectionId, object target)
	{
		switch (connectionId)
		{
		case 1:
			((LeadsReport)target).Loaded += UserControl_Loaded;
			break;
		case 2:
			selectfrmt = (ComboBox)target;
			break;
		case 3:
			LeadsRe1 = (DatePicker)target;
			break;
		case 4:
			LeadRe2 = (DatePicker)target;
			break;
		case 5:
			shopdetails = (ComboBox)target;
			break;
		case 6:
			dt_LoadStaff = (ComboBox)target;
			break;
		case 7:
			SalesAgent = (ComboBox)target;
			break;
		case 8:
			ldStatus = (ComboBox)target;
			break;
		case 9:
			SearchText = (TextBox)target;
			((TextBoxBase)SearchText).TextChanged += SearchText_TextChanged;
			break;
		case 10:
			chkcustomer = (CheckBox)target;
			((ButtonBase)chkcustomer).Click += chkcustomer_Click;
			break;
		case 11:
			LoadLeadDatas = (Button)target;
			((UIElement)LoadLeadDatas).KeyDown += NextTab;
			((ButtonBase)LoadLeadDatas).Click += SearchLeading_Click;
			break;
		case 12:
			TotalLeads = (Border)target;
			break;
		case 13:
			Tcount = (Run)target;
			break;
		case 14:
			col2sales = (ColumnDefinition)target;
			break;
		case 15:
			newLeads_btn = (Button)target;
			((ButtonBase)newLeads_btn).Click += newLeads_btn_Click;
			break;
		case 16:
			LeadsReportEdit = (Button)target;
			((ButtonBase)LeadsReportEdit).Click += LeadsReportEdit_Click_1;
			break;
		case 17:
			LeadsReportExport = (Button)target;
			((ButtonBase)LeadsReportExport).Click += LeadsReportExport_Click;
			break;
		case 18:
			LeadsReportPrint = (Button)target;
			((ButtonBase)LeadsReportPrint).Click += LeadsReportPrint_Click;
			break;
		case 19:
			((ButtonBase)(Button)target).Click += Button_Click_minus;
			break;
		case 20:
			((ButtonBase)(Button)target).Click += Button_Click_plus;
			break;
		case 21:
			salescolbtn = (Button)target;
			((ButtonBase)salescolbtn).Click += Button_Click_11;
			break;
		case 22:
			listReport = (ListBox)target;
			((UIElement)listReport).MouseLeftButtonUp += LeadReport_MouseLeftButtonUp;
			break;
		case 23:
			LeadReport = (DataGrid)target;
			((Control)LeadReport).MouseDoubleClick += LeadReport_MouseDoubleClick;
			((UIElement)LeadReport).MouseLeftButtonUp += LeadReport_MouseLeftButtonUp;
			break;
		case 24:
			Statusd = (DataGridTextColumn)target;
			break;
		case 25:
			progressBar = (ProgressBar)target;
			break;
		case 26:
			prntreport = (Button)target;
			break;
		case 27:
			singlestatusdt = (DataGrid)target;
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}
