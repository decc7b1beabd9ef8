using System.Windows.Controls;

namespace PelbeVan.UI;

public partial class UC_MenuSearchPopup : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; it holds no logic of its own.
    /// </summary>
    public UC_MenuSearchPopup()
    {
        InitializeComponent();
    }
}
