/*
 * Window that builds a StaffProfileVM from the passed staff id and sets it as data context before
 * InitializeComponent, so bindings resolve against it from the start.
 */
using ZendeRix.Globals;
using ZendeRix.Tables;
using ZendeRix.VM.Hrm;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for StaffProfile.xaml
    /// </summary>
    public partial class StaffProfile : FluentWindow
    {
        public StaffProfile(string staffId)
        {
            DataContext = new StaffProfileVM(staffId);
            this.InitializeComponent();
        }
    }
}
