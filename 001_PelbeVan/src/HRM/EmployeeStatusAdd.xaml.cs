/*
 * Binds a new employee status view model to the window and gives it a close callback, so the view
 * model can dismiss the window itself.
 */
using PelbeVan.cs;
using ZendeRix.VM.Hrm;
using System.Windows;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for EmployeeStatusAdd.xaml
    /// </summary>
    public partial class EmployeeStatusAdd : Wpf.Ui.Controls.FluentWindow
    {
        EmployeeStatusAddVM VM = new EmployeeStatusAddVM();
        public EmployeeStatusAdd()
        {
            InitializeComponent();
            DataContext = VM;
            VM.closeaction = () => { this.Close(); };
        }
    }
}
