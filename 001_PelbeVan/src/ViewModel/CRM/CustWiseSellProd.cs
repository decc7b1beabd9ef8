using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using MySql.Data.MySqlClient;
using PelbeVan.cs;
using ZendeRix.cs;

namespace PelbeVan.ViewModel.CRM;

public class CustWiseSellProd : UserControl, IComponentConnector
{
	internal DatePicker Datefrm;

	internal DatePicker Dateto;

	internal ComboBox Customer;

	internal TextBox Search;

	internal CheckBox grpCust;

	internal CheckBox grpDate;

	internal CheckBox grpInv;

	internal CheckBox grpItem;

	internal Button SearSellProd;

	internal Button printSellProd;

	internal Button excelSellProd;

	internal DataGrid SellProdGrd;

	private bool _contentLoaded;

	public CustWiseSellProd()
	{
		InitializeComponent();
		LoadCustomer();
	}

	private void SearSellProd_Click(object sender, RoutedEventArgs e)
	{
		if (!Datefrm.SelectedDate.HasValue || !Dateto.SelectedDate.HasValue)
		{
			return;
		}
		string datef = Datefrm.SelectedDate.Value.ToString("yyyy-MM-dd");
		string datet = Dateto.SelectedDate.Value.ToString("yyyy-MM-dd");
		string cus = Customer.Text.ToLower();
		string sear = Search.Text.ToLower();
		LoadSellProd(datef, datet, cus, sear);
	}

	private async void LoadCustomer()
	{
		Customer.Items.Clear();
		Customer.Items.Add("All");
		DataTable dt = await PelbeVanDb.MySQLSelectAda("SELECT Name FROM customer where status != 'Disabled'", true);
		if (dt != null && dt.Rows.Count != 0)
		{
			foreach (DataRow dr in dt.Rows)
			{
				Customer.Items.Add(dr["Name"]);
			}
			Customer.SelectedIndex = 0;
		}
	}

	private async void LoadSellProd(string datef, string datet, string cus, string sear)
	{
		try
		{
			string where = "";
			string groupby = " GROUP BY `InvoiceNo` ";
			string itang = "";
			string whercus = "";
			if (cus != "all")
			{
				whercus = " and CosName = '" + MySqlHelper.EscapeString(cus ?? "") + "' ";
			}
			if (!string.IsNullOrEmpty(sear))
			{
				string searEsc = MySqlHelper.EscapeString(sear);
				where = " and (InvoiceNo like '%" + searEsc + "%' or lower(`CosName`) like '%" + searEsc + "%') ";
			}
			if (grpInv.IsChecked == true)
			{
				groupby = " GROUP BY `InvoiceNo` ";
			}
			else if (grpCust.IsChecked == true)
			{
				groupby = " GROUP BY `CosName` ";
			}
			else if (grpDate.IsChecked == true)
			{
				groupby = " GROUP BY `Date` ";
			}
			else if (grpItem.IsChecked == true)
			{
				groupby = " GROUP BY `Item` ";
				itang = " Item as 'Item Name', ";
			}
			DataTable dt = await PelbeVanDb.MySQLSelectAda("SELECT  @a:=@a+1 AS 'Slno', x.* FROM (SELECT InvoiceNo, (case when json_valid(m.`moredetails`) then date_format(m.`moredetails`->>'$.Orderx.OrderDate','%d-%m-%Y') else null end) as 'OrderDate', " + itang + " DATE_FORMAT(`Date`,'%d/%m/%Y') as 'InvoiceDate', CosName as 'Customer', TRUNCATE(ROUND(sum(Total),2),2) as SubTotal, TRUNCATE(ROUND(sum(Total*s.Disc/100),2),2) as Discount, TRUNCATE(ROUND(sum(TaxAmd),2),2) as Taxamd, COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0) as RoundOff, REPLACE(FORMAT(sum(GTotal)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0),2), ',', '') as Total,  COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0) as 'FreightCharge',ROUND(sum(GTotal)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0),2) as 'TotalWithFreight',COALESCE(m.`MoreDetails`->>'$.Shipmentx.AgentCom',0) as 'AgentCommission', Time, concat(`ccc`,'\\n',ROUND(IF(`ccc`='Card',ROUND(`cardpayment`,2),IF(`ccc`='UPI',ROUND(`cardpayment`,2),IF(`ccc`='Cash',SUM(`GTotal`)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0)+COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0),IF(`ccc`='Credit',ROUND((SUM(`GTotal`)-`cardpayment`-`payment`),2),IF(`ccc`='Due',\r\n                    ROUND((SUM(`GTotal`)-`cardpayment`-`payment`),2),0))))),2) ) as 'Method', COALESCE(m.`MoreDetails`->>'$.Orderx.AdvanceAmount',0) as 'AdvanceAmount', payment as 'TenderCash',COALESCE(m.`MoreDetails`->>'$.PayX.TUPI',0) as 'UPI',COALESCE(m.`MoreDetails`->>'$.PayX.TCard',0) as 'Card',  `invoicetype` as 'Mode',  '' FROM  `sales_items` s\r\n                    LEFT OUTER JOIN moredetails  m on s.`InvoiceNo`=m.`RefNo` AND m.`mode` = s.`invoicetype` AND m.`Table`='sales_items' LEFT OUTER JOIN `items` i on i.UID=s.ItemID   where (  `Date`  between '" + datef + "' and '" + datet + "') " + where + whercus + "  and `BillStatus` != 'Disable' " + groupby + " order by `Date`, CAST(InvoiceNo AS UNSIGNED )) x, (SELECT @a:= 0) AS a ", true);
			SellProdGrd.DataContext = dt;
		}
		catch (Exception exc)
		{
			MessageBox1.ShowE(exc.Message);
		}
	}

