/*
 * Window that binds a shallow copy of the given AccSubGroupVM, or a new one when null, initializes
 * it, and lets it close the window.
 */
using System.Windows;
using Wpf.Ui.Controls;
using ZendeRix.VM.Finance;

namespace PelbeVan.Finance
{
    public partial class AccSubGroup : FluentWindow
    {
        private AccSubGroupVM VM;

        public AccSubGroup(AccSubGroupVM vmEdit)
        {
            InitializeComponent();
            this.VM = vmEdit != null ? vmEdit.ShallowCopy() : new AccSubGroupVM();
            this.DataContext = VM;
            VM.initialize();
            VM.CloseAction = () => { this.Close(); };
        }
    }
}
