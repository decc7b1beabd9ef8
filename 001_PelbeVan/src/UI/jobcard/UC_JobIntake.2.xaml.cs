using PelbeVan.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

using UserControl = System.Windows.Controls.UserControl;

namespace PelbeVan.UI.jobcard;

public partial class UC_JobIntake : UserControl
{
	public UC_JobIntake()
	{
		InitializeComponent();
		// The job card is bound after XAML load, so keep technician choices current.
		DataContextChanged += (_, _) => RefreshTechnicians();
	}

	private void UserControl_Loaded(object sender, RoutedEventArgs e)
	{
		_ = LoadTechniciansAsync();
	}

	/// <summary>
	/// Employees load first, so the active list is filled before the combo is rebuilt.
	/// </summary>
	private async Task LoadTechniciansAsync()
	{
		await PelbevanPref._hrmModel.LoadEmployeeList();
		RefreshTechnicians();
	}

	private void RefreshTechnicians()
	{
		// The binding is dropped while the item source changes, so swapping lists cannot push a
		// cleared selection back into the card.
		BindingOperations.ClearBinding(TechnicianCombo, Selector.SelectedValueProperty);
		var current = (DataContext as JobCardMain)?.TechnisionName ?? "";
		// The leading blank entry lets the user choose no technician.
		var list = new List<ZendeRix.Models.HrmModel.StaffDb> {
			new ZendeRix.Models.HrmModel.StaffDb { FirstName = "" }
		};
		list.AddRange(PelbevanPref._hrmModel.ActiveEmployeeList);
		// Keep a saved value visible even if the employee is moved out of the active list.
		if (current.Length > 0 && !list.Any(staff => staff.FullName == current))
			list.Add(new ZendeRix.Models.HrmModel.StaffDb { FirstName = current });
		TechnicianCombo.ItemsSource = list;
		// Rebinding after the list is in place lets the saved name select its entry.
		TechnicianCombo.SetBinding(Selector.SelectedValueProperty,
			new Binding("TechnisionName") { Mode = BindingMode.TwoWay });
	}
}
