/*
 * Holds a department detail view model as the window's data context and gives it a callback that
 * closes this window.
 */
using ZendeRix.VM.Hrm;
using System.Windows;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for DepartmentAdd.xaml
    /// </summary>
    public partial class DepartmentAdd : Wpf.Ui.Controls.FluentWindow
    {
        DepartmentDetailVM VM = new DepartmentDetailVM();
        public DepartmentAdd()
        {
            InitializeComponent();
            DataContext = VM;
            VM.closeaction = () => { this.Close(); };
        }
    }
}