	private void UserControl_Loaded(object sender, RoutedEventArgs e)
	{
		Dateto.SelectedDate = DateTime.Now;
		Datefrm.SelectedDate = DateTime.Now;
	}

	private void Search_TextChanged(object sender, TextChangedEventArgs e)
	{
		if (!Datefrm.SelectedDate.HasValue || !Dateto.SelectedDate.HasValue)
		{
			return;
		}
		string datef = Datefrm.SelectedDate.Value.ToString("yyyy-MM-dd");
		string datet = Dateto.SelectedDate.Value.ToString("yyyy-MM-dd");
		string cus = Customer.Text.ToLower();
		string sear = Search.Text.ToLower();
		LoadSellProd(datef, datet, cus, sear);
	}

	private void excelSellProd_Click(object sender, RoutedEventArgs e)
	{
		PelbeVanExcelHelper.toExcel("Customer Wise Selling Report from " + Datefrm.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + Dateto.SelectedDate.Value.ToString("dd/MM/yyyy"), SellProdGrd);
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "9.0.2.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Uri resourceLocator = new Uri("/PelbeVan;V5.4.0.1;component/viewmodel/crm/custwisesellprod.xaml", UriKind.Relative);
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
			((CustWiseSellProd)target).Loaded += UserControl_Loaded;
			break;
		case 2:
			Datefrm = (DatePicker)target;
			break;
		case 3:
			Dateto = (DatePicker)target;
			break;
		case 4:
			Customer = (ComboBox)target;
			break;
		case 5:
			Search = (TextBox)target;
			((TextBoxBase)Search).TextChanged += Search_TextChanged;
			break;
		case 6:
			grpCust = (CheckBox)target;
			break;
		case 7:
			grpDate = (CheckBox)target;
			break;
		case 8:
			grpInv = (CheckBox)target;
			break;
		case 9:
			grpItem = (CheckBox)target;
			break;
		case 10:
			SearSellProd = (Button)target;
			((ButtonBase)SearSellProd).Click += SearSellProd_Click;
			break;
		case 11:
			printSellProd = (Button)target;
			break;
		case 12:
			excelSellProd = (Button)target;
			((ButtonBase)excelSellProd).Click += excelSellProd_Click;
			break;
		case 13:
			SellProdGrd = (DataGrid)target;
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}
