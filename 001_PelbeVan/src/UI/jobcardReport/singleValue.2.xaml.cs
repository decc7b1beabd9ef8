/*
 * On load, takes the bound JobCardField's DeepCopy result. For database-sourced fields it fills
 * the options from the supplier, customer or staff table, then replaces val's id with the matching
 * name. LoadToList streams id and name pairs from a table, sorted by name.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.UI.jobcardReport;

public partial class singleValue : UserControl
{
	public singleValue()
	{
		InitializeComponent();
	}

	private async void UserControl_Loaded(object sender, RoutedEventArgs e)
	{
		// The DeepCopy result, not the original DataContext object, is edited and then rebound.
		var jc = (DataContext as JobCardField)!.DeepCopy();
		if(jc.datafrom == "Database")
		{
			if(jc.dbdatas == "Supplier")
			{
				jc.Listitems = await LoadToList("SupplierId", "Supplier", "supplier");

			}else if(jc.dbdatas == "Customer")
			{
				jc.Listitems = await LoadToList("id", "Name", "customer");
			}
			else if (jc.dbdatas == "Staff")
			{
				jc.Listitems = await LoadToList("idstaff_register", "fname_staff", "staff_register");
			}

			// For example, val "12" with a row id "12" named "Tools" becomes "Tools". With no
			// matching row, val keeps the raw id.
			var check = jc.Listitems.FirstOrDefault(x => x.id == jc.val);
			if (check != null)
			{
				jc.val = check.Name;
			}
		}

		DataContext = jc;

	}
	public async Task<System.Collections.ObjectModel.ObservableCollection<OptionsList>> LoadToList( string id, string col, string table)
	{
		var _list = new System.Collections.ObjectModel.ObservableCollection<OptionsList>();
		// A row whose status is NULL is also left out, since a comparison with NULL is never true
		// in SQL.
		string s = " WHERE `status` != 'Disabled' ";
		await foreach (var item in PelbeVanDb.MySQLStreamAsync("SELECT "
														  + $"`{id}`,"
														  + $"`{col}` "
														  + $"FROM  `{table}` "
														  + s + " order by "
														  + $"`{col}` "
														  + "asc ;", r => new OptionsList
														  {
															  id = r["" + id + ""] is DBNull ? "" : r["" + id + ""].ToString()!,
															  Name = r["" + col + ""] is DBNull ? "" : r["" + col + ""].ToString()!,
														  }))
		{
			_list.Add(item);
		}
		return _list;
	}
}
