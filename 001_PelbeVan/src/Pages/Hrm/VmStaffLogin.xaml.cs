using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Hrm;

/// <summary>vmStaffLogin.xaml logique d'interaction</summary>
public partial class vmStaffLogin : Page
{
    public vmStaffLogin()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Wired to KeyDown on every input; hands the event to PelbeVanHelper1.
    /// </summary>
    private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }
}
