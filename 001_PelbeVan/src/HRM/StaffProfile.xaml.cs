/*
 * Shows the profile of one staff member, chosen by the id passed in.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for StaffProfile.xaml
    /// </summary>
    public partial class StaffProfile : Wpf.Ui.Controls.FluentWindow
    {
        public StaffProfile(string staffId)
        {
            // Set before InitializeComponent, so bindings start out against this view model.
            DataContext = new ZendeRix.VM.Hrm.StaffProfileVM(staffId);
            InitializeComponent();
        }

    }
}
