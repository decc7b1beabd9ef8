/*
 * Code-behind for a WPF user control that does nothing beyond loading its XAML markup in the
 * constructor.
 */
#region Using Directives

using System.Windows;
using System.Windows.Controls;
using ZendeRix;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.More;
using ZendeRix.VM.Purchase;

#endregion

namespace PelbeVan.UI.Items;

public partial class PurchaseOrderItemSearch : UserControl
{

    public PurchaseOrderItemSearch()
    {
        InitializeComponent();
    }
}
