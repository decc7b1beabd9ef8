/*
 * Window that binds a new DepartmentAddVM as its data context and hands the view model a
 * closeaction callback, so the view model can close the window itself.
 */
using ZendeRix.Globals;
using ZendeRix.VM.Hrm;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for DepartmentAdd.xaml
    /// </summary>
    public partial class DepartmentAdd : FluentWindow
    {
        public DepartmentAdd()
        {
            InitializeComponent();

            this.DataContext = this.VM;

            VM.closeaction = () =>
            {
                this.Close();
            };
        }

        private DepartmentAddVM VM = new DepartmentAddVM();
    }
}
