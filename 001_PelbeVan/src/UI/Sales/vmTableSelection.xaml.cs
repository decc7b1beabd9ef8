using PelbeVan.Controls;
using PelbeVan.cs;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.UI.Sales;
/// <summary>
/// Interaction logic for vmTableSelection.xaml
/// </summary>
public partial class vmTableSelection : UserControl
{
	/// <summary>Top bar wraps (table actions drop to their own row) below this width.</summary>
	private const double StackedBarWidth = 640;
	
	public vmTableSelection() => InitializeComponent();
	
	private void TopBar_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		if (!e.WidthChanged) return;
		// Only the horizontal layout matters here.
		bool stacked = pnlTopBar.ActualWidth < StackedBarWidth;
		Dock dock = stacked ? Dock.Bottom : Dock.Right;
		// Returns early when already docked as wanted, so alignment and margin change only when
		// the layout flips.
		if (DockPanel.GetDock(pnlTableActions) == dock) return;
		DockPanel.SetDock(pnlTableActions, dock);
		// Stacked: left-aligned on its own row with a 6 px gap above. Side by side: stretched with
		// no margin.
		pnlTableActions.HorizontalAlignment = stacked ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
		pnlTableActions.Margin = stacked ? new Thickness(0, 6, 0, 0) : new Thickness(0);
	}

	/// <summary>Reads the restaurant floors again (after the floors were managed).</summary>
	public Task LoadFloor() => ZendeRix.cs.PelbeVanHelper1.LoadRestaurantFloors(true);

	/// <summary>Marks the tables that running orders sit at.</summary>
	public Task ActiveTables() => ZendeRix.cs.PelbeVanInvoiceHelper.ActiveTables();
}
