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
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.ViewModel.CRM;

public class GroupnameAdd : Window, IComponentConnector
{
	public PriceGroupMain groupMain;

	internal Button btnAddCustGroup;

	internal Button btnCancelUpdateCustGroup;

	private bool _contentLoaded;

	public GroupnameAdd(GroupPriceType type)
	{
		InitializeComponent();
		groupMain = new PriceGroupMain();
		if (type == GroupPriceType.PriceGroup)
		{
			groupMain.moredetails.GroupType = "Price";
		}
		base.DataContext = groupMain;
	}

	public GroupnameAdd(string _editGroupID)
	{
		InitializeComponent();
		LoadAGroup(_editGroupID);
	}

	public void LoadAGroup(string _editGroupID)
	{
		groupMain = new PriceGroupMain();
		DataTable dtGrp = PelbeVanDb.MySQLSelectAda("SELECT * FROM `customergroup` WHERE `id` = '" + MySqlHelper.EscapeString(_editGroupID ?? "") + "'", "");
		if (dtGrp.Rows.Count > 0)
		{
			groupMain.IsEdit = true;
			groupMain.id = _editGroupID;
			groupMain.CustomerGroupName = dtGrp.Rows[0]["CustomerGroupName"].ToString();
			if (ZendeRixHelper.IsValidJson(dtGrp.Rows[0]["moredetails"].ToString()))
			{
				groupMain.moredetails = JsonConvert.DeserializeObject<PriceGroupMain.PriceGroupMore>(dtGrp.Rows[0]["moredetails"].ToString());
			}
		}
		base.DataContext = groupMain;
	}

	private async void btnAddCustGroup_Click(object sender, RoutedEventArgs e)
	{
		if (await groupMain.SaveToDb())
		{
			Close();
		}
	}

	private void btnCancelUpdateCustGroup_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}

	[DebuggerNonUserCode]
	[GeneratedCode("PresentationBuildTasks", "9.0.2.0")]
	public void InitializeComponent()
	{
		if (!_contentLoaded)
		{
			_contentLoaded = true;
			Uri resourceLocator = new Uri("/PelbeVan;V5.4.0.1;component/viewmodel/crm/groupnameadd.xaml", UriKind.Relative);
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
			btnAddCustGroup = (Button)target;
			((ButtonBase)btnAddCustGroup).Click += btnAddCustGroup_Click;
			break;
		case 2:
			((ButtonBase)(Button)target).Click += btnAddCustGroup_Click;
			break;
		case 3:
			btnCancelUpdateCustGroup = (Button)target;
			((ButtonBase)btnCancelUpdateCustGroup).Click += btnCancelUpdateCustGroup_Click;
			break;
		default:
			_contentLoaded = true;
			break;
		}
	}
}
