/*
 * Only loads this single child item's XAML layout in its constructor; the class adds no fields,
 * handlers or other logic.
 */
#nullable restore
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models.SalesModel;
using MessageBox = System.Windows.MessageBox;

namespace PelbeVan.UI.Sales;

/// <summary>
/// Interaction logic for UC_Rest_Single_ChildItem.xaml
/// </summary>
public partial class UC_Rest_Single_ChildItem : UserControl
{
    public UC_Rest_Single_ChildItem()
    {
        InitializeComponent();
    }
}
