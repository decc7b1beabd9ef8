/*
 * Task entry window bound to its view model, which can close the window through the CloseFn
 * callback set here.
 */
using System.Windows;
using ZendeRix.VM.Hrm;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for TaskAdd.xaml
    /// </summary>
    public partial class TaskAdd : Wpf.Ui.Controls.FluentWindow
    {
        TaskAddVM VM = new TaskAddVM();
        public TaskAdd()
        {
            InitializeComponent();
            DataContext = VM;
            VM.CloseFn = () => { Close(); };
        }
    }
}
