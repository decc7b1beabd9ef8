using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM;

namespace PelbeVan.Pages.Hrm;

/// <summary>vmUserPrivillage.xaml logique d'interaction</summary>
public partial class vmUserPrivillage : Page
{
    private readonly UserPrivilegeVM _vm = new();

    /// <summary>
    /// The roles and menu rights load when the page is shown; the page binds to them.
    /// </summary>
    public vmUserPrivillage()
    {
        InitializeComponent();
    }

    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext == _vm) return;
        await _vm.Initialize();
        DataContext = _vm;
    }
}
