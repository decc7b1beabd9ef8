/*
 * Sets the shop-name panel's DataContext to the shared settings instance when the panel is
 * constructed.
 */
using System.Windows.Controls;
using ZendeRix.Models;

namespace PelbeVan.UI.Settings;

public partial class UC_ShopName : UserControl
{
    public UC_ShopName()
    {
        InitializeComponent();
        DataContext = SettingsModel._PelbevanSet;
    }
}
