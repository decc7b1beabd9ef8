using System.Windows;
using System.Windows.Controls;


namespace PelbeVan.Pages.Hrm;
/// <summary>
/// Interaction logic for vmStaff_Attendence2.xaml
/// </summary>
public partial class vmStaff_Attendence2 : Page
{
    /// <summary>
    /// Loads only the XAML, which is an empty grid; no behaviour here.
    /// </summary>
    public vmStaff_Attendence2()
    {
        InitializeComponent();
    }
}
