/*
 * Code-behind for the accDrop control that only loads its XAML markup.
 */
namespace PelbeVan.UI.reports;

public partial class accDrop
{
    public accDrop()
    {
        InitializeComponent();
    }
}
