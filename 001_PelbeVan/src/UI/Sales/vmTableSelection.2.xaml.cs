/*
 * Code-behind for the table selection control that only loads its XAML markup.
 */
namespace PelbeVan.UI.Sales;

public partial class vmTableSelection
{
    public vmTableSelection()
    {
        InitializeComponent();
    }
}
