/*
 * Window that binds a new TaskAddVM as its data context and assigns the view model's CloseFn
 * callback, which lets the view model close this window.
 */
using ZendeRix.Globals;
using ZendeRix.VM.Hrm;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for TaskAdd.xaml
    /// </summary>
    public partial class TaskAdd : FluentWindow
    {
        public TaskAdd()
        {
            InitializeComponent();
            this.DataContext = VM;

            VM.CloseFn = () =>
            {
                this.Close();
            };
        }

        private TaskAddVM VM = new TaskAddVM();
    }
}
