/*
 * Window that binds a new EmployeeStatusAddVM as its data context and gives the view model a
 * closeaction callback, letting the view model close this window when it decides to.
 */
using ZendeRix.Globals;
using ZendeRix.Tables;
using ZendeRix.VM.Hrm;
using System.Windows;
using Wpf.Ui.Controls;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for EmployeeStatusAdd.xaml
    /// </summary>
    public partial class EmployeeStatusAdd : FluentWindow
    {
        public EmployeeStatusAdd()
        {
            InitializeComponent();
            this.DataContext = this.VM;
            VM.closeaction = () =>
            {
                this.Close();
            };
        }

        private EmployeeStatusAddVM VM = new EmployeeStatusAddVM();
    }
}
