/*
 * Window that binds its own new workflowStatusAddVM and gives it a callback that closes the
 * window.
 */
using PelbeVan.Controls;
using ZendeRix.VM.Hrm;
using Wpf.Ui.Controls;

namespace PelbeVan.HRM
{
    public partial class workflowStatusAdd : FluentWindow
    {
        workflowStatusAddVM VM = new workflowStatusAddVM();
        public workflowStatusAdd()
        {
            InitializeComponent();
            DataContext = VM;
            VM.CloseAction = () => { Close(); };
        }
    }
}
