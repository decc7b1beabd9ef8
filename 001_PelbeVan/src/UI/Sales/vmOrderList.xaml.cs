/*
 * Order list view bound to the shared static current-orders object from SalesModelStatic.
 */
using PelbeVan.Controls;
using ZendeRix.Models.SalesModel;
using System.Windows.Controls;

namespace PelbeVan.UI.Sales;

public partial class vmOrderList : UserControl
{
	
	public vmOrderList()
	{
		// Assigned before InitializeComponent, so bindings resolve against it while the markup
		// loads.
		DataContext = SalesModelStatic._curOrders;
		InitializeComponent();
	}

}
