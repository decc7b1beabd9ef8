/*
 * Settings panel that takes the inventory view model it receives as its data context before its
 * XAML loads.
 */
#region Using Directives

using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;

#endregion

namespace PelbeVan.UI.Items;

public partial class UCInventorySettings : UserControl
{
    public UCInventorySettings(InventoryVM _inventoryVM)
    {
        DataContext = _inventoryVM;
        InitializeComponent();
      
    }
}
