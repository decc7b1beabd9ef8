/*
 * A WPF page whose code-behind only loads its XAML layout and adds no state or handlers.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Pages.Sales;
using ZendeRix.cs;

namespace PelbeVan.Pages.More;

/// <summary>
/// Interaction logic for GalnorioOrdersReport.xaml
/// </summary>
public partial class GalnorioOrdersReport : Page
{
    public GalnorioOrdersReport()
    {
        InitializeComponent();
    }
}
