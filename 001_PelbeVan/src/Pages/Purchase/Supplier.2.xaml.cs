using System.Windows.Controls;

namespace PelbeVan.Pages.Purchase;

/// <summary>
/// Interaction logic for Supplier.xaml
/// </summary>
public partial class Supplier
{
    public Supplier()
    {
        this.InitializeComponent();
    }
}
