/*
 * Binds the order list to the shared static current-orders object, setting DataContext before the
 * markup loads.
 */
using System.Windows.Controls;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.UI.Sales;

public partial class vmOrderList
{
    public vmOrderList()
    {
        DataContext = SalesModelStatic._curOrders;
        InitializeComponent();
    }
}
