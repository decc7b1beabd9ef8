/*
 * Page code-behind that builds its XAML and passes key events from its NextTab handler to
 * PelbeVanHelper1.NextTab.
 */
using PelbeVan.cs;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Hrm;

public partial class StaffLoginDetails : System.Windows.Controls.Page
{
    public StaffLoginDetails()
    {
        InitializeComponent();
    }

    private void NextTab(object sender, KeyEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
}
